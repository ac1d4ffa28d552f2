// Stand-in for the CAD host's .NET API (entities): Line, straight-segment Polyline and simple Polyline3d with real
// geometry for the members the plug-in calls; Circle, Solid, Hatch and Group keep what is set on them.
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    /// <summary>
    /// Entities keep whatever properties are set on them, and curves are measured as straight
    /// segments. Hatch computes no pattern lines, Circle and Solid take their geometry only at
    /// construction, and LineWeight lists just its three special values rather than the host's
    /// fixed weights.
    /// </summary>
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3 }

    public static class HostApplicationServices
    {
        /// <summary>The database entities not yet in a database check their layer against.</summary>
        public static Database? WorkingDatabase { get; set; }
    }

    public abstract class Entity : DBObject
    {
        private string _layer = "0";

        /// <summary>A name that is not in the layer table is refused with the host's exception.</summary>
        public string Layer
        {
            get => _layer;
            set
            {
                Database? db = Database ?? HostApplicationServices.WorkingDatabase;
                var layers = db is null ? null : (LayerTable)db.Find(db.LayerTableId)!;
                if (layers is null || !layers.Has(value)) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
                _layer = value;
            }
        }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public int ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        public string Linetype { get; set; } = "ByLayer";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool IsHighlighted { get; private set; }

        public void Highlight() => IsHighlighted = true;
        public void Unhighlight() => IsHighlighted = false;
    }

    /// <summary>
    /// A curve made of straight segments between vertices: vertex i sits at parameter i, distances are measured along
    /// the segments in 3D, and a closed curve runs back to its first vertex.
    /// </summary>
    public abstract class Curve : Entity
    {
        protected abstract IReadOnlyList<Point3d> Vertices { get; }

        public virtual bool Closed { get; set; }

        private int SegmentCount => Closed ? Vertices.Count : Vertices.Count - 1;
        private Point3d Vertex(int i) => Vertices[i % Vertices.Count];

        public double StartParam => 0.0;
        public double EndParam => SegmentCount;
        public Point3d StartPoint => Vertices[0];
        public Point3d EndPoint => Vertex(SegmentCount);

        public Point3d GetPointAtParameter(double param)
        {
            double p = Math.Max(0.0, Math.Min(param, SegmentCount));
            int i = Math.Min((int)Math.Floor(p), SegmentCount - 1);
            return Lerp(Vertex(i), Vertex(i + 1), p - i);
        }

        public double GetDistanceAtParameter(double param)
        {
            double p = Math.Max(0.0, Math.Min(param, SegmentCount));
            double distance = 0.0;
            for (int i = 0; i < SegmentCount && i < p; i++)
                distance += Vertex(i).DistanceTo(Vertex(i + 1)) * Math.Min(1.0, p - i);
            return distance;
        }

        public Point3d GetPointAtDist(double distance)
        {
            if (distance < 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            double walked = 0.0;
            for (int i = 0; i < SegmentCount; i++)
            {
                double length = Vertex(i).DistanceTo(Vertex(i + 1));
                if (walked + length >= distance)
                    return Lerp(Vertex(i), Vertex(i + 1), length < 1e-12 ? 0.0 : (distance - walked) / length);
                walked += length;
            }
            if (distance - walked > 1e-9) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            return EndPoint;
        }

        /// <summary>The point of the curve nearest to the given point when looking along the direction (Z: in plan).</summary>
        public Point3d GetClosestPointTo(Point3d point, Vector3d direction, bool extend)
        {
            // The direction and extend arguments are ignored, so the search is always in plan and
            // never runs past the ends. The host projects along the given direction and can extend
            // the curve.
            Point3d best = StartPoint;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < SegmentCount; i++)
            {
                Point3d a = Vertex(i), b = Vertex(i + 1);
                double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
                double t = lengthSquared < 1e-24 ? 0.0 : ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared;
                Point3d foot = Lerp(a, b, Math.Max(0.0, Math.Min(1.0, t)));
                double d = (foot.X - point.X) * (foot.X - point.X) + (foot.Y - point.Y) * (foot.Y - point.Y);
                if (d < bestDistance) { bestDistance = d; best = foot; }
            }
            return best;
        }

        /// <summary>The curve flattened onto the XY plane along Z, as a new curve of the same kind.</summary>
        public Curve GetProjectedCurve(Plane plane, Vector3d direction) =>
            Flattened(Vertices.Select(v => new Point3d(v.X, v.Y, plane.Origin.Z)).ToList());

        protected abstract Curve Flattened(List<Point3d> vertices);

        private static Point3d Lerp(Point3d a, Point3d b, double t) =>
            new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
    }

    public sealed class Line : Curve
    {
        private readonly Point3d[] _ends;

        public Line(Point3d start, Point3d end) { _ends = new[] { start, end }; }

        protected override IReadOnlyList<Point3d> Vertices => _ends;
        public override bool Closed { get => false; set { } }
        protected override Curve Flattened(List<Point3d> vertices) => new Line(vertices[0], vertices[1]);
    }

    /// <summary>A lightweight polyline of straight segments; a nonzero bulge is refused.</summary>
    public sealed class Polyline : Curve
    {
        private readonly List<Point3d> _vertices = new List<Point3d>();

        public int NumberOfVertices => _vertices.Count;
        public double ConstantWidth { get; set; }

        protected override IReadOnlyList<Point3d> Vertices => _vertices;

        /// <summary>
        /// Start and end widths are dropped here, while the host stores them for each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            if (Math.Abs(bulge) > 1e-12) throw new Runtime.Exception(ErrorStatus.NotImplementedYet);
            _vertices.Insert(index, new Point3d(point.X, point.Y, 0.0));
        }

        public Point2d GetPoint2dAt(int index) => new Point2d(_vertices[index].X, _vertices[index].Y);
        public double GetBulgeAt(int index) => 0.0;

        protected override Curve Flattened(List<Point3d> vertices)
        {
            var copy = new Polyline { Closed = Closed };
            for (int i = 0; i < vertices.Count; i++) copy.AddVertexAt(i, new Point2d(vertices[i].X, vertices[i].Y), 0, 0, 0);
            return copy;
        }
    }

    public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }

    public sealed class Polyline3d : Curve
    {
        private readonly List<Point3d> _vertices;

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            // The spline type is only stored, and the vertices are still joined by straight
            // segments, whereas the host fits a spline to them.
            PolyType = type;
            _vertices = vertices.ToList();
            Closed = closed;
        }

        public Poly3dType PolyType { get; }

        protected override IReadOnlyList<Point3d> Vertices => _vertices;

        protected override Curve Flattened(List<Point3d> vertices)
        {
            var points = new Point3dCollection();
            points.AddRange(vertices);
            return new Polyline3d(PolyType, points, Closed);
        }
    }

    public sealed class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }

        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
    }

    public sealed class Solid : Entity
    {
        private readonly Point3d[] _corners;

        public Solid(Point3d first, Point3d second, Point3d third) { _corners = new[] { first, second, third }; }

        /// <summary>
        /// Only the three given corners exist, so index 3 throws here. The host's Solid has four
        /// corners and repeats the third as the fourth when built from three points.
        /// </summary>
        public Point3d GetPointAt(short index) => _corners[index];
    }

    public enum HatchPatternType { UserDefined, PreDefined, CustomDefined }
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2 }

    public readonly struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }

        public byte Alpha { get; }
    }

    public sealed class Hatch : Entity
    {
        public string PatternName { get; private set; } = "";
        public Transparency Transparency { get; set; }
        public List<Point2dCollection> Loops { get; } = new List<Point2dCollection>();
        public bool Evaluated { get; private set; }

        public void SetHatchPattern(HatchPatternType type, string name) => PatternName = name;
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges) => Loops.Add(vertices);
        public void EvaluateHatch(bool underEstimateNumLines) => Evaluated = true;
    }

    public sealed class Group : DBObject
    {
        private readonly List<ObjectId> _members = new List<ObjectId>();

        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }

        public string Description { get; }
        public bool Selectable { get; }

        public void Append(ObjectIdCollection ids) => _members.AddRange(ids);
        public ObjectId[] GetAllEntityIds() => _members.ToArray();
    }
}
