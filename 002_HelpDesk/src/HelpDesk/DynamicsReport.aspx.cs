/*
 * Builds a bar chart of tickets created and tickets closed over a date range, optionally limited
 * to chosen categories. On first load the range is set to the last seven days and the category
 * list is filled. The build button runs two queries with the same range and filter. Each result
 * becomes per-day counts padded with zeros, summed per day, week or month as chosen in ddlGroup,
 * and both series go into a Google Charts image address served through getgooglechart.ashx.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Globalization;

using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class DynamicsReport : HDPage
    {
        protected Label lblCat;
        protected ListBox ddlCat;
        protected Label lblFrom;
        protected TextBox tbDateFrom;
        protected Label lblTo;
        protected TextBox tbDateTo;
        protected DropDownList ddlGroup;
        protected Button btnBuild;
        protected HtmlImage imgChart;
        protected DataGrid gridTest;

        protected void Page_Load(object sender, EventArgs e)
        {
            ActiveMenuElement = MenuElements.Reports;

            if (!IsPostBack)
            {
                tbDateFrom.Text = VariousUtils.GetCurrTime().Date.AddDays(-7).ToString(@"yyyy-MM-dd");
                tbDateTo.Text = VariousUtils.GetCurrTime().Date.ToString(@"yyyy-MM-dd");

                BindCategories();
            }
        }

        /// <summary>
        /// Puts a selected "(all)" item first, then the instance's categories ordered by section
        /// and name. A category in a section shows as "Section / Name"; one without a section gets
        /// an empty Section from the LEFT JOIN and shows its name alone. Each item's value is the
        /// CategoryID that btnBuild_Click puts into its IN filter.
        /// </summary>
        private void BindCategories()
        {
            cmd.CommandText = @"SELECT hdCategories.Name, hdCategories.CategoryID, hdSections.Name as Section FROM hdCategories
				LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID 
				WHERE hdCategories.InstanceID=" + Instance.CurrentInstanceID + @"
				ORDER BY hdSections.Name, hdCategories.Name";

            cn.Open();

            ListItem li = new ListItem("(all)", "-1");
            li.Selected = true;
            ddlCat.Items.Add(li);

            SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                if (dr["Section"].ToString() != "")
                {
                    ddlCat.Items.Add(new ListItem(dr["Section"].ToString() + " / " + dr["Name"].ToString(), dr["CategoryID"].ToString()));
                }
                else
                {
                    ddlCat.Items.Add(new ListItem(dr["Name"].ToString(), dr["CategoryID"].ToString()));
                }
            }
            cn.Close();
        }

        protected void btnBuild_Click(object sender, EventArgs e)
        {
            DateTime fromDate, toDate;
            if (!DateTime.TryParse(tbDateFrom.Text, out fromDate))
            {
                fromDate = VariousUtils.GetCurrTime().Date.AddMonths(-1);
            }

            if (!DateTime.TryParse(tbDateTo.Text, out toDate))
            {
                toDate = VariousUtils.GetCurrTime().Date;
            }
            // Moves the end to 23:59:59 of its day, so the BETWEEN filters below take in tickets
            // from the whole last day, not only those stamped at midnight.
            toDate = toDate.AddHours(23).AddMinutes(59).AddSeconds(59);

            var cats = new List<string>();
            int intCat = 0;
            string catList = "";
            // Collects the selected category values, but if "(all)" (value -1) is selected the
            // list is emptied and the loop stops, so no filter is added even with other categories
            // selected. For example, selecting 3 and 5 gives " AND (hdIssues.CategoryID IN
            // (3,5))".
            foreach (ListItem li in ddlCat.Items)
            {
                if (li.Selected)
                {
                    if (int.TryParse(li.Value, out intCat))
                    {
                        if (intCat == -1)
                        {
                            cats.Clear();
                            break;
                        }
                        cats.Add(li.Value);
                    }
                }
            }
            if (cats.Count > 0)
            {
                catList = string.Format(" AND (hdIssues.CategoryID IN ({0}))", string.Join(",", cats.ToArray()));
            }

            cn.Open();

            cmd.CommandText = "select IssueID, IssueDate as Date from hdIssues where IssueDate BETWEEN @DateFrom and @DateTo AND InstanceID=" + Instance.CurrentInstanceID + catList;
            cmd.Parameters.AddWithValue("@DateFrom", fromDate);
            cmd.Parameters.AddWithValue("@DateTo", toDate);
            var drc = cmd.ExecuteReader();

            var dtCreated = new DataTable();
            dtCreated.Load(drc);
            drc.Close();

            cmd.CommandText = "select IssueID, ResolvedDate as Date from hdIssues where ResolvedDate BETWEEN @DateFrom and @DateTo AND InstanceID=" + Instance.CurrentInstanceID + catList;
            drc = cmd.ExecuteReader();

            var dtClosed = new DataTable();
            dtClosed.Load(drc);
            drc.Close();

            cn.Close();

            var dates = new List<DateTime>();
            // One entry per calendar day; since the end is 23:59:59, its own day is included, so
            // day 1 to day 7 gives seven entries.
            for (DateTime i = fromDate; i <= toDate; i = i.AddDays(1))
            {
                dates.Add(i.Date);
            }

            string chartStringCreated;
            string chartStringClosed;
            string chartLabelsString;
            string chartLabelsStringClosed;
            int maxValue;
            int maxValueClosed;

            GetStringForGoogleCharts(dtCreated, dates, out chartStringCreated, out chartLabelsString, out maxValue);
            GetStringForGoogleCharts(dtClosed, dates, out chartStringClosed, out chartLabelsStringClosed, out maxValueClosed);

            // Both series are scaled to the larger of the two maxima so created and closed bars
            // share one axis.
            int axisMaxValue = (maxValue > maxValueClosed ? maxValue : maxValueClosed);

            // The two series are separated by "|", axisMaxValue sets both the y-axis range and the
            // data scaling, and the last value is the gridline step as a percent of the height: a
            // maximum of 8 gives 100/8 = 12.5, one line per ticket.
            string chartData = string.Format(@"http://chart.apis.google.com/chart?chxt=y,x&chbh=a&chs=900x250&cht=bvg&chco=A2C180,3D7930&chd=t:{0}|{1}&chxr=0,0,{2},1&chxl=1:|{3}&chds=0,{2},0,{2}&chdl=Tickets+created|Tickets+closed&chg=0,{4}",
                                            chartStringCreated,
                                            chartStringClosed,
                                            axisMaxValue,
                                            chartLabelsString,
                                            (100d / axisMaxValue).ToString("#.#"));

            // The chart address is URL-encoded because its "&" and "|" would otherwise split into
            // the handler's own query string.
            chartData = @"getgooglechart.ashx?url=" + HttpUtility.UrlEncode(chartData);

            imgChart.Src = chartData;

            imgChart.Visible = true;
        }

        /// <summary>
        /// Maps a day to its bucket label: "1" gives day and month, "7" the week number, "30" the
        /// month name; any other value gives an empty label, putting all days in one bucket. Days
        /// with equal labels are summed, so the same month in two years shares a bucket.
        /// </summary>
        private string GroupFunction(DateTime date)
        {
            var res = "";
            switch (ddlGroup.SelectedValue)
            {
                case "1":
                    res = date.ToString("dd MMM");
                    break;
                case "7":
                    res = "week " + GetWeekNumber(date);
                    break;
                case "30":
                    res = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(date.Month);
                    break;
            }
            return res;
        }

        /// <summary>
        /// Weeks start on Monday, and week 1 is the first week with at least four days in the new
        /// year, under the current culture's calendar.
        /// </summary>
        public static int GetWeekNumber(DateTime dtPassed)
        {
            CultureInfo ciCurr = CultureInfo.CurrentCulture;
            return ciCurr.Calendar.GetWeekOfYear(dtPassed, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
        public static int GetDayNumber(DateTime dtPassed)
        {
            CultureInfo ciCurr = CultureInfo.CurrentCulture;
            return ciCurr.Calendar.GetDayOfYear(dtPassed);
        }

        /// <summary>
        /// Counts rows per calendar day, left-joins every day in dates so days without tickets
        /// count 0, then sums days per GroupFunction label in order of first appearance. For
        /// example, daily counts 2, 0 and 3 within week 10 with weekly grouping give chartString
        /// "5" and label "week 10".
        /// </summary>
        private void GetStringForGoogleCharts(DataTable dt, List<DateTime> dates, out string chartString, out string chartLabelsString, out int maxValue)
        {
            //get dates on which we want to have counts
            var query = from row in dt.AsEnumerable()
                        group row by new
                        {
                            row.Field<DateTime>("Date").Date
                        } into g
                        select new
                        {
                            IssueDate = g.Key.Date,
                            IssuesCount = g.Count()
                        };

            //just the full dataset for our preferred interval, incl dates with 0 count
            var query2 = from day in dates
                         join row in query on day equals row.IssueDate into leftJoin
                         from row in leftJoin.DefaultIfEmpty()
                         select new { Date = day, IssueCount = (row == null ? 0 : row.IssuesCount) };

            //grouping for our selected grouping option
            var query3 = from row in query2
                         group row by new { GroupInterval = GroupFunction(row.Date) } into g
                         select new
                         {
                             IssuesCount = g.Sum(row => row.IssueCount),
                             IntervalName = g.Key.GroupInterval,
                         };

            // A start date after the end date leaves the date list empty, which gives empty strings
            // and a maximum of 0.
            chartString = query3.Select(row => row.IssuesCount.ToString()).DefaultIfEmpty("").Aggregate((current, next) => current + "," + next);
            chartLabelsString = query3.Select(row => row.IntervalName).DefaultIfEmpty("").Aggregate((current, next) => current + "|" + next);

            maxValue = query3.Select(row => row.IssuesCount).DefaultIfEmpty(0).Max();
        }
    }
}
