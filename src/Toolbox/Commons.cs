using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using BrimeBex;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Toolbox
{
    /// <summary>
    /// The current document and opening drawings
    /// </summary>
    public class Commons1
    {
        public static Document ThisDocument()
        {
            return Application.DocumentManager.MdiActiveDocument;
        }

        /// <summary>
        /// The current drawing's database, null with no document open
        /// </summary>
        public static Database ThisDatabase()
        {
            return ThisDocument()?.Database;
        }

        public static Editor ThisEditor()
        {
            return ThisDocument().Editor;
        }

        public static Transaction NewTrans(Database db)
        {
            return db.TransactionManager.StartTransaction();
        }

        /// <summary>
        /// The database of the drawing: its document's when it is open (doc set), else read from the file (doc null)
        /// </summary>
        public static Database OpenDwgAsHiddenDatabase(string path, ref Document doc)
        {
            doc = null;
            foreach (Document open in Application.DocumentManager)
            {
                if (string.Equals(Path.GetFullPath(open.Name), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    doc = open;
                    return open.Database;
                }
            }
            var db = new Database(false, true);
            try
            {
                db.ReadDwgFile(path, FileShare.ReadWrite, true, "");
            }
            catch
            {
                db.Dispose();
                throw;
            }
            return db;
        }
    }

    /// <summary>
    /// Objects by handle
    /// </summary>
    public class Commons2
    {
        /// <summary>
        /// The object with this hex handle, through the drawing's transaction; null when there is none
        /// </summary>
        public static DBObject Handent(string handle, AcadDrawing dwg)
        {
            ObjectId id;
            if (!dwg.Database.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out id))
                return null;
            return dwg.Transaction.GetObject(id, OpenMode.ForRead);
        }

        /// <summary>
        /// Called once the caller's own licence check has passed; the Toolbox holds no key and checks nothing
        /// </summary>
        public static void Activate(string pass)
        {
        }
    }
}
