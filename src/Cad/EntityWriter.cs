/*
 * Turns engine slope primitives into drawing entities inside the caller's transaction and block
 * table record, and can add a group and a solid background hatch. WritePrimitives maps each
 * primitive kind to an entity, styles it by the side it belongs to, appends it and collects its
 * id. CreateGroup can then gather those ids into one selectable group. Every object goes through
 * the given transaction, so nothing is kept until the caller commits it.
 */
using System;
using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Colors;
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.Cad
{
    internal static class EntityWriter
    {
        /// <summary>
        /// Returns ids in primitive order; an unknown primitive type throws, and entities already
        /// appended stay in the caller's transaction.
        /// </summary>
        public static ObjectIdCollection WritePrimitives(
            Transaction tr, BlockTableRecord btr,
            IReadOnlyList<SlopePrimitive> primitives, SlopeStyles styles, bool is3D)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (SlopePrimitive p in primitives)
            {
                Entity ent;
                switch (p)
                {
                    case LineDef l:
                        ent = new Line(GeoBridge.ToCad(l.Start), GeoBridge.ToCad(l.End));
                        break;
                    case TriangleDef t:
                        ent = BuildTaperedStroke(t, is3D);
                        break;
                    case CircleDef c:
                        // Circles lie in a plane normal to the world Z axis.
                        ent = new Circle(GeoBridge.ToCad(c.Center), Vector3d.ZAxis, c.Radius);
                        break;
                    case TickDef k:
                        ent = new Line(GeoBridge.ToCad(k.Start), GeoBridge.ToCad(k.End));
                        break;
                    default:
                        throw new NotSupportedException("Unknown primitive: " + p.GetType().Name);
                }

                // Layer and colour come from the style resolved for this primitive's side.
                ApplyExplicitTraits(ent, SlopeStyleResolver.For(styles, p.Side));
                btr.AppendEntity(ent);
                tr.AddNewlyCreatedDBObject(ent, true);
                ids.Add(ent.ObjectId);
            }

            return ids;
        }

        private static void ApplyExplicitTraits(Entity ent, LayerStyle style)
        {
            LayerService.SafeSetLayer(ent, style.LayerName);

            // A true colour is set directly; otherwise the entity gets the colour index the
            // resolver derives from the style.
            if (style.Color != null && style.Color.IsTrueColor)
                ent.Color = CadColorBridge.ToAcColor(style.Color);
            else
                ent.ColorIndex = SlopeStyleResolver.EntityColorIndex(style);

            // Linetype and lineweight always follow the layer, whatever the style holds.
            ent.Linetype = "ByLayer";
            ent.LineWeight = LineWeight.ByLayer;
        }

        public static ObjectId CreateGroup(Transaction tr, Database db, ObjectIdCollection ids)
        {
            Group grp = new Group("SlopeGroup", true);
            DBDictionary groupDict = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
            // The "*" key asks the dictionary for an anonymous unique entry name, so repeated
            // calls do not collide.
            groupDict.SetAt("*", grp);
            tr.AddNewlyCreatedDBObject(grp, true);

            grp.Append(ids);
            return grp.ObjectId;
        }

        public static ObjectId WriteBoundaryHatch(
            Transaction tr, BlockTableRecord btr, IReadOnlyList<Pt3> boundary,
            CadColor? backColor, string layerName)
        {
            // Two points or fewer cannot enclose an area, and callers get ObjectId.Null instead of
            // a hatch.
            if (boundary.Count <= 2) return ObjectId.Null;

            Hatch hatch = new Hatch();
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

            ApplyExplicitTraits(hatch, new LayerStyle(layerName, backColor, false));
            // Overwrites whatever colour the shared trait step set with the back colour.
            hatch.Color = CadColorBridge.ToAcColor(backColor);
            hatch.Transparency = new Transparency(150);

            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);

            Point2dCollection pts = new Point2dCollection();
            DoubleCollection bulges = new DoubleCollection();

            // Every vertex gets bulge 0, so all edges are straight; Z values are dropped.
            for (int i = 0; i < boundary.Count; i++)
            {
                pts.Add(new Point2d(boundary[i].X, boundary[i].Y));
                bulges.Add(0);
            }

            // The first point is repeated to close the loop: a 4-point boundary yields 5 vertices
            // and 5 bulges.
            pts.Add(new Point2d(boundary[0].X, boundary[0].Y));
            bulges.Add(0);

            hatch.AppendLoop(HatchLoopTypes.Polyline, pts, bulges);
            hatch.EvaluateHatch(true);

            // Sending the hatch to the bottom of the draw order keeps the slope strokes drawn over
            // the fill.
            DrawOrderTable dot = (DrawOrderTable)tr.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite);
            ObjectIdCollection oneHatch = new ObjectIdCollection();
            oneHatch.Add(hatch.ObjectId);
            dot.MoveToBottom(oneHatch);

            return hatch.ObjectId;
        }

        // --- Internal Helpers ---
        private static Entity BuildTaperedStroke(TriangleDef t, bool is3D)
        {
            // In 3D the triangle becomes a three-corner Solid that keeps Z. In 2D it becomes a
            // two-vertex polyline whose width tapers from the base length at the base midpoint to
            // 0 at the apex. For BaseA (0,0), BaseB (2,0) and Apex (1,5): w = 2, running from
            // (1,0) at width 2 to (1,5) at width 0.
            if (is3D) return new Solid(GeoBridge.ToCad(t.BaseA), GeoBridge.ToCad(t.BaseB), GeoBridge.ToCad(t.Apex));
            double w = System.Math.Sqrt((t.BaseA.X - t.BaseB.X) * (t.BaseA.X - t.BaseB.X) +
                                        (t.BaseA.Y - t.BaseB.Y) * (t.BaseA.Y - t.BaseB.Y));
            Polyline pl = new Polyline();
            pl.AddVertexAt(0, new Point2d((t.BaseA.X + t.BaseB.X) / 2, (t.BaseA.Y + t.BaseB.Y) / 2), 0, w, 0);
            pl.AddVertexAt(1, new Point2d(t.Apex.X, t.Apex.Y), 0, 0, 0);
            return pl;
        }
    }
}
