using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using Dalvonia.Versioning;
using DalvoniaServer;
using JalteTra;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Whole backup runs through BackupScheduler.InitializeAndStartBackup against the stand-in
    /// server, with the job folder under a temporary XDG_CONFIG_HOME and a temporary selection.
    /// </summary>
    [Collection("SettingsFiles")]
    public class BackupRunTests : IDisposable
    {
        private const string sEmail = "user@example.com";
        private const string sPassword = "secret";
        private const string sGuid = "0F1E2D3C4B5A69788796A5B4C3D2E1F0";
        private readonly string m_sDir;
        private readonly string m_sDocs;
        private readonly OnlineServer m_oServer = new OnlineServer();
        private readonly BackupScheduler m_oScheduler;
        private readonly AutoResetEvent m_oRunComplete = new AutoResetEvent(false);

        public BackupRunTests()
        {
            m_sDir = Path.Combine(Path.GetTempPath(), "DalvoniaRun_" + Guid.NewGuid().ToString("N"));
            m_sDocs = Directory.CreateDirectory(Path.Combine(m_sDir, "Docs")).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_sDir, "config"));
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new Logger("BackupRunTests", new LogSettings());
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int nPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            m_oServer.Start(nPort, Path.Combine(m_sDir, "store"), sEmail + ":" + sPassword);

            // The scheduler reloads Features.xml: every job path now lies under m_sDir.
            m_oScheduler = new BackupScheduler();
            Settings oSettings = Settings.GetInstance();
            DalvoniaPaths oPaths = oSettings._DalvoniaPaths;
            Assert.StartsWith(m_sDir, oPaths.JobFolder);
            Directory.CreateDirectory(oPaths.DataFolderPath);
            Assert.True(oSettings.LoadOnlineSettings(sEmail, sPassword, sGuid, "TestMachine", "tester", null));
            oSettings._Configurations.OnlineServiceURL = m_oServer.sUrl;
            oSettings.SaveConfig();
            File.WriteAllText(oPaths.PolicyXMLPath, "<Policy><Data><CustomItems><item>" + m_sDocs + "/</item></CustomItems></Data><Extensions/></Policy>");
            File.WriteAllText(oPaths.RulesXMLPath, "<Rulesxml><Root><SharingViolation/></Root></Rulesxml>");
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings();
            m_oScheduler._actionComplete += (enumCode, dicParams) => m_oRunComplete.Set();
            // The scheduler raises these without a check, as Program.Main and the UI façade subscribe them.
            m_oScheduler._actionError += (enumCode, dicParams) => { };
            m_oScheduler._SendBackupProgress += oProgress => { };
            m_oScheduler._SendUIStatus += oStatus => { };
        }

        public void Dispose()
        {
            m_oScheduler.StopCurrentBackup(false);
            m_oServer.Stop();
        }

        private string sWrite(string sName, string sText)
        {
            string sPath = Path.Combine(m_sDocs, sName);
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        /// <summary>
        /// The server's record of a local file (the client sends its own form of the path).
        /// </summary>
        private ServerStore.FileRecord oStored(string sLocalPath)
        {
            string sTail = ServerStore.sNormalize(sLocalPath);
            return m_oServer.oStore.lstAllRecords(sGuid).FirstOrDefault(r => ServerStore.sNormalize(r.sPath).EndsWith(sTail));
        }

        private string sStoredText(string sLocalPath)
        {
            ServerStore.FileRecord oRecord = oStored(sLocalPath);
            return oRecord == null ? null : File.ReadAllText(m_oServer.oStore.sGetStoredFile(sGuid, oRecord.sPath));
        }

        private static bool bWaitFor(Func<bool> fnDone, int nSeconds)
        {
            for (DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds); DateTime.Now < dtEnd; Thread.Sleep(250))
            {
                if (fnDone())
                    return true;
            }
            return fnDone();
        }

        private void vRun()
        {
            m_oRunComplete.Reset();
            m_oScheduler.InitializeAndStartBackup(ScanType.Reset, true);
            Assert.True(m_oRunComplete.WaitOne(120000), "the run did not complete");
        }

        [Fact]
        public void Run_UploadsTheSelection_AndASecondRunOnlyTheChangedFile()
        {
            string sSame = sWrite("same.txt", "unchanged text");
            string sChanged = sWrite("changed.txt", "first text");
            vRun();
            Assert.Equal("unchanged text", sStoredText(sSame));
            Assert.Equal("first text", sStoredText(sChanged));

            File.WriteAllText(sChanged, "second, longer text");
            vRun();
            Assert.True(bWaitFor(() => sStoredText(sChanged) == "second, longer text", 30));
            Assert.Equal(2, oStored(sChanged).nVersion);
            Assert.Equal(1, oStored(sSame).nVersion);

            // Snapshots.db holds both files as backed up
            m_oScheduler.StopCurrentBackup(false);
            DBVersioningManager oVM = new DBVersioningManager(Settings.GetInstance()._DalvoniaPaths.DBPath, true);
            oVM.DeserializeFrom(Settings.GetInstance()._DalvoniaPaths.DBPath);
            oVM.WaitTillProcessingFinish();
            Assert.False(oVM.IsBackupNeeded(sSame));
            Assert.False(oVM.IsBackupNeeded(sChanged));
            oVM.vTerminateDBVersioningManager();
        }

        [Fact]
        public void Run_InIntelliMode_MakesAnEmptyFolderInTheStore()
        {
            // Empty folders are backed up in Intelli mode, which a branded (encrypted) features file turns on.
            string sEncPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.FeaturesNameEnc);
            string sFeatures = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Features.xml"));
            Assert.True(Settings.SaveSecureFile(sEncPath, Settings.GetInstance()._FK, sFeatures.Replace("\"IntelligentArchive\" value=\"0\"", "\"IntelligentArchive\" value=\"1\"")));
            try
            {
                Assert.True(Settings.GetInstance().LoadFeaturesXML());
                string sEmpty = Directory.CreateDirectory(Path.Combine(m_sDocs, "empty")).FullName;
                vRun();
                Assert.True(bWaitFor(() => m_oServer.oStore.bFolderExists(sGuid, "0/" + sEmpty), 30), "the empty folder was not made");
            }
            finally
            {
                File.Delete(sEncPath);
                Settings.GetInstance().LoadFeaturesXML();
            }
        }

        [Fact]
        public void Watcher_DeletedFileIsPurged_AndRenamedFileIsRenamedOnTheServer()
        {
            string sDeleted = sWrite("deleted.txt", "to be deleted");
            string sOld = sWrite("old.txt", "to be renamed");
            vRun();
            Assert.NotNull(oStored(sDeleted));

            File.Delete(sDeleted);
            string sNew = Path.Combine(m_sDocs, "new.txt");
            File.Move(sOld, sNew);
            Assert.True(bWaitFor(() => oStored(sDeleted) == null, 30), "the deleted file was not purged");
            Assert.True(bWaitFor(() => sStoredText(sNew) == "to be renamed" && oStored(sOld) == null, 30), "the file was not renamed");
        }

        [Fact]
        public void Pause_HoldsTheRun_ResumeFinishesIt_StopEndsIt()
        {
            List<string> lstFiles = Enumerable.Range(0, 40).Select(i => sWrite("file" + i + ".txt", "content " + i)).ToList();
            m_oScheduler.InitializeAndStartBackup(ScanType.Reset, true);
            m_oScheduler.PauseCurrentBackup();
            Thread.Sleep(3000);
            int nStoredWhilePaused = lstFiles.Count(s => oStored(s) != null);
            Thread.Sleep(3000);
            Assert.Equal(nStoredWhilePaused, lstFiles.Count(s => oStored(s) != null));
            Assert.True(nStoredWhilePaused < lstFiles.Count);

            m_oScheduler.ResumeCurrentBackup();
            Assert.True(m_oRunComplete.WaitOne(120000), "the resumed run did not complete");
            Assert.All(lstFiles, s => Assert.Equal("content " + lstFiles.IndexOf(s), sStoredText(s)));

            m_oScheduler.StopCurrentBackup(false);
            Assert.NotEqual(BackupManagerStatus.Running, m_oScheduler.GetBackupManagerStatus());
            string sAfterStop = sWrite("afterstop.txt", "not backed up");
            Thread.Sleep(7000);
            Assert.Null(oStored(sAfterStop));
        }

        [Fact]
        public void ManualRescan_WhenUnsubscribed_EndsWithoutAScan()
        {
            Settings.ActivationState enumState = Settings.GetInstance()._State;
            Settings.GetInstance()._State = Settings.ActivationState.Unsubscribed;
            try
            {
                Thread oRescan = new Thread(m_oScheduler.vStartManualWatcherNow) { IsBackground = true };
                oRescan.Start();
                Assert.True(oRescan.Join(10000), "the rescan waits for an initialization that never comes");
                Assert.False(m_oScheduler.IsBackupInitialized());
            }
            finally
            {
                Settings.GetInstance()._State = enumState;
            }
        }
    }
}
