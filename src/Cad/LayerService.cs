using System.Collections.Generic;
using Gssoft.Gscad.DatabaseServices;
using SmartSlopeGenerator.Abstractions;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>The active drawing's layers, and the layers a slope is drawn on.</summary>
    internal sealed class LayerService : ILayerService
    {
        public IReadOnlyList<LayerInfo> GetLayers()
        {
            var layers = new List<LayerInfo>();
            Database? db = Application.DocumentManager.MdiActiveDocument?.Database;
            if (db == null) return layers;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (layer.IsErased) continue;
                    var rgb = layer.Color.ColorValue;
                    layers.Add(new LayerInfo(layer.Name, rgb.R, rgb.G, rgb.B, layer.IsFrozen, layer.IsOff, layer.IsLocked));
                }
                tr.Commit();
            }
            return layers;
        }

        /// <summary>
        /// Creates the layer in <paramref name="color"/> when it is missing and hands out its id (null when it existed);
        /// an existing layer is recoloured only when <paramref name="overrideExisting"/>. Returns a warning when the
        /// layer is off, frozen or locked, else null.
        /// </summary>
        public static string? EnsureLayerExists(Database db, string name, CadColor color, out ObjectId newlyCreatedId, bool overrideExisting)
        {
            newlyCreatedId = ObjectId.Null;
            LayerTableRecord layer;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                if (!table.Has(name))
                {
                    layer = new LayerTableRecord { Name = name, Color = CadColorBridge.ToAcColor(color) };
                    newlyCreatedId = table.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
                else
                {
                    layer = (LayerTableRecord)tr.GetObject(table[name], OpenMode.ForWrite);
                    if (overrideExisting) layer.Color = CadColorBridge.ToAcColor(color);
                }
                tr.Commit();
            }

            var states = new List<string>();
            if (layer.IsOff) states.Add("off");
            if (layer.IsFrozen) states.Add("frozen");
            if (layer.IsLocked) states.Add("locked");
            return states.Count == 0
                ? null
                : "Layer '" + name + "' is " + string.Join(" and ", states)
                  + " — the slope drawn on it will not show or cannot be edited until that is changed in the layer manager.";
        }

        /// <summary>Puts the entity on the layer; when the host refuses, it stays on its current layer.</summary>
        public static void SafeSetLayer(Entity entity, string name)
        {
            try
            {
                entity.Layer = name;
            }
            catch (Gssoft.Gscad.Runtime.Exception ex)
            {
                RibbonDiagnostics.LogOnce("layer.refused." + name, "Layer '" + name + "' was refused (" + ex.ErrorStatus + "); the entity stays on its current layer.");
            }
        }
    }
}
