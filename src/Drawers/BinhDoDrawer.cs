using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QLDAutoCADPlugin.Cad;

namespace QLDAutoCADPlugin.Drawers
{
    /// <summary>
    /// The straight-line road plan at 1 drawing unit = 1 m: Km k+m lies at x = 1000·k + m, the
    /// centreline at y = 0, the left side above it and the right side below.
    /// </summary>
    public static class BinhDoDrawer
    {
        public const string FrameBlockName = "KHUNG_BINHDO";
        public const string FrameLayer = "QLD_KHUNG";

        public static double ChainageX(int km, int m) => km * 1000.0 + m;

        /// <summary>One frame per km from kmStart up to, not including, kmEnd. "Vẽ mới" first
        /// erases what an earlier plan put on the frame layer.</summary>
        public static int Draw(int kmStart, int kmEnd, bool veMoi, string title)
        {
            int frames = 0;
            CadDocumentService.WriteModelSpace((tr, db, ms) =>
            {
                if (veMoi)
                {
                    foreach (ObjectId id in ms)
                    {
                        var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        if (!string.Equals(entity.Layer, FrameLayer, StringComparison.OrdinalIgnoreCase)) continue;
                        entity.UpgradeOpen();
                        entity.Erase();
                    }
                }

                var frame = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[FrameBlockName];
                for (int km = kmStart; km < kmEnd; km++, frames++)
                {
                    var x = ChainageX(km, 0);
                    CadDocumentService.Append(tr, ms, new BlockReference(new Point3d(x, 0, 0), frame), FrameLayer);
                    CadDocumentService.AddText(tr, ms, FrameLayer, new Point3d(x + 10, 85, 0), title, 6);
                    CadDocumentService.AddText(tr, ms, FrameLayer, new Point3d(x + 10, 72, 0), "Km " + km, 6);
                }
            }, FrameLayer);
            return frames;
        }
    }
}
