namespace SmartSlopeGenerator.UI
{
    // How the crest/toe range is selected: Entire = the whole drawable overlap of both
    // alignments; Segment = pick start/end along one alignment and draw just that range.
    public enum DrawMode
    {
        Entire,
        /// <summary>
        /// Segment uses SegmentRangeSelector; Entire needs no pick.
        /// </summary>
        Segment,
    }
}
