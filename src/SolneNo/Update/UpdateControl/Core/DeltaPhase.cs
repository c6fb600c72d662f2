/*
 * Downloads the per-product update configuration and payload files for one update phase, applies
 * them to an install directory, and later deletes the paths that the configuration lists. Download
 * reads each product's configuration from a local cab that is queried as XML, fetches every listed
 * item, checks the item's Authenticode signature and signer subject, and records the results in
 * m_productInfo. Apply first looks for self-update items, which start an external updater and end
 * the run. Otherwise it applies each item by its mode (delta patch, move, cabinet extract or font
 * install), checks the item against an optional size-and-MD5 list, then writes registry entries
 * and runs the listed programs. The patch, move, extract and registry steps register each target
 * with the Rollback object before writing it. SetDirectory and Download must run before the count
 * methods, Apply and Finalize, because they set the paths, the protocol and the product list that
 * those methods read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using CabLib;
using SolneNo.Update.UpdateControl;
using SolneNo.Update.UpdateControl.Filter;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Util;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Path = SolneNo.Update.UpdateControl.Util.Path;

namespace SolneNo.Update.UpdateControl.Core
{
    class DeltaPhase
    {
        /// <summary>
        /// Name of the folder inside an extracted delta cab that holds the patch data passed to
        /// Delta.Patch.
        /// </summary>
        private static readonly string DELTA_FolderName = "Delta";
        /// <summary>
        /// Name of the list file inside an extracted delta cab that Delta.Patch reads alongside the
        /// Delta folder.
        /// </summary>
        private static readonly string DELTA_ListFileName = "Delta.lst";

        private string m_rollbackDirectory;
        private string m_installTempDirectory;
        private string m_installedDirectory;
        private string m_rollbackFile;
        private string m_package;
        /// <summary>
        /// Holds downloadPath with the trailing package name removed. ApplyDelta and ExecuteFile
        /// build their fallback download targets under it, as
        /// &lt;this&gt;&lt;package&gt;\BuildFile\...
        /// </summary>
        private string m_TempDirecotry;   // 프로그램 업데이트시 bulidfile 을 받는 temp경로

        /// <summary>
        /// Set by Apply and used by every apply step and extract callback to record targets. Some
        /// steps call it without a null check, so Apply must set it before any of them run.
        /// </summary>
        private Rollback m_rollback;
        /// <summary>
        /// Kept from the last Download call so that ApplyDelta and ExecuteFile can fetch
        /// replacement files later. Apply therefore depends on an earlier Download that reached the
        /// item loop.
        /// </summary>
        private ProtocolBase m_Protocol;

        public static bool m_isDeltaError = false;  // 델타 에러시 FTP에서 대체 다운로드하여 델타 카빙 수행
        /// <summary>
        /// Static and shared by every DeltaPhase instance. ApplyDelta clears it before each patch
        /// and walks it afterwards when m_isDeltaError is set.
        /// </summary>
        public static ArrayList m_DeltaErrorList = new ArrayList();
        /// <summary>
        /// Chooses which ErrCode text Download writes to the registry when an item ends with
        /// NO_Complete.
        /// </summary>
        public static bool m_ReadByteException = false;  // 부분 업데이트 처리시, 읽는 바이트가 차이나면.. true로.

        /// <summary>
        /// Subject-name fragment that the signer certificate must contain. IsVerifyDigitalSignature
        /// checks it together with SIGNATURE_CN.
        /// </summary>
        private readonly string SIGNATURE_O = "O=\"DRAMEZA. INC,\"";
        private readonly string SIGNATURE_CN = "CN=\"DRAMEZA. INC,\"";

        /// <summary>
        /// One ProductInfoItem for each product whose configuration cab was found and downloaded.
        /// Download appends to it, and the count methods, Apply and Finalize walk it in insertion
        /// order.
        /// </summary>
        private ArrayList m_productInfo = new ArrayList();
        /// <summary>
        /// Full path of the cabinet entry most recently reported to extract_evBeforeCopyFile. It is
        /// only used to name the failing file in extraction error logs.
        /// </summary>
        private string m_extractCabinetFileInfo = string.Empty;

        /// <summary>
        /// Field separator in the lines of a verify file, which have the form relative
        /// path::length::MD5.
        /// </summary>
        private static readonly string SEPARATEMARK = "::";

        /// <summary>
        /// Apply mode of a download item. It comes from the item's Mode attribute, and an unknown
        /// or missing value becomes Cabinet.
        /// </summary>
        private enum Mode { Delta, Copy, Cabinet, Special_SelfUpdate, Special_FontInstall };

        /// <summary>
        /// One payload file listed under Main/DownLoad in a product's configuration, with its
        /// remote name, local download path, optional verify-list file, mode and extract flag.
        /// </summary>
        private class DownloadItem
        {
            public string Filename { get; set; }
            public string DownloadPath { get; protected set; }
            public bool IsDownloadOK { get; set; }
            public bool IsProgress { get; set; }
            public bool Extract { get; set; }
            public Mode Mode { get; protected set; }
            public string VerifyFilename { get; protected set; }
            public string VerifyDownloadPath { get; protected set; }

            /// <summary>
            /// Filename is the remote name with the product prefix, for example product P and Name
            /// bin\a.dll give P\bin\a.dll. DownloadPath puts that under downloadPath, and the
            /// optional Verify attribute yields a second remote/local pair built the same way.
            /// </summary>
            public DownloadItem(string productName, XmlNode node, string downloadPath, string path)
            {
                this.IsDownloadOK = false;
                this.IsProgress = false;

                this.Filename = productName + "\\";
                this.Filename += XmlManager.getAttribute(node, "Name");
                this.DownloadPath = Path.AddBackslash(downloadPath) + this.Filename;

                string attr = XmlManager.getAttribute(node, "Verify");
                if (attr != string.Empty)
                {
                    this.VerifyFilename = productName + "\\" + attr;
                    this.VerifyDownloadPath = Path.AddBackslash(downloadPath) + this.VerifyFilename;

                }
                else
                {
                    this.VerifyFilename = string.Empty;
                    this.VerifyDownloadPath = string.Empty;
                }

                attr = XmlManager.getAttribute(node, "Mode");
                this.Mode = GetMode(attr);

                attr = XmlManager.getAttribute(node, "Extract");
                this.Extract = IsExtract(attr);
            }

            /// <summary>
            /// Matches the attribute text against the enum names, case-sensitively. An empty or
            /// unrecognised value falls through to Cabinet.
            /// </summary>
            private Mode GetMode(string mode)
            {
                if (mode == Mode.Delta.ToString())
                {
                    return DeltaPhase.Mode.Delta;
                }
                else if (mode == Mode.Copy.ToString())
                {
                    return DeltaPhase.Mode.Copy;
                }
                else if (mode == Mode.Cabinet.ToString())
                {
                    return DeltaPhase.Mode.Cabinet;
                }
                else if (mode == Mode.Special_SelfUpdate.ToString())
                {
                    return DeltaPhase.Mode.Special_SelfUpdate;
                }
                else if (mode == Mode.Special_FontInstall.ToString())
                {
                    return DeltaPhase.Mode.Special_FontInstall;
                }

                return DeltaPhase.Mode.Cabinet;
            }

            /// <summary>
            /// Only the exact text True enables extraction. "true", an empty value or any other
            /// text gives false.
            /// </summary>
            private bool IsExtract(string extract)
            {
                if (extract != "True")
                {
                    return false;
                }

                return true;
            }

        }

        /// <summary>
        /// Per-product state gathered by Download. Path is the local configuration cab that is
        /// later queried for Main/Registry, Main/Execute and Main/Delete nodes.
        /// </summary>
        private class ProductInfoItem
        {
            public int RleaseDelta;
            public ArrayList DownloadItemList = new ArrayList();
            public string Path = string.Empty;
            public string ReleaseProejct = string.Empty;
            public string ProductName = string.Empty;

            public ProductInfoItem()
            {

            }

        }

        public DeltaPhase()
        {
        }

        /// <summary>
        /// Derives all working paths from the download path. For example, downloadPath C:\Cache\Pkg
        /// and phase Ph give rollback folder C:\Cache\Pkg_Rollback, rollback record
        /// C:\Cache\Pkg_Rollback.rec and install temp C:\Cache\Pkg_InstallTemp\Ph.
        /// </summary>
        public void SetDirectory(string package, string phase, string downloadPath, string installedPath)
        {
            m_package = package;
            m_installedDirectory = installedPath;
            m_rollbackDirectory = downloadPath + "_Rollback";
            m_rollbackFile = m_rollbackDirectory + ".rec";
            m_installTempDirectory = downloadPath + "_InstallTemp\\" + phase;
            // Assumes downloadPath ends with the package name. For example, C:\Cache\Pkg with
            // package Pkg gives C:\Cache\, and a path shorter than the package name makes
            // Substring throw.
            m_TempDirecotry = downloadPath.Substring(0, downloadPath.Length - package.Length); // 프로그램 업데이트시 개별 빌드파일 다운받는 temp폴더 경로 (download directory)
        }

        /// <summary>
        /// Fetches the product's configuration cab, then each listed payload file and its verify
        /// list, and stops at the first failure. A product with a remove mark, or with no
        /// configuration cab on the server, returns OK without adding anything to m_productInfo.
        /// </summary>
        public UpdateServerResult Download(ProtocolBase protocol, string phase, string releaseProject, int releaseDelta, IPrdocutItemBase product, string downloadPath)
        {
            if (Interrupter.IsAbortedRun_WithEvent())
            {
                return UpdateServerResult.Error_UserAbort;
            }

            // Remote lookups below are relative to the phase sub-directory. The reset to an empty
            // sub-directory happens only after a full successful pass.
            protocol.SetSubDirectory(phase);            
            UpdateLog.WriteLogResumePoint(true, String.Format("Download directory {0}", phase), UpdateServerResult.OK);

            Path.AddBackslash(ref downloadPath);
            downloadPath += phase;
            if (product.IsRemoveMark())
            {
                UpdateLog.WriteLog(true, String.Format("Remove mark {0}", product.GetProductName()), UpdateServerResult.OK);
                return UpdateServerResult.OK;
            }

            UpdateServerResult result;
            string downloadFilename;

            ProductInfoItem productInfoItem = new ProductInfoItem();

            string filename = product.GetProductName() + ".cab";
            downloadFilename = downloadPath;
            downloadFilename = downloadFilename + "\\" + product.GetProductName() + ".cab";

            result = UpdateServerResult.OK;
            if (protocol.IsExist(filename))
            {
                // The configuration cab is downloaded again when IsProgressOK reports true or when
                // no local copy exists. Otherwise the existing local file is reused.
                if (UpdateLog.IsProgressOK() || !File.Exists(downloadFilename))
                {
                    result = protocol.DownloadFile(filename, downloadFilename);
                    if (result != UpdateServerResult.OK)
                    {
                        if (result == UpdateServerResult.NO_Complete)
                        {
                            UpdateLog.WriteLog(false, String.Format("Partial Download update file {0}", filename), result);
                        }
                        else
                        {
                            UpdateLog.WriteLog(false, String.Format("Fail Download update file {0}", filename), result);
                        }
                        return result;
                    }
                }

                // GUID 암호화
                // downloadFilename = /Cache/101016ja_iso/HOffice7/HOffice9.cab : 받은 Cab 파일 전체 경로
                // protocol.GetKey() : GUID 값
                string strKey = protocol.GetKey();
                // The protocol key and the local cab path go to XmlManager.addXml before any node
                // is read from this file with getNodes.
                XmlManager.addXml(downloadFilename, strKey);


                UpdateLog.WriteLogResumePoint(true, String.Format("Update config file {0}", filename), UpdateServerResult.OK);

                productInfoItem.Path = downloadFilename;
                productInfoItem.ProductName = product.GetProductName();
                productInfoItem.ReleaseProejct = releaseProject;
                productInfoItem.RleaseDelta = releaseDelta;
            }
            else
            {
                UpdateLog.WriteLog(false, String.Format("Update config file {0}", filename), result);
                return UpdateServerResult.OK;
            }            
            
            // Each Main/DownLoad node describes one payload file. They are processed in document
            // order, and any failure returns at once, leaving this product out of m_productInfo.
            XmlNodeList list = XmlManager.getNodes("Main/DownLoad", downloadFilename);
            foreach (XmlNode node in list)
            {
                if (Interrupter.IsAbortedRun_WithEvent())
                {
                    return UpdateServerResult.Error_UserAbort;
                }

                DownloadItem downloadItem = new DownloadItem(product.GetProductName(), node, downloadPath, downloadFilename);

                downloadItem.IsProgress = true;

                // Stored here so that the fallback downloads in ApplyDelta and ExecuteFile can
                // reuse the same protocol.
                m_Protocol = protocol;
                result = protocol.DownloadFile(downloadItem.Filename, downloadItem.DownloadPath);
                downloadItem.IsDownloadOK = (result != UpdateServerResult.OK) ? false : true;
                downloadItem.IsProgress = false;

                if (result != UpdateServerResult.OK)
                {
                    if (result == UpdateServerResult.NO_Complete)
                    {
                        UpdateLog.WriteLog(false, String.Format("Partial Download update file {0}", downloadItem.Filename), result);                        

                        //레지스트리에서 부분 업데이트라는 이유로 설정값 가져오기..
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\TalretecUpdate");
                        if (key != null)
                        {
                            if (!m_ReadByteException)
                            {
                                // m_ReadByteException selects which of the two ErrCode texts is
                                // stored for an incomplete download.
                                Registry.SetValue(key.ToString(), "ErrCode", "Error_Partial_Download_No_Complete", RegistryValueKind.String);
                            }
                            else
                            {
                                Registry.SetValue(key.ToString(), "ErrCode", "Error_ReadByteException", RegistryValueKind.String);
                            }
                            key.Close();
                        }
                    }
                    else
                    {
                        UpdateLog.WriteLog(false, String.Format("Fail Download update file {0}", downloadItem.Filename), result);
                    }
                    return result;
                }
                else
                {
                    // 다운로드한 파일의 인증서 확인
                    if (IsVerifyDigitalSignature(downloadItem) == false)
                    {
                        RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\TalretecUpdate");
                        if (key1 != null)
                        {
                            //레지스트리에서 인증서가 유효하지 않다는 이유로 설정값 가져오기..
                            Registry.SetValue(key1.ToString(), "ErrCode", "Error_Invalid_Digital_Signature", RegistryValueKind.String);
                            key1.Close();
                        }
                        return UpdateServerResult.Error_Invalid_Digital_Signature;   // 인증서가 유효하지 않을 경우..
                    }
                }

                // The verify list is optional and is fetched only after the payload has passed the
                // signature check. Apply later reads it through IsVerifyApplyedFile.
                if (downloadItem.VerifyFilename != string.Empty && downloadItem.VerifyDownloadPath != string.Empty)
                {
                    result = protocol.DownloadFile(downloadItem.VerifyFilename, downloadItem.VerifyDownloadPath);
                    if (result != UpdateServerResult.OK)
                    {
                        if (result == UpdateServerResult.NO_Complete)
                        {
                            UpdateLog.WriteLog(false, String.Format("Partial Download update file {0}", downloadItem.VerifyFilename), result);
                        }
                        else
                        {
                            UpdateLog.WriteLog(false, String.Format("Fail Download update file {0}", downloadItem.VerifyFilename), result);
                        }
                        return result;
                    }
                }

                UpdateLog.WriteLogResumePoint(downloadItem.IsDownloadOK, String.Format("Download update file {0}", downloadItem.Filename), result);
                EventManager.RaiseNotifyProgress();

                // Copy items drop the product prefix so that ApplyCopy places the file directly
                // under the install directory. For example, P\bin\a.dll becomes bin\a.dll.
                if (downloadItem.Mode == Mode.Copy)
                {
                    downloadItem.Filename = XmlManager.getAttribute(node, "Name");
                }

                productInfoItem.DownloadItemList.Add(downloadItem);
            }

            m_productInfo.Add(productInfoItem);

            protocol.SetSubDirectory("");
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Counts every downloaded payload item across all products, for progress totals.
        /// </summary>
        public int GetDownloadCount()
        {
            int count = 0;
            foreach (ProductInfoItem item in m_productInfo)
            {
                count += item.DownloadItemList.Count;
            }
            return count;
        }

        /// <summary>
        /// Progress estimate for Apply: for each item, the cabinet header's file count minus one,
        /// plus two for each product to cover the registry and execute steps. For example, one
        /// product with cabs of 5 and 3 files gives 4 + 2 + 2 = 8.
        /// </summary>
        public int GetApplyCount()
        {
            int count = 0;

            foreach (ProductInfoItem item in m_productInfo)
            {
                foreach (DownloadItem each in item.DownloadItemList)
                {
                    Extract exe = new Extract();
                    Extract.kHeaderInfo hdr = new Extract.kHeaderInfo();

                    // The return value is ignored, so a non-cabinet item contributes whatever
                    // u16_Files the header struct holds after the call.
                    exe.IsFileCabinet(each.DownloadPath, out hdr);

                    count += hdr.u16_Files - 1;
                }

                count += 2;
            }

            return count;
        }

        /// <summary>
        /// Finalize 수 반환.
        /// </summary>
        /// <returns></returns>
        public int GetFinalizeCount()
        {
            //  현재는 1을 고정 리턴하는걸로 한다..
            return 1;
        }

        public string GetPackage()
        {
            return m_package;
        }

        /// <summary>
        /// Returns early with SpecialApply's result when it is OK or OK_Terminate. Any other
        /// result, such as Not_Set when no self-update item exists, falls through to the normal
        /// apply loop.
        /// </summary>
        public UpdateServerResult Apply(bool newPackage, Rollback rollback)
        {
            UpdateServerResult result = UpdateServerResult.OK;
            result = SpecialApply();
            switch (result)
            {
                case UpdateServerResult.OK:
                    return result;
                case UpdateServerResult.OK_Terminate:
                    return result;
                default:
                    result = UpdateServerResult.OK;
                    break;
            }

            m_rollback = rollback;
            // A new package with no known install directory is applied into the install temp
            // directory instead.
            if ((newPackage == true) && (m_installedDirectory == null))
            {
                m_installedDirectory = m_installTempDirectory;
            }

            UpdateLog.WriteLog(this.m_package, "Begin apply file");
            foreach (ProductInfoItem proiteminfo in m_productInfo)
            {
                foreach (DownloadItem item in proiteminfo.DownloadItemList)
                {
                    if (Interrupter.IsAbortedRun_WithEvent())
                    {
                        return UpdateServerResult.Error_UserAbort;
                    }

                    result = UpdateServerResult.OK;
                    // When IsProgressOK is false, the item is not applied and result stays OK, so
                    // only its resume point is written.
                    if (UpdateLog.IsProgressOK())
                    {
                        switch (item.Mode)
                        {
                            case Mode.Delta:
                                // Delta, Cabinet and font items with Extract not set are skipped
                                // entirely, without a resume point. Copy items are always applied.
                                // Special_SelfUpdate matches no case here and goes straight to
                                // verification.
                                if (item.Extract == false)
                                    continue;//정규
                                result = ApplyDelta(item);                                
                                break;
                            case Mode.Copy:
                                result = ApplyCopy(item);
                                break;
                            case Mode.Cabinet:
                                if (item.Extract == false)
                                    continue;//정규
                                result = ApplyCabinet(item);
                                break;
                            case Mode.Special_FontInstall:
                                if (item.Extract == false)
                                    continue;//정규
                                result = ApplyFont(item);
                                break;
                        }

                        if (result == UpdateServerResult.OK)
                        {
                            // Verification runs only after a successful apply. A missing or
                            // mismatching file in the item's verify list fails the whole Apply
                            // with Not_Set.
                            result = IsVerifyApplyedFile(item);
                        } 
                    }

                    if (result != UpdateServerResult.OK)
                    {
                        UpdateLog.WriteLog(false, string.Format("{0}_Path:{1}", item.Mode, item.Filename), result);
                        return result;
                    }

                    UpdateLog.WriteLogResumePoint(true, string.Format("{0}_Path:{1}", item.Mode, item.Filename), result);
                }

                // The file, registry and execute steps are logged and run once per product, after
                // all of that product's items.
                UpdateLog.WriteLog(this.m_package, "End apply file");

                UpdateLog.WriteLog(this.m_package, "Begin apply registry");
                ApplyRegistry(proiteminfo);
                UpdateLog.WriteLog(this.m_package, "End apply registry");
                EventManager.RaiseNotifyProgress();

                UpdateLog.WriteLog(this.m_package, "Begin execute file");
                result = ExecuteFile(proiteminfo);
                UpdateLog.WriteLog(this.m_package, "End execute file");
                if (result != UpdateServerResult.OK)
                {
                    return result;
                }

                EventManager.RaiseNotifyProgress();

                // The product name is stored in UpdatePage.CheckImageVisible only after that
                // product's execute step succeeds.
                UpdatePage.CheckImageVisible = proiteminfo.ProductName;
            }

            return result;
        }

        /// <summary>
        /// Deletes the files or directory trees listed as Main/Delete nodes in each product's
        /// configuration. Each path is first mapped through XmlPathToLocalPath, and paths that do
        /// not exist are ignored.
        /// </summary>
        public void Finalize()
        {
            foreach (ProductInfoItem item in m_productInfo)
            {
                XmlNodeList lists = XmlManager.getNodes("Main/Delete", item.Path);
                foreach (XmlNode node in lists)
                {
                    string deleteFilepath = XmlManager.getAttribute(node, "Path");
                    deleteFilepath = XmlPathToLocalPath(deleteFilepath);

                    if (File.Exists(deleteFilepath))
                    {
                        // Read-only attributes are cleared first so that the delete does not fail
                        // on them. Directories are cleared and deleted recursively.
                        Path.UncheckReadonly(deleteFilepath);
                        File.Delete(deleteFilepath);
                    }
                    else if (Directory.Exists(deleteFilepath))
                    {
                        Path.UncheckReadonly(deleteFilepath, true);
                        Directory.Delete(deleteFilepath, true);
                    }
                }

                UpdateLog.WriteLog(this.m_package, item.Path);
            }
            
            EventManager.RaiseNotifyProgress();
        }


        #region DigitalSignature
        /// <summary>
        /// Action identifier for the generic Authenticode verification policy used with
        /// WinVerifyTrust.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Unicode layout that WinVerifyTrust expects for a file subject. Only cbStruct and the
        /// path are set here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;             // WTD_UI_NONE = 2
            public uint fdwRevocationChecks;    // WTD_REVOKE_NONE = 0
            public uint dwUnionChoice;          // WTD_CHOICE_FILE = 1
            public IntPtr pFile;
            public uint dwStateAction;          // WTD_STATEACTION_IGNORE = 0
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// 파일의 서명(Authenticode)이 유효하고 신뢰할 수 있는 인증서 체인으로 이어지는지 확인
        /// </summary>
        private static bool IsTrustedSignature(string filepath)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
            fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fileInfo.pcwszFilePath = filepath;

            // The file-info struct is copied to unmanaged memory because WINTRUST_DATA refers to
            // it only through the pFile pointer.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // marshalled string.
                Marshal.StructureToPtr(fileInfo, pFile, false);

                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                // Values used: no UI (2), no revocation checks (0), file subject (1) and no state
                // kept between calls (0), so no cleanup call to WinVerifyTrust is needed.
                data.dwUIChoice = 2;
                data.fdwRevocationChecks = 0;
                data.dwUnionChoice = 1;
                data.pFile = pFile;
                data.dwStateAction = 0;

                // WinVerifyTrust returns 0 only when the signature verifies and chains to a
                // trusted root. Any non-zero status counts as untrusted.
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string made by
                // StructureToPtr, and FreeHGlobal then frees the block itself. Both run even if
                // the call throws.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// 다운로드 디지털 인증서 확인
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool IsVerifyDigitalSignature(DownloadItem item)
        {
            try
            {
                // 서명과 인증서 체인이 유효해야 서명자 이름을 본다.
                if (!IsTrustedSignature(item.DownloadPath))
                    return false;

                // When given a signed file, the X509Certificate2 constructor loads the signer's
                // certificate, whose subject is then searched for both required fragments.
                X509Certificate2 cert = new X509Certificate2(item.DownloadPath);

                int nSignature_O = cert.SubjectName.Name.IndexOf(SIGNATURE_O);
                if (nSignature_O < 0)
                    return false;

                if (cert.SubjectName.Name.Length <= nSignature_O)
                    return false;

                int nSignature_CN = cert.SubjectName.Name.IndexOf(SIGNATURE_CN);
                if (0 > nSignature_CN || nSignature_CN >= cert.SubjectName.Name.Length)
                    return false;

                return true;
            }
            catch
            {
                // Any failure, such as an unsigned file that cannot yield a certificate, is
                // treated as an invalid signature.
                return false;
            }
        }
        #endregion DigitalSignature

        #region IsExecuteFile
        /// <summary>
        /// Checks every line of the item's downloaded verify list against the installed files. An
        /// item with no verify file passes, and a null item, a missing list file or any failing
        /// line gives Not_Set.
        /// </summary>
        private UpdateServerResult IsVerifyApplyedFile(DownloadItem item)
        {
            if (item == null)
            {
                return UpdateServerResult.Not_Set;
            }

            if (item.VerifyDownloadPath == string.Empty)
            {
                return UpdateServerResult.OK;
            }

            if (!File.Exists(item.VerifyDownloadPath))
            {
                //file not found
                return UpdateServerResult.Not_Set;
            }

            // The list is read with the system's default ANSI code page, one entry per line, until
            // Peek reports the end of the stream.
            StreamReader sw = new StreamReader(item.VerifyDownloadPath, Encoding.Default);
            sw.BaseStream.Seek(0, SeekOrigin.Begin);

            while (sw.Peek() > -1)
            {
                string fileUrl = sw.ReadLine();
                if (IsVerifyApplyedOK(fileUrl) == false)
                {
                    sw.Close();
                    return UpdateServerResult.Not_Set;
                }
            }

            sw.Close();
            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Parses one line of the form relative::length::md5. For example, bin\a.dll::1024::9F...
        /// checks that &lt;install&gt;\bin\a.dll exists, is 1024 bytes long and has that MD5,
        /// compared without regard to case.
        /// </summary>
        private bool IsVerifyApplyedOK(string readLine)
        {
            int fileBeginIndex, fileEndIndex;
            string file = string.Empty;

            fileBeginIndex = 0;
            fileEndIndex = readLine.IndexOf(SEPARATEMARK);
            // A line with no separator, or one that starts with it, fails. An empty line also
            // fails, because IndexOf returns -1.
            if (fileBeginIndex < fileEndIndex)
            {
                file = Path.AddBackslash(this.m_installedDirectory) + readLine.Substring(fileBeginIndex, fileEndIndex);
            }
            else
            {
                return false;
            }

            long len = 0;
            fileBeginIndex = fileEndIndex + SEPARATEMARK.Length;
            fileEndIndex = readLine.IndexOf(SEPARATEMARK, fileBeginIndex);
            if (fileBeginIndex < fileEndIndex)
            {
                // A non-numeric length field throws here instead of returning false.
                len = int.Parse(readLine.Substring(fileBeginIndex, fileEndIndex - fileBeginIndex));
            }
            else
            {
                return false;
            }

            FileInfo fi = new FileInfo(file);
            if (!fi.Exists || fi.Length != len)
            {
                return false;
            }

            string md5Org = string.Empty;
            string md5Cal = string.Empty;

            fileBeginIndex = fileEndIndex + SEPARATEMARK.Length;
            // A line that ends right after the second separator leaves both hashes empty, and the
            // check below then fails.
            if (fileBeginIndex < readLine.Length)
            {
                md5Org = readLine.Substring(fileBeginIndex);
                md5Cal = FileMD5Hash(file);
            }

            if (md5Org.ToUpper() == md5Cal.ToUpper() && md5Org != string.Empty)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the file's MD5 as 32 uppercase hexadecimal characters. The bytes are formatted
        /// as lowercase pairs and the whole string is uppercased at the end.
        /// </summary>
        public string FileMD5Hash(string filepath)
        {
            FileStream file = new FileStream(filepath, FileMode.Open, FileAccess.Read);
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(file);
            file.Close();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
            {
                sb.Append(retVal[i].ToString("x2"));
            }

            return sb.ToString().ToUpper();
        }

        #endregion IsExecuteFile

        /// <summary>
        /// Extracts a delta cab next to itself, then patches the install directory from its Delta
        /// folder and list file. A downloaded file that is not a cabinet is applied as a plain move
        /// through ApplyCopy.
        /// </summary>
        private UpdateServerResult ApplyDelta(DownloadItem item)
        {
            UpdateLog.WriteLog(this.m_package, "Apply delta : " + item.DownloadPath);
            FileInfo fileinfo = new FileInfo(item.DownloadPath);
            string folderpath;
            string applyfolderpath;

            // The extraction folder is the download file's name without its extension, in the same
            // directory. For example, ...\P\Upd.cab extracts into ...\P\Upd.
            applyfolderpath = fileinfo.Name.Substring(0, fileinfo.Name.Length - fileinfo.Extension.Length);

            folderpath = fileinfo.Directory.FullName;
            Path.AddBackslash(ref folderpath);
            folderpath += applyfolderpath;

            Directory.CreateDirectory(folderpath);

            // 20160623 : BUILDSERVER-4584 추가 - Extract 가 정상적으로 수행되는지 파악하기 위하여 FileCabinet의 Header정보 가져오기
            CabLib.Extract exe = new CabLib.Extract();
            CabLib.Extract.kHeaderInfo hdr = new Extract.kHeaderInfo();

            // 20160623 : BUILDSERVER-4584 수정 - IsFileCabinet을 통해서 Delta.cab 파일인지 확인합니다. Cabinet 파일이 아니면 복사로 적용합니다.
            if (exe.IsFileCabinet(item.DownloadPath, out hdr))
            {
                try
                {
                    // 다운로드 받은 Delta.cab 파일을 Extract 수행
                    exe.ExtractFile(item.DownloadPath, folderpath); 
                }
                catch (Exception e)
                {
                    UpdateLog.WriteLog(this.m_package, "Error. Cannot extract cabinet file. (" + e.Message + ")");
                    return UpdateServerResult.Error_Cannot_Extract_Cabinet;
                }
            }
            else
            {
                return ApplyCopy(item);
            }

            string deltaDirectory = Path.AddBackslash(folderpath) + DELTA_FolderName; //Delta 파일 Path
            string deltaListFile = Path.AddBackslash(folderpath) + DELTA_ListFileName; //Delta.lst 파일 Path

            Delta delta = new Delta();

            UpdateServerResult result = UpdateServerResult.FALSE;

            //CreateDelta
            string folderPathOfTXT = string.Empty;
            string deltaVersion = string.Empty;

            // 폴더 이름 만들기 작업 (txt로 만들어진 폴더명을 delta(cab)폴더명으로 사용한다.)
            folderPathOfTXT = item.Filename.Substring(0, item.Filename.Length - fileinfo.Extension.Length);

            // txt 파일이름 길이 + "release"(7)
            int nDeltaVersionPos;
            // folderpath ends with the backslash-separated phase name followed by folderPathOfTXT.
            // Stepping back that length plus seven places the start six characters before that
            // backslash, so deltaVersion is the last six characters of the phase directory name.
            // For example, phase Ph_ABCDEF gives ABCDEF.
            nDeltaVersionPos = folderPathOfTXT.Length + 7;

            deltaVersion = folderpath.Substring(folderpath.Length - nDeltaVersionPos, 6);
                        
            // The static error list is emptied before each patch so that only this item's failures
            // are retried below.
            if (m_DeltaErrorList != null)
                m_DeltaErrorList.Clear();

            // These handlers register each target with the rollback before it is patched. They are
            // added to a fresh Delta instance for each call.
            delta.BeginPatchFile += delta_BeginPatchFile;
            delta.AfterPatchFile += delta_AfterPatchFile;
            result = delta.Patch(m_installedDirectory, deltaDirectory, deltaListFile); // Delta 카빙 수행

            // Every file in the error list is downloaded again as a full copy from the matching
            // BuildFile folder on the server and copied over the installed file. A failed download
            // or copy turns the result into Error_Cannot_Apply_Delta.
            if (m_isDeltaError == true)
            {
                foreach (string file in m_DeltaErrorList)
                {
                    UpdateServerResult deltaresult = UpdateServerResult.FALSE;
                    string originpath = m_TempDirecotry + m_package + "\\BuildFile\\" + deltaVersion  + file;
                    string deltaVersionpath = "\\" + deltaVersion + file;

                    // The last character of the install directory is dropped, so list entries are
                    // expected to begin with a separator. For example, C:\App\ with \bin\a.dll
                    // gives C:\App\bin\a.dll.
                    string savepath = m_installedDirectory.Substring(0, m_installedDirectory.Length - 1) + file;

                    deltaresult = m_Protocol.DeltaError_DownloadFile(deltaVersionpath, originpath); // Path, downloadPath
                    if (deltaresult == UpdateServerResult.OK)
                    {
                        try
                        {
                            File.Copy(originpath, savepath, true);
                            UpdateLog.WriteLog(this.m_package, "DeltaErrorFile Replace Success : " + savepath);
                        }
                        catch (Exception e)
                        {
                            UpdateLog.WriteLog(this.m_package, string.Format("DeltaErrorFile Replace Error. {0} / {1}", savepath, e.Message));
                            result = UpdateServerResult.Error_Cannot_Apply_Delta;
                        }
                    }
                    else
                    {
                        result = UpdateServerResult.Error_Cannot_Apply_Delta;
                    }
                }

            }

            m_rollback.ClearTmpRec();

            // Success here is UpdateServerResult.TRUE from Delta.Patch, not OK. Any other value,
            // including errors from the fallback step, is returned as is.
            if (result != UpdateServerResult.TRUE)
            {
                return result;
            }

            UpdateLog.WriteLog(this.m_package, "Apply delta End OK"); //Delta 카빙 End..

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Called before each file is patched. It returns false and sets abort when the user stops
        /// the run. Otherwise it records the file in the rollback under a mirrored path.
        /// </summary>
        private bool delta_BeginPatchFile(object sender, string file, string filePath, ref bool abort)
        {
            if (Interrupter.IsAbortedRun_WithEvent())
            {
                abort = true;
                return false;
            }

            //Delta.txt의 경로 리스트는 Install directory와 Install Directory보다 하위의 경로여야 한다. 
            string fullpath = Path.AddBackslash(filePath) + file;
            string rollbackpath;
            // Strips the install-directory prefix to mirror the file under the rollback folder.
            // For example, install C:\App and file C:\App\bin\a.dll give realpath \bin\a.dll and
            // rollback path <rollback>\bin\a.dll.
            string realpath = fullpath.Remove(0, m_installedDirectory.Length);
            // If the install directory ends with a backslash, realpath has no leading separator,
            // so the else branch adds one between the two parts.
            if (realpath[0] == '\\')
            {
                rollbackpath = Path.RemoveBackslash(m_rollbackDirectory);
                rollbackpath += realpath;
            }
            else
            {
                rollbackpath = Path.AddBackslash(m_rollbackDirectory) + realpath;
            }

            if (m_rollback != null)
            {
                // The third argument is true here and false in the copy and cabinet paths.
                m_rollback.Add(fullpath, rollbackpath, true);
            }
            return true;
        }

        private void delta_AfterPatchFile(object sender, string file, string fullpath)
        {
            delta_WriteResumePoint(Path.AddBackslash(fullpath) + file);
        }

        private void delta_WriteResumePoint(string filepath)
        {
        }

        /// <summary>
        /// Moves the downloaded file, not a copy of it, to the install directory under
        /// item.Filename. Copy items have no product prefix after Download. The old file is
        /// registered in the rollback first.
        /// </summary>
        private UpdateServerResult ApplyCopy(DownloadItem item)
        {
            // 20160624 : BUILDSERVER-4584 수정 : m_InstallDirectory 가 설치해야할 폴더이다. 즉, [path] = m_InstalledDirectory 이다.
            UpdateLog.WriteLog(this.m_package, "Apply copy : " + item.DownloadPath);
            string path = m_installedDirectory;
            path = Path.AddBackslash(m_installedDirectory) + item.Filename;

            string rollbackpath = Path.AddBackslash(m_rollbackDirectory) + item.Filename;

            if (m_rollback != null)
            {
                m_rollback.Add(path, rollbackpath, false);
            }

            // Clears the read-only attribute of any existing target, and the Create call on the
            // next lines makes sure the target's parent folders exist.
            Path.UncheckReadonly(path);

            FileInfo fileinfo = new FileInfo(path);
            fileinfo.Directory.Create();

            try
            {
                // 20160624 : BUILDSERVER-4584
                File.Move(item.DownloadPath, path);
            }
            catch (Exception e)
            {
                m_rollback.ClearTmpRec();
                UpdateLog.WriteLog(this.m_package, string.Format("File copy Error. {0} / {1}", item.DownloadPath, e.Message));
                return UpdateServerResult.Error_Cannot_Apply_Copy;
            }

            m_rollback.ClearTmpRec();
            UpdateLog.WriteLog(this.m_package, "Apply copy End OK");

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Extracts a font cabinet into the install directory. The before-copy hook records each
        /// target for rollback, and the after-copy hook registers each extracted file as a font
        /// resource.
        /// </summary>
        private UpdateServerResult ApplyFont(DownloadItem item)
        {
            UpdateLog.WriteLog(this.m_package, "Extract Font Cabinet : " + item.DownloadPath);

            CabLib.Extract exe = new CabLib.Extract();
            CabLib.Extract.kHeaderInfo hdr = new Extract.kHeaderInfo();

            if (exe.IsFileCabinet(item.DownloadPath, out hdr) == false)
            {
                UpdateLog.WriteLog(string.Format("Error. Apply Font Cabinet Fail ({0})", item.DownloadPath), UpdateServerResult.Error_No_Cabinet_File);
                return UpdateServerResult.Error_No_Cabinet_File;
            }

            try
            {
                // CleanUp is called on the fresh extractor before the handlers are attached. The
                // handlers are added per call because each call creates its own Extract instance.
                exe.CleanUp();

                exe.evBeforeCopyFile += extract_evBeforeCopyFile;
                exe.evAfterCopyFile += extract_evAfterCopyFile;

                exe.ExtractFile(item.DownloadPath, m_installedDirectory);
            }
            catch (Exception e)
            {
                m_rollback.ClearTmpRec();
                UpdateLog.WriteLog(string.Format("Error Message 1. Cannot Apply Font Cabinet File : {0}", m_extractCabinetFileInfo), UpdateServerResult.Error_Cannot_Apply_Cabinet);
                UpdateLog.WriteLog(string.Format("Error Message 2. Exeception : {0}", e.Message), UpdateServerResult.Error_Cannot_Apply_Cabinet);

                return UpdateServerResult.Error_Cannot_Apply_Cabinet;
            }

            m_rollback.ClearTmpRec();
            UpdateLog.WriteLog(this.m_package, "(End) Apply Font Cabinet : " + item.DownloadPath);

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Same flow as ApplyFont but without the after-copy hook, so the extracted files are only
        /// recorded for rollback and copied into the install directory.
        /// </summary>
        private UpdateServerResult ApplyCabinet(DownloadItem item)
        {
            UpdateLog.WriteLog(this.m_package, "Extract Cabinet : " + item.DownloadPath);

            CabLib.Extract exe = new CabLib.Extract();
            CabLib.Extract.kHeaderInfo hdr = new CabLib.Extract.kHeaderInfo();

            if (exe.IsFileCabinet(item.DownloadPath, out hdr) == false)
            {
                UpdateLog.WriteLog(string.Format("Error. Apply cabinet fail ({0})", item.DownloadPath), UpdateServerResult.Error_No_Cabinet_File);
                return UpdateServerResult.Error_No_Cabinet_File;
            }

            try
            {
                exe.CleanUp();
                exe.evBeforeCopyFile += extract_evBeforeCopyFile;
                exe.ExtractFile(item.DownloadPath, m_installedDirectory);
            }
            catch (Exception e)
            {

                m_rollback.ClearTmpRec();
                UpdateLog.WriteLog(string.Format("Error Message 1. Cannot apply cabinet file : {0}", m_extractCabinetFileInfo), UpdateServerResult.Error_Cannot_Apply_Cabinet);
                UpdateLog.WriteLog(string.Format("Error Message 2. Exeception : {0}", e.Message), UpdateServerResult.Error_Cannot_Apply_Cabinet);

                return UpdateServerResult.Error_Cannot_Apply_Cabinet;
            }

            m_rollback.ClearTmpRec();
            UpdateLog.WriteLog(this.m_package, "(End) Apply cabinet : " + item.DownloadPath);


            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Runs before each cabinet entry is written. It remembers the entry for error logs and
        /// returns false to the extractor when the user aborts. Otherwise it registers the target
        /// and its mirrored rollback path, then reports progress.
        /// </summary>
        private bool extract_evBeforeCopyFile(Extract.kCabinetFileInfo k_Info)
        {
            m_extractCabinetFileInfo = k_Info.s_FullPath;

            if (Interrupter.IsAbortedRun_WithEvent())
            {
                return false;
            }

            string path = Path.AddBackslash(m_installedDirectory) + k_Info.s_RelPath;
            string rollbackpath = Path.AddBackslash(m_rollbackDirectory) + k_Info.s_RelPath;

            if (m_rollback != null)
            {
                m_rollback.Add(path, rollbackpath, false);
            }

            EventManager.RaiseNotifyProgress();
            return true;
        }

        private void extract_evAfterCopyFile(string s_File, byte[] u8_ExtractMem)
        {
            int result = 0;
            // The font is removed and added again so that the system reloads the file that was
            // just extracted in place of any version already loaded.
            LoadDllBase.RemoveFontResource(s_File);
            LoadDllBase.AddFontResource(s_File);

            result = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (result != 0)
            {
                return;
            }
        }

        private void extract_cabinetWriteResumePoint(string filepath)
        {
        }

        /// <summary>
        /// Applies every Main/Registry node in order. The head step opens or deletes a key and the
        /// body step writes values into the key it returns. An abort stops the loop without an
        /// error result.
        /// </summary>
        private void ApplyRegistry(ProductInfoItem productInfo)
        {
            XmlNodeList list = XmlManager.getNodes("Main/Registry", productInfo.Path);
            RegistryKey registry;

            foreach (XmlNode node in list)
            {
                if (Interrupter.IsAbortedRun_WithEvent())
                {
                    return;
                }

                registry = ApplyRegistryHead(node, productInfo.Path);
                ApplyRegistryBody(registry, node, productInfo.Path);
                if (registry != null)
                {
                    registry.Close();
                    registry = null;
                }
            }
        }

        /// <summary>
        /// Returns an open key for value writes, or null. Root is parsed as an integer, and a
        /// negative value skips the node. RemoveKey deletes that subtree after recording it and
        /// returns null. SetKey creates or opens the subkey after recording it.
        /// </summary>
        private RegistryKey ApplyRegistryHead(XmlNode node, string path)
        {
            RegistryKey registry = null;
            string key;
            RegistryConfig.RootType root = RegistryConfig.RootType.LocalMachine;

            string str_root = XmlManager.getAttribute(node, "Root");
            // A missing or non-numeric Root attribute throws here.
            int nRoot = int.Parse(str_root);
            if (nRoot < 0)
            {
                return registry;
            }
            root = (RegistryConfig.RootType)nRoot;

            key = XmlManager.getAttribute(node, "RemoveKey");
            if (key.Length != 0)
            {
                //Remove registry
                RegistryKey talretecRegistry = null;
                RegistryConfig.OpenTalretec(ref talretecRegistry, root);
                // If the product root key cannot be opened, the RemoveKey branch is skipped and
                // the SetKey attribute is still examined.
                if (talretecRegistry != null)
                {
                    this.m_rollback.AddRegistrySubKey(talretecRegistry, key);
                    talretecRegistry.DeleteSubKeyTree(key);
                    talretecRegistry.Close();
                    this.m_rollback.ClearTmpRec();

                    return registry;
                }
            }

            key = XmlManager.getAttribute(node, "SetKey");
            if (key.Length != 0)
            {
                //Make registry
                RegistryKey talretecRegistry = null;
                RegistryConfig.OpenTalretec(ref talretecRegistry, root);
                if (talretecRegistry != null)
                {
                    this.m_rollback.AddRegistrySubKey(talretecRegistry, key);
                    registry = talretecRegistry.CreateSubKey(key);

                    talretecRegistry.Close();
                }
            }

            this.m_rollback.ClearTmpRec();
            return registry;
        }

        /// <summary>
        /// Writes or deletes each named value under the node's children. Children without a Name
        /// are skipped. Remove equal to the True enum name deletes the value and ignores any error,
        /// such as the value not existing.
        /// </summary>
        private void ApplyRegistryBody(RegistryKey registry, XmlNode node, string path)
        {
            if (registry == null)
            {
                return;
            }


            XmlNodeList list = node.ChildNodes;
            string remove;
            string name;
            string value;
            RegistryValueKind regkind;
            object objvalue;
            foreach (XmlNode lst in list)
            {
                name = XmlManager.getAttribute(lst, "Name");
                if (name.Length == 0)
                {
                    continue;
                }

                remove = XmlManager.getAttribute(lst, "Remove");
                if (remove == (_IniProduct.Value.True).ToString())
                {
                    try
                    {
                        registry.DeleteValue(name);
                    }
                    catch (Exception e)
                    {
                    }
                    continue;
                }

                // Kind selects String, DWord or QWord, and any other text keeps String. For
                // example, Kind DWord with Value 5 stores the integer 5 as REG_DWORD.
                regkind = RegistryValueKind.String;

                value = XmlManager.getAttribute(lst, "Kind");
                if (value == _IniProduct.Value.String.ToString())
                {
                    regkind = RegistryValueKind.String;
                }
                else if (value == _IniProduct.Value.DWord.ToString())
                {
                    regkind = RegistryValueKind.DWord;
                }
                else if (value == _IniProduct.Value.QWord.ToString())
                {
                    regkind = RegistryValueKind.QWord;
                }

                objvalue = null;
                value = XmlManager.getAttribute(lst, "Value");
                switch (regkind)
                {
                    case RegistryValueKind.String:
                        objvalue = value;
                        break;
                    case RegistryValueKind.DWord:
                        // Non-numeric text throws for DWord and QWord, and so does a value outside
                        // the int or long range.
                        objvalue = int.Parse(value);
                        break;
                    case RegistryValueKind.QWord:
                        objvalue = long.Parse(value);
                        break;
                    default:
                        objvalue = value;
                        break;
                }

                // The existing value is recorded for rollback before it is overwritten.
                m_rollback.AddRegistryValue(registry, name);
                registry.SetValue(name, objvalue, regkind);

                m_rollback.ClearTmpRec();
            }
        }

        /// <summary>
        /// Runs each Main/Execute program with its Para arguments and waits for each one in turn.
        /// Execute_Lock is raised before the loop when there are entries and always again at the
        /// end.
        /// </summary>
        private UpdateServerResult ExecuteFile(ProductInfoItem productInfo)
        {
            UpdateServerResult result = UpdateServerResult.OK;
            XmlNodeList list = XmlManager.getNodes("Main/Execute", productInfo.Path);
            if (list.Count != 0)
            {
                EventManager.RaiseNotifyNextStep(DoUpdateStep.Execute_Lock);
            }
            foreach (XmlNode node in list)
            {
                if (Interrupter.IsAbortedRun_WithEvent())
                {
                    return UpdateServerResult.Error_UserAbort;
                }

                string para = XmlManager.getAttribute(node, "Para");
                string xml_path = XmlManager.getAttribute(node, "Path");
                string path = XmlPathToLocalPath(xml_path);

                //UpdateAction_Update.exe는 UpdateRenewal가 false 일때! 빠짐으로 자동 업데이트시!에는 업데이트송 실행 빠지는 경우.. (5.5.0.373) 이하 버전에서 자동 업데이트 되어진 경우..
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\TalretecUpdate"))
                {
                    object Obj = null;

                    // The update-action program is skipped entirely, without a resume point, when
                    // the UpdateRenewal value reads False.
                    if (registryKey != null && xml_path == @"TalretecUtils\UpdateAction_Update.exe")
                    {
                        Obj = registryKey.GetValue("UpdateRenewal");

                        if (Obj != null && Obj.ToString() == "False")
                        {
                            continue;
                        }
                    }
                }

                result = UpdateServerResult.OK;
                if (UpdateLog.IsProgressOK())
                {
                    if (File.Exists(path))
                    {
                        ProcessStartInfo si = new ProcessStartInfo();
                        si.FileName = path;
                        si.Arguments = para;
                        Process p = System.Diagnostics.Process.Start(si);

                        EventManager.RaiseNotifyExecuteProcessId(p.Id);

                        // Each process may run up to 30 * 60 * 1000 = 1,800,000 ms (30 minutes).
                        // After that it is killed and the run fails with the timeout result.
                        if (!p.WaitForExit(30 * 60 * 1000))
                        {
                            p.Kill();
                            result = UpdateServerResult.Error_TimerOver_Terminate_Extern_Execute_File;
                        }

                        p.Close();
                    }
                    else
                    {
                        // When the program is missing, it is downloaded from the server's
                        // Delta<RleaseDelta> build folder, copied into the install directory and
                        // run with the same timeout. If that download fails, the error remains.
                        result = UpdateServerResult.Error_No_Exist_Extern_Execute_File;

                        #region 델타 에러 수정
                        UpdateServerResult deltaresult = UpdateServerResult.FALSE;
                        string originpath = m_TempDirecotry + m_package + "\\BuildFile\\Delta" + productInfo.RleaseDelta + "\\" + xml_path;
                        string deltaVersionpath = "\\" + "Delta" + productInfo.RleaseDelta+ "\\" + xml_path;
                        string savepath = m_installedDirectory + xml_path;

                        deltaresult = m_Protocol.DeltaError_DownloadFile(deltaVersionpath, originpath); // Path, downloadPath
                        if (deltaresult == UpdateServerResult.OK)
                        {
                            result = UpdateServerResult.OK;

                            File.Copy(originpath, savepath, true);

                            UpdateLog.WriteLog(this.m_package, "ExecuteErrorFile Replace Success : " + savepath);

                            ProcessStartInfo si = new ProcessStartInfo();
                            si.FileName = path;
                            si.Arguments = para;
                            Process p = System.Diagnostics.Process.Start(si);

                            EventManager.RaiseNotifyExecuteProcessId(p.Id);

                            if (!p.WaitForExit(30 * 60 * 1000))
                            {
                                p.Kill();
                                result = UpdateServerResult.Error_TimerOver_Terminate_Extern_Execute_File;
                            }

                            p.Close();

                        }
                        #endregion

                    }

                    if (result != UpdateServerResult.OK)
                    {
                        UpdateLog.WriteLog(false, String.Format("Error Execute file {0}", path), result);
                        return result;
                    }
                }

                UpdateLog.WriteLogResumePoint(true, String.Format("Execute file {0}", path), result);
            }

            EventManager.RaiseNotifyNextStep(DoUpdateStep.Execute_Lock);

            return UpdateServerResult.OK;
        }

        /// <summary>
        /// Looks for Special_SelfUpdate items across all products. The first one whose apply
        /// returns OK_Terminate ends the search with OK_Terminate. If none does, the result is
        /// Not_Set, and error results from individual items are ignored.
        /// </summary>
        private UpdateServerResult SpecialApply()
        {
            foreach (ProductInfoItem item in m_productInfo)
            {
                foreach (DownloadItem each in item.DownloadItemList)
                {
                    if (Interrupter.IsAbortedRun_WithEvent())
                    {
                        return UpdateServerResult.Error_UserAbort;
                    }

                    if (each.Mode == Mode.Special_SelfUpdate)
                    {
                        if (ApplySpecialSelfUpdate(item, each) == UpdateServerResult.OK_Terminate)
                        {
                            return UpdateServerResult.OK_Terminate;
                        }
                    }
                }
            }

            return UpdateServerResult.Not_Set;
        }

        /// <summary>
        /// Extracts the self-update cab into the install temp directory, then launches the listed
        /// programs without waiting for them. Once extraction succeeds it always returns
        /// OK_Terminate, so Apply stops there.
        /// </summary>
        private UpdateServerResult ApplySpecialSelfUpdate(ProductInfoItem productInfo, DownloadItem item)
        {
            UpdateLog.WriteLog(this.m_package, "Extract SelfUpdate : " + item.DownloadPath);

            CabLib.Extract exe = new CabLib.Extract();
            CabLib.Extract.kHeaderInfo hdr = new CabLib.Extract.kHeaderInfo();

            if (exe.IsFileCabinet(item.DownloadPath, out hdr) == false)
            {
                UpdateLog.WriteLog(string.Format("Error. Apply SelfUpdate cabinet fail ({0})", item.DownloadPath), UpdateServerResult.Error_No_Cabinet_File);
                return UpdateServerResult.Error_No_Cabinet_File;
            }

            try
            {
                exe.CleanUp();
                exe.ExtractFile(item.DownloadPath, m_installTempDirectory);
            }
            catch (Exception e)
            {
                UpdateLog.WriteLog(string.Format("Error Message 1. Cannot apply SelfUpdate cabinet file : {0}", m_extractCabinetFileInfo), UpdateServerResult.Error_Cannot_Apply_Cabinet);
                UpdateLog.WriteLog(string.Format("Error Message 2. Exeception : {0}", e.Message), UpdateServerResult.Error_Cannot_Apply_Cabinet);

                return UpdateServerResult.Error_Cannot_Apply_Cabinet;
            }

            XmlNodeList list = XmlManager.getNodes("Main/Execute", productInfo.Path);
            foreach (XmlNode node in list)
            {
                string xml_path = XmlManager.getAttribute(node, "Path");

                string path = Path.AddBackslash(m_installTempDirectory) + productInfo.ProductName + "\\" + xml_path;

                string para = XmlManager.getAttribute(node, "Para");

                string attr = XmlManager.getAttribute(node, "SelfUpdate");
                if (attr == "True")
                {
                    // Trims one trailing backslash from the stored install directory before
                    // passing it as an argument. The change stays in m_installedDirectory for
                    // later use.
                    int length = m_installedDirectory.Length;
                    if (m_installedDirectory[length - 1] == '\\')
                    {
                        m_installedDirectory = m_installedDirectory.Substring(0, length - 1);
                    }

                    string arguments = string.Format(" \"{0}\" \"{1}\" \"{2}\" \"{3}\" ", Path.AddBackslash(m_installTempDirectory) + productInfo.ProductName + "\\update", m_installedDirectory, productInfo.ReleaseProejct, productInfo.RleaseDelta);                                        
                    Process.Start(path, arguments);

                }
                else
                {
                    // Entries without SelfUpdate equal to True run from the install temp root
                    // instead of the product folder, and only if the file exists there.
                    path = Path.AddBackslash(m_installTempDirectory) + xml_path;
                    if (File.Exists(path))
                    {
                        Process.Start(path);
                    }
                }
            }

            return UpdateServerResult.OK_Terminate;
        }
        /// <summary>
        /// Maps a configuration path to a local one. Text before a colon names a registry subkey
        /// under the package whose Path value becomes the base; without that, the install directory
        /// is the base. For example, Shared:bin\x.dll with Path D:\S gives D:\S\bin\x.dll, and
        /// bin\x.dll gives &lt;install&gt;\bin\x.dll.
        /// </summary>
        private string XmlPathToLocalPath(string path)
        {
            if (path.Length == 0)
            {
                return "";
            }

            string output = m_installedDirectory;
            int index;
            index = path.IndexOf(":");
            if (index >= 1)
            {
                string subkey;
                RegistryKey registry = null;
                subkey = m_package + "\\" + path.Substring(0, index);
                RegistryConfig.OpenUpdateHKLM(ref registry, subkey);
                if (registry != null)
                {
                    object pathobj = registry.GetValue(_RegistryProduct.Key.Path.ToString());
                    if (pathobj != null)
                    {
                        output = pathobj.ToString();
                    }
                    registry.Close();
                }
            }

            // The prefix and its colon are removed whenever a colon exists, even when the colon is
            // the first character or the registry lookup failed. The install directory then serves
            // as the base.
            if (index >= 0)
            {
                path = path.Remove(0, index + ":".Length);
            }

            Path.AddBackslash(ref output);
            path = output + path;

            return path;
        }
    }
}
