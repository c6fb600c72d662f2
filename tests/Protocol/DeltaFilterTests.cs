using System.IO;
using System.Linq;
using Microsoft.Win32;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Core;
using SolneNo.Update.UpdateControl.Filter.Delta;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Protocol.TCP;
using Xunit;

namespace SolneNo.Tests.Protocol
{
    [Collection(StandInFixture.Collection)]
    public class DeltaFilterTests
    {
        private readonly StandInFixture m_server;
        private readonly ProtocolTCP m_protocol = new ProtocolTCP();
        private readonly string m_root = TestEnv.UseDownloadRoot();

        public DeltaFilterTests(StandInFixture server)
        {
            m_server = server;
        }

        private static void SetRegistry(string subKey, params object[] nameValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestEnv.UpdateKey + @"\" + subKey))
            {
                // Arguments come as name, value pairs. An odd count throws
                // IndexOutOfRangeException on the missing value, after the earlier pairs are
                // already written. Ints such as Delta are stored as DWORD values.
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    key.SetValue((string)nameValues[i], nameValues[i + 1]);
                }
            }
        }

        private static void Install(string package, string project = "2026.1")
        {
            // The whole package key is dropped first, with no error if it is absent. This keeps
            // sub-product values from an earlier test, such as HWord's Delta, out of this one.
            Registry.LocalMachine.DeleteSubKeyTree(TestEnv.UpdateKey + @"\" + package, false);
            SetRegistry(package, "Product", package, "Project", project, "Delta", 0, "UpdateVersion", "10.0");
        }

        // 설치된 패키지: 서버에 CDN 과 키를 물은 뒤 그 CDN 의 <Package>.cab 으로 필터를 만든다.
        private ConfigFilterDelta CreateFilter(string package, out string xmlPath)
        {
            UpdateItem item = new UpdateItem();
            Assert.True(item.Initialize(package));

            string project = null, delta = null, key = null, cdn = null;
            int delay = 0;
            m_server.Ask(() => TCPService.GetProductUrl_Key_Version("id;127.0.0.1", package, "1", false, out project, out delta, out key, out cdn, out delay, 10));
            item.SetCDNPath(cdn);
            item.SetEncodingKey(key);
            return Assert.IsType<ConfigFilterDelta>(new CoreCommon().CreateFilter(m_protocol, item, out xmlPath));
        }

        [Theory]
        [InlineData("2026.1", 0, "HWord:1-2/1;HCell:0-1/1")]   // HWord 는 Delta1 만, 새 제품 HCell 은 Main
        [InlineData("2025.2", 0, "HWord:0-2/2;HCell:0-1/1")]   // 다른 프로젝트가 설치됨: Main 부터
        [InlineData("2026.1", 1, "HCell:0-1/1")]               // HWord 는 최신
        public void Prepare_ListsProductsWithDeltaRangeAndDownloads(string hwordProject, int hwordDelta, string expected)
        {
            string installed = Path.Combine(m_root, "hword.txt");
            File.WriteAllText(installed, "HWord");
            Install("HOffice100");
            SetRegistry(@"HOffice100\HWord", "FilePath", installed, "Project", hwordProject, "Delta", hwordDelta);

            string xmlPath;
            ConfigFilterDelta filter = CreateFilter("HOffice100", out xmlPath);

            Assert.Equal(UpdateServerResult.OK, filter.Prepare(m_protocol));
            // Each product is rendered as name:begin-end/count from its original delta indexes and
            // download count, joined by ';' in list order. The expected strings therefore also fix
            // the order of the list.
            string listed = string.Join(";", filter.GetProductList().Cast<DeltaProductItem>().Select(p =>
                string.Format("{0}:{1}-{2}/{3}", p.GetProductName(), p.GetBeginDeltaOrgIndex(), p.GetEndDeltaOrgIndex(), p.GetDownloadCount())));
            Assert.Equal(expected, listed);
            Assert.False(filter.GetSelfUpdate());

            // 설정의 Package 가 요청한 패키지와 다르면 받아들이지 않는다.
            Assert.Equal(UpdateServerResult.Error_Invalid_Xml_Config, new ConfigFilterDelta(m_root, xmlPath, "HOffice200", false).Prepare(m_protocol));
        }

        // End 가 프로젝트 이름이면 그 제품은 delta 없이 Main 까지다.
        [Fact]
        public void ProductItem_EndAtProjectHasNoDelta()
        {
            string xmlPath = Path.Combine(m_root, "HOffice300.cab");
            File.WriteAllText(xmlPath, "<Main><VersionInfo Package=\"HOffice300\" Project=\"2026\" Delta=\"0\" />"
                + "<Product><HWord Project=\"2026\" Begin=\"2026\" End=\"2026\" /></Product></Main>");
            SolneNo.Update.UpdateControl.Util.XmlManager.addXml(xmlPath, "");

            // Begin and End both name the project rather than a delta. Both indexes are expected
            // to be 0, the index the theory's comments use for Main.
            DeltaProductItem item = new DeltaProductItem("HWord", 0, xmlPath);
            Assert.Equal(0, item.GetBeginDeltaOrgIndex());
            Assert.Equal(0, item.GetEndDeltaOrgIndex());
        }

        [Fact]
        public void Prepare_SelfUpdateProductTakesOver()
        {
            string xmlPath;
            // UpdateServer.reg 처럼 서버(2026.1)보다 오래된 프로젝트가 설치됨
            Install("TalretecUtils_NEO2", "2025.2");
            SetRegistry(@"TalretecUtils_NEO2\TalretecUpdate", "Project", "2025.2", "Delta", 0);
            ConfigFilterDelta filter = CreateFilter("TalretecUtils_NEO2", out xmlPath);

            Assert.Equal(UpdateServerResult.OK, filter.Prepare(m_protocol));
            Assert.Equal("TalretecUpdate", ((DeltaProductItem)filter.GetProductList().Cast<object>().Single()).GetProductName());
            Assert.True(filter.GetSelfUpdate());
            Assert.True(filter.GetOnlySelfUpdate());
            // The self-update URI is checked on a static field of UpdateMain, state that outlives
            // the filter object.
            Assert.Equal("TalretecUpdate/TalretecUpdate.cab", UpdateMain.m_SelfUpdateUri);
        }
    }
}
