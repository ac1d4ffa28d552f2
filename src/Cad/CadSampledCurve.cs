using System;
using System.Collections.Generic;
using System.Globalization;
using SmartSlopeGenerator.Engine;
using GcDb = Gssoft.Gscad.DatabaseServices;
using GcGeom = Gssoft.Gscad.Geometry;
using GcRt = Gssoft.Gscad.Runtime;
using Pt3 = SmartSlopeGenerator.Engine.Pt3;

namespace SmartSlopeGenerator.Cad;

/// <summary>
/// Sampled curve backed by the flattened XY projection of a CAD curve. Station and point queries are answered from a
/// station chain built once from the projection's vertices; curved spans are tessellated, straight spans contribute
/// their vertices only.
/// </summary>
internal sealed class CadSampledCurve : ISampledCurve, IDisposable
{
    // Query-model chord tolerance, relative to the curve length.
    private const double QueryChordToleranceFraction = 0.000001;

    /// <summary>Vertices of the simplified plan projection (equals SourceVertexCount when nothing was simplified).</summary>
    public int PlanVertexCount { get; }

    /// <summary>Drops the elevation of a point.</summary>
    private static Pt3 Flatten(Pt3 p) => new(p.X, p.Y, 0);

    private readonly GcDb.Curve _source;
    private readonly GcDb.Curve _projection;
    // Vertex stations and points of the projection, captured once per instance.
    private double[]? _vertexStations;           // station of each vertex
    private Pt3[]? _vertexPoints;                // flattened points of those vertices
    private bool[]? _segmentIsCurved;            // true where the span is a bulged (arc) segment
    private bool _vertexModelResolved;

    public CadSampledCurve(GcDb.Curve source, double simplifyTolerance = 0.0)
    {
        _source = source;
        // Plan projection onto the XY plane along the Z axis.
        _projection = source.GetProjectedCurve(new GcGeom.Plane(GcGeom.Point3d.Origin, GcGeom.Vector3d.ZAxis),
                                               GcGeom.Vector3d.ZAxis);
        // A simplified clone, when one was produced, replaces the projection and is disposed by this class like it.
        var simplified = TrySimplifyProjection(_projection, simplifyTolerance, out var sourceCount, out var planCount);
        SourceVertexCount = sourceCount;
        PlanVertexCount = planCount;
        if (simplified != null)
        {
            _projection.Dispose();
            _projection = simplified;
        }

        Length = _projection.GetDistanceAtParameter(_projection.EndParam);
        // A start and end closer than 0.01 drawing units count as closed even when the Closed flag
        // is unset.
        IsClosed = _projection.Closed || _projection.StartPoint.DistanceTo(_projection.EndPoint) < 1e-2;
        _planStart = Flatten(GeoBridge.FromCad(_projection.StartPoint));
        _planEnd = Flatten(GeoBridge.FromCad(_projection.EndPoint));

        _chain = BuildQueryChain();
    }

