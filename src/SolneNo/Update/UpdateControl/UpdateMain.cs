/*
 * Connects the update page to the update engine: Protocol_Init opens the server protocol,
 * IsOccurUpdate and Research query it, RunUpdate and SelfUpdate apply packages, DoRollback reverts
 * them, and ProcessStart restarts background programs afterwards. The research engine and rollback
 * object are created on first use and reused. The protocol, package list, outdated product list
 * and downloaded config path are instance state shared between calls, so Research, or
 * IsResumeDoUpdate which calls it, must fill m_packageList before CheckDisk, RunUpdate or a resume
 * can act on it. Persistent run state is read from and written to UpdateLog. Clear resets this
 * state between checks.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Xml;
using SolneNo.Update.UpdateControl.Core;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Protocol.TCP;
using SolneNo.Update.UpdateControl.Util;
using Path = SolneNo.Update.UpdateControl.Util.Path;

namespace SolneNo.Update.UpdateControl
{
    /// <summary>
    /// 업데이트 페이지와 업데이트 엔진(CoreResearch, CoreRunUpdate, Rollback ...)을 잇습니다.
    /// </summary>
    public class UpdateMain
    {
        public static bool m_IsForceUpdate = false;
        public static bool m_IsChecker = false;
        public static string m_SelfUpdateUri = string.Empty;
        public static string m_SelfUpdateProject = string.Empty;
        public static string m_SelfUpdateDelta = string.Empty;
        public static string m_UtilsProject = string.Empty;
        public static string m_UtilsDelta = string.Empty;

        // CoreRunUpdate.ProcessCatch 가 업데이트 전에 종료시키는 상주 프로그램 (업데이트 후 다시 실행)
        private static readonly string[] RESIDENT_PROGRAMS = { "hncupdateservice.exe", "hncupdatetray.exe", "cloudclipboard.exe", "hnetcom.agent.exe", "smartinput.exe" };

        private ProtocolBase m_protocol;
        private CoreResearch m_research;
        private Rollback m_rollback;
        /// <summary>
        /// Filled by GetADUri through the research engine.
        /// </summary>
        private UpdateInfo m_information = new UpdateInfo();
        /// <summary>
        /// Holds UpdateItem entries; filled by Research and trimmed by IsResumeDoUpdate.
        /// </summary>
        private ArrayList m_packageList = new ArrayList();
        /// <summary>
        /// Filled by IsOccurUpdate and exposed through GetOldProdcutList.
        /// </summary>
        private ArrayList m_oldProductList = new ArrayList();
        private string m_updateXmlPath = string.Empty;
        /// <summary>
        /// One-shot: DoRollback resets it to false after a successful rollback.
        /// </summary>
        private bool m_alwaysRollback = false;

        /// <summary>
        /// RunUpdate and SelfUpdate pass this to CoreRunUpdate.RunUpdate.
        /// </summary>
        public bool IsAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public UpdateServerResult Protocol_Init()
        {
            // A new protocol object is created on every call and replaces the previous one.
            m_protocol = new ProtocolTCP();
            UpdateServerResult result = m_protocol.Initialize();
            if (result == UpdateServerResult.OK)
            {
                // Connects only when initialization succeeded; TCPService.Close is then called
                // whatever the connect result.
                result = m_protocol.ConnectProtocol();
                TCPService.Close();
            }
            UpdateLog.WriteLog("Protocol initialize", result);
            return result;
        }

        public void GetADUri()
        {
            GetResearch().GetUpdateInfo(ref m_information);
        }

        public IUpdateInfo GetInformation()
        {
            return m_information;
        }

        /// <summary>
        /// 업데이트 진행 표시 파일이 남아 있고, 이어서 할 기록(중지, 백그라운드 다운로드)도 없는 경우
        /// </summary>
        public bool IsAbnormalStopped()
        {
            // True only when the progress file is left over and UpdateLog holds neither an abort
            // nor a background download, so no resume applies.
            string checkFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Constants.UpdateCheckFilePath;
            return File.Exists(checkFile) && !IsAbortUpdate() && !IsDownload_Background();
        }

        public bool IsRollbackStatus()
        {
            return GetRollback().IsRollbackStatus();
        }

        public bool IsAbortUpdate()
        {
            return UpdateLog.IsAbort();
        }

        /// <summary>
        /// 다운로드 단계에서 멈춘 기록 (관리자가 아니면 RunUpdate 가 다운로드만 하고 OK_Download 를 돌려준다)
        /// </summary>
        public bool IsDownload_Background()
        {
            // A stored Download action without an abort means a run stopped after downloading.
            return UpdateLog.GetAction() == UpdateLog.LogAction.Download && !UpdateLog.IsAbort();
        }

        public void SetAlwaysRollbackMode(bool always)
        {
            m_alwaysRollback = always;
        }

        public UpdateServerResult IsOccurUpdate()
        {
            m_oldProductList.Clear();
            ArrayList installed = GetResearch().GetInstalledInfo();
            int delayTime = 0;
            bool latestAll = true;

            // Both OK and OK_Delay count as success; any other result is returned unchanged.
            // Example: OK_Delay with latestAll false becomes OK, and with latestAll true becomes
            // Success_No_Update.
            UpdateServerResult result = GetResearch().IsLatestAll(m_protocol, installed, ref delayTime, ref latestAll, ref m_oldProductList);
            UpdateLog.WriteLog("Is latest all", result);
            if (result != UpdateServerResult.OK && result != UpdateServerResult.OK_Delay)
            {
                return result;
            }
            return latestAll ? UpdateServerResult.Success_No_Update : UpdateServerResult.OK;
        }

        public ArrayList GetOldProdcutList()
        {
            return m_oldProductList;
        }

        public UpdateServerResult Research()
        {
            // Cleared first so repeated calls do not accumulate packages.
            m_packageList.Clear();
            UpdateServerResult result = GetResearch().GetUpdateList(m_protocol, ref m_packageList, ref m_updateXmlPath);
            UpdateLog.WriteLog("Research", result);
            return result;
        }

        public ArrayList GetUpdateList()
        {
            return m_packageList;
        }

        /// <summary>
        /// 받아 둔 패키지 설정 파일에서 패키지 이름, 가져올 버전("project;delta"), 제품을 받은 폴더를 읽는다.
        /// </summary>
        public void UpdateListInfo(string updateFile, string productVersion, ref string productName, ref string createCabPath, ref string curVersion)
        {
            XmlManager.addXml(updateFile, productVersion);
            string package = XmlManager.getAttribute("Main/VersionInfo", "Package", updateFile);
            string project = XmlManager.getAttribute("Main/VersionInfo", "Project", updateFile);
            // Example: project "P" and delta "3" give "P;3".
            curVersion = project + ";" + XmlManager.getAttribute("Main/VersionInfo", "Delta", updateFile);

            productName = package;
            UpdateItem installed = new UpdateItem();
            // The installed product's name replaces the package name only when the package is
            // non-empty, Initialize succeeds and the name is non-empty.
            if (package != string.Empty && installed.Initialize(package) && installed.GetName() != string.Empty)
            {
                productName = installed.GetName();
            }

            // CoreCommon.CreateFilter 와 CoreRunUpdate 가 만드는 경로: <다운로드 루트>\<패키지>\<프로젝트>
            createCabPath = project == string.Empty ? string.Empty : Path.GetDownloadTempPath().AddBackslash() + package + "\\" + project;
        }

        /// <summary>
        /// 받아 둔 제품 설정이 있는 제품을 "이름;새 버전;업데이트 정보" 로 돌려준다.
        /// </summary>
        public void UpdateListInfo(string updateFile, string productVersion, string createCabPath, ref ArrayList featureList)
        {
            XmlManager.addXml(updateFile, productVersion);
            XmlNode products = XmlManager.getNode("Main/Product", updateFile);
            int delta;
            // Adds nothing when the Product node is missing or Delta is not an integer.
            if (products == null || !int.TryParse(XmlManager.getAttribute("Main/VersionInfo", "Delta", updateFile), out delta))
            {
                return;
            }

            // 단계(Main, Delta1 ...) 중 하나에 제품 설정(<단계>\<제품>.cab)을 받아 둔 제품
            foreach (XmlNode product in products.ChildNodes)
            {
                // Example: delta 2 checks Main, Delta1, then Delta2; the first phase that has the
                // product's .cab adds the product once and the break skips the rest.
                for (int index = 0; index <= delta; index++)
                {
                    string phase = index == 0 ? _IniPackage.Section.Main.ToString() : _IniPackage.Key.Delta.ToString() + index;
                    if (File.Exists(createCabPath.AddBackslash() + phase + "\\" + product.Name + ".cab"))
                    {
                        featureList.Add(product.Name + ";" + XmlManager.getAttribute(product, "NewVersion") + ";" + XmlManager.getAttribute(product, "UpdateInfo"));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 중지되었거나 백그라운드로 받아 둔 업데이트를 이어서 할 수 있는지 준비한다.
        /// </summary>
        public UpdateServerResult IsResumeDoUpdate()
        {
            UpdateServerResult result = Research();
            // The state is cleared here, and the following check then returns Success_No_Update.
            if (result == UpdateServerResult.Success_No_Update)
            {
                // 이어서 할 업데이트가 없다: 남은 실행 기록을 지운다.
                UpdateLog.SetAction(UpdateLog.LogAction.Done);
            }
            if (result != UpdateServerResult.OK && result != UpdateServerResult.OK_Delay)
            {
                return result;
            }

            // 이전에 저장한 업데이트 대상만 이어서 한다.
            for (int i = m_packageList.Count - 1; i >= 0; i--)
            {
                UpdateItem item = (UpdateItem)m_packageList[i];
                // A package without a filter stops the whole resume, not only that package.
                if (item.GetFilter() == null)
                {
                    UpdateLog.WriteLog(false, "Cannot create engine " + item.GetProduct(), UpdateServerResult.Error_Cannot_Create_Update_Engnie);
                    return UpdateServerResult.Error_Cannot_Create_Update_Engnie;
                }
                // Packages missing from the product list saved by WriteUpdateProductList are
                // dropped from this run.
                if (!UpdateLog.IsUpateProductList(item.GetProduct()))
                {
                    m_packageList.RemoveAt(i);
                }
            }

            result = CheckDisk();
            if (result != UpdateServerResult.OK)
            {
                return result;
            }
            return CheckRunningTarget(m_packageList);
        }

        public UpdateServerResult RunUpdate()
        {
            // Disk space is checked before any work starts.
            UpdateServerResult result = CheckDisk();
            if (result != UpdateServerResult.OK)
            {
                return result;
            }

            CoreRunUpdate core = new CoreRunUpdate(GetRollback());
            result = core.RunUpdate(m_protocol, m_packageList, IsAdmin());
            UpdateLog.WriteLog("Run update", result);
            if (result == UpdateServerResult.OK)
            {
                // The ID joins the unique ID and IP with a semicolon; one status report is sent
                // per package.
                string uniqueID = SystemInfo.GetUniqueID() + ";" + SystemInfo.GetIP();
                foreach (UpdateItem item in m_packageList)
                {
                    m_protocol.ReportUpdateStatus(uniqueID, item.GetInstallVersion(), item.GetUpdateVersion(), true, 10);
                }
                // Rollback data is cleared only on OK; any other result, such as a download-only
                // run, keeps it.
                GetRollback().Clear();
            }
            return result;
        }

        /// <summary>
        /// Research 가 남긴 자가 업데이트 패키지를 적용한다. DeltaPhase 가 새 업데이트 프로그램을 실행하고, 페이지는 종료한다.
        /// </summary>
        public void SelfUpdate(bool onlySelfUpdate)
        {
            // The flag changes only this log text; the engine call is the same either way.
            UpdateLog.WriteLog("SelfUpdate", onlySelfUpdate ? "Only self update" : "Self update before the others");
            // Unlike RunUpdate, this skips the disk check, the status report and rollback
            // clearing, and the result is only logged.
            UpdateServerResult result = new CoreRunUpdate(GetRollback()).RunUpdate(m_protocol, m_packageList, IsAdmin());
            UpdateLog.WriteLog("SelfUpdate " + m_SelfUpdateUri, result);
        }

        public UpdateServerResult DoRollback()
        {
            // Checks the researched packages when there are any, otherwise all installed products.
            UpdateServerResult result = CheckRunningTarget(m_packageList.Count != 0 ? m_packageList : GetResearch().GetInstalledInfo());
            if (result != UpdateServerResult.OK)
            {
                return result;
            }

            if (!GetRollback().DoRollback(m_alwaysRollback))
            {
                UpdateLog.WriteLog("Rollback", UpdateServerResult.Error_No_Exit_Update_Target);
                return UpdateServerResult.Error_No_Exit_Update_Target;
            }

            m_alwaysRollback = false;
            // A successful rollback ends the run and deletes the state file.
            UpdateLog.SetAction(UpdateLog.LogAction.Done);
            UpdateLog.WriteLog("Rollback", UpdateServerResult.OK);
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// 업데이트 전에 종료시킨 상주 프로그램을 설치된 곳에서 다시 실행한다.
        /// </summary>
        public void ProcessStart()
        {
            foreach (UpdateItem item in GetResearch().GetInstalledInfo())
            {
                string root = item.GetPath();
                if (root == string.Empty || !Directory.Exists(root))
                {
                    continue;
                }
                foreach (string name in RESIDENT_PROGRAMS)
                {
                    // Searches each installed folder recursively and starts every matching file
                    // whose process name is not already running.
                    foreach (string file in Directory.GetFiles(root, name, SearchOption.AllDirectories))
                    {
                        // GetProcessesByName takes the name without extension, so any running
                        // process with that name counts.
                        if (Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(file)).Length == 0)
                        {
                            UpdateLog.WriteLog("Process start", file);
                            Process.Start(file);
                        }
                    }
                }
            }
        }

        public void Clear()
        {
            m_packageList.Clear();
            m_oldProductList.Clear();
            m_updateXmlPath = string.Empty;
            // Research is dropped so the next GetResearch creates a fresh engine; the rollback
            // object is kept.
            m_research = null;
            if (m_protocol != null)
            {
                // 다음 검사는 메인 CDN 에서 hupdate.cab 을 받는다 (단계 폴더 없이).
                m_protocol.SetSubDirectory(string.Empty);
            }
            // Resets progress and the interrupter and drops cached XML, so a later check starts
            // clean.
            EventManager.SetMaxProgress(0);
            Interrupter.SetContinue();
            Interrupter.Continue();
            XmlManager.clearXml();
        }

        private CoreResearch GetResearch()
        {
            if (m_research == null)
            {
                m_research = new CoreResearch();
            }
            // Set on every call so a protocol replaced by Protocol_Init reaches an existing
            // research engine.
            m_research.SetProtocol(m_protocol);
            return m_research;
        }

        private Rollback GetRollback()
        {
            if (m_rollback == null)
            {
                m_rollback = new Rollback();
            }
            return m_rollback;
        }

        private UpdateServerResult CheckDisk()
        {
            // Collects product items from every package filter and checks them together; packages
            // without a filter add nothing.
            CheckDiskSpace disk = new CheckDiskSpace();
            foreach (UpdateItem item in m_packageList)
            {
                if (item.GetFilter() != null)
                {
                    foreach (object productItem in item.GetFilter().GetProductList())
                    {
                        disk.AddTarget(productItem);
                    }
                }
            }
            if (!disk.IsOK())
            {
                UpdateLog.WriteLog("Check disk space", UpdateServerResult.Error_Not_Enough_Diskspace);
                return UpdateServerResult.Error_Not_Enough_Diskspace;
            }
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// 업데이트 대상 폴더의 프로그램이 실행 중인지 확인한다 (상주 프로그램과 이 프로그램은 제외).
        /// </summary>
        private UpdateServerResult CheckRunningTarget(ArrayList packages)
        {
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                string file;
                try
                {
                    // Reading MainModule can throw for processes this one cannot open; those are
                    // skipped.
                    file = process.MainModule.FileName;
                }
                catch (Exception)
                {
                    continue;
                }

                // Lower-cased because the resident program names are compared case-sensitively.
                string name = System.IO.Path.GetFileName(file).ToLower();
                if (process.Id == self || Array.IndexOf(RESIDENT_PROGRAMS, name) >= 0)
                {
                    continue;
                }
                foreach (UpdateItem item in packages)
                {
                    string root = item.GetPath();
                    // The first process found under a package path ends the scan; one executable
                    // name gets its own result code.
                    if (root != string.Empty && root.IsIncludedPath(file))
                    {
                        UpdateLog.WriteLog(false, "No exit " + file, UpdateServerResult.Error_No_Exit_Update_Target);
                        return name == "iexplore.exe" ? UpdateServerResult.Error_Excute_IExplore : UpdateServerResult.Error_No_Exit_Update_Target;
                    }
                }
            }
            return UpdateServerResult.OK;
        }
    }
}
