namespace HelpDesk
{
	public partial class Admin
	{
		protected System.Web.UI.WebControls.Label lblAdministration;

		protected System.Web.UI.WebControls.Label lnkSettings;

		protected System.Web.UI.WebControls.Label lblSettings;

		protected System.Web.UI.HtmlControls.HtmlAnchor lnkUpgrade;

		protected System.Web.UI.WebControls.Label lnkCategories;

		protected System.Web.UI.WebControls.Label lblCategories;

		protected System.Web.UI.WebControls.Label lnkUsers;

		protected System.Web.UI.WebControls.Label lblUsers;

		protected System.Web.UI.WebControls.Label lnkStatuses;

		protected System.Web.UI.WebControls.Label lblStatuses;

		protected System.Web.UI.WebControls.Label lnkCustomFields;

		protected System.Web.UI.WebControls.Label lblCustomFields;

		protected System.Web.UI.WebControls.Label lnkNews;

		protected System.Web.UI.WebControls.Label lblNews;

		protected System.Web.UI.WebControls.Label lnkWidget;

		protected System.Web.UI.WebControls.Label lblWidget;
	}
}
