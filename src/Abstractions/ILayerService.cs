using System.Collections.Generic;

namespace SmartSlopeGenerator.Abstractions
{
    /// <summary>
    /// Host-neutral layer catalog boundary.
    /// </summary>
    public interface ILayerService
    {
        /// <summary>
        /// Returns a read-only snapshot of the layer catalog.
        /// </summary>
        IReadOnlyList<LayerInfo> GetLayers();
    }
}
