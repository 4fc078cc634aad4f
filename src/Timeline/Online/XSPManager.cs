/*
 * Uploads one file to a server in chunks, one HTTP POST per chunk, each carrying headers that
 * describe the account, the file and the chunk's byte position. SendChunkes may first switch the
 * URL to https, then either passes compressed non-archive files to UploadCompressdOntheFlyChunkes
 * or opens the file itself and loops from the chunk that holds gsFile.offset. Each chunk is
 * written in bufferSize pieces, with throttled progress events and abort checks between pieces,
 * and the response's errorCode header decides whether to go on, retry or stop. A retry is a
 * recursive call with tries + 1 that reads the resume point from gsFile.offset, so gsFile is state
 * shared between attempts. The outcome is reported through UploadCompleteInner or
 * ErrorOccurredInner.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using JalteTra;

using LanreNor;
using OnlineHandlerBase;
using System.Diagnostics;
using Timeline.Online.Classes;

// *
// * Encapsulates operations with XSP.
// 
namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        #region Pseudo_Properties

        /// <summary>
        /// Sends the file described by gsFile, starting at the chunk that contains gsFile.offset.
        /// tries counts attempts and is compared with _maxNumberToTry before any retry. sslChange
        /// is true only when the previous attempt rewrote http to https after a timeout or dropped
        /// connection; in that case a response that arrives leads to CreateForcedSSLMarker. When a
        /// retry is started, this call returns right after the recursive call, so the new call does
        /// all the remaining work.
        /// </summary>
        private void SendChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, int tries, string sMachineID, string sUserID, bool sslChange = false)
        {
            // Debug.Print is compiled only into DEBUG builds. The stack trace lets a log show how
            // deeply retries have recursed.
            Debug.Print("XSPManager::SendChunkes ==> for File source {0} \nFileDestination: {1}\nFileName: {2}\nFileHash: {3}\nStackTrace :\n{4} ",
                gsFile.fileSource, gsFile.fileDestination, gsFile.FileName, gsFile.fileHash, Environment.StackTrace);

            if (serverName.StartsWith("http://") && Dalvonia.Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
            }
            // Any non-zero result of masking nFileFlags with UsingZipFlag counts as true, so files
            // compressed on the fly go down the other upload path.
            bool OTFCompress = Convert.ToBoolean(gsFile.nFileFlags & UsingZipFlag);
            // Archives never take the compressed path, even when their flag bit is set. Every
            // other file with the bit set is sent through UploadCompressdOntheFlyChunkes, and
            // everything below applies only to the direct path.
            if (!gsFile.isDalvoniaDataArchive && OTFCompress)
                UploadCompressdOntheFlyChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID);
            else
            {
                // This line prints sBackupFileSource before the next line may replace it, so for a
                // thumbnail the value shown is not the file that gets read.
                System.Console.WriteLine("\n\n*SendChunks of the current file {0} not OTF...\n\n", gsFile.sBackupFileSource);
                // A thumbnail is read from fileSource. Any other file is read from
                // sBackupFileSource, and that field is only assigned to itself here.
                gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;
                _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.ActionBegin);
                _logger.LogToFile("     XspManager UploadChunks URI: " + serverName, LogActionStatus.MiddleResult_Success);
                _logger.LogToFile("     XspManager UploadChunks fileName : " + gsFile.sBackupFileSource, LogActionStatus.MiddleResult_Success);
                try
                {
                    // FileShare.None makes the open fail if another handle already holds the file
                    // in a conflicting way. That failure, like a missing file
                    // (FileNotFoundException derives from IOException), reaches the outer
                    // IOException handler and is reported as ERR_UPLOAD_FAILED. SequentialScan and
                    // a chunkSize buffer match the forward reads made chunk by chunk.
                    using (FileStream fileStream = new FileStream(gsFile.sBackupFileSource, FileMode.Open, FileAccess.Read,
                        FileShare.None, chunkSize, FileOptions.SequentialScan))
                    {
                        // Becomes true once the byte count reaches the full file length during the
                        // last chunk. It is read only when an abort is found after a chunk, to
                        // decide whether that abort still counts as success.
                        bool uploadResult = false;
                        // chunksCount is the number of chunks, rounded up. Example: a
                        // 10,500-byte file with chunkSize 4,096 gives ceil(2.56) = 3 chunks.
                        long chunksCount = (long)Math.Ceiling((double)fileStream.Length / (double)chunkSize);
                        // Seeded from the resume offset, but overwritten with the chunk's own
                        // position before each read.
                        long chunkOffset = gsFile.offset;
                        // Integer division rounds the resume offset down to a chunk boundary.
                        // Example: offset 9,000 with chunkSize 4,096 gives chunk 2, so the upload
                        // restarts at byte 8,192, and a chunk only partly sent is sent again
                        // whole.
                        long firstChunkNumber = (gsFile.offset / chunkSize);
                        // After each accepted chunk this holds the bytes that remain beyond it,
                        // and it decides whether the next chunk is the last.
                        long nextChunkSize = 0;
                        int n;
                        bool bLastChunk = false;
                        // Number of bytes to read for the current chunk. It starts at a full chunk
                        // and shrinks only for the final, shorter chunk.
                        int nRead = chunkSize; // read chunk
                        // Holds the whole file length, not one chunk's length. It is the total
                        // passed to progress events and the target that sets uploadResult.
                        long chunkLength = fileStream.Length;
                        // Bytes before the resume chunk already count as uploaded, so progress
                        // after a resume does not start from zero. With offset 9,000 and chunkSize
                        // 4,096 this is 8,192.
                        long uploadLength = (gsFile.offset / chunkSize) * chunkSize;
                        long nuploaded = 0;
                        // A malformed serverName throws UriFormatException here, which is not a
                        // WebException or IOException and so goes to the last outer handler.
                        Uri uri = new Uri(serverName);
                        _logger.LogToFile("     XspManager UploadChunks Number of Chunks: " + chunksCount, LogActionStatus.MiddleResult_Success);
                        _logger.LogToFile("Chunk Size: " + chunkSize);
                        // Only the file-name part of fileSource is kept, and it is sent as the
                        // fileGUID header.
                        string fileID = Path.GetFileName(gsFile.fileSource);
                        int currentChunkNumber = (int)firstChunkNumber; 
                        // The second condition lets an empty file make exactly one pass.
                        // chunksCount is 0, but the first branch below marks the empty body as the
                        // last chunk, which ends the loop after one POST with a zero-length body.
                        for (; currentChunkNumber < chunksCount || (fileStream.Length == 0 && !bLastChunk); currentChunkNumber++)
                        {
                            _logger.LogToFile("     XspManager UploadChunks First line in the loop ----------------------------------------------------------------------", LogActionStatus.ActionBegin);
                            _logger.LogToFile("     XspManager UploadChunks Chunk Number (0,1,2...): " + currentChunkNumber.ToString(), LogActionStatus.MiddleResult_Success);
                            // A fresh timestamp is taken for each chunk. The same value feeds the
                            // SH1 password hash and the TimeStamp header, so both must come from
                            // this one call.
                            string sTimeStamp = GetTimeStamp();
                            // Each chunk gets its own request object; connection reuse is left to
                            // KeepAlive.
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                            request.Method = "POST";
                            request.ContentType = "application/octet-stream";
                            request.KeepAlive = true;
                            request.Accept = "*/*";
                            request.UserAgent = _userAgent;
                            byte[] b;
                            // The whole file fits in one chunk. Example: a 3,000-byte file with
                            // chunkSize 4,096 reads all 3,000 bytes in chunk 0, marked last.
                            if (nRead >= fileStream.Length)
                            {
                                b = new byte[fileStream.Length];
                                nRead = (int)fileStream.Length;
                                bLastChunk = true;
                            }
                            else if (((long)currentChunkNumber * chunkSize + nRead) >= fileStream.Length)
                            {
                                bLastChunk = true;
                                nRead = (int)((fileStream.Length - (long)currentChunkNumber * chunkSize));
                                b = new byte[nRead];
                                _logger.LogToFile("     XspManager UploadChunks / Sending LAST chunk", LogActionStatus.MiddleResult_Success);
                            }
                            // The buffer is sized to nRead on every path. For a middle chunk,
                            // neither branch above assigned b, so this line is where it gets a
                            // full chunkSize.
                            b = new byte[nRead];
                            // chunkOffset is the byte position of this chunk. The same value is
                            // sent as the chunkOffset header, so the server gets the position, not
                            // the index.
                            chunkOffset = (long)currentChunkNumber * (long)chunkSize;
                            // Seeking to the computed position makes each pass, and each resumed
                            // call, read exactly its chunk, whatever the stream position was
                            // before.
                            fileStream.Seek(chunkOffset, SeekOrigin.Begin);
                            n = fileStream.Read(b, 0, nRead);
                            byte[] bFileName = new byte[gsFile.fileDestination.Length];
                            // The destination path is sent as UTF-8 bytes in Base64, so the header
                            // holds only ASCII characters even for non-ASCII names. Example:
                            // "a.txt" becomes "YS50eHQ=".
                            bFileName = Encoding.UTF8.GetBytes(gsFile.fileDestination);
                            string Base64Input = Convert.ToBase64String(bFileName);
                            _logger.LogToFile("     XspManager UploadChunks fileCompressedSize: " + gsFile.fileCompressedSize, LogActionStatus.MiddleResult_Success);
                            _logger.LogToFile("     XspManager UploadChunks fileUnCompressedSize: " + gsFile.fileUnCompressedSize, LogActionStatus.MiddleResult_Success);
                            try
                            {
                                // The timeout comes from GetRequestTimeout with chunkSize as
                                // input, so it can scale with how much each request carries.
                                request.Timeout = GetRequestTimeout(chunkSize);
                                request.KeepAlive = true;
                                // With write buffering off, the body goes straight onto the
                                // connection. That requires ContentLength to be set before
                                // GetRequestStream is called, which is done at the end of this
                                // header block.
                                request.AllowWriteStreamBuffering = false;

                                request.Headers.Add("Email", userName);
                                // The passWord header carries the SH1 value computed from the user
                                // name, the password and this chunk's timestamp, not the plain
                                // password.
                                request.Headers.Add("passWord", SH1(userName, password, sTimeStamp));
                                request.Headers.Add("machineName", machineName);
                                request.Headers.Add("MachineGUID", GUID);
                                request.Headers.Add("CheckDeletedStatus", "True");
                                request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
                                request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());
                                request.Headers.Add("Exif", gsFile.exifDataAsXML);
                                request.Headers.Add("fileCost", gsFile.fileCost.ToString());
                                request.Headers.Add("fileGUID", fileID.ToString());
                                //ES
                                ulong nUniqueHash = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                                bool isFailedES = FailedElasticDB.Instance().IsFileFailed(nUniqueHash);
                                _logger.LogToFile("*SendChunks* Is Failed Elastic: " + isFailedES);
                                request.Headers.Add("FailedES", isFailedES ? "1" : "0");
                                // The CES setting matters only for ordinary files. There it
                                // switches the Action from PutChunkedFile to PutCSEFile and adds
                                // the CSE GUID and encrypted-password headers.
                                bool isCESEnabled = Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                                Debug.Print("SendChunks --> Source {0} , isDalvoniaDataArchive ? {1} , archiveType : {2}", gsFile.fileSource, gsFile.isDalvoniaDataArchive, gsFile.archiveType);
                                // An archive gets its Action from archiveType. Backup sends
                                // PutData, with MachineKey only when the key is non-empty and not
                                // "0". Logs sends SendLogs with the file name and empty comments.
                                // Any other archive type gets no Action header at all.
                                if (gsFile.isDalvoniaDataArchive)
                                {
                                    if (gsFile.archiveType == Platforms.UploadArchiveType.Backup)
                                    {
                                        request.Headers.Add("Action", "PutData");
                                        if (!String.IsNullOrEmpty(gsFile.machineKey) && gsFile.machineKey != "0")
                                        {
                                            request.Headers.Add("MachineKey", gsFile.machineKey);
                                        }
                                    }
                                    else if (gsFile.archiveType == Platforms.UploadArchiveType.Logs)
                                    {
                                        request.Headers.Add("Action", "SendLogs");
                                        request.Headers.Add("Name", gsFile.FileName);
                                        request.Headers.Add("Comments", "");
                                    }
                                }
                                else
                                {
                                    if (isCESEnabled)
                                    {
                                        request.Headers.Add("Action", "PutCSEFile");
                                        request.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
                                        request.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
                                    }
                                    else
                                    {
                                        request.Headers.Add("Action", "PutChunkedFile");
                                    }
                                    request.Headers.Add("Exif", gsFile.exifDataAsXML);
                                }
                                request.Headers.Add("TimeStamp", sTimeStamp);
                                // fileSize is the length of the whole file, sent unchanged with
                                // every chunk. The per-chunk amount is given by ContentLength.
                                request.Headers.Add("fileSize", fileStream.Length.ToString());
                                request.Headers.Add("fileName", Base64Input);
                                request.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
                                request.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
                                request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
                                // chunkOffset is the byte position, for example 8,192 for chunk 2
                                // at 4,096 bytes per chunk. isLast is the bool's text, "True" or
                                // "False".
                                request.Headers.Add("chunkOffset", chunkOffset.ToString());
                                request.Headers.Add("isLast", bLastChunk.ToString());
                                // When the OCR setting is off, the OCR bit is cleared in gsFile
                                // itself, not in a copy. The change therefore holds for later
                                // chunks and for retries, which receive the same gsFile.
                                if (!Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                                    gsFile.nFileFlags &= ~ocrFlag;
                                request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
                                // The OCR language and page count are sent only when both the
                                // setting and the file's OCR flag are on, and the flag can only
                                // still be set here if the setting is on.
                                if (Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                                {
                                    if ((gsFile.nFileFlags & ocrFlag) == ocrFlag)
                                    {
                                        request.Headers.Add("OCRLanguage", ((int)(gsFile.OCRLanguage)).ToString());
                                        request.Headers.Add("OCRPageCount", gsFile.OCRPageCount.ToString());
                                    }
                                }
                                // The enum is cast to int so the header carries its numeric value,
                                // not its name.
                                request.Headers.Add("DriveType", ((int)(gsFile.DriveType)).ToString());
                                request.Headers.Add("FileHash", gsFile.fileHash.ToString());
                                request.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());
                                request.Headers.Add("isAbort", "False");
                                request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");
                                request.Headers.Add("ChunkSize", chunkSize.ToString());
                                request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
                                request.Headers.Add("UserID", sUserID);
                                request.Headers.Add("MachineID", sMachineID);
                                _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate " + gsFile.lModificationDate.ToString(), LogActionStatus.ActionBegin);
                                request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());
                                request.Headers.Add("CreationDate", gsFile.lCreationDate.ToString());
                                // ContentLength must equal the total bytes written to the request
                                // stream, which is all of b. For the empty-file pass this is 0.
                                request.ContentLength = b.Length;
                            }
                            catch (Exception ex)
                            {
                                if (fileStream != null)
                                    fileStream.Close();
                                _logger.LogException("     XspManager UploadChunks Filling headers Exception  " + ex.Message, ex);
                                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ERR_UPLOAD_FAILED);
                                return;
                            }
                            Debug.Print("XSPManager::SendChunks --> Headers to send with request :");
                            foreach (String key in request.Headers.AllKeys)
                            {
                                // The debug dump masks the values of passWord and CSEEncPWD and
                                // prints every other header as sent.
                                Debug.Print("\t{0}: {1}", key, (key == "passWord" || key == "CSEEncPWD") ? "***" : request.Headers[key]);
                            }
                            _logger.LogToFile("     XspManager UploadChunks DONE Filling Headers", LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);
                            // These hold what the server says about this chunk. They stay empty
                            // unless the response carries the matching headers.
                            string last_responseErrorCode = string.Empty;
                            string last_responseErrorMessage = string.Empty;
                            string last_correctOffset = string.Empty;
                            string last_TimeDifference = string.Empty;
                            // The chunk is sent by reading b through this stream back into the
                            // front of b. Each later read copies the next bufferR bytes, which lie
                            // past the front, into b[0..bufferR), and those front bytes have
                            // already been written out, so every piece goes out in order.
                            Stream chunkStream = new MemoryStream(b);
                            try
                            {
                                #region send chunk
                                {
                                    int nCurrentRead = 0;
                                    int nSend = 0;
                                    int bufferR = bufferSize;

                                    // Pieces are bufferSize bytes long, or the whole chunk in one
                                    // piece if bufferSize is larger. Example: a 4,096-byte chunk
                                    // with bufferSize 1,024 goes out in four writes, and a
                                    // 2,308-byte last chunk in three writes of 1,024, 1,024 and
                                    // 260.
                                    if (bufferR < b.Length)
                                    {
                                        nCurrentRead = chunkStream.Read(b, 0, bufferR);
                                    }
                                    else
                                    {
                                        nCurrentRead = chunkStream.Read(b, 0, b.Length);
                                        bufferR = b.Length;
                                    }
                                    // Counts the bytes of the chunk not yet written, and the loop
                                    // runs until it reaches 0. A zero-length chunk skips the loop
                                    // and goes straight to reading the response.
                                    long Length = chunkStream.Length;

                                    // Starting at DateTime(0) makes the first piece always raise a
                                    // progress event.
                                    DateTime ThrottleCounterDate = new DateTime(0);

                                    _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);
                                    // Opening the request stream connects to the server. A
                                    // WebException raised here falls to the handler below that may
                                    // switch to https and retry.
                                    Stream stream = request.GetRequestStream();
                                    _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);

                                    int bytesChangeCounter = 0;


                                    while (Length > 0)
                                    {
                                        // An abort is checked before every write. The file and
                                        // request are closed, and STREAM_ABORTED is reported only
                                        // when not paused; a pause ends the call silently.
                                        if (_abortSignal == true)
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);
                                            fileStream.Close();
                                            chunkStream.Close();
                                            if (request != null)
                                            {
                                                request.Abort();
                                            }
                                            if (!_bPause)
                                                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.STREAM_ABORTED);
                                            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.ActionDone);
                                            return;
                                        }


                                        try
                                        {
                                            // Sends the current piece. With buffering off, a
                                            // dropped connection surfaces here as an IOException.
                                            stream.Write(b, 0, nCurrentRead);
                                        }
                                        catch (IOException ex)
                                        {
                                            fileStream.Close();
                                            if (request != null)
                                            {
                                                request.Abort();
                                            }

                                            // The write is retried from the start of the same
                                            // chunk after a 5-second wait, as long as tries has
                                            // not passed _maxNumberToTry. Example: if a first call
                                            // passed 1 and the limit were 3, calls with tries 1, 2
                                            // and 3 may each retry, so at most four calls run. The
                                            // retry passes sslChange false.
                                            if (tries <= _maxNumberToTry)
                                            {
                                                _logger.LogException(ex.Message);
                                                _logger.LogException("     XspManager UploadChunks IOException 1 -- Number of Tries: " + tries.ToString(), ex);
                                                Thread.Sleep(5000);
                                                if (fileStream != null)
                                                {
                                                    fileStream.Close();
                                                }
                                                if (request != null)
                                                {
                                                    request.Abort();
                                                }
                                                // Storing the chunk start in gsFile.offset is how
                                                // the recursive call knows where to resume. Example:
                                                // a failure in chunk 2 at 4,096 bytes per chunk
                                                // stores 8,192, and the new call starts at chunk 2.
                                                gsFile.offset = (long)currentChunkNumber * chunkSize;
                                                SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, false);
                                            }
                                            else
                                            {
                                                ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_IS_DOWN, ex.Message);
                                            }
                                            return;
                                        }
                                        // nSend counts the bytes of this chunk written so far,
                                        // capped by the guard at the chunk's size.
                                        if (nSend < nRead)
                                        {
                                            nSend += nCurrentRead;
                                        }
                                        // Length falls by the piece just written, before the next
                                        // piece is read into the same front part of b.
                                        Length -= nCurrentRead;
                                        try
                                        {
                                            // At the end of the chunk Read returns 0, so
                                            // nCurrentRead is 0 when Length reaches 0. A read
                                            // failure is only logged, and the loop goes on with
                                            // the previous count.
                                            nCurrentRead = chunkStream.Read(b, 0, bufferR);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogException("     XspManager UploadChunks Exception while reading from memory stream ****** :" + ex.Message, ex);
                                        }
                                        // The progress figure adds this chunk's sent bytes to
                                        // everything before it. Example: resumed at 8,192, after
                                        // one 1,024-byte piece of chunk 2 it is 9,216.
                                        nuploaded = uploadLength + nSend;

                                        // Sums the size of each piece read since the last progress
                                        // event, and is reset when an event fires.
                                        bytesChangeCounter += nCurrentRead;

                                        //fire the progress event every 250 ms
                                        if ((DateTime.Now - ThrottleCounterDate > new TimeSpan(0, 0, 0, 0, 250)) || Length == 0)
                                        {
                                            // The event also fires when Length reaches 0, so a
                                            // chunk's final count is always reported. BeginInvoke
                                            // raises it asynchronously, so the send loop does not
                                            // wait for handlers. The total passed is the file
                                            // length held in chunkLength.
                                            UploadProgressInner.BeginInvoke(gsFile.fileSource, nuploaded, chunkLength, 1, bytesChangeCounter, false, null, null);
                                            ThrottleCounterDate = DateTime.Now;

                                            bytesChangeCounter = 0;
                                        }
                                        
                                        // ThrottleInner runs once after each piece, between
                                        // writes.
                                        ThrottleInner();

                                        // Checked again after throttling so that an abort raised
                                        // during the wait stops the upload before the next write.
                                        if (_abortSignal == true)
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);
                                            fileStream.Close();
                                            chunkStream.Close();
                                            if (request != null)
                                            {
                                                request.Abort();
                                            }
                                            if (!_bPause)
                                                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.STREAM_ABORTED);
                                            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.ActionDone);
                                            return;
                                        }
                                        // Example: for a 10,500-byte file, nuploaded reaches
                                        // 10,500 only while the last chunk is being sent, and only
                                        // then does uploadResult become true.
                                        if (nuploaded == chunkLength)
                                        {
                                            uploadResult = true;
                                        }
                                    }

                                    // A final abort check before waiting for the server's reply,
                                    // so an aborted chunk is never confirmed.
                                    if (_abortSignal == true)
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);
                                        fileStream.Close();
                                        chunkStream.Close();
                                        if (request != null)
                                        {
                                            request.Abort();
                                        }
                                        if (!_bPause)
                                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.STREAM_ABORTED);
                                        _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.ActionDone);
                                        return;
                                    }

                                    chunkStream.Close();

                                    _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + currentChunkNumber, LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);
                                    // GetResponse finishes the request and waits for the reply. An
                                    // HTTP error status throws WebException, which goes to the
                                    // retry handler below.
                                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks GetResponse END " + currentChunkNumber, LogActionStatus.MiddleResult_Success, LogActionType.WriteToLog);
                                        var responseHeaders = response.Headers;
                                        LogHeaders(responseHeaders);
                                        using (Stream responseStream = response.GetResponseStream())
                                        {
                                            using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                            {
                                                string responseResult = streamReader.ReadToEnd();
                                                streamReader.Close();
                                                try
                                                {
                                                    // A UserFlags header is parsed to an int and passed
                                                    // on asynchronously. The empty catch means a value
                                                    // that fails to parse is dropped without stopping
                                                    // the upload.
                                                    if (responseHeaders["UserFlags"] != null)
                                                    {
                                                        _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + responseHeaders["UserFlags"] + "", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                                        UserFlagsEventInner.BeginInvoke(int.Parse(responseHeaders["UserFlags"]), null, null);
                                                    }
                                                    else
                                                        _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                                }
                                                catch { }
                                                // Machine information is read from the headers only
                                                // after the last chunk. A failure there is logged
                                                // and does not affect the result.
                                                if (bLastChunk)
                                                {
                                                    try
                                                    {
                                                        ParseMachineInfo(responseHeaders);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                                    }
                                                }
                                                // Each reply must carry errorCode; its value is
                                                // handled after the response is closed. Without it
                                                // the file is closed and
                                                // ERR_INTERNAL_SERVER_EXCEPTION is reported.
                                                // errorMessage, correctOffset and TimeDifference are
                                                // captured only alongside an errorCode.
                                                if (responseHeaders["errorCode"] != null)
                                                {
                                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + responseHeaders["errorCode"] + "", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                                    last_responseErrorCode = responseHeaders["errorCode"];
                                                    last_responseErrorMessage = responseHeaders["errorMessage"];
                                                    if (responseHeaders["correctOffset"] != null)
                                                    {
                                                        last_correctOffset = responseHeaders["correctOffset"];
                                                    }
                                                    if (responseHeaders["TimeDifference"] != null)
                                                    {
                                                        last_TimeDifference = responseHeaders["TimeDifference"];
                                                    }
                                                }
                                                else
                                                {
                                                    _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                                    fileStream.Close();
                                                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_SERVER_EXCEPTION, "Missing ErrorCode From XSP Server.");
                                                }
                                            }
                                            responseStream.Close();
                                        }
                                        response.Close();
                                    }
                                    // When this attempt came from an http-to-https switch, a reply
                                    // over https leads to CreateForcedSSLMarker.
                                    if (sslChange)
                                    {
                                        Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
                                    }
                                }
                                #endregion
                            }
                            catch (WebException ex)
                            {
                                fileStream.Close();
                                if (request != null)
                                {
                                    request.Abort();
                                }

                                _logger.LogException("Exception Status: " + ex.Status);
                                bool isSSLChanged = false;
                                if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure)
                                {
                                    if (serverName.StartsWith("http://"))
                                    {
                                        serverName = serverName.Replace("http://", "https://");
                                        uri = new Uri(serverName);
                                        isSSLChanged = true;
                                    }
                                }
                                _logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                if (tries <= _maxNumberToTry)
                                {
                                    _logger.LogException("     XspManager UploadChunks WebException 1 Number of Tries: " + tries.ToString(), ex);
                                    try
                                    {
                                        if (fileStream != null)
                                        {
                                            fileStream.Close();
                                        }
                                    }
                                    catch (Exception) { }
                                    try
                                    {
                                        if (request != null)
                                        {
                                            request.Abort();
                                        }
                                    }
                                    catch (Exception) { }
                                    Thread.Sleep(5000);
                                    gsFile.offset = (long)currentChunkNumber * chunkSize;
                                    SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, isSSLChanged);
                                }
                                else
                                {
                                    ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_IS_DOWN, ex.Message);
                                }
                                return;
                            }
                            catch (IOException ex)
                            {
                                fileStream.Close();
                                _logger.LogToFile("     XspManager UploadChunks IOException " + ex.Message, LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ERR_UPLOAD_FAILED);
                                return;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogException("     XspManager UploadChunks :" + ex.Message, ex);
                                fileStream.Close();
                                if (ex.Message == "Unable to connect to the remote server")
                                {
                                    ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_IS_DOWN, ex.Message);
                                    return;
                                }
                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_SERVER_EXCEPTION, ex.Message);
                                return;
                            }
                            finally
                            {
                                // The finally block runs on every exit from the chunk, including
                                // the returns above. Dropping the chunk stream and the buffer
                                // reference and forcing a collection lets each chunk-sized buffer
                                // be reclaimed before the next chunk is allocated.
                                if (chunkStream != null)
                                {
                                    chunkStream.Close();
                                    chunkStream = null;
                                }
                                if (b != null)
                                    b = null;

                                GC.Collect();
                            }

                            // Bytes remaining after this chunk; both branches compute Length −
                            // (chunk + 1) × chunkSize. Example: 10,500 bytes at 4,096 per chunk
                            // gives 6,404 after chunk 0 and 2,308 after chunk 1.
                            if (currentChunkNumber == 0)
                            {
                                nextChunkSize = fileStream.Length - chunkSize;
                            }
                            else
                            {
                                nextChunkSize = fileStream.Length - ((currentChunkNumber + 1) * ((long)chunkSize));
                            }
                            // Also run here after a chunk has been answered, when this attempt
                            // followed an https switch.
                            if (sslChange)
                            {
                                Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
                            }

                            // Only "0" lets the loop go on. The chunk is added to the uploaded
                            // total, and when at most one chunk's worth remains, the next chunk is
                            // sized to it and marked last. Example: after chunk 1 of a 10,500-byte
                            // file, 2,308 ≤ 4,096, so chunk 2 reads 2,308 bytes as the last chunk.
                            // For an exact multiple such as 8,192 bytes, the remaining 4,096 also
                            // qualifies.
                            if (last_responseErrorCode == "0")
                            {
                                uploadLength = uploadLength + nRead;
                                //prepare next chunk
                                if (nextChunkSize <= chunkSize)
                                {
                                    nRead = ((int)(nextChunkSize));
                                    bLastChunk = true;
                                }
                                try
                                {
                                    //--> has finished successfully
                                    FailedElasticDB.Instance().TryRemoveItem(FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash));
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                // Any other code is cast to DalvoniaErrorCodes and handled below.
                                // Every case returns, so a non-zero code always ends this call,
                                // either through a retry or with a report.
                                switch (((DalvoniaErrorCodes)Convert.ToInt32(last_responseErrorCode)))
                                {
                                    // The file's hash is stored in FailedElasticDB so that the
                                    // next upload of it sends FailedES = "1", and the server's
                                    // code and message are reported.
                                    case DalvoniaErrorCodes.ERR_ELASTIC_INSERT_FAILED:
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks ElasticInsertFailed (Server Side): " + last_responseErrorCode + "", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            _logger.LogToFile("Adding file to failed elastic: " + gsFile.fileDestination);
                                            var nUniqueHash = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                                            FailedElasticDB.Instance().AddItem(nUniqueHash);
                                            fileStream.Close();
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(last_responseErrorCode), last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_INVALID_TIME:
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + last_TimeDifference + "", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);

                                            // The server's TimeDifference adjusts the timestamps
                                            // used later. The retry counts as a try, so a server
                                            // that keeps rejecting the time ends with an error.
                                            FixTimeStamp(last_TimeDifference, _TempFolder);

                                            fileStream.Close();
                                            // Resumes from the start of the chunk that was
                                            // refused, as in the network-error retries.
                                            gsFile.offset = (long)currentChunkNumber * chunkSize;
                                            if (tries <= _maxNumberToTry)
                                                SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, false);
                                            else
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_INVALID_TIME, last_responseErrorMessage);
                                            return;
                                        }

                                    // A server-side IO error ends the upload as a failed
                                    // completion without a retry.
                                    case DalvoniaErrorCodes.ERR_UPLOAD_FAILED: // IO Error
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ERR_UPLOAD_FAILED);
                                            return;
                                        }
                                    // Authentication and password errors are reported through
                                    // ErrorOccurredInner rather than as a failed completion;
                                    // neither is retried.
                                    case DalvoniaErrorCodes.ERR_AUTHENTICATION: // Authentication Error
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_AUTHENTICATION, last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_INVALID_PASSWORD: // Authentication Error
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks InvalidPassword (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_INVALID_PASSWORD, last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_ACCESS_DENIED: // Acess Denied
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ERR_ACCESS_DENIED);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_INTERNAL_SERVER_EXCEPTION: // Internal Server Exception
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_SERVER_EXCEPTION, last_responseErrorMessage);
                                            return;
                                        }
                                    // Suspension and expiry codes for the machine, account and
                                    // user are each passed on with the server's message, without a
                                    // retry.
                                    case DalvoniaErrorCodes.ERR_MACHINE_IS_SUSPENDED: // Machine Suspended 
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_MACHINE_IS_SUSPENDED, last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_ISP_ACCOUNT_IS_SUSEPNDED: // Account Suspended
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_ISP_ACCOUNT_IS_SUSEPNDED, last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_USER_IS_SUSPENDED: // User Suspended
                                        {
                                            _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_USER_IS_SUSPENDED, last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_ACCOUNT_EXPIRED: // Account Expired
                                        {
                                            _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_ACCOUNT_EXPIRED, last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_MACHINE_STORAGE_QUOTA_EXCEEDED: // Machine Quota Exceeded
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_MACHINE_STORAGE_QUOTA_EXCEEDED, last_responseErrorMessage);
                                            return;
                                        }
                                    // Both a missing machine and a deleted machine are reported as
                                    // ERR_DELETED_MACHINE.
                                    case DalvoniaErrorCodes.ERR_NOT_EXISTING_MACHINE: // Deleted Machine
                                    case DalvoniaErrorCodes.ERR_DELETED_MACHINE: // Deleted Machine
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_DELETED_MACHINE, last_responseErrorMessage);
                                            return;
                                        }
                                    // Quota codes are passed on unchanged with the server's
                                    // message.
                                    case DalvoniaErrorCodes.ERR_USER_STORAGE_QUOTA_EXCEEDED: // User Quota Exceeded
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(last_responseErrorCode), last_responseErrorMessage);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_ACCOUNT_STORAGE_QUOTA_EXCEEDED: // Account Quota Exceeded
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(last_responseErrorCode), last_responseErrorMessage);
                                            return;
                                        }
                                    // The server already has this file, so the upload is reported
                                    // as a success with NO_ERROR and no further chunks are sent.
                                    case DalvoniaErrorCodes.ERR_UPLOAD_FILE_ALREADY_EXISTS:
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.NO_ERROR);
                                            return;
                                        }
                                    case DalvoniaErrorCodes.ERR_UPLOAD_ID_NOT_EXISTS:
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ERR_UPLOAD_ID_NOT_EXISTS);
                                            return;
                                        }
                                    // Any code without its own case is passed on as it stands,
                                    // cast from the header value.
                                    default:
                                        {
                                            fileStream.Close();
                                            _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.MiddleResult_Success, LogActionType.WriteToFile);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(last_responseErrorCode), last_responseErrorMessage);
                                            return;
                                        }
                                }
                            }

                            // An abort found after an accepted chunk still reports success if
                            // every byte has been counted. Otherwise it reports STREAM_ABORTED,
                            // unless paused, in which case nothing is reported.
                            if (_abortSignal)
                            {
                                fileStream.Close();
                                if (uploadResult == true) // for Debihance purposes, That request should be considered successfull even though it was aborted
                                {
                                    UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.NO_ERROR);
                                }
                                else
                                {
                                    if (!_bPause)
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.STREAM_ABORTED);
                                }
                                return;
                            }
                        } //for loop

                        // Reached only when every chunk was answered with "0", so the upload is
                        // reported as complete and successful.
                        fileStream.Close();
                        _logger.LogToFile("     XspManager UploadChunks", LogActionStatus.ActionDone);
                        UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.NO_ERROR);
                        return;
                    }
                }
                catch (WebException ex)//IO or Network Error
                {
                    _logger.LogException("     XspManager UploadChunks WebException " + ex.Message, ex);
                    bool isSSLChanged = false;
                    _logger.LogException("Exception Status: " + ex.Status);
                    if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure)
                    {
                        if (serverName.StartsWith("http://"))
                        {
                            serverName = serverName.Replace("http://", "https://");
                            isSSLChanged = true;
                        }
                    }
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager UploadChunks WebException 2 -- Number of Tries: " + tries.ToString(), ex);
                        Thread.Sleep(5000);
                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, isSSLChanged);
                    }
                    else
                    {
                        ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_IS_DOWN, ex.Message);
                    }
                }
                catch (IOException ex)
                {
                    _logger.LogException("     XspManager UploadChunks IO Error " + ex.Message, ex);
                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.ERR_UPLOAD_FAILED);
                }
                catch (Exception ex)
                {
                    _logger.LogException("     XspManager UploadChunks : " + ex.Message, ex);
                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_INTERNAL_SERVER_EXCEPTION, ex.Message);
                }
            }
        }
        #endregion
    }
}
