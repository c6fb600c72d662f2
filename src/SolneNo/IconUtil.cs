/*
 * Turns file paths into frozen or stream-backed WPF ImageSource icons and caches them in static
 * dictionaries keyed by extension. Each lookup takes the extension, drops the leading dot and
 * lowercases it, so "Plan.HWP" and "memo.hwp" share the key "hwp". Preset icons come from bundled
 * bitmaps for a few document families. Shell icons come from ShellUtil at two sizes, and each size
 * has its own cache. A miss that yields no bitmap returns null and caches nothing, so the next
 * call for that extension tries again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolneNo
{
    /// <summary>
    /// 문서 확장자별 아이콘을 가져오는 유틸성 클래스.
    /// </summary>
    class IconUtil
    {
        // extensions for office document files
        static String[] ext_hwp = { "hwp", "hwpx", "hwt" };
        /// <summary>
        /// The lists are checked in the order hwp, cell, show, word, and the first match wins;
        /// entries are lowercase without a dot to match how callers normalise the extension.
        /// </summary>
        static String[] ext_show = { "show", "ppt", "pptx" };
        static String[] ext_cell = { "cell", "xls", "xlsx", "nxl" };
        static String[] ext_word = { "doc", "docx", "hwdt" };

        /// <summary>
        /// 확장자마다 미리 사전 셋팅된 아이콘을 위해 가져오는 메서드.
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        private static Bitmap GetDocInfoIconResource(String ext)
        {
            // LINQ Contains on the array is an exact, case-sensitive match, so the caller must
            // pass the lowercased extension.
            if (ext_hwp.Contains(ext))
            {
                return Properties.Resources.doc_info_hwp;
            }
            if (ext_cell.Contains(ext))
            {
                return Properties.Resources.doc_info_cell;
            }
            if (ext_show.Contains(ext))
            {
                return Properties.Resources.doc_info_show;
            }
            if (ext_word.Contains(ext))
            {
                return Properties.Resources.doc_info_word;
            }
            return null;
        }

        /// <summary>
        /// Three separate caches keyed by normalised extension: presets, 48-pixel shell icons and
        /// extra-large shell icons.
        /// </summary>
        static Dictionary<String, ImageSource> iconPreset = new Dictionary<String, ImageSource>();
        static Dictionary<String, ImageSource> shellIcons = new Dictionary<String, ImageSource>();
        static Dictionary<String, ImageSource> shellLargeIcons = new Dictionary<String, ImageSource>();

        /// <summary>
        /// Bitmap 에서 ImageSource 로 변환.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        private static ImageSource Convert(Bitmap bitmap)
        {
            // The bitmap is re-encoded as PNG in memory. OnLoad decodes the whole stream during
            // EndInit, so the stream can be disposed when the using block ends, and Freeze lets
            // the image be used from other threads.
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                var result = new BitmapImage();
                result.BeginInit();
                result.StreamSource = stream;
                result.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.EndInit();
                result.Freeze();
                return result;
            }
        }
        
        /// <summary>
        /// preset icon 으로 가져오는 메서드.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static ImageSource GetPresetIcon(String filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return null;
            }

            // For "C:\docs\Plan.HWPX" this yields ".HWPX", then "HWPX", then "hwpx"; a path
            // without an extension yields "", which matches no preset list.
            string ext = Path.GetExtension(filePath).TrimStart('.').ToLower();
            if (!iconPreset.Keys.Contains(ext))
            {
                var icon = GetDocInfoIconResource(ext);
                if (icon != null)
                {
                    iconPreset[ext] = Convert(icon);
                }
                else
                {
                    // Unknown extensions are not cached, so the resource lookup repeats on every
                    // call for them.
                    return null;
                }
            }
            return iconPreset[ext];
        }

        /// <summary>
        /// 셀(shell)에 등록해 놓은 아이콘을 쓰는 경우.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static ImageSource GetShellIcon(String filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return null;
            }
            string ext = Path.GetExtension(filePath).TrimStart('.').ToLower();
            // Cached by extension only, so the icon fetched for the first path seen with an
            // extension is reused for every later path with that extension.
            if (!shellIcons.ContainsKey(ext))
            {
                ImageSource image = null;
                // The Bitmap is disposed once it has been copied as PNG into the stream that the
                // BitmapFrame reads from.
                using (Bitmap bitmap =
                    ShellUtil.GetBitmapFromFilePath(filePath, ShellUtil.IconSizeEnum.LargeIcon48))
                {
                    // ShellUtil returns null when the shell could not give file information;
                    // nothing is cached in that case.
                    if (bitmap == null) {
                        return null;
                    }
                    MemoryStream m = new MemoryStream();
                    bitmap.Save(m, System.Drawing.Imaging.ImageFormat.Png);
                    m.Position = 0;
                    image = BitmapFrame.Create(m);
                }
                shellIcons[ext] = image;
            }

            return shellIcons[ext];
        }

        /// <summary>
        /// Works the same way as GetShellIcon, but asks for the extra-large size and uses its own
        /// cache, so the two sizes never share entries.
        /// </summary>
        public static ImageSource GetShellLargeIcon(String filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return null;
            }
            string ext = Path.GetExtension(filePath).TrimStart('.').ToLower();
            if (!shellLargeIcons.ContainsKey(ext))
            {
                ImageSource image = null;
                using (Bitmap bitmap =
                    ShellUtil.GetBitmapFromFilePath(filePath, ShellUtil.IconSizeEnum.ExtraLargeIcon))
                {
                    if (bitmap == null) {
                        return null;
                    }
                    MemoryStream m = new MemoryStream();
                    bitmap.Save(m, System.Drawing.Imaging.ImageFormat.Png);
                    m.Position = 0;
                    image = BitmapFrame.Create(m);
                }
                shellLargeIcons[ext] = image;
            }

            return shellLargeIcons[ext];
        }
    }
}
