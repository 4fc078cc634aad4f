/*
 * Downloads a batch of files from a remote server in one POST and asks the server to delete a list
 * of files, reporting outcomes through callbacks such as ErrorOccurredInner,
 * MultiFilesCompleteInner and DeleteMultiFilesCompleteInner. GetSmallFilesThread posts an XML list
 * of the requested files, buffers the whole response body, splits it at the first blank line into
 * an XML manifest and the concatenated file bytes, and writes each file to its destination.
 * DeleteFiles posts an XML list of paths and maps the server's errorCode header to a completion
 * callback. Both methods retry by calling themselves with an incremented tries count, bounded by
 * _maxNumberToTry. Both also send a fresh GetTimeStamp value that is hashed with the password by
 * SH1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using JalteTra;
using LanreNor;
using OnlineHandlerBase;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Bit in GSFile.nFileFlags marking an entry as stored zipped; the request loop uses it to
        /// reject a zipped entry that claims a compressed size of zero.
        /// </summary>
        private const ulong UsingZipFlag = 2;

        /// <summary>
        /// Fetches every entry of gsFiles in one request and writes them to their fileDestination
        /// paths. On an IO or web failure it sleeps five seconds and calls itself with tries + 1.
        /// On INVALID_TIMESTAMP it calls itself at once. Example: with tries starting at 1 and
        /// _maxNumberToTry at 3, failing attempts run at tries 1, 2, 3 and 4. Only the attempt at 4
        /// reports the error. Each recursive attempt rebuilds the request and rereads the whole
        /// body.
        /// </summary>
        private void GetSmallFilesThread(string serverName, string userName, string password, string machineName, string GUID, GSFile[] gsFiles, int tries, string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager Download Full Files", LogActionStatus.Start, LogActionType.Tools);
            _logger.LogToFile("     XspManager Download Full Files URI: " + serverName, LogActionStatus.Message, LogActionType.Tools);
            // gsFiles is dereferenced here, before any try block, so a null array throws straight
            // to the caller instead of reaching ErrorOccurredInner.
            _logger.LogToFile("     XspManager Download Full Files # of Files: " + gsFiles.Length, LogActionStatus.Message, LogActionType.Tools);
            HttpWebRequest myWebRequest = null;
            try
            {
                // The same timestamp goes into the timeStamp header and into the SH1 password
                // hash, so both describe one moment; each retry gets a new one.
                string timeStamp = GetTimeStamp();
                string[] localFileNames = new string[gsFiles.Length];
                string[] fileDestinations = new string[gsFiles.Length];
                string xml = "";

                // The two counters advance together, so localFileNames and fileDestinations are
                // filled in gsFiles order. The first entry's destination later labels every
                // progress and abort callback.
                int fillingLocalFilesNames = 0;
                int fillingDestinationFilesNames = 0;
                string firstDestinationFile = null;

                foreach (GSFile gsFile in gsFiles)
                {
                    if (firstDestinationFile == null)
                    {
                        firstDestinationFile = gsFile.fileDestination;
                    }
                    // Checked before anything is sent. The generic Exception falls to the
                    // outermost catch and is reported as INTERNAL_EXCEPTION, with no retry.
                    if ((gsFile.fileCompressedSize == 0) && (gsFile.fileSize > 0) && ((gsFile.nFileFlags & UsingZipFlag) == UsingZipFlag))
                        throw new Exception("File compressed size is 0 bytes -- INAVLID --");
                    localFileNames[fillingLocalFilesNames++] = gsFile.fileSource;
                    fileDestinations[fillingDestinationFilesNames++] = gsFile.fileDestination;
                    // Each path is converted by LinuxToWindows and then escaped by
                    // XmlConvert.EncodeLocalName. Characters not valid in an XML name become
                    // _xHHHH_ sequences, so the element text carries the escaped form rather than
                    // the raw path.
                    xml += "<File><Source>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileSource)) + 
                        "</Source><Destination>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileDestination)) + 
                        "</Destination><FileHash>" + XmlConvert.EncodeLocalName(gsFile.fileHash.ToString()) +
                        "</FileHash><fileCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileCompressedSize.ToString()) +
                        "</fileCompressedSize><fileUnCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileUnCompressedSize.ToString()) + "</fileUnCompressedSize></File>";
                }
                // All File elements sit under one Files root behind a UTF-8 declaration. An empty
                // gsFiles array still produces a request with an empty Files element.
                StringBuilder builder = new StringBuilder();
                builder.Append("<?xml version='1.0' encoding='utf-8'?>");
                builder.Append("<Files>" + xml + "</Files>");

                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Message, LogActionType.Tools);
                _logger.LogToFile("     XspManager Download Full Files XML Cliend to Server: " + builder.ToString(), LogActionStatus.Message, LogActionType.Tools);
                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Message, LogActionType.Tools);
                // ContentLength must be the UTF-8 byte count, not the string length, because
                // non-ASCII characters in paths take more than one byte.
                byte[] requestBytes = Encoding.UTF8.GetBytes(builder.ToString());

                // The request variable is declared outside the try so the WebException and
                // read-error handlers can call Abort on it.
                myWebRequest = (HttpWebRequest)WebRequest.Create(@serverName);
                myWebRequest.Accept = "*/*";
                myWebRequest.Timeout = GetRequestTimeout(0);
                myWebRequest.Headers.Add("userName", userName);
                // The plain password is never sent; the header carries SH1 of userName, password
                // and the timeStamp sent alongside it.
                myWebRequest.Headers.Add("passWord", SH1(userName, password, timeStamp));
                myWebRequest.Headers.Add("machineName", machineName);
                myWebRequest.Headers.Add("GUID", GUID);
                myWebRequest.Headers.Add("BuildNumber", _BuildNumber.ToString());
                myWebRequest.Headers.Add("timeStamp", timeStamp);

                myWebRequest.Headers.Add("UserID", sUserID);
                myWebRequest.Headers.Add("MachineID", sMachineID);
                // Action and SOAPAction together select the multi-file download operation on the
                // server.
                myWebRequest.Headers.Add("Action", "DownloadMultipleFile");
                myWebRequest.Method = "POST";
                myWebRequest.ContentLength = requestBytes.Length;
                myWebRequest.Headers.Add("SOAPAction", "DorteDor/GetFiles");
                myWebRequest.ContentType = "text/xml";
                myWebRequest.UserAgent = _userAgent;
                myWebRequest.Headers.Add("Accept-Language", "en-us");
                // This try catches only IOException from sending the body or reading the response.
                // WebException from GetRequestStream or GetResponse passes through to the outer
                // handler, which aborts the request and retries.
                try
                {
                    Stream stream = myWebRequest.GetRequestStream();
                    stream.Write(requestBytes, 0, requestBytes.Length);
                    _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", LogActionStatus.Start, LogActionType.ConnectionData);
                    using(var myWebResponse = (HttpWebResponse)myWebRequest.GetResponse())
                    {
                        _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", LogActionStatus.Start, LogActionType.ConnectionData);
                        WebHeaderCollection headers = myWebResponse.Headers;
                        LogHeaders(headers);
                        // The whole body is buffered in one array sized by Content-Length. If the
                        // header is missing, Convert.ToInt32(null) gives 0, so the read loop is
                        // skipped. The separator search later finds nothing in the empty buffer.
                        string contLen = headers["Content-Length"];
                        int count = Convert.ToInt32(contLen);
                        int ch = 0;
                        int total = 0;
                        int pointer = 0;
                        // Reads are capped at 4096 bytes and shrink to the remaining count, so
                        // Read never writes past the end of byteArray. Example: a length of 10000
                        // gives requests of 4096 and 4096, then at most 1808.
                        int bytesToRead = 4096;                        //From Response
                        long downloaded = 0;
                        long addThisChunk = 0;
                        Byte[] byteArray = new Byte[Convert.ToInt32(contLen)];

                        // Bodies shorter than one chunk are requested in a single read of exactly
                        // their length.
                        if (Convert.ToInt32(contLen) < bytesToRead)
                        {
                            bytesToRead = Convert.ToInt32(contLen);
                        }

                        using (Stream resStream = myWebResponse.GetResponseStream())
                        {
                            // The loop ends only when count reaches exactly zero. Read may return
                            // fewer bytes than asked, so pointer moves by the actual count each
                            // time.
                            while (count != 0)
                            {
                                try
                                {
                                    // A read failure ends this attempt completely. The stream is
                                    // closed, the request aborted, and after five seconds a fresh
                                    // attempt starts or XSP_DISCONNECTED is reported. The return
                                    // drops the partly filled buffer.
                                    ch = resStream.Read(byteArray, pointer, bytesToRead);
                                }
                                catch (IOException io_ex)
                                {
                                    resStream.Close();
                                    if (myWebRequest != null)
                                    {
                                        myWebRequest.Abort();
                                    }
                                    _logger.LogException("     XspManager Download Full Files IOException: " + io_ex.Message, io_ex);
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), io_ex);
                                        Thread.Sleep(5000);
                                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, ++tries, sUserID, sMachineID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.XSP_DISCONNECTED, io_ex.Message);
                                    }
                                    return;
                                }
                                // A zero-byte read means the stream ended before Content-Length
                                // bytes arrived. This IOException is outside the read's own try,
                                // so the catch after the using block handles it and retries.
                                if (ch == 0)
                                    throw new IOException("Connection closed before all content was received");
                                total += ch;
                                pointer += ch;
                                count -= ch;
                                if (count < bytesToRead)
                                {
                                    bytesToRead = count;
                                }

                                // downloaded stays 0, so the progress value equals total, the
                                // running byte count of the body.
                                addThisChunk = downloaded + total;

                                //Progress
                                DownloadProgressInner(firstDestinationFile, addThisChunk, Convert.ToInt32(contLen), localFileNames.Length, ch, false);
                                // Throttling and the abort check run after every chunk, so a user
                                // abort is noticed within one read of up to 4096 bytes.
                                ThrottleInner();
                                // An abort returns before the body is parsed, so no destination
                                // file is written or deleted.
                                if (_abortSignal)
                                {
                                    resStream.Close();
                                    _logger.LogToFile("     XspManager DownloadFullFiles User Abort", LogActionStatus.Message, LogActionType.Tools);
                                    DownloadAbortedInner(firstDestinationFile);
                                    return;
                                }
                            }
                            if (resStream != null)
                                resStream.Close();
                        }
                        #region - Receive Process -
                        int errorCodeValue = 0;
                        string TimeDifference = String.Empty;
                        // The errorCode header is required for any outcome. Without it, the fully
                        // received body is discarded and INTERNAL_EXCEPTION is reported.
                        if (headers["errorCode"] == null)
                        {
                            ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_EXCEPTION, "Missing ErrorCode From XSP Server.");
                            return;
                        }
                        errorCodeValue = headers["errorCode"] != null ? Convert.ToInt32(headers["errorCode"]) : (int)DalvoniaErrorCodes.INTERNAL_EXCEPTION;
                        // A missing errorMessage becomes an empty string, so later callbacks never
                        // receive null.
                        string errorMessageValue = headers["errorMessage"] ?? "";
                        string errorCode = errorCodeValue.ToString();
                        if (headers["TimeDifference"] != null)
                        {
                            TimeDifference = headers["TimeDifference"];
                        }
                        // Only the presence of MachineStatus matters; its value is not read, and
                        // the callback gets a default MachineStatusInfo.
                        if (headers["MachineStatus"] != null)
                            MachineStatusInfoInner(default(MachineStatusInfo));
                        // A non-numeric errorCode header makes Convert.ToInt32 throw
                        // FormatException. The inner catch takes only IOException, so the
                        // outermost catch reports it as INTERNAL_EXCEPTION.
                        switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCode))
                        {
                            case DalvoniaErrorCodes.SUCCESS:
                                #region Server_SUCCUSS
                                try
                                {
                                    int XMLBytesNo = 0;

                                    // The body is an XML manifest, then two line-feed bytes, then
                                    // raw file data. XMLBytesNo becomes the index of the first
                                    // data byte. Example: manifest in bytes 0 to 119 and line
                                    // feeds at 120 and 121 give XMLBytesNo = 122. The bound Length
                                    // - 1 keeps ii + 1 inside the array.
                                    for (int ii = 0; ii < Convert.ToInt32(contLen) - 1; ii++)
                                    {
                                        if (byteArray[ii] == 10)
                                        {
                                            _logger.LogToFile("     XspManager DownloadFullFiles Found the FIRST (\n)", LogActionStatus.Start, LogActionType.ConnectionData);
                                            if (byteArray[ii + 1] == 10)
                                            {
                                                _logger.LogToFile("     XspManager DownloadFullFiles Found the SECOND (\n)", LogActionStatus.Start, LogActionType.ConnectionData);
                                                XMLBytesNo = ii + 2;
                                                break;
                                            }
                                            else
                                            {
                                                // The byte after a lone line feed is already known
                                                // not to be one, so the loop steps past it.
                                                ii++;
                                                continue;
                                            }
                                        }
                                    }

                                    // With no blank-line separator, the raw body is logged as text
                                    // and INTERNAL_EXCEPTION is reported with an empty message.
                                    if (XMLBytesNo == 0) //Case The Server Not Send the Message\n\n
                                    {
                                        _logger.LogToFile("     XspManager DownloadFullFiles (\n\n) is Missing " + Encoding.UTF8.GetString(byteArray), LogActionStatus.Start, LogActionType.ConnectionData);
                                        ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_EXCEPTION, string.Empty);
                                        return;
                                    }
                                    //Get All the Bytes Represent the XML
                                    var xmlStream = new MemoryStream();
                                    // Only the manifest bytes are copied, without the two
                                    // separator bytes. In the example above, that is 120 bytes.
                                    xmlStream.Write(byteArray, 0, XMLBytesNo - 2);
                                    string ReaponseXMLBody = Encoding.UTF8.GetString(xmlStream.ToArray());
                                    _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Message, LogActionType.Tools);
                                    _logger.LogToFile("     XspManager Download Full Files XML Server to Client: " + ReaponseXMLBody, LogActionStatus.Message, LogActionType.Tools);
                                    _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Message, LogActionType.Tools);
                                    XmlDocument xmlDoc = new XmlDocument();
                                    // Parsing here makes a malformed manifest throw XmlException.
                                    // The general catch below reports it as INTERNAL_EXCEPTION
                                    // before any file is written.
                                    xmlDoc.LoadXml(ReaponseXMLBody);
                                    // Records are matched to requests by index: entry i is written
                                    // to fileDestinations[i]. The manifest must list files in the
                                    // order they were requested.
                                    var receivedGSFiles = DeserializeGSFiles(ReaponseXMLBody);


                                    #region Get The Bytes Represent the Files
                                    // The sum covers every record, including those with an error
                                    // code. The Write below throws ArgumentException if the sum
                                    // exceeds the bytes after the separator, and that is reported
                                    // as INTERNAL_EXCEPTION.
                                    long totalFilesSize = 0;
                                    foreach (var receivedGSFile in receivedGSFiles)
                                    {
                                        totalFilesSize += receivedGSFile.fileSize;
                                    }

                                    // These four arrays are indexed like receivedGSFiles and form
                                    // the per-file summary passed to MultiFilesCompleteInner.
                                    int filesNo = receivedGSFiles.Length;
                                    string[] localFilesNames = new string[filesNo];
                                    int[] fileSizes = new int[filesNo];
                                    bool[] isSuccess = new bool[filesNo];
                                    DalvoniaErrorCodes[] errorsCodes = new DalvoniaErrorCodes[filesNo];


                                    MemoryStream fileStream = new MemoryStream();
                                    fileStream.Write(byteArray, XMLBytesNo, (int)totalFilesSize);
                                    fileStream.Position = 0;
                                    object[] FilesData = new object[receivedGSFiles.Length];
                                    // Successful records are read back to back from the payload
                                    // stream in manifest order, each taking fileSize bytes.
                                    // Records with an error code get an empty array and take no
                                    // bytes.
                                    for (int i = 0; i < receivedGSFiles.Length; i++)
                                    {
                                        if (receivedGSFiles[i].errorCode == (int)DalvoniaErrorCodes.SUCCESS)
                                        {
                                            byte[] fileBytes = new byte[receivedGSFiles[i].fileSize];

                                            #region Read the File Bytes From The SreamSequence by Size
                                            fileStream.Read(fileBytes, 0, (int)receivedGSFiles[i].fileSize);
                                            #endregion

                                            FilesData[i] = fileBytes;
                                        }
                                        else
                                        {
                                            byte[] fileBytes = new byte[0];
                                            FilesData[i] = fileBytes;
                                        }

                                    }

                                    #endregion

                                    #region Writing on HD
                                    // fileDataIndex is incremented in both branches, so it always
                                    // equals i.
                                    int fileDataIndex = 0;
                                    _logger.LogToFile("     XspManager DownloadFullFiles START Writing on HD", LogActionStatus.Start, LogActionType.Tools);
                                    for (int i = 0; i < FilesData.Length; i++)
                                    {
                                        if (receivedGSFiles[i].errorCode == (int)DalvoniaErrorCodes.SUCCESS)
                                        {
                                            string destinationPath = fileDestinations[i];
                                            // Missing parent directories of the destination are
                                            // created before the file is opened.
                                            string path = Path.GetDirectoryName(destinationPath);
                                            if (!Directory.Exists(path))
                                            {
                                                Directory.CreateDirectory(path);
                                            }

                                            byte[] buffArray = (byte[])FilesData[fileDataIndex];

                                            // FileMode.Create truncates an existing file at that
                                            // path. FileShare.Read lets other readers open it
                                            // while it is written.
                                            using (FileStream fsWrite = new FileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                            {
                                                // Bytes come straight from the response buffer at
                                                // the record's offset plus XMLBytesNo, so offset
                                                // counts from the first byte after the separator.
                                                // buffArray only supplies the length. Example:
                                                // XMLBytesNo 122, offset 500 and size 300 write
                                                // bytes 622 to 921.
                                                fsWrite.Write(byteArray, (int)receivedGSFiles[i].offset + XMLBytesNo, buffArray.Length);
                                                fsWrite.Close();
                                            }
                                            fileDataIndex++;
                                            isSuccess[i] = true;
                                            ThrottleInner();
                                        }
                                        else
                                        {
                                            // For a failed record, any existing file at the
                                            // destination is removed. File.Delete does nothing
                                            // when the file is absent.
                                            _logger.LogToFile("     XspManager DownloadFullFiles isSuccess FALSE: " + LinuxToWindows(fileDestinations[i]), LogActionStatus.Start, LogActionType.Tools);
                                            fileDataIndex++;
                                            isSuccess[i] = false;
                                            File.Delete(fileDestinations[i]);
                                        }

                                        // These entries are filled for every record, failed or
                                        // not. fileSize is narrowed to int for the summary.
                                        localFilesNames[i] = fileDestinations[i];
                                        fileSizes[i] = (int)receivedGSFiles[i].fileSize;
                                        errorsCodes[i] = (DalvoniaErrorCodes)receivedGSFiles[i].errorCode;

                                    }
                                    _logger.LogToFile("     XspManager DownloadFullFiles END Writing on HD", LogActionStatus.Start, LogActionType.Tools);
                                    #endregion
                                    // One callback reports the whole batch, listing each
                                    // destination with its success flag, error code and size.
                                    MultiFilesCompleteInner(localFilesNames, isSuccess, errorsCodes, fileSizes);
                                    return;

                                }
                                catch (IOException io)
                                {
                                    _logger.LogException("     XspManager Download Full Files : " + io.Message, io);
                                    ErrorOccurredInner(DalvoniaErrorCodes.IO_ERROR, string.Empty);
                                    return;
                                }
                                catch (Exception gen)
                                {
                                    _logger.LogException("     XspManager Download Full Files : " + gen.Message, gen);
                                    ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_EXCEPTION, string.Empty);
                                    return;
                                }
                            #endregion
                            // FixTimeStamp receives the server's TimeDifference header, empty if
                            // absent, and the retry follows at once without the five-second pause
                            // used for network errors.
                            case DalvoniaErrorCodes.INVALID_TIMESTAMP:
                                #region ServerInvalidTimeStamp
                                _logger.LogToFile("     XspManager Download Full Files InvalidTimeStamp (Server Side)", LogActionStatus.Message, LogActionType.MessageOnly);
                                FixTimeStamp(TimeDifference, _TempFolder);
                                if (tries <= _maxNumberToTry)
                                    GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1, sUserID, sMachineID);
                                else
                                    ErrorOccurredInner(DalvoniaErrorCodes.INVALID_TIMESTAMP, errorMessageValue);
                                return;
                            #endregion
                            // This and the suspension and expiry cases below are final. Each
                            // passes the server's code and message to ErrorOccurredInner without
                            // retrying.
                            case DalvoniaErrorCodes.INTERNAL_EXCEPTION:
                                #region InternalException
                                _logger.LogToFile("     XspManager Download Full Files Internal Exception (Server Side)", LogActionStatus.Message, LogActionType.MessageOnly);
                                ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_EXCEPTION, errorMessageValue);
                                return;
                            #endregion
                            case DalvoniaErrorCodes.MACHINE_SUSPENDED:
                                #region MachineSuspended
                                _logger.LogToFile("     XspManager Download Full Files Machine Suspended (Server Side)", LogActionStatus.Message, LogActionType.MessageOnly);
                                ErrorOccurredInner(DalvoniaErrorCodes.MACHINE_SUSPENDED, errorMessageValue);
                                return;
                            #endregion
                            case DalvoniaErrorCodes.ACCOUNT_SUSPENDED:
                                #region AccountSuspended
                                _logger.LogToFile("     XspManager Download Full Files AccountSuspended (Server Side)", LogActionStatus.Message, LogActionType.MessageOnly);
                                ErrorOccurredInner(DalvoniaErrorCodes.ACCOUNT_SUSPENDED, errorMessageValue);
                                return;
                            #endregion
                            case DalvoniaErrorCodes.USER_SUSPENDED:
                                #region UserSuspended
                                _logger.LogToFile("     XspManager Download Full Files UserSuspended (Server Side)", LogActionStatus.Message, LogActionType.MessageOnly);
                                ErrorOccurredInner(DalvoniaErrorCodes.USER_SUSPENDED, errorMessageValue);
                                return;
                            #endregion
                            case DalvoniaErrorCodes.ACCOUNT_EXPIRED:
                                #region AccountExpired
                                _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Message, LogActionType.MessageOnly);
                                ErrorOccurredInner(DalvoniaErrorCodes.ACCOUNT_EXPIRED, errorMessageValue);
                                return;
                            #endregion
                            // Any other code is passed through unchanged as the error reported to
                            // the caller.
                            default:
                                #region Default
                                _logger.LogToFile("     XspManager Download Full Files Default Case (Server Side) : " + errorCode, LogActionStatus.Message, LogActionType.MessageOnly);
                                ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessageValue);
                                myWebResponse.Close();
                                return;
                            #endregion

                        }
                        #endregion
                    }
                }
                catch (IOException io_ex)
                {
                    // Reached by IOException from writing the request body or from the early end
                    // of stream above. It retries like a web failure but does not call Abort
                    // first.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), io_ex);
                        Thread.Sleep(5000);
                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, ++tries, sUserID, sMachineID);
                    }
                    else
                    {
                        ErrorOccurredInner(DalvoniaErrorCodes.XSP_DISCONNECTED, io_ex.Message);
                    }
                    return;
                }
            }
            catch (WebException webEx)
            {
                // HttpWebRequest raises WebException for timeouts, connection failures and
                // non-success HTTP statuses. All of them abort the request and retry until tries
                // passes _maxNumberToTry.
                if (myWebRequest != null)
                    myWebRequest.Abort();
                _logger.LogException("     XspManager Download Full Files WebException: " + webEx.Message, webEx);
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), webEx);
                    Thread.Sleep(5000);
                    GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, ++tries, sUserID, sMachineID);
                }
                else
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.XSP_DISCONNECTED, webEx.Message);
                }
            }
            catch (IOException io)
            {
                // This catch only sees IOException raised outside the inner try. It is reported as
                // IO_ERROR without retrying.
                _logger.LogException("     XspManager Download Full Files IO Error", io);
                ErrorOccurredInner(DalvoniaErrorCodes.IO_ERROR, io.Message);
            }
            catch (Exception ex)
            {
                // Catches the zero-compressed-size check and header parse errors such as a
                // non-numeric errorCode, and reports INTERNAL_EXCEPTION with the exception text.
                _logger.LogException("     XspManager Download Full Files : " + ex.Message, ex);
                ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_EXCEPTION, ex.Message);
            }
        }


        /// <summary>
        /// Asks the server to delete the paths in fileName; the remaining arrays are only passed on
        /// again when retrying. Only the INVALID_TIMESTAMP path can end in ErrorOccurredInner.
        /// Every other server code and every exception ends in DeleteMultiFilesCompleteInner with
        /// SUCCESS and the full fileName list.
        /// </summary>
        public void DeleteFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {
            System.Diagnostics.Debug.Print("XSPManager::DeleteFiles Entered");
            _logger.LogToFile("     XspManager Delete", LogActionStatus.Start, LogActionType.Tools);
            _logger.LogToFile("     XspManager Delete URI: " + serverName, LogActionStatus.Message, LogActionType.ConnectionData);
            try
            {
                // The timestamp is hashed into the Password header below, so the two headers
                // describe the same moment.
                string timeStamp = GetTimeStamp();
                string TimeDifference = String.Empty;

                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format Start ", LogActionStatus.Message, LogActionType.ConnectionData);
                // The body is <Files> with one <File> per path. InnerText escapes XML special
                // characters itself, so EncodeLocalName is not applied here. An empty fileName
                // array sends an empty Files element.
                XmlDocument xmlFilesDoc = new XmlDocument();
                XmlNode allFilesNode = xmlFilesDoc.CreateElement("Files");

                xmlFilesDoc.AppendChild(allFilesNode);

                for (int j = 0; j < fileName.Length; j++)
                {
                    XmlNode oneFileNode = xmlFilesDoc.CreateElement("File");
                    oneFileNode.InnerText = LinuxToWindows(fileName[j]);
                    allFilesNode.AppendChild(oneFileNode);
                }
                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format End ", LogActionStatus.Message, LogActionType.ConnectionData);

                HttpWebRequest myWebRequest = null;
                myWebRequest = (HttpWebRequest)WebRequest.Create(@serverName);
                myWebRequest.Accept = "*/*";
                myWebRequest.Timeout = GetRequestTimeout(0);
                // Header names differ from the download request: Email, Password and MachineGUID
                // identify the caller, and no UserID or MachineID is sent.
                myWebRequest.Headers.Add("BuildNumber", _BuildNumber.ToString());
                myWebRequest.Headers.Add("timeStamp", timeStamp);
                myWebRequest.Headers.Add("Action", "Delete");
                myWebRequest.Headers.Add("Email", userName);
                myWebRequest.Headers.Add("Password", SH1(userName, password, timeStamp));
                myWebRequest.Headers.Add("machineName", machineName);
                myWebRequest.Headers.Add("MachineGUID", GUID);
                myWebRequest.Headers.Add("CheckDeletedStatus", "True");

                // OuterXml has no XML declaration, and ContentLength is set from the UTF-8 byte
                // count of this string.
                byte[] requestBytes = Encoding.UTF8.GetBytes(xmlFilesDoc.OuterXml);


                myWebRequest.Method = "POST";
                myWebRequest.ContentLength = requestBytes.Length;
                myWebRequest.ContentType = "text/xml";
                myWebRequest.UserAgent = _userAgent;
                myWebRequest.Headers.Add("Accept-Language", "en-us");
                Stream stream = myWebRequest.GetRequestStream();
                stream.Write(requestBytes, 0, requestBytes.Length);

                Debug.Print("XSPManager::DeleteFiles ==> Now Will Send Request Body : \n{0}",
                                                                xmlFilesDoc.OuterXml);

                _logger.LogToFile("     XspManager Delete Start waitting Response", LogActionStatus.Start, LogActionType.ConnectionData);
                using (var myWebResponse = (HttpWebResponse)myWebRequest.GetResponse())
                {
                    _logger.LogToFile("     XspManager Delete End waitting Response", LogActionStatus.Start, LogActionType.ConnectionData);
                    WebHeaderCollection headers = myWebResponse.Headers;
                    LogHeaders(headers);
                    // Unlike the download, a missing errorCode here defaults to
                    // INTERNAL_EXCEPTION. That case still completes with SUCCESS below.
                    int errorCodeValue = headers["errorCode"] != null ? Convert.ToInt32(headers["errorCode"]) : (int)DalvoniaErrorCodes.INTERNAL_EXCEPTION;
                    string errorMessageValue = headers["errorMessage"] ?? "";
                    string errorCode = errorCodeValue.ToString();
                    string contLen = headers["Content-Length"];
                    // A non-numeric Content-Length throws FormatException here. The final catch
                    // turns it into a SUCCESS completion with an empty message.
                    Byte[] returnedBytes = new Byte[Convert.ToInt32(contLen)];

                    using (Stream resStream = myWebResponse.GetResponseStream())
                    {
                        if (resStream != null)
                        {
                            using (StreamReader reader = new StreamReader(resStream, Encoding.UTF8))
                            {
                                // The response body is read fully but only printed to debug
                                // output; the outcome is decided from headers alone.
                                string XMLRESPONSE = reader.ReadToEnd();

                                Debug.Print("XSPManager::DeleteFiles ==> Response XML Body : \n{0}",
                                                                                                XMLRESPONSE);

                                reader.Close();
                                try
                                {
                                    #region - Receive Process -
                                    // As in the download, only the presence of MachineStatus
                                    // triggers the callback, with a default value.
                                    if (headers["MachineStatus"] != null)
                                        MachineStatusInfoInner(default(MachineStatusInfo));
                                    _logger.LogToFile("     XspManager Delete ErrorCode: " + errorCode, LogActionStatus.Message, LogActionType.ConnectionData);
                                    // Every code except INVALID_TIMESTAMP calls
                                    // DeleteMultiFilesCompleteInner with SUCCESS, passing the
                                    // server's message and the requested paths.
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCode))
                                    {
                                        #region SUCCESS
                                        case DalvoniaErrorCodes.SUCCESS:
                                            DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, errorMessageValue, fileName);
                                            break;
                                        #endregion
                                        #region IO_ERROR
                                        case DalvoniaErrorCodes.IO_ERROR:
                                            _logger.LogToFile("     XspManager Delete IO Error (Server Side)", LogActionStatus.Message, LogActionType.Tools);
                                            DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, errorMessageValue, fileName);
                                            break;
                                        #endregion
                                        #region INVALID_TIMESTAMP
                                        // The TimeDifference header is read only in this case.
                                        // Retries run immediately while tries is at most
                                        // _maxNumberToTry, and after that the code reports
                                        // INVALID_TIMESTAMP through ErrorOccurredInner.
                                        case DalvoniaErrorCodes.INVALID_TIMESTAMP:
                                            _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side)", LogActionStatus.Message, LogActionType.Tools);
                                            _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side) TimeDifference: " + headers["TimeDifference"], LogActionStatus.Message, LogActionType.Tools);
                                            if (headers["TimeDifference"] != null)
                                            {
                                                TimeDifference = headers["TimeDifference"];
                                            }
                                            FixTimeStamp(TimeDifference, _TempFolder);
                                            if (tries <= _maxNumberToTry)
                                                DeleteFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                            else
                                                ErrorOccurredInner(DalvoniaErrorCodes.INVALID_TIMESTAMP, errorMessageValue);
                                            break;
                                        #endregion
                                        #region SETTINGS_ERROR
                                        case DalvoniaErrorCodes.SETTINGS_ERROR:
                                            _logger.LogToFile("     XspManager Delete Settings Error (Server Side)", LogActionStatus.Message, LogActionType.Tools);
                                            DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, errorMessageValue, fileName);
                                            break;
                                        #endregion
                                        #region AUTHENTICATION_ERROR
                                        case DalvoniaErrorCodes.AUTHENTICATION_ERROR:
                                            _logger.LogToFile("     XspManager Delete Authentication Error (Server Side)", LogActionStatus.Message, LogActionType.Tools);
                                            DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, errorMessageValue, fileName);
                                            break;
                                        #endregion
                                        #region INTERNAL_EXCEPTION
                                        case DalvoniaErrorCodes.INTERNAL_EXCEPTION:
                                            _logger.LogToFile("     XspManager Delete Internal Exception (Server Side)", LogActionStatus.Message, LogActionType.Tools);
                                            DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, errorMessageValue, fileName);
                                            break;
                                        #endregion
                                        #region DEFAULT
                                        default:
                                            _logger.LogToFile("     XspManager Delete (Server Side) : " + errorCode, LogActionStatus.Message, LogActionType.Tools);
                                            DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, errorMessageValue, fileName);
                                            break;
                                        #endregion

                                    }
                                    #endregion
                                }
                                catch (WebException webEx)
                                {
                                    _logger.LogException("     XspManager Delete Web Exception", webEx);
                                    DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, errorMessageValue, fileName);
                                }
                            }
                        }
                        resStream.Close();
                    }
                    myWebResponse.Close();
                }

            }
            catch (IOException ex)
            {
                _logger.LogToFile("     XspManager Delete: " + ex.Message, LogActionStatus.Message, LogActionType.Tools);
                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, "", fileName);
            }
            catch (WebException webEx)
            {
                _logger.LogToFile("     XspManager Delete Web Exception", LogActionStatus.Start, LogActionType.ConnectionData);
                _logger.LogException("     XspManager Delete WebException ", webEx);
                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, "", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager Delete: " + ex.Message, LogActionStatus.Message, LogActionType.Tools);
                DeleteMultiFilesCompleteInner(DalvoniaErrorCodes.SUCCESS, "", fileName);
            }
        }

    }
}
