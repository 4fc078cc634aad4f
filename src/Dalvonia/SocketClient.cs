using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// The engine's side of the desktop UI connection: a TCP client on 127.0.0.1 that reads the UI's
    /// commands one a line and sends the engine's messages back, one a line.
    /// </summary>
    public class SocketClient
    {
        public delegate void ServerMessageRecieved(string sMessage);
        public delegate void ServerDisconected();

        public event ServerMessageRecieved ServerMessageRecievedEvent;
        public event ServerDisconected ServerDisconectedEvent;

        private TcpClient oTcpClient;
        private StreamWriter oWriter;

        /// <summary>
        /// Blocks until connected and throws if nothing listens on nPort. Both events must have
        /// handlers before this is called, since the read thread invokes them without a null check.
        /// </summary>
        public void vConnect(int nPort)
        {
            oTcpClient = new TcpClient();
            oTcpClient.Connect("127.0.0.1", nPort);
            NetworkStream oStream = oTcpClient.GetStream();
            // UTF8Encoding(false) writes no byte-order mark, so the first line sent starts with
            // the message itself. AutoFlush sends each line at once.
            oWriter = new StreamWriter(oStream, new UTF8Encoding(false)) { AutoFlush = true };
            StreamReader oReader = new StreamReader(oStream, Encoding.UTF8);

            Thread oReadThread = new Thread(() =>
            {
                string sLine;
                try
                {
                    while ((sLine = oReader.ReadLine()) != null)
                    {
                        // Blank lines are skipped, and surrounding white space is trimmed before
                        // the message is raised.
                        if (sLine.Trim().Length > 0)
                            ServerMessageRecievedEvent(sLine.Trim());
                    }
                }
                catch (IOException oExc)
                {
                    CoreStaticMembers.ologger.LogToFile("SocketClient --- Read Exception ::: " + oExc.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.Action);
                }
                // Raised both when the stream closes normally (ReadLine returns null) and after a
                // logged IOException.
                ServerDisconectedEvent();
            });
            oReadThread.IsBackground = true;
            oReadThread.Start();
        }

        public void vSendMessage(string sMessage)
        {
            // The lock keeps lines from callers on different threads from interleaving. vConnect
            // must have run first, or oWriter is null and the lock throws.
            lock (oWriter)
            {
                oWriter.WriteLine(sMessage);
            }
        }
    }
}
