// The reports of both generations (Reports.aspx and the other WebForms report pages, the Reporting
// controller's views), over HTTP against the copied site, on tickets this fixture files through the site.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using HelpDesk.BusinessLayer;
using NUnit.Framework;
using Browser = HelpDesk.Tests.Visitor;

namespace HelpDesk.Tests
{
    /// <summary>
    /// Every test reads the names, ids and dates set once in FileTickets, so the expected counts
    /// follow from its four tickets. The user submitted four tickets, and three of them are still
    /// active. The technician has one closed ticket and one active ticket.
    /// </summary>
    public class ReportsTests
    {
        /// <summary>The text of a page's table rows, cells joined by "|", e.g. "rtech|Rita|Tech|1|1|1".</summary>
        static List<string> Rows(string page) =>
            Regex.Matches(page, "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>()
                .Select(m => string.Join("|", Regex.Matches(m.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Cast<Match>()
                    .Select(c => WebUtility.HtmlDecode(Regex.Replace(c.Groups[1].Value, "<[^>]+>", "")).Trim())))
                .Where(r => r.Length > 0).ToList();

        /// <summary>
        /// Six hex characters from a new Guid go into every name below, so this run's company,
        /// users and category don't meet rows left by other runs in the same database.
        /// </summary>
        static string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// The technician's login is the first cell of the technician rows, and the company and
        /// category names are the first cells of their rows. The assertions match whole rows on
        /// these values.
        /// </summary>
        static string tech = "rtech" + suffix, user = "ruser" + suffix, company = "RepCo " + suffix, category = "RepCat " + suffix;
        static int categoryId, techId, userId;
        static int closedTicket, assignedTicket, olderTicket, plainTicket;
        /// <summary>
        /// Both dates are read back from the database with the time dropped, so they follow the
        /// stamps the site wrote and not the test machine's clock. olderDay is two days before
        /// today.
        /// </summary>
        static DateTime today, olderDay;

        /// <summary>
        /// A company with one user, a technician, a category of their own, and four tickets filed by the user in it
        /// through the site: one the admin filed on the user's behalf and assigned to the technician, one the technician
        /// was assigned and closed, one filed two days earlier, one left alone.
        /// </summary>
        [OneTimeSetUp]
        public void FileTickets()
        {
            // The trailing SELECT @@IDENTITY makes the batch return the new row's id, which
            // Execute hands back for conversion.
            int companyId = Convert.ToInt32(TestEnvironment.Execute("INSERT INTO hdCompanies (Name, InstanceID) VALUES (@p0, 0) SELECT @@IDENTITY", company));
            categoryId = Convert.ToInt32(TestEnvironment.Execute("INSERT INTO hdCategories (Name, InstanceID, ForTechsOnly, OrderByNumber) VALUES (@p0, 0, 0, 5) SELECT @@IDENTITY", category));
            techId = UserUtils.AddNewUser(tech, "pw-" + tech, tech + "@localhost", "Rita", "Tech", "", "", "", 0, false);
            // This grants the technician the new category, whose tickets are then assigned to them
            // below.
            UserUtils.AddCategoryPermission(techId, categoryId);
            // The trailing companyId ties the user to the new company, which is how their tickets
            // reach the company report.
            userId = UserUtils.AddNewUser(user, "pw-" + user, user + "@localhost", "Ulf", "User", "", "", "", 0, false, companyId);

            // A Browser made without credentials acts as the admin in every test here.
            var admin = new Browser();
            var submitter = new Browser(user, "pw-" + user);
            // The admin files this ticket for the user and assigns it to the technician. It counts
            // as one of the user's four tickets and as the technician's active one. The
            // technician's on-behalf count stays 0, because the admin filed it.
            assignedTicket = admin.NewTicket("report on behalf " + suffix, categoryId, "OnBehalf", "true", "OnBehalfUserId", userId.ToString(), "AssigneeID", techId.ToString());
            closedTicket = submitter.NewTicket("report closed " + suffix, categoryId);
            olderTicket = submitter.NewTicket("report older " + suffix, categoryId);
            plainTicket = submitter.NewTicket("report plain " + suffix, categoryId);
            // The ticket must be the technician's before it is closed, or the close would not
            // count among the technician's closed tickets.
            Assert.That(admin.Post("Ticket/SaveAssignee", "ticketId", closedTicket.ToString(), "userId", techId.ToString()).StatusCode, Is.EqualTo(HttpStatusCode.OK));
            // Closing through the site answers with a redirect (302), not a page.
            Assert.That(new Browser(tech, "pw-" + tech).Get("Ticket/Close?ticketId=" + closedTicket).StatusCode, Is.EqualTo(HttpStatusCode.Found));
            // spread over days: the site stamps tickets with the time they are filed
            TestEnvironment.Execute("UPDATE hdIssues SET IssueDate=DATEADD(day, -2, IssueDate) WHERE IssueID=@p0", olderTicket);
            // The plain ticket keeps its filing stamp, so its date stands for the day all three
            // unshifted tickets were filed.
            today = ((DateTime)TestEnvironment.Execute("SELECT IssueDate FROM hdIssues WHERE IssueID=@p0", plainTicket)).Date;
            olderDay = ((DateTime)TestEnvironment.Execute("SELECT IssueDate FROM hdIssues WHERE IssueID=@p0", olderTicket)).Date;
            // Status 3 is the one the site's close left on the ticket. The counts asserted below
            // depend on that close having happened.
            Assert.That(TestEnvironment.Execute("SELECT StatusID FROM hdIssues WHERE IssueID=@p0", closedTicket), Is.EqualTo(3), "closed through the site");
        }

        [Test]
        public void ReportsMenuLinksEveryReport()
        {
            var admin = new Browser();
            string page = admin.Page("Reports.aspx");
            // The WebForms menu links its pages by relative href, and the Reporting index links
            // the controller's actions by /Reporting paths.
            Assert.That(page, Does.Contain("href=\"ReportTechnicianStat.aspx\"").And.Contain("href=\"ReportCompanyStat.aspx\"").And.Contain("href=\"DynamicsReport.aspx\""));
            Assert.That(admin.Page("Reporting/Index"), Does.Contain("/Reporting/Summary").And.Contain("/Reporting/CustomReport").And.Contain("/Reporting/Speed"));
        }

        [Test]
        public void TechnicianStatCountsTheTechniciansClosedAndActiveTickets()
        {
            var admin = new Browser();
            // closed, active, filed on behalf of users
            Assert.That(Rows(admin.Page("Reporting/TechnicianStat")), Does.Contain(tech + "|Rita|Tech|1|1|0"));
            // The WebForms row has no on-behalf column. Since list containment compares whole
            // rows, the expected text stops after the active count.
            Assert.That(Rows(admin.Page("ReportTechnicianStat.aspx")), Does.Contain(tech + "|Rita|Tech|1|1"));
            // The btnExcel value in the query switches the same action to an export.
            var excel = admin.Get("Reporting/TechnicianStat?btnExcel=Export");
            Assert.That(excel.Content.Headers.ContentType.MediaType, Is.EqualTo("application/vnd.ms-excel"));
            // The export is still an HTML table, so Rows can read it, and it holds the same row as
            // the page.
            Assert.That(Rows(excel.Content.ReadAsStringAsync().Result), Does.Contain(tech + "|Rita|Tech|1|1|0"));
        }

        [Test]
        public void TechnicianStatOfTheWebFormsPageKeepsToTheDatesGiven()
        {
            var admin = new Browser();
            string page = admin.Page("ReportTechnicianStat.aspx");
            // Tomorrow is both the start and the end, so no ticket of this fixture falls in the
            // range.
            string from = today.AddDays(1).ToString("yyyy-MM-dd");
            // The btnDateRefresh.x and .y fields are what a browser posts for a click on an image
            // input, which is how the postback knows the button was pressed.
            var response = admin.PostBack("ReportTechnicianStat.aspx", page, Browser.P + "txtDateFrom", from, Browser.P + "txtDateTo", from,
                Browser.P + "btnDateRefresh.x", "1", Browser.P + "btnDateRefresh.y", "1");
            // Not any technician row with counts is expected, so the check looks for the login as
            // a prefix instead of a whole row.
            Assert.That(Rows(response.Content.ReadAsStringAsync().Result).Any(r => r.StartsWith(tech + "|")), Is.False, "no tickets tomorrow");
        }

        [Test]
        public void CompanyAndUserStatCountSubmittedAndActiveTickets()
        {
            var admin = new Browser();
            // The company row reads 4|3: four tickets were submitted, the on-behalf one plus the
            // user's three, and 3 are active once the closed ticket is taken off.
            Assert.That(Rows(admin.Page("Reporting/CompanyStat")), Does.Contain(company + "|4|3"));
            Assert.That(Rows(admin.Page("ReportCompanyStat.aspx")), Does.Contain(company + "|4|3"));
            Assert.That(Rows(admin.Page("Reporting/UserStat")), Does.Contain(user + "|Ulf|User|4|3"));
        }

        [Test]
        public void DynamicsCountsTicketsCreatedAndClosedPerDay()
        {
            var admin = new Browser();
            // Only the fixture's own category is selected, so tickets from other fixtures don't
            // change the daily counts.
            var response = admin.Post("Reporting/Dynamics", "catSelect", categoryId.ToString(), "dateFrom", olderDay.ToString("yyyy-MM-dd"),
                "dateTo", today.ToString("yyyy-MM-dd"), "groupBy", "1");
            var rows = Rows(response.Content.ReadAsStringAsync().Result);
            // olderDay holds the single shifted ticket, created that day and not closed.
            Assert.That(rows, Does.Contain(olderDay.ToString("dd MMM") + "|1|0"));
            // Today holds three created tickets (on-behalf, closed and plain), and the closed one
            // was also closed today, hence 3|1.
            Assert.That(rows, Does.Contain(today.ToString("dd MMM") + "|3|1"));
        }

        [Test]
        public void DynamicsReportPageBuildsTheChartAddressFromTheCounts()
        {
            var admin = new Browser();
            string page = admin.Page("DynamicsReport.aspx");
            var response = admin.PostBack("DynamicsReport.aspx", page, Browser.P + "ddlCat", categoryId.ToString(),
                Browser.P + "tbDateFrom", olderDay.ToString("yyyy-MM-dd"), Browser.P + "tbDateTo", today.ToString("yyyy-MM-dd"), Browser.P + "btnBuild", "Build");
            // The chart address is HTML-encoded in the attribute and URL-encoded inside it, so
            // both are undone before the series are matched. The series read 1,0,3 created over
            // olderDay, the empty day between and today, and 0,0,1 closed.
            var img = Regex.Match(response.Content.ReadAsStringAsync().Result, "<img[^>]*src=\"(getgooglechart.ashx\\?url=[^\"]+)\"");
            Assert.That(img.Success, "the chart image goes through getgooglechart.ashx");
            // the image itself comes from the outside chart service, which is not reachable here
            Assert.That(WebUtility.UrlDecode(WebUtility.HtmlDecode(img.Groups[1].Value)), Does.Contain("chd=t:1,0,3|0,0,1"));
            // a start after the end gives an empty chart, not an error
            response = admin.PostBack("DynamicsReport.aspx", page, Browser.P + "tbDateFrom", today.ToString("yyyy-MM-dd"), Browser.P + "tbDateTo", olderDay.ToString("yyyy-MM-dd"),
                Browser.P + "btnBuild", "Build");
            // This postback sends no category, and the range runs backward. An OK status shows
            // that neither breaks the page.
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK));
            // the proxy refuses local addresses, also when written as IPv4-mapped IPv6 ones
            string local = TestEnvironment.BaseUrl.Replace("127.0.0.1", "[::ffff:127.0.0.1]") + "Login.aspx";
            // EscapeDataString keeps the whole local address as one query value. The proxy must
            // answer 400 instead of fetching the login page.
            Assert.That(admin.Get("getgooglechart.ashx?url=" + Uri.EscapeDataString(local)).StatusCode, Is.EqualTo(HttpStatusCode.BadRequest));
        }

