/*
 * Holds the tool's user settings in one cached object and mirrors it to a JSON file. The cache is
 * filled on the first property read, or at once by EnsureDefaults, and each setter changes the
 * shared object and rewrites the whole file. The class also checks that a drawing is open and
 * finds the block template beside the DLL.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using QLDAutoCADPlugin.Cad;

namespace QLDAutoCADPlugin.Configuration
{
    /// <summary>
    /// The tool's settings, kept as JSON in the QLDTool folder under ApplicationData beside the
    /// session and the handle store. Every setter saves at once.
    /// </summary>
    public static class QldSettings
    {
        /// <summary>
        /// Serialised with Newtonsoft defaults, so property names are the JSON keys; a key missing
        /// from the file keeps its initial value of null, 0 or "Light".
        /// </summary>
        private sealed class Values
        {
            public string ExcelDataPath { get; set; }
            public string HlgtExcelPath { get; set; }
            public string HlgtTitle { get; set; }
            public string HlgtChieuDi { get; set; }
            public string HlgtChieuVe { get; set; }
            public int HlgtKmStart { get; set; }
            public int HlgtKmEnd { get; set; }
            public string UiTheme { get; set; } = "Light";
        }

        private static Values _values;

        private static string SettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QLDTool", "settings.json");

        /// <summary>
        /// A missing or unreadable file gives in-memory defaults that are not written until a
        /// setter or EnsureDefaults saves.
        /// </summary>
        private static Values Current => _values ??= Read() ?? new Values();

        public static string DefaultExcelPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QLDTool", "QLD_DuLieu.xlsx");

        public static string ExcelDataPath { get => Current.ExcelDataPath; set => Set(v => v.ExcelDataPath = value); }
        public static string HlgtExcelPath { get => Current.HlgtExcelPath; set => Set(v => v.HlgtExcelPath = value); }
        public static string HlgtTitle { get => Current.HlgtTitle; set => Set(v => v.HlgtTitle = value); }
        public static string HlgtChieuDi { get => Current.HlgtChieuDi; set => Set(v => v.HlgtChieuDi = value); }
        public static string HlgtChieuVe { get => Current.HlgtChieuVe; set => Set(v => v.HlgtChieuVe = value); }
        public static int HlgtKmStart { get => Current.HlgtKmStart; set => Set(v => v.HlgtKmStart = value); }
        public static int HlgtKmEnd { get => Current.HlgtKmEnd; set => Set(v => v.HlgtKmEnd = value); }
        public static string UiTheme { get => Current.UiTheme; set => Set(v => v.UiTheme = value); }

        /// <summary>Loads the file; a missing or unreadable one is written anew with the defaults.</summary>
        public static void EnsureDefaults()
        {
            // Rereads the file even when values are already cached.
            _values = Read();
            if (_values != null) return;
            _values = new Values();
            Save();
        }

        /// <summary>
        /// Called only for its throw: with no drawing open it raises the user-facing
        /// InvalidOperationException, and the returned document is discarded.
        /// </summary>
        public static void ValidateForDraw() => CadDocumentService.GetActiveDocument();

        /// <summary>The block template shipped in the Templates folder beside the plug-in DLL.</summary>
        public static string ResolveBlockTemplatePath()
        {
            var path = Path.Combine(QldInstallPaths.PluginDirectory, "Templates", "QLD_Blocks.dxf");
            if (!File.Exists(path))
                throw new FileNotFoundException("Không tìm thấy thư viện block (template) cạnh DLL plugin.", path);
            return path;
        }

        private static Values Read()
        {
            try
            {
                return File.Exists(SettingsPath)
                    ? JsonConvert.DeserializeObject<Values>(File.ReadAllText(SettingsPath))
                    : null;
            }
            catch
            {
                // Any read or JSON error is treated like a missing file, so EnsureDefaults then
                // overwrites that file with defaults.
                return null;
            }
        }

        private static void Set(Action<Values> change)
        {
            change(Current);
            Save();
        }

        private static void Save()
        {
            // Creates the QLDTool folder on the first save; a failing write throws out of the
            // setter after the cached value has already changed.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(Current, Formatting.Indented));
        }
    }
}
