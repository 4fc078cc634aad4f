/*
 * Runs a folder sync request through oBririRo and relays its many outcome events. On the first
 * send, six callbacks are attached once, guarded by bEventsSubscribed. Each send queues a settings
 * document followed by a NewFolder action that carries the temporary folder path from the shared
 * settings. De-duplication failures, upload completion, lists of deleted web files, user flag
 * changes and errors are each passed to the matching event on this handler. Upload completion also
 * raises one progress report marked Completed at 100 percent, and completion of the de-dup queue
 * is reported as the result string newfolderComplete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using DordeLix;
using JalteTra;
using System.IO;
using LanreNor;

namespace Dalvonia
{
    internal class newfolder : OnlineHandlerBase
    {
        #region OnlineHandlerBase Members

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        public override event OnlineHandlerBase.DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;

        public override event OnlineHandlerBase.UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        public override event OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        public override event OnlineHandlerBase.OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        #endregion

        #region IOnlineHandler Members

        /// <summary>
        /// The flag lets later sends reuse the first subscription. No callback is ever detached, so
        /// all six keep firing for later requests on the same oBririRo.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // subscribing only one time
            if (bEventsSubscribed == false)
            {
                bEventsSubscribed = true;
                oBririRo.EventHandler.FilesDeDuplicationCheck += new LanreNor.SharedEvents.DeDuplicationCheckDelegate(oBririRo_Failednewfolder);
                oBririRo.EventHandler.CheckDeDupQueCompleteEvent += new LanreNor.SharedEvents.CheckDeDpQueComplete(oBririRo_ChecknewfolderCompleteEvent);
                oBririRo.EventHandler.UploadMultiFilesComplete += new LanreNor.SharedEvents.MultiFilesCompleteDelegate(oBririRo_newfolderComplete);
                oBririRo.EventHandler.WebDeletedFilesCompleteEvent += new LanreNor.SharedEvents.WebDeletedFilesComplete(oBririRo_WebDeletedFilesCompleteEvent);
                oBririRo.EventHandler.UserFlagsUpdateEvent += new LanreNor.SharedEvents.UserFlagsUpdate(oBririRo_UserFlagsUpdateEvent);
                oBririRo.EventHandler.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            }

            oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(null,false,false),
                xDocCreateFolderSyncActionXML(),
                }, true);
        }

        void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }

        void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        /// <summary>
        /// The de-dup queue completion carries no data, so subscribers get the fixed string
        /// newfolderComplete as the action result.
        /// </summary>
        void oBririRo_ChecknewfolderCompleteEvent()
        {
            OnlineHandlerActionCompleteEvent("newfolderComplete");
        }

        /// <summary>
        /// Forwards the four arrays unchanged and always passes false as the final argument.
        /// </summary>
        void oBririRo_Failednewfolder(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer)
        {
            DeDuplicationFailedEvent(filesName, errorCode, sArrFilesGUIDz, sArrFilesIDzFromServer, false);
        }

        /// <summary>
        /// Subscribers get the upload result before the progress report is raised. For one file the
        /// count is 1; otherwise it is the array length, while the name always comes from the first
        /// entry. For example, three uploads report the first file's decoded name with nFilesCount
        /// 3.
        /// </summary>
        void oBririRo_newfolderComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("oBririRo_newfolderComplete - ENTER");
            UploadFilesCompleteEvent(filesName, errorCode);

            if (filesName.Length == 1)
            {
                BackupProgressInfo info = new BackupProgressInfo();
                // File names arrive Base64 encoded and are decoded as UTF-8 before use.
                info.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                // Path.GetFileName keeps only the last path segment, so C:\data\a.txt becomes
                // a.txt.
                info.sFileName = Path.GetFileName(info.sFullFileName);
                info.enumProgressState = BackupProgressState.Completed;
                info.dFileProgressPercentage = 100;
                info.nFilesCount = 1;
                OnlineHandlerActionProgressEvent(info);
            }
            else
            {
                BackupProgressInfo info = new BackupProgressInfo();
                info.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                info.sFileName = Path.GetFileName(info.sFullFileName);
                info.enumProgressState = BackupProgressState.Completed;
                info.dFileProgressPercentage = 100;
                info.nFilesCount = filesName.Length;
                OnlineHandlerActionProgressEvent(info);
            }
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on input that is not valid Base64.
        /// Nothing here catches it, so it reaches the caller of the upload callback.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        void oBririRo_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
        }

        /// <summary>
        /// Errors are forwarded with no detaching, matching the one-time subscription made on the
        /// first send.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        #endregion

        #region IPolicyComparator Members

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        #endregion


        /// <summary>
        /// Builds a NewFolder header and adds a DeDupTempDirDirectory element whose text is the
        /// configured temporary folder path. Failures are logged, and xDoc is returned as it
        /// stands.
        /// </summary>
        XmlDocument xDocCreateFolderSyncActionXML()
        {
            XmlDocument xDoc = null;

            try
            {
                xDoc = xmlDocBuildActionHeader(
                    "NewFolder",
                    1, ""); //always

                XmlElement xElem = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xElemClientXml = xDoc.CreateElement("DeDupTempDirDirectory");

                // InnerText stores the path as text and escapes characters such as &. Unlike the
                // InnerXml used by the other handlers, it never parses the path as markup.
                xElemClientXml.InnerText = CoreStaticMembers.oSettings.FoldersTempFolderPath;

                xElem.AppendChild(xElemClientXml);

            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("newfolder --- xDocCreateFolderSyncActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Critical);
            }
            return xDoc;
        }

        /// <summary>
        /// Starts false for every instance, so each new newfolder attaches its own callbacks on its
        /// first send.
        /// </summary>
        bool bEventsSubscribed = false;
    }
}
