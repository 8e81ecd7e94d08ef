/*
 * Builds an ad hoc help-desk report. The caller sets a date range, a grouping and an aggregate,
 * then calls BuildReport. BuildReport assembles one grouped SQL query over hdIssues, runs it
 * through Dapper and stores the dynamic rows in Results. Each row has DataName, AVG and SUM
 * columns. For the time-based aggregates, the raw minute or second numbers are then overwritten in
 * place with text from SummaryReportModel.TimeSpanToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HelpDesk.BusinessLayer;
using Dapper;
using NorviNix;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class CustomReportModel
	{
		public enum GroupByType
		{
			Category,
			Status,
			Assignee,
			Company,
			Month
		}

		public enum AggregateByType
		{
			TimeSpent,
			Duration,
			ResponseTime,
			TicketsCount
		}

		public DateTime DateFrom {get;set;}
		public DateTime DateTo {get;set;}
		public GroupByType GroupBy {get;set;}
		public AggregateByType AggregateBy {get;set;}

		public IEnumerable<dynamic> Results{get;set;}


		/// <summary>
		/// Defaults to the last 30 days, ending at 23:59:59 today, grouped by category and
		/// aggregated by duration, with an empty Results until BuildReport runs.
		/// </summary>
		public CustomReportModel()
		{
            this.Results = System.Linq.Enumerable.Empty<dynamic>();
			this.DateFrom = VariousUtils.GetCurrTime().Date.AddDays(-30);
			this.DateTo = VariousUtils.GetCurrTime().Date.AddHours(23).AddMinutes(59).AddSeconds(59);
			this.GroupBy = GroupByType.Category;
			this.AggregateBy = AggregateByType.Duration;
		}

		public void BuildReport()
		{
			string joins = "";
			string groupField = "";
			string aggregateFields = "";

			// Each grouping supplies the expression used both as DataName and in GROUP BY, plus
			// any join it needs. Company joins the ticket's submitter and left-joins companies, so
			// users without a company fall into one group with a null name. Month uses only the
			// month name, so the same month of different years shares one group.
			switch(this.GroupBy)
			{
				case GroupByType.Category:
					groupField += " hdCategories.Name ";
					joins += " INNER JOIN hdCategories ON hdCategories.CategoryID=hdIssues.CategoryID ";
					break;
				case GroupByType.Status:
					groupField += " hdStatus.Name ";
					joins += " INNER JOIN hdStatus ON hdStatus.StatusID=hdIssues.StatusID ";
					break;
				case GroupByType.Assignee:
					groupField += " hdUsers.UserName ";
					joins += " INNER JOIN hdUsers ON hdUsers.UserID=hdIssues.AssignedToUserID ";
					break;
				case GroupByType.Company:
					groupField += " hdCompanies.Name ";
					joins += " INNER JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID LEFT JOIN hdCompanies ON hdCompanies.CompanyID=hdUsers.CompanyID ";
					break;
				case GroupByType.Month:
					groupField += " DATENAME(month, hdIssues.IssueDate) ";
					break;
			}
			
			switch(this.AggregateBy)
			{
				case AggregateByType.Duration:
					// datediff gives NULL when either date is missing, and AVG and SUM skip those
					// rows, so unresolved issues do not count toward the duration.
					aggregateFields = " AVG(datediff(minute, hdIssues.IssueDate, hdIssues.ResolvedDate)) as AVG, SUM(datediff(minute, hdIssues.IssueDate, hdIssues.ResolvedDate)) as SUM ";
					break;
				case AggregateByType.ResponseTime:
					aggregateFields = " AVG(datediff(minute, hdIssues.IssueDate, hdIssues.StartDate)) as AVG, SUM(datediff(minute, hdIssues.IssueDate, hdIssues.StartDate)) as SUM ";
					break;
				case AggregateByType.TicketsCount:
					// Both columns get the same COUNT, so every aggregate yields an AVG and a SUM
					// column.
					aggregateFields = " COUNT(hdIssues.IssueID) as AVG, COUNT(hdIssues.IssueID) as SUM ";
					break;
				case AggregateByType.TimeSpent:
					aggregateFields = " AVG(hdIssues.TimeSpentInSeconds) as AVG, SUM(hdIssues.TimeSpentInSeconds) as SUM ";
					break;
			}


			{
				var args = new DynamicParameters();

				string query = "SELECT " + groupField + " AS DataName, " + aggregateFields + " FROM hdIssues " + joins + " WHERE hdIssues.InstanceID=" +
					Instance.CurrentInstanceID + " AND hdIssues.IssueDate > @DateFrom AND hdIssues.IssueDate < @DateTo ";
				// Only date parts are sent, and DateTo is pushed to 23:59:59 of its day, so any
				// time picked on the last day still covers that whole day.
				args.Add("@DateFrom", this.DateFrom.Date);
				args.Add("@DateTo", this.DateTo.Date.AddHours(23).AddMinutes(59).AddSeconds(59));



				query += " GROUP BY " + groupField;


				using (var conn = DBUtils.GetNewOpenConnection())
				{
					// Dapper buffers Query results by default, so Results can be enumerated below
					// after the connection is disposed.
					this.Results = conn.Query(query, args);
				}
			}


			
			// Rows are dynamic, so the loop can replace numeric AVG and SUM with strings. A group
			// whose AVG is null keeps its nulls.
			if(this.AggregateBy != AggregateByType.TicketsCount)
			{

				//convert minutes to timespans
				foreach(var item in this.Results)
				{
					if(item.AVG != null)
					{
						TimeSpan avg = TimeSpan.Zero;
						TimeSpan sum = TimeSpan.Zero;

						switch(this.AggregateBy)
						{
							case AggregateByType.Duration:
							case AggregateByType.ResponseTime:
                                // Values are cast to int before conversion. For example, an AVG of
                                // 90 minutes becomes 1:30:00, and a TimeSpent SUM of 3600 seconds
                                // becomes one hour.
                                avg = TimeSpan.FromMinutes((int)item.AVG);
								sum = TimeSpan.FromMinutes((int)item.SUM);

								break;
							case AggregateByType.TimeSpent:
                                avg = TimeSpan.FromSeconds((int)item.AVG);
                                sum = TimeSpan.FromSeconds((int)item.SUM);
								break;
						}

                        item.AVG = SummaryReportModel.TimeSpanToString(avg);
                        item.SUM = SummaryReportModel.TimeSpanToString(sum);
					}
				}
			}


		}
	}
}
