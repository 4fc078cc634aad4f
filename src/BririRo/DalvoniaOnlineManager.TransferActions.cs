using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia;
using JalteTra;
using LanreNor;

namespace BririRo
{
    /// <summary>
    /// The transfer actions the dispatcher starts, the loading of upload lists from .gsxml cache
    /// files, the plugin event handlers that turn results into SharedEvents, and the speed
    /// monitor.
    /// </summary>
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Files per delete request of a purge.
        /// </summary>
        private const int nPurgeBatchSize = 100;

        /// <summary>
        /// Files per dedup check request.
        /// </summary>
        private const int nDeDupBatchSize = 50;

        #region MetaFunction

        private void vProcessMetaFunction(object oDoc)
        {
            XmlDocument xDoc = (XmlDocument)oDoc;
            if (!bEnsureOnlineObject())
                return;
            string sClientXml = sGetClientXML(xDoc);
            if (sClientXml == null)
            {
                vSendErrorMessage(DalvoniaErrorCodes.XmlMalformation, "MetaFunction action without ClientXml");
                return;
            }
            DalvoniaErrorCodes eErrorCode;
            string sMessage;
            string sActionType;
            bool bAnswered = onlineObject.GeneralSOAPFunction(sClientXml, out eErrorCode, out sMessage, out sActionType);
            if (ologger != null) ologger.LogToFile("MetaFunction " + sActionType + " answered: " + bAnswered + " code " + (int)eErrorCode, LogActionStatus.Info, LogActionType.OnlineManager);
            // An unanswered call sends an error and raises no completion event.
            if (!bAnswered)
            {
                vSendErrorMessage(eErrorCode, sMessage);
                return;
            }
            // The handler is copied first so an unsubscribe between the null check and the call
            // cannot leave it null.
            MetaFunctionsCompleteDelegate oHandler = MetaFunctionCompleteEvent;
            if (oHandler != null)
                oHandler(sBuildMetaFunctionResult(eErrorCode, sMessage));
        }

        #endregion

        #region Upload

        /// <summary>
        /// Loads one .gsxml cache file into the upload queue.
        /// </summary>
        private void vLoadGSXMLFilesForTDB(string sGSXmlFile)
        {
            try
            {
                OnlineFile oFile = oReadUploadGSXml(sGSXmlFile);
                lock (lstActionFiles)
                {
                    // A source already queued is skipped, so loading the same cache file twice
                    // queues it once.
                    if (lstActionFiles.ContainsKey(oFile.FileSource))
                        return;
                    lstActionFiles.Add(oFile.FileSource, oFile);
                }
                lock (lstFilesToBeUploaded)
                {
                    lstFilesToBeUploaded.Add(oFile);
                }
            }
            catch (Exception ex)
            {
                if (ologger != null) ologger.LogToFile("Cannot read upload cache file " + sGSXmlFile + ": " + ex.Message, LogActionStatus.Error, LogActionType.fUpload);
            }
        }

        /// <summary>
        /// Loads every .gsxml cache file of a folder into the upload queue.
        /// </summary>
        private void vLoadFilesFromBackupCacheFolder(string sCacheFolder)
        {
            string[] arrGSXmlFiles;
            try
            {
                arrGSXmlFiles = Directory.GetFiles(sCacheFolder, GlobalDefs.STAR_DOT_GSXML);
            }
            catch (Exception ex)
            {
                if (ologger != null) ologger.LogToFile("Cannot list upload folder " + sCacheFolder + ": " + ex.Message, LogActionStatus.Error, LogActionType.fUpload);
                return;
            }
            // Ordinal sorting gives the same load order whatever order the file system lists the
            // files in.
            Array.Sort(arrGSXmlFiles, StringComparer.Ordinal);
            foreach (string sGSXmlFile in arrGSXmlFiles)
            {
                vLoadGSXMLFilesForTDB(sGSXmlFile);
            }
        }

