/*
 * Builds the chat window's exchange popups and sheets: a buy confirmation, the sell sheet with
 * your own listings and a grid of postable bag items, the posting dialog, an offline-reward popup,
 * the bulk equipment-sale grade picker and the ore price table. Every popup comes from NewPop and
 * is handed to CenterOnRoot, which attaches it to _root and keeps it centred as its size changes.
 * OnMarket parses each incoming market JSON into _s.market. It redraws the price sheet or the
 * shop's ore tab if one is open, and flashes rows whose price changed using the row map that
 * PriceTable fills. Sheet openers store themselves in _reopen so the same view can be rebuilt
 * later.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Returns one label naming the equipped item, with its plus level and rarity colour, as
        /// the reference for the ▲▼ marks.
        /// </summary>
        VisualElement CompareCard(EquipSlotEntry cur)
        {
            var c = new List<string>();
            foreach (var o in PickOptions.All)
            {
                float v = cur.Rolled(o) + cur.Added(o);
                if (v != 0f) c.Add(ShortOpt(o) + " +" + PickOptions.Text(o, v, _s.Opt(o).unit));
            }
            VisualElement l = new Label("▲▼ 는 끼고 있는 " + Tinted(Items.NameOf(cur.itemId) + (cur.plus > 0 ? " +" + cur.plus : ""), Rarities.Color(Items.RarityOf(cur.itemId))) + "와 비교");
            l.AddToClassList("pop-cmp-line");
            return l;
        }

        // 거래소 — 사는 쪽 확인창.
        void ConfirmMkBuy(Listing l)
        {
            // An unknown item id opens no popup at all.
            var def = Items.Get(l.lot.id);
            if (def == null) return;
            VisualElement pop = NewPop(); pop.AddToClassList("confirm");
            pop.style.width = 312;
            var head = new VisualElement(); head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(l.lot.id, 34));
            var info = new VisualElement(); info.style.marginLeft = 8;
            var nm = new Label(def.name + (l.lot.plus > 0 ? " +" + l.lot.plus : "") + (l.lot.count > 1 ? " ×" + l.lot.count : ""));
            nm.AddToClassList("item-name"); NameColor(nm, def.Rarity); info.Add(nm);
            var sub = new Label(l.sellerName + " 님 · " + Remain(l.until));
            sub.AddToClassList("item-meta"); info.Add(sub);
            head.Add(info);
            pop.Add(head);
            var sum = new Label(l.price.ToString("N0") + " 골드"); sum.AddToClassList("confirm-sum"); pop.Add(sum);
            pop.Add(HintRow("사면 바로 가방에 들어오고 골드는 " + l.sellerName + " 님에게 갑니다. 되돌릴 수 없습니다.\n지금 골드 " + _s.gold.ToString("N0")));
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            // The buy request and OpenExchange are both handed to Act, with OpenExchange as the
            // follow-up that rebuilds the exchange view.
            var ok = PopButton("구매", () => Act(() => _chat.MkBuy(l.id), OpenExchange));
            // The buy button is disabled when gold is below the price, e.g. 900 gold against a
            // 1,000 price, but the popup still opens.
            ok.AddToClassList("confirm-ok"); ok.SetEnabled(_s.gold >= l.price); btns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Appends to _sheetBody, so the sheet must already be open and cleared. The empty-listings
        /// message does not stop the bag grid from being drawn below it.
        /// </summary>
        void DrawExchangeSell()
        {
            if (_mk.mine.Length == 0)
            {
                var empty = new Label("올린 물건이 없습니다."); empty.AddToClassList("hint");
                _sheetBody.Add(empty);
            }
            foreach (var l in _mk.mine)
            {
                var d = Items.Get(l.lot.id);
                // Listings whose item id no longer resolves are skipped silently.
                if (d != null) _sheetBody.Add(ListingRow(l, d));
            }
            var lab = new Label("가방에서 올리기  ·  누르면 값을 정합니다"); lab.AddToClassList("mk-title");
            _sheetBody.Add(lab);
            var grid = new ScrollView(ScrollViewMode.Vertical);
            grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.verticalScrollerVisibility = ScrollerVisibility.Auto;
            grid.AddToClassList("bag-grid-scroll2"); grid.AddToClassList("shop-grid-scroll");
            grid.contentContainer.AddToClassList("bag-grid");
            // n counts only the cells actually added after filtering, and FillEmptyCells is given
            // it together with 21.
            int n = 0;
            for (int i = 0; i < _s.bag.Count; i++)
            {
                var slot = _s.bag[i];
                var d = Items.Get(slot.id);
                if (d == null) continue;
                // The basic pick and prism are never offered, and only equipment, ores, scrolls,
                // tickets and chests pass the kind filter.
                if (slot.id == "eq_pick_basic") continue;
                if (d.Kind != ItemKind.Equip && d.Kind != ItemKind.Ore && d.Kind != ItemKind.Scroll && d.Kind != ItemKind.Ticket && d.Kind != ItemKind.Chest) continue;
                // Ores with no drop chance are excluded from posting.
                if (d.Kind == ItemKind.Ore && d.drop <= 0f) continue;
                if (slot.id == "prism") continue;
                n++;
                // The loop variable is copied because a C# for-loop variable is shared, so
                // capturing i directly would give every cell the final index.
                int at = i;
                // The appraisal mark is shown only on ungraded equipment that can be appraised.
                bool appr = d.Kind == ItemKind.Equip && !slot.graded && Items.CanAppraise(slot.id);
                var cell = MakeCell(slot.id, null, slot.count, 32f, slot.plus, appr);
                cell.AddToClassList("bag-cell2");
                // StopPropagation keeps the click from also reaching the grid's parents.
                cell.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); PostDialog(at); });
                grid.Add(cell);
            }
            FillEmptyCells(grid, n, 21);
            _sheetBody.Add(grid);
            // The fee is a fraction shown as a whole percent, e.g. 0.05 prints as 5.
            var hint = new Label("올리면 물건은 가방에서 나가고, " + _mk.hours + "시간 안에 안 팔리면 우편으로 돌아옵니다. 판 돈은 수수료 " + (_mk.fee * 100f).ToString("0") + "% 를 뗀 만큼 받습니다."); hint.AddToClassList("hint");
            _sheetBody.Add(hint);
        }

        void PostDialog(int at)
        {
            // The index is checked again because the bag can change between drawing the grid and
            // the click.
            if (at < 0 || at >= _s.bag.Count) return;
            var slot = _s.bag[at];
            var d = Items.Get(slot.id);
            if (d == null) return;
            // Every non-equipment kind is treated as a stack with a quantity row.
            bool stack = d.Kind != ItemKind.Equip;
            // For ores only the amount reported by SellableOf may be posted, which can be less
            // than the held count.
            int canPost = d.Kind == ItemKind.Ore ? _s.SellableOf(slot.id) : slot.count;   // 상점에서 산 광석은 올릴 수 없다
            if (stack && canPost <= 0) { Sys("상점에서 산 광석은 거래소에 올릴 수 없습니다."); return; }
            // Stacks start at the full postable amount and equipment always at 1.
            int qty = stack ? canPost : 1;
            // The suggested bundle price is the unit price times the quantity, floored at 1, e.g.
            // an ore at 12 times 30 gives 360.
            int price = Mathf.Max(1, (int)(OrePriceOrBase(d) * qty));
            // Falls back to a 5% fee when no market data has arrived yet.
            var fee = _mk != null ? _mk.fee : 0.05f;
            var pop = NewPop(); pop.AddToClassList("confirm");
            pop.style.width = 312;
            var host = new VisualElement(); host.AddToClassList("ore-dlg-head");
            host.Add(new ItemArt(slot.id, 34));
            var hi = new VisualElement(); hi.style.marginLeft = 8;
            var hn = new Label(d.name + (slot.plus > 0 ? " +" + slot.plus : ""));
            hn.AddToClassList("item-name"); NameColor(hn, d.Rarity); hi.Add(hn);
            // The postable count appears only when it is below the held count.
            var hm = new Label(stack ? (slot.count.ToString("N0") + "개 보유" + (canPost < slot.count ? " · 올릴 수 있는 " + canPost.ToString("N0") + "개" : "") + " · 상점 시세 " + OrePriceOrBase(d).ToString("N0"))
                                     : (Rarities.Name(d.Rarity) + " · 상점값 " + d.price.ToString("N0")));
            hm.AddToClassList("item-meta"); hi.Add(hm);
            // 최근 거래가를 보여 준다.
            MkLast last = null;
            // The first recent trade with the same item id is used.
            if (_mk != null && _mk.last != null)
                foreach (var x in _mk.last) if (x.id == slot.id) { last = x; break; }
            // Stacks show the price as per unit, and equipment shows the plus level of the traded
            // piece when it had one.
            var lm2 = new Label(last != null ? ("최근 거래가 " + last.price.ToString("N0") + (stack ? " (개당)" : last.plus > 0 ? " (+" + last.plus + ")" : "") + " · " + Ago(last.at)) : "최근 거래 없음");
            lm2.AddToClassList("item-meta");
            if (last != null) lm2.style.color = new Color(0.16f, 0.50f, 0.85f);
            hi.Add(lm2);
            host.Add(hi); pop.Add(host);
            TextField qf = null;
            var recv = new Label(); recv.AddToClassList("ore-dlg-line");
            // The scope keeps the count within 1..canPost and the bundle price within 1..1e9,
            // shows what a sale brings after the fee, and posts.
            var post = new PostDialogScope { ui = this, at = at, qty = qty, canPost = canPost, price = price, fee = fee, recv = recv };
            // Quantity controls exist only for stacks, so post.qf stays null for equipment.
            if (stack)
            {
                var qrow = new VisualElement(); qrow.AddToClassList("qty-row");
                var ql = new Label("개수"); ql.AddToClassList("qty-label"); qrow.Add(ql);
                var qm = new Button { text = "−" }; qm.AddToClassList("qty-btn"); qrow.Add(qm);
                qf = new TextField(); qf.AddToClassList("qty-field"); qf.value = qty.ToString(); qrow.Add(qf);
                var qp = new Button { text = "+" }; qp.AddToClassList("qty-btn"); qrow.Add(qp);
                var qmax = new Button { text = "전부" }; qmax.AddToClassList("qty-btn"); qmax.AddToClassList("qty-max"); qrow.Add(qmax);
                pop.Add(qrow);
                post.qf = qf;
                // The minus button never goes below 1, the plus button stops at the sellable
                // amount, and "전부" sets the count to it.
                HoldRepeat(qm, post.Less);
                HoldRepeat(qp, post.More);
                qmax.clicked += post.All;
                qf.RegisterValueChangedCallback(post.OnQty);
            }
            var prow = new VisualElement(); prow.AddToClassList("qty-row");
            var pl = new Label(stack ? "묶음 값" : "값"); pl.AddToClassList("qty-label"); prow.Add(pl);
            // The price field starts with the suggested bundle price, and every edit goes through
            // the scope's OnPrice.
            var pf = new TextField(); pf.AddToClassList("qty-field"); pf.AddToClassList("qty-wide"); pf.value = price.ToString();
            prow.Add(pf);
            var pu = new Label("골드"); pu.AddToClassList("qty-label"); prow.Add(pu);
            pop.Add(prow);
            pop.Add(recv);
            pf.RegisterValueChangedCallback(post.OnPrice);
            // Fills the after-fee line once up front, before the user edits anything.
            post.ShowRecv();
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            // The popup closes first. Equipment is always posted one at a time.
            var ok = PopButton("올리기", () => { ClosePop(); post.Post(); });
            ok.AddToClassList("confirm-ok"); btns.Add(ok);
            var no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Ores use OrePrice, the market-driven price; every other kind uses its fixed shop price.
        /// </summary>
        long OrePriceOrBase(ItemDef d) { return d.Kind == ItemKind.Ore ? OrePrice(d) : d.price; }

        // 자리를 비운 사이 번 골드와 광석을 보여 준다.
        void OfflinePop(int seconds, long gold, int crits, Drop[] drops)
        {
            var pop = NewPop(); pop.AddToClassList("confirm"); pop.AddToClassList("offline-pop");
            pop.style.width = 312;
            var title = new Label("오프라인 보상"); title.AddToClassList("item-name"); pop.Add(title);
            // effOff is a fraction shown as a rounded percent, e.g. 0.8 prints as 80.
            var t = new Label("자리를 비운 " + Hours(TimeSpan.FromSeconds(seconds)) + " 동안 캔 것 (효율 " + Mathf.RoundToInt(_s.effOff * 100f) + "%)");
            t.AddToClassList("item-meta"); t.style.whiteSpace = WhiteSpace.Normal; pop.Add(t);
            var gr = new VisualElement();
            gr.style.flexDirection = FlexDirection.Row; gr.style.alignItems = Align.FlexEnd; gr.style.marginTop = 8;
            var g = new Label("+" + gold.ToString("N0") + " 골드"); g.AddToClassList("offline-gold"); g.style.marginTop = 0; gr.Add(g);
            // The crit label is added only when at least one crit happened.
            if (crits > 0)
            {
                var cr = new Label("크리티컬 " + crits + "번"); cr.AddToClassList("offline-crit"); gr.Add(cr);
            }
            pop.Add(gr);
            // A null or empty drop list leaves out the whole drop strip.
            if (drops != null && drops.Length > 0)
            {
                var d = new VisualElement(); d.AddToClassList("offline-drops");
                foreach (var x in drops)
                {
                    // Null entries and entries without an id are skipped.
                    if (x == null || string.IsNullOrEmpty(x.id)) continue;
                    var c = MakeCell(x.id, null, x.count, 28f);
                    c.AddToClassList("offline-drop");
                    // Each drop cell gets a tooltip with the item name and count.
                    _tip.Attach(c, Items.NameOf(x.id) + " ×" + x.count, null);
                    d.Add(c);
                }
                pop.Add(d);
            }
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            var ok = PopButton("확인", ClosePop); ok.AddToClassList("confirm-ok");
            btns.Add(ok); pop.Add(btns);
            CenterOnRoot(pop);
        }

        // 팝업을 정중앙에. 채팅창 안의 좌표가 아니라 root 기준으로 두어, 커진 창에도 가운데를 유지한다.
        void CenterOnRoot(VisualElement pop)
        {
            // The popup goes on _root rather than inside the chat window, and AddBlock is called
            // with both.
            _root.Add(pop);
            AddBlock(_root, pop);
            // The callback runs on every layout change, so the popup re-centres when either it or
            // the root is resized.
            pop.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Skips when the popup is detached or not yet laid out, since a zero width would
                // put it off centre.
                if (pop.parent == null || pop.resolvedStyle.width <= 0) return;
                // For example, a root 800 wide and a popup 312 wide give left = 244.
                pop.style.left = (_root.resolvedStyle.width - pop.resolvedStyle.width) / 2f;
                pop.style.top = (_root.resolvedStyle.height - pop.resolvedStyle.height) / 2f;
            });
        }

        // 장비 일괄 판매 — 등급을 고르면 그 등급 이하를 판다.
        void OpenSellEquip()
        {
            OpenSheet("일괄 판매  ·  등급 고르기", null);
            // Stored so the sheet can be rebuilt after a sale changes the bag.
            _reopen = OpenSellEquip;
            var tiers = new VisualElement(); tiers.AddToClassList("mk-tiers");
            // Rarity has alias names (Common = 일반, ...) with the same values, so each grade is
            // taken once.
            var grades = new List<Rarity>();
            foreach (Rarity g in Enum.GetValues(typeof(Rarity))) if (!grades.Contains(g)) grades.Add(g);
            foreach (Rarity rr in grades)
            {
                // The per-grade copy is what the button's callback captures.
                Rarity b = rr;
                int n = 0;
                foreach (var slot in _s.bag)
                {
                    var d = Items.Get(slot.id);
                    // Counts stack sizes of sellable equipment whose rarity is at or below this
                    // grade, which relies on the Rarity enum values rising with the grade.
                    if (d != null && d.Kind == ItemKind.Equip && d.price > 0 && d.Rarity <= b) n += slot.count;
                }
                var t = new Button(() => ConfirmSellBelow(b)) { text = Rarities.Name(rr) + " 이하" + (n > 0 ? "  " + n.ToString() : "") };
                t.AddToClassList("mk-tier");
                t.style.borderLeftColor = t.style.borderRightColor = t.style.borderBottomColor = t.style.borderTopColor = Rarities.Color(rr);
                NameColor(t, rr);
                // Grades with nothing to sell are shown but cannot be pressed.
                t.SetEnabled(n > 0);
                tiers.Add(t);
            }
            _sheetBody.Add(tiers);
            var hint = new Label("끼고 있는 장비는 팔리지 않습니다. 숫자는 팔릴 개수이고, 누르면 무엇이 팔릴지 먼저 보여줍니다.");
            hint.AddToClassList("hint"); _sheetBody.Add(hint);
        }

        void OnMarket(string raw)
        {
            MarketView mv;
            // Malformed JSON is ignored and the previous market stays in place.
            try { mv = JsonUtility.FromJson<MarketView>(raw); }
            catch { return; }
            // A reply with no rows also leaves the old market untouched.
            if (mv == null || mv.rows == null || mv.rows.Length == 0) return;
            // The old market is kept only to find which prices changed.
            var old = _s.market; _s.market = mv;
            // When the price sheet is open it is fully redrawn and nothing flashes.
            if (_sheetTitleText != null && _sheetTitleText.StartsWith("광석 시세")) { OpenPrices(); return; }
            // 상점의 광석 탭이 떠 있으면 다시 그리고, 값이 바뀐 줄을 잠깐 깜빡인다.
            if (_sheetTitleText != null && _sheetTitleText.StartsWith("상점") && _shopTab == 1)
            {
                OpenOres();
                // On the first market reply there is nothing to compare, so no row flashes.
                if (old != null)
                    foreach (var m in mv.rows)
                    {
                        var prev = old.Row(m.id);
                        // Only rows present in both replies with a different price flash.
                        if (prev != null && prev.price != m.price) FlashRow(m.id);
                    }
            }
        }

        void FlashRow(string id)
        {
            // Rows that PriceTable did not draw are ignored.
            if (!_tkRows.TryGetValue(id, out var row)) return;
            row.AddToClassList("tk-flash");
            // The highlight class is removed after 900 ms.
            row.schedule.Execute(() => row.RemoveFromClassList("tk-flash")).ExecuteLater(900);
        }

        // 광석별 시세.
        void OpenPrices()
        {
            OpenSheet("광석 시세", null);
            _reopen = OpenPrices;
            // The row map is cleared so flashes only target rows of the new table.
            _tkRows.Clear();                         // 새로 그리며 채운다
            var mv = _s.market;
            // Until the first market reply arrives, only a waiting hint is shown.
            if (mv == null || mv.rows == null)
            {
                var w = new Label("시세를 받는 중…"); w.AddToClassList("hint");
                _sheetBody.Add(w);
                return;
            }
            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs");
            // Each tab sets _priceSpan to 0 or 1 and rebuilds the whole sheet.
            var t1 = new Button(() => { _priceSpan = 0; OpenPrices(); }) { text = "1시간" };
            t1.AddToClassList("bag-tab");
            if (_priceSpan == 0) t1.AddToClassList("bag-tab-on");
            tabs.Add(t1);
            var t12 = new Button(() => { _priceSpan = 1; OpenPrices(); }) { text = "12시간" };
            t12.AddToClassList("bag-tab");
            if (_priceSpan == 1) t12.AddToClassList("bag-tab-on");
            t12.style.marginLeft = 4;
            tabs.Add(t12);
            _sheetTool.Add(tabs);
            // The sheet is allowed to grow to 90% of the height only while a chart is shown.
            if (_mkChart) _sheet.style.maxHeight = Length.Percent(90f);   // 곡선을 펼칠 자리를 더 준다
            _sheetBody.Add(PriceTable(mv));
            var go = new Button(() => OpenOres()) { text = "광석 거래로" };
            go.AddToClassList("enh-go"); go.AddToClassList("shop-go");
            _sheetBody.Add(go);
        }

        VisualElement PriceTable(MarketView mv)
        {
            var p = new VisualElement(); p.AddToClassList("pr-table");
            var head = new VisualElement(); head.AddToClassList("pr-head");
            head.Add(TkCell("광석", "pr-name")); head.Add(TkCell("현재가", "pr-price")); head.Add(TkCell("등락", "pr-chg"));
            head.Add(TkCell("기준 대비", "pr-base"));
            p.Add(head);
            // The board counts down to the next price change; a row click charts that ore.
            var board = new PriceBoard { ui = this, mv = mv };
            foreach (var d in Items.All)
            {
                // Only ores that have a shop price and can drop get a row.
                if (d.Kind != ItemKind.Ore || d.price <= 0 || d.drop <= 0f) continue;
                var m = mv.Row(d.id);
                // Without a market row the static price fills current, previous and base, so both
                // change columns compare equal values.
                long now = m != null ? m.price : d.price;
                long prev = m != null ? m.prev : d.price;
                long basis = m != null ? m.basePrice : d.price;
                bool on = _mkChart && _chartOre == d.id;     // 고른 광석이면 곡선을 함께 보여 준다
                var row = new VisualElement(); row.AddToClassList("pr-row");
                if (on) row.AddToClassList("pr-row-on");
                var ib = new VisualElement(); ib.AddToClassList("pr-ib");
                ib.Add(new ItemArt(d.id, 22f)); row.Add(ib);
                var nm = TkCell(d.name, "pr-name"); NameColor(nm, d.Rarity); row.Add(nm);
                row.Add(TkCell(now.ToString("N0"), "pr-price"));
                row.Add(TkChange(now, prev, "pr-chg"));
                row.Add(TkChange(now, basis, "pr-base"));
                // Each row gets its own handler object carrying the ore id and the shared board.
                row.RegisterCallback<ClickEvent>(new PriceRow { board = board, id = d.id }.OnClick);
                p.Add(row);
                _tkRows[d.id] = row;                 // 값이 바뀌면 이 줄을 깜빡인다
                // The chart card sits right under the selected row and needs that ore's market
                // row.
                if (on && m != null) p.Add(ChartCard(m, d));
            }
            var clock = new Label(); clock.AddToClassList("pr-clock");
            p.Add(clock);
            board.clock = clock;
            board.UpdateClock();
            // The previous countdown is paused so redraws do not leave several one-second timers
            // running.
            _tkClock?.Pause();
            // The new clock label ticks once per second through the board.
            _tkClock = clock.schedule.Execute(board.UpdateClock).Every(1000);
            return p;
        }
    }
}
