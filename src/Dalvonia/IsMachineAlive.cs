/*
 * Asks the service whether a given machine is alive. A send attaches the completion and error
 * callbacks of oBririRo, then queues a settings document built from null settings and an
 * IsMachineAlive action carrying the account email, password and machine GUID. The first callback
 * to run passes the result on to this handler's subscribers and detaches both callbacks. An error
 * is also written to the log file before it is forwarded.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using JalteTra;

namespace Dalvonia
{
    internal class IsMachineAlive : OnlineHandlerBase
    {
        #region "Properties "
        
        public string sGetUserInfoXMLPath { get; set; }

        #endregion

        #region OnlineHandlerBase Members

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region IOnlineHandler Members

        /// <summary>
        /// Callbacks are attached on every call and removed only when a reply or error arrives. A
        /// second send before that point attaches a second pair, and the result then reaches
        /// subscribers more than once.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.EventHandler.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.vPrepareActions(new XmlDocument[] {
                xDocCreateSettingsXMLforOMCall(null, false, false),
                xDocCreateIsMachineAliveActionXML(oMachineInfo)
            }, true);
        }

        /// <summary>
        /// Logs the code and message, notifies subscribers, then detaches both callbacks so this
        /// instance stops receiving oBririRo events.
        /// </summary>
        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: " + errorCode + " " + errorMessage);
            OnlineHandlerErrorEvent(errorCode, errorMessage);

            oBririRo.EventHandler.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        /// <summary>
        /// Passes the raw reply on without reading any error code in it, then detaches both
        /// callbacks.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);

            oBririRo.EventHandler.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        #endregion

        #region IPolicyComparator Members

        /// <summary>
        /// Always throws NotSupportedException; this handler has no policy to compare.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Follows the same layout as the archive request apart from the action name. An exception
        /// anywhere is logged, and the method returns null or a document without ClientXml.
        /// </summary>
        XmlDocument xDocCreateIsMachineAliveActionXML(
            MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;

            try
            {
                xDoc = xmlDocBuildActionHeader(
                    "MetaFunction",
                    1, // always 
                    "");

                XmlElement xElem = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xElemClientXml = xDoc.CreateElement("ClientXml");

                StringBuilder sbData = new StringBuilder();

                Settings oSettings = Settings.GetInstance();

                string UpdaterVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                sbData.Append("<Root><Settings>");
                sbData.Append("<Action>IsMachineAlive</Action>");
                // CDATA lets the email, password and GUID contain < or & without breaking the
                // InnerXml parse below.
                sbData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbData.Append("</Settings></Root>");
                

                xElemClientXml.InnerXml = sbData.ToString();

                xElem.AppendChild(xElemClientXml);

            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("IsMachineAlive --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Critical);
            }
            return xDoc;
        }

    }
}
