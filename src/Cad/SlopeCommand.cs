/*
 * Runs the slope-drawing command. A settings window loop comes first; then a prompt loop picks a
 * top and a bottom curve, can narrow the range in segment mode, runs a manual adjustment session,
 * validates the built request and draws the solved slope in one transaction. The ids of each drawn
 * slope go onto an undo stack for this command run, and the Undo keyword removes the newest entry.
 * Settings are saved after every window, mode change or accepted edit, so values and draw mode
 * carry into the next run. A shared CommitProgress is advanced through the draw so a failure
 * caught at the top can name its step, and layers the failed draw created are erased.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;

using System;
using System.Collections.Generic;
using System.Globalization;

using Application = Gssoft.Gscad.ApplicationServices.Core.Application;
using Database = Gssoft.Gscad.DatabaseServices.Database;
using Document = Gssoft.Gscad.ApplicationServices.Document;

using Draw_Slopes;

using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.UI;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// Keeps its helpers as instance fields, so preview, settings store, commit progress and repro
    /// capture live as long as this command object and are shared by every method below.
    /// </summary>
    public sealed class SlopeCommand
    {
        /// <summary>
        /// Cleared at command start and again in the outer finally, so a preview left over from an
        /// earlier or aborted run never stays on screen.
        /// </summary>
        private readonly PreviewOverlay _preview = new PreviewOverlay();
        private readonly JsonSettingsStore _settingsStore = new JsonSettingsStore();
        /// <summary>
        /// Written by Draw through its parameter and read by the failure reporters and
        /// LastFinishingStepSuffix; Reset is called before each draw attempt.
        /// </summary>
        private readonly CommitProgress _commit = new CommitProgress();
        /// <summary>
        /// Filled by Record just before each draw and read by DumpRepro, so a dump can include a
        /// slope whose draw then failed.
        /// </summary>
        private readonly ReproRecorder _repro = new ReproRecorder();

        // The last post-commit finishing call attempted (plugin-process static — one command runs at a time).
        // Set before EVERY attempt by RunFinishingStep, so the failure message can never blame a step that
        // was not the one that threw. CommitProgress tracks the commit INVARIANT (how much work is on the
        // drawing); this names the cosmetic refresh that ran after it.
        private static string _lastFinishingStep = "(none attempted)";

        /// <summary>
        /// Both command names run the same method.
        /// </summary>
        [CommandMethod("GR_DRAWSLOPE")]
        [CommandMethod("DRAWSLOPE")]
        public void RunSlopeCommand()
        {
            // With no active document there is nothing to prompt on, so the command quietly does
            // nothing.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            Editor ed = doc.Editor;
            // Clears first so the try block starts with an empty preview, even when an earlier run
            // ended abnormally.
            _preview.Clear(doc);

            // Lives for the whole command run and is passed down to every Undo path, including the
            // segment picker's callback; it is not persisted, so Undo only reaches slopes drawn in
            // this run.
            var undoStack = new List<SlopeUndoUnit>();

            try
            {
                // Loaded once per run; from here on, stored is replaced by what SaveSettings
                // returns, so each reopened window starts from the latest saved values.
                SlopeSettings stored = LoadSettings();
                DrawMode currentMode = stored.LastDrawMode;

                // Each pass opens the settings window. Delete reopens it, an invalid step reopens
                // it, and a finished drawing loop reopens it; only a result other than true, such
                // as Cancel or closing the window, leaves the command.
                while (true)
                {
                    // A new view model and window are built on every pass, seeded from stored, so
                    // edits made in a cancelled window are not kept in memory.
                    var vm = new SlopeViewModel(stored, new LayerService(), new ColorPickerService(), new DrawingUnitsProvider());
                    var win = new SlopeWindow(vm);
                    bool? result = Application.ShowModalWindow(win);

                    // Saves before result is checked, so the window's values are written even when
                    // the user cancels or asks to delete.
                    stored = SaveSettings(vm, currentMode);

                    // Checked before result, so a delete request is honoured whatever the window
                    // returned; afterwards the window opens again.
                    if (win.IsDeleteRequest)
                    {
                        EditorHelpers.DeleteSelectedObjects(doc);
                        ed.UpdateScreen();
                        ed.Regen();
                        continue;
                    }

                    if (result != true)
                    {
                        break;
                    }

                    // A zero or negative step is rejected before any curve is picked; since stored
                    // already holds it, the reopened window shows the bad value for correction.
                    if (vm.Step <= 0)
                    {
                        ed.WriteMessage("\n[!] Step must be greater than zero.");
                        continue;
                    }

                    // vm and currentMode are passed by ref because the loop can replace the view
                    // model through Settings and change the mode by keyword; the save below writes
                    // those changes.
                    RunDrawingLoop(doc, ed, ref vm, undoStack, ref currentMode);

                    stored = SaveSettings(vm, currentMode);
                }
            }
            catch (Gssoft.Gscad.Runtime.Exception acEx)
            {
                // A user break such as Escape is reported only as a cancel, not as a failure.
                if (acEx.ErrorStatus == ErrorStatus.UserBreak)
                {
                    ed.WriteMessage("\n*Cancel*");
                }
                else
                {
                    // Any other CAD error goes to ReportCadFailure, which uses _commit to say how
                    // far the last draw got.
                    ReportCadFailure(ed, acEx);
                }
            }
            catch (System.Exception ex)
            {
                ReportUnexpectedFailure(ed, ex);
            }
            finally
            {
                // Runs on every exit path: normal break, cancel, or either caught exception.
                _preview.Clear(doc);
            }
        }

        /// <summary>
        /// Developer support command (GR_SLOPEDUMP): writes the slope session recorded so far in this drawing
        /// to a local file the user can send along with a bug report.
        /// </summary>
        [CommandMethod("GR_SLOPEDUMP")]
        public void RunSlopeDumpCommand()
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            DumpRepro(doc.Editor);
        }

        /// <summary>
        /// Shared by the GR_SLOPEDUMP command and the hidden Dump keyword of the top-line prompt.
        /// </summary>
        private void DumpRepro(Editor ed)
        {
            if (_repro.IsEmpty)
            {
                ed.WriteMessage("\nNothing captured yet in this drawing — draw at least one slope, then Dump again.");
                return;
            }

            try
            {
                // Only IO and access errors are turned into a message; any other exception from
                // WriteDump passes to the caller.
                string path = _repro.WriteDump();
                ed.WriteMessage("\nRepro dump written to:");
                ed.WriteMessage("\n  " + path);
                ed.WriteMessage("\nSend this file to the developer to reproduce the captured slopes.");
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                ed.WriteMessage("\n[!] Could not write the repro dump: " + ex.Message);
            }
        }

        private SlopeSettings LoadSettings()
        {
            // Tries three sources in order: saved settings, then a legacy migration, then
            // first-run defaults built from the drawing's units code. The first non-null result
            // wins.
            SlopeSettings? settings = _settingsStore.Load<SlopeSettings>()
                ?? SettingsMigration.TryMigrateLegacy()
                ?? SlopeSettings.ForFirstRun(new DrawingUnitsProvider().InsUnitsCode);

            // Normalize runs on the result of every source, so callers get normalized settings
            // whichever source supplied them.
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Takes the mode separately because the view model does not carry it; the returned object
        /// is what the caller uses to reseed the next window.
        /// </summary>
        private SlopeSettings SaveSettings(SlopeViewModel vm, DrawMode mode)
        {
            SlopeSettings settings = vm.ToSettings();
            settings.LastDrawMode = mode;
            _settingsStore.Save(settings);
            return settings;
        }

        /// <summary>
        /// Repeats top-line selection until the prompt returns something that is neither a keyword
        /// nor an entity; each picked curve leads to one DrawOneSlope call, and the loop then asks
        /// for the next top line.
        /// </summary>
        private void RunDrawingLoop(
            Document doc,
            Editor ed,
            ref SlopeViewModel vm,
            List<SlopeUndoUnit> undoStack,
            ref DrawMode mode)
        {
            while (true)
            {
                // The label follows the perpendicular setting: in TopLine mode the top line is
                // named the alignment, otherwise the target.
                string role = vm.Perpendicular == PerpendicularTo.TopLine ? "ALIGNMENT (stationing)" : "target";

                // The keyword list and current mode are written into the prompt text by hand,
                // which is why AppendKeywordsToMessage is turned off below.
                var options = new PromptEntityOptions(
                    "\nSelect TOP line — " + role + " [Entire/Segment/Settings/Undo] <" + ModeName(mode) + ">: ");
                options.SetRejectMessage("\nOnly Curve type objects allowed!");
                // Passing false admits subclasses too, so any curve type (line, arc, polyline and
                // so on) can be picked.
                options.AddAllowedClass(typeof(Curve), false);
                options.AppendKeywordsToMessage = false;
                options.Keywords.Add("Entire");
                options.Keywords.Add("Segment");
                options.Keywords.Add("Settings", "SETtings", "Settings");
                options.Keywords.Add("Undo");
                // The extra flags make Dump hidden from the keyword list while still accepted when
                // typed.
                options.Keywords.Add("Dump", "Dump", "Dump", false, true);

                PromptEntityResult res = ed.GetEntity(options);

                // Every keyword is handled and then the prompt is shown again, so a keyword never
                // ends the loop.
                if (res.Status == PromptStatus.Keyword)
                {
                    if (res.StringResult == "Settings")
                    {
                        EditSettings(doc, ed, ref vm, mode);
                    }
                    else if (res.StringResult == "Undo")
                    {
                        UndoLastSlope(doc, ed, undoStack);
                    }
                    else if (res.StringResult == "Dump")
                    {
                        DumpRepro(ed);
                    }
                    else
                    {
                        // Only Entire and Segment reach this branch, and ChangeMode maps anything
                        // other than Segment to Entire.
                        ChangeMode(ed, vm, ref mode, res.StringResult);
                    }

                    continue;
                }

                // Cancel, None or an error ends this loop and returns control to the settings
                // window loop.
                if (res.Status != PromptStatus.OK)
                {
                    return;
                }

                DrawOneSlope(doc, ed, vm, res.ObjectId, undoStack, ref mode);
            }
        }

        /// <summary>
        /// Every mode other than Segment is shown as Entire.
        /// </summary>
        private static string ModeName(DrawMode mode) => mode == DrawMode.Segment ? "Segment" : "Entire";

        private void ChangeMode(Editor ed, SlopeViewModel vm, ref DrawMode mode, string keyword)
        {
            // Any keyword other than "Segment" sets Entire; ChangeMode is also called from the
            // segment picker with ModeName output.
            mode = keyword == "Segment" ? DrawMode.Segment : DrawMode.Entire;
            SaveSettings(vm, mode);      // the mode is sticky across files and sessions
            ed.WriteMessage("\nDraw mode: " + ModeName(mode) + ".");
        }

        /// <summary>
        /// Opens the settings window pre-filled with the current values, WITHOUT a top line in hand, so
        /// the settings can be changed before the next line is picked.
        /// Accept saves and keeps drawing; Cancel discards the edits; Delete requests the delete flow.
        /// </summary>
        private void EditSettings(Document doc, Editor ed, ref SlopeViewModel vm, DrawMode mode)
        {
            // Copies the current view model together with the mode, so the window opens with
            // exactly what is in use now.
            SlopeSettings settings = vm.ToSettings();
            settings.LastDrawMode = mode;

            // Works on a separate view model, so the live vm is only replaced when the window is
            // accepted.
            var edited = new SlopeViewModel(settings, new LayerService(), new ColorPickerService(), new DrawingUnitsProvider());
            var win = new SlopeWindow(edited);
            bool? result = Application.ShowModalWindow(win);

            // Delete wins over Accept: the selected objects are deleted and the edits in that
            // window are not taken.
            if (win.IsDeleteRequest)
            {
                EditorHelpers.DeleteSelectedObjects(doc);
                ed.UpdateScreen();
                ed.Regen();
                return;
            }

            if (result == true)
            {
                // Replacing vm through the ref makes the drawing loop use the new settings for the
                // next top line.
                vm = edited;
                SaveSettings(vm, mode);
            }
        }

        /// <summary>
        /// Handles one top-line pick from bottom-line selection to commit. Any return or exception
        /// passes through the outer finally, which removes the overlay and highlights.
        /// </summary>
        private void DrawOneSlope(
            Document doc,
            Editor ed,
            SlopeViewModel vm,
            ObjectId crestId,
            List<SlopeUndoUnit> undoStack,
            ref DrawMode mode)
        {
            // The top line stays highlighted while the bottom line is picked, so the user can see
            // which curve was chosen.
            EditorHelpers.HighlightEntity(crestId, true);

            ObjectId toeId = ObjectId.Null;
            StationingCurveOverlay? alignmentOverlay = null;
            try
            {
                // Receives undoStack and mode because the bottom-line prompt also accepts Undo and
                // mode keywords; a null id means that prompt was cancelled.
                toeId = PromptForBottomLine(doc, ed, vm, crestId, undoStack, ref mode);
                if (toeId.IsNull)
                {
                    return;
                }

                EditorHelpers.HighlightEntity(toeId, true);

                // The alignment curve is the top line in TopLine mode and the bottom line
                // otherwise.
                ObjectId alignmentId = vm.Perpendicular == PerpendicularTo.TopLine ? crestId : toeId;

                // The overlay is built in its own short transaction, committed before anything is
                // written to the drawing.
                using (Transaction prewriteTr = doc.Database.TransactionManager.StartTransaction())
                {
                    alignmentOverlay = new StationingCurveOverlay(prewriteTr, alignmentId, ed, doc);
                    prewriteTr.Commit();
                }

                // The alignment's highlight is switched off once its overlay exists; the other
                // curve stays highlighted.
                EditorHelpers.HighlightEntity(alignmentId, false);

                ed.WriteMessage(
                    vm.Perpendicular == PerpendicularTo.TopLine
                        ? "\nAlignment: TOP line (Perpendicular to Bottom line)."
                        : "\nAlignment: BOTTOM line (Perpendicular to Top line).");

                // Measures the curve that is not the alignment, so the full range runs from 0 to
                // that length; if either object is not a curve it is 0.
                double fullLen = GetStationingLength(doc, vm, crestId, toeId);

                double globalStartDist = 0.0;
                double globalEndDist = fullLen;

                if (mode == DrawMode.Segment)
                {
                    // The non-alignment curve is un-highlighted while the range is picked and
                    // highlighted again in the finally, even when the picker throws.
                    ObjectId stationedId = alignmentId == crestId ? toeId : crestId;
                    EditorHelpers.HighlightEntity(stationedId, false);

                    var modeBefore = mode;
                    RangePickOutcome outcome;
                    try
                    {
                        // The picker can change both range ends and the mode through ref, and can
                        // undo earlier slopes via the callback. The request it gets is built with
                        // the full range and no adjustments.
                        outcome = SegmentRangeSelector.PickRange(
                            doc,
                            ed,
                            crestId,
                            toeId,
                            vm.BuildRequest(globalStartDist, globalEndDist, Array.Empty<AdjustedRange>()),
                            ref globalStartDist,
                            ref globalEndDist,
                            ref mode,
                            performUndo: () => UndoLastSlope(doc, ed, undoStack));
                    }
                    finally
                    {
                        EditorHelpers.HighlightEntity(stationedId, true);
                    }

                    if (mode != modeBefore)
                    {
                        // A mode CHOSEN in the picker (Entire typed there) is sticky exactly as if it
                        // were typed in the selection loop — same rule as ChangeMode: remembered and
                        // written to the settings, so the next command opens straight into it.
                        ChangeMode(ed, vm, ref mode, ModeName(mode));
                    }

                    if (outcome == RangePickOutcome.Cancelled)
                    {
                        return;
                    }

                    // Entire typed in the picker discards any partial range: for a stationed
                    // length of 120, start and end become 0 and 120.
                    if (outcome == RangePickOutcome.SwitchedToEntire)
                    {
                        globalStartDist = 0.0;
                        globalEndDist = fullLen;
                    }
                }

                // Both lists start empty and are filled by the adjustment session; the aliases are
                // only handed on to the repro capture.
                var adjustedRanges = new List<AdjustedRange>();
                var stationedAliases = new List<StationedAlias>();

                // Returning false ends this slope with nothing drawn. The lambda rebuilds the
                // request from the adjustments the session passes in, using the range chosen
                // above.
                if (!ManualAdjustmentSession.Run(
                        doc,
                        ed,
                        _preview,
                        crestId,
                        toeId,
                        adjustedRanges,
                        globalStartDist,
                        globalEndDist,
                        adj => vm.BuildRequest(globalStartDist, globalEndDist, adj),
                        stationedAliases))
                {
                    return;
                }

                // The final request uses the range and adjustments as they stand after the
                // session.
                SlopeRequest request = vm.BuildRequest(globalStartDist, globalEndDist, adjustedRanges);

                // An invalid request prints every issue and draws nothing; Record and Reset are
                // not reached.
                ValidationResult validation = SlopeRequestValidator.Validate(request);
                if (!validation.IsValid)
                {
                    foreach (ValidationIssue issue in validation.Issues)
                    {
                        ed.WriteMessage("\n[!] " + issue.Message);
                    }

                    return;
                }

                // Capture the whole input set BEFORE the draw.
                _repro.Record(ReproRecorder.Capture(doc, crestId, toeId, request, mode, stationedAliases));

                // Reset per session so "previous failure" reports never lie about which step died.
                _commit.Reset();

                // Collects only layers that EnsureLayer newly created, so a rollback never touches
                // layers that already existed.
                var createdLayers = new List<ObjectId>();
                SlopeUndoUnit sessionUnit;

                try
                {
                    // Entering a step before each action means a CAD exception leaves _commit
                    // naming the step that was under way.
                    _commit.Enter(CommitStep.OpeningUndoRecord);
                    using (new UndoRecordScope())
                    {
                        sessionUnit = Draw(doc, request, crestId, toeId, vm, createdLayers, _commit);

                        // Entered inside the using block, so an exception thrown while the scope
                        // is disposed is reported as closing the undo record.
                        _commit.Enter(CommitStep.ClosingUndoRecord);
                    }
                    _commit.Enter(CommitStep.Done);
                }
                catch (Gssoft.Gscad.Runtime.Exception)
                {
                    // Layer table records created by EnsureLayer are removed here, so a failed draw
                    // attempt does not leave new layers behind.
                    RollbackCreatedLayers(doc, ed, createdLayers);
                    // Rethrown after the rollback so the outer handler in RunSlopeCommand still
                    // reports the failure and the cancel case.
                    throw;
                }

                // A draw that wrote nothing, such as when either id is not a curve, adds no undo
                // entry, so Undo never pops an empty unit.
                if (sessionUnit.EntityIds.Count > 0)
                {
                    undoStack.Add(sessionUnit);
                }

                // Finishing calls are COSMETIC: the commit has already succeeded (CommitStep.Done) and
                // the drawing is correct. The command must never report failure for work that is already
                // committed; log what actually failed so the real redraw problem stays visible.
                RunFinishingStep("UpdateScreen", () => ed.UpdateScreen());
                RunFinishingStep("Regen", () => ed.Regen());
            }
            finally
            {
                // Each cleanup goes through RunFinishingStep, which catches and logs, so a failing
                // cleanup can't replace an exception already leaving the try block.
                RunFinishingStep("clear alignment overlay",
                    () => { alignmentOverlay?.Dispose(); });
                RunFinishingStep("un-highlight top line",
                    () => EditorHelpers.HighlightEntity(crestId, false));
                // toeId is still null when the bottom-line prompt was cancelled, and then there is
                // nothing to un-highlight.
                if (!toeId.IsNull)
                {
                    RunFinishingStep("un-highlight bottom line",
                        () => EditorHelpers.HighlightEntity(toeId, false));
                }
            }
        }

        /// <summary>
        /// Runs one post-commit finishing call — overlay clear, un-highlight, screen refresh, regen —
        /// and records it FIRST as the last step attempted, so the failure message can never blame a
        /// cosmetic call that did not throw.
        /// </summary>
        private static void RunFinishingStep(string stepName, Action step)
        {
            // The field is static and is overwritten on each call, so after several steps it names
            // the most recent one.
            _lastFinishingStep = stepName;

            // Both CAD and other exceptions are only logged; neither reaches the caller or the
            // user.
            try
            {
                step();
            }
            catch (Gssoft.Gscad.Runtime.Exception cadEx)
            {
                RibbonDiagnostics.LogOnly(
                    $"Post-commit finishing step '{stepName}' failed on GstarCAD: "
                    + $"ErrorStatus {cadEx.ErrorStatus} ({(int)cadEx.ErrorStatus}). The commit had "
                    + "already succeeded; the drawing is correct and the user was not told.");
            }
            catch (System.Exception ex)
            {
                RibbonDiagnostics.LogOnly(
                    $"Post-commit finishing step '{stepName}' failed on GstarCAD: "
                    + $"{ex.GetType().Name} — {ex.Message}. The commit had already succeeded; the "
                    + "drawing is correct and the user was not told.");
            }
        }

        /// <summary>
        /// Context tail for failure logs/messages. Printed ONLY after a successful commit: before
        /// commit the step name tracks the commit, after it the name is whatever the LAST finishing
        /// step attempted.
        /// </summary>
        private string LastFinishingStepSuffix() =>
            _commit.Current == CommitStep.Done ? $" lastFinishingStep='{_lastFinishingStep}'" : "";

        /// <summary>
        /// Repeats until a curve other than the top line is picked or the prompt ends; Undo and
        /// mode keywords are handled and then the prompt is shown again.
        /// </summary>
        private ObjectId PromptForBottomLine(
            Document doc,
            Editor ed,
            SlopeViewModel vm,
            ObjectId crestId,
            List<SlopeUndoUnit> undoStack,
            ref DrawMode mode)
        {
            while (true)
            {
                string role = vm.Perpendicular == PerpendicularTo.TopLine ? "ALIGNMENT (stationing)" : "target";

                // This prompt offers no Settings or Dump keyword, so settings can't change once a
                // top line is held.
                var options = new PromptEntityOptions(
                    "\nSelect BOTTOM line — " + role + " [Entire/Segment/Undo] <" + ModeName(mode) + ">: ");
                options.SetRejectMessage("\nOnly Curve type objects allowed!");
                options.AddAllowedClass(typeof(Curve), false);
                options.AppendKeywordsToMessage = false;
                options.Keywords.Add("Entire");
                options.Keywords.Add("Segment");
                options.Keywords.Add("Undo");

                PromptEntityResult res = ed.GetEntity(options);

                if (res.Status == PromptStatus.Keyword)
                {
                    if (res.StringResult == "Undo")
                    {
                        UndoLastSlope(doc, ed, undoStack);
                    }
                    else
                    {
                        ChangeMode(ed, vm, ref mode, res.StringResult);
                    }

                    continue;
                }

                // A null id tells DrawOneSlope to stop without drawing.
                if (res.Status != PromptStatus.OK)
                {
                    return ObjectId.Null;
                }

                // Picking the top line again is refused, so the two curves are always different
                // objects.
                if (res.ObjectId == crestId)
                {
                    ed.WriteMessage("\n[!] The BOTTOM line must be a different object than the TOP line — pick again.");
                    continue;
                }

                return res.ObjectId;
            }
        }

        /// <summary>
        /// Uses the simplify tolerance from a throwaway request, so the length is taken from the
        /// same sampled curves the engine will use.
        /// </summary>
        private static double GetStationingLength(Document doc, SlopeViewModel vm, ObjectId crestId, ObjectId toeId)
        {
            double tol = vm.BuildRequest(0, 0, Array.Empty<AdjustedRange>()).SimplifyTolerance;

            using (Transaction lenTr = doc.Database.TransactionManager.StartTransaction())
            {
                // If either object is not a curve, the transaction is still committed and 0 is
                // returned, giving a range of 0 to 0.
                if (lenTr.GetObject(crestId, OpenMode.ForRead) is Curve crest &&
                    lenTr.GetObject(toeId, OpenMode.ForRead) is Curve toe)
                {
                    using var crestSc = new CadSampledCurve(crest, tol);
                    using var toeSc = new CadSampledCurve(toe, tol);
                    // In TopLine mode the bottom line's length is used, otherwise the top line's;
                    // this is always the curve opposite the alignment.
                    double fullLen = vm.Perpendicular == PerpendicularTo.TopLine ? toeSc.Length : crestSc.Length;
                    lenTr.Commit();
                    return fullLen;
                }

                lenTr.Commit();
            }

            return 0.0;
        }

        /// <summary>
        /// Removes only the newest slope. The entry is popped even when some objects could not be
        /// erased, so calling Undo again moves to the slope before.
        /// </summary>
        private static void UndoLastSlope(Document doc, Editor ed, List<SlopeUndoUnit> undoStack)
        {
            if (undoStack.Count == 0)
            {
                ed.WriteMessage("\nNothing to undo — no slopes drawn in this session.");
                return;
            }

            SlopeUndoUnit unit = undoStack[undoStack.Count - 1];
            // Read before the pop, so with 3 slopes the message reads "Undid slope 3 of 3. 2
            // remaining."
            int total = undoStack.Count;
            int blocked = 0;

            using (new UndoRecordScope())
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Each failed erase adds to blocked without stopping the loop, so the other
                // objects are still erased and committed.
                foreach (ObjectId id in unit.EntityIds)
                {
                    if (!TryErase(tr, id))
                    {
                        blocked++;
                    }
                }

                // The group is erased after its members; a null GroupId means no group was created
                // for that slope.
                if (!unit.GroupId.IsNull && !TryErase(tr, unit.GroupId))
                {
                    blocked++;
                }

                tr.Commit();
            }

            undoStack.RemoveAt(undoStack.Count - 1);

            ed.WriteMessage("\nUndid slope " + total + " of " + total + ". " + undoStack.Count + " remaining.");

            // Example: 4 strokes plus a group with one stroke on a locked layer gives blocked = 1;
            // the other 3 strokes and the group are erased.
            if (blocked > 0)
            {
                ed.WriteMessage("\n[!] " + blocked + " object(s) could not be erased (locked layer?) — "
                    + "they remain in the drawing; unlock the layer and erase them manually.");
            }

            ed.UpdateScreen();
            ed.Regen();
        }

        // Returns false when the object could not be erased (locked layer) so the caller can report it —
        // the undo stays usable instead of raising an unhandled eLockedLayer.
        private static bool TryErase(Transaction tr, ObjectId id)
        {
            // Null, invalid or already-erased ids count as success, because nothing is left to
            // remove.
            if (id.IsNull || !id.IsValid || id.IsErased)
            {
                return true;
            }

            try
            {
                tr.GetObject(id, OpenMode.ForWrite).Erase();
                return true;
            }
            catch (Gssoft.Gscad.Runtime.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ensures the needed layers, then opens one transaction in which it samples both curves,
        /// solves, writes strokes, an optional group and an optional hatch, and commits. Every new
        /// id is recorded in the returned unit for Undo.
        /// </summary>
        private static SlopeUndoUnit Draw(
            Document doc,
            SlopeRequest request,
            ObjectId crestId,
            ObjectId toeId,
            SlopeViewModel vm,
            List<ObjectId> createdLayers,
            CommitProgress commit)
        {
            var unit = new SlopeUndoUnit();
            SlopeStyles styles = vm.BuildStyles();

            // Layers are ensured before the transaction opens, and any newly created ids go into
            // createdLayers for a rollback.
            commit.Enter(CommitStep.CreatingLayers);

            // With AutoOrient, cut and fill layers are needed, and the generic layer only if a
            // boundary is built; without it only the generic layer is needed. The hatch below is
            // placed on the generic layer.
            if (request.AutoOrient)
            {
                Report(doc, EnsureLayer(doc, styles.Cut, SlopeStyleDefaults.CutLayerColor, createdLayers));
                Report(doc, EnsureLayer(doc, styles.Fill, SlopeStyleDefaults.FillLayerColor, createdLayers));
                if (request.BuildBoundary)
                {
                    Report(doc, EnsureLayer(doc, styles.Generic, SlopeStyleDefaults.GenericLayerColor, createdLayers));
                }
            }
            else
            {
                Report(doc, EnsureLayer(doc, styles.Generic, SlopeStyleDefaults.GenericLayerColor, createdLayers));
            }

            commit.Enter(CommitStep.OpeningTransaction);
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Strokes and the hatch go into the current space, whether model or paper space.
                var cs = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                // If either id no longer opens as a curve, the empty unit is returned and the
                // transaction is disposed without Commit.
                if (tr.GetObject(crestId, OpenMode.ForRead) is not Curve crest ||
                    tr.GetObject(toeId, OpenMode.ForRead) is not Curve toe)
                {
                    return unit;
                }

                using var crestSc = new CadSampledCurve(crest, request.SimplifyTolerance);
                using var toeSc = new CadSampledCurve(toe, request.SimplifyTolerance);

                // Reported before solving, so the vertex counts appear even when Solve then
                // throws.
                ReportSimplification(doc, request, crestSc, toeSc);

                SlopeResult result = SlopeEngine.Solve(request, crestSc, toeSc);

                // The engine reports when the boundary hit its point cap; the user is told that
                // the coarser boundary was used.
                if (result.Diagnostics.BoundaryDensityCapped)
                {
                    doc.Editor.WriteMessage(
                        "\nBackground mask: the detailed boundary would exceed "
                        + BoundaryBuilder.MaxBoundaryPoints
                        + " points on this geometry — using the station-resolution boundary instead.");
                }

                commit.Enter(CommitStep.AppendingStrokes);
                ObjectIdCollection slopeIds = EntityWriter.WritePrimitives(
                    tr,
                    cs,
                    result.Primitives,
                    styles,
                    request.Is3D);

                // Stroke ids are copied into the unit so Undo can erase them later.
                foreach (ObjectId id in slopeIds)
                {
                    unit.EntityIds.Add(id);
                }

                // A group is only made when the option is on and at least one stroke exists.
                if (vm.GroupObjects && slopeIds.Count > 0)
                {
                    commit.Enter(CommitStep.CreatingGroup);
                    unit.GroupId = EntityWriter.CreateGroup(tr, doc.Database, slopeIds);
                }

                if (request.BuildBoundary)
                {
                    commit.Enter(CommitStep.BuildingMaskHatch);
                    try
                    {
                        // A null id from the writer means no hatch was added, and nothing is
                        // recorded.
                        ObjectId hatchId = EntityWriter.WriteBoundaryHatch(tr, cs, result.Boundary, vm.HatchColor, styles.Generic.LayerName);
                        if (!hatchId.IsNull)
                        {
                            unit.EntityIds.Add(hatchId);
                        }
                    }
                    catch (Gssoft.Gscad.Runtime.Exception hatchEx)
                    {
                        // The background is supplementary — a hatch that cannot be built must not
                        // discard the strokes that were already generated and drawn.
                        doc.Editor.WriteMessage(
                            $"\n[!] Background hatch could not be created ({hatchEx.ErrorStatus}). "
                            + "The slope strokes were drawn without the mask.");
                    }
                }

                // Only this Commit makes the strokes, group and hatch permanent; an exception
                // before it leaves none of them in the drawing.
                commit.Enter(CommitStep.CommittingTransaction);
                tr.Commit();
            }

            return unit;
        }

        private static string? EnsureLayer(Document doc, LayerStyle style, CadColor byLayerCreationColor, List<ObjectId> createdLayers)
        {
            // A null style color falls back to the default creation color given by the caller; the
            // out id is null unless the layer was newly created.
            string? warning = LayerService.EnsureLayerExists(
                doc.Database,
                style.LayerName,
                style.Color ?? byLayerCreationColor,
                out ObjectId newlyCreatedId,
                style.OverrideExisting);

            // Only newly created layers are recorded, so RollbackCreatedLayers never erases a
            // layer the user already had.
            if (!newlyCreatedId.IsNull)
            {
                createdLayers.Add(newlyCreatedId);
            }

            return warning;
        }

        /// <summary>
        /// Three version fields, as in 2.4.1; "?" when the assembly has no version.
        /// </summary>
        internal static string PluginVersion =>
            typeof(SlopeCommand).Assembly.GetName().Version?.ToString(3) ?? "?";

        private void ReportCadFailure(Editor ed, Gssoft.Gscad.Runtime.Exception acEx)
        {
            // Prints the user-facing lines first, then writes a log line with the step, status and
            // message.
            foreach (string line in CommitFailureReport.Compose(
                         _commit.Describe(),
                         acEx.ErrorStatus.ToString(),
                         (int)acEx.ErrorStatus,
                         HostInfo.HostName,
                         PluginVersion,
                         HostInfo.RibbonLogFileName))
            {
                ed.WriteMessage("\n" + line);
            }

            RibbonDiagnostics.LogOnly(
                $"Commit failure: step='{_commit.Describe()}'{LastFinishingStepSuffix()} status={acEx.ErrorStatus} ({(int)acEx.ErrorStatus}) "
                + $"host=GstarCAD v{PluginVersion} message={acEx.Message}");
        }

        /// <summary>
        /// Used for non-CAD exceptions; prints the commit step, the exception type and message, and
        /// the log file name.
        /// </summary>
        private void ReportUnexpectedFailure(Editor ed, System.Exception ex)
        {
            ed.WriteMessage(
                $"\n[!] Smart Slope failed while {_commit.Describe()}: {ex.GetType().Name} — {ex.Message} (host GstarCAD, plugin v{PluginVersion}).");
            ed.WriteMessage("\n    Details were logged to %TEMP%\\SmartSlopeGenerator.ribbon.gstarcad.log — please send that file when reporting this.");

            RibbonDiagnostics.LogOnly($"Commit failure (non-CAD): step='{_commit.Describe()}' {ex}");
        }

        // Post-failure cleanup: layer table records created by the failed draw are erased in a new
        // transaction. Reuse is unaffected: the next attempt re-creates any of these layers that are
        // still missing.
        private static void RollbackCreatedLayers(Document doc, Editor ed, List<ObjectId> createdLayers)
        {
            // An empty list means the failed draw created no layers.
            if (createdLayers.Count == 0)
            {
                return;
            }

            int removed = 0;
            int refused = 0;

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in createdLayers)
                    {
                        // Ids that are null, invalid or already erased are skipped and counted as
                        // neither removed nor refused.
                        if (id.IsNull || !id.IsValid || id.IsErased)
                        {
                            continue;
                        }

                        try
                        {
                            tr.GetObject(id, OpenMode.ForWrite).Erase();
                            removed++;
                        }
                        catch (Gssoft.Gscad.Runtime.Exception)
                        {
                            // Layer zero, the current layer and layers referenced by entities
                            // refuse erase — those stay.
                            refused++;
                        }
                    }

                    tr.Commit();
                }
            }
            catch (Gssoft.Gscad.Runtime.Exception rollbackEx)
            {
                ed.WriteMessage($"\n[!] Could not roll back the layer(s) created by the failed slope ({rollbackEx.ErrorStatus}) — check the layer manager for empty new layers.");
                return;
            }

            if (removed > 0)
            {
                ed.WriteMessage("\nRolled back " + removed + " layer(s) created by the failed slope.");
            }

            if (refused > 0)
            {
                ed.WriteMessage("\n[!] " + refused + " created layer(s) could not be removed — check the layer manager.");
            }
        }

        /// <summary>
        /// A null warning means the layer call had nothing to report.
        /// </summary>
        private static void Report(Document doc, string? warning)
        {
            if (warning != null)
            {
                doc.Editor.WriteMessage("\n[!] " + warning);
            }
        }

        private static void ReportSimplification(Document doc, SlopeRequest request, CadSampledCurve crestSc, CadSampledCurve toeSc)
        {
            // A curve counts as simplified when sampling kept fewer vertices than the source had;
            // a source count of 0 never counts.
            bool crestDense = crestSc.SourceVertexCount > 0 && crestSc.PlanVertexCount < crestSc.SourceVertexCount;
            bool toeDense = toeSc.SourceVertexCount > 0 && toeSc.PlanVertexCount < toeSc.SourceVertexCount;
            // If at least one curve was simplified, both curves' counts are printed. Example:
            // crest 1200 -> 300 and toe 40 -> 40 prints both pairs.
            if (!crestDense && !toeDense)
            {
                return;
            }

            // Invariant culture keeps a decimal point in the tolerance; "0.###" prints 0.12345 as
            // 0.123 and 0.05 as 0.05.
            doc.Editor.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                "\nCrest simplified {0} -> {1} vertices, toe {2} -> {3} (tolerance {4:0.###} drawing units, in memory only — your curves are untouched).",
                crestSc.SourceVertexCount,
                crestSc.PlanVertexCount,
                toeSc.SourceVertexCount,
                toeSc.PlanVertexCount,
                request.SimplifyTolerance));
        }
    }
}
