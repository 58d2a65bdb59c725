/*
 * Builds the guild raid sheet inside the chat window and plays raid fights. GuildRaidBody draws
 * from the cached _graid packet and asks the server for a fresh one when the cache is missing or
 * stale. It shows a boss card with stage segments and a challenge button, then the reward ladder,
 * the server ranking and the guild's per-member damage. GRaidLadder places the guild on a single
 * stage scale and uses GRaidCum to say how much damage is left until the next reward. PlayGRaid
 * hands a server hit result to a RaidFightScope, using GStage so the bar starts from damage dealt
 * before this fight. The remaining methods buffer Lupin chat lines, switch the Lupin panel and its
 * refresh timer on and off, and poll for an exit request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ---- 길드 레이드 -----------------------------------------------------------------
        private void GuildRaidBody()
        {
            // Only the tool strip is cleared here; the body below is appended to.
            _sheetTool.Clear();
            // A refresh is requested when nothing is cached or the cache is older than 30 seconds,
            // and only while logged in. Drawing goes on with the cached packet in the meantime, so
            // a stale packet is still shown while the request is out.
            if (_graid == null || Time.realtimeSinceStartup - _graidAt > 30f) { if (_loggedIn) _chat.GRaid(); }
            var g = _graid;
            // Without any packet there is nothing to draw except a loading hint.
            if (g == null) { _sheetBody.Add(HintRow("길드 레이드를 불러오는 중…")); return; }
            // 오늘 남은 횟수
            {
                var row = new VisualElement();
                row.AddToClassList("bag-tabs");
                var pill = new Label($"오늘 {g.left} / {g.perDay}");
                pill.AddToClassList("bag-tab");
                // The pill switches to the red class once no attempts are left today.
                pill.AddToClassList(g.left > 0 ? "bag-tab-on" : "dg-pill-red");
                row.Add(pill);
                _sheetTool.Add(row);
            }
            // ---- 이번 주 보스 ----
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var boss = new VisualElement();
            boss.AddToClassList("gr-boss");
            // 왼쪽: 보스 정보 / 오른쪽: 보스 일러스트. 정보가 길어도 그림을 밀어내지 않게 가변 칸.
            var grr = new VisualElement();
            grr.style.flexDirection = FlexDirection.Row;
            grr.style.alignItems = Align.Center;
            var info = new VisualElement();
            // Letting the info column both grow and shrink keeps long text from pushing the boss
            // art out of the row.
            info.style.flexGrow = 1; info.style.flexShrink = 1;
            {
                string when = g.open ? "이번 주 보스 · 일요일 22시까지 남은 " + LeftText(g.closeAt - now)
                                     : "지금은 쉬는 시간 · 월요일 10시에 열림";
                var whenL = new Label(when);
                whenL.AddToClassList("gr-when");
                info.Add(whenL);
            }
            {
                var nm = new Label(g.boss);
                nm.AddToClassList("gr-name");
                info.Add(nm);
            }
            if (g.inGuild)
            {
                // pct is a 0–1 fraction floored to a whole percent, so 0.937 shows 93%. The server
                // rank appears only when myRank is positive.
                var stl = new Label($"[{g.guildName}] {g.stage}단계 · {Mathf.FloorToInt(g.pct * 100f)}%" + (g.myRank > 0 ? $" · 서버 {g.myRank}위" : ""));
                stl.AddToClassList("gr-stage");
                info.Add(stl);
                // The "0.#" format drops a trailing zero, so a mul of 1.6 shows ×1.6 and 2.0 shows
                // ×2.
                var sub = new Label($"이번 단계 체력 {Big(g.stageHp)} · 단계마다 ×{g.mul:0.#}");
                sub.AddToClassList("gr-sub");
                info.Add(sub);
            }
            else
            {
                var stl = new Label("길드에 가입해야 참여할 수 있어요");
                stl.AddToClassList("gr-stage");
                info.Add(stl);
            }
            grr.Add(info);
            var steal = new VisualElement();
            steal.AddToClassList("gr-art");
            // An empty or null bossId falls back to the "graid" art.
            steal.Add(new BossArt(string.IsNullOrEmpty(g.bossId) ? "graid" : g.bossId, 64f));
            grr.Add(steal);
            boss.Add(grr);
            // 단계 칸
            if (g.inGuild)
            {
                var segs = new VisualElement();
                segs.AddToClassList("gr-segs");
                // Shows at least 7 segments and always two past the current stage. Stage 3 gives 7
                // segments and stage 8 gives 10.
                int shown = Mathf.Max(7, g.stage + 2);
                for (int s = 1; s <= shown; s++)
                {
                    var seg = new VisualElement();
                    seg.AddToClassList("gr-seg");
                    // Earlier stages are marked done. The current stage gets a fill sized by pct
                    // clamped to 0–1, and later stages stay empty.
                    if (s < g.stage) seg.AddToClassList("gr-seg-done");
                    else if (s == g.stage)
                    {
                        var fill = new VisualElement();
                        fill.AddToClassList("gr-seg-fill");
                        fill.style.width = Length.Percent(Mathf.Clamp01(g.pct) * 100f);
                        seg.Add(fill);
                    }
                    segs.Add(seg);
                }
                boss.Add(segs);
            }
            // 도전
            {
                // The challenge is enabled only when the raid is open, the player is in a guild,
                // attempts remain and they have not moved guilds this week.
                bool can = g.open && g.inGuild && g.left > 0 && !g.moved;
                // The label checks its cases in order: no guild, then moved, then closed, then
                // attempts left or none.
                var btn = new Button(() => Act(() => _chat.GRaidHit(), null)) { text = !g.inGuild ? "길드 찾기" : g.moved ? "이번 주엔 다른 길드에서 참여했어요" : !g.open ? "월요일 10시에 열림" : g.left > 0 ? "도전 · 1분" : "내일 다시" };
                btn.SetEnabled(can);
                // Outside a guild the button is re-enabled and its click handler is replaced, so
                // it opens the guild screen instead of sending a raid hit.
                if (!g.inGuild) { btn.SetEnabled(true); btn.clickable = new Clickable(OpenGuild); }
                boss.Add(btn);
            }
            _sheetBody.Add(boss);

            // ---- 보상 사다리 + 서버 순위 보상 ----
            if (g.rw != null && g.rw.progress != null) GRaidLadder(g);

            // ---- 서버 순위 ----
            {
                var sec = new VisualElement();
                sec.AddToClassList("pet-sec");
                var t = new Label("서버 길드 순위");
                t.AddToClassList("inv2-sec-t");
                sec.Add(t);
                _sheetBody.Add(sec);
            }
            if (g.rank == null || g.rank.Length == 0)
                _sheetBody.Add(HintRow("이번 주엔 아직 참여한 길드가 없어요. 첫 기록을 남겨 보세요."));
            else
                foreach (var rw in g.rank)
                {
                    var row = new VisualElement();
                    row.AddToClassList("gr-row");
                    if (rw.me) row.AddToClassList("gr-row-me");
                    var rk = new Label($"{rw.rank}");
                    rk.AddToClassList("gr-rk");
                    // Ranks 1 to 3 get an extra class, gr-rk-1 through gr-rk-3.
                    if (rw.rank <= 3) rk.AddToClassList("gr-rk-" + rw.rank);
                    row.Add(rk);
                    row.Add(Emblem(rw.emblem, rw.color, 24f));
                    var nm = new Label($"{rw.name}  {rw.count}명");
                    nm.AddToClassList("gr-row-n");
                    row.Add(nm);
                    var st = new Label($"{rw.stage}단계 {Mathf.FloorToInt(rw.pct * 100f)}%");
                    st.AddToClassList("gr-row-v");
                    row.Add(st);
                    _sheetBody.Add(row);
                }
            // ---- 우리 길드 기여 ----
            if (g.inGuild && g.members != null && g.members.Length > 0)
            {
                var sec = new VisualElement();
                sec.AddToClassList("pet-sec");
                var t = new Label("우리 길드 기여");
                t.AddToClassList("inv2-sec-t");
                sec.Add(t);
                _sheetBody.Add(sec);
                // The guild total is the base for each member's share below.
                long tot = 0;
                foreach (var m in g.members) tot += m.dmg;
                foreach (var m in g.members)
                {
                    var row = new VisualElement();
                    row.AddToClassList("gr-row");
                    var nm = new Label(m.name);
                    nm.AddToClassList("gr-row-n");
                    row.Add(nm);
                    // Each share is rounded on its own, so three equal members show 33% each and
                    // the shares need not add up to 100. The tot > 0 check avoids dividing by zero
                    // when nobody has dealt damage.
                    var v = new Label(Big(m.dmg) + (tot > 0 ? $"  ({Mathf.RoundToInt(100f * m.dmg / tot)}%)" : ""));
                    v.AddToClassList("gr-row-v");
                    row.Add(v);
                    _sheetBody.Add(row);
                }
            }
            // The static reward text stands in only when the packet has no reward info.
            if (g.rw == null)
            {
                var rw = new Label("일요일 22시 결산 · 이번 주에 한 번이라도 참여한 멤버에게 지급함으로\n" +
                                   "깬 단계마다 골드 상자 · 1위 랜덤 장비 상자 2 + 파괴 방지권 · 2~3위 랜덤 장비 상자 · 10위 안 장비 상자 2 · 참여 보물상자 3 · 우리 길드 1등은 파괴 방지권 하나 더 (순위 보상은 1단계 이상 깬 길드만)");
                rw.AddToClassList("gr-note");
                _sheetBody.Add(rw);
            }
        }

        // 이번 주 보상 사다리 — 체력칸마다 떨어지는 것
        private void GRaidLadder(GRaidPacket g)
        {
            // The caller has already checked that rw and rw.progress are not null.
            var rw = g.rw;
            var sec = new VisualElement();
            sec.AddToClassList("gr-rw");
            {
                var head = new VisualElement();
                head.AddToClassList("gr-rw-head");
                var t = new Label("보상 사다리");
                t.AddToClassList("gr-rw-t");
                head.Add(t);
                string jp = "";
                // Joins the participation items as "name ×n" with " · " between them. No subtitle
                // is shown if there are none.
                if (rw.join != null) foreach (var it in rw.join) jp += (jp.Length > 0 ? " · " : "") + TalleNo.Core.Items.NameOf(it.id) + " ×" + it.n;
                if (jp.Length > 0)
                {
                    var s = new Label("참가 보상 " + jp);
                    s.AddToClassList("gr-rw-s");
                    head.Add(s);
                }
                sec.Add(head);
            }
            // 행: 체력칸별, 그 뒤로 단계 처치
            var tiers = new List<(float io, string a, string b, int n)>();
            int pn = rw.progress.Length;
            // Progress fractions become tiers inside stage 1. For example, {0.25, 0.5, 0.75} gives
            // positions 0.25, 0.5 and 0.75 with counts 1, 2 and 3.
            for (int i = 0; i < pn; i++) tiers.Add((rw.progress[i], Mathf.RoundToInt(rw.progress[i] * 100f) + "%", "", i + 1));
            // Stage kills follow at whole positions 1, 2 and so on, with counts continuing from pn
            // + 1. At least one kill tier is added even if stageCap is zero.
            for (int s = 1; s <= Mathf.Max(1, rw.stageCap); s++) tiers.Add((s, s + "단계", "처치", pn + s));
            // here counts finished stages plus the current fraction, so stage 2 at 40% gives 1.4.
            // Outside a guild it is -1, so no tier is reached.
            float here = g.inGuild ? (g.stage - 1 + Mathf.Clamp01(g.pct)) : -1f;
            // next is the first tier not yet reached. The 1e-6 tolerance counts a tier as reached
            // when here lands exactly on it. If every tier is reached, next equals the tier count.
            int next = tiers.FindIndex(t => here < t.io - 1e-6f);
            if (next < 0) next = tiers.Count;
            // 근처 몇 칸만 (진행도 ±2칸 창)
            int from = Mathf.Clamp(next - 2, 0, Mathf.Max(0, tiers.Count - 6));
            var ladder = new VisualElement();
            ladder.AddToClassList("gr-lad");
            for (int i = from; i < Mathf.Min(tiers.Count, from + 6); i++)
            {
                var t = tiers[i];
                bool got = g.inGuild && here >= t.io - 1e-6f;
                var cell = new VisualElement();
                cell.AddToClassList("gr-st");
                if (got) cell.AddToClassList("gr-st-got");
                if (i == next && g.inGuild) cell.AddToClassList("gr-st-next");
                var tv = new Label(t.a + (t.b.Length > 0 ? " " + t.b : ""));
                tv.AddToClassList("gr-st-k");
                cell.Add(tv);
                // Every cell shows the same perStage item, with its count taken from the tier.
                var art = new ItemArt(rw.perStage, 24f);
                art.pickingMode = PickingMode.Ignore;
                cell.Add(art);
                var nv = new Label("×" + t.n);
                nv.AddToClassList("gr-st-n");
                cell.Add(nv);
                if (got) { var c = new Label("✓"); c.AddToClassList("gr-st-ck"); cell.Add(c); }
                if (i == next && g.inGuild)
                {
                    var here2 = new Label("▲ 지금 " + (g.stage > 1 ? g.stage + "단계 " : "") + Mathf.FloorToInt(g.pct * 100f) + "%");
                    here2.AddToClassList("gr-st-here");
                    cell.Add(here2);
                }
                // The last visible cell drops its right margin.
                if (i == Mathf.Min(tiers.Count, from + 6) - 1) cell.style.marginRight = 0f;
                ladder.Add(cell);
            }
            sec.Add(ladder);
            // 우리 길드가 다음 보상까지 남은 양
            {
                string mine = null;
                if (g.inGuild)
                {
                    // next at the end of the list means every tier in the ladder is already
                    // reached.
                    if (next >= tiers.Count) mine = "골드 상자는 다 모았어요 — 이제 순위 싸움!";
                    else
                    {
                        var t = tiers[next];
                        // The damage still needed is the cumulative damage up to the tier position
                        // minus the guild's damage so far, and it is shown as at least 1.
                        long left = GRaidCum(t.io, g.hp0, g.mul) - g.dmg;
                        // Kill tiers say "clear" and fraction tiers say "cut down to", chosen by
                        // whether b is empty.
                        mine = $"다음 보상까지 {Big(System.Math.Max(1L, left))} — " + (t.b.Length > 0 ? $"{t.a}를 깨면" : $"{t.a}까지 깎으면") + " 골드 상자 +1";
                    }
                }
                if (mine != null) { var l = new Label(mine); l.AddToClassList("gr-rw-next"); sec.Add(l); }
                var sep = new VisualElement(); sep.AddToClassList("gr-rw-sep"); sec.Add(sep);
                var t2 = new Label("서버 순위  <color=#8A96A2><size=9>1단계 이상 깬 길드</size></color>");
                // Rich text is turned on so the grey, smaller subtitle tags render instead of
                // showing as text.
                t2.enableRichText = true;
                t2.AddToClassList("gr-rw-t2"); sec.Add(t2);
                var row = new VisualElement();
                row.AddToClassList("gr-pills");
                row.Add(GRaidPill("1위", rw.rank1));
                row.Add(GRaidPill("2~3위", rw.rank23));
                row.Add(GRaidPill("10위 안", rw.top10));
                sec.Add(row);
                var row2 = new VisualElement(); row2.AddToClassList("gr-pills");
                { var mvp = GRaidPill("MVP", rw.mvp); mvp.AddToClassList("gr-pill-mvp"); row2.Add(mvp); }
                {
                    var nm = new Label("길드에서 제일 많이 때린 사람");
                    nm.AddToClassList("gr-rw-s");
                    nm.style.marginLeft = 4f;
                    row2.Add(nm);
                }
                sec.Add(row2);
            }
            _sheetBody.Add(sec);
        }
        // 보상 알약 — 머리말 + 아이콘(호버 툴팁)
        private VisualElement GRaidPill(string head, RaidItem[] items)
        {
            var pill = new VisualElement();
            pill.AddToClassList("gr-pill");
            var h = new Label(head);
            h.AddToClassList("gr-pill-h");
            pill.Add(h);
            // With null items the pill holds only its header and gets no tooltip. A count label
            // appears only above ×1, but the tooltip always lists ×n.
            string tip = "";
            if (items != null) foreach (var it in items)
                {
                    var art = new ItemArt(it.id, 16f);
                    art.pickingMode = PickingMode.Ignore;
                    pill.Add(art);
                    if (it.n > 1) { var n = new Label("×" + it.n); n.AddToClassList("gr-pill-n"); pill.Add(n); }
                    tip += (tip.Length > 0 ? " · " : "") + TalleNo.Core.Items.NameOf(it.id) + " ×" + it.n;
                }
            if (tip.Length > 0) _tip.Attach(pill, head + " — " + tip);
            return pill;
        }
        // 단계 at까지(소수부 포함) 합친 피해
        private static long GRaidCum(float at, long hp0, float mul)
        {
            // hp0 is raised to at least 1 so a zero or negative value cannot stall the scale.
            long sum = 0, hp = System.Math.Max(1, hp0);
            float a = at;
            // Adds whole stages while at least one remains, multiplying each next stage's HP by
            // mul and rounding away from zero.
            while (a >= 1f - 1e-6f)
            {
                sum += hp;
                a -= 1f;
                hp = (long)System.Math.Round(hp * (double)mul, System.MidpointRounding.AwayFromZero);
            }
            // The leftover fraction is charged against the next stage's HP, rounded up. For at =
            // 1.5, hp0 = 1000 and mul = 1.6, the sum is 1000 + ceil(1600 × 0.5) = 1800.
            return sum + (long)System.Math.Ceiling(hp * (double)Mathf.Max(0f, a));
        }

        // 누적 피해로 단계, 단계 안에서 깎은 양, 그 단계의 체력을 구한다.
        private static (int stage, long into, long need) GStage(long dmg, long hp0, float mul)
        {
            int stage = 1;
            long hp = System.Math.Max(1, hp0);
            long into = System.Math.Max(0, dmg);
            // Subtracts whole stages with the same rounding as GRaidCum, stopping at stage 99. For
            // dmg = 1800, hp0 = 1000 and mul = 1.6, the result is stage 2, 800 into it, and 1600
            // needed.
            while (into >= hp && stage < 99) { into -= hp; stage++; hp = (long)System.Math.Round(hp * (double)mul, System.MidpointRounding.AwayFromZero); }
            return (stage, into, hp);
        }

        // 전투 연출 — 서버가 돌려준 타마다의 피해를 1초에 한 타씩 체력바에 옮긴다.
        private void PlayGRaid(GraidHitResult r)
        {
            OpenSheet("길드 레이드", null);
            // _reopen is cleared here, before the fight sheet is built.
            _reopen = null;
            // Each value comes from the hit result first, then from the cached packet. If neither
            // has one, hp0 falls back to 500000 and mul to 1.6.
            long hp0 = r.hp0 > 0 ? r.hp0 : (_graid != null && _graid.hp0 > 0 ? _graid.hp0 : 500000);
            float mul = r.mul > 0 ? r.mul : (_graid != null && _graid.mul > 0 ? _graid.mul : 1.6f);
            string gname = _graid != null ? _graid.guildName : "";
            // 무대 배경 = Resources/dungeon/graid
            var wrap = new VisualElement();
            wrap.AddToClassList("dg-fight");
            var stage = new VisualElement();
            stage.AddToClassList("dg-stage");
            stage.AddToClassList("gr-stage");
            {
                var bg = Resources.Load<Texture2D>("dungeon/graid");
                // If the background texture is missing, the stage keeps its stylesheet look.
                if (bg != null) { stage.style.backgroundImage = new StyleBackground(bg); stage.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); }
            }
            // 분위기용 짙은 오버레이
            {
                var dim = new VisualElement();
                dim.AddToClassList("gr-stage-dim");
                // The overlay ignores pointer input so it does not block taps.
                dim.pickingMode = PickingMode.Ignore;
                stage.Add(dim);
            }
            var boss = new BossArt(string.IsNullOrEmpty(r.bossId) ? "graid" : r.bossId, 128f);
            boss.AddToClassList("dg-fight-boss");
            stage.Add(boss);
            // 길드 이름 · 단계 머리표
            var tag = new Label();
            tag.AddToClassList("gr-stage-tag");
            tag.pickingMode = PickingMode.Ignore;
            stage.Add(tag);
            wrap.Add(stage);
            // The fight lives in RaidFightScope: the boss breathes and swells on each hit (and grows
            // back in after a stage break), the bar and timer follow the hits one per second with a
            // damage pop each, and the end shows this fight's damage, the guild's stage and the gold.
            var g = new RaidFightScope { owner = this, boss = boss, stage = stage, wrap = wrap, tag = tag, r = r,
                                         hp0 = hp0, mul = mul, gname = gname, fade = 1f, rnd = new System.Random() };
            // bob0 marks when the boss idle motion starts; BobTick runs every 16 ms.
            g.bob0 = Time.realtimeSinceStartup;
            g.bobJob = boss.schedule.Execute(g.BobTick).Every(16);
            // 보스 이름과 체력바는 한 묶음으로
            var name = new Label(r.boss);
            name.AddToClassList("dg-fight-name");
            wrap.Add(name);
            var hpbar = new VisualElement();
            hpbar.AddToClassList("dg-hp");
            g.fill = new VisualElement();
            g.fill.AddToClassList("dg-hp-fill");
            g.fill.AddToClassList("gr-hp-fill");
            hpbar.Add(g.fill);
            g.hpl = new Label();
            g.hpl.AddToClassList("dg-hp-t");
            hpbar.Add(g.hpl);
            wrap.Add(hpbar);
            // Damage from before this fight is the starting point, so the bar opens where the
            // guild left off, and only a stage this fight reaches shows a break.
            g.cur = System.Math.Max(0, r.before);
            g.shownStage = GStage(g.cur, hp0, mul).stage;
            g.UpdateHp();
            // 타 수 = 초 — 서버가 준 한도만큼 시간 바가 찬다
            g.limit = r.hits > 0 ? r.hits : 60;
            g.tbar = new VisualElement();
            g.tbar.AddToClassList("dg-tbar");
            g.tfill = new VisualElement();
            g.tfill.AddToClassList("dg-tbar-fill");
            g.tbar.Add(g.tfill);
            g.tl = new Label(g.limit + "초");
            g.tl.AddToClassList("dg-tbar-t");
            g.tbar.Add(g.tl);
            wrap.Add(g.tbar);
            g.tStart = Time.realtimeSinceStartup;
            g.tjob = g.tbar.schedule.Execute(g.TimerTick).Every(33);
            _sheetBody.Add(wrap);

            // With no per-hit damage there is nothing to play, so the fight ends at once and no
            // hit job is scheduled.
            g.n = r.hitDmg == null ? 0 : r.hitDmg.Length;
            // A tap skips to the end, which settles the bar on the server's total.
            FightTapSkip(wrap, g.End);
            _dgSkip = g.End;
            if (g.n == 0)
            {
                g.End();
                return;
            }
            // One hit is replayed per 1000 ms.
            g.job = wrap.schedule.Execute(g.HitTick).Every(1000);
        }

        private void LupinChat(string who, string say)
        {
            // Empty messages are dropped, and line breaks become spaces so each message stays on
            // one row.
            if (string.IsNullOrEmpty(say)) return;
            _lpChat.Add((who ?? "", say.Replace('\n', ' ')));
            while (_lpChat.Count > LupinKeep) _lpChat.RemoveAt(0);
            if (_lupinOn && _lpLines != null)
            {
                // Checks whether the view is at the bottom (within 2 px) before adding the row, so
                // it only auto-scrolls if the reader was already there.
                bool atEnd = _lpLines.verticalScroller.value >= _lpLines.verticalScroller.highValue - 2f;
                _lpLines.Add(LupinRow(who ?? "", say.Replace('\n', ' ')));
                while (_lpLines.contentContainer.childCount > LupinKeep) _lpLines.contentContainer.RemoveAt(0);
                if (atEnd) LupinScrollEnd();
            }
        }

        // ---- 루팡창 ----------------------------------------------------------------------
        private void LupinToggle(bool on)
        {
            // Asking for the current state does nothing. Opening is refused while logged out, but
            // closing is always allowed.
            if (on == _lupinOn) return;
            if (on && !_loggedIn) return;
            _lupinOn = on;
            // The panel takes the same screen space, so any open pop-up and sheet are closed
            // first.
            if (on) { ClosePop(); CloseSheet(); }   // 같은 자리 — 접는 창·열린 시트는 거두고
            LupinBuild();
            WindowShell.SetLupin(on);
            _lp.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (_lpMain != null) _lpMain.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
            if (on)
            {
                LupinRefresh();
                LupinDrawLines();
                // The old tick is paused before a new one is made so two refresh loops never run
                // at once. The new tick refreshes every 500 ms only while the panel is on.
                _lpTick?.Pause();
                _lpTick = _lp.schedule.Execute(() => { if (_lupinOn) LupinRefresh(); }).Every(500);
                // 켜자마자 입력칸에 바로 타이핑되게 포커스
                _lpInput.schedule.Execute(() => _lpInput.Focus()).ExecuteLater(80);
            }
            else { _lpTick?.Pause(); _lpTick = null; }
        }

        // 인식 펌프 + 종료 요청 처리
        private void LupinPoll()
        {
            // Pumps every poll, whether or not an exit was asked for.
            LupinPump();
            if (!WindowShell.LupinExitAsk) return;
            // The flag is cleared before the panel is closed, so each exit request is handled
            // once.
            WindowShell.LupinExitAsk = false;
            if (_lupinOn) LupinToggle(false);
        }
    }
}
