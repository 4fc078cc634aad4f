/*
 * Runs one upload pass through oBririRo and relays what oBririRo reports as this handler's own
 * events. The first vSendOnlineHandlerRequest attaches the handlers, and every call queues a
 * settings document and an Upload action. The constructor flags, plus the custom directory and
 * machine ID, decide the action's upload directory, ResumeFlag and MachineID. These setters must
 * be called before the request. Progress callbacks decode the Base64 file name, compute a
 * percentage and record the time in LastProgressUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Forwards upload events from oBririRo to this handler's own events and builds the
    /// settings and Upload action XML that start an upload run.
    /// </summary>
    class Upload : OnlineHandlerBase
    {
        private string _sCESDriveGUID = string.Empty;
        /// <summary>
        /// Stays true after the first request, so later requests reuse the attached handlers
        /// instead of adding them again.
        /// </summary>
        private bool bEventsSubscribed = false;
        /// <summary>
        /// With both this and _bCSEUpload false, the upload is a plain backup run from the backup
        /// cache folder.
        /// </summary>
        private bool _bThumbsUpload = false;
        private bool _bCSEUpload = false;
        /// <summary>
        /// A non-empty custom directory overrides every other directory choice and also turns on
        /// ResumeFlag.
        /// </summary>
        private string _sCustomDirectory = string.Empty;
        /// <summary>
        /// Zero means no MachineID element is written.
        /// </summary>
        private ulong _MachineID = 0;
        #region Constructors and Destructors
        /// <summary>
        /// All flags stay false and there is no CES GUID, so requests target the backup cache
        /// folder.
        /// </summary>
        public Upload()
            : base()
        {
        }

        /// <summary>
        /// sCESDriveGUID only takes effect when bCSEUpload is true and the GUID is not empty.
        /// </summary>
        public Upload(bool bThumbsUpload, bool bCSEUpload = false, string sCESDriveGUID = "")
        {
            _bThumbsUpload = bThumbsUpload;
            _bCSEUpload = bCSEUpload;
            _sCESDriveGUID = sCESDriveGUID;
        }
        #endregion Constructors and Destructors
        #region EventsAndDelegates
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override event ReportSpeedDelegate ReportSpeedEvent;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
        public override event LanreNor.SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        #endregion EventsAndDelegates
        #region Methods and EventFires
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            Debug.Print("\n\n\n Upload.vSendOnlineHandlerRequest ==> ENTERED");
            try
            {
                if (!bEventsSubscribed)
                {
                    bEventsSubscribed = true;
                    this.oBririRo.UploadProgress += new SharedEvents.FileProgressDelegate(oBririRo_UploadProgress);
                    this.oBririRo.UploadComplete += new SharedEvents.ProgressCompleteDelegate(oBririRo_UploadComplete);
                    this.oBririRo.UploadMultiFilesComplete += new SharedEvents.MultiFilesCompleteDelegate(oBririRo_UploadMultiFilesComplete);
                    this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                    this.oBririRo.WebDeletedFilesCompleteEvent += new SharedEvents.WebDeletedFilesComplete(oBririRo_WebDeletedFilesCompleteEvent);
                    this.oBririRo.UserFlagsUpdateEvent += new SharedEvents.UserFlagsUpdate(oBririRo_UserFlagsUpdateEvent);
                    this.oBririRo.ReportSpeedEvent += new SharedEvents.ReportSpeedDelegate(this.oBririRo_ReportSpeedEvent);
                    this.oBririRo.RemoveItemEvent += new SharedEvents.RemoveItemDelegate(OBririRo_RemoveItemEvent);
                }
                Debug.Print(" Upload.vSendOnlineHandlerRequest ==> Send online Manager vPreareActions for Upload");
                // The final argument is true only for a plain backup upload. Example: new Upload()
                // passes true, while new Upload(true) or new Upload(false, true) passes false.
                this.oBririRo.vPrepareActions(new System.Xml.XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateUploadActionXML() }, ((_bThumbsUpload || _bCSEUpload) ? false : true));
            }
            catch (Exception e)
            {
                // Exceptions are only written to the console; no error event is raised, so the
                // caller is not told.
                Console.WriteLine("\n\n-- Exception in Upload.vSendOnlineHandlerRequest : {0}\nException location :\n{1}", e.Message, e.StackTrace);
            }
        }
        
        private void OBririRo_RemoveItemEvent(string filePath, string guid)
        {
            RemoveDeletedItemEvent?.Invoke(filePath, guid);
        }

        /// <summary>
        /// The directory is read when the action XML is built, so this must be called before
        /// vSendOnlineHandlerRequest.
        /// </summary>
        public void SetCustomUploadDirectory(string sDirectory)
        {
            this._sCustomDirectory = sDirectory;
        }

        public void SetMachineID(UInt64 machineID)
        {
            _MachineID = machineID;
        }

        void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            if (OnlineHandlerUserFlagsUpdatedEvent != null)
                OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }

        private void oBririRo_ReportSpeedEvent(double dSpeedinBytes)
        {
            if (ReportSpeedEvent != null)
                ReportSpeedEvent(dSpeedinBytes);
        }

        private void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        void oBririRo_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            Debug.Print("\n\n******** Dalvonia.Upload.oBririRo_UploadMultiFilesComplete    HAS BEEN CALLED\n\n\n");
            UploadFilesCompleteEvent(filesName, errorCode);
        }

       
        void oBririRo_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
            
        }

        

        /// <summary>
        /// This function takes a Base64 Encoded UTF-8 string and returns a Unicode
        /// string
        /// </summary>
        /// <param name="encodedData">String containing Base64 Encoded Data</param>
        /// 
        /// <returns>Unicode String</returns>
        private String sDecodeFrom64(String encodedData)
        {
            // Convert.FromBase64String throws FormatException on invalid input. Nothing here
            // catches it, so it escapes the progress handler that calls this.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);

        }

        /// <summary>
        /// Each read and write of _lastProgressUpdate happens under this lock. Until the first
        /// progress callback, the value is the time this handler was created.
        /// </summary>
        private readonly object _lastProgressUpdateLock = new object();
        private DateTime _lastProgressUpdate = DateTime.Now;
        public DateTime LastProgressUpdate
        {
            get
            {
                lock (_lastProgressUpdateLock)
                {
                    return _lastProgressUpdate;
                }
            }
            set
            {
                lock (_lastProgressUpdateLock)
                {
                    _lastProgressUpdate = value;
                }
            }
        }

        /// <summary>
        /// fileName arrives as Base64-encoded UTF-8. Both branches build the same record and differ
        /// only in the nFilesCount value written.
        /// </summary>
        void oBririRo_UploadProgress(String fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID = 0, bool isVerify = false)
        {            
                if (fileCount == 1)
                {
                    LanreNor.BackupProgressInfo _oBackupProgressInfo = new LanreNor.BackupProgressInfo();
                    _oBackupProgressInfo.sFullFileName = this.sDecodeFrom64(fileName);
                    _oBackupProgressInfo.sFileName = Path.GetFileName(_oBackupProgressInfo.sFullFileName);
                    // isVerify marks the bytes as a verify pass rather than an upload.
                    _oBackupProgressInfo.enumProgressState = isVerify ? LanreNor.BackupProgressState.Verify : LanreNor.BackupProgressState.Upload;
                    // This is the percentage of the current file sent; e.g. transferred 512 of
                    // totalSize 2048 gives 25.0.
                    _oBackupProgressInfo.dFileProgressPercentage = (((double)transferred / (double)totalSize) * 100);
                    _oBackupProgressInfo.nFilesCount = 1;
                    if (OnlineHandlerActionProgressEvent != null)
                        OnlineHandlerActionProgressEvent(_oBackupProgressInfo); 
                }
                else
                {
                    LanreNor.BackupProgressInfo _oBackupProgressInfo = new LanreNor.BackupProgressInfo();
                    _oBackupProgressInfo.sFullFileName = this.sDecodeFrom64(fileName);
                    _oBackupProgressInfo.sFileName = Path.GetFileName(_oBackupProgressInfo.sFullFileName);
                    _oBackupProgressInfo.enumProgressState = isVerify ? LanreNor.BackupProgressState.Verify : LanreNor.BackupProgressState.Upload;
                    _oBackupProgressInfo.dFileProgressPercentage = (((double)transferred / (double)totalSize) * 100);
                    _oBackupProgressInfo.nFilesCount = fileCount;
                    if (OnlineHandlerActionProgressEvent!=null)
                    OnlineHandlerActionProgressEvent(_oBackupProgressInfo);
                }
                // Stamped after every callback, whether or not anyone listens to the progress
                // event.
                LastProgressUpdate = DateTime.Now;
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }
        #endregion Methods and EventFires
        #region XMLsCreation

        

        /// <summary>
        /// Uploads do not support policy comparison; calling this throws.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new System.NotSupportedException();
        }

        private XmlDocument xDocCreateUploadActionXML()
        {
            XmlDocument xDocActionXML = null;
            try
            {
                xDocActionXML = this.xmlDocBuildActionHeader("Upload", 1);
                XmlElement _xEleActionNode = (XmlElement)xDocActionXML.SelectSingleNode("OnlineApi/Action");
               
                // ResumeFlag="True" is added for thumbnail uploads or when a custom directory is
                // set; otherwise the attribute is absent.
                if (_bThumbsUpload || !string.IsNullOrEmpty(this._sCustomDirectory))
                {
                    XmlAttribute _xAttribute = xDocActionXML.CreateAttribute("ResumeFlag");
                    _xAttribute.Value = "True";
                    _xEleActionNode.Attributes.Append(_xAttribute);
                }

                // Directories are tried in order: the custom directory first. Next, for a CSE
                // upload with a GUID, the CES drive joined with that GUID. Last, the thumbnails
                // cache for thumbnail uploads, else the backup cache. Example: new Upload(false,
                // true, "") has no GUID, so it uses the backup cache.
                XmlElement _xUploadDir = xDocActionXML.CreateElement("UploadDirectory");
                if (!string.IsNullOrEmpty(this._sCustomDirectory))
                {
                    _xUploadDir.InnerText = this._sCustomDirectory;
                }
                else
                {
                    if (_bCSEUpload && !string.IsNullOrEmpty(this._sCESDriveGUID))
                    {
                        _xUploadDir.InnerText = System.IO.Path.Combine(Settings.GetInstance()._DalvoniaCESConfig.CESDrive, this._sCESDriveGUID);
                    }
                    else
                    {
                        _xUploadDir.InnerText = !_bThumbsUpload ? CoreStaticMembers.oSettings.BackupCacheFolderPath : CoreStaticMembers.oSettings.ThumbnailsCacheFolder;
                    }
                }

                // MachineID is appended before UploadDirectory, so when present it comes first
                // among the Action's children.
                if(_MachineID != 0)
                {
                    XmlElement _xMachineID = xDocActionXML.CreateElement("MachineID");
                    _xMachineID.InnerText = _MachineID.ToString();
                    _xEleActionNode.AppendChild(_xMachineID);
                }

                _xEleActionNode.AppendChild(_xUploadDir);
            }
            catch (Exception e)
            {
                // The exception is only logged. The partly built document, or null if the header
                // failed, is still returned and sent by vSendOnlineHandlerRequest.
                CoreStaticMembers.ologger.LogToFile("Upload --- sCreateUploadActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Action);
            }
            return xDocActionXML;
        }
        #endregion XMLsCreation
    }
}
