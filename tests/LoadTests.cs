/*
 * Checks how the spreadsheet loads drawings and what it does afterwards. Loads use block-name
 * patterns separated by ;, drawings may be missing, and MLeader blocks and selections can be
 * loaded too. Later steps cover reload, remove, clear, the lookups from rows to references and
 * paths, the modified flag, and column widths kept across sheets. Boxes records and closes the
 * message boxes that appear during a load, so a test can count them. Dwg writes a test drawing
 * into dir, and a row's cell 1 Tag holds the drawing path that the lookups use.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using BrimeBex;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENROTOR.Tests
{
    public class LoadTests : SheetTest
    {
        [Fact]
        public void LoadsMatchingBlocksOfSeveralDrawings()
        {
            string a = Dwg("a.dwg");
            string b = Dwg("b.dwg");
            string missing = Path.Combine(dir, "missing.dwg");
            // The missing drawing brings up a box, which is closed here; the loading goes on with
            // b.
            using (Answer(f => f.Text == BrimeBex.AcadAttributeCommons.MessageBoxTitle, f => f.Close()))
                Load("DOOR;WIN*", a, missing, b);

            // DOOR;WIN* matches two doors and one window in each of the two drawings, six rows.
            Assert.Equal(6, DataRows.Count());
            Assert.Equal(new[] { "DOOR", "WINDOW" }, DataRows.Select(r => r.Cells["*Block Name"].Value.ToString()).Distinct().OrderBy(n => n));
            Assert.Equal("D-101", Row("110", a).Cells["TAG_NO"].Value);
            // A block without the attribute shows #N/A in that column.
            Assert.Equal("#N/A", DataRows.First(r => r.Cells["*Block Name"].Value.ToString() == "WINDOW").Cells["FIRE_RATING"].Value);
            Assert.Contains("Door number", grid.Columns["TAG_NO"].HeaderText);
            Assert.Equal("(Model)", Row("110", a).Cells["*Layout Name"].Value);
            Assert.Equal("a", Row("110", a).Cells["*Drawing Name"].Value);
            Assert.Equal("Not found", logSum["missing.dwg"]);
            Assert.Equal(new[] { "DOOR", "WINDOW" }, sheet.AllMatchedBdefNames().OrderBy(n => n));
        }

        /// <summary>Texts of the message boxes shown (and closed) while the action runs</summary>
        private static List<string> Boxes(System.Action action)
        {
            var texts = new List<string>();
            // The timer ticks on the UI thread while the modal box runs its own message loop, so
            // it can find the box and close it every 50 ms.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // The list is copied before any box is closed, because closing a form changes
                // Application.OpenForms.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    texts.Add(f.Text + "|" + f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f));
                    f.Close();
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            return texts;
        }

        private string[] BlockColumn() => DataRows.Select(r => r.Cells["*Block Name"].Value.ToString()).Distinct().OrderBy(n => n).ToArray();

        [Fact]
        public void MissingDrawingsComeInOneBoxWildcardsFieldsAndDynamicNames()
        {
            string a = Dwg("a.dwg");
            string m1 = Path.Combine(dir, "m1.dwg"), m2 = Path.Combine(dir, "m2.dwg");
            // Both missing drawings must be reported together in one box.
            List<string> boxes = Boxes(() => Load("TITLE*;DOOR", m1, a, m2));

            string box = Assert.Single(boxes);
            Assert.StartsWith(AcadAttributeCommons.MessageBoxTitle + "|", box);
            Assert.Contains("Errors occured", box);
            Assert.Contains(m1, box);
            Assert.Contains(m2, box);
            Assert.Equal(new[] { "DOOR", "TITLE_BLOCK" }, BlockColumn());
            DataGridViewCell file = Row("100").Cells["FILE"];
            // An attribute with a field code is shown in red with a tooltip; plain TITLE is not.
            Assert.Equal(Color.Red, file.Style.ForeColor);
            Assert.Equal("Attribute has field(s) and/or custom format.", file.ToolTipText);
            Assert.NotEqual(Color.Red, Row("100").Cells["TITLE"].Style.ForeColor);

            // DYN* matches the dynamic block DYN_DOOR, and no box comes up when nothing is
            // missing.
            Assert.Empty(Boxes(() => Load("DYN*", a)));
            Assert.Equal(new[] { "DYN_DOOR" }, BlockColumn());
            Assert.Equal("DD-1", Text("140", "TAG_NO"));
        }

        [Fact]
        public void ReloadRemoveAndClear()
        {
            string a = Dwg("a.dwg");
            string b = Dwg("b.dwg");
            Load("DOOR", a, b);
            Edit(Row("120", a).Cells["TAG_NO"], "X-1");
            // The file changes on disk after an edit of row 120 was made in the grid.
            File.WriteAllText(a, Plan.Replace("D-101", "D-999"));

            // Reload reads the files again: 110 shows the new D-999, and the unapplied edit X-1 is
            // dropped in favour of the file value D-102.
            sheet.Reload();
            Assert.Equal("D-999", Row("110", a).Cells["TAG_NO"].Value);
            Assert.Equal("D-102", Row("120", a).Cells["TAG_NO"].Value);
            Assert.Equal(4, DataRows.Count());

            // Removing b drops its rows and its entry in the static DwgDataCollection.
            sheet.Remove(new List<string> { b });
            Assert.All(DataRows, r => Assert.Equal(a, r.Cells[1].Tag));
            Assert.Equal(2, DataRows.Count());
            Assert.Equal(new[] { a }, DwgData.DwgDataCollection.Keys);

            // Clear empties both the grid and the static collection.
            sheet.Clear();
            Assert.Equal(0, grid.Rows.Count);
            Assert.Empty(DwgData.DwgDataCollection);
        }

        [Fact]
        public void MLeaderBlocksLoadReloadAndApply()
        {
            string a = Dwg("a.dwg");
            string b = Dwg("b.dwg");
            Load("TAG_BUBBLE", a);
            DataGridViewRow row = Row("150", a);
            Assert.Equal("MLeader | TAG_BUBBLE", row.Cells["*Block Name"].Value);
            Assert.Equal("R-12", row.Cells["ROOM"].Value);
            Edit(row.Cells["ROOM"], "R-14");
            Assert.True(sheet.Apply());
            Assert.Contains("MLEADER|h=150|owner=20|block=70|a.71=R-14", Saved(a));

            // With the flags passed here the MLeader rows are left out; Reload(false, true) brings
            // them in.
            sheet.Load("TAG_BUBBLE;DOOR", new List<string> { b }, false, false, false, false);
            Assert.DoesNotContain("MLeader | TAG_BUBBLE", BlockColumn());
            sheet.Reload(false, true);
            Assert.Equal("R-12", Row("150", b).Cells["ROOM"].Value);
            Assert.Equal("D-101", Row("110", b).Cells["TAG_NO"].Value);
        }

        [Fact]
        public void LoadSelectionShowsOnlySelectedReferences()
        {
            string a = Dwg("a.dwg");
            var doc = AcadApp.DocumentManager.Open(a, false);
            // The selection holds reference 110 and MLeader 150 of the open document, and only
            // those become rows.
            var ids = new[] { 0x110, 0x150 }.Select(h =>
            {
                ObjectId id;
                Assert.True(doc.Database.TryGetObjectId(new Handle(h), out id));
                return id;
            }).ToArray();

            sheet.LoadSelection(SelectionSet.FromObjectIds(ids));
            Assert.Equal(new[] { "110", "150" }, DataRows.Select(r => r.Cells["*Handle Text"].Value.ToString()).OrderBy(h => h));
            Assert.Equal("MLeader | TAG_BUBBLE", Text("150", "*Block Name"));
            Assert.Equal(doc.Name, Row("110").Cells[1].Tag);
        }

        [Fact]
        public void IsModifiedAndLookUps()
        {
            string a = Dwg("a.dwg");
            string b = Dwg("b.dwg");
            Load("DOOR;WINDOW", a, b);
            Assert.False(sheet.IsModified());
            Assert.Equal(new[] { "DOOR", "WINDOW" }, sheet.BlockNames().OrderBy(n => n));
            // With true, BlockNames lists every block definition of the loaded drawings, not only
            // the matched ones.
            Assert.Equal(new[] { "DOOR", "DYN_DOOR", "TAG_BUBBLE", "TITLE_BLOCK", "WINDOW" }, sheet.BlockNames(true).OrderBy(n => n));

            var db = new Database(false, true);
            db.ReadDwgFile(b, FileShare.Read, true, "");
            ObjectId id;
            db.TryGetObjectId(new Handle(0x110), out id);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bref = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                // FindRow matches on path and handle, so the same reference from b finds the row
                // of handle 110 in a as well.
                Assert.Same(Row("110", b), sheet.FindRow(b, bref));
                Assert.Same(Row("110", a), sheet.FindRow(a, bref));
            }

            grid.ClearSelection();
            Row("130", b).Cells["TAG_NO"].Selected = true;
            Assert.Equal(new[] { b }, sheet.SelectedDwgPaths());
            Row("120", a).Cells["TAG_NO"].Selected = true;
            // OrderBy(p => p == b) puts a first, since false sorts before true.
            Assert.Equal(new[] { a, b }, sheet.SelectedDwgPaths().OrderBy(p => p == b));

            string path = null, handle = null;
            sheet.GetBrefOnRow(Row("120", a), ref path, ref handle);
            Assert.Equal(new[] { a, "120" }, new[] { path, handle });
            BrefData data = sheet.GetBrefDataOnRow(Row("120", a));
            Assert.Equal("120", data.handle.ToString());
            Assert.Equal(a, data.parent.parent.dwgPath);

            Edit(Row("130", b).Cells["TAG_NO"], "W-9");
            Assert.True(sheet.IsModified());
        }

        [Fact]
        public void ColumnWidthsKeptAndApplied()
        {
            string a = Dwg("a.dwg");
            Load("DOOR", a);
            grid.Columns["TAG_NO"].Width = 123;
            grid.Columns["FIRE_RATING"].Width = 77;
            grid.Columns["FIRE_RATING"].Visible = false;
            List<string> names = null;
            string widths = sheet.CurrentColWidths(ref names);
            Assert.Contains("TAG_NO = 123;", widths);
            // A hidden column's width is stored as a negative number.
            Assert.Contains("FIRE_RATING = -77;", widths);
            Assert.Contains("TAG_NO", names);
            sheet.Dispose();
            DwgData.Clear();
            // After Dispose the widths are kept in the static columnWidths, even once the drawings
            // are cleared.
            Assert.Contains("TAG_NO = 123;", dgvAttributesSpreadsheet.columnWidths);

            dgvAttributesSpreadsheet.columnWidths = "TAG_NO = 10;*Drawing Name = 66;";
            // Saved widths are merged into the current ones: TAG_NO 140 replaces 10, and *Drawing
            // Name keeps 66.
            dgvAttributesSpreadsheet.LoadSavedColWidths("TAG_NO = 140;FIRE_RATING = -90;");
            var grid2 = new DataGridView { Dock = DockStyle.Fill };
            form.Controls.Add(grid2);
            var sheet2 = new dgvAttributesSpreadsheet(grid2, new ProgressBar());
            sheet2.Load("DOOR", new List<string> { a }, false, false, false, true);
            Assert.Equal(140, grid2.Columns["TAG_NO"].Width);
            Assert.True(grid2.Columns["TAG_NO"].Visible);
            Assert.False(grid2.Columns["FIRE_RATING"].Visible);
            // -90 gives a hidden column with width 90.
            Assert.Equal(90, grid2.Columns["FIRE_RATING"].Width);
            Assert.Equal(66, grid2.Columns["*Drawing Name"].Width);
        }
    }
}
