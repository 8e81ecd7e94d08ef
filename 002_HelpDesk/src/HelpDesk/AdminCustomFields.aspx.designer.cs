namespace HelpDesk
{
	public partial class AdminCustomFields
	{
		protected System.Web.UI.WebControls.Label lblCustomFields;

		protected System.Web.UI.WebControls.DataGrid gridCustomFields;

		protected System.Web.UI.WebControls.Label lblCreateNew;

		protected System.Web.UI.WebControls.TextBox tbFieldName;

		protected System.Web.UI.WebControls.Label lblType;

		protected System.Web.UI.WebControls.DropDownList ddlType;

		protected System.Web.UI.WebControls.CheckBox cbTechOnly;

		protected System.Web.UI.WebControls.CheckBox cbMandatory;

		protected System.Web.UI.WebControls.Label lblOrderBy;

		protected System.Web.UI.WebControls.TextBox tbOrderBy;

		protected System.Web.UI.WebControls.Button btnAddField;
	}
}
