/*
 * Picks the ribbon tab that should host the plugin's panel from a list of (id, panel count) pairs,
 * and decides which panels count as the plugin's own. SelectHostTabId first drops tabs with an
 * empty id, tabs with no panels, and ids on the never-use list. It then tries each pattern in
 * order over the remaining candidates and returns the first match, or null.
 */
using System;
using System.Collections.Generic;

namespace SmartSlopeGenerator.Abstractions
{
    public static class HostTabMatcher
    {
        /// <summary>
        /// This id also matches the "addins" pattern, so the never-use filter is the only thing
        /// that keeps it from being returned.
        /// </summary>
        private static readonly string[] NeverUseTabIds = new[] { "ID_ADDINSTAB" };

        // Matched against the tab id (contains, case-insensitive).
        private static readonly Func<string, bool>[] PatternsInOrder = new Func<string, bool>[]
        {
            id => id.IndexOf("addins", StringComparison.OrdinalIgnoreCase) >= 0
        };
        public static string SelectHostTabId(IEnumerable<(string Id, int PanelCount)> tabs)
        {
            var candidates = new List<string>();
            foreach (var (id, panelCount) in tabs)
            {
                if (string.IsNullOrEmpty(id)) continue;
                if (panelCount <= 0) continue;
                if (IsNeverUsable(id)) continue;
                candidates.Add(id);
            }

            // Patterns take precedence over tab order: every candidate is tested against the first
            // pattern before any candidate is tested against the next one.
            foreach (var pattern in PatternsInOrder)
            {
                foreach (var tabId in candidates)
                {
                    if (pattern(tabId)) return tabId;
                }
            }

            return null;
        }

        public static bool IsNeverUsable(string tabId)
        {
            foreach (string forbidden in NeverUseTabIds)
            {
                if (string.Equals(tabId, forbidden, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static bool IsRemovablePanel(string panelSourceId, string ownPanelId)
        {
            // Unlike the tab checks, this comparison is ordinal and case-sensitive, so "Panel" and
            // "panel" are different panels.
            return string.Equals(panelSourceId, ownPanelId, StringComparison.Ordinal);
        }
    }
}
