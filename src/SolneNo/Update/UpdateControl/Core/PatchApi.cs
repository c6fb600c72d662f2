using System.Runtime.InteropServices;

namespace SolneNo.Update.UpdateControl.Core
{
    /// <summary>
    /// mspatcha.dll 델타 패치 적용 함수
    /// </summary>
    static class PatchApi
    {
        /// <summary>
        /// Returns false on failure; Marshal.GetLastWin32Error then gives the cause.
        /// </summary>
        [DllImport("mspatcha.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ApplyPatchToFileW(string patchFileName, string oldFileName, string newFileName, uint applyOptionFlags);
    }
}
