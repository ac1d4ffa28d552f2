/*
 * Holds the default colors and the layer name, color and override settings for the cut, fill and
 * generic slope styles.
 */
namespace SmartSlopeGenerator.Abstractions;

public static class SlopeStyleDefaults
{
    /// <summary>
    /// The cut, fill and generic defaults use pure red, green and yellow RGB components.
    /// </summary>
    public static readonly CadColor CutLayerColor     = CadColor.FromAci(1, 255,   0,   0);
    public static readonly CadColor FillLayerColor    = CadColor.FromAci(3,   0, 255,   0);
    public static readonly CadColor GenericLayerColor = CadColor.FromAci(2, 255, 255,   0);
}

public sealed record LayerStyle(
    string LayerName,
    CadColor Color,
    bool OverrideExisting = false);

public sealed record SlopeStyles(LayerStyle Cut, LayerStyle Fill, LayerStyle Generic);
