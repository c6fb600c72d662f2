/*
 * Loads a catalogue of downloadable items on a thread-pool thread, splits it into four category
 * lists, and shows the language-pack list first. The download manager is created once, on the
 * first load, and its start, progress and completion events are passed to the UI thread through
 * Application.Current.Dispatcher to drive a progress bar. On completion the downloaded file is
 * started, and the thread that raised the event waits until that program exits. Category buttons
 * swap cached lists into the list view, selecting an item fills the detail panel, and the download
 * button queues the download on the thread pool.
 */
using DownloadManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolneNo
{
    public partial class DownloadCenterPage : Page
    {
        /// <summary>
        /// Stays null until the first list load creates it, so its event handlers are attached only
        /// once.
        /// </summary>
        DownloadManager.DownloadManager downloadManager = null;
        /// <summary>
        /// Each category list stays null when its category is missing from the manager, and
        /// UpdateList shows the empty-list message for null.
        /// </summary>
        List<DownloadItem> langs;
        List<DownloadItem> fonts;
        List<DownloadItem> addons;
        List<DownloadItem> etcs;
        public DownloadCenterPage()
        {
            InitializeComponent();
            // The constructor returns at once because the catalogue is read on a thread-pool
            // thread.
            GetDownloadList();
        }

        private void GetDownloadList()
        {
            // Any exception from loading is caught inside the work item and reported through the
            // dispatcher, so it does not escape on a pool thread.
            ThreadPool.QueueUserWorkItem((arg) =>
            {
                try
                {
                    GetDownloadList_Impl();
                }
                catch (Exception e)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("failed to get download list");
                    }));
                }
            });
        }

        private void GetDownloadList_Impl(bool refresh = false)
        {
            // Registration happens only when the manager is first created; refresh is then forced
            // to true so the first call reads the categories even though the default argument is
            // false.
            if (downloadManager == null)
            {
                downloadManager = new DownloadManager.DownloadManager();

                // 다운로드 진행이벤트 등록
                downloadManager.OnDownloadProgress += (amount, delta, total) =>
                {
                    // Event handlers may run off the UI thread, so the progress control is touched
                    // only inside Dispatcher.Invoke.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        progress.Value = amount;
                    }));
                };
                // 다운로드 시작이벤트 등록
                downloadManager.OnDownloadStart += (amount, delta, total) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // A negative total is treated as a failed start. Otherwise the bar resets:
                        // with a total of 2048, Value becomes 0 and Maximum 2048, and later
                        // progress events raise Value toward 2048.
                        if (total < 0)
                        {
                            MessageBox.Show("failed to download");
                        }
                        else
                        {
                            progress.Visibility = Visibility.Visible;
                            progress.Value = 0;
                            progress.Maximum = total;
                        }
                    }));
                };
                // 다운로드 완료이벤트 등록
                downloadManager.OnDownloadComplete += (target) =>
                {
                    // The path is resolved before the bar is hidden, and the file is launched only
                    // if it exists on disk.
                    var path = downloadManager.DownloadPath(target);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        progress.Visibility = Visibility.Hidden;
                    }));
                    if (File.Exists(path))
                    {
                        // A Win32Exception from starting the file is swallowed, so a refused
                        // launch does not leave the completion handler with an exception.
                        try
                        {
                            var p = Process.Start(path);
                            if (p != null)  // 이미 떠 있는 프로그램이 열면 새 프로세스가 없다
                            {
                                // Blocks the thread that raised the completion event until the
                                // launched program closes.
                                p.WaitForExit();
                            }
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            // 관리자 권한 요청을 거절하는 등 실행하지 못했다.
                        }
                    }
                };

                refresh = true;
            }
            
            // 카테고리별로 아이템 읽어와서 저장해 놓기.
            if (refresh)
            {
                // A category is read only if the manager lists it; otherwise that field keeps its
                // earlier value, which is null on the first load.
                if (downloadManager.Categories.Contains("langpacks"))
                {
                    langs = downloadManager.AvailableItemsByCategory("langpacks");
                }
                if (downloadManager.Categories.Contains("fonts"))
                {
                    fonts = downloadManager.AvailableItemsByCategory("fonts");
                }
                if (downloadManager.Categories.Contains("addons"))
                {
                    addons = downloadManager.AvailableItemsByCategory("addons");
                }
                if (downloadManager.Categories.Contains("etcs"))
                {
                    etcs = downloadManager.AvailableItemsByCategory("etcs");
                }

                // Only the language-pack list is shown after a load; the other lists wait for
                // their category buttons.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // UI 리스트 갱신
                    UpdateList(langs);
                }));
            }
        }

        /// <summary>
        /// 리스트뷰 갱신.
        /// </summary>
        /// <param name="items"></param>
        public void UpdateList(List<DownloadItem> items)
        {
            // The list is rebuilt from scratch, and the info message shows whenever nothing was
            // added.
            downloadItemList.Items.Clear();
            if (items != null)
            {
                foreach (var item in items)
                {
                    downloadItemList.Items.Add(item);
                }
            }
            if (items == null || downloadItemList.Items.Count == 0)
            {
                infoMsg.Visibility = Visibility.Visible;
            }
            else
            {
                infoMsg.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 리스트에서 아이템을 선택했다면.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ListView_SelectionChanged(Object sender, EventArgs e)
        {
            // A cleared selection arrives as null and hides the detail panel instead of showing
            // stale fields.
            var item = (DownloadManager.DownloadItem) downloadItemList.SelectedItem;
            if (item == null)
            {
                workspace.Visibility = Visibility.Hidden;
                return;
            }

            workspace.Visibility = Visibility.Visible;
            itemName.Text = item.Name;
            itemVersion.Text = "버전 " + item.RemoteVersion;
            itemDesc.Text = item.Description;
        }

        /// <summary>
        /// 리스트에서 선택한 아템 다운로드.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DownloadButton_Click(Object sender, EventArgs e)
        {
            // Nothing is queued when no item is selected.
            var target = downloadItemList.SelectedItem as DownloadManager.DownloadItem;
            if (target == null)
            {
                return;
            }
            // The download runs on a pool thread; its progress reaches the UI only through the
            // handlers registered in GetDownloadList_Impl.
            ThreadPool.QueueUserWorkItem((obj) =>
            {
                var item = obj as DownloadManager.DownloadItem;
                downloadManager.Download(item);
            }, target);
        }

        public void DownloadButton_MouseEnter(Object sender, EventArgs e)
        {
            // Applies fixed hover colours parsed from hex strings; MouseLeave sets the resting
            // colours back.
            var button = (Button)sender;

            var tag = button.Tag.ToString();
            var converter = new System.Windows.Media.BrushConverter();
            button.BorderBrush = (Brush)converter.ConvertFrom("#FF96A6CD");
            button.Background = (Brush)converter.ConvertFrom("#FFE2E6F1");
            button.Foreground = (Brush)converter.ConvertFrom("#FF335095");
        }

        public void DownloadButton_MouseLeave(Object sender, EventArgs e)
        {
            var button = (Button)sender;

            var tag = button.Tag.ToString();
            var converter = new System.Windows.Media.BrushConverter();
            button.BorderBrush = (Brush)converter.ConvertFrom("#FFCCCCCC");
            button.Background = (Brush)converter.ConvertFrom("#FFFFFFFF");
            button.Foreground = (Brush)converter.ConvertFrom("#FF000000");
        }

        /// <summary>
        /// These handlers show the cached lists and do not query the download manager again.
        /// </summary>
        public void DisplayLangPacks(Object sender, EventArgs e)
        {
            UpdateList(langs);
        }
        public void DisplayFonts(Object sender, EventArgs e)
        {
            UpdateList(fonts);
        }
        public void DisplayAddons(Object sender, EventArgs e)
        {
            UpdateList(addons);
        }
        public void DisplayETC(Object sender, EventArgs e)
        {
            UpdateList(etcs);
        }
    }
}
