/*
 * Gathers every insertion of one block definition into BrefData rows. It also keeps the union of
 * attribute tags and prompts, which serve as table columns. InitBrefs resets all lists and takes a
 * document lock when a Document exists. It then walks either all direct references of the
 * definition or a given selection inside the drawing's transaction, building a BrefData for each.
 * AddBref keeps only rows with entries and records their tags. The rows are finally sorted by
 * layout tab through BrefLayoutComparer. One tag/prompt pair of lists follows the attributes as
 * read; the other follows the synchronized ones.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrimeBex
{

    public class BdefData : IEnumerable
    {
        /// <summary>
        /// Owning drawing data, used here for logging and the quickScan flag.
        /// </summary>
        public DwgData parent;
        public bool matched = false;
        public Handle handle;
        public string BlockName;
        public string EffectiveName;
        //only one blockdef
        public List<BrefData> BrefDatas; //some have attributes only, some have dynamic properties

        //Scanning
        public List<String> arTags;
        public List<String> arPrompts;
        /// <summary>
        /// Same pairing, built from each row's synchronized entries.
        /// </summary>
        public List<String> arTags_Synced;
        public List<String> arPrompts_Synced;

        /// <summary>
        /// Re-reads the names from the drawing by handle and logs a rename. It returns without
        /// changes when the handle no longer resolves to a record.
        /// </summary>
        public void ReInit(AcadDrawing mDwg)
        {
            BlockTableRecord btr = (BlockTableRecord)Commons2.Handent(this.handle.ToString(), mDwg);
            if (btr == null) { return; }

            if (this.BlockName != btr.Name)
            {
                this.parent.LogMessage("Different block name detected: " + BlockName + " >>> " + btr.Name);
            }

            AcadBlock bdef = new AcadBlock(btr, mDwg);

            this.BlockName = bdef.Block.Name;
            this.EffectiveName = bdef.EffectiveName();
        }

        public BdefData(AcadBlock bdef, DwgData dwgD)
        {
            // When the spreadsheet is not activated, the object is left with all fields unset.
            if (!dgvAttributesSpreadsheet.isActivated) { return; }
            BlockName = bdef.Block.Name;
            EffectiveName = bdef.EffectiveName();
            this.parent = dwgD;
            this.handle = bdef.Block.Handle;
        }

        public void InitBrefs(AcadDrawing mDwg, ObjectId[] ss_ObjIds = null)
        {
            arTags = new List<String> { };
            arTags_Synced = new List<string>();
            arPrompts = new List<String> { };
            arPrompts_Synced = new List<string>();
            BrefDatas = new List<BrefData>();
            

                
                
                
                BlockTableRecord blk;
                BlockTable blktbl;
                Transaction tran = mDwg.Transaction;

            // A lock is taken only when the drawing has an open Document. The finally block
            // releases it even if scanning throws.
            Autodesk.AutoCAD.ApplicationServices.DocumentLock docLock = null;

            if (mDwg.Document != null)
            {
                docLock = mDwg.Document.LockDocument();
            }
            try
            {

                blktbl = mDwg.Blocks(OpenMode.ForWrite);
                // The definition is looked up by the stored BlockName, so that name must exist in
                // the block table.
                blk = (BlockTableRecord)tran.GetObject(blktbl[BlockName], OpenMode.ForRead);

            ObjectIdCollection bRefIds;
            if (ss_ObjIds == null)
            {
                // Direct references only, with validity forced, when no selection was passed.
                bRefIds = blk.GetBlockReferenceIds(true, true);
            }
            else
            {
                bRefIds = new ObjectIdCollection(ss_ObjIds );
            }
            // Set once any reference has no real attributes after synchronization, and never
            // reset. Every later BrefData then receives true and skips its synchronization pass.
            bool zeroattRefDatas = false;
            // Counts leading references without real attributes during a quick scan. It becomes -1
            // at the first reference that has attributes, which stops counting for the rest of the
            // scan.
            int zero_check = 0;
            //record each insert of the block
            foreach (ObjectId objId in bRefIds)
            {
                // From a selection, only INSERT entities are read, and references to other blocks
                // are skipped below.
                if (ss_ObjIds == null || objId.ObjectClass.DxfName == "INSERT")
                {
                    // Cancelling stops the walk, but rows already gathered are kept and still
                    // sorted.
                    if (dgvAttributesSpreadsheet.Canceled) { break; }
                    BlockReference bRef = (BlockReference)tran.GetObject(objId, OpenMode.ForRead);

                    AcadBlockReference bref = new AcadBlockReference(bRef, mDwg);
                    BrefData brefD = null;

                    //Bref selecting overide, toolbar command implementation
                    if (ss_ObjIds != null)
                    {
                        if (bRef.BlockTableRecord == blk.Id)
                           brefD = new BrefData(this, bref, zeroattRefDatas);
                    }
                    else
                    {
                        brefD = new BrefData(this, bref, zeroattRefDatas);
                    }

                    if (brefD != null)
                    {
                        if (!brefD.attDatasSynced.Exists(a => !a.IsPositionOrDynProp))
                        { zeroattRefDatas = true; }

                        if (parent.quickScan == true)
                        {
                            if (!brefD.attDatas.Exists(a => !a.IsPositionOrDynProp) && zeroattRefDatas == true && zero_check >=0 )
                            {
                                zero_check++;
                                // If the first ten references all lack real attributes, the tenth
                                // triggers the stop before AddBref, so only nine rows are added.
                                if (zero_check >= 10)
                                {
                                    parent.LogMessage("Block: " + BlockName);
                                    parent.LogMessage(bRefIds.Count.ToString() + " inserted blocks found.");
                                    parent.LogMessage("Quick Scan: 10 non-attributed block found in sequence. The rest of blocks are omitted.");

                                    break;
                                }
                            }
                            else
                            {
                                zero_check = -1;
                            }
                        }
                        AddBref(brefD);
                        

                    }


                    
                }
            }
            // List.Sort is not stable, so rows on the same layout tab may not keep their scan
            // order.
            this.BrefDatas.Sort(new AttributeEditing.BrefLayoutComparer());
            }
            finally
            {
            if (docLock != null) { docLock.Dispose(); }
            }
            

        }

        internal void AddBref(BrefData brefD)
        {
            // Rows with both entry lists empty are dropped and add no tags.
            if (brefD.attDatas.Count > 0 || brefD.attDatasSynced.Count > 0)
            {
                this.BrefDatas.Add(brefD);
            }
            else
            {
                return;
            }

            List<AttData> attDat;
            attDat = brefD.attDatas;
            if (attDat != null)
            {
                foreach (var att in attDat)
                {
                    // Tags are compared in their uppercased full form, suffix included, so "ITEM
                    // (2)" becomes its own column.
                    if (!this.arTags.Contains(att.TagFull()))
                    {
                        this.arTags.Add(att.TagFull());
                        this.arPrompts.Add(att.prompt);
                    }

                }
            }

            attDat = brefD.attDatasSynced;
            if (attDat != null)
            {
                foreach (var att in attDat)
                {
                    if (!this.arTags_Synced.Contains(att.TagFull()))
                    {
                        this.arTags_Synced.Add(att.TagFull());
                        this.arPrompts_Synced.Add(att.prompt);
                    }

                }
            }


        }

        /// <summary>
        /// Enumerates the gathered rows.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable)this.BrefDatas).GetEnumerator();
        }
    }
}

namespace AttributeEditing
{
    /// <summary>
    /// Orders rows by ascending layout tab, with -1 (not in a layout) last. For example, tabs 2,
    /// -1, 0 sort as 0, 2, -1.
    /// </summary>
    internal class BrefLayoutComparer : Comparer<BrimeBex.BrefData>
    {
        public override int Compare(BrimeBex.BrefData x, BrimeBex.BrefData y)
        {
            if (x.layoutTab == y.layoutTab){ return 0; }
            if (x.layoutTab == -1) { return 1; }
            if (y.layoutTab == -1) { return -1; }
            if (x.layoutTab<y.layoutTab) { return -1; }
            if (x.layoutTab > y.layoutTab) { return 1; }

            return 0;
            
        }
    }
}
