/*
 * Turns the online handler's completion events (deduplication check, multi-file download, listing,
 * delete, error, aborted download, machine info) into XML responses that are sent to the client
 * through vSendPipeMessage, each tagged with sGUID and nID. The handlers share state with the rest
 * of the manager: the lstActionFiles dictionary, keyed by file path with a "|DeDup" suffix for
 * deduplication entries, plus per-operation lists and semaphores that are cleared or released once
 * a result arrives. The file also decides whether bandwidth throttling applies and at what byte
 * rate. It also starts, samples and stops the speed-monitor threads, which turn byte counters into
 * speeds every 500 ms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

// Xml reader, writer
using System.Xml;
//Delegation
using System.Threading;
using System.Globalization;

using Timeline.Online;
using Dalvonia;
using LanreNor;
using System.Text;


namespace BririRo
{
    using System.Diagnostics;
    using LanreNor;

    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Handles the result of a deduplication check. filesName, errorCode and sArrFilesIDz are
        /// parallel arrays read by the same index i, so the last two must be at least as long as
        /// filesName. Each file becomes either a "completed upload" entry (a duplicate was found on
        /// the server) or a "failed" entry. The two groups go out as separate pipe messages in the
        /// finally block. After that, every processed file is removed from lstActionFiles and
        /// lstFilesToBeCheckedForDeDuplication, even when the loop stopped early on an exception.
        /// </summary>
        private void onlineObject_CheckDeDuplicationComplete(string[] filesName,LanreNor.DalvoniaErrorCodes[] errorCode,string[] sArrFilesIDz)
        {
            // Collects the UploadFileComplete fragments for files the server already holds;
            // strBuilderfailed collects CheckDeDuplicationFailed fragments for every other error
            // code.
            StringBuilder strBuilderCompleted = new StringBuilder();
            StringBuilder strBuilderfailed = new StringBuilder();

            // in case of upload deduplication
            OnlineFile ofile = null;
            

            try
            {
                if (ologger != null)
                    ologger.LogToFile(" Check DeDuplication Complete Complete Event Recieved WITH OUT ANY MANAGER PROCESSING  ::::    Files Count :::--->  " + filesName.Length,
                                     JalteTra.LogActionStatus.Info, JalteTra.LogActionType.StepFinished);

                // Receiving this event resets the internal exception retry counter to zero.
                nInternalExceptionRetryCount = 0;

                // remove all dedupfiles from the lsts 
                for (int i = 0; i < filesName.Length; i++)
                {
                    // Null or empty names are skipped, so they produce no entry in either message.
                    if (string.IsNullOrEmpty(filesName[i]))
                        continue;

                    // Deduplication entries are stored under the file name plus "|DeDup". For
                    // example "C:\a.txt" is looked up as "C:\a.txt|DeDup", so the same path can
                    // also have a separate non-dedup entry.
                    if (lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out ofile))
                    {
                        // build ther ersponse 
                        switch (errorCode[i])
                        {

                            // A duplicate found on the server is reported to the client as a
                            // successful upload with ERR_NO_ERROR. The local .GSxml file is then
                            // deleted in the finally cleanup instead of being uploaded.
                            case DalvoniaErrorCodes.ERR_DEDUP_FOUND:

                                // this must delete the GSxml file and not upload it to the server ::::::::::

                                string sSqlQue = ofile.SQLQuery;

                                StringBuilder strBuilderSqlQuesTobeSent = null;

                                if (!string.IsNullOrEmpty(sSqlQue))
                                {
                                    strBuilderSqlQuesTobeSent = new StringBuilder();
                                    // The stored query string holds Base64-encoded queries joined
                                    // by sUploadQueriesSeperator; empty pieces are dropped.
                                    string[] sqlQues = sSqlQue.Split(new string[] { sUploadQueriesSeperator }, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string sqlQue in sqlQues)
                                    {
                                        // Each query is decoded so the $$RedirectPath$$
                                        // placeholder can be replaced with the file's destination,
                                        // because the replacement cannot be done on the encoded
                                        // text.
                                        string tempSql = sDecodeFrom64(sqlQue);
                                        tempSql = tempSql.Replace("$$RedirectPath$$", ofile.FileDestination);

                                        strBuilderSqlQuesTobeSent.Append("<SQL><![CDATA[");

                                        // The rewritten query is re-encoded and wrapped in an SQL
                                        // element with a CDATA section, so the client receives the
                                        // same Base64 form as before.
                                        strBuilderSqlQuesTobeSent.Append(sEncodeTo64(tempSql));

                                        strBuilderSqlQuesTobeSent.Append("]]></SQL>");
                                    }
                                }


                                // The callback path is reported when one is set, otherwise the
                                // file name; both are Base64-encoded. The "|DeDup" marker is
                                // removed from the source. The SQL block is empty when the file
                                // had no queries.
                                strBuilderCompleted.Append(
                                        string.Format(XmlTemplates.UploadFileComplete,
                                        //1 - file name (id)
                                        string.IsNullOrEmpty(ofile.CallBackPath) ? sEncodeBase64(filesName[i]) : sEncodeBase64(ofile.CallBackPath),
                                        //2 -file source
                                        ofile.FileSource.Replace("|DeDup", ""),
                                        ((strBuilderSqlQuesTobeSent == null) ? string.Empty : strBuilderSqlQuesTobeSent.ToString()),
                                        true,
                                        Convert.ToInt32(DalvoniaErrorCodes.ERR_NO_ERROR),
                                        ofile.FileFlags,
                                        ofile.IsSystemFile,
                                        ofile.FileSize,
                                        ofile.FileModifcationDate,
                                        filesName[i]
                                        ));



                                break;

                            // the Following case is an Exception .... 
                            case DalvoniaErrorCodes.ERR_BUSY:

                                // A busy server is reported as a failed check with the raw error
                                // code and the file's ID from sArrFilesIDz; names have "|DeDup"
                                // removed and are Base64-encoded.
                                strBuilderfailed.Append(
                                        string.Format(XmlTemplates.CheckDeDuplicationFailed,
                                        string.IsNullOrEmpty(ofile.CallBackPath) ? sEncodeBase64(filesName[i].Replace("|DeDup", "")) : sEncodeBase64(ofile.CallBackPath),
                                        sEncodeBase64(ofile.FileName.Replace("|DeDup", "")),
                                        sEncodeBase64(ofile.FileSource.Replace("|DeDup", "")),
                                        Convert.ToInt32(errorCode[i]),
                                        sArrFilesIDz[i]
                                        ));



                                //*** we check if the gs file we have is not our own that we still need :::: 
                                if (File.Exists(ofile.FileName + GlobalDefs.DOT_GSXML))
                                {
                                    // The .GSxml file is renamed to the DOT_UNDERSCORE_GSXML form
                                    // only if that target does not already exist, because
                                    // File.Move throws when the destination is present.
                                    if (!File.Exists(ofile.FileName + GlobalDefs.DOT_UNDERSCORE_GSXML))
                                    {
                                        File.Move(ofile.FileName + GlobalDefs.DOT_GSXML,
                                                    ofile.FileName + GlobalDefs.DOT_UNDERSCORE_GSXML);
                                    }
                                }
                                else
                                {
                                    if (ologger != null)
                                        ologger.LogToFile("Cannot Find the file ::: " + ofile.FileName + ".GSxml",
                                                                JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Generic);
                                }
                                break;

                            // the Rest are not effecting the upload ....
                            default:
                                // Any other error code is reported the same way as ERR_BUSY, but
                                // the .GSxml file is deleted rather than renamed.
                                strBuilderfailed.Append(
                                        string.Format(XmlTemplates.CheckDeDuplicationFailed,
                                        string.IsNullOrEmpty(ofile.CallBackPath) ? sEncodeBase64(filesName[i].Replace("|DeDup", "")) : sEncodeBase64(ofile.CallBackPath),
                                        sEncodeBase64(ofile.FileName.Replace("|DeDup", "")),
                                        sEncodeBase64(ofile.FileSource.Replace("|DeDup", "")),
                                        Convert.ToInt32(errorCode[i]),
                                        sArrFilesIDz[i]
                                        ));


                                // File.Delete does nothing when the file is missing. Any exception
                                // it throws ends the loop, and the catch and finally blocks take
                                // over.
                                File.Delete(ofile.FileName + GlobalDefs.DOT_GSXML);
                                break;

                        }// end switch
                    }
                    else
                    {

                        // No action entry exists for this name, so any matching item left in
                        // lstFilesToBeCheckedForDeDuplication is removed. This stops it from
                        // waiting there with no way to complete.
                        if (ologger != null)
                            ologger.LogToFile("OM CheKDeDup Complete ::: Cannot Find the File ------>" + filesName[i] + "  in the generic List ,,,, Delete it from the CheckDeDupList",
                                                    JalteTra.LogActionStatus.Error, JalteTra.LogActionType.StepFinished);

                        lock (lstFilesToBeCheckedForDeDuplication)
                        {
                            // The match ignores case and compares the incoming name with the
                            // item's FileName plus "|DeDup", the same key form used for
                            // lstActionFiles.
                            OnlineFile oStaleFile = lstFilesToBeCheckedForDeDuplication.Find(delegate(OnlineFile cmp)
                            {
                                return string.Compare(filesName[i], cmp.FileName + "|DeDup", true) == 0;
                            });

                            if (oStaleFile != null)
                            {
                                if (ologger != null)
                                    ologger.LogToFile(" Delete it from the CheckDeDupList since it is not existed on Generic list", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.StepFinished);

                                lstFilesToBeCheckedForDeDuplication.Remove(oStaleFile);
                            }
                        }

                    }
                }// end of the for loop 


                if (ologger != null)
                    ologger.LogToFile(" End Processing CheckDeDuplication (CheckDeDuplicationComplete)::: list files count :: " + lstFilesToBeCheckedForDeDuplication.Count,
                                      JalteTra.LogActionStatus.Success, JalteTra.LogActionType.StepFinished);
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on CheckDeDuplicationComplete ! Continuing to next file.Ex Message :::" + ex.Message +
                                   "      Ex StackTrace :: " + ex.StackTrace, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Exception);
            }
            finally
            {
                #region {send responce pipe messages to the clients}
                // The messages are sent in finally, so anything built before an exception still
                // reaches the client.
                if (strBuilderCompleted.ToString() != string.Empty)
                {
                    ologger.LogToFile(" BEGIN SENDING COMPLETE (Compelted files ) USING PIPE",
                                        JalteTra.LogActionStatus.Info, JalteTra.LogActionType.StepFinished);

                    // The completed fragments are wrapped in CompleteHeader together with this
                    // manager's sGUID and nID.
                    string strCompleteMessage = string.Format(XmlTemplates.CompleteHeader,
                                                                 sGUID
                                             , nID
                                             , (strBuilderCompleted.Length == 0 ? string.Empty : strBuilderCompleted.ToString()));


                    vSendPipeMessage(strCompleteMessage, true);

                    ologger.LogToFile(" END SENDING COMPLETE (Compelted files ) USING PIPE",
                                        JalteTra.LogActionStatus.Success, JalteTra.LogActionType.StepFinished);
                }


                // Failed entries go out as a second, separate message under
                // CheckDeDuplicationFailedHeader.
                if (strBuilderfailed.ToString() != string.Empty)
                {
                    ologger.LogToFile(" BEGIN SENDING COMPLETE (DeDuplicated files ) USING PIPE",
                                        JalteTra.LogActionStatus.Info, JalteTra.LogActionType.StepFinished);

                    string strCompleteMessage = string.Format(XmlTemplates.CheckDeDuplicationFailedHeader,

                                                                 sGUID
                                             , nID
                                             , (strBuilderfailed.Length == 0 ? string.Empty : strBuilderfailed.ToString()));


                    vSendPipeMessage(strCompleteMessage, true);

                    ologger.LogToFile(" END SENDING COMPLETE (DeDuplicated files ) USING PIPE",
                                        JalteTra.LogActionStatus.Success, JalteTra.LogActionType.StepFinished);
                } 
                #endregion


                // Cleanup runs after both messages are built and sent, because the loop above
                // still needs the lstActionFiles entries to fill them. Files with no "|DeDup"
                // entry are skipped.
                for (int i = 0; i < filesName.Length; i++)
                {


                    if (lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out ofile))
                    {
                        lock (lstActionFiles)
                        {
                            lstActionFiles.Remove(filesName[i] + "|DeDup");
                        }

                        // remove it from the Lst CheckDeDup Too ....
                        lock (lstFilesToBeCheckedForDeDuplication)
                        {
                            lstFilesToBeCheckedForDeDuplication.Remove(ofile);
                        }

                        // Only duplicates found on the server have their local .GSxml file deleted
                        // here. A delete failure is logged and the loop moves on to the next file.
                        if (errorCode[i] == DalvoniaErrorCodes.ERR_DEDUP_FOUND)
                        {
                            try
                            {
                                File.Delete(ofile.FileName + GlobalDefs.DOT_GSXML);
                            }
                            catch (Exception exc)
                            {
                                ologger.LogToFile("Error while Deleting the file from HD ::: " + ofile.FileName + "Ex Message ::" + exc.Message,
                                                     JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);
                            }
                        }

                    }
                }//end clean up 

                
            }//end finally
        }



        /// <summary>
        /// Handles the end of a multi-file download. It builds one DownloadComplete response with a
        /// File element (Path, Success, ErrorCode) for each name, clears each file's bookkeeping,
        /// and in finally releases the download semaphore and may set the completion signal. It
        /// then sends the response and removes the calling thread from
        /// oCurrentlyRunnigActionThreads. isSucceded, errorCode and nServerFileSizes are read by
        /// the same index as filesName.
        /// </summary>
        private void onlineObject_DownloadMultiFilesComplete(string[] filesName
             , bool[] isSucceded
             , DalvoniaErrorCodes[] errorCode
             , int[] nServerFileSizes)
        {
            XmlDocument doc = null;
           string responseXml = string.Empty ;

            try
            {

                if (ologger != null) ologger.LogToFile("BEGIN DownloadMultiFilesComplete Event ", JalteTra.LogActionStatus.Info, JalteTra.LogActionType.Generic);

                // Only the first file name clears the in-progress path and the progress table
                // entry. An empty filesName array throws here, which skips straight to the catch
                // and finally blocks.
                string sFileName = filesName[0];
                
                if (this.sDownloadProgressedFilePath == sFileName)
                {
                    this.sDownloadProgressedFilePath = string.Empty;
                }

                // _DownloadProgressTable is locked because other threads update it while downloads
                // are running.
                lock(_DownloadProgressTable)
                {
                    this._DownloadProgressTable.Remove(sFileName);
                }

                // xmlDocBuildResponse provides the OnlineApi/Response node that the File entries
                // are added to.
                doc = xmlDocBuildResponse("DownloadComplete", sGUID, nID);

                XmlElement root = ((XmlElement)doc.SelectSingleNode("OnlineApi/Response"));

                for (int i = 0; i < filesName.Length; i++)
                {
                    XmlElement entry = doc.CreateElement("File");
                    root.AppendChild(entry);

                    XmlElement name = doc.CreateElement("Path");
                    name.InnerText = filesName[i];
                    entry.AppendChild(name);

                    XmlElement success = doc.CreateElement("Success");
                    success.InnerText = (isSucceded[i]).ToString();
                    entry.AppendChild(success);

                    XmlElement errorCodeEle = doc.CreateElement("ErrorCode");
                    errorCodeEle.InnerText = Convert.ToInt32(errorCode[i]).ToString();
                    entry.AppendChild(errorCodeEle);

                    OnlineFile oActionFile = null;
                    // The entry is removed from lstActionFiles and lstFilesToBeDownloiadedFromLink
                    // while oLockObject is held, so both lists change together for this file.
                    if (lstActionFiles.TryGetValue(filesName[i], out oActionFile))
                    {
                        lock (oLockObject)
                        {
                            lstActionFiles.Remove(filesName[i]);

                            // IndexOf is used to check that the item is still in the list before
                            // it is removed.
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(oActionFile) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                {
                                    lstFilesToBeDownloiadedFromLink.Remove(oActionFile);
                                }
                            }
                        }
                    }
                    

                    // The file's size is subtracted from the running TotalDownloadedSize with
                    // Interlocked.Add, because other threads may update the same total. For
                    // example, a 2048-byte file lowers the total by 2048.
                    if (oActionFile != null)
                        Interlocked.Add(ref TotalDownloadedSize, -(oActionFile.FileSize));

                    if (oActionFile != null)
                    {
                        if (File.Exists(filesName[i]))
                        {
                            // for debugging
                            FileInfo fileInfo = new FileInfo(filesName[i]);
                            // When FileSize is not -99, a debug build asserts that the file on
                            // disk is as long as the server reported; release builds skip both
                            // asserts.
                            if (oActionFile.FileSize != -99)
                            {
                                System.Diagnostics.Debug.Assert(fileInfo.Length == nServerFileSizes[i], "The Downloaded file size does not match the Actual file size !!!" + filesName[i]);
                            }
                        }
                        else
                            System.Diagnostics.Debug.Assert(false, "Cannot find the downloaded file !!!" + filesName[i]);
                    }
                    else
                        continue;
                }
                // OuterXml is only read when building finished. If an exception happened earlier,
                // responseXml stays empty, and that empty string is what finally sends.
                responseXml = doc.OuterXml;
            }
            catch (Exception exc)
            {
                if (ologger != null) ologger.LogToFile("Error creating the Download complete message! Continuing to next file..... EX:::" + exc.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Exception);
                Debug.Assert(false, "Error creating the Download MUltiple files complete message! Continuing to next file....." + "EX:::" + exc.Message);
            }
            finally
            {
                // Release gives back one slot of the download semaphore. SemaphoreFullException,
                // thrown when the count is already at its maximum, is ignored.
                try
                {
                    this.oDownLoadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                { }

                if (ologger != null) ologger.LogToFile("END DownloadMultiFilesComplete Event ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Generic);

                // The completion signal is set when no link downloads remain or when
                // bDownloadAppended is true.
                if (lstFilesToBeDownloiadedFromLink.Count == 0 || bDownloadAppended)
                    this.DownloadOperationCompletedSignal.Set();

                vSendPipeMessage(responseXml, true);

                // remove thread from list
                lock (oCurrentlyRunnigActionThreads)
                {
                    // The handler runs on a thread listed in oCurrentlyRunnigActionThreads, so it
                    // removes itself under the list's lock.
                    oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread);
                }
            }  
        }




        /// <summary>
        /// Answers a listing request with one ListComplete message, holding an Entry element with
        /// Path (destination) and Size for each file in the order received.
        /// </summary>
        private void onlineObject_PassListofFiles(List<OnlineHandlerBase.GSFile> lstFiels)
        {
            XmlDocument doc = xmlDocBuildResponse("ListComplete", sGUID, nID);

            XmlElement root = ((XmlElement)doc.SelectSingleNode("OnlineApi/Response"));

            foreach (OnlineHandlerBase.GSFile afileElement in lstFiels)
            {
                XmlElement entry = doc.CreateElement("Entry");
                root.AppendChild(entry);
                XmlElement name = doc.CreateElement("Path");
                name.InnerText = afileElement.fileDestination;
                entry.AppendChild(name);
                XmlElement size = doc.CreateElement("Size");
                size.InnerText = afileElement.fileSize.ToString();
                entry.AppendChild(size);
            }

            vSendPipeMessage(doc.OuterXml, true);
                        
        }



        /// <summary>
        /// this is to be fired with the event onlineObject.DeleteCompleted(handler finished delete all the files and returning back to the manager) 
        /// </summary>
        private void onlineObject_DeleteCompleted(Dictionary<string,bool> lstDeltedFiels)
        {
            System.Diagnostics.Debug.Print("DalvoniaOnlineManager::onlineObject_DeleteCompleted Entered with lst Deleted files count {0}",lstActionFiles.Count);

            // Builds a DeleteComplete response with one File element (Path, Success) for each key
            // of the result dictionary.
            XmlDocument doc = xmlDocBuildResponse("DeleteComplete", sGUID, nID);

            XmlElement root = ((XmlElement)doc.SelectSingleNode("OnlineApi/Response"));
            
            foreach (string sFileName in lstDeltedFiels.Keys)
            {
                // to delete from list of files to be deleted ......

                if (ologger != null) ologger.LogToFile("Delete Complete for the file ::: " + sFileName + "Succeded ::: " + lstDeltedFiels[sFileName].ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);

                XmlElement entry = doc.CreateElement("File");
                root.AppendChild(entry);

                XmlElement name = doc.CreateElement("Path");
                name.InnerText = sFileName;
                entry.AppendChild(name);

                XmlElement success = doc.CreateElement("Success");
                success.InnerText = lstDeltedFiels[sFileName].ToString();
                entry.AppendChild(success);


                OnlineFile oDeletedFile = null;

                // For each known file, the entry is removed from lstActionFiles,
                // lstFilesToBeDeleted and lstDeletedFilesNames, each under its own lock. Names
                // with no action entry are still reported but change no lists.
                if (lstActionFiles.TryGetValue(sFileName, out oDeletedFile))
                {
                    lock (lstActionFiles)
                    {
                        lstActionFiles.Remove(sFileName);
                    }


                    lock (lstFilesToBeDeleted)
                    {
                        lstFilesToBeDeleted.Remove(oDeletedFile);
                    }

                    lock (lstDeletedFilesNames)
                    {
                        // lstDeletedFilesNames is keyed by the file's source, not by the path
                        // reported back.
                        lstDeletedFilesNames.Remove(oDeletedFile.FileSource);
                    }

                }
            }//end foreach

            // Frees one slot of the delete semaphore; a full semaphore is ignored in the same way
            // as for downloads.
            try
            {
                this.oDeleteSemaphore.Release();
            }
            catch (SemaphoreFullException)
            { }

            vSendPipeMessage(doc.OuterXml,true);
        }



        /// <summary>
        /// Forwards handler errors unchanged to vSendErrorMessage after printing them to the debug
        /// output.
        /// </summary>
        private void onlineObject_ErrorOccurred(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            Debug.Print("DalvoniaOnlineManager:: onlineObject_ErrorOccurred , ErrorCode {0}, Error Message : {1}", errorCode, sErrorMessage);
            vSendErrorMessage(errorCode, sErrorMessage);
        }

        /// <summary>
        /// Deletes the partially downloaded file only when bAbort is set; otherwise the file stays
        /// on disk. A failed delete is logged and not rethrown.
        /// </summary>
        private void onlineObject_DownloadAborted( string fileName)
        {
            if (bAbort)
            {
                if (File.Exists(fileName))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception exx)
                    {
                        ologger.LogToFile("UnAble to Delete the Download File After Aborting ::" + exx.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);
                    }
                }
            }
        }


        /// <summary>
        /// Sends a GetMachineInfo message only when at least one of paused, machine update or
        /// policy update is true. Each element is added only when its flag is true, so any element
        /// present always carries "True".
        /// </summary>
        void onlineObject_GetMachineInfoEvent(OnlineHandlerBase.MachineStatusInfo oMachineInfo)
        {
            bool shouldSend = oMachineInfo.IsMachinePaused || oMachineInfo.IsMachineUpdate || oMachineInfo.IspolicyUpdate;

            if (shouldSend)
            {
                XmlDocument doc = xmlDocBuildResponse("GetMachineInfo", sGUID, nID);

                XmlElement root = ((XmlElement)doc.SelectSingleNode("OnlineApi/Response"));

                if (oMachineInfo.IsMachinePaused)
                {
                    XmlElement eleIsMachinePaused = doc.CreateElement("IsMachinePaused");
                    eleIsMachinePaused.InnerText = oMachineInfo.IsMachinePaused.ToString();
                    root.AppendChild(eleIsMachinePaused);
                }

                if (oMachineInfo.IsMachineUpdate)
                {
                    XmlElement eleIsMachineUpdate = doc.CreateElement("IsMachineUpdate");
                    eleIsMachineUpdate.InnerText = oMachineInfo.IsMachineUpdate.ToString();
                    root.AppendChild(eleIsMachineUpdate);
                }

                if (oMachineInfo.IspolicyUpdate)
                {
                    XmlElement eleIspolicyUpdate = doc.CreateElement("IspolicyUpdate");
                    eleIspolicyUpdate.InnerText = oMachineInfo.IspolicyUpdate.ToString();
                    root.AppendChild(eleIspolicyUpdate);
                }

                vSendPipeMessage(doc.OuterXml, true);
            }
        }


        /// <summary>
        /// Decides the byte rate to throttle to and, if any applies, passes it with the buffer size
        /// to ThMonitor. The whole decision runs under ThrottleLock.
        /// </summary>
        void onlineObject_Throttle()
        {

            lock (ThrottleLock)
            {
                bool shouldThrottle = false;

                int nLimitSpeed = 0;

                // true if we want to throttle even if we are not in the specified period .... as the user started something manually .... 
                if (bShouldRunTrottleNow())
                {
                    shouldThrottle = true;
                    // Inside the throttle window, a positive forced cap is combined with the
                    // configured ThrottleSpeedBytes.
                    int nCappedSpeed = (int)_Settings._OnlineSettings.GetForcedCapSpeedinBytes();
                    if (nCappedSpeed > 0)
                    {
                        // The smaller of the two rates wins, and a configured -1 means the cap
                        // alone applies. For example, cap 50000 and configured 80000 give 50000;
                        // cap 90000 and configured 80000 give 80000.
                        nLimitSpeed = (nCappedSpeed <= _Settings._Configurations.ThrottleSpeedBytes
                                        || _Settings._Configurations.ThrottleSpeedBytes == -1) ? nCappedSpeed : _Settings._Configurations.ThrottleSpeedBytes;
                    }
                    else
                    {
                        nLimitSpeed = _Settings._Configurations.ThrottleSpeedBytes;
                    }
                }
                else
                {
                    // Outside the window, throttling happens only if a forced cap above zero is
                    // set, and then at exactly that cap.
                    int nCappedSpeed = (int)_Settings._OnlineSettings.GetForcedCapSpeedinBytes();
                    if (nCappedSpeed > 0)
                    {
                        shouldThrottle = true;
                        nLimitSpeed = nCappedSpeed;
                    }
                }

                // A limit of -1, which can only come from the configured speed, turns throttling
                // off.
                if (nLimitSpeed == -1)
                {
                    shouldThrottle = false;
                }

                // Important Note -> If the speedsampling mechanism to be changed make sure this function is also changed 
                if (shouldThrottle)
                {
                        // The rate is always paired with the current BufferSize from the settings
                        // instance.
                        ThMonitor(Dalvonia.Settings.GetInstance()._OnlineSettings.BufferSize, nLimitSpeed);
                }

            }


        }

        /// <summary>
        /// Returns true when throttling is enabled and either timed throttling is off or the
        /// current time falls inside the window. Start and end times are minutes since midnight.
        /// </summary>
        bool bShouldRunTrottleNow()
        {
            Dalvonia.Settings oSettings = Dalvonia.Settings.GetInstance();

            bool shouldRun = false;

            if (oSettings._Configurations.ThrottleEnabled)
            {
                if (oSettings._Configurations.EnableTimedThrottling)
                {
                    int nStartTime = oSettings._Configurations.ThrottleStartTime;
                    int nEndTime = oSettings._Configurations.ThrottleEndTime;
                    // TotalMinutes includes fractions, so for example 22:30:30 becomes 1350.5.
                    double dCurrnetMinutes = DateTime.Now.TimeOfDay.TotalMinutes;

                    // A time exactly equal to either endpoint counts as inside. This matters for
                    // windows that cross midnight, where the range test below leaves the endpoints
                    // out.
                    if (dCurrnetMinutes == nStartTime)
                        return true;

                    if (dCurrnetMinutes == nEndTime)
                        return true;

                    // Example: start 1320 (22:00) and end 360 (06:00). At 1380 (23:00) the time is
                    // not between 360 and 1320, so the result is true; at 720 (12:00) it is false.
                    if (nStartTime > nEndTime)
                    {
                        // means that the nStartTime is after 12:00 AM  and nEndTime is before 12:00 AM
                        return (!(dCurrnetMinutes >= nEndTime && dCurrnetMinutes <= nStartTime));
                    }
                    else
                    {
                        // For a same-day window such as 540 to 1020, both endpoints are inclusive.
                        return (dCurrnetMinutes >= nStartTime && dCurrnetMinutes <= nEndTime);
                    }
                }
                else
                {
                    shouldRun = true;
                }
            }

            return shouldRun;
        }

        /// <summary>
        /// For each path, removes the first queued upload whose CallBackPath matches it, ignoring
        /// case. Paths with no match are ignored, and the list is not locked here.
        /// </summary>
        public void AbortFile(List<string> filePaths)
        {
            if (lstFilesToBeUploaded == null)
                return;

            foreach (string sPath in filePaths)
            {
                foreach (OnlineFile oFile in lstFilesToBeUploaded)
                {
                    if (string.Compare(oFile.CallBackPath, sPath, true) == 0)
                    {
                        // The break is needed: going on with the foreach after Remove would throw
                        // InvalidOperationException, because the list was changed during
                        // enumeration.
                        lstFilesToBeUploaded.Remove(oFile);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Single-path form of the method above: only the first case-insensitive CallBackPath match
        /// is removed.
        /// </summary>
        public void AbortFile(string filePath)
        {
            if (lstFilesToBeUploaded == null)
                return;

            foreach (OnlineFile oFile in lstFilesToBeUploaded)
            {
                if (string.Compare(oFile.CallBackPath, filePath, true) == 0)
                {
                    lstFilesToBeUploaded.Remove(oFile);
                    break;
                }
            }
        }

        /// <summary>
        /// Starts two background threads, one running SendSpeedToUI and one running
        /// oBandWidthMonitor_Elapsed. As background threads they do not keep the process alive.
        /// Exceptions are only printed to the debug output.
        /// </summary>
        public void StartSpeedMonitorThread()
        {
            try
            {
                Debug.Print("\n\n\nDalvoniaOnlineManager.StartSpeedMonitorThread Entered --> Reset AbortSpeed Event signal then start threads...\n\n\n");
                // The abort event is reset first; the sampling loop checks it with WaitOne(0) and
                // would otherwise return at once.
                _AbortSpeedCalculation.Reset();

                _SpeedDispatcherThread = new Thread(SendSpeedToUI);
                _SpeedDispatcherThread.IsBackground = true;
                _SpeedDispatcherThread.Start();

                _UploadBandWidthMonitorThread = new Thread(oBandWidthMonitor_Elapsed);
                _UploadBandWidthMonitorThread.IsBackground = true;
                _UploadBandWidthMonitorThread.Start();

                Debug.Print("\n\n\nDalvoniaOnlineManager.StartSpeedMonitorThread --> Both SpeedMonitorThreads started successfully...\n\n\n");
            }
            catch (Exception exx)
            {
                Debug.Print("---Exception in DalvoniaOnlineManager.StartSpeedMonitorThread --> \n{0}", exx);
            }
        }

        /// <summary>
        /// Signals the sampler to stop, then waits for the upload monitor thread. It joins for up
        /// to 5 s, sleeps 1 s, then polls once per second up to SpeedSamplePopulationLimit more
        /// times. If the thread is still alive, it calls Thread.Abort. The field is always set to
        /// null at the end.
        /// </summary>
        public void AbortSpeed()
        {
            try
            {
                if (_AbortSpeedCalculation != null)
                {
                    _AbortSpeedCalculation.Set();
                }

                // Join(5000) returns after five seconds even if the thread has not ended.
                if (_UploadBandWidthMonitorThread != null && _UploadBandWidthMonitorThread.IsAlive)
                    _UploadBandWidthMonitorThread.Join(5000);

                Thread.Sleep(1000);

                if (_UploadBandWidthMonitorThread != null && _UploadBandWidthMonitorThread.IsAlive)
                {
                    int nDeltExtraTime = 0;
                    // Each loop pass adds one second. With a limit of 10, for example, there are
                    // at most ten more seconds of waiting before the forced abort.
                    do
                    {
                        Thread.Sleep(1000);
                        nDeltExtraTime++;
                    }
                    while (_UploadBandWidthMonitorThread.IsAlive && nDeltExtraTime < SpeedSamplePopulationLimit);
                    if (_UploadBandWidthMonitorThread.IsAlive)
                    {
                        Debug.Print("AbortSpeed . oBandWidthMonitor Thread still alive . FORCE ABORTING.....");
                        _UploadBandWidthMonitorThread.Abort();
                    }
                }
                _UploadBandWidthMonitorThread = null;
            }
            catch (Exception exx)
            {
                Debug.Print("---Exception in DalvoniaOnlineManager.AbortSpeed \n {0}", exx);
            }
        }

        #region Optimized using waitHandle

        /// <summary>
        /// Sampling loop: every 500 ms it turns the change in actualTotalUpload and
        /// actualDownloaded into a per-second figure. It pushes that figure into qUploadTimes and
        /// qDownloadTimes and sends the computed speeds as a SpeedInfo pipe message. It returns
        /// when the abort event is set, when a download is being aborted, or when bOperationAborted
        /// is set.
        /// </summary>
        private void oBandWidthMonitor_Elapsed_Original()
        {
            try
            {
                // The thread runs with the invariant culture, so the numbers formatted into the
                // SpeedInfo message do not depend on the machine's regional settings.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                // The current counters become the baseline, so the first sample measures only
                // bytes moved after the thread started.
                dLastBytesSent = this.actualTotalUpload;

                dLastBytesRecived = this.actualDownloaded;
            }
            catch (Exception)
            {
                ologger.LogToFile("Failed to Create Performance Counter for the Process ", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Exception);
            }

            #region mySTueff
            // The sampling interval is 500 ms, which is why each delta is doubled below to get
            // bytes per second.
            const int nTick = 500;

            #endregion


            while (true)
            {
                // After each sleep the loop first checks the abort event, then returns if the
                // current action is a download and bDownloadAbort is set.
                Thread.Sleep(nTick);

                try
                {
                    // new implementation
                    if (_AbortSpeedCalculation.WaitOne(0))
                        return;

                    // opt1 , only auto abort if action is download ...... 

                    if (enumCurrentAction == OnlineAction.Download && this.bDownloadAbort)
                        return;

                    double dTempCurrentBytesSent = 0;
                    double dTempCurrentBytesRecived = 0; ;

                    // The delta since the last tick: 3000 bytes uploaded in one 500 ms tick
                    // becomes a sample of 6000 bytes per second.
                    dTempCurrentBytesSent = this.actualTotalUpload - dLastBytesSent;
                    dTempCurrentBytesRecived = this.actualDownloaded - dLastBytesRecived;

                    Debug.Print("{0} Current Bytes send Since last Check : {1}", DateTime.Now, dTempCurrentBytesSent);

                    // update historical values 
                    dLastBytesSent = this.actualTotalUpload;
                    dLastBytesRecived = this.actualDownloaded;



                    #region updated impl here lets see

                    // When throttling is off, zero-byte ticks are not recorded for upload; when it
                    // is on, every tick is recorded, including zero.
                    if (!_Settings._Configurations.IsThrottleEnabledNow)
                    {
                        if (dTempCurrentBytesSent * 2 > 0)
                        {
                            lock (qUploadTimes)
                            {
                                if (_AbortSpeedCalculation.WaitOne(0))
                                    return;

                                if (qUploadTimes.Count > 0)
                                    qUploadTimes.Dequeue();

                                // The queue is emptied of its one item before each enqueue, so
                                // qUploadTimes holds at most the latest sample.
                                qUploadTimes.Enqueue(dTempCurrentBytesSent * 2);

                                Debug.Print("* Enqueue {0} in uploadTimes Queue . Current Count : {1} ", dTempCurrentBytesSent * 2, qUploadTimes.Count);
                            }
                        }
                    }
                    else
                    {
                        lock (qUploadTimes)
                        {
                            if (_AbortSpeedCalculation.WaitOne(0))
                                return;

                            if (qUploadTimes.Count > 0)
                                qUploadTimes.Dequeue();

                            qUploadTimes.Enqueue(dTempCurrentBytesSent * 2);
                            Debug.Print("* Enqueue {0} in uploadTimes Queue . Current Count : {1} ", dTempCurrentBytesSent * 2, qUploadTimes.Count);

                        }
                    }

                    if (!_Settings._Configurations.IsThrottleEnabledNow)
                    {

                        if (dTempCurrentBytesRecived * 2 > 0)
                        {
                            lock (qDownloadTimes)
                            {
                                // Once the download queue holds more than
                                // SpeedSamplePopulationLimit samples, a tick removes one old
                                // sample and does not add the new one. Below that count, each tick
                                // adds its sample.
                                if (qDownloadTimes.Count > SpeedSamplePopulationLimit)
                                {
                                    if (qDownloadTimes.Count > 0)
                                        qDownloadTimes.Dequeue();
                                }
                                else
                                    qDownloadTimes.Enqueue(dTempCurrentBytesRecived * 2);
                            }
                        }
                    }
                    else
                    {
                        lock (qDownloadTimes)
                        {
                            if (qDownloadTimes.Count > SpeedSamplePopulationLimit)
                            {
                                if (qDownloadTimes.Count > 0)
                                    qDownloadTimes.Dequeue();
                            }
                            else
                                qDownloadTimes.Enqueue(dTempCurrentBytesRecived * 2);
                        }
                    }


                    // Download and upload speeds from dCalculateDownloadSpeed and
                    // dCalculateUploadSpeed are sent on every tick. The false argument differs
                    // from the true used for the completion messages.
                    vSendPipeMessage((string.Format(XmlTemplates.SpeedInfo, sGUID, nID, dCalculateDownloadSpeed(), dCalculateUploadSpeed())), false);
                    #endregion

                    if (_AbortSpeedCalculation.WaitOne(0))
                        return;

                    // Besides the abort event, an aborted operation also ends the loop; exceptions
                    // inside a tick are logged and the loop continues.
                    if (this.bOperationAborted)
                        return;
                }
                catch (Exception exx)
                {
                    ologger.LogException(exx.Message, exx);
                }
            }
        }

        #endregion

        #region OnlineManager Initializtion And Destructor
        /// <summary>
        /// Disposes the handler object and clears the reference, so a second call finds it null and
        /// does nothing.
        /// </summary>
        public void vDispose()
        {
            if (onlineObject != null)
            {
                onlineObject.Dispose();
            }

            onlineObject = null;
        }


        #endregion
    }
}
