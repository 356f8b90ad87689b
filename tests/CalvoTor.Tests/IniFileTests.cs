/*
 * Writes three values through IniFileHandling and reads them back from the same file, then checks
 * a missing key, a missing file and the exact text written.
 */
using System.IO;
using Xunit;

namespace CalvoTor.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void WrittenValuesAreReadBackAndMissingKeysGiveEmpty()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // the code writes Windows paths: the stand-in takes backslashes as separators
            IniFileHandling ini = new IniFileHandling(folder + @"\CalvoTor.ini");
            ini.WriteValue("CalvoTor", "AlternativeConfigFileName", "first.xml");
            ini.WriteValue("Other", "Key", "x");
            // Section names match regardless of case: this write replaces the value in the
            // existing section, as the final file text shows, instead of adding a third section.
            ini.WriteValue("calvotor", "AlternativeConfigFileName", "other.xml");

            Assert.Equal("other.xml", ini.ReadValue("CalvoTor", "AlternativeConfigFileName"));
            Assert.Equal("x", ini.ReadValue("Other", "Key"));
            Assert.Equal("", ini.ReadValue("CalvoTor", "Missing"));
            Assert.Equal("", new IniFileHandling(folder + @"\none.ini").ReadValue("CalvoTor", "AlternativeConfigFileName"));
            Assert.Equal("[CalvoTor]\nAlternativeConfigFileName=other.xml\n[Other]\nKey=x\n", File.ReadAllText(Path.Combine(folder, "CalvoTor.ini")));
        }
    }
}
