using System.Collections;
using System.Reflection;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Core;
using Xunit;

namespace SolneNo.Tests.Update
{
    public class CoreRunUpdateTests
    {
        [Fact]
        public void DownloadProgress_LeavesAPackageWithoutEngineToTheEngineError()
        {
            // 엔진(필터)을 만들지 못한 패키지: 다운로드 단계가 Error_Cannot_Create_Update_Engnie 를 돌려줄 때까지 가야 한다.
            // RunUpdate 는 업데이트 페이지(WPF)를 부르므로 그 앞의 진행 최대값 계산을 직접 부른다.
            UpdateItem package = new UpdateItem();
            package.Initialize("HOffice100", "no.ini");
            CoreRunUpdate core = new CoreRunUpdate(new Rollback());
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            // m_packageList is private, so reflection fills it with the one package that has no
            // engine.
            typeof(CoreRunUpdate).GetField("m_packageList", Private).SetValue(core, new ArrayList { package });

            // A package without an engine adds nothing to the download maximum, so the count is 0.
            Assert.Equal(0, typeof(CoreRunUpdate).GetMethod("GetMaxProgress", Private).Invoke(core, new object[] { DoUpdateStep.Download }));
        }
    }
}
