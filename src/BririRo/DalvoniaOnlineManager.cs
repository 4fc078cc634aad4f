#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Web;
using JalteTra;
using ICSharpCode.SharpZipLib.Zip;
using LanreNor;

#endregion


namespace BririRo
{
    public partial class DalvoniaOnlineManager: SharedEvents
    {
        #region Private Methods

        /// <summary>
        /// Downloads the file from Link.
        /// </summary>
        /// <param name="psSource">The file source url on server.</param>
        /// <param name="psDestination">The local file destination.</param>
        /// <param name="plFileID">The FileSourceID_DM of the file on the database.</param>
        /// <param name="pbSmallFile">if set to <c>true</c> [pbSmallFile].</param>
        private void vDownloadFromLink(string psSource, string psDestination, ulong plFileID, bool pbSmallFile)
        {
            // nRetryCount counts failed passes. The same value is the input to GetWaitTime for
            // back-off, the count tested against SpeedSamplePopulationLimit, and the count tested
            // against the inner cap of 50.
            int nRetryCount = 0;
            // oLastFired starts at the time of the call, so the first DownloadProgress event comes
            // no sooner than one second after the download begins.
            DateTime oLastFired = DateTime.Now;
            // offset is the number of bytes this call has written to psDestination, and it
            // survives retries. Because it starts at 0, the first pass opens the file with
            // FileMode.Create and drops whatever was there, so a resume only continues bytes
            // fetched earlier within this same call.
            ulong offset = 0;
            var bRetry = false;
            // bIsResumable becomes true only when a positive remote size is known, and the
            // response header check below can clear it again. While it is false, any retry pass
            // ends the call with NET_REQUEST_IO_ERROR instead of downloading again.
            var bIsResumable = false;
                
                // An HTML-encoded ampersand in the link is turned back into a plain one, for
                // example "...?a=1&amp;b=2" becomes "...?a=1&b=2", before the link is used for the
                // size query and the request.
                psSource = psSource.Replace("&amp;", "&");
                
                // fileSize holds the result of GetRemoteFileSize. It is the upper bound in the
                // Range header, the target the read loop compares offset with, and the size passed
                // in progress and success reports.
                long fileSize  = 0;
                try
                {
                    // The destination folder is created before any network work. Any failure here
                    // is logged and reported as NET_REQUEST_IO_ERROR, and nothing is downloaded.
                    var fileDir = Path.GetDirectoryName(psDestination);
                    if (!Directory.Exists(fileDir))
                    {
                        Directory.CreateDirectory(fileDir);
                    }
                }
                catch (Exception e)
                {
                    if (ologger != null)
                        ologger.LogException("Failed creating directory: " + psDestination, e);
                    vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                    return;
                }
                // Ask for the remote size until a positive value comes back, waiting longer after
                // each failure. The count of tries shares the SpeedSamplePopulationLimit cap with
                // the download retries. A positive size is the only case that marks the download
                // as resumable (bIsResumable).
                var sizeCheckRetries = 0;
                do
                {

                    // Abort is checked on every size attempt, so an abort requested during the
                    // back-off sleeps ends the call with DOWNLOAD_ABORTED before any request is
                    // made.
                    if (bDownloadAbort)
                    {
                        onlineObject_DownloadAborted(psDestination);
                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.DOWNLOAD_ABORTED, false, 0, pbSmallFile);
                        return;
                    }
                    // This console line prints the full call stack on every size attempt, not only
                    // on the first.
                    Console.WriteLine("DalvoniaOnlineManager.vDownloadFormLink (1) . getting file size for : {0}\n\n StackTrace:\n{1}", psSource, Environment.StackTrace);
                    fileSize = GetRemoteFileSize(psSource);
                    if (fileSize > 0)
                    {
                        bIsResumable = true;
                    } else
                    {
                        bIsResumable = false;
                        Console.WriteLine("{0} --> Failed (1) Getting Remote File Size Wait to Retry where sizeCheckRetries : {1} ===> Wait time = {2}", DateTime.Now.ToString(),
                        sizeCheckRetries, GetWaitTime(sizeCheckRetries));
                        // The sleep uses the count before it is incremented, so the first failed
                        // attempt waits GetWaitTime(0), the second waits GetWaitTime(1), and so
                        // on. If every attempt fails, the download still goes ahead, with
                        // bIsResumable false and fileSize set to the last value returned.
                        Thread.Sleep(GetWaitTime(sizeCheckRetries));
                        sizeCheckRetries++;
                    }

                } while (( !bIsResumable ) && ( sizeCheckRetries < SpeedSamplePopulationLimit));
                
            
                if (ologger != null)
                {
                    ologger.LogToFile("File Size: " + fileSize);
                    ologger.LogToFile("Is File Resumable: " + bIsResumable);
                }


