/*
 * Builds the list of products that a delta update can apply, reading a package description XML at
 * path together with the update registry keys in the local machine hive. DeltaProductList reads
 * the package's registered project and delta, then constructs a DeltaProductItem for each child of
 * Main/Product. Each item works out its installed state, display name, versions and the range of
 * delta phases it still needs. VerifyConfig then downloads each phase's product cab from the
 * server and checks that every listed file exists, narrowing the end of the range and summing
 * download counts and sizes. After installation, WriteUpdateVersion stores each product's project
 * and last delta in the registry, which SetDeltaIndex reads back as the starting point of the next
 * run.
 */
using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Util;
using SolneNo.Update.UpdateControl.Core;
using Path = SolneNo.Update.UpdateControl.Util.Path;

namespace SolneNo.Update.UpdateControl.Filter.Delta
{
	/// <summary>
	/// One product of the package. Both stored delta indexes are a delta number plus one, and a
	/// begin of 0 means the range starts at the main package.
	/// </summary>
	class DeltaProductItem : IPrdocutItemBase
	{
		public DeltaProductItem( string productName,
								int beginDeltaIdx,
								string path ) 
		{
			//++++++++ INIT ++
			m_productName = productName;
			// The setters share fields, so their order matters: SetUpdateType marks a new release
			// only when m_installed, set here, is false.
			SetRegistryInfo( path );		// flags : installed
			SetName(path);
			// NewVersion is read again here, so m_newVersion is set even when SetRegistryInfo
			// found no installed file.
			SetNewFileVersion( path );
			SetSelfUpdate( path );
			SetProject( path );
			SetUpdateType( path );
			SetShow( path );
			SetDeltaIndex( path );
			// The XML UserSelect value is only a default that the rules below override. A new
			// release that is not installed becomes selectable, an always-update product never is,
			// a selectable product is always shown, and an addition is forced selectable and
			// shown.
			SetEnableUserSelect( path );
			SetUpdateInfo( path );
			SetUpdateInfoUrl( path );
			//
			if( m_newRelease == true && m_installed == false )
				m_userSelect = true;
			if( m_alwaysUpdate == true )
				m_userSelect = false;
			if( m_userSelect == true )
				m_show = true;
			//
			if( m_addition == true ) {
				m_userSelect = true;
				m_show = true;
			}
			//
			if( m_installedPath == string.Empty &&
				m_newRelease == false &&
				m_installed == false ) {
				//    	
				string registRootPath;
				// When nothing so far supplied an installed path, a product that is neither new
				// nor installed falls back to the Path value on the package key itself.
				Microsoft.Win32.RegistryKey registryKey = null;
				registRootPath = XmlManager.getAttribute( "Main/VersionInfo", "Package", path );
				RegistryConfig.OpenUpdateHKLM( ref registryKey, registRootPath );
				if( registryKey != null ) {
					object objPath = registryKey.GetValue(_RegistryProduct.Key.Path.ToString());
					if( objPath != null ) {
						m_installedPath = objPath.ToString();
					}
					registryKey.Close();
				}
			}
		}
		// GetSet
		public virtual string		GetProductName()		{ return m_productName;		}
		public virtual bool			IsEnableUserSelect()	{ return m_userSelect;		}		
		/// <summary>
		/// Example: a stored begin of 3 (Begin "Delta2") gives 2, and VerifyConfig starts checking
		/// at Delta3. A stored begin of 0 or 1 both give 0.
		/// </summary>
		public virtual int			GetBeginDeltaIndex()	
		{ 
			int index = m_beginDeltaIndex - 1;
			if( index < 0 )
				index = 0;
			//
			return index;		
		}
		public virtual int			GetEndDeltaIndex()		
		{
			// Returns the last delta number in range. When m_endDeltaIndex is 0, because End names
			// the project itself, this is -1.
			return m_endDeltaIndex-1; 
		}
		public virtual int			GetBeginDeltaOrgIndex()	{ return m_beginDeltaIndex;	}
		public virtual int			GetEndDeltaOrgIndex()	{ return m_endDeltaIndex;	}
		public virtual string		GetProject()			{ return m_project;			}
		// Get
		public virtual bool			IsPossibleMain()
		{
			// A begin of 0 means Begin named the project and no installed delta moved it, so
			// VerifyConfig checks the main package first.
			if( m_beginDeltaIndex == 0 )
				return true;
			//
			return false;
		}
		public virtual bool			IsInstalled()			{ return m_installed;		}
		public virtual bool			IsNewReleae()			{ return m_newRelease;		}
		public virtual string		GetName()				{ return m_name; 			}
		//
		public virtual void			EnableRemoveMark( bool enable )	{ m_enableRemoveMark = enable;				}
		public virtual bool			IsRemoveMark()				{ return m_enableRemoveMark;				}
		public virtual string		GetInstalledPath()			{ return m_installedPath; 					}
		//
		public virtual int			GetDownloadCount()			{ return m_downloadCount;					}
		public virtual long			GetDownloadSize()			{ return m_downloadSize;					}
		public virtual bool			IsAlwaysUpdate()			{ return m_alwaysUpdate;					}
		public virtual bool			IsShowItem()				{ return m_show;							}
		public virtual string		GetUpdateInfo()				{ return m_updateinfo;						}
		public virtual bool			IsAddition()				{ return m_addition;						}
		public virtual Uri			GetUpdateInfoUri()			{ return m_updateInfoUri;					}
		public virtual string		GetOldVersion()				{ return m_oldVersion;						}
		public virtual string		GetNewVersion()				{ return m_newVersion;						}
		public virtual bool			GetSelfUpdate()				{ return m_SelfUpdate;						}
		//
		private void SetDeltaIndex( string path )
		{
			// Turns Begin and End, which hold either the project name or the delta key name
			// followed by a number, into stored indexes. Example with project P: Begin "Delta2"
			// gives 3 and End "Delta5" gives 6.
			string temp;
			string deltaPrefix;
			string projectStr;
			//
			projectStr = XmlManager.getAttribute( "Main/Product/" + m_productName, "Project",	path );
			// Enum member name used as the prefix of the numbers in Begin and End.
			deltaPrefix = _IniPackage.Key.Delta.ToString();
			//
			m_beginDeltaIndex = 0;
			//
			temp = XmlManager.getAttribute( "Main/Product/" + m_productName, "End",	path );
			// m_endDeltaIndex is set again after the registry step, where it takes its final
			// value.
			if( temp != projectStr )
				m_endDeltaIndex = int.Parse( temp.Substring( deltaPrefix.Length ) ) + 1;
			//
			temp = XmlManager.getAttribute( "Main/Product/" + m_productName, "Begin",	path );
			if( temp == projectStr )
				m_beginDeltaIndex = 0;
			else
			{
				// A Begin no longer than the prefix leaves the begin at 0.
				if( deltaPrefix.Length < temp.Length )
				{
					// 설치된 delta 값
					m_beginDeltaIndex = int.Parse( temp.Substring( deltaPrefix.Length ) ) + 1;
				}
			}
			//
			string registRootPath;
			// The installed delta counts only when the product's registered project equals this
			// XML's project. The begin then moves past it: installed Delta 4 turns a begin of 3 or
			// 4 into 5, while a begin of 5 or more stays.
			registRootPath = XmlManager.getAttribute( "Main/VersionInfo", "Package", path ); 
			if( registRootPath != string.Empty ) {
				Microsoft.Win32.RegistryKey registryKey = null;
				RegistryConfig.OpenUpdateHKLM(ref registryKey, registRootPath + @"\" + m_productName);
				if( registryKey != null ) {
					//
					object objValue = registryKey.GetValue(_RegistryProduct.Key.Project.ToString());
					if( objValue != null && objValue.ToString() == projectStr ) {
						objValue = registryKey.GetValue(_RegistryProduct.Key.Delta.ToString());
						if( objValue != null ) {
							//
							int installedEndDelta = int.Parse( objValue.ToString() );
							if( m_beginDeltaIndex <= installedEndDelta ) {
								m_beginDeltaIndex = installedEndDelta + 1;
							}
						}
					}
					registryKey.Close();
				}
			}
			// End naming the project means no delta is needed, so the end is 0 and
			// GetEndDeltaIndex yields -1.
			temp = XmlManager.getAttribute( "Main/Product/" + m_productName, "End",	path );
			if( temp == projectStr )
			{
				m_endDeltaIndex = 0;
				return;
			}
			//
			if( deltaPrefix.Length < temp.Length )
			{
				m_endDeltaIndex = int.Parse( temp.Substring( deltaPrefix.Length ) ) + 1;
			}
		}
		//
		private void SetEnableUserSelect(string path) {
			string valueStr = XmlManager.getAttribute("Main/Product/" + m_productName, "UserSelect", path);
			// Any value other than the Disable name, including an empty attribute, enables user
			// selection.
			m_userSelect = (_IniPackage.Value.Disable.ToString() == valueStr ? false : true);
		}
		/// <summary>
		/// Marks the product installed only when the product key holds a FilePath value whose file
		/// exists. On any miss it returns early with m_installed false and takes no installed path
		/// from this key.
		/// </summary>
		private void SetRegistryInfo( string path )
		{
			string registRootPath;
			//
			registRootPath = XmlManager.getAttribute( "Main/VersionInfo", "Package", path ); 
			Microsoft.Win32.RegistryKey registryKey = null;
			RegistryConfig.OpenUpdateHKLM(ref registryKey, registRootPath + @"\" + m_productName );
			if( registryKey != null ) {
				object objValue = registryKey.GetValue( _RegistryProduct.Key.FilePath.ToString() );
				if( objValue != null )
				{
					if( SetFileVersionInfo( path, objValue.ToString() ) == true )	m_installed = true;
					else															{ m_installed = false;	registryKey.Close();	return;}
				}
				else { m_installed = false;	registryKey.Close();	return;	}
				//
				objValue = registryKey.GetValue( _RegistryProduct.Key.Path.ToString() );
				// Without a Path value on the product key, the Path value on the package key is
				// used instead.
				if( objValue != null )
					m_installedPath = objValue.ToString();
				else
				{
					// 지원하지 않는 VersionInfo.ini to Registy ( V1.1
					Microsoft.Win32.RegistryKey registryKeyPackage = null;
					RegistryConfig.OpenUpdateHKLM(ref registryKeyPackage, registRootPath);
					if( registryKeyPackage != null ) {
						objValue = registryKeyPackage.GetValue(_RegistryProduct.Key.Path.ToString());
						if( objValue != null ) {
							m_installedPath = objValue.ToString();
						}
						registryKeyPackage.Close();
					}
				}
				registryKey.Close();
			}
			else
				m_installed = false;
		}
		//
		private bool SetFileVersionInfo( string path, string filePath )
		{
			// Returns false only when the file is missing. A file without version resources still
			// counts as installed, with old version "0".
			FileInfo theFile = new FileInfo( filePath );
			if( theFile.Exists == true )
			{
				FileVersionInfo theFileInfo = FileVersionInfo.GetVersionInfo( theFile.FullName );
				// 파일 버전이 없으면 설치된 파일이 없는 것으로 해야 함.
				if( theFileInfo.FileVersion == null )
				{
					m_oldVersion = "0";
					m_newVersion = XmlManager.getAttribute( "Main/Product/"+  m_productName, "NewVersion",	path );
					return true;
				}
				//
				m_oldVersion = theFileInfo.FileVersion;		
				m_oldVersion = m_oldVersion.Replace( ",", ".");
				m_oldVersion = m_oldVersion.Replace( " ", "");
				//
				m_newVersion = XmlManager.getAttribute( "Main/Product/"+  m_productName, "NewVersion",	path );
			}
			else
				return false;
			//
			return true;
		}
		//
		private void SetProject( string path )
		{
			m_project = XmlManager.getAttribute( "Main/Product/" + m_productName, "Project",	path );
		}
		//
		private void SetName( string path )
		{
			string registRootPath;
			Microsoft.Win32.RegistryKey registryKey = null;
			object objValue = null;
			string value = String.Empty ;
			//
			registRootPath = XmlManager.getAttribute( "Main/VersionInfo", "Package", path ); 
			RegistryConfig.OpenUpdateHKLM(ref registryKey, registRootPath + @"\" + m_productName);
			if( registryKey != null ) {
				// check nation code
				Microsoft.Win32.RegistryKey registryKeyAmerica = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\ExecuteOption100");
				if( registryKeyAmerica != null ) {
					objValue = registryKeyAmerica.GetValue("NorthAmerica");
					registryKeyAmerica.Close();
				}
				//
				if( objValue != null ) {
					value = "Name_Enu";						
				}
				else {
					Microsoft.Win32.RegistryKey registryKeyLocales = Registry.CurrentUser.OpenSubKey(@"Software\TALRETEC\Global Settings\10.0\User Locales");
					Microsoft.Win32.RegistryKey registryKeyLocalesLocalMachine = Registry.LocalMachine.OpenSubKey(@"Software\TALRETEC\Global Settings\10.0\User Locales");
					object userLcid = null;
					object machineLcid = null;
					System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InstalledUICulture;
					//
					if( registryKeyLocales != null ) {
						userLcid = registryKeyLocales.GetValue("LCID");
						registryKeyLocales.Close();
					}
					//
					if( registryKeyLocalesLocalMachine != null ) {
						machineLcid = registryKeyLocalesLocalMachine.GetValue("LCID");
						registryKeyLocalesLocalMachine.Close();
					}
					//
					int intLCIDValue = 0;
					// The LCID comes from the current user, then the machine, then the installed
					// UI culture. The casts expect DWORD registry values.
					if( userLcid == null && machineLcid == null ) {
						intLCIDValue = ci.LCID;
					}
					else if( userLcid != null ) {
						intLCIDValue = (int) userLcid;
					}
					else if( machineLcid != null ) {
						intLCIDValue = (int) machineLcid;
					}
					//
					switch( intLCIDValue ) {
						// Only LCID 0x0409 selects Name_Enu; every other LCID uses Name.
						case 0x0409:
							value = "Name_Enu";
							break;
						case 0x0412:
						default:
							value = "Name";
							break;
					}					
				}
				//
				objValue = null;
				// If the chosen value is missing, Name is tried. If the name is still empty at the
				// end, it falls back to the product key name.
				objValue = registryKey.GetValue(value);
				if( objValue != null ) {
					m_name = objValue.ToString();
				}else {
					// default
					objValue = registryKey.GetValue("Name");
					if( objValue != null ) {
						m_name = objValue.ToString();
					}
				}
				registryKey.Close();
			}
			//
			if( m_name.Length == 0 )
				m_name = m_productName;
		}
		//
		private void SetNewFileVersion( string path ) 
		{
			m_newVersion = XmlManager.getAttribute( "Main/Product/"+  m_productName, "NewVersion",	path );
		}
		//
		private void SetSelfUpdate( string path )
		{
			string valueStr = XmlManager.getAttribute( "Main/Product/" + m_productName, "SelfUpdate",	path );
			m_SelfUpdate = ( _IniPackage.Value.True.ToString() == valueStr ? true : false );
		}
		//
		private void SetUpdateType( string path )
		{
			// Only Always, New and Addition change anything; any other value, or an empty
			// attribute, leaves the product a plain update.
			m_alwaysUpdate = false;
			string valueStr = XmlManager.getAttribute( "Main/Product/" + m_productName, "Update", 	path );
			if( valueStr.Length > 0 )
			{
				if( _IniPackage.Value.Always.ToString() == valueStr )
				{
					m_alwaysUpdate = true;
					return;
				}
				if( _IniPackage.Value.New.ToString() == valueStr )
				{
					m_alwaysUpdate = false;
					// Relies on SetRegistryInfo having already set m_installed.
					if( m_installed == false )
						m_newRelease = true;
					//
					return;
				}
				if( _IniPackage.Value.Addition.ToString() == valueStr )
				{
					m_addition = true;
					return;
				}
			}
		}
		//
		private void SetShow( string path )
		{
			m_show = true;			
			//
			string valueStr = XmlManager.getAttribute( "Main/Product/" + m_productName, "Show", 	path );
			if( valueStr.Length > 0 )
			{
				// A case-insensitive match with the False name hides the item; any other value
				// keeps it shown.
				if( _IniPackage.Value.False.ToString().ToLower() == valueStr.ToLower() )
				{
					m_show = false;
					return;
				}
			}
		}
		//
		private void SetUpdateInfo( string path )
		{
			m_updateinfo = "";			
			//
			string valueStr = XmlManager.getAttribute( "Main/Product/" + m_productName, "UpdateInfo", 	path );
			if( valueStr.Length > 0 )
			{
				m_updateinfo = valueStr;
			}
		}
		//
		private void SetUpdateInfoUrl( string path ) 
		{
			string url = XmlManager.getAttribute( "Main/Product/" + m_productName, "Information" ,	path );
			//
			if( url != string.Empty ) {
				// On a malformed or relative URL, TryCreate leaves m_updateInfoUri null.
				Uri.TryCreate( url, UriKind.Absolute, out m_updateInfoUri );
			}
		}
		// 서버에 파일 유/무 확인		
		public bool VerifyConfig( ProtocolBase protocol )
		{
			UpdateLog.WriteLog(true, "DEBUG: Entering DeltaProductItem.VerifyConfig()", UpdateServerResult.OK);
			//
			m_network_fail = false;
			//
			if( protocol == null ) {
				UpdateLog.WriteLog(true, "DEBUG: in DeltaProductItem.VerifyConfig(). protocol == null", UpdateServerResult.OK);
				// This flag tells DeltaProductList that the failure came from having no protocol
				// rather than from missing files.
				m_network_fail = true;
				return false;
			}
			//
			int			iBeginIndex = GetBeginDeltaIndex();
			int			iEndIndex = m_endDeltaIndex - 1;
			bool		result;
				
			//
			if( IsPossibleMain() == true )
			{
				// A failed main check rejects the item outright. If no deltas follow, the main
				// check alone is enough.
				if( VerifyUpdateFile( protocol, _IniPackage.Section.Main.ToString()) == false ) {
					UpdateLog.WriteLog(true, "DEBUG: in DeltaProductItem.VerifyConfig(). VerifyUpdateFile() == false", UpdateServerResult.OK);
					return false;
				}
				// 시작 delta number '0'  이고 main 이면 계속 by pass 하도록 
				if( iEndIndex <= iBeginIndex )
					return true;
			}
			bool result_delta = false;
			// A failing delta does not stop the loop. Each success moves m_endDeltaIndex to that
			// number plus one, so Delta4 found and Delta5 missing leaves the end at 5.
			while( iBeginIndex < iEndIndex )
			{
				iBeginIndex++;
				//
				string iniKey = string.Empty;
				iniKey += String.Format( "{0}{1}", _IniPackage.Key.Delta, iBeginIndex );
				result = VerifyUpdateFile( protocol, iniKey );
				if( result == true ) {
					m_endDeltaIndex = iBeginIndex + 1;
					result_delta = true;
				}
			}
			// Without any verified delta the item fails, even if main was verified.
			if( result_delta == true ) {
				return true;
			}
			UpdateLog.WriteLog(true, "DEBUG: Leaving DeltaProductItem.VerifyConfig()", UpdateServerResult.OK);
			//
			return false;
		}
		//
		private bool VerifyUpdateFile( ProtocolBase protocol, string phase )
		{
			UpdateLog.WriteLog( true, "DEBUG: Entering DeltaProductItem.VerifyUpdateFile().", UpdateServerResult.OK );
			UpdateServerResult result;
			//
			// Get XML ITEM
			string downPath = Path.GetDownloadTempPath();
			Path.AddBackslash( ref downPath );	
			// Every phase reuses the same temp path, so the earlier cab is deleted before each
			// download.
			downPath = downPath + @"PrepareTemp\" + m_productName + @".cab";
			//
			if( File.Exists( downPath ) )
				File.Delete( downPath );
			protocol.SetSubDirectory( phase );
			result = protocol.DownloadFile( m_productName + @".cab", downPath );
			if( result != UpdateServerResult.OK ) {
				UpdateLog.WriteLog(true, "DEBUG: in DeltaProductItem.VerifyUpdateFile(). protocol.DownloadFile() != UpdateServerResult.OK", UpdateServerResult.OK);
				
				return false;
			}
			// The protocol's key is handed to XmlManager along with the downloaded file before its
			// nodes are read.
			string key = protocol.GetKey();
			XmlManager.addXml( downPath, key );
			//
			long downloadSize = 0;
			XmlNodeList downList = XmlManager.getNodes( "Main/DownLoad", downPath );
			string	filename;
			long	size;
			string	path;
			foreach( XmlNode node in downList ) {
				size = 0;
				path = string.Empty;
				filename = XmlManager.getAttribute( node, "Name" );
				path = string.Format( @"{0}/{1}", GetProductName(), filename );
				//
				if( path != @"TalretecUpdate/TalretecUpdate.cab" ) {
					if( !protocol.IsExist( path, out size ) )
					{
						UpdateLog.WriteLog(true, "DEBUG: in DeltaProductItem.VerifyUpdateFile(). protocol.IsExist() == false", UpdateServerResult.OK);
						return false;
					}
				}
				downloadSize += size;

				// For a self-update product, each file path overwrites the global, so the last
				// listed file wins.
				if( m_SelfUpdate == true )
					UpdateMain.m_SelfUpdateUri = path;
			}
			// Counts and sizes add up across every verified phase, main and deltas alike. A phase
			// that fails partway adds nothing.
			m_downloadCount += downList.Count;	// download file count
			m_downloadSize += downloadSize;		// download size count
			UpdateLog.WriteLog( true, "DEBUG: Leaving DeltaProductItem.VerifyUpdateFile().", UpdateServerResult.OK );
			return true;
		}
		//
		private string		m_productName	= string.Empty;
		private string		m_name			= string.Empty;
		private string		m_installedPath	= string.Empty;
		private string		m_oldVersion	= string.Empty;
		private string		m_newVersion	= string.Empty;
		private string		m_project		= string.Empty;
		//
		private string		m_updateinfo	= string.Empty;
		//
		private bool		m_userSelect	= false;
		private bool		m_installed		= false;
		private bool		m_newRelease	= false;
		private bool		m_SelfUpdate	= false;
		private bool		m_alwaysUpdate	= false;
		private bool		m_show			= true;
		private bool		m_addition		= false;
		//
		private Uri			m_updateInfoUri;
		//
		private int			m_beginDeltaIndex	= 0;
		private int			m_endDeltaIndex	= 0;
		//
		private int			m_downloadCount = 0;
		private long		m_downloadSize = 0;
		//
		private bool		m_enableRemoveMark = false;
		/// <summary>
		/// Set by VerifyConfig when no protocol is given; read by DeltaProductList.
		/// </summary>
		public bool			m_network_fail = false;
	}

	/// <summary>
	/// Builds the verified item list for one package and keeps the package-level delta range.
	/// </summary>
	class DeltaProductList : ProductListBase
	{
		public DeltaProductList( ProtocolBase protocol, string packageName, bool addAll, string path, string downloadRoot )
		{
			UpdateLog.WriteLog(true, "DEBUG: Entering DeltaProductList()", UpdateServerResult.OK);
			//
			PackageName = packageName;
			DownloadRoot = downloadRoot;
			//
			SetApplyPossible( path );
			// The package begin passed to each item is kept only when the registered package
			// project matches. An existing key with another project resets it to 0.
			int	applyOrgMainBegin = m_applyPossibleBeginDelta;
			//
			string	projectStr = XmlManager.getAttribute( "Main/VersionInfo", "Project",	path );
			Microsoft.Win32.RegistryKey registryKeyPackage = null;
			RegistryConfig.OpenUpdateHKLM(ref registryKeyPackage, packageName);
			if( registryKeyPackage != null ) {
				applyOrgMainBegin = 0;
				object objValue = registryKeyPackage.GetValue(_RegistryPackage.Key.Project.ToString());
				if( objValue != null && objValue.ToString() == projectStr ) {
					applyOrgMainBegin = m_applyPossibleBeginDelta;
				}
				registryKeyPackage.Close();
			}
			//
			XmlNode node = XmlManager.getNode( "Main/Product", path );
			XmlNodeList list = node.ChildNodes;
			//
			bool				bFoundSelfUpdate = false;
			DeltaProductItem	selfUpdateItem = null;
			//
			foreach( XmlNode item in list )
			{
				string productName = item.Name;
				DeltaProductItem newItem = new DeltaProductItem( productName, applyOrgMainBegin, path );
				//
				if( newItem.VerifyConfig( protocol ) == false ) {
					if( newItem.m_network_fail == true ) {
						UpdateLog.WriteLog(true, string.Format("DEBUG: in DeltaProductList.DeltaProductList(). item.m_network_fail == true. item: {0}", newItem.ToString()), UpdateServerResult.OK);
						m_network_fail = true;
					}
					continue;
				}
				//
				if( newItem.GetSelfUpdate() == true ) {
					bFoundSelfUpdate = true;
					selfUpdateItem = newItem;
				}
				//
				if( addAll == true ||
					( newItem.IsAlwaysUpdate() ||
					newItem.IsInstalled() ||
					newItem.IsNewReleae() ||
					newItem.IsAddition() ) &&
					 ( newItem.GetEndDeltaOrgIndex() > newItem.GetBeginDeltaOrgIndex() ) )
				{
					// && binds tighter than ||, so addAll adds every verified item. Otherwise an
					// item needs one of the four states and a non-empty range, for example a
					// stored begin of 3 and end of 6.
					Add( newItem );
				}
			}
			//
			ReleaseProject = XmlManager.getAttribute( "Main/VersionInfo", "Project", path );
			//
			string temp = XmlManager.getAttribute("Main/VersionInfo", "Delta", path);
			// int.Parse throws unless the Delta attribute is a plain integer.
			ReleaseDelta = int.Parse( temp );
			//
			if( bFoundSelfUpdate == true ) {
				string selfUpdateProject = XmlManager.getAttribute( "Main/Product/TalretecUpdate", "Project", path );
				string selfUpdateDelta = "0";
				// A self-update product pushes out every other product. If only one item was
				// added, the list is kept and flagged as self-update only; otherwise the list is
				// cut to the self-update item alone.
				if( Count == 1 )
					m_OnlySelfUpdate = true;
				else {
					Clear();
					Add( selfUpdateItem );
				}
				//
				UpdateMain.m_SelfUpdateProject = selfUpdateProject;
				// The self-update delta is always "0", and the utils project and delta record this
				// release.
				UpdateMain.m_SelfUpdateDelta = selfUpdateDelta;
				//
				UpdateMain.m_UtilsProject = ReleaseProject;
				UpdateMain.m_UtilsDelta = temp;
			}
		}
		// Get
		public override int GetPossibleBeginDelta()
		{
			// Example: a stored begin of 5 gives 4; a stored begin of 0 or 1 gives 0.
			int index = m_applyPossibleBeginDelta - 1;
			if( index < 0 )
				index = 0;
			//
			return index;
		}
		public override bool GetOnlySelfUpdate()	
		{ 
			return m_OnlySelfUpdate;		
		}
		public override int GetPossibleEndDelta()
		{
			// With an XML Delta of 7 the stored end is 8, so this returns 7.
			return m_applyPossibleEndDelta - 1;
		}
		//
		public void WriteUpdateVersion( Rollback rollback )
		{
			Microsoft.Win32.RegistryKey packageKey = null;
			RegistryConfig.OpenWriteUpdateHKLM(ref packageKey, PackageName);
			if( packageKey == null ) {
				return;
			}
			// For each item not marked for removal, the product subkey is opened or created and
			// gets the project and the last delta in range. SetDeltaIndex later adds one to that
			// delta, so the next run starts past it.
			foreach( DeltaProductItem item in this )
			{
				if( item.IsRemoveMark() )
					continue;
				//
				Microsoft.Win32.RegistryKey subKey =null;
				subKey = packageKey.OpenSubKey( item.GetProductName(), RegistryKeyPermissionCheck.ReadWriteSubTree );
				//
				if( subKey == null )
					subKey = packageKey.CreateSubKey( item.GetProductName(), RegistryKeyPermissionCheck.ReadWriteSubTree );
				//
				rollback.AddRegistryValue( subKey, _RegistryProduct.Key.Project.ToString() );
				rollback.AddRegistryValue( subKey, _RegistryProduct.Key.Delta.ToString() );
				//
				if( subKey != null ) {
					subKey.SetValue( _RegistryProduct.Key.Project.ToString(), item.GetProject(), RegistryValueKind.String );
					subKey.SetValue( _RegistryProduct.Key.Delta.ToString(), item.GetEndDeltaIndex(), RegistryValueKind.DWord );
					//
					subKey.Close();
				}
			}
			//
			packageKey.Close();
		}
		//
		public override void WriteUpdateVersion()
		{
			Microsoft.Win32.RegistryKey packageKey = null;
			RegistryConfig.OpenWriteUpdateHKLM(ref packageKey, PackageName);
			if( packageKey == null ) {
				return;
			}

			// Same writes as the rollback overload, without recording the old values.
			foreach( DeltaProductItem item in this )
			{
				if( item.IsRemoveMark() )
					continue;
				//
				Microsoft.Win32.RegistryKey subKey = null;
				subKey = packageKey.OpenSubKey( item.GetProductName(), RegistryKeyPermissionCheck.ReadWriteSubTree );
				//
				if( subKey == null )
					subKey = packageKey.CreateSubKey( item.GetProductName(), RegistryKeyPermissionCheck.ReadWriteSubTree );
				//
				if( subKey != null ) {
					subKey.SetValue( _RegistryProduct.Key.Project.ToString(), item.GetProject(), RegistryValueKind.String );
					subKey.SetValue( _RegistryProduct.Key.Delta.ToString(), item.GetEndDeltaIndex(), RegistryValueKind.DWord );
					//
					subKey.Close();
				}
			}
			//
			packageKey.Close();
		}
		// Set
		private void SetApplyPossible( string path )
		{
			string registRootPath;
			string project;
			string deltaMaxStr;
			//
			registRootPath = XmlManager.getAttribute( "Main/VersionInfo", "Package", path ); 
			project = XmlManager.getAttribute( "Main/VersionInfo", "Project",	path );
			//
			string localProject = "";
			Microsoft.Win32.RegistryKey registryKey = null;
			RegistryConfig.OpenUpdateHKLM(ref registryKey, registRootPath);
			if( registryKey != null ) {
				object objValue = registryKey.GetValue(_RegistryPackage.Key.Project.ToString());
				if( objValue != null ) {
					localProject = objValue.ToString();
				}
				registryKey.Close();
				registryKey = null;
			}
			// Main is needed when the XML project differs from the registered package project,
			// which counts as empty when the key or value is missing.
			m_applyPossibleMain = project != localProject ? true : false;			
			//
			deltaMaxStr = XmlManager.getAttribute( "Main/VersionInfo", "Delta",	path );	
			m_applyPossibleEndDelta = int.Parse( deltaMaxStr ) + 1;
			//
			m_applyPossibleBeginDelta = 0;
			// Example: with the same project, XML Delta 7 and registered Delta 4 give a begin of 5
			// and an end of 8. With a different project, the begin stays 0.
			if( m_applyPossibleMain == false ) {
				Microsoft.Win32.RegistryKey registryKeyPackage = null;
				RegistryConfig.OpenUpdateHKLM(ref registryKeyPackage, registRootPath);
				if( registryKeyPackage != null ) {
					object objValue = registryKeyPackage.GetValue(_RegistryPackage.Key.Delta.ToString());
					if( objValue != null ) {
						m_applyPossibleBeginDelta = int.Parse( objValue.ToString() ) + 1;
					}
					registryKeyPackage.Close();
				}
			}
		}
		//
		private bool		m_applyPossibleMain = false;
		private int			m_applyPossibleBeginDelta = 0;
		private int			m_applyPossibleEndDelta = 0;
		private bool		m_OnlySelfUpdate = false;
	}
}
