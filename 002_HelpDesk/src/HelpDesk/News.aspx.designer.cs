namespace HelpDesk
{
	public partial class News
	{
		protected global::System.Web.UI.WebControls.Repeater rptNews;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl divPager;
		protected global::System.Web.UI.HtmlControls.HtmlAnchor aNews;
		protected global::System.Web.UI.WebControls.Label lblAddNews;
	}
}
