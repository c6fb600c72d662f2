using System.IO;
using System.Reflection;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Core;
using Xunit;

namespace SolneNo.Tests.Update
{
    public class DeltaTests
    {
        [Fact]
        public void PatchDelta_ToAnotherFolder_ReportsADeltaThatCannotBeApplied()
        {
            // 원본과 대상이 다른 폴더. 델타는 적용되지 않는다 (mspatcha 가 없거나 델타가 맞지 않음).
            // Patch 는 진행 표시(업데이트 페이지, WPF)를 부르므로 파일 하나를 적용하는 단계를 직접 부른다.
            string root = TestEnv.UseDownloadRoot();
            string from = Path.Combine(root, "hword.txt");
            // dest is in its own subfolder so that the source and target folders differ.
            string dest = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "dest")).FullName, "hword.txt");
            string delta = Path.Combine(root, "hword.delta");
            File.WriteAllText(from, "old");
            File.WriteAllText(delta, "not a delta");

            MethodInfo patchDelta = typeof(Delta).GetMethod("LoopPatchDelta", BindingFlags.NonPublic | BindingFlags.Instance);
            // LoopPatchDelta is private and is invoked by reflection; a delta that is not a real
            // delta must give Error_Cannot_Apply_Delta.
            Assert.Equal(UpdateServerResult.Error_Cannot_Apply_Delta, patchDelta.Invoke(new Delta(), new object[] { from, dest, delta }));
            // A failed patch leaves no target file behind.
            Assert.False(File.Exists(dest));
        }
    }
}
