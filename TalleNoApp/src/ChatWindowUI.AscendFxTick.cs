/*
 * Plays one frame of the ascension effect at a time. Tick turns real elapsed time into a clamped,
 * freezable step and fires the send callback once. It waits for the owner's result, runs Build
 * when it arrives, and applies a skip request. It then advances t and calls StepEvents, which
 * fires the timed bursts, shakes, freezes, flashes and confetti for each moment crossed between
 * the old and new t, and moves the particles. Tick then places and tints every element from t and
 * the built/ok state, updates the caption and UI children, and repaints the canvases. Small
 * helpers confirm a result after closing the effect, order pet rows, and hold hatch-stage state.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // 승급 연출 상태 — 매 프레임 Tick 으로 진행.
        private sealed partial class AscendFxScope
        {
            // 이전 시각(prev) → 현재 시각(tt) 사이에 지나간 타이밍 이벤트를 발동하고 파티클을 갱신한다.
            internal void StepEvents(float prev, float tt, float dt)
            {
                // Each of the three materials has a beat time. The material bursts at its beat,
                // and 0.25 s later the ore takes the hit with a shake and a short freeze.
                for (int i = 0; i < 3; i++)
                {
                    float beat = beats[i];
                    // The burst starts from where the material is drawn at the new time, so it
                    // matches the frame about to be shown.
                    Vector2 pos = new Vector2(peds[i].x, MatY(i, tt));
                    // The prev < x && tt >= x test fires each moment once, on the frame whose step
                    // crosses it. With a beat of 1.0, prev 0.98 and tt 1.01 fire it, and the next
                    // frame (prev 1.01) does not.
                    if (prev < beat && tt >= beat)
                        Burst(pos.x, pos.y, 12, matC, Color.white, 30f, 140f, 60f, 0.5f);
                    if (prev < beat + 0.25f && tt >= beat + 0.25f)
                    {
                        Burst(190f, OreY(tt), 18, matC, Color.white, 60f, 220f, 0f, 0.5f);
                        Shake(2.5f, 0.18f);
                        Freeze(0.05f);
                    }
                }

                // The success and failure branches wait for built. ImpactTime() and RevealTime() are only
                // meaningful once the result has arrived and Build() has run.
                if (built && ok && prev < ImpactTime() && tt >= ImpactTime())
                {
                    // This is the success impact. It only fires once Build has run and the result
                    // is a success.
                    Shake(5f, 0.3f);
                    Burst(190f, OreY(tt), 30, Color.Lerp(CYANL, Color.white, 0.4f), Color.white, 80f, 300f, 200f, 0.8f);
                }

                if (built && ok && prev < RevealTime() && tt >= RevealTime())
                {
                    // The reveal flash is warm when tae is set and cool otherwise. The same frame
                    // also freezes, shakes and bursts.
                    Flash(tae ? new Color(1f, 0.93f, 0.86f) : new Color(0.92f, 0.99f, 1f), 0.95f, 0.55f);
                    Freeze(0.08f);
                    Shake(6f, 0.4f);
                    Burst(190f, 300f, 40, CYANL, Color.Lerp(CYANL, Color.white, 0.6f), 150f, 440f, 380f, 0.9f);
                    // There are five confetti colours. The n % 5 below cycles through them, so the
                    // 80 pieces give 16 of each colour.
                    Color32[] palette =
                    {
                        new Color32(95, 216, 240, 255),
                        new Color32(255, 211, 107, 255),
                        new Color32(255, 255, 255, 255),
                        new Color32(8, 145, 178, 255),
                        new Color32(255, 140, 192, 255)
                    };
                    // Confetti x is spread across the overlay width read on this frame.
                    float width = over.layout.width;
                    for (int n = 0; n < 80; n++)
                    {
                        // Confetti starts 20 to 110 px above the top and falls at 120 to 280 px/s.
                        // Its at time is staggered up to 0.4 s after tt, so pieces enter over time
                        // rather than all at once.
                        confs.Add(new FxConf
                        {
                            x = Rand01() * width,
                            y = -20f - Rand01() * 90f,
                            vx = RandSigned() * 60f,
                            vy = 120f + Rand01() * 160f,
                            r = Rand01() * 6f,
                            w = RandSigned() * 12f,
                            c = palette[n % 5],
                            at = tt + Rand01() * 0.4f
                        });
                    }
                }

                // On failure, the cracks, the shatter and the dust are all timed from
                // ImpactTime(), CaptionTime() and RevealTime().
                if (built && !ok)
                {
                    float crackAt = ImpactTime();
                    // There are three crack hits at 0, 0.2 and 0.38 s after impact. Their shake
                    // strength grows 2, 3.5 and 5 with n.
                    float[] hits = { crackAt, crackAt + 0.2f, crackAt + 0.38f };
                    for (int n = 0; n < 3; n++)
                    {
                        if (prev < hits[n] && tt >= hits[n])
                        {
                            Shake(2f + n * 1.5f, 0.18f);
                            Burst(190f, OreY(tt), 8, new Color(1f, 0.54f, 0.6f), Color.white, 40f, 140f, 300f, 0.4f);
                        }
                    }

                    // At CaptionTime() the prism shatters with the strongest shake of the failure
                    // path, a freeze, a red flash and a burst.
                    if (prev < CaptionTime() && tt >= CaptionTime())
                    {
                        Shake(7f, 0.4f);
                        Freeze(0.08f);
                        Flash(new Color(1f, 0.45f, 0.5f), 0.3f, 0.35f);
                        Burst(190f, OreY(tt), 30, Color.white, new Color(0.78f, 0.72f, 1f), 80f, 300f, 500f, 0.8f);
                        for (int n = 0; n < 26; n++)
                        {
                            // These 26 heavy debris particles (gravity 900) scatter around the ore
                            // in random hues and are marked dull.
                            parts.Add(new FxQ
                            {
                                x = 190f + RandSigned() * 60f,
                                y = OreY(tt) + RandSigned() * 60f,
                                vx = RandSigned() * 300f,
                                vy = -Rand01() * 220f,
                                g = 900f,
                                life = 0.9f,
                                sz = 1f + Rand01() * 1.6f,
                                c = Color.HSVToRGB(Rand01(), 0.45f, 1f),
                                dull = true
                            });
                        }
                        // Each shard element is placed in a 116 × 116 box at x 132, which is 190 −
                        // 58. The box is centred on the ore at (190, OreY).
                        shards = PrismShards(prT, 116, PINKL);
                        foreach (FxShard piece in shards)
                        {
                            piece.el = FxEl(shardBox, piece.tex);
                            FxPlace(piece.el, 132f, OreY(tt) - 58f, 116f, 116f);
                            // Each shard turns around its own origin, so the rotation set later in
                            // Tick spins it in place rather than around the box corner.
                            piece.el.style.transformOrigin = new TransformOrigin(piece.sx, piece.sy);
                        }
                    }

                    // The dust burst lands 0.288 s after the RevealTime() moment. It only runs on the
                    // failure branch, after the prism has shattered at CaptionTime().
                    float dustAt = RevealTime() + 0.28800002f;
                    // Ten slow, low-gravity dust puffs rise from the floor at y 330.
                    if (prev < dustAt && tt >= dustAt)
                    {
                        Shake(2f, 0.15f);
                        for (int n = 0; n < 10; n++)
                        {
                            parts.Add(new FxQ
                            {
                                x = 190f + RandSigned() * 30f,
                                y = 330f,
                                vx = RandSigned() * 60f,
                                vy = -20f - Rand01() * 40f,
                                g = 60f,
                                life = 0.8f,
                                sz = 1.2f + Rand01(),
                                c = new Color(0.6f, 0.62f, 0.75f, 0.8f),
                                dull = true
                            });
                        }
                    }
                }

                // 배경에 떠오르는 잔광
                if (Rand01() < dt * 6f)
                {
                    // This ambient mote spawns with probability dt × 6 per frame, about six per
                    // second on average. They rise from below the view. When the clock is frozen,
                    // dt is 0 and none spawn.
                    parts.Add(new FxQ
                    {
                        x = -20f + Rand01() * 420f,
                        y = 600f,
                        vx = RandSigned() * 10f,
                        vy = -18f - Rand01() * 20f,
                        g = 0f,
                        life = 4f + Rand01() * 2f,
                        sz = 0.9f + Rand01() * 0.9f,
                        c = new Color(0.55f, 0.7f, 1f, 0.55f)
                    });
                }

                // The loop runs backwards so RemoveAt does not skip the next particle. The updated
                // particle is stored back before the age check.
                for (int n = parts.Count - 1; n >= 0; n--)
                {
                    FxQ q = parts[n];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    // Horizontal drag keeps 30% of vx per second of steps. With dt 0.05 the factor
                    // is about 0.94 per frame.
                    q.vx *= Mathf.Pow(0.3f, dt);
                    parts[n] = q;
                    if (q.age >= q.life)
                        parts.RemoveAt(n);
                }

                // Confetti is not removed in this loop. It only moves once t reaches its own at
                // time, and the list is emptied on skip.
                for (int n = 0; n < confs.Count; n++)
                {
                    FxConf f = confs[n];
                    // Confetti whose start time has not come yet stays still at its spawn point
                    // above the view.
                    if (tt < f.at)
                        continue;
                    f.x += f.vx * dt;
                    f.y += f.vy * dt;
                    f.r += f.w * dt;
                    confs[n] = f;
                }
            }

            /// <summary>
            /// Tick is called once per frame and owns the clock t. StepEvents must run after t is
            /// advanced, and the visuals below read the new t.
            /// </summary>
            internal void Tick()
            {
                // Without a panel the overlay is detached, so the effect ends at once.
                if (over.panel == null)
                {
                    Finish();
                    return;
                }

                float now = Time.realtimeSinceStartup;
                // The real-time gap is capped at 0.05 s, so a 0.2 s hitch advances the effect by
                // only 0.05 s.
                float delta = Mathf.Min(0.05f, now - lastReal);
                lastReal = now;
                // Until the real-time mark stopUntil passes, the step is zero. That freezes t,
                // particles and ambient spawns for that time.
                float step = now < stopUntil ? 0f : delta;

                // The send callback fires once, when t first reaches 0.3 s.
                if (!sent && t >= 0.3f)
                {
                    sent = true;
                    send?.Invoke();
                }
                // If the result hasn't arrived by just before ImpactTime(), waiting time builds up. step
                // still advances t here. After more than 6 s of waiting, the effect closes through
                // Finish().
                if (!owner._ascGot && t + step >= ImpactTime() - 0.05f)
                {
                    wait += step;
                    if (wait > 6f)
                    {
                        Finish();
                        return;
                    }
                }
                // Build runs once, on the first frame after the owner reports the result. The
                // built flag gates every result-dependent branch.
                if (owner._ascGot && !built)
                    Build();
                // A skip request is ignored until the result is built. It then jumps straight to
                // the button time EndTime() and clears every transient effect, so nothing left over
                // plays out later. step is zeroed so this frame doesn't move past EndTime(). The
                // "skip" mark makes the UI children show at full opacity at once.
                if (skipReq && built)
                {
                    skipReq = false;
                    if (t < EndTime())
                    {
                        t = EndTime();
                        parts.Clear();
                        confs.Clear();
                        flashes.Clear();
                        shakes.Clear();
                        stopUntil = 0f;
                        step = 0f;
                        fired.Add("skip");
                    }
                }

                // prev is kept so StepEvents can find which timed moments this step crosses.
                float prev = t;
                t += step;
                StepEvents(prev, t, step);
                // Rotation speed ranges from 0.4 to 2.6 per second, depending on AscendWave(t).
                rot += step * (0.4f + 2.2f * AscendWave(t));

                // The simulation has already advanced, but nothing is placed until the overlay has
                // a real width.
                Rect box = over.layout;
                float width = box.width;
                float height = box.height;
                if (width <= 0f)
                    return;

                float shakeX = 0f, shakeY = 0f;
                foreach (var sh in shakes)
                {
                    // Each shake is (strength, start, duration). Its random offset fades linearly
                    // to zero over its duration, and overlapping shakes add up.
                    float p = (t - sh.Item2) / sh.Item3;
                    if (p >= 0f && p < 1f)
                    {
                        shakeX += RandSigned() * 2f * sh.Item1 * (1f - p);
                        shakeY += RandSigned() * 2f * sh.Item1 * (1f - p);
                    }
                }
                // The camera moves scene point (190, 320) to the centre of the overlay, then adds
                // the shake offset.
                cam.style.translate = new Translate(width / 2f - 190f + shakeX, height / 2f - 320f + shakeY);

                float charge = BeatGlow(t);
                float wave = AscendWave(t);
                float coreY = OreY(t);
                float fadeIn = FK(t, 0f, 0.4f);
                bool cracking = built && !ok && t >= ImpactTime();
                bool broken = built && !ok && t >= CaptionTime();
                // The prism stays visible until the success reveal at RevealTime(), and on failure until
                // it breaks at CaptionTime().
                bool showPrism = (!(built && ok) || !(t >= RevealTime())) && !broken;

                // Dim opacity has a base of 0.2 and rises with the wave. It gains up to 0.15 after
                // the reveal and has an extra term that falls away as fadeIn grows.
                dim.style.opacity = 0.2f + 0.3f * wave + (built && t >= RevealTime() ? 0.15f * FK(t, RevealTime(), 0.5f) : 0f) + 0.5f * (1f - fadeIn);
                // Before the build, pedestals stay fully opaque, because RevealTime() only has
                // meaning afterwards.
                float pedAlpha = built ? 1f - FK(t, RevealTime(), 0.35f) : 1f;

                for (int i = 0; i < 3; i++)
                {
                    float beat = beats[i];
                    float pre = FK(t, beat - 0.4f, 0.4f);
                    float absorb = FK(t, beat, 0.22f);
                    float matY = MatY(i, t);
                    float glow = 0.35f + 0.65f * (1f - FK(t, beat + 0.1f, 0.5f));
                    pedEl[i].style.opacity = pedSh[i].style.opacity = pedAlpha;
                    pedGlow[i].style.unityBackgroundImageTintColor = WithA(PINK, 0.45f * glow * fadeIn * pedAlpha);

                    // A material disappears once its absorb value reaches 1. Until then its core,
                    // white overlay and glow are placed together.
                    bool visible = absorb < 1f;
                    StyleEnum<DisplayStyle> display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                    matEl[i].style.display = matGlow[i].style.display = matWhite[i].style.display = display;
                    if (visible)
                    {
                        // The material shrinks as it is absorbed. At absorb 0.5 it is 50 × 0.75 =
                        // 37.5 px.
                        float size = 50f * (1f - absorb * 0.5f);
                        FxPlace(matEl[i], peds[i].x - size / 2f, matY - size / 2f, size, size);
                        matEl[i].style.opacity = (1f - absorb) * fadeIn;
                        FxPlace(matWhite[i], peds[i].x - size / 2f, matY - size / 2f, size, size);
                        // The white overlay brightens ahead of the beat and takes over as
                        // absorption proceeds.
                        matWhite[i].style.opacity = 0.28f * pre * (1f - absorb) + 0.5f * absorb;
                        float glowSize = 88f;
                        FxPlace(matGlow[i], peds[i].x - glowSize / 2f, matY - glowSize / 2f, glowSize, glowSize);
                        matGlow[i].style.unityBackgroundImageTintColor = WithA(matC, (0.45f + 0.35f * pre) * (1f - absorb) * fadeIn);
                    }
                }

                // After the shatter, the halo fades out instead of vanishing.
                float haloFade = broken ? 1f - FK(t, CaptionTime(), 0.3f) : 1f;
                // The halo diameter is twice (70 + 80·charge + 40·wave), which is 140 px with both
                // at 0. It drops to zero only after a success reveal.
                float haloSize = (70f + 80f * charge + 40f * wave) * 2f * (showPrism || broken ? 1f : 0f);
                FxPlace(halo, 190f - haloSize / 2f, coreY - haloSize / 2f, haloSize, haloSize);
                // During failure cracking, the halo colour shifts toward red. Otherwise it follows
                // the material colour, whitened by the wave.
                Color haloColor = cracking
                    ? Color.Lerp(Color.Lerp(PINKL, Color.white, wave * 0.6f), new Color(1f, 0.47f, 0.5f), FK(t, ImpactTime(), 0.3f))
                    : Color.Lerp(matC, Color.white, wave * 0.6f);
                halo.style.unityBackgroundImageTintColor = WithA(haloColor, Mathf.Min(1f, (0.3f + 0.5f * charge + 0.35f * wave) * haloFade));

                prBox.style.display = showPrism ? DisplayStyle.Flex : DisplayStyle.None;
                if (showPrism)
                {
                    // The jitter is a fast 70 rad/s wobble whose strength grows with the wave, and
                    // more while cracking. Tilt and translate both use it.
                    float jitter = (wave * 2.2f + (cracking ? FK(t, ImpactTime(), 0.6f) * 3f : 0f)) * Mathf.Sin(t * 70f);
                    float tilt = Mathf.Sin(t * 0.9f) * 3.4f + jitter * 0.23f;
                    // settle is only non-zero on success, where it brightens the hot layer on the
                    // way to the reveal.
                    float settle = built && ok ? FK(t, ImpactTime(), RevealTime() - ImpactTime()) : 0f;
                    prBox.style.translate = new Translate(jitter * 0.6f, coreY - 214f);
                    prBox.style.rotate = new Rotate(tilt);
                    prBox.style.opacity = fadeIn;
                    prDark.style.unityBackgroundImageTintColor = new Color(0.05f, 0.063f, 0.14f, 0.72f * (1f - charge));
                    float pulse = 0.6f + 0.4f * Mathf.Sin(t * (10f + 20f * wave));
                    if (cracking)
                    {
                        // While cracking, the hot layer blinks between two red alphas, and the
                        // whole amount ramps up after impact.
                        bool blink = Mathf.Sin(t * 38f) > 0f;
                        prHot.style.unityBackgroundImageTintColor = new Color(1f, 0.36f, 0.42f, (blink ? 0.55f : 0.18f) * (0.4f + 0.6f * FK(t, ImpactTime(), 0.6f)));
                    }
                    else
                    {
                        prHot.style.unityBackgroundImageTintColor = new Color(1f, 1f, 1f, Mathf.Min(0.85f, 0.3f * wave * pulse + 0.32f * settle));
                    }
                }

                // shards exists only after a failure shatter. Its timing is measured from
                // CaptionTime().
                if (shards != null)
                {
                    float since = t - CaptionTime();
                    float alpha = 1f - FK(since, 0.5f, 0.5f);
                    foreach (FxShard piece in shards)
                    {
                        piece.el.style.display = alpha > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                        if (alpha <= 0f)
                            continue;
                        // Each shard flies outward along its (vx, vy) direction by an eased
                        // distance of 40 to 240 px. A 380·since² term adds a gravity-like fall.
                        float dist = 40f + 200f * FOut(FK(since, 0f, 0.9f));
                        piece.el.style.opacity = alpha;
                        piece.el.style.translate = new Translate(piece.vx * dist, piece.vy * dist + 380f * since * since);
                        // The shard's w is treated as radians per second, times 3, then converted
                        // to degrees for Rotate.
                        piece.el.style.rotate = new Rotate(piece.w * 3f * since * Mathf.Rad2Deg);
                    }
                }

                // The cone glow is only shown on success, from impact until just after the reveal,
                // and grows toward it.
                if (built && ok && t >= ImpactTime() && t < RevealTime() + 0.1f)
                {
                    float appear = FK(t, ImpactTime(), 0.18f);
                    float grow = FK(t, ImpactTime(), RevealTime() - ImpactTime());
                    float coneSize = (50f + 70f * grow) * 2f;
                    FxPlace(coneGlow, 190f - coneSize / 2f, 310f - coneSize / 2f, coneSize, coneSize);
                    coneGlow.style.opacity = 1f;
                    coneGlow.style.unityBackgroundImageTintColor = WithA(CYANL, 0.6f * appear);
                }
                else
                {
                    coneGlow.style.opacity = 0f;
                }

                // From RevealTime() on, success shows the beam, glow and item, and failure shows
                // the dropped ore.
                if (built && t >= RevealTime())
                {
                    float since = t - RevealTime();
                    Vector2 center = new Vector2(190f, 300f);
                    if (ok)
                    {
                        float beam = FK(since, 0f, 0.4f) * (0.75f + 0.25f * Mathf.Sin(t * 4f));
                        FxPlace(pillar, center.x - 80f, -300f, 160f, center.y + 340f);
                        pillar.style.opacity = beam * 0.7f;
                        pillar.style.unityBackgroundImageTintColor = WithA(CYANL, 0.7f);
                        FxPlace(revGlow, center.x - 190f, center.y - 190f, 380f, 380f);
                        revGlow.style.opacity = FK(since, 0f, 0.4f);
                        revGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(CYANL, Color.white, 0.2f), 0.6f);
                        float pop = FK(since, 0.04f, 0.6f);
                        // The item pops from 0.2 to an overshoot of 1.2 over the first 55% of pop,
                        // then eases back to 1.
                        float scale = pop < 0.55f
                            ? Mathf.Lerp(0.2f, 1.2f, FOut(pop / 0.55f))
                            : Mathf.Lerp(1.2f, 1f, FSmooth((pop - 0.55f) / 0.45f));
                        // A gentle ±4 px bob starts once the item has been shown for 0.8 s.
                        float bob = since > 0.8f ? Mathf.Sin(t * 2.4f) * 4f : 0f;
                        float itemSize = 132f * scale;
                        FxPlace(revAura, center.x - itemSize * 0.85f, center.y + bob - itemSize * 0.85f, itemSize * 1.7f, itemSize * 1.7f);
                        revAura.style.opacity = pop;
                        revAura.style.unityBackgroundImageTintColor = WithA(CYANL, 0.75f);
                        revItem.style.display = DisplayStyle.Flex;
                        FxPlace(revItem, center.x - itemSize / 2f, center.y + bob - itemSize / 2f, itemSize, itemSize);
                        revItem.style.rotate = new Rotate(Mathf.Sin(t * 1.3f) * 2.3f);
                    }
                    else
                    {
                        float drop = FK(since, 0f, 0.8f);
                        // The ore drops from 120 px above the centre onto it with a bounce. Its
                        // shadow widens from 22 px at drop 0 to 44 px at drop 1.
                        float oreY = Mathf.Lerp(center.y - 120f, center.y, FBounce(drop));
                        oreEl.style.display = oreSh.style.display = DisplayStyle.Flex;
                        FxPlace(oreEl, center.x - 32f, oreY - 32f, 64f, 64f);
                        float shadowW = 44f * (0.5f + 0.5f * drop);
                        FxPlace(oreSh, center.x - shadowW / 2f, center.y + 29f, shadowW, 10f);
                        oreSh.style.opacity = drop;
                        FxPlace(revGlow, center.x - 70f, center.y - 70f, 140f, 140f);
                        revGlow.style.opacity = FK(since, 0.5f, 0.6f) * (0.8f + 0.2f * Mathf.Sin(t * 3f));
                        revGlow.style.unityBackgroundImageTintColor = new Color(0.78f, 0.75f, 1f, 0.4f);
                    }
                }

                // Flashes are not blended: the brightest active flash sets both colour and
                // opacity.
                float flashAlpha = 0f;
                Color flashColor = Color.white;
                foreach (var fx in flashes)
                {
                    float p = (t - fx.Item3) / fx.Item4;
                    if (p < 0f || p > 1f)
                        continue;
                    // The flash rises linearly over the first 10% of its duration, then fades over
                    // the rest. With peak 0.95, both p = 0.05 and p = 0.55 give 0.475.
                    float a = fx.Item2 * (p < 0.1f ? p / 0.1f : 1f - (p - 0.1f) / 0.9f);
                    if (a > flashAlpha)
                    {
                        flashAlpha = a;
                        flashColor = fx.Item1;
                    }
                }
                flash.style.backgroundColor = flashColor;
                flash.style.opacity = flashAlpha;

                // The count increases once each beat's absorb moment, at beat + 0.25, has passed.
                int gathered = (t >= beats[0] + 0.25f ? 1 : 0) + (t >= beats[1] + 0.25f ? 1 : 0) + (t >= beats[2] + 0.25f ? 1 : 0);
                // The caption is blank for the first 0.5 s. It then shows one of three gathering
                // texts with the count, chosen by tae and craft. A waiting text follows, extended
                // once the result is over 0.3 s late. It is blank again after the reveal.
                Caption(t < 0.5f
                    ? ""
                    : t < beats[2] + 0.3f
                        ? (tae ? "아티팩트의 빛을 월장석에 모은다  " : craft ? "프리즘 원석의 빛을 모은다  " : "신화의 빛을 프리즘에 모은다  ") + gathered.ToString() + " / 3"
                        : !built || t < RevealTime()
                            ? (!owner._ascGot && wait > 0.3f ? "빛이 꺾인다… 거의 다 됐어요" : "빛이 꺾인다…")
                            : "");
                // The caption is a 240 px wide strip, centred 64 px above the bottom.
                cap.style.top = height - 64f;
                cap.style.left = (width - 240f) / 2f;
                cap.style.right = StyleKeyword.Auto;

                // The fired set makes the result text and the buttons appear once each, even
                // though their time tests stay true on every later frame.
                if (built && t >= SettleTime() && !fired.Contains("card"))
                {
                    fired.Add("card");
                    ShowResultText();
                }
                if (built && t >= EndTime() && !fired.Contains("btn"))
                {
                    fired.Add("btn");
                    AddButtons();
                }

                // Only children whose userData holds a float start time are animated. Buttons fade
                // in over 0.26 s and other children over 0.4 s.
                foreach (VisualElement child in ui.Children())
                {
                    if (!(child.userData is float start))
                        continue;
                    float k = FK(t, start, child.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                    if (child.ClassListContains("asc-banner"))
                    {
                        float b = FK(t, start + 0.1f, 0.4f);
                        child.style.opacity = Mathf.Clamp01(b / 0.7f);
                        // The banner zooms in from 2.2 down to 0.95 over the first 70% of its
                        // ramp, then settles to 1. It also tilts by up to −3°.
                        float zoom = b < 0.7f ? Mathf.Lerp(2.2f, 0.95f, b / 0.7f) : Mathf.Lerp(0.95f, 1f, (b - 0.7f) / 0.3f);
                        child.style.scale = new Scale(new Vector2(zoom, zoom));
                        child.style.rotate = new Rotate(-3f * FK(b, 0f, 0.7f));
                    }
                    else
                    {
                        // After a skip, non-banner children jump straight to full opacity with no
                        // slide.
                        if (fired.Contains("skip"))
                            k = 1f;
                        child.style.opacity = k;
                        child.style.translate = new Translate(0f, 10f * (1f - FOut(k)));
                    }
                }

                // The skip tip hides once the buttons are due.
                skipTip.style.opacity = built && t >= EndTime() ? 0f : 1f;
                // The canvases are marked for repaint every frame, so their drawing follows the
                // new state.
                backCv.MarkDirtyRepaint();
                crackCv.MarkDirtyRepaint();
                coneCv.MarkDirtyRepaint();
                raysCv.MarkDirtyRepaint();
                frontCv.MarkDirtyRepaint();
                confCv.MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Finish runs before the owner's confirm call, so the effect is closed before the choice
        /// at index at is confirmed.
        /// </summary>
        private sealed class TaechoConfirm
        {
            public int at;
            public AscendFxScope show;

            internal void Run()
            {
                show.Finish();
                show.owner.ConfirmTaecho(at);
            }
        }

        /// <summary>
        /// This works like TaechoConfirm, but confirms through ConfirmAscend.
        /// </summary>
        private sealed class AscendConfirm
        {
            public int at;
            public AscendFxScope show;

            internal void Run()
            {
                show.Finish();
                show.owner.ConfirmAscend(at);
            }
        }

        // 대표 펫 → 활성 펫 → 비활성 펫, 같은 순위면 등급·레벨 높은 순.
        private sealed class PetOrder
        {
            public string rep;

            /// <summary>
            /// The matching representative pet ranks 0, active pets 1 and all others 2.
            /// </summary>
            internal int Rank(PetRow x)
            {
                if (x.u == rep)
                    return 0;
                return x.active ? 1 : 2;
            }

            internal int Compare(PetRow x, PetRow y)
            {
                // Rank is compared ascending, then r descending, then lv descending. With equal
                // ranks, r 3 versus r 5 gives 2, so the r 5 row sorts first.
                return Rank(x) != Rank(y) ? Rank(x) - Rank(y) : y.r != x.r ? y.r - x.r : y.lv - x.lv;
            }
        }

        // 부화 연출 상태.
        private sealed partial class HatchStage
        {
            public VisualElement stage;
            /// <summary>
            /// rnd is the source for Rand01 and RandCentered.
            /// </summary>
            public System.Random rnd;
            /// <summary>
            /// Emit appends to parts.
            /// </summary>
            public List<FxQ> parts;
            /// <summary>
            /// now is stamped onto each emitted particle as its start time.
            /// </summary>
            public float now;
            public float TC2;
            /// <summary>
            /// Waiting time adds straight onto RevealAt, so a late result delays the reveal by the
            /// same amount.
            /// </summary>
            public float wait;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public ChatWindowUI host;
            public List<Texture2D> made;
            public HatchResult res;
            public float t0;
            public List<(float, float, float, float, float, float, float, Color)> chips;
            public List<(float, float, float, float, float, float)> dust;
            /// <summary>
            /// shakes entries hold three floats, like the ascension shakes.
            /// </summary>
            public List<(float, float, float)> shakes;
            public float stopUntil;
            public bool rocksDown;
            public VisualElement rock;
            public VisualElement shardBox;
            public List<(VisualElement, float, float, float)> rockShards;
            public VisualElement pick;
            public float TCrumble;
            public Texture2D rockT;
            public int RW;
            public float BW;
            public int RH;
            public float BH;
            public Color32[] rockPx;
            public float TGlow;
            public bool revealed;
            public float TC1;
            public float lastReal;
            public Texture2D bgT;
            public VisualElement bg;
            public VisualElement rockShadow;
            public Label cap;
            public float[] hitAt;
            public float[] upFor;
            public Vector2[] tgt;
            public Texture2D crackT;
            public VisualElement egg;
            public FxCanvas cvBack;
            public FxCanvas cvTop;
            public float confettiUntil;
            public VisualElement petArt;
            public VisualElement plate;
            public Label banner;
            public float shakeUntil;
            public VisualElement btnRow;

            /// <summary>
            /// The layer is absolutely positioned and ignores picking, so clicks pass through. A
            /// non-null texture is stretched to fill it. Layers are appended to the stage, so later
            /// ones draw over earlier ones.
            /// </summary>
            internal VisualElement AddLayer(Texture2D tex)
            {
                var layer = new VisualElement();
                layer.style.position = Position.Absolute;
                layer.pickingMode = PickingMode.Ignore;
                if (tex != null)
                {
                    layer.style.backgroundImage = new StyleBackground(tex);
                    layer.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                }
                stage.Add(layer);
                return layer;
            }

            internal float Rand01()
            {
                // This returns a value in [0, 1) from System.Random.NextDouble.
                return (float)rnd.NextDouble();
            }

            internal float RandCentered()
            {
                // This is centred on zero, giving a value in [−0.5, 0.5).
                return Rand01() - 0.5f;
            }

            internal void Emit(float x, float y, float vx, float vy, float life, Color c, float sz, float g = 500f)
            {
                // The particle is stamped with now as its start time. Gravity defaults to 500 when
                // it is not given.
                parts.Add(new FxQ { x = x, y = y, vx = vx, vy = vy, life = life, at = now, c = c, sz = sz, g = g });
            }

            internal float RevealAt()
            {
                // The reveal is pushed back by any time spent waiting, and by an extra 0.25 s when
                // the pet is of high rarity.
                return TC2 + 0.5f + (IsHighRarity() ? 0.25f : 0f) + wait;
            }
        }
    }
}
