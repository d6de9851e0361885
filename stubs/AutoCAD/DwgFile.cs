// Stand-in for AutoCAD (not Autodesk's code). Real DWG files cannot be read by the stand-in; it reads
// (Database.ReadDwgFile) and writes (Database.SaveAs) drawings in this plain text format of its own:
//
//   One object per line: KIND|key=value|key=value...  Blank lines and lines starting with # are skipped.
//   A '|' inside a value is written "||"; a line break inside a value "^J" (carriage return "^M", a '^' "^ ").
//   The first object line is DWG|version=AC1032 (a DwgVersion name). Handles (h=, owner=, block=, dynamic=)
//   are hex and survive a save and a read; handles 1 and 2 are the block table and the layer table. A PROP line
//   follows its BLOCK; an entity line follows the lines of its layer and of the blocks it refers to.
//   Points are x,y,z; booleans are 1 (a missing key: 0, "", layer "0", position 0,0,0).
//
//   LAYER   h name locked
//   BLOCK   h name dynamic (an anonymous variant *U..: handle of its dynamic block)
//   PROP    owner (a dynamic block) name units (Distance|Angular|NoUnits) value (the default) allowed (values;separated)
//   LAYOUT  h name tab block (its model or paper space block)
//   ATTDEF  h owner layer tag prompt text pos const mtext anno ctx
//   INSERT  h owner block layer pos anno ctx p.NAME=value (a dynamic property's value)
//   ATTRIB  h owner (its INSERT) layer tag text pos mtext field anno ctx
//   MLEADER h owner block (its block content) layer a.HANDLE=text (the text of the content's attribute definition HANDLE)
//
//   text is an attribute's shown text: for mtext=1 the MText contents with format codes, \P a new line;
//   field is the field code behind it (e.g. %<\AcVar Filename>%); anno=1 annotative, ctx the scales (1:1;1:50).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DwgFile
    {
        internal static readonly string[] DefaultDrawing =
        {
            "LAYER|h=10|name=0",
            "BLOCK|h=11|name=*Model_Space",
            "LAYOUT|h=12|name=Model|tab=0|block=11",
            "BLOCK|h=13|name=*Paper_Space",
            "LAYOUT|h=14|name=Layout1|tab=1|block=13"
        };

        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        internal static void Read(Database db, IEnumerable<string> lines, string source)
        {
            int n = 0;
            foreach (string line in lines)
            {
                n++;
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                try
                {
                    ReadLine(db, line);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(source + " line " + n + ": " + ex.Message, ex);
                }
            }
        }

        private static void ReadLine(Database db, string line)
        {
            List<string> fields = Split(line);
            string kind = fields[0];
            var v = new Dictionary<string, string>();
            foreach (string f in fields.Skip(1))
            {
                int eq = f.IndexOf('=');
                if (eq < 0)
                    throw new FormatException("no key=value: " + f);
                v[f.Substring(0, eq)] = f.Substring(eq + 1).Replace("^J", "\n").Replace("^M", "\r").Replace("^ ", "^");
            }
            string Get(string key) => v.TryGetValue(key, out string s) ? s : "";
            long Hex(string key) => Get(key) == "" ? 0 : Convert.ToInt64(Get(key), 16);
            bool Flag(string key) => Get(key) == "1";
            Point3d Pos()
            {
                double[] c = (Get("pos") == "" ? "0,0,0" : Get("pos")).Split(',').Select(s => double.Parse(s, inv)).ToArray();
                return new Point3d(c[0], c[1], c[2]);
            }

            DBObject o;
            long owner = Hex("owner");
            switch (kind)
            {
                case "DWG":
                    db.OriginalFileVersion = (DwgVersion)Enum.Parse(typeof(DwgVersion), Get("version"));
                    return;
                case "PROP":
                    var block = (BlockTableRecord)db.Get(owner);
                    var units = (DynamicBlockReferencePropertyUnitsType)Enum.Parse(typeof(DynamicBlockReferencePropertyUnitsType), Get("units"));
                    Func<string, object> parse = s => units == DynamicBlockReferencePropertyUnitsType.NoUnits ? s : (object)double.Parse(s, inv);
                    block.properties.Add(new DynamicPropertyDefinition
                    {
                        Name = Get("name"),
                        UnitsType = units,
                        Value = parse(Get("value")),
                        Allowed = Get("allowed") == "" ? new object[0] : Get("allowed").Split(';').Select(parse).ToArray()
                    });
                    return;
                case "LAYER":
                    o = new LayerTableRecord { name = Get("name"), locked = Flag("locked") };
                    owner = 2;
                    break;
                case "BLOCK":
                    o = new BlockTableRecord { name = Get("name"), dynamicBlock = Hex("dynamic") };
                    owner = 1;
                    break;
                case "LAYOUT":
                    o = new Layout { layoutName = Get("name"), tabOrder = int.Parse(Get("tab"), inv), block = Hex("block") };
                    break;
                case "ATTDEF":
                    o = new AttributeDefinition { tag = Get("tag"), prompt = Get("prompt"), text = Get("text"), position = Pos(), constant = Flag("const"), isMText = Flag("mtext") };
                    break;
                case "ATTRIB":
                    var a = new AttributeReference { tag = Get("tag"), position = Pos() };
                    string field = Get("field") == "" ? null : Get("field");
                    if (Flag("mtext"))
                        a.mtext = new MText { contents = Get("text"), fieldCode = field, location = a.position, ownerObj = a };
                    else
                    {
                        a.text = Get("text");
                        a.fieldCode = field;
                    }
                    o = a;
                    break;
                case "INSERT":
                    var b = new BlockReference { btr = new ObjectId(db, Hex("block")), position = Pos() };
                    foreach (DynamicPropertyDefinition d in b.Block.dynamicBlock != 0 ? ((BlockTableRecord)db.Get(b.Block.dynamicBlock)).properties : b.Block.properties)
                    {
                        if (v.TryGetValue("p." + d.Name, out string s))
                            b.dynamicValues[d.Name] = d.UnitsType == DynamicBlockReferencePropertyUnitsType.NoUnits ? s : (object)double.Parse(s, inv);
                    }
                    o = b;
                    break;
                case "MLEADER":
                    var m = new MLeader { content = new ObjectId(db, Hex("block")) };
                    foreach (var pair in v.Where(p => p.Key.StartsWith("a.")))
                        m.attributes[Convert.ToInt64(pair.Key.Substring(2), 16)] = pair.Value;
                    o = m;
                    break;
                default:
                    throw new FormatException("unknown kind " + kind);
            }
            if (o is Entity e)
            {
                e.layer = Get("layer") == "" ? "0" : Get("layer");
                if (db.Layer(e.layer) == null)
                    throw new FormatException("no layer " + e.layer);
            }
            // Objects that cannot be annotative, such as layers and blocks, still get False here.
            // AutoCAD reports NotApplicable for them.
            o.annotative = Flag("anno") ? AnnotativeStates.True : AnnotativeStates.False;
            if (Get("ctx") != "")
                o.contexts = Get("ctx").Split(';').ToList();
            db.Put(o, Hex("h"), owner);
        }

        private static List<string> Split(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] != '|')
                    sb.Append(line[i]);
                else if (i + 1 < line.Length && line[i + 1] == '|')
                    sb.Append(line[i++]);
                else
                {
                    fields.Add(sb.ToString());
                    sb.Clear();
                }
            }
            fields.Add(sb.ToString());
            return fields;
        }

        /// <summary>
        /// The version is only written into the DWG line as a label. AutoCAD's SaveAs writes the
        /// drawing in that DWG format.
        /// </summary>
        internal static void Write(Database db, string path, DwgVersion version)
        {
            var lines = new List<string> { "# FENROTOR AutoCAD stand-in drawing (format: stubs/AutoCAD/DwgFile.cs)", "DWG|version=" + version };
            List<DBObject> all = db.All.Where(o => !o.erased && o.handle > 2 && !(db.Get(o.owner)?.erased ?? false)).ToList();
            foreach (DBObject o in all.Where(o => !(o is Entity)).Concat(all.Where(o => o is Entity)))
            {
                var f = new List<string>();
                void Add(string key, object value)
                {
                    string s = value is double d ? d.ToString("R", inv) : value is Point3d p ? string.Format(inv, "{0:R},{1:R},{2:R}", p.X, p.Y, p.Z) : value?.ToString();
                    if (!string.IsNullOrEmpty(s))
                        f.Add(key + "=" + s.Replace("^", "^ ").Replace("\n", "^J").Replace("\r", "^M").Replace("|", "||"));
                }
                string Hex(long h) => h == 0 ? null : h.ToString("X");
                string Flag(bool b) => b ? "1" : null;
                string kind = o is LayerTableRecord ? "LAYER" : o is BlockTableRecord ? "BLOCK" : o is Layout ? "LAYOUT"
                    : o is AttributeDefinition ? "ATTDEF" : o is AttributeReference ? "ATTRIB" : o is BlockReference ? "INSERT" : "MLEADER";
                Add("h", Hex(o.handle));
                if (o is Entity e)
                {
                    Add("owner", Hex(o.owner));
                    Add("layer", e.layer == "0" ? null : e.layer);
                }
                switch (o)
                {
                    case LayerTableRecord l:
                        Add("name", l.name);
                        Add("locked", Flag(l.locked));
                        break;
                    case BlockTableRecord b:
                        Add("name", b.name);
                        Add("dynamic", Hex(b.dynamicBlock));
                        break;
                    case Layout l:
                        Add("name", l.layoutName);
                        Add("tab", l.tabOrder.ToString(inv));
                        Add("block", Hex(l.block));
                        break;
                    case AttributeDefinition d:
                        Add("tag", d.tag);
                        Add("prompt", d.prompt);
                        Add("text", d.text);
                        Add("pos", d.position);
                        Add("const", Flag(d.constant));
                        Add("mtext", Flag(d.isMText));
                        break;
                    case AttributeReference a:
                        Add("tag", a.tag);
                        Add("text", a.TextString);
                        Add("pos", a.position);
                        Add("mtext", Flag(a.mtext != null));
                        Add("field", a.mtext != null ? a.mtext.fieldCode : a.fieldCode);
                        break;
                    case BlockReference r:
                        Add("block", Hex(r.btr.h));
                        Add("pos", r.position);
                        foreach (var pair in r.dynamicValues)
                            Add("p." + pair.Key, pair.Value);
                        break;
                    case MLeader m:
                        Add("block", Hex(m.content.h));
                        foreach (var pair in m.attributes)
                            Add("a." + Hex(pair.Key), pair.Value);
                        break;
                }
                Add("anno", Flag(o.annotative == AnnotativeStates.True));
                Add("ctx", string.Join(";", o.contexts));
                lines.Add(kind + "|" + string.Join("|", f));
                if (o is BlockTableRecord btr)
                {
                    foreach (DynamicPropertyDefinition d in btr.properties)
                    {
                        f.Clear();
                        Add("owner", Hex(btr.handle));
                        Add("name", d.Name);
                        Add("units", d.UnitsType);
                        Add("value", d.Value);
                        Add("allowed", string.Join(";", d.Allowed.Select(x => x is double x1 ? x1.ToString("R", inv) : x.ToString())));
                        lines.Add("PROP|" + string.Join("|", f));
                    }
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
