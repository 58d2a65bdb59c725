/*
 * Builds the chat window's header and dock icons, runs the per-frame loop, and manages the
 * scrolling talk and guild log. Update does the frame work: it reveals the window a couple of
 * frames after the first paint, throttles the frame rate while the window is invisible, pumps the
 * chat client, and once data is loaded refreshes status and fires the client's Tick on a timer.
 * Talk messages go through Me and DateDivider into Push, which caps each row list and appends to
 * the visible log only when the log's children still match that list; otherwise it rebuilds
 * everything with RedrawLog. Scroll state is shared through _stickBottom, _contentH and the jump
 * button, and KeepBottom, UpdateJump and ScrollToEnd keep these consistent. Quitting asks for
 * confirmation when logged in and starts a background kill timer before Application.Quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>헤더 아이콘</summary>
        void BuildIcons()
        {
            // _tip must exist before any AddIcon or DockIcon call, because both attach their
            // tooltips through it.
            _tip = new Tip(_root);
            AddIcon("btn-min", IconKind.WinMin, 16, "최소화");
            AddIcon("btn-lupin", IconKind.Mask, 17, "루팡 모드 — 작은 카드로 몰래");
            AddIcon("btn-close", IconKind.WinClose, 16, "닫기");
            // The three window buttons rest at partial opacity and go fully opaque on hover;
            // buttons or icons that are not found are skipped.
            foreach (var (name, rest) in new[] { ("btn-min", 0.7f), ("btn-lupin", 0.56f), ("btn-close", 0.85f) })
            {
                var b = _root.Q<Button>(name);
                var glyph = b?.Q<Icon>();
                if (glyph == null) continue;
                // r is the value the leave callback restores, e.g. 0.56 for the lupin button.
                float r = rest;
                glyph.style.opacity = r;
                b.RegisterCallback<PointerEnterEvent>(_ => glyph.style.opacity = 1f);
                b.RegisterCallback<PointerLeaveEvent>(_ => glyph.style.opacity = r);
            }
            AddIcon("btn-disp", IconKind.Cart, 17, "파견 — 광부를 갱도로 보낸다", new Color32(0x1F, 0x1F, 0x1F, 0xFF), new Color32(0x00, 0x00, 0x00, 0xFF));
            AddIcon("btn-market", IconKind.Shop, 16, "상점");
            AddIcon("btn-pick", IconKind.Guild, 15, "길드", new Color32(0x1F, 0x1F, 0x1F, 0xFF), new Color32(0x00, 0x00, 0x00, 0xFF));
            AddIcon("btn-quest", IconKind.Quest, 16, "퀘스트", new Color32(0x1F, 0x1F, 0x1F, 0xFF), new Color32(0x00, 0x00, 0x00, 0xFF));
            // Each dot ignores picking, so clicks still reach the button it sits on.
            _questDot = new VisualElement();
            _questDot.AddToClassList("hdr-dot");
            _questDot.pickingMode = PickingMode.Ignore;
            _root.Q<Button>("btn-quest")?.Add(_questDot);
            _bagDot = new VisualElement();
            _bagDot.AddToClassList("hdr-dot");
            _bagDot.pickingMode = PickingMode.Ignore;
            _dispDot = new VisualElement();
            _dispDot.AddToClassList("hdr-dot");
            _dispDot.pickingMode = PickingMode.Ignore;
            _root.Q<Button>("btn-disp")?.Add(_dispDot);
            AddIcon("btn-menu", IconKind.Menu, 16, "메뉴", new Color32(0x1F, 0x1F, 0x1F, 0xFF), new Color32(0x00, 0x00, 0x00, 0xFF));
            DockIcon("btn-plus", IconKind.Plus, 18, "강화", "곡괭이 강화");
            DockIcon("btn-forge", IconKind.Anvil, 19, "조합", "조합 — 장비 합성 · 재조합 · 광석 조합 · 승급");
            DockIcon("btn-dungeon", IconKind.Mine, 17, "던전", "던전", big: true);
            DockIcon("btn-bag", IconKind.Inventory, 18, "가방", "인벤토리");
            DockIcon("btn-pet", IconKind.Paw, 19, "펫", "펫 — 알 부화 · 먹이 · 합성");
            // The fuel notice is optional; when present it gets a flame icon, the FuelPop click
            // handler and a tooltip.
            var fuel = _root.Q<Button>("notice-fuel");
            if (fuel != null)
            {
                _fuelIcon = new Icon(IconKind.Flame, 14) { Tint = new Color32(0xB0, 0xB8, 0xC0, 0xFF) };
                fuel.Add(_fuelIcon);
                fuel.clicked += FuelPop;
                _tip.Attach(fuel, "화로 — 광석을 태워 채집 효율 ↑");
            }
            _root.Q<VisualElement>("megaphone-slot").Add(new Icon(IconKind.Megaphone, 15) { Tint = new Color32(0xFF, 0xD8, 0x6B, 0xFF) });
            var chev = _root.Q<VisualElement>("chev-slot");
            if (chev != null) chev.style.display = DisplayStyle.None;
            MemSnapStart();

            // 헤더 좌측 아바타 — 코드로 그린 광부, 상태에 따라 장비 교체
            var av = _root.Q<VisualElement>("hdr-avatar");
            _miner = new MinerAvatar();
            av.Add(_miner);
            GrowthInit();
        }

        /// <summary>
        /// Adds an icon and a caption label to a dock button and returns the icon, or null when no
        /// button has that name. Big buttons use the same tint for idle and hover, so they do not
        /// change on hover.
        /// </summary>
        Icon DockIcon(string name, IconKind kind, float size, string label, string tip, bool big = false)
        {
            var b = _root.Q<Button>(name);
            if (b == null) return null;
            var ic = new Icon(kind, size);
            b.Add(ic);
            if (big)
                _tip.Attach(b, tip, ic,
                    () => Theme.DockBigIcon, () => Theme.DockBigIcon);
            else
                _tip.Attach(b, tip, ic,
                    () => Theme.DockIcon, () => Theme.DockIconHover);
            var lb = new Label(label);
            lb.AddToClassList("dock-lb");
            lb.pickingMode = PickingMode.Ignore;
            b.Add(lb);
            return ic;
        }

        /// <summary>
        /// Returns null when the button is missing. Names in HeaderButtons always take the theme
        /// header tints and ignore any idle or hover colours passed in. Other buttons use the given
        /// colours, which may be null.
        /// </summary>
        Icon AddIcon(string name, IconKind kind, float size, string tip,
            Color? idle = null, Color? hover = null)
        {
            var b = _root.Q<Button>(name);
            if (b == null) return null;
            var ic = new Icon(kind, size);
            b.Add(ic);
            if (HeaderButtons.Contains(name))
                _tip.Attach(b, tip, ic,
                    () => Theme.HeaderIcon, () => Theme.HeaderIconHover);
            else
                _tip.Attach(b, tip, ic, idle, hover);
            return ic;
        }

        /// <summary>
        /// When not logged in, this quits at once. Otherwise it shows a centred confirmation whose
        /// first button calls QuitForReal and whose second only closes the popup.
        /// </summary>
        void Quit()
        {
            if (!_loggedIn) { QuitForReal(); return; }
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312f;
            var title = new Label("게임을 종료할까요?");
            title.AddToClassList("item-name");
            pop.Add(title);
            pop.Add(HintRow("꺼져 있는 동안에도 30% 효율로 계속 캡니다."));
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            var yes = PopButton("종료", QuitForReal);
            btns.Add(yes);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        void QuitForReal()
        {
            // Lupin mode is switched off and the window size is remembered before the notifier and
            // the chat client are stopped.
            if (_lupinOn) LupinToggle(false);
            WindowShell.RememberSize();
            Notifier.Close();
            _chat.Stop();
            // 종료가 멈춰도 프로세스가 남지 않도록
            new Thread(() =>
            {
                // The thread is a background thread, so it does not keep the process alive by
                // itself. If the process is still running after 2.5 s it kills it, and any
                // exception from Kill is swallowed.
                Thread.Sleep(2500);
                try { Process.GetCurrentProcess().Kill(); } catch { }
            }) { IsBackground = true }.Start();
            Application.Quit();
        }

        static string Hours(TimeSpan t)
        {
            // TotalHours is truncated and Minutes is only the minute part, e.g. 1 h 35 min gives
            // "1시간 35분", 26 h 5 min gives "26시간 5분" and 50 min gives "50분".
            if (t.TotalHours >= 1) return (int)t.TotalHours + "시간 " + t.Minutes + "분";
            return t.Minutes + "분";
        }

        /// <summary>
        /// 첫 페인트 이벤트
        /// </summary>
        void OnFirstPaint(MeshGenerationContext ctx)
        {
            // Unsubscribing means only the first paint sets _painted; Update then counts frames
            // from that point.
            _root.generateVisualContent -= OnFirstPaint;
            _painted = true;
        }

        /// <summary>숨어 있을 때 프레임을 낮춘다</summary>
        void FrameThrottle()
        {
            // 시작/복귀(-10000,-10000)는 숨김으로 치지 않는다. 그렇지 않으면 창을 다시 띄우자마자
            // 5fps가 되어, 사용자에게는 깨진 것처럼 보인다(복귀한 게 아니라 4frame마다 갱신하는 것뿐)
            bool low = WindowShell.IsInvisible;
            // Settings change only on a transition, so they are not rewritten every frame.
            if (low == _lowFps) return;
            _lowFps = low;
            // vSync has to be off for targetFrameRate to take effect. Restoring sets vSync back to
            // 1 and the frame rate to -1, the platform default.
            if (low) { QualitySettings.vSyncCount = 0; Application.targetFrameRate = 5; }
            else { QualitySettings.vSyncCount = 1; Application.targetFrameRate = -1; }
        }

        /// <summary>
        /// The window is revealed once, when the first paint has happened and at least two Update
        /// calls have passed since then. After that come throttling, the lupin and notifier polls,
        /// and the network tick. Chat polling, input and the timers below only run while not
        /// frozen.
        /// </summary>
        void Update()
        {
            // 창을 숨길 때, 트리가 그대로 있으므로 다음 브레이크에서 보인다
            if (!_revealed && _painted && ++_framesSincePaint >= 2)
            {
                _revealed = true;
                WindowShell.RevealAfterBoot();
            }

            FrameThrottle();
            PollWidgetRequests();

            LupinPoll();

            // Clicking a notification brings the window back and opens the bag with its filter
            // reset, but only once data is loaded.
            if (Notifier.ConsumeClick())
            {
                WindowShell.Show();
                if (_s.loaded) { _bagFilter = 0; OpenBag(); }
            }

            // NetTick runs even while _frozen. The early return below skips only local polling and
            // the timers.
            _chat.NetTick();

            if (_frozen) return;

            PollChat();
            PumpInputJobs();
            if (!_s.loaded) return;

            float dt = Time.unscaledDeltaTime;
            _sinceProg += dt;
            _sinceStatus += dt;
            // The status refreshes about four times a second.
            if (_sinceStatus >= 0.25f) { _sinceStatus = 0f; RefreshStatus(); }
            _sinceTick += dt;
            // The interval is longer or shorter depending on whether the window is hidden. The
            // timer resets even when not logged in, but _chat.Tick runs only when logged in.
            if (_sinceTick >= (WindowShell.IsHidden ? TickHiddenSeconds : TickWatchingSeconds))
            {
                _sinceTick = 0f;
                if (_loggedIn) _chat.Tick();
            }
        }

        /// <summary>
        /// 위젯 요청
        /// </summary>
        void PollWidgetRequests()
        {
        }

        void ShowLines(string[] lines, Drop[] drops = null, int dropAt = -1)
        {
            if (lines == null) return;
            int head = drops != null && dropAt >= 0 ? Mathf.Min(dropAt, lines.Length) : lines.Length;
            for (int i = 0; i < head; i++) MineQuiet(lines[i]);
            if (drops == null) return;

            // best ends as the highest rarity among drops that have an id, which relies on the
            // ordering of the Rarity enum values.
            var best = Rarity.일반;
            bool any = false;
            for (int i = 0; i < drops.Length; i++)
            {
                var d = drops[i];
                if (d == null || string.IsNullOrEmpty(d.id)) continue;
                MineQuiet(DropText(d));
                var r = Items.RarityOf(d.id);
                if (!any || r > best) best = r;
                any = true;
            }
            if (any) BagDropFx(drops);

            // A desktop notice is sent only when NotifyMin is non-negative, the best rarity
            // reaches it, lupin mode is off and the main window is in the background.
            int min = NotifyMin;
            if (any && min >= 0 && (int)best >= min && !_lupinOn && Notifier.MainInBackground())
            {
                string show = null, rid = null;
                int count = 0;
                foreach (var d in drops)
                {
                    if (d == null || string.IsNullOrEmpty(d.id) || (int)Items.RarityOf(d.id) < min) continue;
                    count++;
                    // The first qualifying drop is taken, then replaced by any drop at the best
                    // rarity, so the last best-rarity drop wins. count counts every qualifying
                    // drop, e.g. three give "획득 · 외 2개".
                    if (show == null || Items.RarityOf(d.id) == best)
                    {
                        show = Items.NameOf(d.id) + (d.count > 1 ? " ×" + d.count : "");
                        rid = d.id;
                    }
                }
                if (show != null)
                    Notifier.Show(show, Rarities.Name(best), "획득" + (count > 1 ? " · 외 " + (count - 1) + "개" : ""),
                        ToColor32(Rarities.Color(best)), ItemArt.Tex(rid));
            }
        }

        /// <summary>
        /// Four rarities have fixed log colours; any other rarity uses its palette colour as RGB
        /// hex.
        /// </summary>
        static string LogHex(Rarity r)
        {
            switch (r)
            {
                case Rarity.일반: return "E3E8ED"; // 흰색 아님 — 팔레트에 흰색은 없다
                case Rarity.아티팩트: return "FFD86B"; // 황금
                case Rarity.스페셜: return "5EF2E6"; // 시안 청록
                case Rarity.태초: return "FF8A50"; // 주황
                default: return ColorUtility.ToHtmlStringRGB(Rarities.Color(r));
            }
        }

        /// <summary>
        /// 로그 색 수정
        /// </summary>
        string DropText(Drop d)
        {
            string n = Items.NameOf(d.id);
            string hex = LogHex(Items.RarityOf(d.id));
            string name = "<color=#" + hex + ">" + n + "</color>";
            // Chest drops return a plain sentence without the coloured name.
            if (d.id == "chest") return "보물상자를 " + d.count + "개 찾았습니다.";
            return name + " ×" + d.count;
        }

        void SetView(bool talk)
        {
            if (_showTalk != talk) _stickBottom = true; // 뷰를 다시 고르면 가장 최근 채팅으로
            _showTalk = talk;
            _segTalk.EnableInClassList("seg-on", talk);
            _segLog.EnableInClassList("seg-on", !talk);
            if (!talk && _guildDot != null) _guildDot.style.display = DisplayStyle.None;
            // The login panel shows only when not logged in and no token is pending, and the lupin
            // button is hidden while it shows.
            bool login = !_loggedIn && !_tokenPending;
            _login.style.display = login ? DisplayStyle.Flex : DisplayStyle.None;
            _log.style.display = DisplayStyle.Flex;
            _root.Q<VisualElement>("titlebar")?.EnableInClassList("titlebar-login", login);
            var lupin = _root.Q<Button>("btn-lupin");
            if (lupin != null) lupin.style.display = login ? DisplayStyle.None : DisplayStyle.Flex;
            RedrawLog();
        }

        void RedrawLog()
        {
            // If the log was pinned to the bottom or was empty, the rebuilt log scrolls to the
            // end. Otherwise the old offset is restored after a 1 ms delay, once layout has run.
            // An empty guild list shows the GuildEmpty placeholder, and an empty talk list shows a
            // hint.
            bool wasBottom = _stickBottom || _log.childCount == 0;
            float keep = _log.scrollOffset.y;
            _log.Clear();
            var rows = _showTalk ? _talkRows : _guildRows;
            if (rows.Count == 0)
            {
                if (!_showTalk) { _log.Add(GuildEmpty()); ShowJump(false); return; }
                var hint = new Label("아직 대화가 없습니다.\n먼저 인사를 건네보세요.");
                hint.AddToClassList("hint");
                _log.Add(hint);
                ShowJump(false);
                return;
            }
            for (int i = 0; i < rows.Count; i++) _log.Add(rows[i]);
            if (wasBottom) ScrollToEnd();
            else _log.schedule.Execute(() =>
            {
                _log.scrollOffset = new Vector2(0, keep);
                UpdateJump();
            }).ExecuteLater(1);
        }

        /// <summary>
        /// 버튼
        /// </summary>
        void BuildJump()
        {
            // The jump button sits in the log's parent, not in the scroll content. It is
            // repositioned to 44 px above the log's bottom on every geometry change, and it
            // re-pins the view when the content grows.
            _jumpWrap = new VisualElement();
            _jumpWrap.AddToClassList("jump-wrap");
            _jumpWrap.pickingMode = PickingMode.Ignore;
            _jump = new Button(() => { _stickBottom = true; ScrollToEnd(); ShowJump(false); });
            _jump.AddToClassList("jump");
            var ic = new Icon(IconKind.ChevronDown, 12) { Tint = new Color32(0xFF, 0xFF, 0xFF, 0xFF) };
            ic.pickingMode = PickingMode.Ignore;
            _jump.Add(ic);
            var lbl = new Label("최근 채팅으로");
            lbl.AddToClassList("jump-text");
            lbl.pickingMode = PickingMode.Ignore;
            _jump.Add(lbl);
            _jumpWrap.Add(_jump);
            _log.parent.Add(_jumpWrap);

            _log.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                _jumpWrap.style.top = _log.layout.yMax - 44f;
                KeepBottom();
            });
            _log.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => KeepBottom());
            _log.contentContainer.style.paddingLeft = 15f;
            _log.contentContainer.style.paddingBottom = 12f;
            _log.verticalScroller.valueChanged += _ =>
            {
                // When pinned and the content height changed by more than 0.5 px, the view
                // re-pins. Otherwise only the jump state is updated, so a user's scroll can unpin
                // it.
                float h = _log.contentContainer.layout.height;
                if (_stickBottom && Mathf.Abs(h - _contentH) > 0.5f) { _contentH = h; KeepBottom(); }
                else { _contentH = h; UpdateJump(); }
            };
        }

        bool AtBottom()
        {
            // Allows 40 px of slack, e.g. content 1000 and viewport 400 give max 600, so an offset
            // of 560 already counts as the bottom. Content shorter than the viewport is always at
            // the bottom.
            float max = _log.contentContainer.layout.height - _log.contentViewport.layout.height;
            return max <= 0 || _log.scrollOffset.y >= max - 40;
        }

        void UpdateJump()
        {
            if (_jumpWrap == null) return;
            _stickBottom = AtBottom();
            // The jump button appears only when logged in and away from the bottom; ShowJump also
            // hides it while _sheet has the open class.
            ShowJump(!_stickBottom && _loggedIn);
        }

        /// <summary>
        /// 아래쪽
        /// </summary>
        void KeepBottom()
        {
            // Pinning sets the offset to the full content height and records that height for the
            // valueChanged check.
            if (_stickBottom) { _contentH = _log.contentContainer.layout.height; _log.scrollOffset = new Vector2(0, _contentH); ShowJump(false); }
            else UpdateJump();
        }

        void ShowJump(bool on) { if (_jumpWrap != null) _jumpWrap.style.display = on && !_sheet.ClassListContains("open") ? DisplayStyle.Flex : DisplayStyle.None; }

        /// <summary>
        /// 로그 제한
        /// </summary>
        void Push(List<VisualElement> rows, VisualElement row, bool isTalkList = false, bool forceBottom = false)
        {
            rows.Add(row);
            VisualElement trimmed = null;
            // The oldest rows are dropped past MaxLogRows, and the last removed one is kept so it
            // can be taken out of the log too.
            while (rows.Count > MaxLogRows) { trimmed = rows[0]; rows.RemoveAt(0); }
            if (rows != (_showTalk ? _talkRows : _guildRows)) return; // 보이지 않는 목록 — DOM을 건드리지 않는다

            // 새 줄은 채팅 끝에 붙인다 — 그 밖의 어떤 이벤트도 스크롤을 건드리지 않는다
            if (_log.childCount != rows.Count - 1 + (trimmed != null ? 1 : 0)) { RedrawLog(); return; }
            // This is reached only when the log held exactly the list's previous rows. For
            // example, with a limit of 200 and a full list, the push and trim leave 200 rows, so
            // the log must have had 200 children. A hint label or any other mismatch leads to a
            // full redraw instead.
            if (trimmed != null) trimmed.RemoveFromHierarchy();
            _log.Add(row);
            if (_stickBottom || forceBottom) ScrollToEnd();
            else UpdateJump();
        }

        void ScrollToEnd()
        {
            // KeepBottom runs twice, after 1 ms and after 60 ms, to catch layout that settles
            // later.
            _stickBottom = true;
            _log.schedule.Execute(KeepBottom).ExecuteLater(1);
            _log.schedule.Execute(KeepBottom).ExecuteLater(60);
        }

        void Sys(string text)
        {
            AlertAdd(text, false);
            if (ShortNote(text)) Notify(text); // 문단·긴 설명은 로그에만
        }

        /// <summary>
        /// A note counts as short when it is a single non-empty line of at most 40 characters.
        /// </summary>
        static bool ShortNote(string t) => !string.IsNullOrEmpty(t) && t.IndexOf('\n') < 0 && t.Length <= 40;

        /// <summary>
        /// 채굴 로그 기록
        /// </summary>
        void Mine(string text)
        {
            AlertAdd(text, true);
            if (ShortNote(text)) Notify(text);
        }

        /// <summary>
        /// 채굴 로그 기록
        /// </summary>
        void MineQuiet(string text)
        {
            AlertAdd(text, true);
        }

        void Me(string text, ItemShow show = null, long at = 0, string pet = null, int pr = 0)
        {
            DateDivider(at);
            // DateDivider runs first and may clear _lastTalkSender, so the first message after a
            // new date is never grouped.
            bool grouped = _lastTalkSender == "me";
            _lastTalkSender = "me";
            Push(_talkRows, Bubble(null, text, true, grouped, null, show, at, null, 0, -1, 0, pet, pr), true);
        }
        static DateTime MsgTime(long at)
        {
            // Zero or negative timestamps mean now; other values are Unix milliseconds converted
            // to local time.
            if (at <= 0) return DateTime.Now;
            return DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().DateTime;
        }
        void DateDivider(long at)
        {
            // The date is formatted in ko-KR with the weekday name. A divider is pushed only when
            // this string differs from the last one.
            string d = MsgTime(at).ToString("yyyy년 M월 d일 dddd", new System.Globalization.CultureInfo("ko-KR"));
            if (d == _lastTalkDate) return;
            _lastTalkDate = d;
            var l = new Label(d);
            l.AddToClassList("sys"); l.AddToClassList("sys-date");
            _lastTalkSender = null; // 날짜가 바뀌면 이름표를 다시 단다
            Push(_talkRows, l, true);
        }
        static bool HasShow(ItemShow sh) => sh != null && !string.IsNullOrEmpty(sh.id);

        void OnDestroy()
        {
            _chat.Stop();
        }

        void TryLogin()
        {
            // The id and join code are trimmed but the password is not. The button stays disabled
            // until LoginMsg re-enables it.
            string u = (_loginUser.value ?? "").Trim();
            string pw = _loginPw.value ?? "";
            string join = (_loginJoin.value ?? "").Trim();
            if (u.Length < 2) { LoginMsg("아이디는 2자 이상이어야 합니다."); return; }
            if (pw.Length < 6) { LoginMsg("비밀번호는 6자 이상이어야 합니다."); return; }
            LoginMsg("");
            _loginGo.SetEnabled(false); _loginGo.text = "로그인 중…";
            _chat.Login(u, pw, join);
        }

        void LoginMsg(string text)
        {
            _loginMsg.text = text;
            _loginMsg.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            // Every LoginMsg call re-enables the button and resets its caption, which is why
            // TryLogin clears the message before disabling it.
            _loginGo.SetEnabled(true);
            _loginGo.text = _joinOpen ? "새로 만들기" : "로그인";
        }
    }
}
