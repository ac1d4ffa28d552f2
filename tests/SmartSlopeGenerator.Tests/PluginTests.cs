/*
 * Tests the plugin's command-line behaviour against scripted drawings from Drawing.Open, whose
 * first argument supplies the prompt answers and whose writer captures everything printed. It
 * covers load and unload, the ribbon diagnostics report, the slope dump, one-time logging, how
 * CadSampledCurve measures and lifts polylines, and how SegmentRangeSelector.PickRange turns picks
 * and keywords into a crest range. Several tests read RibbonDiagnostics state and its log file,
 * which are shared across tests.
 */
using Gssoft.Gscad.DatabaseServices;
using SmartSlopeGenerator.Cad;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.UI;

namespace SmartSlopeGenerator.Tests;

public class PluginTests
{
    [Fact]
    public void Load_ReportsTheLoadedMessageOnTheCommandLine()
    {
        // An empty answer script is enough here because loading asks no questions.
        Drawing.Open("", out StringWriter commandLine);
        var plugin = new ExtensionApplication();

        plugin.Initialize();
        plugin.Terminate();

        Assert.Contains("Smart Slope Generator loaded. Type GR_DRAWSLOPE to draw slopes.", commandLine.ToString());
        // Initialize records which branch it took, so the test can confirm the ribbon was skipped
        // without a ribbon host being present.
        Assert.Contains("ribbon deliberately NOT built", RibbonDiagnostics.InitializeBranch);
    }

    [Fact]
    public void RibbonDiag_PrintsEverySection()
    {
        Drawing.Open("", out StringWriter commandLine);
        // The event is logged before the command runs so the report's recent-events section has an
        // entry to print.
        RibbonDiagnostics.LogOnly("an event to list");

        new RibbonDiagCommand().RunRibbonDiag();

        string text = commandLine.ToString();
        Assert.Contains("=== Smart Slope Generator — ribbon diagnostics ===", text);
        // The test drawing has no ribbon, so the report shows zero tabs, an absent panel and an
        // unloaded AdWindows.
        Assert.Contains("Ribbon tabs             : 0", text);
        Assert.Contains("Our panel (SSG_SLOPE_TOOLS_PANEL) : ABSENT", text);
        Assert.Contains("AdWindows : NOT LOADED", text);
        Assert.Contains("Diagnostic log    : " + RibbonDiagnostics.LogFilePath, text);
        Assert.Contains("an event to list", text);
        // EndsWith checks that the footer is the last thing printed and that it ends with a
        // newline.
        Assert.EndsWith("=== end of ribbon diagnostics ===\n", text);
    }

    [Fact]
    public void SlopeDump_SaysSoWhenNothingWasCaptured()
    {
        Drawing.Open("", out StringWriter commandLine);

        new SlopeCommand().RunSlopeDumpCommand();

        // A fresh drawing has no captured iterations, so the dump command reports that instead of
        // writing anything.
        Assert.Contains("Nothing captured yet in this drawing", commandLine.ToString());
    }

    [Fact]
    public void LogOnce_LogsAKeyOnce()
    {
        // The Guid keeps the key unique, so earlier runs or other tests that write the shared log
        // cannot satisfy or break the single-entry check.
        string message = "logged once " + Guid.NewGuid();
        RibbonDiagnostics.LogOnce(message, message);
        RibbonDiagnostics.LogOnce(message, message);

        // Both the in-memory recent events and the log file should hold the message, but the
        // second call with the same key adds nothing.
        Assert.Single(RibbonDiagnostics.RecentEvents, e => e.EndsWith(message));
        Assert.Contains(message, File.ReadAllText(RibbonDiagnostics.LogFilePath));
    }

