/*
 * Minimal master page that writes the version string from HelpDeskMaster.GetVersion into
 * spanVersion.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace HelpDesk
{
	public partial class HelpDeskSimpleMaster : System.Web.UI.MasterPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			//will already contain trial message
			spanVersion.InnerHtml = HelpDeskMaster.GetVersion();
		}
	}
}
