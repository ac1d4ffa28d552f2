using System;
using System.Collections.Generic;
using SmartSlopeGenerator.Engine;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Internal;
using Gi = Gssoft.Gscad.GraphicsInterface;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// One user-facing slope draw = one unit: the entities committed for the
    /// slope plus their group.
    /// </summary>
    internal sealed class SlopeUndoUnit
    {
        /// <summary>
        /// These are the handles erased as one unit when this slope is undone.
        /// </summary>
        public List<ObjectId> EntityIds { get; } = new List<ObjectId>();
        public ObjectId GroupId { get; set; } = ObjectId.Null;
    }

    /// <summary>
    /// Brackets one slope's work in GstarCAD begin/end undo marks, so each
    /// slope becomes its own undo step.
    /// </summary>
    internal sealed class UndoRecordScope : IDisposable
    {
        // One-way circuit breaker: a host that rejects the marks is not probed
        // again for the rest of the session.
        private static bool _undoMarksUnavailable;
        /// <summary>
        /// This guard makes Dispose run only once, so a repeated Dispose never writes a second end
        /// mark.
        /// </summary>
        private bool _closed;

        public UndoRecordScope()
        {
            // Begin is set in the constructor, so a using block brackets exactly the slope's work.
            TrySetUndoMark(begin: true);
        }

        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            TrySetUndoMark(begin: false);
        }

        private static void TrySetUndoMark(bool begin)
        {
            // Once the flag is set, both begin and end are skipped. An unmatched pair can
            // therefore never be written after a failure.
            if (_undoMarksUnavailable)
                return;
            try
            {
                Utils.SetUndoMark(begin);
            }
            catch (Gssoft.Gscad.Runtime.Exception x)
            {
                _undoMarksUnavailable = true;
                RibbonDiagnostics.LogOnly($"SetUndoMark({(begin ? "begin" : "end")}) failed on GstarCAD: {x.ErrorStatus} — per-slope undo records disabled for this session.");
                RibbonDiagnostics.Report("Smart Slope Generator: one undo step may cover several slopes in this session.");
            }
        }
    }

    /// <summary>
    /// The range picker's transient guidance: the sampled stationing curve,
    /// drawn once over its whole length as a colored constant-width polyline
    /// held by the TransientManager. Its width follows the view (about four
    /// screen pixels) and is refreshed on ViewChanged; Dispose erases it.
    /// </summary>
    internal sealed class StationingCurveOverlay : IDisposable
    {
        private const short OverlayColorIndex = 6;
        private const double TargetOnScreenPixels = 4.0;
        private const int SampleCount = 128;

        private readonly Editor _ed;
        private readonly Document _doc;
        private readonly double _planLength;
        private Polyline? _ghost;
        private bool _shown;

        public StationingCurveOverlay(Transaction tr, ObjectId stationingCurveId, Editor ed, Document doc)
        {
            _ed = ed;
            _doc = doc;
            Curve curve = (Curve)tr.GetObject(stationingCurveId, OpenMode.ForRead);
            Polyline ghost = new Polyline();
            using (var sampled = new CadSampledCurve(curve, 0.0))
            {
                _planLength = sampled.Length;
                for (int i = 0; i < SampleCount; i++)
                {
                    // This spreads 128 points evenly from 0 to Length. The last point is pulled
                    // 1e-9 inside the end, so it stays in range.
                    double distance = Math.Min(sampled.Length * i / (SampleCount - 1), sampled.Length - 1e-9);
                    Pt3 p = sampled.PointAtDistance(distance);
                    ghost.AddVertexAt(i, new Point2d(p.X, p.Y), 0.0, 0.0, 0.0);
                }
            }
            ghost.ColorIndex = OverlayColorIndex;
            ghost.ConstantWidth = ComputeViewScaledWidth();
            _ghost = ghost;
            // The empty collection targets all viewports.
            Gi.TransientManager.CurrentTransientManager.AddTransient(_ghost, Gi.TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
            _shown = true;
            // Subscribed after the transient is added, so the handler always has a shown ghost to
            // update.
            _doc.ViewChanged += OnViewChanged;
        }

        private double ComputeViewScaledWidth()
        {
            try
            {
                double viewSize = (double)Application.GetSystemVariable("VIEWSIZE");
                Point2d screenSize = (Point2d)Application.GetSystemVariable("SCREENSIZE");
                // VIEWSIZE is the view height in drawing units, so dividing by the screen height
                // in pixels gives units per pixel. For example, 400 / 800 × 4 = 2 units wide.
                if (viewSize > 0.0 && screenSize.Y > 0.0)
                    return viewSize / screenSize.Y * TargetOnScreenPixels;
            }
            catch (Gssoft.Gscad.Runtime.Exception)
            {
                // system variables unavailable: fall back to a length-based width
            }
            // For example, a 2000-unit curve gives a width of 5. The 1e-6 floor keeps a
            // zero-length curve from getting zero width.
            return Math.Max(_planLength / 400.0, 1e-6);
        }

        private void OnViewChanged(object sender, EventArgs e)
        {
            if (_ghost == null)
                return;
            try
            {
                _ghost.ConstantWidth = ComputeViewScaledWidth();
                Gi.TransientManager.CurrentTransientManager.UpdateTransient(_ghost, new IntegerCollection());
            }
            catch (Gssoft.Gscad.Runtime.Exception)
            {
                // display-only: keep the previous width
            }
        }

        public void Dispose()
        {
            if (_ghost == null)
                return;
            // Unsubscribe happens first, so a view change during erase cannot update a ghost that
            // is being disposed.
            _doc.ViewChanged -= OnViewChanged;
            if (_shown)
            {
                try
                {
                    Gi.TransientManager.CurrentTransientManager.EraseTransient(_ghost, new IntegerCollection());
                }
                catch (Gssoft.Gscad.Runtime.Exception x)
                {
                    _ed.WriteMessage($"\n[!] Could not remove the range highlight ({x.ErrorStatus}). It is display-only — run REGEN to clear it.");
                }
            }
            _ghost.Dispose();
            _ghost = null;
        }
    }
}
