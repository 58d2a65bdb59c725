/*
 * Draws one of ten avatar faces as a UI Toolkit element, building the picture from filled circles,
 * polygons and arcs with Painter2D instead of images. The constructor clamps the index, sizes the
 * element as a square and hooks Draw into generateVisualContent. Draw scales a 24-unit design grid
 * to the content size and hands off to one per-avatar routine. Each routine paints back to front
 * through shared helpers, all mapping grid points through the same P lambda and scale s. Bg gives
 * the matching pastel background color, which Draw itself never paints, so index 0 shows only what
 * lies behind it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>
    /// 동물 아바타를 Painter2D로 직접 그린다 (24px 그리드 스케치를 포팅).
    /// </summary>
    public class AvatarArt : VisualElement
    {
        /// <summary>
        /// Equals the length of Names and the 0..9 clamp range used by Bg and the constructor.
        /// </summary>
        public const int Count = 10;

        /// <summary>
        /// Labels indexed by avatar number, so their order must match the cases in Bg and Draw.
        /// </summary>
        public static readonly string[] Names =
        {
            "기본", "광부", "고양이", "곰", "부엉이", "로봇", "두더지", "유령", "슬라임", "여우"
        };

        /// <summary>배경색(파스텔). 동물 8종 + 기본/광부로 총 10종.</summary>
        public static Color32 Bg(int n)
        {
            // Out-of-range input is clamped first, so -3 becomes 0 and takes the default color,
            // and 42 becomes 9 and takes case 9.
            switch (Mathf.Clamp(n, 0, 9))
            {
                case 1: return new Color32(0xFF, 0xE0, 0x8A, 0xFF);
                case 2: return new Color32(0xFF, 0xD6, 0xE0, 0xFF);
                case 3: return new Color32(0xD9, 0xC2, 0xA6, 0xFF);
                case 4: return new Color32(0xC9, 0xDF, 0xF5, 0xFF);
                case 5: return new Color32(0xD5, 0xDC, 0xE3, 0xFF);
                case 6: return new Color32(0xC9, 0xE6, 0xC1, 0xFF);
                case 7: return new Color32(0xDA, 0xD0, 0xF5, 0xFF);
                case 8: return new Color32(0xC6, 0xF0, 0xD6, 0xFF);
                case 9: return new Color32(0xFF, 0xD9, 0xB8, 0xFF);
                default: return new Color32(0xC3, 0xDB, 0xF1, 0xFF);
            }
        }

        /// <summary>
        /// Every coordinate and radius in the drawing routines is written in these 24 grid units.
        /// </summary>
        const float Grid = 24f;
        /// <summary>
        /// Set only in the constructor after clamping, so Draw never sees a value outside 0..9.
        /// </summary>
        private int _n;
        /// <summary>
        /// Shared dark color for eyes, noses, mouths and strokes.
        /// </summary>
        private static readonly Color Ink = new Color32(0x2A, 0x2E, 0x36, 0xFF);
        private static readonly Color White = Color.white;

        /// <summary>
        /// size sets both width and height, and flexShrink 0 stops a flex parent from squeezing the
        /// square.
        /// </summary>
        public AvatarArt(int n, float size)
        {
            _n = Mathf.Clamp(n, 0, 9);
            style.width = size;
            style.height = size;
            style.flexShrink = 0;
            // Ignoring picking lets pointer events reach the elements underneath the avatar.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext ctx)
        {
            Rect r = contentRect;
            // Before layout assigns a real size the rect can be near zero, and drawing would then
            // produce a degenerate scale.
            if (r.width <= 1f || r.height <= 1f) return;
            // For a 48x60 content rect, s = 48 / 24 = 2, so grid point (12, 12) lands at (24, 24).
            // No offset is added, so the figure fills a square from the local origin and the
            // longer side keeps spare space.
            float s = Mathf.Min(r.width, r.height) / Grid;
            Painter2D p = ctx.painter2D;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            // Default stroke width. Smile and several routines overwrite lineWidth, and later
            // strokes keep whatever value was set last.
            p.lineWidth = 1.2f * s;
            // 24px 그리드 좌표계로 그린다.
            System.Func<float, float, Vector2> P = (x, y) => new Vector2(x * s, y * s);

            // s is passed along with P because P only converts positions, and radii still have to
            // be multiplied by s inside each helper.
            switch (_n)
            {
                default: return; // 기본(n=0): 그리지 않음 → 배경만 보인다.
                case 1: Miner(p, P, s); break;
                case 2: Cat(p, P, s); break;
                case 3: Bear(p, P, s); break;
                case 4: Owl(p, P, s); break;
                case 5: Robot(p, P, s); break;
                case 6: Mole(p, P, s); break;
                case 7: Ghost(p, P, s); break;
                case 8: Slime(p, P, s); break;
                case 9: Fox(p, P, s); break;
            }
        }

        // ---------- 도형 헬퍼 ----------

        static void Disc(Painter2D p, System.Func<float, float, Vector2> P, float s, float cx, float cy, float rad, Color c)
        {
            // Draws a full circle at grid center (cx, cy). The radius is given in grid units and
            // scaled here, so a rad of 7 at s = 2 is 14 pixels.
            p.fillColor = c;
            p.BeginPath();
            p.Arc(P(cx, cy), rad * s, new Angle(0f), new Angle(360f));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Draws two Ink dots on the same row, with a default radius of 1.1 grid units.
        /// </summary>
        static void Eyes(Painter2D p, System.Func<float, float, Vector2> P, float s, float lx, float rx, float y, float rad = 1.1f)
        {
            Disc(p, P, s, lx, y, rad, Ink);
            Disc(p, P, s, rx, y, rad, Ink);
        }

        /// <summary>
        /// Painter2D's y axis points down, so the arc from 20° to 160° passes through 90° at the
        /// bottom and bends below the center like a smile. lineWidth stays at 1.1*s for any stroke
        /// that follows.
        /// </summary>
        static void Smile(Painter2D p, System.Func<float, float, Vector2> P, float s, float cx, float cy, float rad)
        {
            p.strokeColor = Ink;
            p.lineWidth = 1.1f * s;
            p.BeginPath();
            p.Arc(P(cx, cy), rad * s, new Angle(20f), new Angle(160f));
            p.Stroke();
        }

        /// <summary>
        /// xy holds alternating x,y grid coordinates, with the first pair as the starting point.
        /// ClosePath joins the last point back to the first, so four pairs give a quad and three
        /// give a triangle.
        /// </summary>
        static void Poly(Painter2D p, System.Func<float, float, Vector2> P, Color c, params float[] xy)
        {
            p.fillColor = c;
            p.BeginPath();
            p.MoveTo(P(xy[0], xy[1]));
            for (int i = 2; i < xy.Length; i += 2) p.LineTo(P(xy[i], xy[i + 1]));
            p.ClosePath();
            p.Fill();
        }

        // ---------- 아바타 그림 ----------

        /// <summary>광부 — 헬멧 + 살구색 살.</summary>
        static void Miner(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            Disc(p, P, s, 12, 14, 7, new Color32(0xF6, 0xC9, 0xA6, 0xFF));           // 살
            p.fillColor = new Color32(0xF5, 0xC4, 0x00, 0xFF);                       // 헬멧
            p.BeginPath();
            // With y pointing down, 180° to 360° is the upper half of the circle. ClosePath draws
            // the chord, which leaves a flat base at y = 11.5 from x 4.4 to 19.6.
            p.Arc(P(12, 11.5f), 7.6f * s, new Angle(180f), new Angle(360f));         // 챙 달린 돔
            p.ClosePath();
            p.Fill();
            // This band is drawn after the dome, so it covers the dome's flat base and sticks out
            // past it on both sides.
            Poly(p, P, new Color32(0xE0, 0xB0, 0x00, 0xFF), 3.6f, 11, 20.4f, 11, 20.4f, 12.6f, 3.6f, 12.6f); // 챙 그늘
            Disc(p, P, s, 12, 7.2f, 1.6f, new Color32(0xFF, 0xF6, 0xC0, 0xFF));     // 헬멧 램프
            Eyes(p, P, s, 9.6f, 14.4f, 14.5f);
            Smile(p, P, s, 12, 15.6f, 2.6f);
        }

        /// <summary>고양이.</summary>
        static void Cat(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            Color32 body = new Color32(0x8E, 0x95, 0x9E, 0xFF);
            Poly(p, P, body, 4.5f, 12, 5.5f, 4, 10.5f, 8.5f);                        // 왼쪽 귀
            Poly(p, P, body, 19.5f, 12, 18.5f, 4, 13.5f, 8.5f);                      // 오른쪽 귀
            // The pink inner ears come before the face. The face disc then covers their lower
            // corners, so only the tips show.
            Poly(p, P, new Color32(0xF2, 0xA6, 0xB8, 0xFF), 6.2f, 10.5f, 6.4f, 6, 9.4f, 8.7f);
            Poly(p, P, new Color32(0xF2, 0xA6, 0xB8, 0xFF), 17.8f, 10.5f, 17.6f, 6, 14.6f, 8.7f);
            Disc(p, P, s, 12, 13.5f, 7.2f, body);                                    // 얼굴
            Eyes(p, P, s, 9.3f, 14.7f, 12.8f, 1.2f);
            Disc(p, P, s, 12, 15.4f, 0.9f, new Color32(0xE6, 0x8A, 0x9E, 0xFF));     // 코
            p.strokeColor = Ink;                                                     // 수염
            p.lineWidth = 0.7f * s;
            // Each row gets a mirrored pair of strokes that slope down by 0.2 toward the face.
            foreach (float y in new[] { 15.2f, 16.6f })
            {
                p.BeginPath(); p.MoveTo(P(5.2f, y)); p.LineTo(P(9.2f, y + 0.2f)); p.Stroke();
                p.BeginPath(); p.MoveTo(P(18.8f, y)); p.LineTo(P(14.8f, y + 0.2f)); p.Stroke();
            }
        }

        /// <summary>곰.</summary>
        static void Bear(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            Color32 body = new Color32(0x9A, 0x6B, 0x45, 0xFF);
            Disc(p, P, s, 6.5f, 7.5f, 2.8f, body);                                   // 귀(원형)
            Disc(p, P, s, 17.5f, 7.5f, 2.8f, body);
            // These use the same centers as the outer ears but half the radius. The face drawn
            // next hides their inner parts.
            Disc(p, P, s, 6.5f, 7.5f, 1.4f, new Color32(0xD9, 0xA8, 0x83, 0xFF));
            Disc(p, P, s, 17.5f, 7.5f, 1.4f, new Color32(0xD9, 0xA8, 0x83, 0xFF));
            Disc(p, P, s, 12, 13.5f, 7.6f, body);                                    // 얼굴
            Disc(p, P, s, 12, 16, 3.6f, new Color32(0xE2, 0xB8, 0x92, 0xFF));        // 주둥이
            Eyes(p, P, s, 9.2f, 14.8f, 12.2f);
            Disc(p, P, s, 12, 15.2f, 1.3f, Ink);                                     // 코
        }

        /// <summary>부엉이 — 눈이 크다.</summary>
        static void Owl(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            Color32 body = new Color32(0x7D, 0x5A, 0x3C, 0xFF);
            Poly(p, P, body, 5.5f, 9, 5, 4, 10, 7.5f);                               // 깃털귀
            Poly(p, P, body, 18.5f, 9, 19, 4, 14, 7.5f);
            Disc(p, P, s, 12, 13.5f, 7.6f, body);                                    // 얼굴
            Disc(p, P, s, 12, 16.5f, 4.6f, new Color32(0xB8, 0x8C, 0x64, 0xFF));     // 뱃살
            // The white discs must come before the Ink pupils so that a white ring remains around
            // each pupil.
            Disc(p, P, s, 8.8f, 12, 3.1f, White);                                    // 큰 눈
            Disc(p, P, s, 15.2f, 12, 3.1f, White);
            Disc(p, P, s, 8.8f, 12, 1.5f, Ink);
            Disc(p, P, s, 15.2f, 12, 1.5f, Ink);
            Poly(p, P, new Color32(0xF2, 0xA6, 0x2E, 0xFF), 10.6f, 14.6f, 13.4f, 14.6f, 12, 17.2f); // 부리
        }

        /// <summary>로봇 — 안테나 + 금속 몸체.</summary>
        static void Robot(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            p.strokeColor = Ink;                                                     // 안테나
            p.lineWidth = 1.1f * s;
            // The stalk ends at y 3.2, inside the knob disc drawn next (center 2.8, radius 1.2),
            // so the joint is hidden.
            p.BeginPath(); p.MoveTo(P(12, 6)); p.LineTo(P(12, 3.2f)); p.Stroke();
            Disc(p, P, s, 12, 2.8f, 1.2f, new Color32(0xE0, 0x39, 0x39, 0xFF));
            Poly(p, P, new Color32(0x8A, 0x98, 0xA8, 0xFF), 5, 6.5f, 19, 6.5f, 19, 19.5f, 5, 19.5f); // 몸
            Poly(p, P, new Color32(0xB9, 0xC5, 0xD2, 0xFF), 6.5f, 8, 17.5f, 8, 17.5f, 18, 6.5f, 18);  // 얼굴판
            Disc(p, P, s, 9.2f, 12, 1.9f, new Color32(0x2D, 0x7F, 0xF9, 0xFF));      // 파란 LED 눈
            Disc(p, P, s, 14.8f, 12, 1.9f, new Color32(0x2D, 0x7F, 0xF9, 0xFF));
            Disc(p, P, s, 9.2f, 12, 0.7f, White);
            Disc(p, P, s, 14.8f, 12, 0.7f, White);
            Poly(p, P, Ink, 8.5f, 15, 15.5f, 15, 15.5f, 16.6f, 8.5f, 16.6f);         // 입
            // Lines in the faceplate color cut the Ink mouth into teeth. x 10.3, 12 and 13.7 split
            // the span 8.5..15.5 into gaps of about 1.7 to 1.8.
            p.strokeColor = new Color32(0xB9, 0xC5, 0xD2, 0xFF);
            p.lineWidth = 0.6f * s;
            foreach (float v in new[] { 10.3f, 12f, 13.7f })
            {
                p.BeginPath(); p.MoveTo(P(v, 15)); p.LineTo(P(v, 16.6f)); p.Stroke();
            }
        }

        /// <summary>두더지 — 분홍 코가 튀어나온다.</summary>
        static void Mole(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            Color32 body = new Color32(0x5B, 0x5F, 0x68, 0xFF);
            Disc(p, P, s, 12, 13, 7.4f, body);
            Disc(p, P, s, 12, 16.8f, 3.2f, new Color32(0x7C, 0x80, 0x88, 0xFF));    // 주둥이
            Disc(p, P, s, 12, 16.6f, 1.7f, new Color32(0xF2, 0x8A, 0xA6, 0xFF));     // 코
            Eyes(p, P, s, 9.4f, 14.6f, 12, 0.8f);
            // The paws at y 19 overlap the face's lower edge, which reaches 20.4, so they appear
            // to rest in front of it.
            Disc(p, P, s, 6.5f, 19, 2f, new Color32(0xE6, 0xB8, 0x9E, 0xFF));        // 앞발
            Disc(p, P, s, 17.5f, 19, 2f, new Color32(0xE6, 0xB8, 0x9E, 0xFF));
        }

        /// <summary>유령 — 아래가 물결 모양.</summary>
        static void Ghost(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            p.fillColor = new Color32(0xFA, 0xFA, 0xFF, 0xFF);
            p.BeginPath();
            // The arc runs from (5, 11) over the top to (19, 11). The lines then go down to (19,
            // 19) and zigzag left to (5, 19), and ClosePath returns up to (5, 11).
            p.Arc(P(12, 11), 7f * s, new Angle(180f), new Angle(360f));
            p.LineTo(P(19, 19));
            p.LineTo(P(16.7f, 17.3f));
            p.LineTo(P(14.3f, 19.5f));
            p.LineTo(P(12, 17.3f));
            p.LineTo(P(9.7f, 19.5f));
            p.LineTo(P(7.3f, 17.3f));
            p.LineTo(P(5, 19));
            p.ClosePath();
            p.Fill();
            Eyes(p, P, s, 9.4f, 14.6f, 11.5f, 1.3f);
            Disc(p, P, s, 7.6f, 14.2f, 1.1f, new Color32(0xF8, 0xB4, 0xC4, 0xFF));  // 볼
            Disc(p, P, s, 16.4f, 14.2f, 1.1f, new Color32(0xF8, 0xB4, 0xC4, 0xFF));
            Disc(p, P, s, 12, 14.6f, 0.9f, Ink);                                     // 입
        }

        /// <summary>슬라임 — 위가 뾰족한 물방울, 연두색 거품.</summary>
        static void Slime(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            p.fillColor = new Color32(0x4C, 0xC7, 0x6E, 0xFF);
            p.BeginPath();
            // The path starts at the pointed tip and runs to (19, 13). The arc then sweeps from
            // -20° through the bottom to 200°, and ClosePath returns to the tip.
            p.MoveTo(P(12, 5.5f));
            p.LineTo(P(19, 13));
            p.Arc(P(12, 15), 7f * s, new Angle(-20f), new Angle(200f));
            p.ClosePath();
            p.Fill();
            // Refilling the whole circle with the same color ensures the round bottom is solid
            // under the point, whatever area the path above covered.
            Disc(p, P, s, 12, 15, 7f, new Color32(0x4C, 0xC7, 0x6E, 0xFF));
            Disc(p, P, s, 8.6f, 9.8f, 1.5f, new Color32(0xB9, 0xF0, 0xC6, 0xFF));    // 거품
            p.strokeColor = Ink;                                                     // 눈(반원 ^)
            p.lineWidth = 1.1f * s;
            // With y pointing down, 200° to 340° passes through 270°, the top of the circle, so
            // each stroke arches upward.
            p.BeginPath(); p.Arc(P(9.4f, 15), 1.4f * s, new Angle(200f), new Angle(340f)); p.Stroke();
            p.BeginPath(); p.Arc(P(14.6f, 15), 1.4f * s, new Angle(200f), new Angle(340f)); p.Stroke();
            Smile(p, P, s, 12, 16.6f, 2f);
        }

        /// <summary>여우.</summary>
        static void Fox(Painter2D p, System.Func<float, float, Vector2> P, float s)
        {
            Color32 body = new Color32(0xF0, 0x7A, 0x2A, 0xFF);
            Poly(p, P, body, 4.5f, 12.5f, 5, 3.5f, 10.5f, 8.5f);                     // 큰 귀
            Poly(p, P, body, 19.5f, 12.5f, 19, 3.5f, 13.5f, 8.5f);
            Disc(p, P, s, 12, 13.5f, 7.4f, body);                                    // 얼굴
            Disc(p, P, s, 8.6f, 16.2f, 3.2f, White);                                 // 흰 볼
            Disc(p, P, s, 15.4f, 16.2f, 3.2f, White);
            // The triangle bridges the two cheek discs and points down to y 19.5. The nose is
            // drawn afterward so it sits on the white.
            Poly(p, P, White, 9, 15.5f, 15f, 15.5f, 12, 19.5f);                      // 흰 턱
            Eyes(p, P, s, 9.4f, 14.6f, 12.6f, 1.1f);
            Disc(p, P, s, 12, 17.4f, 1.1f, Ink);                                     // 코
        }
    }
}
