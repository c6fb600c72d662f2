using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Path = SolneNo.Update.UpdateControl.Util.Path;

namespace SolneNo.Update.UpdateControl.Core
{
    // 업데이트가 바꾸는 파일과 레지스트리의 되돌리기 기록. 다운로드 루트의
    // Rollback.tmp(진행 중인 작업)와 Rollback.rec(끝난 작업)에 한 줄씩, 바꾸기 전에 남기므로
    // 도중에 끊긴 업데이트도 재시작 후 기록만으로 되돌릴 수 있다.
    //   File \t 대상 \t 원본 보관 경로 \t Copy|Move|New
    //   Value \t 키 \t 값 이름 \t 종류|Absent \t 데이터
    //   Tree \t 키 \t base64(하위 키와 값 목록) (비어 있으면 없던 키)
    class Rollback
    {
        private static readonly string ABSENT = "Absent";

        private string m_recPath;
        private string m_tmpPath;
        private int m_baseCount;            // 이 인스턴스가 만들어질 때 이미 있던 기록 수
        private HashSet<string> m_targets;  // 기록된 파일 (처음 원본만 보관한다)

        public Rollback()
        {
            string root = Path.AddBackslash(Path.GetDownloadTempPath());
            m_recPath = root + "Rollback.rec";
            m_tmpPath = root + "Rollback.tmp";
            // Records left by an unfinished earlier run count toward m_baseCount, so
            // DoRollback(false) leaves them alone.
            List<string> entries = ReadRecord();
            m_baseCount = entries.Count;
            m_targets = Targets(entries);
        }

        public void Add(string targetPath, string rollbackPath, bool isDelta)
        {
            // Read before anything changes so the entry can tell a new file from a replaced one.
            bool exists = File.Exists(targetPath);
            // Only the first change to a path is recorded, so rollback returns to the state before
            // the whole update.
            if (m_targets.Contains(targetPath))
            {
                // 원본은 이미 보관됨: 바꿀 자리만 비운다.
                if (!isDelta)
                {
                    DeleteFile(targetPath);
                }
                return;
            }

            // Written before the file is touched. New: restore deletes the target. Copy (delta):
            // the target stays as the patch source. Move: the target is removed.
            AddEntry(string.Join("\t", "File", targetPath, rollbackPath, exists ? (isDelta ? "Copy" : "Move") : "New"));
            m_targets.Add(targetPath);
            if (!exists)
            {
                return;
            }

            // 임시 이름으로 복사한 뒤 이름을 바꾸므로, 보관본이 있으면 완전한 원본이다.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(rollbackPath));
            string part = rollbackPath + ".part";
            File.Copy(targetPath, part, true);
            // File.Move fails if the destination exists, so a stale copy is removed first.
            DeleteFile(rollbackPath);
            File.Move(part, rollbackPath);
            if (!isDelta)
            {
                DeleteFile(targetPath);
            }
        }

        /// <summary>
        /// A null key records nothing. A missing value is recorded as Absent, so restore deletes
        /// it.
        /// </summary>
        public void AddRegistryValue(RegistryKey key, string valueName)
        {
            if (key != null)
            {
                AddEntry(string.Join("\t", "Value", key.Name, ValueText(key, valueName)));
            }
        }

        /// <summary>
        /// An empty tree means the subkey did not exist; restore then only deletes it.
        /// </summary>
        public void AddRegistrySubKey(RegistryKey key, string subKey)
        {
            string tree = string.Empty;
            using (RegistryKey child = key.OpenSubKey(subKey))
            {
                if (child != null)
                {
                    StringBuilder text = new StringBuilder();
                    ReadTree(child, string.Empty, text);
                    tree = ToBase64(text.ToString());
                }
            }
            AddEntry(string.Join("\t", "Tree", key.Name + "\\" + subKey, tree));
        }