        [Test]
        public void DynamicsRefusesMoreThanAYearAndShowsNothingForABackwardRange()
        {
            var admin = new Browser();
            // Two years back to today is over the one-year limit, so the page shows the error
            // instead of a table.
            string page = admin.Post("Reporting/Dynamics", "dateFrom", today.AddYears(-2).ToString("yyyy-MM-dd"), "dateTo", today.ToString("yyyy-MM-dd"))
                .Content.ReadAsStringAsync().Result;
            Assert.That(page, Does.Contain("Error: 1 year is a maximum period"));
            page = admin.Post("Reporting/Dynamics", "dateFrom", today.ToString("yyyy-MM-dd"), "dateTo", olderDay.ToString("yyyy-MM-dd"))
                .Content.ReadAsStringAsync().Result;
            // Rows ending in two numbers are the daily data rows. For a start after the end there
            // must be none, while header or form rows may remain.
            Assert.That(Rows(page).Where(r => Regex.IsMatch(r, @"\|\d+\|\d+$")), Is.Empty);
        }

        [Test]
        public void SpeedAveragesResponseAndResolutionHoursPerDay()
        {
            // 90 minutes to the first response, 3 hours to the close
            TestEnvironment.Execute("UPDATE hdIssues SET StartDate=DATEADD(minute, 90, IssueDate), ResolvedDate=DATEADD(minute, 180, IssueDate) WHERE IssueID=@p0", olderTicket);
            // The try/finally puts the ticket's times back even when an assertion fails, since the
            // Dynamics and Summary tests read the same ticket.
            try
            {
                var admin = new Browser();
                var page = admin.Post("Reporting/Speed", "catSelect", categoryId.ToString(), "dateFrom", olderDay.ToString("yyyy-MM-dd"),
                    "dateTo", olderDay.ToString("yyyy-MM-dd"), "groupBy", "1").Content.ReadAsStringAsync().Result;
                var rows = Rows(page);
                // The 90 minutes to the first response are averaged in hours: 90 / 60 = 1.5. The
                // ticket is the only one in the category on olderDay.
                Assert.That(rows, Does.Contain(olderDay.ToShortDateString() + "|1.5"));
                // The close came 180 minutes after filing, which is 3 hours to resolution.
                Assert.That(rows, Does.Contain(olderDay.ToShortDateString() + "|3"));
                // the figures stay numbers with a point where the server's culture writes a comma
                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // German formatting writes 1.5 as "1,5". The model runs in this process, so the
                // thread culture set here is the one its formatting sees.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try
                {
                    var model = new HelpDesk.Models.SpeedReportModel { DateFrom = olderDay, DateTo = olderDay, Categories = new List<int> { categoryId } };
                    model.GetData();
                    // The JSON must still end in ", 1.5]", with a point, for the chart to read it
                    // as a number.
                    Assert.That(model.ChartJsonResponse, Does.EndWith(", 1.5]"));
                }
                finally
                {
                    // The previous culture is restored so later tests in this thread format as
                    // before.
                    System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                }
            }
            finally
            {
                // Both times go back to unset, as they were before this test.
                TestEnvironment.Execute("UPDATE hdIssues SET StartDate=NULL, ResolvedDate=NULL WHERE IssueID=@p0", olderTicket);
            }
        }

