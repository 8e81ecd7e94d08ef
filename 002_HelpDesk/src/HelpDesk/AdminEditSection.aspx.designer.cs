namespace HelpDesk {
	public partial class AdminEditSection {
		protected System.Web.UI.WebControls.Label lblCategories;
		protected System.Web.UI.WebControls.Label lblEdit;
		protected System.Web.UI.WebControls.Label lblName;
		protected System.Web.UI.WebControls.TextBox tbName;
		protected System.Web.UI.WebControls.Button btnRename;
	}
}
