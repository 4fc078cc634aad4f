/*
 * Restores application data from a downloaded backup archive and builds a local archive of the
 * same data for upload. RestoreData starts a worker thread that downloads the archive from
 * BackupDataURL into the temporary archive folder. The download handler's callbacks, RetryDownload
 * and AbortArchive signal three shared ManualResetEvents, and RestoreData waits on them to decide
 * whether to finish, restart or stop. After a good download, ExtractBackupArchive unpacks the zip
 * into the job and data folders, checks that the required files are present, and rolls back on
 * failure. The upload path copies settings files into a folder, zips them, writes a ".gsxml"
 * metadata file beside the zip and passes the folder to an Upload handler, with static helpers
 * building and storing a machine key.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Globalization;
using System.Diagnostics;
using System.Net;
using Ionic.Zip;
using LanreNor;
using Microsoft.Win32;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using System.Data.SQLite;
using System.Collections.Generic;

namespace Dalvonia.ContinueBackupManager
{
    /// <summary>
    /// Holds per-run state in instance fields, so one instance serves one restore or one upload at
    /// a time. Its public members are the restore entry point, the retry and abort signals, and the
    /// static machine-key helpers.
    /// </summary>
    public class BackupDataArchiveManager
    {
        #region Members
        /// <summary>
        /// RestoreData refuses to run when this is null or empty. The same URL is the target of the
        /// HEAD request in GetArchiveSize and the download source, and its hash becomes the
        /// download entry's file ID.
        /// </summary>
        public string BackupDataURL { get; set; }
        /// <summary>
        /// Passed unchanged to DownloadHandler.DoDownload by the download thread.
        /// </summary>
        public MachineInfo MachineInfo { get; set; }
        /// <summary>
        /// Byte count reported by the server's Content-Length header, or 0 when it could not be
        /// read; it is passed as the expected size of the single download entry.
        /// </summary>
        private ulong _archiveSize = 0;
        /// <summary>
        /// Result of the last RestoreData call, kept as well as returned.
        /// </summary>
        private bool _bOperationSuccess = false;
        /// <summary>
        /// Written by the download callbacks on the download handler's thread and read by
        /// RestoreData after its wait. OnDownloadComplete makes it true only for NoError, and
        /// OnErrorEvent makes it false.
        /// </summary>
        private bool _bDownloadSuccess = false;
        /// <summary>
        /// Each of these three events is created anew at the start of RestoreData. Until then they
        /// are null, so RetryDownload and AbortArchive do nothing and OperationAborted returns
        /// false.
        /// </summary>
        private ManualResetEvent _downloadCompleteEvent;
        private ManualResetEvent _retryDownloadEvent;
        private ManualResetEvent _abortEvent;
        /// <summary>
        /// Replaced on every pass of the download loop by DoDownload. RestoreData uses it to stop
        /// the current transfer before it starts another pass or leaves the loop.
        /// </summary>
        private DownloadHandler _downloadHandler = null;
        private Thread _downloadThread = null;
        /// <summary>
        /// Code from the latest error or completion callback.
        /// </summary>
        private LanreNor.DalvoniaErrorCodes _lastErrorCode = DalvoniaErrorCodes.NoError;
        /// <summary>
        /// Set by SendArchiveToServer so that AbortArchive can stop an upload that is in progress.
        /// </summary>
        private Upload _uploadHandler = null;
        private readonly object _archiveLock = new object();
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes, the buffer size of the FileStream that AddFilesToArchive
        /// saves the zip through.
        /// </summary>
        private const int BUFFER_SIZE = 1024 * 1024; // 1MB
        #endregion

        #region Events
        /// <summary>
        /// Raised from OnErrorEvent with the download handler's error code, before the waiting
        /// restore is released.
        /// </summary>
        public delegate void RestoreDataErrorDelegate(LanreNor.DalvoniaErrorCodes code);
        public event RestoreDataErrorDelegate ErrorEvent = null;
        /// <summary>
        /// Receives whole percentages from 0 to 100, computed in OnProgressEvent.
        /// </summary>
        public delegate void RestoreDataProgressDelegate(int percentageDone);
        public event RestoreDataProgressDelegate ProgressEvent = null;
        #endregion

        #region Methods
        #region Event Handling methods
        /// <summary>
        /// Handles download errors. Subscribers are notified and the failure flag is cleared before
        /// the completion event is set. By the time RestoreData wakes, _bDownloadSuccess already
        /// reads false, and WaitAny returns index 0, so the loop ends without a retry.
        /// </summary>
        public void OnErrorEvent(LanreNor.DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Error downloading Archive: " + code.ToString());
            _lastErrorCode = code;
            if (ErrorEvent != null)
                ErrorEvent(code);
            _bDownloadSuccess = false;
            _lastErrorCode = code;

            if (_downloadCompleteEvent != null)
                _downloadCompleteEvent.Set();
        }

        /// <summary>
        /// The percentage is transferred / totalSize * 100, truncated when cast to int. For
        /// example, 250 of 1000 bytes gives 25. A totalSize of 0 or less raises nothing, which
        /// avoids a division by zero. The other arguments are ignored.
        /// </summary>
        public void OnProgressEvent(string fileName, long transferred, long totalSize, int fileCount, long uploadedBuffer, ulong fileID)
        {
            if (ProgressEvent != null && totalSize > 0)
                ProgressEvent((int)(((double)transferred / (double)totalSize) * 100));
        }

        /// <summary>
        /// Any code other than NoError counts as a failed download. The file ID, restore error and
        /// copy flag are not used. Setting the event releases RestoreData's wait at index 0.
        /// </summary>
        public void OnDownloadComplete(LanreNor.DalvoniaErrorCodes code, ulong fileID, LanreNor.RestoreErrors error, bool bNeedCopy)
        {
            CoreStaticMembers.ologger.LogToFile("Download Completed: " + code.ToString());
            _bDownloadSuccess = (code == DalvoniaErrorCodes.NoError) ? true : false;
            _lastErrorCode = code;
            if (_downloadCompleteEvent != null)
                _downloadCompleteEvent.Set();
        }
        #endregion

        /// <summary>
        /// Makes RestoreData stop the current download thread and start a new one. It has no effect
        /// before RestoreData has created its events.
        /// </summary>
        public void RetryDownload()
        {
            if (_retryDownloadEvent != null)
            {
                _retryDownloadEvent.Set();
            }
        }

        /// <summary>
        /// The abort event stays set, because it is a manual-reset event. RestoreData's wait ends,
        /// and every later OperationAborted check returns true until the next RestoreData call
        /// replaces the event. An upload that is running is stopped through its handler as well.
        /// </summary>
        public void AbortArchive()
        {
            if (_abortEvent != null)
                _abortEvent.Set();

            if (_uploadHandler != null)
            {
                _uploadHandler.vAbrot();
            }
        }

        /// <summary>
        /// WaitOne(0) only polls the event's state and does not block. CreateDataArchive and
        /// AddFilesToArchive call this too, but they see an abort only after RestoreData has
        /// created _abortEvent.
        /// </summary>
        public bool OperationAborted()
        {
            return (_abortEvent != null && _abortEvent.WaitOne(0));
        }

        /// <summary>
        /// Blocks the caller until the download completes, fails or is aborted, restarting the
        /// download each time a retry is signalled. It returns true only when the download
        /// succeeded, no abort was signalled and extraction passed its integrity check.
        /// </summary>
        public bool RestoreData()
        {
            if (string.IsNullOrEmpty(BackupDataURL))
            {
                CoreStaticMembers.ologger.LogError("Invalid or no URL specified for backup data");
                return false;
            }

            //Get Archive Size
            _archiveSize = GetArchiveSize();

            // The temporary folder is created if needed and then emptied, so an archive left from
            // an earlier run cannot be mistaken for this download.
            string destination = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;
            if (!Directory.Exists(destination))
                Directory.CreateDirectory(destination);

            PathHelper.EmptyDirectory(destination);
            destination = Path.Combine(destination, "ZArchive.zip");

            // Fresh events on every call discard any retry or abort signal left from a previous
            // restore.
            _downloadCompleteEvent = new ManualResetEvent(false);
            _retryDownloadEvent = new ManualResetEvent(false);
            _abortEvent = new ManualResetEvent(false);
            bool resumeDownload = false;

            // Each pass runs one download on a new thread and waits for one of the three signals.
            do
            {
                // The lambda captures destination and reads BackupDataURL and _archiveSize, so a
                // retry downloads the same URL to the same file.
                _downloadThread = new Thread(() => DoDownload(BackupDataURL, destination, _archiveSize));
                _downloadThread.Start();

                // WaitAny returns the lowest index among the events that are set. If completion
                // and abort are both set, case 0 is taken, and the abort is still caught later by
                // OperationAborted.
                switch (WaitHandle.WaitAny(new WaitHandle[] { _downloadCompleteEvent, _retryDownloadEvent, _abortEvent }))
                {
                    case 0://Download Complete
                        resumeDownload = false;
                        break;
                    // The retry event must be reset here. Otherwise the next WaitAny would return
                    // at once with index 1 and the loop would never stop.
                    case 1://Retry Download
                        resumeDownload = true;
                        _retryDownloadEvent.Reset();
                        break;
                    // Abort only ends the loop. The result below becomes false because
                    // OperationAborted now returns true.
                    case 2://Abort

                        resumeDownload = false;
                        break;
                }

                // The handler is stopped and the thread is aborted and joined after every outcome,
                // so at most one download thread is alive when the next pass starts or the method
                // goes on to extraction.
                if (_downloadHandler != null)
                    _downloadHandler.vDownloadAbort(true);

                if (_downloadThread != null && _downloadThread.IsAlive)
                {
                    _downloadThread.Abort();
                    _downloadThread.Join();
                }
            }
            while (resumeDownload);

            // The && operators short-circuit, so extraction runs only after a successful download
            // that was not aborted.
            _bOperationSuccess = _bDownloadSuccess && !OperationAborted() && ExtractBackupArchive(destination);
            return _bOperationSuccess;
        }

        /// <summary>
        /// Runs on the worker thread that RestoreData starts. new CultureInfo(String.Empty) is the
        /// invariant culture, so formatting on this thread does not depend on the user's locale. A
        /// new handler is built and wired to this instance's callbacks on every pass.
        /// </summary>
        private void DoDownload(string sourceURL, string destination, ulong size)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            _downloadHandler = new DownloadHandler();
            // Single-threaded mode fetches the one archive file as a single transfer.
            _downloadHandler.MultiThreadedDownload = false;
            _downloadHandler.SetSettings(Settings.GetInstance());
            _downloadHandler.eventDownloadComplete += new DownloadHandler.DownloadCompleteDelegate(OnDownloadComplete);
            _downloadHandler.eventDownloadProgress += new DownloadHandler.DownloadProgressDelegate(OnProgressEvent);
            _downloadHandler.eventDownloadError += new DownloadHandler.DownloadErrorDelegate(OnErrorEvent);

            List<RestoreWorkers.DownloadFileInfo> fileList = new List<RestoreWorkers.DownloadFileInfo>();
            // The list holds exactly one entry: the whole archive, identified by a hash of its URL
            // and written to the destination path.
            fileList.Add(new RestoreWorkers.DownloadFileInfo() { fileID = HashGenerator.uComputeHashForString(sourceURL), sDownloadDestination = destination, size = size, sURL = sourceURL });

            _downloadHandler.DoDownload(MachineInfo, fileList);
        }

        /// <summary>
        /// Unpacks the downloaded zip with up to 10 whole-archive attempts. It sends snapshots.db
        /// and hybrid.db to the data folder and every other entry to the job folder. It then
        /// empties the temporary folder, checks for the three required files and, on any failure,
        /// restores or deletes what it wrote. sourcePath sits inside the temporary folder, so the
        /// downloaded zip is removed whether or not extraction succeeds.
        /// </summary>
        private bool ExtractBackupArchive(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
                return false;

            #region Extraing destination
            // extractedFiles lists every path written, with repeats across retries. backupFiles
            // maps a path to a temporary copy of the file that was there before the first write.
            List<string> extractedFiles = new List<string>();
            Dictionary<string, string> backupFiles = new Dictionary<string, string>();

            bool fExtractSuccess = false;
            // This is not reset between attempts, so flags set by a failed attempt stay set.
            ArchiveIntegrity fileExistState = ArchiveIntegrity.None;
            // Attempts follow one another with no delay, and each reopens the archive and starts
            // again from its first entry.
            for (int i = 0; i < 10; ++i)
            {
                try
                {
                    using (ZipFile archive = ZipFile.Read(sourcePath))
                    {
                        foreach (ZipEntry entry in archive)
                        {
                            string extractPath = Settings.GetInstance()._DalvoniaPaths.JobFolder;
                            string fileName = entry.FileName;

                            // If Archive contains Snapshots.db
                            if (String.Compare(fileName, "snapshots.db", true) == 0
                                || String.Compare(fileName, "hybrid.db", true) == 0)
                            {
                                // The data folder is created when missing, because
                                // ExtractBackupArchive writes the databases there.
                                extractPath = Settings.GetInstance()._DalvoniaPaths.DataFolderPath;
                                if (!System.IO.Directory.Exists(extractPath))
                                {
                                    System.IO.Directory.CreateDirectory(extractPath);
                                }
                            }

                            // The flag is recorded from the entry name alone, compared
                            // case-insensitively, so "MachineInfo.xml" as written by CopyAppData
                            // sets MacInfExist.
                            if (String.Compare(fileName, "Snapshots.db", true) == 0)
                                fileExistState |= ArchiveIntegrity.SnapshotsExist;
                            else
                                if (String.Compare(fileName, "Config.xml", true) == 0)
                                    fileExistState |= ArchiveIntegrity.ConfigExist;
                                else
                                    if (String.Compare(fileName, "machineinfo.xml", true) == 0)
                                        fileExistState |= ArchiveIntegrity.MacInfExist;

                            // IsPathInsideFolder rejects names that resolve outside the target
                            // folder, such as "../x.xml". A rejected entry is logged and skipped,
                            // and the remaining entries are still extracted.
                            if (!IsPathInsideFolder(extractPath, fileName))
                            {
                                CoreStaticMembers.ologger.LogError("Skipping archive entry outside of extraction folder: " + fileName);
                                continue;
                            }

                            CoreStaticMembers.ologger.LogToFile("Extracting: " + extractPath + "\\" + fileName);

                            //Build extracted file path
                            string extractedFilePath = Path.Combine(extractPath, fileName);
                            // Keep a copy of a file that existed before extraction so it can be put back
                            if (!extractedFiles.Contains(extractedFilePath) && !backupFiles.ContainsKey(extractedFilePath) && File.Exists(extractedFilePath))
                            {
                                // GetTempFileName creates an empty file with a unique name, and
                                // the copy overwrites it.
                                string backupPath = Path.GetTempFileName();
                                File.Copy(extractedFilePath, backupPath, true);
                                backupFiles[extractedFilePath] = backupPath;
                            }
                            //AddFile Extracted File Path to extractedFiles
                            extractedFiles.Add(extractedFilePath);

                            // Existing files are overwritten without prompting. The existence
                            // check below turns a silent failure into an exception, which sends
                            // control to the catch block and starts another attempt.
                            entry.Extract(extractPath, ExtractExistingFileAction.OverwriteSilently);
                            //make sure file exists
                            if (!File.Exists(extractedFilePath))
                            {
                                throw new Exception("Failed extracting file: " + extractedFilePath);
                            }
                        }
                    }
                    // Success is recorded only after every entry has been processed, and the break
                    // ends the retry loop.
                    fExtractSuccess = true;
                    break;
                }
                catch (Exception ex)
                {
                    fExtractSuccess = false;
                    CoreStaticMembers.ologger.LogException("Failed extracting data from Backup Archive");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    CoreStaticMembers.ologger.LogToFile("Retry Count: " + (i + 1));
                }
            }
            #endregion

            #region Clean Temporary directory
            // The temporary folder is emptied after both success and failure, and an error while
            // emptying it is ignored.
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) { }
            #endregion

            #region Integrity Test
            // Success requires all three flags. For example, Config.xml and MachineInfo.xml
            // without Snapshots.db give 1 | 4 = 5, SnapshotsExist (2) is missing, and the
            // extraction is treated as failed and rolled back.
            if (fExtractSuccess) //Extract success
            {
                #region Integrity Check
                if ((fileExistState & ArchiveIntegrity.ConfigExist) != ArchiveIntegrity.ConfigExist
                    || (fileExistState & ArchiveIntegrity.MacInfExist) != ArchiveIntegrity.MacInfExist
                    || (fileExistState & ArchiveIntegrity.SnapshotsExist) != ArchiveIntegrity.SnapshotsExist)
                {
                    CoreStaticMembers.ologger.LogError("Data archive did not pass integrity check, current integrity level: " + fileExistState.ToString());
                    fExtractSuccess = false;
                }
                #endregion
            }

            // After a failed extraction or integrity check, every file written is removed, and a
            // file that existed before extraction is put back from its copy instead. Each
            // delete is tried up to 10 times while the file still exists, and a path listed twice
            // is simply skipped the second time.
            if (fExtractSuccess == false)
            {
                foreach (string file in extractedFiles)
                {
                    string backupPath;
                    // The original is copied back and its temporary copy deleted. If the restore
                    // fails, the error is logged and the extracted version stays in place.
                    if (backupFiles.TryGetValue(file, out backupPath))
                    {
                        try
                        {
                            if (File.Exists(backupPath))
                            {
                                File.Copy(backupPath, file, true);
                                File.Delete(backupPath);
                            }
                        }
                        catch (Exception exp)
                        {
                            CoreStaticMembers.ologger.LogException("Failed to restore file: " + file, exp);
                        }
                        continue;
                    }
                    // Each attempt deletes the file with no pause. The loop ends as soon as the
                    // file is gone or after 10 attempts, and failures are only logged.
                    int num = 0;
                    while (File.Exists(file) && num < 10)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception exp)
                        {
                            CoreStaticMembers.ologger.LogException("Failed to delete archived file: " + file, exp);
                        }
                        num++;
                    }
                }
            }
            else
            {
                // On success the copies of the overwritten originals are no longer needed. A
                // failed delete is ignored and does not change the result.
                foreach (string backupPath in backupFiles.Values)
                {
                    try
                    {
                        File.Delete(backupPath);
                    }
                    catch (Exception) { }
                }
            }
            #endregion
            return fExtractSuccess;
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets a trailing separator so that a folder
        /// such as C:\Job does not accept C:\JobOther\a.xml by prefix. The comparison ignores case.
        /// A null or empty base means the current directory. A rooted relativePath replaces the
        /// base in Path.Combine and passes only if it lies under the base. Any exception, for
        /// example from invalid path characters, gives false.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string relativePath)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ArchiveBackupData()
        {
            Debug.Print("ContinueBackupManager. ArchiveBackupData --> Return immediately without uploading !!!!");
        }

        /// <summary>
        /// Builds the upload archive in a folder under the temporary archive path. It copies the
        /// settings files there, zips them into a ZArchive subfolder and uploads that subfolder
        /// unless an abort was signalled. Each failure is logged and ends the method without a
        /// result.
        /// </summary>
        private void CreateDataArchive()
        {
            string folder = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;
            if (string.IsNullOrEmpty(folder))
            {
                CoreStaticMembers.ologger.LogToFile("Failed getting temp path");
                return;
            }

            // The folder name is the product name followed by "Data", for example "DalvoniaData"
            // when unbranded.
            string winDalvoniaName = Settings.GetInstance()._brandingVars.IsBranded ? Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            winDalvoniaName += "Data";
            folder = Path.Combine(folder, winDalvoniaName);

            //Create or clear it of previous versions
            if (Directory.Exists(folder))
            {
                PathHelper.EmptyDirectory(folder);
            }
            else
            {
                Directory.CreateDirectory(folder);
            }

            //make sure it is there
            if (!Directory.Exists(folder))
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating temp directory");
                return;
            }

            // A false result means a required file could not be copied, and no archive is built.
            if (!CopyAppData(folder))
            {
                CoreStaticMembers.ologger.LogError("Failed copying backup files to temp directory");
                return;
            }

            //Create an archive
            string archivePath;
            // An empty path is treated as a failure even when CreateBackupArchive returns true.
            if (!CreateBackupArchive(folder, out archivePath) || string.IsNullOrEmpty(archivePath))
            {
                CoreStaticMembers.ologger.LogError("Failed creating archive of app data");
                return;
            }

            //Upload it
            if (!OperationAborted())
            {
                UploadArchive(archivePath);
            }
        }

        /// <summary>
        /// Reads a decimal string from a value under HKEY_CURRENT_USER. A missing value, an empty
        /// value or one Convert.ToUInt64 cannot parse all give 0. Result is true exactly when the
        /// key is non-zero, so a stored "0" looks the same as no key at all.
        /// </summary>
        public static ulong ReadMachineKeyFromRegistry(out bool Result)
        {
            string sValue = Policy.ReadRegistery(Microsoft.Win32.Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK", "MachineKey");
            ulong MachineKey = 0;
            if (!string.IsNullOrEmpty(sValue))
            {
                try
                {
                    MachineKey = Convert.ToUInt64(sValue);
                }
                catch (Exception)
                {
                    MachineKey = 0;
                }
            }
            Result = MachineKey != 0;
            return MachineKey;
        }

        /// <summary>
        /// The value is written only if the registry key could be created or opened. When that
        /// fails, nothing is written and nothing is logged. The key is stored as its decimal
        /// string, which ReadMachineKeyFromRegistry parses back.
        /// </summary>
        public static void SaveMachineKeyInRegistry(ulong MachineKey)
        {
            bool rslt = Policy.CreateRegistryKey(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK");
            if (rslt)
            {
                bool wrr = Policy.WriteToRegistry(Microsoft.Win32.Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\GZMK", "MachineKey", MachineKey.ToString());
                CoreStaticMembers.ologger.LogToFile("Machine Key written to registry: " + (wrr ? "Success" : "Failed"));
            }
        }

        /// <summary>
        /// Concatenates the Windows user name, the given GUID and the InstallDate and ProductId
        /// values from HKEY_LOCAL_MACHINE, then hashes the result. It returns 0 when the GUID or
        /// either registry value is null or empty.
        /// </summary>
        public static ulong BuildMachineKey(string machineGUID)
        {
            if (String.IsNullOrEmpty(machineGUID))
                return 0;

            string sInstallDate = Policy.ReadRegistery(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallDate");
            string sProductID = Policy.ReadRegistery(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductId");

            if (String.IsNullOrEmpty(sInstallDate) || String.IsNullOrEmpty(sProductID))
                return 0;

            string sMachineKey = Environment.UserName + machineGUID + sInstallDate + sProductID;
            ulong MachineKeyHash = HashGenerator.uComputeHashForString(sMachineKey);

            return MachineKeyHash;
        }

        #region Archive Manager Methods

        /// <summary>
        /// Each value is a separate bit, so found files are combined with |. All three together
        /// give 1 | 2 | 4 = 7.
        /// </summary>
        [Flags]
        private enum ArchiveIntegrity
        {
            None = 0,
            ConfigExist = 1,
            SnapshotsExist = 2,
            MacInfExist = 4
        }

        /// <summary>
        /// Copies the settings files into destinationDirectory under fixed names, overwriting
        /// existing ones. MachineInfo, Snapshots.db, Config, Data and Policy must copy.
        /// DataSelection, DataSelectionCSTree, AutoExclude, AutoExcludeEx and Filters are skipped
        /// when absent but fail the whole copy if a present file cannot be copied. The rest are
        /// logged and skipped on error. A false return leaves the files already copied in place.
        /// </summary>
        private bool CopyAppData(string destinationDirectory)
        {
            Settings settings = Settings.GetInstance();
            //copy machineinfo.xml
            try
            {
                File.Copy(settings._DalvoniaPaths.MachineInfoPath, Path.Combine(destinationDirectory, "MachineInfo.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying MachineInfo.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy Snapshots.db
            try
            {
                File.Copy(settings._DalvoniaPaths.DBPath, Path.Combine(destinationDirectory, "Snapshots.db"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying snapshots.db");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy Hybrid.db if exists
            try
            {
                // Hybrid.db is optional both ways: a missing file is skipped and a failed copy is
                // only logged.
                if (File.Exists(settings._DalvoniaPaths.HybridDBPath))
                {
                    File.Copy(settings._DalvoniaPaths.HybridDBPath, Path.Combine(destinationDirectory, "Hybrid.db"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Hybrid.db");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy Config.xml
            try
            {
                File.Copy(settings._DalvoniaPaths.ConfigPath, Path.Combine(destinationDirectory, "Config.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Config.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy Data.xml
            try
            {
                File.Copy(settings._DalvoniaPaths.DataXMLPath, Path.Combine(destinationDirectory, "Data.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Data.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy Policy.xml
            try
            {
                File.Copy(settings._DalvoniaPaths.PolicyXMLPath, Path.Combine(destinationDirectory, "Policy.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Policy.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy DataSelection.xml
            try
            {
                // Here a missing file is allowed, but a file that exists and cannot be copied
                // returns false.
                if (File.Exists(settings._DalvoniaPaths.DataSelectionPath))
                {
                    File.Copy(settings._DalvoniaPaths.DataSelectionPath, Path.Combine(destinationDirectory, "DataSelection.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            // Copy DataSelectionCSTree.xml
            try
            {
                if (File.Exists(settings._DalvoniaPaths.DataSelectionFreePath))
                {
                    File.Copy(settings._DalvoniaPaths.DataSelectionFreePath, Path.Combine(destinationDirectory, "DataSelectionCSTree.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy AutoExclude.xml
            try
            {
                if (File.Exists(settings._DalvoniaPaths.AutoExcludeXMLPath))
                {
                    File.Copy(settings._DalvoniaPaths.AutoExcludeXMLPath, Path.Combine(destinationDirectory, "AutoExclude.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExclude.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy AutoExcludeEx.xml
            try
            {
                if (File.Exists(settings._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    File.Copy(settings._DalvoniaPaths.AutoExcludeXMLPathEx, Path.Combine(destinationDirectory, "AutoExcludeEx.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExcludeEx.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy Filters.xml
            try
            {
                if (File.Exists(settings._DalvoniaPaths.FiltersPath))
                {
                    File.Copy(settings._DalvoniaPaths.FiltersPath, Path.Combine(destinationDirectory, "Filters.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Filters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            //Copy SmartSelection.xml
            try
            {
                if (File.Exists(settings._DalvoniaPaths.Editable_SmartSelectionXMLPath))
                {
                    File.Copy(settings._DalvoniaPaths.Editable_SmartSelectionXMLPath, Path.Combine(destinationDirectory, "SmartSelection.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SmartSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy QueueGUI.xml
            try
            {
                // Several files here are read from the job folder by a fixed name rather than from
                // a configured path.
                string queueGUIPath = Path.Combine(settings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                if (File.Exists(queueGUIPath))
                {
                    File.Copy(queueGUIPath, Path.Combine(destinationDirectory, "QueueGUI.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying QueueGUI.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy CESConfig.xml
            try
            {
                if (File.Exists(settings._DalvoniaPaths.CESConfigPath))
                {
                    File.Copy(settings._DalvoniaPaths.CESConfigPath, Path.Combine(destinationDirectory, "CESConfig.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying CESConfig.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy Overlay.dat
            try
            {
                if (File.Exists(settings._DalvoniaPaths.OvelayStateXMLPath))
                {
                    File.Copy(settings._DalvoniaPaths.OvelayStateXMLPath, Path.Combine(destinationDirectory, "Overlay.dat"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Overlay.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy DriveInfo.dat
            try
            {
                if (File.Exists(settings._DalvoniaPaths.DrivesInfoFilePath))
                {
                    File.Copy(settings._DalvoniaPaths.DrivesInfoFilePath, Path.Combine(destinationDirectory, "DriveInfo.dat"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DriveInfo.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy DataSelection_MissingDrives.xml
            try
            {
                string sourcePath = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelection_MissingDrives.xml");
                if (File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, Path.Combine(destinationDirectory, "DataSelection_MissingDrives.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy DataSelection_MissingUNC.xml
            try
            {
                string sourcePath = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelection_MissingUNC.xml");
                if (File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, Path.Combine(destinationDirectory, "DataSelection_MissingUNC.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy DataSelectionCSTree_MissingUNC.xml
            try
            {
                string sourcePath = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingUNC.xml");
                if (File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, Path.Combine(destinationDirectory, "DataSelectionCSTree_MissingUNC.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            //Copy DataSelectionCSTree_MissingDrives.xml
            try
            {
                string sourcePath = Path.Combine(settings._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingDrives.xml");
                if (File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, Path.Combine(destinationDirectory, "DataSelectionCSTree_MissingDrives.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            #region HybridFilters
            // Copy HyFilters.xml
            try
            {
                string path = settings._DalvoniaPaths.HybridFiltersPath;
                if (File.Exists(path))
                {
                    File.Copy(path, Path.Combine(destinationDirectory, "HyFilters.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying HyFilters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            #endregion

            return true;
        }

        /// <summary>
        /// The metadata file must exist before sending, because it is written beside the zip and
        /// SendArchiveToServer uploads the whole folder. True means no exception reached this
        /// method; the outcome of the transfer is handled in OnUploadComplete and OnUploadError.
        /// </summary>
        private bool UploadArchive(string archivePath)
        {
            try
            {
                if (!GenerateSystemMetaData(archivePath))
                {
                    throw new Exception("Failed Generating Meta File");
                }
                SendArchiveToServer(Path.GetDirectoryName(archivePath));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception uploading Dalvonia system archive");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A new Upload handler is created for each call and kept in _uploadHandler so AbortArchive
        /// can reach it. The request is sent with a newly constructed MachineInfo, not with the
        /// MachineInfo property.
        /// </summary>
        private void SendArchiveToServer(string archiveDirectory)
        {
            //Handle online event
            _uploadHandler = new Upload(false, true, archiveDirectory);
            _uploadHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnUploadError);
            _uploadHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(OnUploadComplete);
            _uploadHandler.UploadProgress += new SharedEvents.FileProgressDelegate(OnUploadProgress);
            _uploadHandler.SetCustomUploadDirectory(archiveDirectory);

            _uploadHandler.vSendOnlineHandlerRequest(new MachineInfo());
        }

        /// <summary>
        /// Emptying the temporary archive folder removes the local zip and its metadata file, which
        /// CreateDataArchive placed under that folder. The XML response is not used.
        /// </summary>
        private void OnUploadError(LanreNor.DalvoniaErrorCodes enumErrorCode, string sXmlResponse)
        {
            CoreStaticMembers.ologger.LogError("Error uploading backup data Archive: " + enumErrorCode.ToString());
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) { }
        }

        private void OnUploadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isVerify)
        {
        }

        /// <summary>
        /// Only the first error code decides success, and an empty array counts as failure. The
        /// local time is recorded only on success, but the temporary folder is emptied in both
        /// cases.
        /// </summary>
        private void OnUploadComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            if (errorCode.Length > 0 && errorCode[0] == DalvoniaErrorCodes.NoError)
            {
                Settings.GetInstance().archiveConfig.lastArchiveUploadDate = DateTime.Now;
                Settings.GetInstance().SaveArchiveConfig();
            }
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes an XML document, with an OnlineApi root holding a GSXml element, to archivePath +
        /// ".gsxml". The file describes the archive's path, size, times, attributes, type and
        /// machine key. As a side effect it saves the machine key to the registry. Any exception,
        /// for example a missing archive when its length is read, is logged and gives false.
        /// </summary>
        public static bool GenerateSystemMetaData(string archivePath, Platforms.UploadArchiveType archive = Platforms.UploadArchiveType.BackupArchive)
        {
            try
            {
				Debug.Print ("Continue Backup Manager::GenerateSystemMetaData -> archiveBath {0}, archiveType : {1}", archivePath, archive);
                Dalvonia.BackupManager.FileFlags fileFlags = new Dalvonia.BackupManager.FileFlags();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
                XmlElement root = xmlDoc.CreateElement("OnlineApi");
                xmlDoc.AppendChild(root);
                XmlElement mdElement = xmlDoc.CreateElement("GSXml");
                root.AppendChild(mdElement);

                XmlElement srcElement = null;
                srcElement = xmlDoc.CreateElement("SourcePath");
                srcElement.InnerText = archivePath;
                mdElement.AppendChild(srcElement);

                XmlElement dstPath = xmlDoc.CreateElement("DestinationPath");
                string dstAddress = PathHelper.GetWindowsPhysicalPath(archivePath);
                // Backslashes become forward slashes and colons are dropped. A physical path of
                // C:\Temp\a.zip becomes C/Temp/a.zip.
                dstPath.InnerText = dstAddress.Replace("\\", "/").Replace(":", "");
                mdElement.AppendChild(dstPath);

                XmlElement IsSystemFilePath = xmlDoc.CreateElement("IsSystemFile");
                IsSystemFilePath.InnerText = "True";
                mdElement.AppendChild(IsSystemFilePath);

                XmlElement IsThumbnail = xmlDoc.CreateElement("IsThumbnail");
                IsThumbnail.InnerText = "False";
                mdElement.AppendChild(IsThumbnail);

                // FileInfo.Length throws when the archive does not exist, which sends control to
                // the catch and returns false.
                FileInfo fileInfo = new FileInfo(archivePath);
                XmlElement uploadSizeNode = xmlDoc.CreateElement("UploadSize");
                uploadSizeNode.InnerText = fileInfo.Length.ToString();
                mdElement.AppendChild(uploadSizeNode);

                //File cost.
                XmlElement fileCostNode = xmlDoc.CreateElement("FileCost");
                fileCostNode.InnerText = "0";
                mdElement.AppendChild(fileCostNode);

                //Uncompressed size.
                XmlElement uncompressedSizeNode = xmlDoc.CreateElement("UncompressedSize");
                uncompressedSizeNode.InnerText = "0";
                mdElement.AppendChild(uncompressedSizeNode);

                #region Disable Merge
                XmlNode disableMerge = xmlDoc.CreateElement("DisableMerge");
                disableMerge.InnerText = "True";
                mdElement.AppendChild(disableMerge);
                #endregion

                #region File Hash
                XmlElement fileHasElement = xmlDoc.CreateElement("FileHash");
                fileHasElement.InnerText = string.Empty;
                mdElement.AppendChild(fileHasElement);
                #endregion

                XmlElement fileMDate = xmlDoc.CreateElement("FileModificationDate");
                // ToFileTimeUtc gives Windows file-time ticks, counted in 100-nanosecond intervals
                // since 1601 UTC.
                fileMDate.InnerText = fileInfo.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                mdElement.AppendChild(fileMDate);
                XmlElement fileCDate = xmlDoc.CreateElement("FileCreationDate");
                fileCDate.InnerText = fileInfo.CreationTimeUtc.ToFileTimeUtc().ToString();
                mdElement.AppendChild(fileCDate);
                XmlElement fileAttrib = xmlDoc.CreateElement("FileAttributes");
                // The attributes are written as their integer flag value. For example, a file with
                // only the Archive attribute gives 32.
                fileAttrib.InnerText = Convert.ToInt32(fileInfo.Attributes).ToString();
                mdElement.AppendChild(fileAttrib);
                XmlElement CallbackElement = xmlDoc.CreateElement("CallbackPath");
                CallbackElement.InnerText = archivePath;
                mdElement.AppendChild(CallbackElement);

                //Flag is DalvoniaDataArchive
                XmlNode node = xmlDoc.CreateElement("IsDalvoniaDataArchive");
                node.InnerText = "True";
                mdElement.AppendChild(node);

				Debug.Print ("Continue Backup Manager -> set DataArchiveType to ({0}) which is equ : {1} ",archive, ((int)archive).ToString());
                XmlNode DataArchiveType = xmlDoc.CreateElement("DataArchiveType");
                // The enum is written as its numeric value, not its name.
                DataArchiveType.InnerText = ((int)archive).ToString();
                mdElement.AppendChild(DataArchiveType);

                //Machine key
                MachineInfo mi = new MachineInfo();
                mi.bloadMachineInfoFromDisk();
                // If the GUID loaded from disk is empty, BuildMachineKey returns 0, and that 0 is
                // still saved to the registry and written here.
                ulong machineKey = BackupDataArchiveManager.BuildMachineKey(mi.MachineGUID);

                BackupDataArchiveManager.SaveMachineKeyInRegistry(machineKey);
                XmlNode MachineKeyElement = xmlDoc.CreateElement("MachineKey");
                // The cast to long keeps the bits, so keys above long.MaxValue appear negative.
                // For example, 18446744073709551615 is written as -1.
                MachineKeyElement.InnerText = ((long)machineKey).ToString();
                mdElement.AppendChild(MachineKeyElement);

                XmlElement flagElement = xmlDoc.CreateElement("Flags");
                flagElement.InnerText = fileFlags.Flags.ToString();
                mdElement.AppendChild(flagElement);

                Settings.SaveXml(xmlDoc, archivePath + ".gsxml");
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + archivePath + ex.Message
                    , JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.WriteFile);
                return false;
            }
        }

        /// <summary>
        /// Create archive of backup data
        /// </summary>
        /// <param name="sourceFolder">Source file to be added.</param>
        /// <param name="destination">Resultant archive.</param>
        /// <returns></returns>
        private bool CreateBackupArchive(string sourceFolder, out string destination)
        {
            // The zip goes in a ZArchive subfolder of the source folder. Directory.GetFiles lists
            // only top-level files, so the subfolder and the zip being written are never added to
            // the archive. Directory.CreateDirectory does nothing when the folder already exists.
            string zArchivePath = Path.Combine(sourceFolder, "ZArchive");
            if (Directory.Exists(zArchivePath))
                PathHelper.EmptyDirectory(zArchivePath);

            Directory.CreateDirectory(zArchivePath);
            zArchivePath = Path.Combine(zArchivePath, "ZArchive.zip");
            destination = zArchivePath;
            string[] sourceFiles = Directory.GetFiles(sourceFolder);
            return AddFilesToArchive(sourceFiles, destination);
        }

        /// <summary>
        /// ToLower makes the match case-insensitive, so "Config.xml" matches "config.xml". If one
        /// of these files cannot be added, AddFilesToArchive fails.
        /// </summary>
        private static bool IsCriticalFile(string fileName)
        {
            switch (fileName.ToLower())
            {
                case "machineinfo.xml":
                case "snapshots.db":
                case "data.xml":
                case "filters.xml":
                case "config.xml":
                case "autoexclude.xml":
                case "autoexcludeex.xml":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a file to archive, supports in-place updating.
        /// </summary>
        /// <param name="fileSource">List of file sources</param>
        /// <param name="destinationFile">Archive file path.</param>
        /// <returns>true on success, false otherwise.</returns>
        private bool AddFilesToArchive(string[] fileSource, string destinationFile)
        {
            if (fileSource.Length == 0 || string.IsNullOrEmpty(destinationFile))
                return false;

            FileStream zipStream = null;
            try
            {
                using (ZipFile zipArchive = new ZipFile())
                {
                    // ReadWrite sharing lets other processes keep the file open while the archive
                    // is written.
                    zipStream = new FileStream(destinationFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, BUFFER_SIZE);
                    zipArchive.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;

                    foreach (string file in fileSource)
                    {
                        // An abort stops adding files, but the entries added so far are still
                        // saved, and the method returns true.
                        if (this.OperationAborted())
                            break;

                        try
                        {
                            // An empty directory name puts the file at the archive root, so its
                            // entry name is the bare file name that ExtractBackupArchive compares
                            // against.
                            zipArchive.AddFile(file, string.Empty);
                        }
                        catch (Exception)
                        {
                            string destFileName = Path.GetFileName(file);
                            if (IsCriticalFile(destFileName))
                                throw new Exception(string.Format("Unable to add critical file \"{0}\" to archive", destFileName));
                            
                        }
                    }
                    // Saving writes the whole archive to the stream in one call before the ZipFile
                    // is disposed. The stream is closed afterwards, separately.
                    zipArchive.Save(zipStream);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed adding entry to backup archive: " + fileSource);
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                try
                {
                    if (zipStream != null)
                        zipStream.Close();
                }
                catch (Exception) { }
                return false;
            }
            try
            {
                // Closing flushes the buffered stream. A failure here still counts as a failed
                // archive.
                if (zipStream != null)
                    zipStream.Close();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed closing archive stream: " + fileSource);
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Sends an HTTP HEAD request, so only headers are returned and no body. It returns the
        /// Content-Length in bytes, or 0 when the header is missing, not positive or above
        /// int.MaxValue (2,147,483,647), since int.TryParse fails on larger values. Any network or
        /// request error also gives 0.
        /// </summary>
        private ulong GetArchiveSize()
        {
            try
            {
                WebRequest request = WebRequest.Create(BackupDataURL);
                request.Method = "HEAD";  //HTTP `HEAD` method, which means we are not getting body, just the header
                using (WebResponse response = request.GetResponse())
                {
                    //Content Length is size in BYTES.
                    int ContentLength;
                    if (int.TryParse(response.Headers.Get("Content-Length"), out ContentLength))
                    {
                        if (ContentLength > 0)
                            return (ulong)ContentLength; //return the size of this file
                    }

                    response.Close();
                }
            }
            catch (Exception)
            {
                //ignore exceptions
            }
            return 0;
        }
        #endregion
    }
}
