/*
 * Tests the geometry engine on plain polylines, with no drawing involved. The cases cover
 * stationing and sampling, toe correspondence and manual ranges, stroke patterns and endings,
 * request validation, boundary outlines, and the station chain and simplifier beneath them.
 * Request gives a default request (Step 10, fixed pattern, plain 3D strokes with a boundary) that
 * these tests and DrawingSessionTests vary with a with expression. The assembly attribute runs
 * every test in the assembly one at a time, since the drawing tests share static host state and an
 * environment variable.
 */
using SmartSlopeGenerator.Engine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartSlopeGenerator.Tests;

public class EngineTests
{
    internal static PolylineSampledCurve Curve(params (double X, double Y, double Z)[] points) =>
        new(false, points.Select(p => new Pt3(p.X, p.Y, p.Z)).ToArray());

    internal static SlopeRequest Request(double start = 0, double end = 100, PerpendicularTo perpendicular = PerpendicularTo.BottomLine) =>
        new(Step: 10, ShortStrokeRatioPercent: 50, Offset: 0, Style: PatternStyle.Fixed, Ending: StrokeEnding.None,
            DrawTriangles: false, AutoOrient: false, Is3D: true, BuildBoundary: true, StartDistance: start, EndDistance: end,
            Perpendicular: perpendicular);

    [Fact]
    public void Solve_DrawsOneStrokePerStationFromCrestToToeWithItsBoundary()
    {
        var crest = Curve((0, 0, 10), (100, 0, 10));
        var toe = Curve((0, -10, 0), (100, -10, 0));

        SlopeResult result = SlopeEngine.Solve(Request(), crest, toe);

        // Stations 0..100 at step 10 give 11, each drawn as one plain LineDef from crest to toe.
        Assert.Equal(11, result.Diagnostics.StationCount);
        Assert.Equal(11, result.Primitives.Count);
        var first = Assert.IsType<LineDef>(result.Primitives[0]);
        Assert.Equal((0, 0, 10), (first.Start.X, first.Start.Y, first.Start.Z));
        Assert.Equal((0, -10, 0), (first.End.X, first.End.Y, first.End.Z));
        // AutoOrient is off, so no stroke is classed as cut or fill.
        Assert.All(result.Primitives, p => Assert.Equal(SlopeSide.Generic, p.Side));
        // Crest forward, then toe backward, the first point not repeated.
        Assert.Equal(22, result.Boundary.Count);
        // Index 11 is the toe's end at x 100, where the walk back along the toe begins; index 21
        // is its start at x 0.
        Assert.Equal(100, result.Boundary[11].X, 4);
        Assert.Equal(-10, result.Boundary[11].Y);
        Assert.Equal(0, result.Boundary[21].X);
        Assert.False(result.Diagnostics.BoundaryDensityCapped);
    }

    [Fact]
    public void SolveSamples_SkipsStationsBeyondTheShorterLineInBothStationings()
    {
        // BottomLine stations the crest; the toe covers only 20..80.
        var longLine = Curve((0, 0, 0), (100, 0, 0));
        var shortLine = Curve((20, -10, 0), (80, -10, 0));
        var bottom = SlopeEngine.SolveSamples(Request(), longLine, shortLine);
        // The crest starts at x 0, so the seven kept stations equal the toe's x range 20..80.
        Assert.Equal(new[] { 20.0, 30, 40, 50, 60, 70, 80 }, bottom.Select(s => Math.Round(s.Station, 3)));

        // TopLine stations the toe, and the crest holds the targets.
        var top = SlopeEngine.SolveSamples(Request(perpendicular: PerpendicularTo.TopLine), shortLine, longLine);
        Assert.Equal(7, top.Count);
        // The short line, passed as crest, now carries y -10, the long toe carries y 0, and the
        // count stays 7.
        Assert.All(top, s => Assert.Equal(-10, s.Crest3D.Y));
        Assert.All(top, s => Assert.Equal(0, s.Toe3D.Y));
    }

    [Fact]
    public void SolveSamples_ManualAdjustmentsRemapTheirStationsAndOnlyThose()
    {
        var crest = Curve((0, 0, 0), (100, 0, 0));
        var toe = Curve((0, -10, 0), (100, -10, 0));
        // Crest 0..50 maps onto toe 50..100, so station 10 goes to 50 + 10 × 50/50 = 60.
        var shift = new AdjustedRange { StartCrest = 0, EndCrest = 50, StartToe = 50, EndToe = 100 };

        var samples = SlopeEngine.SolveSamples(Request() with { Adjustments = new[] { shift } }, crest, toe);

        StationSample at10 = samples.Single(s => Math.Abs(s.Station - 10) < 1e-9);
        Assert.True(at10.IsManual);
        Assert.Equal(60, at10.Toe3D.X, 6);
        StationSample at70 = samples.Single(s => Math.Abs(s.Station - 70) < 1e-9);
        Assert.False(at70.IsManual);
        // Station 70 lies outside the range and keeps its plain toe at x 70.
        Assert.Equal(70, at70.Toe3D.X, 6);
    }

