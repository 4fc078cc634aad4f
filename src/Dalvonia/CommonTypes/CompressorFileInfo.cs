using System;
using System.IO;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// this class is a wrapper to FileSystemInfo object. in addition to encapsulate the filesysteminfo, it provides 
    /// custom extension, for varrios reasons. thsi class is repserent a file item in the datasource sent to new backup engine
    /// </summary>
    public class CompressorFileInfo
    {
        /// <summary>
        /// Holds either a FileInfo or a DirectoryInfo; the other fields add what the backup engine
        /// needs beyond what the file system reports.
        /// </summary>
        public FileSystemInfo SourceFileInfo;
        public string sOriginalFilePath = null;
        public string sVolumeSource = null;
        public bool bIsBlockLevel = false;      // this for blocks with complete source file       
        public bool bIsBlockLevelRSync = false; // this for blocks with just some changes
        public bool bIsBlockSource = false;
        public String sCustomExtension = string.Empty;
        /// <summary>
        /// when this flag is set to true, the nFileCost value will be used instead of file length
        /// </summary>
        public bool bUseThisFileCost = false;
        /// <summary>
        /// Read only when bUseThisFileCost is true; otherwise the file length is the cost, so a
        /// zero here has no effect by itself.
        /// </summary>
        public long nFileCost = 0;

    }

}
