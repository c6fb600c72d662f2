/*
 * Applies a list of file updates from a delta directory onto a target tree. Patch checks its
 * inputs, stores the three directories in fields, fills m_applyList through GetList, then
 * LoopPatch walks the entries in file order and stops at the first result that is not TRUE. For
 * each entry the relative path is built and checked against each base, BeginPatchFile may skip or
 * abort it, and then a binary delta is applied, a new file is moved in, or an empty file is
 * created. Delta apply failures are recorded in DeltaPhase and counted as success, so later
 * entries still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Core
{
    /// <summary>
    /// Entries added by GetList stay in m_applyList for the life of the instance, so each Patch
    /// call on the same object also replays the lists read before it.
    /// </summary>
    class Delta
    {
        /// <summary>
        /// Values match the third field of each list line. Same (3) has no case in LoopPatch, so
        /// such entries only raise the events and create the destination folder.
        /// </summary>
        private enum _PathTypes : int
        {
            Delta = 1,
            New = 2,
            Same = 3,
            Empty = 4
        }

        public delegate void Event_AfterPatchFile(object sender, string file, string fullpath);
        /// <summary>
        /// Abort is checked before the return value: setting abort ends the whole run with
        /// Error_UserAbort, while returning false skips just this file and counts it as done.
        /// </summary>
        public delegate bool Event_BeginPatchFile(object sender, string file, string fullpath, ref bool abort);

        public event Event_BeginPatchFile BeginPatchFile;
        public event Event_AfterPatchFile AfterPatchFile;
        
        
        /// <summary>
        /// Source and destination are the same directory here, which sends every Delta entry down
        /// the temporary-file path in LoopPatchDelta.
        /// </summary>
        public UpdateServerResult Patch(string patchDirectory, string deltaDirectory, string deltaListFile)
        {
            return Patch(patchDirectory, patchDirectory, deltaDirectory, deltaListFile);
        }

        /// <summary>
        /// Empty directory strings, a missing delta directory or a missing list file give FALSE
        /// before anything is read. The source and destination directories are not checked for
        /// existence.
        /// </summary>
        public UpdateServerResult Patch( string fromDirectory, string destDirectory, string deltaDirectory, string deltaListFile)
        {
            if (fromDirectory.Length == 0)
                return UpdateServerResult.FALSE;
            if (destDirectory.Length == 0)
                return UpdateServerResult.FALSE;
            if (!Directory.Exists(deltaDirectory))
                return UpdateServerResult.FALSE;
            if (!File.Exists(deltaListFile))
                return UpdateServerResult.FALSE;

            m_fromDirectory = fromDirectory;
            m_destDirectory = destDirectory;
            m_deltaDirectory = deltaDirectory;
            // GetList has to run before LoopPatch because it fills m_applyList, which LoopPatch
            // reads.
            GetList(deltaListFile);

            return LoopPatch();
        }

        private class _DeltaStruct
        {
            public _PathTypes dwType;
            public string wsDFile = string.Empty;
            public string wsDDir = string.Empty;
        };

        private ArrayList m_applyList = new ArrayList();
        private string m_fromDirectory = string.Empty;
        private string m_destDirectory = string.Empty;
        private string m_deltaDirectory = string.Empty;
        private MSPatchADll m_patch = new MSPatchADll();

        /// <summary>
        /// Each line is "dir,file,type". For "bin,app.dll,1": index2=3 gives wsDDir "bin", then
        /// index=4 and index2=11 give Substring(4,7)="app.dll", then index=12 parses type 1, which
        /// is Delta. A line with fewer than two commas or a non-numeric type throws, and the
        /// exception leaves Patch.
        /// </summary>
        private void GetList(string deltaListFile)
        {
            using (StreamReader sr = new StreamReader(deltaListFile))
            {
                string strLine = string.Empty;
                while (!sr.EndOfStream)
                {
                    strLine = sr.ReadLine();
                    _DeltaStruct ds = new _DeltaStruct();
                    int index = 0;
                    int index2 = strLine.IndexOf(",", index);


                    ds.wsDDir = strLine.Substring(index, index2);
                    index = index2 + 1;
                    index2 = strLine.IndexOf(",", index);
                    ds.wsDFile = strLine.Substring(index, index2-index);
                    int type=1;
                    index = index2 + 1;
                    type = int.Parse(strLine.Substring(index));

                    // The cast does not validate. Values outside 1–4 match no case in the switch
                    // and are handled like Same.
                    ds.dwType = (_PathTypes)type;

                    
                    m_applyList.Add(ds);
                }
            }
        }

        /// <summary>
        /// Progress is raised only after an entry succeeds. On a failure its code is returned at
        /// once, and entries already applied stay applied.
        /// </summary>
        private UpdateServerResult LoopPatch()
        {
            foreach (_DeltaStruct ds in m_applyList)
            {
                UpdateServerResult ret = LoopPatch(ds);
                if (ret != UpdateServerResult.TRUE)
                    return ret;

                EventManager.RaiseNotifyProgress();
            }
            return UpdateServerResult.TRUE;
        }

        private UpdateServerResult LoopPatch(_DeltaStruct ds)
        {
            string fromFile;
            string destFile;
            string deltaFile;
            string relativeFile;
            string fileName;
            string directoryFullPath;

            // For example, wsDDir "bin" and wsDFile "app.dll" give "bin\app.dll", which is then
            // joined under each of the three base directories.
            relativeFile = PathAdd(ds.wsDDir, ds.wsDFile);
            fromFile = PathAdd(m_fromDirectory, relativeFile);
            destFile = PathAdd(m_destDirectory, relativeFile);
            deltaFile = PathAdd(m_deltaDirectory, relativeFile);

            // Each path is normalised and must stay under its base, so an entry such as "..\x" is
            // refused before any file or folder is touched.
            if (!IsInsideDirectory(m_fromDirectory, fromFile)
                || !IsInsideDirectory(m_destDirectory, destFile)
                || !IsInsideDirectory(m_deltaDirectory, deltaFile)
                || !IsInsideDirectory(m_destDirectory, PathAdd(m_destDirectory, ds.wsDDir)))
            {
                UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Invalid path  {0}", relativeFile));
                return UpdateServerResult.FALSE;
            }

            bool abort;

            // The event arguments always name the source file and its folder, even when the
            // destination directory differs.
            FileInfo fi = new FileInfo(fromFile);
            fileName = fi.Name;
            directoryFullPath = fi.Directory.FullName;

            if (BeginPatchFile != null)
            {
                abort = false;
                bool proceed = BeginPatchFile(this, fileName, directoryFullPath, ref abort);
                if (abort)
                {
                    return UpdateServerResult.Error_UserAbort;
                }
                if (!proceed)
                {
                    return UpdateServerResult.TRUE;
                }
            }

            // The destination subfolder is created before any case writes into it. This does
            // nothing if the folder already exists.
            Directory.CreateDirectory(PathAdd(m_destDirectory, ds.wsDDir));

            switch (ds.dwType)
            {
                case _PathTypes.Delta:
                    {
                        if (!File.Exists(fromFile))
                        {
                            UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. No exist file  {0}", fromFile));
                            return UpdateServerResult.FALSE;
                        }
                        UpdateServerResult ret = LoopPatchDelta(fromFile, destFile, deltaFile);
                        // Only Error_Cannot_Apply_Delta is downgraded: the relative path goes into
                        // DeltaPhase and the run continues. Other errors, such as the after-delete
                        // failure, stop the loop.
                        if (ret == UpdateServerResult.Error_Cannot_Apply_Delta)
                        {
                            DeltaPhase.m_DeltaErrorList.Add(PathAdd(ds.wsDDir, ds.wsDFile));
                            DeltaPhase.m_isDeltaError = true;
                            ret = UpdateServerResult.TRUE;
                        }
                        if (ret != UpdateServerResult.TRUE)
                            return ret;
                    }
                    break;
                case _PathTypes.New:
                    {
                        UpdateServerResult ret = LoopPatchNew(destFile, deltaFile);
                        if (ret != UpdateServerResult.TRUE)
                            return ret;
                    }
                    break;
                case _PathTypes.Empty:
                    LoopPatchEmpty(destFile);
                    break;

            }

            // This fires for every entry that reaches this point, including Same and unmatched
            // types.
            if (AfterPatchFile != null)
                AfterPatchFile(this, fileName, directoryFullPath);

            return UpdateServerResult.TRUE;
        }

        /// <summary>
        /// The source's attributes (for example read-only) are saved and cleared so the file can be
        /// replaced, then put back when the method leaves.
        /// </summary>
        private UpdateServerResult LoopPatchDelta(string fromFile, string destFile, string deltaFile)
        {
            FileInfo fileInfo = new FileInfo(fromFile);
            FileAttributes fileAttribute = FileAttributes.Normal;
            fileAttribute = fileInfo.Attributes;
            fileInfo.Attributes = FileAttributes.Normal;

            // For in-place updates the patched output goes to a sibling "._dtapatch" file. The
            // original is then deleted and the temp file is renamed to the original name.
            if (fromFile == destFile)
            {
                bool ret;
                string tempFile = destFile + "._dtapatch";

                ret = Patch(fromFile, tempFile, deltaFile, 0x00000001);

                if (ret == false)
                {
                    UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply Error  {0}", fromFile));
                    return UpdateServerResult.Error_Cannot_Apply_Delta;
                }

                try
                {
                    File.Delete(fromFile);
                }
                catch
                {
                    // If the original cannot be deleted, the temp file is removed, an error code
                    // is written to the ErrCode value when the local-machine key exists, and the
                    // saved attributes are restored.
                    UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply After Delete Error  {0}", fromFile));
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch 
                    {
                        UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply After Delete Error  {0}", fromFile));
                    }
                    RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\TalretecUpdate");
                    if (rk != null)
                    {
                        // RegistryKey.ToString returns the key's full name including its hive,
                        // which is what Registry.SetValue expects as its key name.
                        Microsoft.Win32.Registry.SetValue(rk.ToString(), "ErrCode", "Error_Cannot_Apply_Delta_After_Delete", Microsoft.Win32.RegistryValueKind.String);
                        rk.Close();
                    }
                    fileInfo.Attributes = fileAttribute;
                    return UpdateServerResult.Error_Cannot_Apply_Delta_After_Delete;
                }
                // After the rename, the source path holds the patched content.
                File.Move(tempFile, fromFile);
            }
            else if (Patch(fromFile, destFile, deltaFile, 0) == false)
            {
                UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Apply Error  {0}", fromFile));
                fileInfo.Attributes = fileAttribute;
                return UpdateServerResult.Error_Cannot_Apply_Delta;
            }

            // A fresh FileInfo is used because the path may now refer to the renamed file. The
            // saved attributes are applied to whatever is at fromFile.
            fileInfo = new FileInfo(fromFile);
            fileInfo.Attributes = fileAttribute;
            return UpdateServerResult.TRUE;
        }


        /// <summary>
        /// The existing destination is cleared of attributes and deleted first, because File.Move
        /// throws when the target exists. The move takes the file out of the delta directory, so
        /// the entry cannot be replayed from it.
        /// </summary>
        private UpdateServerResult LoopPatchNew(string destFile, string deltaFile)
        {
            FileInfo fileInfo = new FileInfo(destFile);
            if (fileInfo.Exists)
            {
                fileInfo.Attributes = FileAttributes.Normal;
                try
                {
                    fileInfo.Delete();
                }
                catch
                {
                    UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. Old File Delete Error  {0}", destFile));
                    return UpdateServerResult.Error_Cannot_Apply_Copy;
                }
            }

            try
            {
                File.Move(deltaFile, destFile);
            }
            catch
            {
                UpdateLog.WriteLog("Delta Patch", string.Format("Fail Delta mode. New File Move Error  {0}", destFile));
                return UpdateServerResult.Error_Cannot_Apply_Copy;
            }
            return UpdateServerResult.TRUE;
        }


        /// <summary>
        /// The destination is left as a zero-length file. It keeps the old file's attributes if one
        /// existed and is Normal otherwise. Exceptions are not caught here and reach the caller.
        /// </summary>
        private void LoopPatchEmpty(string destFile)
        {
            FileInfo fileInfo = new FileInfo(destFile);
            FileAttributes fileAttribute = FileAttributes.Normal;
            if (fileInfo.Exists)
            {
                fileAttribute = fileInfo.Attributes;
                fileInfo.Attributes = FileAttributes.Normal;
                fileInfo.Delete();
            }
            FileStream fs = File.Create(destFile);
            fs.Close();
            fileInfo = new FileInfo(destFile);
            fileInfo.Attributes = fileAttribute;
        }


        /// <summary>
        /// The call passes the delta first, then the source, then the output. Any exception is
        /// printed to the console and reported as false, so callers see only success or failure.
        /// </summary>
        public bool Patch(string from, string dest, string delta, uint applyOptionFlags)
        {
            bool ret = false;

            try
            {
                ret = PatchApi.ApplyPatchToFileW(delta, from, dest, applyOptionFlags);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }

            return ret;
        }


        /// <summary>
        /// A trailing backslash is added to both paths, so base "C:\app" does not match "C:\app2\x"
        /// but does match "C:\app" itself. Paths that GetFullPath rejects give false.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            try
            {
                string basePath = Path.GetFullPath(baseDirectory).TrimEnd('\\', '/') + "\\";
                string fullPath = Path.GetFullPath(path).TrimEnd('\\', '/') + "\\";
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The two parts are joined with exactly one backslash: "a"+"b" and "a\"+"\b" both give
        /// "a\b", and "a"+"\b" keeps its own separator. If either side is empty, the other is
        /// returned. Only '\' is checked, so a trailing '/' still gets a backslash added.
        /// </summary>
        private string PathAdd(string path1, string path2)
        {
            if (path1.Length == 0)
                return path2;
            if (path2.Length == 0)
                return path1;

            bool cut1 = (path1[path1.Length-1] == '\\');
            bool cut2 = (path2[0] == '\\');

            if (!cut1 && !cut2)
                path1 += @"\";
            else if (cut1)
            {
                if (cut2)
                    path1 = path1.Remove(path1.Length-1);
            }

            return path1 + path2;

        }
    }

    public class MSPatchADll
    {
        


    }


}
