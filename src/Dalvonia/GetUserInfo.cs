/*
 * Builds a GetUserInfo request and passes it to oBririRo, then relays oBririRo's completion result
 * string or error to this handler's own events. A request is two XML documents queued together:
 * the settings document from the base class, built from _Settings, followed by a MetaFunction
 * action whose ClientXml carries the account and machine identifiers.
 */
using System;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using LanreNor;
using Ionic.Zip;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public partial class GetUserInfo : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Starts as the shared Settings instance. It is read only when a request is sent, so
        /// SetSettings must be called before vSendOnlineHandlerRequest to affect that request.
        /// </summary>
        private Settings _Settings = Settings.GetInstance();

        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // The settings document goes first and the action document second in the array handed
            // to vPrepareActions.
            this.oBririRo.vPrepareActions(new XmlDocument[]
                                                  {
                                                      this.xDocCreateSettingsXMLforOMCall(_Settings, false, false),
                                                      this.xDocCreateGetUserInfoActionXML(oMachineInfo)
                                                  }, true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent.Invoke(sMetaActionResult);
        }


        /// <summary>
        /// Builds a MetaFunction action header and appends a ClientXml element under
        /// OnlineApi/Action. On any exception the message is logged and whatever document exists is
        /// returned: null if the header itself failed, otherwise a header without ClientXml.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocUserInfoActionXML = null;

            try
            {               
                xDocUserInfoActionXML = this.xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xElemApiAction = (XmlElement)xDocUserInfoActionXML.SelectSingleNode("OnlineApi/Action");
                XmlElement xElemClientXML = xDocUserInfoActionXML.CreateElement("ClientXml");

                StringBuilder sbClientXML = new StringBuilder();
                sbClientXML.Append("<Root><Settings>");  // *** NOTE:: ROOT and SETTINGS  have been added to use the same parameters flow in webservices
                sbClientXML.Append("<Action>GetUserInfo</Action>");
                // CDATA lets values containing characters such as & or < pass without escaping.
                sbClientXML.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbClientXML.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbClientXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // MachineName and IsOneMachine are sent as empty CDATA sections.
                sbClientXML.Append("<MachineName><![CDATA[" + string.Empty + "]]></MachineName>");
                sbClientXML.Append("<IsOneMachine><![CDATA[" + string.Empty + "]]></IsOneMachine>");
                sbClientXML.Append("</Settings></Root>");

                // InnerXml parses the string, so malformed markup throws an XmlException here,
                // which the catch below logs.
                xElemClientXML.InnerXml = sbClientXML.ToString();

                xElemApiAction.AppendChild(xElemClientXML);

            }
            catch (Exception oExc)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + oExc.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Serial);
            }

            return xDocUserInfoActionXML;
        }


        public string sGetUserInfoXMLPath { get; set; }
    }
}
