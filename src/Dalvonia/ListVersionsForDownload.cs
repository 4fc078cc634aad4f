/*
 * Builds the list of backed-up file versions to restore by asking the online service, through
 * oBririRo, about each selected machine's folders and files, and feeds every returned version into
 * a RestoreWorkers instance. GetVersionsList splits each machine's selection into folder batches
 * of five and file batches of up to 2000. It sends each batch with
 * vSendOnlineHandlerRequestWithType and then polls _batchCompleteEvent every 500 ms until a reply
 * handler ends the batch. The handler filters each returned version, adds it to the worker's
 * restore and delta lists, asks for further pages while the reply reports more, and resends on
 * errors; it passes the outcome back through _bLastResultSuccess and _lastErrorCode. For cold
 * storage restores the rejected file IDs go back to the service as a skip list, and after all
 * machines a start request is sent through a fresh oBririRo before completion is reported.
 */
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using JalteTra;
using LanreNor;
using BririRo;
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Linq;
using System.Diagnostics;
namespace Dalvonia
{
    /// <summary>
    /// All per-listing state lives in instance fields shared by GetVersionsList and the reply
    /// handlers, so one instance runs one listing at a time. SetSettings must be called before any
    /// request is sent.
    /// </summary>
    public class ListVersionsForDownload : OnlineHandlerBase
    {
        /// <summary>
        /// Page size sent as Limit in normal restores. It is also the number of single files
        /// GetVersionsList puts into one file batch.
        /// </summary>
        private const long _Limit = 2000;
        /// <summary>
        /// Page size sent as Limit in cold storage restores.
        /// </summary>
        private const long _LimitCS = 2000;
        /// <summary>
        /// Bound on _nResends: error replies are resent only while the counter is below it.
        /// </summary>
        private const int _MaxResends = 3;
        /// <summary>
        /// Set by AbortPopulation and polled with a zero timeout by every wait loop and after each
        /// reply page. Nothing in this class resets it, so once it is set, every later listing on
        /// this instance stops at its first check.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        /// <summary>
        /// Manual-reset handshake between the sending loop and the handlers. The sender resets it
        /// before each request and spins until a handler sets it after the last page, a final error
        /// or an abort.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        /// <summary>
        /// File IDs sent as the Skip list of cold storage requests. It stays null for normal
        /// restores unless SetAbortList is called.
        /// </summary>
        private List<string> _filesToAbort;

        /// <summary>
        /// Must come before the first request, because both send methods throw when no settings
        /// were given. Only the first request of the instance turns these settings into
        /// _settingsDoc, so a later call does not change what is sent.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Copies the given IDs into a new list, so later changes to the caller's list are not
        /// seen; a null argument keeps the current list. In a cold storage restore each reply page
        /// clears the list again before its own rejections are added.
        /// </summary>
        public void SetAbortList(List<string> abortList)
        {
            if (abortList == null) return;
            _filesToAbort = new List<string>();
            _filesToAbort.AddRange(abortList);
        }

        /// <summary>
        /// Only signals the event. The running loop or handler notices it at its next check and
        /// returns without raising the complete or error events.
        /// </summary>
        public void AbortPopulation()
        {
            if (_abortEvent != null)
                _abortEvent.Set();
        }

        /// <summary>
        /// Page number sent as Index. It goes up by one for each further page of a batch and is set
        /// back to 0 when a batch ends, so single-file hashes are sent only with page 0.
        /// </summary>
        private long _Index = 0;
        /// <summary>
        /// Marker read from the reply when Settings.GetInstance().IsIntelli() is true and sent back
        /// with the next page; it is reset to 0 together with _Index.
        /// </summary>
        private long _MarkerID = 0;
        private MachineInfo _info = null;
        /// <summary>
        /// The batch being listed, mapping each request path to whether it is a folder. The request
        /// builder reads it for every page and every resend, so it is cleared only after a batch
        /// ends.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest = null;
        /// <summary>
        /// Target of every resend and next-page request. It points at
        /// vSendOnlineHandlerRequestWithType while listing and is switched to
        /// vSendStartHandlerRequest for the cold storage start, so retries repeat the right
        /// request.
        /// </summary>
        private event SendRequestDel _delSendReq = null;
        /// <summary>
        /// Count of versions that got past every skip check, across all batches, pages and machines
        /// of one GetVersionsList call; it is reported through eventDownloadListFilesProgress.
        /// </summary>
        private long _nTotalFilesProcessed = 0;
        private int _nResends = 0;
        /// <summary>
        /// Progress is raised at most once per 100 ms span while a page is parsed. Starting at
        /// DateTime.MinValue makes the first counted version of a listing always report.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);
        private RestoreWorkers _RestoreWorker = null;
        /// <summary>
        /// Alternative restore names keyed by the hash of the original path in server form. It is
        /// filled while the requests are built and read for every returned version in normal
        /// restores. GetVersionsList does not clear it, so entries from earlier calls on the
        /// instance remain.
        /// </summary>
        private Dictionary<ulong, string> AlternativeNames = new Dictionary<ulong, string>();
        private Settings thisSettings = null;
        public bool ForceResetCSJobs = false;

        public ListVersionsForDownload()
            :
            base()
        {
            _abortEvent = new ManualResetEvent(false);
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete = null;
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress = null;
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError = null;

        #region -------- METHODS --------

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
        }

        /// <summary>
        /// Kind of the batch in flight. It is passed with every resend so the repeated request has
        /// the same IsFolder value and skips the same entries.
        /// </summary>
        bool _isFolder = false;

