using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The pending list: the files that wait for a backup, kept in memory for the run and in the
    /// pending database (Data/Pending.db beside Snapshots.db) across runs. Keys are lower-cased
    /// full paths, as PendingDBManager keys its rows.
    /// </summary>
    internal class BackupList
    {
        private readonly PendingDBManager m_oPendingDB;
        private readonly string m_sDBPath;
        private readonly object m_oListLock = new object();
        private readonly Dictionary<string, BackupItem> m_dicItems = new Dictionary<string, BackupItem>();
        private readonly Dictionary<string, PendingReason> m_dicReasons = new Dictionary<string, PendingReason>();
        /// <summary>
        /// Keys in insertion order. Fetching and copying walk this list because Dictionary
        /// enumeration order is not guaranteed.
        /// </summary>
        private readonly List<string> m_lstOrder = new List<string>();
        /// <summary>
        /// Index in m_lstOrder of the next entry FetchNextWithReason returns.
        /// </summary>
        private int m_nFetchIndex;
        private bool m_bTerminated;

        /// <summary>
        /// Only bBackupListLimitReached reads this; AddEntry does not refuse entries past it.
        /// </summary>
        public int nMaxEntriesSize = 100000;

        /// <summary>
        /// Starts set; a bulk operation resets it and every mutator waits until it is set again.
        /// </summary>
        public ManualResetEvent eventWaitForBulkProcessing = new ManualResetEvent(true);

        public bool bBackupListLimitReached
        {
            get { return GetCount() >= nMaxEntriesSize; }
        }

        public BackupList()
        {
            m_sDBPath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.DataFolderPath, "Pending.db");
            m_oPendingDB = new PendingDBManager(m_sDBPath);
            vOpenDB();
        }

        private void vOpenDB()
        {
            // The || chain stops at the first failing step, so only one failure is logged, and
            // construction continues either way.
            if (!m_oPendingDB.CreateDB() || !m_oPendingDB.ConnectDB() || !m_oPendingDB.CheckInitWriters())
                CoreStaticMembers.ologger.LogError("BackupList: failed opening the pending database");
        }

        private static string sKey(string sPath)
        {
            // Lower-casing makes paths that differ only in case share one entry.
            return sPath.ToLower();
        }

        private static FileSystemInfo fsiFor(string sPath)
        {
            // A path that is not an existing directory, including one already deleted, is treated
            // as a file.
            return Directory.Exists(sPath) ? (FileSystemInfo)new DirectoryInfo(sPath) : new FileInfo(sPath);
        }

        private void vAddToMemory(FileSystemInfo fsiItem, PendingReason enumReason)
        {
            string sItemKey = sKey(fsiItem.FullName);
            if (!m_dicItems.ContainsKey(sItemKey))
                m_lstOrder.Add(sItemKey);
            m_dicItems[sItemKey] = new BackupItem(fsiItem, BackupItemStatus.NotProcessed);
            m_dicReasons[sItemKey] = enumReason;
        }

        private bool bRemoveFromMemory(string sItemKey)
        {
            if (!m_dicItems.Remove(sItemKey))
                return false;
            m_dicReasons.Remove(sItemKey);
            int nIdx = m_lstOrder.IndexOf(sItemKey);
            m_lstOrder.RemoveAt(nIdx);
            // Removing an entry before the cursor shifts the later ones left by one, so the cursor
            // follows. E.g. cursor 3, removing index 1: the entry that was at 3 is now at 2, and
            // so is the cursor.
            if (nIdx < m_nFetchIndex)
                m_nFetchIndex--;
            return true;
        }

        /// <summary>
        /// Returns true when the item was not in the list. A present item keeps its place; with
        /// bForce it is set back to NotProcessed under the new reason.
        /// </summary>
        public bool AddEntry(FileSystemInfo fsiItem, bool bForce, PendingReason enumReason)
        {
            // The wait comes before the lock so that a mutator blocked on a bulk operation does
            // not hold m_oListLock while it waits.
            eventWaitForBulkProcessing.WaitOne();
            lock (m_oListLock)
            {
                string sItemKey = sKey(fsiItem.FullName);
                BackupItem oItem;
                if (m_dicItems.TryGetValue(sItemKey, out oItem))
                {
                    if (bForce)
                    {
                        oItem.enumFileStatus = BackupItemStatus.NotProcessed;
                        m_dicReasons[sItemKey] = enumReason;
                        // The stored path is used rather than fsiItem's, so the row keeps the
                        // casing the entry was first added with.
                        m_oPendingDB.InsertFile(oItem.fsiFile.FullName, enumReason);
                    }
                    return false;
                }
                vAddToMemory(fsiItem, enumReason);
                m_oPendingDB.InsertFile(fsiItem.FullName, enumReason);
                return true;
            }
        }

        public void RemoveEntry(FileSystemInfo fsiItem)
        {
            eventWaitForBulkProcessing.WaitOne();
            lock (m_oListLock)
            {
                bRemoveFromMemory(sKey(fsiItem.FullName));
                m_oPendingDB.DeleteFile(fsiItem.FullName);
            }
        }

        /// <summary>
        /// For a folder, an entry below it also answers.
        /// </summary>
        public BackupItem GetEntry(string sPath, bool bIsFolder)
        {
            // Readers do not wait on eventWaitForBulkProcessing; only mutators do.
            lock (m_oListLock)
            {
                BackupItem oItem;
                if (m_dicItems.TryGetValue(sKey(sPath), out oItem))
                    return oItem;
                if (bIsFolder)
                {
                    string sPrefix = sKey(PathHelper.AddBS(sPath));
                    // Several entries may lie below the folder; the earliest added one is
                    // returned.
                    string sChild = m_lstOrder.FirstOrDefault(k => k.StartsWith(sPrefix));
                    if (sChild != null)
                        return m_dicItems[sChild];
                }
                return null;
            }
        }

        /// <summary>
        /// Moves the entry of sOldPath (for a folder, every entry below it) to sNewPath.
        /// </summary>
        public void UpateEntryPath(string sNewPath, string sOldPath, PendingReason enumReason, bool bIsFolder)
        {
            eventWaitForBulkProcessing.WaitOne();
            lock (m_oListLock)
            {
                string sOldKey = sKey(sOldPath);
                string sOldPrefix = sKey(PathHelper.AddBS(sOldPath));
                // The matches are copied with ToList because the loop removes from and adds to
                // m_lstOrder, and changing a List while enumerating it throws.
                List<string> lstMoved = m_lstOrder.Where(k => k == sOldKey || (bIsFolder && k.StartsWith(sOldPrefix))).ToList();
                foreach (string sItemKey in lstMoved)
                {
                    string sOldItemPath = m_dicItems[sItemKey].fsiFile.FullName;
                    // The relative part is cut from the stored path rather than the key, so its
                    // original casing carries over. E.g. moving C:\A to D:\B turns C:\A\x\y.txt
                    // into D:\B\x\y.txt.
                    string sNewItemPath = sKey(sOldItemPath) == sOldKey ? sNewPath
                        : Path.Combine(sNewPath, sOldItemPath.Substring(PathHelper.AddBS(sOldPath).Length));
                    bRemoveFromMemory(sItemKey);
                    m_oPendingDB.DeleteFile(sOldItemPath);
                    FileSystemInfo fsiNew = fsiFor(sNewItemPath);
                    // A moved entry goes to the end of the order, behind entries that were already
                    // waiting.
                    vAddToMemory(fsiNew, enumReason);
                    m_oPendingDB.InsertFile(fsiNew.FullName, enumReason);
                }
            }
        }

        public int GetCount()
        {
            lock (m_oListLock)
            {
                return m_dicItems.Count;
            }
        }

        /// <summary>
        /// Commits the pending database, so the list survives the process.
        /// </summary>
        public bool DumpToDisk()
        {
            lock (m_oListLock)
            {
                // After Terminate nothing is committed and the call reports false.
                if (m_bTerminated)
                    return false;
                m_oPendingDB.ForceCommitTransactions();
                return true;
            }
        }

        /// <summary>
        /// Reads up to nLimit entries (-1: all) of the pending database into the list.
        /// </summary>
        public bool LoadFromDisk(int nLimit)
        {
            lock (m_oListLock)
            {
                Dictionary<int, FileIndexInfo> dicIdxToPath;
                Dictionary<string, BackupItem> dicPathToItem;
                return m_oPendingDB.ReadFileInfo(nLimit, out dicIdxToPath, out dicPathToItem, this);
            }
        }

        /// <summary>
        /// This adds to memory only; unlike AddEntry, it writes no database row.
        /// </summary>
        public void OnReadEvent(string sPath, int nIndex, PendingReason enumReason)
        {
            lock (m_oListLock)
            {
                vAddToMemory(fsiFor(sPath), enumReason);
            }
        }

        /// <summary>
        /// Empties the list and the pending database.
        /// </summary>
        public void DeleteDumpData()
        {
            lock (m_oListLock)
            {
                m_dicItems.Clear();
                m_dicReasons.Clear();
                m_lstOrder.Clear();
                m_nFetchIndex = 0;
                // The connection is closed before the file is deleted, and vOpenDB then creates a
                // fresh database.
                m_oPendingDB.DisconnectDB();
                try
                {
                    File.Delete(m_sDBPath);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("BackupList: failed deleting the pending database", ex);
                }
                vOpenDB();
            }
        }

        public void Terminate()
        {
            lock (m_oListLock)
            {
                m_oPendingDB.Abort();
                m_oPendingDB.DisconnectDB();
                m_oPendingDB._bTerminated = true;
                // From here on DumpToDisk returns false; the database is not reopened.
                m_bTerminated = true;
            }
        }

        public void vUpdateListToNotProcessedState()
        {
            lock (m_oListLock)
            {
                foreach (BackupItem oItem in m_dicItems.Values)
                    oItem.enumFileStatus = BackupItemStatus.NotProcessed;
            }
        }

        public IEnumerable<string> lstGetCopyOfList()
        {
            lock (m_oListLock)
            {
                // ToList takes the snapshot inside the lock. A lazy query would read the
                // collections only after the lock is released.
                return m_lstOrder.Select(k => m_dicItems[k].fsiFile.FullName).ToList();
            }
        }

        public void vBulkRemove(List<string> lstPaths)
        {
            eventWaitForBulkProcessing.WaitOne();
            lock (m_oListLock)
            {
                foreach (string sPath in lstPaths)
                {
                    bRemoveFromMemory(sKey(sPath));
                    m_oPendingDB.DeleteFile(sPath);
                }
            }
        }

        /// <summary>
        /// Removes every entry below sDir and adds their paths to lstRemoved.
        /// </summary>
        public void RemoveDirectoryListing(string sDir, ref List<string> lstRemoved)
        {
            eventWaitForBulkProcessing.WaitOne();
            lock (m_oListLock)
            {
                string sPrefix = sKey(PathHelper.AddBS(sDir));
                foreach (string sItemKey in m_lstOrder.Where(k => k.StartsWith(sPrefix)).ToList())
                {
                    lstRemoved.Add(m_dicItems[sItemKey].fsiFile.FullName);
                    bRemoveFromMemory(sItemKey);
                }
                m_oPendingDB.DeleteFile(PathHelper.AddBS(sDir), true);
            }
        }

        public List<PendingViewItem> SearchPendingEntries(string sFilter, out long lLastMarker, out bool bIsThereMore, int nLimit, long lMarker)
        {
            List<PendingViewItem> lstResult;
            lock (m_oListLock)
            {
                // A null filter is passed on as an empty string.
                m_oPendingDB.SearchPendingEntries(sFilter ?? string.Empty, out lstResult, out lLastMarker, nLimit, lMarker);
            }
            // A full page means more may follow. When exactly nLimit entries remain, this reports
            // true and the next call returns none.
            bIsThereMore = lstResult.Count >= nLimit;
            return lstResult;
        }

        public BackupItem FetchFirstWithReason(out PendingReason enumReason)
        {
            lock (m_oListLock)
            {
                // Resets the cursor, so a new walk starts from the earliest entry even if an
                // earlier walk stopped partway.
                m_nFetchIndex = 0;
                return FetchNextWithReason(out enumReason);
            }
        }

        public BackupItem FetchNextWithReason(out PendingReason enumReason)
        {
            lock (m_oListLock)
            {
                // The out value must be set even when the walk has ended; NotBackedUp is what the
                // caller gets with a null item.
                enumReason = PendingReason.NotBackedUp;
                if (m_nFetchIndex >= m_lstOrder.Count)
                    return null;
                string sItemKey = m_lstOrder[m_nFetchIndex++];
                enumReason = m_dicReasons[sItemKey];
                return m_dicItems[sItemKey];
            }
        }
    }
}
