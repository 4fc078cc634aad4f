using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Text;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Asks the online service for a machine's backup policy by sending a settings document and a
    /// GetMachinePolicy meta function action through oBririRo.
    /// </summary>
    public class GetPolicy : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Each call adds the two handlers again, so calling this twice on one instance raises
        /// completion and error events twice per result.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // this is not a real WS it is used in order to use GetMachinePolicy webservice, this approach is selected because we don't want to create another child
            // class of OnlineHandlerBase for  GetMachinePolicy functionality... 

            this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // The settings document goes first and the action second; passing null settings is a
            // choice of the base class helper and is not checked here.
            this.oBririRo.vPrepareActions(new XmlDocument[]
                                                  {
                                                      this.xDocCreateSettingsXMLforOMCall(null, false, false),
                                                      this.xDocCreateGetUserPolicyActionXML(oMachineInfo)
                                                  }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Invoke throws NullReferenceException if no one subscribed to
            // OnlineHandlerErrorEvent, so subscribe before sending the request.
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent.Invoke(sMetaActionResult);
        }

        /// <summary>
        /// Returns null if building the header or the client XML throws; the exception is only
        /// logged, and the null goes into the action array.
        /// </summary>
        private XmlDocument xDocCreateGetUserPolicyActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocUserPolicyActionXML = null;

            try
            {
                string sRandomVerboseText = Guid.NewGuid().ToString();

                xDocUserPolicyActionXML = this.xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xElemApiAction = (XmlElement)xDocUserPolicyActionXML.SelectSingleNode("OnlineApi/Action");
                XmlElement xElemClientXML = xDocUserPolicyActionXML.CreateElement("ClientXml");

                StringBuilder sbClientXML = new StringBuilder();
                // Values are wrapped in CDATA so characters such as < or & in an email or password
                // do not break parsing, but a value containing ]]> would end the section early.
                sbClientXML.Append("<Root><Settings>");  // *** NOTE:: ROOT and SETTINGS  have been added to use the same parameters flow in webservices
                sbClientXML.Append("<Action>GetMachinePolicy</Action>");
                sbClientXML.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbClientXML.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbClientXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClientXML.Append("</Settings></Root>");

                // Setting InnerXml parses the string, so malformed content throws here and lands
                // in the catch below.
                xElemClientXML.InnerXml = sbClientXML.ToString();

                xElemApiAction.AppendChild(xElemClientXML);
            }
            catch (Exception oExc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Getolicy --- sCreateGetUserPolicyActionXML Exception ::: " + oExc.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Serial);
            }

            return xDocUserPolicyActionXML;
        }



        public override bool bComparePolicy(XmlNode xNodeData)
        {
            bool bRet = true;


            return bRet;
        }
    }
}
