using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.UI;
using Gssoft.Windows;

namespace SmartSlopeGenerator.Cad
{
    // Builds the GR Tools ribbon panel at runtime; safe to run any number of times.
    //
    //   BuildOrRebuild   — removes any earlier copy of our panel, then adds a fresh
    //                      one on the host's Add-ins tab (when host-owned tabs are
    //                      allowed) or on the 'GR Tools' tab, created if missing.
    //   RemoveAtShutdown — removes our panel and, when the teardown plan says so,
    //                      the shared 'GR Tools' tab, then returns the log message.
    internal sealed class RibbonBuilder : IRibbonBuilder
    {
        // 'GR Tools' tab ID.
        public const string ObvaRiaTabId = RibbonTabIds.ObvaRiaGroup;
        /// <summary>
        /// Taken from RibbonTabIds.ObvaRiaGroup and ObvaRiaGroupTitle, so another assembly's
        /// lookup by Id finds the same shared tab instead of adding a second one.
        /// </summary>
        public const string ObvaRiaTabTitle = RibbonTabIds.ObvaRiaGroupTitle;

        private const string PanelId = "SSG_SLOPE_TOOLS_PANEL";
        /// <summary>
        /// Set only when this builder added the tab. Only then may RemoveGrTabIfOursAndEmpty remove
        /// it.
        /// </summary>
        private bool _weCreatedGrTab;  // ownership: this assembly minted the tab

        public void BuildOrRebuild()
        {
            RibbonControl? ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
                return;

            // This runs before the tab is chosen, so a panel left on the other tab by an earlier
            // build never stays beside the new one.
            RemovePanelFromAllTabs(ribbon);  // fresh panel on every build

            // When host-owned tabs are not allowed, the host tab is never looked up and the panel
            // always goes on the 'GR Tools' tab.
            RibbonTab? tab = HostInfo.UseHostOwnedTab ? FindHostThirdPartyTab(ribbon) : null;

            if (tab == null)
            {
                tab = ribbon.Tabs.FirstOrDefault(t => t.Id == ObvaRiaTabId);
                if (tab == null)
                {
                    tab = new RibbonTab
                    {
                        Title = ObvaRiaTabTitle,
                        Id = ObvaRiaTabId
                    };
                    // Set before the tab is added to the ribbon, so the ribbon sees the flag from
                    // the start.
                    MarkTabAnonymous(tab);
                    ribbon.Tabs.Add(tab);
                    // A tab that already existed, from another assembly or an earlier build,
                    // leaves this flag unchanged.
                    _weCreatedGrTab = true;
                }
            }
            else
            {
                // The panel goes on the host tab: retire a GR Tools tab we created
                // that is now empty.
                RemoveGrTabIfOursAndEmpty(ribbon);
            }

            // A new source is built on every call because the old panel was removed above.
            RibbonPanel panel = new RibbonPanel() { Source = BuildPanelSource() };
            tab.Panels.Add(panel);
        }

        public string RemoveAtShutdown(string trigger)
        {
            RibbonControl? ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
                return $"Teardown at {trigger}: no ribbon object exists — nothing to remove.";

            // Current ribbon state, as input for the teardown plan.
            RibbonTab? grTab = ribbon.Tabs.FirstOrDefault(t => t.Id == ObvaRiaTabId);
            RibbonTab? panelTab = FindPanelTab(ribbon);
            // The plan only decides; every ribbon change below follows its flags. The last
            // argument is true when our panel currently sits on a tab other than 'GR Tools'.
            var d = RibbonTeardown.Plan(
                trigger,
                grTab != null,
                grTab == null
                    ? Array.Empty<string>()
                    : grTab.Panels.Select(p => p.Source?.Id).ToArray(),
                PanelId,
                panelTab != null && panelTab.Id != ObvaRiaTabId);

            // plan -> ribbon changes -> message.
            if (d.RemoveOurPanel)
                RemovePanelFromAllTabs(ribbon);
            // The grTab null check covers a plan that asks for tab removal while no 'GR Tools' tab
            // exists.
            if (d.RemoveSharedTab && grTab != null)
            {
                ribbon.Tabs.Remove(grTab);
                _weCreatedGrTab = false;
            }
            // The message is returned rather than logged, so the caller picks where it goes.
            return d.Message;
        }

