/*
 * Copies backed-up files into a local hybrid repository folder. It also holds the backup manager's
 * event relays and small helpers. ReIndexHybridBackup pages through the versioning database and
 * picks the records whose hybrid copy is missing or out of date. It sorts them and feeds each one
 * to ApplyHybridBackup, which resolves the destination, applies filters, size and path-length
 * checks, copies the file and records it in the hybrid DB. File names travel base64-encoded in
 * UploadedFileInfo.sFileName and are decoded with sDecodeFrom64. The rest relays online-handler
 * events, saves and loads the last backup date, reads GSXML fields, reacts to network changes and
 * builds UI progress messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LanreNor;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Net.NetworkInformation;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using Dalvonia.WifiManager;
using Dalvonia.HybridBackup;
using Dalvonia.xDeltaManager;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        /// <summary>
        /// "this" is not synchronzied, you must synch in the triggring caller 
        /// </summary>
        private void ReIndexHybridBackup()
        {
            // Everything below runs inside this try, and its finally sends one last
            // ReindexProgress with the done flag set. The UI is therefore told the re-index ended
            // on every exit path: the early return for an empty list, a database read failure, an
            // abort or a normal finish.
            try
            {
                CoreStaticMembers.ologger.LogToFile("Begin Hybrid Re-Index");

                // This runs before any ApplyHybridBackup call further down, and that method
                // consults _hybridFiltersManager for every candidate file.
                InitializeHybridFiltersManager();

                #region get size of the backup files in the DB that doesnt exist in the hybrid folder
                //query backup files that doesn not exist in the hybrid folder

                ulong totalHybridSize = 0;

                // With the limit off, totalHybridSize stays 0 and is only logged. Both later
                // comparisons against it sit behind this same setting.
                if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                {
                    // One GiB is 1073741824 bytes. The setting is cast to ulong before the
                    // multiply, so the product is computed in 64 bits. For example, HybridSizeinGB
                    // 5 gives 5 × 1073741824 = 5368709120 bytes.
                    ulong mult = 1024 * 1024 * 1024;
                    totalHybridSize = (ulong)Settings.GetInstance()._Configurations.HybridSizeinGB * mult;
                }

                CoreStaticMembers.ologger.LogToFile("Starting Cross-referencing backed up files with hybrid repo");

                //here, we'll almost stop everything, restart the file queue and manually workon reindex 
                this.Stop(true);

                //send "initialising re-index message to UI"
                ReindexProgress(0, 0, 0, 0, false);

                // Candidates from every database page are collected here first, then sorted, and
                // only after that is anything copied.
                List<VersioningInfoEx> lReindexLst = new List<VersioningInfoEx>();
                int i = 0;
                // This holds the current page of records. The loop below keeps fetching while the
                // last page came back full.
                Dictionary<ulong, VersioningInfoEx> whereSizeInfo;
                do
                {
                    // PagedGet reads from offset i with a page size of 100000, and any non-zero
                    // return is an error code. For example, 250000 rows are read as pages at
                    // offsets 0, 100000 and 200000. The third page holds 50000 entries, so the
                    // loop stops. A row count that is an exact multiple of 100000 costs one extra
                    // empty read, which then ends the loop.
                    int ret = CoreStaticMembers.oVersioningManager.PagedGet(i, 100000, out whereSizeInfo); 
                    if (ret != 0)
                    {
                        // A failed page read aborts the whole re-index before anything is copied.
                        // The outer catch logs it and the finally reports completion.
                        throw new Exception("Failed reading from DB. Err: " + ret);
                    }

                    foreach (var item in whereSizeInfo)
                    {
                        string fullFileName = item.Value.m_sItemFullPath;
                        // The flags are copied into a local value, so OR-ing in the block-level
                        // bit below leaves the record's own m_flags unchanged.
                        ulong flags = item.Value.m_flags;

                        bool isBLFile = false;
                        // For block-level change records the ZV20 bit is added before
                        // GetHybridPath is called. The log lines below treat the resulting path as
                        // the block-level file's base file in the repo. isBLFile then switches the
                        // selection rules used further down.
                        if ((flags & (uint)FileFlags.FileFlagValues.IsBlockLevelChange) == (uint)FileFlags.FileFlagValues.IsBlockLevelChange)
                        {
                            flags |= (uint)FileFlags.FileFlagValues.IsBlockLevelZV20File;
                            isBLFile = true;
                        }

                        // The hybrid location depends on both the original path and the adjusted
                        // flags, so the same file with different flags can map to a different
                        // place.
                        string hybridPath = GetHybridPath(fullFileName, flags);

                        //Check if file exists in hybrid path and if it's newer
                        if (File.Exists(hybridPath))
                        {
                            Boolean skipFile = false;
                            // A hybrid copy whose last write time is at or after the database
                            // modification date counts as current. For example, a hybrid file
                            // written at 10:05 for a record modified at 10:00 is skipped.
                            if (File.GetLastWriteTimeUtc(hybridPath) >= item.Value.m_ModDate)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" already exists in Hybrid Repository in \"{1}\". And the hybrid version's modification date is either the same or newer than the one backed up... [Skipping File]",
                                                                                                                                                                                    item.Value.m_sItemFullPath,
                                                                                                                                                                                    hybridPath));
                                skipFile = true;
                            }

                            // For block-level records, an existing file at the hybrid path is
                            // enough to skip them, whatever its date.
                            if (isBLFile)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is a blockLevel file and the base file was found in the Hybrid repo at: \"{1}\"... [Skipping File]",
                                                                                                                                                                    item.Value.m_sItemFullPath,
                                                                                                                                                                    hybridPath));
                                skipFile = true;
                            }

                            if (!skipFile)
                            {
                                // Only a non-block-level file whose hybrid copy is older gets
                                // here. It is queued only if ShouldFileBeReIndexedInHybrid agrees.
                                if (ShouldFileBeReIndexedInHybrid(item.Value, fullFileName))
                                {
                                    lReindexLst.Add(item.Value);

                                    // The running byte total is the size denominator that
                                    // ReindexProgress reports to the UI.
                                    _totalReindexSize += item.Value.m_llSize;
                                }
                            }
                        }
                        else
                        {
                            // With no hybrid copy present, block-level records are queued only
                            // when their base file still exists. They bypass
                            // ShouldFileBeReIndexedInHybrid entirely.
                            if (isBLFile)
                            {
                                // xdeltaManager maps the original path to the base file that the
                                // block-level changes depend on. That base file is what gets
                                // copied later.
                                string basefile = xdeltaManager.GetBaseFilePath(fullFileName);
                                if (File.Exists(basefile)) //Logically, the else shouldn't exist, since all BL files are dependent on their base file stored in the backup folder
                                {
                                    lReindexLst.Add(item.Value);
                                    _totalReindexSize += item.Value.m_llSize;
                                }
                            }
                            else
                            {
                                // A non-block-level file with no hybrid copy goes through the same
                                // ShouldFileBeReIndexedInHybrid check as an outdated one.
                                if (ShouldFileBeReIndexedInHybrid(item.Value, fullFileName))
                                {
                                    lReindexLst.Add(item.Value);

                                    _totalReindexSize += item.Value.m_llSize;
                                }
                            }
                        }
                    }
                    // The offset advances by exactly the page size, matching the page-size
                    // argument passed to PagedGet.
                    i += 100000;
                }
                while (whereSizeInfo.Count == 100000);

                // The descending modification-date comparer puts the newest records first. When
                // the size limit or the free disk space runs out partway through, the newest files
                // are the ones already copied.
                lReindexLst.Sort(new VersioningInfo.CompareFilesByModDateDescending()); //All reindexed files will be sorted by most recently backed up files

                // The folder size is measured once here. After that it is kept up to date by
                // adding the length of each file copied, not by re-scanning the folder.
                ulong currentHybridFolderSize = GetHybridFolderSize();
                CoreStaticMembers.ologger.LogToFile("Current Hybrid Folder Size: " + currentHybridFolderSize + " bytes" );
                CoreStaticMembers.ologger.LogToFile("Hybrid Limit Size: " + totalHybridSize + " bytes");

                // The candidate count becomes the total that all the progress reports below divide
                // against.
                _totalReIndexCount = lReindexLst.Count;

                CoreStaticMembers.ologger.LogToFile("Cross-referencing backed up files with hybrid repo completed");

                #endregion

                CoreStaticMembers.ologger.LogToFile("Begin copying non-referenced files");

                //check if query returns files
                if (lReindexLst.Count == 0)
                {

                    // With nothing to copy, completion is reported with processed values equal to
                    // the totals. The finally then sends the same final report again.
                    CoreStaticMembers.ologger.LogToFile("Hybrid index is up to date, no files to move to repository --- Aborting");

                    ReindexProgress(this._totalReIndexCount,
                                    this._totalReindexSize,
                                    _totalReIndexCount,
                                    _totalReindexSize,
                                    true);

                    return;
                }

                

                // Each candidate is handled on its own. An exception for one file is logged by the
                // inner catch and the loop moves on to the next file.
                foreach (VersioningInfoEx files in lReindexLst)
                {
                    // The abort flag is checked before each file. Breaking out leaves the
                    // remaining files uncopied, and the finally still reports completion.
                    if (this.IsHybridReindexingAborted())
                    {
                        break;
                    }

                    try
                    {
                        // Free space is read again on every pass because each copy uses some of it
                        // up.
                        ulong driveFreeSpace = GetHybridDriveFreeSpace();

                        // This is 1024 × 1024 × 50 = 52428800 bytes.
                        ulong mega_50 = ((ulong)1024 * 1024 * 50); //50 mega free space on drive, thats what we want

                        // At or below 50 MB of free space the whole re-index stops, rather than
                        // moving on to smaller files.
                        if (driveFreeSpace <= mega_50)
                        {
                            CoreStaticMembers.ologger.LogError("Not enough space to re-index hybrid files");
                            break;
                        }

                        //check if hybrid folder + new file is < hybridSize
                        if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                        {
                            // This pre-check uses the database size of the file. A file that would
                            // reach or pass the limit is skipped with continue, so smaller files
                            // later in the list can still fit. For example, with a 10 GB limit and
                            // 9.5 GB already used, a 600 MB file is skipped and a following 200 MB
                            // file is copied.
                            ulong newHybridSize = currentHybridFolderSize + (ulong)files.m_llSize;

                            if (newHybridSize >= totalHybridSize)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File Size: " + files.m_llSize));
                                CoreStaticMembers.ologger.LogToFile(string.Format("Current Size: " + currentHybridFolderSize));
                                CoreStaticMembers.ologger.LogToFile(string.Format("New Size after file copy: " + newHybridSize));
                                CoreStaticMembers.ologger.LogToFile("File too big to move to hybrid: " + files.m_sItemFullPath);
                                continue;
                            }                           
                        }
                        
                        #region copy the file into the hybrid folder

                        // The block-level flag mapping from the scan is repeated here because the
                        // scan's local flags were not kept with the record.
                        ulong flags = files.m_flags;

                        bool isBlockLevelFile = false;
                        if ((flags & (uint)FileFlags.FileFlagValues.IsBlockLevelChange) == (uint)FileFlags.FileFlagValues.IsBlockLevelChange)
                        {
                            flags |= (uint)FileFlags.FileFlagValues.IsBlockLevelZV20File;
                            isBlockLevelFile = true;
                        }

                        // The record is shaped like an upload entry with no cache: the cache path
                        // and GUID are empty. The name is base64-encoded because ApplyHybridBackup
                        // decodes sFileName, and the modification date goes in as a UTC FILETIME,
                        // which ApplyHybridBackup turns back with FromFileTimeUtc.
                        UploadedFileInfo uploadedFileInfo = new UploadedFileInfo()
                        {
                            lFileSize = files.m_llSize,
                            lModificationDate = files.m_ModDate.ToFileTimeUtc(),
                            nFileFlags = flags,
                            sCachePath = "",
                            sFileGUID = "",
                            sFileName = this.sEncodeTo64(files.m_sItemFullPath),
                        };

                        // go turns false only when a block-level record's base file is missing.
                        // Such a record is still counted as processed below.
                        bool go = true;
                        string fileToUseInHybrid = "";
                        // assume is a block level file by:
                        if (isBlockLevelFile)
                        {
                            // For block-level files, the base file becomes the copy source, passed
                            // to ApplyHybridBackup as BLCacheFileLocation.
                            string basefilepath = xdeltaManager.GetBaseFilePath(files.m_sItemFullPath);
                            //Check file exists too
                            if (File.Exists(basefilepath))
                            {
                                fileToUseInHybrid = basefilepath;
                            }
                            else
                            {
                                //Since we cant find the base file for some reason, skip this file!
                                CoreStaticMembers.ologger.LogError("Base file could not be found in cache");
                                CoreStaticMembers.ologger.LogError("Original Path: " + files.m_sItemFullPath);
                                CoreStaticMembers.ologger.LogError("Base Path: " + basefilepath);
                                go = false;
                            }
                        }
                        string hybridFilePath;
                        if (go)
                        {
                            // isCached is false, so ApplyHybridBackup sizes the original file
                            // instead of a cache file. purgeWhenNecessary is false and is passed
                            // through to AllowFileHybridBackup. A block-level base copy also needs
                            // isCopyBLBase true for BLCacheFileLocation to be used.
                            hybridFilePath = ApplyHybridBackup(uploadedFileInfo, files.m_sItemFullPath, false, isBlockLevelFile, false, fileToUseInHybrid);

                            // A non-empty return does not prove a copy, so the folder size is
                            // updated only when the destination file actually exists.
                            if (!string.IsNullOrEmpty(hybridFilePath) && File.Exists(hybridFilePath))
                            {
                                if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                                {
                                    // The on-disk length of the hybrid file is added. Once the
                                    // running size passes the limit, the re-index stops instead of
                                    // skipping to the next file.
                                    currentHybridFolderSize += (ulong)(new FileInfo(hybridFilePath).Length);
                                    if (currentHybridFolderSize > totalHybridSize)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Hybrid limit reached");
                                        break;
                                    }
                                }
                            }
                        }

                        // The processed count rises for every file that reaches this line, copied
                        // or not. Files skipped by the size pre-check and files that throw never
                        // reach it.
                        this._totalReindexCountProcessed++;

                        //send estimate savings to UI

                        ReindexProgress(this._totalReindexCountProcessed,
                                        this._totalReindexSizeProcessed,
                                        this._totalReIndexCount,
                                        this._totalReindexSize,
                                        false);

                        #endregion
                    }
                    catch (Exception xcp)
                    {
                        // A failure on one file is logged with its path, and the loop goes on with
                        // the next candidate.
                        CoreStaticMembers.ologger.LogException("Could not hybrid file: " + (files.m_sItemFullPath ?? ""), xcp);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the per-file loop, such as a database page error.
                // The finally below still runs.
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
            finally
            {
                // The final report passes the totals as the processed values, so the UI shows the
                // re-index as finished even after an abort or a break.
                ReindexProgress(this._totalReIndexCount,
                                this._totalReindexSize,
                                _totalReIndexCount,
                                _totalReindexSize,
                                true);
            }
        }

        /// <summary>
        /// Copies one backed-up file into the hybrid folder and returns the hybrid path it worked
        /// on, or an empty string when hybrid backup is off or the file is not handled. A non-empty
        /// return does not prove the copy happened, so callers check File.Exists. Cached input
        /// comes from info.sCachePath, and that cache file and its .gsxml companion are deleted
        /// afterward.
        /// </summary>
        public string ApplyHybridBackup(UploadedFileInfo info, string fullName, bool isCached, bool isCopyBLBase = false, bool purgeWhenNecessary = true, string BLCacheFileLocation = "")
        {
            Debug.Print("BackupManager::ApplyHybridBackup for {0}", fullName);
            string HybridPath = "";
            Settings config = Settings.GetInstance();
            // Work happens only when hybrid backup is enabled and either the cache file exists or
            // the call is not cached. Otherwise the method returns an empty string and leaves the
            // cache file alone.
            if (config._Configurations.EnbaleHybridBackup && (File.Exists(info.sCachePath) || !isCached))
            {
                Debug.Print("BackupManager::ApplyHybridBackup --> Start Hybrid Process for {0}", fullName);
                bool hybridFolderCanBeCreated = false;
                // The repository folder is created on demand. If creation throws, the flag stays
                // false and the check below treats it the same as an empty folder setting.
                if (!string.IsNullOrEmpty(config._Configurations.HybridBackupFolder))
                {
                    //usher first, attempt to make the file is created
                    try
                    {
                        if (!Directory.Exists(config._Configurations.HybridBackupFolder))
                            Directory.CreateDirectory(config._Configurations.HybridBackupFolder);

                        hybridFolderCanBeCreated = true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed creating hybrid repo.");
                        CoreStaticMembers.ologger.LogException("Reason: ", ex);
                        hybridFolderCanBeCreated = false;
                        //skip to next
                    }
                }
                try
                {
                    if (!string.IsNullOrEmpty(config._Configurations.HybridBackupFolder) && hybridFolderCanBeCreated)
                    {
                        // The hash of fullName is turned into text here and parsed back with
                        // UInt64.Parse later, where it becomes the key of the hybrid DB record.
                        string FullNameHash = HashGenerator.sComputeHashForString(fullName).ToString();

                        FileFlags objFileFlags = new FileFlags(info.nFileFlags);

                        // Thumbnails are never copied. HybridPath stays empty, so the caller gets
                        // an empty string, but the cache files are still deleted afterward.
                        bool IsThumb = (objFileFlags.IsSmallThumb || objFileFlags.IsLargeThumb);

                        if (!IsThumb)
                        {
                            // Everything below works on the name decoded from info.sFileName.
                            // fullName is used only for the hash and the log messages.
                            string FileName = sDecodeFrom64(info.sFileName);
                            HybridPath = GetHybridPath(FileName, info.nFileFlags);

                            Debug.Print("\n\n\n ApplyHybridBackup With HybridBackup Folder : {0} \nand destination : {1} ", config._Configurations.HybridBackupFolder, HybridPath);
                        
                            ulong all_Bytes = 0;
                         
                            //first, check if we are not supposed to have this file in the hybrid repo
                            if (!_hybridFiltersManager.IsFileIncludedInHybrid(FileName))
                            {
                                //file is blocked
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is excluded from hybrid backup due to user rules", FileName));
                                return "";
                            }

                            // The size comes from the cache file for cached input and from the
                            // original file otherwise. If that file is missing, Length throws, the
                            // outer catch logs it, and the method still returns the hybrid path
                            // computed above.
                            all_Bytes = (ulong)(isCached ? new FileInfo(info.sCachePath).Length : new FileInfo(FileName).Length);

                            //if the file in the hybrid repo is bigger than the one about to be copied, then do not proceed with hybrid copy
                            //assume the one in the hybrid repo is newer
                            bool isfileNewer = false;
                            // An existing hybrid file larger than the source sets isfileNewer,
                            // which lets the copy go ahead without asking AllowFileHybridBackup.
                            // Otherwise only the growth is requested. For example, a 10 MB source
                            // over a 4 MB hybrid file asks for 6 MB, while over a 12 MB hybrid
                            // file it asks for nothing.
                            if (File.Exists(HybridPath))
                            {
                                ulong hybridFileSize = (ulong)(new FileInfo(HybridPath).Length);

                                if (hybridFileSize > all_Bytes)
                                    isfileNewer = true;
                                else 
                                    all_Bytes = all_Bytes - hybridFileSize; //if the function below doesnt go through, make sure we attempt less size the next time
                            }                            

                            // Destinations longer than 260 characters, the classic Windows path
                            // limit, are logged and skipped, and no copy is attempted.
                            if (!string.IsNullOrEmpty(HybridPath) && HybridPath.Length <= 260) //Don't go beyond 260!!
                            {
                                // The FILETIME from the upload info is turned back into a UTC
                                // DateTime and passed to CopyHybridFileEx as the file's date.
                                DateTime fileLastDate = DateTime.FromFileTimeUtc(info.lModificationDate);

                                try
                                {
                                    // Because of the short-circuit, AllowFileHybridBackup is not
                                    // called at all when isfileNewer is true.
                                    if ((isfileNewer == true) || (AllowFileHybridBackup(all_Bytes, purgeWhenNecessary)) == true)
                                    {
                                        // Each flag is tested by masking. Convert.ToBoolean is
                                        // true for any non-zero masked value.
                                        bool isFileCompressed = Convert.ToBoolean(info.nFileFlags & (uint)FileFlags.FileFlagValues.IsCompressed);
                                        bool isFileEncrypted = Convert.ToBoolean(info.nFileFlags & (uint)FileFlags.FileFlagValues.IsEncrypted);

                                        bool isItBackedIn7Z = Convert.ToBoolean(info.nFileFlags & (ulong)FileFlags.FileFlagValues.bIsBackedupIn7ZFile);

                                        CoreStaticMembers.ologger.LogToFile("\nHybrid File Info");
                                        CoreStaticMembers.ologger.LogToFile("######################################");
                                        CoreStaticMembers.ologger.LogToFile("Source: " + FileName);
                                        CoreStaticMembers.ologger.LogToFile("Destination: " + HybridPath);
                                        CoreStaticMembers.ologger.LogToFile("Flags: " + info.nFileFlags.ToString());
                                        CoreStaticMembers.ologger.LogToFile("Is Compressed: " + isFileCompressed.ToString());
                                        CoreStaticMembers.ologger.LogToFile("Is Encrypted: " + isFileEncrypted.ToString());
                                        CoreStaticMembers.ologger.LogToFile("Size: " + all_Bytes.ToString());
                                        CoreStaticMembers.ologger.LogToFile("######################################\n");

                                        string currentPassword = "";
                                        if (isFileEncrypted)
                                        {
                                            // The encryption password is read only for files
                                            // flagged as encrypted. It is passed to
                                            // CopyHybridFileEx together with the compressed and
                                            // encrypted flags.
                                            currentPassword = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
                                        }

                                        string actualSourceFile = FileName;

                                        bool go = true;

                                        // When copying a block-level base, a record backed up in a
                                        // 7z file is never copied. Otherwise the source switches
                                        // to BLCacheFileLocation, which must exist or the copy is
                                        // skipped.
                                        if (isCopyBLBase)
                                        {
                                            if (isItBackedIn7Z)
                                            {
                                                go = false;
                                            }
                                            else
                                            {
                                                if (!string.IsNullOrEmpty(BLCacheFileLocation) && File.Exists(BLCacheFileLocation))
                                                {
                                                    actualSourceFile = BLCacheFileLocation;
                                                }
                                                else
                                                {
                                                    CoreStaticMembers.ologger.LogError("Could not find file: " + BLCacheFileLocation);
                                                    go = false;
                                                }
                                            }
                                        }

                                        if (go)
                                        {
                                            // The source may be the base file, but FileName stays
                                            // the logical name passed along with it. A hybrid DB
                                            // record is inserted only when the copy returns true,
                                            // using all_Bytes, which may be the reduced growth
                                            // figure.
                                            if (CopyHybridFileEx(
                                                actualSourceFile,
                                                HybridPath,
                                                FileName,
                                                fileLastDate,
                                                isFileCompressed,
                                                isFileEncrypted,
                                                currentPassword))
                                            {
                                                InsertHybridRecord(UInt64.Parse(FullNameHash), FileName, (int)info.nFileFlags, all_Bytes);
                                            }
                                        }
                                    }
                                }
                                catch (Exception xp)
                                {
                                    // Copy failures are caught here so the cache cleanup that
                                    // follows still runs.
                                    CoreStaticMembers.ologger.LogError("Failed copying Hybrid file");
                                    CoreStaticMembers.ologger.LogException(xp.Message,xp);
                                }
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("Hybrid destination is longer than 260 characters, file will be skipped from hybrid backup");
                            }
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("No path specified for hybrid backup");
                    }

                    try
                    {
                        // The cache file and its .gsxml are deleted here on the normal path, and
                        // again in the finally so they also go on failure. Delete errors are
                        // ignored.
                        File.Delete(info.sCachePath);
                        File.Delete(info.sCachePath + GlobalDefs.DOT_GSXML);
                    }
                    catch(Exception)
                    {}
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed taking file into hybrid backup");
                    CoreStaticMembers.ologger.LogException("File: " + fullName);
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    Debug.Print("\n\n--------- Failed Applying Hybrid backup on {0} \n Reason : {1}\n\n", fullName, ex.Message);
                }
                finally
                {
                    // The hybrid DB is committed and disconnected when a running re-index has been
                    // aborted, or, outside a re-index, when the backup manager is aborted or
                    // paused. The field is then set to null.
                    if ((_bHybridReIndexStarted && this.IsHybridReindexingAborted()) 
                        || ((this.bBackupManagerAborted || this.bBackupManagerPaused) && !_bHybridReIndexStarted))
                    {
                        if (_hybridDB != null)
                        {
                            CoreStaticMembers.ologger.LogToFile("Abort/Pause backup detected. Committing Hybrid DB entries and disconnecting");
                            _hybridDB.ForceCommitTransactions(false);
                            _hybridDB.DisconnectDB();
                            _hybridDB = null;
                        }
                    }

                    #region Final File Transactions

                        try
                        {
                            // This second delete covers paths where the earlier cleanup was
                            // skipped by an exception. Deleting a file that is already gone does
                            // not throw, and any other error is ignored.
                            File.Delete(info.sCachePath);
                            File.Delete(info.sCachePath + GlobalDefs.DOT_GSXML);
                        }
                        catch (Exception) { }

                    #endregion
                }
            }
            // The computed path is returned even when the copy was skipped or failed. It is empty
            // only when hybrid backup is off, the input is a thumbnail, the file is filtered out,
            // or a failure came before the path was computed.
            return HybridPath;
        }

        /// <summary>
        /// Errors from the online handler are relayed to BackupManagerErrorOcurredEvent. An
        /// exception thrown by a subscriber is logged here and not passed back to the handler that
        /// raised the event.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                CoreStaticMembers.ologger.LogError("OnlineHander Error: " + errorCode);
                BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Exception);
            }
        }

        #region Upload My Files Functions

        /// <summary>
        /// Progress events are relayed unchanged, and a subscriber's exception is logged here
        /// instead of propagating to the online handler.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            try
            {
                BackupManagerProgressEvent(oProgressInfo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerActionProgress ... Ex.Message " + ex.Message, JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Exception);
            }
        }

        /// <summary>
        /// Thumbnail upload progress is not forwarded to the UI: this handler does nothing.
        /// </summary>
        private void oThumbsUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// This event is fired when the thumb files has been uploaded successfully by the OnlineHandler
        /// </summary>
        /// <param name="filesName">The File Path</param>
        /// <param name="errorCode">The Error Codes</param>
        private void oThumbsUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Send);
            // filesName and errorCode are read at the same index. An errorCode array shorter than
            // filesName throws IndexOutOfRangeException.
            for (int i = 0; i < filesName.Length; i++)
            {
                string FileNametemp = sDecodeFrom64(filesName[i].sFileName);
                CoreStaticMembers.ologger.LogToFile(" Thumbs Files Upload .... File Name ::: " + FileNametemp + "  Error Code : " + errorCode[i], JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Send);
            }
            CoreStaticMembers.ologger.LogToFile(" EXIT oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Send);
        }

        private void oCheckDeDupOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" CheckDeDup Que Complete Rcecived ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Send);
            // This only sets the flag. Nothing in this method clears it.
            bDedupQueCompleteRecieved = true;
        }
        private void onewfolderOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" newfolder Que Complete Rcecived ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Send);
            // As with the dedup queue, the flag is only set here and is not reset in this method.
            bnewfolderCompleteRecieved = true;
        }

        private void oCheckDeDupOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                Debug.Print("BackupManager::oCheckDeDupOnlineHandler_OnlineHandlerError ==> Send Error Occured < {0} >", sErrorMessage);
                BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Exception);
            }
        }
        private void onewfolderOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Exception);
            }
        }
        #endregion

        #region Utilities


        /// <summary>
        /// This writes a one-element document, BackupRun with a LastBackupDate child, replacing any
        /// earlier file. vLoadBackupSettings reads it back.
        /// </summary>
        private void vSaveLastBackupDate()
        {
            try
            {
                using (XmlWriter writer = XmlWriter.Create(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    writer.WriteStartElement("BackupRun");
                    // ToFileTime turns the local finish time into a FILETIME number, and
                    // vLoadBackupSettings turns it back with FromFileTime.
                    writer.WriteElementString("LastBackupDate", dtiBackupFinishTime.ToFileTime().ToString());
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vSaveLastBackupDate Exc: " + ex.Message, JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Exception);
            }
        }

        private void vLoadBackupSettings()
        {
            try
            {
                // With no file, the finish time becomes now. With a malformed file, the exception
                // is logged and dtiBackupFinishTime keeps its earlier value.
                if (File.Exists(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    // A null XmlResolver stops the load from resolving external DTDs or entities.
                    // The other GSXML readers below do the same.
                    doc.XmlResolver = null;
                    doc.Load(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath);
                    // Item(0) is null when the element is missing, and the resulting
                    // NullReferenceException goes to the catch below.
                    string strLastBackupDate = doc.GetElementsByTagName("LastBackupDate").Item(0).InnerText;

                    // Convert.ToInt64 throws for text that is not a number, which also ends in the
                    // catch.
                    this.dtiBackupFinishTime = DateTime.FromFileTime(Convert.ToInt64(strLastBackupDate));
                }
                else
                    this.dtiBackupFinishTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vLoadBackupSettings Exc: " + ex.Message, JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Exception);
            }
        }

        /// <summary>
        /// The hash stored at OnlineApi/GSXml/FileHash is compared to sNewHash with ordinal,
        /// case-sensitive string equality. A load error or a missing node returns false, not an
        /// exception.
        /// </summary>
        private bool bCompareFilesHashes(string sSourceGSXMLFilePath, string sNewHash)
        {
            try
            {
                XmlDocument oSourceGSXMLDoc = new XmlDocument();
                oSourceGSXMLDoc.XmlResolver = null;
                oSourceGSXMLDoc.Load(sSourceGSXMLFilePath);
                // The XPath is relative to the document node, so the root element must be
                // OnlineApi.
                string sSourceHash = oSourceGSXMLDoc.SelectSingleNode(@"OnlineApi/GSXml/FileHash").InnerText;

                return sSourceHash == sNewHash;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the CallbackPath text, or an empty string after logging on any failure.
        /// </summary>
        private string sGetFilePathFromGSXMl(string sSourceGSXMLFilePath)
        {
            try
            {
                XmlDocument oSourceGSXMLDoc = new XmlDocument();
                oSourceGSXMLDoc.XmlResolver = null;

                oSourceGSXMLDoc.Load(sSourceGSXMLFilePath);

                XmlNode fullNameNode = oSourceGSXMLDoc.SelectSingleNode(@"OnlineApi/GSXml/CallbackPath");

                if (fullNameNode != null)
                {
                    string fullName = fullNameNode.InnerText;
                    return fullName;
                }
                else
                {
                    // This throw is caught just below, so a missing node takes the same
                    // log-and-empty-string path as a load failure.
                    throw new Exception("Failed reading Callback path from GSXML");
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Create the thumbs Upload OnlineHandler instance
        /// </summary>
        private void vUploadThumbs()
        {
            //Create the OnlineHandlerUploadMyFiles object instance
            try
            {
                //do not replace with a saved one, in the "made" instance, boolean flags are being change by the instance even if they were loaded earlier

                oThumbsUploadOnlineHandler = new Upload(true, false, "");
                // Completion and error events reuse the regular upload handlers. Progress and
                // files-complete go to the thumbnail-specific handlers above.
                oThumbsUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(this.oUploadOnlineHandler_OnlineHandlerActionComplete);
                oThumbsUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(this.oUploadOnlineHandler_OnlineHandlerError);
                oThumbsUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(this.oThumbsUploadOnlineHandler_OnlineHandlerActionProgress);
                oThumbsUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(this.oThumbsUploadOnlineHandler_UploadFilesCompleteEvent);
                oThumbsUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(this.oUploadOnlineHandler_ReportSpeedEvent);
                oThumbsUploadOnlineHandler.RemoveDeletedItemEvent += new LanreNor.SharedEvents.RemoveItemDelegate(this.OCheckDeDupOnlineHandler_RemoveItemEvent);


                // All handlers are attached before the request is sent, so events raised while the
                // request runs reach them.
                oThumbsUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + ex.Message, JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.Exception);
            }
        }

        //***************************************
        //** UI Handling

        private void vSendGenericUIProgress(BackupProgressState enumState)
        {
            // Only the state is set, and every other field keeps its default value.
            BackupProgressInfo uiProgress = new BackupProgressInfo();
            uiProgress.enumProgressState = enumState;
            Debug.Print("BackupManager::vSendGenericUIProgress ==> Send Sate < {0} > to Listening scheduler....", uiProgress.enumProgressState.ToString());
            this.BackupManagerProgressEvent(uiProgress);
        }

        #endregion

        /// <summary>
        /// used at the triggring of pause/abort/error (stop) to force add the skipped files in the Hashset record
        /// </summary>
        private void vAddSkippedFilesToMainBackupList()
        {
            // Skipped entries are sorted into four cases. Entries without a file are ignored.
            // Files under manual watch that are not ready stay out. Files that still exist are
            // re-added with their skip reason. Files that no longer exist are removed from the
            // backup list.
            Debug.Print("BackupManager::vAddSkippedFilesToMainBackupList ...");
            //save the skipped files in the hashset
            foreach (SkippedItems item in DicSkippedFiles.Values)
            {
                // The null check comes first so the later branches can read fsiFile safely.
                if (item.Item == null || item.Item.fsiFile == null)
                {
                    continue;
                }

                else if (item.Item.fsiFile != null && !CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile(item.Item.fsiFile as FileInfo))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", item.Item.fsiFile.FullName));
                    continue;
                }
                else if (File.Exists(item.Item.fsiFile.FullName))
                    m_backupList.AddEntry(item.Item.fsiFile, true, item.Reason);
                else
                {
                    m_backupList.RemoveEntry(item.Item.fsiFile);
                    continue;
                }
            }
        }

        /// <summary>
        /// Runs when network availability changes. bHandleNetworkConnection stops the backup and
        /// returns true for a disallowed connection. Otherwise it has already called Resume unless
        /// paused, and this method then also resumes the online handlers when a network is up.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, EventArgs e)
        {

            try
            {
                CoreStaticMembers.ologger.LogToFile("Network change Occured ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.ChangeNetworkAvaliblity);
                // A true result means the connection is blocked and the backup has already been
                // stopped, so nothing more is done here.
                if (bHandleNetworkConnection()) return;
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    CoreStaticMembers.ologger.LogToFile("Network change Occured .... Network Connected ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.ChangeNetworkAvaliblity);

                    if (!this.bBackupManagerPaused)
                        vResumeOnlineHandlers(false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The connection type is checked first, then the Wi-Fi SSID. Either failure stops the
        /// backup, raises the error event with its own code and returns true. An allowed connection
        /// calls Resume when bCallResume is set and the manager is not paused, then returns false.
        /// </summary>
        public bool bHandleNetworkConnection(bool bCallResume = true)
        {
            ConnectionsType connType = new ConnectionsType();
            if (connType.bIsConnectionTypeAllowed() == false)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.ChangeNetworkAvaliblity);

                Debug.Print("\n\n\n\n---------- DISALLOWED CONNECTION TYPE . STOP BACKUP and  send BackupManagerErrorOcurredEvent----\n\n\n\n");
                this.Stop(true);
                
                    // ERROR_DISALLOWED_CONNECTION_TYPE tells listeners the block came from the
                    // connection type, not from the SSID.
                    BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.ERROR_DISALLOWED_CONNECTION_TYPE, "InvalidConnectionType");

                return true;
            }
            else
            {
                Debug.Print("bHandleNetworkConnection --> found than one of the Available connections is allowed");
                Dalvonia.WifiManager.WifiManager conn = new Dalvonia.WifiManager.WifiManager();
                if (!conn.IsSSIDAllowed())
                {
                    CoreStaticMembers.ologger.LogToFile("SSID is not allowed");
                    CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.ChangeNetworkAvaliblity);

                    this.Stop(true);

                    
                        // The SSID case has its own error code, ERROR_DISALLOWED_SSID, but the
                        // same message text as the connection-type case.
                        BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.ERROR_DISALLOWED_SSID, "InvalidConnectionType");


                    return true;
                }
                else
                {
                    
                    CoreStaticMembers.ologger.LogToFile("BackupManager ........  Allowed Connection Type", JalteTra.LogActionStatus.LInfo, JalteTra.LogActionType.ChangeNetworkAvaliblity);
                    if (bCallResume)
                    {
                        if (!this.bBackupManagerPaused)
                            this.Resume(false);
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// This is the reverse of sEncodeTo64: base64 text to UTF-8 bytes to a string. Input that
        /// is not valid base64 throws FormatException. For example, "YWJj" decodes to "abc".
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }
        private string sEncodeTo64(string data)
        {
            // Encoding to UTF-8 first keeps non-ASCII path characters intact through the round
            // trip. For example, "abc" becomes "YWJj".
            byte[] encodedDataAsBytes = System.Text.Encoding.UTF8.GetBytes(data);
            return System.Convert.ToBase64String(encodedDataAsBytes);
        }
        /// <summary>
        /// Send XDelta Progress message to the UI
        /// </summary>
        /// <param name="sFileName"></param>
        private void vSendXDeltaOPorogress(string sFileName)
        {
            // The xdelta progress message carries the full and short file names, a file count of 1
            // and bIsXDeltaProgress, and is raised in the Uploading state.
            BackupProgressInfo oProgressInfo = new BackupProgressInfo();
            oProgressInfo.sFullFileName = sFileName;
            // Path.GetFileName strips the directory, so the short name is only the last path
            // segment.
            oProgressInfo.sFileName = Path.GetFileName(oProgressInfo.sFullFileName);
            oProgressInfo.enumProgressState = BackupProgressState.Uploading;
            oProgressInfo.dFileProgressPercentage = -99;
            oProgressInfo.nFilesCount = 1;
            oProgressInfo.bIsXDeltaProgress = true;

            this.BackupManagerProgressEvent(oProgressInfo);
        }

        /// <summary>
        /// Sned Vss Progress message
        /// </summary>
        private void _VSSManager_CreatingVssSnapshtEvent()
        {
            // The snapshot is reported through the normal progress event with a fixed name, the
            // Uploading state and bIsVssProgress set, so listeners can tell it apart from file
            // progress.
            BackupProgressInfo oProgressInfo = new BackupProgressInfo();
            oProgressInfo.sFullFileName = "VSS snapshot";
            oProgressInfo.sFileName = "VSS snapshot";
            oProgressInfo.enumProgressState = BackupProgressState.Uploading;
            oProgressInfo.dFileProgressPercentage = -99;
            oProgressInfo.bIsVssProgress = true;
            this.BackupManagerProgressEvent(oProgressInfo);
        }

    }
}
