/*
 * Builds the chest popups, the shop buy dialog and the exchange (거래소) tab of the shop sheet.
 * ChestContentsPop turns the drop shares in _s.chestInfo into per-item probabilities and shows
 * them row by row. Without that info, it lists the contents with no figures. ChestDialog works out
 * the largest quantity the player can pay for, from gold or from a swap material, and hands the
 * controls to a BuyDialog. OnMk stores the latest exchange packet in _mk and redraws through
 * OpenExchange while the exchange tab is visible. DrawExchange then shows either the buy list or
 * the player's own listings, and each listing row opens a detail popup that is compared with the
 * equipped item.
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
        /// Shows what a chest can yield. Each branch picks the rows for one chest id, and the final
        /// else treats any other id as a general chest that mixes scrolls, equipment, ore and the
        /// dedicated chests.
        /// </summary>
        private void ChestContentsPop(string chestId)
        {
            // 자기 표본으로 등급 비율 — 드랍표가 바뀌면 이것도 따라간다.
            List<float> ByRarity(List<string> ids, float[] ar, float scale, int maxR) {
                // Spreads a rarity's share evenly over the ids of that rarity: ar[r] / (sum of
                // ar[0..maxR]) * scale / (number of ids with rarity r). For ar = {50, 30, 20},
                // maxR 2, scale 1 and two ids of rarity 1, each id gets 0.3 / 2 = 0.15. Rarities
                // above maxR or past the end of the array get 0, and so does every id when the
                // total is 0.
                var outv = new List<float>();
                // A null table yields null, the same value that the no-info rows pass for pcts.
                if (ar == null) { return null; }
                float tot = 0f;
                for (int x = 0; x <= maxR && x < ar.Length; x++) { tot += ar[x]; }
                foreach (var id in ids) {
                    int r = (int)Items.RarityOf(id);
                    int n = 0;
                    // The count runs over the whole ids list again for each id, so a duplicated id
                    // takes its own share each time it appears.
                    foreach (var o in ids) { if ((int)Items.RarityOf(o) == r) { n++; } }
                    outv.Add(r < ar.Length && r <= maxR && tot > 0f ? ar[r] / tot * scale / Mathf.Max(1, n) : 0f);
                }
                return outv;
            }
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 340;
            // 한 줄 — 제목과 칸들, 칸마다 확률(아는 경우).
            var rows = new ChestPopBody { pop = pop };
            // rows is passed by ref, so ChestRow can update it from one row to the next within
            // this popup.
            void Row(string title, IList<string> ids, IList<float> pcts, float special) => ChestRow(title, ids, pcts, special, ref rows);
            var t = new Label(Items.NameOf(chestId) + " 구성품");
            t.AddToClassList("item-name");
            pop.Add(t);
            var h = new Label("열면 아래 중 하나가 나옵니다");
            h.AddToClassList("item-meta");
            pop.Add(h);
            var info = _s.chestInfo;
            var anyRarity = new List<string>();
            // Seven placeholder entries, one for each rarity from 0 to 6, stand for equipment by
            // rarity rather than for specific items.
            for (int x = 0; x <= 6; x++) { anyRarity.Add(Items.Unknown((Rarity)x)); }
            var anyOre = new List<string>();
            // Ores are the materials with a positive drop weight, leaving out prism.
            foreach (var d in Items.All)
            { if (d.Kind == ItemKind.Material && d.drop > 0f && d.id != "prism") { anyOre.Add(d.id); } }
            // Without chestInfo, every row passes null for pcts, so the contents are listed
            // without probabilities.
            if (info == null)
            {
                if (chestId == "chest_equip") { Row("장비 (등급별)", anyRarity, null, 0f); }
                else if (chestId == "chest_ore") { Row("광석", anyOre, null, 0f); }
                else if (chestId == "chest_scroll") { Row("강화 스크롤", new[] { "scroll" }, null, 0f); }
                else if (chestId == "chest_reopt") { Row("이용권", new[] { "tk_reroll", "tk_pick", "tk_reset" }, null, 0f); }
                else
                {
                    Row("강화 스크롤", new[] { "scroll" }, null, 0f);
                    Row("장비 (등급별 · 모든 부위)", anyRarity, null, 0f);
                    Row("광석", anyOre, null, 0f);
                    Row("전용 상자 · 이용권", new[] { "chest_equip", "chest_ore", "chest_scroll",
                        "chest_reopt", "tk_dungeon" }, null, 0f);
                }
            }
            else if (chestId == "chest_equip") { Row("장비 (등급별)", anyRarity, ByRarity(anyRarity, info.equipRarity, 1f, 6), 0f); }
            else if (chestId == "chest_special")
            {
                var n = new Label("후보 셋이 전부 스페셜 장비. 뒤집어 하나를 고릅니다. 게임 안에서는 나오지 않는 상자입니다.");
                n.AddToClassList("hint");
                n.style.whiteSpace = WhiteSpace.Normal;
                pop.Add(n);
                // The special chest shows one placeholder of the special rarity and no
                // probabilities, even when chestInfo is present.
                var spc = new[] { Items.Unknown(Rarity.스페셜) };
                Row("후보 장비", spc, null, 0f);
            }
            else if (chestId == "chest_pick")
            {
                var n = new Label("장비 셋이 뒤집혀 나오고 그중 하나를 고릅니다. 후보 하나하나가 아래 표 (부위 무작위) — 장비 상자보다 전설 위가 세 배.");
                n.AddToClassList("hint");
                n.style.whiteSpace = WhiteSpace.Normal;
                pop.Add(n);
                // A candidate is special with chance pickSpecial, and the rarity table covers the
                // rest, so the table is scaled by 1 - pickSpecial. pickRarity falls back to
                // equipRarity when it is null.
                Row("후보 장비 (등급별)", anyRarity, ByRarity(anyRarity, info.pickRarity ?? info.equipRarity, 1f - info.pickSpecial, 6), info.pickSpecial);
            }
            else if (chestId == "chest_gold")
            {
                var g = info.goldChest;
                // maxMinutes is shown in minutes below 60, otherwise as hours plus any leftover
                // minutes: 90 gives "1시간 30분" and 120 gives "2시간 " with no minute part. With no
                // goldChest data, the text falls back to a fixed range and a double limit of 2.
                var g2 = new Label("열면 " + (g == null ? "5분 ~ 1시간 30분" : g.minMinutes + "분 ~ " + (g.maxMinutes < 60 ? g.maxMinutes + "분" : g.maxMinutes / 60 + "시간 " + (g.maxMinutes % 60 > 0 ? (g.maxMinutes % 60) + "분" : ""))) + "치 채굴 골드가 나오고, 배수 사다리가 돕니다. 그 뒤 더블(50:50 · 지면 절반, " + (g != null ? g.doubleMax : 2) + "번까지).");
                g2.AddToClassList("hint");
                g2.style.whiteSpace = WhiteSpace.Normal;
                pop.Add(g2);
                // The multiplier grid is drawn only when both the multipliers and the weights are
                // present.
                if (g != null && g.muls != null && g.weights != null)
                {
                    var gt = new Label("배수");
                    gt.AddToClassList("opt-title");
                    pop.Add(gt);
                    var gr = new VisualElement();
                    gr.AddToClassList("gc-row");
                    gr.style.justifyContent = Justify.FlexStart;
                    float gs = 0f;
                    foreach (var w in g.weights) { gs += w; }
                    for (int i = 0; i < g.muls.Length; i++)
                    {
                        var cell = new VisualElement();
                        cell.style.alignItems = Align.Center;
                        cell.style.marginRight = 6;
                        var gc = new Label("×" + g.muls[i].ToString("0.#"));
                        gc.AddToClassList("gc-cell");
                        gc.AddToClassList("gc-cell-s");
                        // Multipliers of 50 or more get the jackpot style.
                        if (g.muls[i] >= 50f) { gc.AddToClassList("gc-jack"); }
                        cell.Add(gc);
                        // Each weight is shown as its share of the weight sum, so weights {6, 3,
                        // 1} show 0.6, 0.3 and 0.1. A multiplier with no matching weight, or a
                        // zero sum, shows 0.
                        var gp = new Label(PctTxt(i < g.weights.Length && gs > 0f ? g.weights[i] / gs : 0f));
                        gp.AddToClassList("chest-pct");
                        cell.Add(gp);
                        gr.Add(cell);
                    }
                    pop.Add(gr);
                }
            }
            else if (chestId == "chest_ore") { Row("광석", anyOre, ByRarity(anyOre, info.rarity, 1f, 4), 0f); }
            else if (chestId == "chest_scroll") { Row("강화 스크롤", new[] { "scroll" }, new[] { 1f }, 0f); }
            else if (chestId == "chest_reopt") { Row("이용권", new[] { "tk_reroll", "tk_pick", "tk_reset" }, new[] { info.reoptTicket, info.reoptPick, 1f - info.reoptTicket - info.reoptPick }, 0f); }
            else
            {
                // The share not claimed by the listed categories is clamped at 0 and split evenly
                // over the three basic dedicated chests. With scroll 0.4, equip 0.3, ore 0.2,
                // reopt 0.02, ticket 0.01, pick 0.02 and gold 0.03, rest is 0.02, and each of the
                // three gets about 0.0067.
                float rest = Mathf.Max(0f, 1f - info.scroll - info.equip - info.ore - info.reopt - info.ticket - info.pick - info.gold);
                Row("강화 스크롤", new[] { "scroll" }, new[] { info.scroll }, 0f);
                // Equipment and ore read the same info.rarity table, but cut it at rarity 6 and
                // rarity 4 and scale it by their own category shares.
                Row("장비 (등급별 · 모든 부위)", anyRarity, ByRarity(anyRarity, info.rarity, info.equip, 6), 0f);
                Row("광석", anyOre, ByRarity(anyOre, info.rarity, info.ore, 4), 0f);
                // Ids and shares are paired by position, so the two arrays must stay in the same
                // order.
                Row("전용 상자 · 이용권", new[] { "chest_equip", "chest_ore", "chest_scroll", "chest_reopt", "chest_pick", "chest_gold", "tk_dungeon" },
                    new[] { rest / 3f, rest / 3f, rest / 3f, info.reopt, info.pick, info.gold, info.ticket }, 0f);
            }
            var bt = new VisualElement();
            bt.AddToClassList("confirm-btns");
            var close = PopButton("닫기", ClosePop);
            close.AddToClassList("confirm-no");
            bt.Add(close);
            pop.Add(bt);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Opens the buy or swap dialog for a shop item. Items with neither a shop price nor a swap
        /// count are ignored. When swapN is positive, the item is exchanged for swapN of swapId,
        /// even if it also has a shop price.
        /// </summary>
        private void ChestDialog(string id)
        {
            var d = Items.Get(id);
            if (d == null || (d.shop <= 0 && d.swapN <= 0)) { return; }
            bool swap = d.swapN > 0;
            long each = swap ? d.swapN : d.shop;
            int have = _s.CountItem(id);
            int haveOre = swap ? _s.CountItem(d.swapId) : 0;
            // The cap is what the player can pay for, at most 1000. Gold is divided as a long, so
            // 25,000 gold at 3,000 each gives 8. In swap mode, 23 of the material at 5 per item
            // gives 4.
            int maxBuy = (int)Mathf.Min(1000f, swap ? haveOre / Mathf.Max(1, d.swapN) : _s.gold / each);
            var box = NewPop();
            box.AddToClassList("confirm");
            box.style.width = 312;
            var head = new VisualElement();
            head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(id, 34));
            var hc = new VisualElement();
            hc.style.marginLeft = 8;
            var nm = new Label(d.name);
            nm.AddToClassList("item-name");
            NameColor(nm, d.Rarity);
            hc.Add(nm);
            // The subtitle shows the exchange rate or the unit price, followed by the count
            // already held.
            var sub = new Label((swap ? Items.NameOf(d.swapId) + " " + d.swapN.ToString() + "개 ↔ 1개" : each.ToString("N0") + " 골드") + " · 보유 " + have.ToString("N0"));
            sub.AddToClassList("item-meta");
            hc.Add(sub);
            hc.style.flexGrow = 1;
            hc.style.flexShrink = 1;
            head.Add(hc);
            var opnBtn = new Button() { text = "구성품" };
            opnBtn.AddToClassList("bag-tab");
            opnBtn.style.alignSelf = Align.FlexStart;
            opnBtn.style.flexShrink = 0;
            opnBtn.style.marginLeft = 6;
            head.Add(opnBtn);
            box.Add(head);
            // The starting quantity is always 1, even when maxBuy is 0. In that case the buy
            // button is disabled by Refresh.
            int qty = Mathf.Max(1, Mathf.Min(1, maxBuy));
            var qrow = new VisualElement();
            qrow.AddToClassList("qty-row");
            var qlb = new Label("수량");
            qlb.AddToClassList("qty-label");
            qrow.Add(qlb);
            var minus = new Button() { text = "−" };
            minus.AddToClassList("qty-btn");
            qrow.Add(minus);
            var field = new TextField();
            field.AddToClassList("qty-field");
            field.value = qty.ToString();
            qrow.Add(field);
            var plus = new Button() { text = "+" };
            plus.AddToClassList("qty-btn");
            qrow.Add(plus);
            var mx = new Button() { text = "최대" };
            mx.AddToClassList("qty-btn");
            mx.AddToClassList("qty-max");
            qrow.Add(mx);
            box.Add(qrow);
            var sum = new Label();
            sum.AddToClassList("ore-dlg-line");
            box.Add(sum);
            var left = new Label();
            left.AddToClassList("opt-hint");
            box.Add(left);
            var bts = new VisualElement();
            bts.AddToClassList("confirm-btns");
            // The buy button starts with no action; BuyDialog.Buy is attached below once the
            // dialog object exists.
            var buyBtn = PopButton(swap ? "교환" : "구매", null);
            buyBtn.AddToClassList("confirm-ok");
            var cancel = PopButton("취소", ClosePop);
            cancel.AddToClassList("confirm-no");
            bts.Add(buyBtn);
            bts.Add(cancel);
            box.Add(bts);
            // BuyDialog keeps the quantity in 1..1000 (buying stops past maxBuy), shows what is
            // paid and what is left after, opens the contents and sends the purchase.
            var dlg = new BuyDialog { ui = this, id = id, qty = qty, field = field, each = each, swap = swap, d = d,
                                      buyLine = sum, left = left, haveOre = haveOre, buyBtn = buyBtn, maxBuy = maxBuy };
            // From here on every control feeds the one BuyDialog, and the local qty only seeds its
            // starting value.
            opnBtn.clicked += dlg.ShowContents;
            // Minus and plus are wired through HoldRepeat, while the max button and the text field
            // act once per event.
            HoldRepeat(minus, dlg.Less);
            HoldRepeat(plus, dlg.More);
            mx.clicked += dlg.Most;
            field.RegisterValueChangedCallback(dlg.OnField);
            buyBtn.clicked += dlg.Buy;
            // Refresh fills the cost and remaining lines and sets the button state before the
            // dialog is centered.
            dlg.Refresh();
            CenterOnRoot(box);
        }

        /// <summary>
        /// True only while the shop sheet is open on tab index 2, which is taken here as the
        /// exchange tab.
        /// </summary>
        private bool ExchangeOpen { get { return _sheetTitleText != null && _sheetTitleText.StartsWith("상점") && _shopTab == 2; } }

        // ---------- 거래소 ----------

        private void OnMk(string raw)
        {
            MkPacket p;
            // Malformed JSON or a null result is ignored, and the previous _mk stays in place.
            try { p = JsonUtility.FromJson<MkPacket>(raw); } catch { return; }
            if (p == null) { return; }
            _mk = p;
            // New data redraws the tab only when it is on screen; otherwise it waits in _mk for
            // the next DrawExchange.
            if (ExchangeOpen) { OpenExchange(); }
        }

        /// <summary>거래소 탭 본문.</summary>
        private void DrawExchange(bool first)
        {
            // 탭에 들어오면 목록을 한 번 뜬다 — 버리면 다시 받는다
            if (first || _mk == null) { if (_loggedIn) { _chat.MkView(); } }
            // Tab strip with buy, my listings and history. The ElementAt indices below rely on
            // this add order.
            var sw = new VisualElement();
            sw.AddToClassList("inv2-sec");
            sw.style.marginTop = 0;
            sw.Add(new Button(() => { _mkSellTab = false; OpenExchange(); }) { text = "구매" });
            sw.Add(new Button(() => { _mkSellTab = true; OpenExchange(); })
            { text = "내 등록" + (_mk != null && _mk.mine.Length > 0 ? " " + _mk.mine.Length : "") });
            var st = sw.ElementAt(0);
            st.AddToClassList("bag-tab");
            if (!_mkSellTab) { st.AddToClassList("bag-tab-on"); }
            var st2 = sw.ElementAt(1);
            st2.AddToClassList("bag-tab");
            st2.style.marginLeft = 4;
            if (_mkSellTab) { st2.AddToClassList("bag-tab-on"); }
            // History only sends a request to the server and leaves _mkSellTab unchanged.
            sw.Add(new Button(() => { if (_loggedIn) { _chat.MkHist(); } }) { text = "기록" });
            sw.ElementAt(2).AddToClassList("bag-tab");
            sw.ElementAt(2).style.marginLeft = 4;
            if (_mk != null)
            {
                // On the sell tab the caption shows used slots against maxListings; otherwise it
                // shows the number of listings.
                var cap = new Label(_mkSellTab ? _mk.mine.Length + " / " + _mk.maxListings : _mk.listings.Length + "건");
                cap.AddToClassList("inv2-sec-t");
                cap.style.unityTextAlign = TextAnchor.MiddleRight;
                sw.Add(cap);
            }
            _sheetBody.Add(sw);
            // The tab strip is still drawn while waiting, so the user can switch tabs before the
            // data arrives.
            if (_mk == null)
            {
                var w = new Label("거래소 목록을 받는 중…");
                w.AddToClassList("hint");
                _sheetBody.Add(w);
                return;
            }
            if (_mkSellTab) { DrawExchangeSell(); return; }
            DrawExchangeBuy();
        }

        private void DrawExchangeBuy()
        {
            var fr = new VisualElement();
            fr.AddToClassList("inv2-sec");
            fr.style.marginTop = 2;
            // Filter keys are compared with ItemDef.kind, and the empty key shows everything.
            var tabs = new[] { ("", "전체"), ("equip", "장비"), ("ore", "광석"), ("scroll", "재료") };
            foreach (var (k, lb) in tabs)
            {
                // Each lambda captures its own k from the deconstructed loop variable, so each
                // button sets its own filter.
                var b = new Button(() => { _mkFilter = k; OpenExchange(); }) { text = lb };
                b.AddToClassList("bag-tab");
                b.style.marginRight = 4;
                if (_mkFilter == k) { b.AddToClassList("bag-tab-on"); }
                fr.Add(b);
            }
            _sheetBody.Add(fr);
            int shown = 0;
            foreach (var l in _mk.listings)
            {
                var d = Items.Get(l.lot.id);
                // Listings with unknown item ids are skipped and are not counted in shown.
                if (d == null) { continue; }
                if (_mkFilter != "" && d.kind != _mkFilter) { continue; }
                shown++;
                _sheetBody.Add(ListingRow(l, d));
            }
            if (shown == 0)
            {
                // The empty message tells an empty exchange apart from a filter that matched
                // nothing.
                var none = new Label(_mk.listings.Length == 0 ? "아직 올라온 물건이 없습니다. 첫 번째로 올려 보세요." : "이 갈래에는 올라온 물건이 없습니다.");
                none.AddToClassList("hint");
                _sheetBody.Add(none);
            }
            var post = new Button(() => { _mkSellTab = true; OpenExchange(); }) { text = "+ 내 아이템 등록" };
            post.AddToClassList("enh-go");
            post.AddToClassList("shop-go");
            _sheetBody.Add(post);
        }

        private VisualElement ListingRow(Listing l, ItemDef d)
        {
            var row = new VisualElement();
            row.AddToClassList("lst-row");
            if (l.mine) { row.AddToClassList("lst-row-mine"); }
            // 판매자는 감정을 붙이지 않아 보낸다 — 그대로 보이면 미감정이 붙어 있다
            var cell = MakeCell(l.lot.id, null, 0, 28f, 0, d.Kind == ItemKind.Equip && !l.lot.graded && Items.CanAppraise(l.lot.id));
            cell.AddToClassList("lst-ib");
            // 칸은 클릭을 받지 않는다 — 행이 받아 팝업을 연다
            cell.pickingMode = PickingMode.Ignore;
            row.Add(cell);
            var col = new VisualElement();
            col.AddToClassList("mk-col");
            // The name adds +plus only when plus is above 0, and ×count only when count is above
            // 1.
            string nm = d.name + (l.lot.plus > 0 ? " +" + l.lot.plus : "") + (l.lot.count > 1 ? " ×" + l.lot.count : "");
            if (d.Kind == ItemKind.Equip && !l.lot.graded && Items.CanAppraise(l.lot.id)) { nm += "  (미감정)"; }
            var nameLb = new Label(nm);
            nameLb.AddToClassList("mk-name");
            NameColor(nameLb, d.Rarity);
            col.Add(nameLb);
            var sub = new Label((l.mine ? "내 등록" : l.sellerName) + " · " + Remain(l.until));
            sub.AddToClassList("mk-sub");
            col.Add(sub);
            row.Add(col);
            var pr = new Label(l.price.ToString("N0"));
            pr.AddToClassList("mk-price");
            row.Add(pr);
            if (l.mine)
            {
                // Cancelling is routed through Act, with OpenExchange passed alongside the
                // MkCancel request.
                var out2 = new Button(() => Act(() => _chat.MkCancel(l.id), OpenExchange)) { text = "내리기" };
                out2.AddToClassList("ore-btn");
                out2.AddToClassList("ore-btn-sell");
                row.Add(out2);
            }
            else
            {
                var buy = new Button(() => ConfirmMkBuy(l)) { text = "구매" };
                buy.AddToClassList("ore-btn");
                // The buy button is disabled while gold is below the listing price.
                buy.SetEnabled(_s.gold >= l.price);
                row.Add(buy);
            }
            // 누르면 아이템 상세 — 비교 카드까지
            var anchor = row;
            // Clicks on the row's own buttons are left to those buttons. Any other click opens the
            // detail popup and stops there, so it does not reach parent elements.
            row.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target is Button) { return; }
                e.StopPropagation();
                ShowListingPop(anchor, l);
            });
            return row;
        }

        /// <summary>남은 시간.</summary>
        private static string Remain(long until)
        {
            // until is compared with the current UTC time in Unix milliseconds. Minutes are
            // floored, and 60 or more shows whole hours only, so 5,400,000 ms shows "1시간 남음".
            // Anything under a minute still shows 1분.
            long ms = until - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (ms <= 0) { return "곧 내려감"; }
            long m = ms / 60000;
            return m >= 60 ? (m / 60) + "시간 남음" : Mathf.Max(1, (int)m) + "분 남음";
        }

        private void ShowListingPop(VisualElement anchor, Listing l)
        {
            var d = Items.Get(l.lot.id);
            if (d == null) { return; }
            // For equipment, the item in the same slot is looked up for comparison; an entry with
            // an empty itemId counts as no item.
            var e = d.Kind == ItemKind.Equip ? _s.EquippedEntry(d.Slot) : null;
            if (e != null && string.IsNullOrEmpty(e.itemId)) { e = null; }
            var bon = l.lot.bon;
            // The equipped item's rolled and added values are passed in the order Gold, Crit,
            // Farm. Both arrays stay null when nothing is equipped.
            var addNow = e == null ? null : new[] { e.Added(PickOption.Gold), e.Added(PickOption.Crit), e.Added(PickOption.Farm) };
            var pop = MakePop(l.lot.id, l.lot.plus, l.lot.opt, l.lot.graded, l.lot.roll, e == null ? null : new[] { e.Rolled(PickOption.Gold), e.Rolled(PickOption.Crit), e.Rolled(PickOption.Farm) }, addNow, null, bon);
            pop.Add(HintRow((l.mine ? "내 등록" : l.sellerName + " 님") + " · " + l.price.ToString("N0") + " 골드 · " + Remain(l.until)));
            if (l.mine) { pop.Add(PopButton("내리기", () => Act(() => _chat.MkCancel(l.id), OpenExchange))); }
            else
            {
                var buy = PopButton("구매", () => ConfirmMkBuy(l));
                buy.SetEnabled(_s.gold >= l.price);
                pop.Add(buy);
            }
            // The compare card is added only when something is equipped in that slot.
            if (e != null) { pop.Add(CompareCard(e)); }
            Place(pop, anchor);
        }
        private static string Tinted(string text, Color c)
        {
            // Wraps the text in a rich-text color tag. ToHtmlStringRGB leaves out alpha, so the
            // tint is opaque.
            return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + text + "</color>";
        }
    }
}
