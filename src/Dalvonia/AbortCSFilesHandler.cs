/*
 * Sends a cold-storage "AbortFiles" request for a set of file ids within a job and records the
 * outcome in _abortResult, which GetAbortResult returns. The caller must first supply settings, a
 * worker and the ids through SetFiles, then call the overload of vSendOnlineHandlerRequest that
 * takes a job ID. That overload checks its inputs, subscribes this handler's callbacks on
 * oBririRo, and passes a settings document and an action document to oBririRo.vPrepareActions. The
 * completion callback reads the ErrorCode from the response, and the error callback marks the
 * abort as failed.
 */
using System;
using System.Text;
using LanreNor;
using System.Xml;
using System.Collections.Generic;

namespace Dalvonia
{
    public class AbortCSFilesHandler : OnlineHandlerBase
    {
        public enum AbortFilesResult
        {
            AbortSucess,
            AbortFailed
        }

        public delegate void ColdStorageAbortFilesCompleteDelegate(DalvoniaErrorCodes code);
        public delegate void ColdStorageAbortFilesErrorDelegate(DalvoniaErrorCodes code);
        private delegate void SendRequestDel(CommonTypes.MachineInfo info);
        public event ColdStorageAbortFilesCompleteDelegate eventAbortCSFilesComplete;
        public event ColdStorageAbortFilesErrorDelegate eventAbortCSFilesError;
        /// <summary>
        /// Returns whatever was last written; before a response arrives it still holds the initial
        /// value or the outcome of the previous request.
        /// </summary>
        public AbortFilesResult GetAbortResult() { return _abortResult; }
        Settings thisSettings = null;
        RestoreWorkers _worker = null;
        /// <summary>
        /// Assigned by the request overload before the action XML is built, because
        /// xDocCreateCSAbortJobActionXml reads it rather than taking the ID as a parameter.
        /// </summary>
        string _coldJobID = "";
        /// <summary>
        /// File ids from the latest SetFiles call; each call replaces the earlier ids.
        /// </summary>
        List<ulong> _filesToAbort = null;
        /// <summary>
        /// Overwritten by the completion and error callbacks for each response.
        /// </summary>
        AbortFilesResult _abortResult = AbortFilesResult.AbortSucess;

        private event SendRequestDel _delSendReq = null;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public AbortCSFilesHandler() : base()
        {
            // SendRequestDel takes only a MachineInfo, so this binds to the single-argument
            // override, not the overload that takes a job ID.
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
            // Created once here, so SetFiles and the count check in the request method never see a
            // null list.
            _filesToAbort = new List<ulong>();
        }
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }
        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }
        public void SetFiles(List<ulong> files)
        {
            // A null argument leaves the earlier ids in place, while an empty list clears them,
            // and the next request then sends nothing.
            if (files == null)
                return;
            _filesToAbort.Clear();
            _filesToAbort.AddRange(files);
        }
        /// <summary>
        /// The base-class entry point has an empty body here; an abort is sent only through the
        /// overload that takes a job ID.
        /// </summary>
        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
        }

        public void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo, string coldJobID)
        {
            // These checks throw before any field or subscription changes, so a rejected call
            // leaves the handler's state as it was.
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            if (_worker == null)
                throw new Exception("No Worker is specified");

            if (String.IsNullOrEmpty(coldJobID))
                throw new Exception("No job ID specified to abort");

            // With no ids, the request is only logged and nothing is sent; _abortResult keeps its
            // previous value.
            if (_filesToAbort.Count == 0)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("No files specified to abort");
                return;
            }

            _coldJobID = coldJobID;

            // Removing before adding keeps a single subscription per callback across repeated
            // calls, so each response is handled once; removal matches because delegate equality
            // compares target and method.
            this.oBririRo.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred -= new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            // The settings document comes first and the AbortFiles action second, in the array
            // handed to vPrepareActions.
            XmlDocument[] settingsAndAction = new XmlDocument[]
            {
                xDocCreateSettingsXMLforOMCall(this.thisSettings, false, false), //create restore settings xml
                xDocCreateCSAbortJobActionXml(oMachineInfo)
            };

            oBririRo.vPrepareActions(settingsAndAction, true);
        }

        /// <summary>
        /// Records only the failure; both the code and the message are discarded.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _abortResult = AbortFilesResult.AbortFailed;
        }

        /// <summary>
        /// A response with no ErrorCode node counts as success, as does an ErrorCode of None. Any
        /// other code marks the abort as failed. Text that does not convert, such as "abc", makes
        /// Convert.ToInt32 throw, and the catch block then marks the abort as failed.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("received cold storage abort files complete response");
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
                        _abortResult = AbortFilesResult.AbortFailed;
                        // Routes through the shared error callback, which writes the same failed
                        // state again.
                        oBririRo_ErrorOccurred(errorCode, "");
                        return;
                    }
                }
                _abortResult = AbortFilesResult.AbortSucess;
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed parsing abort files cold storage response");
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                _abortResult = AbortFilesResult.AbortFailed;
                oBririRo_ErrorOccurred(DalvoniaErrorCodes.AbortJobFailed, "");
            }
        }

        /// <summary>
        /// Builds a MetaFunction action from xmlDocBuildActionHeader and appends a ClientXml
        /// element under OnlineApi/Action holding Root/Settings with the action name, account,
        /// machine GUID, job ID and file list.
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
                xData.Append("<Action>AbortFiles</Action>");
                xData.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xData.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                xData.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                xData.Append("<JobID><![CDATA[" + _coldJobID + "]]></JobID>");
                StringBuilder files = new StringBuilder();
                foreach (ulong fileId in _filesToAbort)
                {
                    // Joins the ids with pipes and no trailing separator; for example, the ids 5,
                    // 12 and 40 give "5|12|40".
                    files.Append(files.Length == 0 ? fileId.ToString() : "|" + fileId);
                }
                xData.Append("<Files><![CDATA[" + files.ToString() + "]]></Files>");
                xData.Append("</Settings></Root>");


                // Setting InnerXml parses the built string. If that throws, the catch block logs
                // the error and the header document is returned without a ClientXml child.
                xJobNode.InnerXml = xData.ToString();
                // If the header has no OnlineApi/Action node, the ClientXml element is built but
                // never attached.
                if (xActionNode != null)
                    xActionNode.AppendChild(xJobNode);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. The method returns null if the header
                // could not be built, otherwise a partly built document.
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
