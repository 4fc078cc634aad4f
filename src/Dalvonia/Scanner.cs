/*
 * Totals up the files a backup selection would include by walking folders or checking single
 * paths, and filters each file through two layers of ScanOptions before counting it.
 * SearchDirectory recurses into subdirectories first, following reparse points unless they lead
 * back to the folder being scanned or one of its ancestors, then tests every file against
 * GlobalOptions and then the caller's options. CheckFileInclusion applies the same checks to one
 * path. Once InitFilesList has set up the static hash table, each accepted path is counted once
 * per run, and files whose cached database record shows no change add to realSize only. Totals
 * return through ref parameters and go to _actionProgress as string dictionaries, while the static
 * s_EvtAbortScanning event ends every loop once it is set.
 */
namespace Dalvonia
//Reads directory contents recursively, counts the items to be backed up
{
    using Platforms;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;
    using LanreNor;
    using LanreNor.OCR;

    /// <summary>
    /// Per-instance state is the option sets, the cached database records, BLExts and the progress
    /// throttle. The duplicate table, the cold-storage switch and the abort event are static, so
    /// every Scanner instance and thread shares them.
    /// </summary>
    public class Scanner
    {
        /// <summary>
        /// Extensions, compared as FileInfo.Extension returns them (leading dot, original case,
        /// case-sensitive List.Contains), for which a changed file above MinBlSize adds only its
        /// size change instead of its whole length.
        /// </summary>
        public List<string> BLExts;
        /// <summary>
        /// Database records of files already backed up, keyed by
        /// HashGenerator.sComputeHashForString of the full path. When null or empty, every accepted
        /// file is counted at its full length.
        /// </summary>
        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords;
        /// <summary>
        /// 5,242,880 bytes is 5 × 1024 × 1024. Only files strictly larger than this take the
        /// size-difference path for BLExts extensions.
        /// </summary>
        private const long MinBlSize = 5242880L;
        public event LanreNor.SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event LanreNor.SharedEvents.ActionErrorDelegate _actionError;
        /// <summary>
        /// Raised with DalvoniaErrorCodes.Success and a string dictionary. Every report carries
        /// "Type" and "RealSize"; depending on the scan type it also carries "Size", "OCRSize",
        /// "OCRCount", "CountPlusOne", "CountPlusOneOCR", "CountPlusOneInstant", "ConflictCount" or
        /// "CSSType".
        /// </summary>
        public event LanreNor.SharedEvents.ActionProgressDelegate _actionProgress;

        /// <summary>
        /// Time of the last throttled progress report. It is an instance field, so the 200 ms
        /// throttle carries across the whole recursive walk, not just one directory.
        /// </summary>
        System.DateTime _lastUpdate = System.DateTime.Now;
        private static object _lockObj = new object();
        /// <summary>
        /// Fixed key that stands for the "$ALL$" global rule in the rule dictionaries, so a global
        /// rule never collides with a real path key.
        /// </summary>
        private static string _GlobalGUID = "962FB869-8795-4E99-AEC2-E0951F09B582";
        /// <summary>
        /// Case-insensitive test for the global-rule key. IsPathExcluded uses it to let a
        /// folder-only global rule match every path.
        /// </summary>
        private static bool IsGlobalRule(string sRulePath)
        {
            if (String.Compare(sRulePath, _GlobalGUID, true) == 0)
                return true;
            return false;

        }
        static object _DataLock = new object();
        /// <summary>
        /// Maps a path hash to whether its first sighting was recorded as cold storage. It stays
        /// null until InitFilesList runs, and while null no path is ever reported as already
        /// scanned.
        /// </summary>
        static Dictionary<ulong, bool> _FilesList = null;
        /// <summary>
        /// Call once before a scan run. It creates the table if needed and otherwise empties it, so
        /// files seen in a previous run are counted again.
        /// </summary>
        public static void InitFilesList()
        {
            lock (_DataLock)
            {
                if (_FilesList == null)
                    _FilesList = new Dictionary<ulong, bool>();
                _FilesList.Clear();
            }
        }

        /// <summary>
        /// Data types whose files are recorded as cold storage on first sighting whenever
        /// IsSSColdStorage is on.
        /// </summary>
        private static readonly List<DataSelectionType> SSTypes = new List<DataSelectionType>
        {
            DataSelectionType.Bookmarks,
            DataSelectionType.Books,
            DataSelectionType.Desktop,
            DataSelectionType.Documents,
            DataSelectionType.Financial,
            DataSelectionType.Mail,
            DataSelectionType.Music,
            DataSelectionType.Office,
            DataSelectionType.Photos,
            DataSelectionType.Videos,
        };
        /// <summary>
        /// Static switch shared across all instances. When true, a file first seen under any
        /// SSTypes type is stored as cold storage, so a later ColdStorage scan of the same file
        /// does not count it as a conflict.
        /// </summary>
        public static bool IsSSColdStorage = false;

        private static bool IsForceItemColdStorage(DataSelectionType type)
        {
            return (IsSSColdStorage && SSTypes.Contains(type));
        }

        /// <summary>
        /// Returns false and records the path on its first sighting; later sightings return true
        /// and copy the recorded cold-storage flag into IsColdStorage. Example: a Documents scan
        /// records a file as false, so a later ColdStorage scan finding it gets true with
        /// IsColdStorage false and counts a conflict.
        /// </summary>
        public static bool IsFileScanned(string stFilePath, DataSelectionType type, bool bIsColdStorage, ref bool IsColdStorage)
        {
            try
            {
                // Without InitFilesList the table is null, so nothing is recorded and every call
                // returns false, meaning duplicates across selections are counted twice.
                if (_FilesList != null)
                {
                    lock (_DataLock)
                    {

                        ulong hash = HashGenerator.uComputeHashForString(stFilePath);
                        bool isCS = false;
                        // The lookup and the insert happen under one lock, so two threads scanning
                        // the same path cannot both see a first sighting.
                        if (_FilesList.TryGetValue(hash, out isCS))
                        {
                            IsColdStorage = isCS;
                            return true;
                        }
                        // The forced flag changes only what gets stored for this path;
                        // IsColdStorage is left untouched on a first sighting.
                        if (IsForceItemColdStorage(type))
                            bIsColdStorage = true;
                        _FilesList.Add(hash, bIsColdStorage);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while hashing or inserting is swallowed, and the path is treated as
                // not yet scanned.
                string val = e.Message;
            }
            return false;
        }
        //---------------------------------------
        // Search a directory and add files to a new FileBackupRec and add it
        // to the backup  list.

        public void SearchDirectory(DataSelectionType DataSelectionType,
                                    List<DirectoryInfo> Directories,
                                    ref long size,
                                    ref long realSize,
                                    ref int NumberofFiles,
                                    ref int ConflictedCSCount,
                                    ScanOptions Opt = null,
                                    DataSelectionType coldSSType = DataSelectionType.INVALID)
        {

            // Each directory starts its own file count at 0 and the returned count is discarded.
            // Only the ref totals accumulate across the list.
            foreach (DirectoryInfo dir in Directories)
            {
                //Process one directory Param by Param
                SearchDirectory(DataSelectionType, dir, ref size, ref realSize, ref NumberofFiles, ref ConflictedCSCount, Opt, 0, false, coldSSType);
            }//END For Loop
        }
        //-------------------------------------------------------

        public ulong SearchDirectory(DataSelectionType DataType,
                                    DirectoryInfo dir_info,
                                    ref long size,
                                    ref long realSize,
                                    ref int NumberofFiles,
                                    ref int ConflictedCSCount,
                                    ScanOptions Opt = null,
                                    ulong nCount = 0,
                                    bool bIsSub = false, DataSelectionType coldSSType = DataSelectionType.INVALID)

        {
            // With no options given, the scan uses the instance's default ScanOptions, which skips
            // nothing and includes subfolders.
            if (Opt == null)
                Opt = DefaultOption;

            long sizeLimitOfDir = long.MaxValue;
            DateTime modDateLimit = DateTime.MinValue;

            if (Opt.IsSizeLimitRulesCreated())
            {
                // Rules are looked up once per directory and reused for every file in it.
                // GetSizeRule returns 0 when no rule covers the folder.
                sizeLimitOfDir = Opt.GetSizeRule(dir_info.FullName);
                // 0 means no limit, because the per-file check only applies a limit greater than
                // 0.
                if (sizeLimitOfDir == long.MaxValue)
                    sizeLimitOfDir = 0;
            }
            if (Opt.IsModDateLimitRulesCreated())
            {
                // DateTime.MinValue, returned when no rule covers the folder, disables the
                // per-file date check.
                modDateLimit = Opt.GetModDateRule(dir_info.FullName);
            }
            //--------------------------------
            // Search subdirs first.
            //---------------------
            if (Opt.IsIncludeSubDir())
            {
                try
                {
                    // If listing subfolders fails, the outer catch skips the whole subfolder
                    // phase, and the files of this directory are still counted.
                    DirectoryInfo[] subDirs = dir_info.GetDirectories();


                    foreach (DirectoryInfo d in subDirs)
                    {
                        // WaitOne(0) only polls the event. Returning 0 from a nested call resets
                        // the caller's running count, and the caller then sees the same set event
                        // and returns too.
                        if (s_EvtAbortScanning.WaitOne(0))
                        {
                            System.Diagnostics.Debug.Print("--- Scanner.SearchDirectory 1-> Abort Scanning Signal received. return.");
                            return 0;
                        }
                        try
                        {
                            DirectoryInfo currentDir = d;
                            //Check if current subdir is a ReparsePoint
                            if((d.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    System.Diagnostics.Debug.Print("\n\nCurrent subdir {0} seems to be RaparsePoint (SymLink)", d.FullName);
                                    // An inaccessible reparse point is skipped. An accessible one
                                    // is followed unless its target is this folder or one of its
                                    // ancestors, which would loop forever.
                                    if (JunctionPoint.IsReparsePointAccessible(d.FullName))
                                    {
                                        // On macOS the symlink target comes from Platform;
                                        // elsewhere JunctionPoint resolves the junction.
                                        String sReparseTarget = Platform.IsMacRunning() ? Platform.GetSymlinkTarget(d.FullName) : JunctionPoint.GetTarget(d.FullName, false);
                                        System.Diagnostics.Debug.Print("\n\n\n\n Getting target of {0} gave {1}\n\n\n", d.FullName, sReparseTarget);
                                        //we now have the target, check if it is a JunctionPoint pointing to its parent
                                        if (!String.IsNullOrEmpty(sReparseTarget))
                                        {
                                            System.Diagnostics.Debug.Print("\n\nTarget of thisRaparsePoint is {0} ", sReparseTarget);
                                            DirectoryInfo reparseTargetInfo = new DirectoryInfo(sReparseTarget);
                                            Console.WriteLine("\n\nFull Name of the Dir : {0} is {1}", sReparseTarget, reparseTargetInfo.FullName);
                                            Console.WriteLine("Comparing new info of {0} with {1} for {2} characters \n\n",
                                                                reparseTargetInfo.FullName, dir_info.FullName, reparseTargetInfo.FullName.Length);
                                            // Case-sensitive comparison of the target's full name
                                            // with the start of the current folder's name.
                                            // Example: scanning "/home/u" with a link to "/home"
                                            // compares 5 characters, finds them equal and skips
                                            // the link.
                                            if (String.Compare(reparseTargetInfo.FullName,
                                                                  0,
                                                                  dir_info.FullName,
                                                                  0,
                                                                  reparseTargetInfo.FullName.Length, false) == 0)
                                            {
                                                System.Diagnostics.Debug.Print("\n\nJuction point pointing to its parent, skip it");
                                                continue;
                                            }
                                            // From here on the target directory is filtered and
                                            // scanned in place of the link. If no target was
                                            // found, the link entry itself is scanned.
                                            currentDir = new DirectoryInfo(sReparseTarget);
                                        }
                                        else
                                        {
                                            System.Diagnostics.Debug.Print("\n\nFAILED To get Target of thisRaparsePoint , so include it ");
                                        }

                                    }
                                    else
                                    {
                                        System.Diagnostics.Debug.Print("\n\nRaparsePoint not accessible. continue for the next subfolder");
                                        continue;
                                    }
                                }
                                catch
                                { }
                                
                            }
                            // Hidden and system checks look at the resolved directory, not at the
                            // link.
                            bool bIsHidden = FileSystem.IsFileHidden(currentDir.FullName, false);
                            // GlobalOptions is checked first and the caller's options second;
                            // either one can skip the folder, and a skipped folder's whole subtree
                            // is left out.
                            if (GlobalOptions.IsPathExcluded(currentDir.FullName, Scanner.ExcludeRule.Folder))
                            {
                                continue;
                            }
                            if (GlobalOptions.IsSkipHiddenItems() & bIsHidden)
                            {
                                continue;
                            }

                            if (GlobalOptions.IsSkipSystemItems() && (currentDir.Attributes & FileAttributes.System) == FileAttributes.System)
                            {
                                continue;
                            }

                            if (Opt.IsPathExcluded(currentDir.FullName, Scanner.ExcludeRule.Folder))
                            {
                                continue;
                            }
                            if (Opt.IsSkipHiddenItems() & bIsHidden)
                            {
                                continue;
                            }

                            if (Opt.IsSkipSystemItems() && (currentDir.Attributes & FileAttributes.System) == FileAttributes.System)
                            {
                                continue;
                            }

                            // nCount is threaded through the recursion, so the value returned at
                            // the top counts files across the whole subtree.
                            nCount = SearchDirectory(DataType, currentDir, ref size, ref realSize, ref NumberofFiles, ref ConflictedCSCount, Opt, nCount, true, coldSSType);
                            //THEN WE HAVE : bRecursively called SearchDirectory

                        }
                        catch
                        {
                        }
                    }//END For Loop
                }
                catch (Exception)
                {
                }
            }//IF m_bIncludeSub

            //------------------------
            // Search each file and increment the size and the number
            // of files found.
            //-----------------------

            try
            {
                System.Diagnostics.Debug.Print("\n\n\n--- Now Get files Children of  : {0} ", dir_info.FullName);
                //THEN WE HAVE : FILES in current DIRECTORY
                FileInfo[] files = dir_info.GetFiles();

                int nNumFiles = 0;
                

                foreach(FileInfo fileInfo in files)
                {
                    System.Diagnostics.Debug.Print("--- Scanner.SearchDirectory  : {0} ", fileInfo.FullName);
                    if (s_EvtAbortScanning.WaitOne(0))
                    {
                        System.Diagnostics.Debug.Print("--- Scanner.SearchDirectory 2-> Abort Scanning Signal received. return.");
                        return 0;
                    }

                    // nCount goes up before any filter runs, so it counts every file examined,
                    // including excluded ones.
                    nCount++;
                    bool bIsHidden = FileSystem.IsFileHidden(fileInfo.FullName, true);
                    // Global exclusion, hidden and system checks come first, then the caller's own
                    // options below.
                    if (GlobalOptions.IsPathExcluded(fileInfo.FullName, Scanner.ExcludeRule.Folder))
                    {
                        continue;
                    }
                    if (GlobalOptions.IsSkipHiddenItems() & bIsHidden)
                    {
                        continue;
                    }

                    if (GlobalOptions.IsSkipSystemItems() && (fileInfo.Attributes & FileAttributes.System) == FileAttributes.System)
                    {
                        continue;
                    }




                    if (Opt.IsPathExcluded(fileInfo.FullName, Scanner.ExcludeRule.File))
                    {
                        continue;
                    }
                    if (Opt.IsSkipHiddenItems() & bIsHidden)
                    {
                        continue;
                    }

                    if (Opt.IsSkipSystemItems() && (fileInfo.Attributes & FileAttributes.System) == FileAttributes.System)
                    {
                        continue;
                    }



                    // The four mask checks run only when at least one include or exclude extension
                    // list or regex is active.
                    if (Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0 ||
                        Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0 ||
                        Opt._sIncludeRegexMask != null && Opt._sIncludeRegexMask.Length > 0 && Opt.regexIncludeMatcher != null ||
                        Opt._sExcludeRegexMask != null && Opt._sExcludeRegexMask.Length > 0 && Opt.regexExcludeMatcher != null)
                    {
                        if (Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0)
                        {
                            // Extensions are lowercased before the lookup. A ".*" entry, produced
                            // from "*.*", lets every file pass the include test.
                            if (!Opt.m_aIncludeExtMasks.Contains(".*") && !Opt.m_aIncludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                            {
                                continue;
                            }
                        }
                        if (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0)
                        {
                            if (Opt.m_aExcludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                            {
                                continue;
                            }
                        }
                        //-------------
                        if (Opt._sIncludeRegexMask != null && Opt._sIncludeRegexMask.Length > 0 && Opt.regexIncludeMatcher != null)
                        {
                            // Regex masks are matched against the full path, so a pattern can
                            // select by folder as well as by file name.
                            if (!Opt.regexIncludeMatcher.IsMatch(fileInfo.FullName))
                            {
                                continue;
                            }
                        }
                        if (Opt._sExcludeRegexMask != null && Opt._sExcludeRegexMask.Length > 0 && Opt.regexExcludeMatcher != null)
                        {
                            if (Opt.regexExcludeMatcher.IsMatch(fileInfo.FullName))
                            {
                                continue;
                            }
                        }
                    }
                    // Exact, case-sensitive match on the file name against the names
                    // CreateFileFilters split out of the exclude pattern.
                    if (Opt.m_aExcludeFileMask.Contains(fileInfo.Name))
                    {
                        continue;
                    }


                    if (Opt.IsSizeLimitRulesCreated())
                    {
                        // Example: with a 10,485,760-byte limit, a 12 MB file is skipped and a 10
                        // MB file is kept.
                        if (sizeLimitOfDir > 0 && fileInfo.Length > sizeLimitOfDir)
                        {
                            continue;
                        }
                    }
                    if (Opt.IsModDateLimitRulesCreated())
                    {
                        // Files last written before the folder's date limit are skipped; a file
                        // written exactly at the limit is kept.
                        if (modDateLimit > DateTime.MinValue && fileInfo.LastWriteTime < modDateLimit)
                        {
                            continue;
                        }
                    }
                    if (s_EvtAbortScanning.WaitOne(0))
                    {
                        System.Diagnostics.Debug.Print("--- Scanner.SearchDirectory 3-> Abort Scanning Signal received. return.");
                        return 0;
                    }

                    bool isColdStorageFile = false;
                    // Only a ColdStorage scan stores its first sightings as cold storage, apart
                    // from the SSTypes override inside IsFileScanned.
                    if (IsFileScanned(fileInfo.FullName, DataType, DataType == DataSelectionType.ColdStorage ? true : false, ref isColdStorageFile))
                    {
                        // A file seen again adds nothing to size or the file count. Only
                        // ColdStorage and OCR scans react to the repeat; every other type skips it
                        // silently.
                        if (DataType == DataSelectionType.ColdStorage)
                        {
                            // A file counts as a conflict when a ColdStorage scan finds it after
                            // another selection recorded it as non-cold.
                            if (!isColdStorageFile)
                                ConflictedCSCount++;
                            TimeSpan time_since_last_update = new TimeSpan(0, 0, 0, 0, 200);
                            DateTime time_now = System.DateTime.Now;
                            // Throttle: a report goes out only when 200 ms have passed since the
                            // last one. Example: last report at t = 0 ms, a file at 150 ms sends
                            // nothing, a file at 250 ms sends and moves _lastUpdate to 250 ms.
                            if (_lastUpdate + time_since_last_update <= time_now)
                            {
                                Dictionary<string, string> updatedInfo = new Dictionary<string, string>();
                                updatedInfo.Add("Size", size.ToString());
                                updatedInfo.Add("Type", DataType.ToString());
                                updatedInfo.Add("RealSize", realSize.ToString());
                                if (DataType == DataSelectionType.ColdStorage)
                                {
                                    updatedInfo.Add("CountPlusOne", NumberofFiles.ToString());
                                    updatedInfo.Add("ConflictCount", ConflictedCSCount.ToString());
                                }
                                if (coldSSType != DataSelectionType.INVALID)
                                {
                                    updatedInfo.Add("CSSType", ((int)coldSSType).ToString());
                                }
                                _actionProgress(DalvoniaErrorCodes.Success, updatedInfo);
                                updatedInfo.Clear();
                                _lastUpdate = System.DateTime.Now;
                            }
                        }
                        else if (DataType == DataSelectionType.OCR)
                        {
                            // For OCR scans ConflictedCSCount holds the running page total, so
                            // duplicates still add their pages. This report is not throttled.
                            if (Opt.IsFileOCR(fileInfo.FullName))
                            {
                                ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                                Dictionary<string, string> uiInformation = new Dictionary<string, string>();
                                uiInformation.Add("OCRCount", ConflictedCSCount.ToString());
                                uiInformation.Add("Type", DataType.ToString());
                                _actionProgress(DalvoniaErrorCodes.Success, uiInformation);
                            }
                        }

                    }
                    else
                    {
                        if (s_EvtAbortScanning.WaitOne(0))
                        {
                            System.Diagnostics.Debug.Print("--- Scanner.SearchDirectory 4-> Abort Scanning Signal received. return.");
                            return 0;
                        }
                        // OCR pages are added on a file's first sighting too, before the size
                        // bookkeeping below.
                        if (DataType == DataSelectionType.OCR)
                        {
                            if (Opt.IsFileOCR(fileInfo.FullName))
                            {
                                ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                                TimeSpan time_since_last_update = new TimeSpan(0, 0, 0, 0, 200);
                                DateTime time_now = System.DateTime.Now;
                                if (_lastUpdate + time_since_last_update <= time_now)
                                {
                                    Dictionary<string, string> updatedInfo = new Dictionary<string, string>();
                                    updatedInfo.Add("OCRSize", size.ToString());
                                    updatedInfo.Add("Type", DataType.ToString());
                                    updatedInfo.Add("RealSize", realSize.ToString());
                                    updatedInfo.Add("OCRCount", ConflictedCSCount.ToString());
                                    updatedInfo.Add("CountPlusOneOCR", NumberofFiles.ToString());
                                    _actionProgress(DalvoniaErrorCodes.Success, updatedInfo);
                                    updatedInfo.Clear();
                                    _lastUpdate = System.DateTime.Now;
                                }
                            }
                        }
                        if (s_EvtAbortScanning.WaitOne(0))
                        {
                            System.Diagnostics.Debug.Print("--- Scanner.SearchDirectory 5 -> Abort Scanning Signal received. return.");
                            return 0;
                        }

                        ulong uEditedSizeDifference = 0;

                        bool bUseEditedSizeDifference = false;//indicates we had detected that file is an edited file, but there is record of this file in DataBase
                        // Cached records let files unchanged since the last backup count toward
                        // realSize without adding to the size to transfer or to the file count.
                        if (m_dicCachedDBRecords != null)
                        {
                            if (m_dicCachedDBRecords != null && m_dicCachedDBRecords.Count > 0)
                            {
                            // The record key uses the same hash function that builds
                            // m_dicCachedDBRecords.
                            ulong nHashRes = HashGenerator.sComputeHashForString(fileInfo.FullName);
                            try{
                            if (m_dicCachedDBRecords.ContainsKey(nHashRes))
                            {
                                VersioningInfo dicRes = new VersioningInfo();
                                m_dicCachedDBRecords.TryGetValue(nHashRes, out dicRes);

                                // An unchanged file is one whose UTC write time equals the stored
                                // time exactly. It skips the count and the progress report.
                                if (dicRes.m_ModDate == fileInfo.LastWriteTimeUtc)
                                {
                                    realSize += fileInfo.Length;
                                    continue;
                                }
                                else
                                {
                                    // A changed file with a BLExts extension and above MinBlSize
                                    // contributes only the absolute change in its length to size.
                                    if (BLExts.Contains(fileInfo.Extension) && fileInfo.Length > MinBlSize)
                                    {
                                        // Example: stored 8,000,000 bytes, now 7,000,000 bytes
                                        // gives a difference of 1,000,000, which goes to size
                                        // while realSize gets 7,000,000.
                                        if (fileInfo.Length > dicRes.m_llSize)
                                            uEditedSizeDifference = (ulong)(fileInfo.Length - dicRes.m_llSize);
                                        else
                                            uEditedSizeDifference = (ulong)(dicRes.m_llSize - fileInfo.Length);
                                        bUseEditedSizeDifference = true;
                                    }
                                }
                            }
                        
                        }
                            catch(Exception)
                        { 
                        }
                            }
                            //-------------------------------
                        }
                        // size is the amount to transfer and realSize the full on-disk total of
                        // accepted files, so realSize grows by the full length in both branches.
                        if (bUseEditedSizeDifference)
                        {
                            size += (long)(uEditedSizeDifference);
                            realSize += fileInfo.Length;
                        }
                        else
                        {

                            size += fileInfo.Length;
                            realSize += fileInfo.Length;

                        }
                        nNumFiles++;
                        // NumberofFiles is the caller's ref total across all directories, unlike
                        // the local per-directory counter above it.
                        NumberofFiles = (NumberofFiles + 1);
                        System.Diagnostics.Debug.Print("+ Take the above file into account : count became {0}", NumberofFiles);
                        TimeSpan time_since_last_update1 = new TimeSpan(0, 0, 0, 0, 200);
                        DateTime time_now1 = System.DateTime.Now;
                        // Same 200 ms throttle as the other reports, sharing _lastUpdate, so
                        // reports from different branches also hold each other back.
                        if (_lastUpdate + time_since_last_update1 <= time_now1)
                        {
                            Dictionary<string, string> updatedInfo = new Dictionary<string, string>();
                            // OCR scans report their byte total under "OCRSize" instead of "Size".
                            if (DataType != DataSelectionType.OCR)
                            updatedInfo.Add("Size", size.ToString());
                            updatedInfo.Add("Type", DataType.ToString());
                            updatedInfo.Add("RealSize", realSize.ToString());
                            if (DataType == DataSelectionType.ColdStorage)
                            {
                                updatedInfo.Add("CountPlusOne", NumberofFiles.ToString());
                                updatedInfo.Add("ConflictCount", ConflictedCSCount.ToString());

                            }
                            else if (DataType == DataSelectionType.OCR)
                            {
                                updatedInfo.Add("OCRSize", size.ToString());
                                updatedInfo.Add("OCRCount", ConflictedCSCount.ToString());
                                updatedInfo.Add("CountPlusOneOCR", NumberofFiles.ToString());
                            }
                            else
                            {
                                updatedInfo.Add("CountPlusOneInstant", NumberofFiles.ToString());
                            }
                            // Here CSSType is added for any scan type whenever coldSSType is set,
                            // unlike the end-of-directory report, which adds it only for
                            // ColdStorage.
                            if (coldSSType != DataSelectionType.INVALID)
                            {
                                updatedInfo.Add("CSSType", ((int)coldSSType).ToString());
                            }
                            _actionProgress(DalvoniaErrorCodes.Success, updatedInfo);
                            updatedInfo.Clear();
                            _lastUpdate = System.DateTime.Now;
                        }
                    }
                }//END FOR

                // Every directory, including each subdirectory, ends with one unthrottled report
                // of the running totals, so the UI holds exact figures after every folder.
                Dictionary<string, string> info = new Dictionary<string, string>();
                if (DataType != DataSelectionType.OCR)
                info.Add("Size", size.ToString());
                info.Add("Type", DataType.ToString());
                info.Add("RealSize", realSize.ToString());
                if (DataType == DataSelectionType.ColdStorage)
                {
                    info.Add("CountPlusOne", NumberofFiles.ToString());
                    info.Add("ConflictCount", ConflictedCSCount.ToString());
                    if (coldSSType != DataSelectionType.INVALID)
                    {
                        info.Add("CSSType", ((int)coldSSType).ToString());
                    }
                }
                else if (DataType == DataSelectionType.OCR)
                {
                    info.Add("OCRSize", size.ToString());
                    info.Add("OCRCount", ConflictedCSCount.ToString());
                    info.Add("CountPlusOneOCR", NumberofFiles.ToString());
                }
                else
                {
                    info.Add("CountPlusOneInstant", NumberofFiles.ToString());
                }
                _actionProgress(DalvoniaErrorCodes.Success, info);
                info.Clear();
            }
            catch (Exception e)
            {

                string val = e.StackTrace.Substring(e.StackTrace.Length - 7, 7);

            }
            // Returns the count of files examined in this subtree, or 0 if an abort was seen.
            return nCount;
        }

        /// <summary>
        /// Single-path counterpart of SearchDirectory's file loop. It reads rules for the file path
        /// itself and reports after every accepted or repeated file, without the 200 ms throttle.
        /// </summary>
        public void CheckFileInclusion(DataSelectionType DataType,
                                    string filePath,
                                    ref long size,
                                    ref long realSize,
                                    ref int NumberOfFiles,
                                    ref int ConflictedCSCount,
                                    ScanOptions Opt,
            DataSelectionType coldStorageSSType = DataSelectionType.INVALID)
        {
            if (Opt == null)
                Opt = DefaultOption;

            FileInfo fileInfo = null;
            try
            {
                // A path the FileInfo constructor rejects ends the call without counting anything.
                fileInfo = new FileInfo(filePath);
            }
            catch
            {
                return;
            }
            bool bIsHidden = FileSystem.IsFileHidden(filePath, true);

            if (fileInfo == null)
                return;
            long sizeLimitOfDir = long.MaxValue;
            DateTime modDateLimit = DateTime.MinValue;

            if (Opt.IsSizeLimitRulesCreated())
            {
                // Size and date rules are looked up with the file path rather than its folder;
                // prefix matching still finds the rules of its enclosing folders.
                sizeLimitOfDir = Opt.GetSizeRule(filePath);
                if (sizeLimitOfDir == long.MaxValue)
                    sizeLimitOfDir = 0;
            }
            if (Opt.IsModDateLimitRulesCreated())
            {
                modDateLimit = Opt.GetModDateRule(filePath);
            }
            // A name in the global excluded-name list skips every check below, so the file is
            // neither counted nor reported.
            if (GlobalOptions.m_aExcludeFileMask.Contains(fileInfo.Name))
            {
            }
            else
            {
                if (GlobalOptions.IsPathExcluded(fileInfo.FullName, Scanner.ExcludeRule.Folder))
                {
                    return;
                }
                if (GlobalOptions.IsSkipHiddenItems() & bIsHidden)
                {
                    return;
                }

                if (GlobalOptions.IsSkipSystemItems() && (fileInfo.Attributes & FileAttributes.System) == FileAttributes.System)
                {
                    return;
                }



                if (Opt.m_aExcludeFileMask.Contains(fileInfo.Name))
                {
                    return;
                }

                if (Opt.IsPathExcluded(fileInfo.FullName, Scanner.ExcludeRule.File))
                {
                    return;
                }
                if (Opt.IsSkipHiddenItems() & bIsHidden)
                {
                    return;
                }

                if (Opt.IsSkipSystemItems() && (fileInfo.Attributes & FileAttributes.System) == FileAttributes.System)
                {
                    return;
                }

                // Unlike SearchDirectory, the regex masks are tested before the extension lists
                // here.
                if (!String.IsNullOrEmpty(Opt._sIncludeRegexMask) || !String.IsNullOrEmpty(Opt._sExcludeRegexMask) || (Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0) || Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0)
                {
                    if (Opt._sIncludeRegexMask != null && Opt._sIncludeRegexMask.Length > 0 && Opt.regexIncludeMatcher != null)
                    {
                        if (!Opt.regexIncludeMatcher.IsMatch(fileInfo.FullName))
                            return;
                    }
                    if (Opt._sExcludeRegexMask != null && Opt._sExcludeRegexMask.Length > 0 && Opt.regexExcludeMatcher != null)
                    {
                        if (Opt.regexExcludeMatcher.IsMatch(fileInfo.FullName))
                            return;
                    }
                    // An extension list with only ".*" in the include list lets every extension
                    // through.
                    if (Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0)
                    {
                        // A ".*" entry accepts every file in the include list and rejects every
                        // file in the exclude list.
                        if (!Opt.m_aIncludeExtMasks.Contains(".*") && !Opt.m_aIncludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                            return;
                    }
                    if (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0)
                    {
                        // An exclude list holding ".*" rejects every file here.
                        if (Opt.m_aExcludeExtMasks.Contains(".*"))
                            return;
                        if (Opt.m_aExcludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                            return;
                    }
                }
                if (Opt.IsSizeLimitRulesCreated())
                {
                    if (sizeLimitOfDir > 0 && fileInfo.Length > sizeLimitOfDir)
                    {
                        return;
                    }
                }
                if (Opt.IsModDateLimitRulesCreated())
                {
                    // A file written exactly at the limit is rejected here, while SearchDirectory
                    // keeps it.
                    if (modDateLimit > DateTime.MinValue && modDateLimit.CompareTo(fileInfo.LastWriteTime) >= 0)
                    {
                        return;
                    }
                }
                bool isColdStorageFile = false;
                // Shares the static duplicate table with SearchDirectory, so a path already
                // counted by a folder scan in this run is treated as a repeat.
                if (IsFileScanned(fileInfo.FullName, DataType, DataType == DataSelectionType.ColdStorage ? true : false, ref isColdStorageFile))
                {
                    if (DataType == DataSelectionType.ColdStorage)
                    {
                        if (!isColdStorageFile)
                            ConflictedCSCount++;
                        // Each repeated ColdStorage file sends a report immediately; there is no
                        // throttle in this method.
                        Dictionary<string, string> updatedInfo = new Dictionary<string, string>();
                        updatedInfo.Add("Size", size.ToString());
                        updatedInfo.Add("Type", DataType.ToString());
                        updatedInfo.Add("RealSize", realSize.ToString());
                        if (DataType == DataSelectionType.ColdStorage)
                        {
                            updatedInfo.Add("CountPlusOne", NumberOfFiles.ToString());
                            updatedInfo.Add("ConflictCount", ConflictedCSCount.ToString());

                            if (coldStorageSSType != DataSelectionType.INVALID)
                            {
                                updatedInfo.Add("CSSType", ((int)coldStorageSSType).ToString());
                            }

                        }

                        _actionProgress(DalvoniaErrorCodes.Success, updatedInfo);
                    }
                    else if (DataType == DataSelectionType.OCR)
                    {
                        if (Opt.IsFileOCR(fileInfo.FullName))
                        {
                            // For OCR scans ConflictedCSCount is the running page count, and a
                            // repeated OCR file still adds its pages.
                            ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                            Dictionary<string, string> uiInformation = new Dictionary<string, string>();
                            uiInformation.Add("OCRSize", size.ToString());
                            uiInformation.Add("OCRCount", ConflictedCSCount.ToString());
                            uiInformation.Add("Type", DataType.ToString());
                            _actionProgress(DalvoniaErrorCodes.Success, uiInformation);
                        }
                    }
                }
                else
                {
                    ulong uEditedSizeDifference = 0;

                    bool bUseEditedSizeDifference = false;//indicates we had detected that file is an edited file, but there is record of this file in DataBase
                    if (m_dicCachedDBRecords != null)
                    {
                        if (m_dicCachedDBRecords != null && m_dicCachedDBRecords.Count > 0)
                        {
                        // The same hash as SearchDirectory, so both methods read the same cached
                        // records.
                        ulong nHashRes = HashGenerator.sComputeHashForString(fileInfo.FullName);
                        try
                        {
                            if (m_dicCachedDBRecords.ContainsKey(nHashRes))
                            {
                                VersioningInfo dicRes = new VersioningInfo();
                                m_dicCachedDBRecords.TryGetValue(nHashRes, out dicRes);

                                if (dicRes.m_ModDate == fileInfo.LastWriteTimeUtc)
                                {
                                    // An unchanged file adds nothing to the caller's size and is
                                    // not counted in NumberOfFiles; it adds to realSize only.
                                    realSize += fileInfo.Length;
                                    Dictionary<string, string> updatedInfo = new Dictionary<string, string>();
                                    if (DataType != DataSelectionType.OCR)
                                        updatedInfo.Add("Size", size.ToString());
                                    updatedInfo.Add("Type", DataType.ToString());
                                    updatedInfo.Add("RealSize", realSize.ToString());
                                    if (DataType == DataSelectionType.ColdStorage)
                                    {
                                        if (coldStorageSSType != DataSelectionType.INVALID)
                                        {
                                            updatedInfo.Add("CSSType", ((int)coldStorageSSType).ToString());
                                        }
                                    }
                                    else if (DataType == DataSelectionType.OCR)
                                    {
                                        // The unchanged OCR file still adds its pages, although it
                                        // adds nothing to size or NumberOfFiles.
                                        if (Opt.IsFileOCR(fileInfo.FullName))
                                        {
                                            ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                                            updatedInfo.Add("OCRCount", ConflictedCSCount.ToString());
                                            updatedInfo.Add("OCRSize", size.ToString());
                                        }
                                    }
                                    _actionProgress(DalvoniaErrorCodes.Success, updatedInfo);
                                    updatedInfo.Clear();
                                    // An unchanged file ends the call after this report, so the
                                    // size and count updates below are skipped.
                                    return;
                                }
                                else
                                {
                                    if (BLExts.Contains(fileInfo.Extension) && fileInfo.Length > MinBlSize)
                                    {
                                        if (fileInfo.Length > dicRes.m_llSize)
                                            uEditedSizeDifference = (ulong)(fileInfo.Length - dicRes.m_llSize);
                                        else
                                            uEditedSizeDifference = (ulong)(dicRes.m_llSize - fileInfo.Length);
                                        bUseEditedSizeDifference = true;
                                    }
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }
                            }
                        //-------------------------------
                    }
                    
                    try
                    {
                        // Both totals grow by the full file length for an accepted new file.
                        size += fileInfo.Length;
                        realSize += fileInfo.Length;
                    }
                    catch { }
                    // Counted once per accepted first sighting.
                    NumberOfFiles = (NumberOfFiles + 1);

                    // An OCR file whose extension IsFileOCR rejects is still counted but gets no
                    // OCR keys in this report.
                    Dictionary<string, string> info = new Dictionary<string, string>();
                    if (DataType != DataSelectionType.OCR)
                        info.Add("Size", size.ToString());
                    info.Add("Type", DataType.ToString());
                    info.Add("RealSize", realSize.ToString());
                    if (DataType == DataSelectionType.ColdStorage)
                    {
                        info.Add("CountPlusOne", NumberOfFiles.ToString());
                        info.Add("ConflictCount", ConflictedCSCount.ToString());
                        if (coldStorageSSType != DataSelectionType.INVALID)
                        {
                            info.Add("CSSType", ((int)coldStorageSSType).ToString());
                        }

                    }
                    else if (DataType == DataSelectionType.OCR)
                    {
                        if (Opt.IsFileOCR(fileInfo.FullName))
                        {
                            ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                            info.Add("OCRCount", ConflictedCSCount.ToString());
                            info.Add("OCRSize", size.ToString());
                            info.Add("CountPlusOneOCR", NumberOfFiles.ToString());
                        }
                    }
                    else
                    {
                        info.Add("CountPlusOneInstant", NumberOfFiles.ToString());
                    }
                    _actionProgress(DalvoniaErrorCodes.Success, info);
                    info.Clear();
                }
            }


        }//CheckFileInclusion
         //---------------------------------------
        public static string ConvertSizeToString(ulong nSize)
        {
            //HERE WE GET THE APPROPRIATE UNIT i.e B , KB, MB, GB
            string s;
            // Picks the largest binary unit not above the value and formats it with up to two
            // decimals. Example: 1,572,864 gives "1.5 MB", 5,000,000,000 gives "4.66 GB", 1023
            // gives "1023 B".
            float temp = 0;
            // 1024, 1,048,576, 1,073,741,824 and 1,099,511,627,776; these powers of two convert to
            // ulong exactly.
            ulong k = (ulong)(Math.Pow(1024.0, 1.0));
            ulong m = (ulong)(Math.Pow(1024.0, 2.0));
            ulong g = (ulong)(Math.Pow(1024.0, 3.0));
            ulong t = (ulong)(Math.Pow(1024.0, 4.0));

            // If it's larger than a Terabyte...
            if (nSize >= t)
            {
                // Values of 1 TB and above stay in TB; there is no larger unit.
                temp = (float)nSize / (float)t;
                s = String.Format("{0:0.##} TB", temp);
            }
            // If it's larger than a Gigabyte...
            else if (nSize >= g)
            {
                temp = (float)nSize / (float)g;
                s = String.Format("{0:0.##} GB", temp);
            }
            // If it's larger than a size of Megabyte...
            else if (nSize >= m)
            {
                temp = (float)nSize / (float)m;
                s = String.Format("{0:0.##} MB", temp);
            }
            // If it's larger than a size of Kilobyte...
            else if (nSize >= k)
            {
                temp = (float)nSize / (float)k;
                s = String.Format("{0:0.##} KB", temp);
            }
            // Otherwise...
            else
            {
                // Below 1024 the value prints as a whole number of bytes, so 0 gives "0 B".
                temp = nSize;
                s = String.Format("{0} B", (long)temp);
            }

            return s;
        }

        /// <summary>
        /// One set of scan filters: hidden and system skipping, subfolder recursion, drive
        /// locality, extension and name masks, regex masks, and the per-path rule dictionaries.
        /// Scanner holds one for global rules, one default, and callers pass their own.
        /// </summary>
        public class ScanOptions
        {
            public bool m_bSkipHidden;
            public bool m_bSkipSystem;
            /// <summary>
            /// Read through IsIncludeSubDir. When false, SearchDirectory counts only the files
            /// directly in each listed folder.
            /// </summary>
            public bool m_bIncludeSub;
            /// <summary>
            /// When false, IsPathExcluded asks IsDriveLocal and excludes every path it reports as
            /// non-local.
            /// </summary>
            public bool m_bAllowNonLocalDrives;
            public String _sIncludeRegexMask;
            public String _sExcludeRegexMask;
            /// <summary>
            /// Set by the caller. The scanner applies a regex only when its mask string is
            /// non-empty and its matcher is not null.
            /// </summary>
            public Regex regexIncludeMatcher;
            public Regex regexExcludeMatcher;
            /// <summary>
            /// Lowercased extensions with a leading dot, as built by GenerateExtensionsList; ".*"
            /// accepts any extension.
            /// </summary>
            public List<String> m_aIncludeExtMasks;
            public List<String> m_aExcludeExtMasks;
            /// <summary>
            /// Exact file names to skip. CreateFileFilters appends to it on each call and never
            /// clears it.
            /// </summary>
            public List<String> m_aExcludeFileMask;
            /// <summary>
            /// Null until AddOCRRules runs, and IsFileOCR answers false while it is null.
            /// </summary>
            List<string> _OCRExtensions;

            object lockO = new object();

            /// <summary>
            /// Per-path exclusion and inclusion rules keyed by normalised path, or by the global
            /// key for "$ALL$". The DepthComparer sets the order in which IsPathExcluded tests
            /// them.
            /// </summary>
            private SortedDictionary<string, GlobalRuleObj> _dExcludedPaths;
            /// <summary>
            /// Size limits keyed by normalised folder path or the global key; GetSizeRule takes the
            /// first matching key in this order.
            /// </summary>
            private SortedDictionary<string, long> _dSizeLimit;
            /// <summary>
            /// Date limits per path; GetModDateRule takes the latest date among all matching keys.
            /// </summary>
            private SortedDictionary<string, DateTime> _dModDateLimit;
            private bool _bIsLocalDrivesLoaded = false;
            private List<DriveInfo> localDrives = new List<DriveInfo>();

            /// <summary>
            /// After construction all three rule containers exist, so the Is...Created checks hold
            /// for any instance built here.
            /// </summary>
            public ScanOptions()
            {
                m_bSkipHidden = false;
                m_bSkipSystem = false;
                m_bIncludeSub = true;
                m_bAllowNonLocalDrives = true;
                _sIncludeRegexMask = String.Empty;
                _sExcludeRegexMask = String.Empty;
                m_aExcludeFileMask = new List<String>();
                m_aExcludeExtMasks = new List<String>();
                m_aIncludeExtMasks = new List<String>();
                regexIncludeMatcher = null;
                regexExcludeMatcher = null;
                CreateExcludedPathsList();
                _dSizeLimit = new SortedDictionary<string, long>(new DepthComparer());
                _dModDateLimit = new SortedDictionary<string, DateTime>();
                _dExcludedPaths = new SortedDictionary<string, GlobalRuleObj>(new DepthComparer());

            }
            /// <summary>
            /// Creates the date rule dictionary if missing and otherwise empties it, leaving a
            /// usable empty set either way.
            /// </summary>
            public void CreateModDateLimitRules()
            {
                if (_dModDateLimit == null)
                {
                    _dModDateLimit = new SortedDictionary<string, DateTime>(new DepthComparer());
                }
                else
                {
                    ClearModDateLimitRules();
                }

            }
            /// <summary>
            /// Same create-or-clear pattern for size limits.
            /// </summary>
            public void CreateSizeLimitRules()
            {
                if (_dSizeLimit == null)
                {
                    _dSizeLimit = new SortedDictionary<string, long>(new DepthComparer());
                }
                else
                {
                    ClearSizeLimitRules();
                }
            }
            /// <summary>
            /// Same create-or-clear pattern for path rules.
            /// </summary>
            public void CreateExcludedPathsList()
            {
                if (_dExcludedPaths == null)
                    _dExcludedPaths = new SortedDictionary<string, GlobalRuleObj>(new DepthComparer());
                else
                    ClearExcludedPathsList();
            }
            public void ClearSizeLimitRules()
            {
                _dSizeLimit.Clear();
            }
            public void ClearModDateLimitRules()
            {
                _dModDateLimit.Clear();
            }
            public void ClearExcludedPathsList()
            {
                _dExcludedPaths.Clear();
            }

            /// <summary>
            /// Add and remove methods return silently while this is false.
            /// </summary>
            public bool IsExcludedPathsListInitialized()
            {
                return (_dExcludedPaths != null);
            }
            public bool IsSizeLimitRulesCreated()
            {
                return (_dSizeLimit != null);
            }
            public bool IsModDateLimitRulesCreated()
            {
                return (_dModDateLimit != null);
            }
            /// <summary>
            /// Stores a rule under a normalised key and merges it with any rule already at that
            /// key. "$ALL$" maps to the global key, and folder rules are normalised through
            /// Platform.AppendBS unless they already end with the directory separator.
            /// </summary>
            public void AddGlobalRule(GlobalRuleObj Rule)
            {
                {
                    if (!IsExcludedPathsListInitialized())
                        return;
                    // Rules with no path or an Invalid type are ignored.
                    if (String.IsNullOrEmpty(Rule.Path) || Rule.RuleType == ExcludeRule.Invalid)
                        return;
                    String stToInsert = Rule.Path;
                    //Check if it is To append a backslash at the end : 
                    //i.e. If it is a folder, append '\' , if it is a file simply enter the filepath , if it is both , skip this process
                    try
                    {
                        System.Diagnostics.Debug.Print("Adding Global Rule for Path : <{0}> With Directory separator {1}",
                            stToInsert, Path.DirectorySeparatorChar.ToString());

                        bool bIsGlobalRule = false;
                        // "$ALL$" in any letter case becomes the global key and is not treated as
                        // a folder path.
                        if (String.Compare(stToInsert, "$ALL$", true) == 0 )
                        {
                            bIsGlobalRule = true;
                            stToInsert = Scanner._GlobalGUID;
                        }
                        else if ((Rule.RuleType & ExcludeRule.Folder) == ExcludeRule.Folder && !stToInsert.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                                stToInsert = Platform.AppendBS(stToInsert);
                        }
                        // GlobalRuleObj is a class, so the changes below act on the stored object
                        // itself.
                        if (_dExcludedPaths.ContainsKey(stToInsert))
                        {
                            GlobalRuleObj ExPath = new GlobalRuleObj();
                            if (_dExcludedPaths.TryGetValue(stToInsert, out ExPath))
                            {
                                //this unlike the below (similar) case the new incoming rule overrules the old one
                                if (ExPath.maskType == MaskType.MaskExclude && Rule.maskType == MaskType.MaskInclude)
                                {
                                    // An include rule replacing an exclude one at the same key
                                    // switches the entry to include when neither has extension
                                    // masks, then carries on into the shared merge below.
                                    if (Rule.ExtMasks.Count == 0 && ExPath.ExtMasks.Count == 0)
                                        ExPath.maskType = Rule.maskType;//new: the mask type must always be Mask_Include, after this patch ...
                                    else if (Rule.ExtMasks.Count > 0 && ExPath.ExtMasks.Count >= 0)
                                    {
                                        // An include rule with extension masks replaces the stored
                                        // list instead of adding to it, then carries on into the
                                        // shared merge.
                                        ExPath.maskType = Rule.maskType;
                                        ExPath.ExtMasks.Clear();
                                        ExPath.ExtMasks.AddRange(Rule.ExtMasks);
                                        //new : the masks must also be overwritten rather than merged for this case.
                                    }
                                    else if (Rule.ExtMasks.Count == 0 && ExPath.ExtMasks.Count > 0)
                                    {
                                        // An include rule without masks meeting an exclude rule
                                        // with masks keeps the exclude rule and its masks; it only
                                        // fills in size and time limits that were unset. Example:
                                        // stored exclude [".tmp"] plus include without masks
                                        // leaves exclude [".tmp"].
                                        if (ExPath.SizeRule == 0 && Rule.SizeRule > 0)
                                        {
                                            ExPath.SizeRule = Rule.SizeRule;
                                        }
                                        if (ExPath.TimeRule == DateTime.MinValue && Rule.TimeRule != DateTime.MinValue)
                                        {
                                            ExPath.TimeRule = Rule.TimeRule;
                                        }
                                        _dExcludedPaths[stToInsert] = ExPath;
                                        return;
                                    }
                                }
                                else if (ExPath.maskType == MaskType.MaskInclude && Rule.maskType == MaskType.MaskExclude)
                                {
                                    return;//if it is already include, a new  same path exclusion rule does not overwrite it....
                                }
                                //now those remaining cases in which the masktypes are similar
                                // Rules with the same mask type combine. Rule types OR together,
                                // regex masks are joined with "|", and extension lists append. The
                                // newer rule's IncludeSubDir wins, and size and time limits fill
                                // in only where they are unset.
                                ExPath.RuleType |= Rule.RuleType;
                                // Regex masks join with "|", so the stored regex matches whatever
                                // either rule matched.
                                ExPath.MergeMasks(Rule.GetRegexMask());
                                ExPath.UpdateMask(Rule.ExtMasks);

                                ExPath.IncludeSubDir = Rule.IncludeSubDir;
                                //NEW PARTS
                                if (ExPath.SizeRule == 0 && Rule.SizeRule > 0)
                                {
                                    ExPath.SizeRule = Rule.SizeRule;
                                }
                                if (ExPath.TimeRule == DateTime.MinValue && Rule.TimeRule != DateTime.MinValue)
                                {
                                    ExPath.TimeRule = Rule.TimeRule;
                                }
                                _dExcludedPaths[stToInsert] = ExPath;
                            }
                            return;
                        }
                        else
                        {
                            // The new entry copies type, masks, subfolder flag, mask type and
                            // limits. The path itself lives only in the dictionary key; Path is
                            // set only for the global rule.
                            GlobalRuleObj NewGlobalRule = new GlobalRuleObj();
                            NewGlobalRule.RuleType = Rule.RuleType;
                            NewGlobalRule.MergeMasks(Rule.GetRegexMask());
                            NewGlobalRule.UpdateMask(Rule.ExtMasks);
                            NewGlobalRule.IncludeSubDir = Rule.IncludeSubDir;
                            NewGlobalRule.maskType = Rule.maskType;
                            NewGlobalRule.TimeRule = Rule.TimeRule;
                            NewGlobalRule.SizeRule = Rule.SizeRule;
                            if(bIsGlobalRule)
                                NewGlobalRule.Path = Scanner._GlobalGUID;
                            _dExcludedPaths[stToInsert] = NewGlobalRule;
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures, such as an invalid combined regex, are printed and the rule is
                        // dropped or left partly merged.
                        Console.WriteLine("AddGlobalRule Exception :\n {0}", e);
                    }
                }
            }
            /// <summary>
            /// The list is copied, so later changes to the caller's list do not affect IsFileOCR.
            /// </summary>
            public void AddOCRRules(List<string> OCRExtensions)
            {
                _OCRExtensions = new List<string>(OCRExtensions);
            }
            //Adds a collection of Rules
            public void AddGlobalRules(List<GlobalRuleObj> ExcludeRules)
            {
                {
                    if (ExcludeRules == null)
                        return;
                    if (!IsExcludedPathsListInitialized())
                        return;
                    // Rules are added in list order, and order matters because AddGlobalRule
                    // resolves conflicts between rules at the same key.
                    foreach (GlobalRuleObj eRule in ExcludeRules)
                    {
                        AddGlobalRule(eRule);
                    }
                }
            }
            /// <summary>
            /// Clears one rule flag from the entry at a path and deletes the entry once no flags
            /// remain.
            /// </summary>
            public void RemoveExcludedPath(String stPath, ExcludeRule Rule)
            {
                {
                    if (!IsExcludedPathsListInitialized())
                        return;
                    if (String.IsNullOrEmpty(stPath))
                        return;
                    String stToRemove = stPath;
                    //Check if it is To append a backslash at the end : 
                    //i.e. If it is a folder, append '\' , if it is a file simply enter the filepath , if it is both , skip this process
                    try
                    {
                        if ((Rule & ExcludeRule.Folder) == ExcludeRule.Folder && !stToRemove.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                        {
                                stToRemove = Platform.AppendBS(stToRemove);
                        }
                        if (_dExcludedPaths.ContainsKey(stToRemove))
                        {
                            GlobalRuleObj ExPath = new GlobalRuleObj();
                            if (_dExcludedPaths.TryGetValue(stToRemove, out ExPath))
                            {
                                // When the entry does not carry the flag being removed, it is left
                                // as it is.
                                if ((ExPath.RuleType & Rule) == 0)//if Param Rule IS Not a member of RuleType
                                    return;//nothing will be removed, the path already contains other rules for this path

                                // Only the given rule flag is removed. The entry is deleted once
                                // no flags remain.
                                ExPath.RuleType &= ~Rule; //Remove the Rule from the Flags
                                // Example: an entry of FileFolder (3) minus File (1) leaves Folder
                                // (2) and stays; removing Folder next leaves 0 and deletes it.
                                // Removing Invalid (0xFF) clears every flag at once.
                                if (ExPath.RuleType == 0)
                                    _dExcludedPaths.Remove(stToRemove);
                            }//TryGetValue
                            return;
                        } //END ContainsKEY

                        else
                        {
                            return;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Sets or replaces the byte limit for a folder, or the global limit when bGlobal is
            /// true, in which case stPath is ignored.
            /// </summary>
            public void AddSizeRule(String stPath, long nSizeinBytes, bool bGlobal = false)
            {

                {
                    if (!IsSizeLimitRulesCreated())
                        return;
                    // Limits of 0 or below are rejected, since 0 means no limit elsewhere.
                    if ((String.IsNullOrEmpty(stPath) && !bGlobal) || nSizeinBytes <= 0)
                        return;
                    String stToInsert = bGlobal ? Scanner._GlobalGUID : stPath;
                    //Check if it is To append a backslash at the end : 
                    //i.e. If it is a folder, append '\' , if it is a file simply enter the filepath , if it is both , skip this process
                    try
                    {
                        // The same normalisation as folder rules, so a path with or without a
                        // trailing separator reaches the same key.
                        if (!bGlobal) stToInsert = Platform.AppendBS(stToInsert);
                        if (_dSizeLimit.ContainsKey(stToInsert))
                            _dSizeLimit[stToInsert] = nSizeinBytes;
                        else
                            _dSizeLimit.Add(stToInsert, nSizeinBytes);
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Removing a key that is absent leaves the dictionary unchanged.
            /// </summary>
            public void RemoveSizeRule(String stPath, bool bGlobal = false)
            {

                {
                    if (!IsSizeLimitRulesCreated())
                        return;
                    if (String.IsNullOrEmpty(stPath) && !bGlobal)
                        return;
                    String stToRemove = bGlobal ? Scanner._GlobalGUID : stPath;
                    //Check if it is To append a backslash at the end : 
                    //i.e. If it is a folder, append '\' , if it is a file simply enter the filepath , if it is both , skip this process
                    try
                    {
                        if (!bGlobal) stToRemove = Platform.AppendBS(stToRemove);
                        _dSizeLimit.Remove(stToRemove);
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Sets or replaces the oldest write time accepted under a folder, or globally with
            /// bGlobal.
            /// </summary>
            public void AddModDateRule(String stPath, DateTime nModDate, bool bGlobal = false)
            {
                {

                    if (!IsModDateLimitRulesCreated())
                        return;
                    // && binds tighter than ||, so the call is rejected for an empty path without
                    // bGlobal, or for any date at or before DateTime.MinValue.
                    if (String.IsNullOrEmpty(stPath) && !bGlobal || nModDate <= DateTime.MinValue)
                        return;
                    String stToInsert = bGlobal ? Scanner._GlobalGUID : stPath;
                    //Check if it is To append a backslash at the end : 
                    //i.e. If it is a folder, append '\' , if it is a file simply enter the filepath , if it is both , skip this process
                    try
                    {
                        if (!bGlobal) stToInsert = Platform.AppendBS(stToInsert);
                        if (_dModDateLimit.ContainsKey(stToInsert))
                            _dModDateLimit[stToInsert] = nModDate;
                        else
                            _dModDateLimit.Add(stToInsert, nModDate);
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Mirror of RemoveSizeRule for date limits.
            /// </summary>
            public void RemoveModDateRule(String stPath, bool bGlobal = false)
            {
                {

                    if (!IsModDateLimitRulesCreated())
                        return;
                    if (String.IsNullOrEmpty(stPath) && !bGlobal)
                        return;
                    String stToRemove = bGlobal ? Scanner._GlobalGUID : stPath;
                    //Check if it is To append a backslash at the end : 
                    //i.e. If it is a folder, append '\' , if it is a file simply enter the filepath , if it is both , skip this process
                    try
                    {
                        if (!bGlobal) stToRemove = Platform.AppendBS(stToRemove);
                        _dModDateLimit.Remove(stToRemove);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Turns semicolon-separated patterns into extension lists. Returns false only when
            /// both are empty. Example: include "*.doc; *.pdf" gives [".doc", ".pdf"]; exclude
            /// "*.tmp;Thumbs.db" gives [".tmp"] plus the file name "thumbs.db".
            /// </summary>
            public bool CreateFileFilters(String stIncludeMasks = null, String stExcludeMasks = null)
            {
                if (String.IsNullOrEmpty(stIncludeMasks) && String.IsNullOrEmpty(stExcludeMasks))
                    return false;

                if (!String.IsNullOrEmpty(stIncludeMasks))
                {
                    //first filter the include list so it does not include any of the excluded extentions
                    string filteredIncludeStr = FilterExcludedExtensions(stIncludeMasks, stExcludeMasks);

                    // The include list is replaced on each call, not merged.
                    m_aIncludeExtMasks = GenerateExtensionsList(stIncludeMasks);
                }
                if (!String.IsNullOrEmpty(stExcludeMasks))
                {
                    // Entries without a leading dot are moved to the name list right after the
                    // exclude list is built.
                    m_aExcludeExtMasks = GenerateExtensionsList(stExcludeMasks);
                    GenerateExcludedFileNamesList();
                }
                return true;
            }
            /// <summary>
            /// Moves every exclude entry that does not start with a dot into m_aExcludeFileMask.
            /// Names arrive lowercased, and the scanner matches them against file names
            /// case-sensitively.
            /// </summary>
            private void GenerateExcludedFileNamesList()
            {
                for (int i = 0; i < m_aExcludeExtMasks.Count; i++)
                {
                    if (String.IsNullOrEmpty(m_aExcludeExtMasks[i])) continue;
                    // IndexOf returns -1 for "readme" and 6 for "thumbs.db"; both are names, not
                    // extensions.
                    if (m_aExcludeExtMasks[i].IndexOf('.') != 0)
                    {
                        m_aExcludeFileMask.Add(m_aExcludeExtMasks[i]);
                        m_aExcludeExtMasks.Remove(m_aExcludeExtMasks[i]);
                        // Stepping back re-checks the index that the next entry moved into after
                        // the removal.
                        i--;
                    }
                }
            }


            /// <summary>
            /// Matches the lowercased, trimmed extension against the list set by AddOCRRules. Bad
            /// paths and an unset list both give false.
            /// </summary>
            public bool IsFileOCR(string path)
            {
                try
                {
                    FileInfo flInfo = new FileInfo(path);
                    if (_OCRExtensions.Contains(flInfo.Extension.ToLower().Trim()))
                        return true;
                }
                catch (Exception)
                {

                }
                return false;
            }
            /// <summary>
            /// Returns true when the path falls outside the allowed drives or any matching rule
            /// rejects it, and false when an include rule accepts it or nothing rejects it. Rules
            /// are tried in the DepthComparer order of _dExcludedPaths, and the first decisive
            /// entry wins.
            /// </summary>
            public bool IsPathExcluded(String stPath, ExcludeRule Rule, bool bInclusionRulePassed = true)
            {
                try
                {
                    {
                        // The drive check runs before any rule, so a non-local path is excluded
                        // even without rules.
                        if (!IsDriveTypeIncluded(stPath))
                        {
                            return true;
                        }
                        if (!IsExcludedPathsListInitialized())
                            return false;
                        bool bIsStPathFolderPath = false;
                        String stDir = stPath;
                        //Check if it is To append a backslash at the end : 
                        //i.e. If it is a folder, append '\' , if it is a file simply enter the filepath , if it is both , skip this process
                        if ((Rule & ExcludeRule.Folder) == ExcludeRule.Folder)
                        {
                            bIsStPathFolderPath = true;
                            // Folder paths are normalised like folder keys, so "/a/b" and "/a/b/"
                            // compare equal to the key "/a/b/".
                            stDir = Platform.AppendBS(stDir);
                        }
                        foreach (KeyValuePair<string, GlobalRuleObj> entry in _dExcludedPaths)
                        {
                            if (Scanner.s_EvtAbortScanning.WaitOne(0))
                            {
                                System.Diagnostics.Debug.Print("--- Scanner.IsPathExcluded1 -> Abort Scanning Signal received. return.");
                                // While an abort is pending, every path counts as excluded, so
                                // nothing more is added.
                                return true;
                            }

                            //FIRST CHECK IF ANY OF THE RULES ARE IN CONFLICT, THEN DECIDE :
                            if (
                                !(String.Compare(entry.Key, 0, stDir, 0, entry.Key.Length, false) != 0 ||
                                ((entry.Value.RuleType | ExcludeRule.Folder) != ExcludeRule.Folder && entry.Key.Length != stDir.Length)) || IsGlobalRule(entry.Key) && (entry.Value.RuleType | ExcludeRule.Folder) == ExcludeRule.Folder//If the Path in the list is not a folder rule and sizes differ , discard
                                )
                            {
                                // The entry applies when its key is a case-sensitive prefix of the
                                // path and it is folder-only, or when the key equals the path
                                // exactly, or when it is the global key with a folder-only type.
                                // Example: key "/a/" of type Folder matches "/a/b/c.txt/"; with
                                // type File it would need the path "/a/" exactly.
                                if (entry.Value.RuleType == ExcludeRule.Invalid)
                                {
                                    continue;//Path exists but the ruletype is Invalid anyway
                                }

                                //----EXTENSION RULES......
                                String stExt = System.IO.Path.GetExtension(stDir).ToLower();

                                // A date limit applies only when set above MinValue and a size
                                // limit only above 0; both are checked for files only.
                                bool bSizeLimit = false;
                                bool bModDateLimit = false;
                                if (entry.Value.TimeRule > DateTime.MinValue)
                                    bModDateLimit = true;
                                if (entry.Value.SizeRule > 0)
                                    bSizeLimit = true;

                                if (!bIsStPathFolderPath)
                                {
                                    // Limits are read from the file itself, so a missing file is
                                    // judged on whatever FileInfo reports for it.
                                    FileInfo PathToCheck = new FileInfo(stDir);

                                    if (bModDateLimit)
                                    {
                                        // A file last written before the rule's date is excluded,
                                        // whatever the rule's mask type.
                                        if (PathToCheck.LastWriteTime < entry.Value.TimeRule)
                                        {
                                            return true;//File FAILED the Mod Date Rule
                                        }
                                    }
                                    if (bSizeLimit)
                                    {
                                        // A file larger than the rule's byte limit is excluded.
                                        if (PathToCheck.Length > entry.Value.SizeRule)
                                        {
                                            return true;//File Failed the SizeRule
                                        }
                                    }
                                    // Include rules reject files that fail their own regex or
                                    // extension list. Example: include rule on "/docs/" with
                                    // [".pdf"] excludes "/docs/a.txt".
                                    if (entry.Value.maskType == MaskType.MaskInclude)
                                    {
                                        //--------APPLY FILTERS--------
                                        if (entry.Value.GetRegexMask() != null && entry.Value.GetRegexMask().Length > 0 && entry.Value.GetRegexRuleMatcher() != null)
                                        {
                                            if (!entry.Value.IsRegexRuleMatch(stDir))
                                                return true;
                                        }

                                        if (entry.Value.ExtMasks != null && entry.Value.ExtMasks.Count > 0)
                                        {
                                            if (!(entry.Value.ExtMasks.Contains(stExt) || entry.Value.ExtMasks.Contains(".*")))
                                                return true;
                                        }
                                    }


                                }
                                if (Scanner.s_EvtAbortScanning.WaitOne(0))
                                {
                                    System.Diagnostics.Debug.Print("--- Scanner.IsPathExcluded -> Abort Scanning Signal received. return.");
                                    return true;
                                }
                                // Rules with masks judge only files; for folders they are passed
                                // over, so a masked rule never excludes a whole folder.
                                if ((entry.Value.GetRegexMask().Length > 0 && entry.Value.GetRegexRuleMatcher() != null) || entry.Value.ExtMasks.Count > 0)
                                {

                                    if (bIsStPathFolderPath)//it is folder, the extension/regex mask doesn't apply
                                    {
                                        continue;

                                    }
                                    else //this is a filepath
                                    {
                                        String sRegexMask = entry.Value.GetRegexMask();
                                        //---------MATCH THE MASK----
                                        if (entry.Value.GetRegexMask().Length > 0 && entry.Value.GetRegexRuleMatcher() != null
                                            && entry.Value.IsRegexRuleMatch(stDir))
                                        {
                                            // With IncludeSubDir, a regex match anywhere below the
                                            // key decides the result: true for an exclude rule,
                                            // false for an include rule, which also stops later
                                            // entries from being checked.
                                            if (entry.Value.IncludeSubDir)//entry k means folder, if we are including its subfolders
                                            {
                                                //then we will also apply the folder Exclusion rule to the current Filepath
                                                if (String.Compare(entry.Key, 0, stDir, 0, entry.Key.Length, false) == 0 && !((Rule & entry.Value.RuleType) == ExcludeRule.Invalid))
                                                {
                                                    if (entry.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                                else if (String.Compare(entry.Key, Scanner._GlobalGUID, true) == 0)
                                                {
                                                    if (entry.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                            }
                                            else//the path has no subfolders to be included, it is only its children that are to be inclusive/exclusive
                                            {
                                                // Without IncludeSubDir the key must equal the path
                                                // itself for the regex rule to decide.
                                                if (String.Compare(entry.Key, stDir, false) == 0)
                                                //the key (folder) is a parent of the path, its children are in the exclustion list but the folder itself is not
                                                {
                                                    if (entry.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;

                                                }

                                            }
                                            continue;
                                        }
                                        else if (entry.Value.ExtMasks.Count > 0 && (entry.Value.ExtMasks.Contains(stExt) || entry.Value.ExtMasks.Contains(".*")))
                                        {
                                            // Extension matches follow the same pattern as regex
                                            // matches, with ".*" matching any extension.
                                            if (entry.Value.IncludeSubDir)//the entry means folder, we are including its subfolders so all extensions....
                                            {
                                                //then we will also apply the folder Exclusion rule to the current Filepath
                                                if (String.Compare(entry.Key, 0, stDir, 0, entry.Key.Length, false) == 0 && !((Rule & entry.Value.RuleType) == ExcludeRule.Invalid))
                                                {
                                                    if (entry.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                                else if (String.Compare(entry.Key, Scanner._GlobalGUID, true) == 0)
                                                {
                                                    if (entry.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                            }
                                            else//the path has no subfolders to be included, it is only its children that are to be inclusive/exclusive
                                            {
                                                // Without IncludeSubDir only direct children count.
                                                // Example: key "/docs/" decides for "/docs/a.tmp"
                                                // but not for "/docs/sub/a.tmp", whose normalised
                                                // parent is "/docs/sub/".
                                                String stFCandidate = Path.GetDirectoryName(stDir);
                                                stFCandidate = Platform.AppendBS(stFCandidate);
                                                if (String.Compare(entry.Key, stFCandidate, false) == 0)
                                                //the key (folder) is a parent of the path, its children are in the exclustion list but the folder itself is not
                                                {
                                                    if (entry.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }

                                            }
                                            continue;
                                        }
                                        else
                                        {
                                            ///continue to other entries of the list
                                            continue;
                                        }


                                    }


                                    //------------------------------
                                }
                                else if (!bSizeLimit && !bModDateLimit)
                                {
                                    // Plain rules without masks or limits: a file rule, or a
                                    // folder rule that does not cover subfolders, excludes an
                                    // exact key match.
                                    if ((!bIsStPathFolderPath && (entry.Value.RuleType & ExcludeRule.File) == ExcludeRule.File) || (!entry.Value.IncludeSubDir && bIsStPathFolderPath))
                                    {
                                        if (String.Compare(entry.Key, stDir, false) == 0)
                                            return true;
                                    }
                                    // With bInclusionRulePassed false, any key that is a prefix of
                                    // the path excludes it.
                                    if (!bInclusionRulePassed)
                                    {
                                        if (String.Compare(entry.Key, 0, stDir, 0, entry.Key.Length, false) == 0 && !((Rule & entry.Value.RuleType) == ExcludeRule.Invalid))
                                        {
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        // The comparison spans stDir.Length characters, so a key
                                        // shorter than the path never matches and only a key equal
                                        // to the path excludes. Example: key "/a/" excludes the
                                        // folder "/a/" but not "/a/b/" here; the scanner leaves
                                        // out "/a/b/" anyway by never descending into "/a/".
                                        if (String.Compare(entry.Key, 0, stDir, 0, stDir.Length, false) == 0 && !((Rule & entry.Value.RuleType) == ExcludeRule.Invalid))
                                        {
                                            return true;
                                        }
                                    }
                                }


                            }//IF THE ENTRY IS THE SAME TO PROBABLY CONSIDER GLOBAL RULE OR NOT TO CONSIDER GLOBAL RULE


                        }//END FOREACH
                        // No entry rejected the path.
                        return false;
                    }
                }
                catch (Exception)
                {
                    // An exception while testing rules, such as a bad path, counts as excluded.
                    return true;
                }
            }

            /// <summary>
            /// Returns the limit from the first key, in DepthComparer order, that is a
            /// case-sensitive prefix of the path, or 0 when none matches or while aborting.
            /// </summary>
            public long GetSizeRule(String stDirPath)
            {
                if (!IsSizeLimitRulesCreated())
                    return 0;
                {
                    String stDir = stDirPath;

                    long MinSizeLimit = long.MaxValue;

                    foreach (KeyValuePair<string, long> entry in _dSizeLimit)
                    {
                        if (Scanner.s_EvtAbortScanning.WaitOne(0))
                        {
                            System.Diagnostics.Debug.Print("--- Scanner.GetSizeRule -> Abort Scanning Signal received. return.");
                            return 0;
                        }

                        if (String.Compare(entry.Key, 0, stDir, 0, entry.Key.Length, false) == 0)//Only if the path is inside the folder is allowed
                        {
                            MinSizeLimit = Math.Min(MinSizeLimit, entry.Value);
                            // The loop stops at the first match, so Math.Min only ever sees that
                            // one value.
                            break;
                        }
                    }//FOREACH
                    if (MinSizeLimit == long.MaxValue)
                        MinSizeLimit = 0;
                    return MinSizeLimit;
                }
            }

            /// <summary>
            /// Returns the latest date among all keys that are prefixes of the path, so the
            /// strictest lower bound wins. Example: "/a/" at day 10 and "/a/b/" at day 20 give day
            /// 20 for "/a/b/c".
            /// </summary>
            public DateTime GetModDateRule(String stDirPath)
            {
                if (!IsModDateLimitRulesCreated())
                    return DateTime.MinValue;

                {
                    String stDir = stDirPath;

                    DateTime MaxLowerBoundDate = DateTime.MinValue;

                    foreach (KeyValuePair<string, DateTime> entry in _dModDateLimit)
                    {
                        if (String.Compare(entry.Key, 0, stDir, 0, entry.Key.Length, false) == 0)//Only if the path is inside the folder is allowed
                        {
                            MaxLowerBoundDate = (MaxLowerBoundDate.CompareTo(entry.Value) > 0 ? MaxLowerBoundDate : entry.Value);
                        }
                    }//FOREACH
                    return MaxLowerBoundDate;
                }
            }

            public bool IsSkipHiddenItems()
            {
                return m_bSkipHidden;
            }

            /// <summary>
            /// Only consulted when non-local drives are disallowed.
            /// </summary>
            public bool IsDriveTypeIncluded(String path)
            {
                if (m_bAllowNonLocalDrives) return true;
                //else, get the MAC Path of this Path if it is USB Backup, and Check if it belongs to any of mapped network drives
                //it means that it is either a network drive or a MAC USB backup. In either case, we omit such a Path. Because this
                //Path will be sent to Scanner from UI, we must have access to this list.

                return IsDriveLocal(path);
            }

            public bool IsDriveLocal(string path)
            {
                if (Platform.IsNixRunning())
                {
                    System.Diagnostics.Debug.Print("Scanner.ScanOptions.IsDriveLocal ==> Mac : test if path <{0}> doesn't exist in neither Network nor USB drives");
                    // On Unix platforms a path is local unless its exact string appears in the
                    // mapped network list or the inserted USB list.
                    return (!Platforms.OSEventsHandler.MacUSBDriveDetector.lstMappedNetwork.Contains(path) &&
                    !Platforms.OSEventsHandler.MacUSBDriveDetector.lstInsertedUSB.Contains(path));
                }
                // On platforms other than Unix every drive counts as non-local. With
                // m_bAllowNonLocalDrives false, IsPathExcluded then excludes every path.
                return false;
            }

            public bool IsSkipSystemItems()
            {
                return m_bSkipSystem;
            }

            public bool IsIncludeSubDir()
            {
                return m_bIncludeSub;
            }

            /// <summary>
            /// Turns a pattern like "*.DOC; *.pdf;" into [".doc", ".pdf"]: spaces removed, "*."
            /// turned into ".", trailing separators trimmed, lowercased, split and empty parts
            /// dropped. "*.*" becomes ".*". An empty input gives null.
            /// </summary>
            public static List<String> GenerateExtensionsList(String stPattern)
            {
                if (String.IsNullOrEmpty(stPattern))
                    return null;
                stPattern = stPattern.Replace(" ", "");
                stPattern = stPattern.Replace("*.", ".");

                stPattern = TrimTrailingSemiColon(stPattern);
                String[] astExtList = stPattern.ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<String> lstExtList = new List<String>(astExtList.Length);
                lstExtList.AddRange(astExtList);
                return lstExtList;
            }
            /// <summary>
            /// Strips trailing semicolons and spaces. Example: "a;b; ;" gives "a;b", and ";;" gives
            /// an empty string.
            /// </summary>
            private static string TrimTrailingSemiColon(string value)
            {
                int trailingSemiCount = 0;

                for (int i = value.Length - 1; i >= 0; i--)
                {
                    char c = value[i];
                    if (c == ';' || c == ' ')
                    {
                        trailingSemiCount++;
                    }
                    else
                    {
                        break;
                    }
                }
                if (trailingSemiCount > 0)
                {
                    return value.Substring(0, value.Length - trailingSemiCount);
                }
                return value;
            }


            /// <summary>
            /// Removes every exclude item followed by a semicolon from the pattern text. Example:
            /// ".doc;.tmp;.txt" with exclude ".tmp" gives ".doc;.txt". Items are lowercased, but
            /// the pattern is not.
            /// </summary>
            private String FilterExcludedExtensions(String stPattern, String stExcludePatten)
            {
                if (String.IsNullOrEmpty(stExcludePatten) || String.IsNullOrEmpty(stPattern))
                    return stPattern;
                String sPattern = stPattern;
                sPattern.TrimEnd(new char[] { ';' });
                String[] astExcludePattern = stExcludePatten.ToLower().Split(new char[] { ';' });
                List<String> lstExcludeExt = new List<String>(astExcludePattern.Length);
                lstExcludeExt.AddRange(astExcludePattern);
                foreach (string item in lstExcludeExt)
                {
                    if (String.IsNullOrEmpty(item))
                    {
                        continue;
                    }
                    string ext = item + ";";
                    sPattern = sPattern.Replace(ext, "");
                }

                return sPattern;
            }


        }

        /// <summary>
        /// Used when a scan call passes no options; its defaults skip nothing and include
        /// subfolders.
        /// </summary>
        private ScanOptions DefaultOption = new ScanOptions();
        /// <summary>
        /// Checked before the caller's options for every folder and file, so a global rule can
        /// exclude what a selection's own options allow.
        /// </summary>
        public ScanOptions GlobalOptions = new ScanOptions();
#region Definitions
        /// <summary>
        /// One stored path rule: flag type, include or exclude mask type, optional regex and
        /// extension masks, subfolder coverage, and size and date limits. AddGlobalRule merges
        /// rules that share a key into one of these.
        /// </summary>
        public class GlobalRuleObj
        {
            /// <summary>
            /// Defaults to an Invalid, exclude-type rule covering subfolders with no masks or
            /// limits. IsPathExcluded skips such an entry until a real type is set.
            /// </summary>
            public GlobalRuleObj()
            {
                RuleType = ExcludeRule.Invalid;
                RegexMask = String.Empty;
                IncludeSubDir = true;
                Path = String.Empty;
                TimeRule = DateTime.MinValue;
                SizeRule = 0;
                maskType = MaskType.MaskExclude;
                RuleMatch = null;
                ExtMasks = new List<string>();
            }
            /// <summary>
            /// With no compiled matcher, nothing matches.
            /// </summary>
            public bool IsRegexRuleMatch(String sQuery)
            {
                if (RuleMatch == null)
                    return false;
                return RuleMatch.IsMatch(sQuery);
            }
            public Regex GetRegexRuleMatcher()
            {
                return this.RuleMatch;
            }
            /// <summary>
            /// Never returns null, so callers can read Length directly.
            /// </summary>
            public String GetRegexMask()
            {
                if (!String.IsNullOrEmpty(RegexMask))
                    return RegexMask;
                return String.Empty;
            }
            bool AddMask(String Mask, MaskType type, bool isRegEx = false)
            {
                if (String.IsNullOrEmpty(Mask))
                    return false;
                Boolean bResult = false;
                String stRegEx;
                if (!isRegEx)
                {
                    bResult = RegexMaker.MakeRegEx(Mask, out stRegEx);
                }
                else
                {
                    bResult = true;
                    stRegEx = Mask;
                }
                if (!bResult || String.IsNullOrEmpty(stRegEx))
                    return false;


                RegexMask = stRegEx;
                RuleMatch = null;
                RuleMatch = new Regex(RegexMask);
                maskType = type;
                return true;
            }

            /// <summary>
            /// Appends a pattern with "|" and recompiles. Example: "\.log$" merged with "^tmp"
            /// becomes "\.log$|^tmp". An invalid pattern throws from the Regex constructor.
            /// </summary>
            public void MergeMasks(String stMaskParam)
            {
                if (!String.IsNullOrEmpty(stMaskParam))
                {
                    //first place the pipe | :
                    if (this.RegexMask.Length > 0)
                    {
                        this.RegexMask = this.RegexMask + "|" + stMaskParam;
                    }
                    else
                    {
                        this.RegexMask = stMaskParam;
                    }
                    RuleMatch = null;
                    RuleMatch = new Regex(this.RegexMask);
                }
            }
            /// <summary>
            /// Appends without removing duplicates; the list passed in must not be null.
            /// </summary>
            public void UpdateMask(List<string> sExtensions)
            {
                this.ExtMasks.AddRange(sExtensions);
            }
            /// <summary>
            /// Regex text is appended with "|" and recompiled; plain text is split into extensions
            /// and appended to ExtMasks.
            /// </summary>
            public void UpdateMask(String stMaskParam = null, bool isRegEx = false)
            {
                if (!String.IsNullOrEmpty(stMaskParam))
                {
                    if (isRegEx)
                    {
                        String extToAdd = stMaskParam;
                        if (!String.IsNullOrEmpty(extToAdd))
                        {
                            if (!String.IsNullOrEmpty(RegexMask))
                            {
                                RegexMask += "|";
                                RegexMask += extToAdd;
                            }
                            else
                            {
                                RegexMask = extToAdd;
                            }
                            // If the combined pattern does not compile, RuleMatch stays null, so
                            // IsRegexRuleMatch returns false while GetRegexMask still returns the
                            // text.
                            try
                            {
                                RuleMatch = null;
                                RuleMatch = new Regex(RegexMask);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        //----------NOW UPDATE THE LIST OF FILE EXTENSIONS TO SKIP BACKING UP
                        //THIS ON HOW IT IS IMPLEMENTED IS CRITICAL, AS THE UI RULES ARE PASSED TO SCANNER AFTERWARDS!!!
                        //THIS MEANS THE  ORDER OF THESE RULES IS IMPORTANT , IF A FOLDER OMITTING SOME OF ITS FILE EXTENSIONS 
                        //IS ADDED BEFORE ONE WITH NO FILE EXTENSIONS NOTES : 
                        //  1) IT EITHER OVERRIDES WITH NO EXTENSION RULE, BECAUSE NO EXTENSION IS INDICATED AND THIS IS A MOD DATE RULE
                        //  2) IT JUST ADDS THE NEW EXTENSIONS TO THE PREVIOUS RULES OF FILE EXCLUDE TYPES...
                        ExtMasks.AddRange(ScanOptions.GenerateExtensionsList(stMaskParam));
                    }

                }
            }
            /// <summary>
            /// Removes every mask but keeps type, limits and subfolder coverage.
            /// </summary>
            public void ClearMasks()
            {
                RegexMask = String.Empty;
                RuleMatch = null;
                ExtMasks.Clear();
            }

            /// <summary>
            /// Set only for the global rule; other entries keep their path in the dictionary key.
            /// </summary>
            public String Path;
            public ExcludeRule RuleType;
            public List<String> ExtMasks;//if it is null or empty, no list of extensions of the file are to be ignored
            String RegexMask;
            Regex RuleMatch;

            /// <summary>
            /// Decides whether a matching rule excludes (true from IsPathExcluded) or includes
            /// (false).
            /// </summary>
            public MaskType maskType;
            public bool IncludeSubDir;
            /// <summary>
            /// DateTime.MinValue means no date limit.
            /// </summary>
            public DateTime TimeRule;
            /// <summary>
            /// 0 means no size limit.
            /// </summary>
            public long SizeRule;
        }

        /// <summary>
        /// Bit flags: File and Folder combine into FileFolder. Invalid sets all eight low bits, so
        /// removing it through RemoveExcludedPath clears every flag.
        /// </summary>
        public enum ExcludeRule
        {
            File = 0x01,
            Folder = 0x02,
            FileFolder = 0x03,
            Invalid = 0xFF
        }
        /// <summary>
        /// Inc and Exc are aliases with the same values as MaskInclude and MaskExclude.
        /// </summary>
        public enum MaskType
        {
            MaskInclude = 0x00,
            MaskExclude = 0x01,
            Inc = MaskInclude,
            Exc = MaskExclude,
        }

#endregion


        /// <summary>
        /// Static and shared by every scanner and option set. Once Set, every loop that polls it
        /// returns early, and it stays signalled until Reset, so it must be reset before the next
        /// scan.
        /// </summary>
        public static System.Threading.ManualResetEvent s_EvtAbortScanning = new System.Threading.ManualResetEvent(false);




    }//CLASS

}//NAMESPACE
