using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using NorviNix;

namespace HelpDesk.Models
{
    /// <summary>
    /// Tickets created and tickets closed per day, week or month over a date range, optionally
    /// limited to some categories (the MVC form of the DynamicsReport page).
    /// </summary>
    public class DynamicsReportModel
    {
        public DynamicsReportModel()
        {
            Categories = new List<int>();
            GroupBy = 1;
            ChartJsonCreated = ChartJsonClosed = "[]";
        }

        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>Selected category ids; empty means all categories.</summary>
        public List<int> Categories { get; set; }
        /// <summary>1 = by day, 7 = by week, 30 = by month.</summary>
        public int GroupBy { get; set; }

        /// <summary>Comma-joined ["interval", count] pairs of tickets created ("[]" before GetData).</summary>
        public string ChartJsonCreated { get; private set; }
        /// <summary>Comma-joined ["interval", count] pairs of tickets closed ("[]" before GetData).</summary>
        public string ChartJsonClosed { get; private set; }

        public void GetData()
        {
            // Tickets from the whole last day fall inside BETWEEN.
            DateTo = DateTo.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            string categoryQ = "";
            if (Categories.Count > 0)
                categoryQ = " AND (hdIssues.CategoryID IN @Categories)";

            var args = new { DateFrom = DateFrom, DateTo = DateTo, InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID, Categories = Categories.ToArray() };
            List<DateTime> created, closed;
            using (var con = DBUtils.GetNewOpenConnection())
            {
                created = con.Query<DateTime>("select IssueDate from hdIssues where IssueDate BETWEEN @DateFrom and @DateTo AND InstanceID=@InstanceID" + categoryQ, args).ToList();
                closed = con.Query<DateTime>("select ResolvedDate from hdIssues where ResolvedDate BETWEEN @DateFrom and @DateTo AND InstanceID=@InstanceID" + categoryQ, args).ToList();
            }

            // One entry per calendar day in the range, so days without tickets still count as zero.
            var dates = new List<DateTime>();
            for (DateTime day = DateFrom.Date; day <= DateTo; day = day.AddDays(1))
                dates.Add(day);

            ChartJsonCreated = GetChartJson(created, dates);
            ChartJsonClosed = GetChartJson(closed, dates);
        }

        private string GetChartJson(List<DateTime> ticketDates, List<DateTime> dates)
        {
            var perDay = ticketDates.GroupBy(d => d.Date).ToDictionary(g => g.Key, g => g.Count());

            // Intervals keep the order in which they first appear in the day list.
            var intervals = dates.GroupBy(day => GroupFunction(day))
                .Select(g => new { IntervalName = g.Key, IssuesCount = g.Sum(day => perDay.ContainsKey(day) ? perDay[day] : 0) });

            if (!intervals.Any())
                return "[]";
            return intervals.Select(row => "[\"" + row.IntervalName + "\", " + row.IssuesCount + "]").Aggregate((current, next) => current + "," + next);
        }

        /// <summary>
        /// The interval name of a day: "dd MMM" by day, "week N" by week, the month name by month.
        /// </summary>
        private string GroupFunction(DateTime date)
        {
            switch (GroupBy)
            {
                case 1:
                    return date.ToString("dd MMM");
                case 7:
                    return "week " + DynamicsReport.GetWeekNumber(date);
                case 30:
                    return CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(date.Month);
            }
            return "";
        }
    }
}
