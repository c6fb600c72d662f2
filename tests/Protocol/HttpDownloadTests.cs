using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Protocol.Http;
using Xunit;

namespace SolneNo.Tests.Protocol
{
    [Collection(StandInFixture.Collection)]
    public class HttpDownloadTests
    {
        private readonly StandInFixture m_server;
        private readonly ProtocolTCP m_protocol = new ProtocolTCP();
        private readonly string m_root = TestEnv.UseDownloadRoot();

        public HttpDownloadTests(StandInFixture server)
        {
            m_server = server;
            m_protocol.SetCDN(server.Url("cdn/HOffice100"));
            m_protocol.SetSubDirectory("Main");
        }

        private byte[] Data(string path)
        {
            return File.ReadAllBytes(Path.Combine(m_server.DataDir, path));
        }

        [Fact]
        public void DownloadFile_WholePayloadAndIsExist()
        {
            string local = Path.Combine(m_root, "hword.cab");
            byte[] expected = Data("cdn/HOffice100/Main/HWord/hword.cab");
            long length;

            Assert.True(m_protocol.IsExist(@"HWord\hword.cab", out length));
            Assert.Equal(expected.Length, length);
            Assert.False(m_protocol.IsExist(@"HWord\missing.cab"));

            Assert.Equal(UpdateServerResult.OK, m_protocol.DownloadFile(@"HWord\hword.cab", local));
            Assert.Equal(expected, File.ReadAllBytes(local));
        }

        [Fact]
        public void DownloadFile_ResumesFromPartialPiece()
        {
            string local = Path.Combine(m_root, "hword.ver");
            byte[] expected = Data("cdn/HOffice100/Main/HWord/hword.ver");
            // The first 40 bytes sit in the '.0' piece file. The test expects the rest to be
            // fetched, the full file assembled, and neither '.0' nor '.1' left behind.
            File.WriteAllBytes(local + ".0", expected.Take(40).ToArray());

            Assert.Equal(UpdateServerResult.OK, m_protocol.DownloadFile(@"HWord\hword.ver", local));
            Assert.Equal(expected, File.ReadAllBytes(local));
            Assert.False(File.Exists(local + ".0") || File.Exists(local + ".1"));
        }

        [Fact]
        public void DownloadFile_MissingFileFailsAndDeltaErrorFetchesBuildFile()
        {
            Assert.Equal(UpdateServerResult.Error_Cannot_Download_File, m_protocol.DownloadFile(@"HWord\missing.cab", Path.Combine(m_root, "missing.cab")));

            // 델타 적용에 실패한 파일은 BuildFile\<phase>\<경로> 에서 통째로 받는다 (적용 때 하위 폴더는 비어 있다).
            string local = Path.Combine(m_root, "hword.txt");
            m_protocol.SetSubDirectory("");
            Assert.Equal(UpdateServerResult.OK, m_protocol.DeltaError_DownloadFile(@"\Delta1\bin\hword.txt", local));
            Assert.Equal(Data("cdn/HOffice100/BuildFile/Delta1/bin/hword.txt"), File.ReadAllBytes(local));
        }

        [Fact]
        public void DownloadOld_DroppedConnectionReleasesLocalFile()
        {
            // 본문 중간에 연결을 끊는 서버: 첫 요청(길이 확인)에는 전부, Range 요청에는 절반만 보낸다.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket client = listener.AcceptSocket();
                        byte[] buf = new byte[4096];
                        string header = Encoding.ASCII.GetString(buf, 0, client.Receive(buf));
                        bool range = header.Contains("Range:");
                        // Both replies claim 20000 bytes, but the range reply then sends only
                        // 10000 of them.
                        client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 " + (range ? "206 Partial Content" : "200 OK") + "\r\nContent-Length: 20000\r\n\r\n"));
                        client.Send(new byte[range ? 10000 : 20000]);
                        if (range)
                        {
                            // The pause lets the sent half reach the client before the connection
                            // is reset.
                            Thread.Sleep(300);
                            // A zero linger timeout makes Close reset the connection instead of
                            // ending it gracefully. The client therefore sees a failed read rather
                            // than a clean end of stream.
                            client.LingerState = new LingerOption(true, 0);
                            client.Close();
                        }
                    }
                }
                catch (SocketException)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();

            string local = Path.Combine(m_root, "dropped.cab");
            try
            {
                Assert.Equal(UpdateServerResult.Error_Cannot_Download_File, HttpService.DownloadOld("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/dropped.cab", local));
            }
            finally
            {
                // Stopping the listener makes the pending AcceptSocket throw SocketException,
                // which ends the server thread's loop.
                listener.Stop();
            }
            // 실패한 다운로드가 로컬 파일을 열어 둔 채 두지 않는다 (다시 받을 수 있다).
            using (new FileStream(local, FileMode.Open, FileAccess.Write, FileShare.None))
            {
            }
        }
    }
}
