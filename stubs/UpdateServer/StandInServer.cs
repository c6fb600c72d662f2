// Stands in for the maker's update server: the TCP request server that TCPService talks to (Packet00 wire format)
// and the CDN the engine downloads from over HTTP. Every answer is computed from the data folder (server.xml + files).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Drameza.Server.PacketLib;
using SolneNo.Update.UpdateControl.Util;

namespace UpdateServer
{
    public class StandInServer
    {
        private const string DESCRIPTION_FILE = "server.xml";
        private const string MAIN_PRODUCT = "Torrolix";
        private const int ERR_BAD_SERIAL = 101;
        private const int ERR_USER_FULL = 102;

        private readonly string m_dataDir;
        private readonly TextWriter m_log;
        private TcpListener m_tcp;
        private TcpListener m_http;

        public int TcpPort { get; private set; }
        public int HttpPort { get; private set; }

        public StandInServer(string dataDir, TextWriter log)
        {
            m_dataDir = System.IO.Path.GetFullPath(dataDir).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            m_log = TextWriter.Synchronized(log);
        }

        // 포트 0 이면 빈 포트를 골라 TcpPort/HttpPort 에 알린다.
        public void Start(int tcpPort, int httpPort)
        {
            m_tcp = Listen(tcpPort, AnswerTcp);
            m_http = Listen(httpPort, AnswerHttp);
            TcpPort = ((IPEndPoint)m_tcp.LocalEndpoint).Port;
            HttpPort = ((IPEndPoint)m_http.LocalEndpoint).Port;
        }

        public void Stop()
        {
            m_tcp.Stop();
            m_http.Stop();
        }

        private TcpListener Listen(int port, Action<NetworkStream> answer)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(state => Serve(client, answer));
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private void Serve(TcpClient client, Action<NetworkStream> answer)
        {
            using (client)
            {
                try
                {
                    answer(client.GetStream());
                }
                catch (Exception e)
                {
                    m_log.WriteLine("connection dropped: {0}", e.Message);
                }
            }
        }

        // ---- TCP: 연결마다 요청 하나, 응답 하나 ----
        private void AnswerTcp(NetworkStream stream)
        {
            int length = BitConverter.ToInt32(ReadFull(stream, Packet00.LEADING_BYTES), 0);
            if (length <= 0 || length > (1 << 20))
            {
                throw new InvalidDataException("bad packet length " + length);
            }
            string[] request = Packet00.Decode(ReadFull(stream, length), 0, length);
            object[] reply = Answer(request);
            m_log.WriteLine("tcp {0} -> {1}", string.Join(" ", request), string.Join(" ", reply));
            byte[] packet = Packet00.Encode(reply);
            stream.Write(packet, 0, packet.Length);
        }

        private object[] Answer(string[] request)
        {
            Grant grant;
            switch (request[0])
            {
                case "RequestURL":                  // product, pidKey, productVersion, lastUpdate
                    grant = Lookup(request[1], request[2]);
                    return new object[] { "UpdateURL", grant.Url.Length > 0, grant.Url, grant.ErrCode };
                case "RequestURLKeyFF":             // uniqueID, product, serial, lastError, noWait
                    grant = Lookup(request[2], request[3]);
                    return new object[] { "UpdateURLKeyFF", grant.Url, grant.Key, grant.ForceUpdate, grant.ErrCode, grant.Delay };
                case "RequestProductVersion":       // uniqueID, product, serial, noWait
                    grant = Lookup(request[2], request[3]);
                    return new object[] { "ProductVersion", grant.Project, grant.Delta, grant.ErrCode, grant.Delay };
                case "RequestURL_Key_Version_Auth": // uniqueID, product, serial, authNetoffice, timeStamp, noWait
                    grant = Lookup(request[2], request[3]);
                    // 라이선스 응답은 0(확인 안 함): 대체 서버는 인증을 주지 않는다.
                    return new object[] { "URL_Key_Version_Auth", grant.Url, grant.Key, grant.Project, grant.Delta, 0, grant.ErrCode, grant.Delay };
                case "ReportNetfficeLoginStatus":
                case "ReportPatchStatus":
                case "ReportDownloadStatus":
                case "ReportUpdateStatus":
                    return new object[] { "Echo", 0 };
                default:
                    throw new InvalidDataException("unknown request " + request[0]);
            }
        }

        private class Grant
        {
            public string Url = string.Empty;
            public string Key = string.Empty;
            public string Project = string.Empty;
            public string Delta = string.Empty;
            public bool ForceUpdate;
            public int ErrCode;
            public int Delay;
        }

        // 제품(패키지, 메인 "Torrolix", 알림 페이지)에 대한 서버의 답
        private Grant Lookup(string product, string serial)
        {
            XmlDocument doc = Description();
            Grant grant = new Grant();
            if (Find(doc, "BadSerial", "Value", serial) != null)
            {
                grant.ErrCode = ERR_BAD_SERIAL;
                return grant;
            }

            XmlElement entry = Find(doc, "Package", "Name", product);
            if (entry != null)
            {
                if (entry.GetAttribute("Closed") == bool.TrueString)
                {
                    grant.ErrCode = ERR_USER_FULL;
                    return grant;
                }
                grant.Url = HttpBase() + "/cdn/" + CdnFolder(entry);
                grant.Key = entry.GetAttribute("Key");
                grant.Project = entry.GetAttribute("Project");
                grant.Delta = entry.GetAttribute("Delta");
                grant.ForceUpdate = entry.GetAttribute("ForceUpdate") == bool.TrueString;
                int.TryParse(entry.GetAttribute("Delay"), out grant.Delay);
            }
            else if ((entry = Find(doc, "Notice", "Name", product)) != null)
            {
                grant.Url = HttpBase() + "/" + entry.GetAttribute("Path");
            }
            return grant;
        }

