namespace HelpDesk
{
	public partial class HelpDeskMaster
	{
		protected global::System.Web.UI.WebControls.ContentPlaceHolder head;
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl spanLogo;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl spanLoggedIn;
		protected global::System.Web.UI.WebControls.Label lblLoggedIn;
		protected global::System.Web.UI.HtmlControls.HtmlAnchor linkLogout;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liAll;
		protected global::System.Web.UI.WebControls.Label lblAll;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liKB;
		protected global::System.Web.UI.WebControls.Label lblKB;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liAssets;
		protected global::System.Web.UI.WebControls.Label lblAssets;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liReports;
		protected global::System.Web.UI.WebControls.Label lblReports;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liAdmin;
		protected global::System.Web.UI.WebControls.Label lblAdmin;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liRecents;
		protected global::System.Web.UI.HtmlControls.HtmlAnchor anchorHelp;
		protected global::System.Web.UI.WebControls.Label lblHlp;
		protected global::System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder2;
		protected global::System.Web.UI.WebControls.ContentPlaceHolder ContentPlaceHolder1;
		protected global::System.Web.UI.WebControls.Literal ltrHosted;
	}
}
