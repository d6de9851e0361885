/*
 * A fixed three-button dialog that asks whether to apply changes only to visible cells or to all
 * cells, including hidden rows and columns. The choice is carried in DialogResult: Yes for visible
 * cells, No for all cells and Cancel for cancel. Each click handler sets that value and then hides
 * the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AttributeEditing
{
    internal class OptionSelectForm : Form
    {
        private IContainer components;
        private Button cmdCancel;
        private Button cmdOK;
        private Button cmdApplyAll;
        public OptionSelectForm()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.Cancel;
            Hide();
        }

        private void ApplyVisibleButton_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.Yes;
            Hide();
        }

        /// <summary>
        /// No means "all cells" here, not a refusal, so callers must read Yes and No as the two
        /// apply options.
        /// </summary>
        private void ApplyAllButton_Click(object sender, EventArgs e)
        {
            base.DialogResult = DialogResult.No;
            Hide();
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
            cmdCancel = new Button();
            cmdOK = new Button();
            cmdApplyAll = new Button();
            base.SuspendLayout();
            cmdCancel.DialogResult = DialogResult.Cancel;
            cmdCancel.Location = new Point(308, 61);
            cmdCancel.Name = "cmdCancel";
            cmdCancel.Size = new Size(91, 34);
            cmdCancel.TabIndex = 2;
            cmdCancel.Text = "Cancel";
            cmdCancel.UseVisualStyleBackColor = true;
            cmdCancel.Click += new EventHandler(CancelButton_Click);
            cmdOK.Location = new Point(12, 12);
            cmdOK.Name = "cmdOK";
            cmdOK.Size = new Size(172, 44);
            cmdOK.TabIndex = 0;
            cmdOK.Text = "Apply changes in visible cells";
            cmdOK.UseVisualStyleBackColor = true;
            cmdOK.Click += new EventHandler(ApplyVisibleButton_Click);
            cmdApplyAll.Location = new Point(190, 12);
            cmdApplyAll.Name = "cmdApplyAll";
            cmdApplyAll.Size = new Size(209, 43);
            cmdApplyAll.TabIndex = 1;
            cmdApplyAll.Text = "Apply changes in all cells (including hidden rows and columns)";
            cmdApplyAll.UseVisualStyleBackColor = true;
            cmdApplyAll.Click += new EventHandler(ApplyAllButton_Click);
            base.AcceptButton = cmdOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = cmdCancel;
            base.ClientSize = new Size(411, 108);
            base.Controls.Add(cmdApplyAll);
            base.Controls.Add(cmdCancel);
            base.Controls.Add(cmdOK);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "frmSelectOption";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            Text = "Select An Option";
            base.ResumeLayout(false);
        }
    }
}
