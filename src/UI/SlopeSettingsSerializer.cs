using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.Engine.Serialization;

namespace SmartSlopeGenerator.UI;

/// <summary>
/// Translates a <see cref="SlopeSettings"/> to and from the JSON saved per job.
/// </summary>
/// <remarks>
/// <para>
/// <b>Field names are the property names</b>, so the saved keys stay in step
/// with <see cref="SlopeSettings"/>. A property added to
/// <see cref="SlopeSettings"/> must be added to <see cref="ToJson"/> and
/// <see cref="FromJson"/> here. The schema is narrow, so it is hand-rolled in
/// <see cref="SlopeSettingsJson"/>.
/// </para>
/// <para>
/// <b>Colours are serialised in full</b>, including their ACI, so a colour set
/// by index (ByLayer, ByBlock or a numbered colour) round-trips as such.
/// </para>
/// <para>
/// Missing keys fall back to the <see cref="SlopeSettings"/> default, so a job
/// saved by an older build — or a hand-edited file — still opens with a full
/// settings object.
/// </para>
/// </remarks>
public static class SlopeSettingsSerializer
{
    /// <summary>
    /// Serialises the settings to the flat JSON object we store per job.
    /// </summary>
    public static string ToJson(SlopeSettings s)
    {
        // Each helper records the value and its name, so Write emits keys in exactly the order of
        // the calls below; a name sent through two helpers is listed twice in the write order.
        var doc = new SlopeSettingsJson.SettingsDocument();
        void D(string n, double v) { doc.Doubles[n] = v; doc.WriteOrder.Add(n); }
        void B(string n, bool v) { doc.Bools[n] = v; doc.WriteOrder.Add(n); }
        void T(string n, string v) { doc.Strings[n] = v; doc.WriteOrder.Add(n); }
        void C(string n, CadColor v) { doc.Colors[n] = v; doc.WriteOrder.Add(n); }

        D(nameof(SlopeSettings.Step), s.Step);
        D(nameof(SlopeSettings.RatioPercent), s.RatioPercent);
        D(nameof(SlopeSettings.Offset), s.Offset);
        // Enums are saved by name, not number, so TryEnum reads them back case-insensitively and
        // rejects names that no longer exist.
        T(nameof(SlopeSettings.Style), s.Style.ToString());
        T(nameof(SlopeSettings.Ending), s.Ending.ToString());
        B(nameof(SlopeSettings.Is3D), s.Is3D);
        B(nameof(SlopeSettings.GroupObjects), s.GroupObjects);
        B(nameof(SlopeSettings.DrawBackground), s.DrawBackground);
        B(nameof(SlopeSettings.AutoOrient), s.AutoOrient);
        B(nameof(SlopeSettings.DrawTriangles), s.DrawTriangles);
        D(nameof(SlopeSettings.TaperBaseWidthPercent), s.TaperBaseWidthPercent);
        T(nameof(SlopeSettings.Perpendicular), s.Perpendicular.ToString());
        B(nameof(SlopeSettings.SkipOverlappingStrokes), s.SkipOverlappingStrokes);
        T(nameof(SlopeSettings.LastDrawMode), s.LastDrawMode.ToString());
        D(nameof(SlopeSettings.SimplifyStepFraction), s.SimplifyStepFraction);
        // A null layer name is written as JSON null through the string branch of Write.
        T(nameof(SlopeSettings.CutLayerName), s.CutLayerName);
        // A null colour lands in Colors and is written as JSON null, which reads back into
        // Strings, not Colors; TryColor accepts that shape.
        C(nameof(SlopeSettings.CutColor), s.CutColor);
        T(nameof(SlopeSettings.FillLayerName), s.FillLayerName);
        C(nameof(SlopeSettings.FillColor), s.FillColor);
        T(nameof(SlopeSettings.GenericLayerName), s.GenericLayerName);
        C(nameof(SlopeSettings.GenericColor), s.GenericColor);
        C(nameof(SlopeSettings.HatchColor), s.HatchColor);
        T(nameof(SlopeSettings.LayerName), s.LayerName);
        C(nameof(SlopeSettings.StrokeColor), s.StrokeColor);

        // Write throws if a name in the write order has no value in any dictionary, which these
        // helpers rule out.
        return SlopeSettingsJson.Write(doc);
    }

