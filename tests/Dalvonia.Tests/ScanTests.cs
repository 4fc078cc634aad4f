using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.Versioning;
using JalteTra;
using Xunit;

namespace Dalvonia.Tests
{
    [CollectionDefinition("ScanTests", DisableParallelization = true)]
    public class ScanTestsCollection
    {
    }

    /// <summary>
    /// The scan side of a backup run, wired as BackupScheduler wires it, in a job folder of its
    /// own: the Settings paths point at a temporary folder while these tests run (in the collection
    /// of the other tests that use them, so never beside them), and are put back afterwards.
    /// </summary>
    [Collection("SettingsFiles")]
    public class ScanTests : IDisposable
    {
        private readonly string m_sDir;
        private readonly DalvoniaPaths m_oPaths;
        private readonly List<Action> m_lstRestore = new List<Action>();

        public ScanTests()
        {
            m_sDir = Path.Combine(Path.GetTempPath(), "DalvoniaScan_" + Guid.NewGuid().ToString("N"));
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new Logger("ScanTests", new LogSettings());
            Settings oSettings = Settings.GetInstance();
            foreach (object oPart in new object[] { oSettings._DalvoniaPaths, oSettings._Configurations, oSettings._OnlineSettings })
                foreach (FieldInfo oField in oPart.GetType().GetFields())
                {
                    object oValue = oField.GetValue(oPart);
                    m_lstRestore.Add(() => oField.SetValue(oPart, oValue));
                }
            GlobalSettings oGlobal = CoreStaticMembers.oSettings;
            VersioningManager oVM = CoreStaticMembers.oVersioningManager;
            m_lstRestore.Add(() => { CoreStaticMembers.oSettings = oGlobal; CoreStaticMembers.oVersioningManager = oVM; });
            m_oPaths = oSettings._DalvoniaPaths;
            m_oPaths.JobFolder = sMakeDir("Job") + "/";
            m_oPaths.DataFolderPath = sMakeDir("Job/Data") + "/";
            m_oPaths.DBPath = m_oPaths.DataFolderPath + "Snapshots.db";
            m_oPaths.ConfigPath = m_oPaths.DataFolderPath + "Config.xml";
            m_oPaths.DataXMLPath = m_oPaths.DataFolderPath + "Data.xml";
            m_oPaths.PolicyXMLPath = m_oPaths.DataFolderPath + "Policy.xml";
            m_oPaths.AutoExcludeXMLPath = m_oPaths.AutoExcludeXMLPathEx = m_oPaths.FiltersPath = m_oPaths.DataFolderPath + "none.xml";
            m_oPaths.BackupCacheDirectory = sMakeDir("Job/BackupCache");
            m_oPaths.DeDupTempFolderPath = sMakeDir("Job/DeDupTemp");
            m_oPaths.ThumbsCacheFolderPath = sMakeDir("Job/Thumbs");
            m_oPaths.FoldersTempFolderPath = sMakeDir("Job/FoldersTemp");
            File.WriteAllText(m_oPaths.PolicyXMLPath, "<Policy><Extensions/></Policy>");
            oSettings._Configurations.AllowHiddenFiles = false;
            oSettings._Configurations.EnbaleHybridBackup = false;
            oSettings._Configurations.CacheFolder = string.Empty;
            oSettings._OnlineSettings.AllowNonLocalDrivesBackup = true;
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings();
            CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;
        }

        public void Dispose()
        {
            m_lstRestore.ForEach(a => a());
            Directory.Delete(m_sDir, true);
        }

        private string sMakeDir(string sName)
        {
            return Directory.CreateDirectory(Path.Combine(m_sDir, sName)).FullName;
        }

