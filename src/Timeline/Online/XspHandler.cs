/*
 * Connects the application's online-operation interface to an XSPManager. Each public operation
 * (upload, download, delete, remove, rename, deduplication check, new-folder check, listing,
 * general SOAP call) creates a new XSPManager with the shared logger and temporary directory,
 * wires its inner events to private relay handlers, and calls the matching manager method. The
 * manager call gets the credentials, server addresses and identifiers that SetSettings parsed from
 * XML. SetSettings must run before any operation, because until then those values are empty
 * strings. The relay handlers raise the manager's events again as this class's public events:
 * completion, error and flag events synchronously, progress and web-deletion events through
 * BeginInvoke. The most recent manager is kept in _Manager so Abort can reach it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Services;
using System.Xml;
using ChunkSizeCalculator;
using JalteTra;
using OnlineHandlerBase;
using LanreNor;
using Debug = System.Diagnostics.Debug;
using Settings = Dalvonia.Settings;

namespace Timeline.Online
{
    //--- XspHandler : Provides public methods for communicating with the backup server
    public class XspHandler : OnlineHandlerBase.OnlineHandlerBase
    {
        /// <summary>
        /// Static lock, so that only one thread at a time can copy the base class logger into
        /// oLogger while handlers are being constructed.
        /// </summary>
        private static object LogCreationLock = new object();
        /// <summary>
        /// Static and shared by every instance; only the LogSettings constructor sets it. Every
        /// operation calls oLogger.LogToFile directly, so it must be set before the first call.
        /// </summary>
        public static Logger oLogger;

        /// <summary>
        /// The oSettings argument is not read. The base class logger is copied under the lock only
        /// while oLogger is still null, so later instances keep the logger that the first one
        /// stored.
        /// </summary>
        public XspHandler(LogSettings oSettings)
        {
            lock (LogCreationLock)
            {
                if (oLogger == null) { oLogger = OnlineHandlerBase.OnlineHandlerBase.oLogger; }
            }
        }

        /// <summary>
        /// Leaves oLogger untouched, so an instance built this way depends on an earlier
        /// LogSettings construction having set the static logger.
        /// </summary>
        public XspHandler()
        {

        }

        /// <summary>
        /// Sets _disposed under _disposeLock, so when several threads call this at once only the
        /// first one sets the flag; later calls return at the check.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
        }

        //--- Dispose Flag -----------------------------------------
        private bool _disposed = false;
        /// <summary>
        /// Lock object for Dispose; it guards nothing else.
        /// </summary>
        private object _disposeLock = new object();

        //--- Xsp Provider ----------------------------------------
        private XSPManager _Manager;

        //--- Accessors -------------------------------------
        private object lockObject = new object();

        /// <summary>
        /// Credential fields stay empty strings until SetSettings fills them from the settings XML,
        /// and most operations pass them straight to the manager.
        /// </summary>
        private string _userName = string.Empty;
        private string _passWord = string.Empty;
        /// <summary>
        /// Delete, remove, rename, deduplication, new-folder, listing and the general SOAP call use
        /// _serverName, while uploads and downloads use _serverPageName; SetSettings fills both
        /// from the ServerPageName element.
        /// </summary>
        private string _serverName = string.Empty;
        private string _serverPageName = string.Empty;
        private string _port = string.Empty;
        /// <summary>
        /// Fallback upload chunk size in bytes, used when the chunk-size calculator returns zero or
        /// less; a ChunkSize setting replaces it.
        /// </summary>
        private int _uploadChunkSize = 1048576; //--- 1024*1024 = 1 MB
        /// <summary>
        /// Chunk size passed to the single-file download; SetSettings sets it from the same
        /// ChunkSize element as the upload chunk size.
        /// </summary>
        private int _downloadchunkSize = 1048576; //--- 1024*1024 = 1 MB
        private long _uploadFileMaxSize = (1024*1024)*5; //--- 5 MB;
        private long _downloadfileMaxSize = (1024*1024)*5; //--- 5 MB;
        /// <summary>
        /// Passed to UploadMultiFiles as its per-batch limit; the MaxFilesToUpload setting can
        /// change it.
        /// </summary>
        private int _maxFilestoUpload = 10;
        private int _maxFilestoDownload = 10;
        private string _GUID = "";
        private string _systemAccount = string.Empty;
        private string _machineName = "";
        /// <summary>
        /// Buffer size in bytes (4,096 by default) passed to the upload and single-file download
        /// calls; the BufferSize setting replaces it.
        /// </summary>
        private int _BufferSize = 1024 * 4;
        /// <summary>
        /// Handed to the constructor of every XSPManager, so operations started before SetSettings
        /// get an empty path.
        /// </summary>
        private string _TempDirPath = string.Empty;
        /// <summary>
        /// Public backing field; SetSettings writes it through the private BuildNumber property.
        /// </summary>
        public string _BuildNumber = string.Empty;
        private string _UserID = string.Empty;
        private string _UserMachineID = string.Empty;

        /// <summary>
        /// SetSettings assigns through these private properties, while the operations mostly read
        /// the backing fields directly. Both refer to the same storage, so either route sees the
        /// same value.
        /// </summary>
        private string userName { get { return _userName; } set { _userName = value; } }
        private int BufferSize { get { return _BufferSize; } set { _BufferSize = value; } }
        private string passWord { get { return _passWord; } set { _passWord = value; } }
        private string systemAccount { get { return _systemAccount; } set { _systemAccount = value; } }
        private string port { get { return _port; } set { _port = value; } }
        private string BuildNumber { get { return _BuildNumber; } set { _BuildNumber = value; } }
        private int uploadChunkSize { get { return _uploadChunkSize; } set { _uploadChunkSize = value; } }
        private long uploadFileMaxSize { get { return _uploadFileMaxSize; } set { _uploadFileMaxSize = value; } }
        private int downloadChunkSize { get { return _downloadchunkSize; } set { _downloadchunkSize = value; } }
        private long downloadFileMaxSize { get { return _downloadfileMaxSize; } set { _downloadfileMaxSize = value; } }
        private string serverName { get { return _serverName; } set { _serverName = value; } }
        private string serverPageName { get { return _serverPageName; } set { _serverPageName = value; } }
        private string UserID { get { return _UserID; } set { _UserID = value; } }

        private string UserMachineID { get { return _UserMachineID; } set { _UserMachineID = value; } }
        private int maxFilestoUpload { get { return _maxFilestoUpload; } set { _maxFilestoUpload = value; } }
        private int maxFilestoDownload { get { return _maxFilestoDownload; } set { _maxFilestoDownload = value; } }
        private string GUID { get { return this._GUID; } set { this._GUID = value; } }
        private string machineName { get { return _machineName; } set { _machineName = value; } }

        private string TempDirPath
        {
            get { return _TempDirPath; }
            set { _TempDirPath = value; }
        }

       
        /// <summary>
        /// Overrides of the base class events. The relay handlers below raise them, and SetSettings
        /// also raises ErrorOccurred when parsing fails.
        /// </summary>
        public override event FileProgressDelegate DownloadProgress;
        public override event MultiFilesCompleteDelegate DownloadMultiFilesComplete;
        public override event ProgressCompleteDelegate DownloadComplete;
        public override event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public override event FileProgressDelegate UploadProgress;
        public override event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public override event ProgressCompleteDelegate UploadComplete;
        public override event FilesOperationsCompleteDelegate DeleteMultiFilesComplete;
        public override event FilesOperationsCompleteDelegate RemoveMultiFilesComplete;
        public override event FilesOperationsCompleteDelegate RenameMultiFilesComplete;
        public override event ListFilesCompleteDelegate ListFilesComplete;
        public override event ErrorDelegate ErrorOccurred;
        public override event DownloadAbortedDelegate DownloadAborted;
        public override event userInfoCompleteDelegate userInfoComplete;
        public override event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public override event RemoveItemDelegate RemoveItemEvent;
        public override event RemoveDedupEntry RemoveDedupEntryEvent;
        public override event DeDuplicationCheckDelegate NewFolderCheck;
        public override event ThrottleDelegate Throttle;
        public override event MachineStatusInfoDelegate GetMachineInfoEvent;
        public override event UserFlagsDelegate UserFlagsEvent;
        public override event DeletedFilesFromWebDelegate DeletedfilesFromWebEvent; 

        /// <summary>
        /// Thumbnails go through the multi-file path as a one-element array, so their outcome
        /// arrives on UploadMultiFilesComplete. Every other file is uploaded in chunks and reports
        /// on UploadComplete.
        /// </summary>
        public override void Upload(GSFile gsFile)
        {
            

            if (gsFile.IsThumbnail)
            {
                GSFile[] sFile = {gsFile}; 
                Upload(sFile);
            }
            else
            {
                // This local shadows the uploadChunkSize property; it starts from the configured
                // _uploadChunkSize and may be replaced by the calculator's value.
                int uploadChunkSize = new int();
                oLogger.LogToFile("XspHandler Upload Chuckes", LogActionStatus.Start, LogActionType.Debugging);
                // A new manager is created for each call. Assigning it to _Manager replaces the
                // one that Abort targets, so only the latest operation can be aborted.
                _Manager = new XSPManager(oLogger, _TempDirPath);
                _Manager.UploadProgressInner += SendManager_UploadProgressInner;
                _Manager.UploadCompleteInner += SendManager_UploadCompleteInner;
                _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
                _Manager.UserFlagsEventInner += _Manager_UserFlagsEventInner;
                _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
                _Manager.ThrottleInner += _Manager_ThrottleInner;
                _Manager.DeletedFilesFromWebEventsInner += _Manager_DeletedFilesFromWebEventsInner;
                Dictionary<string, string> filesAndPaths = new Dictionary<string, string>();
                filesAndPaths.Add(gsFile.fileSource, gsFile.fileDestination);
                uploadChunkSize = _uploadChunkSize;
                // unfilteredChunkSize is only logged, never used for the upload. For example, a
                // 5,000,000-byte file logs 500.0.
                double unfilteredChunkSize = gsFile.fileUnCompressedSize / 10000.0;
                oLogger.LogToFile("File Size: " + gsFile.fileUnCompressedSize);
                oLogger.LogToFile("Unfiltered ChunkSize: " + unfilteredChunkSize);

                // The calculator is obtained through its Instance method and is given the
                // uncompressed size cast to ulong.
                ChunkSizeCalculator.ChunkSizeCalculator chunkSizeCalculator = ChunkSizeCalculator.ChunkSizeCalculator.Instance();
                int calculatedChunkSize = chunkSizeCalculator.GetChunkSize((ulong)gsFile.fileUnCompressedSize);
                oLogger.LogToFile("Filtered ChunkSize: " + calculatedChunkSize);

                // A positive calculated size takes priority. For example, if the calculator
                // returns 262,144, that is the chunk size sent; if it returns 0, the configured
                // 1,048,576 default or the ChunkSize setting is used.
                if (calculatedChunkSize > 0)
                    uploadChunkSize = calculatedChunkSize;
                // The single-file upload targets _serverPageName and passes UserMachineID before
                // UserID; the download calls pass these two in the opposite order.
                _Manager.UploadSingleFile(_serverPageName, _userName, _passWord, _machineName, _GUID, uploadChunkSize, _BufferSize, gsFile, UserMachineID, UserID);
                oLogger.LogToFile("XspHandler Upload Chunkes", LogActionStatus.Complete, LogActionType.Debugging);
            }
        }

        /// <summary>
        /// Passes the flags value through unchanged, and only when someone has subscribed to
        /// UserFlagsEvent.
        /// </summary>
        private void _Manager_UserFlagsEventInner(int flags)
        {
            if (UserFlagsEvent != null)
                UserFlagsEvent(flags);
        }

        /// <summary>
        /// Raises the event with BeginInvoke and no callback, so the manager's thread continues
        /// without waiting for subscribers to handle the XML string.
        /// </summary>
        private void _Manager_DeletedFilesFromWebEventsInner(string sFilesAsXMLString)
        {
            DeletedfilesFromWebEvent.BeginInvoke(sFilesAsXMLString ,null, null);
        }
        /// <summary>
        /// The batch upload passes _maxFilestoUpload instead of a chunk size. It listens for
        /// UploadMultiFilesCompleteInner and RemoveItemEvent, but not the single-file
        /// UploadCompleteInner.
        /// </summary>
        public override void Upload(GSFile[] gsFile)
        {
            oLogger.LogToFile("XspHandler Upload Multi Files", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.UploadProgressInner += SendManager_UploadProgressInner;
            _Manager.UploadMultiFilesCompleteInner += _Manager_UploadMultiFilesCompleteInner;
            _Manager.UserFlagsEventInner += _Manager_UserFlagsEventInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.ThrottleInner += _Manager_ThrottleInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.DeletedFilesFromWebEventsInner += _Manager_DeletedFilesFromWebEventsInner;
            _Manager.RemoveItemEvent += _Manager_RemoveItemEvent;
            _Manager.UploadMultiFiles(_serverPageName, _userName, _passWord, _machineName, _GUID, _maxFilestoUpload, _BufferSize, gsFile, UserMachineID, UserID);
            oLogger.LogToFile("XspHandler Upload Multi Files", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Forwards the manager's throttle signal, which has no arguments, when there is a
        /// subscriber.
        /// </summary>
        private void _Manager_ThrottleInner()
        {
            if (Throttle != null)
            {
                Throttle();
            }
        }

        /// <summary>
        /// Passes the four arrays on exactly as the manager supplied them, without copying or
        /// checking their lengths.
        /// </summary>
        private void _Manager_UploadMultiFilesCompleteInner(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] filesSize)
        {
            if (UploadMultiFilesComplete != null)
            {
                UploadMultiFilesComplete(filesName, isSucceded, errorCode, filesSize);
            }
        }

        /// <summary>
        /// Synchronous relay of the single-file upload result, including the manager's error code.
        /// </summary>
        private void SendManager_UploadCompleteInner(string fileName, bool succeed, DalvoniaErrorCodes errorCode)
        {
            if (UploadComplete != null)
            {
                UploadComplete(fileName, succeed, errorCode);
            }
        }

        /// <summary>
        /// Progress is raised with BeginInvoke so slow subscribers don't hold up the transfer. The
        /// delegate itself is passed as the async state, so EndProgressCallBack can call EndInvoke
        /// on it.
        /// </summary>
        private void SendManager_UploadProgressInner(string fileName, long transferred, long totalSize, int uploadCount, long TransferredBUffer, bool isVerify)
        {
            if (UploadProgress != null)
            {
                this.UploadProgress.BeginInvoke(fileName, transferred, totalSize, uploadCount, TransferredBUffer, isVerify, EndProgressCallBack, this.UploadProgress);
            }
        }

        private void _Manager_ErrorOccurredInner(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (ErrorOccurred != null)
            {
                ErrorOccurred(errorCode, errorMessage);
            }
        }

        /// <summary>
        /// EndInvoke completes the asynchronous call and throws again any exception the subscriber
        /// threw. Catching it here keeps that exception from escaping on the callback thread; it is
        /// logged under the Start status.
        /// </summary>
        private void EndProgressCallBack(IAsyncResult oFileProgressDelegate)
        {
            try
            {
                FileProgressDelegate FileProgressDelegate = (FileProgressDelegate)oFileProgressDelegate.AsyncState;
                FileProgressDelegate.EndInvoke(oFileProgressDelegate);
            }
            catch (Exception oEx)
            {
                XspHandler.oLogger.LogToFile("Xsp Handler End Invoke Exception :: Ex Message ::::  " + oEx.Message, LogActionStatus.Start, LogActionType.Debugging);
            }

        }

        /// <summary>
        /// A single download is fetched in chunks through GetNormalFiles. It passes the file's
        /// offset, hash and compressed and uncompressed sizes, so the manager receives everything
        /// it needs to resume from that offset and check the file.
        /// </summary>
        public override void Download(GSFile gsfile)
        {
            oLogger.LogToFile("Xsp Handler Download Chuckes", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.DownloadCompleteInner += GetManager_DownloadCompleteInner;
            _Manager.ProgressDownloadSingleCompleteInner += _Manager_ProgressDownloadSingleCompleteInner;
            _Manager.DownloadProgressInner += GetManager_DownloadProgressInner;
            _Manager.DownloadAbortedInner += GetManager_DownloadAbortedInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.ThrottleInner += _Manager_ThrottleInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;

            // A one-entry map from the file's source to its local destination, because
            // GetNormalFiles takes a dictionary of paths.
            Dictionary<string, string> filesAndPaths = new Dictionary<string, string>();
            filesAndPaths.Add(gsfile.fileSource, gsfile.fileDestination);
            _Manager.GetNormalFiles(_serverPageName, _userName, _passWord, _machineName, _GUID, filesAndPaths, _downloadchunkSize, gsfile.fileSize, gsfile.offset, _BufferSize, gsfile.fileHash, gsfile.fileCompressedSize, gsfile.fileUnCompressedSize, UserID, UserMachineID);
            oLogger.LogToFile("Xsp Handler Download Chuckes", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// A batch download hands the whole array to GetSmallFiles without a chunk or buffer size.
        /// It uses its own relay handlers and reports through DownloadMultiFilesComplete.
        /// </summary>
        public override void Download(GSFile[] gsfile)
        {
            oLogger.LogToFile("Xsp Handler Download Multi Files", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.MultiFilesCompleteInner += _Manager_MultiFilesCompleteInner;
            _Manager.DownloadProgressInner += _Manager_DownloadProgressInner;
            _Manager.DownloadAbortedInner += _Manager_DownloadAbortedInner;
            _Manager.ThrottleInner += _Manager_ThrottleInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            
            _Manager.GetSmallFiles(_serverPageName, _userName, _passWord, _machineName, _GUID, gsfile, UserID, UserMachineID);
            oLogger.LogToFile("Xsp Handler Download Multi Files", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Relay used by the batch download; its body is the same as
        /// GetManager_DownloadAbortedInner.
        /// </summary>
        private void _Manager_DownloadAbortedInner(string fileName)
        {
            if (DownloadAborted != null)
            {
                DownloadAborted(fileName);
            }
        }

        /// <summary>
        /// Asynchronous progress relay for the batch download; it ends through the same
        /// EndProgressCallBack as uploads.
        /// </summary>
        private void _Manager_DownloadProgressInner(string fileName, long transferred, long totalSize, int downloadCount, long TransferrBuffer, bool verify)
        {
            if (DownloadProgress != null)
            {
                this.DownloadProgress.BeginInvoke(fileName, transferred, totalSize, downloadCount, TransferrBuffer, verify, EndProgressCallBack, this.DownloadProgress);
            }
        }

        /// <summary>
        /// Relay for the single-file download, with the same behaviour as
        /// _Manager_DownloadProgressInner.
        /// </summary>
        private void GetManager_DownloadProgressInner(string fileName, long transferred, long totalSize, int downloadCount, long TransferrBuffer, bool verify)
        {
            if (DownloadProgress != null)
            {
                DownloadProgress.BeginInvoke(fileName, transferred, totalSize, downloadCount, TransferrBuffer, verify, EndProgressCallBack, DownloadProgress);
            }
        }

        /// <summary>
        /// Relay for the single-file download's abort notice; raised synchronously when there is a
        /// subscriber.
        /// </summary>
        private void GetManager_DownloadAbortedInner(string fileName)
        {
            if (DownloadAborted != null)
            {
                DownloadAborted(fileName);
            }
        }

        /// <summary>
        /// Reports the end of a single chunked download on DownloadComplete.
        /// </summary>
        private void GetManager_DownloadCompleteInner(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
            if (DownloadComplete != null)
            {
                DownloadComplete(fileName, succeded, errorCode);
            }
        }
        /// <summary>
        /// Like DownloadComplete, but it also carries the file size reported by the manager.
        /// </summary>
        private void _Manager_ProgressDownloadSingleCompleteInner(string fileName, bool succeded, DalvoniaErrorCodes errorCode, long fileSize)
        {
            if (ProgressDownloadSingleComplete != null)
            {
                ProgressDownloadSingleComplete(fileName, succeded, errorCode, fileSize);
            }
        }

        /// <summary>
        /// Relays the batch download result arrays to DownloadMultiFilesComplete without changing
        /// them.
        /// </summary>
        private void _Manager_MultiFilesCompleteInner(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] filesSize)
        {
            if (DownloadMultiFilesComplete != null)
            {
                DownloadMultiFilesComplete(filesName, isSucceded, errorCode, filesSize);
            }
        }

        /// <summary>
        /// Wraps each scalar argument in a one-element array so that one file can use the same
        /// batch DeleteFiles call as the list overload; the trailing argument is always 0.
        /// </summary>
        public override void Delete(string path, string fileHash, long fileCost, long fileCompressedSize, long fileUnCompressedSize)
        {
            Debug.Print("XspHandler::Delete for Path : {0} ", path);
            oLogger.LogToFile("Xsp Handler Delete", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            string[] path1 = { path };
            string[] hash = { fileHash };
            Int64[] cost = { fileCost };
            Int64[] csize = { fileCompressedSize };
            Int64[] uSize = { fileUnCompressedSize };

            _Manager.DeleteMultiFilesCompleteInner += _Manager_DeleteMultiFilesCompleteInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.DeleteFiles(_userName, _passWord, _serverName, _machineName, _GUID, path1, hash, cost, csize, uSize,0);
            oLogger.LogToFile("Xsp Handler Delete", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// GetFiles copies the path list into an array. The hash, cost and size arrays are passed
        /// as given, with no check that their lengths match paths.Count.
        /// </summary>
        public override void Delete(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize)
        {
            Debug.Print("XspHandler::Delete, paths count {0}",paths.Count);
            oLogger.LogToFile("Xsp Handler Delete List", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.DeleteMultiFilesCompleteInner += _Manager_DeleteMultiFilesCompleteInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            string[] files = GetFiles(paths);
            _Manager.DeleteFiles(_userName, _passWord, _serverName, _machineName, _GUID, files, fileHash, fileCost, filesCompressedSize, filesUnCompressedSize, 0);
            oLogger.LogToFile("Xsp Handler Delete List", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Forwards the manager's error code, message and file names to DeleteMultiFilesComplete.
        /// </summary>
        private void _Manager_DeleteMultiFilesCompleteInner(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            DeleteMultiFilesComplete(errorCode, errorMessage, filesNames);
        }

        /// <summary>
        /// Has the same structure as the list Delete, but calls RemoveFiles and reports through
        /// RemoveMultiFilesComplete.
        /// </summary>
        public override void Remove(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize)
        {
            oLogger.LogToFile("Xsp Handler remove List", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.RemoveMultiFilesCompleteInner += _Manager_RemoveMultiFilesCompleteInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            string[] files = GetFiles(paths);
            _Manager.RemoveFiles(_userName, _passWord, _serverName, _machineName, _GUID, files, fileHash, fileCost, filesCompressedSize, filesUnCompressedSize, 0);
            oLogger.LogToFile("Xsp Handler remove List", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Forwards the result of the remove batch unchanged.
        /// </summary>
        private void _Manager_RemoveMultiFilesCompleteInner(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            RemoveMultiFilesComplete(errorCode, errorMessage, filesNames);
        }


        /// <summary>
        /// Passes the path dictionary to RenameFiles unchanged; results come back through
        /// RenameMultiFilesComplete.
        /// </summary>
        public override void Rename(Dictionary<string, string> paths)
        {
            oLogger.LogToFile("Xsp Handler rename List", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.RenameMultiFilesCompleteInner += _Manager_RenameMultiFilesCompleteInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.RenameFiles(_userName, _passWord, _serverName, _machineName, _GUID, paths, 0);
            oLogger.LogToFile("Xsp Handler rename List", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Forwards the result of the rename batch unchanged.
        /// </summary>
        private void _Manager_RenameMultiFilesCompleteInner(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            RenameMultiFilesComplete(errorCode, errorMessage, filesNames);
        }

        /// <summary>
        /// Besides the deduplication result, this call wires dedup-entry removal, item removal,
        /// user flags and web-deletion notices. The manager can raise any of these while it checks
        /// the files.
        /// </summary>
        public override void DeDuplicationCheck(GSFile[] filesToCheck)
        {
            oLogger.LogToFile("Xsp Handler DeDuplicationCheck", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.FilesDeDuplicationCheckInner += _Manager_FilesDeDuplicationCheckInner;
            _Manager.RemoveDedupEntryInner += _Manager_RemoveDedupEntryInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.UserFlagsEventInner += _Manager_UserFlagsEventInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.RemoveItemEvent += _Manager_RemoveItemEvent;
            _Manager.DeletedFilesFromWebEventsInner += _Manager_DeletedFilesFromWebEventsInner;
            _Manager.DeDuplicationCheck(_userName, _passWord, _serverName, _machineName, _GUID, filesToCheck, 0);
            oLogger.LogToFile("Xsp Handler DeDuplicationCheck", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Passes the file name and the ID string on to RemoveDedupEntryEvent.
        /// </summary>
        private void _Manager_RemoveDedupEntryInner(string filesName, string sFilesIDz)
        {
            RemoveDedupEntryEvent(filesName, sFilesIDz);
        }

        /// <summary>
        /// Hands the GSFile reported by the manager to RemoveItemEvent.
        /// </summary>
        private void _Manager_RemoveItemEvent(GSFile file)
        {
            RemoveItemEvent(file);
        }

        /// <summary>
        /// The manager's NewFoldersCheckInner is routed to a handler that raises NewFolderCheck, so
        /// folder results stay separate from FilesDeDuplicationCheck even though both events use
        /// the same delegate type.
        /// </summary>
        public override void newfolder(GSFile[] filesToCheck)
        {
            oLogger.LogToFile("Xsp Handler newfolder", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.NewFoldersCheckInner += _Manager_FilesDeDuplicationCheckInnerFolders;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.UserFlagsEventInner += _Manager_UserFlagsEventInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.DeletedFilesFromWebEventsInner += _Manager_DeletedFilesFromWebEventsInner;
            _Manager.newfolder(_userName, _passWord, _serverName, _machineName, _GUID, filesToCheck, 0);
            oLogger.LogToFile("Xsp Handler newfolder", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Passes the names, the per-file error codes and the ID strings to
        /// FilesDeDuplicationCheck.
        /// </summary>
        void _Manager_FilesDeDuplicationCheckInner(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sFilesIDz)
        {
            FilesDeDuplicationCheck(filesName, errorCode , sFilesIDz);
        }
        /// <summary>
        /// Same arguments as the deduplication relay, but raised on NewFolderCheck.
        /// </summary>
        void _Manager_FilesDeDuplicationCheckInnerFolders(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sFilesIDz)
        {
            NewFolderCheck(filesName, errorCode , sFilesIDz);
        }

        /// <summary>
        /// Asks the manager for the user's file list under the given directory; the
        /// listSubdirectories flag is passed through. The result arrives through ListFilesComplete.
        /// </summary>
        public override void ListFiles(string directory, bool listSubdirectories)
        {
            oLogger.LogToFile("Xsp Handler List of Files", LogActionStatus.Start, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.ListFilesCompleteInner += getFiles_ListFilesCompleteInner;
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.GetUserListOfFiles(_userName, _passWord, _serverName, _machineName, _GUID, directory, listSubdirectories);
            oLogger.LogToFile("Xsp Handler List of Files", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Passes on the manager's GSFile list as it is.
        /// </summary>
        private void getFiles_ListFilesCompleteInner(List<GSFile> fileName)
        {
            ListFilesComplete(fileName);
        }

        /// <summary>
        /// Each GetValue returns the text of the first element with the given tag name, or an empty
        /// string. Numeric settings replace their defaults only when present and not empty. A parse
        /// failure jumps to the catch: fields assigned before it keep their new values, and later
        /// ones keep their old ones.
        /// </summary>
        public override void SetSettings(string ParametersAsXML)
        {
#region -- Try Block --

            try
            {
                oLogger.LogToFile("   XspHandler SetSettings", LogActionStatus.Start, LogActionType.Debugging);
                XmlDocument oSettingsXML = new XmlDocument();

                // Malformed XML makes LoadXml throw, which is handled below before any field has
                // been assigned.
                oSettingsXML.LoadXml(ParametersAsXML);

                oLogger.LogToFile("   XspHandler SetSettings Settings XML Loaded Successfully", LogActionStatus.Info, LogActionType.Debugging);

                userName = GetValue(oSettingsXML, "Username");

                oLogger.LogToFile("   XspHandler SetSettings Username: " + userName ?? "", LogActionStatus.Info, LogActionType.Debugging);
                // An empty user name does not stop the method; it only writes a diagnostic block
                // that includes the settings document.
                if (string.IsNullOrEmpty(userName))
                {
                    oLogger.LogToFile("****************************************************************");
                    oLogger.LogException("Username is empty");
                    // The document is cloned so that masking Password values in the logged copy
                    // does not change oSettingsXML, which is still read for the password below.
                    XmlDocument maskedSettingsXML = (XmlDocument)oSettingsXML.Clone();
                    foreach (XmlNode passwordNode in maskedSettingsXML.GetElementsByTagName("Password"))
                        passwordNode.InnerText = "********";
                    oLogger.LogToFile("settings file: " + maskedSettingsXML.OuterXml);
                    oLogger.LogToFile("Could not get username from file");
                    oLogger.LogToFile(Environment.StackTrace);
                    oLogger.LogToFile("****************************************************************");
                }

                passWord = GetValue(oSettingsXML, "Password");
                GUID = GetValue(oSettingsXML, "GUID");

                oLogger.LogToFile("   XspHandler SetSettings GUID: " + GUID ?? "", LogActionStatus.Info, LogActionType.Debugging);

                systemAccount = GetValue(oSettingsXML, "SystemAccount");
                machineName = GetValue(oSettingsXML, "MachineName");
                BuildNumber = GetValue(oSettingsXML, "BuildNumber");
                TempDirPath = GetValue(oSettingsXML, "TempDirPath");

                oLogger.LogToFile("   XspHandler SetSettings TempDirPath: " + TempDirPath, LogActionStatus.Info, LogActionType.Debugging);

                // serverName and serverPageName both come from the ServerPageName element.
                serverName = GetValue(oSettingsXML, "ServerPageName");

                oLogger.LogToFile("   XspHandler SetSettings ServerServiceName: " + serverName, LogActionStatus.Info, LogActionType.Debugging);

                serverPageName = GetValue(oSettingsXML, "ServerPageName");

                oLogger.LogToFile("   XspHandler SetSettings ServerPageName: " + serverPageName, LogActionStatus.Info, LogActionType.Debugging);

                if (!Settings.GetInstance()._Configurations.EnableSSL && !Settings.GetInstance().IsForcedSSL())
                    serverPageName = serverPageName.Replace("https://", "http://");
                else { }

                if (!Settings.GetInstance()._Configurations.EnableSSL && !Settings.GetInstance().IsForcedSSL())
                    serverName = serverName.Replace("https://", "http://");
                else { }

                UserID = GetValue(oSettingsXML, "UserID");
                UserMachineID = GetValue(oSettingsXML, "MachineID");

                // The element is read once to check that it is not empty and read again for the
                // parse; Int64.Parse throws on text that is not a number.
                String fileSizeForXSPHandler = GetValue(oSettingsXML, "UploadFileMaxSize");
                if (!string.IsNullOrEmpty(fileSizeForXSPHandler))
                {
                    uploadFileMaxSize = Int64.Parse(GetValue(oSettingsXML, "UploadFileMaxSize"));
                }

                String DownloadfileSizeForXSPHandler = GetValue(oSettingsXML, "DownloadFileMaxSize");
                if (!string.IsNullOrEmpty(DownloadfileSizeForXSPHandler))
                {
                    downloadFileMaxSize = Int64.Parse(GetValue(oSettingsXML, "DownloadFileMaxSize"));
                }

                String maxFilesToDownload = GetValue(oSettingsXML, "MaxFilesToDownload");
                if (!string.IsNullOrEmpty(maxFilesToDownload))
                {
                    maxFilestoDownload = Convert.ToInt32(GetValue(oSettingsXML, "MaxFilesToDownload"));
                }

                String maxFilesToUpload = GetValue(oSettingsXML, "MaxFilesToUpload");
                if (!string.IsNullOrEmpty(maxFilesToUpload))
                {
                    maxFilestoUpload = Convert.ToInt32(GetValue(oSettingsXML, "MaxFilesToUpload"));
                }

                // int.Parse throws on non-numeric text or values beyond the int range, which sends
                // control to the catch.
                String BufferSizeFromSetting = GetValue(oSettingsXML, "BufferSize");
                if (!string.IsNullOrEmpty(BufferSizeFromSetting))
                {
                    BufferSize = int.Parse(GetValue(oSettingsXML, "BufferSize"));
                }

                // One ChunkSize element sets both the upload and download chunk sizes, so the two
                // can't be configured separately.
                String uploadChunkSizeFromSetting = GetValue(oSettingsXML, "ChunkSize");
                if (!string.IsNullOrEmpty(uploadChunkSizeFromSetting))
                {
                    uploadChunkSize = int.Parse(GetValue(oSettingsXML, "ChunkSize"));
                }

                String DownloadchunkSizeFromSetting = GetValue(oSettingsXML, "ChunkSize");
                if (!string.IsNullOrEmpty(DownloadchunkSizeFromSetting))
                {
                    downloadChunkSize = Convert.ToInt32(GetValue(oSettingsXML, "ChunkSize"));
                }

                
            }
            catch (Exception ex)
            {
                Debug.Print("\n\n--- XSPHandler.SetSettings Exception : {0} \n\n StackTrace :\n{1}",
                                                                                        ex.Message,
                                                                                        Environment.StackTrace);
                oLogger.LogToFile("   XspHandler SetSettings: " + ex.Message, LogActionStatus.Info, LogActionType.Exception);
                // Reports the failure through ErrorOccurred with
                // BandwidthSetting_InitializationFailed, whichever setting caused it.
                ErrorOccurred(DalvoniaErrorCodes.BandwidthSetting_InitializationFailed, ex.Message);
            }

#endregion

            // Runs after both success and a caught failure, so the Complete entry does not show
            // whether parsing succeeded.
            oLogger.LogToFile("   XspHandler SetSettings", LogActionStatus.Complete, LogActionType.Debugging);
        }

        /// <summary>
        /// Acts only on the manager from the most recent operation, and does nothing before the
        /// first one. An errorCode of 1 becomes true; any other value becomes false.
        /// </summary>
        public override void Abort(int errorCode)
        {
            if (_Manager != null)
                _Manager.Abort(errorCode == 1);
        }

        /// <summary>
        /// Calls the manager's GeneralSOAPFunction against _serverName. It copies the manager's out
        /// values into this method's out parameters and returns the manager's boolean result
        /// unchanged.
        /// </summary>
        public override bool GeneralSOAPFunction(string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message, out string actionType)
        {
            oLogger.LogToFile("   XspHandler GeneralSOAPFunction START", LogActionStatus.Info, LogActionType.Debugging);
            _Manager = new XSPManager(oLogger, _TempDirPath);
            _Manager.ErrorOccurredInner += _Manager_ErrorOccurredInner;
            _Manager.MachineStatusInfoInner += _Manager_MachineStatusInfoInner;
            _Manager.UserFlagsEventInner += _Manager_UserFlagsEventInner;
            string localMessage = "";
            string localactionType = "";
            DalvoniaErrorCodes localErrorCode;
            var result = _Manager.GeneralSOAPFunction(_serverName, settingsAsXml, out localErrorCode, out localMessage, out localactionType);
            errorCode = localErrorCode;
            message = localMessage;
            actionType = localactionType;
            if (result)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Forwards MachineStatusInfo to GetMachineInfoEvent when there is a subscriber; almost
        /// every operation wires this relay.
        /// </summary>
        void _Manager_MachineStatusInfoInner(MachineStatusInfo oMachineInfo)
        {
            if (GetMachineInfoEvent != null)
            {
                GetMachineInfoEvent(oMachineInfo);
            }
        }


        /// <summary>
        /// Always reports 0 connections.
        /// </summary>
        public override int GetMaxConnectionCount()
        {
            return 0;
        }

        /// <summary>
        /// Empty body: a transfer in progress keeps running.
        /// </summary>
        public override void Pause()
        {
        }

        /// <summary>
        /// Empty body, matching Pause.
        /// </summary>
        public override void Resume()
        {
        }

        #region [ Private Methods ]
        /// <summary>
        /// Changes each forward slash to a backslash; for example "a/b/c" becomes "a\b\c".
        /// </summary>
        protected string LinuxToWindows(string Path)
        {
            return Path.Replace("/", "\\");
        }

        /// <summary>
        /// The reverse of LinuxToWindows: "a\b\c" becomes "a/b/c".
        /// </summary>
        string WindowsToLinux(string Path)
        {
            return Path.Replace(@"\", @"/");
        }

        //--- This method gets from Lists of Files path and transform it into from List to Array
        //--- It's a private method
        string[] GetFiles(List<string> paths)
        {
            // An empty list gives an empty array; a null list throws when Count is read.
            string[] filesPath = new string[paths.Count];
            for (int i = 0; i < paths.Count; i++)
            {
                filesPath[i] = paths[i];
            }
            return filesPath;
        }

        /// <summary>
        /// A document with no text content at all skips the search and returns an empty string.
        /// Otherwise the first element with that tag name anywhere in the document wins; for
        /// example, &lt;Settings&gt;&lt;Username&gt;a&lt;/Username&gt;&lt;/Settings&gt; gives "a".
        /// The match is case-sensitive, and a missing tag gives an empty string.
        /// </summary>
        private string GetValue(XmlDocument settings, string settingName)
        {
            string _value = string.Empty;


            if (settings.InnerText != string.Empty)
            {
                try
                {
                    XmlNodeList nodeList = settings.GetElementsByTagName(settingName);
                    if (nodeList.Count > 0)
                    {
                        XmlNode node = nodeList.Item(0);
                        _value = node.InnerText;
                    }
                }
                catch (Exception ex)
                {
                    // A failure during the lookup is logged, and the empty default is returned in
                    // its place.
                    XspHandler.oLogger.LogToFile("Xsp Handler GetValue Private Function: " + ex.Message, LogActionStatus.Complete, LogActionType.Debugging);
                }
            }
            return _value;
        }

        #endregion
    }
}
