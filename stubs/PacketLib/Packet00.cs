// Stands in for the maker's PacketLib (Drameza.Server.PacketLib.Packet00): the update-server TCP packet.
// 전송 형식(우리 것): 앞 4바이트 = 본문 길이(little-endian int32), 이어서 UTF-8 본문 "kind|field|field…".
// 각 부분은 Uri.EscapeDataString 으로 이스케이프되어 '|' 를 담지 않습니다.
using System;
using System.Globalization;
using System.Text;

namespace Drameza.Server.PacketLib
{
    public class Packet00
    {
        internal const int LEADING_BYTES = 4;
        private const int MAX_PACKET = 1 << 20;

        public byte[] CommBuf = new byte[0];
        private int m_dataLength = 0;
        private string[] m_fields = new string[0];

        public bool MakeDataRequestURL(string product, string pidKey, string productVersion, string lastUpdate)
        {
            return Make("RequestURL", product, pidKey, productVersion, lastUpdate);
        }

        public bool MakeDataRequestURLKeyFF(string uniqueID, string product, string serial, string lastError, bool noWait)
        {
            return Make("RequestURLKeyFF", uniqueID, product, serial, lastError, noWait);
        }

        public bool MakeDataRequestProductVersion(string uniqueID, string product, string serial, bool noWait)
        {
            return Make("RequestProductVersion", uniqueID, product, serial, noWait);
        }

        public bool MakeDataRequestURL_Key_Version_Auth(string uniqueID, string product, string serial, int authNetoffice, int timeStamp, bool noWait)
        {
            return Make("RequestURL_Key_Version_Auth", uniqueID, product, serial, authNetoffice, timeStamp, noWait);
        }

        public bool MakeDataReportNetfficeLoginStatus(string uniqueID, string serial, string netfficeID)
        {
            return Make("ReportNetfficeLoginStatus", uniqueID, serial, netfficeID);
        }

        public bool MakeDataReportPatchStatus(string uniqueID, string curPatch, bool needPatch)
        {
            return Make("ReportPatchStatus", uniqueID, curPatch, needPatch);
        }

        public bool MakeDataReportDownloadStatus(string uniqueID, string curPatch, string newPatch, bool status)
        {
            return Make("ReportDownloadStatus", uniqueID, curPatch, newPatch, status);
        }

        public bool MakeDataReportUpdateStatus(string uniqueID, string curPatch, string newPatch, bool status)
        {
            return Make("ReportUpdateStatus", uniqueID, curPatch, newPatch, status);
        }

        public bool GetDataUpdateURL(out bool urlFlag, out string url, out int errCode)
        {
            bool ok = Is("UpdateURL", 3);
            urlFlag = ok && Bool(1);
            url = ok ? m_fields[2] : string.Empty;
            errCode = ok ? Int(3) : 0;
            return ok;
        }

        public bool GetDataUpdateURLKeyFF(out string url, out string encodingKey, out bool forceUpdate, out int errCode, out int delay)
        {
            bool ok = Is("UpdateURLKeyFF", 5);
            url = ok ? m_fields[1] : string.Empty;
            encodingKey = ok ? m_fields[2] : string.Empty;
            forceUpdate = ok && Bool(3);
            errCode = ok ? Int(4) : 0;
            delay = ok ? Int(5) : 0;
            return ok;
        }

        public bool GetDataProductVersion(out string project, out string delta, out int errCode, out int delayTime)
        {
            bool ok = Is("ProductVersion", 4);
            project = ok ? m_fields[1] : string.Empty;
            delta = ok ? m_fields[2] : string.Empty;
            errCode = ok ? Int(3) : 0;
            delayTime = ok ? Int(4) : 0;
            return ok;
        }

        public bool GetDataURL_Key_Version_Auth(out string cdnPath, out string encodingKey, out string project, out string delta, out int authResponse, out int errCode, out int delayTime)
        {
            bool ok = Is("URL_Key_Version_Auth", 7);
            cdnPath = ok ? m_fields[1] : string.Empty;
            encodingKey = ok ? m_fields[2] : string.Empty;
            project = ok ? m_fields[3] : string.Empty;
            delta = ok ? m_fields[4] : string.Empty;
            authResponse = ok ? Int(5) : 0;
            errCode = ok ? Int(6) : 0;
            delayTime = ok ? Int(7) : 0;
            return ok;
        }

        public bool GetDataEcho(out int result)
        {
            bool ok = Is("Echo", 1);
            result = ok ? Int(1) : -1;
            return ok;
        }

        public void ClearBuf()
        {
            CommBuf = new byte[0];
            m_dataLength = 0;
            m_fields = new string[0];
        }

        public int LeadingBytesLength()
        {
            return LEADING_BYTES;
        }

        // 버퍼 크기를 바꾸되 이미 받은 내용은 그대로 둔다.
        public bool SetBufferSize(int size)
        {
            if (size < m_dataLength || size > MAX_PACKET)
            {
                return false;
            }
            Array.Resize(ref CommBuf, size);
            return true;
        }

        public void SetDataLength(int length)
        {
            m_dataLength = length;
        }

        public int GetDataLength()
        {
            return m_dataLength;
        }

        // 앞 바이트가 말하는 본문 길이. 앞 바이트를 다 받지 못했으면 -1.
        public int AnalLeadingBytes()
        {
            return m_dataLength < LEADING_BYTES ? -1 : BitConverter.ToInt32(CommBuf, 0);
        }

        public bool AnalCommBuf()
        {
            int bodyLength = AnalLeadingBytes();
            if (bodyLength <= 0 || m_dataLength < LEADING_BYTES + bodyLength)
            {
                return false;
            }
            m_fields = Decode(CommBuf, LEADING_BYTES, bodyLength);
            return true;
        }

        // 대체 서버와 함께 쓰는 부호화: 앞 바이트 + 본문
        internal static byte[] Encode(params object[] parts)
        {
            string[] texts = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                texts[i] = Uri.EscapeDataString(Convert.ToString(parts[i], CultureInfo.InvariantCulture) ?? string.Empty);
            }
            byte[] body = Encoding.UTF8.GetBytes(string.Join("|", texts));
            byte[] packet = new byte[LEADING_BYTES + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(packet, 0);
            body.CopyTo(packet, LEADING_BYTES);
            return packet;
        }

        internal static string[] Decode(byte[] buf, int offset, int length)
        {
            string[] parts = Encoding.UTF8.GetString(buf, offset, length).Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.UnescapeDataString(parts[i]);
            }
            return parts;
        }

        private bool Make(string kind, params object[] fields)
        {
            object[] parts = new object[fields.Length + 1];
            parts[0] = kind;
            fields.CopyTo(parts, 1);
            CommBuf = Encode(parts);
            m_dataLength = CommBuf.Length;
            return true;
        }

        private bool Is(string kind, int fieldCount)
        {
            return m_fields.Length == fieldCount + 1 && m_fields[0] == kind;
        }

        private int Int(int index)
        {
            int value;
            return int.TryParse(m_fields[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private bool Bool(int index)
        {
            return m_fields[index] == bool.TrueString;
        }
    }
}
