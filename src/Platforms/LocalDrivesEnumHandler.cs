using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Platforms
{
    /// <summary>
    /// Keeps the list of local drives (fixed, ready, not on USB) that decides whether a path is
    /// on a local drive.
    /// </summary>
    public static class LocalDrivesEnumHandler
    {
        private static List<DriveInfo> lstLocalDrives;

        public static IEnumerable<DriveInfo> LocalDrivesList
        {
            get
            {
                if (lstLocalDrives == null)
                    LoadLocalDrivesList(false);
                return lstLocalDrives;
            }
        }

        /// <summary>
        /// Reads the local drives again, now or (bInBackground) on a pool thread.
        /// </summary>
        public static void LoadLocalDrivesList(bool bInBackground)
        {
            if (bInBackground)
            {
                ThreadPool.QueueUserWorkItem(delegate { LoadLocalDrivesList(false); });
                return;
            }
            lstLocalDrives = LocalDrivesDetection.GetLocalDrives();
        }

        /// <summary>
        /// True when the drive ("C:", "C:\" or a mount point) is one of the local drives; letter
        /// case is ignored.
        /// </summary>
        public static bool IsDriveLocal(string sDrive)
        {
            string sName = sDrive.TrimEnd('\\', '/');
            foreach (DriveInfo oDrive in LocalDrivesList)
            {
                if (string.Compare(oDrive.Name.TrimEnd('\\', '/'), sName, true) == 0)
                    return true;
            }
            return false;
        }
    }
}
