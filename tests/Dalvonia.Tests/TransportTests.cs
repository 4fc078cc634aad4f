using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using BririRo;
using DalvoniaServer;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The online transport (Timeline.Online and BririRo) against the stand-in server, started in-process: Settings
    /// and action documents go to DalvoniaOnlineManager.vPrepareActions as the request handlers send them.
    /// </summary>
    [Collection("SettingsFiles")]
    public class TransportTests : IDisposable
    {
        private const string sEmail = "user@example.com";
        private const string sPassword = "secret";
        private const string sMachineGUID = "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}";
        private static readonly TimeSpan tsWait = TimeSpan.FromSeconds(90);

        private readonly OnlineServer oServer = new OnlineServer();
        private readonly string sWork = Path.Combine(Path.GetTempPath(), "DalvoniaTransport_" + Guid.NewGuid().ToString("N"));
        private readonly Random oRandom = new Random(4);

        public TransportTests()
        {
            Directory.CreateDirectory(Path.Combine(sWork, "cache"));
            TcpListener oProbe = new TcpListener(IPAddress.Loopback, 0);
            oProbe.Start();
            int nPort = ((IPEndPoint)oProbe.LocalEndpoint).Port;
            oProbe.Stop();
            oServer.Start(nPort, Path.Combine(sWork, "store"), sEmail + ":" + sPassword);
        }

        public void Dispose()
        {
            oServer.Stop();
            try { Directory.Delete(sWork, true); } catch (Exception) { }
        }

        private XmlDocument xDoc(string sXml)
        {
            XmlDocument xResult = new XmlDocument();
            xResult.LoadXml(sXml);
            return xResult;
        }

        private XmlDocument xSettings(string sUserPassword = sPassword)
        {
            return xDoc("<OnlineApi><GUID></GUID><Action type=\"Settings\" id=\"1\"><Global><TempDirPath>" + Path.Combine(sWork, "temp")
                + "</TempDirPath><ChunkSize>65536</ChunkSize><MaxUploadFileSize>100000</MaxUploadFileSize><MaxUploadedFilesPerGroup>10</MaxUploadedFilesPerGroup>"
                + "<MaxDownloadFileSize>0</MaxDownloadFileSize><BufferSize>8192</BufferSize><MaxNameLength>0</MaxNameLength></Global>"
                + "<Client Name=\"Dalvonia\"><ServerPageName>" + oServer.sUrl + "</ServerPageName><Username>" + sEmail + "</Username><Password>"
                + sUserPassword + "</Password><GUID>" + sMachineGUID + "</GUID><MachineName>tester</MachineName></Client></Action></OnlineApi>");
        }

        private XmlDocument xAction(string sType, string sBody)
        {
            return xDoc("<OnlineApi><GUID>" + sMachineGUID + "</GUID><Action type=\"" + sType + "\" id=\"4\">" + sBody + "</Action></OnlineApi>");
        }

        /// <summary>
        /// A backup copy and its .gsxml in the upload folder, as the backup writes them.
        /// </summary>
        private byte[] arrCacheFile(string sName, int nSize, ulong nFlags = 0, bool bText = false)
        {
            byte[] arrData = new byte[nSize];
            oRandom.NextBytes(arrData);
            // Compressible data: a random quarter, then text.
            if (bText)
                arrData = arrData.Take(nSize / 4).Concat(Encoding.ASCII.GetBytes(string.Concat(arrData.Select(b => "w" + (b % 7) + " ")))).Take(nSize).ToArray();
            string sCopy = Path.Combine(sWork, "cache", sName + ".bin");
            File.WriteAllBytes(sCopy, arrData);
            long lModified = File.GetLastWriteTimeUtc(sCopy).ToFileTimeUtc();
            File.WriteAllText(Path.Combine(sWork, "cache", sName + ".gsxml"), "<OnlineApi><GSXml><SourcePath>" + sName + ".bin</SourcePath><DestinationPath>C/docs/"
                + sName + "</DestinationPath><FileHash>h" + sName + "</FileHash><Flags>" + nFlags + "</Flags><CallbackPath>" + sCopy
                + "</CallbackPath><FileModificationDate>" + lModified + "</FileModificationDate></GSXml></OnlineApi>");
            return arrData;
        }

        private byte[] arrStored(string sName)
        {
            string sFile = oServer.oStore.sGetStoredFile(sMachineGUID, "C/docs/" + sName);
            return sFile == null ? null : File.ReadAllBytes(sFile);
        }

        private DalvoniaOnlineManager oUploadCache(CountdownEvent oDone, List<DalvoniaErrorCodes> lstCodes)
        {
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            oManager.UploadComplete += (f, b, e) => { lock (lstCodes) lstCodes.Add(e); oDone.Signal(); };
            oManager.UploadMultiFilesComplete += (f, e) => { lock (lstCodes) lstCodes.AddRange(e); oDone.Signal(f.Length); };
            oManager.ErrorOccurred += (e, m) => { lock (lstCodes) lstCodes.Add(e); while (oDone.CurrentCount > 0) oDone.Signal(); };
            oManager.vPrepareActions(new[] { xSettings(), xAction("Upload", "<UploadDirectory>" + Path.Combine(sWork, "cache") + "</UploadDirectory>") }, false);
            return oManager;
        }

        [Fact]
        public void Upload_FileLargerThanOneChunk_ReadsBackByteForByte()
        {
            byte[] arrData = arrCacheFile("big", 300000);
            CountdownEvent oDone = new CountdownEvent(1);
            List<DalvoniaErrorCodes> lstCodes = new List<DalvoniaErrorCodes>();

            oUploadCache(oDone, lstCodes);

            Assert.True(oDone.Wait(tsWait));
            Assert.Equal(DalvoniaErrorCodes.NoError, Assert.Single(lstCodes));
            Assert.Equal(arrData, arrStored("big"));
            Assert.Equal(5, oServer.lstReceivedActions.Count(s => s == "PutChunkedFile"));
            Assert.False(File.Exists(Path.Combine(sWork, "cache", "big.gsxml")));
        }

        [Fact]
        public void Upload_CompressedAndSmallFiles_ReadBack()
        {
            byte[] arrZipped = arrCacheFile("zipped", 400000, 0x2, true);
            byte[] arrSmallA = arrCacheFile("smallA", 5000);
            byte[] arrSmallB = arrCacheFile("smallB", 7000);
            CountdownEvent oDone = new CountdownEvent(3);
            List<DalvoniaErrorCodes> lstCodes = new List<DalvoniaErrorCodes>();

            oUploadCache(oDone, lstCodes);

            Assert.True(oDone.Wait(tsWait));
            Assert.All(lstCodes, e => Assert.Equal(DalvoniaErrorCodes.NoError, e));
            Assert.Equal(arrZipped, arrStored("zipped"));
            Assert.Equal(arrSmallA, arrStored("smallA"));
            Assert.Equal(arrSmallB, arrStored("smallB"));
            Assert.Equal(1, oServer.lstReceivedActions.Count(s => s == "PutFullFiles"));
            // The compressed archive of 400000 bytes of text fits in fewer 64 KB chunks than the file.
            Assert.InRange(oServer.lstReceivedActions.Count(s => s == "PutChunkedFile"), 2, 6);
        }

        [Fact]
        public void Download_StoredFile_WritesItLocally()
        {
            byte[] arrData = arrCacheFile("back", 150000);
            oUploadCache(new CountdownEvent(1), new List<DalvoniaErrorCodes>());
            SpinWait.SpinUntil(() => arrStored("back") != null, tsWait);
            string sLocal = Path.Combine(sWork, "restore", "back.bin");
            // An older, larger file at the destination is replaced whole.
            Directory.CreateDirectory(Path.GetDirectoryName(sLocal));
            File.WriteAllBytes(sLocal, new byte[200000]);
            ManualResetEvent oDone = new ManualResetEvent(false);
            bool bSucceeded = false;
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            oManager.ProgressDownloadSingleComplete += (f, b, e, id) => { bSucceeded = b && f == sLocal; oDone.Set(); };

            oManager.vPrepareActions(new[] { xSettings(), xAction("Download", "<File><Source>C/docs/back</Source><Destination>" + sLocal + "</Destination></File>") }, true);

            Assert.True(oDone.WaitOne(tsWait));
            Assert.True(bSucceeded);
            Assert.Equal(arrData, File.ReadAllBytes(sLocal));
        }

        [Fact]
        public void RenameRemoveDelete_ChangeTheStore()
        {
            arrCacheFile("one", 1000);
            byte[] arrTwo = arrCacheFile("two", 2000);
            arrCacheFile("three", 3000);
            CountdownEvent oUploaded = new CountdownEvent(3);
            oUploadCache(oUploaded, new List<DalvoniaErrorCodes>());
            Assert.True(oUploaded.Wait(tsWait));
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            ManualResetEvent oDone = new ManualResetEvent(false);
            oManager.RenameFilesComplete += d => oDone.Set();
            oManager.MetaFunctionCompleteEvent += s => oDone.Set();
            oManager.DeleteFilesComplete += d => oDone.Set();

            oManager.vPrepareActions(new[] { xSettings(), xAction("Rename", "<Path NewName=\"C/docs/renamed\" OldName=\"C/docs/two\"/>") });
            Assert.True(oDone.WaitOne(tsWait));
            oDone.Reset();
            oManager.vPrepareActions(new[] { xSettings(), xAction("RemoveFiles", "<Path Path=\"C/docs/one\"/>") });
            Assert.True(oDone.WaitOne(tsWait));
            oDone.Reset();
            string sPurge = Path.Combine(sWork, "purge");
            Directory.CreateDirectory(sPurge);
            File.WriteAllText(Path.Combine(sPurge, "_1.purgegsxml"), "<OnlineApi><GUID/><Action type=\"delete\" id=\"4\"><Path recursive=\"False\" FileHash=\"hthree\">C/docs/three</Path></Action></OnlineApi>");
            oManager.vPrepareActions(new[] { xSettings(), xAction("Purge", "<PurgeFilesDirectory>" + sPurge + "</PurgeFilesDirectory>") });
            Assert.True(oDone.WaitOne(tsWait));

            Assert.Null(arrStored("two"));
            Assert.Equal(arrTwo, arrStored("renamed"));
            Assert.Null(arrStored("one"));
            Assert.Null(arrStored("three"));
            SpinWait.SpinUntil(() => !File.Exists(Path.Combine(sPurge, "_1.purgegsxml")), 5000);
            Assert.False(File.Exists(Path.Combine(sPurge, "_1.purgegsxml")));
        }

        [Fact]
        public void WrongPassword_IsReportedAsAuthenticationError()
        {
            arrCacheFile("denied", 1000);
            ManualResetEvent oDone = new ManualResetEvent(false);
            DalvoniaErrorCodes eCode = DalvoniaErrorCodes.NoError;
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            oManager.ErrorOccurred += (e, m) => { eCode = e; oDone.Set(); };
            oManager.UploadMultiFilesComplete += (f, e) => oDone.Set();

            oManager.vPrepareActions(new[] { xSettings("wrong"), xAction("Upload", "<UploadDirectory>" + Path.Combine(sWork, "cache") + "</UploadDirectory>") });

            Assert.True(oDone.WaitOne(tsWait));
            Assert.Equal(DalvoniaErrorCodes.AUTHENTICATION_ERROR, eCode);
            Assert.Null(arrStored("denied"));
        }

        [Fact]
        public void Upload_ServerClockOff_TimeStampIsCorrectedAndSent()
        {
            byte[] arrData = arrCacheFile("late", 3000);
            oServer.tsClockOffset = TimeSpan.FromHours(2);
            CountdownEvent oDone = new CountdownEvent(1);
            List<DalvoniaErrorCodes> lstCodes = new List<DalvoniaErrorCodes>();

            oUploadCache(oDone, lstCodes);

            Assert.True(oDone.Wait(tsWait));
            Assert.Equal(DalvoniaErrorCodes.NoError, Assert.Single(lstCodes));
            Assert.Equal(arrData, arrStored("late"));
            Assert.Equal(2, oServer.lstReceivedActions.Count(s => s == "PutFullFiles"));
            Assert.True(File.Exists(Path.Combine(sWork, "temp", "TimeDifference")));
        }

        [Fact]
        public void Upload_CompressedFile_ServerClockOff_TimeStampIsCorrectedAndSent()
        {
            // An offset of its own: the client keeps the correction of an earlier test.
            byte[] arrZipped = arrCacheFile("zlate", 400000, 0x2, true);
            oServer.tsClockOffset = TimeSpan.FromHours(-5);
            CountdownEvent oDone = new CountdownEvent(1);
            List<DalvoniaErrorCodes> lstCodes = new List<DalvoniaErrorCodes>();

            oUploadCache(oDone, lstCodes);

            Assert.True(oDone.Wait(tsWait));
            Assert.Equal(DalvoniaErrorCodes.NoError, Assert.Single(lstCodes));
            Assert.Equal(arrZipped, arrStored("zlate"));
        }

        [Theory, InlineData(0), InlineData(3)]
        public void MetaFunction_ReplyIsWrappedForTheHandlers(int nServerClockOffHours)
        {
            oServer.tsClockOffset = TimeSpan.FromHours(nServerClockOffHours);
            ManualResetEvent oDone = new ManualResetEvent(false);
            string sResult = null;
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            oManager.EventHandler.MetaFunctionCompleteEvent += s => { sResult = s; oDone.Set(); };
            oManager.EventHandler.ErrorOccurred += (e, m) => { sResult = "error " + e; oDone.Set(); };

            oManager.vPrepareActions(new[] { xSettings(), xAction("MetaFunction", "<ClientXml><Root><Settings><Action>CMF</Action><AccountEmail><![CDATA["
                + sEmail + "]]></AccountEmail><AccountPassWord><![CDATA[" + sPassword + "]]></AccountPassWord><GUID><![CDATA[" + sMachineGUID
                + "]]></GUID></Settings></Root></ClientXml>") });

            // The machine was never activated: the server's answer reaches the handler as its code and text.
            Assert.True(oDone.WaitOne(tsWait));
            XmlDocument xResult = xDoc(sResult);
            Assert.Equal(((int)DalvoniaErrorCodes.ERR_NOT_EXISTING_MACHINE).ToString(), xResult.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
            Assert.Contains(sMachineGUID, xResult.SelectSingleNode("OnlineApi/Response/Message").InnerText);
        }

        [Fact]
        public void LinkDownload_ResumesWithRangeAfterDroppedConnection()
        {
            byte[] arrData = arrCacheFile("linked", 250000);
            oUploadCache(new CountdownEvent(1), new List<DalvoniaErrorCodes>());
            SpinWait.SpinUntil(() => arrStored("linked") != null, tsWait);
            oServer.nCutLinkDownloadAfterBytes = 100000;
            string sLocal = Path.Combine(sWork, "links", "linked.bin");
            ManualResetEvent oDone = new ManualResetEvent(false);
            bool bSucceeded = false;
            ulong uFileID = 0;
            DalvoniaOnlineManager oManager = new DalvoniaOnlineManager();
            oManager.ProgressDownloadSingleComplete += (f, b, e, id) => { bSucceeded = b; uFileID = id; oDone.Set(); };

            oManager.vPrepareActions(new[] { xSettings(), xAction("Download", "<File><Source><![CDATA[" + oServer.sLinkFor(sMachineGUID, "C/docs/linked")
                + "]]></Source><Destination><![CDATA[" + sLocal + "]]></Destination><FiledID>77</FiledID><FileSize>250000</FileSize><IsRestore>0</IsRestore></File>") }, true);

            Assert.True(oDone.WaitOne(TimeSpan.FromSeconds(120)));
            Assert.True(bSucceeded);
            Assert.Equal(77UL, uFileID);
            // Every plain GET is cut, so the whole file can only have come through a Range request.
            Assert.Equal(arrData, File.ReadAllBytes(sLocal));
        }
    }
}
