using System;

namespace SolneNo.Update.UpdateControl.Filter
{
	/// <summary>
	/// Every member is a parameterless getter, so implementers expose state through it but the
	/// interface offers no way to change that state.
	/// </summary>
	interface IPrdocutItemBase
	{
		string	GetProductName();
		string	GetName();
		bool	IsEnableUserSelect();
		bool	IsShowItem();
		bool	IsInstalled();
		bool	IsNewReleae();
		bool	IsPossibleMain();
		bool	IsRemoveMark();
		int		GetBeginDeltaIndex();
		int		GetEndDeltaIndex();
		int		GetDownloadCount();
		long	GetDownloadSize();
		string	GetInstalledPath();
		string	GetOldVersion();
		string	GetNewVersion();
		Uri		GetUpdateInfoUri();
	}
}
