/*
 * Uploads a batch of files to the server in one POST and reports the outcome through events. Each
 * file's length is measured first and used to give it a running offset. The records are then
 * serialized into an XML header, and the header and the raw content of every file are written into
 * one memory stream. That stream is sent in bufferSize slices, with progress, throttling and abort
 * checks between slices. The response headers then decide between per-file results or a general
 * error, and timestamp and network failures retry by calling the method again with tries + 1.
 * GetNormalFiles clears the abort flag and hands a download to GetNormalFilesThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Services;
using System.Xml;

namespace Timeline.Online
{
   public partial class XSPManager:XspHandler
    {
       
        #region SendFullFilesThread
        // This Thread upload multi files
        private void SendFullFilesThread(string serverName, string userName, string password, string machineName, string GUID, int maxFilestoUpload, int bufferSize, OnlineHandlerBase.GSFile[] gsFiles, int tries, string sMachineID, string sUserID, bool sslChange=false)
        {
            // Sends every file in gsFiles in one request and returns nothing. Results go out only
            // through UploadMultiFilesCompleteInner on success, or ErrorOccurredInner on a general
            // failure. Each retry is a nested call on this same thread, made from inside the
            // failed attempt's switch or catch, so the stack grows by one frame per try.
            _logger.LogToFile("     XspManager Upload Full Files", JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalException);
            
            _logger.LogToFile("     XspManager Upload Full Files # of files: " + gsFiles.Length, JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalException);
            _logger.LogToFile("     XspManager Upload Full Files URI: " + serverName, JalteTra.LogActionStatus.Before ,JalteTra.LogActionType.NonCriticalInfo);

            // With forced SSL on, a plain http address is upgraded before any request is built.
            // The reassigned serverName is also what later retries pass on.
            if (serverName.StartsWith("http://") && Dalvonia.Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
            }

            byte[] headerDataInBytes = null;

            try
            {
                Object[] objFilestoUpload = new Object[gsFiles.Length];
                // This one timestamp feeds both the SH1 value in the Password header and the
                // TimeStamp header, so the two must come from the same call.
                string sTimeStamp = GetTimeStamp();
                string SourceFile = null;
                bool firstFile = true;

                // Get source and Destination file path and file length for all files
                #region Get source and Destination file path and file length for all files
                string[] sourceFilePath = new string[gsFiles.Length];
                bool[] successFlag = new bool[gsFiles.Length];
                LanreNor.DalvoniaErrorCodes[] statusFlag = new LanreNor.DalvoniaErrorCodes[gsFiles.Length];
                int[] deletedFileStatus = new int[gsFiles.Length];
                // gsActual receives the rebuilt records, which carry measured lengths and offsets.
                // These records, not gsFiles, are what gets serialized, and later they are matched
                // by index to the server's per-file results.
                OnlineHandlerBase.GSFile[] gsActual = new OnlineHandlerBase.GSFile[gsFiles.Length]; //new list to delete failed files


                //total upload length for all files to be establish chunking
                int iIndex = 0;
                // totalContentLength is a running offset: each record gets the sum of the lengths
                // before it. For example, files of 100, 250 and 40 bytes get offsets 0, 100 and
                // 350, for a total of 390. These are the points where each file's bytes start
                // after the XML header.
                int totalContentLength = 0;
                foreach (OnlineHandlerBase.GSFile fileProp in gsFiles)
                {
                    try
                    {
                        // Only the first file's path is kept, and it is the single name given to
                        // every progress report for the whole batch.
                        if (firstFile)
                        {
                            SourceFile = fileProp.fileSource;
                            firstFile = false;
                        }

                        // The file is opened here only to read its length and is closed at once.
                        // Its content is read later, when the request body is written.
                        FileStream _upStream = new FileStream(fileProp.fileSource, FileMode.Open, FileAccess.Read);
                        long fileLength = _upStream.Length;
                        _upStream.Close();
                        // The record carries an empty byte array; the file content goes into the
                        // body separately, after the header.
                        byte[] buf = new byte[0];
                        OnlineHandlerBase.GSFile file = new OnlineHandlerBase.GSFile(fileProp.fileSource, LinuxToWindows(fileProp.fileDestination), fileLength, buf,
                            fileProp.isSystemFile, totalContentLength, 0, fileProp.fileHash, fileProp.fileCost, fileProp.fileUnCompressedSize, fileProp.fileCompressedSize, 
                            fileProp.lModificationDate, fileProp.lCreationDate, fileProp.IsThumbnail, fileProp.nFileFlags, fileProp.smallThumbHash, fileProp.exifDataAsXML, fileProp.nFilesAttributes,fileProp.largeThumbHash
                            , string.Empty, string.Empty ,fileProp.sCallBackPath, fileProp.OCRLanguage, fileProp.OCRPageCount, fileProp.DriveType);
                        gsActual[iIndex] = file;
                        // The offset for the next file is advanced only after this file's record
                        // is stored, so each record holds the total before it.
                        totalContentLength += (int)fileLength;
                        sourceFilePath[iIndex] = fileProp.fileSource;
                        iIndex++;
                    }
                    catch (Exception exFileProcess)
                    {
                        // A file that cannot be opened is logged and left out. iIndex does not
                        // advance, so gsActual and sourceFilePath stay packed from index 0 and
                        // their trailing slots remain null.
                        _logger.LogError("Exception processing file: " + fileProp.fileSource + " Ex: " + exFileProcess.Message);
                    }
                }

                #endregion


                //1. Upload all files in one chunk
                //    1.1 Build headers string and serialize the file with chunk 0
                string sFilesXML = string.Empty;
                // The XML declaration comes first, and the serialized records follow it. The UTF-8
                // byte count of the whole string is sent later as FilesXMLLength.
                sFilesXML += "<?xml version='1.0' encoding='utf-8'?>";
                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder Start", JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalInfo);
                List<ulong> hashesToVerify = new List<ulong>();
                sFilesXML += ManualSerialization(gsActual, out hashesToVerify);

                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder End", JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalInfo);
                _logger.LogToFile("     XspManager Upload Full Files filesToUpload/Serialized: " + sFilesXML, JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalInfo);
                
                Stream requestStream;
                // The memory stream holds the header plus the full content of every file before
                // anything goes over the network, so memory use grows with the total batch size.
                requestStream = new MemoryStream();	// new memory stream

                //  1.2 Write headers string first , increment counters and build machine content lengh
                byte[] b = System.Text.Encoding.UTF8.GetBytes(sFilesXML);
                // The header must be written before any file bytes, because the offsets assigned
                // above count from the end of the header.
                requestStream.Write(b, 0, b.Length);


                //  1.3 Loop throw all files and write their content
                foreach (OnlineHandlerBase.GSFile fileProp in gsFiles)
                {
                    // File bytes are appended in gsFiles order, the same order in which the
                    // offsets were assigned, so file N starts exactly at its recorded offset past
                    // the header.
                    byte[] fileContent = ConvFileToByte(fileProp.fileSource);
                    requestStream.Write(fileContent, 0, fileContent.Length);
                }

                //  1.4 Build All headers and attach request stream , then send it

                Uri serverURI = new Uri(serverName);

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(serverURI);

                webRequest.Method = "POST";
                webRequest.Timeout = GetRequestTimeout(0);
                webRequest.Headers.Add("Email", userName);
                // The raw password is not sent; this header carries the SH1 result over the user
                // name, the password and the timestamp sent beside it.
                webRequest.Headers.Add("Password", SH1(userName, password, sTimeStamp));
                // FilesXMLLength lets the receiver split the body: the first b.Length bytes are
                // the XML, and the rest is file data. b.Length counts bytes, not characters, so
                // non-ASCII paths are measured correctly.
                webRequest.Headers.Add("FilesXMLLength", b.Length.ToString());
                webRequest.Headers.Add("machineName", machineName);
                webRequest.Headers.Add("MachineGUID", GUID);
                webRequest.Headers.Add("CheckDeletedStatus", "True");
                webRequest.Headers.Add("TimeStamp", sTimeStamp);
                // The action is chosen from the first file alone, so the whole batch is sent
                // either as full files or as thumbnails. An empty batch reaches the outer general
                // catch no later than this index.
                if (!gsFiles[0].IsThumbnail) // Regular file
                {
                    webRequest.Headers.Add("Action", "PutFullFiles");
                }
                else // Thumbnil
                {
                    webRequest.Headers.Add("Action", "UploadThumbs");
                    // Only the first file's EXIF text is sent, base64-encoded into one header, and
                    // only when it is non-empty.
                    string exifDataAsXML = gsFiles[0].exifDataAsXML;
                    if (!string.IsNullOrEmpty(exifDataAsXML))
                        webRequest.Headers.Add("Exif64", sEncodeBase64(exifDataAsXML));
                }
                webRequest.Headers.Add("UserID", sUserID);
                webRequest.Headers.Add("MachineID", sMachineID);

                webRequest.ContentType = "application/octet-stream";  // binary stream in communication between container and client
                webRequest.KeepAlive = true;
                webRequest.Accept = "*/*";
                webRequest.UserAgent = _userAgent;



                // 2. Start upload content
                // 2.1 Open stream and prepare content
                byte[] buffer = new byte[requestStream.Length];
                try
                {
                    requestStream.Position = 0;
                    int size = 0;
                    int iUploadedLength = 0;

                    int iBufferSize = bufferSize;
                    long startPosition, currentLengthOfStream;

                    startPosition = 0;
                    currentLengthOfStream = 0;

                    // The first slice is the whole body when bufferSize exceeds it, or else
                    // exactly bufferSize bytes. Example: for a 10,000-byte body, a bufferSize of
                    // 4,096 gives a first slice of 4,096, and a bufferSize of 20,000 gives one
                    // slice of 10,000.
                    if (iBufferSize > buffer.Length)
                        size = requestStream.Read(buffer, 0, buffer.Length);
                    else
                    {
                        requestStream.Position = 0;
                        size = requestStream.Read(buffer, 0, iBufferSize);
                    }

                    long lengthOfStream = requestStream.Length;
                    // The full body length is kept unchanged as the total for progress reports,
                    // while lengthOfStream counts down.
                    long contentLengthForPreparedStream = requestStream.Length;

                    DateTime sliceStart = new DateTime();
                    WebHeaderCollection collection;
                    // 2.2 Open request stream and send 
                    using (Stream stream = webRequest.GetRequestStream())
                    {
                        int rootElementLength = 0;

                        // 2.3. Loop throw all content until it ends
                        while (lengthOfStream != 0)
                        {
                            stream.Write(buffer, 0, size);

                            iUploadedLength += size;
                            lengthOfStream -= size;

                            // The next read asks for at most the size of the last read, so slices
                            // never grow. The final read returns 0 once the stream is drained.
                            size = requestStream.Read(buffer, 0, size);

                            // startPosition stays 0, so this is simply the number of bytes already
                            // written to the request stream.
                            currentLengthOfStream = startPosition + iUploadedLength;

                            rootElementLength += size;
                            // Progress is reported only when another slice was read, so the figure
                            // given is the bytes written before that slice. After the final write,
                            // no report is made.
                            if (size > 0)
                                UploadProgressInner(SourceFile, currentLengthOfStream, contentLengthForPreparedStream, gsFiles.Length, size, false);


                            // ThrottleInner runs between every pair of slices, so any pacing it
                            // applies spreads across the whole upload.
                            ThrottleInner();

                            // The abort flag is checked after each slice. Returning leaves the
                            // using block, which disposes the request stream, and raises neither a
                            // completion nor an error event, though the finally block still runs.
                            if (_abortSignal)
                            {
                                return;
                            }
                        }
                    }

                    // 3. As Response message return the aggregated result for all files
                    requestStream.Close();

                    _logger.LogToFile("     XspManager UploadFullFiles Start waitting Response", JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalInfo);

                    // 3.1 Get response stream
                    //get response
                    string sOutput = "";
                    // GetResponse waits for the server's answer after the full body is sent. A
                    // failing HTTP status or a dropped connection comes out as a WebException,
                    // which is handled by the catch below.
                    using (HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        _logger.LogToFile("     XspManager UploadFullFiles End waitting Response", JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalInfo);

                        // The header collection is kept in a local so it can still be read after
                        // the response and its stream are closed.
                        collection = httpResponse.Headers;

                        LogHeaders(collection);

                        using (Stream responseStream = httpResponse.GetResponseStream())
                        {
                            // sOutput becomes null when there is no response stream, which the
                            // empty checks below treat like an empty body.
                            sOutput = null;

                            if (responseStream != null)
                            {
                                using (StreamReader streamRead = new StreamReader(responseStream, System.Text.Encoding.UTF8))
                                {
                                    sOutput = streamRead.ReadToEnd();
                                    streamRead.Close();
                                }
                                responseStream.Close();
                            }
                        }

                        httpResponse.Close();
                    }



                    if (collection is null)
                    {
                        // Because this is thrown inside the try, the WebException handler below
                        // catches it, so missing headers are treated like a network failure and
                        // may be retried.
                        throw new WebException("Failed fetching response headers");
                    }
                    string serverMessage = string.Empty;

                    // errorMessage is read only when a body came back; otherwise serverMessage
                    // stays empty for every error report below.
                    if (!string.IsNullOrEmpty(sOutput))
                    {
                        try
                        {
                            // get the errormessage
                            serverMessage = collection["errorMessage"];

                        }
                        catch (Exception)
                        {
                        }
                    }

                    // A missing errorCode header is replaced with the fixed code 2017, so the
                    // conversions below always get a number. A non-numeric header makes
                    // Convert.ToInt32 throw, and the general catch reports XSP_INTERNAL_EXCEPTION.
                    string serverErrorCode = (collection["errorCode"] is null) ? Convert.ToString(2017) : collection["errorCode"]; ;

                    string sTimeDifference = string.Empty;
                    XmlDocument responseXml = new XmlDocument();

                    //If no error and i have deleted files

                    if (Convert.ToInt32(serverErrorCode) == (int)LanreNor.DalvoniaErrorCodes.NO_ERROR && !string.IsNullOrEmpty(sOutput))
                    {
                        try
                        {
                            string[] sSplit = { "\r\n\r\n" };
                            string[] sTokens = null;
                            // Only the text before the first blank line is treated as XML. For
                            // example, "<Files>…</Files>\r\n\r\ntrailer" keeps just the Files
                            // part.
                            sTokens = sOutput.Split(sSplit, StringSplitOptions.None);
                            // If parsing fails, responseXml stays empty. The success path then
                            // reports no per-file results, and every flag keeps its default of
                            // false.
                            responseXml.LoadXml(sTokens[0]);
                        }
                        catch (Exception Ex)
                        {
                            _logger.LogToFile("     XspManager UploadFullFiles Error while reading Deleted Files : " + Ex.Message, JalteTra.LogActionStatus.Current, JalteTra.LogActionType.NonCriticalInfo);

                        }
                    }
                    // Get The User Flags and and ErrorMessage
                    try
                    {
                        if (collection["UserFlags"] != null)
                        {
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + collection["UserFlags"], JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            // The user flags event is started asynchronously with BeginInvoke, so
                            // this method does not wait for its handlers. Any exception here, such
                            // as a non-numeric value, is swallowed by the empty catch.
                            UserFlagsEventInner.BeginInvoke(int.Parse(collection["UserFlags"]), null, null);
                        }
                        else
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                    }
                    catch { }

                    //2. Is there delta.
                    if (collection["TimeDifference"] != null)
                    {
                        // The TimeDifference header is kept in sTimeDifference. It is the value
                        // passed to FixTimeStamp when the server rejects the timestamp.
                        sTimeDifference = collection["TimeDifference"];
                    }

                    // sslChange is true only on a retry that switched the address to https.
                    // Reaching this point means that attempt got response headers back, so the
                    // forced-SSL marker is created before the result is judged.
                    if (sslChange)
                    {
                        Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
                    }

                    //3. Free space Stuff
                    try
                    {
                        
                        // Machine info is read from the headers for every response, success or
                        // not. Failures are only logged and do not change the outcome.
                        ParseMachineInfo(collection);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                    }
                    

                    // 3.2 Determine results based on error code from container
                    if (serverErrorCode != null)
                    {
                        _logger.LogToFile("     XspManager Upload Full Files ReturedErrorCode: " + serverErrorCode, JalteTra.LogActionStatus.During, JalteTra.LogActionType.NonCriticalInfo);
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager Upload Full Files Missing ErrorCode From XSP Server.", JalteTra.LogActionStatus.During, JalteTra.LogActionType.NonCriticalInfo);
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_EXCEPTION, "Missing ErrorCode From XSP Server.");
                    }

                    //3.2.1 Everything is oky proceed with the next step
                    if (Convert.ToInt32(serverErrorCode) == (int)LanreNor.DalvoniaErrorCodes.NO_ERROR)
                    {
                        
                        //3.2.2 Check for any delated file
                        int delCount = responseXml.GetElementsByTagName("File").Count;
                        for (int i = 0; i < delCount; i++)
                        {
                            

                            LanreNor.DalvoniaErrorCodes eFileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(responseXml.GetElementsByTagName("File")[i].InnerText.Trim());
                            // The key is computed from the destination path and the file hash, so
                            // the same file in a later batch maps to the same failed-list entry.
                            ulong FileHash = Classes.FailedElasticDB.CalculateHash(gsActual[i].fileDestination, gsActual[i].fileHash);
                            _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", gsActual[i].fileDestination, eFileErrorCode));
                            switch (eFileErrorCode)
                            {
                                // A success removes any earlier failed-list entry for this file,
                                // so it stops being tracked as failed.
                                case LanreNor.DalvoniaErrorCodes.NO_ERROR:
                                    successFlag[i] = true;
                                    Classes.FailedElasticDB.Instance().TryRemoveItem(FileHash);
                                    break;
                                    
                                // Only this error adds the file to the failed list; every other
                                // failure just clears its success flag.
                                case LanreNor.DalvoniaErrorCodes.EXIF_XML_CONVERT_EXCEPTION:
                                    successFlag[i] = false;
                                    _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + gsActual[i].fileDestination);
                                    Classes.FailedElasticDB.Instance().AddItem(FileHash);
                                    break;

                                default:
                                    successFlag[i] = false;
                                    break;
                            }
                            // statusFlag keeps the raw per-file code, including codes the switch
                            // above groups under default, so receivers can tell them apart.
                            statusFlag[i] = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(responseXml.GetElementsByTagName("File")[i].InnerText.Trim()); ;
                            
                        }

                        //3.2.3 Notfiy the progress event with the error values and deleted information
                        UploadMultiFilesCompleteInner(sourceFilePath, successFlag, statusFlag, deletedFileStatus);

                        // Returning here keeps the success path out of the general error switch
                        // below.
                        return;
                    }

                    //4. Deal with ErrorCode of the whole Operation , This error code represents general error sonce the per file are handled separatly

                    // 4.1 Check for timestamp error
                    switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(serverErrorCode))
                    {
                        // Retries happen only while tries is at most _maxNumberToTry. For example,
                        // a first call with tries 0 and a maximum of 3 sends up to five times, and
                        // the attempt with tries 4 reports the error.
                        case LanreNor.DalvoniaErrorCodes.INVALID_TIMESTAMP:
                            {
                                _logger.LogToFile("     XspManager Upload Full Files InvalidTimeStamp (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                                // FixTimeStamp gets the TimeDifference header value, which stays
                                // empty if the header was absent.
                                FixTimeStamp(sTimeDifference, _TempFolder);

                                // After the clock offset is corrected, the whole batch is sent
                                // again as the next try, with sslChange at its default of false.
                                if (tries <= _maxNumberToTry)
                                    SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID);
                                else
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.INVALID_TIMESTAMP, serverMessage);

                                break;
                            }

                        // 4.2 For other error return error code as general exception with detailed message
                        case LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_EXCEPTION:
                            {
                                _logger.LogToFile("     XspManager Upload Full Files Internal Exeption (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_EXCEPTION, serverMessage);
                            }
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_SECURITY_EXCEPTION: //2.1
                            _logger.LogToFile("     XspManager Upload Full Files AuthenticationError (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_SECURITY_EXCEPTION, serverMessage);
                            break;

                        case LanreNor.DalvoniaErrorCodes.XSP_INVALID_PASSWORD:	//2.7
                            _logger.LogToFile("     XspManager Upload Full Files InvalidPassword (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INVALID_PASSWORD, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_QUOTA_EXCEEDED: //2.11
                            _logger.LogToFile("     XspManager Upload Full Files MachineQuotaExceeded (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_MACHINE_QUOTA_EXCEEDED, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_SUSPENDED:	//2.12	
                            _logger.LogToFile("     XspManager Upload Full Files MachineSuspended (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_MACHINE_SUSPENDED, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_SUSPENDED:	//2.3
                            _logger.LogToFile("     XspManager Upload Full Files AccountSuspended (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_SUSPENDED, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_USER_SUSPENDED:	//2.5
                            _logger.LogToFile("     XspManager Upload Full Files UserSuspended (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_USER_SUSPENDED, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_DATE_EXPIRED:	//2.2
                            _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_DATE_EXPIRED, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_USER_QUOTA_EXCEEDED: //2.10
                            _logger.LogToFile("     XspManager Upload Full Files UserQuotaExceeded (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_USER_QUOTA_EXCEEDED, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_QUOTA_EXCEEDED: //2.4
                            _logger.LogToFile("     XspManager Upload Full Files AccountQuotaExceeded (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_ACCOUNT_QUOTA_EXCEEDED, serverMessage);
                            break;
                        case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_DELETED://2.13
                        case LanreNor.DalvoniaErrorCodes.XSP_MACHINE_UA_DELETED://2.15
                          
                                                         
                            //3.16.2 Provide action to clul calling UI with the deleted machine to refill the machine info
                            _logger.LogToFile("     XspManager Upload Full Files DeletedMachine (Server Side)", JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                            // Both deleted-machine codes are reported as XSP_MACHINE_UA_DELETED,
                            // so listeners see one code for either case.
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_MACHINE_UA_DELETED, serverMessage);
                            break;						

                        // 4.3 New errors code will be added as sub cases 
                        default:
                            {
                                _logger.LogToFile("     XspManager Upload Full Files Default Case (Server Side): " + serverErrorCode, JalteTra.LogActionStatus.During, JalteTra.LogActionType.Error);
                                // An unlisted code is passed through unchanged as the error value,
                                // with the server's message.
                                ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(serverErrorCode), serverMessage);
                            }
                            break;
                    }
                }
                #region HandlingCatchExceptions

                //5.8.14 IO failure will be handled here
                catch (System.IO.IOException e)
                {
                    // Aborting releases the connection, so a failed stream write does not leave
                    // the request open. This IO path does not retry; it reports the failure as IO.
                    if (webRequest != null)
                    {
                        webRequest.Abort();
                    }

                    Debug.Print("--- Exception SendFullFilesThread IOException::\n{0}", e);
                    _logger.LogException("     XspManager Upload Full Files:" + e.Message, e);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.IO, e.Message);
                }
                

                #endregion

                #region HandlingErrorExceptions
                catch (WebException webEx)
                {
                    // Aborting here comes before any retry, so the next attempt opens a fresh
                    // connection.
                    webRequest.Abort(); //26_Mai_2009 : ensure the connection is closing proplerly;, I noticed some hagging coz of unclosed HTTPWeb
                    _logger.LogException("     XspManager Upload Full Files:" + webEx.Message, webEx);
                    Debug.Print("--- Exception SendFullFilesThread WebException::\n{0}", webEx);

                    //- 18_11_2008 We should check for any ADSL failuor of dropping connection
                    bool isSSLChanged = false;
                    _logger.LogException("Exception Status: " + webEx.Status);

                    // Only a timeout, a closed connection or a keep-alive failure switches an http
                    // address to https. An address that is already https, or any other status,
                    // retries on the same address.
                    if (webEx.Status == System.Net.WebExceptionStatus.Timeout || webEx.Status == System.Net.WebExceptionStatus.ConnectionClosed || webEx.Status == WebExceptionStatus.KeepAliveFailure)
                    {
                        if (serverName.StartsWith("http://"))
                        {
                            // Should attempt again using https
                            serverName = serverName.Replace("http://", "https://");
                            serverURI = new Uri(serverName);
                            isSSLChanged = true;
                        }
                    }

                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), webEx);
                        // Waits 5 seconds before the nested retry, which blocks this thread for
                        // that time and for the whole retry.
                        Thread.Sleep(5000);
                        // isSSLChanged is passed as sslChange, so if the https retry gets a
                        // response, it creates the forced-SSL marker.
                        SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, isSSLChanged);
                    }
                    else
                    {
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.NETWORK_FAILURE, webEx.Message);
                    }
                }
                catch (Exception ExUploadMultiFiles)
                {
                    webRequest.Abort(); //26_Mai_2009 : ensure the connection is closing proplerly;, I noticed some hagging coz of unclosed HTTPWeb
                    _logger.LogException ("     XspManager Upload Full Files:" + ExUploadMultiFiles.Message, ExUploadMultiFiles);
                    Debug.Print("--- Exception SendFullFilesThread ::\n{0}", ExUploadMultiFiles);

                    // Any other failure during sending or response handling, such as an unparsable
                    // error code, ends the attempt without a retry.
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_EXCEPTION, ExUploadMultiFiles.Message);
                }


                #endregion

                
            }

            #region HandlingIOAndNetworkErrole
            catch (System.IO.IOException Ex)
            {
                Debug.Print("--- Exception SendFullFilesThread IOException 2::\n{0}", Ex);
                _logger.LogException("     XspManager Upload Full Files:" + Ex.Message, Ex);
                // The outer catches cover failures before the request exists, such as reading file
                // contents for the request body. These are reported without aborting any request.
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.IO, Ex.Message);
            }
            
            catch (WebException webEx)
            {
                // Same status test and retry rule as the inner WebException handler, but there is
                // no request here to abort.
                _logger.LogException("     XspManager Upload Full Files:" + webEx.Message, webEx);
                Debug.Print("--- Exception SendFullFilesThread WebException 2::\n{0}", webEx);

                //- 18_11_2008 We should check for any ADSL failuor of dropping connection
                bool isSSLChanged = false;
                _logger.LogException("Exception Status: " + webEx.Status);

                if (webEx.Status == System.Net.WebExceptionStatus.Timeout || webEx.Status == System.Net.WebExceptionStatus.ConnectionClosed || webEx.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        // Should attempt again using https
                        serverName = serverName.Replace("http://", "https://");
                        isSSLChanged = true;
                    }
                }

                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), webEx);
                    Thread.Sleep(5000);
                    // The retry uses the possibly upgraded serverName and the same gsFiles, so
                    // every file is measured, serialized and sent again from scratch.
                    SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, isSSLChanged);
                }
                else
                {
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.NETWORK_FAILURE, webEx.Message);
                }
            }
            #endregion
            // Handling Genral Exception
            #region HandligGenralException
            catch (Exception Ex)
            {
                Debug.Print("--- Exception SendFullFilesThread 2 ::\n{0}", Ex);
                _logger.LogException("     XspManager Upload Full Files:" + Ex.Message, Ex);

                // Non-IO, non-web failures before sending, such as a malformed address rejected by
                // new Uri, end here without a retry.
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSP_INTERNAL_EXCEPTION, Ex.Message);
            }
            #endregion
            finally
            {
                if (headerDataInBytes != null)
                    headerDataInBytes = null;

                // Runs once per attempt, so nested retries each force a collection as they unwind,
                // after the large body buffers go out of scope.
                GC.Collect();
            }

        }
        #endregion


        #region "GetNormalFiles"
        /// <summary>
        /// Retrieves files from the server
        /// </summary>
        /// <param name="serverPageName"></param> 
        /// <param name="userName"></param>
        /// <param name="password"></param> 
        /// <param name="machineName"></param>
        /// <param name="GUID"></param>
        /// <param name="files"></param>
        /// <param name="chunkSize"></param>
        /// <param name="fileSize"></param>
        /// <param name="offset"></param>
        /// <param name="bufferSize"></param>
        /// <param name="fileHash"></param> 
        /// <param name="fileCompressedSize"></param>
        /// <param name="fileUnCompressedSize"></param>
        public void GetNormalFiles(string serverPageName, string userName, string password, string machineName, string GUID, Dictionary<string, string> files, int chunkSize, long fileSize, long offset, int bufferSize, string fileHash,
                    long fileCompressedSize, long fileUnCompressedSize, string sUserID, string sMachineID)
        {
            // Clears any abort left over from an earlier transfer, so the slice loop does not stop
            // at once.
            _abortSignal = false;

            // GetNormalFilesThread is called directly on the caller's thread. The chunkSize
            // argument is replaced by Int32.MaxValue, and the try count starts at 0.
            GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, Int32.MaxValue, fileSize, offset, bufferSize, fileHash,
                fileCompressedSize, fileUnCompressedSize, 0, sUserID, sMachineID);
        }

        #endregion
    }
}
