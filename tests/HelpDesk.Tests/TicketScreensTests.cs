// The MVC ticket screens (TicketsController, TicketController and their views): the list with its modes, filters,
// more rows and bulk actions, new tickets (also a guest's), search with CSV, viewing and commenting, the workflow actions,
// forwarding and printing, over HTTP against the copied site.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using HelpDesk.BusinessLayer;
using NUnit.Framework;
using Client = HelpDesk.Tests.Visitor;

namespace HelpDesk.Tests
{
    public class TicketScreensTests
    {
        /// <summary>
        /// Six hex digits shared by every user name, subject and tag of one run, keeping them apart
        /// from rows left by earlier runs.
        /// </summary>
        static readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// Each of these users gets the password "pw-" plus the name, as Prepare creates them and
        /// User() and Other() sign in.
        /// </summary>
        static readonly string user = "tkuser" + suffix, other = "tkother" + suffix, tech = "tktech" + suffix;
        static int userId, techId;
        /// <summary>
        /// The site's settings as MailToReceiver returns them. Tests change a property on this
        /// object and call Apply, so the changes build on each other.
        /// </summary>
        static Settings.InstanceSettings settings;

        /// <summary>
        /// The client made with no arguments acts as the administrator, whose user id is 1 in these
        /// tests.
        /// </summary>
        static Client Admin() => new Client();
        static Client User() => new Client(user, "pw-" + user);
        static Client Other() => new Client(other, "pw-" + other);

        static object Sql(string sql, params object[] values) => TestEnvironment.Execute(sql, values);

