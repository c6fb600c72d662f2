using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// 레지스트리(MONO_REGISTRY_PATH)와 엔진의 정적 상태를 함께 쓰므로 테스트는 차례로 돈다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneNo.Tests
{
    static class TestEnv
    {
        public const string UpdateKey = @"SOFTWARE\TALRETEC\Shared\TalretecUpdate";

        // 새 임시 폴더를 업데이트 다운로드 루트(DownloadPath)로 정하고 그 폴더를 돌려준다.
        public static string UseDownloadRoot()
        {
            // Each call makes a new GUID folder, so downloads and state files from earlier tests
            // do not carry over.
            string root = Path.Combine(Path.GetTempPath(), "solneno-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UpdateKey))
            {
                // The value is overwritten on every call, so the latest call sets the root for
                // whatever runs next.
                key.SetValue("DownloadPath", root);
            }
            return root;
        }
    }
}
