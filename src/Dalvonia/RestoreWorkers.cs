/*
 * Holds the working state of a restore job and the queues that feed a RestoreCopyManager. The
 * state is a file list keyed by id, source/block delta pairs, finished results and chunk-to-file
 * references, with a lock for each map and queue. For cold-storage restores every change can also
 * be written to a CSDBManager database, and the job settings to RestoreInfo.xml through Settings,
 * so an interrupted job can be reloaded. On reload, InitCSRestoreJob opens the database and
 * registers callbacks, and each Read*FromDB call refills the maps through them, file info first
 * because the other callbacks look items up by id. Before copying, FilterDeltaList prunes delta
 * pairs and corrects byte totals. VerifyFileDownload and VerifyHybridLocation then decide per item
 * whether a download is needed, while the copy manager's completion events are forwarded through
 * private handlers that also update chunk records.
 */
using JalteTra;
using Ionic.Zip;
using Platforms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using BririRo;
using LanreNor; 
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.RestoreManager;

namespace Dalvonia
{
    public class RestoreWorkers
    {
        #region DataMembers

        /// <summary>
        /// Restore settings read and written by the job XML methods and passed to
        /// VerifyRestoreRequirements; GetHybridPath can rewrite sHybridLocation when it finds
        /// backups higher up the folder tree.
        /// </summary>
        public RestoreOptions Options;
        /// <summary>
        /// File id to restore item. Guarded by _RestoreListLock except in GetRestoreList and
        /// FilterDeltaList, which touch the dictionary directly.
        /// </summary>
        private Dictionary<UInt64, RestoreFileInfoItem> _RestoreList;
        /// <summary>
        /// Source file id to its delta pair; the block item's own id is derived from this key by
        /// hashing the key's decimal string.
        /// </summary>
        private Dictionary<UInt64, DeltaItem> _DeltaList;
        /// <summary>
        /// Results by id. The first entry added for an id is kept, because AddFileToFinishedList
        /// swallows the duplicate-key exception.
        /// </summary>
        private Dictionary<UInt64, FinishedItems> _FinishedItems;
        /// <summary>
        /// Chunk offset id to owning file id. Zero is never stored by ChunksItemsCallback, because
        /// GetFileIdFromOffset uses zero to mean "not a chunk".
        /// </summary>
        private Dictionary<UInt64, UInt64> _ChunksReferenceList;
        private MachineInfo _machineInfo;
        /// <summary>
        /// Status names behind _ProgressStatusLock; GetProgressStatusName reads only the first
        /// entry.
        /// </summary>
        private List<string> _StatusList;
        /// <summary>
        /// Raw range bounds; the DateRangeStart and DateRangeEnd getters normalise them to whole
        /// days.
        /// </summary>
        private DateTime _dateStart;
        private DateTime _dateEnd;
        /// <summary>
        /// Cold-storage job ids parsed from and written to the CSJobID element as "key|value;"
        /// pairs. Created empty in the constructor and filled with Add, so a key already present
        /// fails the XML load.
        /// </summary>
        public Dictionary<string, string> sColdStorageJobIDs;

        /// <summary>
        /// File ids whose cold-storage data was recorded as ready, appended by
        /// DBLastReadyItemsCallback; chunk offsets are converted to their file id before being
        /// added.
        /// </summary>
        public List<ulong> PendingCSReadyIDs = new List<ulong>();

        /// <summary>
        /// Byte totals for progress: DBFileInfoCallback adds each item's flat and compressed sizes,
        /// and FilterDeltaList and UpdateRestoreSize later correct them for delta pairs.
        /// </summary>
        public ulong nTotalCopySize = 0;
        public ulong nTotalDownloadSize = 0;
        public ulong nCurrentBytesDownloaded = 0;
        public ulong nCurrentBytesCopied = 0;
        public bool bRestoreDeletedFiles = false;

        /// <summary>
        /// Gates every database write in the add/update methods; when false, the maps live only in
        /// memory.
        /// </summary>
        public bool bIsColdStorageRestore = false;
        public bool IsCustomEncrypted = false;

        /// <summary>
        /// When written to the job XML, a non-empty value also sets IsEncrypted to "1"; on load it
        /// must be non-empty if IsEncrypted is "1".
        /// </summary>
        public string EncryptionPassword = null;

        /// <summary>
        /// Created in the constructor with a reference back to this object; its four events are
        /// wired to the private forwarders below.
        /// </summary>
        private RestoreCopyManager _CopyManager = null;
        /// <summary>
        /// Manual-reset event shared with workers through GetAbortHandle; AbortWorker signals it
        /// and IsWorkerAborted polls it.
        /// </summary>
        private ManualResetEvent _eventAbort = null;

        /// <summary>
        /// Lock pairing: restore list, finished items, status list, delta list, each queue and the
        /// chunk reference map each use the lock named after them.
        /// </summary>
        private object _RestoreListLock;
        private object _BlockLvelListLock;
        private object _FinishedItemsLock;
        private object _ProgressStatusLock;
        private object _DeltaListLock;
        private object _CopyQueueLock;
        private object _DeltaQueueLock;
        private object _ChunkReferenceLock;

        private CSDBManager _csDBManager;
        private string _csDBPath;
        /// <summary>
        /// Pending work for the copy side; enqueue and dequeue happen only under _CopyQueueLock and
        /// _DeltaQueueLock respectively.
        /// </summary>
        private Queue<CopyItem> _CopyQueue;
        private Queue<DeltaItem> _DeltaQueue;

        /// <summary>
        /// Batch size limit exposed read-only through MAX_FILES_PER_DOWNLOAD.
        /// </summary>
        private static int _MAX_FILES_PER_DOWNLOAD_REQUEST = 2000;

        #endregion

        #region Helper Structs and Enums

        /// <summary>
        /// Result of the pre-download checks. Success means the item should be fetched,
        /// NoNeedToDownload that an existing copy suffices, AccessDenied that the verifier reported
        /// a user skip, and ItemCorrupted that the item was empty or the check threw.
        /// </summary>
        public enum DownloadVerificationError
        {
            Success,
            AccessDenied,
            ItemCorrupted,
            NoNeedToDownload
        }

        /// <summary>
        /// One unit for the copy queue: a whole file, or when IsRanged is set, the byte range
        /// RangeStart..RangeEnd of the chunk named by RangeOffsetId, stored at ChunkLocation.
        /// </summary>
        public struct CopyItem
        {
            public RestoreFileInfoItem RestoreItem;
            public bool IsRanged;
            public ulong RangeOffsetId;
            public ulong RangeStart;
            public ulong RangeEnd;
            public string ChunkLocation;

            /// <summary>
            /// Sets every field explicitly: an empty restore item, zero range values, IsRanged
            /// false and an empty ChunkLocation.
            /// </summary>
            public CopyItem(bool bInit = false)
            {
                RestoreItem = new RestoreFileInfoItem(false);
                RangeOffsetId = 0;
                RangeStart = 0;
                RangeEnd = 0;
                IsRanged = false;
                ChunkLocation = string.Empty;
            }
        }

        public class RestoreItemInfo
        { 
            public string Path { get; set; }
            public bool Folder { get; set; }
            public int Version { get; set; }
            public string AlternativeName { get; set; }
        };

        /// <summary>
        /// One machine's selection for restore; the constructor defaults ColdJobID to "-1" and the
        /// flags to None with an empty item list.
        /// </summary>
        public class RestoreMachineItemInfo
        {
            public List<RestoreItemInfo> Items { get; set; }
            public MachineInfo.FlagsNumbers MachineFlags { get; set; }
            public string ColdJobID { get; set; }

            public RestoreMachineItemInfo()
            {
                Items = new List<RestoreItemInfo>();
                MachineFlags = MachineInfo.FlagsNumbers.None;
                ColdJobID = "-1";
            }
        }

        /// <summary>
        /// Pairs a restore-list key and item with the verification result that stopped it; a new
        /// instance starts at key zero with Success.
        /// </summary>
        public class NonRestorableItems
        {
            public UInt64 ListKey;
            public RestoreFileInfoItem Item;
            public RestoreWorkers.DownloadVerificationError PreRestoreErr;
            public NonRestorableItems()
            {
                ListKey = 0;
                PreRestoreErr = DownloadVerificationError.Success;
            }
        }

        /// <summary>
        /// Links a block source (base) item with its block (delta) item. FilterDeltaList uses
        /// HasBlockItem and the two FilePath values to decide whether the pair is kept, turned into
        /// a plain restore or dropped.
        /// </summary>
        public class DeltaItem
        {
            #region Accessors and Modifiers

            public bool HasBlockItem
            {
                get { return _bHasBlock; }
                set { _bHasBlock = value; }
            }

            #endregion
            /// <summary>
            /// Both start as empty items. DBDeltaInfoCallback replaces them with whatever the
            /// restore list holds for the two ids, so an empty FilePath here means that id was not
            /// in the list.
            /// </summary>
            public RestoreFileInfoItem BlockSourceItem = new RestoreFileInfoItem(false);
            public RestoreFileInfoItem BLockItem = new RestoreFileInfoItem(false);
            private bool _bHasBlock = false;
            /// <summary>
            /// Status flags loaded from and saved to the delta table unchanged; no code in this
            /// class reads them.
            /// </summary>
            public bool bIsLinkedItemRestoredSuccessfully = false;
            public bool IsAnyItemFinished = false;
        }

        /// <summary>
        /// Outcome of one item. ItemPathHash doubles as the finished-list key;
        /// DBLastReadyItemsCallback fills it with the file id and ItemPath with the restore
        /// location.
        /// </summary>
        public class FinishedItems
        {
            public UInt64 ItemPathHash;
            public string ItemPath;
            public bool IsSuccess;
            public RestoreErrors ErrorCode;
        }

