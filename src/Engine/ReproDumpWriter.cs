/*
 * Turns a ReproDump tree into indented JSON text by walking it from the root down. Write emits the
 * root, WriteList emits each array through a per-item writer, and each writer emits one object's
 * members through Line for scalars and Obj for nested objects. Every piece appends to one shared
 * StringBuilder and receives a nesting level, and Indent turns that level into two spaces per
 * step. Each object writer starts at '{' on a line its caller has already indented and closes its
 * own brace at its level, while the caller adds any comma that follows. Scalars become JSON text
 * through Int, Bool, Dbl and Str, the last two reusing SlopeSettingsJson's number formatting and
 * escaping.
 */
using System.Globalization;
using System.Text;
using SmartSlopeGenerator.Engine.Serialization;

namespace SmartSlopeGenerator.Engine;

/// <summary>
/// Renders a <see cref="ReproDump"/> as indented JSON.
///
/// <para><b>Hand-rolled on purpose.</b> It reuses the number formatting and
/// string escaping of <see cref="SlopeSettingsJson"/> rather than pulling in a
/// general JSON library. Member names double as the JSON field names.</para>
///
/// <para>Pure C#: no Autodesk or WPF referenced.</para>
/// </summary>
public static class ReproDumpWriter
{
    /// <summary>Serialises the dump to indented JSON.</summary>
    public static string Write(ReproDump dump)
    {
        // Starts with 65,536 characters of capacity; the builder grows past that if the dump is
        // longer.
        var sb = new StringBuilder(64 * 1024);
        sb.Append("{\n");
        // Both root scalars pass true for the comma, because the Iterations array always follows
        // as the root's last member.
        Line(sb, 1, nameof(ReproDump.SchemaVersion), Int(dump.SchemaVersion), true);
        Line(sb, 1, nameof(ReproDump.DumpedAtUtc), Str(dump.DumpedAtUtc), true);
        sb.Append(Indent(1)).Append("\"Iterations\": ");
        WriteList(sb, 1, dump.Iterations, WriteIteration);
        // WriteList stops at its closing bracket without a newline, so the root adds one before
        // its closing brace.
        sb.Append("\n}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one iteration object: its members sit at level + 1 and its closing brace at level,
    /// matching the indent WriteList already wrote before the opening brace.
    /// </summary>
    private static void WriteIteration(StringBuilder sb, int level, ReproIteration it)
    {
        sb.Append("{\n");
        Line(sb, level + 1, nameof(ReproIteration.CapturedAtUtc), Str(it.CapturedAtUtc), true);
        // Obj hands level + 1 to the nested writer, which indents that object's own members one
        // step deeper again, at level + 2.
        Obj(sb, level + 1, nameof(ReproIteration.Environment), (b, l) => WriteEnvironment(b, l, it.Environment), true);
        Obj(sb, level + 1, nameof(ReproIteration.Crest), (b, l) => WriteCurve(b, l, it.Crest), true);
        Obj(sb, level + 1, nameof(ReproIteration.Toe), (b, l) => WriteCurve(b, l, it.Toe), true);
        Obj(sb, level + 1, nameof(ReproIteration.Request), (b, l) => WriteRequest(b, l, it.Request), true);
        // Range passes true because AdjustmentsAsCreated still follows it.
        Obj(sb, level + 1, nameof(ReproIteration.Range), (b, l) => WriteRange(b, l, it.Range), true);
        sb.Append(Indent(level + 1)).Append("\"AdjustmentsAsCreated\": ");
        WriteList(sb, level + 1, it.AdjustmentsAsCreated, WriteAdjustedRange);
        // A writer whose last member is an array adds this newline itself; writers ending with
        // Line already have it and append only the indent and brace.
        sb.Append('\n').Append(Indent(level)).Append('}');
    }

    private static void WriteEnvironment(StringBuilder sb, int level, ReproEnvironment e)
    {
        sb.Append("{\n");
        Line(sb, level + 1, nameof(ReproEnvironment.PluginVersion), Str(e.PluginVersion), true);
        Line(sb, level + 1, nameof(ReproEnvironment.HostProduct), Str(e.HostProduct), true);
        Line(sb, level + 1, nameof(ReproEnvironment.HostVersion), Str(e.HostVersion), true);
        // The last member passes false, because JSON does not accept a comma before the closing
        // brace.
        Line(sb, level + 1, nameof(ReproEnvironment.InsUnitsCode), Int(e.InsUnitsCode), false);
        sb.Append(Indent(level)).Append('}');
    }

    private static void WriteCurve(StringBuilder sb, int level, ReproCurve c)
    {
        sb.Append("{\n");
        Line(sb, level + 1, nameof(ReproCurve.CurveType), Str(c.CurveType), true);
        Line(sb, level + 1, nameof(ReproCurve.IsClosed), Bool(c.IsClosed), true);
        Line(sb, level + 1, nameof(ReproCurve.VerticesAreExact), Bool(c.VerticesAreExact), true);
        // Dbl writes NaN or infinity as 0, so such a length appears in the dump as 0 rather than
        // as a token JSON cannot hold.
        Line(sb, level + 1, nameof(ReproCurve.ProjectedPlanLength), Dbl(c.ProjectedPlanLength), true);
        sb.Append(Indent(level + 1)).Append("\"Vertices\": ");
        WriteList(sb, level + 1, c.Vertices, WriteVertex);
        sb.Append('\n').Append(Indent(level)).Append('}');
    }

    private static void WriteVertex(StringBuilder sb, int level, ReproVertex v)
    {
        sb.Append("{\n");
        Line(sb, level + 1, nameof(ReproVertex.X), Dbl(v.X), true);
        Line(sb, level + 1, nameof(ReproVertex.Y), Dbl(v.Y), true);
        Line(sb, level + 1, nameof(ReproVertex.Z), Dbl(v.Z), false);
        sb.Append(Indent(level)).Append('}');
    }

    private static void WriteRange(StringBuilder sb, int level, ReproRange r)
    {
        sb.Append("{\n");
        Line(sb, level + 1, nameof(ReproRange.DrawMode), Str(r.DrawMode), true);
        Line(sb, level + 1, nameof(ReproRange.StationsOf), Str(r.StationsOf), true);
        Line(sb, level + 1, nameof(ReproRange.StartStation), Dbl(r.StartStation), true);
        Line(sb, level + 1, nameof(ReproRange.EndStation), Dbl(r.EndStation), false);
        sb.Append(Indent(level)).Append('}');
    }

    private static void WriteAdjustedRange(StringBuilder sb, int level, ReproAdjustedRange a)
    {
        sb.Append("{\n");
        Line(sb, level + 1, nameof(ReproAdjustedRange.StartCrest), Dbl(a.StartCrest), true);
        Line(sb, level + 1, nameof(ReproAdjustedRange.EndCrest), Dbl(a.EndCrest), true);
        Line(sb, level + 1, nameof(ReproAdjustedRange.StartToe), Dbl(a.StartToe), true);
        Line(sb, level + 1, nameof(ReproAdjustedRange.EndToe), Dbl(a.EndToe), false);
        sb.Append(Indent(level)).Append('}');
    }

    private static void WriteRequest(StringBuilder sb, int level, ReproRequest r)
    {
        sb.Append("{\n");
        Line(sb, level + 1, nameof(ReproRequest.Step), Dbl(r.Step), true);
        Line(sb, level + 1, nameof(ReproRequest.ShortStrokeRatioPercent), Dbl(r.ShortStrokeRatioPercent), true);
        Line(sb, level + 1, nameof(ReproRequest.Offset), Dbl(r.Offset), true);
        // Enum-typed request values are written as quoted strings from ToString, not as numbers.
        Line(sb, level + 1, nameof(ReproRequest.Style), Str(r.Style.ToString()), true);
        Line(sb, level + 1, nameof(ReproRequest.Ending), Str(r.Ending.ToString()), true);
        Line(sb, level + 1, nameof(ReproRequest.DrawTriangles), Bool(r.DrawTriangles), true);
        Line(sb, level + 1, nameof(ReproRequest.AutoOrient), Bool(r.AutoOrient), true);
        Line(sb, level + 1, nameof(ReproRequest.Is3D), Bool(r.Is3D), true);
        Line(sb, level + 1, nameof(ReproRequest.BuildBoundary), Bool(r.BuildBoundary), true);
        Line(sb, level + 1, nameof(ReproRequest.StartDistance), Dbl(r.StartDistance), true);
        Line(sb, level + 1, nameof(ReproRequest.EndDistance), Dbl(r.EndDistance), true);
        Line(sb, level + 1, nameof(ReproRequest.MaxPrimitiveBudget), Int(r.MaxPrimitiveBudget), true);
        Line(sb, level + 1, nameof(ReproRequest.Perpendicular), Str(r.Perpendicular.ToString()), true);
        Line(sb, level + 1, nameof(ReproRequest.TaperBaseWidthPercent), Dbl(r.TaperBaseWidthPercent), true);
        Line(sb, level + 1, nameof(ReproRequest.SkipOverlappingStrokes), Bool(r.SkipOverlappingStrokes), true);
        Line(sb, level + 1, nameof(ReproRequest.SimplifyStepFraction), Dbl(r.SimplifyStepFraction), true);
        sb.Append(Indent(level + 1)).Append("\"Adjustments\": ");
        WriteList(sb, level + 1, r.Adjustments, WriteAdjustedRange);
        sb.Append('\n').Append(Indent(level)).Append('}');
    }

    // ---------------------------------------------------------------- helpers

    private delegate void ItemWriter<in T>(StringBuilder sb, int level, T item);

    /// <summary>
    /// Writes an array with each item on its own line at level + 1 and the closing bracket back at
    /// level. For two vertices at level 2, that is '[', then each item indented six spaces with a
    /// comma after the first only, then ']' indented four spaces.
    /// </summary>
    private static void WriteList<T>(StringBuilder sb, int level,
        IReadOnlyList<T> items, ItemWriter<T> write)
    {
        // An empty list stays inline as [] rather than as an opened bracket with no lines inside.
        if (items.Count == 0) { sb.Append("[]"); return; }
        sb.Append("[\n");
        for (int k = 0; k < items.Count; k++)
        {
            // Item writers do not indent their own opening brace, so the indent is written here
            // first.
            sb.Append(Indent(level + 1));
            write(sb, level + 1, items[k]);
            // Only the last item omits the comma.
            sb.Append(k == items.Count - 1 ? "\n" : ",\n");
        }
        sb.Append(Indent(level)).Append(']');
    }

    /// <summary>
    /// Appends the quoted name without escaping it, since every caller passes a nameof result. It
    /// then lets the nested writer emit the object at this same level and ends the line with an
    /// optional comma.
    /// </summary>
    private static void Obj(StringBuilder sb, int level, string name,
        Action<StringBuilder, int> write, bool comma)
    {
        sb.Append(Indent(level)).Append('"').Append(name).Append("\": ");
        write(sb, level);
        sb.Append(comma ? ",\n" : "\n");
    }

    /// <summary>
    /// Writes one scalar member on its own line; value must already be JSON text, as Int, Bool, Dbl
    /// and Str produce it.
    /// </summary>
    private static void Line(StringBuilder sb, int level, string name, string value, bool comma)
    {
        sb.Append(Indent(level)).Append('"').Append(name).Append("\": ")
          .Append(value).Append(comma ? ",\n" : "\n");
    }

    /// <summary>
    /// Two spaces per level, so level 3 gives six spaces.
    /// </summary>
    private static string Indent(int level) => new(' ', level * 2);
    private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);
    private static string Bool(bool v) => v ? "true" : "false";
    /// <summary>
    /// Uses round-trip formatting in the invariant culture, so the decimal point is a dot on every
    /// machine.
    /// </summary>
    private static string Dbl(double v) => SlopeSettingsJson.FormatDouble(v);
    private static string Str(string s) => "\"" + SlopeSettingsJson.Escape(s) + "\"";
}
