/*
 * Captures what the slope engine was given: the request, the station range, the manual fits and
 * the geometry of both curves. Capture is static and reads the drawing in its own transaction.
 * Record appends its result to this instance's list. WriteDump serializes a copy of that list,
 * with a UTC timestamp, into a new JSON file in the temp folder. Nothing in this class removes an
 * iteration, so each dump holds every iteration recorded so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using SmartSlopeGenerator.Engine;
using SmartSlopeGenerator.UI;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>The engine inputs captured in this drawing, written out as a repro dump on request.</summary>
    internal sealed class ReproRecorder
    {
        /// <summary>Curves with no vertex model are sampled at this many points.</summary>
        private const int SampledVertexCount = 256;

        /// <summary>
        /// Iterations in the order Record received them; Record is the only writer.
        /// </summary>
        private readonly List<ReproIteration> _iterations = new List<ReproIteration>();

        public bool IsEmpty => _iterations.Count == 0;

        public void Record(ReproIteration iteration) => _iterations.Add(iteration);

        /// <summary>Writes every captured iteration to a new file in the temp folder and returns its path.</summary>
        public string WriteDump()
        {
            // One UTC instant feeds both the dump's DumpedAtUtc and the file name, so the two
            // agree.
            DateTime now = DateTime.UtcNow;
            // The list is copied, so a Record call after this point does not change the dump being
            // written.
            var dump = new ReproDump
            {
                DumpedAtUtc = now.ToString("o", CultureInfo.InvariantCulture),
                Iterations = new List<ReproIteration>(_iterations),
            };
            // The name is the time to the second plus the first 8 hex digits of a fresh GUID, so
            // two dumps written in the same second still get different file names.
            string path = Path.Combine(Path.GetTempPath(),
                "SmartSlopeGenerator.repro." + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
            // File errors are not caught here; they reach the caller.
            File.WriteAllText(path, ReproDumpWriter.Write(dump));
            return path;
        }

        /// <summary>
        /// The crest and toe ids must open as Curve, or the cast below throws. The request, range
        /// and fits are filled in before any geometry is read.
        /// </summary>
        public static ReproIteration Capture(
            Document doc, ObjectId crestId, ObjectId toeId, SlopeRequest request, DrawMode mode, IReadOnlyList<StationedAlias> aliases)
        {
            // With TopLine stationing the stations are measured on the toe. That drives both
            // StationsOf and how each alias is split into crest and toe values.
            bool toeStationed = request.Perpendicular == PerpendicularTo.TopLine;
            // DrawMode.Segment is written as "Custom" and any other mode as "Entire". A null
            // ACADVER value becomes an empty string.
            var iteration = new ReproIteration
            {
                CapturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Environment = new ReproEnvironment
                {
                    PluginVersion = SlopeCommand.PluginVersion,
                    InsUnitsCode = new DrawingUnitsProvider().InsUnitsCode,
                    HostProduct = HostInfo.HostName,
                    HostVersion = Convert.ToString(Application.GetSystemVariable("ACADVER"), CultureInfo.InvariantCulture) ?? "",
                },
                Request = ReproRequest.From(request),
                Range = new ReproRange
                {
                    StartStation = request.StartDistance,
                    EndStation = request.EndDistance,
                    DrawMode = mode == DrawMode.Segment ? "Custom" : "Entire",
                    StationsOf = toeStationed ? "Toe" : "Crest",
                },
                // Stored on crest and toe the way ManualRangeBuilder stores the stationed and the other line.
                AdjustmentsAsCreated = aliases.Select(a => toeStationed
                    ? new ReproAdjustedRange { StartToe = a.StationedStart, EndToe = a.StationedEnd, StartCrest = a.OtherStart, EndCrest = a.OtherEnd }
                    : new ReproAdjustedRange { StartCrest = a.StationedStart, EndCrest = a.StationedEnd, StartToe = a.OtherStart, EndToe = a.OtherEnd })
                    .ToList(),
            };

            // Only reads happen here; the commit simply ends the transaction.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                iteration.Crest = CaptureCurve((Curve)tr.GetObject(crestId, OpenMode.ForRead), request.SimplifyTolerance);
                iteration.Toe = CaptureCurve((Curve)tr.GetObject(toeId, OpenMode.ForRead), request.SimplifyTolerance);
                tr.Commit();
            }
            return iteration;
        }

        /// <summary>The curve's own vertices where it has them, else points sampled along it.</summary>
        private static ReproCurve CaptureCurve(Curve curve, double simplifyTolerance)
        {
            // The sampled curve supplies just IsClosed and its Length, stored as
            // ProjectedPlanLength. It is disposed when the method returns.
            using var sampled = new CadSampledCurve(curve, simplifyTolerance);
            var points = new List<Gssoft.Gscad.Geometry.Point3d>();
            // The flag stays true for lines, polylines and simple 3D polylines, and turns false
            // only in the sampled default case.
            bool exact = true;
            switch (curve)
            {
                case Line line:
                    points.Add(line.StartPoint);
                    points.Add(line.EndPoint);
                    break;
                case Polyline pline:
                    // Polyline vertices sit at the integer parameters 0 to NumberOfVertices - 1,
                    // so a closed polyline's start point is not repeated.
                    for (int i = 0; i < pline.NumberOfVertices; i++) points.Add(pline.GetPointAtParameter(i));
                    break;
                // Worked example: StartParam 0 and EndParam 4 give 5 points when the polyline is
                // open, and 4 points when it is closed.
                case Polyline3d pl3 when pl3.PolyType == Poly3dType.SimplePoly:
                    // As in CadSampledCurve: a closed simple 3D polyline repeats its start at EndParam.
                    int n = (int)Math.Round(pl3.EndParam - pl3.StartParam) + (pl3.Closed ? 0 : 1);
                    for (int i = 0; i < n; i++) points.Add(pl3.GetPointAtParameter(pl3.StartParam + i));
                    break;
                default:
                    exact = false;
                    // The 256 points are spread evenly by distance, and both ends are included.
                    // For a length of 510, i = 0 gives 0, each step adds 510 / 255 = 2, and i =
                    // 255 gives 510.
                    double length = curve.GetDistanceAtParameter(curve.EndParam);
                    for (int i = 0; i < SampledVertexCount; i++)
                        points.Add(curve.GetPointAtDist(length * i / (SampledVertexCount - 1)));
                    break;
            }

            // CurveType is the runtime type's short name, such as Polyline.
            return new ReproCurve
            {
                CurveType = curve.GetType().Name,
                IsClosed = sampled.IsClosed,
                Vertices = points.Select(p => new ReproVertex { X = p.X, Y = p.Y, Z = p.Z }).ToList(),
                VerticesAreExact = exact,
                ProjectedPlanLength = sampled.Length,
            };
        }
    }
}
