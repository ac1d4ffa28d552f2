/*
 * Validate checks each field of a SlopeRequest on its own and adds a coded issue for every failure
 * it finds, so one call reports all the problems together. The result is valid only when the list
 * is empty. The primitive-budget estimate runs only after Step is known to be positive, because it
 * divides by Step.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Collects every problem with a slope request into one result.
    /// A zero step must never be reachable, since it would generate stations forever.
    /// </summary>
    public static class SlopeRequestValidator
    {
        /// <summary>
        /// Each code names one kind of issue, so callers can match a failure without parsing the
        /// message text.
        /// </summary>
        public const string CodeStepNotPositive = "SSG-VAL-001";
        public const string CodeRatioOutOfRange = "SSG-VAL-002";
        public const string CodeOffsetNegative = "SSG-VAL-003";
        public const string CodeBudgetExceeded = "SSG-VAL-004";
        public const string CodeTaperWidthOutOfRange = "SSG-VAL-005";
        public const string CodeSimplifyFractionOutOfRange = "SSG-VAL-006";

        public static ValidationResult Validate(SlopeRequest request)
        {
            var issues = new List<ValidationIssue>();

            if (request.Step <= 0.0)
                issues.Add(new ValidationIssue(CodeStepNotPositive,
                    "Step must be greater than zero. A zero step would generate stations forever (defect D-01: AutoCAD hangs, unsaved work is lost)."));

            // Both bounds are inclusive: 0 and 100 pass, and -0.1 or 100.1 fail.
            if (request.ShortStrokeRatioPercent < 0.0 || request.ShortStrokeRatioPercent > 100.0)
                issues.Add(new ValidationIssue(CodeRatioOutOfRange,
                    string.Format(CultureInfo.InvariantCulture, "Short-stroke ratio must be between 0 and 100 percent (got {0:0.###}).", request.ShortStrokeRatioPercent)));

            // The taper width is checked only when triangles will be drawn; otherwise any value
            // passes, even 0.
            if (request.DrawTriangles)
            {
                if (request.TaperBaseWidthPercent < 1.0 || request.TaperBaseWidthPercent > 100.0)
                    issues.Add(new ValidationIssue(CodeTaperWidthOutOfRange,
                        string.Format(CultureInfo.InvariantCulture, "Tapered base width must be between 1 and 100 percent of Step (got {0:0.###}).", request.TaperBaseWidthPercent)));
            }

            // The bounds are inclusive, so a fraction of 0 or exactly 1 is accepted.
            if (request.SimplifyStepFraction < 0.0 || request.SimplifyStepFraction > 1.0)
                issues.Add(new ValidationIssue(CodeSimplifyFractionOutOfRange,
                    string.Format(CultureInfo.InvariantCulture, "Simplify tolerance must be between 0 and 1 as a fraction of Step (got {0:0.###}). Edit SimplifyStepFraction in settings.json.", request.SimplifyStepFraction)));

            if (request.Offset < 0.0)
                issues.Add(new ValidationIssue(CodeOffsetNegative,
                    string.Format(CultureInfo.InvariantCulture, "Offset must not be negative (got {0:0.###}).", request.Offset)));

            if (request.Step > 0.0)
            {
                // The estimate counts stations at both ends and ignores direction; for example,
                // start 100, end 0 and Step 10 give 100/10 + 1 = 11 stations.
                double stationCount = System.Math.Abs(request.EndDistance - request.StartDistance) / request.Step + 1.0;
                // Any ending other than None is counted as a second line per station, so the 11
                // stations above become 22 primitives.
                int linesPerStation = request.Ending == StrokeEnding.None ? 1 : 2;
                double primitiveCount = stationCount * linesPerStation;

                // The comparison is strict: an estimate equal to the budget passes. The estimate
                // is not rounded before the comparison, so 10.5 is tested as 10.5.
                if (primitiveCount > request.MaxPrimitiveBudget)
                    issues.Add(new ValidationIssue(CodeBudgetExceeded,
                        string.Format(CultureInfo.InvariantCulture,
                            "This job would draw roughly {0:0} primitives, above the budget of {1}. Increase Step, shorten the range, or raise MaxPrimitiveBudget deliberately.",
                            primitiveCount, request.MaxPrimitiveBudget)));
            }

            return new ValidationResult(issues.Count == 0, issues);
        }
    }
}
