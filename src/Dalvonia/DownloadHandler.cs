/*
 * Hands a list of files to oBririRo for download and passes its callbacks on as this handler's own
 * events. DoDownload checks its arguments and stores the machine info and the list, then calls
 * vSendOnlineHandlerRequest. That method sets the thread count, subscribes to oBririRo's events
 * and sends a settings document followed by a Download action listing every file. Each forwarded
 * callback raises its event inside one shared lock, and exceptions thrown by subscribers are
 * swallowed.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;

#endregion

namespace Dalvonia
{
    public class DownloadHandler : OnlineHandlerBase
    {
        public delegate void DownloadCompleteDelegate(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy);
        public delegate void DownloadProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong FileID);
        public delegate void DownloadErrorDelegate(DalvoniaErrorCodes code);

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event DownloadCompleteDelegate eventDownloadComplete;
        public event DownloadProgressDelegate eventDownloadProgress;
        public event DownloadErrorDelegate eventDownloadError;
        public override event ReportSpeedDelegate ReportSpeedEvent;

        private Dalvonia.CommonTypes.MachineInfo _info = null;
        private List<RestoreWorkers.DownloadFileInfo> _DownloadList = null;
        /// <summary>
        /// Serialises the raising of every public event here, so subscribers are never run
        /// concurrently by these forwarding handlers.
        /// </summary>
        private readonly object _globalLock = new object();

        Dalvonia.Settings thisSettings = null;

        public DownloadHandler()
        {
            IsRestore = false;
        }

        public bool MultiThreadedDownload { get; set; }

        public bool IsRestore { get; set; } 

        public void SetSettings(Dalvonia.Settings settings)
        {
            thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            Debug.Print("\n\n******************* DownloadHandler.vSendOnlineHandlerRequest \n");

            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            // A count of 0 is written when MultiThreadedDownload is false; otherwise the count
            // configured in the settings is used.
            thisSettings.SetDownloadThreadCount(MultiThreadedDownload ? thisSettings.GetDownloadThreadsCountFromSettings() : 0);

            //attaching handlers
            oBririRo.ProgressDownloadSingleComplete += oBririRo_ProgressDownloadSingleComplete;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            oBririRo.DownloadProgress += oBririRo_DownloadProgress;
            oBririRo.ReportSpeedEvent += oBririRo_ReportSpeedEvent;


            // The download action reads _DownloadList, so this path expects DoDownload to have set
            // the list first.
            oBririRo.vPrepareActions(
                new[]
                    {
                        xDocCreateSettingsXMLforOMCall(thisSettings,false,true),
                        xDocCreateListFilesDownloadActionXML(oMachineInfo)
                    }, true);
        }

        private void oBririRo_ProgressDownloadSingleComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode, ulong lFiledID)
        {
            try
            {
                lock (_globalLock)
                {
                    if (eventDownloadComplete != null)
                        eventDownloadComplete(errorCode, lFiledID, errorCode == DalvoniaErrorCodes.NoException ? RestoreErrors.NoError : RestoreErrors.DownloadInvalid, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void oBririRo_ReportSpeedEvent(double dSpeedinBytes)
        {
            try
            {
                lock (_globalLock)
                {
                    if (ReportSpeedEvent != null)
                    {
                        ReportSpeedEvent(dSpeedinBytes);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public XmlDocument xdocDownloadAction { get; set; }

        public void DoDownload(Dalvonia.CommonTypes.MachineInfo Info, List<RestoreWorkers.DownloadFileInfo> downloadList)
        {
            Debug.Print("\n\n******************* DownloadHandler.DoDownload \n");

            // A null or empty list, or null machine info, raises eventDownloadError with
            // ArgumentExceptions and sends nothing.
            if (downloadList == null || downloadList.Count == 0 || Info == null)
            {
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.ArgumentExceptions ,"Invalid argument specified to download");
                return;
            }

            _info = Info;
            _DownloadList = downloadList;

            vSendOnlineHandlerRequest(Info);
        }

        private void oBririRo_DownloadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isverify)
        {
            try
            {
                lock (_globalLock)
                {
                    if (eventDownloadProgress != null)
                        eventDownloadProgress(fileName, transferred, totalSize, fileCount, UploadedBuffer, lFileID);
                }
            }
            catch (Exception)
            {
            }
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            lock (_globalLock)
            {
                Debug.Print("\n\n----  oBririRo_ErrorOccured : ErrorCode {0} , Message {1} ----\n\n",errorCode,errorMessage);
                CoreStaticMembers.ologger.LogToFile("Download error: " + errorMessage, LogActionStatus.Failure, LogActionType.File);

                if (eventDownloadError != null)
                    eventDownloadError(errorCode);
            }
        }

        private void oBririRo_DownloadCompleteEvent(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
        }

        /// <summary>
        /// Adds one File element per list entry, holding source URL, destination, file ID, size and
        /// the IsRestore flag as 1 or 0. Exceptions are logged, and the document built so far,
        /// possibly null, is returned.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument xdocListDownloadAction = null;

            try
            {
                string sAccountBackupGuid = Guid.NewGuid().ToString();

                xdocListDownloadAction = xmlDocBuildActionHeader("Download", 1, "");



                XmlElement xActionNode = (XmlElement)xdocListDownloadAction.SelectSingleNode("OnlineApi/Action");

                foreach (var item in _DownloadList)
                {
                               
                    StringBuilder sbData = new StringBuilder();
                    sbData.Append("<Source><![CDATA[" + item.sURL + "]]></Source>");
                    sbData.Append("<Destination><![CDATA[" + item.sDownloadDestination + "]]></Destination>");
                    sbData.Append("<FiledID>" + item.fileID + "</FiledID>");
                    sbData.Append("<FileSize>" + item.size + "</FileSize>");
                    sbData.Append("<IsRestore>" + (IsRestore ? "1" : "0") + "</IsRestore>");

                    XmlElement xNodeFileSource = xdocListDownloadAction.CreateElement("File");

                    xNodeFileSource.InnerXml = sbData.ToString();

                    xActionNode.AppendChild(xNodeFileSource);
                
                }

            }
            catch (Exception ec)
            {
                CoreStaticMembers.ologger.LogToFile("DownloadFiles --- xDocCreateListFilesDownloadActionXML Exception ::: " + ec.Message, LogActionStatus.Failure, LogActionType.Generic);
            }

            return xdocListDownloadAction;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
