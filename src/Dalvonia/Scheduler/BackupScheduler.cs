using System;
using System.Timers;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using Dalvonia.DataXMlHandler;
using Dalvonia.BackupManager;
using DordeLix.Monitor;
using Dalvonia.CommonTypes;
using Platforms;
using System.Globalization;
using Dalvonia.Versioning;
using Dalvonia.HybridBackup;
using System.Collections.Concurrent;
using System.Linq;

namespace Dalvonia.Scheduler
{
    public class BackupScheduler
    {
        #region Constructor
        public BackupScheduler()
        {
            oSettings = Settings.GetInstance();
            oSettings.LoadFeaturesXML();
            // The event is static and shared across instances. Each new scheduler replaces it,
            // starting unsignaled.
            BackupScheduler.eventBackupInitilaized = new AutoResetEvent(false);
            m_bIsBackupRunning = false;

            if (oSchedulerTimer != null)
            {
                oSchedulerTimer.Enabled = false;
                oSchedulerTimer = null;
            }
            oSchedulerTimer = new System.Timers.Timer();

        }

        /// <summary>
        /// The finalizer only disables the timer. It does not dispose it.
        /// </summary>
        ~BackupScheduler()
        {
            if (oSchedulerTimer != null)
            {
                oSchedulerTimer.Enabled = false;
                oSchedulerTimer = null;
            }
        }
        #endregion

        #region "Functions"

