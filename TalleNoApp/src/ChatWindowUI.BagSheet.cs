/*
 * Builds the chat window's inventory sheet and the equipment-fusion selection panel from the
 * session state in _s. OpenBag lays out the filter and sort tabs, two equipped-slot columns around
 * a hero block, one stat row per option and the bag grid. Filter, sort and fuse-selection changes
 * do not patch existing elements: they rebuild by calling OpenBag or OpenFusePop again. Cell and
 * button handlers stop event propagation, then open popups or run actions. The fuse panel keeps
 * its chosen bag indices in _fuseSel across rebuilds and hands them to the chat layer only when
 * their count equals what fuse or recombine needs.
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
        private void OpenBag()
        {
            OpenSheet("인벤토리", null);
            // Remembers this builder in _reopen once the sheet has been opened.
            _reopen = OpenBag;

            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            string[] filters = { "전체", "장비", "소모품" };
            // Filter index 0 shows everything, 1 keeps only equipment and 2 drops equipment; the
            // tab whose index equals _bagFilter gets the highlight class.
            for (int k = 0; k < filters.Length; k++)
            {
                // The loop counter is copied because a C# for variable is shared by every
                // iteration; without the copy, each tab's lambda would pass 3 once the loop ends.
                int f = k;
                var tab = new Button(() => OnBagTab(f)) { text = filters[k] };
                tab.AddToClassList("bag-tab");
                if (_bagFilter == f) tab.AddToClassList("bag-tab-on");
                tabs.Add(tab);
            }
            // The label indexes BagSortNames with _bagSort, which OnBagSort keeps in range. Any
            // sort other than index 0 is highlighted like an active tab.
            var sort = new Button(OnBagSort) { text = "정렬: " + BagSortNames[_bagSort] };
            sort.AddToClassList("bag-tab");
            if (_bagSort != 0) sort.AddToClassList("bag-tab-on");
            sort.style.marginLeft = 4f;
            tabs.Add(sort);
            _sheetTool.Add(tabs);

            // Counts stacks that still need appraisal and remembers the first such id; the
            // bulk-appraise button uses both. Null entries are empty bag slots and are skipped.
            int ungraded = 0;
            string firstUn = null;
            foreach (ItemStack st in _s.bag)
            {
                if (st != null && !st.graded && Items.CanAppraise(st.id))
                {
                    ungraded++;
                    if (firstUn == null) firstUn = st.id;
                }
            }

            var root = new VisualElement();
            root.AddToClassList("inv2");
            var top = new VisualElement();
            top.AddToClassList("inv2-top");
            var doll = new VisualElement();
            doll.AddToClassList("doll2");
            doll.Add(EquipColumn(new[] { EquipSlot.Pickaxe, EquipSlot.Necklace, EquipSlot.Glove }));

            var hero = new VisualElement();
            hero.AddToClassList("doll2-hero");
            // The level badge is drawn only when level data exists and the level is above zero.
            if (_s.level != null && _s.level.lv > 0)
            {
                var lv = new VisualElement();
                lv.AddToClassList("doll2-lv");
                lv.AddToClassList("doll2-lv-btn");
                var lvNum = new Label("Lv." + _s.level.lv);
                lvNum.AddToClassList("doll2-lv-n");
                lvNum.pickingMode = PickingMode.Ignore;
                lv.Add(lvNum);
                // need is floored at 1 so the division cannot be by zero. The ratio is clamped to
                // 0..1, so xp 30 of 120 fills 25% and xp 150 of 100 fills 100%.
                long need = _s.level.need > 0L ? _s.level.need : 1L;
                var bar = new VisualElement();
                bar.AddToClassList("doll2-lv-bar");
                bar.pickingMode = PickingMode.Ignore;
                var fill = new VisualElement();
                fill.AddToClassList("doll2-lv-fill");
                fill.style.width = Length.Percent(Mathf.Clamp01((float)_s.level.xp / need) * 100f);
                bar.Add(fill);
                lv.Add(bar);
                lv.RegisterCallback<ClickEvent>(OnLevelClick);
                // The tooltip uses the raw need, with the difference floored at zero: need 120 and
                // xp 30 show 90.
                _tip.Attach(lv, "광부 레벨 — 다음 레벨까지 " + Mathf.Max(0f, _s.level.need - _s.level.xp).ToString("N0") + " 경험치");
                hero.Add(lv);
            }

            var av = new VisualElement();
            av.AddToClassList("doll2-av");
            av.AddToClassList("doll2-av-btn");
            // An avatar value of zero or less falls back to avatar 1.
            FillAvatar(av, _s.avatar > 0 ? _s.avatar : 1, 44f, SponsorNow);
            av.RegisterCallback<ClickEvent>(OnAvatarClick);
            _tip.Attach(av, "프로필 사진 바꾸기");
            hero.Add(av);

            string titleName = null;
            int titleTier = 0;
            // Finds the equipped title id in the title list to get its display name and tier. With
            // no title, or an id missing from the list, titleName stays null and the grey
            // placeholder tag is drawn instead.
            if (_s.titles != null && _s.titles.list != null && !string.IsNullOrEmpty(_s.titles.title))
            {
                foreach (TitleInfo ti in _s.titles.list)
                {
                    if (ti.id == _s.titles.title)
                    {
                        titleName = ti.name;
                        titleTier = ti.tier;
                        break;
                    }
                }
            }
            VisualElement tag;
            if (!string.IsNullOrEmpty(titleName))
            {
                tag = TitleTag(titleName, titleTier, false, true);
            }
            else
            {
                tag = new VisualElement();
                tag.AddToClassList("title-tag");
                tag.style.backgroundColor = (Color)new Color32(179, 189, 199, 255);
                var tagTxt = new Label("칭호");
                tagTxt.AddToClassList("title-tag-txt");
                tagTxt.style.color = Color.white;
                tagTxt.pickingMode = PickingMode.Ignore;
                tag.Add(tagTxt);
            }
            tag.style.marginTop = 5f;
            // Position picking lets the tag itself take the click registered below.
            tag.pickingMode = PickingMode.Position;
            tag.AddToClassList("title-tag-btn");
            tag.RegisterCallback<ClickEvent>(OnTitleClick);

            // The wrapper lets the ready dot sit beside the tag. The top margin moves from the tag
            // to the wrapper, which is why the tag's margin is reset to zero.
            var tagWrap = new VisualElement();
            tagWrap.AddToClassList("tab-wrap");
            tagWrap.style.marginTop = 5f;
            tag.style.marginTop = 0f;
            tagWrap.Add(tag);
            if (TitleReady())
            {
                var dot = new VisualElement();
                dot.AddToClassList("tab-dot");
                dot.pickingMode = PickingMode.Ignore;
                tagWrap.Add(dot);
            }
            hero.Add(tagWrap);

            // A null name from the chat layer shows as an empty label instead of failing.
            var name = new Label(_chat.MyName ?? "");
            name.AddToClassList("doll2-name");
            name.AddToClassList("doll2-name-btn");
            hero.Add(name);
            name.RegisterCallback<ClickEvent>(OnNameClick);
            _tip.Attach(name, "누르면 닉네임 변경 (" + _s.renameCost.ToString("N0") + " 골드)");

            doll.Add(hero);
            doll.Add(EquipColumn(new[] { EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Boots }));
            top.Add(doll);

            var stats = new VisualElement();
            stats.AddToClassList("inv2-stats");
            int row = 0;
            // One row per option. The row counter gives every row except the first a top margin.
            foreach (PickOption opt in PickOptions.All)
            {
                OptionInfo info = _s.Opt(opt);
                var stat = new VisualElement();
                stat.AddToClassList("inv2-stat");
                if (row++ > 0) stat.style.marginTop = 5f;
                var key = new Label(info.name);
                key.AddToClassList("inv2-stat-k");
                stat.Add(key);
                var vals = new VisualElement();
                vals.style.flexDirection = FlexDirection.Row;
                vals.style.alignItems = Align.FlexEnd;
                var val = new Label(PickOptions.Text(opt, info.total, info.unit));
                val.AddToClassList("inv2-stat-v");
                vals.Add(val);
                // Gear bonus takes precedence over enhancement bonus; with neither, no detail
                // label is added.
                string detail = info.gear > 0f ? "장비 +" + PickOptions.Text(opt, info.gear, info.unit)
                              : info.added > 0f ? "강화 +" + PickOptions.Text(opt, info.added, info.unit)
                              : null;
                // Crit above 100 replaces the detail with the excess and the multiplier: total 130
                // with critMul 1.5 reads excess 30%p, ×1.5.
                if (opt == PickOption.Crit && info.total > 100f && _s.critMul > 0f)
                    detail = "초과 " + (info.total - 100f).ToString("0.#") + "%p → 배수 ×" + _s.critMul.ToString("0.#");
                if (detail != null)
                {
                    var d = new Label(detail);
                    d.AddToClassList("inv2-stat-d");
                    vals.Add(d);
                }
                stat.Add(vals);
                stats.Add(stat);
            }
            top.Add(stats);
            root.Add(top);

            var pane = new VisualElement();
            _bagPane = pane;
            var grid = new ScrollView(ScrollViewMode.Vertical);
            grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.AddToClassList("bag-grid-scroll2");
            grid.verticalScrollerVisibility = ScrollerVisibility.Auto;
            grid.contentContainer.AddToClassList("bag-grid");
            int shown = 0;
            int items = 0;
            // BagOrder yields bag indices in display order. items counts every non-null stack
            // regardless of filter and feeds the section title, while shown counts the cells
            // actually added, empty slots included.
            foreach (int at in BagOrder())
            {
                ItemStack st = _s.bag[at];
                if (st != null) items++;
                // Empty slots pass every filter. An id with no item definition is treated as
                // non-equipment, because the null-conditional comparison with Equip is false.
                if (_bagFilter != 0 && st != null)
                {
                    bool isEquip = Items.Get(st.id)?.Kind == ItemKind.Equip;
                    if (_bagFilter == 1 ? !isEquip : isEquip) continue;
                }
                shown++;
                bool unappraised = st != null && !st.graded && Items.CanAppraise(st.id);
                VisualElement cell = MakeCell(st != null ? st.id : null, null, st != null ? st.count : 0, 32f,
                                              st != null ? st.plus : 0, unappraised, st != null ? st.star : 0);
                cell.AddToClassList("bag-cell2");
                if (st != null && st.@lock) cell.Add(LockBadge());
                // Slot and cell are captured per iteration so each cell's handlers act on their
                // own bag index and anchor.
                int slot = at;
                VisualElement anchor = cell;
                cell.RegisterCallback<ClickEvent>(e => OnBagCellClick(e, slot, anchor));
                cell.RegisterCallback<PointerDownEvent>(e => OnBagCellDown(e, slot, anchor));
                grid.Add(cell);
            }
            FillEmptyCells(grid, shown, 28);

            var sec = new VisualElement();
            sec.AddToClassList("inv2-sec");
            var secTitle = new Label("아이템 " + items + "개");
            secTitle.AddToClassList("inv2-sec-t");
            sec.Add(secTitle);
            // The appraise button captures the count and first id computed at draw time; it is
            // disabled and unhighlighted when nothing is left to appraise.
            var appraise = new Button(() => AppraiseAll(ungraded, firstUn));
            appraise.text = "일괄 감정" + (ungraded > 0 ? " " + ungraded : "");
            appraise.AddToClassList("bag-tab");
            if (ungraded > 0) appraise.AddToClassList("bag-tab-on");
            appraise.SetEnabled(ungraded > 0);
            sec.Add(appraise);
            var forge = new Button(OpenForgeHub) { text = "조합" };
            forge.AddToClassList("bag-tab");
            forge.style.marginLeft = 4f;
            sec.Add(forge);

            pane.Add(sec);
            pane.Add(grid);
            root.Add(pane);
            _sheetBody.Add(root);
        }

        // 가방 머리의 단추들 — 거르기·정렬을 바꾸면 다시 그린다.
        private void OnBagTab(int f) { _bagFilter = f; OpenBag(); }
        /// <summary>
        /// Cycles through sort modes with wrap-around: with three names, mode 2 goes back to 0.
        /// Each change rebuilds the sheet.
        /// </summary>
        private void OnBagSort() { _bagSort = (_bagSort + 1) % BagSortNames.Length; OpenBag(); }
        /// <summary>
        /// Stopping propagation keeps parent click handlers from also reacting to these hero-block
        /// clicks.
        /// </summary>
        private void OnLevelClick(ClickEvent e) { e.StopPropagation(); OpenLevelSheet(); }
        private void OnAvatarClick(ClickEvent e) { e.StopPropagation(); OpenAvatarPop(); }
        private void OnTitleClick(ClickEvent e) { e.StopPropagation(); OpenTitleSheet(); }
        private void OnNameClick(ClickEvent e) { e.StopPropagation(); NicknameDialog(false); }

        // 가방 칸 — 누르면 그 칸의 팝업, 오른쪽 단추로 누르면 바로 쓰기(장착·감정·상자 열기). 빈 칸은 아무 일도 없다.
        private void OnBagCellClick(ClickEvent e, int at, VisualElement anchor)
        {
            e.StopPropagation();
            // Stale indices and empty slots are ignored, so an empty cell opens nothing.
            if (at < 0 || at >= _s.bag.Count || _s.bag[at] == null) return;
            ShowBagPop(anchor, at);
        }
        private void OnBagCellDown(PointerDownEvent e, int at, VisualElement anchor)
        {
            // Button 1 is the right mouse button. Other buttons are left to the click handler,
            // which opens the popup.
            if (e.button != 1) return;
            e.StopPropagation();
            QuickBag(at, anchor);
        }

        // 인형 옆 장비 칸 한 줄 — 낀 것을 보이고, 누르면 그 칸의 팝업.
        private VisualElement EquipColumn(EquipSlot[] slots)
        {
            var col = new VisualElement(); col.AddToClassList("doll2-col");
            foreach (var slot in slots)
            {
                // A slot counts as worn only when an entry exists and its item id is non-empty.
                // Unworn cells show the slot name instead of an item.
                var e = _s.EquippedEntry(slot);
                bool worn = e != null && !string.IsNullOrEmpty(e.itemId);
                var cell = MakeCell(worn ? e.itemId : null, SlotName(slot), 0, 30f, worn ? e.plus : 0, false, worn ? e.star : 0);
                cell.AddToClassList("doll2-slot");
                // Only a worn slot opens a popup; an empty one is shown but inert.
                if (worn)
                {
                    var s = slot; var anchor = cell;
                    cell.RegisterCallback<ClickEvent>(ev => { ev.StopPropagation(); ShowEquippedPop(anchor, s); });
                }
                col.Add(cell);
            }
            return col;
        }

        // 일괄 감정 — 첫 미감정 장비로 감정 연출을 n개 몫만큼 보이고, 끝나면 한꺼번에 감정을 보낸다.
        private void AppraiseAll(int n, string firstId)
        {
            // Nothing happens when no item needs appraisal or no first id was recorded.
            if (n <= 0 || string.IsNullOrEmpty(firstId)) return;
            // Plays the appraisal effect for the first id with the count n. When it finishes, Act
            // runs the bulk-appraise request with OpenBag as the follow-up.
            AppraiseFx(firstId, n, () => Act(() => _chat.AppraiseAll(), OpenBag), false, -1, -1);
        }

        private void OpenFusePop()
        {
            // Forge hub index 1 is recombine and 0 is fuse, chosen by _combRecomb.
            OpenForgeAt(_combRecomb ? 1 : 0);
        }

        /// <summary>합성할 장비 선택 — 같은 등급(재조합은 2개, 합성은 3개).</summary>
        private void BuildFusePanel()
        {
            bool re = _combRecomb;
            // Recombine takes 2 items up to rarity 6, while fuse takes 3 items up to rarity 4, so
            // fuse never offers anything above that rarity.
            int need = re ? 2 : 3;
            int maxR = re ? 6 : 4;
            var panel = new VisualElement();
            panel.AddToClassList("forge-panel");
            panel.Add(ForgeSec(re ? "같은 등급 2개 → 같은 등급 하나 (부위 바꾸기)" : "같은 등급 3개 → 한 등급 위 하나",
                               re ? "기본 곡괭이 제외" : "전설 이하 · 기본 곡괭이 제외"));
            // The first pick fixes the rarity that later picks must share. With no picks, or a
            // first index that is out of range or empty, selR is -1 and any rarity may be picked.
            int selR = _fuseSel.Count > 0 && _fuseSel[0] < _s.bag.Count && _s.bag[_fuseSel[0]] != null
                ? (int)Items.RarityOf(_s.bag[_fuseSel[0]].id)
                : -1;

            var grid = new ScrollView(ScrollViewMode.Vertical);
            grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.AddToClassList("fuse-grid-scroll");
            grid.contentContainer.AddToClassList("bag-grid");
            int listed = 0;
            foreach (int slot in BagOrder())
            {
                ItemStack st = _s.bag[slot];
                ItemDef def = st != null ? Items.Get(st.id) : null;
                // Lists only equipment within the rarity cap, excluding the basic pickaxe id.
                // Locked items are still listed and shown, but they cannot be picked.
                if (def == null || def.Kind != ItemKind.Equip || st.id == "eq_pick_basic" || (int)def.Rarity > maxR) continue;
                listed++;
                bool canPick = !st.@lock && (selR < 0 || (int)def.Rarity == selR);
                bool picked = _fuseSel.Contains(slot);
                VisualElement cell = MakeCell(st.id, null, 0, 28f, st.plus, !st.graded && Items.CanAppraise(st.id), 0);
                cell.AddToClassList("bag-cell");
                if (st.@lock) cell.Add(LockBadge());
                if (picked)
                {
                    // 선택한 장비 칸에 체크 표시
                    cell.AddToClassList("cell-sel");
                    var check = new VisualElement();
                    check.AddToClassList("cell-check");
                    check.pickingMode = PickingMode.Ignore;
                    var icon = new Icon(IconKind.Check, 11f) { Tint = Color.white };
                    icon.pickingMode = PickingMode.Ignore;
                    check.Add(icon);
                    cell.Add(check);
                }
                else if (!canPick)
                {
                    cell.AddToClassList("cell-dim");
                }
                int at = slot;
                // A click toggles the pick: a selected slot is removed; an unselected one is added
                // only if pickable and fewer than need are chosen. The panel is always rebuilt so
                // dimming and counts refresh.
                cell.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    if (_fuseSel.Contains(at)) _fuseSel.Remove(at);
                    else if (canPick && _fuseSel.Count < need) _fuseSel.Add(at);
                    OpenFusePop();
                });
                _tip.Attach(cell, Items.NameOf(st.id) + (st.plus > 0 ? " +" + st.plus : "") + " · " + Rarities.Name(def.Rarity) + (st.@lock ? " · 잠금" : ""));
                grid.Add(cell);
            }
            if (listed == 0)
            {
                var empty = new Label(re ? "재조합할 장비가 없습니다 (기본 곡괭이 제외)." : "합성할 장비가 없습니다 (전설 이하 · 기본 곡괭이 제외).");
                empty.AddToClassList("hint");
                panel.Add(empty);
            }
            else
            {
                panel.Add(grid);
            }

            var picks = new VisualElement();
            picks.AddToClassList("fuse-picks");
            // Draws exactly need pick slots, filled in selection order; clicking a filled one
            // removes that pick and rebuilds.
            for (int v = 0; v < need; v++)
            {
                ItemStack st = v < _fuseSel.Count ? _s.bag[_fuseSel[v]] : null;
                VisualElement pick = MakeCell(st != null ? st.id : null, null, 0, 22f, st != null ? st.plus : 0,
                                              st != null && !st.graded && Items.CanAppraise(st.id), 0);
                pick.AddToClassList("fuse-pick");
                if (st == null)
                {
                    pick.AddToClassList("fuse-pick-empty");
                }
                else
                {
                    int at = _fuseSel[v];
                    pick.RegisterCallback<ClickEvent>(e =>
                    {
                        e.StopPropagation();
                        _fuseSel.Remove(at);
                        OpenFusePop();
                    });
                }
                picks.Add(pick);
            }
            var count = new Label((selR >= 0 ? Rarities.Name((Rarity)selR) + " " : "같은 등급 ") + _fuseSel.Count + "/" + need);
            count.AddToClassList("fuse-txt");
            if (selR >= 0) NameColor(count, (Rarity)selR);
            picks.Add(count);
            panel.Add(picks);

            // Mythic rarity (4) uses its own up rate. At rarity 0 there is nothing lower, so the
            // down rate is folded into up, and the down rate is displayed only when selR is above
            // 0.
            float up = (selR == 4 ? _s.fuseEquipUpMythic : _s.fuseEquipUp) + (selR == 0 ? _s.fuseEquipDown : 0f);
            // Rates are spelled out only once all 3 fuse picks are chosen; recombine shows a fixed
            // note instead.
            var warn = new Label(re
                ? "같은 등급의 아무 부위가 나옵니다 (같은 것이 나올 수도) · 실패 없음 · 강화·감정값은 사라집니다"
                : (_fuseSel.Count == 3
                      ? "위 " + Pct(up) + (selR > 0 ? " · 아래 " + Pct(_s.fuseEquipDown) : "") + " · 터짐 " + Pct(_s.fuseEquipBurst) + " · "
                      : "") + "강화·감정값은 사라집니다");
            warn.AddToClassList("fuse-warn");
            panel.Add(warn);

            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            // Auto-fill keeps the locked rarity if one exists; otherwise it scans from rarity 0
            // upward and takes the lowest rarity with at least need candidates. It then adds
            // unselected candidates until need is reached: need 3 with slot 5 already picked and
            // candidates 5, 7, 9 adds 7 and 9.
            Button auto = PopButton("자동", () =>
            {
                int r = selR;
                if (r < 0)
                {
                    for (int y = 0; y <= maxR && r < 0; y++)
                        if (FuseCandidates(y).Count >= need) r = y;
                }
                if (r < 0)
                {
                    Sys("같은 등급이 " + need + "개 이상인 장비가 없습니다.");
                    return;
                }
                foreach (int at in FuseCandidates(r))
                {
                    if (_fuseSel.Count >= need) break;
                    if (!_fuseSel.Contains(at)) _fuseSel.Add(at);
                }
                OpenFusePop();
            });
            // Auto-fill is disabled once the selection is full.
            auto.SetEnabled(_fuseSel.Count < need);
            auto.style.marginRight = 8f;
            btns.Add(auto);

            Button go = PopButton(re ? "재조합" : "합성", () =>
            {
                // The selection is copied before being cleared, and item ids are read from the bag
                // before the request runs. The effect then shows the consumed items, and the panel
                // reopens empty afterwards.
                if (_fuseSel.Count != need) return;
                int[] ats = _fuseSel.ToArray();
                _fuseSel.Clear();
                ClosePop();
                string[] ids = Array.ConvertAll(ats, a => _s.bag[a].id);
                if (re)
                {
                    ForgeFx(ids, true, () => Act(() => _chat.Recomb(ats), OpenFusePop), null, false);
                    return;
                }
                ForgeFx(ids, false, () => Act(() => _chat.FuseEquip(ats), OpenFusePop), null, false);
            });
            go.AddToClassList("confirm-ok");
            go.SetEnabled(_fuseSel.Count == need);
            btns.Add(go);
            panel.Add(btns);

            // Batch fusing exists only in fuse mode. The lots are computed at draw time, shown as
            // a bundle count, and go to ConfirmFuseAll only when there is at least one.
            if (!re)
            {
                List<int> lots = FuseLots();
                Button all = PopButton("일괄 합성" + (lots.Count > 0 ? " (" + lots.Count + "묶음)" : ""), () =>
                {
                    if (lots.Count > 0) ConfirmFuseAll(lots);
                });
                all.AddToClassList("confirm-no");
                all.SetEnabled(lots.Count > 0);
                var allRow = new VisualElement();
                allRow.AddToClassList("confirm-btns");
                allRow.style.marginTop = 6f;
                allRow.Add(all);
                panel.Add(allRow);
            }
            _sheetBody.Add(panel);
        }
    }
}
