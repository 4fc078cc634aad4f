// Stand-in for the online backup service that Dalvonia talks to (its XSP transfer and MetaFunction server).
// Start: mono stubs/DalvoniaServer/bin/DalvoniaServer.exe --port 8765 --root DIR --user EMAIL:PASSWORD [--policy FILE]
using System;
using System.Threading;

namespace DalvoniaServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int nPort = 8765;
            string sRoot = "DalvoniaServerStore";
            string sUser = null;
            string sPolicyFile = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        nPort = int.Parse(args[i + 1]);
                        break;
                    case "--root":
                        sRoot = args[i + 1];
                        break;
                    case "--user":
                        sUser = args[i + 1];
                        break;
                    case "--policy":
                        sPolicyFile = args[i + 1];
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            if (args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: DalvoniaServer.exe --port PORT --root DIR --user EMAIL:PASSWORD [--policy FILE]");
                return 2;
            }

            OnlineServer oServer = new OnlineServer();
            if (sPolicyFile != null)
                oServer.sNewMachinePolicyXml = System.IO.File.ReadAllText(sPolicyFile);
            oServer.Start(nPort, sRoot, sUser);
            Console.WriteLine("DalvoniaServer listening on " + oServer.sUrl + " (store " + oServer.sRoot + ")");
            ManualResetEvent oStop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; oStop.Set(); };
            oStop.WaitOne();
            oServer.Stop();
            return 0;
        }
    }
}
