using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace QLDAutoCADPlugin.Cad
{
    public static class BlockTemplateImporter
    {
        /// <summary>
        /// Reads the DXF template into a side database and copies every block definition that is
        /// not a layout into the drawing, replacing one of the same name. Returns how many.
        /// </summary>
        public static int ImportAll(string templatePath, Document doc)
        {
            using (doc.LockDocument())
            using (var side = new Database(false, true))
            {
                side.DxfIn(templatePath, null);
                var ids = new ObjectIdCollection();
                using (var tr = side.TransactionManager.StartTransaction())
                {
                    var table = (BlockTable)tr.GetObject(side.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in table)
                    {
                        var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (!block.IsLayout) ids.Add(id);
                    }
                    tr.Commit();
                }

                if (ids.Count > 0)
                {
                    using (var mapping = new IdMapping())
                        side.WblockCloneObjects(ids, doc.Database.BlockTableId, mapping, DuplicateRecordCloning.Replace, false);
                }
                return ids.Count;
            }
        }
    }
}
