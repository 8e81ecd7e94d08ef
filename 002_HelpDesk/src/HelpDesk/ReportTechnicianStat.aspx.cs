/*
 * For each user with issues assigned in a date range of the current instance, shows how many of
 * those issues are closed and how many are still active. Page_Load fills the range with the last
 * month on first load and runs Search on every request, so the grid always matches the current
 * text box values.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace HelpDesk
{
    public partial class ReportTechnicianStat : HDSortablePage
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                txtDateFrom.Text = BusinessLayer.VariousUtils.GetCurrTime().AddMonths(-1).ToString("yyyy-MM-dd");
                txtDateTo.Text = BusinessLayer.VariousUtils.GetCurrTime().ToString("yyyy-MM-dd");
            }

            ActiveMenuElement = MenuElements.Reports;

            Search();
        }

        private void Search()
        {
            DateTime dateFrom;
            // Text that cannot be parsed falls back to the same one-month range shown on first
            // load.
            if (!DateTime.TryParse(txtDateFrom.Text, out dateFrom))
                dateFrom = BusinessLayer.VariousUtils.GetCurrTime().Date.AddMonths(-1);

            DateTime dateTo;
            if (!DateTime.TryParse(txtDateTo.Text, out dateTo))
                dateTo = BusinessLayer.VariousUtils.GetCurrTime().Date;


            // Moves the end to 23:59:59 so the whole last day counts. Both bounds are strict, so
            // an issue dated exactly at midnight of the start day is left out.
            dateTo = dateTo.AddHours(23).AddMinutes(59).AddSeconds(59);

            cmd.Parameters.Clear();

            // COUNT skips NULLs, so each CASE counts only its own rows: StatusID 3 goes to
            // ClosedIssuesHandled and every other status to ActiveIssuesHandled. The inner join
            // drops users with no issues in the range.
            cmd.CommandText = @"SELECT	hdUsers.UserID,	hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
                COUNT ( CASE WHEN hdIssues.StatusID=3 THEN hdIssues.IssueID ELSE NULL END ) as ClosedIssuesHandled,
                COUNT ( CASE WHEN hdIssues.StatusID<>3 THEN hdIssues.IssueID ELSE NULL END ) as ActiveIssuesHandled
                FROM	hdUsers INNER JOIN
                hdIssues ON hdIssues.AssignedToUserID=hdUsers.UserID
                WHERE hdIssues.InstanceID=" + BusinessLayer.Instance.CurrentInstanceID + @"
				AND hdIssues.IssueDate > @DateFrom AND hdIssues.IssueDate < @DateTo
                GROUP BY hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName";

            cmd.Parameters.AddWithValue("@DateFrom", dateFrom);
            cmd.Parameters.AddWithValue("@DateTo", dateTo);

            cn.Open();

            SqlDataReader dr = cmd.ExecuteReader();

            gridIssues.DataSource = dr;
            gridIssues.DataBind();

            cn.Close();
        }
    }
}
