using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using JalteTra;
using LanreNor;

namespace BririRo
{
    /// <summary>
    /// Main part of the online manager: its state, the action dispatcher vPrepareActions, the
    /// plugin loader and the messages it reports. Every request handler of src/Dalvonia owns one manager;
    /// the manager owns one transfer plugin (Timeline.Online.XspHandler) and runs each transfer
    /// action on a worker thread, one at a time.
    /// </summary>
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region Constants

        /// <summary>
        /// File flag bits (BackupManager.FileFlags.FlagsNumbers): cold storage and OCR.
        /// </summary>
        public const ulong csFlag = (1ul << 18);
        /// <summary>
        /// Bit 26, value 67108864. csFlag above is bit 18, value 262144.
        /// </summary>
        public const ulong ocrFlag = (1ul << 26);

        /// <summary>
        /// The class of the transfer plugin. It is built into this program, so it is looked up in
        /// the running assembly.
        /// </summary>
        private const string sTransferPluginClass = "Timeline.Online.XspHandler";

        #endregion

        #region Nested Types

        /// <summary>
        /// What the Settings action says about the plugin and the transfer limits.
        /// </summary>
        private class OnlineManagerSettings
        {
            public string PluginName = string.Empty;
            /// <summary>
            /// Defaults to the built-in plugin class, so a plugin can be created even before any
            /// Settings action.
            /// </summary>
            public string ClassName = sTransferPluginClass;
            public string PluginSettings = string.Empty;
            public string TempDirectoryPath = string.Empty;
            public int MaxNameLength;
            public string LongPathFolder = string.Empty;
            public long MaxUploadFileSize;
            /// <summary>
            /// Always at least 1, because vApplySettings clamps missing, zero or negative values to
            /// 1.
            /// </summary>
            public int MaxUploadedFilesPerGroup = 1;
            public long MaxDownloadFileSize;
            public int MaxDownloadedFilesPerGroup = 1;
        }

        #endregion

        #region Fields

        private Logger ologger;
        private Dalvonia.Settings _Settings;
        private OnlineManagerSettings oSettings = new OnlineManagerSettings();

        private string sGUID = string.Empty;
        private int nID;
        /// <summary>
        /// Splits stored SQL queries. Each piece is base64 text, whose alphabet has no "|", so the
        /// separator cannot occur inside a piece.
        /// </summary>
        private string sUploadQueriesSeperator = "|";
        private int SpeedSamplePopulationLimit = 10;
        private bool bIgnoreCallBack;
        private string sPurgeDirectory = string.Empty;

        /// <summary>
        /// These volatile flags are set by the dispatcher or by plugin callbacks, and worker
        /// threads read them inside their loops.
        /// </summary>
        private volatile bool bOnlineErrorOccured;
        private bool bIsDeDupAction;
        private volatile bool bAbort;
        private volatile bool bOperationPaused;
        private bool bIsDownloadFromLinkAction;
        private volatile bool bDownloadAbort;
        private bool bSetSettingCalled;
        private bool bUploadResumed;
        private bool bDownloadAppended;
        private volatile bool bOperationAborted;

        /// <summary>
        /// Changed only through Interlocked. It counts started actions that have not finished.
        /// </summary>
        private int iActionPending;
        private int nInternalExceptionRetryCount;
        private int nOriginalDownloadCount;
        private long actualDownloaded;
        private long actualTotalUpload;
        private long TotalDownloadedSize;
        private double dLastBytesSent;
        private double dLastBytesRecived;

        /// <summary>
        /// New-folder records are keyed by source path plus "|DeDup".
        /// </summary>
        private Dictionary<string, OnlineFile> lstActionFiles = new Dictionary<string, OnlineFile>();
        /// <summary>
        /// Callbacks lock this list before removing from it.
        /// </summary>
        private List<OnlineFile> lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
        private List<OnlineFile> lstFilesToBeDownloiadedFromLink = new List<OnlineFile>();
        private List<OnlineFile> lstFilesToBeUploaded;
        private List<OnlineFile> lstFilesToBeDeleted;
        private List<string> lstDeletedFilesNames;
        private List<string> lstUploadTempDirPaths = new List<string>();
        private List<string> lstFilesToBeRemoved;
        private Dictionary<string, string> lstFilesToBeRenamed;
        private Dictionary<string, string> DicRemoteSyncRequests = new Dictionary<string, string>();
        private Queue<double> qUploadTimes = new Queue<double>();
        private Queue<double> qDownloadTimes = new Queue<double>();
        private Dictionary<string, long> _DownloadProgressTable = new Dictionary<string, long>();
        private string sDownloadProgressedFilePath = string.Empty;
        private List<Thread> oCurrentlyRunnigActionThreads = new List<Thread>();

