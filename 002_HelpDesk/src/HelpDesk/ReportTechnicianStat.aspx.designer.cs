namespace HelpDesk
{
    public partial class ReportTechnicianStat
    {
        protected global::System.Web.UI.WebControls.Label lblReports;
        protected global::System.Web.UI.WebControls.Label lblTechsStats;
        protected global::System.Web.UI.WebControls.TextBox txtDateFrom;
        protected global::System.Web.UI.WebControls.TextBox txtDateTo;
        protected global::System.Web.UI.WebControls.ImageButton btnDateRefresh;
        protected global::System.Web.UI.WebControls.DataGrid gridIssues;
    }
}
