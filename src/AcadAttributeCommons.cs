/*
 * Provides AutoCAD attribute helpers. They detect field and MText format codes in strings, turn
 * lone carriage returns into CRLF pairs, find the attribute definition behind a block reference
 * attribute, rebuild a block reference's attributes from its definition, read MLeader block
 * attributes, and write possibly field-bearing text into an attribute. AttributesSYNC ties most of
 * this together: it pairs definitions with references by tag occurrence, erases unmatched
 * references, and recreates attributes through SetTextForAttribute. An UnlockLayer instance
 * records every locked layer it unlocks, and its Restore relocks them inside the database's top
 * transaction, so Unlock calls must come before Restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace BrimeBex
{

    public class AcadAttributeCommons
    {
        /// <summary>
        /// Lazily filled on the first TextStringHasFormat call and reused for every later call.
        /// </summary>
        static List<string> _TextStringFormatCodes;
        public static string MessageBoxTitle = "FENROTOR World";


        /// <summary>
        /// rechecks field codes
        /// </summary>
        public static bool TextStringHasFields(string textstring)
        {
            if (textstring is null)
                return false;
            // The Like pattern matches any string holding "%<" followed later by ">%". For
            // example, "Date: %<\AcVar Date>%" gives true and "50%" gives false.
            return LikeOperator.LikeString(textstring, "*%<*>%*", CompareMethod.Text);
        }
        /// <summary>
        /// Just to verify any texttring format codes
        /// </summary>
        public static bool TextStringHasFormat(string textstring)
        {
            if (textstring is null)
                return false;
            // The list of MText control-code constants is built only once.
            if (_TextStringFormatCodes is null)
            {
                _TextStringFormatCodes = new List<string>() { 
                    MText.StackStart , 
                    MText.FontChange ,
                    MText.ObliqueChange,
                MText.WidthChange ,
                MText.HeightChange ,
                    MText.ColorChange,
                    MText.UnderlineOn ,
                MText.AlignChange  ,
                MText.OverlineOn,
                    MText.NonBreakSpace ,
                    MText.StrikethroughOn };
            }
            // Stops at the first code found anywhere in the string; string.Contains here is an
            // ordinal, case-sensitive substring test.
            foreach (string code in _TextStringFormatCodes)
            {
                if (textstring.Contains(code))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Turns each lone "\r" into "\r\n" and leaves existing "\r\n" pairs and lone "\n"
        /// unchanged. For example, "a\rb" becomes "a\r\nb": at i=1 the "\r" is followed by 'b', the
        /// pair is inserted, and i moves past the new "\n" to reach 'b' at i=3.
        /// </summary>
        internal static string NormalizeNewlines(string testvalue)
        {
            int i = 0;
            if (testvalue is null)
                return testvalue;
            // An empty string must return here, because the do-loop would otherwise call
            // Substring(0, 1) on it and throw.
            if ((testvalue ?? "") == "")
                return testvalue;
            do
            {
                // When "\r" is already followed by "\n", nothing changes, and the next pass sees
                // the "\n" and skips it.
                if (testvalue.Substring(i, 1) == "\r")
                {
                    // Add also "\n"
                    if (i + 1 >= testvalue.Length)
                    {
                        // A trailing "\r" is replaced by the pair. For example, "a\r" becomes
                        // "a\r\n", i reaches 3 and the loop ends because the length is now 3.
                        testvalue = testvalue.Substring(0, i) + "\r\n";
                        i += 1;
                    }
                    else if (testvalue.Substring(i + 1, 1) != "\n")
                    {
                        testvalue = testvalue.Substring(0, i) + "\r\n" + testvalue.Substring(i + 1);
                        i += 1;
                    }
                }

                i += 1;
            }
            while (i <= testvalue.Length - 1);
            return testvalue;
        }

        /// <summary>
        /// Reads the attribute's MText text and normalizes its line breaks with NormalizeNewlines.
        /// </summary>
        public static string MAttributeText(AttributeReference attref)
        {
            {
                return NormalizeNewlines(attref.MTextAttribute.Text);
            }

        }

        /// <summary>
        /// Returns the non-constant definition whose tag equals attref's, case-insensitively, and
        /// is the same nth occurrence of that tag. For example, if the reference tags are A, B, A
        /// and attref is the second A, astCnt is 2; walking definitions A, C, A returns the second
        /// A. It returns null when nothing matches.
        /// </summary>
        public static AttributeDefinition FindAttributeDef(AttributeReference attref, BlockReference bref, AcadDrawing mDwg)
        {
            var _Transaction = mDwg.Transaction;
            // The block definition is looked up in the drawing's block table by the block
            // reference's name.
            var btr = (BlockTableRecord)_Transaction.GetObject(mDwg.Blocks(OpenMode.ForRead)[bref.Name], OpenMode.ForRead);
            var docInstAttcol = bref.AttributeCollection;
            var blkdefarefTagList = new List<string>(); // To check if more than one of the attributes in the set have the same tag name. So a bit crazy search is needed
            var blkdefattdefTagList = new List<string>();
            string tag;
            string refTag;
            // Counts how often attref's tag appears among the references up to and including
            // attref itself. If attref is never reached it stays 0, and since fndCnt is at least 1
            // when compared, the method returns null.
            int astCnt = 0;
            // Count number of identical attributes
            foreach (ObjectId idArf in docInstAttcol)
            {
                // Erased references are skipped so they do not shift the occurrence count.
                if (idArf.IsErased)
                {
                }
                else
                {
                    var attr = (AttributeReference)_Transaction.GetObject(idArf, OpenMode.ForRead);
                    tag = attr.Tag.ToUpper();
                    blkdefarefTagList.Add(tag);
                    if (attr == attref)
                    {
                        foreach (string oattTag in blkdefarefTagList)
                        {
                            if (oattTag == tag)
                                astCnt += 1;
                        }
                        break;
                    }
                }
            }

            foreach (ObjectId id in btr)
            {
                AttributeDefinition blkdefattdef = null;
                // Any failure while reading one entity skips it silently.
                try
                {
                    blkdefattdef = _Transaction.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                    // Constant definitions are skipped because AutoCAD creates no attribute
                    // references for them, so they must not count toward the occurrence index.
                    if (blkdefattdef is object && !blkdefattdef.Constant)
                    {
                        refTag = blkdefattdef.Tag.ToUpper();
                        blkdefattdefTagList.Add(refTag);
                        if (refTag == attref.Tag.ToUpper())
                        {
                            int fndCnt = 0;
                            foreach (string litem in blkdefattdefTagList)
                            {
                                if (litem == refTag)
                                    fndCnt += 1;
                            }
                            if (fndCnt == astCnt)
                            {
                                return blkdefattdef;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }


        /// <summary>
        /// Rebuilds bref's attribute references from btr's non-constant definitions. When
        /// keepExistingFound is true, a reference that already matches a definition is kept and
        /// only missing ones are created. When it is false, every matched reference is replaced by
        /// a fresh one that carries over its text, including field codes.
        /// </summary>
        public static void AttributesSYNC(BlockTableRecord btr, BlockReference bref, Transaction tran, bool keepExistingFound = false)
        {
            var ulk = new UnlockLayer();
            var db = HostApplicationServices.WorkingDatabase;
            // The working database points at the block's database while the sync runs and is set
            // back at the early return and at the end.
            HostApplicationServices.WorkingDatabase = btr.Database;
            // For the def within the block
            try
            {
                // Layers are unlocked before UpgradeOpen because opening an entity on a locked
                // layer for write fails. Any failure here aborts the whole sync after restoring
                // the working database and the layers.
                ulk.Unlock(bref, tran);
                btr.UpgradeOpen();
                bref.UpgradeOpen();
            }
            catch (Exception)
            {
                HostApplicationServices.WorkingDatabase = db;
                ulk.Restore();
                return;
            }
            var defAttCollect = bref.AttributeCollection;
            var blkdefarefTagList = new List<string>();
            var blkdefattdefTagList = new List<string>();

            // AttrefList runs parallel to _AttDefList: index k holds the reference matched to
            // definition k, or null when none matched. The update loop relies on this when it
            // indexes AttrefList with ii.
            var AttrefList = new List<AttributeReference>();
            var _AttDefList = new List<AttributeDefinition>();
            string refTag;
            string tag;
            AttributeReference attref;
            ObjectContextCollection CONTEXT;
            int ii;
            // For each definition, ctAtt is its tag's occurrence number among the definitions so
            // far, and the search below takes the ctAtt-th reference with that tag. For example,
            // with definitions A, A and references A, A, the second definition has ctAtt=2 and
            // matches the second reference.
            foreach (ObjectId id in btr)
            {
                AttributeDefinition blkdefattdef = null;
                try
                {
                    // Opened with openErased set, so erased entities in the block can still be
                    // read.
                    blkdefattdef = tran.GetObject(id, OpenMode.ForRead, true) as AttributeDefinition;
                    if (blkdefattdef is object && !blkdefattdef.Constant)
                    {
                        tag = blkdefattdef.Tag.ToUpper();
                        int ctAtt = 0;
                        blkdefattdefTagList.Add(tag);
                        foreach (string att in blkdefattdefTagList)
                        {
                            if (att == tag)
                                ctAtt += 1;
                        }


                        // The definition is added before the search so the two lists stay the same
                        // length, with null added below when no reference matches.
                        _AttDefList.Add(blkdefattdef);
                        bool foundIt = false;
                        // Cleared per definition so the count holds only references with the
                        // current tag.
                        blkdefarefTagList.Clear();
                        foreach (ObjectId idArf in defAttCollect)
                        {
                            if (idArf.IsErased)
                            {
                            }
                            else
                            {
                                attref = (AttributeReference)tran.GetObject(idArf, OpenMode.ForRead);
                                refTag = attref.Tag.ToUpper();
                                int refAtt = 0;
                                if (refTag == tag)
                                    blkdefarefTagList.Add(refTag);
                                refAtt = blkdefarefTagList.Count;
                                // The non-short-circuit & gives the same result as && here,
                                // because both sides are plain booleans.
                                if (refTag == tag & ctAtt == refAtt)
                                {
                                    AttrefList.Add(attref);
                                    foundIt = true;
                                    break;
                                }
                            }
                        }

                        if (!foundIt)
                        {
                            AttrefList.Add(null);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Checks if any attributereferences are not part of the block definition and erase the overlap
            foreach (ObjectId id in defAttCollect)
            {
                // Erased references are skipped. Any live reference not paired with a definition,
                // such as an extra tag or a duplicate beyond the definition's count, is erased
                // below.
                if (id.IsErased)
                {
                }
                else
                {
                    attref = tran.GetObject(id, OpenMode.ForRead, true) as AttributeReference;
                    if (!AttrefList.Contains(attref))
                    {
                        try
                        {
                            // A failure to erase one reference is ignored and the loop goes on.
                            ulk.Unlock(attref, tran);
                            attref.UpgradeOpen();
                            attref.Erase(true);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // For a non-annotative block reference, every annotation scale except the current one
            // is removed from it.
            CONTEXT = btr.Database.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
            // Starts at -1 because ii is incremented before each use, so the first definition
            // reads index 0.
            ii = -1;
            if (bref.Annotative == AnnotativeStates.False)
            {
                try
                {
                    bref.UpgradeOpen();
                }
                catch
                {
                }

                foreach (AnnotationScale c in CONTEXT)
                {
                    if (bref.HasContext(c))
                    {
                        if (c.Name != CONTEXT.CurrentContext.Name)
                        {
                            bref.RemoveContext(c);
                        }
                    }
                }
            }

            // For updating the attrefs
            foreach (AttributeDefinition attdef in _AttDefList)
            {
                ii += 1;
                attref = AttrefList[ii];
                // A new reference is built unless a matching one exists and keepExistingFound is
                // true.
                if (!(attref is object & keepExistingFound))
                {
                    var attref2 = new AttributeReference();
                    bool convertDefBack = false;
                    // A non-annotative definition is made annotative while the new reference is
                    // built from it. After the reference is built, convertDefBack sets the
                    // definition back to non-annotative and gives the new reference the block
                    // reference's scales.
                    if (attdef.Annotative == AnnotativeStates.False)
                    {
                        ulk.Unlock(attdef, tran);
                        attdef.UpgradeOpen();
                        attdef.Annotative = AnnotativeStates.True;
                        convertDefBack = true;
                    }


                    try
                    {
                        ulk.Unlock(attref2, tran);
                        // When attref is null, the failure is swallowed inside Unlock's own try.
                        ulk.Unlock(attref, tran);
                        // The definition's properties are copied with the block transform applied
                        // before the new reference is appended and registered with the
                        // transaction.
                        attref2.SetAttributeFromBlock(attdef, bref.BlockTransform);
                        bref.AttributeCollection.AppendAttribute(attref2);
                        tran.AddNewlyCreatedDBObject(attref2, true);
                        attref2.UpgradeOpen();
                        if (attref is object)
                        {
                            // The old text is read with field codes so fields survive the copy,
                            // and then the old reference is erased.
                            string codeText = attref.IsMTextAttribute ? attref.MTextAttribute.getMTextWithFieldCodes() : attref.getTextWithFieldCodes();
                            SetTextForAttribute(attref2, codeText, tran);
                            attref.UpgradeOpen();
                            attref.Erase(true);
                            attref.Dispose();
                        }

                        if (convertDefBack)
                        {
                            attref2.Annotative = AnnotativeStates.False;
                            foreach (AnnotationScale c in CONTEXT)
                            {
                                if (bref.HasContext(c))
                                {
                                    attref2.AddContext(c);
                                }
                            }
                            attref2.ForceAnnoAllVisible = true;
                            attdef.Annotative = AnnotativeStates.False;
                        }

                        // The MText part also gets non-annotative settings and the block
                        // reference's scales. These changes are written back by reassigning
                        // MTextAttribute and calling UpdateMTextAttribute.
                        if (convertDefBack || bref.Annotative == AnnotativeStates.False)
                        {
                            if (attref2.IsMTextAttribute)
                            {
                                var mt = attref2.MTextAttribute;
                                mt.Location = attref2.Position; // To prevent  wrong position of mtext
                                mt.Annotative = AnnotativeStates.False;
                                mt.ForceAnnoAllVisible = true;
                                foreach (AnnotationScale c in CONTEXT)
                                {
                                    if (bref.HasContext(c))
                                    {
                                        mt.AddContext(c);
                                    }
                                }
                                attref2.MTextAttribute = mt;

                                attref2.UpdateMTextAttribute();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // An error is reported for the current definition, and the loop
                            // continues with the next one.
                            Commons1.ThisEditor().WriteMessage(Environment.NewLine + "AttributesSYNC  Error: " + ex.Message);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            HostApplicationServices.WorkingDatabase = db;
            ulk.Restore();
        }

        /// <summary>
        /// get all definition attributes
        /// </summary>
        public static List<ObjectId> GetMLeaderAttributes(MLeader leader, Autodesk.AutoCAD.DatabaseServices.Transaction tran, ref ObjectId bdefID, List<string> textstrings = null, List<string> textcodestrings = null)
        {
            // Reset first so callers see ObjectId.Null whenever no block content is found.
            bdefID = ObjectId.Null;
            if (leader is object)
            {
                if (leader.BlockContentId != ObjectId.Null)
                {
                    var attlist = new List<ObjectId>();
                    bdefID = leader.BlockContentId;
                    var btr = tran.GetObject(bdefID, OpenMode.ForRead) as BlockTableRecord;
                    if (btr.HasAttributeDefinitions)
                    {
                        foreach (ObjectId id in btr)
                        {
                            var attdef = tran.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                            if (attdef is object && !attdef.Constant)
                            {
                                var attref = leader.GetBlockAttribute(id);
                                if (attref is object)
                                {
                                    attlist.Add(id);
                                    if (textstrings is object)
                                    {
                                        string newStr = attref.TextString;
                                        textstrings.Add(newStr);
                                    }
                                    if (textcodestrings is object)
                                    {
                                        string newStr = attref.getTextWithFieldCodes();
                                        textcodestrings.Add(newStr);
                                    }
                                }
                            }
                        }
                    }

                    return attlist;
                }
            }
            else
                return null;
            return null;
        }

        /// <summary>
        /// Empty text, or skipfield set, stores the text as is. Otherwise the text becomes a Field.
        /// The field is kept only if its database is the current one and evaluation succeeds; in
        /// every other case the plain text is stored instead.
        /// </summary>
        public static void SetTextForAttribute(AttributeReference newattref, string textcode, Transaction tran, bool skipfield = false)
        {
            if (textcode == "")
            {
                newattref.TextString = textcode;
            }
            else if (skipfield)
            {
                newattref.TextString = textcode;
            }
            else
            {
                var field = new Field(textcode);
                if (newattref.IsMTextAttribute)
                {
                    newattref.SetField(field);
                }
                else
                {
                    newattref.SetField(field);
                }

                try
                {
                    var mDWG = new AcadDrawing(field.Database, tran);
                    // The field is registered with the transaction only when the attribute is
                    // already database-resident.
                    if (newattref.ObjectId != ObjectId.Null)
                    {
                        tran.AddNewlyCreatedDBObject(field, true);
                    }
                    // Need to evaluate fields first
                    if (field.Database == Commons1.ThisDatabase())
                        field.Evaluate();
                    if (newattref.IsMTextAttribute)
                        newattref.MTextAttribute.SetField(field);
                    // This test also fails whenever the field's database is not the current one,
                    // so such fields always fall back to plain text.
                    if (!(field.Database == Commons1.ThisDatabase() & field.EvaluationStatus.Status == FieldEvaluationStatus.Success))
                        throw new Exception("field.Evaluation fails.");
                }
                catch (Exception)
                {
                    if (newattref.IsMTextAttribute)
                    {
                        // In the fallback, each MText paragraph code "\P" becomes a carriage
                        // return. For example, "A\PB" becomes "A\rB".
                        newattref.MTextAttribute.Contents = textcode.Replace("\\P", Constants.vbCr); // If error
                    }
                    else
                    {
                        newattref.TextString = textcode;
                    }
                }

                // The field is disposed on both the success and the fallback path.
                field.Dispose();
            }

            // Runs on every path, including empty text and skipfield, so MText attributes are
            // always refreshed.
            if (newattref.IsMTextAttribute)
                newattref.UpdateMTextAttribute();
        }
    }

    /// <summary>
    /// Tracks locked layers that it unlocks so they can be locked again later. The finalizer also
    /// calls Restore, whose errors are swallowed.
    /// </summary>
    public class UnlockLayer
    {
        ~UnlockLayer()
        {
            Restore();
        }

        /// <summary>
        /// lock previously locked layers again
        /// </summary>
        public void Restore()
        {
            try
            {
                // Each recorded layer is reopened for write in its own database's top transaction
                // and locked again. If that fails, for example with no open transaction, the list
                // is not cleared and a later Restore tries again.
                foreach (ObjectId innerID in keepunlocked)
                {
                    var innerDB = innerID.Database;
                    var innerTran = innerDB.TransactionManager.TopTransaction;
                    var _LayerTable = (LayerTable)innerTran.GetObject(innerDB.LayerTableId, OpenMode.ForRead);
                    ((LayerTableRecord)innerTran.GetObject(innerID, OpenMode.ForWrite)).IsLocked = true;
                }

                keepunlocked = new List<ObjectId>();
            }
            catch
            {
            }
        }

        /// <summary>
        /// unlock a layer
        /// </summary>
        public void Unlock(Entity ent, Autodesk.AutoCAD.DatabaseServices.Transaction tran)
        {
            try
            {
                // Only database-resident entities not already open for write are checked. A
                // freshly constructed entity has no database, so it is skipped.
                if (!ent.IsWriteEnabled && (ent.Database is object))
                {
                    LayerTableRecord _LayerTableRecord = null;
                    var _LayerTable = (LayerTable)tran.GetObject(ent.Database.LayerTableId, OpenMode.ForRead);
                    _LayerTableRecord = (LayerTableRecord)tran.GetObject(ent.LayerId, OpenMode.ForRead);
                    if (_LayerTableRecord.IsLocked)
                    {
                        _LayerTableRecord.UpgradeOpen();
                        _LayerTableRecord.IsLocked = false;
                        // The layer is recorded for Restore. Once unlocked it reads as unlocked,
                        // so later calls for the same layer do not add it twice.
                        keepunlocked.Add(_LayerTableRecord.Id);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This list is shared by Unlock, which adds to it, and Restore, which relocks its layers
        /// and then empties it.
        /// </summary>
        List<ObjectId> keepunlocked = new List<ObjectId>();


        public UnlockLayer()
        {
        }
    }
}
