/*
 * Funnels edits to the active drawing through one pattern. It gets the active document or throws
 * with a message for the user, locks it, starts a transaction, creates the requested layers, hands
 * the transaction, database and writable model space to a callback, then commits. The remaining
 * helpers are meant to run inside such a callback and share its transaction, with Append adding an
 * entity and registering it so the commit keeps it.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QLDAutoCADPlugin.Cad
{
    public static class CadDocumentService
    {
        public static Document GetActiveDocument()
            => Application.DocumentManager.MdiActiveDocument
               ?? throw new InvalidOperationException("Chưa mở bản vẽ nào trong AutoCAD. Mở hoặc tạo bản vẽ rồi thử lại.");

        /// <summary>Runs the work on the active drawing's model space under the document's lock (the
        /// window is modeless), in one transaction, with the given layers made first.</summary>
        public static void WriteModelSpace(Action<Transaction, Database, BlockTableRecord> work, params string[] layers)
        {
            var doc = GetActiveDocument();
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Layers come first so any Append in the work callback can name them; layers that
                // already exist are left as they are.
                foreach (var layer in layers) LayerService.EnsureLayer(tr, db, layer);
                work(tr, db, OpenModelSpace(tr, db));
                // Reached only when work returns normally; if it throws, disposing the uncommitted
                // transaction rolls back everything, the new layers included.
                tr.Commit();
            }
        }

        public static BlockTableRecord OpenModelSpace(Transaction tr, Database db)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }

        /// <summary>Appends the entity to the owner on the given layer, which must exist.</summary>
        public static ObjectId Append(Transaction tr, BlockTableRecord owner, Entity entity, string layer)
        {
            entity.Layer = layer;
            var id = owner.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            return id;
        }

        public static ObjectId AddText(Transaction tr, BlockTableRecord owner, string layer, Point3d position,
            string text, double height)
            => Append(tr, owner, new DBText { Position = position, TextString = text ?? "", Height = height }, layer);

        public static Polyline MakePolyline(bool closed, params Point2d[] points)
        {
            var pline = new Polyline { Closed = closed };
            // Zero bulge and zero widths give straight segments; an empty point list yields a
            // polyline without vertices.
            for (int i = 0; i < points.Length; i++) pline.AddVertexAt(i, points[i], 0, 0, 0);
            return pline;
        }
    }
}
