/*
 * Declares the callback signatures and a base class of virtual events for transfer progress and
 * completion, delete and rename results, deduplication checks, backup progress and status, device
 * changes, speed reports and errors. UploadedFileInfo is a plain record of one uploaded file's
 * name, size, modification date, GUID, flags and cache path.
 */
using System.Collections.Generic;

namespace LanreNor
{
    /// <summary>
    /// Field-like events can be raised only inside the class that declares them, and this class
    /// raises none, so a derived class has to override an event in order to raise it.
    /// </summary>
    public abstract class SharedEvents
    {
        #region Delegates

        public delegate void DeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);

        
        public delegate void WebDeletedFilesComplete(List<string> lstWebDeletedFiles);

        public delegate void RenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);

        /// <summary>
        /// lFileID and isVerify are optional and default to 0 and false when a caller omits them
        /// while invoking the delegate.
        /// </summary>
        public delegate void FileProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID=0, bool isVerify   = false);

        public delegate void ProgressCompleteDelegate(string fileName, bool succeded, DalvoniaErrorCodes errorCode);

        /// <summary>
        /// Same as ProgressCompleteDelegate with an added file ID, used by
        /// ProgressDownloadSingleComplete.
        /// </summary>
        public delegate void ProgressDownloadSingleCompleteDelegate(string fileName, bool succeded, DalvoniaErrorCodes errorCode, ulong lFiledID);


        public delegate void DownloadAbortedDelegate(string fileName);

        public delegate void MultiFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);

        public delegate void userInfoCompleteDelegate(string userInfoXML);

        /// <summary>
        /// Takes file names, error codes and two string arrays of GUIDs and server IDs, all for one
        /// deduplication check.
        /// </summary>
        public delegate void DeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode,string[] sArrFilesGUIDz ,string[] sArrFilesIDzFromServer);

        public delegate void ThrottleDelegate();

        public delegate void MetaFunctionsCompleteDelegate(string sMetaActionResult);
       

        public delegate void CheckDeDpQueComplete();

        /// <summary>
        /// Shares the int-only shape with BackupUserFlagsUpdateDelegate, so one handler method fits
        /// both UserFlagsUpdateEvent and BackupUserFlagsUpdateEvent.
        /// </summary>
        public delegate void UserFlagsUpdate(int  nFlags);

        public delegate void RemoveItemDelegate(string filePath,string guid);
        public delegate void CheckCacheDelegate();

        /// <summary>
        /// ActionCompeleteDelegate, ActionProgressDelegate and ActionErrorDelegate have identical
        /// signatures, so one method can subscribe to all three action events.
        /// </summary>
        public delegate void ActionCompeleteDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);

        public delegate void ActionProgressDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);

        public delegate void BackupProgressDelegate(BackupProgressInfo oProgressInfo);

        public delegate void BackupUserFlagsUpdateDelegate(int nFlags);

        public delegate void ActionErrorDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);

        public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);

        public delegate void BackupManagerSendUIStatusDelegate(BackupStatus oBackupStatus);

        public delegate void DeviceChanged(int nChangeType);

        /// <summary>
        /// Has the same shape as WebDeletedFilesComplete: a list of file names in a
        /// List&lt;string&gt;.
        /// </summary>
        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);

        public delegate void ReportSpeedDelegate(double dSpeedinBytes);

        #endregion Delegates

        #region Events

        /// <summary>
        /// DownloadProgress and UploadProgress share FileProgressDelegate, so one handler can serve
        /// both directions.
        /// </summary>
        public virtual event FileProgressDelegate DownloadProgress;

        public virtual event FileProgressDelegate UploadProgress;

        /// <summary>
        /// DownloadComplete and UploadComplete share ProgressCompleteDelegate, reporting the file
        /// name, success and an error code.
        /// </summary>
        public virtual event ProgressCompleteDelegate DownloadComplete;

        public virtual event ProgressCompleteDelegate UploadComplete;

        /// <summary>
        /// DeleteFilesComplete and RenameFilesComplete both report a map from file name to a bool
        /// result.
        /// </summary>
        public virtual event DeleteFilesCompleteDelegate DeleteFilesComplete;

        public virtual event RenameFilesCompleteDelegate RenameFilesComplete;

        public virtual event ErrorDelegate ErrorOccurred;
        public virtual event ReportSpeedDelegate ReportSpeedEvent;

        public virtual event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;

        public virtual event DownloadAbortedDelegate DownloadAborted;

        /// <summary>
        /// Reports a batch upload with an array of UploadedFileInfo and an array of error codes.
        /// </summary>
        public virtual event MultiFilesCompleteDelegate UploadMultiFilesComplete;

        public virtual event userInfoCompleteDelegate userInfoComplete;

        public virtual event DeDuplicationCheckDelegate FilesDeDuplicationCheck;

        public virtual event ThrottleDelegate ThMonitor;

        public virtual event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;


        public virtual event CheckDeDpQueComplete CheckDeDupQueCompleteEvent;

        public virtual event WebDeletedFilesComplete WebDeletedFilesCompleteEvent;

        public virtual event UserFlagsUpdate UserFlagsUpdateEvent;

        public virtual event RemoveItemDelegate RemoveItemEvent;


        public virtual event ActionCompeleteDelegate ActionCompelete;

        public virtual event ActionProgressDelegate ActionProgress;

        /// <summary>
        /// Carries a whole BackupProgressInfo object rather than separate values.
        /// </summary>
        public virtual event BackupProgressDelegate BackupProgressDelegateEvent;

        public virtual event BackupUserFlagsUpdateDelegate BackupUserFlagsUpdateEvent;

        public virtual event ActionErrorDelegate ActionError;

        public virtual event BackupManagerSendUIStatusDelegate BackupManagerSendUIStatusEvent;

        public virtual event DeviceChanged DeviceChangedEvent;

        public virtual event DeletedFilesFromWebRecieved WebDeletedfilesRecievedEvent;

        #endregion Events


    }
    

    /// <summary>
    /// Plain data holder with public fields and no validation; every field keeps its default until
    /// a caller assigns it.
    /// </summary>
    public class UploadedFileInfo
    {
        public string sFileName;
        public long lFileSize;
        public long lModificationDate;
        public string sFileGUID;
        public ulong nFileFlags;
        public string sCachePath;
    }
    
}