    /// <summary>
    /// Builds the self-contained station chain that answers every station→point and point→station query. Curved
    /// vertex spans are subdivided to the query chord tolerance; when no vertex model is available the whole
    /// projection is tessellated. A degenerate capture falls back to a straight start-to-end chain.
    /// </summary>
    private StationChain BuildQueryChain()
    {
        // Sample goes to the vendor directly, never to the chain, because the chain is still being
        // built here.
        Pt3? Sample(double t)
        {
            if (!TrySampleAtStation(t, out var p))
            {
                return null;
            }
            return p;
        }
        var modelStations = new List<double>();
        var modelPoints = new List<Pt3>();
        // The tolerance scales with length but never drops below 1e-9; for a 500-unit curve it is
        // 0.0005.
        double tol = Math.Max(Length * QueryChordToleranceFraction, 1e-9);

        // The vertex model is read before the chain exists, so every later query answered from the
        // chain relies on this one capture.
        EnsureVertexModel();
        if (_vertexStations is not null && _vertexPoints is not null && _segmentIsCurved is not null)
        {
            int segmentCount = _segmentIsCurved.Length;
            for (int i = 0; i < segmentCount; i++)
            {
                double a1 = _vertexStations[i];
                var p1 = _vertexPoints[i];
                // i+1 == _vertexStations.Length on the closing span of a closed source.
                double a2 = i + 1 < _vertexStations.Length ? _vertexStations[i + 1] : Length;
                // The modulo wraps the closing span of a closed curve back to the first vertex.
                var p2 = _vertexPoints[(i + 1) % _vertexPoints.Length];
                modelStations.Add(a1);
                modelPoints.Add(p1);
                if (_segmentIsCurved[i])
                {
                    CurveTessellator.SubdivideWithStations(Sample, a1, p1, a2, p2, tol, modelStations, modelPoints);
                }
                // Straight vertex spans contribute just the vertex points.
            }
            // Close the model: a closed curve ends at its true length on the start point.
            modelStations.Add(IsClosed ? Length : _vertexStations[^1]);
            modelPoints.Add(IsClosed ? _vertexPoints[0] : _vertexPoints[^1]);
        }
        else
        {
            // Vertices unavailable: chord tessellation of the whole projection.
            modelStations.Add(0);
            modelPoints.Add(_planStart);
            CurveTessellator.SubdivideWithStations(Sample, 0.0, _planStart, Length, _planEnd, tol, modelStations, modelPoints);
            modelStations.Add(Length);
            modelPoints.Add(_planEnd);
        }

        try
        {
            // Create may rebuild bad stations from chord lengths and throws ArgumentException on a
            // capture it cannot use.
            var chain = StationChain.Create(modelStations, modelPoints, Length, out bool repairedStations);
            if (repairedStations)
            {
                RibbonDiagnostics.LogOnce("curve.chain.stationsRepaired.GstarCAD",
                    "CURVE INPUT INVARIANT VIOLATED on GstarCAD: captured vertex stations were non-finite or non-monotonic and were rebuilt from chord lengths before reaching the engine.");
            }
            return chain;
        }
        catch (ArgumentException ex)
        {
            RibbonDiagnostics.LogOnce("curve.chain.degenerate.GstarCAD",
                "Curve capture was degenerate on GstarCAD (" + ex.Message + "); querying a straight start-to-end chain instead.");
            // The fallback end station is at least 1e-9 so a zero-length curve still yields two
            // distinct stations.
            return StationChain.Create(new[] { 0.0, Math.Max(Length, 1e-9) }, new[] { _planStart, _planEnd }, Length, out _);
        }
    }

    private readonly StationChain _chain;

    /// <returns>
    /// A usable flattened point of the projection at <paramref name="station"/>, or false.
    /// </returns>
    /// <remarks>
    /// The station is clamped to [0, Length] before the vendor is asked; a refusal is logged once and the query
    /// returns false instead of throwing.
    /// </remarks>
    private bool TrySampleAtStation(double station, out Pt3 point)
    {
        point = default;
        try
        {
            // Clamping keeps out-of-range stations from reaching the vendor; a value past Length
            // samples the end point.
            var p = GeoBridge.FromCad(_projection.GetPointAtDist(CurveFallback.ClampStation(station, Length)));
            if (!CurveFallback.IsUsable(p))
            {
                return false;
            }
            point = Flatten(p);
            return true;
        }
        catch (Exception ex)
        {
            LogVendorRefusal("GetPointAtDist(capture)", ex);
            return false;
        }
    }

    /// <summary>Classifies and logs a vendor refusal once per call site and error.</summary>
    private static void LogVendorRefusal(string callSite, Exception ex)
    {
        // The error status or exception type is part of the log key, so each distinct failure at a
        // call site logs once.
        string code = ex is GcRt.Exception vendor ? vendor.ErrorStatus.ToString() : ex.GetType().Name;
        RibbonDiagnostics.LogOnce("curve.vendor.refused.GstarCAD." + callSite + "." + code,
            "Vendor curve call '" + callSite + "' refused a query on GstarCAD: " + code + " — " + ex.Message
            + ". The command continues.");
    }

