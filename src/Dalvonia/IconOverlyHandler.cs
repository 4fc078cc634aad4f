/*
 * Wraps the platform icon-overlay component behind methods that do not let its exceptions escape.
 * vStartIconOvelyEngine must run first: it creates the ICOMWrapper from
 * Platform.CreateIconOverlayHandler with a state file path. Until that succeeds oWrapper is null,
 * so later calls fall into their catch blocks. Each failure stores the exception text in
 * ErrorMessage, and the status calls report it as false or NotFound.
 * UpdateRemovedDirectoriesOverlay walks a directory tree, marking subfolders as in-cloud through
 * the shared handler in CoreStaticMembers and collecting file paths for the caller.
 */
using System;
using IconOverlayComm;
using Platforms;
using System.IO;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using JalteTra;

namespace Dalvonia
{
    public class IconOverlyHandler
    {
        /// <summary>
        /// Holds the text of the latest caught exception. It is not cleared on success, so it may
        /// describe an earlier failure.
        /// </summary>
        private string sErrorMessage;
        public string ErrorMessage
        {
            set { sErrorMessage = value; }
            get { return sErrorMessage; }
        }
        private ICOMWrapper oWrapper;
        /// <summary>
        /// Serialises status updates, deletions and resets; the status query, save and stop calls
        /// do not take this lock.
        /// </summary>
        private object lockObject = new object ();
        public IconOverlyHandler()
        {

        }

        public void vStartIconOvelyEngine(string sStateFilePath)
        {
            try
            {
                // A failure here leaves oWrapper unassigned and is recorded in ErrorMessage and
                // the log rather than thrown.
                oWrapper = Platform.CreateIconOverlayHandler(sStateFilePath);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStartIconOvelyEngine ..... EX message :::" + ex.Message);
            }
        }

        public bool bSetIconStatus(string sFilePath, IconOverLyStatus enumStatus)
        {
            lock (lockObject) 
            {
                try
                {
                    // The status enum is handed to the wrapper as its integer value.
                    oWrapper.UpdateFileStatus(sFilePath, (int)enumStatus);
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
        }

        public bool bDeleteStatus(string sFilePath)
        {
            lock (lockObject) {
                try
                {
                    oWrapper.RemoveFileInfo(sFilePath);
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
        }

        public bool bResetOvelryaEngine()
        {
            lock (lockObject) {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("START bResetOvelryaEngine");
                    oWrapper.Reset();
                    CoreStaticMembers.ologger.LogToFile("END bResetOvelryaEngine");
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
            }
        }

        public IconOverLyStatus enumGetFileStatus(string sFilePath)
        {
            try
            {
                // The wrapper's integer is cast back to IconOverLyStatus. Any exception, including
                // one from an engine that was never started, yields NotFound.
                return (IconOverLyStatus)oWrapper.GetFileStatus(sFilePath);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return IconOverLyStatus.NotFound;
            }
        }

        /// <summary>
        /// The START and END log lines bracket the save; if SaveOverlayToDisk throws, only START
        /// and the exception line appear.
        /// </summary>
        public void vSaveOverLayStateToDisk()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("START vSaveOverLayStateToDisk");
                oWrapper.SaveOverlayToDisk();
                CoreStaticMembers.ologger.LogToFile("END vSaveOverLayStateToDisk");
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vSaveOverLayStateToDisk ..... EX message :::" + ex.Message);
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// The stop is logged the same way: an exception from Stop leaves a START line followed by
        /// the exception message and no END line.
        /// </summary>
        public void vStopOvelrayEngine()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("START vStopOvelrayEngine");
                oWrapper.Stop();
                CoreStaticMembers.ologger.LogToFile("END vStopOvelrayEngine");
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStopOvelrayEngine ..... EX message :::" + ex.Message);
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Depth-first walk from sNewDirectoryName. Each subdirectory reached is marked
        /// OLS_FOLDER_INCLOUD and recursed into before this directory's files are appended, so
        /// lstFilesPaths receives files of deeper folders ahead of those of their parents. Files
        /// are only collected, never marked. Failures are logged per subdirectory, per file and for
        /// the directory as a whole; an error listing this directory ends its walk there, so its
        /// own files are not added.
        /// </summary>
        public void UpdateRemovedDirectoriesOverlay(string sNewDirectoryName, ref List<string> lstFilesPaths)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(sNewDirectoryName);

                //Run Recursivley for Every Folder we got back....
                foreach (DirectoryInfo directory in info.GetDirectories())
                {
                    try
                    {
                        // dirInfo starts as the entry itself and is replaced by the junction
                        // target when one is followed; whichever it ends as is what gets marked
                        // and recursed into.
                        DirectoryInfo dirInfo = directory;

                        // Check for ReparsePoint:
                        if ((directory.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        {
                            try
                            {
                                // A reachable junction is followed to its target (skipped when the
                                // target contains the link), so the target is
                                // marked and walked instead of the link; an unreachable one is
                                // skipped, and if reading the target fails the link itself is
                                // used.
                                if (JunctionPoint.IsReparsePointAccessible(directory.FullName))
                                {
                                    string sTargetDirectory = JunctionPoint.GetTarget(directory.FullName, true);
                                    if (!string.IsNullOrEmpty(sTargetDirectory))
                                    {
                                        dirInfo = new DirectoryInfo(sTargetDirectory);
                                        string sTargetPath = dirInfo.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                        if ((directory.FullName + Path.DirectorySeparatorChar).StartsWith(sTargetPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    // Not accessible ReparsePoint is skipped
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + directory.FullName, LogActionStatus.Error, LogActionType.Trace);
                                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Trace);
                            }

                        }
                        // Marking goes through the shared CoreStaticMembers handler, which need
                        // not be this instance, and is skipped when that handler is null; the
                        // recursion runs either way.
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(dirInfo.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                        }
                        UpdateRemovedDirectoriesOverlay(dirInfo.FullName, ref lstFilesPaths);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + directory.FullName, LogActionStatus.Error, LogActionType.Trace);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Trace);
                    }
                }

                FileInfo[] filesInfo = info.GetFiles();
                foreach (FileInfo fileInfo in filesInfo)
                {
                    try
                    {
                        lstFilesPaths.Add(fileInfo.FullName);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to Update Ovelrya for  file: " + fileInfo.FullName, LogActionStatus.Error, LogActionType.Trace);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Trace);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sNewDirectoryName, LogActionStatus.Error, LogActionType.Trace);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Trace);
            }
        }
        
    }
}
