using System;
using System.Collections.Generic;

namespace Dalvonia
{
    /// <summary>
    /// Account, machine and transfer settings (Settings._OnlineSettings). Settings.LoadOnlineSettings
    /// fills the transfer part from the Features table, LoadUserInfo/SaveUserInfo keep the account
    /// part in UserInfo.xml, and the online requests send it to the server.
    /// </summary>
    public class OnlineSettings
    {
        /// <summary>
        /// The account's plan as the server numbers it; 0 is the free plan.
        /// </summary>
        public enum PlanType
        {
            Free = 0
        }

        public PlanType planType = PlanType.Free;

        // Account and machine
        public string Email = string.Empty;
        public string Password = string.Empty;
        public string MachineGUID = string.Empty;
        public string MachineName = string.Empty;
        public string SystemAccount = string.Empty;
        public string ServerURL = string.Empty;
        public string SignupServerURL = string.Empty;
        public string ClientName = string.Empty;
        // null means the backup is not encrypted with a custom password
        public string EncryptionPassword = null;
        public string HashedEncryptionPassword = null;

        public bool AllowCustomEncryption;
        public bool AllowNonLocalDrivesBackup;
        public bool IsAdmin;
        public bool IsColdStorageShown;
        public bool IsFreeAccount;
        public bool IsIntelligentArchive;
        public bool IsNeedUserInfo;
        public bool IsOCREnabled;
        public bool IsPremiumAccount;
        public bool IsTrial;
        public DateTime registrationEndDate = DateTime.MaxValue;

        // Quotas, in bytes
        public ulong TotalColdStorageAccount;
        public ulong TotalColdStorageMachine;
        public ulong TotalColdStorageUser;
        public ulong TotalSpaceAccount;
        public ulong TotalSpaceMachine;
        public ulong TotalSpaceUser;
        public ulong UsedColdStorageAccount;
        public ulong UsedColdStorageMachine;
        public ulong UsedColdStorageUser;
        public ulong UsedSpaceAccount;
        public ulong UsedSpaceMachine;
        public ulong UsedSpaceUser;

        // Transfer settings sent with every online call
        public int BufferSize;
        public long ChunkSize;
        public int LogLevel;
        public bool LogEnabled;
        public string LogPath = string.Empty;
        public string LongPathFolder = string.Empty;
        public int MaxDownloadedFilesPerGroup;
        public long MaxDownloadFileSize;
        public int MaxNameLength;
        public long MaxSpeed;
        public int MaxTransfer;
        public int MaxUploadedFilesPerGroup;
        public long MaxUploadFileSize;
        public string MergeFolder = string.Empty;
        public int MinUpdateRate;
        public string TempDir = string.Empty;
        public bool Throttle;

        /// <summary>
        /// Speed caps forced by the service: used bytes at which a cap starts, mapped to the cap in
        /// bytes per second, largest threshold first.
        /// </summary>
        public SortedDictionary<ulong, ulong> ForcedCaps = new SortedDictionary<ulong, ulong>(new DescendCompare());

        /// <summary>
        /// Extensions of the files sent for OCR, in the lower-case ".ext" form the scanner compares.
        /// </summary>
        public List<string> OCRExtensions = new List<string>() { ".pdf", ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp" };

        /// <summary>
        /// OCR rules apply only to an intelligent-archive client whose account has OCR.
        /// </summary>
        public bool IntelligentAndOCR()
        {
            return IsIntelligentArchive && IsOCREnabled;
        }

        /// <summary>
        /// The cap of the largest threshold the account's used space has reached, or 0 (no cap).
        /// </summary>
        public ulong GetForcedCapSpeedinBytes()
        {
            lock (ForcedCaps)
            {
                foreach (KeyValuePair<ulong, ulong> kvpCap in ForcedCaps)
                {
                    if (UsedSpaceAccount >= kvpCap.Key)
                        return kvpCap.Value;
                }
            }
            return 0;
        }
    }
}
