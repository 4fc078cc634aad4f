using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using JalteTra;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.FirstRunHandler
{
    /// <summary>
    /// The start-up steps of the engine: activates the machine with the credentials of
    /// onlinesetup.xml, then fetches the group policy and the user info. Each step runs the online
    /// request classes and waits for their result event.
    /// </summary>
    public class FirstRunHandler
    {
        public delegate void SendMessage(string sMessage);
        public event SendMessage SendMessageEvent;

        public Logger ologger;
        public string sSettingsFilePath;

        private string sActivationFilePath;
        private const int nRequestTimeout = 120000;

        public FirstRunHandler(string activationFilePath)
        {
            sActivationFilePath = activationFilePath;
        }

        /// <summary>
        /// True when the machine is already activated (its MachineInfo.xml exists) or when the
        /// activation with onlinesetup.xml succeeds.
        /// </summary>
        public bool bActivateUserMachine()
        {
            Settings oSettings = Settings.GetInstance();
            // Config.xml, or the Features defaults, name the service the requests go to.
            oSettings.LoadConfigXML();
            if (File.Exists(oSettings._DalvoniaPaths.MachineInfoPath))
            {
                ologger.LogToFile("FirstRunHandler --- Machine is already activated", LogActionStatus.Success, LogActionType.General);
                return true;
            }
            if (!File.Exists(sActivationFilePath))
            {
                ologger.LogError("FirstRunHandler --- No activation file ::: " + sActivationFilePath);
                return false;
            }

            ActivationManager oActivationManager = new ActivationManager();
            DalvoniaErrorCodes enumResult = enumWaitForResult(dResult =>
                {
                    oActivationManager._actionComplete += (enumErrorCode, dParams) => dResult(enumErrorCode, dParams);
                    oActivationManager._actionError += (enumErrorCode, dParams) => dResult(enumErrorCode, dParams);
                    oActivationManager.Activate(null);
                });

            bool bActivated = enumResult == DalvoniaErrorCodes.Error_Activated || enumResult == DalvoniaErrorCodes.Error_CompletingDataSelectionEnumeration;
            SendMessageEvent("Activation " + enumResult);
            return bActivated;
        }

        /// <summary>
        /// Fetches the machine's group policy and applies it (it becomes the job's Policy.xml).
        /// </summary>
        public bool bGetGroupPolicy()
        {
            AccountManager oAccountManager = new AccountManager();
            string sPolicyXML = null;
            DalvoniaErrorCodes enumResult = enumWaitForResult(dResult =>
                {
                    oAccountManager._actionComplete += (enumErrorCode, dParams) =>
                    {
                        dParams.TryGetValue("PolicyXML", out sPolicyXML);
                        dResult(enumErrorCode, dParams);
                    };
                    oAccountManager._actionError += (enumErrorCode, dParams) => dResult(enumErrorCode, dParams);
                    oAccountManager.GetPolicy();
                });
            if (enumResult != DalvoniaErrorCodes.eNONE || string.IsNullOrEmpty(sPolicyXML))
                return false;

            XmlDocument xPolicyDoc = new XmlDocument();
            xPolicyDoc.LoadXml(sPolicyXML);
            new Policy().ApplyPolicy(xPolicyDoc);
            SendMessageEvent("Policy " + enumResult);
            return true;
        }

        /// <summary>
        /// Asks the server for the user's account and plan information.
        /// </summary>
        public bool bGetUserInfo()
        {
            MachineInfo oMachineInfo = new MachineInfo();
            oMachineInfo.bloadMachineInfoFromDisk();
            GetUserInfo oGetUserInfo = new GetUserInfo();
            DalvoniaErrorCodes enumResult = enumWaitForResult(dResult =>
                {
                    oGetUserInfo.OnlineHandlerActionCompleteEvent += sXMLResponse =>
                    {
                        XmlDocument xResponse = new XmlDocument();
                        xResponse.LoadXml(sXMLResponse);
                        dResult((DalvoniaErrorCodes)Convert.ToInt32(xResponse.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText), null);
                    };
                    oGetUserInfo.OnlineHandlerErrorEvent += (enumErrorCode, sXMLResponse) => dResult(enumErrorCode, null);
                    oGetUserInfo.OnlineHandlerActionProgressEvent += oProgressInfo => { };
                    oGetUserInfo.vSendOnlineHandlerRequest(oMachineInfo);
                });
            SendMessageEvent("UserInfo " + enumResult);
            return enumResult == DalvoniaErrorCodes.Success;
        }

        /// <summary>
        /// Runs a request and blocks until it reports its first result; a request that reports
        /// nothing ends as Error_Communication.
        /// </summary>
        private DalvoniaErrorCodes enumWaitForResult(Action<SharedEvents.ActionCompeleteDelegate> oStartRequest)
        {
            ManualResetEvent eventDone = new ManualResetEvent(false);
            DalvoniaErrorCodes enumResult = DalvoniaErrorCodes.Error_Communication;
            try
            {
                oStartRequest((enumErrorCode, dParams) =>
                    {
                        if (!eventDone.WaitOne(0))
                        {
                            enumResult = enumErrorCode;
                            eventDone.Set();
                        }
                    });
                if (!eventDone.WaitOne(nRequestTimeout))
                    ologger.LogError("FirstRunHandler --- No answer from the server");
            }
            catch (Exception oExc)
            {
                ologger.LogException("FirstRunHandler --- Request failed ::: ", oExc);
            }
            return enumResult;
        }
    }
}
