/*
 * Drives the pointer and wheel input of a sideways-scrolling tile reel and three per-frame effects
 * of the enhancement sequence: a dim overlay that leaves the hero card uncovered, a hammer-strike
 * animation with sparks, and a result burst with flash, ring, rays, particles and a stamp. Each
 * effect keeps its timing as seconds of Time.realtimeSinceStartup since its own start time and is
 * advanced by a scheduled Tick, with painting done in separate Paint callbacks. The helpers share
 * state held on ChatWindowUI, such as _root, _enhCharging, _enhDimUntil, _enhHeroRef and _enhDimA.
 * HammerStrike.Finish clears _enhCharging, which lets the dim overlay fade out, and invokes send.
 * EnhBurst ends by calling FireBonus.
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
        // ===== 타일 릴: 끌기·휠·관성 =====
        private sealed partial class ReelScroller
        {
            /// <summary>
            /// Ends a press on the reel: a release without drag acts as a tap on the tile under the
            /// pointer, and a drag released fast enough starts an inertial glide.
            /// </summary>
            internal void EndDrag(IPointerEvent pe, EventBase eb, bool cancel)
            {
                // downX below zero means no press is active; events from a pointer other than the
                // one that pressed are ignored too.
                if (downX < 0f || pe.pointerId != pid)
                {
                    return;
                }
                // Clearing downX first marks the press as over, so a later capture-out or release
                // of the same press does nothing more.
                downX = -1f;
                if (view.HasPointerCapture(pe.pointerId))
                {
                    view.ReleasePointer(pe.pointerId);
                }
                // Stopping propagation keeps the release from reaching handlers above the reel.
                eb.StopPropagation();
                if (!dragging)
                {
                    // A cancelled press that never dragged is dropped and never counts as a tap.
                    if (cancel)
                    {
                        return;
                    }
                    // 끌지 않고 뗐다면 그 자리의 타일을 누른 것으로 본다.
                    foreach (Button c in tiles)
                    {
                        // Tiles are hit-tested in world coordinates against the pointer position;
                        // only the first tile that contains it gets the submit event.
                        if (c.worldBound.Contains(pe.position))
                        {
                            // The pooled event is disposed by the using block, returning it to the
                            // pool after SendEvent.
                            using (NavigationSubmitEvent e = NavigationSubmitEvent.GetPooled(EventModifiers.None))
                            {
                                e.target = c;
                                c.SendEvent(e);
                                break;
                            }
                        }
                    }
                    return;
                }
                dragging = false;
                // A fling starts only if the last move came within 0.08 s of the release and the
                // speed is at least 60 per second. A slow drag, or one that paused before
                // release, just stops where it is.
                if (Time.realtimeSinceStartup - lastT > 0.08f || Mathf.Abs(vel) < 60f)
                {
                    return;
                }
                // t0 is captured by the closure and advanced each tick, so dt is the real time
                // since the previous tick rather than since release.
                float t0 = Time.realtimeSinceStartup;
                glide = view.schedule.Execute(() =>
                {
                    float now = Time.realtimeSinceStartup;
                    // dt is capped at 0.05 s so a stalled frame cannot jump the reel far in one
                    // step.
                    float dt = Mathf.Min(0.05f, now - t0);
                    t0 = now;
                    // Velocity decays to 3% per second of elapsed time; one 16 ms tick multiplies
                    // it by about 0.945, so 1000 becomes about 945.
                    vel = vel * Mathf.Pow(0.03f, dt);
                    // The offset moves by minus vel times dt, so a positive vel lowers the offset.
                    ScrollTo(off - vel * dt);
                    // The glide pauses once speed drops under 20 or the offset reaches either end.
                    if (Mathf.Abs(vel) < 20f || off <= 0f || off >= MaxOffset())
                    {
                        glide.Pause();
                    }
                }).Every(16L);
            }

            /// <summary>
            /// A normal release may count as a tap on a tile.
            /// </summary>
            internal void OnPointerUp(PointerUpEvent e)
            {
                EndDrag(e, e, false);
            }

            /// <summary>
            /// A cancel passes true, so it can end a drag but never presses a tile.
            /// </summary>
            internal void OnPointerCancel(PointerCancelEvent e)
            {
                EndDrag(e, e, true);
            }

            /// <summary>
            /// Losing capture only resets the press state, with no tap and no glide.
            /// </summary>
            internal void OnCaptureOut(PointerCaptureOutEvent e)
            {
                dragging = false;
                downX = -1f;
            }

            /// <summary>
            /// Wheel scrolling uses whichever axis has the larger delta, at 40 offset units per
            /// delta unit.
            /// </summary>
            internal void OnWheel(WheelEvent e)
            {
                // Content that fits has nothing to scroll, so the event is left alone.
                if (MaxOffset() <= 0f)
                {
                    return;
                }
                float d = Mathf.Abs(e.delta.x) > Mathf.Abs(e.delta.y) ? e.delta.x : e.delta.y;
                float before = off;
                ScrollTo(off + d * 40f);
                // Propagation stops only when the offset really moved, so at an end the wheel
                // event keeps going to ancestors.
                if (!Mathf.Approximately(before, off))
                {
                    e.StopPropagation();
                }
            }
        }

        // ===== 강화 중 영웅 카드 주변을 어둡게 =====
        private sealed class EnhDimOverlay
        {
            public ChatWindowUI ui;
            /// <summary>
            /// Expected to hold four child panes, used by Place as top, bottom, left and right
            /// around the hero card.
            /// </summary>
            public VisualElement dim;

            internal void Tick()
            {
                // The dim is wanted while charging or until _enhDimUntil passes, and never when
                // the hero card is missing or detached.
                bool on = ui._enhCharging || Time.realtimeSinceStartup < ui._enhDimUntil;
                VisualElement hero = ui._enhHeroRef;
                if (hero == null || hero.panel == null)
                {
                    on = false;
                }
                // Opacity steps 0.08 toward its target each tick, so a full fade in or out takes
                // 13 ticks.
                ui._enhDimA = Mathf.MoveTowards(ui._enhDimA, on ? 1f : 0f, 0.080000006f);
                dim.style.opacity = ui._enhDimA;
                // Hidden only once fully faded and no longer wanted, so the fade-out is visible.
                if (ui._enhDimA <= 0f && !on)
                {
                    dim.style.display = DisplayStyle.None;
                    return;
                }
                dim.style.display = DisplayStyle.Flex;
                // BringToFront keeps the dim above elements added to the same parent later.
                dim.BringToFront();
                // Without a hero the panes keep their last positions while fading.
                if (hero == null || hero.panel == null)
                {
                    return;
                }
                // Bounds are converted to _root-relative coordinates by subtracting the root
                // origin.
                Rect root = ui._root.worldBound;
                Rect hb = hero.worldBound;
                float left = hb.xMin - root.x;
                float top = hb.yMin - root.y;
                float right = hb.xMax - root.x;
                float bottom = hb.yMax - root.y;
                float w = root.width;
                float h = root.height;
                // For a 400x800 root and a hero spanning x 100–300 and y 200–500, the panes are
                // top (0,0,400,200), bottom (0,500,400,300), left (0,200,100,300) and right
                // (300,200,100,300), leaving the card uncovered.
                Place(0, 0f, 0f, w, top);
                Place(1, 0f, bottom, w, h - bottom);
                Place(2, 0f, top, left, bottom - top);
                Place(3, right, top, w - right, bottom - top);
            }

            /// <summary>
            /// Width and height are clamped at zero so a hero partly outside the root cannot give a
            /// negative pane size.
            /// </summary>
            internal void Place(int i, float x, float y, float w, float hh)
            {
                VisualElement pane = dim[i];
                pane.style.left = x;
                pane.style.top = y;
                pane.style.width = Mathf.Max(0f, w);
                pane.style.height = Mathf.Max(0f, hh);
            }
        }

        // ===== 망치질 연출(들어올림 → 내려침 → 불꽃) =====
        private sealed class HammerStrike
        {
            /// <summary>
            /// Start time; upAt, swAt and hitAt hold each stroke's rise, swing and impact times in
            /// seconds after it.
            /// </summary>
            public float t0;
            public List<(float x, float y, float vx, float vy, float born, float life, Color color)> sparks;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public VisualElement flash;
            public VisualElement big;
            public VisualElement hero;
            public ChatWindowUI ui;
            public Action send;
            public int n;
            public float[] upAt;
            public float[] swAt;
            /// <summary>
            /// Length of the last stroke's hold before its swing.
            /// </summary>
            public float Hold;
            public bool risky;
            public float[] hitAt;
            /// <summary>
            /// Count of strokes whose impact has been processed; it also guards spark spawning.
            /// </summary>
            public int hits;
            public System.Random rnd;
            public VisualElement ham;
            public FxCanvas cv;
            public float total;

            /// <summary>
            /// Sparks fly on a straight path plus a downward 300·age² term and fade from full alpha
            /// to zero over their life; one born at 1.0 s with life 0.5 is half transparent at 1.25
            /// s.
            /// </summary>
            internal void Paint(Painter2D p, float w, float h)
            {
                float t = Time.realtimeSinceStartup - t0;
                foreach (var s in sparks)
                {
                    float k = (t - s.born) / s.life;
                    if (k < 0f || k >= 1f)
                    {
                        continue;
                    }
                    float age = t - s.born;
                    float x = s.x + s.vx * age;
                    float y = s.y + s.vy * age + 300f * age * age;
                    Color c = s.color;
                    c.a = 1f - k;
                    p.fillColor = c;
                    FxRect(p, x - 1.5f, y - 1.5f, 3f, 3f);
                }
            }

            /// <summary>
            /// The done flag makes Finish run once, even though Tick can call it on both detachment
            /// and timeout.
            /// </summary>
            internal void Finish()
            {
                if (done)
                {
                    return;
                }
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                flash.RemoveFromHierarchy();
                big.style.scale = new Scale(Vector2.one);
                big.style.translate = new Translate(0f, 0f);
                hero.style.translate = new Translate(0f, 0f);
                hero.style.scale = new Scale(Vector2.one);
                // Clearing _enhCharging lets EnhDimOverlay start fading out; send is invoked only
                // after every transform is reset.
                ui._enhCharging = false;
                ui._enhSkip = null;
                send?.Invoke();
            }

            internal void Tick()
            {
                // If the big card left the panel, the strike ends at once.
                if (big.panel == null)
                {
                    Finish();
                    return;
                }
                float t = Time.realtimeSinceStartup - t0;
                Rect root = ui._root.worldBound;
                Rect bb = big.worldBound;
                // Impact point: the centre of the big card in _root-relative coordinates.
                float cx = bb.center.x - root.x;
                float cy = bb.center.y - root.y;
                float angle = 20f;
                float shake = 0f;
                float warn = 0f;
                // Each stroke moves through phases: rise (ease-out cubic), a hold (last stroke
                // only), a 0.07 s swing down to -40°, then a return to 0 over 0.12 (ease-out
                // quad). The first stroke rises from 20°, the others from 0°.
                for (int m = 0; m < n; m++)
                {
                    bool last = m == n - 1;
                    float up = last ? 60f : 42f;
                    // Before the first stroke, and after the last stroke's return, angle keeps its
                    // default of 20.
                    float rest = m == 0 ? 20f : 0f;
                    float upDur = last ? 0.42f : 0.2f;
                    if (t >= upAt[m] && t < upAt[m] + upDur)
                    {
                        float r = (t - upAt[m]) / upDur;
                        angle = Mathf.Lerp(rest, up, 1f - (1f - r) * (1f - r) * (1f - r));
                    }
                    else if (last && t >= upAt[m] + 0.42f && t < swAt[m])
                    {
                        float s = (t - upAt[m] - 0.42f) / Hold;
                        angle = up + Mathf.Sin(t * 60f) * 2f;
                        shake = 1.5f * s;
                        if (risky)
                        {
                            warn = s;
                        }
                    }
                    else if (t >= swAt[m] && t < hitAt[m])
                    {
                        // Mathf.Lerp clamps its factor, so a gap longer than 0.07 s between swAt
                        // and hitAt holds the hammer at -40 until impact.
                        angle = Mathf.Lerp(up, -40f, (t - swAt[m]) / 0.07f);
                    }
                    else if (t >= hitAt[m] && t < hitAt[m] + 0.12f)
                    {
                        float r = (t - hitAt[m]) / 0.12f;
                        angle = Mathf.Lerp(-40f, 0f, 1f - (1f - r) * (1f - r));
                    }
                    else if (t >= hitAt[m] + 0.12f && m < n - 1 && t < upAt[m + 1])
                    {
                        angle = 0f;
                    }

                    // Comparing hits with m makes each stroke spawn sparks exactly once and in
                    // order, even if one tick passes several impact times.
                    if (t >= hitAt[m] && hits == m)
                    {
                        hits++;
                        Color c1 = risky ? new Color(1f, 0.7f, 0.35f) : new Color(1f, 0.91f, 0.66f);
                        Color c2 = risky ? new Color(1f, 0.42f, 0.23f) : new Color(1f, 0.79f, 0.24f);
                        int count = last ? 16 : 9;
                        for (int y = 0; y < count; y++)
                        {
                            // Each spark gets a random direction over a full circle and an extra
                            // upward bias of 60. Every third spark is white, and the rest
                            // alternate between the two tints.
                            float dir = (float)rnd.NextDouble() * 6.283f;
                            // Speeds range over 60–240 on the final stroke and 60–180 otherwise;
                            // lifetimes range over 0.35–0.65 s.
                            float spd = 60f + (float)rnd.NextDouble() * (last ? 180f : 120f);
                            sparks.Add((
                                cx,
                                cy - 6f,
                                Mathf.Cos(dir) * spd,
                                Mathf.Sin(dir) * spd - 60f,
                                t,
                                0.35f + (float)rnd.NextDouble() * 0.3f,
                                y % 3 == 0 ? Color.white : y % 2 == 0 ? c1 : c2
                            ));
                        }
                    }
                }
                // The hammer element is placed at a fixed offset from the impact point and rotated
                // by the phase angle.
                ham.style.left = cx + 7.5f;
                ham.style.top = cy - 48f;
                ham.style.rotate = new Rotate(angle);
                // The hammer fades over 0.1 s starting 0.05 s after the final impact.
                ham.style.opacity = t > hitAt[n - 1] + 0.05f
                    ? Mathf.Clamp01(1f - (t - hitAt[n - 1] - 0.05f) / 0.1f)
                    : 1f;
                float sx = 1f;
                float sy = 1f;
                float kick = 0f;
                float flashA = 0f;
                // Each landed hit drives a 0.22 s squash, a 0.18 s decaying sideways kick of the
                // hero (4 for the final hit, 2 otherwise) and a 0.26 s flash; a later hit
                // overwrites the squash and kick, while the flash keeps the brightest value.
                for (int i = 0; i < hits; i++)
                {
                    float q = (t - hitAt[i]) / 0.22f;
                    bool fin = i == n - 1;
                    if (q >= 0f && q < 1f)
                    {
                        // The squash starts wide and flat at 1.05x0.94, flips to 0.98x1.02 by 40%
                        // of its time, then settles to 1x1.
                        if (q < 0.4f)
                        {
                            float u = q / 0.4f;
                            sx = Mathf.Lerp(1.05f, 0.98f, u);
                            sy = Mathf.Lerp(0.94f, 1.02f, u);
                        }
                        else
                        {
                            float u = (q - 0.4f) / 0.6f;
                            sx = Mathf.Lerp(0.98f, 1f, u);
                            sy = Mathf.Lerp(1.02f, 1f, u);
                        }
                    }
                    float sh = (t - hitAt[i]) / 0.18f;
                    if (sh >= 0f && sh < 1f)
                    {
                        kick = Mathf.Sin(sh * 40f) * (fin ? 4f : 2f) * (1f - sh);
                    }
                    float fl = (t - hitAt[i]) / 0.26f;
                    if (fl >= 0f && fl < 1f)
                    {
                        flashA = Mathf.Max(flashA, (fin ? 0.7f : 0.35f) * (1f - fl));
                    }
                }
                big.style.scale = new Scale(new Vector2(sx, sy));
                // The card jitters sideways only while the hold sets shake; otherwise shake is
                // zero.
                big.style.translate = new Translate(Mathf.Sin(t * 90f) * shake, 0f);
                hero.style.translate = new Translate(kick, 0f);
                // The red tint shows only for the risky warning with no hit flash active; hit
                // flashes are white.
                flash.style.backgroundColor = warn > 0f && flashA <= 0f
                    ? new Color(0.88f, 0.22f, 0.22f, 1f)
                    : Color.white;
                // Between hits, the warning opacity pulses between 0.02 and 0.22 times warn.
                flash.style.opacity = flashA > 0f
                    ? flashA
                    : warn * (0.12f + 0.1f * Mathf.Sin(t * 30f));
                // The spark canvas is redrawn every tick because sparks move on their own.
                cv.MarkDirtyRepaint();
                if (t >= total)
                {
                    Finish();
                }
            }
        }

        // ===== 강화 결과 연출(섬광·고리·광선·입자·도장) =====
        private sealed class EnhBurst
        {
            public VisualElement layer;
            public EnhFx fx;
            public VisualElement big;
            public Color col;
            public Vector2[] pdir;
            public float[] psz;
            public float[] pspd;
            public int nP;
            public ChatWindowUI ui;
            public VisualElement hero;
            public VisualElement stampBox;
            public bool hasStrip;
            public IVisualElementScheduledItem job;
            public Label stamp;
            public float dur;
            public Label plusLabel;
            public Label ghost;
            public VisualElement strip;
            public Label sum;

            /// <summary>
            /// Paints the burst in layer coordinates around the big card's centre; fx.kind picks
            /// the flash colour and which ring, ray and particle parts are drawn.
            /// </summary>
            internal void Paint(MeshGenerationContext ctx)
            {
                Rect area = layer.contentRect;
                // Nothing is drawn before the layer has a width.
                if (area.width <= 0f)
                {
                    return;
                }
                Painter2D pen = ctx.painter2D;
                float t = Time.realtimeSinceStartup - fx.at;
                Rect bb = big.worldBound;
                Rect lb = layer.worldBound;
                Vector2 c = new Vector2(bb.center.x - lb.x, bb.center.y - lb.y);
                // Rays stay at full strength for 0.5 s and then fade out by 1.4 s.
                float rayA = Mathf.Clamp01(1f - (t - 0.5f) / 0.9f);
                // The full-layer flash lasts 0.5 s for kind 3, in a red tint, and 0.35 s for the
                // others.
                float flashA = Mathf.Clamp01(1f - t / (fx.kind == 3 ? 0.5f : 0.35f));
                if (flashA > 0f)
                {
                    pen.fillColor = new Color(
                        1f,
                        fx.kind == 3 ? 0.3f : 1f,
                        fx.kind == 3 ? 0.25f : 0.9f,
                        (fx.kind == 3 ? 0.45f : 0.6f) * flashA
                    );
                    pen.BeginPath();
                    pen.MoveTo(Vector2.zero);
                    pen.LineTo(new Vector2(area.width, 0f));
                    pen.LineTo(new Vector2(area.width, area.height));
                    pen.LineTo(new Vector2(0f, area.height));
                    pen.ClosePath();
                    pen.Fill(FillRule.NonZero);
                }
                if (fx.kind == 1 || fx.kind == 4)
                {
                    // The ring grows from radius 14 to 124 over 0.5 s with ease-out cubic while
                    // thinning from 4 to 1 and fading; at r = 0.5 its radius is 14 + 110·0.875 ≈
                    // 110.
                    float r = Mathf.Clamp01(t / 0.5f);
                    if (r < 1f)
                    {
                        pen.strokeColor = new Color(col.r, col.g, col.b, 1f - r);
                        pen.lineWidth = 3f * (1f - r) + 1f;
                        pen.BeginPath();
                        pen.Arc(c, 14f + 110f * (1f - (1f - r) * (1f - r) * (1f - r)), 0f, 360f, ArcDirection.Clockwise);
                        pen.Stroke();
                    }
                }
                if (fx.kind == 1 || fx.kind == 4)
                {
                    // Rays are 9° wedges (0.157 rad) of length 170, 16 on jackpot and 12
                    // otherwise, spinning at 70° per second.
                    int rays = fx.jackpot ? 16 : 12;
                    float spin = t * 70f;
                    for (int i = 0; i < rays; i++)
                    {
                        float a0 = (spin + i * 360f / rays) * Mathf.Deg2Rad;
                        float a1 = a0 + 0.15707964f;
                        float len = 170f;
                        pen.fillColor = new Color(col.r, col.g, col.b, 0.28f * rayA);
                        pen.BeginPath();
                        pen.MoveTo(c);
                        pen.LineTo(c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * len);
                        pen.LineTo(c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * len);
                        pen.ClosePath();
                        pen.Fill(FillRule.NonZero);
                    }
                }
                for (int i = 0; i < nP; i++)
                {
                    Vector2 q;
                    float a;
                    if (fx.kind == 2)
                    {
                        // Kind 2 draws grey puffs that rise at 40 per second, spread sideways,
                        // grow and fade by 1.3 s; 10f * i % 20f evaluates as (10·i) % 20, so
                        // odd-indexed puffs start 10 higher.
                        q = c + new Vector2(pdir[i].x * 18f * t, -40f * t - 10f * i % 20f);
                        a = 0.35f * Mathf.Clamp01(1f - t / 1.3f);
                        pen.fillColor = new Color(0.6f, 0.64f, 0.7f, a);
                        pen.BeginPath();
                        pen.Arc(q, psz[i] * (2.5f + 3f * t), 0f, 360f, ArcDirection.Clockwise);
                        pen.Fill(FillRule.NonZero);
                    }
                    else
                    {
                        if (fx.kind == 3)
                        {
                            // Kind 3 particles mostly fall, with a reduced sideways spread and
                            // downward acceleration.
                            q = c + new Vector2(pdir[i].x * pspd[i] * 0.4f * t, 30f * t + 160f * t * t);
                        }
                        else
                        {
                            // The remaining kinds burst outward along pdir at pspd, pulled down by
                            // 120·t².
                            q = c + pdir[i] * pspd[i] * t + new Vector2(0f, 120f * t * t);
                        }
                        a = Mathf.Clamp01(1f - t / 1.2f);
                        // Particle colour is the burst colour blended toward a pale tone, fading
                        // out by 1.2 s.
                        pen.fillColor = new Color(
                            Mathf.Lerp(1f, col.r, 0.5f),
                            Mathf.Lerp(1f, col.g, 0.6f),
                            Mathf.Lerp(0.8f, col.b, 0.7f),
                            a
                        );
                        pen.BeginPath();
                        pen.Arc(q, psz[i], 0f, 360f, ArcDirection.Clockwise);
                        pen.Fill(FillRule.NonZero);
                    }
                }
            }

            /// <summary>
            /// Puts the stamp box 6 below the hero card at the card's width, taller when a strip is
            /// shown.
            /// </summary>
            internal void PlaceStamp()
            {
                Rect root = ui._root.worldBound;
                Rect hb = hero.worldBound;
                // Before layout, bounds can be NaN or near zero width, so the box stays hidden
                // until they are usable.
                bool ok = hero.panel != null
                    && !float.IsNaN(hb.x)
                    && !float.IsNaN(hb.width)
                    && hb.width > 1f
                    && !float.IsNaN(root.x);
                stampBox.style.visibility = ok ? Visibility.Visible : Visibility.Hidden;
                if (!ok)
                {
                    return;
                }
                stampBox.style.left = hb.xMin - root.x;
                stampBox.style.top = hb.yMax - root.y + 6f;
                stampBox.style.width = hb.width;
                stampBox.style.height = hasStrip ? 124f : 96f;
                stampBox.BringToFront();
            }

            /// <summary>
            /// Re-placing on geometry change follows layout shifts between ticks, but only while
            /// the stamp box is attached.
            /// </summary>
            internal void OnGeometryChanged(GeometryChangedEvent e)
            {
                if (stampBox.parent != null)
                {
                    PlaceStamp();
                }
            }

            internal void Tick()
            {
                // If the hero card was detached, the job stops and the stamp box is removed.
                if (hero.panel == null)
                {
                    job.Pause();
                    stampBox.RemoveFromHierarchy();
                    return;
                }
                float t = Time.realtimeSinceStartup - fx.at;
                layer.MarkDirtyRepaint();
                PlaceStamp();
                // The stamp pops from 1.9x down to 0.92x in 0.14 s, then settles to 1x by 0.26 s.
                float pop = t < 0.14f
                    ? Mathf.Lerp(1.9f, 0.92f, t / 0.14f)
                    : t < 0.26f ? Mathf.Lerp(0.92f, 1f, (t - 0.14f) / 0.12f) : 1f;
                stamp.style.scale = new Scale(Vector2.one * pop);
                float fadeAt = dur - 0.45f;
                // The stamp box fades in over 0.05 s and fades out during the last 0.45 s of dur.
                stampBox.style.opacity = t < 0.05f
                    ? t / 0.05f
                    : t > fadeAt ? Mathf.Clamp01(1f - (t - fadeAt) / 0.45f) : 1f;
                float amp = fx.kind == 3 ? 6f : fx.kind == 2 ? 2.5f : 3.5f;
                // The hero shakes at 70 rad/s for 0.35 s with decaying amplitude, largest for kind
                // 3 and smallest for kind 2.
                float shake = t < 0.35f ? Mathf.Sin(t * 70f) * amp * (1f - t / 0.35f) : 0f;
                hero.style.translate = new Translate(shake, 0f);
                if (fx.kind == 3)
                {
                    // For kind 3 the big card dips 5 down and back over 0.5 s.
                    big.style.translate = new Translate(0f, t < 0.5f ? 5f * Mathf.Sin(t / 0.5f * Mathf.PI) : 0f);
                }
                // Kind 2 starts the big card at 0.55 opacity and brings it to full by 0.9 s.
                big.style.opacity = fx.kind == 2 && t < 0.9f ? 0.55f + 0.45f * (t / 0.9f) : 1f;
                // Runs only in the first 0.45 s, while plusFrom is set and the label shows a
                // different value: the ghost carries the old "+plusFrom" and the label holds the
                // new one.
                if (fx.plusFrom >= 0 && "+" + fx.plusFrom != plusLabel.text && t < 0.45f)
                {
                    // 이전 단계 숫자는 밀려나고 새 숫자가 튀어 오른다.
                    float dir = int.TryParse(plusLabel.text.TrimStart('+'), out int was) && was < fx.plusFrom ? -1f : 1f;
                    if (ghost == null)
                    {
                        // The ghost is created only once the label has a layout, copying its
                        // laid-out box with margin zeroed so it sits exactly over the label.
                        if (plusLabel.layout.width > 0f)
                        {
                            ghost = new Label("+" + fx.plusFrom);
                            ghost.AddToClassList("enh-hero-plus");
                            ghost.pickingMode = PickingMode.Ignore;
                            ghost.style.position = Position.Absolute;
                            ghost.style.left = plusLabel.layout.x;
                            ghost.style.top = plusLabel.layout.y;
                            ghost.style.width = plusLabel.layout.width;
                            ghost.style.marginLeft = 0f;
                            hero.Add(ghost);
                        }
                    }
                    float outK = Mathf.Clamp01(t / 0.3f);
                    // The outgoing value clears in 0.3 s; the incoming one starts at 0.06 s and
                    // completes at 0.40 s.
                    float inK = Mathf.Clamp01((t - 0.06f) / 0.34f);
                    if (ghost != null)
                    {
                        ghost.style.translate = new Translate(0f, -30f * dir * (1f - (1f - outK) * (1f - outK)));
                        ghost.style.opacity = 1f - outK;
                    }
                    // The new value grows to 1.3x over the first 70% of its entry, then eases back
                    // to 1x; scale is floored at 0.01 to avoid a zero scale.
                    float grow = inK < 0.7f
                        ? Mathf.Lerp(0f, 1.3f, inK / 0.7f)
                        : Mathf.Lerp(1.3f, 1f, (inK - 0.7f) / 0.3f);
                    plusLabel.style.translate = new Translate(0f, 30f * dir * (1f - Mathf.Min(1f, inK * 1.3f)));
                    plusLabel.style.opacity = Mathf.Clamp01(inK * 2f);
                    plusLabel.style.scale = new Scale(Vector2.one * Mathf.Max(0.01f, grow));
                }
                else
                {
                    // After the window, the ghost is removed once and the label's offset and
                    // opacity are restored.
                    if (ghost != null)
                    {
                        ghost.RemoveFromHierarchy();
                        ghost = null;
                        plusLabel.style.translate = new Translate(0f, 0f);
                        plusLabel.style.opacity = 1f;
                    }
                    // Bursts without a previous value, other than kind 2, pulse the label to 1.5x
                    // at 0.15 s.
                    plusLabel.style.scale = new Scale(
                        Vector2.one
                            * (t < 0.3f && fx.kind != 2 && fx.plusFrom < 0
                                ? 1f + 0.5f * Mathf.Sin(t / 0.3f * Mathf.PI)
                                : 1f)
                    );
                }
                if (strip != null)
                {
                    // Strip entries appear one per 0.08 s from 0.25 s on; at t = 0.41 there are
                    // floor(0.16/0.08)+1 = 3 shown, and the rest stay at 0.1 opacity.
                    int shown = Mathf.Clamp(Mathf.FloorToInt((t - 0.25f) / 0.08f) + 1, 0, strip.childCount);
                    for (int m = 0; m < strip.childCount; m++)
                    {
                        strip[m].style.opacity = m < shown ? 1f : 0.1f;
                    }
                    if (sum != null)
                    {
                        // The sum appears only after every strip entry is shown.
                        sum.style.opacity = shown >= strip.childCount ? 1f : 0f;
                    }
                }
                // The hit and hurt classes are stripped from the hero once 0.6 s have passed.
                if (t >= 0.6f)
                {
                    hero.RemoveFromClassList("enh-hero-hit");
                    hero.RemoveFromClassList("enh-hero-hurt");
                }
                // At dur the job is paused before anything else, so this cleanup and FireBonus do
                // not repeat on a later tick.
                if (t >= dur)
                {
                    job.Pause();
                    layer.RemoveFromHierarchy();
                    stampBox.RemoveFromHierarchy();
                    plusLabel.style.scale = new Scale(Vector2.one);
                    big.style.scale = new Scale(Vector2.one);
                    big.style.translate = new Translate(0f, 0f);
                    big.style.opacity = 1f;
                    hero.style.translate = new Translate(0f, 0f);
                    ui.FireBonus(fx);
                }
            }
        }
    }
}
