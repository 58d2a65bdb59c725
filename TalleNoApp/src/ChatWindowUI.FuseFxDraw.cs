/*
 * Draws and simulates a mould-casting effect with Painter2D: a metal pour stream, light beams from
 * cracks, sparks and debris, glints, steam, a halo or red ring, stars around a rising box, and
 * confetti. Tick receives the previous and current timeline time and the frame step, fires
 * one-shot events when the time crosses a threshold (prev < X && tt >= X), and moves particles.
 * The Draw methods only read the shared lists (parts, beams, glints, steam, confs) and t. The
 * burst flag picks dark, reddish debris and a dashed ring, while up adds a golden flash and
 * confetti.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ====== 黒鍋崩壊演出 ======
        private sealed partial class FuseFxScope
        {
            internal void DrawScorch(Painter2D p, float w, float h)
            {
                if (!burst || t < TBoom()) return;
                // Seeding with a fixed value makes the 60 scorch marks land in the same spots
                // every frame, so they stay still and do not flicker in place.
                var r2 = new System.Random(9); float e = FK(t, TBoom(), 0.9f);
                // Marks fall inside a 108 by 108 area. Alpha fades as e grows and pulses with
                // sin(t*9+i), so each mark flickers out of step with the others.
                for (int i = 0; i < 60; i++) { float x = (float)r2.NextDouble() * 108, y = (float)r2.NextDouble() * 108; p.fillColor = new Color(1, 0.27f, 0.12f, 0.55f * (1 - e * 0.6f) * (0.6f + 0.4f * Mathf.Sin(t * 9 + i))); FxRect(p, x, y, 2 + (float)r2.NextDouble() * 5, 1.5f); }
            }

            internal void DrawMain(Painter2D p, float w, float h)
            {
                // The stream stays visible 0.25 past TPourEnd so its tail has time to retract.
                if (t >= TPour() && t <= TPourEnd() + 0.25f)
                {
                    float rat = PourIn(t);
                    var c = Wob(LIP + new Vector2(6, 2), rat);
                    var vv = c + new Vector2(12, 16f);
                    var mpt = SPRUE;
                    // ip is the curve parameter of the stream's head and ic that of its tail, so
                    // the drawn piece grows from the lip and is later pulled in from behind.
                    float ip = FOut(FK(t, TPour(), 0.16f));
                    float ic = FK(t, TPourEnd(), 0.22f); ic *= ic;
                    float wd = 1 - FK(t, TPourEnd(), 0.22f) * 0.5f;
                    var pts = new Vector2[25];
                    // Samples the quadratic Bezier c→vv→mpt only between ic and ip. For example,
                    // with ic=0 and ip=0.5, pts[24] is the curve's midpoint.
                    for (int i = 0; i <= 24; i++) { float x = Mathf.Lerp(ic, ip, i / 24f); pts[i] = (1 - x) * (1 - x) * c + 2 * (1 - x) * x * vv + x * x * mpt; }
                    var body = MetalColor(t, 1f); var edge = MetalColor(t, 0.85f);
                    p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
                    // The wide translucent passes (26, then 15) form a soft glow under the solid
                    // stream. wd narrows every pass down to half width as the pour ends.
                    p.strokeColor = WithA(edge, 0.18f); p.lineWidth = 26 * wd; p.BeginPath(); for (int i = 0; i <= 24; i++) if (i == 0) p.MoveTo(pts[i]); else p.LineTo(pts[i]); p.Stroke();
                    p.strokeColor = WithA(edge, 0.3f); p.lineWidth = 15 * wd; p.BeginPath(); for (int i = 0; i <= 24; i++) if (i == 0) p.MoveTo(pts[i]); else p.LineTo(pts[i]); p.Stroke();
                    // Each segment is stroked on its own so the width can taper from 10 at the lip
                    // to 6.5 at the sprue.
                    for (int i = 1; i < pts.Length; i++) { p.strokeColor = Color.Lerp(edge, body, 0.3f); p.lineWidth = Mathf.Lerp(10f, 6.5f, i / 24f) * wd; p.BeginPath(); p.MoveTo(pts[i - 1]); p.LineTo(pts[i]); p.Stroke(); }
                    p.strokeColor = WithA(body, 0.85f); p.lineWidth = 3.4f * wd; p.BeginPath(); for (int i = 0; i <= 24; i++) if (i == 0) p.MoveTo(pts[i]); else p.LineTo(pts[i]); p.Stroke();
                    p.strokeColor = new Color(1, 1, 1, 0.45f); p.lineWidth = 1.6f * wd;
                    for (int i = 0; i < 4; i++)
                    {
                        // Four highlight dashes sit a quarter of the stream apart and travel along
                        // it 2.2 times per second. For example, at t=0 the dash i=1 maps
                        // 0.25*24=6, so it runs from pts[6] to pts[8]. The clamp and Min keep kk
                        // within 0..24.
                        int k = Mathf.Clamp((int)((t * 2.2f + i * 0.25f) % 1 * 24), 0, 23);
                        int kk = Mathf.Min(24, k + 2);
                        p.BeginPath(); p.MoveTo(pts[k]); p.LineTo(pts[kk]); p.Stroke();
                    }
                    // Four discs of radius 40, 30, 20 and 10, each at alpha 0.12, stack up so the
                    // splash glow is densest at the sprue.
                    for (int k = 4; k >= 1; k--) { p.fillColor = WithA(body, 0.12f); p.BeginPath(); p.Arc(mpt, 10f * k, 0, 360); p.Fill(); }
                }
                foreach (var b in beams)
                {
                    // k is the beam's 0..1 progress. Beams whose start time is still in the future
                    // or already past are skipped.
                    float k = (t - b.at) / b.life; if (k < 0 || k > 1) continue;
                    // sin(kπ) fades the beam in and out, peaking at k=0.5.
                    float fade = Mathf.Sin(k * Mathf.PI);
                    float len = b.len * (0.4f + 0.6f * FOut(k));
                    float hw = b.w * (1 - k * 0.5f);
                    var dir = new Vector2(Mathf.Cos(b.ang), Mathf.Sin(b.ang));
                    var nrm = new Vector2(-dir.y, dir.x);
                    var o = new Vector2(b.x, b.y);
                    for (int j = 0; j < 3; j++)
                    {
                        // Three nested triangles reach 0.45, 0.725 and 1.0 of len, and the shorter
                        // ones are mixed whiter, so the core of the beam looks brightest.
                        float l = len * (0.45f + 0.275f * j);
                        p.fillColor = WithA(Color.Lerp(rc, Color.white, 0.6f - j * 0.2f), 0.28f * fade);
                        p.BeginPath(); p.MoveTo(o + nrm * hw); p.LineTo(o + dir * l); p.LineTo(o - nrm * hw); p.ClosePath(); p.Fill();
                    }
                }
                foreach (var q in parts)
                {
                    // life runs from 1 down to 0 as the particle ages. It sets the alpha and, for
                    // round particles, shrinks the radius to half.
                    float life = 1 - q.age / q.life;
                    if (q.dull) { p.fillColor = WithA(q.c, life); FxRect(p, q.x, q.y, q.sz, q.sz); }
                    else
                    {
                        p.fillColor = WithA(q.c, life); p.BeginPath(); p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + life * 0.5f), 0, 360); p.Fill();
                        // A faint disc of twice the radius gives sparks a halo. Dull debris is
                        // drawn as plain squares with no halo.
                        p.fillColor = WithA(q.c, life * 0.12f); p.BeginPath(); p.Arc(new Vector2(q.x, q.y), q.sz * 2, 0, 360); p.Fill();
                    }
                }
                foreach (var g in glints)
                {
                    // The z component of a glint holds its spawn time, and a glint lasts 0.5.
                    float k = (t - g.z) / 0.5f; if (k < 0 || k > 1) continue;
                    FxStar(p, g.x, g.y, 8 * Mathf.Sin(k * Mathf.PI), k * 3, new Color(1, 0.99f, 0.9f, Mathf.Sin(k * Mathf.PI)));
                }
                foreach (var s in steam)
                {
                    float k = (t - s.at) / s.life; if (k < 0 || k > 1) continue;
                    // The radius grows 34 over the puff's life. Its position is computed from
                    // spawn velocity times age, not stored, so Tick never moves steam.
                    float rad = s.r0 + k * 34;
                    float age = t - s.at;
                    var col = s.dark ? new Color(0.12f, 0.09f, 0.085f) : new Color(0.92f, 0.93f, 0.95f);
                    // Six concentric discs drawn from largest to smallest overlap, so the puff is
                    // densest at its centre.
                    for (int j = 6; j >= 1; j--)
                    {
                        p.fillColor = WithA(col, (s.dark ? 0.09f : 0.05f) * (1 - k));
                        p.BeginPath(); p.Arc(new Vector2(s.x + s.vx * age, s.y + s.vy * age), rad * j / 6f, 0, 360); p.Fill();
                    }
                }
            }

            internal void DrawHalo(Painter2D p, float w, float h)
            {
                // Before TBreak, and in the burst outcome, no rays are drawn. The only thing this
                // branch may draw is the red dashed ring, which expands from radius 20 toward 220
                // and fades out over the 0.8 after the break.
                if (t < TBreak() || burst)
                {
                    if (t >= TBreak() && burst)
                    {
                        float f = FK(t - TBreak(), 0, 0.8f);
                        if (f < 1)
                        {
                            p.strokeColor = new Color(0.88f, 0.22f, 0.22f, 1 - f); p.lineWidth = 3;
                            // Each dash spans 14 of every 22.5 degrees, 16 dashes around the circle.
                            for (int i = 0; i < 16; i++) { float a0 = i * 22.5f; p.BeginPath(); p.Arc(MC, 20 + 200 * FOut(f), a0, a0 + 14); p.Stroke(); }
                        }
                    }
                    return;
                }
                var box = BoxPos();
                // Rays brighten after TRise and shine at 70% strength when up is false.
                float lit = FK(t, TRise(), 0.5f) * (up ? 1 : 0.7f);
                int rays = up ? 26 : 18; float sa = t * 0.35f;
                for (int i = 0; i < rays; i++)
                    for (int k = 0; k < 3; k++)
                    {
                        float a = sa + i * 6.283f / rays;
                        // Half-widths cycle through 0.05, 0.07 and 0.09 radians because i*7%3
                        // gives 0, 1, 2, 0, ...
                        float da = 0.05f + 0.02f * (i * 7 % 3);
                        // Three overlapping fans of length 80, 150 and 220 per ray make the light
                        // brighter near the box.
                        float len = 80 + 70 * k;
                        p.fillColor = WithA(Color.Lerp(rc, Color.white, 0.3f), 0.16f * lit);
                        p.BeginPath(); p.MoveTo(box); p.LineTo(box + new Vector2(Mathf.Cos(a - da), Mathf.Sin(a - da)) * len); p.LineTo(box + new Vector2(Mathf.Cos(a + da), Mathf.Sin(a + da)) * len); p.ClosePath(); p.Fill();
                    }
                // A single bright ring spreads from radius 20 toward 280 and thins out over 0.7
                // after the break.
                float bang = FK(t - TBreak(), 0, 0.7f);
                if (bang < 1) { p.strokeColor = WithA(Color.Lerp(rc, Color.white, 0.5f), 1 - bang); p.lineWidth = 4 * (1 - bang) + 1; p.BeginPath(); p.Arc(MC, 20 + 260 * FOut(bang), 0, 360); p.Stroke(); }
            }

            internal void DrawStars(Painter2D p, float w, float h)
            {
                if (t < TRise() || burst) return;
                var box = BoxPos();
                for (int i = 0; i < 12; i++)
                {
                    // Each star repeats on a 1.6 phase cycle and is shown only for the first 1.0
                    // of it. At 0.9 phase per second it is visible about 1.1 s out of every 1.8 s.
                    float t2 = (t * 0.9f + i * 0.37f) % 1.6f; if (t2 > 1) continue;
                    // The angle steps by 2.4 radians, and i*13%50 scatters the distance, for
                    // example 70 at i=0 and 72 at i=4. The 0.8 factor on y flattens the ring into
                    // an ellipse.
                    float ang = i * 2.4f, d = 70 + i * 13 % 50;
                    FxStar(p, box.x + Mathf.Cos(ang) * d, box.y + Mathf.Sin(ang) * d * 0.8f, 7 * Mathf.Sin(t2 * Mathf.PI), t2 * 2, new Color(1, 0.97f, 0.86f, Mathf.Sin(t2 * Mathf.PI)));
                }
            }

            internal void DrawConfetti(Painter2D p, float w, float h)
            {
                foreach (var c in confs)
                {
                    // Confetti waits until its start time and is no longer drawn once it falls 20
                    // past the bottom edge.
                    if (t < c.at || c.y > h + 20) continue;
                    float ca = Mathf.Cos(c.r), sa = Mathf.Sin(c.r);
                    var v = new Vector2(c.x, c.y);
                    p.fillColor = c.c; p.BeginPath();
                    // The four corners of a 7 by 11 rectangle, rotated by c.r around the piece's
                    // position.
                    p.MoveTo(v + new Vector2(-ca * 3.5f + sa * 5.5f, -sa * 3.5f - ca * 5.5f));
                    p.LineTo(v + new Vector2(ca * 3.5f + sa * 5.5f, sa * 3.5f - ca * 5.5f));
                    p.LineTo(v + new Vector2(ca * 3.5f - sa * 5.5f, sa * 3.5f + ca * 5.5f));
                    p.LineTo(v + new Vector2(-ca * 3.5f - sa * 5.5f, -sa * 3.5f + ca * 5.5f));
                    p.ClosePath(); p.Fill();
                }
            }

            internal Vector2 BoxPos()
            {
                float k = FBack(FK(t, TRise(), 0.65f));
                // Moves from MC to (190, 232) over 0.65 after TRise. Once that move is done it
                // bobs ±3 vertically at 2.4 radians per second.
                return new Vector2(Mathf.Lerp(MC.x, 190, k), Mathf.Lerp(MC.y, 286 - 54, k) + (t > TRise() + 0.65f ? Mathf.Sin((t - TRise()) * 2.4f) * 3 : 0));
            }

            internal void Tick(float prev, float tt, float dt)
            {
                // Drop i lands 0.42 after its release time TDrop + i*GAP. On landing it counts up
                // landed, splashes, adds a ripple, kicks the wobble and shakes the view, all more
                // weakly when lots > 1.
                for (int i = 0; i < N; i++)
                {
                    float td = TDrop + i * GAP + 0.42f;
                    // Odd and even drops kick the wobble in opposite directions, so the mould
                    // rocks back and forth.
                    if (prev < td && tt >= td) { landed++; var src = Wob(OPEN + new Vector2(0, 4), 0); Burst(src.x + RandSigned() * 20, src.y, lots > 1 ? 3 : 7, MetalColor(tt, 1), MetalColor(tt, .8f), 60f, 200, 900, .6f); ripples.Add(new Vector2(RandSigned() * 24, tt)); wobV += (i % 2 == 1 ? 0.6f : -0.6f) * (lots > 1 ? 0.3f : 1); Shake(lots > 1 ? 0.6f : 1.6f, 0.12f); }
                }
                // Damped spring with stiffness 90 and damping 6. Velocity is updated first and
                // then used to move wob.
                wobV += -wob * 90 * dt - wobV * 6 * dt; wob += wobV * dt;
                float a = Glow(tt);
                // Each spawn chance scales with dt, so the rate per second stays about the same at
                // any frame rate. For example, at 60 fps with a=1, the ember check at 24*a
                // succeeds with chance 0.4 per frame.
                if (tt < TPourEnd() && a > 0.5f && Rand01() < dt * 26 * a) bubbles.Add(new Vector3(RandSigned() * 70, 1.5f, tt));
                // These embers get g=-20, so they drift upward, and the particle update below also
                // sways them sideways.
                if (tt < TPourEnd() + 0.3f && Rand01() < dt * 24 * a) { var h2 = Wob(OPEN, PourIn(tt)); parts.Add(new FxQ { x = h2.x + RandSigned() * 60f, y = h2.y, vx = RandSigned() * 30, vy = -50 - Rand01() * 60f, g = -20, life = 1.1f + Rand01(), sz = 1 + Rand01() * 1.6f, c = MetalColor(tt, 0.9f) }); }
                // Ambient sparks rise from y=560 across a 460-wide band through the whole effect.
                if (Rand01() < dt * 5) parts.Add(new FxQ { x = -40 + Rand01() * 460, y = 560, vx = RandSigned() * 10f, vy = -25 - Rand01() * 25, g = 0, life = 3 + Rand01() * 2, sz = 1 + Rand01(), c = new Color(1, 0.6f, 0.25f, 0.7f) });
                if (built && tt > TPour() + 0.15f && tt < TPourEnd())
                {
                    if (Rand01() < dt * 40) Burst(SPRUE.x + RandSigned() * 8, SPRUE.y, 2, MetalColor(tt, 1), MetalColor(tt, .85f), 40, 150, 900, .5f);
                    if (GlintOn(tt) && Rand01() < dt * 30) glints.Add(new Vector3(MC.x - 54 + Rand01() * 108, MC.y - 54 + 108 * (1 - RiseK(tt)) + Rand01() * 108 * RiseK(tt), tt));
                    if (SteamOn(tt) && Rand01() < dt * 14) steam.Add(new FxSteam { x = MC.x + RandSigned() * 80, y = MC.y - 40 + Rand01() * 50, vx = RandSigned() * 16f, vy = -30 - Rand01() * 30, r0 = 6 + Rand01() * 8, at = tt, life = 1.2f, dark = true });
                }
                // Both lip events pause time (Stop), shake, and spray from the sprue. The gold or
                // dark colours depend on which outcome is active.
                if (up && prev < TUpLip() && tt >= TUpLip()) { Stop(0.26f); Flash(new Color(1, .84f, .42f), 0.5f, 0.45f); Shake(5, 0.35f); Burst(SPRUE.x, SPRUE.y + 30, 30, new Color(1, .96f, .78f), new Color(1, .82f, .29f), 120, 320, 500, .9f); }
                if (burst && prev < TBurstLip() && tt >= TBurstLip()) { Stop(0.16f); Shake(3, 0.3f); Burst(SPRUE.x, SPRUE.y + 20, 14, new Color(.48f, .1f, .04f), new Color(.16f, .1f, .08f), 60f, 200, 700, 0.7f); }
                if (prev < TBoom() && tt >= TBoom())
                {
                    // Steam start times spread 0.5 into the future, so the puffs appear one after
                    // another and not all at once.
                    for (int k = 0; k < 18; k++) steam.Add(new FxSteam { x = MC.x - 50 + Rand01() * 100, y = MC.y - 70 + Rand01() * 90, vx = RandSigned() * 20, vy = -30 - Rand01() * 40, r0 = 8 + Rand01() * 12, at = tt + Rand01() * 0.5f, life = 1.3f + Rand01() * 0.6f, dark = burst });
                    Burst(MC.x, MC.y - 30, 16, burst ? new Color(0.54f, 0.16f, 0.06f) : new Color(1, 0.7f, 0.35f), burst ? new Color(0.23f, 0.13f, 0.1f) : new Color(1, 0.88f, 0.63f), 30, 110, 300, 0.5f);
                }
                // Crack stage st pauses 0.055, 0.07 or 0.085 and shakes 1.5, 2.7 or 3.9. It shakes
                // loose some debris from the ends of its cracks and fires 3, 5 or 7 beams from
                // randomly chosen cracks.
                for (int st = 1; st <= 3; st++)
                {
                    float ts = TCrack(st);
                    if (prev < ts && tt >= ts)
                    {
                        Stop(0.055f + (st - 1) * 0.015f);
                        Shake(1.5f + (st - 1) * 1.2f, 0.22f);
                        var hit = cracks.FindAll(c => c.st == st);
                        foreach (var c in hit)
                        {
                            if (Rand01() < 0.45f) for (int q = 0; q < 3; q++) parts.Add(new FxQ { x = MOLD.x + c.x2, y = MOLD.y + c.y2, vx = RandSigned() * 160, vy = -40 - Rand01() * 120, g = 900, life = 0.6f, sz = 1.5f + Rand01() * 2.5f, c = Rand01() < 0.5f ? (Color)new Color32(216, 184, 138, 255) : new Color32(138, 106, 68, 255), dull = true });
                        }
                        // The Count > 0 check stops beam spawning when no crack belongs to this
                        // stage.
                        for (int q = 0; q < 3 + (st - 1) * 2 && hit.Count > 0; q++)
                        {
                            var r = hit[rnd.Next(hit.Count)];
                            float mx = MOLD.x + (r.x1 + r.x2) / 2, my = MOLD.y + (r.y1 + r.y2) / 2;
                            float dx = r.x2 - r.x1, dy = r.y2 - r.y1;
                            float len = Mathf.Max(0.01f, Mathf.Sqrt(dx * dx + dy * dy));
                            // The beam direction (cos, sin) works out to (-dy, dx)/len, which is
                            // perpendicular to the crack. The 0.01 floor on len avoids dividing by
                            // zero for a crack of zero length.
                            float ang = Mathf.Atan2(dx / len, -dy / len);
                            // If the perpendicular points back toward (MC.x, MC.y - 20), the beam
                            // is turned by π so that it shines outward.
                            if ((mx - MC.x) * Mathf.Cos(ang) + (my - MC.y + 20) * Mathf.Sin(ang) < 0) ang += Mathf.PI;
                            beams.Add(new FxBeam { x = mx, y = my, ang = ang, len = 50 + Rand01() * 70, w = 3 + Rand01() * 3, at = tt, life = 0.45f });
                        }
                    }
                }
                // During the 0.3 before the break, beams flicker from random crack ends, aimed
                // away from the same point as the stage beams.
                if (tt > TBreak() - 0.3f && tt < TBreak() && Rand01() < dt * 40)
                {
                    var ct = cracks[rnd.Next(cracks.Count)];
                    float rx = MOLD.x + ct.x2, ry = MOLD.y + ct.y2;
                    beams.Add(new FxBeam { x = rx, y = ry, ang = Mathf.Atan2(ry - MC.y + 20, rx - MC.x), len = 70 + Rand01() * 90, w = 3 + Rand01() * 4, at = tt, life = 0.35f });
                }
                if (prev < TBreak() && tt >= TBreak())
                {
                    Stop(0.13f); Shake(7, 0.45f);
                    if (burst)
                    {
                        Flash(new Color(0.47f, 0.08f, 0.04f), 0.45f, 0.5f);
                        Burst(MC.x, MC.y, 30, new Color(0.88f, 0.22f, 0.22f), new Color(0.35f, 0.1f, 0.06f), 120, 380, 700, 0.9f);
                        for (int k = 0; k < 22; k++) steam.Add(new FxSteam { x = MC.x + RandSigned() * 180, y = MC.y + RandSigned() * 110, vx = RandSigned() * 60f, vy = -20 - Rand01() * 50, r0 = 14 + Rand01() * 16f, at = tt + Rand01() * 0.2f, life = 1.8f + Rand01() * 0.8f, dark = true });
                    }
                    else
                    {
                        Flash(Color.white, 0.85f, 0.4f);
                        Burst(MC.x, MC.y, 40, rc, Color.Lerp(rc, Color.white, 0.5f), 150, 460, 380, 0.9f);
                    }
                    // The break throws 70 dark shards in the burst outcome and 40 lighter ones
                    // otherwise. All use g=1100 and a 0.9 life.
                    for (int k = 0; k < (burst ? 70 : 40); k++)
                        parts.Add(new FxQ { x = MOLD.x + Rand01() * 250, y = MOLD.y + Rand01() * 171, vx = RandSigned() * 400, vy = -Rand01() * 300, g = 1100, life = 0.9f, sz = 2 + Rand01() * (burst ? 5 : 3), c = burst ? (Rand01() < 0.5f ? (Color)new Color32(29, 20, 17, 255) : new Color32(58, 26, 18, 255)) : (Rand01() < 0.5f ? (Color)new Color32(176, 138, 90, 255) : new Color32(110, 84, 54, 255)), dull = true });
                }
                // The burst outcome gets two aftershocks, at 0.32 and 0.8 after the break.
                if (burst && prev < TBreak() + 0.32f && tt >= TBreak() + 0.32f) { Shake(4, 0.25f); Burst(MC.x, MC.y + 90, 16, new Color(0.16f, 0.1f, 0.08f), new Color(0.35f, 0.16f, 0.09f), 40, 140, 900, 0.6f); }
                if (burst && prev < TBreak() + 0.8f && tt >= TBreak() + 0.8f)
                {
                    Burst(MC.x, MC.y + 40, 10, new Color(0.88f, 0.22f, 0.22f), new Color(1, 0.48f, 0.29f), 30, 90, 500, 0.5f);
                    for (int k = 0; k < 8; k++) steam.Add(new FxSteam { x = MC.x + RandSigned() * 40, y = MC.y + 44, vx = RandSigned() * 20, vy = -30 - Rand01() * 30, r0 = 10f + Rand01() * 10f, at = tt, life = 1.6f, dark = true });
                }
                // Confetti spans the overlay's current layout width and starts 20–80 above the
                // top. The five colours repeat in order, and start times spread over 0.3.
                if (up && prev < TRise() + 0.5f && tt >= TRise() + 0.5f)
                {
                    Flash(new Color(1, .84f, .42f), 0.35f, 0.5f);
                    var cc = new Color32[] { new Color32(255, 201, 60, 255), new Color32(224, 57, 57, 255), new Color32(79, 179, 232, 255), new Color32(47, 168, 79, 255), new Color32(155, 107, 224, 255) };
                    float cw = over.layout.width;
                    for (int i = 0; i < 80; i++) confs.Add(new FxConf { x = Rand01() * cw, y = -20 - Rand01() * 60f, vx = RandSigned() * 60f, vy = 120 + Rand01() * 160, r = Rand01() * 6, w = RandSigned() * 12, c = cc[i % 5], at = tt + Rand01() * 0.3f });
                }
                // The loop walks backward so that RemoveAt does not skip the next particle. The
                // updated values are written back with parts[i] = q before the age check.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    var q = parts[i];
                    // Multiplying vx by 0.2^dt keeps 20% of the horizontal speed per second,
                    // whatever the frame step.
                    q.age += dt; q.vy += q.g * dt; q.x += q.vx * dt; q.y += q.vy * dt; q.vx *= Mathf.Pow(0.2f, dt);
                    if (q.g < 0) q.x += Mathf.Sin(q.age * 3 + i) * 14 * dt;
                    parts[i] = q;
                    if (q.age >= q.life) parts.RemoveAt(i);
                }
                // Confetti moves and spins only once its start time has passed. It is never
                // removed here, only hidden when drawn.
                for (int i = 0; i < confs.Count; i++) { var cf = confs[i]; if (tt >= cf.at) { cf.x += cf.vx * dt; cf.y += cf.vy * dt; cf.r += cf.w * dt; confs[i] = cf; } }
                // Each list is trimmed from the front, so the oldest entries go first. This keeps
                // at most 80 steam puffs, 60 glints, 60 beams and 40 bubbles.
                if (steam.Count > 80) steam.RemoveRange(0, steam.Count - 80);
                if (glints.Count > 60) glints.RemoveRange(0, glints.Count - 60);
                if (beams.Count > 60) beams.RemoveRange(0, beams.Count - 60);
                if (bubbles.Count > 40) bubbles.RemoveRange(0, bubbles.Count - 40);
            }
        }
    }
}
