using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Outline of the slope band for the background mask: along the crest from the first sample to the
    /// last, then back along the toe. The first point is not repeated at the end; the writer closes it.
    /// </summary>
    public static class BoundaryBuilder
    {
        /// <summary>Above this many points the station-resolution outline is used instead.</summary>
        public const int MaxBoundaryPoints = 10000;

        public static IReadOnlyList<Pt3> Build(
            SlopeRequest request, IReadOnlyList<StationSample> samples, ISampledCurve crest, ISampledCurve toe, out bool densityCapped)
        {
            densityCapped = false;
            var outline = new List<Pt3>();
            if (samples.Count < 2) return outline;

            bool crestStationed = request.Perpendicular != PerpendicularTo.TopLine;
            double[] crestStations = samples.Select(s => crestStationed ? s.Station : crest.DistanceAtPoint(s.Crest3D)).ToArray();
            double[] toeStations = samples.Select(s => crestStationed ? toe.DistanceAtPoint(s.Toe3D) : s.Station).ToArray();

            for (int i = 0; i < samples.Count; i++)
            {
                outline.Add(Finish(request, samples[i].Crest3D));
                if (i + 1 < samples.Count)
                    AddShapePoints(outline, request, crest, crestStations[i], crestStations[i + 1]);
            }
            for (int i = samples.Count - 1; i >= 0; i--)
            {
                outline.Add(Finish(request, samples[i].Toe3D));
                if (i > 0)
                    AddShapePoints(outline, request, toe, toeStations[i], toeStations[i - 1]);
            }

            if (outline.Count <= MaxBoundaryPoints) return outline;

            densityCapped = true;
            return samples.Select(s => Finish(request, s.Crest3D))
                .Concat(samples.Reverse().Select(s => Finish(request, s.Toe3D)))
                .ToList();
        }

        /// <summary>
        /// The curve's shape points travelling from <paramref name="from"/> to <paramref name="to"/>, elevated to
        /// the source curve. On a closed curve a gap longer than half the length runs across the seam.
        /// </summary>
        private static void AddShapePoints(List<Pt3> outline, SlopeRequest request, ISampledCurve curve, double from, double to)
        {
            double tol = request.SimplifyTolerance;
            var points = new List<Pt3>();
            bool acrossSeam = curve.IsClosed && Math.Abs(to - from) > curve.Length / 2.0;
            double low = Math.Min(from, to), high = Math.Max(from, to);
            if (acrossSeam)
            {
                points.AddRange(curve.ShapePointsBetween(high, curve.Length, tol));
                points.Add(curve.PointAtDistance(0.0));
                points.AddRange(curve.ShapePointsBetween(0.0, low, tol));
            }
            else
            {
                points.AddRange(curve.ShapePointsBetween(low, high, tol));
            }

            // The list runs forward along the curve (across the seam from high to low); reverse it to travel backwards.
            bool ascending = acrossSeam ? from > to : from < to;
            if (!ascending) points.Reverse();
            foreach (Pt3 p in points) outline.Add(Finish(request, curve.ElevateToSource(p)));
        }

        private static Pt3 Finish(SlopeRequest request, Pt3 p) => request.Is3D ? p : new Pt3(p.X, p.Y, 0.0);
    }
}
