/*
 * Runs two overlay animations for the chat window: a smelting sequence whose clock advances by
 * scaled real time each frame, and a gold chest with a coin-flip doubling offer. FuseFxScope.Step
 * advances the clock t, runs Tick over the elapsed interval, then places, tints and shows or hides
 * UI Toolkit elements by comparing t with phase times such as TDrop, TPour, TBreak, TCard and
 * TButtons. Step reads owner._fuseGot to learn whether the result has arrived and builds the
 * result scene once it has. GoldChestRun keeps a phase string and its start time, and its handlers
 * forward the player's choice through owner._chat.GoldChest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
    private sealed partial class FuseFxScope
    {
        internal void Step()
        {
            // Once the overlay is no longer attached to a panel, the sequence ends at once.
            if (over.panel == null) { Finish(); return; }
            float realt = Time.realtimeSinceStartup;
            // Real-time delta is capped at 0.05 s, so a 0.5 s stall advances the clock by at most
            // 0.05 × speed and effects do not jump.
            float rdt = Mathf.Min(0.05f, realt - lastReal);
            lastReal = realt;
            // Before stopUntil (a hit-stop) the clock freezes, unless speed is 40 or more; e.g.
            // speed 2 with rdt 0.016 gives dt 0.032.
            float dt = realt < stopUntil && speed < 40f ? 0f : rdt * speed;
            // The send callback fires once, on the first step where t has reached 0.3.
            if (!sent && t >= 0.3f) { sent = true; send?.Invoke(); }
            // Wait counter for the fuse result: it only grows while the timeline sits at the point
            // where the result is needed, and after 6 s of accumulated waiting the sequence gives
            // up through Finish().
            if (!owner._fuseGot && t + dt >= TTilt() - 0.05f) { wait += dt; if (wait > 6f) { Finish(); return; } }
            // Build runs once, on the first step after the owner reports the result.
            if (owner._fuseGot && !built) Build();
            // A skip is honoured only after Build, so earlier requests stay pending; when t is
            // before the button time it jumps there, marks all N ores landed, empties every effect
            // list, cancels the hit-stop and zeroes dt so this frame's Tick covers no time.
            if (skipReq && built) { skipReq = false;
                if (t < TButtons()) { t = TButtons(); landed = N; parts.Clear(); steam.Clear(); beams.Clear(); glints.Clear(); bubbles.Clear(); ripples.Clear(); flashes.Clear(); shakes.Clear(); stopUntil = 0; dt = 0; } }
            float prev = t; t += dt;
            // At speed 40 or more the step is split into 8 sub-steps so time-triggered events
            // inside a long step still fire in order; e.g. dt 0.4 runs Tick eight times over 0.05
            // each.
            if (speed >= 40f) { float sd = dt / 8f, pr = prev;
                for (int i = 0; i < 8; i++) { Tick(pr, pr + sd, sd); pr += sd; } }
            else Tick(prev, t, dt);

            // A zero width means no layout yet: the clock has advanced, but placement waits for a
            // later frame.
            var lay = over.layout; float W = lay.width, H = lay.height;
            if (W <= 0) return;
            // cv.x is used as zoom and (cv.y, cv.z) as the focus point, which is centred on
            // screen; e.g. width 800, zoom 1.5 and focus x 300 give a translate x of 400 − 450 =
            // −50.
            var cv = Cam(t);
            float shx = 0f, shy = 0f;
            // Shake tuples hold amplitude, start and duration; each active one adds a random
            // offset scaled by 2 × amplitude that fades linearly to zero across its span.
            foreach (var sh in shakes) { float k = (t - sh.Item2) / sh.Item3; if (k >= 0 && k < 1) { shx += RandSigned() * 2f * sh.Item1 * (1 - k); shy += RandSigned() * 2f * sh.Item1 * (1 - k); } }
            cam.style.translate = new Translate(new Length(W / 2f - cv.y * cv.x + shx), new Length(H / 2f - cv.z * cv.x + shy));
            cam.style.scale = new Scale(new Vector2(cv.x, cv.x));

            float coolSpd = Glow(t);
            // The product of two sines stays within ±1, so the flicker factor stays between 0.70
            // and 1.00.
            float flick = 0.85f + 0.15f * Mathf.Sin(t * 23f) * Mathf.Sin(t * 7.3f);

            // ── 조명 ──
            float aLamp = 1 - FK(t, TPourEnd(), 0.8f);
            // The crucible lamp follows the pour tilt and fades out over 0.8 s after the pour
            // ends.
            Vector2 LA = Wob(OPEN, PourIn(t)); FxPlace(lightA, LA.x - 260, LA.y - 260, 520, 520);
            lightA.style.unityBackgroundImageTintColor = WithA(MetalColor(t, coolSpd), 0.34f * coolSpd * flick * aLamp);
            // The mould glow follows the fill level once the pour starts and fades over 0.9 s
            // after the boom.
            float bBoostL = (built && t >= TPour() ? RiseK(t) : 0f) * (1 - FK(t, TBoom(), 0.9f));
            FxPlace(lightB, MC.x - 200, MC.y - 200, 400, 400);
            lightB.style.unityBackgroundImageTintColor = WithA(MetalColor(t, 1f), 0.26f * bBoostL * flick);

            // ── 광석 낙하 ──
            for (int i = 0; i < N; i++)
            {
                // Ore i starts GAP seconds after ore i−1 and is visible for 0.42 s; outside
                // progress 0..1 it is hidden.
                float td = TDrop + i * GAP;
                float k = (t - td) / 0.42f;
                if (k < 0f || k >= 1f) { ores[i].style.display = DisplayStyle.None; continue; }
                // Seeding by index recreates the same start x, landing jitter and spin for this
                // ore every frame, so the order of NextDouble calls must stay fixed.
                var rndI = new System.Random(i * 31 + 7);
                float x0 = 30f + (float)rndI.NextDouble() * 200f;
                Vector2 T2 = Wob(OPEN + new Vector2(0f, 16f), 0f);
                float tx = T2.x + ((float)rndI.NextDouble() - 0.5f) * 30f;
                // Lerped straight line lifted by a sine hump, giving an arc that peaks mid-fall by
                // 60 pixels.
                float x = Mathf.Lerp(x0, tx, k), y = Mathf.Lerp(-40f, T2.y, k) - Mathf.Sin(k * Mathf.PI) * 60f;
                ores[i].style.display = DisplayStyle.Flex;
                FxPlace(ores[i], x - 13, y - 13, 26, 26);
                // Each ore turns a total of 4 to 8 radians over its fall.
                ores[i].style.rotate = new Rotate(new Angle(k * (4f + (float)rndI.NextDouble() * 4f) * Mathf.Rad2Deg));
            }

            // The crucible and the mould both vanish at TBreak, when the shards take over.
            bool cruAlive = t < TBreak();
            cru.style.display = cruAlive ? DisplayStyle.Flex : DisplayStyle.None;
            if (cruAlive)
            {
                cru.style.rotate = new Rotate(new Angle((PourIn(t) + wob * 0.06f) * Mathf.Rad2Deg));
                cru.style.unityBackgroundImageTintColor = Color.Lerp(Color.white, new Color(1f, 0.8f, 0.66f), coolSpd * 0.55f);
            }

            // ── 거푸집 ──
            bool moldAlive = t < TBreak();
            moldBox.style.display = moldAlive ? DisplayStyle.Flex : DisplayStyle.None;
            moldSh.style.display = moldBox.style.display;
            if (moldAlive)
            {
                // Jitter grows over the last 0.35 s before the break, up to 2.2 px.
                float hop = FK(t, TBreak() - 0.35f, 0.35f) * 2.2f;
                moldBox.style.translate = new Translate(new Length(RandSigned() * hop), new Length(RandSigned() * hop));
                float s = RevealScale(t); moldBox.style.scale = new Scale(new Vector2(s, s));
                if (built && !cavShown) cavShown = true;
                // The cavity fades in at 3 opacity units per second after Build by reading back
                // its own current opacity.
                cavDark.style.opacity = cavEdge.style.opacity = built ? Mathf.Min(1f, cavEdge.style.opacity.value + dt * 3f) : 0f;

                float fill = built ? RiseK(t) : 0f;
                float bFlash = FK(t, TBoom(), 0.9f);
                Color solidCol = burst ? new Color32(0x1d, 0x14, 0x11, 255) : new Color32(0x3a, 0x3f, 0x46, 255);
                // Scaling by 1.07 makes the fill full at about 0.935; fill 0.5 gives hh 57.8. The
                // box grows upward from y 162, and the children are offset by hh − 108 so their
                // images stay aligned with the box bottom.
                float hh = 108f * Mathf.Min(1f, fill * 1.07f);
                FxPlace(fillBox, 71, 162 - hh, 108, hh);
                FxPlace(fillSil, 0, hh - 108, 108, 108); FxPlace(fillDet, 0, hh - 108, 108, 108); FxPlace(speckCv, 0, hh - 108, 108, 108);
                Color lavaT = MetalColor(t, 0.9f);
                // Squaring bFlash keeps the lava colour for most of the boom before it turns
                // solid.
                fillSil.style.unityBackgroundImageTintColor = Color.Lerp(lavaT, solidCol, bFlash * bFlash);
                fillDet.style.opacity = (burst ? 0.12f : 0.32f) * (1 - bFlash);
                fillGlow.style.opacity = fill > 0f ? (1f - bFlash) * 0.9f : 0f;
                fillGlow.style.unityBackgroundImageTintColor = WithA(lavaT, 0.6f);
                // The cooling art fades in over 0.54 s starting 0.36 s after the boom, and never
                // when burst is set.
                coolArt.style.opacity = burst ? 0f : FK(t, TBoom() + 0.35999998f, 0.54f);

                float finHL = FK(t, TBreak() - 0.3f, 0.3f);
                finGlow.style.opacity = finHL * 0.8f; finGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc, Color.white, 0.5f), 0.8f);
            }

            // ── 파쇄 ──
            dim.style.opacity = t >= TBreak() ? 0.62f * FOut(FK(t, TBreak(), 0.6f)) : 0f;
            if (shards != null && t >= TBreak())
            {
                float st = t - TBreak();
                // Shards are fully visible for 0.45 s after the break, fade over the next 0.5 s
                // and are then hidden.
                float sa = 1f - FK(st, 0.45f, 0.5f);
                foreach (var s in shards)
                {
                    s.el.style.display = sa > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                    s.el.style.opacity = sa;
                    // Shards move at a constant velocity plus a 700·st² drop; at st 0.5 that adds
                    // 175 px.
                    s.el.style.translate = new Translate(new Length(s.vx * st), new Length(s.vy * st + 700f * st * st));
                    s.el.style.rotate = new Rotate(new Angle(s.w * st * Mathf.Rad2Deg));
                }
            }

            // On success, the item grows from 108 to 144 px with an overshoot ease after TRise,
            // and the light pillar appears only when up is set.
            if (t >= TBreak() && !burst)
            {
                Vector2 itemPos = BoxPos();
                float rtk = FBack(FK(t, TRise(), 0.65f));
                float rs = Mathf.Lerp(108f, 144f, rtk);
                revItem.style.display = DisplayStyle.Flex;
                FxPlace(revItem, itemPos.x - rs / 2f, itemPos.y - rs / 2f, rs, rs);
                float pulse = FK(t, TBreak(), 0.4f) * (0.85f + 0.15f * Mathf.Sin(t * 6f));
                FxPlace(revGlow, itemPos.x - 170f, itemPos.y - 170f, 340f, 340f);
                revGlow.style.opacity = pulse; revGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc, Color.white, 0.25f), 0.85f);
                if (up)
                {
                    float beamV = FK(t, TRise(), 0.5f) * (0.75f + 0.25f * Mathf.Sin(t * 5f));
                    FxPlace(pillar, itemPos.x - 70, -260, 140, itemPos.y + 320);
                    pillar.style.opacity = beamV * 0.8f; pillar.style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc, Color.white, 0.4f), 0.8f);
                }
            }
            if (t >= TBreak() && burst)
            {
                float il = t - TBreak();
                float drop = FK(il, 0f, 0.32f);
                // On burst, the slag drops 44 px with a quadratic ease over 0.32 s, bounces up to
                // 6 px over the next 0.25 s, then the halves spread by up to 16 px from 0.8 s.
                float dropY = MC.y + 44f * drop * drop - (il > 0.32f ? 6f * Mathf.Sin(FK(il, 0.32f, 0.25f) * Mathf.PI) : 0f);
                float expand = FOut(FK(il, 0.8f, 0.5f)) * 16f;
                slagL.style.display = slagR.style.display = DisplayStyle.Flex;
                // Each half is a 54 px window onto the same 108 px image; the right inner offset
                // of −54 shows its right half.
                FxPlace(slagL, MC.x - 54 - expand, dropY - 54, 54, 108); FxPlace(slagLi, 0, 0, 108, 108);
                FxPlace(slagR, MC.x + expand, dropY - 54, 54, 108); FxPlace(slagRi, -54, 0, 108, 108);
                slagL.style.rotate = new Rotate(new Angle(-expand * 0.7f)); slagR.style.rotate = new Rotate(new Angle(expand * 0.7f));
                slagLi.style.unityBackgroundImageTintColor = slagRi.style.unityBackgroundImageTintColor = (Color)new Color32(0x24, 0x16, 0x12, 255);
            }

            float bFlOpacity = 0f; Color bFlCol = Color.white;
            // Flash tuples hold colour, peak opacity, start and duration.
            foreach (var fl in flashes) { float k = (t - fl.Item3) / fl.Item4; if (k < 0 || k > 1) continue;
                // Flash envelope: linear rise over the first 0.12 of its span, then linear
                // decay; only the brightest flash active this frame is shown.
                float a = fl.Item2 * (k < 0.12f ? k / 0.12f : (1 - (k - 0.12f) / 0.88f));
                if (a > bFlOpacity) { bFlOpacity = a; bFlCol = fl.Item1; } }
            flash.style.backgroundColor = bFlCol; flash.style.opacity = bFlOpacity;

            // The caption is chosen by phase. During the drop, the count is scaled by landed / N,
            // so oreTotal 1000, landed 3 and N 8 show 375. Once the wait for the result passes 0.3
            // s, the melting text changes.
            Cap(t < TDrop ? "" : t < TDropEnd ? TalleNo.Core.Items.NameOf(oreId) + " 넣는 중 · " + Mathf.RoundToInt(oreTotal * (float)landed / N).ToString("N0") + " / " + oreTotal.ToString("N0") : t < TPour() ? (!owner._fuseGot && wait > 0.3f ? "녹이는 중… 거의 다 됐어요" : "녹이는 중…") : t < TPourEnd() ? (GlintOn(t) ? "…빛깔이 바뀐다!" : SteamOn(t) ? "어… 쇳물이 식어 간다…" : "붓는 중…") : t < TCoolEnd() ? (burst ? "굳는다… 뭔가 이상하다" : "식히는 중…") : t < TBreak() ? "…" : "");
            cap.style.top = H - 64; cap.style.left = (W - 240f) / 2f; cap.style.right = StyleKeyword.Auto;

            // ── ③ 카드 등장 ──
            if (t >= TCard() && !fired.Contains("card")) { fired.Add("card"); ShowResult(); }
            if (t >= TButtons() && !fired.Contains("btn")) { fired.Add("btn"); ShowButtons(); }
            // 도장 평가가 튀는 모션
            foreach (var st in ui.Children())
            {
                if (st.ClassListContains("fx-stamp"))
                {
                    // Stamps store their start time in userData. They pop in 0.15 s later,
                    // shrinking from 2.4× to 0.95× over 70% of 0.4 s and then settling to 1×.
                    if (st.userData is float sat) { float k = FK(t, sat + 0.15f, 0.4f);
                        st.style.opacity = Mathf.Clamp01(k / 0.7f);
                        float sc = k < 0.7f ? Mathf.Lerp(2.4f, 0.95f, k / 0.7f) : Mathf.Lerp(0.95f, 1f, (k - 0.7f) / 0.3f);
                        st.style.scale = new Scale(new Vector2(sc, sc)); }
                }
                if (st.ClassListContains("fx-batch"))
                    foreach (var mi in st.Query(null, "fx-mi").ToList())
                    {
                        // Batch items are staggered by 0.04 s each using the index in userData,
                        // and overshoot to 1.15× before settling.
                        int mii = (int)mi.userData; float k = FK(t, TCard() + 0.15f + mii * 0.04f, 0.28f);
                        mi.style.opacity = Mathf.Clamp01(k / 0.6f); mi.style.scale = new Scale(Vector2.one * (k < 0.6f ? Mathf.Lerp(0.3f, 1.15f, k / 0.6f) : Mathf.Lerp(1.15f, 1f, (k - 0.6f) / 0.4f)));
                    }
                if (st.ClassListContains("ap-btns") && st.userData is float bat)
                { float k = FK(t, bat, 0.26f); st.style.opacity = k; st.style.translate = new Translate(new Length(0), new Length(10f * (1f - k))); }
            }
            skipTip.style.opacity = t >= TButtons() ? 0f : 1f;

            // The canvases are drawn by their own callbacks, so they are marked dirty every step
            // to pick up the new t.
            hangCv.MarkDirtyRepaint(); cruCv.MarkDirtyRepaint(); moldCv.MarkDirtyRepaint(); speckCv.MarkDirtyRepaint(); streamCv.MarkDirtyRepaint(); raysCv.MarkDirtyRepaint(); sparkCv.MarkDirtyRepaint(); confCv.MarkDirtyRepaint();
        }

    }

    private sealed partial class GoldChestRun
    {
        internal void Frame(int f)
        {
            // The image is swapped only when frames exist and the index changed; the index is
            // clamped to 0..5.
            if (!hasFrames || f == curFrame) return;
            curFrame = f; chest.style.backgroundImage = new StyleBackground(frames[Mathf.Clamp(f, 0, 5)]);
        }

        /// <summary>
        /// PhaseT measures real seconds since the most recent SetPhase, which drives the flip arc
        /// in Draw.
        /// </summary>
        internal void SetPhase(string p) { phase = p; phaseT0 = Time.realtimeSinceStartup; }

        internal float PhaseT() { return Time.realtimeSinceStartup - phaseT0; }

        /// <summary>
        /// Each coin tuple is x, y, vx, vy, radius and spin angle: x jitter ±15, vx ±spread/2, an
        /// upward vy of −260 to −480 and a radius of 4 to 7.
        /// </summary>
        internal void Spill(int n, float spread)
        { for (int i = 0; i < n; i++) coins.Add((cx + ((float)rnd.NextDouble() - 0.5f) * 30f, cy - 20f, ((float)rnd.NextDouble() - 0.5f) * spread, -260f - (float)rnd.NextDouble() * 220f, 4f + (float)rnd.NextDouble() * 3f, (float)rnd.NextDouble() * 6f)); }

        internal void Draw(Painter2D p, float w, float h)
        {
            // 금빛 후광 — 흔들기 중엔 숨긴다
            if (phase != "shake")
                for (int i = 4; i >= 1; i--)
                { var c = gold; c.a = 0.08f; p.fillColor = c; p.BeginPath(); p.Arc(new Vector2(cx, cy - 10f), 18f * i, (Angle)0f, (Angle)360f, ArcDirection.Clockwise); p.Fill(); }
            foreach (var cn in coins)
            {
                // Width is foreshortened by the cosine of the spin but kept at 15% or more so an
                // edge-on coin stays visible, and the sign picks the face colour.
                float sx = Mathf.Cos(cn.Item6), wdt = Mathf.Max(0.15f, Mathf.Abs(sx)) * cn.Item5;
                p.fillColor = sx > 0 ? gold : gold2;
                p.BeginPath();
                for (int i = 0; i <= 12; i++) { float a = i * Mathf.PI * 2f / 12f; var P = new Vector2(cn.Item1 + Mathf.Cos(a) * wdt, cn.Item2 + Mathf.Sin(a) * cn.Item5); if (i == 0) p.MoveTo(P); else p.LineTo(P); }
                p.ClosePath(); p.Fill();
            }
            if (phase == "flip")
            {
                // The flipped coin rises 150 px above cy + 110 and returns over 1.4 s while
                // spinning at 26 rad/s.
                float k = Mathf.Clamp01(PhaseT() / 1.4f), arc = cy + 110f - Mathf.Sin(k * Mathf.PI) * 150f, fl = Mathf.Cos(PhaseT() * 26f), wdt = Mathf.Max(0.08f, Mathf.Abs(fl)) * 26f;
                p.fillColor = fl > 0 ? gold : new Color(0.69f, 0.54f, 0.13f); p.BeginPath();
                for (int i = 0; i <= 16; i++) { float a = i * Mathf.PI * 2f / 16f; var P = new Vector2(cx + Mathf.Cos(a) * wdt, arc + Mathf.Sin(a) * 26f); if (i == 0) p.MoveTo(P); else p.LineTo(P); }
                p.ClosePath(); p.Fill();
            }
        }

        internal void Close()
        {
            // The done flag makes repeated Close calls do nothing, so the overlay is removed and
            // the owner's chest reference cleared only once.
            if (done) return; done = true; job?.Pause(); over.RemoveFromHierarchy(); owner._gacha = null;
            // The pending take is cleared before it is reported, so its message and toast appear
            // once.
            var g = owner._gcTake; owner._gcTake = null;
            if (g != null)
            {
                owner.Sys("골드 상자 — " + (g.minutes > 0 ? "" : "") + "기본 " + ChatWindowUI.Thousands(g.@base) + " × " + g.mul.ToString("0.#") + (g.doubles > 0 ? " · 더블 " + g.doubles + "번" : "") + " = +" + ChatWindowUI.Thousands(g.amount) + " 골드");
                // The toast tier comes from the multiplier: 50 or more gives 3, 30 or more gives
                // 2, 3 or more gives 1, else 0; e.g. ×4 gives tier 1.
                owner.Toast("+" + ChatWindowUI.Thousands(g.amount) + " 골드", "골드 상자 ×" + g.mul.ToString("0.#") + (g.doubles > 0 ? " · 더블 " + g.doubles : ""), true, gold, "chest_gold", g.mul >= 50 ? 3 : g.mul >= 30 ? 2 : g.mul >= 3 ? 1 : 0, null, 0, false);
            }
        }

        /// <summary>
        /// The double button is hidden once doubles reach doubleMax, and its label differs after
        /// the first double.
        /// </summary>
        internal void Offer()
        { SetPhase("offer"); btns.style.display = DisplayStyle.Flex; bDouble.style.display = doubles < doubleMax ? DisplayStyle.Flex : DisplayStyle.None; bDouble.text = doubles == 0 ? "더블!  (50:50 · 지면 절반)" : "한 번 더 더블!"; }

        internal void OnDouble()
        {
            // Doubling is accepted only while the offer is showing and doubles remain; the flip
            // phase starts at once, so the coin animates while the request is sent.
            if (phase != "offer" || doubles >= doubleMax) return;
            btns.style.display = DisplayStyle.None; owner._gcDouble = null; SetPhase("flip");
            cap.text = "앞면이면 2배…"; cap.style.color = Color.white; cap2.text = "";
            owner._chat.GoldChest("double");
        }

        internal void OnTake()
        {
            // Taking is accepted only during the offer phase, which blocks repeats once the
            // buttons are hidden.
            if (phase != "offer") return; btns.style.display = DisplayStyle.None;
            SetPhase("take"); cap.text = "받았습니다"; cap.style.color = Color.white; cap2.text = "";
            owner._chat.GoldChest("take");
        }
    }
    }
}
