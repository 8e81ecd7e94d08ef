/*
 * Builds two embed snippets for the support widget from the application URL. Any trailing slash is
 * removed first so the script path gets a single slash. tbCode calls SupportWidget with 'left';
 * tbCode2 adds a clickable link and calls it with the URL alone.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;
using System.Data.SqlClient;

namespace HelpDesk {
	public partial class AdminWidget : HDAdminPage {
		protected void Page_Load(object sender, EventArgs e) {
			string appUrl = VariousUtils.GetAndCacheApplicationURL(Context);
			if (appUrl.EndsWith("/"))
				appUrl = appUrl.Substring(0, appUrl.Length - 1);

			string widgetCode = string.Format("<script type='text/javascript' src='{0}/js/support-widget.js'></script>\r\n" +
			                                  "<script type='text/javascript'>\r\n\tSupportWidget('{0}', 'left');\r\n</script>", appUrl);
			tbCode.Text = widgetCode;

			string widgetCode2 =
				string.Format("\r\n<a class='SupportWidget'>CLICK ME to submit a ticket!!</a>\r\n\r\n<script type='text/javascript' src='{0}/js/support-widget.js'></script>\r\n<script type='text/javascript'>\r\n\tSupportWidget('{0}');\r\n</script>",
				              appUrl);
			tbCode2.Text = widgetCode2;
		}
	}
}
