/*
 * Builds the UI Toolkit elements for the dispatch panel: a cart card, one row per running job,
 * empty and locked slot rows, and a sheet for sending a new job. The cart card has two layouts,
 * chosen by CartUnderRob(): a robbery layout with a block button and a maturing layout with a
 * ripeness bar. The send sheet keeps the player's choices in _dispPlace, _dispMin and _dispPet.
 * Each choice button writes its field and calls OpenDispatchSend again, which rebuilds the whole
 * sheet, including the cost and value preview. Server actions go through Act with a _chat call and
 * OpenDispatch.
 */
using System;
using System.Text;
using Ico = TalleNo.App.ItemArt;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Builds the cart card from D.cart, with one layout while someone is robbing it and
        /// another while it matures. D.cart is dereferenced without a null check, so callers must
        /// pass a view that has a cart.
        /// </summary>
        VisualElement CartCard(DispatchView D)
        {
            var c = D.cart;
            // Both values are read once here, so the first clock text and bar width come from one
            // snapshot of the remaining rob time.
            var underRob = CartUnderRob();
            var secLeft = RobLeft();
            var card = new VisualElement();
            card.AddToClassList("disp-cart");
            if (underRob) card.AddToClassList("disp-cart-rob");

            var head = new VisualElement();
            head.AddToClassList("disp-cart-head");
            // The title is either the robbing notice or the total item count from Total, which
            // counts 0 when the item list is null.
            var title = new Label(underRob ? "누가 광차를 뒤지고 있습니다" : ("광차에 " + Total(c.items) + "개"));
            title.AddToClassList("disp-cart-t");
            head.Add(title);
            var sp = new VisualElement();
            sp.style.flexGrow = 1;
            head.Add(sp);
            if (!underRob)
            {
                // mature is a 0–1 fraction shown as a whole percent, so 0.734 becomes 73.
                int pct = Mathf.RoundToInt(c.mature * 100f);
                var pctLab = new Label(pct + "%");
                pctLab.AddToClassList("disp-pct");
                head.Add(pctLab);
            }
            card.Add(head);

            if (underRob)
            {
                var clock = new Label(Clock(secLeft)); clock.AddToClassList("disp-count");
                card.Add(clock);
                Cd(clock, secLeft, 0, 0);
                // Remaining rob seconds are scaled against the grace period in seconds. For
                // example robGraceMin 5 gives 300, and secLeft 120 gives a bar of 0.4. A grace of
                // 0 falls back to 1 so the division never divides by zero.
                float denom = Mathf.Max(1, D.robGraceMin * 60);
                var bar = Bar(Mathf.Clamp01(secLeft / denom), true);
                card.Add(bar);
                // Bar gives its inner element the "disp-bar-fill" class, so this lookup finds the
                // fill that Cd is given.
                var fill = bar.Q(null, "disp-bar-fill");
                if (fill != null) Cd(fill, secLeft, 1, denom);
                var hint = new Label("막으면 한 톨도 안 뺏기고 숙성도 그대로입니다.");
                hint.AddToClassList("disp-hint");
                hint.style.unityTextAlign = TextAnchor.MiddleCenter;
                card.Add(hint);
            }
            else
            {
                // Progress is measured from matureFrom to 1, not from 0. For example matureFrom
                // 0.5 and mature 0.75 fill the bar halfway. The 0.001 floor keeps a matureFrom of
                // 1 from dividing by zero.
                card.Add(Bar(Mathf.Clamp01((c.mature - D.matureFrom) / Mathf.Max(0.001f, 1f - D.matureFrom)), false));
                var sub = new VisualElement(); sub.AddToClassList("disp-cart-sub");
                var aged = new Label("숙성 " + Span(c.agedSec) + " / " + c.matureMin + "분");
                aged.AddToClassList("disp-hint");
                sub.Add(aged);
                var ssp = new VisualElement(); ssp.style.flexGrow = 1; sub.Add(ssp);
                // Seconds until full ripeness, floored at 0. For example matureMin 120 and agedSec
                // 5400 leave 1800 seconds; once 0 is reached the label says the cart is fully
                // ripe.
                int wait = Mathf.Max(0, c.matureMin * 60 - c.agedSec);
                var left = new Label(wait > 0 ? (Span(wait) + " 더 두면 100%") : "다 익었습니다");
                left.AddToClassList("disp-hint");
                sub.Add(left);
                card.Add(sub);
            }

            var chips = new VisualElement();
            chips.AddToClassList("disp-chips");
            // One chip per cart entry, showing its art, name and count; a null list leaves the row
            // empty.
            if (c.items != null) foreach (var it in c.items) chips.Add(ItemChip(it.id, it.n));
            card.Add(chips);

            if (underRob)
            {
                // Blocking passes the chat call to Act with OpenDispatch, the same pattern the
                // collect buttons use.
                var block = new Button(() => Act(() => _chat.CartBlock(), OpenDispatch)) { text = "막기" };
                block.AddToClassList("disp-block");
                // The button starts disabled when no blocks are left for today.
                block.SetEnabled(D.blockLeft > 0);
                card.Add(block);
                // Checks every 250 ms. Once the rob timer reaches zero it disables the button and
                // relabels it as too late. The enabledSelf check makes the change happen once and
                // leaves a button that was already disabled untouched.
                block.schedule.Execute(() =>
                {
                    if (RobLeft() <= 0 && block.enabledSelf)
                    {
                        block.SetEnabled(false);
                        block.text = "늦었습니다";
                    }
                }).Every(250);
                // While the cart is being robbed, collecting at the current ripeness is still
                // offered as a secondary choice.
                var go = new Button(() => Act(() => _chat.CartCollect(), OpenDispatch)) { text = "그냥 지금 걷기 · " + Mathf.RoundToInt(c.mature * 100f) + "%" };
                go.AddToClassList("disp-collect");
                go.AddToClassList("disp-collect-2nd");
                card.Add(go);
                var fooc = new Label("오늘 막기 " + D.blockLeft + " / " + D.blockPerDay);
                fooc.AddToClassList("disp-hint");
                fooc.style.unityTextAlign = TextAnchor.MiddleCenter;
                card.Add(fooc);
            }
            else
            {
                // robbable picks between a warning that the cart can be robbed now and a note of
                // how many minutes after arrival it becomes robbable.
                if (c.robbable)
                {
                    var warn = new Label("지금은 털릴 수 있는 상태입니다");
                    warn.AddToClassList("disp-warn");
                    card.Add(warn);
                }
                else
                {
                    var after = new Label("도착 " + D.robAfterMin + "분 뒤부터 털릴 수 있습니다");
                    after.AddToClassList("disp-hint");
                    card.Add(after);
                }
                var collect = new Button(() => Act(() => _chat.CartCollect(), OpenDispatch)) { text = "지금 걷기 · " + Mathf.RoundToInt(c.mature * 100f) + "%" };
                collect.AddToClassList("disp-collect");
                card.Add(collect);
            }
            return card;
        }
        /// <summary>
        /// Sums the n of every item; a null array gives 0.
        /// </summary>
        static int Total(CartItem[] items) { int t = 0; if (items != null) foreach (var it in items) t += it.n; return t; }
        VisualElement ItemChip(string id, int n)
        {
            var chip = new VisualElement();
            chip.AddToClassList("disp-chip");
            var art = new VisualElement(); art.AddToClassList("disp-chip-art"); art.Add(new Ico(id, 26f)); chip.Add(art);
            var lab = new Label(Items.NameOf(id) + " " + n); lab.AddToClassList("disp-chip-t"); chip.Add(lab);
            return chip;
        }
        /// <summary>
        /// Makes a bar whose inner fill width is t as a percent, clamped to 0–100. red adds the rob
        /// styling class.
        /// </summary>
        VisualElement Bar(float t, bool red)
        {
            var bar = new VisualElement(); bar.AddToClassList("disp-bar");
            var fill = new VisualElement(); fill.AddToClassList("disp-bar-fill");
            if (red) fill.AddToClassList("disp-bar-red");
            fill.style.width = new Length(Mathf.Clamp01(t) * 100f, LengthUnit.Percent);
            bar.Add(fill);
            return bar;
        }
        /// <summary>
        /// One running job: the name with its duration, the pet bonus line, the remaining time and
        /// a bar of elapsed time.
        /// </summary>
        VisualElement JobRow(DispatchJob j)
        {
            var slot = new VisualElement(); slot.AddToClassList("disp-slot");
            var top = new VisualElement(); top.AddToClassList("disp-slot-top");
            var ico = new VisualElement(); ico.AddToClassList("disp-slot-ico");
            ico.Add(IcoT(IconKind.Cart, 18f, new Color32(0x16, 0x83, 0xff, 0xff))); top.Add(ico);
            var txt = new VisualElement(); txt.style.flexGrow = 1;
            var name = new Label(j.name + "  " + MinName(j.min)); name.AddToClassList("disp-slot-t"); txt.Add(name);
            // No pet id means the job went alone; otherwise the harvest bonus is shown with at
            // most one decimal, such as +12.5%.
            var petLab = new Label(string.IsNullOrEmpty(j.pet) ? "혼자 갔습니다" : ("펫 동행 · 수확 +" + j.petPct.ToString("0.#") + "%")); petLab.AddToClassList("disp-hint"); txt.Add(petLab);
            top.Add(txt);
            var left = new Label(Clock(j.leftSec)); left.AddToClassList("disp-left"); top.Add(left);
            Cd(left, j.leftSec, 0, 0);
            slot.Add(top);
            // The bar shows the fraction already elapsed. For example a 30 minute job is 1800
            // seconds, so 600 seconds left gives 1 − 1/3 ≈ 0.67. The 1 second floor guards a zero
            // duration.
            float total = Mathf.Max(1f, j.min * 60f);
            var bar = Bar(1f - Mathf.Clamp01(j.leftSec / total), false); slot.Add(bar);
            var fill = bar.Q(null, "disp-bar-fill");
            if (fill != null) Cd(fill, j.leftSec, 2, total);
            return slot;
        }
        VisualElement EmptySlotRow()
        {
            // The whole empty row is a button that opens the send sheet.
            var row = new Button(OpenDispatchSend);
            row.AddToClassList("disp-empty");
            var ico = new VisualElement(); ico.AddToClassList("disp-slot-ico"); ico.AddToClassList("disp-slot-ico-off");
            ico.Add(IcoT(IconKind.Plus, 16f, new Color32(0x5e, 0x74, 0x88, 0xff)));
            row.Add(ico);
            var txt = new VisualElement(); txt.style.flexGrow = 1;
            var t1 = new Label("비어 있는 칸"); t1.AddToClassList("disp-slot-t"); txt.Add(t1);
            var t2 = new Label("장소와 시간을 골라 내보냅니다"); t2.AddToClassList("disp-hint"); txt.Add(t2);
            row.Add(txt);
            var goLab = new Label("보내기"); goLab.AddToClassList("disp-go"); row.Add(goLab);
            return row;
        }
        /// <summary>
        /// A plain element rather than a button, so a locked slot cannot be clicked. It shows the
        /// level needed next to the current level.
        /// </summary>
        VisualElement LockedSlotRow(int needLv, int lv)
        {
            var row = new VisualElement(); row.AddToClassList("disp-slot"); row.AddToClassList("disp-locked");
            var top = new VisualElement(); top.AddToClassList("disp-slot-top");
            var ico = new VisualElement(); ico.AddToClassList("disp-slot-ico"); ico.AddToClassList("disp-slot-ico-off");
            ico.Add(IcoT(IconKind.Lock, 15f, new Color32(0x9a, 0xa3, 0xac, 0xff))); top.Add(ico);
            var txt = new VisualElement(); txt.style.flexGrow = 1;
            var t1 = new Label("다음 칸"); t1.AddToClassList("disp-slot-t"); t1.AddToClassList("disp-off"); txt.Add(t1);
            var t2 = new Label("Lv." + needLv + " 에 열립니다 (지금 Lv." + lv + ")"); t2.AddToClassList("disp-hint"); txt.Add(t2);
            top.Add(txt);
            row.Add(top);
            return row;
        }
        /// <summary>
        /// Below 60 minutes shows minutes. Otherwise it shows whole hours with integer division, so
        /// 45 becomes "45분" and 90 becomes "1시간".
        /// </summary>
        static string MinName(int min) { return min < 60 ? (min + "분") : ((min / 60) + "시간"); }
        /// <summary>
        /// Builds the send sheet from the current selection fields. It first repairs selections the
        /// latest view no longer allows, then lists places, times and pets, then the preview.
        /// </summary>
        void OpenDispatchSend()
        {
            var D = _s.dispatch;
            if (D == null || D.places == null) return;
            // If no place is chosen or the chosen one is not open, the loop picks the last open
            // place in the list. With no open place the old value stays, and SendPreview will not
            // find a match unless the id is still listed.
            if (string.IsNullOrEmpty(_dispPlace) || !Open(D, _dispPlace))
                foreach (var pl in D.places) if (pl.open) _dispPlace = pl.id;
            // Defaults the duration to the first listed time when none is chosen yet.
            if (_dispMin <= 0 && D.times != null && D.times.Length > 0) _dispMin = D.times[0].min;
            // Drops a chosen pet that is no longer offered, going back to no companion.
            if (!string.IsNullOrEmpty(_dispPet) && !HasPet(D, _dispPet)) _dispPet = "";
            OpenSheet("어디로, 얼마나", "disp2");
            // Records this method as _reopen after the sheet is opened.
            _reopen = OpenDispatchSend;
            var g = new VisualElement(); g.AddToClassList("bag-tabs");
            var goldLab = new Label(_s.gold.ToString("N0") + "골드"); goldLab.AddToClassList("bag-tab"); g.Add(goldLab);
            _sheetTool.Add(g);

            var a = new VisualElement(); a.AddToClassList("inv2-sec");
            var aT = new Label("장소 — 무엇이 나오는지"); aT.AddToClassList("inv2-sec-t"); a.Add(aT);
            _sheetBody.Add(a);
            foreach (var pl in D.places) _sheetBody.Add(PlaceRow(pl));

            var b = new VisualElement(); b.AddToClassList("inv2-sec");
            var bT = new Label("시간 — 얼마나 많이"); bT.AddToClassList("inv2-sec-t"); b.Add(bT);
            _sheetBody.Add(b);
            var trow = new VisualElement(); trow.AddToClassList("disp-times");
            if (D.times != null) foreach (var ti in D.times)
                {
                    // Copies the minute value so each chip's handler sets its own duration.
                    int min = ti.min;
                    var chipt = new Button(() => { _dispMin = min; OpenDispatchSend(); }) { text = ti.name };
                    chipt.AddToClassList("disp-time");
                    if (_dispMin == min) chipt.AddToClassList("disp-on");
                    trow.Add(chipt);
                }
            _sheetBody.Add(trow);

            if (D.pets != null && D.pets.Length > 0)
            {
                var prow = new VisualElement(); prow.AddToClassList("disp-times");
                // The "no companion" chip clears the pet choice and is marked on when no pet is
                // chosen.
                var none = new Button(() => { _dispPet = ""; OpenDispatchSend(); }) { text = "동행 없이" };
                none.AddToClassList("disp-time");
                if (string.IsNullOrEmpty(_dispPet)) none.AddToClassList("disp-on");
                prow.Add(none);
                foreach (var pe in D.pets)
                {
                    string u = pe.u;
                    var chipp = new Button(() => { _dispPet = u; OpenDispatchSend(); }) { text = "+" + pe.pct.ToString("0.#") + "%" };
                    chipp.AddToClassList("disp-time");
                    if (_dispPet == u) chipp.AddToClassList("disp-on");
                    prow.Add(chipp);
                }
                _sheetBody.Add(prow);
                // The hint text depends on whether _s.pet exists with mode "own".
                _sheetBody.Add(HintRow(_s.pet != null && _s.pet.mode == "own" ? "이미 파견 나간 펫은 고를 수 없어요. 대표 펫도 보낼 수 있어요." : "데리고 다니는 펫은 보낼 수 없습니다."));
            }

            _sheetBody.Add(SendPreview(D));
        }
        /// <summary>
        /// Returns whether the place with this id is open, and false when no place matches. It
        /// reads D.places without a null check, so callers must check it first, as OpenDispatchSend
        /// does.
        /// </summary>
        static bool Open(DispatchView D, string id) { foreach (var p in D.places) if (p.id == id) return p.open; return false; }
        static bool HasPet(DispatchView D, string u) { if (D.pets == null) return false; foreach (var p in D.pets) if (p.u == u) return true; return false; }
        VisualElement PlaceRow(DispatchPlaceRow pl)
        {
            // on marks the selected place, but only open places become buttons and get the
            // selected styling.
            bool on = _dispPlace == pl.id;
            VisualElement row;
            if (pl.open)
            {
                string id = pl.id;
                row = new Button(() => { _dispPlace = id; OpenDispatchSend(); });
                row.AddToClassList("disp-place");
                if (on) row.AddToClassList("disp-on");
            }
            else { row = new VisualElement(); row.AddToClassList("disp-place"); row.AddToClassList("disp-locked"); }
            var ico = new VisualElement(); ico.AddToClassList("disp-slot-ico");
            if (!pl.open) ico.AddToClassList("disp-slot-ico-off");
            ico.Add(pl.open ? IcoT(IconKind.Mine, 17f, new Color32(0x4a, 0x4a, 0x4a, 0xff)) : IcoT(IconKind.Lock, 15f, new Color32(0x9a, 0xa3, 0xac, 0xff)));
            row.Add(ico);
            var txt = new VisualElement(); txt.style.flexGrow = 1;
            var top = new VisualElement(); top.style.flexDirection = FlexDirection.Row; top.style.alignItems = Align.Center;
            var nm = new Label(pl.name); nm.AddToClassList("disp-slot-t");
            if (!pl.open) nm.AddToClassList("disp-off");
            top.Add(nm);
            // Free places get a tag here, and their multiplier label is hidden further down.
            if (pl.free) { var tg = new Label("무료"); tg.AddToClassList("disp-free"); top.Add(tg); }
            txt.Add(top);
            // Open places list their loot names; locked places show the level that opens them.
            var hint = new Label(pl.open ? LootNames(pl.loot) : ("Lv." + pl.lv + " 에 열립니다")); hint.AddToClassList("disp-hint"); txt.Add(hint);
            row.Add(txt);
            // The multiplier is shown only for open, paid places, with up to two decimals.
            if (pl.open && !pl.free) { var mul = new Label("×" + pl.mul.ToString("0.##")); mul.AddToClassList("disp-mul"); row.Add(mul); }
            return row;
        }

        /// <summary>
        /// Joins the display names of the loot ids with " · "; a null or empty array gives an empty
        /// string.
        /// </summary>
        static string LootNames(string[] loot)
        {
            if (loot == null || loot.Length == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < loot.Length; i++) { if (i > 0) sb.Append(" · "); sb.Append(Items.NameOf(loot[i])); }
            return sb.ToString();
        }
        VisualElement SendPreview(DispatchView D)
        {
            var box = new VisualElement(); box.AddToClassList("disp-preview");
            DispatchPlaceRow pl = null;
            // Looks up the selected place and time. If an id appears twice, the last match wins.
            foreach (var p in D.places) if (p.id == _dispPlace) pl = p;
            DispatchTimeRow ti = null;
            if (D.times != null) foreach (var t2 in D.times) if (t2.min == _dispMin) ti = t2;
            // Without both a place and a time, only a prompt is shown, with no estimate and no
            // send button.
            if (pl == null || ti == null)
            {
                box.Add(HintRow("장소와 시간을 고르세요."));
                return box;
            }
            float petPct = 0;
            if (!string.IsNullOrEmpty(_dispPet) && D.pets != null)
                foreach (var pe in D.pets) if (pe.u == _dispPet) petPct = pe.pct;
            // The player's farm rate relative to the view's reference rate. Both are floored at
            // 0.001, so a zero reference cannot divide by zero.
            float farm = Mathf.Max(0.001f, _s.farmRate) / Mathf.Max(0.001f, D.farmRef);
            // Estimated gold value. For example base 100, 120 minutes (2 hours), k 1.2, mul 1.5,
            // farm 1 and a 10% pet gives 100×2×1.2×1.5×1×1.1 = 396.
            float est = D.@base * (ti.min / 60f) * ti.k * pl.mul * farm * (1f + petPct / 100f);
            // The cost is the rounded share of the estimate, so 396 with costRate 0.1 costs 40.
            // Free places always cost 0.
            int cost = pl.free ? 0 : Mathf.RoundToInt(est * D.costRate);
            var head = new VisualElement(); head.AddToClassList("disp-cart-head");
            var prevT = new Label(pl.name + " · " + ti.name); prevT.AddToClassList("disp-prev-t"); head.Add(prevT);
            var sp2 = new VisualElement(); sp2.style.flexGrow = 1; head.Add(sp2);
            // Arrival is the current Unix time in milliseconds plus the duration. The long literal
            // keeps minutes × 60000 from overflowing int for long durations.
            var arrive = new Label(Clock(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ti.min * 60000L) + " 도착"); arrive.AddToClassList("disp-hint"); head.Add(arrive);
            box.Add(head);
            var worth = new Label(LootNames(pl.loot) + " · 대략 " + Mathf.RoundToInt(est).ToString("N0") + "골드어치"); worth.AddToClassList("disp-hint"); box.Add(worth);
            // Falls back to 120 minutes when the view has no cart.
            var ripe = new Label("광차에서 " + (D.cart != null ? D.cart.matureMin : 120) + "분 두면 100%"); ripe.AddToClassList("disp-hint"); box.Add(ripe);
            // Copies the current selection into locals, so the button sends the choice that was on
            // screen when the sheet was drawn.
            string place = pl.id; int min = ti.min; string pet = _dispPet;
            var go = new Button(() => Act(() => _chat.Dispatch(place, min, pet), OpenDispatch)) { text = cost > 0 ? (cost.ToString("N0") + "골드 쓰고 보내기") : "보내기 (무료)" };
            go.AddToClassList("disp-send");
            // Disabled only when the job has a cost and the player's gold is below it.
            go.SetEnabled(!(cost > 0 && _s.gold < cost));
            box.Add(go);
            box.Add(HintRow("보낸 뒤에는 도로 부를 수 없습니다."));
            return box;
        }
        /// <summary>
        /// Both entry points set _dispTab to 1 before the shared dispatch drawing runs.
        /// </summary>
        void OpenCarts() { _dispTab = 1; OpenDispatch(); }
        void DrawCarts() { _dispTab = 1; DrawDispatch(); }
    }
}