    private readonly Pt3 _planStart;
    private readonly Pt3 _planEnd;

    /// <summary>Vertices captured from the projection before simplification.</summary>
    public int SourceVertexCount { get; }

    /// <summary>
    /// Simplifies the flattened plan projection with <see cref="CurveSimplifier"/> into an own polyline clone when it is
    /// a polyline without bulges or a simple 3D polyline. Returns null whenever nothing is simplified or a vendor read
    /// fails, so the caller keeps the unchanged projection.
    /// </summary>
    private static GcDb.Curve? TrySimplifyProjection(GcDb.Curve projection, double tolerance, out int sourceCount, out int planCount)
    {
        sourceCount = 0;
        planCount = 0;
        try
        {
            var verts = new List<Pt3>();
            bool closed = projection.Closed;
            if (projection is GcDb.Polyline pline)
            {
                // A bulged (arc) segment vetoes simplification.
                for (int i = 0, n = pline.NumberOfVertices; i < n; i++)
                {
                    // Simplifying drops bulges, since the clone is built with zero bulge, so any
                    // arc segment leaves the projection untouched.
                    if (Math.Abs(pline.GetBulgeAt(i)) > 1e-12)
                    {
                        return null;
                    }
                    var p = pline.GetPoint2dAt(i);
                    verts.Add(new Pt3(p.X, p.Y, 0));
                }
            }
            else if (projection is GcDb.Polyline3d pl3 && pl3.PolyType == GcDb.Poly3dType.SimplePoly)
            {
                // A simple 3D polyline has one parameter per vertex; a closed one repeats the
                // start at EndParam, so that vertex is not counted twice. Four spans give five
                // vertices open, four closed.
                int n = (int)Math.Round(pl3.EndParam - pl3.StartParam) + (closed ? 0 : 1);
                for (int i = 0; i < n; i++)
                {
                    var p = pl3.GetPointAtParameter(pl3.StartParam + i);
                    verts.Add(new Pt3(p.X, p.Y, 0));
                }
            }
            else
            {
                return null; // any other curve family is never simplified
            }

            sourceCount = verts.Count;
            planCount = verts.Count;
            // Fewer than three vertices leave nothing to remove, so the counts stay equal and no
            // clone is made.
            if (verts.Count < 3)
            {
                return null;
            }

            var reduced = CurveSimplifier.Simplify(verts, closed, tolerance, out int dropped);
            if (dropped == 0 || reduced.Count < 2)
            {
                return null; // keep the full-resolution projection untouched
            }

            planCount = reduced.Count;
            // The clone is not database-resident, so disposing it in Dispose is this class's job.
            var plineClone = new GcDb.Polyline();
            for (int i = 0; i < reduced.Count; i++)
            {
                plineClone.AddVertexAt(i, new GcGeom.Point2d(reduced[i].X, reduced[i].Y), 0, 0, 0);
            }
            plineClone.Closed = closed;
            return plineClone;
        }
        catch (GcRt.Exception)
        {
            return null; // vendor read failed — never fail a command over an optional step
        }
    }

    public double Length { get; }
    public bool IsClosed { get; }

    /// <summary>Chain position query — purely local, no vendor query.</summary>
    public Pt3 PointAtDistance(double distance) => _chain.PointAtStation(distance);

    public double DistanceAtPoint(Pt3 point) => _chain.StationAt(point);

    /// <summary>Projects the input onto the self-contained chain model — no vendor query at all.</summary>
    public Pt3 ClosestPoint(Pt3 point)
    {
        _chain.Project(point, out var p, out _);
        return p;
    }

    public Pt3 ElevateToSource(Pt3 planPoint) => ElevateToSourceGuarded(planPoint);