        // -- read-only observers ---------
        public bool PanelExists => FindPanelTab(ComponentManager.Ribbon) != null;

        /// <summary>
        /// This is false when the panel is absent, because the pattern match fails on null.
        /// </summary>
        public bool PanelIsOnFallbackTab =>
            FindPanelTab(ComponentManager.Ribbon) is RibbonTab tab
            && tab.Id == ObvaRiaTabId;

        public bool HostTabExists
        {
            get
            {
                // This check comes before the ribbon lookup, so the policy alone makes the
                // property false.
                if (!HostInfo.UseHostOwnedTab)
                    return false;
                RibbonControl? ribbon = ComponentManager.Ribbon;
                return ribbon != null && FindHostThirdPartyTab(ribbon) != null;
            }
        }

        // ----- read-only state snapshot (diagnostics) -----------
        // Lists the ribbon's tabs/panels WITHOUT mutating anything.
        public string DescribeRibbon()
        {
            var s = new System.Text.StringBuilder();
            RibbonControl? ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
            {
                s.AppendLine("ComponentManager.Ribbon : NULL (no ribbon object exists right now)");
                return s.ToString();
            }
            s.AppendLine("ComponentManager.Ribbon : present");
            s.AppendLine("Ribbon tabs             : " + ribbon.Tabs.Count.ToString(CultureInfo.InvariantCulture));

            foreach (RibbonTab t in ribbon.Tabs)
            {
                s.AppendLine("  - Id='" + (t.Id ?? "(null)") + "'  Title='" + (t.Title ?? "(null)") +
                             "'  Panels=" + t.Panels.Count.ToString(CultureInfo.InvariantCulture));
            }
            RibbonTab? panelTab = FindPanelTab(ribbon);
            s.AppendLine("Our panel (SSG_SLOPE_TOOLS_PANEL) : " +
                (panelTab == null ? "ABSENT" : $"present on tab Id='{panelTab.Id ?? "(null)"}' Title='{panelTab.Title ?? "(null)"}'"));
            s.AppendLine("Host-owned tabs allowed : " +
                (HostInfo.UseHostOwnedTab ? "yes" : "NO (policy: this host gets our own tab only)"));
            RibbonTab? host = HostInfo.UseHostOwnedTab ? FindHostThirdPartyTab(ribbon) : null;
            s.AppendLine("Host tab (Add-ins)      : " + (host == null ? "not used" : "found: Id='" + (host.Id ?? "(null)") + "'"));

            s.AppendLine("GR Tools tab            : " +
                (ribbon.Tabs.FirstOrDefault(t => t.Id == ObvaRiaTabId) == null ? "absent" : "present"));
            return s.ToString();
        }

        // ---------- Tab resolution ----------

        /// <summary>Finds the tab hosting OUR panel (host tab or GR Tools).</summary>
        private static RibbonTab? FindPanelTab(RibbonControl? ribbon)
        {
            if (ribbon == null)
                return null;

            // Matching goes through HostTabMatcher, so any panel Id it counts as ours is found,
            // not only an exact PanelId. The first tab that matches wins.
            return ribbon.Tabs.FirstOrDefault(t =>
                t.Panels.Any(p => HostTabMatcher.IsRemovablePanel(p.Source?.Id, PanelId)));
        }

        /// <summary>
        /// Host tab selection, delegated to HostTabMatcher. Read-only — never creates.
        /// </summary>
        private static RibbonTab? FindHostThirdPartyTab(RibbonControl ribbon)
        {
            // Only Ids and panel counts are passed, which keeps the selection rule free of ribbon
            // types.
            string? chosenId = HostTabMatcher.SelectHostTabId(
                ribbon.Tabs.Select(t => (Id: t.Id, PanelCount: t.Panels.Count)));
            return chosenId == null
                ? null
                : ribbon.Tabs.FirstOrDefault(t => t.Id == chosenId);
        }

