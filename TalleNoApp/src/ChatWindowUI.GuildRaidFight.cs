/*
 * Closure-style helper classes hold the state behind ChatWindowUI callbacks: the bag popup's
 * reroll and appraise buttons, the guild create and edit forms, a guild raid fight animation,
 * floating damage numbers, notification setting chips, and the ascend effect's timing helpers.
 * Each scope keeps an owner, or a parent that leads to one, and exposes methods that are passed as
 * Action delegates to buttons, schedulers or owner calls. Reroll and appraise both run ClosePopup,
 * then AppraiseFx, whose callback AfterFx hands Send and OpenBag to owner.Act. The raid fight runs
 * on scheduled items: HitTick plays one precomputed hit per call and calls End after hit n, while
 * BobTick and TimerTick animate until their element leaves the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : UnityEngine.MonoBehaviour
    {
        // The bag item popup the reroll and appraise buttons below belong to.
        private sealed class BagPopScope
        {
            /// <summary>
            /// Both the reroll and appraise scopes reach every ChatWindowUI member through this
            /// reference, via parent.owner.
            /// </summary>
            public ChatWindowUI owner;

            /// <summary>
            /// Called first by both Play methods, so the popup is gone before the effect starts.
            /// </summary>
            internal void ClosePopup()
            {
                owner.ClosePop();
            }
        }

        /// <summary>
        /// Fixes the item id and bag row and slot when the scope is filled, so the reroll request
        /// sent after the effect uses those exact values.
        /// </summary>
        private sealed class RerollScope
        {
            public string itemId;
            public int bagRow;
            public int bagSlot;
            public ChatWindowUI.BagPopScope parent;

            /// <summary>
            /// Passes true and the bag position to AppraiseFx, while AppraiseScope passes false
            /// with -1, -1; AfterFx is the completion callback.
            /// </summary>
            internal void Play()
            {
                parent.ClosePopup();
                parent.owner.AppraiseFx(itemId, 1, new System.Action(AfterFx), true, bagRow, bagSlot);
            }

            /// <summary>
            /// Gives owner.Act the send action first and OpenBag second; how they are run is
            /// decided by Act.
            /// </summary>
            internal void AfterFx()
            {
                parent.owner.Act(new System.Action(Send), new System.Action(parent.owner.OpenBag));
            }

            /// <summary>
            /// Row and slot are the values captured in the scope and are not re-read from the bag.
            /// </summary>
            internal void Send()
            {
                parent.owner._chat.Reroll(bagRow, bagSlot);
            }
        }

        /// <summary>
        /// Follows the same close, effect, Act, send chain as RerollScope, but the request carries
        /// only the single index at.
        /// </summary>
        private sealed class AppraiseScope
        {
            public string itemId;
            /// <summary>
            /// The only position Appraise receives; itemId is used just for the effect.
            /// </summary>
            public int at;
            public ChatWindowUI.BagPopScope parent;

            internal void Play()
            {
                parent.ClosePopup();
                parent.owner.AppraiseFx(itemId, 1, new System.Action(AfterFx), false, -1, -1);
            }

            internal void AfterFx()
            {
                parent.owner.Act(new System.Action(Send), new System.Action(parent.owner.OpenBag));
            }

            internal void Send()
            {
                parent.owner._chat.Appraise(at);
            }
        }

        private sealed class GuildCreateScope
        {
            public string mode;
            public Button openBtn;
            public Button applyBtn;
            public string emb;
            public TextField tf;
            public ChatWindowUI owner;
            public long cost;

            /// <summary>
            /// Stores the value and highlights only the matching button; any string other than
            /// "open" or "apply" is still stored but clears both highlights.
            /// </summary>
            internal void SetMode(string v)
            {
                mode = v;
                openBtn.EnableInClassList("bag-tab-on", v == "open");
                applyBtn.EnableInClassList("bag-tab-on", v == "apply");
            }

            internal void SetOpen()
            {
                SetMode("open");
            }

            internal void SetApply()
            {
                SetMode("apply");
            }

            internal void SetEmblem(string v)
            {
                emb = v;
            }

            /// <summary>
            /// Validation runs before the popup closes, so a rejected submit leaves the form open
            /// for correction.
            /// </summary>
            internal void Submit()
            {
                // Trimming happens before the length check, so " a " becomes "a" with length 1 and
                // is rejected.
                string name = tf.value.Trim();
                if (name.Length < 2)
                {
                    owner.Notify("길드 이름은 2자 이상이어야 합니다.");
                    return;
                }
                // Example: gold 900 with cost 1000 fails here and the notice shows the cost as
                // "1,000" through the N0 format; this only checks gold and does not deduct it.
                if (owner._s.gold < cost)
                {
                    owner.Notify("골드가 모자랍니다 · " + cost.ToString("N0") + " 골드");
                    return;
                }
                // Only after both checks pass is the popup closed and GCreate sent with the
                // trimmed name, current mode and emblem.
                owner.ClosePop();
                owner._chat.GCreate(name, mode, emb);
            }

            /// <summary>
            /// Return and keypad Enter both submit; StopPropagation keeps the key from reaching
            /// other handlers once it has been used.
            /// </summary>
            internal void OnKey(KeyDownEvent e)
            {
                if (e.keyCode == UnityEngine.KeyCode.Return || e.keyCode == UnityEngine.KeyCode.KeypadEnter)
                {
                    e.StopPropagation();
                    Submit();
                }
            }

            /// <summary>
            /// Puts keyboard focus in the name field so typing and Enter reach OnKey without a
            /// click.
            /// </summary>
            internal void FocusName()
            {
                tf.Focus();
            }
        }

        /// <summary>
        /// Edit form state mirroring GuildCreateScope, but with no cost and no name length check.
        /// </summary>
        private sealed class GuildEditScope
        {
            public string mode;
            public Button openBtn;
            public Button applyBtn;
            public string emb;
            public ChatWindowUI owner;
            public TextField tf;

            internal void SetMode(string v)
            {
                mode = v;
                openBtn.EnableInClassList("bag-tab-on", v == "open");
                applyBtn.EnableInClassList("bag-tab-on", v == "apply");
            }

            internal void SetOpen()
            {
                SetMode("open");
            }

            internal void SetApply()
            {
                SetMode("apply");
            }

            internal void SetEmblem(string v)
            {
                emb = v;
            }

            /// <summary>
            /// An empty or whitespace field is sent to GSet as an empty string, since nothing is
            /// validated here.
            /// </summary>
            internal void Submit()
            {
                owner.ClosePop();
                owner._chat.GSet(tf.value.Trim(), mode, emb);
            }
        }

        /// <summary>
        /// State shared by every scheduled callback of one raid fight; cur, shownStage, i and ended
        /// are read and changed by HitTick, End and StageBreak, so the fight stays consistent only
        /// while they all use this one instance.
        /// </summary>
        private sealed class RaidFightScope
        {
            public BossArt boss;
            public IVisualElementScheduledItem bobJob;
            public float bob0;
            public ChatWindowUI owner;
            public float fade;
            /// <summary>
            /// Running damage total fed to GStage; HitTick adds each hit, and End overwrites it
            /// with max(0, r.before) + r.dmg so the final bar matches the result totals whatever
            /// the hits summed to.
            /// </summary>
            public long cur;
            public long hp0;
            public float mul;
            public VisualElement fill;
            public Label hpl;
            public Label tag;
            public string gname;
            public VisualElement tbar;
            public IVisualElementScheduledItem tjob;
            public int limit;
            public float tStart;
            public VisualElement tfill;
            public Label tl;
            public VisualElement stage;
            public bool ended;
            public IVisualElementScheduledItem job;
            public GraidHitResult r;
            /// <summary>
            /// Highest stage already shown with a break effect; StageBreak fires only when GStage
            /// returns a larger stage, so both HitTick and End can check without repeating a break.
            /// </summary>
            public int shownStage;
            public VisualElement wrap;
            /// <summary>
            /// Index of the next entry in r.hitDmg; n is the number of hits to play.
            /// </summary>
            public int i;
            public System.Random rnd;
            public int n;

            /// <summary>
            /// Pauses itself once the boss element leaves the panel, so the job does not outlive
            /// the fight view.
            /// </summary>
            internal void BobTick()
            {
                if (boss.panel == null)
                {
                    bobJob.Pause();
                    return;
                }
                float t = UnityEngine.Time.realtimeSinceStartup - bob0;
                // Punch factor falls linearly from 1 to 0 over 0.15 s after _dgPunchAt; example:
                // 0.075 s after a punch with _dgPunch 1 it is 0.5, adding 0.06 to both scale axes.
                float punch = UnityEngine.Mathf.Clamp01(1f - (UnityEngine.Time.realtimeSinceStartup - owner._dgPunchAt) / 0.15f) * owner._dgPunch;
                boss.style.scale = new Scale(new UnityEngine.Vector2(1f + 0.02f * UnityEngine.Mathf.Sin(t * 2.2f) + 0.12f * punch, 1f + 0.03f * UnityEngine.Mathf.Sin(t * 2.2f) + 0.12f * punch));
                // Moves 0.03 per tick toward 1, so after StageBreak sets 0.25 the boss is fully
                // opaque after 25 ticks.
                fade = UnityEngine.Mathf.MoveTowards(fade, 1f, 0.03f);
                boss.style.opacity = fade;
            }

            /// <summary>
            /// GStage's third item is treated as the stage total and the remainder is that minus
            /// the second item; example: total 1000 and second item 250 give 750 left, a 75% bar
            /// and "75%" in the label.
            /// </summary>
            internal void UpdateHp()
            {
                var st = ChatWindowUI.GStage(cur, hp0, mul);
                long left = st.Item3 - st.Item2;
                fill.style.width = Length.Percent(UnityEngine.Mathf.Clamp01(left / (float)st.Item3) * 100f);
                // CeilToInt rounds the percentage up, so 74.1% of the stage still shows as 75%;
                // only the bar width is clamped to 0..100.
                hpl.text = st.Item1 + "단계 · " + ChatWindowUI.Big(left) + "  (" + UnityEngine.Mathf.CeilToInt(100f * left / st.Item3) + "%)";
                tag.text = (string.IsNullOrEmpty(gname) ? "" : "[" + gname + "] ") + st.Item1 + "단계";
            }

            /// <summary>
            /// Pauses itself once the timer bar leaves the panel.
            /// </summary>
            internal void TimerTick()
            {
                if (tbar.panel == null)
                {
                    tjob.Pause();
                    return;
                }
                // Elapsed time is capped at limit, so the bar stops at 0% and the label at "0초";
                // example: limit 30 after 12.3 s gives a 59% bar and a label of 18.
                float spent = UnityEngine.Mathf.Min(limit, UnityEngine.Time.realtimeSinceStartup - tStart);
                tfill.style.width = Length.Percent(UnityEngine.Mathf.Clamp01((limit - spent) / limit) * 100f);
                tl.text = UnityEngine.Mathf.CeilToInt(limit - spent) + "초";
            }

            /// <summary>
            /// Drops fade to 0.25 so BobTick fades the boss back in, optionally flashes white, and
            /// always shows a stamp naming the stage just cleared.
            /// </summary>
            internal void StageBreak(int to)
            {
                fade = 0.25f;
                if (!owner.Simple)
                {
                    var white = new VisualElement();
                    white.AddToClassList("hit-white");
                    white.pickingMode = PickingMode.Ignore;
                    stage.Add(white);
                    float w0 = UnityEngine.Time.realtimeSinceStartup;
                    // Declared before Execute so the lambda can capture the variable and pause its
                    // own scheduled item; it is assigned as soon as Execute returns.
                    IVisualElementScheduledItem wj = null;
                    wj = white.schedule.Execute(() =>
                    {
                        // The overlay fades from 0.85 opacity to 0 over 0.45 s and removes itself
                        // when k reaches 1.
                        float k = (UnityEngine.Time.realtimeSinceStartup - w0) / 0.45f;
                        white.style.opacity = 0.85f * (1f - UnityEngine.Mathf.Clamp01(k));
                        if (k >= 1f)
                        {
                            wj.Pause();
                            white.RemoveFromHierarchy();
                        }
                    }).Every(16);
                }
                // Reaching stage to means stage to - 1 was cleared; example: to 4 shows 3.
                var stamp = new Label((to - 1) + "단계 돌파!");
                stamp.AddToClassList("gr-break");
                stamp.pickingMode = PickingMode.Ignore;
                stage.Add(stamp);
                float s0 = UnityEngine.Time.realtimeSinceStartup;
                IVisualElementScheduledItem sj = null;
                sj = stamp.schedule.Execute(() =>
                {
                    // Unlike the white overlay, the stamp stops its job if it has been detached,
                    // such as when the view closes.
                    if (stamp.panel == null)
                    {
                        sj.Pause();
                        return;
                    }
                    float k = UnityEngine.Time.realtimeSinceStartup - s0;
                    // Scale drops from 1.9 to 0.95 in 0.18 s, then settles to 1 by 0.3 s; example:
                    // at k 0.09 it is 1.425.
                    float sc = k < 0.18f ? UnityEngine.Mathf.Lerp(1.9f, 0.95f, k / 0.18f) : k < 0.3f ? UnityEngine.Mathf.Lerp(0.95f, 1f, (k - 0.18f) / 0.12f) : 1f;
                    stamp.style.scale = new Scale(new UnityEngine.Vector2(sc, sc));
                    stamp.style.rotate = new Rotate(new Angle(-8f));
                    // Fully opaque until 1.1 s, then fades over 0.4 s and is removed at 1.5 s.
                    stamp.style.opacity = k < 1.1f ? 1f : 1f - UnityEngine.Mathf.Clamp01((k - 1.1f) / 0.4f);
                    if (k >= 1.5f)
                    {
                        sj.Pause();
                        stamp.RemoveFromHierarchy();
                    }
                }).Every(16);
            }

            /// <summary>
            /// Guarded by ended so a second call does nothing; the null-conditional pauses allow
            /// End to run before a job was assigned.
            /// </summary>
            internal void End()
            {
                if (ended) return;
                ended = true;
                job?.Pause();
                tjob?.Pause();
                // Snaps the total to the server result before the last stage check, so a break
                // missed by the per-hit updates is still shown.
                cur = Math.Max(0L, r.before) + r.dmg;
                UpdateHp();
                int st = ChatWindowUI.GStage(cur, hp0, mul).Item1;
                if (st > shownStage)
                {
                    shownStage = st;
                    StageBreak(st);
                }
                tl.text = "0초";
                tfill.style.width = Length.Percent(0f);
                // Clears any jolt left by HitTick, since the pending ResetBossOffset may not have
                // run yet.
                boss.style.translate = new Translate(0f, 0f);
                // The break suffix appears only when stageTo exceeds stageFrom, and names stageTo
                // - 1, matching StageBreak.
                var result = new Label("이번 피해 " + r.dmg.ToString("N0") + " (크리 " + r.crits + "번)" + (r.stageTo > r.stageFrom ? " — " + (r.stageTo - 1) + "단계 돌파!" : ""));
                result.AddToClassList("dg-result");
                wrap.Add(result);
                // Server rank is shown only when _graid exists, the player is in a guild and
                // myRank is positive; otherwise rank 0 hides that part.
                int rank = owner._graid != null && owner._graid.inGuild ? owner._graid.myRank : 0;
                // pct is floored, so 0.567 shows as 56%.
                var guild = new Label((string.IsNullOrEmpty(gname) ? "우리 길드" : "[" + gname + "]") + " " + r.stageTo + "단계 " + UnityEngine.Mathf.FloorToInt(r.pct * 100f) + "%" + (rank > 0 ? " · 서버 " + rank + "위" : ""));
                guild.AddToClassList("dg-gold");
                guild.style.fontSize = 12f;
                guild.style.color = new UnityEngine.Color(0.18f, 0.42f, 0.85f);
                wrap.Add(guild);
                var gold = new Label("싸우며 캔 골드 +" + r.gold.ToString("N0"));
                gold.AddToClassList("dg-gold");
                wrap.Add(gold);
                // Writes the same result into the chat log so it stays after the fight view is
                // gone.
                owner.Sys("[길드 레이드] " + r.boss + "에게 " + r.dmg.ToString("N0") + " 피해 (크리 " + r.crits + "번)" + (r.stageTo > r.stageFrom ? " · " + (r.stageTo - 1) + "단계 돌파!" : "") + " · 골드 +" + r.gold.ToString("N0"));
                var back = new Button(BackToRaid) { text = "길드 레이드로" };
                back.AddToClassList("quest-btn");
                back.AddToClassList("quest-btn-on");
                back.AddToClassList("dg-back");
                wrap.Add(back);
            }

            /// <summary>
            /// Sets the tab and raid selection before OpenDungeons so the dungeon view opens with
            /// those values.
            /// </summary>
            internal void BackToRaid()
            {
                owner._dgTab = 2;
                owner._raidSel = 1;
                owner.OpenDungeons();
            }

            /// <summary>
            /// Plays one hit per scheduled call; the job pauses itself once End has run or the view
            /// is detached.
            /// </summary>
            internal void HitTick()
            {
                var dp = new DamagePop();
                if (ended || wrap.panel == null)
                {
                    job.Pause();
                    return;
                }
                // Read without a bounds check, so n must not exceed r.hitDmg.Length; a missing or
                // shorter hitCrit just makes the hit non-critical.
                long dmg = r.hitDmg[i];
                bool crit = r.hitCrit != null && i < r.hitCrit.Length && r.hitCrit[i];
                cur += dmg;
                // i is advanced before the i >= n check below, so End runs in the same tick as the
                // last hit.
                i++;
                UpdateHp();
                int st = ChatWindowUI.GStage(cur, hp0, mul).Item1;
                if (st > shownStage)
                {
                    shownStage = st;
                    StageBreak(st);
                }
                dp.pop = new Label((crit ? "CRIT " : "") + dmg.ToString("N0"));
                dp.pop.AddToClassList("dg-dmg");
                if (crit) dp.pop.AddToClassList("dg-dmg-crit");
                dp.pop.pickingMode = PickingMode.Ignore;
                // Pops land 60 to 200 px from the left and 40 to 80 px from the top of wrap.
                float x = 60f + (float)rnd.NextDouble() * 140f;
                dp.y = 40f + (float)rnd.NextDouble() * 40f;
                dp.pop.style.left = x;
                dp.pop.style.top = dp.y;
                wrap.Add(dp.pop);
                dp.t0 = UnityEngine.Time.realtimeSinceStartup;
                // job is set to null before scheduling because Tick reads it to pause itself. The
                // job is only scheduled after the pop and its position are set.
                dp.job = null;
                dp.job = dp.pop.schedule.Execute(dp.Tick).Every(16);
                // Jolts the boss up to 5 px sideways (10 on a crit) and 3 px vertically, undone
                // 120 ms later by ResetBossOffset.
                boss.style.translate = new Translate((float)(rnd.NextDouble() * 10d - 5d) * (crit ? 2f : 1f), (float)(rnd.NextDouble() * 6d - 3d));
                boss.schedule.Execute(ResetBossOffset).ExecuteLater(120);
                owner.HitFx(stage, boss, crit, rnd);
                if (i >= n) End();
            }

            internal void ResetBossOffset()
            {
                boss.style.translate = new Translate(0f, 0f);
            }
        }

        /// <summary>
        /// Per-number state for one floating damage label, kept apart so each pop animates and
        /// removes itself independently.
        /// </summary>
        private sealed class DamagePop
        {
            public float t0;
            public Label pop;
            public float y;
            public IVisualElementScheduledItem job;

            /// <summary>
            /// The label rises 34 px over 0.8 s, stays opaque for the first 40%, then fades;
            /// example: at k 0.7 it is 23.8 px up at opacity 0.5, and it is removed at k 1.
            /// </summary>
            internal void Tick()
            {
                float k = (UnityEngine.Time.realtimeSinceStartup - t0) / 0.8f;
                pop.style.top = y - k * 34f;
                pop.style.opacity = 1f - UnityEngine.Mathf.Clamp01((k - 0.4f) / 0.6f);
                if (k >= 1f)
                {
                    job.Pause();
                    pop.RemoveFromHierarchy();
                }
            }
        }

        /// <summary>
        /// cur is the stored minimum level; each chip click saves its value and reopens the
        /// settings screen, which rebuilds all chips with the new highlight.
        /// </summary>
        private sealed class NotifySettingsScope
        {
            public int cur;
            public ChatWindowUI owner;
            public VisualElement chips;

            /// <summary>
            /// A chip is marked on when its value equals cur; with a colour the selected chip gets
            /// that background and white text, an unselected one only coloured text.
            /// </summary>
            internal void AddChip(int v, string label, UnityEngine.Color? col)
            {
                var chip = new NotifyChipScope();
                chip.parent = this;
                chip.v = v;
                bool on = cur == chip.v;
                var c = new Button(chip.Select) { text = label };
                c.AddToClassList("nt-chip");
                if (on) c.AddToClassList("nt-chip-on");
                if (col.HasValue)
                {
                    if (on)
                    {
                        c.style.backgroundColor = col.Value;
                        c.style.color = UnityEngine.Color.white;
                    }
                    else
                    {
                        c.style.color = col.Value;
                    }
                }
                chips.Add(c);
            }

            internal void Preview()
            {
                owner.NotifyPreview();
            }
        }

        private sealed class NotifyChipScope
        {
            public int v;
            public ChatWindowUI.NotifySettingsScope parent;

            /// <summary>
            /// PlayerPrefs.Save writes the value to disk immediately, then the screen is rebuilt so
            /// the highlight moves.
            /// </summary>
            internal void Select()
            {
                UnityEngine.PlayerPrefs.SetInt(PrefNotifyMin, v);
                UnityEngine.PlayerPrefs.Save();
                parent.owner.OpenNotifySettings();
            }
        }

        private sealed class NotifyToggleScope
        {
            public (string, string, string, UnityEngine.Color32) kind;
            public ChatWindowUI.NotifySettingsScope parent;

            /// <summary>
            /// Flips the per-kind key built from the tuple's first item: 0 is written when NotifyOn
            /// reports it on, 1 otherwise; the other tuple items are not used here.
            /// </summary>
            internal void Toggle()
            {
                UnityEngine.PlayerPrefs.SetInt("talleno.notify." + kind.Item1, ChatWindowUI.NotifyOn(kind.Item1) ? 0 : 1);
                UnityEngine.PlayerPrefs.Save();
                parent.owner.OpenNotifySettings();
            }
        }

        private sealed partial class AscendFxScope
        {
            public System.Random rnd;
            public float wait;
            public bool ok;
            public float[] beats;
            public float stopUntil;
            public List<(UnityEngine.Color, float, float, float)> flashes;
            public float t;
            public List<(float, float, float)> shakes;
            public List<ChatWindowUI.FxQ> parts;
            public Label cap;
            public bool built;
            public UnityEngine.Vector2[] peds;
            public ChatWindowUI owner;
            public string reward;
            public VisualElement revItem;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public List<ChatWindowUI.FxShard> shards;
            public bool skipReq;
            public VisualElement ui;
            public bool tae;
            public bool craft;
            public UnityEngine.Color CYANL;
            public float chance0;
            public string[] mats;
            public System.Action send;
            public UnityEngine.Color matC;
            public float rot;
            public List<UnityEngine.Vector2[]> cracks;
            public UnityEngine.Color GOLD;
            public List<ChatWindowUI.FxConf> confs;
            public UnityEngine.Texture2D prT;
            public UnityEngine.Color PINKL;
            public VisualElement shardBox;
            public float lastReal;
            public bool sent;
            public HashSet<string> fired;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement[] pedEl;
            public VisualElement[] pedSh;
            public VisualElement[] pedGlow;
            public UnityEngine.Color PINK;
            public VisualElement[] matEl;
            public VisualElement[] matGlow;
            public VisualElement[] matWhite;
            public VisualElement halo;
            public VisualElement prBox;
            public VisualElement prDark;
            public VisualElement prHot;
            public VisualElement coneGlow;
            public VisualElement pillar;
            public VisualElement revGlow;
            public VisualElement revAura;
            public VisualElement oreEl;
            public VisualElement oreSh;
            public VisualElement flash;
            public Label skipTip;
            public ChatWindowUI.FxCanvas backCv;
            public ChatWindowUI.FxCanvas crackCv;
            public ChatWindowUI.FxCanvas coneCv;
            public ChatWindowUI.FxCanvas raysCv;
            public ChatWindowUI.FxCanvas frontCv;
            public ChatWindowUI.FxCanvas confCv;

            internal float Rand01()
            {
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                return Rand01() - 0.5f;
            }

            /// <summary>
            /// Every later phase time chains from this; with wait 0 a success gives impact 3.45,
            /// reveal 3.8, settle 4.25, end 4.7, while a failure gives 3.45, 4.35, 4.9, 5.35.
            /// </summary>
            internal float ImpactTime()
            {
                return 3.45f + wait;
            }

            internal float RevealTime()
            {
                if (!ok) return ImpactTime() + 0.9f;
                return ImpactTime() + 0.35f;
            }

            internal float SettleTime()
            {
                return RevealTime() + (ok ? 0.45f : 0.55f);
            }

            internal float EndTime()
            {
                return SettleTime() + 0.45f;
            }

            /// <summary>
            /// Averages three terms, each offset 0.25 s after one of beats[0..2], so beats needs at
            /// least three entries.
            /// </summary>
            internal float BeatGlow(float tt)
            {
                return (ChatWindowUI.FK(tt, beats[0] + 0.25f, 0.3f) + ChatWindowUI.FK(tt, beats[1] + 0.25f, 0.3f) + ChatWindowUI.FK(tt, beats[2] + 0.25f, 0.3f)) / 3f;
            }

            internal float CaptionTime()
            {
                return ImpactTime() + 0.6f;
            }

            /// <summary>
            /// Stores a real-time deadline, not one on the effect clock t.
            /// </summary>
            internal void Freeze(float s)
            {
                stopUntil = UnityEngine.Time.realtimeSinceStartup + s;
            }

            /// <summary>
            /// Flashes and shakes record the current t as their start, so they are timed on the
            /// effect clock.
            /// </summary>
            internal void Flash(UnityEngine.Color c, float a, float d)
            {
                flashes.Add((c, a, t, d));
            }

            internal void Shake(float a, float d)
            {
                shakes.Add((a, t, d));
            }

            /// <summary>
            /// Spreads n particles at random angles over a full turn (6.283) with speeds between s0
            /// and s1; vy is reduced by 0.3 of the speed, lifetime is 60 to 120% of life, size 1.5
            /// to 3.5, and colours alternate c1 on even, c2 on odd.
            /// </summary>
            internal void Burst(float x, float y, int n, UnityEngine.Color c1, UnityEngine.Color c2, float s0, float s1, float g, float life)
            {
                for (int k = 0; k < n; k++)
                {
                    float ang = Rand01() * 6.283f;
                    float spd = s0 + Rand01() * (s1 - s0);
                    parts.Add(new ChatWindowUI.FxQ
                    {
                        x = x,
                        y = y,
                        vx = UnityEngine.Mathf.Cos(ang) * spd,
                        vy = UnityEngine.Mathf.Sin(ang) * spd - spd * 0.3f,
                        g = g,
                        life = life * (0.6f + Rand01() * 0.6f),
                        sz = 1.5f + Rand01() * 2f,
                        c = k % 2 == 0 ? c1 : c2
                    });
                }
            }

            /// <summary>
            /// Returns early when the text is unchanged, so repeated calls each frame do not
            /// rewrite the style; an empty string hides the caption.
            /// </summary>
            internal void Caption(string s)
            {
                if (cap.text == s) return;
                cap.text = s;
                cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
            }

            /// <summary>
            /// Base height 214 with a 4 px sine bob; only on success after Build does the ore rise
            /// up to 18 px, by the cubed FK value over the span from ImpactTime to RevealTime.
            /// </summary>
            internal float OreY(float tt)
            {
                return 214f + UnityEngine.Mathf.Sin(tt * 1.8f) * 4f - (ok & built ? 18f * UnityEngine.Mathf.Pow(ChatWindowUI.FK(tt, ImpactTime(), RevealTime() - ImpactTime()), 3f) : 0f);
            }

            /// <summary>
            /// Sits 62 px above pedestal i, lifted up to 16 px more around 0.4 s before beat i,
            /// plus a 3 px sine bob phased by index.
            /// </summary>
            internal float MatY(int i, float tt)
            {
                return peds[i].y - 62f - 16f * ChatWindowUI.FOut(ChatWindowUI.FK(tt, beats[i] - 0.4f, 0.4f)) + UnityEngine.Mathf.Sin(tt * 2.4f + i * 2f) * 3f;
            }

            /// <summary>
            /// built is set first so OreY and OnClick treat the result as known; ok needs a
            /// non-null _ascRes that did not burst and has a non-empty reward.
            /// </summary>
            internal void Build()
            {
                built = true;
                AscendResult res = owner._ascRes;
                ok = res != null && !res.burst && !string.IsNullOrEmpty(res.reward);
                reward = ok ? res.reward : null;
                if (ok)
                {
                    // A texture is used as the background scaled to 100%; only when none is
                    // returned is an ItemArt element of size 132 added.
                    UnityEngine.Texture2D tex = ItemArt.Tex(reward);
                    if (tex != null)
                    {
                        revItem.style.backgroundImage = new StyleBackground(tex);
                        revItem.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                        return;
                    }
                    revItem.Add(new ItemArt(reward, 132f));
                }
            }

            /// <summary>
            /// Guarded by done so a second call does nothing; runtime-created shard textures are
            /// freed with Object.Destroy because Unity does not release them with their elements.
            /// </summary>
            internal void Finish()
            {
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                owner._ascAbort = null;
                if (shards != null)
                {
                    foreach (ChatWindowUI.FxShard s in shards)
                    {
                        if (s.tex != null) UnityEngine.Object.Destroy(s.tex);
                    }
                }
                // _ascHold is cleared before it is invoked, so a re-entrant call cannot run it
                // twice; _ascQuiet is reset in finally even if it throws.
                System.Action hold = owner._ascHold;
                owner._ascHold = null;
                owner._ascQuiet = true;
                try
                {
                    hold?.Invoke();
                }
                finally
                {
                    owner._ascQuiet = false;
                }
                owner.ReopenAfterFx();
            }

            /// <summary>
            /// Before the effect has ended the click only records skipReq; after EndTime it
            /// finishes at once.
            /// </summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (built && t >= EndTime())
                {
                    Finish();
                    return;
                }
                skipReq = true;
            }

            /// <summary>
            /// Example: an overlay 900 px tall gives 130.
            /// </summary>
            internal float TopOffset()
            {
                return over.layout.height / 2f - 320f;
            }
        }
    }
}
