/*
 * Nested helper types for the chat window's animated effects. Some are plain data records: the row
 * and effect classes, plus particle structs with position, velocity, start time and lifetime
 * fields. The rest are VisualElement subclasses that draw with Painter2D from a
 * generateVisualContent callback registered in their constructors. Elements with random shapes
 * build that geometry once in the constructor from a System.Random, so the same seed always yields
 * the same pattern. After that, only the setters that call MarkDirtyRepaint change what is drawn.
 * The owner animates these elements by writing values such as Grow, Center or T, usually once per
 * frame.
 */
namespace TalleNo.App
{
    using System.Collections.Generic;
    using TalleNo.Core;
    using UnityEngine;
    using UnityEngine.UIElements;

    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Mutable per-row record. Because it is a sealed class rather than a struct, code that
        /// takes a row out of a list edits that same row in place.
        /// </summary>
        private sealed class ApRow
        {
            public PickOption o;
            public float lo, hi, v, t;
            public int g;
            public string unit;
            public float from;
            public float fromT;
            public VisualElement row;
            public VisualElement bar;
            public VisualElement mk;
            public VisualElement shine;
            public VisualElement badge;
            public Label k;
            public Label val;
            public VisualElement[] segs;
            public bool landed;
        }

        /// <summary>
        /// Per-effect state record. A new instance starts with null references, false flags and
        /// zero numbers, except for the three fields that have explicit initializers.
        /// </summary>
        private class EnhFx
        {
            public float at;
            public int kind;
            public string text;
            public float gain;
            public bool jackpot;
            public List<int> strip;
            public string summary;
            public TalleNo.Net.EnhanceBonus bonus;
            public bool bonusFired;
            /// <summary>
            /// Starts at -1, not 0, so a fresh instance can be told apart from one set to index 0.
            /// </summary>
            public int opt = -1;
            public string unit = "";
            /// <summary>
            /// Also starts at -1, like the field above.
            /// </summary>
            public int plusFrom = -1;
        }

        /// <summary>
        /// Pure data record with eight public fields and no behavior.
        /// </summary>
        private sealed class FxCrack
        {
            public float x1;
            public float y1;
            public float x2;
            public float y2;
            public float w1;
            public float w2;
            public float t;
            public int st;
        }

        /// <summary>
        /// Pairs a texture and an element with start, velocity and spin values. It has no logic of
        /// its own.
        /// </summary>
        private sealed class FxShard
        {
            public Texture2D tex;
            public VisualElement el;
            public float sx;
            public float sy;
            public float vx;
            public float vy;
            public float w;
        }

        // 색종이 한 장 — r은 회전, w는 회전 속도, at부터 보인다
        private struct FxConf
        {
            /// <summary>
            /// As a struct, an element read out of a List&lt;T&gt; is a copy. After changing it,
            /// the caller must store it back.
            /// </summary>
            public float x, y, vx, vy, r, w, at;
            public Color c;
        }

        // 감정 연출의 도는 색종이 — rot/vr 회전, life 동안 떨어진다
        private struct ApConf
        {
            /// <summary>
            /// Same value-type rule as the struct above: a copy taken from a List&lt;T&gt; must be
            /// written back.
            /// </summary>
            public float x, y, vx, rot, vr, life, at;
            public Color c;
        }

        // 용광로 김 — r0 크기에서 퍼진다
        private struct FxSteam
        {
            /// <summary>
            /// Same value-type rule: write a changed copy back to its collection.
            /// </summary>
            public float x, y, vx, vy, r0, life, at;
            public bool dark;
        }

        // 빛줄기 — ang 방향으로 len만큼
        private struct FxBeam
        {
            /// <summary>
            /// Same value-type rule: write a changed copy back to its collection.
            /// </summary>
            public float x, y, ang, len, w, life, at;
        }

