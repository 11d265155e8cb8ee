/*
 * Runs the HLGT feature against real xlsx files and a fresh drawing. MakeWorkbook writes each
 * case's rows. HlgtExcelReader loads them into records. HlgtService draws the plan frames and
 * places or finds a case's block, and the tests check the resulting entities, the saved handles
 * and the written cells. The placement test calls FocusCase three times in order: first it
 * inserts, then it finds the block by handle, and after the handle is forgotten it inserts again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using ClosedXML.Excel;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.Hlgt;
using Xunit;

namespace QLDAutoCADPlugin.Tests
{
    public class HlgtTests : DrawingTest
    {
        /// <summary>
        /// Only header cells 1 and 11 are written. Data starts at row 2, column 1, and FromObject
        /// keeps ints, doubles and strings as their own cell types.
        /// </summary>
        private static string MakeWorkbook(params object[][] rows)
        {
            var path = TempFile("hlgt.xlsx");
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(HlgtConstants.SheetName);
            ws.Cell(1, 1).Value = "STT";
            ws.Cell(1, 11).Value = "Ghi chú";
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            wb.SaveAs(path);
            return path;
        }

        [Fact]
        public void LoadReadsTheRecords()
        {
            // The first row holds two chainages joined by text, and its dimension 2.5 is written
            // as the text "2,5". The second row leaves STT blank and puts 12 in column 10.
            var path = MakeWorkbook(
                new object[] { 3, "01/02/2024", "QL1A", "Km3+620 hoặc Km3+640", "Phải", "Nguyễn Văn A", "Lấn chiếm", 4, "2,5" },
                new object[] { "", "", "QL1A", "Km5+010/Km5+020", "Trái", "Trần Thị B", "Xây dựng", "", "", 12 });

            var records = HlgtExcelReader.Load(path);

            Assert.Equal(2, records.Count);
            var first = records[0];
            // The first listed chainage is kept, so Km3+620 gives 3620 m. The area is 4 × 2.5 =
            // 10, and STT 3 is padded to HL_00003.
            Assert.Equal((3, "Km3+620", 3620L, 10.0, "HL_00003"), (first.Stt, first.LyTrinh, first.AbsoluteMeters, first.DienTich, first.BlockName));
            var second = records[1];
            // The blank STT takes 2, and the area comes from column 10.
            Assert.Equal((2, "Km5+010", 12.0), (second.Stt, second.LyTrinh, second.DienTich));
            using var wb = new XLWorkbook(path);
            // Loading also rewrites the header in column 11.
            Assert.Equal("Tình trạng xử lý", wb.Worksheet(HlgtConstants.SheetName).Cell(1, 11).GetString());
        }

        [Fact]
        public void PlanDrawsFramesAndMakesHlgtSohoaCurrent()
        {
            var frames = HlgtService.DrawPlan("Bình đồ HLGT QL1A", 3, 6, true, "Đi Hà Nội", "Về Lạng Sơn");

            // Three frames give 3 borders and 2 × 5 lines each, and each frame shows the first
            // direction text twice.
            Assert.Equal(3, frames);
            Assert.Equal(3, ModelSpace<Polyline>(HlgtConstants.LayerBorder).Count);
            Assert.Equal(3 * 2 * 5, ModelSpace<Line>(HlgtConstants.LayerLine).Count);
            var texts = ModelSpace<DBText>(HlgtConstants.LayerText).Select(t => t.TextString).ToList();
            Assert.Contains("Km 5+500", texts);
            Assert.Equal(6, texts.Count(t => t == "Đi Hà Nội"));
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
                Assert.Equal(HlgtDimStyle.StyleName, ((DimStyleTableRecord)tr.GetObject(db.Dimstyle, OpenMode.ForRead)).Name);
            Assert.Contains(Doc.CommandsSent, c => c.Contains(HlgtDimStyle.StyleName));

            var path = MakeWorkbook(new object[] { 1, "", "", "Km3+100" });
            // The directions written into the workbook must read back unchanged.
            HlgtExcelReader.SavePlanDirections(path, "Đi Hà Nội", "Về Lạng Sơn");
            HlgtExcelReader.LoadPlanDirections(path, out var di, out var ve);
            Assert.Equal(("Đi Hà Nội", "Về Lạng Sơn"), (di, ve));
        }

        [Fact]
        public void OpeningACasePlacesItOnceThenFindsIt()
        {
            var path = MakeWorkbook(new object[] { 17, "", "QL1A", "Km3+620", "Phải", "Nguyễn Văn A", "Lấn chiếm", 4, 2.5 });
            // The workbook path is stored in settings before FocusCase runs.
            QldSettings.HlgtExcelPath = path;
            var record = HlgtExcelReader.Load(path).Single();

            // With no handle yet, FocusCase inserts HL_00017 at PlanInsertPoint and scales it from
            // the definition's extents. It leaves nothing on the temp layer. It writes the handle
            // to the record, to the handle store, and to columns 12 and 13 of the case's row.
            var placedText = HlgtService.FocusCase(record, 3);

            var placed = Assert.Single(ModelSpace<BlockReference>(HlgtConstants.LayerBlock));
            Assert.Equal("HL_00017", placed.Name);
            var expected = HlgtInsertManager.PlanInsertPoint(record, 3);
            Assert.Equal((expected.X, expected.Y), (placed.Position.X, placed.Position.Y));
            Assert.Equal(HlgtInsertManager.HoSoScale(DefinitionExtents("HL_00017")), placed.ScaleFactors.X, 9);
            Assert.Empty(ModelSpace<Entity>(HlgtConstants.LayerTemp));
            var handle = placed.Handle.ToString();
            Assert.Equal(handle, record.Handle);
            Assert.Equal(handle, HlgtHandleStore.Find(17).Handle);
            using (var wb = new XLWorkbook(path))
            {
                var row = wb.Worksheet(HlgtConstants.SheetName).Row(2);
                Assert.Equal((handle, "HL_00017"), (row.Cell(12).GetString(), row.Cell(13).GetString()));
            }
            Assert.Contains("Km3+620", placedText);

            // A freshly loaded record finds the block through its saved handle, inserts nothing,
            // and centres the view on the block's extents.
            var foundText = HlgtService.FocusCase(HlgtExcelReader.Load(path).Single(), 3);

            Assert.StartsWith("Đã mở hồ sơ STT 17", foundText);
            Assert.Single(ModelSpace<BlockReference>(HlgtConstants.LayerBlock));
            var view = Doc.Editor.GetCurrentView();
            var ext = placed.GeometricExtents;
            Assert.Equal(((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2),
                (view.CenterPoint.X, view.CenterPoint.Y));

            // With its handle forgotten the case is drawn again; the reference placed before
            // keeps the rebuilt definition.
            File.Delete(Path.Combine(AppDataFolder, "hlgt_handles.json"));
            record.Handle = "";
            HlgtService.FocusCase(record, 3);

            // The second insert adds a reference beside the first, whose definition stays live.
            Assert.Equal(2, ModelSpace<BlockReference>(HlgtConstants.LayerBlock).Count);
            Assert.False(placed.BlockTableRecord.IsErased);
        }

        [Theory]
        [InlineData("Phải", true)]
        [InlineData("PHAI", true)]
        [InlineData(" p ", true)]
        [InlineData("Trái", false)]
        [InlineData("", false)]
        public void RightSideIsNamedByPhaiOrP(string benTuyen, bool right)
        {
            // Case and surrounding spaces are ignored. Anything other than the listed right-side
            // forms, including an empty string, counts as left.
            var record = new HlgtRecord { BenTuyen = benTuyen };
            Assert.Equal(right, record.IsRightSide);
            Assert.Equal(right ? "Phải" : "Trái", record.BenTuyenDisplay);
        }

        [Fact]
        public void FormatDateOnlyKeepsTheDateAndLeavesOtherText()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under vi-VN, dates print day first. A date with a time is cut to 15/03/2024, and
            // text that is not a date is returned unchanged.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("vi-VN");
            try
            {
                var date = new DateTime(2024, 3, 15, 14, 30, 0);
                Assert.Equal("15/03/2024", HlgtRecord.FormatDateOnly(date.ToString()));
                Assert.Equal("15/03/2024", HlgtRecord.FormatDateOnly(date.ToShortDateString()));
                Assert.Equal("chưa rõ", HlgtRecord.FormatDateOnly("chưa rõ"));
            }
            finally
            {
                // Restoring the culture keeps other tests from inheriting vi-VN.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Joins the extents of every entity in the definition. ids[0] seeds the box, so the
        /// definition must hold at least one entity.
        /// </summary>
        private Extents3d DefinitionExtents(string blockName)
        {
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ids = ((BlockTableRecord)tr.GetObject(table[blockName], OpenMode.ForRead)).Cast<ObjectId>().ToList();
            var ext = ((Entity)tr.GetObject(ids[0], OpenMode.ForRead)).GeometricExtents;
            foreach (var id in ids) ext.AddExtents(((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents);
            return ext;
        }
    }
}
