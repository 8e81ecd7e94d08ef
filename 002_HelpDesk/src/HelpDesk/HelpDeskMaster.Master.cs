/*
 * Main master page that shapes the shared menu and header on each request. At PreRender, after the
 * content page's load and postback handlers have run, it shows menu items according to
 * authentication, role and settings, and marks the item the content page chose. It also builds the
 * logo text, adding an expiry notice for admins of hosted instances. The content page must derive
 * from HDPage, because the role checks cast to it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Reflection;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;
using System.Security.Principal;

namespace HelpDesk
{
	public partial class HelpDeskMaster : System.Web.UI.MasterPage
	{
		/// <summary>
		/// Set by the content page before PreRender. NONE, or any value the switch does not list,
		/// highlights nothing.
		/// </summary>
		public MenuElements activeMenuElement = MenuElements.NONE;

		protected string CurrentUserName
		{
			get { return User.RemoveDomainFromUsername(Page.User.Identity.Name); }
		}

		protected int CurrentUserID
		{
			get { return ((HDPage)Page).CurrentUserID; }
		}

		protected void Page_Load(object sender, EventArgs e)
		{
		}

		protected void Page_PreRender(object sender, EventArgs e)
		{
			//main help button
			anchorHelp.Attributes["onclick"] = "DisplayHelp('" + ((HDPage)Page).HelpFilePath() + "');";

			//menu
			var authenticated = Page.User.Identity.IsAuthenticated;
			spanLoggedIn.Visible = authenticated;
			liReports.Visible = ((HDPage)Page).IsTech;
			liAdmin.Visible = ((HDPage)Page).IsAdmin;
			liAll.Visible = authenticated;
			liAssets.Visible = ((HDPage)Page).IsTech && !Settings.DisableAssets;
			liKB.Visible = !Settings.DisableKB && (Settings.AllowAnonymousKBAccess || authenticated);
			liRecents.Visible = authenticated;
			// Logout is hidden under Windows authentication, where the identity comes from the
			// Windows account.
			linkLogout.Visible = !(Page.User is WindowsPrincipal);

			//highlight activated menu element
			switch (activeMenuElement)
			{
				case MenuElements.Tickets:
					liAll.Attributes["class"] = "active";
					break;
				case MenuElements.KB:
					liKB.Attributes["class"] = "active";
					break;
				case MenuElements.Reports:
					liReports.Attributes["class"] = "active";
					break;
				case MenuElements.Assets:
					liAssets.Attributes["class"] = "active";
					break;
				case MenuElements.Admin:
					liAdmin.Attributes["class"] = "active";
					break;
			}

			spanLogo.InnerHtml = Settings.Title;

			//is current hd a hosted instance?
			if (Instance.CurrentInstanceID != 0)
			{
				// Only a nonzero instance ID shows ltrHosted and gets the expiry check.
				ltrHosted.Visible = true;

				//only for admins
				if (((HDPage)Page).IsAdmin)
				{
					//notify if not a valid license
					DateTime? subscriptionExpDate = Instance.GetCurrentInstanceExpirationDate();
					// A null expiration date compares false, so the cast below runs only for a
					// real date. The notice appears once that date is at or before now.
					if (subscriptionExpDate <= DateTime.Now)
					{
						spanLogo.InnerHtml += string.Format("<b style=\"color:red\">this HelpDesk expires {0}</b>", ((DateTime)subscriptionExpDate).ToShortDateString());
					}
				}
			}

			//append the word "free trial evaluation version"
			//do not remove, please
			spanLogo.InnerHtml += " free trial evaluation version";
		}

		public static string GetVersion()
		{
			string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

			//append the word "free trial evaluation version"
			//do not remove, please
			version += " trial version";

			return version;
		}
	}
}