        /// <summary>
        /// Radial darkening or glow overlay. It has no setters and never asks to repaint, so its
        /// look is fixed by the color and alpha given at construction.
        /// </summary>
        private class Vignette : VisualElement
        {
            private readonly Color _c;
            private readonly float _a;
            public Vignette(Color c, float a)
            {
                _c = c;
                _a = a;
                this.generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                // Below 8 px of width the element is treated as not yet laid out, and nothing is
                // drawn.
                Rect r = this.contentRect;
                if (r.width < 8)
                {
                    return;
                }
                Painter2D p = ctx.painter2D;
                // The center sits at the horizontal middle and 40% of the way down.
                Vector2 c = new Vector2(r.width / 2f, r.height * 0.4f);
                // The farthest corner is at most 0.6 of the diagonal from this center, so 0.62
                // always reaches past every corner. For 400x300 the diagonal is 500, which gives
                // maxR 310.
                float maxR = Mathf.Sqrt(r.width * r.width + r.height * r.height) * 0.62f;
                const int BANDS = 10;
                for (int i = 0; i < BANDS; i++)
                {
                    // t is the band's position, scaled by 10. Alpha rises with t
                    // squared, so the inner bands stay nearly clear and the glow gathers toward
                    // the edges.
                    float t = i / 10f;
                    // Bands split the distance from radius 100 out to maxR into ten equal rings.
                    // With maxR 310, each ring is 21 wide: band 0 spans 100–121 at alpha 0, and
                    // band 9 spans 289–310 at 0.81 of _a. Nothing is painted inside radius 100.
                    float r0 = 100f + (maxR - 100f) * t;
                    float r1 = 100f + (maxR - 100f) * (t + 1f / BANDS);
                    p.fillColor = new Color(_c.r, _c.g, _c.b, _a * t * t);
                    p.BeginPath();
                    // The outer arc is drawn clockwise and the inner arc back counterclockwise in
                    // the same path. The opposite windings make the fill cover only the ring
                    // between them, not the whole disc.
                    p.Arc(c, r1, new Angle(0), new Angle(360));
                    p.Arc(c, r0, new Angle(360), new Angle(0), ArcDirection.CounterClockwise);
                    p.ClosePath();
                    p.Fill();
                }
            }
        }

        /// <summary>
        /// Absolutely positioned, so callers place it with left and top. The box is 2s square, and
        /// the triangle is drawn inside it.
        /// </summary>
        private class Tri : VisualElement
        {
            private readonly float _s;
            private readonly Color _f;
            private readonly Color _k;
            public Tri(float s, Color fill, Color edge)
            {
                _s = s;
                _f = fill;
                _k = edge;
                this.style.position = Position.Absolute;
                this.style.width = s * 2;
                this.style.height = s * 2;
                this.generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                Painter2D p = ctx.painter2D;
                // Vertices relative to the box center m: top-middle (s,0), right-low (1.7s,1.4s)
                // and left-low (0.4s,1.5s). All three stay inside the 2s box.
                Vector2 m = new Vector2(_s, _s);
                p.fillColor = _f;
                p.strokeColor = _k;
                p.lineWidth = 0.9f;
                p.BeginPath();
                p.MoveTo(m + new Vector2(0, -_s));
                p.LineTo(m + new Vector2(_s * 0.7f, _s * 0.4f));
                p.LineTo(m + new Vector2(-_s * 0.6f, _s * 0.5f));
                p.ClosePath();
                p.Fill();
                // Fill comes before stroke, so the 0.9 px edge stays visible on top of the fill.
                p.Stroke();
            }
        }

