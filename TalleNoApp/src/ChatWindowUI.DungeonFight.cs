/*
 * Builds and drives several chat-window popups and sheets: a rename dialog, a replayed dungeon
 * fight, enhancement confirmation, shop buy and exchange post dialogs, popup centring, price and
 * ore boards, and bulk ore selling. Each nested helper class holds the elements and numbers one
 * dialog needs and exposes small methods that are hooked up as callbacks. They read and write
 * state on the owning ChatWindowUI (_s, _chat, _reel, _dgPunch and others) and send server
 * requests through ui.Act. In the dungeon fight, PlayDungeon builds the view and schedules Hit,
 * TickTimer, Bob and TimeUp. Hit, Skip or TimeUp then calls End, whose ended flag lets its body
 * run only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ── 닉네임 ──
        private sealed partial class RenameDialog
        {
            /// <summary>
            /// Trims the input and rejects names shorter than 2 characters. When first is false, it
            /// also rejects the rename if gold is below cost, so the first rename skips the gold
            /// check. Only after both checks pass does it close the popup and send Rename through
            /// Act.
            /// </summary>
            internal void Go()
            {
                string v = tf.value.Trim();
                if (v.Length < 2) { ui.Toast("2자 이상", "닉네임은 2자 이상이어야 합니다", false); return; }
                if (!first && ui._s.gold < cost) { ui.Toast("골드가 모자랍니다", cost.ToString("N0") + " 골드가 필요합니다", false); return; }
                ui.ClosePop();
                ui.Act(() => ui._chat.Rename(v));
            }

            internal void OnKeyDown(KeyDownEvent e)
            {
                // Both Enter keys submit; StopPropagation keeps the key press from reaching any
                // other handler above the field.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { e.StopPropagation(); Go(); }
            }

            internal void FocusField()
            {
                tf.Focus();
            }
        }

        // ── 던전 ──
        // 던전 결과를 싸움으로 다시 보인다 — 서버가 준 타마다의 피해를 체력바에 옮기고, 끝나면
        // DungeonFight.End가 결과와 보상을 적는다. 화면을 누르면 건너뛴다.
        void PlayDungeon(DungeonResult r)
        {
            OpenSheet(r.name, null);
            _reopen = null;
            // hp starts at the boss's full hp and counts down with each played hit; rnd drives
            // damage-pop positions and boss shake offsets for this fight only.
            var f = new DungeonFight { ui = this, r = r, hp = r.hp, rnd = new System.Random() };
            f.wrap = new VisualElement();
            f.wrap.AddToClassList("dg-fight");
            f.stage = new VisualElement();
            f.stage.AddToClassList("dg-stage");
            // The background is looked up by dungeon id under Resources/dungeon. When none is
            // found the stage keeps its stylesheet look, and Cover fills the stage without
            // distorting the image.
            var bg = Resources.Load<Texture2D>("dungeon/" + r.id);
            if (bg != null) { f.stage.style.backgroundImage = new StyleBackground(bg); f.stage.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); }
            f.boss = new BossArt(r.id, 128f);
            f.boss.AddToClassList("dg-fight-boss");
            f.stage.Add(f.boss);
            f.wrap.Add(f.stage);
            var nm = new Label(r.boss);
            nm.AddToClassList("dg-fight-name");
            f.wrap.Add(nm);
            var hpBar = new VisualElement();
            hpBar.AddToClassList("dg-hp");
            f.fill = new VisualElement();
            f.fill.AddToClassList("dg-hp-fill");
            // The fill starts full and is later set to hp / r.hp as a percentage, so its width
            // always mirrors the remaining boss health.
            f.fill.style.width = Length.Percent(100f);
            hpBar.Add(f.fill);
            f.hpl = new Label(r.hp.ToString("N0"));
            f.hpl.AddToClassList("dg-hp-t");
            hpBar.Add(f.hpl);
            f.wrap.Add(hpBar);
            // The time limit falls back to 60 s when the dungeon view has none.
            f.limit = _s.dungeon != null && _s.dungeon.timeSec > 0 ? _s.dungeon.timeSec : 60;
            f.tbar = new VisualElement();
            f.tbar.AddToClassList("dg-tbar");
            f.tfill = new VisualElement();
            f.tfill.AddToClassList("dg-tbar-fill");
            f.tbar.Add(f.tfill);
            f.tl = new Label(f.limit + "초");
            f.tl.AddToClassList("dg-tbar-t");
            f.tbar.Add(f.tl);
            f.wrap.Add(f.tbar);
            _sheetBody.Add(f.wrap);
            // One clock reading seeds both the bob phase and the timer start; realtimeSinceStartup
            // ignores Time.timeScale, so the fight keeps going while the game is paused.
            f.bob0 = f.tStart = Time.realtimeSinceStartup;
            // Bob runs about every 16 ms (roughly 60 times a second) and TickTimer about every 33
            // ms (roughly 30 times a second).
            f.bobJob = f.boss.schedule.Execute(f.Bob).Every(16);
            f.tjob = f.tbar.schedule.Execute(f.TickTimer).Every(33);
            f.n = r.dmg == null ? 0 : r.dmg.Length;
            // A tap on the fight area and the stored _dgSkip both lead to Skip, which jumps
            // straight to the final result.
            FightTapSkip(f.wrap, f.Skip);
            _dgSkip = f.Skip;
            // With no hits to play, the result is shown at once and neither Hit nor TimeUp is
            // scheduled.
            if (f.n == 0) { f.Skip(); return; }
            // The hits are spread over the fight's own seconds (within the limit), at least 50 ms
            // apart; the limit ends the fight if they have not.
            int per = Mathf.Max(50, Mathf.Min(f.limit, Mathf.Max(1, r.seconds)) * 1000 / f.n);
            // Example: limit 60, seconds 12, 30 hits gives 12 × 1000 / 30 = 400 ms per hit; with
            // 500 hits the 24 ms result is raised to 50 ms, so playback would need 25 s.
            f.job = f.wrap.schedule.Execute(f.Hit).Every(per);
            // TimeUp fires once after the full limit; if the hits already ended the fight, End
            // returns early.
            f.wrap.schedule.Execute(f.TimeUp).ExecuteLater(f.limit * 1000L);
        }

        /// <summary>
        /// Holds one fight's state, shared by all the scheduled callbacks: i indexes the next entry
        /// of r.dmg, n is the number of hits, hp is the health currently shown, and ended stops
        /// everything after the first End.
        /// </summary>
        private sealed class DungeonFight
        {
            public ChatWindowUI ui;
            public BossArt boss;
            public IVisualElementScheduledItem bobJob;
            public float bob0;
            public VisualElement tbar;
            public IVisualElementScheduledItem tjob;
            public int limit;
            public float tStart;
            public VisualElement tfill;
            public Label tl;
            public bool ended;
            public IVisualElementScheduledItem job;
            public VisualElement fill;
            public DungeonResult r;
            public long hp;
            public Label hpl;
            public VisualElement wrap;
            public int i;
            public System.Random rnd;
            public VisualElement stage;
            public int n;

            internal void Bob()
            {
                // The job pauses itself once the boss is no longer in a panel, for example after
                // the sheet was replaced.
                if (boss.panel == null) { bobJob.Pause(); return; }
                float t = Time.realtimeSinceStartup - bob0;
                // The punch decays linearly from full to zero over 0.15 s after ui._dgPunchAt and
                // is scaled by ui._dgPunch. Example: 0.075 s after a punch with _dgPunch 1, punch
                // is 0.5 and adds 6% to the scale.
                float punch = Mathf.Clamp01(1f - (Time.realtimeSinceStartup - ui._dgPunchAt) / 0.15f) * ui._dgPunch;
                // A slow sine wobble (2% wide, 3% tall) is added to the punch bulge, so the boss
                // breathes at rest and swells briefly when hit.
                boss.style.scale = new Scale(new Vector2(1f + 0.02f * Mathf.Sin(t * 2.2f) + 0.12f * punch,
                                                         1f + 0.03f * Mathf.Sin(t * 2.2f) + 0.12f * punch));
            }

            internal void TickTimer()
            {
                if (tbar.panel == null) { tjob.Pause(); return; }
                // spent is capped at limit so the bar never goes negative. Example: limit 60 and
                // 0.5 s spent leaves 59.5 s, giving a bar at 99.2% and a label that rounds up to
                // 60.
                float spent = Mathf.Min(limit, Time.realtimeSinceStartup - tStart);
                tfill.style.width = Length.Percent(Mathf.Clamp01((limit - spent) / limit) * 100f);
                tl.text = Mathf.CeilToInt(limit - spent) + "초";
            }

            internal void End()
            {
                // Hit, Skip and TimeUp can all reach End; the flag makes every call after the
                // first do nothing.
                if (ended) return;
                ended = true;
                job?.Pause();
                tjob?.Pause();
                // The final bar comes from the server result rather than from the hits played so
                // far: empty on a win, otherwise hp / r.hp.
                fill.style.width = Length.Percent(r.win ? 0f : Mathf.Clamp01((float)hp / r.hp) * 100f);
                hpl.text = r.win ? "0" : hp.ToString("N0");
                // The timer shows the server's r.seconds, not the wall clock, so a skipped fight
                // still shows the real fight time. Example: limit 60, seconds 42 shows 18 seconds
                // left and a 30% bar.
                int rest = Mathf.Max(0, limit - r.seconds);
                tl.text = rest + "초";
                tfill.style.width = Length.Percent(Mathf.Clamp01((float)(limit - r.seconds) / limit) * 100f);
                boss.style.translate = new Translate(0f, 0f);
                // A win counts as 100%; otherwise r.ratio is rounded, so a ratio of 0.634 becomes
                // 63.
                int pct = Mathf.RoundToInt((r.win ? 1f : r.ratio) * 100f);
                if (r.win)
                {
                    boss.style.opacity = 0.25f;
                    boss.style.rotate = new Rotate(new Angle(12f));
                }
                var res = new Label(r.win ? r.boss + Josa.Eul(r.boss) + " " + r.seconds + "초 만에 쓰러뜨렸습니다!"
                                          : "시간 초과 — 체력 " + pct + "% 깎았습니다");
                res.AddToClassList("dg-result");
                if (!r.win) res.AddToClassList("dg-result-bad");
                wrap.Add(res);
                var gg = new Label("싸우며 캔 골드 +" + r.gold.ToString("N0"));
                gg.AddToClassList("dg-gold");
                wrap.Add(gg);
                // Only a reward with a non-empty id takes this branch; otherwise the player gets
                // the empty-handed toast below.
                if (r.reward != null && !string.IsNullOrEmpty(r.reward.id))
                {
                    string nm = Items.NameOf(r.reward.id) + (r.reward.n > 1 ? " ×" + r.reward.n : "");
                    ui.Sys("[던전] " + r.name + " — "
                           + (r.win ? r.boss + Josa.Eul(r.boss) + " " + r.seconds + "초 만에 쓰러뜨리고 " : "체력 " + pct + "% 깎고 ")
                           + nm + Josa.Eul(nm) + " 얻었습니다. (골드 +" + r.gold.ToString("N0") + ")");

                    // Builds the reward row, inserts it just before the gold line and raises a
                    // toast that passes 2 when the reward is rare and -1 otherwise. It runs
                    // directly or after the reel has landed.
                    void ShowGot()
                    {
                        var got = new VisualElement();
                        got.AddToClassList("dg-got");
                        got.Add(new ItemArt(r.reward.id, 34f));
                        var gt = new Label(nm + (r.reward.rare ? "  ★ 희귀!" : ""));
                        gt.AddToClassList("dg-got-t");
                        ui.NameColor(gt, Items.RarityOf(r.reward.id));
                        got.Add(gt);
                        wrap.Insert(wrap.IndexOf(gg), got);
                        ui.Toast(nm, r.name + (r.win ? " 처치 보상" : " " + pct + "% 보상") + (r.reward.rare ? " · 희귀!" : ""),
                                 true, null, r.reward.id, r.reward.rare ? 2 : -1);
                    }

                    // The reel pool holds this dungeon's rewards whose min is at most the achieved
                    // ratio (1 on a win). The 0.0001 slack lets a ratio that meets a threshold
                    // only up to float rounding still count, such as min 0.5 against 0.49995.
                    var pool = new List<DReward>();
                    if (ui._s.dungeon != null && ui._s.dungeon.list != null)
                    {
                        foreach (DungeonInfo g in ui._s.dungeon.list)
                        {
                            if (g.id == r.id && g.rewards != null)
                            {
                                foreach (DReward k in g.rewards)
                                    if (k.min <= (r.win ? 1f : r.ratio) + 0.0001f) pool.Add(k);
                            }
                        }
                    }
                    ui.RewardReelStart(pool.ToArray(), (r.win ? "처치 보상" : pct + "% 보상") + "을 고르는 중…");
                    // A non-null _reel after RewardReelStart means a reel is showing, so the
                    // reward is revealed only after it lands.
                    if (ui._reel != null)
                    {
                        float w0 = Time.realtimeSinceStartup;
                        bool landed = false;
                        IVisualElementScheduledItem wait = null;
                        // Polls every 30 ms. If the reel is gone, the reward is shown directly. If
                        // _reelSkip is set or 1.2 s have passed, the reel lands on the real reward
                        // with ShowGot as the callback. landed stops ShowGot from running twice if
                        // the poll fires again before the pause takes effect.
                        wait = ui._root.schedule.Execute(() =>
                        {
                            if (landed) { wait.Pause(); return; }
                            if (ui._reel == null)
                            {
                                landed = true;
                                wait.Pause();
                                ShowGot();
                                return;
                            }
                            if (ui._reelSkip || Time.realtimeSinceStartup - w0 >= 1.2f)
                            {
                                landed = true;
                                wait.Pause();
                                ui.ChestReelLand(r.reward.id, r.reward.n, ShowGot);
                            }
                        }).Every(30);
                    }
                    else
                        ShowGot();
                }
                else
                {
                    // hp here is the boss health left after the final hp was settled, shown as
                    // what remained.
                    ui.Toast("빈손…", r.boss + Josa.Ee(r.boss) + " " + hp.ToString("N0") + " 남았습니다", false);
                    ui.Sys("[던전] " + r.name + " — 시간 초과, 빈손. (골드 +" + r.gold.ToString("N0") + ")");
                }
                // The back button reopens the dungeon list, so the fight sheet ends with a way
                // back.
                var back = new Button(ui.OpenDungeons) { text = "던전 목록" };
                back.AddToClassList("quest-btn");
                back.AddToClassList("quest-btn-on");
                back.AddToClassList("dg-back");
                wrap.Add(back);
            }

            internal void Skip()
            {
                // Jumps hp to its final value no matter how many hits have played: 0 on a win,
                // otherwise full hp minus Sum(r.dmg), floored at 0. Example: hp 10,000, lost,
                // damage 6,300 leaves 3,700.
                hp = r.win ? 0L : Math.Max(0L, r.hp - Sum(r.dmg));
                End();
            }

            internal void TimeUp()
            {
                // Uses the same settlement as Skip, so a fight cut off at the limit still shows
                // the server's outcome.
                hp = r.win ? 0L : Math.Max(0L, r.hp - Sum(r.dmg));
                End();
            }

            internal void Hit()
            {
                // Stops playback once the fight has ended or the view has left the panel, so
                // callbacks never touch a discarded sheet.
                if (ended || wrap.panel == null) { job.Pause(); return; }
                int dmg = r.dmg[i];
                // A hit is a crit only if crits exists and is long enough to cover this index; a
                // shorter crits array simply means later hits are plain.
                bool crit = r.crits != null && i < r.crits.Length && r.crits[i];
                hp = Math.Max(0L, hp - dmg);
                i++;
                fill.style.width = Length.Percent(Mathf.Clamp01((float)hp / r.hp) * 100f);
                hpl.text = hp.ToString("N0");
                var pop = new Label((crit ? "CRIT " : "") + dmg.ToString("N0"));
                pop.AddToClassList("dg-dmg");
                if (crit) pop.AddToClassList("dg-dmg-crit");
                // Ignoring picking lets taps pass through the pop to the fight area's skip
                // handler.
                pop.pickingMode = PickingMode.Ignore;
                // Pops land at random in x 60–200 and y 40–80 inside wrap.
                float x = 60f + (float)rnd.NextDouble() * 140f;
                float y = 40f + (float)rnd.NextDouble() * 40f;
                pop.style.left = x;
                pop.style.top = y;
                wrap.Add(pop);
                float t0 = Time.realtimeSinceStartup;
                IVisualElementScheduledItem pj = null;
                // Each pop rises 34 px over 0.8 s, fades only in the last 60% of that time, then
                // pauses its job and removes itself.
                pj = pop.schedule.Execute(() =>
                {
                    float a = (Time.realtimeSinceStartup - t0) / 0.8f;
                    pop.style.top = y - a * 34f;
                    pop.style.opacity = 1f - Mathf.Clamp01((a - 0.4f) / 0.6f);
                    if (a >= 1f) { pj.Pause(); pop.RemoveFromHierarchy(); }
                }).Every(16);
                // The shake offset is random within ±5 px horizontally (±10 on a crit) and ±3 px
                // vertically, and ResetShake clears it after 120 ms.
                boss.style.translate = new Translate((float)(rnd.NextDouble() * 10d - 5d) * (crit ? 2f : 1f),
                                                     (float)(rnd.NextDouble() * 6d - 3d));
                boss.schedule.Execute(ResetShake).ExecuteLater(120);
                ui.HitFx(stage, boss, crit, rnd);
                // The check comes after i++, so i >= n is true right after the last hit has been
                // played.
                if (hp <= 0L || i >= n) End();
            }

            internal void ResetShake()
            {
                boss.style.translate = new Translate(0f, 0f);
            }
        }

        // ── 강화 ──
        private sealed class EnhanceView
        {
            public ChatWindowUI ui;
            public bool maxed;
            public VisualElement heroEl;
            public VisualElement heroBig;
            public float b;
            public float d2;
            public int use;
            public int slot;
            public bool guardOn;

            /// <summary>
            /// Looks up the option's info in _s and shows its name next to its formatted total. The
            /// line is registered in lineMap under the option's int value, so a repeated option
            /// replaces the earlier entry.
            /// </summary>
            internal void AddLine(PickOption o, float total, float added, VisualElement txt, Dictionary<int, VisualElement> lineMap)
            {
                OptionInfo info = ui._s.Opt(o);
                var line = new VisualElement();
                line.AddToClassList("enh-hero-line");
                var k = new Label(info.name);
                k.AddToClassList("enh-hero-k");
                line.Add(k);
                var v = new Label(PickOptions.Text(o, total, info.unit));
                v.AddToClassList("enh-hero-v");
                line.Add(v);
                txt.Add(line);
                lineMap[(int)o] = line;
            }
        }

        private sealed class EnhanceGo
        {
            public EnhanceView view;
            public bool picked;
            public bool can;
            public long worst;
            public int times;
            public string mode;

            /// <summary>
            /// Checks in order that a mode was picked, that the slot is not maxed and that gold
            /// covers the worst case. Only then does EnhCharge run, flagged when b or d2 is
            /// positive, with Commit as its continuation.
            /// </summary>
            internal void Try()
            {
                if (!picked) { view.ui.Sys("일반 강화와 랜덤 강화 중 하나를 먼저 고르세요."); return; }
                if (view.maxed) { view.ui.Sys("이 부위는 +" + view.ui._s.gearEnhanceMax + " 까지입니다."); return; }
                if (!can) { view.ui.Sys("골드가 " + worst.ToString("N0") + " 필요합니다 (" + times + "번 전부 성공했을 때까지)."); return; }
                view.ui.EnhCharge(view.heroEl, view.heroBig, view.b > 0f || view.d2 > 0f, Commit);
            }

            internal void Commit()
            {
                view.ui.Act(Send, view.ui.OpenPickaxe);
            }

            internal void Send()
            {
                // _armScrolls is reset only after the request has been sent.
                view.ui._chat.Enhance(view.use, mode, times, view.slot, view.guardOn);
                view.ui._armScrolls = 0;
            }
        }

        // ── 상점 구매 ──
        private sealed class BuyDialog
        {
            public ChatWindowUI ui;
            public string id;
            public int qty;
            public TextField field;
            public long each;
            public bool swap;
            public ItemDef d;
            public Label buyLine;
            public Label left;
            public int haveOre;
            public Button buyBtn;
            public int maxBuy;

            internal void ShowContents()
            {
                ui.ChestContentsPop(id);
            }

            /// <summary>
            /// Clamps qty to 1–1000 and rewrites the field without a change event, so OnField is
            /// not called again. Example: each 250, qty 4 and 800 gold give a total of 1,000 and a
            /// 200 shortfall shown in red.
            /// </summary>
            internal void Refresh()
            {
                if (qty < 1) qty = 1;
                if (qty > 1000) qty = 1000;
                if (field.value != qty.ToString()) field.SetValueWithoutNotify(qty.ToString());
                long total = each * qty;
                // In swap mode the cost is ore counted against haveOre instead of gold, and the
                // line also shows swapN ore per box.
                if (swap)
                {
                    string ore = Items.NameOf(d.swapId);
                    buyLine.text = "내는 것   " + ore + " " + total.ToString("N0") + "개   (상자 하나에 " + d.swapN + "개)";
                    left.text = total <= haveOre ? "바꾸고 나면 " + ore + " " + (haveOre - total).ToString("N0") + "개 남습니다"
                                                 : ore + "이 " + (total - haveOre).ToString("N0") + "개 모자랍니다 (광석 거래에서 살 수 있습니다)";
                    left.style.color = total <= haveOre ? new Color(0.11f, 0.6f, 0.29f) : new Color(0.84f, 0.22f, 0.23f);
                    // The buy button is enabled only while qty ≤ maxBuy.
                    buyBtn.SetEnabled(qty <= maxBuy);
                    return;
                }
                buyLine.text = "구매가   " + total.ToString("N0") + " 골드   (개당 " + each.ToString("N0") + ")";
                left.text = total <= ui._s.gold ? "사고 나면 " + (ui._s.gold - total).ToString("N0") + " 골드 남습니다"
                                                : "골드가 " + (total - ui._s.gold).ToString("N0") + " 모자랍니다";
                left.style.color = total <= ui._s.gold ? new Color(0.11f, 0.6f, 0.29f) : new Color(0.84f, 0.22f, 0.23f);
                buyBtn.SetEnabled(qty <= maxBuy);
            }

            internal void Less()
            {
                qty--;
                Refresh();
            }

            internal void More()
            {
                qty++;
                Refresh();
            }

            internal void Most()
            {
                // When maxBuy is 0 the quantity still becomes 1, and Refresh then leaves the
                // button disabled.
                qty = Mathf.Max(1, maxBuy);
                Refresh();
            }

            internal void OnField(ChangeEvent<string> e)
            {
                // Non-numeric input is ignored. A number goes through Refresh's clamp, so typing
                // 5000 becomes 1000 and the field is rewritten.
                if (int.TryParse(e.newValue, out int v))
                {
                    qty = v;
                    Refresh();
                }
            }

            internal void Buy()
            {
                // qty is copied into a local so the request carries the value from the moment of
                // the click.
                int n = qty;
                ui.Act(() => ui._chat.Buy(id, n), ui.OpenMarket);
            }
        }

        // ── 거래소 등록 ──
        private sealed class PostDialogScope
        {
            public ChatWindowUI ui;
            public int qty;
            public TextField qf;
            public int canPost;
            public long price;
            public float fee;
            public Label recv;
            public int at;

            internal void Less()
            {
                // Less and More keep qty within 1..canPost and write it back to the field without
                // raising a change event.
                qty = Mathf.Max(1, qty - 1);
                qf.SetValueWithoutNotify(qty.ToString());
            }

            internal void More()
            {
                qty = Mathf.Min(canPost, qty + 1);
                qf.SetValueWithoutNotify(qty.ToString());
            }

            internal void All()
            {
                qty = canPost;
                qf.SetValueWithoutNotify(qty.ToString());
            }

            internal void OnQty(ChangeEvent<string> e)
            {
                // Typed values are clamped to 1..canPost; the field itself is not rewritten here.
                if (int.TryParse(e.newValue, out int v))
                    qty = Mathf.Clamp(v, 1, canPost);
            }

            internal void ShowRecv()
            {
                // Example: price 10,000 with fee 0.05 gives floor(9,500) = 9,500 gold, shown with
                // a 5% fee.
                long got = (long)Mathf.Floor(price * (1f - fee));
                recv.text = "팔리면 받는 금액   " + got.ToString("N0") + " 골드   (수수료 " + (fee * 100f).ToString("0") + "%)";
            }

            internal void OnPrice(ChangeEvent<string> e)
            {
                // Commas are stripped first, so "1,234,567" parses. The value is capped at 1e9 and
                // floored at 1, and unparsable input leaves price unchanged.
                if (long.TryParse(e.newValue.Replace(",", ""), out long v))
                {
                    price = Mathf.Max(1, (int)Mathf.Min(v, 1e9f));
                    ShowRecv();
                }
            }

            internal void Post()
            {
                // Copies of qty and price go into the request, so later edits in the dialog do not
                // change it.
                int q = qty;
                long pr = price;
                ui.Act(() => ui._chat.MkPost(at, q, pr), ui.OpenExchange);
            }
        }

        // ── 팝업 가운데 놓기 ──
        private sealed class PopCenter
        {
            public ChatWindowUI ui;
            public VisualElement pop;

            internal void OnGeometry(GeometryChangedEvent _)
            {
                // Runs only on the first geometry change, because the popup's size is known only
                // after layout.
                pop.UnregisterCallback<GeometryChangedEvent>(OnGeometry);
                Rect r = ui._root.worldBound;
                // Centres the popup horizontally in the root, keeps its top at least 8 px down and
                // limits its height to the root minus 16 px. Example: a root 400 px tall and a
                // popup 500 px tall give top 8 and max height 384.
                pop.style.left = (r.width - pop.layout.width) / 2;
                pop.style.top = Mathf.Max(8, (r.height - pop.layout.height) / 2);
                pop.style.maxHeight = r.height - 16f;

                // Visibility is set only after positioning, so the popup appears already in place.
                pop.style.visibility = Visibility.Visible;
            }
        }

        // ── 시세 ──
        private sealed class PriceBoard
        {
            public ChatWindowUI ui;
            public MarketView mv;
            public Label clock;

            internal void UpdateClock()
            {
                // Counts down to mv.next in Unix milliseconds, floored at zero. Example: 125,400
                // ms becomes 125 s and shows "2:05".
                long ms = mv.next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (ms < 0L) ms = 0L;
                int s = (int)(ms / 1000L);
                clock.text = "다음 변동까지 " + (s / 60) + ":" + (s % 60).ToString("00") + "  ·  5분마다  ·  줄을 누르면 그래프";
            }
        }

        private sealed class PriceRow
        {
            public PriceBoard board;
            public string id;

            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                var ui = board.ui;
                // Clicking the ore already in the chart closes the chart, and clicking another ore
                // switches the chart to it; OpenPrices then redraws the board in the new state.
                if (ui._mkChart && ui._chartOre == id)
                    ui._mkChart = false;
                else
                {
                    ui._mkChart = true;
                    ui._chartOre = id;
                }
                ui.OpenPrices();
            }
        }

        // ── 광석 거래 ──
        private sealed class OreBoard
        {
            public ChatWindowUI ui;
            public MarketView mv;
            public Label clock;

            internal void UpdateClock()
            {
                long ms = mv.next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (ms < 0L) ms = 0L;
                int s = (int)(ms / 1000L);
                clock.text = "다음 변동 " + (s / 60) + ":" + (s % 60).ToString("00") + " · 5분마다";
            }

            internal void Bulk()
            {
                ui.OreBulkDialog();
            }
        }

        private sealed class OreRow
        {
            public OreBoard board;
            public string id;
            public bool sellFirst;
            // The ore-fuse list (OreFuseRows) reads a row as the held count, the whole lots it
            // makes and its rarity.
            public int have;
            public int lots;
            public Rarity rarity;

            internal void Buy()
            {
                board.ui.OreDialog(id, false, null);
            }

            internal void Sell()
            {
                board.ui.OreDialog(id, true, null);
            }

            internal void OnClick(ClickEvent e)
            {
                // Clicks on the row's Buy or Sell buttons are left to those buttons; a click
                // anywhere else opens the dialog on the side given by sellFirst.
                if (e.target is Button) return;
                e.StopPropagation();
                board.ui.OreDialog(id, sellFirst, null);
            }
        }

        // ── 광석 한꺼번에 팔기 ──
        private sealed class OreBulk
        {
            public ChatWindowUI ui;
            public Dictionary<string, bool> picks;
            public Dictionary<string, int> counts;
            public Dictionary<string, long> gets;
            public Label sum;

            internal void UpdateSum()
            {
                int count = 0;
                long total = 0L;
                // Adds the count and gold for each picked id; counts and gets need an entry for
                // every key in picks, or the lookup throws.
                foreach (var p in picks)
                {
                    if (p.Value)
                    {
                        count += counts[p.Key];
                        total += gets[p.Key];
                    }
                }
                sum.text = count > 0 ? "합계  " + count.ToString("N0") + "개 · " + total.ToString("N0") + " 골드" : "고른 광석이 없습니다";
            }

            internal void Sell()
            {
                var ids = new List<string>();
                foreach (var p in picks)
                    if (p.Value) ids.Add(p.Key);
                // With nothing picked it only posts a message and leaves the popup open.
                if (ids.Count == 0) { ui.Sys("고른 광석이 없습니다."); return; }
                ui.ClosePop();
                // Sends the picked ids through Act, passing OpenOres as Act's second argument.
                ui.Act(() => ui._chat.SellOres(ids.ToArray()), ui.OpenOres);
            }
        }

        private sealed class OreBulkRow
        {
            public OreBulk bulk;
            public string id;
            public VisualElement row;
            public VisualElement sw;

            internal void Toggle()
            {
                // Flips the pick, greys the row through ore-bulk-off while it is unpicked, and
                // recomputes the total.
                bulk.picks[id] = !bulk.picks[id];
                row.EnableInClassList("ore-bulk-off", !bulk.picks[id]);
                bulk.UpdateSum();
            }

            internal void OnClick(ClickEvent e)
            {
                // Clicks on the switch or inside it are left to the switch's own handler.
                if (e.target is VisualElement t && (t == sw || sw.Contains(t))) return;
                e.StopPropagation();
                // A click elsewhere on the row is re-sent to the switch as a pooled ClickEvent, so
                // the switch reacts as if it were tapped; the using block returns the event to the
                // pool.
                using (var click = ClickEvent.GetPooled())
                {
                    click.target = sw;
                    sw.SendEvent(click);
                }
            }
        }
    }
}
