/*
 * Sends one CMF action to the shared online manager and reports the server's error code back
 * through CMFComplete. vSendOnlineHandlerRequest subscribes to the manager's completion and error
 * events. It then hands vPrepareActions a two-document array: a settings document built with no
 * settings first, then an action document carrying the account email, password and machine GUID.
 * The reply arrives later in the completion handler, which reads /OnlineApi/Response/ErrorCode.
 * Manager errors go to OnlineHandlerErrorEvent instead, and both handlers are unsubscribed.
 */
using System;
using System.Linq;
using System.Text;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Xml;

namespace Dalvonia
{
    class CMF : OnlineHandlerBase
    {
        public delegate void ReauthConfirmCompleteDelegate(DalvoniaErrorCodes code);
        /// <summary>
        /// Raised once per reply. It carries either the server's ErrorCode or
        /// OnlineMngr_InvalidResponseOrNoInternet when the reply has no ErrorCode node.
        /// </summary>
        public event ReauthConfirmCompleteDelegate CMFComplete;
        public string sGetUserInfoXMLPath { get; set; }

        #region Events and Delegates
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        #region Implementing of abstract methods
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Any earlier subscription is removed before adding, so repeated calls keep exactly
            // one subscription on the shared manager.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // prepare the xml structure for the setting the iEnumCallType type of web request
            XmlDocument[] xSettingDocument = { xDocCreateSettingsXMLforOMCall(null), xDocCreateCMFActionXML(oMachineInfo) };
            // pass the call structure to the Dalvonia Manager for onward processing
            oBririRo.vPrepareActions(xSettingDocument);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: "+errorCode+" "+errorMessage);
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
            // Detaching both handlers here means this instance receives no further manager events
            // until vSendOnlineHandlerRequest subscribes again.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            XmlDocument xDoc = new XmlDocument();
            // Malformed reply text makes LoadXml throw an XmlException, which is not caught in
            // this handler and goes back to whoever raised the event.
            xDoc.LoadXml(sMetaActionResult);
            LanreNor.DalvoniaErrorCodes result = DalvoniaErrorCodes.None;

            XmlNode resultNode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            if (resultNode != null)
            {
                // The text must be an integer string or Convert.ToInt32 throws. The cast accepts
                // any integer, even one with no named enum member.
                result = (DalvoniaErrorCodes)Convert.ToInt32(resultNode.InnerText);
                CMFComplete(result);
            }
            else
            {
                
                CoreStaticMembers.ologger.LogError("No error code specified in response from online manager");
                // On this path and on the success path the handlers stay subscribed; only the
                // error handler removes them.
                CMFComplete(DalvoniaErrorCodes.OnlineMngr_InvalidResponseOrNoInternet);
                return;
            }
        }
        #endregion

        #region Data-sanity Checking
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // This handler does no policy comparison, so any call fails with
            // NotSupportedException.
            throw new NotSupportedException();
        }
        #endregion

        #region Xml helper methods

        /// <summary>
        /// Creates a the structure for the mandatory xml document for making an online call of type CMF.
        /// </summary>
        private XmlDocument xDocCreateCMFActionXML(MachineInfo oMachineInfo)
        {
            //Creates a xml document for action of type CMF
            XmlDocument xDocOnlineManager_GetUserInfo = null;
            try
            {
                // The base helper creates the OnlineApi document, and its Action node is where
                // ClientXml is attached below.
                xDocOnlineManager_GetUserInfo = xmlDocBuildActionHeader("MetaFunction", 1);
                XmlElement xElementAction = (XmlElement)xDocOnlineManager_GetUserInfo.SelectSingleNode("OnlineApi/Action");
                if (xElementAction == null)
                    throw new Exception("Failed getting action node");

                XmlElement ClientXml = xDocOnlineManager_GetUserInfo.CreateElement("ClientXml");


                StringBuilder ClientXmlBuilder = new StringBuilder();
                ClientXmlBuilder.Append("<Root><Settings>");

                //Add the action type
                ClientXmlBuilder.Append("<Action>CMF</Action>");

                // Each value is wrapped in CDATA so characters such as < or & in the email or
                // password need no escaping.
                ClientXmlBuilder.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                ClientXmlBuilder.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                ClientXmlBuilder.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                ClientXmlBuilder.Append("</Settings></Root>");

                // InnerXml parses the assembled string into child nodes. If parsing fails, the
                // catch below logs it and the document is returned without ClientXml.
                ClientXml.InnerXml = ClientXmlBuilder.ToString();

                //Append child
                xElementAction.AppendChild(ClientXml);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ReauthConfirm --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Login);
            }
            // Null if the header helper threw, because the catch only logs and does not build a
            // fallback.
            return xDocOnlineManager_GetUserInfo;
        }

        #endregion

    }
}
