namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// One sampled position along the setting-out (design) line, plus the 3D point on each of the two
    /// profiles at that station.
    /// </summary>
    /// <param name="Station">Distance along the design line where this station sits.</param>
    /// <param name="Crest3D">3D point on the crest profile at this station.</param>
    /// <param name="Toe3D">3D point on the toe profile at this station.</param>
    /// <param name="IsManual">
    /// Whether this station is a user-dropped manual station rather than a regular grid point.
    /// </param>
    public sealed record StationSample(
        double Station,
        Pt3 Crest3D,
        Pt3 Toe3D,
        bool IsManual);
}
