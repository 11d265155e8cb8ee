/*
 * Fixed list of the twelve item kinds the drawers handle, each an id and a Vietnamese label;
 * DetailDrawer uses the id as worksheet name, block name and layer suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QLDAutoCADPlugin.Configuration
{
    public sealed class DrawerDefinition
    {
        public DrawerDefinition(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }
        public string Label { get; }
    }

    public static class DrawerCatalog
    {
        /// <summary>
        /// Created once and shared; the order written here is the list order.
        /// </summary>
        public static IReadOnlyList<DrawerDefinition> All { get; } = new[]
        {
            new DrawerDefinition("COT_KM", "Cột Km"),
            new DrawerDefinition("COT_H", "Cột H"),
            new DrawerDefinition("BIENBAO", "Biển báo"),
            new DrawerDefinition("HOLAN", "Hộ lan"),
            new DrawerDefinition("COC_TIEU", "Cọc tiêu"),
            new DrawerDefinition("MATDUONG", "Hư hỏng mặt đường"),
            new DrawerDefinition("DODOC", "Độ dốc"),
            new DrawerDefinition("CONG", "Cống"),
            new DrawerDefinition("RANH", "Rãnh"),
            new DrawerDefinition("KE", "Kè"),
            new DrawerDefinition("DAUNOI", "Đấu nối"),
            new DrawerDefinition("DIAPHAN", "Địa phận hành chính")
        };

        /// <summary>
        /// Matches ignoring case, so "cot_km" finds COT_KM; an unknown or null id yields null.
        /// </summary>
        public static DrawerDefinition FindById(string id)
            => All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
