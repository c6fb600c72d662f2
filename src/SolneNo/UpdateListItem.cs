/*
 * Holds one row of the update list: plain product, feature, version and description properties,
 * plus a Complete value whose setter raises PropertyChanged for "Complete", so a bound view can
 * refresh that row's check mark.
 */
using System.ComponentModel;

namespace SolneNo
{
    /// <summary>
    /// 업데이트 목록(ListBox)에 보여줄 항목
    /// </summary>
    public class UpdateListItem : INotifyPropertyChanged
    {
        public string m_Name;
        private int m_complete;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Product { get; set; }
        public string Feature { get; set; }
        public string Version { get; set; }
        public string Descript { get; set; }

        // 적용이 끝난 항목은 1 (체크 표시)
        public int Complete
        {
            get { return m_complete; }
            set
            {
                m_complete = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Complete"));
                }
            }
        }
    }
}