        /// <summary>
        /// Reads an upload cache file. SourcePath is relative to the cache file's folder and
        /// names the copy that is sent; FileName is the cache file without its extension.
        /// </summary>
        private OnlineFile oReadUploadGSXml(string sGSXmlFile)
        {
            XmlDocument xGSXml = new XmlDocument();
            xGSXml.Load(sGSXmlFile);
            XmlNode xRoot = xGSXml.SelectSingleNode("OnlineApi/GSXml");
            string sCacheFolder = Path.GetDirectoryName(sGSXmlFile);

            OnlineFile oFile = new OnlineFile();
            // If the path lacks DOT_GSXML, LastIndexOf gives -1 and Remove throws; the caller logs
            // the error and skips the file.
            oFile.FileName = sGSXmlFile.Remove(sGSXmlFile.LastIndexOf(GlobalDefs.DOT_GSXML));
            // Path.Combine returns SourcePath unchanged when it is already rooted.
            oFile.FileSource = Path.Combine(sCacheFolder, xRoot.SelectSingleNode("SourcePath").InnerText.Trim());
            // Colons are dropped, so "C:\Docs\a.txt" becomes "C\Docs\a.txt".
            string sDestination = xRoot.SelectSingleNode("DestinationPath").InnerText.Trim().Replace(":", string.Empty);
            // A MaxNameLength of 0 turns the limit off. With a limit of 10, "Docs\report.pdf" (15
            // characters) is sent as LongPathFolder\<new guid>.pdf, keeping only the extension.
            if ((0 != oSettings.MaxNameLength) && (oSettings.MaxNameLength < sDestination.Length))
                oFile.FileDestination = oSettings.LongPathFolder + "\\" + Guid.NewGuid().ToString() + Path.GetExtension(sDestination);
            else
                oFile.FileDestination = sDestination;

            string sUploadSize = sGetSetting(xRoot, "UploadSize", string.Empty);
            // An empty UploadSize takes the size of the source file on disk; if that file is
            // missing, FileInfo throws and the cache file is skipped.
            oFile.FileSize = sUploadSize.Length == 0 ? new FileInfo(oFile.FileSource).Length : Convert.ToInt64(sUploadSize);
            oFile.FileUnCompressedSize = lGetSetting(xRoot, "UncompressedSize", 0);
            oFile.FileCompressedSize = lGetSetting(xRoot, "CompressedSize", 0);
            oFile.FileCost = lGetSetting(xRoot, "FileCost", 0);
            oFile.FileHash = sGetSetting(xRoot, "FileHash", string.Empty);
            oFile.CallBackPath = sGetSetting(xRoot, "CallbackPath", string.Empty);
            oFile.FileFlags = Convert.ToUInt64(sGetSetting(xRoot, "Flags", "0"));
            // The OCR bit is cleared first when the setting is off, so the OCR fields below are
            // read only for files that may be OCRed.
            if (!_Settings._OnlineSettings.IntelligentAndOCR())
                oFile.FileFlags &= ~ocrFlag;
            if ((oFile.FileFlags & ocrFlag) == ocrFlag)
            {
                oFile.OCRLanguage = (LanviTo.OCR.Languages.LanguagesEnum)Convert.ToInt32(sGetSetting(xRoot, "OCRLanguage", "0"));
                oFile.OCRPageCount = Convert.ToInt32(sGetSetting(xRoot, "OCRPageCount", "1"));
            }
            oFile.DriveType = (Platforms.DalvoniaDriveTypes)Convert.ToInt32(sGetSetting(xRoot, "DriveType", "0"));
            oFile.FileModifcationDate = lGetSetting(xRoot, "FileModificationDate", 0);
            oFile.FileCreationDate = lGetSetting(xRoot, "FileCreationDate", 0);
            // The value must fit an Int32; the cast to uint keeps its bit pattern.
            oFile.FilesAttributes = (uint)Convert.ToInt32(sGetSetting(xRoot, "FileAttributes", "0"));
            foreach (XmlNode xQuery in xRoot.SelectNodes("GSSql"))
            {
                // Each query is followed by the separator, the last one included; with no GSSql
                // nodes SQLQuery stays as it was.
                oFile.SQLQuery += xQuery.InnerText.Trim() + sUploadQueriesSeperator;
            }
            oFile.IsThumbnailFile = Convert.ToBoolean(sGetSetting(xRoot, "IsThumbnail", "false"));
            oFile.SmallThumbHash = sGetSetting(xRoot, "SmallThumbHash", string.Empty);
            oFile.LargeThumbHash = sGetSetting(xRoot, "LargeThumbHash", string.Empty);
            oFile.IsDalvoniaDataArchive = Convert.ToBoolean(sGetSetting(xRoot, "IsDalvoniaDataArchive", "false"));
            oFile.DataArchiveType = (Platforms.UploadArchiveType)Convert.ToInt32(sGetSetting(xRoot, "DataArchiveType", "0"));
            oFile.MachineKey = sGetSetting(xRoot, "MachineKey", string.Empty);
            // Thumbnails keep their flags as read. For other files the cold-storage bit is set or
            // cleared by what the settings allow for the requested value.
            if (!oFile.IsThumbnailFile)
            {
                bool bColdStorage = Dalvonia.Settings.ValidateColdStorageitem((oFile.FileFlags & csFlag) == csFlag);
                oFile.FileFlags = bColdStorage ? (oFile.FileFlags | csFlag) : (oFile.FileFlags & ~csFlag);
            }
            oFile.FileStatus = OnlineFileStatus.Pending;
            oFile.OnlineAction = OnlineAction.Upload;
            return oFile;
        }

