using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using JalteTra;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Runs one restore from the remote-restore marker (remres.xml): sets up the worker and its
    /// options, lists the files on the server, downloads them in batches, hands them to the
    /// worker's copy and delta threads and records every item as finished or failed. It returns
    /// when no item is left, after stopping the worker's threads.
    /// </summary>
    public class RestoreDriver
    {
        /// <summary>
        /// Pause between two ListCompletedCold polls that brought nothing new.
        /// </summary>
        private const int _nColdPollIntervalMs = 2000;

        private readonly Settings oSettings;
        private readonly MachineInfo oLocalInfo;
        private RestoreWorkers oWorker;
        private MachineInfo oRequestInfo;
        private string sCacheFolder;
        private readonly object oLock = new object();
        private readonly AutoResetEvent evtChanged = new AutoResetEvent(false);

        /// <summary>
        /// Restore-list keys still to be downloaded and copied.
        /// </summary>
        private readonly HashSet<ulong> setPending = new HashSet<ulong>();

        /// <summary>
        /// Downloads of the running batch: download id (item key or chunk offset id) to the
        /// cache file it is written to.
        /// </summary>
        private readonly Dictionary<ulong, string> dicDownloads = new Dictionary<ulong, string>();

        /// <summary>
        /// Block sources and blocks that are in the delta repository and wait for their pair.
        /// </summary>
        private readonly HashSet<ulong> setDeltaReady = new HashSet<ulong>();

        private readonly Dictionary<ulong, RestoreWorkers.FinishedItems> dicResults = new Dictionary<ulong, RestoreWorkers.FinishedItems>();

        private bool bListingDone;
        private bool bListingFailed;
        private bool bColdAnswered;

        public RestoreDriver(Settings settings, MachineInfo localInfo)
        {
            oSettings = settings;
            oLocalInfo = localInfo;
        }

        /// <summary>
        /// Every item that finished, success or failure, keyed by its restore-list key.
        /// </summary>
        public Dictionary<ulong, RestoreWorkers.FinishedItems> Results
        {
            get { lock (oLock) { return new Dictionary<ulong, RestoreWorkers.FinishedItems>(dicResults); } }
        }

        /// <summary>
        /// Restores what the marker asks for. Returns true when the listing succeeded and every
        /// item was restored.
        /// </summary>
        public bool bRunFromMarker(string sMarkerPath)
        {
            XmlDocument xMarker = new XmlDocument();
            // The standard marker is saved encrypted with the machine key; the Intelli one is plain.
            string sMarkerXml = string.Empty;
            if (Settings.LoadSecureFile(sMarkerPath, oSettings._MK, ref sMarkerXml))
                xMarker.LoadXml(sMarkerXml);
            else
                xMarker.Load(sMarkerPath);

            Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> dicMachines = BuildMachineItems(xMarker);

            oWorker = new RestoreWorkers();
            oWorker.eventWorkerCopyProgress += oWorker_CopyProgress;
            oWorker.eventWorkerCopyComplete += oWorker_CopyComplete;
            oWorker.eventWorkerCopyChunkComplete += oWorker_CopyChunkComplete;
            oWorker.eventWorkerXDeltaComplete += oWorker_XDeltaComplete;
            try
            {
                SetWorkerOptions(xMarker, dicMachines);
                if (oWorker.bIsColdStorageRestore)
                {
                    oWorker.InitCSRestoreJob(true);
                    oWorker.InitCSRestoreDBForWriting();
                }

                if (!bListFiles(dicMachines))
                {
                    CoreStaticMembers.ologger.LogToFile("Restore listing failed", LogActionStatus.Error, LogActionType.Error);
                    return false;
                }
                if (oWorker.bIsColdStorageRestore)
                    oWorker.CreateCSRestoreJobXml();

                oWorker.FilterDeltaList();
                MarkMissingItems(dicMachines);
                SelectItemsToDownload();

                if (oWorker.bIsColdStorageRestore)
                    RunColdStorage();
                else
                    RunDownloads(new List<ulong>(setPending));

                WaitForAllFinished();
            }
            finally
            {
                oWorker.AbortWorker();
                if (oWorker.bIsColdStorageRestore)
                {
                    oWorker.ForceCommitAllPendingTransactions(false);
                    oWorker.ClearWorker();
                }
            }

            lock (oLock)
            {
                foreach (RestoreWorkers.FinishedItems oItem in dicResults.Values)
                {
                    if (!oItem.IsSuccess)
                        return false;
                }
            }
            return true;
        }

        #region Marker

        private static string sNodeText(XmlNode xParent, string sName)
        {
            XmlNode xNode = xParent.SelectSingleNode(sName);
            return xNode == null ? string.Empty : xNode.InnerText;
        }

        private static string sAttr(XmlNode xNode, string sName)
        {
            XmlAttribute xAttr = xNode.Attributes[sName];
            return xAttr == null ? string.Empty : xAttr.Value;
        }

        /// <summary>
        /// One entry per source machine with its items (-1 = latest version) and flags. In the
        /// standard form every item belongs to the root GUID; in the Intelli form each item names
        /// its machine.
        /// </summary>
        private static Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> BuildMachineItems(XmlDocument xMarker)
        {
            XmlNode xRoot = xMarker.DocumentElement;
            bool bVersionRestore = string.Compare(sNodeText(xRoot, "VersionRestore"), "True", true) == 0;
            int nFileVersion;
            if (!int.TryParse(sNodeText(xRoot, "FileVersion"), out nFileVersion))
                nFileVersion = -1;

            var dicMachines = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();
            foreach (XmlNode xItem in xRoot.SelectNodes("Items/Item"))
            {
                string sGuid = sAttr(xItem, "MachineGUID");
                string sFlags = sAttr(xItem, "MachineFlags");
                if (string.IsNullOrEmpty(sGuid))
                {
                    sGuid = sNodeText(xRoot, "GUID");
                    sFlags = sNodeText(xRoot, "Flags");
                }

                RestoreWorkers.RestoreMachineItemInfo oMachine;
                if (!dicMachines.TryGetValue(sGuid, out oMachine))
                {
                    oMachine = new RestoreWorkers.RestoreMachineItemInfo();
                    int nFlags = 0;
                    int.TryParse(sFlags, out nFlags);
                    oMachine.MachineFlags = (MachineInfo.FlagsNumbers)nFlags;
                    dicMachines[sGuid] = oMachine;
                }

                bool bFolder = string.Compare(sAttr(xItem, "IsFolder"), "True", true) == 0;
                int nVersion = -1;
                if (!int.TryParse(sAttr(xItem, "Version"), out nVersion))
                    nVersion = (bVersionRestore && !bFolder) ? nFileVersion : -1;

                oMachine.Items.Add(new RestoreWorkers.RestoreItemInfo
                {
                    Path = sAttr(xItem, "Path"),
                    Folder = bFolder,
                    Version = nVersion,
                    AlternativeName = sAttr(xItem, "AlternativeName")
                });
            }
            return dicMachines;
        }

        private void SetWorkerOptions(XmlDocument xMarker, Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> dicMachines)
        {
            XmlNode xRoot = xMarker.DocumentElement;
            RestoreOptions oOptions = oWorker.Options;

            oOptions.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(sNodeText(xRoot, "LocationType"));
            oOptions.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(sNodeText(xRoot, "ReplaceType"));
            oOptions.sAlternativeLocation = sNodeText(xRoot, "AlternativeLocation");
            oOptions.sCurrentViewParentPath = sNodeText(xRoot, "ParentPath");

            sCacheFolder = Path.Combine(oSettings._DalvoniaPaths.DataFolderPath, "RestoreCache");
            Directory.CreateDirectory(sCacheFolder);
            oOptions.sDownloadCacheFolder = sCacheFolder;

            XmlNode xPaths = xRoot.SelectSingleNode("MachinePaths");
            if (xPaths != null)
            {
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDesktop] = sAttr(xPaths, "Desktop");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDocuments] = sAttr(xPaths, "Documents");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathMusic] = sAttr(xPaths, "Music");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathPictures] = sAttr(xPaths, "Pictures");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathVideos] = sAttr(xPaths, "Videos");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathWindows] = sAttr(xPaths, "Windows");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgramData] = sAttr(xPaths, "ProgData");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles86] = sAttr(xPaths, "ProgFiles86");
                oOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles64] = sAttr(xPaths, "ProgFiles64");
            }
            oOptions.CurrentMachinePaths[RestoreOptions.MachinePaths.PathDesktop] = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            oOptions.CurrentMachinePaths[RestoreOptions.MachinePaths.PathDocuments] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            oOptions.CurrentMachinePaths[RestoreOptions.MachinePaths.PathMusic] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            oOptions.CurrentMachinePaths[RestoreOptions.MachinePaths.PathPictures] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            oOptions.CurrentMachinePaths[RestoreOptions.MachinePaths.PathVideos] = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

            string sPassword = sNodeText(xRoot, "PW");
            oWorker.EncryptionPassword = string.IsNullOrEmpty(sPassword) ? null : sPassword;
            oWorker.bRestoreDeletedFiles = string.Compare(sNodeText(xRoot, "RestoreDeleted"), "True", true) == 0;
            oWorker.IsVersionRestore = string.Compare(sNodeText(xRoot, "VersionRestore"), "True", true) == 0;
            int nFileVersion;
            if (!int.TryParse(sNodeText(xRoot, "FileVersion"), out nFileVersion))
                nFileVersion = -1;
            oWorker.FileVersion = nFileVersion;
            oWorker.MultiThreadedDownload = string.Compare(sNodeText(xRoot, "MultiThread"), "True", true) == 0;

            // A range end of -1 is unset, which the worker spells MaxValue (no end bound).
            oWorker.EnableDateRange = string.Compare(sNodeText(xRoot, "RangeRestore"), "True", true) == 0;
            int nRangeOption;
            int.TryParse(sNodeText(xRoot, "RangeRestoreOption"), out nRangeOption);
            oWorker.DateRangeOption = nRangeOption == 0 ? RestoreWorkers.DateRangeOptions.BackupDate : RestoreWorkers.DateRangeOptions.ModificationDate;
            long lRangeStart, lRangeEnd;
            long.TryParse(sNodeText(xRoot, "RangeStart"), out lRangeStart);
            long.TryParse(sNodeText(xRoot, "RangeEnd"), out lRangeEnd);
            oWorker.DateRangeStart = lRangeStart > 0 ? DateTime.FromFileTime(lRangeStart) : DateTime.MinValue;
            oWorker.DateRangeEnd = lRangeEnd > 0 ? DateTime.FromFileTime(lRangeEnd) : DateTime.MaxValue;

            // Items under the "Cold Storage" root of the server make a cold-storage restore.
            foreach (RestoreWorkers.RestoreMachineItemInfo oMachine in dicMachines.Values)
            {
                foreach (RestoreWorkers.RestoreItemInfo oItem in oMachine.Items)
                {
                    if (oItem.Path.StartsWith("Cold Storage"))
                        oWorker.bIsColdStorageRestore = true;
                }
            }

            // The requests carry this account's credentials and the source machine's GUID.
            string sSourceGuid = null;
            foreach (string sGuid in dicMachines.Keys)
            {
                sSourceGuid = sGuid;
                break;
            }
            oRequestInfo = new MachineInfo();
            oRequestInfo.AccountEmail = oLocalInfo.AccountEmail;
            oRequestInfo.AccountPassWord = oLocalInfo.AccountPassWord;
            oRequestInfo.MachineGUID = string.IsNullOrEmpty(sSourceGuid) ? oLocalInfo.MachineGUID : sSourceGuid;
            if (sSourceGuid != null)
                oRequestInfo.Flags = dicMachines[sSourceGuid].MachineFlags;
            oWorker.SetMachineInfo(oRequestInfo);
        }

        #endregion

        #region Listing

        private bool bListFiles(Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> dicMachines)
        {
            bListingDone = false;
            bListingFailed = false;
            if (oWorker.EnableDateRange)
            {
                ListVersionsForDownload oLister = new ListVersionsForDownload();
                oLister.SetSettings(oSettings);
                oLister.eventDownloadListFilesComplete += oLister_Complete;
                oLister.eventDownloadListFilesError += oLister_Error;
                oLister.eventDownloadListFilesProgress += oLister_Progress;
                oLister.GetVersionsList(oRequestInfo, dicMachines, oWorker);
            }
            else
            {
                ListFilesForDownload oLister = new ListFilesForDownload();
                oLister.SetSettings(oSettings);
                oLister.eventDownloadListFilesComplete += oLister_Complete;
                oLister.eventDownloadListFilesError += oLister_Error;
                oLister.eventDownloadListFilesProgress += oLister_Progress;
                oLister.GetFilesList(oRequestInfo, ref dicMachines, oWorker, true);
            }
            return bListingDone && !bListingFailed;
        }

        private void oLister_Complete(DalvoniaErrorCodes code, RestoreWorkers worker)
        {
            bListingDone = true;
        }

        private void oLister_Error(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Restore listing error: " + code, LogActionStatus.Error, LogActionType.Error);
            bListingFailed = true;
        }

        private void oLister_Progress(long nTotalFilesProcessed)
        {
        }

        /// <summary>
        /// A requested path of which the server returned nothing ends as a failed item.
        /// </summary>
        private void MarkMissingItems(Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> dicMachines)
        {
            List<string> lstListed = new List<string>();
            foreach (ulong uKey in oWorker.GetRestoreListKeys())
                lstListed.Add(oWorker.GetItemInRestoreListByID(uKey).FilePath);

            foreach (RestoreWorkers.RestoreMachineItemInfo oMachine in dicMachines.Values)
            {
                bool bIsMac = (oMachine.MachineFlags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac;
                StringComparison eCompare = bIsMac ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                foreach (RestoreWorkers.RestoreItemInfo oItem in oMachine.Items)
                {
                    if (!string.IsNullOrEmpty(oItem.AlternativeName))
                        continue;
                    string sPath = oItem.Path.Replace('\\', '/').Replace(":", "");
                    if (sPath.StartsWith("Cold Storage/"))
                        sPath = sPath.Remove(0, "Cold Storage/".Length);
                    string sFolder = sPath.TrimEnd('/') + "/";

                    bool bFound = false;
                    foreach (string sListed in lstListed)
                    {
                        if (string.Equals(sListed, sPath, eCompare) || (oItem.Folder && sListed.StartsWith(sFolder, eCompare)))
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                    {
                        CoreStaticMembers.ologger.LogToFile("The server holds nothing for: " + oItem.Path, LogActionStatus.Error, LogActionType.Warning);
                        Finish(HashGenerator.uComputeHashForString(sPath), sPath, false, RestoreErrors.COPYERR_MISSING_FILE);
                    }
                }
            }
        }

        /// <summary>
        /// Verifies every listed item again (destination and replace rule): items to download go
        /// to the pending set, items kept as they are finish as restored, the rest as failed.
        /// </summary>
        private void SelectItemsToDownload()
        {
            foreach (ulong uKey in oWorker.GetRestoreListKeys())
            {
                RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(uKey);
                if (string.IsNullOrEmpty(oItem.FilePath))
                    continue;

                RestoreWorkers.DownloadVerificationError eVerify = oWorker.VerifyFileDownload(ref oItem, true);
                if (eVerify == RestoreWorkers.DownloadVerificationError.NoNeedToDownload)
                    Finish(uKey, oItem.FilePath, true, RestoreErrors.NoError);
                else if (eVerify != RestoreWorkers.DownloadVerificationError.Success)
                    Finish(uKey, oItem.FilePath, false, RestoreErrors.CONSTRUCTION_ERROR);
                else
                {
                    if (oItem.IsBlockFile || oItem.IsBlockSource)
                        oItem.TempDeltaRepository = Path.Combine(Path.Combine(sCacheFolder, "DeltaCache"), uKey.ToString());
                    lock (oLock)
                    {
                        setPending.Add(uKey);
                    }
                }
            }
        }

        #endregion

        #region Downloads

        /// <summary>
        /// Downloads the given items or chunks in batches of MAX_FILES_PER_DOWNLOAD; each finished
        /// download goes to the copy queue, each failed one ends its item.
        /// </summary>
        private void RunDownloads(List<ulong> lstIds)
        {
            for (int nStart = 0; nStart < lstIds.Count; nStart += RestoreWorkers.MAX_FILES_PER_DOWNLOAD)
            {
                var lstBatch = new List<RestoreWorkers.DownloadFileInfo>();
                lock (oLock)
                {
                    dicDownloads.Clear();
                    for (int i = nStart; i < lstIds.Count && i < nStart + RestoreWorkers.MAX_FILES_PER_DOWNLOAD; i++)
                    {
                        ulong uId = lstIds[i];
                        ulong uFileKey = oWorker.GetFileIdFromOffset(uId);
                        RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(uFileKey != 0 ? uFileKey : uId);
                        var oInfo = new RestoreWorkers.DownloadFileInfo();
                        oInfo.fileID = uId;
                        oInfo.sDownloadDestination = Path.Combine(sCacheFolder, uId.ToString());
                        // A cache file left by an earlier run must not be taken for this download.
                        File.Delete(oInfo.sDownloadDestination);
                        if (uFileKey != 0)
                        {
                            RestoreChunkInfo oChunk = oItem.GetChunkInfoFromId(uId);
                            oInfo.sURL = oChunk.DownloadURL;
                            oInfo.size = oChunk.RangeSize + 1;
                        }
                        else
                        {
                            oInfo.sURL = oItem.DownloadURL;
                            oInfo.size = oItem.FileSizeCompressed;
                        }
                        dicDownloads[uId] = oInfo.sDownloadDestination;
                        lstBatch.Add(oInfo);
                    }
                }
                if (lstBatch.Count == 0)
                    continue;

                DownloadHandler oDownloader = new DownloadHandler();
                oDownloader.SetSettings(oSettings);
                oDownloader.IsRestore = true;
                oDownloader.MultiThreadedDownload = oWorker.MultiThreadedDownload;
                oDownloader.eventDownloadComplete += oDownloader_Complete;
                oDownloader.eventDownloadError += oDownloader_Error;
                oDownloader.DoDownload(oRequestInfo, lstBatch);

                while (true)
                {
                    lock (oLock)
                    {
                        if (dicDownloads.Count == 0)
                            break;
                    }
                    evtChanged.WaitOne(500);
                }
            }
        }

        private void oDownloader_Complete(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy)
        {
            string sDestination;
            lock (oLock)
            {
                if (!dicDownloads.TryGetValue(fileID, out sDestination))
                    return;
                dicDownloads.Remove(fileID);
            }
            ulong uFileKey = oWorker.GetFileIdFromOffset(fileID);
            if (error != RestoreErrors.NoError)
            {
                CoreStaticMembers.ologger.LogToFile("Download failed: " + sDestination + " code " + code, LogActionStatus.Error, LogActionType.Error);
                ulong uKey = uFileKey != 0 ? uFileKey : fileID;
                Finish(uKey, oWorker.GetItemInRestoreListByID(uKey).FilePath, false, error);
            }
            else
                QueueCopy(fileID, uFileKey, sDestination);
            evtChanged.Set();
        }

        /// <summary>
        /// A transfer error ends the downloads of the running batch that have not completed.
        /// </summary>
        private void oDownloader_Error(DalvoniaErrorCodes code)
        {
            List<ulong> lstFailed;
            lock (oLock)
            {
                lstFailed = new List<ulong>(dicDownloads.Keys);
                dicDownloads.Clear();
            }
            foreach (ulong uId in lstFailed)
            {
                ulong uFileKey = oWorker.GetFileIdFromOffset(uId);
                ulong uKey = uFileKey != 0 ? uFileKey : uId;
                Finish(uKey, oWorker.GetItemInRestoreListByID(uKey).FilePath, false, RestoreErrors.DownloadInvalid);
            }
            evtChanged.Set();
        }

        private void QueueCopy(ulong uDownloadId, ulong uFileKey, string sDestination)
        {
            RestoreWorkers.CopyItem oCopy = new RestoreWorkers.CopyItem(true);
            if (uFileKey != 0)
            {
                RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(uFileKey);
                RestoreChunkInfo oChunk = oItem.GetChunkInfoFromId(uDownloadId);
                oCopy.RestoreItem = oItem;
                oCopy.IsRanged = true;
                oCopy.RangeOffsetId = uDownloadId;
                oCopy.RangeStart = oChunk.RangeStart;
                oCopy.RangeEnd = oChunk.RangeEnd;
                oCopy.ChunkLocation = sDestination;
            }
            else
            {
                RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(uDownloadId);
                oItem.TempCacheLocation = sDestination;
                oCopy.RestoreItem = oItem;
            }
            oWorker.AddItemToCopyQueue(oCopy);
        }

        #endregion

        #region Cold storage

        /// <summary>
        /// Polls ListCompletedCold for every cold job until each pending item is ready or failed;
        /// ready files and chunks are downloaded and copied batch by batch.
        /// </summary>
        private void RunColdStorage()
        {
            var dicHandlers = new Dictionary<string, ColdStorageListCompleteHandler>();
            foreach (string sJobId in oWorker.sColdStorageJobIDs.Keys)
            {
                ColdStorageListCompleteHandler oHandler = new ColdStorageListCompleteHandler();
                oHandler.SetSettings(oSettings);
                oHandler.SetWorker(oWorker);
                oHandler.eventCSListFilesComplete += oCold_Complete;
                oHandler.eventDownloadListFilesError += oCold_Error;
                dicHandlers[sJobId] = oHandler;
            }

            while (bAnyPendingWithoutDownload() && dicHandlers.Count > 0)
            {
                bool bAnyNew = false;
                foreach (KeyValuePair<string, ColdStorageListCompleteHandler> oPair in dicHandlers)
                {
                    ColdStorageListCompleteHandler oHandler = oPair.Value;
                    oHandler.ResetCounts();
                    bColdAnswered = false;
                    oHandler.vSendOnlineHandlerRequest(oRequestInfo, oPair.Key);
                    while (!bColdAnswered)
                        evtChanged.WaitOne(500);

                    List<ulong> lstReady = new List<ulong>();
                    foreach (ulong uKey in oHandler.GetSuccessKeys())
                    {
                        ulong uFileKey = oWorker.GetFileIdFromOffset(uKey);
                        RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(uFileKey != 0 ? uFileKey : uKey);
                        oWorker.InsertCSReadyItemInDB(uKey);
                        if (oItem.FakeComplete)
                            Finish(uKey, oItem.FilePath, true, RestoreErrors.NoError);
                        else
                            lstReady.Add(uKey);
                    }
                    foreach (ulong uKey in oHandler.GetFailedKeys())
                    {
                        ulong uFileKey = oWorker.GetFileIdFromOffset(uKey);
                        ulong uItemKey = uFileKey != 0 ? uFileKey : uKey;
                        Finish(uItemKey, oWorker.GetItemInRestoreListByID(uItemKey).FilePath, false, RestoreErrors.CHUNK_DOWNLOAD_FAILURE);
                    }
                    oWorker.ForceCommitAllPendingTransactions();

                    lock (oLock)
                    {
                        foreach (ulong uKey in lstReady)
                        {
                            ulong uFileKey = oWorker.GetFileIdFromOffset(uKey);
                            setReadyCold.Add(uFileKey != 0 ? uFileKey : uKey);
                        }
                    }
                    if (lstReady.Count > 0 || oHandler.GetFailedKeys().Count > 0)
                        bAnyNew = true;
                    RunDownloads(lstReady);
                }
                if (!bAnyNew)
                    Thread.Sleep(_nColdPollIntervalMs);
            }
        }

        /// <summary>
        /// Cold items that ListCompletedCold has reported ready (downloads started).
        /// </summary>
        private readonly HashSet<ulong> setReadyCold = new HashSet<ulong>();

        private bool bAnyPendingWithoutDownload()
        {
            lock (oLock)
            {
                foreach (ulong uKey in setPending)
                {
                    if (!dicResults.ContainsKey(uKey) && !setReadyCold.Contains(uKey))
                        return true;
                }
                return false;
            }
        }

        private void oCold_Complete(DalvoniaErrorCodes code, List<ulong> SuccessKeys, List<ulong> FailedKeys, ulong nUnknownFailsCount, bool isThereMore)
        {
            bColdAnswered = true;
            evtChanged.Set();
        }

        private void oCold_Error(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("ListCompletedCold error: " + code, LogActionStatus.Error, LogActionType.Error);
            bColdAnswered = true;
            evtChanged.Set();
        }

        #endregion

        #region Copy and finish

        private void oWorker_CopyProgress(ulong fileId, ulong totalSize, ulong TransferredSize)
        {
        }

        private void oWorker_CopyChunkComplete(ulong offsetId, bool bSuccess, RestoreErrors err)
        {
            evtChanged.Set();
        }

        /// <summary>
        /// A copied file finishes its item; a block source or block copied into the delta
        /// repository waits for its pair, and the pair then goes to the delta queue.
        /// </summary>
        private void oWorker_CopyComplete(ulong fileId, bool bSuccess, RestoreErrors err)
        {
            RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(fileId);
            if (oWorker.bIsColdStorageRestore)
                oWorker.RemoveReadyCSItemFromDB(fileId);

            if (bSuccess && (oItem.IsBlockFile || oItem.IsBlockSource))
            {
                ulong uSourceKey = oItem.IsBlockSource ? fileId : HashGenerator.uComputeHashForString(oItem.FilePath);
                ulong uBlockKey = HashGenerator.uComputeHashForString(uSourceKey.ToString());
                bool bPairReady;
                lock (oLock)
                {
                    setDeltaReady.Add(fileId);
                    bPairReady = setDeltaReady.Contains(uSourceKey) && setDeltaReady.Contains(uBlockKey);
                }
                if (bPairReady)
                    oWorker.AddItemToDeltaQueue(oWorker.GetItemFromDeltaListByID(uSourceKey));
            }
            else
                Finish(fileId, oItem.FilePath, bSuccess, err);
            evtChanged.Set();
        }

        private void oWorker_XDeltaComplete(ulong SourcefileId, bool bSuccess, RestoreErrors code)
        {
            RestoreFileInfoItem oItem = oWorker.GetItemInRestoreListByID(SourcefileId);
            Finish(SourcefileId, oItem.FilePath, bSuccess, code);
            Finish(HashGenerator.uComputeHashForString(SourcefileId.ToString()), oItem.FilePath, bSuccess, code);
            evtChanged.Set();
        }

        private void Finish(ulong uKey, string sPath, bool bSuccess, RestoreErrors eError)
        {
            RestoreWorkers.FinishedItems oFinished = new RestoreWorkers.FinishedItems();
            oFinished.ItemPathHash = uKey;
            oFinished.ItemPath = sPath;
            oFinished.IsSuccess = bSuccess;
            oFinished.ErrorCode = eError;
            lock (oLock)
            {
                if (dicResults.ContainsKey(uKey))
                    return;
                dicResults[uKey] = oFinished;
            }
            oWorker.AddFileToFinishedList(uKey, oFinished);
            CoreStaticMembers.ologger.LogToFile(string.Format("Restore of {0}: {1} ({2})", sPath, bSuccess ? "done" : "failed", eError));
            evtChanged.Set();
        }

        /// <summary>
        /// Waits until every pending item has finished or failed.
        /// </summary>
        private void WaitForAllFinished()
        {
            while (true)
            {
                lock (oLock)
                {
                    bool bAllDone = true;
                    foreach (ulong uKey in setPending)
                    {
                        if (!dicResults.ContainsKey(uKey))
                        {
                            bAllDone = false;
                            break;
                        }
                    }
                    if (bAllDone)
                        return;
                }
                evtChanged.WaitOne(500);
            }
        }

        #endregion
    }
}
