/*
 * CommitProgress records which commit step is in flight and turns a step into a readable phrase,
 * while CommitFailureReport turns a failure into the lines of a user-facing message. Enter moves
 * the tracker to a step and Reset returns it to NotStarted. Describe's phrases are worded to
 * follow "failed while", which is the slot Compose fills with its stepDescription argument.
 * Compose always yields a headline and a log-file line, with a geometry hint between them only for
 * a few error statuses.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SmartSlopeGenerator.Abstractions
{
    public sealed class CommitProgress
    {
        /// <summary>
        /// Holds the last step passed to Enter; Reset puts it back to NotStarted.
        /// </summary>
        public CommitStep Current { get; private set; }

        public void Enter(CommitStep step)
        {
            Current = step;
        }

        public void Reset()
        {
            Current = CommitStep.NotStarted;
        }

        public string Describe()
        {
            return Describe(Current);
        }

        /// <summary>
        /// Any value outside the listed cases, such as an integer cast to CommitStep, falls to the
        /// default phrase instead of throwing.
        /// </summary>
        public static string Describe(CommitStep step)
        {
            switch (step)
            {
                case CommitStep.NotStarted: return "preparing the slope (no commit was in flight)";
                case CommitStep.OpeningUndoRecord: return "opening the per-slope undo record (SetUndoMark begin)";
                case CommitStep.CreatingLayers: return "resolving or creating the output layer";
                case CommitStep.OpeningTransaction: return "locking the document and opening the write transaction";
                case CommitStep.AppendingStrokes: return "appending the slope strokes to model space";
                case CommitStep.CreatingGroup: return "creating the entity group";
                case CommitStep.BuildingMaskHatch: return "building the background mask hatch";
                case CommitStep.CommittingTransaction: return "committing the write transaction";
                case CommitStep.ClosingUndoRecord: return "closing the per-slope undo record (SetUndoMark end)";
                case CommitStep.Done: return "finishing (the commit itself had already completed)";
                default: return "an unknown stage";
            }
        }
    }

    public static class CommitFailureReport
    {
        /// <summary>
        /// The set ignores case, so a status name such as "invalidinput" still triggers the hint.
        /// </summary>
        private static readonly HashSet<string> GeometryHintStatuses = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "InvalidInput", "DegenerateGeometry", "GeneralModelingFailure"
        };

        public static IReadOnlyList<string> Compose(string stepDescription, string errorStatusName, int errorStatusValue, string hostName, string pluginVersion, string logFileName)
        {
            var lines = new List<string>();
            // The invariant culture keeps the status value and the rest of the headline formatted
            // the same whatever the machine's locale is.
            lines.Add(string.Format(CultureInfo.InvariantCulture, "[!] Smart Slope failed while {0}: ErrorStatus {1} ({2}) — host {3}, plugin v{4}.",
                stepDescription, errorStatusName, errorStatusValue, hostName, pluginVersion));

            // Statuses outside the set produce a two-line report; statuses in the set add this
            // third, hedged line.
            if (GeometryHintStatuses.Contains(errorStatusName))
                lines.Add("    Hint: this status CAN be caused by self-intersecting or zero-length segments in the picked lines — worth checking, but not certain.");

            // %TEMP% is written as literal text here and is not expanded, so the reader sees the
            // variable name and not a resolved path.
            lines.Add("    Details were logged to %TEMP%\\" + logFileName + " — please send that file when reporting this.");
            return lines;
        }
    }
}
