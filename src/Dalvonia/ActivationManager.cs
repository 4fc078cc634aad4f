using System;
using System.Collections.Generic;
using LanreNor;
using System.Threading;
using System.IO;
using Ionic.Zlib;
using System.Windows.Forms;
using System.Xml;
using Dalvonia.ContinueBackupManager;
using System.Diagnostics;
using Platforms;
using Dalvonia.CommonTypes;

using Settings = Dalvonia.Settings;

namespace Dalvonia
{
	public class ActivationManager {
        private Settings _settingsObj = Settings.GetInstance();
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        private OnlineHandlerBase ActivationgObj;

        private ListMachines ListMachinesObj;

        private GetServerURL GetServerURLObj;

		private GetServerURLFromIP GetServerURLFromIPObj;

		private CommonTypes.MachineInfo machineInfo;

		private DalvoniaErrorCodes LastListMachineError = DalvoniaErrorCodes.Success;

		private DalvoniaErrorCodes LasServerURLError = DalvoniaErrorCodes.Success;

		private DalvoniaErrorCodes LastActError = DalvoniaErrorCodes.Success;

		/// <summary>
		/// Reports the current activation step through _actionComplete. The ErrorCode argument is
		/// not read.
		/// </summary>
		public void GetActivationState( object ErrorCode )
		{
			Debug.Print("GetActivationState ");
			
			CommonTypes.CoreStaticMembers.ologger.LogToFile( "ENTER GetActivationState", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info );
            string sEmail = _settingsObj.GetValue("Email", Settings.SettingsType.OnlineSetup).ToString();
            string sPassword = _settingsObj.GetValue("Password", Settings.SettingsType.OnlineSetup).ToString();
            string sName = _settingsObj.GetValue("Name", Settings.SettingsType.OnlineSetup).ToString();

            Debug.Print("GetActivationState .. Name received : {0} ", sName ?? ""); 

		    ActivationgObj = new Activate();

            // bCheckStatus returning false is treated as already activated. Machine info is then
            // loaded from disk and the online settings are rebuilt from it.
            if (!ActivationgObj.bCheckStatus(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("User is Activated", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);

                machineInfo = new CommonTypes.MachineInfo();
                machineInfo.bloadMachineInfoFromDisk();
                _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                                                machineInfo.MachineGUID, machineInfo.MachineName,
                                                machineInfo.SystemAccount,machineInfo.EncryptionPassWord, "");
                _actionComplete(DalvoniaErrorCodes.Error_AlreadyActivated, null);
            }
            else
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("User is NOT Activated", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);

                // Both email and password must be empty to take this branch. A single missing
                // credential falls through to the else branch and is reported as
                // Error_Communication.
                if (string.IsNullOrEmpty(sEmail) && string.IsNullOrEmpty(sPassword))
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Error Code: MissingOnlineSetup", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
                    bool bLoadedMachineInfo = false;
                    CommonTypes.MachineInfo mi = new MachineInfo();
                    if (mi.bloadMachineInfoFromDisk())
                    {
                        // A machine-info file whose state is NotActivated counts as not loaded.
                        bLoadedMachineInfo = mi.ActState != Settings.ActivationState.NotActivated;
                    }
                    if (bLoadedMachineInfo)
                    {
                        // PendingDataSelection or PendingDataSelectionEx on disk resumes data
                        // selection.
                        if (mi.ActState == Settings.ActivationState.PendingDataSelection || mi.ActState == Settings.ActivationState.PendingDataSelectionEx)
                        {
                            _actionComplete(DalvoniaErrorCodes.Error_CompletingDataSelectionEnumeration, null);
                            return;
                        }
                        if (mi.ActState == Settings.ActivationState.PendingSettings)
                        {
                            _actionComplete(DalvoniaErrorCodes.Error_CompletingSettingsEnumeration, null);
                            return;
                        }
                    }
                    _actionComplete(DalvoniaErrorCodes.Error_MissingOnlineSetup, null);
                }
                else
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Error Code: Success", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);

                    Dictionary<string, string> oParams = new Dictionary<string, string>();
                    XmlDocument OutDoc = new XmlDocument();

