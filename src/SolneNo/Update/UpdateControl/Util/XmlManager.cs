using System;
using System.Xml;

namespace SolneNo.Update.UpdateControl.Util
{
    static class XmlManager
    {
        public static void addXml(string xmlPath, string encodingKey) { throw new NotImplementedException(); }
        public static string getAttribute(string xpath, string attributeName, string xmlPath) { throw new NotImplementedException(); }
        public static string getAttribute(XmlNode node, string attributeName) { throw new NotImplementedException(); }
        public static XmlNode getNode(string xpath, string xmlPath) { throw new NotImplementedException(); }
        public static XmlNodeList getNodes(string xpath, string xmlPath) { throw new NotImplementedException(); }
    }
}
