using System.IO;
using System.Windows.Media;

namespace SolneNo
{
    /// <summary>
    /// 최근 문서 목록(ActivityListView)과 문서 정보(DocInfoPanel)에 보여 줄 문서 하나.
    /// 아이콘, 종류, 크기, 날짜는 읽을 때 구한다.
    /// </summary>
    public class DocItemTemplate
    {
        private DocItem m_item;

        public DocItemTemplate(DocItem item)
        {
            m_item = item;
        }

        public virtual string Name { get { return m_item.Name; } }

        public virtual string Desc { get { return Path; } }

        // 확장자별 미리 정해 둔 아이콘, 없으면 셸 아이콘.
        public virtual ImageSource Icon
        {
            get
            {
                // A path with no extension gets no icon, so neither lookup runs.
                if (!System.IO.Path.HasExtension(Path))
                {
                    return null;
                }
                return IconUtil.GetPresetIcon(Path) ?? IconUtil.GetShellIcon(Path);
            }
        }

        public virtual string Align { get { return "Left"; } }

        // 목록은 이 값으로 날짜별로 묶고, ScrollIntoDate 도 이 값을 찾는다.
        public string Date { get { return m_item.LastModified.ToString("yyyy-MM-dd"); } }

        // 바로 가기(.lnk)가 가리키는 실제 문서 경로.
        public string Path { get { return m_item.OriginalPath; } }

        public string ExtDesc { get { return ShellUtil.GetDescriptionFromPath(Path); } }

        /// <summary>
        /// Rounds up to whole KB: 0 bytes gives 0, 1 byte gives 1, and 1025 bytes gives 2.
        /// FileInfo.Length throws if the file is missing.
        /// </summary>
        public string Size { get { return string.Format("{0:N0} KB", (new FileInfo(Path).Length + 1023) / 1024); } }

        /// <summary>
        /// Read from the file system, unlike Date, which comes from the stored LastModified.
        /// </summary>
        public string DateTime { get { return File.GetLastWriteTime(Path).ToString("yyyy-MM-dd HH:mm"); } }
    }
}
