/*
 * A modal dialog that loads an attribute's text into a rich text box for plain editing and sizes
 * itself for single-line or multi-line attributes. It also warns when the text holds fields or
 * MTEXT formatting codes, and gives the edited text back. Callers call EditAttribute, which blocks
 * until OK or Cancel, then read the result with GetEditedText.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BrimeBex;

namespace AttributeEditing
{
    internal class AttributeEditorForm : Form
    {
        private AttData attData;
        private IContainer components;
        private RichTextBox rtbMText;
        private Button cmdCancel;
        private Button cmdOK;
        private Label lbNote;
        private Label lbHint;
        private string fieldStart;
        private string fieldEnd;
        public AttributeEditorForm()
        {
            InitializeComponent();
            fieldStart = "%<";
            fieldEnd = ">%";
        }

        public DialogResult EditAttribute(string text, AttData att, Form owner)
        {
            attData = att;
            string normalized = BrimeBex.AcadAttributeCommons.NormalizeNewlines(text);
            // Literal \P sequences become newlines so that paragraph breaks show as separate
            // lines, e.g. "A\PB" displays as A and B on two lines.
            rtbMText.Text = normalized.Replace("\\P", "\n");
            // Picks one of the size limits set in InitializeComponent: 250 pixels tall for
            // single-line attributes and 400 for multi-line ones.
            if (!att.isMultilines)
            {
                base.Height = base.MinimumSize.Height;
            }
            else
            {
                base.Height = base.MaximumSize.Height;
            }
            rtbMText.Multiline = true;
            // Tab is typed into the text only for multi-line attributes; otherwise it moves focus
            // between controls.
            rtbMText.AcceptsTab = att.isMultilines;
            bool hasFields = BrimeBex.AcadAttributeCommons.TextStringHasFields(text);
            bool hasFormat = BrimeBex.AcadAttributeCommons.TextStringHasFormat(text);
            // If neither is found, lbNote keeps its designer text "Note:".
            if (hasFields & hasFormat)
            {
                lbNote.Text = "Warning! Attribute contains MTEXT formatting code and fields.";
            }
            else if (hasFields)
            {
                lbNote.Text = "Warning! Attribute contains fields.";
            }
            else if (hasFormat)
            {
                lbNote.Text = "Warning! Attribute contains MTEXT formatting code.";
            }
            return base.ShowDialog(owner);
        }

        public string GetEditedText()
        {
            // Returns the text as shown, with paragraph breaks still as \n rather than converted
            // back to \P.
            return rtbMText.Text;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Setting OK here is what makes EditAttribute return OK, because the button's own
            // DialogResult property is Cancel.
            base.DialogResult = DialogResult.OK;
            base.Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.Cancel;
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            rtbMText = new RichTextBox();
            cmdCancel = new Button();
            cmdOK = new Button();
            lbNote = new Label();
            lbHint = new Label();
            base.SuspendLayout();
            rtbMText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            rtbMText.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            rtbMText.Location = new Point(15, 15);
            rtbMText.Name = "rtbMText";
            rtbMText.Size = new Size(410, 89);
            rtbMText.TabIndex = 0;
            rtbMText.Text = "";
            cmdCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cmdCancel.DialogResult = DialogResult.Cancel;
            cmdCancel.Location = new Point(331, 177);
            cmdCancel.Name = "cmdCancel";
            cmdCancel.Size = new Size(91, 22);
            cmdCancel.TabIndex = 3;
            cmdCancel.Text = "Cancel";
            cmdCancel.UseVisualStyleBackColor = true;
            cmdCancel.Click += new EventHandler(CancelButton_Click);
            cmdOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cmdOK.DialogResult = DialogResult.Cancel;
            cmdOK.Location = new Point(218, 177);
            cmdOK.Name = "cmdOK";
            cmdOK.Size = new Size(91, 22);
            cmdOK.TabIndex = 4;
            cmdOK.Text = "OK";
            cmdOK.UseVisualStyleBackColor = true;
            cmdOK.Click += new EventHandler(OkButton_Click);
            lbNote.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lbNote.AutoSize = true;
            lbNote.ForeColor = Color.Red;
            lbNote.Location = new Point(12, 113);
            lbNote.Name = "lbNote";
            lbNote.Size = new Size(33, 13);
            lbNote.TabIndex = 5;
            lbNote.Text = "Note:";
            lbHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lbHint.Location = new Point(12, 132);
            lbHint.Name = "lbHint";
            lbHint.Size = new Size(410, 39);
            lbHint.TabIndex = 6;
            lbHint.Text = "Formating code and field code need to be added and edited manually with care.\r\nIf done incorrectly, formatting and fields may be lost  after pressing Apply.";
            base.AcceptButton = cmdOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = cmdCancel;
            base.ClientSize = new Size(434, 211);
            base.Controls.Add(lbHint);
            base.Controls.Add(lbNote);
            base.Controls.Add(cmdOK);
            base.Controls.Add(cmdCancel);
            base.Controls.Add(rtbMText);
            base.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            base.MaximizeBox = false;
            MaximumSize = new Size(450, 400);
            base.MinimizeBox = false;
            MinimumSize = new Size(450, 250);
            base.Name = "frmEditAttribute";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            Text = "Edit Special Attribute";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
