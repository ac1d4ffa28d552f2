/*
 * Stores a piecewise-linear curve twice: the caller's vertices, and a plan copy that
 * CurveSimplifier builds from them. Each copy gets a table of cumulative plan-XY arc length.
 * Station queries (PointAtDistance, DistanceAtPoint, ClosestPoint, ShapePointsBetween) run on the
 * plan copy and ignore Z. ElevateToSource projects onto the source copy to recover an interpolated
 * Z. Locate turns a station into a segment index plus fraction, and Nearest projects a point onto
 * every segment. A closed curve wraps its last segment back to the first vertex through a modulo
 * index.
 */
using System;
using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>Cached piecewise-linear curve (polyline/line) with plan-XY arc-length.</summary>
    public sealed class PolylineSampledCurve : ISampledCurve
    {
        /// <summary>
        /// Simplified vertex list that every query except ElevateToSource runs on.
        /// </summary>
        private readonly IReadOnlyList<Pt3> _planVertices;
        /// <summary>
        /// Station of each plan vertex: entry 0 is 0, entry i+1 adds the plan-XY length of segment
        /// i, and the last entry is Length, so it holds one more entry than there are segments.
        /// </summary>
        private readonly double[] _planCumulative;
        /// <summary>The VERTEX-FIDELITY copy — the vertices as the caller gave them (may
        /// STRICTLY exceed the plan copy's count), Z intact.</summary>
        private readonly IReadOnlyList<Pt3> _sourceVertices;
        /// <summary>
        /// Same layout for the source copy; it is the very same array as _planCumulative when
        /// simplification dropped nothing.
        /// </summary>
        private readonly double[] _sourceCumulative;
        private readonly bool _isClosed;

        public PolylineSampledCurve(bool isClosed, params Pt3[] vertices)
            : this(0d, isClosed, vertices) { }

        public PolylineSampledCurve(double simplifyTolerance, bool isClosed, params Pt3[] vertices)
        {
            if (vertices.Length < 2) throw new ArgumentException("Need at least 2 vertices.", nameof(vertices));

            _isClosed = isClosed;
            // Holds the caller's array itself, not a copy.
            _sourceVertices = vertices;
            _planVertices = CurveSimplifier.Simplify(vertices, isClosed, simplifyTolerance, out int dropped);
            DroppedVertexCount = dropped;
            _planCumulative = BuildCumulative(_planVertices, isClosed);
            // The source copy never dropped a vertex → same geometry, share the array.
            _sourceCumulative = dropped == 0 ? _planCumulative : BuildCumulative(_sourceVertices, isClosed);
        }

        /// <summary>Vertices the <c>SimplifyTolerance</c> guard dropped before sampling
        /// (0 at tolerance 0) — reflected in <see cref="PlanVertexCount"/>.</summary>
        public int DroppedVertexCount { get; }

        public int SourceVertexCount => _sourceVertices.Count;
        public int PlanVertexCount => _planVertices.Count;

        /// <summary>
        /// Total plan length of the simplified copy, including the closing segment for a closed
        /// curve; changes in Z add nothing.
        /// </summary>
        public double Length => _planCumulative[_planCumulative.Length - 1];

        public bool IsClosed => _isClosed;

        public Pt3 PointAtDistance(double distance)
        {
            // Example: plan vertices (0,0),(10,0),(10,5) with distance 12 give segment 1, t 0.4
            // and the point (10,2,0); distances below 0 or above Length clamp to the ends.
            var (segment, t) = Locate(_planVertices, _planCumulative, distance);
            Pt3 a = _planVertices[segment];
            Pt3 b = _planVertices[(segment + 1) % _planVertices.Count];
            return new Pt3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0d);
        }

        /// <summary>Station of the nearest point, measured along the PLAN copy.</summary>
        public double DistanceAtPoint(Pt3 point)
        {
            Nearest(_planVertices, _planCumulative, point, out _, out double along);
            return along;
        }

        /// <summary>Nearest point on the PLAN copy (Z = 0).</summary>
        public Pt3 ClosestPoint(Pt3 point)
        {
            Nearest(_planVertices, _planCumulative, point, out Pt3 closest, out _);
            return new Pt3(closest.X, closest.Y, 0d);
        }

        /// <summary>
        /// Nearest point on the SOURCE vertices, with Z linearly interpolated along the
        /// source segment it lies on. No source vertex is ever invented or reused.
        /// </summary>
        public Pt3 ElevateToSource(Pt3 planPoint)
        {
            Nearest(_sourceVertices, _sourceCumulative, planPoint, out Pt3 closest, out double stationAlong);

            // Re-locates the found source station to get the segment and fraction for Z; the plan
            // position comes from Nearest, and only Z comes from this lookup.
            var (segment, t) = Locate(_sourceVertices, _sourceCumulative, stationAlong);
            Pt3 a = _sourceVertices[segment];
            Pt3 b = _sourceVertices[(segment + 1) % _sourceVertices.Count];
            double z = a.Z + (b.Z - a.Z) * t;

            // Plan position = the nearest source point. Z interpolated.
            return new Pt3(closest.X, closest.Y, z);
        }

        /// <summary>The plan (simplified) interior vertices between two stations.</summary>
        public IReadOnlyList<Pt3> ShapePointsBetween(double startStation, double endStation, double chordTolerance)
        {
            var shape = new List<Pt3>();
            // Keeps only stations strictly inside the range, with a 1e-9 margin, so vertices
            // sitting on either end station are left out. The range does not wrap on a closed
            // curve, because only the stations of vertices 0..Count-1 are tested.
            for (int i = 0; i < _planVertices.Count; i++)
            {
                double s = _planCumulative[i];
                if (s > startStation + 1e-9 && s < endStation - 1e-9)
                {
                    Pt3 v = _planVertices[i];
                    shape.Add(new Pt3(v.X, v.Y, 0d));
                }
            }
            return shape;
        }

        // ------------------------------------------------------------------ //

        private static double[] BuildCumulative(IReadOnlyList<Pt3> vertices, bool isClosed)
        {
            // A closed curve gets one extra segment from the last vertex back to the first through
            // the modulo index; for example, a closed unit square gives [0,1,2,3,4] and the open
            // one [0,1,2,3].
            int segments = isClosed ? vertices.Count : vertices.Count - 1;
            var cumulative = new double[segments + 1];
            for (int i = 0; i < segments; i++)
            {
                Pt3 a = vertices[i];
                Pt3 b = vertices[(i + 1) % vertices.Count];
                cumulative[i + 1] = cumulative[i] + PlanDistance(a, b);
            }
            return cumulative;
        }

        /// <summary>
        /// Clamps the distance to [0, Length] and scans for the first segment whose end station
        /// reaches it; the last segment takes any remainder, and a zero-length segment yields t 0.
        /// Example: cumulative [0,3,3,7] with distance 3 gives segment 0 and t 1, and distance 5
        /// gives segment 2 and t 0.5.
        /// </summary>
        private static (int segment, double t) Locate(IReadOnlyList<Pt3> vertices, double[] cumulative, double distance)
        {
            double length = cumulative[cumulative.Length - 1];
            double d = Math.Max(0d, Math.Min(distance, length));
            int maxSegment = cumulative.Length - 1;
            for (int i = 0; i < maxSegment; i++)
            {
                if (d <= cumulative[i + 1] || i == maxSegment - 1)
                {
                    double segLen = cumulative[i + 1] - cumulative[i];
                    double t = segLen < 1e-12 ? 0d : (d - cumulative[i]) / segLen;
                    return (i, t);
                }
            }
            return (maxSegment - 1, 1d);
        }

        // Nearest point + station along the given vertices.
        private static void Nearest(
            IReadOnlyList<Pt3> vertices, double[] cumulative, Pt3 point,
            out Pt3 closest, out double distanceAlong)
        {
            // Projects onto every segment and compares squared plan distances; the strict
            // less-than keeps the earlier segment on ties.
            double best = double.MaxValue;
            closest = vertices[0];
            distanceAlong = 0d;

            int segmentCount = cumulative.Length - 1;
            for (int i = 0; i < segmentCount; i++)
            {
                Pt3 a = vertices[i];
                Pt3 b = vertices[(i + 1) % vertices.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double lenSq = dx * dx + dy * dy;
                // The fraction is clamped to [0,1] so the foot stays on the segment, and a
                // degenerate segment uses its start vertex. Example: point (4,3) on segment
                // (0,0)-(10,0) gives t 0.4, foot (4,0) and station cumulative[i]+4.
                double t = lenSq < 1e-12 ? 0d : ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lenSq;
                t = Math.Max(0d, Math.Min(1d, t));

                double px = a.X + dx * t, py = a.Y + dy * t;
                double ex = point.X - px, ey = point.Y - py;
                double distSq = ex * ex + ey * ey;
                if (distSq < best)
                {
                    best = distSq;
                    closest = new Pt3(px, py, 0d);
                    distanceAlong = cumulative[i] + Math.Sqrt(lenSq) * t;
                }
            }
        }

        private static double PlanDistance(Pt3 a, Pt3 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
