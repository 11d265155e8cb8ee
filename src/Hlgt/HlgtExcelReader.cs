/*
 * Reads the HLGT sheet of a workbook into HlgtRecord objects and writes back per-row handles and
 * the route's travel directions. Column numbers are fixed: 1 Stt, 4 chainage, 8–10 sizes, 11
 * status, 12 handle, 13 block name, 14–15 directions. Data rows run from 2 to the last used row,
 * and row 1 holds the headers. Each public method opens the file afresh, so what one call saves is
 * seen by the next. Load may save the status header. Direction headers added by Load or
 * LoadPlanDirections stay in memory only; SavePlanDirections writes them to the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QLDAutoCADPlugin.Geometry;
using ClosedXML.Excel;

namespace QLDAutoCADPlugin.Hlgt
{
    public static class HlgtExcelReader
    {
        public static List<HlgtRecord> Load(string excelPath)
        {
            if (string.IsNullOrWhiteSpace(excelPath) || !File.Exists(excelPath))
                throw new FileNotFoundException("Không tìm thấy file Excel.", excelPath);

            using var wb = new XLWorkbook(excelPath);
            if (!wb.Worksheets.TryGetWorksheet(HlgtConstants.SheetName, out var ws))
                throw new InvalidOperationException("Không tìm thấy sheet 'HLGT'. Thêm sheet HLGT theo mẫu (STT, Ngày lập, Đường, Km, Bên tuyến, Chủ hộ…).");

            // The header match is exact and ordinal. A save that fails, for example because the
            // file is open elsewhere, is ignored, and reading goes on.
            if (!string.Equals(Cell(ws, 1, 11), "Tình trạng xử lý", StringComparison.Ordinal))
            {
                ws.Cell(1, 11).Value = "Tình trạng xử lý";
                try { wb.Save(); } catch { }
            }

            EnsureDirectionHeaders(ws);
            var list = new List<HlgtRecord>();
            // A sheet with no used rows gives 1, so the loop is skipped and an empty list is
            // returned.
            int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (int row = 2; row <= lastRow; row++)
            {
                var sttText = Cell(ws, row, 1);
                var kmText = Cell(ws, row, 4); // Km — cột 4 theo mẫu
                // A row is skipped only when both Stt and Km are blank; a row with either one is
                // read.
                if (string.IsNullOrWhiteSpace(sttText) && string.IsNullOrWhiteSpace(kmText)) continue;

                // A non-numeric Stt becomes the count of records so far plus one; for example, the
                // third kept row with Stt "a" gets 3, whatever Stt other rows hold.
                if (!int.TryParse(sttText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stt))
                    stt = list.Count + 1;

                // The chainage text is cut to its first alternative before parsing. Km 12 and m
                // 345 give AbsoluteMeters 12345.
                LyTrinhParser.Parse(NormalizeLyTrinh(Cell(ws, row, 4)), out var kmS, out var mS);
                long abs = kmS * 1000L + mS;

                var chieuDai = ParseDouble(Cell(ws, row, 8));
                var chieuRong = ParseDouble(Cell(ws, row, 9));
                var dienTich = ParseDouble(Cell(ws, row, 10));
                // Area is derived only when it is missing or non-positive and both sides are
                // positive; 4 by 2.5 gives 10.
                if (dienTich <= 0 && chieuDai > 0 && chieuRong > 0)
                    dienTich = chieuDai * chieuRong;

                // LyTrinh is rebuilt from the parsed parts, so m is padded to three digits: km 3,
                // m 45 gives "Km3+045".
                list.Add(new HlgtRecord
                {
                    Stt = stt,
                    NgayLap = Cell(ws, row, 2),
                    Duong = Cell(ws, row, 3),
                    LyTrinh = $"Km{kmS}+{mS:D3}",
                    AbsoluteMeters = abs,
                    BenTuyen = Cell(ws, row, 5),
                    ChuHo = Cell(ws, row, 6),
                    LoaiViPham = Cell(ws, row, 7),
                    ChieuDai = chieuDai,
                    ChieuRong = chieuRong,
                    DienTich = dienTich,
                    TinhTrangXuLy = Cell(ws, row, 11),
                    Handle = Cell(ws, row, 12),
                    BlockName = HlgtConstants.BlockName(stt)
                });
            }
            return list;
        }

        /// <summary>
        /// Writes to the first row whose Stt parses and matches. The workbook is saved even when no
        /// row matches, but not when the sheet is missing. A row whose Stt Load replaced with a
        /// count is never matched.
        /// </summary>
        public static void SaveHandle(string excelPath, int stt, string handle, string blockName)
        {
            using var wb = new XLWorkbook(excelPath);
            if (!wb.Worksheets.TryGetWorksheet(HlgtConstants.SheetName, out var ws)) return;
            int last = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (int row = 2; row <= last; row++)
            {
                if (!int.TryParse(Cell(ws, row, 1), out var s)) continue;
                if (s != stt) continue;
                ws.Cell(row, 12).Value = handle ?? "";
                ws.Cell(row, 13).Value = blockName ?? "";
                break;
            }
            wb.Save();
        }

        /// <summary>
        /// Returns the directions from the first row that has either one set, so a row with only
        /// one direction gives an empty string for the other. Both stay empty when the file or
        /// sheet is missing.
        /// </summary>
        public static void LoadPlanDirections(string excelPath, out string chieuDi, out string chieuVe)
        {
            chieuDi = "";
            chieuVe = "";
            if (string.IsNullOrWhiteSpace(excelPath) || !File.Exists(excelPath)) return;
            using var wb = new XLWorkbook(excelPath);
            if (!wb.Worksheets.TryGetWorksheet(HlgtConstants.SheetName, out var ws)) return;
            EnsureDirectionHeaders(ws);
            int last = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (int row = 2; row <= last; row++)
            {
                var di = Cell(ws, row, 14);
                var ve = Cell(ws, row, 15);
                if (!string.IsNullOrWhiteSpace(di) || !string.IsNullOrWhiteSpace(ve))
                {
                    chieuDi = di;
                    chieuVe = ve;
                    return;
                }
            }
        }

        public static void SavePlanDirections(string excelPath, string chieuDi, string chieuVe)
        {
            if (string.IsNullOrWhiteSpace(excelPath) || !File.Exists(excelPath)) return;
            using var wb = new XLWorkbook(excelPath);
            if (!wb.Worksheets.TryGetWorksheet(HlgtConstants.SheetName, out var ws)) return;
            EnsureDirectionHeaders(ws);
            int last = ws.LastRowUsed()?.RowNumber() ?? 1;
            // Chiều đi/về áp dụng cho cả bảng (các dòng trong sheet là cùng một tuyến đường).
            if (last < 2) last = 2;
            for (int row = 2; row <= last; row++)
            {
                if (string.IsNullOrWhiteSpace(Cell(ws, row, 1)) && string.IsNullOrWhiteSpace(Cell(ws, row, 4)))
                    continue;
                ws.Cell(row, 14).Value = chieuDi ?? "";
                ws.Cell(row, 15).Value = chieuVe ?? "";
            }
            // Row 2 is always written, even when it is blank, so a sheet with no data rows still
            // stores the directions, and LoadPlanDirections can find them there.
            ws.Cell(2, 14).Value = chieuDi ?? "";
            ws.Cell(2, 15).Value = chieuVe ?? "";
            wb.Save();
        }

        private static void EnsureDirectionHeaders(IXLWorksheet ws)
        {
            if (!string.Equals(Cell(ws, 1, 14), "Chiều đi", StringComparison.Ordinal))
                ws.Cell(1, 14).Value = "Chiều đi";
            if (!string.Equals(Cell(ws, 1, 15), "Chiều về", StringComparison.Ordinal))
                ws.Cell(1, 15).Value = "Chiều về";
        }

        /// <summary>
        /// Values are read as trimmed strings, so numbers and dates come back as text and blank
        /// cells as "".
        /// </summary>
        private static string Cell(IXLWorksheet ws, int row, int col)
            => ws.Cell(row, col).GetString()?.Trim() ?? "";

        /// <summary>
        /// Keeps the text before the first " hoặc " and then before the first '/'. For example,
        /// "Km3+200 hoặc Km3+250" and "Km3+200/Km3+300" both give "Km3+200".
        /// </summary>
        private static string NormalizeLyTrinh(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var s = text.Trim();
            foreach (var sep in new[] { " hoặc ", " hoac ", " Hoặc ", " HOẶC " })
            {
                var idx = s.IndexOf(sep, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0) { s = s.Substring(0, idx).Trim(); break; }
            }
            var slash = s.IndexOf('/');
            if (slash >= 0) s = s.Substring(0, slash).Trim();
            return s;
        }

        /// <summary>
        /// A comma is read as a decimal point, so "2,5" gives 2.5. "1,234.5" becomes "1.234.5",
        /// which fails to parse and gives 0, as does any other unparsable text.
        /// </summary>
        private static double ParseDouble(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            text = text.Replace(",", ".");
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
