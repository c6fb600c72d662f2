/*
 * Builds and drives the scrolling activity list. Update rebuilds the StackPanel from ItemsSource
 * on a worker thread and groups consecutive items by Date under header rows, and every UI change
 * goes through the dispatcher. Clicks are resolved by finding the row whose MouseHit is set. A
 * left click on a header folds its group, and any other click selects a row and raises
 * SelectionChanged. ScrollIntoDate measures row heights to put a date header at the top, adding a
 * spacer row when the content below is too short. The context menu and Alt key commands act on
 * SelectedItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolneNo {
    /// <summary>
    /// ActivityListView.xaml의 상호 작용 논리
    /// </summary>
    public partial class ActivityListView : UserControl {
        /// <summary>
        /// These commands are bound to Alt+P, Alt+C and Alt+A in the constructor, and their
        /// handlers act on SelectedItem.
        /// </summary>
        public static readonly RoutedCommand CopyFullPath = new RoutedCommand();
        public static readonly RoutedCommand CopyDirPath = new RoutedCommand();
        public static readonly RoutedCommand OpenDirectory = new RoutedCommand();

        /// <summary>
        /// Update reads this list in order, and only consecutive items with equal Date form one
        /// group, so it must be sorted by date to get one header per date.
        /// </summary>
        public List<DocItemTemplate> ItemsSource = new List<DocItemTemplate>();
        public DocItemTemplate SelectedItem;
        /// <summary>
        /// Invoked with the selected DocItemTemplate as the sender and null event arguments.
        /// </summary>
        public SelectionChangedEventHandler SelectionChanged;

        public String Month = "";

        object updateLock = new object();
        Thread updateThread;

        public ActivityListView() {
            InitializeComponent();

            // The menu items are taken by position, so their order in the markup must match the
            // three captions below.
            var item0 = (MenuItem)ScrollView.ContextMenu.Items[0];
            var item1 = (MenuItem)ScrollView.ContextMenu.Items[1];
            var item2 = (MenuItem)ScrollView.ContextMenu.Items[2];

            item0.Header = Properties.Resources.ActivityPage_CopyFullPath;
            item1.Header = Properties.Resources.ActivityPage_CopyDirectoryPath;
            item2.Header = Properties.Resources.ActivityPage_OpenDirectory;

            InputBindings.Add(new KeyBinding(CopyFullPath, new KeyGesture(Key.P, ModifierKeys.Alt)));
            InputBindings.Add(new KeyBinding(CopyDirPath, new KeyGesture(Key.C, ModifierKeys.Alt)));
            InputBindings.Add(new KeyBinding(OpenDirectory, new KeyGesture(Key.A, ModifierKeys.Alt)));

            Month = DateTime.Now.ToString("yyyy-MM");

            Update();
        }

        public void Update() {
            // A rebuild that is still running is aborted, so that only the newest ItemsSource
            // contents are shown.
            if(updateThread != null) {
                if(updateThread.ThreadState == ThreadState.Running) {
                    updateThread.Abort();
                }
            }
            updateThread = new Thread(() => {
                // The lock stops two rebuilds from interleaving their Clear and Add calls; a new
                // thread waits until the previous one releases it.
                lock(updateLock) {
                    // The loop runs off the UI thread, so every StackPanel change is marshalled.
                    // Invoke blocks until the change is done, which keeps the rows in ItemsSource
                    // order.
                    Application.Current.Dispatcher.Invoke(() => {
                        StackPanel.Children.Clear();
                    });
                    String lastDateTime = null;
                    ActivityListItem lastItem = null;
                    foreach(DocItemTemplate item in ItemsSource) {
                        // A header is inserted whenever the date changes. For example, dates A, A,
                        // B give header A, two items, header B and one item.
                        if(lastDateTime == null || !lastDateTime.Equals(item.Date)) {
                            String dt_cur = item.Date;
                            Application.Current.Dispatcher.Invoke(() => {
                                // Before a new header, the previous group's final item gets its
                                // bottom line.
                                if(lastItem != null) {
                                    lastItem.LastItem = true;
                                }
                                var uiItem = new ActivityListItem(dt_cur);
                                // Only the header created on an empty panel counts as the first
                                // header and loses its top border.
                                if(StackPanel.Children.Count == 0) {
                                    uiItem.FirstHeader = true;
                                }
                                StackPanel.Children.Add(uiItem);
                            });
                        }
                        Application.Current.Dispatcher.Invoke(() => {
                            var uiItem = new ActivityListItem(item);
                            // Copying the date onto the item row lets ToggleFold find it by the
                            // same HeaderText as its header.
                            uiItem.HeaderText = item.Date;
                            StackPanel.Children.Add(uiItem);
                            lastItem = uiItem;
                        });
                        lastDateTime = item.Date;
                    }
                }
            });
            updateThread.Start();
        }

        /// <summary>
        /// 특정 날짜로 스크롤 시킨다. date를 포함하고 있는 날짜가 최상단에 위치하게 된다.
        /// </summary>
        public void ScrollIntoDate(string date) {
            // Offset of the target header: 26 for each header plus 64 for each unfolded document
            // row above it.
            double lastHeaderPositionY = 0;
            // Height of the target header and everything after it, counted the same way.
            double postFirstHeaderHeight = 0;
            double surplusSpaceHeight = 0;

            ActivityListItem scrollOver = null;
            // Any earlier spacer is removed first so its height is not counted in the measurement.
            foreach(ActivityListItem lvItem in StackPanel.Children) {
                if(lvItem.ScrollOver > 0) {
                    scrollOver = lvItem;
                    break;
                }
            }
            StackPanel.Children.Remove(scrollOver);

            scrollOver = null;
            foreach(ActivityListItem lvItem in StackPanel.Children) {
                // The first header whose text equals date splits the rows. Rows before it add to
                // the offset, and it and later rows add to the height below.
                if(lvItem.Header && lvItem.HeaderText.Equals(date)) {
                    scrollOver = lvItem;
                }
                if(scrollOver == null) {
                    if(lvItem.Header) {
                        lastHeaderPositionY += 26;
                    }
                    else {
                        if(!lvItem.Folded) {
                            lastHeaderPositionY += 64;
                        }
                    }
                }
                else {
                    if(lvItem.Header) {
                        postFirstHeaderHeight += 26;
                    }
                    else {
                        if(!lvItem.Folded && lvItem.ScrollOver == 0)
                            postFirstHeaderHeight += 64;
                    }
                }
            }

            // If the content from the target down is shorter than the viewport minus one header, a
            // spacer fills the gap so the header can reach the top. For example, a viewport of 400
            // and 154 pixels below gives a 246-pixel spacer. An offset of 0 needs no spacer.
            if(lastHeaderPositionY != 0 && postFirstHeaderHeight < ListViewBorder.Height - 26) {
                surplusSpaceHeight = ListViewBorder.Height - postFirstHeaderHeight;
                var item = new ActivityListItem("");
                item.ScrollOver = surplusSpaceHeight;
                StackPanel.Children.Add(item);
            }

            // For example, one header and three items above the target give 26 + 192 = 218.
            ScrollView.ScrollToVerticalOffset(lastHeaderPositionY);
        }

        /// <summary>
        /// The first row with MouseHit set is the target. A left click on a header toggles its
        /// fold, and any other click selects the row. For a header, that sets SelectedItem to null
        /// because headers carry no DocItem.
        /// </summary>
        public void OnClick(object sender, MouseButtonEventArgs e) {
            ActivityListItem target = null;
            foreach(ActivityListItem lvItem in StackPanel.Children) {
                if(lvItem.MouseHit) {
                    target = lvItem;
                    break;
                }
            }
            if(target != null) {
                if(target.Header && e.ChangedButton == MouseButton.Left) {
                    ToggleFold(target.HeaderText);
                }
                else {
                    ToggleSelection(target);
                }
            }
        }

        /// <summary>
        /// Flips Folded on the header and on every document row whose HeaderText matches. Clearing
        /// SelectedItem makes the copy and open commands do nothing until a row is selected again,
        /// though the selected row's highlight stays.
        /// </summary>
        public void ToggleFold(String header) {
            Application.Current.Dispatcher.Invoke(() => {
                SelectedItem = null;
                foreach(ActivityListItem item in StackPanel.Children) {
                    if(item.HeaderText.Equals(header)) {
                        item.Folded = !item.Folded;
                    }
                }
            });
        }

        /// <summary>
        /// Every row is deselected first, so exactly one row shows as selected before the event is
        /// raised.
        /// </summary>
        public void ToggleSelection(ActivityListItem target) {
            Application.Current.Dispatcher.Invoke(() => {
                foreach(ActivityListItem item in StackPanel.Children) {
                    item.Selected = false;
                }
                target.Selected = true;
                SelectedItem = target.DocItem;
                if(SelectionChanged != null)
                    SelectionChanged(target.DocItem, null);
            });
        }

        /// <summary>
        /// A header row has no DocItem, so double-clicking it opens nothing.
        /// </summary>
        private void OnDoubleClick(object sender, MouseButtonEventArgs e) {
            DocItemTemplate target = null;
            foreach(ActivityListItem lvItem in StackPanel.Children) {
                if(lvItem.MouseHit) {
                    target = lvItem.DocItem;
                    break;
                }
            }
            if(target != null && e.ChangedButton == MouseButton.Left) {
                if(File.Exists(target.Path)) {
                    try {
                        // The path is handed to the shell, which opens it with its associated
                        // program; any failure is shown in a message box.
                        System.Diagnostics.Process.Start(target.Path);
                    }
                    catch(Exception ex) {
                        MessageBox.Show(ex.Message, Properties.Resources.MainWindow_Title);
                    }
                }
                else {
                    // The %s placeholder in the resource string is replaced with the missing path.
                    new HomePageMsgBox(Properties.Resources.ActivityPage_FileNotExist.Replace("%s", target.Path)).Show();
                }
            }
        }

        public void ListViewItem_CopyFullPath(object sender, ExecutedRoutedEventArgs e) {
            var target = SelectedItem;
            if(target != null) {
                Clipboard.SetText(target.Path);
            }
        }

        /// <summary>
        /// Empty or whitespace paths are skipped before GetDirectoryName is called.
        /// </summary>
        public void ListViewItem_CopyDirectoryPath(object sender, ExecutedRoutedEventArgs e) {
            var target = SelectedItem;
            if(target != null && !String.IsNullOrWhiteSpace(target.Path)) {
                Clipboard.SetText(Path.GetDirectoryName(target.Path));
            }
        }

        public void ListViewItem_OpenDirectory(object sender, ExecutedRoutedEventArgs e) {
            var target = SelectedItem;
            if(target != null && !String.IsNullOrWhiteSpace(target.Path)) {
                var directory = Path.GetDirectoryName(target.Path);
                // If the file exists, Explorer opens with the file selected. Otherwise, if its
                // folder still exists, Explorer opens that folder, and if neither exists a message
                // box reports it.
                if(File.Exists(target.Path)) {
                    System.Diagnostics.Process.Start("explorer.exe", "/select, \"" + target.Path + "\"");
                }
                else if(Directory.Exists(directory)) {
                    System.Diagnostics.Process.Start("explorer.exe", directory);
                }
                else {
                    MessageBox.Show(Properties.Resources.ActivityPage_FileNotExist.Replace("%s", target.Path), Properties.Resources.MainWindow_Title);
                }
            }
        }
    }
}
