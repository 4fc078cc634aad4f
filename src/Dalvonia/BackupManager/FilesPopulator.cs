/*
 * Runs a backup scan on a BackgroundWorker. Start resets the cancel flags that SearchDir and
 * RenamedFilesDetector share statically, clears the last successful scan time and starts the
 * worker. The worker first deletes cache files whose callback path no search directory includes,
 * then searches each search directory whose drive is connected. A static ManualResetEvent is set
 * when any search starts, or at the end if none did, so other threads can wait for scanning to
 * begin. On success the completion handler records the count, raises PopulatorCompletedEvent,
 * saves the scan time and writes the backup list to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using Dalvonia.DataXMlHandler;
using zFile = System.IO.File;
using zDir = System.IO.Directory;
using zPath = System.IO.Path;
using zFileInfo = System.IO.FileInfo;
using zDirectoryInfo = System.IO.DirectoryInfo;
using System.IO;
using Dalvonia.CommonTypes;
using System.Xml;
using System.Globalization;
using System.Threading;
using LanreNor;
using CS = Dalvonia.CommonTypes.CoreStaticMembers;

namespace Dalvonia.BackupManager
{
    class FilesPopulator
    {
        private BackgroundWorker BackgroundPopulateBackupList;
        private BackupList m_backupList;
        /// <summary>
        /// Static, so all instances share one start signal and the property setter replaces it for
        /// all of them; it starts unsignalled and is never reset here.
        /// </summary>
        private static System.Threading.ManualResetEvent mrePopulaterStart = new ManualResetEvent(false);
        /// <summary>
        /// Volatile because Cancel writes it from a caller's thread while the worker thread reads
        /// it.
        /// </summary>
        private volatile bool bCancelOperation = false;
        private bool bEventSet = false;
        /// <summary>
        /// Set only on successful completion; only the constructor clears it.
        /// </summary>
        public bool bPopulationFinished = false;
        /// <summary>
        /// Filled from the worker result on success; during the scan the running total is kept in
        /// the static DataXMLHandler.nPopulatedCount.
        /// </summary>
        public int nPopulatedCount = 0;
        public DataXMLHandler m_currentIncludeHandler;
        /// <summary>
        /// Starts signalled; nothing in this class resets it or waits on it.
        /// </summary>
        private static System.Threading.ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
        public delegate void PopulatorCompleted(int nPopulationCount);
        public event PopulatorCompleted PopulatorCompletedEvent;
        public ManualResetEvent MrePopulaterStart
        {
            get { return mrePopulaterStart; }
            set { mrePopulaterStart = value; }
        }
        public ManualResetEvent MrePauseEvent
        {
            get { return mrePauseEvent; }
            set { mrePauseEvent = value; }
        }
        public FilesPopulator(DataXMLHandler currentIncludeHandler, BackupList bl)
        {
            this.BackgroundPopulateBackupList = new BackgroundWorker();
            this.BackgroundPopulateBackupList.DoWork += new DoWorkEventHandler(OnBackupListPopulator_DoWork);
            this.BackgroundPopulateBackupList.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnBackupListPopulator_Completed);
            this.m_currentIncludeHandler = currentIncludeHandler;
            this.m_backupList = bl;
            this.bPopulationFinished = false;
        }

        /// <summary>
        /// LastSuccessScan is set to DateTime.MinValue and saved before the worker starts, so a
        /// cancelled or failed scan leaves it there; only successful completion writes a new time.
        /// If the worker is still busy, RunWorkerAsync throws InvalidOperationException, which is
        /// logged and not rethrown.
        /// </summary>
        public void Start(bool bMainScanner)
        {
            try
            {
                Debug.Print("FilesPopulator.Start ==> bMainScanner {0}", bMainScanner);
                bCancelOperation = false;
                SearchDir.bCancle = false;
                RenamedFilesDetector.bCancle = false;
                DataXMLHandler.nPopulatedCount = 0;
                SearchDir.bIsMainScanner = bMainScanner;
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
                BackgroundPopulateBackupList.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                CS.ologger.LogToFile("Failed to start files populator", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Error);
                CS.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Error);
                CS.ologger.LogToFile("Trace: " + ex.StackTrace, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Error);
            }
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        /// <summary>
        /// Only raises flags; the worker and searches stop when they next check them, and the run
        /// then ends in the Cancelled branch of the completion handler.
        /// </summary>
        public void Cancel()
        {
            bCancelOperation = true;
            SearchDir.bCancle = true;
            DataXMLHandler.nPopulatedCount = 0;
            RenamedFilesDetector.bCancle = true;
        }
        
        private void OnBackupListPopulator_DoWork(object sender, DoWorkEventArgs e)
        {
            // An empty culture name gives the invariant culture, so formatting and parsing on this
            // thread do not depend on the machine's locale.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            BackgroundWorker worker = sender as BackgroundWorker;
            e.Result = PopulateBackupList(e);
            // Marking the run cancelled after the work returns sends completion to the Cancelled
            // branch, which skips the successful-scan steps.
            if (bCancelOperation)
                e.Cancel = true;
        }


        private int PopulateBackupList(DoWorkEventArgs e)
        {
          
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            // Resets the started flags so the first search of this run raises the start signal
            // again.
            SearchDir.bEventSent = false;
            this.bEventSet = false;
            CS.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ...", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
            
            Dictionary<string, SearchDir> dicSearchDirs = this.m_currentIncludeHandler.GetSearchDirs();
            Console.WriteLine("BackupManager::PopulateBackupList ==> Search directories for current included handler count : {0}", dicSearchDirs.Count);
            foreach (string sGUID in dicSearchDirs.Keys)
            {
                Console.WriteLine("\t * {0} having Root Dir {1} ", sGUID, dicSearchDirs[sGUID].m_sRootDirectory);
            }
             
            // Keys are callback paths read from cached XML files; values are the cache file paths.
            Dictionary<string, string> lstCachedFile = lstScanBackupCacheDir();
            CS.ologger.LogToFile("FilesPopulator ----  lstCachedFile Count ..." + lstCachedFile.Count , JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
            foreach (string sKey in lstCachedFile.Keys)
            {
                bool bIsIncluded = false;
                foreach (SearchDir oDir in dicSearchDirs.Values)
                {


                    // The handler only sets the start signal and a flag, so attaching it more than
                    // once has the same effect as once.
                    oDir.eventSearchStarted += new SearchDir.delegateSearchStarting(dir_eventSearchStarted);
                    if (oDir.bCheckForIncludeCacheFiles(sKey))
                    {
                        bIsIncluded = true;

                    }
                }

                // Only the main scanner deletes cache entries that no search directory includes;
                // otherwise they are left in place.
                if (!bIsIncluded && SearchDir.bIsMainScanner)
                {
                    try
                    {
                        File.Delete(lstCachedFile[sKey]);
                        string path = Path.GetDirectoryName(lstCachedFile[sKey]);
                        // Also removes the companion file with the same name minus its extension:
                        // for X\abc.gsxml this deletes X\abc. A failure is logged and the loop
                        // moves on.
                        File.Delete(path + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(lstCachedFile[sKey]));
                        CS.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... DELETE FILE FROM CACHE WHICH DOES NOT INCLUDED ON ANY OF SEARCH DIRECTORIES ;;; " + sKey, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
                    }
                    catch (Exception ex)
                    {
                        CS.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... CANNOT DELETE FILE FROM CACHE WHICH DOES NOT INCLUDED ON ANY IF SEARCH DIRECTORIES ;;; " + sKey + "Ex Message :::" + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);

                    }

                }

            }
            CS.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... SeachDirecotries Count " + dicSearchDirs.Values.Count.ToString(), JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
            Platforms.VolumesPopulator.Instance().LoadVolumes();
            foreach (SearchDir dir in dicSearchDirs.Values)
            {
                
                dir.eventSearchStarted += new SearchDir.delegateSearchStarting(dir_eventSearchStarted);
                CS.ologger.LogToFile("FilesPopulator  ..... TRY  Get Direcotry Root for :  + " + dir.m_sRootDirectory,
                   JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Error);
                string sDrive = Platforms.Platform.sGetPathRoot(dir.m_sRootDirectory);
                CS.ologger.LogToFile("FilesPopulator  ..... SUCCESS  Get Direcotry Root for :  + " + dir.m_sRootDirectory,
                   JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Error);
                
                
                LanreNor.AttachedDrives  objAttachedDrive = new LanreNor.AttachedDrives();
                bool bcheckUSBType, bIsConnect;
                // Only bIsConnect is used here: a search directory whose drive is reported as not
                // connected is skipped.
                objAttachedDrive.bShouldDeletedOrScanFromUSB(sDrive, DataXMLGenerator.GetVolumeID(sDrive), out bcheckUSBType, out bIsConnect);
                if (!bIsConnect)
                {
                    CS.ologger.LogToFile("FilesPopulator  ..... Should not Scan the Disk  :::  " + sDrive + "Current Include Dir ::: " + dir.m_sRootDirectory,
                   JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Error);
                    continue;
                }
                
                // Directories are searched one after another on this worker thread, and the shared
                // static count grows with each.
                dir.StartSearching(false);
                Debug.Print("\n\n* FilesPopulator  ..... Finished traversing Dir : {0} . Total population so far : {1}\n\n\n\n", dir.m_sRootDirectory, DataXMLHandler.nPopulatedCount);

            }
            // If no search raised its start event, for example because every drive was skipped,
            // the signal is set here so threads waiting on it are released.
            if(!bEventSet)
            mrePopulaterStart.Set();
            Debug.Print("\n\n\n\n\n* FilesPopulator  ..... Finished traversing ALL DATA . Total population : {0}\n\n\n\n\n\n\n", DataXMLHandler.nPopulatedCount);
            return DataXMLHandler.nPopulatedCount;
        }

        void dir_eventSearchStarted()
        {
            mrePopulaterStart.Set();
            bEventSet = true;
            
        }

        /// <summary>
        /// Returns an empty map unless all three cache folders exist. Files are read from the
        /// backup cache, thumbnail and dedup folders in that order. Dictionary.Add throws on a
        /// repeated key and the exception is ignored, so when two files give the same callback path
        /// the first one found is kept. Files whose XML cannot be read all give the same empty key,
        /// so only the first of them is kept.
        /// </summary>
        private Dictionary<string, string> lstScanBackupCacheDir()
        {
          Dictionary<string, string> lstResult = new Dictionary<string, string>();
          Settings oSettings = Settings.GetInstance();
              
                DirectoryInfo diBackupCache = new DirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
                DirectoryInfo diDebub = new DirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
                DirectoryInfo diThumbs = new DirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);

                if (diThumbs.Exists == false || diDebub.Exists == false || diBackupCache.Exists==false)
                    return lstResult;

                FileInfo[] fiArrBackupFiles = diBackupCache.GetFiles(GlobalDefs.STAR_DOT_GSXML);
                foreach (FileInfo fiItem in fiArrBackupFiles)
                {
                    try
                    {
                        lstResult.Add(vExtractFileNameFromGSXML(fiItem.FullName), fiItem.FullName);
                    }
                    catch
                    {
                    }
                }
                fiArrBackupFiles = diThumbs.GetFiles(GlobalDefs.STAR_DOT_GSXML);
                foreach (FileInfo fiItem in fiArrBackupFiles)
                {
                    try
                    {
                        lstResult.Add(vExtractFileNameFromGSXML(fiItem.FullName), fiItem.FullName);
                    }
                    catch
                    {
                    }
                }
                
                   fiArrBackupFiles = diDebub.GetFiles(GlobalDefs.STAR_DOT_GSXML);
                foreach (FileInfo fiItem in fiArrBackupFiles)
                {
                    try
                    {
                        lstResult.Add(vExtractFileNameFromGSXML(fiItem.FullName), fiItem.FullName);
                    }
                    catch
                    {
                    }
                }
              return lstResult;   
        }
        /// <summary>
        /// Reads the CallbackPath element under OnlineApi/GSXml. A load failure and a missing node,
        /// where SelectSingleNode returns null, both end in the catch and return an empty string.
        /// </summary>
        private string vExtractFileNameFromGSXML(string sSourceGSXMLFilePath)
        {
            XmlDocument doc=new XmlDocument();
            try
            {
                doc.Load(sSourceGSXMLFilePath);
                return doc.SelectSingleNode("OnlineApi/GSXml/CallbackPath").InnerText;
            }
            catch (Exception )
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Runs after the worker ends, whether it failed, was cancelled or succeeded. Only success
        /// sets bPopulationFinished, updates LastSuccessScan and writes the backup list; errors are
        /// logged and cancellation is only printed.
        /// </summary>
        private void OnBackupListPopulator_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            Debug.Print("\n\n* FilesPopulator.OnBackupListPopulator_Completed");
            
            try
            {
                if (e.Error != null)
                {
                    Debug.Print("\tFilesPopulator.OnBackupListPopulator_Completed ... Error : {0}", e.Error.Message);
                    if (CS.ologger != null)
                        CS.ologger.LogToFile("FilesPopulator ----  OnBackupListPopulator_Completed ... Error : " + e.Error.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
                }

                else if (e.Cancelled)
                {
                    Debug.Print("\tFilesPopulator.OnBackupListPopulator_Completed ... Cancelled");

                }

                else
                {
                    try
                    {
                        bPopulationFinished = true;
                        nPopulatedCount = Convert.ToInt32(e.Result);
                        Debug.Print("\tFilesPopulator.OnBackupListPopulator_Completed ... Populated Successfully . Count {0} ", nPopulatedCount);
                        if (CS.oVersioningManager != null)
                        {
                            if (CS.ologger != null)
                                CS.ologger.LogToFile("**************** Populated  **************** ::: " + nPopulatedCount, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
                            if (CS.ologger != null)
                                CS.ologger.LogToFile("**************** Created Files   **************** ::: " + CS.oVersioningManager.nCreatedFilesCount, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
                            if (CS.ologger != null)
                                CS.ologger.LogToFile("**************** Modified Files   **************** ::: " + CS.oVersioningManager.nModifedFilesCount, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
                        }
                        if (PopulatorCompletedEvent != null)
                        {
                            // BeginInvoke runs the subscriber on a thread-pool thread, so this
                            // handler does not wait for it.
                            PopulatorCompletedEvent.BeginInvoke(nPopulatedCount, null, null);
                        }
                        else
                        {
                            Debug.Print("--- DO NOT trigger populator completed event in BackupManager. as it wasn't set");
                        }
                        Debug.Print("\tFilesPopulator.OnBackupListPopulator_Completed ... Set Last Success Scan to  {0} ", DateTime.UtcNow);
                        Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.UtcNow;
                        Settings.GetInstance().SaveConfig();
                        // Runs after the scan time is saved; an exception from any of these
                        // success steps is logged by the inner catch.
                        m_backupList.DumpToDisk();

                    }
                    catch (Exception ex)
                    {
                        if (CS.ologger != null)
                            CS.ologger.LogException(ex.Message, ex);

                    }

                }
            }
            catch (Exception ex)
            {
                Debug.Print("--- Exception in FilesPopulator.OnBackupListPopulator_Completed ... {0} ", ex);
            }
        }
    }

    internal class PreviousJobRecovery
    {
        /// <summary>
        /// Deletes every file in the dedup temp folder that matches STAR_DOT_UNDERSCORE_GSXML and
        /// returns all the paths found, including the deleted ones; a file that cannot be deleted
        /// is only printed. Both out arrays get the same length but keep default values. If the
        /// folder cannot be listed, the result is null.
        /// </summary>
        public string[] sArrCheckForPendingCheckDeDupGSXML(out string[] sArrFilesNames, out DalvoniaErrorCodes[] enumArrErrorCodes)
        {
            string[] sArrDeDupFiles = null;
            sArrFilesNames = null;
            enumArrErrorCodes = null;
            try
            {
                Debug.Print("sArrCheckForPendingCheckDeDupGSXML Get List of files in sArrCheckForPendingCheckDeDupGSXML");
                sArrDeDupFiles = Directory.GetFiles(CS.oSettings.DeDupTempFolderPath, GlobalDefs.STAR_DOT_UNDERSCORE_GSXML);
                sArrFilesNames = new string[sArrDeDupFiles.Length];
                enumArrErrorCodes = new DalvoniaErrorCodes[sArrDeDupFiles.Length];
                for (int i = 0; i < sArrDeDupFiles.Length; i++)
                {
                    try
                    {
                        File.Delete(sArrDeDupFiles[i]);
                    }
                    catch (Exception ex)
                    {
                        Debug.Print("--- Exception While deleting Debup file <{0}> from Old aborted Job .\n--- {1}", sArrDeDupFiles[i], ex);
                    }
                }
                return sArrDeDupFiles;
            }
            catch (Exception ex)
            {
                Debug.Print("--- Exception While enumerating Debup files : {0} remained form old aborted job. \n--{1}", sArrFilesNames == null ? 0 : sArrFilesNames.Length, ex);
                return sArrDeDupFiles;
            }
        }
    }
}
