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

        private static byte[] arrPhoto(int nWidth, int nHeight, ImageFormat oFormat)
        {
            using (Bitmap oBitmap = new Bitmap(nWidth, nHeight))
            using (MemoryStream oStream = new MemoryStream())
            {
                using (Graphics oGraphics = Graphics.FromImage(oBitmap))
                    oGraphics.Clear(Color.SteelBlue);
                oBitmap.Save(oStream, oFormat);
                return oStream.ToArray();
            }
        }

        /// <summary>
        /// A DNG that dcraw -e reads: IFD0 is the JPEG thumbnail, its SubIFD a blank 16-bit raw
        /// image larger than the thumbnail. Each tag: number, type (1 byte, 3 short, 4 long), count, value.
        /// </summary>
        private static byte[] arrDng(byte[] arrJpeg, int nWidth, int nHeight)
        {
            int nRawIfd = 8 + 2 + 4 * 12 + 4, nJpeg = nRawIfd + 2 + 5 * 12 + 4;
            int[][][] arrIfds = {
                new[] { new[] { 273, 4, 1, nJpeg }, new[] { 279, 4, 1, arrJpeg.Length }, new[] { 330, 4, 1, nRawIfd }, new[] { 50706, 1, 4, 0x401 } },
                new[] { new[] { 256, 4, 1, nWidth }, new[] { 257, 4, 1, nHeight }, new[] { 258, 3, 1, 16 },
                    new[] { 273, 4, 1, nJpeg + arrJpeg.Length }, new[] { 279, 4, 1, nWidth * nHeight * 2 } } };
            using (MemoryStream oStream = new MemoryStream())
            using (BinaryWriter oWriter = new BinaryWriter(oStream))
            {
                oWriter.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 });
                foreach (int[][] arrIfd in arrIfds)
                {
                    oWriter.Write((ushort)arrIfd.Length);
                    foreach (int[] arrTag in arrIfd)
                    {
                        oWriter.Write((ushort)arrTag[0]);
                        oWriter.Write((ushort)arrTag[1]);
                        oWriter.Write(arrTag[2]);
                        oWriter.Write(arrTag[3]);
                    }
                    oWriter.Write(0);
                }
                oWriter.Write(arrJpeg);
                oWriter.Write(new byte[nWidth * nHeight * 2]);
                return oStream.ToArray();
            }
        }

        [Fact]
        public void Backup_SendsASmallAndALargeThumbOfEachPhoto_WithTheHashThumbnailsManagerComputed()
        {
            vActivate();
            // the shipped rules, with RAW photos listed; their thumbs come through dcraw
            File.WriteAllText(m_oPaths.RulesXMLPath, File.ReadAllText(Path.Combine(m_oPaths.RootDirectory, "Rules.xml")).Replace("</StreamRules>", "<RawImages>.dng</RawImages></StreamRules>"));
            m_oSettings._Configurations.EnableRAWProcessing = true;
            m_oSettings.SaveConfig();
            string sJpeg = Path.Combine(m_sDocs, "photo.jpg"), sPng = Path.Combine(m_sDocs, "photo.png"), sDng = Path.Combine(m_sDocs, "photo.dng");
            File.WriteAllBytes(sJpeg, arrPhoto(800, 400, ImageFormat.Jpeg));
            File.WriteAllBytes(sPng, arrPhoto(300, 200, ImageFormat.Png));
            File.WriteAllBytes(sDng, arrDng(arrPhoto(160, 120, ImageFormat.Jpeg), 200, 150));
            string sText = sWrite("note.txt", "no thumbs for a text");

            vRun();

            string sThumbs = m_oServer.oStore.sThumbsDir(m_sGuid);
            Func<string, string> fnThumb = sStored => Directory.Exists(sThumbs)
                ? Directory.GetFiles(sThumbs, "*", SearchOption.AllDirectories).FirstOrDefault(f => f.EndsWith(ServerStore.sNormalize(sStored))) : null;
            Func<string, bool> fnSentWithItsHash = sThumb => sThumb != null && File.Exists(sThumb + ".hash") && File.ReadAllText(sThumb + ".hash")
                == BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(File.ReadAllBytes(sThumb))).Replace("-", "").ToLower();
            foreach (string sThumb in new[] { sJpeg, sPng, sDng }.SelectMany(s => new[] { s + ".small", s + ".large" }))
                Assert.True(bWaitFor(() => fnSentWithItsHash(fnThumb(sThumb)), 30), "not sent with its hash: " + sThumb);
            using (Bitmap oSmall = new Bitmap(fnThumb(sJpeg + ".small")))
                Assert.Equal(new Size(90, 45), oSmall.Size);
            using (Bitmap oLarge = new Bitmap(fnThumb(sJpeg + ".large")))
                Assert.Equal(new Size(640, 320), oLarge.Size);
            using (Bitmap oLarge = new Bitmap(fnThumb(sDng + ".large")))
                Assert.Equal(new Size(160, 120), oLarge.Size);
            Assert.Null(fnThumb(sText + ".small"));
            Assert.Null(fnThumb(sText + ".large"));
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
            string sMusic = Directory.CreateDirectory(Path.Combine(m_sDir, "home/Music")).FullName;
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", sDesktop);
            Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", sMusic);
            try
            {
                // Activation without a policy puts the SmartSelection.xml beside the exe in the job folder.
                vActivate();
                File.WriteAllText(Path.Combine(sDesktop, "a.txt"), new string('a', 100));
                File.WriteAllText(Path.Combine(sDesktop, "b.txt"), new string('b', 50));
                File.WriteAllBytes(Path.Combine(sPictures, "p.jpg"), new byte[300]);
                File.WriteAllBytes(Path.Combine(sMusic, "s.mp3"), new byte[200]);
                File.WriteAllBytes(Path.Combine(sMusic, "cover.png"), new byte[40]);
                DataSelectionScanerManager oScanner = new DataSelectionScanerManager(false);
                Dictionary<string, Dictionary<string, string>> dicLast = new Dictionary<string, Dictionary<string, string>>();
                List<string> lstDone = new List<string>();
                oScanner._actionProgress += (e, d) => { lock (dicLast) dicLast[d["Type"]] = new Dictionary<string, string>(d); };
                oScanner._actionComplete += (e, d) => { lock (lstDone) lstDone.Add(d["DataType"] + ":" + d["IsAborted"]); };
                oScanner._actionError += (e, d) => { };
                oScanner.Start(DataSelectionType.Desktop);
                oScanner.Start(DataSelectionType.FilesFolders, new List<string> { sPictures });
                oScanner.Start(DataSelectionType.OCR, null);
                oScanner.Start(DataSelectionType.Photos);
                oScanner.Start(DataSelectionType.Music);
                // A cold-storage request with no sub-type starts nothing and counts nothing.
                oScanner.Start(DataSelectionType.ColdStorageSS, null, DalvoniaDataManager.DalvoniaData.None);
                Assert.True(bWaitFor(() => oScanner.IsAllScanersCompleted(), 60));

                Assert.Equal(new[] { "Desktop:False", "FilesFolders:False", "Music:False", "OCR:False", "Photos:False" }, lstDone.OrderBy(s => s));
                Assert.Equal(new[] { "200", "1" }, new[] { dicLast["Music"]["Size"], dicLast["Music"]["CountPlusOneInstant"] });
                Assert.Equal(new[] { "150", "2" }, new[] { dicLast["Desktop"]["Size"], dicLast["Desktop"]["CountPlusOneInstant"] });
                Assert.Equal(new[] { "300", "1" }, new[] { dicLast["FilesFolders"]["Size"], dicLast["FilesFolders"]["CountPlusOneInstant"] });

                // After a Stop, the all-categories Start scans the ten categories again and counts them down.
                oScanner.Stop();
                lock (lstDone) lstDone.Clear();
                oScanner.Start();
                Assert.True(bWaitFor(() => lstDone.Count == 10 && oScanner.IsAllScanersCompleted(), 60));
                Assert.DoesNotContain(lstDone, s => s.EndsWith(":True"));

                // Stopping Desktop mid-scan leaves Music counted until Music itself finishes.
                ManualResetEvent oGate = new ManualResetEvent(false);
                oScanner._actionProgress += (e, d) => oGate.WaitOne();
                oScanner.Start(DataSelectionType.Desktop);
                oScanner.Start(DataSelectionType.Music);
                oScanner.Stop(DataSelectionType.Desktop);
                // A cold-storage scan started again while it runs replaces the running one.
                oScanner.Start(DataSelectionType.ColdStorageSS, null, DalvoniaDataManager.DalvoniaData.CSSDesktop);
                oScanner.Start(DataSelectionType.ColdStorageSS, null, DalvoniaDataManager.DalvoniaData.CSSDesktop);
                Assert.False(oScanner.IsAllScanersCompleted());
                oGate.Set();
                Assert.True(bWaitFor(() => oScanner.IsAllScanersCompleted(), 60));

                // With no smart selection file Photos gets no data objects, yet it completes.
                File.Delete(m_oPaths.Editable_SmartSelectionXMLPath);
                lock (lstDone) lstDone.Clear();
                oScanner.Start(DataSelectionType.Photos);
                Assert.True(bWaitFor(() => oScanner.IsAllScanersCompleted(), 60));
                Assert.Contains("Photos:False", lstDone);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
                Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", null);
            }
        }

        [Fact]
        public void ForcedLogsManager_UploadsTheZippedLogsIntoTheAccountsLogs()
        {
            vActivate();
            File.WriteAllText(Path.Combine(m_oPaths.LogsFolder, "Extra.txt"), "a log line");

            new ForcedLogsManager().SendLogs();

            string sZip = Path.Combine(m_oServer.oStore.sLogsDir(sEmail), "logs.zip");
            Assert.True(bWaitFor(() => File.Exists(sZip), 60), "no logs.zip in the account's logs");
            using (Ionic.Zip.ZipFile oZip = Ionic.Zip.ZipFile.Read(sZip))
                Assert.Contains(oZip.Entries, e => e.FileName.EndsWith("Extra.txt"));
            Assert.Null(oStored(Path.Combine(m_oPaths.LogsFolder, "temp", "logs.zip")));
        }

        [Fact]
        public void Backup_StartPauseResumeAbort_IntervalRunsAgain_AndStatus()
        {
            List<string> lstFiles = Enumerable.Range(0, 40).Select(i => sWrite("file" + i + ".txt", "content " + i)).ToList();
            vActivate();
            m_oSettings._Configurations.BackupInterval = 1;
            m_oSettings.SaveConfig();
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

            // A file added after the run is sent, and the 1-minute interval starts the next run,
            // which reports its date to the service.
            string sAdded = sWrite("added.txt", "added after the first run");
            Assert.True(bWaitFor(() => oStored(sAdded) != null, 30), "the added file was not sent");
            DateTime dtAddedSent = DateTime.UtcNow;
            Assert.True(bWaitFor(() => m_oServer.oStore.oGetMachine(m_sGuid).dtLastBackup > dtAddedSent, 90), "no interval run came");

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
        public void RemoveItems_DuringARun_RemovesAFileAndAFolderLocallyAndOnTheServer_TheRestIsSent()
        {
            string sFile = sWrite("removed.txt", "removed file");
            string sFolder = Directory.CreateDirectory(Path.Combine(m_sDocs, "sub")).FullName;
            string sInner = sWrite("sub/inner.txt", "file in a removed folder");
            string sKept = sWrite("kept.txt", "kept file");
            vRun();
            Assert.NotNull(oStored(sInner));

            // A new run hashes a large file of the folder; files added meanwhile wait behind it.
            string sLarge = Path.Combine(sFolder, "large.bin");
            ManualResetEvent oHashingLarge = new ManualResetEvent(false);
            m_oManager._BackupProgress += oInfo => { if (oInfo.sFullFileName == sLarge) oHashingLarge.Set(); };
            File.WriteAllBytes(sLarge, new byte[40 << 20]);
            Assert.True(oHashingLarge.WaitOne(60000), "the large file was not taken");
            List<string> lstPending = Enumerable.Range(0, 5).Select(i => sWrite("pending" + i + ".txt", "pending " + i)).ToList();
            m_oManager.RemoveItems(new Dictionary<string, Scheduler.ItemType> { { sFile, Scheduler.ItemType.TypeFile }, { sFolder, Scheduler.ItemType.TypeFolder } }, true, true);

            Assert.True(bWaitFor(() => oStored(sFile) == null && oStored(sInner) == null, 30), "the items were not removed on the server");
            Assert.True(bWaitFor(() => lstPending.All(s => oStored(s) != null), 60), "the pending files were not sent after the removal");
            Assert.Null(oStored(sLarge));
            Assert.NotNull(oStored(sKept));
            string sExcluded = File.ReadAllText(m_oPaths.AutoExcludeXMLPathEx);
            Assert.Contains(sFile, sExcluded);
            Assert.Contains(sFolder + "/", sExcluded);
        }

        /// <summary>Backs up four files, then takes the first one's stored content out of the server's store.</summary>
        private List<string> lstBackedUpOneLost(out Dictionary<string, long> dicBackupDates)
        {
            List<string> lstFiles = Enumerable.Range(0, 4).Select(i => sWrite("listed" + i + ".txt", "content " + i)).ToList();
            vRun();
            dicBackupDates = lstFiles.ToDictionary(s => s, s => oStored(s).lBackupDate);
            File.Delete(m_oServer.oStore.sGetStoredFile(m_sGuid, oStored(lstFiles[0]).sPath));
            return lstFiles;
        }

        private static bool bInLocalDB(string sPath)
        {
            lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                return CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(HashGenerator.sComputeHashForString(sPath));
        }

        [Fact]
        public void LMFInit_DropsTheFilesTheServerMisses_ThenConfirmsWithCMF()
        {
            Dictionary<string, long> dicBackupDates;
            List<string> lstFiles = lstBackedUpOneLost(out dicBackupDates);
            File.WriteAllText(lstFiles[1], "changed content");
            m_oSettings._Configurations.LastSuccessScan = DateTime.MinValue;
            m_oManager.vStartBackup(ScanType.Reset, true);
            m_oManager.vPauseBackup();
            // the scan has ended (it sets LastSuccessScan) with the changed file pending
            Assert.True(bWaitFor(() => m_oSettings._Configurations.LastSuccessScan != DateTime.MinValue
                && m_oManager.lstGetPendingFilesList().Any(p => p.Path == lstFiles[1]), 30), "the changed file is not pending");
            m_oServer.vSetMachineFlags(m_sGuid, 512);

            m_oManager.LMFInit();

            Assert.True(bWaitFor(() => !m_oManager.IsLMFRunning() && bServerGot("CMF"), 30), "no CMF confirmation");
            Assert.Equal(DateTime.MinValue, m_oSettings._Configurations.LastSuccessScan);
            Assert.Equal(0, m_oServer.oStore.oGetMachine(m_sGuid).nFlags);
            Assert.Equal(lstFiles.Skip(1), lstFiles.Where(bInLocalDB));
            Assert.Contains(lstFiles[1], m_oManager.lstGetPendingFilesList().Select(p => p.Path));
            m_oManager.vResumeBackup();
            Assert.True(m_oRunComplete.WaitOne(120000), "the resumed run did not complete");
            vRun();
            Assert.Equal(lstFiles.Take(2), lstFiles.Where(s => oStored(s).lBackupDate != dicBackupDates[s]));
        }

        [Fact]
        public void VerifyInit_DropsTheRecordsWhoseDataTheServerLost_ThenConfirmsVerify()
        {
            Dictionary<string, long> dicBackupDates;
            List<string> lstFiles = lstBackedUpOneLost(out dicBackupDates);
            m_oServer.vSetMachineFlags(m_sGuid, 4096);
            m_oSettings._Configurations.LastSuccessScan = DateTime.Now;

            m_oManager.VerifyInit();

            Assert.True(bWaitFor(() => !m_oManager.IsVerifyBackupRunning() && bServerGot("FinishListingFiles"), 30), "no verify confirmation");
            Assert.True(bServerGot("ListAllFiles"));
            Assert.Equal(DateTime.MinValue, m_oSettings._Configurations.LastSuccessScan);
            Assert.Equal(0, m_oServer.oStore.oGetMachine(m_sGuid).nFlags);
            Assert.Equal(lstFiles.Skip(1), lstFiles.Where(bInLocalDB));
            vRun();
            Assert.Equal(lstFiles.Take(1), lstFiles.Where(s => oStored(s).lBackupDate != dicBackupDates[s]));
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
