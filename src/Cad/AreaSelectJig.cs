/*
 * Runs an interactive drag that previews slope stations between a fixed start point and the
 * cursor. Sampler reads each cursor position or a keyword. WorldDraw projects both points onto one
 * of the two sampled curves to get a distance range, solves a copy of the base request over that
 * range, and draws one temporary line per station. A keyword ends the drag as a cancel and is left
 * in RequestedModeKeyword for the caller to inspect. Dispose releases the two sampled curves the
 * jig owns.
 */
using System;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.Cad
{
    internal sealed class AreaSelectJig : DrawJig, IDisposable
    {
        /// <summary>
        /// Both curves are sampled once, at construction, with the request's simplify tolerance,
        /// and every redraw reuses them.
        /// </summary>
        private readonly CadSampledCurve _crest;
        private readonly CadSampledCurve _toe;
        private readonly Point3d _startPt;
        private readonly SlopeRequest _baseRequest;

        /// <summary>
        /// Starts at the start point, so a first sample at that same point reports NoChange.
        /// </summary>
        private Point3d _currentPt;

        public Point3d CurrentMousePoint => _currentPt;
        public string? RequestedModeKeyword { get; set; }

        public AreaSelectJig(Curve crest, Curve toe, Point3d startPt, SlopeRequest baseRequest)
        {
            _crest = new CadSampledCurve(crest, baseRequest.SimplifyTolerance);
            _toe = new CadSampledCurve(toe, baseRequest.SimplifyTolerance);
            _startPt = startPt;
            _currentPt = startPt;
            _baseRequest = baseRequest;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opts = new JigPromptPointOptions("\nSelect End Point for Area [Entire/Segment]: ");
            opts.Keywords.Add("Entire");
            opts.Keywords.Add("Segment");

            var res = prompts.AcquirePoint(opts);
            if (res.Status == PromptStatus.Keyword)
            {
                RequestedModeKeyword = res.StringResult;
                // A keyword ends the drag with the same Cancel status as an abort; the caller
                // tells the two apart by reading RequestedModeKeyword.
                return SamplerStatus.Cancel;
            }

            if (res.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // Moves under 0.001 drawing units count as no change, which skips a redraw and the
            // engine solve it would trigger.
            if (_currentPt.DistanceTo(res.Value) < 0.001) return SamplerStatus.NoChange;

            _currentPt = res.Value;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(Gssoft.Gscad.GraphicsInterface.WorldDraw draw)
        {
            // Distances are measured along the toe when slopes are perpendicular to the top line,
            // otherwise along the crest. For example, a start point projecting 10 units along and
            // a cursor projecting 35 units along give StartDistance 10 and EndDistance 35.
            var previewCurve = _baseRequest.Perpendicular == PerpendicularTo.TopLine ? _toe : _crest;
            double startDist = previewCurve.DistanceAtPoint(GeoBridge.FromCad(_startPt));
            double endDist = previewCurve.DistanceAtPoint(GeoBridge.FromCad(_currentPt));

            // The with expression builds a new request, so the base request stays the same from
            // one redraw to the next.
            SlopeRequest previewReq = _baseRequest with { StartDistance = startDist, EndDistance = endDist };
            // A request that fails validation draws nothing, but still returns true so the drag
            // goes on.
            if (!SlopeRequestValidator.Validate(previewReq).IsValid) return true;

            foreach (StationSample s in SlopeEngine.SolveSamples(previewReq, _crest, _toe))
            {
                // In 2D mode both ends are flattened to Z = 0.
                Pt3 crest = previewReq.Is3D ? s.Crest3D : new Pt3(s.Crest3D.X, s.Crest3D.Y, 0);
                Pt3 toe = previewReq.Is3D ? s.Toe3D : new Pt3(s.Toe3D.X, s.Toe3D.Y, 0);

                // Each line is drawn only as transient graphics and disposed straight away; it is
                // never added to the database.
                using (var line = new Line(GeoBridge.ToCad(crest), GeoBridge.ToCad(toe)))
                {
                    draw.Geometry.Draw(line);
                }
            }
            return true;
        }

        public void Dispose()
        {
            _crest.Dispose();
            _toe.Dispose();
        }
    }
}
