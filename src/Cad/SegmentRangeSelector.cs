/*
 * Runs the Segment-mode range pick inside one transaction that reads the crest and toe curves and
 * is committed before every return. A keyword-aware start-point prompt loops until it gets a
 * point, Entire or a cancel. The start chainage is then measured on the chosen alignment, and an
 * AreaSelectJig drag loop supplies the end point. Undo is handed to the caller's performUndo
 * callback. Results flow back through the ref distances and mode, together with the returned
 * RangePickOutcome.
 */
using System;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.UI;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.DatabaseServices;

namespace SmartSlopeGenerator.Cad
{
    // Smart Slope's start/end picking on one alignment curve: the start is a
    // point prompt, the end a MOUSE-DRIVEN jig. The alignment is the bottom line
    // when ticks run perpendicular to the top line, else the top line.
    // The picked distances are put in chainage order, except on a closed
    // alignment when the two picks lie more than half its length apart (the
    // range then runs over the seam in pick order).
    internal static class SegmentRangeSelector
    {
        /// <summary>
        /// Each distance is written only after its own pick succeeds, and mode changes only when
        /// Entire is chosen, so callers should treat the distances as a picked range only on
        /// RangePicked.
        /// </summary>
        public static RangePickOutcome PickRange(
            Document doc,
            Editor ed,
            ObjectId crestId,
            ObjectId toeId,
            SlopeRequest baseRequest,
            ref double globalStartDist,
            ref double globalEndDist,
            ref DrawMode mode,
            Action performUndo)
        {
            // Chooses the alignment used for chainage below and the wording of the guidance
            // message.
            bool perpToTop = baseRequest.Perpendicular == PerpendicularTo.TopLine;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Curve? crest = tr.GetObject(crestId, OpenMode.ForRead) as Curve;
                Curve? toe = tr.GetObject(toeId, OpenMode.ForRead) as Curve;
                // If either object does not cast to Curve, the pick ends as Cancelled without any
                // prompt.
                if (crest == null || toe == null)
                {
                    tr.Commit();
                    return RangePickOutcome.Cancelled;
                }

                // Both curves are sampled with the request's simplify tolerance, and one of them
                // becomes the alignment at the start pick.
                using (var crestSampled = new CadSampledCurve(crest, baseRequest.SimplifyTolerance))
                using (var toeSampled = new CadSampledCurve(toe, baseRequest.SimplifyTolerance))
                {
                    ed.WriteMessage(perpToTop
                        ? "\nPick the range along the highlighted ALIGNMENT (BOTTOM line)."
                        : "\nPick the range along the highlighted ALIGNMENT (TOP line).");

                    PromptPointResult startPt;
                    while (true)
                    {
                        PromptPointOptions startOptions = new PromptPointOptions("\nSelect Start Point on the highlighted alignment [Entire/Segment/Undo]: ");
                        startOptions.AllowNone = false;
                        // The prompt text already lists the keywords in brackets, so they are not
                        // appended a second time.
                        startOptions.AppendKeywordsToMessage = false;
                        startOptions.Keywords.Add("Entire");
                        startOptions.Keywords.Add("Segment");
                        startOptions.Keywords.Add("Undo");
                        startPt = ed.GetPoint(startOptions);

                        // Segment and Undo both issue the prompt again; only Entire leaves the
                        // loop early.
                        if (startPt.Status == PromptStatus.Keyword)
                        {
                            if (startPt.StringResult == "Entire")
                            {
                                mode = DrawMode.Entire;
                                tr.Commit();
                                return RangePickOutcome.SwitchedToEntire;
                            }

                            if (startPt.StringResult == "Undo")
                            {
                                // The caller's callback carries out the undo, and then the start
                                // point is asked for again.
                                performUndo();
                            }
                            else
                            {
                                ed.WriteMessage("\nDraw mode: Segment.");
                            }
                            continue;
                        }
                        break;
                    }

                    // Any non-point result left after the loop, such as Esc, cancels the pick.
                    if (startPt.Status != PromptStatus.OK)
                    {
                        tr.Commit();
                        return RangePickOutcome.Cancelled;
                    }

                    ISampledCurve alignment = perpToTop ? toeSampled : crestSampled;
                    globalStartDist = alignment.DistanceAtPoint(GeoBridge.FromCad(startPt.Value));

                    try
                    {
                        using (AreaSelectJig jig = new AreaSelectJig(crest, toe, startPt.Value, baseRequest))
                        {
                            // The Segment keyword re-enters the drag.
                            PromptResult res;
                            while (true)
                            {
                                // Cleared before each drag so that a keyword from the previous
                                // pass cannot be read again.
                                jig.RequestedModeKeyword = null;
                                res = ed.Drag(jig);
                                if (jig.RequestedModeKeyword == "Entire")
                                {
                                    mode = DrawMode.Entire;
                                    tr.Commit();
                                    return RangePickOutcome.SwitchedToEntire;
                                }
                                if (jig.RequestedModeKeyword == "Segment")
                                {
                                    ed.WriteMessage("\nDraw mode: Segment.");
                                    continue;
                                }
                                break;
                            }

                            // Any drag that ends without a mode keyword and is not OK ends as
                            // Cancelled.
                            if (res.Status != PromptStatus.OK)
                            {
                                tr.Commit();
                                return RangePickOutcome.Cancelled;
                            }

                            // The end is read from the jig's last mouse point rather than from the
                            // drag result.
                            globalEndDist = alignment.DistanceAtPoint(GeoBridge.FromCad(jig.CurrentMousePoint));

                            // Chainage order, unless a closed alignment's range
                            // runs over the seam.
                            if (!alignment.IsClosed || !(Math.Abs(globalStartDist - globalEndDist) > alignment.Length / 2.0))
                            {
                                // Example with alignment length 100: picks 30 then 10 become 10 to
                                // 30. On a closed alignment, picks 90 then 10 differ by 80, which
                                // is over 50, so they stay 90 to 10 across the seam.
                                if (globalStartDist > globalEndDist)
                                {
                                    double swap = globalStartDist;
                                    globalStartDist = globalEndDist;
                                    globalEndDist = swap;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the jig is reported and cancels the pick, and the
                        // transaction is still committed before returning.
                        ed.WriteMessage($"\n[!] Segment selection failed ({ex.Message}). Nothing was drawn — please try again.");
                        tr.Commit();
                        return RangePickOutcome.Cancelled;
                    }
                }

                // The success path commits too, as every early return above does.
                tr.Commit();
            }
            return RangePickOutcome.RangePicked;
        }
    }
}
