/*
 * Builds the ore-market sheet and the dialogs it opens: a price chart card, one row per listed ore
 * with buy and sell buttons, a bulk ore-sale dialog, a single-ore buy/sell dialog, a confirmation
 * for selling equipment up to a rarity, and a sorted view order for the bag. Prices come from the
 * rows of _s.market. OrePrice reads the current price. QuoteK and QuoteMult turn a row into a
 * per-unit multiplier, Quote adds the units up, and MaxBuyable walks the same units until gold
 * runs out. DrawOres fills _sheetBody, records each row in _tkRows and restarts the one-second
 * clock in _tkClock. The dialogs are assembled with NewPop, PopButton and CenterOnRoot, and each
 * trade is handed to Act together with the screen to return to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    /// <summary>시트 시세 탭 — 광석 테이블·가격 차트·시세판 행·일괄 판매. 상태 _priceSpan·_tkClock·_tkRows는 셸.</summary>
    public partial class ChatWindowUI
    {
        /// <summary>가격 차트 — 상단에 이름·구간과 고가·저가 라벨.</summary>
        VisualElement ChartCard(MarketRow row, ItemDef def)
        {
            var card = new VisualElement();
            card.AddToClassList("pr-chart");
            // A null history or one shorter than two points becomes a flat two-point series at the
            // current price, so the chart always has a line and the high and low labels both show
            // that price.
            var hist = row.hist != null && row.hist.Length >= 2 ? row.hist : new[] { row.price, row.price };
            // A _priceSpan of 0 selects 12 points; any other value selects 144.
            int want = _priceSpan == 0 ? 12 : 144; // 1시간 = 12칸 / 12시간 = 144칸
            // Only the newest want points are kept; for example, 200 points with want 144 are
            // copied from index 56 onward.
            if (hist.Length > want)
            {
                var cut = new long[want];
                System.Array.Copy(hist, hist.Length - want, cut, 0, want);
                hist = cut;
            }
            // The extremes start at the opposite limits so the first point sets both; hist always
            // holds at least two entries, so the sentinels never reach the labels.
            long lo = long.MaxValue, hi = long.MinValue;
            foreach (var h in hist) { if (h < lo) lo = h; if (h > hi) hi = h; }
            var head = new VisualElement();
            head.AddToClassList("pr-chart-head");
            var t = new Label(def.name + " · " + (_priceSpan == 0 ? "1시간" : "12시간"));
            t.AddToClassList("pr-chart-t");
            NameColor(t, def.Rarity);
            head.Add(t);
            var r = new Label("고가 " + hi.ToString("N0") + " · 저가 " + lo.ToString("N0"));
            r.AddToClassList("pr-chart-r");
            head.Add(r);
            card.Add(head);
            // The chart receives the trimmed series, not row.hist, so it matches the high and low
            // labels above it.
            card.Add(new PriceChart(row, hist, Rarities.Color(def.Rarity)));
            return card;
        }

        /// <summary>광석 현재가 — 서버 시세, 없으면 기본가.</summary>
        long OrePrice(ItemDef d)
        {
            var row = _s.market?.Row(d.id);
            // When there is no market yet, or it has no row for this item, the item's base price
            // is used.
            return row == null ? d.price : row.price;
        }

        /// <summary>광석 판가 곡선 계수 k = impact / depth. 시세·깊이가 없으면 0.</summary>
        float QuoteK(MarketRow row)
        {
            // k is 0 without a market, without a row, or with a non-positive depth; this also
            // keeps the division below from dividing by zero, and a zero k makes every unit cost
            // the base multiplier.
            if (_s.market == null || row == null || row.depth <= 0) return 0f;
            // For example, impact 0.5 and depth 100 give k = 0.005.
            return _s.market.impact / row.depth;
        }

        /// <summary>count개째 판가 배율: 팔수록 가격↓ · 살수록 가격↑(eff/mult 없으면 시세÷기본가로 대신), 최소·최대 배율로 자름.</summary>
        float QuoteMult(ItemDef d, int count, int side)
        {
            var view = _s.market;
            var row = view?.Row(d.id);
            // The base multiplier is eff when positive, otherwise mult when positive, otherwise
            // price over base price with the divisor held at 1 or more (price 150 on base 100
            // gives 1.5); with no row it is 1.
            float b = row != null ? (row.eff > 0 ? row.eff : row.mult > 0 ? row.mult : row.price / Mathf.Max(1f, d.price)) : 1f;
            // When the view gives no positive bound, the fallback bounds are 0.01 and 100.
            float lo = view != null && view.minMult > 0 ? view.minMult : 0.01f;
            float hi = view != null && view.maxMult > 0 ? view.maxMult : 100f;
            // count is the index of the unit being priced, and side is +1 to buy or -1 to sell;
            // with b 1, k 0.005, side -1 and count 10 this gives exp(-0.05), about 0.951.
            return Mathf.Clamp(b * Mathf.Exp(side * QuoteK(row) * count), lo, hi);
        }

        /// <summary>수량 시세 합계 — 건별로 mult = clamp(b*exp(dir*k*n))를 곱해 반올림한 뒤 더한다.
        /// 시세 광석 매수는 buyMul을 곱함. 장비/화철은 기본가×n.</summary>
        long Quote(ItemDef d, int count, int side)
        {
            // Items that are not ores, or any item while no market is loaded, cost a flat base
            // price times count, with no curve and no buyMul.
            if (d.Kind != ItemKind.Ore || _s.market == null) return d.price * count;
            // buyMul applies only when buying and only when it is positive.
            float sMul = side > 0 && _s.market.buyMul > 0 ? _s.market.buyMul : 1f;
            long sum = 0;
            for (int n = 0; n < count; n++)
                sum += Math.Max(1L, (long)Mathf.Floor(d.price * QuoteMult(d, n, side) * sMul + 0.5f));
            return sum;
        }

        /// <summary>매수판 "최대" — 한 개씩 더해 가며 합계가 골드를 넘기 직전까지의 개수(수량↑ 단가↑, 최대 100000). 서버가 끝까지 재검증.</summary>
        int MaxBuyable(ItemDef d, long gold)
        {
            // The flat case uses integer gold / price, capped at 100000 (1050 gold at price 100
            // gives 10), and a non-positive price gives 0.
            if (d.Kind != ItemKind.Ore || _s.market == null) return d.price <= 0 ? 0 : (int)Mathf.Min(100000f, gold / d.price); // 장비/화철
            float mul = _s.market.buyMul > 0 ? _s.market.buyMul : 1f;
            long sum = 0; int n = 0;
            for (; n < 100000; n++)
            {
                // This is the same unit formula as Quote on the buy side, so Quote(d, n, 1) for
                // the returned n never exceeds gold.
                long unit = Math.Max(1L, (long)Mathf.Floor(d.price * QuoteMult(d, n, 1) * mul + 0.5f));
                // The loop stops at the first unit that would overspend; if none does, n reaches
                // 100000.
                if (sum + unit > gold) break;
                sum += unit;
            }
            return n;
        }

        /// <summary>광석 목록(현재가·변동·구매/판매) — 시트 끝 일괄 판매 버튼.</summary>
        void DrawOres()
        {
            // mv may be null; rows then fall back to base prices and no clock is started.
            var mv = _s.market;
            var sec = new VisualElement();
            sec.AddToClassList("inv2-sec");
            sec.style.marginTop = 2;
            var sh = new Label("광석 · 현재가");
            sh.AddToClassList("inv2-sec-t");
            sec.Add(sh);
            var clock = new Label(mv == null ? "시세를 받는 중…" : "");
            clock.AddToClassList("pr-clock");
            clock.style.marginTop = 0;
            sec.Add(clock);
            _sheetBody.Add(sec);
            // The board counts down to the next price change on the clock and opens the dialogs.
            var board = new OreBoard { ui = this, mv = mv, clock = clock };
            // The previous schedule is paused before it is replaced, so a redraw leaves a single
            // ticking clock; it updates once at once, then every 1000 ms.
            if (mv != null) { board.UpdateClock(); _tkClock?.Pause(); _tkClock = clock.schedule.Execute(board.UpdateClock).Every(1000); }

            // total adds up sellable counts of the listed ores and only decides whether the bulk
            // button is enabled.
            int total = 0;
            foreach (var d in Items.All)
            {
                // Only ores with a positive price and a positive drop are listed; OreBulkDialog
                // uses the same filter.
                if (d.Kind != ItemKind.Ore || d.price <= 0 || d.drop <= 0) continue;
                int hold = _s.CountItem(d.id);
                int sell = _s.SellableOf(d.id);
                total += sell;
                var row = mv?.Row(d.id);
                long now = row != null ? row.price : d.price;
                // Without a market, prev equals now, so the change label shows the flat dash.
                long prev = row != null ? row.prev : d.price;
                string oid = d.id;
                var o = new VisualElement();
                o.AddToClassList("ore-row");
                var ib = new VisualElement();
                ib.AddToClassList("ore-ib");
                ib.Add(new ItemArt(oid, 26));
                o.Add(ib);
                var col = new VisualElement();
                col.AddToClassList("ore-col");
                var nm = new Label(d.name);
                nm.AddToClassList("ore-nm");
                NameColor(nm, d.Rarity);
                col.Add(nm);
                // The sellable count is added only when it is below the held count; with nothing
                // held the label reads "없음".
                var hd = new Label(hold > 0 ? hold.ToString("N0") + "개 보유" + (sell < hold ? " · 팔 수 있는 " + sell.ToString("N0") : "") : "없음");
                hd.AddToClassList("ore-hd");
                col.Add(hd);
                o.Add(col);
                var pc = new VisualElement();
                pc.AddToClassList("ore-pc");
                var pr = new Label(now.ToString("N0"));
                pr.AddToClassList("ore-pr");
                pc.Add(pr);
                var chg = TkChange(now, prev, "ore-chg");
                pc.Add(chg);
                o.Add(pc);
                // A click elsewhere on the row opens sell first when some ore is held, and buy
                // otherwise; the row's own buttons are left to themselves.
                var orow = new OreRow { board = board, id = oid, sellFirst = hold > 0 };
                var buy = new Button(orow.Buy) { text = "구매" };
                buy.AddToClassList("ore-act");
                o.Add(buy);
                var sb = new Button(orow.Sell) { text = "판매" };
                sb.AddToClassList("ore-act");
                sb.AddToClassList("ore-act-sell");
                // The sell button stays disabled whenever nothing is sellable, even if ore is
                // held.
                sb.SetEnabled(sell > 0);
                o.Add(sb);
                o.RegisterCallback<ClickEvent>(orow.OnClick);
                _sheetBody.Add(o);
                _tkRows[d.id] = o; // 시세판 — 행은 제자리에서만 바꾼다(리빌드 금지)
            }

            var bulk = new Button(board.Bulk);
            bulk.AddToClassList("enh-go");
            bulk.AddToClassList("shop-go");
            // The bulk button is enabled only when at least one listed ore has a sellable count.
            bulk.SetEnabled(total > 0);
            var bl = new Label("광석 일괄 판매");
            bl.AddToClassList("enh-go-t");
            bulk.Add(bl);
            _sheetBody.Add(bulk);
        }

        /// <summary>일괄 판매 — 팔 수 있는 광석을 한 줄씩 보여 주고, 팔지 않을 것은 끈다.</summary>
        void OreBulkDialog()
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 340;
            var t = new Label("광석 일괄 판매");
            t.AddToClassList("item-name");
            pop.Add(t);
            // The fee is shown as a whole percent, so 0.05 reads "5".
            var d = new Label("팔지 않을 광석은 끄세요 · 수수료 " + (_s.fee * 100f).ToString("0") + "%");
            d.AddToClassList("item-meta");
            pop.Add(d);

            // 품목별 수량·판매액은 한 번만 계산해 두고, 켜고 끌 때는 합계만 다시 더한다.
            var picks = new Dictionary<string, bool>();
            var gets = new Dictionary<string, long>();
            var counts = new Dictionary<string, int>();
            var list = new VisualElement();
            list.AddToClassList("ore-bulk");
            pop.Add(list);
            var sum = new Label();
            sum.AddToClassList("confirm-sum");
            pop.Add(sum);
            // OreBulk adds up the switched-on ores (ores with nothing to sell never enter picks, so
            // every key has a count and a sale value) and sells them.
            var bulk = new OreBulk { ui = this, picks = picks, counts = counts, gets = gets, sum = sum };
            foreach (var od in Items.All)
            {
                if (od.Kind != ItemKind.Ore || od.price <= 0 || od.drop <= 0) continue;
                var sell = _s.SellableOf(od.id);
                // Ores with nothing to sell get no row and no dictionary entries.
                if (sell <= 0) continue;
                string oid = od.id;
                // The sale value quotes the whole sellable amount on the falling sell curve, takes
                // off the fee, and floors; a quote of 950 with fee 0.05 gives 902.
                picks[oid] = true; counts[oid] = sell; gets[oid] = (long)Mathf.Floor(Quote(od, sell, -1) * (1f - _s.fee));
                var row = new VisualElement();
                row.AddToClassList("ore-bulk-row");
                row.Add(new ItemArt(oid, 22));
                var nm = new Label(od.name + " · " + sell.ToString("N0") + "개");
                nm.AddToClassList("confirm-name");
                NameColor(nm, od.Rarity);
                row.Add(nm);
                var pr = new Label(gets[oid].ToString("N0"));
                pr.AddToClassList("confirm-price");
                row.Add(pr);
                // The switch toggles picks[oid]; a click elsewhere on the row is sent on to the
                // switch, so the switch and the pick stay in step.
                var br = new OreBulkRow { bulk = bulk, id = oid, row = row };
                // The switch starts on, matching picks[oid] = true.
                var sw = Switch(true, br.Toggle);
                br.sw = sw;
                sw.style.marginLeft = 8;
                row.Add(sw);
                row.RegisterCallback<ClickEvent>(br.OnClick);
                list.Add(row);
            }
            // The starting total is computed once all rows and dictionary entries exist.
            bulk.UpdateSum();
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            var ok = PopButton("판매", bulk.Sell);
            ok.AddToClassList("confirm-ok");
            btns.Add(ok);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>광석 한 칸 팝업 — 구매/판매 공용(수량 −/+ 연발·직접 입력·전부/최대 + 예상 금액 표시).
        /// 가격은 서버 시세(받았다면 그 금액, 서버가 실거래 때 다시 계산).</summary>
        void OreDialog(string id, bool sellMode, Action after = null)
        {
            // With no callback given, the dialog returns to the ore list after a trade.
            after = after ?? OpenOres; // 거래 후 돌아갈 화면 — 기본은 광석 목록
            var d = Items.Get(id);
            // An unknown id opens nothing.
            if (d == null) return;
            long price = OrePrice(d);
            int have = _s.CountItem(id);
            int bought = _s.BoughtOf(id); // 골드로 산 만큼
            int sellable = have - bought; // 산 만큼을 뺀 나머지만 판다
            // maxBuy is worked out once from the gold at opening and is not refreshed while the
            // dialog is open.
            int maxBuy = MaxBuyable(d, _s.gold);
            // Only ores with a positive drop that are not marked noShop can be bought here.
            bool canBuy = d.Kind == ItemKind.Ore && d.drop > 0 && !d.noShop;
            bool impacts = d.Kind == ItemKind.Ore && QuoteK(_s.market?.Row(id)) > 0; // k>0이면 수수료 표시 대상
            _s.AvgBuyOf(id);

            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;
            var head = new VisualElement();
            head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(id, 34));
            var hcol = new VisualElement();
            hcol.style.marginLeft = 8;
            var t = new Label(d.name + (sellMode ? " 판매" : " 구매"));
            t.AddToClassList("item-name");
            NameColor(t, d.Rarity);
            hcol.Add(t);
            var meta = new Label((d.Kind == ItemKind.Ore ? "시세 " : "고정값 ") + price.ToString("N0") + " 골드 · " + have.ToString("N0") + "개 보유");
            meta.AddToClassList("item-meta");
            hcol.Add(meta);
            head.Add(hcol);
            pop.Add(head);
            // Selling starts at the whole sellable amount and buying at min(10, maxBuy), both at
            // least 1; Upd then caps them at 99, so 250 sellable starts at 99.
            int qty = sellMode ? Mathf.Max(1, sellable) : Mathf.Max(1, Mathf.Min(10, maxBuy));
            var qrow = new VisualElement(); qrow.AddToClassList("qty-row");
            var ql = new Label("수량"); ql.AddToClassList("qty-label"); qrow.Add(ql);
            var minus = new Button { text = "−" }; minus.AddToClassList("qty-btn"); qrow.Add(minus);
            var field = new TextField(); field.AddToClassList("qty-field"); field.value = qty.ToString();
            qrow.Add(field);
            var plus = new Button { text = "+" }; plus.AddToClassList("qty-btn"); qrow.Add(plus);
            // Both quick-fill buttons are built and given tooltips, but only the one for the
            // current mode is added.
            var sall = new Button { text = "전부" }; sall.AddToClassList("qty-btn"); sall.AddToClassList("qty-max"); sall.SetEnabled(sellable > 0);
            if (sellMode) qrow.Add(sall);
            var maxb = new Button { text = "최대" }; maxb.AddToClassList("qty-btn"); maxb.AddToClassList("qty-max"); maxb.SetEnabled(canBuy && maxBuy > 0);
            if (!sellMode) qrow.Add(maxb);
            _tip.Attach(sall, "팔 수 있는 것 전부");
            _tip.Attach(maxb, "골드로 살 수 있는 최대");
            pop.Add(qrow);
            // Both estimate lines are updated on every Upd; only the one for the current mode is
            // shown.
            var buyLine = new Label(); buyLine.AddToClassList("ore-dlg-line"); if (!sellMode) pop.Add(buyLine);
            var sellLine = new Label(); sellLine.AddToClassList("ore-dlg-line"); if (sellMode) pop.Add(sellLine);
            var avgLine = new Label(); avgLine.AddToClassList("opt-hint"); pop.Add(avgLine);
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            // These buttons start with no action; their handlers are attached to clicked below,
            // after qty and Upd exist.
            Button buyBtn = PopButton("구매", null); buyBtn.AddToClassList("confirm-ok");
            Button sellBtn = PopButton("판매", null); sellBtn.AddToClassList("confirm-ok");
            var cancel = PopButton("취소", ClosePop); cancel.AddToClassList("confirm-no");
            if (sellMode) btns.Add(sellBtn); else btns.Add(buyBtn);
            btns.Add(cancel);
            pop.Add(btns);

            void Upd()
            {
                // Every change passes through this clamp, so plus, "전부" and "최대" all end at 99 at
                // most.
                qty = Mathf.Clamp(qty, 1, 99);
                field.SetValueWithoutNotify(qty.ToString());
                // Buying needs qty within the maxBuy worked out at opening; a maxBuy of 0 keeps
                // the button disabled.
                buyBtn.SetEnabled(canBuy && qty <= maxBuy);
                // The estimate includes buyMul and the rising per-unit multiplier.
                buyLine.text = "-" + Quote(d, qty, 1).ToString("N0") + " 골드 (서버가 다시 계산해 정함)";
                // The fee is taken off before flooring; the fee note is shown only when the ore's
                // k is positive.
                sellLine.text = "+" + ((long)Mathf.Floor(Quote(d, qty, -1) * (1f - _s.fee))).ToString("N0") + " 골드" + (impacts ? "  ·  수수료 " + (_s.fee * 100f).ToString("0") + "% 빠짐" : "");
                // Selling needs qty at or below the sellable count worked out at opening.
                sellBtn.SetEnabled(sellable > 0 && qty <= sellable);
            }
            HoldRepeat(minus, () => { qty = Mathf.Max(1, qty - 1); Upd(); });
            HoldRepeat(plus, () => { qty += 1; Upd(); }); // 상한은 Upd에서 자름
            sall.clicked += () => { qty = Math.Max(1, sellable); Upd(); };
            maxb.clicked += () => { qty = Math.Max(1, maxBuy); Upd(); };
            field.RegisterValueChangedCallback(e =>
            {
                // A blank field is ignored so it can be cleared while typing; qty keeps its last
                // value.
                if (string.IsNullOrWhiteSpace(e.newValue)) return;
                int v;
                // Text that does not parse is replaced by the current qty.
                if (!int.TryParse(e.newValue, out v)) { field.SetValueWithoutNotify(qty.ToString()); return; }
                qty = Mathf.Clamp(v, 1, 99); // 광석 1~99/회 — 그 위로 적으면 되돌림
                if (v > qty) field.SetValueWithoutNotify(qty.ToString());
                Upd();
            });
            // The field is blurred first if it is still on a panel; qty is read when the button is
            // clicked.
            buyBtn.clicked += () => { if (field.panel != null) field.Blur(); Act(() => _chat.Buy(id, qty), after); };
            sellBtn.clicked += () => { if (field.panel != null) field.Blur(); Act(() => _chat.Sell(id, qty), after); }; // 서버가 다시 확인
            Upd();
            CenterOnRoot(pop);
        }

        /// <summary>시세판 칸 — tk-cell과 지정 클래스를 단 라벨.</summary>
        static Label TkCell(string text, string cls)
        {
            var l = new Label(text);
            l.AddToClassList("tk-cell");
            l.AddToClassList(cls);
            return l;
        }

        /// <summary>기준가 대비 변화 — ▲ +n% / ▼ -n%, 기준가가 없거나 같으면 "—".</summary>
        static Label TkChange(long now, long from, string cls)
        {
            string txt; string sub;
            // A non-positive reference price or an unchanged price shows the flat dash.
            if (from <= 0 || now == from) { txt = "—"; sub = "tk-flat"; }
            else { float pct = (now - from) * 100f / from; txt = (pct > 0 ? "▲ +" : "▼ ") + pct.ToString("0.#") + "%"; sub = pct > 0 ? "tk-up" : "tk-down"; }
            var l = TkCell(txt, cls);
            l.AddToClassList(sub);
            return l;
        }

        // ── 등급이하 일괄 판매 확인 ──────────────────────────────────────────

        /// <summary>등급 이하 장비 일괄 판매 확인 — 팔릴 품목·금액 목록(넘치면 세로 스크롤).</summary>
        void ConfirmSellBelow(Rarity max)
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;
            var title = new Label(Rarities.Name(max) + " 이하 장비 일괄 판매");
            title.AddToClassList("item-name");
            pop.Add(title);
            // 팔리는 품목(수수료 반영 금액) — 가방 순, 가로 스크롤 숨김(넘치면 세로만).
            int n = 0; long total = 0;
            var list = new ScrollView(ScrollViewMode.Vertical);
            list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            list.AddToClassList("confirm-list");
            foreach (var s in _s.bag)
            {
                var def = Items.Get(s.id);
                // Only equipment with a positive price and a rarity value at or below max is
                // counted.
                if (def == null || def.Kind != ItemKind.Equip || def.price <= 0 || (int)def.Rarity > (int)max) continue;
                n += s.count;
                // The per-unit amount uses shopFee and is truncated, so price 1000 with shopFee
                // 0.1 gives 900; the ore dialogs use fee instead.
                long sell = (long)(def.price * (1f - _s.shopFee));
                // Each bag stack adds its unit amount times its count.
                total += sell * s.count;
                // 이름 탭 → 장비 상세(확인 팝업 위에 겹침)
                var row = new VisualElement();
                row.AddToClassList("confirm-row");
                row.AddToClassList("confirm-row-link");
                row.Add(new ItemArt(s.id, 18));
                var nm = new Label(Items.NameOf(s.id) + (s.plus > 0 ? " +" + s.plus : ""));
                nm.AddToClassList("confirm-name");
                NameColor(nm, def.Rarity);
                row.Add(nm);
                var pr = new Label(sell.ToString("N0"));
                pr.AddToClassList("confirm-price");
                row.Add(pr);
                var stack = s;
                // StopPropagation keeps the row click from reaching elements above it; the detail
                // opens for the stack captured for this row.
                row.RegisterCallback<ClickEvent>(ev => { ev.StopPropagation(); ShowDetailOver(stack); });
                list.Add(row);
            }
            pop.Add(list);
            var sum = new Label(n + "개 · 총 " + total.ToString("N0") + " 골드");
            sum.AddToClassList("confirm-sum");
            pop.Add(sum);
            pop.Add(HintRow("되돌릴 수 없습니다."));
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            // The rarity is passed as its integer value to SellEquipBelow.
            int maxN = (int)max;
            // After the sale the item shop is opened.
            var ok = PopButton("확인", () => Act(() => _chat.SellEquipBelow(maxN), OpenItemShop));
            ok.AddToClassList("confirm-ok");
            btns.Add(ok);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        // ── 장비 보관함 (등급·강화 순/초기화, 인덱스 정렬 — 서버 슬롯은 안 밀림) ──

        /// <summary>슬롯 이름 — 목록 표시용.</summary>
        static string SlotName(EquipSlot slot)
        {
            switch (slot)
            {
                case EquipSlot.Pickaxe: return "곡괭이";
                case EquipSlot.Glove: return "장갑";
                case EquipSlot.Helmet: return "헬멧";
                case EquipSlot.Belt: return "벨트";
                case EquipSlot.Necklace: return "목걸이";
                case EquipSlot.Boots: return "신발";
                case EquipSlot.Pet: return "펫";
                case EquipSlot.Costume: return "코스튬";
                // Any slot not listed falls back to "장비".
                default: return "장비";
            }
        }

        /// <summary>보관함 표시 순서 — 가방 인덱스를 정렬해 돌려준다(서버 슬롯은 그대로).
        /// 1 = 등급·묶음·강화순, 그 밖 = 묶음·슬롯·등급순, 같으면 원래 순서.</summary>
        List<int> BagOrder()
        {
            var idx = new List<int>();
            for (int i = 0; i < _s.bag.Count; i++) idx.Add(i);
            // A _bagSort of 0 keeps the bag's own order.
            if (_bagSort == 0) return idx;
            idx.Sort((a, b) =>
            {
                var da = Items.Get(_s.bag[a].id);
                var db = Items.Get(_s.bag[b].id);
                if (_bagSort == 1)
                {
                    // Higher rarity comes first; an item with no definition counts as rarity 0.
                    int dr = (db?.rarity ?? 0) - (da?.rarity ?? 0);
                    if (dr != 0) return dr;
                    int ga = BagGroup(a), gb = BagGroup(b); // 묶음
                    // A higher BagGroup value sorts first.
                    if (ga != gb) return gb - ga;
                    // Within equal rarity and group, a higher plus sorts first.
                    int dp = _s.bag[b].plus - _s.bag[a].plus;
                    if (dp != 0) return dp;
                }
                else
                {
                    int ga = BagGroup(a), gb = BagGroup(b); // 묶음 먼저
                    if (ga != gb) return gb - ga;
                    // Slots sort ascending, and an item with no definition takes slot 99, so it
                    // goes last within its group.
                    int sa = da?.slot ?? 99, sb = db?.slot ?? 99; // 묶음 안에서 슬롯순
                    if (sa != sb) return sa - sb;
                    int dr = (db?.rarity ?? 0) - (da?.rarity ?? 0);
                    if (dr != 0) return dr;
                }
                // Ties fall back to the original index, so List.Sort, which is not stable by
                // itself, keeps equal items in bag order.
                return a - b; // 안정
            });
            return idx;
        }
    }
}