        /// <summary>Removes OUR panel from every tab hosting it (host- or GR-Tools-owned),
        /// so a stale copy never sits beside the new one.</summary>
        private static void RemovePanelFromAllTabs(RibbonControl ribbon)
        {
            // ToList takes a snapshot of the tabs, so removing panels cannot disturb the
            // enumeration of ribbon.Tabs.
            foreach (RibbonTab tab in ribbon.Tabs.ToList())
            {
                // Only the first matching panel per tab is removed. Because every build clears
                // before it adds, at most one copy should exist.
                RibbonPanel? existing = tab.Panels.FirstOrDefault(p => HostTabMatcher.IsRemovablePanel(p.Source?.Id, PanelId));
                if (existing != null)
                    tab.Panels.Remove(existing);
            }
        }

        /// <summary>
        /// Marks a created tab anonymous where the host supports it.
        /// </summary>
        private static void MarkTabAnonymous(RibbonTab tab)
        {
            if (!HostInfo.SupportsAnonymousRibbonTab)
                return;
            tab.IsAnonymous = true;
        }

        /// <summary>
        /// Removes the 'GR Tools' tab when we created it and it holds no panels.
        /// </summary>
        private void RemoveGrTabIfOursAndEmpty(RibbonControl ribbon)
        {
            if (!_weCreatedGrTab)
                return;
            RibbonTab? tab = ribbon.Tabs.FirstOrDefault(t => t.Id == ObvaRiaTabId);
            // A tab that still holds panels, including other tools' panels, is kept even though we
            // created it.
            if (tab != null && tab.Panels.Count == 0)
            {
                ribbon.Tabs.Remove(tab);
                _weCreatedGrTab = false;
            }
        }

        // ---------- Panel construction ----------

        /// <summary>
        /// The 'Slope Tools' panel with its single Smart Slope button, tooltip and
        /// F1 help link (when the user guide is found).
        /// </summary>
        private static RibbonPanelSource BuildPanelSource()
        {
            var source = new RibbonPanelSource
            {
                Title = "Slope Tools",
                Id = PanelId
            };

            RibbonButton btnMain = new RibbonButton
            {
                Id = "SSG_BTN_DRAWSLOPE",
                Text = "Smart\nSlope",
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = Orientation.Vertical,
                LargeImage = SlopeIcon.Image,
                Image = SlopeIcon.Image,
                CommandHandler = new RibbonCommandHandler("GR_DRAWSLOPE")
            };

            btnMain.ToolTip = new RibbonToolTip
            {
                Title = "Smart Slope",
                Content = "Draw engineering slope hatching between a Crest and a Toe line.",
                ExpandedContent = "Pick the top (crest) and bottom (toe) curves, choose spacing, pattern and endings, refine the crest-to-toe mapping interactively, and generate the tick pattern with an optional background mask. Command: GR_DRAWSLOPE."
            };

            // Without a directory or guide file, the button simply has no F1 help.
            if (HelpLocator.TryGetHelpUri(TryGetAssemblyDirectory(), File.Exists, HelpLocator.DrawSlopeFragment, out Uri helpUri))
            {
                btnMain.HelpSource = helpUri;
            }

            source.Items.Add(btnMain);

            return source;
        }

        /// <summary>Directory holding the add-in DLL — where the user guide lives.</summary>
        private static string? TryGetAssemblyDirectory()
        {
            try
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception ex)
            {
                // This is logged only and never shown, because missing help must not stop the
                // ribbon from building.
                RibbonDiagnostics.LogOnly($"Could not resolve the assembly directory for F1 help: {ex.Message}");
                return null;
            }
        }
    }
}
