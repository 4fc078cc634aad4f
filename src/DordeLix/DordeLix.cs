using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using LanreNor;
using DordeLix.Monitor;

namespace DordeLix
{
    /// <summary>
    /// Watches the selected items of Data.xml (one FileSystemWatcher per selected folder, or per
    /// parent folder of a selected file) and reports created, changed, renamed and deleted items.
    /// Paths excluded in Data.xml or AutoExclude.xml, and files added through
    /// vAddExcludeFileFilter, are not reported.
    /// </summary>
    public class DordeLix
    {
        /// <summary>
        /// These events are raised on watcher threads and the pairing timer's thread, not the
        /// thread that started watching.
        /// </summary>
        public event DordeLixEvents.FileChangeEventDelegate eventFileChanged;
        public event DordeLixEvents.FolderChangeEventDelegate eventFolderChanged;
        public event DordeLixEvents.FileDeletedEventDelegate eventFileDeleted;
        public event DordeLixEvents.DriveConnectedEventDelegate eventDriveConected;

        private readonly List<FileSystemWatcher> lstWatchers = new List<FileSystemWatcher>();
        private readonly List<string> lstExcludedPaths = new List<string>();
        /// <summary>
        /// All exclusion checks compare ordinally ignoring case, so "C:\A" and "c:\a" match.
        /// </summary>
        private readonly HashSet<string> hsExcludedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object oLock = new object();
        // Watchers that cannot see renames (Mono's polling watcher) report a rename as a deletion
        // and a creation; both wait here this long, so such a pair is reported as the rename.
        private const int nPairingMilliseconds = 1500;
        private readonly List<FileSystemEventArgs> lstPendingEvents = new List<FileSystemEventArgs>();
        private readonly System.Threading.Timer oPairingTimer;
        /// <summary>
        /// Maps a file path to its length and UTC write time. Keys compare case-sensitively, unlike
        /// the exclusion set.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<long, DateTime>> dicKnownFiles = new Dictionary<string, KeyValuePair<long, DateTime>>();

