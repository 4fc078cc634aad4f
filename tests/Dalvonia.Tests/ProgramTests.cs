using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DalvoniaServer;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Program.Main run in-process as the program starts, against the stand-in server, with a
    /// TcpListener playing the desktop UI.
    /// </summary>
    [Collection("SettingsFiles")]
    public class ProgramTests
    {
        // Kept open for the life of the test host: when the UI closes its end, the program exits.
        private static TcpClient s_oUI;

        private static bool bWaitForStored(string sStoreDir, string sName, int nSeconds)
        {
            for (DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds); DateTime.Now < dtEnd; Thread.Sleep(250))
            {
                if (Directory.GetFiles(sStoreDir, sName, SearchOption.AllDirectories).Length > 0)
                    return true;
            }
            return false;
        }

        [Fact]
        public void Main_ActivatesBacksUpTheSelection_AndPauseHoldsWhatResumeFinishes()
        {
            string sDir = Path.Combine(Path.GetTempPath(), "DalvoniaMain_" + Guid.NewGuid().ToString("N"));
            string sDocs = Directory.CreateDirectory(Path.Combine(sDir, "Docs")).FullName;
            string sStore = Path.Combine(sDir, "store");
            File.WriteAllText(Path.Combine(sDocs, "first.txt"), "backed up at start");
            string sMusic = Directory.CreateDirectory(Path.Combine(sDir, "Music")).FullName;
            File.WriteAllText(Path.Combine(sMusic, "song.mp3"), "a song");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(sDir, "config"));
            Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", sMusic);

            TcpListener oFree = new TcpListener(IPAddress.Loopback, 0);
            oFree.Start();
            int nServerPort = ((IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            OnlineServer oServer = new OnlineServer();
            oServer.sNewMachinePolicyXml = "<Policy><Data><Music>1</Music><CustomItems><item>" + sDocs + "/</item></CustomItems></Data><Extensions/></Policy>";
            oServer.Start(nServerPort, sStore, "user@example.com:secret");

            // The job's Config.xml names the service, as the UI's server lookup leaves it.
            Settings oSettings = Settings.GetInstance();
            oSettings.LoadFeaturesXML();
            Directory.CreateDirectory(oSettings._DalvoniaPaths.JobFolder);
            oSettings._Configurations.OnlineServiceURL = oServer.sUrl;
            oSettings.SaveConfig();

            TcpListener oUIListener = new TcpListener(IPAddress.Loopback, 0);
            oUIListener.Start();
            string sUIPort = ((IPEndPoint)oUIListener.LocalEndpoint).Port.ToString();
            MethodInfo miMain = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => miMain.Invoke(null, new object[] { new string[] { sUIPort, "settings" } })) { IsBackground = true }.Start();

            s_oUI = oUIListener.AcceptTcpClient();
            StreamReader oReader = new StreamReader(s_oUI.GetStream());
            StreamWriter oWriter = new StreamWriter(s_oUI.GetStream()) { AutoFlush = true };
            Assert.Equal("Activation Error_Activated", oReader.ReadLine());
            Assert.True(bWaitForStored(sStore, "first.txt", 60));
            Assert.True(bWaitForStored(sStore, "song.mp3", 10));
            Assert.Contains("path=\"/proc/\"", File.ReadAllText(oSettings._DalvoniaPaths.AutoExcludeXMLPath));

            oWriter.WriteLine("pause");
            Thread.Sleep(2000);
            File.WriteAllText(Path.Combine(sDocs, "second.txt"), "written while paused");
            Assert.False(bWaitForStored(sStore, "second.txt", 8));

            oWriter.WriteLine("resume");
            Assert.True(bWaitForStored(sStore, "second.txt", 60));
            // Commands that arrive together are each carried out, the cancel last.
            oWriter.Write("pause\nresume\ncancel\n");
            // The stop ends on the program's command loop; later tests must not share a running engine.
            object oScheduler = typeof(Program).GetField("oScheduler", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Dalvonia.BackupManager.BackupManager oManager = (Dalvonia.BackupManager.BackupManager)oScheduler.GetType()
                .GetField("m_currentBM", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oScheduler);
            for (int i = 0; i < 120 && !(oManager.bBackupManagerFinished && oManager.bBackupManagerAborted); i++)
                Thread.Sleep(250);
            Assert.True(oManager.bBackupManagerAborted);
            Assert.True(oManager.bBackupManagerFinished);
            oServer.Stop();
            Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", null);
        }
    }
}
