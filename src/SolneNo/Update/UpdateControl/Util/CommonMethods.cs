/*
 * Chooses locale-dependent registry value names, update-info URLs and notice page names, and
 * resolves a product's update-info URL. The three Select methods make the same decision. A
 * "NorthAmerica" value under the ExecuteOption100 key forces English. Otherwise the LCID comes
 * from the HKCU "User Locales" key, then the HKLM one, then the installed UI culture.
 * SelectRegValName treats only 1033 as English, while the two URL methods treat every LCID except
 * 1042 as English. GetUpdateInfoUri reads the URL from an XML file and mirrors it into the update
 * registry key, falling back to the copy stored there when the XML has none.
 */
using System;
using System.Collections;
using System.Windows;
using System.Globalization;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Util
{
    internal class CommonMethods
    {
        //============================ 레지스트리 변수 이름 Selection =============================//
        //--------------------------------------------------------------------------------------------
        //  이 함수는 로케일을 체크하여, 영어(1033)일 때는 "ProductName_Enu", "Name_Enu"을 반환,
        //  그 외에는 "ProductName", "Name"을 반환한다.
        //--------------------------------------------------------------------------------------------
        public static void SelectRegValName(ref String regVal_ProductName, ref String regVal_Name)
        {
            // Both ref arguments are overwritten on every path, so their incoming values never
            // affect the result.
            UpdateLog.WriteLog(true, string.Format("DEBUG: Entering CommonMethods.SelectRegValName()...", new Object[0]), UpdateServerResult.OK);
            RegistryKey regKey_na = Registry.LocalMachine.OpenSubKey("Software\\Talretec\\Shared\\ExecuteOption100");
            Object value_na = null;
            if (regKey_na != null)
            {
                value_na = regKey_na.GetValue("NorthAmerica");
                regKey_na.Close();
            }
            // Only the presence of the value counts: any data, even 0 or an empty string, takes
            // the English branch and skips the LCID lookup entirely.
            if (value_na != null)
            {
                regVal_ProductName = "ProductName_Enu";
                regVal_Name = "Name_Enu";
                return;
            }

            //설치하는 제품의 LCID가 레지스트리의 "HKEY_CURRENT_USER\Software\TALRETEC\Global Settings\10.0\User Locales"에 저장되어
            //있으므로, 이 키에 다음과 같은 밸류 이름들을 검색하여 존재하는 값 중에서 처음 발견되는 LCID를 사용한다.
            RegistryKey regKey_HKCU = Registry.CurrentUser.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
            RegistryKey regKey_HKLM = Registry.LocalMachine.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
            Object value_HKCU = null;
            Object value_HKLM = null;

            // Read up front but used only when neither registry key holds an LCID value.
            CultureInfo cul = CultureInfo.InstalledUICulture;
            if (regKey_HKCU != null)
            {
                value_HKCU = regKey_HKCU.GetValue("LCID");
                regKey_HKCU.Close();
            }
            if (regKey_HKLM != null)
            {
                value_HKLM = regKey_HKLM.GetValue("LCID");
                regKey_HKLM.Close();
            }

            int retLCID = 0;
            // HKCU takes precedence, so when both keys hold an LCID the HKLM one is ignored. The
            // casts unbox the value, so it has to be stored as a DWORD, or InvalidCastException is
            // thrown.
            if (value_HKCU == null && value_HKLM == null)
            {
                retLCID = cul.LCID;
            }
            else if (value_HKCU != null)
            {
                retLCID = (int)value_HKCU;
            }
            else if (value_HKLM != null)
            {
                retLCID = (int)value_HKLM;
            }

            // Example: LCID 1033 gives "ProductName_Enu" and "Name_Enu"; 1042 or any other LCID
            // gives "ProductName" and "Name".
            switch (retLCID)
            {
                case 1033:
                    regVal_ProductName = "ProductName_Enu";
                    regVal_Name = "Name_Enu";
                    break;
                default:
                    regVal_ProductName = "ProductName";
                    regVal_Name = "Name";
                    break;
            }
        }

        //============================ 인터넷 링크 경로 (version.xml - "InfoUri") Selection =============================//
        // 로컬 지역 설정이 한글인 경우는 원래 version.xml의 "InfoUri"를 사용하고, 한글 이외인 경우는 "InfoUri"에 포함된 과거 ".../2010insider/update/version_Info.xml"을 "InfoUri"내에서 ".../2010insider/update_en/version_Info_en.xml"으로 바꿔서 사용
        public static String SelectInfoUriLanguage(String infoUriPath)
        {
            // Returns the path unchanged for Korean and an English variant otherwise, using the
            // same NorthAmerica flag and LCID precedence as SelectRegValName.
            UpdateLog.WriteLog(true, string.Format("DEBUG: Entering CommonMethods.SelectInfoUriLanguage()...", new Object[0]), UpdateServerResult.OK);
            RegistryKey regKey_na = Registry.LocalMachine.OpenSubKey("Software\\Talretec\\Shared\\ExecuteOption100");
            Object value_na = null;
            if (regKey_na != null)
            {
                value_na = regKey_na.GetValue("NorthAmerica");
                regKey_na.Close();
            }
            if (value_na != null)
            {
                // The Contains guard makes repeated calls harmless; without it an already
                // converted "update_en" would turn into "update_en_en".
                if (!infoUriPath.Contains("update_en"))
                {
                    // Replace is ordinal, case-sensitive and rewrites every occurrence:
                    // "a/update/b.xml" becomes "a/update_en/b.xml", and a segment such as
                    // "updates" would become "update_ens".
                    infoUriPath = infoUriPath.Replace("update", "update_en");
                }
                return infoUriPath;
            }

            //설치하는 제품의 LCID가 레지스트리의 "HKEY_CURRENT_USER\Software\TALRETEC\Global Settings\10.0\User Locales"에 저장되어
            //있으므로, 이 키에 다음과 같은 밸류 이름들을 검색하여 존재하는 값 중에서 처음 발견되는 LCID를 사용한다.
            RegistryKey regKey_HKCU = Registry.CurrentUser.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
            RegistryKey regKey_HKLM = Registry.LocalMachine.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
            Object value_HKCU = null;
            Object value_HKLM = null;

            CultureInfo cul = CultureInfo.InstalledUICulture;
            if (regKey_HKCU != null)
            {
                value_HKCU = regKey_HKCU.GetValue("LCID");
                regKey_HKCU.Close();
            }
            if (regKey_HKLM != null)
            {
                value_HKLM = regKey_HKLM.GetValue("LCID");
                regKey_HKLM.Close();
            }

            int retLCID = 0;
            if (value_HKCU == null && value_HKLM == null)
            {
                retLCID = cul.LCID;
            }
            else if (value_HKCU != null)
            {
                retLCID = (int)value_HKCU;
            }
            else if (value_HKLM != null)
            {
                retLCID = (int)value_HKLM;
            }

            // Only 1042 keeps the path as given; for example LCID 1033 or 1041 turns
            // "a/update/b.xml" into "a/update_en/b.xml".
            switch (retLCID)
            {
                case 1042:
                    break;
                default:
                    if (!infoUriPath.Contains("update_en"))
                    {
                        infoUriPath = infoUriPath.Replace("update", "update_en");
                    }
                    break;
            }
            return infoUriPath;
        }

        //============================ 프런트 공지사이트 경로 Selection =============================//
        // 로컬 지역 설정이 한글인 경우는 원래 "index.html"을 사용하고, 한글 이외인 경우는 "index_en.html"을 사용하도록 변경
        public static String SelectFrontNoticeLanguage(String frontNotice)
        {
            // Same decision as SelectInfoUriLanguage, applied to a notice page name and without
            // the debug log entry: "index.html" becomes "index_en.html" unless the locale is
            // Korean.
            RegistryKey regKey_na = Registry.LocalMachine.OpenSubKey("Software\\Talretec\\Shared\\ExecuteOption100");
            Object value_na = null;
            if (regKey_na != null)
            {
                value_na = regKey_na.GetValue("NorthAmerica");
                regKey_na.Close();
            }
            if (value_na != null)
            {
                // The guard stops a second call from producing "index_en_en"; every "index"
                // substring is replaced, including one inside a folder name.
                if (!frontNotice.Contains("index_en"))
                {
                    frontNotice = frontNotice.Replace("index", "index_en");
                }
                return frontNotice;
            }

            //설치하는 제품의 LCID가 레지스트리의 "HKEY_CURRENT_USER\Software\TALRETEC\Global Settings\10.0\User Locales"에 저장되어
            //있으므로, 이 키에 다음과 같은 밸류 이름들을 검색하여 존재하는 값 중에서 처음 발견되는 LCID를 사용한다.
            RegistryKey regKey_HKCU = Registry.CurrentUser.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
            RegistryKey regKey_HKLM = Registry.LocalMachine.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
            Object value_HKCU = null;
            Object value_HKLM = null;

            CultureInfo cul = CultureInfo.InstalledUICulture;
            if (regKey_HKCU != null)
            {
                value_HKCU = regKey_HKCU.GetValue("LCID");
                regKey_HKCU.Close();
            }
            if (regKey_HKLM != null)
            {
                value_HKLM = regKey_HKLM.GetValue("LCID");
                regKey_HKLM.Close();
            }

            int retLCID = 0;
            if (value_HKCU == null && value_HKLM == null)
            {
                retLCID = cul.LCID;
            }
            else if (value_HKCU != null)
            {
                retLCID = (int)value_HKCU;
            }
            else if (value_HKLM != null)
            {
                retLCID = (int)value_HKLM;
            }

            switch (retLCID)
            {
                case 1042:
                    break;
                default:
                    if (!frontNotice.Contains("index_en"))
                    {
                        frontNotice = frontNotice.Replace("index", "index_en");
                    }
                    break;
            }

            return frontNotice;
        }

        //============================ 정보 링크 저장 =============================//
        // 제품이 TalretecUtils_NEO2인 경우, 설치된 10.0 제품 중 TalretecUtils_NEO2가 아닌 제품이 있으면 그 제품의 코드를 사용하고, 아니면 HOffice90_Viewer를 사용
        public static void GetUpdateInfoUri(String updateXmlPath, String product, ArrayList installedList, ref String infoUriPath)
        {
            // For the shared utility product, borrows the code of another installed 10.0 product
            // so that a product-specific URL is looked up; the caller's product argument is not
            // changed.
            UpdateLog.WriteLog(true, string.Format("DEBUG: Entering CommonMethods.GetUpdateInfoUri()...", new Object[0]), UpdateServerResult.OK);
            if (product == "TalretecUtils_NEO2")
            {
                String installProgramCode = String.Empty;
                String tempProgramCode = String.Empty;

                // Items must be UpdateItem instances, or the foreach cast throws. Only entries
                // whose update version is exactly "10.0" are considered, and the first such entry
                // with a different product code wins.
                foreach (UpdateItem ui in installedList)
                {
                    if (ui.GetUpdateVersion() != "10.0")
                        continue;
                    tempProgramCode = ui.GetProduct();
                    if (tempProgramCode != "TalretecUtils_NEO2")
                    {
                        installProgramCode = tempProgramCode;
                        break;
                    }
                }
                // Example: a list holding the utility itself at 10.0, product X at 9.0 and product
                // Y at 10.0 selects Y; a list with no other 10.0 entry selects the fixed viewer
                // code instead.
                if (installProgramCode != String.Empty)
                {
                    product = installProgramCode;
                }
                else
                {
                    product = "HOffice90_Viewer";
                }
            }

            // Both the XML element path and the registry subkey below use the possibly replaced
            // product code.
            infoUriPath = XmlManager.getAttribute("Main/UpdateInfoPath/" + product, "URL", updateXmlPath);
            RegistryKey rkey = null;
            // A found URL is cached as UpdateInfoUrl under the product's subkey.
            // OpenWriteUpdateHKLM opens that subkey writable only for an administrator and does
            // not create it, so a non-admin run or a missing subkey skips the write without error.
            if (infoUriPath != String.Empty)
            {
                RegistryConfig.OpenWriteUpdateHKLM(ref rkey, product);
                if (rkey != null)
                {
                    rkey.SetValue("UpdateInfoUrl", infoUriPath, RegistryValueKind.String);
                    rkey.Close();
                }
            }
            else
            {
                Object value = null;

                UpdateLog.WriteLog(true, string.Format("DEBUG: in CommonMethods.GetUpdateInfoUri(). 4", new Object[0]), UpdateServerResult.OK);
                // With no URL in the XML, the previously cached registry value is used; if it is
                // absent or empty, infoUriPath keeps the empty result of the XML lookup.
                if (RegistryConfig.OpenUpdateHKLM(ref rkey, product))
                {
                    value = rkey.GetValue("UpdateInfoUrl");
                    rkey.Close();
                }

                UpdateLog.WriteLog(true, string.Format("DEBUG: in CommonMethods.GetUpdateInfoUri(). 4.1", new Object[0]), UpdateServerResult.OK);
                if (value != null)
                {
                    if (value.ToString() != String.Empty)
                        infoUriPath = value.ToString();
                }
            }
        }
    }
}
