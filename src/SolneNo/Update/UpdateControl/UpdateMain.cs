using System;
using System.Collections;

namespace SolneNo.Update.UpdateControl
{
    public class UpdateMain
    {
        public static bool m_IsForceUpdate = false;
        public static bool m_IsChecker = false;
        public static string m_SelfUpdateUri = string.Empty;
        public static string m_SelfUpdateProject = string.Empty;
        public static string m_SelfUpdateDelta = string.Empty;
        public static string m_UtilsProject = string.Empty;
        public static string m_UtilsDelta = string.Empty;

        public bool IsAdmin() { throw new NotImplementedException(); }
        public UpdateServerResult Protocol_Init() { throw new NotImplementedException(); }
        public void GetADUri() { throw new NotImplementedException(); }
        public IUpdateInfo GetInformation() { throw new NotImplementedException(); }
        public bool IsAbnormalStopped() { throw new NotImplementedException(); }
        public bool IsRollbackStatus() { throw new NotImplementedException(); }
        public bool IsAbortUpdate() { throw new NotImplementedException(); }
        public bool IsDownload_Background() { throw new NotImplementedException(); }
        public void SetAlwaysRollbackMode(bool always) { throw new NotImplementedException(); }
        public UpdateServerResult IsOccurUpdate() { throw new NotImplementedException(); }
        public ArrayList GetOldProdcutList() { throw new NotImplementedException(); }
        public UpdateServerResult Research() { throw new NotImplementedException(); }
        public ArrayList GetUpdateList() { throw new NotImplementedException(); }
        public void UpdateListInfo(string updateFile, string productVersion, ref string productName, ref string createCabPath, ref string curVersion) { throw new NotImplementedException(); }
        public void UpdateListInfo(string updateFile, string productVersion, string createCabPath, ref ArrayList featureList) { throw new NotImplementedException(); }
        public UpdateServerResult IsResumeDoUpdate() { throw new NotImplementedException(); }
        public UpdateServerResult RunUpdate() { throw new NotImplementedException(); }
        public void SelfUpdate(bool onlySelfUpdate) { throw new NotImplementedException(); }
        public UpdateServerResult DoRollback() { throw new NotImplementedException(); }
        public void ProcessStart() { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }
    }
}
