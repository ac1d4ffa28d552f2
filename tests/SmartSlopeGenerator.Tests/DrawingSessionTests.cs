using System.Text.Json;
using System.Text.Json.Serialization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Cad;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.UI;
using Gi = Gssoft.Gscad.GraphicsInterface;

namespace SmartSlopeGenerator.Tests;

public class DrawingSessionTests
{
    private static T Open<T>(Document doc, ObjectId id) where T : DBObject
    {
        using Transaction tr = doc.Database.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    [Fact]
    public void EntityWriter_PutsPrimitivesOnTheStyleLayersGroupsThemAndMasksBeneath()
    {
        Document doc = Drawing.Open("", out _);
        // Three styles cover each colour form: none for Cut, a true colour for Fill, and an ACI
        // index with RGB for Generic.
        var styles = new SlopeStyles(
            new LayerStyle("CUT", null),
            new LayerStyle("FILL", CadColor.FromRgb(10, 20, 30)),
            new LayerStyle("GEN", CadColor.FromAci(4, 0, 255, 255)));
        // The layers must exist first; the second transaction shows that a missing layer leaves
        // the entity on layer 0.
        foreach (LayerStyle style in new[] { styles.Cut, styles.Fill, styles.Generic })
            LayerService.EnsureLayerExists(doc.Database, style.LayerName, SlopeStyleDefaults.CutLayerColor, out _, false);
        var primitives = new SlopePrimitive[]
        {
            new LineDef(new Pt3(0, 0, 1), new Pt3(0, -10, 0)) { Side = SlopeSide.Cut },
            new CircleDef(new Pt3(5, -5, 0), 0.6) { Side = SlopeSide.Fill },
            new TriangleDef(new Pt3(9, 0, 0), new Pt3(11, 0, 0), new Pt3(10, -10, 0)) { Side = SlopeSide.Generic },
        };

        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
            // With is3D the three primitives become a Line, a Circle and a Solid, and their ids
            // come back in the order given.
            ObjectIdCollection ids = EntityWriter.WritePrimitives(tr, modelSpace, primitives, styles, is3D: true);
            ObjectId groupId = EntityWriter.CreateGroup(tr, doc.Database, ids);
            ObjectId hatchId = EntityWriter.WriteBoundaryHatch(tr, modelSpace, new[] { new Pt3(0, 0, 0), new Pt3(10, 0, 0), new Pt3(10, -10, 0) },
                CadColor.FromAci(3, 0, 255, 0), "GEN");
            tr.Commit();

            var line = (Line)tr.GetObject(ids[0], OpenMode.ForRead);
            // A style without a colour leaves the entity ByLayer, which is ColorIndex 256.
            Assert.Equal(("CUT", 256), (line.Layer, line.ColorIndex));
            var circle = (Circle)tr.GetObject(ids[1], OpenMode.ForRead);
            // The true colour stays ByColor, and its blue channel 30 is read back.
            Assert.Equal(("FILL", ColorMethod.ByColor, 30), (circle.Layer, circle.Color.ColorMethod, (int)circle.Color.ColorValue.B));
            var solid = (Solid)tr.GetObject(ids[2], OpenMode.ForRead);
            Assert.Equal(("GEN", 4), (solid.Layer, solid.ColorIndex));
            Assert.Equal(ids, ((Group)tr.GetObject(groupId, OpenMode.ForRead)).GetAllEntityIds());
            var hatch = (Hatch)tr.GetObject(hatchId, OpenMode.ForRead);
            // Three boundary points give one SOLID hatch loop whose count is 4.
            Assert.Equal(("GEN", "SOLID", 4), (hatch.Layer, hatch.PatternName, Assert.Single(hatch.Loops).Count));
            var drawOrder = (DrawOrderTable)tr.GetObject(modelSpace.DrawOrderTableId, OpenMode.ForRead);
            // The hatch is first in the draw order, so it sits beneath the strokes it masks.
            Assert.Equal(hatchId, drawOrder.Order[0]);
        }

        // A 2D triangle is a tapered polyline; a layer the drawing lacks leaves the entity on its layer.
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
            var missing = styles with { Generic = new LayerStyle("NOPE", null) };
            // Writes only the triangle, flat, on a layer the drawing lacks; this transaction is
            // never committed.
            ObjectIdCollection ids = EntityWriter.WritePrimitives(tr, modelSpace, primitives.Skip(2).ToList(), missing, is3D: false);
            var taper = (Polyline)tr.GetObject(ids[0], OpenMode.ForRead);
            // A 2D triangle becomes a two-vertex polyline on layer 0.
            Assert.Equal(("0", 2), (taper.Layer, taper.NumberOfVertices));
            // Two points enclose no area, so no hatch is written and the null id comes back.
            Assert.Equal(ObjectId.Null, EntityWriter.WriteBoundaryHatch(tr, modelSpace, new[] { new Pt3(0, 0, 0), new Pt3(1, 0, 0) }, null, "GEN"));
        }
    }

    [Fact]
    public void EnsureLayerExists_CreatesKeepsOrRecoloursAndWarnsForAHiddenLayer()
    {
        Document doc = Drawing.Open("", out _);
        Database db = doc.Database;

        // A null return means no warning. A new layer returns its id, and FillLayerColor reads
        // back as ACI 3.
        Assert.Null(LayerService.EnsureLayerExists(db, "SLOPE", SlopeStyleDefaults.FillLayerColor, out ObjectId created, false));
        Assert.False(created.IsNull);
        Assert.Equal(3, Open<LayerTableRecord>(doc, created).Color.ColorIndex);

        // The lookup ignores case. For an existing layer the out id is null, and with the last
        // argument false its colour stays 3.
        LayerService.EnsureLayerExists(db, "slope", SlopeStyleDefaults.CutLayerColor, out ObjectId again, false);
        Assert.True(again.IsNull);
        Assert.Equal(3, Open<LayerTableRecord>(doc, created).Color.ColorIndex);

        // With true, the existing layer is recoloured to CutLayerColor, ACI 1.
        LayerService.EnsureLayerExists(db, "SLOPE", SlopeStyleDefaults.CutLayerColor, out _, true);
        Assert.Equal(1, Open<LayerTableRecord>(doc, created).Color.ColorIndex);

        Open<LayerTableRecord>(doc, created).IsFrozen = true;
        Assert.Contains("'SLOPE' is frozen", LayerService.EnsureLayerExists(db, "SLOPE", SlopeStyleDefaults.CutLayerColor, out _, false));
        // GetLayers reports the frozen layer with R 255 for ACI 1.
        Assert.Contains(new LayerService().GetLayers(), l => l.Name == "SLOPE" && l.IsFrozen && l.R == 255);
    }

    [Fact]
    public void JsonSettingsStore_SavesLoadsAndFallsBack()
    {
        // XDG_CONFIG_HOME is pointed at a fresh folder. The later paths show the store keeps
        // SmartSlopeGenerator/settings.json under it and migration reads Draw_Slopes/settings.json
        // there.
        string appData = Path.Combine(Path.GetTempPath(), "ssg-appdata-" + Guid.NewGuid().ToString("N"));
        string? before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            var store = new JsonSettingsStore();
            // With nothing saved and no legacy file, both calls give null.
            Assert.Null(store.Load<SlopeSettings>());
            Assert.Null(SettingsMigration.TryMigrateLegacy());

            var settings = new SlopeSettings { Step = 7.5, Perpendicular = PerpendicularTo.TopLine, GenericLayerName = "G" };
            store.Save(settings);
            // The objects are compared through their JSON, so every saved field is checked.
            Assert.Equal(SlopeSettingsSerializer.ToJson(settings), SlopeSettingsSerializer.ToJson(store.Load<SlopeSettings>()));

            File.WriteAllText(Path.Combine(appData, "SmartSlopeGenerator", "settings.json"), "{ broken");
            // Unreadable JSON gives null rather than an exception.
            Assert.Null(store.Load<SlopeSettings>());

            Directory.CreateDirectory(Path.Combine(appData, "Draw_Slopes"));
            // The legacy file holds LayerName and an ACI StrokeColor; migration maps them to
            // GenericLayerName and GenericColor, which are read after Normalize.
            File.WriteAllText(Path.Combine(appData, "Draw_Slopes", "settings.json"),
                "{ \"LayerName\": \"OLD-SLOPE\", \"StrokeColor\": { \"IsTrueColor\": false, \"ColorIndex\": 5, \"R\": 0, \"G\": 0, \"B\": 255 } }");
            SlopeSettings migrated = SettingsMigration.TryMigrateLegacy()!;
            migrated.Normalize();
            Assert.Equal(("OLD-SLOPE", (short)5), (migrated.GenericLayerName, migrated.GenericColor!.ColorIndex));
        }
        finally
        {
            // Restores the variable even when an assert fails, since it is process-wide.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
        }
    }

    /// <summary>
    /// The crest is a 3D polyline bent up to (50,5,12); the toe is a flat 2D line along y = -10.
    /// </summary>
    private static (Document Doc, ObjectId Crest, ObjectId Toe) TwoLines(string answers, out StringWriter commandLine)
    {
        Document doc = Drawing.Open(answers, out commandLine);
        return (doc, doc.Add(Drawing.Pline3d((0, 0, 10), (50, 5, 12), (100, 0, 10))), doc.Add(Drawing.Pline(false, (0, -10), (100, -10))));
    }

    private static bool RunSession(string answers, List<AdjustedRange> ranges, List<StationedAlias> aliases)
    {
        var (doc, crest, toe) = TwoLines(answers, out _);
        // Stations run 0..100, and each change rebuilds the engine request with the session's
        // current adjustments.
        return ManualAdjustmentSession.Run(doc, doc.Editor, new PreviewOverlay(), crest, toe, ranges, 0, 100,
            adjustments => EngineTests.Request() with { Adjustments = adjustments }, aliases);
    }

    [Fact]
    public void ManualAdjustment_AddsFitsTakesThemBackAndEndsOnEnterOrEscape()
    {
        var ranges = new List<AdjustedRange>();
        var aliases = new List<StationedAlias>();
        // The answers are the Fit option, two crest picks, two toe picks, and an empty line to
        // end.
        Assert.True(RunSession("Fit\n0,0\n50,5\n20,-10\n40,-10\n\n", ranges, aliases));
        AdjustedRange fit = Assert.Single(ranges);
        Assert.Equal((0.0, 20.0, 40.0), (fit.StartCrest, fit.StartToe, fit.EndToe));
        // The crest end is stationed along the crest: from (0,0) to (50,5) is √(50²+5²) = √2525 ≈
        // 50.249.
        Assert.Equal(Math.Sqrt(2525), fit.EndCrest, 6);
        Assert.Equal(fit.EndCrest, Assert.Single(aliases).StationedEnd);
        // The session erases its preview before it returns.
        Assert.Empty(Gi.TransientManager.CurrentTransientManager.Transients);

        ranges.Clear();
        aliases.Clear();
        // The option is accepted in lower case, and Undo takes the fit and its alias back.
        Assert.True(RunSession("fit\n0,0\n50,5\n20,-10\n40,-10\nUndo\nUndo\n\n", ranges, aliases));
        Assert.Empty(ranges);
        Assert.Empty(aliases);

        // Input that runs out during the picks ends the session with false and adds no range.
        Assert.False(RunSession("Fit\n0,0\n", ranges, aliases));
        Assert.Empty(ranges);
    }

    [Fact]
    public void PreviewOverlay_HoldsOneTransientPerSampleUntilCleared()
    {
        var (doc, _, _) = TwoLines("", out _);
        var crest = new PolylineSampledCurve(false, new Pt3(0, 0, 10), new Pt3(100, 0, 10));
        var toe = new PolylineSampledCurve(false, new Pt3(0, -10, 0), new Pt3(100, -10, 0));
        var preview = new PreviewOverlay();
        IReadOnlyList<Gi.Drawable> transients = Gi.TransientManager.CurrentTransientManager.Transients;

        preview.Show(doc, EngineTests.Request(), crest, toe);
        preview.Show(doc, EngineTests.Request() with { Is3D = false }, crest, toe);
        // Stations 0..100 at step 10 give 11 lines; the second Show replaced the first set rather
        // than adding 11 more.
        Assert.Equal(11, transients.Count);
        Assert.All(transients, t => Assert.Equal(0, ((Line)t).StartPoint.Z));

        preview.Show(doc, EngineTests.Request() with { Step = 0 }, crest, toe);
        // A Step of 0 leaves nothing shown and removes the earlier lines.
        Assert.Empty(transients);
        preview.Show(doc, EngineTests.Request(), crest, toe);
        preview.Clear(doc);
        Assert.Empty(transients);
    }

    [Fact]
    public void Repro_CaptureThenDumpReplaysToTheSameSamples()
    {
        var (doc, crestId, toeId) = TwoLines("", out _);
        // Stations 10..90 with one manual range, crest 20..40 onto toe 30..50, in BottomLine
        // stationing.
        SlopeRequest request = EngineTests.Request(10, 90) with
        {
            Adjustments = ManualRangeBuilder.Build(PerpendicularTo.BottomLine, 20, 40, 30, 50, 100, false, 100, false, false),
        };
        var recorder = new ReproRecorder();
        // Capture snapshots the curves, request, draw mode and aliases; Record keeps the snapshot
        // for the dump.
        recorder.Record(ReproRecorder.Capture(doc, crestId, toeId, request, DrawMode.Segment, new[] { new StationedAlias(20, 40, 30, 50, false) }));

        string path = recorder.WriteDump();
        // The dump holds enums as strings, so the reader needs the same converter.
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        ReproIteration iteration = Assert.Single(JsonSerializer.Deserialize<ReproDump>(File.ReadAllText(path), options)!.Iterations);
        Assert.Equal(("Polyline3d", true, 3), (iteration.Crest.CurveType, iteration.Crest.VerticesAreExact, iteration.Crest.Vertices.Count));
        // A Segment draw is recorded as Custom, stationed on the crest, and the middle crest
        // vertex keeps its Z of 12.
        Assert.Equal(("Custom", "Crest", 12.0), (iteration.Range.DrawMode, iteration.Range.StationsOf, iteration.Crest.Vertices[1].Z));
        Assert.Equal((20.0, 30.0), (iteration.AdjustmentsAsCreated[0].StartCrest, iteration.AdjustmentsAsCreated[0].StartToe));
        Assert.Equal(HostInfo.HostName, iteration.Environment.HostProduct);

        // Rebuilds the curves and the request from the dump alone, so the replay must match a
        // solve on the drawing's own curves.
        var (crest, toe, replayed) = iteration.ToEngineInputs();
        IReadOnlyList<StationSample> direct;
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        using (var crestSc = new CadSampledCurve((Curve)tr.GetObject(crestId, OpenMode.ForRead), request.SimplifyTolerance))
        using (var toeSc = new CadSampledCurve((Curve)tr.GetObject(toeId, OpenMode.ForRead), request.SimplifyTolerance))
        {
            direct = SlopeEngine.SolveSamples(request, crestSc, toeSc);
        }
        IReadOnlyList<StationSample> again = SlopeEngine.SolveSamples(replayed, crest, toe);
        Assert.Equal(direct.Count, again.Count);
        // Station, crest height, toe X and the manual flag must agree to six decimals.
        for (int i = 0; i < direct.Count; i++)
        {
            Assert.Equal(direct[i].Station, again[i].Station, 6);
            Assert.Equal(direct[i].Crest3D.Z, again[i].Crest3D.Z, 6);
            Assert.Equal(direct[i].Toe3D.X, again[i].Toe3D.X, 6);
            Assert.Equal(direct[i].IsManual, again[i].IsManual);
        }
    }
}
