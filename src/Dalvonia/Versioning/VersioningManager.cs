/*
 * Defines the abstract contract for tracking which files and folders have been backed up, plus a
 * small test driver that exercises it. Subclasses supply storage, lookup, deletion, rename and
 * paging; the base holds the shared caches, counters and hash generator, and gives no-op defaults
 * for loading, saving and stopping. The test driver shows the call order the code expects. It
 * loads the store and waits for processing to finish. Then, for each filesystem entry, it asks
 * whether a backup is needed, adds the entry if so, and consumes it from the previous-snapshot
 * list either way.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;

using LanreNor;
using Dalvonia.BackupManager;
using Platforms;
using Dalvonia.CommonTypes;

namespace Dalvonia.Versioning
{
    //----- USED FOR TEST ONLY -------------------------
    class VMTester
    {
        VersioningManager vm = new DBVersioningManager("Snapshots.db", false);

        public VMTester()
        {

            DirectoryInfo di = new DirectoryInfo(@"C:\Users\tester\Desktop\TestingFolders\DeleteServiceSetup\New folder");
            System.IO.FileSystemInfo[] infs = di.GetFileSystemInfos();
            vm.DeserializeFrom("Snapshots.db");
            // The wait follows the load so the per-item checks below do not start while processing
            // may still be running; the base version returns at once.
            vm.WaitTillProcessingFinish();
            ProcessList(ref infs);
        }

        void ProcessList(ref System.IO.FileSystemInfo[] infos)
        {
            foreach (System.IO.FileSystemInfo item in infos)
            {
                bool bBackupNeeded = vm.IsBackupNeeded(item.FullName);

                if (bBackupNeeded)
                {
                    System.Threading.Thread.Sleep(300);
                    // Directories are recorded with size 0 and files with their current length;
                    // the flags argument is always 0 here.
                    vm.AddItem(item.FullName, item.LastWriteTime, (((item.Attributes & FileAttributes.Directory) > 0) ? 0 : new FileInfo(item.FullName).Length), 0);
                }

                // Called for every entry, whether backed up or not, so each path seen on disk has
                // its hash taken out of the previous-snapshot list.
                vm.ConsumeItem(item.FullName);
            }
        }
    }
    //-------------------------------------------------

    public abstract class VersioningManager
    {
        public delegate void LoadCounterDelegate(int count);
        public virtual event LoadCounterDelegate LoadCounterEvent;

        public bool bIsDBFileExists;

        /// <summary>
        /// Holds path hashes from the previous snapshot and is also the lock object used by
        /// ConsumeItem; as a List it can hold duplicates, and a hash added twice needs two
        /// removals.
        /// </summary>
        public List<ulong> m_dicBackedUpSnapshotPrev = new List<ulong>(10000);
        /// <summary>
        /// Both collections start with room for 10000 entries to limit regrowth on large trees; the
        /// cache is keyed by ulong.
        /// </summary>
        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo>(10000);

        public Dictionary<string, BackupInterval> DicSpecialRulesExetinsions = new Dictionary<string, BackupInterval>();
        public Dictionary<string, DateTime> DicManuallyWatchedFiles = new Dictionary<string, DateTime>();

        public int nModifedFilesCount = 0;
        public int nCreatedFilesCount = 0;

        protected HashGenerator oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

        protected VersioningManager()
        {
        }

        public abstract bool AddItem(string sFullItemName, DateTime ModDate, long ulItemSize, ulong nFlags);
        public abstract void ForceUpdateManualWatchEntry(string path);
        public abstract bool IsBackupNeeded(string sFullItemName);

        /// <summary>
        /// The base answer is always true, so a subclass that does not override this treats every
        /// file as needing backup.
        /// </summary>
        public virtual bool IsBackupNeeded(ref FileInfo fi)
        {
            return true;
        }

        public virtual bool IsBackedup(string sFullItemPath)
        {
            return false;
        }
        public abstract int GetBackupItemByKey(ulong key, out VersioningInfoEx vi);
        public abstract int GetBackedUpDirectoryChildren(string path, out Dictionary<ulong, VersioningInfoEx> result);
        public abstract int PagedGet(int page, int limit, out Dictionary<ulong, VersioningInfoEx> result);
        /// <summary>
        /// Returns the number of items "should" be backed up
        /// </summary>
        public virtual int GetBlockLevelFiles(out Dictionary<ulong, VersioningInfoEx> result)
        {
            // Without an override the out value is null, not an empty dictionary, so callers must
            // check the count or null before using it.
            result = null;
            return 0;
        }
        /// <summary>
        /// The base save and load do nothing and report success, so a caller cannot tell a no-op
        /// from a real save or load.
        /// </summary>
        public virtual bool SerializeInto(string sFileName)
        {
            return true;
        }

        public virtual bool DeserializeFrom(string sFileName)
        {
            return true;
        }

        public virtual void LoadDeletedHashes(string sFileName)
        {
        }

        public abstract bool DeleteNonOCRFiles(List<string> filePath);
        public abstract bool DeleteNonOCRDirectories(List<string> directories);

        public virtual void FilterCashToDeletedOnly()
        {
        }

        public abstract DeletedFile HandleDeletedFolderItems(string sPath, bool bRemove);

        public abstract List<DeletedFile> GetDeletedItems();

        public abstract List<ulong> GetPrevSnapshotList();

        public abstract List<DeletedFile> HandleDeletedItems();

        public abstract DeletedFile HandleDeletedItems(string sPath, bool bRemove);

        public virtual bool StopProcessing()
        {
            return true;
        }

        public virtual void WaitTillProcessingFinish()
        {
        }

        public abstract void RemoveMultiItems(List<string> Paths);
        public abstract void RemoveMultiItemsHashIds(List<ulong> ids);

        public abstract void HandleRenamedItems(List<RenamedPath> lsRenamedFiles);
        public abstract void HandleRenamedItems(string sOldPath, string sNewPath, bool bFolderRename);

        /// <summary>
        /// Returns true only when the path's hash was present; List.Remove drops the first matching
        /// occurrence, and the lock keeps concurrent callers from removing from the list at the
        /// same time.
        /// </summary>
        public bool ConsumeItem(string sItemFullName)
        {
            lock (m_dicBackedUpSnapshotPrev)
            {
                // The trace includes the full stack, and since Debug.Print is conditional on DEBUG
                // it is emitted only in debug builds.
                System.Diagnostics.Debug.Print("VersioningManager::ConsumeItem called for file : {0} having hash ( {1} ) . StackTrace:\n{2}", sItemFullName, HashGenerator.sComputeHashForString(sItemFullName), Environment.StackTrace);
                return m_dicBackedUpSnapshotPrev.Remove(HashGenerator.sComputeHashForString(sItemFullName));
            }
        }

        ///<summary>
        /// Added to support special rules to have "On Change" backup patterns for "manually added files".
        ///</summary>
        public virtual bool bBackupManuallyWatchedFile(FileInfo oFileInfo)
        {
            return false;
        }

        public abstract void vTerminateDBVersioningManager();
    }
}
