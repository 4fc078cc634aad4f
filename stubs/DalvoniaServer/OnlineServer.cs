// Stand-in for the online backup service that Dalvonia talks to (its XSP transfer and MetaFunction server).
// One URL serves every request: the Action header (or the <Action> element of the body) picks the operation.
// Everything it answers is computed from what it stored under its root folder (ServerStore).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace DalvoniaServer
{
    public partial class OnlineServer
    {
        // Codes of LanreNor.DalvoniaErrorCodes that this server answers.
        public const int nSuccess = 0;
        public const int nInternalException = 4001;
        public const int nAuthenticationError = 4002;
        public const int nInvalidPassword = 4003;
        public const int nMachineDeleted = 4012;
        public const int nMachineNotFound = 4013;
        public const int nDedupFound = 4015;
        public const int nIOError = 4016;
        public const int nInvalidTimestamp = 4028;
        public const int nFileNotFoundRemotely = 4037;

        private HttpListener oListener;
        private Thread thListen;
        private volatile bool bRunning;

        public string sUrl { get; private set; }
        public string sRoot { get; private set; }
        public ServerStore oStore { get; private set; }

        /// <summary>The server clock is UtcNow plus this offset; a test moves it to make the client's time stamp wrong.</summary>
        public TimeSpan tsClockOffset = TimeSpan.Zero;
        /// <summary>A client time stamp further than this from the server clock is answered with 4028.</summary>
        public int nAllowedClockSkewSeconds = 300;
        /// <summary>When above 0, a link download without Range stops after that many bytes (a dropped connection).</summary>
        public long nCutLinkDownloadAfterBytes = 0;
        /// <summary>The policy (the administrator's data selection and settings) that a newly activated machine gets.</summary>
        public string sNewMachinePolicyXml;
        /// <summary>Actions received, in order (Action header, or the link path of a plain GET).</summary>
        public readonly List<string> lstReceivedActions = new List<string>();

        public void Start(int nPort, string sRootDir, string sUser)
        {
            sRoot = Path.GetFullPath(sRootDir);
            oStore = new ServerStore(sRoot);
            if (!string.IsNullOrEmpty(sUser))
            {
                int nColon = sUser.IndexOf(':');
                if (nColon < 0)
                    throw new ArgumentException("--user must be EMAIL:PASSWORD");
                oStore.bSetAccount(sUser.Substring(0, nColon), sUser.Substring(nColon + 1));
            }
            sUrl = "http://127.0.0.1:" + nPort + "/";
            oListener = new HttpListener();
            oListener.Prefixes.Add(sUrl);
            oListener.Start();
            bRunning = true;
            thListen = new Thread(vListenLoop);
            thListen.IsBackground = true;
            thListen.Name = "DalvoniaServer";
            thListen.Start();
        }

        public void Stop()
        {
            bRunning = false;
            try
            {
                if (oListener != null)
                    oListener.Close();
            }
            catch (Exception)
            {
            }
            oListener = null;
        }

        private void vListenLoop()
        {
            while (bRunning)
            {
                HttpListenerContext oContext;
                try
                {
                    oContext = oListener.GetContext();
                }
                catch (Exception)
                {
                    if (!bRunning)
                        return;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(o => vHandle((HttpListenerContext)o), oContext);
            }
        }

        /// <summary>The request as the action handlers see it: headers, the whole body, the account once checked.</summary>
        public class Request
        {
            public HttpListenerContext oContext;
            public string sAction;
            public byte[] arrBody;
            public string sEmail;
            public ServerStore.Account oAccount;

            public string H(params string[] arrNames)
            {
                foreach (string sName in arrNames)
                {
                    string sValue = oContext.Request.Headers[sName];
                    if (sValue != null)
                        return sValue;
                }
                return null;
            }

            public string sBodyText()
            {
                return Encoding.UTF8.GetString(arrBody);
            }

            public string sMachineGuid()
            {
                return H("MachineGUID", "GUID") ?? "";
            }
        }

        /// <summary>What goes back: the error code and message headers, any extra headers, the body.</summary>
        public class Reply
        {
            public int nErrorCode;
            public string sErrorMessage = "";
            public byte[] arrBody = new byte[0];
            public Dictionary<string, string> dicHeaders = new Dictionary<string, string>();
            public int nStatus = 200;
            public string sContentType = "text/xml; charset=utf-8";

            public Reply(int nCode, string sMessage)
            {
                nErrorCode = nCode;
                sErrorMessage = sMessage ?? "";
            }

            public Reply Text(string sBody)
            {
                arrBody = Encoding.UTF8.GetBytes(sBody ?? "");
                return this;
            }

            public Reply Header(string sName, string sValue)
            {
                dicHeaders[sName] = sValue;
                return this;
            }
        }

        private void vHandle(HttpListenerContext oContext)
        {
            Reply oReply;
            try
            {
                Request oRequest = new Request();
                oRequest.oContext = oContext;
                oRequest.arrBody = arrReadAll(oContext.Request.InputStream);
                oRequest.sAction = oRequest.H("Action");
                if (string.IsNullOrEmpty(oRequest.sAction))
                    oRequest.sAction = sActionFromBody(oRequest.arrBody);
                string sSoapAction = oRequest.H("SOAPAction") ?? "";
                if (string.IsNullOrEmpty(oRequest.sAction) && sSoapAction.Contains("GetUserListFiles"))
                    oRequest.sAction = "GetUserListFiles";

                if (string.IsNullOrEmpty(oRequest.sAction))
                {
                    string sMethod = oContext.Request.HttpMethod;
                    if (sMethod == "GET" || sMethod == "HEAD")
                    {
                        lock (lstReceivedActions)
                            lstReceivedActions.Add(oContext.Request.Url.AbsolutePath);
                        vServeLink(oContext);
                        return;
                    }
                    oReply = new Reply(nInternalException, "No Action in the request");
                }
                else
                {
                    lock (lstReceivedActions)
                        lstReceivedActions.Add(oRequest.sAction);
                    oReply = oDispatch(oRequest);
                }
            }
            catch (Exception ex)
            {
                oReply = new Reply(nInternalException, ex.GetType().Name + ": " + ex.Message);
            }
            vSend(oContext, oReply);
        }

        private Reply oDispatch(Request oRequest)
        {
            switch (oRequest.sAction)
            {
                case "PutChunkedFile":
                case "PutCSEFile":
                case "PutData":
                case "SendLogs":
                    return oAuthenticated(oRequest, oPutChunk);
                case "PutFullFiles":
                case "UploadThumbs":
                    return oAuthenticated(oRequest, oPutFullFiles);
                case "GetChunkOfFile":
                    return oAuthenticated(oRequest, oGetChunkOfFile);
                case "DownloadMultipleFile":
                    return oAuthenticated(oRequest, oDownloadMultipleFile);
                case "Delete":
                    return oAuthenticated(oRequest, oDelete);
                case "Remove":
                    return oAuthenticated(oRequest, oRemove);
                case "Rename":
                    return oAuthenticated(oRequest, oRename);
                case "CheckDeDuplication":
                case "DeDuplicationCheck":
                    return oAuthenticated(oRequest, oDeDuplicationCheck);
                case "NewFolder":
                case "newfolder":
                    return oAuthenticated(oRequest, oNewFolder);
                case "GetUserListFiles":
                    return oGetUserListFiles(oRequest);
                default:
                    return oMetaFunction(oRequest);
            }
        }

        /// <summary>
        /// Checks the client's time stamp against the server clock (4028 with TimeDifference when it is off), then the
        /// Password header against SH1(e-mail, stored password, time stamp), the value the client computes.
        /// </summary>
        private Reply oCheckCredentials(Request oRequest, bool bCheckPassword = true)
        {
            string sTimeStamp = oRequest.H("TimeStamp", "timeStamp") ?? "";
            DateTime dtClient;
            if (bParseTimeStamp(sTimeStamp, out dtClient))
            {
                DateTime dtServer = dtNow();
                double dDiff = (dtServer - dtClient).TotalSeconds;
                if (Math.Abs(dDiff) > nAllowedClockSkewSeconds)
                {
                    return new Reply(nInvalidTimestamp, "Invalid time stamp")
                        .Header("TimeDifference", ((long)Math.Round(dDiff)).ToString(CultureInfo.InvariantCulture));
                }
            }
            oRequest.sEmail = oRequest.H("Email", "userName") ?? "";
            oRequest.oAccount = oStore.oGetAccount(oRequest.sEmail);
            if (oRequest.oAccount == null)
                return new Reply(nAuthenticationError, "Unknown account " + oRequest.sEmail);
            if (bCheckPassword)
            {
                string sPassword = oRequest.H("Password", "passWord") ?? "";
                if (sPassword != PathHash.SH1(oRequest.sEmail, oRequest.oAccount.sPassword, sTimeStamp))
                    return new Reply(nAuthenticationError, "Authentication failed");
            }
            return null;
        }

        private Reply oAuthenticated(Request oRequest, Func<Request, Reply> fnAction)
        {
            Reply oRefused = oCheckCredentials(oRequest);
            if (oRefused != null)
                return oRefused;
            string sGuid = oRequest.sMachineGuid();
            ServerStore.Machine oMachine = oStore.oGetMachine(sGuid);
            if (oMachine != null && oMachine.nStatus == ServerStore.nStatusDeleted)
                return new Reply(nMachineDeleted, "Machine deleted");
            if (oMachine != null)
                oStore.vTouchMachine(sGuid);
            return fnAction(oRequest);
        }

        public DateTime dtNow()
        {
            return DateTime.UtcNow + tsClockOffset;
        }

        /// <summary>
        /// Reads the client's time stamp: a number (FILETIME UTC, .NET ticks, Unix milliseconds or seconds, told apart
        /// by size) or a date text taken as UTC.
        /// </summary>
        public static bool bParseTimeStamp(string sTimeStamp, out DateTime dtValue)
        {
            dtValue = DateTime.MinValue;
            if (string.IsNullOrEmpty(sTimeStamp))
                return false;
            long lValue;
            if (long.TryParse(sTimeStamp.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue))
            {
                try
                {
                    if (lValue >= 400000000000000000L)
                        dtValue = new DateTime(lValue, DateTimeKind.Utc);
                    else if (lValue >= 10000000000000000L)
                        dtValue = DateTime.FromFileTimeUtc(lValue);
                    else if (lValue >= 100000000000L)
                        dtValue = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(lValue);
                    else
                        dtValue = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(lValue);
                    return true;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            return DateTime.TryParse(sTimeStamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dtValue);
        }

        private static string sActionFromBody(byte[] arrBody)
        {
            if (arrBody.Length == 0 || arrBody.Length > 4 * 1024 * 1024)
                return null;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(Encoding.UTF8.GetString(arrBody));
                XmlNodeList lstActions = xDoc.GetElementsByTagName("Action");
                return lstActions.Count > 0 ? lstActions[0].InnerText.Trim() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] arrReadAll(Stream oInput)
        {
            using (MemoryStream oBuffer = new MemoryStream())
            {
                byte[] arrBlock = new byte[81920];
                int nRead;
                while ((nRead = oInput.Read(arrBlock, 0, arrBlock.Length)) > 0)
                    oBuffer.Write(arrBlock, 0, nRead);
                return oBuffer.ToArray();
            }
        }

        private static string sHeaderSafe(string sValue)
        {
            return (sValue ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        private void vSend(HttpListenerContext oContext, Reply oReply)
        {
            try
            {
                HttpListenerResponse oResponse = oContext.Response;
                oResponse.StatusCode = oReply.nStatus;
                oResponse.Headers["ErrorCode"] = oReply.nErrorCode.ToString(CultureInfo.InvariantCulture);
                oResponse.Headers["ErrorMessage"] = sHeaderSafe(oReply.sErrorMessage);
                foreach (KeyValuePair<string, string> oHeader in oReply.dicHeaders)
                    oResponse.Headers[oHeader.Key] = sHeaderSafe(oHeader.Value);
                oResponse.ContentType = oReply.sContentType;
                oResponse.ContentLength64 = oReply.arrBody.Length;
                oResponse.OutputStream.Write(oReply.arrBody, 0, oReply.arrBody.Length);
                oResponse.OutputStream.Close();
            }
            catch (Exception)
            {
                try
                {
                    oContext.Response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A plain GET (or HEAD) of a stored file by its link: /link/{machine GUID}/{remote path} (sLinkFor; "?v=N" an older
        /// version, "?removed=N" a removed copy), or
        /// /data/{machine GUID}/{name} for a data archive (the DataURL of ListMachines). Honours Range (206 with Content-Range) and always says Accept-Ranges.
        /// </summary>
        private void vServeLink(HttpListenerContext oContext)
        {
            HttpListenerResponse oResponse = oContext.Response;
            try
            {
                string sPath = Uri.UnescapeDataString(oContext.Request.Url.AbsolutePath).TrimStart('/');
                string sFile = null;
                int nFirst = sPath.IndexOf('/');
                int nSecond = nFirst < 0 ? -1 : sPath.IndexOf('/', nFirst + 1);
                if (nSecond > 0)
                {
                    string sKind = sPath.Substring(0, nFirst);
                    string sGuid = sPath.Substring(nFirst + 1, nSecond - nFirst - 1);
                    string sRest = sPath.Substring(nSecond + 1);
                    if (sKind == "link")
                        sFile = sLinkedFile(sGuid, sRest, oContext.Request.QueryString);
                    else if (sKind == "data")
                        sFile = oStore.sGetDataFile(sGuid, sRest);
                }
                if (sFile == null || !File.Exists(sFile))
                {
                    oResponse.StatusCode = 404;
                    oResponse.ContentLength64 = 0;
                    oResponse.OutputStream.Close();
                    return;
                }
                using (FileStream oFile = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long lLength = oFile.Length;
                    long lFrom = 0;
                    long lTo = lLength - 1;
                    string sRange = oContext.Request.Headers["Range"];
                    bool bPartial = false;
                    if (!string.IsNullOrEmpty(sRange) && sRange.StartsWith("bytes="))
                    {
                        string[] arrParts = sRange.Substring(6).Split(',')[0].Split('-');
                        if (arrParts[0].Length > 0)
                        {
                            lFrom = long.Parse(arrParts[0], CultureInfo.InvariantCulture);
                            if (arrParts.Length > 1 && arrParts[1].Length > 0)
                                lTo = Math.Min(lTo, long.Parse(arrParts[1], CultureInfo.InvariantCulture));
                        }
                        else if (arrParts.Length > 1 && arrParts[1].Length > 0)
                        {
                            lFrom = Math.Max(0, lLength - long.Parse(arrParts[1], CultureInfo.InvariantCulture));
                        }
                        if (lFrom >= lLength)
                        {
                            oResponse.StatusCode = 416;
                            oResponse.Headers["Content-Range"] = "bytes */" + lLength;
                            oResponse.ContentLength64 = 0;
                            oResponse.OutputStream.Close();
                            return;
                        }
                        bPartial = true;
                    }
                    long lCount = Math.Max(0, lTo - lFrom + 1);
                    oResponse.StatusCode = bPartial ? 206 : 200;
                    oResponse.Headers["Accept-Ranges"] = "bytes";
                    if (bPartial)
                        oResponse.Headers["Content-Range"] = "bytes " + lFrom + "-" + lTo + "/" + lLength;
                    oResponse.ContentType = "application/octet-stream";
                    oResponse.ContentLength64 = lCount;
                    if (oContext.Request.HttpMethod == "HEAD")
                    {
                        oResponse.OutputStream.Close();
                        return;
                    }
                    long lDropAfter = (!bPartial && nCutLinkDownloadAfterBytes > 0) ? nCutLinkDownloadAfterBytes : -1;
                    oFile.Seek(lFrom, SeekOrigin.Begin);
                    byte[] arrBlock = new byte[65536];
                    long lLeft = lCount;
                    long lSent = 0;
                    while (lLeft > 0)
                    {
                        int nWant = (int)Math.Min(arrBlock.Length, lLeft);
                        if (lDropAfter >= 0)
                            nWant = (int)Math.Min(nWant, lDropAfter - lSent);
                        if (nWant <= 0)
                        {
                            oResponse.OutputStream.Flush();
                            Thread.Sleep(200);
                            oResponse.Abort();
                            return;
                        }
                        int nRead = oFile.Read(arrBlock, 0, nWant);
                        if (nRead <= 0)
                            break;
                        oResponse.OutputStream.Write(arrBlock, 0, nRead);
                        lLeft -= nRead;
                        lSent += nRead;
                    }
                    oResponse.OutputStream.Close();
                }
            }
            catch (Exception)
            {
                try
                {
                    oResponse.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>The link of a stored file, as a plain GET serves it.</summary>
        public string sLinkFor(string sMachineGuid, string sRemotePath)
        {
            StringBuilder sbLink = new StringBuilder(sUrl + "link/" + Uri.EscapeDataString(ServerStore.sSafeGuid(sMachineGuid)));
            foreach (string sPart in ServerStore.sNormalize(sRemotePath).Split('/'))
                sbLink.Append('/').Append(Uri.EscapeDataString(sPart));
            return sbLink.ToString();
        }
    }
}