    /// <summary>
    /// Reads settings back. Missing or malformed keys keep their defaults,
    /// so older or hand-edited jobs still open.
    /// </summary>
    public static SlopeSettings FromJson(string json)
    {
        // Read throws FormatException on broken syntax, so only well-formed JSON reaches the
        // per-key fallbacks below.
        var d = SlopeSettingsJson.Read(json);
        // Starting from a fresh object gives every absent or ill-typed key its default value.
        var s = new SlopeSettings();

        // A key saved with the wrong kind, such as Step as a string, sits in another dictionary
        // and is ignored here.
        if (d.Doubles.TryGetValue(nameof(SlopeSettings.Step), out var stepValue)) s.Step = stepValue;
        if (d.Doubles.TryGetValue(nameof(SlopeSettings.RatioPercent), out var ratio)) s.RatioPercent = ratio;
        if (d.Doubles.TryGetValue(nameof(SlopeSettings.Offset), out var offset)) s.Offset = offset;
        // Style, Ending, Perpendicular and LastDrawMode go through TryEnum, so unknown or numeric
        // text keeps the default.
        if (TryEnum<PatternStyle>(d, nameof(SlopeSettings.Style), out var style)) s.Style = style;
        if (TryEnum<StrokeEnding>(d, nameof(SlopeSettings.Ending), out var ending)) s.Ending = ending;
        if (d.Bools.TryGetValue(nameof(SlopeSettings.Is3D), out var is3D)) s.Is3D = is3D;
        if (d.Bools.TryGetValue(nameof(SlopeSettings.GroupObjects), out var group)) s.GroupObjects = group;
        if (d.Bools.TryGetValue(nameof(SlopeSettings.DrawBackground), out var bg)) s.DrawBackground = bg;
        if (d.Bools.TryGetValue(nameof(SlopeSettings.AutoOrient), out bool autoOrient)) s.AutoOrient = autoOrient;
        if (d.Bools.TryGetValue(nameof(SlopeSettings.DrawTriangles), out bool triangles)) s.DrawTriangles = triangles;
        if (d.Doubles.TryGetValue(nameof(SlopeSettings.TaperBaseWidthPercent), out var taper))
            s.TaperBaseWidthPercent = taper;
        if (TryEnum<PerpendicularTo>(d, nameof(SlopeSettings.Perpendicular), out var perp)) s.Perpendicular = perp;
        if (d.Bools.TryGetValue(nameof(SlopeSettings.SkipOverlappingStrokes), out var skipOverlap))
            s.SkipOverlappingStrokes = skipOverlap;
        if (TryEnum<DrawMode>(d, nameof(SlopeSettings.LastDrawMode), out var mode)) s.LastDrawMode = mode;
        if (d.Doubles.TryGetValue(nameof(SlopeSettings.SimplifyStepFraction), out var simplify))
            s.SimplifyStepFraction = simplify;

        // Colours come back as CadColor. A key that is absent, or present with
        // the wrong shape, leaves the default in place — the same rule the other
        // fields follow, so a job saved by an older build still opens.
        if (TryString(d, nameof(SlopeSettings.CutLayerName), out var cutLayer) && cutLayer is not null)
            s.CutLayerName = cutLayer;
        if (TryColor(d, nameof(SlopeSettings.CutColor), out var cutColor)) s.CutColor = cutColor;

        if (TryString(d, nameof(SlopeSettings.FillLayerName), out var fillLayer) && fillLayer is not null)
            s.FillLayerName = fillLayer;
        if (TryColor(d, nameof(SlopeSettings.FillColor), out var fillColor)) s.FillColor = fillColor;

        // Unlike the cut and fill layers, a saved null here is assigned, so GenericLayerName can
        // come back null.
        if (TryString(d, nameof(SlopeSettings.GenericLayerName), out var genLayer)) s.GenericLayerName = genLayer;
        if (TryColor(d, nameof(SlopeSettings.GenericColor), out var genColor)) s.GenericColor = genColor;

        // A saved null hatch colour keeps the default rather than being restored.
        if (TryColor(d, nameof(SlopeSettings.HatchColor), out var hatchColor) && hatchColor is not null)
            s.HatchColor = hatchColor;

        // LayerName also takes a saved null, as GenericLayerName does.
        if (TryString(d, nameof(SlopeSettings.LayerName), out var layer)) s.LayerName = layer;
        // A saved null restores StrokeColor as null, while HatchColor refuses one.
        if (TryColor(d, nameof(SlopeSettings.StrokeColor), out var strokeColor)) s.StrokeColor = strokeColor;

        return s;
    }

    /// <summary>An explicit JSON <c>null</c> is found and comes back as null;
    /// only an absent key returns false.</summary>
    private static bool TryString(SlopeSettingsJson.SettingsDocument d, string name, out string value) =>
        d.Strings.TryGetValue(name, out value!);

    /// <summary>
    /// Reads a structured colour. A JSON <c>null</c> is also accepted and reads
    /// as "no colour" (null). Any other value leaves the default in place.
    /// </summary>
    private static bool TryColor(SlopeSettingsJson.SettingsDocument d, string name,
        out CadColor value)
    {
        // A found colour object wins over any same-named string entry.
        if (d.Colors.TryGetValue(name, out value!)) return true;
        // Only a JSON null counts; a colour saved as text is refused and the default kept.
        if (d.Strings.TryGetValue(name, out string? asString) && asString is null)
        {
            value = null!;
            return true;
        }
        value = null!;
        return false;
    }

    private static bool TryEnum<TEnum>(SlopeSettingsJson.SettingsDocument d, string name, out TEnum value)
        where TEnum : struct
    {
        // default is returned on failure, and the callers discard it.
        value = default;
        // A JSON null stored in Strings is treated as absent.
        if (!d.Strings.TryGetValue(name, out var text) || text is null) return false;
        // IsDefined, not just TryParse: "7" casts to a valid enum.
        return Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(TEnum), value);
    }
}
