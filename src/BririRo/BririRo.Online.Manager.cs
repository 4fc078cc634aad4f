/*
 * Runs two background actions: a new-folder pass that sends queued OnlineFile entries to an online
 * handler object in batches of up to 50 and reports the files it marks as duplicates back over the
 * pipe, and a download-from-link pass that keeps retrying queued downloads with a cycling wait.
 * vProcessnewfolderAction drives the handler, and the handler's NewFolderCheck event lands in
 * onlinenewfolder_NewFolderCheck, which builds completion XML and removes handled entries from
 * lstActionFiles and lstFilesToBeCheckedForDeDuplication. Both passes block on ResumeSignal
 * between steps so a pause can hold them, and the new-folder pass also reads bAbort,
 * bOnlineErrorOccured and bOperationPaused. GetRemoteFileSize, AddRangeHeaderHack and GetWaitTime
 * are HTTP and retry helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Dalvonia;
using System.Diagnostics;
using LanreNor;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Timeline.Online;
using System.Net;
using System.Security.Cryptography;
using JalteTra;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Globalization;

namespace BririRo
{
    /// <summary>
    /// This manager is Responsible to Process the Files Recieved from Process Online and as entered by the User
    /// </summary>
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region NewFolder related methods

        /// <summary>
        /// Runs the new-folder action on the calling thread. It creates the online handler if
        /// needed, copies each queued OnlineFile into a GSFile, hands them to newfolder() in slices
        /// of 50, then reports queue completion over the pipe. It returns early if the handler
        /// cannot be created, on bAbort, or when bOnlineErrorOccured is true after any call.
        /// </summary>
        private void vProcessnewfolderAction()
        {
            Debug.Print("vProcessnewfolderAction Entered...");
            // Reset here because it is checked after every newfolder() call below; a stale true
            // would make the method return after the first batch.
            bOnlineErrorOccured = false;
            bIsDeDupAction = true;
            
            // The timer is created once and reused by later actions, and its Elapsed handler is
            // wired only at creation so repeated actions do not add duplicate handlers. The
            // interval is 60 * 1000 ms, one minute; the timer is not started here.
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60 * 1000;
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            
            // With no network the error is reported first and then the thread blocks on
            // ResumeSignal until it is signalled; the network is not checked again afterwards.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                vSendErrorMessage(DalvoniaErrorCodes.kErrNewFolderFailedAllRetryFailure, "No Network Connection Availiable on Client Machine !!! ");
                ResumeSignal.WaitOne();
            }

            // The loop body normally runs once; it repeats only through the continue taken when
            // bOperationPaused is set after the batches, and every other path ends in return.
            while (true)
            {
                // The handler is kept in a field, so on a repeat pass it is reused rather than
                // recreated and its events are not subscribed twice.
                if(onlinenewfolder == null)
                {
                    onlinenewfolder = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);
                        if (onlinenewfolder != null)
                        {
                            onlinenewfolder.ErrorOccurred += new OnlineHandlerBase.ErrorDelegate(onlineObject_ErrorOccurred);
                            onlinenewfolder.GetMachineInfoEvent += new OnlineHandlerBase.MachineStatusInfoDelegate(onlineObject_GetMachineInfoEvent);
                            onlinenewfolder.UserFlagsEvent += new OnlineHandlerBase.UserFlagsDelegate(onlineObject_UserFlagsEvent);
                        }
                    // If CreateOnlineInstance returns null the action ends without sending the
                    // queue-complete message or decrementing iActionPending.
                    if (onlinenewfolder == null)
                    {
                        if (ologger != null) ologger.LogToFile("Cannot Create Online Object For Folders Sync Action", LogActionStatus.error, LogActionType.exception);
                        return;
                    }

                    onlinenewfolder.NewFolderCheck += new OnlineHandlerBase.DeDuplicationCheckDelegate(onlinenewfolder_NewFolderCheck);

                    onlinenewfolder.SetSettings(oSettings.PluginSettings);
                }

                // A null or empty queue skips straight to the 3-second sleep and the
                // queue-complete message.
                if (lstFilesToBeCheckedForDeDuplication != null && lstFilesToBeCheckedForDeDuplication.Count > 0)
                {
                    // Each queued OnlineFile is copied field by field into a GSFile, the type
                    // newfolder() takes; the list is walked through a ToArray snapshot so the
                    // result handler can remove entries while this runs.
                    OnlineHandlerBase.GSFile[] lstCheckFilesForDedup = new OnlineHandlerBase.GSFile[lstFilesToBeCheckedForDeDuplication.Count];

                    int nFilesToBeCheckedForDedup = 0;

                    foreach (OnlineFile oFile in lstFilesToBeCheckedForDeDuplication.ToArray())
                    {
                        OnlineHandlerBase.GSFile oDupFile = new OnlineHandlerBase.GSFile();
                        // Keys in lstActionFiles carry the "|DeDup" suffix; it is stripped so the
                        // handler sees the plain source path, and onlinenewfolder_NewFolderCheck
                        // appends it again when looking entries up.
                        oDupFile.fileSource = oFile.FileSource.Replace("|DeDup", "");
                        oDupFile.fileDestination = oFile.FileDestination;
                        oDupFile.fileSize = oFile.FileSize;
                        oDupFile.fileUnCompressedSize = oFile.FileUnCompressedSize;
                        oDupFile.fileCompressedSize = oFile.FileCompressedSize;
                        oDupFile.fileCost = oFile.FileCost;
                        oDupFile.fileHash = oFile.FileHash;
                        oDupFile.lModificationDate = oFile.FileModifcationDate;
                        oDupFile.lCreationDate = oFile.FileCreationDate;
                        oDupFile.IsThumbnail = oFile.IsThumbnailFile;
                        // Thumbnails keep their flags untouched. For other files the cold-storage
                        // bit is recomputed through Settings.ValidateColdStorageitem and written
                        // back onto the queued OnlineFile itself, not only onto the GSFile copy.
                        if (!oDupFile.IsThumbnail)
                        {
                            // Example: a file whose FileFlags include csFlag starts as true;
                            // ValidateColdStorageitem may overturn that, and the bit is then set
                            // or cleared to match its answer.
                            bool bIsColdStorage = (oFile.FileFlags & DalvoniaOnlineManager.csFlag) == DalvoniaOnlineManager.csFlag ? true : false;
                            bIsColdStorage = Settings.ValidateColdStorageitem(bIsColdStorage);   // check coldstorage item Save to local cache, is it really coldstorage?
                            if (bIsColdStorage)
                            {
                                oFile.FileFlags = oFile.FileFlags | DalvoniaOnlineManager.csFlag;
                            }
                            else
                            {
                                oFile.FileFlags = oFile.FileFlags & ~DalvoniaOnlineManager.csFlag;
                            }
                        }
                        oDupFile.nFileFlags = oFile.FileFlags;
                        oDupFile.smallThumbHash = oFile.SmallThumbHash;
                        oDupFile.exifDataAsXML = oFile.ExifInfostringsAsXML;
                        oDupFile.nFilesAttributes = oFile.FilesAttributes;
                        oDupFile.largeThumbHash = oFile.LargeThumbHash;
                        oDupFile.OCRLanguage = oFile.OCRLanguage;
                        oDupFile.OCRPageCount = oFile.OCRPageCount;
                        oDupFile.DriveType = oFile.DriveType;
                        lstCheckFilesForDedup[nFilesToBeCheckedForDedup++] = oDupFile;
                    }

                    // Batch size. A queue shorter than 50 goes in one call; otherwise it is cut
                    // into full slices of 50 plus one remainder slice. Example: 120 files give 2
                    // iterations (indices 0-49 and 50-99) and a remainder of 20 taken from index
                    // 100. Exactly 50 files take the else branch with one iteration and no
                    // remainder.
                    int nChkCount = 50;
                    if (nChkCount > lstCheckFilesForDedup.Length)
                    {
                        // This single-call path neither waits on ResumeSignal nor checks bAbort
                        // before calling; those checks come after it.
                        onlinenewfolder.newfolder(lstCheckFilesForDedup);
                        if (bOnlineErrorOccured)
                            return;
                    }
                    else
                    {
                        int nInterationCount = lstCheckFilesForDedup.Length / nChkCount;
                        bool bIsRemainder = lstCheckFilesForDedup.Length % nChkCount == 0 ? false : true;
                        // k is declared outside the for loop because, once it ends, k equals
                        // nInterationCount and gives the remainder's start index nChkCount * k.
                        int k = 0;
                        for (k = 0; k < nInterationCount; k++)
                        {
                            // Abort and pause are checked before every slice, so a stop or pause
                            // takes effect between server calls rather than during one.
                            if (bAbort)
                            {
                                return;
                            }

                            ResumeSignal.WaitOne();

                            OnlineHandlerBase.GSFile[] arrSubCheckFiles = new OnlineHandlerBase.GSFile[nChkCount];

                            for (int j = 0; j < nChkCount; j++)
                            {
                                // Slice k covers source indices k*50 through k*50+49.
                                arrSubCheckFiles[j] = lstCheckFilesForDedup[j + k * nChkCount];
                            }

                            onlinenewfolder.newfolder(arrSubCheckFiles);
                            // Nothing in this method sets bOnlineErrorOccured to true; once it is
                            // true the method returns without the queue-complete message or
                            // decrementing iActionPending.
                            if(bOnlineErrorOccured)
                                return;
                        }

                        if (bIsRemainder)
                        {
                            if (bAbort)
                            {
                                return;
                            }

                            ResumeSignal.WaitOne();

                            // The remainder slice holds Length % 50 entries and starts right after
                            // the last full slice.
                            OnlineHandlerBase.GSFile[] arrRemainingCheckFiles = new OnlineHandlerBase.GSFile[lstCheckFilesForDedup.Length % nChkCount];

                            for (int l = 0; l < lstCheckFilesForDedup.Length % nChkCount; l++)
                            {
                                arrRemainingCheckFiles[l] = lstCheckFilesForDedup[nChkCount * k + l];
                            }

                            onlinenewfolder.newfolder(arrRemainingCheckFiles);
                            if (bOnlineErrorOccured)
                                return;
                        }

                    }

                    // After all slices the thread waits for resume once more, so a pause raised
                    // during the last call is honoured before completion is reported.
                    ResumeSignal.WaitOne();

                    if (bAbort)
                    {
                        return;
                    }

                    // When paused, the whole queue is rebuilt and resent from the top of the loop;
                    // entries the result handler has already removed from
                    // lstFilesToBeCheckedForDeDuplication are not sent again.
                    if (bOperationPaused)
                    {
                        if (ologger != null) ologger.LogToFile("Not Completed newfolder encounterd ...'", LogActionStatus.error, LogActionType.normal);
                        continue;
                    }

                    // A non-empty queue passes this decrement and the one after the queue-complete
                    // message, lowering iActionPending by two; an empty queue lowers it by one.
                    Interlocked.Decrement(ref iActionPending);
                }


                Thread.Sleep(3000);

                if (ologger != null) ologger.LogToFile("Sending newfolder Queue Complete Response to the Service :: ", LogActionStatus.normal, LogActionType.file_);
                // The queue-complete XML is filled from XmlTemplates.NewFolderQueueComplete with
                // this action's sGUID and nID.
                string sDalvoniaCheckDeDuplicationQueueComplete = string.Format(XmlTemplates.NewFolderQueueComplete, sGUID, nID);
                vSendPipeMessage(sDalvoniaCheckDeDuplicationQueueComplete, true);

                Interlocked.Decrement(ref iActionPending);
                return;
            }
        }


        /// <summary>
        /// Handles NewFolderCheck with parallel arrays, where filesName[i] and errorCode[i]
        /// describe the same file. Only files found in lstActionFiles under name + "|DeDup" and
        /// reported as kDeDuplicationFileIsDuplicate produce completion XML; names missing from
        /// lstActionFiles are purged from the check list; every found entry is removed from both
        /// collections in the finally block whatever its code.
        /// </summary>
        private void onlinenewfolder_NewFolderCheck(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sFilesIDz)
        {

            {
                // Construct CheckDEDuplicationComplete
                StringBuilder sDuplicationFailedResponse = new StringBuilder();
                StringBuilder sDuplicationSucessResponse = new StringBuilder();
                List<UploadedFileInfo> lstCompletedFolders = new List<UploadedFileInfo>();

                // Last chance to Read the Ids in case Dalvonia Goes down ::: Put Start
                OnlineFile oLastChanceFile = null;

                try
                {
                    if (ologger != null) ologger.LogToFile(" NewFolder Complete Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::    Files Count :::--->  " + filesName.Length, LogActionStatus.normal, LogActionType.file_);

                    // Any result event from the handler resets nInternalExceptionRetryCount to 0.
                    nInternalExceptionRetryCount = 0;

                    for (int i = 0; i < filesName.Length; i++)
                    {

                        //Ignore Empty file names , if any?! Should not be any at all!!
                        if (string.IsNullOrEmpty(filesName[i]))
                        {
                        }
                        else if (lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oLastChanceFile))
                        {
                            // Mark for DeDuplication case...
                            if (errorCode[i] == DalvoniaErrorCodes.kDeDuplicationFileIsDuplicate)
                            {
                                // SQLQuery holds one or more Base64 queries joined by
                                // sUploadQueriesSeperator. Each becomes its own
                                // <SQL><![CDATA[...]]></SQL> element. Example: two stored queries
                                // yield two SQL elements; an empty SQLQuery yields none, and an
                                // empty string is passed to the template instead.
                                string sQueryForOneFile = oLastChanceFile.SQLQuery;
                                StringBuilder sbQueriesForOneFile = null;

                                if (!string.IsNullOrEmpty(sQueryForOneFile))
                                {
                                    sbQueriesForOneFile = new StringBuilder();
                                    // RemoveEmptyEntries drops blank pieces, such as one left by a
                                    // trailing separator.
                                    string[] sQueries = sQueryForOneFile.Split(new string[] { this.sUploadQueriesSeperator }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string query in sQueries)
                                    {
                                        string sFromb64 = sDecodeFrom64(query);
                                        // The placeholder can only be replaced in the decoded
                                        // text, which is why each query is decoded, edited and
                                        // then encoded again.
                                        sFromb64 = sFromb64.Replace("$$RedirectPath$$", oLastChanceFile.FileDestination);
                                        sbQueriesForOneFile.Append("<SQL><![CDATA[");
                                        sbQueriesForOneFile.Append(sEncodeTo64(sFromb64));
                                        sbQueriesForOneFile.Append("]]></SQL>");
                                    }
                                }

                                //<DalvoniaFile complete="1" callback="$$RedirectPath$$"><SQL><![CDATA[]]></SQL></DalvoniaFile>
                                sDuplicationSucessResponse.Append(string.Format(XmlTemplates.UploadFileComplete,
                                    string.IsNullOrEmpty(oLastChanceFile.CallBackPath) ? sEncodeBase64(filesName[i]) : sEncodeBase64(oLastChanceFile.CallBackPath),
                                    oLastChanceFile.FileSource.Replace("|DeDup", ""),
                                    sbQueriesForOneFile != null ? sbQueriesForOneFile.ToString() : string.Empty, true,
                                    Convert.ToInt32(DalvoniaErrorCodes.kErrSuccess),
                                    oLastChanceFile.FileFlags,
                                    oLastChanceFile.IsSystemFile,
                                    oLastChanceFile.FileSize,
                                    oLastChanceFile.FileModifcationDate,
                                    filesName[i]
                                    ));
                                // The same callback choice used in the XML (CallBackPath when set,
                                // otherwise the file name, Base64-encoded) is recorded for
                                // UploadMultiFilesComplete; sFileGUID is the last path segment of
                                // FileName and sCachePath is left empty.
                                lstCompletedFolders.Add(new UploadedFileInfo { sFileName = sEncodeBase64(string.IsNullOrEmpty(oLastChanceFile.CallBackPath) ? filesName[i] : oLastChanceFile.CallBackPath), lFileSize = oLastChanceFile.FileSize, lModificationDate = oLastChanceFile.FileModifcationDate, nFileFlags = oLastChanceFile.FileFlags, sFileGUID = Path.GetFileName(oLastChanceFile.FileName), sCachePath = string.Empty });
                            }
                            //else by default...  OTHERS are MARK for FREE NewFolder case
                        }
                        else
                        {
                            // A name absent from lstActionFiles cannot produce XML, so any
                            // check-list entry whose FileSource equals that name exactly is
                            // removed under the list's lock and is not resent.
                            if (ologger != null) ologger.LogToFile("OM NewFolder Complete ::: Cannot Find the File ------>" + filesName[i] + "  in the generic List ,,,, Delete it from the CheckDeDupList", LogActionStatus.error, LogActionType.file_);
                            lock (lstFilesToBeCheckedForDeDuplication)
                            {
                                OnlineFile oUselessDedupFie = lstFilesToBeCheckedForDeDuplication.Find(delegate(OnlineFile f) { return f.FileSource == filesName[i]; });
                                if (oUselessDedupFie != null)
                                {
                                    if (ologger != null) ologger.LogToFile(" Delete it from the NewFolder since it is not existed on Generic list", LogActionStatus.error, LogActionType.file_);
                                    lstFilesToBeCheckedForDeDuplication.Remove(oUselessDedupFie);
                                }
                            }
                        }
                    }
                    if (ologger != null) ologger.LogToFile(" End Processing NewFolder (CheckDeDuplicationComplete)::: list files count :: " + lstFilesToBeCheckedForDeDuplication.Count, LogActionStatus.complete, LogActionType.file_);
                } catch (Exception ex)
                {
                    // An exception stops processing of the remaining names in this event, but the
                    // finally block still sends whatever XML was built and removes the entries
                    // found so far.
                    ologger.LogToFile("Error on NewFolderComplete ! Continuing to next file.Ex Message :::" + ex.Message + "      Ex StackTrace :: " + ex.StackTrace, LogActionStatus.error, LogActionType.exception);
                }
                finally
                {

                    // Completed entries go out as one pipe message wrapped in
                    // XmlTemplates.CompleteHeader with sGUID and nID, then are passed to
                    // UploadMultiFilesComplete with a new array of default-valued error codes, one
                    // per entry.
                    if (sDuplicationSucessResponse.ToString() != string.Empty)
                    {
                        ologger.LogToFile(" BEGIN SENDING COMPLETE (Compelted files ) USING PIPE", LogActionStatus.normal, LogActionType.file_);
                        string sUplodFileComplete = string.Format(XmlTemplates.CompleteHeader, sGUID, nID, sDuplicationSucessResponse.Length == 0 ? string.Empty : sDuplicationSucessResponse.ToString());
                        vSendPipeMessage(sUplodFileComplete, true);
                        ologger.LogToFile(" END SENDING COMPLETE (Compelted files ) USING PIPE", LogActionStatus.complete, LogActionType.file_);
                        // The completed folders go to the backup manager too, as found files do.
                        if (lstCompletedFolders.Count > 0 && UploadMultiFilesComplete != null)
                            UploadMultiFilesComplete(lstCompletedFolders.ToArray(), new DalvoniaErrorCodes[lstCompletedFolders.Count]);
                    }

                    if (sDuplicationFailedResponse.ToString() != string.Empty)
                    {
                        ologger.LogToFile(" BEGIN SENDING COMPLETE (NewFolder files ) USING PIPE", LogActionStatus.normal, LogActionType.file_);
                        string sCheckDeDuplicationFailed = string.Format(XmlTemplates.CheckDeDuplicationFailedHeader, sGUID, nID, sDuplicationFailedResponse.Length == 0 ? string.Empty : sDuplicationFailedResponse.ToString());
                        vSendPipeMessage(sCheckDeDuplicationFailed, true);
                        ologger.LogToFile(" END SENDING COMPLETE (NewFolder files ) USING PIPE", LogActionStatus.complete, LogActionType.file_);
                    }

                    // Cleanup runs for every name found in lstActionFiles, whatever its error
                    // code, removing it from the dictionary and the check list under each
                    // collection's lock; this is what shrinks the list vProcessnewfolderAction
                    // rebuilds after a pause.
                    for (int i = 0; i < filesName.Length; i++)
                    {
                        if (lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oLastChanceFile))
                        {
                            lock (lstActionFiles)
                            {
                                lstActionFiles.Remove(filesName[i] + "|DeDup");
                            }
                            lock (lstFilesToBeCheckedForDeDuplication)
                            {
                                lstFilesToBeCheckedForDeDuplication.Remove(oLastChanceFile);
                            }
                            if (errorCode[i] == DalvoniaErrorCodes.kDeDuplicationFileIsDuplicate)
                            {
                                // Finally delete the XML
                                try
                                {
                                    // The local .gsxml record is deleted only for files reported
                                    // as complete. A failed delete is logged and does not stop the
                                    // loop over the remaining files.
                                    File.Delete(oLastChanceFile.FileName + GlobalDefs.DOT_GSXML);
                                }
                                catch (Exception ex)
                                {
                                    ologger.LogToFile("Error while Deleting the file from HD ::: " + oLastChanceFile.FileName + "Ex Message ::" + ex.Message, LogActionStatus.error, LogActionType.complete);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region DownloadFromLink

        /// <summary>
        /// Downloads every queued link on the calling thread. A first pass calls vDownloadFromLink
        /// for each entry in a snapshot of the queue, then the method sleeps and retries whatever
        /// remains until the queue is empty.
        /// </summary>
        private void vProcessDownloadFromLink()
        {
            // new CultureInfo(string.Empty) is the invariant culture, so number and date
            // formatting on this thread does not follow the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            if (oConnectionResumeTimer == null)
            {
                oConnectionResumeTimer = new System.Timers.Timer();
                oConnectionResumeTimer.Interval = 60 * 1000;
                oConnectionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
            }
            bIsDownloadFromLinkAction = true;

            if (ologger != null) ologger.LogToFile("Enter ProcessDownloadFromLink Function", LogActionStatus.normal, LogActionType.normal);
            // A ToArray snapshot is iterated so entries can leave the list during the downloads
            // without breaking the enumeration; ResumeSignal is awaited before each file so a
            // pause holds between downloads.
            foreach (OnlineFile oFile in lstFilesToBeDownloiadedFromLink.ToArray())
            {
                ResumeSignal.WaitOne();
                vDownloadFromLink(oFile.FileSource, oFile.FileDestination,0,false);
            }

            // If still the Queue contains files after first round.. wait and retry the remaining files
            int nRetryCount = 0;
            // There is no retry cap: the loop ends only once lstFilesToBeDownloiadedFromLink is
            // empty, and nothing in this method removes entries from it. Sleeps follow
            // GetWaitTime, so retries wait 10 s, 30 s, 1 min, 3 min, 5 min, and the cycle repeats.
            while(lstFilesToBeDownloiadedFromLink.Count > 0)
            {
                if (ologger != null) ologger.LogToFile("Not Completed 'Download From Link files encounterd ...'", LogActionStatus.normal, LogActionType.normal);
                Thread.Sleep(GetWaitTime(nRetryCount++));
                foreach (OnlineFile oFile in lstFilesToBeDownloiadedFromLink.ToArray())
                {
                    ResumeSignal.WaitOne();
                    vDownloadFromLink(oFile.FileSource, oFile.FileDestination,0,false);
                }
            }

            if (ologger != null) ologger.LogToFile("Exit ProcessDownloadFromLink Function", LogActionStatus.normal, LogActionType.normal);
        }

        /// <summary>
        /// Adds a Range header of the form bytes=start-end by invoking WebHeaderCollection's
        /// non-public SetAddVerified through reflection, which skips the restricted-header check
        /// the public Add applies to Range. Example: start 0 and end 1023 give "bytes=0-1023". If
        /// the member is not found, GetMethod returns null and the Invoke call throws.
        /// </summary>
        static void AddRangeHeaderHack(WebHeaderCollection headers, long start, long end)
        {
            Type objType = headers.GetType();

            MethodInfo mi = objType.GetMethod(
                "SetAddVerified",
                BindingFlags.FlattenHierarchy
                 | BindingFlags.Instance
                 | BindingFlags.NonPublic);

            string value = string.Format("bytes={0}-{1}", start, end);

            mi.Invoke(headers, new object[] { "Range", value });

            System.Diagnostics.Debug.Print("Range Header Value: " + value);
        }

        /// <summary>
        /// Returns the Content-Length reported for URI, or -1 on any failure. The request uses the
        /// default GET method, and on both the success and failure paths Abort is called on the
        /// request after the response is done.
        /// </summary>
        private long GetRemoteFileSize(string URI)
        {
            UInt64 FileSize = 0;
            HttpWebRequest Request = null;

            try
            {
                Console.WriteLine("try getting file size for : {0}", URI);
                Request = (HttpWebRequest)WebRequest.Create(URI);

                using (HttpWebResponse Response = (HttpWebResponse)Request.GetResponse())
                {
                    // ContentLength is -1 when the server sends no length; cast to ulong that
                    // becomes 18446744073709551615, and the final cast back to long turns it into
                    // -1 again, so an unknown length returns the same -1 as a failure.
                    FileSize = (ulong)Response.ContentLength;

                    

                    Response.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("--- Exception in GetRemoteFileSize \n{0}", e);
                if (ologger != null) ologger.LogException("Failed getting file size for: " + URI + "\nExceptionMessage: " + e.Message);

                // If WebRequest.Create itself threw, Request is still null and Abort raises a
                // NullReferenceException that the empty catch absorbs.
                try
                {
                    Request.Abort();
                    Request = null;
                }
                catch (Exception ex) { }

                return -1;
            }

            if (Request != null)
            {
                try
                {
                    Request.Abort();
                    Request = null;
                }
                catch (Exception ex) { }
            }

            return (long)FileSize;
        }

        /// <summary>
        /// Maps a retry count to a delay in milliseconds on a repeating five-step cycle: 10 s, 30
        /// s, 1 min, 3 min, 5 min. Example: retryCount 7 gives 7 % 5 = 2, so 60000 ms.
        /// </summary>
        private int GetWaitTime(int retryCount)
        {
            switch (retryCount % 5)
            {
                case 0:
                    return 10000;                           // 10 seconds
                case 1:
                    return 30000;                           // 30 seconds
                case 2:
                    return 60000;                           //  1 minute
                case 3:
                    return 3 * 1000 * 60;                   //  3 minutes 
                case 4:
                    return 5 * 1000 * 60;                   //  5 minutes
                // Reached only for a negative retryCount, whose remainder in C# is negative, e.g.
                // -1 % 5 = -1; it returns 10 s.
                default:
                    return 10000;                           // 10 seconds
            }
        }
        #endregion
    }
}
