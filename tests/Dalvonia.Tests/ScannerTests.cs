using System;
using System.Collections.Generic;
using System.IO;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    [Collection("SettingsFiles")]
    public class ScannerTests
    {
        private static string sMakeTree()
        {
            string sRoot = Path.Combine(Path.GetTempPath(), "DalvoniaScan_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(sRoot, "sub", "deep"));
            Directory.CreateDirectory(Path.Combine(sRoot, "skip"));
            File.WriteAllBytes(Path.Combine(sRoot, "a.txt"), new byte[100]);
            File.WriteAllBytes(Path.Combine(sRoot, "b.log"), new byte[200]);
            File.WriteAllBytes(Path.Combine(sRoot, "sub", "c.txt"), new byte[300]);
            File.WriteAllBytes(Path.Combine(sRoot, "sub", "big.txt"), new byte[5000]);
            File.WriteAllBytes(Path.Combine(sRoot, "sub", "deep", "e.txt"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(sRoot, "skip", "d.txt"), new byte[400]);
            return sRoot;
        }

        private static long nScan(string sRoot, Scanner.ScanOptions oOptions, out int nFiles)
        {
            Scanner.InitFilesList();
            Scanner oScanner = new Scanner();
            oScanner._actionProgress += delegate (DalvoniaErrorCodes eCode, Dictionary<string, string> dicInfo) { };
            long nSize = 0, nRealSize = 0;
            int nCount = 0, nConflicts = 0;
            oScanner.SearchDirectory(DataSelectionType.FilesFolders, new DirectoryInfo(sRoot + Path.DirectorySeparatorChar),
                ref nSize, ref nRealSize, ref nCount, ref nConflicts, oOptions);
            nFiles = nCount;
            return nSize;
        }

        [Fact]
        public void SearchDirectory_CountsLocalTreeWhenNonLocalDrivesAreNotAllowed()
        {
            string sRoot = sMakeTree();
            Scanner.ScanOptions oOptions = new Scanner.ScanOptions();
            oOptions.m_bAllowNonLocalDrives = false;
            int nFiles;

            Assert.Equal(9000, nScan(sRoot, oOptions, out nFiles));
            Assert.Equal(6, nFiles);
            Directory.Delete(sRoot, true);
        }

        [Fact]
        public void SearchDirectory_IncludeMaskAndExcludedFolder()
        {
            string sRoot = sMakeTree();
            Scanner.ScanOptions oOptions = new Scanner.ScanOptions();
            oOptions.CreateFileFilters("*.txt", null);
            Scanner.GlobalRuleObj oRule = new Scanner.GlobalRuleObj();
            oRule.Path = Path.Combine(sRoot, "skip");
            oRule.RuleType = Scanner.ExcludeRule.Folder;
            oOptions.AddGlobalRule(oRule);
            int nFiles;

            Assert.Equal(8400, nScan(sRoot, oOptions, out nFiles));
            Assert.Equal(4, nFiles);
            // removing the folder rule lets the folder in again
            oOptions.RemoveExcludedPath(oRule.Path, Scanner.ExcludeRule.Folder);
            Assert.Equal(8800, nScan(sRoot, oOptions, out nFiles));
            Assert.Equal(5, nFiles);
            Directory.Delete(sRoot, true);
        }

        [Fact]
        public void IncludeMaskOfAllExtensionsAcceptsEveryFile()
        {
            string sRoot = sMakeTree();
            Scanner.ScanOptions oOptions = new Scanner.ScanOptions();
            oOptions.CreateFileFilters("*.*", null);
            int nFiles = 0, nConflicts = 0;
            long nSize = 0, nRealSize = 0;
            Scanner.InitFilesList();
            Scanner oScanner = new Scanner();
            oScanner._actionProgress += delegate (DalvoniaErrorCodes eCode, Dictionary<string, string> dicInfo) { };
            oScanner.CheckFileInclusion(DataSelectionType.FilesFolders, Path.Combine(sRoot, "a.txt"), ref nSize, ref nRealSize, ref nFiles, ref nConflicts, oOptions);

            Assert.Equal(100, nSize);
            Assert.Equal(9000, nScan(sRoot, oOptions, out nFiles));
            // the same mask given as an include rule of the folder
            Scanner.GlobalRuleObj oRule = new Scanner.GlobalRuleObj();
            oRule.Path = sRoot;
            oRule.RuleType = Scanner.ExcludeRule.Folder;
            oRule.maskType = Scanner.MaskType.MaskInclude;
            oRule.UpdateMask("*.*");
            oOptions = new Scanner.ScanOptions();
            oOptions.AddGlobalRule(oRule);
            Assert.Equal(9000, nScan(sRoot, oOptions, out nFiles));
            Directory.Delete(sRoot, true);
        }

        [Fact]
        public void SearchDirectory_IncludeRuleMatchesUpperCaseExtension()
        {
            string sRoot = sMakeTree();
            File.WriteAllBytes(Path.Combine(sRoot, "F.TXT"), new byte[50]);
            Scanner.ScanOptions oOptions = new Scanner.ScanOptions();
            Scanner.GlobalRuleObj oRule = new Scanner.GlobalRuleObj();
            oRule.Path = sRoot;
            oRule.RuleType = Scanner.ExcludeRule.Folder;
            oRule.maskType = Scanner.MaskType.MaskInclude;
            oRule.UpdateMask("*.txt");
            oOptions.AddGlobalRule(oRule);
            int nFiles;

            Assert.Equal(8850, nScan(sRoot, oOptions, out nFiles));
            Directory.Delete(sRoot, true);
        }

        [Fact]
        public void CheckFileInclusion_UnchangedFileKeepsTheSizeCountedSoFar()
        {
            string sRoot = sMakeTree();
            string sFile = Path.Combine(sRoot, "a.txt");
            Scanner.InitFilesList();
            Scanner oScanner = new Scanner();
            oScanner._actionProgress += delegate (DalvoniaErrorCodes eCode, Dictionary<string, string> dicInfo) { };
            VersioningInfo oInfo = new VersioningInfo();
            oInfo.m_ModDate = new FileInfo(sFile).LastWriteTimeUtc;
            oScanner.m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo> { { HashGenerator.sComputeHashForString(sFile), oInfo } };
            long nSize = 500, nRealSize = 500;
            int nCount = 1, nConflicts = 0;

            oScanner.CheckFileInclusion(DataSelectionType.FilesFolders, sFile, ref nSize, ref nRealSize, ref nCount, ref nConflicts, null);
            Assert.Equal(500, nSize);
            Assert.Equal(600, nRealSize);
            Directory.Delete(sRoot, true);
        }

        [Fact]
        public void SearchDirectory_ExcludeMask()
        {
            string sRoot = sMakeTree();
            Scanner.ScanOptions oOptions = new Scanner.ScanOptions();
            oOptions.CreateFileFilters(null, "*.log");
            int nFiles;

            Assert.Equal(8800, nScan(sRoot, oOptions, out nFiles));
            Assert.Equal(5, nFiles);
            Directory.Delete(sRoot, true);
        }

        [Fact]
        public void SearchDirectory_DeepestSizeRuleWins()
        {
            string sRoot = sMakeTree();
            Scanner.ScanOptions oOptions = new Scanner.ScanOptions();
            oOptions.AddSizeRule(sRoot, 1000);
            oOptions.AddSizeRule(Path.Combine(sRoot, "sub"), 4000);
            int nFiles;

            // big.txt (5000) is over the folder's 1000 limit; e.txt (3000) is under sub's 4000.
            Assert.Equal(4000, nScan(sRoot, oOptions, out nFiles));
            Assert.Equal(5, nFiles);
            Directory.Delete(sRoot, true);
        }
    }
}
