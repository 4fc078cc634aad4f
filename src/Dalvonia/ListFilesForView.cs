using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;
using Platforms;
using LanreNor;


namespace Dalvonia
{
    public class ListFilesForView : OnlineHandlerBase
    {
        #region Local Variables

        private string _PathToBrowse = string.Empty;
        private bool _bIsColdStorage = false;
        long _Index = 0;
        long _Limit = 1000;
        CommonTypes.MachineInfo _info = null;

        public class FileInfoItem
        {
            public string FilePath = string.Empty;
            public long FileSize = 0;
            public DateTime modDate=DateTime.MinValue;
            public BackupManager.FileFlags.FlagsNumbers fileFlags = BackupManager.FileFlags.FlagsNumbers.Flat;
            
        }

        List<FileInfoItem> _Files = new List<FileInfoItem>();


        private Settings thisSettings = null;
        #endregion
        #region IOnlineDataHandler Members


        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event ListViewFilesComplete eventViewFilesComplete;

        #endregion

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }



        public override void vSendOnlineHandlerRequest(CommonTypes.MachineInfo oMachineInfo)
        {
            
                if (thisSettings == null) throw new Exception("Invalid Setttings specified");

                oBririRo.vPrepareActions(new XmlDocument[]
                {
                    xDocCreateSettingsXMLforOMCall(thisSettings,false,false), 
                    xDocCreateListFilesViewsActionXML(oMachineInfo)
                }, true);

        }




