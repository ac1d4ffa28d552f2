namespace SmartSlopeGenerator.Engine
{
    // Cut/Fill side of a slope.
    public enum SlopeSide { Generic, Cut, Fill }
}
