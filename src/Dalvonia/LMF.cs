/*
 * Fetches the list of files stored on the server for a machine, one page at a time, and reports
 * them as local paths. GetFilesList resets the accumulated state, subscribes to the shared
 * manager's completion and error events, and sends the first request. Each request carries the
 * credentials, machine GUID, the current page index and a limit of 1000. The completion handler
 * adds each returned path to _Files and, while the server reports more, increments the index and
 * sends the next request asynchronously. The last page raises eventLMFComplete with the whole
 * dictionary, while manager errors and unparsable replies go to OnlineHandlerErrorEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Xml;

namespace Dalvonia
{
    public class LMF : OnlineHandlerBase
    {
        /// <summary>
        /// code is the last ErrorCode read, or SUCCESS when a reply has none. items is the _Files
        /// instance itself, which the next GetFilesList clears.
        /// </summary>
        public delegate void LMFComplete(DalvoniaErrorCodes code, Dictionary<String, Scheduler.ItemType> items);
        public event LMFComplete eventLMFComplete;
        private long _Index = 0; //index is optional param, specified by the backup engine to indicate if there're more data to pull to bundle from the server
        private const long _Limit = 1000; //Number of results to be returned by online manager each request
        
        // List of Files to be restored, key is fiel path, value is the file type, currently directories are not supported
        private readonly Dictionary<String, Scheduler.ItemType> _Files = new Dictionary<String, Scheduler.ItemType>();
        #region Events and Delegates

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region Implementing abstract methods
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Each call re-reads Settings.GetInstance(), so a value passed to SetSettings
            // beforehand is replaced before it is used.
            SetSettings(Settings.GetInstance());
            // The action document is built from the current _Index, so the handler must increment
            // _Index before it triggers this method for the next page.
            XmlDocument[] xSettingDocument = { xDocCreateSettingsXMLforOMCall(thisSettings), xDocCreateListFilesViewsActionXML(oMachineInfo) };
            oBririRo.vPrepareActions(xSettingDocument);
        }

        /// <summary>
        /// Set by GetFilesList and reused for follow-up pages. When it is null, a reply with
        /// IsThereMore completes the listing instead of paging.
        /// </summary>
        MachineInfo _info = null;
        
        private delegate void SendRequestDel(MachineInfo info);
        /// <summary>
        /// Holds vSendOnlineHandlerRequest so the next page can be requested through BeginInvoke on
        /// a thread-pool thread rather than from inside the completion handler.
        /// </summary>
        private event SendRequestDel _delSendReq = null;
        private Settings thisSettings = null;
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Starting point for a listing; it subscribes the handlers that vSendOnlineHandlerRequest
        /// alone does not.
        /// </summary>
        public void GetFilesList(MachineInfo Info)
        {          
            _Files.Clear();
            _info = Info;
            _Index = 0;
            // Removing before adding keeps exactly one subscription on the manager events and on
            // _delSendReq, even across repeated calls.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
            _delSendReq -= vSendOnlineHandlerRequest;
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);
            vSendOnlineHandlerRequest(Info);
        }

        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                LanreNor.DalvoniaErrorCodes result = DalvoniaErrorCodes.SUCCESS;
                XmlNode resultNode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (resultNode != null)
                {
                    result = (DalvoniaErrorCodes)Convert.ToInt32(resultNode.InnerText);
                    // A non-success code is reported through the error event, but parsing
                    // continues, so a reply that also holds a Files node can still page on or
                    // complete.
                    if (result != DalvoniaErrorCodes.SUCCESS)
                    {
                        OnlineHandlerErrorEvent.Invoke(result, "");
                    }
                }

                //Get response message
                XmlNode FilesNode = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");

                // A missing Files node or attribute set throws into the outer catch, which reports
                // OnlineMngr_InvalidResponseOrNoInternet.
                if(FilesNode == null)
                    throw new Exception("No Files tag specified in response");

                if (FilesNode.Attributes == null)
                    throw new Exception("No attributes found in Files tag in response");

                bool IsThereMore = false;
                // The attribute must read "true" or "false" in any case. If it is absent,
                // GetNamedItem returns null, the Value access throws, and the outer catch reports
                // the error.
                IsThereMore = Convert.ToBoolean(FilesNode.Attributes.GetNamedItem("IsThereMore").Value);


                XmlNodeList xNodeList = FilesNode.SelectNodes("File");
                if (xNodeList == null)
                    throw new Exception("No Files tag specified in response");


                // Failures are caught per File node, so one bad entry is logged and skipped
                // without losing the rest of the page.
                foreach (XmlNode xNode in xNodeList)
                {
                    try
                    {
                        if (xNode.Attributes == null)
                        {
                            CoreStaticMembers.ologger.LogError("No attribute in File node");
                            continue;
                        }
                        String sPath = xNode.Attributes.GetNamedItem("Path").Value;

                        // The server path is mapped to a local path, and a null or empty result
                        // skips the entry.
                        sPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(sPath);
                        if (String.IsNullOrEmpty(sPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.ListItems);
                            continue;
                        }
                        // The indexer lets a path repeated across pages overwrite its entry
                        // instead of throwing, and every entry is recorded as a file.
                        _Files[sPath] = Scheduler.ItemType.TypeFile;
                    }
                    catch (Exception exc)
                    {
                        CoreStaticMembers.ologger.LogException("LMF, failed reading path", exc);
                    }
                }
                //Check to see if we have more to pull from server
                if (IsThereMore && _info != null)
                {
                    _Index++;
                    // BeginInvoke returns at once, so this handler finishes before the next page
                    // request is built and sent.
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                {
                    // Raised only after a page without more data. It hands over every path
                    // gathered across all pages of this listing.
                    eventLMFComplete.Invoke(result, _Files);
                }

            }
            catch (Exception ex)
            {
                // eventLMFComplete is not raised on this path; the raw reply is logged for
                // diagnosis and only the error event fires.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Login);
                CoreStaticMembers.ologger.LogToFile("Returned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Login);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                OnlineHandlerErrorEvent.Invoke(DalvoniaErrorCodes.OnlineMngr_InvalidResponseOrNoInternet,"");
            }
        }
        #endregion

        #region Xml helpers
        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            //Creates a xml document for action of type LMF
            XmlDocument xDocOnlineManager_ListItems = null;

            try
            {
                // Same header layout as the other handlers: ClientXml goes under OnlineApi/Action.
                xDocOnlineManager_ListItems = xmlDocBuildActionHeader("MetaFunction", 1);
                XmlElement xElementAction = (XmlElement)xDocOnlineManager_ListItems.SelectSingleNode("OnlineApi/Action");
                if (xElementAction == null)
                    throw new Exception("No Action tag in master XML");

                // prepare the client xml structure
                XmlElement ClientXml = xDocOnlineManager_ListItems.CreateElement("ClientXml");

                System.Text.StringBuilder ClientXmlBuilder = new StringBuilder();
                ClientXmlBuilder.Append("<Root><Settings>");

                //Add the action type
                ClientXmlBuilder.Append("<Action>LMF</Action>");

                ClientXmlBuilder.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                ClientXmlBuilder.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                ClientXmlBuilder.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Index and Limit are written as decimal numbers; for example, the third page
                // sends Index 2 and Limit 1000.
                ClientXmlBuilder.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                ClientXmlBuilder.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");

                ClientXmlBuilder.Append("</Settings></Root>");

                ClientXml.InnerXml = ClientXmlBuilder.ToString();

                //Append child
                xElementAction.AppendChild(ClientXml);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Login);
            }

            // Null if the header helper threw, since the catch only logs.
            return xDocOnlineManager_ListItems;
        }
        #endregion

        #region Data-sanity Checking
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // No sanity check is applied for this handler; every node passes.
            return true;
        }
        #endregion
    }
}