        /// <summary>
        /// Shattered-glass pattern of seven radial cracks with side branches and connecting webs,
        /// all centered on Center. Grow reveals it, and the fragments drift apart as Grow rises.
        /// </summary>
        private class Cracks : VisualElement
        {
            private readonly List<Vector2[]> _mains;
            private readonly List<(Vector2[] pts, float spawn)> _br;
            private readonly List<(Vector2[] pts, float spawn)> _webs;
            private readonly Vector2[] _shift;
            private float _grow;
            private Vector2 _center;
            public float Grow
            {
                set
                {
                    // Changes of 0.001 or less are ignored, which avoids repaints that would look
                    // the same.
                    if (Mathf.Abs(value - _grow) > 0.001f)
                    {
                        _grow = value;
                        this.MarkDirtyRepaint();
                    }
                }
            }
            public Vector2 Center
            {
                // Unlike Grow, every assignment repaints, even when the value has not changed.
                set
                {
                    _center = value;
                    this.MarkDirtyRepaint();
                }
            }
            public Cracks(System.Random rnd)
            {
                _mains = new List<Vector2[]>();
                _br = new List<(Vector2[] pts, float spawn)>();
                _webs = new List<(Vector2[] pts, float spawn)>();
                _shift = new Vector2[7];
                float Rand() => (float)rnd.NextDouble();
                for (int ring = 0; ring < 7; ring++)
                {
                    var m = new List<Vector2> { Vector2.zero };
                    // The seven starting angles are spread evenly over the circle, each with up to
                    // ±0.25 rad of jitter.
                    float ang = ring * Mathf.PI * 2f / 7f + (Rand() - .5f) * .5f;
                    float rr = 0;
                    // Each point is placed at exactly the running length rr from the origin. The
                    // ray stops at the first point at or beyond 430. Steps are at most 48, so
                    // every ray has at least 10 points, the origin included.
                    while (rr < 430f)
                    {
                        float seg = 18 + Rand() * 30;
                        ang += (Rand() - .5f) * .38f;
                        rr += seg;
                        m.Add(new Vector2(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr));
                    }
                    _mains.Add(m.ToArray());
                    // Branch count per ray is 1, 2 or 3. It is 3 only when Rand() is at least
                    // about 0.909.
                    int nb = 1 + (int)(Rand() * 2.2f);
                    for (int b = 0; b < nb; b++)
                    {
                        // The branch start index runs from 1 to Count-2, so a branch never starts
                        // at the center or at the ray's last point.
                        int at = 1 + (int)(Rand() * (m.Count - 2));
                        Vector2 o = m[at];
                        // The branch leaves 0.5–1.0 rad off the radial direction, turning randomly
                        // to either side. It then takes four steps of 20–42 each.
                        float a = Mathf.Atan2(o.y, o.x) + (Rand() < .5f ? 1 : -1) * (.5f + Rand() * .5f);
                        var seg = new List<Vector2> { o };
                        float x = o.x, y = o.y, aa = a;
                        for (int k = 0; k < 4; k++)
                        {
                            float l = 20 + Rand() * 22;
                            aa += (Rand() - .5f) * .6f;
                            x += Mathf.Cos(aa) * l;
                            y += Mathf.Sin(aa) * l;
                            seg.Add(new Vector2(x, y));
                        }
                        // Spawn is the branch start's fraction along its main ray. With point 4 of
                        // a 12-point ray, spawn is 4/12 ≈ 0.33.
                        _br.Add((seg.ToArray(), (float)at / m.Count));
                    }
                    // Per-fragment drift of up to ±3 px on each axis. Draw multiplies it by grow.
                    _shift[ring] = new Vector2((Rand() - .5f) * 6, (Rand() - .5f) * 6);
                }
                // Three web rings join each ray to the next ray's point nearest to radius 55, 120
                // or 210, each radius varied by ±10%. That makes 21 webs. Each web keeps its ring
                // radius as its spawn value.
                foreach (float rOut in new[] { 55f, 120f, 210f })
                {
                    for (int k = 0; k < 7; k++)
                    {
                        Vector2 a = Nearest(_mains[k], rOut * (.9f + Rand() * .2f));
                        Vector2 b = Nearest(_mains[(k + 1) % 7], rOut * (.9f + Rand() * .2f));
                        Vector2 mid = (a + b) / 2 + new Vector2((Rand() - .5f) * 18, (Rand() - .5f) * 18);
                        _webs.Add((new[] { a, mid, b }, rOut));
                    }
                }
                this.generateVisualContent += Draw;
            }
            /// <summary>
            /// Returns the point whose distance from the origin is closest to r. On ties, the
            /// earliest point wins. The array must not be empty, because pts[0] is read first.
            /// </summary>
            private static Vector2 Nearest(Vector2[] pts, float r)
            {
                Vector2 best = pts[0];
                float bd = float.MaxValue;
                foreach (var p in pts)
                {
                    float d = Mathf.Abs(p.magnitude - r);
                    if (d < bd)
                    {
                        bd = d;
                        best = p;
                    }
                }
                return best;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                Painter2D p = ctx.painter2D;
                // Geometry is stored around (0,0). Every point is offset by Center when it is
                // drawn.
                Vector2 C = _center;
                float grow = _grow;
                // First pass: seven faint wedges, each filling the area between ray i and ray i+1.
                // Each wedge uses the full ray length regardless of grow, shifted by its drift.
                p.fillColor = new Color(1, 1, 1, .07f);
                for (int i = 0; i < 7; i++)
                {
                    Vector2[] outer = _mains[i];
                    Vector2[] inner = _mains[(i + 1) % 7];
                    Vector2 o2 = C + _shift[i] * grow;
                    p.BeginPath();
                    p.MoveTo(o2);
                    foreach (Vector2 q in outer)
                    {
                        p.LineTo(o2 + q);
                    }
                    for (int k = inner.Length - 1; k >= 0; k--)
                    {
                        p.LineTo(o2 + inner[k]);
                    }
                    p.ClosePath();
                    p.Fill();
                }
                foreach ((Vector2[] pts, float spawn) in _webs)
                {
                    // Webs wait until the growing crack front, at grow times 480, passes their
                    // ring radius, then fade in over the next 60 units of that front.
                    float t = Mathf.Clamp01((grow * 480f - spawn) / 60f);
                    Tapered(p, C, pts, 1.4f, .8f, t, new Color(.06f, .06f, .08f, .8f));
                }
                foreach (Vector2[] pts in _mains)
                {
                    // Main rays reveal directly with grow. Drawing them after the webs, and the
                    // branches after them, puts branches on top.
                    Tapered(p, C, pts, 3.2f, .5f, grow, new Color(.06f, .06f, .08f, .92f));
                }
                foreach ((Vector2[] pts, float spawn) in _br)
                {
                    // A branch starts once grow passes its spawn and completes 0.4 later. With
                    // spawn 0.33, it appears at grow 0.33 and is whole at 0.73.
                    Tapered(p, C, pts, 1.6f, .4f, Mathf.Clamp01((grow - spawn) * 2.5f), new Color(.06f, .06f, .08f, .85f));
                }
            }
            /// <summary>
            /// Draws a polyline as tapered quads, revealing n*grow segments. Each segment gets a
            /// faint light strip 0.2–1.2 px to one side, then the dark body on top. A white dot
            /// marks the tip while the last visible segment is partial.
            /// </summary>
            private static void Tapered(Painter2D p, Vector2 C, Vector2[] pts, float w0, float w1, float grow, Color col)
            {
                int n = pts.Length - 1;
                float show = n * grow;
                if (show <= 0)
                {
                    return;
                }
                for (int i = 0; i < n; i++)
                {
                    // With n 10 and grow 0.35, show is 3.5. Segments 0–2 are drawn whole, segment
                    // 3 is drawn at half length, and the loop ends at segment 4.
                    float f = Mathf.Min(1f, show - i);
                    if (f <= 0)
                    {
                        break;
                    }
                    Vector2 a = C + pts[i];
                    Vector2 b = C + pts[i] + (pts[i + 1] - pts[i]) * f;
                    // Width falls linearly from w0 at the first point to w1 at the last. u is the
                    // width at the partial end b, so the taper stays continuous across segments.
                    float w = w0 + (w1 - w0) * (i / (float)n);
                    float u = w0 + (w1 - w0) * ((i + f) / n);
                    Vector2 nrm = b - a;
                    float len = nrm.magnitude;
                    // Near-zero segments are skipped, because normalizing them would divide by
                    // almost nothing.
                    if (len < .01f)
                    {
                        continue;
                    }
                    nrm = new Vector2(-nrm.y, nrm.x) / len;
                    p.fillColor = new Color(1, 1, 1, .55f);
                    p.BeginPath();
                    p.MoveTo(a + nrm * (w / 2 + 1.2f));
                    p.LineTo(b + nrm * (u / 2 + 1.2f));
                    p.LineTo(b + nrm * (u / 2 + .2f));
                    p.LineTo(a + nrm * (w / 2 + .2f));
                    p.ClosePath();
                    p.Fill();
                    p.fillColor = col;
                    p.BeginPath();
                    p.MoveTo(a + nrm * w / 2);
                    p.LineTo(b + nrm * u / 2);
                    p.LineTo(b - nrm * u / 2);
                    p.LineTo(a - nrm * w / 2);
                    p.ClosePath();
                    p.Fill();
                    if (f < 1)
                    {
                        p.fillColor = new Color(1, 1, 1, .9f);
                        p.BeginPath();
                        p.Arc(b, 2.5f, new Angle(0), new Angle(360));
                        p.ClosePath();
                        p.Fill();
                    }
                }
            }
        }