        public void GetFilesList(CommonTypes.MachineInfo Info, string sPath, bool bIsColdStorage,bool forceColdStorage)
        {
            if (String.IsNullOrEmpty(sPath)) sPath = String.Empty;
            //remove “:” from list
            sPath = sPath.Replace(":", "");
            //Zamienic wszystkie "\" na "/"
            sPath = sPath.Replace('\\', '/');
            _PathToBrowse = sPath;
            if ((sPath.StartsWith("Cold Storage") || sPath.StartsWith("Storage"))|forceColdStorage) 
            
                _bIsColdStorage = true;
            else
                _bIsColdStorage = false;

            _Files.Clear();

            _info = Info;

            _Index = 0;

            //subscribe to events
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
            _delSendReq -= vSendOnlineHandlerRequest;
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);


            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequest);

            vSendOnlineHandlerRequest(Info);
        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        // Called when Dalvonia Manager says action is complete
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                Console.WriteLine("\n\n========================================================");
                Console.WriteLine( "=======ListFilesForView::oBririRo_MetaFunctionCompleteEvent : ========================================");
                Console.WriteLine(sMetaActionResult);
                Console.WriteLine("========================================================\n\n");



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
                    }
                }

                XmlNode xNodeFilesList = xDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");

                bool bContinueFilesList = false;

                bContinueFilesList = Convert.ToBoolean(xNodeFilesList.Attributes.GetNamedItem("IsThereMore").Value);


                //get all files
                XmlNodeList nodeFileList = xNodeFilesList.SelectNodes("File");

                foreach (XmlNode xnodeFile in nodeFileList)
                {
                    try
                    {
                        FileInfoItem item = new FileInfoItem();

                        string sFilePath = xnodeFile.Attributes.GetNamedItem("Path").Value;

                        string itemPath = _PathToBrowse;

                        itemPath += String.IsNullOrEmpty(itemPath) ? "" : "/";

                        itemPath += sFilePath;

                        item.FilePath = itemPath;

                        if (String.IsNullOrEmpty(item.FilePath))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry", JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ServerResponse);

                            continue;

                        }



                        item.FileSize = Convert.ToInt64(xnodeFile.Attributes.GetNamedItem("Size").Value);

                        try
                        {
                            long lmodDate = Convert.ToInt64(xnodeFile.Attributes.GetNamedItem("M_Date").Value);

                            if (lmodDate > 0)
                            {
                                item.modDate = DateTime.FromFileTime(lmodDate);
                            }

                        }
                        catch(Exception)
                        {
                            item.modDate = DateTime.MinValue;
                        }
                        
                        item.fileFlags = (BackupManager.FileFlags.FlagsNumbers)Convert.ToInt64(
                            xnodeFile.Attributes.GetNamedItem("Flag").Value);

                        if ((item.fileFlags&BackupManager.FileFlags.FlagsNumbers.Folder) == BackupManager.FileFlags.FlagsNumbers.Folder)

                            //Folders have no modified time
                            item.modDate = DateTime.MinValue;


                        _Files.Add(item);

                    }

                    catch (Exception e)
                    {
                        //possible malformation of xml path

                         CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);
                         CommonTypes.CoreStaticMembers.ologger.LogToFile("Returned node: " + xnodeFile.OuterXml, JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);

                         CommonTypes.CoreStaticMembers.ologger.LogException(e.Message, e);


                   }
                }


                //check if we have to continue next batch
                if (bContinueFilesList && _info!=null)
                {
                    _Index++;
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                {
                    eventViewFilesComplete(ErrorCode, _PathToBrowse, _Files);
                }

            }
            catch (Exception e)
            {
                 CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);
                 CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);

                 CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: "+e.Message);

                OnlineHandlerErrorEvent(DalvoniaErrorCodes.XmlMalformation, "");
            }
            
            
        }

        /// <summary>
        /// Creates document containing ListFiles action XML
        /// </summary>
        /// <returns>XML Document</returns>
        XmlDocument xDocCreateListFilesViewsActionXML(CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument xDocListFilesActionXML = null;
            try
            {
                string randomnumber = Guid.NewGuid().ToString();
                xDocListFilesActionXML = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xnodeAction = (XmlElement)xDocListFilesActionXML.SelectSingleNode("OnlineApi/Action");

                XmlElement xnodeClientXml = xDocListFilesActionXML.CreateElement("ClientXml");

                StringBuilder xmlBuildListFiles = new StringBuilder();
                xmlBuildListFiles.Append("<Root><Settings>");

                xmlBuildListFiles.Append("<Action>ListFiles</Action>");

                xmlBuildListFiles.Append("<AccountEmail><![CDATA[" +
                                           oMachineInfo.AccountEmail + "]]></AccountEmail>");
                xmlBuildListFiles.Append("<AccountPassWord><![CDATA[" +
                                           oMachineInfo.AccountPassWord +
                                           "]]></AccountPassWord>");

                xmlBuildListFiles.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                xmlBuildListFiles.Append("<Index><![CDATA[" + _Index + "]]></Index>");

                xmlBuildListFiles.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");

                xmlBuildListFiles.Append("<Path><![CDATA[" + _PathToBrowse + "]]></Path>");

                xmlBuildListFiles.Append("<IsForColdStorage>" + _bIsColdStorage + "</IsForColdStorage>");


                xmlBuildListFiles.Append("</Settings></Root>");

                xnodeClientXml.InnerXml = xmlBuildListFiles.ToString();

                xnodeAction.AppendChild(xnodeClientXml);

#if DEBUG
                string sDebugXml = xDocListFilesActionXML.OuterXml;
                if (!String.IsNullOrEmpty(oMachineInfo.AccountPassWord))
                    sDebugXml = sDebugXml.Replace(oMachineInfo.AccountPassWord, "*****");
                Debug.Print("\n\n\nLIST_FILES XML REQUEST : \n {0}\n\n\n", sDebugXml);
#endif

            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, JalteTra.LogActionStatus.Failaure, JalteTra.LogActionType.ClientServerCommunication);
            }
            return xDocListFilesActionXML;
        }

        private delegate void SendRequestDel(CommonTypes.MachineInfo info);
        private event SendRequestDel _delSendReq = null;

        public delegate void ListViewFilesComplete(DalvoniaErrorCodes code,string sCurrentPath,List<FileInfoItem> items);


        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
