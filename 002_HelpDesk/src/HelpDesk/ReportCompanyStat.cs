/*
 * Lists each company that has users in the current instance, with how many tickets its users
 * submitted and how many are still active, in a sortable grid under the Reports tab. Page_Load
 * marks the tab and runs the query on every request, binding the open reader straight to the grid.
 * FormatCompanyName turns the name and CRM id columns into display text for the grid.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class ReportCompanyStat : HDSortablePage
    {
        #region Protected members

        protected System.Web.UI.WebControls.Label lblReports;
        protected System.Web.UI.WebControls.Label lblUserStats;
        protected System.Web.UI.WebControls.DataGrid gridIssues;

        #endregion

        protected void Page_Load(object sender, EventArgs e)
        {
            ActiveMenuElement = MenuElements.Reports;
            
            Search();
        }


        /// <summary>
        /// Search and load company statistics in gridIssues
        /// </summary>
        void Search()
        {
            // The command object is shared by the whole page, so parameters left from any earlier
            // use are cleared first.
            cmd.Parameters.Clear();
            // Two separate joins on hdIssues count all tickets and those whose StatusID is not 3.
            // DISTINCT stops the row fan-out of the double join from inflating either count. The
            // filter on hdUsers also drops companies that have no users.
            cmd.CommandText = @"SELECT hdCompanies.Name, hdCompanies.CompanyID, CRMID, 
                COUNT (DISTINCT hdIssues.IssueID) as IssuesSubmitted,
                COUNT (DISTINCT IssuesActive.IssueID) as ActiveIssues
                FROM hdCompanies
				LEFT JOIN hdUsers ON hdCompanies.CompanyID=hdUsers.CompanyID
                LEFT OUTER JOIN hdIssues ON hdIssues.UserID=hdUsers.UserID
                LEFT OUTER JOIN hdIssues IssuesActive ON IssuesActive.UserID=hdUsers.UserID AND IssuesActive.StatusID<>3
                WHERE hdUsers.InstanceID=" + Instance.CurrentInstanceID + @"
                GROUP BY hdCompanies.Name, hdCompanies.CompanyID, CRMID";

            cn.Open();
            SqlDataReader dr = cmd.ExecuteReader();

            // With no rows the grid is left unbound rather than bound to an empty source.
            if (dr.HasRows)
            {
                gridIssues.DataSource = dr;
                gridIssues.DataBind();
            }
            cn.Close();
        }

        /// <summary>
        /// Make a display string from the company name and its CRM id.
        /// </summary>
        /// <param name="nameObj">Company name database object, can be null or DBNull.</param>
        /// <param name="crmIdObj">CRM id database object, can be DBNull.</param>
        /// <returns></returns>
        protected string FormatCompanyName(object nameObj, object crmIdObj)
        {
            string name = nameObj == null || nameObj == DBNull.Value ? "" : nameObj.ToString();
            // A non-DBNull CRM id is unboxed directly to int?, so the column must hold an int
            // value.
            int? crmid = crmIdObj != DBNull.Value ? (int?)crmIdObj : null;
            return VariousUtils.FormatCompanyName(name, crmid);
        }
        
    }
}
