/*
 * Pairs a station on one of two sampled curves (crest and toe) with a point on the other. Solve
 * goes from crest to toe and SolveFromToe goes from toe to crest. Manual ranges are checked newest
 * first, and the first range that contains the station maps it linearly between that range's start
 * and end pairs. Without a match, the solvers take the nearest point on the other curve. Both pass
 * the result through ElevateToSource and set isManual to report which path was used.
 */
using System;
using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine
{
    public static class ToeCorrespondenceSolver
    {
        public static Pt3 Solve(double crestDist2D, ISampledCurve crest, ISampledCurve toe, IReadOnlyList<AdjustedRange> adjustments, out bool isManual)
        {
            isManual = false;
            double toeLen = toe.Length;

            if (adjustments != null && adjustments.Count > 0)
            {
                // Iterate backwards so latest manual adjustments take precedence
                for (int i = adjustments.Count - 1; i >= 0; i--)
                {
                    var range = adjustments[i];
                    // The range test includes 0.01 of slack on both ends, so frac can fall
                    // slightly below 0 or above 1 near a range edge.
                    double minC = Math.Min(range.StartCrest, range.EndCrest);
                    double maxC = Math.Max(range.StartCrest, range.EndCrest);
                    if (crestDist2D >= minC - 0.01 && crestDist2D <= maxC + 0.01)
                    {
                        isManual = true;
                        double cDiff = range.EndCrest - range.StartCrest;
                        // For crest 10 to 20 mapped to toe 50 to 70, crest 15 gives frac 0.5 and
                        // toe 60. A crest range shorter than 0.001 sends every match to StartToe.
                        double frac = Math.Abs(cDiff) < 0.001 ? 0.0 : (crestDist2D - range.StartCrest) / cDiff;
                        
                        // On a closed toe the mapped distance wraps into the loop, so 105 on a toe
                        // of length 100 becomes 5. It is then clamped just below the toe's length,
                        // which also pins an open toe to its ends.
                        double mappedToeDist = range.StartToe + frac * (range.EndToe - range.StartToe);
                        
                        // Normalize bounds if closed
                        if (toe.IsClosed)
                        {
                            while (mappedToeDist < 0) mappedToeDist += toeLen;
                            while (mappedToeDist >= toeLen) mappedToeDist -= toeLen;
                        }
                        
                        // Clamp
                        mappedToeDist = Math.Max(0.0, Math.Min(mappedToeDist, toeLen - 1e-6));
                        
                        var p = toe.PointAtDistance(mappedToeDist);
                        return toe.ElevateToSource(p);
                    }
                }
            }

            // The fallback is a nearest-point match, so it is not the exact inverse of
            // SolveFromToe's fallback.
            var ptA = crest.PointAtDistance(crestDist2D);
            var ptB = toe.ClosestPoint(ptA);
            return toe.ElevateToSource(ptB); // Elevate back to Source Z
        }

        public static Pt3 SolveFromToe(double toeDist2D, ISampledCurve crest, ISampledCurve toe, IReadOnlyList<AdjustedRange> adjustments, out bool isManual)
        {
            isManual = false;
            double crestLen = crest.Length;

            if (adjustments != null && adjustments.Count > 0)
            {
                for (int i = adjustments.Count - 1; i >= 0; i--)
                {
                    var range = adjustments[i];
                    double minT = Math.Min(range.StartToe, range.EndToe);
                    double maxT = Math.Max(range.StartToe, range.EndToe);
                    if (toeDist2D >= minT - 0.01 && toeDist2D <= maxT + 0.01)
                    {
                        isManual = true;
                        double tDiff = range.EndToe - range.StartToe;
                        // This mirrors Solve with the roles reversed: a toe range shorter than
                        // 0.001 maps to StartCrest.
                        double frac = Math.Abs(tDiff) < 0.001 ? 0.0 : (toeDist2D - range.StartToe) / tDiff;
                        double mappedCrestDist = range.StartCrest + frac * (range.EndCrest - range.StartCrest);
                        
                        if (crest.IsClosed)
                        {
                            while (mappedCrestDist < 0) mappedCrestDist += crestLen;
                            while (mappedCrestDist >= crestLen) mappedCrestDist -= crestLen;
                        }
                        mappedCrestDist = Math.Max(0.0, Math.Min(mappedCrestDist, crestLen - 1e-6));
                        var p = crest.PointAtDistance(mappedCrestDist);
                        return crest.ElevateToSource(p);
                    }
                }
            }

            // As in Solve, the fallback looks up a point on the toe and then takes the nearest
            // point on the crest.
            var ptB = toe.PointAtDistance(toeDist2D);
            var ptA = crest.ClosestPoint(ptB);
            return crest.ElevateToSource(ptA);
        }
    }
}
