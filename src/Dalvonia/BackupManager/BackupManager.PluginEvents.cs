/*
 * Handles completion, progress, speed and error events from the online handler instances and the
 * compressor and hash generator plugins during a backup run, plus several timer callbacks that
 * drain queued work. A successful hash decides whether a .gsxml metadata file must be written and,
 * at set points, starts the CheckDeDup and newfolder online manager threads; their upload-complete
 * events remove files from m_backupList, record them in the versioning manager and files report,
 * and advance dTotalProgress. Failed files go into DicSkippedFiles and back onto m_backupList, and
 * a later success removes them again. Most handlers return early once bBackupManagerAborted is
 * set, and every removal from m_backupList first waits on its eventWaitForBulkProcessing event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Linq.Expressions;

using LanreNor;
using Dalvonia.Versioning;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using Dalvonia.ContinueBackupManager;

using System.Runtime.CompilerServices;
using Ionic.Zip;
using JalteTra;
namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region threaded online manager invokation

        /// <summary>
        /// Returns at once unless the Intelli setting is on and the backup has not been aborted,
        /// then does the real work on a new thread. The handler object, its event wiring and its
        /// 15-second timer are created only while bShouldStartOMFornewfolder is true; every later
        /// call reuses them and only sends another request.
        /// </summary>
        private void vStartOnlineManagernewfolderThread()
        {
            if (!Settings.GetInstance().IsIntelli())
                return;
            CoreStaticMembers.ologger.LogToFile(@"BEGIN  vStartOnlineManager newfolder Thread .... ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);


            if (bBackupManagerAborted)
                return;
            Thread _startOnlineManagerThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    // Sets the culture of the worker thread before any logging or request work
                    // runs on it, as every timer callback in this class also does for its own
                    // thread.
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

                    if (bShouldStartOMFornewfolder)
                    {
                        CoreStaticMembers.ologger.LogToFile("Create newfolder OnlinHandler Object ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
                        // The flag is cleared before the handler is built, so an overlapping call
                        // skips creation instead of wiring a second handler and timer; the catch
                        // block sets it back to true so a failed attempt is retried on the next
                        // call.
                        bShouldStartOMFornewfolder = false;
                        onewfolderOnlineHandler = new newfolder();
                        // Handlers Initialization
                        onewfolderOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(onewfolderOnlineHandler_OnlineHandlerActionComplete);
                        onewfolderOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(onewfolderOnlineHandler_OnlineHandlerError);
                        // Progress from this instance goes to the same progress method the upload
                        // instance uses, so listeners see both through one path.
                        onewfolderOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                        onewfolderOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(onewfolderOnlineHandler_DeDuplicationFailedEvent);
                        onewfolderOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(onewfolderOnlineHandler_UploadFilesCompleteEvent);
                        onewfolderOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                        onewfolderOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                        onewfolderOnlineHandler.RemoveDeletedItemEvent += new SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);
                        // timer 
                        onewfolderTimer = new System.Timers.Timer();
                        // 15000 ms means onewfolderTimer_Elapsed polls FoldersTempFolderPath every
                        // 15 seconds for pending .gsxml files.
                        onewfolderTimer.Interval = 15000;
                        onewfolderTimer.Elapsed += new System.Timers.ElapsedEventHandler(onewfolderTimer_Elapsed);
                        onewfolderTimer.Enabled = true;
                    }

                    CoreStaticMembers.ologger.LogToFile(@"WAITING BIGIN  vStartOnlineManagernewfolderThread .... ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
                    // Threads started by repeated calls queue on this lock, so only one request is
                    // sent at a time; the abort flag is checked again inside because the wait may
                    // have spanned an abort.
                    lock (OnewfolderLockObject)
                    {
                        if (bBackupManagerAborted)
                        {
                            return;
                        }
                        CoreStaticMembers.ologger.LogToFile(@"WAITING END  vStartOnlineManagernewfolderThread .... ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);

                        CoreStaticMembers.ologger.LogToFile("Send newfolder Request to OM ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);

                        // Each request carries a freshly built MachineInfo.
                        onewfolderOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                }
                catch (System.Exception oEx)
                {
                    Debug.Print("---Exception while trying to start OM newfolder instance :\n {0}", oEx);
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM newfolder instance ... Ex.Message " + oEx.Message, LogActionStatus.Success, LogActionType.OtherException);
                    // Restoring the flag makes the next call rebuild the handler, its event wiring
                    // and its timer from scratch.
                    bShouldStartOMFornewfolder = true;
                }
            }));
            _startOnlineManagerThread.Start();
        }

        /// <summary>
        /// Forwards the updated flags value to subscribers of the backup manager event, and does
        /// nothing when there are none.
        /// </summary>
        private void oCheckDeDupOnlineHandler_UserFlagsUpdateEvent(int nFlags)
        {
            if (BackupManagerBackupManagerUserFlagsUpdatedEvent != null)
                BackupManagerBackupManagerUserFlagsUpdatedEvent(nFlags);
        }

        /// <summary>
        /// filesName and errorCode are parallel arrays read at the same index i. Every entry is
        /// removed from m_backupList whatever its error code; thumbnail entries only lose their
        /// temp copy, while other entries go into the versioning manager and free one DeDupTemp
        /// semaphore slot. Only success codes reach the files report and hybrid backup.
        /// </summary>
        void oCheckDeDupOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);

            Debug.Print("\n\n******** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  . Received FilesName Count : {0}\n\n", filesName.Length);
            for (int i = 0; i < filesName.Length; i++)
            {
                // Aborting mid-batch leaves the remaining entries in m_backupList and skips the
                // progress update below.
                if (bBackupManagerAborted)
                    return;
                Debug.Print("\t****** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  . Handling File # {0}", i);
                // File names arrive Base64-encoded and are decoded before any lookup in the backup
                // list or versioning manager.
                string sFilename = sDecodeFrom64(filesName[i].sFileName);

                // Blocks until the backup list signals that no bulk processing is running, so this
                // removal does not interleave with a bulk pass.
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new FileInfo(sFilename));
                Debug.Print("\t****** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  . AFter removing File # {0} from BackupList.", sFilename);
                // A .sgsthumb GUID marks a generated thumbnail, so its temp file is deleted and
                // nothing is added to versioning and no semaphore slot is released for it.
                if (Path.GetExtension(filesName[i].sFileGUID) == ".sgsthumb")
                {
                    Debug.Print("\t****** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  .Now Delete thumb file # {0}.", sFilename);
                    File.Delete(Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileName(sDecodeFrom64(filesName[i].sFileGUID))));
                }
                else
                {
                    Debug.Print("\t****** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  .Insert File Info in Versioning Manager # {0}.", sFilename);
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        Debug.Print("\t\t****** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  .Add item to oVersioningMAnager # {0}.", sFilename);
                        try
                        {
                            // lModificationDate is a Windows file time, converted here to a UTC
                            // DateTime before it is stored with the size and flags.
                            CoreStaticMembers.oVersioningManager.AddItem(sFilename, System.DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception happened while Adding {0} to oVersioning Manager. Msg : {1}", sFilename, ex.Message);
                            // Rethrowing ends the whole batch: later entries are not removed from
                            // the list and the progress counters below are not updated.
                            throw ex;
                        }
                        Debug.Print("\t\t****** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  .File # {0} has been added to oVersioningMAnager .", sFilename);

                        try
                        {
                            // Frees one DeDupTemp slot per uploaded regular file;
                            // SemaphoreFullException is ignored, so releasing past the semaphore's
                            // maximum has no effect.
                            oDeDupTempLimitSemaphore.Release();
                        }
                        catch (SemaphoreFullException)
                        {
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }
                }

                if (errorCode[i] == DalvoniaErrorCodes.Success)
                {
                    _filesReportManager.AddFile(sFilename, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                    try
                    {
                        Settings oInstance = Settings.GetInstance();
                        // Any exception from reading settings or from ApplyHybridBackup is
                        // swallowed, so one file cannot stop the rest of the batch.
                        if (oInstance._Configurations.EnbaleHybridBackup)
                        {
                            ApplyHybridBackup(filesName[i], sFilename, false, false, true, "");

                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            Debug.Print("\n\n******** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  . After Looping \n\n");

            // The whole batch counts, thumbnails and failed entries included. Example: 250
            // populated, counter 200, batch of 50 gives 250 / 250 * 100 = 100, so both counters
            // reset to 0 for the next run.
            nUploadedCountPerBackupRun += filesName.Length;
            // With nothing populated no percentage is computed, which avoids a division by zero.
            if (oFilesPopulator.nPopulatedCount > 0)
            {
                dTotalProgress = ((double)(nUploadedCountPerBackupRun) / (double)oFilesPopulator.nPopulatedCount) * 100;
                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;

                }

            }

            Debug.Print("\n\n******** Dalvonia.BackupManager.BackupManager.oCheckDeDupOnlineHandler_UploadFilesCompleteEvent  . Exit\n\n");
            CoreStaticMembers.ologger.LogToFile("End  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);

        }

        /// <summary>
        /// Same per-file removal, versioning and report steps as the CheckDeDup handler, but
        /// without thumbnail handling, semaphore release, exception wrapping or hybrid backup. It
        /// does not add the batch size to nUploadedCountPerBackupRun, so the percentage below uses
        /// the counter as other handlers left it.
        /// </summary>
        private void onewfolderOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  onewfolderOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
            for (int i = 0; i < filesName.Length; i++)
            {
                if (bBackupManagerAborted)
                    return;
                string sFilename = sDecodeFrom64(filesName[i].sFileName);
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new FileInfo(sFilename));
                if (CoreStaticMembers.oVersioningManager != null)
                {
                    CoreStaticMembers.oVersioningManager.AddItem(sFilename, System.DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                }
                if (errorCode[i] == DalvoniaErrorCodes.Success)
                {
                    _filesReportManager.AddFile(sFilename, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                }
            }
            if (oFilesPopulator.nPopulatedCount > 0)
            {
                dTotalProgress = ((double)(nUploadedCountPerBackupRun) / (double)oFilesPopulator.nPopulatedCount) * 100;
                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;

                }

            }
            CoreStaticMembers.ologger.LogToFile("End  onewfolderOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
        }


        /// <summary>
        /// Keeps only the latest reported speed in dCurrentSpeed; earlier values are overwritten.
        /// </summary>
        void _ICompressorBackupPlugin_ReportedSpeedEvent(double dSpeed)
        {
            dCurrentSpeed = dSpeed;
        }

        /// <summary>
        /// Wraps a hybrid upload update as a single-file progress record in the HybridUploading
        /// state; dWholePercentage is not passed on.
        /// </summary>
        void HybridProgress(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oInfo = new BackupProgressInfo()
            {
                sFullFileName = sFileName,
                sFileName = Path.GetFileName(sFileName),
                enumProgressState = BackupProgressState.HybridUploading,
                dFileProgressPercentage = dPercentage,
                nFilesCount = 1
            };
            BackupManagerProgressEvent(oInfo);
        }

        /// <summary>
        /// Same single-file wrapping as HybridProgress, but in the UploadingMigrate state.
        /// </summary>
        void _ICompressorBackupPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oInfo = new BackupProgressInfo()
            {
                sFullFileName = sFileName,
                sFileName = Path.GetFileName(sFileName),
                enumProgressState = BackupProgressState.UploadingMigrate,
                dFileProgressPercentage = dPercentage,
                nFilesCount = 1
            };
            Debug.Print("Compressor sending Progress event < {0}% >to Listening scheduler....", dPercentage);
            BackupManagerProgressEvent(oInfo);
        }

        /// <summary>
        /// On success with CES enabled, the file counts as uploaded here: it is removed from
        /// m_backupList and adds one to nUploadedCountPerBackupRun, and block-level files also
        /// start the CheckDeDup thread. Every success, CES or not, may start the upload instance
        /// and clears the file's skipped entry. A failure is queued for retry through
        /// DicSkippedFiles.
        /// </summary>
        void _ICompressorBackupPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bIsBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.ERROR_SUCCESS)
            {
                bool bBackupType = oSettings._DalvoniaCESConfig.CESEnabled;
                if (bBackupType)
                {
                    Debug.Print("_ICompressorBackupPlugin_FileProcessingCompletedEvent ==> C.E.S. is Enabled while handliong file : <{0}>", sFileName);


                    if (bBackupManagerAborted)
                        return;
                    if (bIsBlocklevel)
                    {
                        vStartOnlineManagerCheckDeDupThread();
                    }
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    m_backupList.RemoveEntry(new FileInfo(sFileName));

                    // A present versioning manager gets nothing added on this path; only its
                    // absence is logged.
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                    }

                    else
                    {
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }

                    // One file per event. Example: 4 populated files; the fourth call makes 4 / 4
                    // * 100 = 100 and resets both counters.
                    nUploadedCountPerBackupRun++;
                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        dTotalProgress = ((double)(nUploadedCountPerBackupRun) / (double)oFilesPopulator.nPopulatedCount) * 100;
                        if (dTotalProgress == 100)
                        {
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }
                    }

                }


                // Checked on every successful file, so the upload instance starts as soon as the
                // flag allows it.
                if (bShouldStartOMForUpload)
                {
                    CoreStaticMembers.ologger.LogToFile(@"STARTING UPLOAD INSTANCE ... _ICompressorBackupPlugin_FileProcessingCompletedEvent", LogActionStatus.Success, LogActionType.OtherException);
                    vStartOnlineManagerUploadThread();
                }

                CoreStaticMembers.ologger.LogToFile("Copy Succeded : " + sFileName, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
                // A success after an earlier failure drops that file's skipped entry, which is
                // what IsAnyItemFailed reads.
                lock (DicSkippedFiles) { if (DicSkippedFiles.ContainsKey(sFileName)) DicSkippedFiles.Remove(sFileName); }
            }
            else
            {
                // Check and add run under one lock on DicSkippedFiles; a file already in it is
                // left as it is and is not added to m_backupList again.
                lock (DicSkippedFiles)
                {
                    if (!DicSkippedFiles.ContainsKey(sFileName))
                    {
                        if (File.Exists(sFileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sFileName);

                            BackupItem oFileTobackup = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName, new SkippedItems(oFileTobackup, PendingReason.FailedCopy));
                            // Existence is checked a second time just before the file goes back
                            // onto m_backupList, since it may disappear after the first check.
                            if (File.Exists(oFileTobackup.fsiFile.FullName))
                                m_backupList.AddEntry(oFileTobackup.fsiFile, false,PendingReason.FailedCopy);
                        }
                        else
                        {
                            // A failed file that no longer exists on disk is dropped from the
                            // backup list instead of being retried.
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }

            }
        }

        void _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            Debug.Print("Send Compressor Error < {0} > to Listening scheduler....", sErrorMessage);
            // Passes the plugin's error code and message straight to listeners of the backup
            // manager error event.
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }
       
        /// <summary>
        /// Speed reports from the hash generator are ignored.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedSpeedEvent(double dSpeed)
        {
        }

        /// <summary>
        /// Wraps a hash generation update as a single-file progress record in the HashGenerating
        /// state.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oInfo = new BackupProgressInfo()
            {
                sFullFileName = sFileName,
                sFileName = Path.GetFileName(sFileName),
                enumProgressState = BackupProgressState.HashGenerating,
                dFileProgressPercentage = dPercentage,
                nFilesCount = 1
            };
            BackupManagerProgressEvent(oInfo);
        }



        /// <summary>
        /// On success, decides whether to write the file's .gsxml metadata, then at set points
        /// starts the CheckDeDup and newfolder threads. On failure, frees a DeDupTemp slot and
        /// queues the file for retry as the compressor handler does.
        /// </summary>
        void _IHashGeneratorPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bisBlocklevel = false)
        {

            Debug.Print("Begin _IHashGeneratorPlugin_FileProcessingCompletedEvent for file {0} , ErrorCode : {1}\n ", sFileName, enumResultErrorCode);

            if (enumResultErrorCode == DalvoniaErrorCodes.ERROR_SUCCESS)
            {
                // All three candidate names are the hash of the full path plus the original
                // extension plus a suffix. For C:\docs\a.txt that is <hash>.txt followed by the
                // gsxml or underscore-gsxml suffix, in DeDupTemp or BackupCache.
                string newSgsxmlPath = Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + GlobalDefs.DOT_GSXML);
                string BackupCacheSgsxmlPath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + GlobalDefs.DOT_GSXML);
                string BackupCacheunderscoreSgsxmlPath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + GlobalDefs.DOT_UNDERSCORE_GSXML);
                // Directories put their metadata in FoldersTempFolderPath with a .gsxml suffix,
                // the folder onewfolderTimer_Elapsed polls; the BackupCache candidates keep the
                // file naming.
                bool bWasFolder = Directory.Exists(sFileName);
                if (bWasFolder)
                {
                    newSgsxmlPath = Path.Combine(CoreStaticMembers.oSettings.FoldersTempFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + ".gsxml");
                }
                bool bShouldGenerateGSXML = false;


                // The first match wins. No candidate exists: generate. DeDupTemp copy exists:
                // regenerate only if its stored hash differs from the plugin's Hash. BackupCache
                // gsxml exists: delete it and its data file, then regenerate. BackupCache
                // underscore copy: regenerate if the hash differs, else rename it.
                if (!File.Exists(newSgsxmlPath) && !File.Exists(BackupCacheSgsxmlPath) && !File.Exists(BackupCacheunderscoreSgsxmlPath))
                {
                    bShouldGenerateGSXML = true;
                }
                else
                {
                    if (File.Exists(newSgsxmlPath))
                    {
                        if (!bCompareFilesHashes(newSgsxmlPath, _IHashGeneratorPlugin.Hash))
                            bShouldGenerateGSXML = true;
                    }
                    else if (File.Exists(BackupCacheSgsxmlPath))
                    {
                        try
                        {
                            File.Delete(BackupCacheSgsxmlPath);
                            // Removing the suffix from the metadata path gives the path of the
                            // cached data file it describes.
                            File.Delete(BackupCacheSgsxmlPath.Replace(GlobalDefs.DOT_GSXML, ""));
                        }
                        catch (Exception)
                        {
                            CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its gsxml", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
                        }

                        // Regeneration is set even if the deletion failed and was only logged.
                        bShouldGenerateGSXML = true;
                    }
                    else if (File.Exists(BackupCacheunderscoreSgsxmlPath))
                    {
                        if (!bCompareFilesHashes(BackupCacheunderscoreSgsxmlPath, _IHashGeneratorPlugin.Hash))
                        {
                            try
                            {
                                File.Delete(BackupCacheunderscoreSgsxmlPath);
                                File.Delete(BackupCacheunderscoreSgsxmlPath.Replace(GlobalDefs.DOT_UNDERSCORE_GSXML, ""));
                            }
                            catch (Exception)
                            {
                                CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its _gsxml", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
                            }
                            bShouldGenerateGSXML = true;
                        }
                        else
                        {
                            // Unchanged content: the underscore metadata is renamed to the plain
                            // gsxml suffix and no new file is generated.
                            File.Move(BackupCacheunderscoreSgsxmlPath, BackupCacheunderscoreSgsxmlPath.Replace(GlobalDefs.DOT_UNDERSCORE_GSXML, "") + GlobalDefs.DOT_GSXML);
                        }
                    }

                }

                Debug.Print("_IHashGeneratorPlugin_FileProcessingCompletedEvent bShouldGenerateGSXML is {0} ", bShouldGenerateGSXML);

                if (bShouldGenerateGSXML)
                {
                    bool bIsColdStorageItem = false;
                    // The cold-storage flag is read under _coldStorageLock and stays false when no
                    // validator is set; ValidateColdStorageitem can still change the validator's
                    // answer.
                    lock (_coldStorageLock)
                    {
                        if (_ColdStorageVal != null)
                        {
                            bIsColdStorageItem = _ColdStorageVal.IsColdStorageFile(sFileName);
                            bIsColdStorageItem = Settings.ValidateColdStorageitem(bIsColdStorageItem);
                        }
                    }
                    Debug.Print("_IHashGeneratorPlugin_FileProcessingCompletedEvent. Now GenerateMetaDataFile {0} ", newSgsxmlPath);

                    _IHashGeneratorPlugin.bGenerateMetaDataFile(newSgsxmlPath, false, "", bIsColdStorageItem, null, _ocrValidator);

                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Skipping Gnenerate Hash for the file: " + sFileName + "since its gsxml exists in DeDupTemp", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
                    // Sends a progress event with file percentage 1, so listeners still see the
                    // file that was skipped.
                    _IHashGeneratorPlugin_ReportedProgressEvent(sFileName, 1, 100);
                }

                // Incremented atomically on every successful hash, so nFirstTime equals 1 only
                // after the first one.
                Interlocked.Increment(ref nFirstTime);

                // Both online manager threads start when nConsumedFilesCount is a positive
                // multiple of 2000 (2000, 4000 and so on), on the first successful hash, or when
                // bRunCheckDeDupNow was set, which is cleared after use.
                if ((((nConsumedFilesCount % 2000) == 0) && nConsumedFilesCount > 0)
                    || (nFirstTime == 1)
                    || (bRunCheckDeDupNow)
                   )
                {
                    vStartOnlineManagerCheckDeDupThread();
                    vStartOnlineManagernewfolderThread();
                    bRunCheckDeDupNow = false;
                }
                lock (DicSkippedFiles) { if (DicSkippedFiles.ContainsKey(sFileName)) DicSkippedFiles.Remove(sFileName); }
            }//end of if (enumResultErrorCode == DalvoniaErrorCodes.ERROR_SUCCESS)
            else//enumResultErrorCode != DalvoniaErrorCodes.ERROR_SUCCESS
            {

                lock (DicSkippedFiles)
                {

                    try
                    {
                        // A failed hash releases its DeDupTemp slot here, ignoring overflow, since
                        // no upload-complete event will release it for this file.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }




                    // Unlike the compressor failure path, the file is added to m_backupList right
                    // after the single existence check.
                    if (!DicSkippedFiles.ContainsKey(sFileName))
                    {
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sFileName, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);
                        if (File.Exists(sFileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sFileName);

                            BackupItem oFileTobackup = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName, new SkippedItems(oFileTobackup, PendingReason.FailedCopy));
                            m_backupList.AddEntry(oFileTobackup.fsiFile, false,PendingReason.FailedCopy);
                            CoreStaticMembers.ologger.LogToFile(" Sucess Adding to SkipList File ::: " + sFileName, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.IO);

                        }
                        else
                        {

                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }

                }

            }
            Debug.Print("End _IHashGeneratorPlugin_FileProcessingCompletedEvent for file {0} , ErrorCode : {1}\n ", sFileName, enumResultErrorCode);
        }

        /// <summary>
        /// True while any file remains in DicSkippedFiles; entries leave it only when a later run
        /// of the same file succeeds.
        /// </summary>
        public bool IsAnyItemFailed()
        {
            return DicSkippedFiles.Count > 0;
        }

        /// <summary>
        /// When aborted it returns before touching Enabled, so the timer keeps firing. Otherwise
        /// the timer is disabled while it works and re-enabled at the end, so a slow directory scan
        /// does not overlap the next tick.
        /// </summary>
        void oGlobalDeDupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            if (bBackupManagerAborted)
                return;
            oGlobalDeDupTimer.Enabled = false;


            int nRemainingCount = (new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath)).GetFiles(GlobalDefs.STAR_DOT_GSXML).Length;
            // CheckDeDup is restarted only after a queue-complete signal or backup completion, and
            // only while .gsxml files remain in DeDupTemp.
            if ((bDedupQueCompleteRecieved || bBackupManagerCompleted) && nRemainingCount > 0)
            {
                bDedupQueCompleteRecieved = false;
                // bBackupManagerCompleted is also read by onewfolderTimer_Elapsed, so whichever
                // timer handles it first clears it for the other.
                bBackupManagerCompleted = false;
                 vStartOnlineManagerCheckDeDupThread();
            }


            oGlobalDeDupTimer.Enabled = true;

        }

        void onewfolderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            if (bBackupManagerAborted)
                return;
            onewfolderTimer.Enabled = false;


            int nRemainingCount = (new DirectoryInfo(CoreStaticMembers.oSettings.FoldersTempFolderPath)).GetFiles("*.gsxml").Length;
            // Same rule as the global DeDup timer, applied to the .gsxml files left in
            // FoldersTempFolderPath and the newfolder completion flag.
            if ((bnewfolderCompleteRecieved || bBackupManagerCompleted) && nRemainingCount > 0)
            {
                bnewfolderCompleteRecieved = false;
                bBackupManagerCompleted = false;
                vStartOnlineManagernewfolderThread();
            }

            onewfolderTimer.Enabled = true;

        }
      

        /// <summary>
        /// The watcher's deleted list is copied and cleared under its lock, so the watcher can keep
        /// adding while the purge runs on the copy.
        /// </summary>
        void oDeleteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            List<DeletedFile> lstDeletedFiles;
            lock (lstWatcherDeletedFiles)
            {
                lstDeletedFiles = new List<DeletedFile>(lstWatcherDeletedFiles);
                lstWatcherDeletedFiles.Clear();
            }
            // The list was already cleared, so while bShouldStartOMForPurge is false this batch is
            // discarded rather than kept for a later tick.
            if (lstDeletedFiles.Count > 0 && bShouldStartOMForPurge)
            {
                vStartOnlineManagerPurgeThread(lstDeletedFiles);
            }
        }

        /// <summary>
        /// Empties _lstWatcherRenamedFiles after copying each renamedPath from its values; callers
        /// hold the lock on that collection, as oRenameTimer_Elapsed does.
        /// </summary>
        List<RenamedPath> GetRenamedPaths()
        {
            List<RenamedPath> lstPaths = new List<RenamedPath>();
            foreach (RenameObject oRename in _lstWatcherRenamedFiles.Values)
                lstPaths.Add(oRename.renamedPath);
            _lstWatcherRenamedFiles.Clear();
            return lstPaths;
        }

        void oRenameTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            // Disabled while one batch is collected and sent, then re-enabled at the end.
            oOnlineRenameTimer.Enabled = false;
            List<RenamedPath> lstPaths;
            lock (_lstWatcherRenamedFiles)
            {
                lstPaths = GetRenamedPaths();
            }
            // Collected renames are dropped when bShouldStartOMForRename is false, because
            // GetRenamedPaths has already cleared the source.
            if (lstPaths.Count > 0 && bShouldStartOMForRename)
            {
                vCallOnlineRename(lstPaths);
            }


            oOnlineRenameTimer.Enabled = true;
        }
        #endregion

        /// <summary>
        /// Reloads the archive config on every tick and compares the days since the last archive
        /// upload with AppConfig:ArchiveSpanInDays. Any read or conversion failure falls back to 7;
        /// for example, 8.5 days against 7 starts an upload.
        /// </summary>
        void OnCheckUploadArchive(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            Settings oInstance = Settings.GetInstance();
            oInstance.LoadArchiveConfig();

            TimeSpan tsTimeSinceArchived = DateTime.Now - oInstance.archiveConfig.lastArchiveUploadDate;
            int dayValue = 7;
            try
            {
                dayValue = Convert.ToInt32(oInstance.GetValue("AppConfig:ArchiveSpanInDays", Settings.SettingsType.ApplicationSettings));
            }
            catch (Exception)
            {
                dayValue = 7;
            }
            if (tsTimeSinceArchived.TotalDays >= dayValue)
            {
                // A new archive thread starts only when none exists or the previous one has
                // finished, so two uploads never run at once.
                if (_uploadArchiveThread == null || !_uploadArchiveThread.IsAlive)
                {
                    CoreStaticMembers.ologger.LogToFile("Days since last backup archive successfully uploaded: " + tsTimeSinceArchived.TotalDays);
                    _uploadArchiveThread = new Thread(UploadArchive);
                    _uploadArchiveThread.Start();
                }
            }

        }

        /// <summary>
        /// Creates a new BackupDataArchiveManager on every run, replacing the one in
        /// _backupArchiveManager, and runs the archive on the calling thread.
        /// </summary>
        void UploadArchive()
        {
            Debug.Print("UploadArchive: Call stack:\n{0}", Environment.StackTrace);
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("Start archiving backup settings and upload");

            _backupArchiveManager = new BackupDataArchiveManager();
            _backupArchiveManager.ArchiveBackupData();


        }

        private void onewfolderOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery = false)
        { }
    }//end class
}
