using System;
using System.Globalization;
using System.Text;

namespace QLDAutoCADPlugin.Hlgt
{
    /// <summary>One violation case, a row of the HLGT sheet.</summary>
    public sealed class HlgtRecord
    {
        public int Stt { get; set; }
        public string NgayLap { get; set; } = "";
        public string Duong { get; set; } = "";
        public string LyTrinh { get; set; } = "";
        public long AbsoluteMeters { get; set; }
        public string BenTuyen { get; set; } = "";
        public string ChuHo { get; set; } = "";
        public string LoaiViPham { get; set; } = "";
        public double ChieuDai { get; set; }
        public double ChieuRong { get; set; }
        public double DienTich { get; set; }
        public string TinhTrangXuLy { get; set; } = "";
        public string Handle { get; set; } = "";
        public string BlockName { get; set; } = "";

        public bool IsRightSide => IsRightSideText(BenTuyen);

        public string BenTuyenDisplay => IsRightSide ? "Phải" : "Trái";

        /// <summary>"Phải", "phai" or "P", in any case, name the right side; anything else the left.</summary>
        public static bool IsRightSideText(string benTuyen)
        {
            var text = (benTuyen ?? "").Trim().Normalize(NormalizationForm.FormC);
            return text.Equals("Phải", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("phai", StringComparison.OrdinalIgnoreCase) ||
                   text.Equals("P", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A date, or a date and time, in the current culture becomes dd/MM/yyyy; any
        /// other text comes back as it is.</summary>
        public static string FormatDateOnly(string text)
            => DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
                ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                : text;
    }

    /// <summary>Where a case's block reference was placed, as HlgtHandleStore keeps it.</summary>
    public sealed class HlgtHandleEntry
    {
        public int Stt { get; set; }
        public string Handle { get; set; } = "";
        public string BlockName { get; set; } = "";
    }
}
