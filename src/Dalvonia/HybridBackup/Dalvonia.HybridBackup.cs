/*
 * Records backed-up files in a SQLite table named Files, one row per file ID, holding its path,
 * insert time, size and flags. A manager built with a database path uses CreateDB to make the
 * table if needed and ConnectDB to open one long-lived connection. CheckInitWriters prepares the
 * reusable insert and delete commands in FilesManager and opens a transaction. Each successful
 * write raises a query count, and at 20 the transaction is committed and a new one begun. Reads
 * return the total size or the rows sorted by insert time, and DisconnectDB commits any counted
 * writes before closing. Every step is serialized on one static lock.
 */
namespace Dalvonia.HybridBackup
{
    internal class HybridDBManager
    {
        /// <summary>
        /// Static, so every HybridDBManager instance and its FilesManager share this one lock.
        /// Because C# locks are reentrant, public methods that hold it can still call
        /// BeginTransaction, EndTransaction or ConnectDB, which take it again on the same thread.
        /// </summary>
        public static readonly object LockObj = new object();
        private HybridDBManager.FilesManager _filesManager;
        private readonly string _dbPath;
        private System.Data.SQLite.SQLiteConnection _connection;
        private bool _bIsConnected;

        /// <summary>
        /// Orders dates ascending, the same order DateTime itself uses, so the sorted file list
        /// starts with the earliest insert.
        /// </summary>
        private class DateComparer : System.Collections.Generic.IComparer<System.DateTime>
        {
            public int Compare(System.DateTime x, System.DateTime y)
            {
                if (x > y) return 1;
                else return x < y ? -1 : 0;
            }
        }

        /// <summary>
        /// One row of the Files table as ReadFileInfo returns it; InsertDate is rebuilt from the
        /// stored file time as a UTC value.
        /// </summary>
        public struct HybridFileInfo
        {
            public ulong FileID;
            public string Path;
            public ulong FileSize;
            public System.DateTime InsertDate;
            public ulong Flags;
        }

        /// <summary>
        /// Holds the prepared insert and delete commands for one connection and reuses their
        /// parameter objects on every call, so each write only sets values and executes. QueryCount
        /// counts successful executions since the last reset, and the outer class uses it to decide
        /// when to commit.
        /// </summary>
        private class FilesManager
        {
            private static readonly object FileLock = new object();
            private readonly System.Data.SQLite.SQLiteConnection _connection;
            private System.Data.SQLite.SQLiteParameter _fileIdParam;
            private System.Data.SQLite.SQLiteParameter _pathParam;
            private System.Data.SQLite.SQLiteParameter _insertDateParam;
            private System.Data.SQLite.SQLiteParameter _sizeParam;
            private System.Data.SQLite.SQLiteParameter _flagsParam;
            private System.Data.SQLite.SQLiteCommand _insertCommand;
            private System.Data.SQLite.SQLiteParameter _delfileidParam;
            private System.Data.SQLite.SQLiteCommand _deleteCommand;
            private System.Data.SQLite.SQLiteParameter _delfilepathParam;
            private System.Data.SQLite.SQLiteCommand _deletePathCommand;
            private int _queryCount;
            public int QueryCount
            {
                get
                {
                    return this._queryCount;
                }
            }

            /// <summary>
            /// With a null connection or readOnly set, no commands are prepared, and the write
            /// methods then fail into their catch blocks and return false.
            /// </summary>
            public FilesManager(System.Data.SQLite.SQLiteConnection connection, bool readOnly = false)
            {
                lock (HybridDBManager.LockObj)
                {
                    if (connection != null)
                    {
                        this._connection = connection;
                        if (!readOnly)
                        {
                            this.InitInsert();
                            this.InitDelete();
                        }
                    }
                    this._queryCount = 0;
                }
            }

            /// <summary>
            /// Disposes the prepared commands when the object is collected without an explicit
            /// DeInitWriters call.
            /// </summary>
            ~FilesManager()
            {
                this.DeInitWriters();
            }

