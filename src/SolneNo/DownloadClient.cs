/*
 * Downloads a URL into a local file through a temp file in the system temp folder, optionally
 * overwriting the target and resuming a partial temp file with a Range request. A download runs
 * PrepareFile, PrepareDownload, then DownloadToFile, which share the request, response, paths,
 * file mode and content length held in fields; DownloadFromUrl chains them. The temp file replaces
 * the target only after the whole body is written, and an aborted or failed copy leaves it for a
 * later resume.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace SolneNo
{
    public class DownloadClient
    {
        /// <summary>
        /// Flags, so OverwriteFile and Resume combine; with None an existing target makes
        /// PrepareFile throw.
        /// </summary>
        [Flags]
        public enum DownloadOption
        {
            None = 0,
            OverwriteFile = 1,
            Resume = 2,
        }

        protected const int READ_BUFFER_SIZE = 4 * 1024;


        protected HttpWebRequest m_webRequest;
        protected HttpWebResponse m_webResponse;
        protected WebException m_lastException;

        /// <summary>
        /// Progress total for DownloadToFile, written by both RequestContentLength and
        /// GetContentLength.
        /// </summary>
        protected long m_contentLength;


        /// <summary>
        /// Create truncates the temp file, Append continues it; PrepareFile chooses and
        /// PrepareDownload may reset to Create.
        /// </summary>
        protected FileMode m_localFileMode = FileMode.Create;

        protected DownloadOption m_downloadOption;

        protected string m_targetUrl;
        protected string m_localFilePath;
        protected string m_localFileTmpPath;

        public DownloadClient(string url)
        {
            m_targetUrl = url;
        }

        /// <summary>
        /// DownloadToFile calls this on each way out; repeated calls do nothing.
        /// </summary>
        public void Close()
        {
            if (m_webResponse != null)
            {
                m_webResponse.Close();
                m_webResponse = null;
            }
        }


        /// <summary>
        /// Error statuses are not thrown: the WebException's response is kept so its status is
        /// returned, and null means no response at all, with the exception in LastError.
        /// </summary>
        protected HttpStatusCode? Open(long rangeStart = 0)
        {
            m_lastException = null;

            m_webRequest = (HttpWebRequest)WebRequest.Create(m_targetUrl);

            m_webRequest.Method = "GET";
            m_webRequest.Timeout = 10000;  // 10 secs, 타임아웃
            m_webRequest.ServicePoint.Expect100Continue = false;
            m_webRequest.ProtocolVersion = HttpVersion.Version11;
            m_webRequest.UserAgent = "SolneNo";
            m_webRequest.KeepAlive = true;
            if (rangeStart > 0)
            {
                m_webRequest.AddRange(rangeStart);
            }


            try
            {
                m_webResponse = (HttpWebResponse)m_webRequest.GetResponse();
            }
            catch (WebException ex)
            {
                m_webResponse = (HttpWebResponse)ex.Response;
                m_lastException = ex;
            }

            return m_webResponse != null ? m_webResponse.StatusCode : (HttpStatusCode?)null;
        }

        /// <summary>
        /// Names the temp file by the lowercase hex MD5 of the target's file name, so the same name
        /// always maps to the same temp path and a later run finds a partial file; the folder is
        /// ignored, so targets sharing a file name share one temp file.
        /// </summary>
        protected static string CreateTmpFilePath(string filePath)
        {
            string baseDir = Path.GetTempPath();

            string fileName = Path.GetFileName(filePath);
            string fileNameHash = "";
            using (MD5 md5 = MD5.Create())
            {
                fileNameHash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(fileName)));
                fileNameHash = fileNameHash.ToLower().Replace("-", "");
            }


            return Path.Combine(baseDir, fileNameHash);
        }

        /// <summary>
        /// Returns -1 before any answer, otherwise the Content-Length header, or 0 when it is
        /// absent or not a number since TryParse leaves 0 on failure.
        /// </summary>
        public long GetContentLength()
        {

            if (m_webRequest == null || m_webResponse == null)
            {
                return -1; // not sent
            }


            // 전송 Header의 Content-Length 확인 (파일 크기 확인용)
            string responseHeader = m_webResponse.GetResponseHeader("Content-Length");
            Int64 contentLength = 0;
            try
            {
                Int64.TryParse(responseHeader, out contentLength);
            }
            catch (ArgumentException)
            {
                contentLength = 0;
            }

            m_contentLength = contentLength;

            return contentLength;
        }
        /// <summary>
        /// A separate GET only to read the length, closed at once; ContentLength is -1 when the
        /// server sends none, and failures are thrown to the caller.
        /// </summary>
        public long RequestContentLength(long rangeStart = 0)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(m_targetUrl);

            webRequest.Method = "GET";
            webRequest.Timeout = 30000;  // 30 secs, 타임아웃
            if (rangeStart > 0)
            {
                webRequest.AddRange(rangeStart);
            }


            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                Console.WriteLine("Status: " + webResponse.StatusCode.ToString());

                Console.WriteLine("Content-Length: " + webResponse.ContentLength);
                m_contentLength = webResponse.ContentLength;
            }
            return m_contentLength;
        }

        /// <summary>
        /// Reads the whole body as text, UTF-8 unless given another encoding; unlike Open, error
        /// statuses and network failures reach the caller as exceptions.
        /// </summary>
        public HttpStatusCode? ReadFromUrl(out string responseText, Encoding encoding = null)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(m_targetUrl);
            webRequest.Method = "GET";
            webRequest.Timeout = 30000;  // 30 secs, 타임아웃
            webRequest.UserAgent = "LanguagePackSetupTool";
            webRequest.ProtocolVersion = HttpVersion.Version11;
            webRequest.ServicePoint.Expect100Continue = false;
            webRequest.KeepAlive = true;

            HttpStatusCode? ret = null;

            responseText = "";

            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                if (webResponse == null)
                {
                    return ret;
                }

                ret = webResponse.StatusCode;

                if (encoding == null)
                {
                    encoding = Encoding.UTF8;
                }

                using (var stream = webResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream, encoding))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }

            }
            return ret;
        }

        public Exception LastError
        {
            get
            {
                return m_lastException;
            }
        }

        /// <summary>
        /// Example with Resume: a 600-byte temp file and a 1000-byte body give start 600 and
        /// Append; 1000 bytes move the temp file onto the target; 1200 bytes delete it and start at
        /// 0.
        /// </summary>
        protected void PrepareFile(out long start)
        {
            start = 0;

            m_localFileTmpPath = CreateTmpFilePath(m_localFilePath);

            m_localFileMode = FileMode.Create;


            if (File.Exists(m_localFilePath))
            {
                if (m_downloadOption.HasFlag(DownloadOption.OverwriteFile))
                {
                    File.Delete(m_localFilePath);
                }
                else
                {
                    throw new IOException("File " + m_localFilePath + " already exist");
                }
            }

            if (File.Exists(m_localFileTmpPath) && m_downloadOption.HasFlag(DownloadOption.Resume))  // 이어받기
            {
                // With an unknown length (-1 or 0) neither branch below applies and the temp file
                // is continued.
                long contentLength = this.RequestContentLength(0);

                FileInfo fi = new FileInfo(m_localFileTmpPath);
                start = fi.Length;

                if (start == contentLength && contentLength > 0)
                {
                    File.Move(m_localFileTmpPath, m_localFilePath);
                    return;
                }
                else if (start > contentLength && contentLength > 0)
                {
                    File.Delete(m_localFileTmpPath);
                    start = 0;
                }

                // Append also creates the file if the branch above just deleted it.
                m_localFileMode = FileMode.Append;
            }
        }
        /// <summary>
        /// On success the response stays open for DownloadToFile; null means no response, a non-2xx
        /// status, or a missing request or response.
        /// </summary>
        protected HttpStatusCode? PrepareDownload(long start, ref long cntWritten)
        {

            // Request
            HttpStatusCode? statusCode = Open(start);

            // A 200 to a ranged request means the server ignored the range and sends the full
            // body; appending it would corrupt the partial file, so the temp file is dropped and
            // the request repeated from 0.
            if (statusCode == HttpStatusCode.OK  // 이미 추가하려는 시작 지점이 파일 끝에 도달한 경우
                && m_downloadOption.HasFlag(DownloadOption.Resume)  // 이어받기
                && File.Exists(m_localFileTmpPath))
            {
                Close();

                File.Delete(m_localFileTmpPath);
                m_localFileMode = FileMode.Create;

                statusCode = Open(0);
            }

            if (statusCode == null)
            {
                return null;
            }

            // Response

            if ((int)statusCode / 100 != 2)  // Valid Response 이면 2xx
            {
                // Reached when the status's hundreds digit is not 2, e.g. 404 gives 4 while 206
                // gives 2.
                MessageBox.Show("Invalid HTTP Response: " + (int)statusCode + " " + statusCode.ToString() + " - from: " + m_targetUrl);
                if (m_lastException != null)
                {
                    m_lastException = null;
                }
                Close();
                return null;
            }

            if (m_webRequest == null || m_webResponse == null)
            {
                cntWritten = 0;
                return null;
            }


            // For a 206 answer this counts only the remaining bytes, so progress is measured
            // against the rest.
            m_contentLength = this.GetContentLength();

            return statusCode;

        }

        /// <summary>
        /// cntWritten counts only bytes written in this call, not those already in a resumed temp
        /// file.
        /// </summary>
        protected void DownloadToFile(out long cntWritten)
        {
            FileStream fStream = null;
            BinaryWriter binary = null;

            try
            {
                fStream = new FileStream(m_localFileTmpPath, m_localFileMode, FileAccess.Write);  // FileMode.Open, FileMode.Append, FileMode.Create
            }
            catch (Exception _e)
            {
                MessageBox.Show("m_localFileTmpPath : " + m_localFileTmpPath + "\n" + _e.ToString(), "FileStream Exception", MessageBoxButton.OK);
                // 임시 파일에 쓸 수 없으면 받지도 옮기지도 않는다.
                Close();
                cntWritten = 0;
                return;
            }

            if (fStream != null)
            {
                try
                {
                    binary = new BinaryWriter(fStream);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString(), "BinaryWriter Exception", MessageBoxButton.OK);
                }
            }
            var responseStream = m_webResponse.GetResponseStream();


            BinaryReader binaryReader = new BinaryReader(responseStream, System.Text.Encoding.Default);

            byte[] readByte;
            bool failed = false;

            // Without a writer nothing is copied and the loop is skipped.
            if (binaryReader != null && binary != null)
            {
                cntWritten = 0;
                do
                {
                    // Abort leaves the temp file in place and unmoved.
                    if (HomePage.IsDownloadAbort)
                    {
                        Close();

                        if (binaryReader != null)
                            binaryReader.Close();
                        if (fStream != null)
                            fStream.Close();
                        return;
                    }
                    try
                    {
                        // ReadBytes returns an empty array at end of stream, which ends the loop
                        // after writing nothing.
                        readByte = binaryReader.ReadBytes(READ_BUFFER_SIZE);
                        binary.Write(readByte);
                        cntWritten += readByte.Length;
                        HomePage.ProgressValue(cntWritten, m_contentLength, 2);
                    }
                    catch (Exception)
                    {
                        failed = true;
                        break;
                    }
                    Thread.Sleep(1);
                } while (readByte.Length > 0);
            }
            else
                cntWritten = 0;


            if (binaryReader != null)
                binaryReader.Close();
            if (fStream != null)
                fStream.Close();

            // 받다가 끊기면 (네트워크, 디스크) 받은 데까지만 임시 파일에 두고 옮기지 않는다.
            if (failed)
            {
                Close();
                return;
            }

            string dir = Directory.GetParent(m_localFilePath).FullName;
            if (!File.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The finally closes the response even if deleting or moving throws; the exception
            // still reaches the caller.
            try
            {
                if (File.Exists(m_localFilePath))
                {
                    File.Delete(m_localFilePath);
                }
                File.Move(m_localFileTmpPath, m_localFilePath);
            }
            finally
            {
                Close();
            }

          
        }

        /// <summary>
        /// Returns OK with no request when PrepareFile already moved a complete resumed file, null
        /// on a missing or non-2xx response, else the response status, which does not show whether
        /// the copy finished.
        /// </summary>
        public HttpStatusCode? DownloadFromUrl(string filePath, out long cntWritten, DownloadOption option = DownloadOption.None)
        {
            m_localFilePath = filePath;
            m_downloadOption = option;

            long start = 0;
            cntWritten = 0;

            this.PrepareFile(out start);
            if (File.Exists(m_localFilePath))  // 이어받을 임시 파일이 이미 다 받은 것이어서 PrepareFile 이 옮겼다
            {
                return HttpStatusCode.OK;
            }
            var statusCode = this.PrepareDownload(start, ref cntWritten);
            if (statusCode == null)
            {
                return null;
            }
            this.DownloadToFile(out cntWritten);

            return statusCode;
        }

    }
}
