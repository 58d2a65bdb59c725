/*
 * Runs the per-frame animation of the pet-fusion overlay and the helper objects behind the
 * pick-three card overlay. Each call of UpdPetFuse advances a local clock t by capped real time,
 * sends the request once, waits for and builds the result, then places most layers from t, so a
 * frame mostly depends on the clock alone. The fusion helpers close the overlay and pass follow-up
 * actions to the owner's Act. Pick3DealRun chains Tween jobs for split, riffle, cut and deal, and
 * each writes card positions through Place. Pick3DeckCut, Pick3CardFly and Pick3DealTail are step
 * callbacks that share its arrays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI
    {
        private sealed partial class PetFuseFxScope
        {
            /// <summary>
            /// The request, the timeout and the one-shot events (crack, card, buttons, skip) are
            /// guarded by flags or the fired set, so repeated calls trigger each of them at most
            /// once.
            /// </summary>
            internal void UpdPetFuse()
            {
                // If the overlay has been detached from its panel, the scope closes itself and
                // this frame does nothing more.
                if (over.panel == null) { Close(); return; }
                float now = Time.realtimeSinceStartup;
                // The frame step is capped at 0.05 s, so a 0.4 s stall moves the animation only
                // 0.05 s instead of jumping ahead.
                float d = Mathf.Min(0.05f, now - lastReal); lastReal = now;
                // While real time is before stopUntil the clock does not advance, which freezes
                // the animation for that span. lastReal is still updated, so no step builds up.
                float tSpent = now < stopUntil ? 0f : d;
                // The request goes out once, on the first frame where t has reached 0.3 s.
                if (!sent && t >= 0.3f) { sent = true; send?.Invoke(); }
                // 서버 응답이 늦으면 오버레이를 닫는다
                if (res == null && t + tSpent >= 2.8f)
                {
                    // wait counts only the time spent past 2.8 s without a result. Past 6 s the
                    // overlay closes. Past 0.3 s it also switches the caption to the longer
                    // waiting text.
                    wait += tSpent;
                    if (wait > 6f) { Close(); return; }
                }
                // Build runs on the first frame that has a result. built then switches many
                // timings below from fixed fallbacks to the result's own times.
                if (res != null && !built) Build();

                // A skip is honoured only after the result is built, since the end time comes from
                // DoneAt(). An early request stays pending until then.
                if (skipReq && built)
                {
                    skipReq = false;
                    if (t < DoneAt())
                    {
                        // Jumping to DoneAt() empties every pending particle, puff, confetti,
                        // flash and shake list so nothing from the skipped span plays. Zeroing the
                        // step gives Step no elapsed time, and the "skip" entry makes the tagged
                        // UI jump to its end state.
                        t = DoneAt(); parts.Clear(); puffs.Clear(); confs.Clear(); flashes.Clear(); shakes.Clear(); stopUntil = 0f; tSpent = 0f; fired.Add("skip");
                        if (up) ShowStamp();
                    }
                }
                // The previous t is kept so Step can handle whatever falls between the old and the
                // new time in this frame.
                float cd = t;
                t += tSpent;
                Step(cd, t, tSpent);

                var rt = over.layout;
                float w = rt.width, h = rt.height;
                // Nothing is placed until the overlay has a width. On such a frame the clock has
                // still advanced above.
                if (w <= 0f) return;

                float sx = 0f, sy = 0f; // 카메라 흔들림
                // Each active shake adds a random offset whose scale falls linearly to zero over
                // its duration. Overlapping shakes add up.
                foreach (var sh in shakes)
                {
                    float k = (t - sh.start) / sh.dur;
                    if (k < 0 || k >= 1) continue;
                    sx += RandSigned() * 2f * sh.amp * (1f - k);
                    sy += RandSigned() * 2f * sh.amp * (1f - k);
                }
                // Only the newest 40 shakes are kept, so the list cannot grow without bound
                // across a long hold.
                if (shakes.Count > 40) shakes.RemoveRange(0, shakes.Count - 40);
                // Puts stage point (190, 320) at the centre of the panel, plus the shake offset.
                cam.style.translate = new Translate(w / 2 - 190 + sx, h / 2 - 320 + sy);

                Color tint = RarColorAt(t);
                // noBg marks the phase from BurstAt() on. It hides the egg and shows the hatched
                // pet.
                bool noBg = built && t >= BurstAt();
                float ok = FK(t, 0f, 0.4f);
                // At t = 0 this is 0.12 + 0.5, since ok is 0. By 0.4 s the extra 0.5 has faded
                // out, and from 1.8 s to 3.0 s another 0.3 fades in.
                dim.style.opacity = 0.12f + 0.3f * FK(t, 1.8f, 1.2f) + 0.5f * (1f - ok);
                {
                    // Two sines at different speeds give an irregular flicker between 0.7 and 1.0.
                    float firePulse = 0.85f + 0.15f * Mathf.Sin(t * 9f) * Mathf.Sin(t * 3.3f);
                    fire.style.unityBackgroundImageTintColor = new Color(1f, 0.59f, 0.27f, 0.28f * firePulse);
                    // Without a result the nest stays fully visible. Once built, it fades out over
                    // 0.4 s starting 0.15 s after BurstAt().
                    float nestReveal = built ? 1f - FK(t, BurstAt() + 0.15f, 0.4f) : 1f;
                    nest.style.opacity = nestSh.style.opacity = nestReveal;
                    // The glow ramps up between 0.9 s and 2.1 s and gains another 0.4 from 2.35 s,
                    // capped at 1.4.
                    float glw = Mathf.Min(1.4f, FK(t, 0.9f, 1.2f) + (t >= 2.35f ? 0.4f : 0f));
                    // The glow circle grows from radius 110 to 170 between 2.35 s and 2.85 s and
                    // stays centred on (190, 422).
                    float rad = 110f + 60f * FK(t, 2.35f, 0.5f);
                    FxPlace(nestGlow, 190f - rad, 422f - rad, rad * 2f, rad * 2f);
                    nestGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(tint, new Color(1f, 0.9f, 0.75f), 0.3f), 0.28f * glw * (0.85f + 0.15f * Mathf.Sin(t * 5f)) * nestReveal);
                    // The pool lights once the first pet has landed (beats[0] + 0.45) and again
                    // from 1.95 s, and it fades with the nest.
                    pool.style.unityBackgroundImageTintColor = WithA(Color.Lerp(tint, Color.white, 0.4f), (0.45f * FK(t, beats[0] + 0.45f, 0.3f) + 0.3f * FK(t, 1.95f, 0.4f)) * nestReveal);

                    // 새 알
                    bool showEgg = t >= 2.28f && !noBg;
                    eggBox.style.display = eggGlow.style.display = showEgg ? DisplayStyle.Flex : DisplayStyle.None;
                    if (showEgg)
                    {
                        float popK = FK(t, 2.28f, 0.6f);
                        // popK runs from 0 to 1 over 0.6 s. Its first 60% overshoots the scale
                        // from 0.4 to 1.08, and the remaining 40% settles it back to 1.
                        float pop = popK < 0.6f ? Mathf.Lerp(0.4f, 1.08f, FOut(popK / 0.6f)) : Mathf.Lerp(1.08f, 1f, FSmooth((popK - 0.6f) / 0.4f));
                        // thinkA raises the wobble amplitude. With a result it ramps in over the
                        // 0.6 s before CrackAt(). Without one it reaches only 0.6 after 2.8 s.
                        float thinkA = built ? FK(t, CrackAt() - 0.6f, 0.6f) : FK(t, 2.8f, 0.5f) * 0.6f;
                        // The wobble speeds up over the span up to the hatch time. With no result,
                        // 3.8 stands in for BurstAt() so the ramp still has an end.
                        float wob = t > 2.85f ? Mathf.Sin(t * (14f + 16f * FK(t, 2.85f, (built ? BurstAt() : 3.8f) - 2.35f))) * (3f + 5f * thinkA) : 0f;
                        eggBox.style.scale = new Scale(new Vector2(pop, pop));
                        eggBox.style.rotate = new Rotate(Angle.Degrees(wob));
                        eggBox.style.opacity = FK(popK, 0f, 0.35f);
                        // The cracked texture is swapped in once, and only if a crack texture
                        // exists.
                        if (built && t >= CrackAt() && crackT != null && !fired.Contains("crack"))
                        { fired.Add("crack"); egg.style.backgroundImage = new StyleBackground(crackT); }
                        eggWhite.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, 1f - FK(t, 2.45f, 0.5f));
                        eggTint.style.unityBackgroundImageTintColor = WithA(tint, 0.22f + 0.1f * Mathf.Sin(t * 6f) + (built && up && t >= UpgradeAt() ? 0.35f * (1f - FK(t, UpgradeAt(), 0.6f)) : 0f));
                        float glowR = 114.4f;
                        FxPlace(eggGlow, 190f - glowR, EY - 41.6f - glowR, glowR * 2f, glowR * 2f);
                        eggGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(tint, Color.white, 0.25f), (0.45f + 0.3f * FK(t, 2.35f, 1f)) * (0.8f + 0.2f * Mathf.Sin(t * 7f)));
                    }

                    // 조각 파편이 흩어지며 사라진다
                    if (shards != null)
                    {
                        // decA is negative before the hatch. FK then keeps shA at 1 and the spread
                        // small, so the shards only scatter after BurstAt().
                        float decA = t - BurstAt();
                        float shA = 1f - FK(decA, 0.4f, 0.4f);
                        foreach (var shard in shards)
                        {
                            shard.el.style.display = shA > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                            if (shA <= 0f) continue;
                            // The spread eases from 40 to 240 over the 0.8 s after the hatch, and
                            // the 300·decA² term adds a fall. At decA = 0.5 that is 75 further
                            // down.
                            float shp = 40f + 200f * FOut(FK(decA, 0f, 0.8f));
                            shard.el.style.opacity = shA;
                            shard.el.style.translate = new Translate(shard.vx * shp, shard.vy * shp + 300f * decA * decA);
                            // shard.w * 3 * decA is treated as radians and converted to degrees,
                            // so the spin grows with time since the hatch.
                            shard.el.style.rotate = new Rotate(Angle.Degrees(shard.w * 3f * decA * Mathf.Rad2Deg));
                        }
                    }

                    // 세 펫이 차례로 둥지에 내려앉는다
                    for (int bi = 0; bi < 3; bi++)
                    {
                        float b2 = beats[bi];
                        var home2 = home[bi];
                        // Before its beat, each pet waits at home and squashes down to 0.78 of its
                        // height over the last 0.22 s, plus a small sway. The x scale is 1/scY, so
                        // the area stays the same.
                        if (t < b2)
                        {
                            float f2 = FK(t, b2 - 0.22f, 0.22f);
                            float sway = Mathf.Sin(t * 3f + bi) * 0.025f;
                            float scY = 1f - 0.22f * Mathf.Sin(f2 * Mathf.PI / 2f) + sway;
                            petSh[bi].style.display = petGlow[bi].style.display = petEl[bi].style.display = petTint[bi].style.display = DisplayStyle.Flex;
                            FxPlace(petEl[bi], home2.x - 38f, home2.y - 76f, 76f, 76f);
                            petEl[bi].style.scale = new Scale(new Vector2(1f / scY, scY));
                            petEl[bi].style.rotate = new Rotate(Angle.Degrees(0f));
                            // Waiting pets fade in with ok over the first 0.4 s. Their tint
                            // overlay stays hidden until they fly.
                            petEl[bi].style.opacity = ok;
                            petTint[bi].style.display = DisplayStyle.None;
                            FxPlace(petSh[bi], home2.x - 26f, home2.y - 6f, 52f, 12f);
                            petSh[bi].style.opacity = 0.55f * ok;
                            FxPlace(petGlow[bi], home2.x - 50f, home2.y - 34f - 50f, 100f, 100f);
                            petGlow[bi].style.unityBackgroundImageTintColor = WithA(rc0, 0.2f * ok);
                        }
                        else
                        {
                            // PetArc gives the flight position in x and y and the progress in z.
                            // Once z reaches 1 the pet has arrived, and all four of its elements
                            // are hidden.
                            var unwind = PetArc(bi, t);
                            if (unwind.z >= 1f)
                            {
                                petSh[bi].style.display = petGlow[bi].style.display = petEl[bi].style.display = petTint[bi].style.display = DisplayStyle.None;
                            }
                            else
                            {
                                float glowK = FK(unwind.z, 0f, 0.5f);
                                // The pet shrinks cubically in flight: 76 at z = 0, about 69 at z
                                // = 0.5, and 19 at z = 1.
                                float rs = 76f * (1f - 0.75f * unwind.z * unwind.z * unwind.z);
                                // The tilt peaks mid-flight at 0.6 rad, about 34°, and is back to
                                // zero on arrival.
                                float wob = Mathf.Sin(unwind.z * Mathf.PI) * 0.6f * Mathf.Rad2Deg;
                                FxPlace(petEl[bi], unwind.x - rs / 2f, unwind.y - rs, rs, rs);
                                petEl[bi].style.scale = new Scale(Vector2.one);
                                petEl[bi].style.rotate = new Rotate(Angle.Degrees(wob));
                                petEl[bi].style.opacity = 1f;
                                petTint[bi].style.display = DisplayStyle.Flex;
                                FxPlace(petTint[bi], unwind.x - rs / 2f, unwind.y - rs, rs, rs);
                                petTint[bi].style.rotate = new Rotate(Angle.Degrees(wob));
                                petTint[bi].style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc0, Color.white, 0.55f), 0.55f * unwind.z * unwind.z * unwind.z);
                                // The shadow stays at home and narrows to nothing as the pet
                                // leaves.
                                FxPlace(petSh[bi], home2.x - 26f * (1f - unwind.z), home2.y - 6f, 52f * (1f - unwind.z), 12f);
                                petSh[bi].style.opacity = 0.5f * (1f - unwind.z);
                                FxPlace(petGlow[bi], unwind.x - 44f, unwind.y - rs * 0.4f - 44f, 88f, 88f);
                                petGlow[bi].style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc0, Color.white, 0.4f), 0.55f * glowK);
                            }
                        }
                    }

                    // 부화한 펫
                    if (noBg)
                    {
                        // chT is the time since the hatch, and every hatched-pet motion is timed
                        // from it.
                        float chT = t - BurstAt();
                        float chat = FK(chT, 0f, 0.5f);
                        float chX = 190f;
                        // The hatched pet rises from below the egg to y 312 over 0.5 s. The sine
                        // adds an arc that peaks 60 higher at the midpoint.
                        float chY = Mathf.Lerp(EY + 30f, 312f, FOut(chat)) - Mathf.Sin(chat * Mathf.PI) * 60f;
                        float chFlip = FK(chT, 0.5f, 0.25f);
                        // During the flip, 0.5 s to 0.75 s after the hatch, the pet squashes to
                        // 0.82 height at the midpoint. The x scale mirrors this, so the area is
                        // kept.
                        float chp = chFlip > 0f && chFlip < 1f ? 1f - 0.18f * Mathf.Sin(chFlip * Mathf.PI) : 1f;
                        // After 1 s a slow breathing scale of ±2.5% starts.
                        float chH = chT > 1f ? 1f + 0.025f * Mathf.Sin((chT - 1f) * 4.2f) : 1f;
                        // The size grows from 0.7·128 ≈ 90 to 128 over the first 0.5 s.
                        float chFull = 128f * (chT < 0.5f ? Mathf.Lerp(0.7f, 1f, FOut(chT / 0.5f)) : 1f);
                        revPet.style.display = revSh.style.display = DisplayStyle.Flex;
                        FxPlace(revPet, chX - chFull / 2f, chY - chFull, chFull, chFull);
                        revPet.style.scale = new Scale(new Vector2(1f / (chp * chH), chp * chH));
                        // The shadow widens from 0 to 76 between 0.3 s and 0.6 s.
                        float shk = 76f * FK(chT, 0.3f, 0.3f);
                        FxPlace(revSh, 190f - shk / 2f, 306f, shk, 14f);
                        FxPlace(revGlow, 20f, 82f, 340f, 340f);
                        revGlow.style.opacity = FK(chT, 0f, 0.4f);
                        revGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(rc1, Color.white, 0.3f), 0.6f);
                        FxPlace(revAura, chX - 90f, chY - chFull * 0.5f - 90f, 180f, 180f);
                        revAura.style.opacity = FK(chT, 0.1f, 0.4f);
                        revAura.style.unityBackgroundImageTintColor = WithA(rc1, 0.7f);
                    }

                    // 섬광 오버레이
                    float fa = 0; Color fc = Color.white;
                    foreach (var f in flashes)
                    {
                        float fk = (t - f.start) / f.dur;
                        if (fk < 0 || fk > 1) continue;
                        // Each flash rises linearly over its first 10% and falls over the
                        // remaining 90%. For example, fk = 0.05 and fk = 0.55 both give half of
                        // amp. Flashes don't add up: the brightest one supplies both alpha and
                        // colour.
                        float a = f.amp * (fk < 0.1f ? fk / 0.1f : 1 - (fk - 0.1f) / 0.9f);
                        if (a > fa) { fa = a; fc = f.col; }
                    }
                    flash.style.backgroundColor = fc; flash.style.opacity = fa;

                    // A pet counts as arrived 0.45 s after its beat, the same offset the pool glow
                    // uses.
                    int arrived = (t >= beats[0] + 0.45f ? 1 : 0) + (t >= beats[1] + 0.45f ? 1 : 0) + (t >= beats[2] + 0.45f ? 1 : 0);
                    // The caption is empty before 0.5 s, then shows an arrival counter until the
                    // last pet lands, then the forming text until 2.75 s, then waiting text. With
                    // a result it changes on upgrade and clears at the hatch.
                    SetCaption(t < 0.5f ? "" :
                        t < beats[2] + 0.45f + 0.05f ? "셋이 둥지로 모인다  " + arrived + " / 3"
                        : t < 2.75f ? "새 알이 빚어진다…"
                        : !built ? (wait > 0.3f ? "곧 깨어난다… 거의 다 됐어요" : "곧 깨어난다…")
                        : t < BurstAt() ? (up && t >= UpgradeAt() ? "…빛깔이 바뀌었다!" : "곧 깨어난다…") : "");
                    // The caption sits 64 above the panel bottom and is centred for a width of
                    // 240.
                    cap.style.top = new StyleLength(h - 64f);
                    cap.style.left = new StyleLength((w - 240f) / 2f);
                    cap.style.right = new StyleLength(StyleKeyword.Auto);

                    // The result text and the buttons each appear once, at RevealAt() and
                    // DoneAt().
                    if (built && t >= RevealAt() && !fired.Contains("card")) { fired.Add("card"); ShowResultText(); }
                    if (built && t >= DoneAt() && !fired.Contains("btn")) { fired.Add("btn"); ShowButtons(); }

                    float u = TopOffset();
                    // Only children of ui that carry a float in userData are animated, and that
                    // float is their start time.
                    foreach (var c2 in ui.Children())
                    {
                        if (c2.userData is float at)
                        {
                            if (c2 == stamp)
                            {
                                // After a skip the stamp is at its end state. Otherwise, over 0.4
                                // s, it fades in during the first 70% while shrinking from 2.4 to
                                // 0.95, then settles to 1.
                                float k = fired.Contains("skip") ? 1f : FK(t, at, 0.4f);
                                c2.style.opacity = Mathf.Clamp01(k / 0.7f);
                                float sc = k < 0.7f ? Mathf.Lerp(2.4f, 0.95f, k / 0.7f) : Mathf.Lerp(0.95f, 1f, (k - 0.7f) / 0.3f);
                                c2.style.scale = new Scale(new Vector2(sc, sc));
                                // The stamp rises from 150 to 70 below the top offset in the 0.5 s
                                // after the hatch. Before a result it stays at 150.
                                c2.style.top = new StyleLength(u + Mathf.Lerp(150f, 70f, built ? FOut(FK(t, BurstAt(), 0.5f)) : 0f));
                            }
                            else
                            {
                                // Other tagged children fade in and slide up 10 px. Elements with
                                // class ap-btns use the shorter 0.26 s.
                                float k = fired.Contains("skip") ? 1f : FK(t, at, c2.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                                c2.style.opacity = k;
                                c2.style.translate = new Translate(0f, 10f * (1f - FOut(k)));
                            }
                        }
                    }
                    skipTip.style.opacity = (built && t >= DoneAt()) ? 0f : 1f;

                    // The four canvases are marked for repaint every frame, so they redraw for the
                    // new state.
                    backCv.MarkDirtyRepaint();
                    raysCv.MarkDirtyRepaint();
                    frontCv.MarkDirtyRepaint();
                    confCv.MarkDirtyRepaint();
                }
            }
        }
        /// <summary>
        /// Replays the fusion with the same sp3 and rarity. It closes the current scope and starts
        /// a new one whose send callback is SendFuse.
        /// </summary>
        private sealed class PetFuseRetry
        {
            public string[] sp3;
            public int rarity;
            public string[] us;
            public ChatWindowUI.PetFuseFxScope show;
            public System.Action fuse;
            public System.Action send;
            public PetFuseRetry() { }
            internal void Run()
            {
                show.Close();
                show.owner.PetFuseFx(sp3, rarity,
                    new System.Action(SendFuse));
            }
            internal void SendFuse()
            {
                // The fuse delegate is created on first use and cached, so repeated sends pass the
                // same instance to Act along with OpenPetSheet.
                show.owner.Act(fuse ?? (fuse = new System.Action(DoFuse)), new System.Action(show.owner.OpenPetSheet));
            }
            internal void DoFuse()
            {
                show.owner._chat.PetFuse(us);
            }
        }
        private sealed class PetFuseEquip
        {
            public string u;
            public ChatWindowUI.PetFuseFxScope show;
            public System.Action equip;
            public PetFuseEquip() { }
            internal void Run()
            {
                show.Close();
                // Closes the fusion overlay first, then passes the equip request to Act with
                // OpenPetSheet. equip is created once and cached.
                show.owner.Act(equip ?? (equip = new System.Action(DoEquip)), new System.Action(show.owner.OpenPetSheet));
            }
            internal void DoEquip()
            {
                show.owner._chat.PetEquip(u);
            }
        }
        /// <summary>
        /// Holds the state of one pick-three overlay. Handlers check the owner's state, and
        /// StartFlips also checks that over is still current.
        /// </summary>
        private sealed class Pick3Scope
        {
            public ChatWindowUI owner;
            public UnityEngine.UIElements.VisualElement over;
            public UnityEngine.UIElements.VisualElement row;
            public bool flipsStarted;
            public string[] cands;
            public bool started;
            public Pick3Scope() { }
            internal void OnClick(UnityEngine.UIElements.ClickEvent e)
            {
                // Clicks are swallowed. Once the pick is done a click closes the overlay, and
                // during the intro it runs the skip callback if one is set.
                e.StopPropagation();
                if (owner._pick3Done)
                {
                    owner.Pick3Close();
                    return;
                }
                if (owner._pick3Intro) owner._pick3IntroSkip?.Invoke();
            }
            internal void OnPointerDown(UnityEngine.UIElements.PointerDownEvent e)
            {
                // The right button (button 1) closes the overlay, but only after the pick is done.
                if (e.button == 1 && owner._pick3Done) { e.StopPropagation(); owner.Pick3Close(); }
            }
            internal void SendPick()
            {
                // Nothing is sent without a selection, and _pick3Sent blocks a second send. The OK
                // button is disabled at once.
                if (owner._pick3Sel < 0 || owner._pick3Sent) return;
                owner._pick3Sent = true;
                owner._pick3Ok.SetEnabled(false);
                owner._pick3Hint.text = "…";
                // The index is copied into a local, so the lambda sends this choice even if
                // _pick3Sel changes later.
                int sel = owner._pick3Sel;
                owner.Act(() => owner._chat.Pick3(sel), owner.OpenBag);
            }
            internal void StartFlips()
            {
                // Runs once, and only while this overlay is still the owner's current one, so a
                // replaced overlay ignores a late call.
                if (flipsStarted || owner._pick3 != over) return;
                flipsStarted = true;
                owner._pick3Intro = false; owner._pick3IntroSkip = null;
                owner._pick3Hint.style.marginTop = new StyleLength(10f);
                owner._pick3Hint.text = "";
                // Reveals one card per candidate, which needs _pick3Cards to have at least
                // cands.Length entries.
                for (int j2 = 0; j2 < cands.Length; j2++)
                    owner._pick3Cards[j2].style.opacity = new StyleFloat(1f);
                owner._pick3Ready = true;
                owner._pick3Cap.text = "카드를 눌러 확인하세요";
                owner._pick3Sub.style.visibility = Visibility.Hidden;
            }
            internal void OnRowGeometry(UnityEngine.UIElements.GeometryChangedEvent a)
            {
                // The deck needs a laid-out row, so geometry events are ignored until it has
                // width, and the deck starts only once.
                if (started || row.layout.width <= 0f) return;
                started = true;
                owner.Pick3Deck(over, row, () => StartFlips());
            }
        }
        private sealed class Pick3CardClick
        {
            public UnityEngine.UIElements.VisualElement card;
            public int at;
            public ChatWindowUI.Pick3Scope parent;
            public Pick3CardClick() { }
            internal void OnClick(UnityEngine.UIElements.ClickEvent e)
            {
                e.StopPropagation();
                // A card whose userData is a string is selected. Any other card is flipped
                // instead.
                if (card.userData is string) parent.owner.Pick3Select(at);
                else parent.owner.Pick3Flip(parent.over, parent.row, at);
            }
        }
        private sealed class Pick3Send
        {
            public int sel;
            public ChatWindowUI.Pick3Scope parent;
            public Pick3Send() { }
            internal void Send() { parent.owner._chat.Pick3(sel); }
        }
        /// <summary>
        /// Animates a 12-card shuffle and deal. px and py mirror each card's last placed position,
        /// half splits the deck into two piles, and order lists the cards by stack level after the
        /// riffle.
        /// </summary>
        private sealed class Pick3DealRun
        {
            public float[] px;
            public float[] py;
            public UnityEngine.UIElements.VisualElement[] deck;
            public ChatWindowUI owner;
            public UnityEngine.UIElements.VisualElement over;
            public UnityEngine.UIElements.VisualElement layer;
            public System.Action done;
            public bool skipped;
            public System.Collections.Generic.List<UnityEngine.UIElements.IVisualElementScheduledItem> jobs;
            public float deckX;
            public float deckY;
            public int half;
            public int[] order;
            public bool[] moved;
            public UnityEngine.Vector2[] slots;
            public System.Action<float> onSplit;
            public System.Action<float> onRiffle;
            public System.Action afterDeal;
            public System.Action afterCut;
            public System.Action afterRiffle;
            public System.Action afterSplit;
            public Pick3DealRun() { }
            /// <summary>
            /// Every card position passes through here, and x and y are stored in px and py for
            /// later stages to start from.
            /// </summary>
            internal void Place(int i, float x, float y, float rot = 0f, float sc = 1f)
            { px[i] = x; py[i] = y;
              deck[i].style.left = x; deck[i].style.top = y;
              deck[i].style.rotate = new Rotate(Angle.Degrees(rot));
              deck[i].style.scale = new Scale(new Vector2(sc, sc)); }
            internal void Finish()
            {
                // If another overlay has replaced this one, the layer stays and done is not
                // called.
                if (owner._pick3 != over) return;
                layer.RemoveFromHierarchy();
                done.Invoke();
            }
            internal void Skip()
            { if (skipped) return; skipped = true; Finish(); }
            internal void Tween(float dur, float delay, System.Action<float> step, System.Action next)
            {
                // t0 is taken on the first tick, so the delay set through StartingIn, in
                // milliseconds, is not counted in k.
                float t0 = -1f;
                UnityEngine.UIElements.IVisualElementScheduledItem job = null;
                job = layer.schedule.Execute(() =>
                {
                    // A skip or a detached layer pauses the job without calling next, so the chain
                    // stops there.
                    if (skipped || layer.panel == null) { job.Pause(); return; }
                    if (t0 < 0f) t0 = Time.realtimeSinceStartup;
                    float k = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / dur);
                    step(k);
                    if (k >= 1f) { job.Pause(); next?.Invoke(); }
                }).Every(16);
                if (delay > 0f) job.StartingIn((long)(delay * 1000f));
                jobs.Add(job);
            }
            internal void RiseStep(float k)
            {
                float e = EaseOut3Raw(k);
                for (int i = 0; i < 12; i++)
                    Place(i, deckX + i * 1.2f, deckY - i * 2f + (over.layout.height + 20f - deckY) * (1f - e), (i - half) * 0.6f * e);
            }
            internal void StartSplit()
            {
                // The split starts after 0.15 s and lasts 0.35 s. Its delegates are created once
                // and reused.
                Tween(0.35f, 0.15f, onSplit ?? (onSplit = new System.Action<float>(SplitStep)), afterSplit ?? (afterSplit = new System.Action(StartRiffle)));
            }
            internal void SplitStep(float k)
            {
                float e = EaseOut3Raw(k);
                for (int i = 0; i < 12; i++)
                {
                    int dir = i < half ? -1 : 1;
                    // Cards below half move left and the others move right, by 70 at full ease,
                    // tilting ±8°. i % half restacks each pile from level 0, so half must be above
                    // zero.
                    Place(i, deckX + dir * 70f * e + i % half * 1.2f, deckY - i % half * 2f, dir * 8f * e);
                }
            }
            internal void StartRiffle()
            {
                Tween(0.55f, 0f, onRiffle ?? (onRiffle = new System.Action<float>(RiffleStep)), afterRiffle ?? (afterRiffle = new System.Action(StartCut)));
            }
            internal void RiffleStep(float k)
            {
                for (int n = 0; n < 12; n++)
                {
                    // n is the stack level and order[n] is the card that lands there.
                    int i = order[n];
                    int dir = i < half ? -1 : 1;
                    // Card n starts at k = 0.7·n/12 and lands 0.3 later. For example, n = 6 starts
                    // at 0.35 and lands at 0.65, and n = 11 lands at about 0.94.
                    float s = n / 12f * 0.7f;
                    float e = EaseOut3Raw(Mathf.Clamp01((k - s) / 0.3f));
                    if (!moved[n] && e > 0f)
                    {
                        moved[n] = true;
                        // The first time a card moves it goes to the end of the layer, so it draws
                        // above every card already moved, which builds the interleaved stack.
                        layer.Add(deck[i]);
                    }
                    // Each card slides from its pile to the centre stack, lifting up to 18 px
                    // mid-move.
                    Place(i, deckX + dir * 70f * (1f - e) + n * 0.6f, deckY - n * 1.6f - 18f * Mathf.Sin(e * Mathf.PI),
                        dir * 8f * (1f - e));
                }
            }
            internal void StartCut()
            {
                var cut = new ChatWindowUI.Pick3DeckCut();
                cut.run = this;
                // Re-adding the cards in stack order makes the drawing order match the levels
                // before the cut.
                for (int n = 0; n < 12; n++) layer.Add(deck[order[n]]);
                cut.top = new int[half];
                cut.bot = new int[half];
                // The lower half of order becomes bot and the upper half becomes top.
                for (int c = 0; c < half; c++) { cut.bot[c] = order[c]; cut.top[c] = order[c + half]; }
                cut.swapped = false;
                Tween(0.4f, 0.05f, new System.Action<float>(cut.Step), afterCut ?? (afterCut = new System.Action(StartDeal)));
            }
            internal void StartDeal()
            {
                var tail = new ChatWindowUI.Pick3DealTail();
                tail.run = this;
                owner._pick3Sub.text = "세 장을 뽑습니다";
                int[] slotCard = new int[slots.Length];
                // The last children of layer draw topmost, so the top slots.Length cards are
                // dealt. IndexOf maps each one back to its deck index.
                int n = layer.childCount;
                for (int j = 0; j < slots.Length; j++)
                    slotCard[j] = System.Array.IndexOf(deck, layer[n - 1 - j]);
                for (int j = 0; j < slots.Length; j++)
                {
                    var move = new ChatWindowUI.Pick3CardFly();
                    move.tail = tail;
                    move.cardIndex = slotCard[j];
                    move.slot = j;
                    move.x0 = px[move.cardIndex];
                    move.y0 = py[move.cardIndex];
                    move.tgt = slots[j];
                    // Each dealt card is raised above the rest before it flies, and the flights
                    // start 0.25 s apart.
                    layer.Add(deck[move.cardIndex]);
                    Tween(0.42f, j * 0.25f, new System.Action<float>(move.Step), null);
                }
                // rest holds every deck index that was not dealt, and ry keeps their heights
                // before they sink.
                tail.rest = new System.Collections.Generic.List<int>();
                for (int n2 = 0; n2 < 12; n2++)
                    if (System.Array.IndexOf(slotCard, n2) < 0) tail.rest.Add(n2);
                tail.ry = new float[12];
                foreach (int i in tail.rest) tail.ry[i] = py[i];
                // The rest sinks after the last flight. With 3 slots the delay is 3·0.25 + 0.35 =
                // 1.1 s, while the last card starts at 0.5 s and lands at 0.92 s.
                Tween(0.35f, slots.Length * 0.25f + 0.35f, new System.Action<float>(tail.Step), afterDeal ?? (afterDeal = new System.Action(EndDeal)));
            }
            internal void EndDeal()
            { if (!skipped) { skipped = true; Finish(); } }
        }
        private sealed class Pick3DeckCut
        {
            public ChatWindowUI.Pick3DealRun run;
            public int[] top;
            public int[] bot;
            public bool swapped;
            public Pick3DeckCut() { }
            // 떼기: 위 절반을 옆으로 뺐다가 아래 절반 밑으로 되돌려 넣는다.
            internal void Step(float k)
            {
                // At the midpoint, with the upper half furthest out, the lower half is moved to the
                // top of the layer, so the upper half slides back in underneath it.
                if (k >= 0.5f && !swapped)
                {
                    swapped = true;
                    foreach (int i in bot) run.layer.Add(run.deck[i]);
                }
                // o peaks at k = 0.5, when the top half is pulled out 80 and up 20.
                float e = EaseOut3Raw(k), o = Mathf.Sin(k * Mathf.PI);
                for (int c = 0; c < run.half; c++)
                {
                    // Each card eases from its stack level before the cut to its level after it.
                    float nt = Mathf.Lerp(run.half + c, c, e), nb = Mathf.Lerp(c, run.half + c, e);
                    // Levels count upward: nt goes from half + c to c while nb goes from c to half
                    // + c, so the two halves trade places.
                    run.Place(top[c], run.deckX + 80f * o + nt * 0.6f, run.deckY - 20f * o - nt * 1.6f, 6f * o);
                    run.Place(bot[c], run.deckX + nb * 0.6f, run.deckY - nb * 1.6f);
                }
            }
        }
        private sealed class Pick3DealTail
        {
            public ChatWindowUI.Pick3DealRun run;
            public System.Collections.Generic.List<int> rest;
            public float[] ry;
            public Pick3DealTail() { }
            // 남은 덱은 아래로 빠지며 사라진다 — ry는 빠지기 전 높이.
            internal void Step(float k)
            {
                float e = EaseOut3Raw(k);
                // gone is 20 below the overlay bottom, so the cards leave the view while they
                // fade.
                float gone = run.over.layout.height + 20f;
                foreach (int i in rest)
                {
                    run.Place(i, run.px[i], Mathf.Lerp(ry[i], gone, e));
                    run.deck[i].style.opacity = new StyleFloat(1f - e);
                }
            }
        }
        private sealed class Pick3CardFly
        {
            public ChatWindowUI.Pick3DealTail tail;
            public int cardIndex;
            public int slot;
            public UnityEngine.Vector2 tgt;
            public float x0;
            public float y0;
            public Pick3CardFly() { }
            // 한 장이 호를 그리며 slot번째 자리(tgt)로 날아가 똑바로 선다.
            internal void Step(float k)
            {
                var d = tail.run;
                float e = EaseOut3Raw(k);
                // Cards start tilted away from the middle slot and straighten as they land. With 3
                // slots, slot 0 starts at −8°, slot 1 at 0° and slot 2 at +8°.
                float tilt = (slot - (d.slots.Length - 1) / 2f) * 8f * (1f - e);
                // The 40·sin term lifts the card up to 40 px at the middle of its flight.
                d.Place(cardIndex, Mathf.Lerp(x0, tgt.x, e), Mathf.Lerp(y0, tgt.y, e) - 40f * Mathf.Sin(k * Mathf.PI), tilt);
            }
        }
    }
}
