namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Names used by FilesReport.
    /// </summary>
    internal class FilesReportHelper
    {
        public enum FileState
        {
            Success,
            Failed
        }
    }
}