        private static string sWrite(string sDir, string sName, string sText)
        {
            Directory.CreateDirectory(sDir);
            string sPath = Path.Combine(sDir, sName);
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        private void vSelect(string sDataXml)
        {
            File.WriteAllText(m_oPaths.DataXMLPath, "<Data>" + sDataXml + "</Data>");
        }

        /// <summary>
        /// Records sPath in Snapshots.db as backed up, lSizeDelta bytes off its present size.
        /// </summary>
        private void vRecordBackedUp(string sPath, long lSizeDelta)
        {
            DBVersioningManager oVM = new DBVersioningManager(m_oPaths.DBPath, File.Exists(m_oPaths.DBPath));
            FileInfo fi = new FileInfo(sPath);
            Assert.True(oVM.AddItem(sPath, fi.LastWriteTimeUtc, fi.Length + lSizeDelta, 0));
            oVM.vTerminateDBVersioningManager();
        }

        private static DBVersioningManager oLoadVersioning(string sDBPath)
        {
            DBVersioningManager oVM = new DBVersioningManager(sDBPath, File.Exists(sDBPath));
            oVM.DeserializeFrom(sDBPath);
            oVM.WaitTillProcessingFinish();
            return oVM;
        }

        /// <summary>
        /// BackupScheduler's order: versioning DB, pending list, rules, merge; then the populator.
        /// </summary>
        private BackupList oRunScan()
        {
            CoreStaticMembers.oVersioningManager = oLoadVersioning(m_oPaths.DBPath);
            BackupList oList = new BackupList();
            DataXMLHandler oRules = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, oList);
            oRules.vGenerateRulesFromDataXMl();
            oRules.vReadAutoExcludeAndFiltersXMLz();
            Assert.True(oRules.MergeRules() > 0);
            FilesPopulator oPopulator = new FilesPopulator(oRules, oList);
            ManualResetEvent oDone = new ManualResetEvent(false);
            oPopulator.PopulatorCompletedEvent += n => oDone.Set();
            oPopulator.Start(true);
            Assert.True(oDone.WaitOne(60000));
            return oList;
        }

        [Fact]
        public void Scan_QueuesNewAndChangedFilesOfTheSelection_UnderItsRules()
        {
            string sRoot = sMakeDir("Docs");
            string sNew = sWrite(sRoot, "new.txt", "new");
            string sChanged = sWrite(sRoot, "changed.txt", "changed");
            string sSame = sWrite(sRoot, "same.txt", "same");
            sWrite(sRoot, "masked.tmp", "mask");
            sWrite(sRoot, ".hidden.txt", "hidden");
            sWrite(Path.Combine(sRoot, "Excluded"), "inside.txt", "excluded");
            vRecordBackedUp(sSame, 0);
            vRecordBackedUp(sChanged, 1);
            vSelect("<Item path=\"" + sRoot + "\" type=\"1\" masktype=\"1\" mask=\".tmp\"/>"
                + "<Item path=\"" + sRoot + "/Excluded\" type=\"1\" exclude=\"1\"/>");

            BackupList oList = oRunScan();

            string[] arrExpected = { sChanged, sNew };
            Assert.Equal(arrExpected, oList.lstGetCopyOfList().OrderBy(s => s));
            // walked: the three files the rules let through (the count starts again each scan)
            Assert.Equal(3, DataXMLHandler.nPopulatedCount);
            // the pending database holds the same list for the next run
            Assert.True(oList.DumpToDisk());
            BackupList oReloaded = new BackupList();
            Assert.True(oReloaded.LoadFromDisk(-1));
            Assert.Equal(arrExpected, oReloaded.lstGetCopyOfList().OrderBy(s => s));
        }

        [Fact]
        public void BackupList_AddsOncePerPath_AndForgetsRemovedFolders()
        {
            string sRoot = sMakeDir("List");
            BackupList oList = new BackupList();
            Assert.True(oList.AddEntry(new FileInfo(sWrite(sRoot, "a.txt", "a")), false, PendingReason.NotBackedUp));
            Assert.False(oList.AddEntry(new FileInfo(Path.Combine(sRoot, "A.TXT")), true, PendingReason.FailedUpload));
            oList.AddEntry(new FileInfo(sWrite(sRoot + "/S_b", "b.txt", "b")), false, PendingReason.NotBackedUp);
            oList.AddEntry(new FileInfo(sWrite(sRoot + "/Sxb", "c.txt", "c")), false, PendingReason.NotBackedUp);
            PendingReason enumReason;
            Assert.Equal(sRoot + "/a.txt", oList.FetchFirstWithReason(out enumReason).fsiFile.FullName);
            Assert.Equal(PendingReason.FailedUpload, enumReason);

            List<string> lstRemoved = new List<string>();
            oList.RemoveDirectoryListing(sRoot + "/S_b", ref lstRemoved);
            Assert.Equal(new[] { sRoot + "/S_b/b.txt" }, lstRemoved);
            long lMarker;
            bool bMore;
            Assert.Equal(new[] { sRoot + "/Sxb/c.txt", sRoot + "/a.txt" }, oList.SearchPendingEntries("", out lMarker, out bMore, 10, 0).Select(p => p.Path).OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(2, oList.GetCount());
        }

        [Fact]
        public void PendingDB_MaxHashOfAnEmptyListIsZero()
        {
            PendingDBManager oDB = new PendingDBManager(Path.Combine(m_oPaths.DataFolderPath, "Pending.db"));
            Assert.True(oDB.CreateDB());
            long lMax;
            Assert.True(oDB.GetMaxHash("", out lMax));
            Assert.Equal(0, lMax);
            oDB.DisconnectDB();
        }

        private static XmlDocument xdocSettings(params string[] arrNameValues)
        {
            XmlDocument xdoc = new XmlDocument();
            XmlElement xeSettings = (XmlElement)xdoc.AppendChild(xdoc.CreateElement("Root")).AppendChild(xdoc.CreateElement("Settings"));
            for (int i = 0; i < arrNameValues.Length; i += 2)
                xeSettings.AppendChild(xdoc.CreateElement(arrNameValues[i])).InnerText = arrNameValues[i + 1];
            return xdoc;
        }

        private static string sGsxml(string sPath, string sNode)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(sPath);
            return xdoc.SelectSingleNode("OnlineApi/GSXml/" + sNode).InnerText;
        }

