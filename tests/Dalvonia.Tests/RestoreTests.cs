using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using JalteTra;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The restore driver against the stand-in server: files stored as a backup leaves them
    /// ("0/" + path, size, modification time) come back through the marker remres.xml.
    /// </summary>
    [Collection("SettingsFiles")]
    public class RestoreTests : IDisposable
    {
        private const string sEmail = "restore@test.local";
        private const string sPassword = "pw";
        private readonly string sGuid = Guid.NewGuid().ToString().ToUpper();
        private readonly DalvoniaServer.OnlineServer oServer = new DalvoniaServer.OnlineServer();
        private readonly string sWork;
        private readonly string sSource;
        private readonly string sOut;
        private readonly MachineInfo oInfo;
        private readonly DateTime dtOld = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        public RestoreTests()
        {
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new Logger("RestoreTests", new LogSettings());
            sWork = Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N"));
            sSource = Path.Combine(sWork, "src");
            sOut = Path.Combine(sWork, "out");
            Directory.CreateDirectory(sSource);

            TcpListener oPort = new TcpListener(IPAddress.Loopback, 0);
            oPort.Start();
            int nPort = ((IPEndPoint)oPort.LocalEndpoint).Port;
            oPort.Stop();
            oServer.Start(nPort, Path.Combine(sWork, "server"), sEmail + ":" + sPassword);
            oServer.oStore.vSaveMachine(new DalvoniaServer.ServerStore.Machine { sGuid = sGuid, sEmail = sEmail, nFlags = 0x100 });
            Settings.GetInstance()._Configurations.TempServiceURL = oServer.sUrl + "dalvonia";
            oInfo = new MachineInfo { AccountEmail = sEmail, AccountPassWord = sPassword, MachineGUID = sGuid };
        }

        public void Dispose()
        {
            Settings.GetInstance()._Configurations.TempServiceURL = string.Empty;
            oServer.Stop();
            try { Directory.Delete(sWork, true); } catch (Exception) { }
        }

        private string sBackup(string sName, string sText, DateTime dtModifiedUtc)
        {
            string sPath = Path.Combine(sSource, sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sText);
            File.SetLastWriteTimeUtc(sPath, dtModifiedUtc);
            var oRecord = new DalvoniaServer.ServerStore.FileRecord { lSize = sText.Length, lModificationDate = dtModifiedUtc.ToFileTimeUtc() };
            oServer.oStore.oCommit(sGuid, "0/" + sPath, oServer.oStore.sWriteTemp(sGuid, File.ReadAllBytes(sPath)), oRecord);
            return sPath;
        }

        private static string sItem(string sPath, bool bFolder)
        {
            return "<Item Path=\"" + sPath + "\" IsFolder=\"" + bFolder + "\" AlternativeName=\"\"/>";
        }

        private static string sRange(DateTime dtStart, DateTime dtEnd)
        {
            return "<RangeRestore>True</RangeRestore><RangeRestoreOption>1</RangeRestoreOption><RangeStart>"
                + dtStart.ToFileTimeUtc() + "</RangeStart><RangeEnd>" + dtEnd.ToFileTimeUtc() + "</RangeEnd>";
        }

        private string sMarker(string sItems, int nLocation, int nReplace, string sOptions = "")
        {
            string sDefaults = "<VersionRestore>False</VersionRestore><FileVersion>-1</FileVersion><RestoreDeleted>False</RestoreDeleted>"
                + "<RangeRestore>False</RangeRestore><RangeRestoreOption>-1</RangeRestoreOption><RangeStart>-1</RangeStart><RangeEnd>-1</RangeEnd>";
            string sPath = Path.Combine(sWork, "remres.xml");
            File.WriteAllText(sPath, "<RemoteRestore><GUID>" + sGuid + "</GUID><PW/><Flags>256</Flags><LocationType>" + nLocation
                + "</LocationType><ParentPath>" + sSource + "</ParentPath><ReplaceType>" + nReplace + "</ReplaceType><AlternativeLocation>"
                + sOut + "</AlternativeLocation><MultiThread>False</MultiThread>" + (sOptions == "" ? sDefaults : sOptions)
                + "<Items>" + sItems + "</Items></RemoteRestore>");
            return sPath;
        }

        private RestoreDriver oRestore(string sMarkerPath, bool bAllRestored)
        {
            RestoreDriver oDriver = new RestoreDriver(Settings.GetInstance(), oInfo);
            Task<bool> oRun = Task.Run(() => oDriver.bRunFromMarker(sMarkerPath));
            Assert.True(oRun.Wait(TimeSpan.FromSeconds(120)), "the restore did not end");
            Assert.Equal(bAllRestored, oRun.Result);
            return oDriver;
        }

        private void AssertRestored(string sPath, string sText, DateTime dtModifiedUtc)
        {
            Assert.Equal(sText, File.ReadAllText(sPath));
            Assert.Equal(dtModifiedUtc, File.GetLastWriteTimeUtc(sPath));
        }

        [Fact]
        public void Restore_FilesOfABackupRun_ToAlternativeLocation()
        {
            string sPath = Path.Combine(sSource, "run.txt");
            File.WriteAllText(sPath, "backed up by a run");
            File.SetLastWriteTimeUtc(sPath, dtOld);
            // The job folder moves to a folder of its own, which stays (later tests keep using the settings).
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "DalvoniaRestoreRun_" + Guid.NewGuid().ToString("N")));
            BackupScheduler oScheduler = new BackupScheduler();
            Settings oSettings = Settings.GetInstance();
            Directory.CreateDirectory(oSettings._DalvoniaPaths.DataFolderPath);
            Assert.True(oSettings.LoadOnlineSettings(sEmail, sPassword, sGuid, "TestMachine", "tester", null));
            oSettings._Configurations.OnlineServiceURL = oServer.sUrl;
            oSettings._Configurations.TempServiceURL = oServer.sUrl + "dalvonia";
            oSettings.SaveConfig();
            File.WriteAllText(oSettings._DalvoniaPaths.PolicyXMLPath, "<Policy><Data><CustomItems><item>" + sSource + "/</item></CustomItems></Data><Extensions/></Policy>");
            File.WriteAllText(oSettings._DalvoniaPaths.RulesXMLPath, "<Rulesxml><Root><SharingViolation/></Root></Rulesxml>");
            CoreStaticMembers.oSettings = new GlobalSettings();
            CoreStaticMembers.oSettings.nLoadGlobalSettings();
            ManualResetEvent evtRun = new ManualResetEvent(false);
            oScheduler._actionComplete += (eCode, dicParams) => evtRun.Set();
            oScheduler._actionError += (eCode, dicParams) => { };
            oScheduler._SendBackupProgress += oProgress => { };
            oScheduler._SendUIStatus += oStatus => { };
            oScheduler.InitializeAndStartBackup(ScanType.Reset, true);
            Assert.True(evtRun.WaitOne(120000), "the backup run did not complete");
            oScheduler.StopCurrentBackup(false);

            oRestore(sMarker(sItem(sSource, true), 1, 1), true);

            AssertRestored(Path.Combine(sOut, "run.txt"), "backed up by a run", dtOld);
        }

        [Fact]
        public void Restore_FolderToAlternativeLocation_SameBytesAndTimes()
        {
            sBackup("a.txt", "alpha", dtOld);
            sBackup("sub/b.txt", "beta", dtOld.AddDays(1));

            oRestore(sMarker(sItem(sSource, true), 1, 1), true);

            AssertRestored(Path.Combine(sOut, "a.txt"), "alpha", dtOld);
            AssertRestored(Path.Combine(sOut, "sub", "b.txt"), "beta", dtOld.AddDays(1));
        }

        [Fact]
        public void Restore_FolderWithSubfolders_EachSubfolderListedOnlyThroughItsParent()
        {
            string sItems = sItem(sSource, true);
            for (int n = 1; n <= 5; n++)
                sItems += sItem(Path.GetDirectoryName(sBackup("s" + n + "/f.txt", "f" + n, dtOld)), true);

            oRestore(sMarker(sItems, 1, 1), true);
            oRestore(sMarker(sItems, 1, 1, sRange(dtOld.AddDays(-1), dtOld.AddDays(1))), true);

            AssertRestored(Path.Combine(sOut, "s5", "f.txt"), "f5", dtOld);
            Assert.Equal(1, oServer.lstReceivedActions.Count(s => s == "Download"));
            Assert.Equal(1, oServer.lstReceivedActions.Count(s => s == "DownloadRange"));
        }

        [Fact]
        public void Restore_TwoMachines_EachMachineListsOnlyItsOwnItems()
        {
            string sItems = "";
            for (int n = 1; n <= 6; n++)
            {
                string sFolder = Path.GetDirectoryName(sBackup("d" + n + "/f.txt", "f" + n, dtOld));
                sItems += n < 6 ? sItem(sFolder, true) : "<Item Path=\"" + sFolder + "\" IsFolder=\"True\" MachineGUID=\"" + Guid.NewGuid() + "\" MachineFlags=\"256\"/>";
            }

            oRestore(sMarker(sItems, 1, 1), true);
            oRestore(sMarker(sItems, 1, 1, sRange(dtOld.AddDays(-1), dtOld.AddDays(1))), true);

            AssertRestored(Path.Combine(sOut, "d6", "f.txt"), "f6", dtOld);
            // One request for the first machine's five folders, one for the second machine's folder.
            Assert.Equal(2, oServer.lstReceivedActions.Count(s => s == "Download"));
            Assert.Equal(2, oServer.lstReceivedActions.Count(s => s == "DownloadRange"));
        }

        [Fact]
        public void Restore_OriginalLocation_DontReplaceKeepsNewerLocalFile()
        {
            string sKept = sBackup("a.txt", "backed up", dtOld);
            string sLost = sBackup("b.txt", "lost", dtOld);
            string sKeptOverEmpty = sBackup("e.txt", "", dtOld);
            File.WriteAllText(sKept, "newer local");
            File.WriteAllText(sKeptOverEmpty, "newer local");
            File.Delete(sLost);

            oRestore(sMarker(sItem(sSource, true), 0, 2), true);

            Assert.Equal("newer local", File.ReadAllText(sKept));
            Assert.Equal("newer local", File.ReadAllText(sKeptOverEmpty));
            AssertRestored(sLost, "lost", dtOld);
        }

        [Fact]
        public void Restore_OriginalLocation_AlwaysReplaceOverwrites()
        {
            string sPath = sBackup("a.txt", "backed up", dtOld);
            File.WriteAllText(sPath, "newer local");

            oRestore(sMarker(sItem(sPath, false), 0, 1), true);

            AssertRestored(sPath, "backed up", dtOld);
        }

        [Fact]
        public void Restore_DownloadOfWrongSize_KeepsExistingFile()
        {
            string sPath = Path.Combine(sSource, "a.txt");
            File.WriteAllText(sPath, "local");
            string sCached = Path.Combine(sWork, "cached");
            File.WriteAllText(sCached, "short");
            RestoreWorkers oWorker = new RestoreWorkers();
            ManualResetEvent evtDone = new ManualResetEvent(false);
            oWorker.eventWorkerCopyComplete += (uId, bSuccess, eError) => evtDone.Set();
            RestoreFileInfoItem oItem = new RestoreFileInfoItem { FilePath = sPath, RestoreLocation = sPath, TempCacheLocation = sCached, FileSizeFlat = 100, FileSizeCompressed = 100 };
            oWorker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = oItem });

            Assert.True(evtDone.WaitOne(30000));
            for (int i = 0; i < 100 && oWorker.IsProcessingFiles(); i++)
                Thread.Sleep(100);
            oWorker.AbortWorker();
            Assert.Equal("local", File.ReadAllText(sPath));
        }

        [Fact]
        public void Restore_RenameReachingMaxPath_FailsOnceAndKeepsExistingFile()
        {
            string sPath = Path.Combine(sSource, new string('a', CoreStaticMembers.MAX_PATH - 8 - sSource.Length) + ".txt");
            File.WriteAllText(sPath, "local");
            string sCached = Path.Combine(sWork, "cached");
            File.WriteAllText(sCached, "cached");
            RestoreWorkers oWorker = new RestoreWorkers();
            int nEvents = 0;
            oWorker.eventWorkerCopyComplete += (uId, bSuccess, eError) => Interlocked.Increment(ref nEvents);
            oWorker.eventWorkerXDeltaComplete += (uId, bSuccess, eError) => Interlocked.Increment(ref nEvents);
            RestoreFileInfoItem oItem = new RestoreFileInfoItem { FilePath = sPath, RestoreLocation = sPath, TempCacheLocation = sCached, FileSizeFlat = 6, FileSizeCompressed = 6, UseLongPathAsDest = true };
            oWorker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = oItem });
            vWaitForEvents(oWorker, ref nEvents, 1);
            // the same name met by the delta thread
            RestoreFileInfoItem oSource = new RestoreFileInfoItem { FilePath = sPath, RestoreLocation = sPath, UseLongPathAsDest = true, TempDeltaRepository = Path.Combine(sWork, "base") };
            oWorker.AddItemToDeltaQueue(new RestoreWorkers.DeltaItem { BlockSourceItem = oSource, BLockItem = new RestoreFileInfoItem { TempDeltaRepository = Path.Combine(sWork, "block") } });
            vWaitForEvents(oWorker, ref nEvents, 2);
            oWorker.AbortWorker();
            Assert.Equal(2, nEvents);
            Assert.Equal("local", File.ReadAllText(sPath));
        }

        private static void vWaitForEvents(RestoreWorkers oWorker, ref int nEvents, int nExpected)
        {
            for (int i = 0; i < 300 && (Volatile.Read(ref nEvents) < nExpected || oWorker.IsProcessingFiles()); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void Restore_RangedFileChunkFails_ReportedOnce()
        {
            RestoreWorkers oWorker = new RestoreWorkers();
            int nEvents = 0;
            oWorker.eventWorkerCopyComplete += (uId, bSuccess, eError) => Interlocked.Increment(ref nEvents);
            oWorker.eventWorkerCopyChunkComplete += (uOffset, bSuccess, eError) => { };
            RestoreFileInfoItem oItem = new RestoreFileInfoItem { FilePath = Path.Combine(sSource, "r.bin"), RestoreLocation = Path.Combine(sOut, "r.bin"), IsRangedFile = true, FileSizeFlat = 10, FileSizeCompressed = 10 };
            oWorker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = oItem, IsRanged = true, RangeOffsetId = 1, ChunkLocation = Path.Combine(sWork, "missing-chunk") });
            vWaitForEvents(oWorker, ref nEvents, 1);
            oWorker.AbortWorker();
            Assert.Equal(1, nEvents);
        }

        [Fact]
        public void Restore_CompressedDownloadWithWrongPassword_LeavesNoFileOpen()
        {
            string sPath = Path.Combine(sOut, "a.txt");
            string sCached = Path.Combine(sWork, "cached");
            using (Ionic.Zip.ZipFile oZip = new Ionic.Zip.ZipFile { Password = "right" })
            {
                oZip.AddEntry("a.txt", "alpha");
                oZip.Save(sCached);
            }
            // The kept copy of a download that fails to extract goes to the desktop.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", sWork);
            RestoreWorkers oWorker = new RestoreWorkers { EncryptionPassword = "wrong" };
            ManualResetEvent evtDone = new ManualResetEvent(false);
            oWorker.eventWorkerCopyComplete += (uId, bSuccess, eError) => evtDone.Set();
            RestoreFileInfoItem oItem = new RestoreFileInfoItem { FilePath = sPath, RestoreLocation = sPath, TempCacheLocation = sCached, Flags = FileFlags.FlagsNumbers.Compressed | FileFlags.FlagsNumbers.Encrypted, FileSizeFlat = 5 };
            oWorker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = oItem });

            Assert.True(evtDone.WaitOne(30000));
            for (int i = 0; i < 100 && oWorker.IsProcessingFiles(); i++)
                Thread.Sleep(100);
            oWorker.AbortWorker();
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            // Each failed extract attempt closes the destination it opened.
            var oFds = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ls", "-l /proc/" + System.Diagnostics.Process.GetCurrentProcess().Id + "/fd") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.DoesNotContain(sPath, oFds.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void Restore_RangedFileThatCannotBeMovedIntoPlace_Fails()
        {
            // A folder holds the destination's name, so the completed file cannot be moved there.
            string sPath = Directory.CreateDirectory(Path.Combine(sOut, "a.txt")).FullName;
            string sChunk = Path.Combine(sWork, "chunk");
            File.WriteAllText(sChunk, "alpha");
            RestoreWorkers oWorker = new RestoreWorkers();
            bool bCopied = true;
            ManualResetEvent evtDone = new ManualResetEvent(false);
            oWorker.eventWorkerCopyProgress += (uId, uTotal, uCopied) => { };
            oWorker.eventWorkerCopyChunkComplete += (uOffsetId, bSuccess, eError) => { };
            oWorker.eventWorkerCopyComplete += (uId, bSuccess, eError) => { bCopied = bSuccess; evtDone.Set(); };
            RestoreFileInfoItem oItem = new RestoreFileInfoItem { FilePath = sPath, RestoreLocation = sPath, FileSizeFlat = 5, FileSizeCompressed = 5, IsRangedFile = true };
            oWorker.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = oItem, IsRanged = true, RangeEnd = 5, RangeOffsetId = 1, ChunkLocation = sChunk });

            Assert.True(evtDone.WaitOne(60000));
            for (int i = 0; i < 100 && oWorker.IsProcessingFiles(); i++)
                Thread.Sleep(100);
            oWorker.AbortWorker();
            Assert.False(bCopied);
        }

        [Fact]
        public void Restore_EarlierVersionOfChangedFile()
        {
            string sPath = sBackup("a.txt", "first", dtOld);
            sBackup("a.txt", "second version", dtOld.AddDays(30));

            oRestore(sMarker(sItem(sPath, false), 1, 1, "<VersionRestore>True</VersionRestore><FileVersion>1</FileVersion>"), true);

            AssertRestored(Path.Combine(sOut, "a.txt"), "first", dtOld);
        }

        [Fact]
        public void Restore_TwoMachines_VersionOfFirstLeavesSecondAtLatest()
        {
            string sPath = sBackup("a.txt", "first", dtOld);
            sBackup("a.txt", "second", dtOld.AddDays(30));
            string sOther = sBackup("b.txt", "b first", dtOld);
            sBackup("b.txt", "b second", dtOld.AddDays(30));

            oRestore(sMarker("<Item Path=\"" + sPath + "\" IsFolder=\"False\" Version=\"1\"/><Item Path=\"" + sOther
                + "\" IsFolder=\"False\" MachineGUID=\"" + Guid.NewGuid() + "\" MachineFlags=\"256\"/>", 1, 1), true);

            AssertRestored(Path.Combine(sOut, "a.txt"), "first", dtOld);
            AssertRestored(Path.Combine(sOut, "b.txt"), "b second", dtOld.AddDays(30));
        }

        [Fact]
        public void Restore_FileUnderAlternativeName()
        {
            string sItems = "<Item Path=\"" + sBackup("x:y.txt", "renamed", dtOld) + "\" IsFolder=\"False\" AlternativeName=\"z.txt\"/>";

            oRestore(sMarker(sItems, 1, 1), true);
            AssertRestored(Path.Combine(sOut, "z.txt"), "renamed", dtOld);
            File.Delete(Path.Combine(sOut, "z.txt"));
            oRestore(sMarker(sItems, 1, 1, sRange(dtOld.AddDays(-1), dtOld.AddDays(1))), true);
            AssertRestored(Path.Combine(sOut, "z.txt"), "renamed", dtOld);
        }

        [Fact]
        public void Restore_DateRange_OnlyFilesModifiedInRange()
        {
            sBackup("old.txt", "old", new DateTime(2020, 1, 5, 0, 0, 0, DateTimeKind.Utc));
            sBackup("new.txt", "new", new DateTime(2023, 6, 15, 12, 0, 0, DateTimeKind.Utc));
            oRestore(sMarker(sItem(sSource, true), 1, 1, sRange(new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2023, 12, 31, 0, 0, 0, DateTimeKind.Utc))), true);

            AssertRestored(Path.Combine(sOut, "new.txt"), "new", new DateTime(2023, 6, 15, 12, 0, 0, DateTimeKind.Utc));
            Assert.False(File.Exists(Path.Combine(sOut, "old.txt")));
        }

        [Fact]
        public void Restore_DeletedFile_OnlyWhenDeletedFilesAreAsked()
        {
            sBackup("a.txt", "kept", dtOld);
            string sGone = sBackup("gone.txt", "deleted later", dtOld);
            File.Delete(sGone);
            oServer.oStore.bRemove(sGuid, "0/" + sGone);

            oRestore(sMarker(sItem(sSource, true), 1, 1), true);
            Assert.False(File.Exists(Path.Combine(sOut, "gone.txt")));

            oRestore(sMarker(sItem(sSource, true), 1, 1, "<RestoreDeleted>True</RestoreDeleted>"), true);
            AssertRestored(Path.Combine(sOut, "gone.txt"), "deleted later", dtOld);
        }

        [Fact]
        public void Restore_ColdStorage()
        {
            sBackup("cold.txt", "frozen", dtOld);

            oRestore(sMarker(sItem("Cold Storage/" + sSource, true), 1, 1), true);

            AssertRestored(Path.Combine(sOut, "cold.txt"), "frozen", dtOld);
        }

        [Fact]
        public void Restore_PathNotOnServer_FailsOnlyThatItem()
        {
            string sPath = sBackup("a.txt", "alpha", dtOld);
            string sMissing = Path.Combine(sSource, "missing.txt");

            RestoreDriver oDriver = oRestore(sMarker(sItem(sPath, false) + sItem(sMissing, false), 1, 1), false);

            AssertRestored(Path.Combine(sOut, "a.txt"), "alpha", dtOld);
            RestoreWorkers.FinishedItems oFailed = oDriver.Results.Values.Single(r => !r.IsSuccess);
            Assert.Equal(sMissing, oFailed.ItemPath);
            Assert.Equal(RestoreErrors.COPYERR_MISSING_FILE, oFailed.ErrorCode);
        }

        [Fact]
        public void Restore_WrongPassword_ListingEndsWithTheError()
        {
            sBackup("a.txt", "alpha", dtOld);
            oInfo.AccountPassWord = "wrong";

            oRestore(sMarker(sItem(sSource, true), 1, 1), false);
            oRestore(sMarker(sItem(sSource, true), 1, 1, sRange(dtOld.AddDays(-1), dtOld.AddDays(1))), false);

            Assert.False(File.Exists(Path.Combine(sOut, "a.txt")));
        }

        [Fact]
        public void DalvoniaRestoreStart_RemoteRequestBecomesMarkerAndIsRestored()
        {
            sBackup("a.txt", "alpha", dtOld);
            string sRequest = "<root><MachineInfo><GUID>" + sGuid + "</GUID><EncryptionPassword>archive-secret</EncryptionPassword><Flags>256</Flags></MachineInfo><Items>" + sItem(sSource, true)
                + "</Items><ParentPath>" + sSource + "</ParentPath><RestoreLocation>1</RestoreLocation><AlternativePath>" + sOut
                + "</AlternativePath><ReplaceOption>1</ReplaceOption></root>";
            oServer.vSetRemoteRestore(sGuid, sRequest);

            // What DalvoniaRestore.exe does after setting up settings and logger.
            ManualResetEvent evtDone = new ManualResetEvent(false);
            GetRemoteRestoreParams oParams = new GetRemoteRestoreParams();
            oParams.SetSettings(Settings.GetInstance());
            oParams.RemoteRestoreComplete += () => evtDone.Set();
            oParams.vSendOnlineHandlerRequest(oInfo);
            Assert.True(evtDone.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.DoesNotContain("archive-secret", File.ReadAllText(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath));
            oRestore(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath, true);

            AssertRestored(Path.Combine(sOut, "a.txt"), "alpha", dtOld);
        }
    }
}
