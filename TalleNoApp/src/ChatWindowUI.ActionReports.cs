/*
 * Turns the result of one server action, carried in a ProgPacket and selected by its act string,
 * into player feedback: chat lines through Sys, Mine and AlertAdd, pop-up Toasts, and effect state
 * that other parts of the window animate. Many cases first offer the result to an effect runner
 * such as FuseFxTake, ForgeFxTake, AppraiseFxTake, RerollFxTake, AscendFxTake, QuestFx or
 * GoldChestFxTake. When that runner returns true, it has taken the result, and the callback it was
 * given shows it later, so the case breaks instead of showing it twice. Other cases leave state
 * that is read elsewhere: _enhFx for the enhance banner, _afterToast for a bonus roulette after a
 * toast, _forgeSub and _forgeBurstCap for forge captions, and _reelJack for the chest reel. An act
 * with no matching case produces no output, and most cases break without output when their payload
 * is null or not ok.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;
using QRow = System.ValueTuple<string, int, string, bool>;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Dispatches one action result. The act field picks the case, and the packet field of the
        /// same name holds that case's payload.
        /// </summary>
        private void ReportAction(ProgPacket p) {
            switch (p.act) {
                case "enhance": {
                    // The tutorial moves on only after a successful enhance while it waits at the
                    // enhance step. TutAfterEnhance is not called directly: it is scheduled on the
                    // root element to run 1600 ms later.
                    if (_tut != null && _tutStep == TutEnhStep && p.enhance != null && p.enhance.ok)
                        _root.schedule.Execute(TutAfterEnhance).ExecuteLater(1600);
                    var r = p.enhance;
                    if (r == null) break;
                    // A batch with at least one try means several enhance attempts ran. The batch
                    // is reported as one alert, followed by exactly one of a break notice, a toast
                    // or the _enhFx banner. Every branch of this block ends in break, so the
                    // single-attempt code below never runs for a batch.
                    if (p.batch != null && p.batch.tried > 0) {
                        var bt = p.batch;
                        // Example: 10 tries with 3 wins and 7 fails, from +4 to +6, spending 12345
                        // gold, gives the mode name, the counts, "+4 → +6" and the gold grouped by
                        // the N0 format. A non-empty stopped reason is added on its own line.
                        AlertAdd((r.mode == "plain" ? "일반 강화" : "랜덤 강화") + " " + bt.tried + "번 — 성공 " + bt.wins + " · 실패 " + bt.fails
                            + "  (+" + bt.plusFrom + " → +" + bt.plusTo + ", " + bt.spent.ToString("N0") + " 골드)"
                            + (!string.IsNullOrEmpty(bt.stopped) ? "\n" + bt.stopped : ""));
                        // The item counts as destroyed only when both the batch and the last
                        // result report a break. The message names the slot that is now empty, or
                        // reports the fallback pickaxe when r.slot is None. ConsolText's text is
                        // appended to both the chat line and the toast.
                        if (bt.broken && r.broken) {
                            string bn = Items.NameOf(r.brokenId);
                            string cons = ConsolText(r);
                            Sys(bn + " +" + r.brokenPlus + " 이(가) 강화 중에 터졌습니다… " + (r.slot != (int)EquipSlot.None ? SlotName((EquipSlot)r.slot) + " 칸이 비었습니다." : "기본 곡괭이를 끼웠습니다.") + cons);
                            Toast("터졌다…", bn + " +" + r.brokenPlus + " 이(가) 사라졌습니다" + cons, false, null, r.brokenId, -1, null, 0, true);
                            break;
                        }
                        // blines collects one coloured toast line per attempt. summary will hold
                        // the per-option totals. bonus ends up as the last successful attempt that
                        // earned a bonus roulette, because each later one overwrites it.
                        List<ToastLine> blines = null;
                        string summary = "";
                        EnhanceBonus bonus = null;
                        if (p.enhanceAll != null && p.enhanceAll.Length > 0) {
                            blines = new List<ToastLine>();
                            // gains holds this batch's increase per option index. Only indices 0
                            // to 2 are added, which keeps them inside the three-slot array.
                            var gains = new float[3];
                            foreach (var e in p.enhanceAll) {
                                if (e.ok) {
                                    blines.Add(new ToastLine("+" + e.plus + "  " + e.optName + " +" + PickOptions.Text((PickOption)e.opt, e.gain, e.unit), new Color(0.16f, 0.5f, 0.2f)));
                                    if (e.opt >= 0 && e.opt < 3) gains[e.opt] += e.gain;
                                    if (HasBonus(e.bonus)) {
                                        // A bonus attempt gets an extra orange line after its
                                        // success line. The last ToastLine argument marks that
                                        // line differently from the ordinary ones.
                                        blines.Add(new ToastLine("+" + e.bonus.plus + "  보너스 룰렛 대기!", new Color(0.85f, 0.45f, 0f), null, true));
                                        bonus = e.bonus;
                                    }
                                } else {
                                    // A failed attempt is labelled broken, dropped (with its from
                                    // and to levels) or plain failure, checked in that order. Only
                                    // dropped lines are red; the others are grey.
                                    blines.Add(new ToastLine(e.broken ? "터짐…" : e.dropped ? "하락 +" + e.dropFrom + " → +" + e.plus : "실패",
                                        e.dropped ? new Color(0.85f, 0.2f, 0.2f) : new Color(0.62f, 0.67f, 0.72f)));
                                }
                            }
                            var totals = new List<string>();
                            // Each option's total adds its base, ref, added and bonus parts from
                            // _s.Opt. When the pending roulette bonus targets this option, its
                            // gain is subtracted so the shown total leaves it out. Example: 10 + 2
                            // + 5 + 3, with a pending bonus gain of 3, shows 17.
                            foreach (PickOption o in PickOptions.All) {
                                var oi = _s.Opt(o);
                                float total = oi.baseAmt + oi.refAmt + oi.added + oi.bonus;
                                if (bonus != null && bonus.opt == (int)o) total -= bonus.gain;
                                // The batch's gain for an option is shown in brackets only when
                                // the batch raised that option.
                                totals.Add(ShortOpt(o) + " " + PickOptions.Text(o, total, oi.unit) + (gains[(int)o] > 0f ? "  (+" + PickOptions.Text(o, gains[(int)o], oi.unit) + ")" : ""));
                            }
                            summary = string.Join("\n", totals);
                        }
                        // held is the item pictured on the toast: the item in the enhanced slot,
                        // or the equipped pickaxe when no slot is given.
                        string held = r.slot != (int)EquipSlot.None ? _s.GetEquipped((EquipSlot)r.slot) : _s.GetEquipped(EquipSlot.Pickaxe);
                        // For slot gear, the multi-line totals are replaced by one line. It shows
                        // the slot's accumulated added amount from GearEnhOf, or 0 when there is
                        // none. The summed gain of every successful attempt follows in brackets.
                        if (r.slot != (int)EquipSlot.None && p.enhanceAll != null && p.enhanceAll.Length > 0) {
                            float gained = 0f;
                            foreach (var e in p.enhanceAll)
                                if (e.ok) gained += e.gain;
                            var gear = _s.GearEnhOf((EquipSlot)r.slot);
                            var po = (PickOption)r.opt;
                            summary = SlotName((EquipSlot)r.slot) + " " + r.optName + " 강화 +" + PickOptions.Text(po, gear != null ? gear.added : 0f, r.unit)
                                + (gained > 0f ? "  (+" + PickOptions.Text(po, gained, r.unit) + ")" : "");
                        }
                        // A toast is used only when at least one attempt won and WowOfPlus rates
                        // the level jump at 2 or more. Every other batch goes to the banner below.
                        if (bt.wins > 0 && WowOfPlus(bt.plusFrom, bt.plusTo) >= 2) {
                            Toast("+" + bt.plusFrom + " → +" + bt.plusTo, summary + (bonus != null ? "\n닫으면 +" + bonus.plus + " 보너스 룰렛!" : ""),
                                bt.wins > 0, null, held, WowOfPlus(bt.plusFrom, bt.plusTo), blines, bt.plusTo);
                            // _afterToast is set to start BonusRoulette with TellBonus as its
                            // completion. This matches the toast text, which says the roulette
                            // comes after closing.
                            if (bonus != null) {
                                var b = bonus;
                                _afterToast = () => BonusRoulette(b, () => TellBonus(b));
                            }
                            break;
                        }
                        // strip encodes each attempt for the banner: 1 success, 4 success with
                        // bonus, 5 guarded, 3 dropped, 2 any other failure. guarded is tested
                        // before dropped. Example: a success, a plain fail and a drop give [1, 2,
                        // 3].
                        var strip = new List<int>();
                        if (p.enhanceAll != null)
                            foreach (var e in p.enhanceAll)
                                strip.Add(e.ok ? (HasBonus(e.bonus) ? 4 : 1) : e.guarded ? 5 : e.dropped ? 3 : 2);
                        // The number of guarded attempts is added to the banner text only when it
                        // is above 0.
                        int guards = 0;
                        if (p.enhanceAll != null)
                            foreach (var e in p.enhanceAll)
                                if (e.guarded) guards++;
                        // plusFrom is -1 when the level did not change, for example +5 → +5. kind
                        // is 1 when any attempt won and 2 otherwise. The newlines in summary are
                        // replaced with " · " so it reads as one line.
                        _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = bt.wins > 0 ? 1 : 2, plusFrom = bt.plusTo != bt.plusFrom ? bt.plusFrom : -1,
                            text = "+" + bt.plusFrom + " → +" + bt.plusTo + " · 성공 " + bt.wins + " · 실패 " + bt.fails + (guards > 0 ? " · 방지권 " + guards + "장" : ""),
                            strip = strip, summary = summary.Replace("\n", " · "), bonus = bonus };
                        // OpenPickaxe runs only while the gear-enhance sheet is the open one. The
                        // same call follows every single-attempt branch below that sets _enhFx.
                        if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        break;
                    }
                    // An attempt that never ran only prints its reason. No alert, banner or toast
                    // follows.
                    if (!r.attempted) {
                        Sys(r.reason);
                        break;
                    }
                    string title = r.mode == "plain" ? "일반 강화" : "랜덤 강화";
                    // Used scrolls are added to the title only when their count is above 0.
                    if (r.scrolls > 0) title += " · 스크롤 " + r.scrolls + "장";
                    GearEnh ge = r.slot != (int)EquipSlot.None ? _s.GearEnhOf((EquipSlot)r.slot) : null;
                    // rep and rxp are the low and high ends of a possible gain. They come from the
                    // slot's GearEnh when the result names a slot. Otherwise they come from
                    // _s.gainMin and _s.gainMax at r.opt, falling back to 0 when the array is null
                    // or too short.
                    float rep = ge != null ? ge.gainMin : (_s.gainMin != null && r.opt < _s.gainMin.Length ? _s.gainMin[r.opt] : 0f);
                    float rxp = ge != null ? ge.gainMax : (_s.gainMax != null && r.opt < _s.gainMax.Length ? _s.gainMax[r.opt] : 0f);
                    string what = r.slot != (int)EquipSlot.None ? _s.GetEquipped((EquipSlot)r.slot) : _s.GetEquipped(EquipSlot.Pickaxe);
                    if (r.ok) {
                        AlertAdd(title + " 성공 (" + (r.slot != (int)EquipSlot.None ? SlotName((EquipSlot)r.slot) + " " : "") + "+" + r.plus + ")\n" + r.optName + " +" + PickOptions.Text((PickOption)r.opt, r.gain, r.unit) + " → 강화 누적 +" + PickOptions.Text((PickOption)r.opt, r.value, r.unit));
                        // A random-mode gain within 0.001 of the maximum counts as a jackpot. The
                        // tolerance lets a float that lands just under rxp still match.
                        bool jpot = r.mode != "plain" && rxp > 0f && r.gain >= rxp - 0.001f;
                        string tier = "";
                        // The grade comes from where the gain sits in the range. With rep 2, rxp 6
                        // and gain 5, the ratio is (5−2)/(6−2) = 0.75, clamped to 0..1 before
                        // GradeOf. Plain mode, or a range with rxp not above rep, gets no grade.
                        if (r.mode != "plain" && rxp > rep)
                            tier = "  " + GradeNames[GradeOf(Mathf.Clamp01((r.gain - rep) / (rxp - rep)))];
                        bool bonusNow = HasBonus(r.bonus);
                        // A small jump (WowOfPlus below 2) only sets the banner. A bigger jump
                        // shows a toast whose level is WowOfPlus raised to at least 2 for a
                        // jackpot and at least 1 otherwise.
                        if (WowOfPlus(r.plus - 1, r.plus) < 2) {
                            // plusFrom is taken as one level below r.plus, since a success reports
                            // the level it reached.
                            _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 1, jackpot = jpot, opt = r.opt, gain = r.gain, unit = r.unit, plusFrom = r.plus - 1,
                                text = (jpot ? "대박! " : "성공 · ") + r.optName + " +" + PickOptions.Text((PickOption)r.opt, r.gain, r.unit) + (jpot ? "  최대치" : tier),
                                bonus = bonusNow ? r.bonus : null };
                            if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        } else {
                            Toast((jpot ? "대박!  " : "강화 성공!  ") + "+" + r.plus, r.optName + " +" + PickOptions.Text((PickOption)r.opt, r.gain, r.unit) + (jpot ? "  (최대치!)" : tier) + (bonusNow ? "\n닫으면 +" + r.bonus.plus + " 보너스 룰렛!" : ""),
                                true, null, what, Mathf.Max(WowOfPlus(r.plus - 1, r.plus), jpot ? 2 : 1), null, r.plus);
                            if (bonusNow) {
                                var b = r.bonus;
                                _afterToast = () => BonusRoulette(b, () => TellBonus(b));
                            }
                        }
                    } else if (r.guarded) {
                        // A guarded failure keeps the item. It reports how many guard items are
                        // left and uses banner kind 4.
                        AlertAdd(title + " 실패 — 터질 뻔했지만 파괴 방지권이 막았습니다 (남은 " + r.guardLeft + "장)");
                        _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 4, text = "파괴 방지권이 막았습니다 · 남은 " + r.guardLeft + "장" };
                        if (_sheetTitleText == "장비 강화") OpenPickaxe();
                    } else if (r.broken) {
                        // This is the same destroyed-item report as in the batch path, with the
                        // mode title in front.
                        string bn = Items.NameOf(r.brokenId);
                        string cons = ConsolText(r);
                        Sys(title + " 실패 — " + bn + " +" + r.brokenPlus + " 이(가) 터졌습니다… " + (r.slot != (int)EquipSlot.None ? SlotName((EquipSlot)r.slot) + " 칸이 비었습니다." : "기본 곡괭이를 끼웠습니다.") + cons);
                        Toast("터졌다…", bn + " +" + r.brokenPlus + " 이(가) 사라졌습니다" + cons, false, null, r.brokenId, -1, null, 0, true);
                    } else {
                        // A drop can also take an amount off one option. dd stays empty when no
                        // option name is given. In that case the banner gets opt −1, and its gain
                        // is the negated dropAmount.
                        if (r.dropped) {
                            string dd = !string.IsNullOrEmpty(r.dropOptName)
                                ? " · " + r.dropOptName + " −" + PickOptions.Text((PickOption)r.dropOpt, r.dropAmount, r.dropUnit)
                                : "";
                            AlertAdd(title + " 실패 — 하락 +" + r.dropFrom + " → +" + r.plus + dd + " (" + r.cost.ToString("N0") + "골드 소모)");
                            // unit falls back to an empty string when dropUnit is null.
                            _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 3, plusFrom = r.dropFrom, text = "하락 +" + r.dropFrom + " → +" + r.plus + dd,
                                opt = !string.IsNullOrEmpty(r.dropOptName) ? r.dropOpt : -1, gain = -r.dropAmount, unit = r.dropUnit ?? "" };
                            if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        } else {
                            // breakChance is a fraction: 0.035 prints as 3.5 through the 0.#
                            // format. The avoided-break note appears only when the chance is above
                            // 0.
                            AlertAdd(title + " 실패 (" + r.cost.ToString("N0") + "골드 소모, 단계 유지"
                                + (r.breakChance > 0 ? ", 파괴 " + (r.breakChance*100).ToString("0.#") + "% 는 피함" : "") + ")");
                            _enhFx = new EnhFx { at = Time.realtimeSinceStartup, kind = 2,
                                text = "실패 · 단계 유지" + (r.breakChance > 0 ? " · 파괴 " + (r.breakChance*100).ToString("0.#") + "% 는 피함" : "") };
                            if (_sheetTitleText == "장비 강화") OpenPickaxe();
                        }
                    }
                    break;
                }

                case "equip": {
                    var er = p.equip;
                    if (er == null) break;
                    string en = Items.NameOf(er.id);
                    // swapped chooses the replace wording over the equip wording. The particle
                    // helper is picked to match.
                    Mine(er.swapped ? en + Josa.Ro(en) + " 교체했습니다." : en + Josa.Eul(en) + " 장착했습니다.");
                    break;
                }
                case "fuse": {
                    var fr = p.fuse;
                    if (fr == null) break;
                    string reward = null; int tier = 0;
                    // Several fuse results means more than one entry in fuseAll, or any entry in
                    // fuseAgg. In that case the rarest non-burst reward from FuseGroups is shown.
                    // The first reward found is always taken, and a later one replaces it only if
                    // it is strictly rarer, so ties keep the earlier one.
                    if ((p.fuseAll != null && p.fuseAll.Length > 1) || (p.fuseAgg != null && p.fuseAgg.Length > 0)) {
                        // 섞어 쓰기 — 보상이 제각각이다. 그중 가장 좋은 것을 고른다.
                        var top = Rarity.일반;
                        foreach (var g in FuseGroups(p)) {
                            if (g.burst) continue;
                            var rr = Items.RarityOf(g.reward);
                            if (reward == null || rr > top) { reward = g.reward; top = rr; tier = g.tier; }
                        }
                    } else {
                        // A single fuse uses its reward only when it did not burst and the reward
                        // is non-empty. The tier is taken either way.
                        if (!fr.burst && !string.IsNullOrEmpty(fr.reward)) reward = fr.reward;
                        tier = fr.tier;
                    }
                    // No reward means everything burst, which selects the burst variant of the
                    // effect.
                    bool burst = reward == null;
                    var ppF = p;
                    // FuseFxTake receives the result UI as a callback. When it takes the result,
                    // FuseResultUI runs later through that callback instead of on the next line.
                    // The group list is passed only in the mixed case; otherwise null is passed.
                    if (FuseFxTake(() => FuseResultUI(ppF), reward, tier, burst, (p.fuseAll != null && p.fuseAll.Length > 1) || (p.fuseAgg != null && p.fuseAgg.Length > 0) ? FuseGroups(p) : null)) break;
                    FuseResultUI(p);
                    break;
                }
                case "avatarSet": {
                    var ar = p.avatarSet;
                    if (ar == null || !ar.ok) break;
                    Sys("프로필 사진을 [" + AvatarName(ar.avatar) + "] 으로 바꿨습니다.");
                    break;
                }
                case "recombDone": {
                    var r = p.recombDone;
                    // A recombine result with no reward string is ignored, just like a failed one.
                    if (r == null || !r.ok || string.IsNullOrEmpty(r.reward)) break;
                    if (!ForgeFxTake(() => RecombResultUI(r), r.reward, false)) RecombResultUI(r);
                    break;
                }
                case "fuseEquipAllDone": {
                    var r = p.fuseEquipAllDone;
                    if (r == null || !r.ok || r.results == null) break;
                    // This picks the rarest non-burst reward by the integer value of its rarity.
                    // maxR starts at −1 so the first valid reward always qualifies. ebRew stays
                    // null when every bundle burst.
                    string ebRew = null; int maxR = -1;
                    foreach (var x in r.results)
                        if (!x.burst && !string.IsNullOrEmpty(x.reward)) { int rk = (int)Items.RarityOf(x.reward); if (rk > maxR) { maxR = rk; ebRew = x.reward; } }
                    // Only while a forge effect is already running is _forgeSub set. It gets the
                    // best-of-n subtitle, or the all-burst text when ebRew is null.
                    if (ForgeFxRunning) {
                        _forgeSub = r.n + "묶음 중 가장 좋은 것 · 미감정";
                        if (ebRew == null) _forgeSub = r.n + "묶음이 전부 터졌습니다";
                    }
                    if (ForgeFxTake(() => FuseEquipAllResultUI(r), ebRew, ebRew == null)) break;
                    FuseEquipAllResultUI(r);
                    break;
                }
                case "fuseEquipDone": {
                    var r = p.fuseEquipDone;
                    if (r == null || !r.ok) break;
                    // A result counts as burst when it is flagged so or carries no reward. The
                    // effect then gets a null reward.
                    bool burstE = r.burst || string.IsNullOrEmpty(r.reward);
                    if (!ForgeFxTake(() => FuseEquipResultUI(r), burstE ? null : r.reward, burstE, r.tier)) FuseEquipResultUI(r);
                    break;
                }
                case "appraise": {
                    var ap = p.appraise;
                    if (ap == null) break;
                    string an = Items.NameOf(ap.id);
                    // 여러 개 감정 — 결과를 한 줄이 아니라 전부 보여준다.
                    if (p.appraiseAll != null && p.appraiseAll.Length > 1) {
                        var names = new List<string>();
                        var lines = new List<ToastLine>();
                        // The featured result is the one whose rolled option values sum highest,
                        // regardless of rarity. bestSum starts at −1 so the first entry is taken.
                        // Because the comparison is strict, later ties keep the earlier entry.
                        TalleNo.Net.AppraiseResult best = null; float bestSum = -1f;
                        foreach (var x in p.appraiseAll) {
                            // Each name is wrapped in a rich-text colour tag built from LogHex of
                            // the item's rarity.
                            names.Add("<color=#" + LogHex(Items.RarityOf(x.id)) + ">" + Items.NameOf(x.id) + "</color>");
                            lines.Add(new ToastLine(Items.NameOf(x.id), Rarities.Color(Items.RarityOf(x.id)), x.id));
                            float s = 0; foreach (PickOption o in PickOptions.All) s += RolledOf(x.roll, o);
                            if (s > bestSum) { bestSum = s; best = x; }   // 등급이 낮아도 롤이 가장 좋은 것을 고른다
                        }
                        int n = p.appraiseAll.Length;
                        string allMsg = n + "개 감정 완료 — " + string.Join(", ", names);
                        // AppraiseFxTake receives the chat line as its callback. When it takes
                        // over, the case breaks, so neither the Sys line nor the toast below runs
                        // here.
                        if (AppraiseFxTake(ap, p.appraiseAll, () => Sys(allMsg))) break;
                        Sys(allMsg);
                        var picks = new List<string>();
                        // Only options with a non-zero roll on the best item are listed. If there
                        // are none, the no-options text is shown.
                        foreach (PickOption o in PickOptions.All) {
                            float tv = RolledOf(best.roll, o);
                            if (tv == 0f) continue;
                            var oi2 = _s.Opt(o);
                            picks.Add(oi2.name + " +" + PickOptions.Text(o, tv, oi2.unit));
                        }
                        Toast(Items.NameOf(best.id), n + "개 중 가장 잘 나온 것\n" + (picks.Count > 0 ? string.Join("\n", picks) : "옵션 없음"),
                            true, Rarities.Color(Items.RarityOf(best.id)), best.id, -1, lines);
                        break;
                    }
                    var parts = new List<string>();
                    var tlines = new List<ToastLine>();
                    // Each rolled option gets a toast line coloured by GradeColor. The grade word
                    // is appended only when GradeWord returns a non-empty string.
                    foreach (PickOption o in PickOptions.All) {
                        float v = RolledOf(ap.roll, o);
                        if (v == 0f) continue;
                        var oi = _s.Opt(o);
                        parts.Add(oi.name + " +" + PickOptions.Text(o, v, oi.unit));
                        string gw = GradeWord(ap.id, o, v);
                        tlines.Add(new ToastLine(ShortOpt(o) + " +" + PickOptions.Text(o, v, oi.unit) + (gw.Length > 0 ? "  " + gw : ""),
                            GradeColor(ap.id, o, v)));
                    }
                    string oneMsg = an + " 감정 완료\n" + (parts.Count > 0 ? string.Join(" · ", parts) : "옵션 없음");
                    if (AppraiseFxTake(ap, null, () => Sys(oneMsg))) break;
                    Sys(oneMsg);
                    Toast(an, "감정 완료", true, Rarities.Color(Items.RarityOf(ap.id)), ap.id, -1, tlines.Count > 0 ? tlines : null);
                    break;
                }

                case "unequip": {
                    var ur = p.unequip;
                    if (ur == null) break;
                    string un = Items.NameOf(ur.id);
                    Mine(un + Josa.Eul(un) + " 해제했습니다.");
                    break;
                }
                case "reroll": {
                    var r = p.reroll;
                    if (r == null || !r.ok) break;
                    string rn = Items.NameOf(r.id);
                    var rlines = new List<ToastLine>();
                    var rparts = new List<string>();
                    float rchg = 0;
                    foreach (PickOption o in PickOptions.All) {
                        float before = RolledOf(r.before, o);
                        float after = RolledOf(r.roll, o);
                        // Options that are zero both before and after are skipped.
                        if (before == 0f && after == 0f) continue;
                        var oi = _s.Opt(o);
                        float delta = after - before;
                        // rchg sums the deltas of all shown options, and only its sign is used. 0
                        // or more makes the toast positive. Above 0 gives level 1; otherwise the
                        // level is −1.
                        rchg += delta;
                        // A change under 0.0005 in size shows as "=". For example, 1.2000 to
                        // 1.2003 is not marked as a rise.
                        string arrow = Mathf.Abs(delta) < 0.0005f ? "=" : (delta > 0 ? "▲" : "▼");
                        string line = ShortOpt(o) + " " + PickOptions.Text(o, before, oi.unit) + " → " + PickOptions.Text(o, after, oi.unit) + " " + arrow;
                        rparts.Add(line);
                        string gw = GradeWord(r.id, o, after);
                        rlines.Add(new ToastLine(line + (gw.Length > 0 ? "  " + gw : ""), GradeColor(r.id, o, after)));
                    }
                    string rrMsg = rn + " 옵션 재설정 — " + string.Join(" · ", rparts);
                    // RerollFxTake receives the chat line as its callback. When it takes over, the
                    // toast below is skipped.
                    if (RerollFxTake(r, () => Sys(rrMsg))) break;
                    Sys(rrMsg);
                    Toast(rn, "옵션 재설정 완료", rchg >= 0f, Rarities.Color(Items.RarityOf(r.id)), r.id, rchg > 0 ? 1 : -1, rlines);
                    break;
                }
                case "enhreset": {
                    var r = p.enhreset;
                    if (r == null || !r.ok) break;
                    string en2 = Items.NameOf(r.id);
                    Sys(en2 + " +" + r.plusBefore + " 강화 초기화 — +0 으로 돌아갔습니다.");
                    // The reset toast always shows level 0 with the item's rarity colour. The text
                    // states that the appraised values stay.
                    Toast(en2 + " +0", "+" + r.plusBefore + " 강화가 초기화됐습니다\n감정값은 그대로입니다",
                        true, Rarities.Color(Items.RarityOf(r.id)), r.id, -1);
                    break;
                }
                case "attendDone": {
                    var r = p.attendDone;
                    if (r == null || !r.ok) break;
                    // main is the first reward's name, or empty when there are none. A null extras
                    // array becomes an empty one so the loops and Length checks below work.
                    string main = r.rewards != null && r.rewards.Length > 0 ? RewardName(r.rewards[0]) : "";
                    var ex = r.extras ?? new TalleNo.Net.AttendExtra[0];
                    string exSum = "";
                    // Each extra is prefixed as a perfect-month bonus when why is "perfect", and
                    // as a streak bonus using r.streak otherwise.
                    foreach (var e in ex)
                        exSum += "\n" + (e.why == "perfect" ? "이달 개근! " : r.streak + "일 연속! ") + RewardName(e.id, e.n) + " 덤";
                    // cell numbers the attendance slot. A value of 0 or less gives the message
                    // that this month's slots are already filled.
                    string cell = r.cell > 0 ? "출석 " + r.cell + "칸째" : "출석 (이달 칸은 다 채웠어요)";
                    // When QfxReady is true, _ascQuiet is raised only around the Sys call and
                    // lowered again right after it.
                    bool arFx = QfxReady();
                    if (arFx) _ascQuiet = true;
                    Sys(cell + (main.Length > 0 ? " — " + main : "")
                        + (ex.Length == 0 ? "" : " · " + string.Join(" · ", Array.ConvertAll(ex, (TalleNo.Net.AttendExtra e) => RewardName(e.id, e.n))))
                        + " 받았습니다.");
                    if (arFx) _ascQuiet = false;
                    // QuestFx rows list the base rewards first, skipping null or id-less entries
                    // and using a count of at least 1. The extras follow, flagged true and with
                    // their reason prefixed to the label.
                    var att = new List<QRow>();
                    if (r.rewards != null)
                        foreach (var rw in r.rewards)
                            if (rw != null && !string.IsNullOrEmpty(rw.id))
                                att.Add(new QRow(rw.id, Mathf.Max(1, rw.n), QfxLabel(rw.id, Mathf.Max(1, rw.n)), false));
                    foreach (var e in ex)
                        att.Add(new QRow(e.id, Mathf.Max(1, e.n), (e.why == "perfect" ? "이달 개근! " : r.streak + "일 연속! ") + QfxLabel(e.id, Mathf.Max(1, e.n)), true));
                    // When QuestFx takes the rows, no toast is shown.
                    if (QuestFx("출석", att)) break;
                    // The toast icon is the last extra's id, or else the first reward's id. A
                    // "gold" id gives no item icon. The level is 2 when extras exist and 1
                    // otherwise.
                    string icon2 = ex.Length > 0 ? ex[ex.Length - 1].id : (r.rewards != null && r.rewards.Length > 0 ? r.rewards[0].id : null);
                    Toast(cell, (main.Length > 0 ? main + " 받았습니다" : "연속 " + r.streak + "일째") + exSum,
                        true, null, icon2 == "gold" ? null : icon2, ex.Length == 0 ? 1 : 2);
                    break;
                }
                case "questDone": {
                    var r = p.questDone;
                    if (r == null || !r.ok) break;
                    // The count suffix appears only for more than one item.
                    string part = Items.NameOf(r.reward) + (r.count > 1 ? " ×" + r.count : "");
                    bool qfxNpc = QfxReady();
                    // This is the same quiet window as for attendance. Here it is wrapped in
                    // try/finally, so _ascQuiet is lowered even if Sys throws.
                    if (qfxNpc) _ascQuiet = true;
                    try {
                        Sys("일일 퀘스트(" + (r.name ?? r.which) + ") 완료 — " + part + Josa.Eul(Items.NameOf(r.reward)) + " 받았습니다.");
                    } finally {
                        if (qfxNpc) _ascQuiet = false;
                    }
                    string done = "완료";
                    // A daily quest has a single reward row, with a count of at least 1.
                    var rows = new List<QRow> { new QRow(r.reward, Mathf.Max(1, r.count), QfxLabel(r.reward, Mathf.Max(1, r.count)), false) };
                    if (QuestFx(done, rows)) break;
                    Toast("퀘스트 완료!", part + Josa.Eul(Items.NameOf(r.reward)) + " 받았습니다", true, null, r.reward, -1);
                    break;
                }
                case "chest": {
                    var cr = p.chest;
                    if (cr == null) break;
                    // A near miss marks the reel for its near-miss variant and records that the
                    // tutorial has seen a chest. In Simple mode, or when there is no reel,
                    // TutAfterChest runs at once, because no reel landing will come later.
                    if (p.nearMiss) {
                        _reelNearMiss = true;
                        _tutChestSeen = true;
                        if (Simple || _reel == null) TutAfterChest();
                    }
                    string reward = cr.reward;
                    // The box name falls back to the "chest" id when the payload names none.
                    string boxName = Items.NameOf(string.IsNullOrEmpty(cr.chest) ? "chest" : cr.chest);
                    if (cr.mimic) Sys("미믹 상자가 " + boxName + Josa.Eul(boxName) + " 그대로 뱉어냈습니다! 하나 더 열 수 있습니다.");
                    // nn is the count the reel lands with. It is at least 1, and for a multi-chest
                    // result it is replaced by the best item's count.
                    int nn = Mathf.Max(1, cr.count);
                    string nm = Items.NameOf(reward) + (cr.count > 1 ? " ×" + cr.count : "");
                    Action landAndReward;
                    if (p.chestAll != null && p.chestAll.Length > 1) {
                        // 한 번에 여러 개 — 가장 좋은 것이 무대 가운데에 선다.
                        string best = reward; var bestR = Items.RarityOf(reward); int bestN = cr.count;
                        // For several chests, the rarest result becomes reward and the reel lands
                        // on it. The search starts from the payload's own reward and replaces it
                        // only when an entry is strictly rarer.
                        var parts = new List<string>();
                        var lines = new List<ToastLine>();
                        for (int i = 0; i < p.chestAll.Length; i++) {
                            string id = p.chestAll[i];
                            // The count for each entry is read from chestAllN by index. It is 1
                            // when chestAllN is null or too short.
                            int n = p.chestAllN != null && i < p.chestAllN.Length ? p.chestAllN[i] : 1;
                            var rr = Items.RarityOf(id);
                            string nmi = Items.NameOf(id) + (n > 1 ? " ×" + n : "");
                            parts.Add("<color=#" + LogHex(rr) + ">" + nmi + "</color>");
                            lines.Add(new ToastLine(nmi, Rarities.Color(rr), id));
                            if (rr > bestR) { best = id; bestR = rr; bestN = n; }
                        }
                        reward = best; nn = bestN;
                        // queued prefers chestOpened when it is positive, and otherwise counts
                        // every entry in chestAll.
                        int queued = p.chestOpened > 0 ? p.chestOpened : p.chestAll.Length;
                        // When the bag reached its slot limit, a note says how many boxes were
                        // opened and asks the player to clear space.
                        if (p.batchFull > 0)
                            Sys("가방이 " + p.batchFull + "칸에 닿아 상자를 " + queued + "개까지만 열었습니다. 감정·판매·장비 합성으로 가방을 비운 뒤 이어서 여세요.");
                        // Equipment is counted per rarity, with a count of at least 1 per entry.
                        // Other kinds go into the scroll (go), ore, chest and ticket totals. Ids
                        // that Items.Get does not return are skipped.
                        var grp = new int[9];                           // 등급별 수
                        int go = 0, gore = 0, gchest = 0, gtk = 0;
                        for (int i = 0; i < p.chestAll.Length; i++) {
                            var grd = Items.Get(p.chestAll[i]);
                            if (grd == null) continue;
                            int n = p.chestAllN != null && i < p.chestAllN.Length ? p.chestAllN[i] : 1;
                            if (grd.Kind == ItemKind.Equip) grp[(int)grd.Rarity] += Mathf.Max(1, n);
                            else if (grd.Kind == ItemKind.Scroll) go += n;
                            else if (grd.Kind == ItemKind.Ore) gore += n;
                            else if (grd.Kind == ItemKind.Chest) gchest += n;
                            else if (grd.Kind == ItemKind.Ticket) gtk += n;
                        }
                        // The summary lists rarities from highest to lowest, then tickets, chests,
                        // scrolls and ores, leaving out zero counts. Example: two items of rarity
                        // 3 and five ores give the rarity-3 name with 2, then ores 5.
                        var sums = new List<string>();
                        for (int r = grp.Length - 1; r >= 0; r--)       // 높은 등급부터
                            if (grp[r] > 0) sums.Add("<color=#" + LogHex((Rarity)r) + ">" + Rarities.Name((Rarity)r) + " " + grp[r] + "</color>");
                        if (gtk > 0) sums.Add("이용권 " + gtk);
                        if (gchest > 0) sums.Add("상자 " + gchest);
                        if (go > 0) sums.Add("스크롤 " + go);
                        if (gore > 0) sums.Add("광석 " + gore);
                        string sum = string.Join(" · ", sums);
                        landAndReward = () => {
                            Sys(boxName + Josa.Eul(boxName) + " " + queued + "개 열었습니다 — " + sum);
                            // The jackpot toast names the best item and the number of boxes. The
                            // plain toast shows the grouped summary. Both carry the per-item
                            // lines.
                            if (_reelJack > 1) Toast(boxName + " 대박!", "+" + Items.NameOf(best) + " · " + boxName + " ×" + queued, true, null, reward, 2, lines);
                            else Toast(boxName + " ×" + queued + " 완료", sum, true, null, null, 0, lines);
                        };
                    } else {
                        landAndReward = () => {
                            Sys(boxName + Josa.Eul(boxName) + " 열어 " + nm + " 을(를) 얻었습니다.");
                            if (_reelJack > 1) {
                                Toast(nm + " 대박!", "+" + nm + " · " + boxName, true, null, reward, 2);
                            } else {
                                Toast(nm + Josa.Ie(nm) + " 나왔습니다", "+" + nm + " · " + boxName, true, null, reward);
                            }
                        };
                    }
                    // _reelJack must be set before the reel lands or the non-reel path runs,
                    // because landAndReward reads it to pick the jackpot toast. It is the jackpot
                    // multiplier: above 1 is a jackpot, as CountAura reads it on the landing cell.
                    _reelJack = cr.jackpot;
                    // ChestReelLand receives the callback, so the chat line and toast come after
                    // the reel lands. Without a reel they happen immediately.
                    if (_reel != null) ChestReelLand(reward, nn, landAndReward);
                    else landAndReward();
                    break;
                }
                case "mkpost": {
                    var mpo = p.mkpost;
                    if (mpo == null) break;
                    string pn = Items.NameOf(mpo.id);
                    Sys(pn + (mpo.count > 1 ? " ×" + mpo.count : "") + Josa.Eul(pn) + " " + mpo.price.ToString("N0") + " 골드에 거래소에 올렸습니다.");
                    break;
                }
                case "mkcancel": {
                    var mxo = p.mkcancel;
                    if (mxo == null) break;
                    string cn = Items.NameOf(mxo.id);
                    Sys(cn + Josa.Eul(cn) + " 거래소에서 내려 가방으로 돌려받았습니다.");
                    break;
                }
                case "mkbuy": {
                    var mbu = p.mkbuy;
                    if (mbu == null) break;
                    string bn2 = Items.NameOf(mbu.id);
                    Sys(mbu.seller + " 님의 " + bn2 + (mbu.count > 1 ? " ×" + mbu.count : "") + Josa.Eul(bn2) + " " + mbu.price.ToString("N0") + " 골드에 샀습니다.");
                    Toast(bn2 + (mbu.count > 1 ? " ×" + mbu.count : ""), "−" + mbu.price.ToString("N0") + " 골드 · " + mbu.seller + " 님에게서",
                        true, Rarities.Color(Items.RarityOf(mbu.id)), mbu.id, -1);
                    break;
                }
                case "hatched":
                case "petFed":
                case "petEquipped":
                case "petFused":
                case "petFreed":
                    GrowthResult(p);
                    break;
                case "graidHit": {
                    var g = p.graidHit;
                    if (g == null || !g.ok) break;
                    PlayGRaid(g);
                    break;
                }
                case "chestCrafted": {
                    var r = p.chestCrafted;
                    if (r == null || !r.ok) break;
                    string cn = Items.NameOf(r.id), on = Items.NameOf(r.oreId);
                    // ores is the number of tries, at least 1. used prefers oreUsed and falls back
                    // to oreN when oreUsed is 0 or less. Example: tries 5, oreUsed 0 and oreN 30
                    // report 30 ores over 5 tries.
                    int ores = r.tries > 0 ? r.tries : 1, used = r.oreUsed > 0 ? r.oreUsed : r.oreN;
                    Action show;
                    // show is built first, then either run now or handed to the forge effect. With
                    // more than one try, it reports made and failed counts. When made is 0, it
                    // shows an all-failed toast with the ore icon.
                    if (ores > 1) {
                        show = () => {
                            Sys(on + " " + used.ToString("N0") + "개로 " + ores + "번 두들겨 " + cn + " " + r.made + "개를 만들었습니다. (실패 " + r.failed + ")");
                            if (r.made > 0) Toast(cn + " " + r.made + "개!", ores + "번 중 " + r.made + "번 성공 · " + on + " " + used.ToString("N0") + "개",
                                                  true, Rarities.Color(Items.RarityOf(r.id)), r.id, r.made);
                            else Toast("모두 실패…", on + " " + used.ToString("N0") + "개가 사라졌습니다", false, null, r.oreId, 0);
                        };
                    } else if (r.success) {
                        show = () => {
                            Sys(on + " " + r.oreN + "개로 " + cn + Josa.Eul(cn) + " 만들었습니다.");
                            Toast(cn + " 제작 성공!", on + " " + r.oreN + "개 → " + cn, true,
                                  Rarities.Color(Items.RarityOf(r.id)), r.id, 1);
                        };
                    } else {
                        show = () => {
                            Sys(on + " " + r.oreN + "개로 " + cn + " 제작에 실패했습니다…");
                            Toast("제작 실패…", on + " " + r.oreN + "개가 사라졌습니다", false, null, r.oreId, 0);
                        };
                    }
                    // The subtitle and burst caption are set only while a forge effect runs. The
                    // callback clears _forgeSub before calling show, so the subtitle belongs to
                    // this result only.
                    if (ForgeFxRunning) {
                        _forgeSub = ores > 1
                            ? cn + " " + r.made + "개 · " + ores + "번 중 · 성공 " + Pct(r.p) + (r.cap > 0 ? " · 오늘 " + r.today + "/" + r.cap : "")
                            : r.success ? cn + " 하나 · 성공 " + Pct(r.p) + (r.cap > 0 ? " · 오늘 " + r.today + "/" + r.cap : "") : on + " " + r.oreN + "개가 사라졌습니다";
                        _forgeBurstCap = "…실패했습니다";
                        if (ForgeFxTake(() => { _forgeSub = null; show(); }, r.success ? r.id : null, !r.success)) break;
                    }
                    // This runs when no forge effect is running or when ForgeFxTake declines the
                    // result.
                    show();
                    break;
                }
                case "fueled": {
                    var fr = p.fueled;
                    if (fr == null || !fr.ok) break;
                    // The toast shows the fuel multiplier from _s.fuel and the remaining time,
                    // which is built from FuelLeftSec in seconds.
                    Toast("화로에 " + Items.NameOf(fr.id) + " " + fr.used.ToString("N0") + "개", "효율 ×" + _s.fuel.mul.ToString("0.#") + " · " + Hours(TimeSpan.FromSeconds(FuelLeftSec())) + " 남음",
                        true, new Color(0.94f, 0.38f, 0.10f), fr.id, 0);
                    break;
                }
                case "goldChest": {
                    var g = p.goldChest;
                    if (g == null || !g.ok) break;
                    if (GoldChestFxTake(g)) break;
                    // Only a "take" result gets a fallback toast. A multiplier of 10 or more
                    // raises its level to 2.
                    if (g.act == "take") Toast("+" + g.amount.ToString("N0") + " 골드", "골드 상자 ×" + g.mul.ToString("0.#"),
                                               true, new Color(1f, 0.85f, 0.29f), "chest_gold", g.mul >= 10f ? 2 : 0);
                    break;
                }
                case "renamed": {
                    var r = p.renamed;
                    if (r == null || !r.ok) break;
                    // The chat's own name is updated before the messages. The bag sheet is
                    // reopened only if it is the open sheet.
                    _chat.SetMyName(r.name);
                    Sys("닉네임을 [" + r.name + "] 으로 정했습니다."
                        + (r.cost > 0 ? " (−" + r.cost.ToString("N0") + " 골드)" : ""));
                    Toast("닉네임 [" + r.name + "]", r.free ? "앞으로 이 이름으로 불립니다" : "−" + r.cost.ToString("N0") + " 골드", true, null, null, 0);
                    if (_sheetTitleText == "인벤토리") OpenBag();
                    break;
                }
                case "mksold": {
                    var s = p.mksold;
                    if (s == null) break;
                    string sn = Items.NameOf(s.id);
                    // The sale is reported three ways: an outside notification, a chat line and a
                    // toast. price is the sale price, and gain is the amount after the fee.
                    NotifyOut("sold", sn + (s.count > 1 ? " ×" + s.count : "") + " 팔렸어요",
                        "거래소 판매", "+" + s.gain.ToString("N0") + " 골드 · " + s.buyer + " 님", ItemArt.Tex(s.id));
                    Sys(s.buyer + " 님이 " + sn + (s.count > 1 ? " ×" + s.count : "") + Josa.Eul(sn) + " " + s.price.ToString("N0") + " 골드에 사 갔습니다. (수수료 뗀 " + s.gain.ToString("N0") + " 골드)");
                    Toast("팔렸습니다!  +" + s.gain.ToString("N0") + " 골드", sn + " → " + s.buyer + " 님", true, null, s.id, -1);
                    break;
                }
                case "buy": {
                    var br = p.buy;
                    if (br == null) break;
                    string en = Items.NameOf(br.id);
                    // A swap purchase pays in another item instead of gold and ends the case
                    // early.
                    if (br.swapN > 0) {
                        Sys(Items.NameOf(br.swapId) + " " + br.swapN.ToString("N0") + "개를 " + en + " " + br.count + "개와 바꿨습니다.");
                        Toast(en + " ×" + br.count, "−" + Items.NameOf(br.swapId) + " " + br.swapN.ToString("N0") + "개", true,
                              Rarities.Color(Items.RarityOf(br.id)), br.id, 0);
                        break;
                    }
                    Sys(en + " " + br.count + "개를 개당 " + br.each.ToString("N0") + " 골드에 샀습니다 (" + br.cost.ToString("N0") + " 골드)");
                    Toast(en + " ×" + br.count, "−" + br.cost.ToString("N0") + " 골드", true,
                          Rarities.Color(Items.RarityOf(br.id)), br.id, 0);
                    break;
                }
                case "buybackDone": {
                    var br = p.buybackDone;
                    if (br == null || !br.ok) break;
                    string en = Items.NameOf(br.id) + (br.plus > 0 ? " +" + br.plus : "");
                    Sys(en + Josa.Eul(en) + " 다시 샀습니다 (-" + br.price.ToString("N0") + " 골드)");
                    break;
                }
                case "sell": {
                    var s = p.sell;
                    if (s == null) break;
                    Sys(s.count + "개를 팔아 " + s.payout.ToString("N0") + " 골드 (수수료 " + s.fee.ToString("N0") + ")");
                    // A toast appears only when the sold list is non-empty. The chat line is
                    // always written.
                    if (s.sold != null && s.sold.Length > 0)
                        Toast(s.payout.ToString("N0") + " 골드", s.count + "개 팔았습니다", true, null, null, -1);
                    break;
                }

                case "optreset": {
                    var oo = p.optreset;
                    if (oo == null || !oo.ok) break;
                    string orn = Items.NameOf(oo.id);
                    // lost shows the enhanced value that the reset removed. The message also gives
                    // the attempt count and the level change.
                    string lost = oo.optName + " +" + PickOptions.Text((PickOption)oo.opt, oo.value, oo.unit);
                    Sys(orn + " " + oo.optName + " 강화 초기화 — " + lost + " (" + oo.count + "번) 사라짐, +" + oo.plusBefore + " → +" + oo.plus);
                    Toast(orn + " +" + oo.plus, oo.optName + " 강화가 초기화됐습니다\n" + lost + " · " + oo.count + "번 · +" + oo.plusBefore + " → +" + oo.plus,
                        true, Rarities.Color(Items.RarityOf(oo.id)), oo.id, -1);
                    break;
                }

                case "lock": {
                    // The @ prefix lets the C# keyword lock be used as a field name.
                    var lk = p.@lock;
                    if (lk == null || !lk.ok) break;
                    Mine(Items.NameOf(lk.id) + Josa.Eul(Items.NameOf(lk.id)) + (lk.@lock ? " 잠갔습니다." : " 잠금 해제했습니다."));
                    break;
                }
                case "dungeonDone": {
                    var dr = p.dungeonDone;
                    if (dr == null || !dr.ok) break;
                    PlayDungeon(dr);
                    break;
                }
                case "raidDone": {
                    var rd = p.raidDone;
                    if (rd == null || !rd.ok) break;
                    PlayRaid(rd);
                    break;
                }

                case "pick3Open": {
                    var pk = p.pick3Open;
                    if (pk == null || !pk.ok || pk.cands == null) break;
                    // The chest id falls back to "chest_pick" when the payload leaves it empty.
                    _pick3Chest = string.IsNullOrEmpty(pk.chest) ? "chest_pick" : pk.chest;
                    Pick3Screen(pk.cands, pk.resumed);
                    break;
                }
                case "pick3Done": {
                    var pk = p.pick3Done;
                    if (pk == null || !pk.ok) break;
                    Pick3Resolve(pk);
                    break;
                }

                case "titleClaim": {
                    var r = p.titleClaim;
                    if (r == null || !r.ok) break;
                    string got = RewardText(r.reward);
                    Mine("칭호 [" + r.name + "]" + Josa.Eul(r.name) + " 받았습니다. 보상: " + got);
                    // The plaque effect is used only outside Simple mode while _gacha is null.
                    // Otherwise a toast is shown with level 3 at tier 5 and above, 2 at tier 4, 1
                    // at tier 3 and 0 below that. The tier name index is clamped to 0..5.
                    if (!Simple && _gacha == null) TitlePlaqueFx(r);
                    else Toast("칭호 획득!  [" + r.name + "]", TierNames[Mathf.Clamp(r.tier, 0, 5)] + " 등급 · 보상: " + got, true,
                        new Color?(TierColor(r.tier)), r.reward != null && r.reward.Length > 0 ? r.reward[0].id : null,
                        r.tier >= 5 ? 3 : r.tier >= 4 ? 2 : r.tier >= 3 ? 1 : 0);
                    break;
                }
                case "titleSet": {
                    var r = p.titleSet;
                    if (r == null || !r.ok) break;
                    Mine(string.IsNullOrEmpty(r.title) ? "칭호를 뗐습니다." : "칭호 [" + r.name + "]" + Josa.Eul(r.name) + " 달았습니다.");
                    break;
                }

                case "craft": {
                    var r = p.craft;
                    if (r == null || !r.ok || string.IsNullOrEmpty(r.reward)) break;
                    // The craft reward is wrapped in an AscendResult so it can use the ascend
                    // effect. CraftResultUI runs directly when that effect declines it.
                    if (!AscendFxTake(() => CraftResultUI(r), new AscendResult { ok = true, reward = r.reward })) CraftResultUI(r);
                    break;
                }
                case "ascend": {
                    var r = p.ascend;
                    if (r == null || !r.ok) break;
                    if (!AscendFxTake(() => AscendResultUI(r), r)) AscendResultUI(r);
                    break;
                }
                case "refineRes": {
                    var r = p.refineRes;
                    if (r == null || !r.ok) break;
                    RefineGot(r);
                    break;
                }
                case "taechoRes": {
                    var r = p.taechoRes;
                    if (r == null || !r.ok) break;
                    // This is the same ascend-effect handoff as for ascend, with TaechoResultUI as
                    // the display callback.
                    if (!AscendFxTake(() => TaechoResultUI(r), r)) TaechoResultUI(r);
                    break;
                }
            }
        }
    }
}
