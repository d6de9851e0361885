// Stand-in for AutoCAD (not Autodesk's code): the database objects the FENROTOR code reads and changes.
// Writing needs the object open for write (a database-resident object), and opening an entity for write
// fails while its layer is locked. Before its first change in a transaction an object is copied, so that
// the transaction can restore it. Blocks hold their entities and references their attributes through the
// owner handle of each object, in handle (creation) order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AnnotativeStates
    {
        NotApplicable = 0,
        True = 1,
        False = 2
    }

    public enum DynamicBlockReferencePropertyUnitsType
    {
        NoUnits = 0,
        Angular = 1,
        Distance = 2,
        Area = 3
    }

    public enum FieldEvaluationStatus
    {
        NotYetEvaluated = 1,
        Success = 2,
        EvaluatorNotFound = 4,
        SyntaxError = 8,
        InvalidCode = 16,
        InvalidContext = 32,
        OtherError = 64
    }

    public abstract class DBObject : IDisposable
    {
        internal Database db;
        internal long handle;
        internal bool writeOpen;
        internal bool erased;
        internal long owner;
        internal DBObject ownerObj; // not resident: the object this one is part of (an attribute's MText, a field's text)
        internal DBObject cloneOf;
        internal AnnotativeStates annotative = AnnotativeStates.False;
        internal List<string> contexts = new List<string>();

        public ObjectId ObjectId => db == null ? ObjectId.Null : new ObjectId(db, handle);
        public ObjectId Id => ObjectId;
        public Handle Handle => new Handle(handle);
        public Database Database => db ?? ownerObj?.Database;
        public bool IsErased => erased;
        public bool IsWriteEnabled => ownerObj?.IsWriteEnabled ?? (db == null || writeOpen);

        public AnnotativeStates Annotative
        {
            get { return annotative; }
            set
            {
                W();
                annotative = value;
            }
        }

        public bool HasContext(ObjectContext context) => contexts.Contains(context.Name);

        public void AddContext(ObjectContext context)
        {
            W();
            if (!contexts.Contains(context.Name))
                contexts.Add(context.Name);
        }

        public void RemoveContext(ObjectContext context)
        {
            W();
            contexts.Remove(context.Name);
        }

        /// <summary>
        /// Open for write an object opened for read; nothing when it is already open for write
        /// </summary>
        public void UpgradeOpen()
        {
            // When the object is already open for write, this stub returns quietly. AutoCAD throws
            // eWasOpenForWrite instead.
            if (db == null || writeOpen)
                return;
            CheckLayer();
            writeOpen = true;
            db.TransactionManager.TopTransaction?.opened.Add(this);
        }

        public virtual void Erase(bool erasing)
        {
            W();
            erased = erasing;
        }

        /// <summary>
        /// A copy that is not in a database; a block reference's copy gets copies of its attributes when appended to a block
        /// </summary>
        public object Clone()
        {
            DBObject c = Copy();
            c.db = null;
            c.handle = 0;
            c.owner = 0;
            c.writeOpen = false;
            c.cloneOf = this;
            return c;
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas AutoCAD's Dispose releases the wrapped native
        /// object.
        /// </summary>
        public void Dispose()
        {
        }

        internal virtual void CheckLayer()
        {
        }

        internal virtual void FieldValue(string value)
        {
        }

        /// <summary>
        /// Before a change: checks that the object may be written (unless internal) and keeps its state for the top transaction
        /// </summary>
        internal void W(bool check = true)
        {
            if (ownerObj != null)
            {
                ownerObj.W(check);
                return;
            }
            if (db == null)
                return;
            if (check && !writeOpen)
                throw new InvalidOperationException("eNotOpenForWrite");
            Transaction t = db.TransactionManager.TopTransaction;
            if (t != null && !t.saved.ContainsKey(this))
                t.saved.Add(this, Copy());
        }

        private static readonly string[] identity = { "db", "handle", "writeOpen" };

        private IEnumerable<FieldInfo> State()
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!identity.Contains(f.Name))
                        yield return f;
        }

        internal DBObject Copy()
        {
            var c = (DBObject)MemberwiseClone();
            foreach (FieldInfo f in State())
            {
                object v = f.GetValue(c);
                if (v is MText m)
                    f.SetValue(c, m.Copy());
                else if (v is ICollection && !(v is Array))
                    f.SetValue(c, Activator.CreateInstance(v.GetType(), v));
            }
            return c;
        }

        internal void Restore(DBObject copy)
        {
            foreach (FieldInfo f in State())
                f.SetValue(this, f.GetValue(copy));
        }

        internal IEnumerable<DBObject> Owned() => db == null ? Enumerable.Empty<DBObject>() : db.All.Where(o => o.owner == handle && o != this);
    }

    public abstract class Entity : DBObject
    {
        internal string layer = "0";
        internal bool forceAnnoAllVisible;

        public ObjectId LayerId => db?.Layer(layer)?.ObjectId ?? ObjectId.Null;

        /// <summary>
        /// The block (or layout) holding the entity; for an attribute the one holding its block reference
        /// </summary>
        public ObjectId BlockId
        {
            get
            {
                DBObject o = db?.Get(owner);
                return o is Entity e ? e.BlockId : o?.ObjectId ?? ObjectId.Null;
            }
        }

        public string BlockName => (db?.Get(BlockId.h) as BlockTableRecord)?.name ?? "";

        public bool ForceAnnoAllVisible
        {
            get { return forceAnnoAllVisible; }
            set
            {
                W();
                forceAnnoAllVisible = value;
            }
        }

        internal override void CheckLayer()
        {
            if (db?.Layer(layer)?.locked == true)
                throw new InvalidOperationException("eOnLockedLayer");
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        private IEnumerable<SymbolTableRecord> Records => Owned().Where(o => !o.erased).Cast<SymbolTableRecord>();

        public ObjectId this[string key] =>
            (Records.FirstOrDefault(r => string.Equals(r.name, key, StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("eKeyNotFound: " + key)).ObjectId;

        public bool Has(string key) => Records.Any(r => string.Equals(r.name, key, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    public sealed class LayerTable : SymbolTable
    {
    }

    public abstract class SymbolTableRecord : DBObject
    {
        internal string name = "";

        public string Name => name;
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        internal bool locked;

        public bool IsLocked
        {
            get { return locked; }
            set
            {
                W();
                locked = value;
            }
        }
    }

    public sealed class Layout : DBObject
    {
        internal string layoutName = "";
        internal int tabOrder;
        internal long block;

        public string LayoutName => layoutName;
        public int TabOrder => tabOrder;
    }

    /// <summary>
    /// A dynamic property as a dynamic block defines it: value type and default from Value, allowed values (none: any)
    /// </summary>
    internal sealed class DynamicPropertyDefinition
    {
        internal string Name;
        internal DynamicBlockReferencePropertyUnitsType UnitsType;
        internal object Value;
        internal object[] Allowed;
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        internal long dynamicBlock; // an anonymous variant: its dynamic block
        internal List<DynamicPropertyDefinition> properties = new List<DynamicPropertyDefinition>();

        private Layout Layout => db?.All.OfType<Layout>().FirstOrDefault(l => l.block == handle && !l.erased);

        public bool IsLayout => Layout != null;
        public ObjectId LayoutId => Layout?.ObjectId ?? ObjectId.Null;
        public bool IsAnonymous => name.StartsWith("*") && !IsLayout;
        public bool IsDynamicBlock => properties.Count > 0;
        /// <summary>
        /// These two are always false in this stub, unlike AutoCAD, where blocks of an attached or
        /// overlaid external reference report true.
        /// </summary>
        public bool IsFromExternalReference => false;
        public bool IsFromOverlayReference => false;
        public bool HasAttributeDefinitions => Owned().Any(o => o is AttributeDefinition && !o.erased);

        public ObjectId AppendEntity(Entity entity)
        {
            W();
            db.Add(entity, handle);
            if (entity.cloneOf is BlockReference source)
            {
                foreach (AttributeReference a in source.Attributes().Where(a => !a.erased))
                {
                    var copy = (AttributeReference)a.Copy();
                    if (copy.mtext != null)
                        copy.mtext.ownerObj = copy;
                    db.Add(copy, entity.handle);
                }
            }
            entity.cloneOf = null;
            return entity.ObjectId;
        }

        /// <summary>
        /// Both arguments are ignored, and only references whose own block is this one are
        /// returned. In AutoCAD, directOnly false also brings references nested inside other
        /// blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new ObjectIdCollection(db.All.OfType<BlockReference>().Where(b => b.btr.h == handle && !b.erased).Select(b => b.ObjectId));

        /// <summary>
        /// The anonymous variants of this dynamic block
        /// </summary>
        public ObjectIdCollection GetAnonymousBlockIds() =>
            new ObjectIdCollection(db.All.OfType<BlockTableRecord>().Where(b => b.dynamicBlock == handle && !b.erased).Select(b => b.ObjectId));

        public IEnumerator GetEnumerator() => Owned().Where(o => !o.erased).Select(o => o.ObjectId).GetEnumerator();
    }

    public sealed class BlockReference : Entity
    {
        internal ObjectId btr;
        internal Point3d position;
        internal Dictionary<string, object> dynamicValues = new Dictionary<string, object>();

        public ObjectId BlockTableRecord => btr;
        public string Name => Block.name;
        public Point3d Position => position;
        /// <summary>
        /// In this stub the transform is only a translation by Position. AutoCAD's BlockTransform
        /// also carries the reference's scale, rotation and normal.
        /// </summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(position.GetAsVector());

        internal BlockTableRecord Block => (BlockTableRecord)btr.db.Get(btr.h);

        private BlockTableRecord DynamicBlock =>
            Block.IsDynamicBlock ? Block : Block.dynamicBlock != 0 ? (BlockTableRecord)btr.db.Get(Block.dynamicBlock) : null;

        public bool IsDynamicBlock => DynamicBlock != null;

        /// <summary>
        /// The attributes, erased ones included
        /// </summary>
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection =>
            new DynamicBlockReferencePropertyCollection(DynamicBlock?.properties.Select(d => new DynamicBlockReferenceProperty(this, d)));

        internal IEnumerable<AttributeReference> Attributes() => Owned().OfType<AttributeReference>();

        /// <summary>
        /// Move the reference and its attributes
        /// </summary>
        public void TransformBy(Matrix3d transform)
        {
            W();
            position = position.TransformBy(transform);
            foreach (AttributeReference a in Attributes())
            {
                a.W(false);
                a.position = a.position.TransformBy(transform);
                if (a.mtext != null)
                    a.mtext.location = a.mtext.location.TransformBy(transform);
            }
        }

        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (AttributeReference a in Attributes())
            {
                a.W(false);
                a.erased = erasing;
            }
        }
    }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference bref;

        internal AttributeCollection(BlockReference bref)
        {
            this.bref = bref;
        }

        public int Count => bref.Attributes().Count();

        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            bref.W();
            bref.db.Add(attributeToAdd, bref.handle);
            return attributeToAdd.ObjectId;
        }

        public IEnumerator GetEnumerator() => bref.Attributes().Select(a => a.ObjectId).GetEnumerator();
    }

    public sealed class DynamicBlockReferencePropertyCollection : IEnumerable
    {
        private readonly List<DynamicBlockReferenceProperty> properties;

        internal DynamicBlockReferencePropertyCollection(IEnumerable<DynamicBlockReferenceProperty> properties)
        {
            this.properties = properties?.ToList() ?? new List<DynamicBlockReferenceProperty>();
        }

        public IEnumerator GetEnumerator() => properties.GetEnumerator();
    }

    public sealed class DynamicBlockReferenceProperty
    {
        private readonly BlockReference bref;
        private readonly DynamicPropertyDefinition definition;

        internal DynamicBlockReferenceProperty(BlockReference bref, DynamicPropertyDefinition definition)
        {
            this.bref = bref;
            this.definition = definition;
        }

        public string PropertyName => definition.Name;
        public DynamicBlockReferencePropertyUnitsType UnitsType => definition.UnitsType;

        /// <summary>
        /// A double for distances and angles, a text for a list; a value of another type, or not among the allowed ones, throws
        /// </summary>
        public object Value
        {
            get { return bref.dynamicValues.TryGetValue(definition.Name, out object v) ? v : definition.Value; }
            set
            {
                if (value?.GetType() != definition.Value.GetType())
                    throw new ArgumentException("eInvalidInput: " + definition.Name + " takes a " + definition.Value.GetType().Name);
                if (definition.Allowed.Length > 0 && !definition.Allowed.Contains(value))
                    throw new ArgumentException("eInvalidInput: " + value + " is not an allowed value of " + definition.Name);
                bref.W();
                bref.dynamicValues[definition.Name] = value;
            }
        }

        public object[] GetAllowedValues() => (object[])definition.Allowed.Clone();
    }

    public class DBText : Entity
    {
        internal string text = "";
        internal string fieldCode;
        internal Point3d position;

        public Point3d Position => position;

        /// <summary>
        /// The text shown; setting it removes a field
        /// </summary>
        public virtual string TextString
        {
            get { return text; }
            set
            {
                W();
                text = value ?? "";
                fieldCode = null;
            }
        }

        public virtual string getTextWithFieldCodes() => fieldCode ?? text;

        /// <summary>
        /// Make the field the text's source: "####" is shown until it is evaluated
        /// </summary>
        public virtual void SetField(Field field)
        {
            W();
            fieldCode = Field.Code(field);
            text = field.value ?? "####";
            field.ownerObj = this;
        }

        /// <summary>
        /// Keep the shown text and drop the field
        /// </summary>
        public virtual void ConvertFieldToText()
        {
            W();
            fieldCode = null;
        }

        internal override void FieldValue(string value)
        {
            W(false);
            text = value;
        }
    }

    public sealed class AttributeDefinition : DBText
    {
        internal string tag = "";
        internal string prompt = "";
        internal bool constant;
        internal bool isMText;

        public string Tag => tag;
        public string Prompt => prompt;
        public bool Constant => constant;
        public bool IsMTextAttributeDefinition => isMText;
    }

    public sealed class AttributeReference : DBText
    {
        internal string tag = "";
        internal MText mtext; // a multi-line attribute's text

        public string Tag => tag;
        public bool IsMTextAttribute => mtext != null;

        /// <summary>
        /// A multi-line attribute's MText: changes to it are the attribute's own
        /// </summary>
        public MText MTextAttribute
        {
            get { return mtext; }
            set
            {
                W();
                mtext = value;
                if (value != null)
                    value.ownerObj = this;
            }
        }

        /// <summary>
        /// The stand-in reads a multi-line attribute's text from its MText at once: nothing is left to update
        /// </summary>
        public void UpdateMTextAttribute()
        {
            W();
        }

        public override string TextString
        {
            get { return mtext?.Contents ?? text; }
            set
            {
                if (mtext != null)
                    mtext.Contents = value;
                else
                    base.TextString = value;
            }
        }

        public override string getTextWithFieldCodes() => mtext?.getMTextWithFieldCodes() ?? base.getTextWithFieldCodes();

        public override void SetField(Field field)
        {
            if (mtext != null)
                mtext.SetField(field);
            else
                base.SetField(field);
        }

        public override void ConvertFieldToText()
        {
            W();
            fieldCode = null;
            if (mtext != null)
                mtext.fieldCode = null;
        }

        /// <summary>
        /// Take tag, text, layer, kind and position (through the block's transform) from an attribute definition
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition attdef, Matrix3d blockTransform)
        {
            W();
            tag = attdef.tag;
            text = attdef.text;
            fieldCode = null;
            position = attdef.position.TransformBy(blockTransform);
            layer = attdef.layer;
            annotative = attdef.annotative;
            mtext = attdef.isMText ? new MText { contents = attdef.text, location = position, ownerObj = this } : null;
        }
    }

    public sealed class MText : Entity
    {
        public const string StackStart = "\\S";
        public const string FontChange = "\\F";
        public const string ObliqueChange = "\\Q";
        public const string WidthChange = "\\W";
        public const string HeightChange = "\\H";
        public const string ColorChange = "\\C";
        public const string UnderlineOn = "\\L";
        public const string AlignChange = "\\A";
        public const string OverlineOn = "\\O";
        public const string NonBreakSpace = "\\~";
        public const string StrikethroughOn = "\\K";
        public const string ParagraphBreak = "\\P";

        internal string contents = "";
        internal string fieldCode;
        internal Point3d location;

        public Point3d Location
        {
            get { return location; }
            set
            {
                W();
                location = value;
            }
        }

        /// <summary>
        /// The text with its format codes; line breaks given are kept as \P; setting it removes a field
        /// </summary>
        public string Contents
        {
            get { return contents; }
            set
            {
                W();
                contents = Regex.Replace(value ?? "", "\r\n|\r|\n", ParagraphBreak);
                fieldCode = null;
            }
        }

        /// <summary>
        /// The text without format codes; \P is a line break
        /// </summary>
        public string Text
        {
            get
            {
                var sb = new StringBuilder();
                string s = contents;
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '{' || c == '}')
                        continue;
                    if (c != '\\' || i + 1 == s.Length)
                    {
                        sb.Append(c);
                        continue;
                    }
                    char code = s[++i];
                    int end = s.IndexOf(';', i);
                    if (end < 0)
                        end = s.Length;
                    if (code == 'P')
                        sb.Append("\r\n");
                    else if (code == '~')
                        sb.Append(' ');
                    else if (code == '\\' || code == '{' || code == '}')
                        sb.Append(code);
                    else if (code == 'S')
                    {
                        sb.Append(s.Substring(i + 1, end - i - 1).Replace('^', '/').Replace('#', '/'));
                        i = end;
                    }
                    else if ("ACcFfHQTWp".IndexOf(code) >= 0)
                        i = end;
                }
                return sb.ToString();
            }
        }

        public string getMTextWithFieldCodes() => fieldCode ?? contents;

        public void SetField(Field field)
        {
            W();
            fieldCode = Field.Code(field);
            contents = field.value ?? "####";
            field.ownerObj = this;
        }

        internal override void FieldValue(string value)
        {
            W(false);
            contents = value;
        }
    }

    public sealed class MLeader : Entity
    {
        internal ObjectId content;
        internal Dictionary<long, string> attributes = new Dictionary<long, string>(); // attribute definition handle: text

        public ObjectId BlockContentId => content;

        /// <summary>
        /// A copy (not in the database) of the leader's attribute for an attribute definition of its block
        /// </summary>
        public AttributeReference GetBlockAttribute(ObjectId attDefId)
        {
            var attdef = (AttributeDefinition)attDefId.db.Get(attDefId.h);
            var attref = new AttributeReference();
            attref.SetAttributeFromBlock(attdef, Matrix3d.Identity);
            if (attributes.TryGetValue(attDefId.h, out string text))
                attref.TextString = text;
            return attref;
        }

        public void SetBlockAttribute(ObjectId attDefId, AttributeReference attref)
        {
            W();
            attributes[attDefId.h] = attref.TextString;
        }
    }

    /// <summary>
    /// A field: its code, evaluated as far as the stand-in can: %&lt;\AcVar Filename&gt;% gives the drawing's file name,
    /// text outside field codes stays; any other field code fails with EvaluatorNotFound
    /// </summary>
    public sealed class Field : DBObject
    {
        internal readonly string code;
        internal string value;
        private FieldEvaluationStatus status = FieldEvaluationStatus.NotYetEvaluated;

        public Field(string value)
        {
            code = value ?? "";
        }

        public FieldEvaluationStatusResult EvaluationStatus => new FieldEvaluationStatusResult(status);

        public void Evaluate()
        {
            string file = System.IO.Path.GetFileName(Database?.Filename ?? "");
            string result = Regex.Replace(code, @"%<\\AcVar\s+Filename\b[^>]*>%", m => file == "" ? m.Value : file, RegexOptions.IgnoreCase);
            if (result.Contains("%<"))
            {
                status = FieldEvaluationStatus.EvaluatorNotFound;
                return;
            }
            status = FieldEvaluationStatus.Success;
            value = result;
            ownerObj?.FieldValue(result);
        }

        /// <summary>
        /// The code a text keeps: only one holding field codes
        /// </summary>
        internal static string Code(Field field) => field.code.Contains("%<") ? field.code : null;
    }

    public sealed class FieldEvaluationStatusResult
    {
        internal FieldEvaluationStatusResult(FieldEvaluationStatus status)
        {
            Status = status;
        }

        public FieldEvaluationStatus Status { get; }
    }
}
