using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace QLDAutoCADPlugin.Hlgt
{
    public static class HlgtHandleStore
    {
        /// <summary>
        /// Stored next to the session files in the same QLDTool folder.
        /// </summary>
        private static string StorePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QLDTool",
                "hlgt_handles.json");

        /// <summary>
        /// A missing or unreadable store gives an empty list, so callers never see null; with
        /// strict, an unreadable store throws instead.
        /// </summary>
        public static List<HlgtHandleEntry> LoadAll(bool strict = false)
        {
            try
            {
                if (!File.Exists(StorePath)) return new List<HlgtHandleEntry>();
                var json = File.ReadAllText(StorePath);
                return JsonConvert.DeserializeObject<List<HlgtHandleEntry>>(json) ?? new List<HlgtHandleEntry>();
            }
            catch when (!strict)
            {
                return new List<HlgtHandleEntry>();
            }
        }

        public static HlgtHandleEntry? Find(int stt)
        {
            return LoadAll().FirstOrDefault(x => x.Stt == stt);
        }

        /// <summary>
        /// Replaces the entry with the same Stt or appends; the whole file is rewritten each time.
        /// A store that can't be read now (locked, or not valid JSON) is left as it is, since
        /// rewriting it with this entry alone would lose the others; the workbook still keeps the
        /// handle.
        /// </summary>
        public static void Upsert(HlgtHandleEntry entry)
        {
            List<HlgtHandleEntry> all;
            try { all = LoadAll(strict: true); }
            catch { return; }
            var idx = all.FindIndex(x => x.Stt == entry.Stt);
            if (idx >= 0) all[idx] = entry;
            else all.Add(entry);

            var dir = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(all, Formatting.Indented));
        }
    }
}
