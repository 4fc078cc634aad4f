/*
 * Asks the server which cold-storage files of one job are ready to download, then folds each
 * returned file entry into the restore worker's list. vSendOnlineHandlerRequest checks that
 * settings, worker and job ID are set and sends a settings document plus a ListCompletedCold
 * action through oBririRo. That action carries the file IDs received in the previous batch.
 * oBririRo_MetaFunctionCompleteEvent parses the reply, records this batch's IDs, and updates
 * restore items and range chunks. It adds their hashes to success or failure sets that persist
 * until ResetCounts, then raises eventCSListFilesComplete. A server error code or a parse failure
 * goes to oBririRo_ErrorOccurred, which raises eventDownloadListFilesError instead.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml;
using JalteTra;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;

#endregion

namespace Dalvonia
{
    public class ColdStorageListCompleteHandler : OnlineHandlerBase
    {
        /// <summary>
        /// Both dictionaries serve as sets keyed by path hash or chunk hash; the value is always 0,
        /// so a key reported twice is stored once. They accumulate across responses until
        /// ResetCounts clears them.
        /// </summary>
        private Dictionary<ulong, int> _successKeys;
        private Dictionary<ulong, int> _failedKeys;
        /// <summary>
        /// Counts file nodes that had no usable Path; these cannot be hashed, so they appear in
        /// neither key set.
        /// </summary>
        private ulong _nFailedCount;
        private DalvoniaErrorCodes _LastError;

        public ColdStorageListCompleteHandler()
        {
            _delSendReq += vSendOnlineHandlerRequest;

            _successKeys = new Dictionary<ulong, int>();
            _failedKeys = new Dictionary<ulong, int>();
            _nFailedCount = 0;
            _LastError = DalvoniaErrorCodes.NoException;
        }
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public delegate void ColdStorageListCompleteDelegate(DalvoniaErrorCodes code,
            List<ulong> SuccessKeys, List<ulong> FailedKeys, ulong nUnknownFailsCount,bool isThereMore);

        public event ColdStorageListCompleteDelegate eventCSListFilesComplete;

        public delegate void ColdStorageListErrorDelegate(DalvoniaErrorCodes code);

        public event ColdStorageListErrorDelegate eventDownloadListFilesError;

        /// <summary>
        /// Reset to true at each request and replaced only when the reply's Files node carries
        /// attributes.
        /// </summary>
        private bool _bIsThereMore = true;

        /// <summary>
        /// Maps a job ID to the file IDs seen in the latest reply. It is cleared at the start of
        /// each reply and echoed back in the next request's FileIDs, as returned by GetLastCSIDs or
        /// restored through SetLastReceivedIDs.
        /// </summary>
        private Dictionary<string, List<int>> _ReceivedIDs = new Dictionary<string, List<int>>();

        private delegate void SendRequestDel(MachineInfo info);

        private event SendRequestDel _delSendReq = null;


        private Settings thisSettings = null;

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        private RestoreWorkers _worker = null;

        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }

        /// <summary>
        /// Does not touch _LastError, _bIsThereMore or _ReceivedIDs; only the per-file tallies
        /// start over.
        /// </summary>
        public void ResetCounts()
        {
            _successKeys.Clear();
            _failedKeys.Clear();
            _nFailedCount = 0;
        }

        /// <summary>
        /// Returns a new list each call, so callers may modify it without changing the handler's
        /// set.
        /// </summary>
        public List<ulong> GetSuccessKeys()
        {
            return new List<ulong>(_successKeys.Keys);
        }

        public List<ulong> GetFailedKeys()
        {
            return new List<ulong>(_failedKeys.Keys);
        }

        public ulong GetFailedCount()
        {
            return _nFailedCount;
        }

        public DalvoniaErrorCodes GetLastError()
        {
            return _LastError;
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, and the next reply clears and refills
        /// it.
        /// </summary>
        public Dictionary<string, List<int>> GetLastCSIDs()
        {
            return _ReceivedIDs;
        }

        public bool IsThereMore()
        {
            return _bIsThereMore;
        }

        public void SetLastReceivedIDs(Dictionary<string, List<int>> lastrecieved)
        { 
            // Copies the outer dictionary, but the inner lists are the caller's own instances.
            _ReceivedIDs = new Dictionary<string,List<int>>(lastrecieved);
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // nothing
        }

        private string _coldJobId = "";

        /// <summary>
        /// Must be preceded by SetSettings and SetWorker, or it throws before anything is sent. The
        /// job ID is stored in _coldJobId, which both the request builder and the reply parser use
        /// as the key in _ReceivedIDs.
        /// </summary>
        public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo, string ColdJobID)
        {
            Debug.Print("\n\n\n*******************\n ColdStorageListCompleteHandler.vSendOnlineHandlerRequest ==> Request the server for readyness of CS download .... \n*********************\n\n\n");

            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            if (_worker == null) 
                throw new Exception("No Worker is specified");

            if (string.IsNullOrEmpty(ColdJobID))
            {
                throw new Exception("No JobID specified");
            }

            _bIsThereMore = true;
            _LastError = DalvoniaErrorCodes.NoException;

            _coldJobId = ColdJobID;
            // Removing the handlers before adding them keeps repeated requests from attaching them
            // twice and processing each reply more than once.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;

            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            // The settings document must come before the action document;
            // xDocCreateColdStorageListCompleteActionXML reads _coldJobId and _ReceivedIDs, so the
            // assignments above must happen first.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(thisSettings,false,false), xDocCreateColdStorageListCompleteActionXML(oMachineInfo) }, true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            Debug.Print("\n\n-----  ColdStorageListCompleteHandler.oBririRo_ErrorOccurred . Code : {0} . Message :{1}\n\n",errorCode,string.IsNullOrEmpty(errorMessage) ? "NULL":errorMessage);
            // Records the code for GetLastError and tells the subscriber.
            _LastError = errorCode;
            // Called both for transport errors and from the reply parser, so subscribers see
            // server error codes and parse failures through this one event.
            if (eventDownloadListFilesError != null)
                eventDownloadListFilesError(errorCode);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received cold storage complete response");
            Debug.Print("\n\n\n*******************\n CColdStorageListCompleteHandler.oBririRo_MetaFunctionCompleteEvent  .... \n*********************\n\n\n");
            // Clearing here means the IDs of the previous batch are dropped even when this reply
            // turns out to be an error.
            _ReceivedIDs.Clear();
            try
            {
                XmlDocument xdocResult = new XmlDocument();
                xdocResult.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes retErrorCode = DalvoniaErrorCodes.NoException;

                XmlNode xNodeErrorCode = xdocResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeErrorCode != null)
                {
                    Debug.Print("\n\n\n*******************\n CColdStorageListCompleteHandler.oBririRo_MetaFunctionCompleteEvent  Error Code : {0} .... \n*********************\n\n\n",xNodeErrorCode.InnerText);

                    // A non-zero code routes to the error event and returns without raising
                    // eventCSListFilesComplete, so the success and failure sets stay unchanged.
                    retErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeErrorCode.InnerText);
                    if (retErrorCode != DalvoniaErrorCodes.NoException)
                    {
                        oBririRo_ErrorOccurred(retErrorCode, "Error List CS");
                        return;
                    }
                }
                
                XmlNode xnFiles = xdocResult.SelectSingleNode("/OnlineApi/Response/Message/Files");
                
                if (xnFiles != null && xnFiles.Attributes != null)
                {
                    // The comparison ignores case: "True" or "TRUE" gives true, and any other
                    // value gives false.
                    _bIsThereMore = xnFiles.Attributes.GetNamedItem("IsThereMore").Value.ToLower() == "true" ? true : false;
                }
                
                XmlNodeList xnlFiles = xnFiles.SelectNodes("File");

                if (xnlFiles != null)
                {
                    if(xnlFiles.Count > 0)
                        CoreStaticMembers.ologger.LogToFile("Received new batch of ready files");

                    // Each node gets its own try block, so a bad entry is logged and skipped while
                    // the rest of the batch is still processed.
                    foreach (XmlNode xNodeFile in xnlFiles)
                    {
                        try
                        {
                            string path = xNodeFile.Attributes != null ? xNodeFile.Attributes.GetNamedItem("Path").Value : "";
                            // Collapses doubled slashes before the path is hashed, so "a//b" and
                            // "a/b" map to the same restore item.
                            path = path.Replace("//","/");
                           
                            //fix for a particular case which causes the path to start with Server prefix
                            if(path.StartsWith("NETWORK"))
                            {
                                path = path.Remove(0, "NETWORK".Length);
                            }

                            if (string.IsNullOrEmpty(path))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + path, LogActionStatus.Failure, LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, LogActionStatus.Failure, LogActionType.File);
                                _nFailedCount++;
                                continue;
                            }

                            CoreStaticMembers.ologger.LogToFile("###### " + path + " ############");

                            bool bSkipPresent = false;
                            bool bIsValid = true;
                            bool bIsMarkedForDeletion = false;
                            bool bIsFakeComplete = false;

                            // The flag is read before the status checks; the deletion test below
                            // marks an entry only when the worker neither restores deleted files
                            // nor does a version restore.
                            FileFlags.FlagsNumbers flag = (FileFlags.FlagsNumbers)Convert.ToInt64(xNodeFile.Attributes.GetNamedItem("Flag").Value);
                            if ((flag & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted && !_worker.bRestoreDeletedFiles && !_worker.IsVersionRestore)
                            {
                                bIsMarkedForDeletion = true;
                            }

                            string strSrvStat = string.Empty;
                            strSrvStat = xNodeFile.Attributes != null ? xNodeFile.Attributes.GetNamedItem("Status").Value : "";


                            // Status "2" marks the entry as failed but does not skip it: it still
                            // reaches the restore list and ends up in the failed set.
                            if (strSrvStat == "2")
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed status from server for file: " + path, LogActionStatus.Failure, LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, LogActionStatus.Failure, LogActionType.File);
                                bIsValid = false;
                            }

                            //Fake Complete
                            else if(strSrvStat=="3")
                            {
                                // Status "3" is accepted without a download URL; the URL check
                                // below is waived for it.
                                bIsFakeComplete = true;
                                bIsValid = true;
                            }


                            string strFileUrl = string.Empty;
                            strFileUrl = xNodeFile.Attributes != null ? xNodeFile.Attributes.GetNamedItem("URL").Value : "";

                            if (string.IsNullOrEmpty(strFileUrl) && !bIsFakeComplete)
                            {
                                CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + path, LogActionStatus.Failure, LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, LogActionStatus.Failure, LogActionType.File);
                                bIsValid = false;
                            }

                            string strFileID = string.Empty;
                            strFileID = xNodeFile.Attributes != null ? xNodeFile.Attributes.GetNamedItem("ID").Value : "";

                            if (string.IsNullOrEmpty(strFileID))
                            {
                                CoreStaticMembers.ologger.LogToFile("No ID specified for file: " + path, LogActionStatus.Failure, LogActionType.File);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + path, LogActionStatus.Failure, LogActionType.File);
                                // Without an ID the entry is not recorded in _ReceivedIDs, and the
                                // whole restore-list step below is skipped.
                                bSkipPresent = true;
                            }
                            else
                            {
                                if (!_ReceivedIDs.ContainsKey(_coldJobId))
                                    _ReceivedIDs[_coldJobId] = new List<int>() { Convert.ToInt32(strFileID) };

                                else
                                _ReceivedIDs[_coldJobId].Add(Convert.ToInt32(strFileID));


                                // A deleted entry that will not be restored still has its ID
                                // echoed back to the server, but is counted neither as success nor
                                // as failure.
                                if (bIsMarkedForDeletion)
                                {
                                    continue;
                                }
                            }

                            ulong ulEnd = 0;
                            ulong ulStart = 0;
                            // A missing Start or End leaves that bound at 0. Only a value that
                            // fails to convert as an unsigned number invalidates the file; an
                            // inverted range is just logged.
                            try
                            {
                                string strFileStartRange = xNodeFile.Attributes != null ? xNodeFile.Attributes.GetNamedItem("Start").Value : "";
                                if (string.IsNullOrEmpty(strFileStartRange))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No Start range specified for file: " + path, LogActionStatus.Failure, LogActionType.File);
                                }
                                else
                                {
                                    ulStart = Convert.ToUInt64(strFileStartRange);
                                }


                                string strFileEndRange = xNodeFile.Attributes != null ? xNodeFile.Attributes.GetNamedItem("End").Value : "";
                                if (string.IsNullOrEmpty(strFileEndRange))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No End range specified for file: " + path, LogActionStatus.Failure, LogActionType.File);
                                }
                                else
                                {
                                    ulEnd = Convert.ToUInt64(strFileEndRange);
                                }

                                if (ulStart >= ulEnd && ulEnd != 0)
                                {
                                    CoreStaticMembers.ologger.LogError("Specified ranges for file are invalid: " + path);
                                    CoreStaticMembers.ologger.LogError(string.Format("Start range: {0}\t End Range: {1}",ulStart,ulEnd));
                                }

                            }
                            catch (Exception ecp)
                            {
                                CoreStaticMembers.ologger.LogException("Failed reading a required info for file: " + path);
                                CoreStaticMembers.ologger.LogException("File will be skipped");
                                CoreStaticMembers.ologger.LogException("Exception Message: ", ecp);
                                bIsValid = false;
                            }


                            if (!bSkipPresent)
                            {
                                bool isBlockLvl = ((flag & FileFlags.FlagsNumbers.BlockLevel) == FileFlags.FlagsNumbers.BlockLevel);
                                bool isBlockSrc = ((flag & FileFlags.FlagsNumbers.BlockSource) == FileFlags.FlagsNumbers.BlockSource);

                                ulong ulPathHash = 0;

                                // A file that is block level but not a block source is keyed by
                                // hashing the decimal text of the path hash. All others use the
                                // path hash directly, and this must match the key under which the
                                // worker stored the item.
                                if (isBlockLvl && !isBlockSrc)
                                {
                                    ulPathHash = HashGenerator.uComputeHashForString(HashGenerator.uComputeHashForString(path).ToString());
                                }
                                else
                                {
                                    ulPathHash = HashGenerator.uComputeHashForString(path);
                                }

                                var item = _worker.GetItemInRestoreListByID(ulPathHash);

                                // An item whose flat size is 0 is dropped from this batch entirely
                                // and enters neither key set.
                                if (item != null && item.FileSizeFlat == 0)
                                    continue;

                                var bIsItemPresent = item != null;
                                bool bIsChunkInvalid = false;

                                if (bIsItemPresent)
                                {
                                    item.DownloadURL = strFileUrl;
                                    item.CSFileID = Convert.ToUInt64(strFileID);

                                    item.FakeComplete = bIsFakeComplete;

                                    if (bIsFakeComplete)
                                        bIsValid = true;


                                    // Once a ranged file's restore has finished, later chunks of
                                    // it are ignored and are recorded in neither set.
                                    if (item.IsRangedFile && _worker.IsItemRestoreFinished(ulPathHash))
                                    {
                                        CoreStaticMembers.ologger.LogError(string.Format("File: {0} has already failed restore, we'll skip this chunk", item.FilePath));
                                        bIsChunkInvalid = true;
                                    }
                                }

                                if (!bIsChunkInvalid && bIsItemPresent)
                                {

                                    ulong ulChunkPathHash = 0;

                                    if (!string.IsNullOrEmpty(item.FilePath))
                                    {
                                        //if we have a range end, and the range is not full then we mark the item as being rangd
                                        if (ulEnd != 0 && (ulEnd < item.FileSizeCompressed - 1||(ulEnd <= item.FileSizeCompressed -1 && ulStart!=0)))
                                        {
                                            item.IsRangedFile = true;
                                            RestoreChunkInfo chunkInfo = new RestoreChunkInfo()
                                            {
                                                RangeStart = ulStart,
                                                RangeEnd = ulEnd,
                                                IsFinished = false,
                                                DownloadURL = strFileUrl,
                                            };

                                            // The chunk key hashes the concatenated decimal text
                                            // of path hash, start and end. For example, path hash
                                            // 12 with range 0 to 99 hashes "12099".
                                            ulChunkPathHash = HashGenerator.uComputeHashForString(string.Format("{0}{1}{2}", ulPathHash,ulStart,ulEnd));

                                            item.AddOrUpdateChunkInfo(ulChunkPathHash, chunkInfo);
                                            // The chunk is stored on the item, persisted through
                                            // the worker, and mapped back to its parent hash, so
                                            // later lookups by chunk hash can find the file.
                                            _worker.InsertChunkItemInDB(ulPathHash, ulChunkPathHash, chunkInfo);
                                            _worker.AddChunkReference(ulChunkPathHash, ulPathHash);

                                            CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} has a range download", path));
                                            CoreStaticMembers.ologger.LogToFile(string.Format("Range Start: {0} >>> Range End: {1}", chunkInfo.RangeStart, chunkInfo.RangeEnd));
                                        }
                                        else if (item.IsRangedFile)
                                        {
                                            CoreStaticMembers.ologger.LogError("Error downloading file: " + path);
                                            CoreStaticMembers.ologger.LogError("The file was previously given a range download and then got removed");
                                            bIsValid = false;
                                            ulChunkPathHash = ulPathHash;
                                        }

                                        _worker.AddOrUpdateItemInRestoreList(ulPathHash, item, true);
                                    }
                                    else
                                    {
                                        CoreStaticMembers.ologger.LogError("File not found in restore list");
                                        CoreStaticMembers.ologger.LogError("File: " + path);
                                        CoreStaticMembers.ologger.LogError("##### Skipping file #####");
                                        continue;
                                    }

                                    ulong ulHashToStore = 0;

                                    // Ranged items are tallied per chunk, others per file, so a
                                    // caller may receive chunk hashes mixed with path hashes.
                                    ulHashToStore = item.IsRangedFile ? ulChunkPathHash : ulPathHash;

                                    if (bIsValid)
                                    {
                                        _successKeys[ulHashToStore] = 0;
                                    }
                                    else
                                    {
                                        _failedKeys[ulHashToStore] = 0;
                                    }

                                 }
                            }
                        }
                        catch (Exception ecp)
                        {
                            CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", LogActionStatus.Failure, LogActionType.Generic);
                            CoreStaticMembers.ologger.LogToFile("Returned node: " + xNodeFile.ToString(), LogActionStatus.Failure, LogActionType.Generic);
                            CoreStaticMembers.ologger.LogException(ecp.Message, ecp);
                        }

                    }
                }
                // Raised even when the batch held no files; the lists passed are cumulative since
                // the last ResetCounts, not just this batch.
                if (eventCSListFilesComplete != null)
                    eventCSListFilesComplete(retErrorCode, GetSuccessKeys(), GetFailedKeys(), _nFailedCount, _bIsThereMore);
            }
            catch (Exception ecp)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing completed cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ecp);
                // Any exception outside the per-file blocks, such as malformed XML, is reported as
                // ActionFail and no completion event is raised.
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.ActionFail, "Failed parsing completed cold storage response");
            }
        }

        /// <summary>
        /// Builds a MetaFunction action whose ClientXml carries the account details, the machine
        /// GUID, the job ID and the file IDs to acknowledge. On an exception it logs and returns
        /// whatever document exists so far, possibly null.
        /// </summary>
        private XmlDocument xDocCreateColdStorageListCompleteActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdocColdStorageDownloadListCompleteAction = null;

            try
            {
                string sAccountBackupGuid = Guid.NewGuid().ToString();

                xdocColdStorageDownloadListCompleteAction = xmlDocBuildActionHeader("MetaFunction", 1, "");


                XmlElement xActionNode = (XmlElement)xdocColdStorageDownloadListCompleteAction.SelectSingleNode("OnlineApi/Action");


                XmlElement xNodeClientXML = xdocColdStorageDownloadListCompleteAction.CreateElement("ClientXml");

                StringBuilder sbData = new StringBuilder();
                sbData.Append("<Root><Settings>");
                sbData.Append("<Action>ListCompletedCold</Action>");
                sbData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbData.Append(string.Format("<JobID><![CDATA[{0}]]></JobID>",_coldJobId));

                StringBuilder stbIDs = new StringBuilder();

                //Loop over the called jobs
                foreach (var item in _ReceivedIDs)
                {
                    List<int> ids = new List<int>();

                    if (!_ReceivedIDs.TryGetValue(_coldJobId, out ids))
                    {
                        continue;
                    }
                    //loop over the restore jobs

                    //fallback safe
                    if (ids == null || ids.Count == 0)
                    {
                        continue;
                    }

                    foreach (int nID in ids)
                    {
                        // Joins IDs with a pipe and no leading separator; IDs 5 and 9 become
                        // "5|9".
                        stbIDs.Append(stbIDs.Length == 0 ? nID.ToString() : "|" + nID);
                    }
                }

                sbData.Append("<FileIDs><![CDATA[" + stbIDs.ToString() + "]]></FileIDs>");

                sbData.Append("</Settings></Root>");
                xNodeClientXML.InnerXml = sbData.ToString();

                // If the header has no Action node, the ClientXml element is built but not
                // attached.
                if (xActionNode != null) xActionNode.AppendChild(xNodeClientXML);

            }
            catch (Exception ec)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ec.Message, LogActionStatus.Failure, LogActionType.Generic);
            }

            return xdocColdStorageDownloadListCompleteAction;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
