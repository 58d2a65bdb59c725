/*
 * Builds the chat window's quest rows, the item cards shared in chat, and the refine sheet.
 * QuestRow shows a quest as a tile, a name and its progress, then either a claim button or a
 * reward preview; claiming passes _chat.QuestClaim to Act together with OpenQuests2. ShowCard2
 * draws a shared item with its graded options and a cheer footer, and a tap opens OpenShowPop,
 * which compares the item against what is equipped in the same slot. OpenRefineAt rebuilds the
 * whole refine sheet from the _refTab, _refSlot, _refAt and _refId fields, and its tab and strip
 * clicks update those fields and call it again. RefineGold, RefineChance and StarMul derive costs,
 * odds and multipliers from the settings tables in _s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ========== 퀘스트 ==========

        VisualElement QuestRow(QuestItem it)
        {
            // Reached means cur is at or past goal, so overshooting still counts; it decides
            // between the claim button and the progress bar.
            bool ok = it.cur >= it.goal;
            VisualElement row = new VisualElement();
            row.AddToClassList("q-row");
            if (it.claimed) row.AddToClassList("q-row-done");
            VisualElement tile = new VisualElement();
            tile.AddToClassList("q-tile");
            if (it.claimed) tile.AddToClassList("q-tile-done");
            if (it.claimed) tile.Add(new Icon(IconKind.Check, 20f) { Tint = new Color32(0x22, 0xa4, 0x5d, 0xff), pickingMode = PickingMode.Ignore });
            else tile.Add(new ItemArt(it.art, 22f));
            row.Add(tile);
            VisualElement col = new VisualElement();
            col.AddToClassList("q-col");
            Label t = new Label(it.name);
            t.AddToClassList("q-t");
            if (it.claimed) t.style.color = new Color(0.13f, 0.64f, 0.36f);
            col.Add(t);
            // Clamped so the label and the bar never pass the goal, e.g. cur 150 with goal 100
            // shows 100 / 100.
            long cur = Math.Min(it.cur, it.goal);
            if (it.claimed)
            {
                Label p = new Label("완료 · " + Items.NameOf(it.reward) + (it.rewardCount > 1 ? " ×" + it.rewardCount : "") + " 받음");
                p.AddToClassList("q-p");
                col.Add(p);
            }
            else
            {
                Label p = new Label(QuestNum(cur, it.unit) + " / " + QuestNum(it.goal, it.unit));
                p.AddToClassList("q-p");
                col.Add(p);
                if (!ok)
                {
                    VisualElement bar = new VisualElement();
                    bar.AddToClassList("q-bar");
                    VisualElement fill = new VisualElement();
                    fill.AddToClassList("q-fill");
                    // A goal of 0 gives 0% instead of dividing by zero; cur 30 with goal 120 gives
                    // 25%.
                    fill.style.width = Length.Percent(it.goal > 0 ? cur * 100f / it.goal : 0);
                    bar.Add(fill);
                    col.Add(bar);
                }
            }
            row.Add(col);
            // There are three right-side states: ready shows a claim button, in progress shows the
            // reward preview, and claimed shows nothing.
            if (ok && !it.claimed)
            {
                // The id is copied into a local so the click lambda captures this quest's id.
                string which = it.id;
                // The row is marked with QfxMark before the claim request, and OpenQuests2 is
                // handed to Act as the follow-up.
                Button cl = new Button(() => { QfxMark(row, false); Act(() => _chat.QuestClaim(which), OpenQuests2); }) { text = "받기" };
                cl.AddToClassList("q-claim");
                row.Add(cl);
            }
            else if (!it.claimed)
            {
                VisualElement rw = new VisualElement();
                rw.AddToClassList("q-rw");
                Label rl = new Label("보상");
                rl.AddToClassList("q-rw-l");
                rw.Add(rl);
                Label rv = new Label(Items.NameOf(it.reward) + (it.rewardCount > 1 ? " ×" + it.rewardCount : ""));
                rv.AddToClassList("q-rw-v");
                rv.style.color = Rarities.Color(Items.RarityOf(it.reward));
                rw.Add(rv);
                row.Add(rw);
            }
            return row;
        }

        // ========== 모두에게 보여주기 (채팅창 안에서) ==========

        VisualElement ShowCard2(ItemShow sh, bool mine)
        {
            VisualElement wrap = new VisualElement();
            wrap.AddToClassList("show-card");
            wrap.AddToClassList("show2");
            if (mine) wrap.AddToClassList("show-card-mine");
            Rarity r = Items.RarityOf(sh.id);
            Color rc = CardColor(r);
            ItemDef def = Items.Get(sh.id);
            VisualElement head = new VisualElement();
            head.AddToClassList("show2-head");
            head.style.backgroundColor = new Color(rc.r, rc.g, rc.b, 0.14f);
            VisualElement tile = new VisualElement();
            tile.AddToClassList("show2-tile");
            tile.style.backgroundColor = Rarities.Tint(r);
            // All four borders take the rarity color so the tile is outlined evenly.
            tile.style.borderTopColor = tile.style.borderBottomColor = tile.style.borderLeftColor = tile.style.borderRightColor = rc;
            ItemArt art = new ItemArt(sh.id, 30f);
            tile.Add(art);
            // The aura is added only when AuraOn approves this id and plus level.
            if (AuraOn(sh.id, sh.plus)) AddAura(tile, art, sh.plus);
            head.Add(tile);
            VisualElement col = new VisualElement();
            col.AddToClassList("show-col");
            Label nm = new Label(Items.NameOf(sh.id) + (sh.plus > 0 ? " +" + sh.plus : ""));
            nm.AddToClassList("show2-name");
            nm.style.color = rc;
            col.Add(nm);
            string kind = def != null && def.Kind == ItemKind.Equip ? SlotName(def.Slot) : def != null ? KindName(def.Kind) : "";
            // The appraisal status is appended only for equipment that Items.CanAppraise accepts.
            Label sub = new Label(Rarities.Name(r) + (kind.Length > 0 ? " · " + kind : "") +
                (def != null && def.Kind == ItemKind.Equip && Items.CanAppraise(sh.id) ? (sh.graded ? " · 감정 완료" : " · 미감정") : ""));
            sub.AddToClassList("show2-sub");
            col.Add(sub);
            head.Add(col);
            wrap.Add(head);
            // 감정 결과 옵션
            if (sh.graded && sh.roll != null && def != null && def.Kind == ItemKind.Equip)
            {
                VisualElement opts = new VisualElement();
                opts.AddToClassList("show2-opts");
                // The index i is also cast to PickOption below, so the order of these names must
                // follow that enum's first three values.
                string[] onm = { "골드 획득량", "크리티컬", "파밍" };
                for (int i = 0; i < 3 && i < sh.roll.Length; i++)
                {
                    float pos0 = sh.roll[i];
                    // A missing or short opt or bon array counts as 0. For example, roll 2 plus
                    // opt 1 with no bon shows +3.
                    float add0 = sh.opt != null && i < sh.opt.Length ? sh.opt[i] : 0f;
                    float bon0 = sh.bon != null && i < sh.bon.Length ? sh.bon[i] : 0f;
                    float tot = pos0 + add0 + bon0;
                    if (tot <= 0f) continue;
                    VisualElement line = new VisualElement();
                    line.AddToClassList("show2-line");
                    Label k = new Label(onm[i]);
                    k.AddToClassList("show-k");
                    line.Add(k);
                    VisualElement rt = new VisualElement();
                    rt.AddToClassList("show2-vals");
                    // Option 0 is shown without a unit suffix, and the other options get "%".
                    Label v = new Label("+" + PickOptions.Text((PickOption)i, tot, i == 0 ? "" : "%"));
                    v.AddToClassList("show-v");
                    rt.Add(v);
                    // The meter appears only when RollPos reports a position for the base roll
                    // alone, not for the total.
                    if (RollPos(sh.id, (PickOption)i, sh.roll[i], out float pos))
                        rt.Add(Meter(pos, false));
                    line.Add(rt);
                    opts.Add(line);
                }
                if (opts.childCount > 0) wrap.Add(opts);
            }
            // 응원
            if (!string.IsNullOrEmpty(sh.cheer))
            {
                VisualElement ft = new VisualElement();
                ft.AddToClassList("show2-ft");
                VisualElement sp = new VisualElement();
                sp.style.flexGrow = 1;
                // The growing spacer pushes the cheer to the right end of the footer.
                ft.Add(sp);
                // A Shout is built from the show's cheer fields so the chat's own cheer control
                // can be reused.
                AddCheer(ft, new Shout { id = sh.cheer, n = sh.n, mine = sh.mine }, false);
                Icon ti = ft.Q<Icon>();
                // Only the first Icon in the footer is recolored, and only on cards that are not
                // the viewer's own.
                if (ti != null && !sh.mine) ti.Tint = new Color32(0x33, 0x41, 0x4d, 0xff);
                wrap.Add(ft);
            }
            // 탭 → 낀 장비와 비교
            wrap.RegisterCallback<ClickEvent>(_ =>
            {
                _.StopPropagation();
                // Propagation stops so parent handlers don't react, and clicks landing on a button
                // such as the cheer don't open the popup.
                if (_.target is Button) return;
                OpenShowPop(sh, true);
            });
            return wrap;
        }

        void OpenShowPop(ItemShow sh, bool compare)
        {
            // Both arrays stay null when compare is off or nothing is equipped in that slot, and
            // MakePop then gets no comparison.
            float[] cmp = null;
            float[] cmpA = null;
            if (compare)
            {
                ItemDef def = Items.Get(sh.id);
                EquipSlotEntry e = def != null ? _s.EquippedEntry(def.Slot) : null;
                // 같은 부위에 낀 장비가 있을 때만 비교합니다
                if (e != null && !string.IsNullOrEmpty(e.itemId))
                {
                    // Built in Gold, Crit, Farm order to line up with the option indices the card
                    // uses.
                    cmp = new[] { e.Rolled(PickOption.Gold), e.Rolled(PickOption.Crit), e.Rolled(PickOption.Farm) };
                    cmpA = new[] { e.Added(PickOption.Gold), e.Added(PickOption.Crit), e.Added(PickOption.Farm) };
                }
            }
            VisualElement p = MakePop(sh.id, sh.plus, sh.opt, sh.graded, sh.roll, cmp, cmpA, null, sh.bon, null);
            p.AddToClassList("confirm");
            p.style.width = 340;
            Button x = PopButton("닫기", ClosePop);
            x.AddToClassList("confirm-no");
            p.Add(x);
            // Buttons are arranged into a row before the popup is centered on the root.
            RowifyButtons(p);
            CenterOnRoot(p);
        }

        // ========== 재련 ==========
        // 감정한 신화 · 아티팩트 · 태초 장비만.

        static string KindName(ItemKind k)
        {
            switch (k)
            {
                case ItemKind.Ticket: return "이용권";
                case ItemKind.Scroll: return "스크롤";
                case ItemKind.Chest: return "상자";
                case ItemKind.Ore: return "광석";
            }
            return "아이템";
        }

        /// <summary>
        /// The value is rounded to two decimals before formatting with the unit configured for that
        /// option.
        /// </summary>
        string RfText(PickOption o, float v) { return PickOptions.Text(o, Mathf.Round(v * 100f) / 100f, _s.Opt(o).unit); }

        /// <summary>
        /// The star count is clamped to 0..max(1, refineMax). With refineMul 0.1, star 3 gives 1.3,
        /// and star 12 with refineMax 10 gives 2.0.
        /// </summary>
        float StarMul(int star) { return 1f + Mathf.Clamp(star, 0, Mathf.Max(1, _s.refineMax)) * _s.refineMul; }

        /// <summary>
        /// Only equipment of rarity 신화, 아티팩트 or 태초 qualifies; the graded check is done by the
        /// callers.
        /// </summary>
        static bool Refinable(string id)
        {
            ItemDef d = Items.Get(id);
            if (d == null || d.Kind != ItemKind.Equip) return false;
            Rarity r = Items.RarityOf(id);
            return r == Rarity.신화 || r == Rarity.아티팩트 || r == Rarity.태초;
        }

        long RefineGold(string id, int star)
        {
            // A missing table or an out-of-range star costs 0.
            if (_s.refineGold == null || star < 0 || star >= _s.refineGold.Length) return 0;
            int ri = (int)Items.RarityOf(id);
            // The per-rarity multiplier is indexed by the rarity's enum value, and a missing or
            // non-positive entry falls back to 1. For example, a base of 1000 with multiplier 1.5
            // costs 1500.
            float m = _s.refineGoldMul != null && ri < _s.refineGoldMul.Length && _s.refineGoldMul[ri] > 0 ? _s.refineGoldMul[ri] : 1f;
            return (long)Mathf.Round(_s.refineGold[star] * m);
        }
        float RefineChance(int star, int sf)
        {
            // A missing table or a star past its end gives a 0 chance.
            if (_s.refineChance == null || star >= _s.refineChance.Length) return 0f;
            // Each unit of sf adds refinePity, capped at 1; for example, 0.3 + 2 × 0.05 = 0.4.
            return Mathf.Min(1f, _s.refineChance[star] + sf * _s.refinePity);
        }

        // tab 0 = 낀 장비(슬롯)  1 = 가방
        List<RefTarget> RefTargets(int tab)
        {
            List<RefTarget> list = new List<RefTarget>();
            if (tab == 0)
            {
                // Equipped targets follow this fixed slot order. Empty, ungraded and non-refinable
                // slots are skipped.
                EquipSlot[] slots = { EquipSlot.Pickaxe, EquipSlot.Glove, EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Necklace, EquipSlot.Boots };
                for (int s = 0; s < slots.Length; s++)
                {
                    EquipSlotEntry e = _s.EquippedEntry(slots[s]);
                    if (e == null || string.IsNullOrEmpty(e.itemId)) continue;
                    if (!e.graded || !Refinable(e.itemId)) continue;
                    list.Add(new RefTarget { slot = (int)slots[s], at = -1, id = e.itemId, plus = e.plus, star = e.star, sf = e.sf, roll = e.roll });
                }
            }
            else
            {
                for (int i = 0; i < _s.bag.Count; i++)
                {
                    ItemStack it = _s.bag[i];
                    if (it == null || !it.graded || !Refinable(it.id)) continue;
                    list.Add(new RefTarget { slot = -1, at = i, id = it.id, plus = it.plus, star = it.star, sf = it.sf, roll = it.roll });
                }
                // 별이 높은 것 → 높은 등급 순
                list.Sort((a, b) => b.star == a.star ? Items.RarityOf(b.id).CompareTo(Items.RarityOf(a.id)) : b.star.CompareTo(a.star));
            }
            return list;
        }

        /// <summary>
        /// Slot -2 and at -1 match neither branch, so the sheet reopens on the selection already
        /// stored.
        /// </summary>
        void OpenRefine() { OpenRefineAt(-2, -1); }

        // slot = 낀 장비 슬롯 번호, at = 가방 칸
        void OpenRefineAt(int slot, int at)
        {
            // A valid slot or bag index selects that target and switches tab; otherwise the stored
            // selection is kept.
            if (slot >= 0) { _refTab = 0; _refSlot = slot; _refAt = -1; _refId = _s.EquippedEntry((EquipSlot)slot)?.itemId; }
            else if (at >= 0 && at < _s.bag.Count) { _refTab = 1; _refAt = at; _refSlot = -1; _refId = _s.bag[at].id; }
            OpenSheet("재련", null);
            // Reopening goes through the stored state, so it shows whatever is selected at that
            // time.
            _reopen = () => OpenRefineAt(-2, -1);
            _sheet.style.height = Length.Percent(78);
            _sheetBody.style.flexGrow = 1;
            if (!_s.loaded) { _sheetBody.Add(HintRow("들어와야 볼 수 있습니다.")); return; }

            // 출처 탭
            VisualElement tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            string[] tb = { "장착", "가방" };
            for (int i = 0; i < 2; i++)
            {
                int t = i;
                // Switching tabs clears the selection and rebuilds, while a tap on the active tab
                // does nothing.
                Button b = new Button(() => { if (_refTab == t) return; _refTab = t; _refSlot = -1; _refAt = -1; _refId = null; OpenRefineAt(-2, -1); }) { text = tb[i] };
                b.AddToClassList("bag-tab");
                if (_refTab == t) b.AddToClassList("bag-tab-on");
                tabs.Add(b);
            }
            _sheetTool.Add(tabs);

            List<RefTarget> list = RefTargets(_refTab);
            // 현재 대상 찾기
            int cur = -1;
            for (int i = 0; i < list.Count; i++)
            {
                RefTarget rf = list[i];
                // Equipped targets match by slot; bag targets need both index and id, so a
                // different item now at that index doesn't match.
                bool same = _refTab == 0 ? rf.slot == _refSlot : rf.at == _refAt && rf.id == _refId;
                if (same) { cur = i; break; }
            }
            // If the bag index moved, the first target with the same id is taken instead.
            if (cur < 0 && _refTab == 1 && _refId != null)
                for (int i = 0; i < list.Count; i++) if (list[i].id == _refId) { cur = i; break; }
            // With no match, the first candidate is selected.
            if (cur < 0 && list.Count > 0) cur = 0;

            if (list.Count == 0)
            {
                _sheetBody.Add(HintRow(_refTab == 0 ? "낀 장비 중 재련할 수 있는 것이 없어요.\n신화 · 아티팩트 · 태초 장비(감정한 것)에 별을 새깁니다." : "가방에 재련할 수 있는 장비가 없어요.\n신화 · 아티팩트 · 태초 장비(감정한 것)만 됩니다."));
                return;
            }
            RefTarget cr = list[cur];
            // The chosen target is written back so the stored state matches what is shown.
            _refSlot = cr.slot; _refAt = cr.at; _refId = cr.id;

            BuildRefineStage(cr);

            // 하단 스트립: 후보 목록
            VisualElement strip = new VisualElement();
            strip.AddToClassList("rf-strip");
            for (int i = 0; i < list.Count; i++)
            {
                RefTarget rf = list[i];
                VisualElement it = new VisualElement();
                it.AddToClassList("rf-sitem");
                if (i == cur) it.AddToClassList("rf-sitem-on");
                VisualElement cell = MakeCell(rf.id, null, 0, 28f, rf.plus, false, rf.star);
                cell.AddToClassList("bag-cell");
                it.Add(cell);
                it.RegisterCallback<ClickEvent>(_ =>
                {
                    _.StopPropagation();
                    // Selection changes are ignored while a refine is in progress.
                    if (_refBusy) return;
                    // The clicked target is stored and the sheet is rebuilt around it.
                    _refSlot = rf.slot; _refAt = rf.at; _refId = rf.id;
                    OpenRefineAt(-2, -1);
                });
                _tip.Attach(it, Items.NameOf(rf.id) + (rf.plus > 0 ? " +" + rf.plus : "") + " · ★" + rf.star, null);
                strip.Add(it);
            }
            _sheetBody.Add(strip);

            BuildRefineNeed(cr);
        }
    }
}
