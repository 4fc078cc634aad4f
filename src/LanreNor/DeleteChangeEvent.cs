/*
 * Records the deletion of a directory together with the watched root it was reported under. The
 * change kind is fixed to DELETED by a constant, so only the two paths can change after
 * construction.
 */
using System.IO;

namespace LanreNor
{
    #region Delete change event

    public class DeleteChangeEvent
    {
        private DirectoryInfo _path;
        /// <summary>
        /// Being const, the kind cannot change, and the Event property has no setter.
        /// </summary>
        private const EventChangeType _event = EventChangeType.DELETED;
        private DirectoryInfo _watcherPath;

        public DirectoryInfo Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public EventChangeType Event
        {
            get { return _event; }
        }

        public DirectoryInfo WatcherPath
        {
            get { return _watcherPath; }
            set { _watcherPath = value; }
        }

        public DeleteChangeEvent(DirectoryInfo path, DirectoryInfo watcherPath)
        {
            _path = path;
            _watcherPath = watcherPath;
        }
    }

    #endregion
}
