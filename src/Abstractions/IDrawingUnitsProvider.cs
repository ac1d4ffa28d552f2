namespace SmartSlopeGenerator.Abstractions
{
    /// <summary>
    /// Host-neutral drawing unit code seam.
    /// </summary>
    public interface IDrawingUnitsProvider
    {
        string UnitAbbreviation { get; }
        /// <summary>
        /// An integer unit code that sits next to a display abbreviation.
        /// </summary>
        int InsUnitsCode { get; }
    }
}
