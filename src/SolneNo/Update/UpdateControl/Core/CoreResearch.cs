/*
 * Works out which installed products need patching. GetUpdateList loads the installed items, asks
 * the server whether everything is already current, and, if not, downloads the main configuration.
 * It then walks its Precedence entries in order. MakeUpdateList pairs each entry with a matching
 * installed item and removes that item from m_installed. A filter for the item is prepared through
 * the shared m_protocol, and the item is kept only if the filter reports products. A self-update
 * package replaces the whole list and ends the walk. MakeNewList then appends NewRelease products.
 * SetProtocol must run first, because m_protocol is dereferenced without a check.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using SolneNo.Update.UpdateControl.Filter;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Util;

namespace SolneNo.Update.UpdateControl.Core
{
	/// <summary>
	/// Summary description for CoreResearch.
	/// </summary>
	///
	internal class CoreResearch: CoreCommon
	{
		/// <summary>
		/// Installed items for the current run. Matched entries are removed, so a product is paired
		/// with at most one Precedence entry.
		/// </summary>
		private ArrayList m_installed;
		private ProtocolBase m_protocol;
		/// <summary>
		/// Set when any filter's Prepare returns OK_Delay. An empty result is then reported as
		/// OK_Delay rather than Success_No_Update.
		/// </summary>
		private bool m_network_fail = false;

		/// <summary>
		/// Must be called before GetUpdateList or GetUpdateInfo, which both use m_protocol without
		/// a null check.
		/// </summary>
		public void SetProtocol(ProtocolBase protocol)
		{
			m_protocol = protocol;
		}

		/// <summary>
		/// Returns OK and leaves both ref arguments as they were.
		/// </summary>
		public UpdateServerResult GetUpdateList_(	ProtocolBase protocol, 
														ref ArrayList PackageList,
														ref string updateXmlPath)
		{
			return UpdateServerResult.OK;
		}

		public UpdateServerResult GetUpdateList(	ProtocolBase protocol, 
														ref ArrayList PackageList,
														ref string updateXmlPath)
		{
			UpdateLog.WriteLog(true, "DEBUG: Entering CoreResearch.GetUpdateList()");

			// 업데이트를 강제 종료..
			if (IsAbortedRun())
				return UpdateServerResult.Error_UserAbort;

			// 설치된 상품 리스트
			m_installed = GetInstalledInfo();

			UpdateServerResult ret;
			int delayTime = 0;
			bool noUpdate = false;
			// Only OK and OK_Delay continue into the switch body. Any other result falls through
			// to the final return unchanged.
			ret = IsLatestAll(protocol, m_installed, ref delayTime, ref noUpdate);

			switch (ret)
			{
				case UpdateServerResult.OK:
				case UpdateServerResult.OK_Delay:
				if (noUpdate)
				{
                    UpdateLog.WriteLog(true, "DEBUG: Leaving CoreResearch.GetUpdateList() result success_no_update");
                    
                    return UpdateServerResult.Success_No_Update;
				}

				////// 우선순위 읽어서 패치 리스트 만들기
				// System configuration file 다운로드
				UpdateLog.WriteLog(true, "DEBUG: Process CoreResearch.GetUpdateList() download hupdate.cab");
				// The download goes through m_protocol, not the protocol argument, and writes the
				// local configuration path back into updateXmlPath for the caller.
				ret = GetDownloadMainConfig(m_protocol, ref updateXmlPath);
				if (ret != UpdateServerResult.OK)
				{
					return ret;
				}

				XmlNodeList xnList = null;
				xnList = XmlManager.getNodes("Main/Precedence", updateXmlPath );

                // With no Precedence entries, the result is Success_No_Update and MakeNewList is
                // skipped.
                if ( xnList.Count == 0 )
                {
                    UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). xnList.Count == 0. Returning UpdateServerResult.Success_No_Update");
                    return UpdateServerResult.Success_No_Update;
                }
				
				// Cleared before the walk so that only this run's Prepare results decide OK_Delay.
				m_network_fail = false;

				foreach (XmlNode xn in xnList)
				{	
					UpdateItem package = null;
					string name = XmlManager.getAttribute(xn, "Name");

					// Returns OK with package still null when no installed item matches the name,
					// so such entries are skipped silently.
					ret = MakeUpdateList(updateXmlPath, name, ref package, protocol);
					if (ret != UpdateServerResult.OK)
					{
						UpdateLog.WriteLog("MakeUpdateList Fail", ret);
						EventManager.GetInstance().RaiseNotifyEvent(ret, UpdateControlEventArgs.States.Error);
						return ret;
					}

					if (package != null)
					{
						UpdateLog.WriteLog("MakePackage Success", package.GetName());
						if (package.m_isLatest != true)
						{
							if (IsAbortedRun())
								return UpdateServerResult.Error_UserAbort;

							// MakeUpdateList already tried to create a filter. If none is
							// attached, another is tried here, and the entry is skipped when that
							// also fails.
							FilterInterface theEngine = package.GetFilter();
							if (theEngine == null)
							{
								theEngine = CreateFilter(m_protocol, package);
								if (theEngine == null)										// 원하는 엔진이 없다..
								{
									UpdateLog.WriteLog("DEBUG: in CoreResearch.GetUpdateList(). Cannot create engine", package.GetProduct());
									continue;
								}
							}

							// The CDN and key are set on the shared protocol before Prepare, so
							// each filter prepares against its own package's source.
							m_protocol.SetCDN(package.GetCDN());
							m_protocol.SetKey(package.GetKey());

							// A failed Prepare only logs the error and moves on. Its result in ret
							// is overwritten after the loop unless a self-update was found.
							ret = theEngine.Prepare(m_protocol);
							if( ret != UpdateServerResult.OK )
							{
								if (ret == UpdateServerResult.OK_Delay)
								{
									UpdateLog.WriteLog(string.Format("DEBUG: in CoreResearch.GetUpdateList(). result == UpdateServerResult.OK_Delay",
										package.GetProduct()), ret);

									m_network_fail = true;
								}
								UpdateLog.WriteLog(string.Format("Invalid update product ({0})", package.GetProduct()), ret);
							}
							else if (theEngine.GetProductList().Count == 0)
							{
								UpdateLog.WriteLog(string.Format("No update product ({0})", package.GetProduct()), theEngine.GetProductList().Count);
							}
							else
							{
								PackageList.Add(package);
								UpdateLog.WriteLog("Add update list", package.GetProduct());
								// Example: entries A, B, C where A is added and B is a
								// self-update. The list becomes just [B], C is never examined, and
								// ret stays OK_SelfUpdate.
								if (theEngine.GetSelfUpdate())
								{
									ret = UpdateServerResult.OK_SelfUpdate;
									PackageList.Clear();
									UpdateLog.WriteLog("Clear update list", ret);
									PackageList.Add(package);
									UpdateLog.WriteLog(string.Format("Add SelfUpdate product ({0})", package.GetProduct()), theEngine.GetProductList().Count);

									if (theEngine.GetOnlySelfUpdate())
									{
										ret = UpdateServerResult.OK_OnlySelfUpdate;
									}
									break;
								}
							}
						}
					}
				}

				// Example: no packages and one Prepare returned OK_Delay gives OK_Delay. No
				// packages and no delay gives Success_No_Update.
				if (ret != UpdateServerResult.OK_SelfUpdate && ret != UpdateServerResult.OK_OnlySelfUpdate)
				{
					if (PackageList.Count > 0)
					{
						ret = UpdateServerResult.OK;
					}
					else
					{
						if(m_network_fail)
						{
							UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). " +
								"this.m_network_fail == true. Returning UpdateServerResult.OK_Delay");
							ret = UpdateServerResult.OK_Delay;
						}
						else
						{
							UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). " +
								"m_network_fail == false. Returning UpdateServerResult.Success_No_Update");
							ret = UpdateServerResult.Success_No_Update;
						}					
					}
					if(ret == UpdateServerResult.Success_No_Update)
					{
                        UpdateLog.WriteLog(true, "DEBUG: in CoreResearch.GetUpdateList(). PackageList.Count == 0");
					}
				}

				// Runs after self-update too, so NewRelease items can follow the single
				// self-update package.
				MakeNewList(updateXmlPath, ref PackageList);

				if (IsAbortedRun())
					return UpdateServerResult.Error_UserAbort;

				UpdateLog.WriteLog(true, "DEBUG: Leaving CoreResearch.GetUpdateList()");
				return ret;
			}
			// Server results other than OK and OK_Delay reach here and are returned as they are.
			UpdateLog.WriteLog(true, "DEBUG: Leaving CoreResearch.GetUpdateList() result != ok, ok_delay");
			return ret;    // Server packet error..

		}

		public void GetUpdateInfo( ref UpdateInfo info )
		{
			if( info == null )
				return;

			// The front notice is a fixed string. The three notice URLs come from the protocol's
			// CDN entries.
			string frontNotice = 
                "http://www.vendor.example/viewer/notice/index.html";
			string updateHtmlUrl = "";
			string selectHtmlUrl = "";
			string endHtmlUrl = "";
			string encKey = "";
			int delayTime = 0;

			// encKey and delayTime are shared scratch values. Each call overwrites them, and they
			// are discarded.
			m_protocol.GetCDN("FrontNotice", ref updateHtmlUrl, ref encKey, ref delayTime);
			m_protocol.GetCDN("SelectNotice", ref selectHtmlUrl, ref encKey, ref delayTime);
			m_protocol.GetCDN("EndNotice", ref endHtmlUrl, ref encKey, ref delayTime);

			info.SetFrontNotice(frontNotice);
			info.SetFrontNoticeUrl(updateHtmlUrl);
			info.SetSelectNoticeUrl(selectHtmlUrl);
			info.SetEndNoticeUrl(endHtmlUrl);
		}


		private UpdateServerResult MakeUpdateList(	string updateXmlPath,
													string productName,
													ref UpdateItem package,
													ProtocolBase protocol
													)
		{
			// An empty path yields Not_Set. Any other path returns OK whether or not a match was
			// found.
			if (updateXmlPath == string.Empty)
				return UpdateServerResult.Not_Set;

			// Install된 상품 리스트 (정규화된 INFO 파일 + 설치된 버전 + Product Name).
			foreach ( UpdateItem item in m_installed)
			{
				// An item qualifies only when its update version string equals "10.0", its product
				// equals the Precedence name, and it is not already latest.
				if ((item.GetUpdateVersion() == "10.0") && productName == item.GetProduct() && item.m_isLatest != true)	// 이미 최신 버전 적용된 상품은 skip..
				{
					// UpdateInfo Uri
					string uriStr = string.Empty;
					CommonMethods.GetUpdateInfoUri(updateXmlPath, item.GetProduct(), m_installed, ref uriStr);

					Uri uri = null;
					uriStr = CommonMethods.SelectInfoUriLanguage(uriStr);

					// TryCreate leaves uri null for a malformed or relative string, and the item
					// then keeps its previous URI.
					Uri.TryCreate(uriStr, UriKind.Absolute, out uri);
					if (uri != null)
					{
						item.SetUpdaetInfoUri(uri);
					}

					string xml = string.Empty;
                    // The sub-directory is cleared before CreateFilter so that an earlier item's
                    // setting does not carry over.
                    m_protocol.SetSubDirectory(string.Empty);
					FilterInterface engine = CreateFilter(m_protocol, item, out xml);
                    
					if ( engine == null )
					{
						UpdateLog.WriteLog("DEBUG: in CoreResearch.MakeUpdateList(). Cannot create engine", item.GetProduct());
						// The next installed item is tried. If none succeeds, package stays null.
						continue;
					}
					
					m_protocol.SetCDN(item.GetCDN());
					m_protocol.SetKey(item.GetKey());

					// 필요하다면 hup.cab을 임시 폴더에 풀고 정규화된 .INF 파일을 item에 Set 한다..
					item.SetInfoFromXml(xml);

					package = item;
					// Removing from the ArrayList inside foreach is only allowed because the loop
					// breaks right away. Continuing to enumerate would throw.
					m_installed.Remove(item);    // 정보가 패치 리스트에 들어갔으면 더 찾을 필요 없다..
					break;
				}
			}
			return UpdateServerResult.OK;
		}


		private void MakeNewList(string updateXmlPath, ref ArrayList packageList)
		{
			XmlNodeList xnList = null;
			// Each NewRelease name that is not empty and not already a package's product becomes a
			// new package. Duplicates are matched by exact product string.
			xnList = XmlManager.getNodes("Main/NewRelease", updateXmlPath);
			foreach (XmlNode xn in xnList)
			{
				string name = XmlManager.getAttribute(xn, "Name");
				if (name == string.Empty)
					continue;

				bool bDuplicated = false;
				foreach (UpdateItem item in packageList)
				{
					if (item.GetProduct() == name)
					{
						bDuplicated = true;
						break;
					}
				}
				
				if (!bDuplicated)
				{
					UpdateItem package = new UpdateItem();
					package.InitializeNewPackage(name, updateXmlPath);

					Uri uri = null;
					// The UpdateInfo URI is read from the configuration file as INI. An unparsable
					// value leaves uri null, and null is passed on.
					string uri_str = INIManager.GetString(_IniMain.Section.UpdateInfoPath, name, "", updateXmlPath);    // UpdateInfo Uri
					Uri.TryCreate(uri_str, UriKind.Absolute, out uri);

					package.SetUpdaetInfoUri(uri);

					packageList.Add(package);
				}

			}
		}

		private void MakeUpdateList_Old(string updateIniPath, string precedenceSection, ref ArrayList packageList)
		{
			// OldPackageCount gives how many indexed keys (OldPackage0, OldPackage1, and so on) to
			// read from the section. Empty labels are skipped.
			int oldPackageCount = INIManager.GetInt(precedenceSection, _IniMain.Key.OldPackageCount, 0, updateIniPath);

			for (int i = 0; i < oldPackageCount; i++)
			{
				string oldPackageLabel = INIManager.GetString(precedenceSection, _IniMain.Key.OldPackage.ToString() + i.ToString(), string.Empty, updateIniPath);
				if (oldPackageLabel == string.Empty) continue;

				ArrayList removeList = new ArrayList();
				UpdateItem oldPackage = new UpdateItem();
				oldPackage.Initialize(oldPackageLabel, updateIniPath);

				foreach (UpdateItem item in m_installed)
				{
					// An installed product belongs to this old package when the label's section
					// holds a non-empty version for it.
					string sVersion = INIManager.GetString(oldPackageLabel, item.GetProduct(), string.Empty, updateIniPath);

					if (sVersion != string.Empty)
					{
						// The filter is created once per old package. If creation fails, the
						// product is not collected and the next product retries.
						FilterInterface engine = oldPackage.GetFilter();
						if (engine == null)
						{
							string xml = string.Empty;
							engine = CreateFilter(m_protocol, oldPackage, out xml);
							if (engine == null)
							{
								UpdateLog.WriteLog("Can not create engine", oldPackage.GetProduct());
								continue;
							}
							oldPackage.SetInfoFromXml(xml);
						}
						// Matches are collected and removed after the loop, because removing from
						// m_installed inside its own foreach would break enumeration.
						removeList.Add(item);
					}
				}

				// The old package is added only if a filter was created. Its matched installed
				// items are then dropped from m_installed.
				if (oldPackage.GetFilter() != null)
				{
					Uri uri = null;
					string uri_str = INIManager.GetString(_IniMain.Section.UpdateInfoPath, oldPackageLabel, "", updateIniPath);    // UpdateInfo Uri
					Uri.TryCreate(uri_str, UriKind.Absolute, out uri);
					if (uri != null)
					{
						oldPackage.SetUpdaetInfoUri(uri);
					}

					packageList.Add(oldPackage);
					foreach (object obj in removeList)
					{
						m_installed.Remove(obj);			// 정보가 패치 리스트에 들어갔으면 더 찾을 필요 없다..
					}
					removeList.Clear();
				}
			}
		}
	}
}
