/*
 * Gathers log files from two folders into a single zip inside a temp folder under the logs folder,
 * generates a metadata file for it, and hands that folder to an uploader. SendLogs drives the
 * sequence. CompressLogs must succeed before UploadLogs runs, and UploadLogs generates the
 * metadata before SendLogsToServer starts the upload. Results arrive later as events on the Upload
 * instance held in _uploadHandler. On success, completion records the upload time, and both the
 * error and completion handlers then empty the archive temp path.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

using LanreNor;
using Dalvonia.CommonTypes;

using Ionic.Zip;

using Dalvonia.ContinueBackupManager;
    namespace Dalvonia.LogsManager
    {
        /// <summary>
        /// Manages Collecting and Sending ForcedLogs to the Server 
        /// Steps: 
        /// 1.Collect All relevant Logs
        /// 2.Compress them into 1 file
        /// 3.Generate a metadata file and upload it with the compressed file 
        /// </summary>
        public class ForcedLogsManager
        {
            #region Private member

            /// <summary>
            /// Full path of the zip, which is logs.zip inside _compLogsDir; CompressLogs writes it
            /// and SendLogs passes it on to UploadLogs.
            /// </summary>
            private string _compLogsFile { get; set; }
            /// <summary>
            /// The folder LogsFolder\temp. Its path, not the zip's, is what SendLogsToServer gives
            /// the uploader.
            /// </summary>
            private string _compLogsDir { get; set; }
            /// <summary>
            /// Each SendLogsToServer call replaces this with a new Upload whose events are wired to
            /// this object's handlers.
            /// </summary>
            private Upload _uploadHandler;

            #endregion

            public ForcedLogsManager()
            {
                // The temp folder sits one level below LogsFolder. Because CompressLogs lists
                // LogsFolder without recursion, the zip written here is not collected as one of
                // the logs.
                _compLogsDir = Path.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "temp");
                if (!Directory.Exists(_compLogsDir))
                    Directory.CreateDirectory(_compLogsDir);
                _compLogsFile = Path.Combine(_compLogsDir, "logs.zip");                
            }

            public void SendLogs()
            {
                // Any exception escaping compress or upload is caught here and not rethrown, so
                // callers get no failure signal from SendLogs.
                try
                {
                    // Upload is attempted only after a successful compress. A false result ends
                    // the run with a debug message, and the boolean returned by UploadLogs is not
                    // checked.
                    if (!CompressLogs())
                    {
                        Debug.Print("--- Failed to compress Logs !!!");
                        return;
                    }
                    UploadLogs(_compLogsFile);
                }
                catch (Exception ex)
                {

                }
            }


            #region Upload Logs

            /// <summary>
            /// Send compressed logs to Server
            /// </summary>
            private bool UploadLogs(string compressedLogPath)
            {
                try
                {
                    Debug.Print("Now Upload Compressed Logs from {0}", compressedLogPath);

                    //1. generate meta data file - this file is created at specific place so we know exactly where it is
                    if (!BackupDataArchiveManager.GenerateSystemMetaData(compressedLogPath, Platforms.UploadArchiveType.LogsArchive))
                    {
                        Debug.Print("Failed Generating System Metadata file for Logs...");
                        // Throwing rather than returning sends the metadata failure through the
                        // catch below, so it is logged like any upload exception and yields false.
                        throw new Exception("Failed Generating Meta File");
                    }

                    //2. upload both metadata file and compress data file               
                    SendLogsToServer(Path.GetDirectoryName(compressedLogPath));
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception uploading Dalvonia system archive");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    return false;
                }
                // True means the upload was started, not finished; the outcome comes later through
                // OnUploadComplete or OnUploadError.
                return true;
            }


            #region Upload Logs to Server

            private void SendLogsToServer(string CompressedLogsPath)
            {
                Debug.Print("SendLogsToServer from {0}", CompressedLogsPath);
                // A new Upload is built on every call, and all three of its events are wired
                // before vSendOnlineHandlerRequest sends the request.
                _uploadHandler = new Upload(false, true, CompressedLogsPath);
                _uploadHandler.OnlineHandlerErrorEvent += OnUploadError;
                _uploadHandler.UploadFilesCompleteEvent += OnUploadComplete;
                _uploadHandler.UploadProgress += OnUploadProgress;
                _uploadHandler.SetCustomUploadDirectory(CompressedLogsPath);
                _uploadHandler.vSendOnlineHandlerRequest(new CommonTypes.MachineInfo());
            }

            /// <summary>
            /// Uploader Error handling.
            /// </summary>
            private void OnUploadError(DalvoniaErrorCodes enumErrorCode, string sXmlResponse)
            {
                // Only the error code is logged; the sXmlResponse text is not recorded.
                CoreStaticMembers.ologger.LogError("Error uploading backup data Archive: " + enumErrorCode.ToString());

                try
                {
                    // Any exception from emptying ArchiveTempPath is caught and ignored.
                    PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// File Progress.
            /// </summary>
            private void OnUploadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isVerify)
            {
            }

            /// <summary>
            /// Upload complete.
            /// </summary>
            private void OnUploadComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
            {
                // Only the first code decides success. When the array is non-empty and its first
                // entry is SuccessResponse, the upload time is stored and the archive config
                // saved. Example: codes [SuccessResponse, X] count as success, while an empty
                // array skips the update.
                if (errorCode.Length > 0)
                {
                    if (errorCode[0] == DalvoniaErrorCodes.SuccessResponse)
                    {
                        Settings.GetInstance().archiveConfig.lastArchiveUploadDate = DateTime.Now;
                        Settings.GetInstance().SaveArchiveConfig();
                    }
                }
                try
                {
                    // This cleanup runs whether or not the upload succeeded.
                    PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
                }
                catch (Exception ex)
                {

                }
            }


            #endregion

            #endregion


            #region Compress Logs            

            private bool CompressLogs()
            {
                try
                {
                    Debug.Print("ForcedLogsManager::CompressLogs ==> Test if File.Exists ? {0}", _compLogsFile);
                    // Deleting the old zip first means the File.Exists check at the end passes
                    // only if this run's Save wrote the file.
                    if (File.Exists(_compLogsFile))
                    {
                        File.Delete(_compLogsFile);
                    }

                    // Two sources are gathered: every file at the top level of LogsFolder, then
                    // only .txt files at the top level of RootDirectory\Logs when that folder
                    // exists.
                    List<string> filesToArchive = new List<string>();
                    //collect logs
                    foreach (var item in Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.LogsFolder))
                    {
                        Debug.Print("Add {0} to compression list.", item);
                        filesToArchive.Add(item);
                    }

                    if(Directory.Exists(Path.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory,"Logs")))
                    {
                        foreach (var item in Directory.GetFiles(Path.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory, "Logs"),"*.txt"))
                        {
                            Debug.Print("Add {0} to compression list.", item);
                            filesToArchive.Add(item);
                        }
                    }


                    Debug.Print("\n\nNow Start Adding {0} files to Archive ...", filesToArchive.Count);

                    // The zip is created, filled and saved inside one using block, so it is
                    // disposed even if AddFile or Save throws. Such an exception reaches the catch
                    // and the method returns false.
                    using (ZipFile zp = new ZipFile(_compLogsFile))
                    {
                        foreach (var item in filesToArchive)
                        {
                            Debug.Print("Adding {0}  to Archive ...", item);
                            zp.AddFile(item);
                        }
                        zp.Save();
                    }

                    return File.Exists(_compLogsFile);

                }
                catch (Exception ex)
                {
                    Debug.Print("---Exception  Compressing Logs : \n{0}", ex);
                    CoreStaticMembers.ologger.LogException("Failed compressing logs: ", ex);

                }
                // Reached only after an exception.
                return false;
            }

            #endregion





        }
    }
