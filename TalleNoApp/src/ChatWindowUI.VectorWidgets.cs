/*
 * Vector-drawn widgets nested inside ChatWindowUI for the chat window's decorations, price chart,
 * popup card and toast data. Most of them paint through the MeshGenerationContext's painter2D in a
 * Draw callback, in local coordinates where y grows downward. Widgets with a Tint setter store the
 * new color and call MarkDirtyRepaint, so the next repaint draws with it. ItemPop sends added
 * children into an inner scroll view. ToastLine only carries data.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// Price history line over the item's base price; the area above the base
        /// line is shaded red, below it blue, and the latest point gets a dot.
        private partial class PriceChart : VisualElement
        {
            /// <summary>
            /// Plots _hist against _row.basePrice inside padded bounds. hist[0] is read
            /// unconditionally, so the history must hold at least one entry.
            /// </summary>
            private void Draw(MeshGenerationContext ctx)
            {
                Rect r = contentRect;
                // Below 10px in either dimension nothing is drawn. The 26px of vertical padding
                // would leave little or negative height for the plot.
                if (r.width < 10f || r.height < 10f) return;
                var p = ctx.painter2D;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;
                // Reading the field once keeps every helper below on the same array.
                long[] hist = _hist;
                long lo = long.MaxValue, hi = long.MinValue;
                foreach (long v in hist)
                {
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }
                // Widening the range to include the base price keeps the dashed base line inside
                // the plot, even when every sample sits above or below it.
                lo = System.Math.Min(lo, _row.basePrice);
                hi = System.Math.Max(hi, _row.basePrice);
                // A flat range would make Y divide by zero. If every value and the base are 500,
                // lo becomes 499 and hi 501, so 500 is drawn at mid-height.
                if (hi == lo) { hi++; lo--; }
                const float padT = 12f, padB = 14f, padL = 6f, padR = 6f;
                float w = r.width - padL - padR;
                float ht = r.height - padT - padB;
                // Y maps hi to the top padding and lo to the bottom of the plot. With hi 200, lo
                // 100 and ht 100, the value 150 gives 12 + 50 = 62.
                float Y(long v) => padT + (float)(hi - v) / (hi - lo) * ht;
                // X spreads the samples evenly, so five points over w 100 put index 2 at padL +
                // 50. A single sample is placed at the right edge.
                float X(int i) => padL + (hist.Length == 1 ? w : w * i / (hist.Length - 1));

                // Faint horizontal grid.
                p.strokeColor = new Color(0f, 0f, 0f, 0.05f);
                p.lineWidth = 1f;
                // Draws four lines, k = 0..3, at the top, the thirds and the bottom of the plot
                // area.
                for (int k = 0; k <= 3; k++)
                {
                    float gy = padT + ht * k / 3f;
                    p.BeginPath();
                    p.MoveTo(new Vector2(padL, gy));
                    p.LineTo(new Vector2(padL + w, gy));
                    p.Stroke();
                }

                // Dashed base-price line.
                float baseY = Y(_row.basePrice);
                p.strokeColor = new Color(0f, 0f, 0f, 0.22f);
                p.lineWidth = 1f;
                // Each dash is 4px long and starts every 8px. The last one is clipped to the right
                // edge.
                for (float x = padL; x < padL + w; x += 8f)
                {
                    p.BeginPath();
                    p.MoveTo(new Vector2(x, baseY));
                    p.LineTo(new Vector2(Mathf.Min(x + 4f, padL + w), baseY));
                    p.Stroke();
                }

                // Area clamps each sample to baseY and starts and ends the path on the base line
                // at the first and last X. With above set, only the parts above the line enclose
                // area; otherwise only the parts below do. Samples on the other side collapse onto
                // the line.
                void Area(Color fill, bool above)
                {
                    p.fillColor = fill;
                    p.BeginPath();
                    p.MoveTo(new Vector2(X(0), baseY));
                    for (int i = 0; i < hist.Length; i++)
                    {
                        float y = Y(hist[i]);
                        p.LineTo(new Vector2(X(i), above ? Mathf.Min(y, baseY) : Mathf.Max(y, baseY)));
                    }
                    p.LineTo(new Vector2(X(hist.Length - 1), baseY));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
                // Smaller y means a larger price, so the red fill marks prices over the base and
                // the blue fill marks prices under it.
                Area(new Color(0.88f, 0.22f, 0.22f, 0.12f), true);
                Area(new Color(0.18f, 0.5f, 0.98f, 0.12f), false);

                // Price line.
                p.strokeColor = _tint;
                p.lineWidth = 2f;
                p.BeginPath();
                // The line is stroked after both fills so it sits on top of them.
                p.MoveTo(new Vector2(X(0), Y(hist[0])));
                for (int i = 1; i < hist.Length; i++) p.LineTo(new Vector2(X(i), Y(hist[i])));
                p.Stroke();

                // Latest point.
                var last = new Vector2(X(hist.Length - 1), Y(hist[hist.Length - 1]));
                void Dot(Color col, float rad)
                {
                    p.fillColor = col;
                    p.BeginPath();
                    p.Arc(last, rad, new Angle(0f), new Angle(360f), ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
                // A white disc of radius 3.2 with a tint disc of radius 2 drawn over it leaves a
                // 1.2px white ring around the latest point.
                Dot(Color.white, 3.2f);
                Dot(_tint, 2f);
            }
        }

        /// Popup card whose children go into an inner vertical scroll view.
        private class ItemPop : VisualElement
        {
            private readonly ScrollView _sv = new ScrollView(ScrollViewMode.Vertical);

            /// <summary>
            /// The scroll view can grow and shrink, and minHeight 0 lets it get smaller than its
            /// content, so long content scrolls instead of stretching the card. Overflow hidden on
            /// the outer element clips anything that still spills.
            /// </summary>
            public ItemPop()
            {
                _sv.style.flexGrow = 1f;
                _sv.style.flexShrink = 1f;
                _sv.style.minHeight = 0f;
                _sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                style.overflow = Overflow.Hidden;
                _sv.AddToClassList("pop-card");
                // Only the outer element ignores pointer picks. The scroll view keeps its own
                // picking mode.
                pickingMode = PickingMode.Ignore;
                _sv.style.marginLeft = 20f;
                _sv.style.marginRight = 20f;
                _sv.style.marginTop = 16f;
                _sv.style.marginBottom = 26f;
                var inner = _sv.contentContainer;
                inner.style.paddingLeft = 14f;
                inner.style.paddingRight = 14f;
                inner.style.paddingTop = 12f;
                inner.style.paddingBottom = 12f;
                // hierarchy.Add attaches the scroll view directly. A plain Add would go through
                // the contentContainer override below and try to put the scroll view inside
                // itself.
                hierarchy.Add(_sv);
            }

            /// <summary>
            /// Children added from outside land in the scroll view's content, so they get its
            /// padding and scrolling.
            /// </summary>
            public override VisualElement contentContainer => _sv.contentContainer;
        }

        /// Small filled triangle pointing up or down.
        private class Pointer : VisualElement
        {
            private readonly bool _down;
            private Color _c = new Color(1f, 0.85f, 0.3f);

            /// <summary>
            /// The setter returns early when the color is unchanged, so no redundant repaint is
            /// requested.
            /// </summary>
            public Color Tint
            {
                set
                {
                    if (value == _c) return;
                    _c = value;
                    MarkDirtyRepaint();
                }
            }

            public Pointer(bool down)
            {
                _down = down;
                // The 16 by 10 size matches the fixed coordinates Draw uses.
                style.width = 16f;
                style.height = 10f;
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                p.fillColor = _c;
                p.BeginPath();
                // When _down is true, the base runs along y = 10 and the apex sits at y = 0, the
                // top centre. When false, the two are swapped.
                float baseY = _down ? 10f : 0f;
                float tipY = _down ? 0f : 10f;
                p.MoveTo(new Vector2(0f, baseY));
                p.LineTo(new Vector2(16f, baseY));
                p.LineTo(new Vector2(8f, tipY));
                p.ClosePath();
                p.Fill(FillRule.NonZero);
            }
        }

        private struct ToastLine
        {
            public string text;
            public Color color;
            public string id;
            public bool rainbow;

            /// <summary>
            /// itemId and rainbow are optional and default to null and false.
            /// </summary>
            public ToastLine(string t, Color c, string itemId = null, bool rainbow = false)
            {
                text = t;
                color = c;
                id = itemId;
                this.rainbow = rainbow;
            }
        }

        /// Vector app icon: yellow rounded square with a dark speech bubble and a
        /// yellow mark inside it.
        private class AppIconArt : VisualElement
        {
            public AppIconArt()
            {
                AddToClassList("login-icon");
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext ctx)
            {
                Rect r = contentRect;
                // Shapes are laid out on a 256-unit grid scaled by u to the smaller side. A 64px
                // element gives u = 0.25. Drawing starts at the top-left, so a non-square rect
                // leaves unused space on its longer side.
                float size = Mathf.Min(r.width, r.height);
                if (size < 8f) return;
                float u = size / 256f;
                Vector2 P(float x, float y) => new Vector2(x * u, y * u);
                var p = ctx.painter2D;
                float corner = 56f * u;
                var yellow = new Color32(254, 229, 0, 255);

                p.fillColor = yellow;
                p.BeginPath();
                // The square is traced as straight edges joined by 90-degree arcs of radius 56
                // units, one per corner. The arcs run clockwise from 270 degrees at the top-right
                // corner round to the top-left.
                p.MoveTo(P(56f, 0f));
                p.LineTo(P(200f, 0f));
                p.Arc(P(200f, 56f), corner, new Angle(270f), new Angle(360f), ArcDirection.Clockwise);
                p.LineTo(P(256f, 200f));
                p.Arc(P(200f, 200f), corner, new Angle(0f), new Angle(90f), ArcDirection.Clockwise);
                p.LineTo(P(56f, 256f));
                p.Arc(P(56f, 200f), corner, new Angle(90f), new Angle(180f), ArcDirection.Clockwise);
                p.LineTo(P(0f, 56f));
                p.Arc(P(56f, 56f), corner, new Angle(180f), new Angle(270f), ArcDirection.Clockwise);
                p.ClosePath();
                p.Fill(FillRule.NonZero);
                // This stroke outlines the same path that was just filled, giving a slightly
                // darker rim.
                p.strokeColor = new Color32(224, 200, 0, 255);
                p.lineWidth = 3f * u;
                p.Stroke();

                // Speech bubble body.
                p.fillColor = new Color32(60, 30, 30, 255);
                p.BeginPath();
                // An ellipse centred at (128, 123) with radii 88 and 65 is approximated by 49
                // points. The last point repeats the first.
                for (int i = 0; i <= 48; i++)
                {
                    float a = i / 48f * Mathf.PI * 2f;
                    Vector2 pt = P(128f + Mathf.Cos(a) * 88f, 123f + Mathf.Sin(a) * 65f);
                    if (i == 0) p.MoveTo(pt);
                    else p.LineTo(pt);
                }
                p.ClosePath();
                p.Fill(FillRule.NonZero);

                // Bubble tail.
                p.BeginPath();
                p.MoveTo(P(78f, 160f));
                p.LineTo(P(58f, 206f));
                p.LineTo(P(116f, 180f));
                p.ClosePath();
                p.Fill(FillRule.NonZero);

                // Mark inside the bubble.
                p.strokeColor = yellow;
                p.lineCap = LineCap.Round;
                p.lineWidth = 14f * u;
                p.BeginPath();
                p.MoveTo(P(96f, 160f));
                p.LineTo(P(154f, 102f));
                p.Stroke();
                p.lineWidth = 13f * u;
                p.BeginPath();
                p.Arc(P(116f, 138f), 57f * u, new Angle(-105f), new Angle(15f), ArcDirection.Clockwise);
                p.Stroke();
            }
        }

        /// Radial burst of n wedge rays, fading towards the rim.
        private class Rays : VisualElement
        {
            /// <summary>
            /// R is half the element's side, so the element measures 1800 by 1800 and the centre
            /// sits at (R, R).
            /// </summary>
            public const float R = 900f;
            private readonly int _n;
            private readonly float _alpha;
            private Color _c;

            /// <summary>
            /// Unlike Pointer and Glow, this setter repaints even when the color is unchanged.
            /// </summary>
            public Color Tint
            {
                set
                {
                    _c = value;
                    MarkDirtyRepaint();
                }
            }

            public Rays(int n, float alpha, Color c)
            {
                _n = n;
                _alpha = alpha;
                _c = c;
                style.width = R * 2f;
                style.height = R * 2f;
                generateVisualContent += Draw;
            }

            /// <summary>
            /// Each of the 14 rings is 620/14 units thick, except the last, which reaches all the
            /// way to R. Alpha stays at _alpha for rings 0 to 2 (f &lt; 0.2), then follows (1 - f)
            /// / 0.8 * 0.85. Ring 3 gives about 0.84 * _alpha, ring 7 (f = 0.5) gives 0.53 *
            /// _alpha, and ring 13 gives 0.08 * _alpha.
            /// </summary>
            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                var center = new Vector2(R, R);
                float step = 360f / _n;
                const int rings = 14;
                for (int ring = 0; ring < rings; ring++)
                {
                    float inner = 620f * ring / rings;
                    float outer = ring == rings - 1 ? R : 620f * (ring + 1) / rings;
                    float f = ring / (float)rings;
                    float a = _alpha * (f < 0.2f ? 1f : (1f - f) / 0.8f * 0.85f);
                    p.fillColor = new Color(_c.r, _c.g, _c.b, a);
                    for (int i = 0; i < _n; i++)
                    {
                        float from = i * step;
                        // Each ray covers 42% of its angular step. With 12 rays the step is 30
                        // degrees, so each wedge spans 12.6 degrees.
                        float to = from + step * 0.42f;
                        p.BeginPath();
                        // The outer arc runs clockwise and the inner arc returns counterclockwise,
                        // enclosing one band segment of the wedge. In ring 0 the inner radius is
                        // 0, so the segment becomes a pie slice.
                        p.Arc(center, outer, new Angle(from), new Angle(to), ArcDirection.Clockwise);
                        p.Arc(center, inner, new Angle(to), new Angle(from), ArcDirection.CounterClockwise);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
            }
        }

        /// Soft round glow built from stacked translucent discs.
        private class Glow : VisualElement
        {
            public const float R = 170f;
            private Color _c;
            private readonly float _alpha;

            public Color Tint
            {
                set
                {
                    if (value == _c) return;
                    _c = value;
                    MarkDirtyRepaint();
                }
            }

            public Glow(Color c, float alpha)
            {
                _c = c;
                _alpha = alpha;
                style.width = R * 2f;
                style.height = R * 2f;
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                var center = new Vector2(R, R);
                const int layers = 12;
                // The discs are drawn largest first, with radii R down to R/12, so each smaller
                // disc stacks on top and opacity builds toward the centre. The color shifts toward
                // white as the discs shrink.
                for (int i = layers; i >= 1; i--)
                {
                    float f = i / (float)layers;
                    Color col = Color.Lerp(_c, Color.white, 1f - f);
                    // The per-layer alpha is _alpha * (1 - f)^2 * 3 / 12. The outermost disc (f =
                    // 1) is fully transparent, and the innermost (f = 1/12) gets about 0.21 *
                    // _alpha.
                    p.fillColor = new Color(col.r, col.g, col.b, _alpha * (1f - f) * (1f - f) / layers * 3f);
                    p.BeginPath();
                    p.Arc(center, R * f, new Angle(0f), new Angle(360f), ArcDirection.Clockwise);
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }
        }

        /// Four-pointed white sparkle.
        private class Spark : VisualElement
        {
            private readonly float _s;

            public Spark(float s)
            {
                _s = s;
                // A side of 4.4 * s fits arms of length 2.2 * s on each side of the centre.
                float side = s * 4.4f;
                style.width = side;
                style.height = side;
                generateVisualContent += Draw;
            }

            private void Draw(MeshGenerationContext ctx)
            {
                var p = ctx.painter2D;
                var center = new Vector2(_s * 2.2f, _s * 2.2f);
                p.fillColor = Color.white;
                p.BeginPath();
                // Even vertices sit at radius 2.2 * s at 0, 90, 180 and 270 degrees, and odd
                // vertices at 0.35 * s on the diagonals, forming a four-pointed star. With s = 10
                // the box is 44px, the tips are 22px from the centre and the waist points 3.5px.
                for (int i = 0; i < 8; i++)
                {
                    float rad = i % 2 == 1 ? _s * 0.35f : _s * 2.2f;
                    float a = i * Mathf.PI / 4f;
                    Vector2 pt = center + new Vector2(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad);
                    if (i == 0) p.MoveTo(pt);
                    else p.LineTo(pt);
                }
                p.ClosePath();
                p.Fill(FillRule.NonZero);
            }
        }
    }
}
