/*
 * Holds the fixed names and numbers shared by the HLGT code: the sheet name, drawing conventions
 * in real metres, CAD layer names, the workbench area and the rule that turns a row's Stt into a
 * block name.
 */
namespace QLDAutoCADPlugin.Hlgt
{
    public static class HlgtConstants
    {
        // Sheet Excel.
        public const string SheetName = "HLGT";
        public const string AppTitle = "HLGT";

        // Quy ước bản vẽ (mét thực).
        public const double DatDuongBoMeters = 1.0;
        public const double HlatMeters = 9.0;
        /// <summary>
        /// The plan placement code splits each kilometre at this metre mark into two rows.
        /// </summary>
        public const int SegmentMeters = 500;

        // Layer CAD
        public const string LayerLine = "HL_LINE";
        public const string LayerDim = "HL_DIM";
        public const string LayerText = "HL_TEXT";
        public const string LayerBlock = "HL_BLOCK";
        public const string LayerHatch = "HL_HATCH";
        public const string LayerTemp = "HL_TEMP";
        public const string LayerBorder = "HL_BORDER";
        public const string LayerGuide = "HL_GUIDE";

        // Workbench: vùng làm việc.
        public const double WorkbenchOriginX = -80000.0;
        public const double WorkbenchOriginY = -80000.0;
        public const double WorkbenchHalfSize = 1000.0;

        /// <summary>
        /// Stt is zero-padded to five digits, so 42 gives "HL_00042" and 123456 gives "HL_123456".
        /// </summary>
        public static string BlockName(int stt) => $"HL_{stt:D5}";
    }
}
