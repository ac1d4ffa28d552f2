/*
 * Two editor utilities: one turns the on-screen highlight of a single entity on or off by its id,
 * the other prompts the user to select objects and erases them all in one transaction.
 */
using System;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;

namespace SmartSlopeGenerator.Cad
{
    internal static class EditorHelpers
    {
        public static void HighlightEntity(ObjectId id, bool highlight)
        {
            // A null id has no database to open a transaction on, so it is skipped.
            if (id.IsNull) return;
            using (var tr = id.Database.TransactionManager.StartTransaction())
            {
                // Ids of objects that are not entities are ignored; highlighting is visual only,
                // so opening for read is enough.
                if (tr.GetObject(id, OpenMode.ForRead) is Entity ent)
                {
                    if (highlight) ent.Highlight();
                    else ent.Unhighlight();
                }
                tr.Commit();
            }
        }

        public static void DeleteSelectedObjects(Document doc)
        {
            var editor = doc.Editor;
            var opts = new PromptSelectionOptions();
            opts.MessageForAdding = "\nChoose Object(s) To Delete And Click Enter: ";

            var selRes = editor.GetSelection(opts);
            // A cancelled or failed selection returns without erasing anything or printing the
            // message.
            if (selRes.Status != PromptStatus.OK) return;

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject item in selRes.Value)
                    if (item != null)
                    {
                        // Selected objects that are not entities come back as null and are
                        // skipped; all erasures land together when the transaction commits.
                        var ent = tr.GetObject(item.ObjectId, OpenMode.ForWrite) as Entity;
                        ent?.Erase(true);
                    }

                tr.Commit();
            }

            editor.WriteMessage("\nObject(s) are Deleted.");
        }
    }
}