        /// <summary>
        /// Uploads in flight, by the name given to the plugin as the file's source.
        /// </summary>
        private Dictionary<string, OnlineFile> dicUploadsBySentName = new Dictionary<string, OnlineFile>();

        /// <summary>
        /// Set while nothing is paused. Work loops wait on it between files.
        /// </summary>
        private ManualResetEvent ResumeSignal = new ManualResetEvent(true);
        private AutoResetEvent oDownloadFromLinkComplete = new AutoResetEvent(false);
        private ManualResetEvent DownloadOperationCompletedSignal = new ManualResetEvent(false);
        private ManualResetEvent _AbortSpeedCalculation = new ManualResetEvent(false);
        private Semaphore oDownLoadSemaphore = new Semaphore(1, 1);
        private Semaphore oDeleteSemaphore = new Semaphore(1, 1);
        private object oLockObject = new object();
        private object ThrottleLock = new object();

        /// <summary>
        /// Transfer actions run one at a time on this manager, since they share one plugin.
        /// </summary>
        private object oActionRunLock = new object();

        private System.Timers.Timer oConnectionResumeTimer;
        private Thread oCheckDeDupThread;
        private Thread _SpeedDispatcherThread;
        private Thread _UploadBandWidthMonitorThread;

        private OnlineHandlerBase.OnlineHandlerBase onlineObject;
        private OnlineHandlerBase.OnlineHandlerBase onlinenewfolder;
        private OnlineAction enumCurrentAction;

        #endregion

        #region Events

        public override event FileProgressDelegate DownloadProgress;
        public override event FileProgressDelegate UploadProgress;
        public override event ProgressCompleteDelegate UploadComplete;
        public override event DeleteFilesCompleteDelegate DeleteFilesComplete;
        public override event RenameFilesCompleteDelegate RenameFilesComplete;
        public override event ErrorDelegate ErrorOccurred;
        public override event ReportSpeedDelegate ReportSpeedEvent;
        public override event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleComplete;
        public override event MultiFilesCompleteDelegate UploadMultiFilesComplete;
        public override event DeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public override event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;
        public override event CheckDeDpQueComplete CheckDeDupQueCompleteEvent;
        public override event WebDeletedFilesComplete WebDeletedFilesCompleteEvent;
        public override event UserFlagsUpdate UserFlagsUpdateEvent;
        public override event RemoveItemDelegate RemoveItemEvent;

        /// <summary>
        /// Holds the transfer thread after each buffer long enough that buffers of nBufferSize bytes
        /// go out at no more than nLimitSpeed bytes a second.
        /// </summary>
        private new void ThMonitor(int nBufferSize, int nLimitSpeed)
        {
            // 1000L makes the product a long, so large buffers do not overflow int. For example,
            // 65536 bytes at 32768 bytes a second waits 2000 ms. A limit of zero or less means no
            // wait.
            if (nLimitSpeed > 0)
                System.Threading.Thread.Sleep((int)(1000L * nBufferSize / nLimitSpeed));
        }

        #endregion

        /// <summary>
        /// If the log settings cannot be built, the default LogSettings is kept, so ologger is
        /// always set after construction.
        /// </summary>
        public DalvoniaOnlineManager()
        {
            _Settings = Dalvonia.Settings.GetInstance();
            LogSettings oLogSettings = new LogSettings();
            try
            {
                oLogSettings = new LogSettings(true, LogActionType.Normal, Path.Combine(_Settings._DalvoniaPaths.LogsFolder, "OnlineManager.log"), true, false, false);
            }
            catch (Exception)
            {
            }
            ologger = new Logger("OnlineManager", oLogSettings);
        }

        /// <summary>
        /// The object whose events report this manager's results.
        /// </summary>
        public SharedEvents EventHandler
        {
            get { return this; }
        }

