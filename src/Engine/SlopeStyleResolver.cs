using SmartSlopeGenerator.Abstractions;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Single definition of "how does a SlopeSide map onto the slope style bundle" —
    /// so the side→style routing can never drift between call sites.
    /// </summary>
    public static class SlopeStyleResolver
    {
        /// <summary>
        /// Colour index for "bylayer" — the entity inherits its layer's colour.
        /// </summary>
        public const short ByLayerColorIndex = 256;

        /// <summary>The <see cref="LayerStyle"/> for a side (Generic for an unknown value).</summary>
        public static LayerStyle For(SlopeStyles styles, SlopeSide side) => side switch
        {
            SlopeSide.Cut => styles.Cut,
            SlopeSide.Fill => styles.Fill,
            _ => styles.Generic,
        };

        /// <summary>
        /// The entity-level colour index for a style: the style's colour index, or
        /// <see cref="ByLayerColorIndex"/> when the style pins no colour.
        /// </summary>
        public static short EntityColorIndex(LayerStyle style) =>
            style.Color == null ? ByLayerColorIndex : style.Color.ColorIndex;
    }
}
