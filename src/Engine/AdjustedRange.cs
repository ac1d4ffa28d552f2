namespace SmartSlopeGenerator.Engine
{
    // Start and end distances of an adjusted range on the crest and toe lines.
    public struct AdjustedRange
    {
        public double StartCrest;
        public double EndCrest;
        public double StartToe;
        /// <summary>
        /// Crest and toe each have their own chainage, so both pairs are kept.
        /// </summary>
        public double EndToe;
    }
}
