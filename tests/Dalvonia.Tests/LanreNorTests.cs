using System;
using System.IO;
using System.Text.RegularExpressions;
using LanreNor;
using LanreNor.DataSelectionScaner;
using LanviTo.OCR;
using Xunit;

namespace Dalvonia.Tests
{
    public class LanreNorTests
    {
        /// <summary>
        /// Writes Data.xml into a fresh temp folder. The "D/" prefixes are replaced by that folder,
        /// so the items name real paths of the test. Returns the file path and gives the folder
        /// through sDir.
        /// </summary>
        private static string sWriteDataXml(out string sDir)
        {
            sDir = Path.Combine(Path.GetTempPath(), "DalvoniaData_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            string sPath = Path.Combine(sDir, "Data.xml");
            File.WriteAllText(sPath, ("<Data>"
                + "<Item path='D/cold' type='1' includeSub='1' IsColdStorage='1'/>"
                + "<Item path='D/cold/keep/' type='1' includeSub='1' masktype='0' mask='*.PDF;'/>"
                + "<Item path='D/cold/one.txt' type='0'/>"
                + "<Item path='D/cold/two/' type='1' includeSub='1' masktype='0' mask='*.txt; *.PDF'/>"
                + "<Item path='D/file.doc' type='0' IsColdStorage='1'/>"
                + "<Item path='D/gone/' type='1' exclude='1' IsColdStorage='1'/>"
                + "<Item path='D/Scans' type='1' ocr='1' lang='5'/>"
                + "<Item path='D/page.tif' type='0' ocr='1' lang='6'/>"
                + "</Data>").Replace("D/", sDir + "/"));
            return sPath;
        }

        [Fact]
        public void ColdStorageValidator_DecidesFromDataXml()
        {
            string sDir;
            ColdStorageValidator oValidator = new ColdStorageValidator(sWriteDataXml(out sDir));

            // A more specific item overrides the cold folder. The keep/ mask "*.PDF" takes b.pdf
            // out whatever its case. The file item one.txt without IsColdStorage takes that file
            // out. The two/ mask "*.txt; *.PDF" is matched after trimming.
            Assert.True(oValidator.IsColdStorageFile(sDir + "/cold/a.txt"));
            Assert.True(oValidator.IsColdStorageFile(sDir + "/cold/keep/b.doc"));
            Assert.False(oValidator.IsColdStorageFile(sDir + "/cold/keep/b.pdf"));
            Assert.False(oValidator.IsColdStorageFile(sDir + "/cold/one.txt"));
            Assert.False(oValidator.IsColdStorageFile(sDir + "/cold/two/b.pdf"));
            Assert.True(oValidator.IsColdStorageFile(sDir + "/file.doc"));
            // An exclude item wins even though it also carries IsColdStorage.
            Assert.False(oValidator.IsColdStorageFile(sDir + "/gone/c.txt"));
            Assert.False(oValidator.IsColdStorageFile(sDir + "/other.txt"));
            // A Data.xml that does not exist makes every file non-cold, without an exception.
            Assert.False(new ColdStorageValidator(sDir + "/missing.xml").IsColdStorageFile(sDir + "/file.doc"));
        }

        [Fact]
        public void WildcardListToRegEx_TrimsItems_AndSkipsEmptyOnes()
        {
            // The empty entry between ";;" must be skipped, and " *.log" is matched only after its
            // leading space is trimmed.
            Regex oMask = new Regex(RegexMaker.ConvertWildCardsToRegEx("*.txt;; *.log"));

            Assert.True(oMask.IsMatch("b.log"));
            Assert.False(oMask.IsMatch("a.doc"));
        }

        [Fact]
        public void OCRValidator_DecidesFromDataXml()
        {
            string sDir;
            OCRValidator oValidator = new OCRValidator(sWriteDataXml(out sDir));
            Languages.LanguagesEnum eLanguage;

            // "SCANS" against the item "Scans" shows folder items match regardless of case; lang 5
            // comes back as English and lang 6 as Spanish.
            Assert.True(oValidator.ISOCRFile(sDir + "/SCANS/p1.png", out eLanguage));
            Assert.Equal(Languages.LanguagesEnum.English, eLanguage);
            Assert.True(oValidator.ISOCRFile(sDir + "/page.tif", out eLanguage));
            Assert.Equal(Languages.LanguagesEnum.Spanish, eLanguage);
            // A file with no OCR item gives false and sets the language to Unknown.
            Assert.False(oValidator.ISOCRFile(sDir + "/cold/a.txt", out eLanguage));
            Assert.Equal(Languages.LanguagesEnum.Unknown, eLanguage);
        }
    }
}