    [Fact]
    public void CadSampledCurve_MeasuresPolylinesInPlanAndLiftsToTheirHeights()
    {
        using var plan = new CadSampledCurve(Drawing.Pline(false, (0, 0), (30, 40), (30, 100)));
        // Segment lengths are 50 (a 30-40-50 triangle) plus 60, giving 110; distance 50 lands
        // exactly on the corner (30,40).
        Assert.Equal(110, plan.Length, 9);
        Assert.False(plan.IsClosed);
        Assert.Equal((30.0, 40.0), (plan.PointAtDistance(50).X, plan.PointAtDistance(50).Y));
        // The point (40,70) projects to (30,70) on the second segment, so its distance is 50 + 30
        // = 80.
        Assert.Equal(80, plan.DistanceAtPoint(new Pt3(40, 70, 0)), 9);
        // ClosestPoint works in plan, so the point's Z of 5 does not change the projected X and Y.
        Assert.Equal((30.0, 70.0), (plan.ClosestPoint(new Pt3(40, 70, 5)).X, plan.ClosestPoint(new Pt3(40, 70, 5)).Y));

        using var lifted = new CadSampledCurve(Drawing.Pline3d((0, 0, 0), (100, 0, 10), (100, 100, 30)));
        // The length is measured in plan and ignores the rises: 100 + 100 = 200.
        Assert.Equal(200, lifted.Length, 9);
        // The point (100,50) is halfway along the second segment, so its height is interpolated
        // between 10 and 30, giving 20.
        Assert.Equal(20, lifted.ElevateToSource(new Pt3(100, 50, 0)).Z, 9);
        // The only interior vertex between distances 0 and 200 is the corner, and the shape point
        // comes back at Z 0 rather than at its source height of 10.
        Pt3 corner = Assert.Single(lifted.ShapePointsBetween(0, 200, 0.1));
        Assert.Equal((100.0, 0.0, 0.0), (corner.X, corner.Y, corner.Z));

        using var square = new CadSampledCurve(Drawing.Pline(true, (0, 0), (10, 0), (10, 10), (0, 10)));
        Assert.True(square.IsClosed);
        Assert.Equal(40, square.Length, 9);

        using var dense = new CadSampledCurve(Drawing.Pline(false, (0, 0), (10, 0.001), (20, 0), (30, 0), (40, 0)), 0.5);
        // With tolerance 0.5, the 0.001 bump and the collinear vertices are simplified away: 5
        // source vertices become 2 plan vertices, and the length stays 40.
        Assert.Equal((5, 2), (dense.SourceVertexCount, dense.PlanVertexCount));
        Assert.Equal(40, dense.Length, 9);
    }

    [Fact]
    public void PickRange_OrdersPicksAndHonoursKeywordsAndCancel()
    {
        // Runs one pick session on a fresh drawing with a crest and a parallel toe 10 below it,
        // and returns the outcome along with the range, mode and undo count it produced.
        RangePickOutcome Pick(string answers, bool closedCrest, out double start, out double end, out DrawMode mode, out int undos)
        {
            var doc = Drawing.Open(answers, out _);
            ObjectId crest = doc.Add(closedCrest ? Drawing.Pline(true, (0, 0), (100, 0), (100, 100), (0, 100)) : Drawing.Pline(false, (0, 0), (100, 0)));
            ObjectId toe = doc.Add(Drawing.Pline(false, (0, -10), (100, -10)));
            (start, end, mode) = (-1.0, -1.0, DrawMode.Segment);
            int count = 0;
            RangePickOutcome outcome = SegmentRangeSelector.PickRange(doc, doc.Editor, crest, toe, EngineTests.Request(),
                ref start, ref end, ref mode, () => count++);
            undos = count;
            return outcome;
        }

        Assert.Equal(RangePickOutcome.RangePicked, Pick("70,0\n20,0\n", false, out double start, out double end, out _, out _));
        // The picks came in as 70 then 20 and are returned in ascending order.
        Assert.Equal((20.0, 70.0), (Math.Round(start, 6), Math.Round(end, 6)));

        // On a closed alignment, picks more than half its length apart keep their order and run over the seam.
        Assert.Equal(RangePickOutcome.RangePicked, Pick("0,20\n20,0\n", true, out start, out end, out _, out _));
        // Going around the 400-long square, (0,20) lies at 380 and (20,0) lies at 20. The gap of
        // 360 is more than half of 400, so the order is kept.
        Assert.Equal((380.0, 20.0), (Math.Round(start, 6), Math.Round(end, 6)));

        Assert.Equal(RangePickOutcome.RangePicked, Pick("undo\n10,0\nSegment\n40,0\n", false, out start, out end, out _, out int undos));
        // The undo keyword fires the callback once, and the Segment keyword does not end the
        // session, so the later picks still give 10 to 40.
        Assert.Equal((1, 10.0, 40.0), (undos, Math.Round(start, 6), Math.Round(end, 6)));

        Assert.Equal(RangePickOutcome.SwitchedToEntire, Pick("ENTIRE\n", false, out _, out _, out DrawMode mode, out _));
        Assert.Equal(DrawMode.Entire, mode);
        // The Entire keyword switches mode even after a first pick has been made.
        Assert.Equal(RangePickOutcome.SwitchedToEntire, Pick("10,0\nEntire\n", false, out _, out _, out mode, out _));
        // When the script runs out after one pick, the session is cancelled and the mode stays
        // Segment.
        Assert.Equal(RangePickOutcome.Cancelled, Pick("10,0\n", false, out _, out _, out mode, out _));
        Assert.Equal(DrawMode.Segment, mode);
    }
}
