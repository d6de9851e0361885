/*
 * Keeps one in-memory record per drawing path in a static dictionary and moves attribute values of
 * block references and multileaders between AutoCAD drawings and a spreadsheet grid. LoadDrawing
 * creates or reuses a record; matching then opens the drawing as a hidden database, a locked
 * editor document or a borrowed drawing, catalogues block definitions, finds their references and
 * closes the drawing without saving. Grid edits flow back through LoadFromSpreadSheet into the
 * attribute data. Apply then reopens the drawing, writes changed values or clones references
 * inside one transaction, runs a blank-and-restore pass over affected attributes and saves.
 * Opening and closing bracket each scan and each apply, sharing the mDb, mDoc and mLock fields.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.Linq;

namespace BrimeBex
{
    /// <summary>
    /// Enumerating an instance yields its BdefData values; the static members manage the set of
    /// loaded drawings and their shared logging events.
    /// </summary>
    public class DwgData: IEnumerable
    {
        /// <summary>
        /// Instance code invokes this event directly, without a null check. The constructor
        /// subscribes a handler the first time an instance is built, so the event has a target.
        /// </summary>
        public static event Logging Log;
        /// <summary>
        /// Pushes current grid values into every loaded drawing's attribute data. With visibleonly
        /// set, values in hidden rows or hidden columns are cleared to null instead of read.
        /// </summary>
        public static void LoadFromSpreadSheet(dgvAttributesSpreadsheet dgv,bool visibleonly = false)
        {
            foreach(DwgData dwgdata in DwgDataCollection.Values) {
                dwgdata.LoadFromSpreadSheetRows(dgv, visibleonly);
            }

        }
        /// <summary>
        /// Finds each reference's grid row in mRows and loads its cells into both the plain and the
        /// synced attribute lists. Drawings that failed to open are skipped.
        /// </summary>
        private  void LoadFromSpreadSheetRows(dgvAttributesSpreadsheet dgv,bool visibleonly = true)
        {
            if (errorOpen) return;
            foreach (BdefData bdefdata in BdefDataCollection.Values)
            {
                if (bdefdata.matched)
                {
                    if (bdefdata.BrefDatas != null)
                    {
                        if (bdefdata.BrefDatas.Count > 0)
                        {
                            foreach (BrefData brefdata in bdefdata.BrefDatas)
                            {
                                DataGridViewRow row = null;
                                // Row index 0 is never considered. A reference with a source is
                                // matched by object identity against the Tag of its Handle Text
                                // cell. Other references match by handle text together with a
                                // Drawing Name cell Tag equal to this drawing's path, so the same
                                // handle in two drawings maps to separate rows.
                                foreach (DataGridViewRow row0 in mRows)
                                    if(row0.Index > 0)
                                        if (visibleonly == false || row0.Visible)
                                        {

                                            string rowhandle = row0.Cells["*Handle Text"].Value.ToString();
                                            if (brefdata.HasSource())
                                            {
                                                if (row0.Cells["*Handle Text"].Tag != brefdata) continue;
                                                row = row0;
                                                break;
                                            } else  if (rowhandle == brefdata.handle.ToString() && row0.Cells["*Drawing Name"].Tag.ToString() == dwgPath)
                                            {
                                                row = row0;
                                                break;
                                            }
                                        }
                                if (row != null)
                                {
                                    // Both lists go through the same cell lookup, so plain and
                                    // synced attribute data receive the same grid value for a
                                    // given full tag.
                                    List<object> AttDatasPool = new List<object>();
                                    AttDatasPool.Add(brefdata.attDatas);
                                    AttDatasPool.Add(brefdata.attDatasSynced);
                                
                                    foreach(List<AttData> attDatas in AttDatasPool)
                                        foreach (AttData asdata in attDatas)
                                        {
                                            try
                                            {
                                                // Cells are looked up by the attribute's full tag
                                                // used as a column name. A tag with no such column
                                                // throws here, and the empty catch skips that
                                                // attribute.
                                                DataGridViewCell cell = row.Cells[asdata.TagFull()];
                                                // A hidden column only matters when visibleonly is
                                                // set; in that case the value is cleared rather than
                                                // read from the cell.
                                                if (!dgv.DataGridView.Columns[cell.ColumnIndex].Visible && visibleonly)
                                                {
                                                    asdata.SetValue(null, null);
                                                } else
                                                {
                                                    asdata.LoadFromCell(cell);
                                                }
                                            } catch {}
                                        }

                                } else
                                {
                                    // No qualifying row was found for this reference, for example
                                    // because its row is hidden. With visibleonly, its values in
                                    // both lists are cleared.
                                    if(visibleonly)
                                    {
                                        List<object> AttDatasPool = new List<object>();
                                        AttDatasPool.Add(brefdata.attDatas);
                                        AttDatasPool.Add(brefdata.attDatasSynced);
                                        foreach (List<AttData> attDatas in AttDatasPool)
                                            foreach (AttData asdata in attDatas)
                                                asdata.SetValue(null, null);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether Apply has anything to write. A reference with a source counts as a
        /// change on its own, because applying it creates a new clone. Otherwise the first modified
        /// attribute in the chosen list (synced under ATTSYNC, plain otherwise) returns true.
        /// </summary>
        public bool IsModified(bool ATTSYNC)
        {
            if (errorOpen) return false;
            foreach (BdefData bdefdata in BdefDataCollection.Values)
                if (bdefdata.matched)
                    if (bdefdata.BrefDatas != null)
                    {
                        foreach (BrefData brefdata in bdefdata.BrefDatas)
                        {
                            if (brefdata.HasSource()) return true;
                            List<AttData> attDatas;
                            if (ATTSYNC)
                                attDatas = brefdata.attDatasSynced;
                            else
                                attDatas = brefdata.attDatas;
                            foreach (AttData asdata in attDatas)
                                if (asdata.IsModified)
                                    return true;
                        }
                    }
            return false;
        }
        /// <summary>
        /// Removes the record for an exact path string; a path that is not present leaves the
        /// dictionary unchanged. The record itself is not cleared or closed here.
        /// </summary>
        public static void Remove(string dwgPath)
        {
            try
            {
                DwgDataCollection.Remove(dwgPath);
            }
            catch
            {
                //already removed
            }
        }
        public static void Remove(List<string> dwglist)
        {
            foreach (string dwgpath in dwglist)
            {
                Remove(dwgpath);
            }
        
        }
        /// <summary>
        /// Drops the listed records first, so LoadDrawing builds fresh instances instead of reusing
        /// cached block data. It then rescans each path with quick scan on, no multileader search,
        /// no selection filter and no borrowed drawing.
        /// </summary>
        public static void ReLoadDrawings(List<string> dwglist, string [] wcbnames)
        {
            Remove(dwglist);
            foreach (string dwgpath in dwglist)
            {
                LoadDrawing(dwgpath, wcbnames,true, false,false,null,null);
            }
        }

        /// <summary>
        /// Releases each record's cached rows and block data before emptying the dictionary.
        /// </summary>
        public static void Clear()
        {
            foreach (DwgData dwgdata in DwgDataCollection.Values)
            {
                dwgdata.ClearMemory();
            }
            DwgDataCollection.Clear();
        }

        /// <summary>
        /// Keys use the dictionary's default ordinal string comparison, so paths that differ only
        /// in case or separators are distinct entries.
        /// </summary>
        public static bool Contains(string dwgPath)
        {
            return DwgDataCollection.ContainsKey(dwgPath);
        }
        /// <summary>
        /// Returns the cached record for the path, or constructs one (the constructor registers
        /// it). quickScan and reuseDwg are overwritten on every call. Matching runs only when names
        /// are given. For a cached record that already holds block data, matching is redone first
        /// and may return without opening the drawing.
        /// </summary>
        public static DwgData LoadDrawing(string idwgPath, string[] wcbnames, bool quickScan = true, bool searchMleader = false, bool MleaderAll = false,ObjectId[] ss_objIds = null, AcadDrawing reuseDwg = null)
        {
            DwgData dwgdata;
            if (DwgDataCollection.ContainsKey(idwgPath))
            {
                dwgdata = DwgDataCollection[idwgPath];
    
            } else {
                dwgdata = new DwgData(idwgPath, searchMleader, MleaderAll);
            }
            dwgdata.quickScan = quickScan;
            dwgdata.reUseDwg = reuseDwg;
            if (wcbnames != null) dwgdata.InitMatchedBdefs(wcbnames, ss_objIds);
            return dwgdata;
        }
        /// <summary>
        /// Block definitions keyed by block name, including unmatched ones. It stays null until the
        /// first scan builds it, and InitMatchedBdefs uses that null to tell a first load from a
        /// rematch.
        /// </summary>
        public Dictionary<string, BdefData> BdefDataCollection;
        /// <summary>
        /// Grid rows belonging to this drawing, searched when values are loaded back from the
        /// spreadsheet. ClearMemory sets it to null.
        /// </summary>
        public List<DataGridViewRow> mRows = new List<DataGridViewRow>();
        public string dwgPath;
        /// <summary>
        /// Database, editor document and document lock of the open drawing. OpenDwgFileIfClosed
        /// sets them and SaveAndCloseDwgFile resets them. mDoc is non-null when the drawing was
        /// already open in the editor or is borrowed; mLock is set only in the editor case.
        /// </summary>
        Database mDb;
        Autodesk.AutoCAD.ApplicationServices.DocumentLock mLock;
        Autodesk.AutoCAD.ApplicationServices.Document mDoc;

        internal bool searchMleader = false;
        internal bool mleaderAll = false;

        /// <summary>
        /// Set when opening fails, and the exception message is kept in errorOpenMsg. The scan,
        /// load, count and apply paths check it and return early or skip the drawing.
        /// </summary>
        public bool errorOpen = false;
        public string errorOpenMsg;
        internal bool quickScan = false;
        /// <summary>
        /// When set, opening borrows this drawing's database and document instead of opening the
        /// file. Closing then drops the references without saving or disposing.
        /// </summary>
        AcadDrawing reUseDwg = null;
        /// <summary>
        /// Does nothing while the spreadsheet is not activated, which leaves the instance
        /// unregistered and its path null. Otherwise it registers itself in DwgDataCollection under
        /// the path. Adding a path that is already present throws, which is why LoadDrawing checks
        /// the dictionary first.
        /// </summary>
        private DwgData(string idwgPath, bool searchmleader = false, bool MleaderAll = false)
        {
            if (!dgvAttributesSpreadsheet.isActivated) return;
            dwgPath = idwgPath;
            DwgDataCollection.Add(dwgPath, this);
            if (!DwgData_Event_Initialized)
            {
                DwgData.Log += LogToDrawingQueue;
                DwgData.LogSumOnDrawing += LogToDrawingQueue;
                DwgData_Event_Initialized = true;
            }
            searchMleader = searchmleader;
            this.mleaderAll = MleaderAll;
        }

        /// <summary>
        /// Static, so the handlers are attached once for the lifetime of the class, not once per
        /// instance.
        /// </summary>
        private static bool DwgData_Event_Initialized = false;

        /// <summary>
        /// Both handler bodies are empty; subscribing them only gives each event a target.
        /// </summary>
        private static void LogToDrawingQueue(string logtext, bool critical)
        {
            
         }
        private static void LogToDrawingQueue(string dwgpath , string msg)
        {

        }

        /// <summary>
        /// Marks which catalogued blocks match the requested names and scans references only for
        /// matched blocks that have none yet. On first use, with no catalogue, it opens the drawing
        /// and builds the catalogue through FindBdefs. The finally block closes the drawing without
        /// saving.
        /// </summary>
        private void InitMatchedBdefs(string[] wcbnames, ObjectId[] ss_objIds = null)
        {
            if (errorOpen) return;
            bool isMatchDone=false;
            bool isMatchAll = false;
            if (BdefDataCollection != null)
            {
                foreach (BdefData bdefdata in BdefDataCollection.Values)
                { 
                    // A block ends up matched when any name matches, because the loop breaks on
                    // the first hit; a non-matching name only resets the flag until a later name
                    // matches. isMatchAll records that a matched block still needs its references
                    // scanned.
                    foreach (string wcbname in wcbnames)
                    { 
                        // Names containing * use a case-insensitive contains test with the
                        // asterisks stripped: "DOOR*" becomes "DOOR" and also matches "MAIN_DOOR".
                        // A lone "*" strips to an empty string, which every name contains.
                        if (wcbname.Contains("*"))
                        {
                            if (bdefdata.EffectiveName.ToUpper().Trim().Contains(wcbname.Replace("*", "").ToUpper().Trim()))
                            {
                                isMatchDone = true;
                                bdefdata.matched = true;
                                if (bdefdata.BrefDatas == null)
                                    isMatchAll = true;
                                break;
                            } else
                                bdefdata.matched = false;
                        } else
                        {
                            // Names without * must equal the effective name, ignoring case.
                            if (bdefdata.EffectiveName.Equals(wcbname,StringComparison.InvariantCultureIgnoreCase))
                            {
                                isMatchDone = true;
                                bdefdata.matched = true;
                                if (bdefdata.BrefDatas == null)
                                    isMatchAll = true;
                                break;
                            } else
                                bdefdata.matched = false;
                        }
                    }
                }
                // When nothing matched, a first name of "*" selects every block and otherwise
                // there is nothing to scan. When something matched but every matched block already
                // has references, the drawing is not opened.
                if (!isMatchDone)
                    if (wcbnames.First().Equals("*"))
                    {
                        isMatchDone = true;
                        foreach (BdefData bdefdata in BdefDataCollection.Values)
                        {
                            bdefdata.matched = true;
                            if (bdefdata.BrefDatas == null)
                                isMatchAll = true;
                        }
                    }
                    else
                        return; //nothing to sync

                else if (isMatchAll == false) return; //nothing to sync
            }
            //lets open the drawing foor update
            OpenDwgFileIfClosed();
            if (errorOpen) return;

            try
            {
            // The catalogue has to exist before the multileader search below, because that search
            // looks up blocks in it by name.
            if (BdefDataCollection == null)
                FindBdefs(wcbnames);

            LogMessage("-------------------");
            LogMessage("Finding attribute blocks in the drawing:");
            LogMessage("-------------------");

            Transaction tr = Commons1.NewTrans(mDb);

            using (tr)
            {
                AcadDrawing ACADDrawing = new AcadDrawing(mDb, tr);
                // The multileader search runs once per record; later calls find mleaderBrefs
                // already set and skip it.
                if (searchMleader && mleaderBrefs == null)
                        FindMleaderBlockReferneces(ss_objIds);
                foreach (BdefData bdefdata in BdefDataCollection.Values)
                {
                    // Cancelling stops the scan but still reaches the finally block, so the
                    // drawing is closed.
                    if (dgvAttributesSpreadsheet.Canceled) break;
                    if (bdefdata.matched)
                        if (bdefdata.BrefDatas == null)
                        {
                            try
                            {
                                // A failure for one block is logged and the remaining blocks are
                                // still scanned. Multileaders found earlier are attached to the
                                // block definition they were built against.
                                bdefdata.InitBrefs(ACADDrawing, ss_objIds);
                                if (searchMleader)
                                {
                                    foreach (BrefData mleaderBref in mleaderBrefs)
                                    {
                                        if (mleaderBref.parent == bdefdata)
                                            bdefdata.AddBref(mleaderBref);
                                    }
                                }
                            }
                            catch
                            {
                                Log("Error when finding insert blocks of " + bdefdata.EffectiveName, false);
                            }
                        }
                }
            }
            }
            finally
            {
            string gm="";
            // Scanning passes saving as false, so a hidden database is disposed without being
            // written.
            SaveAndCloseDwgFile(ref gm,false);
            }
        }

        /// <summary>
        /// Collects multileaders whose content block carries attributes. With a selection, only the
        /// selected objects are examined, and the method logs its own completion before returning
        /// early. Without one, it walks the block table records.
        /// </summary>
        private void FindMleaderBlockReferneces(ObjectId [] ss_objIds = null)
        {
            mleaderBrefs = new List<BrefData>();
            Transaction tr = Commons1.NewTrans(mDb);
            Log("Searching Mleader blocks ... ", true);
            using (tr)
            {
                BlockTable blockTable = new AcadDrawing(mDb, tr).Blocks();
                if (ss_objIds!=null)
                {
                    foreach (ObjectId objid in ss_objIds)
                    {
                        if (dgvAttributesSpreadsheet.Canceled) break;
                        MLeader mleader = tr.GetObject(objid, OpenMode.ForRead) as MLeader;
                        if (mleader != null)
                            FindMleaderBlockReferneces(mleader,tr);
                    }
                    Log("Searching Mleader blocks done.", true);
                    return;
                }
                foreach (ObjectId btrId in blockTable)
                {
                    if (dgvAttributesSpreadsheet.Canceled) break;
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    bool isParsingSomeBlock = false;
                    // In the full walk, layouts are always searched. With mleaderAll, ordinary
                    // block definitions that are neither xrefs nor overlays are searched too,
                    // except names starting "*D". For example, "*D12" is skipped, while "*U3" and
                    // "DOOR" are searched.
                    isParsingSomeBlock = btr.IsLayout;
                    if (!isParsingSomeBlock && mleaderAll)
                        if (!btr.IsFromExternalReference && !btr.IsFromOverlayReference)
                        {
                            // One-character names are handled separately because Substring(0, 2)
                            // would throw on them.
                            if (btr.Name.Length == 1)
                            {
                                isParsingSomeBlock = true;
                            }
                    else if (btr.Name.Substring(0, 2) != "*D")
                                isParsingSomeBlock = true;
                        }
                    if (isParsingSomeBlock)
                        foreach (ObjectId enttId in btr)
                        {
                            if (dgvAttributesSpreadsheet.Canceled ) break;
                            // The as-cast yields null for anything that is not a multileader, so
                            // other entities are skipped.
                            MLeader mleader = tr.GetObject(enttId, OpenMode.ForRead) as MLeader;
                            if (mleader!=null)
                                FindMleaderBlockReferneces(mleader, tr);
                        }
                }
            }  
            Log("Searching Mleader blocks done.", true);
        }

        /// <summary>
        /// Builds a reference record for one multileader when its block holds attributes and that
        /// block is in the catalogue; multileaders with uncatalogued blocks are ignored. The helper
        /// supplies the attribute ids, strings and codes, and fills in blockId through the ref
        /// argument.
        /// </summary>
        private void FindMleaderBlockReferneces(MLeader mLeader, Transaction tr)
        {
            
            List<string> attributeStrings=new List<string>();
            List<string> codeStrings = new List<string>();
            ObjectId blockId = ObjectId.Null;
            var attributeIds = AcadAttributeCommons.GetMLeaderAttributes(mLeader, tr, ref blockId, attributeStrings, codeStrings);
            if (attributeIds != null && attributeIds.Count > 0)
            { 
                BlockTableRecord block = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                if (!BdefDataCollection.ContainsKey(block.Name)) return;
                var mleaderBref = new BrefData(BdefDataCollection[block.Name], mLeader, attributeIds, attributeStrings, tr, codeStrings);
                mleaderBrefs.Add(mleaderBref);
            }
        }

        /// <summary>
        /// Gets a database for this drawing, preferring a borrowed drawing whose database is still
        /// alive. A disposed one is forgotten and the file is opened instead. A database that is
        /// already held is kept as is.
        /// </summary>
        private void OpenDwgFileIfClosed()
        {
            if(reUseDwg!=null)
            {
                mDb = reUseDwg.Database;
                mDoc = reUseDwg.Document;
                if (mDb.IsDisposed)
                {
                    mDb = null;
                    mDoc = null;
                    reUseDwg = null;
                }
            }
            if (mDb !=null) return;

            try
            { 
                // When the file is already open in the editor, the helper returns that document
                // through mDoc, and the document is locked while the work runs. Setting the
                // working database points later database calls at this drawing until
                // SaveAndCloseDwgFile switches it back.
                mDb = Commons1.OpenDwgAsHiddenDatabase(dwgPath, ref mDoc);
                mDb.RetainOriginalThumbnailBitmap = true;
                if (mDoc != null)
                {
                    mLock = mDoc.LockDocument();
                    Log("Drawing is already open.", true);
                }
                else
                    Log("Open file ...", true);
                HostApplicationServices.WorkingDatabase = mDb;
            }
            catch(Exception err) {
                errorOpen = true;
                errorOpenMsg = err.Message;
            }
        }

        /// <summary>
        /// Frees cached data but keeps the dictionary object, so BdefDataCollection is empty rather
        /// than null afterwards.
        /// </summary>
        public void ClearMemory()
        {
            mRows = null;
            if (BdefDataCollection != null) BdefDataCollection.Clear();
            if (mleaderBrefs != null) mleaderBrefs.Clear();
            
        }

        /// <summary>
        /// Counterpart of OpenDwgFileIfClosed. A borrowed drawing is only forgotten. Otherwise the
        /// working database is switched back; a hidden database is saved when requested and then
        /// disposed. An editor document is neither saved nor closed, only unlocked. Save errors are
        /// appended to errMsg on a new line and logged.
        /// </summary>
        private void SaveAndCloseDwgFile(ref string errMsg, bool saving=false)
        {
            if (mDb == null) return;

            if (reUseDwg != null)
            {
                mDb = null;
                mDoc = null;
                mLock = null;
                return;
            }
            try
            {
                HostApplicationServices.WorkingDatabase = Commons1.ThisDatabase();
            }
            catch
            {
            }

            if (mDoc == null)
            {
                try
                {

                    if (saving)
                    {
                        try
                        {
                            mDb.RetainOriginalThumbnailBitmap = true;
                            // Saves to the file's original version unless the last entry of the
                            // supported save versions compares greater, in which case that version
                            // is used. Either way the file is written in place at dwgPath.
                            var vers=mDb.GetSupportedSaveVersions();
                            var ver = vers[^1];
                            if (ver>mDb.OriginalFileVersion)
                                mDb.SaveAs(dwgPath, true, ver, mDb.SecurityParameters);
                            else
                                mDb.SaveAs(dwgPath, true, mDb.OriginalFileVersion, mDb.SecurityParameters);
                        }
                        catch (AccessViolationException ex)
                        {
                            throw new Exception(ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Can not save drawing: " + dwgPath + Environment.NewLine + "Error: " + ex.Message;
                    errMsg = errMsg + Environment.NewLine + msg;
                    Log(msg,true);
                }
                // Runs whether or not the save succeeded, so a failed save still closes the file.
                mDb.Dispose();
                Log("File closed.",true);
            }
            else if (mLock != null)
            {
                mLock.Dispose();
                mLock = null;
            }
            mDb = null;
            mDoc = null;
        }

        /// <summary>
        /// Builds the catalogue. Every named block definition that is not anonymous, a layout, an
        /// xref or an overlay gets an entry, matched or not, plus the unnamed blocks linked to it.
        /// The outer loop over names repeats the table walk, but ContainsKey keeps each block to
        /// one entry, and matching itself tests all names at once.
        /// </summary>
        private void FindBdefs(string[] wcbnames)
        {
            Transaction tr = Commons1.NewTrans(mDb);
            BdefDataCollection = new Dictionary<string, BdefData>();

            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr;
            using (tr)
            {
                AcadDrawing ACADDrawing = new AcadDrawing(mDb, tr);
                BlockTable bt = ACADDrawing.Blocks();
                foreach (string wcbname in wcbnames)
                {
                    foreach (ObjectId objectId in bt)
                    {
                        btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(objectId, OpenMode.ForRead);
                        if (dgvAttributesSpreadsheet.Canceled ) break;
                        if ((!btr.IsAnonymous && !btr.IsLayout && !btr.IsFromExternalReference) && !btr.IsFromOverlayReference)
                        {  
                            if (btr.Name != "")
                                if (btr.Name.Substring(0, 1) != "*")
                                    if (!BdefDataCollection.ContainsKey(btr.Name))
                                    {
                                        // Matching uses the Visual Basic Like operator with text
                                        // comparison, so it ignores case and supports * for any
                                        // run, ? for one character and # for a digit. For example,
                                        // "DOOR*" matches "DOOR_A" but not "MAIN_DOOR".
                                        bool matched = wcbnames.Any(w => Microsoft.VisualBasic.CompilerServices.LikeOperator.LikeString(btr.Name.ToUpper(), w.Trim(), Microsoft.VisualBasic.CompareMethod.Text));
                                        if (matched)
                                            Log("Block found: " + btr.Name, false);
                                        var ACADBlock = new AcadBlock(btr, ACADDrawing);
                                        BdefData bdefdata = new BdefData(ACADBlock, this);
                                        BdefDataCollection.Add(bdefdata.BlockName, bdefdata);
                                        bdefdata.matched = matched;
                                        // Linked unnamed blocks take the parent's matched flag, so
                                        // they are scanned whenever the named definition is
                                        // matched.
                                        var AlLink =ACADBlock.AllLinkedUnnamedBlocks();
                                        if (AlLink != null)
                                            if (AlLink.Count() != 0)
                                            {
                                                foreach (string tbvalue in AlLink)
                                                {
                                                    btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[tbvalue], OpenMode.ForRead);
                                                    bdefdata = new BdefData(new AcadBlock(btr, ACADDrawing), this);
                                                    bdefdata.matched = matched;
                                                    BdefDataCollection.Add(bdefdata.BlockName, bdefdata);
                                                }
                                            }
                                    }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a reference record by handle text across all blocks and returns null when nothing
        /// matches. A handle carrying the clone prefix is stripped, and the found record is
        /// duplicated: prefix plus "1F3" searches for "1F3" and returns a copy rather than the
        /// stored record.
        /// </summary>
        public BrefData GetBrefData(string handle)
        {
            bool newAdd = false;
            if(handle.StartsWith(dgvAttributesSpreadsheet.prefix_for_clonedBrefData))
            {
                newAdd = true;
                handle = handle.Substring(dgvAttributesSpreadsheet.prefix_for_clonedBrefData.Length);
            }
            foreach (BdefData bdefdata in BdefDataCollection.Values)
            {
                if (bdefdata.BrefDatas != null)
                {
                    foreach (BrefData brefdata in bdefdata.BrefDatas)
                    {
                        if (brefdata.handle.ToString() == handle)
                        {
                            if (newAdd)
                            {
                                return brefdata.Duplicate();
                            }
                            else
                                return brefdata;
                        }
                    }
                }

               
            }
            return null;
        }


    

        internal void LogMessage(string msg)
        {
            Log(msg, true);
        }
        /// <summary>
        /// Writes pending changes into the drawing. Without changes it returns early unless ATTSYNC
        /// is set; in that case it continues so attributes are still synchronised. Errors for a
        /// block are logged rather than thrown, and the transaction is committed anyway.
        /// </summary>
        public void Apply(bool ATTSYNC, ref string errMsg, bool fixBlocks = false)
        {
            //first see if there are changes to be applied 
            if (!IsModified(ATTSYNC))
            {
                Log("No change has been made to drawing: " + Path.GetFileName(dwgPath), false);
                if(ATTSYNC)
                    Log("Run ATTSYNC ... ", false);
                else
                    return;
            }
            else
                Log("Apply changes to attributes: " + Path.GetFileName(dwgPath) + " ... ", false);

            
            OpenDwgFileIfClosed();
            if (errorOpen) return;

            //we are going to change something
            UnlockLayer unlockLayer = new UnlockLayer();

            // Collected before anything is written, so the list reflects modification flags as
            // they stood when Apply was called.
            var ssmodified = GetObjectIdsModified(ATTSYNC);

            Transaction tr = Commons1.NewTrans(mDb);
            using (tr)
            {
                AcadDrawing ACADDrawing = new AcadDrawing(mDb, tr);
                // Each matched block is re-read from the open drawing first. If that fails, the
                // loop stops for all remaining blocks, but layers are still restored and whatever
                // was applied is committed.
                foreach (BdefData bdefdata in BdefDataCollection.Values)
                {
                    if (bdefdata.matched)
                        if (bdefdata.BrefDatas != null)
                            if (bdefdata.BrefDatas.Count > 0)
                            {
                                try
                                {
                                    try
                                    {
                                        bdefdata.ReInit(ACADDrawing);
                                    }
                                    catch
                                    {
                                        Log("Can not find orignal block definition. Drawing might has been changed, and needs to be reloaded.", true);
                                        break; 
                                    }
                                    foreach (BrefData brefdata in bdefdata.BrefDatas)
                                        ApplyChangesToAttributes(brefdata, ATTSYNC, ACADDrawing, tr, unlockLayer);
                                }
                                catch
                                {
                                    Log("Unexpected error occurred while editing attributes.", true);
                                }
                            }
                }
                // Layers unlocked while editing are relocked before the commit.
                unlockLayer.Restore();
                tr.Commit();
            }

            // The blank-and-restore pass covers every block reference in the drawing when
            // fixBlocks or ATTSYNC is set, and only the modified references otherwise.
            // Multileaders are not BlockReference objects and are excluded from the modified list,
            // so they never take part in this pass.
            if (fixBlocks | ATTSYNC)
                fixupdatedBlockAttrs(ssmodified);
            else
                fixupdatedModifiedBlockAttrs(ssmodified);

            // For a drawing open in the editor, REGENALL is queued to refresh the display. A
            // hidden database is written to disk by the save that follows.
            if (mDoc!=null)
                mDoc.SendStringToExecute("REGENALL ", false, true, true);

            SaveAndCloseDwgFile(ref errMsg, true);
        
        }

        /// <summary>
        /// Returns the ids of every block table record, including layouts and xrefs, read in a
        /// committed transaction.
        /// </summary>
        public List<ObjectId> GetAllBlocks()
        {
            Transaction tr = Commons1.NewTrans(mDb);
            List<ObjectId> blockIds = new List<ObjectId>();
            using (tr)
            {
                var ACADDrawing = new AcadDrawing(mDb, tr);
                var bt = ACADDrawing.Blocks();
                foreach (ObjectId objid in bt)
                {
                    blockIds.Add(objid);
                }
                tr.Commit();
            }
            return blockIds;

        }
        /// <summary>
        /// Lists block references with at least one modified attribute in the chosen list,
        /// resolving each stored handle to an entity. Multileaders and handles that resolve to
        /// nothing are left out.
        /// </summary>
        private List<ObjectId> GetObjectIdsModified(bool ATTSYNC)
        {
            //1 collect the changed attDatas
            //2 get handles from the brefdata
            //3 convert to enties
            //4 convert to objectids
            List<ObjectId> modBlockIds = new List<ObjectId>();
            
            Transaction tr = Commons1.NewTrans(mDb);
            using (tr)
            {
                var ACADDrawing = new AcadDrawing(mDb, tr);
                foreach (BdefData bdefdata in BdefDataCollection.Values)
                {
                    if (bdefdata.matched)
                        if (bdefdata.BrefDatas != null)
                            if (bdefdata.BrefDatas.Count > 0)
                            {
                                    foreach (BrefData brefdata in bdefdata.BrefDatas)
                                    {
                                        List<AttData> attDatas;
                                        if (ATTSYNC)
                                            attDatas = brefdata.attDatasSynced;
                                        else
                                            attDatas = brefdata.attDatas;
                                    if (attDatas.Count > 0)
                                        if (attDatas.Any(x => x.IsModified == true)) 
                                            {
                                                Entity ent = null;
                                                ent = Commons2.Handent(brefdata.handle.ToString(), ACADDrawing) as Entity;
                                                if (ent != null)
                                                {
                                                    if (!brefdata.isLeader)
                                                        modBlockIds.Add(ent.Id);
                                                }
                                            }
                                    }
                            }
                }
                tr.Commit();
            }
            return modBlockIds;
        }

        /// <summary>
        /// In every block record, each reference that is in modifiedObjectIds or has an erased
        /// attribute gets its eligible attribute texts blanked and committed. A second transaction
        /// then rewrites those texts from the stored values.
        /// </summary>
        private void fixupdatedBlockAttrs(List<ObjectId> modifiedObjectIds)
        {
            var blockIds = GetAllBlocks();
            List < BlockInfo > blockInfos = GetBlockAttributeValuesSetTempValues(blockIds, modifiedObjectIds);
            SetAttributesValues(blockInfos);
        }

        /// <summary>
        /// Runs the same two-step pass limited to the given references; a null or empty list does
        /// nothing.
        /// </summary>
        private void fixupdatedModifiedBlockAttrs(List<ObjectId> modifiedObjectIds)
        {
            if (modifiedObjectIds != null)
            if (modifiedObjectIds.Count >0)
            {
                List<BlockInfo> blockInfos = GetBlockAttributeValuesSetTempValuesFromBlockRef(modifiedObjectIds);
                SetAttributesValues(blockInfos);
            }
        }
        /// <summary>
        /// Records each eligible attribute's tag and text and then blanks it; ids that are not
        /// block references are skipped. Attributes that carry fields, and MText attributes, are
        /// neither recorded nor changed. On error the exception is logged and whatever was recorded
        /// so far is returned.
        /// </summary>
        public List<BlockInfo> GetBlockAttributeValuesSetTempValuesFromBlockRef(List<ObjectId> blockIds)
        {
            List<BlockInfo> blockInfos = new List<BlockInfo>();
            try
            {
                using (Transaction trans = mDb.TransactionManager.StartOpenCloseTransaction())
                {
                    ObjectIdCollection blocksToUpdate = new ObjectIdCollection();
                    foreach (ObjectId blockId in blockIds)
                    {
                        DBObject dbObject = trans.GetObject(blockId, OpenMode.ForWrite);
                        if (dbObject is BlockReference)
                        {
                            BlockInfo blockInfo = new BlockInfo();
                            blockInfo.BlockId = blockId;
                            BlockReference br = (BlockReference)dbObject;
                            if (br.AttributeCollection != null)
                            {
                                if (br.AttributeCollection.Count > 0)
                                {
                                    foreach (ObjectId attributeId in br.AttributeCollection)
                                    {
                                        AttributeReference attribute = trans.GetObject(attributeId, OpenMode.ForWrite) as AttributeReference;
                                        if (attribute != null)
                                            if (!IsAttributeContainExpression(attribute))
                                                if (attribute.IsWriteEnabled) //we could be updating on an external database
                                                {
                                                    // The blanking is committed here, and
                                                    // SetAttributesValues writes the stored text back by
                                                    // tag in its own transaction, so each attribute
                                                    // changes twice.
                                                    blockInfo.Attributes.Add(attribute.Tag, attribute.TextString);
                                                    attribute.TextString = string.Empty; // Clear text
                                                }

                                    }
                                    blockInfos.Add(blockInfo);
                                }


                            }
                        }
                    }
                    trans.Commit();

                }
            } catch (Exception ex) {
                Log("Unexpected error occurred while fixing updated block attributes. " + ex.Message, true);
            }
            return blockInfos;

        }
        /// <summary>
        /// Opens every entity of every given block record for write. A reference qualifies when any
        /// of its attribute ids is erased or it is listed in modifiedBlockIds. Qualifying
        /// references are recorded even when none of their attributes could be stored.
        /// </summary>
        public List<BlockInfo> GetBlockAttributeValuesSetTempValues(List<ObjectId> blockIds, List<ObjectId> modifiedBlockIds)
        {
            List<BlockInfo> blockInfos = new List<BlockInfo>();
            try
            {
                using (Transaction trans = mDb.TransactionManager.StartOpenCloseTransaction())
                {
                    ObjectIdCollection blocksToUpdate = new ObjectIdCollection();
                    foreach (ObjectId blockId in blockIds)
                    {
                        BlockTableRecord block = (BlockTableRecord)trans.GetObject(blockId, OpenMode.ForWrite);

                        foreach (ObjectId objId in block)
                        {

                            DBObject dbObject = trans.GetObject(objId, OpenMode.ForWrite);
                            if (dbObject is BlockReference)
                            {
                                BlockInfo blockInfo = new BlockInfo();
                                blockInfo.BlockId = objId;
                                BlockReference br = (BlockReference)dbObject;
                                if (br.AttributeCollection != null)
                                {
                                    if (br.AttributeCollection.Count > 0)
                                    {
                                        // The non-short-circuit | evaluates both sides, but the
                                        // result is the same as with ||.
                                        if (IsAttributeErased(br.AttributeCollection) | modifiedBlockIds.Contains(objId))
                                        {
                                            foreach (ObjectId attributeId in br.AttributeCollection)
                                            {
                                                AttributeReference attribute = trans.GetObject(attributeId, OpenMode.ForWrite) as AttributeReference;
                                                if (attribute != null)
                                                    if (!(IsAttributeContainExpression(attribute)))
                                                        if (attribute.IsWriteEnabled) //we could be updating on an external database
                                                        {
                                                            blockInfo.Attributes.Add(attribute.Tag, attribute.TextString);
                                                             attribute.TextString = string.Empty; // Clear text

                                                        }
                                            }
                                            blockInfos.Add(blockInfo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    trans.Commit();

                }
            }
            catch (Exception ex)
            {
                Log("Unexpected error occurred while fixing updated block attributes. " + ex.Message, true);
            }
            return blockInfos;

        }
        /// <summary>
        /// Returns true when any id in the collection refers to an erased attribute; an empty
        /// collection gives false.
        /// </summary>
        bool IsAttributeErased(AttributeCollection attributes)
        {
            bool isErased = false;
            foreach (ObjectId attributeId in attributes)
            {
                if (attributeId.IsErased)
                {
                    isErased = true;
                    break;
                }
            }
            return isErased;
        }
         /// <summary>
         /// Picks the attributes the blank-and-restore pass leaves alone: every MText attribute,
         /// and any single-line attribute whose text with field codes contains a field according to
         /// the helper.
         /// </summary>
         bool IsAttributeContainExpression(AttributeReference attribute)
        {
            string expr = string.Empty;
            bool isMText=false;
            if(attribute.IsMTextAttribute)
            {
                expr = attribute.MTextAttribute.getMTextWithFieldCodes();
                isMText = true;
            } else
            {
#pragma warning disable CA1416
                expr = attribute.getTextWithFieldCodes();
            }
            return AcadAttributeCommons.TextStringHasFields(expr) | isMText;
         }
        /// <summary>
        /// Writes the stored texts back by tag into each recorded reference, skipping erased
        /// attribute ids and tags that were not recorded. References recorded with no attributes
        /// are opened but left alone. An error is logged, and nothing from this transaction is
        /// committed.
        /// </summary>
        public void SetAttributesValues(List<BlockInfo> blockInfos)
        {
            try
            {
                using (Transaction trans = mDb.TransactionManager.StartTransaction())
                {

                    foreach (var block  in blockInfos)
                    {
                        BlockReference br = (BlockReference)trans.GetObject(block.BlockId, OpenMode.ForWrite);

                        if (block.Attributes.Count > 0)
                        {
                          
                            foreach (ObjectId attributeId in br.AttributeCollection)
                            {
                                if (!attributeId.IsErased)
                                {
                                    AttributeReference attribute = trans.GetObject(attributeId, OpenMode.ForWrite) as AttributeReference;
                                    if(attribute!=null)
                                        if (block.Attributes.ContainsKey(attribute.Tag))
                                        {
#pragma warning disable CA1416
                                            attribute.TextString = block.Attributes[attribute.Tag];
                                        }
                                } 
                            }
                        }
                    }
                  
                        trans.Commit();

                }
            }
            catch (Exception ex)
            {
                Log("Unexpected error occurred while fixing updated block attributes. " + ex.Message, true);
            }
        }
        /// <summary>
        /// Writes one reference's edited values into the drawing inside the caller's transaction. A
        /// reference with a source first becomes a clone of that source, appended to the same owner
        /// block record, and the record takes the clone's handle; every attribute is then applied,
        /// not only the modified ones. Lookup or cast failures are logged, and the method ends in
        /// the not-found branch.
        /// </summary>
        private void ApplyChangesToAttributes(BrefData brefdata, bool ATTSYNC, AcadDrawing ACADDrawing, Transaction tr, UnlockLayer unlockLayer)
        {
            BdefData bdefdata = brefdata.parent;
            List<AttData> attDatas;
            if (ATTSYNC)
                attDatas = brefdata.attDatasSynced;
            else
                attDatas = brefdata.attDatas;

            Autodesk.AutoCAD.DatabaseServices.BlockReference bref = null;
            Autodesk.AutoCAD.DatabaseServices.MLeader mleader = null;
            bool hasNewClone = false;
            // An empty attribute list resolves no entity, so control reaches the final not-found
            // message.
            if (attDatas.Count > 0)
            {
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Entity ent = null;
                    Handle handl;
                    if (brefdata.HasSource())
                    {
                        hasNewClone = true;
                        handl = brefdata.GetSource().handle;
                        ent = Commons2.Handent(handl.ToString(), ACADDrawing) as Entity;
                        var bt = tr.GetObject(ent.BlockId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                        // Clone copies the source entity in memory; it becomes part of the drawing
                        // only after AppendEntity and AddNewlyCreatedDBObject.
                        ent = ent.Clone() as Entity;
                        bt.AppendEntity(ent);
                        tr.AddNewlyCreatedDBObject(ent, add: true);
                        brefdata.ResetHandle(ent.Handle);
                    } else
                    {
                        handl = brefdata.handle;
                        ent = Commons2.Handent(handl.ToString(), ACADDrawing) as Entity;
                    }
                    if (brefdata.isLeader)
                        mleader = (Autodesk.AutoCAD.DatabaseServices.MLeader)ent;
                    else 
                        bref = (Autodesk.AutoCAD.DatabaseServices.BlockReference)ent;
                }
                catch
                {
                    Log("Can not find inserted block. Drawing might has been changed.", true);
                }
            }
            // brefdataNew reads the reference's current attribute state, giving each edited value
            // a live counterpart, matched by full tag, to apply to.
            if (bref != null)
            {
                AcadBlockReference ACADBref = new AcadBlockReference(bref, ACADDrawing);
                var brefdataNew = new BrefData(bdefdata, ACADBref, true);
                // With ATTSYNC, the reference is first synchronised against its definition, which
                // is looked up by the reference's name and opened for write. The reference is then
                // re-read, so the counterparts reflect the synchronised attribute set.
                if (ATTSYNC)
                {
                    var blockTable = ACADDrawing.Blocks();
                    var blockDef = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(blockTable[bref.Name], OpenMode.ForWrite);
                    AcadAttributeCommons.AttributesSYNC(blockDef, bref, tr, false);
                    brefdataNew = new BrefData(bdefdata, new AcadBlockReference(bref, ACADDrawing), true);
                }
                bool updateDyanmicPropsOnLoad = false;
                foreach (AttData asdata in attDatas)
                {
                    if (asdata.IsModified | hasNewClone)
                        foreach (AttData asDataNew in brefdataNew.attDatas)
                        {
                            if (asDataNew.TagFull() == asdata.TagFull())
                            {
                                asdata.Apply(asDataNew, ACADDrawing, unlockLayer, ACADBref);
                                if (asdata.IsPositionOrDynProp)
                                    if (BrefData.IsDynPropTag(asdata.tag))
                                        updateDyanmicPropsOnLoad = true;
                                break;
                            }
                        }
                }
                // Once any dynamic property has been applied, all dynamic property values are read
                // back from the reference so the stored data matches what the block now reports.
                // String-type data bound to a grid cell also updates that cell.
                if (updateDyanmicPropsOnLoad)
                {
                    foreach (AttData asdata in attDatas)
                    {
                        if (asdata.IsPositionOrDynProp)
                            if (BrefData.IsDynPropTag(asdata.tag))
                            {
                                asdata.SetValue(ACADBref.GetDynProp(BrefData.TagFromDynamicProp(asdata.tag)).ToString(), null);
                                if (asdata.GetType() == typeof(AttData_Ex_String))
                                    if (asdata.mCell != null)
                                        asdata.mCell.Value = asdata.Value;
                            }
                    }
                }
            }
            else if (mleader != null)
            {
                // Multileader attributes are written through the multileader itself. Each modified
                // value is located through the attribute definition its handle points to and set
                // from the edited MText code when present, or from the plain value otherwise. The
                // value is then written back and marked applied. Here ATTSYNC only changes which
                // list is read; no synchronisation happens.
                unlockLayer.Unlock(mleader, tr);
                foreach (AttData asdata in attDatas)
                {
                    if (asdata.IsModified)
                    {
                        var attdef = (Autodesk.AutoCAD.DatabaseServices.AttributeDefinition)Commons2.Handent(asdata.handle.ToString(), ACADDrawing);
                        mleader = (Autodesk.AutoCAD.DatabaseServices.MLeader)tr.GetObject(mleader.ObjectId, OpenMode.ForWrite);
                        var attref = mleader.GetBlockAttribute(attdef.ObjectId);
                        AcadAttributeCommons.SetTextForAttribute(attref, asdata.editedmtextcode ?? asdata.Value, tr, true);
                        mleader.SetBlockAttribute(attdef.ObjectId, attref);
                        asdata.ChangeApplied();
                    }
                }

            }
            else
            {
                Log("Can not find inserted block. Drawing might has been changed.",true);
            }
        }
        /// <summary>
        /// Counts matched definitions whose names do not start with *, so unnamed linked blocks are
        /// excluded.
        /// </summary>
        public int BdefCount()
        {
            int count = 0;
            foreach (BdefData bdefdata in BdefDataCollection.Values)
                if (bdefdata.matched)
                    if (bdefdata.BlockName.Substring(0, 1) != "*") count += 1;
            return count;
        }

        /// <summary>
        /// Counts references with at least one attribute in the relevant list. That is the synced
        /// list under ATTSYNC, but the plain list for references that have a source. A drawing that
        /// failed to open gives zero.
        /// </summary>
        public int BrefCount(bool ATTSYNC)
        {
            if (errorOpen) return 0;
            int count = 0;
            foreach (BdefData bdefdata in BdefDataCollection.Values)
                if (bdefdata.matched)
                    if (bdefdata.BrefDatas != null)
                        foreach (BrefData brdata in bdefdata.BrefDatas)
                        {
                            if (ATTSYNC && !brdata.HasSource())
                            {
                                if (brdata.attDatasSynced.Count > 0)
                                    count += 1;
                            } else
                                if (brdata.attDatas.Count > 0)
                                count += 1;
                        }
            return count;
        }

        /// <summary>
        /// Returns the upper-cased effective names of matched named blocks across all loaded
        /// drawings, deduplicated and in first-seen order. Drawings that failed to open are
        /// skipped.
        /// </summary>
        public static List<string> AllMatchedBdefNames()
        {
            List<string> allmatchedBdefnames = new List<string>();
            foreach (DwgData dwgdata in DwgDataCollection.Values)
            {
                if (!dwgdata.errorOpen)
                foreach (BdefData bdefdata in dwgdata.BdefDataCollection.Values)
                {
                    if (bdefdata.matched)
                        if (bdefdata.BlockName.Substring(0, 1) != "*")
                        {
                            string blockname = bdefdata.EffectiveName.ToUpper();
                            if (!allmatchedBdefnames.Contains(blockname))
                                    allmatchedBdefnames.Add(blockname);
                        }
                }
            }
            return allmatchedBdefnames;
        }

        /// <summary>
        /// Returns the paths of all loaded drawings in dictionary enumeration order.
        /// </summary>
        public static List<string> GetDwgPaths()
        {
            List<string> dwgpathlist = new List<string>();
            foreach (DwgData dwgdata in DwgDataCollection.Values)
            {
                dwgpathlist.Add(dwgdata.dwgPath);
            }
            return dwgpathlist;
        }
        /// <summary>
        /// Replaces both lists with fresh ones holding only the block name column and an empty
        /// prompt, which is why both parameters are passed by ref.
        /// </summary>
        private static void AddDefaultColumn(ref List<string> tags, ref List<string> prompts)
        {
            tags = new List<string>  { "*Block Name" };
            prompts = new List<string> { "" };
        }
        /// <summary>
        /// Builds spreadsheet columns as the union of tags over matched, scanned blocks, in
        /// first-seen order, with tags and prompts kept index-aligned. A prompt comes from the
        /// first block that introduced its tag: blocks A with [X, Y] and B with [Y, Z] give *Block
        /// Name, X, Y, Z, with Y's prompt taken from A.
        /// </summary>
        public static void GetColumnNames(ref List<string> tags , ref List<string> prompts, bool ATTSYNC)
        {
            AddDefaultColumn(ref tags, ref prompts);
            long matchCount = 0;
            foreach (DwgData dwgdata in DwgDataCollection.Values)
            {
                if (!dwgdata.errorOpen)
                    foreach (BdefData bdefdata in dwgdata.BdefDataCollection.Values)
                    {
                        if (bdefdata.matched)
                            if (bdefdata.BrefDatas != null)
                            {
                                matchCount = matchCount + bdefdata.BrefDatas.Count;
                                List<string> Xtags;
                                if (ATTSYNC)
                                    Xtags = bdefdata.arTags_Synced;
                                else
                                    Xtags = bdefdata.arTags;
                                List<string> Xprompts;
                                if (ATTSYNC)
                                    Xprompts = bdefdata.arPrompts_Synced;
                                else
                                    Xprompts = bdefdata.arPrompts;
                                // i indexes the prompt list in step with the tag list, so each
                                // block's prompt list must be at least as long as its tag list.
                                int i = 0;
                                foreach (string tag in Xtags)
                                {
                                    string pr = Xprompts[i];
                                    if (!tags.Contains(tag))
                                    {
                                        tags.Add(tag);
                                        prompts.Add(pr);
                                    }
                                    i += 1;
                                }
                            }
                    }
            }
        }

        /// <summary>
        /// Builds the same union from the given reference records, using full tags and
        /// per-attribute prompts; records with a null attribute list add nothing.
        /// </summary>
        public static void GetColumnNames(ref List<string> tags, ref List<string> prompts, List<BrefData> brefDatas)
        {
            AddDefaultColumn(ref tags, ref prompts);
            foreach (BrefData brefdata in brefDatas)
            {
                List<AttData> attdatas = brefdata.attDatas;
                if (attdatas != null)
                    foreach (AttData attdata in attdatas)
                    {
                        if (!tags.Contains(attdata.TagFull()))
                        {
                            tags.Add(attdata.TagFull());
                            prompts.Add(attdata.prompt);
                        }
                    }
            }

        }

        /// <summary>
        /// Multileader references found in this drawing. It stays null until the first search, and
        /// its entries are attached to their blocks during the scan.
        /// </summary>
        List<BrefData> mleaderBrefs;

        public IEnumerator GetEnumerator()
        {
            return this.BdefDataCollection.Values.GetEnumerator();
        }

        /// <summary>
        /// All loaded drawings, keyed by the path string passed to LoadDrawing.
        /// </summary>
        public static Dictionary<string, DwgData> DwgDataCollection = new Dictionary<string, DwgData>();

        /// <summary>
        /// critical defaults to true, so one-argument calls log as critical.
        /// </summary>
        public delegate void Logging(string logtext, bool critical = true);
        public delegate void LogSumOnDwg(string dwgpath, string msg);
        public static event LogSumOnDwg LogSumOnDrawing;
    }



}
