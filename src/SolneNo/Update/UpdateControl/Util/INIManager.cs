/*
 * Looks up values in section and key text files by scanning the whole file on every call, with
 * nothing cached, so each lookup rereads the file from disk.
 */
using System;
using System.IO;

namespace SolneNo.Update.UpdateControl.Util
{
    /// <summary>
    /// [section] key=value 형식의 설정 파일을 읽습니다. 섹션과 키는 문자열 또는 _IniMain 열거값(이름)입니다.
    /// </summary>
    static class INIManager
    {
        public static string GetString(object section, object key, string defaultValue, string iniPath)
        {
            if (!File.Exists(iniPath))
            {
                return defaultValue;
            }

            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(iniPath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int index = line.IndexOf('=');
                // index > 0 requires a non-empty key before the equals sign; section and key match
                // ignoring case, lines before any section never match, and the first match wins.
                if (index > 0 && string.Equals(currentSection, section.ToString(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, index).Trim(), key.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(index + 1).Trim();
                }
            }
            return defaultValue;
        }

        public static int GetInt(object section, object key, int defaultValue, string iniPath)
        {
            int value;
            // A missing value or non-numeric text such as "12a" yields defaultValue.
            if (int.TryParse(GetString(section, key, string.Empty, iniPath), out value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}
