// Stand-in for AutoCAD (not Autodesk's code): an in-memory drawing database with handles, object ids and
// transactions. A transaction disposed without Commit restores every object changed, added or erased through
// it; a nested transaction's commit folds into its outer one. Objects opened for write stay so until the
// outermost transaction ends. Files are read and written in the text format described in DwgFile.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public enum DwgVersion
    {
        AC1015 = 23,
        AC1018 = 25,
        AC1021 = 27,
        AC1024 = 29,
        AC1027 = 31,
        AC1032 = 33,
        Current = AC1032
    }

    /// <summary>
    /// Drawing encryption settings: the stand-in writes no encrypted drawings (Database.SecurityParameters is null)
    /// </summary>
    public sealed class SecurityParameters
    {
    }

    public abstract class HostApplicationServices
    {
        /// <summary>
        /// The database commands work on; set to the current document's database when a document becomes current
        /// </summary>
        public static Database WorkingDatabase { get; set; }
    }

    public struct Handle
    {
        private readonly long value;

        public Handle(long value)
        {
            this.value = value;
        }

        public long Value => value;

        /// <summary>
        /// Upper-case hex, as AutoCAD shows handles
        /// </summary>
        public override string ToString() => value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database db;
        internal readonly long h;

        internal ObjectId(Database db, long h)
        {
            this.db = db;
            this.h = h;
        }

        public static ObjectId Null => new ObjectId();

        public bool IsNull => db == null || h == 0;

        /// <summary>
        /// True for an erased object, and for one whose creation was undone
        /// </summary>
        public bool IsErased => !IsNull && (db.Get(h)?.erased ?? true);

        public Database Database => db;
        public Handle Handle => new Handle(h);

        public RXClass ObjectClass
        {
            get
            {
                DBObject o = db?.Get(h);
                if (o == null)
                    return null;
                string dxf = o is BlockReference ? "INSERT" : o is AttributeReference ? "ATTRIB" : o is AttributeDefinition ? "ATTDEF"
                    : o is MText ? "MTEXT" : o is MLeader ? "MULTILEADER" : o is BlockTableRecord ? "BLOCK_RECORD"
                    : o is LayerTableRecord ? "LAYER" : o is Layout ? "LAYOUT" : "TABLE";
                return new RXClass("AcDb" + o.GetType().Name, dxf);
            }
        }

        public bool Equals(ObjectId other) => db == other.db && h == other.h;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => h.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        private readonly List<ObjectId> ids;

        public ObjectIdCollection()
        {
            ids = new List<ObjectId>();
        }

        public ObjectIdCollection(ObjectId[] values)
        {
            ids = new List<ObjectId>(values);
        }

        internal ObjectIdCollection(IEnumerable<ObjectId> values)
        {
            ids = values.ToList();
        }

        public int Count => ids.Count;

        public bool Contains(ObjectId value) => ids.Contains(value);

        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public sealed class Database : IDisposable
    {
        internal readonly SortedDictionary<long, DBObject> objects = new SortedDictionary<long, DBObject>();
        internal long nextHandle;

        /// <summary>
        /// A database; with buildDefaultDrawing it holds layer "0", model space (layout "Model") and a paper space (layout "Layout1")
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            Reset();
            if (buildDefaultDrawing)
                DwgFile.Read(this, DwgFile.DefaultDrawing, "default drawing");
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public ObjectContextManager ObjectContextManager { get; } = new ObjectContextManager();
        public ObjectId BlockTableId => new ObjectId(this, 1);
        public ObjectId LayerTableId => new ObjectId(this, 2);

        /// <summary>
        /// The file read or last saved
        /// </summary>
        public string Filename { get; internal set; } = "";

        public DwgVersion OriginalFileVersion { get; internal set; } = DwgVersion.Current;
        public SecurityParameters SecurityParameters => null;
        public bool RetainOriginalThumbnailBitmap { get; set; }
        public bool IsDisposed { get; private set; }

        public DwgVersion[] GetSupportedSaveVersions()
        {
            return new[] { DwgVersion.AC1015, DwgVersion.AC1018, DwgVersion.AC1021, DwgVersion.AC1024, DwgVersion.AC1027, DwgVersion.AC1032 };
        }

        /// <summary>
        /// Read a drawing in the stand-in's text format (DwgFile.cs); throws when the file is missing or not in that format
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("eFileNotFound: " + fileName, fileName);
            Reset();
            DwgFile.Read(this, File.ReadAllLines(fileName), fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Write the drawing in the stand-in's text format (DwgFile.cs); with bBakAndRename an existing file is kept as .bak
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters security)
        {
            if (bBakAndRename && File.Exists(fileName))
                File.Copy(fileName, Path.ChangeExtension(fileName, ".bak"), true);
            DwgFile.Write(this, fileName, version);
            Filename = Path.GetFullPath(fileName);
        }

        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, false, version, null);

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }

        private void Reset()
        {
            objects.Clear();
            nextHandle = 1;
            Put(new BlockTable(), 1, 0);
            Put(new LayerTable(), 2, 0);
        }

        internal DBObject Get(long h) => objects.TryGetValue(h, out DBObject o) ? o : null;

        internal IEnumerable<DBObject> All => objects.Values.ToList();

        internal LayerTableRecord Layer(string name) =>
            All.OfType<LayerTableRecord>().FirstOrDefault(l => !l.erased && string.Equals(l.name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Put an object read from a file under its own handle
        /// </summary>
        internal void Put(DBObject o, long handle, long owner)
        {
            if (objects.ContainsKey(handle))
                throw new InvalidDataException("duplicate handle " + handle.ToString("X"));
            o.db = this;
            o.handle = handle;
            o.owner = owner;
            objects.Add(handle, o);
            nextHandle = Math.Max(nextHandle, handle + 1);
        }

        /// <summary>
        /// Make a new object resident under a fresh handle; it is open for write in the top transaction, which undoes this on abort
        /// </summary>
        internal void Add(DBObject o, long owner)
        {
            Put(o, nextHandle, owner);
            Transaction t = TransactionManager.TopTransaction;
            if (t != null)
            {
                t.added.Add(o);
                t.opened.Add(o);
                o.writeOpen = true;
            }
        }
    }

    public sealed class TransactionManager
    {
        internal readonly List<Transaction> stack = new List<Transaction>();

        internal TransactionManager()
        {
        }

        public Transaction TopTransaction => stack.Count == 0 ? null : stack[stack.Count - 1];

        public Transaction StartTransaction()
        {
            var t = new Transaction(this, TopTransaction);
            stack.Add(t);
            return t;
        }

        /// <summary>
        /// In the stand-in an ordinary transaction: it too undoes its changes when disposed without Commit
        /// </summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
    }

    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly Transaction outer;
        private bool ended;
        internal readonly Dictionary<DBObject, DBObject> saved = new Dictionary<DBObject, DBObject>();
        internal readonly List<DBObject> added = new List<DBObject>();
        internal readonly List<DBObject> opened = new List<DBObject>();

        internal Transaction(TransactionManager manager, Transaction outer)
        {
            this.manager = manager;
            this.outer = outer;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        /// <summary>
        /// Open an object; for write it must not lie on a locked layer; an erased one only with openErased
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject o = id.db?.Get(id.h);
            if (o == null)
                throw new InvalidOperationException(id.IsNull ? "eNullObjectId" : "eWasErased");
            if (o.erased && !openErased)
                throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite)
                o.UpgradeOpen();
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.db != null && !opened.Contains(obj))
            {
                opened.Add(obj);
                obj.writeOpen = true;
            }
        }

        public void Commit() => End(true);

        public void Abort() => End(false);

        public void Dispose()
        {
            if (!ended)
                End(false);
        }

        private void End(bool commit)
        {
            if (ended)
                return;
            ended = true;
            manager.stack.Remove(this);
            if (!commit)
            {
                foreach (var pair in saved)
                    pair.Key.Restore(pair.Value);
                foreach (DBObject o in added)
                {
                    o.db?.objects.Remove(o.handle);
                    o.db = null;
                    o.erased = true;
                }
            }
            else if (outer != null)
            {
                foreach (var pair in saved)
                {
                    if (!outer.saved.ContainsKey(pair.Key))
                        outer.saved.Add(pair.Key, pair.Value);
                }
                outer.added.AddRange(added);
            }
            if (outer != null)
                outer.opened.AddRange(opened);
            else
                foreach (DBObject o in opened)
                    o.writeOpen = false;
        }
    }

    public abstract class ObjectContext
    {
        internal ObjectContext(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class AnnotationScale : ObjectContext
    {
        internal AnnotationScale(string name) : base(name)
        {
        }
    }

    public sealed class ObjectContextCollection : IEnumerable
    {
        private readonly List<ObjectContext> contexts;

        internal ObjectContextCollection(string name, List<ObjectContext> contexts)
        {
            Name = name;
            this.contexts = contexts;
            CurrentContext = contexts[0];
        }

        public string Name { get; }
        public ObjectContext CurrentContext { get; }

        public IEnumerator GetEnumerator() => contexts.GetEnumerator();
    }

    /// <summary>
    /// The annotation scales of a drawing: the stand-in's fixed list, current scale 1:1
    /// </summary>
    public sealed class ObjectContextManager
    {
        private readonly ObjectContextCollection scales = new ObjectContextCollection("ACDB_ANNOTATIONSCALES",
            new[] { "1:1", "1:2", "1:5", "1:10", "1:20", "1:50", "1:100" }.Select(n => (ObjectContext)new AnnotationScale(n)).ToList());

        internal ObjectContextManager()
        {
        }

        public ObjectContextCollection GetContextCollection(string collectionName) => collectionName == scales.Name ? scales : null;
    }
}
