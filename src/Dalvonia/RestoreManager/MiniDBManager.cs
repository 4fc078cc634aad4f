/*
 * Keeps a small SQLite database with one BackupSnapshot table keyed by hash, storing each item's
 * modification time, size, path and flags. CreateDB makes the file and table with its own
 * short-lived connection, while the other methods share the _connection opened by ConnectDB. Bulk
 * writes need this order: ConnectDB, InitInsert, BeginTransaction, repeated InsertInDB,
 * EndTransaction, DeInitInsert, DisconnectDB. The order matters because the insert command and its
 * parameters are bound to _connection and reused for every row. Most methods report failure by
 * returning false rather than throwing.
 */
using System;
using System.IO;
using System.Data.SQLite;
    namespace Dalvonia.RestoreManager
    {
        class MiniDBManager
        {
            private readonly string _dbPath;

            private SQLiteConnection _connection = null;

            /// <summary>
            /// These five parameters belong to _insertCommand. InsertInDB overwrites their Value on
            /// each call instead of building a new command per row.
            /// </summary>
            private SQLiteParameter _idParam;
            private SQLiteParameter _dateParam;
            private SQLiteParameter _sizeParam;
            private SQLiteParameter _flagsParam;
            private SQLiteParameter _pathParam;
            private SQLiteCommand _insertCommand;

            public MiniDBManager(string dbPath)
            {
                _dbPath = dbPath;

            }

            public bool CreateDB()
            {
                // A null or empty path returns false before any connection is attempted.
                if (String.IsNullOrEmpty(_dbPath)) return false;

                bool isConnected = false;

                // The builder does not set FailIfMissing, so opening creates the database file if
                // it is absent; this method both creates and prepares the database.
                SQLiteConnectionStringBuilder connectionBuilder = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
                SQLiteConnection connection = new SQLiteConnection(connectionBuilder.ConnectionString);
                try
                {
                    connection.Open();
                    isConnected = true;
                    SQLiteCommand cmd = new SQLiteCommand(connection);
                    // IF NOT EXISTS leaves an existing table untouched. The column order here is
                    // the order that the positional insert in InitInsert relies on.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS BackupSnapshot (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER)";
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
                catch (Exception ex)
                {
Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ActionFailed);
Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ActionFailed);
                    // isConnected makes Close run only when Open had succeeded.
                    if (isConnected) connection.Close();
                    return false;
                }

                return true;
            }

            public bool ConnectDB()
            {
                SQLiteConnectionStringBuilder connectionBuilder = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
                try
                {
                    // Each call replaces _connection, which stays open for later transaction and
                    // insert calls until DisconnectDB.
                    _connection = new SQLiteConnection(connectionBuilder.ConnectionString);                  
                    _connection.Open();
                }
                catch (Exception ex)
                {
                    return false;
                }

                return true;
            }

            public bool DisconnectDB()
            {
                try
                {
                    _connection.Close();
                }
                catch (Exception ex)
                {
                    return false;
                }

                return true;
            }
            public bool BeginTransaction()
            {
                try
                {
                    // BEGIN and END (SQLite's alias for COMMIT) bracket a batch of InsertInDB
                    // calls so the rows are written in one transaction instead of one per insert.
                    SQLiteCommand command = new SQLiteCommand("BEGIN", _connection);
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
                catch (Exception ex)
                {
                    return false;
                }

                return true;

            }

            public bool EndTransaction()
            {
                try
                {
                    SQLiteCommand command = new SQLiteCommand("END", _connection);
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
                catch (Exception ex)
                {
                    return false;
                }

                return true;

            }

            public bool InitInsert()
            {
                // Values are positional, so they must match the column order hash, moddate, size,
                // ItemPath, flags. "insert or replace" overwrites any row whose hash already
                // exists. Example: inserting hash h twice leaves one row holding the second call's
                // values. Call this after ConnectDB, because the command captures _connection
                // here.
                _insertCommand = new SQLiteCommand("insert or replace into BackupSnapshot values(@hash,@moddate,@size ,@ItemPath, @flags)", _connection);

                _idParam = _insertCommand.CreateParameter();
                _idParam.ParameterName = "@hash";
                _insertCommand.Parameters.Add(_idParam);

                _dateParam = _insertCommand.CreateParameter();
                _dateParam.ParameterName = "@moddate";
                _insertCommand.Parameters.Add(_dateParam);

                _sizeParam = _insertCommand.CreateParameter();
                _sizeParam.ParameterName = "@size";
                _insertCommand.Parameters.Add(_sizeParam);

                _pathParam = _insertCommand.CreateParameter();
                _pathParam.ParameterName = "@ItemPath";
                _insertCommand.Parameters.Add(_pathParam);

                _flagsParam = _insertCommand.CreateParameter();
                _flagsParam.ParameterName = "@flags";
                _insertCommand.Parameters.Add(_flagsParam);

                return true;
            }


            public void DeInitInsert()
            {
                try
                {
                    // Any exception from Dispose is caught and ignored. The parameter fields keep
                    // pointing at this command's parameters until InitInsert runs again.
                    _insertCommand.Dispose();
                }
                catch
                {
                    ;
                }

            }

            public bool InsertInDB(DBItem item)
            {
                try
                {
                    _idParam.Value = item.Hash;
                    // ModDate is stored as a UTC Windows file time, a count of 100-nanosecond
                    // intervals, which the TEXT column keeps as the text of that number. A date
                    // before the file-time epoch throws, and the insert returns false.
                    _dateParam.Value = item.ModDate.ToFileTimeUtc();
                    _sizeParam.Value = item.Size;
                    _pathParam.Value = item.Path;
                    _flagsParam.Value = item.Flags;

                    _insertCommand.ExecuteNonQuery();

                }
                catch (Exception ex)
                {
Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ActionFailed);
Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ActionFailed);
                    return false;
                }

                return true;
            }

            /// <summary>
            /// One BackupSnapshot row. Hash is the primary key, and InsertInDB copies each field
            /// into the matching column.
            /// </summary>
            public struct DBItem
            {
                public String Hash;
                public DateTime ModDate;
                public UInt64 Size;
                public String Path;
                public Int64 Flags;
            }

        }
    }
