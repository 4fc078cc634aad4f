/*
 * Wraps one BackupScheduler and exposes its operations to callers, re-raising each scheduler event
 * through an event of its own after a null check. The constructor first runs the static log and
 * settings setup under a shared lock, then creates the scheduler and subscribes to it. Most public
 * methods pass the call on to the scheduler and skip it when the scheduler is null. Two chained
 * online workflows, LMF then CMF and Verify then ConfirmVerify, run on threads they start
 * themselves, report success by setting a ManualResetEvent, and on failure arm a five-minute timer
 * that restarts the failed step. IsRunBackupNow decides from the saved schedule whether the
 * current moment falls inside the allowed days and time window.
 */
using System;
using System.Collections.Generic;
using Dalvonia.Scheduler;
using Dalvonia.BackupManager;
using LanreNor;
using DordeLix.Monitor;
using Dalvonia.CommonTypes;
using System.Reflection;
using System.Diagnostics;
using Platforms;
using JalteTra;
using System.Threading;
using System.Collections;
using System.Windows.Forms;
using System.Timers;
using BririRo;

namespace Dalvonia
{
    public class DalvoniaBackupManager
    {
        /// <summary>
        /// Static, so every instance shares it; it keeps InitLogAndSettings and vReloadLogSettings
        /// from touching CoreStaticMembers.ologger and oSettings at the same time.
        /// </summary>
        private static Object _LogInitLock = new Object();
        /// <summary>
        /// Assigned once in the constructor. The methods that call it without a null check rely on
        /// that assignment having happened.
        /// </summary>
        private BackupScheduler oScheduler = null;
        /// <summary>
        /// Retry timer for the LMF step. Each failure replaces it with a fresh 300000 ms timer (5 *
        /// 60 * 1000, five minutes), and its Elapsed handler stops it so it fires once.
        /// </summary>
        private System.Timers.Timer _reauthRetryTimer = null;
        /// <summary>
        /// Retry timer for the CMF step. It is replaced and stopped in the same way as the LMF
        /// timer.
        /// </summary>
        private System.Timers.Timer _reauthConfirmRetryTimer = null;
        /// <summary>
        /// Left unset while an LMF/CMF run is in flight and set only when CMF reports All_Good.
        /// Null means no run was started or LMFInit threw; IsLMFRunning reads this state.
        /// </summary>
        private ManualResetEvent _reauthSuccess = null;
        /// <summary>
        /// Plays the same role for the Verify/ConfirmVerify chain; IsVerifyBackupRunning reads it.
        /// </summary>
        private ManualResetEvent _verifySuccess = null;
        /// <summary>
        /// Retry timer for the Verify step, re-armed on each failure.
        /// </summary>
        private System.Timers.Timer _verifyRetryTimer = null;
        /// <summary>
        /// Retry timer for the ConfirmVerify step, re-armed on each failure.
        /// </summary>
        private System.Timers.Timer _verifyConfirmRetryTimer = null;

        /// <summary>
        /// The events in this block are raised only by the private forwarders below, which hand on
        /// the scheduler's arguments unchanged.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        public event SharedEvents.ActionProgressDelegate _actionProgress;
        public event SharedEvents.BackupManagerSendUIStatusDelegate _SendUIStatus;
        public event SharedEvents.BackupProgressDelegate _BackupProgress;
        /// <summary>
        /// Raised with All_Good and null parameters after a skip or remove request. It fires even
        /// when the scheduler is null, so it signals that the request was handled, not that
        /// anything changed.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionOnPendingsComplete;
        public event SharedEvents.UserFlagsUpdate _UserUpdateFlagsComplete;

        /// <summary>
        /// Raised asynchronously through BeginInvoke when the scheduler raises its own CheckCache.
        /// </summary>
        public event SharedEvents.CheckCacheDelegate CheckCache;
        public DalvoniaBackupManager()
        {
            // Runs before the scheduler exists, so the shared logger and settings are set up
            // before anything the scheduler does. The call does nothing if a logger already
            // exists.
            InitLogAndSettings();

            oScheduler = new BackupScheduler();
            // Each scheduler event is routed to a private handler that checks for subscribers and
            // re-raises it on this class.
            oScheduler._actionError += new SharedEvents.ActionErrorDelegate(oScheduler__actionError);
            oScheduler._actionComplete += new SharedEvents.ActionCompeleteDelegate(oScheduler__actionComplete);
            oScheduler._actionProgress += new SharedEvents.ActionProgressDelegate(oScheduler__actionProgress);
            oScheduler._SendUIStatus += new SharedEvents.BackupManagerSendUIStatusDelegate(oScheduler___SendUIStatus);
            oScheduler._SendBackupProgress += new SharedEvents.BackupProgressDelegate(oScheduler__SendBackupProgress);
            oScheduler._UserFlagsUpdated += new SharedEvents.UserFlagsUpdate(oScheduler__UserFlagsUpdated);
            oScheduler._DeletedFilesFromWebRecievedEvent += new SharedEvents.DeletedFilesFromWebRecieved(oScheduler__DeletedFilesFromWebRecievedEvent);
            oScheduler.CheckCache += new SharedEvents.CheckCacheDelegate(oScheduler_CheckCache);
        }
        /// <summary>
        /// BeginInvoke queues the subscribers on a pool thread and returns at once. No EndInvoke is
        /// called, so the scheduler is not blocked and sees no exception or result.
        /// </summary>
        private void oScheduler_CheckCache()
        {
            if (CheckCache != null)
                CheckCache.BeginInvoke(null, null);
        }
        /// <summary>
        /// The list of deleted paths is not read. Each notification only creates a DataQueueHandler
        /// bound to this manager and adds one queue item.
        /// </summary>
        private void oScheduler__DeletedFilesFromWebRecievedEvent(List<string> lstWebDeletedfiles)
        {
            DataQueueHandler DataOBJ = new DataQueueHandler(this);
            DataOBJ.AddQueueItem();
        }

