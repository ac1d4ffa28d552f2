using System.Collections.Generic;
using System.Globalization;

namespace SmartSlopeGenerator.Abstractions;

/// <summary>
/// Pure decision logic for the ribbon cleanup performed at Terminate.
///
/// The plugin DLL can be unloaded and reloaded several times per session, each reload
/// running startup and teardown once. The teardown must undo only what THIS session's
/// startup created: creating the ribbon can fail (saved state file in use, etc.), and a
/// resident host tab already carrying our panel means startup found our ribbon rather
/// than creating it — in both cases unconditional removal would delete or strip the host
/// tab / the VISIBLE ribbon of a host whose own ribbon was perfectly healthy.
/// </summary>
public static class RibbonTeardown
{
    /// <summary>
    /// Immutable result; Plan only decides and the caller performs the removals.
    /// </summary>
    public readonly struct Decision
    {
        public bool RemoveOurPanel { get; }
        public bool RemoveSharedTab { get; }
        public int ForeignPanelCount { get; }
        public string Message { get; }

        public Decision(bool removeOurPanel, bool removeSharedTab, int foreignPanelCount, string message)
        {
            RemoveOurPanel = removeOurPanel;
            RemoveSharedTab = removeSharedTab;
            ForeignPanelCount = foreignPanelCount;
            Message = message;
        }
    }

    /// <param name="trigger">e.g. "UnloadApplication" or "Terminated", for the log message.</param>
    /// <param name="sharedTabExists">Startup found/owned the shared GR Tools tab — we may remove it.</param>
    /// <param name="panelSourceIdsOnSharedTab">
    /// SourceIds of panels currently on that tab: removable (us or a reload-leftover),
    /// or another plugin's.
    /// </param>
    /// <param name="ourPanelIsOnAnotherTab">Our panel is sitting on the host's own ribbon tab.</param>
    public static Decision Plan(
        string trigger,
        bool sharedTabExists,
        IEnumerable<string> panelSourceIdsOnSharedTab,
        string ownPanelId,
        bool ourPanelIsOnAnotherTab)
    {
        var ourPanelOnSharedTab = false;
        var foreign = 0;
        // A null sequence counts as no panels, so foreign stays 0 and an existing shared tab is
        // removed.
        if (panelSourceIdsOnSharedTab is not null)
        {
            foreach (var id in panelSourceIdsOnSharedTab)
            {
                // Any id that is not removable counts as foreign, even a stale or unknown one.
                if (HostTabMatcher.IsRemovablePanel(id, ownPanelId)) ourPanelOnSharedTab = true;
                else foreign++;
            }
        }

        // Both cases need the same panel removal: (a) we created the shared tab and are
        // removing everything; (b) our panel was found already seated on the host's own
        // tab while the shared tab does not exist — creating it took two steps and a
        // crash between them leaves exactly that state.
        var removeOurPanel = ourPanelOnSharedTab || ourPanelIsOnAnotherTab;
        // A single foreign panel keeps the tab, e.g. ids {ours, other1, other2} give foreign = 2:
        // our panel goes and the tab stays.
        var removeSharedTab = sharedTabExists && foreign == 0;

        string message;
        // Branch order matters: removeSharedTab implies sharedTabExists, so it must be tested
        // before the "KEPT" branches.
        if (removeSharedTab && ourPanelOnSharedTab)
        {
            message = $"Teardown at {trigger}: removed our panel AND the GR Tools tab — nothing of ours is left on the ribbon.";
        }
        else if (removeSharedTab)
        {
            message = $"Teardown at {trigger}: removed the GR Tools tab (it was already empty)" +
                      (ourPanelIsOnAnotherTab ? " and our panel from the host's own tab." : ".");
        }
        else if (sharedTabExists && removeOurPanel)
        {
            // Invariant culture keeps the count's digits the same in the log whatever the host's
            // locale.
            message = $"Teardown at {trigger}: removed our panel; the GR Tools tab was KEPT because {foreign.ToString(CultureInfo.InvariantCulture)} panel(s) on it belong to another plugin.";
        }
        else if (sharedTabExists)
        {
            message = $"Teardown at {trigger}: nothing of ours to remove; the GR Tools tab was KEPT because {foreign.ToString(CultureInfo.InvariantCulture)} panel(s) on it belong to another plugin.";
        }
        else if (removeOurPanel)
        {
            message = $"Teardown at {trigger}: removed our panel from the host's own tab; we had no tab of our own.";
        }
        else
        {
            message = $"Teardown at {trigger}: nothing of ours was on the ribbon.";
        }

        return new Decision(removeOurPanel, removeSharedTab, foreign, message);
    }
}
