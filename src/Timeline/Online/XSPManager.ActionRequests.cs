/*
 * Sends one XML settings document to a server as an HTTP POST and turns the reply into an error
 * code and a message string for the caller. The Action element of the document decides which
 * credential, machine, token and marker headers go with the request. The account email and
 * password are taken out of the body and sent only as headers. The server's ErrorCode response
 * header, not the HTTP status, decides the outcome, and the reply body is reshaped into an XML
 * fragment that can carry the JobID and MarkerID headers. Each attempt rebuilds the request from
 * settingsAsXml, so a clock correction from FixTimeStamp between attempts takes effect on the next
 * timestamp.
 */
#define DEBUG
using LanreNor;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using System.Xml;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Receives the request, exception and progress entries written throughout
        /// GeneralSOAPFunction.
        /// </summary>
        private JalteTra.Logger _logger;
        /// <summary>
        /// Passed to FixTimeStamp together with the server's TimeDifference header when a reply
        /// reports an invalid timestamp.
        /// </summary>
        private string _TempFolder;
        /// <summary>
        /// Sent as the User-Agent of every request built here.
        /// </summary>
        private string _userAgent;
        /// <summary>
        /// Returns true when the server answered, even if the answer is an error, so callers must
        /// check errorCode. Returns false on connection, configuration or internal failures. Only
        /// receive failures and clock-skew replies are retried, up to ten attempts in all.
        /// </summary>
        public bool GeneralSOAPFunction(string serverName, string settingsAsXml, out DalvoniaErrorCodes errorCode, out string message, out string actionType)
        {
            _logger.LogToFile("     XspManager GeneralSOAPFunction", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.TrackingFunction);
            _logger.LogToFile("     XspManager GeneralSOAPFunction URI: " + serverName, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.TrackingFunction);

            // Holds what the last retryable failure reported, so that the caller still gets a
            // cause once the attempts run out. It starts as a connection error.
            DalvoniaErrorCodes lastErrorCode = DalvoniaErrorCodes.OnlineServerConnectionError;
            string lastErrorMessage = "";
            string lastErrorActionType = "";

            // Attempt starts at 1 and goes up once per failed attempt, so the loop runs at most
            // ten times. After the tenth failure Attempt is 11 and the while test ends the loop.
            int MaxNumberOfRetriesGeneralSOAPFunction = 10;
            int Attempt = 1;
            bool requestSucceeded = false;
            do
            {
                Debug.Print("GeneralSOAPFunction Current try {0} out of {1}", Attempt, MaxNumberOfRetriesGeneralSOAPFunction);

                // Reset on every attempt, so the catch blocks report the action parsed in this
                // attempt. If LoadXml or the Action lookup throws, that report is an empty string.
                string Action = string.Empty;
                HttpWebRequest wReq = null;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(settingsAsXml);
                    // A missing Action element makes the indexer return null, and the InnerText
                    // access then throws. The general catch below turns that into
                    // InternalException and returns false.
                    actionType = Action = doc.GetElementsByTagName("Action")[0].InnerText.Trim();
                    string accountEmail, accountPassWord;
                    accountEmail = accountPassWord = string.Empty;
                    // The two signup actions send no credentials at all. Of the others, only
                    // GetServerURLByIPAddress skips the email, and the three server-URL lookups
                    // skip the password, so these elements must exist in the XML only for the
                    // actions that read them.
                    if (!Action.Equals("SignupAndActivate") && Action != "SignupAndActivateByToken")
                    {
                        if (Action != "GetServerURLByIPAddress")
                        {
                            accountEmail = doc.GetElementsByTagName("AccountEmail")[0].InnerText.Trim();
                        }
                        if (((Action != "GetUserServerURL") && (Action != "GetServerURLByAccountToken")) && (Action != "GetServerURLByIPAddress"))
                        {
                            accountPassWord = doc.GetElementsByTagName("AccountPassWord")[0].InnerText.Trim();
                        }
                    }
                    _logger.LogToFile("     XspManager GeneralSOAPFunction Action: " + actionType, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.TrackingFunction);
                    // Taken inside the loop, so a retry after an InvalidTimestamp reply calls
                    // GetTimeStamp again once FixTimeStamp has run. The same value goes into the
                    // TimeStamp header and into the hashed Password header.
                    string timeStamp = GetTimeStamp();
                    XmlNode node = doc.GetElementsByTagName("Settings")[0];
                    try
                    {
                        // Removes the credentials from the body so they travel only as headers.
                        // The paths need a Root element that holds Settings. If AccountEmail is
                        // absent, the first RemoveChild throws and the catch swallows it, so the
                        // password removal on the next line is skipped as well.
                        doc.SelectSingleNode("Root/Settings").RemoveChild(doc.SelectSingleNode("Root/Settings/AccountEmail"));
                        doc.SelectSingleNode("Root/Settings").RemoveChild(doc.SelectSingleNode("Root/Settings/AccountPassWord"));
                    }
                    catch
                    {
                    }
                    // The body is fixed here. The GUID, AccountToken and MarkerID lookups below
                    // still read the same document, because those elements are never removed.
                    string messageBody = doc.InnerXml;
                    wReq = (HttpWebRequest)HttpWebRequest.Create(serverName);
                    wReq.Accept = "*/*";
                    wReq.Timeout = GetRequestTimeout(0);
                    wReq.Headers.Add("Action", Action);

                    Debug.Print("Action =  {0}", Action);

                    if (!Action.Equals("SignupAndActivate") && Action != "SignupAndActivateByToken")
                    {
                        wReq.Headers.Add("TimeStamp", timeStamp);
                        if (Action != "GetServerURLByIPAddress")
                        {
                            wReq.Headers.Add("Email", accountEmail);
                        }
                        if (((Action != "GetUserServerURL") && (Action != "GetServerURLByAccountToken")) && (Action != "GetServerURLByIPAddress"))
                        {
                            // The header does not carry the password as typed. It carries the SH1
                            // value of email, password and timestamp, so it changes whenever the
                            // timestamp changes.
                            wReq.Headers.Add("Password", SH1(accountEmail, accountPassWord, timeStamp));
                        }
                        // Every action outside the signup, Activate, ListMachines and server-URL
                        // lookup cases must supply a GUID element. Without one, the lookup throws
                        // and the call ends with InternalException.
                        if (((Action != "Activate") && (Action != "ListMachines")) && ((Action != "GetUserServerURL") && (Action != "GetServerURLByAccountToken")) && (Action != "GetServerURLByIPAddress"))
                        {
                            string machineGUID = doc.GetElementsByTagName("GUID")[0].InnerText.Trim();
                            wReq.Headers.Add("MachineGUID", machineGUID);
                        }
                        if (Action == "GetServerURLByAccountToken")
                        {
                            string accountToken = doc.GetElementsByTagName("AccountToken")[0].InnerText.Trim();
                            wReq.Headers.Add("AccountToken", accountToken);
                        }
                        if (Action == "GetDeletedFiles")
                        {
                            wReq.Headers.Add("BuildChanges", "1");
                        }
                        if ((Action == "Activate") && Dalvonia.Settings.GetInstance().IsSystemBackup())
                        {
                            wReq.Headers.Add("ISTV", "1");
                        }
                        // Only the four download actions send a MarkerID. The same four actions
                        // are the ones whose replies get the MarkerID header copied back into the
                        // message further down.
                        if ((((Action == "DownloadRange") || (Action == "DownloadMultipleColdRange")) || (Action == "DownloadMultipleCold")) || (Action == "Download"))
                        {
                            string markerID = doc.GetElementsByTagName("MarkerID")[0].InnerText.Trim();
                            wReq.Headers.Add("MarkerID", markerID);
                        }
                    }
                    // This check sits outside the signup branch, so AbortJob gets this header no
                    // matter how the credential headers were chosen.
                    if (Action == "AbortJob")
                    {
                        wReq.Headers.Add("IsNew", "True");
                    }
                    Debug.Print("Convert returned Settings as XML to byte stream for request : \n{0}", messageBody);
                    byte[] bytes = Encoding.UTF8.GetBytes(messageBody);
                    _logger.LogToFile("     XspManager GeneralSOAPFunction XML to send: " + messageBody, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.SubTask);
                    // The headers are printed before Accept-Language is added below, so that
                    // header never appears in this console listing.
                    Console.WriteLine("Request Headers :");
                    foreach (string key in wReq.Headers.AllKeys)
                    {
                        Console.WriteLine(key + " : " + wReq.Headers[key]);
                    }
                    wReq.Method = "POST";
                    // ContentLength must be set before GetRequestStream is called, because the
                    // body is written straight to the request stream with no buffering here.
                    wReq.ContentLength = bytes.Length;
                    wReq.ContentType = "text/xml";
                    wReq.UserAgent = this._userAgent;
                    wReq.Headers.Add("Accept-Language", "en-us");
                    Stream outputStream = wReq.GetRequestStream();
                    outputStream.Write(bytes, 0, bytes.Length);
                    _logger.LogToFile("     XspManager GeneralSOAPFunction Start waitting Response", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                    // A non-success HTTP status, a timeout or a dropped connection raises
                    // WebException here, which is handled in the WebException catch. Any reply
                    // that does arrive is judged only by its ErrorCode header.
                    using (WebResponse resp = wReq.GetResponse())
                    {
                        _logger.LogToFile("     XspManager GeneralSOAPFunction End waitting Response", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                        WebHeaderCollection headers = resp.Headers;
                        LogHeaders(headers);
                        // A missing ErrorCode header falls back to the fixed code shown. A header
                        // value that is not numeric makes Convert throw, which ends the call as
                        // InternalException with false.
                        int responseErrorCode = (headers["ErrorCode"] != null) ? Convert.ToInt32(headers["ErrorCode"]) : 2017;
                        string rspErrorMsg = headers["ErrorMessage"];
                        string contentLength = headers["Content-Length"];
                        byte[] array = new byte[Convert.ToInt32(contentLength)];
                        using (Stream s = resp.GetResponseStream())
                        {
                            if (s != null)
                            {
                                using (StreamReader stream = new StreamReader(s, Encoding.UTF8))
                                {
                                    string response = stream.ReadToEnd();
                                    _logger.LogToFile("     XspManager GeneralSOAPFunction ErrorCode From Server: " + responseErrorCode.ToString(), JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                                    _logger.LogToFile("     XspManager GeneralSOAPFunction Error Message From Server: " + rspErrorMsg, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                                    _logger.LogToFile("     XspManager GeneralSOAPFunction Returned XML from Server: " + response, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                                    Console.WriteLine("Response Headers :");
                                    foreach (string key in headers.AllKeys)
                                    {
                                        Console.WriteLine(key + " : " + headers[key]);
                                    }
                                    // always try to read machine info, once new headers are there it will work
                                    try
                                    {
                                        // Failures here are only logged, so a reply without the
                                        // machine-info headers is still processed normally.
                                        ParseMachineInfo(headers);
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.LogToFile("     XspManager GeneralSOAPFunction failed to read used space from headers: " + e.Message, JalteTra.LogActionStatus.Info, JalteTra.LogActionType.CatchBlock);
                                    }

                                    // For SetMachineEncryption the body is ignored. The message is
                                    // "Success" on NoError, and otherwise the server's
                                    // ErrorMessage goes back with the server's code.
                                    if (Action == "SetMachineEncryption")
                                    {
                                        if (responseErrorCode == (int)DalvoniaErrorCodes.NoError)
                                        {
                                            errorCode = DalvoniaErrorCodes.NoError;
                                            message = "Success";
                                            return true;
                                        }
                                        errorCode = (DalvoniaErrorCodes)responseErrorCode;
                                        message = rspErrorMsg;
                                        return true;
                                    }
                                    // On success the Flags header is put in front of the body. For
                                    // example, Flags "5" with body "<A/>" gives
                                    // "<Flags>5</Flags><A/>". On any error code the message is
                                    // "<Flags>0</Flags>". A success reply with no Flags header
                                    // makes ToString throw, and the call ends as
                                    // InternalException.
                                    if (Action == "GetUserFlags")
                                    {
                                        if (responseErrorCode == (int)DalvoniaErrorCodes.NoError)
                                        {
                                            errorCode = DalvoniaErrorCodes.NoError;

                                            _logger.LogToFile("     XspManager GeneralSOAPFunction Returned Flags from Server: " + headers["Flags"].ToString(), JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);

                                            message = "<Flags>" + headers["Flags"].ToString() + "</Flags>" + response;
                                            return true;
                                        }
                                        errorCode = (DalvoniaErrorCodes)responseErrorCode;
                                        message = "<Flags>0</Flags>";
                                        return true;
                                    }
                                    if (responseErrorCode == (int)DalvoniaErrorCodes.NoError)
                                    {
                                        XmlDocument document = new XmlDocument();
                                        // An empty success body would fail LoadXml, so it is
                                        // replaced with a single Result element that holds the
                                        // NoError code. Any other body that is not well-formed XML
                                        // throws and ends as InternalException.
                                        if (string.IsNullOrEmpty(response))
                                        {    //If the response is empty, 
                                            //create a response message containing the code
                                            response = "<Result>" + responseErrorCode.ToString() + "</Result>";
                                        }

                                        document.LoadXml(response);
                                        //Removing <?xml version="1.0" encoding="utf-8"?> from response XML to make it simple, 
                                        // bug happen while encapsulating like, shows new <?xml ...> in the middle of the XML
                                        foreach (XmlNode node2 in document)
                                        {
                                            if (node2.NodeType == XmlNodeType.XmlDeclaration)
                                            {
                                                // The break is needed because removing a child while
                                                // the foreach continues over the same document would
                                                // change the collection being enumerated.
                                                document.RemoveChild(node2);
                                                break;
                                            }
                                        }
                                        // adding back <JobID> in response by adding headers element JobID as DownloadMultipleCold Fail scenario need JobID
                                        if ((Action == "DownloadMultipleCold") || (Action == "DownloadMultipleColdRange"))
                                        {
                                            // The result is a fragment with two top-level
                                            // elements, for example
                                            // "<JobID>7</JobID><Result>0</Result>". Callers must
                                            // not load it as a single-rooted document. A missing
                                            // JobID header throws and ends as InternalException.
                                            string jobID = "<JobID>" + headers["JobID"].ToString() + "</JobID>";
                                            response = jobID + document.OuterXml;
                                        }
                                        else
                                        {
                                            response = document.OuterXml;
                                        }

                                        // read marker ID from headers and put in document as <MarkerID></MarkerID>
                                        try
                                        {
                                            if (headers["MarkerID"] != null)
                                            {
                                                if ((((Action == "DownloadRange") || (Action == "DownloadMultipleColdRange")) || (Action == "DownloadMultipleCold")) || (Action == "Download"))
                                                {
                                                    string markerId = "<MarkerID>" + headers["MarkerID"] + "</MarkerID>";
                                                    // Put in front of whatever came before, so a
                                                    // multiple-cold download ends up as MarkerID, then
                                                    // JobID, then the body. For example,
                                                    // "<MarkerID>m1</MarkerID><JobID>7</JobID><Result>0</Result>".
                                                    response = markerId + response;
                                                }
                                            }
                                        }
                                        catch (Exception exx)
                                        {
                                            Debug.Print("--- Exception while trying to add Marker ID into XML from response Headers :");
                                        }

                                        errorCode = DalvoniaErrorCodes.NoError;
                                        message = response;
                                        Debug.Print("returned XML Became:\n {0}\n\n errorCode : {1}", response, errorCode);
                                        return true;
                                    }
                                    // This is the only server error code that is retried. The
                                    // server's TimeDifference header is needed to correct the
                                    // clock before the next attempt.
                                    if (responseErrorCode == (int)DalvoniaErrorCodes.InvalidTimestamp)
                                    {
                                        if (headers["TimeDifference"] != null)
                                        {
                                            _logger.LogToFile("     XspManager GeneralSOAPFunction TimeDiff: " + headers["TimeDifference"], JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                                            // FixTimeStamp works from the server's reported
                                            // difference and the temp folder. Its effect is seen
                                            // only through the GetTimeStamp call at the start of
                                            // the next attempt.
                                            FixTimeStamp(headers["TimeDifference"], _TempFolder);
                                            lastErrorCode = (DalvoniaErrorCodes)responseErrorCode;
                                            lastErrorMessage = rspErrorMsg;
                                            lastErrorActionType = Action;
                                            Attempt++;
                                            // In a do-while, continue jumps to the while test, and
                                            // the using blocks dispose the reader, stream and
                                            // response on the way out. If all ten attempts hit
                                            // this case, the caller receives InvalidTimestamp with
                                            // false.
                                            continue;
                                        }
                                        else
                                        {
                                            _logger.LogToFile("     XspManager GeneralSOAPFunction TimeDifference is NULL", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                                            errorCode = DalvoniaErrorCodes.InternalException;
                                            message = "InternalException";
                                            // Without a TimeDifference header no correction is
                                            // possible, so the call stops at once. It reports
                                            // InternalException instead of the server's code and
                                            // raises ErrorOccurredInner before returning.
                                            ErrorOccurredInner.Invoke(errorCode, message);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        // Every other server error code ends the call at once with
                                        // true. The caller receives the server's code and its
                                        // ErrorMessage header as the message.
                                        _logger.LogToFile("     XspManager GeneralSOAPFunction ErrorCode From Server", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.SubTask);
                                        errorCode = (DalvoniaErrorCodes)responseErrorCode;
                                        message = rspErrorMsg;
                                        return true;
                                    }
                                }
                                // Every branch inside the reader block returns or continues.
                                // Control only gets here, and to the two lines that mark success,
                                // when the reply had no response stream.
                                s.Close();
                            }
                        }
                        resp.Close();
                        requestSucceeded = true;
                    }
                }
                catch (WebException webException)
                {
                    // This covers failures before any usable reply arrives, including HTTP error
                    // statuses, for which the ErrorCode header is never read.
                    _logger.LogException("     XspManager GeneralSOAPFunction : " + webException.Message, webException);
                    errorCode = DalvoniaErrorCodes.OnlineServerConnectionError;
                    message = webException.Message;
                    actionType = Action;
                    Debug.Print("---Exception (WebException) in GeneralSOAPFunction :\n{0}\nWebException Status : {1} ", webException, webException.Status);
                    lastErrorCode = DalvoniaErrorCodes.OnlineServerConnectionError;
                    lastErrorMessage = webException.Message;
                    lastErrorActionType = Action;
                    // Only ReceiveFailure is retried, after a one-second pause. Any other
                    // WebException status returns false at once with OnlineServerConnectionError
                    // and the exception text.
                    if (webException.Status != WebExceptionStatus.ReceiveFailure)
                    {
                        return false;
                    }
                    // After the pause, control falls through to the requestSucceeded check below.
                    // That check counts the attempt and loops again.
                    System.Threading.Thread.Sleep(1000);
                }
                catch (ConfigurationException configExc)
                {
                    // Any ConfigurationException raised during the attempt is reported as
                    // MachineNotFoundException and is not retried.
                    _logger.LogException("     XspManager GeneralSOAPFunction ... Machine Configuration Error  : " + configExc.Message, configExc);
                    errorCode = DalvoniaErrorCodes.MachineNotFoundException;
                    message = configExc.Message;
                    actionType = Action;
                    // wReq is still null when the failure came before HttpWebRequest.Create, for
                    // example while parsing the settings XML.
                    if (wReq != null)
                    {
                        wReq.Abort();
                    }
                    return false;
                }
                catch (Exception exception)
                {
                    _logger.LogException("XspManager GeneralSOAPFunction : " + exception.Message, exception);
                    errorCode = DalvoniaErrorCodes.InternalException;
                    message = exception.Message;
                    actionType = Action;
                    if (wReq != null)
                    {
                        wReq.Abort();
                    }
                    return false;
                }
                if (requestSucceeded)
                {
                    break;
                }
                else
                {
                    // Reached after a ReceiveFailure pause, because every reply that has a stream
                    // leaves through return or continue.
                    Attempt++;
                    continue;
                }
            }
            while (Attempt <= MaxNumberOfRetriesGeneralSOAPFunction);

            // This point is reached only after all attempts ended in ReceiveFailure or a 4028
            // reply, or when a reply arrived with no response stream.
            if (!requestSucceeded)
            {
                // The printed count is one past the last attempt. After ten failed attempts it
                // shows 11.
                Debug.Print("GeneralSOAPFunction return false as Request didn't succeed after  {0}  retries ", Attempt);
                // The out values come from the last retryable failure: either
                // OnlineServerConnectionError with the WebException text, or InvalidTimestamp with
                // the server's ErrorMessage.
                errorCode= lastErrorCode;
                message= lastErrorMessage;
                actionType=lastErrorActionType;
                return false;
            }
            else
            {
                _logger.LogToFile("     XspManager GeneralSOAPFunction", JalteTra.LogActionStatus.Success, JalteTra.LogActionType.TrackingFunction);
                // Returned only for a reply with no response stream. The result is NoError
                // whatever the ErrorCode header held.
                errorCode = DalvoniaErrorCodes.NoError;
                message = "Success Error";
                return true;
            }
        }
    }
}
