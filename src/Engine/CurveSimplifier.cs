using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Pure 2D Douglas–Peucker simplifier.
    ///
    /// The transform is purely 2D: z plays no role in the distance test (each point is projected
    /// onto the horizontal plane), so the simplified polyline's path stays within tolerance
    /// of the dense one's. On closed polylines the first vertex is the anchor and trailing
    /// near-duplicates of it are removed.
    /// </summary>
    public static class CurveSimplifier
    {
        /// <summary>Default fraction used to derive a simplification step.</summary>
        public const double DefaultStepFraction = 0.05;

        /// <summary>
        /// Returns a (possibly shorter) polyline within <paramref name="tolerance"/> of the
        /// input's path in the horizontal plane. Keeps the first input point and, on open
        /// polylines, the exact last input point. <paramref name="isClosed"/> keeps geometry that
        /// starts and ends at the same vertex by anchoring the simplification at the first input point.
        /// Returns the input unchanged when fewer than two points would remain.
        /// </summary>
        /// <param name="vertices">Source polyline (≥ 2 points).</param>
        /// <param name="isClosed">When true, <paramref name="vertices"/>[first] ≈ [last] is the original closure.</param>
        /// <param name="tolerance">Max horizontal distance allowed between input and simplified path. ≤ 0 only removes near-duplicates.</param>
        /// <param name="dropped">Count of input points removed (0 on no simplification).</param>
        public static IReadOnlyList<Pt3> Simplify(IReadOnlyList<Pt3> vertices, bool isClosed, double tolerance, out int dropped)
        {
            dropped = 0;

            // Two points cannot be thinned, and the chain split below needs a vertex 0 plus at
            // least two others.
            if (vertices.Count < 3)
            {
                return vertices;
            }

            // The dedupe threshold scales with tolerance but never drops to zero; tolerance 0.5
            // gives 0.0005, tolerance 0 gives 1e-12.
            var epsilon = Math.Max(tolerance * 0.001, 1e-12);

            // Drop near-duplicate neighbours first.
            var deduped = DropNearDuplicates(vertices, isClosed, epsilon, ref dropped);
            if (deduped.Count < 3)
            {
                // Fewer than two survivors means the input collapsed onto one spot, so the
                // original list is handed back instead of a degenerate line.
                return deduped.Count >= 2 ? deduped : vertices;
            }

            List<Pt3> simplified;
            if (tolerance <= 0)
            {
                simplified = deduped;
            }
            else
            {
                // Two independent chains: closed curves split at the farthest vertex from
                // the closure (gives each chain roughly half the perimeter so tolerance ≥ vertex
                // spacing/2 still drops something — a pure ring-DP from vertex 0 cannot), open curves
                // process end-to-end. The shared first/last vertices are pinned in both cases.
                var keep = new bool[deduped.Count];
                if (isClosed)
                {
                    // Picking the vertex farthest from vertex 0 keeps both chains non-trivial; a
                    // chord from vertex 0 back to itself has zero length and would measure every
                    // point only by its distance to vertex 0.
                    var splitAt = FarthestFrom(deduped, 0);
                    keep[0] = true;
                    keep[splitAt] = true;
                    // First chain covers indices 0..splitAt; both ends are already pinned above.
                    SimplifyChain(deduped, BuildIndexRange(0, splitAt), tolerance, keep);

                    var secondChain = new List<int>();
                    for (var i = splitAt; i < deduped.Count; i++) secondChain.Add(i);
                    // The second chain wraps back to vertex 0 so the closing edge is tested
                    // against tolerance too.
                    secondChain.Add(0);
                    SimplifyChain(deduped, secondChain, tolerance, keep);
                }
                else
                {
                    keep[0] = true;
                    keep[^1] = true;
                    SimplifyChain(deduped, BuildIndexRange(0, deduped.Count - 1), tolerance, keep);
                }

                // Rebuild the output in original index order; every unkept vertex counts toward
                // dropped.
                simplified = new List<Pt3>(deduped.Count);
                for (var i = 0; i < deduped.Count; i++)
                {
                    if (keep[i]) simplified.Add(deduped[i]);
                    else dropped++;
                }
            }

            // Drop near-duplicate neighbours in the simplified output
            // while still preserving first/last as the anchor points.
            simplified = DropNearDuplicates(simplified, isClosed, epsilon, ref dropped);
            // The second dedupe catches kept vertices that became neighbours once the points
            // between them were dropped.
            return simplified.Count >= 2 ? simplified : vertices;
        }

        /// <summary>
        /// Drops every vertex (except the first) whose horizontal distance to the previous
        /// kept vertex is ≤ <paramref name="epsilon"/>. On open polylines the exact last input
        /// point is restored as the endpoint; on closed ones trailing near-duplicates of the
        /// first vertex are removed.
        /// </summary>
        private static List<Pt3> DropNearDuplicates(IReadOnlyList<Pt3> vertices, bool isClosed, double epsilon, ref int dropped)
        {
            var kept = new List<Pt3>(vertices.Count) { vertices[0] };
            for (var i = 1; i < vertices.Count; i++)
            {
                // Compare against the last kept point, not the previous input point, so a slow
                // drift of tiny steps collapses into one vertex.
                if (PlanDistance(kept[^1], vertices[i]) > epsilon)
                {
                    kept.Add(vertices[i]);
                }
                else
                {
                    dropped++;
                }
            }

            // An open polyline could end with a near-duplicate of its last vertex: anchor the
            // trailing endpoint at the caller's exact last coordinate. A closed polyline drops
            // trailing vertices that duplicate the first one.
            if (!isClosed)
            {
                var lastInput = vertices[^1];
                if (kept[^1].X != lastInput.X || kept[^1].Y != lastInput.Y || kept[^1].Z != lastInput.Z)
                {
                    // Every later point was dropped as a duplicate of the first, so re-add the
                    // exact last point and undo its count; the result stays at two points.
                    if (kept.Count == 1)
                    {
                        kept.Add(lastInput);
                        dropped--;
                    }
                    else
                    {
                        // Swap the surviving near-duplicate for the exact input endpoint so the
                        // open line ends on the caller's coordinate; the count is unchanged.
                        kept[^1] = lastInput;
                    }
                }
            }
            else
            {
                // Keep at least two vertices so a tiny ring does not collapse to a single point.
                while (kept.Count > 2 && PlanDistance(kept[^1], vertices[0]) <= epsilon)
                {
                    kept.RemoveAt(kept.Count - 1);
                    dropped++;
                }
            }

            return kept;
        }

        /// <summary>
        /// Iterative Douglas–Peucker over the vertex indices in <paramref name="chain"/>,
        /// using an explicit stack instead of recursion.
        /// The endpoint indices are guaranteed kept by callers; interior vertices get marked
        /// <c>true</c> on <paramref name="keep"/> when their distance to the current chord exceeds
        /// <paramref name="tolerance"/>. Uses plan distance as the chord metric.
        /// </summary>
        private static void SimplifyChain(IReadOnlyList<Pt3> pts, IReadOnlyList<int> chain, double tolerance, bool[] keep)
        {
            if (chain.Count < 3)
            {
                return;
            }

            var stack = new Stack<(int From, int To)>();
            stack.Push((0, chain.Count - 1));

            while (stack.Count > 0)
            {
                var (fromPos, toPos) = stack.Pop();
                // Adjacent positions have no interior vertex to test.
                if (toPos - fromPos < 2)
                {
                    continue;
                }

                var a = pts[chain[fromPos]];
                var b = pts[chain[toPos]];

                var worstDistance = -1.0;
                var worstPosition = -1;
                for (var i = fromPos + 1; i < toPos; i++)
                {
                    var distance = PlanDistanceToSegment(pts[chain[i]], a, b);
                    // Strict greater-than keeps the first of equally distant vertices, so ties
                    // resolve toward the chain start.
                    if (distance > worstDistance)
                    {
                        worstDistance = distance;
                        worstPosition = i;
                    }
                }

                if (worstDistance > tolerance)
                {
                    keep[chain[worstPosition]] = true;
                    stack.Push((fromPos, worstPosition));
                    // Both halves share worstPosition as an endpoint, and that vertex is now kept.
                    stack.Push((worstPosition, toPos));
                }
            }
        }

        /// <summary>
        /// Horizontal (x/y) distance from <paramref name="p"/> to the closed segment
        /// <paramref name="a"/>–<paramref name="b"/>. Ignores z.
        /// </summary>
        private static double PlanDistanceToSegment(Pt3 p, Pt3 a, Pt3 b)
        {
            var sx = b.X - a.X;
            var sy = b.Y - a.Y;
            var segLenSq = sx * sx + sy * sy;
            // A zero-length chord (both ends on the same plan point) gives t = 0, so the distance
            // falls back to point-to-point.
            var t = segLenSq < 1e-24 ? 0.0 : ((p.X - a.X) * sx + (p.Y - a.Y) * sy) / segLenSq;
            // Clamping makes this a distance to the segment rather than to the infinite line, so
            // points past either end are measured to the nearer endpoint.
            t = Math.Max(0.0, Math.Min(1.0, t));

            var foot = new Pt3(a.X + sx * t, a.Y + sy * t, a.Z);
            var dx = p.X - foot.X;
            var dy = p.Y - foot.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Index of the vertex with the greatest horizontal distance to <paramref name="pts"/>[<paramref name="from"/>].</summary>
        private static int FarthestFrom(IReadOnlyList<Pt3> pts, int from)
        {
            var best = from;
            var bestD = -1.0;
            for (var i = 0; i < pts.Count; i++)
            {
                var d = PlanDistance(pts[from], pts[i]);
                if (d > bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>Inclusive consecutive indices <paramref name="first"/>..<paramref name="last"/>.</summary>
        private static List<int> BuildIndexRange(int first, int last)
        {
            var chain = new List<int>(last - first + 1);
            for (var i = first; i <= last; i++) chain.Add(i);
            return chain;
        }

        /// <summary>Horizontal-only distance between two Pt3 (z ignored by design).</summary>
        private static double PlanDistance(Pt3 a, Pt3 b)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