        private static string sHash(string sPath, bool bEncrypted, string sPassword)
        {
            IBackupPlugin oHasher = new FilesHashGenerator();
            Assert.True(oHasher.bSetSettings(xdocSettings("CopyBufferSize", "1048576", "IsEncrypted", bEncrypted ? "True" : "False",
                "EncryptionPassWord", sPassword, "HasedEncryptionPassWord", sPassword)));
            bool bAborted;
            oHasher.vProcessFile(new FileInfo(sPath), "", false, out bAborted);
            return oHasher.Hash;
        }

        [Fact]
        public void HashPluginAndCopier_TurnAPendingFileIntoItsCacheCopyAndGsxml()
        {
            string sFile = sWrite(sMakeDir("Src"), "report.txt", "quarterly numbers");
            string sName = HashGenerator.sComputeHashForString(sFile) + ".txt";

            // the hash plugin, then the completion handler's GSXML in DeDupTemp
            IBackupPlugin oHasher = new FilesHashGenerator();
            oHasher.bSetSettings(xdocSettings("CopyBufferSize", "1048576", "IsEncrypted", "False", "EncryptionPassWord", "", "HasedEncryptionPassWord", ""));
            string sResult = null;
            oHasher.FileProcessingCompletedEvent += (s, e, b) => sResult = s + "|" + (int)e;
            bool bAborted;
            oHasher.vProcessFile(new FileInfo(sFile), "", false, out bAborted);
            Assert.Equal(sFile + "|0", sResult);
            Assert.Equal(64, oHasher.Hash.Length);
            string sDeDupGsxml = Path.Combine(m_oPaths.DeDupTempFolderPath, sName + ".gsxml");
            Assert.True(oHasher.bGenerateMetaDataFile(sDeDupGsxml, false, "", false));
            Assert.Equal(oHasher.Hash, sGsxml(sDeDupGsxml, "FileHash"));
            Assert.Equal(sFile, sGsxml(sDeDupGsxml, "CallbackPath"));
            // same content, another file: same hash; another password: another hash
            Assert.Equal(oHasher.Hash, sHash(sWrite(m_sDir, "copy.txt", "quarterly numbers"), false, ""));
            Assert.NotEqual(sHash(sFile, true, "a"), sHash(sFile, true, "b"));

            // the copier (the scheduler's compressor) puts the data and its GSXML in BackupCache
            IBackupPlugin oCopier = new FilesCopier();
            oCopier.bSetSettings(xdocSettings("CopyBufferSize", "65536", "DestinationFolderPath", m_oPaths.BackupCacheDirectory,
                "PreserveSourceFileName", "False", "IsEncrypted", "False", "CompressionLevel", "0", "EncryptionPassWord", "", "DiskSpaceLimit", "104857600"));
            oCopier.ReportedProgressEvent += (s, d, w) => { };
            sResult = null;
            oCopier.FileProcessingCompletedEvent += (s, e, b) => sResult = s + "|" + (int)e;
            string sCopy = oCopier.vProcessFile(new FileInfo(sFile), Path.GetFileNameWithoutExtension(sName), true, out bAborted);
            Assert.Equal(Path.Combine(m_oPaths.BackupCacheDirectory, sName), sCopy);
            Assert.Equal("quarterly numbers", File.ReadAllText(sCopy));
            Assert.Equal(sFile, sGsxml(sCopy + ".gsxml", "CallbackPath"));
            Assert.Equal(sFile + "|0", sResult);
        }

