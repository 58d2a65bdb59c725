/*
 * Builds the theme-picker popup and a set of animated title effects that restyle a target element
 * and its label. Most effects call FxBack to put an FxCanvas behind the target's content and give
 * it a Draw callback that paints with Painter2D. They then register an FxLoop callback (second
 * argument 33) that stores the elapsed time in a captured `now`, updates styles and calls
 * MarkDirtyRepaint. The Draw callback only reads `now`, so the loop must run for the drawing to
 * move. FxSteve is static: it only sets styles and the cached grass texture from GrassTex.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Adds one clickable row per entry in Theme.Keys, each with a mini preview, name,
        /// description and dot, then a close button row. Picking a different theme applies it,
        /// closes the popup and reopens it, so the rebuilt rows move the theme-opt-on highlight to
        /// the new Theme.Index.
        /// </summary>
        void OpenThemePop()
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;
            var h = new Label("테마"); h.AddToClassList("item-name"); pop.Add(h);
            for (int i = 0; i < Theme.Keys.Length; i++)
            {
                // Each click handler captures its own copy of the index; capturing i would give
                // every handler the value Theme.Keys.Length after the loop ends.
                int k = i;
                var opt = new VisualElement();
                opt.AddToClassList("theme-opt");
                if (k == Theme.Index) opt.AddToClassList("theme-opt-on");
                // The preview reads swatch entries 0 to 3, so Swatch must return at least four
                // colors.
                var sw = Theme.Swatch(k);
                var mini = new VisualElement();
                mini.AddToClassList("theme-mini");
                // The preview, text block and dot all ignore picking, so a click anywhere on the
                // row targets opt and its ClickEvent handler.
                mini.pickingMode = PickingMode.Ignore;
                var mh = new VisualElement(); mh.AddToClassList("theme-mini-h"); mh.style.backgroundColor = sw[0]; mini.Add(mh);
                var mc = new VisualElement(); mc.AddToClassList("theme-mini-c"); mc.style.backgroundColor = sw[1];
                var m1 = new VisualElement(); m1.AddToClassList("theme-mini-b1"); m1.style.backgroundColor = sw[2]; mc.Add(m1);
                var m2 = new VisualElement(); m2.AddToClassList("theme-mini-b2"); m2.style.backgroundColor = sw[3]; mc.Add(m2);
                mini.Add(mc);
                opt.Add(mini);
                var txt = new VisualElement();
                txt.style.flexGrow = 1;
                txt.pickingMode = PickingMode.Ignore;
                // Only index 0 gets the extra suffix on its name.
                var n = new Label(Theme.Names[k] + (k == 0 ? "  기본" : "")); n.AddToClassList("theme-opt-n"); n.pickingMode = PickingMode.Ignore; txt.Add(n);
                var d = new Label(Theme.Descs[k]); d.AddToClassList("theme-opt-d"); d.pickingMode = PickingMode.Ignore; txt.Add(d);
                opt.Add(txt);
                var dot = new VisualElement();
                dot.AddToClassList("theme-dot");
                dot.pickingMode = PickingMode.Ignore;
                opt.Add(dot);
                opt.RegisterCallback<ClickEvent>(e =>
                {
                    // Keeps the click from bubbling to ancestors of the popup.
                    e.StopPropagation();
                    // Clicking the current theme does nothing and leaves the popup open.
                    if (k == Theme.Index) return;
                    // Applies the theme to _root first, so the tip retint and the reopened popups
                    // pick up the new theme.
                    Theme.Set(Theme.Keys[k], _root);
                    _tip.Retint();
                    ClosePop();
                    // When the sheet title equals this string, the menu is reopened before the
                    // theme popup so the theme popup ends up on top.
                    if (_sheetTitleText == "메뉴") OpenMenu();
                    OpenThemePop();
                });
                pop.Add(opt);
            }
            var row = new VisualElement();
            row.AddToClassList("confirm-btns");
            row.style.marginTop = 4;
            var no = PopButton("닫기", ClosePop);
            no.AddToClassList("confirm-no");
            row.Add(no);
            pop.Add(row);
            // Centering runs after every child is added, once the popup has its full content.
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Hides overflow so canvas drawing past the target's box is clipped. Inserting at index 0
        /// draws the canvas behind the label and other existing children.
        /// </summary>
        static FxCanvas FxBack(VisualElement tg)
        {
            tg.style.overflow = Overflow.Hidden;
            var c = new FxCanvas();
            tg.Insert(0, c);
            return c;
        }
        /// <summary>
        /// Fills an axis-aligned rectangle with whatever fillColor the caller set on the painter.
        /// </summary>
        static void FxRect(Painter2D p, float x, float y, float w, float h)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x, y));
            p.LineTo(new Vector2(x + w, y));
            p.LineTo(new Vector2(x + w, y + h));
            p.LineTo(new Vector2(x, y + h));
            p.ClosePath();
            p.Fill();
        }
        /// <summary>
        /// Leaves strokeColor, lineWidth and lineCap set on the painter after the stroke, so later
        /// strokes inherit them unless they reset them.
        /// </summary>
        static void FxLine(Painter2D p, Vector2 a, Vector2 b, Color c, float w)
        {
            p.strokeColor = c;
            p.lineWidth = w;
            p.lineCap = LineCap.Round;
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }
        /// <summary>
        /// Builds the 16×16 texture once and keeps it in the static _grass for later calls. The
        /// fixed seed 7 gives the same pixel pattern every time it is built.
        /// </summary>
        static Texture2D GrassTex()
        {
            if (_grass != null) return _grass;
            Color32[] pal =
            {
                new Color32(93,154,49,255), new Color32(106,173,58,255), new Color32(79,138,40,255),
                new Color32(123,191,69,255), new Color32(87,148,49,255), new Color32(99,162,54,255),
            };
            var rnd = new System.Random(7);
            var px = new Color32[16 * 16];
            for (int i = 0; i < px.Length; i++) px[i] = pal[rnd.Next(pal.Length)];
            _grass = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            // Point filtering keeps each texel a hard-edged square, and Repeat wrap lets the
            // texture tile.
            _grass.filterMode = FilterMode.Point;
            _grass.wrapMode = TextureWrapMode.Repeat;
            _grass.SetPixels32(px);
            // No mipmaps are made, and the second argument releases the CPU-side pixel copy, so
            // the texture's pixels can't be read back afterwards.
            _grass.Apply(false, true);
            return _grass;
        }
        /// <summary>
        /// Sets a fixed style with no canvas or loop: square corners and the grass texture tiled at
        /// its native 16 px.
        /// </summary>
        void FxSteve(VisualElement tg, Label lb)
        {
            tg.style.borderTopLeftRadius = 0;
            tg.style.borderTopRightRadius = 0;
            tg.style.borderBottomLeftRadius = 0;
            tg.style.borderBottomRightRadius = 0;
            // The tiled image covers the plain color set below, which shows only where no image is
            // drawn.
            tg.style.backgroundImage = new StyleBackground(GrassTex());
            tg.style.backgroundRepeat = new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat);
            tg.style.backgroundSize = new BackgroundSize(new Length(16f, LengthUnit.Pixel), new Length(16f, LengthUnit.Pixel));
            tg.style.backgroundColor = new Color(0.36f, 0.6f, 0.19f);
            lb.style.color = Color.white;
            // A zero-blur shadow one pixel down and right gives the white label a hard dark edge.
            lb.style.textShadow = new TextShadow
            {
                offset = new Vector2(1, 1),
                blurRadius = 0,
                color = new Color(0.11f, 0.16f, 0.07f),
            };
        }
        /// <summary>
        /// Runs a 2.4-unit cycle. Each cycle index (slot) seeds a new bolt path, and the bolt is
        /// drawn only during the first 0.35 of the cycle while it fades. At t = 5.0, slot is 2
        /// (seed 37) and ph is 0.2, so fade is about 0.43.
        /// </summary>
        void FxStorm(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.18f, 0.23f, 0.29f);
            lb.style.color = Color.white;
            var cv = FxBack(tg);
            float now = 0f;
            int bolt = -1;
            var pts = new List<Vector2>();
            var branches = new List<(Vector2 a, Vector2 b)>();
            cv.Draw = (p, W, H) =>
            {
                float ph = now % 2.4f;
                // Outside the flash window the canvas draws nothing, so only the background tint
                // from the loop shows.
                if (ph >= 0.35f) return;
                float fade = 1f - ph / 0.35f;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                // The first pass strokes a wide translucent blue glow. The second strokes a thin
                // bright core over it along the same path and branches.
                for (int pass = 0; pass < 2; pass++)
                {
                    p.strokeColor = pass == 0 ? new Color(0.6f, 0.78f, 1f, 0.45f * fade) : new Color(1f, 1f, 0.86f, 0.95f * fade);
                    p.lineWidth = pass == 0 ? 3f : 1.2f;
                    p.BeginPath();
                    for (int i = 0; i < pts.Count; i++)
                    {
                        if (i == 0) p.MoveTo(pts[i]); else p.LineTo(pts[i]);
                    }
                    p.Stroke();
                    foreach (var br in branches)
                    {
                        p.BeginPath();
                        p.MoveTo(br.a);
                        p.LineTo(br.b);
                        p.Stroke();
                    }
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float ph = t % 2.4f;
                int slot = (int)(t / 2.4f);
                float w = tg.layout.width, h = tg.layout.height;
                // Before layout the width is zero. Skipping here leaves bolt unchanged, so the
                // path for this slot is built on a later tick once a size exists.
                if (w <= 0) return;
                if (slot != bolt)
                {
                    bolt = slot;
                    var r = new System.Random(slot * 17 + 3);
                    pts.Clear();
                    branches.Clear();
                    // The bolt starts at the top edge, somewhere in the middle half of the width.
                    float x = (0.25f + (float)r.NextDouble() * 0.5f) * w;
                    float y = 0f;
                    pts.Add(new Vector2(x, y));
                    // Each step moves down 2 to 5 px and sideways up to ±3 px until it passes the
                    // bottom. About 35% of steps also add a short branch up to ±4 px across and 3
                    // px down.
                    while (y < h)
                    {
                        float nx = x + (((float)r.NextDouble()) - 0.5f) * 6f;
                        float ny = y + 2f + (float)r.NextDouble() * 3f;
                        pts.Add(new Vector2(nx, ny));
                        if (r.NextDouble() < 0.35) branches.Add((new Vector2(nx, ny), new Vector2(nx + (((float)r.NextDouble()) - 0.5f) * 8f, ny + 3f)));
                        x = nx;
                        y = ny;
                    }
                }
                // The flash falls from 1 to 0 over the first 0.12 of the cycle, and the rumble
                // from 0.5 to 0 over the first 0.4. The background blends base toward grey by
                // rumble, then toward near-white by flash. The label turns dark only while flash
                // exceeds 0.5, that is for ph below 0.06.
                float flash = ph < 0.12f ? 1f - ph / 0.12f : 0f;
                float rumble = ph < 0.4f ? (1f - ph / 0.4f) * 0.5f : 0f;
                tg.style.backgroundColor = Color.Lerp(Color.Lerp(baseC, new Color(0.3f, 0.35f, 0.41f), rumble), new Color(0.82f, 0.86f, 0.9f), flash);
                lb.style.color = flash > 0.5f ? new Color(0.11f, 0.13f, 0.19f) : Color.white;
                cv.MarkDirtyRepaint();
            }, 33);
        }
        /// <summary>
        /// Draws 18 drifting stars whose lane, height, start offset and twinkle phase come from a
        /// fixed seed 11, so the field is the same each time it is built. Every 3 time units a
        /// shooting star also crosses the title.
        /// </summary>
        void FxStars(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.106f, 0.106f, 0.294f);
            lb.style.color = new Color(1f, 0.9f, 0.42f);
            var cv = FxBack(tg);
            float now = 0f;
            const int n = 18;
            var lane = new float[n];
            var y0 = new float[n];
            var p0 = new float[n];
            var tw = new float[n];
            var rnd = new System.Random(11);
            for (int i = 0; i < n; i++) { lane[i] = (float)rnd.NextDouble(); y0[i] = (float)rnd.NextDouble(); p0[i] = (float)rnd.NextDouble(); tw[i] = (float)rnd.NextDouble() * 6.28f; }
            cv.Draw = (p, W, H) =>
            {
                float t = now;
                for (int i = 0; i < n; i++)
                {
                    // A star's lane value sets its speed (6 to 28 per unit of t), brightness and
                    // size, so faster stars are also larger and brighter.
                    float spd = 6f + lane[i] * 22f;
                    // The position wraps over W + 6 and is shifted by −3, so stars leave and
                    // re-enter just outside the edges. With W = 100, p0 = 0.5, spd = 10 and t =
                    // 10: (50 + 100) % 106 = 44, minus 3 gives 41.
                    float x = ((p0[i] * W + t * spd) % (W + 6f)) - 3f;
                    float y = 1f + y0[i] * (H - 2f);
                    float a = (0.3f + 0.5f * lane[i]) * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * 2f + tw[i])));
                    float s = 0.7f + lane[i] * 0.6f;
                    p.fillColor = new Color(1f, 1f, 1f, a);
                    FxRect(p, x, y, s, s);
                    // Only the fastest lanes (above 0.7) get a faint 3 px trail to their left.
                    if (lane[i] > 0.7f)
                    {
                        p.fillColor = new Color(1f, 1f, 1f, a * 0.35f);
                        FxRect(p, x - 3f, y + s * 0.25f, 3f, s * 0.5f);
                    }
                }
                float period = 3f;
                // The shooting star moves only during the first 35% of each period, from x = −8 to
                // W + 8.
                float ph = t % period / period;
                if (ph < 0.35f)
                {
                    float e = ph / 0.35f;
                    float x = -8f + e * (W + 16f);
                    // The integer cycle index times 7, mod 9, picks a row from 4 to 12. Cycle 2
                    // gives 14 % 9 = 5, so y = 9.
                    float y = 4f + ((int)(t / period)) * 7 % 9;
                    // Six 2 px tail segments trail behind the head, with alpha falling from 0.9 to
                    // 0.15.
                    for (int tail = 0; tail < 6; tail++)
                    {
                        float tx = x - tail * 2f;
                        FxLine(p, new Vector2(tx, y), new Vector2(tx - 2f, y), new Color(1f, 0.94f, 0.7f, 0.9f * (1f - tail / 6f)), 1.3f);
                    }
                    p.fillColor = Color.white;
                    p.BeginPath();
                    p.Arc(new Vector2(x, y), 1.2f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
            };
            FxLoop(tg, t => { now = t; cv.MarkDirtyRepaint(); }, 33);
        }
        /// <summary>
        /// A crest point sweeps across the width once every 1.6 units, trailing a waveform half the
        /// width long. The EcgWave value with W and mid set is passed by ref to EcgY for every
        /// sampled x.
        /// </summary>
        void FxEcg(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.357f, 0.169f, 0.561f);
            tg.style.backgroundColor = baseC;
            lb.style.color = Color.white;
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                var F = new EcgWave { W = W };
                float F2 = now % 1.6f / 1.6f;
                F.mid = H / 2f;
                float crest = ((F2 * F.W));
                float span = F.W * 0.5f;
                // The trail is split into six slices, each fainter than the one before. With W =
                // 120 and F2 = 0.25, crest is 30 and span 60: slice 0 covers 20 to 30, and slice 3
                // ends at 0 and is skipped.
                for (int t = 0; t < 6; t++)
                {
                    float sx = Mathf.Max(0f, crest - span * (t + 1) / 6f);
                    float ex = crest - span * t / 6f;
                    if (ex <= 0f) continue;
                    p.strokeColor = new Color(0.7f, 1f, 0.78f, 0.85f * (1f - t / 6f));
                    p.lineWidth = 1.1f;
                    p.lineJoin = LineJoin.Round;
                    p.BeginPath();
                    p.MoveTo(new Vector2(sx, EcgY(sx, ref F)));
                    // Samples every pixel, then adds the exact end point so slices join without
                    // gaps.
                    for (float x = sx + 1; x <= ex; x += 1) p.LineTo(new Vector2(x, EcgY(x, ref F)));
                    p.LineTo(new Vector2(ex, EcgY(ex, ref F)));
                    p.Stroke();
                }
                p.fillColor = new Color(0.9f, 1f, 0.93f);
                p.BeginPath();
                p.Arc(new Vector2(crest, EcgY(crest, ref F)), 1.3f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Fill();
            };
            FxLoop(tg, t =>
            {
                now = t;
                float phase = t % 1.6f / 1.6f;
                // The background lightens only while the phase is between 0.42 and 0.5 of each
                // cycle.
                bool beat = phase > 0.42f && phase < 0.5f;
                tg.style.backgroundColor = beat ? new Color(0.43f, 0.23f, 0.66f) : baseC;
                cv.MarkDirtyRepaint();
            }, 33);
        }
        /// <summary>
        /// Draws nine partial ellipses around the center that grow outward and wrap back to the
        /// middle. A small glowing core sits on top.
        /// </summary>
        void FxWarp(VisualElement tg, Label lb)
        {
            tg.style.backgroundColor = new Color(0.043f, 0.063f, 0.188f);
            lb.style.color = Color.white;
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                float t = now;
                float cx = W / 2f, cy = H / 2f;
                const int streaks = 9;
                // Rings are drawn from the highest k down, so lower-k rings paint over them.
                for (int k = streaks - 1; k >= 0; k--)
                {
                    // Precedence makes this (t·0.25) % 1, so each ring's growth u advances 0.25
                    // per unit of t. With t = 2 and k = 0, u is 0.5, radius 26 and alpha 0.45.
                    float u = (k / (float)streaks + t * 0.25f % 1f) % 1f;
                    float r = 2f + u * 48f;
                    float a = 0.15f + 0.6f * (1f - u);
                    var col = Color.HSVToRGB((230f + u * 60f) / 360f, 0.8f, 0.55f + 0.2f * (1f - u));
                    col.a = a;
                    p.strokeColor = col;
                    p.lineWidth = 0.8f + u * 1.4f;
                    p.lineCap = LineCap.Round;
                    // Each arc sweeps 5.2 radians, short of a full turn, and rotates 1.5 radians
                    // per unit of t. The 0.45 factor flattens it vertically.
                    float start = t * 1.5f + k;
                    float end = start + 5.2f;
                    p.BeginPath();
                    for (int i = 0; i <= 24; i++)
                    {
                        float ang = start + (end - start) * (i / 24f);
                        var v = new Vector2(cx + Mathf.Cos(ang) * r, cy + Mathf.Sin(ang) * r * 0.45f);
                        if (i == 0) p.MoveTo(v); else p.LineTo(v);
                    }
                    p.Stroke();
                }
                // Three translucent discs of radius 9.9, 6.6 and 3.3 stack, so alpha builds up
                // toward the center.
                for (int i = 3; i >= 1; i--)
                {
                    p.fillColor = new Color(0.63f, 0.47f, 1f, 0.12f);
                    p.BeginPath();
                    p.Arc(new Vector2(cx, cy), i * 3.3f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
            };
            FxLoop(tg, t => { now = t; cv.MarkDirtyRepaint(); }, 33);
        }
        /// <summary>
        /// Runs a 2-unit cycle. A seed from the cycle index, (int)(t/2)·31 + 9, places three
        /// slanted streaks that shoot down from above the top. A flash starts each cycle and sparks
        /// rise from the bottom edge.
        /// </summary>
        void FxDragon(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.275f, 0.055f, 0.086f);
            tg.style.backgroundColor = baseC;
            lb.style.color = new Color(1f, 0.85f, 0.76f);
            var cv = FxBack(tg);
            float now = 0f;
            // Seeded from the target's hash code and kept across ticks, unlike rnd2, which is
            // rebuilt from the cycle on every draw.
            var rnd = new System.Random(tg.GetHashCode());
            float last = 0f;
            cv.Draw = (p, W, H) =>
            {
                float t = now;
                float k = t % 2f / 2f;
                var rnd2 = new System.Random((int)(t / 2f) * 31 + 9);
                float x = (0.3f + (float)rnd2.NextDouble() * 0.4f) * W;
                for (int i = 0; i < 3; i++)
                {
                    // Streak i starts 0.05 of the cycle after the one before and reaches full
                    // length 0.25 later. At k = 0.15, streak 0 is at 0.6 of its length and streak
                    // 2 at 0.2.
                    float phase = Mathf.Clamp01((k - i * 0.05f) / 0.25f);
                    if (phase <= 0f) continue;
                    // Fade stays at 1 until k = 0.3, then falls linearly to 0 at the end of the
                    // cycle.
                    float fade = Mathf.Max(0f, 1f - Mathf.Max(0f, k - 0.3f) / 0.7f);
                    float sx = x + (i - 1) * 7f - 5f, sy = -2f;
                    // Each streak slants 9 px to the right and runs from just above the top to
                    // just below the bottom.
                    float ex = sx + 9f * 1f, ey = H + 2f;
                    var head = new Vector2(sx + (ex - sx) * phase, sy + (ey - sy) * phase);
                    float bright = 0.24f + 0.55f * fade;
                    FxLine(p, new Vector2(sx, sy), head, new Color(1f, bright, 0.16f * fade, 0.25f + 0.7f * fade), 1f + 0.8f * fade);
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float k = t % 2f / 2f;
                // The red flash lasts the first 8% of the cycle, 0.16 units of t.
                float flash = k < 0.08f ? 1f - k / 0.08f : 0f;
                tg.style.backgroundColor = Color.Lerp(baseC, new Color(0.75f, 0.13f, 0.16f), flash);
                // At most one spark per 0.3 units of t, and only once the target has a width. last
                // moves only when a spark is made. The spark gets a random x on the bottom edge, a
                // value within ±3 and a value from −12 to −22.
                if (t - last > 0.3f)
                {
                    float W = tg.layout.width, H = tg.layout.height;
                    if (W > 0)
                    {
                        last = t;
                        float sx = (float)rnd.NextDouble() * W, sy = H - 2f;
                        FxSpark(tg, sx, sy, ((float)rnd.NextDouble() - 0.5f) * 6f, -12f - (float)rnd.NextDouble() * 10f, 1.1f, new Color(1f, 0.6f, 0.24f), 2f, true);
                    }
                }
                cv.MarkDirtyRepaint();
            }, 33);
        }
        /// <summary>
        /// Spins an ellipse around the center with a pulsing warm glow and periodically blinks the
        /// label.
        /// </summary>
        void FxRing(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.06f, 0.05f, 0.04f);
            tg.style.backgroundColor = baseC;
            lb.style.color = new Color(1f, 0.94f, 0.78f);
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                float t = now;
                float cx = W / 2f, cy = H / 2f;
                float spin = t * 0.9f;
                // Radii follow the box (0.42 W across, 0.34 H tall), so the ring keeps its shape
                // relative to the title at any size.
                float r1 = W * 0.42f, r2 = H * 0.34f;
                // A wide dark-gold pass sits under a thin bright pass. Forty-one points with
                // ClosePath give a smooth closed loop.
                for (int pass = 0; pass < 2; pass++)
                {
                    p.strokeColor = pass == 0 ? new Color(0.55f, 0.4f, 0.1f, 0.5f) : new Color(1f, 0.85f, 0.4f, 0.6f);
                    p.lineWidth = pass == 0 ? 2.2f : 1.1f;
                    p.lineCap = LineCap.Round;
                    p.BeginPath();
                    for (int i = 0; i <= 40; i++)
                    {
                        float ang = spin + (i / 40f) * 6.2832f;
                        var v = new Vector2(cx + Mathf.Cos(ang) * r1, cy + Mathf.Sin(ang) * r2);
                        if (i == 0) p.MoveTo(v); else p.LineTo(v);
                    }
                    p.ClosePath();
                    p.Stroke();
                }
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 3f);
                for (int i = 2; i >= 1; i--)
                {
                    p.fillColor = new Color(1f, 0.45f, 0.1f, 0.08f + 0.06f * pulse);
                    p.BeginPath();
                    p.Arc(new Vector2(cx, cy), 4f + i * 5f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float k = t % 3.2f;
                // The flicker follows a 3.2-unit cycle: full until 2.2, down to 0 by 2.5, off
                // until 2.9, back to 1 by 3.2. At k = 2.35, flicker is 0.5 and opacity 0.575.
                // Opacity never drops below 0.15.
                float flicker = k < 2.2f ? 1f : k < 2.5f ? 1f - (k - 2.2f) / 0.3f : k < 2.9f ? 0f : (k - 2.9f) / 0.3f;
                lb.style.opacity = 0.15f + 0.85f * flicker;
                cv.MarkDirtyRepaint();
            }, 33);
        }
        /// <summary>
        /// Draws two tick rings turning in opposite directions, two hands and a pulsing center
        /// glow. A green flash runs every 2.5 units.
        /// </summary>
        void FxAgamotto(VisualElement tg, Label lb)
        {
            var baseC = new Color(0.03f, 0.16f, 0.1f);
            tg.style.backgroundColor = baseC;
            lb.style.color = new Color(0.7f, 1f, 0.75f);
            var cv = FxBack(tg);
            float now = 0f;
            cv.Draw = (p, W, H) =>
            {
                float t = now;
                float cx = W / 2f, cy = H / 2f;
                var mint = new Color(0.45f, 1f, 0.55f);
                for (int i = 0; i < 2; i++)
                {
                    // The outer radius of 0.62 H is larger than half the height, so the top and
                    // bottom of that ring are cut off by the overflow clip from FxBack.
                    float r = i == 0 ? H * 0.42f : H * 0.62f;
                    float dir = i == 0 ? 1f : -1f;
                    float a = t * dir * (i == 0 ? 0.8f : 0.5f);
                    var cc = mint;
                    cc.a = i == 0 ? 0.7f : 0.45f;
                    p.strokeColor = cc;
                    p.lineWidth = 1f;
                    p.BeginPath();
                    p.Arc(new Vector2(cx, cy), r, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Stroke();
                    // The inner ring has 8 ticks turning forward at 0.8, the outer 12 ticks
                    // turning backward at 0.5. Each tick spans 2 px on either side of the circle.
                    int ticks = i == 0 ? 8 : 12;
                    for (int k = 0; k < ticks; k++)
                    {
                        float ang = a + (k * 6.2832f) / ticks;
                        var o = new Vector2(cx + Mathf.Cos(ang) * (r - 2f), cy + Mathf.Sin(ang) * (r - 2f));
                        var e = new Vector2(cx + Mathf.Cos(ang) * (r + 2f), cy + Mathf.Sin(ang) * (r + 2f));
                        FxLine(p, o, e, cc, 1.2f);
                    }
                }
                // Both hands turn counterclockwise. The longer hand (0.3 H) turns 12 times faster
                // than the shorter one (0.2 H).
                float hourA = -t * 2.4f;
                float minA = -t * 0.2f;
                FxLine(p, new Vector2(cx, cy), new Vector2(cx + Mathf.Cos(hourA) * H * 0.3f, cy + Mathf.Sin(hourA) * H * 0.3f), new Color(0.85f, 1f, 0.9f, 0.9f), 1.2f);
                FxLine(p, new Vector2(cx, cy), new Vector2(cx + Mathf.Cos(minA) * H * 0.2f, cy + Mathf.Sin(minA) * H * 0.2f), new Color(0.85f, 1f, 0.9f, 0.7f), 1.6f);
                float pulse = 0.6f + 0.4f * Mathf.Sin(t * 4f);
                for (int i = 3; i >= 1; i--)
                {
                    p.fillColor = new Color(0.4f, 1f, 0.5f, 0.1f * pulse);
                    p.BeginPath();
                    p.Arc(new Vector2(cx, cy), 2f + i * 3f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Fill();
                }
            };
            FxLoop(tg, t =>
            {
                now = t;
                float k = t % 2.5f;
                // The flash decays over the first 0.15 of each cycle and only goes 70% of the way
                // toward the lighter green.
                float flash = k < 0.15f ? 1f - k / 0.15f : 0f;
                tg.style.backgroundColor = Color.Lerp(baseC, new Color(0.25f, 0.6f, 0.35f), flash * 0.7f);
                cv.MarkDirtyRepaint();
            }, 33);
        }
    }
}
