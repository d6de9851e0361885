/*
 * Represents one block reference or multileader row: its attribute entries, position and layout.
 * LoadAttributes reads the attributes twice, once as stored and once after synchronizing with the
 * definition. It then puts X, Y and Z position entries at the front of both lists and dynamic
 * property entries at the end. Duplicate makes an extra row under the same owner whose entries are
 * clones, with a zero handle until ResetHandle supplies a real one. mSource links a duplicate back
 * to the row it came from.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrimeBex
{
    public class BrefData : IEnumerable
    {
        private readonly BdefData mParent;
        /// <summary>
        /// For a duplicate, the row it was copied from. Copies of copies inherit that same source,
        /// so the chain never gets longer than one step.
        /// </summary>
        private BrefData mSource;
        private Handle mHandle;
        private readonly Boolean mIsLeader;
        public BdefData parent { get { return this.mParent; } }

        internal BrefData GetSource()
        {
            return this.mSource;
        }

        private void SetSource(BrefData source)
        {
            this.mSource = source;
        }

        public Handle handle
        {
            get
            {
                return this.mHandle;
            }
            private set
            {
                this.mHandle = value;
            }
        }

        /// <summary>
        /// Clearing the source makes the row stop counting as a duplicate once it has a real
        /// handle.
        /// </summary>
        internal void ResetHandle(Handle newHandle)
        {
            this.SetSource(null);
            this.handle = newHandle;
        }

        /// <summary>
        /// attDatas holds entries as first read, and attDatasSynced holds them after
        /// synchronization. Leader rows put the same objects in both lists, and duplicates use one
        /// list object for both.
        /// </summary>
        public List<AttData> attDatas; //in autocad sense: tag - value
        public List<AttData> attDatasSynced;
        public Point3d Position;
        /// <summary>
        /// The "~*" prefix marks position entries; AttData_Ex_Double.Apply compares against these
        /// to move the block instead of setting a property.
        /// </summary>
        public const string positionXTag = "~*Position X";
        public const string positionYTag = "~*Position Y";
        public const string positionZTag = "~*Position Z";

        public bool isLeader { get { return this.mIsLeader; } }

        /// <summary>
        /// "~#" marks dynamic property entries: "Width" becomes "~#Width". TagFromDynamicProp
        /// strips the first two characters back off and throws on tags shorter than two.
        /// </summary>
        public static string DynamicPropTag(string propname)
        { return "~#" + propname; }
        public static string TagFromDynamicProp(string tag)
        { return tag.Substring(2); }
        public static bool IsDynPropTag(string tag)
        {
            return tag.StartsWith("~#");
        }

        public string BlockName
        {
            get
            {
                // Rows without an owner report an empty name.
                if (this.parent == null) { return ""; }
                return this.parent.BlockName;
            }
        }

        public string EffectiveName
        {
            get
            {
                if (this.parent == null) { return ""; }
                return this.parent.EffectiveName;
            }
        }


        internal Boolean HasSource()
        {
            return this.GetSource() != null;
        }

        //group by layout
        public string layout = "";
        public int layoutTab = -1;

        private BrefData(BrefData original)
        {
            if (!dgvAttributesSpreadsheet.isActivated) { return; }
            this.mParent = original.parent;
            this.handle = new Handle(0);
            this.attDatas = new List<AttData>();
            // Both lists are the same object here, so every cloned entry appears in both.
            this.attDatasSynced = this.attDatas;

            if (original.HasSource())
            {
                // Taking the original's source when it has one keeps every copy pointing at the
                // real reference. The leader flag comes from that source.
                this.SetSource(original.GetSource());
                
            }
            else
            {
                this.SetSource(original);
            }

            this.layout = original.layout;
            this.layoutTab = original.layoutTab;
            this.Position = original.Position;
            this.mIsLeader = this.GetSource().isLeader;
            foreach (AttData attD in original.attDatas)
            {
                this.attDatas.Add(attD.CloneForParent(this));
            }
        }

        /// <summary>
        /// AddBref registers the copy with the owner, adding it to the rows when it has entries and
        /// merging its tags.
        /// </summary>
        internal BrefData Duplicate()
        {
            var copy = new BrefData(this);
            this.parent.AddBref(copy);
            return copy;
        }

        /// <summary>
        /// With noneedAttSync true, only the stored attributes are read and no synchronization pass
        /// runs.
        /// </summary>
        public BrefData(BdefData iParent, AcadBlockReference abref, bool noneedAttSync = false)
        {
            if (!dgvAttributesSpreadsheet.isActivated) { return; }
            this.mParent = iParent;
            this.handle = abref.BlockReference.Handle;
            this.attDatas = new List<AttData>();
            this.attDatasSynced = new List<AttData>();
            this.LoadAttributes(abref, noneedAttSync);
        }
        /// <summary>
        /// Entries come from the attribute definitions of the multileader's block. textstrings and
        /// textcodestrings are indexed in step with attdefs, so both must be at least that long.
        /// Each entry goes into both lists, and no position or dynamic property entries are added.
        /// </summary>
        public BrefData(BdefData iParent, MLeader leader, List<ObjectId> attdefs, List<string> textstrings, Transaction tran, List<string> textcodestrings)
        {
            this.mParent = iParent; this.handle = leader.Handle;
            this.mIsLeader = true;
            this.attDatas = new List<AttData>();
            this.attDatasSynced = new List<AttData>();

            int i = 0;
            List<string> tg = new List<string>();
            string tagUpper;
            foreach (ObjectId attdef in attdefs)
            {
                string attdefvalue = textstrings[i];
                string attdefvaluecode = textcodestrings[i];
                var at = tran.GetObject(attdef, OpenMode.ForRead) as AttributeDefinition;

                tagUpper = at.Tag.ToUpper();
                int count = 0;
                tg.Add(tagUpper);
                // Counts occurrences so far, this one included. Tags A, B, A give counts 1, 1, 2,
                // so the second A gets " (2)".
                foreach (string t in tg) { if (t == tagUpper) { count++; } }

                var att = new AttData(at, this, count, attdefvalue, attdefvaluecode);
                this.attDatas.Add(att);
                this.attDatasSynced.Add(att);
                i++;
            }

            this.ReadLayout(leader, tran);
        }

        //------- SECOND SESTUP -------
        //This is only for type of blocks that has attributes values
        private void LoadAttributes(AcadBlockReference abref, bool noneedAttSync = false)
        {
            AcadDrawing dwg = abref.Drawing;
            Transaction tran = dwg.Transaction;
            BlockTableRecord btr = null;
            btr = (BlockTableRecord)tran.GetObject(dwg.Blocks(OpenMode.ForRead)[this.BlockName], OpenMode.ForRead);
            
            //actual attribute handling
            for (int j = 1; j <= 2; j++)
            {
                if (noneedAttSync == true && j==2){ break; }
                AttributeCollection attc;
                if (j == 2)
                {
                    AcadAttributeCommons.AttributesSYNC(btr, abref.BlockReference, tran, false);
                }

                attc = abref.BlockReference.AttributeCollection;
                List<string> tg = new List<string>();
                AttData att;
                string tagUpper;
                foreach (ObjectId attId in attc)
                {
                    // Erased attribute references are skipped and do not count toward tag
                    // numbering.
                    if (!attId.IsErased)
                    {
                        AttributeReference attref;
                        attref = (AttributeReference)tran.GetObject(attId, OpenMode.ForRead);

                        var attdef = AcadAttributeCommons.FindAttributeDef(attref, abref.BlockReference, dwg);
                        


                        tagUpper = attref.Tag.ToUpper();
                        int n = 0;
                        tg.Add(tagUpper);
                        foreach (string t in tg) { if (t == tagUpper) { n++; } }
                        // The prompt comes from the matching definition, or is empty when none is
                        // found.
                        if (attdef == null)
                        { att = new AttData(attref, this, n, ""); }
                        else
                        {
                            att = new AttData(attref, this, n, attdef.Prompt);
                        }

                        if (j == 1)
                            this.attDatas.Add(att);
                        else
                            this.attDatasSynced.Add(att);
                    }
                }
            }

            this.Position = abref.BlockReference.Position;
            // Layout is read only when the reference has attributes. Otherwise layout stays "" and
            // layoutTab -1, so the row sorts last.
            if (this.attDatas.Count > 0 || this.attDatasSynced.Count > 0)
            {
                this.ReadLayout(abref.BlockReference, tran);


                //populate field codes
                foreach (var att in this.attDatasSynced)
                {
                    foreach (var att2 in this.attDatas)
                    {
                        // A synchronized entry whose full tag matches an unsynchronized entry with
                        // fields takes that entry's value as its stored value.
                        if (att.TagFull() == att2.TagFull())
                        {
                            if (att2.hasFields == true)
                            {
                                att.SetRawValue(att2.Value);
                            }
                        }
                    }
                }
            }

            // Inserted at the front in Z, Y, X order, so the lists end up starting X, Y, Z.
            // Passing atStart skips the "~#" prefix, so these keep their "~*" tags.
            var datt = new AttData_Ex_Double(this, Position.Z, BrefData.positionZTag, dgvAttributesSpreadsheet.Imperial);
            this.AddExtraAttData(datt, true);

            datt = new AttData_Ex_Double(this, Position.Y, BrefData.positionYTag, dgvAttributesSpreadsheet.Imperial);
            this.AddExtraAttData(datt, true);

            datt = new AttData_Ex_Double(this, Position.X, BrefData.positionXTag, dgvAttributesSpreadsheet.Imperial);
            this.AddExtraAttData(datt, true);

            //dynamic block properties
            if (abref.BlockReference.IsDynamicBlock)
            {
                foreach (DynamicBlockReferenceProperty db_prop in abref.BlockReference.DynamicBlockReferencePropertyCollection)
                {
                    // The "Origin" property is skipped.
                    if (db_prop.PropertyName != "Origin")
                    {
                        // Distance properties use the current unit setting and copy any allowed
                        // values. Angular ones get neither, and NoUnits ones become text entries;
                        // any other units type gets no entry.
                        if (db_prop.UnitsType == DynamicBlockReferencePropertyUnitsType.Distance)
                        {
                            datt = new AttData_Ex_Double(this, (double)db_prop.Value, db_prop.PropertyName, dgvAttributesSpreadsheet.Imperial);
                            object[] allowed = db_prop.GetAllowedValues();
                            if (allowed != null && allowed.Length > 0)
                            { datt.AllowedValues.AddRange(allowed); }
                            AddExtraAttData(datt);
                        }
                        else if (db_prop.UnitsType == DynamicBlockReferencePropertyUnitsType.Angular)
                        {
                            datt = new AttData_Ex_Double(this, (double)db_prop.Value, db_prop.PropertyName, null);
                            AddExtraAttData(datt); //set as same as format of analysing table. the value will not be effected then.
                        }
                        else if (db_prop.UnitsType == DynamicBlockReferencePropertyUnitsType.NoUnits)
                        {
                            AttData_Ex_String datt2 = new AttData_Ex_String(this, db_prop.Value.ToString(), db_prop.PropertyName);
                            object[] allowed = db_prop.GetAllowedValues();
                            if (allowed != null && allowed.Length > 0)
                            { datt2.AllowedValues.AddRange(allowed); }
                            AddExtraAttData(datt2);
                        }
                    }
                }
            }
        }

        private void AddExtraAttData(AttData attD, bool atStart = false)
        {
            // Dynamic properties get the "~#" tag prefix and a fixed prompt and go at the end. The
            // same object is added to both lists, so an edit shows in both.
            if (!atStart)
            {
                attD.tag = DynamicPropTag(attD.tag);
                attD.prompt = "(Dynamic Property)";
                this.attDatas.Add(attD);
                this.attDatasSynced.Add(attD);
            }
            else
            {
                this.attDatas.Insert(0, attD);
                this.attDatasSynced.Insert(0, attD);
            }

        }

        private void ReadLayout(Entity ent, Transaction tran)
        {
            BlockTableRecord owner;
            // ent.BlockId is the record that owns the entity, such as model space, a paper space
            // layout or another block definition.
            owner = (BlockTableRecord)tran.GetObject(ent.BlockId, OpenMode.ForRead);
            if (owner.IsLayout)
            {
                Layout lay = (Layout)tran.GetObject(owner.LayoutId, OpenMode.ForRead);
                this.layout = "(" + lay.LayoutName + ")";
                this.layoutTab = lay.TabOrder;
            }
            else
            { this.layout = ent.BlockName; }
        }

        /// <summary>
        /// Enumerates only the entries as first read, not the synchronized ones.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return this.attDatas.GetEnumerator();
        }
    }
}