            public void ResetCount()
            {
                this._queryCount = 0;
            }

            /// <summary>
            /// Disposes the insert command first, then both delete commands. A failure in one is
            /// logged and does not stop the others.
            /// </summary>
            public void DeInitWriters()
            {
                this.DeInitInsert();
                this.DeInitDelete();
            }

            private void DeInitInsert()
            {
                lock (HybridDBManager.LockObj)
                {
                    try
                    {
                        if (this._insertCommand != null) this._insertCommand.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                    }
                }
            }

            /// <summary>
            /// The VALUES list has no column names, so it relies on the column order CreateDB
            /// defines: fileID, Path, InsertDate, Size, Flags. Because fileID is the INTEGER
            /// PRIMARY KEY, OR REPLACE overwrites an existing row with the same ID rather than
            /// failing.
            /// </summary>
            private void InitInsert()
            {
                lock (HybridDBManager.LockObj)
                {
                    this._insertCommand = new System.Data.SQLite.SQLiteCommand("INSERT OR REPLACE INTO Files values(@fileID, @Path, @InsertDate, @Size, @Flags);", this._connection);
                    this._fileIdParam = this._insertCommand.CreateParameter();
                    this._fileIdParam.ParameterName = "@fileID";
                    this._insertCommand.Parameters.Add(this._fileIdParam);
                    this._pathParam = this._insertCommand.CreateParameter();
                    this._pathParam.ParameterName = "@Path";
                    this._insertCommand.Parameters.Add(this._pathParam);
                    this._insertDateParam = this._insertCommand.CreateParameter();
                    this._insertDateParam.ParameterName = "@InsertDate";
                    this._insertCommand.Parameters.Add(this._insertDateParam);
                    this._sizeParam = this._insertCommand.CreateParameter();
                    this._sizeParam.ParameterName = "@Size";
                    this._insertCommand.Parameters.Add(this._sizeParam);
                    this._flagsParam = this._insertCommand.CreateParameter();
                    this._flagsParam.ParameterName = "@Flags";
                    this._insertCommand.Parameters.Add(this._flagsParam);
                }
            }

            /// <summary>
            /// Returns true once the statement runs, whether it added a row or replaced one. Any
            /// exception is logged and gives false, and the count is then left unchanged.
            /// </summary>
            public bool InsertFile(ulong key, string path, ulong size, int flags)
            {
                lock (HybridDBManager.LockObj)
                {
                    try
                    {
                        // Keys above long.MaxValue are stored as negative integers with the same
                        // bits. For example, 18446744073709551615 is stored as -1, and
                        // ReadFileInfo's ulong cast turns it back into 18446744073709551615.
                        this._fileIdParam.Value = (long)key;
                        // A null path is stored as an empty string, so ReadFileInfo's GetString
                        // never meets NULL for rows written here.
                        this._pathParam.Value = path ?? "";
                        // Stored as a Windows file time, which counts 100-nanosecond ticks in UTC.
                        // ReadFileInfo decodes it with FromFileTimeUtc.
                        this._insertDateParam.Value = System.DateTime.Now.ToFileTimeUtc();
                        this._sizeParam.Value = (long)size;
                        // Flags go in as a signed int but are read back as ulong. A flags value of
                        // -1 therefore comes back as 18446744073709551615.
                        this._flagsParam.Value = flags;
                        this._insertCommand.ExecuteNonQuery();
                        this._queryCount++;
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed inserting into files table", JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                    }
                }
                return false;
            }

            /// <summary>
            /// Prepares two delete statements: one by fileID and one by path pattern.
            /// </summary>
            private void InitDelete()
            {
                lock (HybridDBManager.LockObj)
                {
                    this._deleteCommand = new System.Data.SQLite.SQLiteCommand("delete from files where fileID = @fileid;", this._connection);
                    this._delfileidParam = this._deleteCommand.CreateParameter();
                    this._delfileidParam.ParameterName = "@fileid";
                    this._deleteCommand.Parameters.Add(this._delfileidParam);
                    // Deleting by path uses LIKE with ! as the escape character, so a % or _ in
                    // the path is matched literally, and SQLite's LIKE ignores case for ASCII
                    // letters by default.
                    this._deletePathCommand = new System.Data.SQLite.SQLiteCommand("delete from files where Path LIKE @path ESCAPE '!';", this._connection);
                    this._delfilepathParam = this._deletePathCommand.CreateParameter();
                    this._delfilepathParam.ParameterName = "@path";
                    this._deletePathCommand.Parameters.Add(this._delfilepathParam);
                }
            }

            private void DeInitDelete()
            {
                lock (HybridDBManager.LockObj)
                {
                    try
                    {
                        if (this._deleteCommand != null) this._deleteCommand.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                    }
                    try
                    {
                        if (this._deletePathCommand != null) this._deletePathCommand.Dispose();
                    }
                    catch (System.Exception ex2)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex2);
                    }
                }
            }