    [Fact]
    public void SolveSamples_DropsTouchingStrokesOnlyWhileOverlapSkippingIsOn()
    {
        // The toe starts on the crest, so the first stroke has no length.
        var crest = Curve((0, 0, 0), (100, 0, 0));
        var toe = Curve((0, 0, 0), (100, -20, 0));

        // Only the zero-length stroke at station 0 is dropped, leaving 10 of 11;
        // SkipOverlappingStrokes is on unless it is set false.
        Assert.Equal(10, SlopeEngine.SolveSamples(Request(), crest, toe).Count);
        Assert.Equal(11, SlopeEngine.SolveSamples(Request() with { SkipOverlappingStrokes = false }, crest, toe).Count);
    }

    [Fact]
    public void Solve_RejectsAnInvalidRequestWithEveryCode()
    {
        var line = Curve((0, 0, 0), (100, 0, 0));
        // Both faults are reported in one exception rather than stopping at the first.
        var ex = Assert.Throws<ArgumentException>(() => SlopeEngine.Solve(Request() with { Step = 0, Offset = -1 }, line, line));
        Assert.Contains(SlopeRequestValidator.CodeStepNotPositive, ex.Message);
        Assert.Contains(SlopeRequestValidator.CodeOffsetNegative, ex.Message);
    }

    [Fact]
    public void Boundary_FollowsTheCrestShapeAndFallsBackToStationsPastTheCap()
    {
        var toe = Curve((0, -10, 0), (100, -10, 0));
        var bent = Curve((0, 0, 1), (50, 5, 3), (100, 0, 1));
        IReadOnlyList<Pt3> outline = SlopeEngine.Solve(Request(), bent, toe).Boundary;
        // The crest vertex (50,5,3) appears on the outline with its height.
        Assert.Contains(outline, p => p.X == 50 && p.Y == 5 && p.Z == 3);

        // The 2D outline is flat.
        Assert.All(SlopeEngine.Solve(Request() with { Is3D = false }, bent, toe).Boundary, p => Assert.Equal(0, p.Z));

        // 12001 points 1/120 apart span 0..100. That many crest vertices passes the density cap,
        // and the outline falls back to one crest and one toe point per station.
        var dense = Curve(Enumerable.Range(0, 12001).Select(i => (i / 120.0, 0.0, 0.0)).ToArray());
        SlopeResult capped = SlopeEngine.Solve(Request(), dense, toe);
        Assert.True(capped.Diagnostics.BoundaryDensityCapped);
        Assert.Equal(2 * capped.Diagnostics.StationCount, capped.Boundary.Count);
    }

    [Fact]
    public void Pattern_StylesEndingsTrianglesAndSides()
    {
        StationSample Sample(double x, double crestZ, double toeZ) => new(x, new Pt3(x, 0, crestZ), new Pt3(x, -10, toeZ), false);
        // Station 30's toe lies on its crest, so its stroke has no length and is the one skipped.
        var samples = new[] { Sample(0, 5, 0), Sample(10, 5, 0), Sample(20, 0, 5), Sample(30, 1, 1) with { Toe3D = new Pt3(30, 0, 1) } };
        // LongOneShort alternates long and short from station 0; AutoOrient sides each stroke by
        // which of its ends is higher.
        SlopeRequest request = EngineTests.Request() with { Style = PatternStyle.LongOneShort, Ending = StrokeEnding.Circle, DrawTriangles = true, AutoOrient = true };

        List<SlopePrimitive> primitives = PatternGenerator.Generate(request, samples, out int skipped);

        Assert.Equal(1, skipped);
        // Station 0 is long: a triangle with a base of 2 × Step × 25 %.
        var triangle = Assert.IsType<TriangleDef>(primitives[0]);
        Assert.Equal(5, (triangle.BaseA - triangle.BaseB).Length, 9);
        // A crest 5 above a toe at 0 makes this stroke fill.
        Assert.Equal(SlopeSide.Fill, triangle.Side);
        // Station 10 is short: a half-length line and a circle past its end.
        var shortLine = Assert.IsType<LineDef>(primitives[1]);
        // A short stroke is ShortStrokeRatioPercent, here 50, of the crest-to-toe length.
        Assert.Equal((shortLine.End - shortLine.Start).Length, (samples[1].Toe3D - samples[1].Crest3D).Length * 0.5, 9);
        var circle = Assert.IsType<CircleDef>(primitives[2]);
        Assert.Equal(0.6, circle.Radius, 9);
        Assert.Equal(3.6, (circle.Center - shortLine.End).Length, 9);
        // Station 20's crest is lower: the stroke runs from the toe and is on the cut side.
        var reversed = Assert.IsType<TriangleDef>(primitives[3]);
        Assert.Equal(SlopeSide.Cut, reversed.Side);
        // The reversed triangle's base sits at the toe, height 5, and its apex at the crest,
        // height 0.
        Assert.Equal(5, reversed.BaseA.Z, 9);
        Assert.Equal(0, reversed.Apex.Z, 9);

        List<SlopePrimitive> ticks = PatternGenerator.Generate(
            request with { Ending = StrokeEnding.TickTShape, AutoOrient = false, Style = PatternStyle.LongTwoShorts, DrawTriangles = false }, samples, out _);
        // Station 0 is long and gets no tick; stations 10 and 20 are short and each is followed by
        // its tick.
        Assert.Equal(new[] { "LineDef", "LineDef", "TickDef", "LineDef", "TickDef" }, ticks.Select(p => p.GetType().Name));
        Assert.All(ticks, p => Assert.Equal(SlopeSide.Generic, p.Side));
    }

