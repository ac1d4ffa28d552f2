/*
 * Wraps the stored settings together with the user's stationing choice. ToSettings returns an
 * independent copy with that choice applied. BuildRequest maps the settings onto a SlopeRequest
 * for the range and fits the caller supplies. BuildStyles resolves the cut, fill and generic layer
 * styles against the layers the layer service reports. Perpendicular is the only value this class
 * lets change; the others are read straight from the settings.
 */
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.UI;

/// <summary>
/// DataContext of the settings window: the stored settings plus the user's edits, turned into the
/// engine request and the layer styles of one draw.
/// </summary>
public sealed class SlopeViewModel
{
    /// <summary>
    /// Shared with the caller; nothing in this class writes to it.
    /// </summary>
    private readonly SlopeSettings _settings;
    private readonly ILayerService _layerService;

    public SlopeViewModel(SlopeSettings settings, ILayerService layerService, IColorPickerService colorPicker, IDrawingUnitsProvider units)
    {
        _settings = settings;
        _layerService = layerService;
        // Only the initial value comes from the settings. From here on, BuildRequest and
        // ToSettings read the property, not settings.Perpendicular.
        Perpendicular = settings.Perpendicular;
    }

    /// <summary>The two stationing choices the window's combo lists.</summary>
    public IReadOnlyList<PerpendicularTo> PerpendicularOptions { get; } =
        (PerpendicularTo[])Enum.GetValues(typeof(PerpendicularTo));

    public PerpendicularTo Perpendicular { get; set; }

    public double Step => _settings.Step;
    public bool GroupObjects => _settings.GroupObjects;
    public CadColor HatchColor => _settings.HatchColor;

    /// <summary>A copy of every value this view model was given, with the user's edits.</summary>
    public SlopeSettings ToSettings()
    {
        // Serializing and then deserializing yields a copy separate from _settings, so setting
        // Perpendicular on it leaves the stored settings untouched.
        SlopeSettings copy = SlopeSettingsSerializer.FromJson(SlopeSettingsSerializer.ToJson(_settings));
        copy.Perpendicular = Perpendicular;
        return copy;
    }

    /// <summary>
    /// The range and the fits change with each call, while every other field comes from the
    /// settings. DrawBackground becomes BuildBoundary, and RatioPercent becomes
    /// ShortStrokeRatioPercent.
    /// </summary>
    public SlopeRequest BuildRequest(double startDistance, double endDistance, IReadOnlyList<AdjustedRange> adjustments) => new(
        Step: _settings.Step,
        ShortStrokeRatioPercent: _settings.RatioPercent,
        Offset: _settings.Offset,
        Style: _settings.Style,
        Ending: _settings.Ending,
        DrawTriangles: _settings.DrawTriangles,
        AutoOrient: _settings.AutoOrient,
        Is3D: _settings.Is3D,
        BuildBoundary: _settings.DrawBackground,
        StartDistance: startDistance,
        EndDistance: endDistance,
        Adjustments: adjustments,
        Perpendicular: Perpendicular,
        TaperBaseWidthPercent: _settings.TaperBaseWidthPercent,
        SkipOverlappingStrokes: _settings.SkipOverlappingStrokes,
        SimplifyStepFraction: _settings.SimplifyStepFraction);

    public SlopeStyles BuildStyles()
    {
        // The layer list is fetched once per call and shared by all three rows.
        IReadOnlyList<LayerInfo> layers = _layerService.GetLayers();
        // A null GenericLayerName is passed as an empty string; the cut and fill names are passed
        // as they are.
        return new SlopeStyles(
            new LayerStyleRow("Cut", layers, _settings.CutLayerName, _settings.CutColor).ToLayerStyle(),
            new LayerStyleRow("Fill", layers, _settings.FillLayerName, _settings.FillColor).ToLayerStyle(),
            new LayerStyleRow("Generic", layers, _settings.GenericLayerName ?? "", _settings.GenericColor).ToLayerStyle());
    }
}
