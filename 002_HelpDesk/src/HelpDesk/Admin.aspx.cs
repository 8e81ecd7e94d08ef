/*
 * Shows the upgrade link on each load of the admin page only when a version string fetched over
 * HTTP differs from the running version. The answer is cached for one day under a single key
 * shared by all requests. Only instance 0 ever fetches or fills that cache.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using HelpDesk.BusinessLayer;
using System.Net;
using System.IO;

namespace HelpDesk
{
	public partial class Admin : HDAdminPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{	
			lnkUpgrade.Visible = IsNewVersionAvailable();
		}

		private bool IsNewVersionAvailable()
		{
			if (Cache["newVer"] == null)
			{
				if (Instance.CurrentInstanceID != 0)
					return false;

				bool result = false;

				try
				{
					WebClient wc = new WebClient();
					Stream data = wc.OpenRead("http://www.jitbit.com/getversion.ashx?ProductID=13");
					StreamReader reader = new StreamReader(data);
					string s = reader.ReadToEnd();
					data.Close();
					result = HelpDeskMaster.GetVersion().StartsWith(s) == false;
				}
				catch{}
				
				// A failed fetch leaves result false, and that false is also cached for the day.
				Cache.Add("newVer", result, null, DateTime.Now.AddDays(1), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
			}

			return (bool)Cache["newVer"];
		}
	}
}
