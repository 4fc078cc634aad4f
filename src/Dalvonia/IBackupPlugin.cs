/*
 * Declares the contract a backup plugin implements: processing one file into a destination path,
 * with optional metadata. The file can be given as a FileSystemInfo, as a name with a volume path,
 * or as a CompressorFileInfo. Speed, progress, per-file completion and errors go out through
 * events typed by the delegates here. The plugin can be paused, resumed, told to abort a file and
 * configured from an XML document. Scan modes, item status and pending reasons used by the backup
 * manager are defined here as well.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;

using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Platforms;
using LanreNor;

namespace Dalvonia
{
    public enum CSEStatus
    {
        Stopped, Running, Finalizing
    }
}

namespace Dalvonia.BackupManager
{
    public enum ScanType
    {
        Reset,
        Continue,
        None,
    }

    public enum BackupItemStatus
    {
        Processed,
        NotProcessed
    }

    // delegates to report the file upload speed and progress percentage
    internal delegate void ReportSpeed(double dSpeed);
    /// <summary>
    /// Carries the current file's percentage and a separate percentage for the whole job.
    /// </summary>
    internal delegate void ReportProgress(string sFileName, double dPercentage, double dWholePercentage);

    /// <summary>
    /// bIsBlockLevelFile is optional and false when omitted.
    /// </summary>
    internal delegate void FileProcessingCompleted(string sFileName, LanreNor.DalvoniaErrorCodes enumResultErrorCode, bool bIsBlockLevelFile = false);

    internal delegate void BakupPluginErrorOcurred(LanreNor.DalvoniaErrorCodes enumErrorCode, string sErrorMessage);

    public enum ItemType
    {
        TypeFile,
        TypeFolder
    }
    
    /// <summary>
    /// Pairs a path with the reason it is still pending.
    /// </summary>
    public struct FileIndexInfo
    {
        public string lowPath;
        public PendingReason reason;
    }
        
    /// <summary>
    /// Explicit values 0 to 3 keep each reason's number fixed even if members are reordered.
    /// </summary>
    public enum PendingReason
    {
        NotBackedUp = 0,
        FailedCopy = 1,
        FailedUpload = 2,
        RetryVSS = 3,
    }

    internal interface IBackupPlugin
    {
        #region Event declarations
        event ReportSpeed ReportedSpeedEvent;
        event ReportProgress ReportedProgressEvent;
        event FileProcessingCompleted FileProcessingCompletedEvent;
        event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        #endregion

        /// <summary>
        /// bAborted reports through an out parameter whether processing was stopped; the optional
        /// validators, copy flag and server file ID default to null, false and null.
        /// </summary>
        string vProcessFile(FileSystemInfo fsiSourceFile, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null,LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        string vProcessFile(string sFileName, string sVolumePath, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null,LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null,LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
        bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null);
        bool bSetSettings(XmlDocument xdocSettings);
        void vPause();
        void vResume();
        void ThMonitor();
        void vAbortFile(string sFilePath);
        string Hash { get; }
        string SmallThumbnailHash { get; set; }
        string LargeThumbnailHash { get; set; }
        /// <summary>
        /// Write-only: the plugin receives streaming rules keyed by file category but exposes no
        /// getter.
        /// </summary>
        Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set; }
    }

}