        /// <summary>
        /// 100x80 absolutely positioned fire. Nothing moves unless the caller keeps writing T, and
        /// each write repaints.
        /// </summary>
        private class Flame : VisualElement
        {
            private float _t;
            public float T { set { _t = value; this.MarkDirtyRepaint(); } }
            private readonly float[] _x = new float[8];
            private readonly float[] _ph = new float[8];
            private readonly float[] _sp = new float[8];
            private readonly float[] _h = new float[8];
            private readonly float[] _w = new float[8];
            public Flame(System.Random rnd)
            {
                this.style.position = Position.Absolute;
                this.style.width = 100f;
                this.style.height = 80f;
                for (int i = 0; i < 8; i++)
                {
                    // Eight tongues spaced 8 apart, with x between 22 and 86. Each tongue has a
                    // random phase in 0..2π, a speed of 6–11, a height of 18–34 and a width of
                    // 7–12.
                    _x[i] = 22f + i * 8f + (float)rnd.NextDouble() * 4f;
                    _ph[i] = (float)rnd.NextDouble() * 6.28f;
                    _sp[i] = 6f + (float)rnd.NextDouble() * 5f;
                    _h[i] = 18f + (float)rnd.NextDouble() * 16f;
                    _w[i] = 7f + (float)rnd.NextDouble() * 5f;
                }
                this.generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                Painter2D p = ctx.painter2D;
                float baseY = 70f;
                // Glow discs at (50,70) are drawn from the largest radius (46) to the smallest
                // (11.5). Alpha rises from 0.04 on the outermost to 0.145 on the innermost, so the
                // smaller, brighter discs stack on top.
                for (int i = 4; i >= 1; i--)
                {
                    float t = i / 4f;
                    p.fillColor = new Color(1f, 0.6f, 0.2f, 0.14f * (1 - t) + 0.04f);
                    p.BeginPath();
                    p.Arc(new Vector2(50, baseY), 46f * t, new Angle(0), new Angle(360));
                    p.ClosePath();
                    p.Fill();
                }
                for (int i = 0; i < 8; i++)
                {
                    float sway = Mathf.Sin(_t * _sp[i] + _ph[i]);
                    float flick = Mathf.Sin(_t * _sp[i] * 1.9f + _ph[i] * 2);
                    // Flicker runs at 1.9 times the sway speed and scales height between 70% and
                    // 100% of the tongue's base height.
                    float h = _h[i] * (0.7f + 0.3f * (0.5f + 0.5f * flick));
                    float x = _x[i] + sway * 2.5f;
                    // Layers run from the tall, wide red outer layer to the short near-white core.
                    // Drawing them in array order leaves the core on top.
                    foreach ((Color col, float f) in LAY)
                    {
                        float fh = h * f + 2f;
                        // Half-width scales with the layer factor. At 1.0 it is the full stored
                        // width, and at 0.16 it is about 0.45 of it.
                        float half = _w[i] * (0.35f + 0.65f * f);
                        p.fillColor = col;
                        p.BeginPath();
                        p.MoveTo(new Vector2(x - half, baseY + 3f));
                        // Two Bezier halves meet at a tip shifted by 5 times the sway. The base
                        // sits 3 px below baseY, so each layer's bottom overlaps the glow.
                        p.BezierCurveTo(new Vector2(x - half, baseY - fh * 0.45f), new Vector2(x + sway * 3f - half * 0.2f, baseY - fh * 0.8f), new Vector2(x + sway * 5f, baseY - fh));
                        p.BezierCurveTo(new Vector2(x + sway * 3f + half * 0.2f, baseY - fh * 0.8f), new Vector2(x + half, baseY - fh * 0.45f), new Vector2(x + half, baseY + 3f));
                        p.ClosePath();
                        p.Fill();
                    }
                }
            }
            /// <summary>
            /// Pairs a color with a height and width factor, per flame layer.
            /// </summary>
            private static readonly (Color, float)[] LAY = new[]
            {
                (new Color(1.0f, 0.16f, 0.02f, 0.45f), 1.00f),
                (new Color(1.0f, 0.43f, 0.04f, 0.70f), 0.82f),
                (new Color(1.0f, 0.67f, 0.12f, 0.85f), 0.62f),
                (new Color(1.0f, 0.88f, 0.35f, 0.90f), 0.40f),
                (new Color(1.0f, 1.00f, 0.88f, 0.85f), 0.16f),
            };
        }

