using System.Collections.Generic;
using LanreNor;

namespace OnlineHandlerBase
{
    /// <summary>
    /// Base of the transfer plugins that BririRo.DalvoniaOnlineManager loads by name. The manager
    /// sets the shared logger before it creates a plugin.
    /// </summary>
    public abstract class OnlineHandlerBase
    {
        public static JalteTra.Logger oLogger;

        public abstract event FileProgressDelegate DownloadProgress;
        public abstract event MultiFilesCompleteDelegate DownloadMultiFilesComplete;
        public abstract event ProgressCompleteDelegate DownloadComplete;
        public abstract event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public abstract event FileProgressDelegate UploadProgress;
        public abstract event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public abstract event ProgressCompleteDelegate UploadComplete;
        public abstract event FilesOperationsCompleteDelegate DeleteMultiFilesComplete;
        public abstract event FilesOperationsCompleteDelegate RemoveMultiFilesComplete;
        public abstract event FilesOperationsCompleteDelegate RenameMultiFilesComplete;
        public abstract event ListFilesCompleteDelegate ListFilesComplete;
        public abstract event ErrorDelegate ErrorOccurred;
        public abstract event DownloadAbortedDelegate DownloadAborted;
        public abstract event userInfoCompleteDelegate userInfoComplete;
        public abstract event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public abstract event RemoveItemDelegate RemoveItemEvent;
        public abstract event RemoveDedupEntry RemoveDedupEntryEvent;
        public abstract event DeDuplicationCheckDelegate NewFolderCheck;
        public abstract event ThrottleDelegate Throttle;
        public abstract event MachineStatusInfoDelegate GetMachineInfoEvent;
        public abstract event UserFlagsDelegate UserFlagsEvent;
        public abstract event DeletedFilesFromWebDelegate DeletedfilesFromWebEvent;

        public abstract void Upload(GSFile gsFile);

        public abstract void Upload(GSFile[] gsFiles);

        public abstract void Download(GSFile gsFile);

        public abstract void Download(GSFile[] gsFiles);

        public abstract void Delete(string path, string fileHash, long fileCost, long fileCompressedSize, long fileUnCompressedSize);

        public abstract void Delete(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize);

        public abstract void Remove(List<string> paths, string[] fileHash, long[] fileCost, long[] filesCompressedSize, long[] filesUnCompressedSize);

        public abstract void Rename(Dictionary<string, string> paths);

        public abstract void DeDuplicationCheck(GSFile[] filesToCheck);

        public abstract void newfolder(GSFile[] filesToCheck);

        public abstract void ListFiles(string directory, bool listSubdirectories);

        public abstract void SetSettings(string ParametersAsXML);

        public abstract void Abort(int errorCode);

        public abstract bool GeneralSOAPFunction(string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message, out string actionType);

        public abstract int GetMaxConnectionCount();

        public abstract void Pause();

        public abstract void Resume();

        /// <summary>
        /// Plugins hold no unmanaged resources of their own; a plugin that does hides this.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
