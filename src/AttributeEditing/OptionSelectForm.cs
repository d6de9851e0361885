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
        private Button button1;
        public OptionSelectForm()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object c, EventArgs e)
        {
            base.DialogResult = DialogResult.Cancel;
            Hide();
        }

        private void ApplyVisibleButton_Click(object c, EventArgs e)
        {
            base.DialogResult = DialogResult.Yes;
            Hide();
        }

        private void ApplyAllButton_Click(object c, EventArgs e)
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
            button1 = new Button();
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
            button1.Location = new Point(190, 12);
            button1.Name = "button1";
            button1.Size = new Size(209, 43);
            button1.TabIndex = 1;
            button1.Text = "Apply changes in all cells (including hidden rows and columns)";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(ApplyAllButton_Click);
            base.AcceptButton = cmdOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = cmdCancel;
            base.ClientSize = new Size(411, 108);
            base.Controls.Add(button1);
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
