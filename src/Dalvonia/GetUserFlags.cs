/*
 * Builds and sends a "GetUserFlags" request for one machine and passes the outcome on to this
 * handler's own events. vSendOnlineHandlerRequest attaches two handlers to oBririRo, then gives it
 * a settings document followed by the action document from xDocCreateGetUserFlagsActionXML. The
 * action document puts the account email, password, machine GUID and the running assembly's
 * version inside a ClientXml element. When the completion or error handler runs, it forwards its
 * data and then detaches both handlers, so a later request starts with none attached.
 */
using System;
using System.Text;
using System.Xml;
using JalteTra;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    class GetUserFlags : OnlineHandlerBase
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
        /// runs still reaches them. The settings document comes first in the array and is built
        /// with null settings.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            // get user info action
            oBririRo.vPrepareActions(new XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(null,false,false)
                    , xDocCreateGetUserFlagsActionXML(oMachineInfo)
            },true);
        }

        /// <summary>
        /// Forwards the error code and message, then detaches both handlers. If a subscriber to
        /// OnlineHandlerErrorEvent throws, the two detaching lines are skipped.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        /// <summary>
        /// Forwards the raw result string unchanged, then detaches both handlers. Removing the
        /// error handler as well means a later error from oBririRo is not forwarded for this
        /// finished request.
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
        /// Returns the header document from xmlDocBuildActionHeader with a ClientXml element added
        /// under OnlineApi/Action. Any exception is logged and swallowed. If it occurs after the
        /// header is built, the header is returned without ClientXml; if building the header itself
        /// fails, null is returned.
        /// </summary>
        XmlDocument xDocCreateGetUserFlagsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocResult = null;
            try
            {
                xDocResult = xmlDocBuildActionHeader("MetaFunction", 1, "");  //1 is defined by API
                XmlElement xNodeAction = (XmlElement)xDocResult.SelectSingleNode("OnlineApi/Action");
                XmlElement xNodeClientXML = xDocResult.CreateElement("ClientXml");
                StringBuilder sbClientXMl = new StringBuilder();
                Settings oSettings = Settings.GetInstance();
                // The program version is read outside the inner try, so the catch below only covers
                // the console write.
                string buildNumber = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                try
                {
                    Console.WriteLine("GetUserFlags:: Executing Assembly Version : {0}", buildNumber);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("-- Exception while Trying to get assembly inside GetUserFlags.cs --> {0}", ex);
                }

                // A null oMachineInfo is only reported to debug output. The AccountEmail read
                // below then throws a NullReferenceException, which the outer catch logs, so the
                // caller gets the header-only document.
                if (oMachineInfo == null)
                {
                    System.Diagnostics.Debug.Print("\n\n-------- GetUserFlags::xDocCreateGetUserInfoActionXML --> passed oMachineInfo Is Null. Stacktrace:\n{0}", Environment.StackTrace);
                }
                sbClientXMl.Append("<Root><Settings>");
                sbClientXMl.Append("<Action>GetUserFlags</Action>");
                // Each value is wrapped in CDATA, so characters such as < or & in the email or
                // password pass through InnerXml without escaping. A value containing ]]> would
                // end the section early.
                sbClientXMl.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbClientXMl.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbClientXMl.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClientXMl.Append("<BuildNumber><![CDATA[" + buildNumber + "]]></BuildNumber>");
                sbClientXMl.Append("</Settings></Root>");
                // Debug.Print is conditional on DEBUG, so in release builds these calls are
                // removed, including the OuterXml reads in their arguments.
                System.Diagnostics.Debug.Print("GetUserFlags::xDocCreateGetUserInfoActionXM . Finished Constructing XML");
                System.Diagnostics.Debug.Print("Action node is {0}", xNodeAction.OuterXml);
                System.Diagnostics.Debug.Print("ClientXMLNode node is {0}", xNodeClientXML.OuterXml);
                System.Diagnostics.Debug.Print("sbClientXMl Text length is {0}", sbClientXMl.Length);
                // Assigning InnerXml parses the built string into child nodes of ClientXml.
                // Malformed text throws here, before the element is attached, which leaves the
                // header without ClientXml.
                xNodeClientXML.InnerXml = sbClientXMl.ToString();
                System.Diagnostics.Debug.Print("ClientXMLNode After inserting ClientXML Text length became {0}", xNodeClientXML.OuterXml.Length);
                xNodeAction.AppendChild(xNodeClientXML);
                System.Diagnostics.Debug.Print("ActionLNode After inserting ClientXMLNode length became {0}", xNodeAction.OuterXml.Length);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + ex.Message, LogActionStatus.ACTION_FAILED, LogActionType.ACTION_TYPE_JOB);
            }

            return xDocResult;
        }
    }
}
