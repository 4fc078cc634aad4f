using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using JalteTra;
using LanreNor;
using OnlineHandlerBase;
using Timeline.Online.Classes;

namespace Timeline.Online
{
    /// <summary>
    /// Construction, events, abort, the dedup and new-folder checks, the file listing and the
    /// helpers that every XSP request shares (time stamp, password hash, timeouts, headers).
    /// </summary>
    public partial class XSPManager : XspHandler
    {
        #region Fields

        /// <summary>
        /// Bit 26 of the file flags marks a file for OCR (FileFlags.FlagsNumbers.OCR).
        /// </summary>
        private const ulong ocrFlag = (1ul << 26);

        /// <summary>
        /// Name of the file in the temp folder that keeps the server clock offset between runs.
        /// </summary>
        private const string sTimeDifferenceFileName = "TimeDifference";

        /// <summary>
        /// Seconds added to the local UTC clock to match the server clock. Shared by every
        /// manager, since they all talk to the same server.
        /// </summary>
        private static long s_lTimeOffsetSeconds = 0;
        private static bool s_bTimeOffsetLoaded = false;
        private static readonly object s_oTimeOffsetLock = new object();

        private int _maxNumberToTry;
        /// <summary>
        /// Volatile because Abort is called from another thread while the transfer loop polls this
        /// flag.
        /// </summary>
        private volatile bool _abortSignal;
        private bool _bPause;

        #endregion

        #region Events

        public event FileProgressDelegate UploadProgressInner;
        public event FileProgressDelegate DownloadProgressInner;
        public event ProgressCompleteDelegate UploadCompleteInner;
        public event ProgressCompleteDelegate DownloadCompleteInner;
        public event ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleCompleteInner;
        public event MultiFilesCompleteDelegate UploadMultiFilesCompleteInner;
        public event MultiFilesCompleteDelegate MultiFilesCompleteInner;
        public event FilesOperationsCompleteDelegate DeleteMultiFilesCompleteInner;
        public event FilesOperationsCompleteDelegate RemoveMultiFilesCompleteInner;
        public event FilesOperationsCompleteDelegate RenameMultiFilesCompleteInner;
        public event DeDuplicationCheckDelegate FilesDeDuplicationCheckInner;
        public event DeDuplicationCheckDelegate NewFoldersCheckInner;
        public event RemoveDedupEntry RemoveDedupEntryInner;
        public event ListFilesCompleteDelegate ListFilesCompleteInner;
        public event ErrorDelegate ErrorOccurredInner;
        public event DownloadAbortedDelegate DownloadAbortedInner;
        public event ThrottleDelegate ThrottleInner;
        public event MachineStatusInfoDelegate MachineStatusInfoInner;
        public event UserFlagsDelegate UserFlagsEventInner;
        public event DeletedFilesFromWebDelegate DeletedFilesFromWebEventsInner;

        #endregion

        public XSPManager(Logger oManagerLogger, string sTempFolder)
        {
            _logger = oManagerLogger;
            _TempFolder = sTempFolder;
            _userAgent = "Dalvonia";
            _maxNumberToTry = 3;
            // The offset file is read once per process, so later managers skip the read.
            vLoadTimeOffset(sTempFolder);
        }

        /// <summary>
        /// The result of sending one compressed chunk.
        /// </summary>
        public class ErrorInfo
        {
            public DalvoniaErrorCodes enumErrorCode;
            public string sErrorMessage;
            public GSFile gsfFile;

            public ErrorInfo(DalvoniaErrorCodes eErrorCode, string sMessage, GSFile oFile)
            {
                enumErrorCode = eErrorCode;
                sErrorMessage = sMessage;
                gsfFile = oFile;
            }
        }

        #region Public Methods

        public void UploadSingleFile(string serverName, string userName, string password, string machineName, string GUID, int chunkSize,
            int bufferSize, GSFile gsFile, string sMachineID, string sUserID)
        {
            // A new upload starts unaborted, so an abort of an earlier file does not stop it.
            _abortSignal = false;
            // Pause is cleared too, so a pause left from an earlier file is not applied to this
            // one.
            _bPause = false;
            SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, 0, sMachineID, sUserID);
        }

        /// <summary>
        /// Stops the running transfer after its current buffer. A pause stops it without
        /// reporting a failed completion, so the file can be sent again later.
        /// </summary>
        public void Abort(bool bPause)
        {
            // Pause is written before the volatile abort flag, so a transfer that sees the flag
            // also sees the matching pause value.
            _bPause = bPause;
            _abortSignal = true;
        }