        public class DownloadFileInfo
        {
            public string sURL;
            public string sDownloadDestination;
            public UInt64 fileID;
            public UInt64 size;
        }

        #endregion

        #region Worker Event Delegates Definitions

        /// <summary>
        /// Signatures of the events raised when the copy manager reports progress, an xdelta
        /// rebuild result, a whole-file copy result or one chunk's copy result.
        /// </summary>
        public delegate void WorkerCopyProgressDelegate(UInt64 fileId, UInt64 totalSize, UInt64 TransferredSize);

        public delegate void WorkerXDeltaCompleteDelegate(UInt64 SourcefileId, bool bSuccess, RestoreErrors code);

        public delegate void WorkerCopyCompleteDelegate(UInt64 fileId, bool bSuccess, RestoreErrors err);

        public delegate void WorkerCopyChunkCompleteDelegate(UInt64 offsetId, bool bSuccess, RestoreErrors err);

        public event WorkerCopyProgressDelegate eventWorkerCopyProgress;

        /// <summary>
        /// Each forwarder simply re-raises the matching public event with the copy manager's
        /// arguments.
        /// </summary>
        private void WorkerCopyProgress(UInt64 fileId, UInt64 totalSize, UInt64 TransferredSize)
        {
            eventWorkerCopyProgress(fileId, totalSize, TransferredSize);
        }

        public event WorkerXDeltaCompleteDelegate eventWorkerXDeltaComplete;

        private void WorkerXDeltaComplete(UInt64 SourceFileId, bool bSuccess, RestoreErrors error)
        {
            eventWorkerXDeltaComplete(SourceFileId, bSuccess, error);
        }

        public event WorkerCopyCompleteDelegate eventWorkerCopyComplete;

        private void WorkerCopyComplete(UInt64 fileId, bool bSuccess, RestoreErrors err)
        {
            eventWorkerCopyComplete(fileId, bSuccess, err);
        }

        public event WorkerCopyChunkCompleteDelegate eventWorkerCopyChunkComplete;

        /// <summary>
        /// Before subscribers hear about the chunk, its ready record is removed from the database
        /// and committed, then UpdateChunkInfo marks it finished with its URL and temp location
        /// cleared and commits again. Subscribers therefore see a chunk completion only after its
        /// state is on disk.
        /// </summary>
        private void WorkerCopyChunkComplete(UInt64 offsetId, bool bSuccess, RestoreErrors err)
        {
            RemoveReadyCSItemFromDB(offsetId);
            ForceCommitAllPendingTransactions();
            UpdateChunkInfo(offsetId, true);
            eventWorkerCopyChunkComplete(offsetId, bSuccess, err);
        }

        /// <summary>
        /// Deletes the partial ".zlztmp" file at the destination of every file that has chunk
        /// references. The loop reads _ChunksReferenceList without taking _ChunkReferenceLock.
        /// </summary>
        public void ClearChunkCache()
        {
            //Try to delete the unfinished zlztmp files from all sources.
            foreach (KeyValuePair<ulong, ulong> k in _ChunksReferenceList)
            {
                try
                {
                    RestoreFileInfoItem item = GetItemInRestoreListByID(k.Value);
                    if (item == null)
                        continue;

                    // The destination is rebuilt from Options before use, so it reflects the
                    // current restore location settings rather than a value stored earlier.
                    VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, Options);
                    if (string.IsNullOrEmpty(item.RestoreLocation)) continue;

                    //Try to delete the tmp file in the destination.
                    string fullPath = item.RestoreLocation + ".zlztmp";
                    CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + fullPath);
                    
                    // Tries at most five deletes per file, sleeping 500 ms after each failed one,
                    // so a stuck file costs about 2.5 seconds before the loop moves on. Any
                    // exception is logged and the next file is tried.
                    int retry = 0;
                    while (true)
                    {
                        File.Delete(fullPath);
                        if (!File.Exists(fullPath))
                            break;
                        System.Threading.Thread.Sleep(500);
                        retry++;
                        if (retry >= 5) break;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                }
            }
        }
        #endregion

        #region DataReadWrite

        /// <summary>
        /// DBFileInfoProgressCbk is a plain delegate field invoked with the running count of file
        /// rows read; DBProgressEvent carries a percentage from CreateBackupDB.
        /// </summary>
        public delegate void DBFileInfoProgressDelegate(Int64 Count);

        public DBFileInfoProgressDelegate DBFileInfoProgressCbk;

        public delegate void DBProgressDelegate(double dPercentageComplete);

        public event DBProgressDelegate DBProgressEvent;

        /// <summary>
        /// Writes every restore-list item with a non-empty FilePath into the MiniDBManager database
        /// at the configured DB path, keyed by a hash of the restore location, inside one
        /// transaction. Returns false after logging if any step throws.
        /// </summary>
        public bool CreateBackupDB()
        {
            Settings settings = Settings.GetInstance();
            settings.LoadFeaturesXML();
            MiniDBManager dbManager = new MiniDBManager(settings._DalvoniaPaths.DBPath);
            bool bResult = true;

            // Each flag records that one setup step succeeded, so the finally block undoes exactly
            // the steps that were done, in reverse order: insert command, transaction, connection.
            bool bConnectSuccess = false;
            bool bBeginTransactionSuccess = false;
            bool bInitInsearSuccess = false;

            try
            {
                // The database file is created only when it is missing; an existing file is opened
                // and appended to.
                if (!System.IO.File.Exists(settings._DalvoniaPaths.DBPath))
                {
                    if (!dbManager.CreateDB())
                        throw new Exception("Failed creating database at path: " + settings._DalvoniaPaths.DBPath);
                }

                if (!dbManager.ConnectDB())
                {
                    throw new Exception("Failed initializing DB connection");
                }
                else bConnectSuccess = true;

                if (!dbManager.BeginTransaction())
                {
                    throw new Exception("Failed beginning transaction");
                }
                else bBeginTransactionSuccess = true;

                if (!dbManager.InitInsert())
                {
                    throw new Exception("Failed initializing Insert command");
                }
                else bInitInsearSuccess = true;

                Int32 nBackupProcessIndex = 0;

                // Enumerates the live key collection while calling GetItemInRestoreListByID; items
                // missing or without FilePath are counted for progress but not inserted.
                foreach (var k in _RestoreList.Keys)
                {
                    //Verify the restore item is fine:
                    RestoreFileInfoItem item = GetItemInRestoreListByID(k);

                    if (item != null && !string.IsNullOrEmpty(item.FilePath))
                    {
                        MiniDBManager.DBItem itm = new MiniDBManager.DBItem();
                        // The row records the destination path and its hash, not the source
                        // FilePath, together with the item's modification date, flat size and
                        // flags.
                        itm.Hash = HashGenerator.sComputeHashForString(item.RestoreLocation).ToString();
                        itm.ModDate = item.ModDate;
                        itm.Size = item.FileSizeFlat;
                        itm.Path = item.RestoreLocation;
                        itm.Flags = (Int64)item.Flags;

                        if (!dbManager.InsertInDB(itm))
                        {
                            throw new Exception("Failed inserting into DB: " + item.RestoreLocation);
                        }
                    }

                    nBackupProcessIndex++;

                    //Run progress event
                    TimeSpan sendTime = new TimeSpan(0, 0, 0, 0, 500);
                    DateTime dtNow = DateTime.Now;
                    // Progress is raised at most every 500 ms, measured from _LastProgress, which
                    // starts at construction time. Example: at item 250 of 1000 the handler gets
                    // 25.0.
                    if (dtNow >= _LastProgress.Add(sendTime))
                    {
                        Double dPercentageComplete = ((Double)nBackupProcessIndex / (Double)_RestoreList.Keys.Count) * 100;
                        DBProgressEvent.BeginInvoke(dPercentageComplete, null, null);
                        _LastProgress = dtNow;
                    }                    
                }

                // A final 100 is always sent after the loop, because throttling can swallow the
                // last intermediate value.
                DBProgressEvent.BeginInvoke(100, null, null);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while creating the restore DB", LogActionStatus.EXCEPTION, LogActionType.EXTERNAL);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.EXCEPTION, LogActionType.EXTERNAL);
                bResult = false;
            }
            finally
            {
                // A failed InitInsert leaves its flag false, so DeInitInsert is skipped while the
                // transaction and connection are still closed.
                if (bInitInsearSuccess) dbManager.DeInitInsert();
                if (bBeginTransactionSuccess) dbManager.EndTransaction();
                if (bConnectSuccess) dbManager.DisconnectDB();
            }

            return bResult;
        }

        /// <summary>
        /// Reports whether InitCSRestoreJob completed, not live connection state; DisconnectDB in
        /// ClearWorker or the finalizer does not reset the flag.
        /// </summary>
        public bool IsDBConnected
        {
            get
            {
                return _bIsCSDBInitialized;
            }
        }

        //DB Callbacks

        void DBFileInfoCallback(UInt64 key, RestoreFileInfoItem item, bool bSuccess)
        {
            // Called by CSDBManager once per file row. A good row goes into the restore list
            // without being written back (false), because it came from the database. The sizes are
            // added whether or not the row was coherent.
            if (bSuccess)
                AddOrUpdateItemInRestoreList(key, item, false);
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from restorefileinfo table");
                CoreStaticMembers.ologger.LogError("Source ID: " + key.ToString());
            }
            nTotalCopySize += item.FileSizeFlat;
            nTotalDownloadSize += item.FileSizeCompressed;

