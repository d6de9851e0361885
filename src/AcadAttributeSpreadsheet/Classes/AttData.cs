/*
 * Holds one table cell's worth of block data. That is either a real attribute read from the
 * drawing or, through the two subclasses, a position coordinate or a dynamic block property. Each
 * object keeps a stored value and its field or format code next to a pending edited value. The
 * grid shows it through LoadToCell and feeds input back through LoadFromCell and SetValue. Apply
 * writes the pending value into the drawing, and ChangeApplied then makes it the stored value.
 * Value returns the pending edit while one exists, else the stored value. CloneForParent copies
 * the state under a new owning row and keeps the subclass type.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace BrimeBex
{

    /// <summary>
    /// Most of attributes can be sorted from here
    /// But those with next to blank textstrings should be situated here for auto filling value table
    /// </summary>
    public class AttData
    {

        /// <summary>
        /// Row this entry belongs to; CloneForParent replaces it when a row is duplicated.
        /// </summary>
        public BrefData parent;
        public string tag;//sometime ends with something to indicate an index
        public string prompt;
        /// <summary>
        /// Set to " (n)" for the second and later occurrences of the same tag in one reference, so
        /// TagFull can tell them apart.
        /// </summary>
        public string tagsuffix; //the index will be plus this suffix

        /// <summary>
        /// Last value read from or applied to the drawing; edits are compared against it to decide
        /// whether anything is pending.
        /// </summary>
        protected string mValue; //value of attribute in mtext encodement style: accepting multi lines and control codes
        /// <summary>
        /// Stays null unless the text carries fields or format codes, so a non-null value alone
        /// signals special content.
        /// </summary>
        protected string mtextCode; //mtext string contains field codes
        /// <summary>
        /// Null means no pending edit; IsModified and Value both depend on this.
        /// </summary>
        protected string editedvalue; //will preview edited value
        /// <summary>
        /// Null when the pending text has no fields or formatting; when set, Apply writes it
        /// instead of the plain value so the codes survive.
        /// </summary>
        public string editedmtextcode; //will preview edited value be mtext encodement

        /// <summary>
        /// Grid cell last filled by LoadToCell; Apply and the numeric SetValue write refreshed text
        /// back into it.
        /// </summary>
        protected internal DataGridViewCell mCell;

        //editing record
        //We need to know different modes on writing back
        public bool isMultilines = false;
        /// <summary>
        /// Position and dynamic property entries are built without a handle and keep the default
        /// zero, which IsPositionOrDynProp relies on.
        /// </summary>
        public Handle handle;

        public bool hasFields = false;
        public bool hasformat = false;

        //For those able to have multiple selections
        public List<Object> AllowedValues; 

        /// <summary>
        /// The clone gets its own AllowedValues list, so adding values to one does not change the
        /// other. mCell is not copied, so the clone is not bound to any cell until it is loaded.
        /// </summary>
        protected AttData(AttData clonefrom, BrefData newparent)
        {
            parent = newparent;
            tag = clonefrom.tag;
            tagsuffix = clonefrom.tagsuffix;
            prompt = clonefrom.prompt;
            mValue = clonefrom.mValue;
            mtextCode = clonefrom.mtextCode;
            editedvalue = clonefrom.editedvalue;
            editedmtextcode = clonefrom.editedmtextcode;
            handle = clonefrom.handle;
            isMultilines = clonefrom.isMultilines;
            hasformat = clonefrom.hasformat;
            hasFields = clonefrom.hasFields;
            if (clonefrom.AllowedValues != null)
            {
                this.AllowedValues = new List<Object> ();
                this.AllowedValues.AddRange(clonefrom.AllowedValues.ToArray());
            }
        }

        /// <summary>
        /// Virtual so each subclass returns a clone of its own type; the private BrefData copy
        /// constructor calls this for every entry.
        /// </summary>
        internal virtual AttData CloneForParent(BrefData newparent)
        {
            var clone = new AttData(this, newparent);
            return clone;
           
        }

        /// <summary>
        /// some class called AttData uses these to trick the table to show nice strings
        /// </summary>
        public virtual Boolean? Imperial
        {
            // Plain attributes have no unit setting, so this reports null and ignores assignments.
            get { return null; }
            set { }
        }

        /// <summary>
        /// true if this is a dynamic property or xyz position
        /// </summary>
        public bool IsPositionOrDynProp //that is not a real attribute
        {
            // A zero handle means no attribute reference backs this entry.
            get { return this.handle.Value == 0; }
        }

        public string TagFull()
        {
            // For example, tag "item" with suffix " (2)" gives "ITEM (2)". Uppercasing matches the
            // case-insensitive tag counting in BrefData and the tag merging in BdefData.AddBref.
            return (tag + tagsuffix).ToUpper();
        }

        /// <summary>
        /// The old value in string
        /// </summary>
        public string Value
        {
            get
            {
                if (this.IsModified)
                { return this.editedvalue; }
                else
                { return this.mValue; }
            }
        }

        /// <summary>
        /// Replaces the stored value without touching the edit state or codes; BrefData uses it to
        /// copy a field-bearing value onto the synchronized entry.
        /// </summary>
        internal void SetRawValue(String value)
        {
            mValue = value;
        }

        /// <summary>
        /// An empty cell is read as "". The pending code is kept only when the text equals the
        /// current Value, or when the edited code already differs from the stored one. Otherwise
        /// null is passed, so SetValue rebuilds the code from the typed text. For example, if a
        /// field-bearing value "A" is retyped as "B", the field code is dropped and "B" is checked
        /// on its own.
        /// </summary>
        public virtual void LoadFromCell(DataGridViewCell cell)
        {
            string text;
            if (cell.Value == null)
            { text = ""; }
            else
            {
                text = cell.Value.ToString();
            }
            //the loaded code no longer belongs to a value put over it
            this.SetValue(text, text == Value || editedmtextcode != mtextCode ? editedmtextcode : null);
        }

        /// <summary>
        /// The cell's Tag points back here so grid handlers can find the entry. The highlight style
        /// and tooltip are applied only when a field or format code is pending.
        /// </summary>
        public virtual void LoadToCell(DataGridViewCell cell, DataGridViewCellStyle style_cellhasformatorfield)
        {
            cell.Value = this.Value;
            cell.Tag = this;
            this.mCell = cell;

            if (editedmtextcode != null)
            {
                cell.Style = style_cellhasformatorfield;
                cell.ToolTipText = "Attribute has field(s) and/or custom format.";
            }
        }

        /// <summary>
        /// Both arguments null cancels the edit: nothing is pending and the edited code returns to
        /// the stored code.
        /// </summary>
        public virtual void SetValue(string value, string textcode)
        {
            if (value == null && textcode == null)
            {
                this.editedvalue = null;
                this.editedmtextcode = this.mtextCode;
                return;
            }
            if (value == null)
            { value = ""; }

            // With no code given, the text itself is checked for fields and format codes.
            if (string.IsNullOrEmpty(textcode))
            { textcode = value; }

            var withFields = AcadAttributeCommons.TextStringHasFields(textcode);
            var withFormat = AcadAttributeCommons.TextStringHasFormat(textcode);

            // Plain text keeps a null code, the same convention mtextCode follows.
            if (!withFields && !withFormat)
            { textcode = null; }

            this.editedmtextcode = textcode;

            // Text and code that both match the stored pair leave nothing pending, though the
            // edited code has already been set above.
            if (this.mValue == value && textcode == this.mtextCode)
            {
                this.editedvalue = null;
                return;
            }

            if (this.editedmtextcode == null)
            {
                // The pending value is stored with its newlines normalized by NormalizeNewlines.
                this.editedvalue = AcadAttributeCommons.NormalizeNewlines(value);
            }
            else
            {
                this.editedvalue = AcadAttributeCommons.NormalizeNewlines(value);
            }
        }

        //use for formula support, do not delete
        public string Evaluate(string textcode)
        {
            // Resolves only the stored code: the stored value comes back when the code matches
            // exactly, and "###" comes back for any other code.
            if (textcode == this.mtextCode)
            {
                return this.mValue;
            }
            else
            { return "###"; }
            
        }

        public virtual void Apply(AttData att2, AcadDrawing mDwg, UnlockLayer unlockL, AcadBlockReference abref2 = null)
        {
            Transaction tran = mDwg.Transaction;

            // The reference is looked up by att2's handle, so the target attribute is chosen by
            // the caller, not by this entry's handle.
            AttributeReference attref = (AttributeReference)Commons2.Handent(att2.handle.ToString(), mDwg);

            unlockL.Unlock(attref, tran);
            // The layer is unlocked before UpgradeOpen so the write can proceed on a locked layer.
            attref.UpgradeOpen();

            string str = Value;
            // The field or format code wins over the plain value whenever one is pending.
            if (editedmtextcode != null) { str = editedmtextcode; }

            if (this.isMultilines)
            {
                // Multiline attributes need the MText paragraph code \P in place of line breaks.
                // CRLF is checked first; bare CR is converted only when no CRLF is present.
                if (str.Contains("\r\n"))
                    str = str.Replace("\r\n", "\\P");
                else if (str.Contains("\r"))
                    str = str.Replace("\r", "\\P");
            }

            AcadAttributeCommons.SetTextForAttribute(attref, str, tran, false);

            // Re-reading the attribute picks up the text as AutoCAD now evaluates it and clears
            // the pending edit. ChangeApplied then keeps those freshly read values, and the bound
            // cell is refreshed to show them.
            this.LoadFromAttributeReference(attref);
            ChangeApplied();
            if (mCell != null) { this.mCell.Value = Value; }
        }

        /// <summary>
        /// use for refreshing current form
        /// </summary>
        public virtual void ChangeApplied()
        {
            // Value is read before editedvalue is cleared, so the pending text becomes the stored
            // value.
            this.mValue = this.Value;
            this.mtextCode = editedmtextcode;
            this.editedvalue = null;
        }

        public virtual Boolean IsModified
        {
            // Only a pending value counts as a modification; a pending code change on its own does
            // not.
            get { return this.editedvalue != null; }
        }

        /// <summary>
        /// Leaves the handle at zero; the subclasses build position and dynamic property entries
        /// through this.
        /// </summary>
        internal AttData(BrefData brefD)
        {
            this.parent = brefD;
        }

        private void LoadFromAttributeReference(AttributeReference attref)
        {
            // MText attributes are marked multiline. Their code comes from the MText with field
            // codes and the plain value from its Text, and formatting is detected in its Contents.
            if (attref.IsMTextAttribute)
            {
                isMultilines = true;
                mtextCode = attref.MTextAttribute.getMTextWithFieldCodes();
                mValue = attref.MTextAttribute.Text;
                hasformat = AcadAttributeCommons.TextStringHasFormat(attref.MTextAttribute.Contents);
                hasFields = AcadAttributeCommons.TextStringHasFields(this.mtextCode);
            }
            else
            {
                mtextCode = attref.getTextWithFieldCodes();
                hasFields = AcadAttributeCommons.TextStringHasFields(this.mtextCode);
                mValue = attref.TextString;
                // A single-line value of "####" triggers ConvertFieldToText on the attribute,
                // followed by a re-read of TextString. Any exception is swallowed, and the value
                // then stays "####".
                if (mValue == "####")
                {
                    try
                    {
                        attref.UpgradeOpen();
                        attref.ConvertFieldToText();
                        mValue = attref.TextString;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Plain content drops the code, keeping the null-means-plain convention.
            if (!hasFields && !hasformat)
            {
                mtextCode = null;
            }

            handle = attref.Handle;
            // After any load the edit state is reset: the edited code equals the stored code and
            // nothing is pending.
            editedmtextcode = mtextCode;
            editedvalue = null;
        }

        public AttData(AttributeReference attref, BrefData brefD, int counttags, string attdefprompt)
        {
            this.parent = brefD;
            this.prompt = attdefprompt;
            tag = attref.Tag;
            this.LoadFromAttributeReference(attref);

            // counttags is how many times this tag has been seen so far in the reference, this one
            // included. The first "ITEM" gets no suffix; the third gets " (3)".
            if (counttags>1)
            this.tagsuffix = " (" + counttags.ToString() + ")" ;

        }

        /// <summary>
        /// This is special for attributes that have "something" in their textstring
        /// </summary>
        /// <param name="attdef"></param>
        /// <param name="brefD"></param>
        /// <param name="counttags"></param>
        /// <param name="textstring">should contain formula, fields, etc</param>
        public AttData(AttributeDefinition attdef, BrefData brefD, int counttags, string textstring, string textcodestring)
        {
            // Used for multileader block content. The caller supplies the value and code, and the
            // handle is the attribute definition's, not a reference's.
            this.parent = brefD;
            tag = attdef.Tag;
            prompt = attdef.Prompt;
            mValue = textstring;
            mtextCode = textcodestring;
            hasFields = AcadAttributeCommons.TextStringHasFields(this.mtextCode);
            hasformat = AcadAttributeCommons.TextStringHasFormat(this.mtextCode);
            if (!hasFields && !hasformat)
            {
                mtextCode = null;
            }

            editedmtextcode = mtextCode;
            handle = attdef.Handle;
            if (counttags > 1)
                tagsuffix = " (" + counttags.ToString() + ")";
        }

        private Boolean ParentIsLeader()
        {
            return this.parent.isLeader;
        }
    }


    /// <summary>
    /// A numeric entry for a position coordinate or a distance or angle dynamic property.
    /// mDoubleValue holds the number, and mValue holds its text as formatted by
    /// dgvAttributesSpreadsheet.ValueToString for the current Imperial setting.
    /// </summary>
    public class AttData_Ex_Double : AttData
    {

        /// <summary>
        /// Source number; ChangeApplied parses it from text and Apply writes it to the drawing.
        /// </summary>
        public double mDoubleValue;
        bool? imperial = null;

        public override Boolean? Imperial
        {
            get
            {
                return this.imperial;
            }
            // Changing the unit setting reformats both the stored text and any pending edit.
            set
            {
                this.imperial = value;
                mValue = dgvAttributesSpreadsheet.ValueToString(this.mDoubleValue, Imperial);
                this.ReformatEditedValue();
            }
        }

        //This makes preview string fashioned
        private void ReformatEditedValue()
        {
            // A pending edit is parsed with ValX and rewritten in the current format. If parsing
            // throws, the typed text is left as it is.
            try
            {
                //Backup value caching edited value
                Boolean error_occured = false;
                double temp_editedvalue = 0;
                if (editedvalue != null)
                {
                    try
                    {
                        temp_editedvalue = Toolbox.Commons4.ValX(editedvalue, ref error_occured);
                        this.editedvalue = dgvAttributesSpreadsheet.ValueToString(temp_editedvalue, Imperial);
                    }
                    catch
                    {
                        //editedvalue intact
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Copies the number and unit setting on top of the base fields.
        /// </summary>
        private AttData_Ex_Double(AttData_Ex_Double clonefrom, BrefData newparent) : base(clonefrom, newparent)
        {
            this.mDoubleValue = clonefrom.mDoubleValue;
            this.imperial = clonefrom.imperial;
        }

        internal override AttData CloneForParent(BrefData newparent)
        {
            var clone = new AttData_Ex_Double(this, newparent);
            return clone;
           
        }

        /// <summary>
        /// Starts with an empty AllowedValues list that dynamic property loading can fill. The tag
        /// is the raw name here; AddExtraAttData prefixes dynamic property names later.
        /// </summary>
        public AttData_Ex_Double(BrefData brefD, double Value, string ColumnHeaderAsTag, Boolean? Imperial = null) : base(brefD)
        {
            this.mDoubleValue = Value;
            this.Imperial = Imperial;
            this.mValue = dgvAttributesSpreadsheet.ValueToString(this.mDoubleValue, Imperial);
            this.tag = ColumnHeaderAsTag;
            this.tagsuffix = "";
            this.AllowedValues = new List<object>();
        }

        /// <summary>
        /// use for refreshing current form
        /// </summary>
        public override void ChangeApplied()
        {
            // Parses Value, whether the pending or the stored text, back into the number,
            // reformats the stored text from it, and clears the pending edit.
            var error_occured = false;
            this.mDoubleValue = Toolbox.Commons4.ValX(Value, ref error_occured);
            mValue = dgvAttributesSpreadsheet.ValueToString(this.mDoubleValue, Imperial);
            this.editedvalue = null;
        }

        /// <summary>
        /// The code argument is ignored. Null or text equal to the stored text clears the edit; new
        /// text is stored, reformatted, and shown in the bound cell in its formatted form.
        /// </summary>
        public override void SetValue(string value, string textcode)
        {
            if (value == null)
            {
                this.editedvalue = null;
                return;
            }

            if (this.mValue == value)
            {
                this.editedvalue = null;
                return;
            }

            if (this.editedvalue != value)
            {
                this.editedvalue = value;
                ReformatEditedValue();
                if (mCell != null)
                { this.mCell.Value = this.editedvalue; }

            }
        }
        
        public override void Apply(AttData att2, AcadDrawing mDwg, UnlockLayer unlockL, AcadBlockReference abref2 = null)
        {
            // ChangeApplied runs first so mDoubleValue already holds the edited number. abref2
            // must be supplied, because it is dereferenced at once.
            ChangeApplied();
            abref2.BlockReference.UpgradeOpen();
            Point3d ins_pt = abref2.BlockReference.Position;
            
            // The switch is on att2's tag, while the dynamic property name comes from this entry's
            // tag. For example, with X tag value 5 and position (1,2,3), the target is (5,2,3) and
            // the block moves by (4,0,0).
            switch (att2.tag)
            {
                case BrefData.positionXTag:
                    ins_pt = new Point3d(mDoubleValue, ins_pt.Y, ins_pt.Z); MoveBlockReference(abref2, ins_pt);
                    break;
                case BrefData.positionYTag:
                    ins_pt = new Point3d(ins_pt.X, mDoubleValue, ins_pt.Z); MoveBlockReference(abref2, ins_pt);
                    break;
                case BrefData.positionZTag:
                    ins_pt = new Point3d(ins_pt.X, ins_pt.Y, mDoubleValue); MoveBlockReference(abref2, ins_pt);
                    break;
                default:
                    abref2.GetDynProp(BrefData.TagFromDynamicProp(this.tag), this.mDoubleValue);
                    break;
            }
            
        }

        /// <summary>
        /// Moves the reference by a pure displacement from its current position to the target
        /// point, so rotation and scale are unchanged.
        /// </summary>
        private void MoveBlockReference(AcadBlockReference abref, Point3d point3d)
        {
            Vector3d vectTo = abref.BlockReference.Position.GetVectorTo(point3d);
            Matrix3d matTo = Matrix3d.Displacement(vectTo);
            abref.BlockReference.TransformBy(matTo);
        }
    }

    /// <summary>
    /// A dynamic property without units, kept as text. Apply passes the text to GetDynProp under
    /// the property name with its "~#" prefix removed, then makes the edit the stored value.
    /// </summary>
    public class AttData_Ex_String : AttData
    {

        private AttData_Ex_String(AttData_Ex_String clonefrom, BrefData newparent) : base(clonefrom, newparent)
        {
        }

        internal override AttData CloneForParent(BrefData newparent)
        {
            var clone = new AttData_Ex_String(this, newparent);
            return clone;
           
        }

        public AttData_Ex_String(BrefData brefD, string Value, string ColumnHeaderAsTag) : base(brefD)
        {
            this.mValue = Value;
            this.tag = ColumnHeaderAsTag;
            this.tagsuffix = "";
            this.AllowedValues = new List<object>();
        }

        /// <summary>
        /// Text that matches the pending edit changes nothing. Text equal to the stored value
        /// clears the edit; no reformatting is done.
        /// </summary>
        public override void SetValue(string value, string textcode)
        {
            if (value == null)
            {
                editedvalue = null;
                return;
            }

            if (this.editedvalue != value)
            {
                if (this.mValue == value)
                {
                    editedvalue = null;
                    return;
                }

                this.editedvalue = value;
            }
        }

        public override void Apply(AttData att2, AcadDrawing mDwg, UnlockLayer unlockL, AcadBlockReference abref2 = null)
        {
            abref2.BlockReference.UpgradeOpen();

            // The two-character "~#" prefix is stripped to recover the property name before the
            // current Value is passed.
            abref2.GetDynProp(BrefData.TagFromDynamicProp(this.tag), this.Value);

            ChangeApplied();
            if (mCell != null) { this.mCell.Value = this.Value; }
        }
    }
}
