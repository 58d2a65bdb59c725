/*
 * Builds three overlays on the UI Toolkit root: an equipment collection sheet grouped by slot with
 * per-slot tabs, a pulsing alert bar shown while the cart is being robbed, and a short animated
 * card showing a robbery's result. OpenCodex rebuilds the whole sheet on every call, and its tab
 * buttons call it again after storing the chosen tab in _codexTab. RobAlertRefresh creates the bar
 * and its 100 ms update job only once; later calls just toggle the bar's visibility and the block
 * button. RobResultCard waits while _gacha is set, then animates a card that removes itself.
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
        void OpenCodex()
        {
            OpenSheet("도감", null);
            _reopen = OpenCodex;
            // Before loading, only a hint row is shown, with no counter or tabs.
            if (!_s.loaded)
            {
                _sheetBody.Add(HintRow("들어와야 볼 수 있습니다."));
                return;
            }
            var own = OwnedIds();

            // 묶음은 희귀도가 아니라 장비 종류대로다.
            var buckets = new List<(string name, List<ItemDef> lst)>();
            {
                // 슬롯 번호 순서의 이름.
                string[] names = { "곡괭이", "장갑", "헬멧", "벨트", "목걸이", "펫", "코스튬", "신발" };
                // Only these slots become tabs, in this order. names is indexed by slot number, so
                // slot 2 comes before slot 1, and slots 5 and 6 get no tab.
                int[] order = { 0, 2, 1, 3, 4, 7 };
                foreach (var s in order)
                {
                    var lst = new List<ItemDef>();
                    foreach (var it in Items.All)
                        if (it.Kind == ItemKind.Equip && it.slot == s) lst.Add(it);
                    // Empty slots are dropped, so a tab index is a position in buckets, not a slot
                    // number.
                    if (lst.Count > 0) buckets.Add((names[s], lst));
                }
            }

            int total = 0, have = 0;
            // Items sort by CodexOrder of rarity, then price, then id. Two items with equal order
            // priced 100 and 50 list the 50 first. total and have count every bucketed item and
            // the owned ones among them.
            foreach (var b in buckets)
            {
                // 도감 차례(CodexOrder)대로, 같으면 싼 것부터, 값도 같으면 id 순.
                b.lst.Sort((x, y) => CodexOrder(x.rarity) == CodexOrder(y.rarity)
                    ? (x.price == y.price ? string.CompareOrdinal(x.id, y.id) : x.price.CompareTo(y.price))
                    : CodexOrder(x.rarity).CompareTo(CodexOrder(y.rarity)));
                total += b.lst.Count;
                foreach (var it in b.lst)
                    if (own.Contains(it.id)) have++;
            }
            {
                {
                    var tool = new VisualElement(); tool.AddToClassList("bag-tabs");
                    var cnt = new Label("획득 " + have + " / " + total);
                    cnt.AddToClassList("bag-tab"); cnt.AddToClassList("bag-tab-on"); tool.Add(cnt);
                    _sheetTool.Add(tool);
                    // _codexTab survives between calls, so it is reset when fewer buckets exist
                    // now; buckets[_codexTab] below relies on this.
                    if (_codexTab >= buckets.Count) _codexTab = 0;
                    // 분류 탭(곡괭이·헬멧·…).
                    var tabs = new VisualElement();
                    tabs.AddToClassList("bag-tabs"); tabs.AddToClassList("rank-tabs");
                    tabs.style.marginTop = 2;
                    for (int i = 0; i < buckets.Count; i++)
                    {
                        // k is a per-iteration copy of i, so each button's closure keeps its own
                        // tab index.
                        int k = i;
                        var b = buckets[i];
                        int got = 0;
                        foreach (var it in b.lst) if (own.Contains(it.id)) got++;
                        // A tab click rebuilds the entire sheet, recounting ownership from
                        // scratch.
                        var bt = new Button(() => { _codexTab = k; OpenCodex(); });
                        bt.text = b.name + " " + got + "/" + b.lst.Count;
                        bt.AddToClassList("bag-tab");
                        if (_codexTab == i) bt.AddToClassList("bag-tab-on");
                        tabs.Add(bt);
                    }
                    _sheetBody.Add(tabs);
                    // 칸 목록은 따로 스크롤한다.
                    var codexScroll = new ScrollView(ScrollViewMode.Vertical);
                    codexScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                    codexScroll.AddToClassList("codex-scroll");
                    var codexCat = buckets[_codexTab];
                    {
                        {
                            var body = new VisualElement(); body.AddToClassList("bag-grid");
                            foreach (var it in codexCat.lst)
                            {
                                bool mine = own.Contains(it.id);
                                // An unowned special item stays hidden: placeholder art, a generic
                                // tooltip and no click popup. An owned special shows normally.
                                bool sp = it.rarity == (int)Rarity.스페셜 && !mine;
                                var cell = MakeCell(sp ? Items.Unknown(Rarity.스페셜) : it.id, null, 0, 28);
                                cell.AddToClassList("bag-cell");
                                if (!mine) cell.AddToClassList("codex-dim");
                                // Copied for the click closure below.
                                string itemId = it.id;
                                _tip.Attach(cell, sp ? "??? — 스페셜 장비" : it.name + " · " + Rarities.Name((Rarity)it.rarity) + (mine ? "" : " · 미보유"));
                                if (!sp) cell.RegisterCallback<ClickEvent>(e =>
                                {
                                    // Stops the click reaching parent elements of the cell.
                                    e.StopPropagation();
                                    var pop = MakePop(itemId, 0, null, true);
                                    pop.AddToClassList("confirm"); pop.style.width = 340;
                                    // The popup gets only a close button, which goes through
                                    // ClosePop.
                                    var close = PopButton("닫기", ClosePop);
                                    close.AddToClassList("confirm-no");
                                    pop.Add(close);
                                    RowifyButtons(pop); CenterOnRoot(pop);
                                }, TrickleDown.NoTrickleDown);
                                body.Add(cell);
                            }
                            codexScroll.Add(body);
                            _sheetBody.Add(codexScroll);
                        }
                    }
                }
            }
        }

        /// <summary>광차가 털리는 중이면 공지 칸 아래에 경보 바를 띄운다.</summary>
        void RobAlertRefresh()
        {
            // The bar is hidden, not destroyed, when logged out, when no robbery is running, when
            // _lupinOn is set, or while the dispatch sheet is open, so it can be reused.
            if (!_loggedIn || !CartUnderRob() || _lupinOn || _sheetKey == "disp")
            {
                if (_robAlert != null) _robAlert.style.display = DisplayStyle.None;
                return;
            }
            if (_robAlert == null)
            {
                _robAlert = new VisualElement(); _robAlert.AddToClassList("rob-alert");
                _robAlert.style.position = Position.Absolute;
                var ic = new Label("!"); ic.AddToClassList("rob-alert-ic");
                // 바 전체가 눌리게 — 글자는 클릭을 받지 않는다.
                ic.pickingMode = PickingMode.Ignore;
                _robAlert.Add(ic);
                _robAlertT = new Label(""); _robAlertT.AddToClassList("rob-alert-t");
                _robAlertT.pickingMode = PickingMode.Ignore;
                _robAlert.Add(_robAlertT);
                // The follow-up is chosen at click time: OpenDispatch only when the dispatch sheet
                // is the open one, otherwise null.
                _robAlertB = new Button(() => Act(() => _chat.CartBlock(),
                    _sheetKey == "disp" ? OpenDispatch : null)) { text = "막기" };
                _robAlertB.AddToClassList("rob-alert-b");
                _robAlert.Add(_robAlertB);
                // 막기 버튼 말고 바 어디를 눌러도 파견 창을 연다.
                _robAlert.RegisterCallback<ClickEvent>(e =>
                {
                    // The block button's own handler takes this click. Any other spot on the bar
                    // opens dispatch.
                    if (e.target == _robAlertB) return;
                    e.StopPropagation(); OpenDispatch();
                }, TrickleDown.NoTrickleDown);
            }
            // The bar is re-added if it is no longer a child of _root, then raised so it draws
            // above the root's other children.
            if (_robAlert.parent != _root) _root.Add(_robAlert);
            _robAlert.BringToFront();
            _robAlert.style.display = DisplayStyle.Flex;
            // 막기는 남은 횟수가 있을 때만 켠다.
            var gd2 = _s.dispatch;
            // Without dispatch data, or with no blocks left, the button is disabled.
            _robAlertB.SetEnabled(gd2 != null && gd2.blockLeft > 0);
            // Only one job is ever created. It runs every 100 ms from then on, apart from later
            // refreshes, and hides the bar itself once time runs out.
            if (_robAlertJob == null)
                _robAlertJob = _robAlert.schedule.Execute(() =>
                {
                    // Formatted as m:ss, so 125 seconds left shows 2:05.
                    int left = RobLeft();
                    if (left <= 0 || _sheetKey == "disp" || _lupinOn)
                    { _robAlert.style.display = DisplayStyle.None; return; }
                    _robAlert.style.display = DisplayStyle.Flex;
                    // 남은 시간 m:ss
                    _robAlertT.text = "누가 광차를 뒤지고 있어요 · <b>" + (left / 60) + ":"
                        + (left % 60).ToString("00") + "</b>";
                    // 공지(notice) 칸 바로 아래에 붙인다.
                    var notice = _root.Q<VisualElement>("notice");
                    // A zero width means the notice has not been laid out yet, so the previous
                    // position is kept. World bounds are turned into root-local offsets: 8 px
                    // inset on each side, 6 px below the notice's bottom.
                    if (notice != null && notice.worldBound.width > 0)
                    {
                        var rb = _root.worldBound; var nb = notice.worldBound;
                        _robAlert.style.left = nb.x - rb.x + 8f;
                        _robAlert.style.width = nb.width - 16f;
                        _robAlert.style.top = nb.yMax - rb.y + 6f;
                    }
                    // p swings between 0 and 1 about once a second (6 rad/s), moving the border's
                    // green channel between 0.45 and 0.70.
                    float p = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 6f);
                    _robAlert.style.borderLeftColor = _robAlert.style.borderRightColor
                        = _robAlert.style.borderTopColor = _robAlert.style.borderBottomColor
                        = new Color(1f, 0.45f + 0.25f * p, 0.4f, 1f);
                }).Every(100);
        }

        // ── 했다 (광차를 뒤졌다) ──────────────────────

        /// <summary>털기 결과 카드를 잠깐 띄운다.</summary>
        void RobResultCard(RobInfo r)
        {
            // 뽑기 연출 중이면 끝날 때까지 미룬다.
            if (_gacha != null)
            {
                // Retries every 400 ms with the same result until _gacha is cleared.
                _root.schedule.Execute(() => RobResultCard(r)).ExecuteLater(400);
                return;
            }


            // Null or empty items mean the robbery failed, which gives the failure card.
            bool got = r.items != null && r.items.Length > 0;

            var card = new VisualElement();
            card.AddToClassList("rob-card");
            card.AddToClassList(got ? "rob-card-ok" : "rob-card-no");
            card.style.position = Position.Absolute;
            var head = new Label(got ? "털었다!" : "들켰다!");
            head.AddToClassList("rob-card-h"); card.Add(head);
            var sub = new Label(got ? r.name + " 님의 광차에서" : r.name + " 님이 광차를 지켰어요");
            sub.AddToClassList("rob-card-s"); card.Add(sub);

            var row = new VisualElement(); row.AddToClassList("rob-card-row");
            card.Add(row);

            var counts = new List<(Label lab, int n)>();
            if (got)
            {
                // 자루 그림은 Resources의 dispatch/sack — 없으면 빈 칸으로 둔다.
                Texture2D sack = Resources.Load<Texture2D>("dispatch/sack");
                var sackEl = new VisualElement();
                sackEl.AddToClassList("rob-card-sack");
                if (sack != null)
                {
                    sackEl.style.backgroundImage = new StyleBackground(sack);
                    sackEl.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
                }
                row.Add(sackEl);

                foreach (var e in r.items)
                {
                    var cell = new VisualElement();
                    cell.AddToClassList("rob-card-cell");
                    cell.Add(new ItemArt(e.id, 30));
                    // Counters start at ×0 and are counted up to the target kept in counts.
                    var n = new Label("×0"); n.AddToClassList("rob-card-n");
                    cell.Add(n);
                    counts.Add((n, e.n));
                    row.Add(cell);
                }
            }
            else
            {
                var m = new Label("빈손 · 오늘 기회는 돌려받았어요");
                m.AddToClassList("rob-card-e"); row.Add(m);
            }

            _root.Add(card);
            card.BringToFront();
            // Real time is used, so Time.timeScale does not slow the animation.
            float t0 = Time.realtimeSinceStartup;
            bool closed = false;
            IVisualElementScheduledItem job = null;
            // Off is idempotent through closed; both the click handler and the timer call it.
            void Off()
            {
                if (closed) return; closed = true;
                if (job != null) job.Pause();
                if (card.parent != null) card.RemoveFromHierarchy();
            }
            // A click closes the card early and also opens the alert history, where Sys just wrote
            // the result line. The timed close does not open it.
            card.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Off(); OpenAlerts(); },
                TrickleDown.NoTrickleDown);

            // Runs every 16 ms, about once per frame at 60 fps.
            job = card.schedule.Execute(() =>
            {
                // A root with no panel is detached, so the frame is skipped.
                if (closed || _root.panel == null) return;
                float el = Time.realtimeSinceStartup - t0;
                // A failure card does not move; it keeps its stylesheet position and is removed
                // after 2 s.
                if (!got) { if (el > 2f) Off(); return; }
                // 0.3초 동안 아래에서 솟아오른다.
                float ease = 1 - Mathf.Pow(1 - Mathf.Clamp01(el / 0.3f), 3);
                float yo = el < 0.3f ? 320 - 320 * ease : 0f;
                // The resting top is 18% of the root's height, with 480 used before layout, so a
                // height of 800 gives 144.
                card.style.top = (_root.resolvedStyle.height > 1 ? _root.resolvedStyle.height : 480) * 0.18f - yo;
                // 개수 카운트업
                foreach (var c in counts)
                    c.lab.text = "×" + Mathf.Clamp(Mathf.RoundToInt((el - 0.2f) / 0.4f * c.n), 0, c.n);
                // Counters run from 0.2 s to 0.6 s. With n = 10 at el = 0.4, (0.2 / 0.4) × 10
                // shows ×5. The card closes itself after 1.8 s.
                if (el > 1.8f) Off();
            }).Every(16);
        }
    }
}
