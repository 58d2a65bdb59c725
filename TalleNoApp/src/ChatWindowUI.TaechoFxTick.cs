/*
 * Drives a timed Taecho reveal effect and holds the state of a title-claim effect. Each Tick turns
 * capped real time into an effect clock t, which stands still during hit-stops. It fires one-shot
 * events through StepEvents by checking which scheduled times fall between the previous and the
 * new clock, then lays out overlay elements from t and marks three canvases for repaint. PaintRays
 * and PaintParticles draw from the same clock and particle list that Tick and StepEvents advance.
 * The outcome (ok) only matters once the result has arrived and Build has run, so most branches
 * check built first.
 */
using System.Collections.Generic;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        private sealed partial class TaechoFxScope {
            /// <summary>
            /// Draws vector rays around the stage point (190, 262): an 11-spoke burst that grows
            /// between impact and reveal, then, after a successful reveal, three expanding rings
            /// and a slow 20-spoke halo.
            /// </summary>
            internal void PaintRays(Painter2D p, float w, float h) {
                if (!built) return;
                if (ok && t >= ImpactTime() && t < RevealTime() + 0.2f) {
                    float k = FK(t, ImpactTime(), RevealTime() - ImpactTime());
                    // Each spoke is drawn twice: a longer, wider LAVA wedge at low alpha and a
                    // shorter, narrower GOLD wedge at higher alpha. Both fade in over the first
                    // 0.15 s after impact.
                    for (int i = 0; i < 11; i++) for (int dual = 0; dual < 2; dual++) {
                        // The sine terms add a fixed per-spoke offset to angle and length, so
                        // spokes look uneven but stay stable from frame to frame. The t term turns
                        // the whole burst at 0.7 rad/s.
                        float a = i * 6.283f / 11f + t * 0.7f + Mathf.Sin(i * 3.1f) * 0.3f;
                        float len = (60f + 170f * k) * (0.7f + 0.3f * Mathf.Sin(i * 1.7f)) * (dual == 0 ? 1f : 0.6f);
                        float sp = (0.03f + 0.03f * k) * (dual == 0 ? 1.6f : 0.7f);
                        p.fillColor = WithA(dual == 0 ? LAVA : GOLD, (dual == 0 ? 0.28f : 0.6f) * FK(t, ImpactTime(), 0.15f));
                        p.BeginPath();
                        p.MoveTo(new Vector2(190f, 262f));
                        p.LineTo(new Vector2(190f + Mathf.Cos(a - sp) * len, 262f + Mathf.Sin(a - sp) * len));
                        p.LineTo(new Vector2(190f + Mathf.Cos(a + sp) * len, 262f + Mathf.Sin(a + sp) * len));
                        p.ClosePath();
                        p.Fill();
                    }
                }
                if (ok && t >= RevealTime()) {
                    float u = t - RevealTime();
                    for (int i = 0; i < 3; i++) {
                        // The rings start 0.14 s apart and each lasts 0.9 s. A ring whose progress
                        // is still 0 or already 1 is not drawn.
                        float r = FK(u, i * 0.14f, 0.9f);
                        if (r <= 0 || r >= 1) continue;
                        p.strokeColor = WithA(i == 1 ? GOLD : LAVAL, 1f - r);
                        // Stroke width thins from 6 at the ring's start to 1 at its end, while
                        // alpha falls from 1 to 0.
                        p.lineWidth = 5f * (1f - r) + 1f;
                        p.BeginPath();
                        p.Arc(new Vector2(190f, 262f), 30f + 280f * FOut(r), Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                        p.Stroke();
                    }
                    float kk = FK(u, 0.1f, 0.6f);
                    for (int i = 0; i < 20; i++) {
                        // Every third spoke is GOLD and the spokes cycle through lengths 150, 190
                        // and 230. The set turns at 0.25 rad/s.
                        float a = t * 0.25f + i * 6.283f / 20f; float len = 150f + 40f * (i % 3); float sp = 0.035f;
                        p.fillColor = WithA(i % 3 == 0 ? GOLD : LAVA, 0.12f * kk);
                        p.BeginPath();
                        p.MoveTo(new Vector2(190f, 262f));
                        p.LineTo(new Vector2(190f + Mathf.Cos(a - sp) * len, 262f + Mathf.Sin(a - sp) * len));
                        p.LineTo(new Vector2(190f + Mathf.Cos(a + sp) * len, 262f + Mathf.Sin(a + sp) * len));
                        p.ClosePath();
                        p.Fill();
                    }
                }
            }
            /// <summary>
            /// Alpha falls linearly with age, from 1 at spawn to 0 at life. Dull particles are one
            /// square of side 2·sz. The others get a 1.2·sz core plus a 3.2·sz halo at 18% of that
            /// alpha.
            /// </summary>
            internal void PaintParticles(Painter2D p, float w, float h) {
                foreach (var q in parts) {
                    float lf = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, lf);
                    if (q.dull) { FxRect(p, q.x - q.sz, q.y - q.sz, q.sz * 2f, q.sz * 2f); continue; }
                    FxRect(p, q.x - q.sz * 0.6f, q.y - q.sz * 0.6f, q.sz * 1.2f, q.sz * 1.2f);
                    p.fillColor = WithA(q.c, lf * 0.18f);
                    FxRect(p, q.x - q.sz * 1.6f, q.y - q.sz * 1.6f, q.sz * 3.2f, q.sz * 3.2f);
                }
            }
            /// <summary>
            /// Each event fires on the frame where its time t0 satisfies prev &lt; t0 &lt;= tt, so
            /// it fires once as the clock crosses it. A clock that does not advance, as in a
            /// hit-stop, fires nothing.
            /// </summary>
            internal void StepEvents(float prev, float tt, float dt) {
                // Each of the three lights is absorbed 0.5 s after its beat, giving a small cyan
                // burst and shake.
                for (int i = 0; i < 3; i++) { float b = beats[i] + 0.5f; if (prev < b && tt >= b) { Burst(190f, 262f, 16, CYAN, Color.white, 40f, 170f, 0, 0.5f, false); Shake(2.0f, 0.15f); } }
                // Later pulses shake harder: amplitude grows by 3 for every second after the first
                // pulse.
                foreach (float b in pulses) { if (prev < b && tt >= b) { Shake(2.5f + (b - pulses[0]) * 3f, 0.25f); HitStop(0.04f); Flash(new Color(1f, 0.3f, 0.1f), 0.14f, 0.35f); Burst(190f, 262f, 10, LAVAL, GOLD, 40f, 140f, 0, 0.45f, false); } }
                // Success reveal: a long hit-stop, a heavy shake, a warm flash and two bursts. The
                // core is then split into 150 shards, each placed on the 150×150 core box centred
                // at (190, 262).
                if (built && ok && prev < RevealTime() && tt >= RevealTime()) {
                    HitStop(0.16f); Shake(12f, 0.55f); Flash(new Color(1f, 0.86f, 0.66f), 0.6f, 0.45f);
                    Burst(190f, 262f, 90, GOLD, LAVAL, 160f, 560f, 260f, 1.1f, false);
                    Burst(190f, 262f, 40, Color.white, LAVA, 80f, 300f, 60f, 0.8f, false);
                    shards = PrismShards(coreB, 150, LAVAL);
                    foreach (var s in shards) { s.el = FxEl(shardBox, s.tex); FxPlace(s.el, 115f, 187f, 150f, 150f); s.el.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(s.sx, s.sy)); }
                }
                // Failure collapse, 0.5 s after impact. Grey dull particles fall under gravity,
                // and the core breaks into greyed, tinted shards.
                if (built && !ok && prev < ImpactTime() + 0.5f && tt >= ImpactTime() + 0.5f) {
                    Shake(6f, 0.4f); HitStop(0.06f);
                    for (int i = 0; i < 50; i++) parts.Add(new FxQ { x = 190f + RandSigned() * 110f, y = 262f + RandSigned() * 110f, vx = RandSigned() * 60f, vy = 20f + Rand01() * 60f, g = 80f, life = 1.6f + Rand01(), sz = 1.2f + Rand01() * 1.4f, c = Color.Lerp(new Color(0.3f, 0.26f, 0.25f), new Color(0.55f, 0.5f, 0.48f), Rand01()), dull = true });
                    shards = PrismShards(coreA, 150, new Color(0.35f, 0.3f, 0.3f));
                    foreach (var s in shards) { s.el = FxEl(shardBox, s.tex); FxPlace(s.el, 115f, 187f, 150f, 150f); s.el.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(s.sx, s.sy)); s.el.style.unityBackgroundImageTintColor = new Color(0.45f, 0.4f, 0.4f, 1f); }
                }
                // Ambient embers rise from the bottom edge at about 7/s, or 30/s after a
                // successful reveal. At most one spawns per frame, so with dt capped at 0.05 the
                // higher rate is limited by the frame rate.
                if (Rand01() < dt * (built && ok && tt >= RevealTime() ? 30f : 7f)) parts.Add(new FxQ { x = 20f + Rand01() * 340f, y = 560f, vx = RandSigned() * 14f, vy = -40f - Rand01() * 60f, g = 0f, life = 3f + Rand01() * 2f, sz = 0.9f + Rand01() * 1.1f, c = Rand01() < 0.5f ? LAVA : GOLD });
                // Iterating backwards keeps RemoveAt from skipping the next particle. Velocity is
                // updated before position. Horizontal speed keeps 40% per second via 0.4^dt, which
                // does not depend on frame rate.
                for (int i = parts.Count - 1; i >= 0; i--) {
                    var q = parts[i]; q.age += dt; q.vy += q.g * dt; q.x += q.vx * dt; q.y += q.vy * dt; q.vx *= Mathf.Pow(0.4f, dt); parts[i] = q;
                    if (q.age >= q.life) parts.RemoveAt(i);
                }
            }
            /// <summary>
            /// One frame of the effect. It must run every frame until Close, since all timing and
            /// layout come from t here.
            /// </summary>
            internal void Tick() {
                // A null panel means the overlay has left the panel, so the effect shuts itself
                // down.
                if (over.panel == null) { Close(); return; }
                float realNow = Time.realtimeSinceStartup;
                // Real time is capped at 0.05 s per frame so a stall cannot jump the animation.
                // During a hit-stop, dt is 0 and that real time is dropped, not caught up later.
                float realDelta = Mathf.Min(0.05f, realNow - lastReal);
                lastReal = realNow;
                float dt = realNow < stopUntil ? 0f : realDelta;
                // The request is sent once, 0.3 s into the effect.
                if (!sent && t >= 0.3f) { sent = true; send?.Invoke(); }
                // If the result has not arrived by just before impact, the time spent is counted.
                // After more than 6 s of waiting the effect closes.
                if (!owner._ascGot && t + dt >= ImpactTime() - 0.05f) { wait += dt; if (wait > 6f) { Close(); return; } }
                if (owner._ascGot && !built) Build();
                // Skipping is honoured only after the result has been built, since the end state
                // depends on it. Jumping straight to the button time clears particles, flashes and
                // shakes and zeroes this frame's delta, so nothing scheduled between the old and
                // new time is replayed by StepEvents.
                if (skipReq && built) { skipReq = false; if (t < EndTime()) { t = EndTime(); parts.Clear(); flashes.Clear(); shakes.Clear(); stopUntil = 0f; dt = 0f; fired.Add("skip"); } }
                float prev = t; t += dt;
                StepEvents(prev, t, dt);
                var r = over.layout; float w = r.width, h = r.height; if (w <= 0) return;
                float sx = 0f, sy = 0f;
                // Each shake is (amplitude, start, duration) and decays linearly over its
                // duration. Overlapping shakes add up.
                foreach (var s in shakes) { float u = (t - s.Item2) / s.Item3; if (u >= 0f && u < 1f) { sx += RandSigned() * 2f * s.Item1 * (1f - u); sy += RandSigned() * 2f * s.Item1 * (1f - u); } }
                // Places the stage point (190, 320) at the overlay centre, plus the shake offset.
                cam.style.translate = new StyleTranslate(new Translate(w / 2f - 190f + sx, h / 2f - 320f + sy));
                float sT = FK(t, 0f, 0.5f);
                float plsU = PoolFill(t), cDim = CoreBeat(t);
                // The dim layer eases from 0.7 to 0.15 over the first 0.5 s, then brightens with
                // the pool fill.
                dim.style.opacity = 0.55f * (1 - sT) + 0.15f + 0.15f * plsU;
                poolGlow.style.unityBackgroundImageTintColor = WithA(LAVA, (0.35f + 0.25f * Mathf.Sin(t * 5f) * 0.3f + 0.3f * plsU) * sT);
                // Each light shrinks to 40% of 56 px and fades during the 0.5 s after its beat,
                // then is hidden.
                for (int i = 0; i < 3; i++) {
                    float fl = FK(t, beats[i], 0.5f);
                    bool vis = fl < 1f;
                    matEl[i].style.display = matGlow[i].style.display = vis ? DisplayStyle.Flex : DisplayStyle.None;
                    if (!vis) continue;
                    var mp = MatPos(i, t); float ms = 56f * (1f - 0.6f * fl);
                    FxPlace(matEl[i], mp.x - ms / 2f, mp.y - ms / 2f, ms, ms);
                    matEl[i].style.opacity = sT * (1 - fl);
                    float gS = 96f; FxPlace(matGlow[i], mp.x - gS / 2f, mp.y - gS / 2f, gS, gS);
                    matGlow[i].style.unityBackgroundImageTintColor = WithA(CYAN, (0.4f + 0.4f * fl) * sT * (1 - fl * 0.5f));
                }
                // The core appears at 1.8 s. It is hidden after a successful reveal or once the
                // failure collapse has started.
                float coreAppear = FK(t, 1.8f, 0.45f);
                float crshU = built && !ok ? FK(t, ImpactTime(), 0.5f) : 0f;
                float revU = built && ok && t >= RevealTime() ? 1f : 0f;
                float condU = built && !ok && t >= ImpactTime() + 0.5f ? 1f : 0f;
                bool coreShown = coreAppear > 0 && revU == 0 && condU == 0;
                coreBox.style.display = coreShown ? DisplayStyle.Flex : DisplayStyle.None;
                if (coreShown) {
                    // During its 0.45 s entrance the scale overshoots towards 1.06 and settles by
                    // 0.06 from 2.1 s. On success it also swells by up to 6% between impact and
                    // reveal.
                    float scale = (coreAppear < 1f ? Mathf.Lerp(0.2f, 1.06f, FOut(coreAppear)) - 0.06f * FK(t, 2.1f, 0.2f) : 1f)
                        * (1f + 0.08f * cDim) + (built && ok ? 0.06f * FK(t, ImpactTime(), RevealTime() - ImpactTime()) : 0f);
                    // The core trembles up to 3 px while building to a successful reveal. It
                    // trembles 1.2 px while the result is still awaited past impact.
                    float jit = (built && ok ? FK(t, ImpactTime(), RevealTime() - ImpactTime()) * 3f : 0f)
                              + (!built && t > ImpactTime() ? 1.2f : 0f);
                    coreBox.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
                    coreBox.style.translate = new StyleTranslate(new Translate(RandSigned() * jit, Mathf.Sin(t * 1.6f) * 3f));
                    coreBox.style.opacity = FK(t, 1.8f, 0.2f);
                    coreBEl.style.opacity = Mathf.Clamp01(plsU * 0.85f + 0.35f * cDim + (built && ok ? FK(t, ImpactTime(), 0.3f) : 0f)) * (1f - crshU);
                    coreDark.style.unityBackgroundImageTintColor = new Color(0.14f, 0.12f, 0.12f, 0.85f * crshU);
                }
                // The glow shrinks to size 0 whenever the core is hidden.
                float glowSize = 285f * (coreShown ? 1f + 0.25f * cDim : 0f);
                FxPlace(coreGlow, 190f - glowSize / 2f, 262f - glowSize / 2f, glowSize, glowSize);
                coreGlow.style.opacity = coreShown ? FK(t, 1.8f, 0.4f) : 0f;
                coreGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(LAVA, GOLD, cDim * 0.5f), (0.45f + 0.35f * plsU + 0.3f * cDim) * (1 - crshU));
                if (shards != null) {
                    // Shard time counts from the reveal on success or from the collapse on
                    // failure. Shards fade between 0.5 and 1.0 s on success, or between 0.9 and
                    // 1.4 s on failure.
                    float su = ok ? t - RevealTime() : t - (ImpactTime() + 0.5f);
                    float vis = 1f - FK(su, ok ? 0.5f : 0.9f, 0.5f);
                    foreach (var s in shards) {
                        s.el.style.display = vis > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                        if (vis <= 0) continue;
                        // Successful shards fly outward 40 to 300 px with light gravity. Failed
                        // shards barely spread, 8 to 38 px, and fall faster. The spin uses
                        // 57.29578 to turn s.w from radians to degrees.
                        float travel = ok ? 40f + 260f * FOut(FK(su, 0f, 0.9f)) : 8f + 30f * FOut(FK(su, 0f, 0.5f));
                        s.el.style.opacity = vis;
                        s.el.style.translate = new StyleTranslate(new Translate(s.vx * travel, s.vy * travel + (ok ? 300f : 520f) * su * su));
                        s.el.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(s.w * (ok ? 3f : 1.2f) * su * 57.29578f)));
                    }
                }
                if (built && t >= RevealTime()) {
                    float u = t - RevealTime();
                    if (ok) {
                        // The halo grows from 60% to 100% of 244 px and turns at 9°/s.
                        float hp = FK(u, 0.05f, 0.7f);
                        float hs = 244f * Mathf.Lerp(0.6f, 1f, FOut(hp));
                        FxPlace(haloEl, 190f - hs / 2f, 262f - hs / 2f, hs, hs);
                        haloEl.style.opacity = hp;
                        haloEl.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(t * 9f)));
                        FxPlace(revGlow, 20f, 92f, 340f, 340f);
                        revGlow.style.opacity = FK(u, 0f, 0.4f);
                        revGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(LAVA, GOLD, 0.35f), 0.65f + 0.1f * Mathf.Sin(t * 3f));
                        float itP = FK(u, 0.1f, 0.6f);
                        // The item grows from 0.3 to 1.15 over the first 55% of its progress, then
                        // settles back to 1. It starts to bob 0.8 s after the reveal.
                        float itS = itP < 0.55f ? Mathf.Lerp(0.3f, 1.15f, FOut(itP / 0.55f)) : Mathf.Lerp(1.15f, 1f, FSmooth((itP - 0.55f) / 0.45f));
                        float itBob = u > 0.8f ? Mathf.Sin(t * 2.2f) * 4f : 0f;
                        float itSz = 132f * itS;
                        revItem.style.display = revHot.style.display = DisplayStyle.Flex;
                        FxPlace(revItem, 190f - itSz / 2f, 262f + itBob - itSz / 2f, itSz, itSz);
                        FxPlace(revHot, 190f - itSz / 2f, 262f + itBob - itSz / 2f, itSz, itSz);
                        revItem.style.opacity = itP;
                        revHot.style.unityBackgroundImageTintColor = new Color(1f, 0.62f, 0.3f, 0.6f * (1 - FK(u, 0.4f, 1.2f)) * itP);
                    } else {
                        // On failure the ore drops from y 152 to 302 with a bounce over 0.8 s,
                        // under a pale glow.
                        float rp = FK(u, 0f, 0.8f), oy = Mathf.Lerp(152f, 302f, FBounce(rp));
                        oreEl.style.display = DisplayStyle.Flex;
                        FxPlace(oreEl, 160f, oy - 30f, 60f, 60f);
                        FxPlace(revGlow, 120f, 232f, 140f, 140f);
                        revGlow.style.opacity = FK(u, 0.5f, 0.6f);
                        revGlow.style.unityBackgroundImageTintColor = new Color(0.78f, 0.82f, 1f, 0.35f);
                    }
                }
                float fa = 0f; Color fc = Color.white;
                // Each flash is (color, peak, start, duration). It ramps up over the first 8% and
                // fades out linearly. Only the strongest active flash is shown; flashes are not
                // added together.
                foreach (var f in flashes) { float fu = (t - f.Item3) / f.Item4; if (fu < 0f || fu > 1f) continue; float fOp = f.Item2 * (fu < 0.08f ? fu / 0.08f : 1f - (fu - 0.08f) / 0.92f); if (fOp > fa) { fa = fOp; fc = f.Item1; } }
                flash.style.backgroundColor = fc; flash.style.opacity = fa;
                // A light counts as gathered 0.5 s after its beat, which matches the absorb tween
                // and the burst that StepEvents fires.
                int m = (t >= beats[0] + 0.5f ? 1 : 0) + (t >= beats[1] + 0.5f ? 1 : 0) + (t >= beats[2] + 0.5f ? 1 : 0);
                // The caption is empty before 0.4 s. It shows the gathered-light count until the
                // first pulse, then the core-beat line until the reveal. A longer variant appears
                // once more than 0.3 s has been spent waiting for the result.
                Caption(t < 0.4f ? "" : t < pulses[0] ? "아티팩트의 빛을 모은다  " + m + " / 3" : (!built || t < RevealTime()) ? (!owner._ascGot && wait > 0.3f ? "원초의 핵이 뛴다… 거의 다 됐어요" : "원초의 핵이 뛴다…") : "");
                cap.style.top = h - 64f; cap.style.left = (w - 240f) / 2f; cap.style.right = StyleKeyword.Auto;
                // The fired set makes the result card and the buttons appear only once each.
                if (built && t >= SettleTime() && !fired.Contains("card")) { fired.Add("card"); ShowResultText(); }
                if (built && t >= EndTime() && !fired.Contains("btn")) { fired.Add("btn"); AddButtons(); }
                // Children whose userData is a float use it as their entrance delay. Buttons ease
                // in over 0.26 s and everything else over 0.4 s.
                foreach (var c in ui.Children()) {
                    object ud = c.userData; if (!(ud is float)) continue;
                    float delay = (float)ud, v = FK(t, delay, c.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                    if (c.ClassListContains("asc-banner")) {
                        float ap = FK(t, delay + 0.1f, 0.4f);
                        c.style.opacity = Mathf.Clamp01(ap / 0.7f);
                        // The banner slams in from 2.2× to 0.95× in the first 70% of its progress,
                        // settles to 1×, and tilts to -3°.
                        float sc = ap < 0.7f ? Mathf.Lerp(2.2f, 0.95f, ap / 0.7f) : Mathf.Lerp(0.95f, 1f, (ap - 0.7f) / 0.3f);
                        c.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                        c.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(-3f * FK(ap, 0f, 0.7f))));
                    } else {
                        // After a skip, the other children are shown fully at once instead of
                        // easing in.
                        if (fired.Contains("skip")) v = 1;
                        c.style.opacity = v;
                        c.style.translate = new StyleTranslate(new Translate(0f, 10f * (1f - FOut(v))));
                    }
                }
                skipTip.style.opacity = built && t >= EndTime() ? 0f : 1f;
                backCv.MarkDirtyRepaint(); raysCv.MarkDirtyRepaint(); frontCv.MarkDirtyRepaint();
            }
        }
        /// <summary>
        /// Closes the effect and then confirms with the stored value, in that order.
        /// </summary>
        private sealed class TaechoFxConfirm { public int at; public TaechoFxScope show; internal void Run() { show.Close(); show.owner.ConfirmTaecho(at); } }
        private sealed partial class TitleClaimFxState {
            public System.Random rnd;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public ChatWindowUI owner;
            public float t;
            public bool big;
            public bool special;
            public List<FxQ> parts;
            public List<FxConf> confs;
            public float lastReal;
            public float stopUntil;
            public List<(float, float, float)> shakes;
            public float PH;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement plBox;
            public VisualElement glow;
            public Color tc;
            public VisualElement sweep;
            public TitleClaimResult r;
            public Label nameL;
            public Label head;
            public Label chip;
            public Label rw;
            public Label tip;
            public FxCanvas raysCv;
            public FxCanvas frontCv;
            /// <summary>
            /// Rnd gives [0, 1) from the shared System.Random, and RndSigned shifts it to [-0.5,
            /// 0.5).
            /// </summary>
            internal float Rnd() => (float)rnd.NextDouble();
            internal float RndSigned() => Rnd() - 0.5f;
            /// <summary>
            /// The done flag makes repeated calls harmless. Otherwise it pauses the scheduled job,
            /// detaches the overlay, clears the owner's _gacha and reopens the owner's view.
            /// </summary>
            internal void Close() {
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                owner.ReopenAfterFx();
            }
            /// <summary>
            /// A click before 0.9 s jumps the clock to 1.6 s instead of closing, so the first click
            /// fast-forwards. Any later click closes. Propagation is stopped in both cases.
            /// </summary>
            internal void OnClick(ClickEvent e) { e.StopPropagation(); if (t < 0.9f) { t = 1.6f; return; } Close(); }
            internal void DrawRays(Painter2D p, float w, float h) {
                // Only big claims get rays, from 0.55 s, fading in over 0.5 s. Special claims
                // cycle a rainbow hue per spoke over time, and the others use a fixed gold.
                if (!big || t < 0.55f) return;
                float k = FK(t, 0.55f, 0.5f);
                for (int i = 0; i < 16; i++) {
                    float a = t * 0.35f + i * 6.283f / 16f;
                    float len = 260f;
                    float sp = 0.042f;
                    Color rayColor = special ? Color.HSVToRGB((i / 16f + t * 0.15f) % 1f, 0.75f, 1f) : new Color(1f, 0.84f, 0.35f);
                    p.fillColor = WithA(rayColor, 0.13f * k);
                    p.BeginPath();
                    p.MoveTo(new Vector2(190f, 290f));
                    p.LineTo(new Vector2(190f + Mathf.Cos(a - sp) * len, 290f + Mathf.Sin(a - sp) * len));
                    p.LineTo(new Vector2(190f + Mathf.Cos(a + sp) * len, 290f + Mathf.Sin(a + sp) * len));
                    p.ClosePath();
                    p.Fill();
                }
            }
            internal void DrawFront(Painter2D p, float w, float h) {
                // Coordinates are offset by the same stage origin the camera uses, without its
                // shake.
                float x0 = w / 2f - 190f, y0 = h / 2f - 320f;
                foreach (var q in parts) {
                    float lf = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, lf);
                    FxRect(p, x0 + q.x - q.sz, y0 + q.y - q.sz, q.sz * 2f, q.sz * 2f);
                }
                // Each confetti piece appears once t reaches its own start time. It is a 6×10
                // rectangle rotated by f.r radians about (f.x, f.y); each corner (±3, ±5) is
                // rotated with cos and sin.
                foreach (var f in confs) {
                    if (t < f.at) continue;
                    float cs = Mathf.Cos(f.r), sn = Mathf.Sin(f.r);
                    var o = new Vector2(x0 + f.x, y0 + f.y);
                    p.fillColor = f.c;
                    p.BeginPath();
                    p.MoveTo(o + new Vector2(-3f * cs + 5f * sn, -3f * sn - 5f * cs));
                    p.LineTo(o + new Vector2(3f * cs + 5f * sn, 3f * sn - 5f * cs));
                    p.LineTo(o + new Vector2(3f * cs - 5f * sn, 3f * sn + 5f * cs));
                    p.LineTo(o + new Vector2(-3f * cs - 5f * sn, -3f * sn + 5f * cs));
                    p.ClosePath();
                    p.Fill();
                }
            }
        }
    }
}
