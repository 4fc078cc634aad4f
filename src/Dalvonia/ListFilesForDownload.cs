/*
 * Builds the restore file list for one or more source machines by asking the online service,
 * through oBririRo, which backed-up files match hashed folder and file paths. GetFilesList runs on
 * the caller's thread. For each machine it collapses nested folders, then sends folders in groups
 * of five, plain files in groups of 2000 and versioned files one at a time. After each send it
 * polls _batchCompleteEvent every 500 ms while watching _abortEvent. Responses arrive in
 * oBririRo_MetaFunctionCompleteEvent, which adds accepted files to the RestoreWorkers lists, asks
 * for further pages of the same batch, and sets _batchCompleteEvent only on the final page, on
 * abort or after repeated errors. For cold storage, rejected item IDs are carried into the next
 * request's Skip element, and an optional last phase sends a start request for each collected job
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

using JalteTra;
using System.Diagnostics;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Class used to generate the file list for restore
    /// This is achieved through the OnlineApi by requesting
    /// the list of file to download which match a given
    /// file path hash
    /// </summary>
    public class ListFilesForDownload : OnlineHandlerBase
    {
        #region Public Stuff

        /// <summary>
        /// Raised at the end of GetFilesList with _lastErrorCode, which is None after a successful
        /// final page, and with the worker that was passed in.
        /// </summary>
        public delegate void ListDownloadFilesCompleteDelegate(LanreNor.DalvoniaErrorCodes code, RestoreWorkers worker);

        public delegate void ListDownloadFilesErrorDelegate(LanreNor.DalvoniaErrorCodes code);

        /// <summary>
        /// Receives the running count of response entries that got through processing; entries
        /// dropped by a filter, as duplicates or for a missing Path or URL are not counted.
        /// </summary>
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);

        /// <summary>
        /// All three public events are raised without a null check, so callers subscribe to them
        /// before GetFilesList runs.
        /// </summary>
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete = null;
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress = null;
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError = null;


        #endregion Public Stuff

        #region Private Const Members

        /// <summary>
        /// Page size requested in non-cold listings, and also the number of plain files
        /// GetFilesList packs into one request.
        /// </summary>
        private const long _Limit = 2000;
        /// <summary>
        /// the maximum number of records requested per cold storage request
        /// </summary>
        private const long _LimitCS = 2000;
        /// <summary>
        /// the maximum number of times in a row a request that failed with an error is resent
        /// </summary>
        private const int _MaxResends = 3;

        #endregion Private Const Members

        #region Private Members

        /// <summary>
        /// Set by AbortPopulation and polled with zero timeouts. As a manual-reset event that is
        /// never reset here, it stays signaled for the rest of this instance's life.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        /// <summary>
        /// Handshake between GetFilesList and the response handlers: reset before each send, set
        /// when a batch ends in success, failure or abort.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        
        #region Restore Params

        /// <summary>
        /// Holding the current index for restore ( used when more results exist than specified limit )
        /// </summary>
        private long _Index = 0;
        /// <summary>
        /// Read from the MarkerID element of each response when Settings reports IsIntelli, echoed
        /// back in the next page request, and reset to 0 between batches.
        /// </summary>
        private long _MarkerID = 0;

        /// <summary>
        /// The machine passed to GetFilesList, kept so handlers can resend the current request;
        /// resends are skipped while it is null.
        /// </summary>
        private MachineInfo _info = null;

        private readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();

        private XmlDocument _settingsDoc = null;
        /// <summary>
        /// Pair handed to the manager on each send: the cached settings document first, the freshly
        /// built action document second.
        /// </summary>
        private XmlDocument[] _ActionsDocs = null;

        /// <summary>
        /// Current batch. The key is the item path; the value is true for a folder and false for a
        /// file, and the request builder treats the two differently.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest = null;

        /// <summary>
        /// Number of all files processed until now
        /// </summary>
        private long _nTotalFilesProcessed = 0;

        /// <summary>
        /// Number of resends in a row of a request that failed with an error
        /// </summary>
        private int _nResends = 0;

        /// <summary>
        /// MinValue makes the first processed entry raise a progress event at once. After that,
        /// progress is raised at most once per 100 ms, plus once per page.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);

        /// <summary>
        /// Reference to originator
        /// </summary>
        RestoreWorkers _RestoreWorker = null;

        /// <summary>
        /// Source listing flag
        /// </summary>
        bool _isFolder = false;

        /// <summary>
        /// guid of the machine this list was sent from
        /// </summary>
        string _sourceMachineGUID = "";

        /// <summary>
        /// flags of the source machine
        /// </summary>
        MachineInfo.FlagsNumbers _sourceMachineFlags = MachineInfo.FlagsNumbers.None;
        /// <summary>
        /// Holds the ID for the current cold restore job
        /// </summary>
        string _coldRestoreJob = "";

        /// <summary>
        /// Version number when performing a Version restore
        /// </summary>
        int _VersionNumber = -1;

        /// <summary>
        /// Flag to indicate that the request is for a version restore
        /// </summary>
        bool _VersionRestore = false;

        /// <summary>
        /// Contains the list of files to be aborted restored
        /// </summary>
        private List<string> _filesToAbort;

        /// <summary>
        /// limit of folders and files sent at each request
        /// </summary>
        int foldersLimit = 5;

        #endregion Restore Params

        /// <summary>
        /// Force reset for the cold storage job ( when user has specified new destination path or filter for the already-downloading job )
        /// </summary>
        public bool ForceResetCSJobs = false;

        /// <summary>
        /// Target of every resend. During listing it points at the listing request; for the cold
        /// storage start phase it is swapped to vSendStartHandlerRequest, so a retry repeats the
        /// right kind of call.
        /// </summary>
        private event SendRequestDel _delSendReq;
        private delegate void SendRequestDel(MachineInfo oMachineInfo, bool isFolder);

        /// <summary>
        /// refrence to current settings
        /// </summary>
        private Settings thisSettings = null;

        /// <summary>
        /// Result of last request
        /// </summary>
        private bool _bLastResultSuccess = true;

        /// <summary>
        /// code of last error if any
        /// </summary>
        private LanreNor.DalvoniaErrorCodes _lastErrorCode = LanreNor.DalvoniaErrorCodes.None;

        /// <summary>
        /// Maps the hash of an item's path, in '/' form without ':', to the name it is restored
        /// under. Filled in GetFilesList and read when File nodes are parsed.
        /// </summary>
        private readonly Dictionary<ulong, string> AlternativeNames = new Dictionary<ulong, string>();

        private readonly List<ulong> _versionsRequests = new List<ulong>();

        /// <summary>
        /// Versioned files of the current machine, keyed by path. Cleared for each machine; each
        /// entry is listed in its own request.
        /// </summary>
        private readonly Dictionary<string, RestoreWorkers.RestoreItemInfo> _versionsList = new Dictionary<string, RestoreWorkers.RestoreItemInfo>();
        #endregion Private Members

        #region Public Methods
        /// <summary>
        /// Both events start unsignaled. SetSettings must be called before any request is built, or
        /// the send methods throw.
        /// </summary>
        public ListFilesForDownload()
            : base()
        {
            _abortEvent = new ManualResetEvent(false);
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Sets the Settings object that would be used for this request
        /// </summary>
        /// <param name="settings"></param>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Sends a request to stop building the file list for restore
        /// </summary>
        public void AbortPopulation()
        {
            // A running GetFilesList notices this at its next poll, within about 500 ms when it is
            // waiting on a batch. The response handler also stops paging after the current page.
            if(_abortEvent != null) _abortEvent.Set();
        }

        /// <summary>
        /// Returns the live list, not a copy. It is null unless a cold storage restore has run, and
        /// it holds only the IDs rejected from the most recently parsed page.
        /// </summary>
        public List<string> GetAbortList()
        {
            return _filesToAbort;
        }

        #endregion Public Methods

        #region Public Override Methods

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Does nothing. Requests go through vSendOnlineHandlerRequestWithType and
        /// vSendStartHandlerRequest, which also take the folder flag.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            
        }

        /// <summary>
        /// Builds and hands off one listing request. The settings document is created once and
        /// reused, while the action document is rebuilt on every call so it reflects the current
        /// _Index, _MarkerID, _ListfilesRequest and version fields. GetFilesList calls this
        /// directly, and _delSendReq calls it for follow-up pages and retries. The answer arrives
        /// through the events hooked in GetFilesList.
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(MachineInfo oMachineInfo, bool isFolder)
        {
            // SetSettings must have supplied settings before the first send.
            if (thisSettings == null)
                throw new Exception("Invalid settings");

            if (_settingsDoc == null)
            {
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }

            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[2];
            _ActionsDocs[0] = _settingsDoc;
            _ActionsDocs[1] = xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder);

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Same pattern as the listing send, but with the cold storage start action. Used in the
        /// last phase of GetFilesList and as the resend target during that phase.
        /// </summary>
        public void vSendStartHandlerRequest(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings");

            if (_settingsDoc == null)
            {
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }

            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[2];
            _ActionsDocs[0] = _settingsDoc;
            _ActionsDocs[1] = xDocCreateColdStorageStartXML(oMachineInfo, isFolder);

            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Creates and starts the whole file list pop routine ( for restore )
        /// </summary>
        /// <param name="machinesList">
        /// all machines used to restore from
        /// </param>
        /// <param name="Info">
        /// machine info containing the machine we are using for restore
        /// </param>
        public void GetFilesList(MachineInfo Info, ref Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> machinesList,
            RestoreWorkers worker, bool startCS = false)
        {
            // Bad input is reported through the error handler rather than an exception, and
            // nothing is sent.
            if (machinesList == null || machinesList.Count == 0 ||
                worker == null || Info == null)
            {
                oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes.RestoringProcessInvalidParameter,
                    "Invalid argument specified to download");
                return;
            }

            // Reset on every call so a reused instance starts paging, counting and progress from
            // zero.
            _Files.Clear();
            _info = Info;
            _Index = 0;
            _MarkerID = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;
            _RestoreWorker = worker;
            _ListfilesRequest = new Dictionary<string, bool>();

            // Answers and errors for every listing request come back through these two handlers,
            // which may run on another thread while this method polls.
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;

            // During listing, resends repeat the listing request with the current folder flag.
            _delSendReq = vSendOnlineHandlerRequestWithType;

            // The abort list exists only for cold storage; AddToAbortList, ClearAbortList and the
            // Skip builders depend on that.
            if (_RestoreWorker.bIsColdStorageRestore) _filesToAbort = new List<string>();

            var folders = new Dictionary<string, bool>();
            var files = new Dictionary<string, bool>();

            foreach (var pair in machinesList)
            {
                // Cleared for each machine. It becomes true only when a final page succeeds, or
                // right away below when the machine has no folders.
                _bLastResultSuccess = false;

                _sourceMachineGUID = pair.Key;
                _sourceMachineFlags = pair.Value.MachineFlags;
                // The job ID stored for this machine is sent with its requests and may be replaced
                // by the JobID a response returns. It is written back at the end of the machine
                // loop.
                _coldRestoreJob = pair.Value.ColdJobID;
                folders.Clear();
                files.Clear();
                _versionsList.Clear();
                _VersionRestore = false;

                foreach (var item in pair.Value.Items)
                {
                    if (item.Folder)
                    {
                        // Snapshot of the keys, because entries may be removed inside the loop.
                        var keys = folders.Keys.ToList();
                        bool bInSaved = false;
                        // Compares the new folder with every kept one, newest first, after both
                        // pass through PathHelper.AddBS. string.Compare with a length and
                        // ignoreCase true acts as a case-insensitive prefix test.
                        for (int k = keys.Count - 1; k >= 0; k--)
                        {
                            string newPath = PathHelper.AddBS(item.Path);
                            string savedPath = PathHelper.AddBS(keys[k]);


                            // The kept path is a prefix of the new one, so the new folder lies
                            // inside a kept folder and is dropped. For a kept 'C:\Data\' and a new
                            // 'C:\Data\Sub\', the first 8 characters match and bInSaved becomes
                            // true.
                            if (string.Compare(
                                       newPath, 0, savedPath, 0, savedPath.Length, true) == 0)
                            {
                                bInSaved = true;
                                break;
                            }
                            else if (string.Compare(
                                                 newPath, 0, savedPath, 0,
                                                 newPath.Length, true) == 0)
                            {
                                // The new path is a prefix of the kept one, so the kept folder
                                // lies inside the new one and is removed. With kept 'C:\Data\Sub\'
                                // and new 'C:\Data\', the kept entry goes and the new one is added
                                // below. The scan continues, since several kept folders may sit
                                // under the new one.
                                folders.Remove(keys[k]);
                            }

                        }

                        // The value is always true in this branch, which marks the entry as a
                        // folder for the request builder.
                        if (!bInSaved)
                            folders[item.Path] = item.Folder;
                    }
                    else
                    {
                        // A version above -1 asks for a specific version, so such files skip the
                        // batched file list and are listed one by one later.
                        if (item.Version > -1)
                        {
                            _versionsList[item.Path] = item;
                            _versionsRequests.Add(HashGenerator.uComputeHashForString(item.Path));

                        }
                        else
                            files[item.Path] = item.Folder;

                        //save alternative names if any exist
                        if (!string.IsNullOrEmpty(item.AlternativeName))
                        {
                            // Alternative names are keyed by the hash of the item's path in the server's
                            // form ('/' separators, no ':'). The response parser looks them up by the
                            // hash of each returned path.
                            AlternativeNames[HashGenerator.uComputeHashForString(item.Path.Replace('\\', '/').Replace(":", ""))] = item.AlternativeName;
                        }
                    }
                }
                // With no folders, the file phase below must still run, so the flag is set by
                // hand.
                if (folders.Count == 0)
                    _bLastResultSuccess = true;
                long i = 0;
                foreach (var folderEntry in folders)
                {
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }

                    i++;
                    _ListfilesRequest.Add(folderEntry.Key, folderEntry.Value);
                    // Sends every fifth folder plus the remainder: 12 folders go out as batches
                    // after folders 5, 10 and 12.
                    if (i % foldersLimit == 0 || i == folders.Keys.Count)
                    {
                        _isFolder = true;
                        // Reset before sending so a signal left from the previous batch cannot end
                        // the wait early.
                        _batchCompleteEvent.Reset();

                        vSendOnlineHandlerRequestWithType(Info, true);

                        // The handler thread sets the event; abort is checked between 500 ms
                        // sleeps.
                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }
                            Thread.Sleep(500);
                        }

                        // A failed batch stops the population for all remaining machines, and the
                        // complete event is not raised.
                        if (!_bLastResultSuccess)
                        {
                            eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }

                        // Paging state belongs to a single batch, so it starts over for the next
                        // one.
                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }

                }
                //folders restored start files
                if (_bLastResultSuccess)
                {
                    // Files are listed only after every folder batch of this machine has
                    // succeeded.
                    _ListfilesRequest.Clear();
                    i = 0;
                    foreach (var fileEntry in files)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                        i++;
                        _ListfilesRequest.Add(fileEntry.Key, fileEntry.Value);
                        // Same grouping with a group size of 2000: 4500 files go out as batches
                        // after files 2000, 4000 and 4500.
                        if (i % _Limit == 0 || i == files.Keys.Count)
                        {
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
                                eventDownloadListFilesError(_lastErrorCode);
                                return;
                            }

                            _ListfilesRequest.Clear();
                            _Index = 0;
                            _MarkerID = 0;
                        }

                    }
                    //handle version requests

                    _ListfilesRequest.Clear();

                    i = 0;
                    // Each version entry is a one-file request carrying V_Number. _VersionRestore
                    // stays true until the next machine's loop resets it.
                    foreach (var version in _versionsList)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                        //for version restore we can not send multiple files for listing the version

                        _ListfilesRequest.Add(version.Key, false);

                        _isFolder = false;
                        _VersionNumber = version.Value.Version;
                        _VersionRestore = true;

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
                            eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }

                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }
                }

                // machinesList values are changed in place, so the caller sees the job ID the
                // server returned.
                pair.Value.ColdJobID = _coldRestoreJob;
            }

            //cold storage start restore request
            if (_RestoreWorker.bIsColdStorageRestore & startCS)
            {
                // Runs only for cold storage with startCS set; both operands of & are evaluated.
                // Each job collected from the listing responses gets a new manager instance with
                // the start handlers attached. The isFolder argument uses the files dictionary as
                // the last machine left it.
                foreach (var jobId in _RestoreWorker.sColdStorageJobIDs)
                {
                    _coldRestoreJob = jobId.Key;
                    //we have to communicate with the server, discard previous action doc
                    oBririRo = new BririRo.DalvoniaOnlineManager();

                    oBririRo.MetaFunctionCompleteEvent += oBririRo_CSStartSuccess;
                    oBririRo.ErrorOccurred += oBririRo_CSStrartError;

                    _delSendReq -= vSendOnlineHandlerRequestWithType;
                    _delSendReq = vSendStartHandlerRequest;

                    _batchCompleteEvent.Reset();

                    // Each job's start is answered before the next job or completion, and a failed
                    // start is reported as an error instead.
                    vSendStartHandlerRequest(Info, files.Count == 0);

                    while (!_batchCompleteEvent.WaitOne(0))
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }

                        Thread.Sleep(500);
                    }

                    // _bLastResultSuccess still holds the true value left by the listing phase
                    // unless a start handler sets it false, because oBririRo_CSStartSuccess only
                    // signals.
                    if (!_bLastResultSuccess)
                    {
                        eventDownloadListFilesError(_lastErrorCode);
                        return;
                    }
                }
            }


            // Reached once every machine's batches, and any start requests, have succeeded.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);
        }

        /// <summary>
        /// Handles transport errors and error codes found in listing responses. Resends go through
        /// BeginInvoke, so the retry runs on a thread-pool thread while this call returns.
        /// _nResends counts errors in a row and is reset by any readable answer: errors 1 to 3 each
        /// trigger a resend, and the fourth fails the batch. GetFilesList also calls this for
        /// invalid arguments.
        /// </summary>
        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            Debug.Print("ListFilesForDownload.oBririRo_ErrorOccurred => {0} , {1}", errorCode, errorMessage);

            //resend request, up to three times in a row
            if (_info != null && _nResends < _MaxResends)
            {
                _nResends++;
                // The async result is not awaited; the answer to the retry arrives through the
                // same handlers.
                var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                return;
            }

            // Past that bound the error ends the batch and the waiting loop in GetFilesList
            // reports it.
            _lastErrorCode = errorCode;
            _bLastResultSuccess = false;
            _batchCompleteEvent.Set();
        }

        /// <summary>
        /// Handles the answer to a cold storage start request. A missing or zero ErrorCode counts
        /// as success and releases the wait. A nonzero code goes to the start error handler and its
        /// retry count. An unparsable answer is logged and resent without counting toward the
        /// limit.
        /// </summary>
        void oBririRo_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument result = new XmlDocument();
                result.XmlResolver = null;
                result.LoadXml(sMetaActionResult);
                XmlNode error = result.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (error != null)
                {
                    int errorCode = Convert.ToInt32(error.InnerText);
                    if (errorCode != 0)
                    {
                        oBririRo_CSStrartError((LanreNor.DalvoniaErrorCodes)errorCode, null);
                        return;
                    }
                }

                // A successful start resets the error run and signals the waiting loop; it does
                // not touch the success flag.
                _nResends = 0;
                _batchCompleteEvent.Set();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation",
                    LogActionStatus.failure, LogActionType.Exception);

                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult,
                    LogActionStatus.failure, LogActionType.Exception);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                //resend request
                var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        /// <summary>
        /// Same retry rule as oBririRo_ErrorOccurred: up to three resends of the start request in a
        /// row, then the batch fails with the given code.
        /// </summary>
        void oBririRo_CSStrartError(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (_info != null && _nResends < _MaxResends)
            {
                _nResends++;
                var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                return;
            }

            _lastErrorCode = errorCode;
            _bLastResultSuccess = false;
            _batchCompleteEvent.Set();
        }


        /// <summary>
        /// Adds a server item ID to the Skip list, only for cold storage and only once, so each ID
        /// appears once in the pipe-joined Skip element. For a non-cold restore, or when there is
        /// no list, the first operand returns before Contains runs.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if (!(_RestoreWorker.bIsColdStorageRestore && _filesToAbort != null)
                || _filesToAbort.Contains(id))
                return;
            _filesToAbort.Add(id);
        }

        /// <summary>
        /// Called at the start of each page, so the next request's Skip element holds only IDs
        /// rejected from the page just parsed.
        /// </summary>
        private void ClearAbortList()
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;
            _filesToAbort.Clear();
        }

        #endregion Public Override Methods

        #region Private Methods

        /// <summary>
        /// Parses one listing page in a fixed order: error code, then the marker in IsIntelli mode,
        /// then the cold storage JobID, then the Files node. A missing marker, JobID or Files node
        /// is logged and the same request is resent without touching _nResends. Each File node is
        /// filtered and added to the worker's restore list. Then the next page is requested with
        /// _Index plus one, or the batch is marked successful.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument result = new XmlDocument();
                result.XmlResolver = null;
                result.LoadXml(sMetaActionResult);
                XmlNode error = result.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (error != null)
                {
                    // ErrorCode is numeric and is cast to the error enum; None lets parsing
                    // continue.
                    var errorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(error.InnerText);
                    if (errorCode != LanreNor.DalvoniaErrorCodes.None)
                    {
                        oBririRo_ErrorOccurred(errorCode, null);
                        return;
                    }
                }

                // Any readable answer without an error code ends a run of errors, so a later error
                // gets three fresh resends.
                _nResends = 0;
                bool bUsesMarker = Settings.GetInstance().IsIntelli();
                XmlNode markerIDNode;

                if (bUsesMarker)
                {
                    markerIDNode = result.SelectSingleNode("/OnlineApi/Response/Message/MarkerID");
                    if (markerIDNode == null || string.IsNullOrEmpty(markerIDNode.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError
                            ("Failed to get MarkerIDNode for restore, the ID was not found in the response");
                        if (_info != null)
                        {
                            var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        }
                        return;
                    }
                    try
                    {
                        // The marker is trimmed and must parse as a 64-bit integer; it is sent
                        // back in the next page request.
                        _MarkerID = Convert.ToInt64(markerIDNode.InnerText.Trim());
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException
                        ("Failed to parse MarkerID Node for restore, the ID is malformed", ex);
                        if (_info != null)
                        {
                            var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                            return;
                        }
                    }
                }

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode csJobIdNode = result.SelectSingleNode("/OnlineApi/Response/Message/JobID");
                    if (csJobIdNode == null || string.IsNullOrEmpty(csJobIdNode.InnerText))
                    {
                        CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");

                        //resend request
                        if (_info != null)
                        {
                            var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        }
                        return;
                    }
                    // A job ID is recorded once, mapped to the source machine GUID, and becomes
                    // the job sent with later requests. The start phase iterates over these IDs.
                    if (!_RestoreWorker.sColdStorageJobIDs.ContainsKey(csJobIdNode.InnerText))
                        _RestoreWorker.sColdStorageJobIDs.Add(csJobIdNode.InnerText, _sourceMachineGUID);
                    _coldRestoreJob = csJobIdNode.InnerText;
                }

                XmlNode filesNode = result.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (filesNode == null ||
                    filesNode.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    //resend request
                    if (_info != null)
                    {
                        var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    }
                    return;
                }

                bool bIsThereMore = false;

                // IsThereMore decides between asking for another page and completing the batch. A
                // missing attribute throws, which leads to a resend through the outer catch.
                bIsThereMore = Convert.ToBoolean(filesNode.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList filesList = filesNode.SelectNodes("File");
                if (filesList == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                    //resend request
                    if (_info != null)
                    {
                        var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    }

                }
                else
                {
                    // Rejections from the previous page were already sent in the request that
                    // produced this page.
                    ClearAbortList();
                    foreach (XmlNode node in filesList)
                    {
                        // An error in one node is logged and drops only that node; the rest of the
                        // page is still processed.
                        try
                        {
                            if (node.Attributes != null)
                            {
                                string id = "";
                                // Only cold storage entries carry an ID; if the attribute is
                                // missing, id stays empty.
                                if (_RestoreWorker.bIsColdStorageRestore)
                                {
                                    try
                                    {
                                        id = node.Attributes.GetNamedItem("ID").Value;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                string filename = node.Attributes.GetNamedItem("Path").Value;
                                if (String.IsNullOrEmpty(filename))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + filename,
                                         LogActionStatus.failure,
                                        LogActionType.MiscInfo);
                                    CoreStaticMembers.ologger.LogToFile("Skipping file: " + filename,
                                         LogActionStatus.failure,
                                        LogActionType.MiscInfo);

                                    continue;
                                }
                                string url = string.Empty;
                                // Non-cold entries need a download URL; cold entries leave url
                                // empty.
                                if (!_RestoreWorker.bIsColdStorageRestore)
                                {
                                    url = node.Attributes.GetNamedItem("URL").Value;
                                    if (String.IsNullOrEmpty(url))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + filename,
                                            LogActionStatus.failure,
                                            LogActionType.MiscInfo);
                                        CoreStaticMembers.ologger.LogToFile("Skipping file: " + filename,
                                            LogActionStatus.failure,
                                            LogActionType.MiscInfo);

                                        continue;
                                    }
                                }

                                var item = new RestoreFileInfoItem(false);


                                //fix double slashes
                                filename = filename.Replace("//", "/");
                                // Collapses doubled slashes before hashing, so 'Docs//a.txt'
                                // becomes 'Docs/a.txt'. The hash must match the keys used in
                                // AlternativeNames and in the restore list.
                                item.FilePath = filename;

                                item.DownloadURL = url;

                                ulong uId = HashGenerator.uComputeHashForString(item.FilePath);

                                // Replaces the last path segment: 'Docs/a.txt' with the
                                // alternative 'b.txt' becomes 'Docs/b.txt', and a path with no
                                // slash is replaced whole. Cold storage entries keep their server
                                // path.
                                if (AlternativeNames.ContainsKey(uId) && !_RestoreWorker.bIsColdStorageRestore)
                                {
                                    var lastSlash = item.FilePath.LastIndexOf('/');
                                    if (lastSlash > -1)
                                        item.FilePath = item.FilePath.Substring(0, lastSlash + 1) + AlternativeNames[uId];
                                    else
                                        item.FilePath = AlternativeNames[uId];

                                    //fix double slash
                                    item.FilePath = item.FilePath.Replace("//", "/");
                                    // The restore list is keyed by the hash of the new path, as the
                                    // copy manager computes it.
                                    uId = HashGenerator.uComputeHashForString(item.FilePath);
                                }

                                // Dates are Windows file times. A zero or negative value in either
                                // one skips conversion and date filtering, so such entries are
                                // never filtered by date.
                                long m_date = Convert.ToInt64(node.Attributes.GetNamedItem("M_date").Value);
                                long b_date = Convert.ToInt64(node.Attributes.GetNamedItem("B_date").Value);

                                if (m_date > 0 && b_date > 0)
                                {
                                    // FromFileTime converts the stored time to local time, which
                                    // is then compared with the worker's range.
                                    item.ModDate = System.DateTime.FromFileTime(m_date);
                                    item.BackupDate = System.DateTime.FromFileTime(b_date);

                                    //check date range filtering
                                    if (_RestoreWorker.EnableDateRange)
                                    {
                                        switch (_RestoreWorker.DateRangeOption)
                                        {
                                            case RestoreWorkers.DateRangeOptions.ModificationDate:
                                                // The range is inclusive at both ends. An entry
                                                // outside it is logged, added to the Skip list, and
                                                // kept out of the restore list and the totals.
                                                if (item.ModDate > _RestoreWorker.DateRangeEnd
                                                    || item.ModDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    Debug.Print("ListFilesForDownload::MetaFunctionComplet ==> Item {0} , with mod date of {1} \n does not lie between the requested range ( {2}  -   {3} )",
                                                        item.FilePath, item.ModDate, _RestoreWorker.DateRangeStart, _RestoreWorker.DateRangeEnd);
                                                    CoreStaticMembers.ologger.LogToFile(
                                                        string.Format("File: \"{0}\" will not be restored", filename));
                                                    CoreStaticMembers.ologger.LogToFile(
                                                        string.Format("The file's modification date does not fall within the specified range: {0}", item.ModDate.ToShortDateString()));
                                                    
                                                    AddToAbortList(id);
                                                    
                                                    continue;
                                                }
                                                break;
                                            case RestoreWorkers.DateRangeOptions.BackupDate:
                                                if (item.BackupDate > _RestoreWorker.DateRangeEnd
                                                    || item.BackupDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    CoreStaticMembers.ologger.LogToFile(
                                                      string.Format("File: \"{0}\" will not be restored", filename));
                                                    CoreStaticMembers.ologger.LogToFile(
                                                    string.Format("The file's backup date does not fall within the specified range: {0}", item.BackupDate.ToShortDateString()));
                                                    AddToAbortList(id);
                                                    
                                                    continue;
                                                }
                                                break;
                                        }
                                    }
                                }


                                //check for deleted files
                                item.Flags = (FileFlags.FlagsNumbers)Convert.ToInt64(node.Attributes.GetNamedItem("Flag").Value);
                                // Deleted entries are kept only when the job restores deleted
                                // files or is a version restore.
                                if ((item.Flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted)
                                {
                                    if (!_RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                                    {
                                        CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", filename));
                                        AddToAbortList(id);
                                        
                                        continue;
                                    }
                                }

                                item.FileAttributes = Convert.ToInt32(node.Attributes.GetNamedItem("Att").Value);
                                item.FileSizeCompressed = Convert.ToUInt64(node.Attributes.GetNamedItem("C_Size").Value);
                                item.FileSizeFlat = Convert.ToUInt64(node.Attributes.GetNamedItem("O_Size").Value);

                                // A zero-size file has nothing to download, so its compressed size
                                // is zeroed too and adds nothing to nTotalDownloadSize.
                                if (item.FileSizeFlat == 0)
                                    item.FileSizeCompressed = 0;

                                // Block entries come in two halves stored under different keys:
                                // the source under uId, and the block file under the hash of uId's
                                // decimal text. This lets both halves sit in the restore list at
                                // once. Both halves are then joined in the delta list under uId.
                                if (item.IsBlockFile || item.IsBlockSource)
                                {
                                    try
                                    {
                                        if (item.IsBlockSource == true)
                                        {
                                            // A non-empty FilePath means the key is already
                                            // present, so the duplicate is dropped before the
                                            // sizes or the count are updated.
                                            var existing = _RestoreWorker.GetItemInRestoreListByID(uId).FilePath;

                                            // kill duplicate
                                            if (!String.IsNullOrEmpty(existing))
                                            {
                                                continue;
                                            }

                                            // add to restore list
                                            _RestoreWorker.AddOrUpdateItemInRestoreList(uId, item, true);
                                            // verify
                                            if (_RestoreWorker.VerifyFileDownload(ref item, false) != RestoreWorkers.DownloadVerificationError.Success)
                                            { AddToAbortList(id); }
                                            else if (_RestoreWorker.VerifyHybridLocation(ref item) != RestoreWorkers.DownloadVerificationError.Success)
                                            { AddToAbortList(id); }
                                        }
                                        else
                                        {
                                            ulong hashid = HashGenerator.uComputeHashForString(uId.ToString());

                                            var existing = _RestoreWorker.GetItemInRestoreListByID(hashid).FilePath;
                                            // kill duplicate
                                            if (!String.IsNullOrEmpty(existing))
                                            {
                                                continue;
                                            }

                                            _RestoreWorker.AddOrUpdateItemInRestoreList(hashid, item, true);
                                            // A failed download or hybrid location check only adds
                                            // the ID to Skip; the item stays in the restore list
                                            // and its sizes are still counted.
                                            if (_RestoreWorker.VerifyFileDownload(ref item, false) != RestoreWorkers.DownloadVerificationError.Success)
                                            { AddToAbortList(id); }
                                            else if (_RestoreWorker.VerifyHybridLocation(ref item) != RestoreWorkers.DownloadVerificationError.Success)
                                            { AddToAbortList(id); }
                                        }

                                        // Looks up the pair by uId, so whichever half arrives
                                        // second fills in the existing delta item.
                                        var delta = _RestoreWorker.GetItemFromDeltaListByID(uId);

                                        if (delta == null)
                                            delta = new RestoreWorkers.DeltaItem();

                                        if (item.IsBlockSource)
                                            delta.BlockSourceItem = item;
                                        else
                                        {
                                            delta.BLockItem = item;
                                            delta.HasBlockItem = true;
                                        }

                                        _RestoreWorker.AddOrUpdateItemInDeltaList(uId, delta, true);

                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + item.FilePath,
                                             LogActionStatus.failure, LogActionType.Exception);
                                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message,
                                             LogActionStatus.failure, LogActionType.Exception);
                                    }
                                }
                                else
                                {
                                    // kill duplicate
                                    if (!_RestoreWorker.bIsColdStorageRestore)
                                        if (!string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(uId).FilePath))
                                        {
                                            continue;
                                        }

                                    // Cold storage entries are not checked for duplicates, and
                                    // this call stores them under their key either way.
                                    _RestoreWorker.AddOrUpdateItemInRestoreList(uId, item, true);
                                    if (_RestoreWorker.VerifyFileDownload(ref item, false) !=
                                        RestoreWorkers.DownloadVerificationError.Success)
                                    {
                                        AddToAbortList(id);
                                    }
                                    else if (_RestoreWorker.VerifyHybridLocation(ref item) != RestoreWorkers.DownloadVerificationError.Success)
                                    {
                                        AddToAbortList(id);
                                    }
                                }

                                // The totals grow for every entry that got this far, including
                                // entries whose verification failed.
                                _RestoreWorker.nTotalCopySize += item.FileSizeFlat;
                                _RestoreWorker.nTotalDownloadSize += item.FileSizeCompressed;
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                                continue;
                            }
                            _nTotalFilesProcessed++;

                            // Limits progress to one event per 100 ms. For example, 2000 entries
                            // parsed within 250 ms raise about three events here, plus one after
                            // the page.
                            if (DateTime.Now >= _LastSentProgressDate.Add(_ProgressSpan))
                            {
                                _LastSentProgressDate = DateTime.Now;
                                eventDownloadListFilesProgress(_nTotalFilesProcessed);
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path",
                                 LogActionStatus.failure, LogActionType.Exception);

                            CoreStaticMembers.ologger.LogToFile("Resturned node: " + node.ToString(),
                                 LogActionStatus.failure, LogActionType.Exception);
                            CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                        }
                    }

                    // An unthrottled update after each page, so the latest count is always
                    // delivered.
                    eventDownloadListFilesProgress(_nTotalFilesProcessed);

                    // Sets the batch event so a waiting GetFilesList wakes up, sees the abort and
                    // returns.
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        _batchCompleteEvent.Set();
                        return;
                    }

                    // Next page: the same batch with _Index raised by one and the marker from this
                    // answer. File entries are sent only on page 0, so later pages carry only
                    // folder hashes.
                    if (bIsThereMore && _info != null)
                    {
                        _Index++;
                        var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        return;
                    }
                    else
                    {
                        // Only a final page marks the batch as successful and releases the waiting
                        // loop. An error code is resent up to three times in a row and then ends
                        // the batch as failed; an unreadable answer is resent.
                        _lastErrorCode = LanreNor.DalvoniaErrorCodes.None;
                        _bLastResultSuccess = true;
                        _batchCompleteEvent.Set();
                    }
                }

            }
            catch (Exception ex)
            {
                // Unreadable XML, or a failure outside node processing, is logged and the same
                // request is resent; this path does not count toward the resend limit.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation",
                     LogActionStatus.failure, LogActionType.Exception);

                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult,
                    LogActionStatus.failure, LogActionType.Exception);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                //resend request
                var asyncResult = _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        #endregion Private Methods
        #region Xml Helpers
        /// <summary>
        /// Builds the StartRestoreCold action for the job in _coldRestoreJob, with the account and
        /// machine fields and the Skip list. On failure it logs and returns what was built so far,
        /// which is null if the header could not be created.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDoc = null;

            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionElement = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                if (actionElement == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement clientXMLElement = xDoc.CreateElement("ClientXml");

                StringBuilder clientXMLSB = new StringBuilder();
                clientXMLSB.Append("<Root><Settings>");
                clientXMLSB.Append("<Action>StartRestoreCold</Action>");
                clientXMLSB.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                clientXMLSB.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");

                clientXMLSB.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    // -1 is sent when no job ID is known for the current machine.
                    string csJobID = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                    {
                        csJobID = _coldRestoreJob;
                    }

                    clientXMLSB.Append("<JobID><![CDATA[" + csJobID + "]]></JobID>");

                    var skip = new StringBuilder();
                    // Joins the IDs with pipes, so ['A','B','C'] yields 'A|B|C'. The separator is
                    // skipped by comparing each ID with the last one, which works because
                    // AddToAbortList admits no duplicates.
                    if (_filesToAbort.Count > 0)
                    {
                        var last = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (var file in _filesToAbort)
                        {
                            skip.Append(file);
                            if (file != last)
                                skip.Append('|');
                        }
                    }
                    clientXMLSB.Append("<Skip><![CDATA[" + skip.ToString() + "]]></Skip>");
                }

                clientXMLSB.Append("</Settings></Root>");

                // InnerXml parses the built string, so a failure here falls into the catch and
                // leaves the action element without ClientXml.
                clientXMLElement.InnerXml = clientXMLSB.ToString();

                actionElement.AppendChild(clientXMLElement);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message,
                    LogActionStatus.failure, LogActionType.Exception);
            }

            return xDoc;
        }

        /// <summary>
        /// Builds the listing action from the current batch and paging state. It writes the action
        /// name chosen by restore type, the account and machine fields, Index, MarkerID, Limit, an
        /// optional V_Number, SourceMachinGUID, JobID and Skip. It ends with IsFolder and the
        /// hashed paths under Files IsHash="1".
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDoc = null;

            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionElement = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                if (actionElement == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");

                XmlElement clientXMLElement = xDoc.CreateElement("ClientXml");

                StringBuilder clientXMLSB = new StringBuilder();
                clientXMLSB.Append("<Root><Settings>");
                if (_RestoreWorker.bIsColdStorageRestore)// restoring cold storage
                {
                    clientXMLSB.Append("<Action>DownloadMultipleCold</Action>");
                }
                else // normal download
                {
                    clientXMLSB.Append("<Action>Download</Action>");
                }
                clientXMLSB.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                clientXMLSB.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");

                clientXMLSB.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                clientXMLSB.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                clientXMLSB.Append("<MarkerID><![CDATA[" + _MarkerID + "]]></MarkerID>");
                // Both limits are 2000 in this class, so cold and non-cold pages are the same
                // size.
                clientXMLSB.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS.ToString() : _Limit.ToString()) + "]]></Limit>");

                if(_VersionRestore)
                {
                    clientXMLSB.Append("<V_Number><![CDATA[" + _VersionNumber.ToString() + "]]></V_Number>");
                }
                
                // In IsIntelli mode, the source machine GUID from machinesList is sent with each
                // listing request.
                if (Settings.GetInstance().IsIntelli())
                {
                    //SEND SOURCE GUID
                    clientXMLSB.Append("<SourceMachinGUID><![CDATA[" + _sourceMachineGUID + "]]></SourceMachinGUID>");
                }

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string csJobID = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                    {
                        csJobID = _coldRestoreJob;
                    }

                    clientXMLSB.Append("<JobID><![CDATA[" + csJobID + "]]></JobID>");

                    var skip = new StringBuilder();
                    if (_filesToAbort.Count > 0)
                    {
                        string last = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string file in _filesToAbort)
                        {
                            skip.Append(file);
                            if(file != last)
                                skip.Append('|');
                        }
                    }
                    clientXMLSB.Append("<Skip><![CDATA[" + skip.ToString() + "]]></Skip>");
                }

                // bool.ToString writes 'True' or 'False'.
                clientXMLSB.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");
                clientXMLSB.Append("<Files IsHash=\"1\">");
                foreach (var fileRequest in _ListfilesRequest)
                {
                    if (string.IsNullOrEmpty(fileRequest.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", LogActionStatus.failure, LogActionType.MiscInfo);
                        continue;
                    }

                    // Entries under the cold storage root names are left out of non-cold requests.
                    if ((fileRequest.Key.StartsWith("Cold Storage") ||
                        fileRequest.Key.StartsWith("Storage")) && !_RestoreWorker.bIsColdStorageRestore)
                    {
                        continue;
                    }
                    string filename = fileRequest.Key;

                    // Source machines flagged IsMac get the cross-platform form of the hash.
                    bool bIsCrossPlatform = (_sourceMachineFlags & MachineInfo.FlagsNumbers.IsMac) ==
                                            MachineInfo.FlagsNumbers.IsMac;
                    if (!fileRequest.Value)
                    {
                        // Files are listed on the first page only; later pages of the same batch
                        // send just folder entries.
                        if (_Index == 0)
                        {

                            // Paths are sent in server form, so 'C:\Users\a.txt' becomes
                            // 'C/Users/a.txt' before hashing. In cold restores the leading 'Cold
                            // Storage/' is also removed.
                            filename = filename.Replace('\\', '/');
                            filename = filename.Replace(":", "");

                            //for cold restore we have to remove the root 'Cold storage' folder 
                            if (_RestoreWorker.bIsColdStorageRestore && filename.StartsWith("Cold Storage/"))
                                filename = filename.Remove(0, "Cold Storage/".Length);

                            clientXMLSB.Append("<File><![CDATA[" + HashGenerator.sComputeHashForString(filename, bIsCrossPlatform) + "]]></File>");
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        bool skip = false;
                        filename = filename.Replace('\\', '/');
                        filename = filename.Replace(":", "");

                        //for cold restore we have to remove the root 'Cold storage' folder 
                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            if (filename.StartsWith("Cold Storage/"))
                            {
                                filename = filename.Remove(0, "Cold Storage/".Length);
                            }
                            else if(String.Compare("Cold Storage", filename, true) == 0  || String.Compare("Storage", filename, true) == 0)
                                skip = true;
                        }

                        // A folder named exactly 'Cold Storage' or 'Storage', in any case, is sent
                        // as 0 instead of its hash in a cold restore.
                        string hashID = HashGenerator.sComputeHashForString(filename, bIsCrossPlatform).ToString();
                        clientXMLSB.Append("<File><![CDATA[" + (skip ? 0.ToString() : hashID )+ "]]></File>");
                    }
                }
                clientXMLSB.Append("</Files>");
                clientXMLSB.Append("</Settings></Root>");
                clientXMLElement.InnerXml = clientXMLSB.ToString();

                actionElement.AppendChild(clientXMLElement);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message,
                    LogActionStatus.failure, LogActionType.Exception);
            }

            return xDoc;
        }


        #endregion Xml Helpers

        #region Veriiffer required

        /// <summary>
        /// Accepts every node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        #endregion Veriiffer required

    }
}
