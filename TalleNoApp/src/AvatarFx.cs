/*
 * Builds a square avatar widget with three stacked children: a back Painter2D layer, the character
 * picture loaded from Resources, and a front Painter2D layer. Later children draw on top, so the
 * add order sets the layering. Each layer's draw method branches on the avatar number and paints
 * only that avatar's effects. The shared `_t` time drives every effect. When animation is on, a
 * job runs every 50 ms while the element is on a panel: it refreshes `_t`, bobs or squashes the
 * character, and marks both layers for repaint. With animation off, `_t` stays at its construction
 * value, so one frozen frame is drawn.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 특별 아바타 · 후원 아바타 장식. 캐릭터 그림(Resources/avatars/{번호})을 가운데에 두고,
    // 그 뒤와 앞에 데코 레이어를 움직이며 덧그려 캐릭터가 더 있어 보이게 한다.
    public class AvatarFx : VisualElement
    {
        // 특별: 새끼 용 · 정령 · 두더지 왕
        public static readonly int[] Special = { 20, 21, 22 };
        // 후원: 별빛 광부 · 벚꽃 고양이 · 오로라 여우 · 해파리 정령
        public static readonly int[] Sponsor = { 30, 31, 32, 33 };

        /// <summary>
        /// True for any number of 20 or more, not only the listed ones; `IsSponsor` checks the
        /// closed range 30–33.
        /// </summary>
        public static bool Is(int n) { return n >= 20; }
        public static bool IsSponsor(int n) { return n >= 30 && n <= 33; }

        /// <summary>
        /// Returns an empty string for any number without a case.
        /// </summary>
        public static string NameOf(int n)
        {
            switch (n)
            {
                case 20: return "흑요석 새끼 용";
                case 21: return "프리즘 정령";
                case 22: return "황금 두더지 왕";
                case 30: return "별빛 광부";
                case 31: return "벚꽃 고양이";
                case 32: return "오로라 여우";
                case 33: return "해파리 정령";
            }
            return "";
        }

        /// <summary>
        /// Only 20–22 have their own colours; every other number, sponsors included, gets the dark
        /// default.
        /// </summary>
        public static Color BgOf(int n)
        {
            switch (n)
            {
                case 20: return new Color32(0x2A, 0x18, 0x40, 0xFF);
                case 21: return new Color32(0xE4, 0xEE, 0xFF, 0xFF);
                case 22: return new Color32(0xFF, 0xE3, 0x94, 0xFF);
                default: return new Color32(0x14, 0x1C, 0x36, 0xFF);
            }
        }

        readonly int _n;
        readonly Layer _back;   // 캐릭터 아래: 배경 워시 + 떨어지는 입자 + 무지개 아치
        readonly Layer _front;  // 캐릭터 위: 떠다니는 데코
        readonly VisualElement _char;
        /// <summary>
        /// Seconds from `Time.realtimeSinceStartup`, read by both draw methods as the animation
        /// clock.
        /// </summary>
        float _t;
        /// <summary>
        /// Non-null only while a repeating job exists; `Start` and the detach handler use it so
        /// only one job runs at a time.
        /// </summary>
        IVisualElementScheduledItem _job;

        public AvatarFx(int n, float size, bool animate = true)
        {
            _n = n;
            style.width = size;
            style.height = size;
            style.flexShrink = 0;
            pickingMode = PickingMode.Ignore;

            // 후원 아바타는 그림을 조금 작게 하고 아래로 살짝 내려앉힌다.
            bool sp = IsSponsor(n);

            // 후원 아바타는 배경 그림(avatars/{번호}_bg)이 있으면 꽉 채워 깔고,
            // 그림이 없으면 BgOf 단색으로 둔다.
            if (sp)
            {
                // A sponsor background uses Cover and fills the whole square, while the character
                // below uses Contain and keeps its full outline.
                Texture2D bg = Resources.Load<Texture2D>("avatars/" + n + "_bg");
                if (bg != null) { style.backgroundImage = new StyleBackground(bg); style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); }
                else style.backgroundColor = BgOf(n);
            }

            _back = new Layer { Draw = DrawBack };
            Add(_back);

            _char = new VisualElement();
            _char.pickingMode = PickingMode.Ignore;
            _char.style.position = Position.Absolute;
            // Example at size 100: a sponsor picture is 80 px wide with left 10, and sits 2 px
            // below the bottom edge; any other picture is 84 px wide with left 8 and bottom 4.
            float pct = sp ? 0.80f : 0.84f;
            _char.style.width = size * pct;
            _char.style.height = size * pct;
            _char.style.left = size * (1f - pct) / 2f;
            _char.style.bottom = sp ? -size * 0.02f : size * 0.04f;
            Texture2D ch = Resources.Load<Texture2D>("avatars/" + n);
            if (ch != null) { _char.style.backgroundImage = new StyleBackground(ch); _char.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            Add(_char);

            _front = new Layer { Draw = DrawFront };
            Add(_front);

            // Set once here so a non-animated avatar still draws one frame of its effects at this
            // time.
            _t = Time.realtimeSinceStartup;
            if (animate)
            {
                // 패널에서 떨어질 때 예약 작업을 멈추고, 다시 붙을 때 재개한다.
                RegisterCallback<AttachToPanelEvent>(_ => Start(), TrickleDown.NoTrickleDown);
                // Clearing `_job` lets the next attach's `Start` schedule a fresh job instead of
                // returning early.
                RegisterCallback<DetachFromPanelEvent>(_ => { _job?.Pause(); _job = null; }, TrickleDown.NoTrickleDown);
            }
        }

        /// <summary>
        /// Reached from each attach event; the null check stops a second attach from stacking a
        /// second 50 ms job.
        /// </summary>
        void Start()
        {
            if (_job != null) return;
            _job = schedule.Execute(() =>
            {
                // 패널에서 떨어졌으면 멈추고, 아직 레이아웃 너비가 없으면 건너뛴다.
                if (panel == null) { _job?.Pause(); _job = null; return; }
                _t = Time.realtimeSinceStartup;
                float w = layout.width;
                // Before the first layout pass the width is 0; skipping then avoids a translate of
                // zero amplitude and layers that would draw nothing.
                if (w <= 0f) return;

                int n = _n;
                // Bob amplitude as a share of width: 33 → 5 %, 21 → 3.5 %, 20 → 1.5 %, others
                // none. At w = 100 avatar 33 moves ±5 px at 1.3 rad/s.
                float k = n == 33 ? 0.05f : (n == 21 ? 0.035f : (n == 20 ? 0.015f : 0f));
                if (k > 0f)
                    _char.style.translate = new Translate(0f, Mathf.Sin(_t * (n == 33 ? 1.3f : 1.7f)) * w * k);
                if (n == 33)
                {
                    // s swings 0.96–1.04 and the y scale is 2 − s, so when the width grows 4 % the
                    // height shrinks 4 %.
                    float s = 1f + 0.04f * Mathf.Sin(_t * 2.6f);
                    _char.style.scale = new Scale(new Vector2(s, 2f - s));
                }

                _back.MarkDirtyRepaint();
                _front.MarkDirtyRepaint();
            }).Every(50);
        }

        // 원호(시계방향, Y 아래) — Painter2D.Arc의 Angle 생성을 한 곳으로 모은다.
        internal static void Arc(Painter2D p, Vector2 c, float r, float a0, float a1)
        {
            p.Arc(c, r, new Angle(a0), new Angle(a1));
        }

        static float R(int i)
        {
            // Gives a fixed value in [0, 1) for each index, so every particle keeps the same
            // position offset from frame to frame without stored state.
            float v = Mathf.Sin(i * 127.1f) * 43758.547f;
            return v - Mathf.Floor(v);
        }

        static void Dot(Painter2D p, float x, float y, float r, Color c)
        {
            p.fillColor = c; p.BeginPath(); Arc(p, new Vector2(x, y), r, 0f, 360f); p.Fill();
        }

        static void Box(Painter2D p, float x, float y, float s, Color c)
        {
            p.fillColor = c; p.BeginPath();
            p.MoveTo(new Vector2(x, y)); p.LineTo(new Vector2(x + s, y));
            p.LineTo(new Vector2(x + s, y + s)); p.LineTo(new Vector2(x, y + s));
            p.ClosePath(); p.Fill();
        }

        /// <summary>
        /// Four-pointed star: tips at distance r on the axes, inner corners at 0.28·r on the
        /// diagonals.
        /// </summary>
        static void Star4(Painter2D p, float x, float y, float r, Color c)
        {
            p.fillColor = c; p.BeginPath();
            p.MoveTo(new Vector2(x, y - r)); p.LineTo(new Vector2(x + r * 0.28f, y - r * 0.28f));
            p.LineTo(new Vector2(x + r, y)); p.LineTo(new Vector2(x + r * 0.28f, y + r * 0.28f));
            p.LineTo(new Vector2(x, y + r)); p.LineTo(new Vector2(x - r * 0.28f, y + r * 0.28f));
            p.LineTo(new Vector2(x - r, y)); p.LineTo(new Vector2(x - r * 0.28f, y - r * 0.28f));
            p.ClosePath(); p.Fill();
        }

        // ★ 배경 레이어 — 캐릭터 뒤에 깔아 캐릭터가 더 있어 보이게 한다.
        void DrawBack(Painter2D p, float S)
        {
            float t = _t;
            int n = _n;

            if (n == 30) // ★ 별빛 광부 — 반짝이는 별 + 가끔 지나가는 별똥별
            {
                for (int i = 0; i < 9; i++)
                {
                    // Alpha moves between 0.3 and 1.0, and the i·1.7 phase keeps the nine stars
                    // from blinking together.
                    float tw = 0.3f + 0.7f * (Mathf.Sin(t * 2f + i * 1.7f) + 1f) / 2f;
                    Box(p, R(i) * S * 0.9f + S * 0.05f, R(i + 50) * S * 0.4f + S * 0.04f, Mathf.Max(1f, S * 0.025f), new Color(1f, 1f, 0.9f, tw));
                }
                // Parsed as (t mod 5) / 1.1, so the streak is visible only during the first 1.1 s
                // of each 5 s. Example: t = 5.55 gives cyc 0.5 and alpha 0.5.
                float cyc = t % 5f / 1.1f;
                if (cyc < 1f)
                {
                    p.strokeColor = new Color(1f, 1f, 1f, 1f - cyc);
                    p.lineWidth = Mathf.Max(1f, S * 0.02f);
                    p.lineCap = LineCap.Round;
                    p.BeginPath();
                    // Both ends shift by the same amount, so a fixed short streak slides left and
                    // down from the top-right corner as cyc grows.
                    p.MoveTo(new Vector2(S * (0.95f - cyc * 0.55f), S * (0.06f + cyc * 0.2f)));
                    p.LineTo(new Vector2(S * (1.05f - cyc * 0.55f), S * (0.02f + cyc * 0.2f)));
                    p.Stroke();
                }
                return;
            }

            if (n == 32) // ★ 오로라 여우 — 오로라 리본이 너울
            {
                Color[] rb = { new Color(0.35f, 1f, 0.7f, 0.34f), new Color(0.45f, 0.65f, 1f, 0.30f), new Color(0.8f, 0.5f, 1f, 0.26f) };
                for (int k = 0; k < 3; k++)
                {
                    // Ribbons start at 14 %, 21 % and 28 % of the height, and each band is 11 %
                    // thick before the wave offsets.
                    float y0 = S * (0.14f + k * 0.07f), amp = S * 0.11f;
                    p.fillColor = rb[k];
                    p.BeginPath();
                    for (int s2 = 0; s2 <= 20; s2++) // 위쪽 가장자리
                    {
                        float x = S * s2 / 20f;
                        float y = y0 + Mathf.Sin(s2 / 20f * 6f + t * (0.9f + k * 0.3f) + k) * S * 0.045f;
                        if (s2 == 0) p.MoveTo(new Vector2(x, y)); else p.LineTo(new Vector2(x, y));
                    }
                    // The lower edge is walked right to left so the 42 points form one closed band
                    // outline for `Fill`.
                    for (int s2 = 20; s2 >= 0; s2--) // 아래쪽 가장자리(뒤집기)
                    {
                        float x = S * s2 / 20f;
                        float y = y0 + amp + Mathf.Sin(s2 / 20f * 6f + t * (0.9f + k * 0.3f) + k + 0.8f) * S * 0.03f;
                        p.LineTo(new Vector2(x, y));
                    }
                    p.ClosePath();
                    p.Fill();
                }
                return;
            }

            if (n == 21) // ★ 프리즘 정령 — 무지개 아치
            {
                Color[] arch = { new Color(1f, 0.42f, 0.42f), new Color(1f, 0.85f, 0.24f), new Color(0.42f, 0.8f, 0.47f), new Color(0.30f, 0.59f, 1f), new Color(0.69f, 0.42f, 1f) };
                p.lineWidth = S * 0.07f;
                p.lineCap = LineCap.Butt;
                // Twenty segments of 18° cover the full circle; each is drawn 18.5° long so
                // neighbours overlap slightly. The five colours repeat four times around the ring.
                for (int i = 0; i < 20; i++)
                {
                    // The whole ring turns 70° per second.
                    float a0 = t * 70f + i * 18f;
                    Color col = arch[i % arch.Length];
                    col.a = 0.85f;
                    p.strokeColor = col;
                    p.BeginPath();
                    Arc(p, new Vector2(S / 2f, S / 2f), S * 0.46f, a0, a0 + 18.5f);
                    p.Stroke();
                }
                return;
            }

            if (n == 20) // ★ 새끼 용 — 연기가 피어오름
            {
                for (int i = 0; i < 6; i++)
                {
                    // Each puff takes about 2.9 s (1 / 0.35) to rise from the bottom to the top
                    // edge. It shrinks to half its radius and fades to clear on the way.
                    float ph = (t * 0.35f + R(i + 3)) % 1f;
                    Dot(p, S * (0.12f + R(i) * 0.76f), S * (1f - ph), S * 0.022f * (1f - ph * 0.5f), new Color(0.78f, 0.52f, 1f, 0.8f * (1f - ph)));
                }
            }
        }

        // ★ 전경 레이어 — 캐릭터 위에 떠다니는 데코.
        void DrawFront(Painter2D p, float S)
        {
            float t = _t;
            int n = _n;

            if (n == 30) // ★ 별빛 광부 — 좁고 옅은 빛줄기 하나가 천천히 흔들린다
            {
                Vector2 cn = new Vector2(S * 0.6f, S * 0.2f); // 빛줄기 근원 — 캐릭터 오른쪽 위
                // Works out to −180° ± 35°: with y pointing down, the beam points left and swings
                // between −215° and −145°.
                float ang = -90f + Mathf.Sin(t * 1.1f) * 35f - 90f; // 왼쪽(-180°) 부근에서 좁게
                const float spread = 13f;
                // The two edges are 13° either side, giving a 26° wedge 0.9·S long from its source
                // point.
                float aL = (ang - spread) * Mathf.Deg2Rad, aR = (ang + spread) * Mathf.Deg2Rad;
                float r = S * 0.9f;
                p.fillColor = new Color(1f, 0.93f, 0.55f, 0.20f);
                p.BeginPath();
                p.MoveTo(cn);
                p.LineTo(cn + new Vector2(Mathf.Cos(aL), Mathf.Sin(aL)) * r);
                p.LineTo(cn + new Vector2(Mathf.Cos(aR), Mathf.Sin(aR)) * r);
                p.ClosePath();
                p.Fill();
                return;
            }

            if (n == 31) // ★ 벚꽃 고양이 — 꽃잎 내리기
            {
                for (int i = 0; i < 7; i++)
                {
                    // Fall speed is 0.12–0.24 cycles per second, so a petal takes about 4–8 s to
                    // fall.
                    float sp = 0.12f + R(i) * 0.12f;
                    float ph = (t * sp + R(i + 9)) % 1f;
                    // The petal drifts right by 45 % of a cycle and wraps at 1.05, so it can leave
                    // slightly past the right edge before reappearing.
                    float x = (R(i + 3) + ph * 0.45f) % 1.05f * S;
                    float y = ph * S * 1.1f - S * 0.05f;
                    float rot = t * 1.5f + i;
                    float lg = S * 0.035f;
                    Color col = i % 3 == 0 ? new Color(1f, 0.82f, 0.87f) : new Color(1f, 0.60f, 0.73f);
                    p.fillColor = col;
                    p.BeginPath();
                    Vector2 axis = new Vector2(Mathf.Cos(rot), Mathf.Sin(rot)) * lg;
                    // The two quadratic curves bulge ±0.55 of the half-length across the axis,
                    // making a lens-shaped petal that turns with `rot`.
                    Vector2 perp = new Vector2(-axis.y, axis.x) * 0.55f;
                    p.MoveTo(new Vector2(x, y) - axis);
                    p.QuadraticCurveTo(new Vector2(x, y) + perp, new Vector2(x, y) + axis);
                    p.QuadraticCurveTo(new Vector2(x, y) - perp, new Vector2(x, y) - axis);
                    p.Fill();
                }
                return;
            }

            if (n == 32) // ★ 오로라 여우 — 반짝이
            {
                for (int i = 0; i < 5; i++)
                {
                    // Sparkles fall from top to bottom; sin(ph·π) makes them fully visible halfway
                    // down and invisible at both ends.
                    float ph = (t * 0.18f + R(i + 21)) % 1f;
                    float blink = Mathf.Sin(ph * Mathf.PI);
                    Box(p, S * (0.08f + R(i + 11) * 0.84f) + Mathf.Sin(t + i) * S * 0.02f, ph * S, Mathf.Max(1f, S * 0.022f), new Color(1f, 1f, 1f, 0.85f * blink));
                }
                return;
            }

            if (n == 33) // ★ 해파리 정령 — 떠오르는 물방울
            {
                p.lineWidth = Mathf.Max(1f, S * 0.015f);
                for (int i = 0; i < 6; i++)
                {
                    // Bubbles rise from the bottom, fading as they go; radius is fixed per bubble
                    // at 2–4.5 % of S.
                    float ph = (t * 0.22f + R(i)) % 1f;
                    p.strokeColor = new Color(0.8f, 0.92f, 1f, 0.75f * (1f - ph));
                    p.BeginPath();
                    Arc(p, new Vector2(S * (0.1f + R(i + 20) * 0.8f) + Mathf.Sin(t * 2f + i) * S * 0.02f, S * (1f - ph)), S * (0.02f + R(i + 7) * 0.025f), 0f, 360f);
                    p.Stroke();
                }
                return;
            }

            if (n == 20) // ★ 새끼 용 — 별 터뜨림
            {
                for (int i = 0; i < 10; i++)
                {
                    // Ten dots spaced 36° apart on a circle of radius 0.44·S, turning at 1.4
                    // rad/s; even and odd dots alternate colours.
                    float a = t * 1.4f + i * Mathf.PI * 2f / 10f, d = S * 0.44f;
                    float al = 0.35f + 0.65f * (Mathf.Sin(t * 5f + i) + 1f) / 2f;
                    Dot(p, S / 2f + Mathf.Cos(a) * d, S / 2f + Mathf.Sin(a) * d, S * 0.028f, i % 2 == 0 ? new Color(0.77f, 0.55f, 1f, al) : new Color(1f, 0.62f, 0.94f, al));
                }
                return;
            }

            if (n == 21) // ★ 프리즘 정령 — 반짝이
            {
                for (int i = 0; i < 4; i++)
                {
                    // Phases differ by a quarter cycle, so the four stars grow and fade in turn,
                    // each over about 1.67 s.
                    float seg = Mathf.Sin(((t * 0.6f + i * 0.25f) % 1f) * Mathf.PI);
                    Star4(p, S * (0.2f + R(i + 30) * 0.6f), S * (0.15f + R(i + 40) * 0.6f), S * 0.06f * seg, new Color(1f, 1f, 1f, seg));
                }
                return;
            }

            if (n == 22) // ★ 황금 두더지 왕 — 금화 튀어오름
            {
                for (int i = 0; i < 3; i++)
                {
                    float ph = (t * 0.9f + i / 3f) % 1f;
                    float x = S * (0.18f + 0.32f * i), y = S * 0.92f - Mathf.Sin(ph * Mathf.PI) * S * 0.30f;
                    // The width follows |cos(ph·9)| to look like spinning; the +0.5 keeps a
                    // minimum half-pixel width when the cosine reaches 0.
                    float rx = S * 0.05f * Mathf.Abs(Mathf.Cos(ph * 9f)) + 0.5f; // 뒤집히며 납작해지게
                    // The coin is fully opaque until 85 % of its hop, then fades linearly.
                    // Example: ph 0.925 gives alpha 0.5.
                    float alpha = ph < 0.85f ? 1f : (1f - ph) / 0.15f;
                    p.fillColor = new Color(0.96f, 0.77f, 0.26f, alpha);
                    p.strokeColor = new Color(0.72f, 0.53f, 0.04f, alpha);
                    p.lineWidth = Mathf.Max(1f, S * 0.014f);
                    p.BeginPath();
                    p.MoveTo(new Vector2(x - rx, y));
                    // Two cubic curves, over the top and then under the bottom, close an oval of
                    // half-width rx around (x, y).
                    p.BezierCurveTo(new Vector2(x - rx, y - S * 0.066f), new Vector2(x + rx, y - S * 0.066f), new Vector2(x + rx, y));
                    p.BezierCurveTo(new Vector2(x + rx, y + S * 0.066f), new Vector2(x - rx, y + S * 0.066f), new Vector2(x - rx, y));
                    p.Fill();
                    p.Stroke();
                }
                // 주기마다 반짝임이 한 번
                float burst = t % 2.2f;
                // During the first 0.4 s of each 2.2 s, the star grows from 0.05·S to 0.11·S while
                // fading out.
                if (burst < 0.4f)
                {
                    float bo = burst / 0.4f;
                    Star4(p, S * 0.66f, S * 0.12f, S * (0.05f + 0.06f * bo), new Color(1f, 1f, 1f, 1f - bo));
                }
                return;
            }
        }

        /// <summary>부모를 꽉 채우고 Painter2D로 그리는 투명한 레이어.</summary>
        sealed class Layer : VisualElement
        {
            /// <summary>
            /// Only the width is passed as the size, so every effect assumes a square element.
            /// </summary>
            public Action<Painter2D, float> Draw; // (painter, 너비 픽셀)로 그린다

            public Layer()
            {
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
                // Skips drawing while the layout width is 0 or no draw method is set.
                generateVisualContent += ctx => { if (Draw != null && layout.width > 0f) Draw(ctx.painter2D, layout.width); };
            }
        }
    }
}
