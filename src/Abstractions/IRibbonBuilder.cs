namespace SmartSlopeGenerator.Abstractions
{
    /// <summary>
    /// Host-neutral ribbon boundary: hosts can swap the builder while the
    /// shared plugin logic stays independent of ribbon object models.
    /// </summary>
    public interface IRibbonBuilder
    {
        void BuildOrRebuild();
        /// <summary>
        /// Returns a log message rather than writing one. The trigger names the shutdown event in
        /// that message.
        /// </summary>
        string RemoveAtShutdown(string trigger);
        bool PanelExists { get; }
        /// <summary>
        /// True only when our panel sits on the 'GR Tools' tab.
        /// </summary>
        bool PanelIsOnFallbackTab { get; }
        bool HostTabExists { get; }
        string DescribeRibbon();
    }
}
