// Stands in for AutoCAD (Autodesk.AutoCAD.ApplicationServices, .Core, EditorInput): the host can't be
// had here. One empty drawing is open at the start, as in AutoCAD; messages and alerts go to the
// console; system variables keep what is set; commands sent are kept, not run.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>
        /// A variable that was never set gives null here, while AutoCAD returns that variable's
        /// current value.
        /// </summary>
        public static object GetSystemVariable(string name) => Variables.TryGetValue(name, out var value) ? value : null;
        public static void SetSystemVariable(string name, object value) => Variables[name] = value;
        public static void ShowAlertDialog(string message) => Console.WriteLine(message);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    public sealed class DocumentCollection
    {
        private readonly List<Document> _documents = new List<Document>();

        internal DocumentCollection()
        {
            Add("");
        }

        public Document MdiActiveDocument { get; private set; }
        public int Count => _documents.Count;

        /// <summary>Opens a new drawing and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            // The template name is not used: the new drawing gets the stub's default database,
            // while AutoCAD builds it from the named template.
            var doc = new Document(this);
            _documents.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            _documents.Remove(doc);
            MdiActiveDocument = _documents.Count > 0 ? _documents[_documents.Count - 1] : null;
        }
    }

    public sealed class Document
    {
        private readonly DocumentCollection _owner;

        internal Document(DocumentCollection owner)
        {
            _owner = owner;
            Editor = new Editor(this);
        }

        public Database Database { get; } = new Database(true, false);
        public Editor Editor { get; }

        /// <summary>Commands sent to the drawing, in order; the stand-in does not run them.</summary>
        public List<string> CommandsSent { get; } = new List<string>();

        public DocumentLock LockDocument() => new DocumentLock();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => CommandsSent.Add(command);

        public void CloseAndDiscard() => _owner.Close(this);
    }

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// Does nothing here, while disposing an AutoCAD DocumentLock unlocks the document.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        private readonly ApplicationServices.Document _document;
        private ViewTableRecord _view = new ViewTableRecord { Height = 1, Width = 1 };

        internal Editor(ApplicationServices.Document document)
        {
            _document = document;
        }

        public void WriteMessage(string message) => Console.Write(message);

        public void Command(params object[] parameter) => _document.CommandsSent.Add(string.Join(" ", parameter));

        public ViewTableRecord GetCurrentView()
            => new ViewTableRecord { CenterPoint = _view.CenterPoint, Height = _view.Height, Width = _view.Width };

        public void SetCurrentView(ViewTableRecord value) => _view = value;
    }
}
