/*
 * Holds the slope drawing settings, with defaults set by property initializers. ForFirstRun
 * chooses the starting Step from the drawing's insertion-unit code. Normalize moves the legacy
 * LayerName and StrokeColor values into GenericLayerName and GenericColor and then clears both
 * legacy fields, so calling it again changes nothing.
 */
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.UI;

public sealed class SlopeSettings
{
    // First-run step per INSUNITS code: metres=2 (also the default), cm=200, mm=2000,
    // feet=6, inches=72.
    private static readonly Dictionary<int, double> FirstRunStepByInsUnits = new()
    {
        { 6, 2.0 },
        { 5, 200.0 },
        { 4, 2000.0 },
        { 2, 6.0 },
        { 1, 72.0 },
    };

    /// <summary>Defaults for a first run, with the step taken from the drawing's insertion units.</summary>
    public static SlopeSettings ForFirstRun(int insUnitsCode)
    {
        var settings = new SlopeSettings();
        // A code missing from the table, such as 0, keeps the default Step of 2.0.
        if (FirstRunStepByInsUnits.TryGetValue(insUnitsCode, out double step))
        {
            settings.Step = step;
        }

        return settings;
    }

    public double Step { get; set; } = 2.0;
    public double Offset { get; set; }
    public double RatioPercent { get; set; } = 50.0;
    public PatternStyle Style { get; set; } = PatternStyle.LongOneShort;
    public StrokeEnding Ending { get; set; }
    public bool Is3D { get; set; } = true;
    public bool DrawBackground { get; set; }
    public bool AutoOrient { get; set; }
    public bool DrawTriangles { get; set; }
    public PerpendicularTo Perpendicular { get; set; }
    public DrawMode LastDrawMode { get; set; }

    public bool GroupObjects { get; set; } = true;
    public double TaperBaseWidthPercent { get; set; } = 25.0;
    public bool SkipOverlappingStrokes { get; set; } = true;
    /// <summary>
    /// The default is taken from CurveSimplifier.DefaultStepFraction.
    /// </summary>
    public double SimplifyStepFraction { get; set; } = CurveSimplifier.DefaultStepFraction;

    public string CutLayerName { get; set; } = "C-TOPO-SLOPE-CUT";
    public string FillLayerName { get; set; } = "C-TOPO-SLOPE-FILL";
    public CadColor CutColor { get; set; }
    public CadColor FillColor { get; set; }
    public CadColor HatchColor { get; set; } = CadColor.FromAci(3, 0, 255, 0);   // ACI 3 = green
    public CadColor StrokeColor { get; set; }

    /// <summary>Legacy layer name; Normalize moves it into GenericLayerName.</summary>
    public string? LayerName { get; set; }
    public string? GenericLayerName { get; set; }
    public CadColor? GenericColor { get; set; }

    public void Normalize()
    {
        // GenericLayerName is filled only when it is unset, so an existing value wins. A LayerName
        // of " Slopes " becomes "Slopes", and a null or blank one becomes "C-TOPO-SLOPE".
        if (GenericLayerName is null)
        {
            GenericLayerName = string.IsNullOrWhiteSpace(LayerName) ? "C-TOPO-SLOPE" : LayerName.Trim();
        }

        // StrokeColor fills GenericColor only when GenericColor is null.
        GenericColor ??= StrokeColor;
        LayerName = null;
        StrokeColor = null;
    }
}
