// The ticket jobs of the WebForms pages, done over HTTP as a user does them in a browser: tickets list, new ticket (user
// and guest), view and comment, workflow actions, comment editing, schedule, search, attachments, recent tickets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    public class TicketPagesTests
    {
        /// <summary>
        /// Appends a space and the first 8 hex digits of a new GUID, e.g. "Printer jams 3f2a9c1b",
        /// so subjects and names from earlier runs or other tests never match the Contains and
        /// COUNT checks.
        /// </summary>
        static string Unique(string text) => text + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        static (int id, string password) NewUser(string name)
        {
            // Spaces are dropped so the user name is one word, e.g. "lister3f2a9c1b"; the same
            // text also builds the password and e-mail address.
            string username = Unique(name).Replace(" ", "");
            int id = HelpDesk.BusinessLayer.User.AddNewUser(username, "pw-" + username, username + "@example.com", "", "", "", "", "", 0, false, null);
            return (id, "pw-" + username);
        }

        /// <summary>
        /// Looks up the stored user name by id, because NewUser keeps only the id and password, and
        /// signs a new visitor in with that name and the "pw-" password.
        /// </summary>
        static Visitor SignIn((int id, string password) user) =>
            new Visitor((string)TestEnvironment.Execute("SELECT UserName FROM hdUsers WHERE UserID=@p0", user.id), user.password, true);

        /// <summary>Fills and sends the new-ticket form; returns the new ticket's id (from the ticket page it opens).</summary>
        static int SubmitTicket(Visitor v, string subject, string priority = "0")
        {
            v.Page("NewIssue.aspx");
            v.Submit("btnAdd", ("selCategory", "1"), ("tbSubj", subject), ("tbBody", "It does not work."), ("ddlPriority", priority));
            StringAssert.Contains("ViewIssue.aspx?IssueID=", v.Url);
            return int.Parse(v.Url.Substring(v.Url.IndexOf("IssueID=") + 8));
        }

        /// <summary>
        /// Reads the status straight from hdIssues rather than from the page, so a check still
        /// holds when the page hides or restyles the status.
        /// </summary>
        static int Status(int ticketId) => Convert.ToInt32(TestEnvironment.Execute("SELECT StatusID FROM hdIssues WHERE IssueID=@p0", ticketId));

        [Test]
        public void TicketsListFiltersBySubmitterAndDate()
        {
            var user = NewUser("lister");
            // the user's name and company, as the user typed them, and a column of a custom field with an apostrophe
            int company = (int)HelpDesk.BusinessLayer.User.CreateCompany(0, Unique("<b>Lister Co</b>"));
            TestEnvironment.Execute("UPDATE hdUsers SET FirstName=@p0, LastName='Lister', CompanyID=@p1 WHERE UserID=@p2", "<b>Liz</b>", company, user.id);
            // A custom field whose name has an apostrophe; the list page must still render with it
            // as a column. The finally block deletes it so no later test sees the extra field.
            int field = HelpDesk.BusinessLayer.CustomFields.AddField(Unique("Owner's room"), HelpDesk.BusinessLayer.CustomFieldType.Text, 0, false, false, true);
            try
            {
                string mine = Unique("Keyboard sticks"), admins = Unique("Server room warm");
                int myTicket = SubmitTicket(SignIn(user), mine);
                var admin = new Visitor(follow: true);
                SubmitTicket(admin, admins);

                // FromUserID limits the list to that user's tickets: the user's ticket must be
                // there, and the admin's ticket filed just before must not.
                string list = admin.Page("ActiveTickets.aspx?mode=ShowAll&FromUserID=" + user.id);
                StringAssert.Contains(mine, list);
                // Each row opens its ticket through a TicketClick call carrying the ticket's id.
                StringAssert.Contains("TicketClick(" + myTicket + ")", list);
                StringAssert.DoesNotContain(admins, list);
                // The list refers to the sort script, and the next line checks that the site
                // really serves it.
                StringAssert.Contains("js/sorttable.js", list);
                StringAssert.Contains("makeSortable", admin.Page("js/sorttable.js"));
                // The markup in the first name must come out HTML-encoded next to the last name,
                // never as a live bold tag.
                StringAssert.Contains("&lt;b&gt;Liz&lt;/b&gt; Lister", list);
                StringAssert.DoesNotContain("<b>Liz</b>", list);
                // The company filter page must not output the company's markup either.
                StringAssert.DoesNotContain("<b>Lister Co", admin.Page("ActiveTickets.aspx?mode=ShowAll&FromCompanyID=" + company));

                admin.Page("ActiveTickets.aspx?mode=ShowAll");
                StringAssert.Contains(admins, admin.Last);
                // The refresh button is an image button, so the post carries its click coordinates
                // as .x and .y fields. A start date five years ahead leaves the admin's ticket out
                // of the list.
                admin.Submit("btnFilterRefresh.x", ("btnFilterRefresh.y", "1"), ("tbDateFrom", DateTime.Now.AddYears(5).ToString("yyyy-MM-dd")));
                StringAssert.DoesNotContain(admins, admin.Last);
            }
            finally
            {
                HelpDesk.BusinessLayer.CustomFields.DeleteField(field);
            }
        }

        [Test]
        public void UserSubmitsTicketAndEmptySubjectIsRefused()
        {
            var user = NewUser("submitter");
            var v = SignIn(user);
            string subject = Unique("Printer jams");
            int id = SubmitTicket(v, subject, "1");
            StringAssert.Contains(subject, v.Last);
            Assert.That(TestEnvironment.Execute("SELECT UserID FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(user.id));
            Assert.That(Convert.ToInt32(TestEnvironment.Execute("SELECT Priority FROM hdIssues WHERE IssueID=@p0", id)), Is.EqualTo(1));

            // Counts the user's tickets first, so the refused post can be shown to have filed
            // none.
            int before = Convert.ToInt32(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE UserID=@p0", user.id));
            v.Page("NewIssue.aspx");
            // An empty subject must keep the visitor on NewIssue.aspx and add no row.
            v.Submit("btnAdd", ("selCategory", "1"), ("tbSubj", ""), ("tbBody", "no subject"));
            StringAssert.EndsWith("NewIssue.aspx", v.Url);
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE UserID=@p0", user.id), Is.EqualTo(before));
        }

        /// <summary>Sets the general settings page's check boxes as an administrator does; returns their previous values.</summary>
        static Dictionary<string, bool> SetSettings(Visitor admin, Dictionary<string, bool> boxes)
        {
            admin.Page("AdminSettings.aspx");
            // A box counts as checked when some tag's name ends in "$" plus the key and the
            // checked attribute follows later in the same tag. This relies on name coming before
            // checked.
            var previous = boxes.Keys.ToDictionary(k => k, k => Regex.IsMatch(admin.Last, "name=\"[^\"]*\\$" + k + "\"[^>]*checked"));
            // Every box in the dictionary is posted: true as "on", false as null.
            admin.Submit("btnSave", boxes.Select(b => (b.Key, b.Value ? "on" : null)).ToArray());
            return previous;
        }

        [Test]
        public void GuestSubmitsTicketAfterTheCaptcha()
        {
            var admin = new Visitor(follow: true);
            // Guests may submit and the captcha stays on; the returned old values are put back in
            // the finally block.
            var previous = SetSettings(admin, new Dictionary<string, bool> { ["cbAllowGuestSubmission"] = true, ["cbDisableCaptcha"] = false });
            try
            {
                string email = Unique("guest").Replace(" ", "") + "@example.com", subject = Unique("Guest cannot print");
                // A visitor with no user name, acting as the guest.
                var guest = new Visitor(null, follow: true);
                guest.Page("NewIssue.aspx");
                StringAssert.Contains("CaptchaImage.ashx", guest.Last);
                // The captcha handler must answer with a PNG image, checked by the file's first
                // four bytes.
                var image = guest.GetBytes("CaptchaImage.ashx");
                Assert.That(image.Take(4), Is.EqualTo(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }));
                // A wrong code must keep the guest on the form and file no ticket with this
                // subject.
                guest.Submit("btnAdd", ("selCategory", "1"), ("tbEmail", email), ("tbSubj", subject), ("tbBody", "help"), ("tbImgCode", "WRONG1"));
                StringAssert.EndsWith("NewIssue.aspx", guest.Url);
                Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE Subject=@p0", subject), Is.EqualTo(0));

                // the code read from the picture files one ticket; the same form sent again files none
                string solved = Unique("Guest solved the code"), form = guest.Page("NewIssue.aspx"), code = guest.Captcha();
                var fields = new[] { ("selCategory", "1"), ("tbEmail", email), ("tbSubj", solved), ("tbBody", "help"), ("tbImgCode", code) };
                guest.Submit("btnAdd", fields);
                StringAssert.EndsWith("Thanks.aspx", guest.Url);
                // Putting back the form page read before the solved post, and its URL, replays
                // exactly the same post with the same code. The count staying at 1 shows a solved
                // code cannot be used twice.
                guest.Last = form;
                guest.Url = "NewIssue.aspx";
                guest.Submit("btnAdd", fields);
                Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE Subject=@p0", solved), Is.EqualTo(1));

                // the administrator turns the captcha off
                SetSettings(admin, new Dictionary<string, bool> { ["cbAllowGuestSubmission"] = true, ["cbDisableCaptcha"] = true });
                guest.Page("NewIssue.aspx");
                StringAssert.DoesNotContain("CaptchaImage.ashx", guest.Last);
                // No tbImgCode field is sent; with the captcha off the ticket is still filed,
                // under a user whose e-mail is the guest's.
                guest.Submit("btnAdd", ("selCategory", "1"), ("tbEmail", email), ("tbSubj", subject), ("tbBody", "help"));
                StringAssert.EndsWith("Thanks.aspx", guest.Url);
                Assert.That(TestEnvironment.Execute("SELECT hdUsers.Email FROM hdIssues JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID WHERE Subject=@p0", subject), Is.EqualTo(email));
            }
            finally
            {
                SetSettings(admin, previous);
            }
        }

        [Test]
        public void TechCommentsAndTheSubmitterIsMailed()
        {
            var admin = new Visitor(follow: true);
            admin.Page("AdminSettings.aspx");
            // Remembers whether mail was on, so the finally block turns it off again only when
            // this test switched it on.
            bool mailWasOn = Regex.IsMatch(admin.Last, "name=\"[^\"]*\\$cbEmail\"[^>]*checked");
            // Points outgoing mail at the local receiver the tests read with WaitForMail.
            admin.Submit("btnSave", ("cbEmail", "on"), ("tbSMTPServer", "127.0.0.1"), ("tbSMTPPort", TestEnvironment.SmtpPort.ToString()));
            try
            {
                var user = NewUser("commenter");
                // Markup in the first name and an apostrophe in the last name test how the ticket
                // page outputs the submitter.
                TestEnvironment.Execute("UPDATE hdUsers SET FirstName=@p0, LastName=@p1 WHERE UserID=@p2", "<b>Ann</b>", "O'Neil", user.id);
                var v = SignIn(user);
                int id = SubmitTicket(v, Unique("Screen flickers"));
                // Posted on the ticket page SubmitTicket left open.
                v.Submit("btnAddComment", ("tbNewComment", "It flickers at night."));

                // the submitter's name, and the details in the title of its link, are shown as typed
                admin.Page("ViewIssue.aspx?IssueID=" + id);
                StringAssert.DoesNotContain("<b>Ann</b>", admin.Last);
                // The mouse-over handler, HTML-decoded, must still hold the name but not "O'Neil"
                // with a bare apostrophe. A raw quote would end the script's quoted string early.
                Assert.That(WebUtility.HtmlDecode(Regex.Match(admin.Last, "onmouseover=\"([^\"]*)\"").Groups[1].Value), Does.Contain("Neil").And.Not.Contain("O'Neil"));
                string comment = Unique("Please update the driver");
                admin.Submit("btnAddComment", ("tbNewComment", comment));
                StringAssert.Contains(comment, admin.Last);
                StringAssert.Contains(comment, v.Page("ViewIssue.aspx?IssueID=" + id));
                // The notification to the submitter is found by the ticket tag in its subject and
                // by the comment's text.
                Assert.That(TestEnvironment.WaitForMail("#Ticket#" + id, comment), Is.Not.Null, "notification of the comment");

                // a technician of the category (not an admin) still sees the techs-only notes after posting a comment
                string note = Unique("Driver is known bad");
                admin.Submit("btnAddComment", ("tbNewComment", note), ("cbTechsOnly", "on"));
                var tech = NewUser("tech");
                HelpDesk.BusinessLayer.UserUtils.AddCategoryPermission(tech.id, 1);
                var t = SignIn(tech);
                t.Page("ViewIssue.aspx?IssueID=" + id);
                // The tech posts a comment first, so the check is made on the page as rebuilt
                // after a post, not only on the first view.
                t.Submit("btnAddComment", ("tbNewComment", Unique("Trying another driver")));
                StringAssert.Contains(note, t.Last);
                // The submitter, no technician, must not see the techs-only note.
                StringAssert.DoesNotContain(note, v.Page("ViewIssue.aspx?IssueID=" + id));

                // so does the ticket's assignee, who is no technician of its category
                var assignee = NewUser("assignee");
                HelpDesk.BusinessLayer.TicketUtils.AssignTicketToUser(id, assignee.id, 1);
                var a = SignIn(assignee);
                a.Page("ViewIssue.aspx?IssueID=" + id);
                a.Submit("btnAddComment", ("tbNewComment", Unique("New screen ordered")));
                StringAssert.Contains(note, a.Last);
            }
            finally
            {
                // Only mail is switched back off; the SMTP server and port stay as this test set
                // them.
                if (!mailWasOn) { admin.Page("AdminSettings.aspx"); admin.Submit("btnSave", ("cbEmail", null)); }
            }
        }

        [Test]
        public void TechClosesAndReopensTicket()
        {
            int id = SubmitTicket(SignIn(NewUser("closer")), Unique("Lamp broken"));
            var admin = new Visitor(follow: true);
            admin.Page("ViewIssue.aspx?IssueID=" + id);
            // Taking the ticket assigns it to the admin, whose user id is 1 here.
            admin.Submit("btnTake");
            Assert.That(TestEnvironment.Execute("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(1));
            // while a mandatory field is empty the close is refused and the page says why
            int field = HelpDesk.BusinessLayer.CustomFields.AddField(Unique("Serial"), HelpDesk.BusinessLayer.CustomFieldType.Text, 0, false, true, false);
            try
            {
                // Posted while the mandatory custom field exists and is empty: the page must show
                // the alert and the status must not become 3, the closed status these tests check
                // for.
                admin.Submit("btnClose");
                StringAssert.Contains("alert('Error: Cannot close the ticket", admin.Last);
                Assert.That(Status(id), Is.Not.EqualTo(3));
            }
            finally
            {
                HelpDesk.BusinessLayer.CustomFields.DeleteField(field);
            }
            // The field is deleted in the finally block before this close, so nothing blocks it
            // now and the page moves to the list.
            admin.Submit("btnClose");
            StringAssert.EndsWith("ActiveTickets.aspx", admin.Url);
            Assert.That(Status(id), Is.EqualTo(3));

            admin.Page("ViewIssue.aspx?IssueID=" + id);
            admin.Submit("btnReOpen");
            Assert.That(Status(id), Is.Not.EqualTo(3));
            // After reopening, the page offers the close button again; its control name ends in
            // "$btnClose".
            StringAssert.Contains("$btnClose\"", admin.Last);
        }

        [Test]
        public void AdminAssignsTicketAndTrialOnlyEditsRedirect()
        {
            var tech = NewUser("tech");
            // A direct insert makes the new user a technician of category 1, so the assign list
            // offers him.
            TestEnvironment.Execute("INSERT INTO hdCategoryPermissions (CategoryID, UserID) VALUES (1, @p0)", tech.id);
            int id = SubmitTicket(SignIn(NewUser("owner")), Unique("Chair squeaks"));
            var admin = new Visitor(follow: true);
            admin.Page("ViewIssue.aspx?IssueID=" + id);
            admin.Submit("btnAssign");
            StringAssert.Contains("value=\"" + tech.id + "\"", admin.Last);
            admin.Submit("btnSaveAssignee", ("ddlAssignee", tech.id.ToString()));
            Assert.That(TestEnvironment.Execute("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(tech.id));

            // Saving a priority leads to trial.aspx, and the ticket keeps priority 0.
            admin.Submit("btnSavePriority", ("ddlPriority", "1"));
            StringAssert.EndsWith("trial.aspx", admin.Url);
            Assert.That(Convert.ToInt32(TestEnvironment.Execute("SELECT Priority FROM hdIssues WHERE IssueID=@p0", id)), Is.EqualTo(0));
        }

        [Test]
        public void OwnerEditsCommentAndOthersCannot()
        {
            var owner = SignIn(NewUser("editor"));
            int id = SubmitTicket(owner, Unique("Phone rings"));
            owner.Submit("btnAddComment", ("tbNewComment", "first words"));
            // MAX picks the newest comment with this body on this ticket, in case the body appears
            // more than once.
            int commentId = Convert.ToInt32(TestEnvironment.Execute("SELECT MAX(CommentID) FROM hdComments WHERE IssueID=@p0 AND Body='first words'", id));

            var other = SignIn(NewUser("stranger"));
            // A user who is not the comment's author is sent to NoAccess.aspx and never sees the
            // body.
            other.Page($"EditComment.aspx?CommentID={commentId}&IssueID={id}");
            StringAssert.DoesNotContain("first words", other.Last);
            StringAssert.EndsWith("NoAccess.aspx", other.Url);
            // nor by sending the form of a comment of its own with the owner's comment number
            int otherTicket = SubmitTicket(other, Unique("Phone mute"));
            other.Submit("btnAddComment", ("tbNewComment", "own words"));
            int ownComment = Convert.ToInt32(TestEnvironment.Execute("SELECT MAX(CommentID) FROM hdComments WHERE IssueID=@p0 AND Body='own words'", otherTicket));
            // Loads the edit page of the stranger's own comment, then swaps only the URL, so
            // btnDel posts that page's form against the owner's comment id. The owner's comment
            // must remain.
            other.Page($"EditComment.aspx?CommentID={ownComment}&IssueID={otherTicket}");
            other.Url = $"EditComment.aspx?CommentID={commentId}&IssueID={id}";
            other.Submit("btnDel");
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE CommentID=@p0", commentId), Is.EqualTo(1));

            owner.Page($"EditComment.aspx?CommentID={commentId}&IssueID={id}");
            StringAssert.Contains("first words", owner.Last);
            // The saved body is stored HTML-encoded: "better <words>" becomes "better
            // &lt;words&gt;".
            owner.Submit("btnOK", ("tbComment", "better <words>"));
            StringAssert.Contains("ViewIssue.aspx?IssueID=" + id, owner.Url);
            Assert.That(TestEnvironment.Execute("SELECT Body FROM hdComments WHERE CommentID=@p0", commentId), Is.EqualTo("better &lt;words&gt;"));

            owner.Page($"EditComment.aspx?CommentID={commentId}&IssueID={id}");
            owner.Submit("btnDel");
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE CommentID=@p0", commentId), Is.EqualTo(0));
        }

        [Test]
        public void ScheduleIsShownAndDeletedButNotSavedInTrial()
        {
            var admin = new Visitor(follow: true);
            int id = SubmitTicket(admin, Unique("Weekly backup check"));
            // A schedule with FreqType 7, first due in a week, is written straight to the table.
            TestEnvironment.Execute("INSERT INTO hdIssueSchedule (IssueID, FreqType, FirstRecurrenceDate) VALUES (@p0, 7, @p1)", id, DateTime.Today.AddDays(7));

            admin.Page("TicketSchedule.aspx?TicketID=" + id);
            StringAssert.Contains("selected=\"selected\" value=\"7\"", admin.Last);
            // Changing the repeat to 30 is refused with the trial message, and the stored FreqType
            // stays 7.
            admin.Submit("btnSave", ("ddlRepeatType", "30"));
            StringAssert.Contains("not supported in trial/demo version", admin.Last);
            Assert.That(TestEnvironment.Execute("SELECT FreqType FROM hdIssueSchedule WHERE IssueID=@p0", id), Is.EqualTo(7));

            admin.Page("TicketSchedule.aspx?TicketID=" + id);
            // Deleting is allowed: the row goes and the page returns to the ticket.
            admin.Submit("btnDelete");
            StringAssert.Contains("ViewIssue.aspx?IssueID=" + id, admin.Url);
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssueSchedule WHERE IssueID=@p0", id), Is.EqualTo(0));
        }

        [Test]
        public void SearchFormBindsItsListsAndSearchIsTrialOnly()
        {
            var admin = new Visitor(follow: true);
            admin.Page("Search.aspx");
            // The form's category list and status list are filled; ">Closed<" matches an option's
            // text.
            StringAssert.Contains("General issues", admin.Last);
            StringAssert.Contains(">Closed<", admin.Last);
            admin.Submit("btnSearch", ("tbQuery", "printer"));
            StringAssert.EndsWith("trial.aspx", admin.Url);
        }

        [Test]
        public void AttachmentIsDownloadedOnlyByThoseWhoMaySeeTheTicket()
        {
            var owner = SignIn(NewUser("uploader"));
            int id = SubmitTicket(owner, Unique("Error log"));
            var data = System.Text.Encoding.ASCII.GetBytes("line 1: error\n");
            // The file goes up with a comment in one multipart post.
            owner.SubmitWithFile("btnAddCommentWithUpload", "fileUpload", "error.log", data, ("tbNewComment", "log attached"));
            // The query reads a single FileID, so the ticket is expected to hold exactly one
            // attachment.
            int fileId = Convert.ToInt32(TestEnvironment.Execute("SELECT FileID FROM hdFileAttachments WHERE IssueID=@p0", id));
            StringAssert.Contains("GetAttachment.ashx?FileID=" + fileId, owner.Last);
            Assert.That(owner.GetBytes("GetAttachment.ashx?FileID=" + fileId), Is.EqualTo(data));

            var other = SignIn(NewUser("outsider"));
            // A user without access to the ticket gets an empty body instead of the file.
            Assert.That(other.GetBytes("GetAttachment.ashx?FileID=" + fileId), Is.Empty);
            other.Page("ViewIssue.aspx?IssueID=" + id);
            StringAssert.EndsWith("NoAccess.aspx", other.Url);
            // nor does the page of its own ticket sent back with this ticket's number act on it
            SubmitTicket(other, Unique("Own log"));
            other.Url = "ViewIssue.aspx?IssueID=" + id;
            other.Submit("btnDelete");
            StringAssert.EndsWith("NoAccess.aspx", other.Url);
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo(1));
        }

        [Test]
        public void OnlyTechniciansRemoveSubscribers()
        {
            var owner = NewUser("followed");
            int id = SubmitTicket(SignIn(owner), Unique("Mouse lags"));
            // The JSON arguments of the page method: the subscriber to remove (the owner) and the
            // ticket.
            string call = "{\"userId\":" + owner.id + ",\"ticketId\":" + id + "}";
            var passerby = SignIn(NewUser("passerby"));
            // The same removal is tried through the page method and through the MVC action;
            // neither may remove the subscription for a plain user.
            passerby.PostJson("ViewIssue.aspx/RemoveSubscriber", call);
            passerby.Post("Ticket/RemoveSubscriber", "ticketId", id.ToString(), "userId", owner.id.ToString());
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssueSubscribers WHERE IssueID=@p0 AND UserID=@p1", id, owner.id), Is.EqualTo(1));
            // A Visitor made with no arguments acts as the administrator, as Admin() in the MVC
            // tests shows; its call must succeed and the row must go.
            Assert.That(new Visitor().PostJson("ViewIssue.aspx/RemoveSubscriber", call).StatusCode, Is.EqualTo(HttpStatusCode.OK));
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssueSubscribers WHERE IssueID=@p0 AND UserID=@p1", id, owner.id), Is.EqualTo(0));
        }

        [Test]
        public void RecentTicketsListTheViewedTicket()
        {
            var v = SignIn(NewUser("viewer"));
            string subject = Unique("Recent one");
            int id = SubmitTicket(v, subject);
            string recent = v.Show(v.Post("ajaxutils.ashx", "mode", "recent"));
            // The recent list links the ticket with at most its first 30 subject characters. The
            // subject here is 19 characters long, so it appears whole.
            StringAssert.Contains("ViewIssue.aspx?IssueID=" + id + "'>" + subject.Substring(0, Math.Min(30, subject.Length)), recent);
        }
    }
}
