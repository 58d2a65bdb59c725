/*
 * Skins a chat bubble by rarity tier: it sets the bubble's border widths, corner radii and border
 * colors inline, and it returns an absolutely positioned overlay whose generateVisualContent
 * callback paints extra decoration with Painter2D. SkinBubble is the entry point. It clamps the
 * tier, calls SkinBorder (which hands tiers 6 and 7 to SkinTick), queues tier 6 and 7 bubbles in
 * _rainbow, and hooks geometry changes to repaint the overlay. On each repaint, DrawSkin gets the
 * bubble's rect from ReelLocal. It then draws glow rings, an inner stroke and mimic teeth, and,
 * only for ungrouped bubbles, species ornaments and tier sparkles. The overlay is created with
 * display None.
 */
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>给气泡套皮肤：边宽 / 边色 / 圆角，返回不挡交互的装饰层</summary>
        VisualElement SkinBubble(VisualElement row, Label bub, string sp, int r, bool mine, bool grouped)
        {
            // Out-of-range rarity snaps to the ends: r = 9 gives 7 and r = -2 gives 0. From here
            // on t is always 0..7, which also keeps the SkinTcol[t] lookup in DrawSkin within
            // 0..7.
            int t = Mathf.Clamp(r, 0, 7);
            // Border width by tier: 0 gives 1, 1 gives 1.5, 2 through 6 give 2, and 7 gives 2.5.
            float bw = t == 0 ? 1f : t == 1 ? 1.5f : t == 7 ? 2.5f : 2f;
            bub.style.borderTopWidth = bub.style.borderBottomWidth
                = bub.style.borderLeftWidth = bub.style.borderRightWidth = bw;
            // 描边两侧加回：max-width = 250 - 2*bw - 6px
            bub.style.maxWidth = 250 - bw * 2 - 6;
            // Every tier gets the same 8 px corner radius, so DrawSkin's rounded paths can assume
            // 8 as the base radius.
            bub.style.borderTopLeftRadius = bub.style.borderTopRightRadius
                = bub.style.borderBottomLeftRadius = bub.style.borderBottomRightRadius = 8f;
            SkinBorder(bub, t);
            // Only the animated tiers are queued. The last tuple value matches the SkinTick mode
            // that SkinBorder picks for the same tier (6 uses 4, 7 uses 3).
            if (t == 6) _rainbow.Add((bub, -1f, 4));
            else if (t == 7) _rainbow.Add((bub, -1f, 3));
            bool full = !grouped;                  // 非聚合时才画物种饰与 Tick 装饰

            // Ignoring picking lets clicks and hovers pass through the decoration to the bubble
            // underneath.
            var deco = new VisualElement(); deco.pickingMode = PickingMode.Ignore;
            // Absolute position keeps the overlay out of the row's layout. It stays invisible
            // until something changes its display.
            deco.style.position = Position.Absolute; deco.style.display = DisplayStyle.None;
            // The lambda calls ReelLocal at paint time, so the rect reflects current layout. sp,
            // t, mine, full and bw are fixed at skinning time.
            deco.generateVisualContent += ctx => DrawSkin(ctx, ReelLocal(bub), sp, t, mine, full, bw);
            // The bubble's world rect can shift when either the row or the bubble changes
            // geometry, so both trigger a repaint.
            row.RegisterCallback<GeometryChangedEvent>(_ => deco.MarkDirtyRepaint());
            bub.RegisterCallback<GeometryChangedEvent>(_ => deco.MarkDirtyRepaint());
            return deco;
        }

        /// <summary>按稀有度设置 border-top/right/bottom/left-color</summary>
        static void SkinBorder(VisualElement ve, int t)
        {
            // Tiers 0 to 3 use one color on all four sides. Tiers 4 and 5 use per-side colors with
            // top and left equal. 6 and anything else go to SkinTick.
            switch (t)
            {
                case 0: { var e = Hex(0xCFD6DDu); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = e; break; }
                case 1: { var e = Hex(0x22A45Du); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = e; break; }
                case 2: { var e = Hex(0x2D7FF9u); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = e; break; }
                case 3: { var e = Hex(0x9B3DE0u); ve.style.borderTopColor = ve.style.borderRightColor = ve.style.borderBottomColor = ve.style.borderLeftColor = e; break; }
                // Top and left share the lightest value while right and bottom differ, giving a
                // directional bevel.
                case 4:
                    ve.style.borderTopColor = Hex(0xFFD65Au);
                    ve.style.borderRightColor = Hex(0xE8A800u);
                    ve.style.borderBottomColor = Hex(0xC98A00u);
                    ve.style.borderLeftColor = Hex(0xFFD65Au);
                    break;
                case 5:
                    ve.style.borderTopColor = Hex(0xFF7AB0u);
                    ve.style.borderRightColor = Hex(0xE8367Du);
                    ve.style.borderBottomColor = Hex(0xFFB347u);
                    ve.style.borderLeftColor = Hex(0xFF7AB0u);
                    break;
                case 6: SkinTick(ve, 4); break;
                default: SkinTick(ve, 3); break;
            }
        }

        static void SkinTick(VisualElement ve, int mode)
        {
            // Any mode other than 3, including the 4 passed for tier 6, takes the time-based
            // branch.
            if (mode == 3)
            {
                // Four fixed offsets spaced 0.15 apart give each side its own static point along
                // Rarities.Rainbow.
                ve.style.borderTopColor    = Rarities.Rainbow(0.62f, 1f, 0f);
                ve.style.borderRightColor  = Rarities.Rainbow(0.62f, 1f, 0.15f);
                ve.style.borderBottomColor = Rarities.Rainbow(0.62f, 1f, 0.3f);
                ve.style.borderLeftColor   = Rarities.Rainbow(0.62f, 1f, 0.45f);
            }
            else
            {
                // The phase advances by 1 every 2.4 s of unscaled real time. Colors are only
                // sampled when this method runs again.
                float ph = Time.realtimeSinceStartup / 2.4f;
                var mixA = Hex(0x0891B2u); var mixB = Hex(0x9FF3E6u);
                // The sides sit a quarter cycle apart. At ph = 0 the lerp factors are top 0.5,
                // right 1 (mixB), bottom 0.5 and left 0 (mixA).
                Color S(float k) => Color.Lerp(mixA, mixB, 0.5f + 0.5f * Mathf.Sin((ph + k) * (Mathf.PI * 2f)));
                ve.style.borderTopColor    = S(0.00f);
                ve.style.borderRightColor  = S(0.25f);
                ve.style.borderBottomColor = S(0.50f);
                ve.style.borderLeftColor   = S(0.75f);
            }
        }

        /// <summary>圆角矩形路径</summary>
        static void SkinRR(Painter2D p, float x0, float y0, float x1, float y1, float rad)
        {
            // The path starts just past the top-left corner and runs clockwise. Each ArcTo takes
            // the corner point and the next tangent point. Callers must Fill or Stroke it
            // themselves.
            p.BeginPath();
            p.MoveTo(new Vector2(x0 + rad, y0));
            p.LineTo(new Vector2(x1 - rad, y0));
            p.ArcTo(new Vector2(x1, y0), new Vector2(x1, y0 + rad), rad);
            p.LineTo(new Vector2(x1, y1 - rad));
            p.ArcTo(new Vector2(x1, y1), new Vector2(x1 - rad, y1), rad);
            p.LineTo(new Vector2(x0 + rad, y1));
            p.ArcTo(new Vector2(x0, y1), new Vector2(x0, y1 - rad), rad);
            p.LineTo(new Vector2(x0, y0 + rad));
            p.ArcTo(new Vector2(x0, y0), new Vector2(x0 + rad, y0), rad);
            p.ClosePath();
        }

        /// <summary>
        /// The rect is in _reel space, but only its width and height are used. All drawing is in
        /// the overlay's local space, inset 8 px.
        /// </summary>
        static void DrawSkin(MeshGenerationContext ctx, Rect cr, string sp, int t, bool mine, bool full, float bw)
        {
            // With 8 px inset on both sides, a width of 16 or less would leave no drawable area.
            if (cr.width <= 16f) return;
            var p = ctx.painter2D;
            // For cr.width 200 and height 60, the inset box is (8,8) to (192,52) and cx = 100.
            float x0 = 8, y0 = 8, x1 = cr.width - 8, y1 = cr.height - 8, cx = (x0 + x1) / 2f;
            // ox and oy form the current origin. At moves it, and V offsets shape coordinates from
            // it.
            float ox = 0, oy = 0;
            Color fillBub = mine ? Theme.BubbleMine : Theme.BubbleThem;
            Color edge = Hex(SkinTcol[t]);
            // These local functions share the ox/oy captures, so each ornament draws in its own
            // small coordinate box after one At call.
            Vector2 V(float x, float y) => new Vector2(ox + x, oy + y);
            void At(float x, float y) { ox = x; oy = y; }
            float L(float left) => x0 + left;
            // R and B place an item of size w or i so that its far edge sits the given distance
            // inside x1 or y1. Example: R(8,16) with x1 = 192 gives 168. Negative distances push
            // the item past the inset edge.
            float R(float right, float w) => x1 - right - w;
            float T(float top) => y0 + top;
            float B(float bottom, float i) => y1 - bottom - i;
            // Draws an eight-point star inside an s by s box at (ax, ay). It moves the shared
            // origin as a side effect.
            void Sparkle(float ax, float ay, float s, Color col)
            {
                At(ax, ay);
                p.fillColor = col;
                p.BeginPath();
                // The tips sit at the box's edge midpoints, and the inner points sit at 0.4 and
                // 0.6 of s.
                p.MoveTo(V(s / 2f, 0)); p.LineTo(V(s * 0.6f, s * 0.4f)); p.LineTo(V(s, s / 2f)); p.LineTo(V(s * 0.6f, s * 0.6f));
                p.LineTo(V(s / 2f, s)); p.LineTo(V(s * 0.4f, s * 0.6f)); p.LineTo(V(0, s / 2f)); p.LineTo(V(s * 0.4f, s * 0.4f));
                p.ClosePath(); p.Fill();
            }

            // 外圈三层柔光描边
            if (t >= 5)
            {
                // Glow color: tier 6 and tier 5 each get their own, and 7 falls to the last value.
                uint gc = t == 6 ? 0x0891B2u : t == 5 ? 0xE8367Du : 0xB478FFu;
                // Three rings sit 1.2, 2.7 and 4.2 px outside the inset box with fading alpha. The
                // radius grows by the same offset, so the rings stay concentric with the 8 px
                // corners.
                float[] gp = { 1.2f, 2.7f, 4.2f }; float[] ga = { 0.36f, 0.19f, 0.08f };
                p.lineWidth = 1.6f;
                for (int g = 0; g < 3; g++)
                {
                    p.strokeColor = Hex(gc, ga[g]);
                    SkinRR(p, x0 - gp[g], y0 - gp[g], x1 + gp[g], y1 + gp[g], 8 + gp[g]); p.Stroke();
                }
            }
            // 内描边
            if (t == 3)
            {
                // The tier 3 inner line sits half a pixel inside the border width, with a tighter
                // radius of 6.
                p.lineWidth = 1f; p.strokeColor = Hex(0x9B3DE0u, 0.22f);
                SkinRR(p, x0 + bw + 0.5f, y0 + bw + 0.5f, x1 - bw - 0.5f, y1 - bw - 0.5f, 6); p.Stroke();
            }
            // 拟态：锯齿边
            if (sp == "mimic")
            {
                // The mimic teeth are drawn at every tier and even for grouped bubbles, because
                // this runs before the full check.
                p.fillColor = mine ? Color.white : Hex(0xF1E2C4u);
                // The baseline sits just above the bottom border.
                float yy = y1 - bw - 0.5f;
                // Each tooth is 6 wide and 4 tall and points upward. For x0 = 8 and x1 = 192, xx
                // runs from 14 to 176, which gives 28 teeth.
                for (float xx = x0 + 6; xx + 6 <= x1 - 6; xx += 6)
                {
                    p.BeginPath();
                    p.MoveTo(new Vector2(xx, yy)); p.LineTo(new Vector2(xx + 3, yy - 4)); p.LineTo(new Vector2(xx + 6, yy));
                    p.ClosePath(); p.Fill();
                }
            }
            // Grouped bubbles stop here and get no species ornaments or tier sparkles.
            if (!full) return;

            // —— 物种饰 ——
            float lw;
            // Ear draws a 14-px-wide triangle rising 6 px above the inset top, with its apex at x
            // 5 or, when flipped, 11. The outline omits the base edge because the stroke path is
            // not closed. It reads lw, which must be assigned before any call.
            void Ear(float atX, bool flip)
            {
                At(atX, T(-6));
                float apex = flip ? 11f : 5f;
                p.fillColor = fillBub;
                p.BeginPath(); p.MoveTo(V(1, 9)); p.LineTo(V(apex, 0.5f)); p.LineTo(V(15, 9)); p.ClosePath(); p.Fill();
                p.strokeColor = edge; p.lineWidth = lw; p.lineJoin = LineJoin.Round;
                p.BeginPath(); p.MoveTo(V(1, 9)); p.LineTo(V(apex, 0.5f)); p.LineTo(V(15, 9)); p.Stroke();
                p.fillColor = Hex(0xFFC6D3u);
                p.BeginPath(); p.MoveTo(V(4.5f, 9));
                p.LineTo(V(flip ? 10.5f : 5.5f, 3.5f)); p.LineTo(V(11.5f, 9)); p.ClosePath(); p.Fill();
            }

            // An unmatched species draws nothing here but still gets the tier decoration below.
            switch (sp)
            {
                case "cat":
                {
                    // lw must be set before Ear runs, because Ear captures it.
                    lw = t >= 1 ? 1.2f : 0.8f;
                    // The right ear is 16 wide, sits 8 px from the right edge and is mirrored.
                    Ear(L(8), false); Ear(R(8, 16), true);
                    break;
                }
                case "wolf":
                {
                    // Two triangles share one origin, and a second shape near the right edge is
                    // closed from two arcs of opposite direction.
                    At(L(8), T(-6));
                    p.fillColor = Hex(0x4A5568u);
                    p.BeginPath(); p.MoveTo(V(1, 9)); p.LineTo(V(5, 0)); p.LineTo(V(10, 9)); p.ClosePath(); p.Fill();
                    p.BeginPath(); p.MoveTo(V(20, 9)); p.LineTo(V(25, 0)); p.LineTo(V(29, 9)); p.ClosePath(); p.Fill();
                    At(R(14, 10), T(-6)); p.fillColor = Hex(0xF4E27Au);
                    p.BeginPath(); p.Arc(V(5, 5), 4.5f, 8, 262, ArcDirection.Clockwise);
                    p.Arc(V(6.8f, 3.2f), 3.6f, 227.6f, 42.4f, ArcDirection.CounterClockwise); p.ClosePath(); p.Fill();
                    break;
                }
                case "bird":
                {
                    p.fillColor = Hex(0xF7E3B0u); p.strokeColor = Hex(0xD9B56Au); p.lineWidth = 1;
                    // The negative offset pushes the left shape 4 px past the inset edge. The
                    // right one mirrors it with R(-4, 14).
                    At(L(-4), T(-5));
                    p.BeginPath(); p.MoveTo(V(13, 11)); p.BezierCurveTo(V(7, 9), V(2, 6), V(1, 1));
                    p.BezierCurveTo(V(5, 3), V(8, 3), V(10, 1)); p.BezierCurveTo(V(9, 5), V(11, 8), V(13, 11)); p.ClosePath();
                    p.Fill(); p.Stroke();
                    At(R(-4, 14), T(-5));
                    p.BeginPath(); p.MoveTo(V(1, 11)); p.BezierCurveTo(V(7, 9), V(12, 6), V(13, 1));
                    p.BezierCurveTo(V(9, 3), V(6, 3), V(4, 1)); p.BezierCurveTo(V(5, 5), V(3, 8), V(1, 11)); p.ClosePath();
                    p.Fill(); p.Stroke();
                    break;
                }
                case "bat":
                {
                    p.fillColor = Hex(0x6D4AA3u);
                    // The two shapes are left and right mirrors, each 15 wide and overhanging the
                    // edges by 5 px.
                    At(L(-5), T(-4));
                    p.BeginPath(); p.MoveTo(V(15, 3)); p.BezierCurveTo(V(10, 0), V(4, 0), V(0, 5));
                    p.BezierCurveTo(V(3, 5), V(4, 7), V(4, 9)); p.BezierCurveTo(V(6, 7), V(8, 8), V(9, 9));
                    p.BezierCurveTo(V(10, 6), V(12, 5), V(15, 6)); p.ClosePath(); p.Fill();
                    At(R(-5, 15), T(-4));
                    p.BeginPath(); p.MoveTo(V(0, 3)); p.BezierCurveTo(V(5, 0), V(11, 0), V(15, 5));
                    p.BezierCurveTo(V(12, 5), V(11, 7), V(11, 9)); p.BezierCurveTo(V(9, 7), V(7, 8), V(6, 9));
                    p.BezierCurveTo(V(5, 6), V(3, 5), V(0, 6)); p.ClosePath(); p.Fill();
                    break;
                }
                case "firefly":
                {   // 两个发光点
                    // Dot is a local function declared after these calls, which C# allows. It
                    // draws a translucent outer disc with a smaller opaque center.
                    Dot(R(14, 8), T(-4));
                    Dot(L(-3), B(5, 8));
                    void Dot(float ax, float ay)
                    {
                        At(ax, ay);
                        p.fillColor = new Color(0xE6 / 255f, 1, 0x78 / 255f, 0.45f);
                        p.BeginPath(); p.Arc(V(4, 4), 3.6f, 0, 360); p.Fill();
                        p.fillColor = Hex(0xF4FF9Au);
                        p.BeginPath(); p.Arc(V(4, 4), 1.8f, 0, 360); p.Fill();
                    }
                    break;
                }
                case "salamander":
                {
                    At(R(-3, 10), T(-6));
                    p.fillColor = Hex(0xFF7A1Au);
                    // A closed chain of Bezier curves is filled, then a smaller inner shape is
                    // filled on top of it.
                    p.BeginPath(); p.MoveTo(V(5, 0)); p.BezierCurveTo(V(7, 3), V(10, 5), V(9.5f, 8.5f));
                    p.BezierCurveTo(V(9, 11), V(7, 12), V(5, 12)); p.BezierCurveTo(V(3, 12), V(0.5f, 10.5f), V(0.5f, 8));
                    p.BezierCurveTo(V(0.5f, 6), V(2, 5.5f), V(2.5f, 3.5f)); p.BezierCurveTo(V(3, 5), V(3.8f, 5.5f), V(4.5f, 5.5f));
                    p.BezierCurveTo(V(4.5f, 4), V(4, 2), V(5, 0)); p.ClosePath(); p.Fill();
                    p.fillColor = Hex(0xFFD23Au);
                    p.BeginPath(); p.MoveTo(V(5, 5.5f)); p.BezierCurveTo(V(6, 7), V(7, 7.6f), V(6.6f, 9.4f));
                    p.BezierCurveTo(V(6.2f, 11), V(4, 11), V(3.6f, 9.4f)); p.BezierCurveTo(V(3.2f, 8.4f), V(4, 7.6f), V(5, 5.5f)); p.ClosePath(); p.Fill();
                    break;
                }
                case "drake":
                {
                    // Two outlined triangles overlap slightly at x 9, each filled with a different
                    // color.
                    At(R(12, 16), T(-6));
                    p.strokeColor = Hex(0x0E7490u); p.lineWidth = 0.8f;
                    p.fillColor = Hex(0x7DD3FCu);
                    p.BeginPath(); p.MoveTo(V(3, 11)); p.LineTo(V(6, 1)); p.LineTo(V(9, 11)); p.ClosePath(); p.Fill(); p.Stroke();
                    p.fillColor = Hex(0xA5F3FCu);
                    p.BeginPath(); p.MoveTo(V(9, 11)); p.LineTo(V(12, 4)); p.LineTo(V(15, 11)); p.ClosePath(); p.Fill(); p.Stroke();
                    break;
                }
                case "mimic":
                {
                    // The ornament is centered on cx. SkinRR takes absolute coordinates, so ox and
                    // oy are added by hand instead of going through V.
                    At(cx - 4, T(-5));
                    p.fillColor = Hex(0xC9913Fu); p.strokeColor = Hex(0x6B3F1Du); p.lineWidth = 1;
                    SkinRR(p, ox + 0.5f, oy + 0.5f, ox + 7.5f, oy + 8.5f, 2); p.Fill(); p.Stroke();
                    p.fillColor = Hex(0x3A2210u);
                    p.BeginPath(); p.Arc(V(4, 3.6f), 1.2f, 0, 360); p.Fill();
                    p.BeginPath(); p.MoveTo(V(3.4f, 4.2f)); p.LineTo(V(4.6f, 4.2f)); p.LineTo(V(4.6f, 6.8f)); p.LineTo(V(3.4f, 6.8f)); p.ClosePath(); p.Fill();
                    break;
                }
                case "golem":
                {
                    p.fillColor = Hex(0xA0A8B3u); p.strokeColor = Hex(0x6B7580u); p.lineWidth = 0.8f; p.lineJoin = LineJoin.Round;
                    At(L(8), T(-5));
                    // Two irregular polygons share one stroke color, and the second one is smaller
                    // and lighter.
                    p.BeginPath(); p.MoveTo(V(0, 8)); p.LineTo(V(1.5f, 2)); p.LineTo(V(5, 0)); p.LineTo(V(9, 2.5f)); p.LineTo(V(10, 8)); p.ClosePath();
                    p.Fill(); p.Stroke();
                    At(L(19), T(-3));
                    p.fillColor = Hex(0xB9C0C8u);
                    p.BeginPath(); p.MoveTo(V(0, 6)); p.LineTo(V(1, 1.5f)); p.LineTo(V(4, 0)); p.LineTo(V(7, 2)); p.LineTo(V(7.5f, 6)); p.ClosePath();
                    p.Fill(); p.Stroke();
                    break;
                }
                case "mole":
                {
                    At(R(12, 12), T(-6));
                    p.fillColor = Hex(0x7A5236u);
                    // The arc from 180 to 360 degrees, closed, forms the upper half disc with two
                    // dots and a nose on top.
                    p.BeginPath(); p.Arc(V(6, 8), 6, 180, 360); p.ClosePath(); p.Fill();
                    p.fillColor = Hex(0x1B1B1Bu);
                    p.BeginPath(); p.Arc(V(3.8f, 5), 0.8f, 0, 360); p.Fill();
                    p.BeginPath(); p.Arc(V(8.2f, 5), 0.8f, 0, 360); p.Fill();
                    p.fillColor = Hex(0xFF9FB5u);
                    p.BeginPath(); p.Arc(V(6, 6.6f), 1.2f, 0, 360); p.Fill();
                    break;
                }
                case "core": // 六边形核心
                {
                    At(L(-4), T(-4));
                    p.fillColor = Hex(0x1E3A5Fu); p.strokeColor = Hex(0x5EEAD4u); p.lineWidth = 0.9f;
                    p.BeginPath();
                    // Hexagon vertices sit at 30 + 60k degrees, radius 4.8, around (5,5). For k =
                    // 0 the first vertex is about (9.16, 7.4).
                    for (int k = 0; k < 6; k++)
                    {
                        float a = (30 + 60 * k) * Mathf.Deg2Rad;
                        var pt = V(5 + 4.8f * Mathf.Cos(a), 5 + 4.8f * Mathf.Sin(a));
                        if (k == 0) p.MoveTo(pt); else p.LineTo(pt);
                    }
                    p.ClosePath(); p.Fill(); p.Stroke();
                    p.fillColor = Hex(0xA5F3FCu);
                    p.BeginPath(); p.Arc(V(5, 5), 1.6f, 0, 360); p.Fill();
                    break;
                }
            }

            // —— Tick 装饰 ——
            if (t >= 4) Sparkle(R(-3, 7), T(-3), 7, t == 4 ? Hex(0xFFD65Au) : Color.white);
            if (t >= 5) Sparkle(L(-3), B(-3, 6), 6, Hex(0xFFE0EFu));
            // The diamond sits at top center, where the mimic's own ornament is drawn, so mimic
            // skips it.
            if (t >= 6 && sp != "mimic")
            {
                At(cx - 5, T(-5));
                p.fillColor = Hex(t == 6 ? 0x22D3EEu : 0xC4A1FFu); p.strokeColor = Color.white; p.lineWidth = 1;
                p.BeginPath(); p.MoveTo(V(5, 0)); p.LineTo(V(10, 5)); p.LineTo(V(5, 10)); p.LineTo(V(0, 5)); p.ClosePath(); p.Fill(); p.Stroke();
                p.fillColor = new Color(1, 1, 1, 0.8f);
                p.BeginPath(); p.MoveTo(V(5, 1.5f)); p.LineTo(V(7, 5)); p.LineTo(V(5, 3.5f)); p.ClosePath(); p.Fill();
            }
            // Only tier 7 gets the third, smallest star near the bottom right.
            if (t >= 7) Sparkle(R(22, 5), B(-3, 5), 5, Color.white);
        }

        /// <summary>外气泡的 worldBound 换算到 _reel 局部坐标</summary>
        Rect ReelLocal(VisualElement e)
        {
            // Subtracting _reel's world origin turns the bubble's position into _reel-local
            // coordinates. The size is passed through unchanged.
            var b = e.worldBound; var w = _reel.worldBound;
            return new Rect(b.x - w.x, b.y - w.y, b.width, b.height);
        }
    }
}
