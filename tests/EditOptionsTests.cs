/*
 * Checks the position and dynamic-property columns and the text forms of lengths. The first test
 * switches the static edit options on, so the ~* position and ~# dynamic-property columns appear
 * and lengths show in feet and inches. It then applies edits of both kinds. The second test checks
 * feet-and-inch text in both directions and decimal output under the static Precision, which it
 * restores at the end.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BrimeBex;
using Toolbox;
using Xunit;

namespace FENROTOR.Tests
{
    public class EditOptionsTests : SheetTest
    {
        /// <summary>
        /// Opens the list editor of a cell, records the item preselected in lstItems, selects the
        /// given item and presses cmdOK. The recorded item is returned, so the test can check that
        /// the current value was preselected.
        /// </summary>
        private object Pick(DataGridViewCell cell, object item)
        {
            object shown = null;
            using (Answer(f => f.Controls.Find("lstItems", true).Length > 0, f =>
            {
                var list = (ListBox)f.Controls.Find("lstItems", true)[0];
                shown = list.SelectedItem;
                list.SelectedItem = item;
                Click(f, "cmdOK");
            }))
                Edit(cell, null);
            return shown;
        }

        [Fact]
        public void EditsPositionsAndDynamicPropertiesInImperial()
        {
            string a = Dwg("a.dwg");
            Load("DOOR;DYN_DOOR", a);
            // Position columns are loaded but hidden until EditPositions is set; in decimal form
            // 30.5 stays "30.5".
            Assert.False(grid.Columns["~*POSITION X"].Visible);
            Assert.Equal("30.5", Text("110", "~*POSITION X"));

            dgvAttributesSpreadsheet.EditPositions = dgvAttributesSpreadsheet.EditDynProps = dgvAttributesSpreadsheet.Imperial = true;
            // The three static flags take effect on this grid only once UpdateEditOptions is
            // called.
            sheet.UpdateEditOptions(true, true, false);
            Assert.True(new[] { "~*POSITION X", "~#WIDTH", "~#TYPE" }.All(c => grid.Columns[c].Visible));
            // 30.5 inches is 2 feet and 6 1/2 inches.
            Assert.Equal("2' - 6 1/2\"", Text("110", "~*POSITION X"));

            // 2' 8" is 32 inches, written below as pos=32,0,0.
            Edit(Row("110").Cells["~*POSITION X"], "2' - 8\"");
            Assert.Equal(900.0, Pick(Row("140").Cells["~#WIDTH"], 1000.0));
            Assert.Equal("Single", Pick(Row("140").Cells["~#TYPE"], "Double"));
            Assert.Equal("Double", Text("140", "~#TYPE"));
            using (Answer(f => f.Text == "Select An Option", f => Click(f, "cmdApplyAll")))
                Assert.True(sheet.Apply());

            string saved = Saved(a);
            Assert.Contains("INSERT|h=110|owner=20|block=40|pos=32,0,0", saved);
            // The attribute moves with its reference by 32 - 30.5 = 1.5.
            Assert.Contains("ATTRIB|h=111|owner=110|tag=TAG_NO|text=D-101|pos=1.5,0,0", saved);
            Assert.Contains("p.Width=1000", saved);
            Assert.Contains("p.Type=Double", saved);
        }

        [Fact]
        public void FeetInchesReadBackAndMetricPrecision()
        {
            bool err = true;
            // Each tuple holds a value, a flag for spaces around the dash, the tolerance flag, the
            // expected text and the value read back. 143.99 with tolerance becomes 12'-0" and
            // reads back as 144. 11.99 without it shows 11 15/16" and reads back as 11.9375. Below
            // a foot there is no feet part.
            foreach (var (v, space, tol, text, back) in new[] { (30.5, true, true, "2' - 6 1/2\"", 30.5),
                (-12.1875, false, true, "-1'-0 3/16\"", -12.1875), (143.99, false, true, "12'-0\"", 144), (11.99, false, false, "11 15/16\"", 11.9375) })
            {
                Assert.Equal(text, Commons4.LengthToArchitecture(v, true, space, 16, tol));
                Assert.Equal(back, Commons4.ValX(text, ref err));
                Assert.False(err);
            }
            // ValX also reads a dash form without foot and inch marks: 2 feet 6 1/2 inches is
            // 30.5.
            Assert.Equal(30.5, Commons4.ValX("2-6 1/2", ref err));
            // Unreadable text gives 0 and sets err.
            Assert.Equal(0, Commons4.ValX("abc", ref err));
            Assert.True(err);

            // Precision is static, so the finally block puts the old value back for other tests.
            string old = dgvAttributesSpreadsheet.Precision;
            try
            {
                Assert.Equal("0.333333333", dgvAttributesSpreadsheet.ValueToString(1.0 / 3));
                dgvAttributesSpreadsheet.Precision = "0.001";
                Assert.Equal("0.333", dgvAttributesSpreadsheet.ValueToString(1.0 / 3));
                // Trailing zeros are not padded: 30.5 stays "30.5" under 0.001.
                Assert.Equal("30.5", dgvAttributesSpreadsheet.ValueToString(30.5));
                dgvAttributesSpreadsheet.Precision = "0.01";
                // -2.126 rounds to -2.13 at 0.01.
                Assert.Equal("-2.13", dgvAttributesSpreadsheet.ValueToString(-2.126));
            }
            finally
            {
                dgvAttributesSpreadsheet.Precision = old;
            }
        }
    }
}
