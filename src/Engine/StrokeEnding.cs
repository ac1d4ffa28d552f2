namespace SmartSlopeGenerator.Engine
{
    /// <summary>
    /// Ending variants of a finished stroke.
    /// </summary>
    public enum StrokeEnding { None, Circle, TickTShape }
}
