/*
 * Builds two chart data strings of average ticket response and resolution times, in hours, for the
 * current instance over a date range. GetData widens the end date to the last second of its day
 * and reads each issue's minutes to start and to resolution. It averages those per issue date,
 * then buckets the daily averages by day, by week or by month according to GroupBy. Days and weeks
 * without data appear as zero, while months without data are left out. ChartJsonResponse and
 * ChartJsonResolution stay unset until GetData has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using NorviNix;
using System.Globalization;

namespace HelpDesk.Models
{
    public class SpeedReportModel : DynamicsReportModel
    {
        /// <summary>
        /// Holds comma-joined pairs of the form ["label", hours], or "[]" when there is no bucket.
        /// </summary>
        public string ChartJsonResponse { get; private set; }
        public string ChartJsonResolution { get; private set; }

        public void GetData()
        {
            // Moves DateTo to 23:59:59 of its date so that BETWEEN takes in issues logged at any
            // time on the last day; the widened value is also written back to the property.
            DateTo = DateTo.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
            string categoryQ = "";
            // The IN filter is added only when categories are selected, and Dapper expands the
            // array parameter into a value list.
            if (Categories.Count > 0 )
                categoryQ = " AND (hdIssues.CategoryID IN @Categories)";
            IEnumerable<dynamic> rows;
            // Dapper's default buffered Query reads all rows before the connection is disposed, so
            // rows can be enumerated several times below. DATEDIFF yields null when StartDate or
            // ResolvedDate is null, which is the case for tickets not yet started or resolved.
            using(var con = DBUtils.GetNewOpenConnection())
                rows = con.Query<dynamic>(@"select IssueID, IssueDate, DATEDIFF(mi, IssueDate, StartDate) as ResponseTime, DATEDIFF(mi, IssueDate, ResolvedDate) as ResolutionTime from hdIssues where IssueDate BETWEEN @DateFrom and @DateTo AND InstanceID=@InstanceID" + categoryQ, new { DateFrom = DateFrom, DateTo = DateTo, InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID, Categories = Categories.ToArray() });
        
            // Adds one entry per calendar date from DateFrom through DateTo; for example, the 1st
            // to the 3rd gives three dates.
            List<DateTime> lst_day = new List<DateTime>();
            for (DateTime day = DateFrom; day <= DateTo; day = day.AddDays(1))
            {
                lst_day.Add(day.Date);
            }
            // Week starts step seven days from DateFrom, so they fall on DateFrom's weekday and
            // not necessarily on a Monday.
            List<DateTime> lst_week = new List<DateTime>();
            for (DateTime day = DateFrom; day <= DateTo; day = day.AddDays(7))
            {
                lst_week.Add(day.Date);
            }
            // Nulls are dropped before averaging, so a day's average covers only the issues that
            // have a value. The key is the issue date without its time.
            var group_byDay_respond = rows.Where(ticket => ticket.ResponseTime != null).GroupBy(ticket => (DateTime)ticket.IssueDate.Date)
                .Select(g => new { IssueDate = g.Key, ResponseTime = g.Average(t => (int)t.ResponseTime) });
            var group_byDay_resolve = rows.Where(ticket => ticket.ResolutionTime != null).GroupBy(ticket => (DateTime)ticket.IssueDate.Date)
                .Select(g => new { IssueDate = g.Key, ResolutionTime = g.Average(t => (int)t.ResolutionTime) });

                        IEnumerable<dynamic> group_all_respond = Enumerable.Empty<dynamic>();
            IEnumerable<dynamic> group_all_resolve = Enumerable.Empty<dynamic>();
            if (GroupBy == 1) //by day
            {
                // The left join yields one entry per listed day, and days without issues get 0
                // instead of being skipped. For example, a day averaging 30 minutes followed by an
                // empty day gives "0.5" and "0".
                group_all_respond = from day in lst_day
                                        join row in group_byDay_respond on day equals row.IssueDate into leftJoin
                                        from r in leftJoin.DefaultIfEmpty()
                                        group r by day.Date into g
                                        select new
                                        {
                                            DateName = g.Key.ToShortDateString(),
                                            ResponseTime = g.Average(r => r == null ? 0.0 : r.ResponseTime)
                                        };
                group_all_resolve = from day in lst_day
                                    join row in group_byDay_resolve on day equals row.IssueDate into leftJoin
                                    from r in leftJoin.DefaultIfEmpty()
                                    group r by day.Date into g
                                    select new
                                    {
                                        DateName = g.Key.ToShortDateString(),
                                        ResolutionTime = g.Average(r => r == null ? 0.0 : r.ResolutionTime)
                                    };
            }
            if (GroupBy == 7)
            {
                var cal = DateTimeFormatInfo.CurrentInfo.Calendar;

                // Matches each week start to every day with the same week number, where weeks
                // begin on Monday. It then averages the daily averages equally, whatever their
                // issue counts: days at 30 and 90 minutes give 60 minutes, which prints as "1". A
                // week with no data gets 0.
                group_all_respond = from week in lst_week
                                    join row in group_byDay_respond on cal.GetWeekOfYear(week, CalendarWeekRule.FirstDay, DayOfWeek.Monday) equals cal.GetWeekOfYear(row.IssueDate, CalendarWeekRule.FirstDay, DayOfWeek.Monday) into leftJoin
                                    from r in leftJoin.DefaultIfEmpty()
                                    group r by week.Date into g
                                    select new
                                    {
                                        DateName = g.Key.ToShortDateString(),
                                        ResponseTime = g.Average(r => r == null ? 0.0 : r.ResponseTime)
                                    };
                group_all_resolve = from week in lst_week
                                    join row in group_byDay_resolve on cal.GetWeekOfYear(week, CalendarWeekRule.FirstDay, DayOfWeek.Monday) equals cal.GetWeekOfYear(row.IssueDate, CalendarWeekRule.FirstDay, DayOfWeek.Monday) into leftJoin
                                    from r in leftJoin.DefaultIfEmpty()
                                    group r by week.Date into g
                                    select new
                                    {
                                        DateName = g.Key.ToShortDateString(),
                                        ResolutionTime = g.Average(r => r == null ? 0.0 : r.ResolutionTime)
                                    };
            }
            if (GroupBy == 30)
            {
                // Buckets the daily averages by month number 1 to 12, so DateName is that number
                // rather than a date, and months with no issues are omitted.
                group_all_respond = from row in group_byDay_respond
                                    group row by row.IssueDate.Month
                                        into g
                                        select new
                                        {
                                            DateName = g.Key,
                                            ResponseTime = g.Average(r => r == null ? 0.0 : r.ResponseTime)
                                        };
                group_all_resolve = from row in group_byDay_resolve
                                    group row by row.IssueDate.Month
                                        into g
                                        select new
                                        {
                                            DateName = g.Key,
                                            ResolutionTime = g.Average(r => r == null ? 0.0 : r.ResolutionTime)
                                        };
            }
            // Any GroupBy value other than 1, 7 or 30 leaves both sequences empty, which produces
            // "[]".
            if (group_all_respond.Any())
            {
                // Minutes are converted to hours with up to two decimals and a decimal point in any
                // culture, e.g. 90 minutes becomes "1.5". The output is the comma-joined inner pairs
                // without outer brackets, while the empty case is "[]".
                ChartJsonResponse = group_all_respond.Select(row => "[\"" + row.DateName + "\", " + (row.ResponseTime / 60.0).ToString("0.##", CultureInfo.InvariantCulture) + "]").Aggregate((current, next) => current + "," + next);
            }
            else
            {
                ChartJsonResponse = "[]";
            }

            if (group_all_resolve.Any())
            {
                // Uses the same pair format and hour conversion as the response series.
                ChartJsonResolution = group_all_resolve.Select(row => "[\"" + row.DateName + "\", " + (row.ResolutionTime / 60.0).ToString("0.##", CultureInfo.InvariantCulture) + "]").Aggregate((current, next) => current + "," + next);
            }
            else
            {
                ChartJsonResolution = "[]";
            }
        }
    }
}
