using System;

namespace SolneNo.Update.UpdateControl
{
    static class UpdateLog
    {
        public enum LogAction { Download, Apply, Finalize, Done }

        public static void WriteLog(bool success, string message) { throw new NotImplementedException(); }
        public static void WriteLog(bool success, string message, UpdateServerResult result) { }
        public static void WriteLog(string message, string value) { }
        public static void WriteLog(string message, int value) { }
        public static void WriteLog(string message, UpdateServerResult result) { }
        public static void WriteLogResumePoint(bool success, string message, UpdateServerResult result) { throw new NotImplementedException(); }
        public static void SetAction(LogAction action) { throw new NotImplementedException(); }
        public static bool IsProgressOK() { throw new NotImplementedException(); }
        public static bool IsAbort() { throw new NotImplementedException(); }
        public static void SetUpateProductList(string package, string product) { throw new NotImplementedException(); }
        public static void WriteUpdateProductList() { throw new NotImplementedException(); }
        public static bool IsUpateProductList(string package) { throw new NotImplementedException(); }
        public static bool IsUpateProductList(string package, string product) { throw new NotImplementedException(); }
        public static void _WriteLastUpdateLogToDownload() { throw new NotImplementedException(); }
        public static LogAction GetAction() { throw new NotImplementedException(); }
    }
}
