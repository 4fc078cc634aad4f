/*
 * Runs one backup session: it wires a BackgroundWorker, a FilesPopulator scanner, compressor and
 * hash plugins and a file watcher together, then drives them with timers. The constructor creates
 * the worker and populator and loads settings and rename auto-exclude patterns. Start subscribes
 * to plugin and watcher events, cleans the cache folders, picks a scan mode, launches the worker
 * and then creates the status, rename, delete, archive and watcher-restart timers. When the
 * populator reports completion, scanning flags are cleared, an empty population ends the run, and
 * deleted items go to the purge thread. The worker, populator callbacks and timer threads share
 * m_backupList and the volatile flags.
 */
using JalteTra;
using Platforms;
using static Platforms.TaskScheduler;
using Platforms.VSSManager;
using static Dalvonia.Scanner;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Diagnostics;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using Dalvonia.DataXMlHandler;
using Dalvonia.HybridBackup;
using Dalvonia.Versioning;
using Dalvonia.xDeltaManager;
using LanreNor;
using DordeLix;
using DordeLix.Monitor;
namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {

        #region attributes
        public event CheckCacheDelegate CheckCache;
        // hard code const
        const long MinBlSize = 5242880L; // 5 MB 
        /// <summary>
        /// 1048576 bytes is 1024 * 1024, one mebibyte per copy buffer.
        /// </summary>
        const int CopyBufferSize = 1048576;
        double dCurrentSpeed = 0;
        double dCalculatedUploadSpeed;
        /// <summary>
        /// These flags are volatile because timer callbacks, the background worker and the
        /// populator callback run on different threads. Volatile makes each read see the latest
        /// write, but it does not make a read followed by a write atomic.
        /// </summary>
        volatile bool bShouldStartOMForUpload = true;
        volatile bool bShouldStartOMForCheckDeDup = true;
        volatile bool bShouldStartOMFornewfolder = true;
        volatile bool bShouldStartOMForPurge = true;
        volatile bool bShouldStartOMForRename = true;
        public bool bBackupManagerCompleted = false;
        /// <summary>
        /// Starts true. Start sets it to true whenever the populator is started. The populator
        /// completion handler and Start's no-scan path set it to false.
        /// </summary>
        public volatile bool bScanningStarted = true;
        volatile bool bDedupQueCompleteRecieved = false;
        volatile bool bnewfolderCompleteRecieved = false;
        VSSSnapshotManager _VSSManager = new VSSSnapshotManager(CoreStaticMembers.ologger);
        object VssInstanceLock = new object();
        xdeltaManager _BlManager = new xdeltaManager();
        BackupList m_backupList;
        BackgroundWorker BackgroundBackup;
        FilesReport _filesReportManager = null;
        public FilesPopulator oFilesPopulator;
        IBackupPlugin _ICompressorBackupPlugin;
        IBackupPlugin _IHashGeneratorPlugin;
        DataXMLHandler rulesHandler;

        int nConsumedFilesCount;
        int nUploadedCountPerBackupRun = 0;

        public DateTime dtiBackupStartTime;
        public DateTime dtiBackupFinishTime;
        public DateTime dtiNextBackupTime;
        public double dSettingsInterval;

        private Settings oSettings = Settings.GetInstance();
        public System.Collections.Generic.Dictionary<string, SearchDir> m_searchDirectories;

        PreviousJobRecovery oRecoveryObject;

        System.Timers.Timer oGlobalDeDupTimer = null;
        System.Timers.Timer onewfolderTimer = null;
        System.Timers.Timer oOnlineDeleteTimer = null;
        System.Timers.Timer oOnlineRenameTimer = null;
        System.Timers.Timer oSendUIStatus;
        System.Timers.Timer CheckUploadArchiveTimer = null;
        System.Timers.Timer oCheckRestartWatcherTimer = null;
        /// <summary>
        /// Start replaces this with a new, unsignaled event on every run.
        /// </summary>
        System.Threading.ManualResetEvent eventCahcelimitReached = null;
        List<DeletedFile> lstWatcherDeletedFiles = new List<DeletedFile>();
        Dictionary<ulong, RenameObject> _lstWatcherRenamedFiles = new Dictionary<ulong, RenameObject>();
        /// <summary>
        /// Filled by LoadRenameAutoExclude with PathPattern values whose next sibling node reads
        /// "1", after {0} in the pattern is replaced by the current user name.
        /// </summary>
        List<string> _renameAutoExclude = new List<string>(); 
        int nFirstTime = 0;
        XmlDocument xdoc_HashGeneratorPluginSettings;
        XmlDocument xdoc_CompressorPluginSettings;
        DataXMLHandler oCurrentIncludeHandler;
        DordeLix.DordeLix oWatcher;

        bool bRunCheckDeDupNow = false;

        double dTotalProgress = 0;
        /// <summary>
        /// Created with an initial count of zero and a maximum of nMaxEntriesSize. Start replaces
        /// it and releases nMaxEntriesSize - 1 slots.
        /// </summary>
        Semaphore oDeDupTempLimitSemaphore = new Semaphore(0, nMaxEntriesSize);

        OnlineHandlerBase oUploadOnlineHandler = null;
        OnlineHandlerBase oCheckDeDupOnlineHandler = null;
        OnlineHandlerBase onewfolderOnlineHandler = null;
        OnlineHandlerBase oPurgeOnlineHandler = null;
        OnlineHandlerBase oRemoveOnlineHandler = null;
        OnlineHandlerBase oThumbsUploadOnlineHandler = null;
        OnlineHandlerBase oRenameOnlineHandler = null;
        UpdateBackupDate oUpdateBackupDate = null;

        /// <summary>
        /// Default cap. AbortBackgroundWorker and Start reload it from the policy key
        /// AppConfig:MaxCacheCount. They fall back to 10000 when the value is missing, cannot be
        /// parsed, or is zero or negative.
        /// </summary>
        long MaximumAllowedCacheCount = 10000;

        /// <summary>
        /// Created signaled, so any thread waiting on it passes straight through until something
        /// calls Reset.
        /// </summary>
        public ManualResetEvent mrePauseEvent = new ManualResetEvent(true);

        public List<GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<GlobalRuleObj>();

        System.Threading.Thread oUploadThread;
        System.Threading.Thread _uploadArchiveThread;
        BackupDataArchiveManager _backupArchiveManager;
        bool _bHybridReIndexStarted;
        long _totalReIndexCount;
        long _totalReindexSize;
        long _totalReindexSizeProcessed;
        long _totalReindexCountProcessed;

        /// <summary>
        /// Zero ticks is DateTime.MinValue. Start overwrites it with DateTime.Now.
        /// </summary>
        DateTime dtLastCacheCheckTime = new DateTime(0L);
        long lBackupCacheSize = 0;
        int nBackupCacheFilesCount = 0;
        System.Threading.Thread _restartWatcherThread = null;
        readonly HybridFiltersManager _hybridFiltersManager = new HybridFiltersManager();
        object extensionsLock = new object();
        List<string> aForcedVSSExtensions = new List<string>();
        List<string> aBLExtensions = new List<string>();
        object timerLockObject = new object();
        System.Threading.Thread _SyncBackupThread = null;
        public volatile bool bProcessingStarted = false;
        object _coldStorageLock = new object();
        object _ocrLock = new object();
        ColdStorageValidator _ColdStorageVal = null;
        LanreNor.DataSelectionScaner.OCRValidator _ocrValidator = null;
        object ODeDupLockObject = new object();
        object OnewfolderLockObject = new object();
        Dictionary<string, SkippedItems> DicSkippedFiles = new Dictionary<string, SkippedItems>();
        public ManualResetEvent AbortHybridReIndexEvent = null;
        object DBLock = new object();
        DateTime lastCheckTime = DateTime.MinValue;
        bool bLastCheckResult = true;
        object PurgeLock = new object();

        #endregion attributes

        #region def_vars

        public virtual event BackupManagerProgress BackupManagerProgressEvent;
        public virtual event BackupManagerComplete BackupManagerCompleteEvent;
        public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;
        public virtual event BackupManagerSendUIStatus BackupManagerSendUIStatusEvent;
        public virtual event BackupManagerUserFlagsUpdated BackupManagerBackupManagerUserFlagsUpdatedEvent;
        public virtual event DeletedFilesFromWebRecieved WebDeletedfilesRecievedEvent;
        public event ScannerCompleted MainScannerCompletedEvent;
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;
        /// <summary>
        /// Start passes this document to the hash generator plugin's bSetSettings, so assign it
        /// before Start runs.
        /// </summary>
        public XmlDocument HashGeneratorPluginSettings
        {
            get
            {
                return xdoc_HashGeneratorPluginSettings;
            }

            set
            {
                xdoc_HashGeneratorPluginSettings = value;
            }
        }
        public XmlDocument CompressorPluginSettings
        {
            get
            {
                return xdoc_CompressorPluginSettings;
            }

            set
            {
                xdoc_CompressorPluginSettings = value;
            }
        }
        /// <summary>
        /// Start dereferences this plugin and the hash plugin with no null check, so both must be
        /// assigned before Start; otherwise it throws NullReferenceException.
        /// </summary>
        public IBackupPlugin CompressorBackupPlugin
        {
            get
            {
                return _ICompressorBackupPlugin;
            }

            set
            {
                _ICompressorBackupPlugin = value;
            }
        }
        public IBackupPlugin HashGeneratorBackupPlugin
        {
            get
            {
                return _IHashGeneratorPlugin;
            }

            set
            {
                _IHashGeneratorPlugin = value;
            }
        }

        public bool bRunBackupNow = false;
        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set and then returns to unsignaled by
        /// itself.
        /// </summary>
        public readonly System.Threading.AutoResetEvent eventRunBackupNow = new AutoResetEvent(false);
        public volatile bool bBackupManagerFinished = false;
        public bool bBackupManagerWaiting = true;
        public volatile bool bBackupManagerPaused = false;
        public volatile bool bBackupManagerResumed = false;
        public volatile bool bBackupManagerAborted = false;
        //this variable  use to asign user's Aborted action
        public volatile bool bBackupManagerAbortedStatus = false;
        //this variable use to asign Soft Aborted like when profile unchecked or net disconnection
        public volatile bool bBackupManagerSoftAbortedStatus = false;
        public volatile bool bPopulationFinished = false;
        /// <summary>
        /// Compared with dtiNextBackupTime inside oSendUIStatus_Elapsed, under the NextRunSync
        /// lock, to decide whether the next-run time may move forward.
        /// </summary>
        public DateTime LastHandledIntervalTime = DateTime.MinValue;
        /// <summary>
        /// Lock object that serializes updates to the interval schedule fields in the UI status
        /// timer.
        /// </summary>
        public object NextRunSync = new object();
        public bool IsFirstSchedule = true;
        /// <summary>
        /// Set by StartWatcherTimer and passed back as bForceNew on the next watcher-timer tick, so
        /// a timer built while m_backupList was null is rebuilt on its next tick.
        /// </summary>
        bool isForceStartNextTime = false;
        bool bPopulatorEventSet = false;

        #endregion def_vars        

        #region 001 destructor
        /// <summary>
        /// Runs on the finalizer thread at a point chosen by the garbage collector, so these
        /// cleanup steps can happen long after the object is last used. Each step is guarded by its
        /// own null check.
        /// </summary>
        ~BackupManager()
        {
            if (oSendUIStatus != null)
            {
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }

            if (m_backupList != null)
            {
                // Writes the list out before dropping the reference. Start's Continue case calls
                // LoadFromDisk(-1) on the list.
                m_backupList.DumpToDisk();
                m_backupList = null;
            }

            if (_hybridDB != null)
                _hybridDB.DisconnectDB();
            if (_filesReportManager != null)
            {
                _filesReportManager.AbortFilesReporter();
            }
        }
        #endregion destructor

        /// <summary>
        /// Tears down an existing worker and then reloads the cache-count cap. Each teardown step
        /// has its own empty catch, so Dispose and the reload still run if CancelAsync throws. When
        /// BackgroundBackup is null, nothing happens at all.
        /// </summary>
        private void AbortBackgroundWorker()
        {
            if (BackgroundBackup != null)
            {
                try
                {
                    // CancelAsync only sets CancellationPending for DoWork to observe. It throws
                    // InvalidOperationException when the worker does not support cancellation, and
                    // the empty catch absorbs that.
                    BackgroundBackup.CancelAsync();
                }
                catch (System.Exception)
                {
                }
                try
                {
                    BackgroundBackup.Dispose();
                }
                catch (System.Exception)
                {
                }
                BackgroundBackup = null;
                try
                {
                    // The cast and long.Parse throw on a null or non-numeric value, and the catch
                    // maps that to 10000. For example, "25000" gives 25000, while "0" or "-5" pass
                    // parsing but fail the positive check and also become 10000.
                    this.MaximumAllowedCacheCount = long.Parse(
                                (string)Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.PolicySetting));
                    if (!(this.MaximumAllowedCacheCount > 0))
                        this.MaximumAllowedCacheCount = 10000;
                }
                catch (System.Exception)
                {
                    this.MaximumAllowedCacheCount = 10000;
                }
            }
        }

        #region 002 constructor
        /// <summary>
        /// The order of steps matters. The worker gets its DoWork and RunWorkerCompleted handlers
        /// before Start can call RunWorkerAsync, and the populator is given the BackupList argument
        /// directly before m_backupList is assigned.
        /// </summary>
        public BackupManager(DataXMLHandler currentIncludeHandler, BackupList BackupList)
        {
            AbortBackgroundWorker();
            BackgroundBackup = new BackgroundWorker();
            BackgroundBackup.DoWork += new DoWorkEventHandler(OnBackupManager_DoWork);
            BackgroundBackup.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnBackupManager_Completed);
            oCurrentIncludeHandler = currentIncludeHandler; 

            System.Diagnostics.Debug.Print("BackupManager Constructor .. Create New FilesPoplator");
            //Create it with populator as an event 
            oFilesPopulator = new FilesPopulator(currentIncludeHandler, BackupList);
            oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);
            m_backupList = BackupList;
            oRecoveryObject = new PreviousJobRecovery();
            vLoadBackupSettings();
            LoadRenameAutoExclude();
            
            // Reads m_backupList, so this must stay after the assignment above.
            rulesHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
            _filesReportManager = new FilesReport();
            // The files reporter pulls the pending count through this callback, which answers with
            // m_backupList.GetCount().
            _filesReportManager._requestPendningCount += new FilesReport.RequestPendingCountDelegate(OnFilesReportRequestPendingCount);
        }

        private void LoadRenameAutoExclude()
        {
            try
            {
                var s = Settings.GetInstance();
                if (!s.EnableAutoExclude())
                    return;
                bool b;
                // TryParse leaves b false for a missing or malformed value, so either case turns
                // the feature off.
                Boolean.TryParse((string)s.GetValue("SettingsConfig:IgnoreRenameOFAutoExclude"), out b);
                if (b)
                {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.Load(s._DalvoniaPaths.AutoExcludeXMLFilePath);
                    XmlNodeList nodes = xdoc.SelectNodes("//Rule/PathPattern");
                    Policy policy = new Policy();
                    // This inner try stops the loop on the first bad node but keeps the patterns
                    // already added. The outer try covers failures to load or query the XML file.
                    try
                    {
                        foreach (XmlNode node in nodes)
                        {
                            bool add = false;
                            string value = node.InnerText;
                            if (node.NextSibling != null)
                            {
                                if (node.NextSibling.InnerText.Equals("1"))
                                {
                                    // string.Format throws FormatException if the pattern has
                                    // braces other than a valid {0}. That exception lands in the
                                    // inner catch and ends the loop.
                                    value = string.Format(value, Environment.UserName);
                                    add = true;
                                }
                            }

                            if (add)
                                _renameAutoExclude.Add(value);
                        }
                    }
                    catch (System.Exception exp)
                    {

                        CoreStaticMembers.ologger.LogException(exp.Message, exp);
                    }
                }
            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Invoked by the files reporter whenever it wants the current pending count. It answers
        /// synchronously with m_backupList.GetCount().
        /// </summary>
        void OnFilesReportRequestPendingCount()
        {
            _filesReportManager.SetPendingCount(m_backupList.GetCount());
        }

        /// <summary>
        /// Does nothing when no reporter exists.
        /// </summary>
        public void SendFailedFiles()
        {
            if (_filesReportManager == null)
                return;
            _filesReportManager.SendFailedFiles();
        }

        /// <summary>
        /// Returns 0 when there is no reporter. Otherwise ResetCount is passed through unchanged,
        /// and it defaults to true.
        /// </summary>
        public int GetBackupCountSoFar(bool ResetCount = true)
        {
            if (_filesReportManager == null)
                return 0;
            else
                return _filesReportManager.GetBackedupCount(ResetCount);
        }
        #endregion constructor

        /// <summary>
        /// Checks for a running background worker.
        /// No Locks are needed because only the UI thread is accessing this method
        /// </summary>
        public bool IsBackupThreadRunning()
        {
            return BackgroundBackup != null && BackgroundBackup.IsBusy;
        }

        #region Indirect_Thread

        #region internalTimer
        /// <summary>
        /// send ui status withing 1 sec time interval.
        /// it will gather the latest backup engine information and pass it to front end.
        /// </summary>
        void oSendUIStatus_Elapsed(object sender, ElapsedEventArgs e)
        {
            //gettting backup engine information
            int nPendingFilesCount = m_backupList.GetCount();
            int nTotalFileBackedUp = 0;
            // Locks the dictionary object itself while reading Count, so code that locks the same
            // object cannot change it in the middle of the read.
            lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
            {
                nTotalFileBackedUp = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Count;
            }

            // The level comes from the share of all known work that is still pending. With 90
            // pending and 10 backed up, 90/100 is 90 % and gives Advanced; 30 of 100 gives Medium;
            // 5 of 100 gives Stable, because the first branch wins at exactly 5. Total work is at
            // least 1 inside this branch, so the division is safe, and an empty pending list means
            // Stable.
            ProtectionLevel pLevel = ProtectionLevel.Advanced;
            if (nPendingFilesCount > 0)
            {
                //calcuate protection level
                //total work to do
                int totalWork = nTotalFileBackedUp + nPendingFilesCount;

                double dProgress = (((double)nPendingFilesCount / (double)totalWork) * 100);
                if (dProgress <= 5)
                    pLevel = ProtectionLevel.Stable;
                else if (dProgress >= 5 && dProgress <= 50)
                    pLevel = ProtectionLevel.Medium;
                else
                    pLevel = ProtectionLevel.Advanced;
            }
            else
                pLevel = ProtectionLevel.Stable;

            //to update next and last run
            if ((DateTime.Now > dtiNextBackupTime))
            {
                // Only reached once the stored next-run time has passed. Interval mode recomputes
                // it from the last finish time, while scheduler mode asks StartBackupInstance for
                // its next run.
                if (oSettings._Configurations.EnableBackupInterval)
                {
                    lock (NextRunSync)
                    {
                        //for Interval scheduler
                        bool bcanUpdateNextBackupTime = true;
                        // The negated condition means: the run has finished, or this is the first
                        // schedule, or the run was soft-aborted. In any of those cases the time
                        // may only advance when LastHandledIntervalTime equals dtiNextBackupTime.
                        // While a later run is still in progress and not soft-aborted, it always
                        // advances.
                        if (!(!bBackupManagerFinished && !IsFirstSchedule) || bBackupManagerSoftAbortedStatus)
                        {
                            if (LastHandledIntervalTime != dtiNextBackupTime)
                                bcanUpdateNextBackupTime = false;
                        }
                        if (bcanUpdateNextBackupTime)
                        {
                            // With an interval of 3600000 ms and a finish at 10:00, the next run
                            // is 11:00. If it is already 12:30, that time is past, so the next run
                            // becomes 13:30 instead.
                            dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);
                            if (DateTime.Now > dtiNextBackupTime)
                                dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                        }
                    }
                }
                else
                {
                    dtiNextBackupTime = StartBackupInstance.dtiGetSchedulerNextRun();
                }
            }
            //set struct object and call UI with required info
            BackupStatus UIStatus = new BackupStatus();
            // check limitation and set
            UIStatus.bPendingCountLimitReached = m_backupList.bBackupListLimitReached;
            //set variables
            UIStatus.nPendingFilesCount = (m_backupList.bBackupListLimitReached) ? m_backupList.nMaxEntriesSize : nPendingFilesCount;
            UIStatus.enumCurrentPLevel = pLevel;
            UIStatus.dtiNextBackupRun = dtiNextBackupTime;
            UIStatus.dtiLastBackupRun = dtiBackupFinishTime;
            UIStatus.nTotalFileBackedUp = nTotalFileBackedUp;
            UIStatus.dSpeedinBytes = dCalculatedUploadSpeed;
            // The event is raised without a null check, so a subscriber must be attached before
            // Start enables this one-second timer.
            BackupManagerSendUIStatusEvent(UIStatus);
        }
        #endregion internalTimer
        /// <summary>
        /// this event will call from files populator 
        /// afier compared deleted file object with backup master files list
        /// and updated UserFlags
        /// </summary>
        public void oFilesPopulator_PopulatorCompletedEvent(int nPopulationCount)
        {
            // Runs when the populator finishes. It clears scanning, marks population done and
            // raises MainScannerCompletedEvent without a null check. An aborted run stops there.
            System.Diagnostics.Debug.Print("BackupManager.oFilesPopulator_PopulatorCompletedEvent Entered with PopulationCount : {0}", nPopulationCount);
            bScanningStarted = false;
            bPopulationFinished = true;
            MainScannerCompletedEvent.Invoke();

            if (bBackupManagerAborted)
                return;
            // A zero count completes the run right away, but execution still continues into
            // deleted-item handling below.
            if (nPopulationCount == 0)
            {
                BackupManagerCompleteEvent();
                bBackupManagerFinished = true;
            }

            // Not initialized
            if (CoreStaticMembers.oVersioningManager == null)
                return;
            List<DeletedFile> deletedItems = CoreStaticMembers.oVersioningManager.GetDeletedItems();
            RenamedFilesDetector renameDetector = new RenamedFilesDetector();

            List<RenamedPath> purgePaths = null;
            List<RenamedPath> renamePaths = null;
            System.Diagnostics.Debug.Print("BackupManager.oFilesPopulator_PopulatorCompletedEvent --> Now Handle Deleted Items locally !!!!");
            // need to handle delted item here !!
            List<DeletedFile> initialDeletedfiles = CoreStaticMembers.oVersioningManager.HandleDeletedItems();
            if (initialDeletedfiles != null)
                CoreStaticMembers.ologger.LogToFile("**************** Deleted Files   **************** ::: " +
                    initialDeletedfiles.Count, LogActionStatus.Start, LogActionType.FILE);
            vStartOnlineManagerPurgeThread(initialDeletedfiles);
            #region Rename event start
            if (renamePaths != null)
            {
                vStartOnlineManagerRenameThread(renamePaths);
            }
            #endregion Rename event start
        }

        /// <summary>
        /// Builds a delete list from the backup, dedup and thumbnail cache folders, leaving out
        /// .gsxml and ._gsxml files (compared case-insensitively). It then deletes each listed file
        /// unless a mask file for it exists. The new-folder cache is emptied immediately, without
        /// any mask check.
        /// </summary>
        public void CleanCacheFolders()
        {
            DirectoryInfo backupCacheDir = new DirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
            DirectoryInfo deDupCacheDir = new DirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
            DirectoryInfo thumbnailCacheDir = new DirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
            DirectoryInfo newfolderCacheDir = new DirectoryInfo(oSettings._DalvoniaPaths.FoldersTempFolderPath);
            List<string> filesToDelete = new List<string>();
            if (backupCacheDir.Exists)
            {
                foreach (FileInfo fileInfo in backupCacheDir.GetFiles("*.*"))
                {
                    if (string.Compare(fileInfo.Extension, ".gsxml", true) == 0 ||
                        string.Compare(fileInfo.Extension, "._gsxml", true) == 0)
                        continue;
                    filesToDelete.Add(fileInfo.FullName);
                }
            }
            if (deDupCacheDir.Exists)
            {
                foreach (FileInfo fileInfo in deDupCacheDir.GetFiles("*.*"))
                {
                    if (string.Compare(fileInfo.Extension, ".gsxml", true) == 0 ||
                        string.Compare(fileInfo.Extension, "._gsxml", true) == 0)
                        continue;
                    filesToDelete.Add(fileInfo.FullName);
                }
            }
            if (thumbnailCacheDir.Exists)
            {
                foreach (FileInfo fileInfo in thumbnailCacheDir.GetFiles("*.*"))
                {
                    if (string.Compare(fileInfo.Extension, ".gsxml", true) == 0 ||
                        string.Compare(fileInfo.Extension, "._gsxml", true) == 0)
                        continue;
                    filesToDelete.Add(fileInfo.FullName);
                }
            }
            if (newfolderCacheDir.Exists)
            {
                foreach (FileInfo fileInfo in newfolderCacheDir.GetFiles("*.*"))
                {
                    // Unlike the later loop, this delete has no try/catch. A locked file throws
                    // out of the method, and Start catches and logs that.
                    File.Delete(fileInfo.FullName);
                }
            }
            foreach (string fileName in filesToDelete)
            {
                try
                {
                    string justFileName = Path.GetFileName(fileName);
                    if (justFileName == null)
                        continue;
                    string BackupCacheMaskFileName = Path.Combine(backupCacheDir.FullName, justFileName) +
                                              ".gsxml";
                    string BackupCacheMaskMdbFileName = Path.Combine(backupCacheDir.FullName, justFileName) +
                                                     "._gsxml";
                    string dedupMaskFileName = Path.Combine(deDupCacheDir.FullName, justFileName) +
                                               ".gsxml";
                    string dedupMaskMdbFileName = Path.Combine(deDupCacheDir.FullName, justFileName) +
                                                  "._gsxml";
                    string thumnailMaskFileName = Path.Combine(thumbnailCacheDir.FullName, justFileName) +
                                          ".gsxml";
                    string thumnailMaskMdbFileName = Path.Combine(thumbnailCacheDir.FullName, justFileName) +
                                                  "._gsxml";
                    // Mask files are looked up in all three folders, not only the folder holding
                    // the file. For example, dedup file abc.dat is kept when the backup cache
                    // holds abc.dat.gsxml.
                    if (File.Exists(BackupCacheMaskFileName) ||
                        File.Exists(BackupCacheMaskMdbFileName) ||
                        File.Exists(dedupMaskFileName) ||
                        File.Exists(dedupMaskMdbFileName) ||
                        File.Exists(thumnailMaskFileName) ||
                        File.Exists(thumnailMaskMdbFileName))
                    {
                        continue;
                    }
                    File.Delete(fileName);
                }
                catch (System.Exception exp)
                {
                    // Logs the failure and moves on to the next file, so one failure does not stop
                    // the rest.
                    CoreStaticMembers.ologger.LogException(exp.Message);
                }
            }
        }

        /// <summary>
        /// Reuses the existing timer unless none exists or bForceNew is true. A new timer ticks
        /// after 1 minute when m_backupList is null and marks the next tick to rebuild it;
        /// otherwise it ticks after 5 minutes. The timer is started in every case.
        /// </summary>
        private void StartWatcherTimer(bool bForceNew = false)
        {
            if (!(oCheckRestartWatcherTimer != null) || bForceNew)
            {
                if (oCheckRestartWatcherTimer != null)
                {
                    oCheckRestartWatcherTimer.Stop();
                    oCheckRestartWatcherTimer = null;
                }
                oCheckRestartWatcherTimer = new System.Timers.Timer();
                oCheckRestartWatcherTimer.Elapsed -= new ElapsedEventHandler(oCheckRestartWatcherTimer_Elapsed);
                oCheckRestartWatcherTimer.Elapsed += new ElapsedEventHandler(oCheckRestartWatcherTimer_Elapsed);
                if (m_backupList == null)
                {
                    oCheckRestartWatcherTimer.Interval = 60 * 1000;
                    this.isForceStartNextTime = true;
                }
                else
                {
                    // 5 * 60 * 1000 = 300000 ms.
                    oCheckRestartWatcherTimer.Interval = 5 * 60 * 1000; ;
                    this.isForceStartNextTime = false;
                }
            }
            oCheckRestartWatcherTimer.Start();
        }

        private void oCheckRestartWatcherTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps the repeating timer from firing again while RestartWatcher is
            // still running. StartWatcherTimer then restarts it, or replaces it when
            // isForceStartNextTime is set.
            if (oCheckRestartWatcherTimer != null)
                oCheckRestartWatcherTimer.Stop();
            RestartWatcher(false);
            StartWatcherTimer(this.isForceStartNextTime);
        }
        /// <summary>
        /// The steps run in a fixed order: hook up the plugins and watcher, clean the caches,
        /// choose the scan mode, launch the worker, and only then create the timers and reset
        /// per-run state. If the worker fails to launch, Start returns before the timers and
        /// resets.
        /// </summary>
        public void Start(ScanType scanType)
        {
            CoreStaticMembers.ologger.LogToFile("Start Backup");
            CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
            CoreStaticMembers.ologger.LogToFile("Scan Type: " + scanType.ToString());

            // With overlay enabled, a fresh shell notify handler is created with a 20000 ms
            // interval. Otherwise the shared reference is cleared.
            if (Settings.GetInstance().EnableOverlay())
            {
                CoreStaticMembers.oShellNotifyHandler = new ShellNotifyHandler();
                CoreStaticMembers.oShellNotifyHandler.ShellNotifyTimeInterval = 20000;
                CoreStaticMembers.oShellNotifyHandler.vStartShellNotifyHandler();
            }
            else
            {
                CoreStaticMembers.oShellNotifyHandler = null;
            }
            //Rest populator calls srart event
            oFilesPopulator.MrePopulaterStart.Reset();
            // Each plugin is given its event handlers, its settings document and the
            // streaming-rule extensions from the current include handler.
            _ICompressorBackupPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
            _ICompressorBackupPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_ICompressorBackupPlugin_FileProcessingCompletedEvent);
            _ICompressorBackupPlugin.ReportedProgressEvent += new ReportProgress(_ICompressorBackupPlugin_ReportedProgressEvent);
            _ICompressorBackupPlugin.ReportedSpeedEvent += new ReportSpeed(_ICompressorBackupPlugin_ReportedSpeedEvent);
            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            _ICompressorBackupPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;

            // Errors from the hash plugin are routed to the same handler as compressor errors.
            _IHashGeneratorPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
            _IHashGeneratorPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_IHashGeneratorPlugin_FileProcessingCompletedEvent);
            _IHashGeneratorPlugin.ReportedProgressEvent += new ReportProgress(_IHashGeneratorPlugin_ReportedProgressEvent);
            _IHashGeneratorPlugin.ReportedSpeedEvent += new ReportSpeed(_IHashGeneratorPlugin_ReportedSpeedEvent);
            _IHashGeneratorPlugin.bSetSettings(xdoc_HashGeneratorPluginSettings);
            _IHashGeneratorPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;

            bPopulationFinished = false;
            //Start Watcher              
            oWatcher = new DordeLix.DordeLix();
            if (Settings.GetInstance().EnableWatcher())
            {
                oWatcher.eventFileChanged += new DordeLix.DordeLixEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
                oWatcher.eventFolderChanged += new DordeLix.DordeLixEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
                oWatcher.eventFileDeleted += new DordeLix.DordeLixEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
                oWatcher.eventDriveConected += new DordeLix.DordeLixEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
            }
            oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, false);

            try
            {
                // Same parsing and 10000 fallback as in AbortBackgroundWorker.
                this.MaximumAllowedCacheCount = long.Parse(
                            (string)Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.PolicySetting));
                if (!(this.MaximumAllowedCacheCount > 0))
                    this.MaximumAllowedCacheCount = 10000;
            }
            catch (System.Exception)
            {
                this.MaximumAllowedCacheCount = 10000;
            }
            #region Usual_Code
            if (m_backupList == null)
            {
                System.Diagnostics.Debug.Print("BackupManager.Start .. m_backupList is null . Instanceiate it.");
                m_backupList = new BackupList();
            }
            // A failure while cleaning caches is logged, and startup continues.
            try
            {
                CleanCacheFolders();
            }
            catch (Exception exp3)
            {
                CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", exp3);
            }
            #endregion Usual_Code
            #region scanner options

            CoreStaticMembers.ologger.LogToFile("Checking scan options: " + scanType.ToString());
            // A caller passing None is given a Reset scan.
            if (scanType == ScanType.None)
                scanType = ScanType.Reset;
            switch (scanType)
            {
                // Continue reloads the saved list. A load failure is only logged, and the scan
                // still starts.
                case ScanType.Continue:
                    // just scan resume and load from file will set all data to start
                    if (!m_backupList.LoadFromDisk(-1))
                        CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                    oFilesPopulator.Start(true);
                    bScanningStarted = true;
                    vSendGenericUIProgress(BackupProgressState.Started);
                    break;
                case ScanType.Reset:
                    // Reset discards the saved dump before rescanning.
                    m_backupList.DeleteDumpData();
                    // call resume with true argument
                    oFilesPopulator.Start(true);
                    bScanningStarted = true;
                    vSendGenericUIProgress(BackupProgressState.Started);
                    break;
                case ScanType.None:
                    if (!m_backupList.LoadFromDisk(-1))
                        CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                    CoreStaticMembers.ologger.LogToFile("Last success scan: " +
                        Settings.GetInstance()._Configurations.LastSuccessScan.ToLongDateString());
                    if (Settings.GetInstance()._Configurations.LastSuccessScan == DateTime.MinValue)
                    {
                        oFilesPopulator.Start(true);
                        bScanningStarted = true;
                        vSendGenericUIProgress(BackupProgressState.Started);
                    }
                    else
                    {
                        bool bStartScanFile = false;
                        if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                        {
                            CoreStaticMembers.ologger.LogToFile("Checking scan interval");
                            double dEllapsedTime = (DateTime.UtcNow - oSettings._Configurations.LastSuccessScan).TotalMilliseconds;
                            double dIntervalValue = (oSettings._Configurations.FullScanInterval * 60 * 1000);
                            CoreStaticMembers.ologger.LogToFile("Milliseconds since last scan: " + dEllapsedTime);
                            CoreStaticMembers.ologger.LogToFile("Scan Interval in milliseconds: " + dIntervalValue);
                            if (dEllapsedTime > dIntervalValue || dEllapsedTime <= 0)
                            {
                                CoreStaticMembers.ologger.LogToFile("Forcing scanner");
                                oFilesPopulator.Start(true);
                                bScanningStarted = true;
                                vSendGenericUIProgress(BackupProgressState.Started);
                                bStartScanFile = true;
                            }
                        }
                        if (!bStartScanFile)
                        {
                            CoreStaticMembers.ologger.LogToFile("No scan will occur");
                            oFilesPopulator.MrePopulaterStart.Set();
                            bScanningStarted = false;
                            bPopulationFinished = true;
                            MainScannerCompletedEvent.Invoke();
                        }
                    }
                    break;
            }
            #endregion scanner options
            try
            {
                System.Diagnostics.Debug.Print("BackupManager.Start --> Run Background backup (DoBackup).... Stack trace :\n{0}", Environment.StackTrace);
                if (m_backupList == null)
                {
                    System.Diagnostics.Debug.Print("BackupManager.Start --> m_backuplist is NULL before Starting DoBackup Thread,");
                }
                // RunWorkerAsync throws InvalidOperationException while the worker is still busy.
                // In that case Start returns here, with no timers created and the abort flags
                // unchanged.
                BackgroundBackup.RunWorkerAsync();
            }
            catch (Exception)
            {
                return;
            }
            #region timers
            // whenever backup start call watcher timer
            // possible when backup not running
            StartWatcherTimer(true);

            // The previous status timer is stopped before its reference is dropped, so two
            // one-second status timers never run at once.
            if (oSendUIStatus != null)
            {
                oSendUIStatus.Stop();
                oSendUIStatus = null;
            }

            oSendUIStatus = new System.Timers.Timer();
            oSendUIStatus.Interval = 1000;
            oSendUIStatus.Elapsed += new ElapsedEventHandler(oSendUIStatus_Elapsed);
            oSendUIStatus.Enabled = true;

            eventCahcelimitReached = new System.Threading.ManualResetEvent(false);

            // Rename event
            oOnlineRenameTimer = new System.Timers.Timer();
            // Rename and delete handling are polled every 5000 ms.
            oOnlineRenameTimer.Interval = 5000;
            oOnlineRenameTimer.Elapsed += new ElapsedEventHandler(oRenameTimer_Elapsed);
            oOnlineRenameTimer.Enabled = true;
            //start a delete timer
            oOnlineDeleteTimer = new System.Timers.Timer();
            oOnlineDeleteTimer.Interval = 5000;
            oOnlineDeleteTimer.Elapsed += new ElapsedEventHandler(oDeleteTimer_Elapsed);
            oOnlineDeleteTimer.Enabled = true;

            // Defaults to 60 minutes when the policy value cannot be converted. For example, 60
            // gives an interval of 60 * 60 * 1000 = 3600000 ms.
            int nArchiveUpload = 60;
            try
            {
                nArchiveUpload = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:ArchiveUploadCheckMins", Settings.SettingsType.PolicySetting));
            }
            catch (Exception)
            {
                nArchiveUpload = 60;
            }

            CheckUploadArchiveTimer = new System.Timers.Timer();
            CheckUploadArchiveTimer.Interval = nArchiveUpload * 60 * 1000;
            CheckUploadArchiveTimer.Elapsed += new ElapsedEventHandler(OnCheckUploadArchive);
            CheckUploadArchiveTimer.Enabled = true;
            #endregion timers
            // The per-run counters start from zero on each Start.
            nConsumedFilesCount = 0;
            nUploadedCountPerBackupRun = 0;
            // Made anew on each Start, so this Release stays within the semaphore maximum.
            oDeDupTempLimitSemaphore = new Semaphore(0, nMaxEntriesSize);
            // Afterwards the semaphore holds nMaxEntriesSize - 1 free slots. With a maximum of
            // 1000, 999 WaitOne calls succeed before the next one blocks.
            oDeDupTempLimitSemaphore.Release(nMaxEntriesSize - 1);


            // Uses the same finish-plus-interval rule as the status timer, moving the time to now
            // plus the interval if it is already past.
            if (oSettings._Configurations.EnableBackupInterval)
            {
                dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);
                if (DateTime.Now > dtiNextBackupTime)
                    dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
            }
            DicSkippedFiles.Clear();

            // Clears the abort flags so the new run does not inherit an abort from the previous
            // one.
            bBackupManagerAbortedStatus = false;
            bBackupManagerSoftAbortedStatus = false;
            bBackupManagerAborted = false;

            // The cache accounting is zeroed and stamped with the current time before
            // vGetChachCountAndSize is called.
            dtLastCacheCheckTime = DateTime.Now;
            lBackupCacheSize = 0;
            nBackupCacheFilesCount = 0;
            vGetChachCountAndSize();

            try
            {
                // A failure to subscribe to network change events is logged, and it does not stop
                // the run.
                NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkAvailabilityChanged);
            }
            catch (Exception exp3)
            {
                CoreStaticMembers.ologger.LogException("Failed registering for network change events");
                CoreStaticMembers.ologger.LogException("Exception message: ", exp3);
            }
        }

        /// <summary>
        /// Uses oWatcher, which Start assigns, so calling this before Start throws
        /// NullReferenceException.
        /// </summary>
        public void NotifyUSBEvent(USBDeviceWatcher.USBVolume vol, bool inserted)
        {
            oWatcher.NotifyUSBEvent(vol, inserted);
        }
        #endregion Indirect_Thread
    }
}
