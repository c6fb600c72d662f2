using System.IO;

namespace SolneNo
{
    /// <summary>
    /// 최근 문서 목록이 바뀌었을 때 알리는 콜백
    /// </summary>
    public delegate void UpdateCallback(DocItem item, FileSystemEventArgs e);
}
