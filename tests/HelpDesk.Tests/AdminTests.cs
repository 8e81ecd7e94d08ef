// The admin configuration screens of both generations (admin home, general and e-mail settings, incoming mail
// servers, categories and sections, custom fields, custom statuses, the support widget, billing, the IIS/AD script), over
// HTTP against the copied site, as an admin would use them, with TestEnvironment's SMTP receiver and dovecot. What a test
// adds that other fixtures could meet (mailboxes, fields) it removes again through the same screens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// WebForms name prefix of controls inside the master page's content placeholder; every
        /// postback field is written as P plus the control ID.
        /// </summary>
        const string P = "ctl00$ContentPlaceHolder1$";
        /// <summary>
        /// Six hex characters from a new GUID, shared by all tests of a run, so the users,
        /// sections, fields and mailboxes they create get names that differ from run to run and can
        /// be found again by SQL.
        /// </summary>
        static readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// Reads the body synchronously and asserts 200; on failure the message carries the text of
        /// the page's exceptionMessage element, or nothing when the page has none. The body is
        /// returned for further checks.
        /// </summary>
        internal static string Ok(HttpResponseMessage response, string what)
        {
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK), what + ": " + Regex.Match(text, "exceptionMessage\">([^<]*)").Groups[1].Value);
            return text;
        }

        /// <summary>
        /// Asserts a 302 and returns the Location header as sent, so relative targets stay
        /// relative; callers therefore check them with EndWith or Contain.
        /// </summary>
        internal static string Location(HttpResponseMessage response)
        {
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found), "a redirect");
            return response.Headers.Location.OriginalString;
        }

        /// <summary>The __doPostBack target of the link with this text in the page's row that contains rowText.</summary>
        static string LinkTarget(string page, string rowText, string linkText)
        {
            // Singleline lets a row span lines, and the lazy match keeps each row to its own
            // closing tag; First throws when no row contains rowText.
            string row = Regex.Matches(page, "<tr>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Value).First(r => r.Contains(rowText));
            // The link is rendered as __doPostBack with its quotes HTML-encoded as &#39;, so the
            // target is captured up to the next ampersand and then decoded; linkText goes into the
            // pattern unescaped, and a missing link gives an empty target.
            return WebUtility.HtmlDecode(Regex.Match(row, "__doPostBack\\(&#39;([^&]+)&#39;,&#39;&#39;\\)\">" + linkText + "<").Groups[1].Value);
        }

        static int Id(string sql, params object[] values) => Convert.ToInt32(TestEnvironment.Execute(sql, values));

        /// <summary>Presses the button of the page's form that posts to the action, with that form's anti-forgery token.</summary>
        internal static HttpResponseMessage PostForm(Visitor admin, string page, string action)
        {
            // The action is given without its leading slash; the lazy match takes that one form up
            // to its first closing tag.
            string form = Regex.Match(admin.Page(page), "<form action=\"/" + Regex.Escape(action) + "\".*?</form>", RegexOptions.Singleline).Value;
            // Only the HTML-decoded anti-forgery token is posted, so the form's submit needs no
            // other fields.
            return admin.Post(action, "__RequestVerificationToken", WebUtility.HtmlDecode(Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value));
        }

        [Test]
        public void AdminHomeOfBothGenerationsLinksEveryScreenWithoutTheUnreachableUpdateLink()
        {
            var admin = new Visitor();
            string page = admin.Page("Admin.aspx");
            // The older home links its screens by relative path, the newer index below by root
            // path.
            foreach (var link in new[] { "AdminSettings.aspx", "AdminEmail.aspx", "AdminPOPServers.aspx", "AdminCategories.aspx", "AdminCustomStatuses.aspx", "AdminCustomFields.aspx", "AdminWidget.aspx", "Admin/Rules" })
                Assert.That(page, Does.Contain("href=\"" + link + "\""));
            string index = admin.Page("Admin/Index");
            foreach (var link in new[] { "/AdminSettings.aspx", "/Admin/Categories", "/Admin/ViewCustomFields", "/Admin/Rules", "/Admin/Widget", "/Admin/IisAdScript" })
                Assert.That(index, Does.Contain("href=\"" + link + "\""));
            // the version check's host can't be reached: its failure path hides the link
            Assert.That(page + index, Does.Not.Contain("A new version is available"));
        }

        [Test]
        public void NonAdminIsRefused()
        {
            string name = "adm-user-" + suffix;
            // The user name carries the run suffix, so each run adds a fresh non-admin user rather
            // than reusing one.
            HelpDesk.BusinessLayer.UserUtils.AddNewUser(name, "pw", name + "@localhost", "Not", "Admin", "", "", "", 0, false);
            var user = new Visitor(name, "pw");
            // The older screen sends a non-admin to the ticket list, the newer one to the login
            // page.
            Assert.That(Location(user.Get("AdminSettings.aspx")), Does.EndWith("ActiveTickets.aspx"));
            Assert.That(Location(user.Get("Admin/Rules")), Does.Contain("User/Login"));
        }

        [Test]
        public void GeneralSettingsSaveAndABadColorSavesNothing()
        {
            var admin = new Visitor();
            string page = admin.Page("AdminSettings.aspx");
            // Read before any change so the last postback can put the original title back.
            string title = (string)TestEnvironment.Execute("SELECT Title FROM hdSettings WHERE InstanceID=0");
            Assert.That(page, Does.Contain("Design (disabled in demo)"));

            // The bad colour is posted together with a new description; the unchanged title below
            // shows that the whole save is refused, not only the colour.
            string refused = Ok(admin.PostBack("AdminSettings.aspx", page, P + "tbHeaderBGColor", "red!", P + "tbInstanceDescr", "Bad color desk", P + "btnSave", "Save"), "bad color");
            Assert.That(refused, Does.Match("rgxvHeaderColor\" style=\"color:Red;\">bad color"));
            Assert.That(TestEnvironment.Execute("SELECT Title FROM hdSettings WHERE InstanceID=0"), Is.EqualTo(title));

            Ok(admin.PostBack("AdminSettings.aspx", page, P + "tbInstanceDescr", "Desk " + suffix, P + "tbMailCheckerInterval", "7", P + "btnSave", "Save"), "save");
            Assert.That(TestEnvironment.Execute("SELECT Title FROM hdSettings WHERE InstanceID=0"), Is.EqualTo("Desk " + suffix));
            // The interval is entered in minutes and stored in seconds: 7 posted becomes 7 × 60 =
            // 420.
            Assert.That(TestEnvironment.Execute("SELECT MailCheckerInterval FROM hdSettings WHERE InstanceID=0"), Is.EqualTo(420));
            Assert.That(admin.Page("AdminSettings.aspx"), Does.Contain("value=\"Desk " + suffix + "\""));
            // Only a 200 answer is checked: resetting the design while another language is picked
            // must not fail.
            Ok(admin.PostBack("AdminSettings.aspx", admin.Page("AdminSettings.aspx"), P + "llLang$ddlLang", "de-DE", P + "btnResetDesign", "Reset design to default"),
                "reset design with another language picked");

            Ok(admin.PostBack("AdminSettings.aspx", admin.Page("AdminSettings.aspx"), P + "tbInstanceDescr", title, P + "btnSave", "Save"), "restore");
        }

        [Test]
        public void GeneralSettingsSendATestEmailOverSmtp()
        {
            var admin = new Visitor();
            string page = admin.Page("AdminSettings.aspx");
            // SMTP server and port point at the test receiver; the recipient travels in the hidden
            // field that the page's script fills.
            string result = Ok(admin.PostBack("AdminSettings.aspx", page, P + "tbSMTPServer", "127.0.0.1", P + "tbSMTPPort", TestEnvironment.SmtpPort.ToString(),
                P + "hiddenTestEmail", "settings-test-" + suffix + "@localhost", P + "btnTestSMTP", "Send a test email"), "test email");
            Assert.That(result, Does.Contain("Email sent successfully!"));
            // Waits until the receiver has a message whose text contains both lines, so the mail
            // is matched by its recipient and subject.
            Assert.That(TestEnvironment.WaitForMail("X-RcptTo: settings-test-" + suffix + "@localhost", "Subject: test"), Is.Not.Null);
        }

        [Test]
        public void EmailSettingsSaveAndSendATestEmail()
        {
            var admin = new Visitor();
            string page = admin.Page("AdminEmail.aspx");
            Assert.That(page, Does.Contain("Email templates (disabled in demo)"));
            // The template box is rendered read-only, matching the demo label above.
            Assert.That(page, Does.Match("<textarea[^>]*readonly=\"ReadOnly\"[^>]*tbEmailTemplate"));

            // A checked box is posted as "on", as a browser posts it.
            Ok(admin.PostBack("AdminEmail.aspx", page, P + "tbFromName", "Support " + suffix, P + "cbNotifyAllTechsOnReply", "on", P + "btnSaveBottom", "Save"), "save");
            Assert.That(TestEnvironment.Execute("SELECT FromName FROM hdSettings WHERE InstanceID=0"), Is.EqualTo("Support " + suffix));
            Assert.That(TestEnvironment.Execute("SELECT NotifyAllTechsOnReply FROM hdSettings WHERE InstanceID=0"), Is.True);

            // A fresh page is fetched so the postback carries the state saved just before.
            string result = Ok(admin.PostBack("AdminEmail.aspx", admin.Page("AdminEmail.aspx"), P + "tbSMTPServer", "127.0.0.1", P + "tbSMTPPort", TestEnvironment.SmtpPort.ToString(),
                P + "hiddenTestEmail", "email-test-" + suffix + "@localhost", P + "btnTestSMTP", "Send a test email"), "test email");
            Assert.That(result, Does.Contain("Email sent successfully!"));
            Assert.That(TestEnvironment.WaitForMail("X-RcptTo: email-test-" + suffix + "@localhost"), Is.Not.Null);
        }

        [Test]
        public void IncomingMailServersTestAddAndDeleteAMailbox()
        {
            var admin = new Visitor();
            string page = admin.Page("AdminPOPServers.aspx");
            string port = TestEnvironment.Pop3Port.ToString();
            string login = "pop-admin-" + suffix;

            // The connection test uses the first test mailbox and its password against the local
            // mail server's POP3 port.
            string tested = Ok(admin.PostBack("AdminPOPServers.aspx", page, P + "tbHostName", "127.0.0.1", P + "tbPort", port, P + "tbLogin", TestEnvironment.Mailboxes[0],
                P + "tbPassword", TestEnvironment.MailboxPassword, P + "btnTest", "Test the connection"), "test");
            Assert.That(tested, Does.Contain("Successfully connected to 127.0.0.1 as " + TestEnvironment.Mailboxes[0]));
            // A wrong password still answers 200; the error is shown on the page.
            string wrong = Ok(admin.PostBack("AdminPOPServers.aspx", page, P + "tbHostName", "127.0.0.1", P + "tbPort", port, P + "tbLogin", TestEnvironment.Mailboxes[0],
                P + "tbPassword", "wrong", P + "btnTest", "Test the connection"), "wrong password");
            Assert.That(wrong, Does.Contain("ERROR connecting to server"));

            // The added server is typed IMAP with a made-up login; only the stored row and the
            // grid are checked.
            string added = Ok(admin.PostBack("AdminPOPServers.aspx", page, P + "rbType", "IMAP", P + "tbHostName", "127.0.0.1", P + "tbPort", port, P + "tbLogin", login,
                P + "tbPassword", "x", P + "btnAdd", "Add"), "add");
            Assert.That(TestEnvironment.Execute("SELECT IsImap FROM hdPOPServers WHERE POPLogin=@p0 AND Port=@p1", login, int.Parse(port)), Is.True);
            Assert.That(added, Does.Contain(login));

            // Fetched again so the grid holds the new row and its Delete link.
            string page2 = admin.Page("AdminPOPServers.aspx");
            // Posts __EVENTTARGET and an empty __EVENTARGUMENT, as the link's __doPostBack call
            // would.
            Ok(admin.PostBack("AdminPOPServers.aspx", page2, "__EVENTTARGET", LinkTarget(page2, login, "Delete"), "__EVENTARGUMENT", ""), "delete");
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdPOPServers WHERE POPLogin=@p0", login), Is.EqualTo(0));
        }

        [Test]
        public void CategoriesSectionsAndTechnicianPermissions()
        {
            var admin = new Visitor();
            string section = "Section " + suffix, category = "Category " + suffix, wfCategory = "WF category " + suffix;

            // Creating a section answers with a redirect; its ID is then found by the unique name.
            Location(admin.Post("Admin/CreateSection", "sectionName", section));
            int sectionId = Id("SELECT SectionID FROM hdSections WHERE Name=@p0", section);
            // A new category redirects to its own edit page, whose path ends in its numeric ID.
            Assert.That(Location(admin.Post("Admin/CreateCategory", "categoryName", category, "sectionSelect", sectionId.ToString())), Does.Match("/Admin/EditCategory/\\d+$"));
            int categoryId = Id("SELECT CategoryID FROM hdCategories WHERE Name=@p0", category);
            // An empty name with no section picked redirects back to the list and creates no
            // category.
            Assert.That(Location(admin.Post("Admin/CreateCategory", "categoryName", "", "sectionSelect", "-1")), Does.EndWith("/Admin/Categories"), "an empty name makes none");

            Location(admin.Post("Admin/EditCategory/" + categoryId, "Name", category + " renamed", "SectionId", sectionId.ToString(), "ForTechsOnly", "true", "FromAddress", ""));
            Assert.That(TestEnvironment.Execute("SELECT ForTechsOnly FROM hdCategories WHERE CategoryID=@p0", categoryId), Is.True);
            // A plain GET grants the permission for user 1 and redirects; the count below must be
            // exactly one row.
            Location(admin.Get("Admin/AddCategoryPermission/" + categoryId + "?userId=1"));
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdCategoryPermissions WHERE CategoryID=@p0 AND UserID=1", categoryId), Is.EqualTo(1));
            Assert.That(admin.Page("Admin/Categories"), Does.Contain(category + " renamed").And.Contain(section));

            // the older screens: adding works, renaming stays a trial page
            string page = admin.Page("AdminCategories.aspx");
            Assert.That(Ok(admin.PostBack("AdminCategories.aspx", page, P + "tbCatName", wfCategory, P + "btnAddCat", "Add"), "add"), Does.Contain(wfCategory));
            string edit = admin.Page("AdminEditCategory.aspx?CategoryID=" + categoryId);
            // Saving on the older edit screen only redirects to the trial page.
            Assert.That(Location(admin.PostBack("AdminEditCategory.aspx?CategoryID=" + categoryId, edit, P + "btnSave", "Save")), Does.EndWith("trial.aspx"));
            // A category of InstanceID 1 is inserted directly, while the settings above use
            // InstanceID 0; the same batch returns its new ID.
            int foreign = Id("INSERT INTO hdCategories (Name, InstanceID, ForTechsOnly, OrderByNumber) VALUES (@p0, 1, 0, 0) SELECT @@IDENTITY", "Foreign " + suffix);
            // Opening another instance's category on the older screen must not show its name.
            Assert.That(admin.Get("AdminEditCategory.aspx?CategoryID=" + foreign).Content.ReadAsStringAsync().Result, Does.Not.Contain("Foreign " + suffix), "a category of another instance");
        }

        [Test]
        public void CustomFieldsWithTheirCategoriesAndOptions()
        {
            var admin = new Visitor();
            string name = "Field " + suffix;
            Location(admin.Post("Admin/CreateCustomField", "FieldName", name, "Type", "3", "ShowInGrid", "true"));
            int fieldId = Id("SELECT FieldID FROM hdCustomFields WHERE FieldName=@p0", name);
            // The finally block deletes the field even when an assertion fails, so later tests
            // never see it.
            try
            {
                // Pressing Edit options saves the form, including the picked category, before
                // redirecting to the options page.
                Assert.That(Location(admin.Post("Admin/EditCustomField/" + fieldId, "FieldName", name, "Type", "3", "catSelect", "1", "btnEditOptions", "Edit options")),
                    Does.EndWith("/Admin/CustomFieldOptions?fieldId=" + fieldId));
                Assert.That(TestEnvironment.Execute("SELECT CategoryID FROM CustomFieldCategories WHERE FieldID=@p0", fieldId), Is.EqualTo(1));

                Location(admin.Post("Admin/AddCustomFieldOption", "optionValue", "Red", "fieldId", fieldId.ToString()));
                string page = admin.Page("AdminCustomFieldOptions.aspx?FieldID=" + fieldId);
                // The second option is added through the older screen, so both generations write
                // options of the same field.
                Ok(admin.PostBack("AdminCustomFieldOptions.aspx?FieldID=" + fieldId, page, P + "tbOptionValue", "Blue", P + "btnAddOption", "Add"), "add option");
                int red = Id("SELECT OptionID FROM hdCustomFieldOptions WHERE FieldID=@p0 AND OptionValue='Red'", fieldId);
                // Editing an option answers 200, not a redirect, hence Ok instead of Location.
                Ok(admin.Post("Admin/EditCustomFieldOption", "optionId", red.ToString(), "optionValue", "Green"), "edit option");
                Assert.That(admin.Page("Admin/CustomFieldOptions?fieldId=" + fieldId), Does.Contain("value=\"Green\"").And.Contain("value=\"Blue\""));
                // a ticket's value of the drop-down, then the field becomes a date: the ticket still shows
                int ticket = admin.NewTicket("Field type " + suffix, 1);
                // The ticket's value is set through the business layer to the option ID looked up
                // before its rename.
                HelpDesk.BusinessLayer.CustomFields.SetFieldValue(ticket, fieldId, red);
                Location(admin.Post("Admin/EditCustomField/" + fieldId, "FieldName", name, "Type", "2", "catSelect", "1"));
                admin.Page("Ticket/ViewTicket/" + ticket);
                Assert.That(admin.Page("AdminCustomFields.aspx"), Does.Contain(name));
                // The older list shows the field, but its Add only redirects to the trial page.
                Assert.That(Location(admin.PostBack("AdminCustomFields.aspx", admin.Page("AdminCustomFields.aspx"), P + "tbFieldName", "x", P + "btnAddField", "Add")),
                    Does.EndWith("trial.aspx"), "the older screen's add stays a trial page");
            }
            finally
            {
                // Deletes through the newer list's form, with its anti-forgery token; the redirect
                // is asserted, then the count below must be 0.
                Location(PostForm(admin, "Admin/ViewCustomFields", "Admin/DeleteCustomField/" + fieldId));
            }
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdCustomFields WHERE FieldID=@p0", fieldId), Is.EqualTo(0));
        }

        [Test]
        public void CustomStatusesAreListedAndAddingStaysDisabled()
        {
            var admin = new Visitor();
            string page = admin.Page("AdminCustomStatuses.aspx");
            Assert.That(page, Does.Contain("<td>In progress</td>").And.Contain("Add (disabled in trial/demo)"));
            // The status count before the postback; an equal count afterwards shows that nothing
            // was added.
            object before = TestEnvironment.Execute("SELECT COUNT(*) FROM hdStatus");
            Ok(admin.PostBack("AdminCustomStatuses.aspx", page, P + "tbName", "Waiting", P + "tbButtonCaption", "Wait", P + "btnAdd", "Add"), "add");
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdStatus"), Is.EqualTo(before));
        }

        [Test]
        public void SupportWidgetCodeAndItsScript()
        {
            var admin = new Visitor();
            string page = admin.Page("AdminWidget.aspx");
            // The script tag may appear HTML-encoded or raw, so the pattern accepts either form.
            Assert.That(page, Does.Match("/js/support-widget.js&#39;&gt;&lt;/script&gt;|/js/support-widget.js'></script>"));
            Assert.That(admin.Page("Admin/Widget"), Does.Contain("SupportWidget("));
            Assert.That(admin.Page("Admin/WidgetTest"), Does.Contain("js/support-widget.js"));
            Assert.That(admin.Page("js/support-widget.js"), Does.Contain("NewIssue.aspx?SimpleMaster=1"));
        }

        [Test]
        public void BillingOfTheSelfHostedHelpDeskGoesBackToTheAdminHome()
        {
            Assert.That(Location(new Visitor().Get("Admin/Billing")), Does.EndWith("/Admin"));
        }

        [Test]
        public void IisAdScriptIsDownloaded()
        {
            var response = new Visitor().Get("Admin/IisAdScript");
            string text = Ok(response, "script");
            // The file name is read from the parsed content header, with the response headers as a
            // second place to look.
            Assert.That(response.Content.Headers.ContentDisposition?.ToString() ?? string.Join(",", response.Headers.GetValues("Content-Disposition")), Does.Contain("iis_auth.asp"));
            Assert.That(text, Does.Contain("User/AutoLogin?username="));
        }
    }
}
