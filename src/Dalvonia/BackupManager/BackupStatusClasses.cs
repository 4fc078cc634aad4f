using JalteTra;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    #region BackupItem Class Definition
    /// <summary>
    /// A file or directory seen during a backup run, with its status.
    /// </summary>
    [Serializable]
    public class BackupItem
    {


        public System.IO.FileSystemInfo fsiFile;
        public BackupItemStatus enumFileStatus;
        public BackupItem()
        {

        }
        public BackupItem(System.IO.FileSystemInfo _fsiFile, BackupItemStatus _enumFileStatus)
        {
            fsiFile = _fsiFile;
            enumFileStatus = _enumFileStatus;
        }
    }
    #endregion
    #region 
    /// <summary>
    /// An item left out of a backup, together with the reason it is pending.
    /// </summary>
    public class SkippedItems
    {
        public BackupItem Item;
        public PendingReason Reason;
        public SkippedItems()
        {
        }
        public SkippedItems(BackupItem item, PendingReason reason)
        {
            Item = item;
            Reason = reason;
        }
    }
    #endregion
    #region PendingViewItem Class Definition
    /// <summary>
    /// One row shown in the pending view: the stored path and its reason.
    /// </summary>
    public class PendingViewItem
    {
        public string Path;
        public PendingReason pendingReason;
        public PendingViewItem(string path, PendingReason reason)
        {
            Path = path;
            pendingReason = reason;
        }
    }
    #endregion
}
