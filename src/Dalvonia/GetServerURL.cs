using System;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Asks the service which server URL this account should use: by the account e-mail
    /// (GetUserServerURL), or by a deployment token when one is set (GetServerURLByAccountToken).
    /// It needs explicit settings, set through SetSettings, before sending.
    /// </summary>
    public class GetServerURL : OnlineHandlerBase
    {
        #region "Members"

        private Settings thisSettings = null;
        private string _deploymentToken = null;
        #endregion


        #region OnlineHandlerBase Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        /// <summary>
        /// A non-empty token switches the request to GetServerURLByAccountToken.
        /// </summary>
        public void SetToken(string token)
        {
            _deploymentToken = token;
        }

        #region "Public methods"
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        #endregion

        #region IOnlineHandler Members

        /// <summary>
        /// Throws if SetSettings was not called. The handlers are first removed and then added, so
        /// each handler stays attached exactly once no matter how many times this runs.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            oBririRo.EventHandler.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.EventHandler.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // force explicit settings for this request
            oBririRo.ForceSettings();

            // SETTINGS should go first in the xmlDocuments array
            oBririRo.vPrepareActions(new XmlDocument[] {
                xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                xDocCreateServerURLActionXML(oMachineInfo)
            }, true);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// A response that carries a non-zero ErrorCode is reported as an error with an empty
        /// message. Otherwise the whole raw response is passed on as the completion result.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                XmlNode xNodeErrorCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeErrorCode != null)
                {
                    LanreNor.DalvoniaErrorCodes errorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(xNodeErrorCode.InnerText);
                    if (errorCode != LanreNor.DalvoniaErrorCodes.NO_ERROR)
                    {
                        OnlineHandlerErrorEvent(errorCode, "");
                        return;
                    }
                }

                OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }
            catch (Exception)
            { }
        }

        #endregion

        XmlDocument xDocCreateServerURLActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;

            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xElem = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xElemClientXml = xDoc.CreateElement("ClientXml");

                StringBuilder sbData = new StringBuilder();

                sbData.Append("<Root><Settings>");

                if (string.IsNullOrEmpty(_deploymentToken))
                {
                    sbData.Append("<Action>GetUserServerURL</Action>");
                }
                else
                {
                    sbData.Append("<Action>GetServerURLByAccountToken</Action>");
                    sbData.Append("<AccountToken><![CDATA[" + _deploymentToken + "]]></AccountToken>");
                }
                sbData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");

                sbData.Append("</Settings></Root>");

                xElemClientXml.InnerXml = sbData.ToString();

                if (xElem != null)
                    xElem.AppendChild(xElemClientXml);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("GetServerURL --- xDocCreateServerURLActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Critical);
            }
            return xDoc;
        }

        /// <summary>
        /// Always reports a match, so policy comparison never blocks this handler.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