        /// <summary>
        /// Builds the action pair for one listing page, the cached settings document followed by a
        /// request built from _ListfilesRequest, _Index and _MarkerID, and hands it to oBririRo.
        /// GetVersionsList then waits for the reply on the handlers it subscribed.
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null) throw new Exception("Invalid settings");

            if (_settingsDoc == null)
            {
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }

            _ActionsDocs = null;

            _ActionsDocs = new XmlDocument[]
            {
                _settingsDoc
                , xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder)
            };

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Works like vSendOnlineHandlerRequestWithType but sends the cold storage start request,
        /// which carries the job ID and skip list the listing left. Its signature matches
        /// SendRequestDel, so it can replace the listing method as the resend target.
        /// </summary>
        public void vSendStartHandlerRequest(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null) throw new Exception("Invalid settings");

            if (_settingsDoc == null)
            {
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }

            _ActionsDocs = null;

            _ActionsDocs = new XmlDocument[]
            {
                _settingsDoc
                , xDocCreateColdStorageStartXML(oMachineInfo, isFolder)
            };

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Folder batch size: every fifth folder, and the last one, triggers a send. With 12
        /// folders the three sends carry 5, 5 and 2 paths.
        /// </summary>
        int foldersLimit = 5;

        /// <summary>
        /// Runs the whole listing on the calling thread and blocks it, polling every 500 ms, until
        /// all batches and the optional cold storage start are done. It ends by raising one of
        /// eventDownloadListFilesComplete or eventDownloadListFilesError, or neither when aborted.
        /// Invalid arguments are passed to oBririRo_ErrorOccurred and the method returns.
        /// </summary>
        public void GetVersionsList(MachineInfo Info, Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> machinesList, RestoreWorkers worker)
        {
            if (machinesList == null || machinesList.Count == 0 || worker == null || Info == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.ERROR_ONLINE_INVALID_ARGUMENTS, "Invalid argument specified to download");
                return;
            }

            // Counters and paging state are reset here so that the first request starts at page 0
            // with no marker.
            _Files.Clear();
            _info = Info;
            _Index = 0;
            _MarkerID = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;
            _RestoreWorker = worker;
            _ListfilesRequest = new Dictionary<string, bool>();

            // Replies to listing requests arrive through these two handlers, and the resend
            // delegate starts out pointing at the listing request.
            oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            _delSendReq = new SendRequestDel(this.vSendOnlineHandlerRequestWithType);

            // The Skip element of a cold storage request is built from this list, so an empty one
            // is created when SetAbortList was not called.
            if (_RestoreWorker.bIsColdStorageRestore && _filesToAbort == null)
                _filesToAbort = new List<string>();

            Dictionary<string, bool> FolderRequests = new Dictionary<string, bool>();
            Dictionary<string, bool> FileRequests = new Dictionary<string, bool>();

            // Machines are handled one after another. The per-machine fields set here are read by
            // the request builder and the reply handler, so they must be set before the machine's
            // first send.
            foreach (var machineItem in machinesList)
            {
                _bLastResultSuccess = false;
                _sourceMachineGUID = machineItem.Key;
                _sourceMachineFlags = machineItem.Value.MachineFlags;
                _coldRestoreJob = machineItem.Value.ColdJobID;
                FolderRequests.Clear();
                FileRequests.Clear();

                foreach (RestoreWorkers.RestoreItemInfo item in machineItem.Value.Items)
                {
                    if (item.Folder)
                    {
                        // The loop works on a copy of the keys so that entries can be removed from
                        // FolderRequests during the scan.
                        List<string> inFoldersList = FolderRequests.Keys.ToList();
                        bool bInChosen = false;

                        for (int i = inFoldersList.Count - 1; i >= 0; i--)
                        {
                            string currentFolderWithBackSlash = PathHelper.AddBS(item.Path);
                            string keyPathWithSlash = PathHelper.AddBS(inFoldersList[i]);

                            // The new folder lies inside a folder already chosen (the kept path is
                            // a prefix of it), so the parent's request already covers it and the
                            // new path is not added below.
                            if (string.Compare(currentFolderWithBackSlash, 0, keyPathWithSlash, 0, keyPathWithSlash.Length, false) == 0)
                            {
                                bInChosen = true;
                                break;
                            }
                            //parent folder selected
                            else if (string.Compare(currentFolderWithBackSlash, 0, keyPathWithSlash, 0, currentFolderWithBackSlash.Length, false) == 0)
                            {
                                // The kept folder lies inside the new one, so it is dropped and
                                // the new folder replaces it. With kept C:\A\B and new C:\A, the
                                // first four characters of C:\A\B\ equal C:\A\, so the kept path
                                // is removed. The added trailing backslash keeps C:\AB from
                                // matching C:\A, and both comparisons are case-sensitive.
                                FolderRequests.Remove(inFoldersList[i]);
                            }
                        }

                        // A duplicate path is covered by its earlier entry, so each selected folder
                        // is requested once per machine.
                        if (!bInChosen)
                            FolderRequests[item.Path] = item.Folder;
                    }
                    else
                    {
                        // Single files are keyed by path, so a file selected twice for one machine
                        // is requested once.
                        FileRequests[item.Path] = item.Folder;

                        if (!String.IsNullOrEmpty(item.AlternativeName))
                        {
                            // The key is the hash of the original path in the server's form ('/'
                            // separators, no ':'). The response handler hashes each returned path
                            // to find the name it should be restored under.
                            AlternativeNames[HashGenerator.uComputeHashForString(item.Path.Replace('\\', '/').Replace(":", ""))] = item.AlternativeName;
                        }
                    }
                }

                // The folder and file requests are emptied at the start of each machine, so only
                // this machine's requests are sent under its GUID.
                if (FolderRequests.Count == 0)
                    _bLastResultSuccess = true;
                // cntr counts the entries put into batches so far in the current loop; a send
                // happens at every multiple of the batch size and at the last entry.
                int cntr = 0;

                foreach (KeyValuePair<string, bool> req in FolderRequests)
                {
                    // Abort is checked before each entry is added, so an abort between batches
                    // stops before the next send.
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }

                    cntr++;

                    _ListfilesRequest[req.Key] = req.Value;

                    if (cntr % foldersLimit == 0 || cntr == FolderRequests.Keys.Count)
                    {
                        _isFolder = true;

                        // Reset before sending so that a set left by the previous batch cannot end
                        // this wait early.
                        _batchCompleteEvent.Reset();

                        vSendOnlineHandlerRequestWithType(Info, true);

                        // Polling instead of a blocking wait lets an abort end the wait within
                        // about half a second.
                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }

                            Thread.Sleep(500);
                        }

                        // A handler ends a batch with _bLastResultSuccess false only once the
                        // resends are used up. The listing then stops for all remaining machines.
                        if (!_bLastResultSuccess)
                        {
                            eventDownloadListFilesError.Invoke(_lastErrorCode);
                            return;
                        }

                        // The next batch starts from an empty request list at page 0 with no
                        // marker.
                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }
                }

                // File requests are sent only if the folder phase succeeded. When there are no
                // folders, _bLastResultSuccess was set to true above.
                if (_bLastResultSuccess)
                {
                    _ListfilesRequest.Clear();
                    cntr = 0;

                    foreach (KeyValuePair<string, bool> req in FileRequests)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }

                        cntr++;

                        // Add cannot meet a duplicate key here, because the list was just cleared
                        // and FileRequests keys are unique.
                        _ListfilesRequest.Add(req.Key, req.Value);

                        if (cntr % _Limit == 0 || cntr == FileRequests.Keys.Count)
                        {
                            // With _isFolder false the request carries the file hashes only with
                            // page 0, so every later page of this batch sends an empty file list.
                            _isFolder = false;

                            _batchCompleteEvent.Reset();

                            vSendOnlineHandlerRequestWithType(Info, false);

                            while (!_batchCompleteEvent.WaitOne(0))
                            {
                                if (_abortEvent.WaitOne(0))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }

                                Thread.Sleep(500);
                            }

                            if (!_bLastResultSuccess)
                            {
                                eventDownloadListFilesError.Invoke(_lastErrorCode);
                                return;
                            }

                            _ListfilesRequest.Clear();
                            _Index = 0;
                            _MarkerID = 0;
                        }
                    }
                }
            }

            // After every machine is listed, a cold storage restore must also be started. The
            // start request uses the last machine's job ID and the skip list left by the final
            // page.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                // A new oBririRo instance is created so that replies to the start request go to
                // the start handlers instead of the listing handlers attached to the old instance.
                oBririRo = new BririRo.DalvoniaOnlineManager();
                oBririRo.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_CSStartSuccess);
                oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_CSStrartError);
                // The resend target is switched so that retries and parse failures during the
                // start repeat the start request, not a listing page.
                _delSendReq -= new SendRequestDel(this.vSendOnlineHandlerRequestWithType);
                _delSendReq = new SendRequestDel(this.vSendStartHandlerRequest);
                _batchCompleteEvent.Reset();
                // The second argument is true only when the last machine has no single files selected.
                vSendStartHandlerRequest(Info, FileRequests.Count == 0);

                // Completion waits for the start's answer, and a failed start is reported as an
                // error instead.
                while (!_batchCompleteEvent.WaitOne(0))
                {
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }

                    Thread.Sleep(500);
                }

                if (!_bLastResultSuccess)
                {
                    eventDownloadListFilesError.Invoke(_lastErrorCode);
                    return;
                }
            }

            eventDownloadListFilesComplete.Invoke(_lastErrorCode, _RestoreWorker);
        }

        /// <summary>
        /// Handles both errors raised by oBririRo and error codes found in listing replies. When no
        /// machine info has been stored yet, there is nothing to resend and the error goes straight
        /// to the final branch.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, String errorMessage)
        {
            if (_info != null && _nResends < _MaxResends)
            {
                // An error is handled by resending the current request asynchronously, up to
                // three times in a row, and the same index and marker are reused.
                _nResends++;
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                return;
            }

            // Past that bound the error ends the batch and the waiting sender reports it to
            // listeners.
            _lastErrorCode = errorCode;
            _bLastResultSuccess = false;
            _batchCompleteEvent.Set();
        }

        /// <summary>
        /// Reply handler for the cold storage start. A non-success ErrorCode goes through the start
        /// error handler and its resend bound, while a reply without an ErrorCode counts as
        /// success. Success only sets the event, so GetVersionsList judges it by the
        /// _bLastResultSuccess value the listing left, which is true whenever the listing got this
        /// far.
        /// </summary>
        void oBririRo_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument docResult = new XmlDocument();
                docResult.LoadXml(sMetaActionResult);

                XmlNode errCode = docResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errCode != null)
                {
                    DalvoniaErrorCodes code = (DalvoniaErrorCodes)Convert.ToInt32(errCode.InnerText);
                    if (code != DalvoniaErrorCodes.ERROR_ONLINE_SUCCESS)
                    {
                        oBririRo_CSStrartError(code, null);
                        return;
                    }
                }

                _batchCompleteEvent.Set();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.Error, LogActionType.Other);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.Error, LogActionType.Other);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + e.Message);

                // A start reply that cannot be parsed is sent again without counting toward
                // _nResends.
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        /// <summary>
        /// Follows the same resend rule as oBririRo_ErrorOccurred and shares its counter, which
        /// only a successful listing reply clears. Resends go to _delSendReq, which by now points
        /// at the start request.
        /// </summary>
        void oBririRo_CSStrartError(DalvoniaErrorCodes errorCode, String errorMessage)
        {
            if (_info != null && _nResends < _MaxResends)
            {
                _nResends++;
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                return;
            }

            _lastErrorCode = errorCode;
            _bLastResultSuccess = false;
            _batchCompleteEvent.Set();
        }

        /// <summary>
        /// Records a rejected version's file ID for the next cold storage request. An ID already in
        /// the list is not added twice, and normal restores keep nothing.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if (_RestoreWorker.bIsColdStorageRestore && _filesToAbort != null && !_filesToAbort.Contains(id))
                _filesToAbort.Add(id);
        }

        /// <summary>
        /// Called once per reply page, before that page's versions are judged, so each Skip list
        /// holds only the IDs rejected in the page just parsed.
        /// </summary>
        private void ClearAbortList()
        {
            if (_RestoreWorker.bIsColdStorageRestore)
                _filesToAbort.Clear();
        }

        /// <summary>
        /// Parses one page of a listing reply. It either asks for the next page or a repeat through
        /// _delSendReq, or it ends the batch by setting _batchCompleteEvent with the result in
        /// _bLastResultSuccess.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument docResult = new XmlDocument();
                docResult.LoadXml(sMetaActionResult);

                // A missing ErrorCode element is taken as success; any other code goes through the
                // resend rule of oBririRo_ErrorOccurred.
                XmlNode errCode = docResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errCode != null)
                {
                    DalvoniaErrorCodes code = (DalvoniaErrorCodes)Convert.ToInt32(errCode.InnerText);
                    if (code != DalvoniaErrorCodes.ERROR_ONLINE_SUCCESS)
                    {
                        oBririRo_ErrorOccurred(code, null);
                        return;
                    }
                }

                // Only a reply that passes the error check restarts the resend budget.
                _nResends = 0;

                // Marker handling applies only when the global settings report IsIntelli;
                // otherwise _MarkerID stays 0.
                if (Settings.GetInstance().IsIntelli())
                {
                    XmlNode markerId = docResult.SelectSingleNode("/OnlineApi/Response/Message/MarkerID");
                    if (markerId == null || String.IsNullOrEmpty(markerId.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get MarkerIDNode for restore, the ID was not found in the response");

                        if (_info != null)
                        {
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                            return;
                        }

                        return;
                    }

                    try
                    {
                        _MarkerID = Convert.ToInt64(markerId.InnerText.Trim());
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Failed to parse MarkerID Node for restore, the ID is malformed", e);

                        // With no machine info there is nothing to resend, so the page is still
                        // parsed and the previous marker is kept.
                        if (_info != null)
                        {
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                            return;
                        }
                    }
                }

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode jobid = docResult.SelectSingleNode("/OnlineApi/Response/Message/JobID");
                    if (jobid == null || String.IsNullOrEmpty(jobid.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");

                        if (_info != null)
                        {
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                            return;
                        }

                        return;
                    }

                    // Each job ID is stored once, with the GUID of the machine that produced it. A
                    // repeat from a later page keeps the first entry.
                    if (!_RestoreWorker.sColdStorageJobIDs.ContainsKey(jobid.InnerText))
                        _RestoreWorker.sColdStorageJobIDs.Add(jobid.InnerText, _sourceMachineGUID);

                    // Later pages, later batches and the start request send this job ID instead of
                    // -1.
                    _coldRestoreJob = jobid.InnerText;
                }

                XmlNode fileNode = docResult.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (fileNode == null || fileNode.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");

                    if (_info != null)
                    {
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        return;
                    }

                    return;
                }

                bool bMore = false;
                // IsThereMore decides below whether another page of the same batch is requested.
                bMore = Convert.ToBoolean(fileNode.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList fileNodeList = fileNode.SelectNodes("File");
                if (fileNodeList == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");

                    if (_info != null)
                    {
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        return;
                    }

                    return;
                }

                ClearAbortList();

                foreach (XmlNode single in fileNodeList)
                {
                    try
                    {
                        if (single.Attributes != null)
                        {
                            string fileID = "";

                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                try
                                {
                                    fileID = single.Attributes.GetNamedItem("ID").Value;
                                }
                                catch (Exception) { }
                            }

                            string filepath = single.Attributes.GetNamedItem("Path").Value;
                            if (String.IsNullOrEmpty(filepath))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + filepath, LogActionStatus.Error, LogActionType.BackupManagerOther);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + filepath, LogActionStatus.Error, LogActionType.BackupManagerOther);
                                continue;
                            }

                            string URL = string.Empty;

                            if (!_RestoreWorker.bIsColdStorageRestore)
                            {
                                // Normal restores need a download URL for each version. Cold
                                // storage versions are accepted without one and keep an empty URL.
                                URL = single.Attributes.GetNamedItem("URL").Value;
                                if (String.IsNullOrEmpty(URL))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + filepath, LogActionStatus.Error, LogActionType.BackupManagerOther);
                                    CoreStaticMembers.ologger.LogToFile("Skipping file: " + filepath, LogActionStatus.Error, LogActionType.BackupManagerOther);
                                    continue;
                                }
                            }

                            RestoreFileInfoItem newItem = new RestoreFileInfoItem(false);

                            // Doubled slashes are collapsed before hashing, so paths that differ
                            // only by a doubled slash map to the same key.
                            filepath = filepath.Replace("//", "/");

                            newItem.FilePath = filepath;
                            newItem.DownloadURL = URL;

                            // This hash is the version's key in the worker's restore list and
                            // delta list.
                            ulong hashedPath = HashGenerator.uComputeHashForString(newItem.FilePath);

                            // For normal restores only, the last segment of the path is replaced
                            // by the alternative name chosen for the file. With a path of
                            // "/a/b.txt" and alternative name "c.txt", the result is "/a/c.txt".
                            // The hash is then computed from the new path, as the copy manager does.
                            if (AlternativeNames.ContainsKey(hashedPath) && !_RestoreWorker.bIsColdStorageRestore)
                            {
                                int i = newItem.FilePath.LastIndexOf('/');

                                if (i > -1)
                                    newItem.FilePath = newItem.FilePath.Substring(0, i + 1) +
                                                       AlternativeNames[hashedPath];
                                else
                                    newItem.FilePath = AlternativeNames[hashedPath];

                                newItem.FilePath = newItem.FilePath.Replace("//", "/");
                                hashedPath = HashGenerator.uComputeHashForString(newItem.FilePath);
                            }

                            // Both dates are FILETIME ticks. A missing attribute throws, and the
                            // per-node catch at the end of the loop logs the node and skips it.
                            Int64 mDate = Convert.ToInt64(single.Attributes.GetNamedItem("M_date").Value);
                            Int64 bDate = Convert.ToInt64(single.Attributes.GetNamedItem("B_date").Value);

                            // The date filters and the newer-version checks run only when both
                            // FILETIME values are positive. A version with a zero date skips them
                            // and is left to the path check further down.
                            if (mDate > 0 && bDate > 0)
                            {
                                newItem.ModDate = DateTime.FromFileTime(mDate);
                                newItem.BackupDate = DateTime.FromFileTime(bDate);

                                // With EnableDateRange set, a version whose chosen date lies
                                // outside the inclusive range from DateRangeStart to DateRangeEnd
                                // is rejected, and in cold storage its ID goes to the skip list.
                                // Other DateRangeOption values filter nothing.
                                if (_RestoreWorker.EnableDateRange)
                                {
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            {
                                                if (newItem.ModDate > _RestoreWorker.DateRangeEnd || newItem.ModDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    System.Diagnostics.Debug.Print("ListVersionsForDownload::MetaFunctionComplet ==> Item {0} , with mod date of {1} \n does not lie between the requested range ( {2}  -   {3} )",
                                                        newItem.FilePath, newItem.ModDate, _RestoreWorker.DateRangeStart, _RestoreWorker.DateRangeEnd);
                                                    CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" will not be restored", filepath));
                                                    CoreStaticMembers.ologger.LogToFile(String.Format("The file's modification date does not fall within the specified range: {0}", newItem.ModDate.ToShortDateString()));

                                                    AddToAbortList(fileID);
                                                    continue;
                                                }
                                                break;
                                            }
                                        case RestoreWorkers.DateRangeOptions.BackupDate:
                                            {
                                                if (newItem.BackupDate > _RestoreWorker.DateRangeEnd || newItem.BackupDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" will not be restored", filepath));
                                                    CoreStaticMembers.ologger.LogToFile(String.Format("The file's backup date does not fall within the specified range: {0}", newItem.BackupDate.ToShortDateString()));

                                                    AddToAbortList(fileID);
                                                    continue;
                                                }
                                                break;
                                            }
                                        default:
                                            break;
                                    }
                                }

                                // Keeps the newest version per path: a version is skipped only
                                // when the stored one has a strictly later date of the kind
                                // DateRangeOption selects, so an equal date replaces it. This
                                // check runs even with EnableDateRange off, and other options
                                // never skip.
                                RestoreFileInfoItem existingItem = _RestoreWorker.GetItemInRestoreListByID(hashedPath);
                                if (existingItem != null)
                                {
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            {
                                                if (existingItem.ModDate > newItem.ModDate)
                                                {
                                                    continue;
                                                }
                                                break;
                                            }
                                        case RestoreWorkers.DateRangeOptions.BackupDate:
                                            {
                                                if (existingItem.BackupDate > newItem.BackupDate)
                                                {
                                                    continue;
                                                }
                                                break;
                                            }
                                    }
                                }
                            }

                            // Flag is read as a number and cast to FileFlags.FlagsNumbers. The
                            // Deleted bit rejects the version unless deleted files or a version
                            // restore are requested.
                            newItem.Flags = (FileFlags.FlagsNumbers)Convert.ToInt64(single.Attributes.GetNamedItem("Flag").Value);

                            if ((newItem.Flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted &&
                                !_RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                            {
                                CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", filepath));
                                AddToAbortList(fileID);
                                continue;
                            }

                            newItem.FileAttributes = Convert.ToInt32(single.Attributes.GetNamedItem("Att").Value);
                            newItem.FileSizeCompressed = Convert.ToUInt64(single.Attributes.GetNamedItem("C_Size").Value);
                            newItem.FileSizeFlat = Convert.ToUInt64(single.Attributes.GetNamedItem("O_Size").Value);

                            // A file with no flat size also gets no download size, so it adds
                            // nothing to nTotalDownloadSize.
                            if (newItem.FileSizeFlat == 0)
                                newItem.FileSizeCompressed = 0;

                            // Block versions go into both the restore list and the delta list. A
                            // block source uses hashedPath as its restore key, and any other block
                            // item uses the hash of hashedPath's decimal text, so both parts of
                            // one file get separate restore entries: a path hash of 42 gives the
                            // hash of "42" as the key.
                            if (newItem.IsBlockFile || newItem.IsBlockSource)
                            {
                                try
                                {
                                    if (newItem.IsBlockSource)
                                    {
                                        // An entry with a non-empty FilePath means the key is
                                        // already taken. The version is then skipped without
                                        // counting toward the totals or progress.
                                        RestoreFileInfoItem alreadyExistingOrigFileItem = _RestoreWorker.GetItemInRestoreListByID(hashedPath);
                                        if (!String.IsNullOrEmpty(alreadyExistingOrigFileItem.FilePath))
                                        {
                                            continue;
                                        }

                                        _RestoreWorker.AddOrUpdateItemInRestoreList(hashedPath, newItem);
                                        if (_RestoreWorker.VerifyFileDownload(ref newItem) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(fileID);
                                        }
                                        else
                                        {
                                            if (_RestoreWorker.VerifyHybridLocation(ref newItem) != RestoreWorkers.DownloadVerificationError.Success)
                                            {
                                                AddToAbortList(fileID);
                                            }
                                        }
                                    }
                                    else if (!newItem.IsBlockSource)
                                    {
                                        ulong sourceFileHash = HashGenerator.uComputeHashForString(hashedPath.ToString());
                                        RestoreFileInfoItem alreadyExistingOrigFileItem = _RestoreWorker.GetItemInRestoreListByID(sourceFileHash);
                                        if (!String.IsNullOrEmpty(alreadyExistingOrigFileItem.FilePath))
                                        {
                                            continue;
                                        }

                                        _RestoreWorker.AddOrUpdateItemInRestoreList(sourceFileHash, newItem);
                                        if (_RestoreWorker.VerifyFileDownload(ref newItem) != RestoreWorkers.DownloadVerificationError.Success)
                                        {
                                            AddToAbortList(fileID);
                                        }
                                        else
                                        {
                                            if (_RestoreWorker.VerifyHybridLocation(ref newItem) != RestoreWorkers.DownloadVerificationError.Success)
                                            {
                                                AddToAbortList(fileID);
                                            }
                                        }
                                    }

                                    // The delta entry pairs a file's block source and block item
                                    // under hashedPath. An existing entry is updated, so the half
                                    // that an earlier version added is kept.
                                    RestoreWorkers.DeltaItem deltaItem = _RestoreWorker.GetItemFromDeltaListByID(hashedPath);
                                    if (deltaItem == null)
                                    {
                                        deltaItem = new RestoreWorkers.DeltaItem();
                                        // do not overwrite it if it exists !
                                    }

                                    if (newItem.IsBlockSource)
                                    {
                                        deltaItem.BlockSourceItem = newItem;
                                    }
                                    else
                                    {
                                        deltaItem.BLockItem = newItem;
                                        deltaItem.HasBlockItem = true;
                                    }

                                    _RestoreWorker.AddOrUpdateItemInDeltaList(hashedPath, deltaItem);
                                }
                                catch (Exception e)
                                {
                                    // A failure here is logged, and the version still counts in
                                    // the totals and progress below.
                                    CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + newItem.FilePath, LogActionStatus.Error, LogActionType.Other);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Error, LogActionType.Other);
                                }
                            }
                            else
                            {
                                // The path check is skipped for cold storage, so an item seen
                                // again in a cold-storage restore overwrites the earlier one, and
                                // for dated versions, which the newer-version check above weighed.
                                if (!_RestoreWorker.bIsColdStorageRestore && (mDate <= 0 || bDate <= 0))
                                {
                                    RestoreFileInfoItem alreadyExistingOrigFileItem = _RestoreWorker.GetItemInRestoreListByID(hashedPath);
                                    if (!String.IsNullOrEmpty(alreadyExistingOrigFileItem.FilePath))
                                    {
                                        continue;
                                    }
                                }

                                // The item is added before verification. A failed
                                // VerifyFileDownload or VerifyHybridLocation only puts its ID on
                                // the skip list here.
                                _RestoreWorker.AddOrUpdateItemInRestoreList(hashedPath, newItem);
                                if (_RestoreWorker.VerifyFileDownload(ref newItem) != RestoreWorkers.DownloadVerificationError.Success)
                                {
                                    AddToAbortList(fileID);
                                }
                                else
                                {
                                    if (_RestoreWorker.VerifyHybridLocation(ref newItem) != RestoreWorkers.DownloadVerificationError.Success)
                                    {
                                        AddToAbortList(fileID);
                                    }
                                }
                            }

                            // Totals grow only for versions that got this far; every continue
                            // above leaves them and the progress count unchanged.
                            _RestoreWorker.nTotalCopySize += newItem.FileSizeFlat;
                            _RestoreWorker.nTotalDownloadSize += newItem.FileSizeCompressed;
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                            continue;
                        }
                        _nTotalFilesProcessed++;

                        if (DateTime.Now >= _LastSentProgressDate + _ProgressSpan)
                        {
                            _LastSentProgressDate = DateTime.Now;
                            eventDownloadListFilesProgress(_nTotalFilesProcessed);
                        }

                    }
                    catch (Exception e)
                    {
                        // A malformed node is logged and skipped, and the remaining nodes of the
                        // page are still parsed.
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", LogActionStatus.Error, LogActionType.Other);
                        CoreStaticMembers.ologger.LogToFile("Returned node: " + single.ToString(), LogActionStatus.Error, LogActionType.Other);
                        CoreStaticMembers.ologger.LogException(e.Message, e);
                    }
                }

                // A final progress event is raised after each page regardless of the 100 ms span,
                // so listeners see the exact count.
                eventDownloadListFilesProgress(_nTotalFilesProcessed);

                // An abort ends the batch without changing _bLastResultSuccess or _lastErrorCode
                // and without asking for more pages.
                if (_abortEvent.WaitOne(0))
                {
                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;
                }

                // More pages remain: _Index moves forward and the same batch is requested again
                // with the marker just read. _batchCompleteEvent stays unset, so the sender keeps
                // waiting.
                if (bMore && _info != null)
                {
                    _Index++;
                    _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    return;
                }

                // Last page of the batch: success is recorded and the waiting sender is released.
                _lastErrorCode = DalvoniaErrorCodes.ERROR_ONLINE_SUCCESS;
                _bLastResultSuccess = true;
                _batchCompleteEvent.Set();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.Error, LogActionType.Other);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.Error, LogActionType.Other);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + e.Message);

                // A reply that cannot be parsed leads to a resend of the same page that does not
                // count toward _nResends. This also covers a missing attribute outside the
                // per-node catch, such as IsThereMore.
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        /// <summary>
        /// Builds the cold storage start request: the action header from xmlDocBuildActionHeader
        /// plus a ClientXml element whose inner XML is put together as text. Any exception is
        /// logged and the document built so far is returned, which is null if the header call
        /// threw.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionNode = xDoc.SelectSingleNode("OnlineApi/Action") as XmlElement;

                if (actionNode == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement clientXml = xDoc.CreateElement("ClientXml");

                StringBuilder clientSb = new StringBuilder();

                clientSb.Append("<Root><Settings>");
                clientSb.Append("<Action>StartRestoreCold</Action>");
                clientSb.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                clientSb.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                clientSb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    // -1 is sent when no job ID has been seen yet.
                    string jobID = "-1";
                    if (!String.IsNullOrEmpty(_coldRestoreJob))
                    {
                        jobID = _coldRestoreJob;
                    }

                    clientSb.Append("<JobID><![CDATA[" + jobID + "]]></JobID>");

                    StringBuilder skipFileIds = new StringBuilder();
                    // The IDs are joined with '|', so ["7", "9"] gives 7|9. No separator follows
                    // an ID equal to the last one, and an empty list sends an empty Skip element.
                    if (_filesToAbort.Count > 0)
                    {
                        string lastElement = _filesToAbort[_filesToAbort.Count - 1];

                        foreach (string fileId in _filesToAbort)
                        {
                            skipFileIds.Append(fileId);

                            if (fileId != lastElement)
                                skipFileIds.Append('|');
                        }
                    }

                    clientSb.Append("<Skip><![CDATA[" + skipFileIds.ToString() + "]]></Skip>");
                }

                // The date option is sent as its integer value. A start or end left at
                // DateTime.MinValue is sent as 0, and any other date as UTC FILETIME ticks.
                clientSb.Append("<DATE_OPTION><![CDATA[" + ((int)_RestoreWorker.DateRangeOption) + "]]></DATE_OPTION>");
                clientSb.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                clientSb.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                clientSb.Append("</Settings></Root>");

                clientXml.InnerXml = clientSb.ToString();

                actionNode.AppendChild(clientXml);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, LogActionStatus.Error, LogActionType.Other);
            }
            return xDoc;
        }

        /// <summary>
        /// Builds one listing page request from the current batch, the paging state and the machine
        /// fields. The same method serves first pages, later pages and resends, which differ only
        /// in _Index, _MarkerID and the skip list. Exceptions are logged and the partly built or
        /// null document is returned.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionNode = xDoc.SelectSingleNode("OnlineApi/Action") as XmlElement;

                if (actionNode == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement clientXml = xDoc.CreateElement("ClientXml");

                StringBuilder clientSb = new StringBuilder();

                clientSb.Append("<Root><Settings>");

                // Cold storage restores use their own action name and also send JobID and Skip
                // below.
                clientSb.Append(_RestoreWorker.bIsColdStorageRestore ? "<Action>DownloadMultipleColdRange</Action>" : "<Action>DownloadRange</Action>");
                clientSb.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                clientSb.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                clientSb.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                clientSb.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                clientSb.Append("<MarkerID><![CDATA[" + _MarkerID + "]]></MarkerID>");
                // Both limits are 2000, so the page size is the same either way.
                clientSb.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS.ToString() : _Limit.ToString()) + "]]></Limit>");
                clientSb.Append("<DATE_OPTION><![CDATA[" + ((int)_RestoreWorker.DateRangeOption) + "]]></DATE_OPTION>");
                clientSb.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                clientSb.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string jobID = "-1";
                    if (!String.IsNullOrEmpty(_coldRestoreJob))
                    {
                        jobID = _coldRestoreJob;
                    }

                    clientSb.Append("<JobID><![CDATA[" + jobID + "]]></JobID>");

                    StringBuilder skipFileIds = new StringBuilder();
                    if (_filesToAbort.Count > 0)
                    {
                        string lastElement = _filesToAbort[_filesToAbort.Count - 1];

                        foreach (string fileId in _filesToAbort)
                        {
                            skipFileIds.Append(fileId);

                            if (fileId != lastElement)
                                skipFileIds.Append('|');
                        }
                    }

                    clientSb.Append("<Skip><![CDATA[" + skipFileIds.ToString() + "]]></Skip>");
                }

                clientSb.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");

                // IsHash="1" goes with the entries below, which carry path hashes instead of
                // paths.
                clientSb.Append("<Files IsHash=\"1\">");

                foreach (KeyValuePair<string, bool> entry in _ListfilesRequest)
                {
                    if (String.IsNullOrEmpty(entry.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", LogActionStatus.Error, LogActionType.BackupManagerOther);
                        continue;
                    }

                    // Cold storage entries are left out of normal restores. A batch made up only
                    // of such entries sends an empty Files element.
                    if ((entry.Key.StartsWith("Cold Storage") || entry.Key.StartsWith("Storage")) && !_RestoreWorker.bIsColdStorageRestore)
                    {
                        continue;
                    }

                    string escapedKey = entry.Key;
                    // The source machine's IsMac flag is passed to the hash, so the same path can
                    // hash differently for a Mac source.
                    bool isMac = (_sourceMachineFlags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac;
                    // Single files are sent only with page 0, and later pages of a file batch send
                    // no file entries.
                    if (!entry.Value)
                    {
                        if (_Index == 0)
                        {
                            // Paths are put into server form before hashing: C:\Docs\a.txt becomes
                            // C/Docs/a.txt, and a cold storage path also loses its leading Cold
                            // Storage/ prefix.
                            escapedKey = escapedKey.Replace('\\', '/');
                            escapedKey = escapedKey.Replace(":", "");
                            if (_RestoreWorker.bIsColdStorageRestore && escapedKey.StartsWith("Cold Storage/")) escapedKey = escapedKey.Remove(0, "Cold Storage/".Length);
                            ulong hashForFile = HashGenerator.sComputeHashForString(escapedKey, isMac);
                            clientSb.Append("<File><![CDATA[" + hashForFile + "]]></File>");
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Folders are normalized the same way. The cold storage root itself, named
                        // Cold Storage or Storage in any letter case, is sent as 0 instead of a
                        // hash.
                        bool isColdStorrageRoot = false;

                        escapedKey = escapedKey.Replace('\\', '/');
                        escapedKey = escapedKey.Replace(":", "");

                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            if (escapedKey.StartsWith("Cold Storage/"))
                            {
                                escapedKey = escapedKey.Remove(0, "Cold Storage/".Length);
                            }
                            else if (String.Compare("Cold Storage", escapedKey, true) == 0 || String.Compare("Storage", escapedKey, true) == 0)
                            {
                                isColdStorrageRoot = true;
                            }
                        }

                        string hashForFolder = HashGenerator.sComputeHashForString(escapedKey, isMac).ToString();
                        clientSb.Append("<File><![CDATA[" + (isColdStorrageRoot ? 0.ToString() : hashForFolder) + "]]></File>");
                    }
                }

                clientSb.Append("</Files>");
                clientSb.Append("</Settings></Root>");

                clientXml.InnerXml = clientSb.ToString();

                actionNode.AppendChild(clientXml);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("ListVersionsForDownload --- sCreateListMachinesActionXML Exception ::: " + e.Message, LogActionStatus.Error, LogActionType.Other);
            }
            return xDoc;
        }

        /// <summary>
        /// Accepts every policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        public delegate void ListDownloadFilesCompleteDelegate(DalvoniaErrorCodes code, RestoreWorkers worker);
        public delegate void ListDownloadFilesErrorDelegate(DalvoniaErrorCodes code);
        public delegate void ListDownloadFilesProgressDelegate(Int64 nTotalFilesProcessed);
        /// <summary>
        /// Both send methods share this signature, which lets _delSendReq switch between listing
        /// and starting while the resend calls stay the same.
        /// </summary>
        private delegate void SendRequestDel(MachineInfo info, bool isFolder);

        #endregion //-------- METHODS ----------

        #region -------- VARIABLES --------

        private readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();
        private XmlDocument _settingsDoc = null;
        private XmlDocument[] _ActionsDocs = null;

        /// <summary>
        /// Outcome of the last finished batch. The handlers write it, and GetVersionsList reads it
        /// after _batchCompleteEvent is set; _lastErrorCode is also what the complete event
        /// reports.
        /// </summary>
        private bool _bLastResultSuccess = true;
        private DalvoniaErrorCodes _lastErrorCode = DalvoniaErrorCodes.ERROR_ONLINE_SUCCESS;

        /// <summary>
        /// GUID of the machine being listed, stored with each new cold storage job ID.
        /// </summary>
        string _sourceMachineGUID = "";
        /// <summary>
        /// Flags of the machine being listed. Only the IsMac bit is used, when request paths are
        /// hashed.
        /// </summary>
        MachineInfo.FlagsNumbers _sourceMachineFlags = MachineInfo.FlagsNumbers.None;

        /// <summary>
        /// Job ID for the machine being listed. It is first taken from the selection and then
        /// replaced by the JobID of each cold storage reply.
        /// </summary>
        string _coldRestoreJob = "";

        #endregion //-------- VARIABLES --------
    }
}
