/*
 * Builds the chat window's world-raid screens from raid state and the player's dungeon counters.
 * RaidBody draws the raid tab from _raid; when _raid is null it asks the server for the state and
 * offers a retry button instead. PlayRaid replays one attack result on scheduled jobs that tick
 * hit by hit, and a tap can skip straight to the result. Its closing button returns to the raid
 * tab and requests the state again. RaidCard turns raid broadcast events into news cards, and
 * RefreshRaidBar keeps a small HP row in the notice area. The cards, the HP row and the closing
 * button all open the dungeon screen with _dgTab set to 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Fills _sheetTool with the free-run and ticket counters and _sheetBody with the boss
        /// card, HP gauge, phase chips, own contribution, ranking, reward preview and the attack
        /// button, in that order.
        /// </summary>
        void RaidBody(DungeonView dv)
        {
            _sheetTool.Clear();
            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            // Mathf.Max keeps the denominator at least 1, so raidLeft 0 with raidPerDay 0 reads
            // "무료 0 / 1" and takes the red pill class.
            var free = new Label("무료 " + dv.raidLeft + " / " + Mathf.Max(1, dv.raidPerDay));
            free.AddToClassList("bag-tab");
            free.AddToClassList(dv.raidLeft > 0 ? "bag-tab-on" : "dg-pill-red");
            tabs.Add(free);
            var ticket = new Label("입장권 " + dv.tickets);
            ticket.AddToClassList("bag-tab");
            // The ticket tab is highlighted only once free runs are used up and tickets remain,
            // the same order the attack button follows.
            if (dv.raidLeft == 0 && dv.tickets > 0) ticket.AddToClassList("bag-tab-on");
            ticket.style.marginLeft = 4;
            tabs.Add(ticket);
            _sheetTool.Add(tabs);
            var r = _raid;
            // Without raid state only the hint and the retry button are drawn, and a request is
            // sent right away when logged in; the early return skips every section below.
            if (r == null)
            {
                _sheetBody.Add(HintRow("레이드 상태를 받는 중… 안 뜨면 아래를 눌러 주세요"));
                var again = new Button(() => { if (_loggedIn) _chat.RaidView(); }) { text = "다시 받기" };
                again.AddToClassList("quest-btn");
                again.AddToClassList("quest-btn-on");
                _sheetBody.Add(again);
                if (_loggedIn) _chat.RaidView();
                return;
            }
            var alive = r.alive;
            // The hpMax guard avoids dividing by zero. For example, hp 3,260 of 10,000 gives frac
            // 0.326 and pct 33.
            var frac = r.hpMax > 0 ? Mathf.Clamp01((float)r.hp / r.hpMax) : 0f;
            var pct = Mathf.RoundToInt(frac * 100f);
            // 보스 카드.
            var card = new VisualElement();
            card.AddToClassList("dg-hero");
            card.AddToClassList("dg-raid");
            var hq = new VisualElement();
            hq.AddToClassList("dg-hero-big");
            hq.AddToClassList("dg-hero-big-raid");
            var art = new BossArt("raid", 70f);
            if (!alive) art.style.opacity = 0.35f;
            hq.Add(art);
            card.Add(hq);
            var col = new VisualElement();
            col.AddToClassList("enh-hero-txt");
            var nm = new Label(r.boss);
            nm.AddToClassList("enh-hero-name");
            col.Add(nm);
            // While alive it shows name, ordinal and phase name. Otherwise killedAt > 0 separates
            // "killed" from "escaped", followed by the next spawn time formatted with the ko-KR
            // culture as month/day, AM/PM marker and hour.
            var info = new Label(alive
                ? r.name + " · " + r.n + "번째 용 · " + r.phaseName + " 단계"
                : (r.killedAt > 0 ? "쓰러졌다 · 다음은 " : "도망쳤다 · 다음은 ")
                  + MsgTime(r.nextAt).ToString("M/d tt h시", new CultureInfo("ko-KR")));
            info.AddToClassList("enh-hero-sub");
            col.Add(info);
            var hpRow = new VisualElement();
            hpRow.style.flexDirection = FlexDirection.Row;
            hpRow.style.alignItems = Align.FlexEnd;
            hpRow.style.marginTop = 3;
            var hpl = new Label(alive ? "체력 " + r.hp.ToString("N0") + " / " + r.hpMax.ToString("N0") : "최대 체력 " + r.hpMax.ToString("N0"));
            hpl.AddToClassList("dg-hero-hp");
            hpRow.Add(hpl);
            // The escape countdown appears only while the boss is alive.
            if (alive)
            {
                var until = new Label("도망까지 " + RaidLeftText(r.until));
                until.AddToClassList("enh-hero-d");
                until.style.marginLeft = 6;
                until.style.marginBottom = 1;
                hpRow.Add(until);
            }
            col.Add(hpRow);
            card.Add(col);
            var best = new VisualElement();
            best.AddToClassList("dg-hero-best");
            // The big figure is the HP percent while alive, "처치" after a kill, and a dash after an
            // escape.
            var bpct = new Label(alive ? pct + "%" : (r.killedAt > 0 ? "처치" : "—"));
            bpct.AddToClassList("dg-hero-bv");
            // At 20% or less the figure turns red. A dead boss gets a grey figure whatever its
            // cause.
            bpct.style.color = alive ? (pct <= 20 ? new Color(0.88f, 0.22f, 0.22f) : RaidColor) : new Color(0.54f, 0.58f, 0.63f);
            best.Add(bpct);
            var bl = new Label(alive ? "남은 체력" : "지난 용");
            bl.AddToClassList("dg-hero-bl");
            best.Add(bl);
            card.Add(best);
            _sheetBody.Add(card);
            // 체력 — 분위기용이라 글자는 없고, 단계 자리를 표시만 합니다.
            var gauge = new VisualElement();
            gauge.AddToClassList("dg-g");
            gauge.AddToClassList("raid-g");
            // The fill is added only when frac is above zero, so a dead or zero-HP boss shows an
            // empty gauge.
            if (frac > 0)
            {
                var gf = new VisualElement();
                gf.AddToClassList("dg-g-fill");
                gf.AddToClassList("raid-g-fill");
                if (pct <= 20) gf.AddToClassList("raid-g-fill-rage");
                gf.style.width = Length.Percent(frac * 100f);
                gauge.Add(gf);
            }
            // Ticks start at index 1, so the first phase boundary gets no mark. Each tick sits at
            // phases[i].from read as a 0..1 fraction, e.g. 0.5 lands at 50%.
            if (r.phases != null)
                for (var i = 1; i < r.phases.Length; i++)
                {
                    var tick = new VisualElement();
                    tick.AddToClassList("dg-g-tick");
                    tick.AddToClassList("raid-g-tick");
                    tick.style.left = Length.Percent(r.phases[i].from * 100f);
                    gauge.Add(tick);
                }
            _sheetBody.Add(gauge);
            // 단계 — 지금 단계에 불이 들어옵니다.
            var ph = new VisualElement();
            ph.AddToClassList("raid-phases");
            if (r.phases != null)
                for (var i = 0; i < r.phases.Length; i++)
                {
                    var p = r.phases[i];
                    // A chip's upper bound is the next phase's from, and the last phase uses 0.
                    // With from values 1, 0.5 and 0.2 the chips read 100~50%, 50~20% and 20~0%.
                    var until = i + 1 < r.phases.Length ? r.phases[i + 1].from : 0f;
                    // Only the chip whose index equals r.phase lights up, and none does once the
                    // boss is gone.
                    var live = alive && i == r.phase;
                    // The damage multiplier is appended only when below 1. The crit bonus is a
                    // fraction shown as percentage points, so 0.2 reads "+20%p".
                    var chip = Chip(p.name + " "
                        + Mathf.RoundToInt(p.from * 100f) + "~" + Mathf.RoundToInt(until * 100f) + "%"
                        + (p.mult < 1f ? " · 피해 ×" + p.mult.ToString("0.#") : "")
                        + (p.critBonus > 0 ? " · 크리 +" + Mathf.RoundToInt(p.critBonus * 100f) + "%p" : ""),
                        live ? RaidColor : new Color(0.55f, 0.60f, 0.66f), live);
                    chip.AddToClassList("raid-phase-chip");
                    ph.Add(chip);
                }
            _sheetBody.Add(ph);
            // 내 기여도.
            var me = new VisualElement();
            me.AddToClassList("raid-me");
            // myShare is a fraction, shown times 100 with one decimal. A zero myDmg replaces the
            // whole line with the not-yet-hit text.
            var mt = new Label(r.myDmg > 0
                ? "내 기여 " + r.myDmg.ToString("N0") + "  (" + (r.myShare * 100f).ToString("0.#") + "%)"
                : "아직 안 때렸어요");
            mt.AddToClassList("raid-me-t");
            me.Add(mt);
            var sp = new VisualElement();
            sp.style.flexGrow = 1;
            me.Add(sp);
            // The rank prefix appears only when myRank is positive; the participant count is
            // always shown.
            var mr = new Label((r.myRank > 0 ? r.myRank + "위 · " : "") + "참여 " + r.joined + "명");
            mr.AddToClassList("raid-me-r");
            me.Add(mr);
            _sheetBody.Add(me);
            // 누적 기여 순위.
            if (r.top != null && r.top.Length > 0)
            {
                var tp = new VisualElement();
                tp.AddToClassList("raid-top");
                for (int i = 0; i < r.top.Length; i++)
                {
                    var t = r.top[i];
                    var tr = new VisualElement();
                    tr.AddToClassList("raid-top-row");
                    if (i == 0) tr.AddToClassList("raid-top-1");
                    var tk = new Label((i + 1).ToString());
                    tk.AddToClassList("raid-top-rk");
                    tr.Add(tk);
                    var tn = new Label(t.name);
                    tn.AddToClassList("raid-top-nm");
                    tr.Add(tn);
                    // 기여도 — 1등을 칸의 꼭대기로 두고 나머지를 비율로.
                    var tb = new VisualElement();
                    tb.AddToClassList("raid-top-bar");
                    var tf = new VisualElement();
                    tf.AddToClassList("raid-top-bf");
                    // Bars are scaled against top[0].share, so the leader fills the bar and others
                    // are proportional; the 0.0001 floor avoids dividing by zero. For example,
                    // leader 0.40 and entry 0.10 give 25%, and Clamp01 caps any entry above the
                    // leader at 100%.
                    tf.style.width = Length.Percent(Mathf.Clamp01(t.share / Mathf.Max(0.0001f, r.top[0].share)) * 100f);
                    tb.Add(tf);
                    tr.Add(tb);
                    var tv = new Label(RaidShort(t.dmg) + "  " + (t.share * 100f).ToString("0.#") + "%");
                    tv.AddToClassList("raid-top-v");
                    tr.Add(tv);
                    tp.Add(tr);
                }
                // The last-hit line needs a kill and a non-empty lastName.
                if (!alive && !string.IsNullOrEmpty(r.lastName) && r.killedAt > 0)
                {
                    var last = new Label("막타 " + r.lastName);
                    last.AddToClassList("raid-last");
                    tp.Add(last);
                }
                _sheetBody.Add(tp);
            }
            // 보상 미리보기 — 누가 받을지는 서버가 기여도로 정합니다.
            if (r.rewards != null)
            {
                var ht = new Label("처치 보상 · 기여도로 지급함에");
                ht.AddToClassList("opt-title");
                _sheetBody.Add(ht);
                var rw = new VisualElement();
                rw.AddToClassList("raid-rw");
                // Each reward group becomes one row: its tag, then an icon and name per item, with
                // "×n" only when the count is above 1.
                foreach (var g in r.rewards)
                {
                    var row = new VisualElement();
                    row.AddToClassList("raid-rw-row");
                    var tg = new Label(g.tag);
                    tg.AddToClassList("raid-rw-tag");
                    row.Add(tg);
                    if (g.items != null)
                        foreach (var it in g.items)
                        {
                            row.Add(new ItemArt(RewardArt(it.id), 16f));
                            var rn = new Label(RaidRewardName(it.id) + (it.n > 1 ? " ×" + it.n : ""));
                            rn.AddToClassList("raid-rw-n");
                            rn.style.color = RewardColor(it.id);
                            row.Add(rn);
                        }
                    rw.Add(row);
                }
                _sheetBody.Add(rw);
            }
            // 도전 — 무료가 먼저 소진되고 입장권 순.
            var canHit = alive && (dv.raidLeft > 0 || dv.tickets > 0);
            var go = new Button(() => Act(() => _chat.Raid(), null));
            go.AddToClassList("enh-go");
            go.AddToClassList("shop-go");
            go.AddToClassList("raid-go");
            go.SetEnabled(canHit);
            // The label checks in this order: boss gone, free run left, ticket left, nothing left
            // for today.
            var gt = new Label(!alive ? "용이 잠들어 있다" : dv.raidLeft > 0 ? "도전" : dv.tickets > 0 ? "입장권으로 도전" : "오늘은 끝");
            gt.AddToClassList("enh-go-t");
            go.Add(gt);
            string sub;
            if (alive) sub = dv.raidLeft > 0 ? "오늘 " + dv.raidLeft + "번 남음 · 60초" : dv.tickets > 0 ? dv.tickets + "장 남음" : "내일 다시";
            else sub = MsgTime(r.nextAt).ToString("M/d tt h시", new CultureInfo("ko-KR")) + " 에 다시";
            var gl = new Label(sub); gl.AddToClassList("enh-go-c");
            go.Add(gl);
            _sheetBody.Add(go);
        }
        /// <summary>
        /// The two star-prefixed ids stand for reward categories and get fixed labels; any other id
        /// is looked up through Items.NameOf.
        /// </summary>
        static string RaidRewardName(string id)
        {
            if (id == "*mythic") return "신화 장비";
            if (id == "*artifact") return "아티팩트 장비";
            return Items.NameOf(id);
        }
        /// <summary>
        /// Opens a sheet titled with r.name and clears _reopen. It drives three scheduled jobs:
        /// boss bobbing every 16 ms, the time bar every 33 ms and one damage step every 1000 ms.
        /// EndFight pauses all three.
        /// </summary>
        void PlayRaid(RaidResult r)
        {
            OpenSheet(r.name, null);
            _reopen = null;
            var wrap = new VisualElement();
            wrap.AddToClassList("dg-fight");
            wrap.AddToClassList("dg-arena-raid");
            var stage = new VisualElement();
            stage.AddToClassList("dg-stage");
            stage.AddToClassList("dg-stage-raid");
            var boss = new BossArt("raid", 128f);
            boss.AddToClassList("dg-fight-boss");
            stage.Add(boss);
            wrap.Add(stage);
            // 용의 제자리 호흡.
            var bob0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem bobJob = null;
            // The boss drifts on two sine waves: 0.9 px sideways at 1.7 cycles per second and 1.8
            // px vertically at 1.1 cycles per second. Outside play mode the time reads 0.
            bobJob = boss.schedule.Execute(() =>
            {
                var uv = Application.isPlaying ? Time.realtimeSinceStartup : 0f;
                boss.style.translate = new StyleTranslate(new Translate(
                    new Length(0.9f * Mathf.Sin((uv - bob0) * 1.7f * (Mathf.PI * 2f)), LengthUnit.Pixel),
                    new Length(1.8f * Mathf.Sin((uv - bob0) * 1.1f * (Mathf.PI * 2f)), LengthUnit.Pixel)));
            }).Every(16);
            var nm = new Label(r.boss);
            nm.AddToClassList("dg-fight-name");
            wrap.Add(nm);
            var hpBar = new VisualElement();
            hpBar.AddToClassList("dg-hp");
            var fill = new VisualElement();
            fill.AddToClassList("dg-hp-fill");
            fill.AddToClassList("raid-hp-fill");
            hpBar.Add(fill);
            var hpl = new Label();
            hpl.AddToClassList("dg-hp-t");
            hpBar.Add(hpl);
            wrap.Add(hpBar);
            // hp is a local shared by Show, the step job, Skip and EndFight. It starts at hpBefore
            // and drops as steps are replayed.
            var hp = r.hpBefore;
            void Show()
            {
                var f = r.hpMax > 0 ? Mathf.Clamp01((float)hp / r.hpMax) : 0f;
                fill.style.width = Length.Percent(f * 100f);
                var p = Mathf.RoundToInt(f * 100f);
                // The fill colour changes at 60% and 20% of hpMax.
                fill.style.backgroundColor = f >= 0.6f ? new Color(0.95f, 0.62f, 0.16f)
                    : f >= 0.2f ? new Color(0.88f, 0.52f, 0.12f) : new Color(0.85f, 0.34f, 0.16f);
                hpl.text = hp.ToString("N0") + " / " + r.hpMax.ToString("N0") + " (" + p + "%)";
            }
            Show();
            // The time limit comes from _s.dungeon.timeSec and falls back to 60 seconds when it is
            // missing or not positive.
            var limit = _s.dungeon != null && _s.dungeon.timeSec > 0 ? _s.dungeon.timeSec : 60;
            var tbar = new VisualElement();
            tbar.AddToClassList("dg-tbar");
            var tfill = new VisualElement();
            tfill.AddToClassList("dg-tbar-fill");
            tbar.Add(tfill);
            var tl = new Label(limit + "초");
            tl.AddToClassList("dg-tbar-t");
            tbar.Add(tl);
            wrap.Add(tbar);
            var tStart = Time.realtimeSinceStartup;
            IVisualElementScheduledItem tjob = null;
            tjob = tbar.schedule.Execute(() =>
            {
                // sec is the remaining fraction and the label shows elapsed time. With a 60 s
                // limit, 15 s in gives width 75% and "15.0초". The low class applies at the last
                // 20%, i.e. from 48 s. Outside play mode elapsed equals the limit, so the bar
                // reads empty.
                var e = Application.isPlaying ? Time.realtimeSinceStartup - tStart : limit;
                var sec = Mathf.Clamp01(1f - e / limit);
                tfill.style.width = Length.Percent(sec * 100f);
                tfill.EnableInClassList("dg-tbar-low", sec <= 0.2f);
                // 소수 첫째 자리까지.
                tl.text = (limit * (1f - sec)).ToString("0.0") + "초";
            }).Every(33);
            _sheetBody.Add(wrap);
            // n is the number of damage steps. i2 is the next step to replay, and the step job and
            // Skip both advance it.
            int n = r.dmg == null ? 0 : r.dmg.Length;
            int i2 = 0;
            var rnd = new System.Random();
            IVisualElementScheduledItem job = null;
            bool ended = false;
            // 결과 — 막대를 서버가 준 마지막 체력에 맞추고, 피해·순위·골드를 적고, 레이드로 돌아갈 단추를 둔다.
            void EndFight()
            {
                // Reached from Skip or from the last step. The flag makes a later tap a no-op.
                ended = true;
                job?.Pause();
                tjob?.Pause();
                bobJob?.Pause();
                _dgSkip = null;
                // The bar ends at the server's hpAfter rather than the locally summed value.
                hp = r.hpAfter;
                Show();
                var res = new Label(r.killed ? r.boss + Josa.Eul(r.boss) + " 쓰러뜨렸습니다!"
                                             : "이번 피해 " + r.myDmg.ToString("N0") + " · 기여 " + (r.myShare * 100f).ToString("0.#") + "%");
                res.AddToClassList("dg-result");
                wrap.Add(res);
                // A phase change during this attack adds the next-phase note after the rank.
                var rank = new Label((r.rank > 0 ? r.rank + "위 · " : "") + "참여 " + r.joined + "명" + (r.phaseTo > r.phaseFrom ? " · 다음 단계로!" : ""));
                rank.AddToClassList("dg-gold");
                wrap.Add(rank);
                var gold = new Label("싸우며 캔 골드 +" + r.gold.ToString("N0"));
                gold.AddToClassList("dg-gold");
                wrap.Add(gold);
                Sys("[레이드] " + r.boss + "에게 " + r.myDmg.ToString("N0") + " 피해" + (r.killed ? " · 처치!" : "") + " · 골드 +" + r.gold.ToString("N0"));
                // The raid state is asked for again; its reply redraws the raid tab with the new HP.
                var back = new Button(() => { _dgTab = 2; _raidSel = 0; OpenDungeons(); if (_loggedIn) _chat.RaidView(); }) { text = "레이드로" };
                back.AddToClassList("quest-btn");
                back.AddToClassList("quest-btn-on");
                back.AddToClassList("dg-back");
                wrap.Add(back);
            }
            void Skip()
            {
                // The ended flag makes repeated taps harmless. Remaining hits are applied with a
                // floor of 0 before EndFight overwrites hp with hpAfter.
                if (ended) return;
                ended = true;
                job?.Pause();
                tjob?.Pause();
                bobJob?.Pause();
                for (; i2 < n; i2++) hp = Math.Max(0, hp - r.dmg[i2].d);
                Show();
                EndFight();
            }
            // 화면을 누르면 바로 건너뜁니다 — 이미 받은 결과라 잃을 게 없음
            FightTapSkip(wrap, Skip);
            // _dgSkip exposes Skip outside this method until EndFight clears it.
            _dgSkip = Skip;
            // With no steps the result is shown at once and the step job is never scheduled.
            if (n == 0) { _dgSkip(); return; }
            var per = 1000L;
            job = wrap.schedule.Execute(() =>
            {
                // This guard also ends the fight if the job fires again after the last step.
                if (i2 >= n) { job.Pause(); EndFight(); return; }
                var steps = r.dmg;
                var d = steps[i2++];
                hp = Math.Max(0, hp - d.d);
                Show();
                var row = new Label("⚔ " + d.who + (d.crit ? "  크리! " : "  ") + d.d.ToString("N0"));
                row.AddToClassList(d.crit ? "raid-dmg-crit" : "raid-dmg-row");
                void Shake()
                {
                    row.schedule.Execute(() =>
                    {
                        row.style.translate = new StyleTranslate(new Translate(
                            new Length(4.5f * Mathf.Sin(((Time.realtimeSinceStartup * 80f) % 1f) * (Mathf.PI * 2f)), LengthUnit.Pixel),
                            Length.None(), 0));
                    }).ExecuteLater(0L);
                    row.schedule.Execute(() => row.style.translate = new StyleTranslate(new Translate(Length.None(), Length.None(), 0))).ExecuteLater(195L);
                }
                // A row shakes on a crit, or on a hit of at least 1% of hpMax with a floor of 1.
                // For example, hpMax 1,000,000 gives a 10,000 threshold. The shake sets one offset
                // at once and resets it 195 ms later.
                if (d.crit) { Shake(); }
                else if (d.d >= Math.Max(1, r.hpMax / 100)) { Shake(); }
                _sheetBody.Add(row);
                // 새 내용이 맨 아래에 닿도록 스크롤을 맞춥니다
                _sheetBody.contentContainer.schedule.Execute(() => _sheetBody.ScrollTo(row)).ExecuteLater(0L);
                // After the last step the result appears immediately rather than one interval
                // later.
                if (i2 >= n) { job.Pause(); EndFight(); }
            }).Every(per);
        }
        /// <summary>
        /// Builds a raid news card from a broadcast. The default branch covers "ran" and any other
        /// event name, and an empty boss name falls back to a fixed one.
        /// </summary>
        void RaidCard(Shout sh)
        {
            var c = RaidColor;
            var boss = string.IsNullOrEmpty(sh.boss) ? "흑요석 드래곤" : sh.boss;
            string title;
            var chips = new List<VisualElement>();
            var clickable = false;
            switch (sh.ev)
            {
                case "spawn":
                    // The clickable flag passed to NewsCard is true only for spawn and kill
                    // events.
                    clickable = true;
                    title = "<color=#" + Hex(c) + ">" + boss + "</color>" + Josa.Ee(boss) + " 깨어났다!";
                    chips.Add(Chip("체력 " + sh.hp.ToString("N0"), c));
                    chips.Add(Chip("하루 1번 무료 · 입장권으로 더"));
                    chips.Add(Chip("누르면 레이드 →"));
                    break;
                case "phase":
                    // The phase name is taken from sh.phase, and an out-of-range index gives an
                    // empty name. Phase 2 and above also switch to a red tint and add the crit
                    // chip.
                    var names = new[] { "비늘", "약화", "광폭" };
                    var pn = sh.phase >= 0 && sh.phase < names.Length ? names[sh.phase] : "";
                    var pcol = sh.phase >= 2 ? new Color(1f, 0.42f, 0.35f) : c;
                    title = boss + " — <color=#" + Hex(pcol) + ">" + pn + " 단계!</color>";
                    // The percent uses a floor of 1 for hpMax. For example, hp 250,000 of
                    // 1,000,000 gives 25%.
                    chips.Add(Chip("남은 체력 " + Mathf.RoundToInt(100f * sh.hp / Mathf.Max(1f, sh.hpMax)) + "%", pcol, sh.phase >= 2));
                    if (sh.phase >= 2) chips.Add(Chip("모두 크리 +20%p", pcol));
                    if (!string.IsNullOrEmpty(sh.by)) chips.Add(Chip(sh.by + " 님이 깎음"));
                    chips.Add(Chip("누르면 레이드 →"));
                    break;
                case "kill":
                    clickable = true;
                    title = "<color=#" + Hex(c) + ">" + boss + "</color> 처치!"
                        + (sh.top != null && sh.top.Length > 0 ? "  1등 " + sh.top[0].name : "");
                    if (sh.top != null)
                    {
                        // At most three ranking chips are added, and the first is highlighted in
                        // gold.
                        for (int i = 0; i < sh.top.Length && i < 3; i++)
                            chips.Add(Chip((i + 1) + "등 " + sh.top[i].name + " " + (sh.top[i].share * 100f).ToString("0") + "%", i == 0 ? new Color(1f, 0.85f, 0.3f) : c, i == 0));
                    }
                    if (!string.IsNullOrEmpty(sh.last)) chips.Add(Chip("막타 " + sh.last, new Color(1f, 0.6f, 0.3f)));
                    chips.Add(Chip("참여 " + sh.joined + "명"));
                    break;
                default: // "ran"
                    title = boss + Josa.Ee(boss) + " 도망쳤다…";
                    chips.Add(Chip("남은 체력 " + Mathf.RoundToInt(100f * sh.hp / Mathf.Max(1f, sh.hpMax)) + "%"));
                    if (sh.nextAt > 0) chips.Add(Chip(MsgTime(sh.nextAt).ToString("M/d tt h시", new CultureInfo("ko-KR")) + " 에 다시"));
                    break;
            }
            // The shout itself goes to NewsCard only for kill events.
            var box = NewsCard("레이드", c, null, title, chips, sh.ev == "kill" ? sh : null, clickable);
            var tile = box.Q<VisualElement>(null, "nc-tile");
            if (tile != null) tile.Add(new BossArt("raid", 30f));
            // The cheer button, if the card has one, is hidden for every event except a kill.
            if (sh.ev != "kill")
            {
                var cheer = box.Q<Button>(null, "cheer");
                if (cheer != null) cheer.style.display = DisplayStyle.None;
            }
            // A click anywhere on the card stops propagation and opens the dungeon screen on the
            // raid tab.
            box.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _dgTab = 2; OpenDungeons(); });
            _lastTalkSender = null;
            Push(_talkRows, box, true);
        }
        /// <summary>
        /// Keeps a one-line raid HP row in the notice area, shown only while a live boss is known
        /// and the session state is loaded.
        /// </summary>
        void RefreshRaidBar()
        {
            var notice = _root.Q<VisualElement>("notice");
            if (notice == null) return;
            var show = _raid != null && _raid.alive && _s.loaded;
            // The row is built once, on the first call where it should show. Later calls only
            // toggle its display and update its fill and percent.
            if (_raidRow == null)
            {
                if (!show) return;
                var row0 = new VisualElement();
                row0.AddToClassList("raid-row");
                row0.Add(new BossArt("raid", 16f));
                var t = new Label(_raid.boss);
                t.AddToClassList("raid-row-t");
                row0.Add(t);
                var g = new VisualElement();
                g.AddToClassList("raid-row-g");
                _raidRowFill = new VisualElement();
                _raidRowFill.AddToClassList("raid-row-gf");
                g.Add(_raidRowFill);
                row0.Add(g);
                _raidRowPct = new Label();
                _raidRowPct.AddToClassList("raid-row-p");
                row0.Add(_raidRowPct);
                row0.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _dgTab = 2; OpenDungeons(); });
                notice.Add(row0);
                _raidRow = row0;
            }
            _raidRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            // This uses the same hpMax guard as the raid tab. At 20% or less the rage class is
            // added, and above that it is removed again.
            var f = _raid.hpMax > 0 ? Mathf.Clamp01((float)_raid.hp / _raid.hpMax) : 0f;
            _raidRowFill.style.width = Length.Percent(f * 100f);
            _raidRowFill.EnableInClassList("raid-row-gf-rage", f <= 0.2f);
            _raidRowPct.text = Mathf.RoundToInt(f * 100f) + "%";
        }
    }
}
