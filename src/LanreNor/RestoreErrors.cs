namespace LanreNor
{
    /// <summary>
    /// Why a restored file failed. Stored as an integer in CSRestore.db (FinishedItems.FailErr) and
    /// cast back, so the values must stay as declared.
    /// </summary>
    public enum RestoreErrors
    {
        NoError = 0,
        DownloadInvalid = 1,
        EXCEPTION = 2,
        CONSTRUCTION_ERROR = 3,
        COPYERR_MISSING_FILE = 4,
        CHUNK_DOWNLOAD_FAILURE = 5,
        COPYERR_FILE_DELTA = 6,
        ICON_RET_RestoreFailedUnknown = 7,
        ICON_RET_RestoreResource = 8,
    }
}
