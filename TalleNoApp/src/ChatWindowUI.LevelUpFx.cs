/*
 * Runs the chat window's animated overlays: a gold chest opening, a level-up celebration, and the
 * state for a zone effect. Each run's Tick measures real time from its own t0, places UI Toolkit
 * elements through inline styles, moves particle lists, and calls MarkDirtyRepaint on cv so its
 * painter output is redrawn. The gold chest run moves through string phases (shake, burst, count,
 * ladder, offer, flip, take, done). It waits on results stored on the owner (_gcOpen, _gcDouble,
 * _gcTake) and sends requests through owner._chat. Both runs tear themselves down once their
 * element leaves the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>골드 상자 연출 — 흔들기 → 터짐 → 기본 금액 → 배수 사다리 → 더블/받기.</summary>
        private sealed partial class GoldChestRun
        {
            /// <summary>
            /// Advances the chest one frame. Shared layout runs first, then exactly one phase
            /// branch, chosen by the phase string and timed by PhaseT() against per-phase
            /// thresholds.
            /// </summary>
            internal void Tick()
            {
                // 창이 닫히면 연출을 멈추고, 받기 전이었으면 그대로 받는다.
                if (over.panel == null)
                {
                    // Pausing the job and clearing owner._gacha stops further ticks and drops the
                    // owner's reference to this run. Shake and burst are not in the take list,
                    // since the open result has not been applied yet in those phases.
                    job.Pause();
                    owner._gacha = null;
                    if (phase == "offer" || phase == "flip" || phase == "ladder" || phase == "count")
                        owner._chat.GoldChest("take");
                    return;
                }

                // Realtime clock, so Time.timeScale does not slow the effect.
                now = Time.realtimeSinceStartup - t0;
                Rect box = over.layout;
                W = box.width;
                H = box.height;
                // Before the first layout pass the width is zero, so the frame is skipped rather
                // than placing everything at the origin.
                if (W <= 0f) return;

                cx = W / 2f;
                cy = H / 2f - 70f;
                // Half of the chest's drawn size, so the chest is centred on (cx, cy): 56 with
                // sprite frames, 36 without.
                float half = hasFrames ? 56f : 36f;
                chest.style.left = cx - half;
                chest.style.top = cy - half;
                amt.style.top = cy + 60f;
                row.style.top = cy + 112f;
                cap.style.top = cy + 176f;
                cap2.style.top = cy + 198f;
                btns.style.top = cy + 224f;

                // Coins step by a fixed 1/60 s per tick, not by measured frame time.
                const float dt = 1f / 60f;
                for (int i = coins.Count - 1; i >= 0; i--)
                {
                    var coin = coins[i];
                    // In done, velocity is reset each tick to 4× the offset to a point near the
                    // top right. Each step covers 4/60 ≈ 6.7% of the remaining gap, so a coin 300
                    // px away moves 20 px and slows as it nears.
                    if (phase == "done")
                    {
                        coin.Item3 = (cx + 130f - coin.Item1) * 4f;
                        coin.Item4 = (-H / 2f + 40f - coin.Item2) * 4f;
                    }
                    else
                    {
                        // Gravity of 720 px/s² adds 12 px/s of downward speed per tick.
                        coin.Item4 += 720f * dt;
                    }
                    coin.Item1 += coin.Item3 * dt;
                    coin.Item2 += coin.Item4 * dt;
                    coin.Item6 += 0.3f;
                    coins[i] = coin;
                    // Coins below the overlay's bottom edge are dropped. The loop runs backward so
                    // RemoveAt does not skip the next coin.
                    if (coin.Item2 > H / 2f + 20f) coins.RemoveAt(i);
                }

                if (phase != "shake" && phase != "burst") Frame(5);

                if (phase == "shake")
                {
                    // Shake grows with k. At k = 0.5 the sideways amplitude is 2 + 5 = 7 px and
                    // the tilt is 2 + 3 = 5°.
                    float k = PhaseT();
                    chest.style.translate = new Translate(Mathf.Sin(k * 60f) * (2f + k * 10f), 0f);
                    chest.style.rotate = new Rotate(Mathf.Sin(k * 50f) * (2f + k * 6f));
                    Frame(k < 0.45f ? 0 : 1);
                    // The open request goes out once, at k > 0.3, so the reply can arrive while
                    // the chest is still shaking. The sent flag stops repeats.
                    if (!sent && k > 0.3f)
                    {
                        sent = true;
                        send?.Invoke();
                    }
                    // Past 0.6 the transform is reset before the burst, so the chest opens
                    // upright, with 70 coins at speed 520.
                    if (k > 0.6f)
                    {
                        chest.style.translate = new Translate(0f, 0f);
                        chest.style.rotate = new Rotate(0f);
                        Spill(70, 520f);
                        SetPhase("burst");
                    }
                }
                else if (phase == "burst")
                {
                    float k = PhaseT();
                    // Scale rises to 1.12 at k = 0.125 and is back to 1 at k = 0.25. Min keeps the
                    // sine argument at π afterwards, so it stays at 1.
                    float pop = 1f + 0.12f * Mathf.Sin(Mathf.Min(1f, k / 0.25f) * Mathf.PI);
                    chest.style.scale = new Scale(new Vector2(pop, pop));
                    Frame(k < 0.08f ? 2 : k < 0.18f ? 3 : 4);
                    // For k < 0.5, about half of all ticks add three more coins.
                    if (k < 0.5f && rnd.NextDouble() < 0.5) Spill(3, 300f);
                    cap.text = "골드 상자";
                    cap2.text = owner._gcOpen == null ? "…" : "";
                    // Burst lasts at least 0.35 and until _gcOpen arrives, so a slow reply just
                    // lengthens it. The ellipsis caption shows while waiting.
                    if (k > 0.35f && owner._gcOpen != null)
                    {
                        // Clamping keeps any mulIdx inside muls, so later muls[target] and
                        // cells[target] stay in range.
                        target = Mathf.Clamp(owner._gcOpen.mulIdx, 0, muls.Length - 1);
                        SetPhase("count");
                    }
                }
                else if (phase == "count")
                {
                    // The count-up takes 1.2 s. Until k reaches 1 the value is jittered up by at
                    // most 0.4%, so digits flicker. At k = 1 it is exactly base rounded.
                    float k = Mathf.Min(1f, PhaseT() / 1.2f);
                    shown = (long)Mathf.Round(owner._gcOpen.@base * EaseOut3(k) * (1f + (k < 1f ? (float)rnd.NextDouble() * 0.004f : 0f)));
                    amt.text = Thousands(shown) + "<size=14><color=#FFFFFF> 골드</color></size>";
                    cap.text = "기본 " + owner._gcOpen.minutes + "분치";
                    cap2.text = "";
                    // The ladder starts after 0.2 s of holding the final base amount.
                    if (PhaseT() > 1.4f)
                    {
                        // 두 바퀴 돈 뒤 목표 칸에서 멈춘다.
                        seq.Clear();
                        for (int lap = 0; lap < 2; lap++)
                            for (int i = 0; i < muls.Length; i++) seq.Add(i);
                        for (int i = 0; i <= target; i++) seq.Add(i);
                        SetPhase("ladder");
                        cap.text = "배수는?";
                    }
                }
                else if (phase == "ladder")
                {
                    float k = PhaseT();
                    float elapsed = 0f;
                    int step = -1;
                    // Step i lasts 0.08 + 0.22·(i/n)^2.2 s, so early steps take about 0.08 s and
                    // the last ones near 0.3 s, slowing into the stop. The first step whose
                    // running end exceeds k is the current one.
                    for (int i = 0; i < seq.Count; i++)
                    {
                        elapsed += 0.08f + 0.22f * Mathf.Pow((float)i / seq.Count, 2.2f);
                        if (k < elapsed)
                        {
                            step = i;
                            break;
                        }
                    }

                    // Once k passes the total, the lit highlight is cleared, gc-hit marks only the
                    // target, and Offer() is called.
                    if (step < 0)
                    {
                        for (int i = 0; i < cells.Length; i++)
                        {
                            cells[i].RemoveFromClassList("gc-lit");
                            cells[i].EnableInClassList("gc-hit", i == target);
                        }
                        // The final figure comes from the server amount, not from base ×
                        // multiplier as in the preview.
                        amount = owner._gcOpen.amount;
                        amt.text = Thousands(amount) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        float mul = muls[target];
                        // The last multiplier counts as the jackpot. Any multiplier of 10 or more
                        // gets the big caption, gold colour and 90 coins instead of 30.
                        bool jackpot = target == muls.Length - 1;
                        cap.text = jackpot ? "잭팟!!! ×" + mul.ToString("0.#")
                            : mul >= 10f ? "대박! ×" + mul.ToString("0.#")
                            : "×" + mul.ToString("0.#");
                        cap.style.color = mul >= 10f ? gold : Color.white;
                        // The extra line appears only when the stop is one cell short of the
                        // jackpot, and it names the jackpot multiplier.
                        cap2.text = target == muls.Length - 2 ? "×" + muls[muls.Length - 1].ToString("0") + " 이 바로 옆이었는데…" : "";
                        Spill(mul >= 10f ? 90 : 30, 600f);
                        Offer();
                    }
                    else
                    {
                        int cell = seq[step];
                        // lit remembers the highlighted cell, so classes and the preview text
                        // change only when the sequence reaches a new cell.
                        if (cell != lit)
                        {
                            lit = cell;
                            for (int i = 0; i < cells.Length; i++)
                                cells[i].EnableInClassList("gc-lit", i == cell);
                            amt.text = Thousands((long)Mathf.Round(owner._gcOpen.@base * muls[cell])) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        }
                    }
                }
                else if (phase == "offer")
                {
                    // Only an empty caption or one already about doubles is rewritten, so the
                    // near-miss line set by the ladder stays visible. The count shown is doubleMax
                    // − doubles.
                    if (string.IsNullOrEmpty(cap2.text) || cap2.text.StartsWith("더블"))
                    {
                        cap2.text = doubles < doubleMax
                            ? "더블 " + (doubleMax - doubles) + "번 남음 · 고를 때까지 기다립니다"
                            : "더블은 " + doubleMax + "번까지 · [받기]";
                    }
                }
                else if (phase == "flip")
                {
                    // The flip shows for at least 1.4 s and until _gcDouble exists. doubles counts
                    // each applied result toward doubleMax.
                    if (PhaseT() >= 1.4f && owner._gcDouble != null)
                    {
                        flipWin = owner._gcDouble.win;
                        amount = owner._gcDouble.amount;
                        doubles++;
                        amt.text = Thousands(amount) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        cap.text = flipWin ? "더블 성공! ×2" : "으악… 절반";
                        cap.style.color = flipWin ? gold : new Color(1f, 0.54f, 0.54f);
                        cap2.text = "";
                        if (flipWin) Spill(60, 600f);
                        Offer();
                    }
                    else if (PhaseT() >= 6f)
                    {
                        SetPhase("take");
                        owner._chat.GoldChest("take");
                    }
                }
                else if (phase == "take")
                {
                    // The take phase waits for _gcTake. If there is no reply after 6 s, the window
                    // closes without showing a total.
                    if (owner._gcTake != null)
                    {
                        amount = owner._gcTake.amount;
                        amt.text = Thousands(amount) + "<size=14><color=#FFFFFF> 골드</color></size>";
                        SetPhase("done");
                        cap2.text = "골드 +" + Thousands(amount);
                    }
                    else if (PhaseT() > 6f)
                    {
                        Close();
                    }
                }
                else if (phase == "done" && PhaseT() > 1f)
                {
                    Close();
                }

                cv.MarkDirtyRepaint();
            }
        }

        /// <summary>레벨업 연출 — 바 채움, 불꽃, 띠 배너, 보상이 가방으로 날아감.</summary>
        private sealed partial class LevelUpRun
        {
            /// <summary>
            /// Uniform value in [0, 1); RandSigned shifts it to [−0.5, 0.5).
            /// </summary>
            internal float Rand() => (float)rnd.NextDouble();

            internal float RandSigned() => Rand() - 0.5f;

            /// <summary>
            /// Linear 0 before start and 1 after start + duration. For example, start 0.55 and
            /// duration 0.35 at t = 0.725 give 0.5. A zero duration divides by zero.
            /// </summary>
            internal float Progress(float start, float duration) => Mathf.Clamp01((t - start) / duration);

            /// <summary>
            /// Paints layers in order, each later one over the earlier: head glow, sweep, full-bar
            /// flash, sparks, band stars, reward trail, confetti. Every layer is gated by the
            /// shared time t that Tick advances.
            /// </summary>
            internal void Draw(Painter2D p, float w, float h)
            {
                // Uses the same formula as the bar width in Tick, so the glow sits on the bar's
                // moving edge. After 0.55 it is at the track start.
                float headX = trackRect.x + trackRect.width * (t < 0.55f ? Mathf.Lerp(oldK, 1f, FIO(Progress(0f, 0.55f))) : 0f);

                if (t < 0.55f + 0.1f)
                {
                    float glow = Progress(0.1f, 0.55f - 0.1f);
                    // Four circles of radius 20, 15, 10 and 5 px, each at alpha 0.12·glow, overlap
                    // so the centre is brightest. Glow ramps up between 0.1 and 0.55.
                    for (int ring = 4; ring >= 1; ring--)
                    {
                        p.fillColor = new Color(blue.r, blue.g, blue.b, 0.12f * glow);
                        p.BeginPath();
                        p.Arc(new Vector2(headX, trackRect.center.y), 5f * ring, 0f, 360f);
                        p.Fill();
                    }
                }

                if (t < 0.55f)
                {
                    // The highlight repeats 2.2 times a second from track start to the head. Six
                    // 5-px strips with alpha rising from about 0.027 to 0.16 form a 30-px trail
                    // ending at sweepX.
                    float sweep = t * 2.2f % 1f;
                    float sweepX = trackRect.x + (headX - trackRect.x) * sweep;
                    for (int i = 0; i < 6; i++)
                    {
                        p.fillColor = new Color(1f, 1f, 1f, 0.16f * (i + 1) / 6f);
                        FxRect(p, sweepX - 30f + i * 5f, trackRect.y - 1f, 5f, trackRect.height + 2f);
                    }
                }

                if (t >= 0.55f && t < 0.9f)
                {
                    // From 0.55 to 0.9 a flash grows from 4 to 14 px tall around the track centre
                    // while fading out.
                    float k = Progress(0.55f, 0.35f);
                    p.fillColor = new Color(0.75f, 0.85f, 1f, 0.9f * (1f - k));
                    FxRect(p, trackRect.x, trackRect.center.y - 2f - 5f * k, trackRect.width, 4f + 10f * k);
                }

                foreach (FxQ q in parts)
                {
                    // life runs from 1 down to 0. The core shrinks to half size as it fades, and a
                    // faint halo 2.3× wider adds glow.
                    float life = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, life);
                    p.BeginPath();
                    p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + 0.5f * life), 0f, 360f);
                    p.Fill();
                    p.fillColor = WithA(q.c, life * 0.15f);
                    p.BeginPath();
                    p.Arc(new Vector2(q.x, q.y), q.sz * 2.3f, 0f, 360f);
                    p.Fill();
                }

                if (band != null && band.style.display != DisplayStyle.None)
                {
                    Rect bandRect = owner.RootRect(band);
                    float alpha = band.resolvedStyle.opacity;
                    for (int i = 0; i < 6; i++)
                    {
                        // Six stars, 55 px apart, alternate between the band's top and bottom
                        // edges. Each has a cycle of 1.2 of which 0.2 is dark, and none draw
                        // before t = 0.85. Alpha follows the band's opacity.
                        float k = (t * 0.9f + i * 0.23f) % 1.2f;
                        if (k > 1f || t < 0.85f) continue;
                        FxStar(p, bandRect.x + 20f + i * 55f, bandRect.y - 4f + i % 2 * (bandRect.height + 8f),
                            4f * Mathf.Sin(k * Mathf.PI), k * 3f,
                            new Color(1f, 0.94f, 0.78f, Mathf.Sin(k * Mathf.PI) * alpha));
                    }
                }

                if (rew != null && t > 2.05f && t < 2.55f)
                {
                    // Seven ghosts sampled 0.03 s apart behind the reward, older ones fainter,
                    // only during the 2.05–2.55 flight.
                    for (int i = 1; i <= 7; i++)
                    {
                        Vector2 trail = RewardPos(t - i * 0.03f);
                        for (int ring = 3; ring >= 1; ring--)
                        {
                            p.fillColor = WithA(gold, 0.12f * (1f - i / 8f));
                            p.BeginPath();
                            p.Arc(trail, 6f * ring, 0f, 360f);
                            p.Fill();
                        }
                    }
                }

                foreach (FxConf c in confs)
                {
                    // Confetti is skipped until its start time and once it is below h + 20.
                    if (t < c.at || c.y > h + 20f) continue;
                    float cos = Mathf.Cos(c.r);
                    float sin = Mathf.Sin(c.r);
                    var center = new Vector2(c.x, c.y);
                    p.fillColor = c.c;
                    p.BeginPath();
                    // Corners of a 6×10 rectangle rotated by c.r around the piece's centre.
                    p.MoveTo(center + new Vector2(-3f * cos + 5f * sin, -3f * sin - 5f * cos));
                    p.LineTo(center + new Vector2(3f * cos + 5f * sin, 3f * sin - 5f * cos));
                    p.LineTo(center + new Vector2(3f * cos - 5f * sin, 3f * sin + 5f * cos));
                    p.LineTo(center + new Vector2(-3f * cos - 5f * sin, -3f * sin + 5f * cos));
                    p.ClosePath();
                    p.Fill();
                }
            }

            /// <summary>보상 아이콘이 가방으로 포물선을 그리며 날아가는 위치.</summary>
            internal Vector2 RewardPos(float at)
            {
                // k spans 2.05–2.55 and is clamped, so earlier times give rewFrom and later ones
                // bagC. The sine subtracts up to 120 px at k = 0.5, so the path arcs upward.
                float k = Mathf.Clamp01((at - 2.05f) / 0.5f);
                float eased = FIO(k);
                return new Vector2(
                    Mathf.Lerp(rewFrom.x, bagC.x, eased),
                    Mathf.Lerp(rewFrom.y, bagC.y, eased) - Mathf.Sin(k * Mathf.PI) * 120f);
            }

            internal void Finish()
            {
                // Stops ticking, removes the overlay, returns every animated style on the owner's
                // label, bar and bag button to default or unit scale, and clears both hold times,
                // so GrowthRefresh then shows the real state.
                job?.Pause();
                root.RemoveFromHierarchy();
                owner._noticeXp.style.scale = new Scale(Vector2.one);
                owner._noticeXp.style.color = StyleKeyword.Null;
                bar.style.backgroundColor = StyleKeyword.Null;
                if (bagBtn != null) bagBtn.style.scale = new Scale(Vector2.one);
                owner._lvHoldLabelUntil = owner._lvHoldBarUntil = 0f;
                owner.GrowthRefresh();
            }

            internal void Tick()
            {
                // Detached root means the window was closed, so the effect ends at once.
                if (root.panel == null)
                {
                    Finish();
                    return;
                }

                float clock = Time.realtimeSinceStartup;
                // dt is capped at 0.05 s, so a 0.2 s hitch moves particles by only 0.05 s.
                float dt = Mathf.Min(0.05f, clock - last);
                last = clock;
                // Keeping the previous t lets each one-shot event fire on the single tick where t
                // first crosses its threshold.
                float prev = t;
                t = clock - t0;

                // 바가 꽉 찬 순간: 불꽃 + (큰 레벨업이면) 색종이
                if (prev < 0.55f && t >= 0.55f)
                {
                    // 26 sparks spread along the track with an upward bias of 0.3·speed. Colours
                    // cycle white, blue, gold.
                    for (int i = 0; i < 26; i++)
                    {
                        float sparkX = trackRect.x + Rand() * trackRect.width;
                        float angle = Rand() * 6.283f;
                        float speed = 40f + Rand() * 120f;
                        parts.Add(new FxQ
                        {
                            x = sparkX,
                            y = trackRect.center.y,
                            vx = Mathf.Cos(angle) * speed,
                            vy = Mathf.Sin(angle) * speed - speed * 0.3f,
                            g = 260f,
                            life = 0.5f + Rand() * 0.4f,
                            sz = 1.3f + Rand() * 1.6f,
                            c = i % 3 == 0 ? Color.white : i % 3 == 1 ? new Color(0.6f, 0.75f, 1f) : new Color(1f, 0.86f, 0.47f),
                        });
                    }

                    // Large level-ups also drop 60 confetti pieces from above the top, across the
                    // root's width. Starts are staggered within 0.3 s and colours cycle through
                    // the palette.
                    if (big)
                    {
                        Color32[] palette =
                        {
                            new Color32(255, 201, 60, 255),
                            new Color32(224, 57, 57, 255),
                            new Color32(79, 179, 232, 255),
                            new Color32(47, 168, 79, 255),
                            new Color32(155, 107, 224, 255),
                            new Color32(232, 54, 125, 255),
                        };
                        float width = owner._root.layout.width;
                        for (int i = 0; i < 60; i++)
                        {
                            confs.Add(new FxConf
                            {
                                x = Rand() * width,
                                y = -20f - Rand() * 80f,
                                vx = RandSigned() * 60f,
                                vy = 120f + Rand() * 160f,
                                r = Rand() * 6f,
                                w = RandSigned() * 12f,
                                c = palette[i % 6],
                                at = t + Rand() * 0.3f,
                            });
                        }
                    }

                    // The label hold is cleared and GrowthRefresh runs before the bar hold is set
                    // 0.45 s ahead.
                    owner._lvHoldLabelUntil = 0f;
                    owner.GrowthRefresh();
                    owner._lvHoldBarUntil = clock + 0.45f;
                }

                // 보상이 가방에 닿은 순간
                if (rew != null && prev < 2.55f && t >= 2.55f)
                {
                    // 16 sparks burst from the bag centre when the reward lands, alternating white
                    // and gold.
                    for (int i = 0; i < 16; i++)
                    {
                        float angle = Rand() * 6.283f;
                        float speed = 40f + Rand() * 110f;
                        parts.Add(new FxQ
                        {
                            x = bagC.x,
                            y = bagC.y - 6f,
                            vx = Mathf.Cos(angle) * speed,
                            vy = Mathf.Sin(angle) * speed - 40f,
                            g = 200f,
                            life = 0.5f,
                            sz = 1.4f + Rand() * 1.4f,
                            c = i % 2 == 0 ? Color.white : gold,
                        });
                    }
                }

                // Velocity gets gravity g, then position moves. vx keeps 0.3^dt, so 30% remains
                // after a second. The loop runs backward so removal is safe.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    q.vx *= Mathf.Pow(0.3f, dt);
                    parts[i] = q;
                    if (q.age >= q.life) parts.RemoveAt(i);
                }

                for (int i = 0; i < confs.Count; i++)
                {
                    FxConf c = confs[i];
                    // Confetti stays still until its start time.
                    if (t >= c.at)
                    {
                        c.x += c.vx * dt;
                        c.y += c.vy * dt;
                        c.r += c.w * dt;
                        confs[i] = c;
                    }
                }

                if (t < 0.55f)
                {
                    // Fill goes from oldK to full over 0.55 s while whitening by up to 45%. The
                    // label shows the old level with that percent, e.g. fill 0.7 gives 70%.
                    float fill = Mathf.Lerp(oldK, 1f, FIO(Progress(0f, 0.55f)));
                    bar.style.width = Length.Percent(fill * 100f);
                    bar.style.backgroundColor = Color.Lerp(blue, Color.white, 0.45f * Progress(0.1f, 0.55f - 0.1f));
                    owner._noticeXp.text = "<b>Lv." + from + "</b> · " + (fill * 100f).ToString("0") + "%";
                }
                else if (t < 1f)
                {
                    // After the full bar, it restarts at zero and eases out to newK by t = 1,
                    // while its colour returns from white to blue.
                    float fill = FOut(Progress(0.55f, 0.45f));
                    bar.style.width = Length.Percent(newK * fill * 100f);
                    bar.style.backgroundColor = Color.Lerp(Color.white, blue, Progress(0.55f, 0.5f));
                }
                else
                {
                    bar.style.backgroundColor = StyleKeyword.Null;
                }

                if (t >= 0.55f)
                {
                    // The label swells to 1.3× at t = 0.775. Its colour fades from gold back to
                    // labCol between 1.4 and 2.6.
                    float pop = Progress(0.55f, 0.45f);
                    float glow = 1f - Progress(1.4f, 1.2f);
                    owner._noticeXp.style.scale = new Scale(Vector2.one * (1f + 0.3f * Mathf.Sin(pop * Mathf.PI)));
                    owner._noticeXp.style.color = Color.Lerp(labCol, gold, glow);
                }

                if (band != null)
                {
                    // The band slides from −52 to 10 between 0.6 and 0.98 and fades in over 0.12
                    // s. From END − 0.45 it rises 30 px and fades on a cubic curve.
                    float slide = EaseBack(Progress(0.6f, 0.38f));
                    float leave = Mathf.Pow(Progress(END - 0.45f, 0.4f), 3f);
                    float alpha = Progress(0.6f, 0.12f) * (1f - leave);
                    band.style.top = Mathf.Lerp(-52f, 10f, slide) - 30f * leave;
                    band.style.opacity = alpha;
                    // band.userData holds the shine strip, which travels from −120 to 316 between
                    // 0.85 and 1.55 and is visible only while moving.
                    if (band.userData is VisualElement shine)
                    {
                        float k = Progress(0.85f, 0.7f);
                        shine.style.left = -120f + 436f * FIO(k);
                        shine.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, k > 0f && k < 1f ? 0.35f : 0f);
                    }
                    // Chips pop in 0.12 s apart from 0.9. Max clamps any negative scale to 0.
                    for (int i = 0; i < chips.Count; i++)
                        chips[i].style.scale = new Scale(Vector2.one * Mathf.Max(0f, EaseBack(Progress(0.9f + i * 0.12f, 0.3f))));
                }

                if (rew != null)
                {
                    // The reward grows in between 1.05 and 1.4, then flies between 2.05 and 2.55,
                    // shrinking to 35%. It is hidden once landed, and its caption fades out
                    // between 2.0 and 2.15.
                    float appear = Progress(1.05f, 0.35f);
                    float fly = Progress(2.05f, 0.5f);
                    Vector2 pos = fly > 0f ? RewardPos(t) : rewFrom;
                    float size = Mathf.Max(0f, EaseBack(appear)) * Mathf.Lerp(1f, 0.35f, FIO(fly));
                    rew.style.display = fly < 1f ? DisplayStyle.Flex : DisplayStyle.None;
                    rew.style.left = pos.x - 29f;
                    rew.style.top = pos.y - 29f;
                    rew.style.scale = new Scale(Vector2.one * size);
                    rew.style.rotate = new Rotate(Mathf.Sin(t * 3f) * 3f * (1f - fly));
                    rewCap.style.left = rewFrom.x - 110f;
                    rewCap.style.top = rewFrom.y + 36f;
                    rewCap.style.opacity = appear * (1f - Progress(2f, 0.15f));
                    if (bagBtn != null)
                    {
                        float k = Progress(2.55f, 0.45f);
                        // The bag bumps for 0.45 s after landing. At k = 0.5 the scale is 1 + 0.28
                        // × 1 × 0.75 = 1.21.
                        float bump = k > 0f && k < 1f ? 1f + 0.28f * Mathf.Sin(k * Mathf.PI) * (1f - k * 0.5f) : 1f;
                        bagBtn.style.scale = new Scale(new Vector2(bump, bump));
                    }
                }

                cv.MarkDirtyRepaint();
                // END is the total length; reaching it tears the effect down via Finish.
                if (t >= END) Finish();
            }
        }

        private sealed partial class ZoneFxRun
        {
            /// <summary>
            /// Parent to which MakeLine adds its lines.
            /// </summary>
            public VisualElement root;
            /// <summary>
            /// Current time read by Progress.
            /// </summary>
            public float t;
            public float t0;
            public IVisualElementScheduledItem job;
            public VisualElement dark;
            public VisualElement band;
            public VisualElement l1;
            public VisualElement l2;
            public VisualElement art;
            public float artW;
            public Rect logRect;
            public VisualElement sweep;
            public Label sub;
            public List<Label> chars;
            public VisualElement underline;
            public Label desc;
            public bool popped;
            public ChatWindowUI owner;

            /// <summary>금색 가로줄 한 개.</summary>
            internal VisualElement MakeLine(float y)
            {
                var line = new VisualElement();
                GIgnore(line);
                line.style.left = 0f;
                line.style.right = 0f;
                line.style.top = y;
                line.style.height = 1f;
                line.style.backgroundColor = new Color(1f, 0.82f, 0.43f, 1f);
                root.Add(line);
                return line;
            }

            /// <summary>
            /// Same clamped linear ramp as in LevelUpRun, read against this run's t.
            /// </summary>
            internal float Progress(float start, float duration) => Mathf.Clamp01((t - start) / duration);
        }
    }
}
