/*
 * Turns one worksheet of the data workbook into plan items for one catalogue kind. Draw checks the
 * file and opens the sheet named by the definition id. Inside one model-space transaction it reads
 * rows from 2 on, places a block or draws a line for each row with a valid start chainage, and
 * adds its label. Positions come from BinhDoDrawer.ChainageX, and the side comes from
 * HlgtRecord.IsRightSideText.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ClosedXML.Excel;
using QLDAutoCADPlugin.Cad;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.Geometry;
using QLDAutoCADPlugin.Hlgt;

namespace QLDAutoCADPlugin.Drawers
{
    /// <summary>
    /// Draws one catalogue item kind from the sheet named as its id. Row 1 holds headers; each row
    /// after it: A Lý trình, B Đến lý trình (empty for a point), C Bên tuyến, D Nội dung. A point is
    /// the id's block beside the road on its side of the plan, a stretch a polyline along that
    /// side; each gets its label as text, on the layer QLD_&lt;id&gt;.
    /// </summary>
    public abstract class DetailDrawer : IDrawer
    {
        /// <summary>
        /// In drawing units, which are metres on the plan: items stand 20 off the centreline,
        /// labels sit 5 further out, and text is 2.5 high.
        /// </summary>
        private const double SideOffset = 20.0;
        private const double LabelGap = 5.0;
        private const double TextHeight = 2.5;

        protected DetailDrawer(DrawerDefinition definition)
        {
            Definition = definition;
        }

        public DrawerDefinition Definition { get; }
        public string LayerName => "QLD_" + Definition.Id;

        public int Draw(string excelPath)
        {
            if (string.IsNullOrWhiteSpace(excelPath) || !File.Exists(excelPath))
                throw new FileNotFoundException("Không tìm thấy file Excel.", excelPath);

            using var wb = new XLWorkbook(excelPath);
            // A workbook without this kind's sheet draws nothing and never touches the drawing,
            // not even to add the layer.
            if (!wb.Worksheets.TryGetWorksheet(Definition.Id, out var ws)) return 0;

            int count = 0;
            CadDocumentService.WriteModelSpace((tr, db, ms) =>
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // An empty sheet gives no last used row, so the fallback of 1 skips the loop.
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
                for (int row = 2; row <= lastRow; row++)
                {
                    // Rows whose Lý trình does not parse are skipped and not counted.
                    if (!LyTrinhParser.Parse(Cell(ws, row, 1), out var km, out var m)) continue;
                    // Right side gives -1, putting the item below the centreline at y = -20 with
                    // its label at -25; left gives +20 and +25.
                    var side = HlgtRecord.IsRightSideText(Cell(ws, row, 3)) ? -1 : 1;
                    var x = BinhDoDrawer.ChainageX(km, m);
                    var y = side * SideOffset;
                    if (LyTrinhParser.Parse(Cell(ws, row, 2), out var kmEnd, out var mEnd))
                    {
                        var xEnd = BinhDoDrawer.ChainageX(kmEnd, mEnd);
                        CadDocumentService.Append(tr, ms,
                            CadDocumentService.MakePolyline(false, new Point2d(x, y), new Point2d(xEnd, y)), LayerName);
                        // The label moves to the middle of the stretch: Km3+200 to Km3+450 gives x
                        // 3200 and 3450, a line at y = 20 on the left, and the label at x 3325, y
                        // 25.
                        x = (x + xEnd) / 2;
                    }
                    else
                    {
                        // Needs a block definition named exactly as the id in the drawing's block
                        // table.
                        CadDocumentService.Append(tr, ms, new BlockReference(new Point3d(x, y, 0), blocks[Definition.Id]), LayerName);
                    }
                    CadDocumentService.AddText(tr, ms, LayerName, new Point3d(x, y + side * LabelGap, 0), Cell(ws, row, 4), TextHeight);
                    count++;
                }
            }, LayerName);
            return count;
        }

        private static string Cell(IXLWorksheet ws, int row, int col) => ws.Cell(row, col).GetString().Trim();
    }

    /// <summary>
    /// Each subclass only passes its definition on; sheet, block and layer all follow from its id.
    /// </summary>
    public sealed class CotKmDrawer : DetailDrawer { public CotKmDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class CotHDrawer : DetailDrawer { public CotHDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class BienBaoDrawer : DetailDrawer { public BienBaoDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class HoLanDrawer : DetailDrawer { public HoLanDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class CocTieuDrawer : DetailDrawer { public CocTieuDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class HuHongDrawer : DetailDrawer { public HuHongDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class DoDocDrawer : DetailDrawer { public DoDocDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class CongDrawer : DetailDrawer { public CongDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class RanhDrawer : DetailDrawer { public RanhDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class KeDrawer : DetailDrawer { public KeDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class DaunoiDrawer : DetailDrawer { public DaunoiDrawer(DrawerDefinition definition) : base(definition) { } }
    public sealed class DiaGioiDrawer : DetailDrawer { public DiaGioiDrawer(DrawerDefinition definition) : base(definition) { } }
}
