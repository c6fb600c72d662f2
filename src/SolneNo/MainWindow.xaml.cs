using System;
using System.Windows;
using System.Windows.Controls;

namespace SolneNo
{
    public partial class MainWindow : Window
    {
        public static Window TempWindow;

        public MainWindow()
        {
            InitializeComponent();
            TempWindow = this;
            Title = Properties.Resources.MainWindow_Title;
            ShowPage(HomeFrame, () => new HomePage());
        }

        // 업데이트 대기 여부를 업데이트 버튼 옆에 보여준다 (UpdatePage 가 UI 스레드에서 부른다).
        public static void IsUpdateLatest(bool latest)
        {
            ((MainWindow)TempWindow).UpdateMark.Text = latest
                ? Properties.Resources.UpdatePage_Str_PageMessage_NoUpdate
                : Properties.Resources.UpdatePage_Str_PageMessage_UpdateExist;
        }

        // 페이지마다 Frame 하나: 처음 열 때 한 번만 만들고 이후에는 보이기만 바꾼다.
        // (UpdatePage 는 Loaded 때마다 업데이트 엔진을 새로 만들므로 트리에서 빼지 않는다.)
        private void ShowPage(Frame frame, Func<Page> create)
        {
            if (frame.Tag == null)
            {
                frame.Tag = create();
                frame.Navigate(frame.Tag);
            }
            foreach (Frame f in PageHost.Children)
            {
                f.Visibility = (f == frame) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Home_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(HomeFrame, () => new HomePage());
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(UpdateFrame, () => new UpdatePage());
        }

        private void DownloadCenter_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(DownloadFrame, () => new DownloadCenterPage());
        }

        private void Activity_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(ActivityFrame, () => new ActivityPage());
        }
    }
}