            //Run progress event
            _nTotalFilesProcessed++;
            // Reports at most every 100 ms (_progressSpan). Because _lastSentProgressDate starts
            // at DateTime.MinValue, the first row always triggers a report, and ReadFileInfoFromDB
            // resets the count to zero.
            if (DateTime.Now >= _lastSentProgressDate.Add(_progressSpan))
            {
                _lastSentProgressDate = DateTime.Now;
                DBFileInfoProgressCbk(_nTotalFilesProcessed);
            }
        }

        /// <summary>
        /// Rebuilds a DeltaItem from a delta row by looking both ids up in the restore list. File
        /// info must be read first; otherwise both lookups return empty items and the pair is
        /// treated later as a missing source.
        /// </summary>
        void DBDeltaInfoCallback(UInt64 sourceKey, UInt64 deltaKey, bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess)
        {
            if (bSuccess)
            {
                RestoreFileInfoItem sourceItem = GetItemInRestoreListByID(sourceKey);
                RestoreFileInfoItem deltaItem = GetItemInRestoreListByID(deltaKey);

                DeltaItem item = new DeltaItem
                {
                    BlockSourceItem = sourceItem,
                    BLockItem = deltaItem,
                    HasBlockItem = bHasBlock,
                    bIsLinkedItemRestoredSuccessfully = isLinkedRestored,
                    IsAnyItemFinished = isAnyItemFinished,
                };

                // Stored without writing back to the database (false), since the row was just read
                // from it.
                AddOrUpdateItemInDeltaList(sourceKey, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from deltaitems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + sourceKey.ToString());
            }
        }

        /// <summary>
        /// Finished rows are reloaded into memory only; a row whose hash is already present is
        /// silently skipped by AddFileToFinishedList.
        /// </summary>
        private void DBFinishedItemsCallback(FinishedItems item, bool bSuccess)
        {
            if (bSuccess)
            {
                AddFileToFinishedList(item.ItemPathHash, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from finisheditems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + item.ItemPathHash.ToString());
            }
        }

        /// <summary>
        /// Ready records can hold either a chunk offset id or a file id. The offset map turns an
        /// offset into its file id, and zero (not a known offset) means the key is already a file
        /// id. ReadChunksItemsFromDB must therefore run first for chunk keys to resolve.
        /// </summary>
        private void DBLastReadyItemsCallback(ulong key, bool bSuccess)
        {
            //Find file id because it is a chunk
            ulong nSourceFileID = GetFileIdFromOffset(key);
            if (nSourceFileID == 0)
                nSourceFileID = key;

            RestoreFileInfoItem item = GetItemInRestoreListByID(nSourceFileID);

            if (bSuccess && item != null && !String.IsNullOrEmpty(item.FilePath))
            {
                // The same file id can be appended once per ready chunk, so this list may hold
                // repeats.
                PendingCSReadyIDs.Add(nSourceFileID);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("No download url specified for file: " + item.FilePath);
                CoreStaticMembers.ologger.LogError("File will be added to failed list");

                FinishedItems fi = new FinishedItems
                {
                    ErrorCode = RestoreErrors.ICON_RET_RestoreResource,
                    IsSuccess = false,
                    ItemPath = item.RestoreLocation,
                    ItemPathHash = nSourceFileID
                };

                // Files that cannot be resolved are recorded as failed with
                // ICON_RET_RestoreResource and written to the finished table (true), so a later
                // reload treats them as done.
                AddFileToFinishedList(fi.ItemPathHash, fi, true);
            }
        }

        //this function can add or update any chunk information in the list
        private void ChunksItemsCallback(ulong fileID, ulong offsetID, RestoreChunkInfo item)
        {
            // Attaches one chunk row to its parent file: the offset-to-file reference is recorded,
            // the chunk is stored on the file item and the item is put back in memory without a
            // database write.
            RestoreFileInfoItem rfItem = GetItemInRestoreListByID(fileID);

            // Offset zero is rejected because zero is the "not found" answer of
            // GetFileIdFromOffset. A parent file that is missing or empty means the chunk cannot
            // be placed.
            if (rfItem == null || String.IsNullOrEmpty(rfItem.FilePath) || offsetID == 0)
            {
                CoreStaticMembers.ologger.LogError("Invalid fileID for chunk item");
                CoreStaticMembers.ologger.LogError(String.Format("FileID: {0} ### OffsetID: {1}", fileID, offsetID));
                return;
            }

            // A duplicate offset id keeps its first file id, because AddChunkReference ignores the
            // duplicate-key exception.
            AddChunkReference(offsetID, fileID);
            rfItem.AddOrUpdateChunkInfo(offsetID, item);
            AddOrUpdateItemInRestoreList(fileID, rfItem, false);
        }
        #endregion //CS #region DataReadWrite End

        /// <summary>
        /// Static, so reads and writes of RestoreInfo.xml are serialised across all RestoreWorkers
        /// instances in the process.
        /// </summary>
        public static object _csjobxmlLock = new object();

        /// <summary>
        /// Loads a saved cold-storage job from RestoreInfo.xml in the CS restore folder, filling
        /// account details, job ids, flags and Options. Returns false if the folder or file is
        /// missing, the secure file yields no text, or any required element is absent or
        /// unparsable.
        /// </summary>
        public bool LoadCSReastoreInfoFromXml()
        {
            Settings settings = Settings.GetInstance();
            if (String.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                CoreStaticMembers.ologger.LogError("Failed reading CSRestore folder path");
                return false;
            }
            else if (!Directory.Exists(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                CoreStaticMembers.ologger.LogError("CS Restore directory does not exist");
                return false;
            }

            string sJobFile = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml");
            if (File.Exists(sJobFile))
            {
                //Create new XMLDocument object
                XmlDocument doc = new XmlDocument();
                // With no resolver, the parsed text cannot pull in external entities or DTDs.
                doc.XmlResolver = null;

                try
                {
                    string sCredentials = String.Empty;
                    // Only the file read is locked; parsing works on the returned string, outside
                    // the lock.
                    lock (_csjobxmlLock)
                    {
                        Settings.LoadSecureFile(sJobFile, settings._MK, ref sCredentials);
                    }
                    if (String.IsNullOrEmpty(sCredentials))
                        throw new Exception("Failed to load temp credential file");

                    // The account values go into a new MachineInfo that replaces _machineInfo only
                    // after every element has parsed. Options and the flag properties, however,
                    // are updated as each element is read, so a failure partway leaves them partly
                    // changed.
                    MachineInfo info = new MachineInfo();
                    doc.LoadXml(sCredentials);

                    XmlNode doc_SelectNode = doc.SelectSingleNode("JobInfo/Email");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        info.AccountEmail = doc_SelectNode.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading email value from xml");
                    }

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/Password");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        info.AccountPassWord = doc_SelectNode.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading AccountPassWord value from xml");
                    }

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachineGUID");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        info.MachineGUID = doc_SelectNode.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading MachineGUID value from xml");
                    }

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/CSJobID");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        try
                        {
                            // Example: "A|1;B|2;" splits on ';' into "A|1" and "B|2", then on '|'
                            // into two pairs. An entry without exactly two non-empty parts, or a
                            // key already in the dictionary, makes the whole load fail.
                            var sJobIDs = doc_SelectNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string sJobId in sJobIDs)
                            {
                                var sParts = sJobId.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                if (sParts.Length != 2)
                                    throw new Exception("Failed reading CSJobID value from xml");

                                sColdStorageJobIDs.Add(sParts[0], sParts[1]);
                            }
                        }
                        catch (Exception)
                        {
                            throw new Exception("Failed reading CSJobID value from xml");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed reading CSJobID value from xml");
                    }

                    // RestoreDeleted, VersionRestore, VersionNumber, Server and MultiThread are
                    // optional: a missing value logs (for some) and falls back to false, -1 or an
                    // empty string instead of failing.
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/RestoreDeleted");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        bRestoreDeletedFiles = doc_SelectNode.InnerText == "1";
                    }
                    else
                    {
                        bRestoreDeletedFiles = false;
                        CoreStaticMembers.ologger.LogError("Failed reading RestoreDeleted value from xml, deleted files will be skipped if encountered");
                    }
                    
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/VersionRestore");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        IsVersionRestore = doc_SelectNode.InnerText == "1";
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed reading version restore info from xml -- assuming normal restore");
                        IsVersionRestore = false;
                    }

                    // A non-numeric version number also turns version restore off, so
                    // IsVersionRestore is never left true with FileVersion at -1 by this method.
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/VersionNumber");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        try
                        {
                            FileVersion = Convert.ToInt32(doc_SelectNode.InnerText);
                        }
                        catch (Exception ex) 
                        {
                            CoreStaticMembers.ologger.LogException("Exception parsing version info from CS XML, assuming normal restore", ex);
                            FileVersion = -1;
                            IsVersionRestore = false;
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Error parsing version info from CS XML, assuming normal restore");
                        FileVersion = -1;
                        IsVersionRestore = false;
                    }

                    // IsEncrypted is required and must be read before EncPass, whose presence is
                    // mandatory only when this flag is "1".
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/IsEncrypted");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        IsCustomEncrypted = doc_SelectNode.InnerText == "1";
                    }
                    else
                    {
                        throw new Exception("Failed reading IsEncrypted value from xml");
                    }

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/Server");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                        TempServer = doc_SelectNode.InnerText;
                    else TempServer = "";

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MultiThread");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                        MultiThreadedDownload = doc_SelectNode.InnerText == "1";
                    else MultiThreadedDownload = false;

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/EncPass");
                    if (doc_SelectNode != null)
                    {
                        EncryptionPassword = doc_SelectNode.InnerText;
                        if (IsCustomEncrypted && String.IsNullOrEmpty(EncryptionPassword))
                            throw new Exception("Empty encryption password specified in xml");
                    }
                    else if (IsCustomEncrypted)
                    {
                        throw new Exception("Failed reading EncPass value from xml");
                    }

                    // RL and RO are stored as integers and cast straight to the enums; a
                    // non-numeric value throws and fails the load, and an out-of-range number is
                    // accepted as is.
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/RL");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        Options.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(doc_SelectNode.InnerText);
                    }
                    else
                    {
                        throw new Exception("Failed reading Restore location options value from xml");
                    }

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/RO");
                    if (doc_SelectNode != null && !String.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        Options.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(doc_SelectNode.InnerText);
                    }
                    else
                    {
                        throw new Exception("Failed reading Restore options value from xml");
                    }

                    doc_SelectNode = doc.SelectSingleNode("JobInfo/CachePath");
                    if (doc_SelectNode != null && !string.IsNullOrEmpty(doc_SelectNode.InnerText))
                    {
                        Options.sDownloadCacheFolder = doc_SelectNode.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading CachePath value from xml");
                    }

                    //JobInfo/AlternateRestorePath
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/AlternateRestorePath");
                    // The element must exist even when empty; an empty value is an error only when
                    // the restore location is RL_ALTERNATIVE.
                    if (doc_SelectNode != null)
                    {
                        Options.sAlternativeLocation = doc_SelectNode.InnerText;
                        if (Options.RL == RestoreOptions.RestoreLocation.RL_ALTERNATIVE && string.IsNullOrEmpty(Options.sAlternativeLocation))
                        {
                            throw new Exception("Could not read alternative restore location from xml");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed reading AlternateRestorePath value from xml");
                    }

                    //JobInfo/ViewPath
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/ViewPath");
                    // ViewPath must be present but may be empty.
                    if (doc_SelectNode != null)
                    {
                        Options.sCurrentViewParentPath = doc_SelectNode.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading ViewPath value from xml");
                    }

                    // Machine paths are rebuilt from scratch; any of the nine elements may be
                    // absent and is then left out of the map.
                    Options.RestoreMachinePaths.Clear();

                    //JobInfo/MachinePaths/PathDesktop
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathDesktop");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDesktop] = doc_SelectNode.InnerText;
                    }

                    //JobInfo/MachinePaths/PathDocuments
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathDocuments");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDocuments] = doc_SelectNode.InnerText;
                    }
                    //JobInfo/MachinePaths/PathMusic
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathMusic");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathMusic] = doc_SelectNode.InnerText;
                    }

                    //JobInfo/MachinePaths/PathPictures
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathPictures");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathPictures] = doc_SelectNode.InnerText;
                    }

                    //JobInfo/MachinePaths/PathProgramData
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathProgramData");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgramData] = doc_SelectNode.InnerText;
                    }

                    //JobInfo/MachinePaths/PathProgFiles64
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathProgFiles64");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles64] = doc_SelectNode.InnerText;
                    }

                    //JobInfo/MachinePaths/PathProgFiles86
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathProgFiles86");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles86] = doc_SelectNode.InnerText;
                    }

                    //JobInfo/MachinePaths/PathVideos
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathVideos");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathVideos] = doc_SelectNode.InnerText;
                    }

                    //JobInfo/MachinePaths/PathWindows
                    doc_SelectNode = doc.SelectSingleNode("JobInfo/MachinePaths/PathWindows");
                    if (doc_SelectNode != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathWindows] = doc_SelectNode.InnerText;
                    }

                    // Machine info is replaced only when every required value was read; any
                    // exception returns false before this line.
                    SetMachineInfo(info);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading restore info file");
                    CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    return false;
                }
                return true;
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Could not find restore info file");
                return false;
            }
        }

        /// <summary>
        /// Writes the current job settings to RestoreInfo.xml through Settings.SaveSecureFile with
        /// the settings key, creating the CS restore folder first. Needs SetMachineInfo to have
        /// been called; a null _machineInfo raises inside the try, and the method logs and returns
        /// false.
        /// </summary>
        public bool CreateCSRestoreJobXml()
        {
            lock (_csjobxmlLock)
            {
                Settings settings = Settings.GetInstance();
                if (!String.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
                {
                    Directory.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                }
                else return false;
                string sJobFile = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml");
                try
                {
                    //Create datadocument object
                    XmlDataDocument doc = new XmlDataDocument();
                    // Element names match the XPath queries in LoadCSReastoreInfoFromXml; only the
                    // names matter, because the loader selects each element by path rather than by
                    // position.
                    XmlNode JobDoc = doc.CreateElement("JobInfo");

                    XmlElement email = doc.CreateElement("Email");
                    email.InnerText = _machineInfo.AccountEmail;
                    JobDoc.AppendChild(email);

                    XmlElement Pass = doc.CreateElement("Password");
                    Pass.InnerText = _machineInfo.AccountPassWord;
                    JobDoc.AppendChild(Pass);

                    XmlElement MachineGUID = doc.CreateElement("MachineGUID");
                    MachineGUID.InnerText = _machineInfo.MachineGUID;
                    JobDoc.AppendChild(MachineGUID);

                    // Serialised as "key|value;" per entry with a trailing ';'; the loader's
                    // RemoveEmptyEntries drops the empty piece after the last separator.
                    XmlElement CSJobID = doc.CreateElement("CSJobID");
                    StringBuilder jobIDs = new StringBuilder();
                    foreach (var kv in sColdStorageJobIDs)
                    {
                        jobIDs.AppendFormat("{0}|{1};", kv.Key, kv.Value);
                    }
                    CSJobID.InnerText = jobIDs.ToString();
                    JobDoc.AppendChild(CSJobID);

                    XmlElement restoreDeleted = doc.CreateElement("RestoreDeleted");
                    restoreDeleted.InnerText = bRestoreDeletedFiles ? "1" : "0";
                    JobDoc.AppendChild(restoreDeleted);

                    XmlElement versionRestore = doc.CreateElement("VersionRestore");
                    versionRestore.InnerText = IsVersionRestore ? "1" : "0";
                    JobDoc.AppendChild(versionRestore);

                    // "-1" is written whenever version restore is off, matching the loader's
                    // fallback value.
                    XmlElement versionNumber = doc.CreateElement("VersionNumber");
                    versionNumber.InnerText = IsVersionRestore ? FileVersion.ToString() : "-1";
                    JobDoc.AppendChild(versionNumber);

                    XmlElement Server = doc.CreateElement("Server");
                    Server.InnerText = TempServer;
                    JobDoc.AppendChild(Server);

                    // The flag follows EncryptionPassword, not IsCustomEncrypted, so a reloaded
                    // job is treated as encrypted exactly when a password was saved.
                    XmlElement EncFilesFlag = doc.CreateElement("IsEncrypted");
                    EncFilesFlag.InnerText = !String.IsNullOrEmpty(EncryptionPassword) ? "1" : "0";
                    JobDoc.AppendChild(EncFilesFlag);

                    XmlElement EncPass = doc.CreateElement("EncPass");
                    EncPass.InnerText = EncryptionPassword ?? "";
                    JobDoc.AppendChild(EncPass);

                    XmlElement RestoreLocation = doc.CreateElement("RL");
                    RestoreLocation.InnerText = ((int)Options.RL).ToString();
                    JobDoc.AppendChild(RestoreLocation);

                    XmlElement ReplaceOptionsElement = doc.CreateElement("RO");
                    ReplaceOptionsElement.InnerText = ((int)Options.RO).ToString();
                    JobDoc.AppendChild(ReplaceOptionsElement);

                    XmlElement CachePath = doc.CreateElement("CachePath");
                    CachePath.InnerText = Options.sDownloadCacheFolder;
                    JobDoc.AppendChild(CachePath);

                    XmlElement MultiThread = doc.CreateElement("MultiThread");
                    MultiThread.InnerText = MultiThreadedDownload ? "1" : "0";
                    JobDoc.AppendChild(MultiThread);

                    XmlElement AlternateRestorePath = doc.CreateElement("AlternateRestorePath");
                    AlternateRestorePath.InnerText = Options.sAlternativeLocation;
                    JobDoc.AppendChild(AlternateRestorePath);

                    XmlElement ViewPath = doc.CreateElement("ViewPath");
                    ViewPath.InnerText = Options.sCurrentViewParentPath;
                    JobDoc.AppendChild(ViewPath);

                    // Only the nine MachinePaths keys handled by the switch are written; any other
                    // key in RestoreMachinePaths is skipped.
                    XmlNode MachinePathsInfo = doc.CreateElement("MachinePaths");

                    foreach (KeyValuePair<RestoreOptions.MachinePaths, string> iter in Options.RestoreMachinePaths)
                    {
                        switch (iter.Key)
                        {
                            case RestoreOptions.MachinePaths.PathDesktop:
                                {
                                    XmlElement PathDesktop = doc.CreateElement("PathDesktop");
                                    PathDesktop.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathDesktop);
                                }
                                break;
                            case RestoreOptions.MachinePaths.PathDocuments:
                                {
                                    XmlElement PathDocuments = doc.CreateElement("PathDocuments");
                                    PathDocuments.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathDocuments);
                                }
                                break;
                            case RestoreOptions.MachinePaths.PathMusic:
                                {
                                    XmlElement PathMusic = doc.CreateElement("PathMusic");
                                    PathMusic.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathMusic);
                                }
                                break;

                            case RestoreOptions.MachinePaths.PathPictures:
                                {
                                    XmlElement PathPictures = doc.CreateElement("PathPictures");
                                    PathPictures.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathPictures);
                                }
                                break;

                            case RestoreOptions.MachinePaths.PathProgFiles64:
                                {
                                    XmlElement PathProgFiles64 = doc.CreateElement("PathProgFiles64");
                                    PathProgFiles64.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathProgFiles64);
                                }
                                break;

                            case RestoreOptions.MachinePaths.PathProgFiles86:
                                {
                                    XmlElement PathProgFiles86 = doc.CreateElement("PathProgFiles86");
                                    PathProgFiles86.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathProgFiles86);
                                }
                                break;

                            case RestoreOptions.MachinePaths.PathProgramData:
                                {
                                    XmlElement PathProgramData = doc.CreateElement("PathProgramData");
                                    PathProgramData.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathProgramData);
                                }
                                break;

                            case RestoreOptions.MachinePaths.PathVideos:
                                {
                                    XmlElement PathVideos = doc.CreateElement("PathVideos");
                                    PathVideos.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathVideos);
                                }
                                break;

                            case RestoreOptions.MachinePaths.PathWindows:
                                {
                                    XmlElement PathWindows = doc.CreateElement("PathWindows");
                                    PathWindows.InnerText = iter.Value;
                                    MachinePathsInfo.AppendChild(PathWindows);
                                }
                                break;
                        }
                    }

                    JobDoc.AppendChild(MachinePathsInfo);

                    doc.AppendChild(JobDoc);

                    // The whole document is saved under _csjobxmlLock, which is held for the
                    // entire method.
                    Settings.SaveSecureFile(sJobFile, settings._MK, doc.InnerXml);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed creating Restoreinfo.xml, the job cannot be resumed");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Opens (or with forceNewJob recreates) CSRestore.db in the CS restore folder, registers
        /// the five row callbacks and connects. Returns false if the folder setting is empty or any
        /// step throws.
        /// </summary>
        public bool InitCSRestoreJob(bool forceNewJob = false)
        {
            Settings settings = Settings.GetInstance();
            if (!String.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                Directory.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
            }
            else return false;

            bool bSuccess = false;
            try
            {
                _csDBPath = Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "CSRestore.db");
                // Despite its name, this holds whether the database file already exists; CreateDB
                // runs only when it does not, including after a forced delete.
                bool bCreateTables = File.Exists(_csDBPath);
                if (bCreateTables && forceNewJob)
                {
                    File.Delete(_csDBPath);
                    bCreateTables = false;
                }
                _csDBManager = new CSDBManager(_csDBPath);
                // Each callback feeds rows into the in-memory maps during the Read*FromDB calls. A
                // new CSDBManager is made on every call, so the callbacks are registered on the
                // new instance each time.
                _csDBManager.FInfoCallback += DBFileInfoCallback;
                _csDBManager.DeltaInfCbk += DBDeltaInfoCallback;
                _csDBManager.FinishedInfoCbk += DBFinishedItemsCallback;
                _csDBManager.LastReadyItemsCbk += DBLastReadyItemsCallback;
                _csDBManager.ChunksInfCbk += ChunksItemsCallback;
                if (!bCreateTables)
                {
                    _csDBManager.CreateDB();
                }

                _csDBManager.ConnectDB();
                bSuccess = true;
                // Set only after a successful connect; the Read*FromDB wrappers refuse to run
                // until it is true.
                _bIsCSDBInitialized = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed connecting to restore DB");
                CoreStaticMembers.ologger.LogException("Exception: ", ex);
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Opens the job database if it is not already open, then prepares its writers. Returns
        /// false if opening fails or InitWriters reports failure.
        /// </summary>
        public bool InitCSRestoreDBForWriting()
        {
            bool bSuccess = true;
            if (_csDBManager == null || !_bIsCSDBInitialized)
            {
                bSuccess = InitCSRestoreJob();
            }
            if (_csDBManager == null)
                return false;
            if (bSuccess)
            {
                bSuccess = _csDBManager.InitWriters();
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns false only when no database manager exists; otherwise the manager commits and,
        /// by default, starts a new transaction.
        /// </summary>
        public bool ForceCommitAllPendingTransactions(bool bStartNew = true)
        {
            if (_csDBManager != null)
            {
                _csDBManager.ForceCommitTransactions(bStartNew);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the progress counter used by DBFileInfoCallback before the rows are read. Run
        /// this first: the delta, chunk and ready callbacks resolve ids through the restore list it
        /// fills.
        /// </summary>
        public bool ReadFileInfoFromDB()
        {
            _nTotalFilesProcessed = 0;
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized)
            {
                bSuccess = _csDBManager.ReadFileInfo();
            }
            return bSuccess;
        }

        /// <summary>
        /// Each DeltaItem is built from items already in the restore list, so run after
        /// ReadFileInfoFromDB.
        /// </summary>
        public bool ReadDeltaItemsFromDB()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized)
            {
                bSuccess = _csDBManager.ReadDeltaItems();
            }
            return bSuccess;
        }

        /// <summary>
        /// Fills both chunk info on the items and the offset-to-file map; run before
        /// ReadLastReadyItems so chunk offsets resolve to files.
        /// </summary>
        public bool ReadChunksItemsFromDB()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized)
            {
                bSuccess = _csDBManager.ReadChunksItems();
            }
            return bSuccess;
        }

        public bool ReadFinishedItemsFromDB()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized)
            {
                bSuccess = _csDBManager.ReadFinishedItems();
            }
            return bSuccess;
        }

        /// <summary>
        /// Fills PendingCSReadyIDs and marks unresolvable ids as failed, writing those failures
        /// back to the database.
        /// </summary>
        public bool ReadLastReadyItems()
        {
            bool bSuccess = false;
            if (_csDBManager != null && _bIsCSDBInitialized)
            {
                bSuccess = _csDBManager.ReadLastReadyItems();
            }
            return bSuccess;
        }

        /// <summary>
        /// These write wrappers only need a manager instance; unlike the readers they do not check
        /// _bIsCSDBInitialized, and they return false when no manager exists.
        /// </summary>
        public bool InsertFileInfoItemInDB(UInt64 key, RestoreFileInfoItem item)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertFileInfo(key, item);
            }
            return bSuccess;
        }

        public bool InsertDeltaItemInDB(UInt64 key, DeltaItem item)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertDeltaInfo(key, item);
            }
            return bSuccess;
        }

        public bool InsertFinishedItemInDB(UInt64 key, FinishedItems item)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertFinishedItemInfo(key, item);
            }
            return bSuccess;
        }

        public bool InsertChunkItemInDB(UInt64 fileID, UInt64 offsetID, RestoreChunkInfo item)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertChunkItem(fileID, offsetID, item);
            }
            return bSuccess;
        }

        public bool InsertCSReadyItemInDB(UInt64 key)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.InsertCSReadyItem(key);
            }
            return bSuccess;
        }

        public bool RemoveReadyCSItemFromDB(UInt64 key)
        {
            bool bSuccess = false;
            if (_csDBManager != null)
            {
                bSuccess = _csDBManager.RemoveCSReadyItem(key);
            }
            return bSuccess;
        }

        #region Worker Global Control Function

        /// <summary>
        /// Signals the abort event, blocks until the copy manager reports its copy finished, then
        /// removes chunk temp files. The order matters: deleting temp files while a copy is still
        /// writing them would race with it.
        /// </summary>
        public void AbortWorker()
        {
            _eventAbort.Set();
            _CopyManager.WaitForCopyToFinish();
            RemoveChunkTempFiles();
        }

        /// <summary>
        /// A zero timeout makes this a non-blocking poll of the abort event.
        /// </summary>
        public bool IsWorkerAborted()
        {
            return _eventAbort.WaitOne(0);
        }

        /// <summary>
        /// Empties the four maps but leaves both queues, the byte totals and PendingCSReadyIDs
        /// untouched. For cold-storage restores it also disconnects the database without clearing
        /// _bIsCSDBInitialized.
        /// </summary>
        public void ClearWorker()
        {
            lock (_RestoreListLock)
            {
                _RestoreList.Clear();
            }

            lock (_DeltaListLock)
            {
                _DeltaList.Clear();
            }

            lock (_FinishedItemsLock)
            {
                _FinishedItems.Clear();
            }

            lock (_RestoreListLock)
            {
                _ChunksReferenceList.Clear();
            }

            if (bIsColdStorageRestore)
            {
                if (_csDBManager != null)
                    _csDBManager.DisconnectDB();
            }
        }

        public ManualResetEvent GetAbortHandle()
        {
            return _eventAbort;
        }

        /// <summary>
        /// False when there is no copy manager; otherwise the copy manager's IsProcessingFile flag.
        /// </summary>
        public bool IsProcessingFiles()
        {
            return ((_CopyManager != null) ? _CopyManager.IsProcessingFile : false);
        }

        public int GetCopyQueueCount()
        {
            lock (_CopyQueueLock)
            {
                return _CopyQueue.Count;
            }
        }
        public int GetDeltaQueueCount()
        {
            lock (_DeltaQueueLock)
            {
                return _DeltaQueue.Count;
            }
        }

        /// <summary>
        /// Items with an empty FilePath are refused with false, so they never reach the copy
        /// manager.
        /// </summary>
        public bool AddItemToCopyQueue(CopyItem item)
        {
            Debug.Print(" ===> AddItemToCopyQueue for Restore File Info {0}", item.RestoreItem.FilePath);
            if (string.IsNullOrEmpty(item.RestoreItem.FilePath))
                return false;

            lock (_CopyQueueLock)
            {
                _CopyQueue.Enqueue(item);
            }
            return true;
        }

        public bool AddItemToDeltaQueue(DeltaItem item)
        {
            if (item == null) return false;
            lock (_DeltaQueueLock)
            {
                _DeltaQueue.Enqueue(item);
            }
            return true;
        }

        /// <summary>
        /// Dequeue on an empty queue throws, so callers need GetCopyQueueCount (or
        /// GetDeltaQueueCount below) to be above zero first; the count and the dequeue take the
        /// lock separately.
        /// </summary>
        public CopyItem GetRestoreItemFromCopyQueue()
        {
            lock (_CopyQueueLock)
            {
                return _CopyQueue.Dequeue();
            }
        }

        public DeltaItem GetDeltaItemFromDeltaQueue()
        {
            lock (_DeltaQueueLock)
            {
                return _DeltaQueue.Dequeue();
            }
        }

        /// <summary>
        /// Returns the first status name, or an empty string when the list is empty.
        /// </summary>
        public string GetProgressStatusName()
        {
            lock (_ProgressStatusLock)
            {
                if (_StatusList.Count > 0)
                    return _StatusList[0];

                return String.Empty;
            }
        }

        public int GetProgressStatusCount()
        {
            lock (_ProgressStatusLock)
            {
                return _StatusList.Count;
            }
        }

        /// <summary>
        /// Inserts or overwrites the entry for key. An empty FilePath is rejected only for
        /// non-cold-storage restores. For cold-storage restores with bAddToCSDB the item is also
        /// written to the database. Returns true whenever it gets past the FilePath check, even if
        /// the write threw.
        /// </summary>
        public bool AddOrUpdateItemInRestoreList(UInt64 key, RestoreFileInfoItem item, bool bAddToCSDB = true)
        {
            Console.WriteLine(" ===> Dalvonia.RestoreWorkers.AddOrUpdateItemInRestoreList {0} ==> Path : {1}\n", key, item.FilePath);
            if (String.IsNullOrEmpty(item.FilePath) && !bIsColdStorageRestore)
                return false;

            try
            {
                lock (_RestoreListLock)
                {
                    _RestoreList[key] = item;
                }

                // The non-short-circuit '&' gives the same result as '&&' here, since both
                // operands are plain bools.
                if (bIsColdStorageRestore & bAddToCSDB)
                {
                    Debug.Print(" ===> Dalvonia.RestoreWorkers.AddOrUpdateItemInRestoreList Now InsertFileInfoItemInDB {0} ", key);
                    InsertFileInfoItemInDB(key, item);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
            return true;
        }

        /// <summary>
        /// Null items return false. Otherwise the pair is stored or overwritten under the source
        /// key and, for cold-storage restores with bWriteToDB, written to the delta table.
        /// </summary>
        public bool AddOrUpdateItemInDeltaList(UInt64 Sourcekey, DeltaItem item, bool bWriteToDB = true)
        {
            if (item == null)
                return false;

            try
            {
                lock (_DeltaListLock)
                {
                    _DeltaList[Sourcekey] = item;
                }
            }
            catch (Exception)
            {
            }

            if (bIsColdStorageRestore & bWriteToDB)
            {
                InsertDeltaItemInDB(Sourcekey, item);
            }

            return true;
        }

        public Int64 GetDeltaListSize()
        {
            lock (_DeltaListLock)
            {
                return _DeltaList.Count;
            }
        }

        /// <summary>
        /// Returns null when the source id is absent, unlike the restore-list lookup, which returns
        /// an empty item.
        /// </summary>
        public DeltaItem GetItemFromDeltaListByID(UInt64 SourceId)
        {
            DeltaItem value = null;
            lock (_DeltaListLock)
            {
                try
                {
                    if (_DeltaList.ContainsKey(SourceId))
                    {
                        _DeltaList.TryGetValue(SourceId, out value);
                    }
                }
                catch (Exception)
                {
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy; anything done through it bypasses
        /// _RestoreListLock.
        /// </summary>
        public Dictionary<UInt64, RestoreFileInfoItem> GetRestoreList()
        {
            return _RestoreList;
        }

        /// <summary>
        /// A missing id yields a fresh empty item rather than null, so callers test FilePath for
        /// emptiness to detect "not found".
        /// </summary>
        public RestoreFileInfoItem GetItemInRestoreListByID(UInt64 fileID)
        {
            RestoreFileInfoItem value = new RestoreFileInfoItem(false);

            lock (_RestoreListLock)
            {
                try
                {
                    if (_RestoreList.ContainsKey(fileID))
                    {
                        _RestoreList.TryGetValue(fileID, out value);
                    }
                }
                catch (Exception)
                {
                }
            }
            return value;
        }

        public Int64 GetRestoreListSize()
        {
            lock (_RestoreListLock)
            {
                return _RestoreList.Count;
            }
        }

        /// <summary>
        /// A copy of the keys taken under the lock, safe to enumerate while other threads add or
        /// remove items.
        /// </summary>
        public List<UInt64> GetRestoreListKeys()
        {
            lock (_RestoreListLock)
            {
                return new List<UInt64>(_RestoreList.Keys);
            }
        }

        public List<UInt64> GetFinishedItemsKeys()
        {
            lock (_FinishedItemsLock)
            {
                return new List<UInt64>(_FinishedItems.Keys);
            }
        }

        /// <summary>
        /// Duplicate offset ids are ignored silently, so the first file id registered for an offset
        /// stays.
        /// </summary>
        public void AddChunkReference(UInt64 offsetId, UInt64 fileId)
        {
            lock (_ChunkReferenceLock)
            {
                try
                {
                    _ChunksReferenceList.Add(offsetId, fileId);
                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes ".zlztmp" files for chunked files under _ChunkReferenceLock. A file is handled
        /// only when its stored RestoreLocation is empty and BuildRestoreDestiantion succeeds in
        /// filling it; items that already have a location are passed over.
        /// </summary>
        public void RemoveChunkTempFiles()
        {
            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files Begin");
            lock (_ChunkReferenceLock)
            {
                foreach (KeyValuePair<ulong, ulong> k in _ChunksReferenceList)
                {
                    try
                    {
                        RestoreFileInfoItem item = GetItemInRestoreListByID(k.Value);
                        if (item != null)
                        {
                            //Try to delete the tmp file in the destination.
                            string fullPath = item.RestoreLocation;
                            if (String.IsNullOrEmpty(fullPath))
                            {
                                if (VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, Options))
                                {
                                    fullPath = item.RestoreLocation + ".zlztmp";
                                    int retry = 0;
                                    while (true)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Deleting file: " + fullPath);
                                        File.Delete(fullPath);
                                        // Up to six delete attempts with no pause: the counter is
                                        // pre-incremented, so the sixth failed check makes it 6,
                                        // which exceeds 5.
                                        if (!File.Exists(fullPath) || (++retry) > 5)
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files End");
        }

        /// <summary>
        /// Returns the owning file id, or 0 when the offset is unknown; callers use 0 to mean "not
        /// a chunk".
        /// </summary>
        public ulong GetFileIdFromOffset(ulong offSetID)
        {
            lock (_ChunkReferenceLock)
            {
                try
                {
                    if (_ChunksReferenceList.ContainsKey(offSetID))
                    {
                        UInt64 value = 0;
                        _ChunksReferenceList.TryGetValue(offSetID, out value);
                        return value;
                    }
                }
                catch { }
                return 0;
            }
        }

        /// <summary>
        /// Marks one chunk finished and, with bResetValues, clears its download URL and temp cache
        /// location. The change is then written back to the item, the chunk table and (for cold
        /// storage) the file table, and committed. Logs an error when the offset, parent or valid
        /// chunk cannot be found.
        /// </summary>
        public void UpdateChunkInfo(UInt64 offsetId, bool bResetValues = false)
        {
            bool bHit = false;
            UInt64 parentID = GetFileIdFromOffset(offsetId);
            if (parentID != 0)
            {
                RestoreFileInfoItem file = GetItemInRestoreListByID(parentID);
                if (file != null && !String.IsNullOrEmpty(file.FilePath))
                {
                    RestoreChunkInfo chunkInfo = file.GetChunkInfoFromId(offsetId);
                    // Only chunks reported valid by the item are updated; an invalid result leaves
                    // bHit false and falls through to the error log.
                    if (chunkInfo.IsValid)
                    {
                        chunkInfo.IsFinished = true;
                        if (bResetValues)
                        {
                            chunkInfo.DownloadURL = null;
                            chunkInfo.TempCacheLocation = null;
                        }
                        file.AddOrUpdateChunkInfo(offsetId, chunkInfo);
                        InsertChunkItemInDB(parentID, offsetId, chunkInfo);
                        // Goes through AddOrUpdateItemInRestoreList with its default, so
                        // cold-storage restores write the whole file row again as well as the
                        // chunk row.
                        AddOrUpdateItemInRestoreList(parentID, file);
                        ForceCommitAllPendingTransactions();
                        bHit = true;
                    }
                }
            }
            if (!bHit)
            {
                CoreStaticMembers.ologger.LogError(String.Format("Could not find offsetID {0} in array", offsetId));
            }
        }

        /// <summary>
        /// A duplicate key keeps the first in-memory entry, yet the database insert below still
        /// runs for it when cold-storage writing applies.
        /// </summary>
        public void AddFileToFinishedList(UInt64 key, FinishedItems item, bool bWriteToDB = true)
        {
            lock (_FinishedItemsLock)
            {
                try
                {
                    _FinishedItems.Add(key, item);
                }
                catch
                {
                }

                if (bIsColdStorageRestore & bWriteToDB)
                    InsertFinishedItemInDB(key, item);
            }
        }

        /// <summary>
        /// Keys are whatever callers passed to AddFileToFinishedList; for ready-item failures that
        /// is the file id.
        /// </summary>
        public bool IsItemRestoreFinished(UInt64 fileID)
        {
            lock (_FinishedItemsLock)
            {
                return _FinishedItems.ContainsKey(fileID);
            }
        }

        public FinishedItems GetFinishedItemById(UInt64 fileId)
        {
            FinishedItems value = null;
            lock (_FinishedItemsLock)
            {
                try
                {
                    if (_FinishedItems.ContainsKey(fileId))
                    {
                        _FinishedItems.TryGetValue(fileId, out value);
                    }
                }
                catch
                {
                }
            }
            return value;
        }

        /// <summary>
        /// Returns ICON_RET_RestoreFailedUnknown when the id has no finished entry or the stored
        /// entry is null; otherwise the recorded error code.
        /// </summary>
        public RestoreErrors GetRestoreError(UInt64 fileID)
        {
            lock (_FinishedItemsLock)
            {
                if (_FinishedItems.ContainsKey(fileID))
                {
                    FinishedItems value;
                    _FinishedItems.TryGetValue(fileID, out value);
                    if (value == null)
                        return RestoreErrors.ICON_RET_RestoreFailedUnknown;

                    return value.ErrorCode;
                }

                return RestoreErrors.ICON_RET_RestoreFailedUnknown;
            }
        }

        public Int64 GetFinishedItemsCount()
        {
            lock (_FinishedItemsLock)
            {
                return _FinishedItems.Count;
            }
        }

        public void SetMachineInfo(MachineInfo info)
        {
            _machineInfo = info;
        }

        public MachineInfo GetMachineInfo()
        {
            return _machineInfo;
        }

        /// <summary>
        /// Maps a backup item to its copy under the hybrid folder and, if it is not there, walks up
        /// the folder tree until the file is found or a root limit is reached. Returns the last
        /// candidate path even when no file exists there.
        /// </summary>
        public string GetHybridPath(RestoreFileInfoItem item)
        {

            // Colons are removed so a drive path becomes relative: for example "C:\Data\a.txt"
            // becomes "C\Data\a.txt".
            string sHybridPath = item.FilePath.Replace(":",""); 
            if (Platform.IsMacRunning())
            {
                // On macOS every "HD/" in the path is removed, not only a leading one.
                if (sHybridPath.StartsWith("HD/"))
                {
                    Debug.Print("GetHybridPath Path : {0} starts with {1} Root Prefix", sHybridPath,"HD/");
                    sHybridPath = sHybridPath.Replace("HD/", "");
                }

            }
            else
            {
                // Doubled separators are collapsed and leading ones trimmed so Path.Combine does
                // not treat the item path as rooted and discard the hybrid parent.
                sHybridPath = sHybridPath.Replace(@"\\", @"\");
                sHybridPath = sHybridPath.Replace(@"//", @"/");
                sHybridPath = sHybridPath.TrimStart(new char[] { '\\' });
                sHybridPath = sHybridPath.TrimStart(new char[] { '/' });
            }

            string parent = Options.sHybridLocation;
            string bkpPath = Path.Combine(parent, sHybridPath);

            Debug.Print("GetHybridPath BackupPath became  : {0}", bkpPath);

            // Block files that are not block sources carry ".zxd", and compressed files ".zip"; a
            // compressed block file ends in ".zxd.zip".
            if (item.IsBlockFile && !item.IsBlockSource)
            {
                bkpPath += ".zxd";
            }
            if (item.IsFileCompressed)
            {
                bkpPath += ".zip";
            }

            // Example: with sHybridLocation "D:\Hyb\Sub" and no match, "D:\Hyb" is tried next.
            // After that the last backslash is at index 2, so the loop stops without trying the
            // drive root.
            while (!File.Exists(bkpPath))
            {
                //change parent
                parent = parent.TrimEnd(new char[] { '\\', '/' });

                int nPos = -1;
                if (Platform.IsMacRunning())
                {
                    nPos = parent.LastIndexOf("/");
                    if (nPos <= 0)
                        break;
                }
                else
                {
                    nPos = parent.LastIndexOf("\\");
                    // On Windows the walk stops once the last backslash is at index 2 or lower; on
                    // macOS it stops when the last slash is at index 0 or missing.
                    if (nPos <= 2)
                        break;
                }

                //   Takes substring until the last occurrence of "\" 
               parent = parent.Remove(nPos);
                bkpPath = Path.Combine(parent, sHybridPath);
                if (item.IsBlockFile && !item.IsBlockSource)
                {
                    bkpPath += ".zxd";
                }
                if (item.IsFileCompressed)
                {
                    bkpPath += ".zip";
                }

                if (File.Exists(bkpPath))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("Hybrid+ location changed from \"{0}\" to \"{1}\"", Options.sHybridLocation, parent));
                    // A match found higher up is remembered in Options, so later calls start from
                    // the folder that worked.
                    Options.sHybridLocation = parent;
                }
            }

            return bkpPath;
        }

        /// <summary>
        /// Adjusts the byte totals for the remaining delta pairs. When the block item is still in
        /// the restore list, its full sizes are replaced by the size difference between block and
        /// source. Every pair also adds 10% of their combined flat size to the copy total.
        /// </summary>
        private void UpdateRestoreSize()
        {
            List<UInt64> deltaKeys = new List<UInt64>(_DeltaList.Keys);
            foreach (var k in deltaKeys)
            {
                DeltaItem dI = GetItemFromDeltaListByID(k);

                // Absolute difference computed without going negative on unsigned values: a
                // 1200-byte block against a 1000-byte source gives 200 either way round.
                ulong fileSizeCompDelta = dI.BLockItem.FileSizeCompressed > dI.BlockSourceItem.FileSizeCompressed ? dI.BLockItem.FileSizeCompressed - dI.BlockSourceItem.FileSizeCompressed : dI.BlockSourceItem.FileSizeCompressed - dI.BLockItem.FileSizeCompressed;
                ulong fileSizeflatDelta = dI.BLockItem.FileSizeFlat > dI.BlockSourceItem.FileSizeFlat ? dI.BLockItem.FileSizeFlat - dI.BlockSourceItem.FileSizeFlat : dI.BlockSourceItem.FileSizeFlat - dI.BLockItem.FileSizeFlat;

                // The block item's restore-list id is the hash of the source key's decimal text,
                // the same derivation FilterDeltaList uses to remove it.
                ulong deltaItemHash = HashGenerator.uComputeHashForString(k.ToString());

                RestoreFileInfoItem deltaItem = GetItemInRestoreListByID(deltaItemHash);
                // Example: source flat 1000 and block flat 1200 take 1200 off nTotalCopySize and
                // add 200. The line below then adds (1000 + 1200) × 0.1 = 220.
                if (deltaItem != null && !string.IsNullOrEmpty(deltaItem.FilePath))
                {
                    nTotalCopySize -= dI.BLockItem.FileSizeFlat;
                    nTotalCopySize += fileSizeflatDelta;
                    nTotalDownloadSize -= dI.BLockItem.FileSizeCompressed;
                    nTotalDownloadSize += fileSizeCompDelta;
                }

                ulong fileSizeflat = dI.BlockSourceItem.FileSizeFlat + dI.BLockItem.FileSizeFlat;

                nTotalCopySize += (ulong)(fileSizeflat * 0.100);
            }
        }

        /// <summary>
        /// Prunes delta pairs before the restore starts and then recomputes sizes with
        /// UpdateRestoreSize. It removes from _RestoreList and _DeltaList directly, without their
        /// locks. A pair with no source is dropped. A pair without a block becomes an ordinary
        /// restore of the source. Under RO_DONT_REPLACE or RO_REPLACE_NEWER, a pair whose block
        /// needs no download is dropped.
        /// </summary>
        public void FilterDeltaList(bool bContinueCSRestore = false)
        {
            List<UInt64> deltaKeys = new List<UInt64>(_DeltaList.Keys);
            foreach (var k in deltaKeys)
            {
                DeltaItem dI = GetItemFromDeltaListByID(k);

                //don't count anymore
                if (string.IsNullOrEmpty(dI.BlockSourceItem.FilePath))
                {
                    // The source has no path, so neither file of the pair can be rebuilt: the
                    // source entry, the derived block entry and the delta entry are all removed.
                    // Each Remove is wrapped so a missing key cannot stop the loop.
                    try
                    {
                        //remove deltabase
                        _RestoreList.Remove(k);
                    }
                    catch { }

                    UInt64 blockItemID = HashGenerator.uComputeHashForString(k.ToString());
                    try
                    {
                        //remove block
                        _RestoreList.Remove(blockItemID);
                    }
                    catch { }

                    try
                    {
                        _DeltaList.Remove(k);
                    }
                    catch { }

                    //Since we have included those files in the total size/count, we need to reduce the size in that case
                    if (!String.IsNullOrEmpty(dI.BLockItem.FilePath))
                    {
                        // The block's sizes were counted when file info was loaded, so they are
                        // taken back out here when the block existed.
                        nTotalCopySize -= dI.BLockItem.FileSizeFlat;
                        nTotalDownloadSize -= dI.BLockItem.FileSizeCompressed;
                        CoreStaticMembers.ologger.LogToFile("Server returned a block file without its source -- skipping file: " + dI.BLockItem.FilePath, LogActionStatus.FAILED, LogActionType.EXTERNAL);
                    }
                }
                else
                {
                    // Without a block item, the source is restored as a normal file: both block
                    // flags are cleared and the item is saved again, which also writes it to the
                    // database for cold-storage restores.
                    if (!dI.HasBlockItem)// delta item not exist in last snapshot
                    {
                        _DeltaList.Remove(k);

                        RestoreFileInfoItem item = GetItemInRestoreListByID(k);
                        if (item != null && !string.IsNullOrEmpty(item.FilePath))
                        {
                            //set flag to resync
                            item.Flags &= ~(FileFlags.FlagsNumbers.BlockRestoreAllowedBeforeDownload);
                            item.Flags &= ~(FileFlags.FlagsNumbers.BlockFile);
                            AddOrUpdateItemInRestoreList(k, item);
                        }
                    }
                    else
                    {
                        // Only the replace options that can skip existing files are checked. The
                        // verifier is asked about the block item, whose destination is the final
                        // file, and cache checks are kept (false).
                        if (Options.RO == RestoreOptions.ReplaceOptions.RO_DONT_REPLACE || Options.RO == RestoreOptions.ReplaceOptions.RO_REPLACE_NEWER)
                        {
                            bool bUserSkip = false;
                            VerifyRestoreRequirements verify = new VerifyRestoreRequirements();

                            // When the destination needs no download, the whole pair is dropped
                            // from both lists; the byte totals are not adjusted here for these
                            // removals.
                            if (!verify.IsNeedDownloadItem(ref dI.BLockItem, Options, ref bUserSkip, false))
                            {
                                //count it
                                try
                                {
                                    _RestoreList.Remove(k);
                                }
                                catch { }

                                UInt64 blockItemID = HashGenerator.uComputeHashForString(k.ToString());
                                try
                                {
                                    _RestoreList.Remove(blockItemID);
                                }
                                catch { }

                                try
                                {
                                    _DeltaList.Remove(k);
                                }
                                catch { }
                            }
                        }
                    }

                    // The source takes over the block's destination so the base is produced where
                    // the final file belongs; this runs even for pairs removed just above.
                    if (!string.IsNullOrEmpty(dI.BLockItem.FilePath))
                    {
                        if (!string.IsNullOrEmpty(dI.BLockItem.RestoreLocation))
                        {
                            dI.BlockSourceItem.RestoreLocation = dI.BLockItem.RestoreLocation;
                        }
                    }
                }
            }
            UpdateRestoreSize();
        }

        /// <summary>
        /// Maps the verifier's answer onto DownloadVerificationError. An empty FilePath or any
        /// exception gives ItemCorrupted. "No download needed" gives AccessDenied when the verifier
        /// set bUserSkip, otherwise NoNeedToDownload. Everything else gives Success. The item is
        /// passed by ref, so the verifier may change it.
        /// </summary>
        public DownloadVerificationError VerifyFileDownload(ref RestoreFileInfoItem item, bool bSkipCacheCheck = false)
        {
            DownloadVerificationError code = DownloadVerificationError.Success;
            try
            {
                if (String.IsNullOrEmpty(item.FilePath))
                {
                    CoreStaticMembers.ologger.LogToFile("Item is not assigned in restore list, skip");
                    code = DownloadVerificationError.ItemCorrupted;
                    return code;
                }
                bool bUserSkip = false;
                // bSkipCacheCheck is passed straight through, letting callers bypass the
                // verifier's cache lookup.
                bool bIsNeedDownload = _verify.IsNeedDownloadItem(ref item, Options, ref bUserSkip, bSkipCacheCheck);
                if (!bIsNeedDownload)
                {
                    code = bUserSkip ? DownloadVerificationError.AccessDenied : DownloadVerificationError.NoNeedToDownload;
                    return code;
                }
            }
            catch (Exception)
            {
                code = DownloadVerificationError.ItemCorrupted;
            }
            return code;
        }

        /// <summary>
        /// This is needed before starting to restore a file => in case we have hybrid enabled and hybrid location specified.
        /// If the file exists and modtime is same, skip
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public DownloadVerificationError VerifyHybridLocation(ref RestoreFileInfoItem item)
        {
            // If version restore or hybrid not enabled or no hybrid location specified => return success
            if (!Options.bRestoreHybrid || String.IsNullOrEmpty(Options.sHybridLocation) || IsVersionRestore)
                return DownloadVerificationError.Success;

            // GetHybridPath may also move Options.sHybridLocation up the tree as a side effect.
            string hyBridPath = GetHybridPath(item);

            //If the item doesn't exist in hybrid location, continue
            if (!File.Exists(hyBridPath))
                return DownloadVerificationError.Success;

            //Otherwise, verify if the hybrid item is same as item in restore catalog
            FileInfo fileInfo = new FileInfo(hyBridPath);

            //return no need to download if difference is less than 1 minute
            return Math.Abs((fileInfo.LastWriteTime - item.ModDate).TotalSeconds) <= 60 ? DownloadVerificationError.NoNeedToDownload : DownloadVerificationError.Success;
        }

        #endregion

        #region Worker Constructor, Destructor and Delegates

        /// <summary>
        /// Builds every map, queue and lock, creates the abort event unsignalled and the copy
        /// manager, then routes the manager's four events through the private forwarders. The chunk
        /// event thereby gets its database bookkeeping before subscribers see it.
        /// </summary>
        public RestoreWorkers()
        {
            Options = new RestoreOptions();
            _RestoreList = new Dictionary<UInt64, RestoreFileInfoItem>();
            _DeltaList = new Dictionary<UInt64, DeltaItem>();
            _FinishedItems = new Dictionary<UInt64, FinishedItems>();
            _ChunksReferenceList = new Dictionary<UInt64, UInt64>();
            sColdStorageJobIDs = new Dictionary<string, string>();
            _StatusList = new List<string>();
            _RestoreListLock = new object();
            _BlockLvelListLock = new object();
            _FinishedItemsLock = new object();
            _ProgressStatusLock = new object();
            _CopyQueueLock = new object();
            _DeltaQueueLock = new object();
            _DeltaListLock = new object();
            _ChunkReferenceLock = new object();
            _machineInfo = null;
            _CopyQueue = new Queue<CopyItem>();
            _DeltaQueue = new Queue<DeltaItem>();
            _eventAbort = new ManualResetEvent(false);
            _CopyManager = new RestoreCopyManager(this);
            _CopyManager.eventCopyComplete += WorkerCopyComplete;
            _CopyManager.eventCopyProgress += WorkerCopyProgress;
            _CopyManager.eventXDeltaComplete += WorkerXDeltaComplete;
            _CopyManager.eventCopyChunkComplete += WorkerCopyChunkComplete;
        }

        /// <summary>
        /// Only cold-storage restores own a database connection, so the finalizer disconnects it
        /// and nothing else; files and folders are left in place.
        /// </summary>
        ~RestoreWorkers()
        {
            if (!bIsColdStorageRestore)
                return;

            //When the object is destructed, we don't need to delete the directory.

            if (_csDBManager != null)
                _csDBManager.DisconnectDB();
        }
        #endregion

        #region CS Data Members

        /// <summary>
        /// Set true by InitCSRestoreJob after a successful connect and read by IsDBConnected and
        /// the Read* wrappers.
        /// </summary>
        private bool _bIsCSDBInitialized = false;

        /// <summary>
        /// Starts at construction time, so CreateBackupDB's first progress event waits until 500 ms
        /// after the object was created.
        /// </summary>
        private DateTime _LastProgress = DateTime.Now;

        private DateTime _lastSentProgressDate = DateTime.MinValue;

        /// <summary>
        /// 100 ms between DBFileInfoProgressCbk calls while file rows are read.
        /// </summary>
        private readonly TimeSpan _progressSpan = new TimeSpan(0, 0, 0, 0, 100);

        private long _nTotalFilesProcessed = 0;

        /// <summary>
        /// Shared verifier used by VerifyFileDownload; FilterDeltaList creates its own instead.
        /// </summary>
        private VerifyRestoreRequirements _verify = new VerifyRestoreRequirements();

        public enum DateRangeOptions
        {
            BackupDate,
            ModificationDate
        }

        /// <summary>
        /// Returns only the date part, so a range starts at midnight of the chosen day.
        /// </summary>
        public DateTime DateRangeStart
        {
            get
            {
                return _dateStart.Date;
            }
            set { _dateStart = value; }
        }

        public DateTime DateRangeEnd
        {
            get
            {
                // MaxValue means no end bound and MinValue an unset end; any other end is moved
                // to the next midnight so the whole end day is inside the range.
                if (_dateEnd == DateTime.MaxValue || _dateEnd == DateTime.MinValue) return _dateEnd;
                try
                {
                    return _dateEnd.Date.AddDays(1);
                }
                catch (Exception)
                { }
                // AddDays throws when the following day is past DateTime.MaxValue; the end day's
                // own midnight is returned in that case.
                return _dateEnd.Date;
            }
            set { _dateEnd = value; }
        }

        /// <summary>
        /// Set from the job XML; when true, VerifyHybridLocation skips the hybrid check and
        /// CreateCSRestoreJobXml writes FileVersion instead of "-1".
        /// </summary>
        public bool IsVersionRestore { get; set; }

        public int FileVersion { get; set; }

        public string TempServer { get; set; }

        public bool EnableDateRange { get; set; }

        public bool MultiThreadedDownload { get; set; }

        public DateRangeOptions DateRangeOption { get; set; }


        /// <summary>
        /// Read-only view of the 2000-file batch limit held in the static field.
        /// </summary>
        public static int MAX_FILES_PER_DOWNLOAD
        {
            get { return _MAX_FILES_PER_DOWNLOAD_REQUEST; }
        }

        #endregion CS Data Members
    }
}
