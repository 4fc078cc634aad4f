/*
 * Keeps a lasting set of file hashes, each with the time it was recorded, in a SQLite table named
 * Files, and mirrors that set in an in-memory dictionary. Instance() opens the database once,
 * creates the table when the file is new, then loads every row into the dictionary. After that,
 * lookups read only the dictionary, while adds and removals write to both. One static lock guards
 * instance creation and every access method. CalculateHash builds the ulong key from a path and an
 * MD5 string, so callers must build keys the same way when adding, checking and removing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;

namespace Timeline.Online.Classes
{

	/// <summary>
	/// Manages all actions related FailedES.db
	/// </summary>
	internal class FailedElasticDB
	{
		/// <summary>
		/// Created lazily and left null after a failed load, so the next Instance() call tries
		/// again.
		/// </summary>
		private static FailedElasticDB _instance = null;
		private static readonly object _syncLock = new object();
		/// <summary>
		/// Opened in the constructor and kept open for the life of the instance; every command runs
		/// on it.
		/// </summary>
		private SQLiteConnection m_dbConn;

        public bool DBLoaded { get; set; }

		//to store the insertion dates of the failed items according to the key which is the file hash
		private Dictionary<ulong, DateTime> _failedItems = null;


		private FailedElasticDB(string DBFile)
		{
            LogToFile("Creating new FailedElasticDB Instance");
			// setting up the database

            DBLoaded = false;
			// Checked before opening, because opening a SQLite connection creates a missing file;
			// the result decides whether the table has to be created.
			bool dbFileExists = File.Exists(DBFile);

			SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
			connectionStringBuilder.Add("Data Source", DBFile);
            try
            {
                m_dbConn = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                m_dbConn.Open();

                // When the file already existed, CreateTable is skipped by short-circuit, so
                // DBLoaded becomes true without checking that the Files table is present.
                DBLoaded = dbFileExists || CreateTable("Files");

            }
            catch (SQLiteException ex)
            {
                LogException("FailedElasticDB --- FailedElasticDB ctor Exception ::: " + ex.Message, ex);
                DBLoaded = false;
            }
		}

		public static FailedElasticDB Instance()
		{
			// Shared with the access methods, so construction and loading finish before any of
			// them can run.
			lock (_syncLock)
			{
				if (_instance == null)
				{
					_instance = new FailedElasticDB(Dalvonia.Settings.GetInstance()._DalvoniaPaths.FailedESDBPath);
					if (!_instance.DBLoaded)
					{
						// Discarding the failed instance hands the caller null and lets a later
						// call try again.
						_instance = null;
						return _instance;
					}
					// Runs only once, on the first successful creation; from then on the
					// dictionary is the source for IsFileFailed.
					_instance.LoadTable();
				}
			}
			return _instance;
		}

		#region Create Table

		private bool CreateTable(string sTableName)
		{
            LogToFile("FailedElasticDB --- CreateTable");

            try
            {
                SQLiteCommand command = new SQLiteCommand(m_dbConn);
                // The table name is formatted into the SQL text because identifiers cannot be
                // parameters, and IF NOT EXISTS makes a repeat call harmless; hash is the primary
                // key, so there is one row per hash.
                string sqlCommand = string.Format("CREATE TABLE IF NOT EXISTS {0} (hash TEXT PRIMARY KEY, insertdate TEXT)", sTableName);
                command.CommandText = sqlCommand;
                int ret = command.ExecuteNonQuery();
                return true;
            }
            catch (SQLiteException ex)
            {
                LogException("FailedElasticDB --- CreateSnapshotsTable Exception ::: " + ex.Message, ex);
                return false;
            }
		}

		/// <summary>
		/// To load all the data from Database
		/// </summary>
		private void LoadTable()
		{
			SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
			connectionStringBuilder.Add("Data Source", Dalvonia.Settings.GetInstance()._DalvoniaPaths.FailedESDBPath);

			try
			{
				_failedItems = new Dictionary<ulong, DateTime>();
				    //filled from Database
				string sCommand = string.Format("SELECT hash, insertdate FROM Files");
				SQLiteCommand command = new SQLiteCommand(sCommand, m_dbConn);
				SQLiteDataReader reader = command.ExecuteReader();

				// A row that fails to parse is logged and skipped, so one bad row does not stop
				// the rest from loading.
				while (reader.Read())
				{
				    try
				    {
				        ulong hash = Convert.ToUInt64(reader.GetString(reader.GetOrdinal("hash")));
				        // insertdate holds a Windows file time as text, counted in 100-nanosecond
				        // ticks since 1601 UTC, as written by AddItem with ToFileTimeUtc.
				        DateTime insertionDate = DateTime.FromFileTimeUtc(Convert.ToInt64(reader.GetString(reader.GetOrdinal("insertdate"))));
				        _failedItems[hash] = insertionDate;
				    }
				    catch (Exception ex)
				    {
				        LogException("Failed reading item from Failed ES table.", ex);
				    }
				}

			}
			catch (Exception ex)
			{
			    LogException("Failed reading from Failed ES table.", ex);
			}
		}

		#endregion

		#region Logger

		/// <summary>
		/// Static and optional: until SetLogger is called, the log calls do nothing, so it must be
		/// set before the first Instance() call to keep constructor messages.
		/// </summary>
		private static JalteTra.Logger _logger;
        private void LogToFile(string message)
        {
            if (_logger != null)
            {
                _logger.LogToFile(message);
            }
        }
        private void LogException(string message, Exception ex)
        {
            if (_logger != null)
            {
                _logger.LogException(message, ex);
            }
        }
        public static void SetLogger(JalteTra.Logger logger)
        {
            _logger = logger;
        }
		#endregion

		#region Access

        //Add a record to the DB... if the record exists... replace it.
        //Returns true in case of success
		public bool AddItem(ulong hash)
		{
			lock (_syncLock)
			{
				try
				{
					// Memory is updated first; if the SQL write then throws, the hash stays in the
					// dictionary and the method returns false.
					_failedItems[hash] = DateTime.Now; //update _failedItems

					// Add new failed item to Failed ES DB
					string sqlCommand = string.Format("insert or replace into Files values(@hash,@insertdate)");
					SQLiteCommand command = new SQLiteCommand(sqlCommand, m_dbConn);
					command.Parameters.AddWithValue("@hash", hash.ToString());
					command.Parameters.AddWithValue("@insertdate", DateTime.Now.ToFileTimeUtc());
					command.ExecuteNonQuery();
                    return true;
				}
				catch (Exception ex)
				{
					LogException("Failed adding Item to FailedESDB", ex);
				}
				return false;
			}
		}


		/// <summary>
		/// Removes an item from Failed ES DB
		/// </summary>
		/// <param name="hash">The hash to be removed</param>
		public bool TryRemoveItem(ulong hash)
		{
			lock (_syncLock)
			{
				try
				{
                    //don't remove items that are not in Databse
                    if (!IsFileFailed(hash))
                        return true;

                    string sqlCommand = string.Format("DELETE FROM Files WHERE hash = @hash");
					SQLiteCommand command = new SQLiteCommand(sqlCommand, m_dbConn);
					SQLiteParameter oParameter = command.CreateParameter();
					oParameter.ParameterName = "@hash";
					command.Parameters.Add(oParameter);
                    oParameter.Value = hash.ToString();
                    command.ExecuteNonQuery();

                    // Removed from memory only after the delete succeeds, so a failed delete
                    // leaves both copies in place.
                    _failedItems.Remove(hash);
                    return true;
				}
				catch (Exception ex)
				{
					LogException("Failed removing Item from FailedESDB", ex);
				}
                return false;
			}
		}

		#region Check

		public bool IsFileFailed(ulong hash)
		{
			lock (_syncLock)
			{
				try
				{
					// Reads only the in-memory dictionary, never the database.
					return _failedItems.ContainsKey(hash);
				}
				catch (Exception ex)
				{
					LogException("Failed checking for failed hash: " + hash,ex);
				}
					return false;
			}
		}

		#endregion

		#endregion

		#region Helpers

        public static ulong CalculateHash(string path, string MD5)
        {
			// For example, path /data/a.txt and MD5 abc give the string /data/a.txt_abc, which is
			// then hashed to the ulong key.
			string fileIdentyfier = string.Format("{0}_{1}", path, MD5);
			return Dalvonia.HashGenerator.sComputeHashForString(fileIdentyfier, false);
		}
		#endregion

	}
}
