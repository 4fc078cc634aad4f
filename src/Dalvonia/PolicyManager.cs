/*
 * Checks a stored policy flag and fetches a policy from an online handler, reporting the outcome
 * through two events. GetPolicy subscribes to the handler's callbacks, loads machine info from
 * disk, puts its credentials into the shared Settings instance, and only then sends the request.
 * The response arrives in the completion callback, which parses the XML and raises _actionComplete
 * or _actionError. Secure file reads are serialized on Settings._machineInfoLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class PolicyManager
    {
        Settings _settingsObj = Settings.GetInstance();
        OnlineHandlerBase GetPolicyObj;
        MachineInfo machineInfo;

        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        /// <summary>
        /// Reads the machine info file, or the temp credentials file when that is absent; an empty
        /// result from either throws. Returns true only when MachineInfo/IsHasPolicy is exactly
        /// "1", and a missing node throws instead of returning false.
        /// </summary>
        public bool IshasPolicy()
        {
            XmlDocument TmpMacInfoLoader = new XmlDocument();
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                string xml = string.Empty;
                // Only the load itself is held under the shared lock; the XML is parsed after the
                // lock is released.
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.MachineInfoPath, _settingsObj._MK, ref xml);
                }
                if (string.IsNullOrEmpty(xml))
                    throw new Exception("Failed to load temp credential file");
                TmpMacInfoLoader.LoadXml(xml);
            }
            else
            {
                string xml = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref xml);
                }
                if (string.IsNullOrEmpty(xml))
                    throw new Exception("Failed to load temp credential file");
                TmpMacInfoLoader.LoadXml(xml);
            }
            return TmpMacInfoLoader.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1";
        }
        public void GetPolicy()
        {
            // Each call builds a new handler and subscribes to it, replacing the one held from any
            // earlier call.
            GetPolicyObj = new GetPolicy();
            GetPolicyObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetPolicyObj_OnlineHandlerActionCompleteEvent);
            GetPolicyObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(GetPolicyObj_OnlineHandlerErrorEvent);
            GetPolicyObj.OnlineHandlerActionProgressEvent+=new OnlineHandlerBase.OnlineHandlerActionProgress(GetPolicyObj_OnlineHandlerActionProgressEvent);

            machineInfo = new MachineInfo();
            machineInfo.bloadMachineInfoFromDisk();
            // The credentials must be in Settings before the request is sent. The final argument
            // is passed as an empty string.
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, 
                                            machineInfo.AccountPassWord,
                                            machineInfo.MachineGUID,
                                            machineInfo.MachineName,
                                            machineInfo.SystemAccount,
                                            machineInfo.EncryptionPassWord,"");
            GetPolicyObj.vSendOnlineHandlerRequest(machineInfo);
        }

        /// <summary>
        /// Progress reports are accepted and ignored.
        /// </summary>
        void GetPolicyObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
            
        }

        void GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            // Only the error code is forwarded; the response XML is dropped and null is passed
            // instead.
            if (_actionError != null)
                _actionError(enumErrorCode, null);
        }

        void GetPolicyObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument oXMLDoc = new XmlDocument();
                oXMLDoc.LoadXml(sXMLResponse);

                // Any missing node or non-numeric code throws here and is reported through
                // _actionError as eXmlParsingFailed.
                int iErrorCode = Convert.ToInt32(oXMLDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                // The Policy node is read only when the error code is None.
                DalvoniaErrorCodes eErrorCode = (DalvoniaErrorCodes)iErrorCode;
                if (eErrorCode == DalvoniaErrorCodes.None)
                {
                    string sResponse = oXMLDoc.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;
                    Dictionary<string,string> msg=new Dictionary<string,string>();
                    msg.Add("PolicyXML",sResponse);
                    // Raised with the response's error code; _actionComplete must have a
                    // subscriber or this throws and the catch reports eXmlParsingFailed.
                    _actionComplete(DalvoniaErrorCodes.None, msg);
                }
                else
                {
                    // A non-zero code still raises completion, but with an empty dictionary, so
                    // subscribers must check the code before reading "PolicyXML".
                    _actionComplete(eErrorCode, new Dictionary<string,string>());
                }
            }
            catch (Exception)
            {
                // This also catches exceptions thrown by _actionComplete subscribers, and reports
                // them as parse failures.
                if (_actionError != null)
                    _actionError(DalvoniaErrorCodes.eXmlParsingFailed, null);
            }
        }
    }
}
