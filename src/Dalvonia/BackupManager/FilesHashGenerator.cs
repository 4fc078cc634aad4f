using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;
using LanreNor.DataSelectionScaner;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The hash plugin: hashes a file's content (SHA-256, in CopyBufferSize chunks; with
    /// encryption on, the hashed password is hashed in too, so the same content under another
    /// password is another file), exposes the result as Hash, and writes the GSXML with FileHash
    /// that the dedup step reads. Settings come from bSetSettings.
    /// </summary>
    internal class FilesHashGenerator : IBackupPlugin
    {
        /// <summary>
        /// This is both the FileStream buffer size and the read chunk size, so it must be positive
        /// before any file is hashed.
        /// </summary>
        private int nCopyBufferSize;
        private bool bIsEncrypted;
        private string sHashedEncryptionPassword;
        private bool bOperationPaused = false;
        // The file that vAbortFile stopped while it was being hashed; the next file goes on.
        private string sAbortedFilePath;
        private FileSystemInfo fsiSourceFile;
        private string sHash = string.Empty;

        string sSmallThumbnailHash = string.Empty;
        string sLargeThumbnailHash = string.Empty;
        Dictionary<FilesExtensionsTypes, FilesExtensions> _DicFilesExtensionsTypes;

        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        public string Hash
        {
            get { return sHash; }
        }

        public string SmallThumbnailHash
        {
            get { return sSmallThumbnailHash; }
            set { sSmallThumbnailHash = value; }
        }

        public string LargeThumbnailHash
        {
            get { return sLargeThumbnailHash; }
            set { sLargeThumbnailHash = value; }
        }

        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes
        {
            set { _DicFilesExtensionsTypes = value; }
        }

        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                // Settings are applied in order. If a later node is missing, or CopyBufferSize is
                // not a number, the fields already read keep their new values and false is
                // returned.
                this.nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                // Only the exact text "True" turns encryption on; "true" or "1" read as off.
                this.bIsEncrypted = xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True";
                this.sHashedEncryptionPassword = xdocSettings.SelectSingleNode("Root/Settings/HasedEncryptionPassWord").InnerText;
                return true;
            }
            catch (Exception ex)
            {
                if (BakupPluginErrorOcurredEvent != null)
                    BakupPluginErrorOcurredEvent(DalvoniaErrorCodes.PLUGINCONFIGERROR_CANNOTLOADSETTINGS, ex.Message);
                return false;
            }
        }

        private void vRaiseCompleted(string sFileName, DalvoniaErrorCodes enumCode)
        {
            if (FileProcessingCompletedEvent != null)
                FileProcessingCompletedEvent(sFileName, enumCode, false);
        }

        /// <summary>
        /// Hashes the file and returns the hash ("" on failure or abort). With bGenerateMetaData
        /// the GSXML is written to sDestination + ".gsxml". Completion is raised after Hash is set.
        /// </summary>
        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            // These are set per call, so an abort aimed at an earlier file does not stop this one.
            // vAbortFile matches against fsiSourceFile, and the GSXML describes it.
            sAbortedFilePath = null;
            fsiSourceFile = fsiFile;
            sHash = string.Empty;
            bAborted = false;
            // A folder (the scan queues empty ones) has nothing to hash: its descriptor goes on alone.
            if (fsiFile is FileInfo)
            try
            {
                using (FileStream fsrStreamReader = new FileStream(fsiFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, nCopyBufferSize, FileOptions.SequentialScan))
                using (SHA256 oSha = SHA256.Create())
                {
                    byte[] aBuffer = new byte[nCopyBufferSize];
                    long lTotalBytesRead = 0;
                    int nBytesRead;
                    while ((nBytesRead = fsrStreamReader.Read(aBuffer, 0, aBuffer.Length)) > 0)
                    {
                        // Outside TurboMode each chunk waits 75 ms. With a 64 KiB buffer, a 10 MiB
                        // file takes 160 chunks, which adds about 12 s of sleep.
                        ThMonitor();
                        // This check runs after each read and before the chunk is hashed. Abort
                        // and pause both return "" with bAborted set and raise no completion
                        // event. An empty file never enters the loop, so it cannot be aborted.
                        if (bOperationPaused || fsiFile.FullName == sAbortedFilePath)
                        {
                            bAborted = true;
                            return string.Empty;
                        }
                        oSha.TransformBlock(aBuffer, 0, nBytesRead, null, 0);
                        lTotalBytesRead += nBytesRead;
                        if (ReportedProgressEvent != null)
                            ReportedProgressEvent(fsiFile.FullName, ((double)lTotalBytesRead / (double)((FileInfo)fsiFile).Length) * 100.0, 100.0);
                    }
                    // The salt goes in as the last block, so the digest is SHA-256 over the
                    // content followed by the UTF-8 bytes of the stored hashed password. A null
                    // password adds nothing, so the digest matches the one with encryption off.
                    byte[] aSalt = bIsEncrypted ? Encoding.UTF8.GetBytes(sHashedEncryptionPassword ?? string.Empty) : new byte[0];
                    oSha.TransformFinalBlock(aSalt, 0, aSalt.Length);
                    StringBuilder sbHash = new StringBuilder();
                    foreach (byte b in oSha.Hash)
                        sbHash.Append(b.ToString("x2"));
                    sHash = sbHash.ToString();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while hashing " + ex.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                // IOException also covers a locked file or a read that fails partway, so those
                // cases report SOURCEFILENOTFOUND too.
                vRaiseCompleted(fsiFile.FullName, (ex is IOException || ex is UnauthorizedAccessException) ? DalvoniaErrorCodes.PROCESSFILEERROR_SOURCEFILENOTFOUND : DalvoniaErrorCodes.PROCESSFILEERROR);
                return string.Empty;
            }

            // This runs after sHash is set, so FileHash carries the hash. On failure
            // bGenerateMetaDataFile has already raised PROCESSFILEERROR, so SUCCESS is not raised
            // as well.
            if (bGenerateMetaData && !bGenerateMetaDataFile(sDestination + GlobalDefs.DOT_GSXML, false, "", false, null, OCRVal))
                return string.Empty;
            vRaiseCompleted(fsiFile.FullName, DalvoniaErrorCodes.SUCCESS);
            return sHash;
        }

        public string vProcessFile(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(new FileInfo(sFileName), sDestination, bGenerateMetaData, out bAborted, CSVal, OCRVal, bCopyOnly, sFileIDFromServer);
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
        /// The GSXML of FilesCopier, with FileHash set to Hash and Flags to the cold-storage bit.
        /// It describes the file of the last vProcessFile call.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null, OCRValidator OCRVal = null)
        {
            // This reads fsiSourceFile and sHash, so vProcessFile must already have run for the
            // file being described.
            try
            {
                XmlDocument xdocMetaData = new XmlDocument();
                xdocMetaData.AppendChild(xdocMetaData.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
                XmlElement onlineApiElement = xdocMetaData.CreateElement("OnlineApi");
                xdocMetaData.AppendChild(onlineApiElement);
                // The populator reads OnlineApi/GSXml/CallbackPath, and XPath names are
                // case-sensitive, so this element name must match that path.
                XmlElement rootElement = xdocMetaData.CreateElement(GlobalDefs.GSXML);
                onlineApiElement.AppendChild(rootElement);

                FileFlags oFlags = new FileFlags();
                oFlags.IsColdStorage = bIsColdStorage;
                // A folder's descriptor carries the folder flag and nothing to upload.
                oFlags.IsFolder = fsiSourceFile is DirectoryInfo;
                string sLength = oFlags.IsFolder ? "0" : ((FileInfo)fsiSourceFile).Length.ToString();
                // DestinationPath drops colons and turns backslashes into slashes under "0/", so
                // C:\Docs\a.txt becomes 0/C/Docs/a.txt. The dates are FILETIME ticks written as
                // decimal text.
                string[,] aFields =
                {
                    { "SourcePath", fsiSourceFile.FullName },
                    { "DestinationPath", "0/" + fsiSourceFile.FullName.Replace('\\', '/').Replace(":", "") },
                    { "IsSystemFile", "False" },
                    { "IsThumbnail", bIsThumbnail.ToString() },
                    { "UploadSize", sLength },
                    { "FileCost", sLength },
                    { "FileHash", sHash },
                    { "FileModificationDate", fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc().ToString() },
                    { "FileCreationDate", fsiSourceFile.CreationTimeUtc.ToFileTimeUtc().ToString() },
                    { "Flags", oFlags.Flags.ToString() },
                    { "CallbackPath", fsiSourceFile.FullName },
                };
                for (int i = 0; i < aFields.GetLength(0); i++)
                    rootElement.AppendChild(xdocMetaData.CreateElement(aFields[i, 0])).InnerText = aFields[i, 1];
                Settings.SaveXml(xdocMetaData, sMetaDataFilePath);
                return true;
            }
            catch (Exception ex)
            {
                // Completion is raised here on failure, which is why vProcessFile returns without
                // raising it again.
                vRaiseCompleted(fsiSourceFile.FullName, DalvoniaErrorCodes.PROCESSFILEERROR);
                CoreStaticMembers.ologger.LogToFile("Exception while Gnerating GSXMl " + ex.Message, LogActionStatus.LOG_WARNING, LogActionType.LOG_BACKUP_COPY);
                return false;
            }
        }

        public void vPause()
        {
            // Pausing does not block. The running file stops at its next chunk with bAborted set,
            // and each later file stops at its first chunk until vResume.
            bOperationPaused = true;
        }

        public void vResume()
        {
            bOperationPaused = false;
        }

        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
                return;
            System.Threading.Thread.Sleep(75);
        }

        /// <summary>
        /// Only the file most recently passed to vProcessFile can be marked; any other path is
        /// ignored. vProcessFile clears the mark on entry, so an abort sent before a file starts is
        /// lost.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (fsiSourceFile != null && fsiSourceFile.FullName == sFilePath)
                sAbortedFilePath = sFilePath;
        }
    }
}
