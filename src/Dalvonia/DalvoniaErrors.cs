using System;

namespace Dalvonia
{
    /// <summary>
    /// When each account or backup error was last shown, kept in BackupErrors.xml
    /// (Settings.LoadErrorsXML / SaveDalvoniaErrors); MinValue means never.
    /// </summary>
    public class DalvoniaErrors
    {
        /// <summary>
        /// Each field starts at MinValue. Subtracting that from DateTime.Now gives a span of over
        /// 2,000 years, so any elapsed-time test passes for an error that was never shown.
        /// </summary>
        public DateTime LastAccountExpired = DateTime.MinValue;
        public DateTime LastAccountQuotaExceeded = DateTime.MinValue;
        public DateTime LastAccountSuspended = DateTime.MinValue;
        public DateTime LastBackupDisabledError = DateTime.MinValue;
        public DateTime LastCESDiskFull = DateTime.MinValue;
        public DateTime LastColdStorageExceeded = DateTime.MinValue;
        public DateTime LastInvalidPassword = DateTime.MinValue;
        public DateTime LastInvalidUsername = DateTime.MinValue;
        public DateTime LastLowSpaceColdError = DateTime.MinValue;
        public DateTime LastLowSpaceInstantError = DateTime.MinValue;
        public DateTime LastMachineArchived = DateTime.MinValue;
        public DateTime LastMachineDeleted = DateTime.MinValue;
        public DateTime LastMachineSuspended = DateTime.MinValue;
        public DateTime LastServerAuthCheck = DateTime.MinValue;
        public DateTime LastUserQuotaExceeded = DateTime.MinValue;
        public DateTime LastUserSuspended = DateTime.MinValue;
    }
}
