/*
 * Starts one StandInServer for the whole StandIn test collection and stops it when the collection
 * ends. The server's Data folder is found by walking up from the test binaries. Tests build HTTP
 * URLs against the server's HttpPort, and wrap each TCPService call in Ask, which opens a
 * connection before the call and closes it after.
 */
using System;
using System.IO;
using SolneNo.Update.UpdateControl.Protocol.TCP;
using UpdateServer;
using Xunit;

namespace SolneNo.Tests.Protocol
{
    // 업데이트 서버 대체(stubs/UpdateServer)를 빈 포트에 한 번 띄워 Protocol 테스트들이 함께 쓴다.
    public class StandInFixture : IDisposable
    {
        public const string Collection = "StandIn";
        /// <summary>
        /// These are the keys the server is expected to return for the Main and HOffice100
        /// packages, and tests compare returned keys against them.
        /// </summary>
        public const string MainKey = "8bc481c1-a89a-4ed2-8327-f10c7995319e";
        public const string OfficeKey = "37155d9e-a6e0-4e7c-9d03-51354e7bd827";

        public StandInServer Server { get; private set; }
        public string DataDir { get; private set; }

        // 대체 서버가 받은 요청의 기록 ("tcp <요청> -> <응답>" 한 줄씩)
        public StringWriter Log { get; private set; }

        public StandInFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder at a time from the output folder until a parent holds
            // stubs/UpdateServer/Data; at the top GetDirectoryName returns null, and Path.Combine
            // then throws instead of looping forever.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "UpdateServer", "Data")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            DataDir = Path.Combine(dir, "stubs", "UpdateServer", "Data");
            Log = new StringWriter();
            Server = new StandInServer(DataDir, Log);
            // The ports are not fixed here; tests read them back from HttpPort and TcpPort.
            Server.Start(0, 0);
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Server.HttpPort + "/" + path;
        }

        // TCPService 는 연결 하나에 요청 하나를 보낸다.
        public T Ask<T>(Func<T> request)
        {
            // A failed open fails the test here, so request never runs without a connection;
            // finally closes even when the request throws.
            Assert.True(TCPService.OpenServer("127.0.0.1", Server.TcpPort));
            try
            {
                return request();
            }
            finally
            {
                TCPService.Close();
            }
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// Every class marked with this collection name receives the same StandInFixture instance
    /// through this definition.
    /// </summary>
    [CollectionDefinition(StandInFixture.Collection)]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
