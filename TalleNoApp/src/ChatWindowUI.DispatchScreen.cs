/*
 * Plays the return animation for finished dispatches, draws the dispatch sheet with its two tabs,
 * and runs the countdowns shown on that sheet. DispatchReturnFx merges loot, picks the strongest
 * event and builds a full-screen overlay. It stores the overlay in _gacha, then hands every
 * element and timing value to a DispatchReturnRun that is stepped every 16 ms. OpenDispatch calls
 * DrawDispatch, which rebuilds the sheet from _s.dispatch on each call. Countdowns registered
 * through Cd share one scheduled one-second job, and CdReset clears them at the start of each
 * redraw.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Only the first dispatch's name, duration and pet bonus reach the headline and subline;
        /// with several dispatches, only their count is shown.
        /// </summary>
        private void DispatchReturnFx(DispatchDone[] list)
        {
            // Higher rank wins when dispatches report different events; any id not listed ranks 0,
            // the same as having no event.
            int Rank(string ev) { return ev == "jack" ? 4 : ev == "rich" ? 3 : ev == "cavein" ? 2 : ev == "find" ? 1 : 0; }

            if (list == null || list.Length == 0) return;
            // While another overlay holds _gacha, this retries every 400 ms with the same list, so
            // two full-screen effects never stack.
            if (_gacha != null) { _root.schedule.Execute(() => DispatchReturnFx(list)).ExecuteLater(400); return; }
            CloseToast();

            List<CartItem> loot = new List<CartItem>();
            string evId = "none", evT = "", evD = "";
            int evRank = 0;
            foreach (var d in list)
            {
                if (d.items != null) foreach (var it in d.items)
                {
                    // Counts for the same item id are summed across dispatches, e.g. n=2 and n=3
                    // for one id become a single entry with n=5.
                    CartItem have = loot.Find(x => x.id == it.id);
                    if (have != null) have.n += it.n; else loot.Add(new CartItem { id = it.id, n = it.n });
                }
                // The comparison is strict, so on a tie the earlier dispatch keeps the event, and
                // its name and description stay paired with that id.
                if (Rank(d.@event) > evRank) { evRank = Rank(d.@event); evId = d.@event; evT = d.eventName; evD = d.eventDesc; }
            }
            // At most four distinct items are shown, in the order they were first seen; later
            // items are dropped from the effect.
            if (loot.Count > 4) loot = loot.GetRange(0, 4);
            DispatchDone first = list[0];
            string headline = list.Length <= 1 ? first.name + "에서 돌아왔다" : list.Length + "곳에서 돌아왔다";
            // Under an hour the minutes are shown, e.g. 45 gives "45분"; 150 gives 150/60 = 2
            // hours, because integer division drops the rest. petPct 12.6 rounds to "+13%".
            string meta = list.Length <= 1
                ? (first.min < 60 ? first.min + "분" : (first.min / 60) + "시간") + (first.petPct > 0 ? " · 동행 펫 +" + Mathf.RoundToInt(first.petPct) + "%" : "")
                : "파견 " + list.Length + "개가 한꺼번에";
            Color evC = evId == "jack" ? new Color32(255, 120, 200, 255) : evId == "rich" ? new Color32(255, 201, 60, 255)
                : evId == "cavein" ? new Color32(170, 150, 130, 255) : evId == "find" ? new Color32(120, 200, 255, 255) : new Color32(200, 210, 220, 255);
            // hasEv is true for any ranked event; cavein gets its own flag instead of shine.
            bool shine = evId == "jack" || evId == "rich" || evId == "find", cave = evId == "cavein", hasEv = evRank > 0;

            Texture2D bgTex = Resources.Load<Texture2D>("hatch/bg_tunnel");
            Texture2D cartTex = Resources.Load<Texture2D>("dispatch/cart_full");
            Texture2D railTex = Resources.Load<Texture2D>("dispatch/rail");
            Texture2D soft = FxSoft();
            Texture2D cartWhite = FxWhite(cartTex);
            // An event adds 0.7 s before the land moment TL. END always falls 1.3 s after TL, so
            // the total is 4.2 s with an event and 3.5 s without.
            float TL = hasEv ? 2.9f : 2.2f;
            float END = TL + 1.3f;
            const float speed = 0.77f;
            const float laneR = 200f;
            const float tickW = 130f;
            // The cart keeps its texture's aspect ratio at the 200 px lane width, and falls back
            // to 168 px high when the texture is missing.
            float CH = cartTex != null ? laneR * cartTex.height / cartTex.width : 168f;
            float camW = 440f, camH = bgTex != null ? camW * bgTex.height / bgTex.width : 660f;
            // The background's top sits 0.77 of its height above y 350, e.g. camH 660 puts it at
            // 350 − 508.2 = −158.2.
            float camL = 350f - speed * camH;

            VisualElement over = new VisualElement();
            over.AddToClassList("gacha"); over.AddToClassList("dispfx");
            over.style.backgroundColor = new Color(12 / 255f, 10 / 255f, 9 / 255f, 1f);
            over.style.overflow = Overflow.Hidden;

            VisualElement cam = FxEl(over);
            cam.style.transformOrigin = new TransformOrigin(new Length(0), new Length(0));
            FxPlace(cam, 0, 0, 380, 640);
            FxPlace(FxEl(cam, bgTex), -30, camL, camW, camH);
            // A 1×32 strip runs from opaque at i=0 (alpha 255) to transparent at i=31 (alpha 0),
            // so the background's lower edge fades into the solid floor.
            Texture2D fadeT = new Texture2D(1, 32, TextureFormat.RGBA32, false);
            fadeT.wrapMode = TextureWrapMode.Clamp; fadeT.filterMode = FilterMode.Bilinear;
            { Color32[] g = new Color32[32];
                for (int i = 0; i < 32; i++) g[i] = new Color32(12, 10, 9, (byte)(Mathf.Clamp01(1f - i / 31f) * 255));
                fadeT.SetPixels32(g); fadeT.Apply(); }
            // The strip starts 60 px above the background's bottom and is 61 px tall, so it
            // overlaps the floor by one pixel and leaves no seam.
            FxPlace(FxEl(cam, fadeT), -30, camL + camH - 60, camW, 61);
            VisualElement floor = FxEl(cam);
            FxPlace(floor, -30, camL + camH, camW, 400);
            floor.style.backgroundColor = new Color(12 / 255f, 10 / 255f, 9 / 255f, 1f);

            VisualElement dim = FxEl(cam);
            // This rectangle is much larger than the 380×640 camera frame, so the dark layer still
            // covers it after the camera moves or scales.
            FxPlace(dim, -300, -300, 980, 1240);
            dim.style.backgroundColor = new Color(4 / 255f, 5 / 255f, 10 / 255f, 1);

            float tickH = railTex != null ? tickW * railTex.height / railTex.width : 34;
            // Six rail pieces run from x=−1 to 4 at a step of tickW − 10 = 120 px, so neighbours
            // overlap by 10 px; each piece's bottom sits at y 352.
            for (int x = -1; x < 5; x++) FxPlace(FxEl(cam, railTex), x * (tickW - 10), 352 - tickH, tickW, tickH);

            VisualElement evGlow = FxEl(cam, soft);
            evGlow.style.opacity = 0;

            VisualElement cartSh = FxEl(cam, soft);
            cartSh.style.unityBackgroundImageTintColor = new Color(0, 0, 0, 0.7f);
            VisualElement cartBox = FxEl(cam);
            // Bottom-centre origin makes any scale on the cart pivot around its base on the rail.
            cartBox.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            VisualElement cartImg = FxEl(cartBox, cartTex);
            cartImg.style.left = cartImg.style.top = cartImg.style.right = cartImg.style.bottom = 0;
            // A white copy of the cart lies over the image at zero opacity, ready to be faded in
            // as a flash.
            VisualElement cartTint = FxEl(cartBox, cartWhite);
            cartTint.style.left = cartTint.style.top = cartTint.style.right = cartTint.style.bottom = 0;
            cartTint.style.opacity = 0;

            FxCanvas cv = new FxCanvas();
            cam.Add(cv);

            VisualElement fl = FxEl(over, FxVignette());
            fl.style.left = fl.style.top = fl.style.right = fl.style.bottom = 0;

            VisualElement ui = FxEl(over);
            ui.style.left = ui.style.top = ui.style.right = ui.style.bottom = 0;
            Label tl = new Label(headline); tl.AddToClassList("dfx-title"); tl.pickingMode = PickingMode.Ignore; ui.Add(tl);
            Label sl = new Label(meta); sl.AddToClassList("dfx-sub"); sl.pickingMode = PickingMode.Ignore; ui.Add(sl);
            Label stamp = null, evL = null;
            if (hasEv)
            {
                // The stamp's suffix is "!!" for jack, "…" for cavein and "!" for any other event.
                stamp = new Label(evT + (evId == "jack" ? "!!" : cave ? "…" : "!"));
                stamp.AddToClassList("dfx-stamp"); stamp.pickingMode = PickingMode.Ignore;
                stamp.style.color = evC;
                stamp.style.borderTopColor = stamp.style.borderBottomColor = stamp.style.borderLeftColor = stamp.style.borderRightColor = evC;
                stamp.style.opacity = 0;
                ui.Add(stamp);
                evL = new Label(evD); evL.AddToClassList("dfx-ev"); evL.pickingMode = PickingMode.Ignore;
                evL.style.opacity = 0;
                ui.Add(evL);
            }

            VisualElement row = new VisualElement(); row.AddToClassList("dfx-row"); row.pickingMode = PickingMode.Ignore;
            ui.Add(row);
            // Each cell keeps its chip, its count label and the final count; chips start at scale
            // zero and labels at "×0".
            List<(VisualElement chip, Label lb, int full)> cells = new List<(VisualElement, Label, int)>();
            foreach (var it in loot)
            {
                VisualElement chip = new VisualElement(); chip.AddToClassList("dfx-cell"); chip.pickingMode = PickingMode.Ignore;
                chip.Add(new ItemArt(it.id, 36));
                Label n = new Label("×0"); n.AddToClassList("dfx-n"); chip.Add(n);
                chip.style.scale = new Scale(Vector2.zero);
                row.Add(chip); cells.Add((chip, n, it.n));
            }

            List<VisualElement> fly = new List<VisualElement>();
            foreach (var it in loot)
            {
                // One flying icon is made per loot item, in the same order as cells. Each is
                // parked off-screen and hidden.
                VisualElement f = FxEl(cam, ItemArt.Tex(it.id)); FxPlace(f, -100, -100, 34, 34);
                f.style.display = DisplayStyle.None; fly.Add(f);
            }

            VisualElement mat = new VisualElement();
            mat.AddToClassList("dfx-mat"); mat.pickingMode = PickingMode.Ignore; mat.style.opacity = 0;
            ui.Add(mat);
            // matureMin is in minutes and falls back to 120 when absent or not positive; it
            // becomes whole hours, e.g. 180 gives 3.
            int fullH = Mathf.RoundToInt((_s.dispatch != null && _s.dispatch.cart != null && _s.dispatch.cart.matureMin > 0 ? _s.dispatch.cart.matureMin : 120) / 60f);
            Label matT = new Label("광차에 실렸어요 · " + fullH + "시간 뒤 100%");
            matT.AddToClassList("dfx-mat-t"); mat.Add(matT);
            VisualElement bar = new VisualElement();
            bar.AddToClassList("dfx-mat-bar"); mat.Add(bar);
            VisualElement fill = new VisualElement();
            fill.AddToClassList("dfx-mat-fill"); bar.Add(fill);

            Label cap = new Label("");
            cap.AddToClassList("fx-cap"); cap.pickingMode = PickingMode.Ignore;
            over.Add(cap);
            cap.style.opacity = 0;
            Label skipTip = new Label("화면을 누르면 바로 결과"); skipTip.AddToClassList("ap-skip"); skipTip.pickingMode = PickingMode.Ignore;
            over.Add(skipTip);

            _gacha = over;
            _root.Add(over);

            // The scene's state goes to DispatchReturnRun, whose Step, DrawFx, skip and buttons
            // run the rest of the effect.
            DispatchReturnRun run = new DispatchReturnRun
            {
                owner = this, rnd = new System.Random(), parts = new List<FxQ>(), puffs = new List<Vector4>(),
                rocks = new List<Vector4>(), shakes = new List<(float, float, float)>(), lastReal = Time.realtimeSinceStartup,
                TL = TL, END = END, CH = CH, shine = shine, cave = cave, hasEv = hasEv, evId = evId, evC = evC,
                over = over, cam = cam, dim = dim, cartBox = cartBox, cartSh = cartSh, cartTint = cartTint, evGlow = evGlow,
                ui = ui, row = row, mat = mat, matFill = fill, tl = tl, sl = sl, stamp = stamp, evL = evL, cap = cap,
                skipTip = skipTip, loot = loot, fly = fly, cells = cells, fxCv = cv
            };
            // A click anywhere on the overlay goes to Skip, which the hint label advertises.
            over.RegisterCallback<ClickEvent>(run.Skip);
            cv.Draw = run.DrawFx;
            // The job handle is kept on run so the run can stop its own 16 ms loop.
            run.job = over.schedule.Execute(run.Step).Every(16);
        }

        private static Icon IcoT(IconKind k, float size, Color32 c)
        {
            return new Icon(k, size) { Tint = c };
        }

        /// <summary>
        /// Rebuilds the whole sheet each time: a status chip, a tab switch, then either the cart
        /// tab or the own-dispatch list with its cart card, slots and next locked slot.
        /// </summary>
        private void DrawDispatch()
        {
            // Clearing countdowns first stops the shared timer from writing into labels from the
            // previous drawing.
            CdReset();
            OpenSheet("파견", "disp");
            _reopen = OpenDispatch;
            _sheet.style.height = Length.Percent(78);
            _sheetBody.style.flexGrow = 1;

            DispatchView d = _s.dispatch;
            // With no places loaded, only a loading hint is shown and both tabs are skipped.
            if (d == null || d.places == null || d.places.Length == 0)
            {
                _sheetBody.Add(HintRow("파견을 불러오는 중…"));
                return;
            }

            int working = d.jobs != null ? d.jobs.Length : 0;
            VisualElement st = new VisualElement();
            st.AddToClassList("bag-tabs");
            // On tab 1 the chip shows robberies used today, e.g. robPerDay 5 and robLeft 3 give
            // "오늘 2 / 5"; on tab 0 it shows occupied slots out of slots.
            Label stL = new Label(_dispTab == 1 ? "오늘 " + (d.robPerDay - d.robLeft) + " / " + d.robPerDay : "칸 " + working + " / " + d.slots);
            stL.AddToClassList("bag-tab");
            // The chip is highlighted only while another action is still possible on the current
            // tab.
            if (_dispTab == 1 ? d.robLeft > 0 : working < d.slots) stL.AddToClassList("bag-tab-on");
            st.Add(stL);
            _sheetTool.Add(st);

            VisualElement seg = new VisualElement();
            seg.AddToClassList("shop-seg");
            seg.AddToClassList("disp-seg");
            string[] names = { "내 파견", "광차 털기" };
            for (int i = 0; i < names.Length; i++)
            {
                // ti copies the loop index so each button's handler keeps its own tab number.
                int ti = i;
                Button b = new Button(() => { if (_dispTab == ti) return; _dispTab = ti; OpenDispatch(); }) { text = names[i] };
                b.AddToClassList("shop-seg-btn");
                if (_dispTab == i) b.AddToClassList("shop-seg-on");
                seg.Add(b);
            }
            _sheetBody.Add(seg);

            // The cart tab's content comes from CartsBody, and the rest of this method is skipped.
            if (_dispTab == 1) { CartsBody(d); return; }

            if (d.cart != null) _sheetBody.Add(CartCard(d));
            else
            {
                VisualElement none = new VisualElement();
                none.AddToClassList("disp-cart");
                none.AddToClassList("disp-cart-empty");
                Label t0 = new Label("광차가 비었습니다");
                t0.AddToClassList("disp-cart-t");
                none.Add(t0);
                Label h0 = new Label("파견이 돌아오면 여기 실립니다. 2시간 두면 100%.");
                h0.AddToClassList("disp-hint");
                none.Add(h0);
                _sheetBody.Add(none);
            }

            VisualElement secL = new VisualElement();
            secL.AddToClassList("inv2-sec");
            Label lt = new Label("파견 칸");
            lt.AddToClassList("inv2-sec-t");
            secL.Add(lt);
            _sheetBody.Add(secL);

            int shown = 0;
            if (d.jobs != null)
                foreach (DispatchJob job in d.jobs) { _sheetBody.Add(JobRow(job)); shown++; }
            // Empty rows fill up to slots; if jobs already match or exceed slots, none are added.
            for (; shown < d.slots; shown++) _sheetBody.Add(EmptySlotRow());

            int lv = _s.level != null ? _s.level.lv : 1;
            // When a further slot exists, its unlock level slotLv[slots] is shown against the
            // player's level, which defaults to 1.
            if (d.slotLv != null && d.slots < d.slotLv.Length) _sheetBody.Add(LockedSlotRow(d.slotLv[d.slots], lv));

            _sheetBody.Add(HintRow("파견은 재료를 가져옵니다. 골드는 채굴로 법니다. 남의 광차는 [광차 털기] 탭에서."));
        }

        /// <summary>
        /// Converts Unix milliseconds to UTC+9 in 12-hour form, e.g. 13:05 becomes "오후 1:05" and
        /// 00:07 becomes "오전 12:07".
        /// </summary>
        private static string Clock(long ms)
        {
            DateTimeOffset k = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(TimeSpan.FromHours(9));
            int h = k.Hour;
            return (h < 12 ? "오전 " : "오후 ") + ((h % 12 == 0) ? 12 : h % 12) + ":" + k.Minute.ToString("00");
        }
        /// <summary>
        /// 3725 s gives "1:02:05", 125 s gives "2:05", and zero or negative gives "0:00".
        /// </summary>
        private static string Clock(int sec)
        {
            if (sec <= 0) return "0:00";
            int h = sec / 3600, m = sec % 3600 / 60, s = sec % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m + ":" + s.ToString("00");
        }
        private void CdReset() { _dispCd.Clear(); if (_dispCdJob != null) { _dispCdJob.Pause(); _dispCdJob = null; } }
        /// <summary>
        /// Each entry stores its start time, so the remaining time comes from real elapsed time,
        /// not from counting ticks.
        /// </summary>
        private void Cd(VisualElement ve, int sec, int kind = 0, float whole = 0, string tail = null, string head = null, Action zero = null)
        {
            _dispCd.Add(new DispCd { ve = ve, sec0 = sec, t0 = Time.realtimeSinceStartup, whole = whole, kind = kind, tail = tail, head = head, zero = zero });
            // Only one one-second job is started for all entries; with no _sheetBody the entry is
            // stored but nothing ticks it.
            if (_dispCdJob == null && _sheetBody != null) _dispCdJob = _sheetBody.schedule.Execute(CdTick).Every(1000);
        }
        private void CdTick()
        {
            for (int i = 0; i < _dispCd.Count; i++)
            {
                DispCd c = _dispCd[i];
                // Entries whose element has left the panel, or whose element was cleared after
                // firing, are skipped instead of removed.
                if (c.ve == null || c.ve.panel == null) continue;
                int left = Mathf.Max(0, c.sec0 - Mathf.FloorToInt(Time.realtimeSinceStartup - c.t0));
                if (c.kind == 0)
                {
                    if (c.ve is Label lb) lb.text = c.head + Clock(left) + c.tail;
                    // The zero callback runs once: the entry is cleared and written back before
                    // the call, so a redraw from inside z cannot fire it again.
                    if (left <= 0 && c.zero != null) { Action z = c.zero; c.zero = null; c.ve = null; _dispCd[i] = c; z(); }
                }
                else
                {
                    // For bars, kind 1 shrinks with the time left and other kinds grow, e.g. whole
                    // 600 and left 150 give 25% width or 75% width.
                    float frac = c.whole > 0 ? Mathf.Clamp01(left / c.whole) : 0;
                    c.ve.style.width = Length.Percent((c.kind == 1 ? frac : 1 - frac) * 100);
                }
            }
        }

        /// <summary>
        /// 45 gives "45초", 150 gives "2분" with the seconds dropped, and 3720 gives "1시간 2분".
        /// </summary>
        private static string Span(int sec)
        {
            if (sec <= 0) return "0초";
            if (sec < 60) return sec + "초";
            if (sec < 3600) return (sec / 60) + "분";
            return (sec / 3600) + "시간 " + (sec % 3600 / 60) + "분";
        }

        private void OpenDispatch()
        {
            DrawDispatch();
            // Carts are requested only on the cart tab and only when logged in and not frozen; the
            // sheet is drawn first either way.
            if (_dispTab == 1 && _loggedIn && !_frozen) _chat.Carts();
        }
    }
}
