namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// Outcome of the mouse-driven range pick: the caller proceeds, switches to
    /// Entire mode, or is cancelled.
    /// </summary>
    internal enum RangePickOutcome
    {
        RangePicked,
        /// <summary>
        /// The caller must redo the range in Entire mode; the ref distances are not set.
        /// </summary>
        SwitchedToEntire,
        /// <summary>
        /// This covers escape, erased curves and a failed jig alike.
        /// </summary>
        Cancelled,
    }
}
