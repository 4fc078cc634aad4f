using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using DalvoniaServer;
using JalteTra;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The online requests against the stand-in server started in-process; the account is the one
    /// of onlinesetup.xml beside the program.
    /// </summary>
    [Collection("SettingsFiles")]
    public class OnlineRequestsTests : IDisposable
    {
        /// <summary>
        /// This account must match the one in onlinesetup.xml, because activation with no
        /// parameters signs in with it; the server is started with it as "email:password".
        /// </summary>
        private const string sEmail = "user@example.com";
        private const string sPassword = "secret";
        private readonly OnlineServer oServer = new OnlineServer();
        private readonly Settings oSettings = Settings.GetInstance();
        private readonly GlobalSettings oOldGlobalSettings = CoreStaticMembers.oSettings;
        private readonly string sOldServiceURL;
        private readonly ServerInfo oOldServer;

        public OnlineRequestsTests()
        {
            // Code under test logs through this global logger. It is created disabled, and only
            // when no earlier test set one.
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new Logger("Tests", new LogSettings(false, LogActionType.LogIntoFile, "", false, false, false));
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // in-process server can bind that port.
            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int nPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            oServer.Start(nPort, Path.Combine(Path.GetTempPath(), "DalvoniaStore_" + Guid.NewGuid().ToString("N")), sEmail + ":" + sPassword);

            // A freshly loaded GlobalSettings is installed globally, and the previous instance is
            // put back in Dispose.
            GlobalSettings oGlobal = new GlobalSettings();
            oGlobal.nLoadGlobalSettings();
            CoreStaticMembers.oSettings = oGlobal;
            // Settings is a shared singleton, so the service URL and the first server are pointed
            // at the in-process server here and restored in Dispose.
            sOldServiceURL = oSettings._Configurations.OnlineServiceURL;
            oOldServer = oSettings.Servers[0];
            oSettings._Configurations.OnlineServiceURL = oServer.sUrl;
            oSettings.Servers[0] = new ServerInfo { ServerURL = oServer.sUrl, SourceID = "0" };
            // Deleting the machine info and temporary credentials makes every test start
            // unactivated; File.Delete does not throw when the file is absent.
            Directory.CreateDirectory(oSettings._DalvoniaPaths.JobFolder);
            foreach (string sPath in new[] { oSettings._DalvoniaPaths.MachineInfoPath, oSettings._DalvoniaPaths.TempCredentialsPath })
                File.Delete(sPath);
        }

        /// <summary>
        /// The server is stopped before the shared settings are restored, so no request is still
        /// using them.
        /// </summary>
        public void Dispose()
        {
            oServer.Stop();
            oSettings._Configurations.OnlineServiceURL = sOldServiceURL;
            oSettings.Servers[0] = oOldServer;
            CoreStaticMembers.oSettings = oOldGlobalSettings;
        }

        /// <summary>Waits for the first of the two events of a façade and returns its code.</summary>
        private static DalvoniaErrorCodes eWait(Action<SharedEvents.ActionCompeleteDelegate, SharedEvents.ActionErrorDelegate> fnSubscribe, Action fnStart, out Dictionary<string, string> dicParams)
        {
            DalvoniaErrorCodes eCode = DalvoniaErrorCodes.Success;
            Dictionary<string, string> dicResult = null;
            ManualResetEvent oDone = new ManualResetEvent(false);
            // Both events get the same handler, so the code is recorded whichever path the façade
            // takes. Subscribing before fnStart keeps a fast answer from being lost.
            fnSubscribe((e, d) => { eCode = e; dicResult = d; oDone.Set(); }, (e, d) => { eCode = e; dicResult = d; oDone.Set(); });
            fnStart();
            // After 30 seconds without either event the test fails instead of hanging.
            Assert.True(oDone.WaitOne(30000), "no answer");
            dicParams = dicResult;
            return eCode;
        }

        private DalvoniaErrorCodes eActivate(object oParams)
        {
            ActivationManager oManager = new ActivationManager();
            Dictionary<string, string> dicParams;
            return eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.Activate(oParams), out dicParams);
        }

        /// <summary>Activates with the onlinesetup credentials and returns the saved machine info.</summary>
        private MachineInfo oActivated()
        {
            // Activation with null parameters uses the onlinesetup credentials. A successful
            // activation ends with Error_CompletingDataSelectionEnumeration, leaving the machine
            // in PendingDataSelection.
            Assert.Equal(DalvoniaErrorCodes.Error_CompletingDataSelectionEnumeration, eActivate(null));
            MachineInfo oInfo = new MachineInfo();
            Assert.True(oInfo.bloadMachineInfoFromDisk());
            return oInfo;
        }

        /// <summary>Activates, then finishes data selection as the UI does, so MachineInfo.xml holds the machine.</summary>
        private MachineInfo oFullyActivated()
        {
            oActivated();
            // SetState rewrites MachineInfo.xml, so the machine info is loaded from disk again to
            // see the saved state.
            Assert.True(oSettings.SetState(Settings.ActivationState.FullyActivated));
            MachineInfo oInfo = new MachineInfo();
            Assert.True(oInfo.bloadMachineInfoFromDisk());
            return oInfo;
        }

        /// <summary>Sends one request through a handler and returns its completion XML.</summary>
        private static string sRequest(OnlineHandlerBase oHandler, MachineInfo oInfo)
        {
            string sResult = null;
            DalvoniaErrorCodes eError = DalvoniaErrorCodes.Success;
            ManualResetEvent oDone = new ManualResetEvent(false);
            oHandler.OnlineHandlerActionCompleteEvent += s => { sResult = s; oDone.Set(); };
            // The error event also releases the wait, and the assertion below then fails the test
            // with the reported code.
            oHandler.OnlineHandlerErrorEvent += (e, s) => { eError = e; oDone.Set(); };
            oHandler.vSendOnlineHandlerRequest(oInfo);
            Assert.True(oDone.WaitOne(30000), "no answer");
            Assert.Equal(DalvoniaErrorCodes.Success, eError);
            return sResult;
        }

        private static string sErrorCode(string sResult)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sResult);
            // The server reports "0" here when it accepts a request.
            return xDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText;
        }

        private ServerStore.Machine oServerMachine(MachineInfo oInfo)
        {
            return oServer.oStore.oGetMachine(oInfo.MachineGUID);
        }

        /// <summary>Stores a file for the machine on the server, as an upload would.</summary>
        private void vStoreFile(MachineInfo oInfo, string sRemotePath, string sContent, DateTime dtModified)
        {
            ServerStore.FileRecord oRecord = new ServerStore.FileRecord();
            // Length is the byte count only for ASCII content, which every caller passes; for
            // example, "abc" is stored as 3.
            oRecord.lSize = sContent.Length;
            // Stored as UTC FILETIME ticks, which the listings convert back to the same instant.
            oRecord.lModificationDate = dtModified.ToFileTimeUtc();
            // The bytes go to a temporary file first and are then committed under the remote path,
            // as an upload does.
            oServer.oStore.oCommit(oInfo.MachineGUID, sRemotePath, oServer.oStore.sWriteTemp(oInfo.MachineGUID, System.Text.Encoding.UTF8.GetBytes(sContent)), oRecord);
        }

        [Fact]
        public void Activate_WithOnlineSetupCredentials_SavesMachineInfoAndTemplates()
        {
            MachineInfo oInfo = oActivated();

            Assert.Equal(sEmail, oInfo.AccountEmail);
            Assert.Equal(Settings.ActivationState.PendingDataSelection, oInfo.ActState);
            Assert.NotNull(oServer.oStore.oGetMachine(oInfo.MachineGUID));
            Assert.True(File.Exists(oSettings._DalvoniaPaths.RulesXMLPath));
            Assert.True(File.Exists(oSettings._DalvoniaPaths.JobFolder + "SmartSelection.xml"));
            XmlDocument xAutoExclude = new XmlDocument();
            xAutoExclude.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);
            // The auto-exclude template must hold /proc/ and /sys/ as excluded items.
            Assert.Equal(2, xAutoExclude.SelectNodes("Data/Item[@path='/proc/' or @path='/sys/'][@exclude='1']").Count);
        }

        [Fact]
        public void Activate_WrongPassword_IsRefused()
        {
            DalvoniaErrorCodes eCode = eActivate(new Dictionary<string, string> { { "Email", sEmail }, { "Password", "wrong" }, { "ActCode", "" } });

            Assert.Equal(DalvoniaErrorCodes.AUTHENTICATION_ERROR, eCode);
            // A refused activation registers no machine for the account.
            Assert.Empty(oServer.oStore.lstMachinesOf(sEmail));
        }
        [Fact]
        public void Signup_NewAccount_CreatesItAndActivatesTheMachine()
        {
            ActivationManager oManager = new ActivationManager();
            Dictionary<string, string> dicParams;
            DalvoniaErrorCodes eCode = eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; },
                () => oManager.Signup(new Dictionary<string, string> { { "Email", "new@example.com" }, { "Password", "pw2" }, { "Name", "New User" } }), out dicParams);

            Assert.Equal(DalvoniaErrorCodes.Error_CompletingDataSelectionEnumeration, eCode);
            Assert.Equal("pw2", oServer.oStore.oGetAccount("new@example.com").sPassword);
            Assert.Single(oServer.oStore.lstMachinesOf("new@example.com"));
        }

        [Fact]
        public void ListMachines_MachineWithoutData_IsOfferedOnlyAsDefault()
        {
            MachineInfo oInfo = oActivated();
            ActivationManager oManager = new ActivationManager();
            Dictionary<string, string> dicMachine;

            DalvoniaErrorCodes eCode = eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.ListMachines(sEmail, sPassword), out dicMachine);

            // A machine without a DataArchive is offered only as "defGUID", with
            // Error_NoMachineDetected.
            Assert.Equal(DalvoniaErrorCodes.Error_NoMachineDetected, eCode);
            Assert.Equal(oInfo.MachineGUID, dicMachine["defGUID"]);
            Assert.False(dicMachine.ContainsKey("GUID"));

            ServerStore.Machine oMachine = oServerMachine(oInfo);
            // Once the server records a DataArchive, the same machine comes back under "GUID" with
            // a different code.
            oMachine.dicFields["DataArchive"] = "Data.zip";
            oServer.oStore.vSaveMachine(oMachine);
            // Each wait subscribes to its own manager, so handlers from the previous wait stay out
            // of it.
            oManager = new ActivationManager();
            eCode = eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.ListMachines(sEmail, sPassword), out dicMachine);
            Assert.Equal(DalvoniaErrorCodes.Error_MachineAlreadyExistsWithDataWhenFull, eCode);
            Assert.Equal(oInfo.MachineGUID, dicMachine["GUID"]);

            oManager = new ActivationManager();
            eCode = eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.ListMachines(sEmail, "wrong"), out dicMachine);
            Assert.Equal(DalvoniaErrorCodes.AUTHENTICATION_ERROR, eCode);
        }

        [Fact]
        public void GetServerURL_ByAccountAndByIP_KeepTheServersURL_AndAnUnknownAccountIsRefused()
        {
            ActivationManager oManager = new ActivationManager();
            Dictionary<string, string> dicParams;
            // An unreachable URL on port 1 makes the lookups below prove that they restore the
            // server's URL themselves.
            oSettings._Configurations.OnlineServiceURL = "http://127.0.0.1:1/";
            // The lookups save the configuration; the shared job folder's Config.xml stays as it is.
            string sOldConfig = oSettings._DalvoniaPaths.ConfigPath;
            oSettings._DalvoniaPaths.ConfigPath = Path.Combine(Path.GetTempPath(), "DalvoniaConfig_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                Assert.Equal(DalvoniaErrorCodes.Error_ServerUrlDetected, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetServerURL(sEmail, sPassword), out dicParams));
                Assert.Equal(oServer.sUrl, oSettings._Configurations.OnlineServiceURL);

                oManager = new ActivationManager();
                Assert.Equal(DalvoniaErrorCodes.Error_ServerUrlDetectedFromIP, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetServerURLFromIP(), out dicParams));
                Assert.Equal(oServer.sUrl, oSettings._Configurations.OnlineServiceURL);

                oManager = new ActivationManager();
                Assert.Equal(DalvoniaErrorCodes.AUTHENTICATION_ERROR, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetServerURL("nobody@example.com", sPassword), out dicParams));
            }
            finally
            {
                oSettings._DalvoniaPaths.ConfigPath = sOldConfig;
            }
        }

        [Fact]
        public void GetUserFlags_Once_ReportsTheMachinesFlags()
        {
            ServerStore.Machine oMachine = oServerMachine(oFullyActivated());
            oMachine.nFlags = (int)(UserFlags.FlagsNumbers.IsPolicyUpdated | UserFlags.FlagsNumbers.SendLogsNoBackup);
            oServer.oStore.vSaveMachine(oMachine);
            AccountManager oManager = new AccountManager();
            Dictionary<string, string> dicFlags;

            Assert.Equal(DalvoniaErrorCodes.Success, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetUserFlags(true, false), out dicFlags));

            UserFlags oFlags = new UserFlags(int.Parse(dicFlags["Flags"]));
            Assert.True(oFlags.IsPolicyUpdated);
            Assert.True(oFlags.IsSendLogsNoBackup);
            Assert.False(oFlags.IsAccountUpdated);
        }

        [Fact]
        public void GetPolicy_ReturnsTheMachinesGroupPolicy()
        {
            ServerStore.Machine oMachine = oServerMachine(oFullyActivated());
            oMachine.sPolicyXml = "<Policy><Settings><BackupInterval>30</BackupInterval></Settings></Policy>";
            oServer.oStore.vSaveMachine(oMachine);
            PolicyManager oManager = new PolicyManager();
            Dictionary<string, string> dicPolicy;

            // GetPolicy reports success as None, not Success, and returns the policy XML
            // unchanged.
            Assert.Equal(DalvoniaErrorCodes.None, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetPolicy(), out dicPolicy));
            Assert.Equal(oMachine.sPolicyXml, dicPolicy["PolicyXML"]);

            // A refused request is reported, also by the AccountManager that the first run waits on.
            oMachine.nStatus = ServerStore.nStatusDeleted;
            oServer.oStore.vSaveMachine(oMachine);
            AccountManager oAccountManager = new AccountManager();
            Assert.NotEqual(DalvoniaErrorCodes.None, eWait((c, e) => { oAccountManager._actionComplete += c; oAccountManager._actionError += e; }, () => oAccountManager.GetPolicy(), out dicPolicy));
            Assert.NotEqual(DalvoniaErrorCodes.None, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetPolicy(), out dicPolicy));
        }

        [Fact]
        public void GetUserInfo_ReturnsTheAccountAndMachineFigures()
        {
            MachineInfo oInfo = oFullyActivated();
            AccountManager oManager = new AccountManager();
            Dictionary<string, string> dicInfo;

            // GetUserMachinesInfo reports success as eNONE, and the returned XML carries ErrorCode
            // 0.
            Assert.Equal(DalvoniaErrorCodes.eNONE, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetUserMachinesInfo(), out dicInfo));
            Assert.Equal("0", sErrorCode(dicInfo["UserInfo"]));
            Assert.Contains("<Plan>", dicInfo["UserInfo"]);

            GetUserInfo oUserInfo = new GetUserInfo();
            Assert.Contains("<Plan>", sRequest(oUserInfo, oInfo));
        }

        [Fact]
        public void IsMachineAlive_KnownMachineAnswersOk_UnknownIsRefused()
        {
            MachineInfo oInfo = oFullyActivated();

            Assert.Equal("0", sErrorCode(sRequest(new IsMachineAlive(), oInfo)));

            // The server does not know this GUID. The refusal may arrive as the error event or as
            // a completion with a non-zero ErrorCode, so both handlers feed eError.
            oInfo.MachineGUID = "0123456789ABCDEF0123456789ABCDEF";
            DalvoniaErrorCodes eError = DalvoniaErrorCodes.Success;
            ManualResetEvent oDone = new ManualResetEvent(false);
            IsMachineAlive oAlive = new IsMachineAlive();
            oAlive.OnlineHandlerErrorEvent += (e, s) => { eError = e; oDone.Set(); };
            oAlive.OnlineHandlerActionCompleteEvent += s => { eError = (DalvoniaErrorCodes)int.Parse(sErrorCode(s)); oDone.Set(); };
            oAlive.vSendOnlineHandlerRequest(oInfo);
            Assert.True(oDone.WaitOne(30000));
            Assert.NotEqual(DalvoniaErrorCodes.Success, eError);
        }

        [Fact]
        public void ListFilesForView_Folder_ListsItsFilesAndSubfolders()
        {
            MachineInfo oInfo = oFullyActivated();
            vStoreFile(oInfo, "C/docs/a.txt", "abc", new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            vStoreFile(oInfo, "C/docs/sub/b.txt", "b", DateTime.UtcNow);
            ListFilesForView oList = new ListFilesForView();
            oList.SetSettings(oSettings);
            List<ListFilesForView.FileInfoItem> lstItems = null;
            ManualResetEvent oDone = new ManualResetEvent(false);
            oList.eventViewFilesComplete += (c, p, l) => { lstItems = l; oDone.Set(); };

            // The local "C:\docs" is listed as the remote "C/docs". Only direct children come
            // back, so b.txt under sub is not counted: the result is a.txt plus the sub folder.
            oList.GetFilesList(oInfo, "C:\\docs", false, false);

            Assert.True(oDone.WaitOne(30000));
            Assert.Equal(2, lstItems.Count);
            ListFilesForView.FileInfoItem oFile = lstItems.Find(i => i.FilePath == "C/docs/a.txt");
            // 3 is the length of "abc", and the date round-trips through the FILETIME stored by
            // vStoreFile.
            Assert.Equal(3, oFile.FileSize);
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), oFile.modDate.ToUniversalTime());
            Assert.Contains(lstItems, i => i.FilePath == "C/docs/sub" && (i.fileFlags & BackupManager.FileFlags.FlagsNumbers.Folder) != 0);
        }

        [Fact]
        public void ListVersions_FileStoredTwice_ListsBothVersions()
        {
            MachineInfo oInfo = oFullyActivated();
            // Two stores under one path keep two versions: "one" is 3 bytes and "second" is 6.
            vStoreFile(oInfo, "C/MyStorage/a.txt", "one", DateTime.UtcNow.AddDays(-1));
            vStoreFile(oInfo, "C/MyStorage/a.txt", "second", DateTime.UtcNow);
            ListVersions oVersions = new ListVersions();
            oVersions.SetSettings(oSettings);
            // The backslashed "Storage\..." form is accepted here; the upload test uses forward
            // slashes.
            oVersions.FilePath = "Storage\\C\\MyStorage\\a.txt";
            List<RestoreVersionInfo> lstVersions = null;
            ManualResetEvent oDone = new ManualResetEvent(false);
            oVersions.ListVersionsComplete += l => { lstVersions = l; oDone.Set(); };

            oVersions.vSendOnlineHandlerRequest(oInfo);

            Assert.True(oDone.WaitOne(30000));
            Assert.Equal(2, lstVersions.Count);
            Assert.Contains(lstVersions, v => v.FileSize == 6);
            Assert.Contains(lstVersions, v => v.FileSize == 3);
        }

        [Fact]
        public void LMF_ThenCMF_ListsTheFilesWhoseDataIsGoneAndClearsTheMissingFilesFlag()
        {
            MachineInfo oInfo = oFullyActivated();
            // stored as a Linux client's backup names them: "0/" and the local path
            vStoreFile(oInfo, "0//home/u/docs/kept.txt", "abc", DateTime.UtcNow);
            vStoreFile(oInfo, "0//home/u/docs/lost.txt", "abc", DateTime.UtcNow);
            // Removing only the stored data of lost.txt keeps its record, so LMF reports that file
            // alone.
            File.Delete(oServer.oStore.sGetStoredFile(oInfo.MachineGUID, "0//home/u/docs/lost.txt"));
            oServer.vSetMachineFlags(oInfo.MachineGUID, 1 | 512 | 4096);
            LMF oLmf = new LMF();
            oLmf.SetSettings(oSettings);
            Dictionary<string, Scheduler.ItemType> dicItems = null;
            ManualResetEvent oDone = new ManualResetEvent(false);
            oLmf.eventLMFComplete += (c, d) => { dicItems = d; oDone.Set(); };

            oLmf.GetFilesList(oInfo);

            Assert.True(oDone.WaitOne(30000));
            // The keys are local paths, without the "0/" prefix the server stores.
            Assert.Equal(new[] { "/home/u/docs/lost.txt" }, dicItems.Keys);

            CMF oCmf = new CMF();
            DalvoniaErrorCodes eCode = DalvoniaErrorCodes.InternalError;
            oDone.Reset();
            oCmf.CMFComplete += c => { eCode = c; oDone.Set(); };
            oCmf.vSendOnlineHandlerRequest(oInfo);
            Assert.True(oDone.WaitOne(30000));
            Assert.Equal(DalvoniaErrorCodes.Success, eCode);
            // CMF clears 512 and keeps the other bits: 1|512|4096 = 4609 becomes 4097.
            Assert.Equal(1 | 4096, oServerMachine(oInfo).nFlags);
        }


        [Fact]
        public void SendEncryptionPassword_StoresItOnTheMachine()
        {
            MachineInfo oInfo = oFullyActivated();
            AccountManager oManager = new AccountManager();
            Dictionary<string, string> dicInfo;

            Assert.Equal(DalvoniaErrorCodes.Success, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.SendEncryptionPassword("my key"), out dicInfo));
            Assert.Equal("my key", oServerMachine(oInfo).sEncryptionPassword);
            Assert.True(oServerMachine(oInfo).bCustomEncryption);
        }

        [Fact]
        public void MigrateMachine_MovesTheRecordToTheNewGUID()
        {
            MachineInfo oInfo = oFullyActivated();
            string sOldGuid = oInfo.MachineGUID;
            // A new GUID is generated on the same object, so oServerMachine now looks up the new
            // GUID.
            oInfo.vGenerateAuthenticationGUIDz();
            MigrateMachine oMigrate = new MigrateMachine();
            oMigrate.OldMachineGUID = sOldGuid;

            Assert.Equal("0", sErrorCode(sRequest(oMigrate, oInfo)));
            Assert.NotNull(oServerMachine(oInfo));
            Assert.Null(oServer.oStore.oGetMachine(sOldGuid));
        }

        [Fact]
        public void ArchiveMachine_ArchivesIt()
        {
            MachineInfo oInfo = oFullyActivated();

            sRequest(new ArchiveMachine(), oInfo);

            Assert.Equal(ServerStore.nStatusArchive, oServerMachine(oInfo).nStatus);
        }

        [Fact]
        public void ResetLogFlags_ClearsOnlyTheSendLogsFlags()
        {
            MachineInfo oInfo = oFullyActivated();
            ServerStore.Machine oMachine = oServerMachine(oInfo);
            // 1|16|32|64 = 113 must drop to 1, so only bits 16, 32 and 64 are cleared.
            oMachine.nFlags = 1 | 16 | 32 | 64;
            oServer.oStore.vSaveMachine(oMachine);

            sRequest(new OnlineHandler.ResetLogFlags(), oInfo);

            Assert.Equal(1, oServerMachine(oInfo).nFlags);
        }

        [Fact]
        public void SendMachineStatistics_ReachesTheServer()
        {
            MachineInfo oInfo = oFullyActivated();

            sRequest(new SendMachineStatistics(), oInfo);

            Assert.Equal("1", oServerMachine(oInfo).dicStatistics["EnableStreaming"]);
        }
        [Fact]
        public void Verify_ThenConfirmVerify_ReportsCachedFilesGoneFromTheServerAndClearsTheVerifyFlag()
        {
            MachineInfo oInfo = oFullyActivated();
            DateTime dtModified = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            vStoreFile(oInfo, "0//home/u/docs/kept.txt", "abc", dtModified);
            oServer.vSetMachineFlags(oInfo.MachineGUID, 1 | 512 | 4096);
            // The global versioning manager is swapped for one on a fresh temporary database and
            // restored in finally, even if an assertion fails.
            Versioning.VersioningManager oPrevious = CoreStaticMembers.oVersioningManager;
            CoreStaticMembers.oVersioningManager = new Versioning.DBVersioningManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"), false);
            // Keys use the case-keeping hash, as the server paths are Linux paths. kept.txt is
            // stored on the server and gone.txt is not, so only gone.txt is reported.
            ulong uKept = HashGenerator.sComputeHashForString("/home/u/docs/kept.txt");
            ulong uGone = HashGenerator.sComputeHashForString("/home/u/docs/gone.txt");
            CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[uKept] = new VersioningInfo { m_ModDate = dtModified, m_llSize = 3 };
            CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[uGone] = new VersioningInfo { m_ModDate = dtModified, m_llSize = 3 };
            try
            {
                DeleteFix.Verify oVerify = new DeleteFix.Verify();
                List<ulong> lstGone = null;
                // There is no wait: the assertion relies on the event having fired by the time
                // VerifyDone returns.
                oVerify.eventVerifyComplete += (c, l) => lstGone = l;

                oVerify.GetFilesList(oInfo, true);
                oVerify.VerifyDone();

                Assert.Equal(new List<ulong> { uGone }, lstGone);
            }
            finally
            {
                CoreStaticMembers.oVersioningManager = oPrevious;
            }

            DeleteFix.ConfirmVerify oConfirm = new DeleteFix.ConfirmVerify();
            DalvoniaErrorCodes eCode = DalvoniaErrorCodes.InternalError;
            ManualResetEvent oDone = new ManualResetEvent(false);
            oConfirm.CMFComplete += c => { eCode = c; oDone.Set(); };
            oConfirm.vSendOnlineHandlerRequest(oInfo);
            Assert.True(oDone.WaitOne(30000));
            Assert.Equal(DalvoniaErrorCodes.Success, eCode);
            // ConfirmVerify clears 4096: 1|512|4096 = 4609 becomes 513.
            Assert.Equal(1 | 512, oServerMachine(oInfo).nFlags);
        }

        [Fact]
        public void Upload_CachedFile_IsStoredWithOneVersion()
        {
            // A paid plan with throttling off: a free plan turns throttling on, and the manager's
            // throttle event has no subscriber.
            oServer.oStore.vSetPlan(sEmail, 1, 1L << 40, true, 1);
            MachineInfo oInfo = oFullyActivated();
            oSettings._Configurations.ThrottleEnabled = false;
            string sCache = Path.Combine(Path.GetTempPath(), "DalvoniaUpload_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sCache);
            File.WriteAllText(Path.Combine(sCache, "a.bin"), "hello");
            // SourcePath is relative to the upload folder, and the content "hello" is 5 bytes, the
            // size the single version must report.
            File.WriteAllText(Path.Combine(sCache, "a.gsxml"), "<OnlineApi><GSXml><SourcePath>a.bin</SourcePath><DestinationPath>C/docs/a.txt</DestinationPath>"
                + "<FileHash>h1</FileHash><Flags>0</Flags><CallbackPath>" + Path.Combine(sCache, "a.bin") + "</CallbackPath><FileModificationDate>"
                + DateTime.UtcNow.ToFileTimeUtc() + "</FileModificationDate></GSXml></OnlineApi>");
            Upload oUpload = new Upload();
            oUpload.SetCustomUploadDirectory(sCache);
            DalvoniaErrorCodes eError = DalvoniaErrorCodes.Success;
            oUpload.OnlineHandlerErrorEvent += (e, m) => eError = e;

            oUpload.vSendOnlineHandlerRequest(oInfo);

            // The upload is only polled here. On a timeout SpinUntil returns false unchecked, and
            // the read below then fails the test.
            SpinWait.SpinUntil(() => oServer.oStore.sGetStoredFile(oInfo.MachineGUID, "C/docs/a.txt") != null || eError != DalvoniaErrorCodes.Success, 30000);
            Assert.Equal(DalvoniaErrorCodes.Success, eError);
            Assert.Equal("hello", File.ReadAllText(oServer.oStore.sGetStoredFile(oInfo.MachineGUID, "C/docs/a.txt")));
            ListVersions oVersions = new ListVersions();
            oVersions.SetSettings(oSettings);
            oVersions.FilePath = "Storage/C/docs/a.txt";
            List<RestoreVersionInfo> lstVersions = null;
            ManualResetEvent oDone = new ManualResetEvent(false);
            oVersions.ListVersionsComplete += l => { lstVersions = l; oDone.Set(); };
            oVersions.vSendOnlineHandlerRequest(oInfo);
            Assert.True(oDone.WaitOne(30000));
            // One upload must create exactly one version.
            Assert.Equal(5UL, Assert.Single(lstVersions).FileSize);
        }

        [Fact]
        public void RemoveRenamePurge_ChangeTheStore_AndRemovedFilesAreReportedDeleted()
        {
            MachineInfo oInfo = oFullyActivated();
            vStoreFile(oInfo, "C/docs/one", "1", DateTime.UtcNow);
            vStoreFile(oInfo, "C/docs/two", "22", DateTime.UtcNow);
            vStoreFile(oInfo, "C/docs/three", "333", DateTime.UtcNow);
            Directory.CreateDirectory(CoreStaticMembers.oSettings.OnlinePurgeFolderPath);
            Func<string, bool> bStored = sPath => oServer.oStore.sGetStoredFile(oInfo.MachineGUID, sPath) != null;

            // The three requests are sent without waiting, so the store is polled below until all
            // of their effects are visible.
            new RemoveFile(new List<string> { "C/docs/one" }).vSendOnlineHandlerRequest(oInfo);
            new Rename(new List<BackupManager.RenamedPath> { new BackupManager.RenamedPath { sOldFilePath = "C/docs/two", sNewFilePath = "C/docs/renamed" } }).vSendOnlineHandlerRequest(oInfo);
            Delete oDelete = new Delete(new List<Versioning.DeletedFile> { new Versioning.DeletedFile { sPathHashOnServer = "C/docs/three", sFileHash = "h3" } });
            oDelete.OnlineHandleDeleteFilesCompleteEvent += d => { };
            oDelete.vSendOnlineHandlerRequest(oInfo);

            Assert.True(SpinWait.SpinUntil(() => !bStored("C/docs/one") && !bStored("C/docs/two") && bStored("C/docs/renamed") && !bStored("C/docs/three"), 30000));
            AccountManager oManager = new AccountManager();
            Dictionary<string, string> dicInfo;
            Assert.Equal(DalvoniaErrorCodes.Success, eWait((c, e) => { oManager._actionComplete += c; oManager._actionError += e; }, () => oManager.GetDeletedFiles(), out dicInfo));
            // Only the file removed through RemoveFile is checked in the deleted-files list.
            Assert.Contains("C/docs/one", dicInfo["DeletedFiles"]);
        }
    }
}
