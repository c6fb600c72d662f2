/*
 * Checks a downloaded delta configuration XML against the package being updated and, when they
 * match, builds a DeltaProductList of the updates to apply. Prepare must run first, because it
 * fills the product list and the self-update flags that GetProductList, GetSelfUpdate,
 * GetOnlySelfUpdate and ExceptItem read later. IsSameVersion works independently: it compares the
 * XML's project name and delta number with the values stored under the update registry key to
 * decide whether the installed version is already current.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using SolneNo.Update.UpdateControl.Core;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Util;
using Microsoft.Win32;

namespace SolneNo.Update.UpdateControl.Filter.Delta
{
    class ConfigFilterDelta : FilterInterface
    {
        string m_packageName;
        string m_downloadPath;
        string m_xmlPath;
        ProductListBase m_productList;
        /// <summary>
        /// Passed through unchanged to DeltaProductList when Prepare builds it.
        /// </summary>
        bool m_newPackage;
        bool m_SelfUpdate;
        bool m_OnlySelfUpdate;

        public ConfigFilterDelta(string downloadPath, string xmlPath, string packageName, bool newPackage)
        {
            m_downloadPath = downloadPath;
            m_xmlPath = xmlPath;
            m_packageName = packageName;
            m_newPackage = newPackage;
        }

        public override UpdateServerResult Prepare(ProtocolBase protocol)
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering ConfigFilterDelta.Prepare()", UpdateServerResult.OK);

            string packageInConfigXml = XmlManager.getAttribute("Main/VersionInfo", "Package", m_xmlPath);
            // An empty package name is rejected even when the XML attribute is also empty, so an
            // unnamed package never matches.
            if (packageInConfigXml != m_packageName || m_packageName.Length == 0)
            {
                return UpdateServerResult.Error_Invalid_Xml_Config;
            }

            m_productList = new DeltaProductList(protocol, packageInConfigXml, m_newPackage, m_xmlPath, m_downloadPath);
            // An empty list means there is nothing to install and gives Success_No_Update. If the
            // list reports a network failure, OK_Delay is returned instead.
            if (m_productList.Count == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in ConfigFilterDelta.Prepare(). m_productList.Count == 0", UpdateServerResult.OK);
                if (m_productList.m_network_fail)
                {
                    UpdateLog.WriteLog(true, "DEBUG: in ConfigFilterDelta.Prepare(). m_productList.m_network_fail == true", UpdateServerResult.OK);
                    return UpdateServerResult.OK_Delay;
                }

                return UpdateServerResult.Success_No_Update;
            }
            else
            {
                // The self-update flags are set only when the list holds exactly one item. With
                // two or more products, both flags stay false.
                if (m_productList.Count == 1)
                {
                    DeltaProductItem p = (DeltaProductItem)m_productList[0];
                    if (p.GetSelfUpdate())
                    {
                        m_SelfUpdate = true;
                    }
                    if (m_productList.GetOnlySelfUpdate())
                    {
                        m_OnlySelfUpdate = true;
                    }
                }
            }

            return UpdateServerResult.OK;
        }

        public override ProductListBase GetProductList()
        {
            return m_productList;
        }

        public override bool GetSelfUpdate()
        {
            return m_SelfUpdate;
        }

        public override bool GetOnlySelfUpdate()
        {
            return m_OnlySelfUpdate;
        }

        public override bool IsSameVersion(ProtocolBase protocol)
        {
            RegistryKey key = null;
            RegistryConfig.OpenUpdateHKLM(ref key, "Update");
            string projectInConfigXml = string.Empty;
            string projectInRegKey = string.Empty;

            projectInConfigXml = XmlManager.getAttribute("Main/VersionInfo", "Project", m_xmlPath);
            if (key != null)
            {
                object val = key.GetValue(_RegistryPackage.Key.Project.ToString());
                if (val != null)
                    projectInRegKey = val.ToString();
            }

            // A missing registry key or Project value leaves projectInRegKey empty, which counts
            // as a different version and returns false. The key is closed before returning.
            if (projectInConfigXml != projectInRegKey || projectInRegKey == string.Empty)
            {
                if (key != null)
                    key.Close();
                return false;
            }

            if (projectInConfigXml == string.Empty)
            {
                key.Close();
                return true;
            }

            int deltaRegKey = 0;
            string deltaConfigStr = XmlManager.getAttribute("Main/VersionInfo", "Delta", m_xmlPath);
            // int.Parse throws if the Delta attribute is not an integer. The registry value below
            // is parsed the same way.
            int deltaConfig = int.Parse(deltaConfigStr);

            if (key != null)
            {
                object val = key.GetValue(_RegistryPackage.Key.Delta.ToString());
                if (val != null)
                    deltaRegKey = int.Parse(val.ToString());
                key.Close();
            }

            // The installed delta counts as current when it is at least the configured one:
            // registry 5 against config 4 returns true, and registry 3 against config 4 returns
            // false. A key without a Delta value leaves deltaRegKey at 0.
            if (deltaRegKey >= deltaConfig)
            {
                return true;
            }

            return false;
        }

        public override void ExceptItem(Object removeSelect, bool except)
        {
            // Objects that are not in the product list are ignored. For listed items, the remove
            // mark is set or cleared according to except.
            if (m_productList.IndexOf(removeSelect) >= 0)
            {
                DeltaProductItem item = removeSelect as DeltaProductItem;
                item.EnableRemoveMark(except);
            }
        }

    }


}
