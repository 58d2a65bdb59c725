/*
 * Renders a fixed-size square UI Toolkit icon for an IconKind value. For each kind it first looks
 * for a texture under Resources/icons and caches the result per kind in a static dictionary that
 * all instances share. If a texture is found, it becomes the element's background image. Otherwise
 * the Draw callback is attached to generateVisualContent and paints the shape with Painter2D. The
 * constructor and the Kind setter both go through ApplyPng, which always detaches Draw before
 * deciding, so the element never holds the callback twice. Tint and Weight only store values and
 * request a repaint; the vector path reads them on each Draw.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>Square icon on a 16x16 design grid. Shows a PNG from Resources when one exists, else draws vectors with Painter2D.</summary>
    public class Icon : VisualElement
    {
        /// <summary>
        /// Side length of the design grid in which every shape's coordinates are written; Draw
        /// divides the element's smaller side by it to get pixels per grid unit.
        /// </summary>
        private const float Grid = 16f;
        private IconKind _kind;
        /// <summary>
        /// Default colour for both stroke and fill in Draw; it becomes the background tint only
        /// once Tint is assigned while a PNG is shown.
        /// </summary>
        private Color _color = new Color32(31, 31, 31, 255);
        /// <summary>
        /// Default stroke width in grid units; Draw multiplies it by the scale, so at 32 px (scale
        /// 2) it strokes 3 px. Cases that assign their own lineWidth ignore it.
        /// </summary>
        private float _weight = 1.5f;

        /// <summary>PNG for this icon from Resources/icons, named after the kind in lowercase; null when there is none.</summary>
        private Texture2D _png;
        /// <summary>
        /// Static cache keyed by kind and shared by all Icon instances. A null result from
        /// Resources.Load is stored too, so a kind without a PNG is searched in Resources only once
        /// and later calls return from the TryGetValue branch.
        /// </summary>
        private static readonly Dictionary<IconKind,Texture2D> _pngs = new Dictionary<IconKind,Texture2D>();
        private static Texture2D PngOf(IconKind k)
        {
            if (_pngs.TryGetValue(k, out var t)) return t;
            // The resource path is icons/ plus the enum name in lowercase, so ChevronDown becomes
            // icons/chevrondown; Resources.Load returns null when no such Texture2D exists.
            t = Resources.Load<Texture2D>("icons/" + k.ToString().ToLowerInvariant());
            _pngs[k] = t;
            return t;
        }

        /// <summary>
        /// Only the vector drawing reads _kind. The PNG and whether Draw is hooked up are both
        /// decided from the kind, in the constructor and again whenever Kind is set.
        /// </summary>
        public IconKind Kind   { get => _kind;   set { _kind   = value; ApplyPng(); MarkDirtyRepaint(); } }

        /// <summary>
        /// Chooses between the two ways of showing the icon for the current _kind, so it must run
        /// after every change of _kind. Draw is removed unconditionally first, which leaves at most
        /// one subscription after repeated calls or after switching kinds; removing a handler that
        /// isn't attached does nothing.
        /// </summary>
        private void ApplyPng()
        {
            _png = PngOf(_kind);
            generateVisualContent -= Draw;
            if (_png != null)
            {
                style.backgroundImage = new StyleBackground(_png);
                // Contain scales the PNG to fit inside the square without cropping, keeping its
                // aspect ratio.
                style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            }
            else
            {
                // Clears any inline background left from an earlier PNG kind, so switching to a
                // vector kind doesn't leave the old image under the drawing.
                style.backgroundImage = StyleKeyword.Null;
                generateVisualContent += Draw;
            }
        }
        /// <summary>
        /// Stores the colour for the vector path, which reads _color at each repaint, and writes
        /// the background tint only while a PNG is shown; ApplyPng itself does not set the tint.
        /// </summary>
        public Color    Tint   { get => _color;  set { _color  = value; if (_png != null) style.unityBackgroundImageTintColor = value; MarkDirtyRepaint(); } }
        /// <summary>
        /// Only strokes in cases that keep the default lineWidth follow this value, for example
        /// Search, Menu and Plus.
        /// </summary>
        public float    Weight { get => _weight; set { _weight = value; MarkDirtyRepaint(); } }

        /// <summary>
        /// size is in pixels and sets both width and height. flexShrink 0 keeps a flex parent from
        /// squeezing the icon below that size. _kind is assigned directly and ApplyPng is called
        /// once, which skips the setter's repaint request during construction.
        /// </summary>
        public Icon(IconKind kind, float size = 16)
        {
            _kind = kind;
            style.width = size;
            style.height = size;
            style.flexShrink = 0;
            // Ignore lets pointer events pass through the icon to the element beneath it, so an
            // icon inside a button doesn't take the clicks.
            pickingMode = PickingMode.Ignore;

            ApplyPng();
        }

        /// <summary>
        /// generateVisualContent callback, attached only when no PNG exists for _kind. It resets
        /// line width, colours, caps and joins at the start of each call and then runs one case of
        /// the switch, so painter settings changed by a case affect only that case's later paths.
        /// </summary>
        private void Draw(MeshGenerationContext ctx)
        {
            var r = contentRect;
            // Skips drawing while the element has no real size, for example before the first
            // layout pass when contentRect is zero.
            if (r.width <= 1 || r.height <= 1) return;
            // One scale for both axes keeps shapes square. A 24x32 content rect gives s = 24 / 16
            // = 1.5, so the grid fills the top-left 24x24 pixels.
            float s = Mathf.Min(r.width, r.height) / Grid;
            // Maps grid units to pixels without adding contentRect's x or y, so points are
            // measured from the element's local origin; with s = 1.5, P(8, 8) is (12, 12). Y grows
            // downward, so a larger y is lower on screen.
            Vector2 P(float x, float y) => new Vector2(x * s, y * s);

            var p = ctx.painter2D;
            p.lineWidth = _weight * s;
            p.strokeColor = _color;
            p.fillColor = _color;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            switch (_kind)
            {
                case IconKind.Search:
                    // Angle values are in degrees. The handle starts at (9.9, 9.9), 3.3 × √2 ≈
                    // 4.67 units from the lens centre, so it begins just outside the ring's 4.4
                    // radius.
                    p.BeginPath(); p.Arc(P(6.6f, 6.6f), 4.4f * s, new Angle(0), new Angle(360)); p.Stroke();
                    p.BeginPath(); p.MoveTo(P(9.9f, 9.9f)); p.LineTo(P(13.6f, 13.6f)); p.Stroke();
                    break;

                case IconKind.Phone:
                    // Thicker 2.1-unit handle between two filled discs of radius 2.5 at opposite
                    // corners.
                    p.lineWidth = 2.1f * s;
                    p.BeginPath(); p.MoveTo(P(5.6f, 5.6f)); p.LineTo(P(10.4f, 10.4f)); p.Stroke();
                    p.BeginPath(); p.Arc(P(4.7f, 4.7f), 2.5f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath(); p.Arc(P(11.3f, 11.3f), 2.5f * s, new Angle(0), new Angle(360)); p.Fill();
                    break;

                case IconKind.Video:
                    // Camera body as a closed rectangle from x 2.4 to 10.2, then a separate lens
                    // trapezoid to its right; each is stroked on its own path.
                    p.BeginPath(); p.MoveTo(P(2.4f, 4.6f)); p.LineTo(P(10.2f, 4.6f)); p.LineTo(P(10.2f, 11.4f));
                    p.LineTo(P(2.4f, 11.4f)); p.ClosePath(); p.Stroke();
                    p.BeginPath(); p.MoveTo(P(11.4f, 7.2f)); p.LineTo(P(14.2f, 5.2f)); p.LineTo(P(14.2f, 10.8f));
                    p.LineTo(P(11.4f, 8.8f)); p.ClosePath(); p.Stroke();
                    break;

                case IconKind.Menu:
                    // Three MoveTo/LineTo pairs form separate subpaths of one path, so a single
                    // Stroke draws all three bars, spaced 3.6 units apart.
                    p.BeginPath();
                    p.MoveTo(P(2.2f, 4.4f)); p.LineTo(P(13.8f, 4.4f));
                    p.MoveTo(P(2.2f, 8));    p.LineTo(P(13.8f, 8));
                    p.MoveTo(P(2.2f, 11.6f)); p.LineTo(P(13.8f, 11.6f));
                    p.Stroke();
                    break;

                case IconKind.Plus:
                    p.BeginPath();
                    // Two subpaths crossing at the grid centre (8, 8), drawn by one Stroke.
                    p.MoveTo(P(8, 2.6f)); p.LineTo(P(8, 13.4f));
                    p.MoveTo(P(2.6f, 8)); p.LineTo(P(13.4f, 8));
                    p.Stroke();
                    break;

                case IconKind.Smiley:
                    // Face ring of radius 6 centred in the grid, then two filled eyes, then a
                    // mouth arc from 28° to 152°. Because y grows downward, that sweep passes
                    // through 90°, the bottom of the circle.
                    p.BeginPath(); p.Arc(P(8, 8), 6f * s, new Angle(0), new Angle(360)); p.Stroke();
                    p.BeginPath(); p.Arc(P(5.7f, 6.3f), 0.85f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath(); p.Arc(P(10.3f, 6.3f), 0.85f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath(); p.Arc(P(8, 8.2f), 3.4f * s, new Angle(28f), new Angle(152f)); p.Stroke();
                    break;

                case IconKind.Document:
                    p.BeginPath();
                    // Sheet outline with its top-right corner cut diagonally from (9.2, 2.4) to
                    // (12.6, 5.8); the next path draws the fold along the same two points.
                    p.MoveTo(P(3.4f, 2.4f)); p.LineTo(P(9.2f, 2.4f)); p.LineTo(P(12.6f, 5.8f)); p.LineTo(P(12.6f, 13.6f));
                    p.LineTo(P(3.4f, 13.6f)); p.ClosePath(); p.Stroke();
                    p.BeginPath(); p.MoveTo(P(9.2f, 2.4f)); p.LineTo(P(9.2f, 5.8f)); p.LineTo(P(12.6f, 5.8f)); p.Stroke();
                    break;

                case IconKind.Shop:
                    // Awning trapezoid with two dividing lines comes first. Then the body, drawn
                    // as three sides hanging from the awning's lower edge at y 6.6, and a door
                    // whose sides rise from the body's bottom at y 13.6.
                    p.lineWidth = 1.3f * s;
                    p.BeginPath(); // awning
                    p.MoveTo(P(2.2f, 6.6f)); p.LineTo(P(4.1f, 3.3f)); p.LineTo(P(11.9f, 3.3f)); p.LineTo(P(13.8f, 6.6f)); p.ClosePath(); p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(6.6f, 3.3f)); p.LineTo(P(5.5f, 6.6f));
                    p.MoveTo(P(9.4f, 3.3f)); p.LineTo(P(10.5f, 6.6f));
                    p.Stroke();
                    p.BeginPath(); // shop body
                    p.MoveTo(P(3.3f, 6.6f)); p.LineTo(P(3.3f, 13.6f)); p.LineTo(P(12.7f, 13.6f)); p.LineTo(P(12.7f, 6.6f));
                    p.Stroke();
                    p.BeginPath(); // door
                    p.MoveTo(P(6.6f, 13.6f)); p.LineTo(P(6.6f, 9.4f)); p.LineTo(P(9.4f, 9.4f)); p.LineTo(P(9.4f, 13.6f));
                    p.Stroke();
                    break;

                case IconKind.Inventory:
                    p.lineWidth = 1.35f * s;
                    // Handle is the upper half of a circle, because 180° to 360° passes through
                    // the top when y grows downward. Its ends land at y 5.4, the top edge of the
                    // bag drawn next.
                    p.BeginPath(); p.Arc(P(8, 5.4f), 2.6f * s, new Angle(180f), new Angle(360f)); p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(3.2f, 5.4f)); p.LineTo(P(12.8f, 5.4f)); p.LineTo(P(12.8f, 13.6f)); p.LineTo(P(3.2f, 13.6f)); p.ClosePath(); p.Stroke();
                    p.BeginPath(); // pocket
                    p.MoveTo(P(5.6f, 13.6f)); p.LineTo(P(5.6f, 9.6f)); p.LineTo(P(10.4f, 9.6f)); p.LineTo(P(10.4f, 13.6f));
                    p.Stroke();
                    break;

                case IconKind.Megaphone:
                    p.BeginPath(); // horn
                    // Filled horn trapezoid with its wide end at x 8.6. The two arcs share the
                    // centre (9.4, 8) and sweep across 0°, the right side, forming waves of radius
                    // 3.1 and 5.1.
                    p.MoveTo(P(2.4f, 6.2f)); p.LineTo(P(8.6f, 3.2f)); p.LineTo(P(8.6f, 12.8f)); p.LineTo(P(2.4f, 9.8f)); p.ClosePath(); p.Fill();
                    p.lineWidth = 1.3f * s;
                    p.BeginPath(); p.Arc(P(9.4f, 8f), 3.1f * s, new Angle(-52f), new Angle(52f)); p.Stroke();
                    p.BeginPath(); p.Arc(P(9.4f, 8f), 5.1f * s, new Angle(-46f), new Angle(46f)); p.Stroke();
                    break;

                case IconKind.ChevronDown:
                    // The down and up chevrons mirror each other about y 8: this one uses y 6.4
                    // and 10, the next uses 9.6 and 6.
                    p.BeginPath(); p.MoveTo(P(4.2f, 6.4f)); p.LineTo(P(8, 10)); p.LineTo(P(11.8f, 6.4f)); p.Stroke();
                    break;

                case IconKind.ChevronUp:
                    p.BeginPath(); p.MoveTo(P(4.2f, 9.6f)); p.LineTo(P(8, 6f)); p.LineTo(P(11.8f, 9.6f)); p.Stroke();
                    break;

                case IconKind.Person:
                    // The head disc reaches y 9.2 (6.1 + 3.1). The shoulders are the upper half of
                    // a circle centred at y 15.4 with radius 5.6, so their top is at 9.8, leaving
                    // a 0.6-unit gap under the head. ClosePath adds the flat base along the
                    // diameter.
                    p.BeginPath(); p.Arc(P(8, 6.1f), 3.1f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath(); p.Arc(P(8, 15.4f), 5.6f * s, new Angle(180f), new Angle(360f)); p.ClosePath(); p.Fill();
                    break;

                case IconKind.WinMin:
                    // Window caption glyphs: a 2-unit bar for minimise, a square for maximise and
                    // a cross for close, each with its own line width.
                    p.lineWidth = 2 * s;
                    p.BeginPath(); p.MoveTo(P(3.2f, 8)); p.LineTo(P(12.8f, 8)); p.Stroke();
                    break;

                case IconKind.WinMax:
                    p.lineWidth = 1.1f * s;
                    p.BeginPath(); p.MoveTo(P(3.8f, 3.8f)); p.LineTo(P(12.2f, 3.8f)); p.LineTo(P(12.2f, 12.2f)); p.LineTo(P(3.8f, 12.2f)); p.ClosePath(); p.Stroke();
                    break;

                case IconKind.Mask:
                    // Six cubic Bézier curves trace a mask symmetric about x 8. The top edge
                    // arches up twice and meets at (8, 6.3). The lower edge curves under each eye
                    // hole and rises at the centre to (8, 8.97), then returns to the start at
                    // (1.33, 6.3). The eye dots at x 5 and 11 mirror each other.
                    p.lineWidth = 1.3f * s;
                    p.lineJoin = LineJoin.Round;
                    p.BeginPath();
                    p.MoveTo(P(1.33f, 6.3f));
                    p.BezierCurveTo(P(3.33f, 4.97f), P(6f, 4.97f), P(8f, 6.3f));
                    p.BezierCurveTo(P(10f, 4.97f), P(12.67f, 4.97f), P(14.67f, 6.3f));
                    p.BezierCurveTo(P(14.33f, 9.63f), P(12.33f, 10.97f), P(10.67f, 10.97f));
                    p.BezierCurveTo(P(9.33f, 10.97f), P(8.67f, 9.97f), P(8f, 8.97f));
                    p.BezierCurveTo(P(7.33f, 9.97f), P(6.67f, 10.97f), P(5.33f, 10.97f));
                    p.BezierCurveTo(P(3.67f, 10.97f), P(1.67f, 9.63f), P(1.33f, 6.3f));
                    p.ClosePath();
                    p.Stroke();
                    p.fillColor = _color;
                    p.BeginPath(); p.Arc(P(5f, 7.65f), 0.95f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath(); p.Arc(P(11f, 7.65f), 0.95f * s, new Angle(0), new Angle(360)); p.Fill();
                    break;

                case IconKind.WinClose:
                    p.lineWidth = 1.1f * s;
                    // Two diagonals as separate subpaths of one path, stroked once.
                    p.BeginPath(); p.MoveTo(P(3.9f, 3.9f)); p.LineTo(P(12.1f, 12.1f)); p.MoveTo(P(12.1f, 3.9f)); p.LineTo(P(3.9f, 12.1f)); p.Stroke();
                    break;

                case IconKind.Quest:
                {
                    // A scroll: a sheet with three lines of writing and a round dot at two opposite corners.
                    p.strokeColor = _color;
                    p.lineWidth = 1.3f * s;
                    p.lineCap = LineCap.Round;
                    p.BeginPath();
                    // Sheet rectangle from (4, 3) to (12, 13); the filled dots drawn last are
                    // centred on its top-left and bottom-right corners. The third writing line
                    // stops at x 8.5, shorter than the two above it.
                    p.MoveTo(P(4, 3)); p.LineTo(P(12, 3)); p.LineTo(P(12, 13)); p.LineTo(P(4, 13)); p.ClosePath();
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(6, 6)); p.LineTo(P(10, 6));
                    p.MoveTo(P(6, 8.3f)); p.LineTo(P(10, 8.3f));
                    p.MoveTo(P(6, 10.6f)); p.LineTo(P(8.5f, 10.6f));
                    p.Stroke();
                    p.fillColor = _color;
                    p.BeginPath(); p.Arc(P(4, 3), 1.4f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath(); p.Arc(P(12, 13), 1.4f * s, new Angle(0), new Angle(360)); p.Fill();
                    break;
                }

                case IconKind.Mine:
                {
                    // A mine entrance: arched outer frame, filled inner opening, and ground lines at the base.
                    p.strokeColor = _color;
                    p.lineWidth = 1.5f * s;
                    p.lineCap = LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    p.BeginPath();                                  // outer frame, open at the bottom
                    p.MoveTo(P(2.5f, 13.5f));
                    p.LineTo(P(2.5f, 8f));
                    // The arc starts at 180°, point (2.5, 8), exactly where the previous LineTo
                    // ended, so side and roof join without an extra segment. It ends at (13.5, 8),
                    // where the right side continues down.
                    p.Arc(P(8, 8f), 5.5f * s, new Angle(180), new Angle(360)); // roof arc over the top
                    p.LineTo(P(13.5f, 13.5f));
                    p.Stroke();
                    p.fillColor = _color;
                    p.BeginPath();                                  // filled inner opening
                    p.MoveTo(P(5, 13.5f));
                    p.LineTo(P(5, 9f));
                    // Same construction one size smaller: radius 3 about (8, 9), starting at (5,
                    // 9) where the line ended. ClosePath runs along the ground so Fill covers the
                    // opening.
                    p.Arc(P(8, 9f), 3f * s, new Angle(180), new Angle(360));
                    p.LineTo(P(11, 13.5f));
                    p.ClosePath();
                    p.Fill();
                    p.BeginPath();                                  // floor lines
                    p.MoveTo(P(1.5f, 13.5f)); p.LineTo(P(14.5f, 13.5f));
                    // Second line at y 15.2; with a 1.5-unit stroke it reaches y 15.95, just
                    // inside the 16-unit grid.
                    p.MoveTo(P(3, 15.2f)); p.LineTo(P(13, 15.2f));
                    p.Stroke();
                    break;
                }

                case IconKind.Cart:
                {
                    // Shopping cart: basket, two wheels, ground line.
                    p.strokeColor = _color;
                    p.lineWidth = 1.5f * s;
                    p.lineCap = LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    p.BeginPath();                                  // basket with top rim
                    // Basket as a trapezoid, wider at the top (x 2.2 to 13.8) than at the bottom
                    // (4.4 to 11.6).
                    p.MoveTo(P(2.2f, 4.8f));
                    p.LineTo(P(13.8f, 4.8f));
                    p.LineTo(P(11.6f, 10.8f));
                    p.LineTo(P(4.4f, 10.8f));
                    p.ClosePath();
                    p.Stroke();
                    p.fillColor = _color;
                    p.BeginPath();                                  // wheels
                    // Wheel centres at x 5.9 and 10.1 sit 4.2 units apart, inside the basket's
                    // bottom edge.
                    p.Arc(P(5.9f, 13.2f), 1.5f * s, new Angle(0), new Angle(360));
                    p.Fill();
                    p.BeginPath();
                    p.Arc(P(10.1f, 13.2f), 1.5f * s, new Angle(0), new Angle(360));
                    p.Fill();
                    p.BeginPath();                                  // ground line
                    p.MoveTo(P(1.5f, 15.2f)); p.LineTo(P(14.5f, 15.2f));
                    p.Stroke();
                    break;
                }

                case IconKind.Check:
                    p.strokeColor = _color;
                    // Heaviest stroke of the set at 2.6 units. The short arm drops to (6.5, 12.5)
                    // and the long arm rises to (13.5, 4).
                    p.lineWidth = 2.6f * s;
                    p.lineCap = LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    p.BeginPath();
                    p.MoveTo(P(3f, 8.5f)); p.LineTo(P(6.5f, 12.5f)); p.LineTo(P(13.5f, 4f));
                    p.Stroke();
                    break;

                case IconKind.Podium:
                {
                    // Three blocks, tallest in the middle, with a star over the centre.
                    p.fillColor = _color;
                    // Each tuple is a block's left x and top y. Blocks are 4.4 wide and all end at
                    // y 14, so the middle block (top 4.2) is the tallest at 9.8 units, then the
                    // left at 6.5 and the right at 4.8.
                    var bars = new (float x, float h)[] { (1.5f, 7.5f), (5.8f, 4.2f), (10.1f, 9.2f) };
                    foreach (var (x, h) in bars)
                    {
                        p.BeginPath();
                        p.MoveTo(P(x, h)); p.LineTo(P(x + 4.4f, h)); p.LineTo(P(x + 4.4f, 14)); p.LineTo(P(x, 14)); p.ClosePath();
                        p.Fill();
                    }
                    p.strokeColor = new Color(_color.r, _color.g, _color.b, 0); // transparent stroke, the star is only filled
                    p.BeginPath();
                    // Ten points alternate between outer tips and inner corners around x 8; only
                    // Fill is called, so the path is never stroked.
                    p.MoveTo(P(8, 1f));
                    p.LineTo(P(9f, 3f)); p.LineTo(P(11f, 3f)); p.LineTo(P(9.5f, 4.2f)); p.LineTo(P(10f, 6.2f));
                    p.LineTo(P(8f, 5f)); p.LineTo(P(6f, 6.2f)); p.LineTo(P(6.5f, 4.2f)); p.LineTo(P(5f, 3f)); p.LineTo(P(7f, 3f));
                    p.ClosePath();
                    p.Fill();
                    break;
                }

                case IconKind.Party:
                    p.fillColor = _color;
                    p.BeginPath();                                  // cone
                    // Filled cone from the bottom-left tip up to its open edge between (6, 6) and
                    // (10, 10); streamers and dots are drawn after it.
                    p.MoveTo(P(2.5f, 13.5f)); p.LineTo(P(6f, 6f)); p.LineTo(P(10f, 10f)); p.ClosePath(); p.Fill();
                    p.strokeColor = _color;
                    p.lineWidth = 1.1f * s;
                    p.lineCap = LineCap.Round;
                    p.BeginPath();
                    p.MoveTo(P(8.5f, 6.5f)); p.LineTo(P(10.5f, 3.5f));
                    p.MoveTo(P(10.5f, 8f)); p.LineTo(P(13.5f, 7f));
                    p.MoveTo(P(11f, 5.5f)); p.LineTo(P(13.5f, 3.5f));
                    p.Stroke();
                    // Four confetti dots of radius 0.85, each filled as its own circle.
                    foreach (var (x, y) in new[] { (12.8f, 2.2f), (14.2f, 5.2f), (9.2f, 2.6f), (13.6f, 9.8f) })
                    {
                        p.BeginPath(); p.Arc(P(x, y), 0.85f * s, new Angle(0), new Angle(360)); p.Fill();
                    }
                    break;

                case IconKind.Lock:
                    p.fillColor = _color;
                    p.strokeColor = _color;
                    p.lineWidth = 1.4f * s;
                    // Filled body from y 7.5 down. The shackle is the upper half of a circle
                    // around (8, 7.2), so its ends at y 7.2 sit just above the body and the
                    // 1.4-unit stroke overlaps the body's top edge.
                    p.BeginPath(); p.MoveTo(P(4f, 7.5f)); p.LineTo(P(12f, 7.5f)); p.LineTo(P(12f, 13.5f)); p.LineTo(P(4f, 13.5f)); p.ClosePath(); p.Fill();
                    p.BeginPath(); p.Arc(P(8, 7.2f), 2.6f * s, new Angle(180f), new Angle(360f)); p.Stroke();
                    break;

                case IconKind.Bars: // three rising bars on a base line
                    p.fillColor = _color;
                    // Tuples are each bar's left x and top y. Bars are 2.6 wide on a 3.9 pitch and
                    // end at y 12.4, so the tops 9.2, 5.6 and 2.6 rise from left to right; the
                    // base line follows at 13.6.
                    foreach (var (x, h) in new[] { (3f, 9.2f), (6.9f, 5.6f), (10.8f, 2.6f) })
                    {
                        p.BeginPath();
                        p.MoveTo(P(x, h)); p.LineTo(P(x + 2.6f, h)); p.LineTo(P(x + 2.6f, 12.4f)); p.LineTo(P(x, 12.4f));
                        p.ClosePath(); p.Fill();
                    }
                    p.lineWidth = 1.2f * s;
                    p.BeginPath(); p.MoveTo(P(2, 13.6f)); p.LineTo(P(14.4f, 13.6f)); p.Stroke();
                    break;

                case IconKind.Anvil:
                    // Anvil outline standing on a filled base.
                    p.strokeColor = _color;
                    p.fillColor = _color;
                    p.lineWidth = 1.5f * s;
                    p.lineCap = LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    p.BeginPath();
                    // The outline runs along the flat top and down the horn side. It narrows to a
                    // waist between x 5.8 and 10.2, then widens to a foot at y 12.4, the same y
                    // where the filled base starts.
                    p.MoveTo(P(1.6f, 4.4f)); p.LineTo(P(14.2f, 4.4f));
                    p.LineTo(P(14.2f, 7.2f)); p.LineTo(P(10.2f, 7.6f)); p.LineTo(P(10.2f, 10.2f));
                    p.LineTo(P(12.6f, 12.4f)); p.LineTo(P(3.4f, 12.4f)); p.LineTo(P(5.8f, 10.2f));
                    p.LineTo(P(5.8f, 7.6f)); p.LineTo(P(4.2f, 7.2f)); p.LineTo(P(1.6f, 6.4f)); p.ClosePath();
                    p.Stroke();
                    p.BeginPath();
                    p.MoveTo(P(2.6f, 12.4f)); p.LineTo(P(13.4f, 12.4f)); p.LineTo(P(13.4f, 14.4f)); p.LineTo(P(2.6f, 14.4f)); p.ClosePath();
                    p.Fill();
                    break;

                case IconKind.Paw:
                    // Cat head: two ears, a round face, two eyes and a nose.
                    p.strokeColor = _color;
                    p.fillColor = _color;
                    p.lineWidth = 1.5f * s;
                    p.lineCap = LineCap.Round;
                    p.lineJoin = LineJoin.Round;
                    // Each ear is an open two-segment stroke, and both meet at (8, 5). The face
                    // ring of radius 4.7 around (8, 9.4) reaches up to y 4.7, so that meeting
                    // point lies just inside the ring. A downward triangle forms the nose.
                    p.BeginPath(); p.MoveTo(P(4.4f, 7.4f)); p.LineTo(P(4f, 2.4f)); p.LineTo(P(8f, 5f)); p.Stroke();
                    p.BeginPath(); p.MoveTo(P(11.6f, 7.4f)); p.LineTo(P(12f, 2.4f)); p.LineTo(P(8f, 5f)); p.Stroke();
                    p.BeginPath(); p.Arc(P(8f, 9.4f), 4.7f * s, new Angle(0), new Angle(360)); p.Stroke();
                    p.BeginPath(); p.Arc(P(6.2f, 8.9f), 0.85f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath(); p.Arc(P(9.8f, 8.9f), 0.85f * s, new Angle(0), new Angle(360)); p.Fill();
                    p.BeginPath();
                    p.MoveTo(P(7.1f, 11.1f)); p.LineTo(P(8.9f, 11.1f)); p.LineTo(P(8f, 12.3f)); p.ClosePath();
                    p.Fill();
                    break;

                case IconKind.Flame:
                {
                    // Flame with several tongues and a lighter inner core.
                    p.fillColor = _color;
                    p.BeginPath();                                  // outer tongue
                    p.MoveTo(P(8f, 1.5f));
                    p.LineTo(P(10.6f, 5.2f)); p.LineTo(P(11.4f, 3.8f)); p.LineTo(P(13.2f, 8.2f));
                    p.LineTo(P(12.9f, 11.2f)); p.LineTo(P(11f, 13.6f)); p.LineTo(P(8f, 14.5f));
                    p.LineTo(P(5f, 13.6f)); p.LineTo(P(3.1f, 11.2f)); p.LineTo(P(2.8f, 8.2f));
                    p.LineTo(P(4.4f, 5.4f)); p.LineTo(P(5.6f, 7.2f)); p.LineTo(P(6.2f, 4.4f));
                    p.ClosePath();
                    p.Fill();
                    // Fixed white at 85% opacity rather than _color, so Tint changes the outer
                    // flame but not the core.
                    p.fillColor = new Color(1f, 1f, 1f, 0.85f);     // lighter core
                    p.BeginPath();
                    p.MoveTo(P(8f, 8.4f));
                    p.LineTo(P(9.9f, 11f)); p.LineTo(P(9.3f, 13.2f)); p.LineTo(P(8f, 13.7f));
                    p.LineTo(P(6.7f, 13.2f)); p.LineTo(P(6.1f, 11f));
                    p.ClosePath();
                    p.Fill();
                    break;
                }

                case IconKind.Bolt:
                {
                    p.fillColor = _color;
                    p.BeginPath();                                  // lightning
                    // Single filled zigzag of six points, from the top at (9.2, 2) to the bottom
                    // tip at (6.4, 14).
                    p.MoveTo(P(9.2f, 2)); p.LineTo(P(4f, 9)); p.LineTo(P(7.6f, 9));
                    p.LineTo(P(6.4f, 14)); p.LineTo(P(12f, 6.6f)); p.LineTo(P(8.4f, 6.6f)); p.ClosePath();
                    p.Fill();
                    break;
                }

                case IconKind.Gear:
                {
                    p.lineWidth = 2.2f * s;                         // eight teeth + ring
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight teeth at 45° steps; Mathf.Cos and Sin take radians, so i * π / 4
                        // gives 0, π/4 and so on. Each tooth runs radially from 4.2 to 6.6 units
                        // out. For i = 2, a = π/2 and the tooth goes from (8, 12.2) to (8, 14.6),
                        // below the centre on screen.
                        float a = i * Mathf.PI / 4f;
                        p.BeginPath();
                        p.MoveTo(P(8 + Mathf.Cos(a) * 4.2f, 8 + Mathf.Sin(a) * 4.2f));
                        p.LineTo(P(8 + Mathf.Cos(a) * 6.6f, 8 + Mathf.Sin(a) * 6.6f));
                        p.Stroke();
                    }
                    p.lineWidth = 2.6f * s;
                    // A ring of radius 3.6 with a 2.6-unit stroke covers 2.3 to 4.9 units from the
                    // centre, overlapping the teeth's inner ends at 4.2.
                    p.BeginPath(); p.Arc(P(8, 8), 3.6f * s, new Angle(0), new Angle(360)); p.Stroke();
                    break;
                }

                case IconKind.Bell:
                {
                    p.fillColor = _color;                           // bell
                    p.BeginPath();
                    p.MoveTo(P(3f, 11.6f)); p.LineTo(P(4.4f, 9.6f));
                    // The arc begins at 180°, point (4.4, 6.6), where the last LineTo ended, and
                    // sweeps over the top to (11.6, 6.6), so the dome joins both sides with no
                    // extra segment.
                    p.LineTo(P(4.4f, 6.6f)); p.Arc(P(8, 6.6f), 3.6f * s, new Angle(180), new Angle(360));
                    p.LineTo(P(11.6f, 9.6f)); p.LineTo(P(13f, 11.6f));
                    p.ClosePath();
                    p.Fill();
                    // Clapper is the lower half of a circle, because 0° to 180° passes through
                    // 90°, the bottom, when y grows downward.
                    p.BeginPath(); p.Arc(P(8, 12.6f), 1.5f * s, new Angle(0), new Angle(180)); p.Fill();    // clapper
                    break;
                }

                case IconKind.Exit:
                {
                    p.lineWidth = 1.5f * s;
                    // Doorframe open on the right. The arrow shaft starts inside it at x 6.4, and
                    // its head points out to x 13.4.
                    p.BeginPath(); p.MoveTo(P(8.6f, 3)); p.LineTo(P(3, 3)); p.LineTo(P(3, 13)); p.LineTo(P(8.6f, 13)); p.Stroke(); // doorframe
                    p.BeginPath(); p.MoveTo(P(6.4f, 8)); p.LineTo(P(13.4f, 8));                  // arrow
                    p.MoveTo(P(10.6f, 5.2f)); p.LineTo(P(13.4f, 8)); p.LineTo(P(10.6f, 10.8f));
                    p.Stroke();
                    break;
                }

                case IconKind.Chart:
                {
                    p.lineWidth = 1.3f * s;
                    p.BeginPath();                                  // axes
                    // Axes as one polyline, down the left side and then along the bottom. The
                    // filled dot drawn later marks the trend's last point (12.6, 4.4).
                    p.MoveTo(P(2.6f, 2.8f)); p.LineTo(P(2.6f, 13.4f)); p.LineTo(P(13.6f, 13.4f));
                    p.Stroke();
                    p.lineWidth = 1.5f * s;                         // rising trend
                    p.BeginPath();
                    p.MoveTo(P(4.2f, 11)); p.LineTo(P(6.8f, 7.6f)); p.LineTo(P(9f, 9.4f)); p.LineTo(P(12.6f, 4.4f));
                    p.Stroke();
                    p.fillColor = _color;
                    p.BeginPath(); p.Arc(P(12.6f, 4.4f), 1.3f * s, new Angle(0), new Angle(360)); p.Fill();
                    break;
                }

                case IconKind.Scale:
                {
                    p.lineWidth = 1.2f * s;
                    p.BeginPath();                                  // post, foot, beam; no fulcrum ball
                    p.MoveTo(P(8, 2.6f)); p.LineTo(P(8, 13.2f));
                    p.MoveTo(P(5, 13.6f)); p.LineTo(P(11, 13.6f));
                    p.MoveTo(P(2.4f, 5)); p.LineTo(P(13.6f, 5));    // beam
                    p.Stroke();
                    p.lineWidth = 0.9f * s;                         // small strings, big bowls
                    p.BeginPath();
                    // Each pan hangs from the beam at x 4 or 12 on two strings ending 2 units to
                    // either side at y 9.6. The bowls below are lower half discs of radius 2.1 at
                    // that y, spanning x 1.9 to 6.1 and 9.9 to 14.1.
                    p.MoveTo(P(4, 5)); p.LineTo(P(2, 9.6f));
                    p.MoveTo(P(4, 5)); p.LineTo(P(6, 9.6f));
                    p.MoveTo(P(12, 5)); p.LineTo(P(10, 9.6f));
                    p.MoveTo(P(12, 5)); p.LineTo(P(14, 9.6f));
                    p.Stroke();
                    p.BeginPath(); p.Arc(P(4, 9.6f), 2.1f * s, new Angle(0), new Angle(180)); p.ClosePath(); p.Fill();
                    p.BeginPath(); p.Arc(P(12, 9.6f), 2.1f * s, new Angle(0), new Angle(180)); p.ClosePath(); p.Fill();
                    break;
                }

                case IconKind.Armor:
                {
                    p.lineWidth = 1.2f * s;                         // chestplate silhouette
                    p.BeginPath();
                    // Chestplate outline with a V neckline dipping to (8, 5); the sides step in to
                    // x 4.6 and 11.4 at y 8.2, below the shoulder pieces.
                    p.MoveTo(P(2.8f, 3.2f)); p.LineTo(P(6f, 3.2f));
                    p.LineTo(P(8f, 5)); p.LineTo(P(10f, 3.2f)); p.LineTo(P(13.2f, 3.2f));
                    p.LineTo(P(13.2f, 7.2f)); p.LineTo(P(11.4f, 8.2f)); p.LineTo(P(11.4f, 13.6f));
                    p.LineTo(P(4.6f, 13.6f)); p.LineTo(P(4.6f, 8.2f)); p.LineTo(P(2.8f, 7.2f));
                    p.ClosePath();
                    p.Stroke();
                    p.lineWidth = 0.9f * s;                         // center seam
                    p.BeginPath(); p.MoveTo(P(8, 6.4f)); p.LineTo(P(8, 13.6f)); p.Stroke();
                    break;
                }

                case IconKind.Ore:               // an uncut stone: faceted hexagon with internal facet lines
                {
                    p.lineWidth = 1.2f * s;
                    p.BeginPath();
                    p.MoveTo(P(2.8f, 10f)); p.LineTo(P(5.4f, 3.8f)); p.LineTo(P(10.6f, 3.2f));
                    p.LineTo(P(13.6f, 8f)); p.LineTo(P(11.2f, 13.4f)); p.LineTo(P(4.8f, 13.4f));
                    p.ClosePath();
                    p.Stroke();
                    p.lineWidth = 0.9f * s;
                    p.BeginPath();
                    // Four facet lines meet at the inner point (8.2, 8.2), joining it to the two
                    // top corners, the bottom edge and the left corner.
                    p.MoveTo(P(5.4f, 3.8f)); p.LineTo(P(8.2f, 8.2f));
                    p.MoveTo(P(10.6f, 3.2f)); p.LineTo(P(8.2f, 8.2f));
                    p.MoveTo(P(8.2f, 8.2f)); p.LineTo(P(8f, 13.4f));
                    p.MoveTo(P(8.2f, 8.2f)); p.LineTo(P(2.8f, 10f));
                    p.Stroke();
                    break;
                }

                // These kinds, like any kind without a case, draw nothing, so they appear only
                // when a PNG exists in Resources/icons.
                case IconKind.Book:
                case IconKind.Guild:
                default:
                    break;
            }
        }
    }
}