        /// <summary>
        /// Sends the queued uploads: files up to MaxUploadFileSize (and thumbnails) go together
        /// in groups of MaxUploadedFilesPerGroup, larger files and data archives one by one in chunks.
        /// </summary>
        private void vProcessUploadAction(object oDoc)
        {
            // Set before the speed monitor starts, since the monitor picks upload or download
            // speed from this value.
            enumCurrentAction = OnlineAction.Upload;
            if (!bEnsureOnlineObject())
                return;
            StartSpeedMonitorThread();
            try
            {
                OnlineFile[] arrFiles;
                lock (lstFilesToBeUploaded)
                {
                    // The loop works on a copy because completion handlers remove files from the
                    // list while uploads run.
                    arrFiles = lstFilesToBeUploaded.ToArray();
                }
                List<OnlineHandlerBase.GSFile> lstGroup = new List<OnlineHandlerBase.GSFile>();
                foreach (OnlineFile oFile in arrFiles)
                {
                    // This blocks while paused; the abort and error flags are checked after
                    // resuming, so an abort during a pause ends the loop.
                    ResumeSignal.WaitOne();
                    if (bAbort || bOnlineErrorOccured)
                        break;
                    // Only non-archive files join a group: thumbnails always, other files when
                    // MaxUploadFileSize is positive and the file is no larger. With a limit of
                    // 1048576, a 500000-byte file is grouped and a 2000000-byte one goes alone; a
                    // limit of 0 or less groups only thumbnails.
                    bool bInGroup = !oFile.IsDalvoniaDataArchive && (oFile.IsThumbnailFile || (oSettings.MaxUploadFileSize > 0 && oFile.FileSize <= oSettings.MaxUploadFileSize));
                    if (!bInGroup)
                    {
                        onlineObject.Upload(oToGSFile(oFile, false));
                        continue;
                    }
                    // Thumbnails and files never share a request, since its first file picks
                    // the server action for all.
                    if (lstGroup.Count > 0 && lstGroup[0].IsThumbnail != oFile.IsThumbnailFile)
                    {
                        onlineObject.Upload(lstGroup.ToArray());
                        lstGroup.Clear();
                    }
                    lstGroup.Add(oToGSFile(oFile, true));
                    // A MaxUploadedFilesPerGroup of 1 or less sends every grouped file in its own
                    // request.
                    if (lstGroup.Count >= oSettings.MaxUploadedFilesPerGroup)
                    {
                        onlineObject.Upload(lstGroup.ToArray());
                        lstGroup.Clear();
                    }
                }
                // The last partial group is sent only when the run was neither aborted nor stopped
                // by an error.
                if (lstGroup.Count > 0 && !bAbort && !bOnlineErrorOccured)
                    onlineObject.Upload(lstGroup.ToArray());
            }
            finally
            {
                // Set in finally so the speed loop ends even when an upload throws.
                _AbortSpeedCalculation.Set();
            }
        }

        /// <summary>
        /// The plugin's view of a queued upload. A grouped file (or a thumbnail) is read from its
        /// source; a chunked one from its backup copy, and is named by its cache file, where the
        /// compressing uploader finds its .gsxml.
        /// </summary>
        private OnlineHandlerBase.GSFile oToGSFile(OnlineFile oFile, bool bInGroup)
        {
            OnlineHandlerBase.GSFile oGSFile = new OnlineHandlerBase.GSFile();
            // The sent name is the key of dicUploadsBySentName and comes back in the completion
            // and progress events. A chunked upload is sent as its cache path without the
            // extension, so the completion maps back to the cache entry.
            oGSFile.fileSource = (bInGroup || oFile.IsThumbnailFile) ? oFile.FileSource : oFile.FileName;
            oGSFile.sBackupFileSource = oFile.FileSource;
            oGSFile.fileDestination = oFile.FileDestination;
            // Backslashes are turned into slashes so the name after the last separator of either
            // kind is taken.
            oGSFile.FileName = Path.GetFileName(oFile.FileDestination.Replace('\\', '/'));
            oGSFile.fileSize = oFile.FileSize;
            oGSFile.fileHash = oFile.FileHash;
            oGSFile.fileCost = oFile.FileCost;
            oGSFile.fileCompressedSize = oFile.FileCompressedSize;
            oGSFile.fileUnCompressedSize = oFile.FileUnCompressedSize;
            oGSFile.lModificationDate = oFile.FileModifcationDate;
            oGSFile.lCreationDate = oFile.FileCreationDate;
            oGSFile.nFileFlags = oFile.FileFlags;
            oGSFile.nFilesAttributes = oFile.FilesAttributes;
            oGSFile.IsThumbnail = oFile.IsThumbnailFile;
            oGSFile.isSystemFile = oFile.IsSystemFile;
            oGSFile.smallThumbHash = oFile.SmallThumbHash;
            oGSFile.largeThumbHash = oFile.LargeThumbHash;
            oGSFile.exifDataAsXML = oFile.ExifInfostringsAsXML;
            oGSFile.OCRLanguage = oFile.OCRLanguage;
            oGSFile.OCRPageCount = oFile.OCRPageCount;
            oGSFile.DriveType = oFile.DriveType;
            oGSFile.sCallBackPath = oFile.CallBackPath;
            oGSFile.isDalvoniaDataArchive = oFile.IsDalvoniaDataArchive;
            oGSFile.archiveType = oFile.DataArchiveType;
            oGSFile.machineKey = oFile.MachineKey;
            lock (dicUploadsBySentName)
            {
                // The indexer replaces an earlier entry with the same sent name, so only the
                // latest file is reported for that name.
                dicUploadsBySentName[oGSFile.fileSource] = oFile;
            }
            return oGSFile;
        }

