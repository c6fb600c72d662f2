/*
 * Downloads files and text from HTTP URLs for the update process, reporting outcomes as
 * UpdateServerResult codes and writing diagnostics through UpdateLog. An instance only stores a
 * URL and forwards it to the static methods, which each build their own WebRequest from an
 * absolute Uri and return an error code rather than throwing when the Uri cannot be parsed.
 * DownloadOld resumes a single target file in place with a Range request. DownloadEx resumes
 * through numbered part files (localPath.0, localPath.1, ...) and joins them into localPath once
 * the last range arrives in full. Both download loops poll Interrupter every 30 chunks so the user
 * can abort a transfer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using SolneNo.Update.UpdateControl.Core;

namespace SolneNo.Update.UpdateControl.Protocol.Http
{
    internal class HttpService
    {
        // -----------------------------
        // const 는 HttpService에서만 사용하는 것이라서 headfile을 풀지 않고 여기에 정의
        private const int READ_BUFFER_SIZE = 5120; //1024*5

        /// <summary>
        /// URL used by the instance overloads; it is set once in the constructor.
        /// </summary>
        private String m_url = null;

        public HttpService(String url)
        {
            m_url = url;
        }

        /// <summary>
        /// Instance form of ReadPage that fetches the URL passed to the constructor.
        /// </summary>
        public String ReadPage()
        {
            return ReadPage(m_url);
        }

        /// <summary>
        /// Returns the body of a GET on url decoded as UTF-8, or an empty string when url is not an
        /// absolute URI or the request fails. Lines are read with ReadLine and appended without
        /// separators, so line breaks in the response are dropped: a body of "a\nb" comes back as
        /// "ab".
        /// </summary>
        static public String ReadPage(String url)
        {
            Uri site = null;
            // TryCreate leaves site null for a relative or malformed url, which is the only
            // validity check made.
            Uri.TryCreate(url, UriKind.Absolute, out site);
            if (site == null)
            {
                return string.Empty;
            }

            WebRequest webRequest = null;
            WebResponse webResponse = null;
            String responseString = "";

            // Any failure of the request is swallowed here; webResponse then stays null and the
            // empty string is returned.
            try
            {
                webRequest = HttpWebRequest.Create(site) as HttpWebRequest;
                webResponse = webRequest.GetResponse();
            }
            catch
            {

            }

            if (webResponse != null)
            {
                try
                {
                    StreamReader stream = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
                    if (stream != null)
                    {
                        while (!stream.EndOfStream)
                        {
                            responseString += stream.ReadLine();
                        }
                        stream.Close();
                    }
                }
                finally
                {
                    // The response is closed in finally so the connection is released even when
                    // reading the stream throws.
                    webResponse.Close();
                }
            }

            return responseString;
        }

        public UpdateServerResult DownloadOld(String localPath)
        {
            return DownloadOld(m_url, localPath);
        }

        /// <summary>
        /// Wraps _Download so that any exception escaping it is logged with the URL and message and
        /// turned into Error_Cannot_Download_File instead of propagating.
        /// </summary>
        static public UpdateServerResult DownloadOld(String url, String localPath)
        {
            try
            {
                return _Download(url, localPath);
            }
            catch (Exception e)
            {
                UpdateLog.WriteLog(false, String.Format("Download Fail Message 1 : {0}", url), UpdateServerResult.Error_Cannot_Download_File);
                UpdateLog.WriteLog(false, String.Format("Download Fail Message 2 : {0}", e.Message), UpdateServerResult.Error_Cannot_Download_File);
                UpdateLog.WriteLog(true, "DEBUG: in HttpService.Download(). Exception.", UpdateServerResult.OK);
                return UpdateServerResult.Error_Cannot_Download_File;
            }
        }

        /// <summary>
        /// Returns true when a GET on path gets a response, and length then holds that response's
        /// ContentLength, which can be -1 when the server sends no length. It returns false with
        /// length 0 for a non-absolute URI or any request failure.
        /// </summary>
        static public bool IsExist(String path, out long length)
        {
            length = 0;
            Uri site = null;
            System.Uri.TryCreate(path, UriKind.Absolute, out site);

            if (site == null)
            {
                return false;
            }

            WebRequest webRequest = null;
            WebResponse webResponse = null;
            try
            {
                webRequest = HttpWebRequest.Create(site) as HttpWebRequest;
                webResponse = webRequest.GetResponse();
            }
            catch
            {
                return false;
            }

            if (webResponse != null)
            {
                length = webResponse.ContentLength;
                // Only the headers are needed, so the response is closed without reading the body.
                webResponse.Close();
                webResponse = null;
            }

            return true;
        }

        // -------------------------------- private method -------------------
        static private UpdateServerResult _Download(String url, String localPath)
        {
            // Resumes a download into localPath with two requests. The first only learns the full
            // Content-Length so it can be compared with the existing file. The second asks for the
            // bytes from seekPos onward and writes them at that offset. An empty url or localPath
            // gives Error_Invalid_Local_Path.
            if (url.Length == 0 || localPath.Length == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._Download(). url.Length == 0 || localPath.Length == 0", UpdateServerResult.OK);
                return UpdateServerResult.Error_Invalid_Local_Path;
            }

            System.IO.FileInfo fileInfo = new FileInfo(localPath);
            // Creates the target's folder first so that File.Create and the FileStream below can
            // open the file.
            fileInfo.Directory.Create();

            UpdateServerResult result = UpdateServerResult.Error_Cannot_Download_File;

            Uri site = null;
            System.Uri.TryCreate(url, UriKind.Absolute, out site);

            if (site == null)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._Download(). site == null", UpdateServerResult.OK);
                return UpdateServerResult.Error_Cannot_Download_File;
            }

            WebRequest webRequest = null;
            WebResponse webResponse = null;
            try
            {
                webRequest = WebRequest.Create(site);
                webResponse = webRequest.GetResponse();
            }
            catch
            {

            }

            // A null response means the first request failed inside the catch above.
            if (webResponse == null)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._Download(). webResponse == null", UpdateServerResult.OK);
                return UpdateServerResult.Error_Cannot_Download_File;
            }

            // Multiple Download

            long seekPos = 0;

            if (fileInfo.Exists == false)
            {
                // Target File 없는 경우
                Stream fileTarget = File.Create(localPath);
                fileTarget.Close();
                seekPos = 0;
            }
            else
            {
                // Picks the resume point by comparing the existing file with the server's
                // Content-Length. For example, a 4,000-byte file against 10,000 resumes at 4,000,
                // an equal length returns OK without downloading, and a longer file is recreated
                // empty and fetched from 0.
                int contentLength = 0;
                if (int.TryParse(webResponse.Headers.Get("Content-Length"), out contentLength))
                {
                    if (fileInfo.Length == contentLength)
                    {
                        // 파일이 똑같다. 성공
                        webResponse.Close();
                        return UpdateServerResult.OK;
                    }
                    else if (fileInfo.Length < contentLength)
                    {
                        // 파일 일부가 다운됨
                        seekPos = fileInfo.Length;
                    }
                    else
                    {
                        // 잘못된 파일
                        Stream fileTarget = File.Create(localPath);
                        fileTarget.Close();
                        seekPos = 0;
                    }
                }
                else
                {
                    // Content length 얻을 수 없음. 처음부터 다운로드 시도
                    seekPos = 0;
                }
            }

            // Second request, made only to carry the Range header for the bytes still missing.
            HttpWebRequest webRequest2 = WebRequest.Create(site) as HttpWebRequest;
            WebResponse webResponse2 = null;
            BinaryReader reader = null;
            FileStream stream = null;
            BinaryWriter writer = null;

            // Range header starting at seekPos; with seekPos 0 it requests the whole resource as
            // bytes=0-.
            webRequest2.AddRange((int)seekPos);

            try
            {
                //Response 초기화

                webResponse2 = webRequest2.GetResponse();
                reader = new BinaryReader(webResponse2.GetResponseStream(), System.Text.Encoding.UTF8);
                // FileMode.Open keeps the bytes already on disk, and the Seek positions writing
                // right after them so the ranged body is appended.
                stream = new FileStream(localPath, FileMode.Open, FileAccess.Write);
                stream.Seek(seekPos, SeekOrigin.Begin);

                if (stream != null)
                {
                    writer = new BinaryWriter(stream);
                }

                if (reader != null && writer != null)
                {
                    int interruptCheckCount = 0;
                    Byte[] chunk;
                    do
                    {
                        // Checks for an abort once per 30 reads. On abort the loop ends with
                        // result Error_UserAbort, and the partial file stays on disk.
                        if (30 <= interruptCheckCount)
                        {
                            if (Interrupter.IsAbortedRun_WithEvent())
                            {
                                UpdateLog.WriteLog(true, "DEBUG: in HttpService._Download(). Interrupter.IsAbortedRun_WithEvent() == true", UpdateServerResult.OK);
                                result = UpdateServerResult.Error_UserAbort;
                                break;
                            }

                            interruptCheckCount = 0;
                        }

                        // ReadBytes returns an empty array at end of stream, which ends the
                        // do-while after a final zero-length write.
                        chunk = reader.ReadBytes(READ_BUFFER_SIZE);
                        writer.Write(chunk);
                        interruptCheckCount++;
                    } while (0 < chunk.Length);
                }

                // Success is judged against the first response's length, which is the whole file.
                // A resumed file counts as OK only when the old and new bytes add up to it, as in
                // 4,000 + 6,000 = 10,000. Otherwise result keeps Error_UserAbort or
                // Error_Cannot_Download_File.
                if (stream.Length == webResponse.ContentLength)
                {
                    UpdateLog.WriteLog(true, "DEBUG: in HttpService._Download(). fileStream.Length == webResponse.ContentLength", UpdateServerResult.OK);
                    result = UpdateServerResult.OK;
                }
            }
            finally
            {
                // Releases reader, writer, file and both responses in every case, including when
                // the ranged request or the file open throws.
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }

                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }

                if (webResponse2 != null)
                {
                    webResponse2.Close();
                    webResponse2 = null;
                }

                webResponse.Close();
                webResponse = null;
            }

            return result;
        }

        /// <summary>
        /// Downloads url from byte start onward into localPath, overwriting that file, and reports
        /// through the out parameters how many bytes landed and how many the response announced. A
        /// start of 0 sends no Range header, so the whole resource is fetched. The result is OK
        /// when the file length equals the response's ContentLength, NO_Complete when it is
        /// shorter, Error_UserAbort on abort, and Error_Cannot_Connect_Network when the connection
        /// itself fails.
        /// </summary>
        static private UpdateServerResult _DownloadByRange(String url, String localPath, int start, out int recvLength, out int contentsLength)
        {

            recvLength = 0;
            contentsLength = 0;

            if (url.Length == 0 || localPath.Length == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). url.Length == 0 || localPath.Length == 0", UpdateServerResult.OK);
                return UpdateServerResult.Error_Invalid_Local_Path;
            }

            System.IO.FileInfo fileInfo = new FileInfo(localPath);
            fileInfo.Directory.Create();

            UpdateServerResult result = UpdateServerResult.Error_Cannot_Download_File;

            Uri site = null;
            System.Uri.TryCreate(url, UriKind.Absolute, out site);

            if (site == null)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). site == null", UpdateServerResult.OK);
                return UpdateServerResult.Error_Cannot_Download_File;
            }

            HttpWebRequest webRequest = null;
            WebResponse webResponse = null;

            try
            {
                webRequest = WebRequest.Create(site) as HttpWebRequest;
                if (start > 0)
                {
                    webRequest.AddRange(start);
                }

                webResponse = webRequest.GetResponse();

            }
            catch (WebException we)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). webRequest.GetResponse() exception " + we.ToString(), UpdateServerResult.OK);
                if (we.Status == WebExceptionStatus.ConnectFailure)
                    return UpdateServerResult.Error_Cannot_Connect_Network;
                return UpdateServerResult.Error_Cannot_Download_File;
            }
            catch (Exception e)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). webRequest.GetResponse() exception " + e.ToString(), UpdateServerResult.OK);

                return UpdateServerResult.Error_Cannot_Download_File;
            }

            if (webResponse == null)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._Download(). webResponse == null", UpdateServerResult.OK);
                return UpdateServerResult.Error_Cannot_Download_File;
            }

            // For a ranged request this is the length of the returned range, not of the whole
            // file, so contentsLength compares directly with recvLength.
            contentsLength = (int)webResponse.ContentLength;


            // FileMode.Create truncates, so each call rewrites its part file from scratch;
            // resuming across calls depends on the caller choosing a new part file name.
            FileStream stream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
            BinaryWriter writer = null;

            if (stream != null)
            {
                writer = new BinaryWriter(stream);
            }

            bool CancelByUser = false;
            BinaryReader reader = new BinaryReader(webResponse.GetResponseStream(), System.Text.Encoding.UTF8);
            if (reader != null && writer != null)
            {
                int interruptCheckCount = 0;
                Byte[] chunk;
                do
                {
                    if (30 <= interruptCheckCount)
                    {
                        if (Interrupter.IsAbortedRun_WithEvent())
                        {
                            UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). Interrupter.IsAbortedRun_WithEvent() == true", UpdateServerResult.OK);
                            CancelByUser = true;
                            break;
                        }
                        interruptCheckCount = 0;
                    }

                    try
                    {
                        chunk = reader.ReadBytes(READ_BUFFER_SIZE);
                        writer.Write(chunk);
                    }
                    catch (Exception ex)
                    {
                        UpdateLog.WriteLog(true, "DEBUG: ReadBytes Exception Catch", UpdateServerResult.OK);
                        UpdateLog.WriteLog(true, string.Format("DEBUG: Exception: {0}", ex.ToString()), UpdateServerResult.OK);
                        // A failed read stops the loop and sets the static DeltaPhase flag. The
                        // bytes written so far still count, so the call then normally ends with
                        // NO_Complete.
                        DeltaPhase.m_ReadByteException = true;
                        break;
                    }

                    interruptCheckCount++;
                } while (0 < chunk.Length);

                // Number of bytes written to this file in this call; the else branch sets -1 to
                // mark that no reader and writer pair existed.
                recvLength = (int)stream.Length;
            }
            else
            {
                recvLength = -1;
            }


            if (CancelByUser)
            {
                result = UpdateServerResult.Error_UserAbort;
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). cancel by User", UpdateServerResult.OK);
            }
            else if (0 <= recvLength)
            {
                // For example, a ranged response of 2,000 bytes with only 1,200 written gives
                // NO_Complete and leaves the 1,200-byte part on disk.
                if (stream.Length == webResponse.ContentLength)
                {
                    UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). fileStream.Length == webResponse.ContentLength", UpdateServerResult.OK);
                    result = UpdateServerResult.OK;
                }
                else
                {
                    UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange(). fileStream.Length < webResponse.ContentLength (partial download)", UpdateServerResult.OK);
                    result = UpdateServerResult.NO_Complete;
                }
            }
            else if (-1 == recvLength)
            {
                UpdateLog.WriteLog(true, "DEBUG: in HttpService._DownloadByRange() download error", UpdateServerResult.OK);
                result = UpdateServerResult.Error_Cannot_Download_File;
            }

            if (reader != null)
            {
                reader.Close();
                reader = null;
            }

            if (writer != null)
            {
                writer.Close();
                writer = null;
            }

            if (stream != null)
            {
                stream.Close();
                stream = null;
            }

            webResponse.Close();
            webResponse = null;

            return result;
        }

        /// <summary>
        /// Returns the ContentLength of a GET on url cast to int, or 0 for an empty or non-absolute
        /// url or a failed request; the body is never read.
        /// </summary>
        static private int _FileLengthOfURL(String url)
        {
            int length = 0;

            if (url.Length == 0)
                return 0;

            Uri site = null;
            System.Uri.TryCreate(url, UriKind.Absolute, out site);

            if (site == null)
            {
                return 0;
            }

            HttpWebRequest webRequest = null;
            WebResponse webResponse = null;
            try
            {
                webRequest = WebRequest.Create(site) as HttpWebRequest;
                webResponse = webRequest.GetResponse();
            }
            catch (Exception)
            {
                return 0;
            }

            if (webResponse == null)
            {
                return 0;
            }

            length = (int)webResponse.ContentLength;

            webResponse.Close();
            webResponse = null;

            return length;
        }

        /// <summary>
        /// Downloads url into localPath through resumable part files. If localPath already exists
        /// and matches the server length, it is accepted; otherwise it and the consecutive part
        /// files are deleted and the transfer restarts at part .0. Without a final file, the
        /// existing parts localPath.0, localPath.1, ... are counted and their sizes summed to find
        /// the resume offset, and the next part index receives the rest.
        /// </summary>
        static private UpdateServerResult _DownloadEx(String url, String localPath)
        {
            String localFile;
            int count;
            int length;

            UpdateServerResult result = UpdateServerResult.Error_Cannot_Download_File;

            FileInfo fileInfo = new FileInfo(localPath);

            if (fileInfo.Exists)
            {
                // 최종 파일이 존재함. 파일 길이를 비교해서 같으면 OK
                length = _FileLengthOfURL(url);

                // The lengths are compared as int; a failed length lookup yields 0, which matches
                // only an empty local file.
                if (length == (int)fileInfo.Length)
                    return UpdateServerResult.OK;

                // 최종파일삭제
                try
                {
                    File.Delete(localPath);

                    // 이전에 다운로드된 분할파일 삭제
                    count = 0;
                    // Deletes parts from .0 upward and stops at the first missing index, so parts
                    // after a gap are left alone.
                    while (true)
                    {
                        localFile = String.Format("{0}.{1}", localPath, count);
                        fileInfo = new FileInfo(localFile);

                        if (!fileInfo.Exists)
                            break;

                        File.Delete(localFile);

                        ++count;
                    }
                }
                catch
                {
                    return UpdateServerResult.Error_Cannot_Download_File;
                }

                count = 0;
                length = 0;
                localFile = String.Format("{0}.{1}", localPath, 0);
            }
            else
            {
                count = 0;
                length = 0;

                // Example: localPath.0 with 1,000 bytes and localPath.1 with 500 bytes give count
                // 2, length 1,500 and localFile localPath.2, so the next request starts at byte
                // 1,500.
                while (true)
                {
                    localFile = String.Format("{0}.{1}", localPath, count);
                    fileInfo = new FileInfo(localFile);

                    if (!fileInfo.Exists)
                        break;

                    ++count;

                    length += (int)fileInfo.Length;
                }
            }

            int start = length;
            int recvLength = 0;
            int contentsLength = 0;
            bool bFullDown = false;
            // Any result other than OK, including NO_Complete and Error_UserAbort, is returned at
            // once, with the part file left in place for the next call to resume from.
            result = _DownloadByRange(url, localFile, start, out recvLength, out contentsLength);
            if (result != UpdateServerResult.OK)
            {
                return result;
            }
            else
            {
                // The range counts as complete only when something was received and all announced
                // bytes arrived. Continuing the example, receiving 2,000 of 2,000 makes length
                // 3,500, the expected size of the joined file.
                if (0 < recvLength && recvLength == contentsLength)
                {
                    bFullDown = true;
                    length += contentsLength;
                }
            }

            if (bFullDown)
            {
                try
                {
                    if (File.Exists(localPath))
                        File.Delete(localPath);

                    // With a single part (count 0), the part file is simply renamed to localPath.
                    if (count == 0)
                    {
                        // 파일 생성
                        File.Move(localFile, localPath);
                    }
                    else
                    {
                        // 파일 조립

                        FileStream fsDst = new FileStream(localPath, FileMode.Create, FileAccess.Write);

                        if (fsDst == null)
                        {
                            result = UpdateServerResult.Error_Cannot_Download_File;
                        }
                        else
                        {
                            Byte[] byData = new Byte[READ_BUFFER_SIZE];
                            int nRead;

                            // Joins parts .0 through .count in index order; the inclusive bound
                            // covers the part just downloaded at index count.
                            for (int n = 0; n <= count; ++n)
                            {
                                localFile = String.Format("{0}.{1}", localPath, n);

                                FileStream fsSrc = new FileStream(localFile, FileMode.Open, FileAccess.Read);

                                try
                                {
                                    while (true)
                                    {
                                        nRead = fsSrc.Read(byData, 0, byData.Length);
                                        if (nRead <= 0)
                                            break;

                                        fsDst.Write(byData, 0, nRead);
                                    }
                                }
                                catch { }

                                fsSrc.Close();
                            }

                            fsDst.Close();
                            fsDst = null;

                            // Parts are deleted before the size check, so a failed check leaves no
                            // parts and the next call restarts from byte 0.
                            for (int n = 0; n <= count; ++n)
                            {
                                localFile = String.Format("{0}.{1}", localPath, n);

                                File.Delete(localFile);
                            }

                            fileInfo = new FileInfo(localPath);

                            if (fileInfo.Exists)
                            {
                                // The expected size is 3,500 in the example; on a mismatch the
                                // joined file is deleted too.
                                if (length == fileInfo.Length)
                                {
                                    result = UpdateServerResult.OK;
                                }
                                else
                                {
                                    result = UpdateServerResult.Error_Cannot_Download_File;
                                    File.Delete(localPath);
                                }
                            }
                            else
                            {
                                result = UpdateServerResult.Error_Cannot_Download_File;
                            }
                        }
                    }
                }
                catch
                {
                    result = UpdateServerResult.Error_Cannot_Download_File;
                }
            }

            return result;
        }

        /// <summary>
        /// Public entry point for the part-file download. It logs any exception escaping
        /// _DownloadEx with the URL and message and returns Error_Cannot_Download_File.
        /// </summary>
        static public UpdateServerResult DownloadEx(String url, String localPath)
        {
            try
            {
                return _DownloadEx(url, localPath);
            }
            catch (Exception e)
            {
                UpdateLog.WriteLog(false, String.Format("Download Fail Message 1 : {0}", url), UpdateServerResult.Error_Cannot_Download_File);
                UpdateLog.WriteLog(false, String.Format("Download Fail Message 2 : {0}", e.Message), UpdateServerResult.Error_Cannot_Download_File);
                UpdateLog.WriteLog(true, "DEBUG: in HttpService.DownloadEx(). Exception.", UpdateServerResult.OK);
                return UpdateServerResult.Error_Cannot_Download_File;
            }
        }

        /// <summary>
        /// Instance overload that uses the constructor's URL.
        /// </summary>
        public UpdateServerResult DownloadEx(string localPath)
        {
            return DownloadEx(m_url, localPath);
        }
    }
}
