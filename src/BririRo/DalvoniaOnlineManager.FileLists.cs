/*
 * Fills the manager's per-action work queues (upload, download, delete, rename, remove,
 * download-from-link and de-duplication check) from incoming action XML, from GSXML descriptor
 * files in a cache folder, and from saved resume state. The dictionary lstActionFiles is the
 * shared registry, keyed by destination or source path, and most fill methods check it before
 * adding, so the same path is not queued twice. vFillUploadListFromResumeXML is the upload entry
 * point: on its first call it can restore saved state through vFillListsForResume, which requeues
 * entries and starts threads for pending delete, remote sync and purge work, and then reads the
 * upload folders named in the XML. The fill methods log and report their own errors through
 * vSendErrorMessage rather than throwing to the caller. Defining DEBUG here keeps the Debug.Print
 * call in vFillDeletedFilesLists compiled in whatever the build configuration.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using System.Diagnostics;

using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

using LanreNor;
using OnlineHandlerBase;
using Dalvonia;
using Platforms;
using System.Drawing;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Sorts every entry in lstActionFiles into the list its OnlineAction names, then starts
        /// worker threads for delete, remote sync and purge work still pending from an earlier run.
        /// </summary>
        private void vFillListsForResume(OnlineAction enumActionType)
        {
            // The values are copied to an array so the loop runs over a snapshot, while the cases
            // below change other lists and the entries themselves.
            OnlineFile[] arrActionFiles = new OnlineFile[lstActionFiles.Count];
            lstActionFiles.Values.CopyTo(arrActionFiles, 0);

            #region < forEach data in  lstActionsFiles >

            foreach (OnlineFile oFile in arrActionFiles)
            {
                // The switch has no default branch, so entries with any other action, for example
                // DownloadFromLink, are not put back into a queue here.
                switch (oFile.OnlineAction)
                {
                    // The upload list is created on first use, and the Contains check, which uses
                    // OnlineFile equality, keeps a file already queued from being added again when
                    // the list was partly filled before resume.
                    case OnlineAction.Upload:
                        if (lstFilesToBeUploaded == null)
                            lstFilesToBeUploaded = new List<OnlineFile>();
                        lock (lstFilesToBeUploaded)
                        {
                            Console.WriteLine("HD_TEST 2 ==> DalvoniaOnlineManager.vFillListsForResume. Now Will ADD file : {0} to lstFilesToBeUploaded", oFile.FileDestination);
                            if (!lstFilesToBeUploaded.Contains(oFile))
                                lstFilesToBeUploaded.Add(oFile);
                        }
                        break;

                    // Download entries go into the same list that download-from-link uses, and
                    // unlike the other cases nothing checks for duplicates.
                    case OnlineAction.Download:
                        lock (lstFilesToBeDownloiadedFromLink)
                        {
                            lstFilesToBeDownloiadedFromLink.Add(oFile);
                        }
                        break;

                    // File objects and their source paths are tracked in two parallel lists, and
                    // both are created together, so the names list exists by the time it is locked
                    // below.
                    case OnlineAction.Delete:

                        if (lstFilesToBeDeleted == null)
                        {
                            lstFilesToBeDeleted = new List<OnlineFile>();
                            lstDeletedFilesNames = new List<string>();
                        }
                        lock (lstFilesToBeDeleted)
                        {
                            if (!lstFilesToBeDeleted.Contains(oFile))
                                lstFilesToBeDeleted.Add(oFile);
                        }
                        lock (lstDeletedFilesNames)
                        {
                            if (!lstDeletedFilesNames.Contains(oFile.FileSource))
                                lstDeletedFilesNames.Add(oFile.FileSource);
                        }
                        break;

                    // The "|DeDup" suffix is added only if missing, so the source path takes the
                    // same marked form that vFillCheckDeDuplicationFilesLists uses as its key. For
                    // example, "C:\cache\a.dat" becomes "C:\cache\a.dat|DeDup", and a second
                    // resume leaves it unchanged.
                    case OnlineAction.CheckDeDuplication:

                        if (lstFilesToBeCheckedForDeDuplication == null)
                            lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
                        lock (lstFilesToBeCheckedForDeDuplication)
                        {
                            if (!oFile.FileSource.Contains("|DeDup"))
                                oFile.FileSource += "|DeDup";
                            if (!lstFilesToBeCheckedForDeDuplication.Contains(oFile))
                                lstFilesToBeCheckedForDeDuplication.Add(oFile);
                        }
                        break;
                }
            }
            #endregion

            #region [ Handling Pending Delete ]
            // Each pending branch below assigns its new thread to the same field,
            // oCheckDeDupThread, so afterwards the field refers only to the last thread started.
            if (lstFilesToBeDeleted != null && lstFilesToBeDeleted.Count > 0)
            {
                if (ologger != null)
                    ologger.LogToFile("----------------------- HANDLING PENDING DELETE --------------------", JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);

                oCheckDeDupThread = new Thread(vProcessDeleteAction);
                oCheckDeDupThread.Start();
            }
            #endregion

            #region [ Handling Pending Remote Sync ]
            // Pending remote sync requests are merged into one RemoteSync action document.
            // FromStart and UpdateRun come from one stored value split on '|', so a value of "1|0"
            // gives FromStart 1 and UpdateRun 0.
            if (DicRemoteSyncRequests != null && DicRemoteSyncRequests.Count > 0)
            {
                if (ologger != null)
                    ologger.LogToFile("HANDLING PENDING REMOTE SYNC", JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);

                string sFromStart = string.Empty;
                string sRun = string.Empty;
                // The break stops after the first value in the Dictionary's enumeration order,
                // which the Dictionary does not guarantee. A value with no '|' makes index 1
                // throw.
                foreach (string sData in DicRemoteSyncRequests.Values)
                {
                    sFromStart = sData.Split('|')[0];
                    sRun = sData.Split('|')[1];
                    break;
                }

                System.Text.StringBuilder str = new System.Text.StringBuilder();
                str.Append("<OnlineApi><GUID>" + sGUID + "</GUID><Action type='RemoteSync' id='0'><FromStart>" + sFromStart + "</FromStart><UpdateRun>" + sRun + "</UpdateRun><Requests>");
                // Each key holds request XML. Its own Requests wrapper tags are removed, so all
                // the requests end up as siblings inside the single Requests element opened above.
                foreach (string sData in DicRemoteSyncRequests.Keys)
                {
                    str.Append(sData.Replace("<Requests>", "").Replace("</Requests>", ""));
                }
                str.Append("</Requests></Action></OnlineApi>");
                // LoadXml throws if the joined text is not well-formed XML. Nothing here catches
                // that, so the method ends before the sync thread starts and before the purge
                // check runs.
                System.Xml.XmlDocument oXdocSyncSettings = new System.Xml.XmlDocument();
                oXdocSyncSettings.LoadXml(str.ToString());

                // ParameterizedThreadStart passes the built document to vProcessRemoteSyncAction
                // as its object argument.
                oCheckDeDupThread = new Thread(new ParameterizedThreadStart(vProcessRemoteSyncAction));
                oCheckDeDupThread.Start(oXdocSyncSettings);
            }
            #endregion

            #region [ Handling Pending Purge ]
            // Pending purges are found on disk, not in lstActionFiles: a folder named OnlinePurge
            // inside the parent of the temp directory, holding at least one file that matches the
            // purge pattern. A TempDirectoryPath of "D:\Data\Temp" gives "D:\Data\OnlinePurge",
            // but "D:\Data\Temp\" with a trailing slash has parent "D:\Data\Temp" and gives
            // "D:\Data\Temp\OnlinePurge".
            if (Directory.Exists(Directory.GetParent(oSettings.TempDirectoryPath) + @"\OnlinePurge"))
                if (Directory.GetFiles(Directory.GetParent(oSettings.TempDirectoryPath) + @"\OnlinePurge", GlobalDefs.STAR_DOT_PURGEGSXML).Length != 0)
                {
                    if (ologger != null)
                        ologger.LogToFile("HANDLING PENDING PURGE", JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);

                    oCheckDeDupThread = new Thread(vProcessPurgeAction);
                    oCheckDeDupThread.Start();
                }            
            #endregion
        }

        #region "Parameters and settings etc."

        /// <summary>
        /// Reads the Directory element of a directory-list action. Index 0 is its trimmed text and
        /// index 1 its recursive attribute in lower case, so &lt;Directory recursive="True"&gt;
        /// C:\x &lt;/Directory&gt; gives {"C:\x", "true"}. A missing element or attribute throws
        /// inside the try, so the caller gets null rather than a half-filled array.
        /// </summary>
        private string[] sGetDirectoryListOperationSettings(XmlDocument xdocList)
        {
            string[] sParameters = new string[2];
            try
            {
                sParameters[0] = xdocList.SelectSingleNode("OnlineApi/Action/Directory").InnerText.Trim();
                sParameters[1] = xdocList.SelectSingleNode("OnlineApi/Action/Directory").Attributes["recursive"].Value.ToLower();
            }
            catch (Exception)
            {
                sParameters = null;
            }
            return sParameters;
        }

        /// <summary>
        /// InnerXml returns the children of ClientXml as markup text, not as plain text content. A
        /// missing node gives null rather than an empty string.
        /// </summary>
        private string sGetClientXML(XmlDocument xdocActivation)
        {
            string sClientXml = string.Empty;
            try
            {
                sClientXml = xdocActivation.SelectSingleNode("OnlineApi/Action/ClientXml").InnerXml.Trim();
            }

            catch (Exception oex)
            {
                Console.WriteLine("--- DalvoniaOnlineManaeger::sGetClientXML EXception: \n" + oex);

                sClientXml = null;
            }
            return sClientXml;
        }

        /// <summary>
        /// For an upload, index 0 holds the UploadDirectory text and index 1 the UploadFile text,
        /// each an empty string when its node is absent. Otherwise only index 0 is filled, from
        /// DeDupTempDirDirectory, and index 1 stays null. Any exception makes the whole result
        /// null.
        /// </summary>
        private string[] sGetUploadedFilesTempDir(XmlDocument xdocSettings, bool bIsUpload)
        {
            string[] sTempDirIncomingPath = new string[2];
            try
            {
                if (bIsUpload)
                {
                    if (xdocSettings.SelectSingleNode("OnlineApi/Action/UploadDirectory") != null)
                        sTempDirIncomingPath[0] = xdocSettings.SelectSingleNode("OnlineApi/Action/UploadDirectory").InnerText.Trim();
                    else
                        sTempDirIncomingPath[0] = string.Empty;

                    if (xdocSettings.SelectSingleNode("OnlineApi/Action/UploadFile") != null)
                        sTempDirIncomingPath[1] = xdocSettings.SelectSingleNode("OnlineApi/Action/UploadFile").InnerText.Trim();
                    else
                        sTempDirIncomingPath[1] = string.Empty;

                    // Both upload paths are recorded in lstUploadTempDirPaths without duplicates.
                    // An absent node still records the empty string, once.
                    lock (lstUploadTempDirPaths)
                    {
                        if (!lstUploadTempDirPaths.Contains(sTempDirIncomingPath[0]))
                            lstUploadTempDirPaths.Add(sTempDirIncomingPath[0]);
                        if (!lstUploadTempDirPaths.Contains(sTempDirIncomingPath[1]))
                            lstUploadTempDirPaths.Add(sTempDirIncomingPath[1]);
                    }
                }
                else
                {
                    if (xdocSettings.SelectSingleNode("OnlineApi/Action/DeDupTempDirDirectory") != null)
                        sTempDirIncomingPath[0] = xdocSettings.SelectSingleNode("OnlineApi/Action/DeDupTempDirDirectory").InnerText.Trim();
                }
                // In the non-upload branch the second path in this message prints as empty,
                // because concatenating a null string adds nothing.
                ologger.LogToFile("Getting Upload Temp Directory from Upload Action XML :: Path ::  " + sTempDirIncomingPath[0] + " and also from the Path ::" + sTempDirIncomingPath[1]
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.fDownload);
            }
            catch (Exception ex)
            {
                sTempDirIncomingPath = null;
                ologger.LogToFile("Error on Getting Upload Temp Directory from Upload Action XML Ex Message :::" + ex.Message
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
            }
            return sTempDirIncomingPath;
        }

        #endregion "Parameters and settings etc."

        #region "Fill File Lists"

        /// <summary>
        /// Turns each File element into a pending Download entry at offset 0 and queues it under
        /// its destination path. A destination already in lstActionFiles is skipped. FileSize is
        /// -99 when Size is absent, and the hash and the two size fields keep their defaults when
        /// their nodes are missing.
        /// </summary>
        private void vFillDownLoadedFilesLists(XmlDocument xmlDocDownLoad, bool bSkippLoadResume)
        {
            ologger.LogToFile("Enter  vFillDownLoadedFilesLists Method  "
                , JalteTra.LogActionStatus.In, JalteTra.LogActionType.OnlineManager);

            if (lstFilesToBeDownloiadedFromLink == null)
            {
                lstFilesToBeDownloiadedFromLink = new List<OnlineFile>();
            }
            try
            {
                OnlineFile oOnlineFile;
                // GetElementsByTagName finds File elements at any depth. A File with no Source or
                // Destination child throws, which ends the whole loop: later files are not queued,
                // and files queued before the failure stay queued.
                foreach (XmlNode nodeLocal in xmlDocDownLoad.GetElementsByTagName("File"))
                {
                    oOnlineFile = new OnlineFile();
                    oOnlineFile.FileSource = nodeLocal.SelectSingleNode("Source").InnerText.Trim();
                    oOnlineFile.FileDestination = nodeLocal.SelectSingleNode("Destination").InnerText.Trim();

                    XmlNode oNodeSize = nodeLocal.SelectSingleNode("Size");
                    if(oNodeSize != null)
                        oOnlineFile.FileSize = Convert.ToInt64(oNodeSize.InnerText.Trim());
                    else
                        oOnlineFile.FileSize = -99;

                    XmlNode oNodeHash = nodeLocal.SelectSingleNode("FileHash");
                    if (oNodeHash != null)
                        oOnlineFile.FileHash = oNodeHash.InnerText.Trim();

                    XmlNode oNodeUncompressedSize = nodeLocal.SelectSingleNode("UncompressedSize");
                    if (oNodeUncompressedSize != null)
                        oOnlineFile.FileUnCompressedSize = Convert.ToInt64(oNodeUncompressedSize.InnerText.Trim());

                    XmlNode oNodeCompressedSize = nodeLocal.SelectSingleNode("CompressedSize");
                    if (oNodeCompressedSize != null)
                        oOnlineFile.FileCompressedSize = Convert.ToInt64(oNodeCompressedSize.InnerText.Trim());

                    oOnlineFile.FileOffset = 0;
                    oOnlineFile.FileStatus = OnlineFileStatus.Pending;
                    oOnlineFile.OnlineAction = OnlineAction.Download;
                    // Under oLockObject the registry insert, the queue insert and the count
                    // increment happen as one step for any code that also takes that lock.
                    // nOriginalDownloadCount therefore grows only for newly queued entries.
                    if (!lstActionFiles.ContainsKey(oOnlineFile.FileDestination))
                    {
                        lock (oLockObject)
                        {
                            lock (lstActionFiles)
                            {
                                lstActionFiles.Add(oOnlineFile.FileDestination, oOnlineFile);
                            }
                            lock (lstFilesToBeDownloiadedFromLink)
                            {
                                lstFilesToBeDownloiadedFromLink.Add(oOnlineFile);
                            }
                            ologger.LogToFile("Adding the File to Download List :::  " + oOnlineFile.FileDestination
                                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);
                            nOriginalDownloadCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on Read Download Settings XML ::: Ex Message" + ex.Message
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, "Error on Read Download Setting  "+ ex.StackTrace);
            }

            ologger.LogToFile("Exit  vFillDownLoadedFilesLists Method  "
                , JalteTra.LogActionStatus.Out, JalteTra.LogActionType.OnlineManager);
        }

        /// <summary>
        /// Turns each Path element into a pending Delete entry keyed by its source path, copying
        /// the optional FileHash, FileCost and size attributes. A path already registered in
        /// lstActionFiles under any action is not queued again.
        /// </summary>
        private void vFillDeletedFilesLists(XmlDocument xmlDocDelete, bool bSkippLoadResume)
        {
            Debug.Print("DalvoniaOnlineManager::vFillDeletedFilesLists Entered with xml bSkippLoadResume ? {0}:\n{1}", bSkippLoadResume, xmlDocDelete.OuterXml);

            // Both delete lists are created together, matching vFillListsForResume, so the names
            // list can be locked safely below.
            if (lstFilesToBeDeleted == null)
            {
                lstFilesToBeDeleted = new List<OnlineFile>();
                lstDeletedFilesNames = new List<string>();
            }
            try
            {
                OnlineFile oOnlineFile;
                foreach (XmlNode nodeLocal in xmlDocDelete.GetElementsByTagName("Path"))
                {
                    oOnlineFile = new OnlineFile();
                    // The path comes from the first child node, so <Path>C:\a.txt</Path> gives
                    // "C:\a.txt". An empty Path element has no child, throws here and ends the
                    // loop.
                    oOnlineFile.FileSource = nodeLocal.ChildNodes[0].InnerText.Trim();
                    if (nodeLocal.Attributes["FileHash"] != null)
                        oOnlineFile.FileHash = nodeLocal.Attributes["FileHash"].InnerText.Trim();
                    // Convert.ToInt64 throws on text that is not a number, and that also ends the
                    // loop for the remaining Path elements.
                    if (nodeLocal.Attributes["FileCost"] != null)
                        oOnlineFile.FileCost = Convert.ToInt64(nodeLocal.Attributes["FileCost"].InnerText.Trim());
                    if (nodeLocal.Attributes["UncompressedSize"] != null)
                        oOnlineFile.FileUnCompressedSize = Convert.ToInt64(nodeLocal.Attributes["UncompressedSize"].InnerText.Trim());
                    if (nodeLocal.Attributes["CompressedSize"] != null)
                        oOnlineFile.FileCompressedSize = Convert.ToInt64(nodeLocal.Attributes["CompressedSize"].InnerText.Trim());

                    oOnlineFile.FileSize = 0;
                    oOnlineFile.FileOffset = 0;
                    oOnlineFile.FileStatus = OnlineFileStatus.Pending;
                    oOnlineFile.OnlineAction = OnlineAction.Delete;

                    if (!lstActionFiles.ContainsKey(oOnlineFile.FileSource))
                    {
                        lock (lstFilesToBeDeleted)
                        {
                            if (!lstFilesToBeDeleted.Contains(oOnlineFile))
                                lstFilesToBeDeleted.Add(oOnlineFile);
                        }
                        // The name is added without a Contains check. The registry check above
                        // already keeps a path from coming twice while it stays in lstActionFiles.
                        lock (lstDeletedFilesNames)
                        {
                            lstDeletedFilesNames.Add(oOnlineFile.FileSource);
                        }
                        lock (lstActionFiles)
                        {
                            lstActionFiles.Add(oOnlineFile.FileSource, oOnlineFile);
                        }
                        if (ologger != null)
                            ologger.LogToFile("Adding File to Delete List :::" + oOnlineFile.FileSource
                            , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);
                    }
                }
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on Read Delete Settings XML ::: Ex Message" + ex.Message
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, ex.Message);
            }
        }

        /// <summary>
        /// Builds a map from old name to new name out of the OldName and NewName attributes. For an
        /// old name that repeats, the first mapping wins, but every later one is still logged. A
        /// Path missing either attribute throws and stops the rest. Renames never enter
        /// lstActionFiles.
        /// </summary>
        private void vFillRenamedFilesLists(XmlDocument xmlDocRename, bool bSkippLoadResume)
        {       
           if (lstFilesToBeRenamed == null)
            {
                lstFilesToBeRenamed = new Dictionary<string, string>();
            }
            try
            {
                foreach (XmlNode nodeLocal in xmlDocRename.GetElementsByTagName("Path"))
                {
                    string sNewName = nodeLocal.Attributes["NewName"].InnerText.Trim();
                    string sOldName = nodeLocal.Attributes["OldName"].InnerText.Trim();
                    // The key is the old name, so "a.txt" renamed first to "b.txt" and then to
                    // "c.txt" in one document keeps only "a.txt" mapped to "b.txt".
                    if (!lstFilesToBeRenamed.ContainsKey(sOldName))
                        lstFilesToBeRenamed.Add(sOldName, sNewName);
                    if (ologger != null)
                        ologger.LogToFile("Adding File to Rename List :::" + sNewName
                        , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);
                }
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on Read Rename Settings XML ::: Ex Message" + ex.Message
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, ex.Message);
            }
     }

        /// <summary>
        /// Collects the Path attribute of each Path element as a plain string, skipping duplicates.
        /// The value is not trimmed, unlike in the other fill methods, so " a" and "a" count as
        /// different entries. These entries do not go into lstActionFiles.
        /// </summary>
        private void vFillRemovedFilesLists(XmlDocument xmlDocRemove, bool bSkippLoadResume)
        {
            if (lstFilesToBeRemoved == null)
            {
                lstFilesToBeRemoved = new List<string>();
            }
            try
            {
                foreach (XmlNode nodeLocal in xmlDocRemove.GetElementsByTagName("Path"))
                {
                    string sFilesToRemove = nodeLocal.Attributes["Path"].InnerText;
                    if (!lstFilesToBeRemoved.Contains(sFilesToRemove))
                        lstFilesToBeRemoved.Add(sFilesToRemove);
                    if (ologger != null)
                        ologger.LogToFile("Adding File to Rmove List :::" + sFilesToRemove
                        , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);
                }
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on Read Remove Settings XML ::: Ex Message" + ex.Message
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, ex.Message);
            }
        }

        /// <summary>
        /// Works like the download fill, but FiledID and FileSize are required: any missing one
        /// throws and stops the loop. Entries are tagged DownloadFromLink, keyed by destination,
        /// and do not change nOriginalDownloadCount.
        /// </summary>
        private void vFillDownloadFromLinkFilesLists(XmlDocument xmlDocDownloadFromLinkAction)
        {
            Console.WriteLine("DalvoniaOnlineManger.vFillDownloadFromLinkFilesLists ==> Received xml doc :\n{0}\n\nWith Stacktrace :\n{1}", xmlDocDownloadFromLinkAction.OuterXml, Environment.StackTrace);

            if (lstFilesToBeDownloiadedFromLink == null)
            {
                lstFilesToBeDownloiadedFromLink = new List<OnlineFile>();
            }
            try
            {
                OnlineFile oOnlineFile;
                foreach (XmlNode nodeLocal in xmlDocDownloadFromLinkAction.GetElementsByTagName("File"))
                {
                    oOnlineFile = new OnlineFile();
                    oOnlineFile.FileSource = nodeLocal.SelectSingleNode("Source").InnerText.Trim();
                    oOnlineFile.FileDestination = nodeLocal.SelectSingleNode("Destination").InnerText.Trim();
                    // Convert.ToUInt64 throws on a negative or non-numeric id, and that ends the
                    // loop the same way a missing node does.
                    oOnlineFile.FiledID = Convert.ToUInt64(nodeLocal.SelectSingleNode("FiledID").InnerText.Trim());
                    oOnlineFile.FileSize = Convert.ToInt64(nodeLocal.SelectSingleNode("FileSize").InnerText.Trim());
                    oOnlineFile.IsRestore = false;
                    
                    XmlNode oNodeRestore = nodeLocal.SelectSingleNode("IsRestore");
                    if (oNodeRestore != null)
                    {
                        // Only the exact text "1" after trimming sets IsRestore; "true" or "01"
                        // leaves it false.
                        oOnlineFile.IsRestore = (oNodeRestore.InnerText.Trim() == "1");
                    }

                    oOnlineFile.FileOffset = 0;
                    oOnlineFile.FileStatus = OnlineFileStatus.Pending;
                    oOnlineFile.OnlineAction = OnlineAction.DownloadFromLink;
                    if (!lstActionFiles.ContainsKey(oOnlineFile.FileDestination))
                    {
                        lock (oLockObject)
                        {
                            lock (lstActionFiles)
                            {
                                lstActionFiles.Add(oOnlineFile.FileDestination, oOnlineFile);
                            }
                            lock (lstFilesToBeDownloiadedFromLink)
                            {
                                lstFilesToBeDownloiadedFromLink.Add(oOnlineFile);
                            }
                            ologger.LogToFile("Adding the File to 'Download From Link List' :::  " + oOnlineFile.FileDestination
                                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.OnlineManager);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on Read Download From Link Settings XML ::: Ex Message" + ex.Message
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, ex.Message);
            }
        }

        /// <summary>
        /// Turns each GSXML descriptor in the backup cache folder into a pending CheckDeDuplication
        /// entry, reading paths, sizes, hash, flags, OCR settings, dates, attributes and SQL
        /// queries. If the folder cannot be listed, the method logs and returns. A descriptor that
        /// cannot be read is logged and skipped. Scanning stops once the queue reaches 100 entries.
        /// </summary>
        private void vFillCheckDeDuplicationFilesLists(string sBackUpCachDirectory, bool bSkippLoadResume)
        {
            if (lstFilesToBeCheckedForDeDuplication == null)
            {
                lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
            }

            OnlineFile oOnlineFile;
            XmlDocument xmlDoc;
            String sFileName = String.Empty;

            try
            {
                ologger.LogToFile("START GETTING FILES FROM GSXML (Scannig for De-Duplication Check)"
                    , JalteTra.LogActionStatus.In, JalteTra.LogActionType.OnlineManager);

                string[] sFilesFromGSXML;
                try
                {
                    sFilesFromGSXML = Directory.GetFiles(sBackUpCachDirectory, GlobalDefs.STAR_DOT_GSXML);
                }
                catch (Exception ex)
                {
                    ologger.LogToFile("Error While Scanning GSXMlz "+" (Scannig for De-Duplication Check) from the Temp Directory Ex.Message ::: " + ex.Message
                    , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                    return;
                }

                if (sFilesFromGSXML != null && sFilesFromGSXML.Length != 0)
                {
                    foreach (String sFile in sFilesFromGSXML)
                    {
                       // WaitOne blocks before each descriptor while ResumeSignal is unsignaled,
                       // so resetting that handle holds the scan between files.
                       ResumeSignal.WaitOne();
                        try
                        {
                            oOnlineFile = new OnlineFile();
                            sFileName = sFile;
                            // FileName is the descriptor path cut at the last occurrence of the
                            // GSXML extension, so only the final extension is removed.
                            oOnlineFile.FileName = sFileName.Remove(sFileName.LastIndexOf(GlobalDefs.DOT_GSXML));
                            xmlDoc = new XmlDocument();
                            xmlDoc.Load(sFileName);

                            // SourcePath is combined with the cache folder (Path.Combine returns
                            // it unchanged if it is absolute). The "|DeDup" suffix makes the
                            // registry key differ from the bare path, and it is stripped again
                            // wherever the real file is needed.
                            oOnlineFile.FileSource = Path.Combine(sBackUpCachDirectory, xmlDoc.SelectSingleNode("OnlineApi/GSXml/SourcePath").InnerText.Trim()) + "|DeDup";
                            
                            XmlNode oNodeDesti = xmlDoc.SelectSingleNode("OnlineApi/GSXml/DestinationPath");
                            // Colons are removed, so "C:\Docs\a.txt" becomes "C\Docs\a.txt". When
                            // MaxNameLength is not 0 and is shorter than that result, the
                            // destination is replaced by LongPathFolder, a new GUID and the
                            // original extension, for example "LP\<guid>.txt". A MaxNameLength of
                            // 0 applies no limit.
                            String dest = oNodeDesti.InnerText.Trim().Replace(":", String.Empty);
                            if ((0 != oSettings.MaxNameLength) && (oSettings.MaxNameLength < dest.Length))
                            {
                                oOnlineFile.FileDestination = (oSettings.LongPathFolder + "\\" + Guid.NewGuid().ToString() + Path.GetExtension(dest));
                            }
                            else
                            {
                                oOnlineFile.FileDestination = dest;
                            }

                            XmlNode oNodeSize = xmlDoc.SelectSingleNode("OnlineApi/GSXml/UploadSize");
                            // Without UploadSize, the size is read from the file on disk after
                            // removing the marker. A missing file throws, and the descriptor is
                            // skipped.
                            oOnlineFile.FileSize = (oNodeSize == null) ? new FileInfo(oOnlineFile.FileSource.Replace("|DeDup", "")).Length : Convert.ToInt64(oNodeSize.InnerText.Trim().ToLower());

                            XmlNode oNodeUnSize = xmlDoc.SelectSingleNode("OnlineApi/GSXml/UncompressedSize");
                            oOnlineFile.FileUnCompressedSize = (oNodeUnSize == null) ? 0 : Convert.ToInt64(oNodeUnSize.InnerText.Trim().ToLower());

                            XmlNode oNodeCSize = xmlDoc.SelectSingleNode("OnlineApi/GSXml/CompressedSize");
                            oOnlineFile.FileCompressedSize = (oNodeCSize == null) ? 0 : Convert.ToInt64(oNodeCSize.InnerText.Trim().ToLower());


                            XmlNode oNodeCost = xmlDoc.SelectSingleNode("OnlineApi/GSXml/FileCost");
                            oOnlineFile.FileCost = (oNodeCost == null) ? 0 : Convert.ToInt64(oNodeCost.InnerText.Trim().ToLower());

                            XmlNode oNodeHash = xmlDoc.SelectSingleNode("OnlineApi/GSXml/FileHash");
                            oOnlineFile.FileHash = (oNodeHash == null) ? string.Empty : oNodeHash.InnerText.Trim();

                            XmlNode oNodeCallBack = xmlDoc.SelectSingleNode("OnlineApi/GSXml/CallbackPath");
                            oOnlineFile.CallBackPath = (oNodeCallBack == null) ? String.Empty : oNodeCallBack.InnerText.Trim();

                            XmlNode oNodeFlags = xmlDoc.SelectSingleNode("OnlineApi/GSXml/Flags");
                            // Flags is parsed as an unsigned 64-bit mask. The OCR and cold-storage
                            // bits are then adjusted below, so the stored value can differ from
                            // the descriptor.
                            oOnlineFile.FileFlags = (oNodeFlags == null) ? 0 : Convert.ToUInt64(oNodeFlags.InnerText.Trim());

                            // When the IntelligentAndOCR setting is off, the OCR bit is cleared
                            // even if the descriptor set it. The language and page count are
                            // therefore read only when both the descriptor and the setting allow
                            // it, defaulting to enum value 0 and 1 page.
                            if (!Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                            {
                                oOnlineFile.FileFlags &= ~ocrFlag;
                            }

                            if ((oOnlineFile.FileFlags & ocrFlag) == ocrFlag)
                            {
                                XmlNode oNodeOCRLang = xmlDoc.SelectSingleNode("OnlineApi/GSXml/OCRLanguage");
                                oOnlineFile.OCRLanguage = (LanviTo.OCR.Languages.LanguagesEnum)((oNodeOCRLang == null) ? 0 : Convert.ToInt32(oNodeOCRLang.InnerText.Trim()));

                                XmlNode oNodeOCRPageCount = xmlDoc.SelectSingleNode("OnlineApi/GSXml/OCRPageCount");
                                oOnlineFile.OCRPageCount = (oNodeOCRPageCount == null) ? 1 : Convert.ToInt32(oNodeOCRPageCount.InnerText.Trim());
                            }

                            XmlNode oNodeDriveType = xmlDoc.SelectSingleNode("OnlineApi/GSXml/DriveType");
                            oOnlineFile.DriveType = (DalvoniaDriveTypes)((oNodeDriveType == null) ? 0 : Convert.ToInt32(oNodeDriveType.InnerText.Trim()));

                            XmlNode oNodeMDate = xmlDoc.SelectSingleNode("OnlineApi/GSXml/FileModificationDate");
                            oOnlineFile.FileModifcationDate = (oNodeMDate == null) ? 0 : Convert.ToInt64(oNodeMDate.InnerText.Trim().ToLower());

                            XmlNode oNodeCDate = xmlDoc.SelectSingleNode("OnlineApi/GSXml/FileCreationDate");
                            oOnlineFile.FileCreationDate = (oNodeCDate == null) ? 0 : Convert.ToInt64(oNodeCDate.InnerText.Trim().ToLower());

                            XmlNode oNodeAttributes = xmlDoc.SelectSingleNode("OnlineApi/GSXml/FileAttributes");
                            // The value is parsed as a signed int and then cast, so "-1" becomes
                            // 4294967295.
                            oOnlineFile.FilesAttributes = (oNodeAttributes == null) ? (uint)0 : (uint)Convert.ToInt32(oNodeAttributes.InnerText.Trim());

                            // SelectNodes returns an empty list, not null, when nothing matches.
                            // Each query is followed by sUploadQueriesSeperator, so two queries
                            // give "q1<sep>q2<sep>" with a trailing separator.
                            XmlNodeList xnListQueries = xmlDoc.SelectNodes("OnlineApi/GSXml/GSSql");
                            if (xnListQueries != null)
                            {
                                foreach (XmlNode xnNode in xnListQueries)
                                {
                                    oOnlineFile.SQLQuery += xnNode.InnerText.Trim() + sUploadQueriesSeperator;
                                }
                            }

                            // Convert.ToBoolean on a string accepts only true or false, in any
                            // case and with surrounding whitespace. A value such as "1" throws,
                            // and the whole descriptor is skipped.
                            XmlNode oNodeGeneratethumb = xmlDoc.SelectSingleNode("OnlineApi/GSXml/GenerateThumb");
                            bool bGeneratethumb = (oNodeGeneratethumb == null) ? false : Convert.ToBoolean(oNodeGeneratethumb.InnerText.Trim());

                            XmlNode oNodeThumbnail = xmlDoc.SelectSingleNode("OnlineApi/GSXml/IsThumbnail");
                            oOnlineFile.IsThumbnailFile = (oNodeThumbnail == null) ? false : Convert.ToBoolean(oNodeThumbnail.InnerText.Trim());

                            XmlNode oNodeSThumb = xmlDoc.SelectSingleNode("OnlineApi/GSXml/SmallThumbHash");
                            oOnlineFile.SmallThumbHash = (oNodeSThumb == null) ? string.Empty : oNodeSThumb.InnerText.Trim();

                            XmlNode oNodeLThumb = xmlDoc.SelectSingleNode("OnlineApi/GSXml/LargeThumbHash");
                            oOnlineFile.LargeThumbHash = (oNodeLThumb == null) ? string.Empty : oNodeLThumb.InnerText.Trim();

                            // For files that are not thumbnails, the cold-storage bit is passed
                            // through ValidateColdStorageitem and set or cleared to match its
                            // answer. Thumbnail files keep the bit as read.
                            if (!oOnlineFile.IsThumbnailFile)
                            {
                                bool bCSUpload = ((oOnlineFile.FileFlags & csFlag) == csFlag);
                                bCSUpload = Dalvonia.Settings.ValidateColdStorageitem(bCSUpload);
                                oOnlineFile.FileFlags = bCSUpload ? (oOnlineFile.FileFlags | csFlag) : (oOnlineFile.FileFlags & ~csFlag);
                            }                                                      
                    
                            oOnlineFile.FileStatus = OnlineFileStatus.Pending;
                            oOnlineFile.OnlineAction = OnlineAction.CheckDeDuplication;
                            // A new key is registered and queued. The queue's Contains check also
                            // guards against an equal entry that is already present.
                            if (!lstActionFiles.ContainsKey(oOnlineFile.FileSource))
                            {
                                lock (lstActionFiles)
                                {
                                    lstActionFiles.Add(oOnlineFile.FileSource, oOnlineFile);
                                }
                                lock (lstFilesToBeCheckedForDeDuplication)
                                {
                                    if (!lstFilesToBeCheckedForDeDuplication.Contains(oOnlineFile))
                                        lstFilesToBeCheckedForDeDuplication.Add(oOnlineFile);
                                }
                            }
                            else
                            {
                                // An entry already registered under this key with the
                                // CheckDeDuplication action is left as it is, so rescanning the
                                // same folder does not queue it twice.
                                OnlineFile oPreviousFile = lstActionFiles[oOnlineFile.FileSource];
                                if (oPreviousFile.OnlineAction != OnlineAction.CheckDeDuplication)
                                {
                                    lock (lstActionFiles)
                                    {
                                        lstActionFiles.Add(oOnlineFile.FileSource, oOnlineFile);
                                    }
                                    lock (lstFilesToBeCheckedForDeDuplication)
                                    {
                                        if (!lstFilesToBeCheckedForDeDuplication.Contains(oOnlineFile))
                                            lstFilesToBeCheckedForDeDuplication.Add(oOnlineFile);
                                    }
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            ologger.LogToFile("Error on reading GSXML "+" (Scannig for De-Duplication Check) for the file :::  " + sFile + "Exception Message " + ex1.Message
                            , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                            continue;
                        }
                        // The cap counts the whole list, including entries queued before this
                        // call, and is checked after every descriptor, including skipped ones.
                        if (lstFilesToBeCheckedForDeDuplication.Count == 100)
                        {
                            break;
                        }
                    }
                }
                ologger.LogToFile("END GETTING FILES FROM GSXML (Scannig for De-Duplication Check) from Path ("
                    + sBackUpCachDirectory + ")" + "Action List Count ::: " + lstFilesToBeCheckedForDeDuplication.Count
                    , JalteTra.LogActionStatus.Out, JalteTra.LogActionType.OnlineManager);
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Error on  Reading DeDuplication Files Action XMl "+GlobalDefs.GSXMLz + "   "
                , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.FatalError);
                vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, ex.StackTrace);
            }
        }
       
        /// <summary>
        /// Entry point for an upload action. Only on the first call (list still null) and when
        /// bSkippLoadResume is false does it restore saved state with vDeserilzeData. If that
        /// yields action files or remote sync requests, vFillListsForResume requeues them and
        /// bUploadResumed is set before the new XML is read, so resumed entries sit ahead of new
        /// files in the lists. On every path, vFillUploadedFilesLists then reads the document.
        /// </summary>
        private void vFillUploadListFromResumeXML(XmlDocument xDocUploadXML, bool bSkippLoadResume)
        {
            if (lstFilesToBeUploaded == null)
            {
                lstFilesToBeUploaded = new List<OnlineFile>();
                if (!bSkippLoadResume)
                {
                    vDeserilzeData();

                    //NB: added the list empty check for Remote Sync action
                    if ((lstActionFiles != null && lstActionFiles.Count > 0)
                        || (this.DicRemoteSyncRequests != null && this.DicRemoteSyncRequests.Count > 0))
                    {
                        vFillListsForResume(OnlineAction.Upload);
                        bUploadResumed = true;
                    }

                    vFillUploadedFilesLists(xDocUploadXML);
                }
                else
                {
                    if (lstFilesToBeUploaded == null)
                        lstFilesToBeUploaded = new List<OnlineFile>();

                    vFillUploadedFilesLists(xDocUploadXML);
                }
            }
            else
            {
                vFillUploadedFilesLists(xDocUploadXML);
            }
        }

        /// <summary>
        /// Reads the two upload paths. Index 1 (UploadFile) goes to vLoadGSXMLFilesForTDB, then
        /// index 0 (UploadDirectory) to vLoadFilesFromBackupCacheFolder. Empty paths are skipped,
        /// and a null result from a parse failure is only logged.
        /// </summary>
        private void vFillUploadedFilesLists(XmlDocument xDocUploadXML)
        {
            string[] sUploadTempDir = sGetUploadedFilesTempDir(xDocUploadXML, true);
            if (sUploadTempDir == null)
            {
                ologger.LogToFile("No Upload File Path exists "
                    , JalteTra.LogActionStatus.InProcess, JalteTra.LogActionType.fUpload);
            }
            else
            {
                if (!string.IsNullOrEmpty(sUploadTempDir[1]))
                {
                    vLoadGSXMLFilesForTDB(sUploadTempDir[1]);
                }

                if (!string.IsNullOrEmpty(sUploadTempDir[0]))
                {
                    vLoadFilesFromBackupCacheFolder(sUploadTempDir[0]);
                }
            }
        }
        #endregion "Fill File Lists"
    }
}
