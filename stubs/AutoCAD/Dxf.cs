// Stands in for AutoCAD (Database.DxfIn): the host can't be had here.
// Reads only what the plug-in's block template holds: the BLOCKS section with its LINE and CIRCLE
// entities, as group-code and value line pairs.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        public void DxfIn(string fileName, string logFilename)
        {
            // logFilename is ignored, while AutoCAD writes its import log to that file.
            var lines = File.ReadAllLines(fileName);
            var pairs = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
                pairs.Add(new KeyValuePair<int, string>(int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1].Trim()));

            var blocks = (BlockTable)BlockTableId.Target;
            bool inBlocks = false;
            BlockTableRecord block = null;
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i].Key != 0) continue;
                var group = new Dictionary<int, string>();
                for (int j = i + 1; j < pairs.Count && pairs[j].Key != 0; j++) group[pairs[j].Key] = pairs[j].Value;

                switch (pairs[i].Value)
                {
                    case "SECTION":
                        inBlocks = group.TryGetValue(2, out var name) && name == "BLOCKS";
                        break;
                    case "BLOCK" when inBlocks:
                        block = new BlockTableRecord { Name = group[2] };
                        blocks.Add(block);
                        break;
                    case "ENDBLK":
                        block = null;
                        break;
                    case "LINE" when block != null:
                        // No layer table is read from the file, so an entity on any layer but 0
                        // throws unless the drawing already has that layer.
                        block.AppendEntity(new Line(Point(group, 10), Point(group, 11)) { Layer = LayerOf(group) });
                        break;
                    case "CIRCLE" when block != null:
                        block.AppendEntity(new Circle(Point(group, 10), Vector3d.ZAxis, Number(group, 40)) { Layer = LayerOf(group) });
                        break;
                }
            }
        }

        private static double Number(Dictionary<int, string> group, int code)
            => group.TryGetValue(code, out var text) ? double.Parse(text, CultureInfo.InvariantCulture) : 0.0;

        private static Point3d Point(Dictionary<int, string> group, int code)
            => new Point3d(Number(group, code), Number(group, code + 10), Number(group, code + 20));

        private static string LayerOf(Dictionary<int, string> group)
            => group.TryGetValue(8, out var layer) ? layer : "0";
    }
}
