/*
 * Builds the enhancement stepper and the four-tab shop sheet (item shop, ore trading, exchange,
 * swap shop) inside the chat window. Most controls change a field such as _enhTimes, _armScrolls,
 * _shopTab or _shopFilter and then rebuild the whole view through OpenPickaxe or OpenShop, instead
 * of editing existing elements. Holding a stepper button repeats its action. That repeat survives
 * these rebuilds through the shared fields _hold, _holdKey, _holdAct and _holdOn: a redrawn button
 * with the same key hands its new action and enabled state to the running schedule. Selling and
 * buyback go through Act with a _chat call, and OpenItemShop is passed along to redraw the shop.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>
    /// 강화 창의 스크롤·연속 강화 스테퍼와 상점 시트(아이템 상점 · 광석 거래 · 거래소 · 교환소, 판매 · 재구매).
    /// </summary>
    public partial class ChatWindowUI
    {
        /// <summary>칸에 낀 장비가 없으면 그 사유를 적고, 있으면 강화 화면을 채운다.</summary>
        private void OpenGearEnhance()
        {
            GearEnh g = CurGear;
            if (g == null || string.IsNullOrEmpty(g.item))
            {
                Label nc = new Label(SlotName(_enhSlot) + " 칸에 낀 장비가 없습니다. 인벤토리에서 끼우세요.");
                nc.AddToClassList("hint");
                _sheetBody.Add(nc);
                return;
            }
            // The cost per step is the lower of cost and costPlain, floored at 1, so a zero or
            // negative cost still gives BatchMax a positive base for the gold check below.
            long step = (long)Mathf.Max(1f, Mathf.Min(g.cost, g.costPlain));
            while (_enhTimes > 1 && _s.gold < BatchMax(step, _enhTimes)) _enhTimes--;   // 가진 골드로 감당할 수 있을 만큼 번을 낮춘다
            EnhanceBody(g, g.item);
        }

        /// <summary>n번 연속 강화의 비용 합계 — 번마다 비용이 costGrowth배(기본 1.25)로 오른다.</summary>
        private long BatchMax(long cost, int n)
        {
            // A growth of 1 or less falls back to 1.25, so each later attempt costs more. Example:
            // cost 100, n 3 gives 100 + 125 + round(156.25)=156, for a total of 381.
            double growth = _s.costGrowth > 1 ? _s.costGrowth : 1.25;
            double tot = 0, c = cost;
            // Each term is rounded before it is added, so the total is a sum of whole per-attempt
            // costs. An n of 0 or less returns 0.
            for (int i = 0; i < n; i++) { tot += Math.Round(c); c *= growth; }
            return (long)tot;
        }

        /// <summary>스크롤 장수와 연속 강화 번수의 스테퍼.</summary>
        private VisualElement ScrollStepper(int max)
        {
            // Each stepper action changes its field and calls OpenPickaxe, so labels, counts and
            // enabled states are recomputed from scratch on every change.
            VisualElement wrap = new VisualElement();
            wrap.AddToClassList("step-row");
            Label sl = new Label("스크롤"); sl.AddToClassList("step-name");
            wrap.Add(sl);
            Label sh = new Label(_s.scrolls + "장 보유"); sh.AddToClassList("step-sub");
            wrap.Add(sh);
            VisualElement sbox = new VisualElement();
            sbox.AddToClassList("step-box");
            // The scroll count stays between 0 and max. The button is disabled at each bound, and
            // the lambda checks the bound again because a held button keeps invoking its action.
            sbox.Add(StepButton(IconKind.ChevronDown, () => { if (_armScrolls > 0) { _armScrolls--; OpenPickaxe(); } }, _armScrolls > 0, "scroll-"));
            Label sn = new Label(_armScrolls.ToString()); sn.AddToClassList("step-num");
            sbox.Add(sn);
            sbox.Add(StepButton(IconKind.ChevronUp, () => { if (_armScrolls < max) { _armScrolls++; OpenPickaxe(); } }, _armScrolls < max, "scroll+"));
            wrap.Add(sbox);
            Label tl = new Label("연속"); tl.AddToClassList("step-name");
            tl.style.marginLeft = 14;
            wrap.Add(tl);
            VisualElement tbox = new VisualElement();
            tbox.AddToClassList("step-box");
            tbox.style.marginLeft = 6;
            tbox.Add(StepButton(IconKind.ChevronDown, () => { if (_enhTimes > 1) { _enhTimes--; OpenPickaxe(); } }, _enhTimes > 1, "times-"));
            Label tn = new Label(_enhTimes.ToString()); tn.AddToClassList("step-num");
            tbox.Add(tn);
            // Unlike OpenGearEnhance, there is no floor of 1 here. When the lower cost is not
            // positive, step is 0, BatchMax returns 0, and only the cap of 10 limits the count.
            long step = Mathf.Min(CurCost, CurCostPlain) > 0 ? (long)Mathf.Min(CurCost, CurCostPlain) : 0;
            // The result is computed at draw time: the count is capped at 10, and the batch total
            // for one more attempt must fit the gold. Example: gold 300, step 100, _enhTimes 2
            // gives BatchMax(100, 3) = 381, which is more than 300, so the up button is disabled.
            bool canMore = _enhTimes < 10 && !(_s.gold < BatchMax(step, _enhTimes + 1));
            tbox.Add(StepButton(IconKind.ChevronUp, () => { if (canMore) { _enhTimes++; OpenPickaxe(); } }, canMore, "times+"));
            wrap.Add(tbox);
            Label tx = new Label("번"); tx.AddToClassList("step-sub");
            tx.style.flexGrow = 0;
            wrap.Add(tx);
            return wrap;
        }

        /// <summary>누르고 있으면 400ms 뒤부터 70ms마다 같은 동작을 되풀이한다.</summary>
        private void HoldRepeat(Button b, Action act)
        {
            // Replaces the button's clickable, and with it any action given to the Button
            // constructor, with one that uses a 400 ms delay and a 70 ms interval.
            b.clickable = new Clickable(act, 400, 70);
        }

        private void StopHold()
        {
            // Clearing the key as well as pausing means a later StepButton with the same key no
            // longer takes over a repeat that has ended.
            if (_hold != null) _hold.Pause();
            _hold = null;
            _holdKey = null;
            _holdAct = null;
        }

        /// <summary>스테퍼 버튼을 만든다. key가 있으면 누르고 있는 동안 400ms 뒤부터 70ms마다 onClick을
        /// 되풀이하고, 다시 그려진 같은 key의 버튼이 진행 중인 반복에 새 onClick과 켜짐 상태를 넘긴다.</summary>
        private Button StepButton(IconKind kind, Action onClick, bool on, string key = null)
        {
            // A plain click runs onClick once. The hold schedule below only adds the repeats that
            // start after 400 ms.
            Button b = new Button(() => onClick?.Invoke());
            b.AddToClassList("step-btn");
            b.SetEnabled(on);
            if (key != null)
            {
                // 다시 그려진 버튼이 진행 중인 반복을 이어받는다
                if (_holdKey == key) { _holdAct = onClick; _holdOn = on; if (!on) StopHold(); }
                // The handler is registered in the trickle-down phase, so it runs as the pointer
                // goes down on the button. It stops any earlier repeat and records this button's
                // key, action and enabled flag as the current hold.
                b.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (e.button != 0) return;   // 주 버튼으로만 이어진다
                    StopHold();
                    _holdKey = key; _holdAct = onClick; _holdOn = on;
                    // Each tick reads _holdAct and _holdOn rather than the captured onClick. After
                    // a redraw the tick therefore runs the new button's action, and it stops once
                    // the redrawn button is disabled.
                    _hold = _root.schedule.Execute(() =>
                    {
                        // Polling the primary mouse button ends the repeat even when no
                        // PointerUpEvent reaches this button, for example after a redraw has
                        // replaced it in the tree.
                        bool down = Input.GetMouseButton(0);
                        if (!down) { StopHold(); return; }      // 마우스를 떼면 반복을 멈춘다
                        if (_holdOn && _holdAct != null) _holdAct(); else StopHold();
                    }).Every(70).StartingIn(400);
                }, TrickleDown.TrickleDown);
                // Releasing the pointer over the button ends the repeat at once, without waiting
                // for the next tick.
                b.RegisterCallback<PointerUpEvent>(e => StopHold(), TrickleDown.TrickleDown);
            }
            // The dark tint marks an enabled button and the light tint a disabled one. The icon
            // ignores picking so that presses land on the button itself.
            Icon ico = new Icon(kind, 13) { Tint = on ? new Color32(0x33, 0x41, 0x4D, 255) : new Color32(0xB4, 0xBE, 0xC7, 255) };
            ico.pickingMode = PickingMode.Ignore;
            b.Add(ico);
            return b;
        }

        /// <summary>
        /// Example: 0.25 gives "25%".
        /// </summary>
        private static string Pct(float v) => (v * 100f).ToString("0") + "%";

        /// <summary>
        /// OpenMarket keeps whichever tab was last selected. The other entry points set the tab
        /// first.
        /// </summary>
        private void OpenMarket() => OpenShop();
        private void OpenItemShop() { _shopTab = 0; OpenShop(); }
        private void OpenOres() { _shopTab = 1; OpenShop(); }
        private void OpenExchange() { _shopTab = 2; OpenShop(); }

        private void OpenShop()
        {
            bool open = ExchangeOpen;
            // Fee by tab: the swap shop has none, and ore trading uses _s.fee. The exchange uses
            // _mk.fee when _mk is loaded and otherwise falls through to _s.shopFee, the same fee
            // as the item shop.
            float fee = _shopTab == 3 ? 0f : (_shopTab == 2 && _mk != null) ? _mk.fee : (_shopTab == 1 ? _s.fee : _s.shopFee);
            OpenSheet("상점" + "  ·  " + (fee > 0f ? "수수료 " + (fee * 100f).ToString("0") + "%" : "수수료 없음") + "  ·  " + _s.gold.ToString("N0") + " 골드", "상점");
            _reopen = OpenShop;
            _tkRows.Clear();
            VisualElement seg = new VisualElement();
            seg.AddToClassList("shop-seg");
            string[] segLabels = { "아이템 상점", "광석 거래", "거래소", "교환소" };
            for (int i = 0; i < segLabels.Length; i++)
            {
                // idx is a copy because every iteration of a for loop shares one variable. Without
                // it, each button would capture the final value of i.
                int idx = i;
                Button b = new Button(() => { _shopTab = idx; OpenShop(); }) { text = segLabels[i] };
                b.AddToClassList("shop-seg-btn");
                if (_shopTab == i) b.AddToClassList("shop-seg-on");
                seg.Add(b);
            }
            _sheetBody.Add(seg);
            // 상점 시트는 높이를 키우고 본문이 남는 공간을 채운다
            _sheet.style.height = Length.Percent(78f);
            _sheetBody.style.flexGrow = 1;

            // Tab 2 and any value outside 0, 1 and 3 draw the exchange, passing the inverse of
            // ExchangeOpen.
            if (_shopTab == 0) DrawItemShop();
            else if (_shopTab == 1) DrawOres();
            else if (_shopTab == 3) DrawSwapShop();
            else DrawExchange(!open);
        }

        /// <summary>교환 재료를 얻는 곳의 안내 문구. 안내가 없는 재료는 빈 문자열.</summary>
        private static string SwapSource(string id)
        {
            // Only this material has a source line. Any other id returns an empty string, and
            // DrawSwapShop then leaves that line out.
            if (id == "shard_enh") return "강화가 터지면 나옵니다";
            return "";
        }

        /// <summary>
        /// 교환소. 교환 재료마다 머리줄(이름·얻는 곳·보유량)과 그 재료로 바꿀 수 있는 아이템 카드들을 그린다.
        /// </summary>
        private void DrawSwapShop()
        {
            // Collects distinct swapId values in Items.All order, counting only items with a
            // positive swapN, so each material gets exactly one header.
            List<string> from = new List<string>();
            foreach (ItemDef d in Items.All)
                if (d.swapN > 0 && !string.IsNullOrEmpty(d.swapId) && !from.Contains(d.swapId)) from.Add(d.swapId);

            // With no swappable items, a hint replaces the whole tab.
            if (from.Count == 0) { _sheetBody.Add(HintRow("아직 교환할 수 있는 것이 없습니다.")); return; }

            foreach (string f in from)
            {
                VisualElement head = new VisualElement();
                head.AddToClassList("swap-head");
                head.Add(new ItemArt(f, 22f));
                VisualElement nm = new VisualElement();
                nm.style.marginLeft = 8;
                nm.style.flexGrow = 1;
                Label hn = new Label(Items.NameOf(f));
                hn.AddToClassList("swap-head-n");
                nm.Add(hn);
                string src = SwapSource(f);
                if (!string.IsNullOrEmpty(src))
                {
                    Label hs = new Label(src);
                    hs.AddToClassList("swap-head-s");
                    nm.Add(hs);
                }
                head.Add(nm);
                Label have = new Label(_s.CountItem(f).ToString("N0") + "개 보유");
                have.AddToClassList("swap-head-have");
                head.Add(have);
                _sheetBody.Add(head);

                VisualElement row = new VisualElement();
                row.AddToClassList("shop-cards");
                // Items.All is scanned again for each material, and only items whose swapId
                // matches the current header go into its row.
                foreach (ItemDef d in Items.All)
                {
                    if (d.swapN <= 0 || d.swapId != f) continue;
                    string id = d.id;
                    // The id is copied to a local so each card's closure opens its own item in
                    // ChestDialog.
                    Button card = new Button(() => ChestDialog(id));
                    card.AddToClassList("shop-card");
                    VisualElement art = new VisualElement();
                    art.AddToClassList("pop-big");
                    art.AddToClassList("shop-card-big");
                    RarityBox(art, d.Rarity);
                    art.Add(new ItemArt(id, 40f));
                    card.Add(art);
                    Label n = new Label(d.name);
                    n.AddToClassList("shop-card-n");
                    card.Add(n);
                    Label have2 = new Label(_s.CountItem(id) + "개 보유");
                    have2.AddToClassList("shop-card-d");
                    card.Add(have2);
                    VisualElement price = new VisualElement();
                    price.AddToClassList("shop-card-p");
                    Label pn = new Label("교환");
                    pn.AddToClassList("shop-card-pt");
                    price.Add(pn);
                    ItemArt ico = new ItemArt(d.swapId, 14f);   // 보낼 재료의 작은 그림
                    ico.style.marginLeft = 5;
                    price.Add(ico);
                    Label pc2 = new Label(d.swapN + "개");
                    pc2.AddToClassList("shop-card-pc");
                    pc2.style.marginLeft = 2;
                    price.Add(pc2);
                    card.Add(price);
                    // A card whose material count is below swapN only gets a styling class. It
                    // still opens ChestDialog when clicked.
                    if (_s.CountItem(f) < d.swapN) card.AddToClassList("shop-card-short");
                    row.Add(card);
                }
                _sheetBody.Add(row);
            }
        }

        private void DrawItemShop()
        {
            VisualElement ib = new VisualElement();
            ib.AddToClassList("inv2-sec");
            Label ibT = new Label("구매");
            ibT.AddToClassList("inv2-sec-t");
            ib.Add(ibT);
            // 구매 칸은 상점에서 파는 상자가 있을 때만 보인다
            bool chestSec = false;
            // The purchase header and card row appear only if at least one chest has a positive
            // shop price.
            foreach (ItemDef d in Items.All) if (d.Kind == ItemKind.Chest && d.shop > 0) { chestSec = true; break; }
            if (chestSec) _sheetBody.Add(ib);
            VisualElement chests = new VisualElement();
            chests.AddToClassList("shop-cards");
            foreach (ItemDef d in Items.All)
            {
                if (d.Kind != ItemKind.Chest || d.shop <= 0) continue;
                string id = d.id;
                Button b = new Button(() => ChestDialog(id));
                b.AddToClassList("shop-card");
                VisualElement art = new VisualElement();
                art.AddToClassList("pop-big");
                art.AddToClassList("shop-card-big");
                RarityBox(art, d.Rarity);
                art.Add(new ItemArt(id, 40f));
                b.Add(art);
                Label n = new Label(d.name); n.AddToClassList("shop-card-n");
                b.Add(n);
                int have = _s.CountItem(id);
                Label h = new Label(have + "개 보유"); h.AddToClassList("shop-card-d");
                b.Add(h);
                VisualElement price = new VisualElement();
                price.AddToClassList("shop-card-p");
                // A chest with a positive swapN shows "exchange", the material icon and the
                // material count. All other chests show "buy" and their gold price d.shop.
                Label pn = new Label(d.swapN > 0 ? "교환" : "구매"); pn.AddToClassList("shop-card-pt");
                price.Add(pn);
                // 교환으로 얻는 상자는 골드 값 대신 보낼 재료 그림과 개수를 보인다
                if (d.swapN > 0)
                {
                    ItemArt coin = new ItemArt(d.swapId, 14f);   // 보낼 재료의 작은 그림
                    coin.style.marginLeft = 5;
                    price.Add(coin);
                }
                Label pc = new Label(d.swapN > 0 ? d.swapN + "개" : d.shop.ToString("N0"));
                pc.AddToClassList("shop-card-pc");
                if (d.swapN > 0) pc.style.marginLeft = 2;
                price.Add(pc);
                b.Add(price);
                chests.Add(b);
            }
            if (chestSec) _sheetBody.Add(chests);

            // 판매 칸 — 분류 탭, 일괄 판매 버튼, 가방 순서대로 팔 수 있는 아이템
            VisualElement ib2 = new VisualElement();
            ib2.AddToClassList("inv2-sec");
            Label ibT2 = new Label("판매");
            ibT2.AddToClassList("inv2-sec-t");
            ib2.Add(ibT2);
            string[] facetLabels = { "전체", "장비", "소모품" };
            // Filter 0 shows everything, 1 shows only equipment, and 2 shows only non-equipment.
            // Each tab redraws the shop.
            for (int f = 0; f < 3; f++)
            {
                int idx = f;
                Button tB = new Button(() => { _shopFilter = idx; OpenShop(); }) { text = facetLabels[f] };
                tB.AddToClassList("bag-tab");
                if (_shopFilter == f) tB.AddToClassList("bag-tab-on");
                tB.style.marginLeft = 4;
                ib2.Add(tB);
            }
            Button rare = new Button(() => OpenSellEquip()) { text = "일괄 판매" };
            rare.AddToClassList("bag-tab");
            rare.AddToClassList("bag-tab-warm");
            rare.style.marginLeft = 4;
            ib2.Add(rare);
            _sheetBody.Add(ib2);

            ScrollView grid = new ScrollView(ScrollViewMode.Vertical);
            grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.verticalScrollerVisibility = ScrollerVisibility.Auto;
            grid.AddToClassList("bag-grid-scroll2");
            grid.AddToClassList("shop-grid-scroll");
            grid.contentContainer.AddToClassList("bag-grid");
            int placed = 0;
            // BagOrder supplies bag indexes. Each cell keeps its index i, so the sell popup acts
            // on that exact bag slot.
            foreach (int i in BagOrder())
            {
                ItemStack st = _s.bag[i];
                ItemDef d = Items.Get(st.id);
                // Entries are skipped when they have no definition, no positive price, kind None,
                // or are chests. Chests are never offered for sale here.
                if (d == null || d.price <= 0 || d.Kind == ItemKind.None || d.Kind == ItemKind.Chest) continue;
                bool equip = d.Kind == ItemKind.Equip;
                if (_shopFilter == 1 && !equip) continue;
                if (_shopFilter == 2 && equip) continue;
                placed++;
                // An item counts as unknown when it is not yet graded and Items.CanAppraise allows
                // appraisal. MakeCell receives this flag.
                bool unknown = !st.graded && Items.CanAppraise(st.id);
                VisualElement cell = MakeCell(st.id, null, st.count, 32f, st.plus, unknown, 0);
                cell.AddToClassList("bag-cell2");
                if (st.@lock) cell.Add(LockBadge());
                int at = i;
                VisualElement anchor = cell;
                // StopPropagation keeps the click from reaching parent elements after the popup
                // opens.
                cell.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ShowSellPop(anchor, at); });
                grid.Add(cell);
            }
            // placed counts only the cells actually drawn, so the padding depends on what the
            // filter left, not on the bag size.
            FillEmptyCells(grid, placed, 21);
            _sheetBody.Add(grid);

            // 재구매 칸 — 판 장비를 판 값 그대로 되산다
            VisualElement bb = new VisualElement();
            bb.AddToClassList("inv2-sec");
            bb.style.marginTop = 10;
            Label bbT = new Label("재구매");
            bbT.AddToClassList("inv2-sec-t");
            bb.Add(bbT);
            Label bbh = new Label("판 장비 · 판 값 그대로 · 24시간");
            bbh.AddToClassList("shop-bb-d");
            bb.Add(bbh);
            _sheetBody.Add(bb);
            VisualElement bbGrid = new VisualElement();
            bbGrid.AddToClassList("bag-grid");
            bbGrid.AddToClassList("shop-bb-grid");
            int bbPlaced = 0;
            // When buyback is null, the header still shows and the grid holds only the padding
            // from FillEmptyCells.
            if (_s.buyback != null) foreach (BuybackRow row in _s.buyback)
                {
                    VisualElement cell = MakeCell(row.id, null, 1, 32f, row.plus, !row.graded && Items.CanAppraise(row.id), 0);
                    cell.AddToClassList("bag-cell2");
                    VisualElement anchor = cell;
                    // The foreach variable row is captured per iteration, so each cell opens its
                    // own buyback entry.
                    cell.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ShowBuybackPop(anchor, row); });
                    bbGrid.Add(cell);
                    bbPlaced++;
                }
            FillEmptyCells(bbGrid, bbPlaced, 14);
            _sheetBody.Add(bbGrid);
        }

        private void ShowBuybackPop(VisualElement anchor, BuybackRow row)
        {
            // ago is the time in milliseconds since the sale. Under one hour it is shown in
            // minutes, at least 1; otherwise in whole hours. Example: 90,000 ms shows 1 minute,
            // and 5,400,000 ms shows 1 hour.
            long ago = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - row.at;
            VisualElement pop = MakePop(row.id, row.plus, row.opt, row.graded, row.roll, null, null, null, row.bon);
            pop.Add(HintRow((ago < 3600000 ? Mathf.Max(1, (int)(ago / 60000)) + "분 전" : (int)(ago / 3600000) + "시간 전")
                            + "에 판 장비 · 판 값 그대로 " + row.price.ToString("N0") + " 골드"));
            string key = row.k;
            // Act is given a call to _chat.BuyBack with the row key k, along with OpenItemShop,
            // which redraws the item shop tab.
            Button b = PopButton("재구매 " + row.price.ToString("N0") + " 골드", () => Act(() => _chat.BuyBack(key), OpenItemShop));
            // The button is enabled only when current gold covers the stored sale price.
            b.SetEnabled(_s.gold >= row.price);
            pop.Add(b);
            Place(pop, anchor, null);
        }

        private void ShowSellPop(VisualElement anchor, int at)
        {
            // The index comes from the last draw, so it is checked against the current bag before
            // use.
            if (at < 0 || at >= _s.bag.Count) return;
            ItemStack st = _s.bag[at];
            ItemDef def = Items.Get(st.id);
            if (def == null) return;
            // Anything that is not equipment goes to OreDialog instead, with true and
            // OpenItemShop.
            if (def.Kind != ItemKind.Equip) { OreDialog(st.id, true, OpenItemShop); return; }

            VisualElement pop = MakePop(st.id, st.plus, st.opt, st.graded, st.roll, null, null, null, st.bon, st.cnt, st.spent);
            // Locked equipment gets an explanation instead of a sell button.
            if (st.@lock)
                pop.Add(HintRow("잠근 장비라 팔 수 없습니다. 인벤토리에서 잠금을 풀어 주세요."));
            else
            {
                string id = st.id;
                // Sells one unit of this id from bag slot at, then the shop is redrawn through
                // OpenItemShop.
                pop.Add(PopButton("판매", () => Act(() => _chat.Sell(id, 1, at), OpenItemShop)));
            }
            Place(pop, anchor, null);
        }
    }
}
