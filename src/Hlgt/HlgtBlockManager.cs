/*
 * Builds named block definitions from drawing entities and places references to them, all inside a
 * transaction the caller supplies and must commit. CreateOrReplaceBlock copies the source entities
 * into the definition and shifts them so the lower-left corner of the given extents sits at the
 * origin. InsertBlock then adds a reference to that name in the owner record. It throws unless
 * CreateOrReplaceBlock, or something else, has already defined the name.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QLDAutoCADPlugin.Cad;

namespace QLDAutoCADPlugin.Hlgt
{
    public static class HlgtBlockManager
    {
        /// <summary>
        /// A block of the same name keeps its definition, which references already placed use,
        /// and only its entities are replaced, so it is rebuilt from the current source entities.
        /// </summary>
        public static ObjectId CreateOrReplaceBlock(
            Transaction tr,
            Database db,
            BlockTableRecord ms,
            string blockName,
            IList<ObjectId> sourceIds,
            Extents3d extents)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord blockDef;
            if (table.Has(blockName))
            {
                blockDef = (BlockTableRecord)tr.GetObject(table[blockName], OpenMode.ForWrite);
                // Every entity in an existing definition is erased before new copies are appended,
                // so old and new geometry never mix; the record keeps its ObjectId.
                foreach (ObjectId old in blockDef)
                    tr.GetObject(old, OpenMode.ForWrite).Erase();
            }
            else
            {
                blockDef = new BlockTableRecord { Name = blockName };
                table.Add(blockDef);
                tr.AddNewlyCreatedDBObject(blockDef, true);
            }

            // Z is forced to 0 so only X and Y move. For example, an extents minimum of (120, 45,
            // 3) gives a displacement of (-120, -45, 0), which puts that corner at the block's
            // base point.
            var min = new Point3d(extents.MinPoint.X, extents.MinPoint.Y, 0);
            var shift = Matrix3d.Displacement(Point3d.Origin - min);

            foreach (var id in sourceIds)
            {
                // Cloning leaves the source entities where they are; each copy is a new object
                // that must be both appended and registered with the transaction.
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead).Clone();
                entity.TransformBy(shift);
                blockDef.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
            }

            return blockDef.ObjectId;
        }

        public static ObjectId InsertBlock(
            Transaction tr,
            Database db,
            BlockTableRecord owner,
            string blockName,
            Point3d insertion,
            double scale = 1.0)
        {
            // The layer must exist before the reference is assigned to it below.
            LayerService.EnsureLayer(tr, db, HlgtConstants.LayerBlock);

            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!table.Has(blockName))
                throw new InvalidOperationException($"Không tìm thấy block {blockName}.");

            // One factor is used on all three axes, so the block keeps its proportions; the
            // default of 1 keeps its defined size.
            var blockRef = new BlockReference(insertion, table[blockName])
            {
                ScaleFactors = new Scale3d(scale, scale, scale),
                Layer = HlgtConstants.LayerBlock
            };
            owner.AppendEntity(blockRef);
            tr.AddNewlyCreatedDBObject(blockRef, true);
            return blockRef.ObjectId;
        }
    }
}