    [Fact]
    public void Validator_ReportsEachRuleByCode()
    {
        // Lists the issue codes so each case shows exactly which rules fired.
        string[] Codes(SlopeRequest r) => SlopeRequestValidator.Validate(r).Issues.Select(i => i.Code).ToArray();

        Assert.True(SlopeRequestValidator.Validate(Request()).IsValid);
        Assert.Equal(new[] { SlopeRequestValidator.CodeStepNotPositive }, Codes(Request() with { Step = 0 }));
        Assert.Equal(new[] { SlopeRequestValidator.CodeRatioOutOfRange }, Codes(Request() with { ShortStrokeRatioPercent = 150 }));
        Assert.Equal(new[] { SlopeRequestValidator.CodeOffsetNegative }, Codes(Request() with { Offset = -1 }));
        Assert.Equal(new[] { SlopeRequestValidator.CodeSimplifyFractionOutOfRange }, Codes(Request() with { SimplifyStepFraction = 2 }));
        // The taper width counts only when triangles are drawn.
        Assert.Empty(Codes(Request() with { TaperBaseWidthPercent = 0 }));
        Assert.Equal(new[] { SlopeRequestValidator.CodeTaperWidthOutOfRange }, Codes(Request() with { TaperBaseWidthPercent = 0, DrawTriangles = true }));
        // 101 stations fit a budget of 150 with plain strokes; an ending doubles them past it.
        SlopeRequest budget = Request() with { Step = 1, MaxPrimitiveBudget = 150 };
        Assert.Empty(Codes(budget));
        // At Step 1, stations 0..100 give 101 strokes; a circle ending adds one per stroke, making
        // 202, which is over 150.
        Assert.Equal(new[] { SlopeRequestValidator.CodeBudgetExceeded }, Codes(budget with { Ending = StrokeEnding.Circle }));
    }

