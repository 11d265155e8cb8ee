/*
 * Base class for the drawing tests. The static constructor makes one temporary root per run and
 * points XDG_CONFIG_HOME into it, so ApplicationData resolves there under Mono. It deletes the
 * root when the process exits. Each instance adds a document in its constructor and discards it in
 * Dispose, so every test starts with its own drawing. Parallel runs are disabled because the tests
 * share this environment variable, the console and the document manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using QLDAutoCADPlugin.Cad;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QLDAutoCADPlugin.Tests
{
    /// <summary>
    /// Keeps the plug-in's files (settings, session, handle store) in a temporary folder, never
    /// the real ApplicationData, and opens a new drawing in the AutoCAD stand-in for each test.
    /// </summary>
    public abstract class DrawingTest : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each run its own folder.
        /// </summary>
        protected static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "qld-tests-" + Guid.NewGuid().ToString("N"));

        static DrawingTest()
        {
            Directory.CreateDirectory(TempRoot);
            // Mono takes ApplicationData from XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(TempRoot, "appdata"));
            // The recursive delete removes every settings, session and handle file the tests
            // wrote.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(TempRoot, true);
        }

        protected DrawingTest()
        {
            Doc = Application.DocumentManager.Add("");
        }

        protected Document Doc { get; }

        /// <summary>
        /// This resolves through the XDG_CONFIG_HOME value set above.
        /// </summary>
        protected static string AppDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QLDTool");

        /// <summary>
        /// The GUID prefix keeps repeated names apart.
        /// </summary>
        protected static string TempFile(string name) => Path.Combine(TempRoot, Guid.NewGuid().ToString("N") + "-" + name);

        /// <summary>
        /// A null layer matches entities on any layer.
        /// </summary>
        protected List<T> ModelSpace<T>(string layer = null) where T : Entity
        {
            var db = Doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var ms = CadDocumentService.OpenModelSpace(tr, db);
            return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>()
                .Where(e => layer == null || e.Layer == layer).ToList();
        }

        /// <summary>
        /// The finally block restores the console even when the action throws.
        /// </summary>
        protected static string CaptureConsole(Action action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(original); }
            return writer.ToString();
        }

        public void Dispose() => Doc.CloseAndDiscard();
    }
}
