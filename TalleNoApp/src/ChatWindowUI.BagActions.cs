/*
 * Builds the popups, quick tap actions and confirmation dialogs for bag stacks and equipped slots
 * in the chat window's inventory view. A tapped bag stack goes through QuickBag or ShowBagPop,
 * which choose buttons by item kind and id. Each button wraps a request on _chat inside Act, with
 * a follow-up view (OpenBag, OpenPetSheet or OpenForge), sometimes behind a visual effect that
 * runs first. Bag actions identify their target by bag index with slot -1; equipped actions use
 * index -1 with the slot number. Every confirm dialog closes the current popup before building its
 * own centered one.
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
        /// Starts a repeating job, about every 33 ms, that pulses the colour and alpha of art.Aura
        /// for as long as the cell stays attached to a panel.
        /// </summary>
        void AddAura(VisualElement cell, ItemArt art, int plus)
        {
            // A per-item phase offset from 0 to 0.99 seconds keeps neighbouring auras out of step;
            // for example, a hash of -1234 gives 34, so the offset is 0.34. A null id is hashed as
            // an empty string.
            float ph = Mathf.Abs((art.ItemId ?? "").GetHashCode()) % 100 * 0.01f;
            // The variable is declared before it is assigned so the callback can reach its own
            // scheduled item and pause it.
            IVisualElementScheduledItem job = null;
            job = cell.schedule.Execute(() =>
            {
                // When the cell has been removed from its panel, the job pauses itself, so
                // detached cells stop updating.
                if (cell.panel == null)
                {
                    job.Pause();
                    return;
                }
                float t = Time.realtimeSinceStartup + ph;
                // The tier is looked up again on every tick from the current art.ItemId and the
                // plus value captured when the aura was added.
                int tier = AuraTier(art.ItemId, plus);
                Color c = AuraColor(tier, t);
                // osc swings between 0 and 1 with a period of 2π/3.2, about 1.96 s.
                float osc = 0.5f + 0.5f * Mathf.Sin(t * 3.2f);
                // Tier 0 pulses alpha between 0.25 and 0.65; higher tiers pulse between 0.45 and
                // 1.0. For example, with tier 0 and osc 0.5, alpha is 0.45.
                float lo = tier == 0 ? 0.25f : 0.45f;
                float hi = tier == 0 ? 0.65f : 1.0f;
                c.a = lo + (hi - lo) * osc;
                art.Aura = c;
            }).Every(33);
        }

        /// <summary>
        /// Builds the detail popup for one bag stack. It adds action buttons by item kind and id,
        /// and adds a comparison card when the same slot is already filled.
        /// </summary>
        void ShowBagPop(VisualElement anchor, int at)
        {
            // An out-of-range index returns without showing anything.
            if (at < 0 || at >= _s.bag.Count) return;
            ItemStack st = _s.bag[at];
            string id = st.id;
            ItemDef d = Items.Get(id);
            // Only equipment is compared, against whatever fills the same slot. An entry with an
            // empty itemId counts as nothing equipped.
            EquipSlotEntry equipped = d != null && d.Kind == ItemKind.Equip ? _s.EquippedEntry(d.Slot) : null;
            if (equipped != null && string.IsNullOrEmpty(equipped.itemId)) equipped = null;
            // Both arrays are ordered Gold, Crit, Farm: rolled values, then added values. They
            // stay null when there is nothing to compare against.
            float[] eq = equipped == null ? null : new float[] { equipped.Rolled(PickOption.Gold), equipped.Rolled(PickOption.Crit), equipped.Rolled(PickOption.Farm) };
            float[] eb = equipped == null ? null : new float[] { equipped.Added(PickOption.Gold), equipped.Added(PickOption.Crit), equipped.Added(PickOption.Farm) };
            VisualElement pop = MakePop(id, st.plus, st.opt, st.graded, st.roll, eq, eb, null, st.bon, st.cnt, st.spent, st.star);
            // The branches are tested in order and the first match wins. The gold chest sends its
            // request as the continuation of GoldChestFx, and this branch does not call ClosePop
            // itself.
            if (d != null && d.Kind == ItemKind.Chest && id == "chest_gold")
            {
                pop.Add(PopButton("열기", () => GoldChestFx(() => Act(() => _chat.OpenChest(1, id), OpenBag))));
                pop.Add(PopButton("구성품", () => ChestContentsPop(id)));
            }
            else if (d != null && d.Kind == ItemKind.Chest && (id == "chest_pick" || id == "chest_special"))
            {
                // The pick and special chests close the popup and send the request with no reel
                // animation.
                pop.Add(PopButton("열기", () => { ClosePop(); Act(() => _chat.OpenChest(1, id), OpenBag); }));
                pop.Add(PopButton("구성품", () => ChestContentsPop(id)));
            }
            else if (d != null && d.Kind == ItemKind.Chest)
            {
                // All other chests start the reel animation before the request is sent.
                pop.Add(PopButton("열기", () =>
                {
                    ClosePop();
                    ChestReelStart(id);
                    Act(() => _chat.OpenChest(1, id), OpenBag);
                }));
                pop.Add(PopButton("구성품", () => ChestContentsPop(id)));
                // "Open all" appears only for stacks larger than one. The count is captured now,
                // so the request uses the number shown on the button.
                if (st.count > 1)
                {
                    int all = st.count;
                    pop.Add(PopButton("전부 열기 (" + all + ")", () =>
                    {
                        ClosePop();
                        ChestReelStart(id);
                        Act(() => _chat.OpenChest(all, id), OpenBag);
                    }));
                }
            }
            else if (d != null && d.Kind == ItemKind.Egg)
            {
                pop.Add(PopButton("부화", () =>
                {
                    ClosePop();
                    HatchFx(() => Act(() => _chat.Hatch(id), OpenPetSheet), id);
                }));
                pop.Add(PopButton("펫 보기", OpenPetSheet));
            }
            else if (d != null && d.Kind == ItemKind.Equip)
            {
                // Appraisable equipment that is not yet graded offers appraisal instead of
                // equipping. Pickaxes label the equip button as a replacement.
                if (!st.graded && Items.CanAppraise(id))
                {
                    pop.Add(PopButton("감정", () => AppraiseFx(id, 1, () => Act(() => _chat.Appraise(at), OpenBag), false, -1, -1)));
                }
                else
                {
                    bool pick = d.Slot == EquipSlot.Pickaxe;
                    pop.Add(PopButton(pick ? "교체" : "장착", () => Act(() => _chat.Equip(at), OpenBag)));
                }
                // A slot of -1 marks these ticket actions as aimed at the bag index.
                TicketButtons(pop, id, st.plus, st.opt, st.cnt, at, -1);
                if (st.graded && Refinable(id))
                {
                    // OpenRefineAt takes the slot first and the bag index second, so bag items
                    // pass -1 for the slot.
                    int refAt = at;
                    pop.Add(PopButton("재련 ★" + st.star, () =>
                    {
                        ClosePop();
                        OpenRefineAt(-1, refAt);
                    }));
                }
                // Ascension is offered only for 신화 items, and only while the state reports a
                // positive ascendNeed. It routes to forge tab 3.
                if (Items.RarityOf(id) == Rarity.신화 && _s.ascendNeed > 0)
                    pop.Add(PopButton("승급 — 조합 메뉴", () => OpenForgeAt(3)));
                // Bragging is offered only once the item's values are settled: it is graded, or it
                // cannot be appraised at all.
                if (st.graded || !Items.CanAppraise(id))
                {
                    int posAt = at; int posPlus = st.plus;
                    pop.Add(PopButton("자랑", () =>
                    {
                        ClosePop();
                        CloseSheet();
                        // The talk view is switched on if needed, then the item is attached by bag
                        // index with slot -1.
                        if (!_showTalk) SetView(true);
                        SetAttach(id, posPlus, posAt, -1);
                    }));
                }
                // The current lock state is captured, and the request sends its inverse, so the
                // button toggles the lock.
                int lockAt = at; bool wasLocked = st.@lock;
                var lockBtn = PopButton(wasLocked ? "해제" : "잠금", () => Act(() => _chat.Lock(lockAt, !wasLocked), OpenBag));
                lockBtn.AddToClassList("item-btn-lock");
                pop.Add(lockBtn);
            }
            else if (id == "tk_dungeon")
            {
                // tk_dungeon is matched by id ahead of the generic Ticket branch, so it gets its
                // own hint and dungeon/market buttons.
                pop.Add(HintRow("오늘 던전 횟수를 다 썼을 때 한 장으로 한 번 더 들어갑니다."));
                pop.Add(PopButton("던전", () => { CloseSheet(); OpenDungeons(); }));
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }
            else if (id == "prism")
            {
                // The requirement is floored at 1. For example, with prismNeed 5 and 3 held, the
                // button reads "조합 메뉴 (3/5)"; with 5 or more it offers synthesis.
                int prNeed = Mathf.Max(1, _s.prismNeed);
                int prHave = st.count;
                pop.Add(HintRow(prNeed + "개를 모아 합성하면 아티팩트 장비 하나 (부위 무작위 · 미감정).\n잊힌 55% · 고대 35% · 완전한 10%"));
                pop.Add(PopButton(prHave >= prNeed ? "합성 — 조합 메뉴" : "조합 메뉴 (" + prHave + "/" + prNeed + ")", () => OpenForgeAt(3)));
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }
            else if (d != null && d.Kind == ItemKind.Ticket)
            {
                // The hint is chosen by ticket id. Any ticket other than reroll or pick falls
                // through to the enhance-reset text.
                pop.Add(HintRow(id == "tk_reroll"
                    ? "장비를 눌러 [옵션 재설정] — 기본 옵션을 다시 굴립니다.\n폭이 조금 위로 밀려 기댓값이 그 장비보다 높습니다."
                    : id == "tk_pick"
                        ? "곡괭이를 눌러 [선택 초기화] — 고른 옵션의 강화만 되돌리고, 그 옵션에 들어간 횟수만큼 +N 이 내려갑니다. 보너스·감정값은 남습니다."
                        : "곡괭이를 눌러 [강화 초기화] — +N · 강화 옵션 · 10강 보너스가 0 으로 돌아갑니다. 감정값은 남습니다."));
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }
            else if (d != null && d.Kind == ItemKind.Material && st.count >= _s.fuseCount)
            {
                // packs is the whole number of fuse groups, for example 23 / 5 = 4. A fuseCount of
                // 0 lets the branch match any material stack, and packs then shows 0.
                int packs = _s.fuseCount > 0 ? st.count / _s.fuseCount : 0;
                pop.Add(PopButton("조합 (" + packs + "묶음) — 조합 메뉴", () => OpenForgeAt(2)));
            }
            else if (d != null && d.price > 0)
            {
                // Any remaining item with a positive price only gets a market shortcut.
                pop.Add(PopButton("거래소", () => { CloseSheet(); OpenMarket(); }));
            }
            // The comparison card is appended after all buttons, then the popup is positioned
            // against the anchor.
            if (equipped != null) pop.Add(CompareCard(equipped));
            Place(pop, anchor, null);
        }

        /// <summary>
        /// Performs the most likely action on a tap without a popup. Equipment is appraised or
        /// equipped, and chests are opened one at a time. Every other kind falls back to
        /// ShowBagPop.
        /// </summary>
        void QuickBag(int at, VisualElement anchor)
        {
            if (at < 0 || at >= _s.bag.Count || _s.bag[at] == null) return;
            ItemStack st = _s.bag[at];
            ItemDef d = Items.Get(st.id);
            if (d == null) return;
            ClosePop();
            if (d.Kind == ItemKind.Equip)
            {
                // This uses the same appraise-or-equip decision as the popup.
                if (!st.graded && Items.CanAppraise(st.id))
                    AppraiseFx(st.id, 1, () => Act(() => _chat.Appraise(at), OpenBag), false, -1, -1);
                else
                    Act(() => _chat.Equip(at), OpenBag);
                return;
            }
            if (d.Kind == ItemKind.Chest)
            {
                // The chest handling mirrors ShowBagPop's three chest cases, without the open-all
                // option.
                if (st.id == "chest_gold")
                    GoldChestFx(() => Act(() => _chat.OpenChest(1, st.id), OpenBag));
                else if (st.id == "chest_pick" || st.id == "chest_special")
                    Act(() => _chat.OpenChest(1, st.id), OpenBag);
                else
                {
                    ChestReelStart(st.id);
                    Act(() => _chat.OpenChest(1, st.id), OpenBag);
                }
                return;
            }
            ShowBagPop(anchor, at);
        }

        /// <summary>
        /// Unequips the slot directly; an empty slot does nothing.
        /// </summary>
        void QuickSlot(EquipSlot slot)
        {
            if (string.IsNullOrEmpty(_s.GetEquipped(slot))) return;
            ClosePop();
            Act(() => _chat.Unequip((int)slot), OpenBag);
        }

        /// <summary>
        /// Shows the popup for an equipped slot, or a hint popup when the slot is empty.
        /// </summary>
        void ShowEquippedPop(VisualElement anchor, EquipSlot slot)
        {
            string id = _s.GetEquipped(slot);
            // For an empty slot, Josa.Eul supplies the object particle that matches the slot name
            // in the hint sentence.
            if (string.IsNullOrEmpty(id))
            {
                string sn = SlotName(slot);
                VisualElement pop = NewPop();
                var lab = new Label(sn + " 칸이 비었습니다");
                lab.AddToClassList("item-name");
                pop.Add(lab);
                var gap = new Label("가방에서 " + sn + Josa.Eul(sn) + " 눌러 장착하세요.");
                gap.AddToClassList("item-meta");
                pop.Add(gap);
                Place(pop, anchor, null);
                return;
            }
            EquipSlotEntry entry = _s.EquippedEntry(slot);
            // Without an entry, the popup shows the id with plus 0, graded true and no option
            // data. No comparison arrays are passed because this is the equipped item itself.
            VisualElement p = entry == null
                ? MakePop(id, 0, null, true, null, null, null, null, null, null, 0L, 0)
                : MakePop(id, entry.plus, entry.opt, entry.graded, entry.roll, null, null, null, entry.bon, entry.cnt, entry.spent, entry.star);
            p.Add(PopButton("해제", () => Act(() => _chat.Unequip((int)slot), OpenBag)));
            // Slot-based actions pass -1 as the bag index and fall back to 0 or null when there is
            // no entry.
            TicketButtons(p, id, entry == null ? 0 : entry.plus, entry == null ? null : entry.opt, entry == null ? null : entry.cnt, -1, (int)slot);
            if (entry != null && entry.graded && Refinable(id))
            {
                int refSlot = (int)slot;
                p.Add(PopButton("재련 ★" + entry.star, () =>
                {
                    ClosePop();
                    OpenRefineAt(refSlot, -1);
                }));
            }
            // Bragging is always offered for an equipped item, unlike the bag popup, which
            // requires graded or non-appraisable items.
            int posSlot = (int)slot; int posPlus = entry == null ? 0 : entry.plus;
            p.Add(PopButton("자랑", () =>
            {
                ClosePop();
                CloseSheet();
                if (!_showTalk) SetView(true);
                SetAttach(id, posPlus, -1, posSlot);
            }));
            Place(p, anchor, null);
        }

        /// <summary>
        /// Adds one button per ticket type the player holds, with the held count in its label.
        /// Reroll requires an appraisable item, and both reset tickets require plus above 0.
        /// </summary>
        void TicketButtons(VisualElement pop, string id, int plus, float[] opt, int[] cnt, int at, int slot)
        {
            ItemDef d = Items.Get(id);
            if (d == null || d.Kind != ItemKind.Equip) return;
            int n = _s.CountItem("tk_reroll");
            if (n > 0 && Items.CanAppraise(id))
                pop.Add(PopButton("재설정 " + n, () => ConfirmReroll(id, at, slot)));
            int n2 = _s.CountItem("tk_reset");
            if (n2 > 0 && plus > 0)
                pop.Add(PopButton("강화 초기화 " + n2, () => ConfirmReset(id, plus, at, slot)));
            int n3 = _s.CountItem("tk_pick");
            if (n3 > 0 && plus > 0)
                pop.Add(PopButton("선택 초기화 " + n3, () => ConfirmPickReset(id, plus, opt, cnt, at, slot)));
        }

        /// <summary>
        /// Lists one clickable row per option that has a value or an enhancement count. Clicking a
        /// row sends the reset for that option.
        /// </summary>
        void ConfirmPickReset(string id, int plus, float[] opt, int[] cnt, int at, int slot)
        {
            ClosePop();
            VisualElement pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312f;
            var name = new Label("선택 초기화 — " + Items.NameOf(id) + " +" + plus);
            name.AddToClassList("item-name");
            NameColor(name, Items.RarityOf(id));
            pop.Add(name);
            pop.Add(HintRow("선택 초기화권 1장을 쓰고 고른 옵션의 강화만 되돌립니다.\n그 옵션에 들어간 횟수만큼 +N 이 내려갑니다. 보너스·감정값은 남습니다."));
            bool any = false;
            foreach (PickOption o in PickOptions.All)
            {
                // Null or short arrays are tolerated, and a missing entry counts as 0.
                float v = opt != null && (int)o < opt.Length ? opt[(int)o] : 0f;
                int takes = cnt != null && (int)o < cnt.Length ? cnt[(int)o] : 0;
                // Options with nothing to undo get no row.
                if (v <= 0f && takes <= 0) continue;
                any = true;
                OptionInfo info = _s.Opt(o);
                var row = new VisualElement();
                row.AddToClassList("confirm-row");
                row.AddToClassList("confirm-row-link");
                var what = new Label(info.name + " +" + PickOptions.Text(o, v, info.unit) + " (" + takes + "번)");
                what.AddToClassList("confirm-name");
                row.Add(what);
                // The preview subtracts the option's take count and floors at 0. For example, +7
                // with 3 takes shows +4, and +2 with 5 takes shows +0.
                var to = new Label("+" + plus + " → +" + Mathf.Max(0, plus - takes));
                to.AddToClassList("confirm-price");
                to.style.color = BonusColor;
                row.Add(to);
                PickOption pick = o;
                // StopPropagation keeps the row's click from bubbling to the elements above it.
                // The option is sent as its integer index.
                row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); ClosePop(); Act(() => _chat.ResetOption(at, slot, (int)pick), OpenBag); });
                pop.Add(row);
            }
            // With no eligible option, only the hint and the cancel button remain.
            if (!any) pop.Add(HintRow("되돌릴 강화가 없습니다."));
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            var cancel = PopButton("취소", ClosePop);
            cancel.AddToClassList("confirm-no");
            btns.Add(cancel);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Previews each option's current roll range next to the range after the reroll shift, then
        /// confirms the reroll.
        /// </summary>
        void ConfirmReroll(string id, int at, int slot)
        {
            ClosePop();
            VisualElement pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312f;
            var name = new Label("옵션 재설정 — " + Items.NameOf(id));
            name.AddToClassList("item-name");
            NameColor(name, Items.RarityOf(id));
            pop.Add(name);
            pop.Add(HintRow("옵션 재설정권 1장을 쓰고 기본 옵션을 다시 굴립니다. 지금 값은 사라집니다."));
            foreach (PickOption o in PickOptions.All)
            {
                float min, max; Items.Range(id, o, out min, out max);
                // Options with an empty range (max not above min) cannot roll and are skipped.
                if (max <= min) continue;
                // A missing shift counts as 0, so both ranges then read the same. For example, min
                // 2, max 6 and shift 1 show "2~6 → 3~7".
                float bonus = _s.rerollShift != null && (int)o < _s.rerollShift.Length ? _s.rerollShift[(int)o] : 0f;
                OptionInfo info = _s.Opt(o);
                var row = new VisualElement();
                row.AddToClassList("confirm-row");
                var what = new Label(ShortOpt(o));
                what.AddToClassList("confirm-name");
                row.Add(what);
                var to = new Label(PickOptions.Text(o, min, info.unit) + "~" + PickOptions.Text(o, max, info.unit) + "  →  " +
                    PickOptions.Text(o, min + bonus, info.unit) + "~" + PickOptions.Text(o, max + bonus, info.unit));
                to.AddToClassList("confirm-price");
                to.style.color = BonusColor;
                row.Add(to);
                pop.Add(row);
            }
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            // Confirming plays AppraiseFx in its reroll mode with the target index and slot, and
            // sends the request inside that effect.
            var ok = PopButton("재설정", () => { ClosePop(); AppraiseFx(id, 1, () => Act(() => _chat.Reroll(at, slot), OpenBag), true, at, slot); });
            ok.AddToClassList("confirm-ok");
            btns.Add(ok);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Gathers the chosen stack plus other unlocked 신화 equipment in the bag, stopping once
        /// ascendNeed is reached. Equipped items are not in the bag, so they are not counted.
        /// </summary>
        void ConfirmAscend(int at)
        {
            ClosePop();
            if (at < 0 || at >= _s.bag.Count) return;
            var list = new List<int> { at };
            for (int i = 0; i < _s.bag.Count && list.Count < _s.ascendNeed; i++)
            {
                if (i == at) continue;
                ItemStack o = _s.bag[i];
                ItemDef od = Items.Get(o.id);
                if (od != null && od.Kind == ItemKind.Equip && Items.RarityOf(o.id) == Rarity.신화 && !o.@lock) list.Add(i);
            }
            // For example, with a need of 3, the chosen item plus one unlocked match gives 2, so
            // the message is shown and nothing is sent.
            if (list.Count < _s.ascendNeed)
            {
                OnlyMe("잠그지 않은 신화 장비가 " + _s.ascendNeed + "개 필요합니다. (지금 " + list.Count + "개 · 낀 것은 세지 않습니다)");
                return;
            }
            // Only the index at goes to _chat.Ascend. The gathered stacks are used only to build
            // the id list passed to AscendFx.
            var ids = new string[list.Count];
            for (int i = 0; i < list.Count; i++) ids[i] = _s.bag[list[i]].id;
            AscendFx(ids, false, () => Act(() => _chat.Ascend(at), OpenForge), false);
        }

        /// <summary>
        /// Works like ConfirmAscend but gathers unlocked 아티팩트 equipment against taechoNeed and also
        /// requires ore_moon.
        /// </summary>
        void ConfirmTaecho(int at)
        {
            ClosePop();
            if (at < 0 || at >= _s.bag.Count) return;
            var list = new List<int> { at };
            for (int i = 0; i < _s.bag.Count && list.Count < _s.taechoNeed; i++)
            {
                if (i == at) continue;
                ItemStack o = _s.bag[i];
                ItemDef od = Items.Get(o.id);
                if (od != null && od.Kind == ItemKind.Equip && Items.RarityOf(o.id) == Rarity.아티팩트 && !o.@lock) list.Add(i);
            }
            if (list.Count < _s.taechoNeed)
            {
                OnlyMe("잠그지 않은 아티팩트 장비가 " + _s.taechoNeed + "개 필요합니다. (지금 " + list.Count + "개 · 낀 것은 세지 않습니다)");
                return;
            }
            // The ore check runs after the equipment check, so a shortage of equipment is reported
            // first.
            if (BagCount("ore_moon") < _s.taechoOre)
            {
                OnlyMe("월장석 " + _s.taechoOre + "개가 필요합니다. (지금 " + BagCount("ore_moon") + "개)");
                return;
            }
            var ids = new string[list.Count];
            for (int i = 0; i < list.Count; i++) ids[i] = _s.bag[list[i]].id;
            TaechoFx(ids, () => Act(() => _chat.Taecho(at), OpenForge));
        }

        /// <summary>
        /// Confirms an enhance reset from +plus to +0 before sending it.
        /// </summary>
        void ConfirmReset(string id, int plus, int at, int slot)
        {
            ClosePop();
            VisualElement pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312f;
            var name = new Label("강화 초기화 — " + Items.NameOf(id) + " +" + plus);
            name.AddToClassList("item-name");
            NameColor(name, Items.RarityOf(id));
            pop.Add(name);
            pop.Add(HintRow("강화 초기화권 1장을 쓰고 +" + plus + " 을 +0 으로 되돌립니다.\n" +
                "강화 옵션과 10강 보너스가 모두 사라집니다. 감정값은 남습니다."));
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            // Confirming closes the dialog, then sends ResetEnhance with the index/slot pair
            // chosen by the caller.
            var ok = PopButton("초기화", () => { ClosePop(); Act(() => _chat.ResetEnhance(at, slot), OpenBag); });
            ok.AddToClassList("confirm-ok");
            btns.Add(ok);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }
    }
}
