/*
 * Asks the service for the server URL that matches the client's IP address. SetSettings must be
 * called before sending, because vSendOnlineHandlerRequest throws while no settings are stored.
 * Those settings fill the leading settings document, and the action document names only
 * GetServerURLByIPAddress, using nothing from MachineInfo. The completion callback parses the
 * reply, and an ErrorCode other than NO_ERROR raises this handler's error event instead of its
 * completion event. Policy comparison always reports a match.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class GetServerURLFromIP : OnlineHandlerBase
    {
        #region "Members"

        /// <summary>
        /// Null until SetSettings runs; a send while it is still null throws before anything is
        /// queued.
        /// </summary>
        private Settings thisSettings = null;
		private string _deploymentToken = null;
        #endregion


        #region OnlineHandlerBase Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

		public void SetToken(string token)
		{
			_deploymentToken = token;
		}

        #region "Public methods"
        /// <summary>
        /// Stores the reference passed in; later changes to that object are seen by the next send.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        #endregion

        #region IOnlineHandler Members

        /// <summary>
        /// Unlike the other handlers here, it passes stored settings rather than null into the
        /// settings document, and calls ForceSettings before queuing.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            // Callbacks here are never detached when a reply arrives. Removing before adding
            // leaves a single subscription per callback, so repeated sends do not deliver each
            // reply more than once.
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

        /// <summary>
        /// Forwards the code and message unchanged and leaves both callbacks attached.
        /// </summary>
        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// A reply without an ErrorCode node counts as success. If the reply is not valid XML or
        /// the code is not an integer, the exception is caught and swallowed, so neither event
        /// fires.
        /// </summary>
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {

                // Checking if the result is error
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                LanreNor.DalvoniaErrorCodes errorCode = LanreNor.DalvoniaErrorCodes.NO_ERROR;
                XmlNode xNodeErrorCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeErrorCode != null)
                {
                    // The integer text is cast straight to the enum; only a value equal to
                    // NO_ERROR lets the reply through as a completion.
                    errorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(xNodeErrorCode.InnerText);
                    if (errorCode != LanreNor.DalvoniaErrorCodes.NO_ERROR)
                    {
                        // The error event gets an empty message, and the return keeps the
                        // completion event from also firing for this reply.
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

        /// <summary>
        /// Builds a MetaFunction header and adds a ClientXml element that holds only the action
        /// name. Failures are logged, and xDoc is returned as it stands, which is null if the
        /// header build threw.
        /// </summary>
        XmlDocument xDocCreateServerURLActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;

            try
            {
				string erqNo = Guid.NewGuid().ToString();

                xDoc = xmlDocBuildActionHeader(
                    "MetaFunction",
                    1,
                    ""); // always        

                XmlElement xElem = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xElemClientXml = xDoc.CreateElement("ClientXml");

                StringBuilder sbData = new StringBuilder();

                sbData.Append("<Root><Settings>");
                
                sbData.Append("<Action>GetServerURLByIPAddress</Action>");                
                
                sbData.Append("</Settings></Root>");

                xElemClientXml.InnerXml = sbData.ToString(); 

                // If the header has no OnlineApi/Action element, the document is returned without
                // ClientXml instead of throwing.
                if (xElem != null)
                    xElem.AppendChild(xElemClientXml);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Critical);
            }
            return xDoc;
        }

        /// <summary>
        /// Always returns true, whatever node is passed in.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

    }
}