        private void oScheduler__UserFlagsUpdated(int nFlags)
        {
            if (_UserUpdateFlagsComplete != null)
                _UserUpdateFlagsComplete(nFlags);
        }

        /// <summary>
        /// On finalization it stops the scheduler's manual watcher and then its schedule timer.
        /// This runs on the finalizer thread at a time the GC chooses.
        /// </summary>
        ~DalvoniaBackupManager()
        {
            if (oScheduler != null)
            {
                oScheduler.vStopManualWatcher();
                oScheduler.vStopScheduleTimer();
            }
        }

        /// <summary>
        /// Asks the shared overlay handler to save its state. Any exception is swallowed, so
        /// callers get no signal if the save fails.
        /// </summary>
        public void vSaveOvelrayStatePath()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                    CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
            }
            catch (Exception)
            {
            }
            
        }

        /// <summary>
        /// Stops the shared overlay engine when one exists. Exceptions are discarded here just as
        /// in the save above.
        /// </summary>
        public void vStopOvelrayEngine()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                    CoreStaticMembers.oIconOverlayhandler.vStopOvelrayEngine();
            }
            catch (Exception)
            {
            }
            
        }

        /// <summary>
        /// Takes the same lock as InitLogAndSettings so a reload cannot overlap first-time setup.
        /// It copies EnableLog into the logger settings and then reloads the global settings file.
        /// Any exception is swallowed, including one raised when ologger is still null.
        /// </summary>
        public void vReloadLogSettings()
        {
            try
            {
                lock (_LogInitLock)
                {
                    CoreStaticMembers.ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;
                    CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
                }
            }
            catch
            {
            }
        }

        private void oScheduler__SendBackupProgress(BackupProgressInfo oProgressInfo)
        {
            if (_BackupProgress != null)
                _BackupProgress(oProgressInfo);
        }

        #region static methods
        /// <summary>
        /// Does work only when both the logger and the settings are null. Because oSettings is
        /// assigned before loading, a load that returns -99 leaves oSettings set and ologger null.
        /// The exception is caught here, and later calls then skip the whole block.
        /// </summary>
        public static void InitLogAndSettings(string sLogFileName = "MainLog.txt")
        {
            lock (_LogInitLock)
            {
                try
                {
                    if (CoreStaticMembers.ologger == null)
                    {
                        if (CoreStaticMembers.oSettings == null)
                        {
                            CoreStaticMembers.oSettings = new GlobalSettings();
                            Debug.Print("InitLogAndSettings ==> After Getting GlobalSettings");
                            if (CoreStaticMembers.oSettings.nLoadGlobalSettings(sLogFileName) == -99)
                            {
                                Debug.Print("InitLogAndSettings ==> nLoadGlobalSettings for {0} returned -99", sLogFileName);
                                // config file missing or error loading it
                                throw new Exception("Error While Reading Settings Ex Message ::: " + CoreStaticMembers.oSettings.ErrorMessage);
                            }
                            Debug.Print("InitLogAndSettings ==> Create LanviTo Logger");
                            // Created only after the settings load succeeds, because it takes its
                            // configuration from oSettings.logSettings.
                            CoreStaticMembers.ologger = new Logger("LanviTo", CoreStaticMembers.oSettings.logSettings);
                            CoreStaticMembers.ologger.LogToFile("Log Init");

                            // Records environment details once, right after the logger is created.
                            CoreStaticMembers.ologger.LogToFile("OS Version: " + System.Environment.OSVersion.VersionString);
                            CoreStaticMembers.ologger.LogToFile("Machine Name: " + System.Environment.MachineName);
                            CoreStaticMembers.ologger.LogToFile("Processor Count: " + System.Environment.ProcessorCount.ToString());
                            CoreStaticMembers.ologger.LogToFile("Processor Architecture: " + System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
                            CoreStaticMembers.ologger.LogToFile("Processor Type: " + System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
                            // Clears any overlay handler during first-time setup.
                            CoreStaticMembers.oIconOverlayhandler = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.Print("+++++++++++   Exception happend while InitLogAndSettings : {0}", ex);
                }
            }
        }
        #endregion

        #region Public memebr methods

        /// <summary>
        /// Short-circuit evaluation means a null scheduler returns false without being called.
        /// </summary>
        public bool IsBackupInitialized()
        {
            return oScheduler != null && oScheduler.IsBackupInitialized();
        }

        /// <summary>
        /// Passes resetCount to the scheduler unchanged; there is no null check here.
        /// </summary>
        public int GetBackupRunCountSoFar(bool resetCount)
        {
            return oScheduler.GetBackupCountSoFar(resetCount);
        }

        public void SendFailedFiles()
        {
            oScheduler.SendFailedFiles();
        }

        /// <summary>
        /// Besides returning the status, it stores it in
        /// CoreStaticMembers.oCurrentBackupManagerState as the last known state.
        /// ReIndexHybridBackup reads the status through this method.
        /// </summary>
        public BackupManagerStatus GetBackupManagerStatus()
        {
            BackupManagerStatus status = oScheduler.GetBackupManagerStatus();
            CoreStaticMembers.oCurrentBackupManagerState = status;
            return status;
        }

        /// <summary>
        /// Paged search. The marker and limit go to the scheduler, which writes the last marker and
        /// a more-results flag for the caller to use in the next call.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesListWithMarker(string filter, long marker, int limit, out long lastMarker, out bool IsThereMore)
        {
            // Set before the call; the scheduler's out parameter overwrites it.
            lastMarker = 0;
            return oScheduler.SearchPendingFiles(filter, out lastMarker, out IsThereMore, marker, limit);

        }

        /// <summary>
        /// An empty or null filter returns the scheduler's full pending list. Any other filter runs
        /// a single search from marker 0 capped at 1000 items, and the more-results flag is thrown
        /// away.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            long lastMarker = 0;
            bool IsThereMore = false;
            return string.IsNullOrEmpty(filter) ? oScheduler.lstGetPendingFilesList(filter) : oScheduler.SearchPendingFiles(filter, out lastMarker, out IsThereMore, 0, 1000);
        }

        /// <summary>
        /// The argument is typed Object but cast to List&lt;string&gt;. Any other type throws
        /// InvalidCastException before the completion event is raised.
        /// </summary>
        public void vSkipFileFromPending(Object sFilePath)
        {
            if (oScheduler != null)
                oScheduler.vSkipFileFromPendingList((List<string>)sFilePath);

            if (_actionOnPendingsComplete != null)
                _actionOnPendingsComplete(DalvoniaErrorCodes.All_Good, null);
        }

        public void vPassDeletedFiles(List<string> sFilePath)
        {
            if (oScheduler != null)
                oScheduler.vPassDeletedFiles(sFilePath);
        }

        /// <summary>
        /// Uses the same cast and the same unconditional completion event as vSkipFileFromPending,
        /// but removes the paths from backup instead of skipping them.
        /// </summary>
        public void vRemoveFileFromPending(Object sFilePath)
        {
            if (oScheduler != null)
                oScheduler.vRemoveFileFromBackup((List<string>)sFilePath);

            if (_actionOnPendingsComplete != null)
                _actionOnPendingsComplete(DalvoniaErrorCodes.All_Good, null);
        }

        public void AddQueueItems(Dictionary<string, Dalvonia.BackupManager.ItemType> AddedItems)
        {
            if (oScheduler != null)
                oScheduler.AddQueueItems(AddedItems);
        }

        public void RestartWatcher(bool bForceAddDrives = false)
        {
            if (oScheduler != null)
                oScheduler.RestartWatcher(bForceAddDrives);
        }

        /// <summary>
        /// The flags are passed on as given. With the defaults, items are removed online and not
        /// added to auto-exclude. LMF_eventComplete calls this with both set to false.
        /// </summary>
        public void RemoveItems(Dictionary<string, Dalvonia.Scheduler.ItemType> Items, bool AddToAutoExclude = false, bool bRemoveOnline = true)
        {
            if (oScheduler != null)
                oScheduler.vRemoveFileFromBackup(Items, AddToAutoExclude, bRemoveOnline);

            if (_actionOnPendingsComplete != null)
                _actionOnPendingsComplete(DalvoniaErrorCodes.All_Good, null);
        }
        
        /// <summary>
        /// Used by the Verify chain to drop the IDs it reports as missing.
        /// </summary>
        public void DeleteFilesFromDB(List<UInt64> fileIDs)
        {
            if (oScheduler != null)
                oScheduler.RemoveFilesFromDB(fileIDs);
        }

        private void oScheduler___SendUIStatus(BackupStatus oBackupStatus)
        {
            if (_SendUIStatus != null)
                _SendUIStatus(oBackupStatus);
        }

        void oScheduler__actionProgress(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionProgress != null)
                _actionProgress(errorCode, param);
        }

        void oScheduler__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            if (_actionComplete != null)
                _actionComplete(errorCode, param);
        }

        /// <summary>
        /// Writes the error code and the current stack to the console before re-raising, so each
        /// scheduler error leaves a console trace.
        /// </summary>
        void oScheduler__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            Console.WriteLine("\n\nDalvoniaBackupManager::oScheduler__actionError Entered with Error Code {0}. Stack trace:", errorCode);
            Console.WriteLine(Environment.StackTrace);

            if (_actionError != null)
                _actionError(errorCode, param);
        }

        public bool IsBackupInitializing()
        {
            if(oScheduler != null)
                return oScheduler.IsBackupInitializing();
            return false;
        }

        /// <summary>
        /// Returns right after the first log line while activation is WAITING_ON_USER, so no call
        /// stack is logged and the scheduler is not touched. Exceptions are logged, not thrown.
        /// </summary>
        public void vStartBackup(ScanType scanType = ScanType.None, bool startBackupNow = true)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack BEGIN");
                if (Settings.GetInstance()._State == Settings.ActivationState.WAITING_ON_USER)
                {
                    return;
                }
                
                // Builds one line per frame in the form Type::Method and skips frames named
                // vStartBackup. A null ReflectedType gives an empty type name, as in "::Method".
                System.Diagnostics.StackTrace trace= new System.Diagnostics.StackTrace();
                string s = string.Empty;
               foreach (StackFrame stackFrame in trace.GetFrames())
               {
                   System.Reflection.MethodBase methodBase = stackFrame.GetMethod();
                   if (methodBase.Name.Equals("vStartBackup"))
                   {
                       continue;
                   }
                   s = s + string.Format("{0}::{1}",
                       methodBase.ReflectedType != null ? methodBase.ReflectedType.Name : string.Empty,
                       methodBase.Name) + Environment.NewLine;       
               }
                CoreStaticMembers.ologger.LogToFile(s);
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack END");
                // The scheduler is started before the interval setting is read, so the watcher
                // choice below applies to a scheduler that is already running.
                if (oScheduler != null)
                    oScheduler.InitializeAndStartBackup(scanType, startBackupNow);

                // With an interval enabled, the manual watcher is set up. Otherwise both the
                // schedule timer and the manual watcher are stopped.
                if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                {
                    if (oScheduler != null)
                        oScheduler.vInitializeManualWatcher();
                }
                else
                {
                    if (oScheduler != null)
                    {
                        oScheduler.vStopScheduleTimer();
                        oScheduler.vStopManualWatcher();
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// No null check; it relies on the scheduler set in the constructor.
        /// </summary>
        public void NotifyUSBEvent(USBDeviceWatcher.USBVolume vol, bool inserted)
        {
            oScheduler.NotifyUSBEvent(vol, inserted);
        }

        public void NotifyMountEvent(string path, bool bIsUSB, bool inserted)
        {
            Console.WriteLine("&&& Dalvonia.DalvoniaBackupManager.NotifyMountEvent ");
            oScheduler.NotifyMountEvent(path, bIsUSB, inserted);
        }

        /// <summary>
        /// The message is passed by ref, so any change the scheduler makes to it reaches the
        /// caller's window procedure.
        /// </summary>
        public void vHandleDeviceChanged(ref Message m)
        {
            if (oScheduler != null)
            {
                oScheduler.vHandleDeviceChange(ref m);
            }
        }

        public void vStartManualWatcherNow()
        {
            if (oScheduler != null)
                oScheduler.vStartManualWatcherNow();
        }

        public void vChangeBackupCacheDestination()
        {
            if (oScheduler != null)
                oScheduler.vChangeBackupCacheDestination();
        }

        /// <summary>
        /// Begin and end lines are logged even when there is no scheduler to pause.
        /// </summary>
        public void vPauseBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... BEGIN  ", LogActionStatus.INFO);
            if (oScheduler != null)
                oScheduler.PauseCurrentBackup();
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... END  ", LogActionStatus.INFO);
        }
              

        public void vResumeBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... BEGIN  ", LogActionStatus.INFO);
            // Passes false as the resume flag every time.
            if (oScheduler != null)
                oScheduler.ResumeCurrentBackup(false);
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... END  ", LogActionStatus.INFO);
        }

        public void DumpPendingFiles()
        {
            if (oScheduler != null)
                oScheduler.DumpPendingFiles();
        }

        /// <summary>
        /// Passes ErrorAbort on and always sends false as the second argument. ReIndexHybridBackup
        /// aborts with ErrorAbort set to true.
        /// </summary>
        public void vAbortbackup(bool ErrorAbort = false)
        {
            if (oScheduler != null)
                oScheduler.StopCurrentBackup(ErrorAbort, false);
        }

        public void ReloadColdStorageRules()
        {
            if (oScheduler != null)
                oScheduler.ReloadColdStorageRules();

        }

        public void ReloadFilters()
        {
            if (oScheduler != null)
                oScheduler.ReloadFilters();
        }

        /// <summary>
        /// With an interval enabled it always returns true. Otherwise both the day and the time
        /// window must match. Minutes from midnight become times today. For example, start 1320 and
        /// end 360 give 22:00 and 06:00; since start is later than end, the end moves to 06:00
        /// tomorrow, and 23:00 today falls inside the window.
        /// </summary>
        public bool IsRunBackupNow()
        {
            Configurations config = Settings.GetInstance()._Configurations;
            if (!config.EnableBackupInterval)
            {
                DateTime today = DateTime.Now.Date;
                DateTime startTime = today.AddMinutes(config.ScheduleStartTime);
                // An end value of 0 or less means no upper bound, so DateTime.MaxValue is used and
                // the day shift below is skipped.
                DateTime EndTime = config.ScheduleEndTime > 0 ? today.AddMinutes(config.ScheduleEndTime) : DateTime.MaxValue;

                CoreStaticMembers.ologger.LogToFile("Time Origin Today: " + today.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile("Backup Start Time: " + startTime.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile("Backup End Time: " + EndTime.ToLongTimeString());
                if (startTime > EndTime && EndTime != DateTime.MaxValue)
                    EndTime = EndTime.AddDays(1);
                CoreStaticMembers.ologger.LogToFile("Backup End Time: " + EndTime.ToLongTimeString());

                DaysOfWeek.enumDaysOfTheWeek selectedDays = 0;
                // ScheduleDays is a set of day bits. The switch sees ALL_DAYS or today's bit only;
                // with neither set isCorrectDay stays false, so no backup is allowed.
                selectedDays = (DaysOfWeek.enumDaysOfTheWeek)(config.ScheduleDays);

                bool isCorrectDay = false;
                // The mask tests the bit at position DayOfWeek, counting from 0 for Sunday to 6
                // for Saturday. For example, on Wednesday the mask is 1 << 3 = 8, and selectedDays
                // & 8 is either 0, which matches no case, or 8.
                switch (selectedDays.HasFlag(DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS) ? DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS : selectedDays & (DaysOfWeek.enumDaysOfTheWeek)(1 << (int)today.DayOfWeek))
                {
                    // Each single-day case also compares today's DayOfWeek, so a masked value only
                    // counts if its label names today.
                    case DaysOfWeek.enumDaysOfTheWeek.ALL_DAYS:
                        isCorrectDay = true;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.FRI:
                        isCorrectDay = today.DayOfWeek == DayOfWeek.Friday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.SAT:
                        isCorrectDay = today.DayOfWeek == DayOfWeek.Saturday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.SUN:
                        isCorrectDay = today.DayOfWeek == DayOfWeek.Sunday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.MON:
                        isCorrectDay = today.DayOfWeek == DayOfWeek.Monday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.TUE:
                        isCorrectDay = today.DayOfWeek == DayOfWeek.Tuesday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.WED:
                        isCorrectDay = today.DayOfWeek == DayOfWeek.Wednesday;
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.THU:
                        isCorrectDay = today.DayOfWeek == DayOfWeek.Thursday;
                        break;
                }

                if (isCorrectDay)
                {
                    // Both comparisons are strict and read the clock again, so a moment exactly on
                    // the start or end time returns false.
                    if ((DateTime.Now > startTime) && (DateTime.Now < EndTime))
                        return true;
                }

                return false;
            }
            else
                return true;
        }

        public void vStartBackupNow()
        {
            if (oScheduler != null)
                oScheduler.vRunBackupNow();
        }

        public void ReloadExtensionLists()
        {
            if (oScheduler != null)
                oScheduler.ReloadExtensionsList();
        }

        public void vReloadBackupSettings()
        {
        }

        /// <summary>
        /// Toggles between the two modes: SmartMode becomes TurboMode, and any other mode,
        /// including TurboMode, becomes SmartMode. The forced flag is overwritten each time, false
        /// by default.
        /// </summary>
        public void vChangeCPUMode(bool bUserForce = false)
        {
            eunmCPUMode enumCurrentMode = CoreStaticMembers.oSettings.CPUMode;
            if (enumCurrentMode == eunmCPUMode.SmartMode)
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;
            else
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.SmartMode;

            CoreStaticMembers.oSettings.UserForcedCPUMode = bUserForce;
        }

        /// <summary>
        /// Unlike the toggle, an explicit choice always marks the mode as forced by the user.
        /// </summary>
        public void SetBackupMode(eunmCPUMode mode)
        {
            CoreStaticMembers.oSettings.CPUMode = mode;
            CoreStaticMembers.oSettings.UserForcedCPUMode = true;
        }

        public eunmCPUMode vGetCurrentCPUMode()
        {
            return CoreStaticMembers.oSettings.CPUMode;
        }

        /// <summary>
        /// Aborts the running backup, re-indexes, starts backup again, then restores what was
        /// running before. Every step runs on the calling thread, so the call blocks until the
        /// scheduler's ReIndexHybridBackup returns.
        /// </summary>
        public void ReIndexHybridBackup()
        {
            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup Begin");
            if (oScheduler == null)
            {
                CoreStaticMembers.ologger.LogError("Scheduler not initialized.. Aborting");
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Aborting Backup");
            // Captured before the abort, because the abort changes the status that the restore
            // step needs.
            BackupManagerStatus PrevStatus = GetBackupManagerStatus();
            
            vAbortbackup(true);
            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Backup Aborted");
            
            // Removing the handler before adding it keeps exactly one subscription, so repeated
            // re-indexes do not report progress twice.
            oScheduler.HybridReindexProgressEvent -= new BackupScheduler.HybridReindexProgressDelegate(HybridReindexProgress);
            oScheduler.HybridReindexProgressEvent += new BackupScheduler.HybridReindexProgressDelegate(HybridReindexProgress);

            CoreStaticMembers.ologger.LogToFile("Starting Re-Index Process");
            oScheduler.ReIndexHybridBackup();            
            CoreStaticMembers.ologger.LogToFile("Ending Re-Index Process");
         
            vStartBackup(ScanType.None, true);
            
            // Running or Scanning triggers an immediate run and Paused pauses again. Any other
            // earlier status keeps the state left by vStartBackup.
            switch (PrevStatus)
            {
                case BackupManagerStatus.Running:
                case BackupManagerStatus.Scanning:
                    vStartBackupNow();
                    break;

                case BackupManagerStatus.Paused:
                    vPauseBackup();
                    break;
            }
            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup End");
        }

        public bool IsAnyItemFailed()
        {
            if (oScheduler != null)
                return oScheduler.IsAnyItemFailed();

            return false;
        }

        public void AbortHybridReIndexing()
        {
            if (oScheduler != null)
            {
                oScheduler.AbortHybridReIndexing();
            }
        }

        /// <summary>
        /// Shape of the progress callback: a percentage plus the running file count and byte total.
        /// </summary>
        public delegate void HybridReindexProgressDelegate(int Percentage,long totalFiles,long totalSize);
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;
        /// <summary>
        /// Forwards scheduler progress. A subscriber's exception is swallowed so it never reaches
        /// the scheduler's re-index code.
        /// </summary>
        private void HybridReindexProgress(int Progress,long totalFiles,long totalSize)
        {
            try
            {
                if (HybridReindexProgressEvent != null)
                {
                    HybridReindexProgressEvent(Progress,totalFiles,totalSize);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region LMF
        /// <summary>
        /// True only while the event exists and is not set. WaitOne(0) checks it without blocking.
        /// A chain that failed and is waiting on its retry timer still counts as running.
        /// </summary>
        public bool IsLMFRunning()
        {
            return (_reauthSuccess != null && _reauthSuccess.WaitOne(0) == false);
        }

        /// <summary>
        /// Second step of the chain, started on its own thread. It loads machine info from disk and
        /// sends the CMF request. The outcome arrives through CMFComplete or the error event. An
        /// exception here is swallowed, so no retry is scheduled for it.
        /// </summary>
        private void CMFInit()
        {
            try
            {
                CMF cmfLogic = new CMF();

                cmfLogic.CMFComplete += new CMF.ReauthConfirmCompleteDelegate(CMF_ReauthConfirmComplete);
                cmfLogic.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(CMF_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                cmfLogic.vSendOnlineHandlerRequest(oMachineInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each call, including every retry, replaces _reauthSuccess with a new unset event, which
        /// marks the chain as running. If setup throws, the event goes back to null and the chain
        /// counts as not running.
        /// </summary>
        public void LMFInit()
        {
            try
            {
                _reauthSuccess = new ManualResetEvent(false);
                LMF reauthLogic = new LMF();
                reauthLogic.eventLMFComplete += new LMF.LMFComplete(LMF_eventComplete);
                reauthLogic.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(LMF_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                reauthLogic.GetFilesList(oMachineInfo);
            }
            catch (Exception)
            {
                _reauthSuccess = null;
            }
        }

        /// <summary>
        /// A transport error stops and drops any pending CMF retry timer, then arms a new one-shot
        /// timer for five minutes.
        /// </summary>
        private void CMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthConfirmRetryTimer != null)
            {
                _reauthConfirmRetryTimer.Stop();
                _reauthConfirmRetryTimer = null;
            }
            _reauthConfirmRetryTimer = new System.Timers.Timer(5*60*1000);
            _reauthConfirmRetryTimer.Elapsed += new ElapsedEventHandler(_CMFRetryTimer_Elapsed);
            _reauthConfirmRetryTimer.Start();
        }

        /// <summary>
        /// On All_Good it sets the run event, resets LastSuccessScan to DateTime.MinValue and saves
        /// the configuration. Any other code re-arms the five-minute CMF retry just as a transport
        /// error does.
        /// </summary>
        private void CMF_ReauthConfirmComplete(DalvoniaErrorCodes code)
        {
            if (code == DalvoniaErrorCodes.All_Good)
            {
                if (_reauthSuccess != null)
                    _reauthSuccess.Set();

                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();

            }
            else
            {
                if (_reauthConfirmRetryTimer != null)
                {
                    _reauthConfirmRetryTimer.Stop();
                    _reauthConfirmRetryTimer = null;
                }
                _reauthConfirmRetryTimer = new System.Timers.Timer(5*60*1000);
                _reauthConfirmRetryTimer.Elapsed += new ElapsedEventHandler(_CMFRetryTimer_Elapsed);
                _reauthConfirmRetryTimer.Start();
            }
        }

        /// <summary>
        /// System.Timers.Timer repeats by default, so stopping it here makes the retry fire once.
        /// CMFInit runs on a new thread, not on the timer's pool thread.
        /// </summary>
        void _CMFRetryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _reauthConfirmRetryTimer.Stop();
            Thread cmfThread = new Thread(new ThreadStart(CMFInit));
            cmfThread.Start();
        }

        /// <summary>
        /// On All_Good the returned items are removed with no auto-exclude and no online removal.
        /// The CMF step then starts on a new thread. Any other code schedules LMFInit to run again
        /// in five minutes.
        /// </summary>
        private void LMF_eventComplete(DalvoniaErrorCodes code, Dictionary<string, Dalvonia.Scheduler.ItemType> items)
        {
            if (code == DalvoniaErrorCodes.All_Good)
            {
                RemoveItems(items, false, false);
                Thread cmfThread = new Thread(new ThreadStart(CMFInit));
                cmfThread.Start();
            }
            else
            {
                if (_reauthRetryTimer != null)
                {
                    _reauthRetryTimer.Stop();
                    _reauthRetryTimer = null;
                }
                _reauthRetryTimer = new System.Timers.Timer(5 * 60 * 1000);
                _reauthRetryTimer.Elapsed += new ElapsedEventHandler(_LMFRetry_Elapsed);
                _reauthRetryTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer so it fires once, then reruns the whole LMF step on a new thread, which
        /// also replaces the run event.
        /// </summary>
        void _LMFRetry_Elapsed(object sender, ElapsedEventArgs e)
        {
            _reauthRetryTimer.Stop();
            Thread lmfThread = new Thread(new ThreadStart(LMFInit));
            lmfThread.Start();
        }

        /// <summary>
        /// A transport error during LMF replaces any pending LMF retry with a fresh five-minute
        /// timer.
        /// </summary>
        private void LMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthRetryTimer != null)
            {
                _reauthRetryTimer.Stop();
                _reauthRetryTimer = null;
            }
            _reauthRetryTimer = new System.Timers.Timer(5 * 60 * 1000);
            _reauthRetryTimer.Elapsed += new ElapsedEventHandler(_LMFRetry_Elapsed);
            _reauthRetryTimer.Start();
        }

        #endregion

        #region Verify
        /// <summary>
        /// Uses the same rule as IsLMFRunning, applied to the Verify chain's event.
        /// </summary>
        public bool IsVerifyBackupRunning()
        {
            return (_verifySuccess != null && _verifySuccess.WaitOne(0) == false);
        }

        /// <summary>
        /// Creates an unset event, then asks for the file list twice, with true and then false, and
        /// finally calls VerifyDone. Completion arrives through eventVerifyComplete. An exception
        /// clears the event, so the chain no longer counts as running.
        /// </summary>
        public void VerifyInit()
        {
            try
            {
                _verifySuccess = new ManualResetEvent(false);

                Dalvonia.DeleteFix.Verify Verify = new Dalvonia.DeleteFix.Verify();
                Verify.eventVerifyComplete += new Dalvonia.DeleteFix.Verify.VerifyComplete(Verify_eventComplete);
                Verify.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(Verify_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                Verify.GetFilesList(oMachineInfo, true);
                Verify.GetFilesList(oMachineInfo, false);
                Verify.VerifyDone();
            }
            catch (Exception)
            {
                _verifySuccess = null;
            }
        }

        /// <summary>
        /// On All_Good the reported IDs are deleted from the database before the confirm step
        /// starts on its own thread. Otherwise VerifyInit is scheduled again in five minutes.
        /// </summary>
        private void Verify_eventComplete(DalvoniaErrorCodes code, List<UInt64> missingFiles)
        {
            if (code == DalvoniaErrorCodes.All_Good)
            {
                DeleteFilesFromDB(missingFiles);
                Thread verifyConfirmThread = new Thread(new ThreadStart(VerifyConfirmInit));
                verifyConfirmThread.Start();
            }
            else
            {
                if (_verifyRetryTimer != null)
                {
                    _verifyRetryTimer.Stop();
                    _verifyRetryTimer = null;
                }
                _verifyRetryTimer = new System.Timers.Timer(5 * 60 * 1000);
                _verifyRetryTimer.Elapsed += new ElapsedEventHandler(_VerifyRetry_Elapsed);
                _verifyRetryTimer.Start();
            }
        }

        /// <summary>
        /// A transport error during Verify replaces any pending Verify retry with a fresh
        /// five-minute timer.
        /// </summary>
        private void Verify_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_verifyRetryTimer != null)
            {
                _verifyRetryTimer.Stop();
                _verifyRetryTimer = null;
            }
            _verifyRetryTimer = new System.Timers.Timer(5 * 60 * 1000);
            _verifyRetryTimer.Elapsed += new ElapsedEventHandler(_VerifyRetry_Elapsed);
            _verifyRetryTimer.Start();
        }

        /// <summary>
        /// Stops the repeating timer so it fires once, then reruns VerifyInit on a new thread,
        /// which replaces _verifySuccess.
        /// </summary>
        void _VerifyRetry_Elapsed(object sender, ElapsedEventArgs e)
        {
            _verifyRetryTimer.Stop();
            Thread verifyThread = new Thread(new ThreadStart(VerifyInit));
            verifyThread.Start();
        }

        /// <summary>
        /// Confirm step of the Verify chain. Its result comes through CMFComplete or the error
        /// event. An exception during setup is swallowed without scheduling a retry.
        /// </summary>
        private void VerifyConfirmInit()
        {
            try
            {
                Dalvonia.DeleteFix.ConfirmVerify verifyConfirmLogic = new Dalvonia.DeleteFix.ConfirmVerify();

                verifyConfirmLogic.CMFComplete += new Dalvonia.DeleteFix.ConfirmVerify.ReauthConfirmCompleteDelegate(VerifyConfirm_ReauthConfirmComplete);
                verifyConfirmLogic.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(VerifyConfirm_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                verifyConfirmLogic.vSendOnlineHandlerRequest(oMachineInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A transport error during confirm replaces any pending confirm retry with a new
        /// five-minute timer.
        /// </summary>
        private void VerifyConfirm_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_verifyConfirmRetryTimer != null)
            {
                _verifyConfirmRetryTimer.Stop();
                _verifyConfirmRetryTimer = null;
            }
            _verifyConfirmRetryTimer = new System.Timers.Timer(5 * 60 * 1000);
            _verifyConfirmRetryTimer.Elapsed += new ElapsedEventHandler(_VerifyConfirmRetryTimer_Elapsed);
            _verifyConfirmRetryTimer.Start();
        }

        /// <summary>
        /// Success mirrors CMF_ReauthConfirmComplete: it sets the verify event, resets
        /// LastSuccessScan and saves the configuration. Failure re-arms the five-minute confirm
        /// retry.
        /// </summary>
        private void VerifyConfirm_ReauthConfirmComplete(DalvoniaErrorCodes code)
        {
            Debug.Print("DalvoniaBackupManager.VerifyConfirm_ReauthConfirmComplete with error code {0} ", code);

            if (code == DalvoniaErrorCodes.All_Good)
            {
                if (_verifySuccess != null)
                    _verifySuccess.Set();

                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
            }
            else
            {
                if (_verifyConfirmRetryTimer != null)
                {
                    _verifyConfirmRetryTimer.Stop();
                    _verifyConfirmRetryTimer = null;
                }
                _verifyConfirmRetryTimer = new System.Timers.Timer(5 * 60 * 1000);
                _verifyConfirmRetryTimer.Elapsed += new ElapsedEventHandler(_VerifyConfirmRetryTimer_Elapsed);
                _verifyConfirmRetryTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer so it fires once, then starts only the confirm step again; the Verify
        /// step is not repeated.
        /// </summary>
        void _VerifyConfirmRetryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _verifyConfirmRetryTimer.Stop();
            Thread verifyConfirmThread = new Thread(new ThreadStart(VerifyConfirmInit));
            verifyConfirmThread.Start();
        }

        #endregion
    }
}
