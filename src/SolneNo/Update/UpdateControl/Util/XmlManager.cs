/*
 * Loads config XML, decrypting it when a key is given, and caches parsed documents by full path so
 * later node and attribute queries read from memory. For an encrypted file addXml must run before
 * any query; a path that was never added is read as plain XML from disk on each query and not
 * cached. A failed load stores null, so queries then return an empty string, null or an empty list
 * instead of throwing. clearXml empties the cache between checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace SolneNo.Update.UpdateControl.Util
{
    /// <summary>
    /// CDN 에서 받은 설정(.cab) XML 을 읽습니다.
    /// 설정 파일은 서버가 준 GUID 키로 암호화되어 있습니다: AES-256-CBC, 키 = SHA256(GUID), IV = MD5(GUID), PKCS7.
    /// 키가 빈 문자열이면 평문 XML 입니다.
    /// </summary>
    static class XmlManager
    {
        /// <summary>
        /// Keys ignore case, as Windows paths do.
        /// </summary>
        private static Dictionary<string, XmlDocument> m_documents = new Dictionary<string, XmlDocument>(StringComparer.OrdinalIgnoreCase);

        public static void addXml(string xmlPath, string encodingKey)
        {
            XmlDocument doc = null;
            try
            {
                byte[] data = File.ReadAllBytes(xmlPath);
                if (!string.IsNullOrEmpty(encodingKey))
                {
                    data = Crypt(data, encodingKey, false);
                }
                doc = new XmlDocument();
                using (MemoryStream stream = new MemoryStream(data))
                {
                    doc.Load(stream);
                }
            }
            catch (Exception e)
            {
                UpdateLog.WriteLog(false, string.Format("Cannot read xml config {0} ({1})", xmlPath, e.Message), UpdateServerResult.Error_Invalid_Xml_Config);
                // Null is stored on purpose: GetDocument then finds the entry and does not fall
                // back to reading the file as plain XML.
                doc = null;
            }

            lock (m_documents)
            {
                // Keyed by full path so relative and absolute forms of a path share one entry.
                m_documents[System.IO.Path.GetFullPath(xmlPath)] = doc;
            }
        }

        public static void clearXml()
        {
            lock (m_documents)
            {
                m_documents.Clear();
            }
        }

        public static string getAttribute(string xpath, string attributeName, string xmlPath)
        {
            return getAttribute(getNode(xpath, xmlPath), attributeName);
        }

        public static string getAttribute(XmlNode node, string attributeName)
        {
            // A missing node, attribute list or attribute all give an empty string.
            if (node == null || node.Attributes == null || node.Attributes[attributeName] == null)
            {
                return string.Empty;
            }
            return node.Attributes[attributeName].Value;
        }

        public static XmlNode getNode(string xpath, string xmlPath)
        {
            XmlDocument doc = GetDocument(xmlPath);
            return doc == null ? null : doc.SelectSingleNode(xpath);
        }

        public static XmlNodeList getNodes(string xpath, string xmlPath)
        {
            XmlDocument doc = GetDocument(xmlPath);
            // An empty node list instead of null lets callers iterate without a check.
            return doc == null ? new XmlDocument().ChildNodes : doc.SelectNodes(xpath);
        }

        // 업데이트 서버(대체 서버 포함)가 설정 파일을 만들 때 쓰는 암호화
        internal static byte[] Encrypt(byte[] plain, string encodingKey)
        {
            return Crypt(plain, encodingKey, true);
        }

        private static byte[] Crypt(byte[] data, string encodingKey, bool encrypt)
        {
            // SHA-256 of the UTF-8 key gives the 32 bytes AES-256 needs, and MD5 gives 16 bytes,
            // one AES block, for the IV.
            byte[] keyBytes = Encoding.UTF8.GetBytes(encodingKey);
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            using (MD5 md5 = MD5.Create())
            {
                aes.Key = sha.ComputeHash(keyBytes);
                aes.IV = md5.ComputeHash(keyBytes);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    // A wrong key or bad padding throws here; addXml catches it and stores null.
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        // 추가되지 않은 경로는 평문 XML 로 읽는다.
        private static XmlDocument GetDocument(string xmlPath)
        {
            // The lock covers only the cache lookup; reading an uncached file happens outside it.
            string fullPath = System.IO.Path.GetFullPath(xmlPath);
            lock (m_documents)
            {
                XmlDocument doc;
                if (m_documents.TryGetValue(fullPath, out doc))
                {
                    return doc;
                }
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fullPath);
                return doc;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
