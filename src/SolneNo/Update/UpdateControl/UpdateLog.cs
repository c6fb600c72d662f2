/*
 * Records update activity in two files under the download root: a timestamped text log that every
 * WriteLog overload appends to, and a state file that describes the current run so an interrupted
 * or background update can be resumed after a restart. All state lives in static fields behind one
 * lock. Each public member first calls Load, which rereads the state file only when the download
 * root differs from the one loaded last, so memory acts as a cache for that root. A run starts
 * with SetAction, records progress with WriteLogResumePoint, captures targets with
 * SetUpateProductList followed by WriteUpdateProductList, and ends with SetAction(Done), which
 * deletes the state file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Path = SolneNo.Update.UpdateControl.Util.Path;

namespace SolneNo.Update.UpdateControl
{
    // 다운로드 루트에 업데이트 로그(UpdateLog.log)와 실행 기록(UpdateLog.state)을 남긴다.
    // 실행 기록: 단계, 사용자 중지 여부, 대상 제품 목록, 끝난 단계(resume point). 재시작 후 이어받기에 쓴다.
    static class UpdateLog
    {
        /// <summary>
        /// Done means no run is in progress; Reset falls back to it, and SetAction(Done) deletes
        /// the state file instead of storing it.
        /// </summary>
        public enum LogAction { Download, Apply, Finalize, Done }

        private static readonly string LOG_FileName = "UpdateLog.log";
        private static readonly string STATE_FileName = "UpdateLog.state";
        /// <summary>
        /// Exact message text that WriteLog(string, string) treats as an abort signal; any other
        /// message only reaches the text log.
        /// </summary>
        private static readonly string ABORT_Message = "[Abort]";
        /// <summary>
        /// Prefixes of resume-point messages that belong to the download stage;
        /// _WriteLastUpdateLogToDownload keeps points up to the last one starting with any of them.
        /// </summary>
        private static readonly string[] DOWNLOAD_Points = { "Download directory ", "Update config file ", "Download update file " };

        /// <summary>
        /// Shared by every member, including Write, so log appends and state changes from different
        /// threads do not interleave.
        /// </summary>
        private static readonly object m_lock = new object();
        /// <summary>
        /// Null until the first Load; while it is null, Write asks for the download root itself.
        /// </summary>
        private static string m_loadedFrom;     // 실행 기록을 읽어 온 다운로드 루트
        private static LogAction m_action = LogAction.Done;
        private static bool m_abort = false;
        private static List<string> m_points = new List<string>();
        /// <summary>
        /// Example: saved points A, B, C; the resumed run reports A then B, so the cursor is 2 and
        /// IsProgressOK stays false until C is reported again.
        /// </summary>
        private static int m_cursor = 0;        // 이어받는 실행이 다시 지나간 기록 수
        private static HashSet<string> m_products = new HashSet<string>();
        /// <summary>
        /// Targets collected during research; they become m_products and reach the state file only
        /// in WriteUpdateProductList.
        /// </summary>
        private static HashSet<string> m_pendingProducts = new HashSet<string>();

        public static void WriteLog(bool success, string message)
        {
            Write(string.Format("[{0}] {1}", success ? "OK" : "FAIL", message));
        }

        public static void WriteLog(bool success, string message, UpdateServerResult result)
        {
            Write(string.Format("[{0}] {1} ({2})", success ? "OK" : "FAIL", message, result));
        }

        public static void WriteLog(string message, string value)
        {
            // Every message reaches the text log first; only the abort marker also changes the run
            // state.
            Write(message + " : " + value);
            if (message == ABORT_Message)
            {
                lock (m_lock)
                {
                    Load();
                    // 진행 중인 실행(SetAction)이 있을 때만 기록한다: 검사 중의 중지는 실행이 아니다.
                    if (m_action != LogAction.Done)
                    {
                        m_abort = true;
                        Append("Abort");
                    }
                }
            }
        }

        public static void WriteLog(string message, int value)
        {
            Write(message + " : " + value);
        }

        public static void WriteLog(string message, UpdateServerResult result)
        {
            Write(message + " : " + result);
        }

        public static void WriteLogResumePoint(bool success, string message, UpdateServerResult result)
        {
            // While a resumed run reports the same messages in the same order as the saved points,
            // only the cursor advances and the state file is left unchanged.
            WriteLog(success, message, result);
            lock (m_lock)
            {
                Load();
                if (m_cursor < m_points.Count && m_points[m_cursor] == message)
                {
                    m_cursor++;
                    return;
                }

                // 기록과 다른 단계: 뒤의 기록은 버리고 여기서부터 새로 기록한다.
                bool cut = m_cursor < m_points.Count;
                m_points.RemoveRange(m_cursor, m_points.Count - m_cursor);
                m_points.Add(message);
                m_cursor = m_points.Count;
                if (cut)
                {
                    Save();
                }
                else
                {
                    Append("Point\t" + message);
                }
            }
        }

        public static void SetAction(LogAction action)
        {
            // Logged before the lock is taken, because Write takes the same lock.
            WriteLog("Action", action.ToString());
            lock (m_lock)
            {
                Load();
                if (action == LogAction.Done)
                {
                    // 업데이트가 끝났다(또는 되돌렸다): 실행 기록을 지운다.
                    Reset();
                    // A failed delete is ignored; memory has already been reset.
                    try
                    {
                        File.Delete(StateFile());
                    }
                    catch (Exception)
                    {
                    }
                    return;
                }
                // Appended rather than saved, so the file can hold several Action lines; Load
                // keeps the last one it reads.
                m_action = action;
                Append("Action\t" + action);
            }
        }

        public static LogAction GetAction()
        {
            lock (m_lock)
            {
                Load();
                return m_action;
            }
        }

        public static bool IsProgressOK()
        {
            lock (m_lock)
            {
                Load();
                // Also true when there are no saved points, since 0 >= 0.
                return m_cursor >= m_points.Count;
            }
        }

        public static bool IsAbort()
        {
            lock (m_lock)
            {
                Load();
                return m_abort;
            }
        }

        public static void SetUpateProductList(string package, string product)
        {
            lock (m_lock)
            {
                Load();
                // Entries are stored as package and product joined by a tab; a duplicate pair is
                // kept once.
                m_pendingProducts.Add(package + "\t" + product);
            }
        }

        public static void WriteUpdateProductList()
        {
            lock (m_lock)
            {
                Load();
                // The pending set replaces the committed list entirely, and Save rewrites the file
                // with only those products.
                m_products = m_pendingProducts;
                m_pendingProducts = new HashSet<string>();
                Save();
            }
        }

        public static bool IsUpateProductList(string package)
        {
            lock (m_lock)
            {
                Load();
                foreach (string item in m_products)
                {
                    // The tab is part of the prefix so that package "AB" does not match an entry
                    // for package "ABC".
                    if (item.StartsWith(package + "\t", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public static bool IsUpateProductList(string package, string product)
        {
            lock (m_lock)
            {
                Load();
                return m_products.Contains(package + "\t" + product);
            }
        }

        // 백그라운드 다운로드로 끝난 실행을 다운로드 단계로 되돌린다: 받은 파일의 기록만 남긴다.
        public static void _WriteLastUpdateLogToDownload()
        {
            lock (m_lock)
            {
                Load();
                // FindLastIndex returns -1 when no point matches, so keep becomes 0 and every
                // point is removed. Example: "Download directory x", "Update config file y",
                // "Apply z" gives keep 2, so only "Apply z" is dropped.
                int keep = m_points.FindLastIndex(point => Array.Exists(DOWNLOAD_Points, prefix => point.StartsWith(prefix, StringComparison.Ordinal))) + 1;
                m_points.RemoveRange(keep, m_points.Count - keep);
                m_action = LogAction.Download;
                m_abort = false;
                // Cursor 0 makes the next run replay the kept points from the start; abort is
                // cleared and the file is rewritten.
                m_cursor = 0;
                Save();
            }
        }

        private static void Write(string line)
        {
            lock (m_lock)
            {
                try
                {
                    // 실행 기록을 읽은 다운로드 루트에 쓴다 (줄마다 레지스트리를 열지 않는다).
                    string root = m_loadedFrom != null ? m_loadedFrom : Path.GetDownloadTempPath();
                    Directory.CreateDirectory(root);
                    // Each line starts with the local time; any failure is swallowed so logging
                    // never throws to the caller.
                    File.AppendAllText(Path.AddBackslash(root) + LOG_FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }

        private static string StateFile()
        {
            // Depends on m_loadedFrom, so it is called only after Load has set it.
            return Path.AddBackslash(m_loadedFrom) + STATE_FileName;
        }

        /// <summary>
        /// Clears memory only; it touches neither m_loadedFrom nor any file.
        /// </summary>
        private static void Reset()
        {
            m_action = LogAction.Done;
            m_abort = false;
            m_points.Clear();
            m_cursor = 0;
            m_products.Clear();
            m_pendingProducts.Clear();
        }

        // 프로세스 시작 후 처음 쓸 때(다운로드 루트가 바뀌었을 때도) 실행 기록을 읽는다.
        private static void Load()
        {
            string root = Path.GetDownloadTempPath();
            // Same root as last time means memory is current; a different root discards the
            // earlier state without saving it.
            if (root == m_loadedFrom)
            {
                return;
            }

            // Set before reading, so a missing or unreadable file still counts as loaded and is
            // not retried on every call.
            m_loadedFrom = root;
            Reset();
            try
            {
                if (!File.Exists(StateFile()))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(StateFile()))
                {
                    // Lines are kind, tab, value; a line without a tab such as "Abort" has an
                    // empty value, and unknown kinds are ignored.
                    int index = line.IndexOf('\t');
                    string kind = index < 0 ? line : line.Remove(index);
                    string value = index < 0 ? string.Empty : line.Substring(index + 1);
                    switch (kind)
                    {
                        case "Action":
                            // An unknown action name makes Enum.Parse throw; the catch stops
                            // reading, keeping the lines read so far.
                            m_action = (LogAction)Enum.Parse(typeof(LogAction), value);
                            break;
                        case "Abort":
                            m_abort = true;
                            break;
                        case "Product":
                            m_products.Add(value);
                            break;
                        case "Point":
                            m_points.Add(value);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Save()
        {
            List<string> lines = new List<string>();
            // Points are written last and in order, because resuming compares them position by
            // position.
            lines.Add("Action\t" + m_action);
            if (m_abort)
            {
                lines.Add("Abort");
            }
            foreach (string product in m_products)
            {
                lines.Add("Product\t" + product);
            }
            foreach (string point in m_points)
            {
                lines.Add("Point\t" + point);
            }
            try
            {
                Directory.CreateDirectory(m_loadedFrom);
                File.WriteAllLines(StateFile(), lines);
            }
            catch (Exception)
            {
            }
        }

        private static void Append(string line)
        {
            try
            {
                // Creates the directory first so the first line of a run can be written into a
                // fresh download root.
                Directory.CreateDirectory(m_loadedFrom);
                File.AppendAllText(StateFile(), line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
