/*
 * Shows the gold growth system in the chat window: level-ups and floor-ups from progress packets,
 * plus the level and floor detail sheets. GrowthOnProg writes a system chat line for each event.
 * In Simple mode it then shows a toast at once; otherwise it queues the effect through
 * GrowEnqueue. It also raises an OS notification while the window is hidden. OpenLevelSheet and
 * OpenFloorSheet rebuild _sheetBody from the _s.level and _s.floor snapshots after OpenSheet. They
 * store themselves in _reopen so the same builder can redraw the sheet later. BadgePop is the
 * small scale-and-spark effect used on the header floor badge.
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
        // ---------- 골드 성장 시스템: 게임 배지 bounce + 레벨/층 알림 + 성장·층 시트 ----------

        /// <summary>게임 배지 숫자가 다른 값으로 바뀌면 통통 튀는 한 번짜리 bounce.</summary>
        void BadgePop(VisualElement badge, Color col)
        {
            // Does nothing for a missing badge or one not attached to any panel, since there is
            // nothing on screen to animate.
            if (badge == null || badge.panel == null) { return; }
            // Real time ignores Time.timeScale, so the 0.6 s bounce keeps its length even when
            // game time is scaled or paused.
            float t0 = Time.realtimeSinceStartup;
            // Declared before assignment so the scheduled lambda can reach its own handle and
            // pause itself.
            IVisualElementScheduledItem job = null;
            job = badge.schedule.Execute(() =>
            {
                // p runs from 0 to 1 over 0.6 seconds of real time.
                float p = (Time.realtimeSinceStartup - t0) / 0.6f;
                // At the end, or if the badge leaves the panel mid-animation, the scale is reset
                // to exactly 1 and the job is paused so it stops ticking.
                if (p >= 1f || badge.panel == null) { badge.style.scale = new Scale(Vector2.one); job.Pause(); return; }
                // A damped sine that is 1 at both ends and peaks early. For example, p=0.25 gives
                // 1+0.5·0.707·0.75 ≈ 1.27 and p=0.5 gives 1.25.
                float sc1 = 1f + 0.5f * Mathf.Sin(p * Mathf.PI) * (1f - p);
                badge.style.scale = new Scale(new Vector2(sc1, sc1));
            }).Every(16);
            // Sparks are added to the parent. A badge with no parent still bounces but gets no
            // sparks.
            VisualElement parent = badge.parent; if (parent == null) { return; }
            // layout is in the parent's coordinate space, so its center is where the sparks start.
            // A new System.Random is created on each call.
            Rect r = badge.layout; var rnd = new System.Random();
            for (int i = 0; i < 10; i++)
            {
                // Ten sparks go out at random angles.
                float a = (float)(rnd.NextDouble() * Mathf.PI * 2);
                // Each spark travels a random distance between 40 and 90 units.
                float rr = 40f + (float)rnd.NextDouble() * 50f;
                // The -20 shifts every burst upward, because y grows downward in UI Toolkit.
                // Sparks alternate between white and the caller's color.
                FxSpark(parent, r.center.x, r.center.y, Mathf.Cos(a) * rr, Mathf.Sin(a) * rr - 20f, 0.6f, i % 2 == 0 ? Color.white : col, 3f, true);
            }
        }

        /// <summary>
        /// Level-up and floor-up are checked independently, so one packet can trigger both in that
        /// order.
        /// </summary>
        void GrowthOnProg(ProgPacket p)
        {
            // A level-up is ignored unless its target level is positive.
            if (p.lvUp != null && p.lvUp.to > 0)
            {
                LevelView L = _s.level;
                // The bonus summary comes from the current _s.level snapshot, not from the packet,
                // and is empty when that snapshot is null. The format "0.#" turns 12.34 into
                // "12.3".
                string head = L != null ? "채굴 골드 +" + L.goldPct.ToString("0.#") + "% · 파밍률 +" + L.farm.ToString("0.##") + "%p" : "";
                var lines = new List<string>();
                string art = null;
                if (p.lvUp.rewards != null)
                    for (int i = 0; i < p.lvUp.rewards.Length; i++)
                    {
                        LvReward it = p.lvUp.rewards[i];
                        // Reward entries that are null or have no id are skipped.
                        if (it == null || string.IsNullOrEmpty(it.id)) { continue; }
                        lines.Add("Lv." + it.lv + " 보상 " + Items.NameOf(it.id) + " ×" + it.n);
                        // When there are several rewards, art ends up as the id of the last valid
                        // one.
                        art = it.id;
                    }
                // The chat line is posted in every mode, before any toast or effect.
                Sys("광부 레벨 " + p.lvUp.to + " 달성! " + head + (lines.Count > 0 ? "\n" + string.Join("\n", lines.ToArray()) : ""));
                if (Simple)
                {
                    // 단순 : 토스트 카드 하나로 끝 — 가챠 창이 열린 동안은 보드를 건드리지 않는다(결과 보호).
                    if (_gacha == null) Toast("Lv." + p.lvUp.to + " 달성!", head + (lines.Count > 0 ? "\n" + string.Join(" · ", lines.ToArray()) : ""), true, LvBlue, art, p.lvUp.to % 10 == 0 ? 1 : 0);
                }
                else
                {
                    // When the packet's from is not positive, the previous level is used instead.
                    // For example, to=7 with from=0 gives from=6.
                    int from = p.lvUp.from > 0 ? p.lvUp.from : p.lvUp.to - 1, to = p.lvUp.to;
                    float oldK = _xpShownK >= 0f ? _xpShownK : 0.5f;   // 아직 화면에 안 그려졌으면(드뭄) 절반에서 시작
                    string rid = null; int rn = 0, rlv = 0;
                    // Unlike art above, this picks the first valid reward for the level-up effect.
                    if (p.lvUp.rewards != null)
                        for (int i = 0; i < p.lvUp.rewards.Length; i++)
                            if (p.lvUp.rewards[i] != null && !string.IsNullOrEmpty(p.lvUp.rewards[i].id)) { rid = p.lvUp.rewards[i].id; rn = p.lvUp.rewards[i].n; rlv = p.lvUp.rewards[i].lv; break; }
                    // Title and text are built now, so the queued action uses this packet's values
                    // even if the level changes before it runs.
                    string tt = "Lv." + to + " 달성!", ts = head + (lines.Count > 0 ? "\n" + string.Join(" · ", lines.ToArray()) : "");
                    // Every tenth level (10, 20, …) gets the larger toast style, passed to Toast
                    // as 1.
                    string art2 = art; bool big = to % 10 == 0;
                    GrowEnqueue(() =>
                    {
                        // The toast shows only if the growth sheet is open when the queued action
                        // runs. LevelUpFx runs either way.
                        if (GrowSheetOpen) Toast(tt, ts, true, LvBlue, art2, big ? 1 : 0);
                        LevelUpFx(from, to, oldK, rid, rn, rlv);
                    });
                }
                // The OS notification is independent of Simple mode and of the gacha window.
                if (WindowShell.IsHidden) Notifier.Show("광부 레벨 " + p.lvUp.to + " 달성!", "레벨업", head, ToColor32(LvBlue));
            }
            // Floor changes count only when the floor number is positive.
            if (p.floorUp != null && p.floorUp.n > 0)
            {
                Sys("광산 " + p.floorUp.n + "층 (" + p.floorUp.name + ")에 도달했습니다. " + p.floorUp.desc);
                if (Simple)
                {
                    // Floors with notice set use toast style 2, the rest style 1. The toast is
                    // suppressed while the gacha window is open.
                    if (_gacha == null) Toast(p.floorUp.n + "층 " + p.floorUp.name + " 도달!", p.floorUp.desc, true, FloorTeal, null, p.floorUp.notice ? 2 : 1);
                    // The badge bounce runs even while the gacha window is open, because only the
                    // toast is guarded.
                    BadgePop(_hdrFloor, FloorTeal);
                }
                else { FloorUp fu = p.floorUp; GrowEnqueue(() => FloorUpFx(fu)); }
                if (WindowShell.IsHidden) Notifier.Show("광산 " + p.floorUp.n + "층 도달", "새 층", p.floorUp.name, ToColor32(FloorTeal));
            }
        }

        /// <summary>⭐ 성장 시트 — 진행 바 · 성장 수치 · 10레벨마다 보상 · xp 소스.</summary>
        void OpenLevelSheet()
        {
            // OpenSheet is called first to prepare the sheet. Storing this method in _reopen lets
            // the sheet be rebuilt the same way later.
            OpenSheet("광부 레벨", "level");
            _reopen = OpenLevelSheet;
            LevelView L = _s.level;
            // A null level or a level of 0 or below means the data has not arrived yet, so only a
            // loading hint is shown.
            if (L == null || L.lv <= 0) { _sheetBody.Add(HintRow("레벨을 불러오는 중…")); return; }
            // Progress is a fraction clamped to 0..1. For example, xp 150 of need 600 gives 0.25,
            // and need 0 gives 0 instead of dividing by zero.
            float pct = L.need > 0 ? Mathf.Clamp01((float)L.xp / L.need) : 0f;
            // 상단 큰 진행 카드 — Lv 숫자 + "다음 레벨까지 N (P%)" + xp/need + 총 바.
            var big = new VisualElement(); big.AddToClassList("grow-big");
            var bigN = new Label(L.lv.ToString()); bigN.AddToClassList("grow-big-n"); big.Add(bigN);
            var bigCol = new VisualElement(); bigCol.AddToClassList("grow-big-col");
            var bigRow = new VisualElement(); bigRow.style.flexDirection = FlexDirection.Row; bigRow.style.justifyContent = Justify.SpaceBetween;
            // Remaining xp never shows below zero. With 150 of 600 this reads 450 (25%).
            var nx = new Label("다음 레벨까지 <b>" + Mathf.Max(0, L.need - L.xp).ToString("N0") + "</b> 경험치 (" + (pct * 100f).ToString("0") + "%)"); nx.AddToClassList("grow-sub"); bigRow.Add(nx);
            var xr = new Label(L.xp.ToString("N0") + " / " + L.need.ToString("N0")); xr.AddToClassList("grow-sub"); xr.style.color = new Color(0.54f, 0.59f, 0.64f); bigRow.Add(xr);
            bigCol.Add(bigRow);
            var bar = new VisualElement(); bar.AddToClassList("grow-bar");
            // The fill width is the same fraction as a percentage of the bar.
            var fill = new VisualElement(); fill.AddToClassList("grow-bar-fill"); fill.style.width = new Length(pct * 100f, LengthUnit.Percent); bar.Add(fill);
            bigCol.Add(bar); big.Add(bigCol); _sheetBody.Add(big);
            // 성장 수치 — 채굴 골드 보너스·파밍률 보너스(2열 그리드).
            var grid = new VisualElement(); grid.AddToClassList("grow-grid");
            grid.Add(GrowStat("채굴 골드 보너스", "+" + L.goldPct.ToString("0.#") + "%", "레벨당 +" + L.perLvGold.ToString("0.#") + "%"));
            // The second cell of the two-column grid drops its right margin.
            var st2 = GrowStat("파밍률 보너스", "+" + L.farm.ToString("0.##") + "%p", "레벨당 +" + L.perLvFarm.ToString("0.##")); st2.style.marginRight = 0; grid.Add(st2);
            _sheetBody.Add(grid);
            // The subtitle is empty when there is no next milestone (nextMile ≤ 0).
            _sheetBody.Add(ForgeSec("10레벨마다", L.nextMile > 0 ? "다음: Lv." + L.nextMile : ""));
            var miles = new VisualElement(); miles.AddToClassList("grow-miles");
            if (L.miles != null)
                for (int i = 0; i < L.miles.Length; i++)
                {
                    MileRow m = L.miles[i];
                    if (m == null) continue;
                    var row = new VisualElement(); row.AddToClassList("grow-mile");
                    if (m.done) row.AddToClassList("grow-mile-done");
                    // The upcoming milestone is matched by level number against nextMile.
                    if (m.lv == L.nextMile) row.AddToClassList("grow-mile-next");
                    var lv = new Label("Lv." + m.lv); lv.AddToClassList("grow-mile-lv"); row.Add(lv);
                    // The icon is added only when the id resolves through Items.Get. Unknown ids
                    // show just text.
                    if (!string.IsNullOrEmpty(m.id) && Items.Get(m.id) != null) { var ic = new ItemArt(m.id, 22f); ic.pickingMode = PickingMode.Ignore; row.Add(ic); }
                    // Claimed milestones read "받음". Otherwise the item name is shown, with the
                    // count only when it is above 1.
                    var n = new Label(m.done ? "받음" : Items.NameOf(m.id) + (m.n > 1 ? " ×" + m.n : "")); n.AddToClassList("grow-mile-n"); row.Add(n);
                    miles.Add(row);
                }
            _sheetBody.Add(miles);
            _sheetBody.Add(ForgeSec("경험치를 주는 일", "오늘 +" + L.today.ToString("N0")));
            // Rows follow the fixed XpSrcNames table, so every source is listed even if the server
            // sent nothing for it.
            for (int i = 0; i < XpSrcNames.Length; i++)
            {
                string k = XpSrcNames[i].Item1, label = XpSrcNames[i].Item2, hint = XpSrcNames[i].Item3;
                // A linear search by key. A missing key leaves 0, and with duplicate keys the last
                // one wins.
                long n2 = 0; if (L.src != null) for (int j = 0; j < L.src.Length; j++) if (L.src[j] != null && L.src[j].k == k) n2 = L.src[j].n;
                var row = new VisualElement(); row.AddToClassList("forge-row"); row.style.height = 34;
                var col = new VisualElement(); col.AddToClassList("forge-row-col"); col.style.marginLeft = 2;
                var nm = new Label(label); nm.AddToClassList("forge-row-n"); col.Add(nm);
                var hn = new Label(hint); hn.AddToClassList("forge-row-s"); col.Add(hn);
                row.Add(col);
                // Zero or negative totals show a dash in a muted color instead of "+0".
                var v = new Label(n2 > 0 ? "+" + n2.ToString("N0") : "—");
                v.AddToClassList("grow-src-v"); if (n2 <= 0) v.style.color = new Color(0.70f, 0.74f, 0.78f);
                row.Add(v);
                _sheetBody.Add(row);
            }
            _sheetBody.Add(HintRow("필요 경험치는 레벨마다 늘어납니다 (100 × Lv^1.6). 초반엔 금방, 30레벨쯤부터 하루에 한 번꼴. 보너스는 영구입니다."));
        }

        /// <summary>성장 수치 한 칸 — 이름 / 큰 수치 / 한 줄 설명.</summary>
        VisualElement GrowStat(string k, string v, string sub)
        {
            // Returns a detached cell. The caller adds it to the grid.
            var c = new VisualElement(); c.AddToClassList("grow-stat");
            var a = new Label(k); a.AddToClassList("grow-stat-k"); c.Add(a);
            var b = new Label(v); b.AddToClassList("grow-stat-v"); c.Add(b);
            var s = new Label(sub); s.AddToClassList("grow-stat-s"); c.Add(s);
            return c;
        }

        // ---------- 광산 층 시스템: 층 시트(층 아트 + 진행 바 + 구역 목록) ----------

        /// <summary>층별 아트 — FloorArt에서 가져온다.</summary>
        static Texture2D FloorTex(int n)
        {
            return FloorArt.Tex(n);
        }

        /// <summary>층 배지·시트 한 줄 — "1구역 아침 숙소 · 20단".</summary>
        static string FloorLabel(FloorView F)
        {
            // Returns an empty string for a null or not-yet-loaded floor (n ≤ 0), so callers can
            // use it directly in labels.
            return F != null && F.n > 0 ? F.z + "구역 " + F.name + " · " + F.step + "단" : "";
        }

        void OpenFloorSheet()
        {
            FloorView F = _s.floor;
            // Until a floor is loaded, the title has no floor number.
            OpenSheet(F != null && F.n > 0 ? "광산 " + F.n + "층" : "광산 층", "floor");
            _reopen = OpenFloorSheet;
            if (F == null || F.n <= 0) { _sheetBody.Add(HintRow("층을 불러오는 중…")); return; }
            // 상단 층 아트 — 레이어 이미지 + 어둡게 한 뒤에 "{층} · {구역} · {단}" 라벨.
            var scene = new VisualElement(); scene.AddToClassList("floor-scene");
            var fTex = FloorTex(F.n);
            // Without a texture the scene has no background image. With one, Cover scaling fills
            // the box.
            if (fTex != null) { scene.style.backgroundImage = new StyleBackground(fTex); scene.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover); }
            // The shade and labels ignore picking so they don't catch pointer events over the
            // scene.
            var shade = new VisualElement(); shade.AddToClassList("floor-shade"); shade.pickingMode = PickingMode.Ignore; scene.Add(shade);
            var lab = new Label(F.n + "층 · " + FloorLabel(F)); lab.AddToClassList("floor-lab"); lab.pickingMode = PickingMode.Ignore; scene.Add(lab);
            var sub = new Label(F.desc); sub.AddToClassList("floor-lab-s"); sub.pickingMode = PickingMode.Ignore; scene.Add(sub);
            _sheetBody.Add(scene);
            // 다음 층까지 — 누적 채굴 골드로 현재 층 ~ 다음 층 진행 바.
            if (F.next > 0)
            {
                // Progress is measured between this floor's threshold and the next floor's
                // threshold. For example, need 1000, next 3000 and mined 1500 give 500/2000 =
                // 0.25.
                long start = F.need, span = F.next - F.need;
                // A zero or negative span counts as a full bar.
                float pct = span > 0 ? Mathf.Clamp01((float)(F.mined - start) / span) : 1f;
                // A next value of 0 or below means there is no deeper floor, which takes the else
                // branch.
                _sheetBody.Add(ForgeSec("다음 층 " + F.nextName + "까지", Compact(F.mined) + " / " + Compact(F.next) + " 골드"));
                var bar = new VisualElement(); bar.AddToClassList("grow-bar"); bar.style.marginTop = 0;
                var fill = new VisualElement(); fill.AddToClassList("grow-bar-fill"); fill.style.backgroundColor = FloorTeal; fill.style.width = new Length(pct * 100f, LengthUnit.Percent); bar.Add(fill);
                _sheetBody.Add(bar);
            }
            else _sheetBody.Add(ForgeSec("가장 깊은 층", "총 채굴 " + Compact(F.mined) + " 골드"));
            // 구역 목록 — 현재 구역 아래에는 층 단계를 펼친다.
            _sheetBody.Add(ForgeSec("구역", "25층마다 한 구역 · 구역 끝에서 큰 보너스"));
            if (F.zones != null)
                for (int i = 0; i < F.zones.Length; i++)
                {
                    FloorZone Z = F.zones[i];
                    if (Z == null) continue;
                    var row = new VisualElement(); row.AddToClassList("floor-row");
                    // The current zone is highlighted. Zones that are neither current nor done are
                    // shown locked.
                    if (Z.cur) row.AddToClassList("floor-row-cur"); else if (!Z.done) row.AddToClassList("floor-row-lock");
                    var numC = new Label(Z.z.ToString()); numC.AddToClassList("floor-num");
                    if (Z.cur) numC.style.backgroundColor = FloorTeal; else if (Z.done) numC.style.backgroundColor = new Color(0.13f, 0.64f, 0.36f);
                    row.Add(numC);
                    var thumb = new VisualElement(); thumb.AddToClassList("floor-thumb");
                    var zTex = FloorArt.Zone(Z.z);
                    if (zTex != null) { thumb.style.backgroundImage = new StyleBackground(zTex); thumb.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover); }
                    row.Add(thumb);
                    var colN = new VisualElement(); colN.AddToClassList("forge-row-col");
                    var r1 = new VisualElement(); r1.style.flexDirection = FlexDirection.Row; r1.style.alignItems = Align.Center;
                    var nm = new Label(Z.name); nm.AddToClassList("forge-row-n"); r1.Add(nm);
                    var rg = new Label(Z.from + "~" + Z.to + "층"); rg.AddToClassList("forge-tag"); rg.style.backgroundColor = new Color(0.95f, 0.96f, 0.97f); rg.style.color = new Color(0.50f, 0.55f, 0.60f); r1.Add(rg);
                    if (Z.cur) { var cu = new Label("지금"); cu.AddToClassList("forge-tag"); cu.style.backgroundColor = FloorTeal; cu.style.color = Color.white; r1.Add(cu); }
                    colN.Add(r1);
                    var ds = new Label("구역 끝: " + Z.desc); ds.AddToClassList("forge-row-s"); colN.Add(ds);
                    row.Add(colN);
                    // The right column shows "지남" for passed zones, the current floor number for
                    // the current zone, and otherwise the gold threshold.
                    var rt = new Label(Z.done ? "지남" : Z.cur ? F.n + "층" : Compact(Z.need));
                    rt.AddToClassList("floor-right"); if (Z.done) rt.style.color = new Color(0.13f, 0.64f, 0.36f); else if (Z.cur) rt.style.color = FloorTeal;
                    row.Add(rt);
                    _sheetBody.Add(row);
                    // 현재 구역 아래에 층 단계 — 건너뛴 층 사이에는 ⋯.
                    if (Z.cur && F.list != null)
                    {
                        // pz holds the previous floor number listed. When the list jumps, for
                        // example from 3 to 7, a ⋯ row is inserted between them.
                        int pz = 0;
                        for (int k = 0; k < F.list.Length; k++)
                        {
                            FloorRow U = F.list[k];
                            if (U == null) continue;
                            // Floor steps go straight into _sheetBody right after the current
                            // zone's row, not inside it, so they appear as indented rows below it.
                            if (pz > 0 && U.n > pz + 1) { var gap = new Label("⋯"); gap.AddToClassList("floor-gap"); _sheetBody.Add(gap); }
                            pz = U.n;
                            // Each floor is classed as passed, current or future by comparing it
                            // with F.n.
                            bool cur = U.n == F.n, pass = U.n < F.n, fut = U.n > F.n;
                            var step = new VisualElement(); step.AddToClassList("floor-row"); step.AddToClassList("floor-step");
                            if (cur) step.AddToClassList("floor-row-cur");
                            if (fut) step.AddToClassList("floor-row-lock");
                            var ck = new VisualElement(); ck.AddToClassList("floor-tick");
                            if (cur) ck.style.backgroundColor = FloorTeal; else if (pass) ck.style.backgroundColor = new Color(0.13f, 0.64f, 0.36f);
                            step.Add(ck);
                            var colS = new VisualElement(); colS.AddToClassList("forge-row-col");
                            var rs1 = new VisualElement(); rs1.style.flexDirection = FlexDirection.Row; rs1.style.alignItems = Align.Center;
                            var nms = new Label(U.n + "층"); nms.AddToClassList("forge-row-n"); rs1.Add(nms);
                            if (U.notice) { var bs = new Label("구역 끝"); bs.AddToClassList("forge-tag"); bs.style.backgroundColor = new Color(0.95f, 0.96f, 0.97f); bs.style.color = new Color(0.50f, 0.55f, 0.60f); rs1.Add(bs); }
                            colS.Add(rs1);
                            var dss = new Label(U.desc); dss.AddToClassList("forge-row-s"); colS.Add(dss);
                            step.Add(colS);
                            // The current floor shows total gold mined, passed floors show "지남",
                            // and future floors show their gold threshold.
                            var rts = new Label(pass ? "지남" : cur ? Compact(F.mined) : Compact(U.need));
                            rts.AddToClassList("floor-right"); if (pass) rts.style.color = new Color(0.13f, 0.64f, 0.36f); else if (cur) rts.style.color = FloorTeal;
                            step.Add(rts);
                            _sheetBody.Add(step);
                        }
                    }
                }
            _sheetBody.Add(HintRow("층은 내려가기만 합니다. 한 층마다 채집 비중이 조금 오르고, 구역 끝(25단)에서 큰 보너스와 함께 방에 소식 카드가 뜹니다. 1000층까지 있습니다."));
        }
    }
}
