/*
 * Builds the HLGT plan and places violation cases on it. DrawPlan draws, in one transaction, a
 * bordered frame per km along row 0 with two road strips, then may make the HLGT dimension style
 * current. FocusCase looks up the case's block reference by the stored handle, then by the
 * record's own handle, and zooms there if one stands. Otherwise it sketches the case at the
 * workbench origin, passes the sketch to CreateOrReplaceBlock, erases the loose entities, inserts
 * the block on the plan, and records the new handle in the handle store, the workbook and the
 * record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using QLDAutoCADPlugin.Cad;
using QLDAutoCADPlugin.Configuration;

namespace QLDAutoCADPlugin.Hlgt
{
    public static class HlgtService
    {
        /// <summary>
        /// Sketch scale: a case 10 m by 4 m becomes a 20 by 8 outline.
        /// </summary>
        private const double SketchUnitsPerMeter = 2.0;
        private const double SketchTextHeight = 3.0;

        /// <summary>
        /// Draws one frame per km from kmStart up to, not including, kmEnd, with the centreline,
        /// road land and corridor lines of both strips, their chainages, the directions and the
        /// title; returns how many frames.
        /// </summary>
        public static int DrawPlan(string title, int kmStart, int kmEnd, bool setDimStyle, string chieuDi, string chieuVe)
        {
            int frames = 0;
            CadDocumentService.WriteModelSpace((tr, db, ms) =>
            {
                // An empty or reversed range draws no frame, though the three layers are still
                // created and committed.
                for (int km = kmStart; km < kmEnd; km++, frames++)
                {
                    // All frames share row 0: km 5 spans x 1200 to 1440 and y 0 to 260, with
                    // centrelines at y 60 and 180.
                    var x0 = HlgtPlanLayout.FrameOriginX(km);
                    var y0 = HlgtPlanLayout.FrameOriginY(0);
                    var x1 = x0 + HlgtPlanLayout.FrameWidth;
                    var y1 = y0 + HlgtPlanLayout.FrameHeight;
                    CadDocumentService.Append(tr, ms, CadDocumentService.MakePolyline(true,
                        new Point2d(x0, y0), new Point2d(x1, y0), new Point2d(x1, y1), new Point2d(x0, y1)), HlgtConstants.LayerBorder);
                    CadDocumentService.AddText(tr, ms, HlgtConstants.LayerText,
                        new Point3d(x0 + 8, y1 - HlgtPlanLayout.TitleBand + 6, 0), title, 8);

                    HlgtPlanLayout.GetBalancedCenterlines(y0, out var yTop, out var yBot);
                    // The lower strip is labelled from +000; the upper one from
                    // HlgtConstants.SegmentMeters.
                    DrawStrip(tr, ms, km, 0, yBot, chieuDi, chieuVe);
                    DrawStrip(tr, ms, km, HlgtConstants.SegmentMeters, yTop, chieuDi, chieuVe);
                }
            }, HlgtConstants.LayerBorder, HlgtConstants.LayerLine, HlgtConstants.LayerText);

            // Runs after the plan's transaction has committed, on the active document.
            if (setDimStyle) HlgtDimStyle.SetAsCurrent(CadDocumentService.GetActiveDocument());
            return frames;
        }

        /// <summary>
        /// Zooms to the case's block reference when it stands in the drawing; otherwise draws the
        /// case's sketch, makes it the block record.BlockName, places it on the plan and keeps its
        /// handle in the store and the workbook. Returns the status text.
        /// </summary>
        public static string FocusCase(HlgtRecord record, int kmStart)
        {
            var doc = CadDocumentService.GetActiveDocument();
            var db = doc.Database;
            string handle;
            Point3d insert;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The handle store is tried before the record's own handle; a handle that no
                // longer names a reference to this block falls through to the next.
                var placed = FindPlaced(tr, db, HlgtHandleStore.Find(record.Stt)?.Handle, record.BlockName) ??
                             FindPlaced(tr, db, record.Handle, record.BlockName);
                if (placed != null)
                {
                    ZoomTo(doc.Editor, placed.GeometricExtents);
                    tr.Commit();
                    return $"Đã mở hồ sơ STT {record.Stt} ({placed.Name}) tại {record.LyTrinh}.";
                }

                // The temporary layer and the dimension style must exist before the sketch
                // entities and dimensions use them.
                LayerService.EnsureLayer(tr, db, HlgtConstants.LayerTemp);
                HlgtDimStyle.Ensure(tr, db);
                var ms = CadDocumentService.OpenModelSpace(tr, db);
                var sketch = DrawSketch(tr, ms, record, db.Dimstyle);
                // DrawSketch always returns at least the three text ids, so sketch[0] exists; the
                // loop unites every part's extents, counting the first one again.
                var extents = ((Entity)tr.GetObject(sketch[0], OpenMode.ForRead)).GeometricExtents;
                foreach (var id in sketch)
                    extents.AddExtents(((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents);

                HlgtBlockManager.CreateOrReplaceBlock(tr, db, ms, record.BlockName, sketch, extents);
                // The sketch entities are erased after CreateOrReplaceBlock, so the workbench
                // keeps none of them.
                foreach (var id in sketch)
                    tr.GetObject(id, OpenMode.ForWrite).Erase();

                insert = HlgtInsertManager.PlanInsertPoint(record, kmStart);
                var refId = HlgtBlockManager.InsertBlock(tr, db, ms, record.BlockName, insert,
                    HlgtInsertManager.HoSoScale(extents));
                ZoomTo(doc.Editor, ((Entity)tr.GetObject(refId, OpenMode.ForRead)).GeometricExtents);
                handle = refId.Handle.ToString();
                tr.Commit();
            }

            // The store and workbook are updated only after the commit, so a failure inside the
            // transaction leaves them unchanged.
            HlgtHandleStore.Upsert(new HlgtHandleEntry { Stt = record.Stt, Handle = handle, BlockName = record.BlockName });
            // Skipped when the HLGT workbook path is unset or the file is gone; the store still
            // keeps the handle.
            if (File.Exists(QldSettings.HlgtExcelPath))
                HlgtExcelReader.SaveHandle(QldSettings.HlgtExcelPath, record.Stt, handle, record.BlockName);
            record.Handle = handle;
            return $"Đã đặt hồ sơ STT {record.Stt} ({record.BlockName}) tại {record.LyTrinh}, bên {record.BenTuyenDisplay}, " +
                   $"điểm ({insert.X:0.##}; {insert.Y:0.##}).";
        }

        private static void DrawStrip(Transaction tr, BlockTableRecord ms, int km, int startMeters, double y,
            string chieuDi, string chieuVe)
        {
            var xs = HlgtPlanLayout.RoadStartX(km);
            var xe = xs + HlgtPlanLayout.StripLength;
            // Five lines per strip: the centreline and, on each side, the road land outer line and
            // the corridor line.
            foreach (var offset in new[] { 0.0, HlgtPlanLayout.DatDuongBoOuterOffset, -HlgtPlanLayout.DatDuongBoOuterOffset,
                         HlgtPlanLayout.HlatOuterOffset, -HlgtPlanLayout.HlatOuterOffset })
                CadDocumentService.Append(tr, ms, new Line(new Point3d(xs, y + offset, 0), new Point3d(xe, y + offset, 0)),
                    HlgtConstants.LayerLine);

            // For km 5 and start 0 this reads "Km 5+000"; D3 pads the metres to three digits.
            CadDocumentService.AddText(tr, ms, HlgtConstants.LayerText, new Point3d(xs, y + 1, 0),
                $"Km {km}+{startMeters:D3}", 3);
            // Traffic of rising chainage keeps to the right side, below the centreline.
            CadDocumentService.AddText(tr, ms, HlgtConstants.LayerText, new Point3d(xs + 40, y - 7, 0), chieuDi, 3);
            // The return direction sits 4 units above the centreline, while the outbound one sits
            // 7 below.
            CadDocumentService.AddText(tr, ms, HlgtConstants.LayerText, new Point3d(xs + 40, y + 4, 0), chieuVe, 3);
        }

        /// <summary>The outline ChieuDai × ChieuRong at 2 units per metre with its two dimensions,
        /// and the case's texts above it; without both sizes only the texts.</summary>
        private static List<ObjectId> DrawSketch(Transaction tr, BlockTableRecord ms, HlgtRecord record, ObjectId dimStyle)
        {
            var layer = HlgtConstants.LayerTemp;
            var ox = HlgtConstants.WorkbenchOriginX;
            var oy = HlgtConstants.WorkbenchOriginY;
            var ids = new List<ObjectId>();
            double top = oy;
            // The outline and dimensions need both sizes to be positive; otherwise the texts start
            // at the origin's height.
            if (record.ChieuDai > 0 && record.ChieuRong > 0)
            {
                var w = record.ChieuDai * SketchUnitsPerMeter;
                var h = record.ChieuRong * SketchUnitsPerMeter;
                ids.Add(CadDocumentService.Append(tr, ms, CadDocumentService.MakePolyline(true,
                    new Point2d(ox, oy), new Point2d(ox + w, oy), new Point2d(ox + w, oy + h), new Point2d(ox, oy + h)), layer));
                // Empty dimension text lets AutoCAD show the measured length; the dimension lines
                // sit 6 units below and to the right of the outline.
                ids.Add(CadDocumentService.Append(tr, ms, new AlignedDimension(new Point3d(ox, oy, 0),
                    new Point3d(ox + w, oy, 0), new Point3d(ox + w / 2, oy - 6, 0), "", dimStyle), layer));
                ids.Add(CadDocumentService.Append(tr, ms, new AlignedDimension(new Point3d(ox + w, oy, 0),
                    new Point3d(ox + w, oy + h, 0), new Point3d(ox + w + 6, oy + h / 2, 0), "", dimStyle), layer));
                // Texts begin 4 above the outline: with h = 8, top is oy + 12.
                top = oy + h + 4;
            }

            var lines = new[]
            {
                "Chủ hộ: " + record.ChuHo,
                "Loại vi phạm: " + record.LoaiViPham,
                "Diện tích: " + record.DienTich.ToString("0.##", CultureInfo.InvariantCulture) + " m2"
            };
            // The first line goes highest; spacing is text height plus 2, so the lines sit at top
            // + 10, top + 5 and top.
            for (int i = 0; i < lines.Length; i++)
                ids.Add(CadDocumentService.AddText(tr, ms, layer,
                    new Point3d(ox, top + (lines.Length - 1 - i) * (SketchTextHeight + 2), 0), lines[i], SketchTextHeight));
            return ids;
        }

        /// <summary>The case's block reference under that handle, if it still stands in the drawing.</summary>
        private static BlockReference FindPlaced(Transaction tr, Database db, string handle, string blockName)
        {
            // Handles are hexadecimal text, so "2A3" is 675; a blank, unparsable, unknown or
            // erased handle gives null.
            if (string.IsNullOrWhiteSpace(handle) ||
                !long.TryParse(handle.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ||
                !db.TryGetObjectId(new Handle(value), out var id) || id.IsErased)
                return null;
            // A live object that is not a reference to the named block, compared ignoring case,
            // also gives null.
            return tr.GetObject(id, OpenMode.ForRead) is BlockReference placed &&
                   string.Equals(placed.Name, blockName, StringComparison.OrdinalIgnoreCase)
                ? placed
                : null;
        }

        private static void ZoomTo(Editor editor, Extents3d extents)
        {
            var view = editor.GetCurrentView();
            view.CenterPoint = new Point2d((extents.MinPoint.X + extents.MaxPoint.X) / 2,
                (extents.MinPoint.Y + extents.MaxPoint.Y) / 2);
            // The view is three times the extents, with each side at least 1: x 100–140 and y
            // 50–60 give centre (120; 55), width 120 and height 30.
            view.Width = Math.Max(extents.MaxPoint.X - extents.MinPoint.X, 1) * 3;
            view.Height = Math.Max(extents.MaxPoint.Y - extents.MinPoint.Y, 1) * 3;
            editor.SetCurrentView(view);
        }
    }
}
