/*
 * Checks the host-free helpers with plain values. The cases cover the plan for what to take off
 * the ribbon at unload, the choice of the host's add-ins tab, the wording of a commit-failure
 * report with its progress step, and where the help page is looked for. No ribbon or drawing
 * object is built, so each assert checks only the returned decision, id, lines or path.
 */
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.Tests;

public class AbstractionsTests
{
    [Fact]
    public void RibbonTeardown_RemovesOnlyWhatIsOurs()
    {
        const string Ours = "SSG_SLOPE_TOOLS_PANEL";
        // Fixes the stage name and our panel id; the null-forgiving operator lets a case pass no
        // panel list at all.
        RibbonTeardown.Decision Plan(bool tab, string[]? panels, bool elsewhere) => RibbonTeardown.Plan("Terminate", tab, panels!, Ours, elsewhere);

        var all = Plan(true, new[] { Ours }, false);
        Assert.True(all.RemoveOurPanel && all.RemoveSharedTab);
        Assert.Contains("nothing of ours is left", all.Message);

        // With no panel list and our panel also on the host's own tab, both still go, and the
        // message calls our tab already empty.
        var empty = Plan(true, null, true);
        Assert.True(empty.RemoveOurPanel && empty.RemoveSharedTab);
        Assert.Contains("already empty) and our panel from the host's own tab", empty.Message);

        var shared = Plan(true, new[] { Ours, "other1", "other2" }, false);
        Assert.Equal((true, false, 2), (shared.RemoveOurPanel, shared.RemoveSharedTab, shared.ForeignPanelCount));
        Assert.Contains("KEPT because 2 panel(s)", shared.Message);

        // This id differs from ours only in case and is counted as foreign, so panel ids are
        // matched case-sensitively.
        var foreign = Plan(true, new[] { "ssg_slope_tools_panel" }, false);
        Assert.Equal((false, false, 1), (foreign.RemoveOurPanel, foreign.RemoveSharedTab, foreign.ForeignPanelCount));
        Assert.StartsWith("Teardown at Terminate: nothing of ours to remove", foreign.Message);

        Assert.Contains("we had no tab of our own", Plan(false, null, true).Message);
        var nothing = Plan(false, null, false);
        Assert.False(nothing.RemoveOurPanel || nothing.RemoveSharedTab);
        Assert.Contains("nothing of ours was on the ribbon", nothing.Message);
    }

    [Fact]
    public void HostTabMatcher_PicksTheFirstUsableAddinsTab()
    {
        // The empty id, the tab paired with 0, ID_ADDINSTAB (never usable, in any case) and Home
        // are all passed over, so MyAddins wins over the later OtherAddins.
        var tabs = new[] { ("", 3), ("ACAD_ADDINS_EMPTY", 0), ("ID_ADDINSTAB", 2), ("Home", 4), ("MyAddins", 1), ("OtherAddins", 1) };
        Assert.Equal("MyAddins", HostTabMatcher.SelectHostTabId(tabs));
        Assert.Null(HostTabMatcher.SelectHostTabId(new[] { ("Home", 1) }));
        Assert.True(HostTabMatcher.IsNeverUsable("id_addinstab"));
        Assert.False(HostTabMatcher.IsRemovablePanel("ssg_panel", "SSG_PANEL"));
    }

    [Fact]
    public void CommitFailureReport_NamesTheStepAndHintsOnlyForGeometryStatuses()
    {
        var progress = new CommitProgress();
        progress.Enter(CommitStep.BuildingMaskHatch);
        IReadOnlyList<string> lines = CommitFailureReport.Compose(progress.Describe(), "invalidinput", 5, "Host", "1.2.3", "x.log");

        Assert.Equal(3, lines.Count);
        Assert.Contains("while building the background mask hatch: ErrorStatus invalidinput (5) — host Host, plugin v1.2.3.", lines[0]);
        Assert.EndsWith("%TEMP%\\x.log — please send that file when reporting this.", lines[2]);
        // WasErased gets no hint line, so its report is one line shorter than the InvalidInput
        // one.
        Assert.Equal(2, CommitFailureReport.Compose("s", "WasErased", 1, "h", "v", "l").Count);

        progress.Reset();
        Assert.StartsWith("preparing the slope", progress.Describe());
        Assert.Equal("an unknown stage", CommitProgress.Describe((CommitStep)99));
    }

    [Fact]
    public void HelpLocator_FindsTheGuideBesideTheAssemblyFolder()
    {
        // The guide is expected in Resources beside the bin folder, not inside it.
        string dir = Path.Combine(Path.GetTempPath(), "plugin", "bin") + Path.DirectorySeparatorChar;
        string expected = Path.Combine(Path.GetTempPath(), "plugin", "Resources", "help.html");

        Assert.Equal(expected, HelpLocator.GetExpectedHelpPath(dir));
        Assert.True(HelpLocator.TryGetHelpUri(dir, p => p == expected, "GR_DRAWSLOPE", out Uri? uri));
        Assert.Equal("GR_DRAWSLOPE", uri!.Fragment.TrimStart('#'));
        Assert.False(HelpLocator.TryGetHelpUri(dir, _ => false, null, out uri));
        // A blank folder gives false here, while GetExpectedHelpPath throws for it.
        Assert.False(HelpLocator.TryGetHelpUri(" ", _ => true, null, out _));
        Assert.Throws<ArgumentException>(() => HelpLocator.GetExpectedHelpPath(" "));
    }
}
