using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SolneNo
{
    /// <summary>
    /// 최근 문서 페이지: 달력(문서가 있는 날 강조), 달별 문서 목록, 선택한 문서 정보.
    /// </summary>
    public partial class ActivityPage : Page
    {
        private RecentFileCollection m_recent = new RecentFileCollection();

        public ActivityPage()
        {
            InitializeComponent();

            // Changing month rebuilds the document list for that month.
            calendar.DisplayDateChanged = (arg) => ShowMonth();
            calendar.SelectedDateChanged = (arg) =>
            {
                // Scrolls only when the day has files, since otherwise the list has no header for
                // it.
                if (m_recent.FilesCountByDate(calendar.SelectedDate) > 0)
                {
                    listView.ScrollIntoDate(calendar.SelectedDate.ToString("yyyy-MM-dd"));
                }
            };
            listView.SelectionChanged = (sender, e) =>
            {
                // 날짜 머리글을 오른쪽 클릭하면 선택한 문서가 없다.
                if (listView.SelectedItem == null)
                {
                    infoPanel.Visibility = Visibility.Hidden;
                    return;
                }
                infoPanel.DocItem = listView.SelectedItem;
                infoPanel.UpdateInfo();
                infoPanel.Visibility = Visibility.Visible;
            };
            // 최근 문서 폴더가 바뀌면 (FileSystemWatcher 스레드) UI 스레드에서 다시 그린다.
            m_recent.OnUpdate += (item, e) => Dispatcher.Invoke(new Action(Refresh));

            // Init must run before Refresh, which reads Dates and the monthly files.
            m_recent.Init();
            Refresh();
        }

        private void Refresh()
        {
            // Every entry in Dates must be "yyyy-MM-dd", or ParseExact throws.
            calendar.HighlightDates = m_recent.Dates.Select(x => DateTime.ParseExact(x, "yyyy-MM-dd", null)).ToList();
            calendar.UpdateColors();
            ShowMonth();
        }

        // 달력에 보이는 달의 문서를 목록에 채운다 (없으면 빈 항목 하나).
        private void ShowMonth()
        {
            DateTime month = calendar.DisplayDate;
            List<DocItemTemplate> items = m_recent.FilesByMonth(month).Select(x => new DocItemTemplate(x)).ToList();
            // An empty month gets one placeholder row dated the 1st, so the list always shows a
            // header.
            if (items.Count == 0)
            {
                DateTime first = new DateTime(month.Year, month.Month, 1);
                items.Add(new EmptyItemTemplate(new DocItem("", "", "", "", "", first, first)));
            }
            listView.Month = month.ToString("yyyy-MM");
            listView.ItemsSource = items;
            listView.Update();
        }
    }
}