        // 진행 중이던 작업의 기록을 끝난 작업의 기록으로 옮긴다.
        public void ClearTmpRec()
        {
            // Appends, so the .rec file keeps growing until Clear.
            if (File.Exists(m_tmpPath))
            {
                File.AppendAllText(m_recPath, File.ReadAllText(m_tmpPath));
                File.Delete(m_tmpPath);
            }
        }

        public bool IsRollbackStatus()
        {
            return ReadRecord().Count != 0;
        }

        // all: 기록 전부, 아니면 이 인스턴스가 남긴 기록만 역순으로 되돌린다. 되돌린 기록은 지운다.
        public bool DoRollback(bool all)
        {
            List<string> entries = ReadRecord();
            // Example: m_baseCount 3 with 5 entries restores indexes 4 and 3. Math.Min covers a
            // record that shrank after construction.
            int first = all ? 0 : Math.Min(m_baseCount, entries.Count);
            bool ok = true;
            // Reverse order undoes later changes before earlier ones.
            for (int index = entries.Count - 1; index >= first; index--)
            {
                try
                {
                    Restore(entries[index].Split('\t'));
                    // A failed entry stays in the list and is written back, so a later call can
                    // retry it.
                    entries.RemoveAt(index);
                }
                catch (Exception e)
                {
                    ok = false;
                    UpdateLog.WriteLog(false, string.Format("Rollback fail {0} ({1})", entries[index], e.Message));
                }
            }

            if (entries.Count == 0)
            {
                Clear();
            }
            else
            {
                // Survivors are merged into .rec and .tmp is removed, so nothing is listed twice.
                File.WriteAllLines(m_recPath, entries);
                DeleteFile(m_tmpPath);
            }
            // Everything left now counts as older, so a later DoRollback(false) touches only newer
            // records.
            m_baseCount = entries.Count;
            m_targets = Targets(entries);
            UpdateLog.WriteLog(ok, "Rollback done");
            return ok;
        }

        public void Clear()
        {
            DeleteFile(m_tmpPath);
            DeleteFile(m_recPath);
            m_baseCount = 0;
            m_targets.Clear();
        }

