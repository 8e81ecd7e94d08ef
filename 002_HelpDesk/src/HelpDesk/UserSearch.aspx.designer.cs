namespace HelpDesk
{
	public partial class UserSearch
	{
		protected System.Web.UI.WebControls.TextBox tbSearch;

		protected System.Web.UI.WebControls.Button btnSearch;

		protected System.Web.UI.WebControls.DataGrid gridUsers;
	}
}
