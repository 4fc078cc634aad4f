/*
 * Shared enums for backup actions and manager state, Windows shell change-notification constants,
 * filter kinds, icon overlay states and comparison results.
 */
using System;

namespace Dalvonia
{
    public enum ActionType
    {
        Start,
        Pause,
        Resume,
        Abort
    }

    public enum BackupManagerStatus
    {
        Running,
        Paused,
        Aborted,
        WaitingFOrNextSchedule,
        Scanning,
        SoftAborted
    }

    /// <summary>
    /// Event bits for SHChangeNotify: values combine with bitwise OR, and SHCNE_ALLEVENTS sets
    /// every bit except the sign bit.
    /// </summary>
    [Flags]
    internal enum HChangeNotifyEventID
    {
        SHCNE_ALLEVENTS = 0x7FFFFFFF,
        SHCNE_ASSOCCHANGED = 0x08000000,
        SHCNE_ATTRIBUTES = 0x00000800,
        SHCNE_CREATE = 0x00000002,
        SHCNE_DELETE = 0x00000004,
        SHCNE_DRIVEADD = 0x00000100,
        SHCNE_DRIVEADDGUI = 0x00010000,
        SHCNE_DRIVEREMOVED = 0x00000080,
        SHCNE_EXTENDED_EVENT = 0x04000000,
        SHCNE_FREESPACE = 0x00040000,
        SHCNE_MEDIAINSERTED = 0x00000020,
        SHCNE_MEDIAREMOVED = 0x00000040,
        SHCNE_MKDIR = 0x00000008,
        SHCNE_NETSHARE = 0x00000200,
        SHCNE_NETUNSHARE = 0x00000400,
        SHCNE_RENAMEFOLDER = 0x00020000,
        SHCNE_RENAMEITEM = 0x00000001,
        SHCNE_RMDIR = 0x00000010,
        SHCNE_SERVERDISCONNECT = 0x00004000,
        SHCNE_UPDATEDIR = 0x00001000,
        SHCNE_UPDATEIMAGE = 0x00008000,
        SHCNE_UPDATEITEM = 0x00002000
    }

    [Flags]
    public enum HChangeNotifyFlags
    {
        /// <summary>
        /// The low values choose how the item arguments are read and are alternatives, not bits to
        /// combine; SHCNF_FLUSH and SHCNF_FLUSHNOWAIT are bits added to one of them.
        /// </summary>
        SHCNF_DWORD = 0x0003,
        SHCNF_IDLIST = 0x0000,
        SHCNF_PATHA = 0x0001,
        SHCNF_PATHW = 0x0005,
        SHCNF_PRINTERA = 0x0002,
        SHCNF_PRINTERW = 0x0006,
        SHCNF_FLUSH = 0x1000,
        SHCNF_FLUSHNOWAIT = 0x2000
    }

    public enum HybridFilterMaskType
    {
        Include,
        Exclude
    }

    public enum HybridFilterType
    {
        File,
        Folder
    }

    /// <summary>
    /// RenamedFilesDetector copies one of these states from a file's old path to its new path.
    /// </summary>
    public enum IconOverLyStatus
    {
        OLS_BACKEDUP,
        OLS_NOTBACKEDUP,
        OLS_BACKEDUP_MODIFIED,
        OLS_FOLDER_INCLOUD,
        OLS_COLD_STORAGE,
        NotFound
    }

    public enum DalvoniaComparingCodes
    {
        Same,
        DataUpdated,
        ConfigUpdate
    }
}
