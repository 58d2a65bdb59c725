/*
 * Plays the animated pet hatch on an overlay: the pick carves the rock, the rock shatters and the
 * pet is revealed. The clock `now` (with its base `t0`) drives everything. DrawBack and DrawFront
 * read it each frame and paint the glow, rays and particles onto two painter layers. CarveRock
 * edits the shared pixel buffer `rockPx`, and ShatterRock later splits that buffer into shard
 * textures that are tracked in `made`. OnResult supplies the result that the skip, the rarity
 * colours and the reveal effects depend on. Finish is the single teardown: it detaches the
 * overlay, clears the host's references and destroys the runtime textures.
 */
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class HatchStage
        {
            /// <summary>
            /// Runs teardown at most once, because of the `done` flag. Runtime textures are
            /// destroyed only after the host references are cleared, and host.ReopenAfterFx runs
            /// last, once the overlay is already gone.
            /// </summary>
            internal void Finish()
            {
                if (done)
                {
                    return;
                }
                // The flag is set before any teardown step, so a call that arrives while teardown
                // is still running returns at the guard.
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                host._gacha = null;
                host._hatchHold = null;
                host._hatchFail = null;
                // Textures created with `new Texture2D` are not reclaimed with their elements and
                // must be destroyed explicitly. The null test also skips already-destroyed
                // objects, because Unity's overloaded equality treats them as null.
                foreach (Texture2D tex in made)
                {
                    if (tex != null)
                    {
                        Object.Destroy(tex);
                    }
                }
                host.ReopenAfterFx();
            }

            /// <summary>
            /// Once a result is stored, the skip is enabled and the rarity-based colours take
            /// effect.
            /// </summary>
            internal void OnResult(HatchResult r)
            {
                res = r;
            }

            /// <summary>
            /// Ends the stage only when no result has arrived. If a result exists, the animation is
            /// left to run on.
            /// </summary>
            internal void FinishIfNoResult()
            {
                if (res == null)
                {
                    Finish();
                }
            }

            // 클릭하면 연출을 공개 직후로 건너뛴다.
            internal void OnSkipClick(ClickEvent e)
            {
                // Keeps the click from reaching elements underneath the overlay.
                e.StopPropagation();
                // A skip does nothing until a result exists to reveal, or once the timeline has
                // already passed RevealAt().
                if (res == null || now >= RevealAt())
                {
                    return;
                }
                // Jumps the timeline 0.6 s past the reveal. For example, with RevealAt() = 3.0 and
                // now = 1.2, skipTo is 3.6, `now` moves forward 2.4 s and `t0` moves back by the
                // same 2.4 s.
                float skipTo = RevealAt() + 0.6f;
                t0 -= skipTo - now;
                now = skipTo;
                // Effects spawned for the skipped section are dropped, so they don't play out
                // after the reveal.
                parts.Clear();
                chips.Clear();
                dust.Clear();
                shakes.Clear();
                stopUntil = 0f;
                // The rock, its shards and the pick are all hidden, as if the crumble had already
                // finished.
                rocksDown = true;
                rock.style.display = DisplayStyle.None;
                shardBox.Clear();
                rockShards.Clear();
                pick.style.display = DisplayStyle.None;
            }

            /// <summary>
            /// With no pet, this falls back to a pale blue-grey, so the pre-reveal glow still has a
            /// colour.
            /// </summary>
            internal Color RarityColor()
            {
                if (res == null || res.pet == null)
                {
                    return new Color(0.85f, 0.88f, 0.95f);
                }
                return CardColor(PetRar(res.pet.r));
            }

            internal int PetRarity()
            {
                // Returns -1 when there is no pet, so IsHighRarity is false and GlowColor falls
                // back to RarityColor.
                if (res == null || res.pet == null)
                {
                    return -1;
                }
                return res.pet.r;
            }

            internal bool IsHighRarity()
            {
                return PetRarity() >= 5;
            }

            internal Color GlowColor(float t2)
            {
                // At rarity 7 and above, the glow cycles through hues instead. The hue is t2 *
                // 0.35 mod 1, so one full cycle takes about 2.86 s.
                if (PetRarity() >= 7)
                {
                    return Color.HSVToRGB(t2 * 0.35f % 1f, 0.72f, 1f);
                }
                return RarityColor();
            }

            /// <summary>
            /// Vertical offset of the sinking rock. It is 0 before TCrumble, then falls
            /// quadratically to 44 px over 0.32 s, then dips up to 8 px and returns to 44 over 0.22
            /// s. For example, a fall value of 0.5 gives 44 * 0.25 = 11 px.
            /// </summary>
            internal float CrumbleDrop(float t)
            {
                if (t < TCrumble)
                {
                    return 0f;
                }
                float fall = Ramp(t, TCrumble, 0.32f);
                if (!(fall < 1f))
                {
                    return 44f - 8f * Mathf.Sin(Ramp(t, TCrumble + 0.32f, 0.22f) * 3.1415927f);
                }
                return 44f * fall * fall;
            }

            // 곡괭이가 맞은 자리의 바위 픽셀을 지운다.
            internal void CarveRock(float lx, float ly, float rad)
            {
                if (rockT == null)
                {
                    return;
                }
                // Layout coordinates (BW by BH) are converted to texture pixels (RW by RH).
                float scaleX = RW / BW;
                float scaleY = RH / BH;
                // Seven jittered bites per hit give a ragged crater instead of one clean circle.
                for (int bite = 0; bite < 7; bite++)
                {
                    float px = (lx + RandCentered() * rad) * scaleX;
                    float py = (ly + RandCentered() * rad * 0.8f) * scaleY;
                    // The bite radius is 0.35 to 0.75 of `rad` when Rand01 is in 0..1, and it is
                    // scaled into pixel units.
                    float r = rad * (0.35f + Rand01() * 0.4f) * scaleX;
                    // The bounding box is clamped to the texture, so bites near the edge never
                    // index outside `rockPx`.
                    int minX = Mathf.Max(0, (int)(px - r));
                    int maxX = Mathf.Min(RW - 1, (int)(px + r));
                    int minY = Mathf.Max(0, (int)(py - r));
                    int maxY = Mathf.Min(RH - 1, (int)(py + r));
                    for (int y = minY; y <= maxY; y++)
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            float dx = x - px;
                            float dy = y - py;
                            // The outline is modulated by ±18 % with five lobes, and the phase is
                            // shifted per bite so the lobes don't line up.
                            float wobble = 1f + 0.18f * Mathf.Sin(Mathf.Atan2(dy, dx) * 5f + bite);
                            if (dx * dx + dy * dy <= r * r * wobble * wobble)
                            {
                                // Row order is flipped because the pixel array starts at the
                                // bottom row while `ly` is measured top-down. Only alpha is
                                // cleared, which leaves a transparent hole.
                                rockPx[(RH - 1 - y) * RW + x].a = 0;
                            }
                        }
                    }
                }
                // All bites are uploaded with a single Apply once the loop has finished.
                rockT.SetPixels32(rockPx);
                rockT.Apply();
            }

            // 바위 텍스처를 조각별 텍스처로 나눠 파편 요소를 만든다.
            internal void ShatterRock(float bx, float by)
            {
                if (rockT == null)
                {
                    return;
                }
                // Eight seed points in 0..1 fractions of the rock, measured top-down. They become
                // the shard centres and pivots.
                float[,] seeds = new float[,]
                {
                    { 0.25f, 0.3f }, { 0.5f, 0.22f }, { 0.75f, 0.3f }, { 0.22f, 0.62f },
                    { 0.5f, 0.55f }, { 0.78f, 0.62f }, { 0.35f, 0.85f }, { 0.65f, 0.85f },
                };
                int count = seeds.GetLength(0);
                // Per-pixel index of the nearest seed, which splits the rock into Voronoi cells. A
                // byte is enough for eight seeds.
                byte[] owner = new byte[RW * RH];
                for (int y = 0; y < RH; y++)
                {
                    for (int x = 0; x < RW; x++)
                    {
                        int best = 0;
                        float bestDist = 1e+09f;
                        float u = x / (float)RW;
                        // `v` is flipped so that the top-down seed fractions match the bottom-up
                        // pixel rows.
                        float v = 1f - y / (float)RH;
                        for (int s = 0; s < count; s++)
                        {
                            float du = u - seeds[s, 0];
                            float dv = v - seeds[s, 1];
                            float dist = du * du + dv * dv;
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                best = s;
                            }
                        }
                        owner[y * RW + x] = (byte)best;
                    }
                }
                for (int s = 0; s < count; s++)
                {
                    // A fresh Color32 array defaults to fully transparent, so each shard texture
                    // keeps only its own cell. The cells copy the already-carved `rockPx`, so
                    // existing holes stay in the shards.
                    Color32[] px = new Color32[RW * RH];
                    for (int i = 0; i < px.Length; i++)
                    {
                        if (owner[i] == s)
                        {
                            px[i] = rockPx[i];
                        }
                    }
                    // Point filtering keeps the shard edges hard.
                    Texture2D tex = new Texture2D(RW, RH, TextureFormat.RGBA32, false)
                    {
                        filterMode = FilterMode.Point,
                        wrapMode = TextureWrapMode.Clamp,
                    };
                    tex.SetPixels32(px);
                    tex.Apply();
                    // Registered so that Finish destroys it.
                    made.Add(tex);
                    VisualElement shard = new VisualElement();
                    shard.style.position = Position.Absolute;
                    shard.pickingMode = PickingMode.Ignore;
                    shard.style.backgroundImage = new StyleBackground(tex);
                    shard.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100f), Length.Percent(100f)));
                    // Each shard covers the whole rock area at the same position, so the shards
                    // initially recompose the rock exactly.
                    shard.style.left = bx;
                    shard.style.top = by;
                    shard.style.width = BW;
                    shard.style.height = BH;
                    // Each shard pivots around its own seed rather than around the rock's centre.
                    shard.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(seeds[s, 0] * 100f), Length.Percent(seeds[s, 1] * 100f)));
                    shardBox.Add(shard);
                    // The stored angle points from (0.5, 0.55) toward the seed, giving each shard
                    // an outward direction.
                    rockShards.Add((shard, seeds[s, 0], seeds[s, 1], Mathf.Atan2(seeds[s, 1] - 0.55f, seeds[s, 0] - 0.5f)));
                }
                // The intact rock is hidden only after every shard has been added.
                rock.style.display = DisplayStyle.None;
            }

            // 뒤쪽 레이어: 랜턴 빛, 바위 속 빛, 공개 후 광선과 파동.
            internal void DrawBack(Painter2D p, float W, float H)
            {
                float t = now;
                float cx = W / 2f;
                float cy = H * 0.6f;
                float floorY = cy + 66f;
                bool high = IsHighRarity();
                // Flicker factor in the range 0.7 to 1.0.
                float flicker = 0.85f + 0.15f * Mathf.Sin(t * 9f) * Mathf.Sin(t * 3.3f);
                // Six low-alpha discs are painted from largest to smallest. The overlaps build a
                // lantern glow at the upper left that is brightest in the middle.
                for (int ring = 6; ring >= 1; ring--)
                {
                    p.fillColor = new Color(1f, 0.72f, 0.4f, 0.025f * flicker);
                    p.BeginPath();
                    p.Arc(new Vector2(W * 0.2f, H * 0.18f), 60f * ring, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
                // Glow inside the rock, from TGlow until the reveal.
                if (t >= TGlow && !revealed)
                {
                    float fadeIn = Ramp(t, TGlow, 0.4f);
                    // The pulse rate speeds up from 6 to 16 rad/s as the timeline approaches
                    // RevealAt().
                    float pulseSpeed = 6f + 10f * Ramp(t, TGlow, RevealAt() - TGlow);
                    float pulse = 0.75f + 0.25f * Mathf.Sin(t * pulseSpeed);
                    // The glow follows the sinking rock.
                    float glowY = cy + CrumbleDrop(t) - 4f;
                    for (int ring = 14; ring >= 1; ring--)
                    {
                        // Inner rings are whitened: ring 14 gets no white, ring 1 gets 0.5 *
                        // 13/14, about 0.46.
                        Color col = Color.Lerp(RarityColor(), Color.white, 0.5f * (1f - ring / 14f));
                        col.a = 0.075f * fadeIn * pulse;
                        p.fillColor = col;
                        p.BeginPath();
                        p.Arc(new Vector2(cx, glowY), 11f * ring + 6f * pulse, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                // A vertical beam for high rarities. Sixteen stacked trapezoids widen from a
                // half-width of 71.4 px at the top to 193.2 px at the floor.
                if (revealed && high)
                {
                    Color beam = GlowColor(t);
                    for (int i = 0; i < 16; i++)
                    {
                        float y0 = floorY * i / 16f;
                        float y1 = floorY * (i + 1) / 16f;
                        float w0 = Mathf.Lerp(34f, 92f, i / 16f) * 2.1f;
                        float w1 = Mathf.Lerp(34f, 92f, (i + 1) / 16f) * 2.1f;
                        // Alpha fades from 0.15 at the top to 0.15 * 0.18 = 0.027 in the last
                        // slice.
                        float fade = 1f - 0.82f * Mathf.Pow(i / 15f, 1.4f);
                        p.fillColor = new Color(beam.r, beam.g, beam.b, 0.15f * fade);
                        p.BeginPath();
                        p.MoveTo(new Vector2(cx - w0, y0));
                        p.LineTo(new Vector2(cx + w0, y0));
                        p.LineTo(new Vector2(cx + w1, y1));
                        p.LineTo(new Vector2(cx - w1, y1));
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                if (revealed)
                {
                    float since = t - RevealAt();
                    Color glow = GlowColor(t);
                    bool big = IsHighRarity();
                    if (big)
                    {
                        // Twenty-four vertices alternating between the full and 0.62 radius make a
                        // 12-pointed star. It breathes ±12 px and spins at -22 °/s.
                        float starR = 74f + 12f * Mathf.Sin(since * 3.4f);
                        float spin = -since * 22f;
                        Color starCol = glow;
                        starCol.a = 0.17f;
                        p.fillColor = starCol;
                        p.BeginPath();
                        for (int k = 0; k < 24; k++)
                        {
                            // 0.017453292 converts degrees to radians.
                            float ang = (spin + k * 15f) * 0.017453292f;
                            float r = k % 2 == 0 ? starR : starR * 0.62f;
                            Vector2 pt = new Vector2(cx + Mathf.Cos(ang) * r, cy + Mathf.Sin(ang) * r);
                            if (k == 0)
                            {
                                p.MoveTo(pt);
                            }
                            else
                            {
                                p.LineTo(pt);
                            }
                        }
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                    for (int ring = 8; ring >= 1; ring--)
                    {
                        Color col = Color.Lerp(glow, Color.white, 0.3f * (1f - ring / 8f));
                        // The halo rings fade in over the first 0.4 s after the reveal.
                        col.a = 0.05f * Mathf.Clamp01(since / 0.4f);
                        p.fillColor = col;
                        p.BeginPath();
                        p.Arc(new Vector2(cx, cy), 20f * ring, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                    int rayCount = big ? 18 : 14;
                    float rot = since * (big ? 24f : 16f);
                    // Each ray is three overlapping triangles, 140, 250 and 360 px long, so it is
                    // densest near the centre.
                    for (int k = 0; k < rayCount; k++)
                    {
                        for (int band = 0; band < 3; band++)
                        {
                            float ang = (rot + k * (360f / rayCount)) * 0.017453292f;
                            float len = 140f + 110f * band;
                            Color col = glow;
                            col.a = (big ? 0.05f : 0.035f) + 0.015f * Mathf.Sin(since * 2.6f + k);
                            p.fillColor = col;
                            p.BeginPath();
                            p.MoveTo(new Vector2(cx, cy));
                            p.LineTo(new Vector2(cx + Mathf.Cos(ang - 0.075f) * len, cy + Mathf.Sin(ang - 0.075f) * len));
                            p.LineTo(new Vector2(cx + Mathf.Cos(ang + 0.075f) * len, cy + Mathf.Sin(ang + 0.075f) * len));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                    if (big)
                    {
                        float spin = -since * 13f;
                        // Ten thin spokes 420 px long, spinning in the opposite direction to the
                        // rays.
                        for (int k = 0; k < 10; k++)
                        {
                            float ang = (spin + k * 36f) * 0.017453292f;
                            Color col = Color.Lerp(glow, Color.white, 0.55f);
                            col.a = 0.07f;
                            p.fillColor = col;
                            p.BeginPath();
                            p.MoveTo(new Vector2(cx, cy));
                            p.LineTo(new Vector2(cx + Mathf.Cos(ang - 0.03f) * 420f, cy + Mathf.Sin(ang - 0.03f) * 420f));
                            p.LineTo(new Vector2(cx + Mathf.Cos(ang + 0.03f) * 420f, cy + Mathf.Sin(ang + 0.03f) * 420f));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                        for (int k = 0; k < 8; k++)
                        {
                            float offset = k * 0.37f;
                            // Eight rising columns, each offset in phase by 0.37. Each column
                            // loops every 1/0.7, about 1.43 s, and fades as it rises.
                            float rise = (since * 0.7f + offset) % 1f;
                            float colX = cx - 150f + k * 42f + Mathf.Sin(k * 2.1f) * 10f;
                            Color col = Color.Lerp(glow, Color.white, 0.3f);
                            col.a = 0.1f * (1f - rise);
                            p.fillColor = col;
                            FxRect(p, colX - 5f, floorY - 8f - 150f * rise, 10f, 150f * rise);
                        }
                    }
                    // High rarities get five waves. Otherwise rarity 0–1 gives 1 wave, 2–3 gives 2
                    // and 4 gives 3; -1 / 2 is 0 in integer division, so no pet gives 1.
                    int waves = big ? 5 : 1 + Mathf.Min(2, PetRarity() / 2);
                    for (int k = 0; k < waves; k++)
                    {
                        // Wave k starts k * 0.22 s (or 0.35 s) after the reveal and lasts 1.1 s
                        // (or 0.8 s). Outside progress 0..1 it is not drawn.
                        float prog = (since - k * (big ? 0.22f : 0.35f)) / (big ? 1.1f : 0.8f);
                        if (!(prog < 0f) && !(prog >= 1f))
                        {
                            Color col = k % 2 == 0 ? glow : Color.Lerp(glow, Color.white, 0.6f);
                            col.a = (1f - prog) * (big ? 0.7f : 0.55f);
                            p.strokeColor = col;
                            p.lineWidth = (big ? 5f : 3.5f) * (1f - prog) + 1f;
                            p.BeginPath();
                            p.Arc(new Vector2(cx, cy), 30f + (big ? 260f : 150f) * Ease(prog), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                            p.Stroke();
                        }
                    }
                }
            }

            // 앞쪽 레이어: 틈새 빛줄기, 먼지, 돌조각, 공개 섬광, 파티클.
            internal void DrawFront(Painter2D p, float W, float H)
            {
                float t = now;
                float cx = W / 2f;
                float cy = H * 0.6f;
                float floorY = cy + 66f;
                // Light leaking through the cracks, from TC1 until the reveal. There are 4 rays,
                // rising to 7 from TC2.
                if (t >= TC1 && !revealed)
                {
                    int rays = t >= TC2 ? 7 : 4;
                    Color baseCol = RarityColor();
                    float grow = Ramp(t, TC1, 0.5f);
                    for (int r = 0; r < rays; r++)
                    {
                        for (int layer = 0; layer < 3; layer++)
                        {
                            // The fan is centred straight up (-π/2), with 0.36 rad between rays
                            // and a slight sway.
                            float ang = -1.5707964f + (r - (rays - 1) / 2f) * 0.36f + Mathf.Sin(t * 3f + r) * 0.05f;
                            // The three layers grow from 0.4 to 1.0 of the length while narrowing
                            // and losing white. The short, wide, whitest layer sits at the core.
                            float len = (90f + 60f * grow) * (0.4f + 0.3f * layer);
                            float half = 0.05f - 0.01f * layer;
                            Color col = Color.Lerp(baseCol, Color.white, 0.65f - layer * 0.2f);
                            col.a = 0.22f + 0.06f * Mathf.Sin(t * 20f + r);
                            p.fillColor = col;
                            // The origin moves with CrumbleDrop, so the rays stay attached to the
                            // sinking rock.
                            Vector2 origin = new Vector2(cx - 4f, cy - 14f + CrumbleDrop(t));
                            p.BeginPath();
                            p.MoveTo(origin);
                            p.LineTo(origin + new Vector2(Mathf.Cos(ang - half), Mathf.Sin(ang - half)) * len);
                            p.LineTo(origin + new Vector2(Mathf.Cos(ang + half), Mathf.Sin(ang + half)) * len);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                // Each puff holds a start position, a velocity, a spawn time and a base radius. It
                // lives 1.1 s, grows 14 px and fades out. Dust and chips are skipped by age here
                // but are not removed from their lists.
                foreach (var puff in dust)
                {
                    float age = t - puff.Item5;
                    if (!(age < 0f) && !(age > 1.1f))
                    {
                        float k = age / 1.1f;
                        for (int ring = 3; ring >= 1; ring--)
                        {
                            p.fillColor = new Color(0.62f, 0.58f, 0.54f, 0.07f * (1f - k));
                            p.BeginPath();
                            p.Arc(new Vector2(puff.Item1 + puff.Item3 * age, puff.Item2 + puff.Item4 * age), (puff.Item6 + 14f * k) * ring / 3f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                foreach (var chip in chips)
                {
                    float age = t - chip.Item5;
                    if (!(age < 0f) && !(age > 1.1f))
                    {
                        float x = chip.Item1 + chip.Item3 * age;
                        // Chips fall under a gravity of 650 px/s² and stop at floorY + 40, where
                        // they rest.
                        float y = chip.Item2 + chip.Item4 * age + 650f * age * age;
                        if (y > floorY + 40f)
                        {
                            y = floorY + 40f;
                        }
                        Color col = chip.Item8;
                        // Chips are fully opaque until an age of 0.7 s, then fade out over the
                        // last 0.4 s.
                        col.a = 1f - Mathf.Clamp01((age - 0.7f) / 0.4f);
                        p.fillColor = col;
                        float rot = chip.Item7 * age;
                        float sz = chip.Item6;
                        float cos = Mathf.Cos(rot);
                        float sin = Mathf.Sin(rot);
                        p.BeginPath();
                        // An irregular quadrilateral of size `sz`, rotated by spin × age.
                        p.MoveTo(new Vector2(x + (-sz * cos + sz * sin), y + (-sz * sin - sz * cos)));
                        p.LineTo(new Vector2(x + (sz * cos + sz * 0.6f * sin), y + (sz * sin - sz * 0.6f * cos)));
                        p.LineTo(new Vector2(x + (sz * 0.7f * cos - sz * sin), y + (sz * 0.7f * sin + sz * cos)));
                        p.LineTo(new Vector2(x + (-sz * 0.8f * cos - sz * 0.7f * sin), y + (-sz * 0.8f * sin + sz * 0.7f * cos)));
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                if (revealed)
                {
                    float since = t - RevealAt();
                    GlowColor(t);
                    // The white reveal flash lasts 0.45 s from an alpha of 0.95 for high rarities.
                    // For others it lasts 0.35 s from 0.8.
                    if (IsHighRarity() && since < 0.45f)
                    {
                        Color flash = Color.white;
                        flash.a = Mathf.Clamp01(1f - since / 0.45f) * 0.95f;
                        p.fillColor = flash;
                        FxRect(p, 0f, 0f, W, H);
                    }
                    else if (since < 0.35f)
                    {
                        Color flash = Color.white;
                        flash.a = Mathf.Clamp01(1f - since / 0.35f) * 0.8f;
                        p.fillColor = flash;
                        FxRect(p, 0f, 0f, W, H);
                    }
                }
                // Iterates backwards so that RemoveAt doesn't skip the next particle. Expired
                // particles are removed here and nowhere else shown.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ fx = parts[i];
                    float age = now - fx.at;
                    if (age >= fx.life)
                    {
                        parts.RemoveAt(i);
                    }
                    else
                    {
                        float x = fx.x + fx.vx * age;
                        // Ballistic position with a per-particle gravity `g`.
                        float y = fx.y + fx.vy * age + 0.5f * fx.g * age * age;
                        Color col = fx.c;
                        col.a *= 1f - age / fx.life;
                        p.fillColor = col;
                        p.BeginPath();
                        // Alpha fades to zero and size shrinks to 55 % over the particle's life.
                        p.Arc(new Vector2(x, y), fx.sz * (1f - 0.45f * age / fx.life), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
            }
        }
    }
}
