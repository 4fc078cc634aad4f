/*
 * Sends a request asking the online service to archive one machine. vSendOnlineHandlerRequest
 * attaches callbacks to the completion and error events of oBririRo. It then queues a settings
 * document followed by an action document that names ArchiveMachine and carries the account email,
 * password and machine GUID from MachineInfo. Whichever callback runs passes the result to this
 * handler's own completion or error event and then detaches both callbacks, so each send
 * subscribes again. Policy comparison is not supported.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using JalteTra;

namespace Dalvonia
{
    public class ArchiveMachine : OnlineHandlerBase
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
        /// Callbacks attached here are removed only inside whichever callback runs. Each pending
        /// request therefore holds one pair of subscriptions until its reply or error arrives.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.EventHandler.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            // SETTINGS should go first in the xmlDocuments array
            oBririRo.vPrepareActions(new XmlDocument[] {
                xDocCreateSettingsXMLforOMCall(null, false, false),
                xDocCreateArchiveMachineActionXML(oMachineInfo)
            }, true);
        }

        /// <summary>
        /// Notifies this handler's subscribers first, then detaches both callbacks, so later events
        /// from oBririRo no longer reach this instance.
        /// </summary>
        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            System.Diagnostics.Debug.Print("ArchiveMachine Request ErrorOccurred : {0} and error Message : {1}",
                errorCode, errorMessage);
            OnlineHandlerErrorEvent(errorCode, errorMessage);

            oBririRo.EventHandler.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        /// <summary>
        /// The reply string goes to subscribers unchanged, with no check for an error code inside
        /// it; both callbacks are then detached, as in the error path.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            System.Diagnostics.Debug.Print("ArchiveMachine Request Meta Function Complete : {0}",sMetaActionResult);
            OnlineHandlerActionCompleteEvent(sMetaActionResult);

            oBririRo.EventHandler.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.EventHandler.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
        }

        #endregion

        #region IPolicyComparator Members

        /// <summary>
        /// Always throws NotSupportedException, so this handler cannot take part in policy
        /// comparison.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Starts from a MetaFunction header built with 1 and an empty string, then adds a
        /// ClientXml child under OnlineApi/Action holding Root/Settings. On an exception the method
        /// logs it and returns xDoc as it stands: null if the header build failed, or the header
        /// without ClientXml if a later step failed.
        /// </summary>
        XmlDocument xDocCreateArchiveMachineActionXML(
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

                // The executing assembly version is read but not placed in the request.
                string UpdaterVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                sbData.Append("<Root><Settings>");
                sbData.Append("<Action>ArchiveMachine</Action>");
                // CDATA keeps characters such as < or & in these values from being read as markup
                // when the string is parsed into InnerXml below.
                sbData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbData.Append("</Settings></Root>");

                // Assigning InnerXml parses the string, so malformed content throws here, before
                // anything is appended, and ends in the catch.
                xElemClientXml.InnerXml = sbData.ToString();

                System.Diagnostics.Debug.Print("ArchiveMachine Sending Request for machine : {0}", oMachineInfo.MachineGUID);

                xElem.AppendChild(xElemClientXml);

            }
            catch (System.Exception ex)
            {
                // The exception is logged at Critical and not rethrown, so the caller still
                // receives a document.
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Critical);
            }
            return xDoc;
        }
    }
}
