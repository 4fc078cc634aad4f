/*
 * Stops, aborts and resumes the backup pipeline, and pulls single files out of it. Stop has two
 * modes. A soft stop pauses the online handlers and plugins so that vResumeOnlineHandlers can
 * continue them later. A hard stop dumps the pending list, stops the timers, aborts the handlers
 * and drops the backup list, the watcher and the versioning manager. vAbrotFile removes given
 * files from every stage and deletes their temporary and cache copies. timerLockObject serialises
 * the thread resets, VssInstanceLock guards snapshot disposal, and the background-worker handlers
 * run DoBackup and report its outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Timers;
using JalteTra;
using Ionic.Zip;
using Platforms.VSSManager;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using Dalvonia.HybridBackup;
using Dalvonia.xDeltaManager;
using LanreNor;
using DordeLix;

namespace Dalvonia.BackupManager
{
   partial class BackupManager
   {
      /// <summary>
      /// Resumes work after a soft Stop. The upload handler is touched only when CES is disabled:
      /// it is resumed in place, or, when bResumeFromCSE is true, a new upload thread is started
      /// instead. Every other handler that exists is resumed on its own.
      /// </summary>
      public void vResumeOnlineHandlers(bool bResumeFromCSE = false)
      {
         CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... BEGIN ", LogActionStatus.PERF, LogActionType.INFO);

         // The CES flag is read once here. When it is true, the upload handler is left exactly as
         // Stop left it.
         bool bCSEnable = oSettings._DalvoniaCESConfig.CESEnabled;
         if (oUploadOnlineHandler != null)
         {
            if (bCSEnable)
            {
            }
            else
            {
               if (!bResumeFromCSE)
               {
                  oUploadOnlineHandler.vResume();
               }
               else
               {
                  CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ...... vResumeOnlineHandlers", LogActionStatus.PERF, LogActionType.START);
                  vStartOnlineManagerUploadThread();
               }
            }
         }

         // Handlers that were never created are null and are skipped, so resuming a partly built
         // manager does not throw.
         if (oCheckDeDupOnlineHandler != null)      oCheckDeDupOnlineHandler.vResume();
         if (oRenameOnlineHandler != null)          oRenameOnlineHandler.vResume();
         if (oPurgeOnlineHandler != null)           oPurgeOnlineHandler.vResume();
         if (oRemoveOnlineHandler != null)          oRemoveOnlineHandler.vResume();
         if (oThumbsUploadOnlineHandler != null)    oThumbsUploadOnlineHandler.vResume();

         CoreStaticMembers.ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... END ", LogActionStatus.PERF, LogActionType.INFO);
      }
      /// <summary>
      /// Holding timerLockObject keeps this restart from interleaving with ResetnewfolderThread,
      /// ResetOnlineThreads or anything else that takes the same lock. The old dedup thread is not
      /// aborted here; a new one is only started.
      /// </summary>
      public void ResetDedupThread()
      {
         CoreStaticMembers.ologger.LogToFile("Entering reset lock");
         lock (timerLockObject)
         {
            CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetDedupThread ", LogActionStatus.PERF, LogActionType.INFO);

            CoreStaticMembers.ologger.LogToFile("STARTING CheckDeDup INSTANCE .... ResetOnlineThreads", LogActionStatus.PERF, LogActionType.INFO);
            vStartOnlineManagerCheckDeDupThread();

            CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetDedupThread ", LogActionStatus.PERF, LogActionType.INFO);
         }
      }
      /// <summary>
      /// Works the same way as ResetDedupThread but restarts the newfolder thread under the same
      /// lock.
      /// </summary>
      public void ResetnewfolderThread()
      {
         CoreStaticMembers.ologger.LogToFile("Entering reset lock");
         lock (timerLockObject)
         {
            CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetnewfolderThread ", LogActionStatus.PERF, LogActionType.INFO);

            CoreStaticMembers.ologger.LogToFile("STARTING newfolder INSTANCE .... ResetOnlineThreads", LogActionStatus.PERF, LogActionType.INFO);
            vStartOnlineManagernewfolderThread();

            CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetnewfolderThread ", LogActionStatus.PERF, LogActionType.INFO);
         }
      }

      /// <summary>
      /// Under timerLockObject, this flags a dedup check and, if an upload handler exists, replaces
      /// the upload thread. It waits, asks the handler to stop through vAbrot, forcibly aborts the
      /// thread, then starts a fresh one. The handler's own abort comes first so that the upload
      /// can wind down before Thread.Abort interrupts it.
      /// </summary>
      public void ResetOnlineThreads()
      {
         CoreStaticMembers.ologger.LogToFile("Entering reset lock");
         lock (timerLockObject)
         {
            CoreStaticMembers.ologger.LogToFile(" ENTER LOCKED ResetOnlineThreads ", LogActionStatus.PERF, LogActionType.INFO);

            // This flag is raised even when there is no upload handler, so the next dedup pass
            // runs either way.
            bRunCheckDeDupNow = true;
            if (oUploadOnlineHandler != null)
            {
               // The caller still holds timerLockObject while it sleeps, so any other reset waits
               // at least these 500 ms as well.
               System.Threading.Thread.Sleep(500);

               CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... ResetOnlineThreads", LogActionStatus.PERF, LogActionType.INFO);
               oUploadOnlineHandler.vAbrot();
               CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... ResetOnlineThreads", LogActionStatus.PERF, LogActionType.INFO);
               // Thread.Abort can throw, for example on a thread that is in the wrong state. The
               // exception is swallowed so that a replacement upload thread is started regardless.
               if (oUploadThread != null)
               {
                  try
                  {
                     oUploadThread.Abort();
                  }
                  catch (Exception)
                  {
                  }
               }

               CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE .... ResetOnlineThreads", LogActionStatus.PERF, LogActionType.INFO);
               vStartOnlineManagerUploadThread();
            }
         }
         CoreStaticMembers.ologger.LogToFile(" END LOCKED ResetOnlineThreads ", LogActionStatus.PERF, LogActionType.INFO);
      }
      public void AbortVSS()
      {
      }

      /// <summary>
      /// Persists m_backupList through DumpToDisk. A failure is only logged, so Stop carries on,
      /// and a null list does nothing.
      /// </summary>
      public void DumpPendingFiles()
      {
         if (m_backupList != null)
         {
            if (!m_backupList.DumpToDisk())
            {
               CoreStaticMembers.ologger.LogError("Failed dumping backup list to disk");
            }
         }
      }

      /// <summary>
      /// With bSoftAbort set, the pipeline is paused and the backup list is kept for a later
      /// resume. Otherwise everything is torn down and m_backupList and the versioning manager are
      /// set to null. bStopFromCSE matters only on the soft path, where it decides whether the
      /// upload is aborted and the cache folder cleared.
      /// </summary>
      public void Stop(bool bSoftAbort=false, bool bStopFromCSE = false)
      {
         CoreStaticMembers.ologger.LogToFile("Stop Backup");
         // The full stack trace is logged so that the log shows which caller asked for the stop.
         CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
         CoreStaticMembers.ologger.LogToFile("Soft Abort: " + bSoftAbort.ToString());
         if (bSoftAbort)
         {
            // Soft path. mrePauseEvent is reset here, and the hard path sets it again as its last
            // step.
            bProcessingStarted = false;
            if (mrePauseEvent != null) mrePauseEvent.Reset();
            AbortBackgroundWorker();

            // The hard path clears this flag again and sets the aborted flags instead, so at most
            // one of the two modes is reported.
            bBackupManagerSoftAbortedStatus = true;
            bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
            CoreStaticMembers.ologger.LogToFile("OnlineHandlerSet: " + (oUploadOnlineHandler != null).ToString());
            if (oUploadOnlineHandler != null)
            {
               // With CES on, the upload is aborted outright unless the stop came from CES itself.
               // Without CES it is only paused, which matches vResumeOnlineHandlers resuming it in
               // that case.
               if (bCSEEnabled)
               {
                  if (!bStopFromCSE)
                  {
                     CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... BackupManager Stop", LogActionStatus.PERF, LogActionType.INFO);
                     oUploadOnlineHandler.vAbrot();
                     CoreStaticMembers.ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... BackupManager Stop", LogActionStatus.PERF, LogActionType.INFO);
                     if (oUploadThread != null)
                     {
                        try
                        {
                           oUploadThread.Abort();
                        }
                        catch (Exception)
                        {
                        }
                     }
                  }
               }
               else
               {
                  CoreStaticMembers.ologger.LogToFile("Pausing online handler");
                  oUploadOnlineHandler.vPause();
               }
            }
            // The remaining handlers and both plugins are paused, not aborted, so their state
            // survives for vResumeOnlineHandlers.
            if (oCheckDeDupOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
               oCheckDeDupOnlineHandler.vPause();
            }
            if (oPurgeOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Pausing purge handler");
               oPurgeOnlineHandler.vPause();
            }
            if (oThumbsUploadOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Pausing thumbs handler");
               oThumbsUploadOnlineHandler.vPause();
            }
            if (oRenameOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Pausing rename handler");
               oRenameOnlineHandler.vPause();
            }

            if (_ICompressorBackupPlugin != null)
            {
               CoreStaticMembers.ologger.LogToFile("Pausing compressor handler");
               _ICompressorBackupPlugin.vPause();
            }
            if (_IHashGeneratorPlugin != null)
            {
               CoreStaticMembers.ologger.LogToFile("Pausing Hash generator handler");
               _IHashGeneratorPlugin.vPause();
            }

            // Even a soft stop tears down the xDelta operations, the VSS snapshot and the hybrid
            // DB. The snapshot is disposed under VssInstanceLock so that disposal cannot overlap
            // other code holding that lock.
            CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.PERF, LogActionType.INFO);
           if (_BlManager != null) _BlManager.AbortXDeltaOPs();
            AbortVSS();
            lock (VssInstanceLock)
            {
               if (_VSSManager != null) _VSSManager.DisposeSnapshot();
            }
            // _hybridDB is set to null whenever DisconnectDB returns without throwing, whatever it
            // returns. On an exception the field keeps its value and the error is only logged.
            if (_hybridDB != null)
            {
               try
               {
                  _hybridDB.DisconnectDB();
                  _hybridDB = null;
               }
               catch(Exception ce)
               {
                  CoreStaticMembers.ologger.LogException("Excpetion disconnecting Hybrid DB", ce);
               }
            }
            CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.PERF, LogActionType.INFO);
            
            // Cache cleanup runs only with CES on, when the stop does not come from CES and a
            // cache directory is configured. Every file in the folder is deleted. For .gsxml
            // files, the source path is read back and its backup entry is reset to NotProcessed so
            // that it is picked up again.
            if (bCSEEnabled)
            {
               if(!bStopFromCSE && !String.IsNullOrEmpty(oSettings._DalvoniaPaths.BackupCacheDirectory))
               {
                  string[] fileEntries = Directory.GetFiles(oSettings._DalvoniaPaths.BackupCacheDirectory);
                  foreach (string sCurrFileName in fileEntries)
                  {
                     try
                     {
                        // A failed delete is ignored, and the extension check and entry reset
                        // still run for that file.
                        try
                        {
                           File.Delete(sCurrFileName);
                        }
                        catch
                        { 
                        
                        }
                        string sExtn = Path.GetExtension(sCurrFileName);

                        // The comparison is ordinal and case-sensitive: "x.gsxml" matches, but
                        // "x.GSXML" gives ".GSXML" and is skipped.
                        if (sExtn == ".gsxml")
                        {
                           string sFilePath = string.Empty;
                           sFilePath = sGetFilePathFromGSXMl(sCurrFileName);
                           // An empty result means no path was extracted, so no entry is touched.
                           if (sFilePath != string.Empty)
                           {
                              m_backupList.GetEntry(sFilePath, false).enumFileStatus = BackupItemStatus.NotProcessed;
                           }
                        }
                     }
                     catch (Exception)
                     {
                        CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... Exception while deleting file from backupcache : File Name " + sCurrFileName, LogActionStatus.PERF, LogActionType.INFO);
                     }
                  }
               }
            }
         }
         else
         {
            // Hard path. Pending files are dumped first, while m_backupList still exists; it is
            // terminated and set to null near the end.
            bProcessingStarted = false;
            CoreStaticMembers.ologger.LogToFile("Dump Pending files Start");
            DumpPendingFiles();
            CoreStaticMembers.ologger.LogToFile("Dump Pending files END");
            // Setting this event releases anything waiting for the backup cache to drop below its
            // limit, so that it can see the stop.
            if (eventCahcelimitReached != null)
            {
               CoreStaticMembers.ologger.LogToFile("Set event cache limit Start");
               eventCahcelimitReached.Set();
               CoreStaticMembers.ologger.LogToFile("Set event cache limit END");
            }

            // The UI status timer is both stopped and set to null. The delete, rename, dedup and
            // archive timers below are only stopped and keep their objects.
            if (oSendUIStatus != null)
            {
               CoreStaticMembers.ologger.LogToFile("Stop UI STATUS TIMER Start");
               oSendUIStatus.Stop();
               oSendUIStatus = null;
               CoreStaticMembers.ologger.LogToFile("Stop UI STATUS TIMER END");
            }
            if (oOnlineDeleteTimer != null)
            {
               CoreStaticMembers.ologger.LogToFile("Stop Delete Timer");
               oOnlineDeleteTimer.Stop();
            }
            if (oOnlineRenameTimer != null)
            {
               CoreStaticMembers.ologger.LogToFile("Stop Rename Timer");
               oOnlineRenameTimer.Stop();
            }
            if (oFilesPopulator != null)
            {
               CoreStaticMembers.ologger.LogToFile("Cancel Files populator");
               oFilesPopulator.Cancel();
               // A cancelled scan raises no completion, which would clear this flag.
               bScanningStarted = false;
            }
            if (oGlobalDeDupTimer != null)
            {
               CoreStaticMembers.ologger.LogToFile("Stop Dedup Timer");
               oGlobalDeDupTimer.Stop();
            }
            if (CheckUploadArchiveTimer != null)
            {
               CoreStaticMembers.ologger.LogToFile("Stop Archive Upload Timer");
               CheckUploadArchiveTimer.Stop();
            }
            if (_backupArchiveManager != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Archive backup");
               _backupArchiveManager.AbortArchive();
            }

            // This runs before bBackupManagerAborted is set below. So eventRunBackupNow is
            // signalled and vStartOnlineSyncThread can still start the sync thread, unless an
            // earlier Stop already set the flag.
            RunBackup();

            // These flags mark a hard abort. The soft flag is cleared so that a soft stop followed
            // by a hard stop ends in the aborted state only.
            bBackupManagerAbortedStatus = true;
            bBackupManagerSoftAbortedStatus = false;
            bBackupManagerAborted = true;
            // The upload handler is asked to stop through vAbrot before its thread is aborted.
            // Exceptions from Thread.Abort are swallowed.
            if (oUploadOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Upload handler");
               oUploadOnlineHandler.vAbrot();
               CoreStaticMembers.ologger.LogToFile("Abort Upload handler -- DONE");
               try
               {
                  CoreStaticMembers.ologger.LogToFile("Abort Upload thread");
                  
                  oUploadThread.Abort();
                  CoreStaticMembers.ologger.LogToFile("Abort Upload thread -- DONE");
               }
               catch (Exception)
               {
               }
            }
            // On this path the dedup, purge and rename handlers are aborted rather than paused.
            // The thumbs handler, which the soft path pauses, is not touched here.
            if (oCheckDeDupOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Check Dedup");
               oCheckDeDupOnlineHandler.vAbrot();
               CoreStaticMembers.ologger.LogToFile("Abort Check Dedup -- DONE");
            }
            if (oPurgeOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Purge");
               oPurgeOnlineHandler.vAbrot();
               CoreStaticMembers.ologger.LogToFile("Abort Purge -- DONE");
            }
            if (oRenameOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Online rename");
               oRenameOnlineHandler.vAbrot();
               CoreStaticMembers.ologger.LogToFile("Abort Online rename -- DONE");
            }
            // The compressor and hash plugins are only paused even on a hard stop; no abort call
            // is made on them.
            if (_ICompressorBackupPlugin != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Compressor");
               _ICompressorBackupPlugin.vPause();
               CoreStaticMembers.ologger.LogToFile("Abort Compressor -- DONE");
            }
            if (_IHashGeneratorPlugin != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Hash generator");
               _IHashGeneratorPlugin.vPause();
               CoreStaticMembers.ologger.LogToFile("Abort Hash generator -- DONE");
            }
            // The watcher restart timer is stopped and set to null together with the watcher, so
            // the stopped watcher's restart timer no longer runs.
            if (oWatcher != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Watcher");
               oWatcher.vStopWatcher();

               if (oCheckRestartWatcherTimer !=null)
               {
                  oCheckRestartWatcherTimer.Stop();
                  oCheckRestartWatcherTimer = null;
               }
               CoreStaticMembers.ologger.LogToFile("Abort Watcher -- DONE");
            }
            // The versioning manager lives in CoreStaticMembers, so terminating it and setting it
            // to null affects every user of that shared member.
            if (CoreStaticMembers.oVersioningManager != null)
            {
               CoreStaticMembers.ologger.LogToFile("Abort Versioning manager");
               CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
               CoreStaticMembers.oVersioningManager = null;
               CoreStaticMembers.ologger.LogToFile("Abort Versioning manager -- DONE");
            }
            if (oFilesPopulator != null) oFilesPopulator.nPopulatedCount = 0;
            oDeDupTempLimitSemaphore.Close();
				
				// This repeats the soft path's xDelta, VSS and hybrid DB teardown. Here _hybridDB
				// is set to null only when DisconnectDB returns true.
				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.PERF, LogActionType.INFO);
           if (_BlManager != null) _BlManager.AbortXDeltaOPs();
            AbortVSS();
            lock (VssInstanceLock)
            {
               if (_VSSManager != null) _VSSManager.DisposeSnapshot();
            }
            if (_hybridDB != null && _hybridDB.DisconnectDB()) _hybridDB = null;
				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.PERF, LogActionType.INFO);
            
            // Setting the populator's pause event keeps a paused scan from staying blocked after
            // it has been cancelled. Any exception here is ignored.
            try
            {
               if (oFilesPopulator != null) oFilesPopulator.MrePauseEvent.Set();
            }
            catch {}
            try
            {
               AbortBackgroundWorker();
            }
            catch (Exception)
            {

            }

            // Debug.Print compiles only into debug builds. The list is terminated and set to null
            // after the dump that opened the hard path.
            if (m_backupList != null)
            {
               System.Diagnostics.Debug.Print("BackupManager.Stop ==> Terminate and Nullify m_backupList..\n{0}\n\n", Environment.StackTrace);
               m_backupList.Terminate();
               m_backupList = null;
            }
            // Setting this last releases anything left blocked by an earlier soft stop's Reset.
            if (mrePauseEvent != null) mrePauseEvent.Set();
         }
      }

      /// <summary>
      /// Removes each path from the pipeline. For every file it aborts the file in the hash and
      /// compressor plugins, deletes its temp _gsxml files, updates the overlay or versioning
      /// entry, drops it from DicSkippedFiles, adjusts the cache counters and may release the
      /// cache-limit wait. Errors are logged per file and the loop goes on. After the loop, the
      /// upload handler and the watcher are told and the temp copies are deleted, all with dedup
      /// paused.
      /// </summary>
      public void vAbrotFile(List<string> lstFilePath, bool bExcludeFromWatcher)
      {
         CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... BEGIN REMOVE FILES ", LogActionStatus.PERF, LogActionType.INFO);
         // When excluding, every path is removed from the versioning manager in one call before
         // the loop.
         if(bExcludeFromWatcher) CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstFilePath);
         foreach (string sFilePath in lstFilePath)
         {
            try
            {
               _IHashGeneratorPlugin.vAbortFile(sFilePath);
               _ICompressorBackupPlugin.vAbortFile(sFilePath);
               try
               {
                // The temp names are built as the hash of the full source path plus its original
                // extension plus a suffix from GlobalDefs.
                File.Delete(oSettings._DalvoniaPaths.DeDupTempFolderPath + HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath) + GlobalDefs.DOT_UNDERSCORE_GSXML);
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + sFilePath, LogActionStatus.PERF, LogActionType.INFO);
               }
               try
               {
                  File.Delete(oSettings._DalvoniaPaths.FoldersTempFolderPath + HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath) + GlobalDefs.DOT_UNDERSCORE_GSXML);
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + sFilePath, LogActionStatus.PERF, LogActionType.INFO);
               }
               // Excluded files get their overlay status deleted. Files that stay watched get
               // their versioning entry force-updated instead.
               if (bExcludeFromWatcher)
               {
                  if (CoreStaticMembers.oIconOverlayhandler != null)
                  {
                     CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(sFilePath);
                  }
               }
               else
               {
                  CoreStaticMembers.oVersioningManager.ForceUpdateManualWatchEntry(sFilePath);
               }
               // DicSkippedFiles is shared, so it is locked for the check and remove.
               lock (DicSkippedFiles)
               {
                  if (DicSkippedFiles.ContainsKey(sFilePath))
                     DicSkippedFiles.Remove(sFilePath);
               }
               // A negative lBackupCacheSize is clamped to 0, for example -4096 becomes 0. The
               // file count drops by one atomically, for example 3 becomes 2. The size is not
               // reduced by this file's size here.
               try
               {
                  if (lBackupCacheSize < 0)
                     System.Threading.Interlocked.Exchange(ref lBackupCacheSize, 0);
                  System.Threading.Interlocked.Decrement(ref nBackupCacheFilesCount);
               }
               catch
               {

               }

               // This runs once per file, so as soon as the cache is back under its limit, the
               // waiters on eventCahcelimitReached are released.
               if (!bBackupCachelimitReached(false))
                  eventCahcelimitReached.Set();
            }
            catch (Exception ex)
            {
               CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :  " + sFilePath + " Exc Message :::  " + ex.Message, LogActionStatus.PERF, LogActionType.INFO);
            }
         }
         CoreStaticMembers.ologger.LogToFile("BackupManager :::  vAbrotFile.... END REMOVE FILES ", LogActionStatus.PERF, LogActionType.INFO);
         try
         {
            // Dedup is paused while the upload handler drops the files and the copies are deleted.
            // The matching vResume at the end sits outside every try, so it runs even if these
            // steps throw.
            if (oCheckDeDupOnlineHandler != null)
            {
               CoreStaticMembers.ologger.LogToFile("Pausing dedup handler");
               oCheckDeDupOnlineHandler.vPause();
            }
            if (oUploadOnlineHandler != null) oUploadOnlineHandler.vAbortFile(lstFilePath);
            if (bExcludeFromWatcher && oWatcher != null)
            {
               CoreStaticMembers.ologger.LogToFile("DordeLix :::  vAddExcludeFileFilter.... BEGIN REMOVE FILES ", LogActionStatus.PERF, LogActionType.INFO);
               // Adding the paths as exclude filters keeps the watcher from queueing the same
               // files again.
               oWatcher.vAddExcludeFileFilter(lstFilePath);
               CoreStaticMembers.ologger.LogToFile("DordeLix :::  vAddExcludeFileFilter.... END REMOVE FILES ", LogActionStatus.PERF, LogActionType.INFO);
            }
         }
         catch (Exception ex)
         {
            CoreStaticMembers.ologger.LogToFile(" ---  Remove File : Exception  :    Exc Message :::  " + ex.Message, LogActionStatus.PERF, LogActionType.INFO);
         }
         // The cache and temp copies use the same hash-plus-extension name as the _gsxml files
         // above. The cache copy takes DOT_GSXML, and the temp copies take no extra suffix.
         try
         {
            foreach (string sFilePath in lstFilePath)
            {
               try
               {
                  File.Delete(oSettings._DalvoniaPaths.BackupCacheDirectory + HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath) + GlobalDefs.DOT_GSXML);
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the GSXML for the file  :  " + sFilePath, LogActionStatus.PERF, LogActionType.INFO);
               }
               try
               {
                  File.Delete(oSettings._DalvoniaPaths.DeDupTempFolderPath + HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath));
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + sFilePath, LogActionStatus.PERF, LogActionType.INFO);
               }
               try
               {
                  File.Delete(oSettings._DalvoniaPaths.FoldersTempFolderPath + HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath));
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + sFilePath, LogActionStatus.PERF, LogActionType.INFO);
               }
            }
         }
         catch (Exception)
         {
         }

         if (oCheckDeDupOnlineHandler != null)      oCheckDeDupOnlineHandler.vResume();
      }
      /// <summary>
      /// new CultureInfo(string.Empty) is the invariant culture, so on this worker thread
      /// formatting and parsing inside DoBackup do not depend on the machine's locale.
      /// </summary>
      private void OnBackupManager_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
      {
         System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
         DoBackup();
      }
      /// <summary>
      /// e.Error is set when DoBackup threw. The error is logged with its inner exception, or a
      /// placeholder when there is none, and reported through BackupManagerErrorOcurredEvent.
      /// bBackupManagerCompleted is set after both success and failure.
      /// </summary>
      private void OnBackupManager_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
      {
         if (e.Error != null)
         {
            CoreStaticMembers.ologger.LogException("Error running backup: " + e.Error.Message + "\n" + e.Error.StackTrace, e.Error.InnerException ?? new Exception("No Exception found"));
            BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.BACKUPMANAGER_FAILED_BACKUP_PROCESSING, e.Error.Message);
         }
         bBackupManagerCompleted = true;
         CoreStaticMembers.ologger.LogToFile("**************** Consumed   **************** ::: " + nConsumedFilesCount, LogActionStatus.PERF, LogActionType.INFO);
      }


      /// <summary>
      /// Does nothing until eventRunBackupNow exists. Otherwise it signals the event and asks for a
      /// backup-date sync.
      /// </summary>
      public void RunBackup()
      {
         if (eventRunBackupNow != null)
         {
            eventRunBackupNow.Set();
            vStartOnlineSyncThread();
         }
      }
      /// <summary>
      /// Only one sync thread at a time. No new thread is started after a hard abort, or while the
      /// previous one is still alive.
      /// </summary>
      private void vStartOnlineSyncThread()
      {
         if (bBackupManagerAborted) return;
         if (_SyncBackupThread != null && _SyncBackupThread.IsAlive)
            return;
         _SyncBackupThread = new System.Threading.Thread(vCallOnlineBackupSync);
         _SyncBackupThread.Start();
      }

      /// <summary>
      /// Runs on the sync thread. Each call builds a new UpdateBackupDate, wires its completion and
      /// error events, loads the machine info from disk and sends it. The outcome arrives only
      /// through the two handlers below, and a failure to start is just logged.
      /// </summary>
      private void vCallOnlineBackupSync()
      {
         try
         {
            oUpdateBackupDate = new UpdateBackupDate();
            oUpdateBackupDate.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oSyncBackup_OnlineHandlerActionCompleteEvent);
            oUpdateBackupDate.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oSyncBackup_OnlineHandlerErrorEvent);
            MachineInfo oMachineInfo = new MachineInfo();
            oMachineInfo.bloadMachineInfoFromDisk();
            oUpdateBackupDate.vSendOnlineHandlerRequest(oMachineInfo);
         }
         catch (Exception ex)
         {
            CoreStaticMembers.ologger.LogToFile("Exception while trying to start UpdateBackupDate instance ... Ex.Message " + ex.Message, LogActionStatus.PERF, LogActionType.START);
         }
      }

      /// <summary>
      /// The failure is only logged; no retry or status change follows.
      /// </summary>
      private void oSyncBackup_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
      {
         CoreStaticMembers.ologger.LogError("UpdateBackupDate Failed with error: " + enumErrorCode);
      }

      /// <summary>
      /// Success is only logged.
      /// </summary>
      private void oSyncBackup_OnlineHandlerActionCompleteEvent(string sXMLResponse)
      {
         CoreStaticMembers.ologger.LogToFile("UpdateBackupDate Success");
      }
   }
}
