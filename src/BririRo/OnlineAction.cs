namespace BririRo
{
    /// <summary>
    /// What the manager is doing with a file, or which action it runs now.
    /// </summary>
    public enum OnlineAction
    {
        Upload,
        Download,
        Delete,
        CheckDeDuplication,
        DownloadFromLink
    }
}
