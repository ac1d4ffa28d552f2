using System;
using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Pure builder for user-entered fit ranges. Values must already be in the sampling
    /// convention of the chosen stationing.
    /// </summary>
    public static class ManualRangeBuilder
    {
        /// <summary>
        /// Normalises start/end values per curve and constructs the range or seam-crossing pair.
        /// On a closed target curve the target span takes the shorter way round; a seam crossing
        /// on a closed base curve splits into two ranges, so a 350→10 entry becomes 350→360 and 0→10.
        /// </summary>
        public static IReadOnlyList<AdjustedRange> Build(
            PerpendicularTo stationing,
            double alignStart,
            double alignEnd,
            double targetStart,
            double targetEnd,
            double alignLength,
            bool alignClosed,
            double targetLength,
            bool targetClosed,
            bool crossesSeam)
        {
            // Open curves clamp stations into [0, length]; closed curves pass through unwrapped,
            // and NaN or infinity becomes 0.
            alignStart = ClampToCurve(alignStart, alignLength, alignClosed);
            alignEnd = ClampToCurve(alignEnd, alignLength, alignClosed);
            targetStart = ClampToCurve(targetStart, targetLength, targetClosed);
            targetEnd = ClampToCurve(targetEnd, targetLength, targetClosed);

            // Target span: on a closed curve, take the shorter way round from targetStart.
            var rawSpan = targetEnd - targetStart;
            if (targetClosed)
            {
                // Example: length 100, start 90, end 10 gives a raw span of -80, which becomes +20
                // (90 to 110); the resulting end may lie outside [0, length].
                if (rawSpan > targetLength / 2.0)
                {
                    rawSpan -= targetLength;
                }
                else if (rawSpan < -targetLength / 2.0)
                {
                    rawSpan += targetLength;
                }
            }

            var effectiveTargetEnd = targetStart + rawSpan;

            // The seam split applies only when the caller flags a crossing and the base curve is
            // closed; otherwise one range is built.
            if (crossesSeam && alignClosed)
            {
                double firstLength;
                double split;
                if (alignStart < alignEnd)
                {
                    // Start below end yet crossing the seam: walk down from start to 0, then from
                    // the curve length down to end.
                    firstLength = -alignStart - (alignLength - alignEnd);
                    split = targetStart + (-alignStart / firstLength) * rawSpan;
                    return new[]
                    {
                        Store(stationing, alignStart, 0.0, targetStart, split),
                        Store(stationing, alignLength, alignEnd, split, effectiveTargetEnd),
                    };
                }

                // Start above end: walk first [start, L] then [0, end], mapping the target range
                // onto those two pieces proportionally by base-curve arc length.
                var secondLength = alignLength - alignStart + alignEnd;
                // Example: L 360, start 350, end 10, so secondLength is 20; half of the base arc
                // lies before the seam, so split0 = targetStart + 0.5 × rawSpan.
                var split0 = targetStart + ((alignLength - alignStart) / secondLength) * rawSpan;
                return new[]
                {
                    Store(stationing, alignStart, alignLength, targetStart, split0),
                    Store(stationing, 0.0, alignEnd, split0, effectiveTargetEnd),
                };
            }

            var alignLow = Math.Min(alignStart, alignEnd);
            var alignHigh = Math.Max(alignStart, alignEnd);
            // Base stations are stored low to high, so the target ends swap whenever the base
            // entry was reversed.
            var targetOne = alignLow == alignStart ? targetStart : effectiveTargetEnd;
            var targetTwo = alignHigh == alignEnd ? effectiveTargetEnd : targetStart;
            return new[]
            {
                Store(stationing, alignLow, alignHigh, targetOne, targetTwo),
            };
        }

        private static double ClampToCurve(double station, double length, bool isClosed)
        {
            if (double.IsNaN(station) || double.IsInfinity(station))
            {
                return 0.0;
            }

            // A length that is zero, negative or NaN leaves the station unclamped.
            if (isClosed || !(length > 0.0))
            {
                return station;
            }

            return Math.Max(0.0, Math.Min(station, length));
        }

        /// <summary>
        /// The stationing picks which curve is the base: TopLine stores the base values as toe
        /// stations and the target values as crest stations, and any other value does the reverse.
        /// </summary>
        private static AdjustedRange Store(PerpendicularTo stationing, double alignStart, double alignEnd, double targetStart, double targetEnd)
            => stationing == PerpendicularTo.TopLine
                ? new AdjustedRange { StartToe = alignStart, EndToe = alignEnd, StartCrest = targetStart, EndCrest = targetEnd }
                : new AdjustedRange { StartCrest = alignStart, EndCrest = alignEnd, StartToe = targetStart, EndToe = targetEnd };
    }
}