                    if (_settingsObj._State == Settings.ActivationState.PendingDataSelection || _settingsObj._State == Settings.ActivationState.PendingDataSelectionEx)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Show Data Selection Panel", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
                        _actionComplete(DalvoniaErrorCodes.Error_CompletingDataSelectionEnumeration, oParams);
                    }
                    else if (_settingsObj._State == Settings.ActivationState.PendingSettings)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Show Settings Panel", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
                        _actionComplete(DalvoniaErrorCodes.Error_CompletingSettingsEnumeration, oParams);
                    }
                    else if (string.IsNullOrEmpty(sEmail) || string.IsNullOrEmpty(sPassword))
                    {
                        Console.WriteLine("--- Null or Empty email or password!!");
                        _actionComplete(DalvoniaErrorCodes.Error_Communication, null);
                    }
                    else
                    {
                        oParams.Add("Name", sName);
                        oParams.Add("Email", sEmail);
                        oParams.Add("Password", sPassword);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Show Verify Your Account Panel", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
                        _actionComplete(DalvoniaErrorCodes.Error_ShowVerifyYourAccountPanel, oParams);
                    }
                }
            }
		}

		public void SetEncryptionPassword( string password )
		{
			machineInfo = new MachineInfo();
			machineInfo.vSaveEncryptionPassword( password );
		}

		
		private void OnGetServerURLComplete( string sXMLResponse)
		{
			Debug.Print( "OnGetServerURLComplete called with response:\n{0}", sXMLResponse );
			try 
			{
				XmlDocument xmlDoc = new XmlDocument();
			 
				xmlDoc.LoadXml( sXMLResponse );
				 
				XmlNode errorCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
				
				// With no ErrorCode node, the response is treated as a success and parsing carries
				// on.
				if((errorCode != null) )
				{
					DalvoniaErrorCodes ErrCode = (DalvoniaErrorCodes) Convert.ToInt32(errorCode.InnerText);
					if(ErrCode !=  DalvoniaErrorCodes.Success)
					{
						OnGetServerURLError(ErrCode,string.Empty);
						return;
					}
				}
				XmlNode serverUrlNode;
				serverUrlNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");

				if( serverUrlNode != null ) 
				{
                    _settingsObj._Configurations.OnlineServiceURL = serverUrlNode.InnerText;
                    // Double quotes are stripped from the URL, but only on this path. The from-IP
                    // handler below stores ServerURL exactly as received.
                    _settingsObj._Configurations.OnlineServiceURL = _settingsObj._Configurations.OnlineServiceURL.Replace("\"", "");
				} 
				else 
				{
					throw new Exception( "No Server URL specified in response or XML is malformed" );
				}


                XmlNode SourceIDNode;
                SourceIDNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/SourcID");

                if (SourceIDNode != null)
                {
                    // A SourcID of "0" means use the locally configured LinkSourceID. Any other
                    // value is stored as sent.
                    if (SourceIDNode.InnerText == "0")
                        _settingsObj._Configurations.LinkSourceID = (string)_settingsObj.GetValue("AppConfig:LinkSourceID", Settings.SettingsType.FeaturesSetting);
                    else
                    _settingsObj._Configurations.LinkSourceID = SourceIDNode.InnerText;
                }
                else
                {
                    throw new Exception("No Server URL specified in response or XML is malformed");
                }

                _settingsObj.SaveConfig();
				_actionComplete(DalvoniaErrorCodes.Error_ServerUrlDetected, null);
			} 
			catch (Exception oExcp)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile( "Failed parsing server url response...", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error );
				CommonTypes.CoreStaticMembers.ologger.LogToFile( "Exception Message: " + oExcp.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error );
				_actionError(DalvoniaErrorCodes.Error_Communication, null);
			}
		}

		private void OnGetServerURLFromIPComplete(string sXMLResponse)
		{
			Debug.Print("OnGetServerURLFromIPComplete called with response:\n{0}", sXMLResponse);
			try
			{
				XmlDocument xmlDoc = new XmlDocument();

				xmlDoc.LoadXml(sXMLResponse);

				XmlNode errorCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

				if ((errorCode != null))
				{
					DalvoniaErrorCodes ErrCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCode.InnerText);
					if (ErrCode != DalvoniaErrorCodes.Success)
					{
						OnGetServerURLError(ErrCode, string.Empty);
						return;
					}
				}
				XmlNode serverUrlNode;
				serverUrlNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");

				if (serverUrlNode != null)
				{
					_settingsObj._Configurations.OnlineServiceURL = serverUrlNode.InnerText;
				}
				else
				{
					throw new Exception("No Server URL specified in response or XML is malformed");
				}


				XmlNode SourceIDNode;
				SourceIDNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/SourcID");

				if (SourceIDNode != null)
				{
					if (SourceIDNode.InnerText == "0")
						_settingsObj._Configurations.LinkSourceID = (string)_settingsObj.GetValue("AppConfig:LinkSourceID", Settings.SettingsType.FeaturesSetting);
					else
						_settingsObj._Configurations.LinkSourceID = SourceIDNode.InnerText;
				}
				else
				{
					throw new Exception("No Server URL specified in response or XML is malformed");
				}

				_settingsObj.SaveConfig();
				_actionComplete(DalvoniaErrorCodes.Error_ServerUrlDetectedFromIP, null);
			}
			catch (Exception oExcp)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed parsing server url response...", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
				CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + oExcp.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
				_actionError(DalvoniaErrorCodes.Error_Communication, null);
			}
		}

		private void OnGetServerURLError( DalvoniaErrorCodes enumErrorCode, string sXMLResponse )
		{
			// The manager answers on its own thread, after the lookup has returned, so the error
			// is reported here.
			if (_actionError != null) _actionError(enumErrorCode, null);
		}

        
		private void OnListMachinesComplete(string sXMLResponse)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();

				xmlDoc.LoadXml( sXMLResponse );

				XmlNode errorCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
				if((errorCode != null) )
				{
					DalvoniaErrorCodes ErrCode = (DalvoniaErrorCodes) Convert.ToInt32(errorCode.InnerText);
					if(ErrCode !=  DalvoniaErrorCodes.Success)
					{
						OnListMachinesError(ErrCode,string.Empty);
						return;
					}
				}
							    
				MiniUserInfo userInfo = new MiniUserInfo();
				
				XmlNode accountParams = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Machines/Account");
				if (accountParams != null && accountParams.Attributes != null)
				{
					try { userInfo.PlanType = (OnlineSettings.PlanType)Convert.ToInt32(accountParams.Attributes.GetNamedItem("PlanType").InnerText); }
					catch (Exception) { userInfo.PlanType = OnlineSettings.PlanType.Free; }

					// An AccountColdCapacity of "-1" is stored as ulong.MaxValue, so later size
					// comparisons treat it as unlimited. A missing or unparsable attribute gives
					// 0.
					try { string strAccoutCap = accountParams.Attributes.GetNamedItem("AccountColdCapacity").InnerText; userInfo.ColdCap = strAccoutCap == "-1" ? ulong.MaxValue : Convert.ToUInt64(strAccoutCap); }
					catch (Exception) { userInfo.ColdCap = 0; }

					try { string strUsedComps = accountParams.Attributes.GetNamedItem("UsedComputers").InnerText; userInfo.UsedComputers = Convert.ToInt32(strUsedComps); }
					catch (Exception) { userInfo.UsedComputers = 0; }

					try { string strCompsCap = accountParams.Attributes.GetNamedItem("ComputersCapacity").InnerText; userInfo.ComputersCapacity = Convert.ToInt32(strCompsCap); }
					catch (Exception) { userInfo.ComputersCapacity = 0; }
				}

                bool regFound = false;
                ulong currentMachineKey = BackupDataArchiveManager.ReadMachineKeyFromRegistry(out regFound);

				XmlNode machinesList = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Machines");

				if (machinesList != null)
				{
					XmlNodeList myMachines = machinesList.SelectNodes("Machine");

					bool bActivated = false;
                    bool defSelected = false;

                    Dictionary<string, string> oMachineInfo = new Dictionary<string, string>();
					oMachineInfo["PlanType"] = ((int)userInfo.PlanType).ToString();
					oMachineInfo["ColdCap"] = userInfo.ColdCap.ToString();
					oMachineInfo["UsedComputers"] = userInfo.UsedComputers.ToString();
					oMachineInfo["ComputersCapacity"] = userInfo.ComputersCapacity.ToString();
                    
					if (myMachines != null)
					{
                        DateTime maxLastActivityDate = DateTime.MinValue;

						for(int machinesCtr  = myMachines.Count -1 ; machinesCtr >= 0 ; machinesCtr--)
						{
							XmlNode machineInfo = myMachines[machinesCtr];
							if (machineInfo.Attributes == null)
								continue;

							XmlNode machineGUIDNode = machineInfo.Attributes.GetNamedItem("GUID");
							if ( machineGUIDNode == null || string.IsNullOrEmpty(machineGUIDNode.InnerText) 
								|| string.IsNullOrEmpty(machineGUIDNode.InnerText) )
								continue;

							XmlNode machineStatusNode = machineInfo.Attributes.GetNamedItem("Status");
							if (machineStatusNode == null || string.IsNullOrEmpty(machineStatusNode.InnerText) )
								continue;

							MachineInfo.MachineStatus machineStatus = MachineInfo.MachineStatus.Active;
							try{ machineStatus = (MachineInfo.MachineStatus)Convert.ToInt32(machineStatusNode.InnerText); }
							catch(Exception) { continue; }

							// Archived, deleted and vault-only machines are skipped before the
							// default is chosen, so they are never offered as the default machine
							// either.
							if (machineStatus == MachineInfo.MachineStatus.Archive 
								|| machineStatus == MachineInfo.MachineStatus.Deleted
                                || machineStatus == MachineInfo.MachineStatus.InstantVault
								|| machineStatus == MachineInfo.MachineStatus.ColdVault)
								continue;

							XmlNode compNameNode = machineInfo.Attributes.GetNamedItem("ComputerName");
							XmlNode usedSpaceNode = machineInfo.Attributes.GetNamedItem("UsedSpace");
							XmlNode usedColdSpaceNode = machineInfo.Attributes.GetNamedItem("ColdUsedSpace");
							XmlNode lastActivityNode = machineInfo.Attributes.GetNamedItem("LastActivityDate");

							bool IsActiveMachine = false;

						    try
						    {
						        DateTime lastActivityTime = DateTime.FromFileTime(Convert.ToInt64(lastActivityNode.InnerText));

						        // The default machine is the first usable entry, or any later
						        // entry with a newer LastActivityDate. Entries with a missing or
						        // unparsable date never replace an earlier pick.
						        if (lastActivityTime > maxLastActivityDate)
						        {
						            IsActiveMachine = true;
						            maxLastActivityDate = lastActivityTime;
						        }
						    }
						    catch (Exception)
						    {
						        IsActiveMachine = false;
						    }
                            
							// Once defSelected is set, the def* keys are only overwritten by a
							// machine with a newer activity date.
							if(!defSelected || IsActiveMachine)
							{
								oMachineInfo["defGUID"] = machineGUIDNode.InnerText;
								oMachineInfo["defCompName"] = (compNameNode != null ? compNameNode.InnerText : "");
								oMachineInfo["defBackupSize"] = (usedSpaceNode != null ? usedSpaceNode.InnerText : "");
								oMachineInfo["defBackupSizeCold"] = (usedColdSpaceNode != null ? usedColdSpaceNode.InnerText : "");
								oMachineInfo["defLastActivity"] = (lastActivityNode != null ? lastActivityNode.InnerText : "");
								defSelected = true;
							}

							//Fetch for machines in Active state
							if (machineStatus != MachineInfo.MachineStatus.Active)
								continue;

							XmlNode dataURLNode = machineInfo.Attributes.GetNamedItem("DataURL");
							if (dataURLNode == null || string.IsNullOrEmpty(dataURLNode.InnerText))
								continue;

							XmlNode machineKeyNode = machineInfo.Attributes.GetNamedItem("MachineKey");
							if (machineKeyNode == null || string.IsNullOrEmpty(machineKeyNode.InnerText))
								continue;

                            try
                            {
                                // A negative key string is cast to ulong, so it wraps around (for
                                // example "-1" becomes 18446744073709551615) rather than failing.
                                // A non-numeric key throws and the machine is skipped.
                                ulong machineKey = (ulong)Convert.ToInt64(machineKeyNode.InnerText);
                                ulong calculatedFromGUID = BackupDataArchiveManager.BuildMachineKey(machineGUIDNode.InnerText);

                                if (regFound)
                                {
                                    if (machineKey != currentMachineKey)
                                        continue;
                                }
                                else
                                {
                                    if (machineKey != calculatedFromGUID)
                                        continue;
                                }
                            }
                            catch (Exception keyEx)
                            {
                                CoreStaticMembers.ologger.LogException("Failed parsing machine key", keyEx);
                                continue;
                            }

                            // bActivated is set only after the status, DataURL and key checks all
                            // pass. Without it the result code is Error_NoMachineDetected, even
                            // though the def* keys may still be filled.
                            bActivated = true;
							
							oMachineInfo["DataURL"] = dataURLNode.InnerText;
							oMachineInfo["GUID"] = machineGUIDNode.InnerText;
							oMachineInfo["ComputerName"]=(compNameNode != null ? compNameNode.InnerText : "");
							oMachineInfo["BackupSize"]= (usedSpaceNode != null ? usedSpaceNode.InnerText : "");
							oMachineInfo["BackupSizeCold"]= (usedColdSpaceNode != null ? usedColdSpaceNode.InnerText : "");
							oMachineInfo["LastActivity"]= (lastActivityNode != null ? lastActivityNode.InnerText : "");
							break;
						}
					}
                    Debug.Print("OnListMachinesComplete --> Now Invoke Activation Manager Action complete with Error Code : {0}", bActivated ? DalvoniaErrorCodes.Error_MachineAlreadyExistsWithDataWhenFull : DalvoniaErrorCodes.Error_NoMachineDetected);
                    _actionComplete(bActivated ? DalvoniaErrorCodes.Error_MachineAlreadyExistsWithDataWhenFull : DalvoniaErrorCodes.Error_NoMachineDetected, oMachineInfo);
				}
				else
				{
					_actionComplete(DalvoniaErrorCodes.Error_NoMachineDetected, null);
				}
			}
			catch (Exception oExcp)
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile( "Failed parsing machines list... Activating new machine", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error );
				CommonTypes.CoreStaticMembers.ologger.LogToFile( "Exception Message: " + oExcp.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error );
				// A malformed list response is reported as Error_NoMachineDetected, the same
				// outcome as an empty list.
				_actionError(DalvoniaErrorCodes.Error_NoMachineDetected, null);
			}
		}

		private void OnListMachinesProgress( BackupProgressInfo oProgressInfo )
		{
			
		}

		private void OnListMachinesError( DalvoniaErrorCodes enumErrorCode, string sXMLResponse )
		{
		    Console.WriteLine("ActivationManager.OnListMachinesError ==> Error Code : {0}", enumErrorCode);
			// The manager answers on its own thread, after ListMachines has returned, so the error
			// is reported here.
			if (_actionError != null) _actionError(enumErrorCode, null);
		}

		public void ListMachines(string username, string password = "", string activationCode = "")
		{
			// An empty culture name selects the invariant culture, so the number and date parsing
			// that follows does not depend on the user's locale.
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
			CommonTypes.CoreStaticMembers.ologger.LogToFile( "ENTER List Machines", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info );

			if( string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) ) 
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile( "Empty email and/or password received", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.FunctionalMsg );
				_actionError( DalvoniaErrorCodes.Error_Communication, null );
				return;
			}

			machineInfo = new CommonTypes.MachineInfo
			{
				AccountEmail = username,
				AccountPassWord = password
			};

			machineInfo.ActivationCode = activationCode;

			ListMachinesObj = new ListMachines();
			ListMachinesObj.OnlineHandlerActionCompleteEvent 
				+= new OnlineHandlerBase.OnlineHandlerActionComplete( this.OnListMachinesComplete );
				
			ListMachinesObj.OnlineHandlerErrorEvent 
				+= new OnlineHandlerBase.OnlineHandlerError( this.OnListMachinesError );
				
			ListMachinesObj.OnlineHandlerActionProgressEvent 
				+= new OnlineHandlerBase.OnlineHandlerActionProgress( this.OnListMachinesProgress );

			// The recorded error is reset before sending, so an error from an earlier call cannot
			// be reported for this one.
			LastListMachineError = DalvoniaErrorCodes.Success;
            _settingsObj.LoadOnlineSettings(username, password, null, null, null, null, "");
			ListMachinesObj.SetSettings(_settingsObj);
			ListMachinesObj.vSendOnlineHandlerRequest(machineInfo);

			// OnListMachinesError reports errors itself, since the answer comes on the manager's
			// thread; LastListMachineError keeps the Success set above.
			if( LastListMachineError != DalvoniaErrorCodes.Success && _actionError != null )
				_actionError( LastListMachineError, null );
		}

		public void GetServerURL(string username, string password, string deploymentToken = "")
		{
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
			CommonTypes.CoreStaticMembers.ologger.LogToFile( "ENTER GetServerURL", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info );

			if( string.IsNullOrEmpty(username) ) 
			{
				CommonTypes.CoreStaticMembers.ologger.LogToFile( "Empty email received", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.FunctionalMsg );
				_actionError( DalvoniaErrorCodes.Error_Communication, null );
				return;
			}		    

			Debug.Print("\n\n\n\n\nUserName in thread : {0}\n\n\n\n", username);

			machineInfo = new MachineInfo
			{
			    AccountEmail = username,
			    AccountPassWord = password
			};

			GetServerURLObj = new GetServerURL();
			GetServerURLObj.OnlineHandlerActionCompleteEvent 
				+= new OnlineHandlerBase.OnlineHandlerActionComplete( this.OnGetServerURLComplete );
				
			GetServerURLObj.OnlineHandlerErrorEvent 
				+= new OnlineHandlerBase.OnlineHandlerError( this.OnGetServerURLError );

			// An empty list raises the error here, and the loop below then runs zero times.
			if(_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError(DalvoniaErrorCodes.Error_Communication, null);
            }

            // The answer comes on the manager's thread and OnGetServerURLError reports its error,
            // so LasServerURLError stays at Success and the first configured server is the one asked.
            foreach (KeyValuePair<int, ServerInfo> kvp in _settingsObj.Servers)
            {
				if (kvp.Value == null || string.IsNullOrEmpty(kvp.Value.ServerURL))
					continue;

				// The error is reset for each server, so one server's failure does not hide a
				// later server's success.
				LasServerURLError = DalvoniaErrorCodes.Success;
                // Settings are reloaded before the service URL is overwritten. Putting the URL
                // first would let the reload replace it.
                _settingsObj.LoadOnlineSettings(username, password, null, null, null, null, "");
                _settingsObj._Configurations.OnlineServiceURL = kvp.Value.ServerURL;
                GetServerURLObj.SetSettings(_settingsObj);
                GetServerURLObj.SetToken(deploymentToken);
                GetServerURLObj.vSendOnlineHandlerRequest(machineInfo);
			    if (LasServerURLError == DalvoniaErrorCodes.Success)
			    {
			        break;
			    }
			}

			if( LasServerURLError != DalvoniaErrorCodes.Success && _actionError != null )
				_actionError( LasServerURLError, null );
		}

		public void GetServerURLFromIP()
		{
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
			CommonTypes.CoreStaticMembers.ologger.LogToFile("ENTER GetServerURL", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);

			machineInfo = new MachineInfo();

			GetServerURLFromIPObj = new GetServerURLFromIP();
			GetServerURLFromIPObj.OnlineHandlerActionCompleteEvent
				+= new OnlineHandlerBase.OnlineHandlerActionComplete(this.OnGetServerURLFromIPComplete);

			GetServerURLFromIPObj.OnlineHandlerErrorEvent
				+= new OnlineHandlerBase.OnlineHandlerError(this.OnGetServerURLError);

			GetServerURLFromIPObj.OnlineHandlerActionProgressEvent
			+= new OnlineHandlerBase.OnlineHandlerActionProgress(this.OnListMachinesProgress);

			if (_settingsObj.Servers.Count == 0 && _actionError != null)
			{
				CoreStaticMembers.ologger.LogError("Servers list is empty");
				_actionError(DalvoniaErrorCodes.Error_Communication, null);
			}

			foreach (KeyValuePair<int, ServerInfo> kvp in _settingsObj.Servers)
			{
				if (kvp.Value == null || string.IsNullOrEmpty(kvp.Value.ServerURL))
					continue;

				LasServerURLError = DalvoniaErrorCodes.Success;
				_settingsObj.LoadOnlineSettings(null, null, null, null, null, null, "");
				_settingsObj._Configurations.OnlineServiceURL = kvp.Value.ServerURL;
				GetServerURLFromIPObj.SetSettings(_settingsObj);
				GetServerURLFromIPObj.vSendOnlineHandlerRequest(machineInfo);
				if (LasServerURLError == DalvoniaErrorCodes.Success)
				{
					break;
				}
			}

			if (LasServerURLError != DalvoniaErrorCodes.Success && _actionError != null)
				_actionError(LasServerURLError, null);
		}

		public void Activate(object param)
		{
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
			CommonTypes.CoreStaticMembers.ologger.LogToFile( "ENTER Activate", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info );

			ActivationgObj = new Activate();
			ActivationgObj.OnlineHandlerActionCompleteEvent  += ActivationgObj_OnlineHandlerActionCompleteEvent;
			ActivationgObj.OnlineHandlerErrorEvent += ActivationgObj_OnlineHandlerErrorEvent;
			ActivationgObj.OnlineHandlerActionProgressEvent += ActivationgObj_OnlineHandlerActionProgressEvent;

			machineInfo = new MachineInfo();
			// Given parameters win; without them the onlinesetup credentials already loaded into
			// machineInfo are used, else the temp credentials. Every key read here must exist.
			if( param != null )
			{
				Dictionary<string, string> paramsDic = (Dictionary<string,string>)param;
				if( !string.IsNullOrEmpty(paramsDic["Email"]) )
				{
					machineInfo.AccountEmail = paramsDic["Email"];
				}
				else
				{
					throw new Exception("Invalid or NO Email specified for activation");
				}

				if( !string.IsNullOrEmpty(paramsDic["Password"]) )
				{
					machineInfo.AccountPassWord = paramsDic["Password"];
				}
				else
				{
					CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
					// A missing password is only recorded through the error handler, and
					// activation still goes on with an empty password.
					ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.Error_EmptyParams, "");
				}

				if (!string.IsNullOrEmpty(paramsDic["ActCode"]))
				{
					machineInfo.ActivationCode = paramsDic["ActCode"];
				}
			}
			else if( !machineInfo.bIsOnlineSetupLoaded )
			{
				if(File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
				{
					machineInfo.bloadMachineInfoFromDisk();
				}
				else
				{
					CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
					ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.Error_EmptyParams,"");
				}
			}

            Debug.Print("ActivationManager.Activate : Now Generate New Machine GUID ....");

            // A new GUID is generated before the temp credentials file is written and before
            // settings are loaded, so both carry the same GUID.
            machineInfo.vGenerateAuthenticationGUIDz();

			ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                                        machineInfo.AccountEmail,
                                                        machineInfo.AccountPassWord,
                                                        machineInfo.MachineGUID,
                                                        machineInfo.SystemAccount,
                                                        machineInfo.EncryptionPassWord, "");
			
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Load Online Settings", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail,
													machineInfo.AccountPassWord,
                                                    machineInfo.MachineGUID,
                                                    machineInfo.MachineName,
                                                    machineInfo.SystemAccount,
                                                    machineInfo.EncryptionPassWord, "");
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
			ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
		}

        public void Signup(object param)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("ENTER Activate", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);

            ActivationgObj = new Signup();
            ActivationgObj.OnlineHandlerActionCompleteEvent += ActivationgObj_OnlineHandlerActionCompleteEvent;
            ActivationgObj.OnlineHandlerErrorEvent += ActivationgObj_OnlineHandlerErrorEvent;
            ActivationgObj.OnlineHandlerActionProgressEvent += ActivationgObj_OnlineHandlerActionProgressEvent;

            machineInfo = new MachineInfo();
            if (param != null)
            {
                Dictionary<string, string> paramsDic = (Dictionary<string, string>)param;
                if (!string.IsNullOrEmpty(paramsDic["Email"]))
                {
                    machineInfo.AccountEmail = paramsDic["Email"];
                }
                else
                {
                    throw new Exception("Invalid or NO Email specified for Signup");
                }

                if (!string.IsNullOrEmpty(paramsDic["Password"]))
                {
                    machineInfo.AccountPassWord = paramsDic["Password"];
                }
                else
                {
                    throw new Exception("Invalid or NO password specified for Signup");
                }

                if (!string.IsNullOrEmpty(paramsDic["Name"]))
                {
                    machineInfo.FullName = paramsDic["Name"];
                }
                else
                {
                    throw new Exception("Invalid or NO Full Name specified for Signup");
                }
            }
            else if (!machineInfo.bIsOnlineSetupLoaded)
            {
                if(File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
                {
                    machineInfo.bloadMachineInfoFromDisk();
                }
                else
                {
                    throw new Exception("Invalid or NO Parameters specified for activation");
                }
            }

            Debug.Print("ActivationManager.Signup : Now Generate New Machine GUID ....");

            machineInfo.vGenerateAuthenticationGUIDz();

			ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath,
                                                        machineInfo.AccountEmail,
                                                        machineInfo.AccountPassWord,
                                                        machineInfo.MachineGUID,
                                                        machineInfo.SystemAccount,
                                                        machineInfo.EncryptionPassWord, "");
            
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Load Online Settings", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail,machineInfo.AccountPassWord,
                                                    machineInfo.MachineGUID, machineInfo.MachineName,
                                                    machineInfo.SystemAccount,machineInfo.EncryptionPassWord, "");
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
            ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
        }

		#region Activation Events
		private void ActivationgObj_OnlineHandlerActionProgressEvent(LanreNor.BackupProgressInfo oProgressInfo)
		{
			
		}

		private void ActivationgObj_OnlineHandlerErrorEvent(LanreNor.DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
		{
			LastActError = enumErrorCode;
			if (_actionError != null) _actionError(enumErrorCode, null);
		}
		private void ActivationgObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
		{
			try
			{
                CoreStaticMembers.ologger.LogToFile("ENTER ActivationgObj_OnlineHandlerActionCompleteEvent", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(sXMLResponse);

				// A missing ErrorCode node throws here. The outer catch then reports
				// Error_Communication.
				int iErrCode = Convert.ToInt32(xmlDoc.SelectSingleNode(@"OnlineApi/Response/ErrorCode").InnerText);
				DalvoniaErrorCodes ErrCode = (DalvoniaErrorCodes)iErrCode;

			    LastActError = ErrCode;

                CoreStaticMembers.ologger.LogToFile("Activation Error Code: " + ErrCode.ToString(), JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);

			    Debug.Print("ENTER ActivationgObj_OnlineHandlerActionCompleteEvent... Activation ErrorCode :{0}", ErrCode);

				if (ErrCode == DalvoniaErrorCodes.Success)
				{
                    bool bOnlineSettingsLoaded = false;
					if (xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User") != null)
					{

                        try
                        {
						    _settingsObj._OnlineSettings.UsedSpaceUser = ulong.Parse(xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User/UsedSpace").InnerText);
                            XmlNode oUserCapNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User/Capacity");
                            if (oUserCapNode != null)
                            {
                                // A user capacity of "-1" is stored as 0, unlike the account plan
                                // capacity, where -1 becomes ulong.MaxValue.
                                _settingsObj._OnlineSettings.TotalSpaceUser = (oUserCapNode.InnerText == "-1" ? 0 : ulong.Parse(oUserCapNode.InnerText));
                            }
                            
                            _settingsObj._OnlineSettings.UsedColdStorageUser = ulong.Parse(xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User/ColdUsedSpace").InnerText);
                            XmlNode oUserColdCapNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User/ColdCapacity");
                            if (oUserColdCapNode != null)
                            {
                                _settingsObj._OnlineSettings.TotalColdStorageUser = oUserColdCapNode.InnerText == "-1" ? 0 : ulong.Parse(oUserColdCapNode.InnerText);
                            }

						    // Any failure from here on leaves the remaining user fields unset and
						    // bOnlineSettingsLoaded false for this block, because the catch below
						    // is empty.
						    _settingsObj._OnlineSettings.IsAdmin = bool.Parse(xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User/IsAdmin").InnerText);				    
						    XmlNode allowNonLocalDrivesNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User/AllowNonLocalDrives");
						    try
						    {
						        _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup =
						            bool.Parse(allowNonLocalDrivesNode.InnerText);
						    }
						    catch (Exception)
						    {
						        string v = ((string)_settingsObj.GetValue("AppConfig:AllowNonLocalDrivesBackup", Settings.SettingsType.FeaturesSetting));
						        // When the server value is missing or invalid, the local config
						        // decides, and only "1" enables the option. For custom encryption
						        // below, an empty config value enables it instead.
						        _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup = !string.IsNullOrEmpty(v) && v == "1";
						    }

						    if (_settingsObj._OnlineSettings.AllowNonLocalDrivesBackup)
						    {
						        LocalDrivesEnumHandler.LoadLocalDrivesList(false);
						    }

						    XmlNode allowCustomEncryptionNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/User/AllowCustomEncryption");
						    try
						    {
						        _settingsObj._OnlineSettings.AllowCustomEncryption =
						            bool.Parse(allowCustomEncryptionNode.InnerText);
						    }
						    catch (Exception)
						    {
						        string v = ((string) _settingsObj.GetValue("AppConfig:AllowCustomEncryption", Settings.SettingsType.FeaturesSetting));
						        _settingsObj._OnlineSettings.AllowCustomEncryption = string.IsNullOrEmpty(v)
						            ? true
						            : v == "1";
						    }

                            if (xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Plan/SubFreq").InnerText == "0")
						        _settingsObj._OnlineSettings.IsTrial = true;
						    else _settingsObj._OnlineSettings.IsTrial = false;

                            XmlNode regEndNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/RegEndDate");

							try
							{
								_settingsObj._OnlineSettings.registrationEndDate = regEndNode != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(regEndNode.InnerText)) : DateTime.MaxValue;
							}
							catch (Exception)
							{
								_settingsObj._OnlineSettings.registrationEndDate = DateTime.MaxValue;
							}

						    XmlNode planTypeNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Plan/Type");
							if (planTypeNode != null)
							{
								int planTypeValue = int.Parse(planTypeNode.InnerText);
								_settingsObj._OnlineSettings.planType = (OnlineSettings.PlanType)planTypeValue;
							}

						    bOnlineSettingsLoaded = true;
                        }
                        catch
                        {
                            
                        }
					}

					if (xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account") != null)
					{
                        try
                        {
                            _settingsObj._OnlineSettings.UsedSpaceAccount = ulong.Parse(xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/UsedSpace").InnerText);
                            bOnlineSettingsLoaded = true;
                        }
                        catch
                        {

                        }
                        try
                        {
                            _settingsObj._OnlineSettings.UsedColdStorageAccount = ulong.Parse(xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/ColdUsedSpace").InnerText);
                        }
                        catch (Exception)
                        {

                        }

                        if (_settingsObj._OnlineSettings.IsIntelligentArchive)
                        {
                            try
                            {
                                _settingsObj._OnlineSettings.IsOCREnabled = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/OCR").InnerText == "1";
                            }
                            catch (Exception)
                            {
                                _settingsObj._OnlineSettings.IsOCREnabled = false; ;
                            }
                        }
                        else
                        {
                            _settingsObj._OnlineSettings.IsOCREnabled = false; ;
                        }

                        try
                        {
                            string archiv = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/UnCompressionExt/CompressedArchives").InnerText;
                            string docments = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/UnCompressionExt/Documents").InnerText;
                            string audio = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/UnCompressionExt/Audio").InnerText;
                            string images = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/UnCompressionExt/Images").InnerText;
                            string video = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Account/UnCompressionExt/Video").InnerText;

                            _settingsObj._Configurations.NonCompArchives = archiv;
                            _settingsObj._Configurations.NonCompDocuments = docments;
                            _settingsObj._Configurations.NonCompAudio = audio;
                            _settingsObj._Configurations.NonCompImages = images;
                            _settingsObj._Configurations.NonCompVideo = video;
                        }
                        catch (Exception)
                        {

                        }
					}

					if (xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Plan") != null)
					{
						try
						{
							string strPlanCap = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Plan/Capacity").InnerText;
							_settingsObj._OnlineSettings.TotalSpaceAccount = strPlanCap == "-1" ? ulong.MaxValue : ulong.Parse(strPlanCap);
                            bOnlineSettingsLoaded = true;
                            Debug.Print("_settingsObj._OnlineSettings.TotalSpaceAccount read in ActivationManager.ActivationgObj_OnlineHandlerActionCompleteEvent with value :{0}\n\n", _settingsObj._OnlineSettings.TotalSpaceAccount);
						}
                        catch (Exception e)
                        {
                            Debug.Print("\n\n--- Exception Reading TotalSpaceAccount Value in in ActivationManager.ActivationgObj_OnlineHandlerActionCompleteEvent from OnlineApi/Response/Message/root/Plan :\n{0}\n\n", e);
                        }

						try
						{
							XmlNode CSAplanParams = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Plan/ColdCapacity");
							if (CSAplanParams != null)
							{
								Debug.Print("\n\n***** CSACCOUNT_Assem Total Cold Storage account String value received in Activation XML  : {0}", CSAplanParams.InnerText);
                                _settingsObj._OnlineSettings.TotalColdStorageAccount = CSAplanParams.InnerText == "-1" ? ulong.MaxValue : ulong.Parse(CSAplanParams.InnerText);
								Debug.Print("Dalvonia.ActivationManager.ActivationgObj_OnlineHandlerActionCompleteEvent ==> Parsing total cold storage account gave : {0}", _settingsObj._OnlineSettings.TotalColdStorageAccount);
							}
						}
						catch (Exception eee)
						{
							Debug.Print("\n\n---- Dalvonia.ActivationManager.ActivationgObj_OnlineHandlerActionCompleteEvent : EXCEPTION While parsing Plan ColdCapacity : {0}", eee);
						}

						try
						{
							XmlNode xmlNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Plan/Type");
							if (xmlNode != null)
							{
								int planTypeValue = int.Parse(xmlNode.InnerText);
								// Plan type 0 with an instant capacity of exactly 0 marks a free
								// account. This relies on TotalSpaceAccount having been parsed
								// above, in the same Plan block.
								if (planTypeValue == 0 && _settingsObj._OnlineSettings.TotalSpaceAccount == 0)
								{
									_settingsObj._OnlineSettings.IsFreeAccount = true;

									XmlNode isPremiumNode = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Plan/IsPremium");
									if (isPremiumNode != null)
									{
										int isPremium = string.IsNullOrEmpty(isPremiumNode.InnerText) ? 0 : int.Parse(isPremiumNode.InnerText);
										_settingsObj._OnlineSettings.IsPremiumAccount = isPremium > 0;
										Debug.Print("\n\nDalvonia.Settings.LoadUserInfo  Set IsPremiumAccount to {0} as in ActivationResult XML (OnlineApi/Response/Message/root/Plan/IsPremium)", _settingsObj._OnlineSettings.IsPremiumAccount);
									}
									else
									{
										Debug.Print("\n\nDalvonia.Settings.LoadUserInfo  Set IsPremiumAccount to FALE is it's node not found in ActivationResult XML (OnlineApi/Response/Message/root/Plan/IsPremium)");
										_settingsObj._OnlineSettings.IsPremiumAccount = false;
									}
								}
								else
								{
									Debug.Print("\n\nDalvonia.Settings.LoadUserInfo  Set IsFreeAccount and IsPremiumAccount to FALSE because plan type is not HOME AND TotalSpaceAccount is more than Zero (We have instant storage capacity)");
									_settingsObj._OnlineSettings.IsFreeAccount = false;
									_settingsObj._OnlineSettings.IsPremiumAccount = false;
								}

								// Pending settings, pending migration and full activation keep
								// the user's backup interval. Other states get 720 on free
								// accounts.
								bool bKeepBackupInterval = _settingsObj._State == Settings.ActivationState.PendingSettings || _settingsObj._State == Settings.ActivationState.PendingMigration || _settingsObj._State == Settings.ActivationState.FullyActivated;

								if (_settingsObj._OnlineSettings.IsFreeAccount && !_settingsObj._OnlineSettings.IsPremiumAccount)
								{
									if (!bKeepBackupInterval)
										_settingsObj._Configurations.BackupInterval = 720;
									_settingsObj._Configurations.ThrottleEnabled = true;
									_settingsObj._Configurations.IsThrottleEnabledNow = true;

									// The fallback throttle is 131072. A config value that is
									// zero, negative or unparsable also falls back to it.
									long defaultBitsPerSecondThrottle = 131072;
									try
									{
										defaultBitsPerSecondThrottle = Convert.ToInt32(_settingsObj.GetValue("AppConfig:DefaultThrottleSpeedFree", Settings.SettingsType.FeaturesSetting));
									}
									catch (Exception)
									{
									}
									if (defaultBitsPerSecondThrottle <= 0)
										defaultBitsPerSecondThrottle = 131072;

									_settingsObj._Configurations.ThrottleSpeedBytes = (int)defaultBitsPerSecondThrottle;
								}
							}
						}
						catch (Exception)
						{
						    
						}
					}

					if (xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Machines/Machine") != null)
					{
						try
						{
							_settingsObj._OnlineSettings.UsedSpaceMachine = ulong.Parse(xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Machines/Machine/UsedSpace").InnerText);
							_settingsObj._OnlineSettings.UsedColdStorageMachine = ulong.Parse(xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Machines/Machine/ColdUsedSpace").InnerText);
                            bOnlineSettingsLoaded = true;
						}
						catch
						{
							
						}
						try
						{
							string mCap = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Machines/Machine/Capacity").InnerText;
							_settingsObj._OnlineSettings.TotalSpaceMachine = mCap == "-1" ? 0 : ulong.Parse(mCap);

							string mColdCap = xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Machines/Machine/ColdCapacity").InnerText;
							_settingsObj._OnlineSettings.TotalColdStorageMachine = mColdCap == "-1" ? 0 : ulong.Parse(mColdCap);
                            bOnlineSettingsLoaded = true;

						}
						catch
						{

						}
					}

                        // The storage type comes from the two account capacities. When both are 0,
                        // StorageType is left unchanged.
                        if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount != 0)
                            _settingsObj._Configurations.StorageType = (int)EStorageType.InstantAndColdVault;
                        else if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount == 0)
                            _settingsObj._Configurations.StorageType = (int)EStorageType.InstantVault;
                        else if (_settingsObj._OnlineSettings.TotalSpaceAccount <= 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount != 0)
                            _settingsObj._Configurations.StorageType = (int)EStorageType.ColdVault;

						_settingsObj.SaveConfig();
                        // SaveConfig always runs. User info is saved only when at least one block
                        // above parsed successfully.
                        if (bOnlineSettingsLoaded) _settingsObj.SaveUserInfo();


                        // With a policy, its settings and scheduled tasks are applied, then the
                        // machine is activated directly. Without one, the machine moves to
                        // PendingDataSelection. Both take the job's smart selection and auto
                        // exclude files from the templates in the root directory.
                        if (xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Machines/Machine/Policy") != null)
                        {
                            CoreStaticMembers.ologger.LogToFile("User Has Policy from server", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
                            XmlDocument PolicyXmlDoc = new XmlDocument();
                            PolicyXmlDoc.LoadXml(
                                xmlDoc.SelectSingleNode(@"OnlineApi/Response/Message/root/Machines/Machine/Policy")
                                    .OuterXml);
                            Policy policy = new Policy();
                            policy.ApplyPolicy(PolicyXmlDoc);
                            File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "SmartSelection.xml", _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath, true);
                            XmlDocument autoExclude = new XmlDocument();
                            autoExclude.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");
                            policy.GenerateAutoExcludeXML(autoExclude, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                            Policy.ApplyOnRegistry(_settingsObj._Configurations.AllowBackupMarkers,
                                _settingsObj._Configurations.EnableContextMenu);
                            string starttaskname =
                                (_settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName",
                                    Settings.SettingsType.FeaturesSetting)).ToString();
                            string endtaskname =
                                (_settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName",
                                    Settings.SettingsType.FeaturesSetting)).ToString();
                            string startthrottletaskname =
                                (_settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName",
                                    Settings.SettingsType.FeaturesSetting)).ToString();
                            string endthrottletaskname =
                                (_settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName",
                                    Settings.SettingsType.FeaturesSetting)).ToString();

                            // Branded builds replace "Dalvonia" in the task names. These renamed
                            // values are not used by the removals below, which re-read the
                            // unbranded config names.
                            if (_settingsObj._brandingVars.IsBranded)
                            {
                                starttaskname = starttaskname.Replace("Dalvonia",
                                    _settingsObj._brandingVars.ProductName);
                                endtaskname = endtaskname.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                                startthrottletaskname = startthrottletaskname.Replace("Dalvonia",
                                    _settingsObj._brandingVars.ProductName);
                                endthrottletaskname = endthrottletaskname.Replace("Dalvonia",
                                    _settingsObj._brandingVars.ProductName);
                            }

                            if (_settingsObj._Configurations.ThrottleEnabled)
                            {
                                if (_settingsObj._Configurations.EnableTimedThrottling)
                                {
                                    TaskScheduler.StartThrottleInstance.vSetThrottleScheduler(true);
                                    TaskScheduler.EndThrottleInstance.vSetThrottleScheduler(false);
                                }
                                else
                                {
                                    TaskScheduler.StartBackupInstance.vRemoveTask(
                                        (_settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName",
                                                Settings.SettingsType.FeaturesSetting)).ToString());
                                    TaskScheduler.StartBackupInstance.vRemoveTask(
                                        (_settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName",
                                                Settings.SettingsType.FeaturesSetting)).ToString());
                                }
                            }
                            else
                            {
                                TaskScheduler.StartBackupInstance.vRemoveTask(
                                    (_settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName",
                                            Settings.SettingsType.FeaturesSetting)).ToString());
                                TaskScheduler.StartBackupInstance.vRemoveTask(
                                    (_settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName",
                                            Settings.SettingsType.FeaturesSetting)).ToString());
                            }

                            // When a backup interval is in use, the start and end schedule tasks
                            // are removed. Otherwise the start task is always set, and the end
                            // task is set only when ScheduleEndTime is 0 or more.
                            if (_settingsObj._Configurations.EnableBackupInterval)
                            {
                                TaskScheduler.StartBackupInstance.vRemoveTask(
                                    (_settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName",
                                            Settings.SettingsType.FeaturesSetting)).ToString());
                                TaskScheduler.EndBackupInstance.vRemoveTask(
                                    (_settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName",
                                            Settings.SettingsType.FeaturesSetting)).ToString());
                            }
                            else
                            {
                                if (_settingsObj._Configurations.ScheduleEndTime >= 0)
                                {
                                    TaskScheduler.EndBackupInstance.vSetScheduler(false);
                                }
                                else
                                {
                                    TaskScheduler.EndBackupInstance.vRemoveTask(
                                        (_settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName",
                                                Settings.SettingsType.FeaturesSetting)).ToString());
                                }
                                TaskScheduler.StartBackupInstance.vSetScheduler(true);
                            }

                            Debug.Print(
                                "ActivationgObj_OnlineHandlerActionCompleteEvent : Set Has Policy to TRUE..");
                            machineInfo.bIsHasPolicy = true;
                            CoreStaticMembers.ologger.LogToFile(
                                "Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent)");
                            // Saved before the passcode and uninstall steps, so the policy flag
                            // stays on disk even if those steps fail.
                            machineInfo.vSaveMachineInfo();

                            try
                            {
                                XmlNode enablePassCodeNode = PolicyXmlDoc.SelectSingleNode("Policy/Settings/EnableClientPasscode");

                                if (enablePassCodeNode != null && enablePassCodeNode.InnerText == "1")
                                {
                                    XmlNode passCodeNode = PolicyXmlDoc.SelectSingleNode("Policy/Settings/ClientPasscode");

                                    if (passCodeNode != null && !string.IsNullOrEmpty(passCodeNode.InnerText))
                                    {
                                        Policy.CreatePassCodeEntry(passCodeNode.InnerText);
                                    }
                                    else
                                    {
                                        Policy.RemovePassCodeEntry();
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                            try
                            {
                                XmlNode enableUninstallNode = PolicyXmlDoc.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");

                                if (enableUninstallNode != null)
                                {
                                    if (enableUninstallNode.InnerText == "0")
                                        Policy.CreateUninstallLock();
                                    else
                                    {
                                        Policy.RemoveUninstallLock();
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }

                            try
                            {
                                XmlNode allowEncryptionPasswordNode = PolicyXmlDoc.SelectSingleNode("Policy/Settings/AllowEncryptionPassword");
                                if (allowEncryptionPasswordNode != null && allowEncryptionPasswordNode.InnerText == "1")
                                {
                                    // When encryption passwords are allowed, this returns before
                                    // the state is set to Activated. SetEncryptionPassword is then
                                    // expected to follow.
                                    _actionComplete(DalvoniaErrorCodes.Error_SettingEncryptionPassword, null);
                                    return;
                                }
                            }
                            catch (Exception)
                            {

                            }

                            if (_settingsObj.SetState(Settings.ActivationState.FullyActivated))
                                _actionComplete(DalvoniaErrorCodes.Error_Activated, null);
                            else
                            {
                                throw new Exception("Failed to set Fully Activated state");
                            }
                        }
						else
						{
                            CoreStaticMembers.ologger.LogToFile("User Has NO Policy from server", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);

							XmlDocument tempCredentialDoc = new XmlDocument();
							string strXMLCredentail = string.Empty;
                            CoreStaticMembers.ologger.LogToFile("Loading temp credential files", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
                            // Reading and writing the temp credentials file both hold the shared
                            // machine-info lock.
                            lock (Settings._machineInfoLock)
                            {
                                Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref strXMLCredentail);
                            }
                            if (string.IsNullOrEmpty(strXMLCredentail))
							{
								throw new Exception("Failed to load temp credential file");
							}
							CoreStaticMembers.ologger.LogToFile("setting temp credential files", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							tempCredentialDoc.LoadXml(strXMLCredentail);
							// Throws if IsHasPolicy is missing from the temp credentials, which
							// ends in Error_Communication.
							tempCredentialDoc.SelectSingleNode(@"MachineInfo/IsHasPolicy").InnerText = "0";
							CoreStaticMembers.ologger.LogToFile("Saving temp credential files", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
                            lock (Settings._machineInfoLock)
                            {
							    Settings.SaveSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, tempCredentialDoc.InnerXml);
                            }
							//write Dummy policy
							CoreStaticMembers.ologger.LogToFile("Writing Dummy Policy files", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							// An empty Policy element is written so that ApplySettingsonPolicy has
							// a policy file to load.
							var pStreamWriter = new StreamWriter(_settingsObj._DalvoniaPaths.PolicyXMLPath, false);
							pStreamWriter.WriteLine("<Policy></Policy>");
							pStreamWriter.Close();

							//load dummy policy and vApplySettingsonPolicy
							CoreStaticMembers.ologger.LogToFile("Applying Policy settings", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							Policy policy = new Policy();
							policy.ApplySettingsonPolicy();

							//Copy Auto Exclude files from root
							CoreStaticMembers.ologger.LogToFile("Copying Auto Exclude", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							// Overwrites any existing files. A missing template in RootDirectory
							// throws, and the handler reports Error_Communication.
							File.Copy(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml",_settingsObj._DalvoniaPaths.AutoExcludeXMLPath, true);

							//Copy Rules Files from root
							CoreStaticMembers.ologger.LogToFile("Copying Rules", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							File.Copy( _settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath , true);
														
							//Copy Smart selection files from root
							CoreStaticMembers.ologger.LogToFile("Copying Smart Selection", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							File.Copy( _settingsObj._DalvoniaPaths.RootDirectory + "SmartSelection.xml", _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml" , true);

							//Get auto exlude from root as template
							XmlDocument autoExclude = new XmlDocument();
							CoreStaticMembers.ologger.LogToFile("Loading Auto Exclude from root", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							autoExclude.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");
							// in new settings, we have AutoExclude.xml file in user folder, but it must be generated from auto exclude template
							CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude from template", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Info);
							// The AutoExclude file copied above is then regenerated from the root
							// template, replacing the plain copy.
							policy.GenerateAutoExcludeXML(autoExclude,_settingsObj._DalvoniaPaths.AutoExcludeXMLPath);

							CoreStaticMembers.ologger.LogToFile("Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent), Settings state: PendingDataSelection");
							if (_settingsObj.SetState(Settings.ActivationState.PendingDataSelection))
								_actionComplete(DalvoniaErrorCodes.Error_CompletingDataSelectionEnumeration, null);
							else
							{
								throw new Exception("Failed to set Pending Data selection state");
							}
						}
					}
					else
					{
						Console.WriteLine("ActivationgObj_OnlineHandlerActionCompleteEvent... Invoke Error Handler (wxDalvonia.DalvoniaTaskBarIcon.OnActivationManagerCompleteUI) in Tray :{0}", ErrCode);
						_actionComplete(ErrCode, null);
					}
				}
            catch (Exception excp)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Activation :: " + excp.Message, excp);
                // Every failure during handling is reported through _actionComplete, not
                // _actionError, with Error_Communication.
                _actionComplete(DalvoniaErrorCodes.Error_Communication, null);
            }
			return;
		}
		#endregion Activation Events
		#region COFMilestone
		public static void WriteCOFMileStone()
		{
			if (Platform.IsMacRunning())
			{
			}
		}
		#endregion COFMilestone
	}
}
