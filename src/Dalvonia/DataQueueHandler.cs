using Ionic.Zlib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DordeLix;
using DordeLix.TormeVel;
using LanreNor;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using Dalvonia.WatcherFilter.DataXMLTypes;
using Platforms;

namespace Dalvonia
{
    public class DataQueueHandler
    {
        private Settings _settings = Settings.GetInstance();
        private DalvoniaBackupManager _backupManager = null;

        #region Constructors

        public DataQueueHandler(DalvoniaBackupManager Manager)
        {
            _backupManager = Manager;
        }

        public DataQueueHandler()
        {
            _backupManager = null;
        }

        #endregion Constructors

        #region Events

        public event NonAllowedDriveNotificationDelegate NonAllowedDriveNotification;

        #endregion

        #region Static Methods

        /// <summary>
        /// Removes unauthorized changes, delete queuexml.
        /// </summary>
        public static void RemoveUnAuthorizedChanges()
        {
            Settings _settings = Settings.GetInstance();
            string sPath = _settings._DalvoniaPaths.JobFolder.AddBS() + "Queue.xml";
            File.Delete(sPath);
        }

        #endregion Static Methods

        #region Methods

        /// <summary>
        /// Checks if the item can be backed up, based on the allow online backup
        /// </summary>
        /// <param name="path">Item path</param>
        /// <returns>true if allowed</returns>
        private bool IsDriveAllowed(string path)
        {
            // When non-local drives are allowed, every path passes without consulting the drive
            // list.
            if (_settings._OnlineSettings.AllowNonLocalDrivesBackup)
                return true;

            string item = string.Empty;
            try
            {
                item = Path.GetPathRoot(path);
                // This matches the path root case-insensitively against the cached local drive
                // names, such as "C:\". Any exception, including one from a null or malformed
                // path, makes the result false.
                foreach (DriveInfo di in LocalDrivesEnumHandler.LocalDrivesList)
                {
                    if (string.Compare(item, di.Name, true) == 0)
                        return true;
                }
            }
            catch (Exception ex) { }
            return false;
        }

