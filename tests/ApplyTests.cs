/*
 * Exercises the spreadsheet's Apply from edit to written drawing. Each test loads block references
 * from test drawings, edits grid cells and applies. It then checks the result in the text returned
 * by Saved, one line per object with pipe-separated fields such as h=, owner=, tag= and text=, or
 * reads the object back from an open document's database. Plan is the drawing text before any
 * change, so comparing Saved with it shows that a file was left alone. The helpers that open modal
 * forms wrap the triggering call in Answer, so the handler is in place before the form appears.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENROTOR.Tests
{
    public class ApplyTests : SheetTest
    {
        public ApplyTests()
        {
            // EditPositions is static on the spreadsheet class, so this setting reaches every
            // sheet built after the constructor runs, not only this test's grid.
            BrimeBex.dgvAttributesSpreadsheet.EditPositions = true;
        }

        /// <summary>
        /// The "Select An Option" box is closed when no button is given; otherwise the named button
        /// is clicked. The tests use cmdCancel, cmdOK and cmdApplyAll. The result is Apply's own
        /// return value.
        /// </summary>
        private bool Apply(string button = null)
        {
            using (Answer(f => f.Text == "Select An Option", f => { if (button == null) f.Close(); else Click(f, button); }))
                return sheet.Apply();
        }

        /// <summary>
        /// The object is opened read-only in a short transaction, so the delegate must copy out the
        /// value it needs before the transaction is disposed.
        /// </summary>
        private static T Read<T>(Database db, long handle, System.Func<DBObject, T> read)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                db.TryGetObjectId(new Handle(handle), out ObjectId id);
                return read(tr.GetObject(id, OpenMode.ForRead));
            }
        }

        /// <summary>
        /// Starting to edit such a cell opens the Edit Special Attribute form instead of an inline
        /// editor. The handler types the text into rtbMText and presses cmdOK, so field and format
        /// codes reach the cell.
        /// </summary>
        private void EditSpecial(DataGridViewCell cell, string text)
        {
            grid.CurrentCell = cell;
            using (Answer(f => f.Text == "Edit Special Attribute", f =>
            {
                f.Controls.Find("rtbMText", true)[0].Text = text;
                Click(f, "cmdOK");
            }))
                grid.BeginEdit(true);
        }

        [Fact]
        public void WritesClosedFilesAndOpenDocumentsInMemory()
        {
            // a stays a closed file that Apply writes to disk. b is opened as a document, so its
            // edit must go to the in-memory database and leave the file b.dwg equal to Plan.
            string a = Dwg("a.dwg");
            string b = Dwg("b.dwg");
            var doc = AcadApp.DocumentManager.Open(b, false);
            Load("DOOR", a, b);
            Edit(Row("110", a).Cells["TAG_NO"], "D-901");
            Edit(Row("120", a).Cells["FIRE_RATING"], "EI90");
            Edit(Row("110", b).Cells["TAG_NO"], "D-902");

            Assert.True(Apply());

            Assert.Contains("ATTRIB|h=111|owner=110|tag=TAG_NO|text=D-901", Saved(a));
            // Attribute 122 sits on the locked layer LOCKED and is still written; the next
            // assertion shows that the layer stays locked afterwards.
            Assert.Contains("ATTRIB|h=122|owner=120|layer=LOCKED|tag=FIRE_RATING|text=EI90", Saved(a));
            Assert.Contains("LAYER|h=11|name=LOCKED|locked=1", Saved(a));
            // The FIRE_RATING attribute of reference 110 was not edited and keeps its EI30.
            Assert.Contains("owner=110|tag=FIRE_RATING|text=EI30", Saved(a));
            // Handle 0x111 is the TAG_NO attribute of reference 110 in the open document b.
            Assert.Equal("D-902", Read(doc.Database, 0x111, o => ((AttributeReference)o).TextString));
            Assert.Equal(Plan, Saved(b));
        }

        /// <summary>No document: refused; hidden rows: cancel writes nothing, cmdOK visible rows only, cmdApplyAll all</summary>
        [Fact]
        public void RefusesWithoutDocumentAndAsksAboutHiddenRows()
        {
            string a = Dwg("a.dwg");
            Load("DOOR", a);
            Edit(Row("110").Cells["TAG_NO"], "D-901");
            Edit(Row("120").Cells["TAG_NO"], "D-902");
            // Row 120 is hidden, so its edit D-902 is pending on a row the user can no longer see.
            grid.CurrentCell = Row("120").Cells["TAG_NO"];
            sheet.HideSelectedRows(null, null);

            // With every document closed, Apply is refused; the refusal text is read from the
            // box's private msgbox_text field.
            foreach (Autodesk.AutoCAD.ApplicationServices.Document d in AcadApp.DocumentManager)
                d.CloseAndDiscard();
            string message = null;
            using (Answer(f => f.Text == BrimeBex.AcadAttributeCommons.MessageBoxTitle, f =>
            {
                message = (string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
                f.Close();
            }))
                Assert.False(sheet.Apply());
            Assert.Contains("no-document mode", message);
            // Adding an empty document gives Apply a document again, so the later calls reach the
            // hidden-rows question.
            AcadApp.DocumentManager.Add("");

            Assert.False(Apply("cmdCancel"));
            Assert.Equal(Plan, Saved(a));

            // cmdOK writes the visible row 110 only; hidden row 120 keeps its file value D-102.
            Assert.True(Apply("cmdOK"));
            Assert.Contains("tag=TAG_NO|text=D-901", Saved(a));
            Assert.Contains("tag=TAG_NO|text=D-102", Saved(a));

            // cmdApplyAll writes the hidden row's edit as well.
            Assert.True(Apply("cmdApplyAll"));
            Assert.Contains("tag=TAG_NO|text=D-902", Saved(a));
        }

        /// <summary>A multi-line attribute keeps its lines; field and format cells, of MLeaders too, are edited in the special editor</summary>
        [Fact]
        public void KeepsLinesFieldsAndFormatCodes()
        {
            string a = Dwg("a.dwg");
            // In b the NOTES text gets a format code around its first line and the MLeader
            // attribute 71 gets a field code, so both cells need the special editor.
            string b = Dwg("b.dwg", Plan.Replace(@"text=Line one\PLine two", @"text={\LLine one}\PLine two").Replace("a.71=R-12", @"a.71=R-%<\AcVar Filename>%"));
            Load("TITLE_BLOCK;TAG_BUBBLE", a, b);
            Edit(Row("100", a).Cells["TITLE"], "First floor");
            EditSpecial(Row("100", a).Cells["FILE"], "Sheet %<\\AcVar Filename>%");
            EditSpecial(Row("100", b).Cells["NOTES"], "{\\LLine one}\nLine 2");
            EditSpecial(Row("150", b).Cells["ROOM"], @"Room %<\AcVar Filename>%");

            Assert.True(Apply());

            Assert.Contains("tag=TITLE|text=First floor", Saved(a));
            // Only TITLE was edited in a's block 100; its multi-line NOTES is written back with
            // the \P line separator intact.
            Assert.Contains(@"tag=NOTES|text=Line one\PLine two", Saved(a));
            // Matches allows for other fields between tag=FILE and the text, where the field code
            // is kept.
            Assert.Matches(@"tag=FILE\|.*Sheet %<\\AcVar Filename>%", Saved(a));
            // The newline typed in the special editor is written as \P, and the format code on the
            // first line stays.
            Assert.Contains(@"tag=NOTES|text={\LLine one}\PLine 2", Saved(b));
            Assert.Contains(@"a.71=Room %<\AcVar Filename>%", Saved(b));
        }

        /// <summary>A reused drawing whose database is gone is opened again, and the applied changes are saved</summary>
        [Fact]
        public void ReusedDrawingWithDisposedDatabaseIsSaved()
        {
            string a = Dwg("a.dwg");
            // The database is read and then disposed before LoadDrawing gets it, so Apply has to
            // open the drawing again to write the change.
            var db = new Database(false, true);
            db.ReadDwgFile(a, FileShare.Read, true, "");
            db.Dispose();
            var dwg = BrimeBex.DwgData.LoadDrawing(a, new[] { "DOOR" }, false, false, false, null, new BrimeBex.AcadDrawing(db, null));
            // The value is set on the attribute data directly, without the grid, and Apply is
            // called on the drawing itself.
            dwg.BdefDataCollection["DOOR"].BrefDatas.Single(r => r.handle.ToString() == "110").attDatas.Single(t => t.tag == "TAG_NO").SetValue("D-901", null);
            string err = "";
            dwg.Apply(false, ref err);
            Assert.Contains("ATTRIB|h=111|owner=110|tag=TAG_NO|text=D-901", Saved(a));
        }

        [Fact]
        public void ClonedRowIsAppliedAsNewReference()
        {
            string a = Dwg("a.dwg");
            Load("DOOR", a);
            grid.CurrentCell = Row("110").Cells["TAG_NO"];
            sheet.CloneSelectedRows();
            // A cloned row has no handle yet; its handle text starts with "copy:" until Apply
            // creates the reference.
            DataGridViewRow clone = DataRows.Single(r => r.Cells["*Handle Text"].Value.ToString().StartsWith("copy:"));
            Edit(clone.Cells["TAG_NO"], "D-103");

            Assert.True(Apply());

            string saved = Saved(a);
            // The new reference is the INSERT of block 40 whose handle is neither 110 nor 120.
            // Split('|')[1] is its "h=..." field, and Substring(2) drops the "h=".
            string h = saved.Split('\n').Single(l => l.StartsWith("INSERT") && l.Contains("block=40|") && !l.Contains("h=110|") && !l.Contains("h=120|")).Split('|')[1].Substring(2);
            Assert.Contains("owner=" + h + "|tag=TAG_NO|text=D-103", saved);
            // The clone's unedited attribute takes the value of the source row, EI30.
            Assert.Contains("owner=" + h + "|tag=FIRE_RATING|text=EI30", saved);
            Assert.Contains("ATTRIB|h=111|owner=110|tag=TAG_NO|text=D-101", saved);
            // After Apply the clone row shows the handle of the created reference.
            Assert.Equal(h, clone.Cells["*Handle Text"].Value);
        }

        /// <summary>ATTSYNC shows a new definition attribute without changing the drawing on load, and Apply writes it</summary>
        [Fact]
        public void AttsyncShowsAndWritesNewAttributes()
        {
            // The block definition 40 gets a WIDTH attribute definition with default 900 that the
            // existing references lack.
            string text = Plan.Replace("prompt=Fire rating", "prompt=Fire rating\nATTDEF|h=43|owner=40|tag=WIDTH|prompt=Width|text=900");
            string a = Dwg("a.dwg", text);
            var doc = AcadApp.DocumentManager.Open(Dwg("b.dwg", text), false);
            Load("DOOR", a, doc.Name);
            // Before ATTSYNC is set, no reference carries WIDTH, so no column shows it.
            Assert.False(grid.Columns.Contains("WIDTH"));

            sheet.ATTSYNC = true;
            Assert.Equal("900", Row("110", a).Cells["WIDTH"].Value);
            // The open document's reference 110 still has its two attributes: turning on ATTSYNC
            // changed only the grid.
            Assert.Equal(2, Read(doc.Database, 0x110, o => ((BlockReference)o).AttributeCollection.Count));
            Edit(Row("110", a).Cells["WIDTH"], "1000");

            Assert.True(Apply());

            Assert.Contains("owner=110|tag=WIDTH|text=1000", Saved(a));
            // Reference 120 was not edited but still gets WIDTH written with the definition's
            // default 900.
            Assert.Contains("owner=120|tag=WIDTH|text=900", Saved(a));
            Assert.Contains("owner=110|tag=TAG_NO|text=D-101", Saved(a));
        }
    }
}