    /// <summary>
    /// Lifts a plan point onto the original curve along the Z axis; falls back to the plan point when the vendor
    /// refuses or returns an unusable point.
    /// </summary>
    private Pt3 ElevateToSourceGuarded(Pt3 planPoint)
    {
        try
        {
            // The false argument keeps the closest point on the curve itself rather than its
            // extension.
            var lifted = GeoBridge.FromCad(_source.GetClosestPointTo(GeoBridge.ToCad(planPoint), GcGeom.Vector3d.ZAxis, false));
            return CurveFallback.IsUsable(lifted) ? lifted : planPoint;
        }
        catch (Exception ex)
        {
            LogVendorRefusal("GetClosestPointTo(source, ZAxis)", ex);
            return planPoint;
        }
    }

    /// <summary>
    /// The projection's vertices strictly between the given stations, with curved spans tessellated; without a vertex
    /// model the whole range is tessellated.
    /// </summary>
    public IReadOnlyList<Pt3> ShapePointsBetween(double startStation, double endStation, double chordTolerance)
    {
        var points = new List<Pt3>();
        // Ranges of 2e-9 or less, including reversed ones, yield no points.
        if (endStation - startStation <= 2e-9)
        {
            return points;
        }
        EnsureVertexModel();
        if (_vertexStations is null)
        {
            return CurveTessellator.TessellateBetween(ProjectionPointAt, startStation, endStation, chordTolerance);
        }
        double cursor = startStation;
        for (int i = 0; i < _vertexStations.Length; i++)
        {
            double vertexStation = _vertexStations[i];
            // The 1e-9 margins leave out vertices lying on either bound, so callers adding the end
            // points do not get duplicates.
            if (vertexStation <= startStation + 1e-9)
            {
                continue; // vertex on the lower bound
            }
            if (vertexStation >= endStation - 1e-9)
            {
                break;
            }
            // Each curved span is tessellated before its closing vertex so the points stay in
            // station order.
            AppendCurvedSpan(points, cursor, vertexStation, chordTolerance);
            points.Add(_vertexPoints![i]);
            cursor = vertexStation;
        }
        AppendCurvedSpan(points, cursor, endStation, chordTolerance);
        return points;
    }

    /// <summary>Tessellates the open span <paramref name="s1"/>–<paramref name="s2"/> only when the projection carries a bulge there; straight spans contribute nothing.</summary>
    private void AppendCurvedSpan(List<Pt3> sink, double s1, double s2, double chordTolerance)
    {
        if (s2 - s1 <= 1e-9)
        {
            return;
        }
        // The midpoint picks the segment, which avoids the ambiguity of a span ending exactly on a
        // vertex station.
        int segment = SegmentContaining((s1 + s2) * 0.5);
        if (segment < 0 || !_segmentIsCurved![segment])
        {
            return;
        }
        sink.AddRange(CurveTessellator.TessellateBetween(ProjectionPointAt, s1, s2, chordTolerance));
    }

    /// <summary>The segment whose station range contains <paramref name="station"/>, clamped to the segment range.</summary>
    private int SegmentContaining(double station)
    {
        var stations = _vertexStations!;
        int segmentCount = _segmentIsCurved!.Length;
        int exact = Array.BinarySearch(stations, station);
        // A miss returns the complement of the insertion index, so one less is the last vertex at
        // or before the station; a station before the first vertex gives -1, clamped to 0.
        int index = exact >= 0 ? exact : ~exact - 1; // greatest station <= target
        return Math.Max(0, Math.Min(index, segmentCount - 1));
    }

    private Pt3 ProjectionPointAt(double station) => PointAtDistance(station);

