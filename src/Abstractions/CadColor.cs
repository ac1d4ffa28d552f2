/*
 * Represents a CAD color as either an indexed color with its RGB values or a true RGB color.
 */
namespace SmartSlopeGenerator.Abstractions;

public sealed record CadColor(bool IsTrueColor, short ColorIndex, byte R, byte G, byte B)
{
    public static CadColor FromAci(short index, byte r, byte g, byte b) => new(false, index, r, g, b);

    /// <summary>
    /// True colors always carry color index zero.
    /// </summary>
    public static CadColor FromRgb(byte r, byte g, byte b) => new(true, 0, r, g, b);
}
