/*
 * Drives three timed UI Toolkit animations in the chat window: the dispatch-return scene, a reward
 * reel that spins and lands on a cell, and a drag-scrolled row of tiles. DispatchReturnRun keeps
 * its own clock t, advanced from real time in Step, and derives its effects, positions and caption
 * from that clock on each tick, while DrawFx paints the particles, dust puffs, rocks and stars
 * into the Painter2D it is handed. ReelRun spins at constant speed, switches to an ease-out once
 * within decelDist of end, checks which cell sits under the mark, and on arrival hands the result
 * to the owner and registers a ReelCloser to dismiss it. ReelScroller clamps an offset, stores it
 * per key in the owner's _dgScroll, keeps edge fades and a thumb in step with it, and turns
 * pointer drags into offsets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ===== 파견 복귀 연출: DispatchReturnFx가 만든 장면과 그 상태 =====
        private sealed class DispatchReturnRun
        {
            /// <summary>
            /// The window that opened the scene; Close clears its _gacha slot when that slot still
            /// points at this overlay, and DispatchAgain reopens dispatch through it.
            /// </summary>
            public ChatWindowUI owner;
            public System.Random rnd;
            public List<FxQ> parts;
            /// <summary>
            /// Dust puffs as x, y, start time and base radius; Step keeps only the newest 60.
            /// </summary>
            public List<Vector4> puffs;
            /// <summary>
            /// Falling rocks: x is the column, z the start of the fall and w a random 0..1 value
            /// that picks both the shade and the size.
            /// </summary>
            public List<Vector4> rocks;
            /// <summary>
            /// Screen shakes as peak amplitude in px, start on the scene clock and length in
            /// seconds; Step applies the strongest one still running.
            /// </summary>
            public List<(float amp, float at, float dur)> shakes;
            /// <summary>
            /// t is the scene clock in seconds; stopUntil is a real-time moment until which the
            /// clock is frozen, and lastReal the real time of the previous Step, so frame gaps
            /// become clock steps.
            /// </summary>
            public float t, stopUntil, lastReal, TL, END, CH;
            public bool shine, cave, hasEv, closed;
            public string evId;
            public Color evC;
            public IVisualElementScheduledItem job;
            public VisualElement over, cam, dim, cartBox, cartSh, cartTint, evGlow, ui, row, mat, matFill, btns;
            public Label tl, sl, stamp, evL, cap, skipTip;
            public List<CartItem> loot;
            public List<VisualElement> fly;
            /// <summary>
            /// One entry per loot tile: the tile that scales in, the label that counts up, and the
            /// total the count ends on.
            /// </summary>
            public List<(VisualElement chip, Label lb, int full)> cells;
            public FxCanvas fxCv;

            /// <summary>
            /// Rnd gives [0, 1) from the shared random source and RndSigned [-0.5, 0.5), so
            /// RndSigned() * spread is an offset of up to half of spread either way.
            /// </summary>
            internal float Rnd() => (float)rnd.NextDouble();
            internal float RndSigned() => Rnd() - 0.5f;
            /// <summary>
            /// Linear 0..1 progress of a phase starting at a and lasting d on the scene clock: 0
            /// before a, 1 from a + d on; Prog(1.7, 0.8) at t = 2.1 gives 0.5.
            /// </summary>
            internal float Prog(float a, float d) => Mathf.Clamp01((t - a) / d);

            /// <summary>
            /// n particles from (x, y) at speeds s0..s1, colours alternating c1 and c2. dir is the
            /// heading in radians, spread over dir ± spread/2; a dir of -99 throws them all round
            /// with a small upward kick.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life, float dir, float spread)
            {
                for (int i = 0; i < n; i++)
                {
                    // Any dir at or below -99 is round mode, and spread is then ignored.
                    bool round = dir <= -99f;
                    float a = round ? Rnd() * 6.283f : dir + RndSigned() * spread;
                    float s = s0 + Rnd() * (s1 - s0);
                    // Screen y grows downward, so subtracting 0.3 of the speed from vy in round
                    // mode lifts the burst; life is scaled to 0.6..1.2 of the given value and size
                    // to 1.3..3.1 px, so particles fade out unevenly.
                    parts.Add(new FxQ { x = x, y = y, vx = Mathf.Cos(a) * s, vy = Mathf.Sin(a) * s - (round ? s * 0.3f : 0f),
                        g = g, life = life * (0.6f + Rnd() * 0.6f), sz = 1.3f + Rnd() * 1.8f, c = i % 2 == 0 ? c1 : c2 });
                }
            }

            /// <summary>
            /// Dust puffs spread sideways over spread px; z is the start time, w the base radius
            /// around size.
            /// </summary>
            internal void Puff(float x, float y, int n, float spread, float size)
            {
                for (int i = 0; i < n; i++)
                {
                    // Each puff starts at the current clock t, which is how DrawFx ages it.
                    puffs.Add(new Vector4(x + RndSigned() * spread, y, t, size * (0.7f + Rnd() * 0.6f)));
                }
            }

            /// <summary>
            /// A tap before END jumps to the result pose, dropping what is in flight; the buttons
            /// close it after that.
            /// </summary>
            internal void Skip(ClickEvent e)
            {
                e.StopPropagation();
                // Step fires its timed triggers only when the clock crosses their moment between
                // two frames, so jumping t straight to END means no trigger before END fires;
                // clearing particles and shakes drops what was already running.
                if (t < END) { t = END; parts.Clear(); shakes.Clear(); stopUntil = 0f; }
            }

            internal void Close()
            {
                // Close can be reached from the OK button, DispatchAgain and Step's detach check;
                // the flag makes repeat calls do nothing.
                if (closed) return;
                closed = true;
                // Pausing the scheduled job stops Step from running on an overlay that is no
                // longer shown.
                job?.Pause();
                over.RemoveFromHierarchy();
                // The slot is cleared only if it still refers to this overlay, so a newer overlay
                // stored there is left alone.
                if (owner._gacha == over) owner._gacha = null;
            }

            internal void DrawFx(Painter2D p, float w, float h)
            {
                // Each puff lives 1.1 s on the scene clock; k is its 0..1 age, and puffs outside
                // that window are skipped, not removed.
                foreach (Vector4 b in puffs)
                {
                    float k = (t - b.z) / 1.1f;
                    if (!(k < 0f) && !(k > 1f))
                    {
                        // Four concentric discs at 7% alpha, fading with age, stack into a soft
                        // blob denser at the centre; the puff drifts up 20 px and sideways by up
                        // to 20 px while growing by 14 px.
                        for (int d = 4; d >= 1; d--)
                        {
                            p.fillColor = new Color(0.6f, 0.55f, 0.5f, 0.07f * (1f - k));
                            p.BeginPath();
                            p.Arc(new Vector2(b.x + Mathf.Sin(b.w * 3f) * 20f * k, b.y - 20f * k), (b.w + 14f * k) * d / 4f, 0f, 360f);
                            p.Fill();
                        }
                    }
                }
                foreach (var f in parts)
                {
                    // Fraction of life left, 1 at birth and 0 at death, used as alpha and, for
                    // round particles, to shrink them to half size.
                    float g = 1f - f.age / f.life;
                    // Dull particles are the chips from the cave event: flat rectangles with no
                    // halo.
                    if (f.dull)
                    {
                        p.fillColor = WithA(f.c, g);
                        FxRect(p, f.x - f.sz / 2f, f.y - f.sz / 2f, f.sz, f.sz * 0.7f);
                    }
                    else
                    {
                        p.fillColor = WithA(f.c, g);
                        p.BeginPath();
                        p.Arc(new Vector2(f.x, f.y), f.sz * (0.5f + 0.5f * g), 0f, 360f);
                        p.Fill();
                        // A second disc 2.2 times the size at 15% of the alpha gives sparks a
                        // faint glow.
                        p.fillColor = WithA(f.c, g * 0.15f);
                        p.BeginPath();
                        p.Arc(new Vector2(f.x, f.y), f.sz * 2.2f, 0f, 360f);
                        p.Fill();
                    }
                }
                foreach (Vector4 l in rocks)
                {
                    // Rocks fall for 0.35 s and m * m makes them accelerate from y = -20 to 210.
                    // Step dates the first ones 0.3 s in the past, so rock 0 is already at m = 0.3
                    // / 0.35 ≈ 0.86 when added, and each later one starts 0.03 s after the
                    // previous, giving a staggered cascade.
                    float m = (t - l.z) / 0.35f;
                    if (!(m < 0f) && !(m >= 1f))
                    {
                        // w above 0.66, above 0.33 or below picks one of three stone greys; the
                        // same w also makes the rock 8..14 px wide and 6..11 px tall.
                        p.fillColor = ((l.w > 0.66f) ? new Color(0.42f, 0.37f, 0.33f) : ((l.w > 0.33f) ? new Color(0.29f, 0.26f, 0.24f) : new Color(0.54f, 0.49f, 0.44f)));
                        FxRect(p, l.x, Mathf.Lerp(-20f, 210f, m * m), 8f + l.w * 6f, 6f + l.w * 5f);
                    }
                }
                // After the shine event, eight stars loop on 1.2 s cycles offset by 0.23 s each;
                // for 0.2 s of each cycle o is above 1 and the star is hidden, and while shown its
                // size and alpha follow sin(o * π), rising then falling.
                if (shine && t > 2.05f)
                {
                    for (int n = 0; n < 8; n++)
                    {
                        float o = (t * 0.9f + n * 0.23f) % 1.2f;
                        if (!(o > 1f))
                        {
                            FxStar(p, 110f + n * 22f, 180f + n % 3 * 30f, 5f * Mathf.Sin(o * MathF.PI), o * 3f, new Color(1f, 0.95f, 0.8f, Mathf.Sin(o * MathF.PI)));
                        }
                    }
                }
            }

            /// <summary>
            /// Runs once per tick of the scheduled job: advances the clock, fires timed effects
            /// when the clock crosses their moment, moves particles, then lays out the elements for
            /// the current t. Triggers test prevT &lt; moment &lt;= t, so each fires at most once
            /// however the frames fall.
            /// </summary>
            internal void Step()
            {
                // A null panel means the overlay has been detached from the UI, so the run shuts
                // itself down instead of animating an unseen element.
                if (over.panel == null)
                {
                    Close();
                    job.Pause();
                }
                else
                {
                    float now = Time.realtimeSinceStartup;
                    // A long frame advances the clock by at most 0.05 s, so a hitch slows the
                    // scene rather than skipping it; before stopUntil the step is 0, a brief
                    // freeze. lastReal is updated either way, so the freeze does not turn into a
                    // catch-up jump.
                    float dt = ((now < stopUntil) ? 0f : Mathf.Min(0.05f, now - lastReal));
                    lastReal = now;
                    float prevT = t;
                    t += dt;
                    // While the cart rolls in (0.3..1.7 s) a dust puff behind it spawns on about
                    // half the frames.
                    if (t > 0.3f && t < 1.7f && Rnd() < 0.5f)
                    {
                        Puff(ChatWindowUI.CartX(t) - 90f, 324f, 1, 10f, 8f);
                    }
                    // On about 80% of frames from 1.2 to 1.7 s, sparks fly at 3.4415927 rad, which
                    // is π plus 0.3, so they head left and slightly up within ±0.4 rad, under
                    // gravity 700 and with a 0.4 s life.
                    if (t > 1.2f && t < 1.7f && Rnd() < 0.8f)
                    {
                        Burst(ChatWindowUI.CartX(t) - 50f, 322f, 3, new Color(1f, 0.82f, 0.48f), Color.white, 60f, 220f, 700f, 0.4f, 3.4415927f, 0.8f);
                    }
                    // Arrival at 1.7 s: a short 3 px shake and a wide row of eight dust puffs
                    // along the ground line.
                    if (prevT < 1.7f && t >= 1.7f)
                    {
                        shakes.Add((3f, t, 0.2f));
                        Puff(190f, 326f, 8, 150f, 14f);
                    }
                    // The event moment at 2.05 s fires only when the run has an event; cave turns
                    // it into a rockfall, anything else into a coloured burst.
                    if (hasEv && prevT < 2.05f && t >= 2.05f)
                    {
                        if (cave)
                        {
                            // Rockfall: a 6 px shake for 0.45 s, twelve rocks 12 px apart from x =
                            // 120, 26 chips thrown within ±1.2 rad of straight up, and a cloud of
                            // 14 puffs.
                            shakes.Add((6f, t, 0.45f));
                            for (int i = 0; i < 12; i++)
                            {
                                rocks.Add(new Vector4(120f + i * 12f, 0f, t - 0.3f + i * 0.03f, Rnd()));
                            }
                            for (int j = 0; j < 26; j++)
                            {
                                float ang = -(float)Math.PI / 2f + RndSigned() * 2.4f;
                                float speed = 80f + Rnd() * 180f;
                                // Chips are marked dull so DrawFx draws them as rectangles and the
                                // update loop bounces them on the floor at y = 330.
                                parts.Add(new FxQ
                                {
                                    x = 190f + RndSigned() * 120f,
                                    y = 180f,
                                    vx = Mathf.Cos(ang) * speed,
                                    vy = Mathf.Sin(ang) * speed,
                                    g = 1100f,
                                    life = 1.1f,
                                    sz = 2f + Rnd() * 3f,
                                    c = ((j % 3 == 0) ? new Color(0.42f, 0.37f, 0.33f) : new Color(0.29f, 0.26f, 0.24f)),
                                    dull = true
                                });
                            }
                            Puff(190f, 240f, 14, 160f, 20f);
                        }
                        else
                        {
                            // The event id "jack" gets a 5 px shake and 70 particles instead of 3
                            // px and 40; stopUntil freezes the clock for 0.08 s of real time so
                            // the burst lands with a hit-stop.
                            shakes.Add((evId == "jack" ? 5f : 3f, t, 0.3f));
                            stopUntil = now + 0.08f;
                            Burst(190f, 220f, (evId == "jack") ? 70 : 40, evC, Color.white, 100f, 360f, 300f, 0.9f, -99f, 1.5f);
                        }
                    }
                    // When the clock reaches TL, a white and gold burst marks the start of the
                    // loot reveal.
                    if (prevT < TL && t >= TL)
                    {
                        Burst(190f, 230f, 20, Color.white, new Color(1f, 0.89f, 0.63f), 60f, 200f, 400f, 0.6f, -99f, 1.5f);
                    }
                    // Walks backwards so RemoveAt does not shift unvisited items. Each step adds
                    // gravity to vy, moves by velocity and multiplies vx by 0.4^dt, leaving 40% of
                    // horizontal speed after one second of scene time; the updated value is
                    // written back into the list.
                    for (int partIdx = parts.Count - 1; partIdx >= 0; partIdx--)
                    {
                        FxQ part = parts[partIdx];
                        part.age += dt;
                        part.vy += part.g * dt;
                        part.x += part.vx * dt;
                        part.y += part.vy * dt;
                        part.vx *= Mathf.Pow(0.4f, dt);
                        // Dull chips that pass y = 330 are put back on it and bounce up at 30% of
                        // their speed.
                        if (part.dull && part.y > 330f)
                        {
                            part.y = 330f;
                            part.vy *= -0.3f;
                        }
                        parts[partIdx] = part;
                        if (part.age >= part.life)
                        {
                            parts.RemoveAt(partIdx);
                        }
                    }
                    // Only the newest 60 puffs are kept; the oldest are removed first.
                    if (puffs.Count > 60)
                    {
                        puffs.RemoveRange(0, puffs.Count - 60);
                    }
                    Rect layout = over.layout;
                    float width = layout.width;
                    float height = layout.height;
                    // Before layout has run the width is 0; the simulation above still advances,
                    // but nothing is positioned this frame.
                    if (width <= 0f)
                    {
                        return;
                    }
                    // Shakes decay linearly from their amplitude to 0 over their length, and when
                    // several overlap the largest current value wins rather than adding up; a 3 px
                    // shake 0.1 s into 0.2 s gives 1.5 px.
                    float shakeAmp = 0f;
                    foreach ((float amp, var at, var dur) in shakes)
                    {
                        float shakeK = (t - at) / dur;
                        if (shakeK >= 0f && shakeK < 1f)
                        {
                            shakeAmp = Mathf.Max(shakeAmp, amp * (1f - shakeK));
                        }
                    }
                    // The scene is laid out around the point (190, 320); offX and offY move that
                    // point to the overlay centre, so a width of 800 gives offX = 210. The shake
                    // then jitters the camera by up to ±shakeAmp on each axis.
                    float offX = width / 2f - 190f;
                    float offY = height / 2f - 320f;
                    cam.style.translate = new Translate(offX + RndSigned() * 2f * shakeAmp, offY + RndSigned() * 2f * shakeAmp);
                    // The dimming layer darkens from 0.25 to 0.4 opacity over 0.8 s after arrival.
                    dim.style.opacity = 0.25f + 0.15f * Prog(1.7f, 0.8f);
                    float x = ChatWindowUI.CartX(t);
                    // While rolling, the cart hops up to 2 px at |sin(26t)|; around arrival it
                    // tilts, t - 1.7 + 0.12 being t - 1.58, so the angle rises to 3 degrees at t =
                    // 1.79 and returns to 0 at 2.0.
                    float bounce = ((t > 0.3f && t < 1.7f) ? (Mathf.Abs(Mathf.Sin(t * 26f)) * 2f) : 0f);
                    float tilt = ((t > 1.58f && t < 2f) ? (Mathf.Sin(Mathf.Clamp01((t - 1.7f + 0.12f) / 0.42f) * MathF.PI) * 3f) : 0f);
                    // The box top is 334 - bounce - CH, so its bottom edge rests on y = 334 while
                    // its height is CH; the shadow strip spans 325..339.
                    ChatWindowUI.FxPlace(cartBox, x - 100f, 334f - bounce - CH, 200f, CH);
                    cartBox.style.rotate = new Rotate(tilt);
                    ChatWindowUI.FxPlace(cartSh, x - 88f, 325f, 176f, 14f);
                    // Cave darkens the cart to a 45% tint over 0.5 s; shine instead pulses a tint
                    // in the event colour between 18% and 30% and shows a 300 px glow.
                    if (cave && t > 2.05f)
                    {
                        cartTint.style.opacity = 0.45f * Prog(2.05f, 0.5f);
                        cartTint.style.unityBackgroundImageTintColor = new Color(0.27f, 0.24f, 0.22f);
                    }
                    else if (shine && t > 2.05f)
                    {
                        float glowK = Prog(2.05f, 0.3f);
                        cartTint.style.opacity = 0.3f * glowK * (0.6f + 0.4f * Mathf.Sin(t * 8f));
                        cartTint.style.unityBackgroundImageTintColor = evC;
                        ChatWindowUI.FxPlace(evGlow, 40f, 90f, 300f, 300f);
                        evGlow.style.opacity = 1f;
                        evGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(evC, 0.55f * glowK * (0.8f + 0.2f * Mathf.Sin(t * 5f)));
                    }
                    // Title and subtitle fade in together from 1.8 s over 0.3 s, while the title
                    // is offset down by 10 px scaled by 1 - FOut(titleK).
                    float titleK = Prog(1.8000001f, 0.3f);
                    tl.style.top = offY + 76f + 10f * (1f - ChatWindowUI.FOut(titleK));
                    sl.style.top = offY + 106f;
                    tl.style.opacity = (sl.style.opacity = titleK);
                    // A stamp fades in over the first half of its 0.35 s, and its scale drops from
                    // 2.4 to 0.95 in the first 70%, then settles to 1, a slam-down; the event
                    // label fades in from 2.35 s.
                    if (stamp != null)
                    {
                        float stampK = Prog(2.05f, 0.35f);
                        stamp.style.left = width / 2f + 60f;
                        stamp.style.top = offY + 132f;
                        stamp.style.opacity = Mathf.Clamp01(stampK / 0.5f);
                        float stampScale = ((stampK < 0.7f) ? Mathf.Lerp(2.4f, 0.95f, stampK / 0.7f) : Mathf.Lerp(0.95f, 1f, (stampK - 0.7f) / 0.3f));
                        stamp.style.scale = new Scale(Vector2.one * stampScale);
                        stamp.style.rotate = new Rotate(-8f);
                        evL.style.top = offY + 330f + 48f;
                        evL.style.opacity = Prog(2.35f, 0.3f);
                    }
                    row.style.top = offY + 410f;
                    // With 3 items the row is 3 * 84 + 2 * 10 = 272 px wide, so it starts 136 px
                    // left of centre.
                    int count = loot.Count;
                    // Left edge of a row of 84 px tiles with 10 gaps, centred on
                    // the overlay.
                    float rowLeft = width / 2f - (count * 84 + (count - 1) * 10f) / 2f;
                    for (int k = 0; k < count; k++)
                    {
                        // The fly-in runs for 0.45 s and ends exactly at TL + k*0.12. That is
                        // when the same cell's scale-in begins, so each icon lands as its tile
                        // pops.
                        float flyK = Prog(TL - 0.45f + k * 0.12f, 0.45f);
                        bool flying = flyK > 0f && flyK < 1f;
                        fly[k].style.display = ((!flying) ? DisplayStyle.None : DisplayStyle.Flex);
                        if (flying)
                        {
                            // The tile centre is its left edge plus k*94 plus half the 84 px tile
                            // width. Subtracting offX converts the overlay position into the
                            // shifted cam coordinates the flyer is drawn in.
                            float tileX = rowLeft + k * 94f + 42f - offX;
                            // Flyers start 30 px apart around x = 190, item 1 at the centre, at y
                            // = 220, move to their tile at y = 436 and arc up by up to 90 px
                            // midway; flyK * 6 rad converted by 57.29578 gives about 344 degrees
                            // of spin.
                            float cax = Mathf.Lerp(190f + (k - 1f) * 30f, tileX, flyK);
                            float cay = Mathf.Lerp(220f, 436f, flyK) - Mathf.Sin(flyK * MathF.PI) * 90f;
                            ChatWindowUI.FxPlace(fly[k], cax - 17f, cay - 17f, 34f, 34f);
                            fly[k].style.rotate = new Rotate(flyK * 6f * 57.29578f);
                        }
                        // The tile pops in over 0.35 s, with any negative FBack value clamped to 0
                        // so the scale never flips. Its label rolls from 0 to the full amount over
                        // 0.7 s, starting 0.1 s after the pop, with N0 digit grouping.
                        float popK = Prog(TL + k * 0.12f, 0.35f);
                        cells[k].Item1.style.scale = new Scale(Vector2.one * Mathf.Max(0f, ChatWindowUI.FBack(popK)));
                        cells[k].Item2.text = "×" + Mathf.RoundToInt(cells[k].Item3 * ChatWindowUI.FOut(Prog(TL + k * 0.12f + 0.1f, 0.7f))).ToString("N0");
                    }
                    // The material bar appears 0.5 s after TL, and its fill grows toward 80% of
                    // the width from TL + 0.7 s.
                    float matK = Prog(TL + 0.5f, 0.3f);
                    mat.style.top = offY + 512f;
                    mat.style.opacity = matK;
                    matFill.style.width = Length.Percent(80f * ChatWindowUI.FOut(Prog(TL + 0.7f, 0.6f)));
                    // Before 1.7 s the caption shows the returning line; until TL it shows the
                    // cave line or the event line, or nothing without an event; opacity hides it
                    // when empty.
                    cap.text = ((t < 1.7f) ? "광차가 돌아온다…" : ((t < TL) ? (cave ? "돌이 무너진다!" : (hasEv ? "…뭔가 다르다!" : "")) : ""));
                    cap.style.opacity = ((cap.text.Length > 0) ? 1 : 0);
                    cap.style.top = height - 64f;
                    cap.style.left = (width - 240f) / 2f;
                    cap.style.right = StyleKeyword.Auto;
                    // btns is null until the first frame past END, so the buttons are built once.
                    if (t >= END && btns == null)
                    {
                        btns = new VisualElement();
                        btns.AddToClassList("ap-btns");
                        btns.style.position = Position.Absolute;
                        ui.Add(btns);
                        // OK closes the scene; the second button closes it and opens dispatch
                        // again through the owner.
                        Button ok = new Button(Close);
                        ok.text = "확인";
                        Button okBtn = ok;
                        okBtn.AddToClassList("ap-btn");
                        okBtn.AddToClassList("ap-ok");
                        btns.Add(okBtn);
                        Button again = new Button(DispatchAgain);
                        again.text = "다시 보내기";
                        Button againBtn = again;
                        againBtn.AddToClassList("ap-btn");
                        againBtn.AddToClassList("ap-more");
                        btns.Add(againBtn);
                    }
                    // The skip tip disappears once the result pose is reached; MarkDirtyRepaint
                    // makes the canvas repaint so the moved particles show.
                    skipTip.style.opacity = ((t >= END) ? 0 : 1);
                    fxCv.MarkDirtyRepaint();
                }
            }

            internal void DispatchAgain()
            {
                // Close runs first, removing this overlay and freeing the owner's _gacha slot
                // before OpenDispatch is called.
                Close();
                owner.OpenDispatch();
            }
        }


        private sealed class ReelRun
        {
            /// <summary>
            /// Set once VerifyLanding has found a cell under the mark; after that the landing is
            /// not checked again.
            /// </summary>
            public bool verified;

            public UnityEngine.UIElements.VisualElement strip;

            /// <summary>
            /// Reel position where the spin ends; VerifyLanding and the final step can nudge it so
            /// the mark falls inside a cell.
            /// </summary>
            public float end;

            public UnityEngine.UIElements.VisualElement ghost;

            public UnityEngine.UIElements.VisualElement landing;

            public string reward;

            public int count;

            public ChatWindowUI owner;

            /// <summary>
            /// Index of the cell meant to land under the mark; VerifyLanding may move it by up to
            /// two cells.
            /// </summary>
            public int target;

            /// <summary>
            /// Step starts checking the landing cell once 0.3 s of real time have passed since this
            /// moment.
            /// </summary>
            public float tLand;

            public bool decel;

            public float x;

            public float last;

            /// <summary>
            /// Remaining distance to end at which the constant-speed spin switches to the ease-out.
            /// </summary>
            public float decelDist;

            public float start;

            /// <summary>
            /// t0 and dur time the ease-out in real seconds; start is the position where it began.
            /// </summary>
            public float t0;

            public float dur;

            public Color col;

            public TalleNo.Core.Rarity rar;

            public Action done;

            /// <summary>
            /// Finds the cell under the mark (end plus the owner's mark offset), skipping cells not
            /// yet laid out. If the mark sits in a gap within 40 px of a cell, end is shifted so
            /// the mark falls 4 px inside that cell's nearer edge. Example: mark at 500, cells
            /// 380..496 and 506..622 give gaps 4 and 6, so the first wins, snapX = 492 and end
            /// moves by -8.
            /// </summary>
            internal void VerifyLanding()
            {
                if (verified || strip.childCount == 0)
                {
                    return;
                }
                float markX = end + owner.ReelMarkOffset();
                int hit = -1;
                int nearest = -1;
                float nearestGap = float.MaxValue;
                for (int i = 0; i < strip.childCount; i++)
                {
                    Rect layout = strip[i].layout;
                    if (!(layout.width <= 0f))
                    {
                        if (markX >= layout.x && markX < layout.x + layout.width)
                        {
                            hit = i;
                            break;
                        }
                        float gap = ((markX < layout.x) ? (layout.x - markX) : (markX - (layout.x + layout.width)));
                        if (gap < nearestGap)
                        {
                            nearestGap = gap;
                            nearest = i;
                        }
                    }
                }
                if (hit < 0 && nearest >= 0 && nearestGap < 40f)
                {
                    Rect nearRect = strip[nearest].layout;
                    float snapX = ((markX < nearRect.x) ? (nearRect.x + 4f) : (nearRect.x + nearRect.width - 4f));
                    end += snapX - markX;
                    hit = nearest;
                }
                // With no cell in reach the check stays open and runs again on the next Step.
                if (hit < 0)
                {
                    return;
                }
                verified = true;
                // If the spin stopped one or two cells off target, the reward moves to the cell
                // actually under the mark: the old target becomes a plain scroll cell in strip and
                // ghost, the strip is padded so at least six cells follow hit, and hit gets a
                // reward cell, with ghost given its own copy. Misses by three or more keep the
                // original target.
                if (hit != target && Mathf.Abs(hit - target) <= 2)
                {
                    strip.RemoveAt(target);
                    strip.Insert(target, owner.ReelCell("scroll", 1));
                    ghost.RemoveAt(target);
                    ghost.Insert(target, owner.ReelCell("scroll", 1));
                    landing = owner.ReelCell(reward, count);
                    while (strip.childCount <= hit + 6)
                    {
                        strip.Add(owner.ReelCell("scroll", 1));
                        ghost.Add(owner.ReelCell("scroll", 1));
                    }
                    strip.RemoveAt(hit);
                    strip.Insert(hit, landing);
                    ghost.RemoveAt(hit);
                    ghost.Insert(hit, owner.ReelCell(reward, count));
                    target = hit;
                }
            }

            /// <summary>
            /// Called on each tick of the owner's _reelJob. Phase one moves at ReelSpeed per real
            /// second until end is within decelDist; phase two eases from start to end over dur.
            /// Setting the owner's _reelSkip takes the run straight to the end pose from either
            /// phase, because prog is forced to 1.
            /// </summary>
            internal void Step()
            {
                float now = Time.realtimeSinceStartup;
                if (!verified && now - tLand > 0.3f)
                {
                    VerifyLanding();
                }
                if (!decel)
                {
                    // Distance comes from real elapsed time, so the speed does not depend on frame
                    // rate.
                    x += ReelSpeed * (now - last);
                    last = now;
                    if (end - x <= decelDist)
                    {
                        decel = true;
                        start = x;
                        t0 = now;
                    }
                    owner.ReelPlace(x, ReelSpeed, true);
                    if (!owner._reelSkip)
                    {
                        return;
                    }
                }
                float prog = Mathf.Clamp01((now - t0) / dur);
                if (owner._reelSkip && prog < 1f)
                {
                    prog = 1f;
                }
                float remain = 1f - prog;
                // Quintic ease-out: eased = 1 - (1 - prog)^5, so at prog = 0.5 it is about 0.97.
                // velocity is its time derivative, |end - start| * 5 * (1 - prog)^4 / dur,
                // starting at five times the average speed and reaching 0 on arrival.
                float eased = 1f - remain * remain * remain * remain * remain;
                x = start + (end - start) * eased;
                float velocity = Mathf.Abs(end - start) * 5f * remain * remain * remain * remain / dur;
                owner.ReelPlace(x, velocity, true);
                // The frame takes the colour of the cell the owner reports under the mark, or the
                // run's own colour when that index is out of range.
                Color color = ((owner._reelUnder >= 0 && owner._reelUnder < strip.childCount) ? ChatWindowUI.ReelCellColor(strip[owner._reelUnder]) : col);
                // A cell counts as rare when its userData colour equals the colour of one of five
                // higher rarities; rare cells make the glow build toward 0.9 over 1.5 s, others
                // only toward 0.25.
                bool rare = owner._reelUnder >= 0 && owner._reelUnder < strip.childCount && strip[owner._reelUnder].userData is Color cellColor && (cellColor == Rarities.Color(Rarity.희귀) || cellColor == Rarities.Color(Rarity.에픽) || cellColor == Rarities.Color(Rarity.전설) || cellColor == Rarities.Color(Rarity.신화) || cellColor == Rarities.Color(Rarity.아티팩트));
                float glow = Mathf.Min(1f, (now - t0) / 1.5f) * (rare ? 0.9f : 0.25f);
                owner._reelGlow.style.opacity = glow * 0.7f;
                // Both locals point at the same style, so all four borders get one colour whose
                // alpha goes from 0.25 with no glow to 1 at full glow.
                IStyle bottomSide = owner._reelFrame.style;
                IStyle topSide = owner._reelFrame.style;
                owner._reelFrame.style.borderLeftColor = (owner._reelFrame.style.borderRightColor = new Color(color.r, color.g, color.b, 0.25f + glow * 0.75f));
                topSide.borderTopColor = (bottomSide.borderBottomColor = owner._reelFrame.style.borderRightColor);
                if (!(prog >= 1f))
                {
                    return;
                }
                // On arrival the job is paused so Step stops, the landing is checked once more
                // because that can replace landing, and end is nudged so the mark is at least 4 px
                // inside the landing cell when that cell is wider than 8 px.
                ReelCloser closer = new ReelCloser();
                closer.run = this;
                owner._reelJob.Pause();
                VerifyLanding();
                Rect layout = landing.layout;
                float markOff = owner.ReelMarkOffset();
                if (layout.width > 8f)
                {
                    float markX = end + markOff;
                    float minX = layout.x + 4f;
                    float maxX = layout.x + layout.width - 4f;
                    if (markX < minX)
                    {
                        end += minX - markX;
                    }
                    else if (markX > maxX)
                    {
                        end -= markX - maxX;
                    }
                }
                owner.ReelPlace(end, 0f, true);
                // ReelFinish receives the final cell; the closer then listens on the reel for a
                // click or a right-button press to dismiss it.
                owner.ReelFinish(landing, target, reward, col, rar);
                closer.closed = false;
                closer.landAt = Time.realtimeSinceStartup;
                owner._reel.RegisterCallback<ClickEvent>(closer.OnClick);
                // Registered in the trickle-down phase, this handler sees presses before the
                // reel's children do.
                owner._reel.RegisterCallback<PointerDownEvent>(closer.OnPointerDown, TrickleDown.TrickleDown);
            }
        }


        /// <summary>
        /// Dismisses a landed reel once; the closed flag stops a second call from stopping the reel
        /// or invoking done again.
        /// </summary>
        private sealed class ReelCloser
        {
            public bool closed;

            public float landAt;

            public ReelRun run;

            internal void Close()
            {
                if (!closed)
                {
                    closed = true;
                    run.owner.ChestReelStop();
                    run.done?.Invoke();
                }
            }

            internal void OnClick(ClickEvent ev)
            {
                ev.StopPropagation();
                // Clicks within 0.35 s of landing are swallowed without closing, so the result
                // stays up at least that long before a click dismisses it.
                if (!(Time.realtimeSinceStartup - landAt < 0.35f))
                {
                    Close();
                }
            }

            internal void OnPointerDown(PointerDownEvent ev)
            {
                // Button 1 is the right mouse button, which closes at once with no delay.
                if (ev.button == 1)
                {
                    ev.StopPropagation();
                    Close();
                }
            }
        }


        private sealed partial class ReelScroller
        {
            public VisualElement wrap;

            public VisualElement row;

            public VisualElement view;

            /// <summary>
            /// Current scroll offset in px, from 0 at the left to MaxOffset; the row is translated
            /// by -off.
            /// </summary>
            public float off;

            public VisualElement fadeLeft;

            public VisualElement fadeRight;

            public VisualElement track;

            public VisualElement thumb;

            public ChatWindowUI owner;

            /// <summary>
            /// Slot in the owner's _dgScroll where the offset is saved; a negative saved value
            /// means none yet.
            /// </summary>
            public int key;

            /// <summary>
            /// Set on the first real layout, when the initial offset is chosen.
            /// </summary>
            public bool placed;

            public List<UnityEngine.UIElements.Button> tiles;

            /// <summary>
            /// Tile to bring into view on first placement; it is clamped to the tile range when
            /// used.
            /// </summary>
            public int selIdx;

            public IVisualElementScheduledItem glide;

            /// <summary>
            /// Smoothed drag speed in px per second of pointer x, positive when the pointer moves
            /// right.
            /// </summary>
            public float vel;

            /// <summary>
            /// Pointer x at press; OnPointerMove ignores moves while it is negative.
            /// </summary>
            public float downX;

            public float lastX;

            public float lastT;

            public float startOff;

            public bool dragging;

            public int pid;

            /// <summary>
            /// Builds an edge fade of six bands whose alpha steps by 0.184 from 0 to 0.92, in index
            /// order for the right fade and reversed for the left, so the two mirror each other.
            /// The fade and its bands ignore picking, so taps pass through to the tiles beneath.
            /// </summary>
            internal VisualElement MakeFade(bool right)
            {
                VisualElement fade = new VisualElement();
                fade.AddToClassList("dg-fade");
                fade.pickingMode = PickingMode.Ignore;
                if (right)
                {
                    fade.style.right = 0f;
                }
                else
                {
                    fade.style.left = 0f;
                }
                for (int i = 0; i < 6; i++)
                {
                    VisualElement band = new VisualElement();
                    band.pickingMode = PickingMode.Ignore;
                    band.style.flexGrow = 1f;
                    float edgeK = (right ? i : (5 - i)) / 5f;
                    band.style.backgroundColor = new Color(1f, 1f, 1f, edgeK * 0.92f);
                    fade.Add(band);
                }
                wrap.Add(fade);
                return fade;
            }

            internal float MaxOffset()
            {
                // Zero when the row fits in the view, so the offset never goes negative.
                return Mathf.Max(0f, row.layout.width - view.layout.width);
            }

            /// <summary>
            /// Clamps v to 0..MaxOffset, moves the row, shows each fade only while more than 1 px
            /// is hidden on that side, and sizes the thumb. Example: view 300, row 900 and track
            /// 300 give maxOff 600 and a 100 px thumb; off = 300 places it at (300 - 100) * 0.5 =
            /// 100.
            /// </summary>
            internal void ScrollTo(float v)
            {
                float maxOff = MaxOffset();
                off = Mathf.Clamp(v, 0f, maxOff);
                row.style.translate = new Translate(0f - off, 0f);
                fadeLeft.style.display = ((!(off > 1f)) ? DisplayStyle.None : DisplayStyle.Flex);
                fadeRight.style.display = ((!(off < maxOff - 1f)) ? DisplayStyle.None : DisplayStyle.Flex);
                float viewW = view.layout.width;
                float rowW = row.layout.width;
                bool scrollable = maxOff > 1f && rowW > 0f;
                track.style.visibility = ((!scrollable) ? Visibility.Hidden : Visibility.Visible);
                if (scrollable)
                {
                    float trackW = track.layout.width;
                    float thumbW = Mathf.Max(24f, trackW * viewW / rowW);
                    thumb.style.width = thumbW;
                    thumb.style.left = (trackW - thumbW) * (off / maxOff);
                }
                // The clamped offset is stored per key in the owner so a later placement can
                // restore it.
                owner._dgScroll[key] = off;
            }

            /// <summary>
            /// Waits until both view and row have a width. The first time, with tiles present, it
            /// restores a saved offset, or else scrolls so the selected tile's right edge sits 24
            /// px inside the view's right edge, clamped so early tiles leave it at 0. Later
            /// geometry changes re-clamp the current offset.
            /// </summary>
            internal void OnViewGeometryChanged(GeometryChangedEvent a)
            {
                if (!(view.layout.width <= 0f) && !(row.layout.width <= 0f))
                {
                    if (!placed && tiles.Count > 0)
                    {
                        placed = true;
                        if (owner._dgScroll[key] >= 0f)
                        {
                            ScrollTo(owner._dgScroll[key]);
                            return;
                        }
                        Button selTile = tiles[Mathf.Clamp(selIdx, 0, tiles.Count - 1)];
                        ScrollTo(selTile.layout.xMax - view.layout.width + 24f);
                    }
                    else
                    {
                        ScrollTo(off);
                    }
                }
            }

            /// <summary>
            /// The track width feeds the thumb maths, so a track resize re-runs ScrollTo.
            /// </summary>
            internal void OnTrackGeometryChanged(GeometryChangedEvent a)
            {
                ScrollTo(off);
            }

            /// <summary>
            /// Accepts the left mouse button or any non-mouse pointer. It pauses any glide, records
            /// the press and captures the pointer so moves outside the view still arrive here;
            /// dragging stays false until the pointer moves far enough.
            /// </summary>
            internal void OnPointerDown(PointerDownEvent e)
            {
                if (e.button == 0 || e.pointerType != PointerType.mouse)
                {
                    glide?.Pause();
                    vel = 0f;
                    downX = e.position.x;
                    lastX = downX;
                    lastT = Time.realtimeSinceStartup;
                    startOff = off;
                    dragging = false;
                    pid = e.pointerId;
                    view.CapturePointer(e.pointerId);
                    e.StopPropagation();
                }
            }

            internal void OnPointerMove(PointerMoveEvent e)
            {
                if (!(downX < 0f) && e.pointerId == pid)
                {
                    float dx = e.position.x - downX;
                    // A 6 px dead zone lets a short tap still reach a tile; beyond it, the offset
                    // follows the pointer from startOff.
                    if (!dragging && Mathf.Abs(dx) > 6f)
                    {
                        dragging = true;
                    }
                    if (dragging)
                    {
                        ScrollTo(startOff - dx);
                        float now = Time.realtimeSinceStartup;
                        // dt is floored at 1 ms so events with the same timestamp do not divide by
                        // zero; each move blends the instant speed half-and-half into vel.
                        float dt = Mathf.Max(0.001f, now - lastT);
                        vel = Mathf.Lerp(vel, (e.position.x - lastX) / dt, 0.5f);
                        lastX = e.position.x;
                        lastT = now;
                        e.StopPropagation();
                    }
                }
            }
        }

    }

}