    /// <summary>
    /// One-time read of the projection's vertices, their stations and which spans are curved, from a polyline or a
    /// simple 3D polyline. A table whose stations are not finite and ascending is discarded.
    /// </summary>
    private void EnsureVertexModel()
    {
        if (_vertexModelResolved)
        {
            return;
        }
        // The flag is set first, so a failed or discarded read is never retried and the chain
        // fallback stays in use.
        _vertexModelResolved = true;
        try
        {
            if (_projection is GcDb.Polyline pline && pline.NumberOfVertices >= 2)
            {
                int vertexCount = pline.NumberOfVertices;
                // A closed polyline has a closing segment back to vertex 0, so it has as many
                // segments as vertices.
                int segmentCount = pline.Closed ? vertexCount : vertexCount - 1;
                var stations = new double[vertexCount];
                var points = new Pt3[vertexCount];
                var curved = new bool[segmentCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    stations[i] = pline.GetDistanceAtParameter(i);
                    var p = pline.GetPoint2dAt(i);
                    points[i] = new Pt3(p.X, p.Y, 0.0);
                    if (i < segmentCount)
                    {
                        curved[i] = Math.Abs(pline.GetBulgeAt(i)) > 1e-12;
                    }
                }
                _vertexStations = stations;
                _vertexPoints = points;
                _segmentIsCurved = curved;
            }
            else if (_projection is GcDb.Polyline3d pl3 && pl3.PolyType == GcDb.Poly3dType.SimplePoly)
            {
                bool closed = pl3.Closed;
                int n = (int)Math.Round(pl3.EndParam - pl3.StartParam) + (closed ? 0 : 1);
                if (n < 2)
                {
                    return;
                }
                int segmentCount = closed ? n : n - 1;
                var stations = new double[n];
                var points = new Pt3[n];
                for (int i = 0; i < n; i++)
                {
                    double param = pl3.StartParam + i;
                    stations[i] = pl3.GetDistanceAtParameter(param);
                    var p = pl3.GetPointAtParameter(param);
                    points[i] = new Pt3(p.X, p.Y, 0.0);
                }
                _vertexStations = stations;
                _vertexPoints = points;
                // Simple 3D polylines only have straight spans, so every entry stays false.
                _segmentIsCurved = new bool[segmentCount];
            }

            // The binary search in SegmentContaining needs ascending stations, so a table that
            // breaks this is dropped rather than used.
            if (_vertexStations != null && !IsNonDecreasing(_vertexStations))
            {
                RibbonDiagnostics.LogOnce("curve.vertexStations.nonMonotonic.GstarCAD",
                    "CURVE INPUT INVARIANT VIOLATED on GstarCAD: vertex stations are not in ascending order ("
                    + DescribeFirstDescent(_vertexStations) + "). Vertex model discarded; falling back to chord tessellation.");
                _vertexStations = null;
                _vertexPoints = null;
                _segmentIsCurved = null;
            }
        }
        catch (GcRt.Exception)
        {
            _vertexStations = null;
            _vertexPoints = null;
            _segmentIsCurved = null;
        }
    }

    /// <summary>True when every station is finite and none is smaller than its predecessor.</summary>
    private static bool IsNonDecreasing(double[] stations)
    {
        for (int i = 0; i < stations.Length; i++)
        {
            if (double.IsNaN(stations[i]) || double.IsInfinity(stations[i]))
            {
                return false;
            }
            if (i > 0 && stations[i] < stations[i - 1])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Human-readable first descent for the curve-input diagnostic only.</summary>
    private static string DescribeFirstDescent(double[] stations)
    {
        for (int i = 1; i < stations.Length; i++)
        {
            if (double.IsNaN(stations[i]) || double.IsInfinity(stations[i]))
            {
                return string.Format(CultureInfo.InvariantCulture, "vertex {0} is non-finite", i);
            }
            if (stations[i] < stations[i - 1])
            {
                return string.Format(CultureInfo.InvariantCulture, "vertex {0} station {1} follows vertex {2} station {3}",
                    i, stations[i], i - 1, stations[i - 1]);
            }
        }
        return "no descent found";
    }

    public void Dispose()
    {
        // The projection (or the simplified clone that replaced it) is owned by this instance.
        _projection.Dispose();
    }
}
