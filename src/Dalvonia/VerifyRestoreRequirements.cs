/*
 * Decides, item by item, where a restored file goes and whether it still has to be downloaded.
 * BuildRestoreDestiantion turns the stored item path into a drive, UNC or alternative-folder
 * destination and writes it to RestoreLocation. IsNeedDownloadItem calls it first, then applies
 * the replace option, and creates empty items itself instead of downloading them.
 * IsLocationAccessible probes a destination folder by creating and deleting a throwaway file, and
 * caches each verdict per instance, keyed by a 64-bit hash of the folder or drive root, until
 * ClearData runs. The static helpers translate paths between the backed-up machine and the current
 * one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections;
using System.Text;
using System.Xml.Serialization ;
using System.Diagnostics;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Data.SQLite;
using System.Threading;

using Dalvonia.CommonTypes;

using LanreNor;
using JalteTra;
using Platforms;
using Ionic.Zip;

namespace Dalvonia
{
    public class VerifyRestoreRequirements
    {
        /// <summary>
        /// Matches each colon. Callers pass startat 2, so a drive-letter colon at index 1 survives
        /// while later colons become underscores, e.g. "C:\data\a:b.txt" becomes "C:\data\a_b.txt".
        /// </summary>
        private static readonly Regex rxInvalidChars = new Regex("[:]", RegexOptions.Compiled);
        // Hashtable that contains accessible states
        Dictionary<ulong, LocationAccess> _verifiedLocations = new Dictionary<ulong, LocationAccess>(); 
        /// <summary>
        /// Undetermined doubles as the "not cached" answer of GetCachedLocationAccessState, so it
        /// is never stored; only Accessible and Inaccessible are written to the cache.
        /// </summary>
        public enum LocationAccess
        {
            Accessible = 0,
            Inaccessible,
            Undetermined
        }

        public VerifyRestoreRequirements()
        {
            ClearData () ;
        }

        /// <summary>
        /// Forgets every cached verdict, so the next IsLocationAccessible call for any location
        /// probes the disk again.
        /// </summary>
        public void ClearData ()
        {
            _verifiedLocations.Clear () ; 
        }

        /// <summary>
        /// Writes an empty file at item.RestoreLocation instead of downloading it, creating missing
        /// parent folders first. Returns false only when the folder or file cannot be created;
        /// failing to apply the saved timestamp or attributes is ignored and still returns true.
        /// </summary>
        public bool CreateZeroByteFile(RestoreFileInfoItem item)
        {
            try
            {
                string folderpath = Path.GetDirectoryName(item.RestoreLocation);

                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                // File.Create truncates an existing file to zero length; the handle is closed at
                // once so the timestamp and attribute calls below can open the file.
                File.Create(item.RestoreLocation).Close();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to create file at specified destination: " + item.RestoreLocation, LogActionStatus.Info, LogActionType.Info);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, LogActionStatus.Info, LogActionType.Info);

                return false;
            }

            try
            {
                // Restores the backed-up modification time, the value the RO_REPLACE_NEWER check
                // in IsNeedDownloadItem compares against.
                File.SetLastWriteTime(item.RestoreLocation, item.ModDate);
            }
            catch { }

            try
            {
                // The stored attribute number is cast straight to FileAttributes without
                // validation.
                File.SetAttributes(item.RestoreLocation, (FileAttributes)item.FileAttributes);
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Returns true only when the item still has to be downloaded. False with bFailed set means
        /// the destination could not be built or reached. False with bFailed cleared means the item
        /// was handled here: either it was skipped under the replace option, with IsRestoreSuccess
        /// set, or it was handed to CreateZeroByteFile.
        /// </summary>
        public bool IsNeedDownloadItem(ref RestoreFileInfoItem restoreItem, Dalvonia.RestoreOptions Options, ref bool bFailed, bool bSkipCacheCheck = false)
        {
            // Fills restoreItem.RestoreLocation as a side effect; every check below reads it.
            if (BuildRestoreDestiantion(ref restoreItem, Options) == false || string.IsNullOrEmpty(restoreItem.RestoreLocation))
            {
                CoreStaticMembers.ologger.LogToFile("Failed to generate the restore destination for: " + restoreItem.FilePath, LogActionStatus.Info, LogActionType.Warning);
                bFailed = true;
                return false;
            }

            // Reachability is probed only for original-location restores, with !bSkipCacheCheck
            // passed as UseCache. Alternative-location items go straight to the replace-option
            // checks.
            if (Options.RL == RestoreOptions.RestoreLocation.RL_ORIGINAL)
            {
                bool bLocationWasAccessible = IsLocationAccessible(restoreItem.RestoreLocation, !bSkipCacheCheck);
                if (bLocationWasAccessible == false)
                {
                    CoreStaticMembers.ologger.LogToFile("Restore destination drive or path is inaccessible: " + restoreItem.RestoreLocation, LogActionStatus.Info, LogActionType.Warning);
                    bFailed = true;
                    return false;
                }
                else if (restoreItem.FileSizeFlat == 0 && Options.RO != RestoreOptions.ReplaceOptions.RO_REPLACE_NEWER && Options.RO != RestoreOptions.ReplaceOptions.RO_DONT_REPLACE)
                {
                    CreateZeroByteFile(restoreItem);
                    bFailed = false;
                    return false;
                }
            }
            // Skips the download when the existing file's last write time is equal to or later
            // than ModDate. For example, an existing file at 10:05 with ModDate 10:00 is skipped,
            // while an existing file at 09:55 is downloaded.
            if (Options.RO == RestoreOptions.ReplaceOptions.RO_REPLACE_NEWER)
            {
                try
                {
                    if (File.Exists(restoreItem.RestoreLocation))
                    {
                        FileInfo destFile = new FileInfo(restoreItem.RestoreLocation);
                        if (destFile.LastWriteTime >= restoreItem.ModDate)
                        {
                            CoreStaticMembers.ologger.LogToFile("Skipping download for file: " + restoreItem.RestoreLocation);
                            CoreStaticMembers.ologger.LogToFile("File currently in destination is same or newer");
                            restoreItem.IsRestoreSuccess = true;
                            bFailed = false;
                            return false;
                        }
                    }
                    // Reached only when no equal-or-newer file is present, so an empty item either
                    // replaces an older file or fills a gap.
                    if (restoreItem.FileSizeFlat == 0)
                    {
                        CreateZeroByteFile(restoreItem);
                        bFailed = false; 
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Any I/O error during the check is treated as the file being present and
                    // current, so the item is reported as restored and not downloaded.
                    CoreStaticMembers.ologger.LogToFile("Failed to check existence or modification date of file: " + restoreItem.RestoreLocation, LogActionStatus.Info, LogActionType.Info);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Info, LogActionType.Info);
                    CoreStaticMembers.ologger.LogToFile("Treating it as if it exists" + e.Message, LogActionStatus.Info, LogActionType.Info);
                    restoreItem.IsRestoreSuccess = true;
                    bFailed = false;
                    return false;
                }
            }
            else if (Options.RO == RestoreOptions.ReplaceOptions.RO_DONT_REPLACE)
            {
                try
                {
                    // An existing file of any age or size wins; only absent files reach the
                    // empty-file shortcut or the download.
                    if (File.Exists(restoreItem.RestoreLocation))
                    {
                        CoreStaticMembers.ologger.LogToFile("Skipping download for file: " + restoreItem.RestoreLocation);
                        CoreStaticMembers.ologger.LogToFile("File currently in destination");
                        restoreItem.IsRestoreSuccess = true;
                        bFailed = false;
                        return false;
                    }
                    else if (restoreItem.FileSizeFlat == 0)
                    {
                        CreateZeroByteFile(restoreItem);
                        bFailed = false;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to check existence of file: " + restoreItem.RestoreLocation, LogActionStatus.Info, LogActionType.Info);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Info, LogActionType.Info);
                    CoreStaticMembers.ologger.LogToFile("Treating it as if it exists" + e.Message, LogActionStatus.Info, LogActionType.Info);
                    restoreItem.IsRestoreSuccess = true;
                    bFailed = false;
                    return false;
                }
            }
            // Reached whenever no branch above handled the item. This includes zero-size items for
            // an alternative location under options other than the two above, which are left to
            // the download.
            return true;
        }

        /// <summary>
        /// Returns Undetermined when the hashed location has no entry, and also when the lookup
        /// throws.
        /// </summary>
        private LocationAccess GetCachedLocationAccessState(string sLocation)
        {
            LocationAccess accessRight = LocationAccess.Undetermined;
            // Two different strings with the same 64-bit hash share one cache entry.
            ulong hash = HashGenerator.uComputeHashForString(sLocation);

            try
            {
                if (_verifiedLocations.ContainsKey(hash))
                {
                    _verifiedLocations.TryGetValue(hash, out accessRight);
                }
            }
            catch
            {
            }
            return accessRight;
        }
        
        private void SetCacheLocationAccessState(string sLocation, LocationAccess accessRight)
        {
            ulong hash = HashGenerator.uComputeHashForString(sLocation);
            // The indexer overwrites an earlier verdict for the same key, so a later probe can
            // flip a location from one state to the other.
            _verifiedLocations[hash] = accessRight;
        }

        /// <summary>
        /// Decides whether files can be written in the folder holding sLocation. It checks the
        /// folder key in the cache, requires local drives to report ready, gives mapped non-UNC
        /// paths their own cache check, creates the folder if missing, and finally creates and
        /// deletes a uniquely named file there. A failed drive check is cached under the drive
        /// root; other failures and success are cached under the folder key. Folders created during
        /// the check stay behind.
        /// </summary>
        public bool IsLocationAccessible(string sLocation, bool UseCache = true)
        {
            bool bResult = true;
            string sPath = "";

            // For "D:\out\a.txt", sPath becomes "D:\out\". When GetDirectoryName gives null or
            // empty, as for a root like "D:\", the location itself is used.
            sPath = Path.GetDirectoryName(sLocation);
            if (String.IsNullOrEmpty(sPath)) sPath = sLocation;

            // make path with trailing slash
            sPath = Platform.AppendBS(sPath);

            string sVerLocation;
            // UseCache false skips only this folder lookup; the drive-root and mapped-folder
            // lookups below still read the cache.
            if (UseCache)
            {
                LocationAccess cachedAccess = GetCachedLocationAccessState(sPath);

                if (cachedAccess != LocationAccess.Undetermined)
                {
                    return (cachedAccess == LocationAccess.Accessible) ? true : false;
                }
            }

            // IsLocalDrive answers false for network drives, UNC paths and unknown roots, so all
            // of those take the else branch.
            if (IsLocalDrive(sLocation))
            {
                // For "D:\out\a.txt" the root key is "D:\".
                string localPath = Path.GetPathRoot(sLocation);
                LocationAccess accessRight = GetCachedLocationAccessState(localPath);

                if (accessRight != LocationAccess.Undetermined)
                {
                    return (accessRight == LocationAccess.Accessible) ? true : false; ;
                }
                try
                {
                    DriveInfo dInfo = new DriveInfo(localPath);
                    // A ready drive is not cached as Accessible here; the verdict stored after the
                    // file probe covers the folder instead.
                    if (!dInfo.IsReady)
                    {
                        SetCacheLocationAccessState(localPath, LocationAccess.Inaccessible);
                        // Thrown only to reach the catch below, which logs and returns false. The
                        // drive root stays Inaccessible in the cache until ClearData runs.
                        throw new Exception("Drive not Ready");
                    }
                }
                catch (Exception e)
                {
                    SetCacheLocationAccessState(localPath, LocationAccess.Inaccessible);
                    CoreStaticMembers.ologger.LogToFile("Path does not exist or inaccessible: " + localPath, LogActionStatus.Info, LogActionType.Info);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Info, LogActionType.Info);
                    return false;
                }
            }
            else
            {
                // UNC paths get no drive or cache check here and go straight to folder creation
                // and the file probe.
                if(Platform.PathIsUNC(sLocation) == true)
                {
                    CoreStaticMembers.ologger.LogToFile("Location is UNC: " + sLocation, LogActionStatus.Info, LogActionType.Debug);
                }
                else
                {
                    // Other non-local paths, such as mapped network drives, look up their folder
                    // in the cache. TryReconnectDrive is called only when that folder has no
                    // verdict yet.
                    string sTempPath = Path.GetDirectoryName(sLocation);
                    try
                    {
                        sTempPath = LanreNor.PathHelper.AddBS(sTempPath);
                        LocationAccess accessRight = GetCachedLocationAccessState(sTempPath);
                        if (accessRight != LocationAccess.Undetermined)
                        {
                            return (accessRight == LocationAccess.Accessible) ? true : false; ;
                        }
                        TryReconnectDrive(sLocation);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + sLocation, LogActionStatus.Info, LogActionType.Info);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Info, LogActionType.Info);
                    }
                }
            }

            // Creating the folder is part of the check: a destination folder that cannot be
            // created counts as Inaccessible.
            if (!Directory.Exists(sPath))
            {
                try
                {
                    Directory.CreateDirectory(sPath);
                }
                catch (Exception e)
                {
                    SetCacheLocationAccessState(sPath, LocationAccess.Inaccessible);
                    CoreStaticMembers.ologger.LogToFile("Failed to create Directory: " + sPath, LogActionStatus.Info, LogActionType.Info);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Info, LogActionType.Info);
                    return false;
                }
            }

            // Wrote a test file in the destination
            sVerLocation = sPath + "dummy_" + Guid.NewGuid().ToString("N") + ".txt";
            // The probe name carries a fresh GUID, so it does not collide with files already in
            // the folder.
            FileStream fs = null;
            try
            {
                int loopCount = 0;
                bool CreateSuccess = false;
                // Makes up to 5 attempts, 500 ms apart. An exception, or a file that File.Exists
                // cannot see yet, counts as a failed attempt, so a slow share gets about 2.5
                // seconds before it is judged inaccessible.
                do
                {
                    try
                    {
                        fs = File.Create(sVerLocation);
                        if (!File.Exists(sVerLocation))
                        {
                            ++loopCount;
                            System.Threading.Thread.Sleep(500);
                            try
                            {
                                // Closes the handle from this attempt before File.Create is called
                                // again on the same name.
                                fs.Close();
                                fs = null;
                            }
                            catch (Exception e)
                            {
                            }

                        }
                        else
                        {
                            CreateSuccess = true;
                        }
                    }
                    catch (Exception e)
                    {
                        CreateSuccess = false;
                        ++loopCount;
                        System.Threading.Thread.Sleep(500);
                    }

                } while (loopCount < 5 && CreateSuccess == false);

                // The final existence check, not CreateSuccess, decides the outcome, so a file
                // that appears after the last attempt still passes.
                if (!File.Exists(sVerLocation))
                    throw new Exception("Failed to create file in desired location");
                // The handle must be closed first, because File.Create opens without sharing and
                // deletion would fail while the file is held open.
                if (fs != null) fs.Close();
                try
                {
                    int deleteLoopCount = 0;
                    bool DeleteSuccess = true;
                    // Deletion is retried up to 5 times, 500 ms apart, until File.Exists no longer
                    // sees the file. Errors here are swallowed and do not change the verdict, so
                    // the probe file can remain.
                    do
                    {
                        File.Delete(sVerLocation);
                        if (File.Exists(sVerLocation))
                        {
                            ++deleteLoopCount;
                            DeleteSuccess = false;
                            System.Threading.Thread.Sleep(500);
                        }
                        else
                        {
                            DeleteSuccess = true;
                        }
                    } while (deleteLoopCount < 5 && DeleteSuccess == false);
                }
                catch (Exception e)
                {
                }
            }
            catch (Exception e)
            {
                // Any failure to create the probe file marks the folder Inaccessible.
                SetCacheLocationAccessState(sPath, LocationAccess.Inaccessible); 
                CoreStaticMembers.ologger.LogToFile("Failed to create dummy file: " + sVerLocation, LogActionStatus.Info, LogActionType.Info);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Info, LogActionType.Info);
                try
                {
                    if (fs != null) fs.Close();
                }
                catch (Exception ex)
                {
                }
                return false;
            }
            // Success is cached under the folder key, so later items in the same folder skip the
            // probe.
            bResult = true; 
            SetCacheLocationAccessState(sPath, LocationAccess.Accessible);
            return bResult;
        }

        /// <summary>
        /// Returns true when the root of sPath matches a drive from DriveInfo.GetDrives whose type
        /// is not Network. A root that matches no drive, such as a UNC share, raises
        /// DriveNotFoundException; like any other error, it is logged and answered with false.
        /// </summary>
        public static bool IsLocalDrive(string sPath)
        {
            if (String.IsNullOrEmpty(sPath))
                return false;
            try
            {
                string path = Path.GetPathRoot(sPath);
                DirectoryInfo rootDirInfo = new DirectoryInfo(path);

                // Debug.Print calls are compiled only into builds with DEBUG defined.
                Debug.Print("\n\n\n*** IsLocalDrive . now Loop Over All Drives info (Path root for {0} is {1} and has info with fullname : {2}", sPath , path  ,  rootDirInfo.Root.FullName );

                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    Debug.Print ("\t\t * Name : {0}"  , di.Name); 
                    // The comparison ignores case, so a root of "d:\" matches the drive named
                    // "D:\".
                    if (String.Compare(rootDirInfo.Root.FullName, di.Name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return (di.DriveType != DriveType.Network);
                    }
                }

                throw new DriveNotFoundException ();
            }
            catch
            {
                CoreStaticMembers.ologger.LogToFile("Failed to determine drive type for path: " + sPath, LogActionStatus.Info, LogActionType.Info);
            }

            return false;
        }

        /// <summary>
        /// Turns a server-side path into a local Windows path; on Unix-like systems the path is
        /// returned unchanged. After slashes become separators and leading separators are stripped,
        /// a lone short token becomes a drive root, a one-letter first segment becomes a drive
        /// path, and anything else becomes a UNC path. E.g. "/C/Users/a.txt" gives
        /// "C:\Users\a.txt", "C" gives "C:\", and "srv/share/a.txt" gives "\\srv\share\a.txt".
        /// </summary>
        public static string GetLocalPathFromRemotePath(string RemotePath)
        {
            if (Platform.IsNixRunning())
                return RemotePath;

            string sFilePath = RemotePath;
            string sDestination = string.Empty;

            sFilePath = sFilePath.Replace('/', Path.DirectorySeparatorChar);
            int nFirstSlashIdx = -1;

            // Strips leading separators one at a time; a path made only of separators is rejected
            // with an empty result.
            do
            {
                nFirstSlashIdx = sFilePath.IndexOf(Path.DirectorySeparatorChar);
                if (nFirstSlashIdx == 0)
                {
                    sFilePath = sFilePath.Remove(0, 1);
                    if (String.IsNullOrEmpty(sFilePath))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + RemotePath, LogActionStatus.Info, LogActionType.Warning);
                        return string.Empty;
                    }
                }

            } while (nFirstSlashIdx == 0);

            // A name with no separator is taken as a drive only if it has at most 3 characters;
            // longer names are rejected.
            if (nFirstSlashIdx == -1 && sFilePath.Length > 3)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + RemotePath, LogActionStatus.Info, LogActionType.Warning);
                return string.Empty;
            }

            if (nFirstSlashIdx == -1)
            {
                sFilePath = sFilePath.Insert(1, ":");
                // when we are direct at root level of drive eg : C:\AAA\

                sFilePath = LanreNor.PathHelper.AddBS(sFilePath);
                sDestination = sFilePath;
            }
            else if (nFirstSlashIdx == 1 || sFilePath.Length == 1)
            {
                // A separator at index 1 means a one-letter drive name, so "C\Users" becomes
                // "C:\Users".
                sFilePath = sFilePath.Insert(nFirstSlashIdx, ":");
                sDestination = sFilePath;
            }
            else
            {
                // A longer first segment is treated as a server name and gets the UNC prefix.
                sFilePath = sFilePath.Insert(0, "\\\\");
                sDestination = sFilePath;
            }
            return sDestination;
        }

        public static bool TryReconnectDrive (string MapDrivePath)
        {
            bool bResult = false;            

            return bResult;             
        }

        /// <summary>
        /// Rebuilds source, replacing up to max occurrences of org found from index start onward,
        /// and returns how many were replaced; text before the first match is copied unchanged.
        /// E.g. source "HD/Users/x", org "HD", replace "C:", start 0, max 2 gives "C:/Users/x" and
        /// returns 1. A negative start, a max of 0 or less, or no match leaves source untouched and
        /// returns 0.
        /// </summary>
        public static int nReplaceFirst(ref string source, string org, string replace, int start, int max)
        {
            if (start < 0 || max <= 0)
                return 0;
            start = source.IndexOf(org, start);
            if (start < 0)
                return 0;
            // Copies source up to the first match into a builder sized for the original length.
            StringBuilder sb = new StringBuilder(source, 0, start, source.Length);
            int nReplaceCount = 0;
            // Each pass appends the text between matches plus the replacement. The first pass
            // starts exactly at a match, so it appends only the replacement.
            while ((max--) > 0)
            {
                int next = source.IndexOf(org, start);
                if (next < 0)
                    break;
                sb.Append(source, start, next - start).Append(replace);
                start = next + org.Length;
                nReplaceCount++;
            }
            // Appends whatever follows the last replaced match.
            sb.Append(source, start, source.Length - start);
            source = sb.ToString();
            return nReplaceCount;
        }

        /// <summary>
        /// Maps a path recorded on the backed-up machine to the current machine. The first
        /// RestoreMachinePaths entry, in enumeration order, whose value prefixes path
        /// case-insensitively decides the result. If CurrentMachinePaths has a different value for
        /// the same key, the old value is replaced and the result returned at once, with no "HD"
        /// stripping. Otherwise, or when no entry matches, a leading "HD" is dropped. E.g. old
        /// "C:\Users" and current "D:\Home" turn "C:\Users\a.txt" into "D:\Home\a.txt".
        /// </summary>
        private static string BuildPathBasedOnMachine(string path, RestoreOptions Options)
        {
            if (String.IsNullOrEmpty(path) || Options == null)
                return path;

            //If SameZPC, and we are restoring a path that was backed up using different OS() : e.g. path = "HD/Users/Shared/Bla/Bla"

            foreach (KeyValuePair<RestoreOptions.MachinePaths, string> pair in Options.RestoreMachinePaths)
            {
                if (String.IsNullOrEmpty(pair.Value))
                    continue;

                if (String.Compare(pair.Value, 0, path, 0, pair.Value.Length, true) == 0)
                {
                    string currentValue = null;
                    Options.CurrentMachinePaths.TryGetValue(pair.Key, out currentValue);

                    Console.WriteLine("********* Comparing first {0} characters from {1} and {2} give equal. \n\n Value of CurrentPathRoot is {3}", pair.Value.Length, pair.Value, path, (currentValue == null) ? "NULL" : currentValue);

                    if (!String.IsNullOrEmpty(currentValue))
                    {
                        if (String.Compare(pair.Value, currentValue, true) != 0) // if ikan equal tak perlu replace >< because upper lower case pun rasa kena beza ...
                        {
                            Debug.Print ("********* Now Replace {0} by {1} in Original Path {2}" , pair.Value , currentValue, path); 
                            // max is pair.Value.Length, so further occurrences of the old value
                            // later in the path are replaced too, not only the prefix.
                            if (nReplaceFirst(ref path, pair.Value, currentValue, 0, pair.Value.Length) <=0 )
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to convert path to current machine context", LogActionStatus.Info, LogActionType.Warning);
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogToFile(String.Format("File path converted from: {0} to: {1}", pair.Value, path));
                                return path;
                            }
                        }
                    }
                    break; // if (String.Compare(pair.Value, 0, path, 0, pair.Value.Length, true) == 0)  means first pair.Value.Length chars are equal don't need to loop .... 
                    // because with different compare option their length is still equal... 
                }
            }

            Debug.Print ("** Mac is running  Path -> {0}" , path); 
            // StartsWith here is case-sensitive, so "hd/..." keeps its prefix, while
            // "HD/Users/Shared/x" becomes "/Users/Shared/x".
            if (path.StartsWith("HD"))
            {
                // this code applies when restoring a Mac path on Windows
                Debug.Print("** Path starts with HD is running ->"  ) ;
                path = path.Remove(0, 2);
            }
            else
            {
                Debug.Print("** Path does not start with HD"); 
            }
            Debug.Print("\n\n\n\n********* Final Processed Path returned :  {0}\n\n\n", path);
            return path;
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks, ignoring case, that path lies under
        /// basePath. The base gets a trailing separator first, so "D:\Restore" does not admit
        /// "D:\Restore2\a.txt", and ".." segments are resolved before comparing. An empty base
        /// means the current directory, and any exception counts as outside.
        /// </summary>
        private static bool IsPathInsideFolder(string basePath, string path)
        {
            try
            {
                string fullBase = Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." : basePath);
                if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullBase.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                    fullBase += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Sets item.RestoreLocation from item.FilePath according to Options.RL and returns whether
        /// that worked; on false, RestoreLocation keeps its earlier value. Original-location
        /// restores rebuild a drive or UNC path, with machine path mapping. Alternative-location
        /// restores make the item path relative to the viewed folder, append it to the chosen
        /// folder, and fall back to a flat long-path folder past MAX_PATH.
        /// </summary>
        public static bool BuildRestoreDestiantion(ref RestoreFileInfoItem item, Dalvonia.RestoreOptions Options)
        {
            bool bResult = false;
            switch (Options.RL)
            {
                case RestoreOptions.RestoreLocation.RL_ORIGINAL:
                // Any RL value other than RL_ALTERNATIVE takes the original-location route.
                default:
                    {
                        string sFilePath = item.FilePath;
                        Debug.Print("\n\n\n********* BuildRestoreDestiantion sDestinatin : {0}"  , sFilePath); 
                        int nFirstSlashIdx = -1;

                        if (!Platform.IsNixRunning())
                        {
                            // On Windows the stored path is normalised as in
                            // GetLocalPathFromRemotePath: slashes become separators and leading
                            // separators are stripped.
                            sFilePath = sFilePath.Replace('/', Path.DirectorySeparatorChar);

                            do
                            {
                                nFirstSlashIdx = sFilePath.IndexOf(Path.DirectorySeparatorChar);
                                if (nFirstSlashIdx == 0)
                                {
                                    try
                                    {
                                        sFilePath = sFilePath.Remove(0, 1);
                                        if (String.IsNullOrEmpty(sFilePath))
                                        {
                                            CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + item.FilePath, LogActionStatus.Info, LogActionType.Warning);
                                            return false;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogException(ex.Message, ex);
                                        return false;
                                    }
                                }

                            } while (nFirstSlashIdx == 0);
                        }
                        else
                        {
                            // On Mac we have this kind of thing at work : C:\\Path\\Path\\FileName 
                            // thus we will never get first slash as we are in root folder thus the folder name was removed from path as replaced by ':'
                            // so we force the folowing value to the nFirstSlashIdx variable:
                            Debug.Print("\n\n\n********* We are running on Mac make nFirstSlashIdx = {0}", 1);
                            // Every path on Unix-like systems then takes the drive branch below
                            // and keeps its leading slash.
                            nFirstSlashIdx = 1; 
                        }

                        // Only reachable on Windows, for a path with no separator, which has
                        // neither a drive nor a server part.
                        if (nFirstSlashIdx == -1)
                        {
                            CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + item.FilePath, LogActionStatus.Info, LogActionType.Warning);
                            return false;
                        }
                           

                        if (nFirstSlashIdx == 1) // C:\DDD || /Users/dddd
                        {
                            Debug.Print ("********* nFirstSlashIdx = 1:  BuildPathBasedOnMachine ...");

                            // "C\Users\a.txt" becomes "C:\Users\a.txt" before machine mapping.
                            if (!Platform.IsNixRunning())
                                sFilePath = sFilePath.Insert(nFirstSlashIdx, ":");
                            
                            CoreStaticMembers.ologger.LogToFile("Destination before machine matching: " + sFilePath);
                            sFilePath = BuildPathBasedOnMachine (sFilePath, Options);
                            CoreStaticMembers.ologger.LogToFile("Destination after machine matching: " + sFilePath); 
                              
                            // The count is the full length, so every colon from index 2 on becomes
                            // "_", keeping the drive colon at index 1.
                            sFilePath = rxInvalidChars.Replace(sFilePath, "_",sFilePath.Length,2);
                            item.RestoreLocation = sFilePath;
                            bResult = true;
                        }
                        else
                        {
                            Debug.Print ("********* nFirstSlashIdx != 1:. Insert \\\\ double backslashes as it should be Network path...");

                            //this has to be a network path
                            sFilePath = sFilePath.Insert(0, "\\\\");
                            // The server segment follows the two-backslash prefix, so
                            // "srv\share\a.txt" becomes "\\srv\share\a.txt"; startat 2 skips that
                            // prefix when replacing colons.
                            sFilePath = rxInvalidChars.Replace(sFilePath, "_", sFilePath.Length, 2);
                            
                            item.RestoreLocation = sFilePath;
                            bResult = true;
                        }

                        break;  // case RestoreOptions.RestoreLocation.RL_ORIGINAL
                    }
                case RestoreOptions.RestoreLocation.RL_ALTERNATIVE: // dest == alternative location
                    {
                        string sDestFile = item.FilePath;
                        string sAlternativeLocation = Options.sAlternativeLocation; 

                        // The trailing separator lets the relative item path be appended directly,
                        // and gives IsPathInsideFolder the same base below.
                        sAlternativeLocation = LanreNor.PathHelper.AddBS(sAlternativeLocation);

                        Debug.Print("\n\n\n\n Alternative Restore Location 1 : {0} , FilePath {1} " , sAlternativeLocation , sDestFile);  ;
                        
                        // With a folder view set, the item path is made relative to it. The view
                        // path loses a leading "Cold Storage" or "Storage", then "NETWORK", then
                        // leading slashes. Both paths lose leading slashes, and as many leading
                        // characters as the view path has are cut from the item path. E.g. view
                        // "Storage/C/Users/" and item "/C/Users/docs/a.txt" leave "docs/a.txt".
                        if(!String.IsNullOrEmpty (Options.sCurrentViewParentPath ))
                        {                       
                            // work with a temporary variable for current path            
                            string sCurrentPath = Options.sCurrentViewParentPath;

                            // The body runs once: both the normal path and the catch end in break.
                            for (; ; )
                            {
                                try
                                {
                                    if (sCurrentPath.StartsWith("Cold Storage"))
                                        sCurrentPath = sCurrentPath.Remove(0, "Cold Storage".Length);
                                    else if (sCurrentPath.StartsWith("Storage"))
                                        sCurrentPath = sCurrentPath.Remove(0, "Storage".Length);

                                    if (sCurrentPath.StartsWith("NETWORK"))
                                        sCurrentPath = sCurrentPath.Remove(0, "NETWORK".Length);
                                    
                                    while (sCurrentPath.StartsWith("/") || sCurrentPath.StartsWith("\\"))
                                        sCurrentPath = sCurrentPath.Remove(0, 1);

                                    while (sDestFile.StartsWith("/") || sDestFile.StartsWith("\\"))
                                        sDestFile = sDestFile.Remove(0, 1);

                                    // An item path shorter than the view path is left whole.
                                    if (sDestFile.Length >= sCurrentPath.Length)
                                        sDestFile = sDestFile.Remove(0, sCurrentPath.Length);

                                    break;
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                                    sDestFile = "";

                                    break;
                                }
                            }

                            // An empty remainder means the item is the viewed folder itself, or
                            // the trimming threw, and there is nothing to restore.
                            if (String.IsNullOrEmpty(sDestFile))
                            {
                                CoreStaticMembers.ologger.LogToFile("Invalid item path specified: " + item.FilePath, LogActionStatus.Info, LogActionType.Warning);
                                CoreStaticMembers.ologger.LogToFile("Path specified was a parent folder", LogActionStatus.Info, LogActionType.Warning);
                                return false;
                            }
                        }
                        // Slashes are normalised only after joining, so both the alternative
                        // folder and the relative part end up with platform separators.
                        sDestFile = sAlternativeLocation + sDestFile;
                        sDestFile = sDestFile.Replace('/', Path.DirectorySeparatorChar);

                        //If the total length of the paht is more than the windows max path length is there then I want to create it under DesktopApp Root Directory ...
                        if (sDestFile.Length > CoreStaticMembers.MAX_PATH)
                        {
                            // Past MAX_PATH the folder structure is dropped: the file goes, by
                            // name only, into LONG_PATH_FOLDER_NAME directly under the alternative
                            // folder.
                            CoreStaticMembers.ologger.LogToFile("Current destination path is too long, Reverting to long path structure", LogActionStatus.Info, LogActionType.Warning);
                            CoreStaticMembers.ologger.LogToFile("Long Path: " + sDestFile, LogActionStatus.Info, LogActionType.Warning);

                            string DestFileName = Path.GetFileName(sDestFile);

                            sDestFile = Options.sAlternativeLocation;
                            sDestFile = LanreNor.PathHelper.AddBS(sDestFile);
                            sDestFile += CoreStaticMembers.LONG_PATH_FOLDER_NAME;
                            sDestFile = LanreNor.PathHelper.AddBS(sDestFile);
                            sDestFile += DestFileName;
                            if (sDestFile.Length > CoreStaticMembers.MAX_PATH)
                            {
                                CoreStaticMembers.ologger.LogToFile("Path is too long", LogActionStatus.Info, LogActionType.Warning);
                                CoreStaticMembers.ologger.LogToFile("Path: " + sDestFile, LogActionStatus.Info, LogActionType.Warning);
                                return false;
                            }
                            // Name clashes in the flat folder are settled by numbering: "a.txt"
                            // tries "a(0).txt", then "a(1).txt", and so on, failing once a
                            // candidate reaches MAX_PATH.
                            int index = 0;
                            string destName = Path.GetFileNameWithoutExtension(sDestFile);
                            string ext = Path.GetExtension(sDestFile);
                            string dirName = Path.GetDirectoryName(sDestFile);
                            if (!String.IsNullOrEmpty(dirName))
                            {
                                while (File.Exists(sDestFile))
                                {
                                    sDestFile = Path.Combine(dirName, destName + "(" + (index) + ")" + ext);
                                    if (sDestFile.Length >= CoreStaticMembers.MAX_PATH)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + sDestFile, LogActionStatus.Info, LogActionType.Warning);
                                        return false;
                                    }
                                    index++;
                                }
                            }
                            // Marks the item as flattened into the long-path folder.
                            item.UseLongPathAsDest = true;
                        }
                        sDestFile = rxInvalidChars.Replace(sDestFile, "_", sDestFile.Length, 2);
                        // Checked after all rewriting, so ".." segments in the item path cannot
                        // place the file outside the chosen folder.
                        if (!IsPathInsideFolder(sAlternativeLocation, sDestFile))
                        {
                            CoreStaticMembers.ologger.LogToFile("Destination resolves outside the alternative location: " + sDestFile, LogActionStatus.Info, LogActionType.Warning);
                            return false;
                        }
                        item.RestoreLocation = sDestFile;
                        bResult = true;
                        break;   // case RestoreOptions.RestoreLocation.RL_ALTERNATIVE
                    }

            } // switch (Options.RL)
            // Logged only on success; each failure has already returned.
            CoreStaticMembers.ologger.LogToFile(String.Format ("File: \"{0}\" will be restore to: \"{1}\"" , item.FilePath , item.RestoreLocation)); 
            return bResult;
        }

      }; // class VerifyRestoreRequirements 
} // namespace Dalvonia
