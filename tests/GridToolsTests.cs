/*
 * Covers the grid tools reached through the filter dialog and the context menu: filtering, hiding
 * and showing rows and columns, copy and paste of attribute texts with field codes, restore,
 * Ctrl+Z undo and the yellow highlight of edited cells. Menu selects exactly the given cells and
 * clicks a named item of sheet.cmenu, because each menu action works on the current selection. A
 * final test uses the generic datagridSpreadsheet on a bare grid to check the filter count.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using BrimeBex;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Xunit;

namespace FENROTOR.Tests
{
    public class GridToolsTests : SheetTest
    {
        private const string Code = @"%<\AcVar Filename>%";

        private void Menu(string item, params DataGridViewCell[] cells)
        {
            // Clearing first makes the action see only the given cells, not leftovers of earlier
            // steps.
            grid.ClearSelection();
            foreach (var c in cells)
                c.Selected = true;
            sheet.cmenu.Items[item].PerformClick();
        }

        [Fact]
        public void FiltersHidesAndShowsRowsAndColumns()
        {
            string a = Dwg("a.dwg");
            Load("*", a);
            // The filter dialog sets the pattern DOOR on the block-name column, leaving references
            // 110 and 120 visible out of six rows.
            using (Answer(f => f.Name == "frmFilter", f => { f.Controls["txtPattern"].Text = "DOOR"; Click(f, "cmdOK"); }))
                Assert.True(sheet.EditFilter(grid.Columns["*Block Name"].Index));
            Assert.Equal(new[] { "110", "120" }, DataRows.Where(r => r.Visible).Select(r => r.Cells[0].Value.ToString()));
            Assert.Equal("2 of 6 rows shown", status.Text);

            // Hiding a row lowers the shown count but keeps the total of six.
            Menu("mnuItemHideRows", Row("110").Cells["TAG_NO"]);
            Assert.Equal("1 of 6 rows shown", status.Text);
            Menu("mnuItemHideColumns", Row("120").Cells["FIRE_RATING"]);
            Assert.False(grid.Columns["FIRE_RATING"].Visible);

            // The menu is shown so that its show/hide column list is built; the fixed columns,
            // whose names start with *, are left out of it.
            sheet.cmenu.Show(grid, new Point(5, 5));
            var list = (ToolStripMenuItem)sheet.cmenu.Items["mnuItemShowHideColumns"];
            Assert.Empty(list.DropDownItems.Cast<ToolStripItem>().Where(i => i.Name.StartsWith("*")));
            list.DropDownItems["FIRE_RATING"].PerformClick();
            sheet.cmenu.Close();
            Assert.True(grid.Columns["FIRE_RATING"].Visible);
        }

        [Fact]
        public void CopiesFieldsResetsUndoesAndHighlights()
        {
            string a = Dwg("a.dwg");
            // b's FILE attribute has no field code, so pasting is what gives it one.
            string b = Dwg("b.dwg", Plan.Replace("|field=" + Code, ""));
            var doc = AcadApp.DocumentManager.Open(b, false);
            Load("TITLE_BLOCK;DOOR", a, b);
            DataGridViewCell tag = Row("110", a).Cells["TAG_NO"], fire = Row("110", a).Cells["FIRE_RATING"];
            // Ctrl+Z is sent through the protected OnKeyDown by reflection, the way a key press
            // reaches the grid.
            System.Action undo = () => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new KeyEventArgs(Keys.Control | Keys.Z) });

            Edit(tag, "X-1");
            Assert.Equal(Color.Yellow, tag.Style.BackColor);
            Edit(fire, "EI90");
            Assert.Equal("EI90", fire.Value);
            undo();
            Assert.Equal("EI30", fire.Value);
            // Restore puts back the loaded value and removes the highlight.
            Menu("mnuItemRestore", tag);
            Assert.Equal("D-101", tag.Value);
            Assert.NotEqual(Color.Yellow, tag.Style.BackColor);

            Menu("mnuItemCopy", Row("100", a).Cells["FILE"]);
            DataGridViewCell[] targets = { Row("100", b).Cells["FILE"], Row("100", b).Cells["TITLE"] };
            // Pasting a FILE cell that has a field code carries the code itself into the AttData
            // of each target, not only its shown text.
            Menu("mnuItemPaste", targets);
            Assert.All(targets, c => Assert.Equal(Code, ((AttData)c.Tag).editedmtextcode));
            Menu("mnuItemCopy", Row("100", a).Cells["TITLE"]);
            Menu("mnuItemPaste", Row("100", a).Cells["FILE"]);
            Menu("mnuItemRestore", Row("100", a).Cells["FILE"]);
            // The undo reverses the restore, so FILE shows the pasted title text again and is
            // written below.
            undo();
            Assert.Equal("Ground floor", Row("100", a).Cells["FILE"].Value);
            using (Answer(f => f.Text == "Select An Option", f => Click(f, "cmdApplyAll")))
                Assert.True(sheet.Apply());
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                foreach (long h in new long[] { 0x101, 0x103 })
                {
                    doc.Database.TryGetObjectId(new Handle(h), out ObjectId id);
                    var att = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
                    Assert.Equal(Code, att.getTextWithFieldCodes());
                    // Both b attributes now hold the Filename field, which evaluates to b's file
                    // name.
                    Assert.Equal("b.dwg", att.TextString);
                }
            Assert.Contains("ATTRIB|h=103|owner=100|tag=FILE|text=Ground floor", Saved(a));
        }

        /// <summary>On a grid that lets the user add rows, the filter neither hides nor counts the new row</summary>
        [Fact]
        public void FilterLeavesOutTheNewRow()
        {
            // AllowUserToAddRows adds the empty new-row line at the bottom, which the filter must
            // leave alone.
            var grid2 = new DataGridView { AllowUserToAddRows = true };
            form.Controls.Add(grid2);
            var sheet2 = new Toolbox.datagridSpreadsheet(grid2);
            grid2.Columns.Add("NAME", "Name");
            grid2.Rows.Add("DOOR");
            grid2.Rows.Add("WINDOW");
            sheet2.SetFilter();
            // The pattern D* goes into the first row's cell after SetFilter. Of the two data rows
            // only DOOR matches, and the new row is neither counted nor hidden, which gives 1 of
            // 2.
            grid2.Rows[0].Cells[0].Value = "D*";
            sheet2.RunFilter(null);
            int visible = 0, hidden = 0;
            Assert.Equal("1 of 2 rows shown", sheet2.FilterStatus(ref visible, ref hidden));
        }
    }
}
