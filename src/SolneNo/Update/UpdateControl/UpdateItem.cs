/*
 * Models one updatable product and its version, naming, CDN and error state, plus two simple
 * containers for install listings. An UpdateItem is filled in one of three ways: from its product
 * registry key, from an INI file, or copied from each entry a filter exposes in GetProductList.
 * Copies keep the shared filter and the engine entry they came from, so setting Except on them is
 * reported back to that filter. SetCDN has the protocol fill the CDN path, decryption key and
 * delay in place. InstallItem groups Product records, and Product normalizes the version text it
 * is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using SolneNo.Update.UpdateControl;
using Microsoft.Win32;
using SolneNo.Update.UpdateControl.Util;
using System.Windows;
using System.Windows.Forms;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Filter;
using CabLib;

using System.IO;




namespace SolneNo.Update.UpdateControl
{
    /// <summary>
    /// Holds one product's state. Only some fields are set by each way of building the item, so the
    /// getters return empty strings, zero, false or null for parts that path did not fill.
    /// </summary>
    public class UpdateItem
    {
         
        /// <summary>
        /// 목록 보일지 여부
        /// </summary>
        public bool Except
        {
            get 
            {
                return m_except; 
            }
            // Stores the flag and, when a filter is attached, reports it to that filter along with
            // the engine entry this item was copied from. Items not built by GetProductList have
            // no engine entry, so null is passed if SetFilter was called on them.
            set
            {
                m_except = value ;
                if(m_filter != null)
                {
                    m_filter.ExceptItem(m_referenceEngineItem, m_except);
                }
            }
        }
        
        
        private string m_name = string.Empty;
        private string m_product = string.Empty;
        private string m_updateVersion = string.Empty;
       
        /// <summary>
        /// Built as semicolon-separated registry values in the order Product;Project;Delta, the
        /// same layout SetInfoFromXml uses for m_updateVersion.
        /// </summary>
        private string m_installVersion = string.Empty;

        /// <summary>
        /// Set only by the INI-based Initialize, which sets it to 0.
        /// </summary>
        private int m_productVersion;
        public bool m_isLatest = true;

        private System.Uri m_updateInfoUri;
        private string m_cdnPath = string.Empty;

        private string m_encodingKey = string.Empty;
        private bool m_isShow = true; //서버에서 보여질 여부를 판단 하기 위해 사용됨
        /// <summary>
        /// Set only on copies made by GetProductList; false otherwise.
        /// </summary>
        private bool m_enableSelect;

        /// <summary>
        /// The error code starts as OK until SetErrorCode changes it.
        /// </summary>
        public UpdateItem()
        {
            m_error = UpdateServerResult.OK;
        }

        


        /// <summary>
        /// Fills the item from its product registry key and returns false if the key is missing or
        /// its Product value does not equal regProductPath. Only when true is returned have the
        /// version and name values been read.
        /// </summary>
        internal bool Initialize(String regProductPath)
        {
            object oRegValue;
            RegistryKey packageKey = null;
            RegistryConfig.OpenUpdateHKLM(ref packageKey, regProductPath);
            if (packageKey == null)
                return false;

            // The Product value is stored twice: as the product id and as the first field of the
            // install version.
            oRegValue = packageKey.GetValue(REG_KEY_PRODUCT);
            if (oRegValue != null)
            {
                m_product = oRegValue.ToString();
                m_installVersion = oRegValue.ToString();
            }

            //실제 다운로드는 서버에서 pakage이름을 받아온다. 
            if (m_product != regProductPath)
            {
                // The key is closed before this early return because the success path is not
                // reached. A missing Product value also fails here, since m_product then stays
                // empty.
                packageKey.Close();
                return false;
            }

            // Missing values are skipped rather than left as blank fields, so a key with Delta but
            // no Project gives "A;3" instead of "A;;3".
            oRegValue = packageKey.GetValue(REG_KEY_PROJECT);
            if (oRegValue != null)
                m_installVersion = m_installVersion + ";" + oRegValue.ToString();

            oRegValue = packageKey.GetValue(REG_KEY_Delta);
            if (oRegValue != null)
                m_installVersion = m_installVersion + ";" + oRegValue.ToString();

            // 미국 설치인 경우 ProductName_Enu를 OEM명으로 설정한다
            object naValue = null;
            String productNameEx = string.Empty;

            // If the NorthAmerica value exists at all, whatever its data, the English name value
            // is used and no locale is checked.
            RegistryKey naKey = Registry.LocalMachine.OpenSubKey("Software\\Talretec\\Shared\\ExecuteOption100");
          
            if (naKey != null)
            {
                naValue = naKey.GetValue("NorthAmerica");
                naKey.Close();
            }
            if (naValue != null)
                productNameEx = "ProductName_Enu";
            else
            {
                RegistryKey localesKey_CU = Registry.CurrentUser.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
                RegistryKey localesKey_LM = Registry.LocalMachine.OpenSubKey("Software\\TALRETEC\\Global Settings\\10.0\\User Locales");
                object LCID_CU = null;
                object LCID_LM = null;
                System.Globalization.CultureInfo currentSetting = System.Globalization.CultureInfo.InstalledUICulture;

                if (localesKey_CU != null)
                {
                    LCID_CU = localesKey_CU.GetValue("LCID");
                    localesKey_CU.Close();
                }
                if (localesKey_LM != null)
                {
                    LCID_LM = localesKey_LM.GetValue("LCID");
                    localesKey_LM.Close();
                }

                // Locale precedence: the HKCU LCID, then the HKLM LCID, then the installed UI
                // culture's LCID when neither registry value exists.
                int LCID_INT = 0;
                if ((LCID_CU == null) && (LCID_LM == null))
                { LCID_INT = currentSetting.LCID; }
                else if (LCID_CU != null)
                { LCID_INT = (int)LCID_CU; }
                else if (LCID_LM != null)
                { LCID_INT = (int)LCID_LM; }

                // Only 1033 selects ProductName_Enu; 1042 and every other LCID select ProductName.
                switch (LCID_INT)
                {
                    case 1033: productNameEx = "ProductName_Enu"; break;
                    case 1042: productNameEx = "ProductName"; break;
                    default: productNameEx = "ProductName"; break;
                }
            }
            
            // If the chosen name value is missing, ProductName is tried. If that is also missing,
            // m_name keeps its previous value.
            oRegValue = packageKey.GetValue(productNameEx);
            if (oRegValue != null)
                m_name = oRegValue.ToString();
            else
            {
                oRegValue = packageKey.GetValue(REG_KEY_PRODUCTNAME);
                if (oRegValue != null)
                    m_name = oRegValue.ToString();
            }

            oRegValue = packageKey.GetValue(REG_KEY_UPDATEVERSION);
            if(oRegValue != null)
                m_updateVersion = oRegValue.ToString();

            packageKey.Close();

            return true;
        }
        
        /// <summary>
        /// Fills the item from an INI file instead of the registry. The package string becomes the
        /// product id, and the display name is read from the INI.
        /// </summary>
        internal void Initialize(String package, String iniPath)
        {
            m_name = INIManager.GetString(package, _IniMain.Key.Name, package, iniPath);
            m_product = package;
            m_productVersion = 0;
        }

        /// <summary>
        /// The flag is set before Initialize, which never touches m_newRelease, so it survives the
        /// call.
        /// </summary>
        internal void InitializeNewPackage(String package, String iniPath)
        {
            m_newRelease = true;
            Initialize(package, iniPath);
        }

        // CDN 경로를 설정한다
        public void SetCDNPath(String cdnPath)
        {
            m_cdnPath = cdnPath;
        }

        // 복호화 Key를 설정한다
        public void SetEncodingKey(String encodingKey)
        {
            m_encodingKey = encodingKey;
        }

        public string GetName()
        {
            return m_name;
        }
        public string GetProduct()
        {
            return m_product;
        }

        public string GetOldVersion()
        {
            return m_oldVersion;
        }

        public string GetNewVersion()
        {
            return m_newVersion;
        }
        
        public string GetInstallVersion()
        {
            return m_installVersion;
        }

        public string GetUpdateVersion()
        {
            return m_updateVersion;
        }


        public int GetProductVersion()
        {
            return m_productVersion;
        }

        public System.Uri  GetUpdaetInfoUri()
        {
            return m_updateInfoUri;
        }
        
        public UpdateServerResult GetErrorCode()
        {
            return m_error;
        }


        public bool IsNewRelease()
        {
            return m_newRelease;
        }

        public bool IsShow()
        {
            return m_isShow;
        }

        internal void SetFilter(FilterInterface filter)
        {
            m_filter = filter;
        }
        internal FilterInterface GetFilter()
        {
            return m_filter;
        }
        // 현재 아이템에 CDN 경로 및 키 정보를 설정한다
        internal UpdateServerResult SetCDN(ProtocolBase protocol)
        {
           // The protocol writes the CDN path, encoding key and delay directly into this item's
           // fields through ref. Its result code is returned unchanged, and the item's own m_error
           // is not updated.
           return protocol.GetCDN(m_product, ref m_cdnPath, ref m_encodingKey, ref m_delayTime);
        }

        // 현재 아이템에 설정된 CDN 경로를 가져온다
        internal string GetCDN()
        {
            return m_cdnPath;
        }

        /// <summary>
        /// Returns a fresh UpdateItem for each entry the filter lists, or an empty list when no
        /// filter is set. Each copy takes its names, versions, visibility, selectability and URI
        /// from the engine entry.
        /// </summary>
        public ArrayList GetProductList()
        {
            ArrayList retList = new ArrayList();
            if(m_filter!= null)
            {
                foreach(object item in m_filter.GetProductList())
                {
                    IPrdocutItemBase item_temp = item as IPrdocutItemBase;
                    UpdateItem updateIteme = new UpdateItem();
                    updateIteme.m_newRelease = item_temp.IsNewReleae();
                    updateIteme.m_product = item_temp.GetProductName();
                    updateIteme.m_name = item_temp.GetName();
                    updateIteme.m_enableSelect = item_temp.IsEnableUserSelect();
                    updateIteme.m_isShow = item_temp.IsShowItem();
                    updateIteme.m_updateInfoUri = item_temp.GetUpdateInfoUri();
                    // Each copy shares this filter and keeps its source entry, so the Except
                    // setter on the copy can report back to it.
                    updateIteme.m_filter = m_filter;
                    updateIteme.m_referenceEngineItem = item;
                    updateIteme.m_oldVersion = item_temp.GetOldVersion();
                    updateIteme.m_newVersion = item_temp.GetNewVersion();

                    // Assigned to the field, not through the Except property, so building the list
                    // does not call ExceptItem back on the filter.
                    updateIteme.m_except = item_temp.IsRemoveMark();
                    
                    
                    retList.Add(updateIteme);
                }
                
            }

			return retList;
        }

        public bool IsEnableUserSelect()
        {
            return m_enableSelect;
        }

        // 현재 아이템에 설정된 경로를 가져온다
        public string GetPath()
        {
            // Reads the registry on every call instead of caching. Path is preferred, with
            // ProductPath as the fallback, and an empty string is returned when the key or both
            // values are missing.
            string path = "";
            RegistryKey packageKey = null;
            RegistryConfig.OpenUpdateHKLM(ref packageKey, m_product);
            if (packageKey != null)
            {
                object oRegValue = packageKey.GetValue(REG_KEY_PATH);
                if(oRegValue == null)
                {
                    oRegValue = packageKey.GetValue(REG_KEY_PRODUCTPATH);
                }

                if (oRegValue != null)
                    path = oRegValue.ToString();


                packageKey.Close();
            }

            return path;
        }

        // 복호화 Key를 가져온다
        public string GetKey()
        {
            return m_encodingKey;
        }
        internal void SetUpdaetInfoUri(System.Uri updateInfoUr)
        {
            m_updateInfoUri = updateInfoUr;
        }

        internal void SetErrorCode(UpdateServerResult error)
        {
            m_error = error;
        }

        /// <summary>
        /// A null or empty path leaves m_updateVersion unchanged.
        /// </summary>
        internal void SetInfoFromXml(string path)
        {
            if (path == null)
                return;

            if (path == string.Empty)
                return;


            string delta = SolneNo.Update.UpdateControl.Util.XmlManager.getAttribute("Main/VersionInfo", "Delta", path);
            string project = SolneNo.Update.UpdateControl.Util.XmlManager.getAttribute("Main/VersionInfo", "Project", path);
            string package = SolneNo.Update.UpdateControl.Util.XmlManager.getAttribute("Main/VersionInfo", "Package", path);
            // Package "P", Project "2" and Delta "5" give "P;2;5". Missing attributes still keep
            // their slot, unlike the registry-built install version.
            m_updateVersion = package + ";" + project + ";" + delta;
        }

      
        /// <summary>
        /// Value names read from the product's update registry key by Initialize and GetPath.
        /// </summary>
        static String REG_KEY_PRODUCTNAME = "ProductName";
        static String REG_KEY_PRODUCT = "Product";
        static String REG_KEY_PROJECT = "Project";
        static String REG_KEY_Delta = "Delta";
        static String REG_KEY_PRODUCTPATH = "ProductPath";
        static String REG_KEY_PATH = "Path";
        static String REG_KEY_UPDATEVERSION = "UpdateVersion";

        private UpdateServerResult m_error;
        /// <summary>
        /// Filled only by SetCDN through the protocol.
        /// </summary>
        private int m_delayTime;
        private bool m_newRelease;
        private FilterInterface m_filter;
        /// <summary>
        /// The engine-side entry this item was copied from in GetProductList; it is passed back to
        /// the filter by the Except setter.
        /// </summary>
        private object m_referenceEngineItem;
        private bool m_except;
        private string m_oldVersion = string.Empty;
        private string m_newVersion = string.Empty;
    }

    
    /// <summary>
    /// Holds a package name, its update-info URI and the Product records added to it.
    /// </summary>
    public class InstallItem
    {
        public InstallItem()
        {

        }

        public void SetPackageName(string Name)
        {
            m_Name = Name;
        }

        public string GetPackageName()
        {
            return m_Name;
        }

        public void SetUpdateInfoUri(System.Uri updateInfo)
        {
            m_updateInfoUri = updateInfo;
        }

        public System.Uri GetUpdateInfoUri()
        {
            return m_updateInfoUri;
        }

        public void AddProduct(string Name, string Version, System.Uri updateInfo, bool visible)
        {
            Product product = new Product(Name, Version, updateInfo, visible);
            m_ProductList.Add(product);
        }



        /// <summary>
        /// Returns the stored list itself, not a copy, so callers that change it change this item.
        /// </summary>
        public List<Product> GetProductList()
        {
            return m_ProductList;
        }

        


        private System.Uri m_updateInfoUri;
        private string m_Name = string.Empty;
        private List<Product> m_ProductList = new List<Product>();

    }



    /// <summary>
    /// One product entry with a name, a visibility flag, an update-info URI and a normalized
    /// version string.
    /// </summary>
    public class Product
    {
        public Product(string Name, string Version, System.Uri updateInfo, bool visible)
        {
            m_Name = Name;
            m_updateInfoUri = updateInfo;
            m_Visible = visible;
            

            // Spaces are removed, then commas become dots, so "1, 0, 2" becomes "1,0,2" and then
            // "1.0.2". A null version becomes "0".
            if (Version != null)
            {
                Version = Version.Replace(" ", "");
                Version = Version.Replace(",", ".");
            }
            else
                Version = "0";

            m_InstallVersion = Version;
            
        }

        public System.Uri GetUpdateInfoUri()
        {
            return m_updateInfoUri;
        }

        public string GetProductName()
        {
            return m_Name;
        }

        public string GetNewVersion()
        {
            return m_InstallVersion;
        }
       
        public bool isShow()
        {
            return m_Visible;
        }

        
        private string m_Name = string.Empty;
        private string m_InstallVersion = string.Empty;
        private System.Uri m_updateInfoUri;
        
        private bool m_Visible = true;
    }
}
