using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Ionic.Zip;
using JalteTra;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.HybridBackup;
using Dalvonia.Versioning;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region delegates
        public delegate void CheckCacheDelegate();
        public delegate void ScannerCompleted();
        public delegate void BackupManagerComplete();
        public delegate void BackupManagerProgress(BackupProgressInfo oProgressInfo);
        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErrorCode, string sErrorMessage);
        public delegate void BackupManagerSendUIStatus(BackupStatus oUIStatus);
        public delegate void BackupManagerUserFlagsUpdated(int nFlags);
        public delegate void DeletedFilesFromWebRecieved(List<string> lstDeletedFiles);
        public delegate void HybridReindexProgressDelegate(int nPercentage, long lTotalFiles, long lTotalSize);
        #endregion delegates

        #region attributes
        // Files that may wait in DeDupTemp at once: the dedup semaphore's size. Start releases all
        // but one slot, DoBackup takes one per file, the dedup and upload handlers give it back.
        const int nMaxEntriesSize = 1000;
        // A sharing-violation file written to within this many seconds is left for a later pass.
        const uint nSharingViolationWaitSeconds = 60;
        // How often the upload thread offers the backup cache again while the run lasts.
        const int nUploadRecheckMilliseconds = 2000;
        HybridDBManager _hybridDB = null;
        DateTime lastReIndexProgressSent = DateTime.MinValue;
        object oRenameLockObject = new object();
        object oRemoveLockObject = new object();
        #endregion attributes

        #region DoBackup
        /// <summary>
        /// The worker body. It waits until the scanner queued its first item (or a run is asked
        /// for), then hands every pending item to the hash plugin, whose completion writes the
        /// item's .gsxml into DeDupTemp and starts the dedup check; the dedup, copy and upload
        /// handlers carry the item on. A run is complete when the scan has finished and no item
        /// is left pending or on its way; the worker then waits for the next run (RunBackup or
        /// new items from the watcher) until a hard stop; pause and soft stop only hold it.
        /// </summary>
        private void DoBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DoBackup: waiting for the scanner or a run request", LogActionStatus.Information, LogActionType.INFO);
            WaitHandle.WaitAny(new WaitHandle[] { oFilesPopulator.MrePopulaterStart, eventRunBackupNow });
            bProcessingStarted = true;
            dtiBackupStartTime = DateTime.Now;

            // Dedup files left by an aborted job are dropped; their items are still pending and
            // are hashed again.
            string[] sArrFilesNames;
            DalvoniaErrorCodes[] enumArrErrorCodes;
            oRecoveryObject.sArrCheckForPendingCheckDeDupGSXML(out sArrFilesNames, out enumArrErrorCodes);

            try
            {
                while (!bCheckForAbortStatus())
                {
                    // Paused or soft-stopped: the failed files go back to the pending list, and
                    // the loop waits here until Resume (a hard stop sets the event too).
                    if (bBackupManagerPaused || bBackupManagerSoftAbortedStatus)
                        vAddSkippedFilesToMainBackupList();
                    mrePauseEvent.WaitOne();
                    if (bCheckForAbortStatus())
                        break;

                    int nInFlight;
                    int nConsumed = nConsumePendingItems(out nInFlight);
                    if (nConsumed > 0)
                    {
                        bBackupManagerFinished = false;
                        bProcessingStarted = true;
                    }

                    // Hashes written after the last dedup request are sent as soon as the server
                    // finished the previous queue, rather than at the next dedup timer tick.
                    if (bDedupQueCompleteRecieved && bFilesWaitIn(CoreStaticMembers.oSettings.DeDupTempFolderPath))
                    {
                        bDedupQueCompleteRecieved = false;
                        vStartOnlineManagerCheckDeDupThread();
                    }
                    // Copies waiting in the backup cache need the upload thread, whichever step
                    // put them there.
                    if (bShouldStartOMForUpload && bFilesWaitIn(CoreStaticMembers.oSettings.BackupCacheFolderPath))
                        vStartOnlineManagerUploadThread();

                    if (nConsumed == 0 && nInFlight == 0 && bPopulationFinished && !bBackupManagerFinished && !bBackupManagerPaused)
                    {
                        dtiBackupFinishTime = DateTime.Now;
                        vSaveLastBackupDate();
                        bBackupManagerFinished = true;
                        bProcessingStarted = false;
                        CoreStaticMembers.ologger.LogToFile("DoBackup: run complete, consumed " + nConsumedFilesCount, LogActionStatus.Success, LogActionType.INFO);
                        vSendGenericUIProgress(BackupProgressState.BackupComplete);
                        BackupManagerCompleteEvent();
                    }
                    eventRunBackupNow.WaitOne(nConsumed > 0 ? 0 : 1000);
                }
            }
            catch (ObjectDisposedException)
            {
                // A hard stop closed the dedup semaphore while this loop waited on it.
            }
            bProcessingStarted = false;
            CoreStaticMembers.ologger.LogToFile("DoBackup: ended, consumed " + nConsumedFilesCount, LogActionStatus.Information, LogActionType.INFO);
        }

        /// <summary>
        /// One pass over the pending list: hands each not-processed item to the hash plugin and
        /// returns how many it handed on. nInFlight counts the items that are on their way (handed
        /// on, not yet uploaded or failed) or left for a later pass.
        /// </summary>
        private int nConsumePendingItems(out int nInFlight)
        {
            nInFlight = 0;
            int nConsumed = 0;
            bool bThumbsMade = false;
            BackupList oList = m_backupList;
            if (oList == null)
                return 0;

            List<BackupItem> lstItems = new List<BackupItem>();
            PendingReason enumReason;
            for (BackupItem oItem = oList.FetchFirstWithReason(out enumReason); oItem != null; oItem = oList.FetchNextWithReason(out enumReason))
                lstItems.Add(oItem);

            foreach (BackupItem oItem in lstItems)
            {
                if (bCheckForAbortStatus() || bBackupManagerSoftAbortedStatus || bBackupManagerPaused)
                {
                    nInFlight++;
                    break;
                }
                string sPath = oItem.fsiFile.FullName;
                if (oItem.enumFileStatus != BackupItemStatus.NotProcessed)
                {
                    lock (DicSkippedFiles)
                    {
                        if (!DicSkippedFiles.ContainsKey(sPath))
                            nInFlight++;
                    }
                    continue;
                }

                oItem.fsiFile.Refresh();
                if (!oItem.fsiFile.Exists)
                {
                    oList.RemoveEntry(oItem.fsiFile);
                    continue;
                }
                bool bIsFile = oItem.fsiFile is FileInfo;
                if (bIsFile)
                {
                    // A file still being written (or locked right after) is left for a later pass.
                    bool bAccessible = IsFileAccessible(sPath, AccessMode.Read);
                    if ((IsFileSharingViolation(sPath) || !bAccessible) && IsFileModifiedWithin(sPath, nSharingViolationWaitSeconds))
                    {
                        nInFlight++;
                        continue;
                    }
                    if (!bAccessible)
                    {
                        oItem.enumFileStatus = BackupItemStatus.Processed;
                        lock (DicSkippedFiles)
                        {
                            if (!DicSkippedFiles.ContainsKey(sPath))
                                DicSkippedFiles.Add(sPath, new SkippedItems(oItem, PendingReason.FailedCopy));
                        }
                        continue;
                    }
                }

                // The copies wait in the backup cache until they are uploaded: hold on while the
                // cache is over its limit.
                while (bBackupCachelimitReached(true) && !bCheckForAbortStatus() && !bBackupManagerPaused)
                {
                    if (eventCahcelimitReached == null || eventCahcelimitReached.WaitOne(5000))
                        break;
                }
                // One slot of DeDupTemp per file; the dedup and upload handlers release it. A folder
                // takes none: its descriptor goes to the folders cache.
                bool bGotSlot = !bIsFile;
                while (!bGotSlot && !(bGotSlot = oDeDupTempLimitSemaphore.WaitOne(1000)))
                {
                    if (bCheckForAbortStatus() || bBackupManagerSoftAbortedStatus || bBackupManagerPaused)
                        break;
                }
                if (!bGotSlot)
                {
                    nInFlight++;
                    break;
                }

                oItem.enumFileStatus = BackupItemStatus.Processed;
                bool bAborted;
                try
                {
                    _IHashGeneratorPlugin.vProcessFile(oItem.fsiFile, CoreStaticMembers.oSettings.DeDupTempFolderPath, false, out bAborted, _ColdStorageVal, _ocrValidator);
                }
                catch (Exception ex)
                {
                    // The plugin could not take the item: it counts as a failed copy.
                    CoreStaticMembers.ologger.LogException("Hashing failed for " + sPath, ex);
                    _IHashGeneratorPlugin_FileProcessingCompletedEvent(sPath, DalvoniaErrorCodes.PROCESSFILEERROR);
                    continue;
                }
                if (bAborted)
                {
                    // Paused or stopped in the middle of the file: it is hashed again later. A hard
                    // stop closes the semaphore, so its slot is given back only otherwise.
                    oItem.enumFileStatus = BackupItemStatus.NotProcessed;
                    try
                    {
                        if (!bBackupManagerAborted)
                            oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                    nInFlight++;
                    break;
                }
                Interlocked.Increment(ref nConsumedFilesCount);
                if (bIsFile)
                    Interlocked.Add(ref lBackupCacheSize, ((FileInfo)oItem.fsiFile).Length);
                // A photo's small and large thumbs are made into the thumbs cache, and go up
                // together after the pass.
                if (bIsFile && oCurrentIncludeHandler.isGenerateThumbExtension(oItem.fsiFile.Extension))
                {
                    new ThumbnailsManager.ThumbnailsManager(sPath).vGenerateThumbs();
                    bThumbsMade = true;
                }
                nConsumed++;
                nInFlight++;
            }
            if (bThumbsMade && !bBackupManagerAborted)
                vUploadThumbs();
            return nConsumed;
        }

        private static bool bFilesWaitIn(string sFolder)
        {
            try
            {
                return Directory.GetFiles(sFolder, GlobalDefs.STAR_DOT_GSXML).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion DoBackup

        #region online handlers
        /// <summary>
        /// Sends the CheckDeDuplication request for the .gsxml files in DeDupTemp on a thread of
        /// its own. The handler and the 15 second dedup timer are made on the first call; later
        /// calls reuse them. Requests go one at a time.
        /// </summary>
        private void vStartOnlineManagerCheckDeDupThread()
        {
            if (bBackupManagerAborted)
                return;
            Thread _startOnlineManagerThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    if (bShouldStartOMForCheckDeDup)
                    {
                        bShouldStartOMForCheckDeDup = false;
                        oCheckDeDupOnlineHandler = new GlobalDeDup();
                        oCheckDeDupOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oCheckDeDupOnlineHandler_OnlineHandlerActionComplete);
                        oCheckDeDupOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oCheckDeDupOnlineHandler_OnlineHandlerError);
                        oCheckDeDupOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                        oCheckDeDupOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(oCheckDeDupOnlineHandler_DeDuplicationFailedEvent);
                        oCheckDeDupOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oCheckDeDupOnlineHandler_UploadFilesCompleteEvent);
                        oCheckDeDupOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                        oCheckDeDupOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                        oCheckDeDupOnlineHandler.RemoveDeletedItemEvent += new SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);
                        oGlobalDeDupTimer = new System.Timers.Timer();
                        oGlobalDeDupTimer.Interval = 15000;
                        oGlobalDeDupTimer.Elapsed += new System.Timers.ElapsedEventHandler(oGlobalDeDupTimer_Elapsed);
                        oGlobalDeDupTimer.Enabled = true;
                    }
                    lock (ODeDupLockObject)
                    {
                        if (bBackupManagerAborted)
                            return;
                        CoreStaticMembers.ologger.LogToFile("Send CheckDeDup Request to OM ", LogActionStatus.Success, LogActionType.IO);
                        oCheckDeDupOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM CheckDeDup instance ... Ex.Message " + oEx.Message, LogActionStatus.Success, LogActionType.OtherException);
                    bShouldStartOMForCheckDeDup = true;
                }
            }));
            _startOnlineManagerThread.Start();
        }

        /// <summary>
        /// Makes the upload handler and its thread (oUploadThread), which offers the backup cache
        /// to the handler whenever .gsxml files wait there, until the backup is stopped or a newer
        /// upload thread replaces it. Paused backups hold the thread.
        /// </summary>
        private void vStartOnlineManagerUploadThread()
        {
            if (bBackupManagerAborted)
                return;
            try
            {
                bShouldStartOMForUpload = false;
                Upload oUpload = new Upload();
                oUpload.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
                oUpload.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
                oUpload.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                oUpload.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
                oUpload.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
                oUpload.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                oUpload.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                oUpload.RemoveDeletedItemEvent += new SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);
                oUploadOnlineHandler = oUpload;
                oUploadThread = new Thread(() => vRunUploadHandler(oUpload));
                oUploadThread.IsBackground = true;
                oUploadThread.Start();
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + oEx.Message, LogActionStatus.Success, LogActionType.OtherException);
                bShouldStartOMForUpload = true;
            }
        }

        private void vRunUploadHandler(Upload oUpload)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            try
            {
                while (!bBackupManagerAborted && oUploadOnlineHandler == oUpload)
                {
                    mrePauseEvent.WaitOne();
                    if (bFilesWaitIn(CoreStaticMembers.oSettings.BackupCacheFolderPath))
                    {
                        CoreStaticMembers.ologger.LogToFile("Send Upload Request to OM ", LogActionStatus.Success, LogActionType.IO);
                        oUpload.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                    Thread.Sleep(nUploadRecheckMilliseconds);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("Exception in OM Upload thread ... Ex.Message " + oEx.Message, LogActionStatus.Success, LogActionType.OtherException);
                bShouldStartOMForUpload = true;
            }
        }

        /// <summary>
        /// Sends the purge of files deleted locally. Null or empty lists send nothing. Purges go
        /// one at a time.
        /// </summary>
        private void vStartOnlineManagerPurgeThread(List<DeletedFile> lstDeletedFiles)
        {
            if (lstDeletedFiles == null || lstDeletedFiles.Count == 0 || bBackupManagerAborted)
                return;
            Thread oPurgeThread = new Thread(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    lock (PurgeLock)
                    {
                        if (bBackupManagerAborted)
                            return;
                        CoreStaticMembers.ologger.LogToFile("Send Purge Request to OM, files: " + lstDeletedFiles.Count, LogActionStatus.Success, LogActionType.IO);
                        oPurgeOnlineHandler = new Delete(lstDeletedFiles);
                        oPurgeOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oOnlineHandler_LogError);
                        oPurgeOnlineHandler.OnlineHandleDeleteFilesCompleteEvent += new OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate(oOnlineHandler_LogFilesStates);
                        oPurgeOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Purge instance ... Ex.Message " + oEx.Message, LogActionStatus.Success, LogActionType.OtherException);
                }
            });
            oPurgeThread.Start();
        }

        private void vStartOnlineManagerRenameThread(List<RenamedPath> lstRenamedPaths)
        {
            if (lstRenamedPaths == null || lstRenamedPaths.Count == 0 || bBackupManagerAborted)
                return;
            new Thread(() => vCallOnlineRename(lstRenamedPaths)).Start();
        }

        /// <summary>
        /// Sends the renames seen by the watcher. Renames go one request at a time.
        /// </summary>
        private void vCallOnlineRename(List<RenamedPath> lstRenamedPaths)
        {
            if (bBackupManagerAborted)
                return;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                lock (oRenameLockObject)
                {
                    CoreStaticMembers.ologger.LogToFile("Send Rename Request to OM, paths: " + lstRenamedPaths.Count, LogActionStatus.Success, LogActionType.IO);
                    // The server knows the files by the upload's destination form (the .gsxml
                    // DestinationPath): "0/" + the path with '/' separators and no ':'.
                    oRenameOnlineHandler = new Rename(lstRenamedPaths.ConvertAll(oPath => new RenamedPath
                    {
                        sOldFilePath = "0/" + oPath.sOldFilePath.Replace('\\', '/').Replace(":", ""),
                        sNewFilePath = "0/" + oPath.sNewFilePath.Replace('\\', '/').Replace(":", "")
                    }));
                    oRenameOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oOnlineHandler_LogError);
                    oRenameOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Rename instance ... Ex.Message " + oEx.Message, LogActionStatus.Success, LogActionType.OtherException);
            }
        }

        /// <summary>
        /// Removes the given paths from the online backup (the user took them out of the backup).
        /// </summary>
        public void vStartOnlineManagerRemoveThread(List<string> lstFilePaths)
        {
            if (lstFilePaths == null || lstFilePaths.Count == 0 || bBackupManagerAborted)
                return;
            Thread oRemoveThread = new Thread(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    lock (oRemoveLockObject)
                    {
                        CoreStaticMembers.ologger.LogToFile("Send RemoveFiles Request to OM, paths: " + lstFilePaths.Count, LogActionStatus.Success, LogActionType.IO);
                        oRemoveOnlineHandler = new RemoveFile(lstFilePaths);
                        oRemoveOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oOnlineHandler_LogError);
                        oRemoveOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oOnlineHandler_LogComplete);
                        oRemoveOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Remove instance ... Ex.Message " + oEx.Message, LogActionStatus.Success, LogActionType.OtherException);
                }
            });
            oRemoveThread.Start();
        }

        /// <summary>
        /// Files deleted through the web site: passed on to the scheduler.
        /// </summary>
        public void OnlineHandler_WebDeletedFilesCompleteEvent(List<string> lstDeletedFiles)
        {
            CoreStaticMembers.ologger.LogToFile("Web deleted files received: " + (lstDeletedFiles == null ? 0 : lstDeletedFiles.Count), LogActionStatus.Information, LogActionType.INFO);
            if (WebDeletedfilesRecievedEvent != null)
                WebDeletedfilesRecievedEvent(lstDeletedFiles);
        }

        /// <summary>
        /// The online manager dropped an item: it leaves the pending list, and its cache copy
        /// (named by the GUID) goes with its .gsxml.
        /// </summary>
        void OCheckDeDupOnlineHandler_RemoveItemEvent(string filePath, string guid)
        {
            CoreStaticMembers.ologger.LogToFile("Remove item requested by OM: " + filePath, LogActionStatus.Information, LogActionType.INFO);
            try
            {
                if (m_backupList != null && !string.IsNullOrEmpty(filePath))
                    m_backupList.RemoveEntry(new FileInfo(filePath));
                if (!string.IsNullOrEmpty(guid))
                {
                    string sCachePath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileName(guid));
                    File.Delete(sCachePath);
                    File.Delete(sCachePath + GlobalDefs.DOT_GSXML);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed removing item " + filePath, ex);
            }
        }

        void oUploadOnlineHandler_ReportSpeedEvent(double dSpeedinBytes)
        {
            dCalculatedUploadSpeed = dSpeedinBytes;
        }

        void oOnlineHandler_LogError(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            CoreStaticMembers.ologger.LogError("OnlineHandler Error: " + enumErrorCode + " " + sErrorMessage);
        }

        void oOnlineHandler_LogComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("OnlineHandler complete: " + sXMLResponse, LogActionStatus.Success, LogActionType.IO);
        }

        void oOnlineHandler_LogFilesStates(Dictionary<string, bool> dicFilesStates)
        {
            foreach (KeyValuePair<string, bool> oState in dicFilesStates)
                CoreStaticMembers.ologger.LogToFile("OnlineHandler file " + oState.Key + " done: " + oState.Value, LogActionStatus.Success, LogActionType.IO);
        }
        #endregion online handlers

        #region hybrid helpers
        /// <summary>
        /// The file's place in the hybrid folder: the path without ':' and leading separators
        /// below the hybrid root, plus ".zxd" for block files that are not a block source and
        /// ".zip" for compressed ones.
        /// </summary>
        string GetHybridPath(string sFilePath, ulong nFlags)
        {
            FileFlags oFlags = new FileFlags(nFlags);
            string sRelative = sFilePath.Replace(":", "").TrimStart(new char[] { '\\', '/' });
            string sHybridPath = Path.Combine(Settings.GetInstance()._Configurations.HybridBackupFolder, sRelative);
            if (oFlags.IsBlockLevel && !oFlags.IsBlockSource)
                sHybridPath += ".zxd";
            if (oFlags.IsCompressed)
                sHybridPath += ".zip";
            return sHybridPath;
        }

        /// <summary>
        /// Copies the file into the hybrid folder (zipped under its original name when it was
        /// backed up compressed, with the password when encrypted) and gives the copy the file's
        /// modification time.
        /// </summary>
        bool CopyHybridFileEx(string sSourcePath, string sDestinationPath, string sOriginalName, DateTime dtiModifiedUtc, bool bCompressed, bool bEncrypted, string sPassword)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sDestinationPath));
                if (bCompressed)
                {
                    using (ZipFile oZip = new ZipFile())
                    {
                        if (bEncrypted && !string.IsNullOrEmpty(sPassword))
                        {
                            oZip.Password = sPassword;
                            oZip.Encryption = EncryptionAlgorithm.WinZipAes256;
                        }
                        ZipEntry oEntry = oZip.AddFile(sSourcePath, "");
                        oEntry.FileName = Path.GetFileName(sOriginalName);
                        oZip.Save(sDestinationPath);
                    }
                }
                else
                    File.Copy(sSourcePath, sDestinationPath, true);
                File.SetLastWriteTimeUtc(sDestinationPath, dtiModifiedUtc);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying " + sSourcePath + " into the hybrid folder", ex);
                return false;
            }
        }

        private bool bConnectHybridDB()
        {
            if (_hybridDB != null)
                return true;
            HybridDBManager oDB = new HybridDBManager(Settings.GetInstance()._DalvoniaPaths.HybridDBPath);
            if (!oDB.CreateDB() || !oDB.ConnectDB() || !oDB.CheckInitWriters())
                return false;
            _hybridDB = oDB;
            return true;
        }

        void InsertHybridRecord(ulong lKey, string sPath, int nFlags, ulong lSize)
        {
            lock (DBLock)
            {
                if (bConnectHybridDB())
                    _hybridDB.InsertFile(lKey, sPath, lSize, nFlags);
            }
        }

        /// <summary>
        /// True when lBytes more fit: within the hybrid size limit when one is set (when allowed,
        /// the oldest hybrid copies are purged to make room), and always leaving 50 MB free on the
        /// drive.
        /// </summary>
        bool AllowFileHybridBackup(ulong lBytes, bool bPurgeWhenNecessary)
        {
            const ulong lMinFreeSpace = 50UL * 1024 * 1024;
            if (GetHybridDriveFreeSpace() <= lBytes + lMinFreeSpace)
                return false;
            Settings oSettingsInstance = Settings.GetInstance();
            if (!oSettingsInstance._Configurations.LimitHybridBackupSize)
                return true;
            ulong lLimit = (ulong)oSettingsInstance._Configurations.HybridSizeinGB * 1024UL * 1024UL * 1024UL;
            ulong lFolderSize = GetHybridFolderSize();
            if (lFolderSize + lBytes <= lLimit)
                return true;
            if (!bPurgeWhenNecessary)
                return false;
            lock (DBLock)
            {
                SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> dicFiles;
                ulong lTotalSize;
                if (!bConnectHybridDB() || !_hybridDB.ReadFileInfo(out dicFiles, out lTotalSize))
                    return false;
                foreach (HybridDBManager.HybridFileInfo oInfo in dicFiles.Values)
                {
                    if (lFolderSize + lBytes <= lLimit)
                        break;
                    string sHybridPath = GetHybridPath(oInfo.Path, oInfo.Flags);
                    try
                    {
                        long lLength = File.Exists(sHybridPath) ? new FileInfo(sHybridPath).Length : 0;
                        File.Delete(sHybridPath);
                        _hybridDB.DeleteFile(oInfo.FileID);
                        lFolderSize -= Math.Min(lFolderSize, (ulong)lLength);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed purging hybrid file " + sHybridPath, ex);
                    }
                }
            }
            return lFolderSize + lBytes <= lLimit;
        }

        ulong GetHybridFolderSize()
        {
            ulong lSize = 0;
            try
            {
                foreach (string sFile in Directory.GetFiles(Settings.GetInstance()._Configurations.HybridBackupFolder, "*", SearchOption.AllDirectories))
                    lSize += (ulong)new FileInfo(sFile).Length;
            }
            catch (Exception)
            {
            }
            return lSize;
        }

        ulong GetHybridDriveFreeSpace()
        {
            try
            {
                return (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Settings.GetInstance()._Configurations.HybridBackupFolder))).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        #endregion hybrid helpers
    }
}
