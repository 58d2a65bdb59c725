/*
 * Builds two pages of the chat window's sheet with Unity UI Toolkit: a ranking board and a quest
 * page with daily-quest and monthly-attendance tabs. Both methods add elements for the current
 * state and are called again from their own tab and button callbacks to redraw after a change.
 * They read server-provided state (_rank, _s.quest, _s.attend) and show a loading hint row while
 * that state is missing or incomplete. The ranking page keeps the last-seen order of each category
 * in PlayerPrefs so it can show rank movement, and quest and attendance actions go through Act
 * with OpenQuests2 as the follow-up.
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
        /// <summary>
        /// Draws the ranking page for the category in _rankBy into _sheetBody: a tab row, then
        /// either a loading hint or a podium for the first three places, a scrolling list from
        /// fourth place, and a bar with the player's own standing.
        /// </summary>
        void OpenRank2() {
            var tabs = new VisualElement { };
            tabs.AddToClassList("bag-tabs"); tabs.AddToClassList("rank-tabs"); tabs.style.marginTop = 2f; // 탭 줄과 본문 사이 2px
            foreach (var (by, label) in new[] { ("gear", "장비값"), ("lv", "레벨"), ("floor", "스테이지"), ("plus", "강화"), ("mined", "채굴"), ("artifact", "아티팩트") })
            {
                // Clicking the tab that is already active returns early, so it causes no redraw
                // and no new request.
                var b = new Button(() => { if (_rankBy == by) return; _rankBy = by; OpenRank2(); }) { text = label };
                b.AddToClassList("bag-tab"); if (_rankBy == by) b.AddToClassList("bag-tab-on");
                tabs.Add(b);
            }
            _sheetBody.Add(tabs);
            // Data held for another category counts as missing: the request for the selected
            // category goes out, and only the tabs and a loading hint are drawn.
            if (_rank == null || _rank.by != _rankBy) { _chat.Rank(_rankBy); _sheetBody.Add(HintRow("불러오는 중…")); return; }
            // A null row array is treated as empty, so only the update note and, when present, the
            // personal bar appear.
            var rows = _rank.rows ?? new RankRow[0];
            {
                var note = new Label("매일 오전 10시 갱신" + (string.IsNullOrEmpty(_rank.rankAt) ? "" : " · " + _rank.rankAt));
                note.AddToClassList("rank-at"); _sheetBody.Add(note);
                // 직전에 본 순위와 비교해 오름/내림 표시
                var prev = new Dictionary<string, int>();
                // Entries are stored as "name=rank" joined by '|'. Splitting at the last '=' keeps
                // any '=' inside a name, and entries without an integer rank are skipped.
                foreach (var kv in PlayerPrefs.GetString(PrefRank + _rankBy, "").Split('|')) { var eq = kv.LastIndexOf('='); if (eq > 0 && int.TryParse(kv.Substring(eq + 1), out var pr)) prev[kv.Substring(0, eq)] = pr; }
                var f = new List<string>(); for (int i = 0; i < rows.Length; i++) f.Add(rows[i].name + "=" + (i + 1));
                // The current order overwrites the stored one right after it is read. Each draw
                // therefore compares with the previous draw, and drawing the same data twice shows
                // no arrows the second time.
                PlayerPrefs.SetString(PrefRank + _rankBy, string.Join("|", f)); PlayerPrefs.Save();
                // Returns an empty string for a new or unchanged name, otherwise the previous rank
                // minus the current one: moving from 5th to 3rd gives "▲2", and from 2nd to 4th
                // gives "▼2".
                string Delta(string nm, int now) { if (!prev.TryGetValue(nm, out var p) || p == now) return ""; int d = p - now; return (d < 0 ? "▼" : "▲") + Math.Abs(d); }

                if (rows.Length >= 1)
                {
                    var pod = new VisualElement { };
                    pod.AddToClassList("pod");
                    // Indexes into rows, placing second on the left, first in the middle and third
                    // on the right. With two rows it is second then first, and rows past the third
                    // go to the list below.
                    var order = rows.Length >= 3 ? new[] { 1, 0, 2 } : rows.Length == 2 ? new[] { 1, 0 } : new[] { 0 };
                    foreach (var rank in order)
                    {
                        var r = rows[rank]; var ord = rank + 1;
                        var col = new VisualElement { };
                        col.AddToClassList("pod-p"); col.AddToClassList("pod-" + ord);
                        var av = new VisualElement { };
                        av.AddToClassList("avatar"); av.AddToClassList("pod-av");
                        // An avatar id of zero or less falls back to 1, and first place gets the
                        // larger 54 size.
                        FillAvatar(av, r.avatar > 0 ? r.avatar : 1, ord == 1 ? 54f : 44f, r.sp == 1);
                        col.Add(av);
                        if (ord == 1) { var crown = new Label("👑") { }; crown.AddToClassList("pod-crown"); col.Add(crown); }
                        var nm = new Label(r.name) { }; nm.AddToClassList("pod-name");
                        if (r.name == _chat.MyName) nm.style.color = new Color(0.78f, 0.55f, 0);
                        col.Add(nm);
                        var val = new Label(RankShort(_rankBy, r.v)) { }; val.AddToClassList("pod-v");
                        col.Add(val);
                        var bar = new VisualElement { };
                        bar.AddToClassList("pod-bar");
                        var bn = new Label(ord.ToString()) { }; bn.AddToClassList("pod-bar-n");
                        bar.Add(bn); col.Add(bar);
                        string who = r.name; bool me = r.name == _chat.MyName;
                        // Each column gets its own handler object holding that row's name and
                        // whether it is the player.
                        col.RegisterCallback<ClickEvent>(new ProfileClick { me = me, who = who, owner = this }.OnClick);
                        pod.Add(col);
                    }
                    _sheetBody.Add(pod);
                }

                var list = new ScrollView(ScrollViewMode.Vertical) { }; // 4위부터 목록
                list.AddToClassList("rank-list"); list.AddToClassList("rank-list2");
                // Starts at index 3 because the first three are on the podium. List rows use the
                // full RankValue format instead of RankShort, and only these rows show movement
                // arrows.
                for (int i = 3; i < rows.Length; i++)
                {
                    var r = rows[i]; int rank = i + 1;
                    var row = new VisualElement { };
                    row.AddToClassList("rank-row"); row.AddToClassList("rank-row2");
                    bool me = r.name == _chat.MyName;
                    if (me) row.AddToClassList("rank-me");
                    var no = new Label(rank.ToString()) { }; no.AddToClassList("rank-no");
                    row.Add(no);
                    var av = new VisualElement { };
                    av.AddToClassList("avatar"); av.AddToClassList("rank-av");
                    FillAvatar(av, r.avatar > 0 ? r.avatar : 1, 26f, r.sp == 1);
                    row.Add(av);
                    // The title's tier comes from r.tt when it is positive, and otherwise from
                    // TierOfTitle.
                    if (!string.IsNullOrEmpty(r.title)) row.Add(TitleTag(r.title, r.tt > 0 ? r.tt : TierOfTitle(r.title), false, true));
                    var nm = new Label(r.name + (me ? "  (나)" : "")) { }; nm.AddToClassList("rank-name");
                    row.Add(nm);
                    var val = new Label(RankValue(_rankBy, r.v)) { }; val.AddToClassList("rank-val");
                    row.Add(val);
                    var d = Delta(r.name, rank);
                    if (d.Length > 0)
                    {
                        var lbl = new Label(d) { }; lbl.AddToClassList("rank-delta");
                        // The first character tells a climb (green) from a drop (red).
                        lbl.style.color = d[0] == '▲' ? new Color(0.13f, 0.64f, 0.36f) : new Color(0.85f, 0.22f, 0.22f);
                        row.Add(lbl);
                    }
                    string who = r.name; bool meRow = r.name == _chat.MyName;
                    row.RegisterCallback<ClickEvent>(new ProfileClickAlt { me = meRow, who = who, owner = this }.OnClick);
                    list.Add(row);
                }
                _sheetBody.Add(list);

                // The personal bar appears only when the server reports a positive rank for the
                // player.
                if (_rank.me != null && _rank.me.rank > 0)
                {
                    var bar = new VisualElement { };
                    bar.AddToClassList("rank-mebar");
                    var mel = new Label("내 순위") { }; mel.AddToClassList("rank-mebar-l");
                    bar.Add(mel);
                    var ml = new Label(_rank.me.rank + "위") { }; ml.AddToClassList("rank-mebar-r");
                    bar.Add(ml);
                    // At first place, or when upV is not above the player's value, the bar shows
                    // the total player count. Otherwise it shows the gap to the next rank: rank 5,
                    // v 120 and upV 150 in "lv" give " · 4위까지 Lv.30".
                    var up = _rank.me.rank <= 1 || _rank.me.upV <= _rank.me.v ? " · " + _rank.total + "명 중" : " · " + (_rank.me.rank - 1) + "위까지 " + RankShort(_rankBy, _rank.me.upV - _rank.me.v);
                    var more = new Label(up) { }; more.AddToClassList("rank-mebar-l");
                    bar.Add(more);
                    // The growing spacer pushes the value label to the right end of the bar.
                    var sp = new VisualElement { }; sp.style.flexGrow = 1; bar.Add(sp);
                    var mv = new Label(RankValue(_rankBy, _rank.me.v)) { }; mv.AddToClassList("rank-mebar-v");
                    bar.Add(mv);
                    _sheetBody.Add(bar);
                }
            }
        }

        /// <summary>
        /// Formats a value with the unit of its category. "gear", "mined" and any other category
        /// fall through to Compact.
        /// </summary>
        static string RankShort(string by, long v) => by == "plus" ? "+" + v : by == "artifact" ? v + "개" : by == "lv" ? "Lv." + v : by == "floor" ? v + "층" : Compact(v);

        /// <summary>
        /// Draws the quest sheet. _questTab picks between today's quests and monthly attendance,
        /// and tab presses, claims and attendance each call this method again.
        /// </summary>
        void OpenQuests2()
        {
            OpenSheet("퀘스트");
            _reopen = OpenQuests2;
            _sheetTool.Clear();
            var tabs = new VisualElement { };
            tabs.AddToClassList("bag-tabs");
            var names = new[] { "오늘", "출석" };
            var readyFlags = new[] { QuestReady(), AttendReady() };
            // Only tabs 0 and 1 exist, so an index above 1 is reset to the first tab.
            if (_questTab > 1) _questTab = 0;
            for (int i = 0; i < names.Length; i++)
            {
                int ix = i;
                var b = new Button(() => { _questTab = ix; OpenQuests2(); }) { text = names[i] };
                b.AddToClassList("bag-tab");
                if (_questTab == ix) b.AddToClassList("bag-tab-on");
                // A tab with something to collect is wrapped together with a dot. The dot ignores
                // picking so that clicks still reach the button.
                if (readyFlags[i])
                {
                    var wrap = new VisualElement { };
                    wrap.AddToClassList("tab-wrap"); wrap.Add(b);
                    var dot = new VisualElement { }; // 받을 보상이 있으면 빨간 점
                    dot.AddToClassList("tab-dot"); dot.pickingMode = PickingMode.Ignore;
                    wrap.Add(dot);
                    tabs.Add(wrap);
                }
                else tabs.Add(b);
            }
            _sheetTool.Add(tabs);

            if (_questTab == 0)
            {
                var qi = _s.quest;
                // An empty list shows the hint. This also keeps the ring fraction below from
                // dividing by zero.
                if (qi == null || qi.list == null || qi.list.Length == 0) { _sheetBody.Add(HintRow("퀘스트를 불러오는 중…")); return; }
                int claimed = 0; foreach (var it in qi.list) if (it.claimed) claimed++;

                var hero = new VisualElement { };
                hero.AddToClassList("q-hero");
                // The ring is filled by the claimed fraction, for example 2 of 3 gives about 0.67.
                var ring = new Ring((float)claimed / qi.list.Length, new Color(1f, 0.9f, 0f), 56f);
                ring.AddToClassList("q-ring");
                var rt = new Label(claimed + "/" + qi.list.Length) { }; rt.AddToClassList("q-ring-t");
                ring.Add(rt);
                hero.Add(ring);
                var htxt = new VisualElement { };
                htxt.AddToClassList("q-hero-txt");
                var t1 = new Label("오늘 퀘스트") { }; t1.AddToClassList("q-hero-t");
                htxt.Add(t1);
                // 한국 시간 자정 초기화까지 남은 시간
                var nowKst = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));
                // Subtracting the current wall-clock time in KST from the next KST midnight gives
                // the time left. At 22:30 this is 1h30m, shown as "1시간 30분 남음". At 23:45 the hour
                // part is 0, so only "45분 남음" is shown.
                var midnight = nowKst.Date.AddDays(1);
                var left = midnight - nowKst.DateTime;
                var s1 = new Label("셋 다 하면 " + Items.NameOf(qi.allReward) + (qi.allRewardCount > 1 ? " ×" + qi.allRewardCount : "") + " · " + (left.Hours > 0 ? left.Hours + "시간 " : "") + left.Minutes + "분 남음") { };
                s1.AddToClassList("q-hero-s");
                htxt.Add(s1);
                hero.Add(htxt);
                bool allCan = qi.allDone && !qi.allClaimed;
                // The button is enabled only when every quest is done and the bonus is unclaimed.
                // A click plays the mark effect on the header, then hands the "all" claim and
                // OpenQuests2 to Act.
                var go = new Button(() => { if (allCan) { QfxMark(hero, false); Act(() => _chat.QuestClaim("all"), OpenQuests2); } }) { text = qi.allClaimed ? "받음" : allCan ? "보상 받기" : claimed + " / " + qi.list.Length };
                go.AddToClassList("q-hero-btn");
                if (allCan) go.AddToClassList("q-hero-btn-on");
                go.SetEnabled(allCan);
                hero.Add(go);
                _sheetBody.Add(hero);
                foreach (var it in qi.list) _sheetBody.Add(QuestRow(it));
            }
            else
            {
                var at = _s.attend;
                // The table is indexed from 0 to cells-1 below, so it needs at least cells
                // entries.
                if (at == null || at.cells <= 0 || at.table == null) { _sheetBody.Add(HintRow("출석을 불러오는 중…")); return; }
                var ahead = new VisualElement { };
                ahead.AddToClassList("inv2-sec");
                var ah = new Label(at.month + "월 출석  " + Tinted(at.count + " / " + at.cells, new Color(0.42f, 0.48f, 0.53f))) { };
                ah.AddToClassList("inv2-sec-t");
                ahead.Add(ah);
                _sheetBody.Add(ahead);
                // Today counts as a remaining day only while it is not yet attended: in a 30-day
                // month on day 28 before attending, this gives 3.
                int daysLeft = at.daysInMonth - at.dayOfMonth + (at.today ? 0 : 1);
                int cellsLeft = at.cells - at.count;
                // When more cells remain than days, the label shows how far this month can reach.
                // With 28 cells, count 20 and 3 days left it shows "(이달은 23칸까지)".
                var room = new Label("빠진 날은 건너뛰고 다음 칸부터 이어집니다 · " + (cellsLeft > 0 ? "남은 " + cellsLeft + "칸 · 이달 남은 " + daysLeft + "일" + (cellsLeft > daysLeft ? " (이달은 " + (at.count + daysLeft) + "칸까지)" : "") : "이달 칸을 다 채웠어요, 다음 달 1일에 새로")) { };
                room.AddToClassList("q-p"); room.style.whiteSpace = WhiteSpace.Normal; room.style.marginBottom = 4f; _sheetBody.Add(room);
                // 출석 칸 줄 — 받은 칸, 오늘 칸, 7일째·마지막 칸 표시
                var strip = new VisualElement { };
                strip.AddToClassList("att-strip");
                VisualElement todayEl = null;
                // After attending, the marked cell is the one just stamped, and before, it is the
                // next empty one. When every cell is filled and today is not attended, next is
                // cells+1, so no cell is marked and todayEl stays null.
                int next = at.today ? at.count : at.count + 1; // 이번에 찍힐 칸 (1..cells)
                for (int d = 1; d <= at.cells; d++)
                {
                    var rw = at.table[d - 1];
                    var cell = new VisualElement { };
                    cell.AddToClassList("att-cell");
                    bool on = d <= at.count, isToday = d == next && d <= at.cells;
                    if (on) cell.AddToClassList("att-on");
                    if (isToday) { cell.AddToClassList("att-today"); todayEl = cell; }
                    // The last cell is drawn large, and every seventh other cell is drawn special.
                    if (d == at.cells) cell.AddToClassList("attend-big");
                    else if (d % 7 == 0) cell.AddToClassList("attend-special");
                    if (rw.id == "gold") cell.Add(GoldCoin(18f));
                    else { var a = new ItemArt(rw.id, 18f); a.pickingMode = PickingMode.Ignore; cell.Add(a); }
                    var dn = new Label(d + (isToday && !at.today ? "★" : "")) { }; dn.AddToClassList("attend-dl"); dn.pickingMode = PickingMode.Ignore; cell.Add(dn);
                    // Gold counts are shown in thousands by integer division, so 2500 becomes
                    // "2k". Other rewards show "×n", and a count of 1 gets no label.
                    if (rw.n > 1) { var n = new Label(rw.id == "gold" ? rw.n / 1000 + "k" : "×" + rw.n) { }; n.AddToClassList("attend-n"); n.pickingMode = PickingMode.Ignore; cell.Add(n); }
                    _tip.Attach(cell, d + "칸째: " + RewardName(rw));
                    if (on) { var st = new Icon(IconKind.Check, 20f) { Tint = new Color32(224, 57, 57, 255) }; st.AddToClassList("att-stamp"); st.pickingMode = PickingMode.Ignore; cell.Add(st); }
                    strip.Add(cell);
                }
                _sheetBody.Add(strip);
                var bonus = new VisualElement { };
                bonus.AddToClassList("attend-bonus");
                bonus.style.marginTop = 0f; bonus.style.marginBottom = 8f;
                // The days until the next multiple of streakEvery: with 7 and a streak of 5 it is
                // 2. At a streak of 7 it is 7, but hitDay is then true and the text uses that
                // instead. A streakEvery of 0 gives 0 and no hit day.
                int toMilestone = at.streakEvery > 0 ? at.streakEvery - at.streak % at.streakEvery : 0;
                bool hitDay = at.streakEvery > 0 && at.streak > 0 && at.streak % at.streakEvery == 0;
                // The streak box is highlighted when there is a streak and it is on a milestone or
                // at most two days from one.
                bonus.Add(AttendBonusBox("연속 " + at.streakEvery + "일", at.streakBonus,
                    at.streak <= 0 ? "오늘 출석하면 1일째" : "지금 연속 " + at.streak + "일째" + (hitDay && at.today ? " — 받았어요!" : (toMilestone == 1 || hitDay) ? " — 오늘 출석하면!" : " · " + toMilestone + "일 남음"),
                    at.streak > 0 && (hitDay || toMilestone <= 2)));
                bonus.Add(AttendBonusBox("개근 " + at.cells + "일", at.perfectBonus, at.perfectOk ? (at.count >= at.cells ? "이달 개근 달성!" : "아직 하루도 안 빠졌어요") : "이달은 빠진 날이 있어요", at.perfectOk));
                _sheetBody.Add(bonus);

                // After attending, this is the cell just stamped (index count-1). Before
                // attending, it is the next cell (index count). It is null when nothing is stamped
                // yet or every cell is already filled.
                var todayReward = at.today ? (at.count > 0 ? at.table[at.count - 1] : null) : (at.count < at.cells ? at.table[at.count] : null);
                var row = new VisualElement { };
                row.AddToClassList("q-row");
                var tile = new VisualElement { };
                tile.AddToClassList("q-tile");
                // Without a reward the tile falls back to the "scroll" art.
                if (todayReward != null) { if (todayReward.id == "gold") tile.Add(GoldCoin(22f)); else tile.Add(new ItemArt(todayReward.id, 22f)); } else tile.Add(new ItemArt("scroll", 22f));
                row.Add(tile);
                var info = new VisualElement { };
                info.AddToClassList("q-col");
                var t = new Label(!at.today ? (todayReward == null ? "이달 칸은 다 채웠어요 — 연속 보너스만" : (at.count + 1) + "칸째 — " + RewardName(todayReward)) : (todayReward != null ? "오늘 받음 — " + RewardName(todayReward) : "오늘 출석 완료")) { };
                t.AddToClassList("q-t");
                info.Add(t);
                var pg = new Label(!at.today ? (at.count + 1 == at.cells ? "이달 마지막 칸 — 프리즘 원석" : "연속 " + at.streak + "일 · 오늘 출석하면 " + (at.streak + 1) + "일") : "내일 또 만나요") { };
                pg.AddToClassList("q-p");
                info.Add(pg);
                row.Add(info);
                // The stamp effect targets the marked cell when there is one and the row
                // otherwise. The Attend call and OpenQuests2 are then handed to Act.
                var btn = new Button(() => { QfxMark(todayEl ?? row, todayEl != null); Act(() => _chat.Attend(), OpenQuests2); }) { text = at.today ? "완료" : "출석" };
                btn.AddToClassList("q-claim");
                // The button stays disabled once today is attended, and the extra class restyles
                // it.
                btn.SetEnabled(!at.today);
                if (at.today) btn.AddToClassList("q-claim-off");
                row.Add(btn);
                row.style.borderBottomWidth = 0;
                _sheetBody.Add(row);
            }
        }
    }
}
