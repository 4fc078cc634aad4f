/*
 * Declares shared platform types: a drive-detection event delegate and enums for archive kinds and
 * drive categories.
 */
using System;
using System.Security;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.Remoting;
using System.Windows.Forms;
namespace Platforms
{
    public delegate void DriveDetectorEventHandler(Object sender, DriveDetectorEventArgs e);

    public enum UploadArchiveType
    {
        BackupArchive,
        Logs,
        /// <summary>
        /// Backup equals BackupArchive (0), LogsArchive equals Logs (1).
        /// </summary>
        Backup = BackupArchive, LogsArchive = Logs, UpATSystem = 2
    };

    public enum DalvoniaDriveTypes
    {
        Local = 0,
        Removable = 1,
        Network = 2
    }


}
