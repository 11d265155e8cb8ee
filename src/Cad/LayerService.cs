/*
 * Returns the named layer's id, adding a default layer record within the caller's transaction when
 * the table lacks it; the table is opened for write only then.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace QLDAutoCADPlugin.Cad
{
    public static class LayerService
    {
        public static ObjectId EnsureLayer(Transaction tr, Database db, string name)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (table.Has(name)) return table[name];

            table.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name };
            var id = table.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return id;
        }
    }
}
