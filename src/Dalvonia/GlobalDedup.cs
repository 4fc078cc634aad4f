/*
 * Sends a CheckDeDuplication action to oBririRo and turns oBririRo's events into this handler's
 * events: dedup results, queue completion, upload completion, web-deleted files, user flag
 * changes, removed items and errors. oBririRo's handlers are attached once, on the first request,
 * and later requests only queue new action documents. Upload completion also raises a synthetic
 * BackupComplete progress event so listeners of progress updates see the finished upload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;
using System.IO;

using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Relays dedup check results, upload completion, web deleted files, user flag changes, removed
    /// items and errors from oBririRo to the application.
    /// </summary>
    class GlobalDeDup : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;

        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        public override event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        /// <summary>
        /// Guards the subscriptions below. Without it, every request would attach another copy of
        /// each handler, and each oBririRo event would then be relayed once per request sent.
        /// </summary>
        bool bEventsSubscribed = false;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;

                this.oBririRo.FilesDeDuplicationCheck += new SharedEvents.DeDuplicationCheckDelegate(oBririRo_FilesDeDuplicationCheck);
                this.oBririRo.CheckDeDupQueCompleteEvent += new SharedEvents.CheckDeDpQueComplete(oBririRo_CheckDeDupQueCompleteEvent);
                this.oBririRo.UploadMultiFilesComplete += new SharedEvents.MultiFilesCompleteDelegate(oBririRo_UploadMultiFilesComplete);
                this.oBririRo.WebDeletedFilesCompleteEvent += new SharedEvents.WebDeletedFilesComplete(oBririRo_WebDeletedFilesCompleteEvent);
                this.oBririRo.UserFlagsUpdateEvent += new SharedEvents.UserFlagsUpdate(oBririRo_UserFlagsUpdateEvent);
                this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                this.oBririRo.RemoveItemEvent += new SharedEvents.RemoveItemDelegate(OBririRo_RemoveItemEvent);
            }

            // Each call queues the settings document, built with no Settings object, ahead of the
            // dedup action document.
            this.oBririRo.vPrepareActions(new XmlDocument[]
                                                  {
                                                      this.xDocCreateSettingsXMLforOMCall(null, false, false),
                                                      this.xDocCreateDeDupActionXML()
                                                  }, true);
        }

        private void OBririRo_RemoveItemEvent(string filePath, string guid)
        {
            // Unlike the other relays, this one checks for subscribers first, so a removed item
            // with no listener is silently dropped.
            if (RemoveDeletedItemEvent != null) RemoveDeletedItemEvent(filePath, guid);
        }

        private void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            this.OnlineHandlerUserFlagsUpdatedEvent.Invoke(nFlags);
        }

        private void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            this.OnlineHandlerWebDeletedFilesCompleteEvent.Invoke(lstWebDeletedFiles);

        }

        private void oBririRo_CheckDeDupQueCompleteEvent()
        {
            // Queue completion carries no data, so it is reported through the generic completion
            // event with the fixed string "DeDupQueComplete" as the result.
            this.OnlineHandlerActionCompleteEvent.Invoke("DeDupQueComplete");
        }

        private void oBririRo_FilesDeDuplicationCheck(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer)
        {
            // The four arrays are passed through unchanged, and the fifth argument is always false
            // from this handler.
            DeDuplicationFailedEvent.Invoke(filesName, errorCode, sArrFilesGUIDz,sArrFilesIDzFromServer, false);
        }

        private void oBririRo_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            //***************************************************************
            // this function causes a fake progress state to be invoked. this is done to update Status text of naffy when single or multi files are uploaded.
            //***************************************************************

            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("oBririRo_UploadMultiFilesComplete - ENTER");

            // Debug.Print is compiled only into DEBUG builds, so these trace lines do not run in
            // release builds.
            Debug.Print("\n\n******** Dalvonia.GlobalDeDup.oBririRo_UploadMultiFilesComplete   HAS BEEN CALLED for {0} fileNames and errorCodes. now Invoke ==> {1}  \n\n", filesName.Length, UploadFilesCompleteEvent.ToString());

            this.UploadFilesCompleteEvent.Invoke(filesName, errorCode);

            Debug.Print("\n\n******** Dalvonia.GlobalDeDup.oBririRo_UploadMultiFilesComplete ... After invoking UploadFilesCompleteEvent  ({0})\n\n", this.UploadFilesCompleteEvent.Method.ToString());

            //*** create a fake progress state
            if (filesName.Length == 1)
            {
                BackupProgressInfo oBackProgInfoForFake = new BackupProgressInfo();

                oBackProgInfoForFake.sFullFileName = sDecodeFrom64(filesName[0].sFileName);

                oBackProgInfoForFake.sFileName = Path.GetFileName(oBackProgInfoForFake.sFullFileName);

                oBackProgInfoForFake.enumProgressState = BackupProgressState.BackupComplete;

                oBackProgInfoForFake.dFileProgressPercentage = 100;

                oBackProgInfoForFake.nFilesCount = 1;

                this.OnlineHandlerActionProgressEvent.Invoke(oBackProgInfoForFake);

            }
            else
            {
                BackupProgressInfo oBackProgInfoForFake = new BackupProgressInfo();

                oBackProgInfoForFake.sFullFileName = sDecodeFrom64(filesName[0].sFileName);

                oBackProgInfoForFake.sFileName = Path.GetFileName(oBackProgInfoForFake.sFullFileName);

                oBackProgInfoForFake.enumProgressState = BackupProgressState.BackupComplete;

                oBackProgInfoForFake.dFileProgressPercentage = 100;

                oBackProgInfoForFake.nFilesCount = filesName.Length;

                this.OnlineHandlerActionProgressEvent.Invoke(oBackProgInfoForFake);

            }

        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // This handler does not support policy comparison, so any call to it throws.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Converts a Base64 string to bytes and reads those bytes as UTF-8 text. Input that is not
        /// valid Base64 makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] todecode_byte = Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(todecode_byte);
        }


        private void oBririRo_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent.Invoke(errorCode,errorMessage);
        }


        /// <summary>
        /// Builds the CheckDeDuplication action with one DeDupTempDirDirectory child that holds the
        /// temp folder path from the shared settings. If the header call throws, the logged catch
        /// leaves the result null. If a later step throws, the header is returned without the
        /// child.
        /// </summary>
        private XmlDocument xDocCreateDeDupActionXML()
        {
            XmlDocument xDocDeDupActionXML = null;

            try
            {
               xDocDeDupActionXML = this.xmlDocBuildActionHeader("CheckDeDuplication", 1, "");

                XmlElement xElemApiAction = (XmlElement)xDocDeDupActionXML.SelectSingleNode("OnlineApi/Action");
            
                // Unlike the Base64 names in the upload results, the folder path is set through
                // InnerText. Characters in it are therefore escaped and not parsed as markup.
                XmlElement xElemClientXML = xDocDeDupActionXML.CreateElement("DeDupTempDirDirectory");

                xElemClientXML.InnerText = CommonTypes.CoreStaticMembers.oSettings.DeDupTempFolderPath;

                xElemApiAction.AppendChild(xElemClientXML);
            }
            catch (Exception oExc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("GlobalDeDup --- sCreateDeDupActionXML Exception ::: " + oExc.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Serial);
            }

            return xDocDeDupActionXML;
        }
    }
}
