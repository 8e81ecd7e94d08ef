/*
 * Builds three help-desk report models. Each runs one SQL query through Dapper on a newly opened
 * connection, filtered to the current instance, and exposes the result rows as dynamic objects.
 * The company and user reports query in their constructors. The technician report only sets a
 * default date window and stays empty until Search is called. An issue counts as active when its
 * StatusID is not 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;

using NorviNix;
using LumiSoft.Net.SMTP.Client;

using Dapper;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
    public class CompanyReportModel
    {
		public IEnumerable<dynamic> Companies { get; private set; }

		public CompanyReportModel()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// The two joins to hdIssues multiply rows, so the counts use DISTINCT. For
				// example, a user with 3 issues, 2 of them active, gives 3×2=6 joined rows, and
				// DISTINCT reduces the counts to 3 and 2. Because the WHERE clause tests
				// hdUsers.InstanceID, companies with no users in the instance produce no row.
				var sql = @"SELECT hdCompanies.Name, hdCompanies.CompanyID, CRMID, 
					COUNT (DISTINCT hdIssues.IssueID) as IssuesSubmitted,
					COUNT (DISTINCT IssuesActive.IssueID) as ActiveIssues
					FROM hdCompanies
					LEFT JOIN hdUsers ON hdCompanies.CompanyID=hdUsers.CompanyID
					LEFT OUTER JOIN hdIssues ON hdIssues.UserID=hdUsers.UserID
					LEFT OUTER JOIN hdIssues IssuesActive ON IssuesActive.UserID=hdUsers.UserID AND IssuesActive.StatusID<>3
					WHERE hdUsers.InstanceID=@InstanceID
					GROUP BY hdCompanies.Name, hdCompanies.CompanyID, CRMID";
				Companies = conn.Query(sql, new { InstanceID = Instance.CurrentInstanceID });
			}
		}

		public string FormatCompanyName(object nameObj, object crmIdObj)
		{
			// Treats both null and DBNull as an empty name.
			var name = (nameObj == null || nameObj == DBNull.Value ? "" : nameObj.ToString());
			// The cast to int? requires a boxed int or a null value; any other boxed type throws
			// InvalidCastException.
			int? crmId = (crmIdObj !=null && crmIdObj!= DBNull.Value ? (int?)crmIdObj : null);
			return VariousUtils.FormatCompanyName(name, crmId);
		}
    }

	public class UserReportModel
	{
		public IEnumerable<dynamic> Users { get; private set; }

		public UserReportModel()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// Uses the same DISTINCT counting as the company report, but groups one row per
				// user.
				var sql = @"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
					COUNT (DISTINCT hdIssues.IssueID) as IssuesSubmitted,
					COUNT (DISTINCT IssuesActive.IssueID) as ActiveIssues
					FROM	hdUsers
					LEFT OUTER JOIN hdIssues ON hdIssues.UserID=hdUsers.UserID
					LEFT OUTER JOIN hdIssues IssuesActive ON IssuesActive.UserID=hdUsers.UserID AND IssuesActive.StatusID<>3
					WHERE hdUsers.InstanceID=@InstanceID
					GROUP BY hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName";
				Users = conn.Query(sql, new { InstanceID = Instance.CurrentInstanceID });
			}
		}
	}

	public class TechnicianReportModel
	{
		public IEnumerable<dynamic> Users { get; private set; }

		public DateTime DateFrom { get; set; }
		public DateTime DateTo { get; set; }

		public TechnicianReportModel()
		{
			Users = Enumerable.Empty<dynamic>();
			// Midnight one month before today. For example, if today is the 15th, the window
			// starts at 00:00 on the 15th of the previous month.
			DateFrom = VariousUtils.GetCurrTime().Date.AddMonths(-1);
			// Ends at 23:59:59 today. The SQL compares with strict > and <, so both bounds are
			// exclusive.
			DateTo = VariousUtils.GetCurrTime().Date.AddHours(23).AddMinutes(59).AddSeconds(59);
		}

		public void Search()
		{
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// The temp table holds the instance's issues in the window, along with any
				// on-behalf submitter. The OR join includes a user if they are the assignee or the
				// submitter. Users who are neither get no row. Each CASE yields NULL for issues
				// that don't match, so COUNT skips them.
				var sql = @"
create table #tmpIssues (
	IssueID int not null,
	StatusID int not null,
	AssignedToUserID int null,
	SubmittedByUserID int null)

insert into #tmpIssues
SELECT hdIssues.IssueID, hdIssues.StatusID, hdIssues.AssignedToUserID, hdOnBehalfIssues.SubmittedByUserID
FROM hdIssues
LEFT JOIN hdOnBehalfIssues ON hdOnBehalfIssues.IssueID = hdIssues.IssueID
WHERE hdIssues.InstanceID=@InstanceID AND hdIssues.IssueDate > @DateFrom AND hdIssues.IssueDate < @DateTo

SELECT	hdUsers.UserID,	hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
	COUNT ( CASE WHEN Issues.AssignedToUserID=hdUsers.UserID AND Issues.StatusID=3 THEN Issues.IssueID ELSE NULL END ) as ClosedIssuesHandled,
	COUNT ( CASE WHEN Issues.AssignedToUserID=hdUsers.UserID AND Issues.StatusID<>3 THEN Issues.IssueID ELSE NULL END ) as ActiveIssuesHandled,
	COUNT ( CASE WHEN Issues.SubmittedByUserID=hdUsers.UserID THEN Issues.IssueID ELSE NULL END) IssuesOnBehalf
	FROM hdUsers
	inner join #tmpIssues Issues ON Issues.AssignedToUserID=hdUsers.UserID OR Issues.SubmittedByUserID = hdUsers.UserID
	GROUP BY hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName
	ORDER BY hdUsers.UserName
        
drop table #tmpIssues";
				// Replaces the empty default set in the constructor with the query rows.
				Users = conn.Query(sql, new { DateFrom = DateFrom, DateTo = DateTo, InstanceID = Instance.CurrentInstanceID });
			}
		}

	}
}