        /// <summary>Submits Tickets/New; returns the new ticket's id (from the redirect to Ticket/ViewTicket/{id}).</summary>
        static int NewTicket(Client client, string subject, string body = "Details", string priority = "0", params string[] more)
        {
            // Extra name/value pairs in more are appended after the base fields. "e-mail" is the
            // hidden field left empty, as a person's browser sends it; a filled one makes the post
            // a robot's.
            var response = client.Post("Tickets/New", new[] { "CategoryID", "1", "Subject", subject, "Body", body, "PriorityID", priority, "e-mail", "" }.Concat(more).ToArray());
            // A valid ticket ends in a redirect. The message carries the response body, so a
            // failed validation shows why.
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found), subject + ": " + response.Content.ReadAsStringAsync().Result);
            // The id is the number at the end of the redirect target, e.g. "/Ticket/ViewTicket/42"
            // gives 42.
            return int.Parse(Regex.Match(response.Headers.Location.OriginalString, @"/Ticket/ViewTicket/(\d+)$").Groups[1].Value);
        }

        static int Status(int ticketId) => Convert.ToInt32(Sql("SELECT StatusID FROM hdIssues WHERE IssueID=@p0", ticketId));

        /// <summary>The ticket ids of the list's rows.</summary>
        static List<int> Rows(string page) =>
            Regex.Matches(page, "<tr class=\"ticket\" id=\"ticket(\\d+)\"").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();

        /// <summary>Saves the settings and restarts the site's application, which reads them once; a new title tells when it answers.</summary>
        static void Apply()
        {
            // A fresh title makes the restart visible: the login page shows the new title only
            // once the restarted site has read the saved settings.
            settings.Title = "Help Desk " + Guid.NewGuid().ToString("N").Substring(0, 6);
            settings.UpdateSettings();
            // Touching web.config makes the application restart.
            File.SetLastWriteTimeUtc(Path.Combine(TestEnvironment.SitePath, "web.config"), DateTime.UtcNow);
            // Polls the login page up to 240 times, 500 ms apart, about two minutes. The assertion
            // below reports a site that never came back.
            for (int i = 0; i < 240 && !new Client(null).Get("User/Login").Content.ReadAsStringAsync().Result.Contains(settings.Title); i++) Thread.Sleep(500);
            Assert.That(new Client(null).Page("User/Login"), Does.Contain(settings.Title), "the site restarted");
        }

        /// <summary>Mail goes to the SMTP receiver and guests may not submit tickets; a user, another user and a technician of category 1.</summary>
        [OneTimeSetUp]
        public void Prepare()
        {
            settings = MailTests.MailToReceiver();
            // Guests start off barred; only GuestSubmitsATicketOnlyWhenTheSettingsAllow turns this
            // on, and it restores it at its end.
            settings.AllowGuestSubmission = false;
            Apply();
            userId = UserUtils.AddNewUser(user, "pw-" + user, user + "@localhost", "Ulla", "User", "", "", "", 0, false);
            UserUtils.AddNewUser(other, "pw-" + other, other + "@localhost", "Otto", "Other", "", "", "", 0, false);
            techId = UserUtils.AddNewUser(tech, "pw-" + tech, tech + "@localhost", "Tia", "Tech", "", "", "", 0, false);
            // Makes the third user a technician of category 1, which every ticket made by
            // NewTicket uses.
            UserUtils.AddCategoryPermission(techId, 1);
        }

        [Test]
        public void ListShowsTheModesAndKeepsItsFiltersInCookies()
        {
            var admin = Admin();
            int open = NewTicket(admin, "Open one " + suffix), closed = NewTicket(admin, "Closed one " + suffix);
            // Closed through the same action the ticket page's button calls.
            admin.Ajax("Ticket/Close", "ticketId", closed.ToString());

            string unclosed = admin.Page("Tickets?mode=Unclosed");
            Assert.That(Rows(unclosed), Does.Contain(open).And.Not.Contain(closed));
            Assert.That(unclosed, Does.Contain("Assigned to me").And.Contain("Submitted by me"));
            Assert.That(Rows(admin.Page("Tickets?mode=ShowAll")), Does.Contain(open).And.Contain(closed));

            // filterPressed makes the list keep this mode and status. The bare "Tickets" on the
            // next line shows only the closed ticket because both come back from the cookies.
            Assert.That(Rows(admin.Page("Tickets?mode=ShowAll&statusId=3&filterPressed=true")), Does.Contain(closed).And.Not.Contain(open));
            Assert.That(Rows(admin.Page("Tickets")), Does.Contain(closed).And.Not.Contain(open), "mode and status come back from the cookies");
            // resetFilter drops the stored filter, so both tickets show again.
            Assert.That(Rows(admin.Page("Tickets?resetFilter=true&categoryId=0")), Does.Contain(closed).And.Contain(open), "reset");
            // The open ticket was filed by the admin, so filtering by the user leaves it out.
            Assert.That(Rows(admin.Page("Tickets?mode=ShowAll&fromUserId=" + userId)), Does.Not.Contain(open), "tickets from one user");

            // unanswered: new or waiting for a technician, as the tab's count has it; not a taken-over ticket with nothing waiting
            int waiting = NewTicket(User(), "Waiting " + suffix), taken = NewTicket(User(), "Taken " + suffix);
            // Taking over assigns the ticket and sets its status 2, so it no longer counts as
            // unanswered.
            admin.Ajax("Ticket/TakeOver", "ticketId", taken.ToString());
            Assert.That(Rows(admin.Page("Tickets?mode=Unanswered")), Does.Contain(waiting).And.Not.Contain(taken));

            // the handling user's name shows as text
            int handler = UserUtils.AddNewUser("tkhandler" + suffix, "pw", "tkhandler" + suffix + "@localhost", "<b>Hal</b>", "Handler", "", "", "", 0, false);
            Assert.That(Admin().Page("Tickets?mode=ShowAll&handledByUserId=" + handler), Does.Contain("&lt;b&gt;Hal&lt;/b&gt; Handler"));
        }

        [Test]
        public void MoreRowsFollowTheFirstFiftyAndKeepTheFilter()
        {
            var admin = Admin();
            // A new category holds only the rows made here, so counts and order depend on nothing
            // else.
            int category = TicketUtils.CreateCategory("More " + suffix, 0, null);
            var ids = new List<int>();
            for (int i = 0; i < 50; i++)
                ids.Add(Convert.ToInt32(Sql("INSERT INTO hdIssues (InstanceID, UserID, CategoryID, Subject, Body) VALUES (0, 1, @p0, @p1, '') SELECT @@IDENTITY", category, "Row " + i)));
            string page = admin.Page($"Tickets?mode=ShowAll&categoryId={category}&resetFilter=false");
            Assert.That(Rows(page).Count, Is.EqualTo(50));
            // With exactly 50 rows the first page is full yet nothing is left, so no More button
            // may appear.
            Assert.That(page, Does.Not.Contain("id=\"btnMore\""), "exactly fifty: nothing more to show");

            for (int i = 50; i < 55; i++)
                ids.Add(Convert.ToInt32(Sql("INSERT INTO hdIssues (InstanceID, UserID, CategoryID, Subject, Body) VALUES (0, 1, @p0, @p1, '') SELECT @@IDENTITY", category, "Row " + i)));
            // Assigns the first two rows, for the unassigned check at the end.
            Sql("UPDATE hdIssues SET AssignedToUserID=1 WHERE IssueID IN (@p0, @p1)", ids[0], ids[1]);
            page = admin.Page($"Tickets?mode=ShowAll&categoryId={category}&sortBy=1");
            // sortBy=1 orders by ticket number ascending, so the first page is ids[0] to ids[49].
            Assert.That(Rows(page), Is.EqualTo(ids.Take(50)), "ordered by number, fifty at first");
            Assert.That(page, Does.Contain("id=\"btnMore\""));
            // GetMore with 50 rows already shown returns the remaining five, ids[50] to ids[54].
            string more = admin.Ajax("Tickets/GetMore", "mode", "ShowAll", "categoryId", category.ToString(), "numTicketsShown", "50", "sortBy", "1");
            // The rows come inside a JSON string with escaped quotes, so they are unescaped before
            // matching.
            Assert.That(Rows(Regex.Unescape(more)), Is.EqualTo(ids.Skip(50)));
            Assert.That(more, Does.Contain("\"hasMore\":false"));

            // unassigned only: 53 rows, the next page holds the last three of them and none of the assigned two
            more = admin.Ajax("Tickets/GetMore", "mode", "ShowAll", "categoryId", category.ToString(), "numTicketsShown", "50", "sortBy", "-1", "cbUnassigned", "true");
            Assert.That(Rows(Regex.Unescape(more)), Is.EqualTo(ids.Skip(2).Take(3).Reverse()));
        }

        [Test]
        public void BulkActionsActOnTheCheckedTicketsOnly()
        {
            var admin = Admin();
            int a = NewTicket(admin, "Bulk a " + suffix), b = NewTicket(admin, "Bulk b " + suffix), c = NewTicket(admin, "Bulk c " + suffix);
            Assert.That(admin.Page("Tickets?mode=ShowAll"), Does.Contain("name=\"cbDel" + a + "\" value=\"1\""), "the admin's rows have check boxes");

            // A cbDel box posted as "0" counts as unchecked, so only a closes: the statuses become
            // 3, 1 and 1.
            admin.Ajax("Tickets/BulkAction?actionName=close", "cbDel" + a, "1", "cbDel" + b, "0");
            Assert.That(new[] { Status(a), Status(b), Status(c) }, Is.EqualTo(new[] { 3, 1, 1 }));

            // b and c get priority 1, but only c is assigned, so b keeps a NULL assignee.
            admin.Ajax("Tickets/BulkAction?actionName=priority", "cbDel" + b, "1", "cbDel" + c, "1", "ddlPriority", "1");
            admin.Ajax("Tickets/BulkAction?actionName=assign", "cbDel" + c, "1", "tbTech", techId.ToString());
            Assert.That(Convert.ToInt32(Sql("SELECT Priority FROM hdIssues WHERE IssueID=@p0", a)), Is.EqualTo(0));
            Assert.That(Convert.ToInt32(Sql("SELECT Priority FROM hdIssues WHERE IssueID=@p0", c)), Is.EqualTo(1));
            Assert.That(Sql("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", c), Is.EqualTo(techId));
            Assert.That(Sql("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", b), Is.EqualTo(DBNull.Value));

            // Deleting a leaves b and c, a count of 2.
            admin.Ajax("Tickets/BulkAction?actionName=delete", "cbDel" + a, "1");
            Assert.That(Sql("SELECT COUNT(*) FROM hdIssues WHERE IssueID IN (@p0, @p1, @p2)", a, b, c), Is.EqualTo(2));
        }

        [Test]
        public void LinkAndMergeFromTheList()
        {
            var admin = Admin();
            int a = NewTicket(admin, "Link a " + suffix), b = NewTicket(admin, "Link b " + suffix);
            // Linking two checked tickets puts each on the related list of the ticket page.
            admin.Ajax("Tickets/BulkAction?actionName=link", "cbDel" + a, "1", "cbDel" + b, "1");
            Assert.That(admin.Page("Ticket/ViewTicket/" + a), Does.Contain("Related tickets").And.Contain("Link b " + suffix));
            admin.Ajax("Ticket/DeleteRelatedTicket", "ticketId", a.ToString(), "linkedTicketId", b.ToString());
            Assert.That(admin.Page("Ticket/ViewTicket/" + a), Does.Not.Contain("Related tickets"));

            int c = NewTicket(admin, "Merge c " + suffix), d = NewTicket(admin, "Merge d " + suffix);
            // Merging goes into c: opening d answers with a permanent redirect to c.
            admin.Ajax("Tickets/BulkAction?actionName=merge", "cbDel" + c, "1", "cbDel" + d, "1");
            var response = admin.Get("Ticket/ViewTicket/" + d);
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.MovedPermanently), "the merged ticket leads to the one it went into");
            Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/Ticket/ViewTicket/" + c));
        }

        [Test]
        public void NewTicketOpensItAndAnEmptySubjectIsRefused()
        {
            var user = User();
            // A signed-in user's form has no Email field.
            Assert.That(user.Page("Tickets/New"), Does.Contain("name=\"Subject\"").And.Contain("name=\"CategoryID\"").And.Not.Contain("name=\"Email\""));
            // The trailing pair adds a Tags field; the body's [b] markup must show as real bold on
            // the ticket page.
            int id = NewTicket(user, "Printer jams " + suffix, "Page 3 [b]always[/b] jams", "1", "Tags", "printer" + suffix);
            Assert.That(Sql("SELECT UserID FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(userId));
            Assert.That(Convert.ToInt32(Sql("SELECT Priority FROM hdIssues WHERE IssueID=@p0", id)), Is.EqualTo(1));
            string view = user.Page("Ticket/ViewTicket/" + id);
            Assert.That(view, Does.Contain("Printer jams " + suffix).And.Contain("Page 3 <b>always</b> jams").And.Contain("printer" + suffix));
            // one confirmation, though the technicians are notified too
            Assert.That(TestEnvironment.WaitForMail("#Ticket#" + id + ":", "X-RcptTo: " + TicketScreensTests.user + "@localhost", "has been received"), Is.Not.Null);
            // Waits one second so any further mail to the user has arrived before it counts; there
            // must be just one.
            Thread.Sleep(1000);
            Assert.That(TestEnvironment.ReceivedMail().Count(m => m.Contains("#Ticket#" + id + ":") && m.Contains("X-RcptTo: " + TicketScreensTests.user + "@localhost")), Is.EqualTo(1));

            int before = Convert.ToInt32(Sql("SELECT COUNT(*) FROM hdIssues"));
            // A refused post answers 200 with the form and its validation message instead of a
            // redirect.
            var response = user.Post("Tickets/New", "CategoryID", "1", "Subject", "", "Body", "No subject", "PriorityID", "0", "e-mail", "");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK));
            Assert.That(response.Content.ReadAsStringAsync().Result, Does.Contain("The Subject field is required."));
            // Category -1 is refused with its own message; the total count below shows neither
            // post filed a ticket.
            response = user.Post("Tickets/New", "CategoryID", "-1", "Subject", "No category", "Body", "x", "PriorityID", "0", "e-mail", "");
            Assert.That(response.Content.ReadAsStringAsync().Result, Does.Contain("Must select a category"));
            Assert.That(Convert.ToInt32(Sql("SELECT COUNT(*) FROM hdIssues")), Is.EqualTo(before));
        }

        [Test]
        public void GuestSubmitsATicketOnlyWhenTheSettingsAllow()
        {
            var guest = new Client(null);
            var response = guest.Get("Tickets/New");
            // With guest submission off, the form redirects an anonymous visitor to the login
            // page.
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/User/Login"));
            try
            {
                settings.AllowGuestSubmission = true;
                // The setting takes effect only after Apply restarts the site.
                Apply();
                Assert.That(guest.Page("Tickets/New"), Does.Contain("name=\"Email\""));
                string email = "guest" + suffix + "@localhost";
                response = guest.Post("Tickets/New", "Email", email, "CategoryID", "1", "Subject", "Guest asks " + suffix, "Body", "Hello", "PriorityID", "0", "e-mail", "");
                Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
                Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/Tickets/Thanks"));
                Assert.That(guest.Page("Tickets/Thanks"), Does.Contain("Thank you"));
                Assert.That(Sql("SELECT hdUsers.Email FROM hdIssues JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID WHERE Subject=@p0", "Guest asks " + suffix), Is.EqualTo(email));

                // a robot that fills the hidden field gets the form back and makes no ticket
                guest.Post("Tickets/New", "Email", email, "CategoryID", "1", "Subject", "Robot " + suffix, "Body", "Buy", "PriorityID", "0", "e-mail", email);
                Assert.That(Sql("SELECT COUNT(*) FROM hdIssues WHERE Subject=@p0", "Robot " + suffix), Is.EqualTo(0));
            }
            finally
            {
                // Restored in finally, with a second restart, so later tests see guests barred
                // again.
                settings.AllowGuestSubmission = false;
                Apply();
            }
        }

        [Test]
        public void SearchOpensANumberFindsTextAndGivesCsv()
        {
            var admin = Admin();
            string word = "zebra" + suffix;
            // The subject holds a double quote, to check how the CSV quotes it.
            int id = NewTicket(admin, "Search 12\" " + word, "Body", "1");
            // A query that is a ticket number redirects straight to that ticket.
            var response = admin.Get("Tickets/Search?query=" + id);
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/Ticket/ViewTicket/" + id));

            Assert.That(Rows(admin.Page("Tickets/Search?query=" + word)), Is.EqualTo(new[] { id }));
            Assert.That(Rows(admin.Page("Tickets/Search?query=nothing" + suffix)), Is.Empty);

            // resultsInCSV is posted as "true" then "false", the pair a checked box and its hidden
            // field send.
            response = admin.Post("Tickets/Search", "isAdvancedSearch", "true", "searchQuery", word, "priorityId", "1", "catSelect", "-1",
                "resultsInCSV", "true", "resultsInCSV", "false");
            Assert.That(response.Content.Headers.ContentType.MediaType, Is.EqualTo("text/csv"));
            var lines = response.Content.ReadAsStringAsync().Result.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.That(lines.Length, Is.EqualTo(2));
            Assert.That(lines[0], Does.StartWith("Ticket ID,Ticket subject,From"));
            // The CSV doubles the inner quote, so the subject reads "Search 12"" zebra…". Priority
            // 1 appears as "High".
            Assert.That(lines[1], Does.StartWith(id + ",\"Search 12\"\" " + word + "\",").And.Contain("\"High\""));

            response = admin.Post("Tickets/Search", "isAdvancedSearch", "true", "searchQuery", word, "priorityId", "-1", "resultsInCSV", "false");
            Assert.That(Rows(response.Content.ReadAsStringAsync().Result), Is.Empty, "the priority filter");

            // a text field's filter matches past the 30th character, also while the grid shows the field whose id the filtered one's starts with
            int shown = CustomFields.AddField("Shown " + suffix, CustomFieldType.Text, 0, false, false, false), filtered = shown * 10 + 1;
            // IDENTITY_INSERT lets the row take that chosen id.
            Sql("SET IDENTITY_INSERT hdCustomFields ON INSERT INTO hdCustomFields (FieldID, InstanceID, Type, FieldName) VALUES (@p0, 0, @p1, @p2) SET IDENTITY_INSERT hdCustomFields OFF",
                filtered, (int)CustomFieldType.Text, "Filtered " + suffix);
            // The word sits after the 30th character of the value, so a match only on the value's
            // start would miss it.
            Sql("INSERT INTO hdCustomFieldValues (IssueID, FieldID, Value) VALUES (@p0, @p1, @p2)", id, filtered, "a value of more than thirty letters and " + word);
            try
            {
                Assert.That(Rows(admin.Show(admin.Post("Tickets/Search", "isAdvancedSearch", "true", "resultsInCSV", "false", "CustomFieldValue" + filtered, word))), Is.EqualTo(new[] { id }));
                Sql("UPDATE hdCustomFields SET ShowInGrid=1 WHERE FieldID=@p0", shown);
                // The same search, now with the shown field in the grid as well, must still find
                // the ticket.
                Assert.That(Rows(admin.Show(admin.Post("Tickets/Search", "isAdvancedSearch", "true", "resultsInCSV", "false", "CustomFieldValue" + filtered, word))), Is.EqualTo(new[] { id }));
            }
            finally
            {
                CustomFields.DeleteField(shown);
                CustomFields.DeleteField(filtered);
            }
        }

        [Test]
        public void ViewAndCommentWithAFile()
        {
            var user = User();
            int id = NewTicket(user, "Comment on " + suffix);
            // One multipart post sends the file, the comment text and "inptCommentAndResolve" as
            // false, so the comment does not resolve the ticket.
            var response = user.Upload("Ticket/AddComment?ticketId=" + id, "file1", "log" + suffix + ".txt", "the log", "tbNewComment", "Here is the log", "inptCommentAndResolve", "false");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/Ticket/ViewTicket/" + id));
            string view = user.Page("Ticket/ViewTicket/" + id);
            Assert.That(view, Does.Contain("Here is the log").And.Contain("log" + suffix + ".txt"));
            int fileId = Convert.ToInt32(Sql("SELECT FileID FROM hdFileAttachments WHERE FileName=@p0", "log" + suffix + ".txt"));
            // The delete call's 'fileId=…' argument is offered to the uploader.
            Assert.That(view, Does.Contain("GetAttachment.ashx?FileID=" + fileId).And.Contain("'fileId=" + fileId + "'"), "the uploader may delete it");
            // Another technician of the category gets no delete call for the file.
            Assert.That(new Client(tech, "pw-" + tech).Page("Ticket/ViewTicket/" + id), Does.Not.Contain("'fileId=" + fileId + "'"), "another technician may not");

            // the admin answers for technicians only: the user doesn't see it
            Admin().Ajax("Ticket/AddComment?ticketId=" + id, "tbNewComment", "Internal note " + suffix, "cbTechsOnly", "1");
            Assert.That(Admin().Page("Ticket/ViewTicket/" + id), Does.Contain("Internal note " + suffix));
            Assert.That(user.Page("Ticket/ViewTicket/" + id), Does.Not.Contain("Internal note " + suffix));

            // a general request (category 0) opens too
            Sql("UPDATE hdIssues SET CategoryID=0 WHERE IssueID=@p0", id);
            Assert.That(user.Page("Ticket/ViewTicket/" + id), Does.Contain("Here is the log"));
        }

        [Test]
        public void TimeSpentOfMoreThanADayKeepsItsHours()
        {
            int id = NewTicket(Admin(), "Long job " + suffix);
            // 25 hours must come back as "25:30:00", not folded into a day.
            Assert.That(Admin().Ajax("Ticket/SaveTime", "ticketId", id.ToString(), "time", "25:30:00"), Does.Contain("\"time\":\"25:30:00\""));
        }

        [Test]
        public void AFileOverTheRequestLimitGetsThePlainMessage()
        {
            // An 11 MB body must get the plain too-big message rather than an error page.
            var response = Admin().Upload("Tickets/UploadFileIframe", "file", "big.txt", new string('x', 11 * 1024 * 1024));
            Assert.That(response.Content.ReadAsStringAsync().Result, Does.StartWith("You're uploading a file that is too big"));
        }

        [Test]
        public void TakeOverChangeStatusCloseAndReopen()
        {
            var admin = Admin();
            int id = NewTicket(User(), "Workflow " + suffix);
            Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Contain("value=\"Take over\""));
            // Take over answers with the rebuilt toolbar, which no longer offers Take over; status
            // becomes 2 and the admin, id 1, the assignee.
            Assert.That(admin.Ajax("Ticket/TakeOver", "ticketId", id.ToString()), Does.Not.Contain("Take over"), "the toolbar comes back");
            Assert.That(Status(id), Is.EqualTo(2));
            Assert.That(Sql("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(1));

            // A successful close answers with a script that leaves the page.
            Assert.That(admin.Ajax("Ticket/Close", "ticketId", id.ToString()), Does.Contain("window.location='/'"));
            Assert.That(Status(id), Is.EqualTo(3));
            Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Contain("value=\"Reopen\""));
            admin.Ajax("Ticket/Reopen", "ticketId", id.ToString());
            Assert.That(Status(id), Is.EqualTo(2));
            // Status 1 reads back as "New".
            admin.Ajax("Ticket/ChangeStatus", "ticketId", id.ToString(), "newStatusId", "1");
            Assert.That(admin.Ajax("Ticket/GetCurrentStatusName", "ticketId", id.ToString()), Does.Contain("\"name\":\"New\""));

            // the user closes his own ticket (the settings don't restrict it) and sees no technician's buttons
            var user = User();
            Assert.That(user.Page("Ticket/ViewTicket/" + id), Does.Contain("value=\"Close\"").And.Not.Contain("value=\"Take over\""));
            // A plain post, not an Ajax call, so the close answers with a redirect.
            var response = user.Post("Ticket/Close", "ticketId", id.ToString());
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(Status(id), Is.EqualTo(3));
        }

        [Test]
        public void CloseIsRefusedWhileAMandatoryFieldIsEmpty()
        {
            var admin = Admin();
            int id = NewTicket(admin, "Mandatory " + suffix);
            int field = CustomFields.AddField("Serial " + suffix, CustomFieldType.Text, 0, false, true, false);
            try
            {
                Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Contain("Serial " + suffix).And.Contain("name=\"CustomFieldValue" + field + "\""));
                // The mandatory field is empty, so the close is refused and the status stays 1.
                Assert.That(admin.Ajax("Ticket/Close", "ticketId", id.ToString()), Does.Contain("alert('The ticket cannot be closed"));
                Assert.That(Status(id), Is.EqualTo(1));

                // Once the field has a value, the same close succeeds and sets status 3.
                admin.Ajax("Ticket/SaveCustomFieldValue", "ticketId", id.ToString(), "fieldId", field.ToString(), "value", "SN-" + suffix);
                Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Contain("value=\"SN-" + suffix + "\""));
                Assert.That(admin.Ajax("Ticket/Close", "ticketId", id.ToString()), Does.Contain("window.location="));
                Assert.That(Status(id), Is.EqualTo(3));
            }
            finally
            {
                CustomFields.DeleteField(field);
            }
        }

        [Test]
        public void AssignAndRemoveTheAssignee()
        {
            var admin = Admin();
            int id = NewTicket(admin, "Assign " + suffix);
            // The assignee list offers the technicians of the ticket's category.
            Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Contain("<option value=\"" + techId + "\""), "the technicians of the category");
            // The answer names the new assignee by first and last name.
            Assert.That(admin.Ajax("Ticket/SaveAssignee", "ticketId", id.ToString(), "userId", techId.ToString()), Does.Contain("\"userName\":\"Tia Tech\""));
            Assert.That(Sql("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(techId));
            Assert.That(admin.Ajax("Ticket/GetAssignee", "ticketId", id.ToString()), Does.Contain("\"userId\":" + techId));
            // The technician finds the ticket under his own assigned list.
            Assert.That(Rows(new Client(tech, "pw-" + tech).Page("Tickets?mode=AssignedToUser")), Does.Contain(id));

            admin.Ajax("Ticket/RemoveAssignee", "ticketId", id.ToString());
            // Either NULL or 0 counts as no assignee.
            Assert.That(Sql("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(DBNull.Value).Or.EqualTo(0));
        }

        [Test]
        public void TagsAddedOnTheTicketFilterTheList()
        {
            var admin = Admin();
            int id = NewTicket(admin, "Tagged " + suffix);
            string tag = "tag" + suffix;
            admin.Ajax("Ticket/AddTag", "ticketId", id.ToString(), "value", tag);
            // The ticket page links each tag to the list filtered by it, which must hold only this
            // ticket.
            Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Contain("?tag=" + tag));
            Assert.That(Rows(admin.Page("Tickets?mode=ShowAll&tag=" + tag)), Is.EqualTo(new[] { id }));
            admin.Ajax("Ticket/RemoveTag", "ticketId", id.ToString(), "value", tag);
            Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Not.Contain("?tag=" + tag));
        }

        [Test]
        public void ForwardMailsTheTicketAndNotesItInAComment()
        {
            var admin = Admin();
            int id = NewTicket(admin, "Forward " + suffix, "The text to forward");
            string form = admin.Page("Ticket/Forward/" + id);
            // The form starts with "Fwd: " and the ticket's mail subject, and holds its body.
            Assert.That(form, Does.Contain("Fwd: #Ticket#" + id + ": Forward " + suffix).And.Contain("The text to forward"));

            // With no recipient the form comes back with a message.
            var response = admin.Post("Ticket/Forward/" + id, "TicketId", id.ToString(), "To", "");
            Assert.That(response.Content.ReadAsStringAsync().Result, Does.Contain("Specify one or more recipients please"));

            string to = "outside" + suffix + "@localhost";
            // cbSubs plus the technician's id adds him as a recipient next to the typed address.
            response = admin.Post("Ticket/Forward/" + id, "TicketId", id.ToString(), "To", to, "cbSubs" + techId, "1",
                "Subject", "Fwd: about " + suffix, "Body", "Please have a look");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/Ticket/ViewTicket/" + id));
            string mail = TestEnvironment.WaitForMail("Fwd: about " + suffix);
            Assert.That(mail, Is.Not.Null, "the forward reached the SMTP receiver");
            Assert.That(mail, Does.Contain(to).And.Contain(tech + "@localhost").And.Contain("Please have a look"));
            // The forward is noted in a comment listing every recipient.
            Assert.That(admin.Page("Ticket/ViewTicket/" + id), Does.Contain("Forwarded to: " + to + ", " + tech + "@localhost"));

            // a ticket of no category (a general request) is forwarded too
            TestEnvironment.Execute("UPDATE hdIssues SET CategoryID=0 WHERE IssueID=@p0", id);
            Assert.That(admin.Page("Ticket/Forward/" + id), Does.Contain("The text to forward"));
        }

        [Test]
        public void PrintShowsOneOrManyTicketsTheReaderMaySee()
        {
            var user = User();
            int own = NewTicket(user, "Print mine " + suffix, "Printed body"), foreign = NewTicket(Other(), "Print theirs " + suffix);
            user.Post("Ticket/AddComment?ticketId=" + own, "tbNewComment", "A printed comment");
            Assert.That(user.Page("Ticket/Print/" + own), Does.Contain("Print mine " + suffix).And.Contain("Printed body").And.Contain("A printed comment"));
            // PrintMultiple skips any ticket the reader may not see, while the admin gets both.
            string many = user.Page("Ticket/PrintMultiple?ids=" + own + "&ids=" + foreign);
            Assert.That(many, Does.Contain("Print mine " + suffix).And.Not.Contain("Print theirs " + suffix), "only the tickets the user may see");
            Assert.That(Admin().Page("Ticket/PrintMultiple?ids=" + own + "&ids=" + foreign), Does.Contain("Print mine " + suffix).And.Contain("Print theirs " + suffix));
        }

        [Test]
        public void AUserSeesNoOtherUsersTicket()
        {
            int foreign = NewTicket(Other(), "Not yours " + suffix, "Secret body " + suffix);
            var user = User();
            string page = user.Page("Ticket/ViewTicket/" + foreign);
            // Another user's ticket shows the no-tickets message instead of its body.
            Assert.That(page, Does.Not.Contain("Secret body " + suffix).And.Contain(HelpDesk.Resources.LangStrings.NoTicketsFound));
            Assert.That(Rows(user.Page("Tickets?mode=ShowAll")), Does.Not.Contain(foreign));
            Assert.That(Rows(user.Page("Tickets/Search?query=Secret")), Does.Not.Contain(foreign));
            Assert.That(user.Get("Ticket/Print/" + foreign).Content.ReadAsStringAsync().Result, Does.Not.Contain("Secret body " + suffix));
            Other().Post("Ticket/AddComment?ticketId=" + foreign, "tbNewComment", "Secret comment " + suffix);
            Assert.That(user.Post("Ticket/RefreshComments", "ticketId", foreign.ToString()).Content.ReadAsStringAsync().Result, Does.Not.Contain("Secret comment " + suffix));
            Assert.That(user.Post("Ticket/RefreshToolbar", "ticketId", foreign.ToString()).Content.ReadAsStringAsync().Result, Does.Not.Contain("Print"));
            // Each status action is posted for the foreign ticket; newStatusId only matters to
            // ChangeStatus. The status must stay 1.
            foreach (var action in new[] { "ChangeStatus", "TakeOver", "Close" })
                user.Post("Ticket/" + action, "ticketId", foreign.ToString(), "newStatusId", "2");
            user.Post("Tickets/BulkAction?actionName=close", "cbDel" + foreign, "1");
            Assert.That(Status(foreign), Is.EqualTo(1), "nor change its status");
            // Set closed directly, so the reopen attempt has something to act on.
            Sql("UPDATE hdIssues SET StatusID=3 WHERE IssueID=@p0", foreign);
            user.Post("Ticket/Reopen", "ticketId", foreign.ToString());
            Assert.That(Status(foreign), Is.EqualTo(3), "nor reopen it");
            Assert.That(user.Get("Ticket/Forward/" + foreign).Content.ReadAsStringAsync().Result, Does.Not.Contain("Secret body " + suffix));
            user.Post("Ticket/Forward/" + foreign, "TicketId", foreign.ToString(), "To", "someone" + suffix + "@localhost", "Subject", "Fwd " + suffix, "Body", "Have a look");
            // A forward would leave a "Forwarded to" comment; none may appear.
            Assert.That(Sql("SELECT COUNT(*) FROM hdComments WHERE IssueID=@p0 AND Body LIKE 'Forwarded to%'", foreign), Is.EqualTo(0), "nor forward it");

            // once subscribed (a technician put the user in copy) the ticket opens
            Sql("INSERT INTO hdIssueSubscribers (IssueID, UserID) VALUES (@p0, @p1)", foreign, userId);
            Assert.That(user.Page("Ticket/ViewTicket/" + foreign), Does.Contain("Secret body " + suffix));
            Assert.That(user.Ajax("Ticket/RefreshComments", "ticketId", foreign.ToString()), Does.Contain("Secret comment " + suffix));
        }

        [Test]
        public void TicketsAndCommentsAreDeletedAsTheToolbarAndTheEditPageOfferIt()
        {
            int foreign = NewTicket(Other(), "Keep me " + suffix);
            Other().Post("Ticket/AddComment?ticketId=" + foreign, "tbNewComment", "Kept comment " + suffix);
            int comment = Convert.ToInt32(Sql("SELECT CommentID FROM hdComments WHERE Body=@p0", "Kept comment " + suffix));
            int spammer = UserUtils.AddNewUser("tkspam" + suffix, "pw-tkspam", "tkspam" + suffix + "@localhost", "Sam", "Spam", "", "", "", 0, false);
            // A spam ticket inserted directly under a new user, to check that MarkSpam by another
            // user does nothing.
            int spam = Convert.ToInt32(Sql("INSERT INTO hdIssues (InstanceID, UserID, CategoryID, Subject, Body) VALUES (0, @p0, 1, 'Spam', '') SELECT @@IDENTITY", spammer));
            var user = User();
            // Every delete path is tried by a user who is neither author nor technician; the
            // comment, both tickets and the spammer's account must stay.
            user.Post("Ticket/DeleteComment", "commentId", comment.ToString());
            Assert.That(Sql("SELECT COUNT(*) FROM hdComments WHERE CommentID=@p0", comment), Is.EqualTo(1), "another user's comment stays");
            user.Post("Ticket/DeleteTicket", "ticketId", foreign.ToString());
            user.Post("Tickets/BulkAction?actionName=delete", "cbDel" + foreign, "1");
            user.Post("Ticket/MarkSpam", "ticketId", spam.ToString());
            Assert.That(Sql("SELECT COUNT(*) FROM hdIssues WHERE IssueID IN (@p0, @p1)", foreign, spam), Is.EqualTo(2), "another user's tickets stay");
            Assert.That(Convert.ToBoolean(Sql("SELECT Disabled FROM hdUsers WHERE UserID=@p0", spammer)), Is.False, "nor is their author disabled");

            // the author deletes his own comment and ticket (the settings don't restrict it)
            Other().Ajax("Ticket/DeleteComment", "commentId", comment.ToString());
            Other().Ajax("Ticket/DeleteTicket", "ticketId", foreign.ToString());
            Assert.That(Sql("SELECT COUNT(*) FROM hdComments WHERE CommentID=@p0", comment), Is.EqualTo(0));
            Assert.That(Sql("SELECT COUNT(*) FROM hdIssues WHERE IssueID=@p0", foreign), Is.EqualTo(0));
        }

        [Test]
        public void AnonymousVisitorIsSentToSignIn()
        {
            // A visitor with no user name is redirected to the login page, both from the list and
            // from a ticket.
            var response = new Client(null).Get("Tickets");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(response.Headers.Location.OriginalString, Does.Contain("/User/Login"));
            response = new Client(null).Get("Ticket/ViewTicket/1");
            Assert.That(response.Headers.Location.OriginalString, Does.Contain("/User/Login"));
        }
    }
}
