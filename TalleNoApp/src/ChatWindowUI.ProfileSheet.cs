/*
 * Builds the UI for several chat-window pieces. It draws another player's profile sheet: the
 * equipment doll, a level bar, the avatar and title, stat cells, a pet section with two tabs,
 * record rows, and block and report buttons. It also draws the report sheet, chat message bubbles,
 * a compact item-show card, and the attachment chip beside the input. The profile sheet reads
 * state filled in elsewhere (_profileStats, _profilePets, _profileOnline, _onlineNames and others)
 * and writes into _sheetTool and _sheetBody, so OpenSheet must run before anything is added. The
 * attachment methods share _attachChip, _attachAt and _attachSlot, which ClearAttach resets to -1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
public partial class ChatWindowUI : MonoBehaviour {
    /// <summary>
    /// A null _profileStats means the stats are still loading: the stat cells show "…" and the
    /// record section shows a single loading row. A null worn array switches the bottom hint to the
    /// gear-loading text.
    /// </summary>
    private void DrawProfile (string name, EquipSlotEntry[] worn) {
        OpenSheet("프로필");
        _profileName = name;
        // Stored so the sheet can be rebuilt with the same arguments, e.g. after a tab switch
        // changes _profPetTab.
        // ProfileScope holds the name and the worn gear for the doll columns, the pet tabs and the record
        // lines below.
        var pf = new ProfileScope { ui = this, name = name, worn = worn };
        _reopen = pf.Redraw;
        var st = _profileStats;
        // The player counts as online when _profileOnline is 1 or the name appears in
        // _onlineNames.
        bool on = _profileOnline == 1;
        foreach (var c in _onlineNames) if (c == name) { on = true; break; }
        // A tag appears only when the player is known to be online or _profileOnline is 2. Any
        // other value, such as 0 with the name not in the online list, shows no tag.
        if (on || _profileOnline == 2) {
            var tag = new Label(on ? "접속 중" : "오프라인");
            tag.AddToClassList("bag-tab");
            if (on) tag.AddToClassList("bag-tab-on");
            // 시트 제목 줄 옆 자리에 붙인다.
            _sheetTool.Add(tag);
        }
        var top = new VisualElement();
        top.AddToClassList("inv2-top");
        var doll = new VisualElement();
        doll.AddToClassList("doll2");
        doll.Add(pf.SlotColumn(new[] { EquipSlot.Pickaxe, EquipSlot.Necklace, EquipSlot.Glove }));
        var hero = new VisualElement();
        hero.AddToClassList("doll2-hero");
        if (st != null && st.lv > 0) {
            var lvw = new VisualElement();
            lvw.AddToClassList("doll2-lv");
            var n = new Label("Lv." + st.lv);
            n.AddToClassList("doll2-lv-n");
            lvw.Add(n);
            // The divisor is floored at 1 so that a zero or negative need cannot cause a division
            // by zero.
            long need = st.need > 0 ? st.need : 1;
            var bar = new VisualElement();
            bar.AddToClassList("doll2-lv-bar");
            var fill = new VisualElement();
            fill.AddToClassList("doll2-lv-fill");
            // Example: xp 30 with need 120 gives a 25% fill. Clamp01 caps any xp above need at
            // 100%.
            fill.style.width = Length.Percent(Mathf.Clamp01((float)st.xp / need) * 100f);
            bar.Add(fill);
            lvw.Add(bar);
            hero.Add(lvw);
        }
        var av = new VisualElement();
        av.AddToClassList("doll2-av");
        // When _profileAvatar is zero or negative, avatar 1 is used instead.
        FillAvatar(av, _profileAvatar > 0 ? _profileAvatar : 1, 44f, _profileSp);
        hero.Add(av);
        if (!string.IsNullOrEmpty(_profileTitle)) {
            var tt = TitleTag(_profileTitle, _profileTier, false, true);
            tt.style.marginTop = 5f;
            hero.Add(tt);
        }
        var nm = new Label(name);
        nm.AddToClassList("doll2-name");
        hero.Add(nm);
        doll.Add(hero);
        doll.Add(pf.SlotColumn(new[] { EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Boots }));
        top.Add(doll);
        var stats = new VisualElement();
        stats.AddToClassList("inv2-stats");
        // A local helper that appends one key/value cell to the stats column. Only the first cell
        // skips the 5px top gap, and the detail label is added only when d is non-empty.
        void Cell (string k, string v, string d, bool first = false) {
            var b = new VisualElement();
            b.AddToClassList("inv2-stat");
            if (!first) b.style.marginTop = 5;
            var lk = new Label(k);
            lk.AddToClassList("inv2-stat-k");
            b.Add(lk);
            var wrap = new VisualElement();
            wrap.style.flexDirection = FlexDirection.Row;
            wrap.style.alignItems = Align.FlexEnd;
            var lv = new Label(v);
            lv.AddToClassList("inv2-stat-v");
            wrap.Add(lv);
            if (!string.IsNullOrEmpty(d)) {
                var ld = new Label(d);
                ld.AddToClassList("inv2-stat-d");
                wrap.Add(ld);
            }
            b.Add(wrap);
            stats.Add(b);
        }
        // Only the gold cell has a detail line, which shows the pickaxe's plus level once stats
        // have loaded.
        Cell("골드 획득량", st != null ? PickOptions.Text(PickOption.Gold, st.gold, "") : "…",
             st != null ? "곡괭이 +" + st.plus : null, true);
        Cell("크리티컬 확률", st != null ? PickOptions.Text(PickOption.Crit, st.crit, "%") : "…", null);
        Cell("아이템 파밍률", st != null ? PickOptions.Text(PickOption.Farm, st.farm, "%") : "…", null);
        top.Add(stats);
        _sheetBody.Add(top);
        // 펫
        if (_profilePets != null && _profilePets.Length > 0) {
            // The tuple copies each non-null pet's fields and leaves note as an empty string.
            var pp = new List<(string sp, string name, int r, int lv, string label, string unit,
                               float eff, bool rep, string note)>();
            foreach (var p in _profilePets)
                if (p != null) pp.Add((p.sp, p.name, p.r, p.lv, p.label, p.unit, p.eff, p.rep, ""));
            // 대표 펫은 맨 위로, 그다음은 r 값이 큰 순.
            pp.Sort((a, b) => a.rep != b.rep ? (b.rep ? 1 : -1) : b.r - a.r);
            // Counts pets with a positive eff. This count appears in the second tab's label.
            int actv = pp.FindAll(x => x.eff > 0f).Count;
            var sec = new VisualElement();
            sec.AddToClassList("pet-sec");
            var st2 = new Label("펫");
            st2.AddToClassList("inv2-sec-t");
            sec.Add(st2);
            _sheetBody.Add(sec);
            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            tabs.AddToClassList("pet-tabs");
            tabs.style.marginTop = 4;
            // tabRow is passed by reference, so each AddPetTab call works on the same PetTabRow
            // value rather than a copy.
            var tabRow = new PetTabRow { tabs = tabs };
            pf.AddPetTab(0, "펫 " + pp.Count, ref tabRow);
            pf.AddPetTab(1, "보유 효과 " + actv, ref tabRow);
            _sheetBody.Add(tabs);
            // Tab 1 shows the effect strip. Any other _profPetTab value shows the pet grid.
            if (_profPetTab == 1) {
                _sheetBody.Add(PetStrip(pp, null, "보유 효과"));
            } else {
                var rv = new PetView { mode = "own", lvMax = 10 };
                var grid = new VisualElement();
                grid.AddToClassList("pet-grid");
                // The representative pet gets its own PetView with on set to "rep". Every other
                // tile shares the single rv view.
                foreach (var p in pp)
                    grid.Add(PetTile(new PetRow { u = p.rep ? "rep" : "", sp = p.sp, name = p.name,
                        r = p.r, lv = p.lv, label = p.label, unit = p.unit, eff = p.eff,
                        active = p.eff > 0f }, p.rep ? new PetView { mode = "own", lvMax = 10, on = "rep" } : rv, true));
                _sheetBody.Add(grid);
            }
        }
        // 기록
        var rec = new VisualElement();
        rec.AddToClassList("inv2-sec");
        var t2 = new Label("기록");
        t2.AddToClassList("inv2-sec-t");
        rec.Add(t2);
        _sheetBody.Add(rec);
        // While stats are missing, one loading row is added. It passes true, as the last row of
        // the loaded branch does.
        if (st == null) pf.AddStatRow("불러오는 중…", "", true);
        else {
            pf.AddStatRow("총 채굴", Compact(st.mined) + " 골드");
            // Shows the higher of the current pickaxe plus and the recorded best. For example,
            // plus 3 with bestPlus 7 shows "+7".
            pf.AddStatRow("곡괭이 최고", "+" + Mathf.Max(st.plus, st.bestPlus));
            var dps = new List<string>();
            // Dungeon bests are fractions turned into rounded percents, so 0.456 shows as 46%.
            // Entries with a best of zero are left out, and an empty result shows the no-record
            // text.
            if (st.dg != null) foreach (var d in st.dg)
                if (d.best > 0f) dps.Add(d.name + " " + Mathf.RoundToInt(d.best * 100f) + "%");
            pf.AddStatRow("던전 최고", dps.Count > 0 ? string.Join(" · ", dps) : "기록 없음");
            pf.AddStatRow("칭호", st.titles > 0 ? st.titles + "개 달성" : "없음");
            pf.AddStatRow("받은 축하", st.cheerGot > 0 ? st.cheerGot.ToString("N0") + "번" : "아직 없음", true);
        }
        var blocked = _blocked.Contains(name);
        var row = new VisualElement();
        row.AddToClassList("confirm-btns");
        row.style.marginTop = 12;
        // The handler checks _blocked again at click time instead of using the blocked value
        // captured when the sheet was drawn. Blocking sends a report with the block reason, and
        // unblocking calls Unblock.
        var block = PopButton(blocked ? "차단 풀기" : "차단하기",
        delegate {
            bool was = _blocked.Contains(name);
            if (was) { _blocked.Remove(name); _chat.Unblock(name); }
            else { _blocked.Add(name); _chat.Report(name, "차단"); }
            // The whole current block set is saved on every toggle. Closing and reopening the
            // profile then rebuilds the button with the new label.
            TalleNo.Unity.Platform.BlocksSave(new List<string>(_blocked).ToArray());
            CloseSheet();
            OpenProfile(name);
        });
        block.AddToClassList("confirm-ok");
        block.AddToClassList("item-btn-2");
        block.AddToClassList("prof-block");
        // Reporting is handed to the profile scope's ReportUser.
        var report = PopButton("신고하기", pf.ReportUser);
        report.AddToClassList("item-btn-2");
        row.Add(block);
        row.Add(report);
        _sheetBody.Add(row);
        var hint = new Label(worn == null ? "장비를 불러오는 중…" : "장비 칸을 누르면 그 장비의 옵션을 봅니다");
        hint.AddToClassList("hint");
        hint.style.unityTextAlign = TextAnchor.MiddleCenter;
        _sheetBody.Add(hint);
    }
    /// <summary>
    /// Opens a sheet with one row per fixed reason. Tapping a row sends a report with that name and
    /// reason, then closes the sheet.
    /// </summary>
    private void OpenReport (string name) {
        OpenSheet(name + " 신고", "신고");
        var h = new Label("사유를 고르면 그 사람이 한 말 몇 줄과 함께 운영자에게 전달됩니다.");
        h.AddToClassList("sheet-note");
        _sheetBody.Add(h);
        foreach (var r in new[] { "도배", "욕설·비방", "사기", "광고", "기타" }) {
            var reason = r;
            _sheetBody.Add(Row(reason, null, "신고", () => { _chat.Report(name, reason); CloseSheet(); }, true));
        }
    }
    // ---- 말풍선 -----------------------------------------------------------
    private VisualElement Bubble (string sender, string text, bool mine, bool grouped, string profile = null,
                                  ItemShow show = null, long at = 0, string title = null, int avatar = 0,
                                  int titleTier = -1, int lv = 0, string pet = null, int pr = 0, int sp = 0,
                                  string ge = null, int gc = 0) {
        // Messages marked as mine are laid out with the time before the bubble. Other messages get
        // an avatar column, and when grouped is set they get a blank avatar and no sender header.
        var row = new VisualElement();
        row.AddToClassList(mine ? "msg-row-mine" : "msg-row");
        if (grouped) row.AddToClassList("msg-row-grouped");
        if (!mine) {
            var face = new VisualElement();
            face.AddToClassList(grouped ? "avatar-blank" : "avatar");
            // A SYSTEM sender gets a gear icon in place of the avatar. The avatar and level badge
            // below are also skipped for SYSTEM.
            if (sender == "SYSTEM" && !grouped) {
                face.AddToClassList("avatar-system");
                var gear = new Icon(IconKind.Gear, 22f) { Tint = new Color32(255, 255, 255, 255) };
                gear.pickingMode = PickingMode.Ignore;
                face.Add(gear);
            }
            // A non-null profile name makes the face clickable to open that player's profile.
            // Grouped rows are never clickable.
            if (profile != null && !grouped) {
                face.AddToClassList("avatar-btn");
                face.RegisterCallback<ClickEvent>(_ => OpenProfile(profile));
            }
            if (avatar > 0 && !grouped && sender != "SYSTEM") FillAvatar(face, avatar, 40f, sp == 1);
            if (lv > 0 && !grouped && sender != "SYSTEM") {
                var lvl = new Label(lv.ToString());
                lvl.AddToClassList("av-lv");
                lvl.pickingMode = PickingMode.Ignore;
                face.Add(lvl);
            }
            row.Add(face);
        }
        var stack = new VisualElement();
        stack.AddToClassList("stack");
        if (!mine && !grouped && !string.IsNullOrEmpty(sender)) {
            var head = new VisualElement();
            head.AddToClassList("sender-row");
            if (!string.IsNullOrEmpty(title))
                head.Add(TitleTag(title, titleTier >= 0 ? titleTier : TierOfTitle(title), false, true));
            if (!string.IsNullOrEmpty(ge)) {
                var emb = Emblem(ge, gc, 14f);
                emb.AddToClassList("sender-emb");
                head.Add(emb);
            }
            var sn = new Label(sender);
            sn.AddToClassList("sender");
            head.Add(sn);
            stack.Add(head);
        }
        var line = new VisualElement();
        line.AddToClassList("bubble-line");
        // Korean culture formats the time as the AM/PM designator followed by the hour and
        // minutes.
        var time = new Label(MsgTime(at).ToString("tt h:mm", new CultureInfo("ko-KR")));
        time.AddToClassList("time");
        if (mine) time.AddToClassList("time-mine");
        var bub = new Label(text);
        bub.AddToClassList("bubble");
        if (mine) bub.AddToClassList("bubble-mine");
        var tail = new VisualElement();
        tail.pickingMode = PickingMode.Ignore;
        tail.AddToClassList("tail");
        tail.AddToClassList(mine ? "tail-mine" : "tail-them");
        bool hasText = !string.IsNullOrEmpty(text);
        var card = show != null ? ShowCard2(show, mine) : null;
        // A message with no text but a card hides the empty bubble and returns early. It gets no
        // tail and no pet skin.
        if (!hasText && card != null) {
            bub.style.display = DisplayStyle.None;
            if (mine) { line.Add(time); line.Add(card); }
            else { line.Add(card); line.Add(time); }
            stack.Add(line);
            row.Add(stack);
            return row;
        }
        if (mine) { line.Add(time); line.Add(bub); }
        else { line.Add(bub); line.Add(time); }
        VisualElement skin = null;
        // A pet skin replaces the plain tail: the tail below is added only when skin is null.
        // Ungrouped skinned rows get extra top margin, on the row for mine and on the line for
        // others.
        if (!string.IsNullOrEmpty(pet) && sender != "SYSTEM") {
            skin = SkinBubble(row, bub, pet, pr, mine, grouped);
            if (!grouped) {
                if (mine) row.style.marginTop = 10f;
                else line.style.marginTop = 5f;
            }
        }
        VisualElement cardLine = null;
        // The card sits on its own line above the text line. For mine, both lines are
        // right-aligned.
        if (card != null) {
            cardLine = new VisualElement();
            cardLine.AddToClassList("bubble-line");
            cardLine.style.marginBottom = 3f;
            if (mine) {
                cardLine.style.justifyContent = Justify.FlexEnd;
                line.style.justifyContent = Justify.FlexEnd;
            }
            cardLine.Add(card);
        }
        // The tail can be placed only after layout, so it is repositioned whenever geometry
        // changes. A zero-width bubble means layout has not happened yet, so the handler returns.
        if (!grouped && skin == null) {
            row.Add(tail);
            row.RegisterCallback<GeometryChangedEvent>(_ => {
                Rect rb = row.worldBound;
                Rect bb = bub.worldBound;
                if (bb.width <= 0f) return;
                // Coordinates are made relative to the row: the bubble's right edge for mine, its
                // left edge otherwise, shifted 4px left, and 5px below the bubble's top.
                tail.style.left = (mine ? bb.xMax : bb.x) - rb.x - 4f;
                tail.style.top = bb.y - rb.y + 5f;
            });
        }
        if (cardLine != null) stack.Add(cardLine);
        stack.Add(line);
        row.Add(stack);
        // The skin is added after the stack, so it comes later among the row's children.
        if (skin != null) row.Add(skin);
        return row;
    }
    /// <summary>
    /// Builds a small show card with the item's art and name, coloured by rarity, and an aura drawn
    /// only when AuraOn allows it for this item and plus.
    /// </summary>
    private VisualElement ShowCardOld (ItemShow sh, bool mine) {
        var card = new VisualElement();
        card.AddToClassList("show-card");
        if (mine) card.AddToClassList("show-card-mine");
        var rar = Items.RarityOf(sh.id);
        var top = new VisualElement();
        top.AddToClassList("show-top");
        var art = new ItemArt(sh.id, 30f);
        top.Add(art);
        if (AuraOn(sh.id, sh.plus)) AddAura(card, art, sh.plus);
        var col = new VisualElement();
        col.AddToClassList("show-col");
        var tag = new Label("자랑");
        tag.AddToClassList("show-tag");
        col.Add(tag);
        var nm = new Label(Items.NameOf(sh.id) + (sh.plus > 0 ? " +" + sh.plus : ""));
        nm.AddToClassList("show-name");
        NameColor(nm, rar);
        col.Add(nm);
        top.Add(col);
        card.Add(top);
        // StopPropagation keeps the click from reaching handlers on parent elements. The popup
        // shows the item's details from MakePop and gets a close button before it is centred.
        card.RegisterCallback<ClickEvent>(e => {
            e.StopPropagation();
            var pop = MakePop(sh.id, sh.plus, sh.opt, sh.graded, sh.roll, null, null, null, sh.bon, null, 0, 0);
            pop.AddToClassList("confirm");
            pop.style.width = 340f;
            var close = PopButton("닫기", ClosePop);
            close.AddToClassList("confirm-no");
            pop.Add(close);
            RowifyButtons(pop);
            CenterOnRoot(pop);
        });
        return card;
    }
    // 첨부는 입력칸 바로 앞에 칩으로 붙인다.
    private void SetAttach (string id, int plus, int at, int slot) {
        ClearAttach();
        _attachAt = at;
        _attachSlot = slot;
        var chip = new VisualElement();
        chip.AddToClassList("attach-chip");
        chip.Add(new ItemArt(id, 18f));
        var nm = new Label(Items.NameOf(id) + (plus > 0 ? " +" + plus : "") + "  자랑");
        nm.AddToClassList("attach-name");
        NameColor(nm, Items.RarityOf(id));
        chip.Add(nm);
        var x = new Button(ClearAttach) { text = "×" };
        x.AddToClassList("attach-x");
        chip.Add(x);
        _attachChip = chip;
        // The chip is inserted into the input's parent just before the input, then focus returns
        // to the input.
        _input.parent.Insert(_input.parent.IndexOf(_input), chip);
        _input.Focus();
    }
    /// <summary>
    /// Can be called when nothing is attached. In every case it sets both attachment fields back to
    /// -1.
    /// </summary>
    private void ClearAttach () {
        if (_attachChip != null) {
            _attachChip.RemoveFromHierarchy();
            _attachChip = null;
        }
        _attachAt = -1;
        _attachSlot = -1;
    }
}
} // namespace
