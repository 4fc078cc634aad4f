/*
 * Uploads one file to the server in chunks, sending one POST per chunk through TCPHttpRequest with
 * the file's metadata and chunk position in headers and the chunk bytes as the body.
 * SendChunkes_TCP resumes from gsFile.offset rounded down to a chunk boundary. It writes each
 * chunk in bufferSize pieces while reporting progress and checking the shared _abortSignal and
 * _bPause flags, then reads the server's errorCode header to decide whether to go on, restart or
 * stop. Network failures hand the upload back to SendChunkes with tries raised and gsFile.offset
 * set to the failed chunk's start, until _maxNumberToTry is passed. Results go out through
 * UploadCompleteInner or ErrorOccurredInner, and compressed files that are not data archives are
 * passed to UploadCompressdOntheFlyChunkes before any of this.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Reflection;
using System.Threading;
using Ionic.Zlib;
using JalteTra;
using OnlineHandlerBase;
using System.Web;
using LanreNor;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Sends gsFile chunk by chunk and returns after reporting a result, after stopping
        /// silently on a pause, or after handing off to a retry through SendChunkes. tries counts
        /// the attempts made so far and is compared with _maxNumberToTry. chunkSize fixes both the
        /// chunk boundaries the server sees in chunkOffset and the FileStream buffer size, while
        /// bufferSize only sets how many bytes go into each write on the request stream.
        /// </summary>
        private void SendChunkes_TCP(  string serverName, string userName, string password, string machineName, 
                                        String GUID, 
                                        int chunkSize, 
                                        int bufferSize, 
                                        GSFile gsFile, 
                                        int tries, 
                                        string sMachineID, 
                                        string sUserID)
        {
            // UsingZipFlag is masked out of nFileFlags, and any nonzero result counts as
            // compressed; bBlock below tests the value 4 in the same way.
            bool bCompress = Convert.ToBoolean(gsFile.nFileFlags & UsingZipFlag);
            bool bBlock = Convert.ToBoolean(gsFile.nFileFlags & 4ul);

            // Compressed files that are not data archives take the on-the-fly compressed path
            // instead, and nothing more is done for them here; archives and uncompressed files are
            // sent from disk as they are.
            if (!gsFile.isDalvoniaDataArchive & bCompress)
            {
                UploadCompressdOntheFlyChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID);
                return;
            }

            // Thumbnails are read straight from fileSource and everything else from
            // sBackupFileSource; the choice is written back into gsFile, so a later retry that
            // receives gsFile reads the same path.
            gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;

            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Started, LogActionType.FileAccess);
            _logger.LogToFile("     XspManager UploadChunks URI: " + serverName, LogActionStatus.MessageSuccess, LogActionType.FileAccess);
            try
            {
                // The read buffer matches chunkSize, SequentialScan hints at forward reading even
                // though each chunk seeks explicitly, and FileShare.Read lets other readers open
                // the file meanwhile. The using block disposes the stream on every return below,
                // including the cases that don't call Close themselves.
                using (FileStream fileSource = new FileStream(gsFile.sBackupFileSource, FileMode.Open, FileAccess.Read, FileShare.Read, chunkSize, FileOptions.SequentialScan))
                {
                    bool bsent = false;
                    // The chunk count rounds up so a partial tail counts as a chunk: 2500 bytes in
                    // 1000-byte chunks gives 3. An empty file gives 0, which the loop condition
                    // handles separately.
                    long numberOfChunks = (long)(Math.Ceiling((double)fileSource.Length / (double)chunkSize));
                    long chunkOffset = gsFile.offset;
                    // Resuming works on whole chunks only: an offset of 1200 with 1000-byte chunks
                    // gives index 1, so sending restarts at byte 1000 and the partly sent chunk
                    // goes out again.
                    long resumeChunkIndex = gsFile.offset / chunkSize;

                    long iRestOfFile = 0;
                    bool bLast = false;


                    int readBytes;
                    int chunkLength = chunkSize;
                    long remaining = fileSource.Length;

                    // alignedOffset is the byte count treated as already sent and is the base for
                    // progress reports. It starts at the resume chunk boundary and grows by
                    // chunkLength after each accepted chunk.
                    long alignedOffset = (gsFile.offset / chunkSize) * chunkSize;
                    long iProgressData = 0;

                    Uri baseAddress = new Uri(serverName);
                    _logger.LogToFile("     XspManager UploadChunks Number of Chunks: " + numberOfChunks, LogActionStatus.MessageSuccess, LogActionType.FileAccess);
                    _logger.LogToFile("Chunk Size: " + chunkSize);
                    // The fileGUID header takes the file name part of fileSource, not the GUID
                    // parameter, which goes out as MachineGUID.
                    string sGUID = Path.GetFileName(gsFile.fileSource);

                    // && binds tighter than ||, so the loop runs while chunks remain, or, for a
                    // zero-length file, until bLast is set. An empty file has numberOfChunks 0, so
                    // without the second test no request would be sent; with it a single empty
                    // chunk marked isLast goes out.
                    for (int x = (int)resumeChunkIndex; x < numberOfChunks || (fileSource.Length == 0) && !bLast; ++x)
                    {

                        _logger.LogToFile("     XspManager UploadChunks First line in the loop ----------------------------------------------------------------------", LogActionStatus.Started, LogActionType.FileAccess);
                        _logger.LogToFile("     XspManager UploadChunks Chunk Number (0,1,2...): " + x.ToString(), LogActionStatus.MessageSuccess, LogActionType.FileAccess);

                        // A fresh timestamp is taken for each chunk; it goes out in the TimeStamp
                        // header and also feeds the passWord header value, so both change on every
                        // request.
                        string sTimeStamp = GetTimeStamp();

                        Debug.Print("Now Will Make SendChunks TCPHttpRequest");

                        // A new request object is built for each chunk, so the Headers.Add calls
                        // below fill a fresh object each time instead of adding to the previous
                        // chunk's headers.
                        TCPHttpRequest request = new TCPHttpRequest(serverName);
                        Debug.Print("SendChunks TCPHttpRequest, Object Created");


                        request.Method = "POST";
                        request.ContentType = "text/xml; charset=utf-8";
                        request.KeepAlive = true;
                        request.Accept = "*/*";
                        request.UserAgent = @"User-Agent: Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; Trident/4.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; InfoPath.2; Alexa Toolbar)";
                        
                        byte[] fileBytes;

                        // The whole file fits in one chunk: a 300-byte file with 1000-byte chunks
                        // gives chunkLength 300, and that only chunk is the last. A zero-length
                        // file also lands here, with chunkLength 0.
                        if (chunkLength > fileSource.Length)
                        {
                            chunkLength = (int)(fileSource.Length);
                            fileBytes = new byte[fileSource.Length];
                            //LAST CHUNK
                            bLast = true;
                            Debug.Print("SendChunks , This is the last Chunk at loop {0}", x);
                        }
                        else if (((long)x * (long)chunkSize + chunkLength) >= fileSource.Length)
                        {
                            // This is the final chunk of a longer file. With 2500 bytes and
                            // 1000-byte chunks, x = 2 gives 2000 + 1000 >= 2500, so chunkLength
                            // becomes 500. The test still holds when chunkLength was already cut
                            // to the tail size after the previous chunk.
                            bLast = true;
                            // The length is measured from the chunk start, the same x*chunkSize
                            // the read below seeks to.
                            chunkLength = (int)(fileSource.Length - (long)x * (long)chunkSize);
                            fileBytes = new byte[chunkLength];
                            _logger.LogToFile("     XspManager UploadChunks / Sending LAST chunk", LogActionStatus.MessageSuccess, LogActionType.FileAccess);
                        }

                        Debug.Print("SendChunks , Allocate Buffer of size {0}", chunkLength);
                        // The buffer is always sized to the current chunkLength, whichever branch
                        // ran above.
                        fileBytes = new byte[chunkLength];

                        // chunkOffset is recomputed from x on every pass rather than taken from
                        // gsFile.offset, so a resumed upload sends the boundary-aligned offset in
                        // its chunkOffset header.
                        chunkOffset = (long)x * (long)chunkSize;
                        //REMEMBER - last time we have offest to start from
                        fileSource.Seek(chunkOffset, System.IO.SeekOrigin.Begin);

                        readBytes = fileSource.Read(fileBytes, 0, chunkLength);
                        Debug.Print("SendChunks , After read {0}", readBytes);

                        byte[] fileName;
                        fileName = new byte[gsFile.fileDestination.Length];
                        // The destination path is UTF-8 encoded and then Base64 encoded, so the
                        // fileName header carries only ASCII characters whatever the path
                        // contains.
                        fileName = System.Text.Encoding.UTF8.GetBytes(gsFile.fileDestination);

                        string fileNameToSend = Convert.ToBase64String(fileName);


                        _logger.LogToFile("     XspManager UploadChunks fileCompressedSize: " + gsFile.fileCompressedSize.ToString(), LogActionStatus.MessageSuccess, LogActionType.FileAccess);
                        _logger.LogToFile("     XspManager UploadChunks fileUnCompressedSize: " + gsFile.fileUnCompressedSize.ToString(), LogActionStatus.MessageSuccess, LogActionType.FileAccess);

                        try
                        {
                            request.Timeout = 3600000;//This is one hour

                            request.KeepAlive = true;
                            request.AllowWriteStreamBuffering = false;
                            // Every chunk repeats the full file metadata in its headers, along
                            // with its own chunkOffset and isLast values.
                            request.Headers.Add("Email", userName);
                            // The password itself is not sent; the header holds what SH1 returns
                            // for the user name, the password and this chunk's timestamp.
                            request.Headers.Add("passWord", SH1(userName, password, sTimeStamp));
                            request.Headers.Add("machineName", machineName);
                            request.Headers.Add("MachineGUID", GUID);
                            request.Headers.Add("CheckDeletedStatus", "True");
                            request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
                            request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());
                            request.Headers.Add("Exif", gsFile.exifDataAsXML);
                            request.Headers.Add("fileCost", gsFile.fileCost.ToString());
                            request.Headers.Add("fileGUID", sGUID.ToString());

                            request.Headers.Add("Action", "PutChunkedFile");
                            request.Headers.Add("TimeStamp", sTimeStamp);
                            // fileSize is the on-disk length of the file being read, which for
                            // archives and uncompressed files is also the number of bytes sent
                            // across all chunks.
                            request.Headers.Add("fileSize", fileSource.Length.ToString());
                            request.Headers.Add("fileName", fileNameToSend);
                            request.Headers.Add("fileCompressedSize", (gsFile.fileCompressedSize.ToString()));
                            request.Headers.Add("fileUnCompressedSize", (gsFile.fileUnCompressedSize.ToString()));
                            request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
                            request.Headers.Add("chunkOffset", chunkOffset.ToString());
                            // isLast comes from bLast as set above, so only the final chunk, or
                            // the single chunk of a short or empty file, sends True.
                            request.Headers.Add("isLast", bLast.ToString());
                            request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
                            request.Headers.Add("FileHash", gsFile.fileHash.ToString());
                            request.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());
                            request.Headers.Add("isAbort", "False");
                            request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");
                            request.Headers.Add("ChunkSize", chunkSize.ToString());
                            request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
                            request.Headers.Add("UserID", sUserID);
                            request.Headers.Add("MachineID", sMachineID);
                            _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate " + gsFile.lModificationDate.ToString(), LogActionStatus.Started, LogActionType.FileAccess);

                            request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());

                            // ContentLength equals the chunk's byte count, matching the
                            // chunkLength passed to SendRequestHeader below.
                            request.ContentLength = fileBytes.Length;
                        }
                        catch (Exception e)
                        {
                            // A failure while filling headers ends the upload as an I/O error,
                            // with no retry.
                            if (fileSource != null)
                                fileSource.Close();
                            _logger.LogToFile("     XspManager UploadChunks Filling headers Exception  " + e.Message, LogActionStatus.MessageSuccess, LogActionType.InternalException);
                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_BTFS_IO);
                            return;
                        }

                        _logger.LogToFile("     XspManager UploadChunks DONE Filling Headers", LogActionStatus.MessageSuccess, LogActionType.General);

                        // These values stay empty unless the response carries an errorCode header;
                        // sErrorCode decides what happens after the chunk has been sent.
                        string sErrorCode = string.Empty;
                        string sErrorMessage = string.Empty;
                        string sCorrectOffset = string.Empty;
                        string sTimeDifference = string.Empty;

                        // The chunk is re-read from memory in bufferSize pieces. Each read copies
                        // from the MemoryStream over fileBytes into the start of fileBytes itself.
                        // The first read maps bytes onto themselves, and each later read starts
                        // its source at index toRead or beyond, so no byte is overwritten before
                        // it has been copied out.
                        System.IO.Stream dataStream = new System.IO.MemoryStream(fileBytes);
                        try
                        {
                            int byteRead = 0;
                            int writed = 0;
                            // toRead is bufferSize capped at the chunk length. For example,
                            // bufferSize 4096 with a 500-byte chunk reads all 500 bytes at once,
                            // and the next read returns 0.
                            int toRead = bufferSize;
                            if (toRead < fileBytes.Length)
                            {
                                byteRead = dataStream.Read(fileBytes, 0, toRead);
                            }
                            else
                            {
                                byteRead = dataStream.Read(fileBytes, 0, fileBytes.Length);
                                toRead = fileBytes.Length;
                            }
                            // left counts the bytes of this chunk not yet written, starting at the
                            // full chunk length; a zero-length chunk skips the write loop and goes
                            // straight to the response.
                            long left = dataStream.Length;

                            // Starting prevDate at tick 0 makes the first pass report progress at
                            // once.
                            DateTime prevDate = new DateTime(0);
                            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.MessageSuccess, LogActionType.General);
                            // The connection is opened, the request header is sent with the chunk
                            // length, and the body stream is fetched, in that order, before any
                            // body bytes are written.
                            request.Connect();
                            request.SendRequestHeader(chunkLength);
                            System.IO.Stream requestStream = request.GetRequestStream();
                            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.MessageSuccess, LogActionType.General);
                            int progressForMeasure = 0;
                            while (left != 0)
                            {
                                // The abort flag is checked before each write and again after it.
                                // While _bPause is set the stop counts as a pause and no
                                // completion is reported, so the upload is not marked as aborted.
                                if (_abortSignal)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.MessageSuccess, LogActionType.General);
                                    fileSource.Close();
                                    dataStream.Close();
                                    if (request != null)
                                    {
                                        request.Abort();
                                    }
                                    if (!_bPause)
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_ABORTED_BY_USER);
                                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Successful, LogActionType.FileAccess);
                                    return;
                                }
                                try
                                {
                                    // Writes the byteRead bytes that the last read placed at the
                                    // start of fileBytes.
                                    requestStream.Write(fileBytes, 0, byteRead);
                                }
                                catch (IOException exc)
                                {
                                    fileSource.Close();
                                    if (request != null)
                                    {
                                        request.Abort();
                                    }

                                    // A broken write is retried as a whole new attempt: after a 5
                                    // s wait, gsFile.offset is set to this chunk's start and
                                    // SendChunkes is called with tries + 1, so this chunk and the
                                    // ones after it are sent again. Once tries exceeds
                                    // _maxNumberToTry, the error is reported as a connection
                                    // failure.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                                        System.Threading.Thread.Sleep(5000);
                                        if (fileSource != null) fileSource.Close();
                                        if (request != null) request.Abort();
                                        // For example, x = 3 with 1000-byte chunks stores offset
                                        // 3000, which the new attempt turns back into chunk index
                                        // 3.
                                        gsFile.offset = (long)x * (long)chunkSize;
                                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize,
                                        gsFile,
                                        tries + 1,
                                        sMachineID,
                                        sUserID, false);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_UNABLE_TO_CONNECT_TO_SERVER, exc.Message);
                                    }
                                    return;
                                }


                                // progressForMeasure adds up the bytes written in this chunk and
                                // stops growing once it reaches chunkLength; added to
                                // alignedOffset, it gives the whole-file position reported as
                                // progress.
                                if (progressForMeasure < chunkLength)
                                {
                                    progressForMeasure += byteRead;
                                }
                                left -= byteRead;

                                try
                                {
                                    // Reading past the end returns 0, which matches left reaching
                                    // 0 and ends the loop. A failed read here is only logged.
                                    byteRead = dataStream.Read(fileBytes, 0, toRead);
                                }
                                catch (System.Exception ex)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks Exception while reading from memory stream ****** :" + ex.Message, LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                                }

                                iProgressData = alignedOffset + progressForMeasure;

                                // writed adds up read sizes since the last progress report and is
                                // cleared after each report.
                                writed += byteRead;

                                // Progress goes out at most every 250 ms, plus once when the chunk
                                // is finished. BeginInvoke raises it asynchronously, so the send
                                // loop does not wait on listeners.
                                if ((DateTime.Now - prevDate > new TimeSpan(0, 0, 0, 0, 250)) || left == 0)
                                {
                                    UploadProgressInner.BeginInvoke(gsFile.fileSource,
                                                        iProgressData,
                                                        fileSource.Length,
                                                        1,
                                                        writed, false,
                                                        null, null);
                                    prevDate = DateTime.Now;
                                    writed = 0;
                                }

                                // ThrottleInner runs after every buffer written.
                                ThrottleInner();

                                if (_abortSignal)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.MessageSuccess, LogActionType.General);
                                    fileSource.Close();
                                    dataStream.Close();
                                    if (request != null)
                                    {
                                        request.Abort();
                                    }
                                    if (!_bPause)
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_ABORTED_BY_USER);
                                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Successful, LogActionType.FileAccess);
                                    return;
                                }

                                // bsent becomes true once the progress position reaches the file
                                // length, meaning the file's final bytes have been written; only
                                // the abort check after the server's reply reads it.
                                if (iProgressData == fileSource.Length)
                                {
                                    bsent = true;
                                }
                            }

                            // The abort was raised after the last buffer but before the reply was
                            // read, so this chunk's response is never awaited.
                            if (_abortSignal)
                            {
                                //When Aborting - need to close all streams
                                _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.MessageSuccess, LogActionType.General);
                                fileSource.Close();
                                dataStream.Close();
                                if (request != null)
                                {
                                    request.Abort();
                                }
                                if (!_bPause)
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_ABORTED_BY_USER);
                                _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Successful, LogActionType.FileAccess);
                                return;
                            }

                            // The memory stream is closed before GetResponseString waits for the
                            // server's reply to this chunk.
                            dataStream.Close();
                            _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + x, LogActionStatus.MessageSuccess, LogActionType.General);
                            string responseToStr = request.GetResponseString();
                            _logger.LogToFile("     XspManager UploadChunks GetResponse END " + x, LogActionStatus.MessageSuccess, LogActionType.General);

                            // Result headers are taken from the request's m_web collection once
                            // the response has been read.
                            WebHeaderCollection gotHeaders = request.m_web;
                            string[] separatingStrings = { "\r\n\r\n" };
                            string[] wordsAfterSplit = null;

                            wordsAfterSplit = responseToStr.Split(separatingStrings, System.StringSplitOptions.None);
                            try
                            {
                                // UserFlags is passed on asynchronously as an int. A missing
                                // header is only logged, and a value that fails to parse is
                                // dropped by the empty catch, so it never stops the upload.
                                if (gotHeaders["UserFlags"] != null)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + gotHeaders["UserFlags"], LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                    UserFlagsEventInner.BeginInvoke(int.Parse(gotHeaders["UserFlags"]), null, null);
                                }
                                else
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                            }

                            catch
                            {}

                            // Machine info is read only from the reply to the last chunk, and a
                            // failure to parse it does not fail the upload.
                            if (bLast)
                            {
                                try
                                {
                                    ParseMachineInfo(gotHeaders);
                                }
                                catch (System.Exception ex)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                }
                            }

                            // The server reports its result in errorCode and gives text in
                            // errorMessage. correctOffset and TimeDifference are kept when
                            // present, and the timestamp case below uses TimeDifference.
                            if (gotHeaders["errorCode"] != null)
                            {
                                _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + gotHeaders["errorCode"], LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                sErrorCode = gotHeaders["errorCode"];
                                sErrorMessage = gotHeaders["errorMessage"];
                                if (gotHeaders["correctOffset"] != null)
                                {
                                    sCorrectOffset = gotHeaders["correctOffset"];
                                }
                                if (gotHeaders["TimeDifference"] != null)
                                {
                                    sTimeDifference = gotHeaders["TimeDifference"];
                                }
                            }
                            else
                            {
                                // A reply without an errorCode header is reported as an internal
                                // exception.
                                _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                fileSource.Close();
                                ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_INTERNAL_EXCEPTION, "Missing ErrorCode From XSP Server.");
                            }
                        }
                        catch (WebException exc)
                        {
                            // A WebException from connecting, sending or reading the response is
                            // retried the same way as a broken write: a 5 s wait, the offset reset
                            // to this chunk, and SendChunkes with tries + 1, until _maxNumberToTry
                            // is passed.
                            Debug.Print("--- Exception WebException in SendChunkes : {0}", exc);

                            fileSource.Close();
                            if (request != null)
                            {
                                request.Abort();
                            }

                            _logger.LogToFile("     XspManager UploadChunks WebException: " + exc.Message, LogActionStatus.MessageSuccess, LogActionType.InternalException);
                            if (tries <= _maxNumberToTry)
                            {
                                _logger.LogToFile("     XspManager UploadChunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                                System.Threading.Thread.Sleep(5000);
                                if (fileSource != null) fileSource.Close();
                                if (request != null) request.Abort();
                                gsFile.offset = (long)x * (long)chunkSize;
                                SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize,
                                gsFile,
                                tries + 1,
                                sMachineID,
                                sUserID, false);
                            }
                            else
                            {
                                ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_UNABLE_TO_CONNECT_TO_SERVER, exc.Message);
                            }
                            return;
                        }
                        catch (IOException exc)
                        {
                            // Other I/O failures during the chunk end the upload as an I/O error,
                            // with no retry.
                            fileSource.Close();
                            _logger.LogToFile("     XspManager UploadChunks IOException " + exc.Message, LogActionStatus.MessageSuccess, LogActionType.InternalException);
                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_BTFS_IO);
                            return;
                        }
                        catch (Exception exc)
                        {
                            _logger.LogToFile("     XspManager UploadChunks :" + exc.Message, LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                            fileSource.Close();
                            // Connection failures that arrive as a plain Exception are recognised
                            // only by their exact message text; any other message is reported as
                            // an internal exception.
                            if (exc.Message == "Unable to connect to the remote server" || exc.Message == "No such host is known")
                            {
                                ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_UNABLE_TO_CONNECT_TO_SERVER, exc.Message);
                                return;
                            }
                            ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_INTERNAL_EXCEPTION, exc.Message);
                            return;
                        }

                        finally
                        {
                            // This runs on every exit from the chunk, including the returns: the
                            // stream is closed, the buffer reference is dropped and a full garbage
                            // collection is forced once per chunk.
                            if (dataStream != null)
                            {
                                dataStream.Close();
                                dataStream = null;
                            }
                            if (fileBytes != null)
                                fileBytes = null;
                            GC.Collect();
                        }

                        // iRestOfFile is the number of bytes after this chunk, and both branches
                        // give Length - (x + 1) * chunkSize. With 2500 bytes, 1000-byte chunks and
                        // x = 1, that is 500.
                        if (x == 0)
                        {
                            iRestOfFile = fileSource.Length - chunkSize;
                        }
                        else
                        {
                            iRestOfFile = fileSource.Length - (long)((x + 1) * (long)chunkSize);
                        }
                        // "0" means the chunk was accepted. The progress base moves on by
                        // chunkLength, and when 500 bytes remain with 1000-byte chunks,
                        // chunkLength becomes 500 and bLast is set ahead of the final pass.
                        if (sErrorCode == "0")
                        {
                            alignedOffset += chunkLength;
                            if (iRestOfFile <= chunkSize)
                            {
                                chunkLength = (int)iRestOfFile;
                                bLast = true;
                            }
                        }
                        else
                        {
                            // Any other code ends this run. Each case picks a restart, a result
                            // through UploadCompleteInner, or an error through ErrorOccurredInner.
                            switch (Convert.ToInt32(sErrorCode))
                            {
                                // On a clock mismatch, FixTimeStamp gets the server's
                                // TimeDifference and the temp folder, and the upload then restarts
                                // from this chunk with tries reset to 0, so timestamp restarts do
                                // not use up the network retry count.
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_INVALID_TIMESTAMP):
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + sTimeDifference, LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        FixTimeStamp(sTimeDifference, _TempFolder);
                                        fileSource.Close();
                                        gsFile.offset = (long)x * (long)chunkSize;
                                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize,
                                            gsFile, 0,
                                            sMachineID,
                                            sUserID, false);
                                        return;
                                    }
                                case (int)DalvoniaErrorCodes.DALVONIA_ERROR_BTFS_IO:
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_BTFS_IO);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_AUTHENTICATION_FAILED):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_AUTHENTICATION_FAILED, sErrorMessage);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_ACCESS_DENIED):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_ACCESS_DENIED);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_INTERNAL_EXCEPTION):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_INTERNAL_EXCEPTION, sErrorMessage);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_MACHINE_SUSPENDED):
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_MACHINE_SUSPENDED, sErrorMessage);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_ACCOUNT_SUSPENDED):
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_ACCOUNT_SUSPENDED, sErrorMessage);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_USER_SUSPENDED):
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_USER_SUSPENDED, sErrorMessage);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_ACCOUNT_EXPIRED):
                                    {
                                        _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_ACCOUNT_EXPIRED, sErrorMessage);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_USER_QUOTA_EXCEEDED):
                                    {
                                        //Here - only local Machine Quota 
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_USER_QUOTA_EXCEEDED, sErrorMessage);
                                        return;
                                    }
                                // Both codes are reported as a deleted machine.
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_REJUVINATE_MACHINE_SUSPENDED):
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_MACHINE_DELETED):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_MACHINE_DELETED, sErrorMessage);
                                        return;
                                    }
                                // The two upgrade quota codes are passed up as received.
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_USER_QUOTA_EXCEEDED_FOR_UPGRADE):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(((DalvoniaErrorCodes)Convert.ToInt32(sErrorCode)), sErrorMessage);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_ACCOUNT_QUOTA_EXCEEDED_FOR_UPGRADE):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(((DalvoniaErrorCodes)Convert.ToInt32(sErrorCode)), sErrorMessage);
                                        return;
                                    }
                                // The server already holds this content, so the upload counts as a
                                // success even though not every chunk was sent.
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_SKIP_UPLOAD_DEDUP):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.DALVONIA_ERROR_SUCCESS);
                                        return;
                                    }
                                case ((int)DalvoniaErrorCodes.DALVONIA_ERROR_UPLOAD_ID_NOT_EXISTS):
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_UPLOAD_ID_NOT_EXISTS);
                                        return;
                                    }

                                // Unknown server codes are passed up as they stand, cast to
                                // DalvoniaErrorCodes.
                                default:
                                    {
                                        fileSource.Close();
                                        _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.MessageSuccess, LogActionType.InternalException);
                                        ErrorOccurredInner(((DalvoniaErrorCodes)Convert.ToInt32(sErrorCode)), sErrorMessage);
                                        return;
                                    }

                            }
                        }



                        // On an abort between chunks, the upload is reported as a success if the
                        // file's final bytes were already written. Otherwise it is reported as
                        // aborted by the user, unless paused.
                        if (_abortSignal)
                        {
                            fileSource.Close();
                            if (bsent)
                            {
                                UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.DALVONIA_ERROR_SUCCESS);
                            }
                            else
                            {
                                if (!_bPause)
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_ABORTED_BY_USER);
                            }
                            return;
                        }
                    }
                    // Reached only when the loop ends with every sent chunk answered with code
                    // "0".
                    fileSource.Close();
                    _logger.LogToFile("     XspManager UploadChunks", LogActionStatus.Successful, LogActionType.FileAccess);
                    UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.DALVONIA_ERROR_SUCCESS);
                    return;
                }
            }
            catch (WebException exc)
            {
                // A WebException raised outside the per-chunk handling is retried with tries + 1,
                // but gsFile.offset is left as it was, so the retry resumes from the offset this
                // run started with.
                Debug.Print("--- Exception WebException in SendChunks 2: {0}", exc);
                _logger.LogToFile("     XspManager UploadChunks WebException " + exc.Message, LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogToFile("     XspManager UploadChunks WebException Number of Tries: " + tries.ToString(), LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                    System.Threading.Thread.Sleep(5000);
                    SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize,
                    gsFile,
                    tries + 1,
                    sMachineID,
                    sUserID, false);
                }
                else
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_UNABLE_TO_CONNECT_TO_SERVER, exc.Message);
                }
            }
            catch (IOException exc)
            {
                // A failure to open or read the file, such as a FileNotFoundException (which is an
                // IOException), ends the upload as an I/O error.
                _logger.LogToFile("     XspManager UploadChunks IO Error " + exc.Message, LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DALVONIA_ERROR_BTFS_IO);
                return;
            }
            catch (Exception exc)
            {
                // Anything else is reported as an internal exception, including a malformed
                // serverName that the Uri constructor rejects.
                _logger.LogToFile("     XspManager UploadChunks : " + exc.Message, LogActionStatus.MessageSuccess, LogActionType.NetworkOccured);
                ErrorOccurredInner(DalvoniaErrorCodes.DALVONIA_ERROR_INTERNAL_EXCEPTION, exc.Message);
                return;
            }
        }
    }
}
