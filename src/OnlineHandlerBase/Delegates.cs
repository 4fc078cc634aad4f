using System.Collections.Generic;
using LanreNor;

namespace OnlineHandlerBase
{
    // Delegates of the transfer plugins. They sit at namespace level because the manager names
    // them as OnlineHandlerBase.ErrorDelegate and the like.
    public delegate void FileProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long transferredBuffer, bool isVerify);

    public delegate void MultiFilesCompleteDelegate(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] filesSize);

    public delegate void ProgressCompleteDelegate(string fileName, bool succeded, DalvoniaErrorCodes errorCode);

    public delegate void ProgressDownloadSingleCompleteDelegate(string fileName, bool succeded, DalvoniaErrorCodes errorCode, long fileSize);

    public delegate void FilesOperationsCompleteDelegate(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames);

    public delegate void ListFilesCompleteDelegate(List<GSFile> lstFiles);

    public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);

    public delegate void DownloadAbortedDelegate(string fileName);

    public delegate void userInfoCompleteDelegate(string userInfoXML);

    public delegate void DeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sFilesIDz);

    public delegate void RemoveItemDelegate(GSFile file);

    public delegate void RemoveDedupEntry(string fileName, string sFilesIDz);

    public delegate void ThrottleDelegate();

    /// <summary>
    /// MachineStatusInfo is a struct passed by value, so a handler that changes it changes only its
    /// own copy.
    /// </summary>
    public delegate void MachineStatusInfoDelegate(MachineStatusInfo oMachineInfo);

    public delegate void UserFlagsDelegate(int nFlags);

    public delegate void DeletedFilesFromWebDelegate(string sFilesAsXMLString);
}
