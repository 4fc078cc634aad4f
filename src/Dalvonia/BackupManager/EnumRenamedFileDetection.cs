/*
 * Defines the old/new path pair used for rename detection, and a rename record with its first and
 * last times and a hit count.
 */
using System;
using Dalvonia.CommonTypes;
using System.Threading;
using System.Timers;
using Timer = System.Threading.Timer;

namespace Dalvonia.BackupManager
{
    public class RenamedPath
    {
        public string sOldFilePath;
        public string sNewFilePath;

        /// <summary>
        /// Hash and equality use only sNewFilePath, so pairs sharing a new path count as duplicates
        /// whatever their old path.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.sNewFilePath == null)
                return 0;
            return this.sNewFilePath.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            RenamedPath pathRename = obj as RenamedPath;

            return (pathRename != null && pathRename.sNewFilePath == this.sNewFilePath);
        }
    }
    public class RenameObject
    {
        public RenamedPath renamedPath   {get; set;}
        public DateTime firstRenameTime {get; set;}
        public DateTime lastRenameTime {get; set;}
        /// <summary>
        /// Computed from the current local time on each read and truncated to whole seconds.
        /// </summary>
        public int SecondsSinceFirstRename  {get { return (int)(DateTime.Now-this.firstRenameTime).TotalSeconds; }}
        public int SecondsSinceLastRename {get { return (int)(DateTime.Now-this.lastRenameTime).TotalSeconds; }}
        public int HitsDetected { get; set; }
    }
}
