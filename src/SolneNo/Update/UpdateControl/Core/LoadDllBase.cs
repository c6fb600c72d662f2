using System;
using System.Runtime.InteropServices;

namespace SolneNo.Update.UpdateControl.Core
{
    /// <summary>
    /// 업데이트 적용 후 시스템 통지에 사용하는 Win32 함수
    /// </summary>
    static class LoadDllBase
    {
        /// <summary>
        /// HWND_BROADCAST (0xFFFF) posts to every top-level window; WM_FONTCHANGE tells them the
        /// installed fonts changed.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        public static readonly uint WM_FONTCHANGE = 0x001D;

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Returns the number of fonts added; 0 is failure, with the cause from GetLastError
        /// because SetLastError is set.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int AddFontResource(string lpFileName);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool RemoveFontResource(string lpFileName);
    }
}
