namespace LanreNor
{
    /// <summary>
    /// Result codes of the whole program. The server sends its codes as numbers and the callers cast
    /// them to this enum; every family of names the callers use (ERR_*, XSP_*, DALVONIA_ERROR_*,
    /// ZLShared*, ...) reads the same server number, so one server fault has one value under all of
    /// its names. No member is 2017: that number stands for "no errorCode header" and must fall to
    /// the default branch. The code shows 0 (success), 4028 (invalid timestamp) and 4036 (file not
    /// found in backup); the other server numbers are this enum's own. Client codes start at 1001.
    /// </summary>
    public enum DalvoniaErrorCodes
    {
        // Success: every success name of every family is 0 (the server sends 0 for success).
        SUCCESS = 0,
        Success = 0,
        Successful = 0,
        SuccessResponse = 0,
        NoError = 0,
        NO_ERROR = 0,
        ERR_NO_ERROR = 0,
        ERROR_SUCCESS = 0,
        ERROR_ONLINE_SUCCESS = 0,
        DALVONIA_ERROR_SUCCESS = 0,
        ERR_XSPREMOVE_SUCCESSFULL = 0,
        ERRCode_Success = 0,
        kErrSuccess = 0,
        eNONE = 0,
        None = 0,
        OK = 0,
        All_Good = 0,
        NoException = 0,

        // Internal exception on the server.
        ERR_INTERNAL_SERVER_EXCEPTION = 4001,
        XSP_INTERNAL_EXCEPTION = 4001,
        INTERNAL_EXCEPTION = 4001,
        InternalException = 4001,
        BackupServiceInternalException = 4001,
        DALVONIA_ERROR_INTERNAL_EXCEPTION = 4001,
        ZLSharedGenericException = 4001,

        // Authentication (security) failure.
        ERR_AUTHENTICATION = 4002,
        XSP_SECURITY_EXCEPTION = 4002,
        AUTHENTICATION_ERROR = 4002,
        AuthenticationError = 4002,
        DALVONIA_ERROR_AUTHENTICATION_FAILED = 4002,
        ERR_XSPDOWNLOAD_AUTHENTICATIONERROR = 4002,

        // Wrong e-mail or password.
        ERR_INVALID_PASSWORD = 4003,
        XSP_INVALID_PASSWORD = 4003,
        InvalidPassword = 4003,
        ZLSharedInvalidEmailPassword = 4003,

        // Access denied.
        ERR_ACCESS_DENIED = 4004,
        AccessDenied = 4004,
        DALVONIA_ERROR_ACCESS_DENIED = 4004,

        // Account expired.
        ERR_ACCOUNT_EXPIRED = 4005,
        XSP_ACCOUNT_DATE_EXPIRED = 4005,
        ACCOUNT_EXPIRED = 4005,
        AccountExpired = 4005,
        DALVONIA_ERROR_ACCOUNT_EXPIRED = 4005,
        ZLSharedExpiredUser = 4005,

        // Account suspended.
        ERR_ISP_ACCOUNT_IS_SUSEPNDED = 4006,
        XSP_ACCOUNT_SUSPENDED = 4006,
        ACCOUNT_SUSPENDED = 4006,
        AccountSuspended = 4006,
        DALVONIA_ERROR_ACCOUNT_SUSPENDED = 4006,
        ZLSharedAccountSuspended = 4006,

        // User suspended.
        ERR_USER_IS_SUSPENDED = 4007,
        XSP_USER_SUSPENDED = 4007,
        USER_SUSPENDED = 4007,
        UserSuspended = 4007,
        DALVONIA_ERROR_USER_SUSPENDED = 4007,
        ZLSharedUserSuspended = 4007,

        // Machine suspended.
        ERR_MACHINE_IS_SUSPENDED = 4008,
        XSP_MACHINE_SUSPENDED = 4008,
        MACHINE_SUSPENDED = 4008,
        MachineSuspended = 4008,
        DALVONIA_ERROR_MACHINE_SUSPENDED = 4008,
        ZLSharedMachineSuspended = 4008,

