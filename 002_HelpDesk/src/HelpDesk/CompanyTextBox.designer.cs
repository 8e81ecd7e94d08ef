namespace HelpDesk
{
	public partial class CompanyTextBox
	{
		protected global::System.Web.UI.WebControls.TextBox tbCompany;
		protected global::System.Web.UI.WebControls.HiddenField hiddenCompanyID;
		protected global::System.Web.UI.WebControls.HiddenField hiddenCompanyName;
	}
}
