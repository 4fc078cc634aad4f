using System;
using System.Text;
using System.Xml;
using System.Diagnostics;
using LanreNor;


namespace Dalvonia
{
    public class ListMachines : OnlineHandlerBase
    {
        private string _token;

        #region IOnlineDataHandler Members


        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
       
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
      
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public void SetToken(string token)
    {
        _token = token;
    }

        #endregion

        private Settings thisSettings = null;

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
            if (thisSettings == null) throw new Exception("Invalid settings specified");

            //detach from prev events
            oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            //attach evens
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.ForceSettings();

            oBririRo.vPrepareActions(new XmlDocument[]
            {
                xDocCreateSettingsXMLforOMCall(thisSettings,false,false), 
                xDocCreateListMachinesActionXML(oMachineInfo)
            }, true);

        }



        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

       
        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();

                xDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes ErrorCode = DalvoniaErrorCodes.Success;

                XmlNode xNodeErrorCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeErrorCode != null)
                {
                    ErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeErrorCode.InnerText);

                    if (ErrorCode != DalvoniaErrorCodes.Success)
                    {
                        OnlineHandlerErrorEvent(ErrorCode, "");
                        return;
                    }
                }
                
                OnlineHandlerActionCompleteEvent(sMetaActionResult);

            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Creates document containing ListMachines action XML
        /// </summary>
        /// <returns>XML Document</returns>
        private XmlDocument xDocCreateListMachinesActionXML( CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument xDocListMachinesActionXML = null;
            try
            {
                string randomnumber = Guid.NewGuid().ToString();
                xDocListMachinesActionXML = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xnodeAction = (XmlElement)xDocListMachinesActionXML.SelectSingleNode("OnlineApi/Action");

                XmlElement xnodeClientXml = xDocListMachinesActionXML.CreateElement("ClientXml");

               StringBuilder xmlBuildListMachines = new StringBuilder();
                xmlBuildListMachines.Append("<Root><Settings>");

                if(String.IsNullOrEmpty(_token))
                xmlBuildListMachines.Append("<Action>ListMachines</Action>");
                else{
                    xmlBuildListMachines.Append("<Action>ListMachinesWithToken</Action>");
                }
                xmlBuildListMachines.Append("<AccountEmail><![CDATA[" +
                                           oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xmlBuildListMachines.Append("<AccountPassWord><![CDATA[" +
                                           oMachineInfo.AccountPassWord +
                                           "]]></AccountPassWord>");

                if (!String.IsNullOrEmpty(_token))
                {
                    xmlBuildListMachines.Append("<AccountToken><![CDATA[" + _token + "]]></AccountToken><GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                }

                xmlBuildListMachines.Append("</Settings></Root>");

                xnodeClientXml.InnerXml = xmlBuildListMachines.ToString();
                if (xnodeAction != null) 
                    xnodeAction.AppendChild(xnodeClientXml);

#if DEBUG
                string sDebugXml = xDocListMachinesActionXML.OuterXml;
                if (!String.IsNullOrEmpty(oMachineInfo.AccountPassWord))
                    sDebugXml = sDebugXml.Replace(oMachineInfo.AccountPassWord, "*****");
                if (!String.IsNullOrEmpty(_token))
                    sDebugXml = sDebugXml.Replace(_token, "*****");
                Debug.Print("\n\n\nLIST_MACHINES XML REQUEST : \n {0}\n\n\n", sDebugXml);
#endif

            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);
            }
            return xDocListMachinesActionXML;
        }


        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