        public DordeLix()
        {
            // The timer is created stopped. vHoldEvent arms it.
            oPairingTimer = new System.Threading.Timer(o => vFlushPendingEvents(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        public void vStartWatcher(string sDataXmlPath, string sAutoExcludeXmlPath, bool bForceAddDrives)
        {
            lock (oLock)
            {
                // Monitor locks are re-entrant, so vStopWatcher can take oLock again here. It also
                // clears the excluded paths, so reloading does not duplicate them.
                vStopWatcher();
                List<string> lstIncluded = new List<string>();
                // Data.xml supplies both lists. Every item of AutoExclude.xml is treated as
                // excluded.
                vReadItems(sDataXmlPath, lstIncluded, lstExcludedPaths, true);
                vReadItems(sAutoExcludeXmlPath, null, lstExcludedPaths, false);
                foreach (string sPath in lstIncluded)
                {
                    try
                    {
                        FileSystemWatcher oWatcher;
                        // A path that is neither a folder nor a file, such as an unmounted drive,
                        // gets no watcher until the next start.
                        if (Directory.Exists(sPath))
                        {
                            oWatcher = new FileSystemWatcher(sPath);
                            oWatcher.IncludeSubdirectories = true;
                        }
                        else if (File.Exists(sPath))
                            oWatcher = new FileSystemWatcher(Path.GetDirectoryName(sPath), Path.GetFileName(sPath));
                        else
                            continue;
                        // LastWrite and Size both raise Changed, so one write can be reported more
                        // than once.
                        oWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                        oWatcher.Created += OnCreated;
                        oWatcher.Changed += OnChanged;
                        oWatcher.Deleted += OnDeleted;
                        oWatcher.Renamed += OnRenamed;
                        oWatcher.Error += OnError;
                        // Raising starts before the scan below, so events can arrive while it
                        // runs.
                        oWatcher.EnableRaisingEvents = true;
                        lstWatchers.Add(oWatcher);
                        // The scan holds oLock, so bIsExcluded calls from event threads wait for
                        // it. An access error partway through ends the scan but keeps the watcher
                        // added above.
                        foreach (string sFile in Directory.Exists(sPath) ? Directory.EnumerateFiles(sPath, "*", SearchOption.AllDirectories) : new[] { sPath })
                            vRemember(sFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void vStopWatcher()
        {
            lock (oLock)
            {
                foreach (FileSystemWatcher oWatcher in lstWatchers)
                {
                    try
                    {
                        oWatcher.EnableRaisingEvents = false;
                        oWatcher.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                lstWatchers.Clear();
                lstExcludedPaths.Clear();
            }
            // Lock order is oLock, then lstPendingEvents or dicKnownFiles. Never take oLock while
            // holding either of those, since vStartWatcher reaches here holding oLock.
            lock (lstPendingEvents)
            {
                // Creations and deletions still held are dropped unreported.
                lstPendingEvents.Clear();
            }
            lock (dicKnownFiles)
            {
                dicKnownFiles.Clear();
            }
        }

        /// <summary>
        /// vStopWatcher does not clear these, so excluded files stay excluded across restarts.
        /// </summary>
        public void vAddExcludeFileFilter(List<string> lstFilePaths)
        {
            lock (oLock)
            {
                foreach (string sPath in lstFilePaths)
                    hsExcludedFiles.Add(sPath);
            }
        }

        public void NotifyUSBEvent(USBDeviceWatcher.USBVolume oVolume, bool bInserted)
        {
            // Every volume passed here is reported as USB.
            if (oVolume != null)
                NotifyMountEvent(oVolume.sMountPath, true, bInserted);
        }

        public void NotifyMountEvent(string sPath, bool bIsUSB, bool bInserted)
        {
            // Only arrivals are reported; removals are ignored.
            if (bInserted && !string.IsNullOrEmpty(sPath) && eventDriveConected != null)
                eventDriveConected(new FolderChangeEvent(new DirectoryInfo(sPath), EventChangeType.DriveArrived));
        }

        public void vHandleDriveChange(ref System.Windows.Forms.Message m)
        {
        }

        /// <summary>
        /// Reads Data/Item[@path] of the file: items marked exclude="1" (and every item when
        /// lstIncluded is null) go to lstExcluded, the others to lstIncluded.
        /// </summary>
        private static void vReadItems(string sXmlPath, List<string> lstIncluded, List<string> lstExcluded, bool bHasInclusions)
        {
            if (string.IsNullOrEmpty(sXmlPath) || !File.Exists(sXmlPath))
                return;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sXmlPath);
                foreach (XmlNode xNode in xDoc.SelectNodes("Data/Item"))
                {
                    if (xNode.Attributes["path"] == null)
                        continue;
                    string sPath = xNode.Attributes["path"].Value;
                    // Only the exact value "1" excludes an item in Data.xml. Any other value
                    // leaves it included.
                    bool bExcluded = !bHasInclusions || (xNode.Attributes["exclude"] != null && xNode.Attributes["exclude"].Value == "1");
                    if (bExcluded)
                        lstExcluded.Add(sPath);
                    else
                        lstIncluded.Add(sPath);
                }
            }
            catch (Exception)
            {
            }
        }

        private bool bIsExcluded(string sPath)
        {
            lock (oLock)
            {
                if (hsExcludedFiles.Contains(sPath))
                    return true;
                foreach (string sExcluded in lstExcludedPaths)
                {
                    if (string.Equals(sPath, sExcluded, StringComparison.OrdinalIgnoreCase)
                        || sPath.StartsWith(PathHelper.AddBS(sExcluded), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            vHoldEvent(e);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Remembering before reporting keeps the latest size and time for pairing a later
                // rename.
                vRemember(e.FullPath);
                // File.Exists drops Changed events for folders.
                if (File.Exists(e.FullPath) && !bIsExcluded(e.FullPath) && eventFileChanged != null)
                    eventFileChanged(new FileChangeEvent(new FileInfo(e.FullPath), EventChangeType.FileMofified));
            }
            catch (Exception)
            {
                // A subscriber's failure must not end the watcher's thread.
            }
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            vHoldEvent(e);
        }

        private void vHoldEvent(FileSystemEventArgs e)
        {
            lock (lstPendingEvents)
            {
                lstPendingEvents.Add(e);
                // Each new event restarts the wait, so a batch is flushed 1.5 s after its last
                // event, and a steady stream of events keeps deferring all of them.
                oPairingTimer.Change(nPairingMilliseconds, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Reports the held creations and deletions. A deletion and a creation are one rename when
        /// the created item has the size and write time remembered for the deleted one, or, when
        /// nothing was remembered for it, when they are the only pair in their folder and the
        /// created item was written before they were held.
        /// </summary>
        private void vFlushPendingEvents()
        {
            try
            {
                vReportPendingEvents();
            }
            catch (Exception)
            {
                // A subscriber's failure must not end the watcher's timer thread.
            }
        }

        private void vReportPendingEvents()
        {
            List<FileSystemEventArgs> lstEvents;
            lock (lstPendingEvents)
            {
                // Copying and clearing under the lock lets events that arrive during reporting
                // start a new batch.
                lstEvents = new List<FileSystemEventArgs>(lstPendingEvents);
                lstPendingEvents.Clear();
            }
            // The flush runs 1.5 s after the last held event, so this cutoff is about that event's
            // time. A moved file keeps its older write time and qualifies; a freshly written one
            // does not.
            DateTime dtiHeldSince = DateTime.Now.AddMilliseconds(-nPairingMilliseconds);
            List<FileSystemEventArgs> lstCreated = lstEvents.FindAll(e => e.ChangeType == WatcherChangeTypes.Created);
            List<FileSystemEventArgs> lstDeleted = lstEvents.FindAll(e => e.ChangeType == WatcherChangeTypes.Deleted);
            foreach (FileSystemEventArgs oDeleted in lstDeleted)
            {
                string sFolder = Path.GetDirectoryName(oDeleted.FullPath);
                KeyValuePair<long, DateTime> oKnown;
                bool bKnown;
                lock (dicKnownFiles)
                {
                    // The deleted path is forgotten whether or not it pairs.
                    bKnown = dicKnownFiles.TryGetValue(oDeleted.FullPath, out oKnown);
                    dicKnownFiles.Remove(oDeleted.FullPath);
                }
                FileSystemEventArgs oCreated;
                if (bKnown)
                    oCreated = lstCreated.Find(c => File.Exists(c.FullPath) && oStamp(c.FullPath).Equals(oKnown));
                else
                    oCreated = (lstDeleted.Count(d => Path.GetDirectoryName(d.FullPath) == sFolder) == 1
                                && lstCreated.Count(c => Path.GetDirectoryName(c.FullPath) == sFolder) == 1)
                        ? lstCreated.Find(c => Path.GetDirectoryName(c.FullPath) == sFolder
                            && (File.Exists(c.FullPath) ? File.GetLastWriteTime(c.FullPath) : Directory.GetLastWriteTime(c.FullPath)) < dtiHeldSince)
                        : null;
                if (oCreated != null)
                {
                    // Removing it keeps it from also being reported as created below.
                    lstCreated.Remove(oCreated);
                    vRemember(oCreated.FullPath);
                    // The arguments are folder, new name and old name, from which OnRenamed gets
                    // both full paths.
                    OnRenamed(this, new RenamedEventArgs(WatcherChangeTypes.Renamed, Path.GetDirectoryName(oCreated.FullPath), Path.GetFileName(oCreated.FullPath), Path.GetFileName(oDeleted.FullPath)));
                }
                else if (!bIsExcluded(oDeleted.FullPath) && eventFileDeleted != null)
                    eventFileDeleted(new DeleteChangeEvent(new DirectoryInfo(oDeleted.FullPath), new DirectoryInfo(sFolder)));
            }
            foreach (FileSystemEventArgs oCreated in lstCreated)
            {
                vRemember(oCreated.FullPath);
                // Created folders fail File.Exists and are not reported.
                if (File.Exists(oCreated.FullPath) && !bIsExcluded(oCreated.FullPath) && eventFileChanged != null)
                    eventFileChanged(new FileChangeEvent(new FileInfo(oCreated.FullPath), EventChangeType.FileCreated));
            }
        }

        private static KeyValuePair<long, DateTime> oStamp(string sFilePath)
        {
            FileInfo fi = new FileInfo(sFilePath);
            // UTC keeps the stamp unchanged across daylight-saving shifts.
            return new KeyValuePair<long, DateTime>(fi.Length, fi.LastWriteTimeUtc);
        }

        /// <summary>
        /// Remembers the size and write time of a file, so that a later rename reported as a
        /// deletion and a creation can be recognised.
        /// </summary>
        private void vRemember(string sFilePath)
        {
            try
            {
                if (!File.Exists(sFilePath))
                    return;
                KeyValuePair<long, DateTime> oFileStamp = oStamp(sFilePath);
                lock (dicKnownFiles)
                {
                    dicKnownFiles[sFilePath] = oFileStamp;
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // Only a rename with both ends excluded is skipped. A rename into or out of an
            // excluded path is still reported.
            if (bIsExcluded(e.OldFullPath) && bIsExcluded(e.FullPath))
                return;
            try
            {
                // The new path decides folder versus file. If it is already gone, the rename is
                // reported as a file.
                if (Directory.Exists(e.FullPath))
                {
                    if (eventFolderChanged != null)
                        eventFolderChanged(new FolderChangeEvent(new DirectoryInfo(e.OldFullPath), new DirectoryInfo(e.FullPath)));
                }
                else if (eventFileChanged != null)
                    eventFileChanged(new FileChangeEvent(new FileInfo(e.OldFullPath), new FileInfo(e.FullPath)));
            }
            catch (Exception)
            {
                // A subscriber's failure must not end the watcher's thread.
            }
        }

        /// <summary>
        /// A watcher that lost events (buffer overflow, folder gone) asks for a restart.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            try
            {
                if (eventFileChanged != null)
                    eventFileChanged(new FileChangeEvent(true));
            }
            catch (Exception)
            {
                // A subscriber's failure must not end the watcher's thread.
            }
        }
    }
}
