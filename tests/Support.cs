using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrimeBex;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FENROTOR.Tests
{
    /// <summary>
    /// One spreadsheet on a real DataGridView in a shown Form, behind the licence check, with a new current
    /// drawing as AutoCAD has at start, and drawings written by the test in the stand-in's text format.
    /// </summary>
    public abstract class SheetTest : IDisposable
    {
        /// <summary>
        /// Two DOOR references (one on a locked layer), a WINDOW lacking FIRE_RATING, a title block with a
        /// multi-line and a field attribute on a layout, a dynamic block variant with a distance and a list property,
        /// and an MLeader with block content.
        /// </summary>
        protected const string Plan = @"DWG|version=AC1027
LAYER|h=10|name=0
LAYER|h=11|name=LOCKED|locked=1
BLOCK|h=20|name=*Model_Space
LAYOUT|h=21|name=Model|tab=0|block=20
BLOCK|h=22|name=*Paper_Space
LAYOUT|h=23|name=Layout1|tab=1|block=22
BLOCK|h=30|name=TITLE_BLOCK
ATTDEF|h=31|owner=30|tag=TITLE|prompt=Drawing title
ATTDEF|h=32|owner=30|tag=NOTES|prompt=Notes|mtext=1
ATTDEF|h=33|owner=30|tag=FILE|prompt=File name
BLOCK|h=40|name=DOOR
ATTDEF|h=41|owner=40|tag=TAG_NO|prompt=Door number
ATTDEF|h=42|owner=40|tag=FIRE_RATING|prompt=Fire rating
BLOCK|h=50|name=WINDOW
ATTDEF|h=51|owner=50|tag=TAG_NO|prompt=Window number
BLOCK|h=60|name=DYN_DOOR
ATTDEF|h=61|owner=60|tag=TAG_NO|prompt=Door number
PROP|owner=60|name=Width|units=Distance|value=900|allowed=800;900;1000
PROP|owner=60|name=Type|units=NoUnits|value=Single|allowed=Single;Double
BLOCK|h=62|name=*U1|dynamic=60
ATTDEF|h=63|owner=62|tag=TAG_NO|prompt=Door number
BLOCK|h=70|name=TAG_BUBBLE
ATTDEF|h=71|owner=70|tag=ROOM|prompt=Room number
INSERT|h=100|owner=22|block=30
ATTRIB|h=101|owner=100|tag=TITLE|text=Ground floor
ATTRIB|h=102|owner=100|tag=NOTES|mtext=1|text=Line one\PLine two
ATTRIB|h=103|owner=100|tag=FILE|text=plan.dwg|field=%<\AcVar Filename>%
INSERT|h=110|owner=20|block=40|pos=30.5,0,0
ATTRIB|h=111|owner=110|tag=TAG_NO|text=D-101
ATTRIB|h=112|owner=110|tag=FIRE_RATING|text=EI30
INSERT|h=120|owner=20|block=40|layer=LOCKED|pos=100,0,0
ATTRIB|h=121|owner=120|layer=LOCKED|tag=TAG_NO|text=D-102
ATTRIB|h=122|owner=120|layer=LOCKED|tag=FIRE_RATING|text=EI60
INSERT|h=130|owner=20|block=50|pos=200,0,0
ATTRIB|h=131|owner=130|tag=TAG_NO|text=W-201
INSERT|h=140|owner=20|block=62|pos=300,0,0|p.Width=900|p.Type=Single
ATTRIB|h=141|owner=140|tag=TAG_NO|text=DD-1
MLEADER|h=150|owner=20|block=70|a.71=R-12
";

        public const string Key = "ACTIVATION-KEY-PLACEHOLDER";

        protected readonly string dir;
        protected readonly Form form;
        protected readonly DataGridView grid;
        protected readonly Label status;
        protected readonly dgvAttributesSpreadsheet sheet;
        protected readonly List<string> log = new List<string>();
        protected readonly Dictionary<string, string> logSum = new Dictionary<string, string>();

        /// <summary>
        /// The licence is activated once, before any spreadsheet is built.
        /// </summary>
        static SheetTest()
        {
            dgvAttributesSpreadsheet.Activate(Key);
        }

        protected SheetTest()
        {
            // Documents, drawing data and static settings outlive a test, so each test starts by
            // resetting them.
            CloseDocuments();
            DwgData.Clear();
            dgvAttributesSpreadsheet.columnWidths = "";
            dgvAttributesSpreadsheet.EditPositions = false;
            dgvAttributesSpreadsheet.EditDynProps = false;
            dgvAttributesSpreadsheet.Imperial = false;
            // A fresh folder per test keeps drawings of parallel or earlier runs apart.
            dir = Path.Combine(Path.GetTempPath(), "fenrotor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Stands for the new current drawing AutoCAD has at start.
            AcadApp.DocumentManager.Add("");
            form = new Form { Width = 1000, Height = 600 };
            grid = new DataGridView { Dock = DockStyle.Fill };
            status = new Label();
            form.Controls.Add(grid);
            form.Show();
            sheet = new dgvAttributesSpreadsheet(grid, new ProgressBar(), new Button());
            sheet.lbFilterStatus = status;
            // Collected so tests can assert on logged text and per-drawing summaries.
            sheet.Log += (text, critical) => log.Add(text);
            sheet.LogSumOnDrawing += (dwg, msg) => logSum[Path.GetFileName(dwg)] = msg;
            // Marks edited cells as the dialog would after each edit.
            grid.CellEndEdit += (s, e) => sheet.HighlightModifiedCells();
        }

        public void Dispose()
        {
            form.Close();
            DwgData.Clear();
            // Documents are closed before the folder is deleted, so no drawing in it is still open
            // when it is removed.
            CloseDocuments();
            Directory.Delete(dir, true);
        }

        private static void CloseDocuments()
        {
            foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in AcadApp.DocumentManager)
                doc.CloseAndDiscard();
        }

        /// <summary>
        /// Writes a drawing in the stand-in's text format and returns its path
        /// </summary>
        protected string Dwg(string name, string text = Plan)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        protected void Load(string wildcards, params string[] paths)
        {
            // The last argument is true here; MLeaderBlocksLoadReloadAndApply relies on the false
            // case listing no MLeader rows.
            sheet.Load(wildcards, paths.ToList(), false, false, false, true);
        }

        protected IEnumerable<DataGridViewRow> DataRows
        {
            // Row 0 is left out; only rows after it count as data rows.
            get { return grid.Rows.Cast<DataGridViewRow>().Where(r => r.Index > 0); }
        }

        protected DataGridViewRow Row(string handle, string dwgPath = null)
        {
            // Single throws on no match or several. Without dwgPath, the handle must be unique
            // across all loaded drawings.
            return DataRows.Single(r => r.Cells["*Handle Text"].Value.ToString() == handle
                && (dwgPath == null || r.Cells[1].Tag.ToString() == dwgPath));
        }

        protected string Text(string handle, string column)
        {
            return Row(handle).Cells[column].Value.ToString();
        }

        /// <summary>
        /// Types a value into a cell as a user does: begin edit, type, end edit
        /// </summary>
        protected void Edit(DataGridViewCell cell, string value)
        {
            grid.CurrentCell = cell;
            grid.BeginEdit(true);
            // If the cell does not enter edit mode, the value is left as it was and nothing
            // signals it.
            if (grid.IsCurrentCellInEditMode)
            {
                grid.EditingControl.Text = value;
                grid.EndEdit();
            }
        }

        /// <summary>
        /// Answers the next modal form that matches, as a user would, while the code under test shows it
        /// </summary>
        protected static Timer Answer(Func<Form, bool> match, Action<Form> answer)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && match(f));
                if (found != null)
                {
                    // Stopped before answering, so only the first matching form is handled. The
                    // caller disposes the timer.
                    timer.Stop();
                    answer(found);
                }
            };
            timer.Start();
            return timer;
        }

        protected static void Click(Form f, string button)
        {
            ((Button)f.Controls.Find(button, true)[0]).PerformClick();
        }

        /// <summary>
        /// The drawing's file as saved
        /// </summary>
        protected static string Saved(string path)
        {
            return File.ReadAllText(path);
        }
    }
}
