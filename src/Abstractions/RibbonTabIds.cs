namespace SmartSlopeGenerator.Abstractions
{
    /// <summary>Shared 'GR Tools' tab identity.</summary>
    public static class RibbonTabIds
    {
        /// <summary>
        /// RibbonBuilder.ObvaRiaTabId takes its value from here, the same shared tab identity.
        /// </summary>
        public const string ObvaRiaGroup = "OBVARIAGROUP_TOOLS_TAB";
        public const string ObvaRiaGroupTitle = "GR Tools";
    }
}
