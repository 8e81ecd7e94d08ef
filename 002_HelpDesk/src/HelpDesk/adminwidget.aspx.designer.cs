namespace HelpDesk {
	public partial class AdminWidget {
		protected System.Web.UI.WebControls.Label lblWidget;
		protected System.Web.UI.WebControls.TextBox tbCode2;
		protected System.Web.UI.WebControls.TextBox tbCode;
	}
}