        [Test]
        public void SummaryListsTheCategorysTicketsAndExportsThem()
        {
            var admin = new Browser();
            string from = olderDay.ToString("yyyy-MM-dd");
            string page = admin.Post("Reporting/Summary", "dateFrom", from, "catSelect", categoryId.ToString(), "btnSearch", "Search")
                .Content.ReadAsStringAsync().Result;
            // From olderDay on, all four of the category's tickets are found, since no dateTo is
            // sent.
            Assert.That(page, Does.Contain("Tickets: 4"));
            // The category row counts all four tickets, and the status row counts the single
            // closed one.
            Assert.That(Rows(page), Does.Contain(category + "|4").And.Contain("Closed|1"));
            page = admin.Page("Reporting/Summary");
            // A plain GET shows the form without running a search.
            Assert.That(page, Does.Not.Contain("Tickets: "), "no search yet");
            // The date posted in the search above comes back as the field's value on a later
            // visit.
            Assert.That(page, Does.Contain("name=\"dateFrom\" value=\"" + from + "\""), "the dates are kept in a cookie");

            // statusId 3 keeps only closed tickets in the export.
            var excel = admin.Post("Reporting/Summary", "dateFrom", from, "catSelect", categoryId.ToString(), "statusId", "3", "btnExcel", "Export");
            Assert.That(excel.Content.Headers.ContentType.MediaType, Is.EqualTo("application/vnd.ms-excel"));
            string sheet = excel.Content.ReadAsStringAsync().Result;
            // The closed ticket's subject is in the sheet, and the plain ticket's subject, still
            // open, is not.
            Assert.That(sheet, Does.Contain("report closed " + suffix).And.Not.Contain("report plain " + suffix));

            // a label with a quote and a comma keeps its row
            TestEnvironment.Execute("UPDATE hdCategories SET Name=@p0 WHERE CategoryID=@p1", "Say \"hi\", " + category, categoryId);
            try
            {
                page = admin.Post("Reporting/Summary", "dateFrom", from, "catSelect", categoryId.ToString(), "btnSearch", "Search").Content.ReadAsStringAsync().Result;
                // The whole label, quotes and comma included, must stay in one cell followed by
                // its count.
                Assert.That(Rows(page), Does.Contain("Say \"hi\", " + category + "|4"));
            }
            finally
            {
                // The name is put back even after a failure, since other tests match rows on the
                // plain category name.
                TestEnvironment.Execute("UPDATE hdCategories SET Name=@p0 WHERE CategoryID=@p1", category, categoryId);
            }
        }

        [Test]
        public void CustomReportCountsTicketsPerCategory()
        {
            var admin = new Browser();
            // The range starts a day before olderDay and ends today, so it covers all four
            // tickets.
            string page = admin.Post("Reporting/CustomReport", "DateFrom", olderDay.AddDays(-1).ToString("yyyy-MM-dd"), "DateTo", today.ToString("yyyy-MM-dd"),
                "GroupBy", "Category", "AggregateBy", "TicketsCount").Content.ReadAsStringAsync().Result;
            // Both count cells of the category's row read 4, one for each ticket filed in setup.
            Assert.That(Rows(page), Does.Contain(category + "|4|4"));
        }

        [Test]
        public void PlainUserIsRefusedTheReports()
        {
            var submitter = new Browser(user, "pw-" + user);
            var response = submitter.Get("Reporting/TechnicianStat");
            // A plain user is not refused with an error status. The site redirects the user to the
            // login page, which the Location header shows.
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(response.Headers.Location.OriginalString, Does.Contain("/User/Login"));
        }
    }
}
