/*
 * Moves upload data held in memory streams to the server one chunk at a time. vCopyStream and
 * oSplitCompressedStream rearrange bytes in memory. oSplitCompressedStream cuts a leading chunk
 * off a buffer whose Position marks the end of its data. oUploadCompressedStream posts one chunk
 * with HttpWebRequest, with the file's metadata, a credentials hash and the chunk offset in
 * headers, and turns the reply's errorCode header into an ErrorInfo. The upload loop reads the
 * shared _abortSignal and _bPause flags after each write to tell a cancel from a pause, and
 * failures are retried by the method calling itself with tries + 1, sometimes after switching the
 * server address from http to https.
 */
using JalteTra;
using Platforms;
using System;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Security;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows;
using System.IO;
using Dalvonia;
using Timeline.Online.Classes;
using OnlineHandlerBase;
using System.Xml.Serialization;

namespace Timeline.Online
{
    public partial class XSPManager:XspHandler
    {
        #region "Upload With Memory Stream"


        /// <summary>
        /// Appends the bytes of input, from its read position to its end, onto output and then
        /// flushes output. Unless bDeontSeek is true, input is first rewound so the whole stream is
        /// copied. With bDeontSeek true the caller's position is kept and only the tail after it is
        /// copied. output is written at its own current position and is not rewound afterwards.
        /// </summary>
        private void vCopyStream(MemoryStream input, ref MemoryStream output, bool bDeontSeek = false)
        {
            if(!bDeontSeek)
                input.Seek(0, SeekOrigin.Begin);
            // The buffer is the smaller of the bytes left and 32 KB. For example, 10,000 bytes
            // left gives a 10,000-byte buffer and one read, while 100,000 bytes left gives 32,768
            // bytes and four reads. When nothing is left the buffer is empty, the first Read
            // returns 0 and nothing is written.
            byte[] buffer = (input.Length - input.Position < 32 * 1024) ? new byte[input.Length - input.Position] : new byte[32 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            output.Flush();
        }

        /// <summary>
        /// Cuts the data of oInputStream into a leading part, which is returned, and the rest,
        /// which comes back in oRemainingStream. The data's length is taken from the input's
        /// current Position, not its Length, so the caller must leave Position at the end of the
        /// written data; bytes beyond it are ignored. The returned stream is left at its end, which
        /// fits that convention if it is split again. oRemainingStream is rewound to its start.
        /// </summary>
        private MemoryStream oSplitCompressedStream(MemoryStream oInputStream,out MemoryStream oRemainingStream, int chunkSize)
        {
            oRemainingStream  = new MemoryStream();
            MemoryStream oReturnedStream = new MemoryStream();

            oInputStream.Flush();

            // total must be read before the rewind, because after Seek(0) the Position no longer
            // tells how much data there is.
            long total = oInputStream.Position;
            oInputStream.Seek(0, SeekOrigin.Begin);

            byte[] buffer = new byte[32 * 1024];
            int bufferSize = 0;
            int offset = 0;
             int position =0;

            // Bytes are copied in reads of up to 32 KB until the count reaches chunkSize, so the
            // leading part ends at the first 32 KB step at or beyond chunkSize, or at total. For
            // example, total 200,000 and chunkSize 65,536 give two full reads, 65,536 bytes
            // returned and 134,464 remaining. With chunkSize 70,000 a third read brings the
            // leading part to 98,304.
            while (bufferSize < chunkSize)
            {
                // The read size is trimmed once a full buffer would pass total. With total 40,000
                // the first read asks for 32,768 and the second for 7,232. The next one asks for
                // 0, returns 0 and breaks out, which is how the loop ends when total is below
                // chunkSize.
                int read = oInputStream.Read(buffer, offset, buffer.Length + bufferSize > total ? (int)(total - bufferSize) : buffer.Length);

                bufferSize += read;
                if (read == 0)
                {
                    oReturnedStream.Flush();

                    break;
                }
                oReturnedStream.Write(buffer, position, read);
            }

            byte[] remainingBuffer = new byte[32 * 1024];
            int bufferSize2 = 0;

            // The remainder is copied with the same trimming. bufferSize keeps counting, so the
            // requested size falls to 0 exactly when total bytes have been consumed, and that read
            // ends the loop.
            while ((bufferSize2 = oInputStream.Read(remainingBuffer, 0, buffer.Length + bufferSize > total ? (int)(total - bufferSize) : buffer.Length)) > 0)
            {
                oRemainingStream.Write(remainingBuffer, 0, bufferSize2);
                bufferSize += bufferSize2;
            }

            // Only the remainder is rewound, so it can be read from its start.
            oRemainingStream.Seek(0, SeekOrigin.Begin);
            oRemainingStream.Flush();
            oReturnedStream.Flush();

            

            return oReturnedStream;
        }



        /// <summary>
        /// Sends one chunk held in oMemoryStream as a single POST, then turns the server's
        /// errorCode header into the returned ErrorInfo. On network failure it sleeps 5 seconds and
        /// calls itself with tries + 1, so the retry limit is _maxNumberToTry and every retry
        /// reposts the whole request. Every retry passes the same sMachineID and sFileGUID.
        /// </summary>
        private ErrorInfo oUploadCompressedStream(MemoryStream oMemoryStream, Uri uri, 
            string serverName, string userName, string password, string machineName, string GUID,
             long chunkSize, int bufferSize, GSFile gsFile, int tries, string sMachineID, string sUserID,
             long nChunkNumber, string sFileGUID, bool bIsLastChunck, long lTotalFileSize,
              bool sslChange = false)
        {

            // When settings force SSL, an http address is switched to https before the request is
            // built. uri is rebuilt too, so this request and any retry, which passes new
            // Uri(serverName), use the upgraded address.
            if (serverName.StartsWith("http://") && Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
                uri = new Uri(serverName);
            }

            // The chunk is always sent from its first byte. A retry that reuses the same stream
            // would otherwise start where the failed attempt stopped.
            oMemoryStream.Seek(0, SeekOrigin.Begin);
            // One timestamp per attempt feeds both the hashed passWord header and the TimeStamp
            // header, and each retry takes a fresh one.
            string sTimeStamp = GetTimeStamp();

            byte[] bFileName = new byte[gsFile.fileDestination.Length];
            bFileName = Encoding.UTF8.GetBytes(gsFile.fileDestination);
            // The destination path is sent as Base64 of its UTF-8 bytes, so characters outside
            // ASCII survive in an HTTP header.
            string fileName = Convert.ToBase64String(bFileName);

            System.Diagnostics.Debug.Print("\n\n\n\n\n###########################\n****   Using Windows' Code of oUploadCompressedStream (HttpWebRequest) to : {0}\n###########################\n\n\n\n", uri);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.KeepAlive = true;
            request.Accept = "*/*";
            request.UserAgent = _userAgent;
            request.Timeout = GetRequestTimeout((int)chunkSize);
            request.KeepAlive = true;
            request.AllowWriteStreamBuffering = true;

            request.Headers.Add("Email", userName);
            // The passWord header carries SH1 of the user name, the password and this attempt's
            // timestamp, not the password itself.
            request.Headers.Add("passWord", SH1(userName, password, sTimeStamp));
            request.Headers.Add("machineName", machineName);
            request.Headers.Add("MachineGUID", GUID);


            request.Headers.Add("CheckDeletedStatus", "True");

            request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
            request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());
            request.Headers.Add("Exif", gsFile.exifDataAsXML);
            request.Headers.Add("fileCost", gsFile.fileCost.ToString());
            request.Headers.Add("fileGUID", sFileGUID);

            // FailedES tells the server whether FailedElasticDB holds this file as failed. The
            // lookup is keyed by a hash of the destination path and the file hash, and the answer
            // is sent as "1" or "0".
            ulong reqhash = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
            bool failedES = FailedElasticDB.Instance().IsFileFailed(reqhash);
            _logger.LogToFile("*oUploadCompressedStream* Is Failed Elastic: " + failedES.ToString());
            request.Headers.Add("FailedES", failedES ? "1" : "0");


            // The Action header is chosen in order. A Dalvonia data archive uses PutData, adding
            // MachineKey only when the key is non-empty and not "0". Any other file uses
            // PutCSEFile, with the CSE GUID and encrypted password, when CESEnabled is set, and
            // PutChunkedFile when it is not. cseFile is read for archives too but only matters for
            // other files.
            bool cseFile = Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
            if (gsFile.isDalvoniaDataArchive)
            {
                request.Headers.Add("Action", "PutData");

                if (!String.IsNullOrEmpty(gsFile.machineKey) && gsFile.machineKey != "0")
                {
                    request.Headers.Add("MachineKey", gsFile.machineKey);
                }
            }
            else
            {
                if (cseFile)
                {
                    request.Headers.Add("Action", "PutCSEFile");
                    request.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
                    request.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
                }
                else
                {
                    request.Headers.Add("Action", "PutChunkedFile");
                }
            }

            request.Headers.Add("TimeStamp", sTimeStamp);
            request.Headers.Add("fileSize", gsFile.fileSize.ToString());
            request.Headers.Add("fileName", fileName);
            request.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
            request.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
            request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
            // chunkOffset is the chunk's byte position in the file, counting every earlier chunk
            // as exactly chunkSize bytes. For example, chunk 3 with a 1,048,576-byte chunkSize
            // starts at 3,145,728.
            request.Headers.Add("chunkOffset", (nChunkNumber * chunkSize).ToString());
            request.Headers.Add("isLast", bIsLastChunck.ToString());

            
            // With the intelligent/OCR setting off, the OCR bit is cleared on gsFile itself. The
            // change therefore stays on the caller's object as well as going out in the FileFlags
            // header below.
            if (!Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
            {
                gsFile.nFileFlags &= ~(uint)ocrFlag; // sets the FileFlags without the OCR value
            }

            request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());


            // OCRLanguage and OCRPageCount are sent only when the setting is on and the file's
            // flags carry the OCR bit; the step above leaves the flags untouched in that case.
            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
            {
                if ((gsFile.nFileFlags & ocrFlag) == ocrFlag)
                {
                    request.Headers.Add("OCRLanguage", ((int)gsFile.OCRLanguage).ToString());
                    request.Headers.Add("OCRPageCount", gsFile.OCRPageCount.ToString());
                }
            }


            request.Headers.Add("DriveType", ((int)gsFile.DriveType).ToString());
            
            request.Headers.Add("FileHash", gsFile.fileHash.ToString());
            request.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());