        /// <summary>
        /// Crack overlay stretched over its parent. It reveals with Grow and, once fully grown,
        /// pulses its tint on a self-scheduled repaint loop.
        /// </summary>
        private class CardCracks : VisualElement
        {
            private readonly Vector2[][] _lines;
            private float _grow;
            public float Grow
            {
                set
                {
                    if (Mathf.Abs(value - _grow) > 0.001f)
                    {
                        _grow = value;
                        this.MarkDirtyRepaint();
                    }
                }
            }
            /// <summary>
            /// Only an actual color change triggers a repaint.
            /// </summary>
            private Color _c = Color.white;
            public Color Tint
            {
                set
                {
                    if (value != _c)
                    {
                        _c = value;
                        this.MarkDirtyRepaint();
                    }
                }
            }
            /// <summary>
            /// Captured at construction, so the pulse phase counts from the element's creation.
            /// </summary>
            private readonly float _t0 = Time.realtimeSinceStartup;
            public CardCracks(System.Random rnd)
            {
                this.style.position = Position.Absolute;
                this.style.left = 0;
                this.style.top = 0;
                this.style.right = 0;
                this.style.bottom = 0;
                var lines = new List<Vector2[]>();
                for (int ring = 0; ring < 6; ring++)
                {
                    // All lines start at the fixed local point (52,75). Six rays are spaced 60°
                    // apart with up to ±0.3 rad of jitter, and each ends at the first point at or
                    // beyond radius 110.
                    var main = new List<Vector2> { new Vector2(52, 75) };
                    float ang = ring * Mathf.PI / 3f + ((float)rnd.NextDouble() - .5f) * .6f;
                    float r = 0;
                    while (r < 110f)
                    {
                        float seg = 12 + (float)rnd.NextDouble() * 16f;
                        ang += ((float)rnd.NextDouble() - .5f) * .7f;
                        r += seg;
                        main.Add(new Vector2(52 + Mathf.Cos(ang) * r, 75 + Mathf.Sin(ang) * r));
                    }
                    lines.Add(main.ToArray());
                    // Up to two branches per ray, each only when the ray has more than three
                    // points. rnd.Next(Count-2) gives 0..Count-3, so the start index runs from 1
                    // to Count-2.
                    for (int b = 0; b < 2 && main.Count > 3; b++)
                    {
                        int at = 1 + rnd.Next(main.Count - 2);
                        var seg = new List<Vector2> { main[at] };
                        float a = Mathf.Atan2(main[at].y - 75, main[at].x - 52) + (rnd.Next(2) == 0 ? 1 : -1) * (.5f + (float)rnd.NextDouble() * .5f);
                        float acc = 0;
                        while (acc < 26f)
                        {
                            float seg2 = 7 + (float)rnd.NextDouble() * 9;
                            a += ((float)rnd.NextDouble() - .5f) * .6f;
                            acc += seg2;
                            seg.Add(seg[seg.Count - 1] + new Vector2(Mathf.Cos(a) * seg2, Mathf.Sin(a) * seg2));
                        }
                        // Branches are stored as separate lines. They reveal by _grow from their
                        // own start point, not after the main ray reaches that point.
                        lines.Add(seg.ToArray());
                    }
                }
                _lines = lines.ToArray();
                this.generateVisualContent += ctx =>
                {
                    if (_grow <= 0)
                    {
                        return;
                    }
                    Painter2D p = ctx.painter2D;
                    p.lineCap = LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    // Once fully grown, the tint alpha factor swings between 0.5 and 1.0 at 14
                    // rad/s. Before then it stays at 1.
                    float pulse = _grow >= 1f ? 0.75f + 0.25f * Mathf.Sin((Time.realtimeSinceStartup - _t0) * 14f) : 1f;
                    var tips = new List<Vector2>();
                    for (int pass = 0; pass < 3; pass++)
                    {
                        // Three strokes per line: a 6 px dark shadow, a 4 px tinted glow, and a
                        // 1.4 px core lightened by 0.45 per channel, capped at 1.
                        p.strokeColor = pass == 0 ? new Color(0, 0, 0, 0.55f) : pass == 1 ? new Color(_c.r, _c.g, _c.b, 0.55f * pulse) : new Color(Mathf.Min(1, _c.r + 0.45f), Mathf.Min(1, _c.g + 0.45f), Mathf.Min(1, _c.b + 0.45f), 0.95f);
                        p.lineWidth = pass == 0 ? 6f : pass == 1 ? 4f : 1.4f;
                        foreach (Vector2[] line in _lines)
                        {
                            // A 5-point line at grow 0.6 has show 2.4. It is drawn through points
                            // 1 and 2, plus 40% of the way to point 3. Past grow 1, the index
                            // checks clamp the tip to the last point.
                            float show = (line.Length - 1) * _grow;
                            int whole = (int)show;
                            float frac = show - whole;
                            p.BeginPath();
                            p.MoveTo(line[0]);
                            Vector2 tip;
                            for (int i = 1; i <= whole && i < line.Length; i++)
                            {
                                p.LineTo(line[i]);
                            }
                            tip = line[Mathf.Min(whole, line.Length - 1)];
                            if (whole + 1 < line.Length)
                            {
                                tip = Vector2.Lerp(line[whole], line[whole + 1], frac);
                                p.LineTo(tip);
                            }
                            p.Stroke();
                            // Tips are collected on the last pass only, so each line contributes
                            // one dot while growth is unfinished.
                            if (pass == 2 && _grow < 1f)
                            {
                                tips.Add(tip);
                            }
                        }
                    }
                    p.fillColor = new Color(1, 1, 1, .9f);
                    foreach (Vector2 t in tips)
                    {
                        p.BeginPath();
                        p.Arc(t, 2.2f, new Angle(0), new Angle(360));
                        p.Fill();
                    }
                    // Each fully grown repaint schedules the next one about 16 ms later, which
                    // keeps the pulse moving. The loop ends when the element leaves its panel or
                    // Grow drops below 1.
                    if (_grow >= 1f && this.panel != null)
                    {
                        this.schedule.Execute(() => this.MarkDirtyRepaint()).ExecuteLater(16);
                    }
                };
            }
        }

