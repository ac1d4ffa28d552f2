namespace SmartSlopeGenerator.Engine;

/// <summary>
/// Affine 2D transform applied to geometry after extraction.
/// NEVER mutate extracted shape coordinates in place; produce a transformed copy.
/// </summary>
/// <param name="Scale">Uniform scale factor applied first. 1.0 = no scale.</param>
/// <param name="OffsetX">X translation applied after scale.</param>
/// <param name="OffsetY">Y translation applied after scale.</param>
public sealed record FitTransform(double Scale, double OffsetX, double OffsetY)
{
    /// <summary>
    /// Offsets are added after scaling, so they stay unscaled: Scale 2, offset (10, 5) maps (3, 4)
    /// to (16, 13).
    /// </summary>
    public Pt2 Apply(Pt2 p) => new(p.X * Scale + OffsetX, p.Y * Scale + OffsetY);
}
