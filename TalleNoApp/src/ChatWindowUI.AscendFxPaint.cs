/*
 * Builds the result screen and paints the per-frame layers of the ascend and craft effect inside
 * AscendFxScope. ShowResultText places every result row relative to one vertical origin taken from
 * TopOffset(), using a success or a failure layout chosen by ok. AddButtons adds a confirm button,
 * plus a repeat button when the bag still holds enough materials. Each Paint method draws one
 * layer onto a Painter2D from the shared time t and the built and ok flags, and returns outside
 * its own window between ImpactTime(), RevealTime() and CaptionTime(). The charge layer hands over
 * to cracks or a beam, then to rays and stars. Every element added directly to ui is stamped with
 * t in userData.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // 결과 글씨 묶음의 세로 기준(oy) — 글씨마다 oy + y에 놓인다
        private struct ResultTextOrigin
        {
            /// <summary>
            /// Set once from TopOffset() at the start of ShowResultText; AddLabel takes it by ref
            /// but only reads it.
            /// </summary>
            public float oy;
        }

        private sealed partial class AscendFxScope
        {
            /// <summary>
            /// Success adds a banner, a rarity tag row, the reward name, a recipe line and a hint,
            /// then returns. Failure adds a grey tag row, a fail title, the material loss line and
            /// a pity row. Each y value here (96, 384, 410, 440, 466, 468) is added to offset.oy,
            /// so changing TopOffset() moves the whole block together.
            /// </summary>
            internal void ShowResultText()
            {
                ResultTextOrigin offset;
                // Read once so every row below shares the same vertical origin.
                offset.oy = TopOffset();
                if (ok)
                {
                    // The banner text checks tae before craft; with neither set the third text is
                    // used.
                    Label banner = this.AddLabel(this.tae ? "태초 승급!" : (this.craft ? "아티팩트 합성!" : "아티팩트 승급!"), "asc-banner", 96f, default(Color?), ref offset);
                    banner.AddToClassList("asc-pop");
                    if (this.tae)
                    {
                        // asc-tae is layered on top of asc-pop only in the tae case, and the pity
                        // text below reuses it the same way.
                        banner.AddToClassList("asc-tae");
                    }
                    VisualElement tagRow = new VisualElement();
                    tagRow.AddToClassList("asc-tagrow");
                    tagRow.pickingMode = PickingMode.Ignore;
                    // Rows built by hand instead of through AddLabel must add offset.oy
                    // themselves, as here and for the fail row and pity row.
                    tagRow.style.top = offset.oy + 384f;
                    tagRow.userData = this.t;
                    this.ui.Add(tagRow);
                    // The same Rarity picks both the tag text and the RarityBg colour, so the two
                    // always match.
                    Label tag = new Label(Rarities.Name(this.tae ? Rarity.태초 : Rarity.아티팩트));
                    tag.AddToClassList("asc-tag");
                    this.owner.RarityBg(tag, this.tae ? Rarity.태초 : Rarity.아티팩트);
                    tagRow.Add(tag);
                    // The reward name colour is CYANL blended 55% of the way toward white.
                    this.AddLabel(Items.NameOf(this.reward), "fx-rname", 410f, new Color?(Color.Lerp(this.CYANL, Color.white, 0.55f)), ref offset);
                    // The recipe counts are read from owner._s when the screen is built:
                    // taechoNeed and taechoOre for tae, prismNeed for craft, otherwise ascendNeed.
                    this.AddLabel(this.tae ? ("아티팩트 " + this.owner._s.taechoNeed + "개 + 월장석 " + this.owner._s.taechoOre + "개 → 태초 · 미감정") : (this.craft ? ("프리즘 원석 " + this.owner._s.prismNeed + "개 → 아티팩트 · 미감정") : ("신화 " + this.owner._s.ascendNeed + "개 → 아티팩트 · 미감정")), "fx-rsub", 440f, new Color?(new Color(0.75f, 0.84f, 0.9f)), ref offset);
                    Label hint = this.AddLabel("가방에 넣었어요 · 감정하면 옵션이 정해져요", "fx-hint", 466f, default(Color?), ref offset);
                    // Centres the hint as a 250-wide box. For example, an overlay 380 wide gives
                    // left = (380 - 250) / 2 = 65. Setting right to Auto leaves left alone to
                    // position it.
                    hint.style.left = (this.over.layout.width - 250f) / 2f;
                    hint.style.right = StyleKeyword.Auto;
                    // Returning here keeps the failure rows from being added on top of the success
                    // layout.
                    return;
                }
                VisualElement failRow = new VisualElement();
                failRow.AddToClassList("asc-tagrow");
                failRow.pickingMode = PickingMode.Ignore;
                failRow.style.top = offset.oy + 384f;
                failRow.userData = this.t;
                this.ui.Add(failRow);
                Label failTag = new Label("실패");
                failTag.AddToClassList("asc-tag");
                // A fixed grey background takes the place of the RarityBg colour used on success.
                failTag.style.backgroundColor = (Color)new Color32(91, 107, 120, byte.MaxValue);
                failRow.Add(failTag);
                this.AddLabel("승급 실패", "fx-rname", 410f, new Color?(Color.white), ref offset);
                // On the non-tae path the prism count is clamped to at least 1, so a missing
                // _ascRes or a prism of 0 still reads ×1. On the tae path a missing _ascRes shows
                // a refund of 0.
                this.AddLabel(!this.tae ? ("신화 " + this.owner._s.ascendNeed.ToString() + "개가 사라지고 프리즘 원석 ×" + Mathf.Max(1, this.owner._ascRes?.prism ?? 1)) : ("아티팩트 " + this.owner._s.taechoNeed + "개가 사라지고 월장석 " + (this.owner._ascRes?.refund ?? 0) + "개를 돌려받았어요"), "fx-rsub", 440f, new Color?(new Color(0.79f, 0.83f, 0.87f)), ref offset);
                // Uses _ascRes.nextChance when it is positive. Otherwise it uses chance0 + 0.1
                // capped at 1: chance0 0.35 gives 0.45, and chance0 0.95 gives 1.
                float nextChance = (this.owner._ascRes != null && this.owner._ascRes.nextChance > 0f ? this.owner._ascRes.nextChance : Mathf.Min(1f, this.chance0 + 0.1f));
                VisualElement pityRow = new VisualElement();
                pityRow.AddToClassList("asc-pity");
                pityRow.pickingMode = PickingMode.Ignore;
                pityRow.style.top = offset.oy + 468f;
                pityRow.userData = this.t;
                this.ui.Add(pityRow);
                // Only the new chance is wrapped in a color tag, whose colour differs between tae
                // and the other case. enableRichText is needed so the tags are rendered instead of
                // printed literally.
                Label pityText = new Label(string.Concat("다음 성공률 ", ChatWindowUI.Pct(this.chance0), "  →  <color=#", this.tae ? "FF8A50" : "7FE6FA", ">", ChatWindowUI.Pct(nextChance), "</color>"))
                {
                    enableRichText = true
                };
                pityText.AddToClassList("asc-pity-t");
                if (this.tae)
                {
                    pityText.AddToClassList("asc-tae");
                }
                pityRow.Add(pityText);
            }

            /// <summary>
            /// Creates a label that ignores pointer input and sets its top to offset.oy + y. col is
            /// applied only when it has a value; otherwise the class styles decide the colour. The
            /// label is then added to ui, stamped with t and returned so callers can style it
            /// further.
            /// </summary>
            internal Label AddLabel(string txt, string cls, float y, [Optional] Color? col, ref ResultTextOrigin offset)
            {
                Label label = new Label(txt);
                label.AddToClassList(cls);
                label.pickingMode = PickingMode.Ignore;
                label.style.top = offset.oy + y;
                if (col.HasValue)
                {
                    label.style.color = col.Value;
                }
                this.ui.Add(label);
                label.userData = this.t;
                return label;
            }

            /// <summary>
            /// The confirm button calling Finish is always added. The second button depends on the
            /// mode. Craft compares the prism count with prismNeed. Non-tae counts unlocked mythic
            /// equipment against ascendNeed. Tae counts unlocked artifact equipment against
            /// taechoNeed and also needs enough ore_moon. All counts are read at call time.
            /// </summary>
            internal void AddButtons()
            {
                VisualElement buttons = new VisualElement();
                buttons.AddToClassList("ap-btns");
                // Absolute positioning takes the button row out of the normal flow of ui, like the
                // other result elements.
                buttons.style.position = Position.Absolute;
                this.ui.Add(buttons);
                Button okButton = new Button(new Action(this.Finish))
                {
                    text = "확인"
                };
                okButton.AddToClassList("ap-btn");
                okButton.AddToClassList("ap-ok");
                buttons.Add(okButton);
                if (this.craft)
                {
                    // Equality is enough: a bag holding exactly prismNeed prisms still shows the
                    // craft-again button.
                    if (this.owner.BagCount("prism") >= this.owner._s.prismNeed)
                    {
                        Button craftButton = new Button(new Action(this.CraftAgain))
                        {
                            text = "한 번 더 합성"
                        };
                        craftButton.AddToClassList("ap-btn");
                        craftButton.AddToClassList("ap-more");
                        buttons.Add(craftButton);
                    }
                }
                else if (!this.tae)
                {
                    // firstIndex keeps the bag slot of the first qualifying item while count keeps
                    // counting every qualifying item. The continue skips only the index
                    // assignment.
                    int firstIndex = -1;
                    int count = 0;
                    for (int i = 0; i < this.owner._s.bag.Count; i++)
                    {
                        ItemStack item = this.owner._s.bag[i];
                        ItemDef itemDef = (item == null ? null : Items.Get(item.id));
                        // Null stacks, unknown ids, non-equipment, other rarities and locked items
                        // are all excluded from the count.
                        if (itemDef != null && itemDef.Kind == ItemKind.Equip && Items.RarityOf(item.id) == Rarity.신화 && !item.@lock)
                        {
                            count++;
                            if (firstIndex >= 0)
                            {
                                continue;
                            }
                            firstIndex = i;
                        }
                    }
                    // For example, ascendNeed 3 with three unlocked mythic items shows the button,
                    // and index is the slot of the earliest one; two such items show no button.
                    if (count >= this.owner._s.ascendNeed)
                    {
                        int index = firstIndex;
                        // Finish runs before ConfirmAscend, which then receives the first
                        // qualifying slot found above.
                        Button ascendButton = new Button(() =>
                        {
                            this.Finish();
                            this.owner.ConfirmAscend(index);
                        })
                        {
                            // The label differs between a success and a failure result; both
                            // actions are the same.
                            text = (this.ok ? "한 번 더 승급" : "다시 승급")
                        };
                        ascendButton.AddToClassList("ap-btn");
                        ascendButton.AddToClassList("ap-more");
                        buttons.Add(ascendButton);
                    }
                }
                else
                {
                    // Same scan as the non-tae branch, but it matches artifact rarity instead of
                    // mythic.
                    int firstIndex = -1;
                    int count = 0;
                    for (int i = 0; i < this.owner._s.bag.Count; i++)
                    {
                        ItemStack item = this.owner._s.bag[i];
                        ItemDef itemDef = (item == null ? null : Items.Get(item.id));
                        if (itemDef != null && itemDef.Kind == ItemKind.Equip && Items.RarityOf(item.id) == Rarity.아티팩트 && !item.@lock)
                        {
                            count++;
                            if (firstIndex >= 0)
                            {
                                continue;
                            }
                            firstIndex = i;
                        }
                    }
                    // Both conditions must hold; being short on either the artifact count or the
                    // moon ore hides the button.
                    if (count >= this.owner._s.taechoNeed && this.owner.BagCount("ore_moon") >= this.owner._s.taechoOre)
                    {
                        int index = firstIndex;
                        Button taechoButton = new Button(() =>
                        {
                            this.Finish();
                            this.owner.ConfirmTaecho(index);
                        })
                        {
                            text = (this.ok ? "한 번 더 승급" : "다시 승급")
                        };
                        taechoButton.AddToClassList("ap-btn");
                        taechoButton.AddToClassList("ap-more");
                        buttons.Add(taechoButton);
                    }
                }
                // Only the container gets the timestamp; the buttons inside it do not.
                buttons.userData = this.t;
            }

            /// <summary>
            /// Ends the current effect and then starts AscendFx again with the same mats and send
            /// values.
            /// </summary>
            internal void CraftAgain()
            {
                this.Finish();
                this.owner.AscendFx(this.mats, true, this.send, false);
            }

            /// <summary>
            /// Draws the build-up layer: up to three material beams, each with a travelling orb, a
            /// ring of 16 spokes, and 24 inward-falling sparkles. All of them are centred on x =
            /// 190 around OreY(t).
            /// </summary>
            internal void PaintCharge(Painter2D p, float w, float h)
            {
                // glow and sparkle drive the size and alpha of the spokes; sparkle also gates the
                // dots.
                float glow = BeatGlow(this.t);
                float sparkle = ChatWindowUI.AscendWave(this.t);
                float centerY = OreY(this.t);
                // On failure the charge effect fades out over 0.3 starting at CaptionTime(); on success,
                // or before the result is built, it stays at full strength.
                float fade = (!this.built || this.ok ? 1f : 1f - ChatWindowUI.FK(this.t, CaptionTime(), 0.3f));
                // On success the charge effect ends at RevealTime(), where PaintRays and PaintParticles
                // take over the centre.
                if (this.ok && this.built && this.t >= RevealTime())
                {
                    return;
                }
                // beats, peds and MatY are indexed 0 to 2 here, so each must cover three
                // materials.
                for (int i = 0; i < 3; i++)
                {
                    float beat = this.beats[i];
                    // The beam's progress starts 0.02 before its beat and lasts 0.45. It is drawn
                    // only while strictly between 0 and 1, so nothing shows before or after.
                    float beam = ChatWindowUI.FK(this.t, beat - 0.02f, 0.45f);
                    if (beam > 0f && beam < 1f)
                    {
                        // Alpha rises over the first 0.15 of progress, then falls with 1 - beam.
                        // At beam 0.075 it is 0.925 × 0.5 ≈ 0.46; at beam 0.5 it is 0.5.
                        float alpha = (1f - beam) * (beam < 0.15f ? beam / 0.15f : 1f);
                        Vector2 from = new Vector2(this.peds[i].x, MatY(i, this.t));
                        Vector2 to = new Vector2(190f, centerY + 20f);
                        // The same line is stroked three times, from wide and faint to thin and
                        // white, giving a glowing core.
                        p.lineCap = LineCap.Round;
                        p.strokeColor = ChatWindowUI.WithA(this.matC, alpha * 0.22f);
                        p.lineWidth = 16f;
                        p.BeginPath();
                        p.MoveTo(from);
                        p.LineTo(to);
                        p.Stroke();
                        p.strokeColor = ChatWindowUI.WithA(Color.Lerp(this.matC, Color.white, 0.5f), alpha * 0.7f);
                        p.lineWidth = 5f;
                        p.BeginPath();
                        p.MoveTo(from);
                        p.LineTo(to);
                        p.Stroke();
                        p.strokeColor = ChatWindowUI.WithA(Color.white, alpha);
                        p.lineWidth = 1.8f;
                        p.BeginPath();
                        p.MoveTo(from);
                        p.LineTo(to);
                        p.Stroke();
                        // The orb travels for 0.25 from the exact beat. It ends at centerY + 10,
                        // short of the beam's end at centerY + 20.
                        float travel = ChatWindowUI.FK(this.t, beat, 0.25f);
                        if (travel > 0f && travel < 1f)
                        {
                            // Cubic easing starts slow and speeds up: at travel 0.5 the orb has
                            // covered 0.125 of the distance.
                            float eased = travel * travel * travel;
                            Vector2 orb = Vector2.Lerp(from, new Vector2(190f, centerY + 10f), eased);
                            // Six halo discs are drawn from the largest (radius 30) down to the
                            // smallest (radius 5). Each has alpha 0.16 and is whiter toward the
                            // centre, so the overlaps build a bright core under the white 4-pixel
                            // dot.
                            for (int j = 6; j >= 1; j--)
                            {
                                p.fillColor = ChatWindowUI.WithA(Color.Lerp(this.matC, Color.white, 0.4f + 0.1f * (6 - j)), 0.16f);
                                p.BeginPath();
                                p.Arc(orb, 5f * j, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                                p.Fill(FillRule.NonZero);
                            }
                            p.fillColor = Color.white;
                            p.BeginPath();
                            p.Arc(orb, 4f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                if (glow > 0.1f && fade > 0f)
                {
                    // The spoke length grows with both inputs. For example, glow 1 and sparkle 0
                    // give 180; glow 0.5 and sparkle 0.5 give 90 + 45 + 30 = 165.
                    float reach = 90f + 90f * glow + 60f * sparkle;
                    float spokeAlpha = (0.2f * glow + 0.2f * sparkle) * fade;
                    for (int k = 0; k < 16; k++)
                    {
                        // The spoke angles divide the circle into 16, one per spoke.
                        float angle = this.rot + k * 6.283f / 16f;
                        // The hue shifts by 1/16 per spoke and cycles once every 4 units of t.
                        Color spokeColor = Color.HSVToRGB((k / 16f + this.t * 0.25f) % 1f, 0.6f, 1f);
                        for (int n = 0; n < 3; n++)
                        {
                            // Three nested wedges per spoke reach 45%, 72.5% and 100% of reach,
                            // with alpha factors 0.55, 0.42 and 0.29. The overlap makes the inner
                            // part brightest.
                            float length = reach * (0.45f + 0.275f * n);
                            // The wedge spans 0.034 radians on each side of the spoke angle.
                            float halfWidth = 0.034f;
                            p.fillColor = ChatWindowUI.WithA(spokeColor, spokeAlpha * (0.55f - n * 0.13f));
                            p.BeginPath();
                            p.MoveTo(new Vector2(190f, centerY));
                            p.LineTo(new Vector2(190f + Mathf.Cos(angle - halfWidth) * length, centerY + Mathf.Sin(angle - halfWidth) * length));
                            p.LineTo(new Vector2(190f + Mathf.Cos(angle + halfWidth) * length, centerY + Mathf.Sin(angle + halfWidth) * length));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                // Sparkles stop at ImpactTime() once the result is built, so they do not overlap the beam
                // or the cracks.
                if (sparkle > 0f && (!this.built || this.t < ImpactTime()))
                {
                    for (int l = 0; l < 24; l++)
                    {
                        // Phases are staggered by 0.137 per dot and wrap every 1/1.3 of t.
                        float phase = (this.t * 1.3f + l * 0.137f) % 1f;
                        float angle = l * 2.39f + this.t * 0.6f;
                        // The radius falls from 150 to 0 as phase goes from 0 to 1, so dots fall
                        // inward. Their alpha, sin(phase·π), is 0 at both ends, so the wrap back
                        // to the rim does not pop.
                        float radius = 150f * (1f - phase * phase * phase);
                        // The hue steps 47 degrees per dot, wrapped at 360.
                        Color dotColor = Color.HSVToRGB(l * 47 % 360 / 360f, 0.45f, 1f);
                        p.fillColor = ChatWindowUI.WithA(dotColor, sparkle * Mathf.Sin(phase * 3.1415927f));
                        p.BeginPath();
                        p.Arc(new Vector2(190f + Mathf.Cos(angle) * radius, centerY + Mathf.Sin(angle) * radius), 1.6f + phase * 1.4f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
            }

            /// <summary>
            /// Each entry in cracks is a polyline that is drawn a little further each frame.
            /// </summary>
            internal void PaintCracks(Painter2D p, float w, float h)
            {
                // Cracks draw only on a failed result after the build-up, and only from ImpactTime() up
                // to CaptionTime(); before ImpactTime() nothing has started to split.
                if (!this.built || this.ok || this.t < ImpactTime() || this.t >= CaptionTime())
                {
                    return;
                }
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                // Two passes: a wide translucent red stroke first, then a thin near-white stroke
                // on top. Swapping them would bury the bright line.
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < this.cracks.Count; j++)
                    {
                        Vector2[] crack = this.cracks[j];
                        // Each crack starts 0.08 after the previous one, and progress is scaled to
                        // its segment count. For a 5-point crack at half progress, progress = 0.5
                        // × 4 = 2, so points 0 to 2 are joined.
                        float progress = ChatWindowUI.FK(this.t, ImpactTime() + j * 0.08f, 0.4f) * (crack.Length - 1);
                        // Cracks that have not started yet are skipped; a single-point crack
                        // always gives 0 and is never drawn.
                        if (progress <= 0f)
                        {
                            continue;
                        }
                        p.strokeColor = (i == 0 ? new Color(1f, 0.35f, 0.4f, 0.45f) : new Color(1f, 0.98f, 0.98f, 0.95f));
                        p.lineWidth = (i == 0 ? 4.5f : 1.5f);
                        p.BeginPath();
                        p.MoveTo(crack[0]);
                        int whole = Mathf.FloorToInt(progress);
                        for (int k = 1; k <= whole; k++)
                        {
                            p.LineTo(crack[k]);
                        }
                        // Draws the partial segment. For example, progress 2.4 gives whole = 2,
                        // and the line runs 40% of the way from point 2 to point 3. Once whole
                        // reaches the last index there is no partial segment.
                        if (whole < crack.Length - 1)
                        {
                            p.LineTo(Vector2.Lerp(crack[whole], crack[whole + 1], progress - whole));
                        }
                        p.Stroke();
                    }
                }
            }

            /// <summary>
            /// Draws a tapered light column from just under the ore downward, with small specks
            /// running down it.
            /// </summary>
            internal void PaintBeam(Painter2D p, float w, float h)
            {
                // The beam shows only on success, from ImpactTime() until just past RevealTime(); the extra 0.1
                // overlaps the start of the rays so nothing pops off at once.
                if (!this.built || !this.ok || this.t < ImpactTime() || this.t >= RevealTime() + 0.1f)
                {
                    return;
                }
                // appear fades in over 0.18; grow spans the whole window from ImpactTime() to
                // RevealTime().
                float appear = ChatWindowUI.FK(this.t, ImpactTime(), 0.18f);
                float grow = ChatWindowUI.FK(this.t, ImpactTime(), RevealTime() - ImpactTime());
                float top = OreY(this.t) + 26f;
                // At grow 0 the beam ends at 300 with half-width 26; at grow 1 it ends at 360 with
                // half-width 86.
                float bottom = 300f + 60f * grow;
                float topWidth = 8f;
                float bottomWidth = 26f + 60f * grow;
                // Five stacked copies, each 0.55 wider than the last. Alpha is divided by spread
                // squared, so the outermost layer (spread 3.2) gets 1/10.24 of the base alpha.
                for (int i = 0; i < 5; i++)
                {
                    float spread = 1f + i * 0.55f;
                    // Sixteen trapezoid slices from top to bottom + 30 let colour and alpha change
                    // along the length; alpha falls with (1 - from)^1.6 toward the bottom.
                    for (int j = 0; j < 16; j++)
                    {
                        float from = j / 16f;
                        float to = (j + 1) / 16f;
                        float fromY = Mathf.Lerp(top, bottom + 30f, from);
                        float toY = Mathf.Lerp(top, bottom + 30f, to);
                        float fromHalf = Mathf.Lerp(topWidth, bottomWidth, from) * spread;
                        float toHalf = Mathf.Lerp(topWidth, bottomWidth, to) * spread;
                        p.fillColor = ChatWindowUI.WithA(Color.Lerp(Color.Lerp(this.CYANL, Color.white, 0.6f), this.CYANL, from), 0.34f * appear / (spread * spread) * Mathf.Pow(1f - from, 1.6f));
                        p.BeginPath();
                        p.MoveTo(new Vector2(190f - fromHalf, fromY));
                        p.LineTo(new Vector2(190f + fromHalf, fromY));
                        p.LineTo(new Vector2(190f + toHalf, toY));
                        p.LineTo(new Vector2(190f - toHalf, toY));
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                for (int k = 0; k < 14; k++)
                {
                    // Each speck's phase is offset by 0.19 and wraps every 1/1.6 of t, with alpha
                    // sin(phase·π) hiding the wrap.
                    float phase = (this.t * 1.6f + k * 0.19f) % 1f;
                    p.fillColor = new Color(0.86f, 0.98f, 1f, 0.85f * Mathf.Sin(phase * 3.1415927f) * appear);
                    // Specks move from top to bottom as phase grows, and their sideways offset
                    // scales with phase, so they fan out as they fall.
                    ChatWindowUI.FxRect(p, 190f + Mathf.Sin(k * 7.3f) * bottomWidth * 0.7f * phase - 1f, Mathf.Lerp(top, bottom, phase) - 1f, 2f, 3f);
                }
            }

            internal void PaintRays(Painter2D p, float w, float h)
            {
                // Nothing draws before the reveal, and a failed result draws nothing at all in
                // this layer.
                if (!this.built || this.t < RevealTime())
                {
                    return;
                }
                Vector2 center = new Vector2(190f, 300f);
                float elapsed = this.t - RevealTime();
                if (this.ok)
                {
                    // Rays fade in over 0.5, starting 0.05 after the reveal.
                    float appear = ChatWindowUI.FK(elapsed, 0.05f, 0.5f);
                    float spin = this.t * 0.45f;
                    for (int i = 0; i < 24; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            float angle = spin + i * 6.283f / 24f;
                            // Half-widths cycle through 0.04, 0.06 and 0.08 radians by i % 3, and
                            // every fourth spoke is GOLD.
                            float halfWidth = 0.04f + 0.02f * (i % 3);
                            float length = 110f + 75f * j;
                            p.fillColor = ChatWindowUI.WithA((i % 4 == 0 ? this.GOLD : this.CYANL), 0.14f * appear);
                            p.BeginPath();
                            p.MoveTo(center);
                            p.LineTo(center + new Vector2(Mathf.Cos(angle - halfWidth), Mathf.Sin(angle - halfWidth)) * length);
                            p.LineTo(center + new Vector2(Mathf.Cos(angle + halfWidth), Mathf.Sin(angle + halfWidth)) * length);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                    for (int k = 0; k < 4; k++)
                    {
                        // Four rings start 0.16 apart. Each grows from radius 24 to 274 along FOut
                        // while its alpha and width shrink, the width from 4.5 down to 1.
                        float ring = ChatWindowUI.FK(elapsed, k * 0.16f, 0.9f);
                        if (ring > 0f && ring < 1f)
                        {
                            p.strokeColor = ChatWindowUI.WithA((k % 2 == 1 ? this.GOLD : this.CYANL), 1f - ring);
                            p.lineWidth = 3.5f * (1f - ring) + 1f;
                            p.BeginPath();
                            p.Arc(center, 24f + 250f * ChatWindowUI.FOut(ring), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                            p.Stroke();
                        }
                    }
                }
            }

            /// <summary>
            /// The particle list is drawn every frame, before any time check. Ambient stars are
            /// added only after the reveal.
            /// </summary>
            internal void PaintParticles(Painter2D p, float w, float h)
            {
                foreach (FxQ part in this.parts)
                {
                    // life is the fraction of the particle's lifetime left: 1 at age 0 and 0 at
                    // age equal to life.
                    float life = 1f - part.age / part.life;
                    // Dull particles are squares with side 2·sz. The others are a disc that
                    // shrinks to half size plus a faint halo of radius 2.2·sz.
                    if (part.dull)
                    {
                        p.fillColor = ChatWindowUI.WithA(part.c, life);
                        ChatWindowUI.FxRect(p, part.x - part.sz, part.y - part.sz, part.sz * 2f, part.sz * 2f);
                    }
                    else
                    {
                        p.fillColor = ChatWindowUI.WithA(part.c, life);
                        p.BeginPath();
                        p.Arc(new Vector2(part.x, part.y), part.sz * (0.5f + life * 0.5f), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                        p.fillColor = ChatWindowUI.WithA(part.c, life * 0.14f);
                        p.BeginPath();
                        p.Arc(new Vector2(part.x, part.y), part.sz * 2.2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                if (!this.built || this.t < RevealTime())
                {
                    return;
                }
                float elapsed = this.t - RevealTime();
                Vector2 center = new Vector2(190f, 300f);
                if (this.ok)
                {
                    for (int i = 0; i < 14; i++)
                    {
                        // phase cycles to 1.5 but stars draw only while it is at most 1, so each
                        // is hidden for a third of its cycle. None appear until 0.3 after the
                        // reveal.
                        float phase = (this.t * 0.9f + i * 0.31f) % 1.5f;
                        if (phase <= 1f && elapsed >= 0.3f)
                        {
                            float angle = i * 2.4f;
                            // The integer remainder spreads the radii: i = 0 gives 84, i = 3 gives
                            // 84 + 51 = 135, and i = 4 gives 84 + 8 = 92.
                            float radius = (84f + i * 17 % 60);
                            ChatWindowUI.FxStar(p, center.x + Mathf.Cos(angle) * radius, center.y + Mathf.Sin(angle) * radius * 0.8f, 7f * Mathf.Sin(phase * 3.1415927f), phase * 2f, new Color(0.9f, 0.99f, 1f, Mathf.Sin(phase * 3.1415927f)));
                        }
                    }
                    return;
                }
                // A failure gets six smaller, dimmer stars on a tight 42-by-34 ellipse. They start
                // 0.8 after the reveal and are hidden for 0.8 of each 1.8 cycle.
                for (int j = 0; j < 6; j++)
                {
                    float phase = (this.t * 0.8f + j * 0.41f) % 1.8f;
                    if (phase <= 1f && elapsed >= 0.8f)
                    {
                        float angle = j * 2.2f;
                        ChatWindowUI.FxStar(p, center.x + Mathf.Cos(angle) * 42f, center.y + Mathf.Sin(angle) * 34f, 5f * Mathf.Sin(phase * 3.1415927f), phase, new Color(0.92f, 0.92f, 1f, 0.8f * Mathf.Sin(phase * 3.1415927f)));
                    }
                }
            }

            internal void PaintConfetti(Painter2D p, float w, float h)
            {
                // Pieces are skipped before their start time at and once they fall more than 20
                // below the height h.
                foreach (FxConf conf in this.confs)
                {
                    if (this.t < conf.at || conf.y > h + 20f)
                    {
                        continue;
                    }
                    float cos = Mathf.Cos(conf.r);
                    float sin = Mathf.Sin(conf.r);
                    Vector2 center = new Vector2(conf.x, conf.y);
                    p.fillColor = conf.c;
                    p.BeginPath();
                    // A 7-by-11 rectangle rotated by r: each corner is ±3.5 along (cos, sin) plus
                    // ±5.5 along (sin, -cos) from the centre.
                    p.MoveTo(center + new Vector2(-3.5f * cos + 5.5f * sin, -3.5f * sin - 5.5f * cos));
                    p.LineTo(center + new Vector2(3.5f * cos + 5.5f * sin, 3.5f * sin - 5.5f * cos));
                    p.LineTo(center + new Vector2(3.5f * cos - 5.5f * sin, 3.5f * sin + 5.5f * cos));
                    p.LineTo(center + new Vector2(-3.5f * cos - 5.5f * sin, -3.5f * sin + 5.5f * cos));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }
        }
    }
}
