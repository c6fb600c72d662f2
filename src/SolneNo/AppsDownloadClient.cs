/*
 * Downloads an app's installer from its update URL into the app download folder as
 * <Product>_Setup.exe, running the base steps PrepareFile, PrepareDownload and DownloadToFile in
 * order and checking HomePage's abort flag between them.
 */
using System.IO;
using System.Net;
using System.Windows;

namespace SolneNo
{
    public class AppsDownloadClient : DownloadClient
    {
        AppInfo m_target;
        /// <summary>
        /// The base gets null and the URL comes from the target; a null target makes Complete false
        /// and DownloadApps return null.
        /// </summary>
        public AppsDownloadClient(AppInfo target) : base(null)
        {
            if (target != null) m_targetUrl = target.UpdateURL;
            m_target = target;
        }
        public bool Complete
        {
            get
            {
                // 최신 버전이 다운로드 폴더에 있는지 확인
                if (m_target == null) return false;
                string filePath = Path.Combine(Constants.AppDownloadDir, m_target.Product + "_Setup.exe");
                return File.Exists(filePath); //To check whether file is exist or not
            }
        }
        public HttpStatusCode? DownloadApps()
        {
            if (m_target == null) return null;
            if (HomePage.IsDownloadAbort) return null;
            string path = Path.Combine(Constants.AppDownloadDir, m_target.Product + "_Setup.exe");

            m_localFilePath = path;
            // Overwrite without Resume, so PrepareFile recreates the temp file and never completes
            // the download itself, and no existence check is needed here.
            m_downloadOption = DownloadOption.OverwriteFile;

            long start = 0, cntWritten = 0;

            this.PrepareFile(out start);
            if (HomePage.IsDownloadAbort) return null;
            // PrepareFile 후 DownloadAbort라면 다운로드 종료
            var statusCode = this.PrepareDownload(start, ref cntWritten);
            if (statusCode == null)
            {
                return null;
            }
            if (HomePage.IsDownloadAbort) return null;
            HomePage.ProgressValue(0, 100, 2);  //reset
            this.DownloadToFile(out cntWritten);
            // This status reflects the response headers even if the copy aborted or failed;
            // Complete shows whether the installer landed.
            return statusCode;
        }
        
    }
}
