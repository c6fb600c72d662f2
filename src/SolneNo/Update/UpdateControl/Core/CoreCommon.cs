/*
 * Reads the installed products from the registry, asks the update server whether each one is
 * current, downloads the main list cab and per-product configuration cabs, and builds a filter
 * from a product's configuration. The list from GetInstalledInfo feeds IsLatestAll, which calls
 * IsLatestProduct for each item; those calls store the CDN path, encoding key and latest flag on
 * each UpdateItem. CreateFilter and GetDownloadMainConfig point the protocol at a CDN and key
 * before downloading, then register the downloaded file with XmlManager. GetDownloadMainConfig
 * keeps its result in m_configPath, so one instance downloads the main list only once.
 * IsAbortedRun reads and updates UpdatePage's static abort state.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;

using SolneNo;
using SolneNo.Update;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Util;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Filter;
using SolneNo.Update.UpdateControl.Filter.Delta;

namespace SolneNo.Update.UpdateControl.Core 
{
    class CoreCommon
    {
        /// <summary>
        /// Used both as the server file name and as the local file name of the main list cab, which
        /// is saved directly under the download temp folder.
        /// </summary>
        static readonly string DOWNLOAD_LISTCAB_FILENAME = "hupdate.cab";
        static readonly string FILEEXT_CAB = ".cab";

        /// <summary>
        /// 설치되어 있는 모든 정보를 가져옴
        /// </summary>
        protected internal ArrayList GetInstalledInfo()
        {
            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Entering CoreCommon.GetInstalledInfo()", UpdateServerResult.OK);
            #endregion

            // Stays empty when the update registry key cannot be opened.
            ArrayList installedList = new ArrayList();

            RegistryKey reg = null;
            RegistryConfig.OpenUpdateHKLM(ref reg);

            if (reg != null)
            {
                #region 로그
                UpdateLog.WriteLog(true, "DEBUG: Process CoreCommon.GetInstalledInfo() reg != null", UpdateServerResult.OK);
                #endregion

                string[] names = reg.GetSubKeyNames();

                foreach (string name in names)
                {
                    UpdateItem item = new UpdateItem();

                    // Each subkey name is treated as a product, and only items whose Initialize
                    // succeeds are returned.
                    if (item.Initialize(name))
                    {
                        installedList.Add(item);
                    }
                }

                reg.Close();
            }

            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.GetInstalledInfo()", UpdateServerResult.OK);
            #endregion

            return installedList;
        }



        /// <summary>
        /// 중지된 경우인지 체크
        /// </summary>
        protected bool IsAbortedRun()
        {
            // Nothing happens unless the update step is Abort; every other step returns false.
            if (UpdatePage.CurrentUpdateStep == UpdatePage.UpdateStepEnum.Abort)
            {
                // On the first abort the user is asked once. OK confirms the abort and sets
                // IsAlreadyAbortCheck, so later calls return true without asking. Any other answer
                // switches the step to UpdateStepSave and returns false.
                if (false == UpdatePage.IsAlreadyAbortCheck)
                {
                    // 한번만 확인하도록 TRUE로 변경
                    // 버튼을 누르면 종료
                    if (UpdatePage.MsgDialog(UpdateServerResult.UserAbortCheck) == NoticeMsgBox.ButtonType.OK)
                    {
                        #region 로그
                        UpdateLog.WriteLog("[Abort]", "Abort");
                        #endregion

                        // UI Control
                        UpdatePage.IsAlreadyAbortCheck = true;

                        // 유저는 실제로 Abort를 원함
                        return true;
                    }
                    else
                    {
                        // 그렇지 않으면 저장 후 종료
                        UpdatePage.CurrentUpdateStep = UpdatePage.UpdateStepSave;
                    }
                }
                else
                {
                    // The abort was already confirmed on an earlier call, so it is reported again
                    // without a dialog.
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// 제품별 적절한 Filter 생성
        /// 생성이 실패할 경우(서버 연결 불가, 알려지지 않은 CFG파일) NULL 리턴
        /// </summary>
        protected FilterInterface CreateFilter(ProtocolBase protocol, UpdateItem item)
        {
            string configPath = string.Empty;
            // Overload for callers that do not need the cab path; the out value is discarded.
            return CreateFilter(protocol, item, out configPath);
        }

        public FilterInterface CreateFilter(ProtocolBase protocol, UpdateItem item, out string path)
        {
            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Entering CoreCommon.CreateFilter()", UpdateServerResult.OK);
            #endregion

            // 임시 다운로드 경로 준비
            string tempPath = SolneNo.Update.UpdateControl.Util.Path.GetDownloadTempPath();
            SolneNo.Update.UpdateControl.Util.Path.AddBackslash(ref tempPath);
            tempPath += item.GetProduct();

            path = tempPath;
            SolneNo.Update.UpdateControl.Util.Path.AddBackslash(ref path);
            // For a product named abc, the folder is <temp>\abc and the local cab is
            // <temp>\abc\abc.cab, while the server file name is just abc.cab.
            path += item.GetProduct() + FILEEXT_CAB;

            UpdateServerResult result = UpdateServerResult.Not_Set;
            // The product folder must exist before DownloadFile writes the cab into it.
            SolneNo.Update.UpdateControl.Util.Path.MakeDirectory(tempPath);

            // The protocol is pointed at this item's CDN and key before the download, replacing
            // whatever CDN and key it held before.
            protocol.SetCDN(item.GetCDN());
            protocol.SetKey(item.GetKey());

            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Process CoreCommon.CreateFilter() downloadfile " + item.GetProduct() + FILEEXT_CAB, UpdateServerResult.OK);
            #endregion
            result = protocol.DownloadFile(item.GetProduct() + FILEEXT_CAB, path);

            // 다운로드 실패할 경우 NULL 리턴
            if (result != UpdateServerResult.OK)
            {
                #region 로그
                UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.CreateFilter() ", result);
                #endregion
                // The item's filter is not touched when the download fails.
                return null;
            }

            // The key is read back from the protocol after the download and used to register the
            // cab with XmlManager, which getAttribute then reads by the same path.
            string encKey = protocol.GetKey();

            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Process CoreCommon.CreateFilter() addXml " + path, UpdateServerResult.OK);
            #endregion
            XmlManager.addXml(path, encKey);


            FilterInterface filter = null;
            string version = XmlManager.getAttribute("Main/VersionInfo", "Version", path);

            // Only configuration version 100 produces a filter; any other number leaves filter
            // null.
            int ver = int.Parse(version);
            if (ver == 100)
            {
                //추가로 product의 이름도 추가
                filter = new ConfigFilterDelta(tempPath, path, item.GetProduct(), item.IsNewRelease());
            }

            // SetFilter is called even when filter is null, so a null filter is also passed to the
            // item.
            item.SetFilter(filter);

            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.CreateFilter()", UpdateServerResult.OK);
            #endregion

            return filter;
        }

        /// <summary>
        /// 모든 제품이 최신인지를 체크
        /// </summary>
        public UpdateServerResult IsLatestAll(ProtocolBase protocol, ArrayList installed, ref int delayTime, ref bool isLatestAll)
        {
            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Entering CoreCommon.IsLatestAll()", UpdateServerResult.OK);
            #endregion

            UpdateServerResult result = UpdateServerResult.Not_Set;
            // Starts true and can only be cleared, so it ends false if any checked product is out
            // of date.
            isLatestAll = true;
            bool latest = true;

            foreach (UpdateItem item in installed)
            {
                // Only items whose update version is exactly "10.0" are compared with the server;
                // other items are skipped and never clear isLatestAll.
                if (!(item.GetUpdateVersion() == "10.0"))
                {
                    continue;
                }

                // delayTime is passed by reference to every item's check, so it ends with whatever
                // the last server call left in it.
                result = IsLatestProduct(protocol, item, ref delayTime, ref latest);

                if (result != UpdateServerResult.OK && result != UpdateServerResult.OK_Delay)
                {
                    #region 로그
                    UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.IsLatestAll() result != ok, ok_delay", UpdateServerResult.OK);
                    #endregion
                    // The first hard error stops the loop and is returned; items after it are not
                    // checked.
                    return result;
                }

                // 모든 제품이 최신인 경우에만 TRUE
                // 최신 설치 목록을 만들기 위해서 이 값은 조건이 되면 안된다.
                if (latest == false)
                {
                    // The loop keeps going after an out-of-date product so that every remaining
                    // item's m_isLatest flag is still set.
                    isLatestAll = false;
                }
            }


            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.IsLatestAll()", UpdateServerResult.OK);
            #endregion


            // OK is returned even when isLatestAll is false; the caller reads the verdict from the
            // ref flag.
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Same loop as the overload above, but it also passes OldProductList through, so each
        /// out-of-date product is appended to it.
        /// </summary>
        public UpdateServerResult IsLatestAll(ProtocolBase protocol, ArrayList installed, ref int delayTime, ref bool isLatestAll, ref ArrayList OldProductList)
        {
            UpdateServerResult result = UpdateServerResult.Not_Set;
            isLatestAll = true;
            bool latest = true;

            foreach (UpdateItem item in installed)
            {
                if (!(item.GetUpdateVersion() == "10.0"))
                {
                    continue;
                }

                result = IsLatestProduct(protocol, item, ref delayTime, ref latest, ref OldProductList);

                if (result != UpdateServerResult.OK && result != UpdateServerResult.OK_Delay)
                {
                    return result;
                }

                // 모든 제품이 최신인 경우에만 TRUE
                // 최신 설치 목록을 만들기 위해서 이 값은 조건이 되면 안된다.
                if (latest == false)
                {
                    isLatestAll = false;
                }
            }

            return UpdateServerResult.OK;
        }


        /// <summary>
        /// 개벌 제품이 최신인지를 체크
        /// </summary>
        public static UpdateServerResult IsLatestProduct(ProtocolBase protocol, UpdateItem item, ref int delayTime, ref bool isLatest)
        {
            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Entering CoreCommon.IsLatestProduct()", UpdateServerResult.OK);
            #endregion

            UpdateServerResult result = UpdateServerResult.Not_Set;

            string installVersion = item.GetInstallVersion();

            // A value such as "prod;12;3" splits into the product name, the configuration version
            // and the delta version.
            string[] array = installVersion.Split(';');

            // With fewer than three parts, the product counts as latest and the server is not
            // asked, so the item's CDN path, key and m_isLatest are left untouched.
            if (array.Length < 3) // 세미콜론으로 나눴을 때 배열의 크기가 3이 아니면 안댐.
            {
                isLatest = true;
                return UpdateServerResult.OK;
            }


            string localProduct = installVersion.Split(';')[0];
            string localCfg = installVersion.Split(';')[1];
            string localDelta = installVersion.Split(';')[2];


            #region 로그
            UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, projectLocal == {1}, deltaLocal == {2}",
                                              item.GetProduct(), localCfg, localDelta), "");
            #endregion

            //신규로 설치해야 하는 경우 var = string.Empty

            string serverCfg = string.Empty;
            string serverDelta = string.Empty;
            string encKey = string.Empty;
            string cdnpath = string.Empty;

            // The server call fills the configuration version, delta version, encoding key and CDN
            // path for this product, and may update delayTime.
            result = protocol.GetServerProductUrl_Key_Version
            (
                protocol.GetRegServerPath(),
                item.GetProduct(),
                ref serverCfg,
                ref serverDelta,
                ref encKey,
                ref cdnpath,
                ref delayTime
            );

            #region 로그
            UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, cdnPath == {1}",
                                              item.GetProduct(), cdnpath), "");
            #endregion

            #region 로그
            UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, projectServer == {1}, deltaServer == {2}",
                                              item.GetProduct(), serverCfg, serverDelta), "");
            #endregion



            #region 로그
            UpdateLog.WriteLog(true, string.Format("DEBUG: in CoreCommon.IsLatestProduct(). retval of protocol.GetServerProductUrl_Key_Version() => {0}", result.ToString()), UpdateServerResult.OK);
            #endregion

            // The CDN path and key are stored on the item before the result is checked, so they
            // are written even when an error is returned below.
            item.SetCDNPath(cdnpath);
            item.SetEncodingKey(encKey);

            switch (result)
            {
                case UpdateServerResult.OK:
                case UpdateServerResult.OK_Delay:
                    {
                        break;
                    }

                // Only these three errors end the check. Any other non-OK result falls through and
                // is judged by the version strings, which stay empty unless the call filled them.
                case UpdateServerResult.Error_Process_Packet00:
                case UpdateServerResult.Error_Unknown_Update_Server:
                case UpdateServerResult.Error_Recevie_Packet:
                    {
                        return result;
                    }
                default:
                    {
                        break;
                    }
            }

            // 제품이 서버에 존재하지 않음, 최신임
            if (serverCfg == string.Empty || serverDelta == string.Empty)
            {
                #region 로그
                UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, product not exists in server", item.GetProduct(), serverCfg, serverDelta), "");
                #endregion
                item.m_isLatest = true;
                isLatest = true;
            }
            //구조체 클래스에 각각 버전을 넣어주고, 그 버전이 다른지 판단함
            else if (localCfg == serverCfg && localDelta == serverDelta)
            {
                #region 로그
                UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, product is latest", item.GetProduct(), serverCfg, serverDelta), "");
                #endregion
                item.m_isLatest = true;
                isLatest = true;
            }
            else
            {
                #region 로그
                UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, product is not latest", item.GetProduct(), serverCfg, serverDelta), "");
                #endregion
                // A difference in either version marks the item as needing an update; for example,
                // local 12;3 against server 12;4.
                item.m_isLatest = false;
                isLatest = false;
            }

            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.IsLatestProduct()", UpdateServerResult.OK);
            #endregion

            // Returns OK in all three outcomes; the verdict is carried by isLatest and by the
            // item's m_isLatest.
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Same check as the overload above, except that an out-of-date product is also appended to
        /// OldProductList.
        /// </summary>
        public static UpdateServerResult IsLatestProduct(ProtocolBase protocol, UpdateItem item, ref int delayTime, ref bool isLatest, ref ArrayList OldProductList)
        {
            UpdateServerResult result = UpdateServerResult.Not_Set;

            string installVersion = item.GetInstallVersion();

            string[] array = installVersion.Split(';');

            if (array.Length < 3) // 세미콜론으로 나눴을 때 배열의 크기가 3이 아니면 안댐.
            {
                isLatest = true;
                return UpdateServerResult.OK;
            }


            string localProduct = installVersion.Split(';')[0];
            string localCfg = installVersion.Split(';')[1];
            string localDelta = installVersion.Split(';')[2];


            #region 로그
            UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, projectLocal == {1}, deltaLocal == {2}",
                                              item.GetProduct(), localCfg, localDelta), "");
            #endregion

            //신규로 설치해야 하는 경우 var = string.Empty

            string serverCfg = string.Empty;
            string serverDelta = string.Empty;
            string encKey = string.Empty;
            string cdnpath = string.Empty;

            result = protocol.GetServerProductUrl_Key_Version
            (
                protocol.GetRegServerPath(),
                item.GetProduct(),
                ref serverCfg,
                ref serverDelta,
                ref encKey,
                ref cdnpath,
                ref delayTime
            );

            #region 로그
            UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, cdnPath == {1}",
                                              item.GetProduct(), cdnpath), "");
            #endregion

            #region 로그
            UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, projectServer == {1}, deltaServer == {2}",
                                              item.GetProduct(), serverCfg, serverDelta), "");
            #endregion



            #region 로그
            UpdateLog.WriteLog(true, string.Format("DEBUG: in CoreCommon.IsLatestProduct(). retval of protocol.GetServerProductUrl_Key_Version() => {0}", result.ToString()), UpdateServerResult.OK);
            #endregion

            item.SetCDNPath(cdnpath);
            item.SetEncodingKey(encKey);

            switch (result)
            {
                case UpdateServerResult.OK:
                case UpdateServerResult.OK_Delay:
                    {
                        break;
                    }

                case UpdateServerResult.Error_Process_Packet00:
                case UpdateServerResult.Error_Unknown_Update_Server:
                case UpdateServerResult.Error_Recevie_Packet:
                    {
                        return result;
                    }
                default:
                    {
                        break;
                    }
            }

            // 제품이 서버에 존재하지 않음, 최신임
            if (serverCfg == string.Empty || serverDelta == string.Empty)
            {
                #region 로그
                UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, product not exists in server", item.GetProduct(), serverCfg, serverDelta), "");
                #endregion
                item.m_isLatest = true;
                isLatest = true;
            }
            //구조체 클래스에 각각 버전을 넣어주고, 그 버전이 다른지 판단함
            else if (localCfg == serverCfg && localDelta == serverDelta)
            {
                #region 로그
                UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, product is latest", item.GetProduct(), serverCfg, serverDelta), "");
                #endregion
                item.m_isLatest = true;
                isLatest = true;
            }
            else
            {
                #region 로그
                UpdateLog.WriteLog(string.Format("DEBUG: CoreCommon.IsLatestProduct(). product == {0}, product is not latest", item.GetProduct(), serverCfg, serverDelta), "");
                #endregion
                item.m_isLatest = false;
                isLatest = false;
                // Each entry is the local product name, the server configuration version, the
                // server delta version and the encoding key, joined by semicolons; for example,
                // "prod;12;4;key".
                OldProductList.Add(localProduct + ";" + serverCfg + ";" + serverDelta + ";" + encKey);
            }
            return UpdateServerResult.OK;
        }


        /// <summary>
        /// 최신 Cfg 파일 다운로드
        /// 중복 다운로드 방지
        /// </summary>
        protected UpdateServerResult GetDownloadMainConfig(ProtocolBase protocol, ref string path)
        {
            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Entering CoreCommon.GetDownloadMainConfig()", UpdateServerResult.OK);
            #endregion

            // m_configPath stays empty until a download succeeds, so later calls on this instance
            // return the stored path without contacting the server.
            if (m_configPath == string.Empty)
            {
                string cdn = string.Empty;
                string encKey = string.Empty;
                int delayTime = 0;

                // GetCDN is called with an empty first argument; both OK and OK_Delay count as
                // success.
                UpdateServerResult result = protocol.GetCDN("", ref cdn, ref encKey, ref delayTime);
                if ((result == UpdateServerResult.OK) || (result == UpdateServerResult.OK_Delay))
                {
                    protocol.SetCDN(cdn);
                    protocol.SetKey(encKey);
                }
                else
                {
                    // 메인 config 파일이 다운로드 했는지 확인을 안하기들, UpdatePage의 GetCDN에서 메인 config download을 시도한다.
                    #region 로그
                    UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.GetDownloadMainConfig() getcdn failed", UpdateServerResult.OK);
                    #endregion
                    // The GetCDN result is returned unchanged, so the caller sees that error
                    // itself.
                    return result;
                }

                // Temp Path 획득
                string pathCollector = SolneNo.Update.UpdateControl.Util.Path.GetDownloadTempPath();

                // 다운로드 디렉토리가 없을 경우 폴더 생성
                SolneNo.Update.UpdateControl.Util.Path.MakeDirectory(pathCollector);

                SolneNo.Update.UpdateControl.Util.Path.AddBackslash(ref pathCollector);
                string localPath = pathCollector + DOWNLOAD_LISTCAB_FILENAME;
                // Makes up to three attempts, but only a network connection failure triggers
                // another try. For example, a connection failure followed by OK stops after the
                // second attempt, and any other error stops at once.
                for (int i = 0; i < 3; i++)
                {
                    result = protocol.DownloadFile(DOWNLOAD_LISTCAB_FILENAME, localPath);
                    if (result != UpdateServerResult.Error_Cannot_Connect_Network)
                        break;
                }

                //메인파일 다운로드를 실패하면 종료
                if (result != UpdateServerResult.OK)
                {
                    #region 로그
                    UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.GetDownloadMainConfig() download failed", UpdateServerResult.OK);
                    #endregion
                    // Any failure left after the attempts, including three connection failures, is
                    // reported as this single code. m_configPath stays empty, so the next call
                    // starts again from GetCDN.
                    return UpdateServerResult.Error_Cannot_Download_MainFile;
                }

                #region 로그
                UpdateLog.WriteLog(true, "DEBUG: Process CoreCommon.GetDownloadMainConfig() download success", UpdateServerResult.OK);
                #endregion

                // The path is cached before the file is registered with XmlManager, using the key
                // read back from the protocol.
                m_configPath = localPath;
                encKey = protocol.GetKey();
                #region 로그
                UpdateLog.WriteLog(true, "DEBUG: Process CoreCommon.GetDownloadMainConfig() addxml", UpdateServerResult.OK);
                #endregion
                XmlManager.addXml(localPath, encKey);

                #region 로그
                UpdateLog.WriteLog(true, "DEBUG: in CoreCommon.GetDownloadMainConfig(). updateXmlPath : " + localPath, UpdateServerResult.OK);
                #endregion
            }

            // path is written only on success; the error returns above leave the caller's value as
            // it was.
            path = m_configPath;

            #region 로그
            UpdateLog.WriteLog(true, "DEBUG: Leaving CoreCommon.GetDownloadMainConfig()", UpdateServerResult.OK);
            #endregion

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// This is an instance field, not static, so each CoreCommon downloads the main list on its
        /// own first successful call.
        /// </summary>
        string m_configPath = string.Empty;
    }
}
