/*
 * Matches files that disappeared from a backup set against newly created files to find renames,
 * and can then merge a group of renamed files into one folder rename. lstGetRenamedFilesList pairs
 * each created file that still exists with a deleted-file record that has the same size and
 * modification time and a path differing in exactly one segment. It removes each matched entry
 * from both input lists. vDetectRenamedFolder groups those pairs by parent directory and replaces
 * a complete group with one directory pair. The static bCancle flag is shared by all instances and
 * lets another thread stop the file matching early.
 */
using System;
using DordeLix;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using Dalvonia.CommonTypes;
using System.Diagnostics;
using zPath = System.IO.Path;
using zFile = System.IO.File;
using zDirectory = System.IO.Directory;
using zFileInfo = System.IO.FileInfo;
using zDirectoryInfo = System.IO.DirectoryInfo;
using System.Threading;
using Dalvonia.BackupManager;
using LanreNor;
using Platforms;
using CS = Dalvonia.CommonTypes.CoreStaticMembers;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Responsible for detecting the renamed files
    /// 2 main outputs :
    /// 1- The renamed files are removed from the created files list
    /// 2- A seperate rename list will be generated
    /// The criteria for detecting renamed file are:
    /// 1_ uncompressed size of file should be equal
    /// 2_ modification date of file should be equal
    /// 3_ location of file: the number of branches on both new and old paths should be equal
    /// and exactly one branch should be altered
    /// </summary>
    class RenamedFilesDetector
    {
        /// <summary>
        /// Never cleared, so pairs build up across calls on the same instance, and the list
        /// returned is this same object.
        /// </summary>
        private List<RenamedPath> lstRenamedFiles = new List<RenamedPath>();
        public static bool bCancle = false;
        /// <summary>
        /// Walks a copy of the created list so entries can be removed from the original during the
        /// loop. Both inputs are changed: a matched deleted record is removed from lstDeletedFiles
        /// and the matching file from lstCreatedFiles. Created paths no longer on disk are skipped.
        /// </summary>
        public List<RenamedPath> lstGetRenamedFilesList(List<Versioning.DeletedFile> lstDeletedFiles, BackupList lstCreatedFiles)
        {
            Debug.Print("RenamedFilesDetector::lstGetRenamedFilesList --> lstDeletedFiles count {0}, lstCreatedFiles count : {1}", lstDeletedFiles, lstCreatedFiles);
            foreach (string sNewFilePath in lstCreatedFiles.lstGetCopyOfList())
            {
                FileInfo fi = new FileInfo(sNewFilePath);
                if (fi.Exists == false)
                    continue;

                for (int i = 0; i < lstDeletedFiles.Count; i++)
                {
                    Versioning.DeletedFile dFile = lstDeletedFiles[i];

                    // The cheap path-shape test runs first, so size and timestamp are only
                    // compared for paths of the same depth with one differing segment.
                    if (this.bIsOneSubRootOfPathChanged(dFile.sFilePath, fi.FullName))
                    {
                        // The stored modification date is compared as a UTC file time, so it must
                        // have been saved in that form to match.
                        if ((dFile.lUnCompressedSize == fi.Length) && dFile.lModificationDate == fi.LastWriteTime.ToFileTimeUtc())
                        {
                            RenamedPath oPath = new RenamedPath();
                            oPath.sOldFilePath = dFile.sFilePath;
                            oPath.sNewFilePath = fi.FullName;

                            this.lstRenamedFiles.Add(oPath);
                            if (CS.oIconOverlayhandler != null)
                            {
                                try
                                {
                                    // Carries the overlay state of the old path over to the new
                                    // one; any exception here is ignored so it cannot stop
                                    // detection.
                                    IconOverLyStatus enumIconBeforeMove = CS.oIconOverlayhandler.enumGetFileStatus(oPath.sOldFilePath);
                                    CS.ologger.LogToFile("Renamed files Detected While Scannig  ..... Renamed file .... Old file Path State ::: " + enumIconBeforeMove.ToString(), JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
                                    CS.oIconOverlayhandler.bSetIconStatus(oPath.sNewFilePath, enumIconBeforeMove);
                                }
                                catch (Exception)
                                {

                                }
                            }
                            CS.ologger.LogToFile("Renamed files Detected While Scannig ... Old FileName : " + oPath.sOldFilePath + " New FileName :" + oPath.sNewFilePath, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.General);
                            // Stepping i back keeps the record that shifts into this slot from
                            // being skipped.
                            lstDeletedFiles.RemoveAt(i);
                            --i;
                            // Blocks until the created list signals that bulk processing allows
                            // the removal.
                            lstCreatedFiles.eventWaitForBulkProcessing.WaitOne();
                            lstCreatedFiles.RemoveEntry(fi);
                        }

                        // Pauses 10 ms after every candidate with a matching path shape, whether
                        // or not size and date matched.
                        Thread.Sleep(10);
                    }
                    // Checked after each comparison, so cancelling returns the pairs found so far.
                    if (bCancle)
                        return this.lstRenamedFiles;
                }
            }
            Debug.Print("RenamedFilesDetector::lstGetRenamedFilesList --> reutrn lstRenamedFiles count {0}", this.lstRenamedFiles);
            return this.lstRenamedFiles;
        }
        /// <summary>
        /// detects if a folder has been renamed by finding a consistent pattern of same renamed path.
        /// </summary>
        public List<RenamedPath> vDetectRenamedFolder(List<RenamedPath> lstInputRenamedFiles)
        {
            // Folder-level pairs come first in the result, followed by the file pairs not merged
            // into one; lstInputRenamedFiles is changed in place.
            List<RenamedPath> lstResult = new List<RenamedPath>();
            // Keys are parent-directory pairs, but RenamedPath equality looks only at
            // sNewFilePath. Files are therefore grouped by new parent alone, and the key keeps the
            // old parent of the first file seen in that group.
            Dictionary<RenamedPath, List<RenamedPath>> dicTempDictionary = new Dictionary<RenamedPath, List<RenamedPath>>();

            foreach (RenamedPath oItem in lstInputRenamedFiles)
            {
                RenamedPath oDirValue = new RenamedPath();
                oDirValue.sNewFilePath = Directory.GetParent(oItem.sNewFilePath).FullName;
                oDirValue.sOldFilePath = Directory.GetParent(oItem.sOldFilePath).FullName;

                if (dicTempDictionary.ContainsKey(oDirValue) == false)
                {
                    List<RenamedPath> lstVal = new List<RenamedPath>();

                    if (lstVal.Contains(oItem) == false)
                        lstVal.Add(oItem);

                    dicTempDictionary.Add(oDirValue, lstVal);
                }
                else
                {
                    dicTempDictionary[oDirValue].Add(oItem);
                }
            }

            bool bIsRenamedFolder = false;
            foreach (RenamedPath oItem in dicTempDictionary.Keys)
            {
                // A group counts as a folder rename only when it covers every file directly in the
                // new directory. With 3 files there and 3 pairs whose new paths match them
                // exactly, the three file pairs are removed and one directory pair is added. With
                // a fourth, unrenamed file in the directory, the three stay as file pairs.
                string[] sArrNew = Directory.GetFiles(oItem.sNewFilePath);
                List<RenamedPath> lstFileList = dicTempDictionary[oItem];
                bIsRenamedFolder = true;

                if (lstFileList.Count == sArrNew.Length)
                {
                    foreach (string sFile in sArrNew)
                    {
                        RenamedPath oRenamdPath = lstFileList.Find(oPath => oPath.sNewFilePath == sFile);

                        if (oRenamdPath == null)
                        {
                            bIsRenamedFolder = false;
                            break;
                        }
                    }
                }
                else
                    bIsRenamedFolder = false;



                if (bIsRenamedFolder == true)
                {
                    for (int i = 0; i < lstInputRenamedFiles.Count; i++)
                    {
                        if (lstFileList.Contains(lstInputRenamedFiles[i]))
                        {
                            lstInputRenamedFiles.RemoveAt(i);
                            i--;
                        }
                    }
                    lstResult.Add(oItem);
                }
            }

            lstResult.AddRange(lstInputRenamedFiles);
            return lstResult;
        }
        /// <summary>
        /// True only for paths with equal separator counts where exactly one segment differs,
        /// compared case-insensitively. C:\Docs\a.txt and C:\Docs\b.txt differ once, so true;
        /// C:\A\a.txt and C:\B\b.txt differ twice, and identical paths differ zero times, so both
        /// are false.
        /// </summary>
        private bool bIsOneSubRootOfPathChanged(string sOldPath, string sNewPath)
        {
            if (nCountSlashes(sOldPath) != nCountSlashes(sNewPath))
                return false;

            String[] sArrOldStringSpliter = sOldPath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            String[] sArrNewStringSpliter = sNewPath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            int nCount = 0;
            for(int i = 0; i < sArrOldStringSpliter.Length; i++)
            {
                if(sArrOldStringSpliter[i].Equals(sArrNewStringSpliter[i], StringComparison.OrdinalIgnoreCase) == false)
                {
                    if (++nCount > 1)
                        return false;
                }
            }

            if (nCount == 1)
                return true;
            else
                return false;
           

        }

        /// <summary>
        /// Counts both separator kinds after trimming leading backslashes; the last character is
        /// not examined, so a trailing separator is not counted.
        /// </summary>
        private int nCountSlashes(string sPath)
        {
            int nCount = 0;

            sPath = sPath.TrimStart(new char[] { '\\', '\\' });
            for (int i = 0; i < sPath.Length - 1; ++i)
            {
                if (sPath[i] == '/' || sPath[i] == '\\')
                    ++nCount;
            }
            return nCount;
        }
    }
}

namespace Dalvonia.Versioning
{
    /// <summary>
    /// Pairs an interval count with its unit, hours or minutes.
    /// </summary>
    public struct BackupInterval
    {
        public int nInterval;
        public IntervalDescription enumIntervalDesc;
    }

    public enum IntervalDescription
    {
        Hours,
        Minutes
    }
   
}
