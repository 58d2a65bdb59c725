/*
 * Draws a gold rounded-rectangle frame inset in its parent, with two light streaks running around
 * it. The local function `wh` maps a fraction of the perimeter to a point, going clockwise. `walk`
 * strokes a polyline between two such fractions using that mapping. When animation is on, a 50 ms
 * job runs only while the element is attached; it updates `_t` and repaints.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 후원 아바타 전용 액자. 금테 둥근 사각 액자를 그리고, 그 둘레를 반짝임 두 개가 천천히 돈다.
    public class SponsorRing : VisualElement
    {
        float _t;
        IVisualElementScheduledItem _job;

        public SponsorRing(bool animate = true)
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
            generateVisualContent += ctx =>
            {
                float w = layout.width, h = layout.height;
                float D = Mathf.Min(w, h);
                if (D <= 0f) return;
                var p = ctx.painter2D;
                // Half the stroke width is inset so the thick line stays inside the bounds.
                // Example D = 100: sw 7, inset 3.5.
                float sw = Mathf.Max(2f, D * 0.070f), inset = sw / 2f;
                // Corner radius is 40 % of D less the inset, clamped at 0; for D = 100 that is
                // 36.5.
                float rr = Mathf.Max(0f, D * 0.40f - inset);
                float x0 = inset, y0 = inset, x1 = w - inset, y1 = h - inset;
                // Straight lengths and quarter-arc length give the total path length. Square D =
                // 100: sx = sy = 20, arc ≈ 57.3, per ≈ 309.3.
                float sx = x1 - x0 - 2f * rr, sy = y1 - y0 - 2f * rr, arc = Mathf.PI * rr / 2f, per = 2f * sx + 2f * sy + 4f * arc;

                // 둘레 비율 u(0~1)에서의 점 — 위 변 왼쪽 끝에서 시계 방향으로 한 바퀴.
                Vector2 wh(float u)
                {
                    // `Repeat` wraps any u, including values above 1 or below 0, into one lap.
                    // Subtracting each segment length in turn selects the edge or corner holding
                    // that distance.
                    float d = Mathf.Repeat(u, 1f) * per;
                    if (d < sx) return new Vector2(x0 + rr + d, y0);                                   // 위 변
                    d -= sx;
                    if (d < arc) { float dg = -90f + d / arc * 90f; return new Vector2(x1 - rr, y0 + rr) + new Vector2(Mathf.Cos(dg * Mathf.Deg2Rad), Mathf.Sin(dg * Mathf.Deg2Rad)) * rr; } // 오른 위 모서리(-90→0)
                    d -= arc;
                    if (d < sy) return new Vector2(x1, y0 + rr + d);                                   // 오른 변
                    d -= sy;
                    if (d < arc) { float dg = d / arc * 90f; return new Vector2(x1 - rr, y1 - rr) + new Vector2(Mathf.Cos(dg * Mathf.Deg2Rad), Mathf.Sin(dg * Mathf.Deg2Rad)) * rr; }   // 오른 아래 모서리(0→90)
                    d -= arc;
                    if (d < sx) return new Vector2(x1 - rr - d, y1);                                   // 아래 변
                    d -= sx;
                    if (d < arc) { float dg = 90f + d / arc * 90f; return new Vector2(x0 + rr, y1 - rr) + new Vector2(Mathf.Cos(dg * Mathf.Deg2Rad), Mathf.Sin(dg * Mathf.Deg2Rad)) * rr; }    // 왼 아래 모서리(90→180)
                    d -= arc;
                    if (d < sy) return new Vector2(x0, y1 - rr - d);                                   // 왼 변
                    d -= sy;
                    float dg2 = 180f + d / arc * 90f;                                                   // 왼 위 모서리(180→270)
                    return new Vector2(x0 + rr, y0 + rr) + new Vector2(Mathf.Cos(dg2 * Mathf.Deg2Rad), Mathf.Sin(dg2 * Mathf.Deg2Rad)) * rr;
                }
                // Only builds the path; each caller sets colour and strokes it.
                void walk(float u0, float u1, int steps)
                {
                    p.BeginPath();
                    p.MoveTo(wh(u0));
                    for (int s = 1; s <= steps; s++) p.LineTo(wh(u0 + (u1 - u0) * s / steps));
                }

                p.lineWidth = sw;
                p.lineJoin = LineJoin.Round;
                p.lineCap = LineCap.Butt;
                p.strokeColor = new Color32(0xD6, 0x9E, 0x24, 0xFF); // 금색
                // 64 straight pieces approximate the whole outline, corners included.
                walk(0f, 1f, 64);
                p.ClosePath();
                p.Stroke();
                // 반짝임 2개가 액자 둘레를 천천히 — 골드 위에 샛노란 꼬리.
                for (int hd = 0; hd < 2; hd++)
                {
                    // Each head moves 0.38 laps per second, about 2.6 s per lap, and the two heads
                    // stay half a lap apart.
                    float head = _t * 0.38f + hd * 0.5f;
                    for (int i = 0; i < 6; i++)
                    {
                        // Alpha runs 0.17, 0.5, 0.83, 0.83, 0.5, 0.17, so each streak is brightest
                        // in the middle.
                        float al = 1f - Mathf.Abs(i - 2.5f) / 3f;
                        p.strokeColor = new Color(1f, 0.96f, 0.72f, al);
                        // Pieces start 0.02 apart but are 0.021 long, so neighbours overlap and
                        // the streak shows no gaps.
                        walk(head + i * 0.02f, head + i * 0.02f + 0.021f, 3);
                        p.Stroke();
                    }
                }
            };
            if (animate)
            {
                RegisterCallback<AttachToPanelEvent>(_ =>
                {
                    if (_job != null) return;
                    _job = schedule.Execute(() =>
                    {
                        // Stops and clears the job if it fires after the element leaves its panel,
                        // so the next attach can start a new one.
                        if (panel == null) { _job?.Pause(); _job = null; return; }
                        _t = Time.realtimeSinceStartup;
                        MarkDirtyRepaint();
                    }).Every(50);
                }, TrickleDown.NoTrickleDown);
                RegisterCallback<DetachFromPanelEvent>(_ => { _job?.Pause(); _job = null; }, TrickleDown.NoTrickleDown);
            }
        }
    }
}