            request.Headers.Add("isAbort", "False");
            request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");

            request.Headers.Add("ChunkSize", chunkSize.ToString());
            request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
            request.Headers.Add("UserID", sUserID);
            request.Headers.Add("MachineID", sMachineID);
            _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate: " + gsFile.lModificationDate.ToString(),
                 LogActionStatus.Normal, LogActionType.Exception);
            _logger.LogToFile("     XspManager UploadChunks   ------------ ChunkSize: " + chunkSize);
            request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());
            request.Headers.Add("CreationDate", gsFile.lCreationDate.ToString());
            // ContentLength is the whole chunk, so the writing loop below must put exactly
            // oMemoryStream.Length bytes on the request stream.
            request.ContentLength = oMemoryStream.Length;
            //Byte Array to read from the memory stream
            byte[] buffer = new byte[bufferSize];
            //Number of bytes read from memory stream
            int bytesRead = 0;
            //Total size of compressed chunk
            int compressedChunkSize = 0;
            //size of buffer
            int expectedBufferSize = (int)(oMemoryStream.Length);
            long nTotalFileSize = lTotalFileSize;
            //overall file offset
            long overallFileOffset = nChunkNumber * chunkSize;

            long offset = 0;

            // The first read happens before the request stream is opened. A chunk smaller than the
            // buffer is read at once and expectedBufferSize stays at the chunk length. Otherwise
            // the buffer is filled and expectedBufferSize becomes the buffer length for every
            // later read. For example, a 20,000-byte chunk with a 65,536-byte buffer is read in
            // one go.
            if (expectedBufferSize < buffer.Length)
            {
                bytesRead = oMemoryStream.Read(buffer, 0, expectedBufferSize);
            }
            else
            {
                bytesRead = oMemoryStream.Read(buffer, 0, buffer.Length);
                expectedBufferSize = buffer.Length;
            }

            long totalToBeSent = oMemoryStream.Length;

            // The default DateTime is the earliest possible time, so the first pass through the
            // loop reports progress.
            DateTime lastProgressTime = new DateTime();

            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.Success, LogActionType.WriteNetStreamStart);
            //tries to get a writing stream
            Stream requestStream = null;
            try
            {
                requestStream = request.GetRequestStream();

                _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.Success, LogActionType.WriteNetStreamStart);

                _logger.LogToFile("     XspManager UploadChunks BEGIN  WRITING ON NETWORK STREAM .....  ", LogActionStatus.Success, LogActionType.WriteNetStreamStart);
                int dwBytesWritten = 0;
                // Each pass writes the bytes read on the pass before, subtracts them from
                // totalToBeSent and reads the next piece, so reading stays one step ahead of
                // writing. The loop ends when the count reaches 0, and a zero-length chunk sends
                // no body.
                while (totalToBeSent != 0)
                {

                    // Write segment of the file to the network stream
                    requestStream.Write(buffer, 0, bytesRead);

                    // Adjust count and transfer size
                    compressedChunkSize = compressedChunkSize + bytesRead;
                    totalToBeSent = totalToBeSent - bytesRead;

                    // Read next buffer
                    try
                    {
                        bytesRead = oMemoryStream.Read(buffer, 0, expectedBufferSize);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("     XspManager UploadChunks Exception while reading from memory stream ****** :" + ex.Message, ex);
                    }

                    // offset is the position reached in the whole file. For example, chunk 2 of
                    // 1,048,576-byte chunks after 65,536 bytes gives 2,162,688, which goes to the
                    // progress callback with the total file size.
                    offset = overallFileOffset + compressedChunkSize;
                    dwBytesWritten += bytesRead;

                    // display progress
                    if (DateTime.Now - lastProgressTime > new TimeSpan(0, 0, 0, 0, 250) || totalToBeSent == 0)
                    {
                        // Progress is raised asynchronously at most every 250 ms, plus once when
                        // the count of bytes to send reaches 0. dwBytesWritten holds the bytes
                        // counted since the previous report and is cleared after each report.
                        UploadProgressInner.BeginInvoke(gsFile.fileSource, offset, nTotalFileSize, 1, dwBytesWritten, false, null, null);

                        lastProgressTime = DateTime.Now;

                        //reset
                        dwBytesWritten = 0;
                    }

                    ThrottleInner();

                    // The abort flag is checked after every write. The stream is closed and the
                    // request aborted, and _bPause picks the code: OPERATION_CANCLED for a cancel,
                    // REMOTE_DEVICE_ABORTED_REQUEST_ACTIVITY for a pause.
                    if (_abortSignal)
                    {
                        _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Success, LogActionType.WriteNetStreamStart);
                        if (oMemoryStream != null)
                            oMemoryStream.Close();

                        if (request != null)
                        {
                            request.Abort();
                        }

                        if (!_bPause)
                        {

                            return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_OPERATION_CANCLED, LanreNor.DalvoniaErrorCodes.XTPCE_OPERATION_CANCLED.ToString(), gsFile);
                        }
                        else
                        {
                            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Failure, LogActionType.Exception);
                            return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_REMOTE_DEVICE_ABORTED_REQUEST_ACTIVITY, LanreNor.DalvoniaErrorCodes.XTPCE_REMOTE_DEVICE_ABORTED_REQUEST_ACTIVITY.ToString(), gsFile);
                        }
                    }
                    
                    // The retries below pass sslChange as true when an earlier failure switched
                    // the address to https. A write that succeeds on such an attempt records the
                    // forced-SSL marker through Settings, and the call repeats on each later pass.
                    if (sslChange) {
                        Settings.GetInstance().CreateForcedSSLMarker();

                    }
                   
                    }

            }
            catch (IOException ioex)
            {
                System.Diagnostics.Debug.Print("--- Exception : IOException in oUploadCompressedStream : \n{0}\nInner:\n{1}", ioex,
                    (ioex.InnerException == null ? "NULL" : ioex.InnerException.ToString()));
                if (request != null)
                {
                    request.Abort();
                }

                // A write failure is retried after 5 seconds while tries is at most
                // _maxNumberToTry. No sslChange is passed, so the retry runs with it false, and
                // the same oMemoryStream is reused and rewound at the top of the call.
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks IOException 2 -- Number of Tries: " + tries, ioex);
                    Thread.Sleep(5 * 1000);
                    gsFile.offset = nChunkNumber;
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize,
                        bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkNumber, sFileGUID, bIsLastChunck, lTotalFileSize);
                }
                else
                {
                    if (oMemoryStream != null)
                        oMemoryStream.Close();


                    if (request != null)
                    {
                        request.Abort();
                    }
                    // Once tries run out the stream is closed, the error callback is raised and
                    // XTPCE_NETWORKERROR goes back to the caller.
                    ErrorOccurredInner.Invoke(LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR, ioex.Message);
                    return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR, LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR.ToString(), gsFile);
                }
            }
            catch (WebException webex)
            {
                System.Diagnostics.Debug.Print("--- Exception : WebException in oUploadCompressedStream : \n{0}\nInner:\n{1}", webex,
                    (webex.InnerException == null ? "NULL" : webex.InnerException.ToString()));
                if (request != null)
                {
                    request.Abort();
                }

                bool sslFlag = false;
                _logger.LogException("Exception Status: " + webex.Status);
                // A timeout, closed connection or failed keep-alive on a plain http address
                // switches the address to https and sets sslFlag. The retry then starts from an
                // https address, so this switch happens at most once in a chain of retries.
                if (webex.Status == WebExceptionStatus.Timeout || webex.Status == WebExceptionStatus.ConnectionClosed || webex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        uri = new Uri(serverName);
                        sslFlag = true;
                    }
                }
                // sslFlag lets the retry through even when tries has passed _maxNumberToTry, so
                // the https attempt is made. sslFlag is also passed as sslChange, so that attempt
                // records the forced-SSL marker if its writes succeed.
                if (tries <= _maxNumberToTry || sslFlag)
                {
                    _logger.LogException("     XspManager UploadChunks WebException 3 -- Number of Tries: " + tries, webex);
                    Thread.Sleep(5 * 1000);
                    gsFile.offset = nChunkNumber;
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize,
                        bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkNumber, sFileGUID, bIsLastChunck, lTotalFileSize, sslFlag);
                }
                else
                {
                    if (oMemoryStream != null)
                        oMemoryStream.Close();


                    if (request != null)
                    {
                        request.Abort();
                    }
                    ErrorOccurredInner.Invoke(LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR, webex.Message);
                    return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR, LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR.ToString(), gsFile);
                }
            }
            catch (Exception ex)
            {
                // Any other exception here is only printed. Control goes on to the abort check and
                // then to reading the response.
                System.Diagnostics.Debug.Print("--- Exception : General in oUploadCompressedStream : \n{0}\nInner:\n{1}", ex,
                    (ex.InnerException == null ? "NULL" : ex.InnerException.ToString()));
            }


            _logger.LogToFile("     XspManager UploadChunks END WRITING ON NETWORK STREAM .....  ", LogActionStatus.Success, LogActionType.WriteNetStreamStart);
            // The abort flag is read again after the writing phase and gives the same cancel or
            // pause result as inside the loop.
            if (_abortSignal)
            {

                _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Success, LogActionType.WriteNetStreamStart);
                if (oMemoryStream != null)
                    oMemoryStream.Close();

                if (request != null)
                {
                    request.Abort();
                }

                if (!_bPause)
                {

                    return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_OPERATION_CANCLED, LanreNor.DalvoniaErrorCodes.XTPCE_OPERATION_CANCLED.ToString(), gsFile);
                }
                else
                {
                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Failure, LogActionType.Exception);
                    return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_REMOTE_DEVICE_ABORTED_REQUEST_ACTIVITY, LanreNor.DalvoniaErrorCodes.XTPCE_REMOTE_DEVICE_ABORTED_REQUEST_ACTIVITY.ToString(), gsFile);
                }
            }
            else
            {
                string errorCode = string.Empty;
                string errorMessage = string.Empty;
                string correctOffset = string.Empty;
                string TimeDifference = string.Empty;
                // oChunkStream keeps a reference to the chunk after the finally block closes and
                // clears oMemoryStream, so the timestamp retry below can still copy its bytes.
                // MemoryStream.ToArray works on a closed stream.
                MemoryStream oChunkStream = oMemoryStream;
                try
                {
                    _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + nChunkNumber, LogActionStatus.Success, LogActionType.WriteNetStreamStart);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        _logger.LogToFile("     XspManager UploadChunks GetResponse END " + nChunkNumber, LogActionStatus.Success, LogActionType.WriteNetStreamStart);

                        WebHeaderCollection headers = response.Headers;
                        LogHeaders(headers);
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            using (StreamReader stream = new StreamReader(responseStream, Encoding.UTF8))
                            {

                                // The body is read in full and printed for debugging; the outcome
                                // of the chunk is taken from the headers.
                                var bodyString = stream.ReadToEnd();
                                stream.Close();
                                String[] delimiters = new String[] { "\r\n\r\n" };
                                String[] fields = null;
                                fields = bodyString.Split(delimiters, StringSplitOptions.None);

                                System.Diagnostics.Debug.Print("oUploadCompressed GetResponse: Returned Body : \n {0}\n\n", bodyString);

                                //ErrorCodes Flags
                                try
                                {
                                    // A UserFlags header is parsed as an int and passed to
                                    // UserFlagsEventInner asynchronously. A value that does not
                                    // parse, or any other failure here, is swallowed by the empty
                                    // catch and does not change the upload result.
                                    if (headers["UserFlags"] != null)
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + headers["UserFlags"], LogActionStatus.Success, LogActionType.ParsingResponse);

                                        UserFlagsEventInner.BeginInvoke(int.Parse(headers["UserFlags"]), null, null);
                                    }
                                    else
                                        _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.Success, LogActionType.ParsingResponse);
                                }
                                catch { }
                                // ErrorCode Parsing
                                if (bIsLastChunck)
                                {
                                    // Machine info is parsed from the headers only after the last
                                    // chunk. A parse failure is logged, and the chunk's result
                                    // still comes from errorCode.
                                    try
                                    {
                                        ParseMachineInfo(headers);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.Success, LogActionType.ParsingResponse);
                                    }
                                }
                                // Every reply must carry errorCode. errorMessage, correctOffset
                                // and TimeDifference are copied along with it, and TimeDifference
                                // feeds FixTimeStamp below.
                                if (headers["errorCode"] != null)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + headers["errorCode"], LogActionStatus.Success, LogActionType.ParsingResponse);

                                    errorCode = headers["errorCode"];
                                    errorMessage = headers["errorMessage"];

                                    if (headers["correctOffset"] != null)
                                    {
                                        correctOffset = headers["correctOffset"];
                                    }

                                    if (headers["TimeDifference"] != null)
                                    {
                                        TimeDifference = headers["TimeDifference"];
                                    }
                                }
                                else
                                {
                                    // A reply without errorCode ends the chunk with
                                    // ZEC_MISSING_XSP_ERRORCODE and the error callback, with no
                                    // retry.
                                    _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.Success, LogActionType.ParsingResponse);
                                    if (oMemoryStream != null)
                                        oMemoryStream.Close();


                                    ErrorOccurredInner.Invoke(LanreNor.DalvoniaErrorCodes.ZEC_MISSING_XSP_ERRORCODE, "Missing ErrorCode From XSP Server.");
                                    return new ErrorInfo(LanreNor.DalvoniaErrorCodes.ZEC_MISSING_XSP_ERRORCODE, LanreNor.DalvoniaErrorCodes.ZEC_MISSING_XSP_ERRORCODE.ToString(), gsFile);
                                }
                            }


                            responseStream.Close();
                        }
                        response.Close();
                    }
                    // Reaching this point means the response arrived, so an attempt that was
                    // switched to https records the forced-SSL marker here as well.
                    if (sslChange) {
                        Settings.GetInstance().CreateForcedSSLMarker();
                    }
                }
                catch (WebException ex)
                {
                    System.Diagnostics.Debug.Print("--- Exception : WebException in oUploadCompressedStream (GetResponse): \n{0}\nInner:\n{1}", ex,
                    (ex.InnerException == null ? "NULL" : ex.InnerException.ToString()));
                    try
                    {
                        if (request != null)
                        {
                            request.Abort();
                        }
                    }
                    catch { }
                    bool sslFlag = false;
                    _logger.LogException("Exception Status: " + ex.Status);
                    if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure)
                    {
                        if (serverName.StartsWith("http://"))
                        {
                            serverName = serverName.Replace("http://", "https://");
                            uri = new Uri(serverName);
                            sslFlag = true;
                        }
                    }
                    _logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.Success, LogActionType.ParsingResponse);
                    // A failure while waiting for the response retries only while tries is at most
                    // _maxNumberToTry. Unlike in the writing phase, a switch to https does not
                    // extend the limit, though sslFlag is still passed on.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager UploadChunks WebException 4 -- Number of Tries: " + tries, ex);
                        Thread.Sleep(5 * 1000);
                        gsFile.offset = nChunkNumber * chunkSize;
                        return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize,
                        bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkNumber, sFileGUID, bIsLastChunck, lTotalFileSize, sslFlag);
                    }
                    else
                    {
                        if (oMemoryStream != null)
                            oMemoryStream.Close();


                        if (request != null)
                        {
                            request.Abort();
                        }
                        ErrorOccurredInner.Invoke(LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR, ex.Message);
                        return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR, LanreNor.DalvoniaErrorCodes.XTPCE_NETWORKERROR.ToString(), gsFile);
                    }

                }
                catch (IOException ex)
                {
                    System.Diagnostics.Debug.Print("--- Exception : IOException in oUploadCompressedStream (GetResponse): \n{0}\nInner:\n{1}", ex,
                    (ex.InnerException == null ? "NULL" : ex.InnerException.ToString()));
                    // An IOException while reading the response is reported as a corrupted local
                    // file through UploadCompleteInner with false, and it is not retried.
                    oMemoryStream.Close();
                    _logger.LogToFile("     XspManager UploadChunks IOException " + ex.Message, LogActionStatus.Success, LogActionType.ParsingResponse);
                    UploadCompleteInner.Invoke(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.XTPCE_ERRORMESSAGE1);
                    return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_CORRUPTED_LOCALFILE, LanreNor.DalvoniaErrorCodes.XTPCE_CORRUPTED_LOCALFILE.ToString(), gsFile);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.Print("--- Exception : General in oUploadCompressedStream (GetResponse): \n{0}\nInner:\n{1}", ex,
                    (ex.InnerException == null ? "NULL" : ex.InnerException.ToString()));
                    oMemoryStream.Close();
                    if (request != null)
                    {
                        request.Abort();
                    }
                    _logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.Success, LogActionType.ParsingResponse);
                    // Other failures retry with a new MemoryStream built from the chunk's bytes,
                    // because the original was closed just above and ToArray still returns its
                    // contents after Close. Once tries run out the result is
                    // XTPCE_CLOUDACCESSERROR.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager UploadChunks Exception Number of Tries: " + tries, ex);
                        Thread.Sleep(5 * 1000);
                        try
                        {
                            if (oMemoryStream != null)
                                oMemoryStream.Close();
                        }
                        catch (Exception) { }
                        try
                        {
                            if (request != null)
                            {
                                request.Abort();
                            }
                        }
                        catch { }
                        gsFile.offset = nChunkNumber * chunkSize;
                        return oUploadCompressedStream(new MemoryStream(oMemoryStream.ToArray()), new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize,
                        bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkNumber, sFileGUID, bIsLastChunck, lTotalFileSize);
                    }
                    else
                    {
                        ErrorOccurredInner.Invoke(LanreNor.DalvoniaErrorCodes.XTPCE_CLOUDACCESSERROR, ex.Message);
                        return new ErrorInfo(LanreNor.DalvoniaErrorCodes.XTPCE_CLOUDACCESSERROR, LanreNor.DalvoniaErrorCodes.XTPCE_CLOUDACCESSERROR.ToString(), gsFile);
                    }
                }
                finally
                {
                    // This block runs on every path out of the response phase, including returns
                    // and recursive retries, which have already finished by then. It closes and
                    // clears the stream, aborts the request, which by then has been answered or
                    // has failed, and forces a garbage collection.
                    if (oMemoryStream != null)
                    {
                        oMemoryStream.Close();
                        oMemoryStream = null;
                    }

                    if (buffer != null)
                        buffer = null;

                    if (request != null)
                    {
                        request.Abort();
                    }       

                    GC.Collect();
                }

                // An empty errorCode converts to 0. The server code is read as a DalvoniaErrorCodes
                // value.
                LanreNor.DalvoniaErrorCodes eResponseCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(errorCode);

                // When the server rejects the timestamp, the local clock offset is fixed from
                // TimeDifference and the chunk is sent again, while tries are left; the caller gets
                // the resend's result.
                if (eResponseCode == LanreNor.DalvoniaErrorCodes.XTPCE_TIME_MODIFIED_S && tries <= _maxNumberToTry)
                {
                    _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + TimeDifference, LogActionStatus.Success, LogActionType.ParsingResponse);
                    FixTimeStamp(TimeDifference, _TempFolder);
                    gsFile.offset = nChunkNumber * chunkSize;
                   return oUploadCompressedStream(new MemoryStream(oChunkStream.ToArray()), new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize,
                        bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkNumber, sFileGUID, bIsLastChunck, lTotalFileSize);
                }
                else
                return new ErrorInfo(eResponseCode, errorMessage, gsFile);
            }
            }
        #endregion
    }
}
