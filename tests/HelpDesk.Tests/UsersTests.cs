// Users and companies in both generations (registration, lost password, own profile, user admin, profiles,
// companies with the CRM link, the CRM id lookup of WebService.asmx), over HTTP against the copied site, with the CRM web
// service stand-in of stubs/CrmService and TestEnvironment's SMTP receiver.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using HelpDesk.BusinessLayer;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    /// <summary>
    /// Runs over HTTP against the copied site and shares state through statics: the registration
    /// switch, the CRM link and the run suffix. Tests must not assume a setting beyond what they
    /// set themselves.
    /// </summary>
    public class UsersTests
    {
        /// <summary>
        /// WebForms pages name their controls with the content placeholder's prefix, so every
        /// posted field of an .aspx form must carry it.
        /// </summary>
        const string P = "ctl00$ContentPlaceHolder1$";
        const string CrmSecret = "crm-secret-of-the-tests";
        /// <summary>
        /// The suffix is fixed for the run, so names and the site title differ from those left in
        /// the database by earlier runs.
        /// </summary>
        static readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
        static Process crm;
        static int crmPort;
        static string originalTitle;

        /// <summary>
        /// Matches each glyph of the codes' alphabet, drawn in the sans-serif bold the image uses, in each of the six places
        /// of the code; the best match has the most of its dark pixels dark in the image and the fewest light.
        /// </summary>
        internal static string ReadCaptcha(Bitmap image)
        {
            // Dark means more than half opaque with a channel sum under 300 of 765. For example,
            // gray 100,100,100 sums to exactly 300 and counts as light.
            Func<Color, bool> dark = c => c.A > 128 && c.R + c.G + c.B < 300;
            var glyphs = new Dictionary<char, List<Point>>();
            // Pixel units keep each glyph 24 pixels high whatever the screen's DPI, and a 40x40
            // bitmap holds one bold glyph drawn at 0,0.
            using (var font = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold, GraphicsUnit.Pixel))
                foreach (char ch in "ABCDEFGHJKLMNPQRSTUVWXYZ23456789")
                    using (var glyph = new Bitmap(40, 40))
                    using (var g = Graphics.FromImage(glyph))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.Clear(Color.White);
                        g.DrawString(ch.ToString(), font, Brushes.Black, 0, 0);
                        // Each glyph is kept as the offsets of its dark pixels from its top-left
                        // corner, to be laid over the image at candidate positions.
                        glyphs[ch] = (from x in Enumerable.Range(0, 40) from y in Enumerable.Range(0, 40) where dark(glyph.GetPixel(x, y)) select new Point(x, y)).ToList();
                    }
            // The image is read once into a bool array. Scoring then tests the array for each
            // glyph, place and shift instead of calling GetPixel each time.
            var mask = new bool[image.Width, image.Height];
            for (int x = 0; x < image.Width; x++)
                for (int y = 0; y < image.Height; y++) mask[x, y] = dark(image.GetPixel(x, y));
            // Outside the image counts as light, so a glyph shifted partly off the edge loses
            // score rather than indexing out of range.
            Func<int, int, bool> at = (x, y) => x >= 0 && y >= 0 && x < image.Width && y < image.Height && mask[x, y];
            // Each glyph pixel landing on light costs four times what a dark hit earns. This keeps
            // a large glyph from winning just because it covers a smaller one's ink. For example,
            // 80 hits and 20 misses score 80 - 80 = 0.
            Func<List<Point>, int, int, int> score = (points, x0, y0) => points.Count(p => at(x0 + p.X, y0 + p.Y)) - 4 * points.Count(p => !at(x0 + p.X, y0 + p.Y));
            // Place i starts at x = 8 + 24*i and is tried at dx from -2 to +2 and y from 4 to 21.
            // For example, place 5 is tried at x 126 to 130. OrderByDescending is stable, so on a
            // tie the glyph listed first in the alphabet wins.
            return new string(Enumerable.Range(0, 6).Select(i => glyphs.OrderByDescending(gl =>
                (from dx in Enumerable.Range(-2, 5) from y0 in Enumerable.Range(4, 18) select score(gl.Value, 8 + i * 24 + dx, y0)).Max()).First().Key).ToArray());
        }

        /// <summary>
        /// Through the administrator's settings screen, as an administrator does: mail goes to the SMTP receiver, and self-
        /// registration is on or off.
        /// </summary>
        static void Registration(bool on)
        {
            // The last state set is cached. It starts as null, so the first call always goes to
            // the site, and later calls skip the round trip when nothing changes.
            if (registration == on) return;
            var admin = new Visitor("admin", "admin");
            // The same save also turns mail on and points it at the test SMTP receiver, and leaves
            // welcome mail enabled. A null value leaves a checkbox unchecked, as a browser posts
            // nothing for it.
            var response = admin.PostBack("AdminSettings.aspx", admin.Page("AdminSettings.aspx"), P + "chkAllowUserRegistration", on ? "on" : null,
                P + "cbEmail", "on", P + "cbDisableWelcomeMessage", null, P + "tbSMTPServer", "127.0.0.1", P + "tbSMTPPort", TestEnvironment.SmtpPort.ToString(), P + "btnSave", "Save");
            // The save may either redisplay the page or redirect, so both answers are accepted.
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK).Or.EqualTo(HttpStatusCode.Found), "settings saved");
            // Reading the page back checks that the box really took the new state, not only that
            // the post got an answer.
            Assert.That(Regex.IsMatch(admin.Page("AdminSettings.aspx"), "chkAllowUserRegistration\"[^>]*checked"), Is.EqualTo(on));
            registration = on;
        }
        static bool? registration;

        /// <summary>
        /// The CRM's address and key are set in the database as an existing installation has them (this demo build's
        /// settings screen shows them read-only); the site reads them when its application starts, so it is restarted,
        /// and a new title tells when the restarted one answers.
        /// </summary>
        static void ConnectCrm()
        {
            // Restarting the site is slow, so the CRM is connected once per run and left
            // connected.
            if (crmConnected) return;
            string title = "Help Desk " + suffix;
            // A new title goes in with the CRM settings. Only the restarted application shows it,
            // which tells the restarted site from the old one.
            TestEnvironment.Execute("UPDATE hdSettings SET CRMRootUrl=@p0, CRMSharedKey=@p1, Title=@p2 WHERE InstanceID=0", "http://127.0.0.1:" + crmPort + "/crm/", CrmSecret, title);
            // Touching web.config makes ASP.NET recycle the application, so the settings read at
            // start are read again.
            File.SetLastWriteTimeUtc(Path.Combine(TestEnvironment.SitePath, "web.config"), DateTime.UtcNow);
            // Polls up to 240 times, 500 ms apart, which is about two minutes.
            for (int i = 0; i < 240 && !new Visitor(null).Get("User/Login").Content.ReadAsStringAsync().Result.Contains(title); i++) Thread.Sleep(500);
            // A timeout falls through the loop, and this assertion turns it into a failure with a
            // message.
            Assert.That(new Visitor(null).Page("User/Login"), Does.Contain(title), "the site restarted");
            crmConnected = true;
        }
        static bool crmConnected;

        /// <summary>The CRM stand-in on a port of its own; mail to the SMTP receiver, registration off.</summary>
        [OneTimeSetUp]
        public void Prepare()
        {
            string dir = Path.Combine(TestEnvironment.Repo, "stubs/CrmService"), dll = Path.Combine(dir, "bin/Debug/net10.0/CrmService.dll");
            if (!File.Exists(dll)) Process.Start(new ProcessStartInfo("dotnet", "build " + dir + " -nologo -v q") { UseShellExecute = false }).WaitForExit();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            crmPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            crm = Process.Start(new ProcessStartInfo("dotnet", $"{dll} {crmPort} {CrmSecret}") { UseShellExecute = false, RedirectStandardOutput = true });
            crm.StandardOutput.ReadLine();
            // ConnectCrm overwrites the title, so the title is saved here for Restore to put back.
            originalTitle = (string)TestEnvironment.Execute("SELECT Title FROM hdSettings WHERE InstanceID=0");
            // Registration off is the baseline. Tests that need it on switch it themselves.
            Registration(false);
        }

        [OneTimeTearDown]
        public void Restore()
        {
            if (crm != null && !crm.HasExited) crm.Kill();
            if (registration == true) Registration(false);
            // Only the title is put back; the CRM address and key stay as ConnectCrm set them.
            TestEnvironment.Execute("UPDATE hdSettings SET Title=@p0 WHERE InstanceID=0", originalTitle);
        }

        /// <summary>
        /// A name gets the run suffix plus four more hex characters, e.g. "reg" + "a1b2c3" +
        /// "d4e5", so repeated calls in one run still differ.
        /// </summary>
        static string Unique(string name) => name + suffix + Guid.NewGuid().ToString("N").Substring(0, 4);
        /// <summary>
        /// 0 stands for no such user, and tests use it to assert that an account was or wasn't
        /// created.
        /// </summary>
        static int UserId(string name) => Convert.ToInt32(TestEnvironment.Execute("SELECT COUNT(*) FROM hdUsers WHERE UserName=@p0", name)) == 0
            ? 0 : Convert.ToInt32(TestEnvironment.Execute("SELECT UserID FROM hdUsers WHERE UserName=@p0", name));
        /// <summary>
        /// Users made here always have the password "pw-" + name and the mail name@localhost, which
        /// tests use to sign in and to find mail.
        /// </summary>
        static int NewUser(string name, int? companyId = null) =>
            UserUtils.AddNewUser(name, "pw-" + name, name + "@localhost", "First " + name, "Last", "", "", "", 0, false, companyId);
        static int NewCompany(string name, int? crmId = null) =>
            Convert.ToInt32(TestEnvironment.Execute("INSERT INTO hdCompanies (Name, InstanceID, CRMID) VALUES (@p0, 0, @p1) SELECT @@IDENTITY", name, crmId));
        static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        // ---- self-registration ----

        [Test, Order(1)]
        public void RegistrationOffRefusesBothForms()
        {
            // Order(1) runs this first, but it still sets registration off itself rather than
            // relying on the baseline.
            Registration(false);
            var visitor = new Visitor(null);
            string name = Unique("off");
            Assert.That(Text(visitor.Get("Register.aspx")), Is.Empty);
            Assert.That(Text(visitor.Get("User/Register")), Is.Empty);
            // Even a full post with an invented captcha gets an empty answer and must not create
            // the user.
            Assert.That(Text(visitor.Post("User/Register", "Username", name, "Email", name + "@localhost", "Password", "secret1", "PasswordConfirm", "secret1", "Captcha", "ABCDEF")), Is.Empty);
            Assert.That(UserId(name), Is.EqualTo(0));
        }

        [Test]
        public void RegisterSignsTheNewUserInAndMailsTheWelcome()
        {
            Registration(true);
            var visitor = new Visitor(null);
            string name = Unique("reg"), company = Unique("RegCo ");
            // The form is opened first, as a browser would, before the post that carries the
            // captcha.
            visitor.Page("User/Register");
            var response = visitor.Post("User/Register", "Username", name, "Email", name + "@localhost", "Password", "secret1", "PasswordConfirm", "secret1",
                "Captcha", visitor.Captcha(), "FirstName", "Regina", "llLang", "", "fromCompanyId_companyname", company);
            // Without the redirect, the failure message shows the page's validation summary.
            Assert.That(response.Headers.Location?.OriginalString, Is.EqualTo("/Tickets/New"), Regex.Match(Text(response), "validation-summary-errors\">(.*?)</div>", RegexOptions.Singleline).Value);
            Assert.That(visitor.Page("User/Profile"), Does.Contain("value=\"" + name + "\""), "signed in as the new user");
            Assert.That(TestEnvironment.Execute("SELECT hdCompanies.Name FROM hdUsers JOIN hdCompanies ON hdCompanies.CompanyID=hdUsers.CompanyID WHERE UserName=@p0", name), Is.EqualTo(company));
            Assert.That(TestEnvironment.WaitForMail("X-RcptTo: " + name + "@localhost", "Username: " + name, "Password: secret1"), Is.Not.Null, "welcome mail");
        }

        [Test]
        public void RegisterAspxSignsTheNewUserInAndMailsTheWelcome()
        {
            Registration(true);
            var visitor = new Visitor(null);
            string name = Unique("wreg");
            string page = visitor.Page("Register.aspx");
            var response = visitor.PostBack("Register.aspx", page, P + "txUsername", name, P + "txEmail", name + "@localhost", P + "txPsw", "secret2",
                P + "txConfirmPsw", "secret2", P + "txImgCode", visitor.Captcha(), P + "btnRegister", "Register");
            Assert.That(response.Headers.Location?.OriginalString, Is.EqualTo("/NewIssue.aspx"), Regex.Match(Text(response), "color:Red;\">[^<]*").Value);
            Assert.That(visitor.Page("User/Profile"), Does.Contain("value=\"" + name + "\""), "signed in as the new user");
            Assert.That(TestEnvironment.WaitForMail("X-RcptTo: " + name + "@localhost", "Username: " + name, "Password: secret2"), Is.Not.Null, "welcome mail");
        }

        [Test]
        public void TakenUserNameIsRefused()
        {
            Registration(true);
            var visitor = new Visitor(null);
            visitor.Page("User/Register");
            // "admin" always exists, so it serves as the taken name in both generations.
            string page = Text(visitor.Post("User/Register", "Username", "admin", "Email", Unique("taken") + "@localhost", "Password", "secret1", "PasswordConfirm", "secret1", "Captcha", visitor.Captcha()));
            // The page HTML-encodes the quotes around the name.
            Assert.That(page, Does.Contain("Username &#39;admin&#39; already taken"));

            page = visitor.Page("Register.aspx");
            page = Text(visitor.PostBack("Register.aspx", page, P + "txUsername", "admin", P + "txEmail", Unique("taken") + "@localhost", P + "txPsw", "secret1",
                P + "txConfirmPsw", "secret1", P + "txImgCode", visitor.Captcha(), P + "btnRegister", "Register"));
            Assert.That(page, Does.Contain("This username is already taken."));
            // The refused attempts must leave exactly one "admin".
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdUsers WHERE UserName='admin'"), Is.EqualTo(1));
        }

        [Test]
        public void UnequalPasswordsAreRefused()
        {
            Registration(true);
            var visitor = new Visitor(null);
            string name = Unique("psw");
            visitor.Page("User/Register");
            string page = Text(visitor.Post("User/Register", "Username", name, "Email", name + "@localhost", "Password", "secret1", "PasswordConfirm", "secret9", "Captcha", visitor.Captcha()));
            Assert.That(page, Does.Contain("The password and confirmation password do not match."));

            page = visitor.Page("Register.aspx");
            page = Text(visitor.PostBack("Register.aspx", page, P + "txUsername", name, P + "txEmail", name + "@localhost", P + "txPsw", "secret1",
                P + "txConfirmPsw", "secret9", P + "txImgCode", visitor.Captcha(), P + "btnRegister", "Register"));
            Assert.That(page, Does.Contain("The passwords do not match."));
            Assert.That(UserId(name), Is.EqualTo(0));
        }

        // ---- lost password ----

        static string NewPasswordMailedTo(string name)
        {
            string mail = TestEnvironment.WaitForMail("X-RcptTo: " + name + "@localhost", "New password: ");
            Assert.That(mail, Is.Not.Null, "password mail");
            // The new password runs up to the first whitespace in the mail.
            return Regex.Match(mail, @"New password: (\S+)").Groups[1].Value;
        }

        [Test]
        public void LostPasswordMailsANewPasswordThatSignsIn()
        {
            string name = Unique("lost");
            NewUser(name);
            Assert.That(Text(new Visitor(null).Post("User/LostPassword", "Email", name + "@localhost")), Does.Contain("Success. An email has been sent."));
            Assert.That(new Visitor(name, NewPasswordMailedTo(name)).Page("User/Profile"), Does.Contain("value=\"" + name + "\""));
        }

        [Test]
        public void LostPasswordAspxMailsANewPasswordThatSignsIn()
        {
            string name = Unique("wlost");
            NewUser(name);
            var visitor = new Visitor(null);
            string page = Text(visitor.PostBack("LostPassword.aspx", visitor.Page("LostPassword.aspx"), P + "tbEmail", name + "@localhost", P + "btnSend", "Send"));
            Assert.That(page, Does.Contain("A new password has been sent to your email."));
            Assert.That(new Visitor(name, NewPasswordMailedTo(name)).Page("User/Profile"), Does.Contain("value=\"" + name + "\""));
        }

        [Test]
        public void UnknownEmailIsRefused()
        {
            var visitor = new Visitor(null);
            Assert.That(Text(visitor.Post("User/LostPassword", "Email", "nobody" + suffix + "@localhost")), Does.Contain("Email not found"));
            string page = Text(visitor.PostBack("LostPassword.aspx", visitor.Page("LostPassword.aspx"), P + "tbEmail", "nobody" + suffix + "@localhost", P + "btnSend", "Send"));
            Assert.That(page, Does.Contain("No user with this email was found.").And.Not.Contain("A new password has been sent"));
        }

        // ---- own profile ----

        [Test]
        public void OwnProfileSavesAndANewUserNameStaysSignedIn()
        {
            string name = Unique("prof"), renamed = Unique("renamed");
            int id = NewUser(name);
            var user = new Visitor(name, "pw-" + name);
            var response = user.Post("User/Profile", "Username", renamed, "Email", name + "@localhost", "FirstName", "Pat", "LastName", "Doe", "Phone", "555-0101",
                "Location", "Room 7", "fromCompanyId_companyname", Unique("ProfCo "), "llLang", "fr-FR", "SendEmail", "false");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK));
            string page = user.Page("User/Profile");
            // The renamed user is still signed in: the profile opens under the new name with the
            // saved phone and language.
            Assert.That(page, Does.Contain("value=\"" + renamed + "\"").And.Contain("value=\"555-0101\"").And.Contain("<option value=\"fr-FR\" selected"));
            Assert.That(TestEnvironment.Execute("SELECT FirstName + '|' + Phone + '|' + Location + '|' + Lang FROM hdUsers WHERE UserID=@p0", id), Is.EqualTo("Pat|555-0101|Room 7|fr-FR"));
            Assert.That(page, Does.Not.Contain("name=\"role\""), "no admin fields on the own profile");
        }

        // ---- user admin ----

        [Test]
        public void AdminImportsExportsAndBulkDeletesUsers()
        {
            var admin = new Visitor("admin", "admin");
            string first = Unique("csva"), second = Unique("csvb"), company = Unique("CsvCo ");
            // Import columns are username, first name, last name, email, password and company, one
            // user per CRLF-ended line.
            var response = admin.Upload("Admin/UsersUploadCsv", "file", "users.csv",
                $"{first},Ann,Able,{first}@localhost,pw-{first},{company}\r\n{second},Ben,Baker,{second}@localhost,pw-{second},{company}\r\n");
            Assert.That(response.Headers.Location?.OriginalString, Is.EqualTo("/Admin/Users"));
            // Signing in proves the imported password works.
            new Visitor(first, "pw-" + first);
            TestEnvironment.Execute("UPDATE hdUsers SET Phone='555-0199', Location='Desk 9' WHERE UserName=@p0", first);
            // A quote, a comma and a line break in one field exercise the export's CSV quoting.
            TestEnvironment.Execute("UPDATE hdUsers SET Location=@p1 WHERE UserName=@p0", second, "Desk \"9\",\r\nwest");

            string csv = Text(admin.Get("Admin/UsersCsv"));
            // Export columns are username, email, first, last, company, phone and location. A
            // field with a quote, comma or line break is wrapped in quotes, with inner quotes
            // doubled.
            Assert.That(csv, Does.Contain($"{first},{first}@localhost,Ann,Able,{company},555-0199,Desk 9\r\n").And.Contain($"{second},{second}@localhost,Ben,Baker,{company},,\"Desk \"\"9\"\",\r\nwest\"\r\n"));
            // Delete checkboxes are named cbDel followed by the UserID, which the bulk delete
            // below relies on.
            Assert.That(admin.Page("Admin/Users?listMode=1&sort=Email"), Does.Contain("name=\"cbDel" + UserId("admin") + "\""));

            // Only the first user's box is posted, so the second user must survive.
            Assert.That(admin.Post("Admin/BulkDeleteUsers", "cbDel" + UserId(first), "1").Headers.Location?.OriginalString, Is.EqualTo("/Admin/Users"));
            Assert.That(UserId(first), Is.EqualTo(0));
            Assert.That(UserId(second), Is.Not.EqualTo(0));
        }

        [Test]
        public void UserSearchFindsUsersByCompany()
        {
            string company = Unique("FindCo ");
            string name = Unique("found");
            NewUser(name, NewCompany(company));
            var admin = new Visitor("admin", "admin");
            string page = Text(admin.PostBack("UserSearch.aspx", admin.Page("UserSearch.aspx"), P + "tbSearch", company, P + "btnSearch", "Search"));
            Assert.That(page, Does.Contain("<a href='ViewUser.aspx?UserID=" + UserId(name) + "'>" + name + "</a>"));
        }

        // ---- create a user ----

        [Test]
        public void AdminCreatesUsersInBothGenerations()
        {
            var admin = new Visitor("admin", "admin");
            string wf = Unique("wnew"), mvc = Unique("mnew");
            var response = admin.PostBack("AdminCreateUser.aspx", admin.Page("AdminCreateUser.aspx"), P + "tbUsername", wf, P + "tbEmail", wf + "@localhost",
                P + "tbFirstName", "Web", P + "tbLastName", "Forms", P + "tbPassword", "pw-" + wf, P + "btnCreate", "Create");
            Assert.That(response.Headers.Location?.OriginalString, Is.EqualTo("/AdminEditUser.aspx?UserID=" + UserId(wf)));

            response = admin.Post("User/New", "Username", mvc, "Email", mvc + "@localhost", "Password", "pw-" + mvc, "FirstName", "Em", "LastName", "Vee",
                "fromCompanyId_companyname", Unique("NewCo "), "SendWelcomeEmail", "true", "SendWelcomeEmail", "false");
            Assert.That(response.Headers.Location?.OriginalString, Is.EqualTo("/User/Edit/" + UserId(mvc)));
            Assert.That(TestEnvironment.WaitForMail("X-RcptTo: " + mvc + "@localhost", "Username: " + mvc), Is.Not.Null, "welcome mail");
            // Both new accounts must sign in with the passwords they were created with.
            new Visitor(wf, "pw-" + wf);
            new Visitor(mvc, "pw-" + mvc);

            // made for a new ticket: the ticket form opens on the new user's behalf
            string owner = Unique("mown");
            response = admin.Post("User/New?newIssue=1", "Username", owner, "Email", owner + "@localhost", "Password", "pw-" + owner, "FirstName", "Tic", "LastName", "Ket");
            Assert.That(response.Headers.Location?.OriginalString, Is.EqualTo("/Tickets/New?ownerId=" + UserId(owner)));
            string form = admin.Page(response.Headers.Location.OriginalString);
            Assert.That(form, Does.Contain("name=\"OnBehalf\" value=\"true\" checked").And.Contain("Tic Ket"));
            admin.PostBack("Tickets/New", form, "OnBehalf", "true", "CategoryID", "1", "Subject", "For " + owner, "Body", "x");
            Assert.That(TestEnvironment.Execute("SELECT UserID FROM hdIssues WHERE Subject=@p0", "For " + owner), Is.EqualTo(UserId(owner)));
        }

        // ---- edit a user ----

        [Test]
        public void AdminEditsAUserRolePermissionsAndPassword()
        {
            string name = Unique("edit");
            int id = NewUser(name);
            var admin = new Visitor("admin", "admin");
            Assert.That(admin.Post("User/Edit/" + id, "Username", name, "Email", name + "@localhost", "FirstName", "Ed", "LastName", "It", "Phone", "1", "Location", "",
                "fromCompanyId_companyname", "", "llLang", "", "SendEmail", "true", "Notes", "VIP", "role", "tech", "IsManager", "false").StatusCode, Is.EqualTo(HttpStatusCode.OK));
            // The tech role makes the user a technician of every category, so category 1 has a
            // permission to remove.
            Assert.That(UserUtils.IsTech(id), Is.True, "a technician of every category");
            Assert.That(admin.Get("User/DelCategoryPermission/" + id + "?categoryId=1").StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdCategoryPermissions WHERE UserID=@p0 AND CategoryID=1", id), Is.EqualTo(0));

            // another plain user can't set the password nor sync the user from the directory
            string other = Unique("other");
            NewUser(other);
            var plain = new Visitor(other, "pw-" + other);
            // The plain user's attempt is sent without checking its answer. Signing in with the
            // old password next shows the attempt changed nothing.
            plain.Post("User/ChangePassword/" + id, "password", "taken1", "passwordConfirm", "taken1");
            new Visitor(name, "pw-" + name);
            Assert.That(plain.Get("User/AdSync/" + id).StatusCode, Is.Not.EqualTo(HttpStatusCode.OK));

            Assert.That(admin.Post("User/ChangePassword/" + id, "password", "changed1", "passwordConfirm", "changed1").StatusCode, Is.EqualTo(HttpStatusCode.OK));
            // Signing in with the new password shows the admin's change took.
            new Visitor(name, "changed1");
            Assert.That(admin.Post("User/Disable/" + id).StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(TestEnvironment.Execute("SELECT Disabled FROM hdUsers WHERE UserID=@p0", id), Is.EqualTo(true));
        }

        [Test]
        public void AdminEditUserAspxSavesAndGrantsWithTheTrialButtonsOff()
        {
            string name = Unique("wedit");
            int id = NewUser(name);
            var admin = new Visitor("admin", "admin");
            string page = admin.Page("AdminEditUser.aspx?UserID=" + id);
            // The delete and change-password buttons must render disabled in the trial build.
            Assert.That(Regex.Match(page, "<input[^>]*name=\"ctl00\\$ContentPlaceHolder1\\$btnDelete\"[^>]*>").Value, Does.Contain("disabled"));
            // The script path is taken from the page as rendered and fetched, so a wrong relative
            // path fails here.
            string script = Regex.Match(page, "<script src=\"([^\"]*jquery\\.autocomplete\\.js)\"").Groups[1].Value;
            Assert.That(script, Does.EndWith("js/jquery.autocomplete.js"));
            Assert.That(admin.Get(script).StatusCode, Is.EqualTo(HttpStatusCode.OK), "the company box's script loads: " + script);
            Assert.That(Regex.Match(page, "<input[^>]*name=\"ctl00\\$ContentPlaceHolder1\\$btnChangePassword\"[^>]*>").Value, Does.Contain("disabled"));
            var response = admin.PostBack("AdminEditUser.aspx?UserID=" + id, page, P + "txPhone", "777", P + "tbNotes", "from the page", P + "llLang$ddlLang", "de-DE", P + "btnSave", "Save");
            Assert.That(response.Headers.Location?.OriginalString, Is.EqualTo("/Admin/Users"));
            Assert.That(TestEnvironment.Execute("SELECT Phone + '|' + Notes + '|' + Lang FROM hdUsers WHERE UserID=@p0", id), Is.EqualTo("777|from the page|de-DE"));

            page = admin.Page("AdminEditUser.aspx?UserID=" + id);
            // btnAddAll is raised through __EVENTTARGET, as the WebForms postback script does,
            // rather than as a posted button.
            admin.PostBack("AdminEditUser.aspx?UserID=" + id, page, "__EVENTTARGET", P + "btnAddAll", "__EVENTARGUMENT", "");
            Assert.That(UserUtils.IsTech(id), Is.True);
        }

        // ---- user profiles ----

        [Test]
        public void ProfileShowsContactsToTechsOnly()
        {
            string name = Unique("view");
            int id = NewUser(name);
            // An anonymous visitor sees the name but a masked mail address.
            Assert.That(new Visitor(null).Page("User/View/" + id), Does.Contain(name).And.Contain("******").And.Not.Contain(name + "@localhost"));
            var admin = new Visitor("admin", "admin");
            Assert.That(admin.Page("User/View/" + id), Does.Contain("mailto:" + name + "@localhost"));
            Assert.That(admin.Page("ViewUser.aspx?UserID=" + id), Does.Contain("mailto:" + name + "@localhost"));
            // The answer body is exactly this text, with no page around it.
            Assert.That(new Visitor(null).Page("User/View/999999"), Is.EqualTo("User not found"));

            Assert.That(Text(admin.Post("User/UserInfoJson", "userId", id.ToString())), Does.Contain("\"Username\":\"" + name + "\""));
            string other = Unique("viewer");
            NewUser(other);
            // A plain user asking for another user's info must not get the mail address.
            Assert.That(Text(new Visitor(other, "pw-" + other).Post("User/UserInfoJson", "userId", id.ToString())), Does.Not.Contain(name + "@localhost"));
            Assert.That(admin.Post("User/SaveNotesFromPopup", "userId", id.ToString(), "notes", "likes tea").StatusCode, Is.EqualTo(HttpStatusCode.OK));
            Assert.That(TestEnvironment.Execute("SELECT Notes FROM hdUsers WHERE UserID=@p0", id), Is.EqualTo("likes tea"));
            // With no avatar stored, the request redirects to Gravatar.
            Assert.That(admin.Get("User/DBAvatar/" + id + "?email=" + name + "@localhost").Headers.Location?.Host, Is.EqualTo("www.gravatar.com"), "no avatar in the database");
        }

        // ---- companies, CRM id lookup ----

        [Test]
        public void CompaniesShowTheirUsersAndTheirCrmCompanies()
        {
            ConnectCrm();
            string linked = Unique("Linked "), gone = Unique("Gone ");
            int linkedId = NewCompany(linked, 102), goneId = NewCompany(gone, 999);
            string member = Unique("member"), outsider = Unique("outsider");
            NewUser(member, linkedId);
            NewUser(outsider, goneId);
            var admin = new Visitor("admin", "admin");
            Assert.That(admin.Page("User/Company/" + linkedId), Does.Contain(">" + member + "</a>"));
            // An outsider's company page is denied and lists no members.
            Assert.That(new Visitor(outsider, "pw-" + outsider).Page("User/Company/" + linkedId), Does.Contain("Access denied").And.Not.Contain(member));

            string page = admin.Page("AdminCompanies.aspx");
            Assert.That(page, Does.Contain("CompanyView.aspx?CompanyID=102\" target=\"_blank\">Beta Corp</a>"), "the CRM's name of company 102");
            Assert.That(page, Does.Contain("CompanyView.aspx?CompanyID=999\" target=\"_blank\">???</a>"), "a CRM id the CRM doesn't know");
        }

        [Test]
        public void WebServiceMapsACrmIdToTheCompany()
        {
            int id = NewCompany(Unique("Mapped "), 4242);
            var visitor = new Visitor(null);
            Func<string, string, string> ask = (secret, crmId) => Text(visitor.Post("WebService.asmx/GetHdIdFromCrmId", "sharedSecret", secret, "crmId", crmId));
            // The asmx answer is XML, with the company id inside an int element.
            Assert.That(ask(TestEnvironment.SharedSecret, "4242"), Does.Contain(">" + id + "</int>"));
            // An unknown CRM id maps to -1.
            Assert.That(ask(TestEnvironment.SharedSecret, "4243"), Does.Contain(">-1</int>"));
            // A wrong secret gets a nil result rather than an id.
            Assert.That(ask("wrong", "4242"), Does.Contain("xsi:nil=\"true\""));
            new Visitor("admin", "admin"); // a good sign-in clears the failed attempt
        }
    }
}
