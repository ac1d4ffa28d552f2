using Gssoft.Gscad.Geometry;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.Cad;

/// <summary>
/// Mapping between Grx geometry and the pure geometry record.
/// Engine code never sees GrxCAD types, and GrxCAD code never sees Pt3.
/// </summary>
internal static class GeoBridge
{
    /// <summary>
    /// Plain component copy with no transform, so a round trip returns the same X, Y and Z.
    /// </summary>
    public static Point3d ToCad(Pt3 p) => new(p.X, p.Y, p.Z);

    public static Pt3 FromCad(Point3d p) => new(p.X, p.Y, p.Z);
}
