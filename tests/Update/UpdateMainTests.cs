using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using SolneNo.Tests.Protocol;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Core;
using SolneNo.Update.UpdateControl.Protocol;
using Xunit;

namespace SolneNo.Tests.Update
{
    [Collection(StandInFixture.Collection)]
    public class UpdateMainTests : IDisposable
    {
        /// <summary>
        /// Writing this file with no log entries is enough for the first test to expect an abnormal
        /// stop.
        /// </summary>
        private readonly string m_checkFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Constants.UpdateCheckFilePath;
        private readonly StandInFixture m_server;

        public UpdateMainTests(StandInFixture server)
        {
            m_server = server;
            TestEnv.UseDownloadRoot();
            Directory.CreateDirectory(Path.GetDirectoryName(m_checkFile));
        }

        public void Dispose()
        {
            File.Delete(m_checkFile);
            UpdateLog.SetAction(UpdateLog.LogAction.Done);
        }

        [Fact]
        public void RunType_ReadFromTheStateTheEngineLeft()
        {
            UpdateMain main = new UpdateMain();

            // 업데이트 진행 표시 파일만 남음: 비정상 종료
            File.WriteAllText(m_checkFile, "");
            // Each step below adds to the state left by the step before, so the order of the three
            // blocks matters.
            Assert.True(main.IsAbnormalStopped());
            Assert.False(main.IsAbortUpdate());
            Assert.False(main.IsDownload_Background());
            Assert.False(main.IsRollbackStatus());

            // 다운로드까지 하고 적용하지 않은 실행: 백그라운드 다운로드
            UpdateLog.SetAction(UpdateLog.LogAction.Download);
            // A successful resume point logged under the Download action turns the same check file
            // into a background download, and it no longer reads as an abnormal stop.
            UpdateLog.WriteLogResumePoint(true, "Download directory Main", UpdateServerResult.OK);
            Assert.True(main.IsDownload_Background());
            Assert.False(main.IsAbnormalStopped());
            Assert.False(main.IsAbortUpdate());

            // 사용자가 중지한 실행
            UpdateLog.WriteLog("[Abort]", "Abort");
            // The abort entry is logged on top of the download entry and takes precedence over it.
            Assert.True(main.IsAbortUpdate());
            Assert.False(main.IsDownload_Background());
            Assert.False(main.IsAbnormalStopped());
        }

        [Fact]
        public void DoRollback_RestoresTheRecordAfterARestartAndClearsTheRun()
        {
            string root = TestEnv.UseDownloadRoot();
            string target = Path.Combine(root, "Office", "Hwp.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, "old");

            // The record is made while the target still holds "old", and "new" is written only
            // afterwards. That order is why the test can expect "old" back after the rollback.
            Rollback rollback = new Rollback();
            rollback.Add(target, Path.Combine(root, "Backup", "Hwp.exe"), false);
            File.WriteAllText(target, "new");
            rollback.ClearTmpRec();
            // With the record in place and the action set to Apply, the test expects a new
            // UpdateMain to report rollback status.
            UpdateLog.SetAction(UpdateLog.LogAction.Apply);

            // 재시작 후 페이지가 하는 순서: 롤백 기록 확인, 전체 롤백 모드, DoRollback
            UpdateMain main = new UpdateMain();
            Assert.True(main.IsRollbackStatus());
            main.SetAlwaysRollbackMode(true);
            Assert.Equal(UpdateServerResult.OK, main.DoRollback());

            Assert.Equal("old", File.ReadAllText(target));
            // A finished rollback also clears the rollback status and resets the action to Done.
            Assert.False(main.IsRollbackStatus());
            Assert.Equal(UpdateLog.LogAction.Done, UpdateLog.GetAction());
        }

        [Fact]
        public void Clear_LeavesTheProtocolAsANewCheckExpects()
        {
            UpdateMain main = new UpdateMain();
            main.Protocol_Init();
            // Protocol_Init must run first so the private field is set. If the field is renamed,
            // GetField returns null and this line throws.
            ProtocolBase protocol = (ProtocolBase)typeof(UpdateMain).GetField("m_protocol", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
            protocol.SetSubDirectory("Delta1");     // 검사를 멈춘 DeltaFilter.Prepare / DeltaPhase 가 남긴 단계 폴더

            // 취소나 롤백 뒤 다시 검사: 메인 CDN 의 hupdate.cab (GetDownloadMainConfig)
            main.Clear();
            protocol.SetCDN(m_server.Url("cdn/Main"));
            // The download is requested at the CDN root. It is expected to succeed only because
            // Clear dropped the Delta1 sub-directory set above.
            Assert.Equal(UpdateServerResult.OK, protocol.DownloadFile("hupdate.cab", Path.Combine(TestEnv.UseDownloadRoot(), "hupdate.cab")));
        }

        [Fact]
        public void UpdateListInfo_ReadsTheDownloadedPackageConfiguration()
        {
            // 이전 검사가 받아 둔 대로: <다운로드 루트>\HOffice100\HOffice100.cab (패키지 키로 암호화) 와 Delta1 의 HWord 설정
            string packageRoot = SolneNo.Update.UpdateControl.Util.Path.GetDownloadTempPath() + "\\HOffice100";
            string updateFile = packageRoot + "\\HOffice100.cab";
            ProtocolTCP protocol = new ProtocolTCP();
            protocol.SetCDN(m_server.Url("cdn/HOffice100"));
            // The package configuration comes from the CDN root, and the HWord configuration comes
            // from the Delta1 sub-directory under a version folder.
            Assert.Equal(UpdateServerResult.OK, protocol.DownloadFile("HOffice100.cab", updateFile));
            protocol.SetSubDirectory("Delta1");
            Assert.Equal(UpdateServerResult.OK, protocol.DownloadFile("HWord.cab", packageRoot + "\\2026.1\\Delta1\\HWord.cab"));

            UpdateMain main = new UpdateMain();
            string name = null, createCabPath = null, curVersion = null;
            // This overload fills name, createCabPath and curVersion. The second overload then
            // takes createCabPath to list the features.
            main.UpdateListInfo(updateFile, StandInFixture.OfficeKey, ref name, ref createCabPath, ref curVersion);
            Assert.Equal("HOffice100", name);
            Assert.Equal("2026.1;1", curVersion);

            ArrayList features = new ArrayList();
            main.UpdateListInfo(updateFile, StandInFixture.OfficeKey, createCabPath, ref features);
            // Each feature comes back as one string of three fields joined by semicolons.
            Assert.Equal(new[] { "HWord;10.0.1.1;HWord 보안 업데이트" }, features.Cast<string>());
        }
    }
}