                // This loop condition is tested only when the inner do loop has finished. Inside
                // one run of the inner loop, only the cap of 50 applies.
                while (nRetryCount < SpeedSamplePopulationLimit)
                {
                    HttpWebRequest myHttpWebRequest = null;
                    try
                    {
                        // bRetry is cleared only here, before the inner loop, and not at the start
                        // of each pass. Once a retry sets it, it stays set until the offset ==
                        // fileSize check clears it. So a pass that reads the rest of the file
                        // after a retry does not report success itself; the next pass finds the
                        // file complete and reports it.
                        bRetry = false;
                        do
                        {
                            try
                            {
                                // ServerCertificateValidationCallback is a static, process-wide
                                // setting, so this assignment, repeated on every pass, affects
                                // every HTTPS request in the process that goes through
                                // ServicePointManager. The lambda accepts a server certificate
                                // only when SslPolicyErrors is None.
                                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                                
                                // A retry pass cannot continue from offset without a known size
                                // and range support. In that case the call ends with
                                // NET_REQUEST_IO_ERROR rather than starting the file over.
                                if (( nRetryCount > 0 ) && ( !bIsResumable ))
                                {
                                    Debug.Print("vDownloadFromLink : {0} ==> nRetryCount = {1}, and it's NOT resumable Send IOError then Exit \n\n", psDestination, nRetryCount);
                                    onlineObject_DownloadAborted(psDestination);
                                    vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                                    return;
                                }
                                if (bDownloadAbort)
                                {
                                    onlineObject_DownloadAborted(psDestination);
                                    vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.DOWNLOAD_ABORTED, false, 0, pbSmallFile);
                                    return;
                                }
                                // On a retry pass the size is asked for again. A positive value
                                // replaces fileSize and marks the download resumable. A result of
                                // exactly -1 keeps the earlier fileSize and flag. Any other
                                // non-positive value ends the call with NET_REQUEST_IO_ERROR.
                                // Example: a first query of 5,000,000 followed by -1 on the retry
                                // lets this pass continue against 5,000,000.
                                if (nRetryCount > 0)
                                {
                                    Console.WriteLine("DalvoniaOnlineManager.vDownloadFormLink (2) . getting file size for : {0}", psSource);
                                    var tempFileSize = this.GetRemoteFileSize(psSource);
                                    Debug.Print("vDownloadFromLink : {0} ==> nRetryCount {1} , remote File Size retrieved : {2}", psDestination, nRetryCount, tempFileSize);
                                    if (tempFileSize > 0)
                                    {
                                        fileSize = tempFileSize;
                                        bIsResumable = true;
                                    }
                                    else
                                    {
                                        if (tempFileSize != -1)
                                        {
                                            onlineObject_DownloadAborted(psDestination);
                                            vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                                            return;
                                        }
                                    }
                                }
                                if (ologger != null)
                                    ologger.LogToFile("Start Download From Link for the file  :::" + psSource + "nRetryCount ::: " + nRetryCount);
                                // A fresh request is built on every pass. The timeout of 3600*1000
                                // ms, one hour, covers waiting for GetResponse; reads from the
                                // response stream are governed by ReadWriteTimeout, which is left
                                // at its default.
                                myHttpWebRequest = (HttpWebRequest)WebRequest.Create(psSource);
                                myHttpWebRequest.Timeout = 3600*1000;
                                myHttpWebRequest.Method = "GET";
                                
                                if (ologger != null) ologger.LogToFile("Current offset: " + offset);

                                Debug.Print("vDownloadFromLink : {0} ==> Current offset {1}", psDestination, offset);

                                // offset is non-zero only when an earlier pass of this call has
                                // already written bytes, so only retry passes add a Range header.
                                if (offset != 0)
                                {

                                    // If earlier passes have already written the whole length,
                                    // success is reported without sending the request. The break
                                    // leaves the inner loop with bRetry false, so the outer
                                    // finally sets oDownloadFromLinkComplete and the outer loop
                                    // ends.
                                    if (offset == (ulong)fileSize)
                                    {
                                        Debug.Print("vDownloadFromLink : {0} ==> offset = fileSize = {1}, Send Success, cancel Retrying, Break the loop\n\n", psDestination, fileSize);

                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NoError, true, fileSize, pbSmallFile);
                                        bRetry = false;
                                        break;
                                    }

                                    if (ologger != null)
                                    {
                                        ologger.LogToFile("Start reading stream from offset: " + offset);
                                    }

                                    // AddRange(from, to) sets the header to "bytes=from-to".
                                    // Example: offset 4,000,000 and fileSize 10,000,000 give
                                    // "Range: bytes=4000000-10000000". Without a positive size, a
                                    // partly written file cannot be continued, so the call ends
                                    // with NET_REQUEST_IO_ERROR.
                                    if (fileSize > 0)
                                    {
                                        Debug.Print("vDownloadFromLink : fileSize > 0 AddRangeHeaderHack from ({0}, {1}) ==> nRetryCount", offset, fileSize);
                                        myHttpWebRequest.AddRange((long)offset, fileSize);
                                    }
                                    else
                                    {
                                        onlineObject_DownloadAborted(psDestination);
                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                                        return;
                                    }



                                    Debug.Print("vDownloadFromLink : Getting File Range in modified Request ==> {0} ",
                                        myHttpWebRequest.Headers["Range"]);

                                    // Reading the Range header only feeds the log, so a failure
                                    // here is ignored and does not stop the pass.
                                    try
                                    {
                                        if (ologger != null) ologger.LogToFile("File Range: " + myHttpWebRequest.Headers["Range"]);
                                    }
                                    catch (Exception rangeException)
                                    {

                                    }
                                }
                                // GetResponse reports timeouts, connection failures and HTTP error
                                // statuses by throwing WebException, which the handler below turns
                                // into a retry.
                                using (var webresponse = (HttpWebResponse)myHttpWebRequest.GetResponse())
                                {
                                    // The comparison ignores case. A response without the header
                                    // gives null, which compares unequal to "bytes", so
                                    // acceptRange is false.
                                    bool acceptRange = string.Compare(webresponse.Headers["Accept-Ranges"], "bytes", true) == 0;
                                    if (ologger != null) ologger.LogToFile("Stream Accepts Ranges: "+acceptRange);
                                    Debug.Print("vDownloadFromLink : ResponseStream Accepts ranges {0}", acceptRange);
                                    // With &= this line can only turn resumption off, never on. A
                                    // server that does not advertise "bytes" disables it for the
                                    // rest of the call: the read loop then stops at the first
                                    // empty read, and a later retry pass fails at the resumable
                                    // check above.
                                    bIsResumable &= acceptRange;
                                    try
                                    {
                                        if (ologger != null)
                                        {
                                            ologger.LogToFile(String.Format("File: \"{0}\" has Content Length= {1} bytes ### " +
                                                                            "will be downloaded to \"{2}\"", psSource,
                                                                            fileSize, psDestination));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.Print("vDownloadFromLink_Mac_Win FileID : {0} , Destination {1} , Failed to Log \n Exception : {2} ",plFileID,psDestination, ex.Message);
                                    }
                                    

                                    Debug.Print("vDownloadFromLink FileID : {0} , Destination {1} , Open Reading Remote Source at \n\t {2} ", plFileID, psDestination, psSource);
                                    using (Stream objStream = webresponse.GetResponseStream())
                                    {
                                        
                                        // If there is no response stream, reading and writing are
                                        // skipped. Unless a retry is pending, the code after the
                                        // block still reports NoError.
                                        if (objStream != null)
                                        {
                                            
                                            Debug.Print("vDownloadFromLink FileID : {0} , Create Dest File Stream {1}, offset {2}", plFileID, psDestination, offset);
                                            // Append is used once bytes are on disk, so new data
                                            // lands after them; the first pass uses Create, which
                                            // truncates the file. FileShare.ReadWrite lets other
                                            // code open the file while it grows.
                                            using (FileStream objFileStream = new FileStream(psDestination, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                                            {
                                                int nBytesReaded = 0;
                                                // Each Read fills at most this 1 MiB buffer and may
                                                // return fewer bytes. Only nBytesReaded bytes are
                                                // written.
                                                byte[] arrBuffer = new byte[1048576];
                                                var readResult = true;

                                                if (offset != 0)
                                                {
                                                    if (ologger != null)
                                                    {
                                                        ologger.LogToFile("Start writing stream from offset: " + offset);
                                                    }
                                                    Debug.Print("vDownloadFromLink File destination : {0} , seek local stream to position : {1}", psDestination, offset);
                                                    // In Append mode the stream already sits at the end
                                                    // of the file, so this assignment matches only while
                                                    // the file length equals offset. FileMode.Append
                                                    // refuses a position before the end with an
                                                    // IOException, which the IOException handler below
                                                    // turns into a retry.
                                                    objFileStream.Position = (long)offset;
                                                }
                                                if (ologger != null) ologger.LogToFile("Begin reading response");
                                                Debug.Print("vDownloadFromLink Begin reading Response");
                                                // The loop keeps running on a zero-byte read only
                                                // while the download is resumable, the file exists
                                                // and offset is still below fileSize, so the body
                                                // can turn an early end of stream into a retry. A
                                                // stream that ends at offset == fileSize, or any end
                                                // when the download is not resumable, leaves the
                                                // loop normally.
                                                while (( nBytesReaded = objStream.Read(arrBuffer, 0, arrBuffer.Length) ) > 0 || ( ( File.Exists(psDestination) && offset < (ulong)fileSize ) & bIsResumable ))
                                                {
                                                    Debug.Print("vDownloadFromLink : {0} ==> Just read {1} bytes from Response Stream", psDestination, nBytesReaded);
                                                    // These two checks fire on the same read. The first
                                                    // zero-byte read clears readResult, and the second
                                                    // check then sees it, so a single early end of
                                                    // stream is enough to start a retry.
                                                    if (readResult && nBytesReaded == 0)
                                                    {
                                                        readResult = false;

                                                    }
                                                    if (!readResult && nBytesReaded == 0)
                                                    {
                                                        // The retry increments the count, closes both
                                                        // streams, aborts the request, sleeps GetWaitTime
                                                        // with the new count, and breaks out of the read
                                                        // loop. Because bRetry is now set, the code after
                                                        // the loop skips the completion report, and the
                                                        // inner do loop starts a new pass that asks for the
                                                        // size again and requests a Range from offset.
                                                        nRetryCount++;
                                                        if (ologger != null)
                                                        {
                                                            ologger.LogError("Last bytes read = 0, retrying reading from url. Current Retry count: " + nRetryCount);
                                                        }
                                                        Debug.Print("vDownloadFromLink : {0} ==> Last bytes read = 0, retrying reading from url. Current Retry count {1}", psDestination, nRetryCount);
                                                        bRetry = true;
                                                        if (objStream != null) objStream.Close();
                                                        if (objFileStream != null) objFileStream.Close();
                                                        if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                                        if (ologger != null)
                                                        {
                                                            ologger.LogToFile("Current offset: " + offset);
                                                            try
                                                            {
                                                                ologger.LogToFile("Downloaded File Size: " + (new FileInfo(psDestination)).Length);
                                                            }
                                                            catch (Exception) { }
                                                        }
                                                        Debug.Print("vDownloadFromLink : {0} ==> Sleeping Current Thread for current retry Count {1} with WaitTime {2}....\n\n", psDestination, nRetryCount, GetWaitTime(nRetryCount));
                                                        

                                                            Thread.Sleep(GetWaitTime(nRetryCount));

                                                            break;
                                                    }

                                                    Debug.Print("vDownloadFromLink :  ==> Wait For ResumeSignal");
                                                    // WaitOne blocks before each chunk is written, so
                                                    // the download only moves on while ResumeSignal lets
                                                    // it return. A chunk already read waits in arrBuffer
                                                    // during that time.
                                                    ResumeSignal.WaitOne();
                                                    Debug.Print("vDownloadFromLink : ==> Wait END for ResumeSignal");

                                                    // Abort is checked after the wait, so an abort
                                                    // requested during a pause takes effect before the
                                                    // pending chunk is written. This path reports
                                                    // fileSize rather than 0 as the size.
                                                    if (bDownloadAbort)
                                                    {
                                                        try
                                                        {
                                                            objFileStream.Close();
                                                        }
                                                        catch { }
                                                        onlineObject_DownloadAborted(psDestination);
                                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.DOWNLOAD_ABORTED, false, fileSize, pbSmallFile);
                                                        Debug.Print("vDownloadFromLink FileID : {0} , Download {1} ABORTED. Exit ", plFileID, psDestination);
                                                        return;
                                                    }

                                                    try
                                                    {
                                                        Debug.Print("vDownloadFromLink : {0} ==> Now write the downloaded buffer with size {1} to local stream, with the offset will be {2} \n\n", psDestination, nBytesReaded, offset + (ulong)nBytesReaded);
                                                        // offset advances only after Write returns, so it
                                                        // matches the bytes this call has put in the file
                                                        // and is where the next Range starts.
                                                        objFileStream.Write(arrBuffer, 0, nBytesReaded); offset += (ulong)nBytesReaded;
                                                    }
                                                    catch (IOException iOEx)
                                                    {
                                                        // A write failure on the local file is not retried.
                                                        // The call ends with NET_REQUEST_IO_ERROR. The
                                                        // return passes through the outer finally, which
                                                        // sets oDownloadFromLinkComplete only if bRetry is
                                                        // false at that moment.
                                                        Console.WriteLine("********* vDownloadFromLink FileID : {0} , EXCEPTION while writing to local file  {1}\n {2}", plFileID, psDestination, iOEx.Message);
                                                        if (objStream != null) objStream.Close();
                                                        if (objFileStream != null) objFileStream.Close();
                                                        if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                                                        return;
                                                    }

                                                    // actualDownloaded is a class field updated with
                                                    // Interlocked so downloads on other threads can add
                                                    // to it. It grows by the bytes written in this call
                                                    // across all passes.
                                                    Interlocked.Add(ref actualDownloaded, nBytesReaded);
                                                    Debug.Print("vDownloadFromLink : {0} ==> ActualDownloaded So Far {1}", psDestination, actualDownloaded);
                                                    if (DownloadProgress != null)
                                                    {

                                                        // Progress fires at most once per 1000 ms. With a
                                                        // fast link, chunks read within that second are not
                                                        // reported on their own. The event is raised
                                                        // directly: BeginInvoke refuses an event with more
                                                        // than one subscriber.
                                                        lock (DownloadProgress)
                                                        {
                                                            // Example: if oLastFired is T and chunks finish at
                                                            // T+0.3 s, T+0.7 s and T+1.2 s, only the third
                                                            // raises the event, and oLastFired moves to T+1.2 s.
                                                            // The reported progress is objFileStream.Length, the
                                                            // bytes in the file including earlier passes,
                                                            // measured against fileSize.
                                                            var dtNow = DateTime.Now;
                                                            var vShortInterval = new TimeSpan(0, 0, 0, 0, 1000);
                                                            if (dtNow >= oLastFired.Add(vShortInterval))
                                                            {
                                                                DownloadProgress(psDestination, objFileStream.Length, fileSize,
                                                                                             1, 0L, plFileID, false);
                                                                oLastFired = dtNow;
                                                            }


                                                        }
                                                    }
                                                }

                                                // This cleanup runs whether the loop ended normally
                                                // or through the retry break. The closes repeat
                                                // those of the retry branch and of the enclosing
                                                // using blocks.
                                                Debug.Print("*** Finished Downloading FileSourceID : {0} , Destination {1} ", plFileID, psDestination);
                                                if (objStream != null) objStream.Close();
                                                if (objFileStream != null)
                                                {
                                                    try
                                                    {
                                                        objFileStream.Close();
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                                objFileStream.Close();
                                                // The final size is logged only when no retry is
                                                // pending. A failure to read the file size is
                                                // ignored.
                                                if (!bRetry)
                                                {
                                                    if (ologger != null) ologger.LogToFile(" Download Complete for the file  :::" + psDestination);
                                                    Debug.Print("vDownloadFromLink : {0} ==> Download Complete\n\n", psDestination);
                                                    try
                                                    {
                                                        FileInfo fi = new FileInfo(psDestination);
                                                        Debug.Print("vDownloadFromLink : {0} ==> Actual Download Size : {1} bytes\n\n", psDestination, fi.Length);
                                                        if (ologger != null)
                                                        {
                                                            ologger.LogToFile(string.Format("File download finished: \"{0}\" ### " +
                                                                                            "actual download size: {1} bytes",
                                                                                            psDestination, fi.Length));
                                                        }

                                                    }
                                                    catch (Exception fileException)
                                                    {

                                                    }
                                                }
                                            }//End of wrting stream in file
                                            objStream.Close();
                                        }//End of objStream Not Null
                                    }//end of reading from stream

                                    // Success is sent only when no retry is pending. After a
                                    // retry, bRetry stays set, so completion comes instead from
                                    // the offset == fileSize check on the next pass.
                                    if (!bRetry)
                                    {
                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NoError, true, fileSize, pbSmallFile);
                                    }
                                    webresponse.Close();
                                }//end of Using GetResponse

                                // This break leaves the inner do loop. With bRetry false, the
                                // outer loop ends as well.
                                if (!bRetry)
                                {
                                    break;
                                }
                            }
                            catch (IOException iOException)
                            {
                                Console.WriteLine(
                                    "IOException ::: Connection Error Downloading file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                                    iOException.Message, psDestination);
                                if (ologger != null)
                                    ologger.LogToFile(
                                                      "IOException ::: Connection Error Downloading file from link  Exc Message :::" +
                                                      iOException.Message + " fileName ::: " + psDestination);
                                //Abort the request for this exception
                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                // For an IOException the count is incremented before the sleep, so
                                // starting from 0 the wait is GetWaitTime(1). offset is kept, so
                                // the next pass resumes from there if the download is still
                                // resumable.
                                nRetryCount++;
                                Debug.Print("{0} --> On IOException Wait to Retry where sizeCheckRetries : {1} ===> Wait time = {2}", DateTime.Now.ToString(),
                                    nRetryCount, GetWaitTime(nRetryCount));
                                Thread.Sleep(GetWaitTime(nRetryCount));
                                bRetry = true;
                                
                            }
                            catch (UnauthorizedAccessException unauthorizedAccessException)
                            {
                                Console.WriteLine(
                                    "Downloading file from link ... Unauthorized Exception file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                                    unauthorizedAccessException.Message, psDestination);
                                if (ologger != null)
                                    ologger.LogToFile(
                                                      "Downloading file from link ... IO Exception while writing to local file Exc Message :::" +
                                                      unauthorizedAccessException.Message + "fileName ::: " + psDestination);
                                //Abort the request for this exception
                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                // Access denied on the local side is not retried. The call reports
                                // NET_REQUEST_IO_ERROR and leaves the inner loop. bRetry is left
                                // as it was, so if an earlier pass set it, the finally does not
                                // signal and the outer loop runs another inner loop.
                                vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                                break;
                            }

                            catch (WebException webException)
                            {
                                Console.WriteLine(
                                    "WebException ::: Connection Error Downloading file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                                    webException.Message, psDestination);
                                if (ologger != null)
                                    ologger.LogToFile(" WebException ::: Connection Error Downloading file from link  Exc Message :::" +
                                                      webException.Message + "fileName ::: " + psDestination);
                                //Abort the request for this exception
                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                Debug.Print("{0} --> On WebException Wait to Retry where sizeCheckRetries : {1} ===> Wait time = {2}", DateTime.Now.ToString(),
                                            nRetryCount, GetWaitTime(nRetryCount));
                                // For a WebException the sleep comes before the increment, the
                                // reverse of the IOException handler: starting from 0 it waits
                                // GetWaitTime(0), and then the count becomes 1.
                                Thread.Sleep(GetWaitTime(nRetryCount));
                                nRetryCount++;
                                
                                bRetry = true;
                            }
                            finally
                            {


                            }
                        } while (bRetry && nRetryCount < 50);
                    }

                    catch (Exception generalException)
                    {
                        Console.WriteLine(
                            "General Exception while Downloading file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                            generalException.Message, psDestination);
                        if (ologger != null)
                            ologger.LogToFile(" General Exception while Downloading file from link   Exc Message :::" +
                                              generalException.Message);
                        // Any other exception ends the call. It is reported through
                        // vSendErrorMessage with NET_REQUEST_GENERAL_ERROR, not through
                        // vSendCompleteForDownloadFromLink.
                        vSendErrorMessage(DalvoniaErrorCodes.NET_REQUEST_GENERAL_ERROR, generalException.Message);
                        break;
                    }
                    catch
                    {

                        if (ologger != null)
                            ologger.LogToFile("Native Exception while Downloading file from link ");
                        break;
                    }
                    finally
                    {
                        // This finally runs on every exit from the try, including the returns
                        // inside it. It signals oDownloadFromLinkComplete only when no retry is
                        // pending at that moment.
                        if (!bRetry)
                            oDownloadFromLinkComplete.Set();
                    }
                    // With a retry still pending, the outer loop runs again if nRetryCount is
                    // under SpeedSamplePopulationLimit; otherwise the loop falls through to the
                    // final check.
                    if (!bRetry)
                    {
                        break;
                    }
                }//End of While

            Debug.Print("vDownloadFromLink : {0} ==> At the end nRetryCount = {1}\n\n\n", psDestination, nRetryCount);

            // A count at or past SpeedSamplePopulationLimit ends the call with the aborted
            // callback and NET_REQUEST_IO_ERROR. Otherwise only a console banner is printed, since
            // the outcome was already reported inside the loop.
            if (nRetryCount >= SpeedSamplePopulationLimit)//retry just 10 times
            {
                Debug.Print("vDownloadFromLink : {0} ==> As nRetryCount is more than 9, Send IOError... then Exit\n\n\n", psDestination, nRetryCount);
                onlineObject_DownloadAborted(psDestination);
                vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
            }
            else
            {
                Console.WriteLine("\n\n\n************************************************************************************");
                Console.WriteLine("FINISHED vDownloadFromLink_Mac_Win thread for File {0}",psDestination);
                Console.WriteLine("************************************************************************************");
            }
        }

        
  
        /// <summary>
        /// Runs the same request, read and write cycle as vDownloadFromLink, but with no size
        /// query, Range header or Append mode, so every pass recreates the file and reads from the
        /// first byte. fileSize is never assigned, so it stays 0 in the log, progress and
        /// completion calls. Neither directory creation nor the "&amp;amp;" rewrite of psSource
        /// happens here.
        /// </summary>
        private void vDownloadFromLink_No_Resume(string psSource, string psDestination, ulong plFileID, bool pbSmallFile)
        {
            // nRetryCount drives GetWaitTime back-off and is tested against
            // SpeedSamplePopulationLimit and the inner cap of 50. oLastFired starts at the time of
            // the call, so the first progress event comes no sooner than one second in.
            int nRetryCount = 0;
            DateTime oLastFired = DateTime.Now;
            var bRetry = false;

                var fileSize = 0L;
                // This loop condition is tested only when the inner do loop has finished, so
                // inside the inner loop only the cap of 50 applies.
                while (nRetryCount < SpeedSamplePopulationLimit)
                {
                    HttpWebRequest myHttpWebRequest = null;
                    try
                    {
                        do
                        {
                            try
                            {
                                // Here bRetry is cleared at the start of every pass, unlike in
                                // vDownloadFromLink, so a pass that reaches the end after earlier
                                // failures reports success itself.
                                bRetry = false;
                                // This sets the same process-wide static callback on every pass;
                                // the lambda accepts a certificate only when SslPolicyErrors is
                                // None.
                                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                                // Abort is checked once per pass before the request, and again
                                // before each chunk is written.
                                if (bDownloadAbort)
                                {
                                    onlineObject_DownloadAborted(psDestination);
                                    vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.DOWNLOAD_ABORTED, false, 0, pbSmallFile);
                                    return;
                                }
                                if (ologger != null) ologger.LogToFile("Start Download From Link for the file  :::" + psSource + "nRetryCount ::: " + nRetryCount);

                                // A fresh request is built on every pass with no Range header, so
                                // the server sends the whole resource each time. The one-hour
                                // timeout covers waiting for GetResponse.
                                myHttpWebRequest = (HttpWebRequest)WebRequest.Create(psSource);

                                myHttpWebRequest.Timeout = 3600*1000;
                                myHttpWebRequest.Method = "GET";
                                
                                using (var webresponse = (HttpWebResponse)myHttpWebRequest.GetResponse())
                                {
                                    try
                                    {
                                        if (ologger != null)
                                        {
                                            ologger.LogToFile(String.Format("File: \"{0}\" has Content Length= {1} bytes ### " +
                                                                            "will be downloaded to \"{2}\"", psSource,
                                                                            fileSize, psDestination));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.Print(
                                            "vDownloadFromLink_Mac_Win FileID : {0} , Destination {1} , Failed to Log \n Exception : {2} ",
                                            plFileID, psDestination, ex.Message);
                                    }

                                    Debug.Print("vDownloadFromLink FileID : {0} , Destination {1} , Open Reading Remote Source at \n\t {2} ", plFileID, psDestination, psSource);
                                    using (Stream objStream = webresponse.GetResponseStream())
                                    {
                                        if (objStream != null)
                                        {
                                            Debug.Print("vDownloadFromLink FileID : {0} , Create Dest File Stream {1}", plFileID, psDestination);
                                            // FileMode.Create truncates the file, so a pass that
                                            // follows an exception discards the bytes of the
                                            // earlier pass and starts over.
                                            using (FileStream objFileStream = new FileStream(psDestination, System.IO.FileMode.Create, System.IO.FileAccess.Write, FileShare.ReadWrite))
                                            {
                                                int nBytesReaded = 0;
                                                byte[] arrBuffer = new byte[1048576];
                                                var readResult = true;
                                                if (ologger != null) ologger.LogToFile("Begin reading response");
                                                // The FileStream above has just created the file, so
                                                // File.Exists is true and a zero-byte read still
                                                // enters the body, where the end of the stream is
                                                // handled.
                                                while (( nBytesReaded = objStream.Read(arrBuffer, 0, arrBuffer.Length) ) > 0 ||
                                                       File.Exists(psDestination))
                                                {
                                                    // Both checks fire on the first zero-byte read, so a
                                                    // normal end of stream counts as one increment of
                                                    // nRetryCount and a GetWaitTime sleep. bRetry is not
                                                    // set here, so after the break the code below treats
                                                    // the pass as finished and reports NoError. Example:
                                                    // a clean download that starts at count 0 leaves
                                                    // nRetryCount at 1 and sleeps GetWaitTime(1) before
                                                    // success is sent.
                                                    if (readResult && nBytesReaded == 0) readResult = false;

                                                    if (!readResult && nBytesReaded == 0)
                                                    {
                                                        nRetryCount++;
                                                        if (ologger != null)
                                                        {
                                                            ologger.LogError(
                                                                "Last bytes read = 0, retrying reading from url. Current Retry count: " + nRetryCount);
                                                        }
                                                        if (objStream != null) objStream.Close();
                                                        if (objFileStream != null) objFileStream.Close();
                                                        if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                                        if (ologger != null)
                                                        {
                                                            try
                                                            {
                                                                ologger.LogToFile(
                                                                    "Downloaded File Size: " +
                                                                    ( new FileInfo(psDestination) ).Length);
                                                            }
                                                            catch (Exception) { }
                                                        }
                                                        Thread.Sleep(GetWaitTime(nRetryCount));
                                                        if (ologger != null) ologger.LogError("Break reading file , With retry count : " + nRetryCount);
                                                        break;
                                                    }

                                                    // WaitOne blocks before each chunk is written, so
                                                    // the download only moves on while ResumeSignal lets
                                                    // it return.
                                                    ResumeSignal.WaitOne();
                                                    // Abort is checked after the wait, so an abort
                                                    // requested during a pause takes effect before the
                                                    // pending chunk is written. The size reported is
                                                    // fileSize, which is 0 here.
                                                    if (bDownloadAbort)
                                                    {
                                                        try
                                                        {
                                                            objFileStream.Close();
                                                        }
                                                        catch { }
                                                        onlineObject_DownloadAborted(psDestination);
                                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.DOWNLOAD_ABORTED, false, fileSize, pbSmallFile);
                                                        Debug.Print("vDownloadFromLink FileID : {0} , Download {1} ABORTED. Exit ", plFileID, psDestination);
                                                        return;
                                                    }

                                                    try
                                                    {
                                                        // No offset is kept here. The bytes written so far
                                                        // in this pass are objFileStream.Length, which is
                                                        // what the progress event reports.
                                                        objFileStream.Write(arrBuffer, 0, nBytesReaded);
                                                    }
                                                    catch (IOException iOEx)
                                                    {
                                                        // A write failure on the local file is not retried.
                                                        // The call ends with NET_REQUEST_IO_ERROR, and the
                                                        // outer finally signals oDownloadFromLinkComplete
                                                        // because bRetry is false.
                                                        Console.WriteLine(
                                                            "********* vDownloadFromLink FileID : {0} , Download {1}  EXCEPTION\n {2}", plFileID, psDestination, iOEx.Message);
                                                        if (objStream != null) objStream.Close();
                                                        if (objFileStream != null) objFileStream.Close();
                                                        if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                                                        return;
                                                    }

                                                    // The counter grows by every pass's bytes, so a
                                                    // download that restarts after an exception adds the
                                                    // bytes it reads again.
                                                    Interlocked.Add(ref actualDownloaded, nBytesReaded);

                                                    if (DownloadProgress != null)
                                                    {

                                                        lock (DownloadProgress)
                                                        {
                                                            var dtNow = DateTime.Now;
                                                            var vShortInterval = new TimeSpan(0, 0, 0, 0, 1000);
                                                            if (dtNow >= oLastFired.Add(vShortInterval))
                                                            {
                                                                // BeginInvoke runs the handler on another thread and
                                                                // the read loop does not wait for it, unlike the
                                                                // direct call in vDownloadFromLink. It is still
                                                                // throttled to once per second, and the total passed
                                                                // is fileSize, which is 0.
                                                                DownloadProgress.BeginInvoke(psDestination, objFileStream.Length, fileSize,
                                                                                             1, 0L, plFileID, false, null, null);
                                                                oLastFired = dtNow;
                                                            }


                                                        }
                                                    }

                                                }

                                                // This cleanup runs after both a normal loop exit
                                                // and the end-of-stream break. The closes repeat
                                                // those of that branch and of the enclosing using
                                                // blocks.
                                                Debug.Print("*** Finished Downloading FileSourceID : {0} , Destination {1} ", plFileID, psDestination);
                                                if (objStream != null) objStream.Close();
                                                if (objFileStream != null)
                                                {
                                                    try
                                                    {
                                                        objFileStream.Close();
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                                objFileStream.Close();
                                                // bRetry is always false at this point, because the
                                                // end-of-stream branch does not set it, so the final
                                                // size is logged after every pass that reads to the
                                                // end.
                                                if (!bRetry)
                                                {
                                                    if (ologger != null) ologger.LogToFile(" Download Complete for the file  :::" + psDestination);

                                                    try
                                                    {
                                                        FileInfo fi = new FileInfo(psDestination);
                                                        if (ologger != null)
                                                        {
                                                            ologger.LogToFile(String.Format("File download finished: \"{0}\" ### " +
                                                                                            "actual download size: {1} bytes",
                                                                                            psDestination, fi.Length));
                                                        }

                                                    }
                                                    catch (Exception fileException)
                                                    {

                                                    }
                                                }
                                            }//End of wrting stream in file
                                            objStream.Close();
                                        }//End of objStream Not Null
                                    }//end of reading from stream
                                    if (!bRetry)
                                    {
                                        Debug.Print("Response stream has been read, Send Download complete with SUCCESS for file : {0}", psDestination);
                                        // Success is reported with fileSize, which is 0 here,
                                        // rather than with the number of bytes written.
                                        vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NoError, true, fileSize, pbSmallFile);
                                    }
                                    webresponse.Close();
                                }//end of Using GetResponse

                                // This break leaves the inner loop, and since bRetry is false, the
                                // finally below signals completion and the outer loop ends.
                                if (!bRetry)
                                {
                                    break;
                                }
                            }
                            catch (IOException iOException)
                            {
                                Console.WriteLine(
                                    "IOException ::: Connection Error Downloading file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                                    iOException.Message, psDestination);
                                if (ologger != null)
                                    ologger.LogToFile(
                                                      "IOException ::: Connection Error Downloading file from link  Exc Message :::" +
                                                      iOException.Message + " fileName ::: " + psDestination);
                                //Abort the request for this exception
                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                // For an IOException the count is incremented before the sleep, so
                                // starting from 0 the wait is GetWaitTime(1). The next pass begins
                                // the file again from the first byte.
                                nRetryCount++;
                                Thread.Sleep(GetWaitTime(nRetryCount));
                                bRetry = true;

                            }
                            catch (UnauthorizedAccessException unauthorizedAccessException)
                            {
                                Console.WriteLine(
                                    "Downloading file from link ... Unauthorized Exception file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                                    unauthorizedAccessException.Message, psDestination);
                                if (ologger != null)
                                    ologger.LogToFile(
                                                      "Downloading file from link ... IO Exception while writing to local file Exc Message :::" +
                                                      unauthorizedAccessException.Message + "fileName ::: " + psDestination);
                                //Abort the request for this exception
                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                // Access denied on the local side is not retried. bRetry is still
                                // false from the start of the pass, so after this break the
                                // finally signals completion and the outer loop stops.
                                vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                                break;
                            }

                            catch (WebException webException)
                            {
                                Console.WriteLine(
                                    "WebException ::: Connection Error Downloading file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                                    webException.Message, psDestination);
                                if (ologger != null)
                                    ologger.LogToFile(" WebException ::: Connection Error Downloading file from link  Exc Message :::" +
                                                      webException.Message + "fileName ::: " + psDestination);
                                //Abort the request for this exception
                                if (myHttpWebRequest != null) myHttpWebRequest.Abort();
                                // For a WebException the sleep comes before the increment:
                                // starting from 0 it waits GetWaitTime(0), and then the count
                                // becomes 1.
                                Thread.Sleep(GetWaitTime(nRetryCount));
                                nRetryCount++;
                                bRetry = true;
                            }
                            finally
                            {


                            }
                        } while (bRetry && nRetryCount < 50);
                        // This line is printed every time the do loop ends without a return or an
                        // escaping exception: after success, after the access-denied break, or
                        // when the count reaches 50.
                        Console.WriteLine("After While retrying 50 times");
                    }

                    catch (Exception generalException)
                    {
                        Console.WriteLine(
                            "General Exception while Downloading file from link \n Exc Message ::: {0} \n\n filename : {1}\n\n",
                            generalException.Message, psDestination);
                        if (ologger != null)
                            ologger.LogToFile(" General Exception while Downloading file from link   Exc Message :::" +
                                              generalException.Message);
                        // Any other exception ends the call. It is reported through
                        // vSendErrorMessage with NET_REQUEST_GENERAL_ERROR, not through
                        // vSendCompleteForDownloadFromLink.
                        vSendErrorMessage(DalvoniaErrorCodes.NET_REQUEST_GENERAL_ERROR, generalException.Message);
                        break;
                    }
                    catch
                    {

                        if (ologger != null)
                            ologger.LogToFile("Native Exception while Downloading file from link ");
                        break;
                    }
                    finally
                    {
                        // This finally runs on every exit from the try, including the returns
                        // inside it, and signals oDownloadFromLinkComplete only when no retry is
                        // pending at that moment.
                        if (!bRetry)
                            oDownloadFromLinkComplete.Set();
                    }
                    if (!bRetry)
                    {
                        break;
                    }
                }//End of While
                Console.WriteLine("After While retry count < 10 ==> {0}", nRetryCount);
                // A count at or past SpeedSamplePopulationLimit ends the call with the aborted
                // callback and NET_REQUEST_IO_ERROR. The end-of-stream increment also counts
                // toward this total.
                if (nRetryCount >= SpeedSamplePopulationLimit)//retry just 10 times
                {
                    onlineObject_DownloadAborted(psDestination);
                    vSendCompleteForDownloadFromLink(psDestination, DalvoniaErrorCodes.NET_REQUEST_IO_ERROR, false, 0, pbSmallFile);
                }
                else
                {
                    Console.WriteLine("\n\n\n************************************************************************************");
                    Console.WriteLine("FINISHED vDownloadFromLink_Mac_Win thread for File {0}", psDestination);
                    Console.WriteLine("************************************************************************************");
                }
        }
        #endregion
    }
}
