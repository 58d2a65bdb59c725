/*
 * Renders one item icon inside a fixed-size UI Toolkit element, either as a PNG loaded from
 * Resources under "items/<id>" or as vector art painted by Draw on a 24-unit grid scaled to the
 * element. Image and silhouette lookups are cached per id in static dictionaries that every
 * instance shares. When a PNG exists, BindImage adds an image child, plus two tinted silhouette
 * layers behind it that RefreshGlow shows for an aura. Otherwise Draw picks a drawing routine from
 * the id and the Kind and Slot that Items reports. Draw stores the scale, rarity, palette and
 * variant in fields that Poly, Disc, Ornament and the slot routines then read, so those helpers
 * are only meant to run inside a Draw pass.
 */
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // Vector icons drawn with Painter2D on a 24×24 grid: flat fills, one line colour, round caps.
    // Items that ship a PNG under Resources/items show that picture instead.
    public class ItemArt : VisualElement
    {
        /// <summary>
        /// Drawing coordinates run from 0 to 24 on both axes. Draw divides the shorter side of the
        /// content rect by this value to get the scale, so a 48-pixel tile gets s = 2.
        /// </summary>
        const float Grid = 24f;

        // Images take priority over the vector drawing — item id names the png.  Looked up once
        // per id, cached, so a missing image costs nothing in generateVisualContent.
        static readonly Dictionary<string, Texture2D> _pngs = new Dictionary<string, Texture2D>();

        /// <summary>
        /// The current item id. A null or empty id has no PNG (PngOf returns null), so it goes to
        /// the vector path.
        /// </summary>
        string _id;
        /// <summary>
        /// The child that shows the PNG. It is created the first time a PNG-backed id is bound,
        /// then reused for later ids and hidden when the new id has no PNG.
        /// </summary>
        VisualElement _img;
        /// <summary>
        /// Inner glow layer. It stays null when no PNG has been bound yet or the silhouette could
        /// not be built, and Draw checks for null to fall back to the vector ring aura.
        /// </summary>
        VisualElement _glowA;
        /// <summary>
        /// Outer, wider glow layer. It is added before _glowA and _img, and later children render
        /// on top, so it sits at the back.
        /// </summary>
        VisualElement _glowB;
        /// <summary>
        /// True while the bound id has a PNG. Draw then skips the vector art, and RefreshGlow needs
        /// it to show the glow layers.
        /// </summary>
        bool _hasImg;
        /// <summary>
        /// Tier colours for the equipment drawings. Draw only sets this in the equipment branch,
        /// just before calling the slot routine.
        /// </summary>
        Palette _pal;

        /// <summary>
        /// Changing the id rebinds the PNG child and then requests a repaint, so the vector path
        /// also redraws for ids without an image.
        /// </summary>
        public string ItemId
        {
            get { return _id; }
            set { _id = value; BindImage(); MarkDirtyRepaint(); }
        }

        // size is fixed and set up front so generateVisualContent never sees a zero rect.
        public ItemArt(string itemId, float size)
        {
            // BindImage runs at the end of the constructor, before any layout pass, so it cannot
            // use the resolved width and falls back to the inline width set here.
            _id = itemId;
            style.width = size;
            style.height = size;
            // flexShrink 0 stops a flex parent from squeezing the tile below its fixed size.
            style.flexShrink = 0;
            // Ignoring picking lets pointer events reach the element underneath the icon.
            pickingMode = PickingMode.Ignore;
            // Draw paints the vector art into this element's own mesh. Children such as the PNG
            // and the glow layers render on top of it.
            generateVisualContent += Draw;
            BindImage();
        }

        // Silhouette textures for the glow, created once per item from the same
        // PNG the tile uses (white alpha shape) and memoised.
        static readonly Dictionary<string, Texture2D> _sils = new Dictionary<string, Texture2D>();

        // The item's silhouette texture (null when it has no PNG).
        public static Texture2D Silhouette(string id)
        {
            // Returns null for an id without a PNG, and also when SilOf could not read the PNG's
            // pixels.
            var png = PngOf(id);
            return png == null ? null : SilOf(id, png);
        }

        /// <summary>
        /// Builds a white mask from the PNG's alpha so that a tint colour alone decides the glow
        /// colour. Results are cached by id, null included, so an unreadable texture is only tried
        /// once.
        /// </summary>
        static Texture2D SilOf(string id, Texture2D src)
        {
            Texture2D t;
            if (_sils.TryGetValue(id, out t)) return t;
            try
            {
                // GetPixels32 throws when the texture is not CPU-readable. That case is caught
                // below and stored as null.
                var px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    var a = px[i].a;
                    // A hard alpha threshold: 41 becomes fully opaque and 40 becomes fully
                    // transparent. Semi-transparent edges therefore never blur the glow outline.
                    px[i] = new Color32(255, 255, 255, a > 40 ? (byte)255 : (byte)0);
                }
                // Same size as the source, no mipmaps. Bilinear filtering softens the stretched
                // silhouette when the glow layer scales it up.
                t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Bilinear;
                t.SetPixels32(px);
                // Apply uploads the edited pixels so the texture can be used as a background
                // image.
                t.Apply();
            }
            catch { t = null; }   // not readable → no glow, never an error
            // Null is cached as well, so a failed id does not rerun the pixel loop on every bind.
            _sils[id] = t;
            return t;
        }

        /// <summary>
        /// Makes a hidden layer that overhangs each edge of the tile by grow pixels. The
        /// Contain-fitted silhouette then comes out slightly larger than the icon, and only its rim
        /// shows around the PNG.
        /// </summary>
        VisualElement Glow(Texture2D sil, float grow) => new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = {
                position = Position.Absolute,
                left = -grow, top = -grow, right = -grow, bottom = -grow,
                backgroundImage = new StyleBackground(sil),
                backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)),
                backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat)),
                backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center)),
                backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center)),
                display = DisplayStyle.None,
            },
        };

        void RefreshGlow()
        {
            // No silhouette layers exist, so there is nothing to toggle. Draw paints a ring aura
            // instead.
            if (_glowA == null) return;
            // The glow shows only when an aura is set and the current id has a PNG.
            bool on = _hasAura && _hasImg;
            _glowA.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            _glowB.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (!on) return;
            // The inner layer uses 0.95× the aura alpha, capped at 1, and the outer uses 0.4×. For
            // an aura alpha of 0.8 that gives 0.76 inside and 0.32 outside.
            _glowA.style.unityBackgroundImageTintColor = new Color(_aura.r, _aura.g, _aura.b, Mathf.Min(1f, _aura.a * 0.95f));
            _glowB.style.unityBackgroundImageTintColor = new Color(_aura.r, _aura.g, _aura.b, _aura.a * 0.4f);
        }

        // The item's own PNG (null when it has none) — exposes the same lookup the tile uses.
        public static Texture2D Tex(string id) => PngOf(id);

        /// <summary>
        /// Shared cache of Resources lookups by id. Because the dictionary also stores null
        /// results, a missing image costs one Resources.Load per id.
        /// </summary>
        static Texture2D PngOf(string id)
        {
            // Null or empty ids return early, before touching the dictionary, which would reject a
            // null key.
            if (string.IsNullOrEmpty(id)) return null;
            Texture2D t;
            if (_pngs.TryGetValue(id, out t)) return t;
            // The texture must sit at Resources/items/<id>. Resources.Load returns null when
            // nothing is there.
            t = Resources.Load<Texture2D>("items/" + id);
            _pngs[id] = t;
            return t;
        }

        /// <summary>
        /// Syncs the image child and glow layers with _id. It is called from the constructor and
        /// from the ItemId setter.
        /// </summary>
        void BindImage()
        {
            var png = PngOf(_id);
            _hasImg = png != null;
            if (_hasImg)
            {
                if (_img == null)
                {
                    // Sizes the glow from the laid-out width if there is one, otherwise from the
                    // inline width the constructor set.
                    var w = resolvedStyle.width > 0 ? resolvedStyle.width : style.width.value.value;
                    var sil = SilOf(_id, png);
                    if (sil != null)
                    {
                        // Overhang is 16% of the width for the outer layer (at least 4 px) and 8%
                        // for the inner (at least 2 px). A 64-px tile gives 10.24 and 5.12; a
                        // 20-px tile hits the minimums of 4 and 2.
                        _glowB = Glow(sil, Mathf.Max(4f, w * 0.16f));
                        Add(_glowB);
                        _glowA = Glow(sil, Mathf.Max(2f, w * 0.08f));
                        Add(_glowA);
                    }
                    // The image child fills the whole tile. Contain keeps the PNG's aspect ratio,
                    // centred, with no tiling.
                    _img = new VisualElement { pickingMode = PickingMode.Ignore };
                    _img.style.position = Position.Absolute;
                    _img.style.left = 0; _img.style.top = 0; _img.style.right = 0; _img.style.bottom = 0;
                    _img.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                    _img.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
                    _img.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
                    _img.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
                    Add(_img);
                }
                // The texture is reassigned on every bind, so a reused child shows the new id's
                // picture.
                _img.style.backgroundImage = new StyleBackground(png);
                _img.style.display = DisplayStyle.Flex;
                // Reapplies visibility and tint to the glow layers for the current aura.
                RefreshGlow();
            }
            else if (_img != null) _img.style.display = DisplayStyle.None;
        }

        // Base colours shared by the drawings.
        static readonly Color32 Steel = new Color32(0x8C, 0x9A, 0xA8, 255);
        /// <summary>
        /// Shared base colours: Steel, SteelDark, Leather and Gold feed the tier palettes, and the
        /// others are used directly by the non-equipment drawings.
        /// </summary>
        static readonly Color32 SteelDark = new Color32(0x5E, 0x6B, 0x78, 255);
        static readonly Color32 Wood = new Color32(0xA9, 0x7C, 0x50, 255);
        static readonly Color32 Leather = new Color32(0x8A, 0x5A, 0x33, 255);
        static readonly Color32 Cloth = new Color32(0x4A, 0x6B, 0x8A, 255);
        static readonly Color32 Gold = new Color32(0xE0, 0xA9, 0x1B, 255);
        static readonly Color32 Paper = new Color32(0xEE, 0xE3, 0xC8, 255);
        static readonly Color32 Ink = new Color32(0x6B, 0x5B, 0x3E, 255);
        /// <summary>
        /// The single outline colour. Poly and Disc stroke with it when asked, and several routines
        /// use it for their wide under-strokes.
        /// </summary>
        static readonly Color32 Line = new Color32(0x2B, 0x2F, 0x38, 255);

        /// <summary>
        /// main is the body fill, dark is used for shading and details, and accent is used for
        /// highlights and bands.
        /// </summary>
        struct Palette { public Color32 main, dark, accent; }

        // Per-tier art palettes, same hues across the slots so a rarity reads at a glance.
        static Palette PaletteOf(int rarity)
        {
            // The rarity index comes from Items.RarityOf cast to int. Values 0 to 5 have their own
            // palette; any other value, including 6, uses the default one. Its accent matches the
            // gold used for tier-6 ornaments and the rune dots.
            switch (rarity)
            {
                case 0: return new Palette { main = new Color32(0x8E, 0x82, 0x74, 255), dark = new Color32(0x5C, 0x53, 0x4A, 255), accent = new Color32(0xB8, 0xAE, 0x9E, 255) };
                case 1: return new Palette { main = Leather, dark = new Color32(0x5F, 0x3E, 0x22, 255), accent = Gold };
                case 2: return new Palette { main = Steel, dark = SteelDark, accent = new Color32(0xD6, 0xE2, 0xEE, 255) };
                case 3: return new Palette { main = new Color32(0x3B, 0x47, 0x6E, 255), dark = new Color32(0x24, 0x2C, 0x48, 255), accent = new Color32(0x5F, 0xE3, 0xD0, 255) };
                case 4: return new Palette { main = new Color32(0xE0, 0xA9, 0x1B, 255), dark = new Color32(0xA6, 0x76, 0x0C, 255), accent = new Color32(0xFF, 0xE8, 0x8A, 255) };
                case 5: return new Palette { main = new Color32(0x4F, 0xD1, 0xC5, 255), dark = new Color32(0x2A, 0x8C, 0x86, 255), accent = new Color32(0xFF, 0x9A, 0xD5, 255) };
                default: return new Palette { main = new Color32(0x2A, 0x2B, 0x36, 255), dark = new Color32(0x0F, 0x10, 0x16, 255), accent = new Color32(0xFF, 0xD1, 0x3B, 255) };
            }
        }

        // -1 for an _lo id, +1 for an _hi id, 0 otherwise
        static int VariantOf(string id) => string.IsNullOrEmpty(id) ? 0 : id.EndsWith("_lo") ? -1 : id.EndsWith("_hi") ? 1 : 0;

        // Passive-skill glow behind an equipped piece. null = no halo.
        Color _aura;
        /// <summary>
        /// A separate flag because Color is a struct. _aura keeps its last value after the aura is
        /// cleared, but nothing reads it while this flag is false.
        /// </summary>
        bool _hasAura;
        /// <summary>
        /// Setting null hides the glow layers and drops the vector aura on the next repaint. Any
        /// other value updates the layer tints and repaints.
        /// </summary>
        public Color? Aura
        {
            get { return _hasAura ? _aura : null; }
            set { _hasAura = value.HasValue; if (value.HasValue) _aura = value.Value; RefreshGlow(); MarkDirtyRepaint(); }
        }

        /// <summary>
        /// Three dots near the bottom-left corner at grid (3.2,21.2), (6,22) and (8.8,21.2), joined
        /// by a thin stroke. They use a fixed colour, whatever the palette, and are drawn last so
        /// nothing covers them.
        /// </summary>
        void DrawArtifactRunes(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            p.fillColor = new Color32(0xFF, 0xD1, 0x3B, 255);
            foreach (var rp in new[] { (3.2f, 21.2f), (6f, 22f), (8.8f, 21.2f) })
            {
                float cx = rp.Item1, cy = rp.Item2;
                p.BeginPath(); p.Arc(P(cx, cy), 0.95f * s, new UnityEngine.UIElements.Angle(0f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise); p.Fill();
            }
            p.strokeColor = new Color32(0xFF, 0xD1, 0x3B, 255); p.lineWidth = 0.8f * s;
            p.BeginPath(); p.MoveTo(P(3.2f, 21.2f)); p.LineTo(P(6f, 22f)); p.LineTo(P(8.8f, 21.2f)); p.Stroke();
        }

        // Variant marks on top of the piece: _lo gets a crack line, _hi a gold sparkle.
        void DrawVariant(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // _var is set in Draw just before the slot routine runs, so this reflects the current
            // id's suffix.
            if (_var < 0)
            {
                // crack line
                p.strokeColor = new Color32(0x2B, 0x24, 0x1E, 255); p.lineWidth = 1.1f * s;
                // A four-point zigzag running down from the upper-left quarter to about the
                // centre, drawn over the finished piece.
                p.BeginPath(); p.MoveTo(P(6.5f, 6.5f)); p.LineTo(P(9.5f, 10f)); p.LineTo(P(8.5f, 12.5f)); p.LineTo(P(12f, 16f)); p.Stroke();
            }
            else if (_var > 0)
            {
                // gold sparkle
                p.fillColor = new Color32(0xFF, 0xC2, 0x2E, 255);
                // An eight-point star centred near (19,6): long points reach 3.5 units up and down
                // and 3.5 to the sides, and the four short ones sit 1 unit out on the diagonals.
                p.BeginPath(); p.MoveTo(P(19f, 2.5f)); p.LineTo(P(20f, 5f)); p.LineTo(P(22.5f, 6f)); p.LineTo(P(20f, 7f)); p.LineTo(P(19f, 9.5f)); p.LineTo(P(18f, 7f)); p.LineTo(P(15.5f, 6f)); p.LineTo(P(18f, 5f)); p.ClosePath(); p.Fill();
            }
        }

        /// <summary>
        /// Any id not listed, including unknown ores, gets the default colour and is drawn with the
        /// rock-chunk shape in DrawOre.
        /// </summary>
        static Color32 OreColor(string id)
        {
            switch (id)
            {
                case "ore_coal": return new Color32(0x3A, 0x3F, 0x45, 255);
                case "ore_iron": return new Color32(0x9B, 0x7A, 0x5F, 255);
                case "ore_silver": return new Color32(0xC2, 0xCB, 0xD4, 255);
                case "ore_gold": return new Color32(0xE8, 0xB8, 0x2A, 255);
                case "ore_emerald": return new Color32(0x27, 0xC0, 0x6E, 255);
                case "ore_diamond": return new Color32(0x9F, 0xE8, 0xFF, 255);
                default: return new Color32(0x9E, 0xA6, 0xAD, 255);
            }
        }

        /// <summary>
        /// Runs in each repaint pass. The first matching branch draws the icon and returns: image,
        /// then prism, ore, chest, scroll, ticket, equipment, costume, and finally the unknown
        /// placeholder.
        /// </summary>
        void Draw(MeshGenerationContext ctx)
        {
            var r = contentRect;
            // The rect can be empty before layout. The guard also keeps s from being near zero.
            if (r.width <= 1 || r.height <= 1) return;
            // Uses the shorter side so the art stays square. A 48×40 rect gives s = 40/24 ≈ 1.667,
            // and the drawing fills 40×40 from the top-left corner.
            float s = Mathf.Min(r.width, r.height) / Grid;
            // Converts grid units to pixels. It is passed to every helper as a Func so each
            // routine can work in grid units.
            Vector2 P(float x, float y) => new Vector2(x * s, y * s);
            // Poly, Disc and Ornament read this field for line widths and radii because they are
            // not passed s.
            _s = s;
            // Set before branching because Ornament, the belt buckle and the necklace beads read
            // it.
            _rarity = (int)Items.RarityOf(_id);
            var p = ctx.painter2D;
            // Default stroke style for the pass. Most routines then set their own lineWidth before
            // stroking.
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            p.lineWidth = 1.6f * s;
            // def can be null for an id Items does not know, so every Kind check below tests for
            // null first.
            var def = Items.Get(_id);
            if (_hasImg)
            {
                // texture carries the artwork; when the silhouette overlay couldn't be built
                // the aura falls back to a vector ring.
                if (_hasAura && _glowA == null) DrawRingAura(p, P, s);
                return;
            }
            // prism and scroll are matched by id before their Kind is checked, so they keep their
            // own art whatever kind Items gives them.
            if (_id == "prism") { DrawPrism(p, P, s); return; }
            if (def != null && def.Kind == ItemKind.Ore) { DrawOre(p, P, s); return; }
            if (def != null && def.Kind == ItemKind.Chest) { DrawChest(p, P, s); return; }
            if (_id == "scroll") { DrawScroll(p, P, s); return; }
            if (def != null && def.Kind == ItemKind.Ticket) { DrawTicket(p, P, s); return; }
            if (def != null && def.Kind == ItemKind.Equip)
            {
                // Palette and variant are only refreshed here, right before the slot routine and
                // DrawVariant use them.
                _pal = PaletteOf((int)Items.RarityOf(_id));
                _var = VariantOf(_id);
                bool drawn = true;
                // The aura is painted first so the piece drawn afterwards covers its centre.
                if (_hasAura)
                {
                    // Pickaxes get glow strokes that follow their handle and head; every other
                    // slot gets the round ring.
                    if (def.Slot == EquipSlot.Pickaxe) DrawPickaxeAura(p, P, s); else DrawRingAura(p, P, s);
                }
                switch (def.Slot)
                {
                    case EquipSlot.Pickaxe: DrawPickaxe(p, P, s); break;
                    case EquipSlot.Helmet: DrawHelmet(p, P, s); break;
                    case EquipSlot.Glove: DrawGlove(p, P, s); break;
                    case EquipSlot.Belt: DrawBelt(p, P, s); break;
                    case EquipSlot.Necklace: DrawNecklace(p, P, s); break;
                    case EquipSlot.Boots: DrawBoots(p, P, s); break;
                    // A slot without its own art falls through to the costume check and then to
                    // DrawUnknown. Any aura already painted stays under that fallback.
                    default: drawn = false; break;
                }
                if (drawn)
                {
                    DrawVariant(p, P, s);
                    // mythical tier or better earns gold rune corners
                    if (Items.RarityOf(_id) >= Rarity.Mythical) DrawArtifactRunes(p, P, s);
                    return;
                }
            }
            if (def != null && def.Kind == ItemKind.Costume) { DrawCostume(p, P, s); return; }
            DrawUnknown(p, P, s);
        }

        /// <summary>
        /// xy is a flat list of x,y pairs in grid units, and the polygon closes back to the first
        /// pair. It needs at least one pair, and an odd count would index past the end on the last
        /// LineTo.
        /// </summary>
        void Poly(Painter2D p, System.Func<float, float, Vector2> P, Color32 fill, bool outline, params float[] xy)
        {
            p.fillColor = fill;
            p.BeginPath();
            p.MoveTo(P(xy[0], xy[1]));
            for (int i = 2; i < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
            p.ClosePath();
            p.Fill();
            // The outline pass overwrites strokeColor and lineWidth, so callers that stroke
            // afterwards set their own again.
            if (outline) { p.strokeColor = Line; p.lineWidth = 0.9f * _s; p.Stroke(); }
        }

        /// <summary>
        /// A full circle whose centre and radius are in grid units, both scaled by _s.
        /// </summary>
        void Disc(Painter2D p, System.Func<float, float, Vector2> P, float cx, float cy, float rad, Color32 fill, bool outline = false)
        {
            p.fillColor = fill;
            p.BeginPath();
            p.Arc(P(cx, cy), rad * _s, new UnityEngine.UIElements.Angle(0f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise);
            p.ClosePath();
            p.Fill();
            if (outline) { p.strokeColor = Line; p.lineWidth = 0.9f * _s; p.Stroke(); }
        }

        /// <summary>
        /// A diamond of half-size r with an outline. The lighter triangle over its upper half and a
        /// small white dot above and left of centre give the shine.
        /// </summary>
        void Gem(Painter2D p, System.Func<float, float, Vector2> P, float cx, float cy, float r, Color32 c)
        {
            Poly(p, P, c, true, cx, cy - r, cx + r, cy, cx, cy + r, cx - r, cy);
            // Mixing 45% towards white. For a channel of 100 that gives 100 + 155 × 0.45 = 169.75,
            // which is stored as 169.
            Poly(p, P, Mix(c, Color.white, 0.45f), false, cx, cy - r, cx + r, cy, cx - r, cy);
            Disc(p, P, cx - r * 0.25f, cy - r * 0.35f, r * 0.22f, Color.white);
        }

        /// <summary>
        /// An eight-point star. The long points reach r along the axes and the short ones reach
        /// 0.28r on each axis along the diagonals, filled with no outline.
        /// </summary>
        void Sparkle(Painter2D p, System.Func<float, float, Vector2> P, float cx, float cy, float r, Color32 c)
        {
            Poly(p, P, c, false,
                cx, cy - r, cx + r * 0.28f, cy - r * 0.28f, cx + r, cy,
                cx + r * 0.28f, cy + r * 0.28f, cx, cy + r, cx - r * 0.28f, cy + r * 0.28f,
                cx - r, cy, cx - r * 0.28f, cy - r * 0.28f);
        }

        // Corner ornaments per rarity tier — drawn at the gem spot of each equipment icon so
        // tier reads at the same place everywhere.
        int _rarity;
        /// <summary>
        /// Set in Draw only for equipment ids. DrawVariant is the only reader.
        /// </summary>
        int _var;     // -1: _lo / +1: _hi — same item, different variant
        float _s;     // size of the icon currently being drawn, for ornaments / corner details

        /// <summary>
        /// gx,gy is the ornament spot each slot routine passes. The mark grows with _rarity.
        /// </summary>
        void Ornament(Painter2D p, System.Func<float, float, Vector2> P, float gx, float gy)
        {
            // Tier 0 and any value above 6 draw nothing. Tier 1 is a gold disc and tier 2 a single
            // short bright stroke. Tiers 3 to 6 are gems of radius 2.1 to 2.4, and tiers 5 and 6
            // add sparkles offset about 4 units diagonally.
            switch (_rarity)
            {
                case 1: Disc(p, P, gx, gy, 1.2f, Gold, true); break;
                case 2:
                    p.strokeColor = new Color32(0xF2, 0xF7, 0xFC, 255); p.lineWidth = 1.1f * _s;
                    p.BeginPath(); p.MoveTo(P(gx - 2.2f, gy - 1.6f)); p.LineTo(P(gx + 1.6f, gy - 2.6f)); p.Stroke();
                    break;
                case 3: Gem(p, P, gx, gy, 2.1f, new Color32(0x5F, 0xE3, 0xD0, 255)); break;
                case 4: Gem(p, P, gx, gy, 2.3f, new Color32(0xE0, 0x39, 0x39, 255)); break;
                case 5:
                    Gem(p, P, gx, gy, 2.4f, new Color32(0xFF, 0x9A, 0xD5, 255));
                    Sparkle(p, P, gx + 4.2f, gy - 3.6f, 1.6f, new Color32(0xFF, 0xFF, 0xFF, 255));
                    Sparkle(p, P, gx - 4.4f, gy + 3.2f, 1.2f, new Color32(0xFF, 0xFF, 0xFF, 255));
                    break;
                case 6:
                    Gem(p, P, gx, gy, 2.4f, new Color32(0xFF, 0xD1, 0x3B, 255));
                    Sparkle(p, P, gx + 4.4f, gy - 3.4f, 1.6f, new Color32(0xFF, 0xD1, 0x3B, 255));
                    break;
            }
        }

        // 24-grid art per equipment slot: flat fills, one line colour, round caps.
        // Pickaxe: wooden handle with grip wraps, a curved head in the tier colour with a
        // highlight along its top, and a pommel disc carrying the tier ornament.
        void DrawPickaxe(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // The handle is drawn twice along the same line: 4.2 wide in the outline colour, then
            // 2.6 wide in wood. That leaves a 0.8-unit outline on each side.
            p.strokeColor = Line; p.lineWidth = 4.2f * s; p.lineCap = LineCap.Round;
            p.BeginPath(); p.MoveTo(P(9.2f, 7.4f)); p.LineTo(P(16.6f, 20.4f)); p.Stroke(); // handle
            p.strokeColor = Wood; p.lineWidth = 2.6f * s;
            p.BeginPath(); p.MoveTo(P(9.2f, 7.4f)); p.LineTo(P(16.6f, 20.4f)); p.Stroke();
            // Two short wrap strokes across the lower handle in a wood colour darkened 45% towards
            // Line.
            p.strokeColor = Mix(Wood, Line, 0.45f); p.lineWidth = 1f * s; // grip wraps
            p.BeginPath(); p.MoveTo(P(13.2f, 14.2f)); p.LineTo(P(15.4f, 13f)); p.MoveTo(P(14.2f, 16f)); p.LineTo(P(16.4f, 14.8f)); p.Stroke();
            // Head = curved arc: outline pass, then the tier colour on top
            p.lineCap = LineCap.Round;
            // The head uses the same two-pass trick: 4.6 wide outline under 3 wide tier colour,
            // along the same 120° arc of radius 8.6.
            p.strokeColor = Line; p.lineWidth = 4.6f * s;
            p.BeginPath(); p.Arc(P(11.2f, 12.2f), 8.6f * s, new UnityEngine.UIElements.Angle(205f), new UnityEngine.UIElements.Angle(325f), ArcDirection.Clockwise); p.Stroke();
            p.strokeColor = _pal.main; p.lineWidth = 3f * s;
            p.BeginPath(); p.Arc(P(11.2f, 12.2f), 8.6f * s, new UnityEngine.UIElements.Angle(205f), new UnityEngine.UIElements.Angle(325f), ArcDirection.Clockwise); p.Stroke();
            p.strokeColor = _pal.accent; p.lineWidth = 0.9f * s; // highlight along the top edge
            // The highlight uses a larger radius (9.4) and a shorter span (215° to 300°), so it
            // sits along the outer edge only.
            p.BeginPath(); p.Arc(P(11.2f, 12.2f), 9.4f * s, new UnityEngine.UIElements.Angle(215f), new UnityEngine.UIElements.Angle(300f), ArcDirection.Clockwise); p.Stroke();
            // The pommel disc at the top of the handle doubles as the ornament spot.
            Disc(p, P, 9.6f, 5.4f, 1.6f, _pal.dark, true);
            Ornament(p, P, 9.6f, 5.4f);
        }

        void DrawHelmet(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Dome with a highlight, centre ridge and brim band; crest disc on the front
            p.fillColor = _pal.main;
            // A half disc of radius 7.4 about (12,14), closed along its diameter. It spans grid x
            // 4.6 to 19.4 and rises to y 6.6.
            p.BeginPath(); p.Arc(P(12f, 14f), 7.4f * s, new UnityEngine.UIElements.Angle(180f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise); p.ClosePath(); p.Fill();
            p.strokeColor = Line; p.lineWidth = 0.9f * s; p.Stroke();
            p.fillColor = Mix(_pal.main, Color.white, 0.35f);
            // A light wedge between 200° and 250°, closed back to the centre, which acts as the
            // dome's shine.
            p.BeginPath(); p.Arc(P(12f, 14f), 7.4f * s, new UnityEngine.UIElements.Angle(200f), new UnityEngine.UIElements.Angle(250f), ArcDirection.Clockwise);
            p.LineTo(P(12f, 14f)); p.ClosePath(); p.Fill();
            p.strokeColor = _pal.dark; p.lineWidth = 1.2f * s;
            // The ridge runs from just below the dome top (6.8) to just above the brim (13.4).
            p.BeginPath(); p.MoveTo(P(12f, 6.8f)); p.LineTo(P(12f, 13.4f)); p.Stroke();
            // The brim band spans x 2.6 to 21.4, wider than the dome on both sides, and y 14 to
            // 16.8.
            Poly(p, P, _pal.dark, true, 2.6f, 14f, 21.4f, 14f, 21.4f, 16.8f, 2.6f, 16.8f);
            Disc(p, P, 12f, 10.6f, 2.1f, new Color32(0xFF, 0xF1, 0xB8, 255), true);
            Disc(p, P, 12f, 10.6f, 1f, new Color32(0xFF, 0xD8, 0x4D, 255));
            // The ornament sits off-centre at (17,11.2) so it does not cover the crest disc.
            Ornament(p, P, 17f, 11.2f);
        }

        void DrawGlove(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Mitten body with a thumb; finger seams on top; dark cuff with an accent band
            p.fillColor = _pal.main;
            // The path starts at the arc's own start point (7.5,9), giving a rounded top of radius
            // 5 over a body that runs straight down to y 16.
            p.BeginPath(); p.MoveTo(P(7.5f, 9f)); p.Arc(P(12.5f, 9f), 5f * s, new UnityEngine.UIElements.Angle(180f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise);
            p.LineTo(P(17.5f, 16f)); p.LineTo(P(7.5f, 16f)); p.ClosePath(); p.Fill();
            p.strokeColor = Line; p.lineWidth = 0.9f * s; p.Stroke();
            Poly(p, P, _pal.main, true, 7.5f, 9.5f, 4.6f, 11.6f, 4.6f, 14.6f, 7.5f, 14.6f); // thumb
            p.strokeColor = _pal.dark; p.lineWidth = 0.9f * s;
            // Three seams, with the middle one starting higher (y 4) to follow the curve of the
            // top.
            p.BeginPath(); p.MoveTo(P(10.2f, 4.6f)); p.LineTo(P(10.2f, 9.6f)); p.MoveTo(P(12.5f, 4f)); p.LineTo(P(12.5f, 9.6f)); p.MoveTo(P(14.8f, 4.6f)); p.LineTo(P(14.8f, 9.6f)); p.Stroke();
            // The cuff is slightly wider than the body (7 to 18 against 7.5 to 17.5) and runs from
            // y 16 to 19.8.
            Poly(p, P, _pal.dark, true, 7f, 16f, 18f, 16f, 18f, 19.8f, 7f, 19.8f);
            p.strokeColor = _pal.accent; p.lineWidth = 0.8f * s; // cuff band
            p.BeginPath(); p.MoveTo(P(7.6f, 17.9f)); p.LineTo(P(17.4f, 17.9f)); p.Stroke();
            Ornament(p, P, 12.5f, 12.4f);
        }

        void DrawBelt(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Strap with stitch marks and two holes, then a buckle box in the middle.
            p.fillColor = _pal.main;
            // The strap spans nearly the full grid width, x 2.4 to 21.6, and y 9.6 to 15.4.
            p.BeginPath(); p.MoveTo(P(2.4f, 9.6f)); p.LineTo(P(21.6f, 9.6f)); p.LineTo(P(21.6f, 15.4f)); p.LineTo(P(2.4f, 15.4f)); p.ClosePath(); p.Fill();
            p.strokeColor = Line; p.lineWidth = 0.9f * s; p.Stroke();
            p.strokeColor = _pal.dark; p.lineWidth = 0.7f * s; // stitching
            p.BeginPath();
            // kx takes 3.6, 5.2 and 6.8, then stops at 8.4, so there are three dashes along each
            // edge on the left. The next loop gives 16.4, 18 and 19.6 on the right.
            for (float kx = 3.6f; kx < 8f; kx += 1.6f) { p.MoveTo(P(kx, 10.8f)); p.LineTo(P(kx + 0.8f, 10.8f)); p.MoveTo(P(kx, 14.2f)); p.LineTo(P(kx + 0.8f, 14.2f)); }
            for (float kx = 16.4f; kx < 21f; kx += 1.6f) { p.MoveTo(P(kx, 10.8f)); p.LineTo(P(kx + 0.8f, 10.8f)); p.MoveTo(P(kx, 14.2f)); p.LineTo(P(kx + 0.8f, 14.2f)); }
            p.Stroke();
            // Two holes on the right-hand strap at y 12.5, between the rows of stitching.
            Disc(p, P, 18.6f, 12.5f, 0.7f, _pal.dark); Disc(p, P, 20.2f, 12.5f, 0.7f, _pal.dark);
            // the buckle
            Poly(p, P, _rarity >= 4 ? Gold : _pal.accent, true, 8.6f, 7.8f, 15.4f, 7.8f, 15.4f, 17.2f, 8.6f, 17.2f);
            Poly(p, P, _pal.main, false, 10.4f, 9.8f, 13.6f, 9.8f, 13.6f, 15.2f, 10.4f, 15.2f);
            p.strokeColor = Line; p.lineWidth = 0.8f * s; p.BeginPath(); p.MoveTo(P(12f, 9.8f)); p.LineTo(P(12f, 15.2f)); p.Stroke();
            Ornament(p, P, 12f, 12.5f);
        }

        void DrawNecklace(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Cord arc with beads along it; pendant below
            p.strokeColor = Mix(_pal.dark, Line, 0.3f); p.lineWidth = 1.2f * s;
            // The cord arc spans 15° to 165° about (12,8.5) with radius 7.4. It hangs below the
            // centre and reaches its lowest point, y 15.9, at 90°.
            p.BeginPath(); p.Arc(P(12f, 8.5f), 7.4f * s, new UnityEngine.UIElements.Angle(15f), new UnityEngine.UIElements.Angle(165f), ArcDirection.Clockwise); p.Stroke();
            // Nine beads, 18.75° apart, sit exactly on the cord. For i = 4, a = 90°, which puts
            // the bead at (12, 15.9).
            for (int i = 0; i <= 8; i++)
            {
                // Beads at the arc points for t = 15°..165°
                float a = 15f + 150f * i / 8f, rad = a * Mathf.Deg2Rad;
                Disc(p, P, 12f + Mathf.Cos(rad) * 7.4f, 8.5f + Mathf.Sin(rad) * 7.4f, 0.8f, _rarity >= 4 ? Gold : _pal.accent);
            }
            // pendant
            Poly(p, P, _pal.main, true, 12f, 12.4f, 16.4f, 16.6f, 12f, 22.2f, 7.6f, 16.6f);
            Poly(p, P, Mix(_pal.main, Color.white, 0.3f), false, 12f, 12.4f, 16.4f, 16.6f, 7.6f, 16.6f);
            if (_rarity <= 2) Disc(p, P, 12f, 17.2f, 1.3f, _pal.accent, true); // stone on a low-tier pendant
            // Tiers 1 and 2 also have the low-tier stone, and the ornament is painted over it.
            // From tier 3 up the gem ornament replaces it.
            Ornament(p, P, 12f, 17.2f);
        }

        void DrawBoots(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Tall shaft, instep sweeping into a toe; sole block and cross-laces
            Poly(p, P, _pal.main, true, 6.6f, 4.6f, 12.8f, 4.6f, 12.8f, 12.4f, 17.6f, 13.4f, 20.4f, 15.6f, 20.4f, 17.4f, 6.6f, 17.4f);
            // The lightened patch follows the instep slope from the shaft to the toe.
            Poly(p, P, Mix(_pal.main, Color.white, 0.3f), false, 12.8f, 12.4f, 17.6f, 13.4f, 20.4f, 15.6f, 15f, 15.6f, 12.8f, 14.8f);
            // The sole is 1 unit wider than the boot on each side, from x 5.6 to 21, with a
            // lighter edge line through it.
            Poly(p, P, new Color32(0x3E, 0x3E, 0x42, 255), true, 5.6f, 17.4f, 21f, 17.4f, 21f, 20.2f, 5.6f, 20.2f); // sole
            p.strokeColor = new Color32(0x6B, 0x6B, 0x70, 255); p.lineWidth = 0.7f * s; p.BeginPath(); p.MoveTo(P(6.4f, 19f)); p.LineTo(P(20.2f, 19f)); p.Stroke(); // sole edge
            p.strokeColor = _pal.accent; p.lineWidth = 1f * s; // laces
            // Two X-shaped lace crossings on the shaft in the accent colour.
            p.BeginPath(); p.MoveTo(P(7.6f, 7.2f)); p.LineTo(P(11.8f, 8.8f)); p.MoveTo(P(11.8f, 7.2f)); p.LineTo(P(7.6f, 8.8f));
            p.MoveTo(P(7.6f, 10.2f)); p.LineTo(P(11.8f, 11.8f)); p.MoveTo(P(11.8f, 10.2f)); p.LineTo(P(7.6f, 11.8f)); p.Stroke();
            // The ornament sits on the toe area.
            Ornament(p, P, 17.2f, 15.8f);
        }

        /// <summary>
        /// Blends each channel linearly from a towards b by t and truncates to a byte. Alpha is
        /// always 255, so mixes are opaque.
        /// </summary>
        Color32 Mix(Color32 a, Color32 b, float t) => new Color32(
            (byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), 255);

        void DrawOre(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // One base colour per ore id. Gold, emerald and diamond get the faceted shape; every
            // other id, known or not, gets the rock chunk.
            var c = OreColor(_id);
            switch (_id)
            {
                case "ore_gold":
                case "ore_emerald":
                case "ore_diamond":
                    // Faceted gem: brighter crown, darker lower facets, girdle line
                    Poly(p, P, c, true, 6, 9.4f, 9.4f, 5.4f, 14.6f, 5.4f, 18, 9.4f, 12, 20.4f);
                    Poly(p, P, Mix(c, Color.white, 0.45f), false, 9.4f, 5.4f, 14.6f, 5.4f, 13.2f, 9.4f, 10.8f, 9.4f);
                    Poly(p, P, Mix(c, Color.white, 0.2f), false, 6, 9.4f, 9.4f, 5.4f, 10.8f, 9.4f);
                    Poly(p, P, Mix(c, Line, 0.25f), false, 13.2f, 9.4f, 14.6f, 5.4f, 18, 9.4f);
                    Poly(p, P, Mix(c, Line, 0.15f), false, 6, 9.4f, 10.8f, 9.4f, 12, 20.4f);
                    Poly(p, P, Mix(c, Line, 0.4f), false, 13.2f, 9.4f, 18, 9.4f, 12, 20.4f);
                    // The girdle line at y 9.4 separates the light crown from the darker lower
                    // facets and is drawn after them so it stays visible.
                    p.strokeColor = Line; p.lineWidth = 0.7f * s;
                    p.BeginPath(); p.MoveTo(P(6, 9.4f)); p.LineTo(P(18, 9.4f)); p.Stroke();
                    Sparkle(p, P, 8.6f, 4.2f, 1.6f, Color.white);
                    // Diamond is the only id with a second sparkle, placed on the lower right.
                    if (_id == "ore_diamond") Sparkle(p, P, 17.4f, 13.2f, 1.3f, Color.white);
                    break;
                default:
                    // Chunk of rock; silver adds a sparkle
                    Poly(p, P, c, true, 4.6f, 13.4f, 8.4f, 5.8f, 15.6f, 4.6f, 20.2f, 10.4f, 17.8f, 19.2f, 7.6f, 19.6f);
                    // A lightened upper-left facet and a darkened right facet give the rock its
                    // shading.
                    Poly(p, P, Mix(c, Color.white, 0.3f), false, 8.4f, 5.8f, 15.6f, 4.6f, 13.2f, 11.2f, 8f, 11.8f);
                    Poly(p, P, Mix(c, Line, 0.35f), false, 13.2f, 11.2f, 20.2f, 10.4f, 17.8f, 19.2f, 12.4f, 18.2f);
                    // Silver is the only non-gem ore with a sparkle.
                    if (_id == "ore_silver") Sparkle(p, P, 16.4f, 8f, 1.5f, Color.white);
                    break;
            }
        }

        // Glow strokes along a pickaxe's handle and head: a wide faint pass, then a narrower strong one.
        void DrawPickaxeAura(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // The strokes follow the pickaxe's handle and head, and Draw paints them before
            // DrawPickaxe so only the rim shows around the tool.
            p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
            // Each pair is (extra width, alpha factor). The first pass is wide and faint; the
            // second is narrower and stronger. The handle comes out 7.8 units wide at 28% alpha,
            // then 5.8 at 70%.
            foreach (var gp in new[] { (5.2f, 0.28f), (3.2f, 0.7f) })
            {
                p.strokeColor = new Color(_aura.r, _aura.g, _aura.b, _aura.a * gp.Item2);
                p.lineWidth = (2.6f + gp.Item1) * s;
                p.BeginPath(); p.MoveTo(P(9, 7)); p.LineTo(P(16, 20)); p.Stroke();
                p.lineWidth = (2.4f + gp.Item1) * s;
                // A three-point path that roughly follows the head's outer curve.
                p.BeginPath(); p.MoveTo(P(3.5f, 8.5f)); p.LineTo(P(8, 4.5f)); p.LineTo(P(14, 6.5f)); p.Stroke();
            }
        }

        // Round glow disc with a ring, behind non-pickaxe gear and image tiles without a silhouette.
        void DrawRingAura(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // The filled disc of radius 11.5 uses 35% of the aura alpha.
            p.fillColor = new Color(_aura.r, _aura.g, _aura.b, _aura.a * 0.35f);
            p.BeginPath(); p.Arc(P(12, 12), 11.5f * s, new UnityEngine.UIElements.Angle(0f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise); p.ClosePath(); p.Fill();
            // The ring alpha is 1.2× the aura alpha, capped at 1, so 0.9 becomes 1. Radius 10.8
            // with width 2.2 puts the outer edge at 11.9, just inside the 12-unit half grid.
            p.strokeColor = new Color(_aura.r, _aura.g, _aura.b, Mathf.Min(1f, _aura.a * 1.2f)); p.lineWidth = 2.2f * s;
            p.BeginPath(); p.Arc(P(12, 12), 10.8f * s, new UnityEngine.UIElements.Angle(0f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise); p.ClosePath(); p.Stroke();
        }

        void DrawChest(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Each chest id gets its own lid colour, and any other chest id keeps this default.
            Color32 band = new Color32(0x8A, 0x62, 0x3C, 255);
            if (_id == "chest_equip") band = new Color32(0x3E, 0x5F, 0xA8, 255);
            else if (_id == "chest_ore") band = new Color32(0x6B, 0x74, 0x7E, 255);
            else if (_id == "chest_scroll") band = new Color32(0xC9, 0xB3, 0x7A, 255);
            else if (_id == "chest_reopt") band = new Color32(0x7B, 0x4F, 0xB0, 255);
            else if (_id == "chest_pick") band = new Color32(0xD9, 0x8E, 0x1F, 255);
            p.fillColor = Wood;
            p.BeginPath(); p.MoveTo(P(3.5f, 11)); p.LineTo(P(20.5f, 11)); p.LineTo(P(20.5f, 19.5f)); p.LineTo(P(3.5f, 19.5f)); p.ClosePath(); p.Fill();
            p.fillColor = band;
            // The lid is a half disc of radius 8.5 about (12,11), so its width matches the body's
            // x 3.5 to 20.5.
            p.BeginPath(); p.Arc(P(12, 11), 8.5f * s, new UnityEngine.UIElements.Angle(180f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise); p.ClosePath(); p.Fill(); // lid
            p.fillColor = Gold;
            // The clasp overlaps the lid seam, from y 10 to 15.
            p.BeginPath(); p.MoveTo(P(10.2f, 10)); p.LineTo(P(13.8f, 10)); p.LineTo(P(13.8f, 15)); p.LineTo(P(10.2f, 15)); p.ClosePath(); p.Fill(); // clasp
            // White glyph on the lid. Chest ids not listed below get no glyph.
            p.strokeColor = Color.white; p.fillColor = Color.white; p.lineWidth = 1.3f * s;
            if (_id == "chest_equip")
            {
                p.BeginPath(); p.MoveTo(P(8.5f, 8.5f)); p.LineTo(P(12.5f, 4.5f)); p.Stroke();
                p.BeginPath(); p.Arc(P(13.8f, 5.8f), 2.2f * s, new UnityEngine.UIElements.Angle(200f), new UnityEngine.UIElements.Angle(320f), ArcDirection.Clockwise); p.Stroke();
            }
            else if (_id == "chest_ore")
            {
                p.BeginPath(); p.MoveTo(P(9, 6.5f)); p.LineTo(P(11.5f, 4)); p.LineTo(P(14.5f, 4.5f)); p.LineTo(P(15.5f, 7)); p.LineTo(P(13.5f, 9.2f)); p.LineTo(P(10, 9)); p.ClosePath(); p.Fill();
            }
            else if (_id == "chest_scroll")
            {
                p.BeginPath(); p.MoveTo(P(8.5f, 5.5f)); p.LineTo(P(15.5f, 5.5f)); p.MoveTo(P(8.5f, 7.5f)); p.LineTo(P(15.5f, 7.5f)); p.Stroke();
            }
            else if (_id == "chest_reopt") DrawCycle(p, P, s, 12, 6.6f, 2.4f);
            else if (_id == "chest_pick")
            {
                p.lineWidth = 0.9f * s;
                // Three small cards: the outer two are stroked and the taller middle one is
                // filled.
                p.BeginPath(); p.MoveTo(P(7.2f, 4.6f)); p.LineTo(P(9.6f, 4.6f)); p.LineTo(P(9.6f, 8.4f)); p.LineTo(P(7.2f, 8.4f)); p.ClosePath(); p.Stroke();
                p.BeginPath(); p.MoveTo(P(10.8f, 3.8f)); p.LineTo(P(13.2f, 3.8f)); p.LineTo(P(13.2f, 8.6f)); p.LineTo(P(10.8f, 8.6f)); p.ClosePath(); p.Fill();
                p.BeginPath(); p.MoveTo(P(14.4f, 4.6f)); p.LineTo(P(16.8f, 4.6f)); p.LineTo(P(16.8f, 8.4f)); p.LineTo(P(14.4f, 8.4f)); p.ClosePath(); p.Stroke();
            }
        }

        // Two-arrow re-roll loop used by the re-roll ticket and the re-opt chest.
        void DrawCycle(Painter2D p, System.Func<float, float, Vector2> P, float s, float cx, float cy, float rad)
        {
            // Two 140° arcs on opposite sides of the circle leave 40° gaps around 0° and 180°. The
            // stroke colour and width come from the caller.
            p.BeginPath(); p.Arc(P(cx, cy), rad * s, new UnityEngine.UIElements.Angle(200f), new UnityEngine.UIElements.Angle(340f), ArcDirection.Clockwise); p.Stroke();
            p.BeginPath(); p.Arc(P(cx, cy), rad * s, new UnityEngine.UIElements.Angle(20f), new UnityEngine.UIElements.Angle(160f), ArcDirection.Clockwise); p.Stroke();
            p.BeginPath();
            // Arrowheads sit at each arc's end. cos 340° ≈ 0.94 and sin 340° ≈ −0.34 give the
            // first end, and 160° gives the mirrored point for the second. The barb offsets are in
            // grid units and do not scale with rad.
            p.MoveTo(P(cx + rad * 0.94f - 1.2f, cy - rad * 0.34f - 1.1f)); p.LineTo(P(cx + rad * 0.94f, cy - rad * 0.34f)); p.LineTo(P(cx + rad * 0.94f - 1.4f, cy - rad * 0.34f + 0.7f));
            p.MoveTo(P(cx - rad * 0.94f + 1.2f, cy + rad * 0.34f + 1.1f)); p.LineTo(P(cx - rad * 0.94f, cy + rad * 0.34f)); p.LineTo(P(cx - rad * 0.94f + 1.4f, cy + rad * 0.34f - 0.7f));
            p.Stroke();
        }

        void DrawPrism(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Faceted crystal shard with a white glint.
            p.fillColor = new Color32(0x4F, 0xB3, 0xE8, 255);
            // Three facets share the top (12,2) and bottom (12,22) points: left, middle and right,
            // with the middle meeting the others at (10,12) and (14.5,12).
            p.BeginPath(); p.MoveTo(P(12, 2)); p.LineTo(P(6, 8)); p.LineTo(P(7.5f, 17)); p.LineTo(P(12, 22)); p.LineTo(P(10, 12)); p.ClosePath(); p.Fill();
            p.fillColor = new Color32(0x9B, 0x6B, 0xE8, 255);
            p.BeginPath(); p.MoveTo(P(12, 2)); p.LineTo(P(10, 12)); p.LineTo(P(12, 22)); p.LineTo(P(14.5f, 12)); p.ClosePath(); p.Fill();
            p.fillColor = new Color32(0xF0, 0x7A, 0xB8, 255);
            p.BeginPath(); p.MoveTo(P(12, 2)); p.LineTo(P(18, 8)); p.LineTo(P(16.5f, 17)); p.LineTo(P(12, 22)); p.LineTo(P(14.5f, 12)); p.ClosePath(); p.Fill();
            p.fillColor = new Color32(0xFF, 0xE9, 0x8A, 255);
            // A small light cap in the top-left corner of the crystal.
            p.BeginPath(); p.MoveTo(P(12, 2)); p.LineTo(P(6, 8)); p.LineTo(P(10, 7.5f)); p.ClosePath(); p.Fill();
            p.strokeColor = new Color32(0x3A, 0x2E, 0x5C, 255); p.lineWidth = 1.1f * s; p.lineJoin = LineJoin.Round;
            // One outline pass around the outer hexagon, drawn after all the fills so the facet
            // seams stay unstroked.
            p.BeginPath(); p.MoveTo(P(12, 2)); p.LineTo(P(6, 8)); p.LineTo(P(7.5f, 17)); p.LineTo(P(12, 22)); p.LineTo(P(16.5f, 17)); p.LineTo(P(18, 8)); p.ClosePath(); p.Stroke();
            p.strokeColor = Color.white; p.lineWidth = 1.2f * s; p.lineCap = LineCap.Round;
            // A white plus sign as the glint near the upper right.
            p.BeginPath(); p.MoveTo(P(15.5f, 5)); p.LineTo(P(15.5f, 9)); p.MoveTo(P(13.5f, 7)); p.LineTo(P(17.5f, 7)); p.Stroke();
        }

        void DrawTicket(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            bool rr = _id == "tk_reroll";
            bool pk = _id == "tk_pick";
            // Tickets take their colours from their own rarity, using the same palettes as
            // equipment.
            var tpal = PaletteOf((int)Items.RarityOf(_id));
            p.fillColor = tpal.main;
            p.BeginPath();
            // Each side edge has a semicircular notch of radius 1.5. The counter-clockwise arc
            // between y 10.5 and 13.5 bends inward instead of out.
            p.MoveTo(P(3, 7)); p.LineTo(P(21, 7)); p.LineTo(P(21, 10.5f)); p.Arc(P(21, 12), 1.5f * s, new UnityEngine.UIElements.Angle(270f), new UnityEngine.UIElements.Angle(90f), ArcDirection.CounterClockwise); p.LineTo(P(21, 17)); p.LineTo(P(3, 17)); p.LineTo(P(3, 13.5f)); p.Arc(P(3, 12), 1.5f * s, new UnityEngine.UIElements.Angle(90f), new UnityEngine.UIElements.Angle(270f), ArcDirection.CounterClockwise); p.ClosePath(); p.Fill();
            p.strokeColor = tpal.dark; p.lineWidth = 0.9f * s;
            // A vertical line near the left end divides off the stub.
            p.BeginPath(); p.MoveTo(P(7, 8.2f)); p.LineTo(P(7, 15.8f)); p.Stroke();
            p.strokeColor = Color.white; p.fillColor = Color.white; p.lineWidth = 1.3f * s;
            // Reroll gets the cycle glyph, tk_dungeon an arched doorway, and every other ticket a
            // circular arrow with a centre dot.
            if (rr)
            {
                DrawCycle(p, P, s, 14, 12, 2.6f);
            }
            else if (_id == "tk_dungeon")
            {
                p.lineWidth = 1.5f * s;
                p.BeginPath(); p.MoveTo(P(11, 15)); p.LineTo(P(11, 11.5f)); p.Arc(P(14, 11.5f), 3 * s, new UnityEngine.UIElements.Angle(180f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise); p.LineTo(P(17, 15)); p.Stroke();
                p.BeginPath(); p.MoveTo(P(10, 15)); p.LineTo(P(18, 15)); p.Stroke();
            }
            else
            {
                p.lineWidth = 1.7f * s;
                p.BeginPath(); p.Arc(P(14, 12), 3 * s, new UnityEngine.UIElements.Angle(320f), new UnityEngine.UIElements.Angle(200f), ArcDirection.CounterClockwise); p.Stroke();
                p.BeginPath(); p.MoveTo(P(9.6f, 10.6f)); p.LineTo(P(11.9f, 9.2f)); p.LineTo(P(12.4f, 11.8f)); p.ClosePath(); p.Fill();
                p.BeginPath(); p.Arc(P(14, 12), 0.9f * s, new UnityEngine.UIElements.Angle(0f), new UnityEngine.UIElements.Angle(360f), ArcDirection.Clockwise); p.Fill();
                // tk_pick adds a short two-segment stroke at the top right.
                if (pk)
                {
                    p.lineWidth = 1.4f * s;
                    p.BeginPath(); p.MoveTo(P(16.6f, 8.6f)); p.LineTo(P(17.8f, 9.8f)); p.LineTo(P(20, 7.2f)); p.Stroke();
                }
            }
        }

        void DrawScroll(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            p.fillColor = Paper;
            // The sheet spans x 6 to 18 and y 4 to 20. The darker band across the top is wider, x
            // 4.5 to 19.5.
            p.BeginPath(); p.MoveTo(P(6, 4)); p.LineTo(P(18, 4)); p.LineTo(P(18, 20)); p.LineTo(P(6, 20)); p.ClosePath(); p.Fill();
            p.fillColor = new Color32(0xC9, 0xB8, 0x93, 255);
            p.BeginPath(); p.MoveTo(P(4.5f, 4)); p.LineTo(P(19.5f, 4)); p.LineTo(P(19.5f, 6.5f)); p.LineTo(P(4.5f, 6.5f)); p.ClosePath(); p.Fill();
            p.strokeColor = Ink; p.lineWidth = 1f * s;
            // Three ink lines, with the last one shorter.
            p.BeginPath(); p.MoveTo(P(8.5f, 10)); p.LineTo(P(15.5f, 10)); p.MoveTo(P(8.5f, 13)); p.LineTo(P(15.5f, 13)); p.MoveTo(P(8.5f, 16)); p.LineTo(P(13, 16)); p.Stroke();
        }

        void DrawCostume(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            p.fillColor = Cloth;
            // An eight-point outline with the widest points at y 8 (x 4 to 20), filled in Cloth
            // with no outline.
            p.BeginPath(); p.MoveTo(P(8, 4.5f)); p.LineTo(P(16, 4.5f)); p.LineTo(P(20, 8)); p.LineTo(P(17.5f, 10.5f)); p.LineTo(P(17.5f, 19.5f)); p.LineTo(P(6.5f, 19.5f)); p.LineTo(P(6.5f, 10.5f)); p.LineTo(P(4, 8)); p.ClosePath(); p.Fill();
            p.strokeColor = new Color32(0x30, 0x4B, 0x63, 255); p.lineWidth = 1.1f * s; // shirt seam
            // A centre seam line down the front.
            p.BeginPath(); p.MoveTo(P(12, 5.5f)); p.LineTo(P(12, 19.5f)); p.Stroke();
        }

        void DrawUnknown(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            // Placeholder square outline for ids with no definition or with a kind or slot that
            // has no art.
            p.strokeColor = Steel; p.lineWidth = 1.6f * s;
            p.BeginPath(); p.MoveTo(P(6, 6)); p.LineTo(P(18, 6)); p.LineTo(P(18, 18)); p.LineTo(P(6, 18)); p.ClosePath(); p.Stroke();
        }
    }
}
