/*
 * Tests UpdateLog, whose progress is carried between runs in an UpdateLog.state file under the
 * download temp path. Restart moves only that file to a new root, so anything read afterwards must
 * come from it. The tests cover replaying recorded resume points, abort and product-list flags
 * that last until Done, an abort before SetAction, and trimming the record to its download steps.
 */
using System.IO;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Core;
using Xunit;
using EnginePath = SolneNo.Update.UpdateControl.Util.Path;

namespace SolneNo.Tests.Update
{
    public class UpdateLogTests
    {
        private const UpdateServerResult OK = UpdateServerResult.OK;

        private static string StateFile()
        {
            // Restart calls this before and after UseDownloadRoot to get the old and the new
            // location of the file.
            return EnginePath.AddBackslash(EnginePath.GetDownloadTempPath()) + "UpdateLog.state";
        }

        // 재시작: 메모리 상태는 버리고 기록 파일만 새 다운로드 루트로 가져가 읽게 한다.
        private static void Restart()
        {
            string state = StateFile();
            TestEnv.UseDownloadRoot();
            // Without a state file, nothing is carried to the new root.
            if (File.Exists(state))
            {
                File.Copy(state, StateFile());
            }
        }

        private static void Points(params string[] messages)
        {
            foreach (string message in messages)
            {
                // Each call records one successful step.
                UpdateLog.WriteLogResumePoint(true, message, OK);
            }
        }

        // 이어받은 실행은 기록된 단계를 모두 다시 지난 뒤에야 진행한다.
        private static void AssertReplays(params string[] recorded)
        {
            foreach (string message in recorded)
            {
                Assert.False(UpdateLog.IsProgressOK());
                UpdateLog.WriteLogResumePoint(true, message, OK);
            }
            Assert.True(UpdateLog.IsProgressOK());
        }

        [Fact]
        public void ResumedRun_ReplaysRecordedStepsThenProceeds()
        {
            TestEnv.UseDownloadRoot();
            UpdateLog.SetAction(UpdateLog.LogAction.Download);
            // A new run with nothing recorded may proceed at once.
            Assert.True(UpdateLog.IsProgressOK());
            Points("Download directory Main", "Update config file Word.cab");
            UpdateLog.SetAction(UpdateLog.LogAction.Apply);
            Points(@"Copy_Path:Word\a.dll");

            Restart();
            // The action comes back from the copied file.
            Assert.Equal(UpdateLog.LogAction.Apply, UpdateLog.GetAction());
            AssertReplays("Download directory Main", "Update config file Word.cab", @"Copy_Path:Word\a.dll");
            // Once replay is done, new points extend the record, so it now ends with b.dll.
            Points(@"Copy_Path:Word\b.dll");

            // 기록과 다른 단계에 이르면 그 뒤의 기록은 버려진다
            Restart();
            // Delta1 differs from the recorded second step, so the rest of the record is dropped
            // and progress goes on straight away.
            Points("Download directory Main", "Download directory Delta1");
            Assert.True(UpdateLog.IsProgressOK());
            Restart();
            // The record is now Main then Delta1, so after Main alone the run is still replaying.
            Points("Download directory Main");
            Assert.False(UpdateLog.IsProgressOK());
            // Word.cab does not match the recorded Delta1, so replay ends here too.
            Points("Update config file Word.cab");
            Assert.True(UpdateLog.IsProgressOK());
        }

        [Fact]
        public void AbortAndProductList_SurviveRestart_UntilDone()
        {
            TestEnv.UseDownloadRoot();
            UpdateLog.SetAction(UpdateLog.LogAction.Download);
            // Office with Word is stored as the product list and written out before the abort.
            UpdateLog.SetUpateProductList("Office", "Word");
            UpdateLog.WriteUpdateProductList();
            Assert.False(UpdateLog.IsAbort());
            UpdateLog.WriteLog("[Abort]", "Abort");
            // WriteLog also appends the tag and message, joined by a colon, to UpdateLog.log in
            // the same temp folder.
            Assert.Contains("[Abort] : Abort", File.ReadAllText(EnginePath.AddBackslash(EnginePath.GetDownloadTempPath()) + "UpdateLog.log"));

            Restart();
            Assert.True(UpdateLog.IsAbort());
            Assert.True(UpdateLog.IsUpateProductList("Office"));
            Assert.True(UpdateLog.IsUpateProductList("Office", "Word"));
            // An unlisted item of a listed product and an unlisted product both answer false.
            Assert.False(UpdateLog.IsUpateProductList("Office", "Cell"));
            Assert.False(UpdateLog.IsUpateProductList("Viewer"));

            // Done clears the abort flag and the product list for the next run, while the action
            // itself still reads back as Done.
            UpdateLog.SetAction(UpdateLog.LogAction.Done);
            Restart();
            Assert.False(UpdateLog.IsAbort());
            Assert.False(UpdateLog.IsUpateProductList("Office"));
            Assert.Equal(UpdateLog.LogAction.Done, UpdateLog.GetAction());
        }

        [Fact]
        public void AbortDuringTheCheck_LeavesTheNextUpdateANewRun()
        {
            // 실행(SetAction) 전, 검사 중에 사용자가 중지를 확인함 (CoreCommon.IsAbortedRun)
            TestEnv.UseDownloadRoot();
            // No SetAction has been called, so this abort is not kept past Restart.
            UpdateLog.WriteLog("[Abort]", "Abort");

            Restart();
            Assert.False(UpdateLog.IsAbort());
            // With nothing carried over, CoreRunUpdate's IsPreliminaryResearch returns false as
            // well.
            Assert.False(new CoreRunUpdate(new Rollback()).IsPreliminaryResearch());
        }

        [Fact]
        public void WriteLastUpdateLogToDownload_KeepsDownloadStepsOnly()
        {
            TestEnv.UseDownloadRoot();
            UpdateLog.SetAction(UpdateLog.LogAction.Download);
            Points("Download directory Main", "Update config file Word.cab", @"Download update file Word\a.cab");
            UpdateLog.SetAction(UpdateLog.LogAction.Apply);
            Points(@"Cabinet_Path:Word\a.cab");
            UpdateLog.WriteLog("[Abort]", "Abort");

            // This trims the record to the download phase. The action goes back to Download and
            // the abort is dropped. Only the three download points remain, without the
            // Cabinet_Path step.
            UpdateLog._WriteLastUpdateLogToDownload();
            Restart();
            Assert.Equal(UpdateLog.LogAction.Download, UpdateLog.GetAction());
            Assert.False(UpdateLog.IsAbort());
            AssertReplays("Download directory Main", "Update config file Word.cab", @"Download update file Word\a.cab");
        }
    }
}
