using LanviTo.OCR;
using Platforms;

namespace BririRo
{
    /// <summary>
    /// One file queued by the online manager, with what the action documents and the .gsxml
    /// cache files say about it.
    /// </summary>
    public class OnlineFile
    {
        /// <summary>
        /// Strings start empty rather than null, so a file that never gets a value still formats
        /// and compares without a null check.
        /// </summary>
        public string FileSource = string.Empty;
        public string FileDestination = string.Empty;
        public string FileName = string.Empty;
        public long FileSize;
        public long FileUnCompressedSize;
        public long FileCompressedSize;
        public long FileCost;
        public string FileHash = string.Empty;
        public long FileModifcationDate;
        public long FileCreationDate;
        public long FileOffset;
        public ulong FileFlags;
        public uint FilesAttributes;
        public bool IsThumbnailFile;
        public bool IsSystemFile;
        public bool IsRestore;
        public bool IsDalvoniaDataArchive;
        public UploadArchiveType DataArchiveType;
        public string MachineKey = string.Empty;
        public string SmallThumbHash = string.Empty;
        public string LargeThumbHash = string.Empty;
        public string ExifInfostringsAsXML = string.Empty;
        public Languages.LanguagesEnum OCRLanguage;
        public int OCRPageCount;
        public DalvoniaDriveTypes DriveType;
        public string SQLQuery = string.Empty;
        public string CallBackPath = string.Empty;
        public ulong FiledID;
        /// <summary>
        /// Pending is the only and default member, so a new OnlineFile starts Pending without
        /// setting this.
        /// </summary>
        public OnlineFileStatus FileStatus;
        public OnlineAction OnlineAction;
    }
}
