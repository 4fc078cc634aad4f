using LanreNor;

namespace DordeLix
{
    /// <summary>
    /// The handlers the watcher's four events take.
    /// </summary>
    public class DordeLixEvents
    {
        public delegate void FileChangeEventDelegate(FileChangeEvent oChangeEventParam);
        public delegate void FolderChangeEventDelegate(FolderChangeEvent oChangeEventParam);
        public delegate void FileDeletedEventDelegate(DeleteChangeEvent oDeleteEventParam);
        /// <summary>
        /// Drive connection reuses FolderChangeEvent, so a handler for it takes the same argument
        /// type as a folder-change handler.
        /// </summary>
        public delegate void DriveConnectedEventDelegate(FolderChangeEvent oChangeEventParam);
    }
}