        #region Dispatcher

        /// <summary>
        /// Runs the actions of the given documents in order. A Settings document configures the
        /// transfer plugin; Pause, Resume, Abort and AbortDownload act at once; every other action
        /// starts a worker thread and reports through the SharedEvents events. ignoreCallBack
        /// drops the service messages of these actions.
        /// </summary>
        public void vPrepareActions(XmlDocument[] docs, bool ignoreCallBack = false)
        {
            // Stored before the null check and shared by the whole manager. It also applies to
            // messages from actions still running from earlier calls.
            bIgnoreCallBack = ignoreCallBack;
            if (docs == null)
                return;

            foreach (XmlDocument xDoc in docs)
            {
                if (xDoc == null)
                    continue;
                XmlElement xAction = xDoc.SelectSingleNode("OnlineApi/Action") as XmlElement;
                if (xAction == null)
                {
                    if (ologger != null) ologger.LogToFile("vPrepareActions: document without OnlineApi/Action", LogActionStatus.Failure, LogActionType.OnlineManager);
                    continue;
                }

                string sType = xAction.GetAttribute("type");
                // Settings documents leave sGUID and nID alone. Any other document overwrites them
                // for the whole manager, including threads already running.
                if (sType != "Settings")
                {
                    XmlNode xGuid = xDoc.SelectSingleNode("OnlineApi/GUID");
                    sGUID = xGuid == null ? string.Empty : xGuid.InnerText.Trim();
                    // A missing or non-numeric id leaves nID at 0.
                    int.TryParse(xAction.GetAttribute("id"), out nID);
                }
                if (ologger != null) ologger.LogToFile("vPrepareActions: action " + sType, LogActionStatus.Start, LogActionType.OnlineManager);

                switch (sType)
                {
                    case "Settings":
                        vApplySettings(xAction);
                        break;
                    case "MetaFunction":
                        vStartAction(vProcessMetaFunction, xDoc);
                        break;
                    case "Upload":
                        // Clears abort and error flags left by an earlier action so this one does
                        // not stop at once. MetaFunction and Settings do not clear them.
                        vResetActionFlags();
                        vFillUploadListFromResumeXML(xDoc, false);
                        vStartAction(vProcessUploadAction, xDoc);
                        break;
                    case "Download":
                        vResetActionFlags();
                        // Link downloads carry the file's ID; server files carry their hash.
                        if (xDoc.SelectSingleNode("OnlineApi/Action/File/FiledID") != null)
                        {
                            vFillDownloadFromLinkFilesLists(xDoc);
                            vStartAction(delegate (object o) { vProcessDownloadFromLink(); }, xDoc);
                        }
                        else
                        {
                            vFillDownLoadedFilesLists(xDoc, true);
                            vStartAction(vProcessDownloadAction, xDoc);
                        }
                        break;
                    case "Purge":
                        vResetActionFlags();
                        XmlNode xPurgeDir = xDoc.SelectSingleNode("OnlineApi/Action/PurgeFilesDirectory");
                        sPurgeDirectory = xPurgeDir == null ? string.Empty : xPurgeDir.InnerText.Trim();
                        vStartAction(delegate (object o) { vProcessPurgeAction(); }, xDoc);
                        break;
                    case "RemoveFiles":
                        vResetActionFlags();
                        vFillRemovedFilesLists(xDoc, true);
                        vStartAction(vProcessRemoveAction, xDoc);
                        break;
                    case "Rename":
                        vResetActionFlags();
                        vFillRenamedFilesLists(xDoc, true);
                        vStartAction(vProcessRenameAction, xDoc);
                        break;
                    case "NewFolder":
                    case "CheckDeDuplication":
                        vResetActionFlags();
                        string[] sDedupDir = sGetUploadedFilesTempDir(xDoc, false);
                        // Only the first directory returned is used.
                        if (sDedupDir != null && !string.IsNullOrEmpty(sDedupDir[0]))
                            vFillCheckDeDuplicationFilesLists(sDedupDir[0], true);
                        if (sType == "NewFolder")
                            vStartAction(vProcessNewFolderQueue, xDoc);
                        else
                            vStartAction(vProcessCheckDeDuplicationAction, xDoc);
                        break;
                    case "Pause":
                        // The flag is set before the signal is reset. Only onlineObject is paused
                        // here, and onlinenewfolder is not called.
                        bOperationPaused = true;
                        ResumeSignal.Reset();
                        if (onlineObject != null)
                            onlineObject.Abort(1);
                        break;
                    case "Resume":
                        bOperationPaused = false;
                        ResumeSignal.Set();
                        if (onlineObject != null)
                            onlineObject.Resume();
                        break;
                    case "Abort":
                        // ResumeSignal is set so threads blocked in a pause wake up, see bAbort
                        // and return. bOperationPaused keeps its value.
                        bAbort = true;
                        bOperationAborted = true;
                        bDownloadAbort = true;
                        ResumeSignal.Set();
                        _AbortSpeedCalculation.Set();
                        if (onlineObject != null)
                            onlineObject.Abort(0);
                        break;
                    case "AbortDownload":
                        // bAbort stays false, so only loops that check bDownloadAbort stop.
                        bDownloadAbort = true;
                        ResumeSignal.Set();
                        if (onlineObject != null)
                            onlineObject.Abort(0);
                        break;
                    default:
                        vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, "Unknown online action: " + sType);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the Settings action. The plugin gets the action element itself, so the first
        /// GUID it finds is the client's, not the empty header GUID.
        /// </summary>
        private void vApplySettings(XmlElement xAction)
        {
            // The whole action element is compared. A repeated identical Settings action does not
            // make the plugin receive its settings again.
            string sPluginSettings = xAction.OuterXml;
            if (sPluginSettings != oSettings.PluginSettings)
                bSetSettingCalled = false;
            oSettings.PluginSettings = sPluginSettings;

            XmlElement xClient = xAction.SelectSingleNode("Client") as XmlElement;
            oSettings.PluginName = xClient == null ? string.Empty : xClient.GetAttribute("Name");
            oSettings.ClassName = sTransferPluginClass;
            oSettings.TempDirectoryPath = sGetSetting(xAction, "Global/TempDirPath", string.Empty);
            oSettings.LongPathFolder = sGetSetting(xAction, "Global/LongPathFolder", string.Empty);
            // Values outside the int range are truncated by the cast.
            oSettings.MaxNameLength = (int)lGetSetting(xAction, "Global/MaxNameLength", 0);
            oSettings.MaxUploadFileSize = lGetSetting(xAction, "Global/MaxUploadFileSize", 0);
            // Missing, zero or negative values become 1, so a group always holds at least one
            // file.
            oSettings.MaxUploadedFilesPerGroup = (int)Math.Max(1, lGetSetting(xAction, "Global/MaxUploadedFilesPerGroup", 1));
            oSettings.MaxDownloadFileSize = lGetSetting(xAction, "Global/MaxDownloadFileSize", 0);
            oSettings.MaxDownloadedFilesPerGroup = (int)Math.Max(1, lGetSetting(xAction, "Global/MaxDownloadedFilesPerGroup", 1));
        }

        private static string sGetSetting(XmlNode xParent, string sPath, string sDefault)
        {
            XmlNode xNode = xParent.SelectSingleNode(sPath);
            return xNode == null ? sDefault : xNode.InnerText.Trim();
        }

        private static long lGetSetting(XmlNode xParent, string sPath, long lDefault)
        {
            long lValue;
            // Missing or unparsable text gives lDefault. Surrounding whitespace is trimmed first.
            return long.TryParse(sGetSetting(xParent, sPath, string.Empty), out lValue) ? lValue : lDefault;
        }

        private void vResetActionFlags()
        {
            bAbort = false;
            bOperationAborted = false;
            bDownloadAbort = false;
            bOnlineErrorOccured = false;
        }

        /// <summary>
        /// Runs one transfer action on a worker thread, after the action before it on this
        /// manager has finished.
        /// </summary>
        private void vStartAction(ParameterizedThreadStart oAction, XmlDocument xDoc)
        {
            // Counted before the thread starts, so actions still waiting on oActionRunLock are
            // included.
            Interlocked.Increment(ref iActionPending);
            Thread oThread = new Thread(delegate (object oDoc)
            {
                // Actions run one at a time, but a lock does not guarantee they start in the order
                // they were queued.
                lock (oActionRunLock)
                {
                    try
                    {
                        oAction(oDoc);
                    }
                    catch (Exception ex)
                    {
                        if (ologger != null) ologger.LogException("Online action failed: " + ex.Message, ex);
                        // vSendErrorMessage also sets bOnlineErrorOccured.
                        vSendErrorMessage(DalvoniaErrorCodes.InternalException, ex.Message);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref iActionPending);
                        lock (oCurrentlyRunnigActionThreads)
                        {
                            oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread);
                        }
                    }
                }
            });
            // A background thread does not keep the process alive.
            oThread.IsBackground = true;
            // Added before Start, so the Remove in the finally block always finds the thread.
            lock (oCurrentlyRunnigActionThreads)
            {
                oCurrentlyRunnigActionThreads.Add(oThread);
            }
            oThread.Start(xDoc);
        }

