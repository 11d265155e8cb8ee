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
        /// A missing or unreadable store gives an empty list, so callers never see null.
        /// </summary>
        public static List<HlgtHandleEntry> LoadAll()
        {
            try
            {
                if (!File.Exists(StorePath)) return new List<HlgtHandleEntry>();
                var json = File.ReadAllText(StorePath);
                return JsonConvert.DeserializeObject<List<HlgtHandleEntry>>(json) ?? new List<HlgtHandleEntry>();
            }
            catch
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
        /// </summary>
        public static void Upsert(HlgtHandleEntry entry)
        {
            var all = LoadAll();
            var idx = all.FindIndex(x => x.Stt == entry.Stt);
            if (idx >= 0) all[idx] = entry;
            else all.Add(entry);

            var dir = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(all, Formatting.Indented));
        }
    }
}