        /// <summary>
        /// Progress ring: a light grey full circle with a colored arc over it, covering frac of the
        /// turn. Values outside 0..1 are clamped.
        /// </summary>
        private class Ring : VisualElement
        {
            private readonly float _f;
            private readonly Color _c;
            public Ring(float frac, Color c, float size)
            {
                _f = Mathf.Clamp01(frac);
                _c = c;
                this.style.width = size;
                this.style.height = size;
                this.style.alignItems = Align.Center;
                this.style.justifyContent = Justify.Center;
                this.generateVisualContent += Draw;
            }
            private void Draw(MeshGenerationContext ctx)
            {
                Painter2D p = ctx.painter2D;
                Rect r = this.contentRect;
                Vector2 c = new Vector2(r.width / 2f, r.height / 2f);
                // The 4 px inset keeps the 7 px stroke, which extends 3.5 px outward, inside the
                // content rect.
                float rad = Mathf.Min(r.width, r.height) / 2f - 4f;
                p.lineWidth = 7f;
                p.lineCap = LineCap.Round;
                p.strokeColor = new Color(0.89f, 0.9f, 0.92f);
                p.BeginPath();
                p.Arc(c, rad, new Angle(0), new Angle(360));
                p.Stroke();
                if (_f > 0)
                {
                    p.strokeColor = _c;
                    p.BeginPath();
                    // The arc starts at -90°, the top, and runs clockwise. A frac of 0.25 goes
                    // from the top to the right-hand side. Zero draws only the grey track.
                    p.Arc(c, rad, new Angle(-90), new Angle(-90 + 360 * _f));
                    p.Stroke();
                }
            }
        }

