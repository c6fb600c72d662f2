/*
 * Runs one update through download, apply and finalize stages for a list of UpdateItem packages,
 * reporting to the protocol, UpdateLog and EventManager. RunUpdate first settles which products
 * are targeted: it reads them fresh from each filter, or restores them from the log when UpdateLog
 * does not report progress OK without an abort. It then downloads each package into DeltaPhase
 * objects kept in m_processPhase. The apply and finalize stages replay those phases in that same
 * order, and their counts set the progress maximum for each stage. Before downloading, and again
 * before each phase is applied, ProcessCatch scans running processes and holds the run while any
 * executable lives under an update target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using SolneNo.Update.UpdateControl.Filter;
using SolneNo.Update.UpdateControl.Filter.Delta;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Util;
using System.Diagnostics;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Core
{
    // CoreUpdate.cs에서 RunUpdate, ProcessCatch 관련 함수 모음
    class CoreRunUpdate : CoreCommon
    {
        /// <summary>
        /// Holds the caller's list itself, not a copy, so the removals made by RecoveryUpdateTarget
        /// change the caller's list too.
        /// </summary>
        private ArrayList m_packageList;
        /// <summary>
        /// Collects the DeltaPhase objects created during download: main phases first, then delta
        /// phases in ascending delta index. Apply, finalize and the progress counts all walk it in
        /// this order, matching each phase to an item by package.
        /// </summary>
        private ArrayList m_processPhase = new ArrayList();
        /// <summary>
        /// Set by RunUpdate and shared by the download helpers; RunUpdateDownload switches its CDN
        /// and key to each item in turn.
        /// </summary>
        private ProtocolBase m_protocol;

        /// <summary>
        /// Receives every registry value this class overwrites on success, always before SetValue
        /// runs, plus the object passed to DeltaPhase.Apply and
        /// DeltaProductList.WriteUpdateVersion.
        /// </summary>
        private Rollback m_rollback;
        /// <summary>
        /// Static and public, so every instance and any outside reader see the same stage;
        /// RunUpdate moves it through Download, Apply and Finalize but never sets it back to Idle.
        /// </summary>
        public static DoUpdateStep m_State = DoUpdateStep.Idle;

        public CoreRunUpdate(Rollback rollback)
        {
            m_rollback = rollback;
        }

        /// <summary>
        /// Returns false only when the log reports progress OK and no abort. Any other state, such
        /// as an interrupted or aborted earlier run, counts as an update still to be continued.
        /// </summary>
        private bool IsContinueUpdate()
        {
            // Both conditions must hold to start fresh: progress OK together with an abort flag
            // still yields true.
            if (UpdateLog.IsProgressOK() && !UpdateLog.IsAbort())
            {
                return false;
            }
            return true;
        }

        public bool IsPreliminaryResearch()
        {
            return IsContinueUpdate();
        }

        /// <summary>
        /// Returns on the first failure or abort, so later stages never run after an error. A
        /// non-admin caller stops after download with OK_Download, and OK_Terminate from apply
        /// skips finalize. Because any item with a null filter makes the download stage return an
        /// error, the apply and finalize stages only ever see items whose filter is non-null.
        /// </summary>
        public UpdateServerResult RunUpdate(ProtocolBase protocol, ArrayList packageList, bool admin)
        {
            m_packageList = packageList;
            m_protocol = protocol;
            
            // SYSTEM Info 통계
            string uniqueID = SolneNo.Update.UpdateControl.Util.SystemInfo.GetUniqueID();
            // uniqueID and ip are joined with the project value as "id;ip;project" and sent with
            // every patch and download report below.
            string ip = SolneNo.Update.UpdateControl.Util.SystemInfo.GetIP();

            // A continued run trims the package and product lists down to what the log recorded; a
            // fresh run writes the current targets to the log instead.
            if (IsContinueUpdate())
            {
                RecoveryUpdateTarget();
            }
            else
            {
                WriteUpdateTarget();
            }

            UpdateServerResult result;
            int maxValue = 0;
            // 보고 추가
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\Talretec\\Shared\\TalretecUpdate\\TalretecUtils_NEO2\\TalretecUpdate");
            // Defaults to an empty string so objectValue.ToString() in the reports still works
            // when the key or the Project value is missing.
            object objectValue = string.Empty;
            if (regKey != null && regKey.GetValue("Project") != null)
            {
                // GetValue is called twice on purpose: once to test for null and once to read the
                // value.
                objectValue = regKey.GetValue("Project");
            }
            if (regKey != null)
            {
                regKey.Close();
            }

            foreach (UpdateItem item in m_packageList)
            {
                TraceUtil.OutLine("UpdateItem : {0} {1} in CoreRunUpdate.RunUpdate()\n", item.GetName(), item.GetPath());
                // Sends one report per package before anything is downloaded, with success true
                // and the installed version only.
                protocol.ReportPatchStatus(uniqueID + ";" + ip + ";" + objectValue.ToString(), item.GetInstallVersion(), true, 10);  
            }

            #region Download

            UpdateLog.SetAction(UpdateLog.LogAction.Download);

            m_State = DoUpdateStep.Download;
            // IsAbortedRun comes from the base class; every stage and every loop checks it before
            // doing more work.
            if (IsAbortedRun())
            {
                return UpdateServerResult.Error_UserAbort;
            }
            #region Kill program
            // Repeats the process scan until it passes. Any dialog answer other than Cancel, with
            // no abort already flagged, rescans, so the user can close the blocking program and
            // retry.
            bool checkPass = false;
            while (!checkPass)
            {
                result = ProcessCatch();

                if (result == UpdateServerResult.OK)
                {
                    checkPass = true;
                }
                else if (UpdatePage.MsgDialog(result) == NoticeMsgBox.ButtonType.Cancel || UpdatePage.IsAlreadyAbortCheck)
                {
                    return UpdateServerResult.Error_UserAbort;
                }
            }
            #endregion
            

            // The maximum is the total download count of all products without a remove mark,
            // summed over every package.
            maxValue = GetMaxProgress(DoUpdateStep.Download);
            EventManager.SetMaxProgress(maxValue);
            UpdateLog.WriteLog("Download file count", maxValue);

            foreach (UpdateItem item in m_packageList)
            {
                if (IsAbortedRun())
                {
                    return UpdateServerResult.Error_UserAbort;
                }
                // Also fills m_processPhase with the phases of this item that have files to
                // download.
                result = RunUpdateDownload(item);
                if (result != UpdateServerResult.OK)
                {
                    // A failed item is reported with success false and stops the whole run; items
                    // after it are neither downloaded nor reported.
                    protocol.ReportDownloadStatus(uniqueID + ";" + ip + ";" + objectValue.ToString(), item.GetInstallVersion(), item.GetUpdateVersion(), false, 10);   
                    return result;
                }
                if (result == UpdateServerResult.OK)
                {
                    protocol.ReportDownloadStatus(uniqueID + ";" + ip + ";" + objectValue.ToString(), item.GetInstallVersion(), item.GetUpdateVersion(), true, 10);   
                }
                    
            }

            // Without admin, files stay downloaded but nothing is applied, finalized or written to
            // the registry.
            if (!admin)
            {
                return UpdateServerResult.OK_Download;
            }
            #endregion
            #region Apply

            UpdateLog.SetAction(UpdateLog.LogAction.Apply);

            m_State = DoUpdateStep.Apply;
            // Sized from the phases collected during download, so it has to run after the download
            // stage.
            maxValue = GetMaxProgress(DoUpdateStep.Apply);
            EventManager.SetMaxProgress(maxValue);

            if (IsAbortedRun())
            {
                return UpdateServerResult.Error_UserAbort;
            }

            foreach (UpdateItem item in m_packageList)
            {
                if (IsAbortedRun())
                {
                    return UpdateServerResult.Error_UserAbort;
                }

                result = RunUpdateApply(item);
                // OK_Terminate ends the run as done: the log and the UI are moved to Done and
                // finalize is skipped for all packages.
                if (result == UpdateServerResult.OK_Terminate)
                {
                    EventManager.RaiseNotifyNextStep(DoUpdateStep.Done);
                    UpdateLog.SetAction(UpdateLog.LogAction.Done);

                    return result;
                }
                else if (result != UpdateServerResult.OK)
                {
                    return result;
                }
            }

            UpdateLog.SetAction(UpdateLog.LogAction.Finalize);
            #endregion
            #region Finalize

            m_State = DoUpdateStep.Finalize;

            if (IsAbortedRun())
            {
                return UpdateServerResult.Error_UserAbort;
            }

            maxValue = GetMaxProgress(DoUpdateStep.Finalize);
            // GetMaxProgress returns the summed finalize count of the matching phases.
            EventManager.SetMaxProgress(maxValue + 1);  // Download temp file 정리를 위해

            foreach (UpdateItem item in m_packageList)
            {
                // Results are not checked here; finalize for one item cannot stop finalize for the
                // next.
                RunUpdateFinalize(item);
            }
            
            #endregion

            // 프로그램 도우미 갱신 통지
            LoadDllBase.PostMessage(LoadDllBase.HWND_BROADCAST, LoadDllBase.WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);

            // 셸 업데이트 (SHCNE_ASSOCCHANGED, SHCNF_FLUSH)
            LoadDllBase.SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero);

            #region 마지막 업데이트 날짜
            // OpenWriteUpdateHKLM leaves localMachine null if it cannot open the key, and the date
            // is then not written.
            RegistryKey localMachine = null;
            RegistryConfig.OpenWriteUpdateHKLM(ref localMachine);
            if (localMachine != null)
            {
                // The previous LastUpdate value is handed to the rollback before it is
                // overwritten.
                m_rollback.AddRegistryValue(localMachine, _RegistryUpdateMain.Key.LastUpdate.ToString());

                DateTime today = DateTime.Now;
                // Packs the local date as a decimal of the form yyyymmdd: year times 10000 plus
                // month times 100 plus day. Because the month stays at or below 12 and the day at
                // or below 31, a later day always gives a larger integer.
                int value = (today.Year * 10000) + (today.Month * 100) + today.Day;

                localMachine.SetValue(_RegistryUpdateMain.Key.LastUpdate.ToString(), value, RegistryValueKind.DWord);
                localMachine.Close();
            }
            #endregion

            // One last progress tick covers the extra unit added to the finalize maximum.
            EventManager.RaiseNotifyProgress();
            UpdateLog.SetAction(UpdateLog.LogAction.Done);

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Records, per package, the name of every product without a remove mark so that a later
        /// continued run can restore the same targets. Packages whose filter is null are skipped.
        /// </summary>
        private void WriteUpdateTarget()
        {
            foreach (UpdateItem item in m_packageList)
            {
                FilterInterface filter = item.GetFilter();
                if (filter != null)
                {
                    foreach (IPrdocutItemBase productItem in filter.GetProductList())
                    {
                        if (!productItem.IsRemoveMark())
                        {
                            UpdateLog.SetUpateProductList(item.GetProduct(), productItem.GetProductName());
                        }
                    }
                }
            }
            // Written once, after every package is collected.
            UpdateLog.WriteUpdateProductList();
        }

        /// <summary>
        /// Drops each package whose product the log does not list, then drops from each remaining
        /// package's product list the products the log does not list for it. Packages with a null
        /// filter are kept untouched.
        /// </summary>
        private void RecoveryUpdateTarget()
        {
            bool loop = false;
            // Removing from an ArrayList during foreach makes its enumerator throw. So after each
            // removal the scan breaks and starts again from the top, and it ends only after a full
            // pass removes nothing.
            while (!loop)
            {
                loop = true;
                foreach (UpdateItem item in m_packageList)
                {
                    FilterInterface filter = item.GetFilter();
                    if (filter != null)
                    {
                        if (!UpdateLog.IsUpateProductList(item.GetProduct()))
                        {
                            m_packageList.Remove(item);
                            loop = false;
                            break;
                        }
                        bool loopinner = false;
                        // Uses the same restart pattern on the list returned by GetProductList,
                        // removing one unlisted product per pass.
                        while (!loopinner)
                        {
                            loopinner = true;
                            ArrayList list = filter.GetProductList();
                            foreach (Object o in list)
                            {
                                IPrdocutItemBase productItem = o as IPrdocutItemBase;
                                if (!UpdateLog.IsUpateProductList(item.GetProduct(), productItem.GetProductName()))
                                {
                                    list.Remove(o);
                                    loopinner = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums the work units of one stage over all packages. For Download, it counts each
        /// product's downloads, skipping products with a remove mark. For Apply and Finalize, it
        /// counts the phases in m_processPhase whose package equals the item's product. Any other
        /// step yields 0.
        /// </summary>
        private int GetMaxProgress(DoUpdateStep step)
        {
            int maxValue = 0;
            foreach (UpdateItem item in m_packageList)
            {
                switch (step)
                {
                    case DoUpdateStep.Download:
                        {
                            // A package without a filter adds nothing to the count.
                            if (item.GetFilter() == null)
                            {
                                break;  // RunUpdateDownload 가 Error_Cannot_Create_Update_Engnie 를 돌려준다
                            }
                            ProductListBase productList = item.GetFilter().GetProductList();

                            foreach (IPrdocutItemBase productItem in productList)
                            {
                                if (!productItem.IsRemoveMark())
                                {
                                    maxValue += productItem.GetDownloadCount();
                                }
                            }
                        }
                        break;
                    case DoUpdateStep.Apply:
                        {
                            // cache 적용
                            foreach (DeltaPhase phase in m_processPhase)
                            {
                                if (item.GetProduct() == phase.GetPackage())
                                {
                                    maxValue += phase.GetApplyCount();
                                }
                            }
                        }
                        break;
                    case DoUpdateStep.Finalize:
                        {
                            foreach (DeltaPhase phase in m_processPhase)
                            {
                                if (item.GetProduct() == phase.GetPackage())
                                {
                                    maxValue += phase.GetFinalizeCount();
                                }
                            }
                        }
                        break;
                }
            }
            return maxValue;
        }


        /// <summary>
        /// Points the shared protocol at this item's CDN and key before downloading, since each
        /// package can differ. It then downloads the main section followed by the delta sections of
        /// the package's product list.
        /// </summary>
        private UpdateServerResult RunUpdateDownload(UpdateItem item)
        {
            m_protocol.SetCDN(item.GetCDN());
            m_protocol.SetKey(item.GetKey());

            UpdateServerResult result = UpdateServerResult.NOT_DEFINE_CODE;

            //
            // Product List
            //

            FilterInterface engine = item.GetFilter();
            // This is the only place a null filter turns into an error, which ends RunUpdate
            // before apply.
            if (engine == null)
            {
                return UpdateServerResult.Error_Cannot_Create_Update_Engnie;
            }

            result = DownloadFile(m_protocol, engine.GetProductList());
            if (result != UpdateServerResult.OK)
            {
                return result;
            }

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// The delta download runs only after the main download succeeds. NO_Complete is logged as
        /// a partial download, but it is still returned as a failure.
        /// </summary>
        private UpdateServerResult DownloadFile(ProtocolBase protocol, ProductListBase productList)
        {
            UpdateLog.WriteLog("(Begin) Download Solution", productList.PackageName);
            UpdateServerResult result = DownloadMain(protocol, productList);
            if (result == UpdateServerResult.OK)
            {
                result = DownloadDelta(protocol, productList);
            }
            if (result != UpdateServerResult.OK)
            {
                if (result == UpdateServerResult.NO_Complete)
                {
                    UpdateLog.WriteLog(string.Format("(End) Download Solution. Partial Download ({0})", productList.PackageName), result);
                }
                else
                {
                    UpdateLog.WriteLog(string.Format("(End) Download Solution. Error ({0})", productList.PackageName), result);
                }
                return result;
            }
            UpdateLog.WriteLog("(End) Download Solution", productList.PackageName);
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Creates one DeltaPhase per product that has no remove mark and allows a main download,
        /// in the main section with delta index 0. The first failing product stops the loop.
        /// </summary>
        private UpdateServerResult DownloadMain(ProtocolBase protocol, ProductListBase productList)
        {
            UpdateServerResult result;
            string section = _IniPackage.Section.Main.ToString();
            // Files land under the download root combined with the release project name, shared by
            // every product of this list.
            string downloadPath = productList.DownloadRoot.AddBackslash() + productList.ReleaseProject;

            foreach (IPrdocutItemBase productItem in productList)
            {
                if (!productItem.IsRemoveMark())
                {
                    if (productItem.IsPossibleMain())
                    {
                        DeltaPhase phase = new DeltaPhase();
                        phase.SetDirectory(productList.PackageName, section, productList.DownloadRoot, productItem.GetInstalledPath());

                        result = phase.Download(protocol, section, productList.ReleaseProject, 0, productItem, downloadPath);
                        if (result != UpdateServerResult.OK)
                        {
                            return result;
                        }
                        // Phases with nothing downloaded are discarded, so apply and finalize
                        // never see them.
                        if (phase.GetDownloadCount() != 0)
                        {
                            m_processPhase.Add(phase);
                        }
                    }
                }
            }
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Walks delta indexes from 1 up to GetPossibleEndDelta. For each index it downloads that
        /// delta for every product whose range covers it, so phases join m_processPhase in
        /// ascending index order across all products.
        /// </summary>
        private UpdateServerResult DownloadDelta(ProtocolBase protocol, ProductListBase productList)
        {
            UpdateServerResult result;
            string downloadPath = productList.DownloadRoot.AddBackslash() + productList.ReleaseProject;

            int count = productList.GetPossibleEndDelta();
            for (int index = 1; index <= count; index++)
            {
                foreach (IPrdocutItemBase productItem in productList)
                {
                    string section = string.Empty;
                    // 이전 버전에 대해서만 따로 받음.
                    if (!productItem.IsRemoveMark())
                    {
                        // A product needs index values above its begin index up to and including
                        // its end index. Example: begin 2, end 4, count 5 gives index 3 and 4
                        // only, since 1 and 2 fail the first test and 5 fails the second.
                        if ((productItem.GetBeginDeltaIndex() < index) && (productItem.GetEndDeltaIndex() >= index))
                        {
                            // Formatting the enum with {0} gives its member name, so index 3
                            // yields the enum name followed by 3 as the section.
                            section += string.Format("{0}{1}", _IniPackage.Key.Delta, index);

                            DeltaPhase phase = new DeltaPhase();
                            phase.SetDirectory(productList.PackageName, section, productList.DownloadRoot, productItem.GetInstalledPath());

                            // Unlike the main download, the product's end delta index is passed
                            // here rather than 0.
                            result = phase.Download(protocol, section, productList.ReleaseProject, productItem.GetEndDeltaIndex(), productItem, downloadPath);
                            if (result != UpdateServerResult.OK)
                            {
                                return result;
                            }
                            if (phase.GetDownloadCount() != 0)
                            {
                                m_processPhase.Add(phase);
                            }
                        }
                    }
                }
            }
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Lists running processes by executable path and checks them against each package not
        /// marked Except. It returns an error if a program runs from the package path, or from the
        /// installed path of a product that is installed, not removed and not a new release. It
        /// also returns an error if an iexplore.exe process has loaded a module from the package
        /// path. Some names on a fixed list are force-closed instead.
        /// </summary>
        private UpdateServerResult ProcessCatch()
        {
            UpdateLog.WriteLog("ProcessCatch", "Begin");
            //
            // Check
            //
            // Program is Running Start
            if (m_packageList.Count <= 0)
            {
                // An empty package list passes without scanning processes.
                return UpdateServerResult.OK;
            }

            ArrayList outerList = new ArrayList();
            ArrayList innerList = new ArrayList();

            Process[] processArray = Process.GetProcesses();

            foreach (Process p in processArray)
            {
                if (IsAbortedRun())
                {
                    return UpdateServerResult.Error_UserAbort;
                }

                string path = string.Empty;
                string target = string.Empty;

                try
                {
                    int id = p.Id;
                    // The path comes from a WMI query per process. A null path, or any exception,
                    // skips the process entirely.
                    path = GetMainModuleFilepath(id);

                    if (path == null)
                        continue;

                    // Keeps the text after the last backslash; a path with no backslash gives -1 +
                    // 1 = 0 and the whole string.
                    target = path.Substring(path.LastIndexOf('\\') + 1);
                }
                catch
                {
                    continue;
                }
                // These names are ignored, so they never block the update.
                if (target.ToLower().CompareTo("hncupdate100.exe") == 0 || target.ToLower().CompareTo("hnccheck100.exe") == 0 || target.ToLower().CompareTo("solneno.exe") == 0)
                {
                    continue;
                }
                // auto kill 목록에 있는 것은 강제 종료
                else if (target.ToLower().CompareTo("hncupdateservice.exe") == 0 ||
                    target.ToLower().CompareTo("hncupdatetray.exe") == 0 ||
                    target.ToLower().CompareTo("cefsharp.browsersubprocess.exe") == 0 ||
                    target.ToLower().CompareTo("cloudclipboard.exe") == 0 ||
                    target.ToLower().CompareTo("hnetcom.agent.exe") == 0 ||
                    target.ToLower().CompareTo("smartinput.exe") == 0
                    )
                {
                    try
                    {
                        // Killed processes are not added to outerList, so they never block the
                        // update even if closing them fails.
                        p.Kill();
                    }
                    catch
                    {
                        // 이미 종료되었거나 다른 계정의 프로세스
                    }
                }
                else
                {
                    ///
                    ///
                    /// ie 체크
                    ///
                    ///
                    if (target.ToLower().CompareTo("iexplore.exe") == 0)
                    {
                        int count = 0;
                        try
                        {
                            count = p.Modules.Count;
                        }
                        catch
                        {
                            continue;
                        }
                        for (int index = 0; index < count; index++)
                        {
                            innerList.Add(p.Modules[index].FileName);
                        }
                    }
                    // Paths are kept once each; IndexOf makes this a linear search.
                    int resultIndex = outerList.IndexOf(path);
                    if (resultIndex < 0)
                    {
                        outerList.Add(path);
                    }
                }
            }

            foreach (UpdateItem item in m_packageList)
            {
                if (IsAbortedRun())
                {
                    return UpdateServerResult.Error_UserAbort;
                }
                if (item.Except == false)
                {
                    FilterInterface engine = item.GetFilter();
                    if (engine == null)
                    {
                        UpdateLog.WriteLog(false, string.Format("Engine null {0}", item.GetProduct()), UpdateServerResult.Error_Cannot_Create_Update_Engnie);
                        continue;
                    }
                    string root = item.GetPath();

                    #region auto

                    // The module check runs only against the package root, not against product
                    // installed paths, and it takes priority over the running-program check.
                    foreach (string innerItem in innerList)
                    {
                        if (root.IsIncludedPath(innerItem))
                        {
                            UpdateLog.WriteLog(false, string.Format("No exit {0}, " + innerItem, root), UpdateServerResult.Not_Set);
                            return UpdateServerResult.Error_Excute_IExplore;
                        }
                    }

                    foreach (string outItem in outerList)
                    {
                        if (root.IsIncludedPath(outItem))
                        {
                            UpdateLog.WriteLog(false, string.Format("No exit {0}, " + outItem, root), UpdateServerResult.Not_Set);
                            return UpdateServerResult.Error_No_Exit_Update_Target;
                        }
                    }

                    // Only installed, non-removed products that are not new releases are checked
                    // by installed path; a null installed path is skipped.
                    foreach (object o in engine.GetProductList())
                    {
                        IPrdocutItemBase productItem = o as IPrdocutItemBase;
                        if ((!productItem.IsRemoveMark()) && productItem.IsInstalled() && (!productItem.IsNewReleae()))
                        {
                            root = productItem.GetInstalledPath();
                            if (root != null)
                            {
                                foreach (string outItem in outerList)
                                {
                                    if (root.IsIncludedPath(outItem))
                                    {
                                        UpdateLog.WriteLog(false, string.Format("No exit {0}, " + outItem, root), UpdateServerResult.Not_Set);
                                        return UpdateServerResult.Error_No_Exit_Update_Target;
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                }
            }

            UpdateLog.WriteLog("Check solution", "Ok");
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Does the same scan as ProcessCatch but returns true or false: it has a shorter ignore
        /// list, kills nothing, skips the module check and never checks for abort.
        /// </summary>
        private bool CheckSolutionOff()
        {
            UpdateLog.WriteLog("Check solution", "Begin");
            //
            // Check
            //
            // Program is Running Start
            ArrayList outerList = new ArrayList();

            Process[] processArray = Process.GetProcesses();

            foreach (Process p in processArray)
            {
                string path = string.Empty;
                string target = string.Empty;

                try
                {
                    int id = p.Id;
                    path = GetMainModuleFilepath(id);

                    if (path == null)
                        continue;

                    target = path.Substring(path.LastIndexOf('\\') + 1);
                }
                catch
                {
                    continue;
                }
                if (target.ToLower().CompareTo("hncupdate100.exe") == 0 || target.ToLower().CompareTo("hnccheck100.exe") == 0)
                {
                    continue;
                }
                else
                {
                    int resultIndex = outerList.IndexOf(path);
                    if (resultIndex < 0)
                    {
                        outerList.Add(path);
                    }
                }
            }

            foreach (UpdateItem item in m_packageList)
            {
                if (item.Except == false)
                {
                    FilterInterface engine = item.GetFilter();
                    if (engine == null)
                    {
                        UpdateLog.WriteLog(false, string.Format("Engine null {0}", item.GetProduct()), UpdateServerResult.Error_Cannot_Create_Update_Engnie);
                        continue;
                    }
                    string root = item.GetPath();
                    foreach (string outItem in outerList)
                    {
                        if (root.IsIncludedPath(outItem))
                        {
                            UpdateLog.WriteLog(false, string.Format("No exit {0}, " + outItem, root), UpdateServerResult.Not_Set);
                            return false;
                        }
                    }

                    foreach (object o in engine.GetProductList())
                    {
                        IPrdocutItemBase productItem = o as IPrdocutItemBase;
                        if ((!productItem.IsRemoveMark()) && productItem.IsInstalled() && (!productItem.IsNewReleae()))
                        {
                            root = productItem.GetInstalledPath();
                            if (root != null)
                            {
                                foreach (string outItem in outerList)
                                {
                                    if (root.IsIncludedPath(outItem))
                                    {
                                        UpdateLog.WriteLog(false, string.Format("No exit {0}, " + outItem, root), UpdateServerResult.Not_Set);
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            UpdateLog.WriteLog("Check solution", "Ok");
            return true;
        }

        /// <summary>
        /// Asks WMI for the ExecutablePath of one process ID and returns the first non-null value.
        /// It returns null when no row has a path or when the query throws, because the catch
        /// swallows every exception. Each ManagementObject is disposed as soon as it has been read.
        /// </summary>
        private string GetMainModuleFilepath(int processId)
        {
            string wmiQuery = "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQuery))
            {
                try
                {
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        foreach (ManagementObject item in results)
                        {
                            using (item)
                            {
                                if (item["ExecutablePath"] != null)
                                {
                                    return item["ExecutablePath"].ToString();
                                }
                            }
                        }
                    }
                }
                catch
                { }
            }

            return null;
        }

        /// <summary>
        /// Returns false if any iexplore.exe process has loaded a module from the path of a package
        /// not marked Except, and true otherwise. Packages whose filter is null are not checked.
        /// </summary>
        private bool IECheck()
        {
            List<string> innerList = new List<string>();

            Process[] processArray = Process.GetProcesses();

            foreach (Process p in processArray)
            {
                string target = string.Empty;


                try
                {
                    int id = p.Id;

                    // The path is queried twice. If the process exits between the two queries, the
                    // second returns null, Substring throws inside the try, and the process is
                    // skipped.
                    if (GetMainModuleFilepath(id) == null)
                        continue;

                    string path = GetMainModuleFilepath(id);
                    target = path.Substring(path.LastIndexOf('\\') + 1);
                }
                catch
                {
                    continue;
                }              
                if (target.ToLower().CompareTo("iexplore.exe") == 0)
                {
                    int count = 0;
                    try
                    {
                        count = p.Modules.Count;
                    }
                    catch
                    {
                        continue;
                    }
                    for (int index = 0; index < count; index++)
                    {
                        innerList.Add(p.Modules[index].FileName);
                    }
                }
            }


            foreach (UpdateItem item in m_packageList)
            {
                if (item.Except == false)
                {
                    FilterInterface engine = item.GetFilter();
                    if (engine == null)
                    {
                        continue;
                    }

                    string root = item.GetPath();

                    foreach (string innerItem in innerList)
                    {
                        if (root.IsIncludedPath(innerItem))
                        {
                            UpdateLog.WriteLog(false, string.Format("IE No exit {0}, " + innerItem, root), UpdateServerResult.Not_Set);
                            return false;
                        }
                    }
                }
            }

            UpdateLog.WriteLog("IE Check", "Ok");
            return true;
        }


        /// <summary>
        /// Applies, in m_processPhase order, every phase whose package matches this item, and stops
        /// at the first phase that does not return OK. The filter is dereferenced without a null
        /// check, which holds because RunUpdate reaches apply only after every filter proved
        /// non-null in download.
        /// </summary>
        private UpdateServerResult RunUpdateApply(UpdateItem item)
        {
            ProductListBase productList = item.GetFilter().GetProductList();

            UpdateLog.WriteLog("(Begin) Apply Solution", productList.PackageName);

            foreach (DeltaPhase phase in m_processPhase)
            {
                // cache 적용
                if (item.GetProduct() == phase.GetPackage())
                {
                    // The process check runs again before each phase, because programs may have
                    // started since the download stage or a previous phase.
                    bool checkPass = false;
                    while (!checkPass)
                    {
                        UpdateServerResult result = ProcessCatch();

                        if (result == UpdateServerResult.OK)
                        {
                            checkPass = true;
                        }
                        else if (UpdatePage.MsgDialog(result) == NoticeMsgBox.ButtonType.Cancel || UpdatePage.IsAlreadyAbortCheck)
                        {
                            return UpdateServerResult.Error_UserAbort;
                        }
                    }

                    //확인
                    UpdateServerResult ret = phase.Apply(item.IsNewRelease(), m_rollback);

                    if (ret != UpdateServerResult.OK)
                    {
                        UpdateLog.WriteLog(string.Format("(Error) Apply Solution ({0})", productList.PackageName), ret);
                        return ret;
                    }
                }
            }

            UpdateLog.WriteLog("(End) Apply Solution", productList.PackageName);
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Finalizes this item's phases, stores the new version, then writes the package's Project
        /// and Delta registry values after registering the old ones with the rollback. Last, it
        /// sets two default execute options when they are missing.
        /// </summary>
        private void RunUpdateFinalize(UpdateItem item)
        {
            ProductListBase productList = item.GetFilter().GetProductList();

            UpdateLog.WriteLog("(Begin) Finialize Solution", productList.PackageName);

            foreach (DeltaPhase phase in m_processPhase)
            {
                if (item.GetProduct() == phase.GetPackage())
                {
                    phase.Finalize();
                }
            }

            // This is an exact type test, so a subclass of DeltaProductList takes the else branch
            // without the rollback.
            if (productList.GetType() == typeof(DeltaProductList))
            {
                DeltaProductList deltaProductList = (DeltaProductList)productList;

                deltaProductList.WriteUpdateVersion(m_rollback);
            }
            else
            {
                productList.WriteUpdateVersion();
            }

            RegistryKey localMachine = null;
            RegistryConfig.OpenWriteUpdateHKLM(ref localMachine, productList.PackageName);
            if (localMachine != null)
            {
                m_rollback.AddRegistryValue(localMachine, _RegistryPackage.Key.Project.ToString());
                m_rollback.AddRegistryValue(localMachine, _RegistryPackage.Key.Delta.ToString());

                localMachine.SetValue(_RegistryPackage.Key.Project.ToString(), productList.ReleaseProject, RegistryValueKind.String);
                localMachine.SetValue(_RegistryPackage.Key.Delta.ToString(), productList.ReleaseDelta, RegistryValueKind.DWord);
                localMachine.Close();
            }

            // Opened read-only; the missing values are written through Registry.SetValue with the
            // key's full name from ToString, which opens its own writable handle. Since this runs
            // per package, the values exist from the second package onward and are no longer
            // written.
            RegistryKey acceleratorOption = Registry.LocalMachine.OpenSubKey("Software\\TALRETEC\\Shared\\ExecuteOption100");
            if (acceleratorOption != null)
            {
                object valueBlackFort = null;
                object valueAppShield = null;
                valueBlackFort = acceleratorOption.GetValue("RunBlackFort");
                valueAppShield = acceleratorOption.GetValue("RunAppShield");
                //하드코딩. 레지스트리가 없을 경우 기본값으로 생성.
                if (valueBlackFort == null)
                {
                    Registry.SetValue(acceleratorOption.ToString(), "RunBlackFort", 1, RegistryValueKind.DWord);
                }
                if (valueAppShield == null)
                {
                    Registry.SetValue(acceleratorOption.ToString(), "RunAppShield", 1, RegistryValueKind.DWord);
                }
            }

            if (acceleratorOption != null)
            {
                acceleratorOption.Close();
            }

            UpdateLog.WriteLog("(End) Finialize Solution", productList.PackageName);
        }
    }
}
