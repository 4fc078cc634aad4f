/*
 * Sends a cold-storage "AbortJob" request and reports the result by raising
 * eventAbortCSJobComplete or eventAbortCSJobError. The caller sets settings and a worker, then
 * calls the overload that takes a job ID and a source machine GUID. That overload validates its
 * inputs and subscribes callbacks on oBririRo before passing settings and action documents to
 * vPrepareActions. Validation failures are caught and logged inside that overload rather than
 * surfacing to the caller. The completion callback raises one of the two events according to the
 * response's ErrorCode.
 */
using System;
using System.Text;
using System.Xml;
using LanreNor;

namespace Dalvonia
{
    public class AbortCSJobHandler : OnlineHandlerBase
    {
        public delegate void ColdStorageAbortJobCompleteDelegate(DalvoniaErrorCodes code);
        public delegate void ColdStorageAbortJobErrorDelegate(DalvoniaErrorCodes code);
        private delegate void SendRequestDel(CommonTypes.MachineInfo info);
        public event ColdStorageAbortJobCompleteDelegate eventAbortCSJobComplete;
        public event ColdStorageAbortJobErrorDelegate eventAbortCSJobError;

        Settings thisSettings = null;
        RestoreWorkers _worker = null;
        string _coldJobID = "";
        /// <summary>
        /// Stored by the request overload. It is written into the action XML only when
        /// Settings.GetInstance().IsIntelli() is true.
        /// </summary>
        string _sourceMachineGUID = "";

        private event SendRequestDel _delSendReq = null;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public AbortCSJobHandler() : base()
        {
            // Binds to the single-argument override, which has an empty body.
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }
        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }
        /// <summary>
        /// Requests are sent only through the overload that takes a job ID and a source GUID.
        /// </summary>
        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
        }

        public void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo, string coldJobId, string sourceGUID)
        {
            // Every exception in this block, including the validation failures below, is caught
            // and logged. In that case the caller gets neither an exception nor an event.
            try
            {
                if(thisSettings == null)
                    throw new Exception("Invalid settings specified");

                if (_worker == null)
                    throw new Exception("No Worker is specified");

                if(String.IsNullOrEmpty(coldJobId) )
                    throw new Exception("No job ID specified to abort");

                if (String.IsNullOrEmpty(sourceGUID))
                    throw new Exception("No machine GUID specified to abort");

                _coldJobID = coldJobId;
                _sourceMachineGUID = sourceGUID;

                // Removing before adding keeps one subscription per callback across repeated
                // requests, so each response raises a single event.
                this.oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
                this.oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
                this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                // The settings document comes first and the AbortJob action second.
                XmlDocument[] settingsAndAction = new XmlDocument[]
                {
                    xDocCreateSettingsXMLforOMCall(this.thisSettings, false, false), //create restore settings xml
                    xDocCreateCSAbortJobActionXml(oMachineInfo)
                };

                oBririRo.vPrepareActions(settingsAndAction, true);
            }
            catch(Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception sending abort request to server");
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception message: ", ex);
            }
        }

        /// <summary>
        /// Forwards only the code to eventAbortCSJobError; the message is dropped.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            eventAbortCSJobError(errorCode);
        }

        /// <summary>
        /// A missing ErrorCode node or an ErrorCode of None raises the completion event, and any
        /// other code raises the error event with that code. A parse failure raises the error event
        /// with AbortJobFailed. An exception thrown by a completion subscriber is also caught here
        /// and turns into that error event.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("received abort job complete response");
            try
            {
                XmlDocument response = new XmlDocument();
                response.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.None;
                XmlNode errorNode = response.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorNode != null)
                {
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorNode.InnerText);
                    if (errorCode != DalvoniaErrorCodes.None)
                    {
                        eventAbortCSJobError(errorCode);
                        return;
                    }
                }
                // Reaching this line means errorCode is None, so subscribers always receive None
                // here.
                eventAbortCSJobComplete(errorCode);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed parsing abort cold storage response");
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                eventAbortCSJobError(DalvoniaErrorCodes.AbortJobFailed);
            }
        }

        /// <summary>
        /// Builds the same header and ClientXml layout as the file-abort request, but with the
        /// AbortJob action, no file list and an optional source machine GUID.
        /// </summary>
        private XmlDocument xDocCreateCSAbortJobActionXml(CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument xDocActionXmlTemp = null;
            try
            {
                string sActionGUID = Guid.NewGuid().ToString();
                xDocActionXmlTemp = xmlDocBuildActionHeader("MetaFunction", 1, String.Empty);

                XmlElement xActionNode = (XmlElement)xDocActionXmlTemp.SelectSingleNode("OnlineApi/Action");
                XmlElement xJobNode = xDocActionXmlTemp.CreateElement("ClientXml");

                StringBuilder xData = new StringBuilder();
                xData.Append("<Root><Settings>");
                xData.Append("<Action>AbortJob</Action>");
                xData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                xData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                xData.Append("<JobID><![CDATA[" + _coldJobID + "]]></JobID>");
                // This reads the Settings singleton, not the thisSettings field supplied through
                // SetSettings.
                if (Settings.GetInstance().IsIntelli())
                {
                    xData.Append("<SourceMachinGUID><![CDATA[" + _sourceMachineGUID + "]]></SourceMachinGUID>");
                }
                xData.Append("</Settings></Root>");


                // A parse failure here is caught below, and the header document is then returned
                // without its ClientXml child.
                xJobNode.InnerXml = xData.ToString();
                if (xActionNode != null)
                    xActionNode.AppendChild(xJobNode);
            }
            catch (Exception ex)
            {
                // Logged and swallowed. The method returns null if the header failed, otherwise a
                // partly built document.
                CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileAndUpload);
            }
            return xDocActionXmlTemp;
        }


        /// <summary>
        /// Every policy node is accepted.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
