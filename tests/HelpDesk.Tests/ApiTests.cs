// The API over HTTP against the site: the shared-secret actions (with the brute-force lock-out), the app API with Basic
// sign-in, the API.svc shim and User/AutoLogin. Wrong secrets and passwords are sent from other loopback addresses
// (127.0.0.N), so the lock-out they earn doesn't lock out the other tests, which come from 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using HelpDesk.BusinessLayer;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    public class ApiTests
    {
        /// <summary>
        /// One client shared by every test. Redirects are not followed, so the redirect tests can
        /// read the 302 and its Location header. Cookies are not kept, so a Set-Cookie from one
        /// test never signs in a later request.
        /// </summary>
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        /// <summary>
        /// A const, so it can be spliced into interpolated paths such as "API/GetTicket/5?" +
        /// Secret. The same value goes into the Push form as a plain field.
        /// </summary>
        const string Secret = "sharedSecret=" + TestEnvironment.SharedSecret;
        /// <summary>
        /// A regex for Has.Some.Match and Does.Not.Match. The backslash makes the leading dot
        /// literal, and the group accepts either cookie name.
        /// </summary>
        const string FormsCookie = @"\.(MONO|ASPX)AUTH="; // the forms sign-in cookie: Mono's name or .NET's

        /// <summary>
        /// With no user, Send adds no Authorization header, so the shared-secret actions are
        /// reached without signing in.
        /// </summary>
        static HttpResponseMessage Get(string path, string user = null, string password = null) => Send(HttpMethod.Get, path, user, password);

        /// <summary>
        /// Builds one request to TestEnvironment.BaseUrl plus the path. A non-null user adds Basic
        /// credentials, and a non-null form becomes a urlencoded body. It blocks on .Result so
        /// every test stays synchronous and sees the answer before it reads the database.
        /// </summary>
        static HttpResponseMessage Send(HttpMethod method, string path, string user = null, string password = null, Dictionary<string, string> form = null)
        {
            var request = new HttpRequestMessage(method, TestEnvironment.BaseUrl + path);
            request.Headers.UserAgent.ParseAdd("HelpDesk.Tests/1.0"); // as apps and browsers send one
            // Basic credentials are the base64 of "user:password" in UTF-8. For example,
            // "app-auth" and "pw-app-auth" are sent as the base64 of "app-auth:pw-app-auth". A
            // null password concatenates as empty, giving "user:".
            if (user != null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            if (form != null) request.Content = new FormUrlEncodedContent(form);
            return http.SendAsync(request).Result;
        }

        /// <summary>
        /// Reads the whole body synchronously. The app API answers in JSON, and the shared-secret
        /// actions answer with bare text such as a new id or "OK".
        /// </summary>
        static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>A GET (a POST of this form, if given) from another loopback address (the site sees it as that client); the whole answer.</summary>
        static string GetFrom(string address, string path, string form = null)
        {
            // The raw socket needs the same port the site listens on, so it is read from BaseUrl.
            int port = new Uri(TestEnvironment.BaseUrl).Port;
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
            {
                client.Connect(IPAddress.Loopback, port);
                // HTTP/1.0 makes the server close the connection after its answer, which is what
                // lets ReadToEnd return. Content-Length counts characters, which equals bytes only
                // because the request is ASCII. A form therefore has to arrive already
                // percent-encoded, as every caller passes it.
                var request = Encoding.ASCII.GetBytes((form == null ? "GET" : "POST") + $" /{path} HTTP/1.0\r\nHost: 127.0.0.1:{port}\r\nUser-Agent: HelpDesk.Tests/1.0\r\n"
                    + (form == null ? "\r\n" : $"Content-Type: application/x-www-form-urlencoded\r\nContent-Length: {form.Length}\r\n\r\n{form}"));
                client.GetStream().Write(request, 0, request.Length);
                // Returns the status line, headers and body together. This is why callers can look
                // for "200 OK", "Auth failed" or a cookie name in one string.
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        static object Ticket(object id, string column) => TestEnvironment.Execute($"SELECT {column} FROM hdIssues WHERE IssueID=@p0", id);

        [Test]
        public void AddTicketFromEmailMakesATicket()
        {
            int user = MailTests.NewUser("api-mail-user");
            // The action answers with the new ticket's id as plain text. The ticket has to belong
            // to the user found by that email.
            string id = Text(Get($"API/AddTicketFromEmail?{Secret}&submitterEmail=api-mail-user@localhost&categoryId=1&subject=Mouse+broken&body=It+squeaks"));

            Assert.That(Ticket(id, "Subject"), Is.EqualTo("Mouse broken"));
            Assert.That(Ticket(id, "UserID"), Is.EqualTo(user));
        }

        [Test]
        public void AddTicketFromUsernameMakesATicket()
        {
            int user = MailTests.NewUser("api-name-user");
            string id = Text(Get($"API/AddTicketFromUsername?{Secret}&submitterUsername=api-name-user&categoryId=1&subject=Chair+broken&body=It+wobbles"));

            Assert.That(Ticket(id, "Subject"), Is.EqualTo("Chair broken"));
            Assert.That(Ticket(id, "UserID"), Is.EqualTo(user));
        }

        [Test]
        public void AddUserMakesAUser()
        {
            string id = Text(Get($"API/AddUser?{Secret}&username=api-added&password=pw1&email=api-added@localhost&firstName=Ann&lastName=Added&phone=&location=&sendWelcomeEmail=false"));

            Assert.That(TestEnvironment.Execute("SELECT Email FROM hdUsers WHERE UserID=@p0 AND UserName='api-added'", int.Parse(id)), Is.EqualTo("api-added@localhost"));

            // Only the required fields are sent here. A missing email is expected to be stored as
            // an empty string, not as NULL.
            id = Text(Get($"API/AddUser?{Secret}&username=api-no-mail&password=pw1&sendWelcomeEmail=false"));
            Assert.That(TestEnvironment.Execute("SELECT Email FROM hdUsers WHERE UserID=@p0 AND UserName='api-no-mail'", int.Parse(id)), Is.EqualTo(""));
        }

        [Test]
        public void GetTicketReturnsJson()
        {
            // The ticket is made directly through the business layer, so only the read path of the
            // API is under test.
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("api-get-user"), 1, "Lamp flickers", "In room 4", TicketPriority.Normal, 0);

            var response = Get($"API/GetTicket/{id}?{Secret}");

            Assert.That(response.Content.Headers.ContentType.MediaType, Is.EqualTo("application/json"));
            // The numeric TicketID must appear unquoted and the subject as a JSON string.
            Assert.That(Text(response), Does.Contain("\"TicketID\":" + id).And.Contain("\"Subject\":\"Lamp flickers\""));
        }

        [Test]
        public void SetCustomFieldValueStoresTheValue()
        {
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("api-field-user"), 1, "Needs an asset tag", "", TicketPriority.Normal, 0);
            // A fresh field for this test. It is deleted in finally so it is removed even when an
            // assert fails.
            int field = CustomFields.AddField("Asset tag", CustomFieldType.Text, 0, false, false, false);
            try
            {
                var response = Get($"API/SetCustomFieldValue?{Secret}&ticketId={id}&fieldId={field}&fieldValue=AT-77");

                Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK));
                Assert.That(TestEnvironment.Execute("SELECT Value FROM hdCustomFieldValues WHERE IssueID=@p0 AND FieldID=@p1", id, field), Is.EqualTo("AT-77"));

                // A Cyrillic value travels percent-encoded as UTF-8. The stored value must come
                // back unchanged, so decoding and the database column both keep non-ASCII text.
                Get($"API/SetCustomFieldValue?{Secret}&ticketId={id}&fieldId={field}&fieldValue=" + Uri.EscapeDataString("Инв-77"));
                Assert.That(TestEnvironment.Execute("SELECT Value FROM hdCustomFieldValues WHERE IssueID=@p0 AND FieldID=@p1", id, field), Is.EqualTo("Инв-77"));
            }
            finally
            {
                CustomFields.DeleteField(field);
            }
        }

        [Test]
        public void PushedMailMakesATicket()
        {
            int user = MailTests.NewUser("api-push-user");
            // The message is raw mail text: header lines, a blank line, then the body. Its From
            // address is the user made just above, so the new ticket must carry that UserID.
            var form = new Dictionary<string, string> { ["sharedSecret"] = TestEnvironment.SharedSecret,
                ["message"] = "From: api-push-user@localhost\r\nTo: support@localhost\r\nSubject: Pushed by mail\r\n\r\nThe fax is jammed.\r\n" };

            Assert.That(Text(Send(HttpMethod.Post, "API/Push", form: form)), Is.EqualTo("OK"));
            Assert.That(TestEnvironment.Execute("SELECT Body FROM hdIssues WHERE Subject='Pushed by mail' AND UserID=@p0", user), Does.Contain("The fax is jammed."));

            // a reply to a ticket merged into another lands on the kept ticket
            int kept = TicketUtils.AddNewTicket(user, 1, "Kept", "", TicketPriority.Normal, 0), gone = TicketUtils.AddNewTicket(user, 1, "Gone", "", TicketPriority.Normal, 0);
            TicketUtils.MergeTickets(new List<int> { kept, gone }, 1);
            // The subject names the merged-away ticket in the "#Ticket#<id>" form. For example, if
            // gone is 42, the subject is "RE: #Ticket#42: Gone", and the reply is expected on kept
            // instead.
            form["message"] = "From: api-push-user@localhost\r\nTo: support@localhost\r\nSubject: RE: #Ticket#" + gone + ": Gone\r\n\r\nStill jammed.\r\n";
            Assert.That(Text(Send(HttpMethod.Post, "API/Push", form: form)), Is.EqualTo("OK"));
            // Exactly one matching comment on kept, so the reply is neither lost nor added twice.
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE IssueID=@p0 AND Body LIKE '%Still jammed.%'", kept), Is.EqualTo(1));
        }

        [Test]
        public void WrongSharedSecretIsRefused()
        {
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("api-wrong-user"), 1, "Not for strangers", "", TicketPriority.Normal, 0);

            // The wrong secret carries percent-encoded markup. The answer must say "Auth failed",
            // must not leak the ticket's subject, and must not echo the decoded "<b>guess".
            Assert.That(GetFrom("127.0.0.2", $"API/GetTicket/{id}?sharedSecret=%3Cb%3Eguess"), Does.Contain("Auth failed").And.Not.Contain("Not for strangers").And.Not.Contain("<b>guess"));
            // The same refusal checked for the POST form of Push, sent as a raw request body.
            Assert.That(GetFrom("127.0.0.2", "API/Push", "sharedSecret=%3Cb%3Eguess&message=x"), Does.Contain("Auth failed").And.Not.Contain("<b>guess"));
            // The raw answer starts with its status line, so the absence of "200 OK" means the
            // call was refused. The next line then confirms that no ticket was written.
            Assert.That(GetFrom("127.0.0.2", $"API/AddTicketFromEmail?sharedSecret=guess&submitterEmail=api-wrong-user@localhost&categoryId=1&subject=Sneaky&body="), Does.Not.Contain("200 OK"));
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE Subject='Sneaky'"), Is.EqualTo(0));
        }

        [Test]
        public void RepeatedWrongSecretsLockTheClientOut()
        {
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("api-lock-user"), 1, "Locked away", "", TicketPriority.Normal, 0);
            for (int i = 0; i < 5; i++) GetFrom("127.0.0.3", $"API/GetTicket/{id}?sharedSecret=guess{i}");

            Assert.That(GetFrom("127.0.0.3", $"API/GetTicket/{id}?{Secret}"), Does.Contain("Auth failed"));
            Assert.That(Text(Get($"API/GetTicket/{id}?{Secret}")), Does.Contain("Locked away"), "other clients are not locked out");
        }

        [Test]
        public void AuthorizationAnswersWithTheSignedInUser()
        {
            MailTests.NewUser("app-auth");

            // IgnoreCase applies to the whole expected fragment, so neither the property name's
            // nor the value's case is pinned.
            Assert.That(Text(Get("API/Authorization", "app-auth", "pw-app-auth")), Does.Contain("\"Username\":\"app-auth\"").IgnoreCase);
        }

        [Test]
        public void WrongPasswordIsRefused()
        {
            MailTests.NewUser("app-wrong");

            // A bad password gets 403 on both actions, so refusal does not depend on which action
            // is called.
            Assert.That(Get("API/Authorization", "app-wrong", "not-my-password").StatusCode, Is.EqualTo(HttpStatusCode.Forbidden));
            Assert.That(Get("API/Tickets", "app-wrong", "not-my-password").StatusCode, Is.EqualTo(HttpStatusCode.Forbidden));
        }

        [Test]
        public void TicketsListsTheTicketsForATechnician()
        {
            MailTests.NewUser("app-tech", tech: true);
            int user = MailTests.NewUser("app-submitter");
            TicketUtils.AddNewTicket(user, 1, "First of two", "", TicketPriority.Normal, 0);
            TicketUtils.AddNewTicket(user, 1, "Second of two", "", TicketPriority.Normal, 0);

            // The list is filtered to one submitter, so only the two tickets made above are
            // expected. The answer must be a JSON array.
            string json = Text(Get($"API/Tickets?mode=all&fromUserid={user}&count=10", "app-tech", "pw-app-tech"));

            Assert.That(json, Does.StartWith("[").And.Contain("First of two").And.Contain("Second of two"));
        }

        [Test]
        public void TicketAnswersWithTheDetails()
        {
            MailTests.NewUser("app-detail-tech", tech: true);
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("app-detail-user"), 1, "Projector dim", "Bulb is old", TicketPriority.High, 0);

            string json = Text(Get($"API/Ticket/{id}", "app-detail-tech", "pw-app-detail-tech"));

            Assert.That(json, Does.Contain("\"Subject\":\"Projector dim\"").And.Contain("Bulb is old"));
        }

        [Test]
        public void CommentsListsTheComments()
        {
            int tech = MailTests.NewUser("app-comments-tech", tech: true);
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("app-comments-user"), 1, "Phone dead", "", TicketPriority.Normal, 0);
            // The comment is written directly, so only the listing is under test.
            TicketComments.AddCommentToTicket(id, tech, "Checked the cable");

            Assert.That(Text(Get($"API/Comments/{id}", "app-comments-tech", "pw-app-comments-tech")), Does.StartWith("[").And.Contain("Checked the cable"));
        }

        [Test]
        public void CommentAddsAComment()
        {
            MailTests.NewUser("app-comment-tech", tech: true);
            MailTests.NewUser("app-comment-stranger");
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("app-comment-user"), 1, "Scanner jams", "", TicketPriority.Normal, 0);

            // The POST results are not checked; the database decides. Only the technician's
            // comment may be stored, because the stranger is neither the submitter nor a
            // technician.
            Send(HttpMethod.Post, "API/Comment", "app-comment-tech", "pw-app-comment-tech",
                new Dictionary<string, string> { ["id"] = id.ToString(), ["body"] = "Cleaned the rollers" });
            Send(HttpMethod.Post, "API/Comment", "app-comment-stranger", "pw-app-comment-stranger",
                new Dictionary<string, string> { ["id"] = id.ToString(), ["body"] = "Not my ticket" });

            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE IssueID=@p0 AND Body='Cleaned the rollers'", id), Is.EqualTo(1));
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE IssueID=@p0 AND Body='Not my ticket'", id), Is.EqualTo(0), "a user who can't see the ticket");
        }

        [Test]
        public void GetAvailableStatusesOffersTakeoverOfANewTicket()
        {
            MailTests.NewUser("app-status-tech", tech: true);
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("app-status-user"), 1, "Webcam off", "", TicketPriority.Normal, 0);

            // A new ticket is expected to offer a technician the "Takeover" button.
            Assert.That(Text(Get($"API/GetAvailableStatuses/{id}", "app-status-tech", "pw-app-status-tech")), Does.Contain("\"ButtonCaption\":\"Takeover\""));
        }

        [Test]
        public void SetTicketStatusClosesTheTicket()
        {
            MailTests.NewUser("app-close-tech", tech: true);
            MailTests.NewUser("app-close-stranger");
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("app-close-user"), 1, "Speaker hum", "", TicketPriority.Normal, 0);

            // The stranger goes first. If the technician closed the ticket first, a refused change
            // by the stranger would be invisible.
            Send(HttpMethod.Post, "API/SetTicketStatus", "app-close-stranger", "pw-app-close-stranger",
                new Dictionary<string, string> { ["id"] = id.ToString(), ["statusId"] = "3" });
            Assert.That(Ticket(id, "StatusID"), Is.Not.EqualTo(3), "a user who can't see the ticket");

            Send(HttpMethod.Post, "API/SetTicketStatus", "app-close-tech", "pw-app-close-tech",
                new Dictionary<string, string> { ["id"] = id.ToString(), ["statusId"] = "3" });

            Assert.That(Ticket(id, "StatusID"), Is.EqualTo(3));
        }

        [Test]
        public void CommentTemplatesListsTheTemplates()
        {
            MailTests.NewUser("app-templates-tech", tech: true);
            // A template saved directly; the test only checks that its text appears in the list.
            TicketComments.SaveCommentTemplate("Restart", "Please restart your computer", 0);

            Assert.That(Text(Get("API/CommentTemplates", "app-templates-tech", "pw-app-templates-tech")), Does.Contain("Please restart your computer"));
        }

        [Test]
        public void SavePushTokenStoresTheToken()
        {
            int user = MailTests.NewUser("app-push-token");

            // The token is read back from hdUsers.PushToken for that user.
            Send(HttpMethod.Post, "API/SavePushToken", "app-push-token", "pw-app-push-token", new Dictionary<string, string> { ["token"] = "device-token-1" });

            Assert.That(TestEnvironment.Execute("SELECT PushToken FROM hdUsers WHERE UserID=@p0", user), Is.EqualTo("device-token-1"));
        }

        [Test]
        public void ApiSvcRedirectsToTheMvcApi()
        {
            // Ticket 12 need not exist, because the redirect is never followed. GetTicket moves
            // ticketId into the path: "ticketId=12" becomes "/AKA/FdySolxrm/22" and the secret
            // stays in the query. SetCustomFieldValue keeps its whole query unchanged.
            var ticket = Get($"API.svc/GetTicket?{Secret}&ticketId=12");
            var field = Get($"API.svc/SetCustomFieldValue?{Secret}&ticketId=12&fieldId=3&fieldValue=x");

            Assert.That(ticket.StatusCode, Is.EqualTo(HttpStatusCode.Redirect));
            Assert.That(ticket.Headers.Location.OriginalString, Is.EqualTo($"/AKA/FdySolxrm/22?{Secret}"));
            Assert.That(field.Headers.Location.OriginalString, Is.EqualTo($"/API/SetCustomFieldValue?{Secret}&ticketId=12&fieldId=3&fieldValue=x"));
        }

        [Test]
        public void AutoLoginSignsInWithThePasswordHash()
        {
            MailTests.NewUser("auto-user");
            // AutoLogin takes the MD5 of the plain password. A match must redirect and set the
            // forms sign-in cookie.
            string hash = CryptoUtils.MD5Hash("pw-auto-user");

            var response = Get($"User/AutoLogin?username=auto-user&pswHash={hash}");

            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Redirect));
            Assert.That(response.Headers.GetValues("Set-Cookie"), Has.Some.Match(FormsCookie));
            // A ReturnUrl pointing off the site must not become the redirect target.
            Assert.That(Get($"User/AutoLogin?username=auto-user&pswHash={hash}&ReturnUrl=http://example.com/").Headers.Location.OriginalString, Does.Not.Contain("example.com"));
            // A wrong hash is sent from 127.0.0.4. The raw answer must say "Invalid parameters"
            // and carry no sign-in cookie.
            Assert.That(GetFrom("127.0.0.4", "User/AutoLogin?username=auto-user&pswHash=0123456789abcdef0123456789abcdef"), Does.Contain("Invalid parameters").And.Not.Match(FormsCookie));
        }

        [Test]
        public void AutoLoginWithTheSharedSecretHashMakesTheUser()
        {
            // userHash is the MD5 of username, email and shared secret joined with no separator.
            // An unknown user is then created, with FirstName taken from the query, and signed in.
            string hash = CryptoUtils.MD5Hash("auto-new" + "auto-new@localhost" + TestEnvironment.SharedSecret);

            var response = Get($"User/AutoLogin?username=auto-new&email=auto-new@localhost&userHash={hash}&FirstName=Otto");

            Assert.That(response.Headers.GetValues("Set-Cookie"), Has.Some.Match(FormsCookie));
            Assert.That(TestEnvironment.Execute("SELECT FirstName FROM hdUsers WHERE UserName='auto-new' AND Email='auto-new@localhost'"), Is.EqualTo("Otto"));
        }
    }
}