        public void AddQueueItem()
        {
            string sPath = _settings._DalvoniaPaths.JobFolder.AppendBS() + "Queue.xml";
            if (!File.Exists(sPath))
            {
                CoreStaticMembers.ologger.LogToFile("Could not find file: " + sPath);
                return;
            }

            if (_backupManager == null)
            {
                CoreStaticMembers.ologger.LogToFile("null backup manager specified", JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeDebug);
                return;
            }

            // This value is computed but not read anywhere in the shown code.
            bool bBackupManagerReset = (_backupManager.GetBackupManagerStatus() == BackupManagerStatus.Running);

            try
            {
                do
                {
                    //Attempt moving the file for processing, otherwise ignore attempt.
                    string sPath2 = string.Empty;
                    try
                    {
                        // Renaming the queue to ".tmp" first lets a new Queue.xml be written while
                        // this batch is processed. The do/while at the end picks up that new file,
                        // so the loop runs until no Queue.xml remains after a pass.
                        File.Move(sPath, sPath + ".tmp");
                        sPath2 = sPath + ".tmp";
                    }
                    catch
                    {
                        sPath2 = sPath;
                    }

                    Dictionary<string, List<GsFilter>> QueueFilters = new Dictionary<string, List<GsFilter>>();
                    // The queue is parsed from whichever path the move left behind: the ".tmp"
                    // copy when the rename worked, otherwise the original file in place. A failed
                    // parse leaves the dictionary empty, so nothing is merged and the queue file
                    // is not deleted inside the loop.
                    LoadFilters(sPath2, ref QueueFilters);
                    if (QueueFilters.Count == 0 && sPath2 == sPath)
                        break;

                    //If Store Backed Items in this drive is disabled, just remove the files from the queue.
                    if (!_settings._OnlineSettings.AllowNonLocalDrivesBackup)
                    {
                        // The local drive list is refreshed before each pass so that
                        // IsDriveAllowed compares against drives as they are now.
                        LocalDrivesEnumHandler.LoadLocalDrivesList(false);

                        List<string> removedpaths = new List<string>();
                        // The keys are copied into a list because entries are removed from
                        // QueueFilters inside this loop. Enumerating Keys directly while removing
                        // would throw.
                        List<string> lstDrives = new List<string>(QueueFilters.Keys);
                        bool bNotifyNonAllowedDrive = false;
                        foreach (string drive in lstDrives)
                        {
                            List<GsFilter> files = QueueFilters[drive];
                            // A root that cannot be resolved also counts as not allowed, because
                            // IsDriveAllowed returns false on any exception.
                            if (!IsDriveAllowed(drive))
                            {
                                bool bFoundNonExcluded = false;
                                foreach (GsFilter ff in files)
                                {
                                    if (ff.enumFilterMode == FilterMode.Included)
                                    {
                                        bNotifyNonAllowedDrive = true;
                                        removedpaths.Add(ff.sItemPath);
                                        bFoundNonExcluded = true;
                                    }
                                }
                                // A non-allowed drive is dropped only if it has at least one
                                // include. A drive with only excludes is kept, so those exclusions
                                // are still merged.
                                if (bFoundNonExcluded)
                                {
                                    // When the drive is dropped, its exclude filters go with it,
                                    // along with the includes. Only the include paths are recorded
                                    // in removedpaths.
                                    QueueFilters.Remove(drive);
                                }
                            }
                        }

                        if (bNotifyNonAllowedDrive && NonAllowedDriveNotification != null)
                        {
                            NonAllowedDriveNotification();
                        }

                        //Remove the items from the GUI
                        string sQueueFile = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                        XmlDocument doc = new XmlDocument();
                        if (File.Exists(sQueueFile))
                        {
                            doc.Load(sQueueFile);
                            foreach (string removedpath in removedpaths)
                            {
                                if (string.IsNullOrEmpty(removedpath))
                                    continue;

                                // The path is quoted as an XPath literal so that quotes inside it
                                // cannot break the "@path=" expression.
                                string xpath = Settings.XPathLiteral(removedpath);

                                XmlNode node = doc.SelectSingleNode("Data/Item[@path=" + xpath + "]");
                                if (node == null)
                                    continue;

                                XmlAttribute attribute = doc.CreateAttribute("exclude");
                                attribute.InnerText = "1";
                                node.Attributes.Append(attribute);
                            }
                            Settings.SaveXml(doc, sQueueFile);
                        }
                    }

                    #region Adding Physical files

                    XmlDocument dXmlExcl = null;
                    XmlDocument dXmLData = null;

                    if (File.Exists(_settings._DalvoniaPaths.DataXMLPath))
                    {
                        dXmLData = new XmlDocument();
                        dXmLData.Load(_settings._DalvoniaPaths.DataXMLPath);
                    }

                    if (File.Exists(_settings._DalvoniaPaths.AutoExcludeXMLPathEx))
                    {
                        dXmlExcl = new XmlDocument();
                        dXmlExcl.Load(_settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                    }

                    // With no filters, neither the data nor the exclusion file is rewritten, and
                    // the queue file is not deleted here; the finally block handles it.
                    if (QueueFilters.Count > 0)
                    {
                        //Merging the filters on the selected backupgroup
                        MergeXmls(ref dXmLData, ref dXmlExcl, QueueFilters);

                        //Saving the result files
                        if (dXmLData != null)
                            Settings.SaveXml(dXmLData, _settings._DalvoniaPaths.DataXMLPath);

                        if (dXmlExcl != null)
                            Settings.SaveXml(dXmlExcl, _settings._DalvoniaPaths.AutoExcludeXMLPathEx);

                        try
                        {
                            //Delete the queue file after loading all the filters
                            File.Delete(sPath2);
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to delete Queue file: " + sPath2, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                        }

                        //Now we try to live update the watcher if it's running.
                        if (_backupManager != null)
                        {
                            Dictionary<string, Dalvonia.Scheduler.ItemType> removeditems = new Dictionary<string, Dalvonia.Scheduler.ItemType>();
                            Dictionary<string, Dalvonia.BackupManager.ItemType> addeditems = new Dictionary<string, Dalvonia.BackupManager.ItemType>();

                            foreach (string item in QueueFilters.Keys)
                            {
                                foreach (GsFilter fil in QueueFilters[item])
                                {
                                    if (fil.enumFilterMode == FilterMode.Excluded)
                                    {
                                        // A path queued twice in one batch is recorded once.
                                        removeditems[fil.sItemPath] = fil.enumItemType == DordeLix.TormeVel.ItemType.File ? Dalvonia.Scheduler.ItemType.TypeFile : Dalvonia.Scheduler.ItemType.TypeFolder;
                                    }
                                    else
                                    {
                                        addeditems[fil.sItemPath] = fil.enumItemType == DordeLix.TormeVel.ItemType.File ? Dalvonia.BackupManager.ItemType.TypeFile : Dalvonia.BackupManager.ItemType.TypeFolder;
                                        // Each include is also written to the policy file as an
                                        // item or itemCS entry. The policy is loaded and saved
                                        // once per item.
                                        AddOnPolicy(fil.sItemPath, fil.enumItemType, fil.bIsColdStorage);
                                    }
                                }
                            }

                            CoreStaticMembers.ologger.LogToFile("Reloading cold storage rules");
                            // Cold storage rules are reloaded after every merge, even when no
                            // items were added or removed.
                            _backupManager.ReloadColdStorageRules();
                            CoreStaticMembers.ologger.LogToFile("Cold storage rules reloaded");

                            bool bBlockRestart = false;
                            // Filters are reloaded before the new items are handed over, so the
                            // engine sees the new includes when it queues them. bBlockRestart
                            // keeps the reload after the watcher restart from running a second
                            // time.
                            if (addeditems.Count > 0)
                            {
                                _backupManager.ReloadFilters();
                                bBlockRestart = true;
                                _backupManager.AddQueueItems(addeditems);
                            }

                            if (removeditems.Count > 0)
                            {
                                _backupManager.RemoveItems(removeditems, false, true);
                            }

                            if (removeditems.Count > 0 || addeditems.Count > 0)
                            {
                                // The watcher restarts whenever anything changed. Filters are
                                // reloaded after the restart only if they were not reloaded above
                                // for added items.
                                _backupManager.RestartWatcher(true);
                                if (!bBlockRestart)
                                {
                                    _backupManager.ReloadFilters();
                                }
                            }
                        }
                    }

                    #endregion Adding Physical files
                } while (File.Exists(sPath));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing added/removed items", JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
            }
            finally
            {
                // In the finally block, deleting the ".tmp" copy comes first. If that delete
                // throws, the original queue file is deleted instead, so a queue that failed
                // partway is dropped rather than retried.
                try
                {
                    File.Delete(sPath + ".tmp");
                }
                catch
                {
                    File.Delete(sPath);
                }
            }
        }

        /// <summary>
        /// This appends the path under Policy/Data/CustomItems. Folders get a trailing backslash.
        /// Any failure, including a missing file or node, is only logged.
        /// </summary>
        private void AddOnPolicy(string path, DordeLix.TormeVel.ItemType type, bool isCold)
        {
            try
            {
                XmlDocument dXm = new XmlDocument();
                dXm.Load(_settings._DalvoniaPaths.PolicyXMLPath);
                XmlNode nCustomItems = dXm.SelectSingleNode("Policy/Data/CustomItems");

                if (type == DordeLix.TormeVel.ItemType.Folder)
                    path = path.AddBS();

                XmlElement element = dXm.CreateElement(isCold ? "itemCS" : "item");
                element.InnerText = path;
                nCustomItems.AppendChild(element);

                Settings.SaveXml(dXm, _settings._DalvoniaPaths.PolicyXMLPath);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed adding path to policy: " + path, ex);
            }
        }

        /// <summary>
        /// This method validates that the path is inside the presumed parent
        /// </summary>
        /// <param name="Path">Path.</param>
        /// <param name="PresumedParent">Presumed Parent</param>
        /// <returns>true if subdir</returns>
        private bool IsParentAdded(string Path, string PresumedParent)
        {
            // This is an ordinal, case-sensitive prefix test over the parent's length. For
            // example, "C:\DataX" counts as inside "C:\Data" unless the parent ends with a
            // backslash.
            if (string.Compare(Path, 0, PresumedParent, 0, PresumedParent.Length, false) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method will remove all files pending to be backedup.
        /// </summary>
        /// <param name="sDirectory">directory path.</param>
        private void RemovePendingFilesInDirectory(string sDirectory, ref Dictionary<string, Dalvonia.Scheduler.ItemType> RemovedFiles)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(sDirectory);
                foreach (DirectoryInfo subdirectory in dir.GetDirectories())
                {
                    try
                    {
                        DirectoryInfo dir2 = subdirectory;

                        //Junction Point
                        if ((subdirectory.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)//if it is a shortcut
                        {
                            //junctions check
                            try
                            {
                                // An inaccessible reparse point is skipped entirely. An accessible
                                // one is followed to its target, so the target path is recorded
                                // instead of the link path.
                                if (JunctionPoint.IsReparsePointAccessible(subdirectory.FullName))
                                {
                                    string path = JunctionPoint.GetTarget(subdirectory.FullName, true);
                                    if (!String.IsNullOrEmpty(path))
                                    {
                                        dir2 = new DirectoryInfo(path);
                                    }
                                }
                                else continue;
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + subdirectory.FullName, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                            }
                        }

                        // Dictionary.Add throws when a junction points to a folder that was
                        // already added. That exception is caught below, so that subtree is
                        // skipped and only logged.
                        RemovedFiles.Add(dir2.FullName, Dalvonia.Scheduler.ItemType.TypeFolder);
                        RemovePendingFilesInDirectory(dir2.FullName, ref RemovedFiles);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + subdirectory.FullName, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
            }
        }

        /// <summary>
        /// For each filter in the QueueFilter list
        /// </summary>
        /// <param name="xDataXml"></param>
        /// <param name="xExcludeXml"></param>
        /// <param name="QueueFilters"></param>
        public static void MergeXmls(ref XmlDocument xDataXml, ref XmlDocument xExcludeXml, Dictionary<string, List<GsFilter>> QueueFilters, bool bCheckCMStates = false)
        {
            Settings _settings = Settings.GetInstance();
            bool bAllowAddFiles = true, bAllowRemoveFiles = true;
            if (bCheckCMStates)
            {
                bAllowAddFiles = _settings._Configurations.EnableAddFiles;
                bAllowRemoveFiles = _settings._Configurations.EnableRemoveFiles;
            }

            foreach (string drive in QueueFilters.Keys)
            {
                List<GsFilter> filters = QueueFilters[drive];
                foreach (GsFilter newfilter in filters)
                {
                    if (string.IsNullOrEmpty(newfilter.sItemPath))
                        continue;

                    // An include blocked by configuration is skipped, because the else-if below
                    // handles only filters that are not includes.
                    if (newfilter.enumFilterMode == FilterMode.Included && bAllowAddFiles)
                    {
                        #region Remove any filter overlapping with this filter

                        //Search for any included filter that is a subset of this filter and remove it
                        bool bContinueAdding = true;

                        if (xDataXml != null)
                        {
                            XmlNodeList _xnlSearchResults = xDataXml.GetElementsByTagName("Item");
                            // The list is walked backwards because nodes are removed from this
                            // live XmlNodeList during the loop.
                            for (int i = _xnlSearchResults.Count - 1; i >= 0; i--)
                            {
                                string itempath = (_xnlSearchResults[i].Attributes["path"].Value);
                                string itemtype = (_xnlSearchResults[i].Attributes["type"].Value);

                                // Stored folders (type "1") get a trailing backslash before
                                // comparison, to match folder filter paths, which LoadFilters also
                                // ends with a backslash.
                                if (itemtype == "1")
                                    itempath = itempath.AppendBS();

                                string isCold = "0";
                                try
                                {
                                    isCold = _xnlSearchResults[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception) { }

                                bool bToBeRemoved = false;

                                // A file matches only an identical path. A folder matches every
                                // stored item whose path starts with the folder path, using an
                                // ordinal case-sensitive compare. For example, the new folder
                                // "C:\A\" replaces "C:\A\b.txt" and "C:\A\B\".
                                if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                    bToBeRemoved = string.Compare(itempath, newfilter.sItemPath, false) == 0;
                                else
                                    bToBeRemoved = string.Compare(itempath, 0, newfilter.sItemPath, 0, newfilter.sItemPath.Length,false) == 0;

                                if (bToBeRemoved && bContinueAdding)
                                {
                                    //Remove the item from the filters
                                    _xnlSearchResults[i].ParentNode.RemoveChild(_xnlSearchResults[i]);

                                    try
                                    {
                                        // When a replaced item was cold storage, its itemCS policy
                                        // entry is removed too, and the policy file is saved after
                                        // each removal.
                                        if (isCold == "1")
                                        {
                                            XmlDocument dXm = new XmlDocument();
                                            if (File.Exists(_settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                dXm.Load(_settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode nCustomItems = dXm.SelectSingleNode("Policy/Data/CustomItems");
                                                if (nCustomItems != null)
                                                {
                                                    XmlNodeList items = nCustomItems.SelectNodes("itemCS");
                                                    for (int z = items.Count - 1; z >= 0; z--)
                                                    {
                                                        XmlNode node = items[z];
                                                        string path = node.InnerText;
                                                        if (string.Compare(path, itempath, false) == 0 && !string.IsNullOrEmpty(path))
                                                        {
                                                            node.ParentNode.RemoveChild(node);
                                                            Settings.SaveXml(dXm, _settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }

                            if (bContinueAdding)
                            {
                                try //Adding the filter to the filters list
                                {
                                    XmlElement newfilterX = xDataXml.CreateElement("Item");
                                    newfilterX.SetAttribute("type", newfilter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                    newfilterX.SetAttribute("path", newfilter.sItemPath);
                                    if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                        newfilterX.SetAttribute("includeSub", "1");

                                    if (newfilter.bIsColdStorage)
                                        newfilterX.SetAttribute("IsColdStorage", "1");

                                    // The new item is appended after any overlapping items are
                                    // removed, so the data list holds one entry that covers the
                                    // subtree.
                                    xDataXml.DocumentElement.AppendChild(newfilterX);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                                }
                            }
                        }
                        else
                        {
                            // With no existing data list, a new one is written containing only
                            // this item, then reloaded so later filters in the batch merge into
                            // it. This path does not set IsColdStorage.
                            XmlDocument dataxml = new XmlDocument();
                            XmlElement data = dataxml.CreateElement("Data");
                            try //Adding the filter to the filters list
                            {
                                XmlElement newfilterX = dataxml.CreateElement("Item");
                                newfilterX.SetAttribute("type", newfilter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                newfilterX.SetAttribute("path", newfilter.sItemPath);
                                if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                    newfilterX.SetAttribute("includeSub", "1");

                                data.AppendChild(newfilterX);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                            }
                            dataxml.AppendChild(data);
                            Settings.SaveXml(dataxml, _settings._DalvoniaPaths.DataXMLPath);
                            xDataXml = new XmlDocument();
                            xDataXml.Load(_settings._DalvoniaPaths.DataXMLPath);
                        }

                        #endregion Remove any filter overlapping with this filter

                        // Including a path also removes any exclusion at or under it, so the new
                        // include is not overridden.
                        if (xExcludeXml != null)
                        {
                            XmlNodeList xnls = xExcludeXml.GetElementsByTagName("Item");
                            for (int i = xnls.Count - 1; i >= 0; i--)
                            {
                                string itempath = (xnls[i].Attributes["path"].Value);
                                string itemtype = (xnls[i].Attributes["type"].Value);

                                if (itemtype == "1")
                                    itempath = itempath.AppendBS();

                                string isCold = "0";
                                try
                                {
                                    isCold = xnls[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception) { }

                                bool bToBeRemoved = false;
                                if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                    bToBeRemoved = string.Compare(itempath, newfilter.sItemPath, false) == 0;
                                else
                                    bToBeRemoved = string.Compare(itempath, 0, newfilter.sItemPath, 0, newfilter.sItemPath.Length,false) == 0;

                                if (bToBeRemoved)
                                {
                                    //Remove the item from the filters
                                    xnls[i].ParentNode.RemoveChild(xnls[i]);

                                    try
                                    {
                                        if (isCold == "1")
                                        {
                                            XmlDocument dXm = new XmlDocument();
                                            if (File.Exists(_settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                dXm.Load(_settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode nCustomItems = dXm.SelectSingleNode("Policy/Data/CustomItems");
                                                if (nCustomItems != null)
                                                {
                                                    XmlNodeList items = nCustomItems.SelectNodes("itemCS");
                                                    for (int z = items.Count - 1; z >= 0; z--)
                                                    {
                                                        XmlNode node = items[z];
                                                        string path = node.InnerText;
                                                        if (string.Compare(path, itempath, false) == 0 && !string.IsNullOrEmpty(path))
                                                        {
                                                            node.ParentNode.RemoveChild(node);
                                                            Settings.SaveXml(dXm, _settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                    }
                    else if (newfilter.enumFilterMode != FilterMode.Included && bAllowRemoveFiles)
                    {
                        if (xExcludeXml != null)
                        {
                            XmlNodeList xnls = xExcludeXml.GetElementsByTagName("Item");
                            bool bAdded = false;
                            for (int i = xnls.Count - 1; i >= 0; i--)
                            {
                                string itempath = (xnls[i].Attributes["path"].Value);
                                string itemtype = (xnls[i].Attributes["type"].Value);

                                if (itemtype == "1")
                                    itempath = itempath.AppendBS();

                                string isCold = "0";
                                try
                                {
                                    isCold = xnls[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception) { }

                                bool bToBeRemoved = false;
                                if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                    bToBeRemoved = string.Compare(itempath, newfilter.sItemPath, false) == 0;
                                else
                                    bToBeRemoved = string.Compare(itempath, 0, newfilter.sItemPath, 0, newfilter.sItemPath.Length,false) == 0;

                                // An existing exclusion under the new exclude is replaced. A
                                // replacement Item is appended for each match, so several matches
                                // add duplicates. bAdded stops one more from being added below.
                                if (bToBeRemoved)
                                {
                                    //Remove the item from the filters
                                    xnls[i].ParentNode.RemoveChild(xnls[i]);

                                    try //Adding the filter to the filters list
                                    {
                                        XmlElement newfilterX = xExcludeXml.CreateElement("Item");
                                        newfilterX.SetAttribute("type", newfilter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                        newfilterX.SetAttribute("path", newfilter.sItemPath);
                                        newfilterX.SetAttribute("exclude", "1");

                                        if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                            newfilterX.SetAttribute("includeSub", "1");

                                        xExcludeXml.DocumentElement.AppendChild(newfilterX);
                                        bAdded = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                                    }

                                    try
                                    {
                                        if (isCold == "1")
                                        {
                                            XmlDocument dXm = new XmlDocument();
                                            if (File.Exists(_settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                dXm.Load(_settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode nCustomItems = dXm.SelectSingleNode("Policy/Data/CustomItems");
                                                if (nCustomItems != null)
                                                {
                                                    XmlNodeList items = nCustomItems.SelectNodes("itemCS");
                                                    for (int z = items.Count - 1; z >= 0; z--)
                                                    {
                                                        XmlNode node = items[z];
                                                        string path = node.InnerText;
                                                        if (string.Compare(path, itempath, false) == 0 && !string.IsNullOrEmpty(path))
                                                        {
                                                            node.ParentNode.RemoveChild(node);
                                                            Settings.SaveXml(dXm, _settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }

                            // If nothing was replaced, the exclusion is appended once.
                            if (!bAdded)
                            {
                                try //Adding the filter to the filters list
                                {
                                    XmlElement newfilterX = xExcludeXml.CreateElement("Item");
                                    newfilterX.SetAttribute("type", newfilter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                    newfilterX.SetAttribute("path", newfilter.sItemPath);
                                    newfilterX.SetAttribute("exclude", "1");

                                    if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                        newfilterX.SetAttribute("includeSub", "1");

                                    xExcludeXml.DocumentElement.AppendChild(newfilterX);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                                }
                            }
                        }
                        else
                        {
                            // With no exclusion file, one is created holding this item, then
                            // reloaded so later filters in the batch can merge into it.
                            XmlDocument excludexml = new XmlDocument();
                            XmlElement exclude = excludexml.CreateElement("Data");
                            try //Adding the filter to the filters list
                            {
                                XmlElement newfilterX = excludexml.CreateElement("Item");
                                newfilterX.SetAttribute("type", newfilter.enumItemType == DordeLix.TormeVel.ItemType.File ? "0" : "1");
                                newfilterX.SetAttribute("path", newfilter.sItemPath);
                                newfilterX.SetAttribute("exclude", "1");

                                if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                                    newfilterX.SetAttribute("includeSub", "1");

                                exclude.AppendChild(newfilterX);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                            }
                            excludexml.AppendChild(exclude);
                            Settings.SaveXml(excludexml, _settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                            xExcludeXml = new XmlDocument();
                            xExcludeXml.Load(_settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                        }

                        // Excluding a path also removes included items at or under it from the
                        // data list, along with their cold storage policy entries.
                        if (xDataXml != null)
                        {
                            XmlNodeList xnls = xDataXml.GetElementsByTagName("Item");
                            for (int i = xnls.Count - 1; i >= 0; i--)
                            {
                                string itempath = (xnls[i].Attributes["path"].Value);
                                string itemtype = (xnls[i].Attributes["type"].Value);

                                if (itemtype == "1")
                                    itempath = itempath.AppendBS();

                                string isCold = "0";
                                try
                                {
                                    isCold = xnls[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception) { }

                                bool bToBeRemoved = false;
                                if (newfilter.enumItemType == DordeLix.TormeVel.ItemType.File)
                                    bToBeRemoved = string.Compare(itempath, newfilter.sItemPath, false) == 0;
                                else
                                    bToBeRemoved = string.Compare(itempath, 0, newfilter.sItemPath, 0, newfilter.sItemPath.Length,false) == 0;

                                if (bToBeRemoved)
                                {
                                    //Remove the item from the filters
                                    xnls[i].ParentNode.RemoveChild(xnls[i]);

                                    try
                                    {
                                        if (isCold == "1")
                                        {
                                            XmlDocument dXm = new XmlDocument();
                                            if (File.Exists(_settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                dXm.Load(_settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode nCustomItems = dXm.SelectSingleNode("Policy/Data/CustomItems");
                                                if (nCustomItems != null)
                                                {
                                                    XmlNodeList items = nCustomItems.SelectNodes("itemCS");
                                                    for (int z = items.Count - 1; z >= 0; z--)
                                                    {
                                                        XmlNode node = items[z];
                                                        string path = node.InnerText;
                                                        if (string.Compare(path, itempath, false) == 0 && !string.IsNullOrEmpty(path))
                                                        {
                                                            node.ParentNode.RemoveChild(node);
                                                            Settings.SaveXml(dXm, _settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method adds a single filter to the list of queued filters.
        /// </summary>
        /// <param name="Filter">New added filter</param>
        /// <param name="DicFilters">Queued filters list</param>
        public static void AddSingleFilter(GsFilter Filter, ref Dictionary<string, List<GsFilter>> DicFilters)
        {
            string sDrive = string.Empty;
            try
            {
                // Filters are grouped by path root. If the root cannot be resolved, the filter is
                // dropped and the failure logged. An empty root is also dropped, silently.
                sDrive = Platform.sGetPathRoot(Filter.sItemPath);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get root directory for item: " + Filter.sItemPath, JalteTra.LogActionStatus.StatusFailure, JalteTra.LogActionType.TypeBackup);
                return;
            }

            if (sDrive != string.Empty)
            {
                string sDrv = sDrive;
                lock (DicFilters)
                {
                    if (DicFilters.ContainsKey(sDrv))
                    {
                        DicFilters[sDrv].Add(Filter);
                    }
                    else
                    {
                        List<GsFilter> _lDriveFilters = new List<GsFilter>();
                        _lDriveFilters.Add(Filter);

                        // This nested lock on the same object is re-entrant and always finds the
                        // key missing, so the list created above is the one added.
                        lock (DicFilters)
                        {
                            if (DicFilters.ContainsKey(sDrv))
                                DicFilters[sDrv].Add(Filter);
                            else
                                DicFilters.Add(sDrv, _lDriveFilters);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads QueueXml and returns filter lists
        /// </summary>
        /// <param name="sXmLFilePath">Queue File</param>
        /// <param name="filtersList">Dictionary of Filter</param>
        /// <returns>True after loading</returns>
        public static bool LoadFilters(string sXmLFilePath, ref Dictionary<string, List<GsFilter>> filtersList)
        {
            try
            {
                // -99 marks that no SizeMask or MDateMask was given. Per-item sizemask and
                // mdatemask attributes override these document-level values.
                long lMDateMask = -99;
                long lSizeMask = -99;

                string m_sBackupGroupName = string.Empty;

                //Create an XmlDocument object to parse the filters
                XmlDocument _xmlFilter = new XmlDocument();
                try
                {
                    _xmlFilter.Load(sXmLFilePath);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + e.Message, JalteTra.LogActionStatus.StatusSuccess, JalteTra.LogActionType.TypeNone);
                    return false;
                }

                XmlNode _xmlNodeBckpGrpName = _xmlFilter.GetElementsByTagName("BackupFolderName").Item(0);
                if (_xmlNodeBckpGrpName != null) m_sBackupGroupName = _xmlNodeBckpGrpName.InnerText; else m_sBackupGroupName = string.Empty;

                XmlNode _xmlNodeSizeMask = _xmlFilter.GetElementsByTagName("SizeMask").Item(0);
                if (_xmlNodeSizeMask != null)
                {
                    lSizeMask = Convert.ToInt64(_xmlNodeSizeMask.InnerText);
                }
                else
                {
                    lSizeMask = -99;
                }

                XmlNode _xmlNodeMDateMask = _xmlFilter.GetElementsByTagName("MDateMask").Item(0);
                if (_xmlNodeMDateMask != null)
                {
                    lMDateMask = Convert.ToInt64(_xmlNodeMDateMask.InnerText);
                }
                else
                {
                    lMDateMask = -99;
                }

                XmlNodeList _xmlNodeListItems = _xmlFilter.GetElementsByTagName("Item");

                bool bContainsManualExclude = false;

                foreach (XmlNode _xmlSingleFilter in _xmlNodeListItems)
                {
                    bContainsManualExclude = false;
                    GsFilter _newGSFilter = new GsFilter();
                    _newGSFilter.sItemPath = _xmlSingleFilter.Attributes["path"].Value;

                    XmlAttribute _xmlIncludeSubAttribute = _xmlSingleFilter.Attributes["includeSub"];
                    if (_xmlIncludeSubAttribute != null)
                        _newGSFilter.bIncludeSub = (Convert.ToInt32(_xmlIncludeSubAttribute.Value) == 1 ? true : false);
                    else
                        _newGSFilter.bIncludeSub = false;

                    XmlAttribute _xmlExcludeAttribute = _xmlSingleFilter.Attributes["exclude"];
                    if (_xmlExcludeAttribute != null)
                    {
                        if (Convert.ToInt32(_xmlExcludeAttribute.Value) == 1)
                        {
                            _newGSFilter.enumFilterMode = FilterMode.Excluded;
                            _newGSFilter.bManualExclude = true;
                            bContainsManualExclude = true;
                        }
                        else
                            _newGSFilter.enumFilterMode = FilterMode.Included;
                    }
                    else
                    {
                        _newGSFilter.enumFilterMode = FilterMode.Included;
                    }

                    // The "type" attribute is cast straight to ItemType. A missing path or type
                    // attribute, or text that is not a number, throws, and the whole load then
                    // returns false.
                    _newGSFilter.enumItemType = (DordeLix.TormeVel.ItemType)(Convert.ToInt32(_xmlSingleFilter.Attributes["type"].Value));

                    if (_newGSFilter.enumItemType == DordeLix.TormeVel.ItemType.Folder)
                    {
                        _newGSFilter.sItemPath = _newGSFilter.sItemPath.AppendBS();
                    }

                    XmlAttribute _xmlMaskType = _xmlSingleFilter.Attributes["masktype"];
                    if (_xmlMaskType != null)
                        _newGSFilter.nMaskType = Convert.ToInt32(_xmlMaskType.Value);
                    else
                        _newGSFilter.nMaskType = 0;

                    XmlAttribute _xmlMask = _xmlSingleFilter.Attributes["mask"];
                    if (_xmlMask != null)
                    {
                        string[] masksplit = _xmlMask.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        _newGSFilter.sMasks = new List<string>(masksplit);
                    }
                    else
                        _newGSFilter.sMasks = new List<string>();

                    XmlAttribute _xmlFilterSizeMask = _xmlSingleFilter.Attributes["sizemask"];
                    if (_xmlFilterSizeMask != null)
                        _newGSFilter.lSizeMask = Convert.ToInt64(_xmlFilterSizeMask.Value);
                    else
                    {
                        _newGSFilter.lSizeMask = lSizeMask;
                    }

                    XmlAttribute _xmlFilterMDateMask = _xmlSingleFilter.Attributes["mdatemask"];
                    if (_xmlFilterMDateMask != null)
                        _newGSFilter.lMDateMask = Convert.ToInt64(_xmlFilterMDateMask.Value);
                    else
                    {
                        _newGSFilter.lMDateMask = lMDateMask;
                    }

                    //SkipWatch
                    XmlAttribute _xmlFilterSkipWatch = _xmlSingleFilter.Attributes["skipwatch"];
                    if (_xmlFilterSkipWatch != null)
                        _newGSFilter.bSkipWatch = (Convert.ToInt32(_xmlFilterSkipWatch.Value) == 1 ? true : false);
                    else
                    {
                        _newGSFilter.bSkipWatch = false;
                    }

                    // The queue file uses the attribute name "ColdStorage", while the data list
                    // uses "IsColdStorage".
                    XmlAttribute _xmlIsCold = _xmlSingleFilter.Attributes["ColdStorage"];
                    if (_xmlIsCold != null)
                        _newGSFilter.bIsColdStorage = (Convert.ToInt32(_xmlIsCold.Value) == 1 ? true : false);
                    else
                        _newGSFilter.bIsColdStorage = false;

                    // A mask type of 2 with masks on a non-excluded item is split into two
                    // filters. The original becomes a manual exclude that keeps the masks, and a
                    // copy without masks is added as an include.
                    if (_newGSFilter.nMaskType == 2 && (_newGSFilter.sMasks.Count > 0)
                        && !bContainsManualExclude)
                    {
                        GsFilter _newInclude = new GsFilter();
                        _newInclude.bIncludeSub = _newGSFilter.bIncludeSub;
                        _newInclude.bManualExclude = _newGSFilter.bManualExclude;
                        _newInclude.enumFilterMode = _newGSFilter.enumFilterMode;
                        _newInclude.enumItemType = _newGSFilter.enumItemType;
                        _newInclude.nMaskType = _newGSFilter.nMaskType;
                        _newInclude.sMasks = _newGSFilter.sMasks;
                        _newInclude.sItemPath = _newGSFilter.sItemPath;
                        _newInclude.lSizeMask = _newGSFilter.lSizeMask;
                        _newInclude.lMDateMask = _newGSFilter.lMDateMask;

                        _newGSFilter.enumFilterMode = FilterMode.Excluded;
                        _newGSFilter.bManualExclude = true;
                        _newInclude.sMasks = new List<string>();
                        _newInclude.enumFilterMode = FilterMode.Included;
                        AddSingleFilter(_newInclude, ref filtersList);
                    }

                    AddSingleFilter(_newGSFilter, ref filtersList);
                }

                // The filters for each drive are sorted by DepthComparer after loading. The merge
                // later walks them in this order.
                vSortFiltersList(ref filtersList);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + ex.Message, JalteTra.LogActionStatus.StatusSuccess, JalteTra.LogActionType.TypeNone);
                return false;
            }
        }

        /// <summary>
        /// Sorts filters according to its depth.
        /// </summary>
        /// <param name="DicFilters"></param>
        public static void vSortFiltersList(ref Dictionary<string, List<GsFilter>> DicFilters)
        {
            lock (DicFilters)
            {
                foreach (List<GsFilter> Filters in DicFilters.Values)
                {
                    Filters.Sort(new DepthComparer());
                }
            }
        }

        #endregion Methods

        #region Delegates

        public delegate void NonAllowedDriveNotificationDelegate();

        #endregion Delegates
    }
}
