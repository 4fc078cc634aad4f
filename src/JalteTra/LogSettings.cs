namespace JalteTra
{
    /// <summary>
    /// What a Logger writes and where: lines go to FilePath while LoggingEnabled is set.
    /// </summary>
    public class LogSettings
    {
        public bool LoggingEnabled { get; set; }
        public LogActionType MinLogLevel { get; set; }
        public string FilePath { get; set; }
        public bool MultiInstance { get; set; }
        public bool bIsServerLog { get; set; }
        public bool bForceFlush { get; set; }

        /// <summary>
        /// LoggingEnabled starts false here, so a default instance writes nothing until it is set.
        /// </summary>
        public LogSettings()
        {
            FilePath = string.Empty;
        }

        /// <summary>
        /// A null sFilePath is stored as given; Logger treats it like an empty path and writes
        /// nothing.
        /// </summary>
        public LogSettings(bool bLoggingEnabled, LogActionType eMinLogLevel, string sFilePath, bool bMultiInstance, bool bServerLog, bool bFlush)
        {
            LoggingEnabled = bLoggingEnabled;
            MinLogLevel = eMinLogLevel;
            FilePath = sFilePath;
            MultiInstance = bMultiInstance;
            bIsServerLog = bServerLog;
            bForceFlush = bFlush;
        }
    }
}
