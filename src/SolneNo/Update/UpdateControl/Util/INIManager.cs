using System;

namespace SolneNo.Update.UpdateControl.Util
{
    static class INIManager
    {
        public static string GetString(object section, object key, string defaultValue, string iniPath) { throw new NotImplementedException(); }
        public static int GetInt(object section, object key, int defaultValue, string iniPath) { throw new NotImplementedException(); }
    }
}
