/*
 * Keeps a SQLite table of files that are waiting for backup. Each path has one row, keyed by a
 * hash of the lowercased path, and the code supports writes, lookups, paged searches and a full
 * read over the table. Callers create the file with CreateDB and connect with ConnectDB, which the
 * read methods also call for themselves. Before writing they call CheckInitWriters, so that writes
 * run inside an open transaction. Inserts and deletes go through a nested helper that holds
 * prepared commands and counts the statements it runs; when the count reaches 5000 the transaction
 * is ended and a new one is begun. Public operations lock the static LockObj, so all instances
 * share one monitor, and Abort sets an event that the read loops check between rows.
 */
using JalteTra;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Owns one connection per instance plus the writer helper in _filesManager. Reads open the
    /// connection on demand, while writes rely on the helper and on the transaction that
    /// CheckInitWriters begins.
    /// </summary>
    internal class PendingDBManager
    {
        /// <summary>
        /// Created by CheckInitWriters, or lazily by the write methods, and set to null by
        /// DeInitWriters and DisconnectDB. Its QueryCount is the only input to GetQueryCounts, so
        /// while it is null the commit threshold never triggers.
        /// </summary>
        private PendingDBManager.PendingFilesManager _filesManager;
        #region fields & enums
        /// <summary>
        /// Used both as the SQLite Data Source and, in ConnectDB, as the file that File.Exists must
        /// find before any connection is opened.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Once a write brings the counted statements to this value, the write methods commit the
        /// open transaction and start another.
        /// </summary>
        private const int _maxqueryCount = 5000;
        /// <summary>
        /// Shared by every read and by the writer helper. ConnectDB replaces it whenever
        /// _bIsConnected is false.
        /// </summary>
        private SQLiteConnection _connection;
        /// <summary>
        /// Set by ConnectDB after a successful open and cleared by DisconnectDB. CreateDB writes it
        /// too: it clears it before opening its own connection and clears it again after closing
        /// that connection on success.
        /// </summary>
        private bool _bIsConnected;

        /// <summary>
        /// Static, so every instance and the nested helper lock the same monitor. Monitor locks are
        /// reentrant, which lets locked methods such as VerifyDB and ForceCommitTransactions call
        /// other locked methods on the same thread.
        /// </summary>
        public static readonly object LockObj = new object();

        /// <summary>
        /// Parameters are the path, a running index and the pending reason, the same values
        /// ReadFileInfo hands to its callback.
        /// </summary>
        public delegate void ReadDelegate(string path, int index, PendingReason reason);

        /// <summary>
        /// This is a manual-reset event, so once Abort sets it every later WaitOne(0) returns true.
        /// Nothing in this class resets it, so from then on each read loop returns false on the
        /// first row it reads.
        /// </summary>
        private ManualResetEvent _abortEvent = new ManualResetEvent(false);
        /// <summary>
        /// ConnectDB refuses to connect while this is true. This class reads the flag but never
        /// sets it.
        /// </summary>
        public bool _bTerminated = false;

        /// <summary>
        /// Binds prepared insert and delete statements to one connection and counts the statements
        /// that ran successfully since the last reset. Each statement keeps its own parameter
        /// objects, so a call only assigns values and executes.
        /// </summary>
        private class PendingFilesManager
        {
            private readonly SQLiteConnection _connection;

            private SQLiteParameter _fileIdParam;
            private SQLiteParameter _pathParam;
            private SQLiteParameter _reasonParam;
            private SQLiteCommand _insertCommand;

            private SQLiteParameter _delfileidParam;
            private SQLiteCommand _deleteCommand;

            private SQLiteParameter _delfilepathParam;
            private SQLiteCommand _deletePathCommand;

            /// <summary>
            /// Incremented after each successful ExecuteNonQuery, including deletes that matched no
            /// row. EndTransaction sets it back to zero through ResetQueryCounts.
            /// </summary>
            private int _queryCount;
            public int QueryCount { get { return _queryCount; } }
            public void ResetCount()
            {
                _queryCount = 0;
            }
            /// <summary>
            /// With a null connection, or with readOnly set, no command is prepared. The writer
            /// methods then throw inside their try blocks, log the error and return false.
            /// </summary>
            public PendingFilesManager(SQLiteConnection connection, bool readOnly = false)
            {
                lock (PendingDBManager.LockObj)
                {
                    if (connection != null)
                    {
                        _connection = connection;
                        if (!readOnly)
                        {
                            InitInsert();
                            InitDelete();
                        }
                    }

                    _queryCount = 0;
                }
            }

            /// <summary>
            /// Also disposes the prepared commands when the helper is finalized.
            /// </summary>
            ~PendingFilesManager()
            {
                DeInitWriters();
            }

            /// <summary>
            /// Disposes the insert command, then both delete commands. Each disposal is wrapped
            /// separately, so a logged failure in one does not stop the others.
            /// </summary>
            public void DeInitWriters()
            {
                DeInitInsert();
                DeInitDelete();
            }

            private void DeInitInsert()
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        if (_insertCommand != null) _insertCommand.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                    }
                }
            }

            private void InitInsert()
            {
                lock (PendingDBManager.LockObj)
                {
                    // INSERT OR REPLACE on the fileID primary key overwrites an existing row with
                    // the same key, so the stored Path and Reason come from the latest call. The
                    // values are positional and follow the column order fileID, Path, Reason that
                    // CreateDB defines.
                    _insertCommand = new SQLiteCommand("INSERT OR REPLACE INTO Files values(@fileID, @Path, @Reason);", _connection);

                    _fileIdParam = _insertCommand.CreateParameter();
                    _fileIdParam.ParameterName = "@fileID";
                    _insertCommand.Parameters.Add(_fileIdParam);

                    _pathParam = _insertCommand.CreateParameter();
                    _pathParam.ParameterName = "@Path";
                    _insertCommand.Parameters.Add(_pathParam);

                    _reasonParam = _insertCommand.CreateParameter();
                    _reasonParam.ParameterName = "@Reason";
                    _insertCommand.Parameters.Add(_reasonParam);

                }
            }

            /// <summary>
            /// key is the caller's hash. The unchecked cast to long keeps its bits, so keys above
            /// long.MaxValue are stored as negative ids; for example, 0xFFFFFFFFFFFFFFFF becomes
            /// -1. Any exception is logged and the method returns false.
            /// </summary>
            public bool InsertFile(ulong key, string path, PendingReason reason)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        _fileIdParam.Value = (long)key;
                        // A null path is stored as an empty string, which ReadFileInfo later
                        // skips.
                        _pathParam.Value = path ?? "";
                        _reasonParam.Value = (int)reason;
                        _insertCommand.ExecuteNonQuery();
                        ++_queryCount;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed inserting into files table", LogActionStatus.WARNING, LogActionType.RDB_WRITE);
                        CoreStaticMembers.ologger.LogException("Exception: " + ex.Message, ex);
                    }
                }
                return false;
            }

            private void InitDelete()
            {
                lock (PendingDBManager.LockObj)
                {
                    #region remove by id
                    // Removes the single row whose id equals the hash; DeleteFile(string) uses it.
                    _deleteCommand = new SQLiteCommand("delete from files where fileID = @fileid;", _connection);

                    _delfileidParam = _deleteCommand.CreateParameter();
                    _delfileidParam.ParameterName = "@fileid";
                    _deleteCommand.Parameters.Add(_delfileidParam);
                    #endregion
                    #region remove by path


                    // Matches on the Path text instead of the id, with '!' as the escape character
                    // that DeleteFile(string, bool) writes into the pattern.
                    _deletePathCommand = new SQLiteCommand("delete from files where Path LIKE @path ESCAPE '!';", _connection);

                    _delfilepathParam = _deletePathCommand.CreateParameter();
                    _delfilepathParam.ParameterName = "@path";
                    _deletePathCommand.Parameters.Add(_delfilepathParam);
                    #endregion
                }
            }

            private void DeInitDelete()
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        if (_deleteCommand != null) _deleteCommand.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                    }
                    try
                    {
                        if (_deletePathCommand != null) _deletePathCommand.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed disposing query... Message: ", ex);
                    }
                }
            }

            /// <summary>
            /// Rebuilds the key exactly as the outer InsertFile does, by hashing the lowercased
            /// path. It returns true even if no row matched, because the affected-row count is not
            /// read.
            /// </summary>
            public bool DeleteFile(string path)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        // Lowercasing maps paths that differ only in case to the same key; for
                        // example, "C:\Data" and "c:\data" give the same id.
                        var pathkey = path.ToLower();
                        var key = HashGenerator.uComputeHashForString(pathkey);
                        _delfileidParam.Value = (long)key;
                        _deleteCommand.ExecuteNonQuery();
                        ++_queryCount;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", LogActionStatus.WARNING, LogActionType.RDB_WRITE);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.WARNING, LogActionType.RDB_WRITE);
                    }
                }
                return false;
            }

            /// <summary>
            /// Matches the stored Path text instead of the hash, so one statement can remove a
            /// whole directory's entries.
            /// </summary>
            public bool DeleteFile(string path, bool isDirectory = false)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        // !, % and _ in the path are escaped, so they match only themselves.
                        // SQLite LIKE ignores ASCII case by default. For a directory, the
                        // separator and trailing % turn it into a prefix match that removes
                        // every entry below it.
                        string sPattern = path.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");
                        // Example: the path "a_b!" escapes to "a!_b!!". That string is bound as it
                        // is for a file; for a directory, AddBS is applied to it and "%" is
                        // appended.
                        _delfilepathParam.Value = isDirectory ? PathHelper.AddBS(sPattern) + @"%" : sPattern;
                        _deletePathCommand.ExecuteNonQuery();
                        ++_queryCount;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed deleting from files table", LogActionStatus.WARNING, LogActionType.RDB_WRITE);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.WARNING, LogActionType.RDB_WRITE);
                    }
                }
                return false;
            }

        }
        #endregion

        #region ctor & dtor
        /// <summary>
        /// Only stores the path. Nothing is opened until CreateDB or ConnectDB runs.
        /// </summary>
        public PendingDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Only logs the finalization and the stack trace; it does not close the connection.
        /// </summary>
        ~PendingDBManager()
        {
            CoreStaticMembers.ologger.LogToFile("Destroying pending db manager instance");
            CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
        }
        #endregion

        #region CreateDB/ConnectDB
        /// <summary>
        /// Creates both tables on a separate short-lived connection, closes it and returns true; an
        /// empty path or any exception returns false. IF NOT EXISTS lets repeated calls keep
        /// existing data. SQLite creates a missing file on open, which matters because ConnectDB
        /// requires the file to exist already.
        /// </summary>
        public bool CreateDB()
        {
            lock (PendingDBManager.LockObj)
            {
                if (string.IsNullOrEmpty(_dbPath)) return false;
                CoreStaticMembers.ologger.LogToFile("Creating Pending DB");

                _bIsConnected = false;

                var dbConnectionString = new SQLiteConnectionStringBuilder();
                dbConnectionString.Add("Data Source", _dbPath);
                var oNewDBConnection = new SQLiteConnection(dbConnectionString.ConnectionString);
                try
                {
                    oNewDBConnection.Open();
                    _bIsConnected = true;
                    SQLiteCommand oCreateTableCommand;
                    oCreateTableCommand = new SQLiteCommand(oNewDBConnection);
                    // fileID declared as INTEGER PRIMARY KEY is SQLite's rowid alias, so lookups
                    // by id and the ordered range scans in SearchPendingEntries use the table's
                    // own key order.
                    oCreateTableCommand.CommandText = "CREATE TABLE IF NOT EXISTS Files (fileID INTEGER PRIMARY KEY, Path TEXT, Reason INTEGER);";
                    oCreateTableCommand.ExecuteNonQuery();

                    oCreateTableCommand = new SQLiteCommand(oNewDBConnection);
                    // Only created here. VerifyDB requires the table to be queryable, but no
                    // version row is written or compared.
                    oCreateTableCommand.CommandText = "CREATE TABLE IF NOT EXISTS Version (version INTEGER PRIMARY KEY);";
                    oCreateTableCommand.ExecuteNonQuery();
                    oNewDBConnection.Close();
                    _bIsConnected = false;
                    return true;
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath,LogActionStatus.WARNING,LogActionType.RDB_WRITE );
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message,LogActionStatus.WARNING,LogActionType.RDB_WRITE );
                }
                // Reached only after an exception. It closes the connection if Open had succeeded
                // before the failure.
                if (_bIsConnected) oNewDBConnection.Close();
            }
            return false;
        }

        /// <summary>
        /// Returns true at once while a connection is held; otherwise it opens a new connection on
        /// an existing file. A set _bTerminated flag, a missing file or an exception during open
        /// all return false, and these cases go only to Debug.Print, not to the logger.
        /// </summary>
        public bool ConnectDB()
        {
            lock (PendingDBManager.LockObj)
            {
                try
                {
                    if (_bTerminated)
                    {
                        Debug.Print("PendingDBManager::ConnectDB ==> return false becuase _bTerminated is false");
                        return false;
                    }
                    if (File.Exists(_dbPath) == false)
                    {
                        Debug.Print("PendingDBManager::ConnectDB ==> return false becuase file {0} does not exist", _dbPath);
                        return false;
                    }
                    if (_bIsConnected && _connection != null) return true;
                    CoreStaticMembers.ologger.LogToFile("Creating new pending db connection");

                    var dbConnectionString = new SQLiteConnectionStringBuilder();
                    dbConnectionString.Add("Data Source", _dbPath);

                    _connection = new SQLiteConnection(dbConnectionString.ConnectionString);
                    _connection.Open();
                    _bIsConnected = true;
                }
                catch
                {
                    Debug.Print("PendingDBManager::ConnectDB ==> return false becuase an exception happened");
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region CheckInitWriters
        /// <summary>
        /// Connects first, then checks that sqlite_master lists at least one table and that SELECT
        /// on Version executes. A missing Version table throws and returns false. Row contents are
        /// not inspected.
        /// </summary>
        public bool VerifyDB()
        {
            lock (PendingDBManager.LockObj)
            {
                //check if valid DB
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Failed connecting DB, possible malformation");
                    return false;
                }
                CoreStaticMembers.ologger.LogToFile("Checking DB integrity");

                SQLiteCommand sqDalvoniaDBReadCmd = null;
                SQLiteDataReader sqReader = null;

                try
                {
                    sqDalvoniaDBReadCmd = new SQLiteCommand("SELECT * FROM sqlite_master WHERE type='table';", _connection);
                    sqReader = sqDalvoniaDBReadCmd.ExecuteReader();
                    if (sqReader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check tables query");
                        return false;
                    }

                    if (!sqReader.HasRows)
                    {
                        CoreStaticMembers.ologger.LogError("Database has no tables.");
                        return false;
                    }
                    sqDalvoniaDBReadCmd = new SQLiteCommand("SELECT * FROM Version;", _connection);
                    sqReader = sqDalvoniaDBReadCmd.ExecuteReader();
                    if (sqReader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check version query");
                        return false;
                    }
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;
                }
                finally
                {
                    if (sqReader != null)
                    {

                        sqReader.Dispose();

                    }
                    if (sqDalvoniaDBReadCmd != null)
                    {
                        sqDalvoniaDBReadCmd.Dispose();
                    }
                }
            }
            return true;
        }
        // IMPORTANT
        // call this before using any writing functions using the db manager
        // don't bother calling it for read-only queries
        public bool CheckInitWriters()
        {
            // If the helper already exists, this returns true without issuing BEGIN. Otherwise it
            // builds the helper on the current connection, zeroes its count and returns the result
            // of BeginTransaction. The write methods also create the helper lazily, but that path
            // issues no BEGIN.
            lock (PendingDBManager.LockObj)
            {
                if (_filesManager != null) return true;
                _filesManager = new PendingDBManager.PendingFilesManager(_connection);
                ResetQueryCounts();
            }
            return BeginTransaction();
        }
        // de-initializes the references to the query objects
        // should always be called if your function uses them
        public bool DeInitWriters()
        {
            // Does not commit anything. Counted writes stay in the open transaction until
            // EndTransaction or DisconnectDB runs.
            lock (PendingDBManager.LockObj)
            {
                if (_filesManager == null) return true;
                _filesManager.DeInitWriters();
                _filesManager = null;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// The order matters: counted writes are committed first without starting a new
        /// transaction, then the connection closes, then the helper's commands are disposed. An
        /// exception returns false and leaves _bIsConnected unchanged.
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Disconnecting pending DB connection");
                // A nonzero count means writes have run since the last successful END.
                if (GetQueryCounts() > 0)
                {
                    ForceCommitTransactions(false);
                }
                if (_connection != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Closing Pending DB connection");
                    _connection.Close();
                    CoreStaticMembers.ologger.LogToFile("Pending DB connection closed");
                }
                DeInitWriters();
                _filesManager = null;
                _bIsConnected = false;
            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed disconnecting DB: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes effect the next time a read loop checks the event between rows.
        /// </summary>
        public void Abort()
        {
            _abortEvent.Set();
        }

        // by default, all select's we'll use in the code DON'T require a transaction wrapper
        // but all insert's, update's, delete's do require it.
        // we're ending the transaction not because we have too much queries in the queries object,
        // but because we need to save the ones that's currently found in it before executing a new one, to make
        // sure the right values are saved in the correct fields
        public bool BeginTransaction()
        {
            // Issues a plain BEGIN on the shared connection. Any failure, such as SQLite rejecting
            // a BEGIN while a transaction is already open, returns false.
            lock (PendingDBManager.LockObj)
            {
                try
                {
                    var oddbcmdBeginTransaction = new SQLiteCommand("BEGIN", _connection);
                    oddbcmdBeginTransaction.ExecuteNonQuery();
                    oddbcmdBeginTransaction.Dispose();
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        public bool EndTransaction()
        {
            lock (PendingDBManager.LockObj)
            {
                try
                {
                    // In SQLite, END commits the transaction. The count is reset only after END
                    // succeeds, so a failed END keeps the count.
                    var oddbcmdDbCommand = new SQLiteCommand("END", _connection);
                    oddbcmdDbCommand.ExecuteNonQuery();
                    oddbcmdDbCommand.Dispose();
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
        /// Does nothing when no writes were counted. DisconnectDB passes false so that no
        /// transaction is left open when the connection closes.
        /// </summary>
        public void ForceCommitTransactions(bool bStartNew = true)
        {
            lock (PendingDBManager.LockObj)
            {
                if (GetQueryCounts() > 0)
                {
                    EndTransaction();
                    if (bStartNew) BeginTransaction();
                }
            }
        }

        /// <summary>
        /// Reads the helper's count without locking and returns zero while there is no helper.
        /// </summary>
        private int GetQueryCounts()
        {
            var count = 0;
            if (_filesManager != null)
            {
                count += _filesManager.QueryCount;
            }

            return count;
        }

        private void ResetQueryCounts()
        {
            lock (LockObj)
            {
                if (_filesManager != null)
                {
                    _filesManager.ResetCount();
                }
            }
        }

        /// <summary>
        /// Deletes by hashed key. The threshold check runs after the lock is released, and
        /// ForceCommitTransactions locks again. Example: at a count of 4999, a successful delete
        /// brings it to 5000, so END and then BEGIN run and the count drops to 0.
        /// </summary>
        public bool DeleteFile(string path)
        {
            bool ret;
            lock (PendingDBManager.LockObj)
            {
                if (_filesManager == null) _filesManager = new PendingDBManager.PendingFilesManager(_connection);
                ret = _filesManager.DeleteFile(path);
            }
            if (ret)
            {
                if (GetQueryCounts() >= _maxqueryCount)
                {
                    ForceCommitTransactions();
                }
            }
            return ret;
        }

        /// <summary>
        /// Deletes by escaped Path pattern, either an exact path or every entry below a directory.
        /// It follows the same commit threshold as the other writes.
        /// </summary>
        public bool DeleteFile(string path, bool bIsDirectory = false)
        {
            bool ret;
            lock (PendingDBManager.LockObj)
            {
                if (_filesManager == null) _filesManager = new PendingDBManager.PendingFilesManager(_connection);
                ret = _filesManager.DeleteFile(path, bIsDirectory);
            }
            if (ret)
            {
                if (GetQueryCounts() >= _maxqueryCount)
                {
                    ForceCommitTransactions();
                }
            }
            return ret;
        }

        /// <summary>
        /// The key hashes the lowercased path, while the path is stored with its original case. A
        /// null path throws NullReferenceException from ToLower before the helper is called. The
        /// commit threshold works as in DeleteFile.
        /// </summary>
        public bool InsertFile(string path, PendingReason reason)
        {
            bool ret;
            lock (PendingDBManager.LockObj)
            {
                if (_filesManager == null) _filesManager = new PendingDBManager.PendingFilesManager(_connection);
                var pathkey = path.ToLower();
                var key = HashGenerator.uComputeHashForString(pathkey);

                ret = _filesManager.InsertFile(key, path, reason);
            }
            if (ret)
            {
                if (GetQueryCounts() >= _maxqueryCount)
                {
                    ForceCommitTransactions();
                }
            }
            return ret;
        }

        // get max hash function
        public bool GetMaxHash(string query, out long MaxHash)
        {
            // Returns the largest fileID, optionally limited to rows whose Path contains query.
            // MaxHash stays 0 when no row matches, because max() then yields NULL.
            lock (PendingDBManager.LockObj)
            {
                MaxHash = 0;

                // * and ? are removed, not translated, so a query of "*" alone becomes empty and
                // selects all rows. The rest is wrapped in % for a substring LIKE without ESCAPE,
                // so any % or _ inside it keeps its LIKE meaning.
                query = query.Replace("*", "").Replace("?", "");

                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand sqDalvoniaDBReadCmd = null;
                SQLiteDataReader sqReader = null;

                try
                {
                    if (string.IsNullOrEmpty(query))
                    {
                        sqDalvoniaDBReadCmd = new SQLiteCommand(string.Format("SELECT max(fileID) as LastHash FROM Files"), _connection);
                    }
                    else
                    {
                        sqDalvoniaDBReadCmd = new SQLiteCommand("SELECT max(fileID) as LastHash FROM Files WHERE Path like @query", _connection);
                        sqDalvoniaDBReadCmd.Parameters.AddWithValue("@query", "%" + query + "%");
                    }
                    sqReader = sqDalvoniaDBReadCmd.ExecuteReader();
                    while (sqReader.Read())
                    {
                        if (!sqReader.IsDBNull(sqReader.GetOrdinal("LastHash")))
                            MaxHash = sqReader.GetInt64(sqReader.GetOrdinal("LastHash"));
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading Files");
                    CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                    return false;
                }
                finally
                {
                    if (sqReader != null)
                    {
                        sqReader.Dispose();
                    }
                    if (sqDalvoniaDBReadCmd != null)
                    {
                        sqDalvoniaDBReadCmd.Dispose();
                    }
                }
            }
            return true;
        }

        // search pending function
        public bool SearchPendingEntries(string query, out List<PendingViewItem> result, out long lastMark, int limit = 1000, long marker = 0)
        {
            // Pages through the table in fileID order. The caller passes the returned lastMark
            // back as marker to get the next page of at most limit rows.
            lock (PendingDBManager.LockObj)
            {
                query = query.Replace("*", "").Replace("?", "");
                result = new List<PendingViewItem>();

                // Stays long.MinValue when no row is read, which tells the caller there is nothing
                // more to fetch.
                lastMark = long.MinValue;  // no more data, no need for scrolling

                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand sqDalvoniaDBReadCmd = null;
                SQLiteDataReader sqReader = null;
                // A marker of 0 means the first page, so it becomes the smallest possible id.
                if (marker == 0) marker = long.MinValue;

                // No id can exceed long.MaxValue, so this returns an empty page without querying.
                if (marker == long.MaxValue)
                {
                    lastMark = long.MinValue;
                    return true;
                }

                try
                {
                    if (string.IsNullOrEmpty(query))
                    {
                        // marker and limit are numbers formatted into the SQL text; only query is
                        // bound as a parameter.
                        sqDalvoniaDBReadCmd = new SQLiteCommand(string.Format("SELECT fileID, Path,Reason  FROM Files where fileID > {0} ORDER BY fileID ASC LIMIT {1}", marker, limit), _connection);
                    }
                    else
                    {
                        sqDalvoniaDBReadCmd = new SQLiteCommand(string.Format("SELECT fileID, Path,Reason  FROM Files WHERE Path like @query and fileID > {0} ORDER BY fileID ASC LIMIT {1}", marker, limit), _connection);
                        sqDalvoniaDBReadCmd.Parameters.AddWithValue("@query", "%" + query + "%");
                    }
                    sqReader = sqDalvoniaDBReadCmd.ExecuteReader();

                    while (sqReader.Read())
                    {
                        try
                        {
                            // An abort returns false, and the rows gathered so far remain in
                            // result.
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }
                            var path = sqReader.GetString(sqReader.GetOrdinal("Path"));
                            var reason = (PendingReason)sqReader.GetInt32(sqReader.GetOrdinal("Reason"));
                            try
                            {
                                var currentmark = sqReader.GetInt64(sqReader.GetOrdinal("fileID"));
                                // lastMark ends as the largest id on the page. Example: ids -7, 2
                                // and 40 with limit 3 give lastMark 40, and the next call with
                                // marker 40 returns only ids above 40.
                                if (currentmark > lastMark) lastMark = currentmark;
                            }
                            catch (Exception)
                            {
                                // skip it 
                            }
                            var vi = new PendingViewItem(path, reason);
                            result.Add(vi);
                        }
                        catch (Exception ex)
                        {
                            // A row that fails to read is logged and left out, and the loop goes
                            // on to the next row.
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;
                }
                finally
                {
                    if (sqReader != null)
                    {

                        sqReader.Dispose();

                    }
                    if (sqDalvoniaDBReadCmd != null)
                    {
                        sqDalvoniaDBReadCmd.Dispose();
                    }
                }
            }
            return true;
        }

        // check if file exists within Files table
        public bool IsFilePending(string path)
        {
            // Returns true as soon as one row exists. No row, a failed connection and an exception
            // all return false alike.
            lock (PendingDBManager.LockObj)
            {
                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand sqDalvoniaDBReadCmd = null;
                SQLiteDataReader sqReader = null;

                try
                {
                    // Matches the hash of the lowercased path, as it is stored.
                    sqDalvoniaDBReadCmd = new SQLiteCommand(string.Format("SELECT * FROM Files WHERE fileID = {0}", (long)HashGenerator.uComputeHashForString(path.ToLower())), _connection);
                    sqReader = sqDalvoniaDBReadCmd.ExecuteReader();
                    while (sqReader.Read())
                    {
                        return true;
                    }
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;
                }
                finally
                {
                    if (sqReader != null)
                    {

                        sqReader.Dispose();

                    }
                    if (sqDalvoniaDBReadCmd != null)
                    {
                        sqDalvoniaDBReadCmd.Dispose();
                    }
                }

            }
            return false;
        }
        // check if directory has pending files references
        public bool GetDirectoryReferences(string path, out List<string> paths)
        {
            // Lists the stored paths under a directory, using the same escaped prefix pattern as
            // DeleteFile(string, bool) with isDirectory set.
            lock (PendingDBManager.LockObj)
            {
                paths = new List<string>();

                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand sqDalvoniaDBReadCmd = null;
                SQLiteDataReader sqReader = null;

                try
                {
                    sqDalvoniaDBReadCmd = new SQLiteCommand("SELECT Path FROM Files WHERE Path like @path ESCAPE '!'", _connection);
                    // The pattern is a prefix match on path.AddBS(), with !, % and _ escaped, so
                    // only entries below that path are returned.
                    sqDalvoniaDBReadCmd.Parameters.AddWithValue("@path", PathHelper.AddBS(path.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_")) + "%");
                    sqReader = sqDalvoniaDBReadCmd.ExecuteReader();
                    while (sqReader.Read())
                    {
                        try
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                // An abort returns false with the paths collected so far left in
                                // paths.
                                return false;
                            }
                            paths.Add(sqReader.GetString(sqReader.GetOrdinal("Path")));
                        }
                        catch (Exception ex)
                        {
                            // A row that fails to read is logged and skipped, and the loop
                            // continues.
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;
                }
                finally
                {
                    if (sqReader != null)
                    {

                        sqReader.Dispose();

                    }
                    if (sqDalvoniaDBReadCmd != null)
                    {
                        sqDalvoniaDBReadCmd.Dispose();
                    }
                }

            }
            return true;
        }

        public event ReadDelegate ReadEvent;
        #region GetCurrentBackupStatusFromPendingDB
        // read all entries from the FILES table
        public bool ReadFileInfo(int limit, out Dictionary<int, FileIndexInfo> dicIdxToPath, out Dictionary<string, BackupItem> dicPathToItem, BackupList callback)
        {
            // Each row goes to callback.OnReadEvent. The two out dictionaries are only initialized
            // here, so the callback is the path by which rows reach the caller.
            lock (PendingDBManager.LockObj)
            {
                dicIdxToPath = new Dictionary<int, FileIndexInfo>();
                dicPathToItem = new Dictionary<string, BackupItem>();

                if (!ConnectDB())
                {
                    CoreStaticMembers.ologger.LogError("Invalid DB connection specified");
                    return false;
                }

                SQLiteCommand sqDalvoniaDBReadCmd = null;
                SQLiteDataReader sqReader = null;

                try
                {
                    // A limit of -1 reads every row; any other value is formatted into LIMIT. No
                    // ORDER BY is given.
                    sqDalvoniaDBReadCmd = new SQLiteCommand((limit == -1) ? string.Format("SELECT Path, Reason FROM Files") :
                                                                         string.Format("SELECT Path, Reason FROM Files LIMIT {0}", limit), _connection);
                    sqReader = sqDalvoniaDBReadCmd.ExecuteReader();
                    if (sqReader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                        return false;
                    }

                    // nIdx counts only the rows handed to the callback, so rows with an empty
                    // Path, or rows that fail to read, do not advance it. Example: Paths "a", ""
                    // and "b" reach the callback as "a" at 0 and "b" at 1.
                    int nIdx = 0;
                    while (sqReader.Read())
                    {
                        try
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }
                            string path = sqReader.GetString(sqReader.GetOrdinal("Path"));
                            var reason = (PendingReason)sqReader.GetInt32(sqReader.GetOrdinal("Reason"));
                            if (string.IsNullOrEmpty(path))
                            {
                                continue;
                            }
                            // With a null callback, rows are still read and validated, but nothing
                            // is reported.
                            if (callback != null)
                            {
                                callback.OnReadEvent(path, nIdx, reason);
                            }
                            ++nIdx;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;
                }
                finally
                {
                    if (sqReader != null)
                    {

                        sqReader.Dispose();

                    }
                    if (sqDalvoniaDBReadCmd != null)
                    {
                        sqDalvoniaDBReadCmd.Dispose();
                    }
                }
            }
            return true;
        }
        #endregion
    }
}
