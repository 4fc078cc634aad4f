/*
 * Walks a directory tree from a root path and filters each file by scan-option exclusions, the
 * hidden-file setting and the extension include and exclude tables. Files that pass go to the
 * shared BackupList when the versioning manager says a backup is needed. Callers fill the
 * extension tables and set oScanOption before calling StartSearching or
 * bCheckForIncludeCacheFiles, because IsExcluded reads oScanOption for every path. Cancellation,
 * the one-shot started notification and the main-scanner flag are static, so every instance shares
 * them. Outside search-only mode, each file that passes the filters also bumps
 * DataXMLHandler.nPopulatedCount and is passed to the versioning manager's ConsumeItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using static Dalvonia.Scanner;
using System.Data.SQLite;
using System.Data.Common;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
namespace Dalvonia.DataXMlHandler
{
    // purpose of this class is to search recursively
    // for files starting from root path
    internal class SearchDir
    {
        /// <summary>
        /// Signature of eventSearchStarted. The event is raised only while the static bEventSent is
        /// false, and this class sets that flag to true after the first raise.
        /// </summary>
        public delegate void delegateSearchStarting();
        /// <summary>
        /// Root of the walk. An existing directory is stored after Platforms.Platform.AppendBS. The
        /// same string is the prefix that bCheckForIncludeCacheFiles tests against.
        /// </summary>
        public string m_sRootDirectory;
        public event delegateSearchStarting eventSearchStarted;
        /// <summary>
        /// When true, IsExtensionIncluded accepts every extension even if an include list was
        /// loaded; the exclude table still applies.
        /// </summary>
        public bool isBackupAndOCR = false;
        /// <summary>
        /// Keys are compared with the extension string exactly as FileInfo.Extension reports it,
        /// such as ".tmp" with its dot. The default comparer is case-sensitive, so ".TMP" is a
        /// different key.
        /// </summary>
        private Dictionary<string, bool> m_excludedExtensions;
        /// <summary>
        /// Same key format as the exclude table. While this table is empty, every extension counts
        /// as included.
        /// </summary>
        private Dictionary<string, bool> m_includedExtensions;
        private Dictionary<string, bool> m_excludedChilds;

        /// <summary>
        /// Static, so once any instance raises eventSearchStarted, no instance raises it again
        /// until the flag is set back to false.
        /// </summary>
        public static bool bEventSent = false;

        /// <summary>
        /// Read only by vThrottle. When it is set, the main scanner skips the per-file sleep during
        /// scanning on machines with eight or more cores.
        /// </summary>
        public static bool bIsMainScanner = false;

        /// <summary>
        /// Static cancel flag, checked between files and directories. The constructor resets it, so
        /// creating any new SearchDir clears a pending cancel for all instances.
        /// </summary>
        public static bool bCancle=false;
        /// <summary>
        /// Must be assigned before any search, because IsExcluded calls IsPathExcluded on it for
        /// every path it checks.
        /// </summary>
        public ScanOptions oScanOption;
        /// <summary>
        /// Receives each file, and in Intelli mode each empty folder, that passes the filters and
        /// needs a backup.
        /// </summary>
        BackupList m_pBackupList;
        /// <summary>
        /// A failure in Directory.Exists is swallowed and treated as "not a directory". A file path
        /// is therefore kept as given, and recursiveSearch handles it in its single-file branch.
        /// </summary>
        public SearchDir(string sDir, BackupList bl)
        {
            bool bExists = false;
            try
            {
                if(Directory.Exists(sDir))
                    bExists  = true;
            }
            catch(Exception ex)
            {
            }
            m_sRootDirectory = bExists ? Platforms.Platform.AppendBS(sDir) : sDir ;
            m_includedExtensions = new Dictionary<string, bool>(12);
            m_excludedExtensions = new Dictionary<string, bool>(12);
            m_excludedChilds = new Dictionary<string, bool>(12);
            m_pBackupList = bl;
            bCancle = false;
        }

        /// <summary>
        /// Splits on ';' and drops empty pieces, so "a;;b" yields two entries. Entries are stored
        /// verbatim, with no trimming or wildcard handling, and only take effect if they equal
        /// FileInfo.Extension exactly. A repeated entry makes Dictionary.Add throw; the exception
        /// is logged as a warning and the rest of the list is still added.
        /// </summary>
        public void AddExcludedExtensions(string semiColSeparatedWilds)
        {
            string[] extensions = semiColSeparatedWilds.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string ext in extensions)
            {
                try 
                {                
    			    m_excludedExtensions.Add(ext, true);
			    } 
			    catch(Exception ex)
			    {
                  CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
			    }
            }
        }

        /// <summary>
        /// Same parsing and duplicate handling as the string overload of AddExcludedExtensions. A
        /// non-empty result switches the walker from accepting all extensions to accepting only
        /// these, unless isBackupAndOCR is set.
        /// </summary>
        public void AddIncludedExtensions(string semiColSeparatedWilds)
        {
            string[] extensions = semiColSeparatedWilds.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string ext in extensions)
            {
                try
                {                
                    if (!string.IsNullOrEmpty(ext))
    			        m_includedExtensions.Add(ext, true);
			    } 
			    catch(Exception ex)
			    {
                  CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
			    }
            }
        }


        /// <summary>
        /// The list is only enumerated, never changed. A duplicate entry is logged and skipped, as
        /// in the string overload.
        /// </summary>
        public void AddExcludedExtensions(ref List<string> extensionList)
        {
            foreach (string ext in extensionList)
            {
                try 
                {                
    			    m_excludedExtensions.Add(ext, true);
			    } 
			    catch(Exception ex)
			    {
                  CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
			    }
            }
        }

        public bool HasIncludedExtensions()
        {
            return m_includedExtensions != null && m_includedExtensions.Count > 0 ;
        }

        /// <summary>
        /// Like the excluded-list overload, except that null or empty entries are dropped before
        /// Add.
        /// </summary>
        public void AddIncludedExtensions(ref List<string> extensionList)
        {
            foreach (string ext in extensionList)
            {
                try 
                {                
                    if (!string.IsNullOrEmpty(ext))
    			        m_includedExtensions.Add(ext, true);
			    } 
			    catch(Exception ex)
			    {
                  CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
			    }
            }
        }

        /// <summary>
        /// A path that is already present makes Add throw; the exception is logged and the call
        /// returns normally.
        /// </summary>
        public void AddExcludedChild(string childFullPath)
        {
            try 
            {                
    		    m_excludedChilds.Add(childFullPath, true);
			} 
			catch(Exception ex)
			{
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedChild Exception :: " + ex.Message, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
			}
        }

        /// <summary>
        /// After clearing, IsExtensionIncluded accepts every extension again.
        /// </summary>
        public void RemoveIncludedExtensions()
        {
            m_includedExtensions.Clear();
        }

        public void RemoveExcludeExtensions()
        {
            m_excludedExtensions.Clear();
        }
        /// <summary>
        /// Decides whether one file, given by full path, lies under this root and passes the
        /// walker's filters; if it does, the file is queued the same way recursiveSearch queues
        /// files. The prefix test compares the first m_sRootDirectory.Length characters
        /// case-sensitively: with root "C:\Data\", the path "C:\Data\a.txt" qualifies but
        /// "c:\data\a.txt" does not. Returns true for any file that passes the filters, even one
        /// the versioning manager says needs no backup. Returns false when cancelled.
        /// </summary>
        public  bool bCheckForIncludeCacheFiles(string sCacheFile)
        {
            bool bIsCacheFile = false;
            bool bRetVal = false;

            bIsCacheFile = string.Compare(sCacheFile, 0, m_sRootDirectory, 0, m_sRootDirectory.Length, false) == 0;

            if (bIsCacheFile)
            {
                string sCacheFileExtension = Path.GetExtension(sCacheFile);
                if (!IsExcluded(sCacheFile, false) && !IsExtensionExcluded(sCacheFileExtension) && IsExtensionIncluded(sCacheFileExtension))
                {
                    if (bCancle)
                        return false;
                    FileInfo oFileInfo = new FileInfo(sCacheFile);
                    // The file is queued only when a versioning manager exists and reports that a
                    // backup is needed. The started event fires on the first such queueing.
                    if (CoreStaticMembers.oVersioningManager != null)
                        if(CoreStaticMembers.oVersioningManager.IsBackupNeeded(oFileInfo.FullName))
                        {
                           m_pBackupList.AddEntry(oFileInfo, false, PendingReason.NotBackedUp);
                            if (eventSearchStarted != null && !bEventSent)
                            {
                                eventSearchStarted();
                                bEventSent = true;
                            }
                        }

                    // Counting and ConsumeItem happen for every file that passed the filters,
                    // whether or not it was queued.
                    DataXMLHandler.nPopulatedCount += 1;
                    CoreStaticMembers.oVersioningManager.ConsumeItem(oFileInfo.FullName);
                    bRetVal = true;
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// With bSearchOnly true, every file found is offered to vAddFileToBackupList without the
        /// path, hidden or extension filters, and is neither counted nor consumed. Excluded
        /// subdirectories are still skipped.
        /// </summary>
        public void StartSearching(bool bSearchOnly = false)
        {
            recursiveSearch(m_sRootDirectory, bSearchOnly);
        }

        /// <summary>
        /// Combines the scan-option rule, folder or file variant, with the hidden-attribute
        /// setting. A hidden item is excluded whenever AllowHiddenFiles is off, even if the scan
        /// options allow it. If reading the attributes fails, the failure is logged and the
        /// scan-option verdict alone is returned. Exceptions from IsPathExcluded itself are not
        /// caught here.
        /// </summary>
        private bool IsExcluded(string sFullItemPath, bool bFolder)
        {
            bool bIsFolderExcluded = false;
            bIsFolderExcluded = oScanOption.IsPathExcluded(sFullItemPath, bFolder ? ExcludeRule.Folder : ExcludeRule.File, true);

            try
            {
            	Settings oSettings = Settings.GetInstance();
            	if (Platforms.FileSystem.IsFileHidden(sFullItemPath, !bFolder) && !oSettings._Configurations.AllowHiddenFiles)
            	{
                	Debug.Print("\t\t Ignore this file {0} as it Hidden , and the app is set not to take hidden files.", sFullItemPath);
                	bIsFolderExcluded = true;
            	}
            }
            catch(Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed to check file attributes: " + sFullItemPath, ex);
            }
            return bIsFolderExcluded;
        }

        /// <summary>
        /// Exact, case-sensitive key lookup on the extension string as given.
        /// </summary>
        private bool IsExtensionExcluded(string ext)
        {
            return m_excludedExtensions.ContainsKey(ext);
        }

        /// <summary>
        /// An empty include table, or isBackupAndOCR set, means every extension is accepted.
        /// Otherwise only exact keys match, so ".Doc" does not match a ".doc" entry.
        /// </summary>
        private bool IsExtensionIncluded(string ext)
        {
            if (m_includedExtensions.Count > 0 && !isBackupAndOCR)
                return m_includedExtensions.ContainsKey(ext);
            else
                return true;             
        }

        /// <summary>
        /// Takes a FileSystemInfo so the Intelli branch can queue empty directories too. Only items
        /// the versioning manager reports as needing a backup are queued. The first queueing raises
        /// eventSearchStarted, guarded by the static bEventSent.
        /// </summary>
        private void vAddFileToBackupList(FileSystemInfo oFileInfo)
        {
            if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.IsBackupNeeded(oFileInfo.FullName))
            {
                m_pBackupList.AddEntry(oFileInfo, false, PendingReason.NotBackedUp);
                if (eventSearchStarted != null && !bEventSent)
                {
                    eventSearchStarted();
                    bEventSent = true;
                }
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("In {0}: Add File => {1}", m_sRootDirectory, oFileInfo.FullName), JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_ADD);
            }
        }


        /// <summary>
        /// The walk is iterative: a Stack holds the directories still to visit, so order is
        /// depth-first and the last subdirectory listed is visited first. Steps per directory: skip
        /// the job folder, resolve a reparse point, repeat the job-folder test on the target, list
        /// subdirectories and files, filter and queue the files, push non-excluded subdirectories,
        /// then handle the folder itself in Intelli mode. A failure in one directory is logged and
        /// the loop moves on, but a cancel makes the whole walk return.
        /// </summary>
        void recursiveSearch(string curRoot, bool bSearchOnly)
        {
           if(bCancle)
               return;
		     Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch START ", JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_STARTED);

			try
			{
                Stack<string> dirs = new Stack<string>(20);

                dirs.Push(curRoot);

                while (dirs.Count > 0)
                {
					// Per-directory catch, so an unexpected exception costs only the current
					// directory.
					try
					{
                        string currentDir = dirs.Pop();
						
                        System.IO.DirectoryInfo oDirInfo = null;
                        string[] subDirs;
                        FileInfo[] oFileInfos;

						
						try
						{
							oDirInfo = new DirectoryInfo(currentDir);
						}
						catch(Exception ex)
						{
							Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch skipping Iterating Folder :: " + currentDir + "Ex Message : " + ex.Message, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
							continue ;
						}
						
						Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Iterating Folder :: " + oDirInfo.FullName, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);

						//Skip the Job Folder to be populated when browsing.
						if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, currentDir, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length) == 0)
						{
							// Reached when currentDir starts with the job folder path, compared
							// case-sensitively over the job folder's length. The job folder and
							// all of its subfolders are skipped together with their files.
							Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skip populating job directory");
						    continue;
						}
						
                        // perform needed action on current item
                        // is it directory or file 
                        if ((oDirInfo.Attributes & FileAttributes.Directory) > 0)
                        {
             		        // Directories fall through to the reparse-point and listing steps
             		        // below. The else branch handles a path that is a file, which can only
             		        // be the starting root, because every other pushed path comes from
             		        // Directory.GetDirectories.
             		        Debug.Print("DataXMLHandler.recursiveSearch => The current item is a directory..");
                        }
                        else // if current item is a file
                        {
                            //if we are not searching only for existing item then
                            //check if the path of teh current file is included in  
                            // or excluded from the backupSelectionList
                            // if the file's path is not excluded then let's get more it's details 
                            if (!bSearchOnly)
                            {
                                // Filtering mode: the root file must pass the path and hidden
                                // exclusion and both extension tables before it is queued.
                                Debug.Print("DataXMLHandler.recursiveSearch => We are not Search only. So, Check if the file {0} is excluded !",
                                     oDirInfo.FullName);

                                if (!IsExcluded(oDirInfo.FullName, false))
                                {
                                    if (!IsExtensionExcluded(oDirInfo.Extension))
                                    {
                                        if (IsExtensionIncluded(oDirInfo.Extension))
                                        {
                                            if (bCancle)
                                                return;
                                            Debug.Print("DataXMLHandler.recursiveSearch => Get FileInfo for the file {0}", oDirInfo.FullName);
                                            FileInfo currentFile = null;
                                            currentFile = new FileInfo(oDirInfo.FullName);

                                            // check file existance
                                            if (currentFile.Exists)
                                            {
                                                // Only an existing file is queued, counted and
                                                // consumed. A missing file is not consumed; only the
                                                // size of the previous snapshot list is reported.
                                                System.Console.WriteLine("DataXMLHandler.recursiveSearch => file {0}  add it to backupList, increated populated count, then remove it from Prev Backed up snapshot dictionary", oDirInfo.FullName);
                                                vAddFileToBackupList(currentFile);
                                                DataXMLHandler.nPopulatedCount += 1;
                                                CoreStaticMembers.oVersioningManager.ConsumeItem(currentFile.FullName);
                                            }
                                            else
                                            {
                                                System.Console.WriteLine("DataXMLHandler.recursiveSearch => file {0} does NOT exist, Keep it in Previously backed up snapshot dictionary", oDirInfo.FullName);
                                                List<UInt64> lstSnapshots = CoreStaticMembers.oVersioningManager.GetPrevSnapshotList();
                                                System.Console.WriteLine("DataXMLHandler.recursiveSearch => Previous Backup list snapshot size remained {0}", lstSnapshots.Count);
                                            }
                                        }
                                        else
                                            System.Diagnostics.Debug.Print("The Extension of the file {0} is MOT in the INCLUDE. so Don't add!", oDirInfo.FullName);
                                    }
                                    else
                                        System.Diagnostics.Debug.Print("The Extension of the file {0} is Excluded. so Don't add!", oDirInfo.FullName);
                                }
                                else
                                    System.Diagnostics.Debug.Print("The item {0} is Excluded !. so Don't add!", oDirInfo.FullName);
                            }
                            else
                            {
                                // Search-only mode queues the root file with no filtering.
                                FileInfo aNewFileInfo = new FileInfo(oDirInfo.FullName);
                                vAddFileToBackupList(aNewFileInfo);
                            }
                            // Ends the whole search after the single root file. The stack is
                            // already empty here, because the root was the first and only entry.
                            return;
                        }

						//--------------------
						//JUNCTION_PATCH_BEGIN
						try
						{
							// When IsReparsePointAccessible reports false, the directory is
							// skipped entirely, with its files and subfolders.
							if (Platforms.JunctionPoint.IsReparsePointAccessible(currentDir))
							{
								string sJunctionDestination = Platforms.JunctionPoint.GetTarget(currentDir, false);
								if (!string.IsNullOrEmpty(sJunctionDestination))
								{
									DirectoryInfo currentDirInfo = new DirectoryInfo(sJunctionDestination);

									// Example: a junction at "C:\Data\Loop" that targets "C:\Data"
									// has a target name that is a prefix of currentDir, so it is
									// skipped to avoid walking the same tree again. This skip
									// applies only when Platforms.Platform.IsNixRunning() returns
									// false.
									if (string.Compare(currentDirInfo.FullName, 0, currentDir, 0, currentDirInfo.FullName.Length, false) == 0
                                        && Platforms.Platform.IsNixRunning() == false)
									{
										Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch : Junction point pointing to one of  its parents, skip it DirName : " + currentDir + "  JunctionDestination : " + sJunctionDestination, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
										continue;
									}
									else
									{
										// Only currentDir is redirected; oDirInfo still names the
										// junction path. The listings below therefore use the
										// junction path. The second job-folder test, the Intelli
										// empty-folder handling and ConsumeItem use the target
										// path.
										currentDir = sJunctionDestination;
									}
								}
							}
							else
							{
                                Console.WriteLine("DataXmLTypes --- recursiveSearch currentDir {0} reparse point is not accessible . continue ", currentDir);
								continue;
							}
						}
						catch(Exception ex)
						{
							// An error while resolving the junction is logged, and the directory
							// is still processed under its original path.
							Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Excpetion when retriving junction point  ::: " + ex.Message +  oDirInfo.FullName, JalteTra.LogActionStatus.eSTATUS_WARNING, JalteTra.LogActionType.eACTION_UPDATE);
						}
						//JUNCTION_PATCH_END
						
						if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, currentDir, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length) == 0)
						{
							// The job-folder test is repeated because currentDir may now be a
							// junction target inside the job folder.
							Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skip populating job directory");
						    continue;
						}
						
						//-------------------
						//SUBDIRS_BEGIN
						try
						{
							// If the subdirectories cannot be listed (access denied or directory
							// gone), the directory's files are skipped as well, because the
							// continue comes before GetFiles.
							subDirs = Directory.GetDirectories(oDirInfo.FullName);
						}
                        catch (System.UnauthorizedAccessException epUAE)
                        {
                            Console.WriteLine("--- recursiveSearch Unauthorized Access exception : \n{0}\n\n", epUAE);
                            CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch UnauthorizedAccessException (contiue Next Direcotry ...) Exception Msg :: ", epUAE);
                            continue;
                        }
                        catch (System.IO.DirectoryNotFoundException epDNFE)
                        {
                            Console.WriteLine("--- recursiveSearch Dir Not Found exception : \n{0}\n\n", epDNFE);
                            CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch DirectoryNotFoundException (contiue Next Direcotry ...) Exception Msg :: ", epDNFE);
                            continue;
                        }
                        // get current directory's files
                        Debug.Print("recursiveSearch --> Now get all the files under the current Dir : {0}", currentDir);
						oFileInfos = null;
                        try
                        {
                            // The same skip rules apply to listing files. Any other exception type
                            // reaches the per-directory catch.
                            oFileInfos = oDirInfo.GetFiles();
                        }

                        catch (System.UnauthorizedAccessException epUAE2)
                        {
                            Console.WriteLine("--- recursiveSearch Unauthorized Access exception 2: \n{0}\n\n", epUAE2);
                            CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch UnauthorizedAccessException 2 (contiue Next Direcotry ...) Exception Msg :: ", epUAE2);
                            continue;
                        }
                        catch (System.IO.DirectoryNotFoundException epDNFE2)
                        {
                            Console.WriteLine("--- recursiveSearch Dir Not Found exception 2 : \n{0}\n\n", epDNFE2);
                            CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch DirectoryNotFoundException 2 (contiue Next Direcotry ...) Exception Msg :: ", epDNFE2);
                            continue;
                        }
                        Debug.Print("recursiveSearch --> Number of files under the current Dir : {0} are {1}", currentDir, oFileInfos.Length);
                        //SUBDIRS_END

						// push files under current directory
						// to include or exclude them.
                        Debug.Print("recursiveSearch --> Push the content of files of the current Dir {0} to include or exclude them", currentDir);
                        foreach (FileInfo fi in oFileInfos)
                        {
                            // A non-empty reparse target replaces the file for the extension tests
                            // and for queuing. The path exclusion test and ConsumeItem still use
                            // the file's own path. Example: a link "C:\Data\link" targeting
                            // "D:\x.txt" is judged on ".txt" and queued as D:\x.txt.
                            string sJunctionFilepath = Platforms.JunctionPoint.GetTarget(fi.FullName, false);
                            FileInfo fileInfo = fi;
                            if (sJunctionFilepath != string.Empty)
                            {
                                fileInfo = new FileInfo(sJunctionFilepath);
                            }

                            

                            if (!bSearchOnly)
                            {
                                //check if file is excluded from backup
                            	Debug.Print("DataXmLTypes --- recursiveSearch . We are not SEARCHONLY, so do Test for file exclusion");
                                if (!IsExcluded(fi.FullName, false))
                                {
                                    if (!IsExtensionExcluded(fileInfo.Extension))
                                    {
                                        if (IsExtensionIncluded(fileInfo.Extension))
                                        {
                                            // Cancel is checked both before and after queuing, so
                                            // a cancel raised during vAddFileToBackupList stops
                                            // the walk before the count and ConsumeItem.
                                            if (bCancle)
                                                return;
                                            vAddFileToBackupList(fileInfo);

                                            if (bCancle)
                                                return;

                                            DataXMLHandler.nPopulatedCount += 1;
                                            Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.ConsumeItem(fi.FullName);
                                        }
                                        else
                                        {
                                            Console.WriteLine("DataXmLTypes --- recursiveSearch File {0} is NOT in the included extensions. Don't add it to Files to backup list", fi.FullName);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("DataXmLTypes --- recursiveSearch File {0} having EXCLUDED extensions. Don't add it to Files to backup list", fi.FullName);
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("DataXmLTypes --- recursiveSearch File {0} is excluded. Don't add it to Files to backup list", fi.FullName);
                                }
                            }
                            else
                            {
                                // Search-only mode: the file is queued with no filters and is
                                // neither counted nor consumed.
                                vAddFileToBackupList(fileInfo);
                            }

                            // Runs after every file in both modes.
                            vThrottle();
                        }


						// push all direcotirs under currentdirectoy.
                        Debug.Print("recursiveSearch --> Now Push {0} sub directories of current Dir {1}, ", subDirs.Length, currentDir);
                        foreach (string subDir in subDirs)
                        {
                            // IsExcluded applies to subdirectories in both modes. An excluded
                            // folder, or a hidden one while hidden files are disallowed, drops its
                            // whole subtree.
                            if (!IsExcluded(subDir, true))
                            {
                                dirs.Push(subDir);
                            }
                            else
                            {
                                Console.WriteLine( "DataXmLTypes --- recursiveSearch SubDir {0} is excluded. Don't push it to dirs list",subDir );
                            }
                        }


                        // In Intelli mode, a folder with no subdirectories and no files is itself
                        // offered to the backup list, counted and consumed, unless it is excluded.
                        // subDirs counts every listed subfolder, excluded ones included, so a
                        // folder whose only children are excluded is not treated as empty. A
                        // non-empty folder that the versioning manager reports as backed up is
                        // only counted and consumed.
                        if (Settings.GetInstance().IsIntelli())
                        {
                            if (subDirs.Length == 0 && oFileInfos.Length == 0)
                            {

                                if (!IsExcluded(currentDir, true) )
                                {
                                    if(bCancle)
										return;
                                    vAddFileToBackupList(new DirectoryInfo(currentDir));
                                    
                                	if(bCancle)
										return;

                                    //increment populated file count
									++DataXMLHandler.nPopulatedCount;
									
                                    CoreStaticMembers.oVersioningManager.ConsumeItem(currentDir);
                                }
                            }
                            else if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.IsBackedup(currentDir))
                            {
                                //increment populated folder count
                               ++DataXMLHandler.nPopulatedCount;	
                                CoreStaticMembers.oVersioningManager.ConsumeItem(currentDir);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch (contiue Next Direcotry ...) Exception Msg :: ", ex);
                        continue;
                    }

                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-directory try, such as while setting
                // up the stack; the search then ends.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch Exception :: ", ex);
            }
        }
		 /// <summary>
		 /// Sleeps 10 ms after each file unless the CPU mode is TurboMode. It also skips the sleep
		 /// when the machine has at least 8 cores, the backup manager is Scanning and this is the
		 /// main scanner. Example: 5,000 files in normal mode add about 50 seconds of sleep to the
		 /// walk.
		 /// </summary>
		 void vThrottle()
       { 
          if (CommonTypes.CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
          {
              return;
          }
          if (CommonTypes.CoreStaticMembers.oSettings.NumberofCPUCores >= 8 && CoreStaticMembers.oCurrentBackupManagerState == BackupManagerStatus.Scanning && bIsMainScanner)
          {
             return;
          }
         System.Threading.Thread.Sleep(10);
       }
    }//SearchDir
}
