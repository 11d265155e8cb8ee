/*
 * Maps a catalog definition's Id to its drawer class and passes the definition to the constructor.
 * Ids match exactly and case-sensitively, and any unmatched id throws NotSupportedException.
 */
using System;
using QLDAutoCADPlugin.Configuration;
using QLDAutoCADPlugin.Drawers;

namespace QLDAutoCADPlugin.Services
{
    public static class DrawerFactory
    {
        public static IDrawer Create(DrawerDefinition def)
        {
            switch (def.Id)
            {
                case "DODOC": return new DoDocDrawer(def);
                case "DAUNOI": return new DaunoiDrawer(def);
                case "BIENBAO": return new BienBaoDrawer(def);
                case "HOLAN": return new HoLanDrawer(def);
                case "KE": return new KeDrawer(def);
                // MATDUONG creates HuHongDrawer and DIAPHAN creates DiaGioiDrawer; id and class
                // names differ here, so trace these drawers by id.
                case "MATDUONG": return new HuHongDrawer(def);
                case "RANH": return new RanhDrawer(def);
                case "CONG": return new CongDrawer(def);
                case "DIAPHAN": return new DiaGioiDrawer(def);
                case "COC_TIEU": return new CocTieuDrawer(def);
                case "COT_KM": return new CotKmDrawer(def);
                case "COT_H": return new CotHDrawer(def);
                default:
                    throw new NotSupportedException("Chưa hỗ trợ drawer: " + def.Id);
            }
        }
    }
}
