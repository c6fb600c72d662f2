/*
 * Runs an updater's server protocol: a TCP control server answers queries and takes status
 * reports, while files are fetched or probed over HTTP through HttpService. The TCP host is read
 * from a registry value by GetRegServerPath, and each query or report method opens a TCPService
 * connection on a fixed port, makes one request and closes it before returning; ConnectProtocol
 * only opens one. GetCDN hands a CDN base path and encoding key back to the caller without keeping
 * them, so the caller must pass the path to SetCDN before DownloadFile or IsExist will do
 * anything. Errors from the combined URL/key/version query are saved as an ErrCode registry value,
 * which GetUrlDownload reads and forwards on its next request.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Util;
using SolneNo.Update.UpdateControl.Protocol.Http;
using SolneNo.Update.UpdateControl.Protocol.TCP;

namespace SolneNo.Update.UpdateControl.Protocol
{
    internal class ProtocolTCP : ProtocolBase
    {
        /// <summary>
        /// Subkey, under the update root opened by RegistryConfig.OpenUpdateHKLM, that holds the
        /// TCP server host read by GetRegServerPath.
        /// </summary>
        private readonly string REGISTRY_SUBKEY = "_protocol\\tcp";
        /// <summary>
        /// Used when a caller passes an empty product name; GetUrlDownload also sends
        /// DEFAULT_SERVER_PARAM_PIDKEY instead of the registry pidkey for this product.
        /// </summary>
        private readonly string DEFAULT_SERVER_PARAM_PRODUCT = "Torrolix";
        private readonly string REG_KEY_LASTUPDATE = "LastUpdate";
        private readonly string REG_KEY_PRODUCTVERSION = "ProductVersion";
        private readonly string REG_KEY_PIDKEY = "Pidkey";
        /// <summary>
        /// Port passed to every TCPService.OpenServer call in this class.
        /// </summary>
        private readonly int PORT = 49478;

        /// <summary>
        /// Download base URL, set only through SetCDN; DownloadFile, DeltaError_DownloadFile and
        /// IsExist refuse all requests while it is empty.
        /// </summary>
        private string m_cdnPath = string.Empty;
        /// <summary>
        /// Only stored by SetKey and returned by GetKey; GetCDN returns its key through its ref
        /// parameter and does not update this field.
        /// </summary>
        private string m_encodingKey = string.Empty;
        private int m_delayTime = 0;
        /// <summary>
        /// Optional directory inserted into file URLs; set by SetSubDirectory and cleared on
        /// Initialize.
        /// </summary>
        private string m_subDirectory = string.Empty;

        //neo2 talretec_utils pidkey
        private string DEFAULT_SERVER_PARAM_PIDKEY = string.Empty;

        /// <summary>
        /// initailize method
        /// </summary>
        /// <param name="productName"></param>
        /// <returns></returns>
        public override UpdateServerResult Initialize(string productName)
        {     
            // Checked first, so with no usable network adapter the method fails without reading
            // the registry or touching DNS.
            if (NetworkInterface.GetIsNetworkAvailable() == false)
                return UpdateServerResult.Error_Dissconnect_Network;
            try
            {
                // Any exception while reading the host or resolving it maps to
                // Error_Dissconnect_Network, so an unknown host name and a real outage give the
                // same result.
                string host = GetRegServerPath();
                System.Net.Dns.GetHostEntry(host); 
            }
            catch
            {
                return UpdateServerResult.Error_Dissconnect_Network;
            }       
            // Clears any subdirectory from an earlier session; callers must call SetSubDirectory
            // again after Initialize if they need one.
            m_subDirectory = string.Empty;
                        
            return UpdateServerResult.OK;        
        }

        /// <summary>
        /// download file
        /// </summary>
        /// <param name="filepath">server file path, server-prefix path </param>
        /// <param name="localPath">local file path</param>        
        /// <returns></returns>
        public override UpdateServerResult DownloadFile(string filepath, string localPath)
        {          
            // The CDN check comes before the argument check, so with no CDN set, empty arguments
            // still yield Error_Invalid_Download_Path rather than Error_Invalid_Local_Path.
            if (m_cdnPath.Length == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in ProtocolTCP.DownloadFile(). m_cdnPath.Length == 0", UpdateServerResult.OK);
                return UpdateServerResult.Error_Invalid_Download_Path;
            }

            if (filepath.Length == 0 || localPath.Length == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in ProtocolTCP.DownloadFile(). filepath.Length == 0 || localPath.Length == 0", UpdateServerResult.OK);
                return UpdateServerResult.Error_Invalid_Local_Path;
            }
                        
            // Builds the URL from the CDN base, the optional subdirectory and filepath, then lets
            // HttpService perform the transfer and supply the result code.
            string url = GetFileUrl(filepath);            

            return HttpService.DownloadEx(url, localPath);
        }

        /// <summary>
        /// Same checks and result codes as DownloadFile, but the URL comes from
        /// DeltaError_GetFileUrl, which puts a "BuildFile" segment after the CDN base.
        /// </summary>
        public override UpdateServerResult DeltaError_DownloadFile(string filepath, string localPath)
        {
            if (m_cdnPath.Length == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in ProtocolTCP.DownloadFile(). m_cdnPath.Length == 0", UpdateServerResult.OK);
                return UpdateServerResult.Error_Invalid_Download_Path;
            }

            if (filepath.Length == 0 || localPath.Length == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in ProtocolTCP.DownloadFile(). filepath.Length == 0 || localPath.Length == 0", UpdateServerResult.OK);
                return UpdateServerResult.Error_Invalid_Local_Path;
            }

            string url = DeltaError_GetFileUrl(filepath);

            return HttpService.DownloadEx(url, localPath);

        }

        /// <summary>
        /// report NetfficeAuth status
        /// </summary>
        /// <param name="uniqueID">unique id</param>
        /// <param name="serial">serial</param>        
        /// <param name="timeout">second</param>
        /// <returns></returns>
        public override UpdateServerResult ReportNetfficeAuthStatus(string uniqueID, string serial, string netfficeID, int timeout)
        {
            // Stays Not_Set if the TCPService call throws, so the catch block returns Not_Set
            // rather than an error code.
            UpdateServerResult serverResult = UpdateServerResult.Not_Set;

            string urlServer = GetRegServerPath();
            // A failed connect returns before the try block, so Close is called only once a
            // connection has been opened.
            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            try
            {
                serverResult = TCPService.ReportNetfficeAuthStatus(uniqueID, serial, netfficeID, timeout);
            }
            catch
            {
                // The connection is closed on both the exception path and the normal path so that
                // the next OpenServer starts fresh.
                TCPService.Close();
                return serverResult;
            }

            TCPService.Close();
            return serverResult;
        }

        public override UpdateServerResult ReportPatchStatus(string uniqueID, string curPatch, bool status, int time)
        {
            // Same open, call, close pattern as ReportNetfficeAuthStatus, with Not_Set returned if
            // the report throws.
            UpdateServerResult serverResult = UpdateServerResult.Not_Set;

            string urlServer = GetRegServerPath();
            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            try
            {
                serverResult = TCPService.ReportPatchStatus(uniqueID, curPatch, status, time);
            }
            catch
            {
                TCPService.Close();
                return serverResult;
            }

            TCPService.Close();
            return serverResult;
        }
        public override UpdateServerResult ReportDownloadStatus(string uniqueID, string curPatch, string newPatch, bool status, int time)
        {
            // Same open, call, close pattern; Not_Set is returned if the report throws.
            UpdateServerResult serverResult = UpdateServerResult.Not_Set;

            string urlServer = GetRegServerPath();
            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            try
            {
                serverResult = TCPService.ReportDownloadStatus(uniqueID, curPatch, newPatch, status, time);
            }
            catch
            {
                TCPService.Close();
                return serverResult;
            }

            TCPService.Close();
            return serverResult;
        }

        /// <summary>
        /// Opens the connection but does not close it; the caller is left with an open TCPService
        /// connection.
        /// </summary>
        public override UpdateServerResult ConnectProtocol()
        {
            string urlServer = GetRegServerPath();
            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            return UpdateServerResult.OK;
        }

        public override UpdateServerResult ReportUpdateStatus(string uniqueID, string curPatch, string newPatch, bool status, int time)
        {
            // Same open, call, close pattern as the other report methods.
            UpdateServerResult serverResult = UpdateServerResult.Not_Set;

            string urlServer = GetRegServerPath();
            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            try
            {
                serverResult = TCPService.ReportUpdateStatus(uniqueID, curPatch, newPatch, status, time);
            }
            catch
            {
                TCPService.Close();
                return serverResult;
            }

            TCPService.Close();
            return serverResult;
        }

        /// <summary>
        /// Convenience overload that discards the length found by the two-argument version.
        /// </summary>
        public override bool IsExist(string filepath)
        {
            long len = 0;

            return IsExist(filepath, out len);
        }

        public override bool IsExist(string filepath, out long length)
        {
            // The length stays 0 whenever the method returns false before querying HTTP, that is
            // when no CDN is set or filepath is empty.
            length = 0;

            if (m_cdnPath.Length == 0)
                return false;

            if (filepath.Length == 0)
                return false;

            // Uses the same URL layout as DownloadFile, so a file found here is the one
            // DownloadFile would fetch.
            string url = GetFileUrl(filepath);

            return HttpService.IsExist(url, out length);
        }

        private string GetFileUrl(string filename)
        {
            // An empty name yields an empty URL rather than the bare directory path.
            if (filename.Length == 0)
                return "";

            // With base "cdnroot", subdirectory "sub" and file "a.bin", AddSlash is applied before
            // each appended part, giving "cdnroot/sub/a.bin"; with no subdirectory the result is
            // "cdnroot/a.bin".
            string urlResult = m_cdnPath;
            if (m_subDirectory.Length > 0)
            {
                Path.AddSlash(ref urlResult);
                urlResult += m_subDirectory;
            }
            Path.AddSlash(ref urlResult);
            urlResult += filename;
             
            return urlResult;

        }
        private string DeltaError_GetFileUrl(string filename)
        {
            if (filename.Length == 0)
                return "";

            // Layout is CDN base, "BuildFile", then the optional subdirectory, then the file name.
            string urlResult = m_cdnPath;
            Path.AddSlash(ref urlResult);
            urlResult += "BuildFile";
            if (m_subDirectory.Length != 0)
            {
                Path.AddSlash(ref urlResult);
                urlResult += m_subDirectory;
            }

            // The file name is added as given, with no AddSlash before it, so any separator must
            // already be at the start of filename.
            urlResult += filename;
                 
            return urlResult;

        }

        /// <summary>
        /// get cdn
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="cdnPath"></param>
        /// <param name="encodingKey"></param>
        /// <param name="delayTime"></param>
        /// <returns></returns>
        public override UpdateServerResult GetCDN(string productName, ref string cdnPath, ref string encodingKey, ref int delayTime)
        {
            // Results are returned only through the ref parameters; nothing is stored in m_cdnPath
            // or m_encodingKey here.
            return MakeCDNPath(ref cdnPath, ref encodingKey, productName, ref delayTime);
        }

        /// <summary>
        /// set cdn
        /// </summary>
        /// <param name="cdnPath"></param>
        public override void SetCDN(string cdnPath)
        {
            m_cdnPath = cdnPath;
        }

        /// <summary>
        /// get encodingkey
        /// </summary>
        /// <returns></returns>
        public override string GetKey()
        {
            return m_encodingKey;
        }

        /// <summary>
        /// set encobdubgkey
        /// </summary>
        /// <param name="encodingKey"></param>
        public override void SetKey(string encodingKey)
        {
            m_encodingKey = encodingKey;
        }

        /// <summary>
        /// Returns OK_Delay unchanged, OK as OK, and turns every other result, including Not_Set
        /// from a thrown request, into Error_Unknown_Update_Server after logging it.
        /// </summary>
        private UpdateServerResult MakeCDNPath(ref string cdnPath, ref string encodingKey, string productName, ref int delayTime)
        {
            UpdateLog.WriteLog("DEBUG: in ProtocolTCP.MakeCDNPath(). Make tcp path", productName);

            string urlServer = string.Empty;
            // An empty host from the registry makes GetUrlDownload fail at once with
            // Error_Unknown_Update_Server.
            urlServer = GetRegServerPath();
        
            UpdateServerResult serverResult = GetUrlDownload(urlServer, productName, ref cdnPath, ref encodingKey, ref delayTime);
            if (serverResult == UpdateServerResult.OK_Delay)
            {
                return UpdateServerResult.OK_Delay;
            }
            else if (serverResult != UpdateServerResult.OK)
            {
                UpdateLog.WriteLog("DEBUG: in ProtocolTCP.MakeCDNPath(). Ret val of GetUrlDownload() ==", serverResult);
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Collects the client's identity and registry parameters, asks the TCP server for the
        /// download URL, encoding key and delay, and records the server's force-update flag.
        /// </summary>
        private UpdateServerResult GetUrlDownload(string urlServer, string product, ref string cdnPath, ref string encodingKey, ref int delayTime)
        {
            if (urlServer.Length == 0)
                return UpdateServerResult.Error_Unknown_Update_Server;

            if (product.Length == 0)
                product = DEFAULT_SERVER_PARAM_PRODUCT;

            string lastUpdate = string.Empty;
            string productVersion = string.Empty;
            string pidKey = string.Empty;
            string errCode = string.Empty;
            bool forceUpdate;


            RegistryKey pRegKey;
            // Picks up the error code saved by GetServerProductUrl_Key_Version on an earlier
            // failure so it can be sent to the server; it stays empty if the key or value is
            // absent.
            pRegKey = Registry.LocalMachine.OpenSubKey("Software\\Talretec\\Shared\\TalretecUpdate");

            if (pRegKey != null && pRegKey.GetValue("ErrCode") != null)
            {
                object aa;

                aa = pRegKey.GetValue("ErrCode");

                errCode = aa.ToString();
            }

            if (pRegKey != null)
                pRegKey.Close();


            // Only pidKey from these outputs is sent in the request below.
            GetServerParameter(ref product, out lastUpdate, out productVersion, out pidKey);

            // On a failed connect, the out values cdnPath, encodingKey and delayTime are left as
            // the caller passed them.
            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            string uniqueID = SystemInfo.GetUniqueID(); 
            string clientIP = SystemInfo.GetIP();

            // For the default product, the pidkey comes from the field that GetServerParameter
            // fills only after it has run for the "TalretecUtils_NEO2" product; until then it is
            // empty, and it becomes null if that product had no pidkey value.
            if (product == DEFAULT_SERVER_PARAM_PRODUCT)
                pidKey = DEFAULT_SERVER_PARAM_PIDKEY;

            UpdateServerResult serverResult = UpdateServerResult.Not_Set;

            try
            {
                UpdateLog.WriteLog(true, string.Format("DEBUG: ProtocolTCP.GetUrlDownload(). product: {1}, uniqueID: {0}", uniqueID, product), UpdateServerResult.OK);
                UpdateLog.WriteLog(true, string.Format("DEBUG: ProtocolTCP.GetUrlDownload(). product: {1}, clientIP: {0}", clientIP, product), UpdateServerResult.OK);
                // The client is identified as "<uniqueID>;<clientIP>".
                serverResult = TCPService.GetDownloadKeyAndURL(uniqueID + ";" + clientIP, product, pidKey, errCode, false, out cdnPath, out encodingKey, out delayTime, 10, out forceUpdate);
                // Stores the server's force-update flag in shared state on UpdateMain, where code
                // outside this class can read it.
                UpdateMain.m_IsForceUpdate = forceUpdate;
                UpdateLog.WriteLog(true, string.Format("DEBUG: ProtocolTCP.GetUrlDownload(). product: {1}, Ret val of GetDownloadKeyAndURL() == {0}", serverResult.ToString(), product), UpdateServerResult.OK);
                UpdateLog.WriteLog(true, string.Format("DEBUG: IsForceUpdate: {0}", UpdateMain.m_IsForceUpdate), UpdateServerResult.OK);
            }
            catch
            {
                TCPService.Close();
                // Returns Not_Set if GetDownloadKeyAndURL threw, or whatever it returned if a
                // later logging call threw.
                return serverResult;
            }

            TCPService.Close();
            return serverResult;
        }

        /// <summary>
        /// Queries project and delta versions and the delay; OK_Delay is folded into OK on return,
        /// so callers cannot tell a delayed answer from a plain one here.
        /// </summary>
        public override UpdateServerResult GetServerProductVersion(string urlServer, string product, ref string project, ref string delta, ref int delayTime)
        {
            UpdateServerResult serverResult = UpdateServerResult.Not_Set;
            if (urlServer.Length == 0)
                return UpdateServerResult.Error_Unknown_Update_Server;

            if (product.Length == 0)
                product = DEFAULT_SERVER_PARAM_PRODUCT;


            string lastUpdate = string.Empty;
            string productVersion = string.Empty;
            string pidKey = string.Empty;
            GetServerParameter(ref product, out lastUpdate, out productVersion, out pidKey);

            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }
     
            string uniqueID = SystemInfo.GetUniqueID();
            string clientIP = SystemInfo.GetIP();

            try
            {
                serverResult = TCPService.GetProductVersion(uniqueID + ";" + clientIP, product, pidKey, false, out project, out delta, out delayTime, 10);
                // Server errors are passed back unchanged after closing the connection, while
                // exceptions become Error_Unknown_Update_Server.
                if (serverResult != UpdateServerResult.OK && serverResult != UpdateServerResult.OK_Delay)
                {
                    TCPService.Close();
                    return serverResult;
                }
            }
            catch
            {
                TCPService.Close();
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            TCPService.Close();
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Fetches project and delta versions, encoding key, CDN path and delay in one request, and
        /// saves certain failure codes in the registry for GetUrlDownload to report later.
        /// </summary>
        public override UpdateServerResult GetServerProductUrl_Key_Version(string urlServer, string product, ref string project, ref string delta, ref string encodingKey, ref string cdnPath, ref int delayTime)
        {
            UpdateServerResult serverResult = UpdateServerResult.Not_Set;
            if (urlServer.Length == 0)
                return UpdateServerResult.Error_Unknown_Update_Server;

            if (product.Length == 0)
                product = DEFAULT_SERVER_PARAM_PRODUCT;


            string lastUpdate = string.Empty;
            string productVersion = string.Empty;
            string pidKey = string.Empty;
            GetServerParameter(ref product, out lastUpdate, out productVersion, out pidKey);

            if (TCPService.OpenServer(urlServer, PORT) == false)
            {
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            string uniqueID = SystemInfo.GetUniqueID();
            string clientIP = SystemInfo.GetIP();

            try
            {
                serverResult = TCPService.GetProductUrl_Key_Version(uniqueID + ";" + clientIP, product, pidKey, false, out project, out delta, out encodingKey, out cdnPath, out delayTime, 10);
                switch(serverResult)
                {
                    case UpdateServerResult.OK:
                    case UpdateServerResult.OK_Delay:
                        break;
                    // Any result other than OK or OK_Delay is returned to the caller unchanged,
                    // after the registry step below.
                    default:
                        RegistryKey regKey;
                        regKey = Registry.LocalMachine.OpenSubKey("Software\\Talretec\\Shared\\TalretecUpdate");
                        // Only these four results are saved as ErrCode; other errors leave any
                        // earlier saved value in place.
                        switch(serverResult)
                        {
                            case UpdateServerResult.Error_Send_Packet:
                                if(regKey != null)
                                    Registry.SetValue(regKey.ToString(), "ErrCode", "Error_Send_Packet", RegistryValueKind.String);
                                break;
                            case UpdateServerResult.Error_Bad_Serial:
                                if(regKey != null)
                                    Registry.SetValue(regKey.ToString(), "ErrCode", "Error_Bad_Serial", RegistryValueKind.String);
                                break;
                            case UpdateServerResult.Error_Bad_Serial_OR_Key:
                                if(regKey != null)
                                    Registry.SetValue(regKey.ToString(), "ErrCode", "Error_Bad_Serial_OR_Key", RegistryValueKind.String);
                                break;
                            case UpdateServerResult.Error_User_Full:
                                if(regKey != null)
                                    Registry.SetValue(regKey.ToString(), "ErrCode", "Error_User_Full", RegistryValueKind.String);
                                break;
                        }
                        if (regKey != null)
                            regKey.Close();
                        TCPService.Close();
                        return serverResult;
                }
            }
            catch (System.Exception ex)
            {
                string s = ex.ToString();
                string trace = ex.StackTrace;
                TCPService.Close();
                // Every exception, including any from the registry writes above, collapses to
                // Error_Unknown_Update_Server after the connection is closed.
                return UpdateServerResult.Error_Unknown_Update_Server;
            }

            TCPService.Close();
            // Like GetServerProductVersion, OK_Delay is reported as OK.
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Reads the last-update time from the update root and the product version and pidkey from
        /// the product's own subkey; each output is null when its key or value is missing.
        /// </summary>
        private void GetServerParameter(ref string product, out string lastUpdate, out string productVersion, out string pidKey)
        {
            RegistryKey regKey = null;
            lastUpdate = null;
            productVersion = null;
            pidKey = null;

            RegistryConfig.OpenUpdateHKLM(ref regKey);
            if (regKey != null)
            {
                object valObj;
                valObj = regKey.GetValue(REG_KEY_LASTUPDATE);
                if (valObj != null)
                    lastUpdate = valObj.ToString();

                // Closed before the same variable is reused for the product subkey below.
                regKey.Close();
            }

            RegistryConfig.OpenUpdateHKLM(ref regKey, product);
            if (regKey != null)
            {
                object valObj;
                valObj = regKey.GetValue(REG_KEY_PRODUCTVERSION);
                if (valObj != null)
                    productVersion = valObj.ToString();

                valObj = regKey.GetValue(REG_KEY_PIDKEY);
                if (valObj != null)
                    pidKey = valObj.ToString();

                regKey.Close();
            }

            // Caches this product's pidkey for later default-product requests in GetUrlDownload;
            // the field is overwritten on each call for this product, even with null.
            if (product == "TalretecUtils_NEO2")
                DEFAULT_SERVER_PARAM_PIDKEY = pidKey;
        }

        /// <summary>
        /// Returns an empty string when the subkey or value is missing, which callers treat as an
        /// unknown server.
        /// </summary>
        public override string GetRegServerPath()
        {
            string host = "";

            RegistryKey regKey = null;
            RegistryConfig.OpenUpdateHKLM(ref regKey, REGISTRY_SUBKEY);

            if (regKey != null)
            {
                // The value name comes from the _RegistryProtocol.Key.Path enum member's name.
                string key = _RegistryProtocol.Key.Path.ToString();
                object valObj = regKey.GetValue(key);
                if (valObj != null)
                {
                    host = valObj.ToString();
                }

                regKey.Close();
            }

            return host;
        }

        public override void SetSubDirectory(string subDirectory)
        {
            // Takes effect on the next URL built and lasts until Initialize clears it.
            m_subDirectory = subDirectory;
        }
    }
}
