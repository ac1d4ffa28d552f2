namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// How a stroke's tick at each interval is shaped.
    /// </summary>
    public enum PatternStyle { Fixed, LongOneShort, LongTwoShorts }
}