        /// <summary>
        /// Creates the full-scan timer without enabling it. The interval is in minutes from the
        /// settings, converted to milliseconds. Example: 60 gives 3600000 ms.
        /// </summary>
        public void vInitializeManualWatcher()
        {
            double dInterval = oSettings._Configurations.FullScanInterval * 60 * 1000;


            CoreStaticMembers.ologger.LogToFile(string.Format("BackupScheduler ---- vINitializeManualWatcher ---- ManualWatcher Interval in MilliSeconds = {0}", dInterval));

            CoreStaticMembers.ologger.LogToFile(string.Concat("Manual Watcher Interval: ", dInterval));

            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Stop();
                oManualWatchTimer = null;
            }
            oManualWatchTimer = new System.Timers.Timer()
            {
                Interval = dInterval
            };
            oManualWatchTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.oManualWatchTimer_Elapsed);
            CoreStaticMembers.ologger.LogToFile("Manual watcher timer created, not started");

        }
        public void vStopManualWatcher()
        {
            if (oManualWatchTimer != null)
            {
                System.Diagnostics.Debug.Print("BackupScheduler.vStopManualWatcher   ==> DISABLE Manual Watcher (SCANNER) TIMER that has interval : {0}",
                                    oManualWatchTimer.Interval);
                oManualWatchTimer.Enabled = false;
                oManualWatchTimer.Dispose();
                oManualWatchTimer = null;
            }
        }

        /// <summary>
        /// The interval is read again after the scan, because settings can change during it.
        /// </summary>
        private void oManualWatchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timer callbacks run on pool threads, so the invariant culture is set for consistent
            // formatting.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            vStartManualWatcherNow();

            //update manual watcher time since the settings could have been changed when scanning
            double dInterval = oSettings._Configurations.FullScanInterval * 60 * 1000;


            oManualWatchTimer.Interval = dInterval;

        }

        public void ReloadColdStorageRules()
        {
            if (m_currentBM != null)
                m_currentBM.ReloadColdStorageRules();
        }
        public void ReloadExtensionsList()
        {
            m_currentBM.ReloadExtensionsList();
        }
        public void vChangeBackupCacheDestination()
        {
            this.m_currentBM.vChangeBackupCacheDestination();
        }
        public void vResetCompressorBackupDestination(bool bIsCSEDestination, CSEStatus enumCurrentStatus = CSEStatus.Stopped)
        {
            if (m_currentBM != null)
                m_currentBM.vResetCompressorBackupDestination(bIsCSEDestination);
        }

        public void AddQueueItems(Dictionary<string, Dalvonia.BackupManager.ItemType> AddedItems)
        {
            this.m_currentBM.AddQueueItems(AddedItems);
        }

        public void ReloadFilters()
        {
            this.m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                this.m_currentIncludeHandler.ReadOCRFilters();
            this.m_currentBM._autoExcludeAndFiltersPaths = this.m_currentIncludeHandler._autoExcludeAndFiltersPaths;
        }

        public void RestartWatcher( bool bForceAddDrives = false )
        {
            this.m_currentBM.RestartWatcher(bForceAddDrives);
        }

        /// <summary>
        /// Any failure returns 0, including when no manager exists yet.
        /// </summary>
        public int GetBackupCountSoFar(bool resetCount)
        {
            int backupCount;
            try
            {
                backupCount = this.m_currentBM.GetBackupCountSoFar(resetCount);

            }
            catch (Exception)
            {

                backupCount = 0;
            }
            return backupCount;
        }

        public void SendFailedFiles()
        {
            m_currentBM.SendFailedFiles();
        }

        /// <summary>
        /// Checks run in priority order: database loading, then no manager, then paused, running,
        /// scanning, waiting, aborted, soft-aborted. Paused wins over Running. With no flag set,
        /// the result is Running.
        /// </summary>
        public BackupManagerStatus GetBackupManagerStatus()
        {
            if (bLoadingDBStarted)
                return BackupManagerStatus.Scanning;

            if (this.m_currentBM == null)
                return BackupManagerStatus.WaitingFOrNextSchedule;

            if (this.m_currentBM.bBackupManagerPaused)
                return BackupManagerStatus.Paused;
            if (this.m_currentBM.bProcessingStarted)
            {
                return BackupManagerStatus.Running;
            }
            if (this.m_currentBM.bScanningStarted)
                return BackupManagerStatus.Scanning;
            if (this.m_currentBM.bBackupManagerWaiting)
                return BackupManagerStatus.WaitingFOrNextSchedule;
            if (this.m_currentBM.bBackupManagerAbortedStatus)
                return BackupManagerStatus.Aborted;
            if (this.m_currentBM.bBackupManagerSoftAbortedStatus)
                return BackupManagerStatus.SoftAborted;

            return BackupManagerStatus.Running;
        }

        /// <summary>
        /// Periodic full rescan. It rebuilds the backup via InitializeAndStartBackup, waits until
        /// initialization finishes, then reloads the rules and starts a Reset scan. The scan is
        /// skipped when the manager was already running or scanning before the rebuild.
        /// </summary>
        public void vStartManualWatcherNow()
        {
            try
            {
                // Status is captured before the rebuild, because the rebuild itself changes it.
                BackupManagerStatus ManagerStatus = GetBackupManagerStatus();
                System.Diagnostics.Debug.Print("\n\n\n\n\n**********************\nNOW Start manual watcher (SCANNER). as time elapsed. with Backup Manager Status : {0}",
                    ManagerStatus);

                // BackupInitialized is polled every 500 ms while initialization is in progress.
                // If it fails or the state is Unsubscribed, the rescan waits for the next tick.
                this.InitializeAndStartBackup(ScanType.Reset, true);
                while (!BackupInitialized && BackupInitializationInProgress)
                {
                    System.Threading.Thread.Sleep(500);
                }
                if (!BackupInitialized)
                    return;

                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... BEGIN Reload DataXML and Filters and Auto Exlude  ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);

                if (ManagerStatus == BackupManagerStatus.Scanning || (ManagerStatus == BackupManagerStatus.Running) )
                {

                    CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... DO NOT start scan, As the application is busy (Running or already scanning)", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
                    return;
                }

                this.m_currentIncludeHandler.ReparseDataXML();
                this.m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                this.m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                    this.m_currentIncludeHandler.ReadOCRFilters();
                this.m_currentIncludeHandler.MergeRules();

                if (m_currentBM == null)
                {
                    System.Diagnostics.Debug.Print("vStartManualWatcherNow: m_currentBM is null. Re-Initialize it again");
                }

                // m_currentBM is dereferenced even after the null check above, so a null manager
                // throws into the catch.
                m_currentBM.Start(ScanType.Reset);

                m_currentBM.oFilesPopulator.m_currentIncludeHandler = this.m_currentIncludeHandler;
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... END Reload DataXML and Filters and Auto Exlude  ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            }
            catch (Exception ex)
            {
                Console.WriteLine("--- Exception in vStartManualWatcherNow ---> \n{0}", ex);
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ...    Excpetion :::  " + ex.Message, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            }

            if (m_currentBM == null)
            {
                System.Diagnostics.Debug.Print("vStartManualWatcherNow. m_currentBM is NULL !!!");
            }
            else
            {
                if (m_currentBM.oFilesPopulator == null)
                {
                    System.Diagnostics.Debug.Print("vStartManualWatcherNow. m_currentBM.oFilesPopulator is NULL !!!");
                }
            }
            // The populator is started even after a failure in the try block.
            m_currentBM.oFilesPopulator.Start(false);

            // The rescan timer stays off until MainScannerCompletedEvent turns it back on, so
            // rescans never overlap.
            if (oManualWatchTimer != null)
                oManualWatchTimer.Enabled = false;
        }

        private void CheckLibraryChanges()
        {

        }

        /// <summary>
        /// Returns one page of at most limit entries, starting after marker. lastMarker and
        /// IsThereMore let the caller fetch the next page. On a missing list or an error, it
        /// returns an empty list.
        /// </summary>
        public List<PendingViewItem> SearchPendingFiles(string filter, out long lastMarker, out bool IsThereMore, long marker = 0, int limit = 1000)
        {
            List<PendingViewItem> lstPendingFiles = new List<PendingViewItem>();
            lastMarker = 0;
            IsThereMore = false;
            try
            {
                if (m_backupList == null)
                {
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized yet");
                    return lstPendingFiles;
                }

                // Reset blocks bulk processing while searching; Set releases it after the search.
                if (this.m_backupList.eventWaitForBulkProcessing != null)
                    this.m_backupList.eventWaitForBulkProcessing.Reset();

                lstPendingFiles = m_backupList.SearchPendingEntries(filter, out lastMarker, out IsThereMore, limit, marker);
                this.m_backupList.eventWaitForBulkProcessing.Set();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed searching pending files", ex);
            }
            return lstPendingFiles;
        }

        /// <summary>
        /// Walks the pending queue and returns up to 1000 distinct paths matching the optional
        /// wildcard. Bulk processing is held while walking and always released in finally.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            List<PendingViewItem> lstPendingFiles = new List<PendingViewItem>();
            try
            {
                if (m_backupList == null)
                {
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized yet");
                    return lstPendingFiles;
                }

                if (this.m_backupList.eventWaitForBulkProcessing != null)
                    this.m_backupList.eventWaitForBulkProcessing.Reset();
                
                List<string> lstFiles = new List<string>();
                
                PendingReason reason = PendingReason.NotBackedUp;
                int totalItems = m_backupList.GetCount();
                BackupItem biItem = null;
                // FetchFirst and FetchNext share a cursor inside BackupList, so another walk
                // running at the same time would disturb it.
                biItem = m_backupList.FetchFirstWithReason(out reason);
                do
                {
                    if (biItem != null)
                    {
                        string sFileName = biItem.fsiFile.FullName;
                        if (!string.IsNullOrEmpty(filter))
                        {
                            if (!WildcardMatch.IsLike(filter, sFileName, false))
                            {
                                biItem = m_backupList.FetchNextWithReason(out reason);
                                continue;
                            }
                        }
                        PendingViewItem bvItem = new PendingViewItem(sFileName, reason);

                        // Duplicates are detected with a linear scan, so the cost is O(n²) for up
                        // to 1000 items.
                        if (lstPendingFiles.FindAll(p => p.Path.CompareTo(sFileName) == 0).Count == 0)
                        {
                            if (lstPendingFiles.Count < 1000)
                            {
                                lstPendingFiles.Add(bvItem);
                                lstFiles.Add(sFileName);
                            }
                            else
                            {
                                break;
                            }

                        }
                    }

                    biItem = m_backupList.FetchNextWithReason(out reason);

                } while (biItem != null);

                return lstPendingFiles;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("lstGetPendingFilesList Exception ....  " + ex.Message, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
                return lstPendingFiles;
            }
            finally
            {
                if (m_backupList != null && m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Set();
            }
        }


        /// <summary>
        /// Removes the files from the pending queue and aborts them without adding them to
        /// exclusions or deleting them online.
        /// </summary>
        public void vSkipFileFromPendingList(List<string> sFilePaths)
        {
            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... BEGIN REMOVE FILES ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            this.m_backupList.vBulkRemove(sFilePaths);
            this.m_currentBM.vAbrotFile(sFilePaths,false);
            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... END REMOVE FILES ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);

        }

        public void vPassDeletedFiles(List<string> sFilePath)
        {
            if (m_currentBM != null)
                m_currentBM.OnlineHandler_WebDeletedFilesCompleteEvent(sFilePath);
        }

        public void RemoveFilesFromDB(List<ulong> fileIDs)
        {
            CoreStaticMembers.oVersioningManager.RemoveMultiItemsHashIds(fileIDs);
        }

        /// <summary>
        /// Removes files or folders from the queue, the versioning DB, the local hybrid copy and,
        /// optionally, online, and can add them to the auto-exclude list. Failures on single hybrid
        /// deletes are logged and skipped.
        /// </summary>
        public void vRemoveFileFromBackup(Dictionary<string, ItemType> Items, bool bAddToAutoExclude = true, bool bRemoveOnline = true)
        {
            HybridDBManager HybridManager = null;
            try
            {
                Settings oSettings = Settings.GetInstance();
                if (File.Exists(oSettings._DalvoniaPaths.HybridDBPath) && oSettings._Configurations.EnbaleHybridBackup
                    && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
                {
                    HybridManager = new HybridDBManager(oSettings._DalvoniaPaths.HybridDBPath);
                }
                if (HybridManager != null)
                {
                    HybridManager.ConnectDB();
                    HybridManager.CheckInitWriters();
                    // Pending hybrid transactions are committed before deletion, so the deletes
                    // act on a consistent DB.
                    HybridManager.ForceCommitTransactions(true);
                }
                List<string> FilesToBeRemoved = new List<string>();
                List<string> DirToBeRemoved = new List<string>();
                List<string> FilesToBeRemovedOnline = new List<string>();
                foreach (string itemPath in Items.Keys)
                {
                    if (Items[itemPath] == ItemType.TypeFile)
                    {
                        FilesToBeRemoved.Add(itemPath);
                        string onlinePath = itemPath;

                        // Online paths on Unix get the prefix "HD/" with the leading slash
                        // removed. Example: /home/a.txt becomes HD/home/a.txt.
                        if (Platform.IsNixRunning())
                        {
                            onlinePath = onlinePath.TrimStart('/');
                            onlinePath = "HD/" + onlinePath;
                        }

                        FilesToBeRemovedOnline.Add(onlinePath);

                        if (oSettings._Configurations.EnbaleHybridBackup
                        && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
                        {
                            // The hybrid copy mirrors the online path without colons. When the
                            // plain file is missing, the .zip variant is deleted instead. Example:
                            // C:\x\a.txt becomes <HybridBackupFolder>\C\x\a.txt.
                            string s = onlinePath.Replace(":", "");
                            string autoHybridFolderPath = System.IO.Path.Combine(oSettings._Configurations.HybridBackupFolder, s);
                            if (!File.Exists(autoHybridFolderPath))
                                autoHybridFolderPath += ".zip";
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid file: " + autoHybridFolderPath);
                                File.Delete(autoHybridFolderPath);
                                if (HybridManager != null)
                                {
                                    HybridManager.DeleteFile(itemPath, false);
                                }
                            }
                            catch (Exception EX)
                            {
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid file:: ", EX);
                            }
                        }
                    }
                    else
                    {
                        // A trailing separator is added so the folder is matched as a prefix and
                        // not as a file with the same name.
                        string dirPath = Platform.AppendBS(itemPath);
                        FilesToBeRemoved.Add(dirPath);
                        string onlineDirPath = dirPath;

                        if (Platform.IsNixRunning())
                        {
                            onlineDirPath = onlineDirPath.TrimStart('/');
                            onlineDirPath = "HD/" + onlineDirPath;
                        }

                        FilesToBeRemovedOnline.Add(onlineDirPath);

                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            Dictionary<ulong, LanreNor.VersioningInfoEx> dicCachedItems;
                            // Backed-up children are added so that each one is marked deleted in
                            // the versioning DB.
                            CoreStaticMembers.oVersioningManager.GetBackedUpDirectoryChildren(dirPath, out dicCachedItems);
                            //to mark db entry as isdeleted in the database by sending it to the versioning manager.
                            FilesToBeRemoved.AddRange(dicCachedItems.Select(CachedFile => CachedFile.Value.m_sItemFullPath));
                        }
                        List<string> dbItems = new List<string>();
                        // Queued children of the folder are also removed, and their paths are
                        // collected.
                        m_backupList.RemoveDirectoryListing(dirPath, ref dbItems);
                        FilesToBeRemoved.AddRange(dbItems);
                        DirToBeRemoved.Add(dirPath);

                        if (CoreStaticMembers.oIconOverlayhandler != null
                        && CoreStaticMembers.oShellNotifyHandler != null)
                        {
                            CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(dirPath.TrimEnd('\\'));
                            CoreStaticMembers.oShellNotifyHandler.vRemoveItem(dirPath.TrimEnd('\\'), false);
                        }

                        // Delete directory from hybrid backup folder
                        if (oSettings._Configurations.EnbaleHybridBackup
                            && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
                        {
                            string s = onlineDirPath.Replace(":", "");
                            string autoHybridFolderPath = System.IO.Path.Combine(oSettings._Configurations.HybridBackupFolder, s);
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid Directory: " + autoHybridFolderPath);                                
                                LanreNor.PathHelper.EmptyDirectory(autoHybridFolderPath);
                                Directory.Delete(autoHybridFolderPath);
                                if (HybridManager != null)
                                {
                                    HybridManager.DeleteFile(dirPath, true);
                                }
                            }
                            catch (Exception EX)
                            {
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid Directory:: ", EX);
                            }
                        }                      
                    }
                }

                if (FilesToBeRemoved.Count > 0)
                {
                    // Abort runs before the queue removal, so files in progress stop before their
                    // entries are removed.
                    m_currentBM.vAbrotFile(FilesToBeRemoved, true);
                    m_backupList.vBulkRemove(FilesToBeRemoved);
                    if (bAddToAutoExclude)
                    {
                        DataXMLGenerator oDataXMLGenerator = new DataXMLGenerator(false);
                        oDataXMLGenerator.vAddExcludeFile(FilesToBeRemoved);
                    }

                    if (bRemoveOnline)
                        m_currentBM.vStartOnlineManagerRemoveThread(FilesToBeRemovedOnline);

                    // Overlay updates need the folders to still exist on disk, so they run last.
                    foreach (string sDirectory in DirToBeRemoved)
                    {
                        UpdateRemovedDirectoriesOverlay(sDirectory);
                    }
                }
            }
            catch (Exception EX)
            {
                CoreStaticMembers.ologger.LogException("Excpetion removing file from backup: ", EX);
            }
            finally
            {
                if (HybridManager != null)
                {
                    HybridManager.DisconnectDB();
                    HybridManager = null;
                }
            }
        }

        /// <summary>
        /// Update overlay for a removed directory ( and all children recursively )
        /// </summary>
        /// <param name="sDirectory">directory to be updated</param>
        private void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            try
            {
                // An explicit stack is used in place of recursion, so deep trees cannot overflow
                // the call stack.
                Stack<string> stack = new Stack<string>(20);
                stack.Push(sDirectory);
                while (stack.Count > 0)
                {
                    string dir = stack.Pop();
                    var subDirs = new string[0];
                    try
                    {
                        subDirs = Directory.GetDirectories(dir);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string subDir in subDirs)
                    {
                        try
                        {
                            DirectoryInfo di = new DirectoryInfo(subDir);

                            // Resolve reparse points aka junction points to the target directory
                            if ((di.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    if (JunctionPoint.IsReparsePointAccessible(subDir))
                                    {
                                        string target = JunctionPoint.GetTarget(subDir, true);
                                        if (!string.IsNullOrEmpty(target))
                                        {
                                            di = new DirectoryInfo(target);
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + di.FullName, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.ERROR);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.ERROR);
                                }
                            }
                            if (CoreStaticMembers.oIconOverlayhandler != null
                                && CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(di.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(di.FullName, false);
                            }
                        }
                        catch (Exception EX)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + subDir, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.ERROR);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + EX.Message, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.ERROR);
                        }
                        stack.Push(subDir);
                    }
                }
            }
            catch (Exception EX)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.ERROR);
                CoreStaticMembers.ologger.LogToFile("Exception: " + EX.Message, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.ERROR);
            }
        }

        /// <summary>
        /// Same effect as the dictionary overload for plain file paths. There is no hybrid cleanup
        /// and no expansion of folders.
        /// </summary>
        public void vRemoveFileFromBackup(List<string> sFilePaths)
        {
            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... BEGIN REMOVE FILES ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            this.m_backupList.vBulkRemove(sFilePaths);
            this.m_currentBM.vAbrotFile(sFilePaths,true);
            DataXMLGenerator oDataXMLGenerator = new DataXMLGenerator(false);
            oDataXMLGenerator.vAddExcludeFile(sFilePaths);
            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... END REMOVE FILES ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            this.m_currentBM.vStartOnlineManagerRemoveThread(sFilePaths);

        }
        
        public void vStopScheduleTimer()
        {
            if (oSchedulerTimer != null)
            {
                oSchedulerTimer.Enabled = false;
            }
        }
        private void vStartScheduler()
        {
            try
            {
                // Remaining time until the next run is due, counted from the last finish. Example:
                // interval 5 min, finished 2 min ago, so the wait is 3 min. A negative value means
                // the run is overdue, and the full interval is used.
                double dWhenNextbackupTime = (m_currentBM.dtiBackupFinishTime.AddMilliseconds(dSettingsInterval) - DateTime.Now).TotalMilliseconds;

                dTimerInterval = dWhenNextbackupTime < 0 ? dSettingsInterval : dWhenNextbackupTime;

                System.Diagnostics.Debug.Print(
                    "\n\n==============================\n*** Start Scheduler has been called... Start the Schedule (Backup) timer to {0} ",
                    dSettingsInterval / 60 / 1000);

                CoreStaticMembers.ologger.LogToFile(string.Concat("Settings Interval : ", dSettingsInterval / 60 / 1000, " LastBackupDate : ", m_currentBM.dtiBackupFinishTime, " Schedule Interval : ", dTimerInterval / (60 * 1000)), JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);

                oSchedulerTimer.Interval = dTimerInterval;
                // The handler is removed before it is added, so repeated calls leave exactly one
                // subscription.
                oSchedulerTimer.Elapsed -= new ElapsedEventHandler(oSchedulerTimer_Elapsed);
                oSchedulerTimer.Elapsed += new ElapsedEventHandler(oSchedulerTimer_Elapsed);
                oSchedulerTimer.Enabled = true;

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("vStartScheduler Excpetion .... Ex .Message : " + ex.Message, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            }
        }
        /// <summary>
        /// Reloads the configuration and makes sure every cache and temp folder exists. Failures
        /// are logged only. If the custom cache folder is new, its parent is marked Hidden.
        /// </summary>
        private void CheckCacheFolders()
        {
            Settings oSettings = Settings.GetInstance();
            oSettings.LoadConfigXML();
            CoreStaticMembers.ologger.LogToFile("Current Cache Folder: " + oSettings._DalvoniaPaths.BackupCacheDirectory);
            if (!(String.IsNullOrEmpty(oSettings._Configurations.CacheFolder)))
            {
                if (!Directory.Exists(oSettings._Configurations.CacheFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(oSettings._Configurations.CacheFolder);
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._Configurations.CacheFolder);
                    }
                    DirectoryInfo parentDir = Directory.GetParent(oSettings._Configurations.CacheFolder);
                    if (parentDir != null && !string.IsNullOrEmpty(parentDir.FullName))
                    {
                        DirectoryInfo createdDir = Directory.CreateDirectory(parentDir.FullName);
                        createdDir.Attributes = createdDir.Attributes | FileAttributes.Hidden;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._Configurations.CacheFolder);
                }

            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.BackupCacheDirectory))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.BackupCacheDirectory);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.BackupCacheDirectory);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.BackupCacheDirectory);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.ThumbsCacheFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.DeDupTempFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.DeDupTempFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.DeDupTempFolderPath);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.DeDupTempFolderPath);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.FoldersTempFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.FoldersTempFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.FoldersTempFolderPath);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.FoldersTempFolderPath);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.OnlineTempPath))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.OnlineTempPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.OnlineTempPath);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.OnlineTempPath);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.xDeltaTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.xDeltaTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.xDeltaTempFolder);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.xDeltaTempFolder);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.RSyncTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.RSyncTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.RSyncTempFolder);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.RSyncTempFolder);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.RAWImagesCach))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.RAWImagesCach);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.RAWImagesCach);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.RAWImagesCach);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.VSSCache))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.VSSCache);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.VSSCache);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.VSSCache);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.CESTempFolder))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.CESTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.CESTempFolder);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.CESTempFolder);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.CESSignTemp))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.CESSignTemp);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.CESSignTemp);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.CESSignTemp);
            }
            if (!Directory.Exists(oSettings._DalvoniaPaths.xDeltaBlocksTemp))
            {
                try
                {
                    Directory.CreateDirectory(oSettings._DalvoniaPaths.xDeltaBlocksTemp);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + oSettings._DalvoniaPaths.xDeltaBlocksTemp);
                }

            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + oSettings._DalvoniaPaths.xDeltaBlocksTemp);
            }

        }
        /// <summary>
        /// The lock only reads the flags together. It does not wait for initialization to finish.
        /// </summary>
        public bool IsBackupInitialized()
        {
            lock (_backupThreadLock)
            {
                return (BackupInitialized || bLoadingDBStarted) && m_currentBM != null;
            }
        }
        /// <summary>
        /// Sends an initial status with only the backed-up count set. The lock serializes the
        /// counts that arrive during the load.
        /// </summary>
        void OnDBLoadCount(int count)
        {
            lock (_countLock)
            {
                LanreNor.BackupStatus oBackupStatus = new LanreNor.BackupStatus();
                oBackupStatus.bPendingCountLimitReached = false;
                oBackupStatus.nPendingFilesCount = 0;
                oBackupStatus.enumCurrentPLevel = LanreNor.ProtectionLevel.None;
                oBackupStatus.dtiNextBackupRun = DateTime.MinValue;
                oBackupStatus.dtiLastBackupRun = DateTime.MinValue;
                oBackupStatus.nTotalFileBackedUp = count;
                oBackupStatus.dSpeedinBytes = 0;
                System.Diagnostics.Debug.Print("BackupScheduler.OnDBLoadCount ==> set/Init BackupStatus.dSpeedinBytes to  {0} ", oBackupStatus.dSpeedinBytes);
                m_currentBM_BackupManagerSendUIStatusEvent(oBackupStatus);
            }
        }
        private readonly object _countLock = new object();

        public bool IsBackupInitializing()
        {
            return BackupInitializationInProgress;
        }

        private void RunBackup()
        {
            if (m_currentBM == null)
                return;

            m_currentBM.RunBackup();
        }

        //SJ: Function written for testing purpose
        public void InitializeAndStartBackup_Testing(ScanType scanType, bool startBackupNow)
        {
            BackupInitialized = false;

            CoreStaticMembers.ologger.LogToFile("Current logical Cores : " + CoreStaticMembers.oSettings.NumberofCPUCores, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            CoreStaticMembers.ologger.LogToFile("********************* Initialize and start backup *********************************************");
            if (Settings.GetInstance()._State == Settings.ActivationState.Unsubscribed)
                return;
            BackupInitializationInProgress = true;
            lock (_backupThreadLock)
            {
                if (_backupThread != null)
                {
                    if (_backupThread.IsAlive)
                    {
                        // Some thread is already running 
                        try
                        {
                            if (m_currentBM != null)
                            {
                                StopCurrentBackup(false, false);
                            }
                            _backupThread.Abort();
                            _backupThread.Join();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (m_currentBM != null)
                    {
                        try
                        {
                            m_currentBM.Stop(false, true);
                            m_currentBM = null;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    _backupThread = null;
                }
                Platforms.VolumesPopulator.Instance().LoadVolumes();

                bool bStart = true;

                _backupThread = new Thread
                    (

                    () =>
                    {
                        BackupInitializationInProgress = true;
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                            CoreStaticMembers.ologger.LogToFile("***************************** New Backup Thread ***********************************");

                            bLoadingDBStarted = true;

                            LanreNor.BackupProgressInfo oInitializationProgresInfo = new LanreNor.BackupProgressInfo
                            {
                                enumProgressState = LanreNor.BackupProgressState.Preparing,
                            };
                            _SendBackupProgress(oInitializationProgresInfo);

                           
                           
                            CoreStaticMembers.ologger.LogToFile("Loading Data Base Start ...", JalteTra.LogActionStatus.SUCCESS, JalteTra.LogActionType.INFORMATION);

                            bool bDBCreated = File.Exists(CoreStaticMembers.oSettings.DataBasePath);
                            System.Diagnostics.Debug.Print("Now will Load Database from path : {0}, Exists ? {1}", CoreStaticMembers.oSettings.DataBasePath, bDBCreated);
                            CoreStaticMembers.oVersioningManager = new DBVersioningManager("/Users/tester/Desktop/db-Archive/Snapshots.db", bDBCreated);

                            CoreStaticMembers.oVersioningManager.LoadCounterEvent += OnDBLoadCount;
                            CoreStaticMembers.oVersioningManager.DeserializeFrom("/Users/tester/Desktop/db-Archive/Snapshots.db");
                            CoreStaticMembers.oVersioningManager.WaitTillProcessingFinish();

                            System.Diagnostics.Debug.Print("Now Will Load Deleted hashes into list");
                            CoreStaticMembers.oVersioningManager.LoadDeletedHashes("/Users/tester/Desktop/db-Archive/Snapshots.db");
                            CoreStaticMembers.oVersioningManager.FilterCashToDeletedOnly();
                            CoreStaticMembers.oVersioningManager.GetDeletedItems();

                            System.Diagnostics.Debug.Print("BackupManager.oFilesPopulator_PopulatorCompletedEvent --> Now Handle Deleted Items locally !!!!");

                            List<DeletedFile> lstDeletedFilesWhilePopulation = CoreStaticMembers.oVersioningManager.HandleDeletedItems();

                            System.Diagnostics.Debug.Print("Finished Handling Deletd Files with List of Deleted Files count is : {0}\n\n\n\n\n\n",
                                lstDeletedFilesWhilePopulation.Count);

                            
                            
                            
                            CoreStaticMembers.ologger.LogToFile("Loading Data Base End ...", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.INFORMATION);

                            bLoadingDBStarted = false;

                            CheckCacheFolders();
                            
                            m_backupList = new BackupList();
                            m_currentIncludeHandler = new DataXMLHandler(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
                            m_currentIncludeHandler.ReparseDataXML();
                            m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                            m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                                m_currentIncludeHandler.ReadOCRFilters();
                            Console.WriteLine("\n\n\n\n\n\n * DBVersioningManager::SerializeDeserialize Start Merging Rules\n\n\n\n\n\n");

                            int nNewFilesCount = m_currentIncludeHandler.MergeRules();
                            m_currentIncludeHandler.vReadExtenstionsFromDataXML();

                            if (!System.IO.File.Exists(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.RulesXMLFilePath))
                            {
                                System.IO.File.Copy(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml", Settings.GetInstance()._DalvoniaPaths.RulesXMLPath, true);
                            }
                            m_currentIncludeHandler.vFillSpecialRulesExtensions(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.RulesXMLFilePath);
                            m_currentIncludeHandler.vLoadStreamRules();
                            // ===================================================================================

                            XmlDocument xCompPluginSettingsDoc = new XmlDocument();

                            XmlNode docNode = xCompPluginSettingsDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                            xCompPluginSettingsDoc.AppendChild(docNode);

                            XmlElement xeRootNode = xCompPluginSettingsDoc.CreateElement("Root");
                            xCompPluginSettingsDoc.AppendChild(xeRootNode);

                            XmlElement xeSettingsNode = xCompPluginSettingsDoc.CreateElement("Settings");
                            xeRootNode.AppendChild(xeSettingsNode);

                            XmlElement xeBufferSizeDoc = xCompPluginSettingsDoc.CreateElement("CopyBufferSize");
                            xeBufferSizeDoc.InnerText = (64 * 1024).ToString();
                            xeSettingsNode.AppendChild(xeBufferSizeDoc);

                            XmlElement xeDestinationPathDoc = xCompPluginSettingsDoc.CreateElement("DestinationFolderPath");
                            xeDestinationPathDoc.InnerText = Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath;
                            xeSettingsNode.AppendChild(xeDestinationPathDoc);

                            XmlElement xePreserveFileNameDoc = xCompPluginSettingsDoc.CreateElement("PreserveSourceFileName");
                            xePreserveFileNameDoc.InnerText = "False";
                            xeSettingsNode.AppendChild(xePreserveFileNameDoc);

                            XmlElement xeIsEncryptedDoc = xCompPluginSettingsDoc.CreateElement("IsEncrypted");
                            xeIsEncryptedDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
                            xeSettingsNode.AppendChild(xeIsEncryptedDoc);

                            XmlElement xeComLevelDoc = xCompPluginSettingsDoc.CreateElement("CompressionLevel");
                            xeComLevelDoc.InnerText = 0.ToString();
                            xeSettingsNode.AppendChild(xeComLevelDoc);

                            XmlElement xeEncPassDoc = xCompPluginSettingsDoc.CreateElement("EncryptionPassWord");
                            xeEncPassDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                            xeSettingsNode.AppendChild(xeEncPassDoc);

                            long diskSpaceLimit = 104857600;
                            if ((string)oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Application) != string.Empty)
                                diskSpaceLimit = Convert.ToInt64(oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Application));

                            XmlElement xeSpaceLimiteDoc = xCompPluginSettingsDoc.CreateElement("DiskSpaceLimit");

                            xeSpaceLimiteDoc.InnerText = diskSpaceLimit.ToString();
                            xeSettingsNode.AppendChild(xeSpaceLimiteDoc);

                            //***************************************************************************
                            // Hash Generator plugin settings
                            XmlDocument xHashPluginSettingsDoc = new XmlDocument();

                            XmlNode hashdocNode = xHashPluginSettingsDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                            xHashPluginSettingsDoc.AppendChild(hashdocNode);

                            XmlElement xePluginHashRootNode = xHashPluginSettingsDoc.CreateElement("Root");
                            xHashPluginSettingsDoc.AppendChild(xePluginHashRootNode);

                            XmlElement xePluginHashSettingsNode = xHashPluginSettingsDoc.CreateElement("Settings");
                            xePluginHashRootNode.AppendChild(xePluginHashSettingsNode);

                            XmlElement xeHashBufferSizeDoc = xHashPluginSettingsDoc.CreateElement("CopyBufferSize");
                            xeHashBufferSizeDoc.InnerText = (1024 * 1024).ToString();
                            xePluginHashSettingsNode.AppendChild(xeHashBufferSizeDoc);

                            XmlElement xeHashIsEncryptedDoc = xHashPluginSettingsDoc.CreateElement("IsEncrypted");
                            xeHashIsEncryptedDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
                            xePluginHashSettingsNode.AppendChild(xeHashIsEncryptedDoc);

                            XmlElement xeHashEncPassDoc = xHashPluginSettingsDoc.CreateElement("EncryptionPassWord");
                            xeHashEncPassDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                            xePluginHashSettingsNode.AppendChild(xeHashEncPassDoc);

                            XmlElement xeHashEncrptPassDoc = xHashPluginSettingsDoc.CreateElement("HasedEncryptionPassWord");
                            xeHashEncrptPassDoc.InnerText = oSettings._OnlineSettings.HashedEncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.HashedEncryptionPassword;
                            xePluginHashSettingsNode.AppendChild(xeHashEncrptPassDoc);
                            //***************************************************************************

                            // Stop current course of actions before starting new
                            if (this.m_currentBM != null)
                            {
                                try
                                {
                                    System.Diagnostics.Debug.Print("InitializeAndStartBackup --> Now Stop current BackupManager the make it null m_currentBM");
                                    this.m_currentBM.Stop(false, true);
                                    this.m_currentBM = null;
                                }
                                catch (Exception)
                                {
                                }
                            }


                            System.Diagnostics.Debug.Print("InitializeAndStartBackup --> Now Create New BackupManager as m_currentBM");
                            this.m_currentBM = new BackupManager.BackupManager(m_currentIncludeHandler, m_backupList);
                            this.m_currentBM.IsFirstSchedule = this.bIsFirstSchedule;
                            this.m_currentBM.BackupManagerCompleteEvent += new BackupManager.BackupManager.BackupManagerComplete(this.m_currentBM_BackupManagerCompleteEvent);
                            this.m_currentBM.BackupManagerProgressEvent += new BackupManager.BackupManager.BackupManagerProgress(this.m_currentBM_BackupManagerProgressEvent);
                            this.m_currentBM.BackupManagerSendUIStatusEvent += new BackupManager.BackupManager.BackupManagerSendUIStatus(this.m_currentBM_BackupManagerSendUIStatusEvent);
                            this.m_currentBM.BackupManagerErrorOcurredEvent += new BackupManager.BackupManager.BackupManagerErrorOcurred(this.m_currentBM_BackupManagerErrorOcurredEvent);
                            this.m_currentBM.BackupManagerBackupManagerUserFlagsUpdatedEvent += new BackupManager.BackupManager.BackupManagerUserFlagsUpdated(this.m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent);
                            this.m_currentBM.MainScannerCompletedEvent += new BackupManager.BackupManager.ScannerCompleted(m_currentBM_MainScannerCompletedEvent);
                            this.m_currentBM.WebDeletedfilesRecievedEvent += new BackupManager.BackupManager.DeletedFilesFromWebRecieved(m_currentBM_WebDeletedfilesRecievedEvent);
                            this.m_currentBM.CheckCache += new BackupManager.BackupManager.CheckCacheDelegate(m_currentBM_CheckCache);

                            this.m_currentBM.CompressorBackupPlugin = new FilesCopier();
                            this.m_currentBM.CompressorPluginSettings = xCompPluginSettingsDoc;

                            this.m_currentBM.HashGeneratorBackupPlugin = new FilesHashGenerator();
                            this.m_currentBM.HashGeneratorPluginSettings = xHashPluginSettingsDoc;


                            this.m_currentBM._autoExcludeAndFiltersPaths = m_currentIncludeHandler._autoExcludeAndFiltersPaths;
                            this.m_currentBM.m_searchDirectories = m_currentIncludeHandler.m_searchDirectories;


                            CoreStaticMembers.ologger.LogToFile("DBFile Exist : bDBCreated :" + bDBCreated, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
                            eventCompressorSettingsLoaded.Set();
                            this.m_currentBM.dtiBackupStartTime = DateTime.Now;
                            if (this.oSettings._Configurations.EnableBackupInterval)
                            {
                                if (startBackupNow)
                                {
                                    this.RunBackup();
                                }

                                this.m_currentBM.dSettingsInterval = this.dSettingsInterval = (this.oSettings._Configurations.BackupInterval * 60 * 1000);
                                this.vStartScheduler();
                            }
                            else
                            {
                                try
                                {
                                    this.m_currentBM.dtiNextBackupTime = Platforms.TaskScheduler.StartBackupInstance.dtiGetSchedulerNextRun();
                                    this.m_currentBM.dtiBackupFinishTime = Platforms.TaskScheduler.StartBackupInstance.dtiGetSchedulerLastRun();
                                }
                                catch
                                {
                                }
                            }


                            m_currentBM.Start(scanType);

                            oCPUModesHandler = new CommonTypes.CPUModesHandler();
                            oCPUModesHandler.vIntializeWindowsEventsListiners();
                            BackupInitialized = true;
                        }
                        catch (Exception Ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception initializing Backup: ", Ex);
                            bStart = false;
                        }
                        finally
                        {
                            BackupInitializationInProgress = false;
                        }
                    }
                    );
                if (bStart)
                {
                    Console.WriteLine("\n\n\n* DBVersioningManager::InitilizedAnsStartBackup ... Start Backup thread \n\n\n\n");
                    _backupThread.Start();
                }
            }
        }

        /// <summary>
        /// Tears down any running backup thread and manager, then on a new thread it loads the
        /// versioning database, builds rules and plugin settings, creates a new BackupManager and
        /// starts it. Returns before initialization finishes. Callers poll BackupInitialized or
        /// IsBackupInitialized. Nothing happens when the state is Unsubscribed.
        /// </summary>
        public void InitializeAndStartBackup(ScanType scanType, bool startBackupNow)
        {
            // Cleared before the activation check, so on an Unsubscribed return BackupInitialized
            // stays false, and vStartManualWatcherNow skips its rescan.
            BackupInitialized = false;

            CoreStaticMembers.ologger.LogToFile("Current logical Cores : " + CoreStaticMembers.oSettings.NumberofCPUCores, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            CoreStaticMembers.ologger.LogToFile("********************* Initialize and start backup *********************************************");
            if (Settings.GetInstance()._State == Settings.ActivationState.Unsubscribed)
                return;
            BackupInitializationInProgress = true;
            lock (_backupThreadLock)
            {
                if (_backupThread != null)
                {
                    if (_backupThread.IsAlive)
                    {
                        // Some thread is already running 
                        try
                        {
                            if (m_currentBM != null)
                            {
                                StopCurrentBackup(false, false);
                            }
                            // Thread.Abort is used after a cooperative stop. Any exception from
                            // Abort or Join is swallowed so the rebuild continues.
                            _backupThread.Abort();
                            _backupThread.Join();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (m_currentBM != null)
                    {
                        try
                        {
                            m_currentBM.Stop(false, true);
                            m_currentBM = null;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    _backupThread = null;
                }                
                // Volumes are loaded before the new thread starts, so scanning sees the current
                // drive list.
                Platforms.VolumesPopulator.Instance().LoadVolumes();

                bool bStart = true;
                
                _backupThread = new Thread
                    (

                    () =>
                    {
                        BackupInitializationInProgress = true;
                        try
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                            CoreStaticMembers.ologger.LogToFile("***************************** New Backup Thread ***********************************");

                            // While this flag is set, GetBackupManagerStatus reports Scanning and
                            // IsBackupInitialized returns true even before the manager exists.
                            bLoadingDBStarted = true;

                            LanreNor.BackupProgressInfo oInitializationProgresInfo = new LanreNor.BackupProgressInfo
                            {
                                enumProgressState = LanreNor.BackupProgressState.Preparing,
                            };
                            _SendBackupProgress(oInitializationProgresInfo);

                            CoreStaticMembers.ologger.LogToFile("Loading Data Base Start ...", JalteTra.LogActionStatus.SUCCESS, JalteTra.LogActionType.INFORMATION);

                            bool bDBCreated = File.Exists(CoreStaticMembers.oSettings.DataBasePath);
                            System.Diagnostics.Debug.Print("Now will Load Database from path : {0}, Exists ? {1}", CoreStaticMembers.oSettings.DataBasePath, bDBCreated);
                            CoreStaticMembers.oVersioningManager = new DBVersioningManager(CoreStaticMembers.oSettings.DataBasePath, bDBCreated);

                            // OnDBLoadCount is subscribed before DeserializeFrom, so the UI
                            // receives the backed-up count while loading.
                            CoreStaticMembers.oVersioningManager.LoadCounterEvent += OnDBLoadCount;
                            CoreStaticMembers.oVersioningManager.DeserializeFrom(CoreStaticMembers.oSettings.DataBasePath);
                            // Blocks until the database has finished loading, because rule merging
                            // below depends on the loaded versions.
                            CoreStaticMembers.oVersioningManager.WaitTillProcessingFinish();

                            CoreStaticMembers.ologger.LogToFile("Loading Data Base End ...", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.INFORMATION);

                            bLoadingDBStarted = false;

                            // Cache and temp folders must exist before the manager and plugins
                            // write to them.
                            CheckCacheFolders();
                            System.Diagnostics.Debug.Print("BackupScheduler::InitializeAnsStartBackup --> Create BackupList and DataXMLHandler(currentIncludeHandler) now");
                            // A new BackupList is shared by the include handler and the manager.
                            // Both must get the same instance.
                            m_backupList = new BackupList();
                            m_currentIncludeHandler = new DataXMLHandler(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
                            m_currentIncludeHandler.ReparseDataXML();
                            m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                            m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                                m_currentIncludeHandler.ReadOCRFilters();
                            Console.WriteLine("\n\n\n\n\n\n * DBVersioningManager::SerializeDeserialize Start Merging Rules\n\n\n\n\n\n");


                            // Rules must be merged only after the data XML, auto-exclude and OCR
                            // filters have all been read.
                            int nNewFilesCount = m_currentIncludeHandler.MergeRules();
                            m_currentIncludeHandler.vReadExtenstionsFromDataXML();

                            // When the rules file is missing, the default Rules.xml from the root
                            // directory is copied first, so vFillSpecialRulesExtensions has a file
                            // to read.
                            if (!System.IO.File.Exists(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.RulesXMLFilePath))
                            {
                                System.IO.File.Copy(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml", Settings.GetInstance()._DalvoniaPaths.RulesXMLPath, true);
                            }
                            m_currentIncludeHandler.vFillSpecialRulesExtensions(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.RulesXMLFilePath);
                            m_currentIncludeHandler.vLoadStreamRules();
                            // ===================================================================================

                            XmlDocument xCompPluginSettingsDoc = new XmlDocument();

                            XmlNode docNode = xCompPluginSettingsDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                            xCompPluginSettingsDoc.AppendChild(docNode);

                            XmlElement xeRootNode = xCompPluginSettingsDoc.CreateElement("Root");
                            xCompPluginSettingsDoc.AppendChild(xeRootNode);

                            XmlElement xeSettingsNode = xCompPluginSettingsDoc.CreateElement("Settings");
                            xeRootNode.AppendChild(xeSettingsNode);

                            XmlElement xeBufferSizeDoc = xCompPluginSettingsDoc.CreateElement("CopyBufferSize");
                            // Compressor copy buffer is 64 KiB, which is 65536 bytes.
                            xeBufferSizeDoc.InnerText = (64 * 1024).ToString();
                            xeSettingsNode.AppendChild(xeBufferSizeDoc);

                            XmlElement xeDestinationPathDoc = xCompPluginSettingsDoc.CreateElement("DestinationFolderPath");
                            xeDestinationPathDoc.InnerText = Dalvonia.CommonTypes.CoreStaticMembers.oSettings.BackupCacheFolderPath;
                            xeSettingsNode.AppendChild(xeDestinationPathDoc);

                            XmlElement xePreserveFileNameDoc = xCompPluginSettingsDoc.CreateElement("PreserveSourceFileName");
                            xePreserveFileNameDoc.InnerText = "False";
                            xeSettingsNode.AppendChild(xePreserveFileNameDoc);

                            XmlElement xeIsEncryptedDoc = xCompPluginSettingsDoc.CreateElement("IsEncrypted");
                            // Encryption is flagged whenever a password object exists. An empty
                            // password still counts as encrypted.
                            xeIsEncryptedDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
                            xeSettingsNode.AppendChild(xeIsEncryptedDoc);

                            XmlElement xeComLevelDoc = xCompPluginSettingsDoc.CreateElement("CompressionLevel");
                            xeComLevelDoc.InnerText = 0.ToString();
                            xeSettingsNode.AppendChild(xeComLevelDoc);

                            XmlElement xeEncPassDoc = xCompPluginSettingsDoc.CreateElement("EncryptionPassWord");
                            xeEncPassDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                            xeSettingsNode.AppendChild(xeEncPassDoc);

                            // Default disk space limit is 104857600 bytes, which is 100 MiB. A
                            // non-empty AppConfig value overrides it and must parse as Int64, or
                            // initialization fails.
                            long diskSpaceLimit = 104857600;
                            if ((string)oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Application) != string.Empty)
                                diskSpaceLimit = Convert.ToInt64(oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.Application));

                            XmlElement xeSpaceLimiteDoc = xCompPluginSettingsDoc.CreateElement("DiskSpaceLimit");

                            xeSpaceLimiteDoc.InnerText = diskSpaceLimit.ToString();
                            xeSettingsNode.AppendChild(xeSpaceLimiteDoc);

                            //***************************************************************************
                            // Hash Generator plugin settings
                            XmlDocument xHashPluginSettingsDoc = new XmlDocument();

                            XmlNode hashdocNode = xHashPluginSettingsDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                            xHashPluginSettingsDoc.AppendChild(hashdocNode);

                            XmlElement xePluginHashRootNode = xHashPluginSettingsDoc.CreateElement("Root");
                            xHashPluginSettingsDoc.AppendChild(xePluginHashRootNode);

                            XmlElement xePluginHashSettingsNode = xHashPluginSettingsDoc.CreateElement("Settings");
                            xePluginHashRootNode.AppendChild(xePluginHashSettingsNode);

                            XmlElement xeHashBufferSizeDoc = xHashPluginSettingsDoc.CreateElement("CopyBufferSize");
                            // Hash generator buffer is 1 MiB, which is 1048576 bytes.
                            xeHashBufferSizeDoc.InnerText = (1024 * 1024).ToString();
                            xePluginHashSettingsNode.AppendChild(xeHashBufferSizeDoc);

                            XmlElement xeHashIsEncryptedDoc = xHashPluginSettingsDoc.CreateElement("IsEncrypted");
                            xeHashIsEncryptedDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
                            xePluginHashSettingsNode.AppendChild(xeHashIsEncryptedDoc);

                            XmlElement xeHashEncPassDoc = xHashPluginSettingsDoc.CreateElement("EncryptionPassWord");
                            xeHashEncPassDoc.InnerText = oSettings._OnlineSettings.EncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.EncryptionPassword;
                            xePluginHashSettingsNode.AppendChild(xeHashEncPassDoc);

                            XmlElement xeHashEncrptPassDoc = xHashPluginSettingsDoc.CreateElement("HasedEncryptionPassWord");
                            xeHashEncrptPassDoc.InnerText = oSettings._OnlineSettings.HashedEncryptionPassword == null ? string.Empty : oSettings._OnlineSettings.HashedEncryptionPassword;
                            xePluginHashSettingsNode.AppendChild(xeHashEncrptPassDoc);
                            //***************************************************************************

                            // Stop current course of actions before starting new
                            if (this.m_currentBM != null)
                            {
                                try
                                {
                                    System.Diagnostics.Debug.Print("InitializeAndStartBackup --> Now Stop current BackupManager the make it null m_currentBM");
                                    this.m_currentBM.Stop(false, true);
                                    this.m_currentBM = null;
                                }
                                catch (Exception)
                                {
                                }
                            }

                          
                            System.Diagnostics.Debug.Print("InitializeAndStartBackup --> Now Create New BackupManager as m_currentBM");
                            this.m_currentBM = new BackupManager.BackupManager(m_currentIncludeHandler, m_backupList);
                            this.m_currentBM.IsFirstSchedule = this.bIsFirstSchedule;
                            this.m_currentBM.BackupManagerCompleteEvent += new BackupManager.BackupManager.BackupManagerComplete(this.m_currentBM_BackupManagerCompleteEvent);
                            this.m_currentBM.BackupManagerProgressEvent += new BackupManager.BackupManager.BackupManagerProgress(this.m_currentBM_BackupManagerProgressEvent);
                            this.m_currentBM.BackupManagerSendUIStatusEvent += new BackupManager.BackupManager.BackupManagerSendUIStatus(this.m_currentBM_BackupManagerSendUIStatusEvent);
                            this.m_currentBM.BackupManagerErrorOcurredEvent += new BackupManager.BackupManager.BackupManagerErrorOcurred(this.m_currentBM_BackupManagerErrorOcurredEvent);
                            this.m_currentBM.BackupManagerBackupManagerUserFlagsUpdatedEvent += new BackupManager.BackupManager.BackupManagerUserFlagsUpdated(this.m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent);
                            this.m_currentBM.MainScannerCompletedEvent += new BackupManager.BackupManager.ScannerCompleted(m_currentBM_MainScannerCompletedEvent);
                            this.m_currentBM.WebDeletedfilesRecievedEvent += new BackupManager.BackupManager.DeletedFilesFromWebRecieved(m_currentBM_WebDeletedfilesRecievedEvent);
                            this.m_currentBM.CheckCache += new BackupManager.BackupManager.CheckCacheDelegate(m_currentBM_CheckCache);

                            this.m_currentBM.CompressorBackupPlugin = new FilesCopier();
                            this.m_currentBM.CompressorPluginSettings = xCompPluginSettingsDoc;

                            this.m_currentBM.HashGeneratorBackupPlugin = new FilesHashGenerator();
                            this.m_currentBM.HashGeneratorPluginSettings = xHashPluginSettingsDoc;


                            this.m_currentBM._autoExcludeAndFiltersPaths = m_currentIncludeHandler._autoExcludeAndFiltersPaths;
                            this.m_currentBM.m_searchDirectories = m_currentIncludeHandler.m_searchDirectories;


                            CoreStaticMembers.ologger.LogToFile("DBFile Exist : bDBCreated :" + bDBCreated, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
                            // Signals waiters that the compressor settings are ready. This happens
                            // before Start is called.
                            eventCompressorSettingsLoaded.Set();
                            this.m_currentBM.dtiBackupStartTime = DateTime.Now;
                            // With interval mode, backups are timed by this class. Otherwise the
                            // next and last run times come from the OS task scheduler, and any
                            // failure to read them is ignored.
                            if (this.oSettings._Configurations.EnableBackupInterval)
                            {
                                if (startBackupNow)
                                {
                                    this.RunBackup();
                                }

                                // Minutes converted to milliseconds. Example: 30 min gives 30 × 60
                                // × 1000 = 1800000 ms.
                                this.m_currentBM.dSettingsInterval = this.dSettingsInterval = (this.oSettings._Configurations.BackupInterval * 60 * 1000);
                                this.vStartScheduler();
                            }
                            else
                            {
                                try
                                {
                                    this.m_currentBM.dtiNextBackupTime = Platforms.TaskScheduler.StartBackupInstance.dtiGetSchedulerNextRun();
                                    this.m_currentBM.dtiBackupFinishTime = Platforms.TaskScheduler.StartBackupInstance.dtiGetSchedulerLastRun();
                                }
                                catch
                                {
                                }
                            }


                            m_currentBM.Start(scanType);

                            oCPUModesHandler = new CommonTypes.CPUModesHandler();
                            oCPUModesHandler.vIntializeWindowsEventsListiners();
                            // Set only after the manager has started. On an exception it stays
                            // false.
                            BackupInitialized = true;
                            eventBackupInitilaized.Set();
                        }
                        catch (Exception Ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception initializing Backup: ", Ex);
                            // This runs on the worker thread after Start has already been called,
                            // so it has no effect on the start below.
                            bStart = false;
                        }
                        finally
                        {
                            BackupInitializationInProgress = false;
                        }
                    }
                    );
                if (bStart)
                {
                    Console.WriteLine("\n\n\n* DBVersioningManager::InitilizedAnsStartBackup ... Start Backup thread \n\n\n\n");
                    _backupThread.Start();
                }
                System.Diagnostics.Debug.Print("End of InitializeAndStartBackup\n\n\n\n");
            }// lock
        }

        public void NotifyUSBEvent(USBDeviceWatcher.USBVolume vol, bool inserted)
        {
            m_currentBM.NotifyUSBEvent(vol, inserted);
        }

        public void NotifyMountEvent(string path, bool bIsUSB, bool inserted)
        {
            try
            {
                if (m_currentBM != null)
                    m_currentBM.NotifyMountEvent(path, bIsUSB, inserted);
                else
                    Console.WriteLine("\t&&& CURRENT BACKUP MANAGER IS NULL!!!");
            }
            catch (Exception ex)
            {

                Console.WriteLine("Dalvonia.Scheduler.BackupScheduler.NotifyMountEvent EXCEPTION .... \n{0}", ex);
                throw;
            }

        }


        void m_currentBM_CheckCache()
        {
            if (CheckCache != null)
                CheckCache();
        }

        void m_currentBM_WebDeletedfilesRecievedEvent(List<string> lstWebDeletedfiles)
        {
            if (_DeletedFilesFromWebRecievedEvent != null)
                _DeletedFilesFromWebRecievedEvent(lstWebDeletedfiles);
        }

        /// <summary>
        /// Turns the rescan timer back on after a scan finishes. It pairs with the disable at the
        /// end of vStartManualWatcherNow.
        /// </summary>
        void m_currentBM_MainScannerCompletedEvent()
        {
            System.Diagnostics.Debug.Print("BackupScheduler.m_currentBM_MainScannerCompletedEvent  ==> RE-ENABLE Manual Watcher (SCANNER) TIMER that has interval : {0}",
                                    oManualWatchTimer != null ? oManualWatchTimer.Interval : -1);
            if (oManualWatchTimer != null)
                oManualWatchTimer.Enabled = true;
        }

        void m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent(int nFlags)
        {
            if (_UserFlagsUpdated != null)
                _UserFlagsUpdated(nFlags);
        }

        bool bCheckForAbortStatus()
        {
            if (this.m_currentBM != null)
                if (this.m_currentBM.bBackupManagerAborted)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.INFORMATION);
                    return true;
                }

            return false;
        }

        public bool IsBackupRunning()
        {
            return m_bIsBackupRunning;
        }

        public void DumpPendingFiles()
        {
            if (this.m_currentBM != null)
                this.m_currentBM.DumpPendingFiles();
        }

        /// <summary>
        /// Error aborts keep the shell notifier and the initialized events. A normal stop resets
        /// both events, so Pause and RunNow block until Resume sets them again.
        /// </summary>
        public void StopCurrentBackup(bool bErrorAbort, bool bStopFromCSE = false)
        {
            if (oCPUModesHandler != null)
                oCPUModesHandler.vStopWindowsEventsListiners();

            if (this.m_currentBM != null)
                this.m_currentBM.Stop(bErrorAbort, bStopFromCSE);

            if (!bErrorAbort)
            {
                if (CoreStaticMembers.oShellNotifyHandler != null)
                    CoreStaticMembers.oShellNotifyHandler.vStopShellNotifyHandler();
            }
            if (this.m_currentBM != null)
                this.m_currentBM.bBackupManagerFinished = true;

            if (!bStopFromCSE && !bErrorAbort)
                eventBackupInitilaized.Reset();

            if (!bErrorAbort)
            {
                eventBackupInitilaized.Reset();
                eventCompressorSettingsLoaded.Reset();
            }

        }

        /// <summary>
        /// Blocks until eventBackupInitilaized is set. As an AutoResetEvent, it wakes only one
        /// waiter and then clears itself.
        /// </summary>
        public void PauseCurrentBackup()
        {
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... BEGIN  ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            eventBackupInitilaized.WaitOne();
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  PauseCurrentBackup ... AFTER WAIT ONE ()  ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);

            if (m_currentBM != null)
            {
                m_currentBM.Pause();
            }

            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... END  ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);

        }

        public void ResumeCurrentBackup(bool bResumeFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... BEGIN  ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
            if (m_currentBM != null)
                m_currentBM.Resume(true, bResumeFromCSE);

            if (oCPUModesHandler == null)
                oCPUModesHandler = new CommonTypes.CPUModesHandler();
            oCPUModesHandler.vIntializeWindowsEventsListiners();
            // Setting the event releases one blocked Pause or RunNow call.
            eventBackupInitilaized.Set();
            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... END  ", JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
        }

        public void vHandleDeviceChange(ref Message m)
        {
            if (this.m_currentBM != null)
                this.m_currentBM.vHandleDeviceChange(ref m);
        }

        public DateTime WhenNextBackup()
        {
            return default(DateTime);
        }

        /// <summary>
        /// Waiting on the event and setting it again serializes this call with Pause. Online
        /// threads are reset only when nothing is running.
        /// </summary>
        public void vRunBackupNow()
        {
            if (eventBackupInitilaized != null)
            {
                eventBackupInitilaized.WaitOne();
            }
            if (m_currentBM != null)
            {
                this.m_currentBM.bRunBackupNow = true;
                if (this.GetBackupManagerStatus() != BackupManagerStatus.Running)
                    this.m_currentBM.ResetOnlineThreads();
                this.RunBackup();
                this.bIsFirstSchedule = false;
                this.m_currentBM.IsFirstSchedule = false;
                this.m_currentBM.dtiBackupStartTime = DateTime.Now;

                this.m_currentBM.bBackupManagerCompleted = true;
            }
            if (eventBackupInitilaized != null)
                eventBackupInitilaized.Set();
        }
        public void ReIndexHybridBackup()
        {
            if (m_currentBM == null)
            {
                CoreStaticMembers.ologger.LogError("Backup Manager is not initialized, aborting");
                return;
            }
            try
            {
                m_currentBM.HybridReindexProgressEvent -= new BackupManager.BackupManager.HybridReindexProgressDelegate(HybridReindexProgressCallBack);
                m_currentBM.HybridReindexProgressEvent += new BackupManager.BackupManager.HybridReindexProgressDelegate(HybridReindexProgressCallBack);

                m_currentBM.StartHybridReIndex();
            }
            catch (Exception EX)
            {
                CoreStaticMembers.ologger.LogException("Exception during Hybrid Re-Indexing", EX);
            }

        }

        public bool IsAnyItemFailed()
        {
            if (m_currentBM == null)
                return false;

            return m_currentBM.IsAnyItemFailed();
        }
        public void AbortHybridReIndexing()
        {
            if (m_currentBM != null)
            {
                m_currentBM.AbortHybridReIndexing();
            }
        }

        public delegate void HybridReindexProgressDelegate(int Percentage, long totalFiles, long totalSize);

        public event HybridReindexProgressDelegate HybridReindexProgressEvent;
        private void HybridReindexProgressCallBack(int Progress, long totalFiles, long totalSize)
        {
            try
            {
                if (HybridReindexProgressEvent != null)
                {
                    HybridReindexProgressEvent(Progress, totalFiles, totalSize);
                }
            }
            catch (Exception)
            {
                // Couldn't send progress ... OK!
            }
        }

        #endregion

        #region "Events"

        void m_currentBM_BackupManagerErrorOcurredEvent(LanreNor.DalvoniaErrorCodes enumErroCode, string sErrorMessage)
        {

            System.Diagnostics.Debug.Print("ERROR: BackupScheduler->m_currentBM_BackupManagerErrorOcurredEvent : nBackupCacheFilesCount : {0}",
                       sErrorMessage);

            Dictionary<string, string> htParameters = new Dictionary<string, string>();
            htParameters.Add("ErrorMessage", "Error While Backing Up : " + sErrorMessage);
            CoreStaticMembers.ologger.LogError(sErrorMessage);

            _actionError(enumErroCode, htParameters);
        }

        #region Private Members

        bool bIsFirstSchedule = true;
        /// <summary>
        /// Both defaults are 300000 ms, which is 5 minutes, until the settings interval is applied.
        /// </summary>
        double dTimerInterval = 300000;
        double dSettingsInterval = 300000;
        System.Timers.Timer oManualWatchTimer = null;
        #endregion



        /// <summary>
        /// The top-priority state is Deduping under hybrid backup and Uploading otherwise. Other
        /// per-file states are shown only after 5 seconds without a top-priority update, so the UI
        /// does not flicker between states.
        /// </summary>
        void m_currentBM_BackupManagerProgressEvent(LanreNor.BackupProgressInfo oProgressInfo)
        {

            if (oSettings._Configurations.EnbaleHybridBackup )
                enumTopPrirotyState = LanreNor.BackupProgressState.Deduping;
            else
                enumTopPrirotyState = LanreNor.BackupProgressState.Uploading;

            if (_SendBackupProgress != null)
            {
                
                enumLastState = oProgressInfo.enumProgressState;

                // Progress without a file name is always forwarded.
                if (!string.IsNullOrEmpty(oProgressInfo.sFileName))
                { 
                if ( oProgressInfo.enumProgressState == enumTopPrirotyState  || bShowPreparing)
                    {
                        _SendBackupProgress(oProgressInfo);
                        if (oProgressInfo.enumProgressState == enumTopPrirotyState)
                        {
                            dtLastUploadingProgress = DateTime.Now;
                            bShowPreparing = false;
                        }
                    }
                else
                {
                    if (DateTime.Now - dtLastUploadingProgress >= new TimeSpan(0,0,0,5) && !(enumLastState == enumTopPrirotyState))
                    {
                        bShowPreparing = true;
                    }
               }

                    }
                else
                {
                System.Diagnostics.Debug.Print("\nBackupScheduler.m_currentBM_BackupManagerProgressEvent ==> _SendBackupProgress 2, Progress State: {0}\n\n\n",
                    oProgressInfo.enumProgressState);
                _SendBackupProgress(oProgressInfo);
                }
            }

        }
        LanreNor.BackupProgressState enumLastState = LanreNor.BackupProgressState.Preparing;
        LanreNor.BackupProgressState enumTopPrirotyState = LanreNor.BackupProgressState.Uploading;
        DateTime dtLastUploadingProgress = new DateTime(0);
        bool bShowPreparing = true;

        void m_currentBM_BackupManagerCompleteEvent()
        {
            Dictionary<string, string> htParameters = new Dictionary<string, string>();
            htParameters.Add("ErrorMessage", "Backup completed !!!");
            _actionComplete(LanreNor.DalvoniaErrorCodes.NoError, htParameters);
        }

        void m_currentBM_BackupManagerSendUIStatusEvent(LanreNor.BackupStatus oBackupStatus)
        {
            _SendUIStatus(oBackupStatus);
        }

        /// <summary>
        /// Scheduled-backup tick. The timer is stopped first so a long run cannot overlap the next
        /// tick, and every path, including the catch, restarts it with a positive interval.
        /// </summary>
        void oSchedulerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            this.oSchedulerTimer.Stop();

            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                CoreStaticMembers.ologger.LogToFile("Backup Manager Finished: " +
                    this.m_currentBM.bBackupManagerFinished);
                CoreStaticMembers.ologger.LogToFile("Is First Schedule: " +
                    this.bIsFirstSchedule);
                CoreStaticMembers.ologger.LogToFile("Current BM soft abort: " +
                    this.m_currentBM.bBackupManagerSoftAbortedStatus);
                CoreStaticMembers.ologger.LogToFile("Current BM paused: " +
                    this.m_currentBM.bBackupManagerPaused);

                // The run branch is taken when the last run has finished, on the first schedule,
                // or after a soft abort (the cases in which BackupManager holds dtiNextBackupTime
                // for this tick); otherwise a run is still going and the timer is only re-armed.
                if (this.m_currentBM.bBackupManagerFinished || this.bIsFirstSchedule || this.m_currentBM.bBackupManagerSoftAbortedStatus)
                {
                    this.bIsFirstSchedule = false;
                    m_bIsBackupRunning = false;
                    this.m_currentBM.IsFirstSchedule = false;
                    if (this.m_currentBM.bBackupManagerFinished)
                    {
                        // Next run is measured from the last finish time. Example: interval 60
                        // min, finished 45 min ago, so the wait is 15 min. If that moment has
                        // already passed, the full interval is used instead.
                        double dWhenNextbackupTime = (m_currentBM.dtiBackupFinishTime.AddMilliseconds(dSettingsInterval) - DateTime.Now).TotalMilliseconds;
                        dTimerInterval = dWhenNextbackupTime <= 0 ? dSettingsInterval : dWhenNextbackupTime;
                    }
                    // NextRunSync is held so dtiNextBackupTime cannot change between the check and
                    // the run.
                    lock (this.m_currentBM.NextRunSync)
                    {
                        CoreStaticMembers.ologger.LogToFile("Next Backup Run: " +
                            this.m_currentBM.dtiNextBackupTime);
                        double dSecondsToWait = (this.m_currentBM.dtiNextBackupTime - DateTime.Now).TotalSeconds;

                        CoreStaticMembers.ologger.LogToFile("Seconds to Wait: " +
                            dSecondsToWait);
                        // A run due within 30 seconds is started now, because waiting for the next
                        // tick would push it a whole interval late.
                        if (this.m_currentBM.dtiNextBackupTime <= System.DateTime.Now || dSecondsToWait <= 30)
                        {
                            // Records which due time this run handles, so the same due time is not
                            // handled twice.
                            this.m_currentBM.LastHandledIntervalTime = this.m_currentBM.dtiNextBackupTime;
                            // A soft-aborted backup is resumed instead of reset, but only when the
                            // user has not paused it.
                            if (this.m_currentBM.bBackupManagerSoftAbortedStatus)
                            {
                                if (!this.m_currentBM.bBackupManagerPaused)
                                    this.m_currentBM.Resume(true, false);
                            }
                            else
                            {
                                if (!this.m_currentBM.bBackupManagerPaused)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Resetting online threads");
                                    this.m_currentBM.ResetOnlineThreads();
                                    this.m_currentBM.ResetDedupThread();
                                    this.m_currentBM.ResetnewfolderThread();
                                }
                            }
                            this.m_currentBM.dtiBackupStartTime = DateTime.Now;

                            this.RunBackup();

                            // Cleared after the run starts, so the next tick sees a backup in
                            // progress until the manager sets this flag again.
                            this.m_currentBM.bBackupManagerFinished = false;
                        }
                    }
                    CoreStaticMembers.ologger.LogToFile(string.Concat(new object[]{
				  "Schedule Elapsed ... ", " Schedule Next Interval : ", this.dTimerInterval / 60.0f / 1000.0f}),
					                                           JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);


					this.oSchedulerTimer.Stop();
					// Guards against a zero or negative interval, which System.Timers.Timer
					// rejects.
					this.oSchedulerTimer.Interval = dTimerInterval <= 0 ? dSettingsInterval : dTimerInterval;
					this.oSchedulerTimer.Start();
                }
                else
                {
                    //restart scheduler in scanning
                    m_bIsBackupRunning = true;
                    dTimerInterval = dSettingsInterval;

					this.oSchedulerTimer.Stop();
					this.oSchedulerTimer.Interval = dTimerInterval <= 0 ? dSettingsInterval : dTimerInterval; 
					this.oSchedulerTimer.Start();
                }
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while oSchedulerTimer_Elapsed Ex Message " +

                    Ex.Message, JalteTra.LogActionStatus.INITIALIZATION, JalteTra.LogActionType.INFORMATION);
                // This line dereferences m_currentBM, so if the exception came from a null manager
                // it throws again here and the timer is not re-armed.
                m_currentBM.dtiBackupStartTime = DateTime.Now;

				this.oSchedulerTimer.Stop();
				this.oSchedulerTimer.Interval = dSettingsInterval;
				this.oSchedulerTimer.Start();
            }
        }

        #endregion

        public delegate void SendMessage(string sMessage);

        public event SendMessage SendMessageEvent;
        public event LanreNor.SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event LanreNor.SharedEvents.ActionErrorDelegate _actionError;
        public event LanreNor.SharedEvents.ActionProgressDelegate _actionProgress;
        public event LanreNor.SharedEvents.BackupManagerSendUIStatusDelegate _SendUIStatus;
        public event LanreNor.SharedEvents.BackupProgressDelegate _SendBackupProgress;
        public event LanreNor.SharedEvents.UserFlagsUpdate _UserFlagsUpdated;
        public event LanreNor.SharedEvents.DeletedFilesFromWebRecieved _DeletedFilesFromWebRecievedEvent;
        public event LanreNor.SharedEvents.CheckCacheDelegate CheckCache;

        private bool m_bIsBackupRunning;
        /// <summary>
        /// The lock is static, so initialization is serialized across all scheduler instances.
        /// </summary>
        private static readonly object _backupThreadLock = new object();
        private Thread _backupThread = null;
        public bool BackupInitialized = false;
        public bool BackupInitializationInProgress = false;
        private DataXMLHandler m_currentIncludeHandler;
        private BackupManager.BackupManager m_currentBM;
        private BackupList m_backupList;
        private Dalvonia.CommonTypes.CPUModesHandler oCPUModesHandler;
        System.Timers.Timer oSchedulerTimer;
        public static AutoResetEvent eventBackupInitilaized;
        public AutoResetEvent eventCompressorSettingsLoaded = new AutoResetEvent(false);
        private bool bLoadingDBStarted = false;
        private Settings oSettings;
    }



}
