/*
 * Base class for online handlers. It declares the events for action results, progress, errors,
 * deduplication, uploads, deletes, renames and speed, and it builds the XML documents handed to
 * the DalvoniaOnlineManager created in its constructor. Pause, resume and abort each send a pair
 * of documents to vPrepareActions: first a Settings document from xDocCreateSettingsXMLforOMCall,
 * then the action document. Both documents start from the OnlineApi header built by
 * xmlDocBuildActionHeader. The class also writes and reads small XML files through
 * Settings.SaveSecureFile and Settings.LoadSecureFile, using the _MK value of the shared Settings
 * instance, and it deletes cached copies when single files are aborted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Xml;
using LanreNor;
using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Subclasses must implement vSendOnlineHandlerRequest and bComparePolicy. Every other member
    /// works through the oBririRo instance created in the constructor or through the shared
    /// Settings instance.
    /// </summary>
    public  abstract class OnlineHandlerBase : SharedEvents
    {
        public delegate void OnlineHandlerActionComplete(String sXMLResponse);
        public virtual event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public  delegate void OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo);
        public virtual event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public delegate void OnlineHandlerError(DalvoniaErrorCodes enumErrorCode, String sXMLResponse);
        public virtual event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// bIsRecovery is optional in the delegate signature, so it is false when a handler is
        /// invoked without that argument.
        /// </summary>
        public delegate void DeDuplicationCheckFailedDelegate(String[] filesName, DalvoniaErrorCodes[] errorCode, String[] sArrFilesGUIDz, String[] sArrFilesIDzFromServer, bool bIsRecovery = false);
        public virtual event OnlineHandlerBase.DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;

        public delegate void UploadFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);
        public virtual event OnlineHandlerBase.UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        public delegate void OnlineHandleDeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public virtual event OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;

        public delegate void OnlineHandleRenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public virtual event OnlineHandlerBase.OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;

        public delegate void OnlineHandlerWebDeletedFilesCompleteDelegate(List<string> lstDeletedFiles);
        public virtual event OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        public delegate void OnlineHandlerUserFlagsUpdated(int nFlags);
        public virtual event OnlineHandlerBase.OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        public delegate void RemoveDeltedItemDelegate(string filePath);
        public virtual event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        public delegate void ReportSpeedDelegate(double dSpeedinBytes);
        public virtual event OnlineHandlerBase.ReportSpeedDelegate ReportSpeedEvent;

        /// <summary>
        /// This field is created once in the constructor and used by every pause, resume and abort
        /// call. It is protected, so subclasses share the same instance. AbortSpeed is the only
        /// member here that checks it for null before use.
        /// </summary>
        protected BririRo.DalvoniaOnlineManager oBririRo;

        public OnlineHandlerBase()
        {
            oBririRo = new BririRo.DalvoniaOnlineManager();
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            Console.WriteLine("Error While Activation  " + errorMessage);
        }

        void OnComplete(string userInfoXML)
        {
            Console.WriteLine(userInfoXML);
        }
        /// <summary>
        /// Each subclass implements this to send its own request for the given machine.
        /// </summary>
        public abstract void vSendOnlineHandlerRequest(MachineInfo oMachineInfo);

        public abstract bool bComparePolicy(XmlNode xNodeData);

        /// <summary>
        /// Any exception from File.Delete is caught and dropped, and File.Delete does not throw
        /// when the file is absent. So this returns normally whether or not the file existed or
        /// could be removed.
        /// </summary>
        public virtual void vDeleteTempCredentialsFile(string sLockFilePath)
        {
            try
            {
                File.Delete(sLockFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Reads the file written by GenerateOldMachineGUIDRef, loading it through
        /// Settings.LoadSecureFile with the same _MK value, and returns the text of OldGUID/GUID. A
        /// null or empty path throws. A path that does not exist is logged and gives an empty
        /// string, and so does a file without that node. Exceptions from LoadSecureFile or LoadXml
        /// are not caught here and reach the caller.
        /// </summary>
        public virtual string GetSavedOldMachineGUID(string sPath)
        {
            if (string.IsNullOrEmpty(sPath))
            {
                throw (new Exception("File path specified is incorrect"));
            }

            if (!File.Exists(sPath))
            {
                CoreStaticMembers.ologger.LogError("Specified path does not exist....");
                return string.Empty;
            }
            
            XmlDocument xmlDoc = new XmlDocument();
            string sOldGUIDXml = string.Empty;
            Settings.LoadSecureFile(sPath, Settings.GetInstance()._MK, ref sOldGUIDXml);
            xmlDoc.LoadXml(sOldGUIDXml);

            // The XPath is evaluated from the document, so the root must be OldGUID with a GUID
            // child, the layout GenerateOldMachineGUIDRef writes. For example,
            // <OldGUID><GUID>abc</GUID></OldGUID> returns abc.
            XmlNode xNode = xmlDoc.SelectSingleNode("OldGUID/GUID");
            if (xNode != null)
                return xNode.InnerText;

            return string.Empty;
        }

        /// <summary>
        /// Stores sOldGUID as &lt;OldGUID&gt;&lt;GUID&gt;value&lt;/GUID&gt;&lt;/OldGUID&gt; through
        /// Settings.SaveSecureFile, which is the layout GetSavedOldMachineGUID reads back. Both
        /// arguments must be non-empty; otherwise both values are logged and an exception is thrown
        /// before anything is written.
        /// </summary>
        public virtual void GenerateOldMachineGUIDRef(string sPath, string sOldGUID)
        {
            if (string.IsNullOrEmpty(sPath) || string.IsNullOrEmpty(sOldGUID))
            {
                CoreStaticMembers.ologger.LogError(String.Format("Invalid path or GUID specified..... Path:{0} , GUID:{1}", sPath, sOldGUID));
                throw (new Exception("Invalid Parameters specified"));
            }

            XmlDocument xmlDoc = new XmlDocument();

            XmlElement eltRootElement = xmlDoc.CreateElement("OldGUID");
            xmlDoc.AppendChild(eltRootElement);
            XmlElement eltGUID = xmlDoc.CreateElement("GUID");
            eltGUID.InnerText = sOldGUID;
            eltRootElement.AppendChild(eltGUID);

            Settings appSettings = Settings.GetInstance();

            Settings.SaveSecureFile(sPath, appSettings._MK, xmlDoc.OuterXml);
        }

        /// <summary>
        /// Holds the machine-info lock so this write cannot interleave with other holders of
        /// Settings._machineInfoLock. Writes the first record of an activation: not paused, state
        /// NotActivated, no policy, and an empty MachineName.
        /// </summary>
        public virtual void vCreateTempCredentialsFile(string sLockFilePath, string AccountEmail, string AccountPassWord, string MachineGUID, string SystemAccount, string encryptionPassWord, string ActivationCode = "")
        {
            lock (Settings._machineInfoLock)
            {
                Debug.Print("OnlineHandlerBase.vCreateTempCredentialsFile --> {0} with MachineGUID : {1}", sLockFilePath, MachineGUID);
                XmlDocument xmlDocActivationFile = new XmlDocument();

                XmlElement eltRootElement = xmlDocActivationFile.CreateElement("MachineInfo");
                xmlDocActivationFile.AppendChild(eltRootElement);

                XmlElement IsBackupPausedElement = xmlDocActivationFile.CreateElement("IsBackupPaused");
                IsBackupPausedElement.InnerText = "0";
                eltRootElement.AppendChild(IsBackupPausedElement);

                XmlElement eltState = xmlDocActivationFile.CreateElement("State");
                // State holds the integer value of ActivationState.NotActivated rather than its
                // name, so readers of this file must parse it as a number.
                eltState.InnerText = Convert.ToInt32(Settings.ActivationState.NotActivated).ToString();
                eltRootElement.AppendChild(eltState);

                XmlElement eltIsHasPolicy = xmlDocActivationFile.CreateElement("IsHasPolicy");
                // Convert.ToInt32(false) is 0, so IsHasPolicy is written as 0, in the same numeric
                // form as the 0 written for IsBackupPaused.
                eltIsHasPolicy.InnerText = Convert.ToInt32(false).ToString();
                eltRootElement.AppendChild(eltIsHasPolicy);

                XmlElement eltAccountEmail = xmlDocActivationFile.CreateElement("AccountEmail");
                eltAccountEmail.InnerText = AccountEmail;
                eltRootElement.AppendChild(eltAccountEmail);

                XmlElement eltAccountPassWord = xmlDocActivationFile.CreateElement("AccountPassWord");
                eltAccountPassWord.InnerText = AccountPassWord;
                eltRootElement.AppendChild(eltAccountPassWord);

                XmlElement eltActivationCode = xmlDocActivationFile.CreateElement("ActivationCode");
                // When the caller omits ActivationCode, the element is still written, just with no
                // text, so the record always has the same set of elements.
                eltActivationCode.InnerText = ActivationCode;
                eltRootElement.AppendChild(eltActivationCode);

                XmlElement eltMachineGUID = xmlDocActivationFile.CreateElement("MachineGUID");
                eltMachineGUID.InnerText = MachineGUID;
                eltRootElement.AppendChild(eltMachineGUID);

                XmlElement eltSystemAccountName = xmlDocActivationFile.CreateElement("SystemAccount");
                eltSystemAccountName.InnerText = SystemAccount;
                eltRootElement.AppendChild(eltSystemAccountName);

                XmlElement eltMachineName = xmlDocActivationFile.CreateElement("MachineName");
                eltMachineName.InnerText = "";
                eltRootElement.AppendChild(eltMachineName);

                XmlElement eltEncryptionPassWord = xmlDocActivationFile.CreateElement("EncryptionPassWord");
                eltEncryptionPassWord.InnerText = encryptionPassWord;
                eltRootElement.AppendChild(eltEncryptionPassWord);

                Settings appSettings = Settings.GetInstance();

                // The document is saved while the lock is still held, using the same _MK value
                // that the old GUID file uses.
                Settings.SaveSecureFile(sLockFilePath, appSettings._MK, xmlDocActivationFile.OuterXml);
            }
        }

        /// <summary>
        /// Create a lock file that indicate to an uncompleted backup process
        /// </summary>
        /// <param name="sLockFilePath"> the path of lock file</param>
        public virtual void vCreateLockFile(string sLockFilePath)
        {
            // File.Create returns an open stream, and disposing it at once leaves an empty file
            // with its handle released. If a file already exists at the path, it is truncated to
            // zero length.
            File.Create(sLockFilePath).Dispose();
        }

        /// <summary>
        /// The base version ignores the path and always reports true; subclasses can override it.
        /// </summary>
        public virtual bool bCheckStatus(string sLockFilePath)
        {
            return true;
        }

        /// <summary>
        /// Pause the upload procedure
        /// </summary>
        public virtual void vPause()
        {
            // The Settings document is rebuilt on each call from the current Settings instance, so
            // it carries the values in effect at that moment. The action document follows it in
            // the array, and ignoreCallBack is passed as true.
            oBririRo.vPrepareActions(
                new XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(null, false, false), 
                    xDocCreatePauseActionXML()
            }, ignoreCallBack: true
           );
        }

        /// <summary>
        /// Resume the upload procedure
        /// </summary>
        public virtual void vResume()
        {
            // Same pairing as vPause, with the Resume action from xDocCreateResumeActionXML
            // second.
            oBririRo.vPrepareActions(
                new XmlDocument[] {  
                    xDocCreateSettingsXMLforOMCall(null, false, false),
                    xDocCreateResumeActionXML()
                }, ignoreCallBack: true
            );
        }
       
        /// <summary>
        /// Abort the whole upload process
        /// </summary>
        public virtual void vAbrot()
        {
            // Sends the Abort type by passing false; vDownloadAbort sends AbortDownload instead.
            oBririRo.vPrepareActions(
                new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(null, false, false), 
                xDocCreateAbortActionXML(false)}, 
                ignoreCallBack: true
            );
        }

        /// <summary>
        /// Abort the whole download process
        /// </summary>
        public virtual void vDownloadAbort(bool bSleep = true)
        {
            // The settings document is still built with bIsDownload false, so MaxTransfer is
            // computed the upload way here.
            oBririRo.vPrepareActions(new XmlDocument[] {
                                xDocCreateSettingsXMLforOMCall(null, false, false), 
                                xDocCreateAbortActionXML(true)
                            }, ignoreCallBack: true);

            // By default, blocks the calling thread for 3000 ms after sending; pass false to
            // return at once.
            if(bSleep)
                System.Threading.Thread.Sleep(3000);
        }

        /// <summary>
        /// Any exception from oBririRo.AbortSpeed is logged and not passed on to the caller.
        /// </summary>
        public void AbortSpeed()
        {
            try
            {
                if (oBririRo != null)
                {
                    oBririRo.AbortSpeed();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends a pause first, then for each path deletes up to four cached files and calls
        /// oBririRo.AbortFile, then sends a resume. Each delete and the AbortFile call have their
        /// own try, so one failure does not stop the remaining steps or paths. The outer catch logs
        /// a failure in the pause, in enumerating the list (a null list included) or in the resume.
        /// When such a failure happens before the loop ends, the resume is not sent.
        /// </summary>
        public virtual void vAbortFile(List<string> lstAbortedFilePaths)
        {
            CoreStaticMembers.ologger.LogToFile("OnlineHandler :::  vAbrotFile.... BEGIN REMOVE FILES ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
            try
            {
                CoreStaticMembers.ologger.LogToFile("Send Online Pause Action ...", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                oBririRo.vPrepareActions(
                    new XmlDocument[] { 
                        xDocCreateSettingsXMLforOMCall(null, false, false), 
                        xDocCreatePauseActionXML()
                    }, ignoreCallBack: true
                );
                
                foreach (string sFilePath in lstAbortedFilePaths)
                {
                    // The cache base name is the string form of the hash of the full source path,
                    // with the source file's extension appended. For C:\a\b.doc with hash text H,
                    // the targets are BackupCacheDirectory + H.doc + DOT_GSXML,
                    // BackupCacheDirectory + H.doc, DeDupTempFolderPath + H.doc, and
                    // DeDupTempFolderPath + H.doc + DOT_GSXML.
                    string sGSCacheFileName = HashGenerator.sComputeHashForString(sFilePath).ToString();

                    CoreStaticMembers.ologger.LogToFile("Delete From Backup cache ...", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                    try
                    {
                        // Paths are joined by string concatenation, not Path.Combine, so
                        // BackupCacheDirectory and DeDupTempFolderPath must end with a separator
                        // for these names to fall inside those folders.
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory + sGSCacheFileName + Path.GetExtension(sFilePath) + GlobalDefs.DOT_GSXML);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                    }
                    try
                    {
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory + sGSCacheFileName + Path.GetExtension(sFilePath));
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                    }

                    CoreStaticMembers.ologger.LogToFile("Delete From DeDup Temp ...", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                    try
                    {
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath + sGSCacheFileName + Path.GetExtension(sFilePath));
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                    }
                    try
                    {
                        File.Delete(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath + sGSCacheFileName + Path.GetExtension(sFilePath) + GlobalDefs.DOT_GSXML);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                    }

                    try
                    {
                        // An exception from AbortFile is discarded without logging, and the loop
                        // moves on to the next path.
                        oBririRo.AbortFile(sFilePath);
                    }
                    catch (Exception)
                    {

                    }
                }
                CoreStaticMembers.ologger.LogToFile("Send Online Resume Action ...", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
                // The resume is reached only after every path has been handled, pairing with the
                // pause sent before the loop.
                oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(null, false, false), 
                xDocCreateResumeActionXML()
              }, ignoreCallBack: true);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
            }

            CoreStaticMembers.ologger.LogToFile("OnlineHandler :::  vAbrotFile.... END REMOVE FILES ", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Development);
        }

        /// <summary>
        /// Builds a document with a Settings action of id 1, then adds a Global element (transfer
        /// count, sizes, buffering, naming, throttle and logging values) and a Client element
        /// (server URL, limits and account identity). Most values come from the OnlineSettings of
        /// AppSettings when it is given, otherwise from the shared Settings instance. The
        /// MaxTransfer decision, the download thread count, TempDirPath and the default
        /// OnlineServiceURL come from the shared instance either way.
        /// </summary>
        protected XmlDocument xDocCreateSettingsXMLforOMCall(Settings AppSettings = null, bool bUseSignupService = false ,bool bIsDownload = false)
        {
            XmlDocument xmlDocSettings = new XmlDocument();

            Settings settings = Settings.GetInstance();
            OnlineSettings onlineSettings;
            if (AppSettings == null)
            {
                onlineSettings = settings._OnlineSettings;
            }
            else
            {
                onlineSettings = AppSettings._OnlineSettings;
            }

            xmlDocSettings = xmlDocBuildActionHeader("Settings", 1);
            // Finds the Action element that xmlDocBuildActionHeader just created; Global and
            // Client are appended under it.
            XmlNode xmlOnlieAction = xmlDocSettings.SelectSingleNode("OnlineApi/Action");

            XmlNode xmlGlobal = xmlDocSettings.CreateElement("Global");
            XmlNode xmlMaxTransfere = xmlDocSettings.CreateElement("MaxTransfer");
            if (bIsDownload == false)
            {
                // Uploads use onlineSettings.MaxTransfer only when multi-threaded upload is
                // enabled and throttling is either not on now or has ThrottleSpeedBytes of -1;
                // otherwise one transfer is sent. Example: multi-threaded on, throttle on, 500000
                // bytes gives 1; the same with -1 gives MaxTransfer.
                bool maxTransferEnabled = settings._Configurations.EnableMultiThreadedUpload && (!settings._Configurations.IsThrottleEnabledNow || settings._Configurations.ThrottleSpeedBytes == -1);
                xmlMaxTransfere.InnerText = maxTransferEnabled ? onlineSettings.MaxTransfer.ToString() : "1";
            }
            else
            {
                // Downloads take their count from GetDownloadThreadsCount and log it, without the
                // upload checks.
                int maxDownloadThreadsCount = settings.GetDownloadThreadsCount();
                xmlMaxTransfere.InnerText = maxDownloadThreadsCount.ToString();
                CoreStaticMembers.ologger.LogToFile("Allowed Download Threads: " + maxDownloadThreadsCount.ToString());
            }
            xmlGlobal.AppendChild(xmlMaxTransfere);

            // If the temp path cannot be read, TempDirPath is left out and the rest of the document is
            // still built.
            try
            {
                XmlNode xmlTemp = xmlDocSettings.CreateElement("TempDirPath");
                xmlTemp.InnerText = Settings.GetInstance()._DalvoniaPaths.OnlineTempPath;
                xmlGlobal.AppendChild(xmlTemp);
            }
            catch { }


            // Each remaining Global value is written with ToString, so it appears in its type's
            // default text form.
            XmlNode xmlChunkSize = xmlDocSettings.CreateElement("ChunkSize");
            xmlChunkSize.InnerText = onlineSettings.ChunkSize.ToString();
            xmlGlobal.AppendChild(xmlChunkSize);

            XmlNode xmlMaxDownloadFileSize = xmlDocSettings.CreateElement("MaxDownloadFileSize");
            xmlMaxDownloadFileSize.InnerText = onlineSettings.MaxDownloadFileSize.ToString();
            xmlGlobal.AppendChild(xmlMaxDownloadFileSize);

            XmlNode xmlMaxDownloadedFilesPerGroup = xmlDocSettings.CreateElement("MaxDownloadedFilesPerGroup");
            xmlMaxDownloadedFilesPerGroup.InnerText = onlineSettings.MaxDownloadedFilesPerGroup.ToString();
            xmlGlobal.AppendChild(xmlMaxDownloadedFilesPerGroup);

            XmlNode xmlMaxUploadFileSize = xmlDocSettings.CreateElement("MaxUploadFileSize");
            xmlMaxUploadFileSize.InnerText = onlineSettings.MaxUploadFileSize.ToString();
            xmlGlobal.AppendChild(xmlMaxUploadFileSize);

            XmlNode xmlMaxUploadedFilesPerGroup = xmlDocSettings.CreateElement("MaxUploadedFilesPerGroup");
            xmlMaxUploadedFilesPerGroup.InnerText = onlineSettings.MaxUploadedFilesPerGroup.ToString();
            xmlGlobal.AppendChild(xmlMaxUploadedFilesPerGroup);

            XmlNode xmlMinUpdateRate = xmlDocSettings.CreateElement("MinUpdateRate");
            xmlMinUpdateRate.InnerText = onlineSettings.MinUpdateRate.ToString();
            xmlGlobal.AppendChild(xmlMinUpdateRate);

            XmlNode xmlBufferSize = xmlDocSettings.CreateElement("BufferSize");
            xmlBufferSize.InnerText = onlineSettings.BufferSize.ToString();
            xmlGlobal.AppendChild(xmlBufferSize);

            XmlNode xmlMaxNameLength = xmlDocSettings.CreateElement("MaxNameLength");
            xmlMaxNameLength.InnerText = onlineSettings.MaxNameLength.ToString();
            xmlGlobal.AppendChild(xmlMaxNameLength);

            XmlNode xmlLongPathFolder = xmlDocSettings.CreateElement("LongPathFolder");
            xmlLongPathFolder.InnerText = onlineSettings.LongPathFolder.ToString();
            xmlGlobal.AppendChild(xmlLongPathFolder);

            XmlNode xmlMergeFolder = xmlDocSettings.CreateElement("MergeFolder");
            xmlMergeFolder.InnerText = onlineSettings.MergeFolder.ToString();
            xmlGlobal.AppendChild(xmlMergeFolder);

            XmlNode xmlThrottle = xmlDocSettings.CreateElement("Throttle");
            xmlThrottle.InnerText = onlineSettings.Throttle.ToString();
            xmlGlobal.AppendChild(xmlThrottle);

            XmlNode xmlMaxSpeed = xmlDocSettings.CreateElement("MaxSpeed");
            xmlMaxSpeed.InnerText = onlineSettings.MaxSpeed.ToString();
            xmlGlobal.AppendChild(xmlMaxSpeed);

            XmlNode xmlLogEnabled = xmlDocSettings.CreateElement("LogEnabled");
            xmlLogEnabled.InnerText = onlineSettings.LogEnabled.ToString();
            xmlGlobal.AppendChild(xmlLogEnabled);

            XmlNode xmlLogLevel = xmlDocSettings.CreateElement("LogLevel");
            xmlLogLevel.InnerText = onlineSettings.LogLevel.ToString();
            xmlGlobal.AppendChild(xmlLogLevel);

            XmlNode xmlLogPath = xmlDocSettings.CreateElement("LogPath");
            xmlLogPath.InnerText = onlineSettings.LogPath.ToString();
            xmlGlobal.AppendChild(xmlLogPath);
            xmlOnlieAction.AppendChild(xmlGlobal);

            XmlNode xmlClient = xmlDocSettings.CreateElement("Client");
            // The client name is carried in a Name attribute, not in a child element.
            XmlAttribute xmlClientAtt = xmlDocSettings.CreateAttribute("Name");
            xmlClientAtt.Value = onlineSettings.ClientName;
            xmlClient.Attributes.Append(xmlClientAtt);

            // Picks exactly one ServerPageName: a non-empty TempServiceURL on the passed
            // AppSettings first, then SignupServerURL when bUseSignupService is true, otherwise
            // the shared OnlineServiceURL. Example: AppSettings null and bUseSignupService true
            // gives SignupServerURL.
            if (AppSettings != null && !string.IsNullOrEmpty(AppSettings._Configurations.TempServiceURL))
            {
                XmlNode xmlServerPageName = xmlDocSettings.CreateElement("ServerPageName");
                xmlServerPageName.InnerText = AppSettings._Configurations.TempServiceURL;
                xmlClient.AppendChild(xmlServerPageName);
            }
            else
            {
                if (bUseSignupService)
                {
                    XmlNode xmlServer = xmlDocSettings.CreateElement("ServerPageName");
                    xmlServer.InnerText = onlineSettings.SignupServerURL.ToString();
                    xmlClient.AppendChild(xmlServer);
                }
                else
                {
                    XmlNode xmlServer = xmlDocSettings.CreateElement("ServerPageName");
                    xmlServer.InnerText = settings._Configurations.OnlineServiceURL;
                    xmlClient.AppendChild(xmlServer);
                }
            }

            // These three Client values repeat MaxUploadFileSize, MaxDownloadFileSize and
            // MaxUploadedFilesPerGroup from Global under Client-specific names.
            XmlNode xmlUploadSize = xmlDocSettings.CreateElement("UploadFileMaxSize");
            xmlUploadSize.InnerText = onlineSettings.MaxUploadFileSize.ToString();
            xmlClient.AppendChild(xmlUploadSize);

            XmlNode xmlDownloadSize = xmlDocSettings.CreateElement("DownloadFileMaxSize");
            xmlDownloadSize.InnerText = onlineSettings.MaxDownloadFileSize.ToString();
            xmlClient.AppendChild(xmlDownloadSize);

            XmlNode xmlFilesNum = xmlDocSettings.CreateElement("MaxFilesToUpload");
            xmlFilesNum.InnerText = onlineSettings.MaxUploadedFilesPerGroup.ToString();
            xmlClient.AppendChild(xmlFilesNum);

            // The account identity follows: Email as Username, then Password, MachineGUID as GUID,
            // SystemAccount and MachineName, all from onlineSettings.
            XmlNode xmlUsername = xmlDocSettings.CreateElement("Username");
            xmlUsername.InnerText = onlineSettings.Email;
            xmlClient.AppendChild(xmlUsername);

            XmlNode xmlPassword = xmlDocSettings.CreateElement("Password");
            xmlPassword.InnerText = onlineSettings.Password;
            xmlClient.AppendChild(xmlPassword);

            XmlNode xmlGUID = xmlDocSettings.CreateElement("GUID");
            xmlGUID.InnerText = onlineSettings.MachineGUID;
            xmlClient.AppendChild(xmlGUID);

            XmlNode xmlSystemAccount = xmlDocSettings.CreateElement("SystemAccount");
            xmlSystemAccount.InnerText = onlineSettings.SystemAccount;
            xmlClient.AppendChild(xmlSystemAccount);


            XmlNode xmlMachineName = xmlDocSettings.CreateElement("MachineName");
            xmlMachineName.InnerText = onlineSettings.MachineName;
            xmlClient.AppendChild(xmlMachineName);

            xmlOnlieAction.AppendChild(xmlClient);
            return xmlDocSettings;
        }
       
        /// <summary>
        /// If building the header throws, this logs the error and returns null, and the callers put
        /// that null into the array they pass to vPrepareActions.
        /// </summary>
        private XmlDocument xDocCreatePauseActionXML()
        {
            XmlDocument xCreatePauseActionXMLDoc = null;
            try
            {
                xCreatePauseActionXMLDoc = xmlDocBuildActionHeader("Pause", 1);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreatePauseActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Error);
            }

            return xCreatePauseActionXMLDoc;
        }

        /// <summary>
        /// Same null-on-failure behaviour as xDocCreatePauseActionXML, for the Resume action type.
        /// </summary>
        private XmlDocument xDocCreateResumeActionXML()
        {
            XmlDocument xCreateResumeActionXMLDoc = null;
            try
            {
                xCreateResumeActionXMLDoc = xmlDocBuildActionHeader("Resume", 1);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreateResumeActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Error);
            }

            return xCreateResumeActionXMLDoc;
        }

        /// <summary>
        /// bDownloadAbort selects the action type: Abort for false, AbortDownload for true. On
        /// failure it logs and returns null.
        /// </summary>
        private XmlDocument xDocCreateAbortActionXML(bool bDownloadAbort = false)
        {
            XmlDocument xCreateAbortActionXMLDoc = null;
            try
            {
                if (bDownloadAbort == false)
                    xCreateAbortActionXMLDoc = xmlDocBuildActionHeader("Abort", 1);
                else
                    xCreateAbortActionXMLDoc = xmlDocBuildActionHeader("AbortDownload", 1);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreateAbortActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Error);
            }

            return xCreateAbortActionXMLDoc;
        }
        
        /// <summary>
        /// Produces a declaration followed by
        /// &lt;OnlineApi&gt;&lt;GUID&gt;sInstantGUID&lt;/GUID&gt;&lt;Action type=...
        /// id=.../&gt;&lt;/OnlineApi&gt;. For example, ("Pause", 1) with no GUID gives an empty
        /// GUID element and &lt;Action type="Pause" id="1"/&gt;. Callers append their own children
        /// under Action.
        /// </summary>
        protected XmlDocument xmlDocBuildActionHeader(String sResoponseName, int nID, String sInstantGUID="")
        {
            XmlDocument xmlDocMsgBuilder = new XmlDocument();

            // first init controller
            XmlNode xmlDocNode = xmlDocMsgBuilder.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            xmlDocMsgBuilder.AppendChild(xmlDocNode);
            // Xml Meessage Header
            XmlElement eltRootElement = xmlDocMsgBuilder.CreateElement("OnlineApi");
            xmlDocMsgBuilder.AppendChild(eltRootElement);

            XmlElement eltGUID = xmlDocMsgBuilder.CreateElement("GUID");
            eltGUID.InnerText = sInstantGUID;
            eltRootElement.AppendChild(eltGUID);

            XmlElement eltAction = xmlDocMsgBuilder.CreateElement("Action");
            XmlAttribute attribType = xmlDocMsgBuilder.CreateAttribute("type");
            attribType.Value = sResoponseName;
            eltAction.Attributes.Append(attribType);
            XmlAttribute attribId = xmlDocMsgBuilder.CreateAttribute("id");
            attribId.Value = nID.ToString();
            // id is inserted after type, so type is always the first attribute of Action.
            eltAction.Attributes.InsertAfter(attribId, attribType);
            eltRootElement.AppendChild(eltAction);

            return xmlDocMsgBuilder;
        }  

    }
}
