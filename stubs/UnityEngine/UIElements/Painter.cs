// Stand-in for UI Toolkit's vector drawing (MeshGenerationContext, Painter2D), written from the
// TalleNo client's callers. There is no renderer: the painter keeps its settings and the path being
// built, and Fill/Stroke hand the path to nowhere (they only count what would have been drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext() { painter2D = new Painter2D(); }

        public Painter2D painter2D { get; }
    }

    public class Painter2D
    {
        readonly List<Vector2> path = new List<Vector2>();
        int subpathStart;

        internal Painter2D() { }

        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        /// <summary>Shapes filled and stroked so far (nothing is rendered).</summary>
        internal int fills, strokes;

        public void BeginPath() { path.Clear(); subpathStart = 0; }

        public void MoveTo(Vector2 pos) { subpathStart = path.Count; path.Add(pos); }

        public void LineTo(Vector2 pos) { path.Add(pos); }

        public void ClosePath()
        {
            if (path.Count > subpathStart) path.Add(path[subpathStart]);
        }

        /// <summary>Adds the arc's points, a point every 10 degrees, from a line to its start.</summary>
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            float a0 = startAngle.ToDegrees(), a1 = endAngle.ToDegrees();
            if (direction == ArcDirection.Clockwise) { while (a1 < a0) a1 += 360f; }
            else { while (a1 > a0) a1 -= 360f; }
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(a1 - a0) / 10f));
            for (int i = 0; i <= n; i++)
            {
                float a = (a0 + (a1 - a0) * i / n) * Mathf.Deg2Rad;
                path.Add(new Vector2(center.x + radius * Mathf.Cos(a), center.y + radius * Mathf.Sin(a)));
            }
        }

        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { path.Add(p1); path.Add(p2); }

        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            var p0 = path.Count > 0 ? path[path.Count - 1] : p1;
            for (int i = 1; i <= 8; i++)
            {
                float t = i / 8f, u = 1f - t;
                path.Add(p0 * (u * u * u) + p1 * (3f * u * u * t) + p2 * (3f * u * t * t) + p3 * (t * t * t));
            }
        }

        public void QuadraticCurveTo(Vector2 p1, Vector2 p2)
        {
            var p0 = path.Count > 0 ? path[path.Count - 1] : p1;
            for (int i = 1; i <= 8; i++)
            {
                float t = i / 8f, u = 1f - t;
                path.Add(p0 * (u * u) + p1 * (2f * u * t) + p2 * (t * t));
            }
        }

        public void Fill(FillRule fillRule = FillRule.NonZero) { if (path.Count > 2) fills++; }

        public void Stroke() { if (path.Count > 1) strokes++; }
    }
}
