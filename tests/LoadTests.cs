using System.IO;
using System.Linq;
using Xunit;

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
            using (Answer(f => f.Text == BrimeBex.AcadAttributeCommons.MessageBoxTitle, f => f.Close()))
                Load("DOOR;WIN*", a, missing, b);

            Assert.Equal(6, DataRows.Count());
            Assert.Equal(new[] { "DOOR", "WINDOW" }, DataRows.Select(r => r.Cells["*Block Name"].Value.ToString()).Distinct().OrderBy(n => n));
            Assert.Equal("D-101", Row("110", a).Cells["TAG_NO"].Value);
            Assert.Equal("#N/A", DataRows.First(r => r.Cells["*Block Name"].Value.ToString() == "WINDOW").Cells["FIRE_RATING"].Value);
            Assert.Contains("Door number", grid.Columns["TAG_NO"].HeaderText);
            Assert.Equal("(Model)", Row("110", a).Cells["*Layout Name"].Value);
            Assert.Equal("a", Row("110", a).Cells["*Drawing Name"].Value);
            Assert.Equal("Not found", logSum["missing.dwg"]);
        }
    }
}
