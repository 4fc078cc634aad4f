/*
 * Sends account requests to the online service and reports their results through events. These
 * requests are is-alive, user flags, policy, user machines info, deleted files and encryption
 * password. Each public request method builds a handler and subscribes its callbacks. It then
 * loads a MachineInfo from disk, copies its account values into the shared Settings through
 * LoadOnlineSettings, and sends. Callbacks parse the XML reply and raise _actionComplete,
 * _actionError or _syncCompleted. IsAlive and the looping form of GetUserFlags block their thread
 * until _abortFlags is set. The flag-forcing state and NeedVerification are shared between the
 * request methods and the flags callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using System.IO;
using Dalvonia.CommonTypes;
using JalteTra;
using LanreNor;
using System.Globalization;

namespace Dalvonia
{
    /// <summary>
    /// Read account information: Information contains the availability of all possible operations on the account
    /// </summary>
    public class AccountManager
    {

        // These members keep the request objects alive and thus avoid the collection of the return object
        OnlineHandlerBase AccountManagerObj;
        /// <summary>
        /// Each of these fields gets a new handler on every call of its method, so only the latest
        /// request of each kind is held. The looping GetUserFlags keeps one handler for all of its
        /// requests.
        /// </summary>
        OnlineHandlerBase SendEncryptionPasswordObj;
        OnlineHandlerBase getUserFlagsObj;
        OnlineHandlerBase getDeletedFiles;
        OnlineHandlerBase GetPolicyObj;

        /// <summary>
        /// Process-wide Settings instance. Every request method overwrites its online settings
        /// through LoadOnlineSettings before sending.
        /// </summary>
        Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// Written by GetUserFlags before each send and read by the flags complete callback, which
        /// reports it as the "IsOnce" entry.
        /// </summary>
        bool _IsOnce = false;

        #region :   Fields                  :

        /// <summary>
        /// Flag for Verifying The action
        /// </summary>
        public bool NeedVerification = false;
        /// <summary>
        /// Polled by IsAlive and by the looping GetUserFlags. GetUserFlags replaces it with a fresh
        /// event when its loop starts, so a Set made before that point does not stop that loop.
        /// </summary>
        public ManualResetEvent _abortFlags = new ManualResetEvent(false); // used to stop isalive
        /// <summary>
        /// Written by the is-alive callbacks. IsAlive reads it right after the send returns, so it
        /// reflects this request only if a callback has run by then.
        /// </summary>
        bool _isLastIsAliveSuccess = false;

        #endregion

        #region :   Events                  :
        /// <summary>
        /// Carries the result code and a string dictionary whose keys depend on the request, such
        /// as "Flags", "PolicyXML", "UserInfo" or "DeletedFiles".
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        /// <summary>
        /// Raised with the result code of a flags request, but only when NeedVerification was set;
        /// the callback clears the flag first, so it fires at most once per flagged request.
        /// </summary>
        public delegate void SyncCompletedDelegate(DalvoniaErrorCodes e);
        public event SyncCompletedDelegate _syncCompleted;
        #endregion

        #region :   Public Methods          :
        /// <summary>
        /// Wakes the one-second waits in IsAlive, so that method ends within about a second. The
        /// looping GetUserFlags ends at its next poll.
        /// </summary>
        public void AbortFlags()
        {
            if (_abortFlags != null)
                _abortFlags.Set();
        }

        /// <summary>
        /// Marks the last is-alive as failed. It is also called directly by IsAlive when no
        /// credentials are found and by OnIsAliveComplete.
        /// </summary>
        private void OnIsAliveError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            _isLastIsAliveSuccess = false;
        }

        /// <summary>
        /// A reply with no ErrorCode node counts as success. A nonzero code goes to OnIsAliveError.
        /// Any parse or conversion exception is logged and reported as eXmlParsingFailed.
        /// </summary>
        void OnIsAliveComplete(string sMetaActionResult)
        {
            try
            {
                XmlDocument _xmldoc = new XmlDocument();
                _xmldoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes nResultErrorCode = DalvoniaErrorCodes.eNONE;
                XmlNode xErrorCode = _xmldoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xErrorCode != null)
                {
                    // Convert.ToInt32 throws on non-numeric text, which lands in the catch below.
                    nResultErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xErrorCode.InnerText);
                    if (nResultErrorCode != DalvoniaErrorCodes.eNONE)
                    {
                        OnIsAliveError(nResultErrorCode, sMetaActionResult);
                        return;
                    }
                }
                _isLastIsAliveSuccess = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing status report response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                OnIsAliveError(DalvoniaErrorCodes.eXmlParsingFailed, sMetaActionResult);
            }
        }

        /// <summary>
        /// Blocks until _abortFlags is set. After a successful request it sends again only once six
        /// hours have passed, checking for abort every second. After a failed one it retries after
        /// the five-minute wait. Example: if the first request fails, lastIs stays MinValue and the
        /// next send comes about 300 s later. If a request succeeds at 09:00, the following sends
        /// are skipped by the six-hour test until 15:00.
        /// </summary>
        public void IsAlive()
        {
            // An empty culture name gives the invariant culture, so number and date formatting on
            // this thread does not depend on the machine locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            IsMachineAlive isMachineAliveObj;
            isMachineAliveObj = new IsMachineAlive();
            isMachineAliveObj.OnlineHandlerActionCompleteEvent += OnIsAliveComplete;
            isMachineAliveObj.OnlineHandlerErrorEvent += OnIsAliveError;
            MachineInfo oMachineInfo = new MachineInfo();

            // Machine info is loaded from disk when either the machine info file or the temp
            // credentials file exists. Only when neither exists must the online setup already be
            // loaded, or the request is refused.
            if ((!File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath)) && (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath)))
                oMachineInfo.bloadMachineInfoFromDisk();
            else
            {
                if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
                    oMachineInfo.bloadMachineInfoFromDisk();
                else
                {
                    if (!oMachineInfo.bIsOnlineSetupLoaded)
                    {
                        CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                        OnIsAliveError(DalvoniaErrorCodes.eInvalidAccountInfo, "");
                        return;
                    }
                }
            }

            // Recreated only when null; an event that is already set is kept as is.
            if (_abortFlags == null)
                _abortFlags = new ManualResetEvent(false);

            // Settings receives the credentials once, before the loop. The loop later reloads
            // oMachineInfo from disk before each send but does not call this again.
            _settingsObj.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord, "");
            // MinValue means no success yet. The second clause of the test below lets the first
            // pass send at once.
            DateTime lastIs = DateTime.MinValue;
            while (true)
            {
                try
                {
                    // issue isalive only every 6 hours.....
                    if (((DateTime.Now - lastIs).TotalHours < 6) && (lastIs != DateTime.MinValue))
                    {
                        // WaitOne(1000) returns true as soon as the event is set, and otherwise
                        // acts as a one-second sleep.
                        if (_abortFlags.WaitOne(1000))
                        {
                            break; // quit the while loop
                        }
                        continue;
                    }

                    CoreStaticMembers.ologger.LogToFile("Send IsALive Request to Server", LogActionStatus.Debug, LogActionType.Condition);
                    oMachineInfo.bloadMachineInfoFromDisk();
                    isMachineAliveObj.vSendOnlineHandlerRequest(oMachineInfo);
                    if (_isLastIsAliveSuccess)
                        lastIs = DateTime.Now;
                    // A zero timeout only tests the event without waiting.
                    if (_abortFlags.WaitOne(0))
                    {
                        break; // quit the while loop
                    }

                    //Sleep 5 minutes to check cancel only.
                    DateTime start = DateTime.Now;
                    // Waits 300 seconds in one-second slices so an abort is seen within about a
                    // second. Returning here leaves the method, as the outer break does.
                    while ((DateTime.Now - start).TotalSeconds < 300)
                    {
                        if (_abortFlags.WaitOne(1000))
                        {
                            return; // quit the method
                        }
                    }

                }
                catch (Exception x)
                {
                    // The exception is logged and the loop goes on to its next pass.
                    CoreStaticMembers.ologger.LogException("Failed sending is alive request", x);
                }

            }
        }

        /// <summary>
        /// IsOnce is typed object and unboxed as bool, so passing anything else throws
        /// InvalidCastException. When true, one request is sent. Otherwise a request is sent about
        /// every 60 seconds until _abortFlags is set. isByUserRequest becomes NeedVerification,
        /// which makes the next flags callback also raise _syncCompleted.
        /// </summary>
        public void GetUserFlags(object IsOnce,bool isByUserRequest)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER GetUserFlags", LogActionStatus.Debug, LogActionType.Condition);
            getUserFlagsObj = new GetUserFlags();
            getUserFlagsObj.OnlineHandlerActionCompleteEvent += getUserFlagsObj_OnlineHandlerActionCompleteEvent;
            getUserFlagsObj.OnlineHandlerErrorEvent += getUserFlagsObj_OnlineHandlerErrorEvent;

            MachineInfo oMachineInfo = new MachineInfo();

            // Same credential source rule as IsAlive: load when either file exists, and otherwise
            // require an already loaded online setup.
            if ((!File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))&&(File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath)))
                oMachineInfo.bloadMachineInfoFromDisk();
            else
            {
                if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
                    oMachineInfo.bloadMachineInfoFromDisk();
                else
                {
                    if (!oMachineInfo.bIsOnlineSetupLoaded)
                    {
                        CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                        // Reports through the flags error callback, which also raises
                        // _actionComplete with the error code.
                        getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.eInvalidAccountInfo, "");
                        return;
                    }
                }
            }

            _settingsObj.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord, "");

            // Set before any send, so the first flags callback to run consumes it.
            NeedVerification = isByUserRequest;

            if ((bool)IsOnce)
            {
                _IsOnce = true;
                CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server ONCE", LogActionStatus.Debug, LogActionType.Condition);
                oMachineInfo.bloadMachineInfoFromDisk();
                getUserFlagsObj.vSendOnlineHandlerRequest(oMachineInfo);
            }
            else
            {
                // A fresh event, so only an AbortFlags call made after this point ends the loop.
                _abortFlags = new ManualResetEvent(false);
                while (true)
                {
                    _IsOnce = false;
                    CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server", LogActionStatus.Debug, LogActionType.Condition);
                    oMachineInfo.bloadMachineInfoFromDisk();
                    // Seconds between requests. Example: after a send, up to 60 one-second sleeps
                    // follow, and each one is preceded by an abort check.
                    int nWaitTime = 60;

                    // If any of the five NonComp configuration strings is null or empty, the
                    // account info is forced, just as when IsNeedUserInfo is set.
                    bool isAnyConfigEmpty = string.IsNullOrEmpty(_settingsObj._Configurations.NonCompVideo)
                                         || string.IsNullOrEmpty(_settingsObj._Configurations.NonCompArchives)
                                         || string.IsNullOrEmpty(_settingsObj._Configurations.NonCompAudio)
                                         || string.IsNullOrEmpty(_settingsObj._Configurations.NonCompDocuments)
                                         || string.IsNullOrEmpty(_settingsObj._Configurations.NonCompImages);

                    if (Settings.GetInstance()._OnlineSettings.IsNeedUserInfo 
                        || isAnyConfigEmpty)
                    {
                        // The same lock guards the read and reset of this flag in the flags
                        // complete callback.
                        lock (forceAccountInfoLock)
                        {
                            forceUpdateAccountInfo = true;
                        }
                    }

                    getUserFlagsObj.vSendOnlineHandlerRequest(oMachineInfo);

                    for (int i = 0; i < nWaitTime; i++)
                    {
                        // This break only leaves the wait loop; the check below then leaves the
                        // request loop.
                        if (_abortFlags.WaitOne(0))
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (_abortFlags.WaitOne(0))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears and honours NeedVerification, then raises _actionComplete asynchronously through
        /// BeginInvoke with a null information dictionary.
        /// </summary>
        private void getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            Debug.Print("getUserFlagsObj_OnlineHandlerErrorEvent ---> Code : {0} and Response \n{1}", enumErrorCode, sXMLResponse);
            if (NeedVerification)
            {
                NeedVerification = false;
                if (_syncCompleted != null)
                    _syncCompleted(enumErrorCode);
            }

            _actionComplete.BeginInvoke(enumErrorCode, null, null, null);
        }

        /// <summary>
        /// Reads the ErrorCode and Flags nodes, which must be present, and the BuildNo and URL
        /// nodes, which default to empty. It may add the account-updated bit and then raises
        /// _actionComplete with four entries. After that, _syncCompleted is raised if
        /// NeedVerification was set.
        /// </summary>
        private void getUserFlagsObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            Console.WriteLine("AccountManager.getUserFlagsObj_OnlineHandlerActionCompleteEvent Entered");
            XmlDocument _xmldoc = new XmlDocument();
            // This parse is outside the try below, so malformed XML throws out of this callback
            // before any event is raised.
            _xmldoc.LoadXml(sXMLResponse);
            CoreStaticMembers.ologger.LogToFile("Flags Response:" + sXMLResponse);
            DalvoniaErrorCodes nResultErrorCode = DalvoniaErrorCodes.eNONE;

            // With no Response node, _actionComplete is not raised; only a pending _syncCompleted
            // fires, with eNONE.
            if (_xmldoc.SelectSingleNode("OnlineApi/Response") != null)
            {
                try
                {
                    string sBuildNumber = string.Empty;
                    string sURL = string.Empty;

                    // A missing ErrorCode or Flags node, or non-numeric text, throws and is caught
                    // below as eXmlParsingFailed.
                    nResultErrorCode = (DalvoniaErrorCodes)int.Parse(_xmldoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);
                    string sResultFlags = _xmldoc.SelectSingleNode("OnlineApi/Response/Message/Flags").InnerText;
                    
                    try
                    {
                        sBuildNumber = _xmldoc.SelectSingleNode("OnlineApi/Response/Message/root/BuildNo").InnerText;
                    }
                    catch { }
                    
                    try
                    {
                        sURL = _xmldoc.SelectSingleNode("OnlineApi/Response/Message/root/URL").InnerText;
                    }
                    catch { }
                    lock (forceAccountInfoLock)
                    {
                        if (forceUpdateAccountInfo)
                        {
                            // Flags is parsed as an int and the IsAccountUpdated bit is ORed in,
                            // so consumers see an account update. IsNeedUserInfo and the force
                            // flag are then cleared, so the next poll forces again only if a
                            // config is still empty.
                            int flag = int.Parse(sResultFlags);
                            flag |= (int)UserFlags.FlagsNumbers.IsAccountUpdated;
                            sResultFlags = flag.ToString();

                            Settings.GetInstance()._OnlineSettings.IsNeedUserInfo = false;
                            forceUpdateAccountInfo = false;
                        }
                    }
                    Dictionary<string, string> Information = new Dictionary<string, string>();
                    Information.Add("Flags", sResultFlags);
                    Information.Add("BuildNumber", sBuildNumber);
                    Information.Add("URL", sURL);
                    // bool.ToString gives "True" or "False".
                    Information.Add("IsOnce",_IsOnce.ToString());
                    CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server Flags:" + sResultFlags, LogActionStatus.Debug, LogActionType.Condition);
                    _actionComplete(nResultErrorCode, Information);
                }
                catch
                {
                    // Reached also when an _actionComplete handler throws. No _actionComplete is
                    // raised for this case, and the code only reaches _syncCompleted.
                    nResultErrorCode = DalvoniaErrorCodes.eXmlParsingFailed;
                }
            }
            if (NeedVerification)
            {
                NeedVerification = false;
                if (_syncCompleted != null)
                    _syncCompleted(nResultErrorCode);
            }
        }

        /// <summary>
        /// Guards forceUpdateAccountInfo between the GetUserFlags loop and the flags complete
        /// callback.
        /// </summary>
        readonly object forceAccountInfoLock = new object();
        /// <summary>
        /// Set by the GetUserFlags loop when user info is needed. Consumed and reset by the next
        /// successful flags reply.
        /// </summary>
        bool forceUpdateAccountInfo = false;

        /// <summary>
        /// Reads the machine info file, or the temp credentials file when it is absent, through
        /// Settings.LoadSecureFile with _MK. Returns true only when MachineInfo/IsHasPolicy is
        /// exactly "1". Empty content throws, and a missing node throws NullReferenceException.
        /// </summary>
        public bool IshasPolicy()
        {
            //if File Exist read the machine info file or the temMP answer to determine account has policy or not
            XmlDocument xmlObj = new XmlDocument();
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                string MachineInfoXML = string.Empty;
                // Settings._machineInfoLock serializes this read with any other code holding that
                // lock.
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.MachineInfoPath, _settingsObj._MK, ref MachineInfoXML);
                }
                if (string.IsNullOrEmpty(MachineInfoXML))
                {
                    throw new Exception("Failed to load temp credential file");
                }
                xmlObj.LoadXml(MachineInfoXML);
            }
            else
            {
                string tmInfoXML = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref tmInfoXML);
                }
                if (string.IsNullOrEmpty(tmInfoXML))
                {
                    throw new Exception("Failed to load temp credential file");
                }
                xmlObj.LoadXml(tmInfoXML);
            }

            return (xmlObj.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1");
        }

        /// <summary>
        /// Loads machine info from disk with no file-existence check and sends the policy request.
        /// The result arrives through the policy callbacks.
        /// </summary>
        public void GetPolicy()
        {
            Debug.Print("FirstRunHandler::AccountManager::GetPolicy Entered");
            GetPolicyObj = new GetPolicy();
            //Subscribe events
            GetPolicyObj.OnlineHandlerActionCompleteEvent += GetPolicyObj_OnlineHandlerActionCompleteEvent;
            GetPolicyObj.OnlineHandlerErrorEvent += GetPolicyObj_OnlineHandlerErrorEvent;
            GetPolicyObj.OnlineHandlerActionProgressEvent += GetPolicyObj_OnlineHandlerActionProgressEvent;

            MachineInfo oMachineInfo = new MachineInfo();
            oMachineInfo.bloadMachineInfoFromDisk();

            _settingsObj.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord, "");
            GetPolicyObj.vSendOnlineHandlerRequest(oMachineInfo);
            Debug.Print("FirstRunHandler::AccountManager::GetPolicy Request Finished");
        }

        /// <summary>
        /// Progress reports for the policy request are ignored.
        /// </summary>
        void GetPolicyObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Errors are printed and reported through _actionError.
        /// </summary>
        void GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            Debug.Print("\n\n\n********* GetPolicyObj_OnlineHandlerErrorEvent ... ErrorCode : {0}", enumErrorCode);
            if (_actionError != null)
                _actionError(enumErrorCode, null);
        }

        /// <summary>
        /// A missing ErrorCode or Policy node, or non-numeric code text, throws and is reported
        /// through _actionError.
        /// </summary>
        void GetPolicyObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument XmlResponseObj = new XmlDocument();
                XmlResponseObj.LoadXml(sXMLResponse);
                Debug.Print("\n\n\n*********************** AccountManager::GetPolicyObj_OnlineHandlerActionCompleteEvent  ********************************\nResponse:\n{0}", sXMLResponse);
                int nResultErrorCode = System.Convert.ToInt32(XmlResponseObj.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                Debug.Print("\n\n\n********* nResultErrorCode: {0}", nResultErrorCode);
                // A zero error code raises the policy, a nonzero one is raised with no policy. A
                // parse exception is reported through _actionError as eXmlParsingFailed.
                if (nResultErrorCode == 0)
                {
                    // OuterXml keeps the Policy element itself, not only its children.
                    string sResultPolicy = XmlResponseObj.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;
                    DalvoniaErrorCodes enumErrorCode = (DalvoniaErrorCodes)nResultErrorCode;
                    Debug.Print("\n\n\n********* enumErrorCode:\n{0}", enumErrorCode);
                    if (enumErrorCode == DalvoniaErrorCodes.eNONE)
                    {
                        Dictionary<string, string> POLICYRESULT = new Dictionary<string, string>();
                        POLICYRESULT.Add("PolicyXML", sResultPolicy);

                        _actionComplete(enumErrorCode, POLICYRESULT);
                    }
                }
                else if (_actionComplete != null)
                    _actionComplete((DalvoniaErrorCodes)nResultErrorCode, new Dictionary<string, string>());
            }
            catch (Exception)
            {
                if (_actionError != null)
                    _actionError(DalvoniaErrorCodes.eXmlParsingFailed, null);
            }
        }

        /// <summary>
        /// Loads machine info when either credentials file exists, and otherwise requires an
        /// already loaded online setup. The reply comes back through the callbacks below.
        /// </summary>
        public void GetUserMachinesInfo(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetUserInfo", LogActionStatus.Debug, LogActionType.Condition);
            AccountManagerObj = new GetUserMachinesInfo();
            AccountManagerObj.OnlineHandlerActionCompleteEvent += AccountManagerObj_OnlineHandlerActionCompleteEvent;
            AccountManagerObj.OnlineHandlerErrorEvent += AccountManagerObj_OnlineHandlerErrorEvent;
            AccountManagerObj.OnlineHandlerActionProgressEvent += AccountManagerObj_OnlineHandlerActionProgressEvent;

            MachineInfo oMachineInfo = new MachineInfo();
            if ((File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))||(File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath)))
                oMachineInfo.bloadMachineInfoFromDisk();
            else
            {  
                 if (!oMachineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserMachinesInfo");
                    AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.eInvalidAccountInfo, "");
                    return;
                }
            }
           
      
            CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.Debug, LogActionType.Condition);
            _settingsObj.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord, "");
            CoreStaticMembers.ologger.LogToFile("Send Get User Machine Info Request to Server", LogActionStatus.Debug, LogActionType.Condition);
            AccountManagerObj.vSendOnlineHandlerRequest(oMachineInfo);
        }

        /// <summary>
        /// Progress reports for the user machines request are ignored.
        /// </summary>
        void AccountManagerObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        void AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
                _actionError(enumErrorCode, null);
        }

        /// <summary>
        /// The whole reply is passed unparsed under "UserInfo" with eNONE; its error code is not
        /// read here.
        /// </summary>
        void AccountManagerObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            Dictionary<string, string> Information = new Dictionary<string, string>();
            Information.Add("UserInfo", sXMLResponse);
            _actionComplete(DalvoniaErrorCodes.eNONE, Information);
        }

        /// <summary>
        /// Unlike GetUserMachinesInfo, only the machine info file is checked here, so temp
        /// credentials alone do not allow the request.
        /// </summary>
        public void GetDeletedFiles(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetDeletedFiles", LogActionStatus.Debug, LogActionType.Condition);
            getDeletedFiles = new GetDeletedFiles();
            getDeletedFiles.OnlineHandlerActionCompleteEvent += getDeletedFiles_OnlineHandlerActionCompleteEvent;
            getDeletedFiles.OnlineHandlerErrorEvent += getDeletedFiles_OnlineHandlerErrorEvent;
            getDeletedFiles.OnlineHandlerActionProgressEvent += getDeletedFiles_OnlineHandlerActionProgressEvent;

            MachineInfo oMachineInfo = new MachineInfo();
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
                oMachineInfo.bloadMachineInfoFromDisk();
            else
            {
                if (!oMachineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetDeletedFiles");
                    getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes.eInvalidAccountInfo, "");
                    return;
                }
            }
                CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.Debug, LogActionType.Condition);
                _settingsObj.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord, "");
                CoreStaticMembers.ologger.LogToFile("Get Deleted Files Request to Server", LogActionStatus.Debug, LogActionType.Condition);
                
           
            getDeletedFiles.vSendOnlineHandlerRequest(oMachineInfo);
        }

        /// <summary>
        /// Progress reports for the deleted files request are ignored.
        /// </summary>
        void getDeletedFiles_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        void getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
                _actionError(enumErrorCode, null);
        }

        /// <summary>
        /// Raises _actionComplete only when the ErrorCode node exists and is non-empty. The Files
        /// element goes under "DeletedFiles" as OuterXml; when it is absent, the dictionary is
        /// empty.
        /// </summary>
        void getDeletedFiles_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument _xmldoc = new XmlDocument();
            _xmldoc.LoadXml(sXMLResponse);

            DalvoniaErrorCodes nResultErrorCode = DalvoniaErrorCodes.eNONE;

            XmlNode ErrorNode = _xmldoc.SelectSingleNode("OnlineApi/Response/ErrorCode");
            if (ErrorNode != null && !string.IsNullOrEmpty(ErrorNode.InnerXml))
            {
                XmlNode xErrorCode = _xmldoc.SelectSingleNode("OnlineApi/Response/ErrorCode");
                if (xErrorCode != null)
                {
                    // int.Parse throws on non-numeric text, and no try surrounds it here.
                    nResultErrorCode = (DalvoniaErrorCodes)int.Parse(xErrorCode.InnerXml);
                }
                Dictionary<string, string> Information = new Dictionary<string, string>();
                XmlNode xFiles = _xmldoc.SelectSingleNode("OnlineApi/Response/Message/Files");
                if (xFiles != null)
                    Information.Add("DeletedFiles", xFiles.OuterXml);

                _actionComplete(nResultErrorCode, Information);
            }
        }

        /// <summary>
        /// Without credentials on disk or a loaded online setup, the method only logs and returns,
        /// and no event is raised.
        /// </summary>
        public void SendEncryptionPassword(string password)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER SendEncryptionPassword", LogActionStatus.Debug, LogActionType.Condition);
            SendEncryptionPasswordObj = new SendEncryptionPassword();
            SendEncryptionPasswordObj.OnlineHandlerActionCompleteEvent += SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent;
            SendEncryptionPasswordObj.OnlineHandlerErrorEvent += SendEncryptionPasswordObj_OnlineHandlerErrorEvent;

            MachineInfo oMachineInfo = new MachineInfo();
            if ((File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))||(File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath)))
                oMachineInfo.bloadMachineInfoFromDisk();
            else
            {
                if (!oMachineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for SendEncryptionPassword");
                    return;
                }
            }
         
                _settingsObj.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID, oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord, "");
                CoreStaticMembers.ologger.LogToFile("Send Encryption Password Request to Server", LogActionStatus.Debug, LogActionType.Condition);
          
            // Set after LoadOnlineSettings, so Settings keeps the encryption password read from
            // disk and only this request carries the new one.
            oMachineInfo.EncryptionPassWord = password;
            oMachineInfo.IsCustomEncryption = true;
            SendEncryptionPasswordObj.vSendOnlineHandlerRequest(oMachineInfo);
        }

        void SendEncryptionPasswordObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
                _actionError(enumErrorCode, null);
        }

        /// <summary>
        /// Raises _actionComplete with the parsed code and a null dictionary. An empty ErrorCode
        /// raises nothing, and a missing ErrorCode node throws NullReferenceException.
        /// </summary>
        void SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument _xmldoc = new XmlDocument();
            _xmldoc.LoadXml(sXMLResponse);

            if (!string.IsNullOrEmpty(_xmldoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml))
            {
                DalvoniaErrorCodes _errorCode = (DalvoniaErrorCodes)int.Parse(_xmldoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);
                if (_actionComplete != null)
                    _actionComplete(_errorCode, null);
            }
        }
        #endregion
    }



}
