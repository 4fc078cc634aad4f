/*
 * Two records of file-system changes, one using FileInfo paths and one using DirectoryInfo paths.
 * Each holds an old path, an optional new path and the kind of change. The two-path constructors
 * always mark a RENAMED event. The single-path constructors leave NewPath null and take the kind
 * from the caller. FileChangeEvent also has a flag-only constructor that signals a restart.
 */
using System.IO;

namespace LanreNor
{
    #region File events

    public class FileChangeEvent
    {
        private FileInfo _oldPath;
        private FileInfo _newPath;
        private EventChangeType _event;

        public FileInfo OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }

        public FileInfo NewPath
        {
            get { return _newPath; }
            set { _newPath = value; }
        }

        public EventChangeType Event
        {
            get { return _event; }
            set { _event = value; }
        }

        /// <summary>
        /// Used for changes that are not renames, so NewPath stays null.
        /// </summary>
        public FileChangeEvent(FileInfo oldPath, EventChangeType e)
        {
            _oldPath = oldPath;
            _newPath = null;
            _event = e;
        }

        public FileChangeEvent(FileInfo oldPath, FileInfo newPath)
        {
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.RENAMED;
        }
        /// <summary>
        /// With true, the event is RESTART with both paths null; with false, Event stays
        /// default(EventChangeType).
        /// </summary>
        public FileChangeEvent( bool bError)
        {
            if ( bError)
                _event = EventChangeType.RESTART;
        }
    }

    #endregion

    #region Folder change event

    public class FolderChangeEvent
    {
        private DirectoryInfo _oldPath;
        private DirectoryInfo _newPath;
        private EventChangeType _event;

        public DirectoryInfo OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }

        public DirectoryInfo NewPath
        {
            get { return _newPath; }
            set { _newPath = value; }
        }

        public EventChangeType Event
        {
            get { return _event; }
            set { _event = value; }
        }

        /// <summary>
        /// Same as the file version: NewPath null and the kind supplied by the caller.
        /// </summary>
        public FolderChangeEvent(DirectoryInfo oldPath, EventChangeType e)
        {
            _oldPath = oldPath;
            _newPath = null;
            _event = e;
        }

        public FolderChangeEvent(DirectoryInfo oldPath, DirectoryInfo newPath)
        {
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.RENAMED;
        }
    }

    #endregion
}
