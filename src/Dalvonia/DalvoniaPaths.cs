namespace Dalvonia
{
    /// <summary>
    /// The program's files and folders (Settings._DalvoniaPaths). Settings.LoadFeaturesXML builds them
    /// under the job folder (&lt;ApplicationData&gt;/&lt;DataCompanyName&gt;/&lt;DataProductName&gt;/Jobs/&lt;PathsGUID&gt;/)
    /// and beside the exe (RootDirectory); folder values end with a separator.
    /// </summary>
    public class DalvoniaPaths
    {
        /// <summary>
        /// All fields start null until Settings.LoadFeaturesXML fills them. File.Exists(null)
        /// returns false rather than throwing, so an unset path reads as a missing file.
        /// </summary>
        public string ArchiveConfigFile;
        public string ArchiveTempPath;
        public string AutoExcludeXMLPath;
        /// <summary>
        /// The queue merge loads and rewrites this file, not AutoExcludeXMLPath, when it records
        /// exclusions.
        /// </summary>
        public string AutoExcludeXMLPathEx;
        public string BackupCacheDirectory;
        public string BackupRunSettingXMLFilePath;
        public string BackupStatusReportsPath;
        public string CESConfigPath;
        public string CESSignTemp;
        public string CESTempFolder;
        public string CSRestoreJobPath;
        public string ConfigPath;
        public string DBPath;
        public string DalvoniaErrorManagment;
        public string DalvoniaLauncherPath;
        public string DataFolderPath;
        public string DataSelectionFreePath;
        public string DataSelectionPath;
        public string DataXMLPath;
        public string DeDupTempFolderPath;
        public string DriveGUIDFileName;
        public string DrivesInfoFilePath;
        /// <summary>
        /// When this file is missing, getSmartSelectionXmlPath returns an empty string instead of
        /// this path.
        /// </summary>
        public string Editable_SmartSelectionXMLPath;
        public string FailedESDBPath;
        public string FiltersPath;
        public string FoldersTempFolderPath;
        public string ForceSSLMarker;
        public string HybridConfigFile;
        public string HybridDBPath;
        public string HybridFiltersPath;
        public string InvisibleClientDataSelectionPath;
        public string InvisibleClientFiltersPath;
        public string InvisibleClientSettingsPath;
        /// <summary>
        /// DataQueueHandler builds Queue.xml, Queue.xml.tmp and QueueGUI.xml directly in this
        /// folder.
        /// </summary>
        public string JobFolder;
        public string LastCrashDate;
        public string LogsFolder;
        /// <summary>
        /// IshasPolicy reads this secure file. It falls back to TempCredentialsPath only when this
        /// file does not exist.
        /// </summary>
        public string MachineInfoPath;
        public string NetworkInfoPath;
        public string OldMachineGUIDRef;
        public string OnlinePurgeTemp;
        public string OnlineTempPath;
        public string OvelayStateXMLPath;
        /// <summary>
        /// The queue handler appends item and itemCS entries under Policy/Data/CustomItems in this
        /// file, and removes itemCS entries from it.
        /// </summary>
        public string PolicyXMLPath;
        public string RAWImagesCach;
        public string RSyncBlocksTemp;
        public string RSyncExecPath;
        public string RSyncTempFolder;
        public string RemoteRestoreInfoPath;
        public string RenameAutoExclude;
        public string RootDirectory;
        public string RulesXMLPath;
        public string SmartSelectionXMLPath;
        public string TempCredentialsPath;
        public string ThumbsCacheFolderPath;
        public string UserInfoPath;
        public string VSSCache;
        public string dcRawExePath;
        public string xDeltaBlocksTemp;
        public string xDeltaExecPath;
        public string xDeltaTempFolder;

        /// <summary>
        /// The job's AutoExclude.xml, under the name BackupManager reads it by.
        /// </summary>
        public string AutoExcludeXMLFilePath
        {
            // This is a read-only alias, so set AutoExcludeXMLPath to change it.
            get
            {
                return AutoExcludeXMLPath;
            }
        }
    }
}