        public void DeDuplicationCheck(string userName, string password, string serverName, string machineName, string GUID, GSFile[] gsFiles, int tries)
        {
            _logger.LogToFile("     XspManager DeDuplicationCheck # of files: " + gsFiles.Length, LogActionStatus.Start, LogActionType.XSP);
            vSendFilesCheck("CheckDeDuplication", userName, password, serverName, machineName, GUID, gsFiles, tries);
        }

        public void newfolder(string userName, string password, string serverName, string machineName, string GUID, GSFile[] gsFiles, int tries)
        {
            _logger.LogToFile("     XspManager newfolder # of files: " + gsFiles.Length, LogActionStatus.Start, LogActionType.XSP);
            vSendFilesCheck("NewFolder", userName, password, serverName, machineName, GUID, gsFiles, tries);
        }

        /// <summary>
        /// Lists the files stored under sDirectory through the GetUserListFiles web method. Each
        /// returned item reads "path|size".
        /// </summary>
        public void GetUserListOfFiles(string userName, string password, string serverName, string machineName, string GUID, string sDirectory, bool bRecursive)
        {
            _logger.LogToFile("     XspManager GetUserListOfFiles: " + sDirectory, LogActionStatus.Start, LogActionType.XSP);
            try
            {
                // One stamp serves both the hash and the request.
                string sTimeStamp = GetTimeStamp();
                int nBuildNumber = 0;
                // A build number that does not parse is sent as 0.
                int.TryParse(_BuildNumber, out nBuildNumber);
                GetListFiles oListFiles = new GetListFiles(serverName);
                object[] arrItems = oListFiles.GetUserListFiles(userName, SH1(userName, password, sTimeStamp), machineName, GUID, sTimeStamp,
                    LinuxToWindows(sDirectory), bRecursive, nBuildNumber, string.Empty, string.Empty);
                if (arrItems == null)
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.InternalException, "GetUserListFiles failed");
                    return;
                }
                // The proxy turns a network failure into the pair { -1, message }.
                if (arrItems.Length == 2 && arrItems[0] is int && (int)arrItems[0] == -1)
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_FAILURE, Convert.ToString(arrItems[1]));
                    return;
                }
                List<GSFile> lstFiles = new List<GSFile>();
                foreach (object oItem in arrItems)
                {
                    string sItem = Convert.ToString(oItem);
                    // LastIndexOf leaves a '|' inside the path as part of the path. Example:
                    // "a|b.txt|120" gives path "a|b.txt" and size 120. An unreadable size leaves
                    // 0.
                    int nSeparator = sItem.LastIndexOf('|');
                    GSFile oFile = new GSFile();
                    oFile.fileDestination = nSeparator < 0 ? sItem : sItem.Substring(0, nSeparator);
                    if (nSeparator >= 0)
                        long.TryParse(sItem.Substring(nSeparator + 1), out oFile.fileSize);
                    lstFiles.Add(oFile);
                }
                ListFilesCompleteInner(lstFiles);
            }
            catch (Exception ex)
            {
                _logger.LogException("     XspManager GetUserListOfFiles: " + ex.Message, ex);
                ErrorOccurredInner(DalvoniaErrorCodes.InternalException, ex.Message);
            }
        }

        #endregion

        #region Shared Request Helpers

        /// <summary>
        /// The time stamp sent with every request: UTC Unix seconds corrected by the offset the
        /// server reported last.
        /// </summary>
        public string GetTimeStamp()
        {
            // Interlocked keeps the 64-bit read whole even on 32-bit platforms, where FixTimeStamp
            // may be writing it from another request.
            long lOffset = Interlocked.Read(ref s_lTimeOffsetSeconds);
            return (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + lOffset).ToString();
        }

        /// <summary>
        /// Applies the server's TimeDifference (server time minus our stamp, in seconds) and keeps
        /// the offset in the temp folder for later runs.
        /// </summary>
        public void FixTimeStamp(string timeDifference, string tempFolder)
        {
            long lDifference;
            // An unreadable value leaves the offset unchanged.
            if (!long.TryParse(timeDifference, out lDifference))
            {
                _logger.LogToFile("     XspManager FixTimeStamp: unreadable TimeDifference '" + timeDifference + "'", LogActionStatus.Failure, LogActionType.XSP);
                return;
            }
            // The server's difference is measured against a stamp that already carried the old
            // offset, so it is added rather than stored. Example: offset 0, reply 30 gives 30; a
            // later reply of -5 gives 25.
            long lOffset = Interlocked.Add(ref s_lTimeOffsetSeconds, lDifference);
            _logger.LogToFile("     XspManager FixTimeStamp: clock offset now " + lOffset + " s", LogActionStatus.Info, LogActionType.XSP);
            if (string.IsNullOrEmpty(tempFolder))
                return;
            try
            {
                // The in-memory offset is already applied, so a failed write only loses it for
                // later runs.
                Directory.CreateDirectory(tempFolder);
                File.WriteAllText(Path.Combine(tempFolder, sTimeDifferenceFileName), lOffset.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogException("     XspManager FixTimeStamp: cannot keep the offset: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The Password header: Base64(HMACSHA1(key = UTF8(Base64(SHA256(password))), user + "\n" + timeStamp)).
        /// </summary>
        public string SH1(string userName, string password, string timeStamp)
        {
            using (SHA256 oSha256 = SHA256.Create())
            {
                // A null password hashes as the empty string. The key is the Base64 text of the
                // digest, not the raw digest bytes.
                byte[] arrKey = Encoding.UTF8.GetBytes(Convert.ToBase64String(oSha256.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty))));
                using (HMACSHA1 oHmac = new HMACSHA1(arrKey))
                {
                    // The server must rebuild this from the TimeStamp header, so callers pass the
                    // same stamp they send in that header. A second GetTimeStamp call could tick
                    // over a second and break the match.
                    return Convert.ToBase64String(oHmac.ComputeHash(Encoding.UTF8.GetBytes(userName + "\n" + timeStamp)));
                }
            }
        }

        /// <summary>
        /// Milliseconds a request may take: 100 s, plus 60 s for every started megabyte of the
        /// chunk it carries.
        /// </summary>
        public int GetRequestTimeout(int chunkSize)
        {
            // The long cast keeps the rounding add from overflowing near int.MaxValue, and
            // negative sizes count as 0. Example: 0 gives 100000 ms, 1 byte gives 160000 ms, and
            // 1048577 bytes gives 220000 ms.
            long lMegaBytes = ((long)Math.Max(chunkSize, 0) + 1048575) / 1048576;
            long lTimeout = 100000 + lMegaBytes * 60000;
            // The Min bounds the cast back to int, which HttpWebRequest.Timeout requires.
            return (int)Math.Min(lTimeout, int.MaxValue);
        }

        public void LogHeaders(WebHeaderCollection headers)
        {
            if (headers == null)
                return;
            StringBuilder sbHeaders = new StringBuilder("     XspManager Response Headers:");
            foreach (string sKey in headers.AllKeys)
            {
                sbHeaders.Append(" [" + sKey + ": " + headers[sKey] + "]");
            }
            _logger.LogToFile(sbHeaders.ToString(), LogActionStatus.Info, LogActionType.ServerResponse);
        }

        /// <summary>
        /// Raises MachineStatusInfoInner when the reply carries the machine block. A block that
        /// does not parse throws; callers log that and go on.
        /// </summary>
        public void ParseMachineInfo(WebHeaderCollection headers)
        {
            // Only MachineStatus is tested. If any other header in the block is missing, the Parse
            // calls below throw.
            if (headers["MachineStatus"] == null)
                return;
            MachineStatusInfoInner(new MachineStatusInfo(int.Parse(headers.Get("ClosetSize"))
                                                       , int.Parse(headers.Get("MaxVersionsStored"))
                                                       , DateTime.Parse(headers.Get("UpdateTime"))
                                                       , DateTime.Parse(headers.Get("StorageUpdateTime"))
                                                       , int.Parse(headers.Get("DaysToCommit"))
                                                       , int.Parse(headers.Get("DaysToDelete"))
                                                       , int.Parse(headers.Get("MachineStatus"))
                                                       , headers.Get("AccountTypeName")
                                                       , headers.Get("PlanTypeName")
                                                       , int.Parse(headers.Get("PlanTypeID"))
                                                       , int.Parse(headers.Get("ExpirationDateInDays"))
                                                       , int.Parse(headers.Get("ExpirationPeriodInDays"))
                                                       , int.Parse(headers.Get("LicensedStorageInGB"))
                                                       , double.Parse(headers.Get("FileVersionsSizeRatio"))
                                                       , int.Parse(headers.Get("EncryptionType"))
                                                       , int.Parse(headers.Get("CompressionType"))
                                                       , int.Parse(headers.Get("FileTransferremnant"))));
        }

        /// <summary>
        /// The XML that heads a multi-file upload: one File element per file, in body order, with
        /// the byte offset of its data after the XML. Empty slots (files that failed to open)
        /// are left out. hashesToVerify gets the failed-insert key of every listed file.
        /// </summary>
        public string ManualSerialization(GSFile[] gsFiles, out List<ulong> hashesToVerify)
        {
            hashesToVerify = new List<ulong>();
            StringBuilder sbFiles = new StringBuilder("<Files>");
            foreach (GSFile oFile in gsFiles)
            {
                // Null slots get no File element and no hash. Offsets and hashesToVerify therefore
                // follow the listed files only, not the array indexes.
                if (oFile == null)
                    continue;
                sbFiles.Append("<File>");
                vAppendElement(sbFiles, "Destination", oFile.fileDestination);
                vAppendElement(sbFiles, "fileSize", oFile.fileSize.ToString());
                vAppendElement(sbFiles, "offset", oFile.offset.ToString());
                vAppendElement(sbFiles, "FileHash", oFile.fileHash);
                vAppendElement(sbFiles, "fileCost", oFile.fileCost.ToString());
                vAppendElement(sbFiles, "fileCompressedSize", oFile.fileCompressedSize.ToString());
                vAppendElement(sbFiles, "fileUnCompressedSize", oFile.fileUnCompressedSize.ToString());
                vAppendElement(sbFiles, "ModificationDate", oFile.lModificationDate.ToString());
                vAppendElement(sbFiles, "CreationDate", oFile.lCreationDate.ToString());
                vAppendElement(sbFiles, "FileFlags", oFile.nFileFlags.ToString());
                vAppendElement(sbFiles, "FileAttributes", oFile.nFilesAttributes.ToString());
                vAppendElement(sbFiles, "isSystemFile", oFile.isSystemFile.ToString());
                vAppendElement(sbFiles, "IsThumbnail", oFile.IsThumbnail.ToString());
                vAppendElement(sbFiles, "SmallThumbHash", oFile.smallThumbHash);
                vAppendElement(sbFiles, "LargeThumbHash", oFile.largeThumbHash);
                vAppendElement(sbFiles, "DriveType", ((int)oFile.DriveType).ToString());
                sbFiles.Append("</File>");
                // One key is added per File element, in the same order, so index n of the list
                // matches the n-th File element.
                hashesToVerify.Add(FailedElasticDB.CalculateHash(oFile.fileDestination, oFile.fileHash));
            }
            sbFiles.Append("</Files>");
            return sbFiles.ToString();
        }

        /// <summary>
        /// Reads the head of a multi-file download reply: one File element per requested file,
        /// in request order, with its size, its offset in the data and its result code.
        /// </summary>
        public GSFile[] DeserializeGSFiles(string sFilesXML)
        {
            XmlDocument xmlFiles = new XmlDocument();
            // Malformed XML throws here, and the caller handles the exception.
            xmlFiles.LoadXml(sFilesXML);
            XmlNodeList xnlFiles = xmlFiles.SelectNodes("Files/File");
            // The array keeps the length and order of the File nodes, which is the request order.
            GSFile[] arrFiles = new GSFile[xnlFiles.Count];
            for (int i = 0; i < xnlFiles.Count; i++)
            {
                XmlNode xnFile = xnlFiles[i];
                GSFile oFile = new GSFile();
                oFile.fileDestination = sGetChildText(xnFile, "fileDestination");
                oFile.fileSize = Convert.ToInt64(sGetChildText(xnFile, "fileSize", "0"));
                oFile.offset = Convert.ToInt64(sGetChildText(xnFile, "offset", "0"));
                oFile.errorCode = Convert.ToInt32(sGetChildText(xnFile, "errorCode", "0"));
                arrFiles[i] = oFile;
            }
            return arrFiles;
        }

        public byte[] ConvFileToByte(string sFilePath)
        {
            return File.ReadAllBytes(sFilePath);
        }

        public string sEncodeBase64(string sText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText));
        }

        public bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Returns true only when the TLS handshake reports no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sends the dedup or new-folder check for a batch of files and reports one code and one
        /// server ID per file. Network failures are retried like the other requests.
        /// </summary>
        private void vSendFilesCheck(string sAction, string userName, string password, string serverName, string machineName, string GUID, GSFile[] gsFiles, int tries)
        {
            HttpWebRequest oRequest = null;
            try
            {
                string sTimeStamp = GetTimeStamp();
                StringBuilder sbFiles = new StringBuilder("<Files>");
                foreach (GSFile oFile in gsFiles)
                {
                    sbFiles.Append("<File>");
                    vAppendElement(sbFiles, "Source", LinuxToWindows(oFile.fileSource));
                    vAppendElement(sbFiles, "Destination", LinuxToWindows(oFile.fileDestination));
                    vAppendElement(sbFiles, "FileHash", oFile.fileHash);
                    vAppendElement(sbFiles, "fileSize", oFile.fileSize.ToString());
                    sbFiles.Append("</File>");
                }
                sbFiles.Append("</Files>");
                byte[] arrBody = Encoding.UTF8.GetBytes(sbFiles.ToString());

                oRequest = (HttpWebRequest)WebRequest.Create(serverName);
                oRequest.Method = "POST";
                oRequest.Accept = "*/*";
                oRequest.ContentType = "text/xml";
                oRequest.UserAgent = _userAgent;
                // This body carries no chunk data, so only the 100 s base applies.
                oRequest.Timeout = GetRequestTimeout(0);
                oRequest.Headers.Add("Action", sAction);
                oRequest.Headers.Add("TimeStamp", sTimeStamp);
                oRequest.Headers.Add("Email", userName);
                oRequest.Headers.Add("Password", SH1(userName, password, sTimeStamp));
                oRequest.Headers.Add("machineName", machineName);
                oRequest.Headers.Add("MachineGUID", GUID);
                oRequest.Headers.Add("BuildNumber", _BuildNumber);
                // The length counts UTF-8 bytes, not characters, so non-ASCII paths still match
                // the body.
                oRequest.ContentLength = arrBody.Length;
                using (Stream oRequestStream = oRequest.GetRequestStream())
                {
                    oRequestStream.Write(arrBody, 0, arrBody.Length);
                }

                string sBody;
                WebHeaderCollection oHeaders;
                using (HttpWebResponse oResponse = (HttpWebResponse)oRequest.GetResponse())
                {
                    // The headers are kept after the response is disposed, for the checks that
                    // follow.
                    oHeaders = oResponse.Headers;
                    LogHeaders(oHeaders);
                    using (StreamReader oReader = new StreamReader(oResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        sBody = oReader.ReadToEnd();
                    }
                }

                // A machine block that does not parse must not fail the check, so the error is
                // only logged.
                try
                {
                    ParseMachineInfo(oHeaders);
                }
                catch (Exception ex)
                {
                    _logger.LogToFile("     XspManager " + sAction + " failed to read machine info: " + ex.Message, LogActionStatus.Info, LogActionType.ParsingResponse);
                }
                if (oHeaders["UserFlags"] != null)
                {
                    int nFlags;
                    // A UserFlags value that does not parse is ignored.
                    if (int.TryParse(oHeaders["UserFlags"], out nFlags))
                        UserFlagsEventInner(nFlags);
                }

                // A reply without an errorCode header takes code 2017 and goes through the same
                // checks below.
                int nErrorCode = oHeaders["errorCode"] != null ? Convert.ToInt32(oHeaders["errorCode"]) : 2017;
                string sErrorMessage = oHeaders["errorMessage"] ?? string.Empty;
                // The offset is corrected before the retry, and the retried call takes a fresh
                // stamp, so the retry goes out with the corrected clock.
                if (nErrorCode == (int)DalvoniaErrorCodes.INVALID_TIMESTAMP)
                {
                    FixTimeStamp(oHeaders["TimeDifference"], _TempFolder);
                    // Timestamp retries and network retries count against the same tries value.
                    // Calls continue while tries is at most 3, so a call starting at 0 can run
                    // four more times.
                    if (tries <= _maxNumberToTry)
                        vSendFilesCheck(sAction, userName, password, serverName, machineName, GUID, gsFiles, tries + 1);
                    else
                        ErrorOccurredInner((DalvoniaErrorCodes)nErrorCode, sErrorMessage);
                    // The retried call reports its own outcome, so this call must not report
                    // anything further.
                    return;
                }
                if (nErrorCode != (int)DalvoniaErrorCodes.NoError)
                {
                    ErrorOccurredInner((DalvoniaErrorCodes)nErrorCode, sErrorMessage);
                    return;
                }

                string[] arrNames = new string[gsFiles.Length];
                DalvoniaErrorCodes[] arrCodes = new DalvoniaErrorCodes[gsFiles.Length];
                string[] arrIDs = new string[gsFiles.Length];
                XmlDocument xmlResult = new XmlDocument();
                xmlResult.LoadXml(sBody);
                XmlNodeList xnlResults = xmlResult.SelectNodes("Files/File");
                for (int i = 0; i < gsFiles.Length; i++)
                {
                    // Names are taken from fileSource in request order, so the three arrays always
                    // have one entry per requested file.
                    arrNames[i] = gsFiles[i].fileSource;
                    arrIDs[i] = string.Empty;
                    // A file the reply does not mention keeps the internal-exception code, so it
                    // is neither taken as a duplicate nor as done.
                    arrCodes[i] = DalvoniaErrorCodes.InternalException;
                    // Replies are matched to files by position, not by name. Extra File nodes are
                    // ignored, and missing ones leave the code set above.
                    if (i < xnlResults.Count)
                    {
                        XmlAttribute xaCode = xnlResults[i].Attributes["ErrorCode"];
                        XmlAttribute xaID = xnlResults[i].Attributes["FileID"];
                        // A File node without an ErrorCode attribute reads as 0. A value that is
                        // not a number throws, and the whole batch then ends in the general catch
                        // as InternalException.
                        arrCodes[i] = (DalvoniaErrorCodes)Convert.ToInt32(xaCode != null ? xaCode.Value : "0");
                        arrIDs[i] = xaID != null ? xaID.Value : string.Empty;
                    }
                }

                // The action string decides which event receives the result.
                if (sAction == "NewFolder")
                    NewFoldersCheckInner(arrNames, arrCodes, arrIDs);
                else
                    FilesDeDuplicationCheckInner(arrNames, arrCodes, arrIDs);
            }
            catch (WebException webEx)
            {
                // The request is aborted to free its connection before the retry opens a new one.
                if (oRequest != null)
                    oRequest.Abort();
                _logger.LogException("     XspManager " + sAction + " WebException: " + webEx.Message, webEx);
                if (tries <= _maxNumberToTry)
                {
                    // This blocks the calling thread for 5 s between network retries.
                    Thread.Sleep(5000);
                    vSendFilesCheck(sAction, userName, password, serverName, machineName, GUID, gsFiles, tries + 1);
                }
                else
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_FAILURE, webEx.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("     XspManager " + sAction + ": " + ex.Message, ex);
                ErrorOccurredInner(DalvoniaErrorCodes.InternalException, ex.Message);
            }
        }

        private static void vAppendElement(StringBuilder sbXml, string sName, string sValue)
        {
            // Escape covers <, >, &, quotes and apostrophes, so paths cannot break the XML. Null
            // is written as an empty element.
            sbXml.Append("<" + sName + ">" + SecurityElement.Escape(sValue ?? string.Empty) + "</" + sName + ">");
        }

        private static string sGetChildText(XmlNode xnParent, string sName, string sDefault = "")
        {
            XmlNode xnChild = xnParent.SelectSingleNode(sName);
            // A missing child gives the default. The numeric fields pass "0" because Convert
            // rejects an empty string.
            return xnChild == null ? sDefault : xnChild.InnerText.Trim();
        }

        /// <summary>
        /// Reads the clock offset kept by FixTimeStamp, once per process.
        /// </summary>
        private static void vLoadTimeOffset(string sTempFolder)
        {
            lock (s_oTimeOffsetLock)
            {
                if (s_bTimeOffsetLoaded || string.IsNullOrEmpty(sTempFolder))
                    return;
                // The flag is set before the read, so a file that fails to read is not tried
                // again. An empty folder leaves the flag unset, so a later manager with a folder
                // can still load the offset.
                s_bTimeOffsetLoaded = true;
                try
                {
                    string sOffsetFile = Path.Combine(sTempFolder, sTimeDifferenceFileName);
                    long lOffset;
                    // Exchange replaces the offset instead of adding to it, because the file holds
                    // the whole offset, not a difference.
                    if (File.Exists(sOffsetFile) && long.TryParse(File.ReadAllText(sOffsetFile).Trim(), out lOffset))
                        Interlocked.Exchange(ref s_lTimeOffsetSeconds, lOffset);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion
    }
}
