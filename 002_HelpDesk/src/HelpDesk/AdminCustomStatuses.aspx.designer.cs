namespace HelpDesk
{
	public partial class AdminCustomStatuses
	{
		protected global::System.Web.UI.WebControls.Label lblCustomStatuses;
		protected global::System.Web.UI.ScriptManager ScriptManager1;
		protected global::System.Web.UI.UpdatePanel UpdatePanel1;
		protected global::System.Web.UI.WebControls.DataGrid gridCustomStatuses;
		protected global::System.Web.UI.WebControls.Label lblCreateNew;
		protected global::System.Web.UI.WebControls.TextBox tbName;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator rqName;
		protected global::System.Web.UI.WebControls.Label lblButtonCaption;
		protected global::System.Web.UI.WebControls.TextBox tbButtonCaption;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator rqBtnName;
		protected global::System.Web.UI.WebControls.Button btnAdd;
	}
}
