/*
 * Holds the entry points for drawing: each validates settings, imports template blocks into the
 * active document, then runs a drawer. DrawDetails resolves each requested id through
 * DrawerCatalog and DrawerFactory and returns each drawer's label with the count it reports.
 */
using System.Collections.Generic;
using QLDAutoCADPlugin.Cad;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.Drawers;

namespace QLDAutoCADPlugin.Services
{
    public static class DrawService
    {
        public static void ImportBlocksFromTemplate()
        {
            QldSettings.ValidateForDraw();
            var doc = CadDocumentService.GetActiveDocument();
            var n = BlockTemplateImporter.ImportAll(QldSettings.ResolveBlockTemplatePath(), doc);
            doc.Editor.WriteMessage(string.Format("\nQLD: Đã nạp/cập nhật {0} block từ template.\n", n));
        }

        public static void DrawBinhDo(int kmStart, int kmEnd, bool veMoi, string titleFromUi)
        {
            QldSettings.ValidateForDraw();
            // Template blocks are loaded or updated in the active document before the drawer runs;
            // ImportBlocksFromTemplate validates the settings again.
            ImportBlocksFromTemplate();
            BinhDoDrawer.Draw(kmStart, kmEnd, veMoi, titleFromUi);
        }

        public static IReadOnlyList<(string Label, int Count)> DrawDetails(IEnumerable<string> drawerIds)
        {
            QldSettings.ValidateForDraw();
            ImportBlocksFromTemplate();

            var path = QldSettings.ExcelDataPath;
            var results = new List<(string, int)>();

            foreach (var id in drawerIds)
            {
                var def = DrawerCatalog.FindById(id);
                // Ids missing from the catalog are skipped, so the result can be shorter than
                // drawerIds. An id that is in the catalog but unknown to DrawerFactory throws and
                // ends the loop.
                if (def == null) continue;
                var drawer = DrawerFactory.Create(def);
                var n = drawer.Draw(path);
                results.Add((def.Label, n));
            }

            return results;
        }
    }
}
