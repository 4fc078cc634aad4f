using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Data.SQLite;
using System.Threading;
using Dalvonia.BackupManager;
using LanreNor;
using Platforms;
using Dalvonia.CommonTypes;
using System.Linq;

namespace Dalvonia.Versioning
{
    /// <summary>
    /// Implements the versioning manager using SQLite
    /// </summary>
    public class DBVersioningManager : VersioningManager
    {
        
        #region private declarations
        private static string s_sSnapshotTableName = "BackupSnapshot";

        private BackgroundWorker BackgroundSerializeDeserialize;

        private ManualResetEvent m_evtStopRequested = new ManualResetEvent(false);
        private ManualResetEvent m_evtProcessingCompleted = new ManualResetEvent(false);    

        public Boolean m_bIsOK;

        private SQLiteConnection    m_dbConn;
        private static object myLock = new object();

        private enum ProcessingType
        {
            PROCESS_SERIALIZE,
            PROCESS_DESERIALIZE
        }

        private struct WorkerData
        {
            public string m_DBFileName;
            public ProcessingType m_type;
        }
        #endregion

        private List<ulong> m_dicDeletedHashes = new List<ulong>();

        public override event VersioningManager.LoadCounterDelegate LoadCounterEvent;

        #region public APIs

        /// <summary>
        /// Deletes rows whose moddate falls in the inclusive range; bounds are FILETIME tick
        /// values.
        /// </summary>
        public static void RemoveDisasterFiles(string DBFile, long dateStart, long dateEnd)
        {
            SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
            connString.Add("Data Source", DBFile);
            try
            {
                SQLiteConnection dbConn = new SQLiteConnection(connString.ConnectionString);
                dbConn.Open();

                string sSQL = String.Format("DELETE FROM {0} where moddate >= {1} AND moddate <= {2};", s_sSnapshotTableName, dateStart, dateEnd);
                SQLiteCommand command = new SQLiteCommand(sSQL, dbConn);
                command.ExecuteNonQuery();

                Settings.GetInstance().QuickFixDisaster();
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DBVersioningManager Exception ::: " + e.Message, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
            }
        }

        public DBVersioningManager(string DBFile, bool DBCreated)
        {

            // The flag is set when the file does not yet exist, before opening creates it.
            if(!File.Exists(DBFile))
                this.bIsDBFileExists = true;

            SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
            connString.Add("Data Source", DBFile);
            try
            {
                m_dbConn = new SQLiteConnection(connString.ConnectionString);
                m_dbConn.Open();


                // DBCreated false means the table is created; true means an existing table is
                // upgraded with any missing column.
                if (!DBCreated)
                    m_bIsOK = CreateSnapshotsTable(s_sSnapshotTableName);
                else
                {
                    m_bIsOK = CheckTable(s_sSnapshotTableName);
                }
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DBVersioningManager Exception ::: " + e.Message,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                m_bIsOK = false;
            }
        }

        /// <summary>
        /// The finalizer may run on the finalizer thread after the connection was already closed by
        /// vTerminateDBVersioningManager.
        /// </summary>
        ~DBVersioningManager()
        {
            try
            {
                lock (m_dicBackedUpSnapshotPrev)
                {   
                    m_dicBackedUpSnapshotPrev.Clear();
                    Debug.Print("~DBVersioningManager destructor. Clear m_dicBackedUpSnapshotPrev dictionary");
                }

                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Clear();
                }

                if (m_dbConn != null)
                    m_dbConn.Close();
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + e.Message, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + e.Message, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
            }
        }

        public override void vTerminateDBVersioningManager()
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- Terminating theDBVersioningManager", JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);

