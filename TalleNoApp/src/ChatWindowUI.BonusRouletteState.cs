/*
 * Runs two timed overlay effects, a title-claim reveal and a bonus roulette, each driven by a
 * local clock t that advances from real time. Element styles and painter drawing are computed from
 * t and from lists of particle structs, so each frame sets the visuals from elapsed time plus the
 * particle data. Ticking updates the clock, spawns and moves particles, then writes styles and
 * asks the canvases to repaint. The roulette state ends through Finish, which runs once, detaches
 * the overlay, clears the host's matching references and invokes the completion callback.
 */
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        private sealed partial class TitleClaimFxState {
            internal void Tick() {
                // Once the overlay is no longer attached to a panel, the effect closes itself
                // rather than styling elements that are not shown.
                if (over.panel == null) { Close(); return; }
                float now = Time.realtimeSinceStartup;
                // The step is capped at 0.05 s, so a 0.3 s hitch advances the animation by only
                // 0.05 s and cannot skip past the landing. lastReal is updated before the hit-stop
                // check, so frozen time is not replayed afterwards.
                float d = Mathf.Min(0.05f, now - lastReal); lastReal = now;
                if (now < stopUntil) d = 0f;              // ヒットストップ
                float pt = t; t += d;
                // Landing fires on the single frame in which t crosses 0.55; the 0.06 s freeze set
                // just below then holds t and all particles still.
                if (pt < 0.55f && t >= 0.55f) {           // 着地瞬間
                    stopUntil = Time.realtimeSinceStartup + 0.06f;
                    // Shake tuples are (amplitude, start time, duration): 7 or 4 px for 0.35 s
                    // from the landing time.
                    shakes.Add((big ? 7f : 4f, t, 0.35f));
                    // 26 dust specks spread along the plate's bottom edge at x = 190 ± 135 and
                    // drift upward before gravity pulls them back.
                    for (int k = 0; k < 26; k++) parts.Add(new FxQ {
                        x = 190 + RndSigned() * 300f * .9f, y = 290 + PH / 2f - 4f,
                        vx = RndSigned() * 160f, vy = -20f - Rnd() * 60f, g = 160f,
                        life = .6f + Rnd() * .4f, sz = 1.5f + Rnd() * 2f, c = new Color(.78f, .74f, .7f, .8f)
                    });
                    // Big claims add 60 radial sparks from (190, 290) and 70 confetti pieces;
                    // special ones take random hues instead of gold, white and orange.
                    if (big) {
                        for (int k = 0; k < 60; k++) {
                            float a = Rnd() * 6.283f, s = 120f + Rnd() * 320f;
                            parts.Add(new FxQ {
                                x = 190, y = 290, vx = Mathf.Cos(a) * s, vy = Mathf.Sin(a) * s, g = 220f,
                                life = .9f + Rnd() * .6f, sz = 1.4f + Rnd() * 1.6f,
                                c = special ? Color.HSVToRGB(Rnd(), .8f, 1f) : Rnd() < 0.5f ? new Color(1f, .85f, .3f) : Color.white
                            });
                        }
                        // Confetti start above the top edge (y from -140 to -20), and each waits
                        // until its own start time, up to 0.3 s after landing, so they do not fall
                        // as one sheet.
                        for (int k = 0; k < 70; k++) confs.Add(new FxConf {
                            x = Rnd() * 380f, y = -20f - Rnd() * 120f, vx = RndSigned() * 50f,
                            vy = 110f + Rnd() * 150f, r = Rnd() * 6f, w = RndSigned() * 12f,
                            c = special ? Color.HSVToRGB(Rnd(), .8f, 1f) : (Color)(k % 3 == 0 ? new Color32(255, 211, 107, 255) : k % 3 == 1 ? new Color32(255, 255, 255, 255) : new Color32(255, 154, 90, 255)),
                            at = t + Rnd() * .3f
                        });
                    }
                }
                // 粒子物理
                for (int u = parts.Count - 1; u >= 0; u--) {
                    // FxQ is copied out of the list, so the update is written back with parts[u] =
                    // q. Iterating backwards lets RemoveAt run without skipping an entry.
                    // Horizontal speed decays by 0.4 per second whatever the frame rate: at d =
                    // 0.05 the factor is about 0.955.
                    FxQ q = parts[u]; q.age += d; q.vy += q.g * d; q.x += q.vx * d; q.y += q.vy * d;
                    q.vx *= Mathf.Pow(.4f, d); parts[u] = q;
                    if (q.age >= q.life) parts.RemoveAt(u);
                }
                // Confetti ignore gravity and lifetime here; once t reaches their start time they
                // move at constant velocity and spin at rate w.
                for (int u = 0; u < confs.Count; u++) { FxConf q = confs[u]; if (t < q.at) continue; q.x += q.vx * d; q.y += q.vy * d; q.r += q.w * d; confs[u] = q; }
                float WW = over.layout.width, HH = over.layout.height;
                // Before layout resolves the width is 0; particles have already advanced, but
                // styling waits for a real size.
                if (WW <= 0) return;
                float shx = 0f, shy = 0f;
                foreach (var sh in shakes) {
                    // Each shake fades linearly over its duration. At u = 0.5 with amplitude 7,
                    // each axis moves up to ±3.5 px. Expired entries stay in the list and are
                    // skipped.
                    float u = (t - sh.Item2) / sh.Item3; if (u < 0f || u >= 1f) continue;
                    shx += RndSigned() * 2f * sh.Item1 * (1f - u);
                    shy += RndSigned() * 2f * sh.Item1 * (1f - u);
                }
                // Places the stage point (190, 320) at the overlay's center, plus the shake
                // offset.
                cam.style.translate = new Translate(WW / 2 - 190f + shx, HH / 2 - 320f + shy);
                dim.style.backgroundColor = new Color(.02f, .03f, .05f, .72f * FK(t, 0f, .3f));
                // Before landing, ease is a lerp from -PH - 290 to 0 driven by the square of fall;
                // after landing it is replaced by the bounce below.
                float fall = FK(t, .1f, .45f); float ease = t < .55f ? Mathf.Lerp(-PH - 290f, 0f, fall * fall) : 0;
                float szy = 1f;
                // After landing the plate hops up to 16 px in |sin 9u| bumps that decay by
                // exp(-7u). It also squashes: vertical scale starts at 0.88 and rings back toward
                // 1.
                if (t >= 0.55f) {
                    float u = t - 0.55f;
                    ease = -Mathf.Abs(Mathf.Sin(u * 9f)) * 16f * Mathf.Exp(-u * 7f);
                    szy = 1f - 0.12f * Mathf.Exp(-u * 14f) * Mathf.Cos(u * 30f);
                }
                plBox.style.translate = new Translate(0f, ease);
                // Width is 2 - szy, so a 0.88 vertical squash widens the plate to 1.12.
                plBox.style.scale = new Scale(new Vector2(2f - szy, szy));
                plBox.style.opacity = FK(t, .1f, .1f);
                float gs = 450f; float ga = FK(t, .55f, .3f);
                // The glow box is 450 × 315, centred on x = 190, with its top at 290 - 157.5.
                FxPlace(glow, 190f - gs / 2, 290f - gs * .35f, gs, gs * .7f);
                glow.style.opacity = ga;
                glow.style.unityBackgroundImageTintColor = new StyleColor(WithA(
                    special ? Color.HSVToRGB((t * .2f) % 1f, .6f, 1f) : big ? new Color(1f, .82f, .35f) : tc,
                    big ? .55f : .35f));
                float sw = FK(t, .7f, .55f); sweep.style.translate = new Translate(320f * sw, 0);
                // The sweep is visible only while sw lies strictly between 0 and 1.
                sweep.style.opacity = sw > 0f && sw < 1f ? 1f : 0f;
                // Typewriter reveal: shown is floor(progress × length + 0.001), clamped to the
                // name length, and the window lengthens by 0.07 s per character. The +0.001 keeps
                // a value just under a whole count from losing a character. A null name counts as
                // empty.
                string nm = r.name ?? ""; int shown = Mathf.Clamp(Mathf.FloorToInt(FK(t, .8f, .05f + .07f * nm.Length) * nm.Length + .001f), 0, nm.Length);
                // Reassigning only when the count changes keeps the label from being rewritten
                // every frame.
                if (nameL.text.Length != shown) nameL.text = nm.Substring(0, shown);
                head.style.opacity = FK(t, .65f, .3f);
                float ca = FK(t, 1.05f, .3f); chip.style.opacity = ca;
                chip.style.left = 190f - 32f; chip.style.top = 290 + PH / 2f + 12;
                chip.style.scale = new Scale(Vector2.one * Mathf.Lerp(.6f, 1f, FOut(ca)));
                rw.style.opacity = FK(t, 1.25f, .3f);
                tip.style.opacity = FK(t, 1.8f, .4f);
                // Both canvases draw from t and from particle positions, so they are marked for
                // repaint on every tick.
                raysCv.MarkDirtyRepaint(); frontCv.MarkDirtyRepaint();
            }
        }

        private sealed partial class BonusRouletteState {
            public ChatWindowUI host;
            public EnhanceBonus b;
            public System.Action done;
            /// <summary>
            /// pick is cast to PickOption when the result text is built.
            /// </summary>
            public int pick;
            public System.Random rnd;
            public float t;
            public float[] baseA;
            public float total;
            public List<FxQ> parts;
            /// <summary>
            /// Set by Finish so that a second call returns at once.
            /// </summary>
            public bool done2;
            public VisualElement over;
            public bool skipped;
            public List<(float, float, float)> shakes;
            public float stopUntil;
            public float SY;
            public Color optColor;
            public float SX;
            public IVisualElementScheduledItem job;
            public float lastReal;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement fire;
            public VisualElement halo;
            public VisualElement pickBox;
            public VisualElement pickHot;
            public VisualElement sock;
            public VisualElement sockGlow;
            public VisualElement sockGem;
            public VisualElement[] gemEl;
            public VisualElement[] gemGlow;
            public VisualElement[] gemIc;
            public VisualElement frontGems;
            public VisualElement backGems;
            public VisualElement fly;
            public VisualElement flash;
            public Label title;
            public Label sub;
            public Label cap;
            public VisualElement card;
            public Label num;
            public float lo;
            public VisualElement fillEl;
            public float gainK;
            public VisualElement mark;
            public Label stamp;
            public VisualElement btns;
            public VisualElement ui;
            public Label skipTip;
            public FxCanvas trailCv;
            public FxCanvas fxCv;

            /// <summary>
            /// Starts a new roulette on the host with the same bonus and callback; this instance is
            /// not finished here.
            /// </summary>
            internal void Restart() {
                host.BonusRoulette(b, done);
            }

            internal string PickText(float v) {
                return PickOptions.Text((PickOption)pick, v, b.unit);
            }

            internal float Rnd() {
                return (float)rnd.NextDouble();
            }

            /// <summary>
            /// Uniform in [-0.5, 0.5); callers scale it, e.g. RndSigned() * 2 gives [-1, 1).
            /// </summary>
            internal float RndSigned() {
                return Rnd() - 0.5f;
            }

            /// <summary>
            /// Fraction of the window [a, a + d] that has elapsed, clamped to 0..1. For example, t
            /// = 1.6, a = 0.45 and d = 2.3 give 0.5.
            /// </summary>
            internal float Prog(float a, float d) {
                return Mathf.Clamp01((t - a) / d);
            }

            internal Vector3 OrbPos(int i, float tt) {
                // Every orb spins the same total angle on an ease-in-out over 0.45–2.75 s, fastest
                // mid-spin where the trails peak, with a small sine wobble on top.
                float a = baseA[i] + FIO((tt - 0.45f) / 2.3f) * total + Mathf.Sin(tt * 2f) * 0.02f;
                // Orbs travel an ellipse of 128 × 44 around (190, 288). z runs from 0 at the top
                // of the ellipse (sin = -1) to 1 at the bottom, and DrawTrails uses it for depth
                // sizing.
                return new Vector3(190f + Mathf.Cos(a) * 128f, 288f + Mathf.Sin(a) * 44f, (Mathf.Sin(a) + 1f) / 2f);
            }

            internal void Burst(float x, float y, int n, Color c1, float s0, float s1, float g, float life) {
                for (int i = 0; i < n; i++) {
                    float a = Rnd() * 6.283f;
                    float s = s0 + Rnd() * (s1 - s0);
                    // Upward speed gets an extra 0.3 × s, so bursts lean up. Lifetimes vary from
                    // 0.6 to 1.2 times life, and colors cycle white, c1, then their midpoint.
                    parts.Add(new FxQ {
                        x = x, y = y, vx = Mathf.Cos(a) * s, vy = Mathf.Sin(a) * s - s * 0.3f, g = g,
                        life = life * (0.6f + Rnd() * 0.6f), sz = 1.3f + Rnd() * 1.8f,
                        c = i % 3 == 0 ? Color.white : i % 3 == 1 ? c1 : Color.Lerp(c1, Color.white, 0.5f)
                    });
                }
            }

            internal void Finish() {
                if (done2) return;
                done2 = true;
                over.RemoveFromHierarchy();
                // The host fields are cleared only while they still point at this overlay, so a
                // newer effect's reference is left alone.
                if (host._roulette == over) host._roulette = null;
                if (host._gacha == over) host._gacha = null;
                done?.Invoke();
                host.ReopenAfterFx();
            }

            internal void Skip(ClickEvent e) {
                // Stopping propagation keeps the click from reaching elements beneath the overlay.
                e.StopPropagation();
                if (t >= 5.05f) { Finish(); return; }
                // The first click before 5.05 s jumps straight to the reveal at 5.05 and drops
                // particles, shakes and hit-stop; any click from then on finishes.
                if (!skipped) { skipped = true; t = 5.05f; parts.Clear(); shakes.Clear(); stopUntil = 0f; }
            }

            internal void SkipRight(PointerDownEvent e) {
                // A right press (button 1) closes the overlay only once the reveal time has been
                // reached.
                if (e.button == 1 && t >= 5.05f) Finish();
            }

            internal void DrawTrails(Painter2D p, float w, float h) {
                if (t <= 0.75f || t >= 2.75f) return;
                // Trails show only between 0.75 and 2.75 s. fade is sin(π × spin progress), which
                // peaks at t = 1.6, mid-spin.
                float fade = Mathf.Sin(Prog(0.45f, 2.3f) * Mathf.PI);
                for (int i = 0; i < 3; i++) {
                    for (int k = 1; k <= 6; k++) {
                        // Six ghost samples sit 0.018 s apart behind each orb. Each ghost is three
                        // stacked discs of radius 1.5, 1 and 0.5 × rad, so the centre reads
                        // denser. Alpha falls with age: k = 1 gets 0.08 × fade × 6/7.
                        Vector3 o = OrbPos(i, t - k * 0.018f);
                        float rad = Mathf.Lerp(18f, 32f, o.z) * 0.9f;
                        for (int g = 3; g >= 1; g--) {
                            p.fillColor = WithA(BonusCol[i], 0.08f * fade * (1f - k / 7f));
                            p.BeginPath();
                            p.Arc(new Vector2(o.x, o.y), rad * g / 2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
            }

            internal void DrawFront(Painter2D p, float w, float h) {
                float bob = Mathf.Sin(t * 1.8f) * 3f;
                float cy = SY + bob;
                if (t >= 3.45f) {
                    // Two rings start 0.15 s apart, and each expands over 0.8 s from radius 16 to
                    // 216 while its width thins from 4 to 1 and it fades.
                    for (int i = 0; i < 2; i++) {
                        float f = Prog(3.45f + i * 0.15f, 0.8f);
                        if (f <= 0f || f >= 1f) continue;
                        p.strokeColor = WithA(Color.Lerp(optColor, Color.white, 0.4f), 1f - f);
                        p.lineWidth = 3f * (1f - f) + 1f;
                        p.BeginPath();
                        p.Arc(new Vector2(SX, cy), 16f + 200f * FOut(f), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Stroke();
                    }
                    // Rays fade in over 0.3 s from 3.45 s and dim to 40 % from 4.85 s.
                    float ra = Prog(3.45f, 0.3f) * (1f - Prog(4.85f, 0.8f) * 0.6f);
                    // Fourteen wedges sit 0.449 rad apart, about one full turn. Each is drawn
                    // three times at lengths 50, 85 and 120, so the overlap brightens toward the
                    // centre.
                    for (int i = 0; i < 14; i++) {
                        for (int k = 0; k < 3; k++) {
                            float ang = t * 0.4f + i * 0.449f;
                            float len = 50f + 35f * k;
                            p.fillColor = WithA(optColor, 0.12f * ra);
                            p.BeginPath();
                            p.MoveTo(new Vector2(SX, cy));
                            p.LineTo(new Vector2(SX + Mathf.Cos(ang - 0.05f) * len, cy + Mathf.Sin(ang - 0.05f) * len));
                            p.LineTo(new Vector2(SX + Mathf.Cos(ang + 0.05f) * len, cy + Mathf.Sin(ang + 0.05f) * len));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                // Each particle is a core that shrinks to half size as it ages, plus a 2.3× halo
                // at 15 % of its alpha.
                foreach (FxQ q in parts) {
                    float a = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, a);
                    p.BeginPath();
                    p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + 0.5f * a), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                    p.fillColor = WithA(q.c, a * 0.15f);
                    p.BeginPath();
                    p.Arc(new Vector2(q.x, q.y), q.sz * 2.3f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
                if (t >= 3.75f) {
                    for (int i = 0; i < 10; i++) {
                        // Each star twinkles during one unit of a 1.5-unit phase cycle, about 1.1
                        // s visible out of every 1.67 s.
                        float ph = (t * 0.9f + i * 0.31f) % 1.5f;
                        if (ph > 1f) continue;
                        float ang = i * 2.4f;
                        // i * 17 % 40 evaluates as (i * 17) % 40; for example, i = 3 gives 51 % 40
                        // = 11, so dist = 81.
                        float dist = 70f + i * 17 % 40;
                        FxStar(p, 190f + Mathf.Cos(ang) * dist, 262f + Mathf.Sin(ang) * dist * 0.8f,
                            5f * Mathf.Sin(ph * Mathf.PI), ph * 2f, new Color(1f, 0.97f, 0.88f, Mathf.Sin(ph * Mathf.PI)));
                    }
                }
            }
        }
    }
}
