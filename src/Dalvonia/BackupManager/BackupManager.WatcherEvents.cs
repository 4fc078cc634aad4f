/*
 * Routes file-system watcher notifications into the backup pipeline and controls the pause, resume
 * and cache-limit state. Created or modified files are checked with the versioning manager and
 * queued in m_backupList. Renames are applied to the backup list, the versioning manager, icon
 * overlays and the _lstWatcherRenamedFiles dictionary. Deletions go to the versioning manager and
 * collect in lstWatcherDeletedFiles, and drive arrivals start new SearchDir scans. RestartWatcher
 * builds a fresh watcher and wires the four handlers, so events only flow after it has run with a
 * non-null m_backupList, while Resume zeroes and recounts the cache counters that
 * bBackupCachelimitReached compares against a free-space-based limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Dalvonia.Scanner;
using System.Diagnostics;
using LanreNor;
using DordeLix;
using Platforms;
using Dalvonia.DataXMlHandler;
using Dalvonia.xDeltaManager;
using Dalvonia.Versioning;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {

        /// <summary>
        /// Passes a mount or unmount notification straight to the current watcher; RestartWatcher
        /// can replace that instance, so the call reaches whichever watcher is live at the time.
        /// </summary>
        public void NotifyMountEvent(string path, bool bIsUSB, bool inserted)
        {
            oWatcher.NotifyMountEvent(path, bIsUSB, inserted);
        }

        /// <summary>
        /// Hands the Windows device-change message to the watcher by reference, so it reads the
        /// same message the window procedure received; nothing happens before RestartWatcher has
        /// created a watcher.
        /// </summary>
        public void vHandleDeviceChange(ref System.Windows.Forms.Message m)
        {
            if(oWatcher!=null)
                oWatcher.vHandleDriveChange(ref m);

        }

        /// <summary>
        /// Points the compressor plugin at the current backup cache directory: the
        /// DestinationFolderPath node of the plugin's settings XML is overwritten, the whole
        /// document is handed back to the plugin, and global settings are reloaded afterwards.
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            // Every failure is swallowed, including a missing DestinationFolderPath node, where
            // SelectSingleNode returns null; the plugin then keeps its previous destination and
            // settings are not reloaded.
            try
            {
                xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText =
                    oSettings._DalvoniaPaths.BackupCacheDirectory;
                _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
                // Runs only if bSetSettings did not throw; its boolean result is not checked
                // before the reload.
                CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
            }
            catch (Exception)
            {
                
                      
            }
        }


        public void vResetCompressorBackupDestination(bool bIsCESDestination)
        {
        }


        /// <summary>
        /// Reports whether bBackupManagerAborted is set, writing a log line on every call that
        /// finds it set.
        /// </summary>
        private bool bCheckForAbortStatus()
        {
            if (bBackupManagerAborted)
            {
                CoreStaticMembers.ologger.LogToFile(
                    "BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted",
                    JalteTra.LogActionStatus.CodeExecutionError, JalteTra.LogActionType.ioOperation);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the backup cache is full from the cached lBackupCacheSize and
        /// nBackupCacheFilesCount rather than by reading the folder. The size limit is the smaller
        /// of a fixed cap and half the free space on the cache folder's drive: with 10,000,000,000
        /// bytes free the limit is 5,000,000,000, so a 6,000,000,000-byte cache counts as full. Any
        /// exception, for example from DriveInfo, yields false.
        /// </summary>
        private bool bBackupCachelimitReached(bool bWaitforMinute)
        {
            try
            {
                // With the CES configuration enabled the limit never applies and the free-space
                // check is skipped entirely.
                if (oSettings._DalvoniaCESConfig.CESEnabled)
                    return false;

                // When throttled, calls within 30 seconds of the last check return false without
                // looking; a call 31 seconds later goes on and restamps dtLastCacheCheckTime.
                if (bWaitforMinute)
                {
                    if ((DateTime.Now - dtLastCacheCheckTime) <= new TimeSpan(0, 0, 30))
                    {
                        return false;
                    }
                }
                // The timestamp is taken before the checks, so even an unthrottled call restarts
                // the 30-second window for later throttled calls.
                dtLastCacheCheckTime = DateTime.Now;

                long lMaxCachelimit = 0;
                Int64 lAvailableSpace = new DriveInfo(Path.GetPathRoot(CoreStaticMembers.oSettings.BackupCacheFolderPath)).AvailableFreeSpace;

                // Free space above the cap gives the cap itself as the limit; free space at or
                // below it gives half of that free space.
                if (lAvailableSpace > 46170898432)
                    lMaxCachelimit = 46170898432;
                else
                    lMaxCachelimit = lAvailableSpace / 2;

                // Either limit triggers on its own: reaching MaximumAllowedCacheCount files counts
                // as full even when the byte size is small. Both counters are logged before
                // returning.
                if ((lBackupCacheSize >= lMaxCachelimit) || (nBackupCacheFilesCount >= MaximumAllowedCacheCount))
                {
                    CoreStaticMembers.ologger.LogToFile(
                        "bBackupCachelimitReached ..... FilesCount " + nBackupCacheFilesCount,
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);
                    CoreStaticMembers.ologger.LogToFile(
                        "bBackupCachelimitReached ..... lBackupCacheSize " + lBackupCacheSize,
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);
                    // eventCahcelimitReached is put into the non-signaled state here; nothing in
                    // this method sets it again.
                    eventCahcelimitReached.Reset();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }

        }


        /// <summary>
        /// Counts the files in the backup cache folder, skipping the xml files.
        /// </summary>
        private void vGetChachCountAndSize()
        {
            
            // The count is added onto the current nBackupCacheFilesCount without clearing it, so
            // the counter has to be zeroed first, as Resume does; lBackupCacheSize is not touched
            // here.
            try
            {
                /// Get cache file count
                DirectoryInfo DI = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath);

                // Only top-level files are enumerated, so subfolders add nothing. An I/O error,
                // such as a missing cache folder, leaves the count at whatever was reached before
                // the failure.
                foreach (FileInfo File in DI.GetFiles())
                {
                    // The comparison is exact, so an extension written in a different letter case
                    // than GlobalDefs.DOT_GSXML is counted.
                    if (File.Extension != GlobalDefs.DOT_GSXML)
                    {
                        // Interlocked makes each increment atomic, so concurrent Interlocked
                        // updates of the same counter do not lose counts.
                        Interlocked.Increment(ref nBackupCacheFilesCount);
                    }
                }

            }
            catch
            {}

            Debug.Print("vGetChachCountAndSize :=> nBackupCacheFilesCount : {0}", nBackupCacheFilesCount);

        }

        
        /// <summary>
        /// Handles a delete notification: the path leaves the pending backup list, then the
        /// versioning manager is asked to treat it as a deleted file and, if that yields nothing,
        /// as a deleted folder. Any DeletedFile records produced go to lstWatcherDeletedFiles.
        /// Failures are logged and otherwise ignored.
        /// </summary>
        private void oWatcher_eventFileDeleted(DeleteChangeEvent oFileDeleteEventParam)
        {
            CoreStaticMembers.ologger.LogToFile(
                "Deleted File Event From Watcher : " + oFileDeleteEventParam.Path,
                JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);

            bool bIsDrive = false;
            // A path whose DirectoryInfo has no parent is a root such as a drive, and deletes of
            // roots are ignored. If DirectoryInfo throws, the path is treated as not being a root.
            try
            {
                DirectoryInfo di = new DirectoryInfo(oFileDeleteEventParam.Path.FullName);
                if (di.Parent ==null)
                {
                    bIsDrive = true;
                }

            }
            catch (Exception)
            {
            }

            if (bIsDrive)
            {
                CoreStaticMembers.ologger.LogToFile(
                "oWatcher_eventFileDeleted ..... skipping  Deleted event  ....  file Path  ::: " + oFileDeleteEventParam.Path.FullName,
                JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);

                return;
            }
            /// <summary>
            /// To check if a backup operation is in progress, if yes then wait for it to complete
            ///  so that new record can be generated
            /// </summary>
            try
            {
                // The wait has no timeout, so the watcher callback stays blocked for as long as
                // the bulk-processing event stays non-signaled.
                m_backupList.eventWaitForBulkProcessing.WaitOne();

                // The pending entry is removed before versioning runs, whatever the versioning
                // result turns out to be.
                m_backupList.RemoveEntry(oFileDeleteEventParam.Path);

                // A non-null result means the versioning manager knew the path as a file; null
                // sends the path down the folder branch below.
                DeletedFile OFileDeleteEvent = CoreStaticMembers.oVersioningManager.HandleDeletedItems(oFileDeleteEventParam.Path.FullName, false);

                if (OFileDeleteEvent != null)
                {
                    lstWatcherDeletedFiles.Add(OFileDeleteEvent);
                }
                else
                {
                    //check to see if the path can be a folder content

                    #region Folder Deleted Event
                    List<String> lstFolderPaths = new List<string>();
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // The lookup key is the hash of the path exactly as received; a path
                        // already present in m_dicCachedDBRecords is only queued for removal,
                        // while an unknown one is first handed to HandleDeletedFolderItems.
                        ulong HashValue = HashGenerator.sComputeHashForString(oFileDeleteEventParam.Path.FullName);
                        if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(HashValue))
                        {
                            lstFolderPaths.Add(oFileDeleteEventParam.Path.FullName);

                            CoreStaticMembers.ologger.LogToFile(
                            "Add file to Deleted items  : " + oFileDeleteEventParam.Path.FullName + "  because it child of the watcher folder Path :::  " + oFileDeleteEventParam.Path.FullName,
                            JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding folder to delted list: " +oFileDeleteEventParam.Path.FullName);
                            OFileDeleteEvent = CoreStaticMembers.oVersioningManager.HandleDeletedFolderItems(oFileDeleteEventParam.Path.FullName, false);
                            if(OFileDeleteEvent !=null)
                                lstWatcherDeletedFiles.Add(OFileDeleteEvent);
                            lstFolderPaths.Add(oFileDeleteEventParam.Path.FullName);
                            CoreStaticMembers.ologger.LogToFile("Deleted items count: " + lstWatcherDeletedFiles.Count);
                        }
                    }
                    // For every folder-branch path the items are removed from the versioning
                    // manager, and a DeletedFile is added whose first two arguments are both the
                    // hash of the path normalized by Platform.FixNetworkPathPath, with zeros or an
                    // empty string for the rest.
                    if (lstFolderPaths.Count > 0)
                    {
                        CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstFolderPaths);
                        string sDeletedFolderPathHash = HashGenerator.sComputeHashForString(Platform.FixNetworkPathPath(oFileDeleteEventParam.Path.FullName)).ToString();
                        lstWatcherDeletedFiles.Add(new DeletedFile(sDeletedFolderPathHash, sDeletedFolderPathHash, 0, 0, "", 0L, 0L, 0));
                    }



                    #endregion
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(
                            "BackupManager ... oWatcher_eventFileDeleted ..... Exception  " + ex.Message,
                            JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ScannerException);

            }
        }

        /// <summary>
        /// Rescans the watched folders that sit on the connected drive. The string form of OldPath
        /// is compared with Platform.sGetPathRoot of each m_searchDirectories key, so only exact
        /// text equality selects a folder: a key under "E:\" is picked only if OldPath prints as
        /// that same root text.
        /// </summary>
        private void oWatcher_eventDriveConected(FolderChangeEvent oChangeEventParam)
        {
            try
            {
                List<String> listRelatedsDrives = new List<string>();

                

                foreach (String path in m_searchDirectories.Keys)
                {
                    if (Platform.sGetPathRoot(path) == oChangeEventParam.OldPath.ToString())
                    {
                        listRelatedsDrives.Add(path);
                    }
                }

                // One ScanOptions instance, holding the exclusion list and the global auto-exclude
                // rules, is shared by every SearchDir started below.
                ScanOptions objScanOptions = new ScanOptions();
                objScanOptions.CreateExcludedPathsList();
                objScanOptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                objScanOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                foreach (String str in listRelatedsDrives)
                {
                    SearchDir sdir = new SearchDir(str,m_backupList);
                    sdir.oScanOption = objScanOptions;
                    sdir.StartSearching(false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(
                            "BackupManager ... oWatcher_eventDriveConected ..... Exception  " + ex.Message,
                            JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ScannerException);
            }
        }

        /// <summary>
        /// Records a rename in _lstWatcherRenamedFiles, keyed by the hash of the item's current
        /// path, and chains repeated renames into one entry. After A→B and then B→C, the second
        /// call finds the B key, keeps A as the old path, sets C as the new path, raises
        /// HitsDetected to 2 and moves the entry to the hash of C. For folders, child entries under
        /// the old folder path are moved too. All work happens under a lock on the dictionary
        /// itself.
        /// </summary>
        private void AddRenamedObjectToList(string newPath, string oldPath,bool isFolder = false)
        {
            lock (_lstWatcherRenamedFiles)
            {
                /// Add path separator in case of folder path
                if (isFolder)
                {
                    // Folder paths get a trailing separator, so that the prefix match below treats
                    // "D:\a\" as a folder boundary and does not match entries under "D:\ab\".
                    newPath = Platform.AppendBS(newPath);
                    oldPath = Platform.AppendBS(oldPath);
                }
                CoreStaticMembers.ologger.LogToFile("Adding renamed path to list: "+oldPath+" new path: "+newPath);
                ulong oldValue = HashGenerator.sComputeHashForString(oldPath);
                ulong newValue = HashGenerator.sComputeHashForString(newPath);

                RenameObject renameObj = null;
                /// check for key to exist in dictionary.
                if (_lstWatcherRenamedFiles.TryGetValue(oldValue, out renameObj))
                {
                    // A hit means the old path is itself the result of an earlier rename;
                    // firstRenameTime is kept so the entry still shows when the chain began, and
                    // only lastRenameTime moves.
                    CoreStaticMembers.ologger.LogToFile("Old path found, updating entry");
                    renameObj.lastRenameTime = DateTime.Now;
                    renameObj.renamedPath.sNewFilePath = newPath;
                    renameObj.HitsDetected++;
                    CoreStaticMembers.ologger.LogToFile("Rename object updated#### Old path: " + renameObj.renamedPath.sOldFilePath + " new path: " + renameObj.renamedPath.sNewFilePath);
                    // The key has to change because it is derived from the new path; removing
                    // before adding keeps one entry per chain.
                    _lstWatcherRenamedFiles.Remove(oldValue);
                    _lstWatcherRenamedFiles[newValue] = renameObj;
                }
                else
                {
                    // A fresh entry starts with HitsDetected at 1 and identical first and last
                    // rename times.
                    renameObj = new RenameObject();
                    renameObj.renamedPath = new RenamedPath();
                    renameObj.renamedPath.sNewFilePath = newPath;
                    renameObj.renamedPath.sOldFilePath = oldPath;
                    renameObj.lastRenameTime = renameObj.firstRenameTime = DateTime.Now;
                    renameObj.HitsDetected = 1;
                    // Indexer assignment overwrites any existing entry for the same new path
                    // instead of throwing, as Add would.
                    _lstWatcherRenamedFiles[newValue] = renameObj;
                    CoreStaticMembers.ologger.LogToFile("Rename object added#### Old path: " + renameObj.renamedPath.sOldFilePath + " new path: " + renameObj.renamedPath.sNewFilePath);
                }

                // Update the path entries in the renamed object list for the child objects of the renamed folder
                // since the respective keys will also change due to the new hash, we cannot directly update entries in dictioanry
                // a new updated object will be added against the nhew hash entry and the old entry should be removed
                if (isFolder)
                {
                    // Changes are gathered in a separate dictionary because altering
                    // _lstWatcherRenamedFiles while enumerating it would throw
                    // InvalidOperationException.
                    Dictionary<ulong, RenameObject> objectsNeedingUpdates = new Dictionary<ulong, RenameObject>();
                    foreach (KeyValuePair<ulong, RenameObject> item in _lstWatcherRenamedFiles)
                    {
                        string sItemPath = item.Value.renamedPath.sNewFilePath;
                        // Matches entries whose new path starts with the old folder path, ignoring
                        // case, and is longer than it, which leaves out the folder's own entry.
                        if (String.Compare(sItemPath, 0, oldPath, 0, oldPath.Length, true) == 0 && (sItemPath.Length != oldPath.Length))
                        {
                            RenameObject ro = item.Value;
                            // Both paths of a child are moved to the new folder: with "D:\a\"
                            // renamed to "D:\b\", a child with old "D:\a\e.txt" and new
                            // "D:\a\f.txt" becomes old "D:\b\e.txt" and new "D:\b\f.txt". Replace
                            // is case-sensitive, so only text written exactly as oldPath is
                            // changed.
                            ro.renamedPath.sNewFilePath = ro.renamedPath.sNewFilePath.Replace(oldPath, newPath);
                            ro.renamedPath.sOldFilePath = ro.renamedPath.sOldFilePath.Replace(oldPath, newPath);
                            ro.lastRenameTime = DateTime.Now;
                            // The firstRenameTime of a moved child is set ten seconds ahead of
                            // now.
                            ro.firstRenameTime = DateTime.Now.AddSeconds(10);
                            objectsNeedingUpdates[item.Key] = ro;
                            
                        }
                    }
                    foreach (KeyValuePair<ulong, RenameObject> entry in objectsNeedingUpdates)
                    {
                        RenameObject ro = entry.Value;
                        /// Compute hash value of the new path and remove the old entry from dictionary
                        ulong key = HashGenerator.sComputeHashForString(ro.renamedPath.sNewFilePath);
                        // The child is re-keyed by the hash of its rewritten new path, the same
                        // keying rule used for top-level entries.
                        _lstWatcherRenamedFiles.Remove(entry.Key);
                        _lstWatcherRenamedFiles[key] = ro;
                        CoreStaticMembers.ologger.LogToFile("child object updated#### Old path: " + ro.renamedPath.sOldFilePath + " new path: " + ro.renamedPath.sNewFilePath);
                    }
                    objectsNeedingUpdates.Clear();
                }
            }
        }

        /// <summary>
        /// Handles folder events: a rename is applied to the renamed-items dictionary, the backup
        /// list, the versioning manager and icon overlays in that order, and a drive arrival starts
        /// a scan of the arrived root.
        /// </summary>
        private void oWatcher_eventFolderChanged(FolderChangeEvent oChangeEventParam)
        {
            if (oChangeEventParam.Event == EventChangeType.FolderRenamed)
            {
                //Add Entry of Renamed File.
                CoreStaticMembers.ologger.LogToFile("Folder rename event received by backup manager");
                RenamedPath renamedObject = new RenamedPath();

                // Both paths get a trailing separator before they reach AddRenamedObjectToList and
                // the backup list, so the folder forms such as "D:\a\" are what those stores see.
                renamedObject.sNewFilePath = LanreNor.PathHelper.AddBS(oChangeEventParam.NewPath.FullName);
                renamedObject.sOldFilePath = LanreNor.PathHelper.AddBS(oChangeEventParam.OldPath.FullName);
                AddRenamedObjectToList(renamedObject.sNewFilePath, renamedObject.sOldFilePath, true);
                //Check If File Exist In Main Table First.
                if (m_backupList.GetEntry(renamedObject.sOldFilePath,true) != null)
                    m_backupList.UpateEntryPath(renamedObject.sNewFilePath, renamedObject.sOldFilePath, PendingReason.NotBackedUp,true);

                // The versioning manager gets the raw paths, without the separator added above.
                CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName,true);


                /// <summary>
                /// Change the path of the renamed directories also in the backup list
                /// 1. Handle the case when renamed path is a downloaded file
                /// 2. Handle the other modules as well when a renamed folder is received by watcher
                /// </summary>
                try
                {
                    // Stays empty unless the overlay handler fills it, so with overlays disabled
                    // the subfolder loop below does nothing.
                    List<string> lstSubDirPaths = new List<string>();

                    if (Settings.GetInstance().EnableOverlay())
                    {
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                            CoreStaticMembers.oIconOverlayhandler.UpdateRemovedDirectoriesOverlay(oChangeEventParam.NewPath.FullName, ref lstSubDirPaths);
                        }
                    }
                    else
                    {
                        // With overlays disabled the shared overlay handler is cleared for every
                        // user of CoreStaticMembers, so later null checks here and in file renames
                        // skip overlay work.
                        CoreStaticMembers.oIconOverlayhandler = null;
                    }


                    foreach (string sSubdirPath in lstSubDirPaths)
                    {
                        // Rebuilds each subfolder's old path by cutting the new root plus one
                        // separator and joining the rest to the old root: for new root "D:\b" and
                        // subfolder "D:\b\x\y", Remove leaves "x\y" and the old path becomes
                        // "D:\a\x\y". A subfolder that does not contain the new root makes IndexOf
                        // return -1, Remove throws and the catch ends the loop.
                        string sOldPath = Path.Combine(oChangeEventParam.OldPath.FullName, sSubdirPath.Remove(sSubdirPath.IndexOf(oChangeEventParam.NewPath.FullName), oChangeEventParam.NewPath.FullName.Length + 1));

                        m_backupList.UpateEntryPath(sSubdirPath, sOldPath, PendingReason.NotBackedUp, true);
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            // The status is read from the old path and set on the new one, so the
                            // overlay shown before the rename carries over.
                            IconOverLyStatus enumSubDirStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(sOldPath);
                            CoreStaticMembers.ologger.LogToFile(
                                "oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + enumSubDirStatus,
                                JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);

                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sSubdirPath, enumSubDirStatus);
                        }
                            
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile(
                        "oWatcher_eventDriveConected .....  Exception ::: " + ex.Message,
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.DriveArrived)
            {
                // A drive arrival scans the whole arrived root, with the same option setup used
                // for connected drives, not only folders that were watched before.
                ScanOptions objScanOptions = new ScanOptions();
                objScanOptions.CreateExcludedPathsList();
                objScanOptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                objScanOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                SearchDir sdir = new SearchDir(oChangeEventParam.OldPath.ToString(), m_backupList);
                sdir.oScanOption = objScanOptions;
                sdir.StartSearching(false);
            }
        }

        /// <summary>
        /// Handles file events. Created or modified files that the versioning manager says need
        /// backup are queued, renames update each store that keys by path, and a cancellation
        /// report restarts the watcher; other event types are ignored.
        /// </summary>
        private void oWatcher_eventFileChanged(FileChangeEvent oChangeEventParam)
        {
            if (oChangeEventParam.Event == EventChangeType.FileMofified || oChangeEventParam.Event == EventChangeType.FileCreated)
            {
                if (CoreStaticMembers.oVersioningManager.IsBackupNeeded(oChangeEventParam.OldPath.FullName))
                {
                    // nPopulatedCount only grows when AddEntry returns true, so a change event
                    // that appends nothing leaves it unchanged.
                    bool appended = m_backupList.AddEntry(oChangeEventParam.OldPath, false, PendingReason.NotBackedUp);
                    if (appended)
                        oFilesPopulator.nPopulatedCount++;
                    // The populator's start event is set once, and bPopulatorEventSet keeps later
                    // events from setting it again. If oFilesPopulator is null the flag is still
                    // set, so this path will not signal it afterwards.
                    if (!bPopulatorEventSet)
                    {
                        if(oFilesPopulator != null)
                            oFilesPopulator.MrePopulaterStart.Set();
                        bPopulatorEventSet = true;
                    }
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.FileRenamed)
            {
                //Add Entry of Renamed File.
                bool bIsOldPathDrive = false;
                bool bIsNewPathDrive = false;

                // Either side being a root such as a drive makes the whole rename be skipped; if
                // DirectoryInfo throws, neither side counts as a root.
                try
                {
                    DirectoryInfo di = new DirectoryInfo(oChangeEventParam.OldPath.FullName);
                    DirectoryInfo diNew = new DirectoryInfo(oChangeEventParam.NewPath.FullName);
                    if (di.Parent == null)
                    {
                        bIsOldPathDrive = true;
                    }
                    if (diNew.Parent == null)
                    {
                        bIsNewPathDrive = true;
                    }


                }
                catch (Exception)
                {
                }

                if (bIsOldPathDrive | bIsNewPathDrive)
                {
                    CoreStaticMembers.ologger.LogToFile(
                    "oWatcher_eventFileChanged ..... skipping  Renamed event  .... Old file Path  ::: " + oChangeEventParam.OldPath.FullName + " New File Path : " + oChangeEventParam.NewPath.FullName,
                    JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);

                    return;
                }

                m_backupList.UpateEntryPath(oChangeEventParam.NewPath.FullName, oChangeEventParam.OldPath.FullName, PendingReason.NotBackedUp, true);

                
                RenamedPath renamedObject = new RenamedPath();

                renamedObject.sNewFilePath = oChangeEventParam.NewPath.FullName;
                renamedObject.sOldFilePath = oChangeEventParam.OldPath.FullName;
                AddRenamedObjectToList(renamedObject.sNewFilePath, renamedObject.sOldFilePath);

                
                CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName,false);
                

                if (CoreStaticMembers.oIconOverlayhandler != null)
                {
                    // The overlay status of the old path is copied to the new path, so the file
                    // keeps the overlay it showed before the rename.
                    IconOverLyStatus Ols = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oChangeEventParam.OldPath.FullName);
                    CoreStaticMembers.ologger.LogToFile(
                        "oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + Ols.ToString(),
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);
                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, Ols);
                }

                // check if renamed item is a non encrypted file, rename its corresponding base file in temp 
                // sync base files are saved for forced non encrypted file types

                var extOld = System.IO.Path.GetExtension(renamedObject.sOldFilePath);

                // Path.GetExtension returns the extension with its leading dot, e.g. ".abc", and
                // List.Contains is case-sensitive, so the forced block-level list has to hold that
                // exact form for a match.
                if (!string.IsNullOrEmpty(extOld))
                {
                    List<string> lstForcedNonEncFileExts = oSettings.GetForcedBlockLevelExts();
                    if (lstForcedNonEncFileExts.Contains(extOld))
                    {
                        // Only a base file that exists under the old name is moved to the name
                        // derived from the new path; a failed move is logged and the rename
                        // handling still completes.
                        string sOldBaseFilePath = xdeltaManager.GetBaseFilePath(renamedObject.sOldFilePath);

                        if (System.IO.File.Exists(sOldBaseFilePath))
                        {
                            string sNewBaseFilePath = xdeltaManager.GetBaseFilePath(renamedObject.sNewFilePath);

                            try
                            {
                                System.IO.File.Move(sOldBaseFilePath, sNewBaseFilePath);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to rename base file in temp", JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ScannerException);
                                CoreStaticMembers.ologger.LogToFile(string.Format("Failed to rename file from {0} to {1}", sOldBaseFilePath, sNewBaseFilePath), JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ScannerException);
                                CoreStaticMembers.ologger.LogToFile("Rename Exception: " + ex.Message, JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ScannerException);
                            }
                        }
                    }
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.CancellationReported)
            {
                // A cancellation report from the watcher leads to a restart on a background
                // thread.
                RestartWatcherAsync();
            }

        }

        /// <summary>
        /// Starts RestartWatcher(true) on a new thread. A previous restart thread is joined first,
        /// so the caller blocks until that restart ends and at most one restart thread from here
        /// runs at a time. StartWatcherTimer(true) is called right after the thread starts, without
        /// waiting for the restart to finish.
        /// </summary>
        private void RestartWatcherAsync()
        {
            if (_restartWatcherThread != null) _restartWatcherThread.Join();
            _restartWatcherThread = new System.Threading.Thread(() => RestartWatcher(true));
            _restartWatcherThread.Start();
            StartWatcherTimer(true);
        }

        /// <summary>
        /// Turns a path into a slash-separated form without colons, except on macOS where it is
        /// returned unchanged. For example "\\server\share\a" becomes "NETWORK/server/share/a" and
        /// "C:\dir\f" becomes "C/dir/f". The double backslash has to become "NETWORK/" before
        /// single backslashes are turned into slashes, which the order of the Replace calls
        /// ensures.
        /// </summary>
        private String FixNetworkPathPath(String path)
        {
            if(Platform.IsMacRunning())
                return  path;

            return path.Replace(@"\\", "NETWORK/").Replace("//", "NETWORK/").Replace(@"\", @"/").Replace(@":", "");
        }

        public void InitializeHybridFiltersManager()
        {
            _hybridFiltersManager.Init();
        }


        /// <summary>
        /// True when the last write lies within the given number of seconds of now, in local time:
        /// with 60, a file written 45 seconds ago gives true and one written 90 seconds ago gives
        /// false.
        /// </summary>
        public bool IsFileModifiedWithin(string path, uint seconds)
        {
            FileInfo fi = new FileInfo(path);
            return (DateTime.Now - fi.LastWriteTime).TotalSeconds <= seconds;
        }

        /// <summary>
        /// Flags a path whose lower-cased extension is in DicSharingViolationExtensions, or whose
        /// start matches any entry in SharingViolationPaths ignoring case, comparing only as many
        /// characters as the rule path has; rule "C:\Data" matches "c:\data\x.db".
        /// </summary>
        public bool IsFileSharingViolation(string path)
        {
            FileInfo fi = new FileInfo(path);
            if (rulesHandler.DicSharingViolationExtensions.Contains(fi.Extension.ToLower()))
            {
                return true;
            }
            else
            {
                foreach (string sPath in rulesHandler.SharingViolationPaths)
                {
                    if (String.Compare(sPath, 0, path, 0, sPath.Length, true) == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        
        /// <summary>
        /// Tests access by opening and at once closing the file with FileMode.Open and the access
        /// mapped from mode, falling back to read for an unlisted mode. File.Open with these
        /// arguments does not share the file, so the test also fails while another handle has it
        /// open. A missing file or any open error is logged and returns false.
        /// </summary>
        public bool IsFileAccessible(string path, AccessMode mode)
        {
            
            try
            {

                FileAccess fa = FileAccess.Read;
                switch (mode)
                {
                    case AccessMode.Read:
                        fa = FileAccess.Read;
                        break;
                    case AccessMode.Write:
                        fa = FileAccess.Write;
                        break;
                    case AccessMode.ReadWrite:
                        fa = FileAccess.ReadWrite;
                        break;
                }

                // open the file
                try
                {
                    using (FileStream fs = File.Open(path, FileMode.Open, fa))
                    {
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message);
                    return false;
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reloads the forced VSS and block-level extension lists and the sharing-violation rules
        /// under extensionsLock, so code that also takes that lock never sees one list replaced
        /// without the other. Each list is logged as one line, e.g. ".abc" and ".xyz" give "Forced
        /// VSS extensions: .abc;.xyz;".
        /// </summary>
        public void ReloadExtensionsList()
        {
            lock (extensionsLock)
            {
                aForcedVSSExtensions = oSettings.GetForcedVSSExts();

                string strExt = "Forced VSS extensions: ";
                foreach (string ext in aForcedVSSExtensions)
                {
                    string tempStr = ext;
                    tempStr += ";";
                    strExt += tempStr;
                }
                CoreStaticMembers.ologger.LogToFile(strExt);
                strExt = string.Empty;

                aBLExtensions = oSettings.GetForcedBlockLevelExts();

                strExt = "Forced BL extensions: ";
                foreach (string ext in aBLExtensions)
                {
                    string tempStr = ext;
                    tempStr += ";";
                    strExt += tempStr;
                }
                CoreStaticMembers.ologger.LogToFile(strExt);

                rulesHandler.LoadSharingViolationRules();
            }
        }

        /// <summary>
        /// Rebuilds the cold storage validator from the data XML path, but only if one already
        /// exists; when _ColdStorageVal is null nothing is created. The lock keeps concurrent
        /// reloads from overlapping.
        /// </summary>
        public void ReloadColdStorageRules()
        {
            lock (_coldStorageLock)
            {
                if (_ColdStorageVal != null)
                {
                    var settings = Settings.GetInstance();
                    _ColdStorageVal = null;
                    _ColdStorageVal = new ColdStorageValidator(settings._DalvoniaPaths.DataXMLPath);

                }
            }
            
        }

        /// <summary>
        /// Follows the same rule for the OCR validator: it is recreated under _ocrLock only when
        /// one already exists.
        /// </summary>
        public void ReloadOCRRules()
        {
            lock (_ocrLock)
            {
                if (_ocrValidator != null)
                {
                    var settings = Settings.GetInstance();
                    _ocrValidator = null;
                    _ocrValidator = new LanreNor.DataSelectionScaner.OCRValidator(settings._DalvoniaPaths.DataXMLPath);

                }
            }

        }

        /// <summary>
        /// Starts a separate scan for each path in addedItems, each with its own freshly built
        /// ScanOptions; only the dictionary keys are read.
        /// </summary>
        public void AddQueueItems(Dictionary<String, ItemType> addedItems)
        {
            foreach (String path in addedItems.Keys)
            {
                ScanOptions newoptions = new ScanOptions();
                newoptions.CreateExcludedPathsList();
                newoptions.AddGlobalRules(_autoExcludeAndFiltersPaths);
                newoptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                SearchDir sdir = new SearchDir(path, m_backupList);
                sdir.oScanOption = newoptions;
                sdir.StartSearching(false);
            }
        }

        /// <summary>
        /// Replaces the watcher: an existing one is stopped and a new instance is created. If
        /// m_backupList is still null the method returns before subscribing or starting, so a later
        /// call after the backup list exists is needed for events to arrive. Handlers are attached
        /// only when the watcher is enabled in settings, but vStartWatcher runs either way.
        /// </summary>
        public void RestartWatcher(bool bForceAddDrives = false)
        {
            if (oWatcher != null)
            {
                oWatcher.vStopWatcher();
                oWatcher = null;
            }
            oWatcher = new DordeLix.DordeLix();


            if (m_backupList == null)
            {
                // to avoid null reference while sending watcher on background since in this case backup list is null
                // we need to start watcher once only before backup of the files is started
                return;
            }

            if (Settings.GetInstance().EnableWatcher())
            {
                //Unsubscrie event first, then resubscribe.
                oWatcher.eventFileChanged -= new DordeLix.DordeLixEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
                // Removing a handler that is not attached does nothing for a C# event, so the
                // remove-then-add pairs leave each handler attached exactly once.
                oWatcher.eventFolderChanged -= new DordeLix.DordeLixEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
                oWatcher.eventFileDeleted -= new DordeLix.DordeLixEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
                oWatcher.eventDriveConected -= new DordeLix.DordeLixEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
                //Subscription of Watcher Events

                oWatcher.eventFileChanged += new DordeLix.DordeLixEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
                oWatcher.eventFolderChanged += new DordeLix.DordeLixEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
                oWatcher.eventFileDeleted += new DordeLix.DordeLixEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
                oWatcher.eventDriveConected += new DordeLix.DordeLixEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
            }

            // Passes the data XML and auto-exclude XML paths; bForceAddDrives is true when this
            // runs through RestartWatcherAsync.
            oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, bForceAddDrives);
        }

        /// <summary>
        /// Pauses by resetting the populator and manager pause events, pausing each plugin and
        /// online handler that exists, then aborting xDelta operations. The flags are set only
        /// after every step succeeds; an exception skips the rest and leaves bBackupManagerPaused
        /// unchanged.
        /// </summary>
        public void Pause()
        {
            try
            {
                if (oFilesPopulator != null && oFilesPopulator.MrePauseEvent != null)
                    oFilesPopulator.MrePauseEvent.Reset();

                if (mrePauseEvent != null)
                    mrePauseEvent.Reset();

                if (_ICompressorBackupPlugin != null)
                    _ICompressorBackupPlugin.vPause();

                if (_IHashGeneratorPlugin != null)
                    _IHashGeneratorPlugin.vPause();

                if (oUploadOnlineHandler != null)
                    oUploadOnlineHandler.vPause();

                if (oCheckDeDupOnlineHandler != null)
                    oCheckDeDupOnlineHandler.vPause();

                if (oThumbsUploadOnlineHandler != null)
                    oThumbsUploadOnlineHandler.vPause();

                CoreStaticMembers.ologger.LogToFile(
                        "BackupManager :::  Pause.... BEGIN Abort XDelta Objects ",
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);

                if (_BlManager != null)
                    _BlManager.AbortXDeltaOPs();

                CoreStaticMembers.ologger.LogToFile(
                        "BackupManager :::  Pause.... END Abort XDelta Objects ",
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);


                bBackupManagerPaused = true;
                bBackupManagerResumed = false;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Could not pause backup", ex);
            }
        }

        /// <summary>
        /// Undoes Pause. The populator is always released first. With bCheckNetworkConfig, a true
        /// result from bHandleNetworkConnection(true) clears bBackupManagerPaused and returns
        /// early, so mrePauseEvent, the online handlers and the plugins are not resumed by this
        /// call. bBackupManagerResumed is set only when CES is disabled.
        /// </summary>
        public void Resume(bool bCheckNetworkConfig = true, bool bResumeFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile(
                        "BackupManager :::  Resume ... BEGIN ",
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);

            try
            {
                bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                bBackupManagerSoftAbortedStatus = false;
                if(!bCSEEnabled)
                    bBackupManagerResumed = true;
                // resume file populator
                if (oFilesPopulator != null && oFilesPopulator.MrePauseEvent != null)
                    oFilesPopulator.MrePauseEvent.Set();

                // check network configurations
                if (bCheckNetworkConfig)
                {
                    if (bHandleNetworkConnection(true))
                    {
                        bBackupManagerPaused = false;
                        return;
                    }
                }
                
                // resume all other modules

                if (mrePauseEvent != null)
                    mrePauseEvent.Set();

                vResumeOnlineHandlers(bResumeFromCSE);

                CoreStaticMembers.ologger.LogToFile(
                        "BackupManager :::  Resume ... bCSEEnabled value :" + bCSEEnabled,
                        JalteTra.LogActionStatus.ActionStarted, JalteTra.LogActionType.ioOperation);

                if (bCSEEnabled)
                {
                    // With CES enabled and no resume from CES, the backup list is put back into
                    // its not-processed state.
                    if (!bResumeFromCSE)
                    {
                        if (m_backupList != null)
                            m_backupList.vUpdateListToNotProcessedState();
                    }
                }

                
                // Plugin resume failures are swallowed so that the flags and cache counters below
                // are still updated.
                try
                {
                    if (_ICompressorBackupPlugin != null)
                        _ICompressorBackupPlugin.vResume();

                    if (_IHashGeneratorPlugin != null)
                        _IHashGeneratorPlugin.vResume();
                }
                catch
                { }
                bBackupManagerPaused = false;
                bDedupQueCompleteRecieved = true; 
                bnewfolderCompleteRecieved = true;    

                // when backup is started / resumed again, update values for cache limit

                dtLastCacheCheckTime = DateTime.Now;
                // The counters are zeroed before vGetChachCountAndSize because it adds onto the
                // current count; lBackupCacheSize stays 0 since that method only counts files, and
                // the fresh dtLastCacheCheckTime makes throttled cache checks wait 30 seconds
                // after a resume.
                lBackupCacheSize = 0;
                nBackupCacheFilesCount = 0;

                vGetChachCountAndSize();

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Could not resume backup", ex);
            }
        }

    }
}
