// Stand-in for the CAD host's .NET API (geometry part).
namespace Gssoft.Gscad.Geometry
{
    /// <summary>
    /// These types hold coordinates only. The host's points, vectors and planes also offer
    /// arithmetic, transforms and tolerance-based comparison, which these lack.
    /// </summary>
    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d other) =>
            Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
    }

    public readonly struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    }

    public sealed class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal; }

        public Point3d Origin { get; }
        public Vector3d Normal { get; }
    }

    public sealed class Point2dCollection : List<Point2d> { }
    public sealed class Point3dCollection : List<Point3d> { }
    public sealed class DoubleCollection : List<double> { }
    public sealed class IntegerCollection : List<int> { }
}
