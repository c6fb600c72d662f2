using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace SolneNo
{
    /// <summary>
    /// 셀에 등록해 놓은 아이콘 목록을 가져오기 위한 유틸성 클래스.
    /// </summary>
    public class ShellUtil
    {
        [DllImport("user32", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr handle, int Msg, IntPtr wParam, IntPtr lParam);

        #region constants
        /// <summary>"small icon" flag (size = 16x16)</summary>
        private const int SHGFI_SMALLICON = 0x00000001;
        /// <summary>"large icon" flag (size = 32x32) (if SHGFI_JUMBOICON or SHGFI_EXTRALARGEICON do not work use SHGFI_ICON)</summary>
        private const int SHGFI_LARGEICON = 0x00000000;
        /// <summary>"Get jumbo icon" flag (size = 256x256) only if OS supports it</summary>
        private const int SHIL_JUMBO = 0x4; //255x255
        /// <summary>"Get extra large icon" flag (size = 48x48) only if OS supports it</summary>
        private const int SHIL_EXTRALARGE = 0x2;

        private const int SHGFI_USEFILEATTRIBUTES = 0x00000010;
        private const int SHGFI_TYPENAME = 0x00000400;
        /// <summary>
        /// With this flag SHGetFileInfo returns the system image list handle, or zero on failure,
        /// and fills iIcon with an index that works in the list of every size.
        /// </summary>
        private const int SHGFI_SYSICONINDEX = 0x00004000;
        private const int FILE_ATTRIBUTE_NORMAL = 0x00000080;

        private const int WM_CLOSE = 0x0010;
        #endregion    
        
        /// <summary>
        /// Each value is passed straight to SHGetImageList as the image list id, so SmallIcon16 and
        /// MediumIcon32 reuse SHGFI flags whose values, 1 and 0, match the small and large list
        /// ids.
        /// </summary>
        public enum IconSizeEnum
        {
            SmallIcon16 = SHGFI_SMALLICON, 
            MediumIcon32 = SHGFI_LARGEICON, 
            LargeIcon48 = SHIL_EXTRALARGE,
            ExtraLargeIcon = SHIL_JUMBO
        } 

        #region external references

        /// <summary>
        /// Gets large and small icons
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

       /// <summary>
        /// Get info about a file
        /// </summary>
        [DllImport("Shell32.dll")]
        public static extern int SHGetFileInfo(
            string pszPath,     //The file to get info on
              int dwFileAttributes,   
              ref SHFILEINFO psfi,        //The object that receives the file info
              int cbFileInfo, //The size of psfi (above)
              uint uFlags);

        /// <summary>
        /// Destroy the Icon to free memory
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int DestroyIcon(IntPtr hIcon);
        #endregion
        

        /// <summary>
        /// This method first gets the icon associated with the specified file.
        /// Then it converts it to a bitmap so it can be manipulated or ssaved to disk ect.
        /// </summary>
        /// <param name="filepath">Files Path</param>
        /// <param name="iconsize">Icon Size to return see IconSizeEnum for options</param>
        /// <returns></returns>
        public static Bitmap GetBitmapFromFilePath(string filepath, IconSizeEnum iconsize)
        {
            //Used to retrieve the file info
            SHFILEINFO fileinfo = new SHFILEINFO();
            //The flags to pass to SHGetFileInfo
            uint flags = SHGFI_SYSICONINDEX;
            //the handle to the icon that will be created
            IntPtr iconHandle = IntPtr.Zero;
            //get the file info
            int ret = SHGetFileInfo(filepath, FILE_ATTRIBUTE_NORMAL, ref fileinfo, Marshal.SizeOf(fileinfo), flags);

            //bail out if the file info could not be retreived
            if (ret == 0) return null;

            //next get the icon index
            int iconIndex = fileinfo.iIcon;
            //set up the Guid
            Guid iidImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
            //private IImageList object will be placed here
            IImageList iml;
            //get the IImageList object from the shell
            SHGetImageList((int)iconsize, ref iidImageList, out iml);
            //attempt to get the icon
            iml.GetIcon(iconIndex, 1, ref iconHandle);

            //check to see if that icon was valid
            if (iconHandle == IntPtr.Zero)
                throw new FileNotFoundException();

            //get the .net icon from the handle
            var ico = System.Drawing.Icon.FromHandle(iconHandle);
            //convert the .net icon to a bitmap
            Bitmap bmp = ico.ToBitmap();
            //clean up resources 

            ico.Dispose();
            // Icon.FromHandle does not take ownership of the handle, so disposing the Icon leaves
            // it alive and DestroyIcon must release it. The bitmap was made before this, so it
            // outlives both.
            DestroyIcon(iconHandle);
            SendMessage(iconHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            

            // The caller owns the returned bitmap and should dispose it.
            return bmp;
        }

        /// <summary>
        /// Gets the file type.
        /// </summary>
        /// <param name="filepath">Path for File</param>
        /// <returns></returns>
        public static string GetDescriptionFromPath(string filepath)
        {
            //Used to retrieve the file info
            SHFILEINFO fileinfo = new SHFILEINFO();
            //The flags to pass to SHGetFileInfo
            uint flags = SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES;
            
            // SHGFI_USEFILEATTRIBUTES makes the shell answer from the name and
            // FILE_ATTRIBUTE_NORMAL, so the path need not exist. The return value is ignored, so
            // on failure szTypeName stays at its default.
            SHGetFileInfo(filepath, FILE_ATTRIBUTE_NORMAL, ref fileinfo, Marshal.SizeOf(fileinfo), flags);

            return fileinfo.szTypeName;
        }

        /// <summary>
        /// this 파일을 경유해서 실제 파일의 경로를 가져온다.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string ResolveLink(string filePath)
        {
            // The check is case-sensitive, so a path ending in ".LNK" is returned unchanged.
            if (!filePath.EndsWith(".lnk"))
            {
                return filePath;
            }

            // This stays empty if the shortcut cannot be read, so callers get "" rather than an
            // exception.
            var shortcutPath = "";

            var shell = new IWshRuntimeLibrary.WshShell();
            try
            {
                // CreateShortcut on an existing .lnk path loads that shortcut, so TargetPath reads
                // its stored target.
                IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(filePath);
                shortcutPath = link.TargetPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return shortcutPath;
        }
    }
}
