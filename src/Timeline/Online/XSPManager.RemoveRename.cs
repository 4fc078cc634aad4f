/*
 * Sends remove and rename requests for lists of file paths to an XSP server as HTTP POSTs, then
 * turns the server's reply into callbacks instead of return values. Each method converts the paths
 * with LinuxToWindows into an XML body and adds authentication and machine headers built from
 * GetTimeStamp and SH1. It then reads the errorCode and errorMessage response headers. A success
 * code goes to RemoveMultiFilesCompleteInner or RenameMultiFilesCompleteInner with the caller's
 * path list, and other codes and caught exceptions end in ErrorOccurredInner. An invalid-timestamp
 * reply first passes the server's TimeDifference to FixTimeStamp, then calls the same method again
 * with tries raised by one, until tries exceeds _maxNumberToTry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Threading;
using Ionic.Zip;
using System.Data.SQLite;

using JalteTra;
using Microsoft.Win32;
using LanreNor;
using OnlineHandlerBase;
using Platforms;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {

        /// <summary>
        /// Posts one Remove request naming every entry of fileName and reports the outcome only
        /// through the Inner callbacks. tries counts the attempts made so far and is compared with
        /// _maxNumberToTry before each retry.
        /// </summary>
        public void RemoveFiles(string userName, string password, string serverName, string machineName,
            string GUID, string[] fileName, string[] fileHash , long[] fileCost,long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {
            _logger.LogToFile("     XspManager Remove", LogActionStatus.Clear, LogActionType.File);
            _logger.LogToFile("     XspManager Remove URI: " + serverName, LogActionStatus.None, LogActionType.Log);
            try
            {
                // The timestamp is fetched once per attempt and used both in the timeStamp header
                // and as an input to SH1 for the Password header, so the two agree within one
                // request; a retry fetches it anew.
                string timeStamp = GetTimeStamp();
                // Stays empty unless an invalid-timestamp reply carries a TimeDifference header;
                // in that case FixTimeStamp is called with the empty string.
                string timeDifference = string.Empty;
              
                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format Start ", LogActionStatus.None, LogActionType.Log);



                // Body shape: a Files root with one File element per path, its text the
                // LinuxToWindows form of the path. For example, two names give two File children,
                // and an empty array gives just the empty Files element.
                XmlDocument doc = new XmlDocument();
                XmlNode docNode = doc.CreateElement("Files");
                doc.AppendChild(docNode);

                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode fileNode = doc.CreateElement("File");
                    // A null fileName array throws NullReferenceException at fileName.Length,
                    // which the general catch at the end reports as ERR_XSPDOWNLOAD_UNKNOWNERROR.
                    fileNode.InnerText = LinuxToWindows(fileName[i]);
                    docNode.AppendChild(fileNode);
                }

                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format End ", LogActionStatus.None, LogActionType.Log);


                HttpWebRequest request = null;
                // serverName is used directly as the request URI; a malformed value throws
                // UriFormatException, which lands in the general catch.
                request = (HttpWebRequest)WebRequest.Create(serverName);

                request.Accept = "*/*";
                request.Timeout = GetRequestTimeout(0);

                // The same GUID value is sent twice, once as GUID and once as MachineGUID.
                request.Headers.Add("GUID", GUID);
                request.Headers.Add("timeStamp", timeStamp);
                request.Headers.Add("Action", "Remove");
                request.Headers.Add("Email", userName);
                // The Password header is SH1 applied to the user name, the password and this
                // attempt's timestamp, so it changes whenever the timestamp does.
                request.Headers.Add("Password", SH1(userName, password, timeStamp));
                request.Headers.Add("machineName", machineName);

                request.Headers.Add("MachineGUID", GUID);
                request.Headers.Add("CheckDeletedStatus", "True");

                // ContentLength must be the UTF-8 byte count, not the character count; a path
                // containing a two-byte character such as é adds two bytes for one character.
                byte[] bArry = Encoding.UTF8.GetBytes(doc.OuterXml);
                request.Method = "POST";
                request.ContentLength = bArry.Length;
                request.ContentType = "text/xml";
                request.UserAgent = _userAgent;
                request.Headers.Add("Accept-Language", "en-us");

                // All headers and ContentLength are set before this call, because HttpWebRequest
                // does not allow them to change once the request stream has been obtained; the
                // single Write sends exactly ContentLength bytes.
                Stream stream = request.GetRequestStream();
                stream.Write(bArry, 0, bArry.Length);


                _logger.LogToFile("     XspManager Remove Start waitting Response", LogActionStatus.Clear, LogActionType.Log);

                // GetResponse throws WebException on timeout, connection failure or a non-success
                // HTTP status; for Remove that reaches the outer WebException catch, which reports
                // an error without retrying.
                using (WebResponse response = request.GetResponse())
                {

                    _logger.LogToFile("     XspManager Remove End waitting Response", LogActionStatus.Clear, LogActionType.Log);


                    WebHeaderCollection responseHeaders = response.Headers;
                    LogHeaders(responseHeaders);

                    // A missing errorCode header falls back to 2017. A non-numeric value makes
                    // Convert.ToInt32 throw FormatException, which the general catch reports as
                    // ERR_XSPDOWNLOAD_UNKNOWNERROR.
                    int ErrorCode = responseHeaders["errorCode"] != null ? Convert.ToInt32(responseHeaders["errorCode"]) : 2017;
                    string ErrorMsg = responseHeaders["errorMessage"] ?? "";
                    string strErrorCode = ErrorCode.ToString();

                    // When Content-Length is absent, Convert.ToInt32 of null returns 0 and the
                    // buffer is empty; a non-numeric value throws FormatException.
                    string cLength = responseHeaders["Content-Length"];
                    byte[] buff = new byte[Convert.ToInt32(cLength)];
                    using (Stream resStream = response.GetResponseStream())
                    {
                        if (resStream != null)
                        {
                            using (StreamReader sr = new StreamReader(resStream, Encoding.UTF8))
                            {
                                // The body is read to its end, but the outcome is decided from the
                                // response headers alone.
                                string strData = sr.ReadToEnd();
                                try
                                {
                                    // Only the presence of the MachineStatus header is checked;
                                    // its content is not parsed, and a default MachineStatusInfo
                                    // is passed on.
                                    if (responseHeaders["MachineStatus"] != null)
                                        MachineStatusInfoInner(default(MachineStatusInfo));
                                    _logger.LogToFile("     XspManager Remove ErrorCode: " + strErrorCode, LogActionStatus.None, LogActionType.Log);
                                    // The numeric code is cast to DalvoniaErrorCodes. Any value
                                    // without its own case falls to default and is forwarded
                                    // unchanged to ErrorOccurredInner.
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(strErrorCode))
                                    {
                                        // The success callback receives the caller's original
                                        // fileName array, not the converted Windows-format paths
                                        // sent in the body.
                                        case DalvoniaErrorCodes.ERR_XSPREMOVE_SUCCESSFULL:
                                            RemoveMultiFilesCompleteInner( DalvoniaErrorCodes.ERR_XSPREMOVE_SUCCESSFULL, ErrorMsg, fileName);
                                            break;

                                        case DalvoniaErrorCodes.ERR_XSPREMOVE_IOERROR:
                                            _logger.LogToFile("     XspManager Remove IO Error (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPREMOVE_IOERROR, ErrorMsg);
                                            break;

                                        // On an invalid timestamp, the server's TimeDifference
                                        // header (if any) is handed to FixTimeStamp before
                                        // retrying, so the next attempt's GetTimeStamp call runs
                                        // after that adjustment.
                                        case DalvoniaErrorCodes.ERR_XSP_INVALIDTIMESTAMP:
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side)", LogActionStatus.None, LogActionType.File);
                                            _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side) TimeDifference: " + responseHeaders["TimeDifference"], LogActionStatus.None, LogActionType.File);
                                            if (responseHeaders["TimeDifference"]  != null)
                                            {
                                                timeDifference = responseHeaders["TimeDifference"];
                                            }
                                            FixTimeStamp(timeDifference, _TempFolder);
                                            // Retries continue while tries <= _maxNumberToTry.
                                            // With a limit of 2 and a first call at tries 0,
                                            // repeated timestamp rejections give attempts at tries
                                            // 0, 1, 2 and 3, and only the attempt at 3 reports the
                                            // error.
                                            if (tries <= _maxNumberToTry)
                                                RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                            else
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_INVALIDTIMESTAMP, ErrorMsg);
                                            break;

                                        // Settings, authentication and unknown-error replies are
                                        // passed on under the ERR_XSPDOWNLOAD codes, the same
                                        // codes Rename uses for these cases.
                                        case DalvoniaErrorCodes.ERR_XSPDOWNLOAD_SETTINGSERROR:
                                            _logger.LogToFile("     XspManager Remove Settings Error (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_SETTINGSERROR, ErrorMsg);
                                            break;

                                        case (DalvoniaErrorCodes.ERR_XSPDOWNLOAD_AUTHENTICATIONERROR):
                                            _logger.LogToFile("     XspManager Remove Authentication Error (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_AUTHENTICATIONERROR, ErrorMsg);
                                            break;

                                        case (DalvoniaErrorCodes.ERR_XSPDOWNLOAD_UNKNOWNERROR):
                                            _logger.LogToFile("     XspManager Remove Internal Exception (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_UNKNOWNERROR, ErrorMsg);
                                            break;

                                        default:
                                            _logger.LogToFile("     XspManager Remove (Server Side) : " + strErrorCode, LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(strErrorCode), ErrorMsg);
                                            break;
                                    }


                                }
                                catch (WebException wbEx)
                                {
                                    _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.Clear, LogActionType.Log);

                                    // A WebException raised while the result is being dispatched
                                    // leads to a further attempt after a fixed 5000 ms pause, as
                                    // long as tries is still within _maxNumberToTry.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Remove WebException Number of Tries: " + tries.ToString(), wbEx);
                                        Thread.Sleep(5000);
                                        RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, 0);
                                    }
                                    else
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_WAITTIMEOUT, ErrorMsg);


                                }
                            }
                        }
                        resStream.Close();
                    }
                    response.Close();
                }
            }
            catch (IOException IOEx)
            {
                // IOException, for example from writing the request stream, is reported with the
                // Remove IO error code and the exception message.
                _logger.LogToFile("     XspManager Remove: " + IOEx.Message, LogActionStatus.None, LogActionType.File);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPREMOVE_IOERROR, IOEx.Message);
            }
            catch (WebException wbEx)
            {
                // Every WebException reaching this catch is reported as
                // ERR_XSPDOWNLOAD_WAITTIMEOUT, whatever its Status, and Remove makes no further
                // attempt here.
                _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.Clear, LogActionType.Log);

                _logger.LogException("     XspManager Remove WebException ", wbEx);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_WAITTIMEOUT, wbEx.Message);
                
            }
            catch (Exception ex)
            {
                // Any other failure, such as a null argument or a malformed URI or header value,
                // is reported as ERR_XSPDOWNLOAD_UNKNOWNERROR with the exception's message.
                _logger.LogToFile("     XspManager Remove: " + ex.Message, LogActionStatus.None, LogActionType.File);
                ErrorOccurredInner( DalvoniaErrorCodes.ERR_XSPDOWNLOAD_UNKNOWNERROR, ex.Message);
            }
        }
        
        /// <summary>
        /// Posts one Rename request for every pair in Paths, each key being the current path and
        /// its value the new path. Results arrive only through the Inner callbacks, and tries
        /// counts the attempts made so far.
        /// </summary>
        public void RenameFiles(string userName, string password, string serverName, string machineName,
        string GUID, Dictionary<string, string> Paths, int tries)
        {
            _logger.LogToFile("     XspManager Rename", LogActionStatus.Clear, LogActionType.File);
            _logger.LogToFile("     XspManager Rename URI: " + serverName, LogActionStatus.None, LogActionType.Log);
            try
            {
                // Sized to the pair count and filled with the original keys in dictionary
                // enumeration order; this list is what the success callback receives. A null Paths
                // throws here and ends in the general catch.
                string[] fileName = new string[Paths.Count];

                int counter = 0;


                string timeStamp = GetTimeStamp();
                string timeDifference = string.Empty;

                _logger.LogToFile("     XspManager Rename Convert Pahts from Linux to Windows Format Start ", LogActionStatus.None, LogActionType.Log);



                XmlDocument doc = new XmlDocument();
                XmlNode docNode = doc.CreateElement("Files");
                doc.AppendChild(docNode);

                // Each pair becomes a File element with a Path and a NewPath attribute, both
                // converted by LinuxToWindows. Because dictionary keys are unique, no source path
                // appears twice in the body.
                foreach (KeyValuePair<string, string> item in Paths)
                {
                    XmlNode fileNode = doc.CreateElement("File");

                    XmlAttribute xmlAttribue = doc.CreateAttribute("Path");
                    xmlAttribue.Value = LinuxToWindows(item.Key);
                    fileNode.Attributes.Append(xmlAttribue);

                    xmlAttribue = doc.CreateAttribute("NewPath");
                    xmlAttribue.Value = LinuxToWindows(item.Value);
                    fileNode.Attributes.Append(xmlAttribue);
               
                    docNode.AppendChild(fileNode);

                    fileName[counter] = item.Key;
                    counter++;
                }

          

                _logger.LogToFile("     XspManager Rename Convert Paths from Linux to Windows Format End ", LogActionStatus.None, LogActionType.Log);


                HttpWebRequest request = null;
                request = (HttpWebRequest)WebRequest.Create(serverName);

                request.Accept = "*/*";
                request.Timeout = GetRequestTimeout(0);

                // Unlike Remove, Rename sends a BuildNumber header and no separate GUID header;
                // the machine GUID travels only as MachineGUID.
                request.Headers.Add("BuildNumber", _BuildNumber);
                request.Headers.Add("timeStamp", timeStamp);
                request.Headers.Add("Email", userName);
                request.Headers.Add("Password", SH1(userName, password, timeStamp));
                request.Headers.Add("machineName", machineName);

                request.Headers.Add("MachineGUID", GUID);
                request.Headers.Add("CheckDeletedStatus", "True");

                request.Headers.Add("Action", "Rename");

                byte[] bArry = Encoding.UTF8.GetBytes(doc.OuterXml);
                request.Method = "POST";

                // ContentLength is set before GetRequestStream for the same reason as in Remove,
                // and it counts UTF-8 bytes of the serialized document.
                request.ContentLength = bArry.Length;
                request.ContentType = "text/xml";

                request.UserAgent = _userAgent;
                request.Headers.Add("Accept-Language", "en-us");

                Stream stream = request.GetRequestStream();
                stream.Write(bArry, 0, bArry.Length);


                _logger.LogToFile("     XspManager Rename Start waitting Response", LogActionStatus.Clear, LogActionType.Log);

                // Timeouts, connection failures and non-success HTTP statuses surface here as
                // WebException and reach the outer catch, which retries Rename.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {

                    _logger.LogToFile("     XspManager Rename End waitting Response", LogActionStatus.Clear, LogActionType.Log);


                    WebHeaderCollection responseHeaders = response.Headers;
                    LogHeaders(responseHeaders);

                    // Same header parsing as Remove: a missing errorCode becomes 2017, and a
                    // non-numeric one ends in the general catch.
                    int ErrorCode = responseHeaders["errorCode"] != null ? Convert.ToInt32(responseHeaders["errorCode"]) : 2017;
                    string ErrorMsg = responseHeaders["errorMessage"] ?? "";
                    string strErrorCode = ErrorCode.ToString();

                    string cLength = responseHeaders["Content-Length"];
                    byte[] buff = new byte[Convert.ToInt32(cLength)];
                    using (Stream resStream = response.GetResponseStream())
                    {
                        if (resStream != null)
                        {
                            using (StreamReader sr = new StreamReader(resStream, Encoding.UTF8))
                            {
                                string strData = sr.ReadToEnd();
                                try
                                {
                                    if (responseHeaders["MachineStatus"] != null)
                                        MachineStatusInfoInner(default(MachineStatusInfo));
                                    _logger.LogToFile("     XspManager Rename ErrorCode: " + strErrorCode, LogActionStatus.None, LogActionType.Log);
                                    switch ((DalvoniaErrorCodes)Convert.ToInt32(strErrorCode))
                                    {
                                        // Rename success is recognised by the same
                                        // ERR_XSPREMOVE_SUCCESSFULL code as Remove, and the
                                        // complete callback gets the original source paths.
                                        case DalvoniaErrorCodes.ERR_XSPREMOVE_SUCCESSFULL:
                                            RenameMultiFilesCompleteInner(DalvoniaErrorCodes.ERR_XSPREMOVE_SUCCESSFULL, ErrorMsg, fileName);
                                            break;

                                        case DalvoniaErrorCodes.ERR_XSPREMOVE_IOERROR:
                                            _logger.LogToFile("     XspManager Rename IO Error (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPREMOVE_IOERROR, ErrorMsg);
                                            break;

                                        case DalvoniaErrorCodes.ERR_XSP_INVALIDTIMESTAMP:
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side)", LogActionStatus.None, LogActionType.File);
                                            _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side) TimeDifference: " + responseHeaders["TimeDifference"], LogActionStatus.None, LogActionType.File);
                                            if (responseHeaders["TimeDifference"] != null)
                                            {
                                                timeDifference = responseHeaders["TimeDifference"];
                                            }
                                            FixTimeStamp(timeDifference, _TempFolder);
                                            // Same limit as Remove: a call made at tries equal to
                                            // _maxNumberToTry still retries once more, and only a
                                            // call made past the limit reports the error.
                                            if (tries <= _maxNumberToTry)
                                                RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                            else
                                                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSP_INVALIDTIMESTAMP, ErrorMsg);
                                            break;

                                        case DalvoniaErrorCodes.ERR_XSPDOWNLOAD_SETTINGSERROR:
                                            _logger.LogToFile("     XspManager Rename Settings Error (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_SETTINGSERROR, ErrorMsg);
                                            break;

                                        case (DalvoniaErrorCodes.ERR_XSPDOWNLOAD_AUTHENTICATIONERROR):
                                            _logger.LogToFile("     XspManager Rename Authentication Error (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_AUTHENTICATIONERROR, ErrorMsg);
                                            break;

                                        case (DalvoniaErrorCodes.ERR_XSPDOWNLOAD_UNKNOWNERROR):
                                            _logger.LogToFile("     XspManager Rename Internal Exception (Server Side)", LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_UNKNOWNERROR, ErrorMsg);
                                            break;

                                        default:
                                            _logger.LogToFile("     XspManager Rename (Server Side) : " + strErrorCode, LogActionStatus.None, LogActionType.File);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(strErrorCode), ErrorMsg);
                                            break;
                                    }


                                }
                                catch (WebException wbEx)
                                {
                                    _logger.LogToFile("     XspManager Rename Web Exception", LogActionStatus.Clear, LogActionType.Log);

                                    // A WebException during dispatch is retried with tries raised
                                    // by one after a 5000 ms pause.
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Rename WebException Number of Tries: " + tries.ToString(), wbEx);
                                        Thread.Sleep(5000);
                                        RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                    }
                                    else
                                        ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_WAITTIMEOUT, ErrorMsg);


                                }
                            }
                            resStream.Close();
                        }
                    }
                    response.Close();
                }
            }
            catch (IOException IOEx)
            {
                _logger.LogToFile("     XspManager Rename: " + IOEx.Message, LogActionStatus.None, LogActionType.File);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPREMOVE_IOERROR, IOEx.Message);
            }
            catch (WebException wbEx)
            {
                // The WebException Status is logged so that timeouts, name-resolution failures and
                // HTTP protocol errors can be told apart in the log.
                _logger.LogToFile("     XspManager Rename Web Exception: "+wbEx.Status, LogActionStatus.Clear, LogActionType.Log);

                // Rename retries transport failures: each retry waits 5000 ms and raises tries, so
                // a first call at tries 0 with a limit of 2 makes up to four requests and waits
                // about 15 seconds in total before reporting ERR_XSPDOWNLOAD_WAITTIMEOUT.
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Rename WebException Number of Tries: " + tries.ToString(), wbEx);
                    Thread.Sleep(5000);
                    RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                }
                else
                {
                    ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_WAITTIMEOUT, wbEx.Message);
                }
            }
            catch (Exception ex)
            {
                // Remaining exceptions, including FormatException from header parsing, end the
                // operation with ERR_XSPDOWNLOAD_UNKNOWNERROR and no retry.
                _logger.LogToFile("     XspManager Rename: " + ex.Message, LogActionStatus.None, LogActionType.File);
                ErrorOccurredInner(DalvoniaErrorCodes.ERR_XSPDOWNLOAD_UNKNOWNERROR, ex.Message);
            }
        }
        
    }
}
