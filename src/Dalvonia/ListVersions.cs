/*
 * Asks the online service for the stored versions of one file and turns the reply into a list of
 * RestoreVersionInfo records. A caller gives settings through SetSettings and a path through
 * FilePath, then calls vSendOnlineHandlerRequest. That method checks both, subscribes OnComplete
 * and OnError to oBririRo, and hands it a settings document plus a ListFileVersions request keyed
 * by a hash of the normalized path. The reply string arrives in OnComplete, which raises
 * ListVersionsComplete with the parsed versions or, on failure, OnlineHandlerErrorEvent with a
 * code and an empty message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class ListVersions: OnlineHandlerBase
    {
        /// <summary>
        /// Set only through SetSettings; while it is null, vSendOnlineHandlerRequest reports
        /// InternalError and sends nothing.
        /// </summary>
        private Settings _thisSettings;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public event ListVersionsCompleteDelegate ListVersionsComplete;

        public delegate void ListVersionsCompleteDelegate(List<RestoreVersionInfo> versions);


        /// <summary>
        /// Building the request rewrites this property in place to its normalized form, so after a
        /// call it no longer holds the text the caller set.
        /// </summary>
        public String FilePath
        { get; set; }

        public void SetSettings(Settings settings)
        {
            _thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            if (_thisSettings == null)
            {
                CoreStaticMembers.ologger.LogError("Invalid settings specified");
                OnError(DalvoniaErrorCodes.InternalError, "");
                return;
            }

            if (String.IsNullOrEmpty(FilePath))
            {
                CoreStaticMembers.ologger.LogError("No file specified to get versions for");
                OnError(DalvoniaErrorCodes.InternalError, "");
                return;
            }

            this.oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(OnComplete);
            this.oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(OnError);

            this.oBririRo.vPrepareActions(new System.Xml.XmlDocument[] { this.xDocCreateSettingsXMLforOMCall(this._thisSettings), this.XDocCreateListVersionsActionXML(oMachineInfo) }, true);
        }

        /// <summary>
        /// Forwards to OnlineHandlerErrorEvent when anyone is subscribed; with no subscriber the
        /// error is dropped.
        /// </summary>
        void OnError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void OnComplete(string sMetaActionResult)
        {
            List<RestoreVersionInfo> versions = new List<RestoreVersionInfo>();
            try
            {
                XmlDocument xxmlDoc = new XmlDocument();
                xxmlDoc.LoadXml(sMetaActionResult);
                // A missing ErrorCode node counts as success and parsing goes on. A present code
                // other than NoError is passed on as the error, and nothing else in the reply is
                // parsed. Non-numeric text throws, and the outer catch reports it as
                // InternalError.
                XmlNode errorCode = xxmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorCode != null)
                {
                    DalvoniaErrorCodes code = (DalvoniaErrorCodes)Convert.ToInt32(errorCode.InnerText);
                    if (code != DalvoniaErrorCodes.NoError)
                    {
                        OnError(code, "");
                        return;
                    }
                }

                XmlNode versionsNode = xxmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Versions");
                if (versionsNode == null)
                {
                    // This throw and the ones below all land in the outer catch, which logs them
                    // and reports InternalError, so callers never see these messages.
                    throw new Exception("No Versions node found in result");
                }
                XmlNodeList versionNodes = versionsNode.SelectNodes("Version");

                if (versionNodes == null || versionNodes.Count == 0)
                {
                    throw new Exception("No Versions returned for the file");
                }

                foreach (XmlNode versionNode in versionNodes)
                {
                    // Nodes without attributes are skipped and do not count as failures.
                    if (versionNode.Attributes == null)
                        continue;
                    try
                    {
                        // A missing Size, V_Number or M_Date attribute makes GetNamedItem return
                        // null, so the .Value access throws. The inner catch logs this and drops
                        // only that version.
                        RestoreVersionInfo version = new RestoreVersionInfo
                        {
                            FileSize = Convert.ToUInt64(versionNode.Attributes.GetNamedItem("Size").Value),
                            VersionNumber = Convert.ToInt32(versionNode.Attributes.GetNamedItem("V_Number").Value)
                        };
                        // M_Date is a Windows file time, counted in 100-ns ticks since 1601 UTC,
                        // and FromFileTime turns it into local time. Zero or a negative value
                        // leaves ModificationDate at its default, e.g. M_Date="0".
                        long modDate = Convert.ToInt64(versionNode.Attributes.GetNamedItem("M_Date").Value);
                        if (modDate > 0)
                        {
                            version.ModificationDate = DateTime.FromFileTime(modDate);
                        }
                        versions.Add(version);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Could not get version info", ex);
                    }
                }
                // An empty list here means every Version node was skipped or failed. This is
                // reported as an error, not as an empty result.
                if (versions.Count == 0)
                {
                    throw new Exception("Could not populate any version info. Possible XML malformation");
                }

                // On success only ListVersionsComplete is raised; OnlineHandlerActionCompleteEvent
                // is not.
                if (ListVersionsComplete != null)
                {
                    ListVersionsComplete(versions);
                }
                return;

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception parsing ListVersions XML",e);
                OnError(DalvoniaErrorCodes.InternalError, "");
            }
        }

        private XmlDocument XDocCreateListVersionsActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            // If anything below throws, the exception is only logged and whatever was built is
            // returned. That is null when the header failed, or a header with no ClientXml child.
            XmlDocument xDocActionXML = null;
            try
            {
                xDocActionXML = this.xmlDocBuildActionHeader("MetaFunction", 1);
                XmlElement _xActionNode = (XmlElement)xDocActionXML.SelectSingleNode("OnlineApi/Action");
                XmlElement _xeleRequests = xDocActionXML.CreateElement("ClientXml");
                
                // The body is assembled as text and parsed once by InnerXml, with account fields
                // wrapped in CDATA so their characters are not read as markup.
                var sbClientXml = new StringBuilder();
                sbClientXml.Append("<Root><Settings>");
                sbClientXml.Append("<Action>ListFileVersions</Action>");
                sbClientXml.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                
                // Example: "Storage\Docs\a.txt\" becomes "Storage/Docs/a.txt", then "Docs/a.txt",
                // and that text is what gets hashed; only the hash is sent, never the path.
                FilePath = FilePath.Replace('\\', '/');
                FilePath = FilePath.TrimEnd('/');
                // "Cold Storage" is tested first because "Storage" is not a prefix of it. Only the
                // leading root is cut; the same text deeper in the path stays.
                if (FilePath.StartsWith("Cold Storage"))
                {
                    FilePath = FilePath.Substring("Cold Storage".Length);
                    FilePath = FilePath.TrimStart('/');
                }
                else if (FilePath.StartsWith("Storage"))
                {
                    FilePath = FilePath.Substring("Storage".Length);
                    FilePath = FilePath.TrimStart('/');
                }

                // The Mac flag feeds the hash, so the same path text can give a different hash on
                // a Mac machine.
                bool isMac = (oMachineInfo.Flags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac;
                UInt64 hash = HashGenerator.sComputeHashForString(FilePath, isMac);

                sbClientXml.Append("<FILE_HASH><![CDATA[" + hash + "]]></FILE_HASH>");
                sbClientXml.Append("</Settings></Root>");
                _xeleRequests.InnerXml = sbClientXml.ToString();

                if(_xActionNode != null)
                    _xActionNode.AppendChild(_xeleRequests);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Action);
            }
            return xDocActionXML;
        }

        /// <summary>
        /// Always accepts; this handler does no policy check.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
