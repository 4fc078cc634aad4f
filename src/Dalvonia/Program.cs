/*
 * Entry point of a background process that loads global settings, sets up logging, connects to the
 * UI over a socket, runs first-run activation and starts a backup scheduler. Socket messages are
 * parsed in the client's callback, queued and signalled through a semaphore. Main then loops
 * forever, taking one action per signal and calling the matching scheduler method. A socket
 * disconnect stops the current backup and ends the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using JalteTra;
using Dalvonia.Scheduler;
using Dalvonia.Versioning;
using System.Data.SQLite;
using Dalvonia.CommonTypes;
using Dalvonia.FirstRunHandler;
using Microsoft.Win32;
using Dalvonia.BackupManager;
using System.Runtime;

namespace Dalvonia
{
    static class Program
    {
        /// <summary>
        /// Counts queued actions. It starts at 0, so the main loop blocks until the first Release.
        /// </summary>
        static Semaphore SocketMessageRecieved;
        /// <summary>
        /// Shared by the socket callback and Main, and both of them lock on it.
        /// </summary>
        static Queue<ActionType> qIncommingUIEvents;
        public static Logger ologger;
        public static GlobalSettings oSettings;
        static BackupScheduler oScheduler;
        static SocketClient oSocketClient;
        
        public static VersioningManager oVersioningManager;
        
        static void Main(string[] args)
        {
            // Needs at least two non-empty arguments; otherwise it exits without logging. args[0]
            // is the UI's port on 127.0.0.1, args[1] the settings file path.
            if (args == null || args.Length < 2 || string.IsNullOrEmpty(args[0]) || string.IsNullOrEmpty(args[1]))
                return;

            string sSettingsFilePath = args[1];

            oSettings = new GlobalSettings();
            // Only a return of -99 is treated as fatal, and it is thrown before any logger exists;
            // other return values continue.
            if (oSettings.nLoadGlobalSettings("MainLog.txt") == -99)
            {
                throw (new Exception("Error While Reading Settings Ex Message ::: " + oSettings.ErrorMessage));
            }
            CoreStaticMembers.oSettings = oSettings;
            // The logger needs oSettings.logSettings, so it is created after the settings load. It
            // is published through CoreStaticMembers, which is where OnlineHandlerBase and the
            // disconnect handler log from.
            CoreStaticMembers.ologger = ologger = new Logger("LanviTo", oSettings.logSettings);
            Platforms.Platform.StartLogging(oSettings.logSettings);
            Platforms.TaskScheduler.tspOlogger = ologger;
            Platforms.TaskScheduler.UpdaterFunction = oSettings.vUpdateSchedulerParams;
            ologger.LogToFile("Log Init");
            ologger.LogToFile("OS Version: " + Environment.OSVersion.VersionString);
            ologger.LogToFile("Machine Name: " + Environment.MachineName);
            ologger.LogToFile("Processor Count: " + Environment.ProcessorCount.ToString());
            ologger.LogToFile("Processor Architecture: " + System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            ologger.LogToFile("Processor Type: " + System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));

            qIncommingUIEvents = new Queue<ActionType>();
            // A maximum of int.MaxValue lets every parsed message Release once without reaching
            // the limit.
            SocketMessageRecieved = new Semaphore(0, int.MaxValue);

            string sActivationFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlinesetup.xml");

            oSocketClient = new SocketClient();
            // Both handlers are attached before vConnect, so they are in place when the connection
            // starts. int.Parse throws if args[0] is not a number.
            oSocketClient.ServerMessageRecievedEvent += oSocketClient_ServerMessageRecievedEvent;
            oSocketClient.ServerDisconectedEvent += oSocketClient_ServerDisconectedEvent;
            oSocketClient.vConnect(int.Parse(args[0]));

            CPUModesHandler cpuModes = new CPUModesHandler();
            cpuModes.vIntializeWindowsEventsListiners();
            
            FirstRunHandler.FirstRunHandler firstRunHandler = new FirstRunHandler.FirstRunHandler(sActivationFilePath);
            firstRunHandler.ologger = ologger;
            firstRunHandler.sSettingsFilePath = sSettingsFilePath;
            firstRunHandler.SendMessageEvent += (string sMessage) =>
                {
                    ologger.LogToFile("DalvoniaMAC Main --- Trying to send Message to Socket Client ::: " + sMessage, LogActionStatus.Start, LogActionType.Development);
                    oSocketClient.vSendMessage(sMessage);
                    ologger.LogToFile("DalvoniaMAC Main --- Success Sending Message to Socket Client ::: " + sMessage, LogActionStatus.End, LogActionType.Development);
                };     
            
            // Group policy and user info are requested only when activation returns true, and
            // their results are not checked.
            bool bActivate = firstRunHandler.bActivateUserMachine();
            if (bActivate)
            {
                firstRunHandler.bGetGroupPolicy();
                firstRunHandler.bGetUserInfo();
            }

            oScheduler = new BackupScheduler();
            // Only progress, completion and errors are logged. Scheduler messages and UI status
            // are received and dropped.
            oScheduler.SendMessageEvent += (string sMessage) =>
            {
            };
            oScheduler._SendBackupProgress += (LanreNor.BackupProgressInfo oProgressInfo) => ologger.LogToFile("Backup Progress ::: " + oProgressInfo.enumProgressState);
            oScheduler._SendUIStatus += (LanreNor.BackupStatus oBackupStatus) => { };
            oScheduler._actionComplete += (LanreNor.DalvoniaErrorCodes enumErrorCode, Dictionary<string, string> dParams) => ologger.LogToFile("Backup Complete ::: " + enumErrorCode);
            oScheduler._actionError += (LanreNor.DalvoniaErrorCodes enumErrorCode, Dictionary<string, string> dParams) => ologger.LogError("Backup Error ::: " + enumErrorCode);

            // The backup starts before the loop, so UI actions act on a running scheduler.
            oScheduler.InitializeAndStartBackup(ScanType.Reset, true);

            while (true)
            {
                SocketMessageRecieved.WaitOne();

                ActionType ActionTypeStatus;

                // The same lock guards the enqueue. Each Release follows an enqueue, so the queue
                // holds an item whenever the wait returns.
                lock (qIncommingUIEvents)
                {
                    ActionTypeStatus = qIncommingUIEvents.Dequeue();
                }

                switch (ActionTypeStatus)
                {
                    // Start needs no handling here, and unlisted action types fall through to
                    // default.
                    case ActionType.Start:
                        break;
                    case ActionType.Abort:
                        oScheduler.StopCurrentBackup(false, false);
                        break;
                    case ActionType.Pause:
                        oScheduler.PauseCurrentBackup();
                        break;
                    case ActionType.Resume:
                        oScheduler.ResumeCurrentBackup(false);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Stops any running backup, then ends the whole process with exit code 0.
        /// </summary>
        static void oSocketClient_ServerDisconectedEvent()
        {
            CoreStaticMembers.ologger.LogToFile("Socket Server is proberly Disconnected ..... ", LogActionStatus.Success, LogActionType.General);
            if (oScheduler != null)
                oScheduler.StopCurrentBackup(false, false);

            Environment.Exit(0);
        }

        static void oSocketClient_ServerMessageRecievedEvent(string sMessage)
        {
            XMLProtocolHandler protocolHandler = new XMLProtocolHandler();

            // Only messages that parse are queued. The enqueue happens before Release, so the main
            // loop finds an item when it wakes, and each queued action counts one wake-up.
            if (protocolHandler.bParseXMLProtocolRequestMessage(sMessage))
            {
                lock (qIncommingUIEvents)
                {
                    qIncommingUIEvents.Enqueue(protocolHandler.enumReturnedActionType);
                }
                SocketMessageRecieved.Release();
            }
        }
    }
}