        // Account storage quota exceeded.
        ERR_ACCOUNT_STORAGE_QUOTA_EXCEEDED = 4009,
        XSP_ACCOUNT_QUOTA_EXCEEDED = 4009,
        AccountQuotaExceeded = 4009,
        ZLSharedAccountQuotaExceeded = 4009,

        // User storage quota exceeded.
        ERR_USER_STORAGE_QUOTA_EXCEEDED = 4010,
        XSP_USER_QUOTA_EXCEEDED = 4010,
        UserQuotaExceeded = 4010,
        DALVONIA_ERROR_USER_QUOTA_EXCEEDED = 4010,
        ZLSharedUserQuotaExceeded = 4010,

        // Machine storage quota exceeded.
        ERR_MACHINE_STORAGE_QUOTA_EXCEEDED = 4011,
        XSP_MACHINE_QUOTA_EXCEEDED = 4011,
        MachineQuotaExceeded = 4011,
        ZLSharedMachineQuotaExceeded = 4011,

        // Machine deleted.
        ERR_DELETED_MACHINE = 4012,
        XSP_MACHINE_DELETED = 4012,
        MachineDeleted = 4012,
        DALVONIA_ERROR_MACHINE_DELETED = 4012,
        ZLSharedDeletedMachine = 4012,

        // Machine not found (its entry is gone or deactivated).
        ERR_NOT_EXISTING_MACHINE = 4013,
        XSP_MACHINE_UA_DELETED = 4013,
        DeletedMachine = 4013,
        ZLSharedDeactivatedMachine = 4013,
        MachineNotFoundException = 4013,

        // Upload ID not known to the server.
        ERR_UPLOAD_ID_NOT_EXISTS = 4014,
        UploadIDNotExists = 4014,
        DALVONIA_ERROR_UPLOAD_ID_NOT_EXISTS = 4014,

        // The file is already stored (deduplication): no upload needed.
        ERR_DEDUP_FOUND = 4015,
        DedupExist = 4015,
        DALVONIA_ERROR_SKIP_UPLOAD_DEDUP = 4015,
        kDeDuplicationFileIsDuplicate = 4015,

        // Input/output failure on the server.
        IOError = 4016,
        IO_ERROR = 4016,
        FailedIo = 4016,
        DALVONIA_ERROR_BTFS_IO = 4016,
        ERR_XSPREMOVE_IOERROR = 4016,
        ZLSharedIOException = 4016,

        // Settings error.
        SETTINGS_ERROR = 4017,
        ERR_XSPDOWNLOAD_SETTINGSERROR = 4017,

        DALVONIA_ERROR_USER_QUOTA_EXCEEDED_FOR_UPGRADE = 4018,
        DALVONIA_ERROR_ACCOUNT_QUOTA_EXCEEDED_FOR_UPGRADE = 4019,
        DALVONIA_ERROR_REJUVINATE_MACHINE_SUSPENDED = 4020,
        ERR_UPLOAD_FILE_ALREADY_EXISTS = 4021,
        ERR_UPLOAD_FAILED = 4022,
        ERR_ELASTIC_INSERT_FAILED = 4023,
        ERR_BUSY = 4024,
        DateLimitExceeded = 4025,
        ERR_XSPDOWNLOAD_UNKNOWNERROR = 4026,
        EXIF_XML_CONVERT_EXCEPTION = 4027,
        // Invalid timestamp: the server rejects the client clock and sends TimeDifference (XSPManager.ActionRequests tests 4028).
        InvalidTimestamp = 4028,
        DALVONIA_ERROR_INVALID_TIMESTAMP = 4028,
        ERR_INVALID_TIME = 4028,
        ERR_XSP_INVALIDTIMESTAMP = 4028,
        INVALID_TIMESTAMP = 4028,
        ZLSharedInvalidTimeStamp = 4028,
        XTPCE_TIME_MODIFIED_S = 4028,

