/*
 * Exercises TCPService and ProtocolTCP against the shared StandInServer, checking result codes and
 * out values for key and URL lookups, version queries, error answers and status reports. Each
 * TCPService call goes through StandInFixture.Ask, so every request gets its own connection.
 * ProtocolTCP is pointed at the server through the Path value under _protocol\tcp and, where
 * needed, its private PORT field. The last test shows what each call returns when nothing is
 * listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Protocol.TCP;
using Xunit;

namespace SolneNo.Tests.Protocol
{
    [Collection(StandInFixture.Collection)]
    public class TcpServiceTests
    {
        /// <summary>
        /// This client identifier is sent with every request, and the report test builds its
        /// expected log lines from it.
        /// </summary>
        private const string Id = "unique-id;127.0.0.1";
        /// <summary>
        /// The server rejects this serial, answering with the bad-serial error codes.
        /// </summary>
        private const string BadSerial = "00000-00000-00000-BAD01";
        private readonly StandInFixture m_server;

        public TcpServiceTests(StandInFixture server)
        {
            m_server = server;
            // xUnit builds a new instance per test, so each test starts with a fresh DownloadPath;
            // CreateSubKey in UseDownloadRoot also recreates the update key if a test deleted it.
            TestEnv.UseDownloadRoot();
        }

        [Fact]
        public void KeyAndUrl_ForMainConfigNoticesAndPackages()
        {
            string url = null, key = null;
            int delay = 0;
            bool force = false;

            // Torrolix resolves to the cdn/Main URL and the Main key, so the returned names do not
            // follow the requested package name.
            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.GetDownloadKeyAndURL(Id, "Torrolix", "1", "0", false, out url, out key, out delay, 10, out force)));
            Assert.Equal(m_server.Url("cdn/Main"), url);
            Assert.Equal(StandInFixture.MainKey, key);

            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.GetDownloadKeyAndURL(Id, "FrontNotice", "1", "0", false, out url, out key, out delay, 10, out force)));
            Assert.Equal(m_server.Url("notice/front.html"), url);
            // A notice entry returns its page URL with an empty key.
            Assert.Equal("", key);

            // 서버가 기다리라고 하면 OK_Delay 와 그 시간
            Assert.Equal(UpdateServerResult.OK_Delay, m_server.Ask(() => TCPService.GetDownloadKeyAndURL(Id, "TalretecUtils_NEO2", "1", "0", false, out url, out key, out delay, 10, out force)));
            // OK_Delay carries the wait in delay (3 here) and still fills in the URL.
            Assert.Equal(3, delay);
            Assert.Equal(m_server.Url("cdn/TalretecUtils_NEO2"), url);

            // 업데이트 키가 아직 없는 PC 에서도 요청한다
            Registry.LocalMachine.DeleteSubKeyTree(TestEnv.UpdateKey);
            // The whole update key was just deleted; the finally block recreates it so later tests
            // in the shared collection still find DownloadPath.
            try
            {
                Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.GetDownloadKeyAndURL(Id, "Torrolix", "1", "0", false, out url, out key, out delay, 10, out force)));
                Assert.Equal(StandInFixture.MainKey, key);
            }
            finally
            {
                TestEnv.UseDownloadRoot();
            }
        }

        [Fact]
        public void VersionAndUrl_ForKnownAndUnknownPackages()
        {
            string project = null, delta = null, key = null, cdn = null, url = null;
            int delay = 0;

            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.GetProductVersion(Id, "HOffice100", "1", false, out project, out delta, out delay, 10)));
            // Project and delta come back separately; joined, they read 2026.1;1.
            Assert.Equal("2026.1;1", project + ";" + delta);

            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.GetProductUrl_Key_Version(Id, "HOffice100", "1", false, out project, out delta, out key, out cdn, out delay, 10)));
            Assert.Equal(m_server.Url("cdn/HOffice100") + ";" + StandInFixture.OfficeKey + ";2026.1;1", cdn + ";" + key + ";" + project + ";" + delta);
            using (RegistryKey update = Registry.LocalMachine.OpenSubKey(TestEnv.UpdateKey))
            {
                // Fetching the URL, key and version writes no Auth value under the update key.
                Assert.Null(update.GetValue("Auth"));
            }

            // GetDownloadURL takes url by ref, not out, and here it is given date, version and
            // serial strings.
            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.GetDownloadURL("HOffice100", "20260101", "10.0", "1", ref url, 10)));
            Assert.Equal(m_server.Url("cdn/HOffice100"), url);

            // 서버에 없는 패키지: 빈 버전(최신으로 간주), URL 없음
            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.GetProductUrl_Key_Version(Id, "NoSuchPackage", "1", false, out project, out delta, out key, out cdn, out delay, 10)));
            // Project and delta are both empty, so the joined string is only the separator.
            Assert.Equal(";", project + ";" + delta);
            // For the same unknown package, GetDownloadURL with null arguments answers NO.
            Assert.Equal(UpdateServerResult.NO, m_server.Ask(() => TCPService.GetDownloadURL("NoSuchPackage", null, null, null, ref url, 10)));
        }

        [Fact]
        public void ErrorCodes_BadSerialAndUserFull()
        {
            string project = null, delta = null, key = null, url = null;
            int delay = 0;
            bool force = false;

            // The same bad serial maps to different codes: Error_Bad_Serial from GetDownloadURL
            // and Error_Bad_Serial_OR_Key from GetProductVersion.
            Assert.Equal(UpdateServerResult.Error_Bad_Serial, m_server.Ask(() => TCPService.GetDownloadURL("HOffice100", null, null, BadSerial, ref url, 10)));
            Assert.Equal(UpdateServerResult.Error_Bad_Serial_OR_Key, m_server.Ask(() => TCPService.GetProductVersion(Id, "HOffice100", BadSerial, false, out project, out delta, out delay, 10)));
            // HOfficeTrial is refused with Error_User_Full by both key-returning calls.
            Assert.Equal(UpdateServerResult.Error_User_Full, m_server.Ask(() => TCPService.GetDownloadKeyAndURL(Id, "HOfficeTrial", "1", "0", false, out url, out key, out delay, 10, out force)));
            Assert.Equal(UpdateServerResult.Error_User_Full, m_server.Ask(() => TCPService.GetProductUrl_Key_Version(Id, "HOfficeTrial", "1", false, out project, out delta, out key, out url, out delay, 10)));
        }

        [Fact]
        public void Reports_AreAccepted()
        {
            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.ReportNetfficeAuthStatus(Id, "1", "user", 10)));
            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.ReportPatchStatus(Id, "2026.1;0", true, 10)));
            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.ReportDownloadStatus(Id, "2026.1;0", "2026.1;1", true, 10)));
            Assert.Equal(UpdateServerResult.OK, m_server.Ask(() => TCPService.ReportUpdateStatus(Id, "2026.1;0", "2026.1;1", false, 10)));
        }

        [Fact]
        public void ProtocolReports_SendTheCallersStatus()
        {
            // ProtocolTCP 를 고정 포트 대신 대체 서버의 포트로 접속시킨다.
            using (RegistryKey tcp = Registry.LocalMachine.CreateSubKey(TestEnv.UpdateKey + @"\_protocol\tcp"))
            {
                tcp.SetValue("Path", "127.0.0.1");
            }
            // Records the log length first, so only lines written by this test's reports are
            // searched.
            int seen = m_server.Log.ToString().Length;
            ProtocolTCP protocol = new ProtocolTCP();
            // PORT is a private instance field, and setting it by reflection sends this instance
            // to the server's TCP port.
            typeof(ProtocolTCP).GetField("PORT", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(protocol, m_server.Server.TcpPort);

            // Each report passes false, and the expected log lines end in False, which shows the
            // status argument reaches the server as given.
            Assert.Equal(UpdateServerResult.OK, protocol.ReportPatchStatus(Id, "2026.1;0", false, 10));
            Assert.Equal(UpdateServerResult.OK, protocol.ReportDownloadStatus(Id, "2026.1;0", "2026.1;1", false, 10));
            Assert.Equal(UpdateServerResult.OK, protocol.ReportUpdateStatus(Id, "2026.1;0", "2026.1;1", false, 10));
            string log = m_server.Log.ToString().Substring(seen);
            Assert.Contains("tcp ReportPatchStatus " + Id + " 2026.1;0 False ->", log);
            Assert.Contains("tcp ReportDownloadStatus " + Id + " 2026.1;0 2026.1;1 False ->", log);
            Assert.Contains("tcp ReportUpdateStatus " + Id + " 2026.1;0 2026.1;1 False ->", log);
        }

        [Fact]
        public void NothingListening_OpenFailsAndReportsAnswerUnknownServer()
        {
            // Binding to port 0 lets the OS pick a free port; stopping the listener right away
            // leaves that port with nothing listening.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int freePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A refused connection makes OpenServer return false rather than throw.
            Assert.False(TCPService.OpenServer("127.0.0.1", freePort));

            // ProtocolTCP 는 _protocol\tcp 의 Path 와 고정 포트 49478 로 접속한다.
            using (RegistryKey tcp = Registry.LocalMachine.CreateSubKey(TestEnv.UpdateKey + @"\_protocol\tcp"))
            {
                tcp.SetValue("Path", "127.0.0.1");
            }
            // Without the PORT override, every report, including ReportNetfficeAuthStatus, maps
            // the failed connection to Error_Unknown_Update_Server.
            ProtocolTCP protocol = new ProtocolTCP();
            Assert.Equal(UpdateServerResult.Error_Unknown_Update_Server, protocol.ReportPatchStatus(Id, "2026.1;0", true, 10));
            Assert.Equal(UpdateServerResult.Error_Unknown_Update_Server, protocol.ReportDownloadStatus(Id, "2026.1;0", "2026.1;1", true, 10));
            Assert.Equal(UpdateServerResult.Error_Unknown_Update_Server, protocol.ReportUpdateStatus(Id, "2026.1;0", "2026.1;1", true, 10));
            Assert.Equal(UpdateServerResult.Error_Unknown_Update_Server, protocol.ReportNetfficeAuthStatus(Id, "1", "user", 10));
        }
    }
}
