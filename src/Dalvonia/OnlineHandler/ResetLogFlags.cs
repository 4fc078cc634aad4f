/*
 * Asks the server to reset log flags for a machine's account. It does this by sending a settings
 * document and a MetaFunction action document through oBririRo. Handlers are attached when the
 * request is sent and detached by whichever of completion or error fires first. The result is then
 * forwarded through OnlineHandlerActionCompleteEvent or OnlineHandlerErrorEvent. The progress
 * event is not raised in this class, and bComparePolicy always returns false.
 */
using System;
using System.Xml;


using Dalvonia.CommonTypes;

using LanreNor;
    namespace Dalvonia.OnlineHandler
    {
        public class ResetLogFlags : OnlineHandlerBase
        {
            public string sGetUserInfoXMLPath { get; set; }

            public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent; //not in use for user info
            public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
            public override event OnlineHandlerError OnlineHandlerErrorEvent;

            /// <summary>
            /// creates XML packet to Send to BririRo
            /// </summary>
            public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
            {

                System.Diagnostics.Debug.Print("ResetLogFlags ==>  vSendOnlineHandlerRequest");

                // Both handlers are added on each send, and each handler removes both, so a
                // request forwards one result.
                oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
                oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
                // The two documents go in this order: the settings document first, then the
                // ResetLogsFlags action built from oMachineInfo.
                oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateResetLogFlagsActionXML(oMachineInfo) }, true);
            }

            #region Dalvonia Events


            void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
            {
                CoreStaticMembers.ologger.LogToFile("Error sending ResetLogFlags request: " + errorCode + " " + errorMessage);
                // The error is logged and forwarded to subscribers before both handlers are
                // detached.
                OnlineHandlerErrorEvent(errorCode, errorMessage);

                oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
                oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;

            }

            void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
            {
                System.Diagnostics.Debug.Print("ResetLogFlags ==>  oBririRo_MetaFunctionCompleteEvent : received :\n{0}", sMetaActionResult);                
                // The server's result string is passed on unchanged, and only then are the
                // handlers detached.
                OnlineHandlerActionCompleteEvent(sMetaActionResult);

                oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
                oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;

            }

            #endregion

            #region  Comparing to policy
            /// <summary>
            /// Not in use
            /// </summary>
            /// <param name="xNodeData"></param>
            /// <returns></returns>
            public override bool bComparePolicy(XmlNode xNodeData)
            {
                // Always false, because this request has no policy data to compare.
                return false;
            }


            #endregion


            #region OnlineAPi Init

            private XmlDocument xDocCreateResetLogFlagsActionXML(MachineInfo oMachineInfo)
            {
                XmlDocument xDoc = null;
                try
                {
                    // The action is a MetaFunction. The ClientXml element appended under
                    // OnlineApi/Action carries the request fields as its inner XML.
                    xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                    XmlElement xActionNode = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");
                    
                    XmlElement xNode = xDoc.CreateElement("ClientXml");
                    System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();

                    Settings oSettings = Settings.GetInstance();

                    string sDalvoniaClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();                    

                    sBuilder.Append("<Root><Settings>");

                    sBuilder.Append("<Action>ResetLogsFlags</Action>");
                    // The account email, password and machine GUID are wrapped in CDATA so
                    // characters such as < or & in them are not parsed as markup.
                    sBuilder.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                    sBuilder.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                    sBuilder.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");                    

                    sBuilder.Append("</Settings></Root>");

                    xNode.InnerXml = sBuilder.ToString();
                    xActionNode.AppendChild(xNode);

                }
                catch (Exception oEx)
                {
                    System.Diagnostics.Debug.Print("--- Exception in  ResetLogFlags::xDocCreateGetUserInfoActionXML \n{0}", oEx);
                    CoreStaticMembers.ologger.LogToFile("ResetLogFlags --- xDocCreateGetUserInfoActionXML Exception ::: " + oEx.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ActionFailed);
                }
                // After an exception, xDoc is returned as far as it got: null if building the
                // header failed, or the header without ClientXml if a later step failed.
                return xDoc;
            }

            #endregion            
        }
    }
