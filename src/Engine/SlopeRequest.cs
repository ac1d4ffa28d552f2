using System.Collections.Generic;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Everything the slope-pattern generator needs to know, bundled into one immutable record so that
    /// callers cannot accidentally pass the Step, the Ending and the two distance stations in the wrong order.
    /// </summary>
    /// <param name="Step">Station interval.</param>
    /// <param name="ShortStrokeRatioPercent">Short stroke length relative to <paramref name="Step"/>, as a percentage.</param>
    /// <param name="Offset">Drawing units between the crest line and the toe line.</param>
    /// <param name="Style">The pattern style.</param>
    /// <param name="Ending">Whether strokes finish square, or come to a point.</param>
    /// <param name="DrawTriangles">Whether triangles are drawn instead of plain strokes.</param>
    /// <param name="AutoOrient">Whether the pattern may be flipped to suit the selection.</param>
    /// <param name="Is3D">Whether the stations are sampled in 3D.</param>
    /// <param name="BuildBoundary">Whether a boundary path is built alongside the strokes.</param>
    /// <param name="StartDistance">Distance along the setting-out line where the pattern starts.</param>
    /// <param name="EndDistance">Distance along the setting-out line where the pattern stops.</param>
    /// <param name="Adjustments">Adjusted stations supplied by the caller; may be <see langword="null"/>.</param>
    /// <param name="MaxPrimitiveBudget">Upper limit on the number of primitives produced.</param>
    /// <param name="Perpendicular">Which of the two lines the strokes are measured from.</param>
    /// <param name="TaperBaseWidthPercent">Shortest stroke as a percentage of the longest in tapered mode.</param>
    /// <param name="SkipOverlappingStrokes">Whether strokes that would overlap a neighbour are skipped.</param>
    /// <param name="SimplifyStepFraction">Boundary simplification tolerance as a fraction of <paramref name="Step"/>.</param>
    public sealed record SlopeRequest(
        double Step,
        double ShortStrokeRatioPercent,
        double Offset,
        PatternStyle Style,
        StrokeEnding Ending,
        bool DrawTriangles,
        bool AutoOrient,
        bool Is3D,
        bool BuildBoundary,
        double StartDistance,
        double EndDistance,
        IReadOnlyList<AdjustedRange> Adjustments = null,
        int MaxPrimitiveBudget = 20000,
        PerpendicularTo Perpendicular = PerpendicularTo.BottomLine,
        double TaperBaseWidthPercent = 25.0,
        bool SkipOverlappingStrokes = true,
        double SimplifyStepFraction = CurveSimplifier.DefaultStepFraction)
    {
        /// <summary>Boundary simplification tolerance in drawing units: <see cref="Step"/> times <see cref="SimplifyStepFraction"/>.</summary>
        public double SimplifyTolerance => Step * SimplifyStepFraction;
    }

    /// <summary>The geometric outcome of one slope run.</summary>
    /// <param name="Primitives">Every line and triangle the caller draws, in the order it should draw them.</param>
    /// <param name="Boundary">The boundary path, if one was built.</param>
    /// <param name="Diagnostics">The run's counters.</param>
    public sealed record SlopeResult(
        IReadOnlyList<SlopePrimitive> Primitives,
        IReadOnlyList<Pt3> Boundary,
        SlopeDiagnostics Diagnostics);
}