        #endregion

        #region Plugin

        /// <summary>
        /// Creates the transfer plugin sClassName. It is part of this program, so it is found in
        /// the running assembly; sPluginName only names it in the log.
        /// </summary>
        private OnlineHandlerBase.OnlineHandlerBase CreateOnlineInstance(string sPluginName, string sClassName)
        {
            try
            {
                OnlineHandlerBase.OnlineHandlerBase.oLogger = ologger;
                Type oType = Assembly.GetExecutingAssembly().GetType(sClassName);
                if (oType == null)
                {
                    if (ologger != null) ologger.LogError("Online plugin " + sPluginName + " has no class " + sClassName);
                    return null;
                }
                // The plugin class needs a constructor that takes ologger._settings as its only
                // argument. Otherwise the exception is caught and null is returned.
                return (OnlineHandlerBase.OnlineHandlerBase)Activator.CreateInstance(oType, new object[] { ologger._settings });
            }
            catch (Exception ex)
            {
                if (ologger != null) ologger.LogException("Cannot create the online plugin " + sClassName + ": " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Creates the plugin on first use, subscribes to every event it raises, and passes it
        /// the settings whenever they changed since it last got them.
        /// </summary>
        private bool bEnsureOnlineObject()
        {
            if (onlineObject == null)
            {
                onlineObject = CreateOnlineInstance(oSettings.PluginName, oSettings.ClassName);
                if (onlineObject == null)
                {
                    vSendErrorMessage(DalvoniaErrorCodes.OnlineUnDefinedError, "Cannot create the online plugin " + oSettings.ClassName);
                    return false;
                }
                onlineObject.ErrorOccurred += onlineObject_ErrorOccurred;
                onlineObject.GetMachineInfoEvent += onlineObject_GetMachineInfoEvent;
                onlineObject.UserFlagsEvent += onlineObject_UserFlagsEvent;
                onlineObject.Throttle += onlineObject_Throttle;
                onlineObject.DownloadAborted += onlineObject_DownloadAborted;
                onlineObject.UploadProgress += onlineObject_UploadProgress;
                onlineObject.DownloadProgress += onlineObject_DownloadProgress;
                onlineObject.UploadComplete += onlineObject_UploadComplete;
                onlineObject.UploadMultiFilesComplete += onlineObject_UploadMultiFilesComplete;
                onlineObject.DownloadComplete += onlineObject_DownloadComplete;
                onlineObject.ProgressDownloadSingleComplete += onlineObject_ProgressDownloadSingleComplete;
                onlineObject.DownloadMultiFilesComplete += onlineObject_DownloadMultiFilesCompleteEvent;
                onlineObject.DeleteMultiFilesComplete += onlineObject_DeleteMultiFilesComplete;
                onlineObject.RemoveMultiFilesComplete += onlineObject_RemoveMultiFilesComplete;
                onlineObject.RenameMultiFilesComplete += onlineObject_RenameMultiFilesComplete;
                onlineObject.ListFilesComplete += onlineObject_PassListofFiles;
                onlineObject.FilesDeDuplicationCheck += onlineObject_FilesDeDuplicationCheck;
                // NewFolderCheck on this object goes to the same handler as
                // FilesDeDuplicationCheck. The separate onlinenewfolder object uses
                // onlinenewfolder_NewFolderCheck.
                onlineObject.NewFolderCheck += onlineObject_FilesDeDuplicationCheck;
                onlineObject.RemoveItemEvent += onlineObject_RemoveItemEvent;
                onlineObject.RemoveDedupEntryEvent += onlineObject_RemoveDedupEntryEvent;
                onlineObject.DeletedfilesFromWebEvent += onlineObject_DeletedfilesFromWebEvent;
                onlineObject.userInfoComplete += onlineObject_userInfoComplete;
            }
            // vApplySettings clears bSetSettingCalled only when the settings text changed.
            if (!bSetSettingCalled)
            {
                onlineObject.SetSettings(oSettings.PluginSettings);
                bSetSettingCalled = true;
            }
            return true;
        }

        #endregion

        #region Messages

        /// <summary>
        /// Reports one result message of an action. Messages of actions started with
        /// ignoreCallBack are dropped.
        /// </summary>
        private void vSendPipeMessage(string sMessage, bool bLog)
        {
            // Dropped before logging, so ignored messages leave no log line.
            if (bIgnoreCallBack || string.IsNullOrEmpty(sMessage))
                return;
            if (bLog && ologger != null)
                ologger.LogToFile("Online message: " + sMessage, LogActionStatus.Info, LogActionType.OnlineManager);
        }

        private void vSendErrorMessage(DalvoniaErrorCodes eErrorCode, string sErrorMessage)
        {
            // Set before the event is raised, so worker loops that check bOnlineErrorOccured stop
            // after their current batch.
            bOnlineErrorOccured = true;
            if (ologger != null)
                ologger.LogToFile("Online error " + eErrorCode + " (" + (int)eErrorCode + "): " + sErrorMessage, LogActionStatus.Error, LogActionType.OnlineManager);
            // The local copy keeps a handler removed in the meantime from causing a call through
            // null.
            ErrorDelegate oHandler = ErrorOccurred;
            if (oHandler != null)
                oHandler(eErrorCode, sErrorMessage);
        }

        private XmlDocument xmlDocBuildResponse(string sType, string sResponseGUID, int nResponseID)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml("<OnlineApi><GUID></GUID><Response></Response></OnlineApi>");
            // InnerText escapes markup characters, and a null GUID gives an empty element.
            xDoc.SelectSingleNode("OnlineApi/GUID").InnerText = sResponseGUID ?? string.Empty;
            XmlElement xResponse = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Response");
            xResponse.SetAttribute("type", sType);
            xResponse.SetAttribute("id", nResponseID.ToString());
            return xDoc;
        }

        /// <summary>
        /// The result handed to MetaFunction callers:
        /// &lt;OnlineApi&gt;&lt;Response&gt;&lt;ErrorCode/&gt;&lt;Message/&gt;&lt;/Response&gt;&lt;/OnlineApi&gt;.
        /// A message that is XML is kept as XML; plain text is escaped.
        /// </summary>
        private static string sBuildMetaFunctionResult(DalvoniaErrorCodes eErrorCode, string sMessage)
        {
            string sBody = sMessage ?? string.Empty;
            try
            {
                XmlDocument xCheck = new XmlDocument();
                // A message that parses as the content of one element is kept as it is. For
                // example, "a < b" fails to parse and becomes "a &lt; b".
                xCheck.LoadXml("<Message>" + sBody + "</Message>");
            }
            catch (XmlException)
            {
                sBody = SecurityElement.Escape(sBody);
            }
            return "<OnlineApi><Response><ErrorCode>" + (int)eErrorCode + "</ErrorCode><Message>" + sBody + "</Message></Response></OnlineApi>";
        }

        private string sEncodeBase64(string sText)
        {
            // Null encodes as the base64 of the empty string.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText ?? string.Empty));
        }

        private string sDecodeFrom64(string encodedData)
        {
            // Throws FormatException for text that is not valid base64.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        private string sEncodeTo64(string data)
        {
            byte[] encodedDataAsBytes = System.Text.Encoding.UTF8.GetBytes(data);
            return System.Convert.ToBase64String(encodedDataAsBytes);
        }

        #endregion

        #region Connection

        /// <summary>
        /// Lets paused work go on once the network is back.
        /// </summary>
        private void oConnectionResumeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                oConnectionResumeTimer.Stop();
                // The return of the network does not end a user pause. In that case only Resume
                // sets the signal.
                if (!bOperationPaused)
                    ResumeSignal.Set();
            }
        }

        #endregion
    }
}
