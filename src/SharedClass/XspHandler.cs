/*
 * Provides client-side plumbing for talking to a remote service over HTTP: a SOAP proxy that lists
 * a user's files, a small file record, a fixed component descriptor, and a hand-written HTTP/1.1
 * POST client built directly on a TCP socket. The TCP client assembles request headers as text,
 * writes the header and body to the socket, then reads the reply in two stages: headers byte by
 * byte up to the blank line, then exactly Content-Length body bytes. Status values come from the
 * reply's ErrorCode and ErrorMessage headers and are stored in public fields and, in one overload,
 * out parameters. The Timeout property must be set before any response is read, because header
 * reading starts the timer it creates. Every response-reading method closes the connection when it
 * finishes, so each instance serves one exchange.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using Timeline.Online;
using SharedClass;
using JalteTra;
using SeltaLin.Classes;
using System.Security.Cryptography;
using System.Data;



/// <summary>
/// SOAP client proxy for the GetUserListFiles operation, bound to the namespace used in the
/// method's action and request/response namespaces.
/// </summary>
[System.Web.Services.WebServiceBindingAttribute(Name = "GetUserListFiles", Namespace = "DorteDor")]
public class GetListFiles : System.Web.Services.Protocols.SoapHttpClientProtocol {

    /// <summary>
    /// The endpoint comes from the caller, and the call timeout is 10 * 60 * 1000 = 600000 ms, so a
    /// slow listing may run for up to ten minutes.
    /// </summary>
    public GetListFiles(string uri) {
        this.Url = uri;
        this.Timeout = 10 * 60 * 1000;
    }

    /// <summary>
    /// Invokes the remote operation with the ten arguments in this exact order, which must match
    /// the wrapped literal request the service expects.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("DorteDor/GetUserListFiles", RequestNamespace = "DorteDor", ResponseNamespace = "DorteDor", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public object[] GetUserListFiles(string userName, string passWord, string machineName, string GUID, string timeStamp, string path, bool includeSub, int buildNumber, string MAC, string IPAddress) {

        // Holds the raw Invoke result; the listing itself is the first element, cast to an object
        // array.
        object[] results = new object[0];

        try {
            results = this.Invoke("GetUserListFiles", new object[] { userName, passWord, machineName, GUID, timeStamp, path, includeSub, buildNumber, MAC, IPAddress });
            return ((object[])(results[0]));
        }
        catch (System.Net.WebException ex) {
            // Network failures are reported in-band as a two-element array of -1 and the exception
            // message, so callers must test the first element before treating the result as a
            // listing.
            object[] objArray6 = new object[] { -1, ex.Message };
            return objArray6;
        }
        catch (System.Exception) {
            // Any other failure, including a bad cast of results[0], yields null rather than an
            // exception.
            return null;
        }

    }
}


namespace SharedClass {
	public class SharedClass {

		/// <summary>
		/// Returns a fixed string of three semicolon-separated fields; callers that split it on ';'
		/// get exactly three parts.
		/// </summary>
		public string GetComponentInfo()
		{
			return "SeltaLin.dll;__SeltaLin.cs;1.0 Beta";
		}

	}
}

namespace SeltaLin.Classes
{
    /// <summary>
    /// Plain record of a file's name, its path and its size, filled only through the constructor.
    /// </summary>
    public class GSFile
    {
        public string name; 
        public string path;
        public long size;

        public GSFile(string _name, string _path, long _size) {
            name = _name;
            path = _path;
            size = _size;
        }
    }
}

namespace Timeline.Online
{

    #region class TCPHttpRequest //GetResponseString working on TCP socket
    /// <summary>
    /// Sends a single HTTP POST over a raw TcpClient and reads back a Content-Length-delimited
    /// reply. Call order is construct, set Timeout, then either one GetResponseString overload that
    /// takes a body, or Connect, SendRequestHeader, SendRequestBody and the parameterless
    /// GetResponseString.
    /// </summary>
    class TCPHttpRequest : IDisposable
    {
        /// <summary>
        /// Filled from the reply's ErrorCode header after every successful read; 0 until then.
        /// </summary>
        public int m_MainErrorCode = 0;
        public string m_returnedErrorMessage = "";
        /// <summary>
        /// String form of the parsed ErrorCode, so a header "ErrorCode: 7" gives 7 in
        /// m_MainErrorCode and "7" here.
        /// </summary>
        public string m_returnedErrorCode = "";
        string m_sURL;
        Uri m_uri;
        TcpClient tcpClient = null;
        static public JalteTra.Logger _logger;

        public string Accept;

        /// <summary>
        /// Extra request headers; each entry is written as "name: value" after the request line,
        /// ahead of the fixed headers.
        /// </summary>
        public WebHeaderCollection Headers = new WebHeaderCollection();

        /// <summary>
        /// Sent as the Content-Type header on every request built from this instance.
        /// </summary>
        public string ContentType = "text/xml";

        public string Method;

        public string UserAgent =
            "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022)";
        public System.Net.WebHeaderCollection m_web;

        /// <summary>
        /// Closes the socket only if one was created; Close below does the same without logging.
        /// </summary>
        public void Dispose()
        {
            Debug.Print("Timeline.Online.TCPHttpRequest.Dispose");

            if (tcpClient != null)
                tcpClient.Close();
        }

        public void Close()
        {
            if (tcpClient != null)
                tcpClient.Close();
        }
        /// <summary>
        /// Pause between polls in ReadHeaders when no byte is waiting.
        /// </summary>
        private int MSSleep_In_EachTryRead = 100;
        /// <summary>
        /// Set by the timer's Elapsed handler and polled by ReadHeaders to end its wait.
        /// </summary>
        private bool bTimedOut = false;
        /// <summary>
        /// Created by the Timeout setter; ReadHeaders starts and stops it around each header read.
        /// </summary>
        private System.Timers.Timer timoutTimer;

        /// <summary>
        /// Parses the URL at once, so a malformed URL throws here, and creates an unconnected
        /// TcpClient.
        /// </summary>
        public TCPHttpRequest(string sURL)
        {

            m_sURL = sURL;
            m_uri = new Uri(m_sURL);
            tcpClient = new TcpClient();

            Debug.Print("TCPHttpRequest Start new Session on " + sURL);

        }
        public bool KeepAlive { get; set; }

        /// <summary>
        /// Builds the Password header value: SHA-256 of the UTF-8 password, Base64-encoded, whose
        /// UTF-8 text (44 characters for 32 hash bytes) becomes the HMAC-SHA1 key over userName +
        /// "\n" + timeStamp. The result is the Base64 of the 20-byte HMAC, 28 characters long, so
        /// the server must know the password and the same timestamp to recompute it.
        /// </summary>
        string SH1(string userName, string password, string timeStamp) {
            System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] hashedInput = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
            string hashedInput64string = Convert.ToBase64String(hashedInput);
            hashedInput = Encoding.UTF8.GetBytes(hashedInput64string);
            System.Security.Cryptography.HMACSHA1 hmacsha1 = new System.Security.Cryptography.HMACSHA1(hashedInput);
            string msg = userName + "\n" + timeStamp;
            byte[] input = Encoding.UTF8.GetBytes(msg);
            byte[] hashedOutput = hmacsha1.ComputeHash(input);
            return Convert.ToBase64String(hashedOutput);
        }

        /// <summary>
        /// Writes the text as UTF-8 and flushes; an IOException is only logged, so a failed write
        /// surfaces later as a read timeout or error.
        /// </summary>
        protected void sendMessage(NetworkStream clientStream, string message) {
            var encoder = new UTF8Encoding();
            var buffer = encoder.GetBytes(message);
            try {
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
            }
            catch (System.IO.IOException ioe) {
                Debug.Print("IOException: " + ioe.Message);
            }
        }
        /// <summary>
        /// Binary counterpart of the string overload, with the same rule that IOException is logged
        /// and not rethrown.
        /// </summary>
        protected void sendMessage(NetworkStream clientStream, byte[] buffer) {
            try {
                Debug.Print("sendMessage : Now will write buffer of size {0} to ClientStream", buffer.Length);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
                Console.WriteLine("sendMessage : Now buffer was written");
            }
            catch (System.IO.IOException ioe) {
                Debug.Print("IOException: " + ioe);
            }
        }

        /// <summary>
        /// Tears the connection down step by step; the first step that throws ends the sequence,
        /// and that exception is swallowed.
        /// </summary>
        public void Abort()
        {
            try
            {
                tcpClient.Client.Disconnect(true);
                tcpClient.Client.Close();
                tcpClient.GetStream().Close();
                tcpClient.Close();

            }
            catch (System.Exception)
            { }
            

            
        }

        /// <summary>
        /// Always connects to port 80 of the URI's host; any port written in the URL is not used.
        /// </summary>
        public void Connect()
        {
            Debug.Print("TCPHttpRequest.Connect");
            tcpClient.Connect(m_uri.Host , 80);
            
        }
        public long ContentLength { get; set; }

        /// <summary>
        /// Stores bodyLength so SendRequestBody can check the body against the Content-Length
        /// already promised to the server.
        /// </summary>
        public void SendRequestHeader(long bodyLength)
        {
            ContentLength = bodyLength;

            // Request line uses the URI's path and query, so a URI with path and query /svc?x=1
            // gives "POST /svc?x=1 HTTP/1.1".
            String bufferStr = "POST " + m_uri.PathAndQuery + " HTTP/1.1\r\nAccept: */*\r\n";
            foreach (string key in Headers.Keys)
            {
                bufferStr += key + ": " + Headers.Get(key) + "\r\n";
            }
            // Fixed headers close the block with an empty line (\r\n\r\n), after which the server
            // expects exactly bodyLength body bytes.
            bufferStr += "Content-Type: "+ ContentType + "\r\nUserAgent: Dalvonia\r\nAccept-Language: en-us\r\nHost: " + m_uri.Host + "\r\nContent-Length: " + bodyLength + "\r\nConnection: Keep-Alive\r\n\r\n";

            sendMessage(tcpClient.GetStream(), bufferStr);
            Debug.Print("TCPHttpRequest.SendRequesstHeader==> \n {0} \n\n was Sent", bufferStr);
        }
        public void SendRequestBody(String sReqBody)
        {
            // Compares UTF-8 byte count, not character count: "é" is one character but two bytes,
            // so the header must have been sent with 2.
            if (Encoding.UTF8.GetBytes(sReqBody).Length != ContentLength)
                throw new System.Exception("UTF8 Encoded Body Length does not mach that specified in header before.");

            //Now send the body bytes
            sendMessage(tcpClient.GetStream(), sReqBody);
            Debug.Print("TCPHttpRequest.SendRequestBody==> \n {0} \n\n was Sent", sReqBody);
        }
        /// <summary>
        /// Requires the same byte count that was passed to SendRequestHeader; a mismatch throws
        /// before anything is written.
        /// </summary>
        public void SendRequestBody(byte[] arrToUpload) {
            if (arrToUpload.Length != ContentLength)
                throw new System.Exception("Body Length does not mach that specified in header before.");

            //Now send the body bytes
            sendMessage(tcpClient.GetStream(), arrToUpload);
            Debug.Print("TCPHttpRequest.SendRequestBody==> Binary body of length {0}  was Sent", arrToUpload.Length);
        }

        /// <summary>
        /// Sends a header-only request with Content-Length 0 and returns this instance; the reply
        /// is read afterwards with the parameterless GetResponseString.
        /// </summary>
        public TCPHttpRequest GetResponse() // Like Requeting Header Reply
        {
            Debug.Print("TCPHttpRequest.GetResponse==> of Zero Length Body");
            // Connects only if needed, so it also works after an explicit Connect.
            if (!tcpClient.Connected) tcpClient.Connect(m_uri.Host, 80);

            SendRequestHeader(0);

            return this;
        }
        /// <summary>
        /// Both stream getters return the same NetworkStream, since request and reply share one
        /// socket.
        /// </summary>
        public NetworkStream GetRequestStream() {
            return tcpClient.GetStream();
        }

        public NetworkStream GetResponseStream() {
            return tcpClient.GetStream();
        }

        /// <summary>
        ///     This method retrieves the response body as text
        ///     It will blocks till it has read response or it has errored out
        /// </summary>
        /// <returns>a string containing the http response</returns>
        public string GetResponseString()
        {
            Debug.Print("TCPHttpRequest.GetResponseString ==> for previously called SendRequestHeader[==> SendRequestBody] ");

            // Reads the reply to a request already sent with SendRequestHeader and
            // SendRequestBody.
            NetworkStream stream = tcpClient.GetStream();

            string result = "";

            try
            {
                result = GetReponse(stream);

                // Status fields are reset only after the body has been read, so a failed read
                // leaves the values from any earlier call.
                m_MainErrorCode = 0;
                m_returnedErrorMessage = "";
                m_returnedErrorCode = "";
                // A reply without an ErrorCode or ErrorMessage header makes ToString on null
                // throw; the exception is logged and rethrown, and the connection is still closed
                // below.
                m_MainErrorCode = Convert.ToInt32(m_web["ErrorCode"].ToString());

                m_returnedErrorMessage = m_web["ErrorMessage"].ToString();

                m_returnedErrorCode = m_MainErrorCode.ToString();

                string g_strContentLength = m_web["Content-Length"];

                Console.WriteLine("********************************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine(" Main Error Code : {0} , returnedErrorMessage : {1} ,  returnedErrorCode : {2} , Content length : {3}", m_MainErrorCode, m_returnedErrorMessage, m_returnedErrorCode, g_strContentLength);
                Console.WriteLine("*************************************************************************************************************");


                string sHttpResponseBody = result;
                Console.WriteLine("***************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine("Http Response BODY :\n {0} ", sHttpResponseBody);
                Console.WriteLine("********************************************************************************************************");

                return sHttpResponseBody;
            }
            catch (System.Net.WebException ex)
            {
                Debug.Print("WebException while trying to parse response 1 : " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Debug.Print("Exception while trying to parse response 1 : " + ex.Message);
                throw;
            }
            finally
            {
                // Closing here ends the connection whatever the outcome, so this instance cannot
                // send another request.
                try
                {
                    tcpClient.Close();
                    stream.Close();
                }
                catch (System.Exception)
                { }
                

                
            }
        }

        public void Disconnect()
        {

            Debug.Print("Timeline.Online.TCPHttpRequest.disconnect");
            tcpClient.Close();
        }

        #region Properties

        public bool AllowWriteStreamBuffering {
            get { return true; }
            set {}
        }
        #endregion

        #region class TCPHttpRequest Functions-Methods-helper

        private static void WriteTo(Stream sourceStream, Stream targetStream) {
            byte[] tmpBuffer = new byte[64 * 1024];
            int nRead = 0;
            while ((nRead = sourceStream.Read(tmpBuffer, 0, tmpBuffer.Length)) != 0)
                targetStream.Write(tmpBuffer, 0, nRead);
        }

        /// <summary>
        /// Connects, sends headers and the string body in one step, then reads and parses the reply
        /// like the parameterless overload.
        /// </summary>
        public string GetResponseString(String sReqBody) {
            Debug.Print("TCPHttpRequest Get Response String Start for req Body :\n " + sReqBody);

            Connect();

            NetworkStream stream = tcpClient.GetStream();

            String bufferStr = "POST " + m_uri.PathAndQuery + " HTTP/1.1\r\nAccept: */*\r\n";
            foreach (string key in Headers.Keys) {
                bufferStr += key + ": " + Headers.Get(key) + "\r\n";
            }
            // Content-Length is the UTF-8 byte count of the body, matching what sendMessage
            // writes.
            bufferStr += "Content-Type: " + ContentType + "\r\nUserAgent: Dalvonia\r\nAccept-Language: en-us\r\nHost: " + m_uri.Host + "\r\nContent-Length: " + (Encoding.UTF8.GetBytes(sReqBody).Length) + "\r\nConnection: Keep-Alive\r\n\r\n";
            Debug.Print("TCPHttpRequest Get Response String Send Request Headers");
            sendMessage(stream, bufferStr);
            Debug.Print("TCPHttpRequest Get Response String Send Request Body");
            sendMessage(stream, sReqBody);

            string result = "";
            try {
                result = GetReponse(stream);
                m_MainErrorCode = 0;
                m_returnedErrorMessage = "";
                m_returnedErrorCode = "";
                m_MainErrorCode = Convert.ToInt32(m_web["ErrorCode"].ToString());

                m_returnedErrorMessage = m_web["ErrorMessage"].ToString();

                m_returnedErrorCode = m_MainErrorCode.ToString();

                string g_strContentLength = m_web["Content-Length"];



                Console.WriteLine("********************************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine(" Main Error Code : {0} , returnedErrorMessage : {1} ,  returnedErrorCode : {2} , Content length : {3}", m_MainErrorCode, m_returnedErrorMessage, m_returnedErrorCode, g_strContentLength);
                Console.WriteLine("*************************************************************************************************************");


                string sHttpResponseBody = result;
                Console.WriteLine("***************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine("Http Response BODY :\n {0} ", sHttpResponseBody);
                Console.WriteLine("********************************************************************************************************");


                return sHttpResponseBody;
            }
            catch (System.Net.WebException ex) {
                Debug.Print("WebException while trying to parse response 3 : " + ex.Message);

                throw;
            }
            catch (Exception ex) {
                Debug.Print("Exception while trying to parse response 3 : " + ex.Message);
                throw;
            }
            finally {
                try {
                    tcpClient.Close();
                    stream.Close();
                } catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Same flow as the string overload, for a body already held as bytes.
        /// </summary>
        public string GetResponseString(byte[] arrToUpload) {
            Debug.Print("TCPHttpRequest Get Response String Start for binary req Body length: " + arrToUpload.Length);

            Connect();

            NetworkStream stream = tcpClient.GetStream();

            String bufferStr = "POST " + m_uri.PathAndQuery + " HTTP/1.1\r\nAccept: */*\r\n";
            foreach (string key in Headers.Keys) {
                bufferStr += key + ": " + Headers.Get(key) + "\r\n";
            }
            bufferStr += "Content-Type: " + ContentType + "\r\nUserAgent: Dalvonia\r\nAccept-Language: en-us\r\nHost: " + m_uri.Host + "\r\nContent-Length: " + arrToUpload.Length + "\r\nConnection: Keep-Alive\r\n\r\n";
            Debug.Print("TCPHttpRequest Get Response String Start Sending Request Headers:\n{0}\n===============\n", bufferStr);
            sendMessage(stream, bufferStr);
            // The body is decoded as UTF-8 only for the debug log; the raw bytes are what is sent.
            Debug.Print("TCPHttpRequest Get Response String Start Sending Request Body, Converted back to string:\n{0}\n====================================\n\n", System.Text.Encoding.UTF8.GetString(arrToUpload));
            sendMessage(stream, arrToUpload);

            string result = "";
            try {
                Debug.Print("TCPHttpRequest.GetReponseString. Before GetResponse\n\n");
                result = GetReponse(stream);
                Debug.Print("TCPHttpRequest.GetReponseString. After GetResponse");
                m_MainErrorCode = 0;
                m_returnedErrorMessage = "";
                m_returnedErrorCode = "";
                m_MainErrorCode = Convert.ToInt32(m_web["ErrorCode"].ToString());

                m_returnedErrorMessage = m_web["ErrorMessage"].ToString();

                m_returnedErrorCode = m_MainErrorCode.ToString();

                string g_strContentLength = m_web["Content-Length"];

               
                Console.WriteLine("********************************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine(" Main Error Code : {0} , returnedErrorMessage : {1} ,  returnedErrorCode : {2} , Content length : {3}", m_MainErrorCode, m_returnedErrorMessage, m_returnedErrorCode, g_strContentLength);
                Console.WriteLine("*************************************************************************************************************");
                

                string sHttpResponseBody = result;
                Console.WriteLine("***************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine("Http Response BODY :\n {0} ", sHttpResponseBody);
                Console.WriteLine("********************************************************************************************************");
                

                return sHttpResponseBody;
            }
            catch (System.Net.WebException ex) {
                Debug.Print("WebException while trying to parse response 5 : " + ex.Message);
               
                throw;
            }
            catch (Exception ex) {
                Debug.Print("Exception while trying to parse response 5 : " + ex.Message);
                throw;
            }
            finally {
                try {
                    tcpClient.Close();
                    stream.Close();
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Value is in milliseconds and drives both the socket timeouts and the header-read timer.
        /// </summary>
        public int Timeout {
            get { return tcpClient.ReceiveTimeout; }
            set {
                //Set Socket time out
                if (timoutTimer == null) {
                    // First assignment creates the timer and hooks its Elapsed handler;
                    // System.Timers.Timer throws for an interval of zero or less.
                    timoutTimer = new System.Timers.Timer(value);
                    timoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(timoutTimer_Elapsed);
                } else {
                    // Later assignments stop the timer before changing its interval, so a running
                    // countdown is not carried over.
                    timoutTimer.Stop();
                    timoutTimer.Interval = value;
                }
                // Socket timeouts are set too, so a blocking Read or Write also gives up after the
                // same time.
                tcpClient.ReceiveTimeout = value;
                tcpClient.SendTimeout = value;
            }
        }

        /// <summary>
        /// Runs on a timer thread; it only raises the flag that ReadHeaders polls.
        /// </summary>
        void timoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            Debug.Print("TCPHttpRequest::timoutTimer_Elapsed . Timedout while trying to GetResponse..");
            bTimedOut = true;
        }

        /// <summary>
        /// Reads the status line and headers one byte at a time, so no body byte is consumed before
        /// GetReponse starts reading the body.
        /// </summary>
        private string ReadHeaders(NetworkStream stream)
        {
            Debug.Print("TCPHttpRequest::ReadHeaders Entered");
            string header = "";
            int retrys = 0;
            try
            {
                // Throws NullReferenceException if Timeout was never set, since the timer is
                // created only in its setter.
                timoutTimer.Start();
                while (!bTimedOut)
                    {
                        if (stream.DataAvailable)
                        {
                            byte[] buffer = new byte[1];
                            int nReadSize = stream.Read(buffer, 0, 1);
                            header += System.Text.Encoding.UTF8.GetString(buffer, 0, nReadSize);
                            // The blank line ending the header block is the only way out with a
                            // result; the timer is stopped so it cannot fire during the body read.
                            if (header.EndsWith("\r\n\r\n"))
                            {
                                timoutTimer.Stop();
                                return header;
                            }
                            retrys = 0;
                        }
                        else
                        {
                            retrys++;
                            Thread.Sleep(MSSleep_In_EachTryRead);
                        }
                }
                Debug.Print("TCPHttpRequest.ReadHeaders After all 500 trys have been consumed");
                timoutTimer.Stop();
                // Reached only when the timer has set bTimedOut before the blank line arrived.
                throw new WebException("Network read for headers timed out");
            }
            catch (System.Exception e)
            {
                timoutTimer.Stop();
                Console.WriteLine("TCPHttpRequest.ReadHeaders Exception : {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Turns the raw header block into name/value pairs for lookup by GetReponse and the
        /// response-string methods.
        /// </summary>
        private WebHeaderCollection ParseHeaders(string headers) //compare to Response Object
        {
            // HTTP/1.1 200 OK
            // AmazonS3: 22CBEA5298E385A8
            // x-amz-request-id: C814CE49FA929307
            // x-amz-id-2: qO6/3oSKgmE77hqfZvyfmcrEKVFJ5H3iK5DNwdQIy2U=
            // Content-Type: application/octet-stream
            // Date: Mon, 28 Sep 2009 08:00:45 GMT
            // Server: AmazonS3
            // ETag: "9b86ed0336270b190e23bae59f302ec3"
            // Transfer-Encoding: chunked

            WebHeaderCollection hdrs = new WebHeaderCollection();
            // Splits on \n only; the trailing \r on each line is later removed by Trim on the
            // value.
            string[] headerLines = headers.Split("\n".ToCharArray());
            foreach (string headerLine in headerLines)
            {
                // Lines without a colon, such as the status line "HTTP/1.1 200 OK" and the empty
                // lines at the end, are skipped.
                if (headerLine.Contains(":"))
                {
                    // Splits at the first colon only, so "Date: Mon, 08:00:45" keeps "Mon,
                    // 08:00:45" whole as the value.
                    string[] headerKeyValue = headerLine.Split(":".ToCharArray(), 2);
                    try {
                        // The name is not trimmed, so a space before the colon becomes part of it;
                        // a name the collection rejects is logged and skipped.
                        hdrs.Add(headerKeyValue[0], headerKeyValue[1].Trim());
                    }
                    catch (System.Exception ex) {
                        Console.WriteLine("--- Exception happened while parsing http headers : {0} " , ex.Message);
                    }} 
            }

            return hdrs;
        }

        /// <summary>
        /// Reads headers, parses them into m_web, then reads body bytes until Content-Length is
        /// reached, decoding them as UTF-8.
        /// </summary>
        private String GetReponse(NetworkStream stream){
            Debug.Print("TCPHttpRequest.GetReponse :: Before reading headers from NetworkStream\n\n");

            string sHtmlResponseHeaders = ReadHeaders(stream);

            Debug.Print("TCPHttpRequest.GetReponse :: After Response Headers were read\n{0}\n\n", sHtmlResponseHeaders);

            m_web = ParseHeaders(sHtmlResponseHeaders);

            Debug.Print("TCPHttpRequest.GetReponse :: After Response Headers were parsed");

            // Only Content-Length-delimited replies are accepted; a reply without this header,
            // such as a chunked one, throws.
            string contentLength= m_web["Content-Length"];
            if (contentLength == null)
                throw new Exception("Invalid server response");
            // A non-numeric Content-Length throws FormatException here.
            long conLength = long.Parse(contentLength);
            long totalBodyBytesToRead = conLength;

           
            string responseString = "";
            StringBuilder sb = new StringBuilder();

            byte[] buffer = new byte[1024 * 1024];
            // One stateful decoder across all reads, so a multi-byte character split between two
            // reads is still decoded correctly.
            Decoder utf8Decoder = System.Text.Encoding.UTF8.GetDecoder();
            // Sized for the worst case of one character per byte, so a full 1 MB read always fits.
            char[] charBuffer = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            int retrys = 0;
            int sumBytesRead = 0;
            // Idle polls are counted across the whole read and are not reset when data arrives:
            // 5000 polls of 100 ms allow about 500 seconds of total waiting.
            while (retrys < 5000)
            {
                if (stream.DataAvailable)
                {
                    int nEphemeralRead = stream.Read(buffer, 0, buffer.Length);
                    try {
                        // A decoding failure closes the stream and is reported as a WebException,
                        // so callers see one exception type for a broken body.
                        int nChars = utf8Decoder.GetChars(buffer, 0, nEphemeralRead, charBuffer, 0);
                        sb.Append(charBuffer, 0, nChars);
                    }
                    catch (System.Exception ex) {
                        Debug.Print("********* TCPHttpRequest.GetResponse  EXCEPTION\n {0}", ex.Message);
                        if (stream != null)
                            stream.Close();
                        throw new System.Net.WebException("Failed Collecting Response string");
                    }
                    sumBytesRead += nEphemeralRead;
                    // A read may return fewer bytes than requested, so bytes are summed until the
                    // declared length is reached.
                    if (sumBytesRead >= conLength)
                    {
                        break;
                    }
                }
                else
                {
                    retrys++;
                    Thread.Sleep(100);
                }

            }

            // Running out of polls before Content-Length bytes arrive is reported as a timeout,
            // even if part of the body was read.
            if (sumBytesRead < conLength)
            {
                throw new WebException("Response read timed out");
            }

            Debug.Print("TCPHttpRequest.GetReponse :: After reading all contents (Body)");

            responseString = sb.ToString();

            return responseString;
             
            
        }

        /// <summary>
        /// Self-contained authenticated request: it opens its own connection, adds Action,
        /// TimeStamp, Email and the HMAC Password header, and returns the status values through out
        /// parameters as well as the fields. The Headers collection is not sent by this overload.
        /// </summary>
        public string GetResponseString(String sReqBody, string action, string timeStamp, string plainEmail, string plainPassword,
                                        XmlDocument xmlDoc, out int MainErrorCode, out string returnedErrorMessage,
                                        out string returnedErrorCode, out WebHeaderCollection web)
        {

            // A local TcpClient is used for this call, separate from the instance's client; only
            // the timer set by Timeout is shared through ReadHeaders.
            TcpClient tcpClient = new TcpClient();
            tcpClient.Connect(m_uri.Host, 80);
            // 60 * 60 * 1000 = 3600000 ms, so socket reads and writes on this connection may block
            // for up to an hour.
            tcpClient.ReceiveTimeout = 60 * 60 * 1000;
            tcpClient.SendTimeout = 60 * 60 * 1000;
            NetworkStream stream = tcpClient.GetStream();

            // The Password header carries SH1's HMAC of the email and timestamp, never the plain
            // password, so the server must get the same TimeStamp value to check it.
            String bufferStr = "POST " + m_uri.PathAndQuery + " HTTP/1.1\r\nAccept: */*\r\nAction: " + action + "\r\nTimeStamp: " + timeStamp + "\r\nEmail: " + plainEmail + "\r\nPassword: " + SH1(plainEmail, plainPassword, timeStamp) + "\r\nContent-Type: " + ContentType + "\r\nUserAgent: Dalvonia\r\nAccept-Language: en-us\r\nHost: " + m_uri.Host + "\r\nContent-Length: " + Encoding.UTF8.GetBytes(sReqBody).Length + "\r\nConnection: Keep-Alive\r\n\r\n";
            sendMessage(stream, bufferStr);

            sendMessage(stream, sReqBody);
          
            string sHttpResponseBody;
            string result = "";
            // Fields and out parameters are reset before the read so that failed earlier values
            // are not reported.
            m_MainErrorCode = 0;
            m_returnedErrorMessage = "";
            m_returnedErrorCode = "";
            MainErrorCode = 0;
            returnedErrorMessage = "";
            returnedErrorCode = "";
            web = null;
            try
            {
                result = GetReponse(stream);
                // As in the other overloads, a missing ErrorCode or ErrorMessage header throws and
                // the out parameters keep their reset values.
                m_MainErrorCode = Convert.ToInt32(m_web["ErrorCode"].ToString());

                m_returnedErrorMessage = m_web["ErrorMessage"].ToString();

                m_returnedErrorCode = m_MainErrorCode.ToString();

                string g_strContentLength = m_web["Content-Length"];


                // Out values are copied from the fields only after all headers have parsed, so the
                // caller gets either a full set or the defaults.
                web = m_web;
                MainErrorCode = m_MainErrorCode;
                returnedErrorMessage = m_returnedErrorMessage;
                returnedErrorCode = m_returnedErrorCode;



                Console.WriteLine("********************************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine(" Main Error Code : {0} , returnedErrorMessage : {1} ,  returnedErrorCode : {2} , Content length : {3}", m_MainErrorCode, m_returnedErrorMessage, m_returnedErrorCode, g_strContentLength);
                Console.WriteLine("*************************************************************************************************************");


                sHttpResponseBody = result;
                Console.WriteLine("***************** SendHttpRequestTCP to {0} : Action {1} **********************************", m_uri.Host, Headers["Action"] != null ? Headers["Action"] : "NO_ACTION_SPECIFIED");
                Console.WriteLine("Http Response BODY :\n {0} ", sHttpResponseBody);
                Console.WriteLine("********************************************************************************************************");


                return sHttpResponseBody;
            }
            catch (System.Net.WebException ex)
            {
                Debug.Print("WebException while trying to parse response 7 : " + ex.Message);
                

                throw;
            }
            catch (Exception ex)
            {
                Debug.Print("Exception while trying to parse response 7 : " + ex.Message);
                
                throw;
            }
            finally
            {
                // Closes this call's own client and stream; the instance's client is left as it
                // was.
                try
                {
                    tcpClient.Close();
                    stream.Close();
                }
                catch (System.Exception)
                {/* Don't care about this exception*/}

                
            }

            
        }
       
        #endregion//helping methods


    }
    #endregion



}
