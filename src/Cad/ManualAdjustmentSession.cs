using System;
using System.Collections.Generic;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// One manual fit as the user entered it, in the stationing's terms: stations on the stationed line (the crest
    /// for BottomLine, the toe for TopLine) and on the other line, before ManualRangeBuilder clamps and splits them.
    /// </summary>
    internal sealed record StationedAlias(
        double StationedStart,
        double StationedEnd,
        double OtherStart,
        double OtherEnd,
        bool CrossesSeam);

    /// <summary>
    /// Refines the crest-to-toe mapping on the command line over a live preview: each fit maps a stretch of the
    /// stationed line onto a stretch of the other line.
    /// </summary>
    internal static class ManualAdjustmentSession
    {
        /// <summary>True when the user accepts (Enter); false on Escape, and nothing is drawn.</summary>
        public static bool Run(
            Document doc,
            Editor ed,
            PreviewOverlay preview,
            ObjectId crestId,
            ObjectId toeId,
            List<AdjustedRange> adjustedRanges,
            double globalStartDist,
            double globalEndDist,
            Func<IReadOnlyList<AdjustedRange>, SlopeRequest> buildRequest,
            List<StationedAlias> stationedAliases)
        {
            SlopeRequest baseRequest = buildRequest(adjustedRanges);
            PerpendicularTo stationing = baseRequest.Perpendicular;
            // How many ranges each fit added, so Undo takes back a seam-split fit whole.
            var fitSizes = new Stack<int>();

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                if (tr.GetObject(crestId, OpenMode.ForRead) is not Curve crest ||
                    tr.GetObject(toeId, OpenMode.ForRead) is not Curve toe)
                {
                    tr.Commit();
                    return false;
                }

                using var crestSc = new CadSampledCurve(crest, baseRequest.SimplifyTolerance);
                using var toeSc = new CadSampledCurve(toe, baseRequest.SimplifyTolerance);
                bool toeStationed = stationing == PerpendicularTo.TopLine;
                CadSampledCurve stationed = toeStationed ? toeSc : crestSc;
                CadSampledCurve other = toeStationed ? crestSc : toeSc;
                string stationedName = toeStationed ? "BOTTOM" : "TOP";
                string otherName = toeStationed ? "TOP" : "BOTTOM";

                try
                {
                    while (true)
                    {
                        preview.Show(doc, buildRequest(adjustedRanges), crestSc, toeSc);

                        var options = new PromptKeywordOptions("\nRefine the crest-to-toe mapping [Fit/Undo] <Accept>: ");
                        options.AppendKeywordsToMessage = false;
                        options.AllowNone = true;
                        options.Keywords.Add("Fit");
                        options.Keywords.Add("Undo");
                        PromptResult res = ed.GetKeywords(options);

                        if (res.Status == PromptStatus.None)
                        {
                            tr.Commit();
                            return true;
                        }
                        if (res.Status != PromptStatus.OK)
                        {
                            tr.Commit();
                            return false;
                        }

                        if (res.StringResult == "Undo")
                        {
                            if (fitSizes.Count == 0)
                            {
                                ed.WriteMessage("\nNothing to undo — no fit entered yet.");
                                continue;
                            }
                            adjustedRanges.RemoveRange(adjustedRanges.Count - fitSizes.Peek(), fitSizes.Pop());
                            stationedAliases.RemoveAt(stationedAliases.Count - 1);
                            continue;
                        }

                        // A cancelled pick abandons this fit and returns to the prompt.
                        if (!TryPickStation(ed, stationed, "\nFit: start point on the " + stationedName + " line: ", out double alignStart) ||
                            !TryPickStation(ed, stationed, "\nFit: end point on the " + stationedName + " line: ", out double alignEnd) ||
                            !TryPickStation(ed, other, "\nFit: start point on the " + otherName + " line: ", out double targetStart) ||
                            !TryPickStation(ed, other, "\nFit: end point on the " + otherName + " line: ", out double targetEnd))
                        {
                            continue;
                        }

                        // As in SegmentRangeSelector: picks more than half a closed line apart run over its seam.
                        bool crossesSeam = stationed.IsClosed && Math.Abs(alignStart - alignEnd) > stationed.Length / 2.0;
                        IReadOnlyList<AdjustedRange> ranges = ManualRangeBuilder.Build(
                            stationing, alignStart, alignEnd, targetStart, targetEnd,
                            stationed.Length, stationed.IsClosed, other.Length, other.IsClosed, crossesSeam);
                        adjustedRanges.AddRange(ranges);
                        fitSizes.Push(ranges.Count);
                        stationedAliases.Add(new StationedAlias(alignStart, alignEnd, targetStart, targetEnd, crossesSeam));
                    }
                }
                finally
                {
                    preview.Clear(doc);
                }
            }
        }

        private static bool TryPickStation(Editor ed, CadSampledCurve curve, string message, out double station)
        {
            PromptPointResult res = ed.GetPoint(new PromptPointOptions(message));
            station = res.Status == PromptStatus.OK ? curve.DistanceAtPoint(GeoBridge.FromCad(res.Value)) : 0.0;
            return res.Status == PromptStatus.OK;
        }
    }
}
