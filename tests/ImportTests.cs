/*
 * Imports table rows into loaded drawings through ImportData and checks what the grid, the log,
 * the closing message and the applied drawing show. Each row holds a handle, drawing name, path,
 * layout and block name, followed by value columns. A header is a tag, a *position, or a #dynamic
 * property, and any text after a newline in it is ignored for matching. #N/A cells leave the
 * attribute unchanged.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrimeBex;
using Xunit;

namespace FENROTOR.Tests
{
    public class ImportTests : SheetTest
    {
        /// <summary>
        /// Imports the rows and returns the text of the message box that ImportData shows at the
        /// end, read from its private msgbox_text field before the box is closed.
        /// </summary>
        private string Import(List<string> dwgs, List<string> headers, params string[][] rows)
        {
            string text = null;
            using (Answer(f => f.Text == AcadAttributeCommons.MessageBoxTitle, f =>
            {
                text = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                f.Close();
            }))
                sheet.ImportData(dwgs, rows.Select(r => r.ToList()).ToList(), headers);
            return text;
        }

        [Fact]
        public void ImportsMatchedRowsAndReportsTheOthers()
        {
            string a = Dwg("a.dwg");
            // Only the first five headers have other names in the next test, so their wording does
            // not matter. COLOR matches no attribute of DOOR.
            var headers = new List<string> { "Handle", "Drawing", "Path", "Layout", "Block Name", "TAG_NO\nDoor number", "FIRE_RATING", "COLOR" };
            string msg = Import(new List<string> { a }, headers,
                new[] { "110", "a", a, "(Model)", "DOOR", "D-999", "EI90", "red" },
                new[] { "FFF", "a", a, "(Model)", "DOOR", "D-1", "EI30", "#N/A" },
                new[] { "130", "a", a, "(Model)", "DOOR", "W-1", "#N/A", "#N/A" });

            Assert.Equal("D-999", Text("110", "TAG_NO"));
            // The imported value counts as an edit and is highlighted like a hand edit.
            Assert.Equal(Color.Yellow, Row("110").Cells["FIRE_RATING"].Style.BackColor);
            Assert.Contains(log, l => l.Contains("Handle = FFF"));
            Assert.Contains(log, l => l.Contains("not found in block: COLOR"));
            Assert.Contains("3 ; ", msg);
            // Row numbers count the header as row 1, so row 4 is handle 130. That reference is not
            // a DOOR, its row is rejected and W-201 stays.
            Assert.Contains("DOOR - row 4", msg);
            Assert.Contains("COLOR", msg);
            using (Answer(f => f.Text == "Select An Option", f => Click(f, "cmdApplyAll")))
                Assert.True(sheet.Apply());
            Assert.Contains("ATTRIB|h=111|owner=110|tag=TAG_NO|text=D-999|", Saved(a));
            Assert.Contains("ATTRIB|h=112|owner=110|tag=FIRE_RATING|text=EI90|", Saved(a));
            Assert.Contains("ATTRIB|h=131|owner=130|tag=TAG_NO|text=W-201|", Saved(a));
        }

        [Fact]
        public void ImportsPositionsDynamicPropertiesAndMLeadersAndRejectsUnloadedDrawings()
        {
            string a = Dwg("a.dwg");
            string other = Dwg("other.dwg");
            var headers = new List<string> { "H", "D", "P", "L", "B", "*Position X", "#Width\n(Dynamic Property)", "ROOM\nPrompt: Room number" };
            // Only a is passed as loaded, so the row naming other.dwg is rejected and that file is
            // never written.
            string msg = Import(new List<string> { a }, headers,
                new[] { "140", "a", a, "(Model)", "DYN_DOOR", "310", "1000", "#N/A" },
                new[] { "150", "a", a, "(Model)", "MLeader | TAG_BUBBLE", "#N/A", "#N/A", "R-99" },
                new[] { "110", "other", other, "(Model)", "DOOR", "1", "#N/A", "#N/A" });

            Assert.Contains(log, l => l == "Error when load Drawing: " + other);
            Assert.Contains("2 block(s) in Excel data found.", log);
            Assert.Contains("4 ; ", msg);
            using (Answer(f => f.Text == "Select An Option", f => Click(f, "cmdApplyAll")))
                Assert.True(sheet.Apply());
            // Only Width was given, so the dynamic property Type keeps Single.
            Assert.Contains("INSERT|h=140|owner=20|block=62|pos=310,0,0|p.Width=1000|p.Type=Single", Saved(a));
            // The MLeader row is matched by its "MLeader | TAG_BUBBLE" block name and writes the
            // attribute of definition 71.
            Assert.Contains("MLEADER|h=150|owner=20|block=70|a.71=R-99", Saved(a));
            Assert.Equal(Plan, Saved(other));
        }
    }
}
