/*
 * Sends a GetDeletedFiles request to the online service through the inherited oBririRo object and
 * relays its answer. vSendOnlineHandlerRequest hooks the completion and error events, then passes
 * a settings document followed by an action document to vPrepareActions. The action document
 * carries the account email, password and machine GUID inside a ClientXml element. The result
 * string or error code comes back through this handler's own events.
 */
using System;
using System.Xml;
using System.Text;
using LanreNor;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using System.IO;
using Platforms;

using System.Linq;
using BririRo;
using System.Windows.Forms;

namespace Dalvonia
{
    /// <summary>
    /// This function allows client to recover deleted files from the last backups
    /// </summary>
    internal class GetDeletedFiles : OnlineHandlerBase
    {

        /// <summary>
        /// Each call adds another pair of subscriptions, so calling it twice on one instance relays
        /// every later result twice.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            List<XmlDocument> _xdocs = new List<XmlDocument>();
            _xdocs.Add(xDocCreateSettingsXMLforOMCall());
            _xdocs.Add(xDocCreateGetDeletedFilesActionXML(oMachineInfo));

            oBririRo.vPrepareActions(_xdocs.ToArray(), true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Invoke is called without a null check, so a listener must be attached to
            // OnlineHandlerErrorEvent before the request is sent.
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent.Invoke(sMetaActionResult);
        }

        public override bool bCheckStatus(string sLockFilePath)
        {
            // Returns true when no file exists at sLockFilePath and false when one does.
            if (!File.Exists(sLockFilePath))
                return true;

            return false;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private XmlDocument xDocCreateGetDeletedFilesActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdoc = null;
            try
            {
                string xGuid = Guid.NewGuid().ToString();
                xdoc = xmlDocBuildActionHeader("MetaFunction", 1);
                XmlElement elementMetaAction = (XmlElement)xdoc.SelectSingleNode("OnlineApi/Action");
                XmlElement settingNode = xdoc.CreateElement("ClientXml");

                StringBuilder XMLsettings = new StringBuilder();
                XMLsettings.Append("<Root><Settings>");
                XMLsettings.Append("<Action>GetDeletedFiles</Action>");
                // Values sit in CDATA sections so characters such as < and & need no escaping; a
                // value containing ]]> makes the InnerXml assignment throw, which the catch only
                // logs.
                XMLsettings.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                XMLsettings.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                XMLsettings.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                XMLsettings.Append("</Settings></Root>");

                settingNode.InnerXml = XMLsettings.ToString();
                elementMetaAction.AppendChild(settingNode);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Activate --- sCreateActivateActionXML Exception ::: " + ex.Message);
            }
            // Returns null if building the header threw, otherwise the header with or without
            // ClientXml.
            return xdoc;
        }

        private int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        //Encode data base64
        private String sEncodeTo64(String toEncode)
        {
            // UTF-8 then Base64, e.g. Mac becomes TWFj.
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

    }
}
