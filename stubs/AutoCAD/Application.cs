// Stand-in for AutoCAD (not Autodesk's code): the application side (documents, editor, selection sets).
// Opening a document reads a drawing in the stand-in's text format (see DwgFile.cs). No commands run here:
// SendStringToExecute only echoes the command on the editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// The open documents
        /// </summary>
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> docs = new List<Document>();
        private Document active;
        private int untitled;

        internal DocumentCollection()
        {
        }

        /// <summary>
        /// The current document; making one current makes its database the working database
        /// </summary>
        public Document MdiActiveDocument
        {
            get { return active; }
            set
            {
                active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
            }
        }

        /// <summary>
        /// Open a drawing file as a document and make it current
        /// </summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileShare.ReadWrite, true, "");
            return Show(new Document(Path.GetFullPath(fileName), db));
        }

        /// <summary>
        /// A new drawing ("Drawing1.dwg", ...) from a template file, or the default drawing when none is given; it becomes current
        /// </summary>
        public Document Add(string templateFileName)
        {
            Database db;
            if (string.IsNullOrEmpty(templateFileName))
            {
                db = new Database(true, false);
            }
            else
            {
                db = new Database(false, true);
                db.ReadDwgFile(templateFileName, FileShare.Read, true, "");
            }
            string name = "Drawing" + (++untitled) + ".dwg";
            db.Filename = name;
            return Show(new Document(name, db));
        }

        private Document Show(Document doc)
        {
            docs.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Remove(Document doc)
        {
            docs.Remove(doc);
            if (active == doc)
                MdiActiveDocument = docs.LastOrDefault();
        }

        public IEnumerator GetEnumerator() => docs.ToList().GetEnumerator();
    }

    public sealed class Document
    {
        internal Document(string name, Database db)
        {
            Name = name;
            Database = db;
            Editor = new Editor();
        }

        /// <summary>
        /// Full path of the drawing, or "DrawingN.dwg" for a new one
        /// </summary>
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// The stand-in has no command processor: the command is only echoed on the editor
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (echoCommand)
                Editor.WriteMessage(Environment.NewLine + "Command: " + command.Trim());
        }

        /// <summary>
        /// Close the document without saving
        /// </summary>
        public void CloseAndDiscard()
        {
            Core.Application.DocumentManager.Remove(this);
            Database.Dispose();
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        internal Editor()
        {
        }

        /// <summary>
        /// The command line: the stand-in writes to the console
        /// </summary>
        public void WriteMessage(string message) => Console.Write(message);
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        private SelectionSet(ObjectId[] ids)
        {
            this.ids = (ObjectId[])ids.Clone();
        }

        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);

        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }
}
