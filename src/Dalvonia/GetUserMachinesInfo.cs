/*
 * Builds and sends a "GetUserMachinesInfo" request and passes its outcome on to this handler's
 * events. vSendOnlineHandlerRequest attaches two handlers to oBririRo and gives it a settings
 * document built from the _Settings field, followed by the action document from
 * xDocCreateGetUserMachinesInfoActionXML. The action document sends the account email, password
 * and machine GUID, plus empty MachineName and IsOneMachine fields.
 */
using System;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Xml;
using System.Text;

namespace Dalvonia
{
    /// <summary>
    /// This class tries to get user info (machine name, GUID, registration time (resgion) and ...)
    /// </summary>
    public class GetUserMachinesInfo : OnlineHandlerBase
    {

        #region Public Members

        /// <summary>
        /// Starts as the shared Settings.GetInstance() object, and SetSettings can replace it. It
        /// is read only when vSendOnlineHandlerRequest builds the settings document, so any
        /// replacement must happen before that call.
        /// </summary>
        Settings _Settings = Settings.GetInstance();

        public string sGetUserInfoXMLPath { get; set; }

        #endregion

        #region public events

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        /// <summary>
        /// Replaces the settings used for the next request. Passing null means
        /// xDocCreateSettingsXMLforOMCall receives null, which is the value the other handlers
        /// pass.
        /// </summary>
        public void SetSettings(Settings AppSettings)
        {
            _Settings = AppSettings;
        }
        #endregion

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            oBririRo.vPrepareActions
            (
                new XmlDocument[] 
                            { 
                                xDocCreateSettingsXMLforOMCall(_Settings,false,false)
                                ,xDocCreateGetUserMachinesInfoActionXML(oMachineInfo) 
                            }
            , true);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the header from xmlDocBuildActionHeader with a ClientXml element added under
        /// OnlineApi/Action. An exception is logged and swallowed, and the method returns the
        /// header alone, or null if the header could not be built. A null oMachineInfo throws at
        /// the first property read and takes that path.
        /// </summary>
        XmlDocument xDocCreateGetUserMachinesInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocResult = null;
            try
            {
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");  //1 is defined by API

                XmlElement xNodeAction = (XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");
                XmlElement xNodeClientXML = xDocResult.CreateElement("ClientXml");
                StringBuilder sbClientXMl = new StringBuilder();

                sbClientXMl.Append("<Root><Settings>");
                sbClientXMl.Append("<Action>GetUserMachinesInfo</Action>");
                sbClientXMl.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbClientXMl.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbClientXMl.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // MachineName and IsOneMachine are always sent as empty CDATA sections, for
                // example <MachineName><![CDATA[]]></MachineName>, so the elements are present but
                // carry no value.
                sbClientXMl.Append("<MachineName><![CDATA[" + string.Empty + "]]></MachineName>");
                sbClientXMl.Append("<IsOneMachine><![CDATA[" + string.Empty + "]]></IsOneMachine>");
                sbClientXMl.Append("</Settings></Root>");

                // InnerXml parses the string. The CDATA wrapping lets the email and password hold
                // characters such as < or & without escaping, though a value containing ]]> would
                // close the section early.
                xNodeClientXML.InnerXml = sbClientXMl.ToString();
                xNodeAction.AppendChild(xNodeClientXML);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, LogActionStatus.ACTION_FAILED, LogActionType.ACTION_TYPE_JOB);
            }

            return xDocResult;
        }
    }
}
