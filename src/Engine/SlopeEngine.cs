using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Pure orchestrator: samples + pattern + boundary. No host-API, WinForms, or rendering references.
    /// </summary>
    public static class SlopeEngine
    {
        /// <summary>
        /// Same-location guard: the ~5% relative duplicate tolerance, shared by both
        /// sampling branches. Hardcoded (no UI control). <c>SkipOverlappingStrokes</c>
        /// gates it: true = skip a duplicate, false = draw it anyway; manual adjustments
        /// are never skipped either way.
        /// </summary>
        private const double DuplicateTargetFraction = 0.05;

        /// <summary>Solves a pattern from two sampled curves.</summary>
        public static SlopeResult Solve(SlopeRequest request, ISampledCurve crest, ISampledCurve toe)
        {
            // Validation and sampling live in SolveSamples so preview and commit share one sample
            // list.
            IReadOnlyList<StationSample> samples = SolveSamples(request, crest, toe);

            List<SlopePrimitive> primitives = PatternGenerator.Generate(
                request, samples, out int degenerateStations);

            bool boundaryDensityCapped = false;
            // Stays empty (never null) when no boundary is requested.
            IReadOnlyList<Pt3> boundary = new List<Pt3>();
            if (request.BuildBoundary)
                boundary = BoundaryBuilder.Build(request, samples, crest, toe, out boundaryDensityCapped);

            return new SlopeResult(
                primitives,
                boundary,
                new SlopeDiagnostics(samples.Count, degenerateStations, primitives.Count, boundaryDensityCapped));
        }

        /// <summary>Sample list shared by both preview and commit.</summary>
        public static IReadOnlyList<StationSample> SolveSamples(
            SlopeRequest request, ISampledCurve crest, ISampledCurve toe)
        {
            ValidationResult validation = SlopeRequestValidator.Validate(request);
            if (!validation.IsValid)
            {
                // Every validation issue is joined into one message, so all problems are reported
                // at once.
                throw new ArgumentException(
                    "Invalid SlopeRequest: " + string.Join(" | ", validation.Issues.Select(i => i.Code + " " + i.Message)), nameof(request));
            }

            // Duplicate-target detection: is this stroke's station AND target at the same
            // location as the previous kept stroke's?
            //   * request.SkipOverlappingStrokes true: ~5% of Step — strokes about Step
            //     apart all survive; strokes collapsing onto one location are skipped.
            //     Manual adjustments bypass.
            //   * request.SkipOverlappingStrokes false: -1 — nothing is ever skipped.
            double duplicateTol = request.SkipOverlappingStrokes
                ? request.Step * DuplicateTargetFraction : -1d;

            // Last kept stroke (station plan point + target point).
            Pt3 previousStationPlan = default;
            // These are captured by IsDuplicate and updated as strokes are kept; they describe the
            // previous kept stroke, not the previous station.
            Pt3 previousTarget = default;
            bool haveKept = false;
            bool IsDuplicate(Pt3 stationPlan, Pt3 target, bool isManual)
            {
                // Manual strokes and the disabled mode are always kept and become the new
                // reference for the next comparison.
                if (isManual || duplicateTol <= 0d)
                {
                    previousStationPlan = stationPlan;
                    previousTarget = target;
                    haveKept = true;
                    return false;
                }
                // Both station and target must be within the tolerance; strokes that share a
                // station but reach different targets are kept. Example: Step 2 gives a tolerance
                // of 0.1.
                if (haveKept
                    && PlanDistance(stationPlan, previousStationPlan) < duplicateTol
                    && PlanDistance(target, previousTarget) < duplicateTol)
                {
                    return true;
                }
                previousStationPlan = stationPlan;
                previousTarget = target;
                haveKept = true;
                return false;
            }

            switch (request.Perpendicular)
            {
                case PerpendicularTo.BottomLine:
                {
                    double start = Clamp(request.StartDistance, crest.Length);
                    double end = Clamp(request.EndDistance, crest.Length);
                    List<double> stations = StationSampler.GetStations(
                        start, end, request.Step, crest.Length, crest.IsClosed);

                    var samples = new List<StationSample>(stations.Count);
                    foreach (double station in stations)
                    {
                        // Keeps the station just inside the end so a closed curve's full length
                        // does not wrap back to station 0.
                        double clamped = Math.Min(station, crest.Length - 1e-6);
                        Pt3 stationPlan = crest.PointAtDistance(clamped);
                        Pt3 targetPlan = ToeCorrespondenceSolver.Solve(
                            clamped, crest, toe, request.Adjustments, out bool isManual);

                        // One-sided stop: a non-manual target clamped beyond an open
                        // target end collapses onto that endpoint. Skip it; exact
                        // boundary contact survives.
                        if (!isManual && duplicateTol > 0d
                            && IsClampedBeyondEnd(stationPlan, toe, targetPlan, duplicateTol, request.Step))
                        {
                            continue;
                        }

                        Pt3 stationSource = crest.ElevateToSource(stationPlan);
                        // In 3D the span runs from the elevated station to the plan target;
                        // otherwise only plan distance counts.
                        double span = request.Is3D ? (targetPlan - stationSource).Length : PlanDistance(stationPlan, targetPlan);
                        // Drops near-zero strokes where the curves touch or cross; manual strokes
                        // are kept anyway.
                        if (!isManual && duplicateTol > 0d && span < duplicateTol) continue;
                        if (IsDuplicate(stationPlan, targetPlan, isManual)) continue;
                        samples.Add(new StationSample(
                            clamped,
                            stationSource,
                            targetPlan,
                            isManual));
                    }

                    return samples;
                }

                case PerpendicularTo.TopLine:
                {
                    double start = Clamp(request.StartDistance, toe.Length);
                    double end = Clamp(request.EndDistance, toe.Length);
                    List<double> stations = StationSampler.GetStations(
                        start, end, request.Step, toe.Length, toe.IsClosed);

                    var samples = new List<StationSample>(stations.Count);
                    foreach (double station in stations)
                    {
                        double clamped = Math.Min(station, toe.Length - 1e-6);
                        Pt3 stationPlan = toe.PointAtDistance(clamped);
                        Pt3 targetPlan = ToeCorrespondenceSolver.SolveFromToe(
                            clamped, crest, toe, request.Adjustments, out bool isManual);

                        // One-sided stop — mirrored from the BottomLine branch.
                        if (!isManual && duplicateTol > 0d
                            && IsClampedBeyondEnd(stationPlan, crest, targetPlan, duplicateTol, request.Step))
                        {
                            continue;
                        }

                        Pt3 stationSource = toe.ElevateToSource(stationPlan);
                        double span = request.Is3D ? (targetPlan - stationSource).Length : PlanDistance(stationPlan, targetPlan);
                        if (!isManual && duplicateTol > 0d && span < duplicateTol) continue;
                        if (IsDuplicate(stationPlan, targetPlan, isManual)) continue;
                        samples.Add(new StationSample(
                            clamped,
                            targetPlan,
                            stationSource,
                            isManual));
                    }

                    return samples;
                }

                default:
                    // No inline fallback by design, so preview and commit can never
                    // diverge on a missing mode.
                    throw new NotSupportedException(
                        "PerpendicularTo." + request.Perpendicular +
                        " is not implemented in SlopeEngine.SolveSamples. " +
                        "Implement it HERE (the single sampling path) so preview and commit " +
                        "stay the same computation.");
            }
        }

        private static double Clamp(double station, double length)
            => Math.Max(0d, Math.Min(station, length));

        /// <summary>
        /// True when a target point lies at an OPEN end of the target curve (within
        /// <paramref name="endTolerance"/>) while the station lies beyond that end by more
        /// than the same tolerance. Closed targets never qualify.
        /// </summary>
        private static bool IsClampedBeyondEnd(
            Pt3 stationPlan, ISampledCurve target, Pt3 targetPoint, double endTolerance, double step)
        {
            if (target.IsClosed) return false;
            // The end's inward direction is taken over one step (at most half the curve).
            double tailRun = Math.Min(target.Length / 2d, Math.Max(step, 1e-9));

            Pt3 origin = target.PointAtDistance(0d);
            if (PlanDistance(targetPoint, origin) <= endTolerance)
            {
                Pt3 inner = target.PointAtDistance(tailRun);
                if (OutwardExcess(stationPlan, origin, inner) > endTolerance) return true;
            }

            // The end is probed 1e-6 inside, matching the station clamp in SolveSamples.
            Pt3 endPoint = target.PointAtDistance(target.Length - 1e-6);
            if (PlanDistance(targetPoint, endPoint) <= endTolerance)
            {
                Pt3 inner = target.PointAtDistance(Math.Max(target.Length - tailRun, 0d));
                if (OutwardExcess(stationPlan, endPoint, inner) > endTolerance) return true;
            }
            return false;
        }

        /// <summary>How far the station lies PAST the end, along the end's outward
        /// direction — ≤ 0 for a point on the inner side.</summary>
        private static double OutwardExcess(Pt3 stationPlan, Pt3 endpoint, Pt3 inner)
        {
            double dirX = endpoint.X - inner.X, dirY = endpoint.Y - inner.Y;
            double norm = Math.Sqrt(dirX * dirX + dirY * dirY);
            // Coincident probe points give no direction, so the station is treated as not being
            // past the end.
            if (norm < 1e-12) return 0d;
            return ((stationPlan.X - endpoint.X) * dirX + (stationPlan.Y - endpoint.Y) * dirY) / norm;
        }

        private static double PlanDistance(Pt3 a, Pt3 b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
