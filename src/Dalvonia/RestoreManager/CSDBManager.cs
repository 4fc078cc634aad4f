/*
 * Persists restore progress in a local SQLite file and replays it through callbacks. CSDBManager
 * creates five tables with CreateDB, and ConnectDB opens one long-lived connection. InitWriters
 * hands that connection to five nested writer classes; each owns a prepared INSERT OR REPLACE
 * command for one table and a count of its successful writes. The public Insert methods write
 * under a shared lock. Once the writers' counts together reach MAX_COUNT_INSERT, they commit the
 * open transaction and begin another, so rows are committed in batches. The Read methods run
 * SELECT queries on the same connection and pass each row to a public delegate that must be
 * assigned beforehand, while DisconnectDB and the finalizer commit outstanding writes before
 * closing.
 */
using System;
using System.Data.SQLite;
using JalteTra;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    /// <summary>
    /// Expected call order is CreateDB (which uses its own short-lived connection), then ConnectDB,
    /// then InitWriters before writing; the Read methods only check that _connection is set. All
    /// write and transaction state lives on _connection and the five writer fields, guarded by
    /// _lockObj.
    /// </summary>
    public class CSDBManager
    {
        /// <summary>
        /// Threshold for the combined successful-write count of all five writers, not per table.
        /// When an Insert method sees the sum at or above it, the pending transaction is committed
        /// and a new one started. For example, with 249 writes pending, the next successful insert
        /// makes 250 and triggers END then BEGIN, after which every counter is back at zero.
        /// </summary>
        private const int MAX_COUNT_INSERT = 250;

        /// <summary>
        /// Serializes use of _connection and of the writers' prepared commands, whose parameter
        /// objects are overwritten on every insert and so cannot serve two callers at once.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Path of the SQLite file, used as the Data Source by both CreateDB and ConnectDB.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Connection opened by ConnectDB and shared by every writer and every Read method; null
        /// until ConnectDB is called.
        /// </summary>
        private SQLiteConnection _connection = null;

        /// <summary>
        /// One writer per table, created by InitWriters or lazily by the matching Insert method;
        /// each binds to whatever _connection holds at the moment it is constructed.
        /// </summary>
        private FileInfoManager _fileInfoManager;
        private DeltaInfoManager _deltaInfoManager;
        private FinishedItemsManager _finishedManager;
        private LastCSReadyItemsManager _csReadyManager;
        private ChunksManager _chunksManager;

        /// <summary>
        /// Only stores the path; no file or connection is touched until CreateDB or ConnectDB.
        /// </summary>
        public CSDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Finalizer: commits counted but uncommitted writes without opening a new transaction,
        /// then closes the connection; every exception is swallowed since nothing can be reported
        /// from here.
        /// </summary>
        ~CSDBManager()
        {
            try
            {
                if (GetQueryCounts() > 0)
                {
                    ForceCommitTransactions(false);
                }

                DisconnectDB();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the five tables if they do not already exist, so running it against an existing
        /// file leaves the data in place. It uses a separate connection that is closed before
        /// returning, independent of _connection. Returns false for a null or empty path, or when
        /// opening or any CREATE statement throws; tables created before the failing statement
        /// remain.
        /// </summary>
        public bool CreateDB()
        {
            lock (_lockObj)
            {
                if (string.IsNullOrEmpty(_dbPath))
                    return false;

                // Records whether Open succeeded so the failure path closes only a connection that
                // was actually opened.
                bool bConnected = false;
                SQLiteConnectionStringBuilder builder;

                builder = new SQLiteConnectionStringBuilder {
                	{ "Data Source", _dbPath }
                };
                var sqlConnection = new SQLiteConnection(builder.ConnectionString);
                try
                {
                    sqlConnection.Open();
                    bConnected = true;

                    SQLiteCommand command;

                    /*
                     * RestoreFileInfo table
                     */
                    var localCommand = new SQLiteCommand(sqlConnection);
                    // Column order here is the positional order that FileInfoManager's INSERT
                    // VALUES list must follow, since that statement names no columns. fileID as
                    // INTEGER PRIMARY KEY makes it the rowid, so INSERT OR REPLACE with an
                    // existing key overwrites the earlier row instead of adding another.
                    localCommand.CommandText =
                        @"CREATE TABLE IF NOT EXISTS RestoreFileInfo (fileID INTEGER PRIMARY KEY,
                                                                       RemotePath TEXT,
                                                                       DownloadURL TEXT,
                                                                       CSFileID INTEGER,
                                                                       FileSizeFlat INTEGER,
                                                                       FileSizeComp INTEGER,
                                                                       FillSize INTEGER,
                                                                       Attributes INTEGER,
                                                                       ModificationDate INTEGER,
                                                                       Flags INTEGER,
                                                                       Finished INTEGER,
                                                                       UseLongPath INTEGER,
                                                                       IsRanged INTEGER);";
                    // The same command object is reused for each following statement by replacing
                    // CommandText.
                    command = localCommand;
                    command.ExecuteNonQuery();
                    /*
                    * deltaitems table
                    */
                    command.CommandText =
                        @"CREATE TABLE IF NOT EXISTS DeltaItems (BlockSourceID INTEGER PRIMARY KEY,
                                                                  BlockItemID INTEGER,
                                                                  HasBlock INTEGER,
                                                                  IsLinkedRestored INTEGER,
                                                                  IsAnyItemFinished INTEGER);";
                    // DeltaItems is keyed by BlockSourceID; DeltaInfoManager fills BlockItemID
                    // from a hash of that key, and ReadDeltaItems reads the three flag columns
                    // back as integers greater than zero.
                    command.ExecuteNonQuery();


                    /*
                     * ChunkItems table
                     */
                    command.CommandText =
                        @"CREATE TABLE IF NOT EXISTS ChunkItems (OffsetID INTEGER PRIMARY KEY,
                                                                  FileID INTEGER,
                                                                  RangeStart INTEGER,
                                                                  RangeEnd INTEGER,
                                                                  DownloadURL TEXT,
                                                                  Finished INTEGER);";
                    // ChunkItems is keyed by OffsetID alone, so writing the same OffsetID under
                    // two different FileID values leaves only the later row.
                    command.ExecuteNonQuery();

                    /*
                     * FinishedItems table
                     */
                    command.CommandText =
                        @"CREATE TABLE IF NOT EXISTS FinishedItems (FileId INTEGER PRIMARY KEY,
                                                                     Path TEXT,
                                                                     IsSuccess INTEGER,
                                                                     FailErr INTEGER);";
                    // FinishedItems is keyed by FileId, which ReadFinishedItems hands back as the
                    // item's ItemPathHash.
                    command.ExecuteNonQuery();

                    /*
                     * LastReadyItems table
                     */
                    command.CommandText =
                        @"CREATE TABLE IF NOT EXISTS LastReadyItems (FileID INTEGER PRIMARY KEY,
                                                                      Confirmed INTEGER);";
                    // LastReadyItems holds one row per key with a Confirmed flag:
                    // InsertCSReadyItem writes 0, RemoveCSReadyItem rewrites the same row with 1,
                    // and ReadLastReadyItems returns only rows still at 0.
                    command.ExecuteNonQuery();

                    // Closed on success because the tables now live in the file; all later work
                    // goes through the connection ConnectDB opens.
                    sqlConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, LogActionStatus.Fail, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Fail, LogActionType.Error);
                }
                // Reached only after an exception, since the success path has already returned.
                if (bConnected)
                    sqlConnection.Close();


                return false;
            }
        }
        /// <summary>
        /// Opens the shared connection to _dbPath and keeps it open until DisconnectDB or
        /// finalization. Returns false if building the connection string or opening throws.
        /// </summary>
        public bool ConnectDB()
        {
            lock (_lockObj)
            {

                try
                {
                    SQLiteConnectionStringBuilder builder;

                    builder = new SQLiteConnectionStringBuilder {
                        { "Data Source", _dbPath }
                    };
                    _connection = new SQLiteConnection(builder.ConnectionString);
                    _connection.Open();

                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates all five writers on the current connection, clears their counters and opens the
        /// first explicit transaction; the result is BeginTransaction's. ConnectDB must have run
        /// first. With a null connection the writers skip preparing their commands, and every later
        /// insert fails inside the writer's try block and returns false.
        /// </summary>
        public bool InitWriters()
        {
            lock (_lockObj)
            {
                _fileInfoManager = new FileInfoManager(_connection, false);
                _deltaInfoManager = new DeltaInfoManager(_connection, false);
                _finishedManager = new FinishedItemsManager(_connection, false);
                _csReadyManager = new LastCSReadyItemsManager(_connection, false);
                _chunksManager = new ChunksManager(_connection, false);

                ResetQueryCounts();
            }
            return BeginTransaction();
        }

        /// <summary>
        /// Commits pending counted writes without starting a new transaction, then closes the
        /// connection under the lock. A commit failure is caught inside EndTransaction and does not
        /// change this method's result. False is returned only when a step here throws past that.
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                if (GetQueryCounts() > 0)
                {
                    ForceCommitTransactions(false);
                }

                lock (_lockObj)
                {
                    if (_connection != null)
                        _connection.Close();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Issues SQLite BEGIN, opening a deferred transaction so the following inserts stay
        /// uncommitted until END. Returns false if the statement throws, for example when a
        /// transaction is already open on this connection or the connection is closed.
        /// </summary>
        public bool BeginTransaction()
        {
            lock (_lockObj)
            {
                try
                {
                    var cmd = new SQLiteCommand("BEGIN", _connection);
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Issues END, SQLite's synonym for COMMIT. It clears every writer's counter only after the
        /// commit succeeds, so a failed commit leaves the counts at or above the threshold and the
        /// next successful insert attempts the commit again.
        /// </summary>
        public bool EndTransaction()
        {
            lock (_lockObj)
            {
                try
                {
                    var cmd = new SQLiteCommand("END", _connection);
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();

                    ResetQueryCounts();
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Acts only when at least one counted write is pending; with none it does nothing and
        /// leaves any open transaction as it is. bStartNew decides whether BEGIN follows the
        /// commit: the Insert methods pass true, DisconnectDB and the finalizer pass false. The
        /// count is read without the lock; EndTransaction and BeginTransaction each take it
        /// themselves.
        /// </summary>
        public void ForceCommitTransactions(bool bStartNew = true)
        {
            if (GetQueryCounts() > 0)
            {
                EndTransaction();
                if (bStartNew)
                    BeginTransaction();
            }
        }

        /// <summary>
        /// Sums the success counters of whichever writers exist, treating null writers as zero.
        /// Because EndTransaction resets all counters together, the sum is the number of successful
        /// writes since the last commit or InitWriters.
        /// </summary>
        private int GetQueryCounts()
        {
            int queryCounts = 0;

            if (_fileInfoManager != null)
            {
                queryCounts += _fileInfoManager.QueryCount;
            }

            if (_deltaInfoManager != null)
            {
                queryCounts += _deltaInfoManager.QueryCount;
            }

            if (_finishedManager != null)
            {
                queryCounts += _finishedManager.QueryCount;
            }

            if (_csReadyManager != null)
            {
                queryCounts += _csReadyManager.QueryCount;
            }

            if (_chunksManager != null)
            {
                queryCounts += _chunksManager.QueryCount;
            }

            return queryCounts;
        }

        /// <summary>
        /// Zeroes every existing writer's counter; called when InitWriters creates the writers and
        /// after each successful END.
        /// </summary>
        private void ResetQueryCounts()
        {
            if (_fileInfoManager != null)
            {
                _fileInfoManager.ResetCount();
            }

            if (_deltaInfoManager != null)
            {
                _deltaInfoManager.ResetCount();
            }

            if (_finishedManager != null)
            {
                _finishedManager.ResetCount();
            }

            if (_csReadyManager != null)
            {
                _csReadyManager.ResetCount();
            }

            if (_chunksManager != null)
            {
                _chunksManager.ResetCount();
            }
        }
        /// <summary>
        /// Writes or overwrites the RestoreFileInfo row for key, creating the writer on first use
        /// if InitWriters was not called. The write happens under the lock, and the threshold check
        /// and possible commit follow after it is released. A failed write returns false and never
        /// triggers a commit. Without an earlier BEGIN, SQLite commits each statement on its own.
        /// </summary>
        public bool InsertFileInfo(UInt64 key, RestoreFileInfoItem item)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_fileInfoManager == null)
                    _fileInfoManager = new FileInfoManager(_connection, false);

                bSuccess = _fileInfoManager.InsertFileInfo(key, item);
            }

            if (bSuccess)
                if (GetQueryCounts() >= MAX_COUNT_INSERT)
                {
                    ForceCommitTransactions(true);
                }

            return bSuccess;
        }

        /// <summary>
        /// Same flow as InsertFileInfo for DeltaItems. key becomes BlockSourceID, and the writer
        /// derives BlockItemID from key rather than from item.
        /// </summary>
        public bool InsertDeltaInfo(UInt64 key, RestoreWorkers.DeltaItem item)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_deltaInfoManager == null)
                    _deltaInfoManager = new DeltaInfoManager(_connection, false);
                bSuccess = _deltaInfoManager.InsertDeltaItem(key, item);
            }
            if (bSuccess)
                if (GetQueryCounts() >= MAX_COUNT_INSERT)
                {
                    ForceCommitTransactions(true);
                }

            return bSuccess;
        }

        /// <summary>
        /// Same flow for FinishedItems. key becomes the FileId column, and the writer does not read
        /// item.ItemPathHash; a later ReadFinishedItems returns key in that field.
        /// </summary>
        public bool InsertFinishedItemInfo(UInt64 key, RestoreWorkers.FinishedItems item)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_finishedManager == null)
                    _finishedManager = new FinishedItemsManager(_connection, false);
                bSuccess = _finishedManager.InsertFinishedItem(key, item);
            }

            if (bSuccess)
                if (GetQueryCounts() >= MAX_COUNT_INSERT)
                {
                    ForceCommitTransactions(true);
                }

            return bSuccess;
        }

        /// <summary>
        /// Marks key as ready but unconfirmed (Confirmed = 0) and replaces any earlier row for the
        /// same key. A key that RemoveCSReadyItem had confirmed therefore becomes unconfirmed again
        /// and is once more returned by ReadLastReadyItems.
        /// </summary>
        public bool InsertCSReadyItem(UInt64 key)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_csReadyManager == null)
                    _csReadyManager = new LastCSReadyItemsManager(_connection, false);
                bSuccess = _csReadyManager.InsertCSReadyItem(key, false);
            }

            if (bSuccess)
                if (GetQueryCounts() >= MAX_COUNT_INSERT)
                {
                    ForceCommitTransactions(true);
                }

            return bSuccess;
        }

        /// <summary>
        /// Writes a ChunkItems row whose primary key is offsetID; fileID is stored as an ordinary
        /// column.
        /// </summary>
        public bool InsertChunkItem(UInt64 fileID, UInt64 offsetID, RestoreChunkInfo info)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_chunksManager == null)
                    _chunksManager = new ChunksManager(_connection, false);
                bSuccess = _chunksManager.InserChunkItem(fileID, offsetID, info);
            }
            if (bSuccess)
                if (GetQueryCounts() >= MAX_COUNT_INSERT)
                {
                    ForceCommitTransactions(true);
                }

            return bSuccess;
        }

        /// <summary>
        /// Does not delete the row. It rewrites key with Confirmed = 1 through the same INSERT OR
        /// REPLACE as InsertCSReadyItem, which hides the key from ReadLastReadyItems and counts
        /// toward the commit threshold like any insert. A key that was never inserted still gets a
        /// row, already confirmed.
        /// </summary>
        public bool RemoveCSReadyItem(UInt64 key)
        {
            bool bSuccess = false;
            lock (_lockObj)
            {
                if (_csReadyManager == null)
                    _csReadyManager = new LastCSReadyItemsManager(_connection, false);
                bSuccess = _csReadyManager.InsertCSReadyItem(key, true);
            }

            if (bSuccess)
                if (GetQueryCounts() >= MAX_COUNT_INSERT)
                {
                    ForceCommitTransactions(true);
                }

            return bSuccess;
        }
        /******************************************/
        public delegate void ReadFileInfoCallback(UInt64 key, RestoreFileInfoItem item, bool bSuccess);
        /// <summary>
        /// Receives one DeltaItems row: sourceKey is the primary key and deltaKey the stored
        /// BlockItemID.
        /// </summary>
        public delegate void ReadDeltaItemCallback(UInt64 sourceKey, UInt64 deltaKey, bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess);
        /// <summary>
        /// Receives one ChunkItems row; it has no success flag, and ReadChunksItems also calls it
        /// for a row that failed partway, with the fields read so far.
        /// </summary>
        public delegate void ReadChunksItemsCallback(UInt64 fileID, UInt64 offsetID, RestoreChunkInfo item);
        /// <summary>
        /// Receives one FinishedItems row, with ItemPathHash holding the FileId key.
        /// </summary>
        public delegate void ReadFinishedItemCallback(RestoreWorkers.FinishedItems item, bool bSuccess);
        /// <summary>
        /// Receives the key of one LastReadyItems row whose Confirmed value is 0.
        /// </summary>
        public delegate void ReadyLastReadyItemsCallback(UInt64 key, bool bSuccess);
        /********************************************/
        public ReadFileInfoCallback FInfoCallback = null;
        /// <summary>
        /// Callback targets for the Read methods. Each is invoked without a null check, so it must
        /// be assigned before its Read method runs.
        /// </summary>
        public ReadDeltaItemCallback DeltaInfCbk = null;
        public ReadChunksItemsCallback ChunksInfCbk = null;
        public ReadFinishedItemCallback FinishedInfoCbk = null;
        public ReadyLastReadyItemsCallback LastReadyItemsCbk = null;
        /********************************************/
        public bool ReadFileInfo()
        {
            // Streams every RestoreFileInfo row into FInfoCallback. If converting a row fails and
            // its key was already read, the row is passed on with bSuccess false and the fields
            // filled before the failure, and reading continues with the next row. An exception
            // thrown by FInfoCallback is caught the same way, so the callback may see that row a
            // second time with bSuccess false. Returns false only for a null connection or when
            // the query or reader itself throws; failed rows do not change the result.
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader dataReader = null;

            try
            {
                command = new SQLiteCommand("SELECT * FROM restorefileinfo", _connection);
                dataReader = command.ExecuteReader();

                if (dataReader == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing restorefileinfo read query");
                    return false;
                }

                while (dataReader.Read())
                {
                    // A fresh item per row, so a failed row's partial data is not carried into the
                    // next one.
                    RestoreFileInfoItem item = new RestoreFileInfoItem(false);
                    UInt64 key = 0;
                    try
                    {
                        // Keys and sizes are stored as signed 64-bit values. In the default
                        // unchecked context the cast back to UInt64 restores the original bits, so
                        // a key above Int64.MaxValue that was written as a negative number comes
                        // back unchanged, for example -1 becomes UInt64.MaxValue.
                        key = (UInt64)(dataReader.GetInt64(dataReader.GetOrdinal("fileID")));
                        item.FilePath = dataReader.GetString(dataReader.GetOrdinal("RemotePath"));
                        item.DownloadURL = dataReader.GetString(dataReader.GetOrdinal("DownloadURL"));
                        item.CSFileID = (UInt64)dataReader.GetInt64(dataReader.GetOrdinal("CSFileID"));
                        item.FileSizeFlat = (UInt64)dataReader.GetInt64(dataReader.GetOrdinal("FileSizeFlat"));
                        item.FileSizeCompressed = (UInt64)dataReader.GetInt64(dataReader.GetOrdinal("FileSizeComp"));
                        item.FileAttributes = dataReader.GetInt32(dataReader.GetOrdinal("Attributes"));
                        // ModificationDate holds a Windows file time written by ToFileTime, so it
                        // comes back as a UTC DateTime for the same instant.
                        item.ModDate = DateTime.FromFileTimeUtc(dataReader.GetInt64(dataReader.GetOrdinal("ModificationDate")));
                        item.Flags = (FileFlags.FlagsNumbers)(dataReader.GetInt64(dataReader.GetOrdinal("Flags")));
                        // Flag columns are written as 1 or 0 and read as true for any value above
                        // zero.
                        item.IsRestoreSuccess = dataReader.GetInt32(dataReader.GetOrdinal("Finished")) > 0;
                        item.UseLongPathAsDest = dataReader.GetInt32(dataReader.GetOrdinal("UseLongPath")) > 0;
                        item.IsRangedFile = dataReader.GetInt32(dataReader.GetOrdinal("IsRanged")) > 0;
                        item.FillSize = (UInt64)dataReader.GetInt64(dataReader.GetOrdinal("FillSize"));
                        FInfoCallback(key, item, true);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading fileinfo");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        // A key of 0 means the failure happened at or before the key column, so
                        // the row is only logged; a row whose stored key really is 0 is handled
                        // the same way.
                        if (key != 0)
                            FInfoCallback(key, item, false);
                    }

                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from restorefileinfo table");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                return false;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Streams DeltaItems rows into DeltaInfCbk with the same row-level handling as
        /// ReadFileInfo. A row that fails after a non-zero source key was read is reported with
        /// bSuccess false and the values read so far. The method returns true unless the connection
        /// is null or the query itself fails.
        /// </summary>
        public bool ReadDeltaItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader dataReader = null;

            try
            {
                command = new SQLiteCommand("SELECT * FROM deltaitems", _connection);
                dataReader = command.ExecuteReader();

                if (dataReader == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing deltaitems read query");
                    return false;
                }

                while (dataReader.Read())
                {
                    UInt64 sourceKey = 0;
                    UInt64 deltaKey = 0;
                    bool hasBlock = false;
                    bool isLinkedRestoreSuccess = false;
                    bool isAnyItemFinished = false;
                    try
                    {
                        // BlockItemID is returned exactly as stored; DeltaInfoManager computed it
                        // from the source key.
                        sourceKey = (UInt64)(dataReader.GetInt64(dataReader.GetOrdinal("BlockSourceID")));
                        deltaKey = (UInt64)(dataReader.GetInt64(dataReader.GetOrdinal("BlockItemID")));
                        hasBlock = dataReader.GetInt32(dataReader.GetOrdinal("HasBlock")) > 0;
                        isLinkedRestoreSuccess = dataReader.GetInt32(dataReader.GetOrdinal("IsLinkedRestored")) > 0;
                        isAnyItemFinished = dataReader.GetInt32(dataReader.GetOrdinal("IsAnyItemFinished")) > 0;

                        DeltaInfCbk(sourceKey, deltaKey, hasBlock, isLinkedRestoreSuccess, isAnyItemFinished, true);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading deltaitems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        if (sourceKey != 0)
                            DeltaInfCbk(sourceKey, deltaKey, hasBlock, isLinkedRestoreSuccess, isAnyItemFinished, false);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from deltaitems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                return false;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Streams ChunkItems rows into ChunksInfCbk. A row that fails after its FileID was read
        /// goes to the same callback, with no failure flag, carrying the range, URL and finished
        /// values read so far. The method returns true unless the connection is null or the query
        /// itself fails.
        /// </summary>
        public bool ReadChunksItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader dataReader = null;

            try
            {
                command = new SQLiteCommand("SELECT * FROM ChunkItems", _connection);
                dataReader = command.ExecuteReader();

                if (dataReader == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing ChunkItems read query");
                    return false;
                }

                while (dataReader.Read())
                {
                    UInt64 fileID = 0;
                    UInt64 offsetID = 0;
                    RestoreChunkInfo item = new RestoreChunkInfo();
                    try
                    {
                        fileID = (UInt64)(dataReader.GetInt64(dataReader.GetOrdinal("FileID")));
                        offsetID = (UInt64)(dataReader.GetInt64(dataReader.GetOrdinal("offsetID")));
                        item.RangeStart = (UInt64)dataReader.GetInt64(dataReader.GetOrdinal("RangeStart"));
                        item.RangeEnd = (UInt64)dataReader.GetInt64(dataReader.GetOrdinal("RangeEnd"));
                        item.DownloadURL = dataReader.GetString(dataReader.GetOrdinal("DownloadURL"));
                        item.IsFinished = (dataReader.GetInt32(dataReader.GetOrdinal("Finished")) > 0) ? true : false;
                        ChunksInfCbk(fileID, offsetID, item);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading ChunkItems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        // Here fileID, not offsetID, decides whether a failed row is passed on.
                        if (fileID != 0)
                            ChunksInfCbk(fileID, offsetID, item);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from ChunkItems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                return false;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Streams FinishedItems rows into FinishedInfoCbk, mapping FileId to ItemPathHash and
        /// FailErr back to the error enum by its integer value. A failed row is passed on with
        /// bSuccess false only when ItemPathHash was already set to a non-zero value.
        /// </summary>
        public bool ReadFinishedItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader dataReader = null;

            try
            {
                command = new SQLiteCommand("SELECT * FROM finisheditems", _connection);
                dataReader = command.ExecuteReader();

                if (dataReader == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing finisheditems read query");
                    return false;
                }

                while (dataReader.Read())
                {
                    RestoreWorkers.FinishedItems item = new RestoreWorkers.FinishedItems();
                    try
                    {
                        item.ItemPathHash = (UInt64)(dataReader.GetInt64(dataReader.GetOrdinal("FileId")));
                        item.ItemPath = dataReader.GetString(dataReader.GetOrdinal("Path"));
                        item.IsSuccess = (dataReader.GetInt32(dataReader.GetOrdinal("IsSuccess"))) > 0 ? true : false;
                        // FinishedItemsManager stores the enum's integer value, so changing the
                        // enum's numbering changes how rows already in the file are read.
                        item.ErrorCode = (LanreNor.RestoreErrors)(dataReader.GetInt32(dataReader.GetOrdinal("FailErr")));
                        FinishedInfoCbk(item, true);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading finisheditems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        if (item.ItemPathHash != 0)
                            FinishedInfoCbk(item, false);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from finisheditems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                return false;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Reports the keys of rows still at Confirmed = 0: keys added with InsertCSReadyItem and
        /// not later passed to RemoveCSReadyItem. Per-row failures with a non-zero key reach the
        /// callback with bSuccess false.
        /// </summary>
        public bool ReadLastReadyItems()
        {
            if (_connection == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                return false;
            }

            SQLiteCommand command = null;
            SQLiteDataReader dataReader = null;

            try
            {
                command = new SQLiteCommand("SELECT * FROM lastreadyitems WHERE Confirmed = 0;", _connection);
                dataReader = command.ExecuteReader();

                if (dataReader == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed executing lastreadyitems read query");
                    return false;
                }

                while (dataReader.Read())
                {
                    UInt64 key = 0;
                    try
                    {
                        key = (UInt64)(dataReader.GetInt64(dataReader.GetOrdinal("FileId")));
                        LastReadyItemsCbk(key, true);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception while reading lastreadyitems");
                        CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        if (key != 0)
                            LastReadyItemsCbk(key, false);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception reading from lastreadyitems table");
                CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                return false;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                if (command != null)
                {
                    command.Dispose();
                }
            }
            return true;
        }
        /********************************************/

        private class ChunksManager
        {
            /// <summary>
            /// Writer for ChunkItems. It holds one prepared INSERT OR REPLACE command and its
            /// parameter objects, reused for every row, plus a count of successful writes since the
            /// last reset. With readOnly true or a null connection no command is prepared.
            /// </summary>
            private readonly SQLiteConnection _connection;
            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _offsetIDParam;
            private SQLiteParameter _rangeStartParam;
            private SQLiteParameter _rangeEndParam;
            private SQLiteParameter _downloadURLParam;
            private SQLiteParameter _finishedParam;

            private SQLiteCommand _insertCommand;

            #region Query Count - Member Data
            /// <summary>
            /// Successful executions since the last ResetCount; CSDBManager sums this across all
            /// writers to decide when to commit.
            /// </summary>
            private int _queryCount;
            public int QueryCount { get { return _queryCount; } }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            /// <summary>
            /// Every construction in the shown code passes readOnly false, so a command is prepared
            /// whenever the connection is non-null.
            /// </summary>
            public ChunksManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                        InitInsert();
                }
                _queryCount = 0;
            }
            /// <summary>
            /// Finalizer releases the prepared command; the connection belongs to CSDBManager and
            /// is not closed here.
            /// </summary>
            ~ChunksManager()
            {
                DeInitInsert();
            }

            /***********Insert local methods *******************/
            void DeInitInsert()
            {
                // Disposal errors are logged rather than thrown, since this runs from the
                // finalizer.
                try
                {
                    if (_insertCommand != null)
                        _insertCommand.Dispose();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            /// <summary>
            /// The VALUES list is positional and must match ChunkItems' column order from CreateDB,
            /// with OffsetID first. Parameters are bound by name, so the order in which they are
            /// added below does not matter.
            /// </summary>
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO ChunkItems values(@OffsetID, @FileID, @RangeStart, @RangeEnd, @DownloadURL, @Finished);", _connection);

                _fileIdParam = _insertCommand.CreateParameter();
                _fileIdParam.ParameterName = "@FileID";
                _insertCommand.Parameters.Add(_fileIdParam);

                _offsetIDParam = _insertCommand.CreateParameter();
                _offsetIDParam.ParameterName = "@OffsetID";
                _insertCommand.Parameters.Add(_offsetIDParam);

                _rangeStartParam = _insertCommand.CreateParameter();
                _rangeStartParam.ParameterName = "@RangeStart";
                _insertCommand.Parameters.Add(_rangeStartParam);

                _rangeEndParam = _insertCommand.CreateParameter();
                _rangeEndParam.ParameterName = "@RangeEnd";
                _insertCommand.Parameters.Add(_rangeEndParam);

                _downloadURLParam = _insertCommand.CreateParameter();
                _downloadURLParam.ParameterName = "@DownloadURL";
                _insertCommand.Parameters.Add(_downloadURLParam);

                _finishedParam = _insertCommand.CreateParameter();
                _finishedParam.ParameterName = "@Finished";
                _insertCommand.Parameters.Add(_finishedParam);
            }
            /// <summary>
            /// Overwrites the shared parameter values and executes the command, so calls must not
            /// overlap; CSDBManager makes every call under its lock. The counter grows only on
            /// success. Any exception, including one from an unprepared command, is logged and
            /// returns false.
            /// </summary>
            public bool InserChunkItem(UInt64 fileId, UInt64 offsetID, RestoreChunkInfo item)
            {
                try
                {
                    // Unsigned ids are cast to Int64 for storage, and ReadChunksItems casts them
                    // back to UInt64.
                    _fileIdParam.Value = (Int64)(fileId);
                    _offsetIDParam.Value = (Int64)(offsetID);
                    _rangeStartParam.Value = (Int64)(item.RangeStart);
                    _rangeEndParam.Value = (Int64)(item.RangeEnd);
                    _downloadURLParam.Value = (item.DownloadURL == null) ? "" : item.DownloadURL;
                    _finishedParam.Value = (item.IsFinished == true) ? 1 : 0;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.Fail, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Fail, LogActionType.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Writer for LastReadyItems. One prepared command serves both marking a key unconfirmed
        /// and confirming it; the only difference is the Confirmed value.
        /// </summary>
        private class LastCSReadyItemsManager
        {
            private readonly SQLiteConnection _connection;

            private SQLiteParameter _insertFileIdParam;
            private SQLiteParameter _insertConfirmedParam;

            private SQLiteCommand _insertCommand;

            #region Query Count - Member Data
            private int _queryCount;
            public int QueryCount { get { return _queryCount; } }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            /// <summary>
            /// Only a non-null connection with readOnly false gets a prepared command.
            /// </summary>
            public LastCSReadyItemsManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                    {
                        InitInsert();
                    }
                }
                _queryCount = 0;
            }
            /// <summary>
            /// Finalizer releases the prepared command, leaving the shared connection open.
            /// </summary>
            ~LastCSReadyItemsManager()
            {
                DeInit();
            }

            /***********Insert local methods *******************/
            void DeInit()
            {
                // Disposal errors are logged, not thrown, since this runs during finalization.
                try
                {
                    if (_insertCommand != null)
                        _insertCommand.Dispose();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }
            /// <summary>
            /// Positional VALUES in the order FileID, Confirmed, matching the table created by
            /// CreateDB.
            /// </summary>
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO LastReadyItems values(@FileId, @Confirmed);", _connection);

                _insertFileIdParam = _insertCommand.CreateParameter();
                _insertFileIdParam.ParameterName = "@FileId";
                _insertCommand.Parameters.Add(_insertFileIdParam);

                _insertConfirmedParam = _insertCommand.CreateParameter();
                _insertConfirmedParam.ParameterName = "@Confirmed";
                _insertCommand.Parameters.Add(_insertConfirmedParam);
            }
            /// <summary>
            /// Confirmed true writes 1 and false writes 0. The row for key is replaced either way,
            /// and the counter grows by one on success.
            /// </summary>
            public bool InsertCSReadyItem(UInt64 key, bool Confirmed)
            {
                try
                {
                    _insertFileIdParam.Value = (Int64)(key);
                    _insertConfirmedParam.Value = (Confirmed == true) ? 1 : 0;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into LastReadyItems table", LogActionStatus.Fail, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Fail, LogActionType.Error);
                }
                return false;
            }

        }

        /// <summary>
        /// Writer for FinishedItems, keyed by the caller's key rather than by any field of the
        /// item.
        /// </summary>
        private class FinishedItemsManager
        {
            private readonly SQLiteConnection _connection;

            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _pathParam;
            private SQLiteParameter _isSuccessParam;
            private SQLiteParameter _failErrParam;

            private SQLiteCommand _insertCommand;

            #region Query Count - Member Data
            private int _queryCount;
            public int QueryCount { get { return _queryCount; } }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            /// <summary>
            /// Only a non-null connection with readOnly false gets a prepared command.
            /// </summary>
            public FinishedItemsManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                        InitInsert();
                }
                _queryCount = 0;
            }
            /// <summary>
            /// Finalizer releases the prepared command, leaving the shared connection open.
            /// </summary>
            ~FinishedItemsManager()
            {
                DeInitInsert();
            }

            /***********Insert local methods *******************/
            void DeInitInsert()
            {
                // Disposal errors are logged, not thrown, since this runs during finalization.
                try
                {
                    if (_insertCommand != null)
                        _insertCommand.Dispose();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }
            /// <summary>
            /// Positional VALUES in CreateDB's column order: FileId, Path, IsSuccess, FailErr.
            /// </summary>
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO FinishedItems values(@FileId, @Path, @IsSuccess, @FailErr);", _connection);

                _fileIdParam = _insertCommand.CreateParameter();
                _fileIdParam.ParameterName = "@FileId";
                _insertCommand.Parameters.Add(_fileIdParam);

                _pathParam = _insertCommand.CreateParameter();
                _pathParam.ParameterName = "@Path";
                _insertCommand.Parameters.Add(_pathParam);

                _isSuccessParam = _insertCommand.CreateParameter();
                _isSuccessParam.ParameterName = "@IsSuccess";
                _insertCommand.Parameters.Add(_isSuccessParam);

                _failErrParam = _insertCommand.CreateParameter();
                _failErrParam.ParameterName = "@FailErr";
                _insertCommand.Parameters.Add(_failErrParam);
            }
            /// <summary>
            /// A null ItemPath is stored as an empty string, IsSuccess as 1 or 0, and ErrorCode as
            /// its integer value widened to Int64. The counter grows only on success, and failures
            /// are logged and return false.
            /// </summary>
            public bool InsertFinishedItem(UInt64 key, RestoreWorkers.FinishedItems item)
            {
                try
                {
                    _fileIdParam.Value = (Int64)(key);
                    _pathParam.Value = (item.ItemPath == null) ? "" : item.ItemPath;
                    _isSuccessParam.Value = (item.IsSuccess == true) ? 1 : 0;
                    _failErrParam.Value = (Int64)((int)item.ErrorCode);

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into finishedItems table", LogActionStatus.Fail, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Fail, LogActionType.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Writer for DeltaItems, following the same prepared-command and counter pattern as the
        /// other writers.
        /// </summary>
        private class DeltaInfoManager
        {
            private readonly SQLiteConnection _connection;

            private SQLiteParameter _blockSourceIdParam;
            private SQLiteParameter _blockItemIdParam;
            private SQLiteParameter _hasBlockParam;
            private SQLiteParameter _isLinkedRestoredParam;
            private SQLiteParameter _isAnyItemFinishedParam;

            private SQLiteCommand _insertCommand;

            #region Query Count - Member Data
            private int _queryCount;
            public int QueryCount { get { return _queryCount; } }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            /// <summary>
            /// Only a non-null connection with readOnly false gets a prepared command.
            /// </summary>
            public DeltaInfoManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                        InitInsert();
                }
                _queryCount = 0;
            }
            /// <summary>
            /// Finalizer releases the prepared command, leaving the shared connection open.
            /// </summary>
            ~DeltaInfoManager()
            {
                DeInitInsert();
            }

            /***********Insert local methods *******************/
            void DeInitInsert()
            {
                // Disposal errors are logged, not thrown, since this runs during finalization.
                try
                {
                    if (_insertCommand != null)
                        _insertCommand.Dispose();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            /// <summary>
            /// Positional VALUES in CreateDB's order: BlockSourceID, BlockItemID, then the three
            /// flags.
            /// </summary>
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO DeltaItems values(@BlockSourceID, @BlockItemID, @HasBlock, @IsLinkedRestored, @IsAnyItemFinished);", _connection);

                _blockSourceIdParam = _insertCommand.CreateParameter();
                _blockSourceIdParam.ParameterName = "@BlockSourceID";
                _insertCommand.Parameters.Add(_blockSourceIdParam);

                _blockItemIdParam = _insertCommand.CreateParameter();
                _blockItemIdParam.ParameterName = "@BlockItemID";
                _insertCommand.Parameters.Add(_blockItemIdParam);

                _hasBlockParam = _insertCommand.CreateParameter();
                _hasBlockParam.ParameterName = "@HasBlock";
                _insertCommand.Parameters.Add(_hasBlockParam);

                _isLinkedRestoredParam = _insertCommand.CreateParameter();
                _isLinkedRestoredParam.ParameterName = "@IsLinkedRestored";
                _insertCommand.Parameters.Add(_isLinkedRestoredParam);

                _isAnyItemFinishedParam = _insertCommand.CreateParameter();
                _isAnyItemFinishedParam.ParameterName = "@IsAnyItemFinished";
                _insertCommand.Parameters.Add(_isAnyItemFinishedParam);
            }
            /// <summary>
            /// BlockItemID is computed by HashGenerator.uComputeHashForString from the decimal text
            /// of key, so it depends only on key and item plays no part in it. The three item flags
            /// are passed as bool values, which ReadDeltaItems reads back as integers above zero.
            /// </summary>
            public bool InsertDeltaItem(UInt64 key, RestoreWorkers.DeltaItem item)
            {
                try
                {
                    _blockSourceIdParam.Value = (Int64)(key);
                    _blockItemIdParam.Value = (Int64)(HashGenerator.uComputeHashForString(key.ToString()));
                    _hasBlockParam.Value = item.HasBlockItem;
                    _isLinkedRestoredParam.Value = item.bIsLinkedItemRestoredSuccessfully;
                    _isAnyItemFinishedParam.Value = item.IsAnyItemFinished;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.Fail, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Fail, LogActionType.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Writer for RestoreFileInfo, with thirteen parameters, one for each column of the table.
        /// </summary>
        private class FileInfoManager
        {
            private readonly SQLiteConnection _connection;

            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _remotePathParam;
            private SQLiteParameter _urlParam;
            private SQLiteParameter _csFileIdParam;
            private SQLiteParameter _sizeFlatParam;
            private SQLiteParameter _sizeCompParam;
            private SQLiteParameter _fillSizeParam;
            private SQLiteParameter _attParam;
            private SQLiteParameter _modDateParam;
            private SQLiteParameter _flagsParam;
            private SQLiteParameter _finishedParam;
            private SQLiteParameter _useLongPathParam;
            private SQLiteParameter _isRangedParam;
            

            private SQLiteCommand _insertCommand;

            #region Query Count - Member Data
            private int _queryCount;
            public int QueryCount { get { return _queryCount; } }

            public void ResetCount()
            {
                _queryCount = 0;
            }
            #endregion

            /// <summary>
            /// The counter is not assigned here, but as an int field it still starts at zero.
            /// </summary>
            public FileInfoManager(SQLiteConnection connection, bool readOnly = false)
            {
                if (connection != null)
                {
                    _connection = connection;
                    if (!readOnly)
                        InitInsert();
                }
            }
            /// <summary>
            /// Finalizer releases the prepared command, leaving the shared connection open.
            /// </summary>
            ~FileInfoManager()
            {
                DeInitInsert();
            }

            /***********Insert local methods *******************/
            void DeInitInsert()
            {
                // Disposal errors are logged, not thrown, since this runs during finalization.
                try
                {
                    if (_insertCommand != null)
                        _insertCommand.Dispose();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                }
            }

            /// <summary>
            /// The VALUES follow CreateDB's column order, with FillSize between FileSizeComp and
            /// Attributes. A column added to the table needs a parameter at the same position here.
            /// </summary>
            private void InitInsert()
            {
                _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO RestoreFileInfo values(@fileID, @RemotePath, @DownloadURL, @CSFileID, @FileSizeFlat, @FileSizeComp, @FillSize, @Attributes, @ModificationDate, @Flags, @Finished, @UseLongPath, @IsRanged);", _connection);

                _fileIdParam = _insertCommand.CreateParameter();
                _fileIdParam.ParameterName = "@fileID";
                _insertCommand.Parameters.Add(_fileIdParam);

                _remotePathParam = _insertCommand.CreateParameter();
                _remotePathParam.ParameterName = "@RemotePath";
                _insertCommand.Parameters.Add(_remotePathParam);

                _urlParam = _insertCommand.CreateParameter();
                _urlParam.ParameterName = "@DownloadURL";
                _insertCommand.Parameters.Add(_urlParam);

                _csFileIdParam = _insertCommand.CreateParameter();
                _csFileIdParam.ParameterName = "@CSFileID";
                _insertCommand.Parameters.Add(_csFileIdParam);

                _sizeFlatParam = _insertCommand.CreateParameter();
                _sizeFlatParam.ParameterName = "@FileSizeFlat";
                _insertCommand.Parameters.Add(_sizeFlatParam);

                _sizeCompParam = _insertCommand.CreateParameter();
                _sizeCompParam.ParameterName = "@FileSizeComp";
                _insertCommand.Parameters.Add(_sizeCompParam);

                _fillSizeParam = _insertCommand.CreateParameter();
                _fillSizeParam.ParameterName = "@FillSize";
                _insertCommand.Parameters.Add(_fillSizeParam);

                _attParam = _insertCommand.CreateParameter();
                _attParam.ParameterName = "@Attributes";
                _insertCommand.Parameters.Add(_attParam);

                _modDateParam = _insertCommand.CreateParameter();
                _modDateParam.ParameterName = "@ModificationDate";
                _insertCommand.Parameters.Add(_modDateParam);

                _flagsParam = _insertCommand.CreateParameter();
                _flagsParam.ParameterName = "@Flags";
                _insertCommand.Parameters.Add(_flagsParam);

                _finishedParam = _insertCommand.CreateParameter();
                _finishedParam.ParameterName = "@Finished";
                _insertCommand.Parameters.Add(_finishedParam);

                _useLongPathParam = _insertCommand.CreateParameter();
                _useLongPathParam.ParameterName = "@UseLongPath";
                _insertCommand.Parameters.Add(_useLongPathParam);
                
                _isRangedParam = _insertCommand.CreateParameter();
                _isRangedParam.ParameterName = "@IsRanged";
                _insertCommand.Parameters.Add(_isRangedParam);
            }
            /// <summary>
            /// Maps one item onto the parameters and executes the command. Unsigned ids, sizes and
            /// Flags go through Int64 casts that ReadFileInfo reverses, ModDate is stored as a file
            /// time, null strings become empty strings, and booleans become 1 or 0. Any exception
            /// is logged and returns false without touching the counter.
            /// </summary>
            public bool InsertFileInfo(UInt64 key, RestoreFileInfoItem item)
            {
                try
                {
                    _fileIdParam.Value = (Int64)(key);
                    _remotePathParam.Value = (item.FilePath == null) ? "" : item.FilePath;
                    _urlParam.Value = (item.DownloadURL == null) ? "" : item.DownloadURL;
                    _csFileIdParam.Value = (Int64)(item.CSFileID);
                    _sizeFlatParam.Value = (Int64)item.FileSizeFlat;
                    _sizeCompParam.Value = (Int64)item.FileSizeCompressed;
                    _fillSizeParam.Value = (Int64)item.FillSize;
                    _attParam.Value = item.FileAttributes;
                    // ToFileTime treats a Local or Unspecified DateTime as local time and converts
                    // it to UTC. It throws for instants before 1601, such as DateTime.MinValue,
                    // and that lands in the catch below and returns false.
                    _modDateParam.Value = item.ModDate.ToFileTime();
                    _flagsParam.Value = (Int64)((UInt64)(item.Flags));
                    _finishedParam.Value = (item.IsRestoreSuccess == true) ? 1 : 0;
                    _useLongPathParam.Value = (item.UseLongPathAsDest == true) ? 1 : 0;
                    _isRangedParam.Value = (item.IsRangedFile == true) ? 1 : 0;

                    _insertCommand.ExecuteNonQuery();
                    _queryCount++;
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", LogActionStatus.Fail, LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Fail, LogActionType.Error);
                }
                return false;
            }
        }
    }
}