        /// <summary>
        /// Full-size overlay that hands its painter and current layout size to the Draw delegate.
        /// Assigning Draw does not repaint; the owner must call MarkDirtyRepaint.
        /// </summary>
        private sealed class FxCanvas : VisualElement
        {
            public System.Action<Painter2D, float, float> Draw;

            public FxCanvas()
            {
                // Ignoring picking lets pointer events pass through to the elements underneath.
                this.pickingMode = PickingMode.Ignore;
                this.style.position = Position.Absolute;
                this.style.left = 0;
                this.style.top = 0;
                this.style.right = 0;
                this.style.bottom = 0;
                this.generateVisualContent += ctx =>
                {
                    // Skips drawing when there is no delegate, or before layout has given the
                    // element a width.
                    if (Draw != null && this.layout.width > 0)
                    {
                        Draw(ctx.painter2D, this.layout.width, this.layout.height);
                    }
                };
            }
        }

        private struct TutStep
        {
            public string target;
            public string title;
            public string text;
            public bool free;
            // 안내 표의 이름: msg는 본문, hl은 강조할 요소
            public string msg { set { text = value; } }
            public string hl { set { target = value; } }
            public bool pulse;
            public int iconMode;
            /// <summary>
            /// Sets target, title, text and free. The write-only msg and hl let object initializers
            /// fill text and target under other names.
            /// </summary>
            public TutStep(string t, string h, string b, bool f = false)
            {
                target = t;
                title = h;
                text = b;
                free = f;
            }
        }

        private partial class PriceChart : VisualElement
        {
            /// <summary>
            /// Holds the row, history and tint given to the constructor. The history array is a
            /// reference, so later changes the caller makes to it are seen here.
            /// </summary>
            private readonly MarketRow _row;
            private readonly long[] _hist;
            private readonly Color _tint;
            /// <summary>
            /// Starts empty and can be set only inside this class.
            /// </summary>
            public string Range { get; private set; } = "";
            public PriceChart(MarketRow row, long[] hist, Color tint)
            {
                _row = row;
                _hist = hist;
                _tint = tint;
                // Adds the "chart" USS class, so stylesheets can size and style the element.
                this.AddToClassList("chart");
                this.generateVisualContent += Draw;
            }
        }
    }
}
