using SmartSlopeGenerator.Abstractions;

namespace SmartSlopeGenerator.Cad
{
    // Host declarations for GstarCAD's ribbon.
    internal static class HostInfo
    {
        public const string HostName = "GstarCAD";
        public const string RibbonLogFileName = "SmartSlopeGenerator.ribbon.gstarcad.log";

        /// <summary>
        /// Ribbon building is off for this host. RibbonUnavailableNotice gives the command name to
        /// type instead.
        /// </summary>
        public static readonly bool BuildRibbon = false;

        // Host-owned tabs are not used: the panel goes on our own tab.
        public static readonly bool UseHostOwnedTab = false;

        /// <summary>
        /// When false, MarkTabAnonymous leaves created tabs unchanged.
        /// </summary>
        public static readonly bool SupportsAnonymousRibbonTab = false;

        public const string RibbonUnavailableNotice = "Smart Slope Generator loaded. Type GR_DRAWSLOPE to draw slopes.";
    }
}
