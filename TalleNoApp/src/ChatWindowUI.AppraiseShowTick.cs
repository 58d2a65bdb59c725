/*
 * Runs one frame of the animated appraisal overlay. It advances a timeline `t` from clamped real
 * time and waits on the owner's `_apGot`/`_apFail` result flags. Once the result arrives and the
 * reveal time is reached, it calls `Build`. It then restyles every element as a function of `t`:
 * item, question mark, progress bar, magnifier lens, chips, reveal mask, result card rows, verdict
 * and screen shake. The one-shot latches `sent`, `sparked`, `tierFx` and `row.landed` make each
 * callback or burst fire once, and a skip request pre-sets them before jumping `t` forward.
 */
using System;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        private sealed partial class ApShow {
            /// <summary>
            /// Most styles are pure functions of `t`, so moving `t` forward puts them in that
            /// moment's pose in a single frame. Only `send`, bursts, glints and confetti depend on
            /// the latches.
            /// </summary>
            internal void Tick() {
                // Once the overlay is detached from its panel, the show closes before any style is
                // touched.
                if (over.panel == null) {
                    Close();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // `realtimeSinceStartup` ignores `Time.timeScale`, and the 0.05 s cap limits how
                // far one frame can move the timeline after a stall. A 0.3 s hitch therefore
                // advances `t` by only `0.05 * speed`.
                float dt = Mathf.Min(0.05f, now - lastReal);
                lastReal = now;

                // A skip takes effect only after the result has arrived; until then `skipReq`
                // stays set and is retried each frame. Pre-setting the latches suppresses the
                // reveal burst, verdict burst and row bursts. Jumping to `ButtonsAt` never moves
                // `t` backwards.
                if (skipReq && owner._apGot) {
                    skipReq = false;
                    if (!built) {
                        Build();
                    }
                    sparked = true;
                    tierFx = true;
                    foreach (ApRow rw in rows) {
                        rw.landed = true;
                    }
                    glints.Clear();
                    parts.Clear();
                    if (t < ButtonsAt()) {
                        t = ButtonsAt();
                    }
                }

                // The next time is computed first so the wait check can close the show before `t`
                // is committed.
                float next = t + dt * speed;
                // While no result exists and the timeline has reached the reveal point, `wait`
                // holds how far past 2.47 the timeline would be. For example, `next` = 5.0 gives a
                // `wait` of 2.531. A failure flag, or a wait beyond 6, ends the show; otherwise
                // `t` keeps advancing.
                if (!owner._apGot && next >= RevealAt()) {
                    wait = next - 2.47f + 0.001f;
                    if (owner._apFail || wait > 6f) {
                        Close();
                        return;
                    }
                }
                t = next;

                // A zero width means layout has not run yet, so geometry is skipped while the
                // timeline has still advanced.
                Rect box = over.layout;
                if (box.width <= 0f) {
                    return;
                }
                W = box.width;
                H = box.height;
                // The centre is the rounded middle of the width, and 39% of the height but never
                // above 200 px from the top. For example, H = 800 gives CY = 312, while H = 400
                // gives 200. `IX`/`IY` place the 128 px item box 64 px up and left of that centre.
                CX = Mathf.Round(W / 2f);
                CY = Mathf.Round(Mathf.Max(200f, H * 0.39f));
                IX = CX - 64f;
                IY = CY - 64f;

                // `send` is invoked at most once, when the timeline first reaches 1.2 s.
                if (!sent && t >= 1.2f) {
                    sent = true;
                    send?.Invoke();
                }
                // `Build` is deferred until both the result exists and the reveal time has been
                // reached.
                if (owner._apGot && !built && t >= RevealAt()) {
                    Build();
                }
                float reveal = RevealAt();
                over.style.backgroundColor = new Color(0.03f, 0.045f, 0.07f, 0.94f * ApOut(t / 0.22f));

                // 아이템 등장
                float k = ApK(t, 0f, 0.42f);
                // The item enters over 0.42 s in two phases. During the first 70%, it eases down
                // from -40 px to +4 px, scales from 0.6 to 1.06 and fades in. During the remaining
                // 30%, it settles back to 0 px and a scale of 1. At k = 0.7 the values are dy = 4
                // and sc = 1.06.
                float dy, sc, op;
                if (k < 0.7f) {
                    float o = ApOut(k / 0.7f);
                    dy = -40f + 44f * o;
                    sc = 0.6f + 0.46f * o;
                    op = o;
                } else {
                    float p = (k - 0.7f) / 0.3f;
                    dy = 4f - 4f * p;
                    sc = 1.06f - 0.06f * p;
                    op = 1f;
                }
                // For tier 3 and above, the item gives a sine pulse of up to 14% extra scale
                // during the 0.42 s after the verdict lands.
                if (built && tier >= 3) {
                    float r = ApK(t, VerdictAt() + 0.2f, 0.42f);
                    if (r > 0f && r < 1f) {
                        sc *= 1f + 0.14f * Mathf.Sin(r * Mathf.PI);
                    }
                }
                ibox.style.left = IX;
                ibox.style.top = IY;
                ibox.style.translate = new Translate(0f, dy);
                ibox.style.scale = new Scale(new Vector2(sc, sc));
                ibox.style.opacity = op;

                // The question mark floats 58 px above the item and fades in between 0.25 s and
                // 0.55 s. It fades out over 0.15 s at the reveal, and its scale and tilt both
                // wobble at an angular rate of 6 rad/s.
                q.style.top = IY - 58f;
                q.style.opacity = Mathf.Clamp01((t - 0.25f) / 0.3f) * (1f - ApK(t, reveal, 0.15f));
                q.style.scale = new Scale(Vector2.one * (1.07f + 0.08f * Mathf.Sin(t * 6f)));
                q.style.rotate = new Rotate(6f * Mathf.Sin(t * 6f));

                // The sweep spans 0.42 s to 1.92 s. Progress stays at 0 during the first 12% of
                // the sweep and maps the rest onto 0–100%; a sweep of 0.56 gives 0.44 / 0.88 =
                // 50%.
                float sweep = ApK(t, 0.42f, 1.5f);
                float prog = Mathf.Clamp01((sweep - 0.12f) / 0.88f);
                float pa = Mathf.Clamp01((t - 0.2f) / 0.25f) * (1f - ApK(t, reveal, 0.16f));
                progText.style.top = CY + 146f;
                progText.style.opacity = pa;
                progBar.style.top = CY + 171f;
                progBar.style.left = CX - 75f;
                progBar.style.opacity = pa;
                // The text switches at 1.92 s, which is exactly where the sweep (0.42 + 1.5) ends.
                progText.text = t < 1.92f ? "살펴보는 중… " + Mathf.RoundToInt(prog * 100f) + "%" : "…!";
                progFill.style.width = Length.Percent(prog * 100f);

                // 돋보기
                if (t >= 0.42f && t < reveal + 0.26f) {
                    // The lens shows from the start of the sweep until its 0.26 s fade-out after
                    // the reveal has completed.
                    lens.style.display = DisplayStyle.Flex;
                    float zoom = 1.45f;
                    float ls = 1f;
                    float tilt = 0f;
                    Vector2 lp;
                    // During the sweep, the lens rides the Catmull path at the eased sweep
                    // fraction. Its tilt follows the horizontal change to a point slightly ahead
                    // on the path, clamped to ±14 degrees.
                    if (t < 1.92f) {
                        Vector2 p0 = ApCatmull(ApIO(sweep));
                        Vector2 p1 = ApCatmull(ApIO(sweep + 0.012f));
                        lp = new Vector2(CX, CY) + p0;
                        tilt = Mathf.Clamp((p1.x - p0.x) * 0.9f, -14f, 14f);
                        // A glint is added at most every 0.11 s, and only while the lens is within
                        // 80 px of the centre. Each glint is jittered by up to ±44 px, and its z
                        // stores the spawn time.
                        if (t - glT > 0.11f) {
                            if ((lp - new Vector2(CX, CY)).magnitude < 80f) {
                                glT = t;
                                glints.Add(new Vector3(lp.x + RandSigned() * 44f, lp.y + RandSigned() * 44f, t));
                            }
                        }
                    } else {
                        // After the sweep, the lens centres itself. Over 0.22 s its zoom rises
                        // from 1.45 to 1.9 and its size grows by 12%, and then it shakes for 0.24
                        // s with an offset decaying from 5 px.
                        lp = new Vector2(CX, CY);
                        float zk = ApOut(ApK(t, 1.92f, 0.22f));
                        zoom = 1.45f + 0.45f * zk;
                        ls = 1f + 0.12f * zk;
                        float shake = ApK(t, 1.92f + 0.22f, 0.24f);
                        if (shake > 0f && shake < 1f) {
                            float amp = (1f - shake) * 2.5f;
                            lp += new Vector2(RandSigned() * amp * 2f, RandSigned() * amp * 2f);
                        }
                        // While a late result is awaited, the lens keeps breathing so the screen
                        // does not look frozen.
                        if (wait > 0f && t < reveal) {
                            ls += 0.03f * Mathf.Sin(t * 8f);
                        }
                        // From the reveal onward, the lens grows to 1.7 and fades over 0.26 s,
                        // which matches the display cutoff at `reveal + 0.26`.
                        if (t >= reveal) {
                            float fo = ApK(t, reveal, 0.26f);
                            ls = 1.12f + 0.58f * fo;
                            lens.style.opacity = 1f - fo;
                        } else {
                            lens.style.opacity = 1f;
                        }
                    }
                    // The lens is a 100 px box centred on `lp`. The inner image is scaled by
                    // `zoom` and offset by `50 + zoom * (IX - lp.x)`, so the item pixel under the
                    // lens centre stays at the centre. With `lp.x = IX + 64`, `left = 50 - 64 *
                    // zoom`.
                    lens.style.left = lp.x - 50f;
                    lens.style.top = lp.y - 50f;
                    lens.style.scale = new Scale(Vector2.one * ls);
                    limg.style.width = 128f * zoom;
                    limg.style.height = 128f * zoom;
                    limg.style.left = 50f + zoom * (IX - lp.x);
                    limg.style.top = 50f + zoom * (IY - lp.y);
                    handle.style.rotate = new Rotate(-45f + tilt);
                } else {
                    lens.style.display = DisplayStyle.None;
                }

                // 칩
                for (int ci = 0; ci < NC; ci++) {
                    // A chip spawns when the sweep passes its `ApChipK` fraction. A null
                    // `userData` means the chip has not spawned yet; afterwards it holds the lens
                    // position at that fraction together with the birth time as a `Vector3`.
                    Label chip = chips[ci];
                    if (chip.userData == null) {
                        float born = 0.42f + 1.5f * ApChipK[ci];
                        if (t < born) {
                            continue;
                        }
                        Vector2 from = new Vector2(CX, CY) + ApCatmull(ApIO(ApChipK[ci]));
                        chip.userData = new Vector3(from.x, from.y, born);
                    }
                    Vector3 start = (Vector3)chip.userData;
                    float cw = chip.layout.width;
                    float ch = chip.layout.height;
                    Vector2 home = new Vector2(CX, CY) + ApChipAt[ci];
                    // The flight home lasts 0.38 s. `LerpUnclamped` lets any `ApBack` value
                    // outside 0..1 carry the position and scale past their targets instead of
                    // clipping them.
                    float fly = ApK(t, start.z, 0.38f);
                    float cb = ApBack(fly);
                    Vector2 pos = Vector2.LerpUnclamped(new Vector2(start.x, start.y), home, cb);
                    float cs = Mathf.LerpUnclamped(0.2f, 1f, cb);
                    // Chip alpha is full at 40% of the flight and capped at 0.85 once the name
                    // time has passed.
                    float ca = Mathf.Clamp01(fly * 2.5f);
                    if (t >= NameAt()) {
                        ca = Mathf.Min(ca, 0.85f);
                    }
                    // Once the result is built, each chip with a matching row flies into that
                    // row's label over 0.3 s from the row's start, shrinking to 80% and fading
                    // out. Chips without a row simply fade when the first row starts.
                    if (built && ci < rows.Count) {
                        float go = ApK(t, RowStart(ci), 0.3f);
                        if (go > 0f) {
                            Vector2 dst = CenterOf(rows[ci].k);
                            float ge = ApIO(go);
                            pos = Vector2.Lerp(home, dst, ge);
                            cs = 1f - 0.2f * ge;
                            ca = 0.85f * (1f - go);
                        }
                    } else if (built && t >= RowStart(0)) {
                        ca *= 1f - ApK(t, RowStart(0), 0.3f);
                    } else if (!built && t >= reveal) {
                        ca = Mathf.Min(ca, 1f);
                    }
                    chip.style.left = pos.x - cw / 2f;
                    chip.style.top = pos.y - ch / 2f;
                    chip.style.scale = new Scale(Vector2.one * cs);
                    chip.style.opacity = ca;
                }

                // 공개
                if (t >= reveal) {
                    // The reveal burst fires once unless a skip has already set `sparked`.
                    if (!sparked) {
                        sparked = true;
                        Burst(CX, CY, 18, new Color(1f, 0.91f, 0.66f), Color.white, 60f, 130f);
                    }
                    float fk = ApK(t, reveal, 0.38f);
                    flash.style.backgroundColor = Color.white;
                    // The white flash rises to 0.55 during the first 15% of its 0.38 s window and
                    // then falls linearly. At fk = 0.5 its opacity is 0.55 × (1 − 0.35 / 0.85),
                    // about 0.32.
                    flash.style.opacity = 0.55f * (fk < 0.15f ? fk / 0.15f : 1f - (fk - 0.15f) / 0.85f);
                    float open = ApK(t, reveal, 0.3f);
                    // A circular mask opens from a radius of 56 to 122 px over 0.3 s. Offsetting
                    // `rimg` by the mask's own position keeps the image aligned with the item box
                    // while the mask grows.
                    if (open < 1f) {
                        float rad = 56f + 66f * ApOut(open);
                        rmask.style.display = DisplayStyle.Flex;
                        rmask.style.left = CX - rad;
                        rmask.style.top = CY - rad;
                        rmask.style.width = 2f * rad;
                        rmask.style.height = 2f * rad;
                        ApRadius(rmask, rad);
                        rimg.style.left = IX - (CX - rad);
                        rimg.style.top = IY - (CY - rad);
                    } else {
                        // After the mask finishes, full colour replaces the silhouette and
                        // outlines. A three-part squash follows over 0.42 s: it widens to 1.2 ×
                        // 0.86, rebounds to 0.92 × 1.1 and settles at 1 × 1.
                        rmask.style.display = DisplayStyle.None;
                        col.style.opacity = 1f;
                        sil.style.display = DisplayStyle.None;
                        foreach (VisualElement ol in outl) {
                            ol.style.display = DisplayStyle.None;
                        }
                        float sq = ApK(t, reveal + 0.3f, 0.42f);
                        float sx, sy;
                        if (sq < 1f / 3f) {
                            float u = sq * 3f;
                            sx = 1f + 0.2f * u;
                            sy = 1f - 0.14f * u;
                        } else if (sq < 2f / 3f) {
                            float u = sq * 3f - 1f;
                            sx = 1.2f - 0.28f * u;
                            sy = 0.86f + 0.24f * u;
                        } else {
                            float u = sq * 3f - 2f;
                            sx = 0.92f + 0.08f * u;
                            sy = 1.1f - 0.1f * u;
                        }
                        col.style.scale = new Scale(new Vector2(sx, sy));
                    }
                    // From the name time, the hero lifts 88 px and shrinks to 72% around the
                    // screen centre over 0.44 s.
                    float lift = ApIO(ApK(t, NameAt(), 0.44f));
                    hero.style.transformOrigin = new TransformOrigin(CX, CY);
                    hero.style.translate = new Translate(0f, -88f * lift);
                    hero.style.scale = new Scale(Vector2.one * (1f - 0.28f * lift));
                } else {
                    // Before the reveal, the flash is held invisible.
                    flash.style.opacity = 0f;
                }

                // 결과 카드
                if (built) {
                    // The name labels and card pop in from `CardAt`, becoming fully opaque halfway
                    // through their ease. Only `n1` gets the scale pop.
                    float nk = ApK(t, CardAt(), 0.32f);
                    float nb = ApBack(nk);
                    n1.style.top = CY - 38f;
                    n2.style.top = CY - 13f;
                    n1.style.opacity = n2.style.opacity = Mathf.Clamp01(nk * 2f);
                    n1.style.translate = n2.style.translate = new Translate(0f, 8f * (1f - nb));
                    n1.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(0.9f, 1f, nb));
                    float ck = ApK(t, CardAt(), 0.34f);
                    float cbk = ApBack(ck);
                    card.style.top = CY + 12f;
                    card.style.opacity = Mathf.Clamp01(ck * 2f);
                    card.style.translate = new Translate(0f, 30f * (1f - cbk));

                    // Rows play in order from their own `RowStart`. Each row fades and slides in
                    // first, then its label appears, then its value counts up.
                    for (int ri = 0; ri < rows.Count; ri++) {
                        ApRow row = rows[ri];
                        float rAt = RowStart(ri);
                        float landAt = RowEnd(ri);
                        bool last = ri == rows.Count - 1;
                        float rk = ApK(t, rAt, 0.2f);
                        row.row.style.opacity = rk;
                        row.row.style.translate = new Translate(0f, 6f * (1f - rk));
                        row.k.style.opacity = ApK(t, rAt + 0.22f, 0.16f);
                        // The counter runs from `row.from` to `row.v`. For tier 2 and above, the
                        // last row uses the slower-settling `ApOut4` ease.
                        float cnt = ApK(t, rAt + 0.18f, RowDur(ri));
                        float ce = last && tier >= 2 ? ApOut4(cnt) : ApOut(cnt);
                        // The displayed value snaps to a step of 1 for Power, 0.1 for Crit and
                        // 0.01 otherwise. Counting from 10 to 20 at an ease of 0.54 gives 15.4,
                        // which is shown as 15.
                        float step = row.o == PickOption.Power ? 1f : row.o == PickOption.Crit ? 0.1f : 0.01f;
                        float shown = Mathf.Round((row.from + (row.v - row.from) * ce) / step) * step;
                        float pct = Mathf.Lerp(row.fromT, row.t, ce) * 100f;
                        string delta = "";
                        // The delta appears only when an earlier appraisal exists and the row has
                        // landed. A change smaller than half a step shows "=", and any other
                        // change shows a green up arrow or a red down arrow with the magnitude.
                        if (owner._apBefore != null && t >= landAt) {
                            float diff = row.v - row.from;
                            delta = Mathf.Abs(diff) < step * 0.5f
                                ? " <size=10><color=#8A99A6>=</color></size>"
                                : " <size=10><color=" + (diff > 0f ? "#2FA84F>▲" : "#E03939>▼") + PickOptions.Text(row.o, Mathf.Abs(diff), "") + "</color></size>";
                        }
                        // After landing, the exact value replaces the rounded counter.
                        row.val.text = "+" + PickOptions.Text(row.o, t >= landAt ? row.v : shown, row.unit) + delta;
                        row.mk.style.left = Length.Percent(pct);
                        // Each of the five segments covers 20%. A segment lights once counting has
                        // begun and the marker reaches its threshold, with a 0.01 tolerance.
                        for (int sg = 0; sg < 5; sg++) {
                            row.segs[sg].style.opacity = cnt > 0f && pct >= sg * 20f - 0.01f ? 1f : 0.22f;
                        }
                        Color gc = GradeColors[row.g];
                        // On landing, the row changes in three ways. The badge stamps from 2.2× at
                        // -16° to 0.9× during the first 65% of 0.28 s, then settles. The marker
                        // pops from 1.8× back to 1×. The row tint fades from 0.34 alpha (grade 3
                        // and above) or 0.18 down to 0.07 over 0.6 s.
                        if (t >= landAt) {
                            row.val.style.color = gc;
                            float bk = ApK(t, landAt, 0.28f);
                            float bs, br, ba;
                            if (bk < 0.65f) {
                                float u = bk / 0.65f;
                                bs = Mathf.Lerp(2.2f, 0.9f, u);
                                br = Mathf.Lerp(-16f, 2f, u);
                                ba = u;
                            } else {
                                float u = (bk - 0.65f) / 0.35f;
                                bs = Mathf.Lerp(0.9f, 1f, u);
                                br = Mathf.Lerp(2f, 0f, u);
                                ba = 1f;
                            }
                            row.badge.style.opacity = ba;
                            row.badge.style.scale = new Scale(Vector2.one * bs);
                            row.badge.style.rotate = new Rotate(br);
                            float mkk = ApK(t, landAt, 0.26f);
                            row.mk.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(1.8f, 1f, ApBack(mkk)));
                            float fade = ApK(t, landAt, 0.6f);
                            Color bg = gc;
                            bg.a = Mathf.Lerp(row.g >= 3 ? 0.34f : 0.18f, 0.07f, fade);
                            row.row.style.backgroundColor = bg;
                            if (row.g == 4) {
                                float sh = ApK(t, landAt + 0.2f, 0.45f);
                                row.shine.style.left = Mathf.Lerp(-14f, 40f, sh);
                                row.shine.style.display = sh > 0f && sh < 1f ? DisplayStyle.Flex : DisplayStyle.None;
                            }
                            // The `landed` latch makes the grade 3 or grade 4 burst fire once per
                            // row; a skip pre-sets this latch.
                            if (!row.landed) {
                                row.landed = true;
                                Vector2 bp = CenterOf(row.badge);
                                if (row.g == 4) {
                                    Burst(bp.x, bp.y, 8, gc, new Color(1f, 0.91f, 0.66f), 20f, 50f);
                                } else if (row.g == 3) {
                                    Burst(bp.x, bp.y, 4, gc, new Color(1f, 0.91f, 0.66f), 16f, 36f);
                                }
                            }
                        } else {
                            row.badge.style.opacity = 0f;
                            row.shine.style.display = DisplayStyle.None;
                        }
                    }

                    // The verdict word stamps down from 2× to 0.95× during 70% of its 0.32 s ease
                    // and then settles, while the percentage slides in 0.22 s later.
                    float vAt = VerdictAt();
                    vrow.style.opacity = ApK(t, vAt, 0.2f);
                    float vk = ApK(t, vAt, 0.32f);
                    float vs = vk < 0.7f ? Mathf.Lerp(2f, 0.95f, vk / 0.7f) : Mathf.Lerp(0.95f, 1f, (vk - 0.7f) / 0.3f);
                    verdictWord.style.scale = new Scale(Vector2.one * vs);
                    verdictWord.style.opacity = Mathf.Clamp01(vk / 0.7f);
                    float pk = ApK(t, vAt + 0.22f, 0.25f);
                    verdictPct.style.opacity = pk;
                    verdictPct.style.translate = new Translate(-6f * (1f - pk), 0f);
                    if (hint != null) {
                        hint.style.opacity = ApK(t, vAt + 0.35f, 0.3f);
                    }
                    // Tier effects fire once, 0.2 s after the verdict. Tier 3 adds 60 confetti
                    // pieces that drop from above the screen, staggered by up to 0.35 s and
                    // cycling through five colours by `n % 5`.
                    if (t >= vAt + 0.2f && !tierFx) {
                        tierFx = true;
                        Vector2 vc = CenterOf(verdictWord);
                        if (tier == 3) {
                            Burst(vc.x, vc.y, 14, new Color(1f, 0.79f, 0.24f), new Color(0.88f, 0.22f, 0.22f), 30f, 90f);
                            for (int n = 0; n < 60; n++) {
                                confs.Add(new ApConf {
                                    x = Rand01() * W,
                                    y = -20f,
                                    vx = RandSigned() * 40f,
                                    rot = Rand01() * 6f,
                                    vr = (Rand01() < 0.5f ? -1f : 1f) * (4f + Rand01() * 8f),
                                    at = t + Rand01() * 0.35f,
                                    life = 1.6f + Rand01() * 1.2f,
                                    c = new[] {
                                        new Color(1f, 0.79f, 0.24f),
                                        new Color(0.88f, 0.22f, 0.22f),
                                        new Color(0.31f, 0.7f, 0.91f),
                                        new Color(0.18f, 0.66f, 0.31f),
                                        new Color(0.61f, 0.42f, 0.88f)
                                    }[n % 5]
                                });
                            }
                        } else if (tier == 2) {
                            Burst(vc.x, vc.y, 10, new Color(0.94f, 0.55f, 0f), new Color(1f, 0.91f, 0.66f), 24f, 70f);
                        } else if (tier == 1) {
                            Burst(vc.x, vc.y, 5, new Color(0.18f, 0.66f, 0.31f), Color.white, 16f, 40f);
                        }
                    }
                    // For tier 2 and above, a shimmer crosses the whole width over 0.8 s. The tier
                    // 3 border pulses gold between 0.45 and 0.95 alpha, while the tier 2 orange
                    // border fades from 0.9 alpha over 0.9 s. Both stay transparent until `vAt +
                    // 0.2`.
                    if (tier >= 2) {
                        float sk = ApK(t, vAt + 0.2f, 0.8f);
                        shim.style.left = Mathf.Lerp(-80f, W, ApIO(sk));
                        shim.style.display = sk > 0f && sk < 1f ? DisplayStyle.Flex : DisplayStyle.None;
                        Color border = tier == 3
                            ? new Color(1f, 0.79f, 0.24f, t >= vAt + 0.2f ? 0.45f + 0.5f * Mathf.Abs(Mathf.Sin((t - vAt) * 3.9f)) : 0f)
                            : new Color(0.94f, 0.55f, 0f, 0.9f * (1f - ApK(t, vAt + 0.2f, 0.9f)) * (t >= vAt + 0.2f ? 1f : 0f));
                        ApBorderCol(card, border);
                    } else {
                        shim.style.display = DisplayStyle.None;
                    }
                    // During its 0.42 s window, the gold tier 3 flash overrides the colour and
                    // opacity of the white reveal flash.
                    if (tier == 3) {
                        float gk = ApK(t, vAt + 0.2f, 0.42f);
                        if (gk > 0f && gk < 1f) {
                            flash.style.backgroundColor = new Color(1f, 0.84f, 0.42f);
                            flash.style.opacity = 0.3f * (gk < 0.2f ? gk / 0.2f : 1f - (gk - 0.2f) / 0.8f);
                        }
                    }
                    // The buttons accept clicks only once they have fully faded in, and the skip
                    // tip fades out as they appear.
                    float btnK = ApK(t, ButtonsAt(), 0.26f);
                    btns.style.display = btnK > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                    btns.style.opacity = btnK;
                    btns.style.translate = new Translate(0f, 10f * (1f - btnK));
                    btns.pickingMode = btnK >= 1f ? PickingMode.Position : PickingMode.Ignore;
                    skipTip.style.opacity = 1f - ApK(t, ButtonsAt(), 0.15f);
                }

                // 화면 흔들림
                float quake = 0f;
                // The shake amplitude decays from 3 over 0.22 s after the reveal, and a tier 3
                // verdict gives 4 decaying over 0.3 s. The larger of the two drives a jitter of up
                // to 2 × quake horizontally and 1.2 × quake vertically.
                float qk = ApK(t, reveal, 0.22f);
                if (t >= reveal && qk < 1f) {
                    quake = 3f * (1f - qk);
                }
                if (built && tier == 3) {
                    float tq = ApK(t, VerdictAt() + 0.2f, 0.3f);
                    if (t >= VerdictAt() + 0.2f && tq < 1f) {
                        quake = Mathf.Max(quake, 4f * (1f - tq));
                    }
                }
                over.style.translate = new Translate(RandSigned() * 2f * quake, RandSigned() * 1.2f * quake);
                // Each grade 4 row landing jolts the card around its base left of 22 px for 0.16
                // s. When several such rows are active, the last one in row order sets the
                // strength.
                if (built) {
                    float cardQuake = 0f;
                    for (int j = 0; j < rows.Count; j++) {
                        if (rows[j].g == 4) {
                            float lk = ApK(t, RowEnd(j), 0.16f);
                            if (t >= RowEnd(j) && lk < 1f) {
                                cardQuake = 2f * (1f - lk);
                            }
                        }
                    }
                    card.style.left = 22f + RandSigned() * 2f * cardQuake;
                }
                // The three canvases are marked for repaint every frame, since their content
                // changes with `t`.
                backCv.MarkDirtyRepaint();
                heroCv.MarkDirtyRepaint();
                topCv.MarkDirtyRepaint();
            }
        }
    }
}
