using System.IO;
using System.Linq;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Protocol;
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
    }
}
