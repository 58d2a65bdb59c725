/*
 * Draws a row of five-pointed stars in a UI Toolkit element. The constructor sizes the element
 * from the star count and side length, and its paint callback traces each star with StarPath,
 * filling the first star slots gold and the rest faint black.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>재련 별 줄 — max칸 중 앞의 star칸이 금색. 크기는 별 하나의 한 변(px).</summary>
    public class StarRow : VisualElement
    {
        static readonly Color On = new Color32(255, 200, 46, 255);
        static readonly Color Off = new Color(0f, 0f, 0f, 0.22f);
        readonly int _star, _count;
        readonly float _size;

        public StarRow(int star, int max, float size)
        {
            // The count never drops below star, so star 5 with max 3 draws five gold stars.
            _star = star; _count = Mathf.Max(star, max); _size = size;
            pickingMode = PickingMode.Ignore;
            style.flexShrink = 0;
            // Stars sit one pixel apart: three 10px stars give 3 × 11 − 1 = 32px.
            style.width = _count * (size + 1f) - 1f;
            style.height = size;
            generateVisualContent += ctx =>
            {
                var p = ctx.painter2D;
                for (int i = 0; i < _count; i++)
                {
                    StarPath(p, new Vector2(i * (_size + 1f) + _size / 2f, _size / 2f), _size / 2f, _size * 0.21f);
                    p.fillColor = i < _star ? On : Off;
                    p.Fill();
                }
            };
        }

        /// <summary>
        /// 다섯 꼭짓점 별의 경로만 만든다(맨 위 꼭짓점부터, 바깥 r·안쪽 inner를 번갈아). 채우기는 부르는 쪽이 한다.
        /// </summary>
        public static void StarPath(Painter2D p, Vector2 c, float r, float inner)
        {
            p.BeginPath();
            for (int i = 0; i < 10; i++)
            {
                // Starting at −π/2 puts the first point on top, since UI y grows downward; each
                // 36° step alternates outer and inner radius.
                float a = -Mathf.PI / 2f + i * Mathf.PI / 5f, rr = i % 2 == 0 ? r : inner;
                var pt = new Vector2(c.x + Mathf.Cos(a) * rr, c.y + Mathf.Sin(a) * rr);
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.ClosePath();
        }
    }
}
