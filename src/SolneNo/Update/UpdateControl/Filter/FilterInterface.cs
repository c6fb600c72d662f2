/*
 * FilterInterface is a base filter whose virtual members return neutral defaults: Prepare reports
 * Not_Set, versions never match, there is no self-update, and the product list is an empty
 * placeholder. ProductListBase is the ArrayList of update items that a filter builds, together
 * with the package and release details that describe them.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using SolneNo.Update.UpdateControl.Protocol;
using SolneNo.Update.UpdateControl.Util;

namespace SolneNo.Update.UpdateControl.Filter
{
	class FilterInterface
	{
		ProductListDummy m_dummy;

		/// <summary>
		/// Placeholder list that reports a delta range of 0 to 0 and writes no version.
		/// </summary>
		class ProductListDummy : ProductListBase
		{
			public override int GetPossibleBeginDelta()
			{
				return 0;
			}
			public override int GetPossibleEndDelta()
			{
				return 0;
			}
			public override void WriteUpdateVersion()
			{
			}
		}

		public FilterInterface()
		{
		}
		public virtual UpdateServerResult Prepare(ProtocolBase protocol)
		{
			return UpdateServerResult.Not_Set;
		}

		public virtual ProductListBase GetProductList()
		{
            // Created on the first request and reused on every later call.
            if(m_dummy == null)
                m_dummy = new ProductListDummy();

			return m_dummy;
		}

		public virtual bool IsSameVersion(ProtocolBase protocol)
		{
			return false;			
		}

		public virtual void ExceptItem(Object removeSelect, bool except)
		{
		}

		public virtual bool GetSelfUpdate()
		{
			return false;
		}

		public virtual bool GetOnlySelfUpdate()
		{
			return false;
		}
	}

	public abstract class ProductListBase : ArrayList
	{
		public string PackageName { get; protected set; }
		public string ReleaseProject { get; protected set; }
		public int ReleaseDelta { get; protected set; }
		public string DownloadRoot { get; protected set; }
		public bool m_network_fail;

		public virtual bool GetOnlySelfUpdate()
		{
			return false;
		}

		protected ProductListBase() 
		{
			PackageName = String.Empty;
			ReleaseProject = String.Empty;
			ReleaseDelta = 0;
			// The download root defaults to the temporary download path. The other details start
			// empty or zero until a subclass sets them.
			DownloadRoot = SolneNo.Update.UpdateControl.Util.Path.GetDownloadTempPath();
		}

		public abstract int GetPossibleBeginDelta();
		public abstract int GetPossibleEndDelta();
		public abstract void WriteUpdateVersion();
	}
}
