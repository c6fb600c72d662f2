/*
 * String helpers for path separators, plus the updater's file-system chores: resolving the
 * download folder from the update registry key, creating and deleting directories, clearing
 * read-only flags, and testing whether one path lies under another. Inside this namespace an
 * unqualified Path refers to this class rather than System.IO.Path.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Util
{
    internal static class Path
    {
        /// <summary>
        /// Relative folder appended to the download root; it contains a backslash, so the result
        /// sits two levels below that root.
        /// </summary>
        private static string DOWNLOAD_TEMP_NAME = @"NEO2\TalretecDownload";

        private static string REG_KEY_DOWNLOADPATH = "DownloadPath";

        /// <summary>
        /// Empty input becomes a lone backslash, and a path already ending in one is left alone, so
        /// repeated calls are harmless. The extension overload below applies the same rule but
        /// returns the result instead.
        /// </summary>
        public static void AddBackslash(ref string path)
        {
            if (path.Length != 0 && path[path.Length - 1] == '\\')
            {
                return;
            }
            path += "\\";
        }

        public static string AddBackslash(this string path)
        {
            if (path.Length != 0 && path[path.Length - 1] == '\\')
            {
                return path;
            }
            path += "\\";
            return path;
        }

        /// <summary>
        /// Drops only one trailing backslash: C:\A\\ becomes C:\A\.
        /// </summary>
        public static string RemoveBackslash(string path)
        {
            if ((path.Length) > 0 && (path[path.Length - 1] == '\\'))
            {
                return path.Remove(path.Length - 1);
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// Forward-slash counterpart of the ref AddBackslash, with the same empty and idempotent
        /// behaviour.
        /// </summary>
        public static void AddSlash(ref string path)
        {
            if (path.Length != 0 && path[path.Length - 1] == '/')
            {
                return;
            }
            path += "/";
        }

        /// <summary>
        /// Builds HomeDrive plus \Temp, so "C:" gives C:\Temp; with HomeDrive unset the result is
        /// \Temp. The folder is not created here.
        /// </summary>
        public static String GetTempPath()
        {
            String TempPath = String.Empty;
            TempPath = Environment.GetEnvironmentVariable("HomeDrive") ?? String.Empty;
            AddBackslash(ref TempPath);
            TempPath = TempPath + "Temp";
            return TempPath;
        }

        /// <summary>
        /// Reads DownloadPath from the update key. An empty value or the exact text "%Temp%" falls
        /// back to GetTempPath, and no other environment variables are expanded. Example: D:\Down
        /// yields D:\Down\NEO2\TalretecDownload.
        /// </summary>
        public static String GetDownloadTempPath()
        {
            String TempPath = "";

            RegistryKey hklm = null;
            RegistryConfig.OpenUpdateHKLM(ref hklm);
            if (hklm != null)
            {
                Object value = hklm.GetValue(REG_KEY_DOWNLOADPATH);
                if (value != null)
                {
                    TempPath = value.ToString();
                }
                hklm.Close();
            }
            if (TempPath.Length == 0 || TempPath == "%Temp%")
            {
                TempPath = GetTempPath();
            }

            AddBackslash(ref TempPath);
            TempPath = TempPath + DOWNLOAD_TEMP_NAME;
            return TempPath;
        }

        /// <summary>
        /// DirectoryInfo.Create builds any missing parent folders and does nothing if the directory
        /// already exists.
        /// </summary>
        public static void MakeDirectory(String path)
        {
            DirectoryInfo pathinfo = new DirectoryInfo(path);
            pathinfo.Create();
        }
         /// <summary>
         /// A missing directory is ignored. With recursive false, deleting a directory that still
         /// has contents throws IOException.
         /// </summary>
         public static void RemoveDirectory(String path, Boolean recursive)
        {
            DirectoryInfo pathinfo = new DirectoryInfo(path);
            if (!pathinfo.Exists)
            {
                return;
            }

            //recursive가 설정된 경우 하위까지 일괄삭제이므로 서브 디렉토리는 체크진행 안한다.
            pathinfo.Delete(recursive);
        }

        public static void UncheckReadonly(String root, Boolean recursive)
        {
            UncheckReadonly(new DirectoryInfo(root), recursive);
        }

        /// <summary>
        /// Setting Attributes to Normal also clears other flags such as Hidden, but only on files
        /// that were read-only; directory attributes themselves are never changed.
        /// </summary>
        public static void UncheckReadonly(DirectoryInfo root, Boolean recursive)
        {

            //없으면 돌아간다
            if (!root.Exists)
            {
                return;
            }


            //root에 있는 파일들을 체크한다.
            FileInfo[] filelist = root.GetFiles();
            foreach (FileInfo file in filelist)
            {
                if (file.IsReadOnly)
                {
                    file.Attributes = FileAttributes.Normal;
                }
            }

            //root에 있는 하위 경로들도 재귀적으로 체크한다.
            if (recursive)
            {
                DirectoryInfo[] dirlist = root.GetDirectories();
                foreach (DirectoryInfo dir in dirlist)
                {
                    UncheckReadonly(dir, recursive);
                }
            }
        }

        public static void UncheckReadonly(String filepath)
        {
            FileInfo file = new FileInfo(filepath);
            //없으면 돌아간다
            if (!file.Exists)
            {
                return;
            }
            if (file.IsReadOnly)
            {
                file.Attributes = FileAttributes.Normal;
            }
        }

        /// <summary>
        /// True only when target is strictly longer than source, starts with it ignoring case, and
        /// the boundary is a backslash. C:\A in C:\A\b is true, C:\A in C:\AB is false, and equal
        /// paths are false.
        /// </summary>
        public static bool IsIncludedPath(this string source, string target)
        {
            if (source.Length == 0 || target.Length == 0)
            {
                return false;
            }

            if (target.Length <= source.Length)
            {
                return false;
            }

            // Remove(source.Length) keeps exactly the first source.Length characters of target,
            // for the prefix comparison.
            string prefix = target.Remove(source.Length);
            if (string.Equals(prefix, source, StringComparison.OrdinalIgnoreCase) &&
                (source[source.Length - 1] == '\\' || target[source.Length] == '\\'))
            {
                return true;
            }

            return false;
        }
    }
}