        /// <summary>
        /// Takes a finished upload off the queues. A file that went up leaves its .gsxml behind
        /// no longer.
        /// </summary>
        private OnlineFile oCompleteUpload(string sSentName, bool bSucceeded, DalvoniaErrorCodes eErrorCode, StringBuilder sbCompleted)
        {
            OnlineFile oFile;
            lock (dicUploadsBySentName)
            {
                // An unknown or already completed name returns null and leaves the queues and the
                // summary untouched. Removing the entry at once makes a second completion for the
                // same name a no-op.
                if (!dicUploadsBySentName.TryGetValue(sSentName, out oFile))
                    return null;
                dicUploadsBySentName.Remove(sSentName);
            }
            lock (lstActionFiles)
            {
                lstActionFiles.Remove(oFile.FileSource);
            }
            lock (lstFilesToBeUploaded)
            {
                lstFilesToBeUploaded.Remove(oFile);
            }
            // The reported name is the Base64 of CallBackPath, or of FileSource when there is
            // none.
            sbCompleted.Append(string.Format(XmlTemplates.UploadFileComplete,
                sEncodeBase64(string.IsNullOrEmpty(oFile.CallBackPath) ? oFile.FileSource : oFile.CallBackPath),
                oFile.FileSource, string.Empty, bSucceeded, Convert.ToInt32(eErrorCode), oFile.FileFlags, oFile.IsSystemFile,
                oFile.FileSize, oFile.FileModifcationDate, oFile.FileDestination));
            // Only a successful upload deletes its .gsxml. A failed one keeps it, so the next load
            // of the cache folder queues it again.
            if (bSucceeded)
            {
                try
                {
                    // FileName plus DOT_GSXML rebuilds the cache file path. A delete failure is
                    // logged and does not stop the completion.
                    File.Delete(oFile.FileName + GlobalDefs.DOT_GSXML);
                }
                catch (Exception ex)
                {
                    if (ologger != null) ologger.LogToFile("Cannot delete " + oFile.FileName + GlobalDefs.DOT_GSXML + ": " + ex.Message, LogActionStatus.Error, LogActionType.FileIO);
                }
            }
            return oFile;
        }

        private static string sReportedName(OnlineFile oFile, string sSentName)
        {
            // Files not found in the queue are reported by the name the plugin gave.
            if (oFile == null)
                return sSentName;
            return string.IsNullOrEmpty(oFile.CallBackPath) ? oFile.FileSource : oFile.CallBackPath;
        }

