/*
 * Draws a square boss badge as a UI Toolkit element, either from a cached PNG or, when none loads,
 * as vector art. The constructor looks the id up through the static PNG cache. If a texture comes
 * back, it becomes the background and no drawing callback is registered. Otherwise Draw is hooked
 * to generateVisualContent, and on each repaint it works out a pixel-per-unit scale from the
 * element's width. It then picks one of four painters by id. Each painter stacks filled polygons,
 * dots and strokes back to front through the shared Poly and Dot helpers.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // Boss avatar / dungeon badge artwork drawn with Painter2D.
    // Authored on a 24-unit grid and scaled to the live element size.
    public class BossArt : VisualElement
    {
        /// <summary>
        /// Side length of the design grid. Every coordinate and radius in the painters is in these
        /// units, and Draw divides the live width by it.
        /// </summary>
        private const float Grid = 24f;
        /// <summary>
        /// Selects the PNG asset name and the painter branch in Draw, and is fixed for the
        /// element's lifetime.
        /// </summary>
        private readonly string _id;
        /// <summary>
        /// Shared by every BossArt instance, so each id is loaded from Resources at most once per
        /// process, including ids whose load came back null.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _pngs = new System.Collections.Generic.Dictionary<string, Texture2D>();
        // Real pixel-art PNG per boss, if a headshot asset is shipped. These take
        // precedence over the Painter2D vector art below.
        private static Texture2D PngOf(string id)
        {
            // A cached null counts as a hit here, so a boss without a PNG does not trigger a new
            // Resources.Load for each badge built.
            if (_pngs.TryGetValue(id, out var t1)) return t1;
            // Resources.Load returns null when no texture exists at that path. For id "d2" the
            // path asked for is "boss/d2".
            var t = Resources.Load<Texture2D>("boss/" + id);
            // Stored even when t is null, which is what lets the lookup above short-circuit for
            // missing assets.
            _pngs[id] = t;
            return t;
        }

        /// <summary>
        /// The size is applied to both width and height, so the badge is square as long as layout
        /// leaves it at this size.
        /// </summary>
        public BossArt(string dungeonId, float size)
        {
            _id = dungeonId;
            style.width = size;
            style.height = size;
            // Keeps a flex parent from squeezing the badge below its set size, which would also
            // shrink the scale Draw computes.
            style.flexShrink = 0;
            // Pointer events pass through the badge to whatever lies underneath.
            pickingMode = PickingMode.Ignore;
            var png = PngOf(dungeonId);
            // Only one render path is ever set up: a found PNG fills the box scaled to fit, and
            // the vector painter is never subscribed.
            if (png != null)
            {
                style.backgroundImage = new StyleBackground(png);
                style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            }
            else
            {
                // Called each time UI Toolkit regenerates this element's mesh, so the art rescales
                // after a layout change.
                generateVisualContent += Draw;
            }
        }

        /// <summary>
        /// Scales the 24-unit design to the current content box and hands the painter, the point
        /// mapper and the scale to the branch chosen by id.
        /// </summary>
        private void Draw(MeshGenerationContext ctx)
        {
            // Only the width is used, so both axes share one scale. At a 48 px width s is 2, and a
            // point authored at (12, 12.5) lands at (24, 25). A box taller than it is wide leaves
            // empty space below the art.
            float s = contentRect.width / Grid;                       // px per grid unit
            // Local mapper that captures s. Every helper takes it, so grid coordinates are turned
            // into pixels in one place.
            Vector2 P(float x, float y) => new Vector2(x * s, y * s);
            var p = ctx.painter2D;
            // Round caps and joins hold for every stroke drawn below, because no painter resets
            // them.
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;

            // Ids match exactly and are case-sensitive. Each case paints its aura first so the
            // boss is drawn over the glow.
            switch (_id)
            {
                case "d2":
                    Aura(p, P, s, new Color(0.62f, 0.45f, 1f, 0.22f));
                    Golem(p, P, s);
                    break;
                case "d3":
                    Aura(p, P, s, new Color(1f, 0.45f, 0.10f, 0.25f));
                    Giant(p, P, s);
                    break;
                case "raid":
                    Aura(p, P, s, new Color(0.55f, 0.40f, 1f, 0.28f));
                    Dragon(p, P, s);
                    break;
                // Any id not listed above, a null id included, falls through to the grey rock.
                default:
                    Aura(p, P, s, new Color(0.55f, 0.60f, 0.65f, 0.18f));
                    Rock(p, P, s);
                    break;
            }
        }

        /// <summary>
        /// Only builds a closed path from flat x,y pairs and does not paint it. Callers set
        /// fillColor first and call Fill afterwards. The array needs an even length of at least
        /// two, or the indexing throws.
        /// </summary>
        static void Poly(Painter2D p, Func<float, float, Vector2> P, params float[] xy)
        {
            p.BeginPath();
            p.MoveTo(P(xy[0], xy[1]));
            // Starting at index 2 skips the first pair, which MoveTo already used. Each later pair
            // adds an edge, and ClosePath joins the last point back to the first.
            for (int i = 2; i < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
            p.ClosePath();
        }

        /// <summary>
        /// Fills a circle at a grid point with a radius in grid units. It leaves fillColor set to
        /// c, and the next Poly fill will use that unless the caller sets a new one.
        /// </summary>
        static void Dot(Painter2D p, Func<float, float, Vector2> P, float s,
                        float x, float y, float r, Color c)
        {
            p.fillColor = c;
            p.BeginPath();
            // The radius goes through s by hand, because P maps only positions. At s = 2, a
            // 1.2-unit eye core is 2.4 px across its radius.
            p.Arc(P(x, y), r * s, new Angle(0), new Angle(360), ArcDirection.Clockwise);
            p.Fill();
        }

        // Glow behind the boss: a wide disc at half alpha, then the core disc.
        static void Aura(Painter2D p, Func<float, float, Vector2> P, float s, Color c)
        {
            // Both discs share a centre, so the outer ring only shows between radius 8.5 and 11.5.
            // An input alpha of 0.22 gives 0.11 there, and the inner area blends both layers.
            Dot(p, P, s, 12, 12.5f, 11.5f, new Color(c.r, c.g, c.b, c.a * 0.5f));
            Dot(p, P, s, 12, 12.5f, 8.5f, c);
        }

        /// <summary>
        /// Default boss. Layers run shadow, pebbles, base silhouette, then lighter and darker
        /// facets, crack strokes, moss and finally the eyes, so that later shapes overlap earlier
        /// ones.
        /// </summary>
        private void Rock(Painter2D p, Func<float, float, Vector2> P, float s)
        {
            // Ground contact shadow
            Dot(p, P, s, 12, 21.5f, 7f, new Color(0, 0, 0, 0.18f));
            // Pebbles
            Dot(p, P, s, 3.5f, 20.5f, 1.3f, new Color32(110, 120, 130, 255));
            Dot(p, P, s, 20.8f, 21f, 1.1f, new Color32(110, 120, 130, 255));
            Dot(p, P, s, 18.5f, 21.8f, 0.7f, new Color32(140, 150, 160, 255));

            // Rock silhouette in the base tone
            p.fillColor = new Color32(110, 120, 130, 255);
            // Outline of the whole rock. The facet polygons that follow reuse many of its vertices
            // so their edges line up with this outline.
            Poly(p, P, 3, 16, 4, 9, 9, 4, 15, 3, 20, 7, 21, 13, 19, 19, 13, 21.5f, 6, 20.5f);
            p.Fill();
            // Light mass top-left
            p.fillColor = new Color32(156, 166, 176, 255);
            Poly(p, P, 4, 9, 9, 4, 15, 3, 13, 9, 7, 11);
            p.Fill();
            // Mid-right facet
            p.fillColor = new Color32(134, 144, 154, 255);
            Poly(p, P, 15, 3, 20, 7, 18, 12, 13, 9);
            p.Fill();
            // Shadow core (down-right)
            p.fillColor = new Color32(86, 96, 106, 255);
            Poly(p, P, 18, 12, 21, 13, 19, 19, 13, 21.5f, 12, 15);
            p.Fill();
            // Shade wedge (down-left)
            p.fillColor = new Color32(98, 108, 118, 255);
            Poly(p, P, 3, 16, 7, 11, 12, 15, 13, 21.5f, 6, 20.5f);
            p.Fill();
            // Crack
            p.strokeColor = new Color32(58, 66, 74, 255);
            // Line widths are authored in grid units and multiplied by s, so strokes thicken with
            // the badge just as the fills do.
            p.lineWidth = 1.10f * s;
            p.BeginPath();
            // A second MoveTo begins a separate subpath inside one path, so both branches of the
            // crack are stroked by the single Stroke call.
            p.MoveTo(P(7, 11)); p.LineTo(P(10, 14.5f)); p.LineTo(P(9, 19));
            p.MoveTo(P(10, 14.5f)); p.LineTo(P(13.5f, 13.5f)); p.LineTo(P(15, 16.5f));
            p.Stroke();
            // Fissure shine
            p.strokeColor = new Color32(180, 190, 200, 255);
            p.lineWidth = 0.6f * s;
            p.BeginPath();
            p.MoveTo(P(7.5f, 10.6f)); p.LineTo(P(10.4f, 14));
            p.Stroke();
            // Moss tufts
            Dot(p, P, s, 5.5f, 9.5f, 1.2f, new Color32(92, 138, 60, 255));
            Dot(p, P, s, 16.5f, 4.5f, 0.9f, new Color32(92, 138, 60, 255));
            Dot(p, P, s, 19, 15f, 0.80f, new Color32(79, 120, 51, 255));
            // Angry eyes: glow, amber core, pupil — left, and right mirrored
            Dot(p, P, s, 9.5f, 10.5f, 2.0f, new Color(1, 0.85f, 0.30f, 0.35f));
            Dot(p, P, s, 15.5f, 9.5f, 2.0f, new Color(1, 0.85f, 0.30f, 0.35f));
            Dot(p, P, s, 9.5f, 10.5f, 1.2f, new Color32(255, 209, 92, 255));
            Dot(p, P, s, 15.5f, 9.5f, 1.2f, new Color32(255, 209, 92, 255));
            Dot(p, P, s, 9.7f, 10.6f, 0.45f, new Color32(42, 34, 16, 255));
            Dot(p, P, s, 15.7f, 9.6f, 0.45f, new Color32(42, 34, 16, 255));
        }

        /// <summary>
        /// Violet golem for "d2". The four named colours run from darkest to brightest and are
        /// reused for fills, strokes and the glowing core.
        /// </summary>
        private void Golem(Painter2D p, Func<float, float, Vector2> P, float s)
        {
            var void_ = new Color32(42, 31, 70, 255);
            var a = new Color32(61, 46, 102, 255);
            var b = new Color32(122, 92, 200, 255);
            var c = new Color32(185, 148, 255, 255);
            // Ground shadow
            Dot(p, P, s, 12f, 22f, 6.5f, new Color(0, 0, 0, 0.2f));
            // Shoulder caps
            p.fillColor = a;
            Poly(p, P, 2.5f, 7, 5f, 9.5f, 4f, 12.5f, 1f, 11);      p.Fill();
            Poly(p, P, 21.5f, 7, 19f, 9.5f, 20f, 12.5f, 23f, 11);  p.Fill();
            // This void fill stays current for the two shoulder slabs and also for the body
            // polygon below, since nothing changes fillColor in between.
            p.fillColor = void_;
            Poly(p, P, 3, 12, 5.5f, 10f, 8.5f, 12f, 6.5f, 20f, 3, 19);         p.Fill();
            Poly(p, P, 21, 12, 18.5f, 10f, 15.5f, 12f, 17.5f, 20f, 21, 19);    p.Fill();
            // Body (void)
            Poly(p, P, 8.5f, 22.5f, 8, 12, 5.5f, 10f, 8, 4, 12, 1.5f,
                 16, 4, 18.5f, 10f, 16, 12, 15.5f, 22.5f);
            // The body is filled after the slabs, so its edges cover their inner ends.
            p.Fill();
            // Lit facets
            p.fillColor = a;
            Poly(p, P, 8, 4, 12, 1.5f, 12, 8, 9, 6.5f);   p.Fill(); // left face
            Poly(p, P, 8, 12, 12, 10, 12, 18, 9, 14);     p.Fill(); // chest facet
            // Glyph lines: wide violet glow, then the sharp lines + stems
            p.strokeColor = new Color(0.72f, 0.58f, 1f, 0.35f);
            p.lineWidth = 2.2f * s;
            p.BeginPath();
            p.MoveTo(P(12, 1.5f)); p.LineTo(P(12, 12));
            p.MoveTo(P(8, 4)); p.LineTo(P(12, 8)); p.LineTo(P(16, 4));
            p.Stroke();
            p.strokeColor = b;
            p.lineWidth = 0.9f * s;
            p.BeginPath();
            p.MoveTo(P(12, 1.5f)); p.LineTo(P(12, 12));
            p.MoveTo(P(8, 4)); p.LineTo(P(12, 8)); p.LineTo(P(16, 4));
            p.MoveTo(P(9, 14)); p.LineTo(P(12, 18)); p.LineTo(P(15, 14));
            // shoulder stems
            p.MoveTo(P(3, 12)); p.LineTo(P(5.5f, 15));
            p.MoveTo(P(21, 12)); p.LineTo(P(18.5f, 15));
            p.Stroke();
            // Chest core
            Dot(p, P, s, 12, 15, 3.6f, new Color(0.73f, 0.58f, 1f, 0.3f));
            Dot(p, P, s, 12, 15, 2.2f, c);
            Dot(p, P, s, 11.5f, 14.5f, 0.8f, Color.white);
            // Eyes
            Dot(p, P, s, 10.2f, 6.8f, 1.7f, new Color(0.73f, 0.58f, 1f, 0.35f));
            Dot(p, P, s, 13.8f, 6.8f, 1.7f, new Color(0.73f, 0.58f, 1f, 0.35f));
            Dot(p, P, s, 10.2f, 6.8f, 1f, c);
            Dot(p, P, s, 13.8f, 6.8f, 1f, c);
        }

        /// <summary>
        /// Dragon for "raid". Wings go first so the body and head cover their roots, and the
        /// glowing details come last.
        /// </summary>
        private void Dragon(Painter2D p, Func<float, float, Vector2> P, float s)
        {
            var wing = new Color32(23, 17, 36, 255);
            var body = new Color32(42, 32, 64, 255);
            var sca  = new Color32(74, 58, 112, 255);
            var gly  = new Color(0.66f, 0.50f, 1f, 1f);                 // glyph violet
            var fire = new Color32(255, 138, 26, 255);
            var gold = new Color32(255, 209, 59, 255);

            // Strokes the crack pattern with whatever strokeColor and lineWidth are current, so
            // one set of geometry can be layered several times.
            void Cracks()
            {
                p.BeginPath();
                p.MoveTo(P(9.5f, 14)); p.LineTo(P(10.5f, 16.5f));
                p.LineTo(P(9.5f, 19)); p.LineTo(P(10.5f, 21.5f));
                p.MoveTo(P(14.5f, 14)); p.LineTo(P(13.5f, 16.5f));
                p.LineTo(P(14.5f, 19)); p.LineTo(P(13.5f, 21.5f));
                p.MoveTo(P(10.5f, 16.5f)); p.LineTo(P(12f, 17.5f)); p.LineTo(P(13.5f, 16.5f));
                p.MoveTo(P(8f, 12.5f)); p.LineTo(P(9f, 14));
                p.MoveTo(P(16f, 12.5f)); p.LineTo(P(15f, 14));
                p.Stroke();
            }

            // Ground shadow
            Dot(p, P, s, 12f, 22.4f, 7f, new Color(0, 0, 0, 0.22f));
            // Wings (behind body)
            p.fillColor = wing;
            Poly(p, P, 8.5f, 11, 1f, 4f, 0.5f, 9f, 2.5f, 14.5f, 5.5f, 17.5f);     p.Fill();
            Poly(p, P, 15.5f, 11, 23f, 4f, 23.5f, 9f, 21.5f, 14.5f, 18.5f, 17.5f); p.Fill();
            // Wing webbing — faint glyph-violet vein lines, left then right
            p.strokeColor = new Color(gly.r, gly.g, gly.b, 0.55f);
            p.lineWidth = 0.7f * s;
            p.BeginPath();
            p.MoveTo(P(8.5f, 11)); p.LineTo(P(1.5f, 4.5f));
            p.MoveTo(P(8f, 12)); p.LineTo(P(1.2f, 9));
            p.MoveTo(P(7.5f, 13.5f)); p.LineTo(P(3f, 14.5f));
            p.Stroke();
            p.BeginPath();
            p.MoveTo(P(15.5f, 11)); p.LineTo(P(22.5f, 4.5f));
            p.MoveTo(P(16f, 12)); p.LineTo(P(22.8f, 9));
            p.MoveTo(P(16.5f, 13.5f)); p.LineTo(P(21f, 14.5f));
            p.Stroke();
            // Horns
            p.fillColor = sca;
            Poly(p, P, 8.5f, 6.5f, 6f, 1.5f, 10f, 5f); p.Fill();
            Poly(p, P, 15.5f, 6.5f, 18f, 1.5f, 14f, 5f); p.Fill();
            // Sitting body and head
            p.fillColor = body;
            Poly(p, P, 7f, 22, 6.5f, 14f, 9f, 11, 15f, 11, 17.5f, 14, 17f, 22); p.Fill();
            Poly(p, P, 8f, 5, 12f, 3.5f, 16f, 5, 17.2f, 8.5f, 15f, 11.5f,
                 13.5f, 13, 10.5f, 13, 9f, 11.5f, 6.8f, 8.5f);
            p.Fill();
            // Shaded right half of head and body
            p.fillColor = wing;
            // The right halves are repainted in the darker wing colour along the x = 12 centre
            // line, which splits head and body into a lit left side and a shaded right side.
            Poly(p, P, 12f, 3.5f, 16f, 5, 17.2f, 8.5f, 15f, 11.5f, 13.5f, 13, 12f, 13);
            p.Fill();
            Poly(p, P, 12f, 11, 15f, 11, 17.5f, 14, 17f, 22, 12f, 22);  p.Fill();
            // Scale rows across the belly
            p.strokeColor = new Color(0, 0, 0, 0.35f);
            p.lineWidth = 0.45f * s;
            p.BeginPath();
            p.MoveTo(P(8f, 15)); p.LineTo(P(16f, 15));
            p.MoveTo(P(7.5f, 17.5f)); p.LineTo(P(16.5f, 17.5f));
            p.MoveTo(P(7.5f, 20)); p.LineTo(P(16.5f, 20));
            p.Stroke();
            // Cracks: glowing halo + glyph core + faint specular hairline
            p.strokeColor = new Color(gly.r, gly.g, gly.b, 0.3f);
            // Three passes over the same cracks: 1.5-unit halo, 0.55-unit core, 0.2-unit
            // highlight. Each narrower pass sits inside the one before it.
            p.lineWidth = 1.5f * s; Cracks();
            p.strokeColor = gly;
            p.lineWidth = 0.55f * s; Cracks();
            p.strokeColor = new Color(0.92f, 0.88f, 1f, 0.8f);
            p.lineWidth = 0.2f * s; Cracks();
            // Chest rune: soft halo, bright core
            Dot(p, P, s, 12f, 17.5f, 2.2f, new Color(gly.r, gly.g, gly.b, 0.22f));
            Dot(p, P, s, 12f, 17.5f, 0.9f, new Color(0.85f, 0.78f, 1f, 0.9f));
            // Angry mid-tone brow
            p.fillColor = sca;
            // The brow is drawn after the head and before the eye slits, so the slits show on top
            // of it.
            Poly(p, P, 9.5f, 9.5f, 14.5f, 9.5f, 13.5f, 12, 10.5f, 12); p.Fill();
            // Pale slits, then an amber wedge between them
            p.fillColor = new Color32(242, 238, 255, 255);
            Poly(p, P, 10.2f, 11.6f, 10.7f, 12.6f, 11.2f, 11.6f); p.Fill();
            Poly(p, P, 12.8f, 11.6f, 13.3f, 12.6f, 13.8f, 11.6f); p.Fill();
            p.fillColor = new Color(1f, 0.55f, 0.15f, 0.8f);
            Poly(p, P, 11.3f, 11.7f, 12.7f, 11.7f, 12f, 12.4f); p.Fill();
            // Glowing orange-to-gold spots
            Dot(p, P, s, 9.9f, 7.4f, 1.6f, new Color(1f, 0.55f, 0.10f, 0.35f));
            Dot(p, P, s, 14.1f, 7.4f, 1.6f, new Color(1f, 0.55f, 0.10f, 0.35f));
            p.fillColor = fire;
            // These orange shapes fill the space between the glow dots and the small gold centres
            // drawn next.
            Poly(p, P, 8.6f, 7.4f, 10.4f, 6.4f, 11.2f, 7.4f, 10.4f, 8.2f); p.Fill();
            Poly(p, P, 15.4f, 7.4f, 13.6f, 6.4f, 12.8f, 7.4f, 13.6f, 8.2f); p.Fill();
            p.fillColor = gold;
            Dot(p, P, s, 10.1f, 7.3f, 0.35f, gold);
            Dot(p, P, s, 13.9f, 7.3f, 0.35f, gold);
            // Sparkle specks
            Dot(p, P, s, 4.5f, 17.5f, 0.4f, gly);
            Dot(p, P, s, 19.8f, 18f, 0.35f, gly);
            Dot(p, P, s, 3f, 2.5f, 0.35f, new Color(gly.r, gly.g, gly.b, 0.7f));
            Dot(p, P, s, 21f, 2f, 0.4f, new Color(gly.r, gly.g, gly.b, 0.7f));
        }

        /// <summary>
        /// Fiery giant for "d3". The shape order is the same as for the dragon: horns, shoulder
        /// slabs, body, lit facets, then the glowing cracks and eyes.
        /// </summary>
        private void Giant(Painter2D p, Func<float, float, Vector2> P, float s)
        {
            var a = new Color32(42, 16, 10, 255);
            var b = new Color32(62, 24, 16, 255);
            var c = new Color32(86, 36, 24, 255);
            var d = new Color32(255, 122, 26, 255);
            var e = new Color32(255, 209, 59, 255);

            // Layered the same way as the dragon's cracks. Several strokes here reach out onto the
            // shoulder slabs and head, outside the chest.
            void Cracks()
            {
                p.BeginPath();
                p.MoveTo(P(9f, 12)); p.LineTo(P(11f, 16)); p.LineTo(P(10f, 21));
                p.MoveTo(P(15f, 12)); p.LineTo(P(13f, 17)); p.LineTo(P(15f, 21));
                p.MoveTo(P(11f, 16)); p.LineTo(P(13f, 17));
                p.MoveTo(P(3f, 12)); p.LineTo(P(4f, 17));
                p.MoveTo(P(21f, 12)); p.LineTo(P(20f, 17));
                p.MoveTo(P(10f, 4.5f)); p.LineTo(P(11f, 8));
                p.MoveTo(P(14f, 4.5f)); p.LineTo(P(13f, 8));
                p.Stroke();
            }

            // Ground shadow
            Dot(p, P, s, 12f, 22.2f, 7.5f, new Color(0, 0, 0, 0.22f));
            // Horns
            p.fillColor = a;
            Poly(p, P, 7.5f, 4, 5f, 0.5f, 8.5f, 2.5f); p.Fill();
            Poly(p, P, 16.5f, 4, 19f, 0.5f, 15.5f, 2.5f); p.Fill();
            // Shoulder slabs
            p.fillColor = b;
            Poly(p, P, 1f, 10, 4.5f, 8.5f, 7.5f, 11, 5.5f, 21, 1f, 20);   p.Fill();
            Poly(p, P, 23f, 10, 19.5f, 8.5f, 16.5f, 11, 18.5f, 21, 23f, 20); p.Fill();
            // Massive body
            Poly(p, P, 7f, 22.5f, 7f, 11, 4.5f, 8.5f, 7f, 3f, 12f, 1.5f,
                 17f, 3, 19.5f, 8.5f, 17f, 11, 17f, 22.5f);
            // This body fill still uses colour b from the shoulder slabs, which blends body and
            // shoulders into a single mass.
            p.Fill();
            // Lit facets on head and chest
            p.fillColor = c;
            Poly(p, P, 7f, 3, 12f, 1.5f, 12f, 9, 8.5f, 8);   p.Fill();
            Poly(p, P, 7f, 11, 12f, 11, 12f, 20, 8.5f, 18);  p.Fill();
            // Ember cracks — wide glow, orange, hot filament
            p.strokeColor = new Color(1f, 0.48f, 0.10f, 0.35f);
            // Glow widths shrink from 2.6 to 1.1 to 0.45 units, so the translucent outer glow
            // stays visible on each side of the hotter lines.
            p.lineWidth = 2.6f * s; Cracks();
            p.strokeColor = d;
            p.lineWidth = 1.1f * s; Cracks();
            p.strokeColor = new Color(1f, 0.9f, 0.4f, 0.8f);
            p.lineWidth = 0.45f * s; Cracks();
            // Ember specks on the crack tips
            Dot(p, P, s, 10f, 21.8f, 0.8f, d);
            Dot(p, P, s, 15f, 22f, 0.7f, d);
            Dot(p, P, s, 4.2f, 18.2f, 0.6f, d);
            // Eyes: glow, then gold slits
            Dot(p, P, s, 9.7f, 7f, 1.9f, new Color(1f, 0.7f, 0.2f, 0.35f));
            Dot(p, P, s, 14.3f, 7f, 1.9f, new Color(1f, 0.7f, 0.2f, 0.35f));
            p.fillColor = e;
            Poly(p, P, 8.3f, 6f, 11.2f, 7f, 8.3f, 8.2f);     p.Fill();
            Poly(p, P, 15.7f, 6f, 12.8f, 7f, 15.7f, 8.2f);   p.Fill();
            // Chest coal + sparks
            Dot(p, P, s, 12f, 15.5f, 3.4f, new Color(1f, 0.48f, 0.10f, 0.28f));
            Dot(p, P, s, 5.5f, 4.5f, 0.45f, e);
            Dot(p, P, s, 19.5f, 5.5f, 0.4f, e);
            Dot(p, P, s, 21.5f, 2.5f, 0.35f, d);
            Dot(p, P, s, 2.5f, 6f, 0.35f, d);
        }
    }
}
