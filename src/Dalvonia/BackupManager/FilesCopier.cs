/*
 * Copies one source file into a configured folder in buffered chunks, then can write an XML
 * metadata file beside the copy. bSetSettings must run first, since it supplies the buffer size,
 * the destination folder and whether the source name is kept. vProcessFile stores the current
 * source in fsiSourceFile, which bGenerateMetaDataFile reads and vAbortFile compares against.
 * Pause and abort requests are polled once per chunk and discard the partial copy. Progress,
 * completion and errors go out through the events rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;
using LanreNor.DataSelectionScaner;
using Dalvonia.DataXMlHandler;
namespace Dalvonia.BackupManager
{
    internal class FilesCopier : IBackupPlugin
    {
        //Private Members
        private int nCopyBufferSize;

        /// <summary>
        /// Folder every copy lands in, read from settings. vProcessFile joins it with either the
        /// source name or the caller's base name.
        /// </summary>
        private string sDestinationFolderPath;

        private bool bPreserveSourceFileName;

        /// <summary>
        /// Set by vPause and cleared by vResume. While it is true, the copy loop treats the current
        /// file as aborted and deletes its partial output, so a pause does not resume a half-copied
        /// file.
        /// </summary>
        private bool bOperationPaused = false;

        // The file that vAbortFile stopped while it was being copied; the next file goes on.
        private string sAbortedFilePath;

        /// <summary>
        /// The file currently or last handled by vProcessFile. bGenerateMetaDataFile takes every
        /// metadata value from it, and vAbortFile matches paths against it.
        /// </summary>
        private FileInfo fsiSourceFile;

        #region public implemented Members Variables

        string IBackupPlugin.Hash
        {
            get { throw new NotImplementedException(); }
        }

        string IBackupPlugin.SmallThumbnailHash
        {
            get
            {
                // Empty means no hash has been stored yet, so reading throws until a non-empty
                // value is set. A null value is returned as is.
                if (sSmallThumbnailHash == "") throw new InvalidOperationException("ThumbnailHash is not ready");
                return sSmallThumbnailHash;
            }
            set
            {
                sSmallThumbnailHash = value;
            }
        }
        string IBackupPlugin.LargeThumbnailHash
        {
            get
            {
                if (sLargeThumbnailHash == "") throw new InvalidOperationException("ThumbnailHash is not ready");
                return sLargeThumbnailHash;
            }
            set
            {
                sLargeThumbnailHash = value;
            }
        }
        string sSmallThumbnailHash = string.Empty;
        string sLargeThumbnailHash = string.Empty;
        Dictionary<FilesExtensionsTypes, FilesExtensions> _DicFilesExtensionsTypes;
        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes { set { _DicFilesExtensionsTypes = value; } }
        #endregion

        #region IBackupPlugin Methods
        /// <summary>
        /// Returns the destination path after a copy, or an empty string when opening fails or the
        /// copy is stopped. bAborted is true only when the loop stopped the file for a pause or
        /// abort.
        /// </summary>
        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            // Clears any abort left from an earlier file, so a vAbortFile request applies only to
            // the file that was running when it arrived.
            sAbortedFilePath = null;
            // fsiFile must be a FileInfo; this cast runs before either try block.
            fsiSourceFile = (FileInfo)fsiFile;
            // Example: with bPreserveSourceFileName false, sDestination "abc" and source
            // "photo.jpg", the copy becomes abc.jpg inside sDestinationFolderPath. With it true,
            // the copy is photo.jpg.
            string sDestFile = Path.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiFile.Name : (sDestination + fsiFile.Extension));
            FileStream fsrStreamReader = null;
            FileStream fswStreamWriter = null;

            try
            {
                // The reader opens first, so if creating the writer fails, the catch blocks below
                // find an open reader and close it. FileMode.Create overwrites an existing copy.
                fsrStreamReader = new FileStream(fsiFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, nCopyBufferSize, FileOptions.SequentialScan);
                fswStreamWriter = new FileStream(sDestFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, nCopyBufferSize);
            }
            catch (FileNotFoundException fnf)
            {
                // Every open failure reports PROCESSFILEERROR_SOURCEFILENOTFOUND, whatever the
                // exception. It returns an empty path with bAborted false, so the caller can move
                // on.
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.PROCESSFILEERROR_SOURCEFILENOTFOUND, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnf.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                if (fswStreamWriter != null)
                    fswStreamWriter.Close();
                if (fsrStreamReader != null)
                    fsrStreamReader.Close();
                bAborted = false;
                return string.Empty;
            }
            catch (UnauthorizedAccessException ua)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.PROCESSFILEERROR_SOURCEFILENOTFOUND, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ua.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                if (fswStreamWriter != null)
                    fswStreamWriter.Close();
                if (fsrStreamReader != null)
                    fsrStreamReader.Close();
                bAborted = false;
                return string.Empty;
            }
            catch (IOException io)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.PROCESSFILEERROR_SOURCEFILENOTFOUND, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + io.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                if (fswStreamWriter != null)
                    fswStreamWriter.Close();
                if (fsrStreamReader != null)
                    fsrStreamReader.Close();
                bAborted = false;
                return string.Empty;
            }

            try
            {
                UInt64 nTotalBytesCopied = 0;
                byte[] aBuffer = new byte[nCopyBufferSize];
                int nBytesReaded = 0;

                // Both streams are set whenever control reaches here, because every open failure
                // has already returned.
                if (fswStreamWriter != null && fsrStreamReader != null)
                {
                    while (true)
                    {
                        // Throttles before the abort check, so a pause or abort takes effect
                        // within one chunk plus any throttle delay.
                        ThMonitor();
                        //If the File is Aborted then close the connection and delete file.
                        if (bOperationPaused || fsiFile.FullName == sAbortedFilePath)
                        {
                            bAborted = true;
                            fswStreamWriter.Close();
                            fsrStreamReader.Close();
                            // The partial copy is deleted and no metadata is written. bAborted
                            // true with an empty path marks the file as stopped, not failed.
                            File.Delete(sDestFile);
                            return string.Empty;
                        }

                        nBytesReaded = fsrStreamReader.Read(aBuffer, 0, aBuffer.Length);
                        // A zero-length file breaks here on the first read. No progress event is
                        // raised, and the division below never runs with a zero length.
                        if (nBytesReaded <= 0)
                        {
                            break;
                        }
                        fswStreamWriter.Write(aBuffer, 0, nBytesReaded);
                        nTotalBytesCopied += (UInt64)nBytesReaded;
                        // Percent of the source length copied so far, out of 100. Example: a
                        // 1,048,576-byte file with a 65,536-byte buffer reports 6.25 after the
                        // first chunk and 100 after the sixteenth.
                        ReportedProgressEvent(fsiFile.FullName, (((double)nTotalBytesCopied / (double)fsiSourceFile.Length) * 100.0), 100.0);
                    }
                }


                if (fswStreamWriter != null)
                    fswStreamWriter.Close();
                if (fsrStreamReader != null)
                    fsrStreamReader.Close();

                // Success is reported only here, after the metadata file is written. With
                // bGenerateMetaData false, no completion event is raised for a finished copy.
                if (bGenerateMetaData)
                {
                    bool bIsColdStorage = false;
                    if (CSVal != null)
                    {
                        bIsColdStorage = CSVal.IsColdStorageFile(fsiFile.FullName);
                        // The validator's answer is passed through
                        // Settings.ValidateColdStorageitem, which decides the final value handed
                        // to the metadata writer.
                        bIsColdStorage = Settings.ValidateColdStorageitem(bIsColdStorage);
                    }
                    // The metadata file sits beside the copy and is named as the copy plus
                    // GlobalDefs.DOT_GSXML. On failure, bGenerateMetaDataFile has already raised
                    // its own error event.
                    if (bGenerateMetaDataFile(sDestFile + GlobalDefs.DOT_GSXML, false, "", bIsColdStorage))
                        FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.SUCCESS, false);
                }
                bAborted = false;
            }
            catch (IOException io)
            {
                // Errors in the copy stage are reported through the event only. Execution still
                // falls through to return sDestFile.
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.PROCESSFILEERROR_SOURCEFILENOTFOUND, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + io.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                bAborted = false;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.PROCESSFILEERROR, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ex.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                bAborted = false;
            }
            finally
            {
                fswStreamWriter = null;
                fsrStreamReader = null;
            }

            return sDestFile;
        }
        public string vProcessFile(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotImplementedException();
        }
        public string vProcessFile(CompressorFileInfo file, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotImplementedException();
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Builds an XmlDocument with a declaration, an OnlineApi root and a child element named by
        /// GlobalDefs.GSXML, fills it from fsiSourceFile, and saves it with Settings.SaveXml. It
        /// must run after vProcessFile has set fsiSourceFile. Any exception raises PROCESSFILEERROR
        /// and returns false.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileINfo = null, OCRValidator OCRVal = null)
        {
            try
            {
                XmlDocument xdocMetaData = new XmlDocument();
                XmlNode rootNode = xdocMetaData.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                xdocMetaData.AppendChild(rootNode);

                //Creating Root Element Structure For ONlineAPI
                XmlElement onlineApiElement = xdocMetaData.CreateElement("OnlineApi");
                xdocMetaData.AppendChild(onlineApiElement);

                //the rootElement to GSXML
                XmlElement rootElement = xdocMetaData.CreateElement(GlobalDefs.GSXML);
                onlineApiElement.AppendChild(rootElement);

                //End For ONlineAPI              


                XmlElement sourcePathElement = null;

                sourcePathElement = xdocMetaData.CreateElement("SourcePath");
                sourcePathElement.InnerText = fsiSourceFile.FullName;
                rootElement.AppendChild(sourcePathElement);

                XmlElement desPathEle = xdocMetaData.CreateElement("DestinationPath");
                // Example: C:\Users\a\f.txt becomes 0/C/Users/a/f.txt, with backslashes turned to
                // slashes and the drive colon dropped.
                desPathEle.InnerText = "0/" + fsiSourceFile.FullName.Replace('\\', '/').Replace(":", "");
                Debug.Print("HD_TEST_NEW ==> Dalvonia.BackupManager.FilesCopier : Now DestinationPath XML Became : {0}", desPathEle.InnerText);
                rootElement.AppendChild(desPathEle);


                XmlElement sSystemFileElement = xdocMetaData.CreateElement("IsSystemFile");
                sSystemFileElement.InnerText = "False";
                rootElement.AppendChild(sSystemFileElement);

                XmlElement sThumbnailPathElement = xdocMetaData.CreateElement("IsThumbnail");
                sThumbnailPathElement.InnerText = "False";
                rootElement.AppendChild(sThumbnailPathElement);

                XmlElement sUploadSizeElement = xdocMetaData.CreateElement("UploadSize");
                // UploadSize and FileCost both carry the source length in bytes, the same length
                // the copy loop measures progress against.
                sUploadSizeElement.InnerText = fsiSourceFile.Length.ToString();
                rootElement.AppendChild(sUploadSizeElement);

                XmlElement sFileCostElement = xdocMetaData.CreateElement("FileCost");
                sFileCostElement.InnerText = fsiSourceFile.Length.ToString();
                rootElement.AppendChild(sFileCostElement);

                XmlElement sFileHashElement = xdocMetaData.CreateElement("FileHash");
                // FileHash is written empty; no hash of the file is computed on this path.
                sFileHashElement.InnerText = string.Empty;
                rootElement.AppendChild(sFileHashElement);

                XmlElement sFileModificationDateElement = xdocMetaData.CreateElement("FileModificationDate");
                // Both dates are written as Windows file times: decimal counts of 100-nanosecond
                // ticks in UTC.
                sFileModificationDateElement.InnerText = fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                rootElement.AppendChild(sFileModificationDateElement);

                XmlElement sFileCreationDateElement = xdocMetaData.CreateElement("FileCreationDate");
                sFileCreationDateElement.InnerText = fsiSourceFile.CreationTimeUtc.ToFileTimeUtc().ToString();
                rootElement.AppendChild(sFileCreationDateElement);

                XmlElement sFileFlagsElement = xdocMetaData.CreateElement("Flags");
                // Flags is always written as 0, an empty FileFlags mask.
                sFileFlagsElement.InnerText = "0";
                rootElement.AppendChild(sFileFlagsElement);

                XmlElement sCallbackPathElement = xdocMetaData.CreateElement("CallbackPath");
                sCallbackPathElement.InnerText = fsiSourceFile.FullName;
                rootElement.AppendChild(sCallbackPathElement);
                Settings.SaveXml(xdocMetaData, sMetaDataFilePath);
                return true;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.PROCESSFILEERROR, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Gnerating GSXMl " + ex.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                return false;
            }
        }

        /// <summary>
        /// Reads three values under Root/Settings by XPath. A missing node throws on InnerText and
        /// is caught, which raises PLUGINCONFIGERROR_CANNOTLOADSETTINGS and returns false. Values
        /// read before the missing node stay applied.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                // CopyBufferSize sizes both stream buffers and the copy chunk. Non-numeric text
                // fails Convert.ToInt32 and is reported the same way.
                this.nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                this.sDestinationFolderPath = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
                // Only the exact text True turns this on; "true" or any other spelling leaves it
                // off.
                this.bPreserveSourceFileName = xdocSettings.SelectSingleNode("Root/Settings/PreserveSourceFileName").InnerText == "True" ? true : false;
                return true;
            }
            catch (Exception ex)
            {
                BakupPluginErrorOcurredEvent(DalvoniaErrorCodes.PLUGINCONFIGERROR_CANNOTLOADSETTINGS, ex.Message);
                return false;
            }
        }

        public event ReportSpeed ReportedSpeedEvent;

        public event ReportProgress ReportedProgressEvent;

        public event FileProcessingCompleted FileProcessingCompletedEvent;

        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        public void vPause()
        {
            // Takes effect at the copy loop's next chunk, which aborts the current file and
            // deletes its partial copy rather than holding it.
            bOperationPaused = true;
        }

        public void vResume()
        {
            bOperationPaused = false;
        }

        public void ThMonitor()
        {
            // TurboMode skips the delay. Otherwise every chunk waits 75 ms, so with a 65,536-byte
            // buffer the copy runs at most about 873,800 bytes per second (65,536 / 0.075), before
            // disk time.
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
                return;

            System.Threading.Thread.Sleep(75);
        }

        /// <summary>
        /// Only the file that vProcessFile is handling or last handled can be aborted; other paths
        /// are ignored. The copy loop picks up the request at its next chunk.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (fsiSourceFile.FullName == sFilePath)
            {
                sAbortedFilePath = sFilePath;
            }
        }

        #endregion

        //private Methods

        #region private methods
        private string sGenerateHash(string sFilePath)
        {
            // Returns the SHA-256 of the file's contents as lowercase hex, two characters per byte
            // and 64 in all.
            string sFileHash = string.Empty;
            string sByteHash = "";

            byte[] hash;
            using (FileStream fileForhash = new FileStream(sFilePath, FileMode.Open, FileAccess.Read))
            {
                hash = System.Security.Cryptography.SHA256.Create().ComputeHash(fileForhash);
            }

            foreach (byte b in hash)
            {
                sByteHash = b.ToString("X").ToLower();
                // ToString("X") gives one digit for bytes below 16, so a 0 is prefixed. Example:
                // 0x0A gives "a", which becomes "0a".
                sFileHash += (sByteHash.Length == 1 ? "0" : "") + sByteHash;
            }

            return sFileHash;
        }
        #endregion
    }

}
