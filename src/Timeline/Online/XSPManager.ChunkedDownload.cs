/*
 * Downloads a server file into a local path one chunk at a time, with one HTTP request per chunk,
 * and can resume from a byte offset. Each request carries a fresh timestamp, a value SH1 computes
 * from the credentials and that timestamp, and the chunk's offset and size. The reply headers
 * carry an error code and the real file size, and the body bytes are read into a chunk buffer and
 * written at the chunk's offset in the local file. Progress reports, throttling and the shared
 * _abortSignal are handled after every read. Timestamp mismatches and WebExceptions call the
 * method again with a higher try count; other failures go to ErrorOccurredInner.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.Text;
using JalteTra;
using System.IO;
using Ionic.Zip;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.Data.SQLite;
using OnlineHandlerBase;
using LanreNor; 

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        #region Private Methods

        /// <summary>
        /// files maps the server-side file name (key, sent Base64-encoded) to the local destination
        /// path (value). offset is a resume position that is rounded down to a chunk boundary, and
        /// tries counts the attempts made so far; retries pass tries + 1 and stop once it exceeds
        /// _maxNumberToTry.
        /// </summary>
        private void GetNormalFilesThread(string serverPageName, string userName, string password, string machineName,
                                          string GUID, Dictionary<string, string> files, int chunkSize,
                                          long fileSizeFromManager, long offset, int bufferSize,string fileHash,
                                          long fileCompressedSize, long fileUnCompressedSize, int tries, string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager DownloadChunks", LogActionStatus.Begin, LogActionType.Timing);
            _logger.LogToFile("     XspManager DownloadChunks URI: " + serverPageName, LogActionStatus.None, LogActionType.Timing);
            // ServicePointManager settings are process-wide, so this callback affects certificate
            // checks for every request the process makes, not only these chunk requests.
            ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            // Contains the final size of the file

            long fileSize = 0;

            // Tells us where to continue the backup from, if offset is not 0 that means that the backup is being continued not started 
            // using the size of the file x such that it is a multiple of the chunk size  we will be able to continue till the end of the file x 
            long fileOffset = (offset / chunkSize) * chunkSize;

            // variable to be used as the offset for folder that cointain other files to report progress properly
            long perviousFilesSize = 0;

            // fileOffset and fileSize are declared outside this loop, so their values carry over
            // from one dictionary entry to the next.
            foreach (KeyValuePair<string, string> file in files)
            {
                // Starting and fixed offset for the file 
                long fileOffsetFromManager = 0;

                try
                {
                    // Getting the path from the destination  to the file and creating the containing directories of the file
                    string filePath = Path.GetDirectoryName(file.Value);
                    // The parent folders are created before the stream below opens the file. When
                    // resuming (fileOffset above zero) the file is opened with OpenOrCreate so the
                    // bytes already on disk are kept; otherwise Create truncates any existing
                    // file.
                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }

                    //creating the file in the localDestination
                    using (FileStream fs = new FileStream(file.Value, fileOffset > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        // the first chunk is always requested, the real file size comes with its response
                        bool firstChunk = true;

                        //using the long word for any backup file size
                        for (fileOffsetFromManager = fileOffset; fileOffsetFromManager < fileSize | firstChunk; fileOffsetFromManager += chunkSize)
                        {
                            // Each pass fetches one chunk starting at fileOffsetFromManager. The
                            // loop runs while that offset is below fileSize, and firstChunk forces
                            // the first pass because fileSize is only learned from the first
                            // reply. The offset then grows by chunkSize, which can shrink for the
                            // last chunk: fileSize 2500 and chunkSize 1000 give offsets 0, 1000
                            // and 2000, the last chunk is 500 bytes, and 2500 ends the loop.
                            _logger.LogToFile("     XspManager DownloadChunks FIRST line in Loop --------------------------------------- ", LogActionStatus.None, LogActionType.Timing);

                            _logger.LogToFile("     XspManager DownloadChunks Chunk offset: " + fileOffsetFromManager.ToString(), LogActionStatus.None, LogActionType.Timing);


                            //timestamp needed to execute any downloading operation
                            string timeStamp = GetTimeStamp();


                            //Converting fileName into Base64 string (it will be used into the second header)
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 START ", LogActionStatus.None, LogActionType.Timing);
                            // The name is Base64-encoded from its UTF-8 bytes so that non-ASCII
                            // characters can travel in an HTTP header value.
                            byte[] fileNameBytes = new byte[file.Key.Length];
                            fileNameBytes = Encoding.UTF8.GetBytes(file.Key);
                            string encodedFileName = System.Convert.ToBase64String(fileNameBytes);
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 END ", LogActionStatus.None, LogActionType.Timing);

                            // Cleared on the first pass, so from the second pass on the loop
                            // condition depends only on fileSize.
                            firstChunk = false;

                            // filling in the headers with the needed data to get
                            #region Filling Headers

                            _logger.LogToFile("     XspManager DownloadChunks filling headers START", LogActionStatus.None, LogActionType.Timing);

                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverPageName);
                            request.Accept = "*/*";
                            request.Timeout = GetRequestTimeout(0);
                            request.Headers.Add("userName", userName);
                            // The password header holds what SH1 returns for the user name,
                            // password and this request's timestamp. A new timestamp is taken for
                            // every chunk, so this value is recomputed each time.
                            request.Headers.Add("passWord", SH1(userName, password, timeStamp));
                            request.Headers.Add("machineName", machineName);
                            request.Headers.Add("GUID", GUID);
                            request.Headers.Add("FileHash", fileHash);
                            request.Headers.Add("fileCompressedSize", fileCompressedSize.ToString());
                            request.Headers.Add("fileUnCompressedSize", fileUnCompressedSize.ToString());
                            request.Headers.Add("BuildNumber", _BuildNumber);
                            request.Headers.Add("Action", "GetChunkOfFile");
                            request.Headers.Add("timeStamp", timeStamp);
                            request.Headers.Add("fileName", encodedFileName);
                            // chunkOffset and chunkSize tell the server which byte range to return
                            // for this request.
                            request.Headers.Add("chunkOffset", fileOffsetFromManager.ToString());
                            request.Headers.Add("chunkSize", chunkSize.ToString());
                            // This sends the size supplied by the caller; the size used locally to
                            // end the loop is read back from the response's fileSize header
                            // instead.
                            request.Headers.Add("fileSize", fileSizeFromManager.ToString());
                            request.Headers.Add("UserID",sUserID);
                            request.Headers.Add("MachineID",sMachineID);
                            request.UserAgent = _userAgent;

                            #endregion


                            //The buffer for downloading into the chunk
                            int innerBufferSize = bufferSize;
                            // Where should we start fillin in the buffer
                            int bufferIndex = 0;
                            // buffer in which we will store the downloaded file and write it into the stream
                            byte[] buffer = new byte[chunkSize];
                            // how many bytes left to be downloaded
                            long fileSizeLeft = 0;
                            //string to hold the timeDifference recieved from the server in case of SyncingTimeStamp Error
                            string timeDifference = string.Empty;


                            _logger.LogToFile("     XspManager DownloadChunks filling headers END", LogActionStatus.None, LogActionType.Timing);

                            _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", LogActionStatus.Begin, LogActionType.Debug);
                            // GetResponse throws WebException on timeouts and error HTTP statuses.
                            // That exception is handled by the outer catch, which retries from
                            // this chunk's offset.
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", LogActionStatus.Begin, LogActionType.Debug);
                                using (Stream responseStream = response.GetResponseStream())
                                {
                                    //Gettings the reponse headers
                                    WebHeaderCollection headers = response.Headers;
                                    //logging the response headers for debugging
                                    LogHeaders(headers);

                                    _logger.LogToFile("     XspManager DownloadChunks after getting ResponseHeaders", LogActionStatus.None, LogActionType.Timing);

                                    //getting the error code out of the response headers
                                    if (headers["errorCode"] != null)
                                    {
                                        // The error code must be present and numeric; a
                                        // non-numeric value makes long.Parse throw, and the outer
                                        // generic catch reports it as InternalException. Storing
                                        // the code in fileSizeLeft is temporary; on success it is
                                        // overwritten with the chunk length.
                                        fileSizeLeft = long.Parse(headers.Get("errorCode"));
                                    }
                                    else
                                    {
                                        // A reply without an error code ends the download with no
                                        // retry; the using blocks close the response stream and
                                        // the local file.
                                        ErrorOccurredInner(DalvoniaErrorCodes.InternalException, "Missing ErrorCode From XSP Server.");
                                        return;
                                    }
                                    // Casting to DalvoniaErrorCodes logs the code's enum name
                                    // rather than a bare number.
                                    _logger.LogToFile("     XspManager DownloadChunks ErrorCode From Server: " + (DalvoniaErrorCodes)Convert.ToInt32(headers["errorCode"]), LogActionStatus.None, LogActionType.Timing);


                                    //Fetch status 

                                    ParseMachineInfo(headers);




                                    // Only NoError leads to reading body bytes; every other code
                                    // goes to the switch below, which ends or restarts the
                                    // download.
                                    if (Convert.ToInt32(headers["errorCode"]) == (int)DalvoniaErrorCodes.NoError)
                                    {
                                        if (headers.Get("fileSize") != null)
                                        {
                                            // If the header is absent, fileSize keeps its earlier
                                            // value, which is 0 before any reply has supplied it.
                                            fileSize = long.Parse(headers.Get("fileSize"));
                                        }

                                        // The number of bytes already read from the server
                                        int bufferRead = 0;

                                        // check that the size of the last chunk does not exceed the size of a chunk
                                        if (fileSize < chunkSize)
                                        {
                                            // A file smaller than one chunk is fetched in a single
                                            // chunk of exactly its size.
                                            chunkSize = (int)fileSize;
                                        }

                                        // Bytes remaining from the current chunk offset. With
                                        // fileSize 2500 and fileOffset 2000, this gives 500, so
                                        // chunkSize drops to 500. chunkSize is a parameter that
                                        // stays changed for later passes and retries.
                                        long fileSizeLeftFromOffset = fileSize - fileOffset;
                                        if (!(fileSizeLeftFromOffset > chunkSize))
                                        {
                                            chunkSize = (int)fileSizeLeftFromOffset;
                                        }
                                        // The per-read size never exceeds the chunk, so a single
                                        // Read cannot be asked for more bytes than the buffer
                                        // holds.
                                        if (chunkSize < innerBufferSize)
                                        {
                                            innerBufferSize = chunkSize;
                                        }

                                        // Counts down the bytes of this chunk that have not been
                                        // read yet.
                                        fileSizeLeft = chunkSize;
                                        // The buffer is sized exactly to the chunk, because the
                                        // write below stores buffer.Length bytes at the chunk
                                        // offset.
                                        buffer = new byte[chunkSize];

                                        //to use when calculating the write speed
                                        int bytesReadInChunk = 0;
                                        // A default DateTime lies far in the past, so the first
                                        // read always passes the 250 ms check and reports progress
                                        // at once.
                                        DateTime firstExecution = new DateTime();
                                        int writenInTimeWindoe = 0;

                                        // When fileSize is 0, chunkSize becomes 0, this loop is
                                        // skipped and zero bytes are written. The outer loop then
                                        // ends, which leaves an empty local file.
                                        while (fileSizeLeft != 0)
                                        {
                                           
                                            try
                                            {
                                                // Read can return fewer bytes than requested, so
                                                // bufferIndex moves forward by the actual count and
                                                // the loop repeats until the chunk is full.
                                                bufferRead = responseStream.Read(buffer, bufferIndex, innerBufferSize);
                                                if (bufferRead == 0)
                                                {
                                                    // A zero-byte read means the stream ended early.
                                                    // Throwing here sends that case to the same handler
                                                    // as a dropped connection.
                                                    throw new IOException("Response stream ended before the chunk was complete.");
                                                }

                                            }
                                            catch (IOException io)
                                            {
                                                
                                                // A read failure closes the local file and aborts
                                                // the request so the connection is released. It then
                                                // reports NetworkConnectionLost with no retry.
                                                fs.Close();
                                                //HttpWebResponse is disposed only when the stream is closed or the
                                                //HttpWebRequest is aborted.
                                                if (request != null)
                                                {
                                                    request.Abort();
                                                }
                                                _logger.LogException("     XspManager Download Chunks IOException: " +
                                                                    io.Message, io);
                                                ErrorOccurredInner(DalvoniaErrorCodes.NetworkConnectionLost, io.Message);                                                
                                                return;
                                            }

                                            // bytesReadInChunk feeds the progress position,
                                            // bufferIndex is where the next Read writes, and
                                            // fileSizeLeft decides when the chunk is complete.
                                            bytesReadInChunk += bufferRead;
                                            bufferIndex += bufferRead;
                                            fileSizeLeft -= bufferRead;

                                            // Shrinks the final read so that bufferIndex plus the
                                            // count stays inside the buffer. For a 1000-byte chunk
                                            // and a 300-byte buffer, the reads are 300, 300, 300
                                            // and then 100.
                                            if (fileSizeLeft < innerBufferSize)
                                            {
                                                innerBufferSize = (int)fileSizeLeft;
                                            }

                                            // Getting to correpsonding offset for the file 
                                            perviousFilesSize = fileOffset + bytesReadInChunk;

                                            // Increment the counter to be 
                                            writenInTimeWindoe += bufferRead;

                                            //Start Progress Report
                                            if (DateTime.Now - firstExecution > new TimeSpan(0, 0, 0, 0, 250) || fileSizeLeft == 0)
                                            {
                                                // Reports at most about every 250 ms, plus once when
                                                // the chunk finishes. The position passed is the
                                                // absolute byte count in the file: with fileOffset
                                                // 2000 and 120 bytes read, it is 2120.
                                                // writenInTimeWindoe is the number of bytes read
                                                // since the previous report.
                                                DownloadProgressInner(file.Value, perviousFilesSize, fileSize, 1, writenInTimeWindoe, false);

                                                //reset time window 
                                                firstExecution = DateTime.Now;
                                                writenInTimeWindoe = 0;
                                            }
                                            // End Progress Report

                                            ThrottleInner();

                                            // Abort the thread 
                                            if (_abortSignal)
                                            {
                                                // The abort flag is checked after every read. The
                                                // partly read chunk is never written, and the local
                                                // file is closed but not deleted.
                                                fs.Close();
                                                //HttpWebResponse is disposed only when the stream is closed or the
                                                //HttpWebRequest is aborted.
                                                if (request != null)
                                                {
                                                    request.Abort();
                                                }

                                                _logger.LogToFile("     XspManager Download Chunks User Abort", LogActionStatus.None, LogActionType.Timing);
                                                DownloadAbortedInner(file.Value);
                                                return;
                                            }
                                        }

                                        // Increment the offset for resuming 
                                        fileOffset += chunkSize;
                                    }
                                    else
                                    {

                                        // The local file is closed before any branch that deletes
                                        // it or starts a retry, which opens the file again.
                                        fs.Close();

                                        switch (Convert.ToInt32(headers["errorCode"]))
                                        {
                                            // A timestamp mismatch is corrected with the server's
                                            // TimeDifference header (an empty string if the header
                                            // is absent). The download is then restarted from this
                                            // chunk's offset, and the local file is kept for the
                                            // retry to reopen. The recursive call runs to
                                            // completion before this call returns.
                                            case (int)DalvoniaErrorCodes.InvalidTimestamp:
                                                {
                                                responseStream.Close();

                                                if (headers.Get("TimeDifference") != null)
                                                {
                                                    timeDifference = headers.Get("TimeDifference");

                                                }

                                                _logger.LogToFile("     XspManager Download Chunks InvalidTimeStamp (Server Side)", LogActionStatus.None, LogActionType.Error);
                                                FixTimeStamp(timeDifference, _TempFolder);

                                                //Retry
                                                if (tries <= _maxNumberToTry)
                                                    GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                                                     files, chunkSize, fileSizeFromManager, fileOffsetFromManager, bufferSize,
                                                                     fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                                                else
                                                    ErrorOccurredInner(DalvoniaErrorCodes.InvalidTimestamp, headers["errorMessage"]);
                                                                     

                                                return;
                                                }
                                            // A server-side I/O failure deletes the partial file
                                            // and reports completion asynchronously through
                                            // BeginInvoke with success false, instead of calling
                                            // ErrorOccurredInner.
                                            case (int)DalvoniaErrorCodes.FailedIo:
                                                File.Delete(file.Value);
                                                _logger.LogToFile("     XspManager Download Chunks IoError (Server Side)", LogActionStatus.None, LogActionType.Error);
                                                ProgressDownloadSingleCompleteInner.BeginInvoke(file.Value, false, DalvoniaErrorCodes.FailedIo, 0, null, null);
                                                return;

                                            // The server-side exception and suspension codes below
                                            // delete the partial local file and pass the server's
                                            // errorMessage to ErrorOccurredInner.
                                            case (int)DalvoniaErrorCodes.InternalException:
                                                File.Delete(file.Value);
                                                _logger.LogToFile("     XspManager Download Chunks Internal Exception (Server Side)", LogActionStatus.None, LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.InternalException, headers["errorMessage"].ToString());                                                 
                                                return;

                                            case (int)DalvoniaErrorCodes.MachineSuspended:
                                                File.Delete(file.Value);
                                                _logger.LogToFile("     XspManager Download Chunks MachineSuspended (Server Side)", LogActionStatus.None, LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.MachineSuspended, headers["errorMessage"].ToString());                                                 
                                                return;

                                            case (int)DalvoniaErrorCodes.AccountSuspended:
                                                File.Delete(file.Value);
                                                _logger.LogToFile("     XspManager Download Chunks AccountSuspended (Server Side)", LogActionStatus.None, LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.AccountSuspended, headers["errorMessage"].ToString());                                                 
                                                return;

                                            case (int)DalvoniaErrorCodes.UserSuspended:
                                                File.Delete(file.Value);
                                                _logger.LogToFile("     XspManager Download Chunks UserSuspended (Server Side)", LogActionStatus.None, LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.UserSuspended, headers["errorMessage"].ToString());                                                 
                                                return;

                                            // Unlike the other failure codes, an expired account
                                            // leaves the partial local file in place.
                                            case (int)DalvoniaErrorCodes.AccountExpired:
                                                _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.None, LogActionType.Error);
                                                ErrorOccurredInner(DalvoniaErrorCodes.AccountExpired, headers["errorMessage"].ToString());                                                 
                                                return;

                                            // Unlisted codes still delete the partial file and are
                                            // passed through to ErrorOccurredInner unchanged.
                                            default:
                                                File.Delete(file.Value);
                                                _logger.LogToFile("     XspManager Download Chunks Default Case (Server Side): " + headers["errorCode"], LogActionStatus.None, LogActionType.Error);
                                                ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(headers["errorCode"]), headers["errorMessage"].ToString());                                                
                                                return;
                                        }

                                    }
                                }

                                response.Close();
                            }


                            //writing down the buffer in the local file
                            try
                            {
                                // Writing at the chunk's absolute offset means a chunk fetched
                                // again on a retry overwrites the same bytes. Flushing after each
                                // chunk keeps the file on disk in step with the chunks already
                                // completed.
                                fs.Seek(fileOffsetFromManager, SeekOrigin.Begin);
                                fs.Write(buffer, 0, buffer.Length);
                                fs.Flush();
                            }
                            catch (IOException io)
                            {
                                // A local write failure reports FailedIo with no retry and leaves
                                // the file as it is.
                                _logger.LogException("     XspManager Download Chunks :: " + io.Message, io);
                                ErrorOccurredInner(DalvoniaErrorCodes.FailedIo, io.Message);
                                return;
                            }
                            catch (WebException we)
                            {
                                // On a WebException the request is aborted, and after a 5-second
                                // pause the method restarts from this chunk's offset, as long as
                                // tries has not passed _maxNumberToTry. Once it has,
                                // NetworkConnectionLost is reported.
                                if (request != null)
                                {
                                    request.Abort();
                                }
                                _logger.LogException("     XspManager Download Chunks :: " + we.Message, we);
                                if (tries <= _maxNumberToTry)
                                {
                                    _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), we);
                                    Thread.Sleep(5000);
                                    GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                                files, chunkSize, fileSizeFromManager, fileOffsetFromManager, bufferSize, fileHash,
                                                fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);

                                   
                                }
                                else
                                    ErrorOccurredInner(DalvoniaErrorCodes.NetworkConnectionLost, we.Message);
                               
                                return;
                            }
                            catch (Exception e)
                            {
                                _logger.LogException("     XspManager Download Chunks :: " + e.Message, e);
                                ErrorOccurredInner(DalvoniaErrorCodes.InternalException, e.Message);
                                return;
                            }

                            //checking if the user issued an abort
                            if (_abortSignal)
                            {
                                // A second abort check between chunks, made after the current
                                // chunk has been written and flushed.
                                fs.Close();
                                DownloadAbortedInner(file.Value);
                                return;
                            }
                        }


                        //close the destination local file
                        fs.Close();

                        // Success is reported synchronously with the final size taken from the
                        // server, after the file has been closed.
                        ProgressDownloadSingleCompleteInner(file.Value, true, DalvoniaErrorCodes.NoError, fileSize);
                        return;

                    }
                }

                catch (WebException e)
                {
                    // Mainly catches failures from GetResponse. The retry passes
                    // fileOffsetFromManager, the offset of the chunk that failed; the new call
                    // rounds it down to a multiple of chunkSize and opens the file without
                    // truncating it.
                    _logger.LogException("     XspManager Download Chunks WebException: " + e.Message, e);
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), e);
                        Thread.Sleep(5000);
                        GetNormalFilesThread(serverPageName, userName, password, machineName, GUID,
                                    files, chunkSize, fileSizeFromManager, fileOffsetFromManager, bufferSize, fileHash,
                                    fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                        
                    }
                    else
                        ErrorOccurredInner(DalvoniaErrorCodes.NetworkConnectionLost, e.Message);
                    
                    return;
                }
                catch (IOException io)
                {
                    // Also covers failures from creating the folders or opening the local file.
                    // These are reported as FailedIo with no retry.
                    _logger.LogException("     XspManager Download Chunks IoError: " + io.Message, io);
                    ErrorOccurredInner(DalvoniaErrorCodes.FailedIo, io.Message);                    
                    return;
                }
                catch (Exception ex)
                {
                    // Any other exception, such as a header value that cannot be parsed, ends the
                    // download as InternalException.
                    _logger.LogException("     XspManager Download Chunks Exception: " + ex.Message, ex);
                    ErrorOccurredInner(DalvoniaErrorCodes.InternalException, ex.Message);                    
                    return;
                }

            }

            _logger.LogToFile("     XspManager Download Chunks", LogActionStatus.End, LogActionType.Timing);

        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Clears _abortSignal first, because an earlier abort would leave it set and stop this run
        /// at its first check. It then calls GetSmallFilesThread directly with a try count of 0.
        /// </summary>
        public void GetSmallFiles(string serverName, string userName, string password, string machineName, string GUID,
                                  GSFile[] gsFiles,string sUserID,string sMachineID)
        {
            _abortSignal = false;

            GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, 0, sUserID, sMachineID);
        }


        #endregion   
    }
}
