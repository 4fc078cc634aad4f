/*
 * Sends the manager a Rename action built from old/new path pairs supplied at construction.
 * vSendOnlineHandlerRequest subscribes to the manager's rename-complete and error events once per
 * instance, then passes a settings document followed by the rename document from
 * xdocGenerateRenameGSXML. Errors are forwarded to this handler's error event, while
 * rename-complete results are received but not passed on.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using LanreNor;


namespace Dalvonia
{
    internal class Rename : OnlineHandlerBase
    {
        List<BackupManager.RenamedPath> _lstRenamedFiles;
        
        public Rename(List<BackupManager.RenamedPath> lstRenamedFile) 
        {
            _lstRenamedFiles = lstRenamedFile;
        }

        #region IOnlineDataHandler Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;

        #endregion

        #region IOnlineHandler Members
        /// <summary>
        /// Guards the subscriptions in vSendOnlineHandlerRequest so repeated sends on one instance
        /// attach the handlers only once; without it each extra send would add another subscription
        /// and raise the error event once more per error.
        /// </summary>
        bool bEventsSubscribed = false;


       

        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
            if(!bEventsSubscribed)
            {
            oBririRo.RenameFilesComplete+=new SharedEvents.RenameFilesCompleteDelegate(oBririRo_RenameFilesComplete);
            oBririRo.ErrorOccurred +=
                new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            
            bEventsSubscribed = true;
            }

            oBririRo.vPrepareActions(new XmlDocument[] {
               xDocCreateSettingsXMLforOMCall(null,false,false), 
                xdocGenerateRenameGSXML() }, true);
        }

        void oBririRo_RenameFilesComplete(Dictionary<string, bool> filesStates)
        {
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        #endregion

        private XmlDocument xdocGenerateRenameGSXML()
        {

            string sRenameLocaatePath = CommonTypes.CoreStaticMembers.oSettings.OnlinePurgeFolderPath;
      

            XmlDocument xDocRenameGs = xmlDocBuildActionHeader("Rename", 4, "");
            // Relies on the header document containing an OnlineApi/Action element, since every
            // Path element is appended to it.
            XmlElement xnodeAction = (XmlElement)xDocRenameGs.SelectSingleNode("OnlineApi/Action");

            foreach (BackupManager.RenamedPath item in _lstRenamedFiles)
            {
                

                // A pair is dropped only when both paths are empty; a pair with a new path of "a"
                // and an empty old path is still sent, with OldName set to an empty string.
                if(String.IsNullOrEmpty(item.sNewFilePath) && String.IsNullOrEmpty(item.sOldFilePath))
                    continue;
                
                XmlElement xnodeRenamePath = xDocRenameGs.CreateElement("Path");
                xnodeAction.AppendChild(xnodeRenamePath);

                // NewName is appended first and OldName inserted directly after it, so each Path
                // element carries NewName then OldName.
                XmlAttribute xnodePathAttrNewFile = xDocRenameGs.CreateAttribute("NewName");
                xnodePathAttrNewFile.Value = (item.sNewFilePath);
                xnodeRenamePath.Attributes.Append(xnodePathAttrNewFile);

                XmlAttribute xnodePathAttrOldFile = xDocRenameGs.CreateAttribute("OldName");
                xnodePathAttrOldFile.Value = (item.sOldFilePath);
                xnodeRenamePath.Attributes.InsertAfter(xnodePathAttrOldFile, xnodePathAttrNewFile);
            }
            CommonTypes.CoreStaticMembers.ologger.LogToFile(
               "Rename request: " + xDocRenameGs.InnerText);

            return xDocRenameGs;
        }
    }
}
