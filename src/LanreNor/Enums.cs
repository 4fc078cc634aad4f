/*
 * Defines backup progress states, data selection categories and drive change kinds as
 * integer-backed enums.
 */
namespace LanreNor
{
    public enum BackupProgressState
    {
        /// <summary>
        /// Inactive is -1, so the default value 0 means Preparing, not Inactive.
        /// </summary>
        Inactive = -1,
        Preparing = 0,
        Scanning = 1,
        PreparingBackup = 2,
        Copying = 3,
        Uploading = 4,
        Verifying = 5,
        Paused = 6,
        WaitingForNextScheduleToRun = 7,
        Downloading = 8,
        Hybrid = 9,
        Started = 10,
        HashGenerating = 11,
        Deduping = 12,
        Upload = 13,
        Verify = 14,
        HybridUploading = 15,
        UploadingMigrate = 16,
        BackupComplete = 17,
        Completed = 18,
    }

    public enum DataSelectionType
    {
        INVALID = 0,
        Desktop = 1,
        Photos = 2,
        Music = 3,
        Videos = 4,
        Financial = 5,
        Office = 6,
        Books = 7,
        Bookmarks = 8,
        Documents = 9,
        Mail = 10,
        FilesFolders = 11,
        ColdStorage = 12,
        ColdStorageSS = 13,
        OCR = 14,
        /// <summary>
        /// NONE is an alias of INVALID; both equal 0, so either name may appear when 0 is
        /// formatted.
        /// </summary>
        NONE = INVALID,
    }

    public enum DriveChangeType
    {
        DRIVE_IN = 0,
        DRIVE_OUT = 1,
    }
}
