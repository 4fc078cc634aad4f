using System;

namespace OnlineHandlerBase
{
    /// <summary>
    /// The machine and plan state the server sends in its reply headers. MachineStatus is a set
    /// of bits: 1 = the machine is paused, 2 = the machine must update, 4 = its policy changed.
    /// </summary>
    public struct MachineStatusInfo
    {
        /// <summary>
        /// Each flag is a single bit, so several can be set at once. A status of 5 means paused
        /// with a policy change, and 6 means update with a policy change.
        /// </summary>
        private const int nPausedBit = 1;
        private const int nUpdateBit = 2;
        private const int nPolicyUpdateBit = 4;

        public int ClosetSize;
        public int MaxVersionsStored;
        public DateTime UpdateTime;
        public DateTime StorageUpdateTime;
        public int DaysToCommit;
        public int DaysToDelete;
        public int MachineStatus;
        public string AccountTypeName;
        public string PlanTypeName;
        public int PlanTypeID;
        public int ExpirationDateInDays;
        public int ExpirationPeriodInDays;
        public int LicensedStorageInGB;
        public double FileVersionsSizeRatio;
        public int EncryptionType;
        public int CompressionType;
        public int FileTransferremnant;

        /// <summary>
        /// Being a struct, copies are independent. default(MachineStatusInfo) has status 0, meaning
        /// no flag is set, and null names.
        /// </summary>
        public MachineStatusInfo(int nClosetSize, int nMaxVersionsStored, DateTime dtUpdateTime, DateTime dtStorageUpdateTime,
            int nDaysToCommit, int nDaysToDelete, int nMachineStatus, string sAccountTypeName, string sPlanTypeName, int nPlanTypeID,
            int nExpirationDateInDays, int nExpirationPeriodInDays, int nLicensedStorageInGB, double dFileVersionsSizeRatio,
            int nEncryptionType, int nCompressionType, int nFileTransferremnant)
        {
            ClosetSize = nClosetSize;
            MaxVersionsStored = nMaxVersionsStored;
            UpdateTime = dtUpdateTime;
            StorageUpdateTime = dtStorageUpdateTime;
            DaysToCommit = nDaysToCommit;
            DaysToDelete = nDaysToDelete;
            MachineStatus = nMachineStatus;
            AccountTypeName = sAccountTypeName;
            PlanTypeName = sPlanTypeName;
            PlanTypeID = nPlanTypeID;
            ExpirationDateInDays = nExpirationDateInDays;
            ExpirationPeriodInDays = nExpirationPeriodInDays;
            LicensedStorageInGB = nLicensedStorageInGB;
            FileVersionsSizeRatio = dFileVersionsSizeRatio;
            EncryptionType = nEncryptionType;
            CompressionType = nCompressionType;
            FileTransferremnant = nFileTransferremnant;
        }

        /// <summary>
        /// Each property tests only its own bit and ignores any other bits set in MachineStatus.
        /// </summary>
        public bool IsMachinePaused
        {
            get { return (MachineStatus & nPausedBit) != 0; }
        }

        public bool IsMachineUpdate
        {
            get { return (MachineStatus & nUpdateBit) != 0; }
        }

        public bool IspolicyUpdate
        {
            get { return (MachineStatus & nPolicyUpdateBit) != 0; }
        }
    }
}
