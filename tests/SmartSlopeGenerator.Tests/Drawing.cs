using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace SmartSlopeGenerator.Tests;

/// <summary>A new active drawing on the host stand-in whose command line reads the given answers.</summary>
internal static class Drawing
{
    public static Document Open(string answers, out StringWriter commandLine)
    {
        Document doc = Application.DocumentManager.Add("");
        doc.Editor.Input = new StringReader(answers);
        doc.Editor.Output = commandLine = new StringWriter();
        return doc;
    }

    /// <summary>
    /// Commits before returning, so the id refers to a stored entity that later transactions can
    /// open.
    /// </summary>
    public static ObjectId Add(this Document doc, Entity entity)
    {
        using Transaction tr = doc.Database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
        modelSpace.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, true);
        tr.Commit();
        return entity.ObjectId;
    }

    public static Polyline Pline(bool closed, params (double X, double Y)[] points)
    {
        var pline = new Polyline { Closed = closed };
        // Zero bulge and widths give straight, thin segments.
        for (int i = 0; i < points.Length; i++) pline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
        return pline;
    }

    public static Polyline3d Pline3d(params (double X, double Y, double Z)[] points)
    {
        var collection = new Point3dCollection();
        collection.AddRange(points.Select(p => new Point3d(p.X, p.Y, p.Z)));
        return new Polyline3d(Poly3dType.SimplePoly, collection, false);
    }
}
