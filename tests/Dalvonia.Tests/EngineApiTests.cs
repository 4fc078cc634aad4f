using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DeltaManagers;
using Dalvonia.LogsManager;
using DalvoniaServer;
using JalteTra;
using LanreNor;
using Platforms;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The in-process API of the desktop UI (DalvoniaBackupManager and the classes only the UI
    /// creates), called as the UI calls it, against the stand-in server; the job folder lies under
    /// a temporary XDG_CONFIG_HOME.
    /// </summary>
    [Collection("SettingsFiles")]
    public class EngineApiTests : IDisposable
    {
        private const string sEmail = "user@example.com";
        private const string sPassword = "secret";
        private const string sGuid = "0F1E2D3C4B5A69788796A5B4C3D2E1F0";
        private readonly string m_sDir;
        private readonly string m_sDocs;
        private readonly OnlineServer m_oServer = new OnlineServer();
        private readonly DalvoniaBackupManager m_oManager;
        private string m_sGuid = sGuid;
        private readonly AutoResetEvent m_oRunComplete = new AutoResetEvent(false);
        private readonly Settings m_oSettings = Settings.GetInstance();
        private readonly string m_sOldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private DalvoniaPaths m_oPaths { get { return m_oSettings._DalvoniaPaths; } }

        public EngineApiTests()
        {
            m_sDir = Path.Combine(Path.GetTempPath(), "DalvoniaApi_" + Guid.NewGuid().ToString("N"));
            m_sDocs = Directory.CreateDirectory(Path.Combine(m_sDir, "Docs")).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_sDir, "config"));
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new Logger("EngineApiTests", new LogSettings());
            if (Platform.ologger == null)
                Platform.ologger = CoreStaticMembers.ologger;
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int nPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            m_oServer.Start(nPort, Path.Combine(m_sDir, "store"), sEmail + ":" + sPassword);

            // The manager's scheduler reloads Features.xml: every job path now lies under m_sDir.
            m_oManager = new DalvoniaBackupManager();
            Assert.StartsWith(m_sDir, m_oPaths.JobFolder);
            Directory.CreateDirectory(m_oPaths.DataFolderPath);
            Directory.CreateDirectory(m_oPaths.LogsFolder);
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings();
            m_oSettings._Configurations.OnlineServiceURL = m_oServer.sUrl;
            m_oSettings._Configurations.EnableBackupInterval = true;
            m_oSettings._Configurations.EnbaleHybridBackup = false;
            m_oSettings.Servers.Clear();
            m_oSettings.Servers.Add(0, new ServerInfo { ServerURL = m_oServer.sUrl, SourceID = "0" });
            vWriteSelection();
            m_oManager._actionComplete += (enumCode, dicParams) => m_oRunComplete.Set();
            m_oManager._actionError += (enumCode, dicParams) => { };
            m_oManager._actionProgress += (enumCode, dicParams) => { };
        }

        /// <summary>The selection is the Docs folder (activation replaces these files with its templates).</summary>
        private void vWriteSelection()
        {
            File.WriteAllText(m_oPaths.PolicyXMLPath, "<Policy><Data><CustomItems><item>" + m_sDocs + "/</item></CustomItems></Data><Extensions/></Policy>");
            File.WriteAllText(m_oPaths.SmartSelectionXMLPath, "<SmartSelections/>");
            File.WriteAllText(m_oPaths.RulesXMLPath, "<Rulesxml><Root><SharingViolation/></Root></Rulesxml>");
        }

        public void Dispose()
        {
            m_oManager.vAbortbackup();
            m_oServer.Stop();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_sOldConfigHome);
            m_oSettings.LoadFeaturesXML();
            try { Directory.Delete(m_sDir, true); } catch (Exception) { }
        }

        private string sWrite(string sName, string sText)
        {
            string sPath = Path.Combine(m_sDocs, sName);
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        private ServerStore.FileRecord oStored(string sLocalPath)
        {
            string sTail = ServerStore.sNormalize(sLocalPath);
            return m_oServer.oStore.lstAllRecords(m_sGuid).FirstOrDefault(r => ServerStore.sNormalize(r.sPath).EndsWith(sTail));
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

        /// <summary>Activates the machine with the onlinesetup.xml account; the engine then runs as it.</summary>
        private void vActivate()
        {
            ActivationManager oActivation = new ActivationManager();
            ManualResetEvent oDone = new ManualResetEvent(false);
            oActivation._actionComplete += (e, d) => oDone.Set();
            oActivation._actionError += (e, d) => oDone.Set();
            oActivation.Activate(null);
            Assert.True(oDone.WaitOne(30000));
            MachineInfo oInfo = new MachineInfo();
            Assert.True(oInfo.bloadMachineInfoFromDisk());
            m_sGuid = oInfo.MachineGUID;
            m_oSettings.LoadOnlineSettings(sEmail, sPassword, m_sGuid, "tester", "", "");
            m_oSettings._OnlineSettings.ServerURL = m_oServer.sUrl;
            vWriteSelection();
        }

        private bool bServerGot(string sAction)
        {
            lock (m_oServer.lstReceivedActions)
                return m_oServer.lstReceivedActions.Contains(sAction);
        }

        private void vRun()
        {
            vStart();
            Assert.True(m_oRunComplete.WaitOne(120000), "the run did not complete");
        }

        private void vStart()
        {
            if (m_sGuid == sGuid)
                vActivate();
            m_oManager.vStartBackup(ScanType.Reset, true);
        }

        [Fact]
        public void RSyncManager_SignatureDeltaPatch_RebuildsTheNewFile()
        {
            RSyncManager oRSync = new RSyncManager();
            string sFile = sWrite("delta.txt", string.Concat(Enumerable.Range(0, 4000).Select(i => "line " + i + "\n")));
            string sBasis = Path.Combine(m_sDir, "basis.txt");
            File.Copy(sFile, sBasis);
            string sSignature, sDelta;
            Assert.Equal(RSyncManager.ErrorCodes.SuccessSignatureCreated, oRSync.DoRsync(sFile, out sSignature));
            Assert.Equal(RSyncManager.ErrorCodes.GenerateDelta, oRSync.UseRSync(sFile));

            File.AppendAllText(sFile, "one more line\n");
            Assert.Equal(RSyncManager.ErrorCodes.Success, oRSync.DoRsync(sFile, out sDelta));
            Assert.True(new FileInfo(sDelta).Length < new FileInfo(sFile).Length / 4);
            string sPatched = Path.Combine(m_sDir, "patched.txt");
            Assert.Equal(RSyncManager.ErrorCodes.Success, oRSync.PatchRSync(sBasis, sDelta, sPatched, new ManualResetEvent(false)));
            Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(sPatched));
        }

        [Fact]
        public void ThumbnailsManager_WritesSmallAndLargeThumbs_AndTheirGsxml()
        {
            string sPhoto = Path.Combine(m_sDocs, "photo.jpg");
            using (Bitmap oBitmap = new Bitmap(800, 400))
            {
                using (Graphics oGraphics = Graphics.FromImage(oBitmap))
                    oGraphics.Clear(Color.SteelBlue);
                oBitmap.Save(sPhoto, ImageFormat.Jpeg);
            }
            Directory.CreateDirectory(CoreStaticMembers.oSettings.ThumbnailsCacheFolder);

            ThumbnailsManager.ThumbnailsManager oThumbs = new ThumbnailsManager.ThumbnailsManager(sPhoto);
            oThumbs.vGenerateThumbs();

            string sBase = Path.Combine(CoreStaticMembers.oSettings.ThumbnailsCacheFolder, HashGenerator.sComputeHashForString(sPhoto) + ".jpg");
            using (Bitmap oSmall = new Bitmap(sBase + ".Sgsthumb"))
                Assert.Equal(new Size(90, 45), oSmall.Size);
            using (Bitmap oLarge = new Bitmap(sBase + ".Lgsthumb"))
                Assert.Equal(new Size(640, 320), oLarge.Size);
            XmlDocument xSmall = new XmlDocument();
            xSmall.Load(sBase + ".Sgsthumb.gsxml");
            Assert.Equal("True", xSmall.SelectSingleNode("//IsThumbnail").InnerText);
            Assert.Equal(oThumbs.sSmallThumbHash, xSmall.SelectSingleNode("//FileHash").InnerText);
            Assert.NotNull(xSmall.SelectSingleNode("//ExifData/DateTaken"));
            XmlDocument xLarge = new XmlDocument();
            xLarge.Load(sBase + ".Lgsthumb.gsxml");
            Assert.Equal(oThumbs.sLargeThumbHash, xLarge.SelectSingleNode("//FileHash").InnerText);
            Assert.Null(xLarge.SelectSingleNode("//ExifData"));
        }

        [Fact]
        public void IsRunBackupNow_NeedsTodayInTheDaySet_AndNowInTheWindow()
        {
            Configurations oConfig = m_oSettings._Configurations;
            oConfig.EnableBackupInterval = false;
            int nToday = 1 << (int)DateTime.Now.DayOfWeek;
            int nOtherDay = 1 << (((int)DateTime.Now.DayOfWeek + 3) % 7);
            oConfig.ScheduleStartTime = 0;
            oConfig.ScheduleEndTime = -1;

            oConfig.ScheduleDays = nToday | nOtherDay;
            Assert.True(m_oManager.IsRunBackupNow());
            oConfig.ScheduleDays = nOtherDay;
            Assert.False(m_oManager.IsRunBackupNow());
            oConfig.ScheduleDays = (int)DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS;
            Assert.True(m_oManager.IsRunBackupNow());

            // a window that ended a minute ago
            int nNow = (int)DateTime.Now.TimeOfDay.TotalMinutes;
            oConfig.ScheduleStartTime = nNow + 1;
            oConfig.ScheduleEndTime = nNow + 2;
            Assert.False(m_oManager.IsRunBackupNow());
        }

        [Fact]
        public void CPUMode_TogglesBetweenSmartAndTurbo_SetIsUserForced()
        {
            m_oManager.SetBackupMode(eunmCPUMode.SmartMode);
            m_oManager.vChangeCPUMode();
            Assert.Equal(eunmCPUMode.TurboMode, m_oManager.vGetCurrentCPUMode());
            Assert.False(CoreStaticMembers.oSettings.UserForcedCPUMode);
            m_oManager.vChangeCPUMode(true);
            Assert.Equal(eunmCPUMode.SmartMode, m_oManager.vGetCurrentCPUMode());
            Assert.True(CoreStaticMembers.oSettings.UserForcedCPUMode);
        }

        [Fact]
        public void IconOverlay_CallsRunThroughTheNonWindowsWrapper()
        {
            IconOverlyHandler oOverlay = new IconOverlyHandler();
            oOverlay.vStartIconOvelyEngine(Path.Combine(m_sDir, "overlay.dat"));
            string sFile = sWrite("overlay.txt", "x");
            Directory.CreateDirectory(Path.Combine(m_sDocs, "sub"));
            string sInner = sWrite("sub/inner.txt", "y");

            Assert.True(oOverlay.bSetIconStatus(sFile, IconOverLyStatus.OLS_FOLDER_INCLOUD));
            Assert.True(oOverlay.bDeleteStatus(sFile));
            Assert.True(oOverlay.bResetOvelryaEngine());
            oOverlay.vSaveOverLayStateToDisk();
            oOverlay.vStopOvelrayEngine();
            Assert.Null(oOverlay.ErrorMessage);
            List<string> lstFiles = new List<string>();
            oOverlay.UpdateRemovedDirectoriesOverlay(m_sDocs, ref lstFiles);
            Assert.Equal(new[] { sInner, sFile }.OrderBy(s => s), lstFiles.OrderBy(s => s));
        }

        [Fact]
        public void DataQueueHandler_MergesQueueXmlIntoDataAndExcludeFiles()
        {
            m_oSettings._OnlineSettings.AllowNonLocalDrivesBackup = true;
            File.WriteAllText(m_oPaths.DataXMLPath, "<Data><Item type=\"1\" path=\"" + m_sDocs + "/old/\" includeSub=\"1\"/></Data>");
            File.WriteAllText(m_oPaths.AutoExcludeXMLPathEx, "<Data/>");
            string sQueue = Path.Combine(m_oPaths.JobFolder, "Queue.xml");
            File.WriteAllText(sQueue, "<Queue><Item path=\"" + m_sDocs + "\" type=\"1\" includeSub=\"1\"/><Item path=\"" + m_sDir
                + "/other/x.txt\" type=\"0\" exclude=\"1\"/></Queue>");

            new DataQueueHandler(m_oManager).AddQueueItem();

            // the queued folder replaces the item inside it; the exclude goes to the exclude file
            XmlDocument xData = new XmlDocument();
            xData.Load(m_oPaths.DataXMLPath);
            Assert.Equal(new[] { m_sDocs + "/" }, xData.SelectNodes("Data/Item").Cast<XmlNode>().Select(n => n.Attributes["path"].Value));
            XmlDocument xExclude = new XmlDocument();
            xExclude.Load(m_oPaths.AutoExcludeXMLPathEx);
            XmlNode xExcluded = xExclude.SelectSingleNode("Data/Item");
            Assert.Equal(m_sDir + "/other/x.txt", xExcluded.Attributes["path"].Value);
            Assert.Equal("1", xExcluded.Attributes["exclude"].Value);
            Assert.False(File.Exists(sQueue));
        }

        [Fact]
        public void DataSelectionScanerManager_ReportsSizeAndCountPerCategory()
        {
            string sDesktop = Directory.CreateDirectory(Path.Combine(m_sDir, "home/Desktop")).FullName;
            string sPictures = Directory.CreateDirectory(Path.Combine(m_sDir, "home/Pictures")).FullName;
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", sDesktop);
            try
            {
                File.WriteAllText(Path.Combine(sDesktop, "a.txt"), new string('a', 100));
                File.WriteAllText(Path.Combine(sDesktop, "b.txt"), new string('b', 50));
                File.WriteAllBytes(Path.Combine(sPictures, "p.jpg"), new byte[300]);
                DataSelectionScanerManager oScanner = new DataSelectionScanerManager(false);
                Dictionary<string, Dictionary<string, string>> dicLast = new Dictionary<string, Dictionary<string, string>>();
                List<string> lstDone = new List<string>();
                oScanner._actionProgress += (e, d) => { lock (dicLast) dicLast[d["Type"]] = new Dictionary<string, string>(d); };
                oScanner._actionComplete += (e, d) => { lock (lstDone) lstDone.Add(d["DataType"] + ":" + d["IsAborted"]); };
                oScanner._actionError += (e, d) => { };
                oScanner.Start(DataSelectionType.Desktop);
                oScanner.Start(DataSelectionType.FilesFolders, new List<string> { sPictures });
                oScanner.Start(DataSelectionType.OCR, null);
                Assert.True(bWaitFor(() => oScanner.IsAllScanersCompleted(), 60));

                Assert.Equal(new[] { "Desktop:False", "FilesFolders:False", "OCR:False" }, lstDone.OrderBy(s => s));
                Assert.Equal(new[] { "150", "2" }, new[] { dicLast["Desktop"]["Size"], dicLast["Desktop"]["CountPlusOneInstant"] });
                Assert.Equal(new[] { "300", "1" }, new[] { dicLast["FilesFolders"]["Size"], dicLast["FilesFolders"]["CountPlusOneInstant"] });
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            }
        }

        [Fact]
        public void ForcedLogsManager_UploadsTheZippedLogs()
        {
            vActivate();
            File.WriteAllText(Path.Combine(m_oPaths.LogsFolder, "Extra.txt"), "a log line");

            new ForcedLogsManager().SendLogs();

            string sLogs = Path.Combine(m_sDir, "store");
            Assert.True(bWaitFor(() => Directory.Exists(sLogs) && Directory.GetFiles(sLogs, "logs.zip", SearchOption.AllDirectories).Any(), 60), "no logs.zip on the server");
            using (Ionic.Zip.ZipFile oZip = Ionic.Zip.ZipFile.Read(Directory.GetFiles(sLogs, "logs.zip", SearchOption.AllDirectories)[0]))
                Assert.Contains(oZip.Entries, e => e.FileName.EndsWith("Extra.txt"));
        }

        [Fact]
        public void Backup_StartPauseResumeAbort_AndStatus()
        {
            List<string> lstFiles = Enumerable.Range(0, 40).Select(i => sWrite("file" + i + ".txt", "content " + i)).ToList();
            vStart();
            m_oManager.vPauseBackup();
            Assert.True(m_oManager.IsBackupInitialized());
            Assert.Equal(BackupManagerStatus.Paused, m_oManager.GetBackupManagerStatus());
            Thread.Sleep(3000);
            int nStoredWhilePaused = lstFiles.Count(s => oStored(s) != null);
            Thread.Sleep(3000);
            Assert.Equal(nStoredWhilePaused, lstFiles.Count(s => oStored(s) != null));
            Assert.True(nStoredWhilePaused < lstFiles.Count);

            m_oManager.vResumeBackup();
            Assert.True(m_oRunComplete.WaitOne(120000), "the resumed run did not complete");
            Assert.All(lstFiles, s => Assert.NotNull(oStored(s)));
            Assert.False(m_oManager.IsAnyItemFailed());

            m_oManager.vAbortbackup();
            Assert.NotEqual(BackupManagerStatus.Running, m_oManager.GetBackupManagerStatus());
        }

        [Fact]
        public void PendingFiles_AreListed_SkippedAndRemoved()
        {
            List<string> lstFiles = Enumerable.Range(0, 60).Select(i => sWrite("pending" + i + ".txt", "content " + i)).ToList();
            vStart();
            m_oManager.vPauseBackup();
            List<string> lstPending = null;
            Assert.True(bWaitFor(() => (lstPending = m_oManager.lstGetPendingFilesList().Select(p => p.Path).ToList()).Count > 2, 30));
            string sSkipped = lstPending.Last(), sRemoved = lstPending[lstPending.Count - 2];
            int nDone = 0;
            m_oManager._actionOnPendingsComplete += (e, d) => nDone++;

            m_oManager.vSkipFileFromPending(new List<string> { sSkipped });
            m_oManager.vRemoveFileFromPending(new List<string> { sRemoved });

            Assert.Equal(2, nDone);
            List<string> lstNow = m_oManager.lstGetPendingFilesList().Select(p => p.Path).ToList();
            Assert.DoesNotContain(sSkipped, lstNow);
            Assert.DoesNotContain(sRemoved, lstNow);
            Assert.Contains(sRemoved, File.ReadAllText(m_oPaths.AutoExcludeXMLPathEx));
            m_oManager.vResumeBackup();
            Assert.True(m_oRunComplete.WaitOne(120000), "the run did not complete");
            Assert.Null(oStored(sSkipped));
            Assert.Null(oStored(sRemoved));
            Assert.NotNull(oStored(lstFiles.First(s => s != sSkipped && s != sRemoved)));
        }

        [Fact]
        public void RemoveItems_RemovesAFileAndAFolderLocallyAndOnTheServer()
        {
            string sFile = sWrite("removed.txt", "removed file");
            string sFolder = Directory.CreateDirectory(Path.Combine(m_sDocs, "sub")).FullName;
            string sInner = sWrite("sub/inner.txt", "file in a removed folder");
            string sKept = sWrite("kept.txt", "kept file");
            vRun();
            Assert.NotNull(oStored(sInner));

            m_oManager.RemoveItems(new Dictionary<string, Scheduler.ItemType> { { sFile, Scheduler.ItemType.TypeFile }, { sFolder, Scheduler.ItemType.TypeFolder } }, true, true);

            Assert.True(bWaitFor(() => oStored(sFile) == null && oStored(sInner) == null, 30), "the items were not removed on the server");
            Assert.NotNull(oStored(sKept));
            string sExcluded = File.ReadAllText(m_oPaths.AutoExcludeXMLPathEx);
            Assert.Contains(sFile, sExcluded);
            Assert.Contains(sFolder + "/", sExcluded);
        }

        [Fact]
        public void LMFInit_ListsTheFilesThenConfirmsWithCMF()
        {
            vStart();
            Assert.True(bWaitFor(() => m_oManager.IsBackupInitialized(), 30));
            m_oSettings._Configurations.LastSuccessScan = DateTime.Now;

            m_oManager.LMFInit();

            Assert.True(bWaitFor(() => !m_oManager.IsLMFRunning() && bServerGot("CMF"), 30), "no CMF confirmation");
            Assert.True(bServerGot("LMF"));
            Assert.Equal(DateTime.MinValue, m_oSettings._Configurations.LastSuccessScan);
        }

        [Fact]
        public void VerifyInit_ListsTheFilesThenConfirmsVerify()
        {
            vStart();
            Assert.True(bWaitFor(() => m_oManager.IsBackupInitialized(), 30));
            m_oSettings._Configurations.LastSuccessScan = DateTime.Now;

            m_oManager.VerifyInit();

            Assert.True(bWaitFor(() => !m_oManager.IsVerifyBackupRunning() && bServerGot("FinishListingFiles"), 30), "no verify confirmation");
            Assert.True(bServerGot("ListAllFiles"));
            Assert.Equal(DateTime.MinValue, m_oSettings._Configurations.LastSuccessScan);
        }

        [Fact]
        public void HybridBackup_TwoRunsAndAReIndex_RecordEveryCopyInHybridDb()
        {
            string sHybrid;
            Assert.True(Settings.BuildHybridPath(m_sDir, out sHybrid));
            m_oSettings._Configurations.EnbaleHybridBackup = true;
            m_oSettings._Configurations.HybridBackupFolder = sHybrid;
            m_oSettings.SaveConfig();
            string sFirst = sWrite("hybrid.txt", "hybrid copy");
            vRun();
            // The second run's BackupManager replaces the first one, whose Hybrid.db writes must be
            // committed and its connection closed by then.
            string sSecond = sWrite("later.txt", "added later");
            vRun();
            string sCopy = Path.Combine(sHybrid, sFirst.TrimStart('/'));
            Assert.True(bWaitFor(() => File.Exists(Path.Combine(sHybrid, sSecond.TrimStart('/'))), 30), "no hybrid copy of the second run");
            File.Delete(sCopy);
            List<int> lstProgress = new List<int>();
            m_oManager.HybridReindexProgressEvent += (nPercent, nFiles, nSize) => { lock (lstProgress) lstProgress.Add(nPercent); };

            DateTime dtiStart = DateTime.Now;
            m_oManager.ReIndexHybridBackup();

            Assert.True(File.Exists(sCopy), "no hybrid copy");
            Assert.True(DateTime.Now - dtiStart < TimeSpan.FromSeconds(10), "the re-index waited for Hybrid.db");
            Assert.True(bWaitFor(() => lstProgress.Count > 0, 10));
            // The re-index restarts the backup on a thread of its own: Dispose stops it once it stands.
            Assert.True(bWaitFor(() => m_oManager.IsBackupInitialized(), 30));
            // Read through a connection of its own: only committed rows count.
            HybridBackup.HybridDBManager oDB = new HybridBackup.HybridDBManager(m_oPaths.HybridDBPath);
            SortedDictionary<DateTime, HybridBackup.HybridDBManager.HybridFileInfo> dicFiles;
            ulong lSize;
            Assert.True(oDB.ReadFileInfo(out dicFiles, out lSize));
            oDB.DisconnectDB();
            Assert.Equal(new[] { sFirst, sSecond }, dicFiles.Values.Select(oInfo => oInfo.Path).OrderBy(sPath => sPath));
        }
    }
}