    [Fact]
    public void StationSampler_PlainRangeFullLoopAndSeam()
    {
        // A start past the end still yields ascending stations, 20 to 60.
        Assert.Equal(new[] { 20.0, 30, 40, 50, 60 }, StationSampler.GetStations(60, 20, 10, 100, false));
        // A closed line of length 100 yields 0..90, because 100 would repeat station 0.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => i * 10.0), StationSampler.GetStations(0, 100, 10, 100, true));
        // On the closed line this range runs across the seam: 90, then 0, then 10.
        Assert.Equal(new[] { 90.0, 0, 10 }, StationSampler.GetStations(10, 90, 10, 100, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => StationSampler.GetStations(0, 10, 0, 100, false));
    }

    [Fact]
    public void ToeCorrespondence_LatestRangeWinsAndClosedTargetsWrap()
    {
        var crest = Curve((0, 0, 0), (100, 0, 0));
        var toe = new PolylineSampledCurve(true, new Pt3(0, -10, 0), new Pt3(100, -10, 0), new Pt3(100, -20, 0), new Pt3(0, -20, 0));
        var ranges = new[]
        {
            new AdjustedRange { StartCrest = 0, EndCrest = 20, StartToe = 0, EndToe = 20 },
            new AdjustedRange { StartCrest = 10, EndCrest = 20, StartToe = -10, EndToe = 0 },
        };

        // The later range (crest 10..20 onto toe -10..0) wins at station 15: -10 + 5 × 10/10 = -5.
        // The toe is 100 + 10 + 100 + 10 = 220 long, and its closing edge starts at station 210 at
        // (0,-20), so 215 lies 5 along it, at (0,-15).
        Pt3 mapped = ToeCorrespondenceSolver.Solve(15, crest, toe, ranges, out bool manual);
        Assert.True(manual);
        // -5 wraps to station 215 of the closed toe (length 220), on its closing edge.
        Assert.Equal(0, mapped.X, 6);
        Assert.Equal(-15, mapped.Y, 6);

        // With no ranges, toe station 50 finds the crest point at x 50.
        Pt3 nearest = ToeCorrespondenceSolver.SolveFromToe(50, crest, toe, null, out manual);
        Assert.False(manual);
        Assert.Equal(50, nearest.X, 6);
        Assert.Equal(0, nearest.Y, 6);
    }

    [Fact]
    public void ManualRangeBuilder_SplitsAtTheSeamAndStoresByStationing()
    {
        // The arguments are the stationing, base start and end, target start and end, base length
        // and closedness, target length and closedness, and the seam flag. The crest 350→10
        // crosses 360 on a closed base: its first 10 of 20 get the first half of the toe span,
        // 0..20, and the rest gets 20..40.
        var split = ManualRangeBuilder.Build(PerpendicularTo.BottomLine, 350, 10, 0, 40, 360, true, 100, false, crossesSeam: true);
        Assert.Equal(2, split.Count);
        Assert.Equal((350.0, 360.0, 0.0, 20.0), (split[0].StartCrest, split[0].EndCrest, split[0].StartToe, split[0].EndToe));
        Assert.Equal((0.0, 10.0, 20.0, 40.0), (split[1].StartCrest, split[1].EndCrest, split[1].StartToe, split[1].EndToe));

        // TopLine stores the base on the toe; a closed target takes the shorter way round (90 → 110).
        var single = Assert.Single(ManualRangeBuilder.Build(PerpendicularTo.TopLine, 60, 20, 90, 10, 100, false, 100, true, false));
        Assert.Equal((20.0, 60.0, 110.0, 90.0), (single.StartToe, single.EndToe, single.StartCrest, single.EndCrest));
    }

    [Fact]
    public void StationChain_DropsUnusableKnotsAndRepairsStations()
    {
        var points = new[] { new Pt3(0, 0, 0), new Pt3(double.NaN, 1, 0), new Pt3(3, 4, 0), new Pt3(3, 10, 0) };
        // The NaN point is dropped with its station 1, and the stations 0, 7, 2 do not rise, so
        // repaired is set. The kept points (0,0), (3,4) and (3,10) are 5 and 6 apart. The asserts
        // put (3,4) at station 10 and put (5,7), whose nearest chain point is (3,7), at 16.
        var chain = StationChain.Create(new[] { 0.0, 1, 7, 2 }, points, 22, out bool repaired);

        Assert.True(repaired);
        Assert.Equal(3, chain.KnotCount);
        Assert.Equal(22, chain.EndStation, 9);
        Pt3 at10 = chain.PointAtStation(10);
        Assert.Equal((3.0, 4.0), (at10.X, at10.Y));
        Assert.Equal(16, chain.StationAt(new Pt3(5, 7, 0)), 9);
    }

    [Fact]
    public void CurveSimplifier_DropsPointsWithinToleranceAndKeepsTheEnds()
    {
        var open = new[] { new Pt3(0, 0, 0), new Pt3(5, 0.01, 0), new Pt3(10, 0, 0), new Pt3(10, 10, 0) };
        // (5, 0.01) is 0.01 off the line from (0,0) to (10,0), within 0.1, so it is the one point
        // dropped.
        IReadOnlyList<Pt3> simplified = CurveSimplifier.Simplify(open, false, 0.1, out int dropped);
        Assert.Equal(1, dropped);
        Assert.Equal(new[] { 0.0, 10, 10 }, simplified.Select(p => p.X));

        var ring = new[] { new Pt3(0, 0, 0), new Pt3(5, 0, 0), new Pt3(10, 0, 0), new Pt3(10, 10, 0), new Pt3(0, 10, 0), new Pt3(0, 0.0000001, 0) };
        // (5,0) is collinear and (0, 0.0000001) lies next to the start, so four corners remain.
        Assert.Equal(4, CurveSimplifier.Simplify(ring, true, 0.1, out _).Count);
    }
}
