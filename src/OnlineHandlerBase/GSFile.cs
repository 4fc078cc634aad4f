using LanviTo.OCR;
using Platforms;

namespace OnlineHandlerBase
{
    /// <summary>
    /// One file of a transfer: where it is read from, where it goes on the server, and the
    /// metadata sent with it. errorCode holds the per-file result of a multi-file download.
    /// </summary>
    public class GSFile
    {
        /// <summary>
        /// With the parameterless constructor the strings start empty rather than null. The long
        /// constructor stores whatever it is given, null included.
        /// </summary>
        public string fileSource = string.Empty;
        public string fileDestination = string.Empty;
        public string FileName = string.Empty;
        public string fileHash = string.Empty;
        public string sBackupFileSource = string.Empty;
        public string machineKey = string.Empty;
        public string sCSEGGUID = string.Empty;
        public string sCSEEncPWD = string.Empty;
        public string exifDataAsXML = string.Empty;
        public string smallThumbHash = string.Empty;
        public string largeThumbHash = string.Empty;
        public string sCallBackPath = string.Empty;
        /// <summary>
        /// No default is given, so this is null until set. The constructor stores the caller's
        /// array itself, not a copy.
        /// </summary>
        public byte[] fileData;

        public long offset;
        public long fileSize;
        public long fileCost;
        public long fileCompressedSize;
        public long fileUnCompressedSize;
        public long lModificationDate;
        public long lCreationDate;

        public ulong nFileFlags;
        public uint nFilesAttributes;

        public bool isSystemFile;
        public bool IsThumbnail;
        public bool isDalvoniaDataArchive;

        public UploadArchiveType archiveType;
        /// <summary>
        /// Until set, the language is Unknown and the page count is 0.
        /// </summary>
        public Languages.LanguagesEnum OCRLanguage;
        public int OCRPageCount;
        public DalvoniaDriveTypes DriveType;

        /// <summary>
        /// A plain int, unlike the DalvoniaErrorCodes values the delegates pass.
        /// </summary>
        public int errorCode;

        public GSFile()
        {
        }

        /// <summary>
        /// FileName, sBackupFileSource, machineKey, isDalvoniaDataArchive and archiveType are not
        /// set here and keep their defaults.
        /// </summary>
        public GSFile(string sSource, string sDestination, long lSize, byte[] arrData, bool bIsSystemFile, long lOffset, int nErrorCode,
            string sHash, long lCost, long lUnCompressedSize, long lCompressedSize, long lModDate, long lCreateDate, bool bIsThumbnail,
            ulong nFlags, string sSmallThumbHash, string sExif, uint nAttributes, string sLargeThumbHash, string sCSEGUID,
            string sCSEPassword, string sCallBack, Languages.LanguagesEnum eOCRLanguage, int nOCRPageCount, DalvoniaDriveTypes eDriveType)
        {
            fileSource = sSource;
            fileDestination = sDestination;
            fileSize = lSize;
            fileData = arrData;
            isSystemFile = bIsSystemFile;
            offset = lOffset;
            errorCode = nErrorCode;
            fileHash = sHash;
            fileCost = lCost;
            fileUnCompressedSize = lUnCompressedSize;
            fileCompressedSize = lCompressedSize;
            lModificationDate = lModDate;
            lCreationDate = lCreateDate;
            IsThumbnail = bIsThumbnail;
            nFileFlags = nFlags;
            smallThumbHash = sSmallThumbHash;
            exifDataAsXML = sExif;
            nFilesAttributes = nAttributes;
            largeThumbHash = sLargeThumbHash;
            sCSEGGUID = sCSEGUID;
            sCSEEncPWD = sCSEPassword;
            sCallBackPath = sCallBack;
            OCRLanguage = eOCRLanguage;
            OCRPageCount = nOCRPageCount;
            DriveType = eDriveType;
        }
    }
}
