namespace SmartSlopeGenerator.Abstractions
{
    /// <summary>
    /// Host-neutral color-pick boundary.
    /// </summary>
    public interface IColorPickerService
    {
        /// <summary>
        /// Takes the current color and returns the picked one.
        /// </summary>
        CadColor PickColor(CadColor current);
    }
}
