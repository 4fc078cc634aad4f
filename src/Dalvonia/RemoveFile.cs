/*
 * Builds and sends a request asking the Dalvonia Manager to remove a list of paths supplied at
 * construction. vSendOnlineHandlerRequest subscribes to the manager's meta-function-complete and
 * error events, then passes it a settings document followed by the RemoveFiles action document
 * from xDocCreateSkipFileXML. Completion results and errors from the manager are relayed unchanged
 * to this handler's own events, and bCheckStatus decides on a resend purely from whether a lock
 * file is absent.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using LanreNor;
namespace Dalvonia
{
    internal class RemoveFile : OnlineHandlerBase
    {
        /// <summary>
        /// Read only when the request document is built, so paths added to the list before sending
        /// are included.
        /// </summary>
        List<string> _lstRemovedFiles;

        public RemoveFile(List<string> lstRemovedFiles)
        {
            _lstRemovedFiles = lstRemovedFiles;
        }

        #region IOnlineDataHandler Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region IOnlineHandler Members

        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred +=
                new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.vPrepareActions(new XmlDocument[] { 
             xDocCreateSettingsXMLforOMCall(null,false,false), 
                xDocCreateSkipFileXML(oMachineInfo) }, true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }


        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Forwards the raw result without inspecting any error code; it is raised without a
            // null check, so a completion subscriber must be attached before sending.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// This method checks if the account have any unfinished purge and needs a resend
        /// </summary>
        /// <param name="sLockFilePath"></param>
        /// <returns></returns>
        public override bool bCheckStatus(string sLockFilePath)
        {
            // True only when no file exists at sLockFilePath; an existing lock file gives false.
            return File.Exists(sLockFilePath) ? false : true;
        }

        #endregion
        /// <summary>
        /// Creates document containing RemoveFiles action XML
        /// </summary>
        /// <returns>XML Document</returns>
        XmlDocument xDocCreateSkipFileXML(CommonTypes.MachineInfo oMachineInfo)
        {

            string sLocaatePath = "";

            sLocaatePath = CommonTypes.CoreStaticMembers.oSettings.OnlinePurgeFolderPath;

            XmlDocument xDocSkipFile = xmlDocBuildActionHeader("RemoveFiles", 4, "");
            XmlElement xnodeAction = (XmlElement)xDocSkipFile.SelectSingleNode("OnlineApi/Action");

            // Each path becomes a Path element carrying the value in its own Path attribute, under
            // OnlineApi/Action; an empty list yields an action element with no children.
            foreach (string sPath in _lstRemovedFiles)
            {
                XmlElement xnodeSkipPath = xDocSkipFile.CreateElement("Path");
                xnodeAction.AppendChild(xnodeSkipPath);

                XmlAttribute xattrPath = xDocSkipFile.CreateAttribute("Path");
                xattrPath.Value = sPath;
                xnodeSkipPath.Attributes.Append(xattrPath);
                
            }

            return xDocSkipFile;
        }
    }
}
