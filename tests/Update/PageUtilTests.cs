/*
 * Checks that ErrorCodeToMessage returns the resource string for Error_Invalid_Download_Path and
 * also stores the code's enum name as ErrCode under the update key.
 */
using Microsoft.Win32;
using SolneNo.Update.UpdateControl;
using Xunit;

namespace SolneNo.Tests.Update
{
    public class PageUtilTests
    {
        [Fact]
        public void ErrorCodeToMessage_GivesMessageAndWritesErrCode()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TALRETEC\Shared\TalretecUpdate"))
            {
                string message = PageUtil.ErrorCodeToMessage(UpdateServerResult.Error_Invalid_Download_Path);

                Assert.Equal(SolneNo.Properties.Resources.UpdatePage_ResStr_Error_InvalidDownloadPath, message);
                Assert.Equal("Error_Invalid_Download_Path", key.GetValue("ErrCode"));
            }
        }
    }
}
