using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Toolbox
{
    /// <summary>
    /// A dialog to pick one (or with MultiSelect several) of a list of values: MyForm holds the
    /// ListBox "lstItems" and the buttons "cmdOK" and "cmdCancel"; OK or a double-click on an item
    /// closes it with DialogResult.OK.
    /// </summary>
    public class SelectObjectsDialog
    {
        private readonly ListBox lstItems = new ListBox { Name = "lstItems", Dock = DockStyle.Fill, IntegralHeight = false };

        /// <summary>The form to show with ShowDialog.</summary>
        public Form MyForm { get; } = new Form { StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(260, 300), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };

        public SelectObjectsDialog()
        {
            var cmdOK = new Button { Name = "cmdOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(92, 8), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var cmdCancel = new Button { Name = "cmdCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(176, 8), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            panel.Controls.AddRange(new Control[] { cmdOK, cmdCancel });
            MyForm.Controls.Add(lstItems);
            MyForm.Controls.Add(panel);
            MyForm.AcceptButton = cmdOK;
            MyForm.CancelButton = cmdCancel;
            lstItems.DoubleClick += (s, e) =>
            {
                if (lstItems.SelectedItem != null)
                    MyForm.DialogResult = DialogResult.OK;
            };
        }

        /// <summary>The caption of the dialog.</summary>
        public string Title
        {
            get { return MyForm.Text; }
            set { MyForm.Text = value; }
        }

        /// <summary>Whether several items can be selected.</summary>
        public bool MultiSelect
        {
            get { return lstItems.SelectionMode == SelectionMode.MultiExtended; }
            set { lstItems.SelectionMode = value ? SelectionMode.MultiExtended : SelectionMode.One; }
        }

        /// <summary>Fills the list with the items (shown by ToString).</summary>
        public void PopulateItems(List<object> items)
        {
            lstItems.Items.Clear();
            lstItems.Items.AddRange(items.ToArray());
        }

        /// <summary>
        /// Set: the current value, selected in the list: the item with the same text, else (when the
        /// value is a number as text, metric or feet-inches) the nearest numeric item.
        /// Get: the selected item (the first one with MultiSelect), null when none.
        /// </summary>
        public object SelectItem
        {
            get { return lstItems.SelectedItem; }
            set
            {
                string text = value?.ToString();
                object item = lstItems.Items.Cast<object>().FirstOrDefault(i => i?.ToString() == text);
                bool error = false;
                double number = value is double d ? d : Commons4.ValX(text, ref error);
                if (item == null && !error)
                    item = lstItems.Items.OfType<double>().OrderBy(i => Math.Abs(i - number)).Cast<object>().FirstOrDefault();
                lstItems.ClearSelected();
                if (item != null)
                    lstItems.SelectedItem = item;
            }
        }
    }
}
