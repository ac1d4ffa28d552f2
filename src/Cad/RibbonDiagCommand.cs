/*
 * Writes a diagnostic report to the active document's command line, in sections. The ribbon
 * description goes first, then each named host assembly with its identity and location, then the
 * extension's diagnostic state and buffered events; a failing ribbon probe is reported without
 * stopping the remaining sections.
 */
using System.Linq;
namespace SmartSlopeGenerator.Cad;

/// <summary>
/// Command that writes ribbon diagnostics, the loaded host assemblies and the extension's diagnostic state to the
/// command line.
/// </summary>
public sealed class RibbonDiagCommand
{
    [Gssoft.Gscad.Runtime.CommandMethod("SSG_RIBBONDIAG")]
    public void RunRibbonDiag()
    {
        var doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Without an active document there is no editor to write to, so the command ends silently.
        if (doc is null)
        {
            return;
        }
        var ed = doc.Editor;
        ed.WriteMessage("\n=== Smart Slope Generator — ribbon diagnostics ===");

        try
        {
            // The description is split on both CRLF and LF and empty lines are dropped, so each
            // remaining line gets its own command-line message.
            foreach (var line in new RibbonBuilder().DescribeRibbon()
                         .Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                ed.WriteMessage("\n" + line);
            }
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\nRibbon probe FAILED: " + ex.GetType().Name + " — " + ex.Message);
        }

        ed.WriteMessage("\n--- loaded host assemblies ---");
        foreach (var name in new[] { "AdWindows", "acmgd", "accoremgd", "acdbmgd" })
        {
            // Assemblies are matched by simple name, ignoring case; the first match is reported.
            var asm = System.AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, name, System.StringComparison.OrdinalIgnoreCase));
            if (asm is null)
            {
                ed.WriteMessage("\n" + name + " : NOT LOADED");
                continue;
            }
            string location;
            // Location throws NotSupportedException for dynamic assemblies, so a placeholder is
            // shown instead.
            try { location = asm.Location; }
            catch (System.NotSupportedException) { location = "(dynamic/unknown location)"; }
            ed.WriteMessage("\n" + name + " : " + asm.FullName);
            ed.WriteMessage("\n    at " + location);
        }
        ed.WriteMessage("\n--- extension state ---");
        ed.WriteMessage("\nInitialize branch : " + RibbonDiagnostics.InitializeBranch);
        ed.WriteMessage("\nDiagnostic log    : " + RibbonDiagnostics.LogFilePath);
        var recent = RibbonDiagnostics.RecentEvents;
        ed.WriteMessage("\nBuffered events   : " + recent.Count);
        foreach (var ev in recent)
        {
            ed.WriteMessage("\n  " + ev);
        }
        ed.WriteMessage("\n=== end of ribbon diagnostics ===\n");
    }
}
