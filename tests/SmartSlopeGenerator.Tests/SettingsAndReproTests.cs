/*
 * Tests the settings JSON serializer, first-run defaults and Normalize's migration of legacy
 * fields, and checks that a repro dump is valid JSON and replays to the same engine result. The
 * repro test builds one iteration by hand, writes it, parses it back, and compares a solve from
 * the iteration's replayed inputs with a direct solve.
 */
using System.Text.Json;
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.UI;

namespace SmartSlopeGenerator.Tests;

public class SettingsAndReproTests
{
    [Fact]
    public void SettingsSerializer_RoundTripsEveryValue()
    {
        var settings = new SlopeSettings
        {
            Step = 3.5, Offset = 0.25, RatioPercent = 40, Style = PatternStyle.LongTwoShorts, Ending = StrokeEnding.TickTShape,
            Is3D = false, DrawBackground = true, AutoOrient = true, DrawTriangles = true, Perpendicular = PerpendicularTo.TopLine,
            LastDrawMode = DrawMode.Segment, GroupObjects = false, TaperBaseWidthPercent = 30, SkipOverlappingStrokes = false,
            SimplifyStepFraction = 0.1, CutLayerName = "CUT \"A\"", CutColor = CadColor.FromRgb(1, 2, 3),
            FillColor = CadColor.FromAci(256, 0, 0, 0), GenericLayerName = "GEN", HatchColor = CadColor.FromAci(8, 128, 128, 128),
        };

        // Comparing the re-serialized text checks every field at once, including the quoted layer
        // name and the RGB and ACI colours.
        SlopeSettings back = SlopeSettingsSerializer.FromJson(SlopeSettingsSerializer.ToJson(settings));

        Assert.Equal(SlopeSettingsSerializer.ToJson(settings), SlopeSettingsSerializer.ToJson(back));
        Assert.Equal(CadColor.FromRgb(1, 2, 3), back.CutColor);
        Assert.Equal("CUT \"A\"", back.CutLayerName);
        Assert.Equal(DrawMode.Segment, back.LastDrawMode);
    }

    [Fact]
    public void SettingsSerializer_KeepsDefaultsForMissingOrMisshapenKeys()
    {
        // Each key holds the wrong JSON type or an unknown value, except the nulls and the
        // boolean, to show which of them are accepted.
        SlopeSettings s = SlopeSettingsSerializer.FromJson(
            "{ \"Step\": \"5\", \"Style\": \"Zigzag\", \"Ending\": \"7\", \"HatchColor\": null, \"GenericLayerName\": null, \"Is3D\": false }");

        // A string "5" is not taken as a number, so Step keeps its default of 2.
        Assert.Equal(2.0, s.Step);
        Assert.Equal(PatternStyle.LongOneShort, s.Style);
        Assert.Equal(StrokeEnding.None, s.Ending);
        // A null colour falls back to the default hatch colour, but a null layer name is stored as
        // null.
        Assert.Equal(CadColor.FromAci(3, 0, 255, 0), s.HatchColor);
        Assert.Null(s.GenericLayerName);
        Assert.False(s.Is3D);
        // Truncated JSON raises FormatException rather than returning defaults.
        Assert.Throws<FormatException>(() => SlopeSettingsSerializer.FromJson("{ \"Step\": "));
    }

    [Fact]
    public void Settings_FirstRunStepFollowsUnitsAndNormalizeMovesLegacyValues()
    {
        // The first-run step depends on the argument passed: 4 gives 2000, while 0 gives 2.
        Assert.Equal(2000, SlopeSettings.ForFirstRun(4).Step);
        Assert.Equal(2, SlopeSettings.ForFirstRun(0).Step);

        var legacy = new SlopeSettings { LayerName = "  OLD  ", StrokeColor = CadColor.FromAci(5, 0, 0, 255) };
        legacy.Normalize();
        // Normalize trims the legacy layer name, moves it and the stroke colour into the generic
        // fields, and then clears the legacy ones.
        Assert.Equal(("OLD", 5), (legacy.GenericLayerName, (int)legacy.GenericColor!.ColorIndex));
        Assert.Null(legacy.LayerName);
        Assert.Null(legacy.StrokeColor);

        var current = new SlopeSettings { GenericLayerName = "NEW", LayerName = "OLD" };
        current.Normalize();
        // When a generic layer name is already set, it wins over the legacy one.
        Assert.Equal("NEW", current.GenericLayerName);
        var fresh = new SlopeSettings();
        fresh.Normalize();
        // When neither name is set, the generic layer gets its built-in default.
        Assert.Equal("C-TOPO-SLOPE", fresh.GenericLayerName);
    }

    [Fact]
    public void ReproDump_IsJsonAndItsIterationReplaysToTheSameResult()
    {
        var crestPoints = new[] { new Pt3(0, 0, 10), new Pt3(40, 8, 11), new Pt3(100, 0, 10) };
        var toePoints = new[] { new Pt3(0, -10, 0), new Pt3(100, -12, 0) };
        // The adjustment gives the dump a nested array whose StartToe value of 20 can be found in
        // the JSON.
        SlopeRequest request = EngineTests.Request() with
        {
            Adjustments = new[] { new AdjustedRange { StartCrest = 10, EndCrest = 30, StartToe = 20, EndToe = 40 } },
        };
        var iteration = new ReproIteration
        {
            Crest = new ReproCurve { CurveType = "Polyline", Vertices = crestPoints.Select(p => new ReproVertex { X = p.X, Y = p.Y, Z = p.Z }).ToList() },
            Toe = new ReproCurve { CurveType = "Line", Vertices = toePoints.Select(p => new ReproVertex { X = p.X, Y = p.Y, Z = p.Z }).ToList() },
            Request = ReproRequest.From(request),
        };

        string json = ReproDumpWriter.Write(new ReproDump { DumpedAtUtc = "2026-01-01T00:00:00Z", Iterations = { iteration } });
        using JsonDocument parsed = JsonDocument.Parse(json);
        JsonElement captured = parsed.RootElement.GetProperty("Iterations")[0];
        // The crest's three vertices come through as a JSON array.
        Assert.Equal(3, captured.GetProperty("Crest").GetProperty("Vertices").GetArrayLength());
        Assert.Equal(20, captured.GetProperty("Request").GetProperty("Adjustments")[0].GetProperty("StartToe").GetDouble());

        var (crest, toe, replayed) = iteration.ToEngineInputs();
        SlopeResult direct = SlopeEngine.Solve(request, new PolylineSampledCurve(request.SimplifyTolerance, false, crestPoints),
            new PolylineSampledCurve(request.SimplifyTolerance, false, toePoints));
        // The replayed request and curves must give primitives equal to those from solving the
        // original inputs directly, so nothing is lost in the round trip.
        Assert.Equal(direct.Primitives, SlopeEngine.Solve(replayed, crest, toe).Primitives);
    }
}
