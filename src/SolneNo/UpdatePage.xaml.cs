/*
 * Runs the update screen of a WPF page. It connects to the update server through UpdateMain,
 * checks for and lists pending updates, applies them, and rolls back an update that was
 * interrupted or failed. On load the page points static fields at its own controls, picks a run
 * type from the server's saved status, and connects on a thread-pool thread. Each phase runs on a
 * thread-pool worker that SetPhase queues when UpdateStep is assigned. Every phase worker first
 * waits on the shared AutoResetEvent and signals it when done, so phases run one at a time. The
 * single button's Tag holds the name of the next step, and workers change the UI only through
 * Dispatcher.Invoke, which blocks them until the UI thread has applied the change.
 */
using SolneNo.Properties;
using SolneNo.Update;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Filter;
using SolneNo.Update.UpdateControl.Filter.Delta;
using SolneNo.Update.UpdateControl.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace SolneNo
{
    public partial class UpdatePage : Page
    {
        /// <summary>
        /// RunTypeInit ranks these run types from the server's saved status, and Thread_UpdateInit
        /// branches on them. None is set only after a finished update, after a finished rollback,
        /// or when IsLate finds nothing new.
        /// </summary>
        public enum RunType { Normal, Rollback_Stop, Rollback_Check, Abort, Download_Background, None }
        /// <summary>
        /// Static and shared by every worker thread. RunTypeInit overwrites it on each page load,
        /// and again in Thread_UpdateInit whenever IsFirstExecute is false.
        /// </summary>
        public static RunType m_runType = RunType.Normal;
        private int m_retryAbortMode = 1;
        private bool m_onRequestRetryAbort = false;

        // Phase 판별을 위한 변수.
        public enum UpdateStepEnum { None, UpdateInit, UpdateCheckReady, UpdateCheck, DoUpdateReady, DoUpdate, Finalize, Rollback, AbortReady, Abort, Done, Error};
        /// <summary>
        /// Written by the workers and the button handler at each phase change. The AbortReady click
        /// records Abort here and starts nothing else.
        /// </summary>
        public static UpdateStepEnum CurrentUpdateStep = UpdateStepEnum.None;
        /// <summary>
        /// Kept equal to CurrentUpdateStep at every assignment on this page except the Abort click,
        /// which changes only CurrentUpdateStep.
        /// </summary>
        public static UpdateStepEnum UpdateStepSave = UpdateStepEnum.None;        
        /// <summary>
        /// Created in Init on every page load, replacing any earlier instance; all workers and
        /// static helpers use this one object.
        /// </summary>
        public static SolneNo.Update.UpdateControl.UpdateMain m_updateServer = null;
        /// <summary>
        /// Starts non-signaled. Each phase worker calls WaitOne first and Set when it ends, and
        /// GetADUri sets it after connecting, so one Set lets exactly one waiting worker in. A
        /// worker queued while another runs, such as Thread_DoUpdate queued by the auto-click in
        /// Thread_UpdateCheck, blocks until that one finishes.
        /// </summary>
        public static AutoResetEvent resetEvent = new AutoResetEvent(false);
        public static bool IsAlreadyAbortCheck = false;
        /// <summary>
        /// Starts true and becomes false after a completed update or rollback. While it is false, a
        /// check click goes back through Thread_UpdateInit so the run type is read again, and
        /// IsLate sets it true and clicks the button itself when updates exist.
        /// </summary>
        public static bool IsFirstExecute = true;
        private Uri notice = null;
        /// <summary>
        /// Front-notice address from the server; GetADUri loads it in webBrowser only when it is
        /// neither null nor empty.
        /// </summary>
        private string frontnotice = null;        

        /// <summary>
        /// Static aliases to this page's controls, assigned in ResourceInit so that static members
        /// such as the progress properties and SetCheckImage can reach them; they stay null until
        /// the page has loaded.
        /// </summary>
        public static ProgressBar DownloadProgressBar;
        public static TextBlock DownloadProgressText;
        public static ProgressBar ApplyProgressBar;
        public static TextBlock ApplyProgressText;
        public static ListBox UpdateListBox;

        /// <summary>
        /// Write-only: assigning a name ticks every list row whose m_Name equals it.
        /// </summary>
        public static string CheckImageVisible
        {
            set {
                SetCheckImage(value);
            }
        }

        /// <summary>
        /// Write-only: assigning a phase calls SetPhase, which queues the matching worker, so the
        /// assignment starts work instead of only storing a value. Callers set CurrentUpdateStep
        /// and UpdateStepSave just before it.
        /// </summary>
        public UpdateStepEnum UpdateStep
        {
            set
            {
                SetPhase(value);
            }
        }
        /// <summary>
        /// Callable from any thread: both the read and the write are marshalled to the UI thread
        /// with Dispatcher.Invoke, which blocks until done, so the -1 is always overwritten. When
        /// the caller is already on the UI thread, as inside the workers' UI callbacks, Invoke runs
        /// the delegate directly.
        /// </summary>
        public static double DownloadProgressValue
        {
            get
            {
                double tmp = -1;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    tmp = DownloadProgressBar.Value;
                }));

                return tmp;
            }
            set
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    DownloadProgressBar.Value = value;

                    // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                    // one, so 42.5 shows "42%" and 43.5 shows "44%".
                    DownloadProgressText.Text = Convert.ToInt32(value).ToString() + "%";
                }));
            }
        }

        public static double ApplyProgressValue
        {
            get
            {
                double tmp = -1;

                Application.Current.Dispatcher.Invoke(new Action(() => 
                {
                    tmp = ApplyProgressBar.Value;
                    // Unlike the download getter, reading this value also rewrites the percentage
                    // text from the bar's current value.
                    ApplyProgressText.Text = Convert.ToInt32(tmp).ToString() + "%";
                }));

                return tmp;
            }
            set
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ApplyProgressBar.Value = value;

                    ApplyProgressText.Text = Convert.ToInt32(value).ToString() + "%";
                }));
            }
        }

        public UpdatePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters: ResourceInit sets the static control aliases that the threads started by
        /// Init use.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ResourceInit();
            Init();            			          
        }

        /// <summary>
        /// Sets the localized texts, then sizes and positions the two progress bars, their overlaid
        /// percentage texts and the state label from measured widths, and finally publishes the
        /// controls through the static aliases.
        /// </summary>
        private void ResourceInit()
        {
            UpdateList_Title_Text.Text = SolneNo.Properties.Resources.UpdatePage_UpdateList_Title;
            Download_Progress_Title.Text = SolneNo.Properties.Resources.UpdaePage_DownloadProgress_Title;
            Update_Progress_Title.Text = SolneNo.Properties.Resources.UpdaePage_UpdateProgress_Title;
            Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Check;
            UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_Check;
            UpdateList_State.Visibility = Visibility.Visible;
            // Forces a layout pass so the ActualWidth and ActualHeight values read below hold
            // measured sizes instead of zero.
            UpdateLayout();
            // Positive when the download title is wider. For example, 120 and 100 give 20, and the
            // update title is then widened to 120 so that both bars start at the same x.
            double titleWidthDiff = Download_Progress_Title.ActualWidth - Update_Progress_Title.ActualWidth;
            Update_Progress_Title.Width = Download_Progress_Title.ActualWidth;
            // The bar fills the rest of the panel row. With a 600-wide panel, a 120-wide title and
            // a left margin of 10, the bar is 470 wide; the update bar and both texts copy that
            // width.
            Download_Progress.Width = Main_Panel.ActualWidth - Download_Progress_Title.ActualWidth - Download_Progress.Margin.Left;
            Update_Progress.Width = Download_Progress.Width;
            Download_Progress_Text.Width = Download_Progress.Width;
            // The percentage text is laid over the bar by placing it at the bar's top-left corner
            // in panel coordinates.
            Point forGetProgressPoint = Download_Progress.TranslatePoint(new Point(0, 0), Main_Panel);
            Download_Progress_Text.Margin = new Thickness(forGetProgressPoint.X, forGetProgressPoint.Y, 0, 0);
            Update_Progress_Text.Width = Update_Progress.Width;
            Point forGetProgressPoint2 = Update_Progress.TranslatePoint(new Point(0, 0), Main_Panel);
            // TranslatePoint still sees the layout from before the update title was widened, so
            // the width difference is added to line the text up with where the bar ends up.
            Update_Progress_Text.Margin = new Thickness(forGetProgressPoint2.X + titleWidthDiff, forGetProgressPoint2.Y, 0, 0);
            Point forGetPoint3 = UpdateList.TranslatePoint(new Point(0, 0), Main_Panel);
            // Centers the state label vertically on the list: the list's top, plus half its
            // height, minus the label's height.
            UpdateList_State.Margin = new Thickness(forGetPoint3.X, forGetPoint3.Y + (UpdateList.Height / 2) - UpdateList_State.ActualHeight, 28, 0);
            DownloadProgressBar = Download_Progress;
            ApplyProgressBar = Update_Progress;
            DownloadProgressText = Download_Progress_Text;
            ApplyProgressText = Update_Progress_Text;
            UpdateListBox = UpdateList;
        }

        /// <summary>
        /// RunTypeInit runs synchronously on the UI thread before anything is queued, because
        /// Thread_UpdateInit branches on m_runType. The server connection in GetADUri then runs on
        /// the thread pool.
        /// </summary>
        private void Init()
        {            
            m_updateServer = new SolneNo.Update.UpdateControl.UpdateMain();
            RunTypeInit();
            ThreadPool.QueueUserWorkItem(new WaitCallback(GetADUri));          
        }

        /// <summary>
        /// Fills the list from the server's update list, which Thread_UpdateCheck calls on a worker
        /// thread. It does nothing while a list is already shown; ItemsSource is reset to null only
        /// after a finished update or rollback. Each update item with a non-empty product list
        /// gives a header row, followed by one unticked row (Complete 0) for each product item that
        /// IsShowItem allows.
        /// </summary>
        private void CreateUpdateList()
        {            
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.CreateUpdateList()", UpdateServerResult.OK);

            bool hasList = false;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                hasList = UpdateListBox.ItemsSource != null;  // 리스트박스는 UI 스레드에서만 읽을 수 있다.
            }));
            if (hasList)
            {
                UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.CreateUpdateList() ListBox != null", UpdateServerResult.OK);
                return;
            }

            List<UpdateListItem> items = new List<UpdateListItem>();

            ArrayList updateList = m_updateServer.GetUpdateList(); // 업데이트 리스트 가져옴
            foreach (UpdateItem updateItem in updateList) // 업데이트 리스트 내용을 GUI에 보여줌.
            {
                ProductListBase productList = updateItem.GetFilter().GetProductList();
                // The header is added whenever the product list has entries, even if IsShowItem
                // hides all of them.
                if (productList.Count != 0)
                {
                    items.Add(new UpdateListItem() { Product = updateItem.GetName() });
                }
                // foreach casts each entry to DeltaProductItem, so an entry of any other type
                // throws InvalidCastException.
                foreach (DeltaProductItem productItem in productList)
                {
                    if (productItem.IsShowItem())
                    {
                        UpdateListItem listItem = new UpdateListItem() { Complete = 0, Feature = productItem.GetName(), Version = productItem.GetNewVersion(), Descript = productItem.GetUpdateInfo() };
                        // m_Name is the key SetCheckImage matches to tick a row; header rows are
                        // built without it.
                        listItem.m_Name = productItem.GetProductName();
                        items.Add(listItem);
                    }
                }
            }
                        
            // The finished list is assigned in one step, so the UI never shows a half-built list.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UpdateListBox.ItemsSource = items;
                UpdateList_State.Visibility = Visibility.Hidden;
            }));

            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.CreateUpdateList()", UpdateServerResult.OK);
        }

        /// <summary>
        /// Rebuilds the list from updates already downloaded to the temp folder, not from a fresh
        /// check, and again only when no list is shown yet.
        /// </summary>
        private void GetUpdateListInfo()
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.GetUpdateListInfo()", UpdateServerResult.OK);

            bool hasList = false;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                hasList = UpdateListBox.ItemsSource != null;  // 리스트박스는 UI 스레드에서만 읽을 수 있다.
            }));
            if (hasList)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.GetUpdateListInfo() ListBox is Null", UpdateServerResult.OK);
                return;
            }

            string updateFilePath = SolneNo.Update.UpdateControl.Util.Path.GetDownloadTempPath();
            
            /* 이전 업데이트 */
            ArrayList list = m_updateServer.GetOldProdcutList();
            List<UpdateListItem> updateList = new List<UpdateListItem>();

            // Each entry needs at least four ';'-separated fields (code, two cab names, version);
            // fewer throws IndexOutOfRangeException. For "P1;a;b;2.0" the code is P1, the cab info
            // is "a;b", and the file looked for is <temp>\P1\P1.cab.
            foreach (string productInfo in list)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.GetUpdateListInfo() : " + productInfo, UpdateServerResult.OK);
                string productCode = productInfo.Split(';')[0];
                string createCab = productInfo.Split(';')[1];
                string decompCab = productInfo.Split(';')[2];
                string productCreateCabInfo = createCab + ";" + decompCab;
                string productVersion = productInfo.Split(';')[3];
                string updateFile = updateFilePath + "\\" + productCode + "\\" + productCode + ".cab";
                if (File.Exists(updateFile))
                {
                    string prodcutName = null;
                    string createCabPath = null;
                    string curVersion = null;
                    ArrayList featureList = new ArrayList();

                    // Entries with an empty version, or whose cab file is missing, are skipped.
                    if (productVersion != string.Empty)
                    {
                        m_updateServer.UpdateListInfo(updateFile, productVersion, ref prodcutName, ref createCabPath, ref curVersion);
                        // The cab is used only when the version info read from it equals
                        // "createCab;decompCab" from the entry and both a product name and a cab
                        // path came back.
                        if (curVersion == productCreateCabInfo && prodcutName != string.Empty && createCabPath != string.Empty)
                        {
                            m_updateServer.UpdateListInfo(updateFile, productVersion, createCabPath, ref featureList);
                            if (featureList.Count != 0)
                            {
                                updateList.Add(new UpdateListItem() { Product = prodcutName });
                                foreach (string featureInfo in featureList)
                                {
                                    // Each feature string is "name;version;description" and must
                                    // have all three fields.
                                    updateList.Add(new UpdateListItem() { Complete = 0, Feature = featureInfo.Split(';')[0], Version = featureInfo.Split(';')[1], Descript = featureInfo.Split(';')[2] });
                                }
                            }
                        }
                    }
                }
            }

            // With no rows, the list and the state label are left as they were.
            if (updateList.Count != 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.GetUpdateListInfo() items.Count != 0", UpdateServerResult.OK);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateListBox.ItemsSource = updateList;
                    UpdateList_State.Visibility = Visibility.Hidden;
                }));
            }

            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.GetUpdateListInfo()", UpdateServerResult.OK);
        }

        /// <summary>
        /// Thread-pool entry started by Init. It connects through Protocol_Init. On success it
        /// calls GetADUri on the server, reads the notices, shows the front notice, and sets
        /// UpdateStep to UpdateInit, which queues Thread_UpdateInit; that worker stays blocked on
        /// resetEvent until the Set below. On failure it shows the error text instead.
        /// </summary>
        private void GetADUri(object obj)
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.GetADUri()", UpdateServerResult.OK);

            // 업데이트 서버와 연결
            UpdateServerResult result = m_updateServer.Protocol_Init();
            if (result == UpdateServerResult.OK)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.GetADUri() -> Protocol_Init() Success", UpdateServerResult.OK);
                m_updateServer.GetADUri();
                notice = m_updateServer.GetInformation().GetFrontNotice();
                frontnotice = m_updateServer.GetInformation().GetFrontNoticeUrl();
                // webBrowser is a UI control, so navigation is done on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (frontnotice != null && frontnotice != "")
                    {
                        webBrowser.Navigate(frontnotice);
                    }
                }));

                UpdateStepSave = UpdateStepEnum.UpdateInit;
                CurrentUpdateStep = UpdateStepEnum.UpdateInit;
                UpdateStep = UpdateStepEnum.UpdateInit;

                // Set after UpdateStep, so the worker released is the Thread_UpdateInit that was
                // just queued and is already waiting.
                resetEvent.Set();
            }
            else
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.GetADUri() -> Protocol_Init() Failed", UpdateServerResult.OK);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateList_State.Visibility = Visibility.Visible;
                    UpdateList_State.Text = PageUtil.ErrorCodeToMessage(result);// 서버와 통신에 실패함.
                }));

                // No phase is queued on failure, but the event is still signaled, so the next
                // worker to be queued does not wait.
                resetEvent.Set();
            }
            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.GetADUri()", UpdateServerResult.OK);
        }

        /// <summary>
        /// Picks the run type from four server status checks in a fixed priority: rollback stop,
        /// then abnormal stop, then abort, then background download, otherwise normal. For example,
        /// abnormalStop and abort both true give Rollback_Check. Both rollback cases also switch
        /// the server to always-rollback mode.
        /// </summary>
        private void RunTypeInit()
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.RunTypeInit()", UpdateServerResult.OK);
            m_runType = RunType.Normal;
            IsAlreadyAbortCheck = false;

            // All four checks are made before branching, so each one is queried even when an
            // earlier one decides the result.
            bool abnormalStop = m_updateServer.IsAbnormalStopped();
            bool rollbackStop = m_updateServer.IsRollbackStatus();
            bool abort = m_updateServer.IsAbortUpdate();
            bool downloadBackground = m_updateServer.IsDownload_Background();

            UpdateLog.WriteLog(true, string.Format("Window_Loaded(): abort: {0} abnormalStop: {1}  rollbackstop : {2} ", abort.ToString(), abnormalStop.ToString(), rollbackStop.ToString()), UpdateServerResult.OK);

            /*--------------------*/
            // 1. Rollback_Stop
            /*--------------------*/
            if (rollbackStop)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.RunTypeInit() rollbackStop = true", UpdateServerResult.OK);
                m_runType = RunType.Rollback_Stop;
                m_updateServer.SetAlwaysRollbackMode(true);
            }

            /*--------------------*/
            //2. Rollback_Check
            /*--------------------*/
            else if (abnormalStop)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.RunTypeInit() abnormalStop = true", UpdateServerResult.OK);
                m_runType = RunType.Rollback_Check;
                m_updateServer.SetAlwaysRollbackMode(true);
            }

            /*--------------------*/
            //3. Abort Check
            /*--------------------*/
            else if (abort)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.RunTypeInit() abort = true", UpdateServerResult.OK);
                m_runType = RunType.Abort;
            }

            /*--------------------*/
            //4. Download Background
            /*--------------------*/
            else if (downloadBackground)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.RunTypeInit() download_background = true", UpdateServerResult.OK);
                m_runType = RunType.Download_Background;
            }

            /*--------------------*/
            //5. normal Download+Update
            /*--------------------*/
            else
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.RunTypeInit() normal", UpdateServerResult.OK);
                m_runType = RunType.Normal;
            }
            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.RunTypeInit()", UpdateServerResult.OK);
        }

        /// <summary>
        /// Asks the server whether an update is pending, then sets the state text and the button.
        /// The Tag is UpdateCheckReady in all three outcomes. Only the no-update outcome sets
        /// m_runType to None, and only the update-exists outcome records UpdateCheckReady as the
        /// step.
        /// </summary>
        private void IsLate()
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.IsLate()", UpdateServerResult.OK);
            UpdateServerResult result = m_updateServer.IsOccurUpdate();            
            if (result == UpdateServerResult.Success_No_Update)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.IsLate()", UpdateServerResult.Success_No_Update);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_NoUpdate;                    
                    MainWindow.IsUpdateLatest(true);
                    UpdateList_State.Visibility = Visibility.Visible;
                    this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady.ToString();
                    this.Update_Button.IsEnabled = true;
                }));
                // None matches no branch in Thread_UpdateInit, but RunTypeInit replaces it before
                // that worker next runs.
                m_runType = RunType.None;
            }
            else if (result == UpdateServerResult.Error_Process_Packet00 || result == UpdateServerResult.Error_Unknown_Update_Server || result == UpdateServerResult.Error_Recevie_Packet)
            {
                // These three server or packet errors share one unknown-server message and leave
                // the step unchanged.
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.IsLate()", UpdateServerResult.Error_Process_Packet00);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_ResStr_Error_UnknownUpdateServer;
                    UpdateList_State.Visibility = Visibility.Visible;
                    this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady.ToString();
                    this.Update_Button.IsEnabled = true;
                }));
            }
            else
            {
                // Any other result, OK included, is treated as updates being available.
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.IsLate()", UpdateServerResult.OK);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_UpdateExist;
                    MainWindow.IsUpdateLatest(false);
                    UpdateList_State.Visibility = Visibility.Visible;
                    this.Update_Button.Opacity = 1;
                    this.Update_Button.IsEnabled = true;
                    this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady.ToString();
                }));

                CurrentUpdateStep = UpdateStepEnum.UpdateCheckReady;
                UpdateStepSave = UpdateStepEnum.UpdateCheckReady;
                // After a finished update or rollback the flag is false. It is set back to true
                // before the click, so that SetPhase queues Thread_UpdateCheck instead of
                // Thread_UpdateInit again. The click sees Tag UpdateCheckReady, and the queued
                // worker waits until this caller's worker signals resetEvent.
                if (!IsFirstExecute)
                {
                    IsFirstExecute = true;
                    UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.IsLate() IsFirstExecute = false", UpdateServerResult.OK);
                    Application.Current.Dispatcher.Invoke(new Action(
                        delegate()
                        {
                            Update_Button_Click(null, null);
                        }
                    ));
                }
            }
            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.IsLate()", UpdateServerResult.OK);
        }

        /// <summary>
        /// First phase worker, queued by GetADUri or by a check click while IsFirstExecute is
        /// false. Normal runs IsLate; the rollback types hand over to Thread_Rollback; Abort and
        /// Download_Background ask the server whether an interrupted update can resume.
        /// </summary>
        private void Thread_UpdateInit(object obj)
        {
            resetEvent.WaitOne(); // 통신 이벤트 될 때까지 대기
            
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.Thread_UpdateInit()", UpdateServerResult.OK);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_Check;
                UpdateList_State.Visibility = Visibility.Visible;
            }));
           
            // False only after a completed update or rollback, so the server status is read again
            // instead of reusing the run type from page load.
            if (!IsFirstExecute)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateInit() IsFirstExecute = false", UpdateServerResult.OK);
                RunTypeInit();
            }

            /*--------------------*/
            // 1. DownloadUpdate
            /*--------------------*/
            if (m_runType == RunType.Normal)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateInit() m_runType = normal", UpdateServerResult.OK);
                IsLate(); // 최신 업데이트 확인
                resetEvent.Set();
            }

            /*--------------------*/
            // 2. Rollback
            /*--------------------*/
            else if (m_runType == RunType.Rollback_Check || m_runType == RunType.Rollback_Stop)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateInit() m_runType = rollback_check or stop", UpdateServerResult.OK);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Update_State_Rollback;
                    this.UpdateList_State.Visibility = Visibility.Visible;
                    this.Update_Button.Opacity = 0.3;
                    this.Update_Button.IsEnabled = false;
                    this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Cancel;
                    this.Update_Button.Tag = UpdateStepEnum.Rollback.ToString();
                }));

                // Setting UpdateStep queues Thread_Rollback, which waits on resetEvent until this
                // worker sets it just below.
                UpdateStepSave = UpdateStepEnum.Rollback;
                CurrentUpdateStep = UpdateStepEnum.Rollback;
                UpdateStep = UpdateStepEnum.Rollback;

                resetEvent.Set();
            }

            /*--------------------*/
            // 3. Finalize
            /*--------------------*/
            else if (m_runType == RunType.Abort || m_runType == RunType.Download_Background)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateInit() m_runType = " + m_runType.ToString(), UpdateServerResult.OK);
                if (m_runType == RunType.Download_Background)
                {
                    UpdateLog._WriteLastUpdateLogToDownload();
                }
                UpdateServerResult result1 = m_updateServer.IsResumeDoUpdate();
                Update.UpdateControl.Util.TraceUtil.OutLine("return ({0}) from m_updateServer.IsResumeDoUpdate()", result1);
                // The four listed errors show a dialog and then fall back to a normal IsLate
                // check; any other non-OK result changes nothing on screen.
                switch (result1)
                {
                    case UpdateServerResult.Error_No_Exit_Update_Target:
                    case UpdateServerResult.Error_Excute_IExplore:
                    case UpdateServerResult.Error_Not_Enough_Diskspace:
                    case UpdateServerResult.Error_Cannot_Create_Update_Engnie:
                        {
                            UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateInit() result = error", UpdateServerResult.OK);
                            MsgDialog(result1);
                            IsLate();
                            break;
                        }
                }
                // OK readies the page for a check click. The text differs for a finished
                // background download and for an interrupted update, but both leave Tag
                // UpdateCheckReady.
                if (result1 == UpdateServerResult.OK)
                {
                    UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateInit() result = ok", UpdateServerResult.OK);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (m_runType == RunType.Download_Background)
                        {
                            this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_ResStr_UpdateReady; // 백그라운드 다운로드 완료 보여줌.
                            MainWindow.IsUpdateLatest(false);
                            this.UpdateList_State.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_Question_ContinueUpdate; // 업데이트 계속 할 것인지 물어봄.
                            MainWindow.IsUpdateLatest(false);
                            this.UpdateList_State.Visibility = Visibility.Visible;
                        }
     
						this.Update_Button.Opacity = 1;
                        this.Update_Button.IsEnabled = true;
                        this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady.ToString();

                    }));

                    CurrentUpdateStep = UpdateStepEnum.UpdateCheckReady;
                    UpdateStepSave = UpdateStepEnum.UpdateCheckReady;
                }
                resetEvent.Set();
            }
            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.Thread_UpdateInit()", UpdateServerResult.OK);
        }

        /// <summary>
        /// Runs the full search with Research. While it runs, the button reads Cancel with Tag
        /// AbortReady, so a click only records Abort. The result picks the next state: updates
        /// found (list built, Start button, Tag DoUpdateReady), none found, a required self-update,
        /// user abort, or an error.
        /// </summary>
        private void Thread_UpdateCheck(object obj)
        {
            resetEvent.WaitOne();
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.Thread_UpdateCheck()", UpdateServerResult.OK);
            UpdateStepSave = UpdateStepEnum.UpdateCheck;
            CurrentUpdateStep = UpdateStepEnum.UpdateCheck;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_Check;
                this.UpdateList_State.Visibility = Visibility.Visible;
                this.Update_Button.Opacity = 1;
                this.Update_Button.IsEnabled = true;
                this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Cancel;
                this.Update_Button.Tag = UpdateStepEnum.AbortReady.ToString();
            }));
           
            // Blocks this worker until the search ends; the UI set just above stays in place
            // meanwhile.
            UpdateServerResult result = m_updateServer.Research();
            
            /*최신버전이 있는 경우*/
            if (result == UpdateServerResult.OK || result == UpdateServerResult.OK_Delay)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateCheck() result = ok, ok_delay", UpdateServerResult.OK);
                // The list is built before the button changes to Start, so it is in place if an
                // automatic start follows.
                CreateUpdateList();
                
                UpdateLog.WriteLog("Update check", result);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow.IsUpdateLatest(false);
                    this.Update_Button.Opacity = 1;
                    this.Update_Button.IsEnabled = true;
                    this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Start;
                    this.Update_Button.Tag = UpdateStepEnum.DoUpdateReady.ToString();
                    // These setters call Dispatcher.Invoke themselves; on the UI thread that runs
                    // inline.
                    DownloadProgressValue = 0;
                    ApplyProgressValue = 0;
                    // Auto-start: the click sees Tag DoUpdateReady, set just above, and queues
                    // Thread_DoUpdate, which waits until this worker signals resetEvent at its
                    // end.
                    if (!IsFirstExecute) {
                        Update_Button_Click(null, null);
                    }
                }));

            }
            /*최신버전이 없는 경우*/
            else if (result == UpdateServerResult.Success_No_Update)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateCheck() result = Success_no_update", UpdateServerResult.OK);
                UpdateLog.WriteLog("Update check", result);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_NoUpdate;
                    MainWindow.IsUpdateLatest(true);
                    this.UpdateList_State.Visibility = Visibility.Visible;
                    this.Update_Button.Opacity = 1;
                    this.Update_Button.IsEnabled = true;
                    this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Check;
                    this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady.ToString();
                    UpdateStepSave = UpdateStepEnum.None;
                    CurrentUpdateStep = UpdateStepEnum.None;
                }));
            }
            /*갱신 AD가 필요한 경우*/
            else if (result == UpdateServerResult.OK_SelfUpdate || result == UpdateServerResult.OK_OnlySelfUpdate)
            {
                // bFlag is true only for OK_OnlySelfUpdate and is passed to SelfUpdate; the dialog
                // is shown with OK_SelfUpdate in both cases.
                bool bFlag = false;
                if (result == UpdateServerResult.OK_SelfUpdate)
                {
                    UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateCheck() result = selfupdate", UpdateServerResult.OK);
                    UpdateLog.WriteLog("SelfUpdate", result);
                }
                else
                {
                    UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateCheck() result = onlyselfupdate", UpdateServerResult.OK);
                    UpdateLog.WriteLog("OnlySelfUpdate", result);
                    bFlag = true;
                }
                if (MsgDialog(UpdateServerResult.OK_SelfUpdate) == NoticeMsgBox.ButtonType.OK)
                {
                    m_updateServer.SelfUpdate(bFlag);
                    // The process exits right after SelfUpdate, so resetEvent is not signaled on
                    // this path.
                    Environment.Exit(0);
                }
                else
                {
                    UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateCheck() result = userabort", UpdateServerResult.OK);
                    UpdateLog.WriteLog("User Abort", result);
                    m_updateServer.Clear();
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_UpdateExist;
                        this.UpdateList_State.Visibility = Visibility.Visible;
                        this.Update_Button.Opacity = 1;
                        this.Update_Button.IsEnabled = true;
                        this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Check;
                        // Tag gets the enum value itself, not its string. Update_Button_Click
                        // compares Tag.ToString(), which gives the same name, so both forms select
                        // the same case.
                        this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady;
                        UpdateStepSave = UpdateStepEnum.None;
                        CurrentUpdateStep = UpdateStepEnum.None;
                    }));
                }
            }
            /*AD갱신을 하지 않는 경우*/
            else if (result == UpdateServerResult.Error_UserAbort)
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateCheck() result = userabort", UpdateServerResult.OK);
                UpdateLog.WriteLog("User Abort", result);
                m_updateServer.Clear();
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_UpdateCancel;
                    this.UpdateList_State.Visibility = Visibility.Visible;
                    this.Update_Button.Opacity = 1;
                    this.Update_Button.IsEnabled = true;
                    this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Check;
                    this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady;
                    UpdateStepSave = UpdateStepEnum.None;
                    CurrentUpdateStep = UpdateStepEnum.None;
                }));
            }
            else
            {
                UpdateLog.WriteLog(true, "DEBUG: Process UpdatePage.Thread_UpdateCheck() result = error", UpdateServerResult.OK);
                UpdateLog.WriteLog("Update List error", result);
                // The dialog blocks this worker until it is closed, and only then is the error
                // text shown.
                MsgDialog(result);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateList_State.Visibility = Visibility.Visible;
                    this.UpdateList_State.Text = PageUtil.ErrorCodeToMessage(result);
                    this.Update_Button.Opacity = 1;
                    this.Update_Button.IsEnabled = true;
                    this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Check;
                    this.Update_Button.Tag = UpdateStepEnum.UpdateCheckReady;
                }));
            }
            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.Thread_UpdateCheck()", UpdateServerResult.OK);
            resetEvent.Set();
        }

        /// <summary>
        /// Applies the update with RunUpdate after a Start click or an auto-start. A hidden marker
        /// file exists while it runs and is removed only on success or after rollback. OK resets
        /// the page for a new check and calls ProcessStart. User abort or any unlisted error
        /// switches to rollback. OK_Terminate, OK_Download and NO_Complete leave the page and the
        /// marker as they are.
        /// </summary>
        private void Thread_DoUpdate(object obj)
        {  
            resetEvent.WaitOne();
            Update.UpdateControl.Util.TraceUtil.OutLine("Start Thread_DoUpdate()");
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateList_State.Visibility = Visibility.Hidden;
                this.Update_Button.Opacity = 1;
                this.Update_Button.IsEnabled = true;
                this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Cancel;
                this.Update_Button.Tag = UpdateStepEnum.AbortReady.ToString();
            }));

            // Created before RunUpdate, so the file is present for the whole run.
            update_check_file(true);
            UpdateServerResult result = m_updateServer.RunUpdate();
            switch (result)
            {
                /*정상*/
                case UpdateServerResult.OK:
                    {
                        UpdateStepSave = UpdateStepEnum.Done;
                        CurrentUpdateStep = UpdateStepEnum.Done;
                        m_runType = RunType.None;
                        m_updateServer.Clear();
                        // False makes the next check click go through Thread_UpdateInit, which
                        // reads the server status again.
                        IsFirstExecute = false;
                        update_check_file(false);
                        m_updateServer.ProcessStart();

                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            this.UpdateList_State.Visibility = Visibility.Visible;
                            this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_NoUpdate;
                            MainWindow.IsUpdateLatest(true);
	                        // Clearing ItemsSource lets CreateUpdateList build a fresh list on the
	                        // next check, since it returns early while a list is set.
	                        UpdateListBox.ItemsSource = null;
	                        Update_Button.Opacity = 1;
	                        Update_Button.IsEnabled = true;
	                        Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Check;
	                        Update_Button.Tag = UpdateStepEnum.UpdateCheckReady.ToString();
                        }));
                        break;
                    }
                case UpdateServerResult.OK_Terminate:
                case UpdateServerResult.OK_Download:
                    {
                        break;
                    }
                /*취소 완료*/
                case UpdateServerResult.Error_UserAbort:
                    {
                        UpdateStepSave = UpdateStepEnum.Rollback;
                        CurrentUpdateStep = UpdateStepEnum.Rollback;
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            this.Update_Button.Tag = UpdateStepEnum.None.ToString();
                        }));
                        // Tag None matches no case in Update_Button_Click, so clicks do nothing
                        // until Thread_Rollback sets its own Tag. That worker starts after the Set
                        // at the end of this method.
                        UpdateStep = UpdateStepEnum.Rollback;
                        break;
                    }
                /*완료되지 않음*/
                case UpdateServerResult.NO_Complete:
                    {
                    break;
                    }
                default:
                {
                        UpdateStepSave = UpdateStepEnum.Rollback;
                        CurrentUpdateStep = UpdateStepEnum.Rollback;
                        // The dialog runs inside this UI callback, where MsgDialog's own Invoke
                        // runs inline. This worker waits until the dialog is closed before queuing
                        // rollback.
                        Application.Current.Dispatcher.Invoke(new Action(
                        delegate()
                        {
                            MsgDialog(result);
                        }
                        ));
                        UpdateStep = UpdateStepEnum.Rollback;
                        break;
                    }
            }
            Update.UpdateControl.Util.TraceUtil.OutLine("after m_updateServer.RunUpdate() in Start Thread_DoUpdate()");
            resetEvent.Set();
        }

        /// <summary>
        /// Undoes an interrupted or failed update with DoRollback. For a missing update target or a
        /// browser-launch error, it shows the NoAbort variant of the message and calls DoRollback
        /// again. Any other result, success or not, ends the loop and resets the page much as after
        /// a finished update, except that the state text says an update exists.
        /// </summary>
        private void Thread_Rollback(object obj)
        {
            resetEvent.WaitOne();
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_UpdateCancel;
                this.UpdateList_State.Visibility = Visibility.Hidden;
                this.Update_Button.Opacity = 0.3;
                this.Update_Button.IsEnabled = false;
                this.Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Cancel;
                this.Update_Button.Tag = UpdateStepEnum.Rollback.ToString();
                Update_Progress.IsEnabled = false;
            }));
            bool bRetry = false;
            // bRetry is set to true to leave the loop, so the loop repeats for as long as only
            // those two errors come back.
            while (!bRetry)
            {
                UpdateServerResult result = m_updateServer.DoRollback();

                switch (result)
                {
                    case UpdateServerResult.Error_No_Exit_Update_Target:
                        {
                            MsgDialog(UpdateServerResult.Error_No_Exit_Update_Target_NoAbort);
                            break;
                        }
                    case UpdateServerResult.Error_Excute_IExplore:
                        {
                            MsgDialog(UpdateServerResult.Error_Excute_IExplore_NoAbort);
                            break;
                        }
                    default:
                        {
                            bRetry = true;
                            IsFirstExecute = false;
                            IsAlreadyAbortCheck = false;
                            m_updateServer.Clear();
                            UpdateStepSave = UpdateStepEnum.Done;
                            CurrentUpdateStep = UpdateStepEnum.Done;
                            m_runType = RunType.None;
                            // The marker created by Thread_DoUpdate is removed here too, once
                            // rollback has run.
                            update_check_file(false);
                            m_updateServer.ProcessStart();
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                this.UpdateList_State.Visibility = Visibility.Visible;
                                this.UpdateList_State.Text = SolneNo.Properties.Resources.UpdatePage_Str_PageMessage_UpdateExist;
                                MainWindow.IsUpdateLatest(false);
	                            UpdateListBox.ItemsSource = null;
	                            // Both progress bars are zeroed here; the success path in
	                            // Thread_DoUpdate leaves them as they were.
	                            DownloadProgressValue = 0;
	                            ApplyProgressValue = 0;
	                            Update_Button.Opacity = 1;
	                            Update_Button.IsEnabled = true;
	                            Updat_Button_Content.Text = SolneNo.Properties.Resources.UpdatePage_UpdateButton_Check;
	                            Update_Button.Tag = UpdateStepEnum.UpdateCheckReady.ToString();
                            }));
                            break;
                        }
                }
            }
            resetEvent.Set();
        }

        /// <summary>
        /// Maps a phase to the worker queued for it; every worker waits on resetEvent, so queuing
        /// never runs two phases at once. UpdateCheck goes through Thread_UpdateInit while
        /// IsFirstExecute is false. The ready and Finalize phases queue nothing, and neither do
        /// None, AbortReady, Abort, Done or Error, which have no case.
        /// </summary>
        private void SetPhase(UpdateStepEnum phase)
        {
            switch (phase)
            {
                case UpdateStepEnum.UpdateInit: //UpdatePage 초기화
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Thread_UpdateInit));
                    break;
                case UpdateStepEnum.UpdateCheck: // 업데이트 리스트 검색
                    if (!IsFirstExecute)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(Thread_UpdateInit));
                    }
                    else
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(Thread_UpdateCheck)); // 전체 다 검색하는 스레드
                    }               
                    break;
                case UpdateStepEnum.DoUpdate: // 시작버튼 누르면 실행되는 부분
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Thread_DoUpdate));
                    break;
                case UpdateStepEnum.Rollback:
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Thread_Rollback));
                    break;
                case UpdateStepEnum.UpdateCheckReady:
                case UpdateStepEnum.DoUpdateReady:
                case UpdateStepEnum.Finalize:
                    break;
            }
        }

        /**
	     * @fn SetCheckImage
	     * @brief 체크할 목록을 나타낸다.
	     */
        public static void SetCheckImage(string name)
        {
            // Items reflects ItemsSource. Only rows whose m_Name equals the name change, and
            // duplicate names are all ticked.
            ItemCollection collection = UpdateListBox.Items;

            foreach (UpdateListItem item in collection)
            {
                if (item.m_Name == name)
                {
                    item.Complete = 1;
                }
            }
        }

        /// <summary>
        /// Clears every tick set by SetCheckImage; rows with any other Complete value are left
        /// alone.
        /// </summary>
        public static void SetUnCheckImage()
        {
            ItemCollection collection = UpdateListBox.Items;

            foreach (UpdateListItem item in collection)
            {
                if (item.Complete == 1)
                {
                    item.Complete = 0;
                }
            }
        }

        /// <summary>
        /// Creates (true) or deletes (false) a hidden marker file under the user's roaming AppData
        /// folder. The constant is appended with no separator added, so it must supply any leading
        /// backslash.
        /// </summary>
        private void update_check_file(bool create)
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering UpdatePage.update_check_file()", UpdateServerResult.OK);
            string s = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            s += Constants.UpdateCheckFilePath;
            if (create)
            {
                UpdateLog.WriteLog(true, "DEBUG: Processing UpdatePage.update_check_file(true)", UpdateServerResult.OK);
                if (!File.Exists(s))
                {
                    // Creating and disposing at once leaves an empty file; 10 is the buffer size,
                    // not a length.
                    File.Create(s, 10, FileOptions.Asynchronous).Dispose();
                    UpdateLog.WriteLog(true, "DEBUG: Create update check file", UpdateServerResult.OK);
                }
                // SetAttributes replaces all attributes with Hidden alone, also on a file that
                // already existed.
                File.SetAttributes(s, FileAttributes.Hidden);
                UpdateLog.WriteLog(true, "DEBUG: Attributes update check file", UpdateServerResult.OK);
            }
            else
            {
                UpdateLog.WriteLog(true, "DEBUG: Processing UpdatePage.update_check_file(false)", UpdateServerResult.OK);
                bool deleted = false;
                // Tries up to 100000 times and sleeps one second after each exception, for example
                // while another process holds the file. An absent file never reaches Delete, so
                // deleted stays false; the loop then finishes without sleeping and the failure
                // message is logged.
                for (int i = 0; i < 100000; i++)
                {
                    try
                    {
                        if (File.Exists(s))
                        {
                            File.Delete(s);
                            deleted = true;
                            UpdateLog.WriteLog(true, "DEBUG: Delete Success update check file", UpdateServerResult.OK);
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        UpdateLog.WriteLog(true, "DEBUG: Delete Error update check file", UpdateServerResult.OK);
                        Thread.Sleep(1000);
                    }
                }
                if (!deleted)
                {
                    UpdateLog.WriteLog(true, "DEBUG: Delete Failed update check file", UpdateServerResult.OK);
                }
            }
            UpdateLog.WriteLog(true, "DEBUG: Leaving UpdatePage.update_check_file()", UpdateServerResult.OK);
        }

        /// <summary>
        /// The single button's Tag names the next action. Workers also call this handler with null
        /// arguments from UI-thread callbacks to advance on their own.
        /// </summary>
        private void Update_Button_Click(object sender, RoutedEventArgs e) // 업데이트 버튼 누를 때 발생되는 이벤트
        {
            switch (this.Update_Button.Tag.ToString())
            {
                case "UpdateCheckReady":
                    // Tag becomes None before the phase starts, so a second click matches no case
                    // and cannot queue another worker.
                    this.Update_Button.Tag = UpdateStepEnum.None.ToString();
                    UpdateStepSave = UpdateStepEnum.UpdateCheck;
                    CurrentUpdateStep = UpdateStepEnum.UpdateCheck;
                    UpdateStep = UpdateStepEnum.UpdateCheck;
                    break;
                case "DoUpdateReady":
                    this.Update_Button.Tag = "None";
                    UpdateStepSave = UpdateStepEnum.DoUpdate;
                    CurrentUpdateStep = UpdateStepEnum.DoUpdate;
                    UpdateStep = UpdateStepEnum.DoUpdate;
                    break;
                // Cancel during a check or an update only records Abort in CurrentUpdateStep; no
                // worker is queued and the Tag stays AbortReady.
                case "AbortReady":
                    CurrentUpdateStep = UpdateStepEnum.Abort;
                    break;
            }
        }
        /// <summary>
        /// Shows NoticeMsgBox modally on the UI thread and returns the button the user chose,
        /// blocking the caller until the dialog closes. It can be called from workers and from UI
        /// callbacks, where Invoke runs inline.
        /// </summary>
        public static NoticeMsgBox.ButtonType MsgDialog(UpdateServerResult result)
        {
            NoticeMsgBox MessageDialog = null;
            NoticeMsgBox.ButtonType selected = NoticeMsgBox.ButtonType.None;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MessageDialog = new NoticeMsgBox(result);
                MessageDialog.ShowDialog();
                selected = MessageDialog.GetUserSelected();
            }));

            return selected;            
        }
    }
}