        private void onlineObject_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
            StringBuilder sbCompleted = new StringBuilder();
            OnlineFile oFile = oCompleteUpload(fileName, succeded, errorCode, sbCompleted);
            // The pipe message goes out even when the file was unknown, with an empty list of
            // completed files.
            vSendPipeMessage(string.Format(XmlTemplates.CompleteHeader, sGUID, nID, sbCompleted.ToString()), true);
            ProgressCompleteDelegate oHandler = UploadComplete;
            if (oHandler != null)
                oHandler(sReportedName(oFile, fileName), succeded, errorCode);
        }

        private void onlineObject_UploadMultiFilesComplete(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] filesSize)
        {
            StringBuilder sbCompleted = new StringBuilder();
            UploadedFileInfo[] arrInfos = new UploadedFileInfo[filesName.Length];
            for (int i = 0; i < filesName.Length; i++)
            {
                // The name, success and code arrays are read by the same index; a null name only
                // gets a report entry.
                OnlineFile oFile = filesName[i] == null ? null : oCompleteUpload(filesName[i], isSucceded[i], errorCode[i], sbCompleted);
                UploadedFileInfo oInfo = new UploadedFileInfo();
                oInfo.sFileName = sEncodeBase64(sReportedName(oFile, filesName[i]));
                if (oFile != null)
                {
                    oInfo.lFileSize = oFile.FileSize;
                    oInfo.lModificationDate = oFile.FileModifcationDate;
                    oInfo.sFileGUID = Path.GetFileName(oFile.FileSource);
                    oInfo.nFileFlags = oFile.FileFlags;
                    oInfo.sCachePath = oFile.FileName;
                }
                arrInfos[i] = oInfo;
            }
            vSendPipeMessage(string.Format(XmlTemplates.CompleteHeader, sGUID, nID, sbCompleted.ToString()), true);
            MultiFilesCompleteDelegate oHandler = UploadMultiFilesComplete;
            if (oHandler != null)
                oHandler(arrInfos, errorCode);
        }

        private void onlineObject_UploadProgress(string fileName, long transferred, long totalSize, int fileCount, long transferredBuffer, bool isVerify)
        {
            // Progress events may come from plugin threads, so the byte count for the speed figure
            // is added atomically.
            Interlocked.Add(ref actualTotalUpload, transferredBuffer);
            FileProgressDelegate oHandler = UploadProgress;
            if (oHandler != null)
            {
                OnlineFile oFile;
                lock (dicUploadsBySentName)
                {
                    dicUploadsBySentName.TryGetValue(fileName, out oFile);
                }
                oHandler(sEncodeBase64(sReportedName(oFile, fileName)), transferred, totalSize, fileCount, transferredBuffer, 0, isVerify);
            }
        }

        #endregion

        #region Download

        /// <summary>
        /// Downloads the queued server files: those up to MaxDownloadFileSize in groups of
        /// MaxDownloadedFilesPerGroup, larger ones and those of unknown size one by one.
        /// </summary>
        private void vProcessDownloadAction(object oDoc)
        {
            enumCurrentAction = OnlineAction.Download;
            if (!bEnsureOnlineObject())
                return;
            StartSpeedMonitorThread();
            try
            {
                OnlineFile[] arrFiles;
                lock (lstFilesToBeDownloiadedFromLink)
                {
                    // Only entries marked for download are taken from the shared list.
                    arrFiles = lstFilesToBeDownloiadedFromLink.Where(f => f.OnlineAction == OnlineAction.Download).ToArray();
                }
                List<OnlineHandlerBase.GSFile> lstGroup = new List<OnlineHandlerBase.GSFile>();
                foreach (OnlineFile oFile in arrFiles)
                {
                    ResumeSignal.WaitOne();
                    // Downloads stop on bDownloadAbort, not on the upload abort flag.
                    if (bDownloadAbort || bOnlineErrorOccured)
                        break;
                    OnlineHandlerBase.GSFile oGSFile = new OnlineHandlerBase.GSFile();
                    oGSFile.fileSource = oFile.FileSource;
                    oGSFile.fileDestination = oFile.FileDestination;
                    oGSFile.fileSize = oFile.FileSize;
                    oGSFile.fileHash = oFile.FileHash;
                    oGSFile.fileCompressedSize = oFile.FileCompressedSize;
                    oGSFile.fileUnCompressedSize = oFile.FileUnCompressedSize;
                    oGSFile.nFileFlags = oFile.FileFlags;
                    // Negative (unknown) sizes add 0 to the total.
                    Interlocked.Add(ref TotalDownloadedSize, Math.Max(oFile.FileSize, 0));
                    // A file goes alone when its size is unknown (negative), grouping is off
                    // (limit 0 or less) or it exceeds the limit. With a 10000000-byte limit, a
                    // 4000000-byte file is grouped, while a 12000000-byte file or one of size -1
                    // is sent alone.
                    if (oFile.FileSize < 0 || oSettings.MaxDownloadFileSize <= 0 || oFile.FileSize > oSettings.MaxDownloadFileSize)
                    {
                        onlineObject.Download(oGSFile);
                        continue;
                    }
                    lstGroup.Add(oGSFile);
                    if (lstGroup.Count >= oSettings.MaxDownloadedFilesPerGroup)
                    {
                        onlineObject.Download(lstGroup.ToArray());
                        lstGroup.Clear();
                    }
                }
                if (lstGroup.Count > 0 && !bDownloadAbort && !bOnlineErrorOccured)
                    onlineObject.Download(lstGroup.ToArray());
            }
            finally
            {
                _AbortSpeedCalculation.Set();
            }
        }

        private void onlineObject_ProgressDownloadSingleComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode, long fileSize)
        {
            vSendCompleteForDownloadFromLink(fileName, errorCode, succeded, fileSize, true);
        }

        private void onlineObject_DownloadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
            // This event carries no size, so 0 is reported.
            vSendCompleteForDownloadFromLink(fileName, errorCode, succeded, 0, true);
        }

        /// <summary>
        /// Reports a group download file by file, after the pipe message of the whole group.
        /// </summary>
        private void onlineObject_DownloadMultiFilesCompleteEvent(string[] filesName, bool[] isSucceded, DalvoniaErrorCodes[] errorCode, int[] nServerFileSizes)
        {
            // The pipe message for the whole group is sent first; each file is then reported with
            // size 0.
            onlineObject_DownloadMultiFilesComplete(filesName, isSucceded, errorCode, nServerFileSizes);
            ProgressDownloadSingleCompleteDelegate oHandler = ProgressDownloadSingleComplete;
            if (oHandler == null)
                return;
            for (int i = 0; i < filesName.Length; i++)
            {
                oHandler(filesName[i], isSucceded[i], errorCode[i], 0);
            }
        }

        private void onlineObject_DownloadProgress(string fileName, long transferred, long totalSize, int fileCount, long transferredBuffer, bool isVerify)
        {
            Interlocked.Add(ref actualDownloaded, transferredBuffer);
            FileProgressDelegate oHandler = DownloadProgress;
            if (oHandler != null)
                oHandler(fileName, transferred, totalSize, fileCount, transferredBuffer, 0, isVerify);
        }

        #endregion

        #region Delete, Purge, Remove, Rename

        /// <summary>
        /// Sends every purge file of the purge folder as delete requests of up to 100 paths, and
        /// removes a purge file once its deletes were answered.
        /// </summary>
        private void vProcessPurgeAction()
        {
            enumCurrentAction = OnlineAction.Delete;
            string sFolder = sPurgeDirectory;
            // Without a set purge folder, it is "OnlinePurge" beside the temp folder: a temp path
            // of C:\App\Temp gives C:\App\OnlinePurge.
            if (string.IsNullOrEmpty(sFolder) && !string.IsNullOrEmpty(oSettings.TempDirectoryPath))
                sFolder = Path.Combine(Directory.GetParent(oSettings.TempDirectoryPath).FullName, "OnlinePurge");
            if (string.IsNullOrEmpty(sFolder) || !Directory.Exists(sFolder))
            {
                if (ologger != null) ologger.LogToFile("No purge folder: " + sFolder, LogActionStatus.Info, LogActionType.OnlineManager);
                return;
            }
            string[] arrPurgeFiles = Directory.GetFiles(sFolder, GlobalDefs.STAR_DOT_PURGEGSXML);
            Array.Sort(arrPurgeFiles, StringComparer.Ordinal);
            foreach (string sPurgeFile in arrPurgeFiles)
            {
                if (bAbort || bOnlineErrorOccured)
                    return;
                XmlDocument xPurge = new XmlDocument();
                try
                {
                    xPurge.Load(sPurgeFile);
                }
                catch (Exception ex)
                {
                    if (ologger != null) ologger.LogToFile("Cannot read purge file " + sPurgeFile + ": " + ex.Message, LogActionStatus.Error, LogActionType.OnlineManager);
                    // An unreadable purge file is skipped and kept on disk.
                    continue;
                }
                vFillDeletedFilesLists(xPurge, true);
                vProcessDeleteAction();
                // The purge file stays when an online error was flagged, so a later purge sends it
                // again.
                if (!bOnlineErrorOccured)
                    File.Delete(sPurgeFile);
            }
        }

        private void vProcessDeleteAction()
        {
            if (lstFilesToBeDeleted == null || !bEnsureOnlineObject())
                return;
            OnlineFile[] arrFiles;
            lock (lstFilesToBeDeleted)
            {
                arrFiles = lstFilesToBeDeleted.ToArray();
            }
            // 250 files go out as requests of 100, 100 and 50.
            for (int nStart = 0; nStart < arrFiles.Length; nStart += nPurgeBatchSize)
            {
                ResumeSignal.WaitOne();
                if (bAbort || bOnlineErrorOccured)
                    return;
                OnlineFile[] arrBatch = arrFiles.Skip(nStart).Take(nPurgeBatchSize).ToArray();
                // The five arrays are built from the same batch in the same order, so index i
                // describes one file in each.
                onlineObject.Delete(arrBatch.Select(f => f.FileSource).ToList(), arrBatch.Select(f => f.FileHash).ToArray(),
                    arrBatch.Select(f => f.FileCost).ToArray(), arrBatch.Select(f => f.FileCompressedSize).ToArray(),
                    arrBatch.Select(f => f.FileUnCompressedSize).ToArray());
            }
        }

        private void onlineObject_DeleteMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            Dictionary<string, bool> dicResults = new Dictionary<string, bool>();
            foreach (string sFile in filesNames)
            {
                // One code covers the whole request; a name listed twice keeps a single entry.
                dicResults[sFile] = errorCode == DalvoniaErrorCodes.SUCCESS;
            }
            onlineObject_DeleteCompleted(dicResults);
            DeleteFilesCompleteDelegate oHandler = DeleteFilesComplete;
            if (oHandler != null)
                oHandler(dicResults);
        }

        private void vProcessRemoveAction(object oDoc)
        {
            if (lstFilesToBeRemoved == null || lstFilesToBeRemoved.Count == 0 || !bEnsureOnlineObject())
                return;
            List<string> lstPaths;
            lock (lstFilesToBeRemoved)
            {
                lstPaths = new List<string>(lstFilesToBeRemoved);
            }
            // Remove takes parallel arrays; here every path gets a null hash and zero sizes.
            onlineObject.Remove(lstPaths, new string[lstPaths.Count], new long[lstPaths.Count], new long[lstPaths.Count], new long[lstPaths.Count]);
        }

        /// <summary>
        /// A remove is answered like a meta function: the RemoveFiles handler reads the code.
        /// </summary>
        private void onlineObject_RemoveMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            lock (lstFilesToBeRemoved)
            {
                foreach (string sFile in filesNames)
                {
                    lstFilesToBeRemoved.Remove(sFile);
                }
            }
            MetaFunctionsCompleteDelegate oHandler = MetaFunctionCompleteEvent;
            if (oHandler != null)
                oHandler(sBuildMetaFunctionResult(errorCode, errorMessage));
        }

        private void vProcessRenameAction(object oDoc)
        {
            if (lstFilesToBeRenamed == null || lstFilesToBeRenamed.Count == 0 || !bEnsureOnlineObject())
                return;
            Dictionary<string, string> dicPaths;
            lock (lstFilesToBeRenamed)
            {
                // The plugin works on a copy, so completions may remove entries from the shared
                // map meanwhile.
                dicPaths = new Dictionary<string, string>(lstFilesToBeRenamed);
            }
            onlineObject.Rename(dicPaths);
        }

        private void onlineObject_RenameMultiFilesComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            Dictionary<string, bool> dicResults = new Dictionary<string, bool>();
            lock (lstFilesToBeRenamed)
            {
                foreach (string sFile in filesNames)
                {
                    // Only this code counts as success, and every listed file gets the same
                    // result.
                    dicResults[sFile] = errorCode == DalvoniaErrorCodes.ERR_XSPREMOVE_SUCCESSFULL;
                    lstFilesToBeRenamed.Remove(sFile);
                }
            }
            RenameFilesCompleteDelegate oHandler = RenameFilesComplete;
            if (oHandler != null)
                oHandler(dicResults);
        }

        #endregion

        #region DeDuplication and NewFolder

        private void vProcessNewFolderQueue(object oDoc)
        {
            vProcessnewfolderAction();
            CheckDeDpQueComplete oHandler = CheckDeDupQueCompleteEvent;
            if (oHandler != null)
                oHandler();
        }

        /// <summary>
        /// Asks the server, 50 files at a time, which queued files it already holds.
        /// </summary>
        private void vProcessCheckDeDuplicationAction(object oDoc)
        {
            enumCurrentAction = OnlineAction.CheckDeDuplication;
            bIsDeDupAction = true;
            if (!bEnsureOnlineObject())
                return;
            OnlineFile[] arrFiles;
            lock (lstFilesToBeCheckedForDeDuplication)
            {
                arrFiles = lstFilesToBeCheckedForDeDuplication.ToArray();
            }
            // 120 files go out as checks of 50, 50 and 20.
            for (int nStart = 0; nStart < arrFiles.Length; nStart += nDeDupBatchSize)
            {
                ResumeSignal.WaitOne();
                if (bAbort || bOnlineErrorOccured)
                    return;
                OnlineHandlerBase.GSFile[] arrBatch = arrFiles.Skip(nStart).Take(nDeDupBatchSize).Select(delegate (OnlineFile oFile)
                {
                    OnlineHandlerBase.GSFile oGSFile = new OnlineHandlerBase.GSFile();
                    // The "|DeDup" marker is removed wherever it appears; the answer handler adds
                    // it back to find the queued entry.
                    oGSFile.fileSource = oFile.FileSource.Replace("|DeDup", string.Empty);
                    oGSFile.fileDestination = oFile.FileDestination;
                    oGSFile.fileSize = oFile.FileSize;
                    oGSFile.fileHash = oFile.FileHash;
                    oGSFile.nFileFlags = oFile.FileFlags;
                    return oGSFile;
                }).ToArray();
                onlineObject.DeDuplicationCheck(arrBatch);
            }
            // Raised only after every batch was sent; an abort or error returns before it.
            CheckDeDpQueComplete oHandler = CheckDeDupQueCompleteEvent;
            if (oHandler != null)
                oHandler();
        }

        private void onlineObject_FilesDeDuplicationCheck(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sFilesIDz)
        {
            // Outside a dedup action, the answer goes to the handlers with the cache file names of
            // known files as GUIDs.
            if (enumCurrentAction != OnlineAction.CheckDeDuplication)
            {
                string[] arrGUIDs = new string[filesName.Length];
                for (int i = 0; i < filesName.Length; i++)
                {
                    OnlineFile oFile;
                    // Queued dedup entries are keyed by their source with "|DeDup" appended, the
                    // suffix stripped before sending.
                    arrGUIDs[i] = lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oFile) ? Path.GetFileName(oFile.FileName) : string.Empty;
                }
                onlineObject_CheckDeDuplicationComplete(filesName, errorCode, sFilesIDz);
                DeDuplicationCheckDelegate oFolderHandler = FilesDeDuplicationCheck;
                if (oFolderHandler != null)
                    oFolderHandler(filesName, errorCode, arrGUIDs, sFilesIDz);
                return;
            }
            // The backup manager reads Base64 names and GUIDs (the DeDupTemp file without .gsxml), copies
            // and uploads FileNotFoundRemotely files from their ._gsxml, and records found ones as uploaded.
            List<string> lstNames = new List<string>(), lstGUIDs = new List<string>(), lstIDs = new List<string>();
            List<DalvoniaErrorCodes> lstCodes = new List<DalvoniaErrorCodes>();
            List<UploadedFileInfo> lstFound = new List<UploadedFileInfo>();
            for (int i = 0; i < filesName.Length; i++)
            {
                OnlineFile oFile;
                bool bKnown = lstActionFiles.TryGetValue(filesName[i] + "|DeDup", out oFile);
                string sName = sEncodeBase64(bKnown && !string.IsNullOrEmpty(oFile.CallBackPath) ? oFile.CallBackPath : filesName[i]);
                // A file the server already holds is reported as uploaded with an empty cache
                // path, and its .gsxml is deleted so it is not queued again.
                if (bKnown && errorCode[i] == DalvoniaErrorCodes.ERR_DEDUP_FOUND)
                {
                    lstFound.Add(new UploadedFileInfo { sFileName = sName, lFileSize = oFile.FileSize, lModificationDate = oFile.FileModifcationDate, nFileFlags = oFile.FileFlags, sFileGUID = Path.GetFileName(oFile.FileName), sCachePath = string.Empty });
                    File.Delete(oFile.FileName + GlobalDefs.DOT_GSXML);
                    continue;
                }
                // SUCCESS here means the server lacks the file. The .gsxml becomes ._gsxml only
                // while it still exists, so a repeated answer for the same file does not try to
                // move it twice.
                if (bKnown && errorCode[i] == DalvoniaErrorCodes.SUCCESS && File.Exists(oFile.FileName + GlobalDefs.DOT_GSXML))
                    File.Move(oFile.FileName + GlobalDefs.DOT_GSXML, oFile.FileName + GlobalDefs.DOT_UNDERSCORE_GSXML);
                lstNames.Add(sName);
                lstGUIDs.Add(bKnown ? sEncodeBase64(oFile.FileName) : string.Empty);
                lstIDs.Add(sFilesIDz[i]);
                // A SUCCESS answer is passed on as FileNotFoundRemotely; every other code is
                // passed on unchanged.
                lstCodes.Add(errorCode[i] == DalvoniaErrorCodes.SUCCESS ? DalvoniaErrorCodes.FileNotFoundRemotely : errorCode[i]);
            }
            // The base completion runs before either event is raised.
            onlineObject_CheckDeDuplicationComplete(filesName, errorCode, sFilesIDz);
            MultiFilesCompleteDelegate oFoundHandler = UploadMultiFilesComplete;
            if (lstFound.Count > 0 && oFoundHandler != null)
                oFoundHandler(lstFound.ToArray(), new DalvoniaErrorCodes[lstFound.Count]);
            DeDuplicationCheckDelegate oHandler = FilesDeDuplicationCheck;
            if (lstNames.Count > 0 && oHandler != null)
                oHandler(lstNames.ToArray(), lstCodes.ToArray(), lstGUIDs.ToArray(), lstIDs.ToArray());
        }

        private void onlineObject_RemoveDedupEntryEvent(string fileName, string sFilesIDz)
        {
            if (ologger != null) ologger.LogToFile("Dedup entry dropped by the server: " + fileName + " (" + sFilesIDz + ")", LogActionStatus.Info, LogActionType.OnlineManager);
        }

        #endregion

        #region Other Plugin Events

        private void onlineObject_UserFlagsEvent(int nFlags)
        {
            UserFlagsUpdate oHandler = UserFlagsUpdateEvent;
            if (oHandler != null)
                oHandler(nFlags);
        }

        private void onlineObject_RemoveItemEvent(OnlineHandlerBase.GSFile oFile)
        {
            RemoveItemDelegate oHandler = RemoveItemEvent;
            if (oHandler != null)
                oHandler(oFile.fileSource, Path.GetFileName(oFile.fileSource));
        }

        /// <summary>
        /// The server lists files deleted on the web as &lt;Files&gt;&lt;File Path=""/&gt;…&lt;/Files&gt;.
        /// </summary>
        private void onlineObject_DeletedfilesFromWebEvent(string sFilesAsXMLString)
        {
            List<string> lstDeleted = new List<string>();
            try
            {
                XmlDocument xFiles = new XmlDocument();
                xFiles.LoadXml(sFilesAsXMLString);
                foreach (XmlElement xFile in xFiles.GetElementsByTagName("File"))
                {
                    // The Path attribute is preferred; without it the element text is used.
                    lstDeleted.Add(xFile.HasAttribute("Path") ? xFile.GetAttribute("Path") : xFile.InnerText.Trim());
                }
            }
            catch (Exception ex)
            {
                if (ologger != null) ologger.LogToFile("Unreadable web-deleted files list: " + ex.Message, LogActionStatus.Error, LogActionType.OnlineManager);
                // An unreadable list raises no event.
                return;
            }
            WebDeletedFilesComplete oHandler = WebDeletedFilesCompleteEvent;
            if (oHandler != null)
                oHandler(lstDeleted);
        }

        private void onlineObject_userInfoComplete(string sUserInfoXML)
        {
            vSendPipeMessage(sUserInfoXML, true);
        }

        #endregion

        #region Resume Data

        /// <summary>
        /// Queued work is kept only in memory, so there is no earlier run's queue to restore;
        /// the lists keep what this manager already holds.
        /// </summary>
        private void vDeserilzeData()
        {
            if (ologger != null) ologger.LogToFile("No saved online queue to restore", LogActionStatus.Info, LogActionType.OnlineManager);
        }

        /// <summary>
        /// Remote sync requests are only ever restored from saved data, which this program does
        /// not keep, so there is nothing to sync.
        /// </summary>
        private void vProcessRemoteSyncAction(object oSyncSettings)
        {
            if (ologger != null) ologger.LogToFile("Remote sync request ignored: " + ((XmlDocument)oSyncSettings).OuterXml, LogActionStatus.Info, LogActionType.OnlineManager);
        }

        #endregion

        #region Speed

        private void oBandWidthMonitor_Elapsed()
        {
            oBandWidthMonitor_Elapsed_Original();
        }

        /// <summary>
        /// Reports the current speed of the running action once a second until the speed
        /// calculation is stopped.
        /// </summary>
        private void SendSpeedToUI()
        {
            // WaitOne returns true once the event is set, ending the loop; the first report comes
            // after one second.
            while (!_AbortSpeedCalculation.WaitOne(1000))
            {
                ReportSpeedDelegate oHandler = ReportSpeedEvent;
                if (oHandler != null)
                    oHandler(enumCurrentAction == OnlineAction.Upload ? dCalculateUploadSpeed() : dCalculateDownloadSpeed());
            }
        }

        private double dCalculateDownloadSpeed()
        {
            lock (qDownloadTimes)
            {
                // Average throws on an empty sequence, so an empty queue reports 0.
                return qDownloadTimes.Count == 0 ? 0 : qDownloadTimes.Average();
            }
        }

        private double dCalculateUploadSpeed()
        {
            lock (qUploadTimes)
            {
                return qUploadTimes.Count == 0 ? 0 : qUploadTimes.Average();
            }
        }

        #endregion
    }
}
