/*
 * Checks the two config readers the engine uses: XmlManager on a file encrypted with a key and
 * registered through addXml, and INIManager on a plain INI file. Missing nodes, attributes, keys,
 * sections and files are expected to return empty or default values rather than throw.
 */
using System.IO;
using System.Text;
using SolneNo.Update.UpdateControl.Util;
using Xunit;
using Path = System.IO.Path;

namespace SolneNo.Tests.Update
{
    // XmlManager 와 INIManager: 엔진이 읽는 설정 파일
    public class ConfigFileTests
    {
        [Fact]
        public void XmlManager_EncryptedConfig_ReadWithKey_MissingPartsEmpty_WrongKeyEmpty()
        {
            string root = TestEnv.UseDownloadRoot();
            string cab = Path.Combine(root, "Word.cab");
            string xml = "<Main><DownLoad Name=\"a.cab\" Mode=\"Copy\"/><DownLoad Name=\"b.cab\"/></Main>";
            // The file holds Encrypt output rather than readable XML, so queries work only after
            // addXml registers the path with the same key.
            File.WriteAllBytes(cab, XmlManager.Encrypt(Encoding.UTF8.GetBytes(xml), "2f1c7a0e-guid"));

            XmlManager.addXml(cab, "2f1c7a0e-guid");
            Assert.Equal(2, XmlManager.getNodes("Main/DownLoad", cab).Count);
            Assert.Equal("Copy", XmlManager.getAttribute("Main/DownLoad", "Mode", cab));
            // The second DownLoad has no Mode attribute, and the node overload returns an empty
            // string for it.
            Assert.Equal("", XmlManager.getAttribute(XmlManager.getNodes("Main/DownLoad", cab)[1], "Mode"));
            // For a path that does not exist, the attribute is empty, the node is null and the
            // node list is empty.
            Assert.Equal("", XmlManager.getAttribute("Main/Execute", "Path", cab));
            Assert.Null(XmlManager.getNode("Main/Execute", cab));
            Assert.Equal(0, XmlManager.getNodes("Main/Execute", cab).Count);

            // Registering the path again with a different key replaces the earlier reading, and
            // the wrong key leaves no nodes instead of throwing.
            XmlManager.addXml(cab, "other-guid");
            Assert.Equal(0, XmlManager.getNodes("Main/DownLoad", cab).Count);
            Assert.Equal("", XmlManager.getAttribute("Main/DownLoad", "Name", cab));

            // 추가하지 않은 경로는 평문 XML 로 읽는다
            string plain = Path.Combine(root, "plain.xml");
            File.WriteAllText(plain, xml);
            Assert.Equal("a.cab", XmlManager.getAttribute("Main/DownLoad", "Name", plain));
        }

        [Fact]
        public void INIManager_ReadsStringAndInt_DefaultWhenMissing()
        {
            string ini = Path.Combine(TestEnv.UseDownloadRoot(), "Update.ini");
            File.WriteAllText(ini, "[UpdateInfoPath]\r\nOldPackageCount = 2\r\nOldPackage1=Office2020\r\n[Office2020]\r\nName=Word\r\n");

            Assert.Equal("Office2020", INIManager.GetString(_IniMain.Section.UpdateInfoPath, _IniMain.Key.OldPackage + "1", "", ini));
            Assert.Equal(2, INIManager.GetInt(_IniMain.Section.UpdateInfoPath, _IniMain.Key.OldPackageCount, 0, ini));
            Assert.Equal("none", INIManager.GetString(_IniMain.Section.UpdateInfoPath, _IniMain.Key.Name, "none", ini));
            // Name holds Word, which is not a number, so GetInt returns the default 7.
            Assert.Equal(7, INIManager.GetInt("Office2020", "Name", 7, ini));
            Assert.Equal(7, INIManager.GetInt("Missing", "Count", 7, ini));
            // When the file itself is missing, GetString also returns the default.
            Assert.Equal("none", INIManager.GetString("Office2020", "Name", "none", ini + ".missing"));
        }
    }
}
