/*
 * Checks that UpdateItem.Initialize accepts a package only when its subkey under the update key
 * exists and its Product value equals the key name. Once accepted, the values stored there are
 * returned by the item's getters.
 */
using Microsoft.Win32;
using SolneNo.Update.UpdateControl;
using Xunit;

namespace SolneNo.Tests.Update
{
    public class UpdateItemTests
    {
        [Fact]
        public void Initialize_ReadsInstalledPackageFromRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TALRETEC\Shared\TalretecUpdate\ItemTestPack"))
            {
                key.SetValue("Product", "ItemTestPack");
                key.SetValue("Project", "2024R1");
                key.SetValue("Delta", 3, RegistryValueKind.DWord);
                // A non-ASCII name checks that GetName returns the registry string unchanged.
                key.SetValue("ProductName", "한글 패키지");
                key.SetValue("UpdateVersion", "10.0");
                key.SetValue("Path", @"C:\Talretec\Office");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TALRETEC\Shared\TalretecUpdate\Renamed"))
            {
                key.SetValue("Product", "Other");
            }

            UpdateItem item = new UpdateItem();
            Assert.True(item.Initialize("ItemTestPack"));
            // GetInstallVersion joins Product, Project and Delta with semicolons, and the DWord 3
            // becomes the text 3.
            Assert.Equal("ItemTestPack;2024R1;3", item.GetInstallVersion());
            Assert.Equal("한글 패키지", item.GetName());
            Assert.Equal("10.0", item.GetUpdateVersion());
            Assert.Equal(@"C:\Talretec\Office", item.GetPath());

            // Product 값이 키 이름과 다르거나 키가 없으면 설치 항목이 아니다
            Assert.False(new UpdateItem().Initialize("Renamed"));
            Assert.False(new UpdateItem().Initialize("NotInstalled"));
        }
    }
}
