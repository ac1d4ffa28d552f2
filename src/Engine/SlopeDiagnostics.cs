namespace SmartSlopeGenerator.Engine
{
    /// <summary>Counters describing one slope run.</summary>
    /// <param name="StationCount">The total number of stations considered.</param>
    /// <param name="SkippedDegenerateStations">How many stations were dropped as degenerate.</param>
    /// <param name="PrimitiveCount">How many primitives were produced.</param>
    /// <param name="BoundaryDensityCapped">Whether the primitive budget was reached.</param>
    public sealed record SlopeDiagnostics(
        int StationCount,
        int SkippedDegenerateStations,
        int PrimitiveCount,
        bool BoundaryDensityCapped = false);
}
