using System;

namespace Drameza.Server.PacketLib
{
    public class Packet00
    {
        public byte[] CommBuf;
        public bool AnalCommBuf() { throw new NotImplementedException(); }
        public bool GetDataEcho(out int result) { throw new NotImplementedException(); }
        public bool GetDataProductVersion(out string project, out string delta, out int errCode, out int delayTime) { throw new NotImplementedException(); }
        public bool GetDataUpdateURL(out bool urlFlag, out string url, out int errCode) { throw new NotImplementedException(); }
        public bool GetDataUpdateURLKeyFF(out string url, out string encodingKey, out bool forceUpdate, out int errCode, out int delay) { throw new NotImplementedException(); }
        public bool GetDataURL_Key_Version_Auth(out string cdnPath, out string encodingKey, out string project, out string delta, out int authResponse, out int errCode, out int delayTime) { throw new NotImplementedException(); }
        public bool MakeDataReportDownloadStatus(string uniqueID, string curPatch, string newPatch, bool status) { throw new NotImplementedException(); }
        public bool MakeDataReportNetfficeLoginStatus(string uniqueID, string serial, string netfficeID) { throw new NotImplementedException(); }
        public bool MakeDataReportPatchStatus(string uniqueID, string curPatch, bool needPatch) { throw new NotImplementedException(); }
        public bool MakeDataReportUpdateStatus(string uniqueID, string curPatch, string newPatch, bool status) { throw new NotImplementedException(); }
        public bool MakeDataRequestProductVersion(string uniqueID, string product, string serial, bool noWait) { throw new NotImplementedException(); }
        public bool MakeDataRequestURL(string product, string pidKey, string productVersion, string lastUpdate) { throw new NotImplementedException(); }
        public bool MakeDataRequestURL_Key_Version_Auth(string uniqueID, string product, string serial, int authNetoffice, int timeStamp, bool noWait) { throw new NotImplementedException(); }
        public bool MakeDataRequestURLKeyFF(string uniqueID, string product, string serial, string lastError, bool noWait) { throw new NotImplementedException(); }
        public bool SetBufferSize(int size) { throw new NotImplementedException(); }
        public int AnalLeadingBytes() { throw new NotImplementedException(); }
        public int GetDataLength() { throw new NotImplementedException(); }
        public int LeadingBytesLength() { throw new NotImplementedException(); }
        public void ClearBuf() { throw new NotImplementedException(); }
        public void SetDataLength(int length) { throw new NotImplementedException(); }
    }
}