        private void AddEntry(string entry)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(m_tmpPath));
            File.AppendAllText(m_tmpPath, entry + Environment.NewLine);
        }

        private List<string> ReadRecord()
        {
            List<string> entries = new List<string>();
            foreach (string path in new string[] { m_recPath, m_tmpPath })
            {
                if (File.Exists(path))
                {
                    // .rec is read before .tmp, which keeps entries in the order they were
                    // written. Blank lines are dropped.
                    entries.AddRange(Array.FindAll(File.ReadAllLines(path), line => line.Length != 0));
                }
            }
            return entries;
        }

        private static HashSet<string> Targets(List<string> entries)
        {
            // Paths compare case-insensitively, as Windows file names do.
            HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in entries)
            {
                if (entry.StartsWith("File\t", StringComparison.Ordinal))
                {
                    targets.Add(entry.Split('\t')[1]);
                }
            }
            return targets;
        }

        private static void Restore(string[] part)
        {
            switch (part[0])
            {
                case "File":
                    if (part[3] == "New")
                    {
                        DeleteFile(part[1]);
                    }
                    else if (File.Exists(part[2]))  // 보관본이 없으면 대상은 바뀌지 않았다
                    {
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(part[1]));
                        // A read-only target would make File.Copy with overwrite fail.
                        Path.UncheckReadonly(part[1]);
                        File.Copy(part[2], part[1], true);
                    }
                    break;
                case "Value":
                    using (RegistryKey key = CreateKey(part[1]))
                    {
                        WriteValue(key, part[2], part[3], part[4]);
                    }
                    break;
                case "Tree":
                    string subKey;
                    RegistryKey hive = OpenHive(part[1], out subKey);
                    // false means a missing key is not an error. The key is always removed, then
                    // rebuilt from the saved lines.
                    hive.DeleteSubKeyTree(subKey, false);
                    if (part[2].Length != 0)
                    {
                        foreach (string line in FromBase64(part[2]).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] item = line.Split('\t');
                            // K lines only create the key, which keeps empty subkeys. An empty
                            // relative path is the saved key itself.
                            using (RegistryKey key = hive.CreateSubKey(item[1].Length == 0 ? subKey : subKey + "\\" + item[1]))
                            {
                                if (item[0] == "V")
                                {
                                    WriteValue(key, item[2], item[3], item[4]);
                                }
                            }
                        }
                    }
                    break;
                default:
                    throw new InvalidDataException("Unknown rollback entry");
            }
        }

        // 하위 키는 "K \t 상대 경로", 값은 "V \t 상대 경로 \t 이름 \t 종류 \t 데이터" 한 줄씩
        private static void ReadTree(RegistryKey key, string relPath, StringBuilder text)
        {
            text.Append("K\t").Append(relPath).Append('\n');
            foreach (string name in key.GetValueNames())
            {
                text.Append("V\t").Append(relPath).Append('\t').Append(ValueText(key, name)).Append('\n');
            }
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(name))
                {
                    ReadTree(child, relPath.Length == 0 ? name : relPath + "\\" + name, text);
                }
            }
        }

        private static string ValueText(RegistryKey key, string name)
        {
            // Keeps %VAR% unexpanded so an ExpandString value is restored as stored.
            object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value == null)
            {
                return string.Join("\t", name, ABSENT, string.Empty);
            }

            RegistryValueKind kind = key.GetValueKind(name);
            string data;
            switch (kind)
            {
                case RegistryValueKind.DWord:
                case RegistryValueKind.QWord:
                    data = value.ToString();
                    break;
                case RegistryValueKind.MultiString:
                    // Base64 keeps tabs and newlines in the data from breaking the line format.
                    // Example: ["a","b"] is stored as base64 of "a\0b".
                    data = ToBase64(string.Join("\0", (string[])value));
                    break;
                case RegistryValueKind.Binary:
                    data = Convert.ToBase64String((byte[])value);
                    break;
                default:
                    // Kinds not handled above are saved as String.
                    kind = kind == RegistryValueKind.ExpandString ? kind : RegistryValueKind.String;
                    data = ToBase64(value.ToString());
                    break;
            }
            return string.Join("\t", name, kind, data);
        }

        private static void WriteValue(RegistryKey key, string name, string kindText, string data)
        {
            if (kindText == ABSENT)
            {
                key.DeleteValue(name, false);
                return;
            }

            // Parses the kind name that ValueText wrote.
            RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), kindText);
            object value;
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    value = int.Parse(data);
                    break;
                case RegistryValueKind.QWord:
                    value = long.Parse(data);
                    break;
                case RegistryValueKind.MultiString:
                    // An empty array is stored as "". Without this check, splitting "" would give
                    // one empty string instead of none.
                    value = data.Length == 0 ? new string[0] : FromBase64(data).Split('\0');
                    break;
                case RegistryValueKind.Binary:
                    value = Convert.FromBase64String(data);
                    break;
                default:
                    value = FromBase64(data);
                    break;
            }
            key.SetValue(name, value, kind);
        }

        private static RegistryKey CreateKey(string name)
        {
            string subKey;
            return OpenHive(name, out subKey).CreateSubKey(subKey);
        }

        // "HKEY_LOCAL_MACHINE\SOFTWARE\..." → 하이브와 그 아래 경로
        private static RegistryKey OpenHive(string name, out string subKey)
        {
            // Example: "HKEY_LOCAL_MACHINE\SOFTWARE\X" gives LocalMachine with subKey
            // "SOFTWARE\X". A name without a backslash makes Remove throw.
            int index = name.IndexOf('\\');
            subKey = name.Substring(index + 1);
            switch (name.Remove(index))
            {
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKEY_USERS":
                    return Registry.Users;
                case "HKEY_CURRENT_CONFIG":
                    return Registry.CurrentConfig;
            }
            throw new InvalidDataException("Unknown registry hive " + name);
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                // File.Delete throws on a read-only file.
                Path.UncheckReadonly(path);
                File.Delete(path);
            }
        }

        private static string ToBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static string FromBase64(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data));
        }
    }
}
