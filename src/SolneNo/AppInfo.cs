/*
 * Holds one app's product name, version strings, update URL and download index as plain settable
 * properties with no checks.
 */
namespace SolneNo
{
    public class AppInfo
    {
        /// <summary>
        /// Only this field starts as an empty string; the others stay null until set.
        /// </summary>
        string m_product = "";
        string m_currentVersion;
        string m_updateVersion;
        string m_updateUrl;
        string m_Index;

        public string Product { get { return m_product; } set { m_product = value; } }
        public string UpdateURL { get { return m_updateUrl; } set { m_updateUrl = value; } }
        public string UpdateVersion { get { return m_updateVersion; } set { m_updateVersion = value; } }
        public string CurrentVersion { get { return m_currentVersion; } set { m_currentVersion = value; } }
        public string DownloadIndex { get { return m_Index; } set { m_Index = value; } }

        
    }
}
