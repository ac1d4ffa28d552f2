using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Windows;
using SmartSlopeGenerator.Abstractions;

namespace SmartSlopeGenerator.Cad;

/// <summary>Converts between the host color type and <see cref="CadColor"/>.</summary>
internal static class CadColorBridge
{
    /// <summary>
    /// Index colors keep their index so layer-style color numbering survives the round trip.
    /// </summary>
    public static Color ToAcColor(CadColor color) =>
        color.IsTrueColor
            ? Color.FromRgb(color.R, color.G, color.B)
            : Color.FromColorIndex(ColorMethod.ByAci, color.ColorIndex);

    public static CadColor FromAcColor(Color color)
    {
        var value = color.ColorValue;
        // The RGB of an index color is kept alongside the index.
        return color.IsByAci
            ? CadColor.FromAci(color.ColorIndex, value.R, value.G, value.B)
            : CadColor.FromRgb(value.R, value.G, value.B);
    }
}

/// <summary>Lets the user pick a color with the host's color dialog; returns null when the dialog is cancelled.</summary>
internal sealed class ColorPickerService : IColorPickerService
{
    public CadColor PickColor(CadColor current)
    {
        var dialog = new ColorDialog
        {
            Color = CadColorBridge.ToAcColor(current),
        };

        // Any result other than OK, including closing the dialog, returns null.
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
            ? CadColorBridge.FromAcColor(dialog.Color)
            : null;
    }
}
