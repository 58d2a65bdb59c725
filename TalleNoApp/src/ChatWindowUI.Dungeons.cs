/*
 * Builds the UI Toolkit content for the dispatch sheet's carts tab and for the dungeon sheet. It
 * also turns server replies about dispatches and cart robbing into system lines, notifications and
 * redraws. CartsBody and OpenDungeons read the cached state in _s and append elements to
 * _sheetBody, and OpenDungeons also appends to _sheetTool after calling OpenSheet. Every selection
 * button stores its index in a field such as _dgTab, _dgSel, _wdSel, _wdSun or _raidSel and calls
 * OpenDungeons again, which rebuilds the whole sheet from that state. DispatchArrived handles
 * state updates: it redraws the open carts tab, then reports results, with returned dispatches
 * taking precedence. Server actions go through Act with calls on _chat.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        /// <summary>
        /// 광차 탭 — 아직 걷지 않은 남의 광차 목록과 털기 버튼.
        /// </summary>
        void CartsBody(DispatchView view) {
            // The rules hint is added before any state check, so it shows even while the list is
            // loading or empty.
            _sheetBody.Add(HintRow("아직 걷지 않은 광차에서 한 종류를 골라 그 무더기의 30%를 가져옵니다. 누르면 5분을 버텨야 하고, 그 사이 주인이 막으면 빈손입니다."));
            // A null carts array means the list has not arrived yet; an empty array is a loaded
            // list with nothing in it and gets the empty card below.
            if (_s.carts == null) {
                _sheetBody.Add(HintRow("불러오는 중…"));
                return;
            }
            if (_s.carts.Length == 0) {
                var empty = new VisualElement();
                empty.AddToClassList("disp-cart");
                empty.AddToClassList("disp-cart-empty");
                var emptyTitle = new Label("아직 아무 광차도 없습니다");
                emptyTitle.AddToClassList("disp-cart-t");
                empty.Add(emptyTitle);
                var emptyHint = new Label("누군가의 파견이 돌아와 광차에 실리면 여기 뜹니다.");
                emptyHint.AddToClassList("disp-hint");
                empty.Add(emptyHint);
                _sheetBody.Add(empty);
                return;
            }
            foreach (CartRow cart in _s.carts) {
                var row = new VisualElement();
                row.AddToClassList("disp-slot");
                row.AddToClassList("disp-cartrow");
                if (!cart.can) row.AddToClassList("disp-locked");
                var face = new VisualElement();
                face.AddToClassList("disp-face");
                // The avatar shows only the first character of the name, or "?" when the name is
                // an empty string.
                var faceText = new Label(cart.name.Length > 0 ? cart.name.Substring(0, 1) : "?");
                faceText.AddToClassList("disp-face-t");
                face.Add(faceText);
                row.Add(face);
                var text = new VisualElement();
                text.style.flexGrow = 1f;
                var nameLabel = new Label(cart.name);
                nameLabel.AddToClassList("disp-slot-t");
                if (!cart.can && !cart.mine) nameLabel.AddToClassList("disp-off");
                text.Add(nameLabel);
                // With items in the cart the line shows the count and aged time; a cart that
                // cannot be robbed also gets either the wait until it opens (when waitSec > 0) or
                // the server's why text. For example, can false and waitSec 0 appends " · " plus
                // why.
                string sub = cart.n > 0
                    ? "광차에 " + cart.n + "개 · 숙성 " + Span(cart.agedSec) + (cart.can ? "" : cart.waitSec > 0 ? " · " + Span(cart.waitSec) + " 뒤부터" : " · " + cart.why)
                    : "광차가 비었습니다";
                // When the player is robbing this cart, the line is replaced entirely: a Clock
                // countdown while mineLeftSec > 0, otherwise a note that the result is pending.
                if (cart.mine)
                    sub = cart.mineLeftSec > 0 ? "내가 터는 중 · " + Clock(cart.mineLeftSec) + " 남음" : "내가 터는 중 · 곧 결과가 옵니다";
                var subLabel = new Label(sub);
                subLabel.AddToClassList("disp-hint");
                if (cart.mine) subLabel.AddToClassList("disp-mine-t");
                text.Add(subLabel);
                row.Add(text);
                // A cart the player is already robbing gets a status pill instead of a button; the
                // rob button appears only when the cart allows it and the dispatch view still has
                // rob attempts left (robLeft > 0).
                if (cart.mine) {
                    var pill = new Label(cart.mineLeftSec > 0 ? "뒤지는 중" : "정산 중");
                    pill.AddToClassList("disp-mine-pill");
                    row.Add(pill);
                    if (cart.mineLeftSec > 0) {
                        // 카운트가 끝나면 정산 중으로 바꾸고 잠시 뒤 서버에 결과를 묻는다
                        Cd(subLabel, cart.mineLeftSec, 0, 0f, " 남음", "내가 터는 중 · ", () => {
                            subLabel.text = "내가 터는 중 · 곧 결과가 옵니다";
                            pill.text = "정산 중";
                            // The result request waits 1.5 seconds after the countdown reaches
                            // zero, and it is skipped when the player is logged out or the window
                            // is frozen.
                            subLabel.schedule.Execute(() => {
                                if (_loggedIn && !_frozen) _chat.Tick();
                            }).ExecuteLater(1500);
                        });
                    }
                } else if (cart.can && _s.dispatch != null && _s.dispatch.robLeft > 0) {
                    // The name is copied into a local so the button's closure calls Rob for this
                    // row's cart.
                    string who = cart.name;
                    var rob = new Button(() => Act(() => _chat.Rob(who), OpenDispatch)) { text = "털기" };
                    rob.AddToClassList("disp-rob");
                    row.Add(rob);
                }
                var box = new VisualElement();
                box.AddToClassList("disp-slot");
                box.AddToClassList("disp-cartbox");
                if (cart.mine) box.AddToClassList("disp-cart-rob");
                else if (!cart.can) box.AddToClassList("disp-locked");
                // The slot and locked styling now lives on the outer box, so the inner row keeps
                // only its row class and the locked look is not applied twice.
                row.RemoveFromClassList("disp-slot");
                row.RemoveFromClassList("disp-locked");
                box.Add(row);
                // Item chips are added only when the cart lists at least one item; a null or empty
                // items array leaves the box with just the row.
                if (cart.items != null && cart.items.Length != 0) {
                    var chips = new VisualElement();
                    chips.AddToClassList("disp-chips");
                    foreach (CartItem item in cart.items) chips.Add(ItemChip(item.id, item.n));
                    box.Add(chips);
                }
                _sheetBody.Add(box);
            }
        }

        /// <summary>
        /// 파견·광차 관련 서버 응답 — 광차 탭을 다시 그리고 복귀/털기 결과를 알린다.
        /// </summary>
        void DispatchArrived(GameState s) {
            // A null state is ignored, so nothing is redrawn or announced.
            if (s == null) return;
            // The carts tab counts as open only when cart data arrived and the dispatch sheet
            // ("disp") is showing tab index 1.
            bool cartsOpen = s.carts != null && _sheetKey == "disp" && _dispTab == 1;
            // Fast path: with no rob result and no returned dispatch to announce, redrawing the
            // open tab is all that happens.
            if (cartsOpen && (s.robTook == null || string.IsNullOrEmpty(s.robTook.name))
                && (s.dispatchDone == null || s.dispatchDone.Length == 0)) {
                DrawDispatch();
                return;
            }
            if (cartsOpen) DrawDispatch();
            // Returned dispatches take precedence: this branch returns, so cart, block, start and
            // rob messages in the same state are not shown.
            if (s.dispatchDone != null && s.dispatchDone.Length != 0) {
                DispatchDone first = s.dispatchDone[0];
                var sb = new StringBuilder();
                if (first.items != null) {
                    // The summary lists at most the first three items of the first returned
                    // dispatch. For example, four items and three dispatches give "A 5 · B 2 · C 1
                    // · 외 2곳".
                    for (int i = 0; i < first.items.Length && i < 3; i++) {
                        if (i > 0) sb.Append(" · ");
                        sb.Append(Items.NameOf(first.items[i].id)).Append(' ').Append(first.items[i].n);
                    }
                }
                if (s.dispatchDone.Length > 1)
                    sb.Append(sb.Length > 0 ? " · " : "").Append("외 ").Append(s.dispatchDone.Length - 1).Append("곳");
                // The notification image is the first item's art, or null when the first dispatch
                // brought no items; an empty summary falls back to a fixed text.
                NotifyOut("disp", "파견 복귀 — " + first.name, "파견 복귀", sb.Length > 0 ? sb.ToString() : "광차에 실렸어요",
                    first.items != null && first.items.Length != 0 ? ItemArt.Tex(first.items[0].id) : null);
                ShowDispatchResult(s.dispatchDone);
                return;
            }
            // mature is a fraction shown as a rounded percent; 0.734 becomes 73%.
            if (s.cartGot != null && s.cartGot.ok)
                Sys("광차를 걷었습니다 (" + Mathf.RoundToInt(s.cartGot.mature * 100f) + "%).");
            if (s.robBlocked != null && !string.IsNullOrEmpty(s.robBlocked.name))
                Sys(s.robBlocked.name + " 님을 쫓아냈습니다.");
            if (s.robStarted != null && !string.IsNullOrEmpty(s.robStarted.name))
                Sys(s.robStarted.name + " 님의 광차를 뒤집니다. 5분을 버텨야 합니다.");
            // A finished rob is reported, and the cart list is requested again only if the carts
            // tab is open and the session is logged in and not frozen.
            if (s.robTook != null && !string.IsNullOrEmpty(s.robTook.name)) {
                ShowRobResult(s.robTook);
                if (_sheetKey == "disp" && _dispTab == 1 && _loggedIn && !_frozen) _chat.Carts();
            }
        }

        /// <summary>
        /// A rob counts as successful when it returned at least one item, and only the first item
        /// is named; an empty or null list means the owner caught the player.
        /// </summary>
        void ShowRobResult(RobInfo r) {
            bool got = r.items != null && r.items.Length != 0;
            // Simple mode gets a shorter line and no result card.
            if (Simple) {
                Sys(got ? "가져왔습니다 — " + Items.NameOf(r.items[0].id) + " " + r.items[0].n + "개" : r.name + " 님에게 들켰습니다. 빈손입니다.");
                return;
            }
            Sys(got ? r.name + " 님의 광차에서 " + Items.NameOf(r.items[0].id) + " " + r.items[0].n + "개를 가져왔습니다." : r.name + " 님에게 들켰습니다. 빈손입니다.");
            RobResultCard(r);
        }

        /// <summary>
        /// Writes one system line per returned dispatch: place name, optional event name, then each
        /// item and its count separated by commas.
        /// </summary>
        void ShowDispatchResult(DispatchDone[] list) {
            foreach (DispatchDone done in list) {
                var sb = new StringBuilder();
                sb.Append(done.name).Append("에서 돌아왔습니다");
                if (!string.IsNullOrEmpty(done.eventName)) sb.Append(" — ").Append(done.eventName);
                if (done.items != null) {
                    sb.Append(" · ");
                    for (int i = 0; i < done.items.Length; i++) {
                        if (i > 0) sb.Append(", ");
                        sb.Append(Items.NameOf(done.items[i].id)).Append(' ').Append(done.items[i].n);
                    }
                }
                Sys(sb.ToString());
            }
            // The return effect plays once for the whole list, and only outside Simple mode.
            if (!Simple) DispatchReturnFx(list);
        }

        /// <summary>
        /// 던전 시트 — 던전 / 요일 던전 / 레이드 세 갈래.
        /// </summary>
        void OpenDungeons() {
            // _reopen is set to this method so the sheet can be rebuilt with the same selections
            // later.
            OpenSheet("던전", null);
            _reopen = OpenDungeons;
            DungeonView dv = _s.dungeon;
            // Until the dungeon list arrives, the sheet shows only a loading hint and no tabs.
            if (dv == null || dv.list == null || dv.list.Length == 0) {
                _sheetBody.Add(HintRow("던전을 불러오는 중…"));
                return;
            }
            WeekView week = dv.week;
            // A stale selection is reset to the first dungeon when the list has shrunk below the
            // saved index.
            if (_dgSel >= dv.list.Length) _dgSel = 0;
            // The weekday tab falls back to the normal tab when there is no weekday data. This
            // also ensures that week and week.days are non-null whenever _dgTab is 1 below.
            if (_dgTab == 1 && (week == null || week.days == null || week.days.Length == 0)) _dgTab = 0;

            var pills = new VisualElement();
            pills.AddToClassList("bag-tabs");
            // The weekday tab shows weekday runs left against the daily limit; the other tabs show
            // today's runs and ticket count. A pill turns red when its runs are used up.
            if (_dgTab == 1) {
                var left = new Label("요일 " + week.left + " / " + week.perDay);
                left.AddToClassList("bag-tab");
                left.AddToClassList(week.left > 0 ? "bag-tab-on" : "dg-pill-red");
                pills.Add(left);
            } else {
                var left = new Label("오늘 " + dv.left + " / " + dv.perDay);
                left.AddToClassList("bag-tab");
                left.AddToClassList(dv.left > 0 ? "bag-tab-on" : "dg-pill-red");
                pills.Add(left);
                var tickets = new Label("입장권 " + dv.tickets);
                tickets.AddToClassList("bag-tab");
                // The ticket pill is highlighted only when daily runs are gone and tickets remain,
                // which is when the next entry would spend a ticket.
                if (dv.left == 0 && dv.tickets > 0) tickets.AddToClassList("bag-tab-on");
                tickets.style.marginLeft = 4f;
                pills.Add(tickets);
            }
            _sheetTool.Add(pills);

            {
                var seg = new VisualElement();
                // Local builder for one segment button. Clicking the active segment does nothing;
                // any other segment stores its tab and rebuilds the sheet. The dot marks the
                // weekday segment when it is not open and weekday runs remain.
                void Seg(int tab, string label, bool dot) {
                    var segBtn = new Button(() => {
                        if (_dgTab == tab) return;
                        _dgTab = tab;
                        OpenDungeons();
                    }) { text = label };
                    segBtn.AddToClassList("dg-seg-b");
                    if (_dgTab == tab) segBtn.AddToClassList("dg-seg-on");
                    if (dot) {
                        var dotEl = new VisualElement();
                        dotEl.AddToClassList("dg-seg-dot");
                        dotEl.pickingMode = PickingMode.Ignore;
                        segBtn.Add(dotEl);
                    }
                    seg.Add(segBtn);
                }
                seg.AddToClassList("dg-seg");
                Seg(0, "던전", false);
                // The weekday segment is offered only when the week has at least one day, which
                // matches the fallback above.
                if (week != null && week.days != null && week.days.Length != 0)
                    Seg(1, "요일 던전", _dgTab != 1 && week.left > 0);
                Seg(2, "레이드", false);
                _sheetBody.Add(seg);
            }

            // stats is a value type passed by ref, so the changes DgStat makes to it stay in this
            // local.
            DgStatRow stats;
            stats.row = new VisualElement();
            stats.row.AddToClassList("dg-stats");
            DgStat("공격력", dv.atk.ToString("0.#"), "골드 획득량", false, ref stats);
            DgStat("크리티컬", (dv.crit * 100f).ToString("0.#") + "%", "×" + dv.critMul.ToString("0.#"), false, ref stats);
            // Times under 60 seconds show as seconds, otherwise as whole minutes by integer
            // division; 90 becomes "1분".
            DgStat("제한 시간", dv.timeSec < 60 ? dv.timeSec + "초" : dv.timeSec / 60 + "분", dv.timeSec + "대", true, ref stats);
            _sheetBody.Add(stats.row);

            // The raid tab shows a two-tab strip; _raidSel 1 draws the guild raid, and any other
            // value draws the normal raid.
            if (_dgTab == 2) {
                _sheetBody.Add(DgStrip(new List<Button> { RaidTab(), GuildRaidTab() }, _raidSel, 2, true));
                if (_raidSel == 1) {
                    GuildRaidBody();
                    return;
                }
                RaidBody(dv);
                return;
            }

            if (_dgTab == 1) {
                // todayIdx ends as the last day flagged today, or 0 if none is.
                int todayIdx = 0;
                for (int i = 0; i < week.days.Length; i++)
                    if (week.days[i].today) todayIdx = i;
                // A negative or out-of-range _wdSel means no explicit pick, so the strip follows
                // today.
                int pick = _wdSel < 0 || _wdSel >= week.days.Length ? todayIdx : _wdSel;
                var dayTabs = new List<Button>();
                for (int i = 0; i < week.days.Length; i++) {
                    WeekDay day = week.days[i];
                    int idx = i;
                    // The "*" day uses the "w_all" art id. dow is clamped to 0–6 before indexing
                    // DowName, so an odd value cannot index outside the array.
                    var dayTab = DungeonTabButton(day.id == "*" ? "w_all" : day.id, day.name,
                        day.today ? "오늘" : DowName[Mathf.Clamp(day.dow, 0, 6)], i == pick,
                        () => { _wdSel = idx; OpenDungeons(); }, day.today ? "dg-tab-b-today" : null);
                    if (!day.today) dayTab.AddToClassList("dg-tab-dim");
                    dayTabs.Add(dayTab);
                }
                _sheetBody.Add(DgStrip(dayTabs, pick, 1, false));
                WeekDay sel = week.days[pick];
                DungeonInfo weekCur = null;
                if (sel.id == "*") {
                    // 모든 요일 던전이 열리는 날 — 어느 던전인지 한 번 더 고른다
                    var sunRow = new VisualElement();
                    sunRow.AddToClassList("bag-tabs");
                    sunRow.style.marginTop = 8f;
                    sunRow.style.justifyContent = Justify.Center;
                    for (int i = 0; i < week.list.Length; i++) {
                        int idx = i;
                        var sunBtn = new Button(() => { _wdSun = idx; OpenDungeons(); }) { text = week.list[i].name };
                        sunBtn.AddToClassList("bag-tab");
                        // _wdSun is clamped when it is read but never written back, so a later,
                        // longer list can still honour the old pick.
                        if (i == Mathf.Clamp(_wdSun, 0, week.list.Length - 1)) sunBtn.AddToClassList("bag-tab-on");
                        sunBtn.style.marginRight = 4f;
                        sunRow.Add(sunBtn);
                    }
                    _sheetBody.Add(sunRow);
                    weekCur = week.list[Mathf.Clamp(_wdSun, 0, week.list.Length - 1)];
                } else {
                    // The dungeon is matched by id, and the last match wins; with no match weekCur
                    // stays null and the loading hint is shown instead.
                    foreach (DungeonInfo info in week.list)
                        if (info.id == sel.id) weekCur = info;
                }
                if (weekCur == null) {
                    _sheetBody.Add(HintRow("요일 던전을 불러오는 중…"));
                    return;
                }
                // The selected day's today flag and weekday name decide below whether the entry
                // button is enabled and what it says.
                DungeonBody(dv, weekCur, true, sel.today, DowName[Mathf.Clamp(sel.dow, 0, 6)]);
                return;
            }

            {
                var tabs = new List<Button>();
                for (int i = 0; i < dv.list.Length; i++) {
                    DungeonInfo info = dv.list[i];
                    int idx = i;
                    var tab = DungeonTabButton(info.id, info.name, info.locked ? "Lv." + info.needLv : null, i == _dgSel,
                        () => { _dgSel = idx; OpenDungeons(); }, null);
                    if (info.locked) tab.AddToClassList("dg-tab-dim");
                    tabs.Add(tab);
                }
                // Normal dungeons: locked entries still get a tab, dimmed and labelled with their
                // required level, and can be viewed but not entered.
                _sheetBody.Add(DgStrip(tabs, _dgSel, 0, false));
                DungeonBody(dv, dv.list[_dgSel], false, true, null);
            }
        }

        /// <summary>
        /// 고른 던전 한 곳 — 보스 카드, 최고 기록 게이지와 보상 아이콘, 입장 버튼.
        /// </summary>
        void DungeonBody(DungeonView dv, DungeonInfo cur, bool week, bool today, string dow) {
            // The record shown is the larger of best and last, clamped to 0–1 so that the gauge
            // width stays within 0–100%.
            float best = Mathf.Clamp01(Mathf.Max(cur.best, cur.last));
            // A non-positive time limit falls back to 60.
            int time = dv.timeSec > 0 ? dv.timeSec : 60;
            // The expected percent is 100 × time / est, capped at 100. For example, time 60 and
            // est 80 give 75%, and est 0 gives 0%.
            int expect = cur.est > 0 ? Mathf.Min(100, Mathf.RoundToInt(100f * time / cur.est)) : 0;

            var hero = new VisualElement();
            hero.AddToClassList("dg-hero");
            hero.AddToClassList("dg-" + cur.id);
            if (week) hero.AddToClassList("dg-hero-week");
            var big = new VisualElement();
            big.AddToClassList("dg-hero-big");
            big.Add(new BossArt(cur.id, 70f));
            hero.Add(big);
            var txt = new VisualElement();
            txt.AddToClassList("enh-hero-txt");
            var nameLabel = new Label(cur.name);
            nameLabel.AddToClassList("enh-hero-name");
            txt.Add(nameLabel);
            string subText;
            if (week) {
                var days = new List<string>();
                if (cur.days != null)
                    foreach (int d in cur.days) days.Add(DowName[Mathf.Clamp(d, 0, 6)]);
                // "일" is always appended after the listed days, so every weekday dungeon also
                // reads as open on that day.
                days.Add("일");
                subText = cur.boss + " · " + string.Join("·", days) + "요일";
            } else {
                // The floor number is the dungeon's position in dv.list plus one, found by
                // reference; an entry not in the list would show 0층.
                subText = cur.boss + " · " + (Array.IndexOf(dv.list, cur) + 1) + "층";
            }
            var sub = new Label(subText);
            sub.AddToClassList("enh-hero-sub");
            txt.Add(sub);
            var hpRow = new VisualElement();
            hpRow.style.flexDirection = FlexDirection.Row;
            hpRow.style.alignItems = Align.FlexEnd;
            hpRow.style.marginTop = 3f;
            var hp = new Label((week ? "체력 ≈ " : "체력 ") + cur.hp.ToString("N0"));
            hp.AddToClassList("dg-hero-hp");
            hpRow.Add(hp);
            var mine = new Label(week ? "내게 맞춤" : "내 예상 " + expect + "%");
            mine.AddToClassList("enh-hero-d");
            mine.style.marginLeft = 6f;
            mine.style.marginBottom = 1f;
            hpRow.Add(mine);
            txt.Add(hpRow);
            hero.Add(txt);
            var bestBox = new VisualElement();
            bestBox.AddToClassList("dg-hero-best");
            // Without a record, the box shows a dash and "기록 없음".
            var bestValue = new Label(best > 0f ? Mathf.RoundToInt(best * 100f) + "%" : "—");
            bestValue.AddToClassList("dg-hero-bv");
            bestBox.Add(bestValue);
            var bestLabel = new Label(best > 0f ? "최고 기록" : "기록 없음");
            bestLabel.AddToClassList("dg-hero-bl");
            bestBox.Add(bestLabel);
            hero.Add(bestBox);
            _sheetBody.Add(hero);

            var gauge = new VisualElement();
            gauge.AddToClassList("dg-g");
            // The fill and the marker appear only with a record; the four ticks sit at 20%, 40%,
            // 60% and 80% either way.
            if (best > 0f) {
                var fill = new VisualElement();
                fill.AddToClassList("dg-g-fill");
                fill.style.width = Length.Percent(best * 100f);
                gauge.Add(fill);
            }
            for (int i = 1; i < 5; i++) {
                var tick = new VisualElement();
                tick.AddToClassList("dg-g-tick");
                tick.style.left = Length.Percent(i * 20f);
                gauge.Add(tick);
            }
            if (best > 0f) {
                var me = new VisualElement();
                me.AddToClassList("dg-g-me");
                me.style.left = Length.Percent(best * 100f);
                gauge.Add(me);
            }
            _sheetBody.Add(gauge);

            var icons = new VisualElement();
            icons.AddToClassList("dg-gauge-icons");
            var stacked = new Dictionary<int, int>(); // 같은 지점에 놓인 보상 수 — 겹치면 옆으로 민다
            if (cur.rewards != null) {
                foreach (DReward reward in cur.rewards) {
                    // Rewards are grouped by their threshold rounded to a percent, so 0.5 and
                    // 0.501 share key 50.
                    int key = Mathf.RoundToInt(reward.min * 100f);
                    int n;
                    stacked.TryGetValue(key, out n);
                    stacked[key] = n + 1;
                    // Position maps the threshold onto the gauge, with the icon centred by
                    // subtracting 11, and is kept within 0–326. Each earlier icon at the same key
                    // pushes the next one 24 right, or 24 left if that would pass 326. For
                    // example, min 1.0 gives 326 and then 302.
                    float x = Mathf.Clamp(348f * reward.min - 11f, 0f, 326f);
                    float left = x + n * 24f;
                    if (left > 326f) left = x - n * 24f;
                    var icon = new VisualElement();
                    icon.AddToClassList("dg-gauge-ic");
                    icon.style.left = left;
                    Color color = RewardColor(reward.id);
                    icon.style.borderTopColor = color;
                    icon.style.borderBottomColor = color;
                    icon.style.borderLeftColor = color;
                    icon.style.borderRightColor = color;
                    icon.Add(new ItemArt(RewardArt(reward.id), 16f));
                    if (reward.n > 1) {
                        var count = new Label("×" + reward.n);
                        count.AddToClassList("dg-gauge-n");
                        count.pickingMode = PickingMode.Ignore;
                        icon.Add(count);
                    }
                    // picked and icon are captured for the click. StopPropagation keeps the click
                    // from reaching parent elements, and RewardPop anchors to this icon.
                    DReward picked = reward;
                    icon.RegisterCallback<ClickEvent>(e => {
                        e.StopPropagation();
                        RewardPop(icon, cur, picked);
                    });
                    icons.Add(icon);
                }
            }
            _sheetBody.Add(icons);

            // The id is copied so the entry button's closure enters this dungeon.
            string id = cur.id;
            bool canGo;
            string goText, goSub;
            // A weekday dungeon can be entered only on its own day and while weekday runs remain;
            // on other days the button names the day it opens.
            if (week) {
                WeekView wv = dv.week;
                canGo = today && wv.left > 0;
                goText = !today ? dow + "요일에 열림" : wv.left > 0 ? "입장" : "오늘은 끝";
                goSub = !today ? "오늘은 다른 요일 던전" : wv.left > 0 ? "오늘 요일 던전 " + wv.left + "번" : "내일 다시";
            } else if (cur.locked) {
                canGo = false;
                goText = "Lv." + cur.needLv + " 부터";
                goSub = "레벨을 올리면 열립니다";
            } else {
                // Normal dungeons use daily runs first and then tickets, and the texts say which
                // one the next entry will spend.
                canGo = dv.left > 0 || dv.tickets > 0;
                goText = dv.left > 0 ? "입장" : dv.tickets > 0 ? "입장권으로 입장" : "오늘은 끝";
                goSub = dv.left > 0 ? "오늘 " + dv.left + "번 남음" : dv.tickets > 0 ? dv.tickets + "장 남음" : "내일 다시";
            }
            var go = new Button(() => Act(() => _chat.Dungeon(id), null));
            go.AddToClassList("enh-go");
            go.AddToClassList("shop-go");
            go.SetEnabled(canGo);
            var goTitle = new Label(goText);
            goTitle.AddToClassList("enh-go-t");
            go.Add(goTitle);
            var goCaption = new Label(goSub);
            goCaption.AddToClassList("enh-go-c");
            go.Add(goCaption);
            _sheetBody.Add(go);
            // The extra note appears only when an unlocked normal dungeon's next entry will spend
            // a ticket.
            if (!week && !cur.locked && dv.left == 0 && dv.tickets > 0) {
                var note = new Label("오늘 횟수를 다 썼습니다 · 입장권 한 장으로 한 번 더");
                note.AddToClassList("hint");
                note.style.unityTextAlign = TextAnchor.MiddleCenter;
                _sheetBody.Add(note);
            }
        }
    }
}
