/*
 * Builds and sends an "UpdateBackupDate" request with the account email, password and machine
 * GUID, and passes the outcome on to this handler's events. vSendOnlineHandlerRequest attaches two
 * handlers to oBririRo, then gives it a settings document built with null settings, followed by
 * the action document. The error path also logs to file before forwarding. Both paths detach both
 * handlers after forwarding, so a later request starts with none attached.
 */
using System;
using System.Xml;
using System.Text;
using JalteTra;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Reflection;


namespace Dalvonia
{
    class UpdateBackupDate : OnlineHandlerBase
    {
        #region Public member

        public string sGetUserInfoXMLPath { get; set; }

        #endregion

        #region public events

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        /// <summary>
        /// Subscribing comes before vPrepareActions, so an outcome raised during that call is still
        /// handled.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            oBririRo.vPrepareActions(new XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(null,false,false)
                    , xDocCreateUpdateBackupDateActionXML(oMachineInfo)
            },true);
        }

        /// <summary>
        /// Logging comes first, so the error is recorded even if a subscriber to
        /// OnlineHandlerErrorEvent throws. Such a throw would skip the two detaching lines.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending SyncBackupRun request: " + errorCode + " " + errorMessage);
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        /// <summary>
        /// Forwards the result unchanged, then detaches both handlers. Removing the error handler
        /// as well keeps a later error from oBririRo from being forwarded for this finished
        /// request.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the header document from xmlDocBuildActionHeader with ClientXml added under
        /// OnlineApi/Action. Exceptions are logged with the full exception text rather than only
        /// the message, then swallowed. The header alone is returned, or null if the header build
        /// failed. A null oMachineInfo ends up here at the first property read.
        /// </summary>
        XmlDocument xDocCreateUpdateBackupDateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocResult = null;
            try
            {
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");  //1 is defined by API
                XmlElement xNodeAction = (XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");
                XmlElement xNodeClientXML = xDocResult.CreateElement("ClientXml");
                StringBuilder sbClientXMl = new StringBuilder();
                Settings oSettings = Settings.GetInstance();
                // If reading the program version throws, it happens
                // before any XML is built and is caught below.
                string buildNumber = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                sbClientXMl.Append("<Root><Settings>");
                sbClientXMl.Append("<Action>UpdateBackupDate</Action>");
                // Values sit in CDATA, so < or & in the email or password need no escaping. A
                // value containing ]]> would close the section early and could make the InnerXml
                // parse fail.
                sbClientXMl.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbClientXMl.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbClientXMl.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClientXMl.Append("</Settings></Root>");

                xNodeClientXML.InnerXml = sbClientXMl.ToString();
                xNodeAction.AppendChild(xNodeClientXML);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("UpdateBackupDate --- sCreateGetUserInfoActionXML Exception ::: " + ex, LogActionStatus.ACTION_FAILED, LogActionType.ACTION_TYPE_JOB);
            }

            return xDocResult;
        }
    }
}
