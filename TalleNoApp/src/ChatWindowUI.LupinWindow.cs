using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Unity.Profiling.Memory;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Builds the overlay once: a second UIDocument on its own GameObject with a cloned panel,
        /// holding a gold label, a back button, floor/cart/rob chips, a fixed-row chat list and a
        /// send field.
        /// </summary>
        void LupinBuild()
        {
            // Returns early once _lp exists, so later calls don't create another panel or
            // GameObject.
            if (_lp != null) return;
            _lpMain = _root.Q<VisualElement>("root");
            var doc = GetComponent<UIDocument>();
            var src = doc.panelSettings;
            // Instantiate copies the panel settings asset, so the scale mode and sorting changes
            // below leave the main document's shared settings untouched.
            var ps = Instantiate(src);
            ps.name = "LupinPanel";
            ps.scaleMode = PanelScaleMode.ConstantPixelSize;
            ps.scale = 1f;
            // The panel and the document are both raised by 10 over the main ones, so the overlay
            // draws above the main UI.
            ps.sortingOrder = src.sortingOrder + 10f;
            var go = new GameObject("LupinPanel");
            // The object stays inactive while the UIDocument is added, so the component isn't
            // enabled until the cloned panelSettings is assigned.
            go.SetActive(false);
            var docL = go.AddComponent<UIDocument>();
            docL.panelSettings = ps;
            docL.sortingOrder = doc.sortingOrder + 10;
            go.SetActive(true);
            _lpRoot = docL.rootVisualElement;
            // The overlay root ignores pointer picking; only its child elements take clicks.
            _lpRoot.pickingMode = PickingMode.Ignore;
            var added = new HashSet<StyleSheet>();
            // Walks from the main "root" element up through every ancestor and copies each style
            // sheet once (the HashSet drops duplicates), so the separate panel gets the same USS
            // rules; if _lpMain is null the loop is skipped.
            for (var e = _lpMain; e != null; e = e.parent)
                for (var i = 0; i < e.styleSheets.count; i++)
                {
                    var s = e.styleSheets[i];
                    if (s != null && added.Add(s)) _lpRoot.styleSheets.Add(s);
                }
            // Fallback when no sheet was found: searches all loaded StyleSheet assets for ones
            // named "ChatWindow".
            if (added.Count == 0)
                foreach (var s in Resources.FindObjectsOfTypeAll<StyleSheet>())
                    if (s != null && s.name == "ChatWindow" && added.Add(s)) _lpRoot.styleSheets.Add(s);
            // The font and the root's classes are copied so theme selectors that key on those
            // classes also match inside the overlay.
            _lpRoot.style.unityFontDefinition = _root.style.unityFontDefinition;
            foreach (var c in _root.GetClasses()) _lpRoot.AddToClassList(c);
            _lp = new VisualElement();
            _lp.AddToClassList("lupin");
            var top = new VisualElement();
            top.AddToClassList("lp-top");
            _lpGold = new Label("0");
            _lpGold.AddToClassList("lp-gold");
            _lpGold.pickingMode = PickingMode.Ignore;
            top.Add(_lpGold);
            // The back button only closes the overlay through LupinToggle(false).
            var back = new Button(() => LupinToggle(false));
            back.AddToClassList("lp-back");
            var backIc = new Icon(IconKind.Mask, 17f);
            back.Add(backIc);
            backIc.Tint = Theme.HeaderIcon;
            // Hover swaps the icon tint and leaving restores it; the tint is set on the icon, not
            // via USS.
            back.RegisterCallback<PointerEnterEvent>(_ => backIc.Tint = Theme.HeaderIconHover);
            back.RegisterCallback<PointerLeaveEvent>(_ => backIc.Tint = Theme.HeaderIcon);
            top.Add(back);
            _lp.Add(top);
            var chips = new VisualElement();
            chips.AddToClassList("lp-chips");
            // The floor chip is a Button that ignores picking, so it only shows text; LupinRefresh
            // fills that text.
            _lpFloor = new Button { text = "" };
            _lpFloor.AddToClassList("lp-chip");
            _lpFloor.pickingMode = PickingMode.Ignore;
            chips.Add(_lpFloor);
            // The cart and rob chips both go through Act; LupinRefresh decides which of them is
            // displayed.
            _lpCart = new Button(() => Act(() => _chat.CartCollect()));
            _lpCart.AddToClassList("lp-chip");
            _lpCart.AddToClassList("lp-chip-ok");
            chips.Add(_lpCart);
            _lpRob = new Button(() => Act(() => _chat.CartBlock()));
            _lpRob.AddToClassList("lp-chip");
            _lpRob.AddToClassList("lp-chip-warn");
            chips.Add(_lpRob);
            _lp.Add(chips);
            _lpLines = new ScrollView();
            _lpLines.AddToClassList("lp-lines");
            // Scrollbars are hidden and the wheel step is 17, the same row height the box sizing
            // below snaps to.
            _lpLines.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _lpLines.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _lpLines.mouseWheelScrollSize = 17f;
            var lpBox = new VisualElement();
            lpBox.AddToClassList("lp-lines-box");
            lpBox.Add(_lpLines);
            // Snaps the list height to a whole number of 17px rows, at least 4. Inner height 100
            // gives floor(100/17)=5 rows, so 85px; inner 50 gives 2, raised to 4, so 68px.
            lpBox.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                var ih = lpBox.resolvedStyle.height - lpBox.resolvedStyle.paddingTop - lpBox.resolvedStyle.paddingBottom;
                // Before layout resolves the height can be NaN or 0; sizing is skipped until a
                // real value arrives.
                if (float.IsNaN(ih) || ih <= 0) return;
                var want = Mathf.Max(4, Mathf.FloorToInt(ih / 17f)) * 17f;
                // Setting the height raises another GeometryChangedEvent; this half-pixel
                // tolerance stops that from looping.
                if (Mathf.Abs(_lpLines.resolvedStyle.height - want) < 0.5f) return;
                _lpLines.style.height = want;
                // After a 30 ms delay, so the new height is laid out, an offset of float.MaxValue
                // scrolls the list to its end.
                _lpLines.schedule.Execute(() => _lpLines.scrollOffset = new Vector2(0, float.MaxValue)).ExecuteLater(30);
            });
            _lp.Add(lpBox);
            _lpInput = new TextField { maxLength = 200 };
            _lpInput.AddToClassList("lp-input");
            _lpInput.textEdition.placeholder = "메시지 입력";
            // Registered in the trickle-down phase so Enter is seen before the TextField itself
            // handles it.
            _lpInput.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                // While an IME composition is open, Enter only commits it, so the send is deferred
                // to LupinPump by flag rather than reading half-composed text.
                if (!string.IsNullOrEmpty(Input.compositionString)) { _lpSendWanted = true; return; }
                e.StopPropagation();
                LupinSend();
            }, TrickleDown.TrickleDown);
            _lp.Add(_lpInput);
            _lpRoot.Add(_lp);
        }
        /// <summary>
        /// Validates and routes one typed line: empty text, a logged-out state or a frozen state
        /// ends it without clearing the field.
        /// </summary>
        void LupinSend()
        {
            var s = _lpInput.value?.Trim();
            if (string.IsNullOrEmpty(s)) return;
            if (!_loggedIn || _frozen) return;
            // Clearing is left to LupinPump instead of editing the field inside the key event.
            _lpClearWanted = true;
            // Lines starting with "/" run as commands at once and are never queued or rate
            // limited.
            if (s.StartsWith("/"))
            {
                RunCommand(s);
                return;
            }
            // The queue holds at most 5 lines; a sixth is dropped, though the field is still
            // cleared.
            if (_lpOut.Count < 5) _lpOut.Enqueue(s);
        }
        /// <summary>
        /// Carries out the work deferred by the key handler and LupinSend, and drains the outgoing
        /// queue.
        /// </summary>
        void LupinPump()
        {
            if (_lpInput == null) return;
            // Keeps IME composition switched on while the overlay is open and its field has focus.
            if (_lupinOn && _lpInput.panel != null && _lpInput.panel.focusController.focusedElement == _lpInput
                && Input.imeCompositionMode != IMECompositionMode.On)
                Input.imeCompositionMode = IMECompositionMode.On;
            // The clear runs before the deferred send; a deferred send queues its own clear, which
            // the next call carries out.
            if (_lpClearWanted)
            {
                _lpClearWanted = false;
                _lpInput.SetValueWithoutNotify("");
                _lpInput.SelectRange(0, 0);
                if (_lupinOn) _lpInput.Focus();
            }
            if (_lpSendWanted)
            {
                _lpSendWanted = false;
                LupinSend();
                if (_lupinOn) _lpInput.Focus();
            }
            // Sends at most one queued line per call and at least 0.75 s after the previous one;
            // three queued lines need at least 1.5 s to go out.
            if (_lpOut.Count > 0 && Time.realtimeSinceStartup - _lpLastSay >= 0.75f && _loggedIn && !_frozen)
            {
                _lpLastSay = Time.realtimeSinceStartup;
                _chat.Say(_lpOut.Dequeue());
            }
        }
        /// <summary>
        /// Syncs the chips and gold label with the current state; it does nothing before LupinBuild
        /// has run.
        /// </summary>
        void LupinRefresh()
        {
            if (_lp == null) return;
            // "N0" adds group separators with no decimals, so 1234567 shows as 1,234,567.
            _lpGold.text = ShownGold().ToString("N0");
            var fl = _s.floor;
            // A floor number above 0 is shown with its suffix; a null floor or n of 0 shows the
            // mine label.
            _lpFloor.text = fl != null && fl.n > 0 ? fl.n + "층" : "광산";
            var d = _s.dispatch; var c = d != null ? d.cart : null;
            var under = CartUnderRob();
            var has = c != null && c.items != null && c.items.Length > 0;
            // The cart chip shows only when the cart has items and isn't being robbed; while
            // robbed, the rob chip replaces it.
            _lpCart.style.display = (has && !under) ? DisplayStyle.Flex : DisplayStyle.None;
            // mature is a fraction: 0.426 becomes round(42.6) = 43%.
            if (has) _lpCart.text = "광차 " + Mathf.RoundToInt(c.mature * 100) + "% · 걷기";
            _lpRob.style.display = under ? DisplayStyle.Flex : DisplayStyle.None;
            if (under)
            {
                // With no blocks left the rob chip changes text and is disabled rather than
                // hidden.
                var can = d.blockLeft > 0;
                _lpRob.text = can ? "털리는 중 · 막기" : "털리는 중 · 막기 없음";
                _lpRob.SetEnabled(can);
            }
        }
        /// <summary>
        /// Rebuilds every row from _lpChat on each call rather than appending, then scrolls to the
        /// newest row.
        /// </summary>
        void LupinDrawLines()
        {
            if (_lpLines == null) return;
            _lpLines.Clear();
            for (var i = 0; i < _lpChat.Count; i++)
            {
                var who = _lpChat[i].name;
                var say = _lpChat[i].text;
                _lpLines.Add(LupinRow(who, say));
            }
            LupinScrollEnd();
        }
        /// <summary>
        /// Rich text is off on both labels, so tags inside names or messages appear literally.
        /// </summary>
        static VisualElement LupinRow(string who, string say)
        {
            var row = new VisualElement();
            row.AddToClassList("lp-line");
            var w = new Label(who); w.AddToClassList("lp-who");
            w.enableRichText = false; row.Add(w);
            var s = new Label(say); s.AddToClassList("lp-say");
            s.enableRichText = false; row.Add(s);
            return row;
        }
        /// <summary>
        /// After a 30 ms delay, so the new rows count in the layout, the scroller is set to its
        /// high value, the bottom.
        /// </summary>
        void LupinScrollEnd()
        {
            _lpLines.schedule.Execute(() =>
            {
                var scr = _lpLines.verticalScroller;
                scr.value = scr.highValue;
            }).ExecuteLater(30);
        }
        /// <summary>
        /// Bytes to megabytes with one decimal: 3670016 gives "3.5 MB".
        /// </summary>
        static string MB(long b) => (b / 1048576.0).ToString("0.0") + " MB";
        /// <summary>
        /// Fills the sheet with a memory snapshot taken at the moment it opens and stores itself in
        /// _reopen.
        /// </summary>
        void OpenMemProbe()
        {
            OpenSheet("메모리 진단", "mem");
            _reopen = OpenMemProbe;
            var t = new VisualElement(); t.AddToClassList("inv2-sec");
            var tt = new Label("전체"); tt.AddToClassList("inv2-sec-t"); t.Add(tt);
            _sheetBody.Add(t);
            _sheetBody.Add(MemRow("할당", MB(UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong())));
            _sheetBody.Add(MemRow("예약", MB(UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong())));
            _sheetBody.Add(MemRow("C# 힙", MB(UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong()) + " / " + MB(UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong())));
            _sheetBody.Add(MemRow("그래픽 드라이버", MB(UnityEngine.Profiling.Profiler.GetAllocatedMemoryForGraphicsDriver())));
            var by = new Dictionary<string, long>(); var cnt = new Dictionary<string, int>();
            var top = new List<KeyValuePair<string, long>>();
            // Each kind's total, count and large objects go into these three.
            var mem = new MemTotals { top = top, by = by, cnt = cnt };
            Bucket<Texture>("텍스처", ref mem); Bucket<Mesh>("메시", ref mem); Bucket<Font>("폰트", ref mem);
            Bucket<Material>("머티리얼", ref mem); Bucket<AudioClip>("소리", ref mem); Bucket<ScriptableObject>("설정 개체", ref mem);
            var ts = new VisualElement(); ts.AddToClassList("inv2-sec");
            var tsT = new Label("종류별"); tsT.AddToClassList("inv2-sec-t"); ts.Add(tsT);
            _sheetBody.Add(ts);
            // Kinds are listed largest first; the count lookup relies on cnt holding every key
            // that is in by.
            var rows = new List<KeyValuePair<string, long>>(by);
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var kv in rows) _sheetBody.Add(MemRow(kv.Key + " (" + cnt[kv.Key] + "개)", MB(kv.Value)));
            // Large objects are sorted by size; the first 14 are shown and the rest are summed up
            // in one hint, so 20 entries give 14 rows plus "6".
            top.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (top.Count > 0)
            {
                var ks = new VisualElement(); ks.AddToClassList("inv2-sec");
                var ksT = new Label("큰 것 (0.25MB 넘는 것)"); ksT.AddToClassList("inv2-sec-t"); ks.Add(ksT);
                _sheetBody.Add(ks);
                for (var i = 0; i < Math.Min(14, top.Count); i++)
                    _sheetBody.Add(MemRow(top[i].Key, MB(top[i].Value)));
                if (top.Count > 14) _sheetBody.Add(HintRow("그 밖 " + (top.Count - 14) + "개"));
            }
            {
                int n = 0;
                // The recursive local function counts _root and each descendant, so n includes the
                // root itself.
                void Count(VisualElement el) { n++; for (var i = 0; i < el.childCount; i++) Count(el[i]); }
                if (_root != null) Count(_root);
                var e = new VisualElement(); e.AddToClassList("inv2-sec");
                var et = new Label("화면"); et.AddToClassList("inv2-sec-t"); e.Add(et);
                _sheetBody.Add(e);
                _sheetBody.Add(MemRow("UI 요소", n + "개"));
            }
            _sheetBody.Add(MemRow("화면 크기", Screen.width + " × " + Screen.height));
            _sheetBody.Add(HintRow("이 화면을 연 순간의 값입니다. 무거워 보일 때(상자를 여러 번 연 뒤 등) 열어서 캡처해 주세요."));
            // Unloads unused assets and forces a collection, but the rows above keep their old
            // values until the sheet is reopened.
            var gc = new Button(() =>
            {
                Resources.UnloadUnusedAssets();
                GC.Collect();
                Sys("안 쓰는 것을 걷어냈습니다. 다시 열어 비교해 보세요.");
            }) { text = "안 쓰는 것 걷어내고 다시 재기" };
            gc.AddToClassList("disp-look");
            _sheetBody.Add(gc);
        }
        VisualElement MemRow(string k, string v)
        {
            var r = new VisualElement(); r.AddToClassList("mem-row");
            var kl = new Label(k); kl.AddToClassList("mem-k"); r.Add(kl);
            var vl = new Label(v); vl.AddToClassList("mem-v"); r.Add(vl);
            return r;
        }
        /// <summary>
        /// Only an exact "-memsnap" argument matches.
        /// </summary>
        static bool MemSnapArg()
        {
            var a = Environment.GetCommandLineArgs();
            for (var i = 0; i < a.Length; i++) if (a[i] == "-memsnap") return true;
            return false;
        }
        /// <summary>
        /// Errors writing to the file are swallowed, so the console line is still written when the
        /// disk write fails.
        /// </summary>
        void MemSnapLog(string line)
        {
            try { File.AppendAllText(Path.Combine(_memSnapDir, "log.txt"), line + "\n"); } catch { }
            Debug.Log("[memsnap] " + line);
        }
        /// <summary>
        /// Every figure is integer-divided, so values are whole megabytes, truncated.
        /// </summary>
        string MemSnapNow()
        {
            const long mb = 1048576;
            return "할당 " + (UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / mb) + "MB · 예약 " + (UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / mb) + "MB · C# 힙 " + (UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / mb) + "/" + (UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() / mb) + "MB · 그래픽 " + (UnityEngine.Profiling.Profiler.GetAllocatedMemoryForGraphicsDriver() / mb) + "MB · 프로세스 " + (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / mb) + "MB";
        }
        /// <summary>
        /// Writes name.snap into the snapshot folder; the callback logs the outcome and runs then
        /// whether or not capture succeeded.
        /// </summary>
        void MemSnapTake(string name, Action then)
        {
            var p = Path.Combine(_memSnapDir, name + ".snap");
            MemSnapLog(name + " 찍는 중 — " + MemSnapNow());
            MemoryProfiler.TakeSnapshot(p, (path, ok) =>
            {
                MemSnapLog(name + (ok ? " 끝 → " + path : " **실패** (개발 빌드인가?)"));
                then?.Invoke();
            }, CaptureFlags.ManagedObjects | CaptureFlags.NativeObjects | CaptureFlags.NativeAllocations | CaptureFlags.NativeAllocationSites);
        }
        /// <summary>
        /// Runs only with -memsnap: it resets log.txt in a folder beside the data path and logs
        /// memory once a second for 12 s.
        /// </summary>
        void MemSnapStart()
        {
            if (!MemSnapArg()) return;
            _memSnapDir = Path.Combine(Path.GetDirectoryName(Application.dataPath), "memsnap");
            try { Directory.CreateDirectory(_memSnapDir); File.WriteAllText(Path.Combine(_memSnapDir, "log.txt"), ""); } catch { }
            MemSnapLog("시작 · 개발 빌드 " + Debug.isDebugBuild + " · 버전 2.0.306 · " + MemSnapNow());
            for (var i = 1; i <= 12; i++)
            {
                // k is copied per iteration so each scheduled closure logs its own second.
                var k = i;
                _root.schedule.Execute(() => MemSnapLog("  " + k + "초 · " + MemSnapNow())).ExecuteLater(k * 1000);
            }
            // With -memstep, MemStep starts at 15 s and the idle snapshot and churn are skipped;
            // otherwise A_idle is taken at 20 s and then MemSnapChurn runs.
            foreach (var a in Environment.GetCommandLineArgs())
                if (a == "-memstep") { _root.schedule.Execute(MemStep).ExecuteLater(15000); return; }
            _root.schedule.Execute(() => MemSnapTake("A_idle", MemSnapChurn)).ExecuteLater(20000);
        }
        /// <summary>
        /// Every 2.5 s opens the next sheet, twice through the list (24 opens), logging how much
        /// allocated memory rose since the previous tick, then quits.
        /// </summary>
        void MemStep()
        {
            var opens = new Action[] {
                OpenBag, OpenCodex, OpenTitles, OpenDispatch, OpenForge, OpenPetSheet,
                OpenMarket, OpenDungeons, OpenQuests2, OpenMenu, OpenLevelSheet, OpenFloorSheet
            };
            int i = 0;
            long last = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
            MemSnapLog("하나씩 — 시작 " + MemSnapNow());
            // job starts as null so the lambda can refer to it and pause itself.
            IVisualElementScheduledItem job = null;
            job = _root.schedule.Execute(() =>
            {
                if (i > 0)
                {
                    var a = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
                    // The delta is charged to the sheet opened on the previous tick; integer
                    // division truncates, and a drop gives a negative value.
                    MemSnapLog("  " + opens[(i - 1) % opens.Length].Method.Name + " → " + ((a - last) / 1048576) + "MB · " + MemSnapNow());
                    last = a;
                }
                if (i >= opens.Length * 2)
                {
                    job.Pause(); CloseSheet();
                    MemSnapLog("끝 — 꺼진다");
                    Application.Quit();
                    return;
                }
                // A failing open is logged and the index still advances, so one broken sheet
                // doesn't stall the run.
                try { opens[i % opens.Length](); } catch (Exception e) { MemSnapLog("열기 실패 " + i + ": " + e.Message); }
                i++;
            }).Every(2500);
        }
        /// <summary>
        /// Opens sheets in rotation every 400 ms for 90 s (at most about 225 opens), then closes,
        /// collects, takes B_churn and quits.
        /// </summary>
        void MemSnapChurn()
        {
            var opens = new Action[] {
                OpenBag, OpenCodex, OpenTitles, OpenDispatch, OpenForge, OpenPetSheet,
                OpenMarket, OpenDungeons, OpenQuests2, OpenMenu, OpenLevelSheet, OpenFloorSheet
            };
            int i = 0;
            var t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = _root.schedule.Execute(() =>
            {
                if (Time.realtimeSinceStartup - t0 > 90f)
                {
                    // After stopping, a 3 s wait precedes the collection and snapshot, and
                    // quitting follows the snapshot callback by 1.5 s.
                    job.Pause(); CloseSheet();
                    MemSnapLog("돌려 연 횟수 " + i);
                    _root.schedule.Execute(() =>
                    {
                        GC.Collect();
                        MemSnapTake("B_churn", () =>
                        {
                            _root.schedule.Execute(() =>
                            {
                                MemSnapLog("끝 — 꺼진다");
                                Application.Quit();
                            }).ExecuteLater(1500);
                        });
                    }).ExecuteLater(3000);
                    return;
                }
                try { opens[i % opens.Length](); } catch (Exception e) { MemSnapLog("열기 실패 " + i + ": " + e.Message); }
                i++;
                // Writes a memory line after every 24 opens, that is, after each two full rounds
                // of the list.
                if (i % 24 == 0) MemSnapLog("  " + i + "번째 · " + MemSnapNow());
            }).Every(400);
        }
        /// <summary>
        /// Replaces any current effect with two unpickable layers on _root, rays added first so
        /// they sit under wow; kind 0 picks the glass variant, any other value ash.
        /// </summary>
        void Mourn(int kind, VisualElement toast, VisualElement art, VisualElement card, Label big, string itemId)
        {
            CloseWow();
            var rays = new VisualElement(); rays.AddToClassList("wow-back");
            rays.pickingMode = PickingMode.Ignore;
            var wow = new VisualElement(); wow.AddToClassList("wow");
            wow.pickingMode = PickingMode.Ignore;
            _wowRays = rays; _wow = wow;
            _root.Add(rays);
            _root.Add(wow);
            if (kind == 0) MournGlass(rays, wow, toast, art);
            else MournAsh(rays, wow, toast, art, card, big, itemId);
        }
        /// <summary>
        /// Takes the centre of the element's world bounds and converts it into _root's local
        /// coordinates.
        /// </summary>
        Vector2 RootCenterOf(VisualElement el)
        {
            var wb = el.worldBound;
            return _root.WorldToLocal(new Vector2(wb.x + wb.width / 2, wb.y + wb.height / 2));
        }
    }
}
