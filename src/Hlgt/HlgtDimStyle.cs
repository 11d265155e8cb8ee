/*
 * Creates or updates one named dimension style, makes it current in the database and copies the
 * same values into the session's dimension system variables. SetAsCurrent(Document) locks the
 * document and runs Ensure in its own transaction. It commits that transaction before it sets
 * system variables and queues a -DIMSTYLE restore command. SetAsCurrent(Database) takes that path
 * only when the database belongs to the active document; otherwise it uses no lock and sends no
 * command. Ensure can also run inside a caller's transaction, which the caller must then commit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace QLDAutoCADPlugin.Hlgt
{
    public static class HlgtDimStyle
    {
        public const string StyleName = "HLGT_SOHOA";
        private const string ArchTick = "_ArchTick";
        private const double OverallScale = 0.7;

        public static void Ensure(Transaction tr, Database db)
        {
            var table = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            DimStyleTableRecord rec;
            if (table.Has(StyleName))
            {
                rec = (DimStyleTableRecord)tr.GetObject(table[StyleName], OpenMode.ForWrite);
            }
            else
            {
                rec = new DimStyleTableRecord { Name = StyleName };
                // The table was opened for read; it is upgraded to write only when a record has to
                // be added.
                table.UpgradeOpen();
                var id = table.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                // The new record is reopened for write through the transaction, so both branches
                // pass ApplySampleSettings a record open in the same way.
                rec = (DimStyleTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            }

            ApplySampleSettings(tr, db, rec);
            // Setting Dimstyle and then copying the record's values with SetDimstyleData makes
            // them current; if the copy throws, the style is still saved and set as current.
            db.Dimstyle = rec.ObjectId;
            try { db.SetDimstyleData(rec); } catch { }
        }

        public static void SetAsCurrent(Document doc)
        {
            if (doc is null) return;
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Ensure(tr, db);
                tr.Commit();
            }
            ApplyCurrentSysVars();
            // The restore runs after the transaction has committed and the lock has been released.
            RestoreViaCommand(doc);
        }

        public static void SetAsCurrent(Database db)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is not null && ReferenceEquals(doc.Database, db))
            {
                SetAsCurrent(doc);
                return;
            }
            // This branch takes no document lock and queues no command, so only the database
            // record and the session variables change.
            using var tr = db.TransactionManager.StartTransaction();
            Ensure(tr, db);
            tr.Commit();
            ApplyCurrentSysVars();
        }

        private static void RestoreViaCommand(Document doc)
        {
            try
            {
                // The string is queued to run after the current command ends, and the trailing
                // newline ends its input. If queuing throws, Editor.Command runs it directly
                // instead, and any error there is ignored.
                doc.SendStringToExecute($"_.-DIMSTYLE _R {StyleName}\n",
                    true, false, false);
            }
            catch
            {
                try { doc.Editor.Command("_.-DIMSTYLE", "_R", StyleName); } catch { }
            }
        }

        private static void ApplyCurrentSysVars()
        {
            // DIMSTYLE is read-only in AutoCAD; its failure must not keep the variables below unset.
            try { Application.SetSystemVariable("DIMSTYLE", StyleName); } catch { }
            // All of these share one try, so the first variable that fails stops the rest from
            // being set.
            try
            {
                Application.SetSystemVariable("DIMLFAC", 0.5);
                Application.SetSystemVariable("DIMSCALE", OverallScale);
                Application.SetSystemVariable("DIMTXT", 2.0);
                Application.SetSystemVariable("DIMASZ", 1.5);
                Application.SetSystemVariable("DIMPOST", "");
                Application.SetSystemVariable("DIMDEC", 1);
                Application.SetSystemVariable("DIMEXO", 0.75);
                Application.SetSystemVariable("DIMTAD", 1);
                Application.SetSystemVariable("DIMTIH", 0);
                Application.SetSystemVariable("DIMTOH", 0);
                Application.SetSystemVariable("DIMSAH", 1);
                Application.SetSystemVariable("DIMBLK1", ArchTick);
                Application.SetSystemVariable("DIMBLK2", ArchTick);
            }
            catch { }
        }

        private static void ApplySampleSettings(Transaction tr, Database db, DimStyleTableRecord s)
        {
            s.Dimlfac = 0.5;
            s.Dimscale = OverallScale;
            s.Dimtxt = 2.0;
            s.Dimasz = 1.5;
            s.Dimgap = 0.6;
            s.Dimexe = 0.8;
            s.Dimexo = 0.75;
            s.Dimdle = 0.0;
            s.Dimdli = 3.0;
            s.Dimpost = "";
            s.Dimdec = 1;
            s.Dimzin = 0;
            s.Dimtih = false;
            s.Dimtoh = false;
            s.Dimtad = 1;
            s.Dimtix = true;
            // ACI 7 is used for dimension lines, extension lines and text alike.
            var color = Color.FromColorIndex(ColorMethod.ByAci, 7);
            s.Dimclrd = color;
            s.Dimclre = color;
            s.Dimclrt = color;
            s.Dimsah = true;
            var tick = EnsureArchTick(tr, db);
            // If the tick block can't be obtained, the arrowhead settings are left unchanged.
            if (!tick.IsNull)
            {
                s.Dimblk1 = tick;
                s.Dimblk2 = tick;
            }
        }

        /// <summary>
        /// If the tick block is absent, DIMBLK1 is set to its name and the block table is checked
        /// again. Null is returned when the block still isn't there, so the caller must test
        /// IsNull.
        /// </summary>
        private static ObjectId EnsureArchTick(Transaction tr, Database db)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (table.Has(ArchTick))
                return table[ArchTick];
            try
            {
                Application.SetSystemVariable("DIMBLK1", ArchTick);
            }
            catch { }
            table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return table.Has(ArchTick) ? table[ArchTick] : ObjectId.Null;
        }
    }
}
