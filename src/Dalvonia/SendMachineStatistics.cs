/*
 * Requests that the Dalvonia Manager run the SendMachineStatistics meta function for one machine.
 * vSendOnlineHandlerRequest subscribes to the manager's meta-function-complete and error events,
 * then passes a settings document followed by a MetaFunction action whose ClientXml child holds
 * the action name, account credentials, machine GUID and two fixed flags. The manager's result
 * string and error notifications go straight to this handler's own completion and error events
 * without parsing.
 */
using System;
using System.Xml;
using System.Text;

using LanreNor;

namespace Dalvonia
{
    class SendMachineStatistics : OnlineHandlerBase
    {
        #region IOnlineDataHandler Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        #region IOnlineHandler Members

        /// <summary>
        /// Send the online handler Request to the underlying Dalvonia Manager
        /// </summary>
        /// <param name="oMachineInfo"></param>
        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
            //subscribe to relevant event
             oBririRo.MetaFunctionCompleteEvent+=new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
             oBririRo.ErrorOccurred +=
                 new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.vPrepareActions(new XmlDocument[] { 
                xDocCreateSettingsXMLforOMCall(null,false,false),
                xdocCreateSendMachineStatisticsActionXML(oMachineInfo) }, true);
        }

        public override bool bComparePolicy(XmlNode xndoDataFromPolicyXML)
        {
            throw new NotImplementedException();
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Raised directly with the result string; with no subscriber the delegate is null and
            // the call throws, so a completion handler must be attached before sending.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

  

        /// <summary>
        /// Creates document containing SendMachineStatistics action XML
        /// </summary>
        /// <returns>XML Document</returns>
        private XmlDocument xdocCreateSendMachineStatisticsActionXML(CommonTypes.MachineInfo oMachineInfo)
        {

            XmlDocument xDocSendMashineStatisticsActionXML = null;
            try
            {
                string randomnumber = Guid.NewGuid().ToString();
                xDocSendMashineStatisticsActionXML = xmlDocBuildActionHeader("MetaFunction", 1, "");
                // Finds the Action element created by the header; ClientXml is attached to it as
                // the last step of the try block.
                XmlElement xnodeAction = (XmlElement)xDocSendMashineStatisticsActionXML.SelectSingleNode("OnlineApi/Action");

                XmlElement xnodeClientXml = xDocSendMashineStatisticsActionXML.CreateElement("ClientXml");

                // The settings are assembled as text and parsed once through InnerXml, so the
                // finished string must be well-formed XML with Root as its single top element.
                StringBuilder xmlBuildSendMachineStatistics = new StringBuilder();
                xmlBuildSendMachineStatistics.Append("<Root><Settings>");

                xmlBuildSendMachineStatistics.Append("<Action>SendMachineStatistics</Action>");

                // The manager reads the credentials from AccountEmail and AccountPassWord.
                xmlBuildSendMachineStatistics.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xmlBuildSendMachineStatistics.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");

                // CDATA sections let values containing characters such as < or & go through
                // parsing as plain text without escaping.
                xmlBuildSendMachineStatistics.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                // Both flags are constants, sent the same for every machine whatever oMachineInfo
                // holds.
                xmlBuildSendMachineStatistics.Append("<EnableStreaming>1</EnableStreaming>");  //hotfix
                xmlBuildSendMachineStatistics.Append("<CustomEnc>0</CustomEnc>");  //hotfix

                xmlBuildSendMachineStatistics.Append("</Settings></Root>");

                xnodeClientXml.InnerXml = xmlBuildSendMachineStatistics.ToString();

                xnodeAction.AppendChild(xnodeClientXml);

            }
            catch (Exception e)
            {
                // Failures are logged and the method still returns: null if the header could not
                // be built, or the header document without ClientXml if a later step such as the
                // InnerXml parse failed.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Getolicy --- sCreateSendMachineStatisticsActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);
            }
            return xDocSendMashineStatisticsActionXML;
        }

        #endregion
    }
}