        [Fact]
        public void Versioning_RecordsBackedUpFiles_AndReportsDeletedAndRenamedOnes()
        {
            string sRoot = sMakeDir("Docs");
            string sKept = sWrite(sRoot, "kept.txt", "kept");
            string sGone = sWrite(sRoot, "gone:1.txt", "gone");
            string sOld = sWrite(Path.Combine(sRoot, "Old"), "moved.txt", "moved");
            foreach (string sPath in new[] { sKept, sGone, sOld })
                vRecordBackedUp(sPath, 0);
            string sNew = Path.Combine(sMakeDir("Docs/New"), "moved.txt");
            File.Delete(sGone);
            File.Move(sOld, sNew);
            vSelect("<Item path=\"" + sRoot + "\" type=\"1\"/>");

            BackupList oList = oRunScan();
            VersioningManager oVM = CoreStaticMembers.oVersioningManager;
            Assert.False(oVM.IsBackupNeeded(sKept));
            Assert.Equal(new[] { sNew }, oList.lstGetCopyOfList());

            List<RenamedPath> lstRenamed = new RenamedFilesDetector().lstGetRenamedFilesList(oVM.GetDeletedItems(), oList);
            Assert.Equal(new[] { sOld + ">" + sNew }, lstRenamed.Select(r => r.sOldFilePath + ">" + r.sNewFilePath));
            Assert.Equal(0, oList.GetCount());
            oVM.HandleRenamedItems(lstRenamed);
            Assert.Equal(new[] { sGone }, oVM.HandleDeletedItems().Select(d => d.sFilePath));
            Assert.False(((DBVersioningManager)oVM).IsBackedup(sGone));

            DBVersioningManager oReloaded = oLoadVersioning(m_oPaths.DBPath);
            Assert.True(oReloaded.IsBackedup(sNew));
            Assert.False(oReloaded.IsBackedup(sOld));
            Assert.False(oReloaded.IsBackedup(sGone));
            Assert.True(oReloaded.IsBackedup(sKept));
        }

        [Fact]
        public void Versioning_RenameOntoABackedUpName_ReplacesItsRecord_AndTheNextRenameIsHandled()
        {
            string sRoot = sMakeDir("Docs");
            string sSrc = sWrite(sRoot, "src.txt", "src");
            string sTaken = sWrite(sRoot, "taken.txt", "taken");
            string sOther = sWrite(sRoot, "other.txt", "other");
            foreach (string sPath in new[] { sSrc, sTaken, sOther })
                vRecordBackedUp(sPath, 0);
            string sOtherNew = Path.Combine(sRoot, "other2.txt");
            File.Delete(sTaken);
            File.Move(sSrc, sTaken);
            File.Move(sOther, sOtherNew);

            oLoadVersioning(m_oPaths.DBPath).HandleRenamedItems(new List<RenamedPath> {
                new RenamedPath { sOldFilePath = sSrc, sNewFilePath = sTaken },
                new RenamedPath { sOldFilePath = sOther, sNewFilePath = sOtherNew } });

            DBVersioningManager oReloaded = oLoadVersioning(m_oPaths.DBPath);
            Assert.False(oReloaded.IsBackedup(sSrc));
            Assert.False(oReloaded.IsBackedup(sOther));
            Assert.True(oReloaded.IsBackedup(sOtherNew));
        }

        [Fact]
        public void Versioning_DeletedFolderForgetsItsBackedUpChildren()
        {
            string sDir = sMakeDir("Docs/Sub");
            string sChild = sWrite(sDir, "child.txt", "child");
            DBVersioningManager oVM = new DBVersioningManager(m_oPaths.DBPath, false);
            Assert.True(oVM.AddItem(sDir, DateTime.UtcNow, 0, 0));
            Assert.True(oVM.AddItem(sChild, DateTime.UtcNow, 5, 0));
            Directory.Delete(sDir, true);

            Assert.NotNull(oVM.HandleDeletedFolderItems(sDir, false));
            Assert.False(oVM.IsBackedup(sChild));
            Assert.False(oLoadVersioning(m_oPaths.DBPath).IsBackedup(sChild));
        }

        [Fact]
        public void Versioning_SerializesTheSnapshotIntoAnotherDatabaseFile()
        {
            string sFile = sWrite(sMakeDir("Docs"), "a.txt", "a");
            string sExport = Path.Combine(m_oPaths.DataFolderPath, "Export.db");
            new DBVersioningManager(sExport, false).vTerminateDBVersioningManager();
            DBVersioningManager oVM = new DBVersioningManager(m_oPaths.DBPath, false);
            Assert.True(oVM.AddItem(sFile, DateTime.UtcNow, 1, 0));
            oVM.SerializeInto(sExport);
            oVM.WaitTillProcessingFinish();
            oVM.DeserializeFrom(m_oPaths.DBPath);
            oVM.WaitTillProcessingFinish();
            Assert.Equal(new[] { sFile }, oVM.GetDeletedItems().Select(d => d.sFilePath));
            oVM.vTerminateDBVersioningManager();

            Assert.True(oLoadVersioning(sExport).IsBackedup(sFile));
        }
    }
}
