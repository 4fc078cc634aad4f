using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Platforms;
using LanreNor;


namespace Dalvonia
{
    internal class Delete : OnlineHandlerBase
    {

        List<Versioning.DeletedFile> _lstDeletedFiles;

        public Delete(List<Versioning.DeletedFile> lstDeletedFile) 
        {
            _lstDeletedFiles = lstDeletedFile;
        }

        #region IOnlineDataHandler Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;

        #endregion

        #region IOnlineHandler Members

        bool bEventsSubscribed = false;
        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
            if(!bEventsSubscribed)
            {
            oBririRo.DeleteFilesComplete+=
            new SharedEvents.DeleteFilesCompleteDelegate(oBririRo_DeleteFilesComplete);
            oBririRo.ErrorOccurred+=
                new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            bEventsSubscribed=true;
            
            }

            vGeneratePurgeGSXMLz();
            
            oBririRo.vPrepareActions(new XmlDocument[] { 
               xDocCreateSettingsXMLforOMCall(null,false,false),  xDocCreateDeleteActionXML() }, true);
        }

        void oBririRo_DeleteFilesComplete(Dictionary<string, bool> filesStates)
        {
            OnlineHandleDeleteFilesCompleteEvent.BeginInvoke(filesStates, null, null);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        #endregion

        

        /// <summary>
        /// Creates document containing delete action XML
        /// </summary>
        /// <returns>XML Document</returns>
        private XmlDocument xDocCreateDeleteActionXML()
        {
            XmlDocument xDocDeleteActionXML = null;
            try
            {
                xDocDeleteActionXML = xmlDocBuildActionHeader("Purge", 1, "");
                XmlElement xnodeAction =
                    (XmlElement)xDocDeleteActionXML.SelectSingleNode("OnlineApi/Action");


                XmlElement xnodePurgeFilesDir = xDocDeleteActionXML.CreateElement("PurgeFilesDirectory");
                xnodePurgeFilesDir.InnerText = CommonTypes.CoreStaticMembers.oSettings.OnlinePurgeFolderPath;
                xnodeAction.AppendChild(xnodePurgeFilesDir);
            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Upload --- xDocCreateDeleteActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);
            }
            return xDocDeleteActionXML;
        }


        private void vGeneratePurgeGSXML(List<Versioning.DeletedFile> lstDeletedFiles)
        {
            string sGsPurgePath = CommonTypes.CoreStaticMembers.oSettings.OnlinePurgeFolderPath;


            XmlDocument xDocPurgeGs = xmlDocBuildActionHeader("delete", 4, "");
            XmlElement xnodeAction = (XmlElement)xDocPurgeGs.SelectSingleNode("OnlineApi/Action");


            foreach (Versioning.DeletedFile item in lstDeletedFiles)
            {
#if DEBUG
                Debug.Print("vGeneratePurgeGSXML : current deleted file:\n\tPath:{0}\n\tHash:{1}\n\tHashOnServer:{2}\n", item.sFilePath, item.sPathHash, item.sPathHashOnServer);

#endif

                string path = item.sPathHashOnServer;

                XmlElement xnodePurgePath = xDocPurgeGs.CreateElement("Path");
                xnodePurgePath.InnerText = path;
                xnodeAction.AppendChild(xnodePurgePath);

                XmlAttribute xnodePathAttrRecursive = xDocPurgeGs.CreateAttribute("recursive");
                xnodePathAttrRecursive.Value = false.ToString();
                xnodePurgePath.Attributes.Append(xnodePathAttrRecursive);

                XmlAttribute xnodePathAttrFileHash = xDocPurgeGs.CreateAttribute("FileHash");
                xnodePathAttrFileHash.Value = Platform.IsMacRunning()? item.sPathHashOnServer:item.sFileHash;
                xnodePurgePath.Attributes.InsertAfter(xnodePathAttrFileHash, xnodePathAttrRecursive);
                
                // Add item costs
                XmlAttribute xnodePathAttrFileCost = xDocPurgeGs.CreateAttribute("FileCost");
                xnodePathAttrFileCost.Value = item.lFileCost.ToString();
                xnodePurgePath.Attributes.InsertAfter(xnodePathAttrFileCost, xnodePathAttrFileHash);
                
                
                XmlAttribute xnodePathSizeUnCompressed = xDocPurgeGs.CreateAttribute("UncompressedSize");
                xnodePathSizeUnCompressed.Value =item.lUnCompressedSize.ToString();
                xnodePurgePath.Attributes.InsertAfter(xnodePathSizeUnCompressed, xnodePathAttrFileCost);

                XmlAttribute xnodePathSizeCompressed = xDocPurgeGs.CreateAttribute("CompressedSize");
                xnodePathSizeCompressed.Value = item.lCompressedSize.ToString();
                xnodePurgePath.Attributes.InsertAfter(xnodePathSizeCompressed, xnodePathSizeUnCompressed);
            }

            Settings.SaveXml(xDocPurgeGs, CommonTypes.CoreStaticMembers.oSettings.OnlinePurgeFolderPath + "_" + Guid.NewGuid().ToString() + GlobalDefs.DOT_PURGEGSXML);

        }

        /// <summary>
        /// This method supports splitting purge actions to 100 records per request
        /// </summary>
        private void vGeneratePurgeGSXMLz()
        {
            int iChunkSize = 100;

            if (iChunkSize > _lstDeletedFiles.Count)
            {
                vGeneratePurgeGSXML(_lstDeletedFiles);
                return;
            }

            int iChuncks = (_lstDeletedFiles.Count / iChunkSize);
            bool bFragFound = ((_lstDeletedFiles.Count % iChunkSize == 0) ? false : true);

            for (int i = 0; i < iChuncks; i++)
            {
                List<Versioning.DeletedFile> lstTemp = new List<Versioning.DeletedFile>();
                for (int j = 0; j < iChunkSize; j++)
                {
                    lstTemp.Add(_lstDeletedFiles[j + (i * iChunkSize)]);
                }
                vGeneratePurgeGSXML(lstTemp);
                
            }

            if (bFragFound)
            {
                List<Versioning.DeletedFile> lstTemp = new List<Versioning.DeletedFile>();
                for (int k = 0; k <( _lstDeletedFiles.Count % iChunkSize); k++)
                {
                    lstTemp.Add(_lstDeletedFiles[(iChunkSize * iChuncks) + k]);
                }
                vGeneratePurgeGSXML(lstTemp);
            }

        }

    }
}