        private XmlDocument Description()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(System.IO.Path.Combine(m_dataDir, DESCRIPTION_FILE));
            return doc;
        }

        private static XmlElement Find(XmlDocument doc, string element, string attribute, string value)
        {
            foreach (XmlElement entry in doc.SelectNodes("Server/" + element))
            {
                if (entry.GetAttribute(attribute) == value)
                {
                    return entry;
                }
            }
            return null;
        }

        private static string CdnFolder(XmlElement package)
        {
            string folder = package.GetAttribute("Cdn");
            return folder.Length > 0 ? folder : package.GetAttribute("Name");
        }

        private string HttpBase()
        {
            return "http://127.0.0.1:" + HttpPort;
        }

        private static byte[] ReadFull(Stream stream, int count)
        {
            byte[] buf = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buf, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buf;
        }

        // ---- HTTP/1.1: 데이터 폴더의 파일 (GET, HEAD, Range: bytes=N- ) ----
        private void AnswerHttp(NetworkStream stream)
        {
            string[] lines = ReadHeader(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            string method = requestLine[0];
            string range = null;
            foreach (string line in lines)
            {
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                {
                    range = line.Substring("Range:".Length).Trim();
                }
            }

            Stream content = (method == "GET" || method == "HEAD") ? OpenContent(requestLine[1]) : null;
            if (content == null)
            {
                m_log.WriteLine("http {0} {1} -> 404", method, requestLine[1]);
                WriteHeader(stream, "404 Not Found", 0, requestLine[1], null);
                return;
            }

            using (content)
            {
                long length = content.Length, from = 0, to = length - 1;
                string status = "200 OK";
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] span = range.Substring("bytes=".Length).Split('-');
                    from = long.Parse(span[0]);
                    to = span[1].Length > 0 ? Math.Min(long.Parse(span[1]), length - 1) : length - 1;
                    if (from > to)
                    {
                        WriteHeader(stream, "416 Range Not Satisfiable", 0, requestLine[1], "Content-Range: bytes */" + length);
                        return;
                    }
                    status = "206 Partial Content";
                }

                m_log.WriteLine("http {0} {1} {2} -> {3}, {4} bytes", method, requestLine[1], range, status, to - from + 1);
                WriteHeader(stream, status, to - from + 1, requestLine[1], status.StartsWith("206") ? string.Format("Content-Range: bytes {0}-{1}/{2}", from, to, length) : null);
                if (method == "GET")
                {
                    content.Seek(from, SeekOrigin.Begin);
                    byte[] buf = new byte[8192];
                    for (long rest = to - from + 1, n; rest > 0; rest -= n)
                    {
                        n = content.Read(buf, 0, (int)Math.Min(buf.Length, rest));
                        if (n <= 0)
                        {
                            throw new EndOfStreamException();
                        }
                        stream.Write(buf, 0, (int)n);
                    }
                }
            }
        }

        private static string ReadHeader(Stream stream)
        {
            StringBuilder header = new StringBuilder();
            while (header.Length < 4 || header.ToString(header.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                header.Append((char)b);
            }
            return header.ToString();
        }

        private static void WriteHeader(Stream stream, string status, long length, string target, string extra)
        {
            string type = target.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
            string header = "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + length
                            + "\r\nAccept-Ranges: bytes\r\n" + (extra == null ? "" : extra + "\r\n") + "Connection: close\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(header);
            stream.Write(bytes, 0, bytes.Length);
        }

        // '\' 와 '/' (또는 %5C) 는 같은 구분자. 설정용 .cab(XML, MSCF 아님)은 그 CDN 키로 암호화해 준다.
        private Stream OpenContent(string target)
        {
            string relative = Uri.UnescapeDataString(target.Split('?')[0]).Replace('\\', '/').TrimStart('/');
            if (relative.StartsWith("apps/") && relative.EndsWith("_Setup.exe"))
            {
                // 홈 페이지가 받는 앱 설치 파일: 어느 앱이든 설치 프로그램 대역(stubs/AppSetup, 이 서버 옆에 빌드됨)
                return File.OpenRead(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "AppSetup.exe"));
            }
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(m_dataDir, relative));
            if (!full.StartsWith(m_dataDir + System.IO.Path.DirectorySeparatorChar)
                || string.Equals(full, System.IO.Path.Combine(m_dataDir, DESCRIPTION_FILE), StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                return null;
            }

            string[] parts = relative.Split('/');
            if (parts.Length > 2 && parts[0] == "cdn" && full.EndsWith(".cab", StringComparison.OrdinalIgnoreCase) && !IsCabinet(full))
            {
                foreach (XmlElement package in Description().SelectNodes("Server/Package"))
                {
                    if (CdnFolder(package) == parts[1] && package.GetAttribute("Key").Length > 0)
                    {
                        return new MemoryStream(XmlManager.Encrypt(File.ReadAllBytes(full), package.GetAttribute("Key")));
                    }
                }
            }
            return File.OpenRead(full);
        }

        private static bool IsCabinet(string path)
        {
            byte[] head = new byte[4];
            using (FileStream file = File.OpenRead(path))
            {
                return file.Read(head, 0, 4) == 4 && Encoding.ASCII.GetString(head) == "MSCF";
            }
        }
    }
}
