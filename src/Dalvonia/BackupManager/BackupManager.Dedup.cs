/*
 * Handles two kinds of per-file results in the backup manager, plus the helpers for hybrid
 * re-indexing. Files the server reports as not deduplicated are either staged into the backup
 * cache by the compressor plugin or, for other error codes, added to the skipped list. After
 * staging, the handler waits while the cache is over its limit. The upload-completion handler
 * clears finished files from the backup list, records them in versioning and decrements the shared
 * cache file count. It also sets eventCahcelimitReached, which the dedup handler waits on.
 * StartHybridReIndex runs ReIndexHybridBackup synchronously with an abort event and throttled
 * progress reporting.
 */
using System;
using System.IO;
using System.Diagnostics;

using System.Collections.Generic;

using Dalvonia.CommonTypes;
using JalteTra;
using Dalvonia.xDeltaManager;
using LanreNor;
using LanreNor.DataSelectionScaner;
using Platforms;

using System.Threading;
namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region "Event handlers"

        #region "CheckDeDup"

        /// <summary>
        /// Handles the files the server reported as not deduplicated. The four arrays are parallel
        /// by index. Each file releases one slot of oDeDupTempLimitSemaphore, also one that fails
        /// with an exception.
        /// </summary>
        private void oCheckDeDupOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery = false)
        {
            #region "Initialize some local variables"

            // Both lists are read once per event and reused for every file in the batch.
            List<string> forceVSSExts = oSettings.GetForcedVSSExts();
            List<string> forceBlockLevelExts = oSettings.GetForcedBlockLevelExts();

            // Declared outside the loop, so a value computed for one file is still visible in the
            // outer catch of a later file until that file overwrites it.
            bool bNeedReprocess = false;
            string sGSXML = String.Empty;

            #endregion


            for (int i = 0; i < filesName.Length; i++)
            {
                try
                {
                    #region "main loop "
                    // Repeats the same file while the run is resumed and the plugin asks for it to
                    // be processed again (bNeedReprocess).
                    do
                    {
                        // Blocks here while the run is paused, that is while mrePauseEvent is
                        // reset, before each pass over a file.
                        mrePauseEvent.WaitOne();
                        CoreStaticMembers.ologger.LogToFile("File Not Found Remotely :" + filesName[i] + "   ErrorCode : " + errorCode[i]);

                        if (errorCode[i] == DalvoniaErrorCodes.FileNotFoundRemotely)
                        {
                            #region "Save .gsxml file for Failed-DeDup files. EG : Video"

                            string sDecodedFile = sDecodeFrom64(filesName[i]);
                            string sDecodedFilesGUIDz = sDecodeFrom64(sArrFilesGUIDz[i]);
                            // The pending descriptor name is the decoded GUID plus
                            // DOT_UNDERSCORE_GSXML. sUploadGSXML below is that name with its last
                            // extension replaced by DOT_GSXML, placed in the backup cache folder.
                            sGSXML = sDecodeFrom64(sArrFilesGUIDz[i]) + GlobalDefs.DOT_UNDERSCORE_GSXML;
                            string sUploadGSXML = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                                Path.GetFileNameWithoutExtension(sGSXML) + GlobalDefs.DOT_GSXML);


                            // Reset on every pass. The .sgsthumb branch never assigns it, so
                            // without this a stale true from an earlier pass would loop again.
                            bNeedReprocess = false;

                            System.Diagnostics.Debug.Print("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent : File {0} and GUID {1} is not found remotely", sDecodedFile, sDecodedFilesGUIDz);
                            
                            // Thumbnail items are not compressed; they are only moved from the
                            // temp folder into the backup cache further down.
                            if (System.IO.Path.GetExtension(sDecodedFilesGUIDz) != ".sgsthumb")
                            {
                                System.Diagnostics.Debug.Print("File Extension is not .sgsthumb");

                                //  when in recovery mode we already should have the decoded filename so we don't compute the hash again
                                String sCacheFileName = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                                                        ((bIsRecovery) ? sDecodedFile : HashGenerator.sComputeHashForString(sDecodedFile) + System.IO.Path.GetExtension(sDecodedFile) + GlobalDefs.DOT_GSXML));

                                // An existing cache descriptor means the file is already staged.
                                // Processing is skipped and the pending _gsxml is deleted in the
                                // else branch.
                                if (!File.Exists(sCacheFileName))
                                {
                                    System.Diagnostics.Debug.Print("File Not exist");
                                    bool bNeedProcessVSS = false;

                                    #region "if File Does Not Exists "

                                    FileInfo fileInfo = new FileInfo(sDecodedFile);
                                    // Lowercased so it matches the entries of the forced VSS and
                                    // block-level extension lists.
                                    String strExtension = fileInfo.Extension.ToLower();

                                    //If VSS is needed
                                    if (Platform.vssNeeded(forceVSSExts, strExtension))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + fileInfo.FullName);
                                        bNeedProcessVSS = true;
                                    }

                                    bool bBlockLevel = false;
                                    // Files without an extension can never be block-level.
                                    if (!String.IsNullOrEmpty(strExtension))
                                    {
                                        if (forceBlockLevelExts.Contains(strExtension))
                                        {
                                            FileInfo fiTemp = new FileInfo(fileInfo.FullName);
                                            // The comparison is strict, so a file exactly
                                            // MinBlSize bytes long is not treated as block-level.
                                            if (fiTemp != null && fiTemp.Length > MinBlSize)
                                            {
                                                bBlockLevel = true;
                                            }
                                            else
                                            {
                                                bBlockLevel = false;
                                            }
                                        }
                                    }

                                    if (bNeedProcessVSS)
                                    {
                                        try
                                        {
                                            bool bIsCESEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                                            // With CES disabled the file is always processed. With
                                            // CES enabled only non-block-level files are, and a
                                            // skipped block-level file leaves bNeedReprocess at
                                            // its reset value of false.
                                            if (!bIsCESEnabled)
                                            {
                                                _ICompressorBackupPlugin.vProcessFile(fileInfo, Path.GetFileNameWithoutExtension(sDecodedFilesGUIDz), false, out bNeedReprocess, _ColdStorageVal, _ocrValidator, false, sArrFilesIDzFromServer[i]);
                                            }
                                            else
                                            {
                                                if (!bBlockLevel)
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(fileInfo, Path.GetFileNameWithoutExtension(sDecodedFilesGUIDz), false, out bNeedReprocess, _ColdStorageVal, _ocrValidator, false, sArrFilesIDzFromServer[i]);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Failed to copy/compress File from VSS path", LogActionStatus.Failure, LogActionType.Undefined);
                                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failure, LogActionType.Undefined);
                                            // Rethrown so the outer catch deletes the _gsxml and
                                            // releases this file's semaphore slot.
                                            throw;
                                        }

                                    }
                                    else
                                    {
                                        bool bIsCESEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                                        System.Diagnostics.Debug.Print("PRocess file with bIsCESEnabled is {0} and bBlockLevel is {1}", bIsCESEnabled, bBlockLevel);
                                        if (!bIsCESEnabled)
                                        {
                                            // The plugin reports through bNeedReprocess whether
                                            // the same file must go through the loop again.
                                            _ICompressorBackupPlugin.vProcessFile(fileInfo, Path.GetFileNameWithoutExtension(sDecodedFilesGUIDz), false, out bNeedReprocess, _ColdStorageVal,  _ocrValidator,false, sArrFilesIDzFromServer[i]);
                                        }
                                        else
                                        {
                                            if(!bBlockLevel)
                                            {
                                                _ICompressorBackupPlugin.vProcessFile(fileInfo, Path.GetFileNameWithoutExtension(sDecodedFilesGUIDz), false, out bNeedReprocess, _ColdStorageVal, _ocrValidator, false, sArrFilesIDzFromServer[i]);
                                            }
                                        }
                                    }
                                    #endregion

                                    System.Diagnostics.Debug.Print("\n\n\n****************** Processing File (Copy/Compress) to Backup Cache Finished \n******************************\n\n\n");
                                }
                                else
                                {
                                    CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sGSXML);
                                    try
                                    {
                                        // Delete failures are ignored; the descriptor is only
                                        // dropped on a best-effort basis.
                                        File.Delete(sGSXML);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            else
                            {
                                
                                System.Diagnostics.Debug.Print("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent : Move file from Temp to backup Cache");
                                // The temp name is built with ".Sgsthumb" and the cache name with
                                // ".sgsthumb".
                                string sTempPath = Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileNameWithoutExtension(sDecodedFilesGUIDz) + ".Sgsthumb");
                                string sBackupPath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sDecodedFilesGUIDz) + ".sgsthumb");
                                // When the thumbnail is already in the cache, the temp copy is
                                // left where it is.
                                if (!File.Exists(sBackupPath)) File.Move(sTempPath, sBackupPath);
                                
                            }


                            // Counting, descriptor promotion and the cache-limit wait happen only
                            // once the plugin no longer asks for reprocessing.
                            if (!bNeedReprocess)
                            {

                                try
                                {
                                    // nBackupCacheFilesCount is shared with the upload handler,
                                    // which decrements it for each successful upload.
                                    System.Threading.Interlocked.Increment(ref nBackupCacheFilesCount);
                                }
                                catch
                                {
                                }

                                if (!oSettings._DalvoniaCESConfig.CESEnabled)
                                {
                                    System.Diagnostics.Debug.Print("Move file {0} to {1} from DeDupTemp to BackupCache", sGSXML, sUploadGSXML);

                                    #region "Original code to follow"

                                    // The _gsxml is promoted to .gsxml only when the cache holds
                                    // the data file, named as sGSXML without its last extension,
                                    // and no .gsxml exists yet. In every other case the _gsxml is
                                    // deleted.
                                    if (File.Exists(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sGSXML))))
                                    {
                                        if (!File.Exists(sUploadGSXML))
                                            File.Move(sGSXML, sUploadGSXML);
                                        else
                                        {
                                            CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sGSXML);
                                            try
                                            {
                                                File.Delete(sGSXML);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            File.Delete(sGSXML);
                                        }
                                        catch
                                        {
                                        }
                                    }



                                    #endregion
                                }

                                #region "Handle BackupCacheLimit"

                                // The alert is logged once per wait, not on every 5-second round.
                                bool bTickBackupCacheAlert = true;
                                bool bUploadHandlerSeemsIdle = false;
                                // The wait ends on abort, when the event is null, when the event
                                // is signalled, when the upload thread is gone, or when upload
                                // progress has been stale for over 300 seconds. Only the last two
                                // count as a hang.
                                while (bBackupCachelimitReached(false))
                                {
                                    if (bBackupManagerAborted)
                                        break;

                                    if (bTickBackupCacheAlert)
                                    {
                                        
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ");
                                        bTickBackupCacheAlert = false;
                                    }

                                    if (eventCahcelimitReached == null)
                                        break;

                                    // The upload handler sets this event when a successful upload
                                    // brings the cache back under its limit.
                                    if (eventCahcelimitReached.WaitOne(5000))
                                    {
                                        break;
                                    }



                                    // A missing or finished upload thread can never drain the
                                    // cache, so waiting longer would not help.
                                    if (oUploadThread == null || !oUploadThread.IsAlive)
                                    {
                                        bUploadHandlerSeemsIdle = true;
                                        break;
                                    }

                                    if (oUploadOnlineHandler != null)
                                    {
                                        DateTime dtLastUpdateTime = ((Dalvonia.Upload)oUploadOnlineHandler).LastProgressUpdate;
                                        CoreStaticMembers.ologger.LogToFile("Upload last update: " + ((Dalvonia.Upload)oUploadOnlineHandler).LastProgressUpdate.ToString());
                                        // 300 seconds equals 5 minutes without an upload progress
                                        // update.
                                        if ((DateTime.Now - dtLastUpdateTime).TotalSeconds > 300)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Upload handler seems to be not running");
                                            bUploadHandlerSeemsIdle = true;
                                            break;
                                        }
                                    }


                                    CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue check");
                                }
                                if (bUploadHandlerSeemsIdle)
                                {
                                    // CheckCache, if subscribed, runs before the exception is
                                    // thrown.
                                    if (CheckCache != null)
                                        CheckCache();
                                    // The outer catch takes this exception, deletes the file's
                                    // _gsxml and releases the file's semaphore slot.
                                    throw new Exception("Backup Hang detected. Cache limit reached with no files to upload");
                                }
                                #endregion
                            }

                            #endregion
                        }
                        else
                        {
                            #region "Skip files whose dedup check failed on the server"

                            // Every error code other than FileNotFoundRemotely takes this branch.
                            string sDecodedFile = sDecodeFrom64(filesName[i]);
                            sGSXML = sDecodeFrom64(sArrFilesGUIDz[i]) + GlobalDefs.DOT_UNDERSCORE_GSXML;

                            System.Diagnostics.Debug.Print("File {0} should be skipped from backup as server failed to check its dedup !!!", filesName[i]);
                            System.Diagnostics.Debug.Print("Corresponding path is : {0}\n\n", sGSXML);

                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sDecodedFile);

                            BackupItem oItem = new BackupItem(new System.IO.FileInfo(sDecodedFile), BackupItemStatus.NotProcessed);

                            // If the path is already a key, Add throws, and the outer catch
                            // deletes the _gsxml and releases the slot.
                            DicSkippedFiles.Add(sDecodedFile, new SkippedItems(oItem, PendingReason.FailedCopy));

                            System.Diagnostics.Debug.Print(" Before Removing Entry  {0}  As we've got InternalException ", sDecodedFile);
                            System.Diagnostics.Debug.Print("BackupList Count :  {0} ", m_backupList.GetCount());

                            // Removed from the backup list so it is not treated as pending; the
                            // skipped list keeps it with reason FailedCopy.
                            m_backupList.RemoveEntry(oItem.fsiFile);

                            CoreStaticMembers.ologger.LogToFile(" After removing Entry from backup list : " + sDecodedFile);
                            System.Diagnostics.Debug.Print("After Remove . BackupList Count :  {0} ", m_backupList.GetCount());

                            #endregion
                        }

                        mrePauseEvent.WaitOne();
                        // An abort returns without releasing this file's slot and without handling
                        // the rest of the batch.
                        if (bBackupManagerAborted)
                            return;

                    } while(bBackupManagerResumed & bNeedReprocess);

                    #endregion

                    #region "Release sempaphore to allow more records to check"

                    try
                    {
                        // Releases one slot per handled file so the producer can submit more files
                        // for the dedup check. SemaphoreFullException is swallowed when the count
                        // is already at its maximum.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException) { }

                    #endregion
                }
                catch (Exception exc)
                {
                    // Deletion is only tried once a _gsxml name has been set.
                    if (sGSXML != String.Empty)
                    {
                        Console.WriteLine("--- Exception in oCheckDeDupOnlineHandler_DeDuplicationFailedEvent : {0}", exc);
                        Console.WriteLine("\n-- Dana Stack Trace:\n {0}", Environment.StackTrace);
                        
                        CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping processing the _GSXML for the file : " + sGSXML + "  Ex.message :" + exc.Message);
                        try
                        {
                            File.Delete(sGSXML);
                        }
                        catch
                        {
                        }
                    }

                    // During an abort no slot is released.
                    try
                    {
                        // A failed file frees its slot as well, as a failed hash does.
                        if (!bBackupManagerAborted)
                            oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException) { }
                }


                
            }
        }
        #endregion


        private void __IHashGeneratorPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, String sErrorMessage)
        {
            // Forwards hash plugin errors unchanged to the manager's own error event.
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        #region "UploadHandler"

        #region "Events"
        
        /// <summary>
        /// Subscribed but takes no action.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            
        }

        private void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {

            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" ENTER oUploadOnlineHandler_UploadFilesCompleteEvent :");
            System.Diagnostics.Debug.Print("\n\n******** Dalvonia.BackupManager.BackupManager.oUploadOnlineHandler_UploadFilesCompleteEvent . Received FilesName Count : {0}\n\n", filesName.Length);
            for (int i = 0; i < filesName.Length; i++)
            {
                // An abort returns at once, leaving the remaining results in the batch unhandled.
                if (bBackupManagerAborted)
                    return;

                // Upload results carry base64 names, decoded here to the local path.
                string dfPath = sDecodeFrom64(filesName[i].sFileName);

                #region "Handle Successful uploads"

                if (errorCode[i] == DalvoniaErrorCodes.Success)
                {
                    // Blocks until the backup list signals that bulk processing is done before the
                    // entry is removed.
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    #region "if Upload Succeded :"

                    m_backupList.RemoveEntry(new FileInfo(dfPath));



                    ulong flags = filesName[i].nFileFlags;
                    // Each flag is set only if its bit is set in nFileFlags; the mask test
                    // compares the AND result with the flag itself.
                    bool bIsAVersionedFile = ((flags & (ulong)FileFlags.FlagsNumbers.FILE_IS_VERSIONED) == (ulong)FileFlags.FlagsNumbers.FILE_IS_VERSIONED);
                    bool bIsNonContinuousDeltaFile = ((flags & (ulong)FileFlags.FlagsNumbers.DELTA_IS_NONE_CONTINUOUS) == (ulong)FileFlags.FlagsNumbers.DELTA_IS_NONE_CONTINUOUS);
                    bool bIsHybridBackupLost = ((flags & (ulong)FileFlags.FlagsNumbers.HYBRIDBACKUP_LOST) == (ulong)FileFlags.FlagsNumbers.HYBRIDBACKUP_LOST);

                    // Update the versioning to reflect the uploaded file
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // lModificationDate is read as a UTC Windows file time.
                        CoreStaticMembers.oVersioningManager.AddItem(dfPath, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                      
                        CoreStaticMembers.ologger.LogToFile(" Upload Succeded :" + dfPath + "   ErrorCode : " + errorCode[i]);
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }
                    nUploadedCountPerBackupRun = nUploadedCountPerBackupRun + 1;
                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        // Progress is the uploaded count over the populated count as a percentage;
                        // for example 30 of 120 gives 25. At exactly 100 both counters reset for
                        // the next run.
                        dTotalProgress = (((double)nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100);

                        if (dTotalProgress == 100)
                        {
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }
                    }

                    try
                    {

                        // A negative cache size is clamped to zero before the cached-file count is
                        // decremented.
                        if (lBackupCacheSize < 0)
                            System.Threading.Interlocked.Exchange(ref lBackupCacheSize, 0);
                        System.Threading.Interlocked.Decrement(ref nBackupCacheFilesCount);
                    }
                    catch { }


                    _filesReportManager.AddFile(dfPath, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);

                    // Wakes the dedup handler that is waiting in its cache-limit loop, but only
                    // when the cache is now under the limit.
                    if (!bBackupCachelimitReached(false))
                        eventCahcelimitReached.Set();

                    // With hybrid backup enabled, every successful upload is passed to
                    // ApplyHybridBackup.
                    if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
                    {
                        //if uploaded => we have a backup
                        ApplyHybridBackup(filesName[i], dfPath, bIsAVersionedFile,false,true,"");
                    }

                    // an uploaded continuous versioned file no longer needs its delta residues
                    if (bIsAVersionedFile && !bIsNonContinuousDeltaFile)
                    {
                        // When the hybrid backup is flagged as lost, the delta residues are kept.
                        if (!bIsHybridBackupLost)
                        {
                            xdeltaManager xdm = new xdeltaManager();
                            xdm.RemoveDeltaResidues(dfPath, true);
                        }
                    }
                    #endregion
                }

                #endregion
                else
                {
                    

                    #region "Logging Name - Code - Stacktrace "
                    CoreStaticMembers.ologger.LogToFile(" Upload Failed :" + dfPath + "   ErrorCode : " + errorCode[i]);
                    #endregion

                    #region "ErrorCode : 4036. File Not Found in Backup due to Attachment Sync, Deleting File as we do not have Local File here"

                    // For this code the cached descriptors are deleted from the DeDupTemp folder,
                    // and both the .gsxml and ._gsxml forms from the backup cache. Each name is
                    // the path hash plus the original extension.
                    if (errorCode[i] == DalvoniaErrorCodes.FileNotFoundInBackup)
                    {
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, HashGenerator.sComputeHashForString(dfPath) + System.IO.Path.GetExtension(dfPath) + ".gsxml"));
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(dfPath) + System.IO.Path.GetExtension(dfPath) + ".gsxml"));
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(dfPath) + System.IO.Path.GetExtension(dfPath) + "._gsxml"));
                        
                        // A local file that still exists is queued again with reason FailedUpload;
                        // a file that no longer exists is removed from the backup list.
                        if (File.Exists(dfPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + dfPath);

                            BackupItem oItem = new BackupItem(new System.IO.FileInfo(dfPath), BackupItemStatus.NotProcessed);

                            // The indexer replaces any existing entry, so a path already on the
                            // skipped list does not throw here.
                            DicSkippedFiles[dfPath] = new SkippedItems(oItem, PendingReason.FailedUpload);

                            m_backupList.AddEntry(oItem.fsiFile, false, PendingReason.FailedUpload);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new System.IO.FileInfo(dfPath));//<< added to remove deleted files from list
                        }
                    }

                    #endregion

                    #region "Adding file to Skiplist and Backup retry list "

                    else if (!DicSkippedFiles.ContainsKey(dfPath))
                    {
                        // Only paths not yet on the skipped list get here, which keeps the Add
                        // below from hitting a duplicate key.
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + dfPath);

                        if (File.Exists(dfPath)) //<< added to remove deleted files from list, most probably dealing with a recently deleted file
                        {

                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + dfPath);

                            BackupItem oItem = new BackupItem(new System.IO.FileInfo(dfPath), BackupItemStatus.NotProcessed);

                            // The file is added to the skipped list and also re-added to the
                            // backup list, so it is retried with reason FailedUpload.
                            DicSkippedFiles.Add(dfPath, new SkippedItems(oItem, PendingReason.FailedUpload));


                            m_backupList.AddEntry(oItem.fsiFile, false, PendingReason.FailedUpload);

                            CoreStaticMembers.ologger.LogToFile(" Sucess Adding to SkipList File ::: " + dfPath);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new System.IO.FileInfo(dfPath));//<< added to remove deleted files from list, most probably dealing with a recently deleted file
                        }
                    }
                    #endregion
                }
            }
            System.Diagnostics.Debug.Print("\n\n******** Dalvonia.BackupManager.BackupManager.oUploadOnlineHandler_UploadFilesCompleteEvent . Exit after looping over all Files \n\n");
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(" EXIT oUploadOnlineHandler_UploadFilesCompleteEvent : ");

        }


        #endregion


        #endregion
        #endregion


        #region HybridBackup

        public bool ShouldFileBeReIndexedInHybrid(LanreNor.VersioningInfo backedUpInfo, string originalLocation)
        {

            //check file exist
            // check file has same size and modified date
            // dont check hash value for performance issue

            if (File.Exists(originalLocation))
            {
                FileInfo tempInfo = new FileInfo(originalLocation);

                // Size and UTC modification time must both match the backed-up version; no hash is
                // compared.
                if (tempInfo.LastWriteTimeUtc == backedUpInfo.m_ModDate && tempInfo.Length == backedUpInfo.m_llSize)
                {
                    return true;
                }
            }
            return false;
        }

        private void ReindexProgress(long CountSoFar, long SizeSoFar, long totalFiles, long totalSize, bool force = false)
        {
            if (HybridReindexProgressEvent != null)
            {

                // Each ratio is taken against the run totals and is zero when its total is zero,
                // which avoids dividing by zero.
                double dblPercentSize = this._totalReindexSize > 0 ? (((double)SizeSoFar / (double)this._totalReindexSize) * 100) : 0;
                double dblPercentCount = this._totalReIndexCount > 0 ? (((double)CountSoFar / (double)this._totalReIndexCount) * 100) : 0;

                // Size carries 80% of the weight and count 20%. For example 50% of the size and
                // 25% of the count give 40 + 5 = 45.
                int nTotalProgress = (int)((dblPercentSize * 0.8f) + (dblPercentCount * 0.2f));

                // A computed 0 with some work done is shown as 1, and a value above 100 is capped
                // at 99.
                if (nTotalProgress == 0 && (SizeSoFar > 0 || CountSoFar > 0)) nTotalProgress = 1;
                else if (nTotalProgress > 100) nTotalProgress = 99;

                // Sends at most one update every 500 ms; MinValue forces the first update through.
                if (lastReIndexProgressSent + new TimeSpan(0, 0, 0, 0, 500) < DateTime.Now || lastReIndexProgressSent == DateTime.MinValue)
                {
                    // BeginInvoke raises the event asynchronously, so slow subscribers do not
                    // block re-indexing.
                    HybridReindexProgressEvent.BeginInvoke(nTotalProgress,totalFiles,totalSize,null,null);
                    lastReIndexProgressSent = DateTime.Now;

                }
            }
        }

        private bool IsHybridReindexingAborted()
        {
            if (this.AbortHybridReIndexEvent != null)
            {
                // WaitOne(0) tests the event without blocking.
                return AbortHybridReIndexEvent.WaitOne(0);
            }

            return false;
        }

        /// <summary>
        /// Has no effect when no re-index is running, because the event only exists during
        /// StartHybridReIndex.
        /// </summary>
        public void AbortHybridReIndexing()
        {
            if (this.AbortHybridReIndexEvent != null)
            {
                this.AbortHybridReIndexEvent.Set();
            }
            else return;
        }

        public void StartHybridReIndex()
        {

            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Init Hybrid Re-Index");
            // The event and counters are set up before ReIndexHybridBackup starts, which relies on
            // them for abort checks and progress.
            this._bHybridReIndexStarted = true;
            this.AbortHybridReIndexEvent = new ManualResetEvent(false);
            lastReIndexProgressSent = DateTime.MinValue;
            #region Init params
            _totalReIndexCount = 0;
            _totalReindexSize = 0;
            _totalReindexSizeProcessed = 0;
            _totalReindexCountProcessed = 0;
            #endregion

            this.ReIndexHybridBackup();
            // Once the run ends the event is cleared, so a later AbortHybridReIndexing does
            // nothing.
            this.AbortHybridReIndexEvent = null;
            this._bHybridReIndexStarted = false;
        }
        #endregion
    }
}
