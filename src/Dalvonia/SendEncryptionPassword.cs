/*
 * Builds and sends a "SetMachineEncryption" request. It carries the account credentials, an
 * encryption password, a custom-encryption flag, a stream flag and the machine GUID.
 * vSendOnlineHandlerRequest attaches handlers to oBririRo and gives it a settings document built
 * with null settings, followed by the action document. Completion and error are forwarded to this
 * handler's events as received.
 */
using System;
using System.Text;
using System.Xml;
using JalteTra;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    class SendEncryptionPassword : OnlineHandlerBase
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
        /// The handlers are attached before vPrepareActions, so an outcome raised while that call
        /// runs still reaches them.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            oBririRo.vPrepareActions(new XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(null,false,false)
                    , xDocCreateSetMachineEncryptionActionXML(oMachineInfo)
            }, true);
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
        /// Returns the header from xmlDocBuildActionHeader with ClientXml added under
        /// OnlineApi/Action. On an exception the message is logged, and the header alone is
        /// returned, or null if the header build failed. A null oMachineInfo throws at the first
        /// property read and ends up there.
        /// </summary>
        XmlDocument xDocCreateSetMachineEncryptionActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocResult = null;
            try
            {
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");  //1 is defined by API
                XmlElement xNodeAction = (XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");
                Settings settings = Settings.GetInstance();
                XmlElement xNodeClientXML = xDocResult.CreateElement("ClientXml");
                StringBuilder sbClientXMl = new StringBuilder();
                sbClientXMl.Append("<Root><Settings>");
                sbClientXMl.Append("<Action>SetMachineEncryption</Action>");
                sbClientXMl.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbClientXMl.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbClientXMl.Append("<EncryptionPassword><![CDATA[" + oMachineInfo.EncryptionPassWord + "]]></EncryptionPassword>");
                // Concatenating a bool gives "True" or "False", so a custom-encryption machine
                // sends True inside the IsCustomEncryption CDATA section.
                sbClientXMl.Append("<IsCustomEncryption><![CDATA[" + oMachineInfo.IsCustomEncryption + "]]></IsCustomEncryption>");
                // EnableStream depends on the flag. With custom encryption it copies the
                // configured settings._Configurations.EnableStream; otherwise it is fixed at True.
                // So for IsCustomEncryption false the request carries False and True, whatever the
                // configuration says.
                if (oMachineInfo.IsCustomEncryption)
                    sbClientXMl.Append("<EnableStream><![CDATA[" + settings._Configurations.EnableStream + "]]></EnableStream>");
                else        //default state for SendEncPass call.
                    sbClientXMl.Append("<EnableStream><![CDATA[" + true + "]]></EnableStream>");
                sbClientXMl.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClientXMl.Append("</Settings></Root>");

                // InnerXml parses the built string. CDATA lets passwords hold < or & unescaped,
                // but a value containing ]]> would end its section early.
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
