/*
 * Runs the plug-in's drawing services on the stub drawing and checks what they leave behind. Each
 * test makes a DrawService call. It then reads the results back, either from the block table for
 * the import or by layer and entity type through the ModelSpace helper that DrawingTest supplies.
 * The details test writes a small workbook with ClosedXML and points the static
 * QldSettings.ExcelDataPath at it. It then expects sheet rows to turn into placed blocks,
 * polylines and texts. The catalogue test ties each DrawerDefinition to the DetailDrawer that
 * DrawerFactory makes from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ClosedXML.Excel;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.Drawers;
using QLDAutoCADPlugin.Services;
using Xunit;

namespace QLDAutoCADPlugin.Tests
{
    public class BinhDoTests : DrawingTest
    {
        /// <summary>
        /// Thirteen names, and the asserted message count is this array's length, so a block added
        /// to the template must be added here too.
        /// </summary>
        private static readonly string[] TemplateBlocks =
        {
            "COT_KM", "COT_H", "BIENBAO", "HOLAN", "COC_TIEU", "MATDUONG", "DODOC", "CONG", "RANH", "KE",
            "DAUNOI", "DIAPHAN", BinhDoDrawer.FrameBlockName
        };

        [Fact]
        public void ImportBringsEveryTemplateBlock()
        {
            // The import's messages are read back as text; the stubs write editor messages and
            // alerts to the console.
            var output = CaptureConsole(DrawService.ImportBlocksFromTemplate);

            Assert.Contains($"Đã nạp/cập nhật {TemplateBlocks.Length} block", output);
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (var name in TemplateBlocks)
            {
                Assert.True(table.Has(name), name);
                // Each definition must also hold at least one entity, so an empty block with the
                // right name still fails.
                Assert.NotEmpty(((BlockTableRecord)tr.GetObject(table[name], OpenMode.ForRead)).Cast<ObjectId>());
            }
        }

        [Fact]
        public void PlanDrawsOneFramePerKmAndVeMoiErasesTheEarlierPlan()
        {
            // The range 2 to 5 gives one frame per km with the end excluded, at x = km × 1000:
            // 2000, 3000 and 4000.
            DrawService.DrawBinhDo(2, 5, true, "QL1A");
            Assert.Equal(new[] { 2000.0, 3000.0, 4000.0 }, FrameXs());
            // The last km of the range must be labelled Km 4 by a text on the frame layer.
            Assert.Contains(ModelSpace<DBText>(BinhDoDrawer.FrameLayer), t => t.TextString == "Km 4");

            // With false the earlier frames stay: 5000 and 6000 are added beside the first three,
            // five in all.
            DrawService.DrawBinhDo(5, 7, false, "QL1A");
            Assert.Equal(new[] { 2000.0, 3000.0, 4000.0, 5000.0, 6000.0 }, FrameXs());

            // With true only the new plan remains: one frame at 0, and just two texts on the frame
            // layer, so earlier frame texts such as Km 4 are erased too.
            DrawService.DrawBinhDo(0, 1, true, "QL1A");
            Assert.Equal(new[] { 0.0 }, FrameXs());
            Assert.Equal(2, ModelSpace<DBText>(BinhDoDrawer.FrameLayer).Count);
        }

        [Fact]
        public void DetailsDrawPointsAndStretchesFromTheirSheets()
        {
            var path = TempFile("chitiet.xlsx");
            using (var wb = new XLWorkbook())
            {
                // The third row has no chainage, and the asserts expect it to be skipped: two
                // posts rather than three, and its text is never drawn.
                Fill(wb.AddWorksheet("COT_KM"),
                    new[] { "Km1+000", "", "Trái", "Km 1" },
                    new[] { "Km1+500", "", "Phải", "H5" },
                    new[] { "", "", "Trái", "không lý trình" });
                Fill(wb.AddWorksheet("HOLAN"), new[] { "Km2+100", "Km2+350", "Phải", "Hộ lan tôn" });
                wb.SaveAs(path);
            }
            QldSettings.ExcelDataPath = path;

            // KE has no sheet and counts 0, while KHONG_CO is not in the catalogue and gets no
            // result, so four ids give three results.
            var results = DrawService.DrawDetails(new[] { "COT_KM", "HOLAN", "KE", "KHONG_CO" });

            Assert.Equal(new[] { ("Cột Km", 2), ("Hộ lan", 1), ("Kè", 0) }, results.Select(r => (r.Label, r.Count)));
            var posts = ModelSpace<BlockReference>("QLD_COT_KM");
            // Km1+000 maps to x 1000 and Km1+500 to x 1500; Trái places a post at y 20 and Phải at
            // y −20.
            Assert.Equal(new[] { (1000.0, 20.0), (1500.0, -20.0) }, posts.Select(b => (b.Position.X, b.Position.Y)));
            Assert.All(posts, b => Assert.Equal("COT_KM", b.Name));
            // The single HOLAN row becomes one polyline rather than a block, running from x 2100
            // to 2350 at y −20 because its side is Phải.
            var rail = Assert.Single(ModelSpace<Polyline>("QLD_HOLAN"));
            Assert.Equal((2100.0, 2350.0, -20.0), (rail.GetPoint2dAt(0).X, rail.GetPoint2dAt(1).X, rail.GetPoint2dAt(1).Y));
            // Only texts on layers starting QLD_ are compared, and the text of the row with no
            // chainage must be absent.
            Assert.Equal(new[] { "Km 1", "H5", "Hộ lan tôn" },
                ModelSpace<DBText>().Where(t => t.Layer.StartsWith("QLD_")).Select(t => t.TextString));

            // A workbook path that does not exist must throw FileNotFoundException rather than
            // give empty results.
            QldSettings.ExcelDataPath = TempFile("khong-co.xlsx");
            Assert.Throws<FileNotFoundException>(() => DrawService.DrawDetails(new[] { "COT_KM" }));
        }

        [Fact]
        public void EveryCatalogueIdMakesADrawer()
        {
            Assert.Equal(12, DrawerCatalog.All.Count);
            // Assert.Same needs the drawer to hold the very definition object it was made from,
            // not an equal copy.
            Assert.All(DrawerCatalog.All, d => Assert.Same(d, ((DetailDrawer)DrawerFactory.Create(d)).Definition));
            Assert.Null(DrawerCatalog.FindById("KHONG_CO"));
            // An id the factory does not know throws, even inside a hand-made definition.
            Assert.Throws<NotSupportedException>(() => DrawerFactory.Create(new DrawerDefinition("KHONG_CO", "?")));
        }

        private List<double> FrameXs()
            => ModelSpace<BlockReference>(BinhDoDrawer.FrameLayer).Select(b => b.Position.X).OrderBy(x => x).ToList();

        private static void Fill(IXLWorksheet ws, params string[][] rows)
        {
            // Row 1 holds a heading in the first column; data starts at row 2, with string c of a
            // row going to sheet column c + 1.
            ws.Cell(1, 1).Value = "Lý trình";
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = rows[r][c];
        }
    }
}