            try
            {
                lock (m_dicBackedUpSnapshotPrev)
                {
                    m_dicBackedUpSnapshotPrev.Clear();
                    Debug.Print("DBVersioningManager::vTerminateDBVersioningManager. Clear m_dicBackedUpSnapshotPrev dictionary");
                }

                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords.Clear();
                }
                m_dbConn.Close();
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~vTerminateDBVersioningManager Exception ::: " + e.Message, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
            }
        }

        public override void ForceUpdateManualWatchEntry(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || DicManuallyWatchedFiles == null)
                return;            
            try
            {
                if (DicManuallyWatchedFiles.ContainsKey(filePath.ToLower()))
                {
                    DicManuallyWatchedFiles[filePath.ToLower()] = DateTime.Now;
                }
            }
            catch (Exception)
            {
            }    
        }

        public override Boolean AddItem(string sFullItemPath, DateTime ModDate, Int64 ulItemSize, UInt64 fileFlags)
        {
            lock (myLock)
            {
                if (m_dbConn == null)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager::AddItem => Invalid sqlite connection", JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.FILE_MODIFY);
                    return false;
                }

                CoreStaticMembers.ologger.LogToFile("Adding item to DB: " + sFullItemPath);
                UInt64 hash = HashGenerator.sComputeHashForString(sFullItemPath);

                VersioningInfo vInfo = new VersioningInfo();
                string sSQL = "";
                bool bExisted = false;
                // A cache hit means a row exists, so only the changing columns are updated and
                // ItemPath is left as stored.
                if (m_dicCachedDBRecords.TryGetValue(hash, out vInfo))
                {
                    Debug.Print("\t\t\t ** Into Dalvonia.Versioning.DBVersioningManager.AddItem  for file {0}   ====> Such file already found in Cache ", sFullItemPath);

                    vInfo.m_ModDate = ModDate;
                    vInfo.m_llSize = ulItemSize;
                    vInfo.m_flags = fileFlags;
                    bExisted = true;
                    sSQL = String.Format("UPDATE {0} SET moddate = @moddate, size = @size, flags = @flags, backupdate = @backupdate where hash = @hash", s_sSnapshotTableName);
                }
                else
                {
                    Debug.Print("\t\t\t ** Into Dalvonia.Versioning.DBVersioningManager.AddItem  for file {0}   ====> file NOT found in Cache ", sFullItemPath);
                    vInfo = new VersioningInfo();
                    // "insert or replace" relies on hash being the primary key; values are
                    // positional, so the column order must match the CREATE TABLE statement.
                    sSQL = String.Format("insert or replace into {0} values(@hash,@moddate,@size ,@ItemPath, @flags, @backupdate)", s_sSnapshotTableName);
                }
                Debug.Print("\t\t\t ** Into Dalvonia.Versioning.DBVersioningManager.AddItem  for file {0}   ====> 1 ", sFullItemPath);
                vInfo.m_ModDate = ModDate;
                vInfo.m_llSize = ulItemSize;
                vInfo.m_flags = fileFlags;

                Debug.Print("\t\t\t ** Into Dalvonia.Versioning.DBVersioningManager.AddItem  for file {0}   ====> 2 ", sFullItemPath);

                // The cache is updated before the database write, so a failed write still leaves
                // the new values in the cache.
                lock (m_dicCachedDBRecords)
                {
                    m_dicCachedDBRecords[hash] = vInfo;
                }

                SQLiteTransaction transaction = null;
                Debug.Print("\t\t\t ** Into Dalvonia.Versioning.DBVersioningManager.AddItem  for file {0}   ====> 3 ", sFullItemPath);
                try
                {
                    using (SQLiteCommand command = m_dbConn.CreateCommand())
                    {
                        transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                        command.Connection = m_dbConn;
                        command.Transaction = transaction;

                        command.CommandText = sSQL;

                        command.Parameters.AddWithValue("@hash", hash.ToString());
                        // Dates are stored as FILETIME ticks in UTC and read back with
                        // DateTime.FromFileTimeUtc.
                        command.Parameters.AddWithValue("@moddate", ModDate.ToFileTimeUtc());
                        command.Parameters.AddWithValue("@backupdate", DateTime.Now.ToFileTimeUtc());
                        command.Parameters.AddWithValue("@size", ulItemSize);
                        // ItemPath is bound only for the insert, because the UPDATE statement has
                        // no @ItemPath placeholder.
                        if (!bExisted) command.Parameters.AddWithValue("@ItemPath", sFullItemPath);
                        command.Parameters.AddWithValue("@flags", fileFlags);
                        Debug.Print("\t\t\t ** Into Dalvonia.Versioning.DBVersioningManager.AddItem  for file {0}   ====> 3 \n\t Executing Command {1}", sFullItemPath, sSQL);
                        command.ExecuteNonQuery();


                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            #region Update file overlay icon
                            try
                            {
                                FileFlags flags = new FileFlags(fileFlags);
                                if (flags.IsColdStorage)
                                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                                else
                                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                                if (CoreStaticMembers.oShellNotifyHandler != null)
                                    CoreStaticMembers.oShellNotifyHandler.vAddItem(System.IO.Directory.GetParent(sFullItemPath).FullName, false);
                            }
                            catch
                            {
                                /// skip it,, not important at all
                            }
                            #endregion
                        }

                        // The commit follows the overlay update, so an overlay failure, which is
                        // swallowed, never blocks the commit.
                        transaction.Commit();
                    }
                    return true;
                }

                catch (SQLiteException e)
                {
                    transaction.Rollback();
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem SQLite Exception ::: " + e.Message, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);                    
                    return false;
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + e.Message, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);                    
                    return false;
                }
                catch
                {
                    CoreStaticMembers.ologger.LogException("AddItem :: NATIVE EXCEPTION ON SQLITE COMMAND");
                    return false;
                }
                finally
                {
                    Debug.Print("\t\t\t ** Into Dalvonia.Versioning.DBVersioningManager.AddItem  for file {0}   ====> Finally ", sFullItemPath);
                    // The manual-watch key is the exact path here, while
                    // ForceUpdateManualWatchEntry looks it up in lower case.
                    if (DicManuallyWatchedFiles.ContainsKey(sFullItemPath))
                    {
                        DicManuallyWatchedFiles[sFullItemPath] = DateTime.Now;
                    }
                }
            }//--------  End of Lock
        }//---------- End of AddItem

        public Boolean IsBackedup(string sFullItemPath)
        {
            UInt64 hash;

            hash = HashGenerator.sComputeHashForString(sFullItemPath);

            VersioningInfo vInfo = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(hash, out vInfo))
            {
                return (vInfo != null);
            }
            else
                return false;
        }

        public override Boolean IsBackupNeeded(string sFullItemPath)
        {
            FileInfo oItemInfo = new FileInfo(sFullItemPath);
            UInt64 hash = HashGenerator.sComputeHashForString(sFullItemPath);
            bool bForcedBlockLevel = Settings.GetInstance().GetForcedBlockLevelExts().Contains(oItemInfo.Extension);

            //Apply special intervals for  media and document files 
            if (this.DicSpecialRulesExetinsions.ContainsKey(oItemInfo.Extension) | bForcedBlockLevel)
            {
                try
                {
                    if (!this.DicManuallyWatchedFiles.ContainsKey(oItemInfo.FullName))
                        this.DicManuallyWatchedFiles.Add(oItemInfo.FullName, DateTime.MinValue);
                }
                catch (Exception)
                {
                }
            }

            VersioningInfo vInfo = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(hash, out vInfo))
            {
                // A file needs backup when either its UTC write time or its length differs from
                // the cached record.
                if (oItemInfo.LastWriteTimeUtc != vInfo.m_ModDate || oItemInfo.Length != vInfo.m_llSize)
                {
                    this.nModifedFilesCount++;

                    // Set icon overlay status
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                        CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oItemInfo.FullName, IconOverLyStatus.OLS_BACKEDUP_MODIFIED);

                    if (!bBackupManuallyWatchedFile(oItemInfo))
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", oItemInfo.FullName));
                        return false;
                    }
                    return true;
                }
                else
                {
                    //Lets update the status
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        #region Update file overlay icon
                        try
                        {
                            FileFlags flags = new FileFlags(vInfo.m_flags);
                            if (flags.IsColdStorage)
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            else
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            if (CoreStaticMembers.oShellNotifyHandler != null)
                                CoreStaticMembers.oShellNotifyHandler.vAddItem(System.IO.Directory.GetParent(sFullItemPath).FullName, false);
                        }
                        catch
                        {
                            /// skip it,, not important at all
                        }
                        #endregion
                    }
                    return false;
                }
            }
            else
            {
                this.nCreatedFilesCount++;

                // Set icon overlay status
                if ((CoreStaticMembers.oIconOverlayhandler != null) && (CoreStaticMembers.oShellNotifyHandler != null))
                {
                    CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oItemInfo.FullName, IconOverLyStatus.OLS_NOTBACKEDUP);
                    CoreStaticMembers.oShellNotifyHandler.vAddItem(Directory.GetParent(oItemInfo.FullName).FullName , false);
                }

                if (!bBackupManuallyWatchedFile(oItemInfo))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", oItemInfo.FullName));
                    return false;
                }

                return true;
            }
        }//---------- End of IsBackupNeeded

        public override Boolean IsBackupNeeded(ref FileInfo fi)
        {
            // Compares only against the cache and updates counters, without touching overlays or
            // manual-watch state.
            UInt64 hash;

            hash = HashGenerator.sComputeHashForString(fi.FullName);

            VersioningInfo vInfo = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(hash, out vInfo))
            {
                if (fi.LastWriteTimeUtc != vInfo.m_ModDate || fi.Length != vInfo.m_llSize)
                {
                    this.nModifedFilesCount++;
                    return true;
                }
                else
                    return false;
            }
            else
            {
                this.nCreatedFilesCount++;
                return true;
            }
        }//---------- End of IsBackupNeeded


        public override void LoadDeletedHashes(string sFileName)
        {
            Debug.Print("DBVersioningManager::LoadDeletedHashes -> Process Deserialize...");


            DateTime dtStart = DateTime.Now;

            Boolean bStopped = false;

            SQLiteTransaction transaction = null;
            SQLiteDataReader reader = null;


            SQLiteCommand command   = m_dbConn.CreateCommand();
            transaction             = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);

            command.Connection      = m_dbConn;
            command.Transaction     = transaction;

            command.CommandText     = String.Format("SELECT hash FROM {0}", "DeletedHashes");

            reader                  = command.ExecuteReader();

            DateTime        LastUIupdate    = DateTime.MinValue;

            while (reader.Read())
            {
                try
                {
                    String hash = reader.GetString(reader.GetOrdinal("hash"));
                    ulong deletedHash = Convert.ToUInt64(reader.GetString(reader.GetOrdinal("hash")));

                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        Debug.Print("DBVersioningManager::LoadDeletedHashes -> Add {0} hash with string hash({1}) to Prev Backup Snaphot dictionary ..", deletedHash , hash);
                        // Build the previous snapshot from all the items there because they will help us in comparing for deleted items
                        m_dicBackedUpSnapshotPrev.Add(deletedHash);
                    }

                    lock (m_dicCachedDBRecords)
                    {
                        // Deleted hashes are collected in a separate list that
                        // FilterCashToDeletedOnly later makes the previous snapshot.
                        m_dicDeletedHashes.Add(deletedHash);
                    }

                    // Progress is raised at most about once a second, and also on the first
                    // record, to keep UI events cheap.
                    if ((LastUIupdate == DateTime.MinValue)
                        || ((DateTime.Now - LastUIupdate).TotalSeconds > 1))
                    {
                        if (LoadCounterEvent != null)
                            LoadCounterEvent.BeginInvoke(m_dicCachedDBRecords.Count, null, null);

                        LastUIupdate = DateTime.Now;
                    }

                    // A stop request is checked after each record, so loading ends promptly
                    // without waiting for the reader to finish.
                    if (m_evtStopRequested.WaitOne(0))
                    {
                        bStopped = true;
                        break;
                    }
                }
                catch (Exception e1)
                {
                    Debug.Print("--- Exception in SerializeDeserialize for a single recorde in result --> \n{0}", e1);
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception (continue loading other DB records ) ::: " + e1.Message, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                }
            }

            transaction.Commit();

            double elapsedTime  = (DateTime.Now - dtStart).TotalMilliseconds;
            CoreStaticMembers.ologger.LogToFile(String.Format("DeletedHashs items loaded in: {0} ms", elapsedTime));

        }

        /// <summary>
        /// Returns the entries of dic1 whose keys also appear in dic2, keeping dic1's values.
        /// </summary>
        private static Dictionary<ulong, VersioningInfo> IntersectByKeys(Dictionary<ulong, VersioningInfo> dic1, Dictionary<ulong, Boolean> dic2)
        {
            Dictionary<ulong, VersioningInfo> results = new Dictionary<ulong, VersioningInfo>();

            foreach (var key in dic1.Keys)
            {
                if (dic2.ContainsKey(key))
                {
                    results[key] = dic1[key];
                }
            }

            return results;
        }

        public override void FilterCashToDeletedOnly()
        {
            // The previous snapshot becomes the same list object as m_dicDeletedHashes, not a
            // copy, so later removals affect both.
            m_dicBackedUpSnapshotPrev = m_dicDeletedHashes;
            Debug.Print("DBVersioningManager::FilterCashToDeletedOnly ... Now PrevSnapshot count is : {0}", m_dicBackedUpSnapshotPrev.Count);
        }//--------- End of FilterCashToDeletedOnly

        /// <summary>
        /// Asynchronously saves the query result into another sqlite db
        /// </summary>
        /// <param name="sFileName">sqlite db file name</param>
        /// <returns></returns>
        public override Boolean SerializeInto(string sFileName)
        {
            try
            {
                BackgroundSerializeDeserialize = new BackgroundWorker();
                BackgroundSerializeDeserialize.DoWork += new DoWorkEventHandler(OnVersioningProcessor_DoWork);
                BackgroundSerializeDeserialize.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnVersioningProcessor_Completed);

                WorkerData wd;
                wd.m_DBFileName = sFileName;
                wd.m_type = ProcessingType.PROCESS_SERIALIZE;

                m_evtProcessingCompleted.Reset();
                BackgroundSerializeDeserialize.RunWorkerAsync(wd);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeInto Exception ::: " + e.Message ,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
            }
            return true;
        }

        /// <summary>
        /// Asynchronously restores from the sqlite snapshot db
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        public override Boolean DeserializeFrom(string sFileName)
        {
            try
            {
                Console.WriteLine("\n\n\n\n\n\n * DBVersioningManager::DeserializeFrom WORK Started \n\n\n\n\n\n");

                BackgroundSerializeDeserialize = new BackgroundWorker();
                // Removing a handler from a new worker has no effect; it never had one.
                BackgroundSerializeDeserialize.DoWork -= new DoWorkEventHandler(OnVersioningProcessor_DoWork);

                BackgroundSerializeDeserialize.DoWork += new DoWorkEventHandler(OnVersioningProcessor_DoWork);
                BackgroundSerializeDeserialize.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnVersioningProcessor_Completed);

                WorkerData wd;
                wd.m_DBFileName = sFileName;
                wd.m_type = ProcessingType.PROCESS_DESERIALIZE;

                m_evtProcessingCompleted.Reset();
                BackgroundSerializeDeserialize.RunWorkerAsync(wd);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DeserializeFrom Exception ::: " + e.Message ,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
            }
            return true;
        }
        //--------- End of DeserializeFrom

        /// <summary>
        /// Checks for the existance of a column in the given sqlite table
        /// </summary>
        /// <param name="columnName">column name to check for existance</param>
        /// <param name="tableName">table to check</param>
        /// <returns>true if the table has this column</returns>
        private Boolean IsColumnExists(string columnName, string tableName)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(m_dbConn);
                string sSQL;
                sSQL = String.Format("select {0} from {1}", columnName, tableName);

                SQLiteCommand command = new SQLiteCommand(sSQL, m_dbConn);
                cmd.CommandText = sSQL;
                SQLiteDataReader r = command.ExecuteReader();

                if (r.Read())
                {
                }
                r.Close();
                return (true);
            }
            catch
            {
                return (false);
            }
        }//---------- End of IsColumnExists

        private Boolean AddColumn(string columnName, string tableName)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(m_dbConn);

                string sSQL;
                sSQL = String.Format("ALTER TABLE {0} ADD COLUMN {1} TEXT DEFAULT '0';", tableName, columnName);

                cmd.CommandText = sSQL;
                int count = cmd.ExecuteNonQuery();
                return true;
            }
            catch (SQLiteException e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddColumn Exception ::: " + e.Message ,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                return false;
            }
        }//---------- End of AddColumn

        /// <summary>
        /// Checks the table for columns after a new version upgrade
        /// </summary>
        /// <param name="sTableName"></param>
        /// <returns>true if all required columns are available</returns>
        private Boolean CheckTable(string sTableName)
        {
            try
            {
                if (!IsColumnExists("backupdate", sTableName))
                {
                    return AddColumn("backupdate", sTableName);
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }//--------- End Of CheckTable

        /// <summary>
        /// Creates the table(s), required by projects to operate
        /// </summary>
        /// <param name="sTableName">Table name</param>
        /// <returns>true if succeeded</returns>
        private Boolean CreateSnapshotsTable(string sTableName)
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable", JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
            SQLiteTransaction transaction = null;
            try
            {
                SQLiteCommand command = m_dbConn.CreateCommand();
                transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                command.Connection = m_dbConn;
                command.Transaction = transaction;

                command.CommandText = String.Format("CREATE TABLE IF NOT EXISTS {0} (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER, backupdate TEXT)", sTableName);

                int count = command.ExecuteNonQuery();

                transaction.Commit();
                return true;
            }
            catch (SQLiteException e)
            {
                transaction.Rollback();
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable SQLite Exception ::: " + e.Message ,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                return false;
            }
        }//---------- End of CreateSnapshotsTable

        private void OnVersioningProcessor_DoWork(object sender, DoWorkEventArgs e)
        {
            // An invariant culture is set so number and date conversions on this worker thread do
            // not depend on user locale.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            BackgroundWorker bw = sender as BackgroundWorker;

            e.Result = SerializeDeserialize(e);
            // The event is also set in the completed handler; setting it here lets waiters
            // continue as soon as the work itself ends.
            m_evtProcessingCompleted.Set();
        }

        /// <summary>
        /// Does the actual seriaization
        /// </summary>
        /// <param name="e"></param>
        private int SerializeDeserialize(DoWorkEventArgs e)
        {
            Console.WriteLine("\n\n\n\n\n\n * DBVersioningManager::SerializeDeserialize WORK STARTED \n\n\n\n\n\n");

            WorkerData                  wd                  = (WorkerData)e.Argument;
            SQLiteDataReader            reader              = null;
            Boolean                     bStopped            = false;
            SQLiteConnectionStringBuilder connString        = new SQLiteConnectionStringBuilder();
            connString.Add("Data Source", wd.m_DBFileName);

            SQLiteTransaction    transaction    = null;
            SQLiteConnection     oTargetConn    = null;
            try
            {
                #region Case Serialize
                switch (wd.m_type)
                {
                    case ProcessingType.PROCESS_SERIALIZE:
                        {

                            Debug.Print("DBVersioningManager::SerializeDeserialize -> Process Serialize...");

                            // The export goes into the named file.
                            oTargetConn                 = new SQLiteConnection(connString.ConnectionString);
                            oTargetConn.Open();

                            SQLiteCommand commandInsert = oTargetConn.CreateCommand();
                            transaction                 = oTargetConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                            commandInsert.Connection    = oTargetConn;
                            commandInsert.Transaction   = transaction;

                            // The INSERT gives all six columns in table order; the parameters are
                            // unnamed, so they bind by position to the "?" placeholders.
                            commandInsert.CommandText   = String.Format("INSERT INTO {0} VALUES(?,?,?,?,?,?)", s_sSnapshotTableName);

                            SQLiteParameter hashParam    = new SQLiteParameter();
                            SQLiteParameter moddateParam = new SQLiteParameter();
                            SQLiteParameter sizeParam    = new SQLiteParameter();
                            SQLiteParameter itemPathParam = new SQLiteParameter();
                            SQLiteParameter flagsParam   = new SQLiteParameter();
                            SQLiteParameter backupdateParam   = new SQLiteParameter();

                            commandInsert.Parameters.Add(hashParam);
                            commandInsert.Parameters.Add(moddateParam);
                            commandInsert.Parameters.Add(sizeParam);
                            commandInsert.Parameters.Add(itemPathParam);
                            commandInsert.Parameters.Add(flagsParam);
                            commandInsert.Parameters.Add(backupdateParam);

                            foreach (var key in m_dicCachedDBRecords.Keys)
                            {
                                VersioningInfo vInfo = m_dicCachedDBRecords[key];

                                hashParam.Value     = key.ToString();
                                moddateParam.Value  = vInfo.m_ModDate.ToFileTimeUtc();
                                itemPathParam.Value = vInfo is VersioningInfoEx ? ((VersioningInfoEx)vInfo).m_sItemFullPath : string.Empty;
                                sizeParam.Value     = vInfo.m_llSize;
                                flagsParam.Value    = vInfo.m_flags;
                                backupdateParam.Value    = DateTime.Now.ToFileTimeUtc();

                                commandInsert.ExecuteNonQuery();

                                if (m_evtStopRequested.WaitOne(0))
                                {
                                    bStopped = true;
                                    break;
                                }
                            }

                            // A stopped export is rolled back so no partial snapshot is left in
                            // the database.
                            if (bStopped)
                                transaction.Rollback();
                            else
                                transaction.Commit();
                        } break;

                    case ProcessingType.PROCESS_DESERIALIZE:
                        {
                            Debug.Print("DBVersioningManager::SerializeDeserialize -> Process Deserialize...");


                            DateTime dtStart = DateTime.Now;

                            SQLiteCommand commandRead = m_dbConn.CreateCommand();
                            transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                            commandRead.Connection = m_dbConn;
                            commandRead.Transaction = transaction;

                            commandRead.CommandText = String.Format("SELECT hash, moddate, size, flags FROM {0}", s_sSnapshotTableName);

                            reader = commandRead.ExecuteReader();

                            VersioningInfo vInfo = null;
                            DateTime LastUIupdate = DateTime.MinValue;

                            while (reader.Read())
                            {
                                try
                                {
                                    vInfo = new VersioningInfo();

                                    UInt64 hash = Convert.ToUInt64(reader.GetString(reader.GetOrdinal("hash")));

                                    // moddate is stored as text and parsed to Int64 FILETIME
                                    // ticks; a malformed row is logged and skipped.
                                    vInfo.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(reader.GetString(reader.GetOrdinal("moddate"))));

                                    vInfo.m_llSize = reader.GetInt64(reader.GetOrdinal("size"));

                                    vInfo.m_flags = (ulong)reader.GetInt64(reader.GetOrdinal("flags"));

                                    lock (m_dicBackedUpSnapshotPrev)
                                    {
                                        Debug.Print("DBVersioningManager::SerializeDeserialize -> Add {0} hash to Prev Backup Snaphot dictionary ..", hash);
                                        // Build the previous snapshot from all the items there because they will help us in comparing for deleted items
                                        m_dicBackedUpSnapshotPrev.Add(hash);
                                    }

                                    lock (m_dicCachedDBRecords)
                                    {
                                        m_dicCachedDBRecords[hash] = vInfo;
                                    }

                                    if ((LastUIupdate == DateTime.MinValue)
                                        || ((DateTime.Now - LastUIupdate).TotalSeconds > 1))
                                    {
                                        if (LoadCounterEvent != null)
                                            LoadCounterEvent.BeginInvoke(m_dicCachedDBRecords.Count, null, null);

                                        LastUIupdate = DateTime.Now;
                                    }

                                    if (m_evtStopRequested.WaitOne(0))
                                    {
                                        bStopped = true;
                                        break;
                                    }
                                    vInfo = null;
                                }
                                catch (Exception e1)
                                {
                                    Debug.Print("--- Exception in SerializeDeserialize for a single recorde in result --> \n{0}", e1);
                                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception (continue loading other DB records ) ::: " + e1.Message, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                                }
                            }

                            // The read-only transaction is committed even when loading stopped
                            // early.
                            transaction.Commit();

                            double elapsedTime = (DateTime.Now - dtStart).TotalMilliseconds;
                            CoreStaticMembers.ologger.LogToFile(String.Format("Database items loaded in: {0} ms", elapsedTime));
                        } break;
                }
                #endregion
            }
            catch (Exception e2)
            {
                Debug.Print("--- Exception in SerializeDeserialize --> \n{0}", e2);
                transaction.Rollback();
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception ::: " + e2.Message + "StackTrace ::: " + e2.StackTrace,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (oTargetConn != null)
                    oTargetConn.Close();
                Console.WriteLine("\n\n\n\n\n\n * DBVersioningManager::SerializeDeserialize WORK FINISHED \n\n\n\n\n\n");

            }
            return 1;
        }

        private void OnVersioningProcessor_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            Console.WriteLine("\n\n\n\n\n\n * DBVersioningManager::DeserializeFrom WORK Finished Asyncronous (OnVersioningProcessor_Completed) \n\n\n\n\n\n");
            if (e.Error != null)
            {

            }
            else if (e.Cancelled)
            {
            }

            // A finished job's late completion must not signal the job started after it.
            if (sender == BackgroundSerializeDeserialize)
                m_evtProcessingCompleted.Set();
        }//-------- End of OnVersioningProcessor_Completed

        #region semi latent calls

        /// <summary>
        /// Blocks until processing signals completion; if no worker was started, this waits
        /// forever.
        /// </summary>
        public override Boolean StopProcessing()
        {
            m_evtStopRequested.Set();
            m_evtProcessingCompleted.WaitOne();

            return true;
        }

        public override void WaitTillProcessingFinish()
        {
            m_evtProcessingCompleted.WaitOne();
        }

        public override List<UInt64> GetPrevSnapshotList()
        {
            return m_dicBackedUpSnapshotPrev;
        }

        public override List<DeletedFile> GetDeletedItems()
        {
            /// This is the key piece of methodology
            #region DeleteInfo
            // While building the Cached Snapshot (m_dicCachedDBRecords) we check whether the items exist or not. The ones which don't are deleted.
            // We make the Previous Backed Up snapshot (m_dicBackedUpSnapshotPrev) from the Cached Snapshot.
            // We therefore pick up difference between items in Previous Backed Up snapshot and the Cached Snapshot  at backup time
            // The result is the list of deleted items.
            #endregion

            Console.WriteLine("GetDeletedItems Entered.");
            Debug.Print("DBVersioningManager::GetDeletedItems Entered. with {0} items in Previous BackedUp Snapshot dictionary", m_dicBackedUpSnapshotPrev.Count);
            List<DeletedFile> ItemsList = new List<DeletedFile>();

            VersioningInfoEx BackedupFileInfo = new VersioningInfoEx();
            // Each key costs one database lookup; missing rows yield a DeletedFile with default
            // fields.
            foreach (ulong key in m_dicBackedUpSnapshotPrev)
            {                
                GetBackupItemByKey(key, out BackedupFileInfo);
                Debug.Print("\t\t Backup Item with Key {0} has Path {1}" ,key , BackedupFileInfo.m_sItemFullPath);
                try
                {
                    ItemsList.Add(new DeletedFile(BackedupFileInfo.m_sItemFullPath  , key.ToString() , BackedupFileInfo.m_llSize ,BackedupFileInfo.m_llSize , "" , 0 , BackedupFileInfo.m_ModDate.ToFileTimeUtc() , BackedupFileInfo.m_flags));
                }
                catch (Exception e)
                {
                    Debug.Print("--- Exception while adding a DeletedFile Object to List of Deleted Items :\n{0}", e);
                }
            }                        
            Debug.Print("DBVersioningManager::GetDeletedItems Left with {0} items in list copied from Prev BackedUp Snapshot", ItemsList.Count);
            return ItemsList;
        }//--------- End of GetDeletedItems

        public override int GetBackupItemByKey(ulong key, out VersioningInfoEx vi)
        {
            Console.WriteLine("GetBackupItemByKey Entered for {0}", key);
            
            SQLiteTransaction transaction = null;
            SQLiteDataReader reader = null;
            vi  = new VersioningInfoEx();

            try
            {
                Debug.Print("GetBackupItemByKey ==> {0}", key);
                SQLiteCommand commandRead = m_dbConn.CreateCommand();
                transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                commandRead.Connection = m_dbConn;
                commandRead.Transaction = transaction;

                // The numeric key is quoted as a string because hash is stored as TEXT.
                commandRead.CommandText = String.Format("SELECT * FROM {0} where hash = \"{1}\";", s_sSnapshotTableName, key);

                reader    = commandRead.ExecuteReader();

                // If no row matches, vi keeps its default values and the method still returns 0.
                while (reader.Read())
                {
                    try
                    {
                        Debug.Print("GetBackupItemByKey Try reading result set of query ==> {0}", commandRead.CommandText);
                        vi.m_sItemFullPath = reader.GetString(reader.GetOrdinal("ItemPath"));
                        Debug.Print("GetBackupItemByKey resulting m_sItemFullPath {0} ", vi.m_sItemFullPath);
                        vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(reader.GetString(reader.GetOrdinal("moddate"))));
                        vi.m_llSize  = reader.GetInt64(reader.GetOrdinal("size"));
                        vi.m_flags   = (ulong)reader.GetInt64(reader.GetOrdinal("flags"));
                    }
                    catch (Exception e1)
                    {
                        Debug.Print("--- Exception in GetBackupItemByKey for a single recorde in result --> \n{0}", e1);
                        CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- GetBackupItemByKey Exception (continue loading other DB records ) ::: " + e1.Message,
                                                                        JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                    }
                }

                transaction.Commit();
                return 0;                
            }
            catch (Exception e)
            {
                Debug.Print("DBVersioningManager::GetBackupItemByKey Outer Exception :\n{0}", e);           
                return -1;
            }
        }

        public int GetBackupItemByKey_Original (ulong key, out VersioningInfoEx vi)
        {
            vi = new VersioningInfoEx();
            try
            {
                Debug.Print("GetBackupItemByKey ==> {0}", key);
                string sSQL = String.Format("SELECT * FROM {0} where hash = \"{1}\";", s_sSnapshotTableName, key);

                SQLiteCommand command = new SQLiteCommand(sSQL, m_dbConn);
                Debug.Print("GetBackupItemByKey Execute query ==> {0}", sSQL);
                SQLiteDataReader r = command.ExecuteReader();

                Debug.Print("GetBackupItemByKey Column with Index 3 is ==> {0}", r.GetName(3));
                while (r.Read())
                {
                    try
                    {
                        Debug.Print("GetBackupItemByKey Try reading result set of query ==> {0}", sSQL);
                        vi.m_sItemFullPath = r.GetString(3);
                        Debug.Print("GetBackupItemByKey resulting m_sItemFullPath {0} ", vi.m_sItemFullPath);
                        vi.m_ModDate  = DateTime.FromFileTimeUtc(Convert.ToInt64(r.GetString(1)));                    
                        vi.m_llSize   = r.GetInt64(2);
                        vi.m_flags    = (ulong) r.GetInt64(4);
                    }
                    catch (Exception e)
                    {
                        Debug.Print("DBVersioningManager::GetBackupItemByKey Exception :\n{0}", e);
                        return -1;                        
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Debug.Print("DBVersioningManager::GetBackupItemByKey Outer Exception :\n{0}", e);
                return -1;                
            }
        }

        public override bool DeleteNonOCRDirectories(List<string> files)
        {
            //no implementation for this call
            return true;
        }

        /// <summary>
        /// Gets a page out of the sanpshot table
        /// </summary>
        /// <param name="page">the start page</param>
        /// <param name="limit">number of records per page</param>
        /// <param name="result"></param>
        /// <returns></returns>
        public override int PagedGet(int page, int limit, out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            // SQLite "limit a,b" takes an offset then a count, so page is a row offset, not a page
            // number.
            string sSQL = String.Format("SELECT * FROM {0} limit {1},{2};", s_sSnapshotTableName, page, limit);

            SQLiteCommand command = new SQLiteCommand(sSQL, m_dbConn);
            SQLiteDataReader r = command.ExecuteReader();

            while (r.Read())
            {
                try
                {
                    VersioningInfoEx vInfo = new VersioningInfoEx();

                    // Columns are read by position: 0 hash, 1 moddate, 2 size, 3 ItemPath, 4
                    // flags, as created by CreateSnapshotsTable.
                    vInfo.m_sItemFullPath = r.GetString(3);
                    vInfo.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(r.GetString(1)));
                    vInfo.m_llSize = r.GetInt64(2);
                    vInfo.m_flags = (ulong)r.GetInt64(4);


                    result[Convert.ToUInt64(r.GetString(0))] = vInfo;
                }
                catch (Exception e)
                {
                    return (-1);
                }
            }

            return (0);
        }//----------- End of PagedGet

        #endregion

        /// <summary>
        /// Checks for deleted Items. Checks if they really exist and were not simply removed from the source.
        /// </summary>
        /// <returns>List of deleted files, empty list if no deleted files found.</returns>
        public override List<DeletedFile> HandleDeletedItems()
        {
            AttachedDrives attachedDrives = new AttachedDrives();
            VolumesPopulator.Instance().LoadVolumes();

            CoreStaticMembers.ologger.LogToFile("VersioningManager ----  HandleDeletedItems ... m_dicBackedUpSnapshotPrev.Count = " + m_dicBackedUpSnapshotPrev.Count, JalteTra.LogActionStatus.sFAILURE, default(JalteTra.LogActionType));

            try
            {
                CoreStaticMembers.ologger.LogToFile("Init delete list");
                List<DeletedFile> del = new List<DeletedFile>();
                VersioningInfoEx vi = new VersioningInfoEx();
                CoreStaticMembers.ologger.LogToFile("Iterate prev snapshot");
                foreach (UInt64 key in m_dicBackedUpSnapshotPrev)
                {
                    try
                    {
                        CoreStaticMembers.ologger.LogToFile("Get backup item for key: " + key);
                        GetBackupItemByKey(key, out vi);

                        CoreStaticMembers.ologger.LogToFile("Backup Item fetched: " + (vi != null ? "True" : "False"));

                        if (!File.Exists(vi.m_sItemFullPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Backed up path does not exist: " + vi.m_sItemFullPath);

                            string volume = Platform.sGetPathRoot(vi.m_sItemFullPath);
                            // If the whole volume is missing (an unplugged drive), the entry is
                            // kept rather than reported as deleted.
                            if (!Directory.Exists(volume))
                            {//skip it if the drive does not exist at all
                                continue;
                            }

                            int result = 0;
                            SQLiteTransaction transaction = null;

                            try
                            {
                                SQLiteCommand command = m_dbConn.CreateCommand();
                                transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                                command.Connection = m_dbConn;
                                command.Transaction = transaction;

                                command.CommandText = String.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName);
                                command.Parameters.AddWithValue("@hash", key.ToString());

                                Debug.Print("DBVersioningManager::HandleDeletedItems==> Now Will Execute : {0}", command.CommandText);

                                result = command.ExecuteNonQuery();
                                transaction.Commit();
                            }
                            catch (SQLiteException e)
                            {
                                transaction.Rollback();
                                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems SQLite Exception ::: " + e.Message + " StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
                                return null;
                            }

                            Debug.Print("DBVersioningManager::HandleDeletedItems --> Delection from DB Result is {0}", result);

                            // Only rows actually removed from the table are reported, so a key
                            // with no stored row yields no DeletedFile.
                            if (result > 0)
                            {
                                // The hash handed back for the server comes from the normalised
                                // path; the cache key removed later is the raw-path hash of
                                // sFilePath.
                                del.Add(new DeletedFile(vi.m_sItemFullPath,
                                                            HashGenerator.sComputeHashForString(FixNetworkPathPath(vi.m_sItemFullPath)).ToString(),
                                                            vi.m_llSize,
                                                            vi.m_llSize,
                                                            "",
                                                            0,
                                                            vi.m_ModDate.ToFileTimeUtc(),
                                                            vi.m_flags));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Exception processing deleted item: " + key, e);
                    }
                }
                Debug.Print("DBVersioningManager::HandleDeletedItems --> deleted items from server list count {0}", del.Count);

                // Removal from the lists happens after the loop because the loop enumerates
                // m_dicBackedUpSnapshotPrev and changing it inside would throw.
                foreach (DeletedFile item in del)
                {
                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        // The keys are hashes of the raw path, as in AddItem, not sPathHash.
                        m_dicBackedUpSnapshotPrev.Remove(HashGenerator.sComputeHashForString(item.sFilePath));
                    }
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(HashGenerator.sComputeHashForString(item.sFilePath));
                    }
                }

                Debug.Print("DBVersioningManager::HandleDeletedItems , Now will return a list of {0} deleted items from Server", del.Count);
                return del;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
                return null;
            }
            finally
            {
                Debug.Print("DBVerioningManager::HandleDeletedItems .. Exit finally,,");
            }
        }//-------- End of  HandleDeletedItems

        public override void HandleRenamedItems(List<RenamedPath> lsRenamedFiles)
        {
            try
            {
                foreach (RenamedPath rp in lsRenamedFiles)
                {
                    // A rename is treated as a folder rename when the new path exists as a
                    // directory.
                    HandleRenamedItems(rp.sOldFilePath, rp.sNewFilePath, Directory.Exists(rp.sNewFilePath));
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);   
            }
        }//------------- End of HandleRenamedItems

        public override void HandleRenamedItems(string sOldPath, string sNewPath, Boolean bFolderRename)
        {
            if (!bFolderRename)
            {
                UInt64 oldHash, newHash;
                oldHash = HashGenerator.sComputeHashForString(sOldPath);
                newHash = HashGenerator.sComputeHashForString(sNewPath);

                VersioningInfo vInfo = new VersioningInfo();

                if (m_dicCachedDBRecords.TryGetValue(oldHash, out vInfo))
                {
                    // The table is updated first; the cache is changed only afterwards, using the
                    // same old and new hashes.
                    vUpdateRenameFileOnDB(oldHash.ToString(), newHash.ToString(), sNewPath);

                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        m_dicBackedUpSnapshotPrev.Remove(oldHash);
                    }

                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(oldHash);
                    }

                    lock (m_dicCachedDBRecords)
                    {
                        // The target name may have been backed up before the rename; its entry
                        // is replaced, as its row is.
                        m_dicCachedDBRecords[newHash] = vInfo;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems : Old File Path does not exists on Serialized Dictionary" + sOldPath, JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);   
                }
            }
            else
            {
                List<ulong> oldKeysList = new List<ulong>();
                Dictionary<ulong, VersioningInfo> newKeyValueList = new Dictionary<ulong, VersioningInfo>(10000);

                Dictionary<ulong, VersioningInfoEx> ManagedPath;

                lock (m_dicCachedDBRecords)
                {
                    // The cache lock is held only while the matching rows are read, not during the
                    // renames.
                    CoreStaticMembers.ologger.LogToFile("Query localDB for files with path prefix: " + sOldPath);
                    this.GetBackedUpDirectoryChildren(sOldPath, out ManagedPath);
                    CoreStaticMembers.ologger.LogToFile("Found " + ManagedPath.Count + " Files");
                }

                foreach (var item in ManagedPath)
                {
                    CoreStaticMembers.ologger.LogToFile("Begin rename process for entry: " + item.Key);

                    ulong oldHash, newHash;
                    VersioningInfoEx vInfo = item.Value;
                    string newPath = string.Empty;
                    CoreStaticMembers.ologger.LogToFile(string.Format("Comapring: {0} to {1}", Directory.GetParent(vInfo.m_sItemFullPath).FullName, sOldPath));
                    // The LIKE prefix match also returns files in deeper subfolders and in sibling
                    // folders sharing the prefix; only direct children of sOldPath are renamed
                    // here.
                    if (Directory.GetParent(vInfo.m_sItemFullPath).FullName == sOldPath)
                    {
                        newPath = System.IO.Path.Combine(sNewPath, System.IO.Path.GetFileName(vInfo.m_sItemFullPath));

                        oldHash = item.Key;
                        newHash = HashGenerator.sComputeHashForString(newPath);

                        vUpdateRenameFileOnDB(oldHash.ToString(), newHash.ToString(), newPath);

                        lock (m_dicBackedUpSnapshotPrev)
                        {
                            m_dicBackedUpSnapshotPrev.Remove(oldHash);
                        }

                        oldKeysList.Add(oldHash);

                        VersioningInfo vRenamedInfo = new VersioningInfo();
                        vRenamedInfo.m_ModDate   = vInfo.m_ModDate;
                        vRenamedInfo.m_llSize    = vInfo.m_llSize;
                        vRenamedInfo.m_flags     = vInfo.m_flags;

                        newKeyValueList.Add(newHash, vRenamedInfo);

                        CoreStaticMembers.ologger.LogToFile(string.Format("renamed entry: {0} --> {1}", item.Key, newPath));
                    }
                }

                // Old keys are all removed before new ones are set, so a new hash that equals
                // another entry's old hash is not removed afterwards.
                foreach (var item in oldKeysList)
                {
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(item);
                    }
                }

                foreach (var item in newKeyValueList.Keys)
                {
                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords[item] = newKeyValueList[item];
                    }
                }
            }
        }//--------------- End of HandleRenamedItems

        public override int GetBackedUpDirectoryChildren(string path, out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            string sSQL = String.Format("SELECT * FROM {0} where ItemPath like @path;", s_sSnapshotTableName);

            SQLiteCommand command = new SQLiteCommand(sSQL, m_dbConn);
            // The pattern is a plain prefix match; "%" and "_" inside the path act as wildcards
            // too.
            command.Parameters.AddWithValue("@path", path + "%");
            SQLiteDataReader r = command.ExecuteReader();

            while (r.Read())
            {
                try
                {
                    VersioningInfoEx vInfo = new VersioningInfoEx();

                    ulong hash = Convert.ToUInt64(r.GetString(0));

                    vInfo.m_sItemFullPath = r.GetString(3);
                    vInfo.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(r.GetString(1)));
                    vInfo.m_llSize = r.GetInt64(2);
                    vInfo.m_flags = (ulong)r.GetInt64(4);


                    result[hash] = vInfo;
                }
                catch (Exception e)
                {
                }
            }

            return (0);
        }//------------- End of GetBackedUpDirectoryChildren (overloaded)

        private void vUpdateRenameFileOnDB(string sOldPathHash, string sNewPathHash, string sNewNamepath)
        {
            SQLiteTransaction transaction = null;
            try
            {
                SQLiteCommand command = m_dbConn.CreateCommand();
                transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                command.Connection = m_dbConn;
                command.Transaction = transaction;

                // "or replace" drops the row of a target name that was backed up before.
                command.CommandText = String.Format("UPDATE OR REPLACE {0} SET ItemPath = @ItemPath , hash = @Newhash  where hash = @hash", s_sSnapshotTableName);
                command.Parameters.AddWithValue("@hash", sOldPathHash);
                command.Parameters.AddWithValue("@ItemPath", sNewNamepath);
                command.Parameters.AddWithValue("@Newhash", sNewPathHash);

                command.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (SQLiteException e)
            {
                transaction.Rollback();
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- vUpdateRenameFileOnDB SQLite Exception ::: " + e.Message + " StackTrace ::: " + e.StackTrace  , JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);   
            }
        }//------------ End of vUpdateRenameFileOnDB

        public override void RemoveMultiItemsHashIds(List<UInt64> ids)
        {
            Boolean transactionStarted = false;
            try
            {
                // Explicit BEGIN/END is used so all deletions share one transaction; END commits
                // whatever ran before a failure.
                SQLiteCommand command = new SQLiteCommand("BEGIN", m_dbConn);
                command.ExecuteNonQuery();
                command.Dispose();
                transactionStarted = true;

                command = new SQLiteCommand(String.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), m_dbConn);

                SQLiteParameter param = command.CreateParameter();
                param.ParameterName = "@hash";
                command.Parameters.Add(param);

                foreach (ulong id in ids)
                {
                    param.Value = id.ToString();
                    command.ExecuteNonQuery();

                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(id);
                    }

                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        m_dicBackedUpSnapshotPrev.Remove(id);
                    }
                }

                command.Dispose();

                command = new SQLiteCommand("END", m_dbConn);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);           
                if (transactionStarted)
                {
                    try
                    {
                        SQLiteCommand cmd = new SQLiteCommand("END", m_dbConn);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                    catch (Exception e1)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + e1.Message + "StackTrace ::: " + e1.StackTrace, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
                    }
                }
            }
        }


        public override bool DeleteNonOCRFiles(List<string> files)
        {
            Boolean transactionStarted = false;
            try
            {
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed deleting non OCR files", e);
                if (transactionStarted)
                {
                    try
                    {
                        SQLiteCommand cmd = new SQLiteCommand("END", m_dbConn);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                    catch (Exception e1)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + e1.Message + "StackTrace ::: " + e1.StackTrace, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
                    }
                }
            }

            return true;
        }

        public override void RemoveMultiItems(List<string> Paths)
        {
            Boolean transactionStarted = false;
            try
            {
                // The connection is reopened if closed, unlike the other methods, which assume it
                // is open.
                if (m_dbConn != null && m_dbConn.State == System.Data.ConnectionState.Closed)
                    m_dbConn.Open();
                
                SQLiteCommand cmd = new SQLiteCommand("BEGIN", m_dbConn);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                transactionStarted = true;

                string sql = string.Format("DELETE FROM {0} WHERE hash = @hash" , s_sSnapshotTableName);
                SQLiteCommand command = new SQLiteCommand(sql , m_dbConn);

                SQLiteParameter param = command.CreateParameter();
                param.ParameterName = "@hash";
                command.Parameters.Add(param);

                foreach (string path in Paths)
                {
                    // Paths are hashed the same way as in AddItem, so the exact same string form
                    // must be passed.
                    ulong pathhash = HashGenerator.sComputeHashForString(path);
                    param.Value = pathhash.ToString();
                    command.ExecuteNonQuery();

                    lock (m_dicCachedDBRecords)
                    {
                        m_dicCachedDBRecords.Remove(pathhash);
                    }

                    lock (m_dicBackedUpSnapshotPrev)
                    {
                        if(m_dicBackedUpSnapshotPrev.Contains(pathhash))
                            m_dicBackedUpSnapshotPrev.Remove(pathhash);
                    }
                }

                command.Dispose();

                command = new SQLiteCommand("END", m_dbConn);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);  
                if (transactionStarted)
                {
                    try
                    {
                        SQLiteCommand cmd = new SQLiteCommand("END", m_dbConn);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                    catch (Exception e1)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + e1.Message + "StackTrace ::: " + e1.StackTrace, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
                    }
                }
            }
        }

        public override DeletedFile HandleDeletedItems(string sPath, Boolean bRemove)
        {
            DeletedFile oDeletedFile = new DeletedFile();
            UInt64 hash = HashGenerator.sComputeHashForString(sPath);

            VersioningInfo versioningInfo = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(hash, out versioningInfo))
            {
                try {
                    // The non-short-circuit "|" evaluates File.Exists even when bRemove is true;
                    // the row is removed if either holds.
                    if ((!File.Exists(sPath))|(bRemove))
                    {
                        SQLiteTransaction transaction = null;
                        try
                        {
                            SQLiteCommand command = m_dbConn.CreateCommand();
                            transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                            command.Connection = m_dbConn;
                            command.Transaction = transaction;

                            command.CommandText = String.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName);
                            command.Parameters.AddWithValue("@hash", hash.ToString());

                            int result = command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                        catch (SQLiteException e)
                        {
                            transaction.Rollback();
                            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems SQLite Exception ::: " + e.Message + " StackTrace ::: " +e.StackTrace,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                            return null;
                        }

                        // sPathHash is computed from the network-normalised path, not from the raw
                        // path used as the key in the local table and cache.
                        oDeletedFile.sPathHash = HashGenerator.sComputeHashForString(FixNetworkPathPath(sPath)).ToString();
                        // This value is overwritten by the path a few lines below, so sFilePath
                        // ends up holding sPath.
                        oDeletedFile.sFilePath = hash.ToString();
                        oDeletedFile.lFileCost = 0;
                        oDeletedFile.lCompressedSize = versioningInfo.m_llSize;
                        oDeletedFile.lUnCompressedSize = versioningInfo.m_llSize;
                        oDeletedFile.lModificationDate = versioningInfo.m_ModDate.ToFileTimeUtc();
                        oDeletedFile.sFilePath = sPath;
                        oDeletedFile.lFileFLags = versioningInfo.m_flags;

                        lock (m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(hash);
                        }

                        lock (m_dicBackedUpSnapshotPrev)
                        {
                            if(m_dicBackedUpSnapshotPrev.Contains(hash))
                                m_dicBackedUpSnapshotPrev.Remove(hash);
                        }


                        return oDeletedFile;
                    }
                    else
                        return null;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + e.Message + " StackTrace ::: " + e.StackTrace,  JalteTra.LogActionStatus.sFAILURE , JalteTra.LogActionType.ERROR);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }//------------- End of HandleDeletedItems
        
        public override DeletedFile HandleDeletedFolderItems(string sPath, Boolean bRemove)
        {
            Console.WriteLine("HandleDeletedFolderItems...");
            DeletedFile oDeletedFile = new DeletedFile();
            UInt64 hash = HashGenerator.sComputeHashForString(sPath);

            VersioningInfo versioningInfo = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(hash, out versioningInfo))
            {
                try
                {
                    // The non-short-circuit "|" evaluates File.Exists even when bRemove is true;
                    // the row is removed if either holds.
                    if ((!File.Exists(sPath)) | (bRemove))
                    {
                        // The children's keys are read before their rows are deleted, so their
                        // cache entries go with them.
                        Dictionary<ulong, VersioningInfoEx> children;
                        GetBackedUpDirectoryChildren(PathHelper.AddBS(sPath), out children);
                        SQLiteTransaction transaction = null;
                        try
                        {
                            SQLiteCommand command = m_dbConn.CreateCommand();
                            transaction = m_dbConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                            command.Connection = m_dbConn;
                            command.Transaction = transaction;

                            command.CommandText = String.Format("DELETE FROM {0} WHERE ItemPath like @path", s_sSnapshotTableName);
                            // A trailing backslash is added before the wildcard so a folder "C:\a"
                            // does not also match "C:\ab\...".
                            command.Parameters.AddWithValue("@path", PathHelper.AddBS(sPath) + "%");

                            int result = command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                        catch (SQLiteException e)
                        {
                            transaction.Rollback();
                            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems SQLite Exception ::: " + e.Message + " StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
                            return null;
                        }

                        oDeletedFile.sPathHash = HashGenerator.sComputeHashForString(FixNetworkPathPath(sPath)).ToString();
                        // This value is overwritten by the path a few lines below, so sFilePath
                        // ends up holding sPath.
                        oDeletedFile.sFilePath = hash.ToString();
                        oDeletedFile.lFileCost = 0;
                        oDeletedFile.lCompressedSize = versioningInfo.m_llSize;
                        oDeletedFile.lUnCompressedSize = versioningInfo.m_llSize;
                        oDeletedFile.lModificationDate = versioningInfo.m_ModDate.ToFileTimeUtc();
                        oDeletedFile.sFilePath = sPath;
                        oDeletedFile.lFileFLags = versioningInfo.m_flags;

                        lock (m_dicCachedDBRecords)
                        {
                            m_dicCachedDBRecords.Remove(hash);
                            foreach (ulong childHash in children.Keys)
                                m_dicCachedDBRecords.Remove(childHash);
                        }

                        lock (m_dicBackedUpSnapshotPrev)
                        {
                            if (m_dicBackedUpSnapshotPrev.Contains(hash))
                                m_dicBackedUpSnapshotPrev.Remove(hash);
                            foreach (ulong childHash in children.Keys)
                                m_dicBackedUpSnapshotPrev.Remove(childHash);
                        }


                        return oDeletedFile;
                    }
                    else
                        return null;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedFolderItems Exception ::: " + e.Message + "StackTrace ::: " + e.StackTrace, JalteTra.LogActionStatus.sFAILURE, JalteTra.LogActionType.ERROR);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }//------------- End of HandleDeletedFolderItems 


        private string FixNetworkPathPath(string path)
        {
            Debug.Print("FixNetworkPathPath ==> {0}", path);
            // Order matters: UNC "\\" prefixes must become "NETWORK/" before single backslashes
            // are turned into slashes. Example: "\\srv\share\a.txt" becomes
            // "NETWORK/srv/share/a.txt", and "C:\a\b.txt" becomes "C/a/b.txt".
            return path.Replace(@"\\", "NETWORK/").Replace("//", "NETWORK/").Replace(@"\", "/").Replace(":", "");
        }//-------------- End of FixNetworkPathPath

        /// <summary>
        /// Returns true for files not under manual watch; for watched files, true only once the
        /// configured interval has passed since their last UI backup.
        /// </summary>
        public override bool bBackupManuallyWatchedFile(FileInfo oFileInfo)
        {
            if (this.DicManuallyWatchedFiles.ContainsKey(oFileInfo.FullName))
            {
                Boolean bUseHourInterval = false;

                bool found = false;
                BackupInterval itemBackupInterval;
                found = this.DicSpecialRulesExetinsions.TryGetValue(oFileInfo.Extension, out itemBackupInterval);
                if (!found)
                {
                    // Extensions without a special rule default to a 24-hour interval.
                    itemBackupInterval.enumIntervalDesc = IntervalDescription.Hours;
                    itemBackupInterval.nInterval = 24;
                }

                if (itemBackupInterval.enumIntervalDesc == IntervalDescription.Hours)
                        bUseHourInterval = true;

                if (this.DicManuallyWatchedFiles[oFileInfo.FullName] == DateTime.MinValue)//not backed up on UI, so yes backup
                    return true;
                else if ((bUseHourInterval ? (DateTime.Now - this.DicManuallyWatchedFiles[oFileInfo.FullName]).TotalHours : (DateTime.Now - this.DicManuallyWatchedFiles[oFileInfo.FullName]).TotalMinutes) >= itemBackupInterval.nInterval)
                {   //file is backedup for last time on UI 
                    return true;
                }
                else
                    return false;
            }
            else
                return true;
        }
        #endregion

    }//---------- End of class DBVersioningManager

}//--------- End of namespace Dalvonia.Versioning
