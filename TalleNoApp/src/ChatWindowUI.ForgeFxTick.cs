/*
 * Runs the per-frame timeline of the forge animation and lays out the timing marks of the fuse
 * animation. Tick reads real time, clamps the step, and holds the clock while a stop is active. It
 * sends the request once, builds when the owner has a result, and applies a pending skip. It then
 * advances t, hands the old and new time to StepEvents to fire one-shot effects, and restyles the
 * camera, anvil, materials, ingot, shards, hammer, reveal, flash, caption and rows. FuseFxScope
 * derives every mark from TDropEnd plus wait through a chain of getters.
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
        private sealed partial class ForgeFxScope
        {
            /// <summary>
            /// Fires each one-shot effect whose mark lies in (prev, tt], then moves particles and
            /// confetti by dt and trims the puff list. Tick passes the time before and after its
            /// advance, so a mark fires on the one frame that crosses it.
            /// </summary>
            internal void StepEvents(float prev, float tt, float dt)
            {
                // The strike at TM does not depend on built, so it plays even while the result is
                // still pending.
                if (prev < TM && tt >= TM)
                {
                    Burst(178f, IY, 16, new Color[]
                    {
                        new Color(1f, 0.89f, 0.63f),
                        new Color(1f, 0.7f, 0.28f),
                        Color.white
                    }, 60f, 220f, 500f, 0.5f, -1.5707964f, 6.28f);
                    Shake(2f, 0.15f);
                }
                // The hit marks from Times() are only used once Build has run; before that, no
                // hit, shard or reveal event fires.
                if (built)
                {
                    // hits holds three marks, and hits[2] is treated as the final hit everywhere
                    // below.
                    float[] hits = Times();
                    for (int hit = 0; hit < 3; hit++)
                    {
                        if (prev < hits[hit] && tt >= hits[hit])
                        {
                            // The final hit is heavier: Stop 0.09 instead of 0.06, shake 6 over
                            // 0.4 s instead of 3.5 over 0.22 s, 70 burst particles instead of 38,
                            // 10 sparks instead of 5, and a larger value passed to Burst.
                            bool last = hit == 2;
                            Stop((!last) ? 0.06f : 0.09f);
                            Shake((!last) ? 3.5f : 6f, (!last) ? 0.22f : 0.4f);
                            // up is checked before burst, so its palette wins if both are set. The
                            // first two hits, and a final hit with neither flag, use the default
                            // palette.
                            Color[] colors = last & up ? new Color[]
                            {
                                new Color(1f, 0.96f, 0.82f),
                                new Color(1f, 0.85f, 0.29f),
                                Color.white,
                                new Color(1f, 0.69f, 0.13f)
                            } : (last & burst ? new Color[]
                            {
                                new Color(1f, 0.38f, 0.25f),
                                new Color(0.54f, 0.17f, 0.1f),
                                new Color(1f, 0.7f, 0.28f)
                            } : new Color[]
                            {
                                new Color(1f, 0.95f, 0.77f),
                                new Color(1f, 0.7f, 0.28f),
                                new Color(1f, 0.54f, 0.16f),
                                Color.white
                            });
                            Burst(178f, FACE - 4f, (!last) ? 38 : 70, colors, 180f, (!last) ? 460f : 620f, 900f, 0.6f, -1.5707964f, 3.2f);
                            Sparks(178f, FACE - 4f, (!last) ? 5 : 10, new Color[]
                            {
                                (Color)new Color32(58, 42, 32, byte.MaxValue),
                                (Color)new Color32(122, 74, 32, byte.MaxValue)
                            }, 80f, 220f);
                            if (last & up)
                            {
                                Flash(new Color(1f, 0.84f, 0.42f), 0.35f, 0.4f);
                            }
                            if (last & down)
                            {
                                // A downgrade leaves 10 slow dull puffs and a burst leaves
                                // 16 fast ones. The start times are jittered so they
                                // don't all appear together.
                                for (int puff = 0; puff < 10; puff++)
                                {
                                    // Each puff packs x, y, a start time and a fourth value into a
                                    // Vector4. RandSigned spans -0.5 to 0.5, so times 40 spreads
                                    // the puffs across 178 ± 20.
                                    puffs.Add(new Vector4(178f + RandSigned() * 40f, IY - 10f, tt + Rand01() * 0.3f, 0.36f));
                                }
                            }
                            if (last & burst)
                            {
                                for (int puff = 0; puff < 16; puff++)
                                {
                                    puffs.Add(new Vector4(178f + RandSigned() * 60f, IY - 10f, tt + Rand01() * 0.4f, 0.16f));
                                }
                            }
                        }
                    }
                    // Fires once, 0.5 s after the final hit, and only on a burst with a lump
                    // texture to break.
                    if (burst && prev < hits[2] + 0.5f && tt >= hits[2] + 0.5f && lumpT != null)
                    {
                        // If RecolorTex returns null, the shards are cut from the plain lumpT.
                        // Only a non-null recolored texture is kept in made.
                        Texture2D cracked = ChatWindowUI.RecolorTex(lumpT, new Color(0.66f, 0.38f, 0.26f));
                        if (cracked != null)
                        {
                            made.Add(cracked);
                        }
                        shards = ChatWindowUI.PrismShards(cracked ?? lumpT, 84, new Color(1f, 0.35f, 0.2f));
                        // The size uses the same formula as the ingot in Tick, so the shards cover
                        // the ingot exactly. For example, SimF() = 0.5 gives a height of 42 and a
                        // width of 81. Because top - height/2 equals the ingot's ingotY -
                        // ingotH/2, the box lands where the ingot was.
                        float shape = SimF();
                        float height = 50f - 16f * shape;
                        float width = 66f + 30f * shape;
                        float top = FACE - height / 2f + 2f;
                        foreach (ChatWindowUI.FxShard shard in shards)
                        {
                            shard.el = ChatWindowUI.FxEl(shardBox, shard.tex);
                            ChatWindowUI.FxPlace(shard.el, 178f - width / 2f, top - height / 2f, width, height);
                            // The shard's sx and sy are on an 84-unit grid and are scaled to the
                            // box. For example, sx = 42 in an 81-wide box puts the pivot at 40.5,
                            // so each shard spins about its own spot.
                            shard.el.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(new Length(shard.sx / 84f * width), new Length(shard.sy / 84f * height)));
                        }
                        Shake(5f, 0.3f);
                        Sparks(178f, IY, 26, new Color[]
                        {
                            (Color)new Color32(42, 26, 20, byte.MaxValue),
                            (Color)new Color32(74, 42, 28, byte.MaxValue),
                            (Color)new Color32(106, 58, 34, byte.MaxValue)
                        }, 150f, 380f);
                    }
                    // The reveal flash and confetti happen at rampEnd(), and never on a burst.
                    if (!burst && prev < rampEnd() && tt >= rampEnd())
                    {
                        // This reveal flash is strong (0.85) and comes with a small shake.
                        // Confetti follows only on an upgrade.
                        Flash(new Color(1f, 0.98f, 0.92f), 0.85f, 0.4f);
                        Shake(3f, 0.2f);
                        if (up)
                        {
                            Color32[] palette = new Color32[]
                            {
                                new Color32(byte.MaxValue, 201, 60, byte.MaxValue),
                                new Color32(224, 57, 57, byte.MaxValue),
                                new Color32(79, 179, 232, byte.MaxValue),
                                new Color32(47, 168, 79, byte.MaxValue),
                                new Color32(155, 107, 224, byte.MaxValue)
                            };
                            // Seventy pieces start above the view (y from -100 to -20) across x 0
                            // to 380. palette[piece % 5] cycles the colors, giving 14 pieces of
                            // each. Start times are spread over 0.4 s.
                            for (int piece = 0; piece < 70; piece++)
                            {
                                confs.Add(new ChatWindowUI.FxConf
                                {
                                    x = Rand01() * 380f,
                                    y = -20f - Rand01() * 80f,
                                    vx = RandSigned() * 60f,
                                    vy = 130f + Rand01() * 160f,
                                    r = Rand01() * 6f,
                                    w = RandSigned() * 12f,
                                    c = palette[piece % 5],
                                    at = tt + Rand01() * 0.4f
                                });
                            }
                        }
                    }
                }
                // Walks backwards so RemoveAt does not shift the elements still to be visited.
                for (int index = parts.Count - 1; index >= 0; index--)
                {
                    ChatWindowUI.FxQ part = parts[index];
                    part.age += dt;
                    // Gravity g accumulates into vy. Horizontal speed is damped by 0.4^dt, so
                    // after one second 40% remains however that second is split into frames.
                    part.vy += part.g * dt;
                    part.x += part.vx * dt;
                    part.y += part.vy * dt;
                    part.vx *= Mathf.Pow(0.4f, dt);
                    // The updated value is stored back before the age check; a particle whose age
                    // reaches life is dropped.
                    parts[index] = part;
                    if (part.age >= part.life)
                    {
                        parts.RemoveAt(index);
                    }
                }
                // Confetti moves at constant velocity with no gravity. Pieces wait until their own
                // start time, and none are removed here.
                for (int index = 0; index < confs.Count; index++)
                {
                    ChatWindowUI.FxConf conf = confs[index];
                    if (tt >= conf.at)
                    {
                        conf.x += conf.vx * dt;
                        conf.y += conf.vy * dt;
                        conf.r += conf.w * dt;
                        confs[index] = conf;
                    }
                }
                // Only the newest 40 puffs are kept.
                if (puffs.Count > 40)
                {
                    puffs.RemoveRange(0, puffs.Count - 40);
                }
            }

            /// <summary>
            /// The per-frame driver. Everything the overlay shows is recomputed from t on each
            /// call, so the visuals depend on t and on state set by StepEvents, not on frame
            /// history.
            /// </summary>
            internal void Tick()
            {
                // A null panel means the overlay is no longer attached, so the effect ends instead
                // of styling detached elements.
                if (over.panel == null)
                {
                    End();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // A stall is clamped: a 1 s gap between frames advances the timeline by only 0.05
                // s. lastReal is updated even while stopped, so the pause is not replayed later.
                float step = Mathf.Min(0.05f, now - lastReal);
                lastReal = now;
                // While real time is before stopUntil, delta is zero and the timeline freezes.
                float delta = ((!(now < stopUntil)) ? step : 0f);
                // The request is sent once, after 0.3 s of timeline; sent guards against repeats.
                if (!sent && t >= 0.3f)
                {
                    sent = true;
                    send?.Invoke();
                }
                // Build runs once, on the first frame after the owner reports a result.
                if (owner._forgeGot && !built)
                {
                    Build();
                }
                // Once t reaches 0.3 s before h2b without a result, timeline time is accumulated
                // in wait. More than 6 s of it ends the effect.
                if (!built && t + delta >= h2b - 0.3f)
                {
                    wait += delta;
                    if (wait > 6f)
                    {
                        End();
                        return;
                    }
                }
                // skipReq is cleared only when built, so a skip pressed before the result arrives
                // is held and applied on the first built frame.
                if (skipReq && built)
                {
                    skipReq = false;
                    // Skipping jumps straight to revEnd() and drops every live effect. Adding "skip"
                    // to fired lets the stamps and rising rows below snap to full instead of
                    // animating.
                    if (t < revEnd())
                    {
                        t = revEnd();
                        parts.Clear();
                        puffs.Clear();
                        confs.Clear();
                        flashes.Clear();
                        shakes.Clear();
                        stopUntil = 0f;
                        // The delta is zeroed so StepEvents gets prev == t after the jump. Events between
                        // the old and new time are not replayed, which is why the "skip" flag is
                        // needed.
                        delta = 0f;
                        fired.Add("skip");
                        shardBox.Clear();
                    }
                }
                // The pre-advance time goes to StepEvents. Its events fire only when prev < mark <= t,
                // which makes each fire exactly once even on a large step.
                float prevT = t;
                t += delta;
                StepEvents(prevT, t, delta);
                // If layout has no width yet, the frame returns after events have stepped, so the
                // timeline keeps moving while nothing is restyled.
                Rect rect = over.layout;
                float width = rect.width;
                float height = rect.height;
                if (width <= 0f)
                {
                    return;
                }
                float shakeX = 0f;
                float shakeY = 0f;
                // Each shake is (amplitude, start, duration), decaying linearly, and overlapping
                // shakes add. RandSigned * 2 spans ± amplitude; for example, amplitude 6 at
                // progress 0.5 gives up to ± 3.
                foreach (var shake in shakes)
                {
                    float progress = (t - shake.Item2) / shake.Item3;
                    if (progress >= 0f && progress < 1f)
                    {
                        shakeX += RandSigned() * 2f * shake.Item1 * (1f - progress);
                        shakeY += RandSigned() * 2f * shake.Item1 * (1f - progress);
                    }
                }
                // Only the newest 40 shakes are kept, with the oldest removed first.
                if (shakes.Count > 40)
                {
                    shakes.RemoveRange(0, shakes.Count - 40);
                }
                // zoomIn eases from 0 to 1 over 0.8 s starting at TM - 0.15. Once the result is
                // built it eases back to 0 over 0.6 s starting 0.7 s before rampEnd().
                float zoomIn = ChatWindowUI.FIO(ARamp(TM - 0.15f, 0.8f)) * (1f - (built ? ChatWindowUI.FIO(ARamp(rampEnd() - 0.7f, 0.6f)) : 0f));
                // Full zoom is 1.38, while the camera target moves from (190, 320) to (178, FACE -
                // 40).
                float zoom = 1f + 0.38f * zoomIn;
                float camX = Mathf.Lerp(190f, 178f, zoomIn);
                float camY = Mathf.Lerp(320f, FACE - 40f, zoomIn);
                // Translates so the camera target lands at the centre of the view. For example,
                // with width 380, camX 178 and zoom 1.38, x = 190 - 245.64 = -55.64.
                cam.style.translate = new StyleTranslate(new Translate(new Length(width / 2f - camX * zoom + shakeX), new Length(height / 2f - camY * zoom + shakeY)));
                cam.style.scale = new StyleScale(new Scale(new Vector2(zoom, zoom)));
                float[] hits = Times();
                float heat = Glow();
                Color heatColor = ChatWindowUI.Ramp(ChatWindowUI.HeatRamp, heat);
                // The product of the two sines stays within ±1, so flicker ranges from 0.7 to 1.0.
                float flicker = 0.85f + 0.15f * Mathf.Sin(t * 9f) * Mathf.Sin(t * 3.3f);
                // Dim opacity starts at 0.65, eases to 0.15 over the first 0.35 s, then rises by
                // 0.25 over the 2 s after the first hit.
                dim.style.opacity = 0.15f + 0.25f * ARamp(hits[0], 2f) + 0.5f * (1f - ARamp(0f, 0.35f));
                fireA.style.unityBackgroundImageTintColor = new Color(1f, 0.51f, 0.2f, (0.3f + 0.12f * Mathf.Sin(t * 2f)) * flicker);
                fireB.style.unityBackgroundImageTintColor = new Color(1f, 0.47f, 0.16f, 0.12f * flicker);
                // Around the reveal the anvil fades to 0.2, except on a burst, where it stays
                // opaque.
                float anvilAlpha = ((built && !burst) ? (1f - 0.8f * ARamp(rampEnd() - 0.3f, 0.5f)) : 1f);
                anvil.style.opacity = anvSh.style.opacity = anvilAlpha;
                float recoil = 0f;
                // recoil is the strongest decay among the hits already reached. e^(-16·0.1) ≈ 0.2,
                // so the kick is mostly gone 0.1 s after a hit.
                for (int hitIndex = 0; hitIndex < 3; hitIndex++)
                {
                    if (built && t >= hits[hitIndex])
                    {
                        recoil = Mathf.Max(recoil, Mathf.Exp(-(t - hits[hitIndex]) * 16f));
                    }
                }
                anvil.style.translate = new StyleTranslate(new Translate(new Length(0f), new Length(recoil * 2.5f)));
                // The ingot is shown from TM - 0.15 until the reveal at rampEnd(). Once shards exist
                // it is hidden, because the shards replace it.
                bool showIngot = t >= TM - 0.15f && (!built || !(t >= rampEnd())) && shards == null;
                ChatWindowUI.FxPlace(faceGlow, 108f, FACE - 70f, 140f, 140f);
                // The face glow shows only from TM - 0.2 while the ingot is visible, and its
                // strength scales with heat.
                faceGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(heatColor, (t >= TM - 0.2f & showIngot) ? (0.45f * heat) : 0f);
                // For each material, z from Mat drives visibility (hidden from 1), shrink, spin
                // and heat. For example, z = 0.5 gives a size of 52·(1 - 0.075) = 48.1. The
                // fade-in starts 0.35 s before the material's slot at B0 + mat·GAP.
                for (int mat = 0; mat < N; mat++)
                {
                    Vector3 pos = Mat(mat, t);
                    float fade = ARamp(B0 + mat * GAP - 0.35f, 0.3f);
                    float size = 52f * (1f - 0.6f * pos.z * pos.z * pos.z);
                    bool visible = pos.z < 1f;
                    StyleEnum<DisplayStyle> matDisplay = visible ? DisplayStyle.Flex : DisplayStyle.None;
                    matGlow[mat].style.display = matDisplay;
                    matHot[mat].style.display = matDisplay;
                    matEl[mat].style.display = matDisplay;
                    if (visible)
                    {
                        ChatWindowUI.FxPlace(matEl[mat], pos.x - size / 2f, pos.y - size / 2f, size, size);
                        matEl[mat].style.opacity = fade;
                        // z·5 is an angle in radians; 57.29578 converts it to degrees.
                        matEl[mat].style.rotate = new StyleRotate(new Rotate(new Angle(pos.z * 5f * 57.29578f)));
                        ChatWindowUI.FxPlace(matHot[mat], pos.x - size / 2f, pos.y - size / 2f, size, size);
                        matHot[mat].style.rotate = new StyleRotate(new Rotate(new Angle(pos.z * 5f * 57.29578f)));
                        matHot[mat].style.opacity = 0.8f * pos.z * pos.z * pos.z;
                        ChatWindowUI.FxPlace(matGlow[mat], pos.x - 40f, pos.y - 40f, 80f, 80f);
                        // The glow takes the rarity color of mats[mat]. It falls back to the id
                        // "eq_pick_basic" when mats is null or empty.
                        matGlow[mat].style.unityBackgroundImageTintColor = ChatWindowUI.WithA(Rarities.Color(Items.RarityOf((mats != null && mats.Length != 0) ? mats[mat] : "eq_pick_basic")), 0.35f * fade);
                    }
                }
                StyleEnum<DisplayStyle> ingotDisplay = showIngot ? DisplayStyle.Flex : DisplayStyle.None;
                ingGlow.style.display = ingotDisplay;
                ingot.style.display = ingotDisplay;
                if (showIngot)
                {
                    // pop scales the ingot in over 0.35 s. recoil squashes its height by up to 25%
                    // and widens the drawn width by up to 20%.
                    float pop = ChatWindowUI.FBack(ARamp(TM - 0.15f, 0.35f));
                    float shape = (built ? SimF() : 0f);
                    float ingotW = (66f + 30f * shape) * pop;
                    float ingotH = (50f - 16f * shape) * pop * (1f - 0.25f * recoil);
                    // After the final hit of a burst, the ingot trembles by ± 1.5 px.
                    float jitter = (burst && t > hits[2]) ? (Mathf.Sin(t * 60f) * 1.5f) : 0f;
                    float ingotY = FACE - ingotH / 2f + 2f;
                    float drawW = ingotW * (1f + 0.2f * recoil);
                    ChatWindowUI.FxPlace(ingot, 178f + jitter - drawW / 2f, ingotY - ingotH / 2f, drawW, ingotH);
                    ingHot.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(heatColor, 0.3f + 0.25f * heat);
                    if (burst && t >= hits[2])
                    {
                        // On a burst, the tint darkens over the 0.5 s after the final hit.
                        ingot.style.unityBackgroundImageTintColor = Color.Lerp(Color.white, new Color(0.35f, 0.22f, 0.18f), ARamp(hits[2], 0.5f));
                    }
                    else
                    {
                        ingot.style.unityBackgroundImageTintColor = Color.white;
                    }
                    float rarityGlow = ((built && !burst && t >= hits[2]) ? ARamp(hits[2], 0.4f) : 0f);
                    // The rarity glow after the final hit is weaker on a downgrade (0.25 against
                    // 0.7) and pulses between 0.8 and 1.0.
                    ingRar.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(Color.Lerp(rc, Color.white, 0.3f), ((down ? 0.25f : 0.7f) * rarityGlow) * (0.8f + 0.2f * Mathf.Sin(t * 12f)));
                    float reveal = ((built && !burst && t >= rampEnd() - 0.5f) ? ARamp(rampEnd() - 0.5f, 0.5f) : 0f);
                    // The glow grows from 120 to 200 square while staying centred at x = 178: at
                    // reveal 0 it is 118 + 60, and at reveal 1 it is 78 + 100.
                    ChatWindowUI.FxPlace(ingGlow, 118f - 40f * reveal, ingotY - 60f - 40f * reveal, 120f + 80f * reveal, 120f + 80f * reveal);
                    ingGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(Color.Lerp(heatColor, Color.white, reveal), Mathf.Min(1f, 0.35f * heat + 0.9f * reveal));
                }
                if (shards != null)
                {
                    // since counts from shard creation at hits[2] + 0.5. alpha stays 1 until since
                    // is 0.5, then fades, and reaches 0 at 0.9.
                    float since = t - hits[2] - 0.5f;
                    float alpha = 1f - Mathf.Clamp01((since - 0.5f) / 0.4f);
                    foreach (ChatWindowUI.FxShard shard in shards)
                    {
                        shard.el.style.display = (StyleEnum<DisplayStyle>)((alpha > 0f) ? DisplayStyle.Flex : DisplayStyle.None);
                        if (!(alpha <= 0f))
                        {
                            float spread = 20f + 120f * ChatWindowUI.FOut(Mathf.Clamp01(since / 0.6f));
                            shard.el.style.opacity = alpha;
                            // Spread eases from 20 to 140 over 0.6 s. 500·since² adds a fall, 405
                            // px by since 0.9. Vertical spread is halved.
                            shard.el.style.translate = new StyleTranslate(new Translate(new Length(shard.vx * spread), new Length(shard.vy * spread * 0.5f + 500f * since * since)));
                            shard.el.style.rotate = new StyleRotate(new Rotate(new Angle(shard.w * 3f * since * 57.29578f)));
                        }
                    }
                }
                // Once built and past rampEnd() the hammer is hidden; before TM it is hidden too.
                float? hammerAngle;
                if (built && t >= rampEnd())
                {
                    hammerAngle = null;
                }
                else
                {
                    hammerAngle = MetalDeg();
                }
                hammer.style.display = (StyleEnum<DisplayStyle>)((hammerAngle != null && t >= TM) ? DisplayStyle.Flex : DisplayStyle.None);
                for (int gi = 0; gi < 2; gi++)
                {
                    ghost[gi].style.display = (StyleEnum<DisplayStyle>)DisplayStyle.None;
                }
                if (hammerAngle != null && t >= TM)
                {
                    hammer.style.rotate = new StyleRotate(new Rotate(new Angle(hammerAngle.Value)));
                    // In the 0.08 s before each hit, two ghosts trail 10° and 5° behind the hammer
                    // at opacities 0.25 and 0.45.
                    for (int hitIndex = 0; hitIndex < 3; hitIndex++)
                    {
                        if (t > hits[hitIndex] - 0.08f && t < hits[hitIndex])
                        {
                            for (int gj = 0; gj < 2; gj++)
                            {
                                ghost[gj].style.display = (StyleEnum<DisplayStyle>)DisplayStyle.Flex;
                                ghost[gj].style.rotate = new StyleRotate(new Rotate(new Angle(hammerAngle.Value - ((gj == 0) ? 10f : 5f))));
                                ghost[gj].style.opacity = ((gj == 0) ? 0.25f : 0.45f);
                            }
                        }
                    }
                }
                // Over 0.6 s from 0.2 s before rampEnd(), the revealed item moves from (178, FACE
                // - 20) to (190, 300) and grows from 60 to 132. After 0.8 s shown, it bobs by ± 3
                // px.
                if (built && !burst && t >= rampEnd())
                {
                    float shown = t - rampEnd();
                    float settle = ChatWindowUI.FIO(ARamp(rampEnd() - 0.2f, 0.6f));
                    float itemX = Mathf.Lerp(178f, 190f, settle);
                    float itemY = Mathf.Lerp(FACE - 20f, 300f, settle) + ((shown > 0.8f) ? (Mathf.Sin(t * 2.4f) * 3f) : 0f);
                    float itemSize = Mathf.Lerp(60f, 132f, settle);
                    revItem.style.display = (StyleEnum<DisplayStyle>)DisplayStyle.Flex;
                    ChatWindowUI.FxPlace(revItem, itemX - itemSize / 2f, itemY - itemSize / 2f, itemSize, itemSize);
                    revWhite.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, 1f - ARamp(rampEnd(), 0.45f));
                    ChatWindowUI.FxPlace(revGlow, 10f, 120f, 360f, 360f);
                    revGlow.style.opacity = ARamp(rampEnd(), 0.4f);
                    revGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(Color.Lerp(rc, Color.white, 0.25f), up ? 0.6f : 0.42f);
                    ChatWindowUI.FxPlace(revAura, itemX - itemSize * 0.8f, itemY - itemSize * 0.8f, itemSize * 1.6f, itemSize * 1.6f);
                    revAura.style.opacity = ARamp(rampEnd() + 0.1f, 0.4f);
                    revAura.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(rc, 0.55f);
                }
                // Each flash is (color, strength, start, duration). It rises over the first 10%
                // and falls over the rest, and only the strongest flash sets the color. For
                // example, strength 0.85 at progress 0.05 gives 0.425.
                float flashAlpha = 0f;
                Color flashColor = Color.white;
                foreach (var entry in flashes)
                {
                    float progress = (t - entry.Item3) / entry.Item4;
                    if (!(progress < 0f) && !(progress > 1f))
                    {
                        float strength = entry.Item2 * ((progress < 0.1f) ? (progress / 0.1f) : (1f - (progress - 0.1f) / 0.9f));
                        if (strength > flashAlpha)
                        {
                            flashAlpha = strength;
                            flashColor = entry.Item1;
                        }
                    }
                }
                flash.style.backgroundColor = flashColor;
                flash.style.opacity = flashAlpha;
                // Counts the hits already reached, for the caption's "n / 3".
                int struck = 0;
                if (built)
                {
                    foreach (float hitTime in hits)
                    {
                        if (t >= hitTime)
                        {
                            struck++;
                        }
                    }
                }
                string label = title ?? (recomb ? "재조합 중…" : "합성 중…");
                // Before TM the caption is the label. Until the final hit it shows the hit
                // counter. Until rampEnd() it shows outcome text chosen by up, then burst, then
                // down, then the default. After that it is empty.
                string caption = ((t < TM) ? label : ((!built || t < hits[2]) ? (label.TrimEnd('…') + "  두드린다  " + struck + " / 3") : ((built && t < rampEnd()) ? (up ? "…빛깔이 바뀐다!" : (burst ? "어… 금이 간다!" : (down ? "…어째 탁하다" : "모양이 잡혔다"))) : "")));
                Cap(caption);
                // Puts the 240-wide caption 64 px above the bottom, centred.
                cap.style.top = height - 64f;
                cap.style.left = (width - 240f) / 2f;
                cap.style.right = StyleKeyword.Auto;
                // fired guards so the card and the button are each added once.
                if (built && t >= ztEnd() && !fired.Contains("card"))
                {
                    fired.Add("card");
                    ShowResult();
                }
                if (built && t >= revEnd() && !fired.Contains("btn"))
                {
                    fired.Add("btn");
                    AddOk();
                }
                // Children whose userData holds a float are animated from that start time. Stamps
                // shrink from 2.4 to 0.95 over the first 70% of their ramp, then settle to 1.
                // Other rows rise 10 px while fading in over 0.4 s, or 0.26 s for "ap-btns". After
                // a skip, both snap to full.
                foreach (VisualElement child in ui.Children())
                {
                    if (!(child.userData is float))
                    {
                        continue;
                    }
                    float start = (float)child.userData;
                    if (child.ClassListContains("forge-stamp"))
                    {
                        float stampT = ((!fired.Contains("skip")) ? ARamp(start + 0.1f, 0.4f) : 1f);
                        child.style.opacity = Mathf.Clamp01(stampT / 0.7f);
                        // For example, stampT 0.35 gives scale lerp(2.4, 0.95, 0.5) = 1.675 and
                        // opacity 0.5.
                        float stampScale = ((stampT < 0.7f) ? Mathf.Lerp(2.4f, 0.95f, stampT / 0.7f) : Mathf.Lerp(0.95f, 1f, (stampT - 0.7f) / 0.3f));
                        child.style.scale = new StyleScale(new Scale(new Vector2(stampScale, stampScale)));
                        continue;
                    }
                    float rise = (fired.Contains("skip") ? 1f : ARamp(start, child.ClassListContains("ap-btns") ? 0.26f : 0.4f));
                    child.style.opacity = rise;
                    child.style.translate = new StyleTranslate(new Translate(new Length(0f), new Length(10f * (1f - ChatWindowUI.FOut(rise)))));
                }
                skipTip.style.opacity = ((built && t >= revEnd()) ? 0f : 1f);
                // The canvases are marked for repaint on every tick, so their drawing follows the
                // new state.
                backCv.MarkDirtyRepaint();
                crackCv.MarkDirtyRepaint();
                sparkCv.MarkDirtyRepaint();
                raysCv.MarkDirtyRepaint();
                confCv.MarkDirtyRepaint();
            }
        }

        private sealed partial class FuseFxScope
        {
            /// <summary>
            /// The source for Rand01 and RandSigned.
            /// </summary>
            public System.Random rnd;

            /// <summary>
            /// Anchors the pour timeline: TTilt is 0.6 s after it, plus wait.
            /// </summary>
            public float TDropEnd;

            /// <summary>
            /// Added to TTilt, so every mark from the tilt onward moves later by the same amount.
            /// </summary>
            public float wait;

            /// <summary>
            /// Lengthens the pour from 1.6 s to 2 s and enables glints.
            /// </summary>
            public bool up;

            public ChatWindowUI owner;

            /// <summary>
            /// Enables steam from TBurstLip().
            /// </summary>
            public bool burst;

            public int landed;

            public int N;

            public Vector2 PV;

            public List<float[]> CAM;

            public float TDrop;

            public float speed;

            public float stopUntil;

            public List<(Color, float, float, float)> flashes;

            public float t;

            public List<(float, float, float)> shakes;

            public List<ChatWindowUI.FxQ> parts;

            public Label cap;

            public bool built;

            public string shapeId;

            public string oreId;

            public Texture2D itemT;

            public Texture2D silT;

            public Color rc;

            public VisualElement cavEdge;

            public VisualElement cavDark;

            public VisualElement fillSil;

            public VisualElement slagLi;

            public VisualElement slagRi;

            public VisualElement fillDet;

            public VisualElement coolArt;

            public VisualElement revItem;

            public List<ChatWindowUI.FxShard> shards;

            public Texture2D moldT;

            public VisualElement shardBox;

            public Vector2 MOLD;

            public bool done;

            public IVisualElementScheduledItem job;

            public VisualElement over;

            public bool skipReq;

            public VisualElement ui;

            public int oreTotal;

            public int lots;

            public Action send;

            public float wob;

            public float CPX;

            public Vector2 OPEN;

            public float CPY;

            public Vector2 LIP;

            public List<Vector3> bubbles;

            public List<Vector2> ripples;

            public List<ChatWindowUI.FxCrack> cracks;

            public Vector2 SPRUE;

            public List<ChatWindowUI.FxBeam> beams;

            public List<Vector3> glints;

            public List<ChatWindowUI.FxSteam> steam;

            public Vector2 MC;

            public List<ChatWindowUI.FxConf> confs;

            public float GAP;

            public float wobV;

            public float lastReal;

            public bool sent;

            public VisualElement cam;

            public VisualElement lightA;

            public VisualElement lightB;

            public VisualElement[] ores;

            public VisualElement cru;

            public VisualElement moldBox;

            public VisualElement moldSh;

            public bool cavShown;

            public VisualElement fillBox;

            public ChatWindowUI.FxCanvas speckCv;

            public VisualElement fillGlow;

            public VisualElement finGlow;

            public VisualElement dim;

            public VisualElement revGlow;

            public VisualElement pillar;

            public VisualElement slagL;

            public VisualElement slagR;

            public VisualElement flash;

            public HashSet<string> fired;

            public Label skipTip;

            public ChatWindowUI.FxCanvas hangCv;

            public ChatWindowUI.FxCanvas cruCv;

            public ChatWindowUI.FxCanvas moldCv;

            public ChatWindowUI.FxCanvas streamCv;

            public ChatWindowUI.FxCanvas raysCv;

            public ChatWindowUI.FxCanvas sparkCv;

            public ChatWindowUI.FxCanvas confCv;

            internal float Rand01()
            {
                // Returns a value in [0, 1).
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                // Returns a value in [-0.5, 0.5), centred on zero.
                return (float)rnd.NextDouble() - 0.5f;
            }

            internal float TTilt()
            {
                // Each later mark chains off this one. For example, TDropEnd 2, wait 0 and a 1.6 s
                // pour give TTilt 2.6, TPour 3.1, TPourEnd 4.7, TBoom 4.85, TCoolEnd 5.75, TBreak
                // 6.8, TRise 6.92 and TCard 7.67.
                return TDropEnd + 0.6f + wait;
            }

            internal float TPour()
            {
                return TTilt() + 0.5f;
            }

            internal float PourDur()
            {
                if (!up)
                {
                    return 1.6f;
                }
                return 2f;
            }

            internal float TPourEnd()
            {
                return TPour() + PourDur();
            }

            internal float TUpLip()
            {
                // The upgrade mark falls at 55% of the pour; with a 2 s pour that is TPour + 1.1.
                return TPour() + PourDur() * 0.55f;
            }

            internal float TBurstLip()
            {
                // The burst mark falls at 60% of the pour, a little after the upgrade mark.
                return TPour() + PourDur() * 0.6f;
            }

            internal float TBoom()
            {
                return TPourEnd() + 0.15f;
            }

            internal float TCoolEnd()
            {
                return TBoom() + 0.9f;
            }

            /// <summary>
            /// This gives the offset of each mark after TCoolEnd(). Index 1 is at 0 s, index 2 at 0.36 s
            /// and any other index at 0.7 s, so the order is not by index.
            /// </summary>
            internal float TCrack(int i)
            {
                float a = TCoolEnd();
                float b;
                switch (i)
                {
                    case 2:
                        b = 0.36f;
                        break;

                    case 1:
                        {
                            b = 0f;
                            break;
                        }

                    default:
                        {
                            b = 0.7f;
                            break;
                        }
                }
                // With TCoolEnd 5.75, index 1 falls at 5.75, index 2 at 6.11 and the rest at 6.45,
                // all before TBreak at 6.8.
                return a + b;
            }

            internal float TBreak()
            {
                return TCoolEnd() + 1.05f;
            }

            internal float TRise()
            {
                return TBreak() + 0.12f;
            }

            internal float TCard()
            {
                return TRise() + 0.75f;
            }

            internal float TButtons()
            {
                // The buttons come 1.4 s after the card when the owner has fuse groups, otherwise
                // 0.7 s.
                return TCard() + ((owner._fuseGroups != null) ? 1.4f : 0.7f);
            }

            internal float TDone()
            {
                return TButtons() + 0.3f;
            }

            /// <summary>
            /// Returns a tilt angle in radians, zero before TTilt.
            /// </summary>
            internal float PourIn(float tt)
            {
                if (tt < TTilt())
                {
                    return 0f;
                }
                if (tt < TPour())
                {
                    // 1.012291 equals 58·π/180, the value the next branch starts from, so the
                    // angle is continuous at TPour().
                    return 1.012291f * ChatWindowUI.FIO(ChatWindowUI.FK(tt, TTilt(), TPour() - TTilt()));
                }
                if (tt < TPourEnd())
                {
                    // During the pour the angle moves from 58° to 78°.
                    return (58f + 20f * ChatWindowUI.FK(tt, TPour(), PourDur())) * ((float)Math.PI / 180f);
                }
                // 1.3613569 rad is 78°. The angle eases from there back to 0 over 0.6 s, with no
                // jump at TPourEnd().
                return 1.3613569f * (1f - ChatWindowUI.FIO(ChatWindowUI.FK(tt, TPourEnd(), 0.6f)));
            }

            internal float RiseK(float tt)
            {
                // The progress starts 0.15 s into the strike and still finishes at TPourEnd().
                return ChatWindowUI.FIO(ChatWindowUI.FK(tt, TPour() + 0.15f, PourDur() - 0.15f));
            }

            internal bool GlintOn(float tt)
            {
                // Glints appear only on an upgrade, from TUpLip() on.
                return up && tt >= TUpLip();
            }

            internal bool SteamOn(float tt)
            {
                // Steam appears only on a burst, from TBurstLip() on.
                return burst && tt >= TBurstLip();
            }
        }
    }
}
