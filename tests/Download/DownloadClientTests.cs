using System;
using System.IO;
using System.Net;
using SolneNo.Tests.Protocol;
using Xunit;

namespace SolneNo.Tests.Download
{
    [Collection(StandInFixture.Collection)]
    public class DownloadClientTests
    {
        private readonly StandInFixture m_server;

        public DownloadClientTests(StandInFixture server)
        {
            m_server = server;
        }

        private class Client : DownloadClient
        {
            public Client(string url) : base(url) { }

            public static string TmpPath(string filePath)
            {
                return CreateTmpFilePath(filePath);
            }
        }

        [Fact]
        public void DownloadFromUrl_ResumeWithWholeTempFile_MovesItAndSucceeds()
        {
            byte[] expected = File.ReadAllBytes(Path.Combine(m_server.DataDir, "cdn/HOffice100/Main/HWord/hword.ver"));
            // A fresh folder and file name per run keep leftovers from earlier runs out of the
            // way.
            string dir = Path.Combine(Path.GetTempPath(), "solneno-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string local = Path.Combine(dir, "hword-" + Guid.NewGuid().ToString("N") + ".ver");
            string tmp = Client.TmpPath(local);
            File.WriteAllBytes(tmp, expected);

            long written;
            var client = new Client(m_server.Url("cdn/HOffice100/Main/HWord/hword.ver"));
            Assert.Equal(HttpStatusCode.OK, client.DownloadFromUrl(local, out written, DownloadClient.DownloadOption.Resume));
            Assert.Equal(expected, File.ReadAllBytes(local));
            Assert.False(File.Exists(tmp));
        }
    }
}
