using JalteTra;
using System;
using System.IO;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// contains all settings for the app use, these are available in memory
    /// </summary>
    public partial class GlobalSettings
    {
        private string sAppDataRootPath;
        private string sTempFolderPath;
        private LogSettings ologSettings;
        private int nPortNumber;

        private string sErrorMessage;
        private string sSettingsFilePath;

        private string sDataXMLFilePath;

        private string sRuleXMLFilePath;

        private string sAutoExcludeXMLFilePath;

        private string sPolicyXMLFilePath;

        private string sSmartSelectionsFilePath;
        private string sBackupCacheFolderPath;
        private string sThumbnailsCacheFolder;
        private string sOnlinePurgeFolderPath;
        private string sDeDupTempFolderPath;
        private string sFoldersTempFolderPath;
        private string sDataBasePath;
        private int nNumberofCPUCores;
        /// <summary>
        /// Only nLoadGlobalSettings and the CPUMode setter write this; loading always resets it to
        /// SmartMode.
        /// </summary>
        private eunmCPUMode _CPUMode;
        private bool _userForceCPUMode;
        public string AppDataRootPath
        {
            get { return sAppDataRootPath; }
        }

        /// <summary>
        /// obselete
        /// </summary>
        public string TempFolderPath
        {
            get { return sTempFolderPath; }
        }
        /// <summary>
        /// log settings object
        /// </summary>
        public LogSettings logSettings
        {
            get { return ologSettings; }
            set { ologSettings = value; }
        }
        /// <summary>
        /// obselete
        /// </summary>
        public int PortNumber
        {
            get { return nPortNumber; }
            set { nPortNumber = value; }
        }
        /// <summary>
        /// the override error message.. when one occures in a core class in development phase, store it here as debug message
        /// </summary>
        public string ErrorMessage
        {
            get { return sErrorMessage; }
            set { sErrorMessage = value; }
        }

        /// <summary>
        /// absolute physical path of settings xml if exists. backupsettings.xml
        /// </summary>
        public string SettingsFilePath
        {
            get { return sSettingsFilePath; }
            set { sSettingsFilePath = value; }
        }

        /// <summary>
        /// absolute physical path of data.xml if exists. this file contains the list of saved datasources
        /// </summary>
        public string DataXMLFilePath
        {
            get { return sDataXMLFilePath; }
        }

        /// <summary>
        /// absolute physical of rules.xml  this file contains the list of saved and online rules.
        /// </summary>
        public string RulesXMLFilePath
        {
            get { return sRuleXMLFilePath; }
        }

        public string AutoExcludeXMLFilePath
        {
            get { return sAutoExcludeXMLFilePath; }
        }
        /// <summary>
        /// absoluye path of the policy.xml file. contans soft policy set by the master comp
        /// </summary>
        public string PolicyXMLFilePath
        {
            get { return sPolicyXMLFilePath; }
        }
        /// <summary>
        /// absolute path to the smartselctions.xml file
        /// </summary>
        public string SmartSelectionsFilePath
        {
            get { return sSmartSelectionsFilePath; }
        }
        /// <summary>
        /// absolute path to the backup cache folder
        /// </summary>
        public string BackupCacheFolderPath
        {
            get { return sBackupCacheFolderPath; }
        }
        public string ThumbnailsCacheFolder
        {
            get { return sThumbnailsCacheFolder; }
        }
        /// <summary>
        /// althought the folder is found in onlinesettings, it is set in Global settings object so the purge object can access it
        /// ore easy from its scope
        /// </summary>
        public string OnlinePurgeFolderPath
        {
            get { return sOnlinePurgeFolderPath; }
        }

        /// <summary>
        /// folder used as a temp work directory for deduplication process
        /// </summary>
        public string DeDupTempFolderPath
        {
            get { return sDeDupTempFolderPath; }
        }

        public string FoldersTempFolderPath
        {
            get { return sFoldersTempFolderPath; }
        }

        /// <summary>
        /// path to the dataset db
        /// </summary>
        public string DataBasePath
        {
            get { return sDataBasePath; }
        }

        /// <summary>
        /// number of cpu cores in machine
        /// </summary>
        public int NumberofCPUCores
        {
            get
            {
                return nNumberofCPUCores;
            }
        }
        /// <summary>
        /// system calculated ide for cpu mode selection
        /// </summary>
        public eunmCPUMode CPUMode
        {
            get
            {
                return _CPUMode;
            }
            set
            {
                _CPUMode = value;
            }
        }
        /// <summary>
        /// use selection for cpu mode
        /// </summary>
        public bool UserForcedCPUMode
        {
            get
            {
                return _userForceCPUMode;
            }
            set
            {
                _userForceCPUMode = value;
            }
        }
        /// <summary>
        /// load settings file and populate the vars above as well as log settings
        /// </summary>
        /// <param name="sLogFileName">defautl is main log file</param>
        /// <returns>code 0 on success.. else an error</returns>
        public int nLoadGlobalSettings(string sLogFileName = "MainLog.txt")
        {
            try
            {
                System.Diagnostics.Debug.Print("nLoadGlobalSettings ==> for {0} ", sLogFileName);
                Settings oSettings = Settings.GetInstance();

                sTempFolderPath = oSettings._DalvoniaPaths.OnlineTempPath;

                sOnlinePurgeFolderPath = oSettings._DalvoniaPaths.OnlinePurgeTemp;

                sDataXMLFilePath = oSettings._DalvoniaPaths.DataXMLPath;

                sPolicyXMLFilePath = oSettings._DalvoniaPaths.PolicyXMLPath;
                sRuleXMLFilePath = oSettings._DalvoniaPaths.RulesXMLPath;
                sAutoExcludeXMLFilePath = oSettings._DalvoniaPaths.AutoExcludeXMLPath;
                sSmartSelectionsFilePath = oSettings._DalvoniaPaths.SmartSelectionXMLPath;
                sBackupCacheFolderPath = oSettings._DalvoniaPaths.BackupCacheDirectory;
                sThumbnailsCacheFolder = oSettings._DalvoniaPaths.ThumbsCacheFolderPath;
                sDeDupTempFolderPath = oSettings._DalvoniaPaths.DeDupTempFolderPath;
                sFoldersTempFolderPath = oSettings._DalvoniaPaths.FoldersTempFolderPath;
                sDataBasePath = oSettings._DalvoniaPaths.DBPath;

                // Any CPU mode the user set earlier is lost on reload; UserForcedCPUMode is left
                // unchanged.
                _CPUMode = eunmCPUMode.SmartMode;
                try
                {
                    // If this fails the core count stays at its previous value, which is 0 on the
                    // first load.
                    this.nNumberofCPUCores = System.Environment.ProcessorCount;
                }
                catch { }

                ologSettings = new LogSettings();
                oSettings.LoadConfigXML();

                // these below should come from the backup manager file
                ologSettings.LoggingEnabled = oSettings._Configurations.EnableLog;
                ologSettings.MinLogLevel = LogActionType.Normal;
                // The log file goes in the logs folder under the given name, so each caller that
                // passes its own name gets its own log.
                ologSettings.FilePath = Path.Combine(oSettings._DalvoniaPaths.LogsFolder, sLogFileName);
                ologSettings.MultiInstance = true;
                ologSettings.bIsServerLog = true;
                ologSettings.bForceFlush = true;
                sErrorMessage = string.Empty;
                return 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.Print("--- Exception in nLoadGlobalSettings ==> for {0}\n{1} ", sLogFileName,ex);
                this.sErrorMessage = ex.Message;
                return -99;
            }
        }

    }
}
