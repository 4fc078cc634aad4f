using System;
using System.Threading;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Entry point of DalvoniaRestore.exe (Platform.RES_PROCESSNAME): sets up the settings and the
    /// logger as Program.Main does, asks the server for the web-initiated restore request
    /// (GetRemoteRestoreParams writes it to the marker remres.xml) and runs the restore driver on
    /// that marker. Exit code 0 when every item was restored.
    /// </summary>
    static class RestoreProgram
    {
        static int Main(string[] args)
        {
            CoreStaticMembers.oSettings = new GlobalSettings();
            // Only -99 counts as a settings failure. The exception is thrown before the logger
            // exists, so this failure is not written to the restore log.
            if (CoreStaticMembers.oSettings.nLoadGlobalSettings("RestoreLog.txt") == -99)
            {
                throw (new Exception("Error While Reading Settings Ex Message ::: " + CoreStaticMembers.oSettings.ErrorMessage));
            }
            CoreStaticMembers.ologger = new Logger("LanviTo", CoreStaticMembers.oSettings.logSettings);
            CoreStaticMembers.ologger.LogToFile("Restore Log Init");

            Settings oSettings = Settings.GetInstance();
            oSettings.LoadConfigXML();
            MachineInfo oMachineInfo = new MachineInfo();
            if (!oMachineInfo.bloadMachineInfoFromDisk())
                CoreStaticMembers.ologger.LogToFile("No machine information on disk, using onlinesetup.xml", LogActionStatus.Error, LogActionType.Warning);

            // Each of the three handlers below sets this event, and WaitOne has no timeout: if the
            // request raises none of them, the process waits forever. bHaveRequest is set before
            // Set, so it is already true when WaitOne returns.
            ManualResetEvent evtAnswered = new ManualResetEvent(false);
            bool bHaveRequest = false;
            GetRemoteRestoreParams oRemoteParams = new GetRemoteRestoreParams();
            oRemoteParams.SetSettings(oSettings);
            oRemoteParams.RemoteRestoreComplete += () =>
            {
                bHaveRequest = true;
                evtAnswered.Set();
            };
            oRemoteParams.RemoteRestoreError += (DalvoniaErrorCodes code) =>
            {
                CoreStaticMembers.ologger.LogToFile("No remote restore request: " + code, LogActionStatus.Error, LogActionType.Error);
                evtAnswered.Set();
            };
            oRemoteParams.OnlineHandlerErrorEvent += (DalvoniaErrorCodes code, string sMessage) =>
            {
                CoreStaticMembers.ologger.LogToFile("Remote restore request failed: " + code + " " + sMessage, LogActionStatus.Error, LogActionType.Error);
                evtAnswered.Set();
            };
            oRemoteParams.vSendOnlineHandlerRequest(oMachineInfo);
            evtAnswered.WaitOne();
            // Exit codes: 2 when no request was received, 1 when some items failed, 0 when every
            // item was restored.
            if (!bHaveRequest)
                return 2;

            RestoreDriver oDriver = new RestoreDriver(oSettings, oMachineInfo);
            bool bAllRestored = oDriver.bRunFromMarker(oSettings._DalvoniaPaths.RemoteRestoreInfoPath);
            CoreStaticMembers.ologger.LogToFile("Restore finished, all items restored: " + bAllRestored);
            return bAllRestored ? 0 : 1;
        }
    }
}