        FileAborted = 4029,
        FilePaused = 4030,
        // File not found in backup (BackupManager.Dedup: "ErrorCode : 4036").
        FileNotFoundInBackup = 4036,

        FileNotFoundRemotely = 4037,

        // Codes of the client's own (never sent by the server).
        DALVONIA_ERROR_ABORTED_BY_USER = 1001,
        DALVONIA_ERROR_UNABLE_TO_CONNECT_TO_SERVER = 1002,
        ERR_XSPDOWNLOAD_WAITTIMEOUT = 1003,
        ERROR_DISALLOWED_CONNECTION_TYPE = 1004,
        ERROR_DISALLOWED_SSID = 1005,
        ERROR_ONLINE_INVALID_ARGUMENTS = 1006,
        XSP_DISCONNECTED = 1007,
        XTPCE_CLOUDACCESSERROR = 1008,
        XTPCE_CORRUPTED_LOCALFILE = 1009,
        XTPCE_ERRORMESSAGE1 = 1010,
        XTPCE_NETWORKERROR = 1011,
        XTPCE_OPERATION_CANCLED = 1012,
        XTPCE_REMOTE_DEVICE_ABORTED_REQUEST_ACTIVITY = 1013,
        ZEC_MISSING_XSP_ERRORCODE = 1014,
        ZLSharedConnectionError = 1015,
        Error_Activated = 1016,
        Error_AlreadyActivated = 1017,
        Error_Communication = 1018,
        Error_CompletingDataSelectionEnumeration = 1019,
        Error_CompletingSettingsEnumeration = 1020,
        Error_EmptyParams = 1021,
        Error_MachineAlreadyExistsWithDataWhenFull = 1022,
        Error_MissingOnlineSetup = 1023,
        Error_NoMachineDetected = 1024,
        Error_ServerUrlDetected = 1025,
        Error_ServerUrlDetectedFromIP = 1026,
        Error_SettingEncryptionPassword = 1027,
        Error_ShowVerifyYourAccountPanel = 1028,
        IO = 1029,
        NETWORK_FAILURE = 1030,
        NETWORK_IS_DOWN = 1031,
        STREAM_ABORTED = 1032,
        BACKUPMANAGER_FAILED_BACKUP_PROCESSING = 1033,
        CMF_FAILED_TO_REAUTHORIZE = 1034,
        DOWNLOAD_ABORTED = 1035,
        NET_REQUEST_GENERAL_ERROR = 1036,
        NET_REQUEST_IO_ERROR = 1037,
        PLUGINCONFIGERROR_CANNOTLOADSETTINGS = 1038,
        PROCESSFILEERROR = 1039,
        PROCESSFILEERROR_SOURCEFILENOTFOUND = 1040,
        eInvalidAccountInfo = 1041,
        eXmlParsingFailed = 1042,
        kErrNewFolderFailedAllRetryFailure = 1043,
        AbortJobFailed = 1044,
        ActionFail = 1045,
        ArgumentExceptions = 1046,
        BandwidthSetting_InitializationFailed = 1047,
        DownloadAbortedByUser = 1048,
        DownloadFailed_Or_Server_Timedout = 1049,
        FileWriteToLocalFailed = 1050,
        GeneralUnhandeledException = 1051,
        LinkIsNotAvailabe = 1052,
        FailedToLoadGSXmlFile = 1053,
        InternalError = 1054,
        NetworkConnectionLost = 1055,
        OMC_GeneralError = 1056,
        OnlineMngr_InvalidResponseOrNoInternet = 1057,
        OnlineServerConnectionError = 1058,
        OnlineUnDefinedError = 1059,
        RestoringProcessInvalidParameter = 1060,
        XmlMalformation = 1061,
    }
}
