namespace SmartSlopeGenerator.Engine
{
    // Which line the ticks run perpendicular to. BottomLine is the default.
    public enum PerpendicularTo { BottomLine, TopLine }
}
