using System;
using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Pure tessellation of a callback that samples a curve at a cumulative station — no CAD
    /// runtime dependency. Station intervals are bisected until the plan-plane chord error
    /// drops below the requested tolerance.
    /// </summary>
    public static class CurveTessellator
    {
        /// <summary>
        /// Spans shorter than this are not split, and it also floors the chord tolerance.
        /// </summary>
        private const double MinSpan = 1e-9;
        /// <summary>
        /// Depth 16 caps bisection at 2^16 pieces per call (about 65,535 interior points), even if
        /// the tolerance is never met.
        /// </summary>
        private const int MaxDepth = 16;

        /// <summary>
        /// Tessellates the continuous stretch of one curve that opens at <paramref name="startStation"/>,
        /// closes at <paramref name="endStation"/>, with no other original vertex between. Returns the
        /// interior sample points in increasing station order; the caller supplies the curve endpoints.
        /// </summary>
        public static List<Pt3> TessellateBetween(Func<double, Pt3> pointAt, double startStation, double endStation, double chordTolerance)
        {
            var points = new List<Pt3>();
            // A reversed or near-zero interval yields no interior points rather than an error.
            if (endStation - startStation < MinSpan)
            {
                return points;
            }

            var tolerance = Math.Max(chordTolerance, MinSpan);
            Subdivide(pointAt, startStation, pointAt(startStation), endStation, pointAt(endStation), tolerance, MaxDepth, points);
            return points;
        }

        /// <summary>
        /// Series variant: also records the station parameter of every emitted node. When
        /// <paramref name="pointAt"/> yields no point, that span is not subdivided further.
        /// </summary>
        public static void SubdivideWithStations(
            Func<double, Pt3?> pointAt,
            double startStation,
            Pt3 startPoint,
            double endStation,
            Pt3 endPoint,
            double chordTolerance,
            List<double> stations,
            List<Pt3> points)
        {
            // Same 1e-9 floor as TessellateBetween.
            var tolerance = Math.Max(chordTolerance, MinSpan);
            // Endpoints are flattened so every error check is in plan; the recorded points keep z
            // = 0.
            SubdivideTagged(pointAt, startStation, Flatten(startPoint), endStation, Flatten(endPoint), tolerance, MaxDepth, stations, points);
        }

        private static void SubdivideTagged(
            Func<double, Pt3?> pointAt,
            double s1, Pt3 p1, double s2, Pt3 p2,
            double tolerance, int depth,
            List<double> stations, List<Pt3> points)
        {
            if (depth <= 0 || s2 - s1 < MinSpan)
            {
                return;
            }

            var mid = (s1 + s2) / 2.0;
            var midPoint = pointAt(mid);
            // A missing sample stops refinement of this span only; nodes already emitted elsewhere
            // remain.
            if (midPoint is null)
            {
                // The current span is left as one straight chord.
                return;
            }

            var pm = Flatten(midPoint.Value);
            var error = PlanDistanceToSegment(pm, p1, p2);
            if (error <= tolerance)
            {
                var firstQuarter = pointAt(s1 + (s2 - s1) * 0.25);
                var thirdQuarter = pointAt(s1 + (s2 - s1) * 0.75);
                if (firstQuarter is null || thirdQuarter is null)
                {
                    return;
                }

                error = Math.Max(PlanDistanceToSegment(Flatten(firstQuarter.Value), p1, p2), PlanDistanceToSegment(Flatten(thirdQuarter.Value), p1, p2));
            }

            if (error <= tolerance)
            {
                return;
            }

            // Recursing left, then adding mid, then recursing right keeps stations and points in
            // ascending station order.
            SubdivideTagged(pointAt, s1, p1, mid, pm, tolerance, depth - 1, stations, points);
            // The stations and points lists stay index-aligned; each mid is added to both
            // together.
            stations.Add(mid);
            points.Add(pm);
            SubdivideTagged(pointAt, mid, pm, s2, p2, tolerance, depth - 1, stations, points);
        }

        /// <summary>
        /// Bisects the station interval until the plan-plane chord error against the local
        /// secant drops below <paramref name="tolerance"/>, subject to a recursion floor.
        /// </summary>
        private static void Subdivide(
            Func<double, Pt3> pointAt,
            double s1, Pt3 p1,
            double s2, Pt3 p2,
            double tolerance, int depth,
            List<Pt3> sink)
        {
            if (depth <= 0 || s2 - s1 < MinSpan)
            {
                return;
            }

            var mid = (s1 + s2) / 2.0;
            var pm = Flatten(pointAt(mid));
            // Horizontal-only error metric: 3D height error would otherwise drive
            // arbitrarily deep recursion on crowned shapes.
            var error = PlanDistanceToSegment(pm, p1, p2);
            if (error <= tolerance)
            {
                // A symmetric hump peaks at the midpoint and hides its error there — probe two
                // quarter-stations before settling for this level.
                var firstQuarter = Flatten(pointAt(s1 + (s2 - s1) * 0.25));
                var thirdQuarter = Flatten(pointAt(s1 + (s2 - s1) * 0.75));
                error = Math.Max(PlanDistanceToSegment(firstQuarter, p1, p2), PlanDistanceToSegment(thirdQuarter, p1, p2));
            }

            if (error <= tolerance)
            {
                return;
            }

            Subdivide(pointAt, s1, p1, mid, pm, tolerance, depth - 1, sink);
            // Added between the two recursive calls so the sink stays in increasing station order.
            sink.Add(pm);
            Subdivide(pointAt, mid, pm, s2, p2, tolerance, depth - 1, sink);
        }

        private static double PlanDistanceToSegment(Pt3 p, Pt3 a, Pt3 b)
        {
            var sx = b.X - a.X;
            var sy = b.Y - a.Y;
            var segLenSq = sx * sx + sy * sy;
            var t = segLenSq < 1e-24 ? 0.0 : ((p.X - a.X) * sx + (p.Y - a.Y) * sy) / segLenSq;
            t = Math.Max(0.0, Math.Min(1.0, t));
            var fx = a.X + sx * t;
            var fy = a.Y + sy * t;
            var dx = p.X - fx;
            var dy = p.Y - fy;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Dropping z means the points emitted by this path carry z = 0, not the curve's elevation.
        /// </summary>
        private static Pt3 Flatten(Pt3 p) => new Pt3(p.X, p.Y, 0.0);
    }
}
