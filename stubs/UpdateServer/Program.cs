// Starts the update-server stand-in (see StandInServer.cs) on 127.0.0.1:
//   mono UpdateServer.exe [tcpPort=49478] [httpPort=49480] [dataDir=<exe folder>/Data or stubs/UpdateServer/Data]
using System;
using System.IO;
using System.Threading;

namespace UpdateServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int tcpPort = args.Length > 0 ? int.Parse(args[0]) : 49478;
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 49480;
            string dataDir = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            if (args.Length <= 2 && !Directory.Exists(dataDir))
            {
                dataDir = Path.Combine("stubs", "UpdateServer", "Data");
            }

            StandInServer server = new StandInServer(dataDir, Console.Out);
            server.Start(tcpPort, httpPort);
            Console.WriteLine("Update server stand-in: tcp 127.0.0.1:{0}, http://127.0.0.1:{1}/, data {2} (Ctrl+C stops)",
                              server.TcpPort, server.HttpPort, Path.GetFullPath(dataDir));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