            /// <summary>
            /// Returns true even when no row had this ID, because the affected-row count from
            /// ExecuteNonQuery is not checked.
            /// </summary>
            public bool DeleteFile(ulong key)
            {
                lock (HybridDBManager.LockObj)
                {
                    try
                    {
                        this._delfileidParam.Value = (long)key;
                        this._deleteCommand.ExecuteNonQuery();
                        this._queryCount++;
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                    }
                }
                return false;
            }

            /// <summary>
            /// A null path throws at Replace. That exception is caught and logged, and the method
            /// returns false.
            /// </summary>
            public bool DeleteFile(string path, bool isDirectory = false)
            {
                lock (HybridDBManager.LockObj)
                {
                    try
                    {
                        // A trailing % turns a folder path into a prefix match that removes every
                        // entry under it. For example "C:\Backup\Docs\" with isDirectory matches
                        // "C:\Backup\Docs\a.txt"; the caller ends a folder path with its separator.
                        // !, % and _ in the path are escaped, so they match only themselves.
                        this._delfilepathParam.Value = path.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + (isDirectory ? "%" : "");
                        this._deletePathCommand.ExecuteNonQuery();
                        this._queryCount++;
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Only stores the path. No connection is opened until CreateDB or ConnectDB is called.
        /// </summary>
        public HybridDBManager(string dbPath)
        {
            this._dbPath = dbPath;
        }

        /// <summary>
        /// Uses a short-lived connection of its own, separate from the one ConnectDB keeps open,
        /// and can be run repeatedly because the table is created only if it does not exist. An
        /// empty or null path returns false without logging.
        /// </summary>
        public bool CreateDB()
        {
            lock (LockObj)
            {
                if (string.IsNullOrEmpty(this._dbPath)) return false;
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Creating Hybrid DB");
                bool bOpened = false;
                System.Data.SQLite.SQLiteConnectionStringBuilder sQLiteConnectionStringBuilder = new System.Data.SQLite.SQLiteConnectionStringBuilder();
                sQLiteConnectionStringBuilder.Add("Data Source", this._dbPath);
                System.Data.SQLite.SQLiteConnection sQLiteConnection = new System.Data.SQLite.SQLiteConnection(sQLiteConnectionStringBuilder.ConnectionString);
                try
                {
                    sQLiteConnection.Open();
                    bOpened = true;
                    System.Data.SQLite.SQLiteCommand sQLiteCommand = new System.Data.SQLite.SQLiteCommand(sQLiteConnection);
                    // fileID as INTEGER PRIMARY KEY makes it SQLite's row key, which is what lets
                    // INSERT OR REPLACE and the delete by fileID find a row by its ID.
                    sQLiteCommand.CommandText = "CREATE TABLE IF NOT EXISTS Files (fileID INTEGER PRIMARY KEY,                                            Path TEXT,                                            InsertDate INTEGER,                                            Size INTEGER,                                            Flags INTEGER                                            );";
                    sQLiteCommand.ExecuteNonQuery();
                    sQLiteConnection.Close();
                    return true;
                }
                catch (System.Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed creating database: " + this._dbPath, JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.failure, JalteTra.LogActionType.exception);
                }
                // Reached only on failure; the connection is closed here only if Open had
                // succeeded.
                if (bOpened) sQLiteConnection.Close();
            }
            return false;
        }

        /// <summary>
        /// Returns at once when already connected, so the read methods can call it every time. On
        /// any failure it returns false and _bIsConnected stays false, so the next call tries
        /// again.
        /// </summary>
        public bool ConnectDB()
        {
            lock (LockObj)
            {
                try
                {
                    if (this._bIsConnected && this._connection != null) return true;
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Creating new hybrid db connection");
                    System.Data.SQLite.SQLiteConnectionStringBuilder sQLiteConnectionStringBuilder = new System.Data.SQLite.SQLiteConnectionStringBuilder();
                    sQLiteConnectionStringBuilder.Add("Data Source", this._dbPath);
                    this._connection = new System.Data.SQLite.SQLiteConnection(sQLiteConnectionStringBuilder.ConnectionString);
                    this._connection.Open();
                    this._bIsConnected = true;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// If a FilesManager already exists, this returns true without issuing BEGIN. Otherwise it
        /// builds a manager on the current connection, zeroes the count and begins a transaction,
        /// returning whether BEGIN succeeded.
        /// </summary>
        public bool CheckInitWriters()
        {
            lock (LockObj)
            {
                if (_filesManager != null) return true;
                _filesManager = new FilesManager(this._connection);
                ResetQueryCounts();
            }
            // Runs outside this method's lock block; BeginTransaction takes the lock itself.
            return BeginTransaction();
        }

        /// <summary>
        /// Disposes the prepared commands and drops the manager without committing. Any count held
        /// by that manager is lost with it.
        /// </summary>
        public bool DeInitWriters()
        {
            lock (LockObj)
            {
                if (this._filesManager == null) return true;
                this._filesManager.DeInitWriters();
                this._filesManager = null;
            }
            return true;
        }

        /// <summary>
        /// Commits counted writes first without opening a new transaction. Closing the connection
        /// while the transaction is still open would discard them.
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                if (GetQueryCounts() > 0)
                {
                    ForceCommitTransactions(false);
                }
                lock (LockObj)
                {
                    if (this._connection != null) this._connection.Close();
                    this.DeInitWriters();
                    this._filesManager = null;
                    this._bIsConnected = false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// SQLite rejects BEGIN while a transaction is already open. Here that shows up as a false
        /// return and not as an exception.
        /// </summary>
        public bool BeginTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    // Debug.Print runs only in debug builds.
                    System.Diagnostics.Debug.Print("HybridDBManager::BeginTransaction Called . StackTace:\n {0}", System.Environment.StackTrace);
                    System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("BEGIN", this._connection);
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// In SQLite, END is the same as COMMIT. The count is reset only when the commit succeeds,
        /// so a failed END leaves the writes counted for the next attempt.
        /// </summary>
        public bool EndTransaction()
        {
            lock (LockObj)
            {
                try
                {
                    System.Diagnostics.Debug.Print("HybridDBManager::EndTransaction Called . StackTace:\n {0}", System.Environment.StackTrace);
                    System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("END", this._connection);
                    command.ExecuteNonQuery();
                    command.Dispose();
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
        /// Does nothing when no writes have been counted. DisconnectDB passes false so that no new
        /// transaction is left open on a connection about to close.
        /// </summary>
        public void ForceCommitTransactions(bool bStartNew = true)
        {
            lock (LockObj)
            {
                if (GetQueryCounts() > 0)
                {
                    this.EndTransaction();
                    if (bStartNew) BeginTransaction();
                }
            }
        }

        /// <summary>
        /// Returns 0 when no FilesManager exists, and otherwise the number of writes since the last
        /// reset.
        /// </summary>
        private int GetQueryCounts()
        {
            int count = 0;
            if (this._filesManager != null)
            {
                count += this._filesManager.QueryCount;
            }
            return count;
        }

        private void ResetQueryCounts()
        {
            lock (LockObj)
            {
                if (this._filesManager != null)
                {
                    this._filesManager.ResetCount();
                }
            }
        }

        /// <summary>
        /// Unlike CheckInitWriters, creating the manager lazily here issues no BEGIN.
        /// </summary>
        public bool DeleteFile(ulong key)
        {
            bool bRet;
            lock (LockObj)
            {
                if (this._filesManager == null) this._filesManager = new FilesManager(this._connection);
                bRet = this._filesManager.DeleteFile(key);
            }
            if (bRet)
            {
                // The batch size is 20. The 20th successful write since the last commit ends the
                // transaction, begins a new one and resets the count to 0.
                if (this.GetQueryCounts() >= 20)
                {
                    this.ForceCommitTransactions(true);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Passes bIsDirectory through, so with true every row whose path starts with the given
        /// prefix is removed in one statement.
        /// </summary>
        public bool DeleteFile(string path, bool bIsDirectory = false)
        {
            bool bRet;
            lock (LockObj)
            {
                if (this._filesManager == null) this._filesManager = new FilesManager(this._connection);
                bRet = this._filesManager.DeleteFile(path, bIsDirectory);
            }
            if (bRet)
            {
                if (this.GetQueryCounts() >= 20)
                {
                    this.ForceCommitTransactions(true);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Retries a failed insert by rebuilding the prepared commands and trying again. Each retry
        /// goes through CheckInitWriters, so it also zeroes the count and attempts a BEGIN.
        /// </summary>
        public bool InsertFile(ulong key, string path, ulong size, int flags)
        {
            bool bRet;
            lock (LockObj)
            {
                if (this._filesManager == null) this._filesManager = new FilesManager(this._connection);
                int i = 0;
                // At most 5 attempts in total. Each failure sets i to 1, 2, 3, 4 and then 5, which
                // ends the loop, and it sleeps one second after every failure, including the last.
                // All of this happens while LockObj is held, so other callers wait up to about
                // five seconds.
                do
                {
                    bRet = this._filesManager.InsertFile(key, path, size, flags);
                    if (!bRet)
                    {
                        this.DeInitWriters();
                        this.CheckInitWriters();
                        i++;
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                while (!bRet && i < 5);
            }
            if (bRet)
            {
                if (this.GetQueryCounts() >= 20)
                {
                    this.ForceCommitTransactions(true);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Commits any counted writes and begins a new transaction before summing sizes. On success
        /// it returns true with the sum of all Size values.
        /// </summary>
        public bool GetTotalSize(out ulong totalSize)
        {
            lock (LockObj)
            {
                totalSize = 0uL;
                if (!this.ConnectDB())
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }
                this.ForceCommitTransactions();
                System.Data.SQLite.SQLiteCommand sQLiteCommand = null;
                System.Data.SQLite.SQLiteDataReader sQLiteDataReader = null;
                try
                {
                    try
                    {
                        sQLiteCommand = new System.Data.SQLite.SQLiteCommand("SELECT sum(Size) as totalSize FROM Files", this._connection);
                        sQLiteDataReader = sQLiteCommand.ExecuteReader();
                        if (sQLiteDataReader == null)
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed executing totalSize query");
                            return false;
                        }
                        if (sQLiteDataReader.Read())
                        {
                            try
                            {
                                // On an empty table SQL's sum gives NULL, and reading it fails
                                // here. That failure is only logged, so totalSize stays 0 and the
                                // method still returns true.
                                totalSize = (ulong)sQLiteDataReader.GetInt64(sQLiteDataReader.GetOrdinal("totalSize"));
                            }
                            catch (System.Exception ex)
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                            }
                        }
                    }
                    catch (System.Exception ex2)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception message: ", ex2);
                        // Failures in running the query, as opposed to reading its value, return
                        // false. The finally block still disposes the reader and command.
                        return false;
                    }
                }
                finally
                {
                    if (sQLiteDataReader != null)
                    {
                        sQLiteDataReader.Dispose();
                    }
                    if (sQLiteCommand != null)
                    {
                        sQLiteCommand.Dispose();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike GetTotalSize, this does not commit counted writes first. It reads on the same
        /// connection as the open transaction.
        /// </summary>
        public bool ReadFileInfo(out System.Collections.Generic.SortedDictionary<System.DateTime, HybridFileInfo> filesList, out ulong totalFilesSize)
        {
            lock (LockObj)
            {
                // Keyed by insert time. A row whose InsertDate is already taken gets its key moved
                // forward by a tick, so every row read is listed and counted in totalFilesSize.
                filesList = new System.Collections.Generic.SortedDictionary<System.DateTime, HybridFileInfo>(new DateComparer());
                totalFilesSize = 0uL;
                if (!this.ConnectDB())
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }
                System.Data.SQLite.SQLiteCommand sQLiteCommand = null;
                System.Data.SQLite.SQLiteDataReader sQLiteDataReader = null;
                try
                {
                    try
                    {
                        // Rows arrive oldest first, so when two rows share an InsertDate, the one
                        // read first keeps the exact time.
                        sQLiteCommand = new System.Data.SQLite.SQLiteCommand("SELECT * FROM Files ORDER BY InsertDate ASC;", this._connection);
                        sQLiteDataReader = sQLiteCommand.ExecuteReader();
                        if (sQLiteDataReader == null)
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                            return false;
                        }
                        while (sQLiteDataReader.Read())
                        {
                            HybridFileInfo hybridFileInfo = default(HybridFileInfo);
                            try
                            {
                                // A row that fails to convert, for example because a column is
                                // NULL, throws before its size is added. It is logged and skipped,
                                // and the loop moves on to the next row.
                                hybridFileInfo.FileID = (ulong)sQLiteDataReader.GetInt64(sQLiteDataReader.GetOrdinal("fileID"));
                                hybridFileInfo.Path = sQLiteDataReader.GetString(sQLiteDataReader.GetOrdinal("Path"));
                                hybridFileInfo.InsertDate = System.DateTime.FromFileTimeUtc(sQLiteDataReader.GetInt64(sQLiteDataReader.GetOrdinal("InsertDate")));
                                hybridFileInfo.FileSize = (ulong)sQLiteDataReader.GetInt64(sQLiteDataReader.GetOrdinal("Size"));
                                hybridFileInfo.Flags = (ulong)sQLiteDataReader.GetInt64(sQLiteDataReader.GetOrdinal("Flags"));
                                totalFilesSize += hybridFileInfo.FileSize;
                                System.DateTime key = hybridFileInfo.InsertDate;
                                while (filesList.ContainsKey(key)) key = key.AddTicks(1);
                                filesList[key] = hybridFileInfo;
                            }
                            catch (System.Exception ex)
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception while reading Files");
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                            }
                        }
                    }
                    catch (System.Exception ex2)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception message: ", ex2);
                        // A failure in the query itself returns false, and filesList and
                        // totalFilesSize keep whatever was read before it.
                        return false;
                    }
                }
                finally
                {
                    if (sQLiteDataReader != null)
                    {
                        sQLiteDataReader.Dispose();
                    }
                    if (sQLiteCommand != null)
                    {
                        sQLiteCommand.Dispose();
                    }
                }
            }
            return true;
        }
    }
}
