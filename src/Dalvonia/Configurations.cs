using System;

namespace Dalvonia
{
    /// <summary>
    /// The program's running configuration (Settings._Configurations). Settings.LoadConfigXML fills
    /// it from Config.xml, the Features defaults or the server Settings XML, and SaveConfig writes it
    /// back to Config.xml.
    /// </summary>
    public class Configurations
    {
        public enum UpdateLevel
        {
            Regular = 0
        }

        /// <summary>
        /// Regular (0) is the only defined level, so this field starts at 0 and, unless cast, stays
        /// there.
        /// </summary>
        public UpdateLevel updateLevel = UpdateLevel.Regular;

        // Switches
        public bool AllowAllWifi = true;
        /// <summary>
        /// Every switch from here on starts false until a load sets it; only AllowAllWifi starts
        /// true.
        /// </summary>
        public bool AllowBackupMarkers;
        public bool AllowBatteryMode;
        public bool AllowHiddenFiles;
        public bool Compression;
        public bool EnableAddFiles;
        public bool EnableAppExit;
        public bool EnableAutoExclude;
        public bool EnableBackupInterval;
        public bool EnableColdStorage;
        public bool EnableContextMenu;
        public bool EnableHybridFilters;
        public bool EnableLog;
        public bool EnableMultiThreadedUpload;
        public bool EnablePassCode;
        public bool EnablePause;
        public bool EnableRAWProcessing;
        public bool EnableRemoveFiles;
        public bool EnableRunBackupNow;
        public bool EnableSSL;
        public bool EnableSharing;
        public bool EnableStream;
        public bool EnableTimedThrottling;
        public bool EnableUninstall;
        public bool EnbaleHybridBackup;
        public bool Gamemode;
        public bool IsColdSmartSelection;
        public bool IsOldVersion;
        public bool IsThrottleEnabledNow;
        public bool LimitHybridBackupSize;
        public bool ShowBackgroundRunInfoBalloon;
        public bool ShowCESNotification;
        public bool ShowExitMessage;
        public bool ShowHiddenFiles;
        public bool ShowNoConfigToast;
        public bool ThrottleEnabled;

        // Numbers: intervals and schedule times are in minutes, AllowedConnectionsTypes is the
        // ConnectionsType bit mask (LAN | WiFi | 3G = 7).
        public int AllowedConnectionsTypes = 7;
        /// <summary>
        /// Numbers without an initializer start at 0. Only AllowedConnectionsTypes starts with all
        /// three connection bits set.
        /// </summary>
        public int BackupInterval;
        public int BlockLevelInterval;
        public int DelayStartMinutes;
        public int FullScanInterval;
        public int HybridSizeinGB;
        public int ScheduleDays;
        public int ScheduleEndTime;
        public int ScheduleStartTime;
        public int StorageType;
        public int ThrottleEndTime;
        public int ThrottleSpeedBytes;
        public int ThrottleStartTime;
        public ulong nUploadSpeedMax;
        public ulong thumbSizeBytes;

        // Texts
        public string BlockLevelExt = string.Empty;
        /// <summary>
        /// Texts start empty rather than null, so string methods can be called on them before
        /// anything is loaded.
        /// </summary>
        public string CacheFolder = string.Empty;
        public string ExceptionsLogServiceURL = string.Empty;
        public string ForceCompressFiles = string.Empty;
        public string ForcedVssExt = string.Empty;
        public string HybridBackupFolder = string.Empty;
        public string LinkSourceID = string.Empty;
        public string MandatoryUpdateVersionNumber = string.Empty;
        public string NonCompArchives = string.Empty;
        public string NonCompAudio = string.Empty;
        public string NonCompDocuments = string.Empty;
        public string NonCompImages = string.Empty;
        public string NonCompVideo = string.Empty;
        public string OnlineServiceURL = string.Empty;
        public string PassCode = string.Empty;
        public string TempServiceURL = string.Empty;
        public string WifiSafelist = string.Empty;

        // Times (UTC)
        public DateTime LastFailedClientAccess = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue marks a time not yet recorded, so any real timestamp compares as
        /// later.
        /// </summary>
        public DateTime LastForcedLogsSent = DateTime.MinValue;
        public DateTime LastForcedSSL = DateTime.MinValue;
        public DateTime LastOldVersionFlagReceived = DateTime.MinValue;
        public DateTime LastSuccessScan = DateTime.MinValue;
        public DateTime LastTrialExpiredPopupShown = DateTime.MinValue;
        public DateTime LastUpdateCheck = DateTime.MinValue;
    }
}
