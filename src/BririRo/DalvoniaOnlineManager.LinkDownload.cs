/*
 * Downloads one file from a URL by opening a raw TCP connection, sending a hand-built HTTP/1.1 GET
 * and copying the response body into a local file, then reports how the download ended.
 * vDownloadFromLink_TCPClient connects, sends the request, and uses ReadHeaders to read up to the
 * blank line. It checks the status code and uses ParseHeaders to get Content-Length, then reads
 * the body in polling loops that honour ResumeSignal, bDownloadAbort and a throttled
 * DownloadProgress event. Incomplete bodies and I/O errors start a new connection after a pause,
 * up to a retry limit. Most outcomes go through vSendCompleteForDownloadFromLink, which drops the
 * file from lstActionFiles and lstFilesToBeDownloiadedFromLink under oLockObject, raises
 * ProgressDownloadSingleComplete, releases oDownLoadSemaphore for non-small files and sets
 * oDownloadFromLinkComplete.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.Web;

using System.Text;


using System.IO;


using LanreNor;
using JalteTra;
using System.Threading;

using System.Diagnostics;

#region SSL
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
#endregion



namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        #region General Post Processing for downloading from a given URL

        /// <summary>
        /// A central place that procsses signalling the result of a single file download, writing success to the completed file and failure using ProgressDownloadSingleComplete event
        /// Then it releases the Semaphore oDownLoadSemaphore allowing another downloading thread to start
        /// </summary>
        /// <param name="sDestination"></param>
        /// <param name="erroCode"></param>
        /// <param name="Suceess"></param>
        void vSendCompleteForDownloadFromLink(string sDestination, DalvoniaErrorCodes erroCode, bool Suceess, Int64 nFileSize, bool bSmallFile)
        {

            // The try/finally guarantees that the semaphore release and the completion event below
            // happen even when raising the completion event throws.
            try
            {
                // A user abort skips the bookkeeping and the ProgressDownloadSingleComplete event
                // entirely, but still reaches the finally block, so the semaphore slot and
                // oDownloadFromLinkComplete are still released.
                if (erroCode != DalvoniaErrorCodes.DownloadAbortedByUser)
                {
                    // lstActionFiles is keyed by the destination path, so the same sDestination
                    // the download wrote to is needed to find its OnlineFile.
                    OnlineFile oFileComplete=null;
                    // Stays 0 when the destination is not in lstActionFiles, and that 0 is what
                    // the completion event then carries as the file ID.
                    UInt64 ulFileID = 0;
                    if (lstActionFiles.TryGetValue(sDestination, out oFileComplete))
                    {
                        lock (oLockObject)
                        {
                            lstActionFiles.Remove(sDestination);
                            ulFileID = oFileComplete.FiledID;

                            // The IndexOf check means a file that was never queued, or was already
                            // removed, leaves lstFilesToBeDownloiadedFromLink untouched.
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(oFileComplete) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                {
                                    lstFilesToBeDownloiadedFromLink.Remove(oFileComplete);
                                }
                            }
                        }
                    }


                    lock (oLockObject)
                    {
                        // Raised under oLockObject so that completion events from parallel
                        // download threads reach listeners one at a time.
                        ProgressDownloadSingleComplete(sDestination, Suceess, erroCode, ulFileID);
                    }




                }
            }
            catch (Exception ex)
            {
                if (ologger != null)
                    ologger.LogToFile("Error creating the Download complete message! Continuing to next file.... EX ::::" + ex.Message, LogActionStatus.Exception, LogActionType.Error);
                System.Diagnostics.Debug.Assert(false, "Error creating the Download complete message! Continuing to next file. EX ::::" + ex.Message);
            }
            finally
            {
                // Only non-small downloads give back a slot of oDownLoadSemaphore. A release
                // beyond the semaphore's maximum count throws SemaphoreFullException, which is
                // swallowed.
                if (bSmallFile == false)
                {
                    try
                    {
                        //RELEASE oDownLoadSemaphore HERE to allow other downloading
                        this.oDownLoadSemaphore.Release();
                    }
                    catch (System.Threading.SemaphoreFullException){ }
                }
                // Set on every call, whether the download succeeded, failed or was aborted, so a
                // thread waiting on this event wakes for each finished file.
                this.oDownloadFromLinkComplete.Set();
            }

        }

        #endregion


      
        /// <summary>
        /// User to implement downloading the source when a map file is called with IIS server, e.g. SharePoint
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <param name="sDestination"></param>
        /// <param name="lFileID"></param>
        void vDownloadFromLink_TCPClient(string requestUrl, string sDestination, UInt64 lFileID, bool bSmallFile)
        {            
            // Kept only for the log and debug messages below, so they show the URL as it was
            // passed in.
            var sSource = requestUrl;

            // Counts the attempts after the first one. It survives the loop's continue statements
            // because it is declared outside the while loop.
            int retries = 0;
            byte[] requestBytes;
            NetworkStream stream;
            string requestPath;
            string headerFields = "";

            // Compared with <=, so retries 0, 1, 2 and 3 each allow another attempt: up to five
            // connections in all before the download is given up.
            int maxRetry = 3;
            // Starting from now means the first progress event can fire no sooner than one second
            // after the method starts.
            DateTime lastProgressUpdateSend = DateTime.Now;

            // Host and Port choose the TCP endpoint for every attempt, and PathAndQuery forms the
            // request line.
            var sourceUri = new Uri(requestUrl);
        
            while (true)
            {
                // A new connection is opened for each attempt. The constructor connects before the
                // try blocks below are entered, so a connect failure is handled here.
                TcpClient client;
                try
                {
                    client = new TcpClient(sourceUri.Host, sourceUri.Port);
                }
                catch (SocketException ex)
                {
                    if (ologger != null)
                        ologger.LogToFile("SocketException ::: Connection Error Downloading file from link  Exc Message :::" + ex.Message + " fileName ::: " + sDestination, LogActionStatus.Event, LogActionType.Event);
                    // A failed connect is reported as a timeout-style failure and ends the method
                    // at once, without using the retry budget.
                    vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.DownloadFailed_Or_Server_Timedout, false, 0, bSmallFile);
                    break;
                }

                try
                {
                    try
                    {
                        try
                        {
                            // The path is HTML-decoded before it is sent, so an entity such as
                            // "&amp;" in the link becomes "&" in the request line.
                            requestPath = HttpUtility.HtmlDecode(sourceUri.PathAndQuery);
                

                            //build request        
                            var request = "GET " + requestPath + " HTTP/1.1" + "\r\n";

                            // HTTP/1.1 requires a Host header, so the server can pick the right
                            // site when several share one address.
                            headerFields = "Host: " + sourceUri.Host + "\r\n";               
                
                            headerFields += "User-Agent:Mozilla/5.0 (Windows NT 6.1; WOW64; rv:26.0) Gecko/20100101 Firefox/26.0 AlexaToolbar/alxf-2.19\r\n";
                            headerFields += "Accept: text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8\r\n";
                
                            headerFields += "Accept-Language: en-US,en;q=0.8\r\n";
                            // Asking for identity encoding keeps the body uncompressed, so the
                            // bytes written to disk are the file itself and Content-Length counts
                            // exactly those bytes.
                            headerFields += "Accept-Encoding: identity\r\n";
                            headerFields += "Connection: keep-alive\r\n";
                            headerFields += "\r\n";


                            // Encode the HTTP request as bytes to send
                            requestBytes = Encoding.UTF8.GetBytes(request + headerFields +"\r\n");
                

                            // Send the request
               
                            stream= client.GetStream();

                            if (ologger != null)
                                ologger.LogToFile("Start Download From Link for the file  :::" + requestUrl + "   nRetryCount ::: " + retries, LogActionStatus.Event, LogActionType.Event);
                            // The request is written in one call and flushed before any read, so
                            // the server has the whole request before ReadHeaders starts polling.
                            stream.Write(requestBytes, 0, requestBytes.Length);
                            stream.Flush();
                            Console.WriteLine("vDownloadFromLink_Mac_Win FileID : {0} , Source {1} , Request sent. Now Get Response!!", lFileID, requestUrl);
                            Console.WriteLine("\n\n\n\n**************** REQUEST HEADERS SENT : \n{0}\n\n\n\n", headerFields);
                            // Build up a string to read in the request headers.
                            string headers = ReadHeaders(stream);

                            // Only a 2xx status line carries the requested file.
                            string[] statusParts = headers.Split(' ', '\r');
                            // Stays 0 when the second token is missing or not a number, because
                            // TryParse sets its out value to 0 on failure, and 0 falls outside
                            // 200..299.
                            int statusCode = 0;
                            // For a header block that starts "HTTP/1.1 404 Not Found\r\n",
                            // splitting on space and CR gives "HTTP/1.1", "404", "Not", "Found",
                            // and so on, so statusCode is 404 and the download stops here.
                            if (statusParts.Length < 2 || !int.TryParse(statusParts[1], out statusCode) || statusCode < 200 || statusCode > 299)
                            {
                                if (ologger != null)
                                    ologger.LogToFile("Server returned status " + statusCode + " for the file  :::" + requestUrl, LogActionStatus.Event, LogActionType.Event);
                                // A 404 is reported as LinkIsNotAvailabe and any other non-2xx
                                // status as a failed download. Neither case is retried.
                                vSendCompleteForDownloadFromLink(sDestination, statusCode == (int)HttpStatusCode.NotFound ? DalvoniaErrorCodes.LinkIsNotAvailabe : DalvoniaErrorCodes.DownloadFailed_Or_Server_Timedout, false, 0, bSmallFile);
                                break;
                            }

                            // Parse the request headers into a dictionary
                            var headersDict = ParseHeaders(headers);

                            // Don't support chunked types 
                            if (!headersDict.ContainsKey("Content-Length"))
                                throw new Exception("Invalid server response");

                            // A value that is not a whole number makes long.Parse throw. Like the
                            // missing-header case just above, it lands in the System.Exception
                            // handler and ends the download with GeneralUnhandeledException,
                            // without a retry.
                            var contentLength = long.Parse(headersDict["Content-Length"]);


                            // Logging is wrapped on its own so that a logger failure only prints a
                            // debug line and never stops the transfer.
                            try
                            {
                                if (ologger != null)
                                {
                                    ologger.LogToFile(String.Format("File: \"{0}\" has Content Length= {1} bytes ### will be downloaded to \"{2}\"",sSource, contentLength, sDestination));
                                }
                    
                            }
                            catch (Exception ex)
                            {
                                Debug.Print("vDownloadFromLink_Mac_Win FileID : {0} , Destination {1} , Failed to Log \n Exception : {2} ", lFileID , sDestination,ex.Message);
                            }

                            Debug.Print("vDownloadFromLink FileID : {0} , Destination {1} , Open Reading Remote Source at \n\t {2}\n Content Length : {3}\n\n ", lFileID, sDestination, sSource, contentLength);
                            //  Dump our stream into the destination stream
                 

                            using (FileStream oLocalFile = new FileStream(sDestination, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                            {
                                // 0x100000 is 1,048,576 bytes, the most one Read call can return.
                                // The local file is written in the same chunks.
                                byte[] buffer = new byte[0x100000];
                                Debug.Print("Start reading response stream for FileSourceID : {0} , Destination {1} ", lFileID, sDestination);
                                // Counts consecutive polls that found no data. Any successful read
                                // that leaves the body incomplete resets it to 0.
                                var timeouts = 0;
                                Int64 nTotalRead = 0;
                                // The loop also stops if the socket reports it is no longer
                                // connected. The check after the loop then treats whatever arrived
                                // as a partial body.
                                while (nTotalRead < contentLength && client.Connected)
                                {
                                    //This is blocking until signaled
                                    ResumeSignal.WaitOne();
                                    // Checked once per pass, after the resume wait, so an abort
                                    // requested during a pause takes effect as soon as the
                                    // download is resumed.
                                    if (bDownloadAbort)
                                    {

                                        try { oLocalFile.Close(); }
                                        catch { }

                                        try { stream.Close(); }
                                        catch { }

                                        onlineObject_DownloadAborted(sDestination);

                                        // DownloadAbortedByUser makes
                                        // vSendCompleteForDownloadFromLink skip its completion
                                        // event and list cleanup while still freeing the semaphore
                                        // slot.
                                        vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.DownloadAbortedByUser, false, contentLength, bSmallFile);
                                        Debug.Print("vDownloadFromLink FileID : {0} , Download {1} ABORTED. Exit ", lFileID, sDestination);
                                        // Returning from inside the try still runs the finally at
                                        // the bottom of the loop, so oDownloadFromLinkComplete is
                                        // set once more.
                                        return;
                                    }
                                    // Polling DataAvailable instead of blocking in Read lets the
                                    // loop notice aborts and count idle time. One Read may return
                                    // fewer bytes than the buffer holds.
                                    if (stream.DataAvailable)
                                    {
                                        Debug.Print("DataAvailable in Network stream ...");

                                        int read = stream.Read(buffer, 0, buffer.Length);
                                        Debug.Print("{0} bytes read from stream ...", read);

                                        try
                                        {
                                            // Only write failures are caught here. A failing
                                            // network Read is not caught here and reaches the
                                            // IOException handler below, which retries.
                                            oLocalFile.Write(buffer, 0, read);
                                        }
                                        catch (System.IO.IOException ex)
                                        {
                                            Console.WriteLine("********* vDownloadFromLink_TCP FileID : {0} , Download {1} Failed writing to destination. EXCEPTION\n {2}", lFileID, sDestination, ex.Message);
                                            if (stream != null)
                                                stream.Close();
                                            if (oLocalFile != null)
                                                oLocalFile.Close();
                                            // A local write error is reported as
                                            // FileWriteToLocalFailed and ends the method without a
                                            // retry, because a new connection would not help the
                                            // disk.
                                            vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.FileWriteToLocalFailed, false, 0, bSmallFile);
                                            return;
                                        }
                                        nTotalRead += read;

                                        // Progress and the shared counter are updated only while
                                        // bytes are still missing. The chunk that completes the
                                        // body takes the else branch, which flushes and leaves the
                                        // loop.
                                        if (nTotalRead < contentLength)
                                        {
                                            timeouts = 0;

                                            // actualDownloaded can be updated by several download
                                            // threads at once, hence the atomic add.
                                            Interlocked.Add(ref actualDownloaded, read);
                                            if (DownloadProgress != null)
                                            {
                                                // Locking on the DownloadProgress delegate makes the
                                                // throttle check and the update of
                                                // lastProgressUpdateSend happen as one step.
                                                lock (DownloadProgress)
                                                {
                                                    DateTime now = DateTime.Now;
                                                    // For example, if the method started at T and reads
                                                    // finish at T+0.4 s and T+1.1 s, only the second
                                                    // read sends progress. The next one can go out no
                                                    // earlier than T+2.1 s.
                                                    TimeSpan timeOut = new TimeSpan(0, 0, 0, 0, 1000);
                                                    if (now >= lastProgressUpdateSend.Add(timeOut))
                                                    {
                                                        // BeginInvoke runs the handlers asynchronously, so a
                                                        // slow listener does not hold up the read loop.
                                                        // oLocalFile.Length is the number of bytes written
                                                        // so far.
                                                        DownloadProgress.BeginInvoke(sDestination, oLocalFile.Length, contentLength, 1, 0, lFileID, false, null, null);
                                                        lastProgressUpdateSend = now;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            oLocalFile.Flush();

                                            Debug.Print("********* vDownloadFromLink_TCP Download {0}  Bytes read : {1} . Finish Download and close file", sDestination, nTotalRead);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        Debug.Print("NO DATA Available yet try in 100ms . current try is {0} ", timeouts);
                                        // 500 empty polls at 100 ms each is about 50 seconds with
                                        // no data before this attempt is treated as stalled.
                                        timeouts++;
                                        System.Threading.Thread.Sleep(100);

                                        if (timeouts >= 500)
                                        {
                                            Debug.Print("500 fast trials have paused while trying to download a chunk. Break");
                                            break;
                                        }
                                    }
                                    Console.Write("Read Cycle Finished\n======================================\n\n");
                                }

                                Debug.Print("*** Finished Downloading FileSourceID : {0} , Destination {1} ", lFileID, sDestination);
                                // Reached after a stall of about 50 seconds or a dropped
                                // connection, with part of the body written.
                                if (nTotalRead < contentLength)
                                {
                                    oLocalFile.Flush();
                                    Console.WriteLine("********* vDownloadFromLink_TCP Download {0}  Bytes read Which is LESS than the original : {1} . Retry # {2}",nTotalRead, contentLength,retries);
                                    // Example: a first attempt that stalls with retries at 0
                                    // sleeps, sets retries to 1 and reconnects. The attempt that
                                    // stalls with retries already at 4 is the one that gives up.
                                    if (retries <= maxRetry)
                                    {
                                        Debug.Print("********* vDownloadFromLink_TCP File couldn't download fully with big timeout . make a new try # \n\n\n");
                                        // continue leaves the using block, which closes the file.
                                        // The next attempt opens it with FileMode.Create, which
                                        // truncates it, so every retry downloads from byte 0 on a
                                        // fresh connection.
                                        System.Threading.Thread.Sleep(10000);
                                        retries++;
                                        continue;
                                    }
                                    {
                                        // This bare block runs only once the retry budget is
                                        // spent, because the if branch above always continues.
                                        Debug.Print("********* vDownloadFromLink_TCP The file {0} couldn't download fully, occasional disconnections with timeouts after many full retries! \n====================================\n\n\n", sDestination);
                                        vSendErrorMessage(DalvoniaErrorCodes.DownloadFailed_Or_Server_Timedout, "The file couldn't download fully, occasional disconnections with timeouts after many full retries!");
                                        // The byte count passed here is the partial amount that
                                        // was actually received.
                                        vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.DownloadFailed_Or_Server_Timedout, false, nTotalRead, bSmallFile);
                                        break;
                                    }
                                }
                                else
                                {
                                    // The stream and the file are closed before FileInfo is read,
                                    // so the logged size reflects everything written.
                                    if (stream != null)
                                        stream.Close();
                                    if (oLocalFile != null)
                                    {
                                        try
                                        {
                                            oLocalFile.Close();
                                        }
                                        catch { };
                                    }
                                    if (ologger != null)
                                        ologger.LogToFile(" Download Complete for the file  :::" + sDestination, LogActionStatus.Event, LogActionType.Event);
                                    try
                                    {
                                        FileInfo fi = new FileInfo(sDestination);
                                        if (ologger != null)
                                        {
                                            ologger.LogToFile(String.Format("File download finished: \"{0}\" ### actual download size: {1} bytes",sDestination, fi.Length ));
                                        }

                                    }
                                    catch (Exception) { }
                                    oLocalFile.Close();
                                }
                            }
                            Debug.Print("*** Now Will vSendCompleteForDownloadFromLink for FileSourceID : {0} , Destination {1} ", lFileID, sDestination);
                            // Success is reported only after the using block has disposed the
                            // file, so listeners see a closed, complete file.
                            vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.Success, true, contentLength, bSmallFile);
                            Debug.Print("*** Finished sending vSendCompleteForDownloadFromLink for FileSourceID : {0} , Destination {1} ", lFileID, sDestination);
                            break;

                        }
                        catch (IOException ex)
                        {
                            // This catches ReadHeaders timeouts and network read errors. It also
                            // catches an IOException from opening the destination file, and each
                            // of these is retried on a new connection.
                            if (ologger != null)
                                ologger.LogToFile("IOException ::: Connection Error Downloading file from link  Exc Message :::" + ex.Message + " fileName ::: " + sDestination, LogActionStatus.Event, LogActionType.Event);
                            if(client!=null)
                                client.Close();
                            // This uses the same retry budget and 10-second pause as an incomplete
                            // body.
                            if (retries <= maxRetry)
                            {
                                System.Threading.Thread.Sleep(10000);
                                retries++;
                                continue;
                            }
                            else
                            {
                                // Once retries are used up, the failure is reported through
                                // vSendErrorMessage and the loop ends.
                                vSendErrorMessage(DalvoniaErrorCodes.DownloadFailed_Or_Server_Timedout, ex.Message);
                                break;
                            }
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            // An access-denied error when opening or writing the destination is
                            // final, because retrying the network would not change it.
                            if (ologger != null)
                                ologger.LogToFile("Downloading file from link ... IO Exception while writing to local file Exc Message :::" + ex.Message + "fileName ::: " + sDestination, LogActionStatus.Event, LogActionType.Event);
                            vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.FileWriteToLocalFailed, false, 0, bSmallFile);
                            break;
                       
                        }
                        catch (WebException ex)
                        {
                            if (ologger != null)
                                ologger.LogToFile(" WebException ::: Connection Error Downloading file from link  Exc Message :::" + ex.Message + "fileName ::: " + sDestination, LogActionStatus.Event, LogActionType.Event);
                            // Retried like an IOException. The status of the response is looked at
                            // only after the last retry fails.
                            if (retries <= maxRetry)
                            {
                                System.Threading.Thread.Sleep(10000);
                                retries++;
                                continue;
                            }
                            else
                            {
                                // A protocol error that has a response attached is reported as
                                // LinkIsNotAvailabe when the status is 404, and as an error
                                // message otherwise.
                                if ((ex.Status == WebExceptionStatus.ProtocolError)&& (ex.Response != null))
                                {

                                    HttpWebResponse oWebResponse = (HttpWebResponse)ex.Response;

                                    {
                                        if (oWebResponse.StatusCode == HttpStatusCode.NotFound)
                                        {
                                            vSendCompleteForDownloadFromLink(sDestination, DalvoniaErrorCodes.LinkIsNotAvailabe, false, 0, bSmallFile);
                                            break;
                                        }
                                        else
                                        {
                                            vSendErrorMessage(DalvoniaErrorCodes.DownloadFailed_Or_Server_Timedout, ex.Message);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    vSendErrorMessage(DalvoniaErrorCodes.DownloadFailed_Or_Server_Timedout, ex.Message);
                                    break;

                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Catches the missing Content-Length and unparsable length cases above,
                        // plus anything else unexpected. These end the download with
                        // GeneralUnhandeledException and no retry.
                        if (ologger != null)
                            ologger.LogToFile(" General Exception while Downloading file from link   Exc Message :::" + ex.Message, LogActionStatus.Event, LogActionType.Event);
                        vSendErrorMessage(DalvoniaErrorCodes.GeneralUnhandeledException, ex.Message);
                        break;
                    }
                }
                catch
                {
                    // The typeless catch handles whatever the System.Exception handler does not.
                    // It only logs and ends the loop.
                    if(ologger!=null)
                        ologger.LogToFile("Native Exception while Downloading file from link ", LogActionStatus.Event, LogActionType.Event);
                    break;
                }
                finally
                {
                    // The finally runs at the end of every attempt, including those that go on to
                    // retry, so waiters on oDownloadFromLinkComplete can wake more than once per
                    // file.
                    Debug.Print("*** Now Will Set oDownloadFromLinkComplete for FileSourceID : {0} , Destination {1} ", lFileID, sDestination);
                    oDownloadFromLinkComplete.Set();
                    Debug.Print("*** Finished Setting oDownloadFromLinkComplete Event for FileSourceID : {0} , Destination {1} ", lFileID, sDestination);
                }
            }



            // The loop is left only through break, so these lines run after a final success or
            // failure but not after an abort or a local write error, which return directly.
            Console.WriteLine("\n\n\n************************************************************************************");
            Console.WriteLine("FINISHED vDownloadFromLink_TCPClient thread for File {0}", sDestination);
            Console.WriteLine("************************************************************************************\n\n\n\n");
        }

        /// <summary>
        /// Reads the status line and headers one byte at a time, so nothing past the blank line is
        /// taken from the stream, and the body starts at the first byte the copy loop reads.
        /// </summary>
        string ReadHeaders(NetworkStream stream)
        {
            string headers = "";


            var timeouts = 0;
            // Each byte received resets the counter, so only about 50 seconds of silence (500
            // polls at 100 ms) times out. A slow but steady trickle never does.
            while (timeouts < 500)
            {
                if (stream.DataAvailable)
                {
                    // Read 1 byte
                    var data = new byte[1];
                    // Read returns the number of bytes actually read, 0 or 1 here, and only those
                    // bytes are appended.
                    var c = stream.Read(data, 0, 1);

                    // Convert to a string
                    headers += Encoding.UTF8.GetString(data, 0, c);

                    // Check if we're done reading the header
                    if (headers.EndsWith("\r\n\r\n"))
                        return headers;

                    // Reset timeout counter
                    timeouts = 0;
                }
                else
                {
                    // Delay a bit
                    timeouts++;
                    // When a timeout is thrown here, it reaches the download method's IOException
                    // handler and is retried there.
                    Thread.Sleep(100);
                }
            }

            // Network read timed out
            throw new IOException("Network read timed out");
        }

        /// <summary>
        /// Builds a map from header name to value for the header block that ReadHeaders returns.
        /// </summary>
        Dictionary<string, string> ParseHeaders(string headers)
        {
            var dictionary = new Dictionary<string, string>();
            // Splitting on LF alone leaves a trailing CR on each line. Trim removes it from
            // values, and the status line has no colon, so it is skipped.
            var lines = headers.Split("\n".ToCharArray());

            // Foreach line in the header
            foreach (var l in lines)
            {
                Debug.Print("Header line received ==>{0}",l);
                // Split the line at the colon
                if (l.Contains(":"))
                {
                    // The value kept is the text between the first and second colon, trimmed,
                    // which is the whole value for a numeric header such as Content-Length.
                    var l2 = l.Split(":".ToCharArray());
                    // Keys are matched exactly as received, and a repeated header overwrites the
                    // earlier one, so the last occurrence wins.
                    dictionary[l2[0]] = l2[1].Trim();
                }                
            }

            // Return the dictionary
            return dictionary;
        }

        // The obvious issue here is that we can't return the number of bytes read.
        // We could cheat and leave the read length at the end of the stream...
        void ReadBody(NetworkStream stream, int contentLength, Stream outStream)
        {
            // Counts consecutive empty polls. 5000 polls at 100 ms is about 500 seconds of silence
            // before the IOException below.
            var timeouts = 0;
            int totalBytesRead = 0;
            while (timeouts < 5000)
            {
                if (stream.DataAvailable)
                {
                    // A fresh 1024-byte buffer is allocated for each read, and only the bytes
                    // returned by Read are copied out.
                    var buffer = new byte[1024];
                    var read = stream.Read(buffer, 0, buffer.Length);

                    outStream.Write(buffer, 0, read);
                    totalBytesRead += read;
                    // Using >= ends the copy as soon as at least contentLength bytes have been
                    // written, flushing outStream first.
                    if (totalBytesRead >= contentLength)
                    {
                        outStream.Flush();

                        return;
                    }
                            
               
                    
                    timeouts = 0;
                }
                else
                {
                    timeouts++;
                    Thread.Sleep(100);
                }
            }
            // The timeout surfaces as an IOException, the same type ReadHeaders throws.
            throw new IOException("Network read timed out");
        }

        void vDownloadFromLink_SSL_TCPClient(string sSource, string sDestination, UInt64 lFileID, bool bSmallFile) 
        {
        }

        #region helper functions 

        public void ForceSettings()
        {
            // This method only clears the bSetSettingCalled flag and does nothing else.
            this.bSetSettingCalled = false;
        }

        #endregion 
    }
}
