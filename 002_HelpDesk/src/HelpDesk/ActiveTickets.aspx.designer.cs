namespace HelpDesk
{
	public partial class ActiveTickets
	{
		protected global::System.Web.UI.ScriptManager ScriptManager1;
		protected global::System.Web.UI.WebControls.Label lblNew;
		protected global::System.Web.UI.WebControls.Label lblSearch;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNews;
		protected global::System.Web.UI.WebControls.Label lblLatestNews;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liUnanswered;
		protected global::System.Web.UI.WebControls.Label lblUnanswered;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liUnclosed;
		protected global::System.Web.UI.WebControls.Label lblUnclosedIssues;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liUnclosedAssigned;
		protected global::System.Web.UI.WebControls.Label lblUnclosedAssignedTo;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liSubmitted;
		protected global::System.Web.UI.WebControls.Label lblSubmitted;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl liShowAll;
		protected global::System.Web.UI.WebControls.Label lblShowAll;
		protected global::System.Web.UI.HtmlControls.HtmlTable tblShowFrom;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl spanShowFrom;
		protected global::System.Web.UI.HtmlControls.HtmlTable tblCategories;
		protected global::System.Web.UI.WebControls.Repeater rptCategories;
		protected global::System.Web.UI.HtmlControls.HtmlTable tblFilter;
		protected global::System.Web.UI.WebControls.Label lblFrom;
		protected global::System.Web.UI.WebControls.TextBox tbDateFrom;
		protected global::System.Web.UI.WebControls.Label lblTo;
		protected global::System.Web.UI.WebControls.TextBox tbDateTo;
		protected global::System.Web.UI.WebControls.CheckBox cbUnassigned;
		protected global::System.Web.UI.WebControls.ImageButton btnFilterRefresh;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl divStats;
		protected global::System.Web.UI.WebControls.Label lblNewTickets;
		protected global::System.Web.UI.WebControls.Label lblInProgressTickets;
		protected global::System.Web.UI.WebControls.Label lblTotalTickets;
		protected global::System.Web.UI.WebControls.Label lblResolvedTickets;
		protected global::System.Web.UI.WebControls.Label lblNoIssues;
		protected global::System.Web.UI.UpdatePanel updPanel1;
		protected global::System.Web.UI.WebControls.DataGrid gridIssues;
		protected global::System.Web.UI.WebControls.Button btnMore;
		protected global::System.Web.UI.WebControls.Button btnDel;
		protected global::System.Web.UI.WebControls.Button btnMerge;
		protected global::System.Web.UI.WebControls.Button btnLink;
		protected global::System.Web.UI.WebControls.Button btnClose;
		protected global::System.Web.UI.WebControls.DropDownList ddlUsers;
		protected global::System.Web.UI.WebControls.Button btnAssign;
		protected global::System.Web.UI.WebControls.DropDownList ddlPriority;
		protected global::System.Web.UI.WebControls.Button btnChangePriority;
	}
}
