namespace LanreNor
{
    /// <summary>
    /// What a file-system change event reports. The change events set RENAMED and RESTART, the
    /// backup manager tests FileRenamed/FolderRenamed and CancellationReported, so those names
    /// share one value each.
    /// </summary>
    public enum EventChangeType
    {
        DELETED = 0,
        RENAMED = 1,
        FileRenamed = RENAMED,
        FolderRenamed = RENAMED,
        RESTART = 2,
        CancellationReported = RESTART,
        FileCreated = 3,
        FileMofified = 4,
        DriveArrived = 5,
    }
}
