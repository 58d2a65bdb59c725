/*
 * Plays a timed fuse animation over a shared clock t. Ore drops into a crucible, the crucible
 * tilts and pours into a mould, the mould cools and cracks open, and the result is then revealed
 * with captions and buttons. The time functions (Glow, MetalColor, PoolFill, the crack and reveal
 * curves, Cam) turn a time into a visual value, and the Draw methods paint those values with
 * Painter2D until TBreak(). Build must run before the mould is drawn, because it sets shapeId, the
 * textures, the rarity colour and the shards. Finish tears everything down once and hands control
 * back to the owner.
 */
using System.Collections.Generic;
using TalleNo.Net;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class FuseFxScope
        {
            internal float Glow(float tt)
            {
                // Before the drop finishes, the glow tracks how much ore has landed; with landed =
                // N it reaches 0.12 + 0.72.
                if (tt < TDropEnd) return 0.12f + 0.72f * landed / N;
                // 0.84 is the value the drop branch reaches once all N have landed, and the
                // remaining 0.16 is scaled by FK(tt, TDropEnd, 0.5f).
                return 0.84f + 0.16f * FK(tt, TDropEnd, 0.5f);
            }

            internal Color MetalColor(float tt, float k)
            {
                // The glint check comes first, so gold wins over the steam and heat colours
                // whenever GlintOn and SteamOn overlap.
                if (GlintOn(tt)) return Ramp(GoldRamp, k);
                if (SteamOn(tt))
                {
                    // cool moves the heat index from k toward k / 2 after TBurstLip(), with an 8%
                    // flicker from sin(40 tt). For example, k = 1 and cool = 0.5 give 0.75, scaled
                    // to between 0.69 and 0.75.
                    float cool = FK(tt, TBurstLip(), 0.5f);
                    return Ramp(HeatRamp, k * Mathf.Lerp(1f, 0.5f, cool) * (0.92f + 0.08f * Mathf.Sin(tt * 40f)));
                }
                return Ramp(HeatRamp, k);
            }

            internal float PoolFill(float tt)
            {
                // The pool fills in proportion to the ore that has landed until the pour starts,
                // then drains as RiseK rises, and stays empty afterwards.
                if (tt < TPour()) return (float)landed / N;
                if (tt < TPourEnd()) return 1f - RiseK(tt);
                return 0f;
            }

            /// <summary>
            /// Rotates the local offset l by th radians, using the standard 2D rotation, and adds
            /// the pivot PV. For example, l = (1, 0) and th = π/2 give PV + (0, 1).
            /// </summary>
            internal Vector2 Wob(Vector2 l, float th) { float ca = Mathf.Cos(th), sa = Mathf.Sin(th); return new Vector2(PV.x + l.x * ca - l.y * sa, PV.y + l.x * sa + l.y * ca); }

            /// <summary>
            /// Slot 0 is fixed at 0 and slots 1–3 hold each crack stage's progress, so DrawMold can
            /// index it directly by a crack's stage number. Stage 3 uses a 0.22 window and the
            /// other stages use 0.18.
            /// </summary>
            internal float[] Ps(float tt) { return new[] { 0f, FOut(FK(tt, TCrack(1), 0.18f)), FOut(FK(tt, TCrack(2), 0.18f)), FOut(FK(tt, TCrack(3), 0.22f)) }; }

            /// <summary>
            /// Each of the three stages adds a steady 0.18 plus a flash of 0.90 that decays at rate
            /// 7 (about a third left after 0.14 s), and the glow then ramps up over the last 0.3 s
            /// before TBreak().
            /// </summary>
            internal float CrackGlow(float tt) { float I = 0.30f; for (int i=1;i<=3;i++) if (tt >= TCrack(i)) I += 0.18f + 0.90f * Mathf.Exp(-(tt - TCrack(i)) * 7f); return I + 1.30f * FK(tt, TBreak() - 0.3f, 0.3f); }

            /// <summary>
            /// Each stage adds a small scale kick that grows by stage (0.018, 0.026, 0.034) and
            /// dies quickly, and a quadratic 2.5% swell builds over the 0.3 s before TBreak().
            /// </summary>
            internal float RevealScale(float tt) { float k = 1f; for (int i=1;i<=3;i++) if (tt >= TCrack(i)) k += (0.018f + 0.008f * (i - 1)) * Mathf.Exp(-(tt - TCrack(i)) * 12f); return k + 0.025f * Mathf.Pow(FK(tt, TBreak()-0.3f, 0.3f), 2f); }

            /// <summary>
            /// Each key is {time, then three channels} that Cam blends into a Vector3. The keys
            /// must stay in rising time order, because Cam takes the first key whose time is at or
            /// after tt. The 999 key holds the final pose for any later time.
            /// </summary>
            internal void BuildCam()
            {
                // The clear is needed because Cam rebuilds the list on every call, so without it
                // the keys would pile up.
                CAM.Clear();
                CAM.Add(new float[] { 0f, 1.00f, 190f, 330f });
                CAM.Add(new float[] { TDrop, 1.20f, 150f, 285f });
                CAM.Add(new float[] { TDropEnd, 1.26f, 142f, 270f });
                CAM.Add(new float[] { TTilt() + 0.20f, 1.14f, 162f, 318f });
                CAM.Add(new float[] { TPour() + 0.35f, 1.20f, 192f, 392f });
                CAM.Add(new float[] { TPourEnd(), 1.30f, 200f, 452f });
                CAM.Add(new float[] { TCoolEnd() + 0.30f, 1.42f, 200f, 462f });
                CAM.Add(new float[] { TBreak(), 1.34f, 200f, 458f });
                CAM.Add(new float[] { TRise() + 0.55f, 1.00f, 190f, 320f });
                CAM.Add(new float[] { 999f, 1.00f, 190f, 320f });
            }

            internal Vector3 Cam(float tt) {
                // Rebuilding on each call makes the key times follow the current results of
                // TTilt(), TPour() and the other timing methods.
                BuildCam();
                for (int i = 1; i < CAM.Count; i++) if (tt <= CAM[i][0]) {
                    // The segment's k comes from FK over the segment start and its length, eased
                    // by FSmooth. Halfway between the first two keys with k = 0.5, this gives
                    // (1.10, 170, 307.5).
                    var a = CAM[i-1]; var b = CAM[i]; float k = FSmooth(FK(tt, a[0], b[0] - a[0]));
                    return new Vector3(Mathf.Lerp(a[1], b[1], k), Mathf.Lerp(a[2], b[2], k), Mathf.Lerp(a[3], b[3], k)); }
                // This is reached only when tt is past every key. It returns the same pose as the
                // closing keys.
                return new Vector3(1.00f, 190f, 320f); }

            /// <summary>
            /// Hit-stops apply only while speed is below 40, and they run on real time, so
            /// stopUntil is measured against realtimeSinceStartup.
            /// </summary>
            internal void Stop(float s) { if (speed < 40f) stopUntil = UnityEngine.Time.realtimeSinceStartup + s; }
            /// <summary>
            /// Stores the colour, alpha, start time t and duration, so each flash can be faded
            /// later from its own start.
            /// </summary>
            internal void Flash(Color c, float a, float d) { flashes.Add((c, a, t, d)); }
            internal void Shake(float a, float d) { shakes.Add((a, t, d)); }

            /// <summary>
            /// Emits n particles in uniformly random directions (6.283 is one full turn), with
            /// speeds between s0 and s1. Lifetimes are scaled 0.6–1.2 and sizes run 1.6–3.8, and
            /// the two colours alternate.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life)
            {
                for (int i = 0; i < n; i++)
                {
                    float ang = Rand01() * 6.283f;
                    float sp = s0 + Rand01() * (s1 - s0);
                    // Subtracting 0.35 of the speed from vy tilts the spray upward, since UI y
                    // grows downward. At speed 100 and angle 0, the velocity is (100, -35).
                    parts.Add(new FxQ { x = x, y = y, vx = Mathf.Cos(ang) * sp, vy = Mathf.Sin(ang) * sp - sp * 0.35f, g = g, life = life * (0.6f + Rand01() * 0.6f), sz = 1.6f + Rand01() * 2.2f, c = i % 2 == 0 ? c1 : c2 });
                }
            }

            /// <summary>
            /// Returns early for an unchanged caption. A null or empty caption is hidden by opacity
            /// rather than removed.
            /// </summary>
            internal void Cap(string s) { if (cap.text == s) return; cap.text = s; cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f; }

            internal void Build()
            {
                // built gates DrawMold, which draws nothing until this has run.
                built = true;
                // The "up" stamp is shown only for a successful fuse whose tier is 1 or more. A
                // burst never counts as up.
                up = owner._fuseTier >= 1 && !owner._fuseBurst;
                burst = owner._fuseBurst;
                shapeId = owner._fuseReward;
                // A burst, or a fuse with no reward, shows a random shape instead. The pool holds
                // appraisable Equip items of the ore's rarity that have art and don't end in _hi
                // or _lo, and "eq_pick_basic" is used when the pool is empty.
                if (burst || shapeId == null)
                {
                    var pool = new List<string>();
                    int tier = (int)Items.RarityOf(oreId);
                    foreach (ItemDef d in Items.All)
                    {
                        if (d != null && d.Kind == ItemKind.Equip && d.rarity == tier && d.CanAppraise && ItemArt.Tex(d.id) != null && !d.id.EndsWith("_hi") && !d.id.EndsWith("_lo"))
                            pool.Add(d.id);
                    }
                    shapeId = pool.Count > 0 ? pool[rnd.Next(pool.Count)] : "eq_pick_basic";
                }
                itemT = ItemArt.Tex(shapeId);
                silT = ItemArt.Silhouette(shapeId);
                // A burst always tints with a fixed red. Otherwise the colour comes from the
                // shape's rarity.
                rc = burst ? (Color)new Color32(224, 57, 57, 255) : Rarities.Color(Items.RarityOf(shapeId));
                if (silT != null)
                {
                    cavEdge.style.backgroundImage = new StyleBackground(silT);
                    cavDark.style.backgroundImage = new StyleBackground(silT);
                    fillSil.style.backgroundImage = new StyleBackground(silT);
                    slagLi.style.backgroundImage = new StyleBackground(silT);
                    slagRi.style.backgroundImage = new StyleBackground(silT);
                }
                // The background size is set on all five elements even when the silhouette is
                // missing, so each image stretches to the element's box.
                foreach (VisualElement el in new[] { cavEdge, cavDark, fillSil, slagLi, slagRi })
                    el.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                if (itemT != null)
                {
                    fillDet.style.backgroundImage = new StyleBackground(itemT);
                    coolArt.style.backgroundImage = new StyleBackground(itemT);
                    revItem.style.backgroundImage = new StyleBackground(itemT);
                    foreach (VisualElement el in new[] { fillDet, coolArt, revItem })
                        el.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                }
                // Each shard element is stacked on the mould's 250×171 box, pivots at its own (sx,
                // sy) origin and stays hidden until the break shows it.
                shards = MakeShards(moldT, silT, rc);
                foreach (FxShard sh in shards)
                {
                    sh.el = FxEl(shardBox, sh.tex);
                    FxPlace(sh.el, MOLD.x, MOLD.y, 250f, 171f);
                    sh.el.style.transformOrigin = new TransformOrigin(sh.sx, sh.sy);
                    sh.el.style.display = DisplayStyle.None;
                }
            }

            internal void Finish()
            {
                // done makes Finish run only once, even though the click handler, the OK button
                // and Again can all reach it.
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                if (shards != null)
                {
                    foreach (FxShard sh in shards)
                        if (sh.tex != null) Object.Destroy(sh.tex);
                }
                System.Action hold = owner._fuseHold;
                // hold is cleared before it is invoked, so a re-entrant Finish or a later fuse
                // cannot run it twice.
                owner._fuseHold = null;
                owner._fuseQuiet = true;
                // _fuseQuiet stays true only while hold runs, and the finally block resets it even
                // if hold throws.
                try { hold?.Invoke(); }
                finally { owner._fuseQuiet = false; }
                owner.ReopenAfterFx();
            }

            internal void OnClick(ClickEvent e)
            {
                // Stopping propagation keeps the click from reaching elements under the overlay.
                e.StopPropagation();
                // Before TDone() a click only sets skipReq. Only a click at or after TDone()
                // closes the effect.
                if (t >= TDone()) { Finish(); return; }
                skipReq = true;
            }

            internal void ShowResult()
            {
                // mid depends on over having been laid out. With a zero height, every label stacks
                // near the top.
                float mid = over.layout.height / 2f;
                // A burst shows only the failure title and a line naming the lost ore and its
                // count, then returns before any stamp, batch or hint.
                if (burst)
                {
                    var failTitle = new Label("조합 실패…");
                    failTitle.AddToClassList("fx-rname");
                    failTitle.style.color = (Color)new Color32(255, 122, 106, 255);
                    failTitle.style.top = mid - 2f;
                    ui.Add(failTitle);
                    var failSub = new Label("쇳물이 굳어 버렸어요 · " + Items.NameOf(oreId) + " " + oreTotal.ToString("N0") + "개가 사라졌어요");
                    failSub.AddToClassList("fx-rsub");
                    failSub.style.top = mid + 26f;
                    ui.Add(failSub);
                    foreach (Label l in new[] { failTitle, failSub }) l.pickingMode = PickingMode.Ignore;
                    return;
                }
                Rarity rarity = Items.RarityOf(shapeId);
                Color nameCol = Color.Lerp(rc, Color.white, 0.3f);
                var nameLabel = new Label(Items.NameOf(shapeId));
                nameLabel.AddToClassList("fx-rname");
                nameLabel.style.color = nameCol;
                nameLabel.style.top = mid - 2f;
                ui.Add(nameLabel);
                // Tier 2 or more reads "two grades up", tier 1 reads "one grade up", a negative
                // tier reads "one grade down" and tier 0 gives no text.
                string tierText = owner._fuseTier >= 2 ? "두 등급 위!!" : owner._fuseTier == 1 ? "한 등급 위!" : owner._fuseTier < 0 ? "한 등급 아래…" : "";
                // A batch run with groups replaces the tier text with "best of several batches". A
                // single fuse appends the tier text, if any, and the unappraised marker.
                var info = new Label(Rarities.Name(rarity) + " · " + (owner._fuseGroups != null ? "여러 묶음 중 가장 좋은 것" : (tierText != "" ? tierText + " · " : "") + "미감정"));
                info.AddToClassList("fx-rsub");
                info.style.top = mid + 26f;
                ui.Add(info);
                nameLabel.pickingMode = info.pickingMode = PickingMode.Ignore;
                if (up)
                {
                    var stamp = new VisualElement();
                    stamp.AddToClassList("fx-stamp");
                    stamp.pickingMode = PickingMode.Ignore;
                    stamp.style.top = mid - 262f;
                    var stampTitle = new Label(owner._fuseTier >= 2 ? "대박! 두 등급 위" : "등급 상승!");
                    stampTitle.AddToClassList("fx-stamp-t");
                    stamp.Add(stampTitle);
                    // The previous rarity is the current rarity minus the tier, clamped at 0. For
                    // example, rarity 3 with tier 2 shows 1 → 3.
                    var stampSub = new Label(Rarities.Name((Rarity)Mathf.Max(0, (int)rarity - owner._fuseTier)) + " → " + Rarities.Name(rarity));
                    stampSub.AddToClassList("fx-stamp-s");
                    stamp.Add(stampSub);
                    ui.Add(stamp);
                    // The stamp records the time it appeared in userData.
                    stamp.userData = t;
                }
                if (owner._fuseGroups != null)
                {
                    var batch = new VisualElement();
                    batch.AddToClassList("fx-batch");
                    batch.pickingMode = PickingMode.Ignore;
                    batch.style.top = mid + 52f;
                    ui.Add(batch);
                    int total = 0;
                    int burstCount = 0;
                    var byRarity = new SortedDictionary<int, int>();
                    // total counts every fuse, while only non-burst groups add to the per-rarity
                    // counts.
                    foreach (FuseAgg g in owner._fuseGroups)
                    {
                        total += g.n;
                        if (g.burst) burstCount += g.n;
                        else
                        {
                            int r = (int)Items.RarityOf(g.reward);
                            byRarity[r] = (byRarity.ContainsKey(r) ? byRarity[r] : 0) + g.n;
                        }
                    }
                    var head = new VisualElement();
                    head.AddToClassList("fx-batch-h");
                    batch.Add(head);
                    var headText = new Label("장비 " + (total - burstCount).ToString("N0") + "개" + (burstCount > 0 ? " · 터짐 " + burstCount : ""));
                    headText.AddToClassList("fx-batch-t");
                    head.Add(headText);
                    var chips = new VisualElement();
                    chips.style.flexDirection = FlexDirection.Row;
                    head.Add(chips);
                    var keys = new List<int>(byRarity.Keys);
                    // SortedDictionary enumerates keys in ascending order, so reversing them lists
                    // the highest rarity chip first.
                    keys.Reverse();
                    foreach (int k in keys)
                    {
                        var chip = new Label(Rarities.Name((Rarity)k) + " " + byRarity[k].ToString("N0"));
                        chip.AddToClassList("fx-chip");
                        chip.style.backgroundColor = Rarities.Color((Rarity)k);
                        chips.Add(chip);
                    }
                    var grid = new VisualElement();
                    grid.AddToClassList("fx-grid");
                    batch.Add(grid);
                    var sorted = new List<FuseAgg>(owner._fuseGroups);
                    // Non-burst groups sort first, and groups with the same burst state sort by
                    // reward rarity, highest first.
                    sorted.Sort((a, b) =>
                    {
                        if (a.burst == b.burst) return ((int)Items.RarityOf(b.reward)).CompareTo((int)Items.RarityOf(a.reward));
                        return !a.burst ? -1 : 1;
                    });
                    int cell = 0;
                    foreach (FuseAgg g in sorted)
                    {
                        if (g.burst) continue;
                        // Cells continue across groups and stop at 27 in total. For example, 10
                        // epic and 20 rare rewards give 10 epic cells and then 17 rare cells.
                        for (int i = 0; i < g.n && cell < 27; i++, cell++)
                        {
                            var mi = new VisualElement();
                            mi.AddToClassList("fx-mi");
                            Color col = Rarities.Color(Items.RarityOf(g.reward));
                            mi.style.borderTopColor = mi.style.borderBottomColor = mi.style.borderLeftColor = mi.style.borderRightColor = col;
                            mi.style.backgroundColor = WithA(col, 0.14f);
                            mi.Add(new ItemArt(g.reward, 26f));
                            // Each cell stores its index and starts invisible, so it can be
                            // revealed by position.
                            mi.userData = cell;
                            mi.style.opacity = 0f;
                            grid.Add(mi);
                        }
                    }
                }
                else
                {
                    var hint = new Label("가방에 넣었어요 · 감정하면 옵션이 정해져요");
                    hint.AddToClassList("fx-hint");
                    hint.pickingMode = PickingMode.Ignore;
                    hint.style.top = mid + 56f;
                    // The left edge centres a 250-wide hint in the overlay.
                    hint.style.left = (over.layout.width - 250f) / 2f;
                    hint.style.right = StyleKeyword.Auto;
                    ui.Add(hint);
                }
            }

            internal void ShowButtons()
            {
                var row = new VisualElement();
                row.AddToClassList("ap-btns");
                row.style.position = Position.Absolute;
                ui.Add(row);
                var ok = new Button(Finish) { text = "확인" };
                ok.AddToClassList("ap-btn");
                ok.AddToClassList("ap-ok");
                row.Add(ok);
                // The "again" button appears only if the bag holds enough ore for another run of
                // the same size. For example, 3 lots with fuseCount 0 need 3, because the count is
                // floored at 1.
                int need = lots * Mathf.Max(1, owner._s.fuseCount);
                if (owner.BagCount(oreId) >= need)
                {
                    var more = new Button(Again) { text = burst ? "다시 조합" : "한 번 더 조합" };
                    more.AddToClassList("ap-btn");
                    more.AddToClassList("ap-more");
                    row.Add(more);
                }
                // The row records the time t at which the buttons were created.
                row.userData = t;
            }

            internal void Again()
            {
                // Finishing first clears the overlay, resets _gacha and runs the held action
                // before the new effect starts.
                Finish();
                owner.FuseFx(oreId, lots, send);
            }

            internal void DrawChains(Painter2D p, float w, float h)
            {
                // Chains, pour and mould are all drawn only until TBreak(), the reveal point.
                if (t >= TBreak()) return;
                // The crucible angle is PourIn(t) plus a small wobble. The two chain anchors
                // rotate with it about PV, while the hook stays fixed above the pivot.
                float ang = PourIn(t) + wob * 0.06f;
                Vector2 left = Wob(new Vector2(-58f, -26f), ang);
                Vector2 right = Wob(new Vector2(52f, -26f), ang);
                Vector2 hook = new Vector2(PV.x - 4f, PV.y - 122f);
                Chain(left, hook);
                Chain(right, hook);
                // The third chain runs from the hook up to y = -60.
                Chain(hook, new Vector2(hook.x, -60f));
                // Every chain and the hook ring are stroked twice, first dark and thick and then
                // light and thin, so the lighter core gets a dark outline.
                p.strokeColor = new Color32(27, 28, 32, 255);
                p.lineWidth = 3.5f;
                p.BeginPath();
                p.Arc(hook, 6f, 0f, 360f);
                p.Stroke();
                p.strokeColor = new Color32(122, 128, 138, 255);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.Arc(hook, 6f, 0f, 360f);
                p.Stroke();

                void Chain(Vector2 from, Vector2 to)
                {
                    p.strokeColor = new Color32(27, 28, 32, 255);
                    p.lineWidth = 3.5f;
                    p.BeginPath();
                    p.MoveTo(from);
                    p.LineTo(to);
                    p.Stroke();
                    p.strokeColor = new Color32(122, 128, 138, 255);
                    p.lineWidth = 1.5f;
                    p.BeginPath();
                    p.MoveTo(from);
                    p.LineTo(to);
                    p.Stroke();
                }
            }

            internal void DrawPour(Painter2D p, float w, float h)
            {
                if (t >= TBreak()) return;
                float ang = PourIn(t) + wob * 0.06f;
                float glow = Glow(t);
                Color col = MetalColor(t, glow);
                Vector2 mouth = new Vector2(CPX + OPEN.x, CPY + OPEN.y);
                // The 50×14 rim is the clip shape for every pool layer, so no layer spills past
                // the crucible mouth.
                List<Vector2> rim = EllipsePts(mouth, 50f, 14f, 0f, 28);
                FillPoly(p, EllipsePts(mouth, 47f, 13f, 0f, 28), WithA(col, 0.3f * glow));
                float fill = PoolFill(t);
                if (fill > 0.005f)
                {
                    // tilt is 0 before TTilt() and 1 from TPour() on. Between them it is FIO of
                    // the tilt progress.
                    float tilt = t < TTilt() ? 0f : t < TPour() ? FIO(FK(t, TTilt(), TPour() - TTilt())) : 1f;
                    // While untilted, the pool centre rises by up to 20 as fill grows. As tilt
                    // increases, the centre slides from the opening toward 14 left of the lip.
                    Vector2 c = new Vector2(CPX + Mathf.Lerp(OPEN.x, LIP.x - 14f, tilt), CPY + Mathf.Lerp(OPEN.y + 26f - 20f * Mathf.Min(1f, fill), LIP.y + 7f, tilt));
                    // The width grows 28 on top of 26 and stops growing at fill ≈ 0.714. For
                    // example, fill 0.5 gives rx 45.6 and ry 12.3.
                    float rx = 26f + 28f * Mathf.Min(1f, fill * 1.4f);
                    float ry = rx * 0.27f;
                    FillPoly(p, ClipConvex(EllipsePts(c, rx, ry, -ang, 28), rim), MetalColor(t, 0.8f));
                    // The second and third layers shrink, shift up-left and use hotter indices
                    // (0.92, 1), which builds a brighter core inside the pool.
                    FillPoly(p, ClipConvex(EllipsePts(c + new Vector2(-rx * 0.15f, -ry * 0.2f), rx * 0.7f, ry * 0.6f, -ang, 28), rim), MetalColor(t, 0.92f));
                    FillPoly(p, ClipConvex(EllipsePts(c + new Vector2(-rx * 0.25f, -ry * 0.3f), rx * 0.35f, ry * 0.3f, -ang, 28), rim), MetalColor(t, 1f));
                    foreach (Vector3 b in bubbles)
                    {
                        float k = (t - b.z) / 0.5f;
                        if (k < 0f || k > 1f) continue;
                        p.strokeColor = WithA(MetalColor(t, 1f), (1f - k) * 0.9f);
                        p.lineWidth = 1.2f;
                        p.BeginPath();
                        // A bubble's x is scaled by rx / 60 so bubbles spread with the
                        // current pool width, and each one grows and fades over 0.5 s.
                        p.Arc(c + new Vector2(b.x * rx / 60f, b.y), 1.5f + 3f * k, 0f, 360f);
                        p.Stroke();
                    }
                    foreach (Vector2 r in ripples)
                    {
                        float k = (t - r.y) / 0.6f;
                        if (k < 0f || k > 1f) continue;
                        // Each ripple starts at r.y and lasts 0.6 s, growing from radius 6 to 42
                        // while its alpha falls from 0.25 to 0.
                        FillPoly(p, ClipConvex(EllipsePts(c + new Vector2(r.x, 0f), 6f + k * 36f, (6f + k * 36f) * 0.24f, -ang, 28), rim), WithA(MetalColor(t, 1f), (1f - k) * 0.25f));
                    }
                }
            }

            internal void DrawMold(Painter2D p, float w, float h)
            {
                if (t >= TBreak() || !built) return;
                // cool blends the sprue from metal colour toward crust over the 0.9 s after
                // TBoom(). A burst uses a darker crust.
                float cool = FK(t, TBoom(), 0.9f);
                Color crust = burst ? (Color)new Color32(29, 20, 17, 255) : (Color)new Color32(58, 63, 70, 255);
                // The sprue shows from just after the pour until 0.5 s after TPourEnd(); it fades to
                // 40% alpha while its colour blends into the crust.
                if (t >= TPour() + 0.1f && t < TPourEnd() + 0.5f)
                {
                    Color sprue = Color.Lerp(MetalColor(t, 0.95f), crust, cool);
                    sprue.a = 1f - FK(t, TPourEnd(), 0.5f) * 0.6f;
                    p.fillColor = sprue;
                    p.BeginPath();
                    p.MoveTo(new Vector2(108f, 30f));
                    p.LineTo(new Vector2(142f, 30f));
                    p.LineTo(new Vector2(129f, 48f));
                    p.LineTo(new Vector2(129f, 56f));
                    p.LineTo(new Vector2(121f, 56f));
                    p.LineTo(new Vector2(121f, 48f));
                    p.ClosePath();
                    p.Fill();
                }
                if (t >= TCoolEnd())
                {
                    float[] pr = Ps(t);
                    float glow = CrackGlow(t);
                    // The four passes go from widest to narrowest, giving a tinted halo, a dark
                    // core, a light edge and a bright centre line. Their brightness follows
                    // CrackGlow.
                    Cracks(6f, WithA(rc, 0.1f * glow));
                    Cracks(3.1f, new Color(0.03f, 0.02f, 0.012f, 0.96f));
                    Cracks(1.4f, WithA(Color.Lerp(rc, Color.white, 0.25f), Mathf.Min(1f, 0.45f * glow)));
                    Cracks(0.55f, WithA(Color.Lerp(rc, Color.white, 0.8f), Mathf.Min(1f, 0.35f + 0.35f * glow)));

                    void Cracks(float wm, Color c)
                    {
                        p.fillColor = c;
                        foreach (FxCrack cr in cracks)
                        {
                            // A crack starts once its stage's progress times 1.35 passes the
                            // crack's own t, and it is full 0.16 later. For example, progress 0.5
                            // and t 0.6 give k ≈ 0.47.
                            float k = Mathf.Clamp01((pr[cr.st] * 1.35f - cr.t) / 0.16f);
                            if (k <= 0f) continue;
                            float x = Mathf.Lerp(cr.x1, cr.x2, k);
                            float y = Mathf.Lerp(cr.y1, cr.y2, k);
                            float dx = cr.x2 - cr.x1;
                            float dy = cr.y2 - cr.y1;
                            // The 0.01 floor keeps a zero-length crack from dividing by zero when
                            // the normal is computed.
                            float len = Mathf.Max(0.01f, Mathf.Sqrt(dx * dx + dy * dy));
                            float nx = -dy / len;
                            float ny = dx / len;
                            float w0 = cr.w1 * wm / 2f;
                            // Each crack is drawn as a quad that tapers from its start width w1 to
                            // the width interpolated at k, with both widths scaled by half of wm
                            // on each side.
                            float w1 = Mathf.Lerp(cr.w1, cr.w2, k) * wm / 2f;
                            p.BeginPath();
                            p.MoveTo(new Vector2(cr.x1 + nx * w0, cr.y1 + ny * w0));
                            p.LineTo(new Vector2(x + nx * w1, y + ny * w1));
                            p.LineTo(new Vector2(x - nx * w1, y - ny * w1));
                            p.LineTo(new Vector2(cr.x1 - nx * w0, cr.y1 - ny * w0));
                            p.ClosePath();
                            p.Fill();
                        }
                    }
                }
            }
        }
    }
}
