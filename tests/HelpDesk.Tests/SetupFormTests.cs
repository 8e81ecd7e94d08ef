/*
 * Drives the product's setup wizard and checks what it leaves behind in the database and in
 * web.config. The first test checks the site that TestEnvironment set up once for the whole run,
 * with Forms sign-in and a new database. Each other test copies the site, and some start a SQL
 * Server process of their own, so that the shared site stays as it was. They run the form through
 * SetupFormDriver.Run and compare the MessageBox texts it saw.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    // The setup form, driven through its own controls (TestEnvironment ran it with Forms and Option 1 for the run).
    public class SetupFormTests
    {
        /// <summary>
        /// Reads the raw text, so the checks below can match exact markup, including the
        /// commented-out authentication elements.
        /// </summary>
        static string WebConfig(string site) => File.ReadAllText(Path.Combine(site, "web.config"));

        [Test]
        public void NewDatabaseWithFormsAuthentication()
        {
            string script = File.ReadAllText(Path.Combine(TestEnvironment.SitePath, "sql/CreateTables.sql"));
            // Each table named after CREATE TABLE in the shipped script must exist exactly once;
            // the name is the assertion message, so a failure names the missing table.
            foreach (Match m in Regex.Matches(script, @"CREATE TABLE (\w+)"))
                Assert.That(TestEnvironment.Scalar($"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{m.Groups[1].Value}'"), Is.EqualTo(1), m.Groups[1].Value);
            Assert.That(TestEnvironment.Scalar("SELECT COUNT(*) FROM hdStatus WHERE StatusID IN (1, 2, 3) AND InstanceID = 0"), Is.EqualTo(3));
            Assert.That(TestEnvironment.Scalar("SELECT IsAdministrator FROM hdUsers WHERE UserName = 'admin' AND InstanceID = 0"), Is.EqualTo(true));
            Assert.That(TestEnvironment.Scalar("SELECT COUNT(*) FROM hdSettings WHERE InstanceID = 0"), Is.EqualTo(1));
            // The connection string in web.config must begin with the server name that was typed
            // into the form's prompt.
            Assert.That(TestEnvironment.ConnectionString, Does.StartWith("data source=" + TestEnvironment.SqlServerName + ";").And.Not.Contains("HDPassword1"));
            // Forms sign-in is active and the Windows element is left commented out; the Windows
            // test checks the reverse.
            Assert.That(WebConfig(TestEnvironment.SitePath), Does.Contain("<authentication mode=\"Forms\">").And.Contains("<!--<authentication mode=\"Windows\"/>"));
        }

        [Test]
        public void WindowsAuthenticationWithAdmin()
        {
            // A copy and a server of its own, because switching this web.config to Windows sign-in
            // would break the HTTP tests on the shared site.
            string site = TestEnvironment.CopySite("site-win"), server = TestEnvironment.StartSqlServer("data-win");
            var seen = SetupFormDriver.Run(site, server, "rbWin", @"tbAdminUsername=TESTDOM\jane", "btnNext", "btnNext");
            // Exactly one entry, so any other MessageBox, a server prompt or an exception fails
            // the test.
            Assert.That(seen, Is.EqualTo(new[] { "Success: Database created successfully." }));
            Assert.That(WebConfig(site), Does.Contain("<!--<authentication mode=\"Forms\">")
                .And.Contains("<authentication mode=\"Windows\"/><identity impersonate=\"true\"/>").And.Not.Contains("<!--<authentication mode=\"Windows\""));
            // Uses this copy's connection string, because the default would query the shared
            // database.
            Assert.That(TestEnvironment.Scalar(@"SELECT IsAdministrator FROM hdUsers WHERE UserName = 'TESTDOM\jane' AND InstanceID = 0", TestEnvironment.ReadConnectionString(site)), Is.EqualTo(true));
        }

        [Test]
        public void UpgradeRunsItsScript()
        {
            string site = TestEnvironment.CopySite("site-upgrade"), server = TestEnvironment.StartSqlServer("data-upgrade");
            // The first run creates the database with the form's default choices.
            SetupFormDriver.Run(site, server, "btnNext", "btnNext");
            string cs = TestEnvironment.ReadConnectionString(site);
            TestEnvironment.Scalar("DROP TABLE AutomationRules", cs);   // as in a database of an older version

            // The second run on the same site and server picks the upgrade; rbSkipAuth leaves the
            // sign-in settings alone.
            var seen = SetupFormDriver.Run(site, server, "rbSkipAuth", "btnNext", "rbUpgrade", "btnNext");
            Assert.That(seen, Is.EqualTo(new[] { "Success: Database upgraded successfully." }));
            Assert.That(TestEnvironment.Scalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'AutomationRules'", cs), Is.EqualTo(1));
        }

        [Test]
        public void ManualChangesNothing()
        {
            string site = TestEnvironment.CopySite("site-manual"), before = WebConfig(site);
            // A null server makes the driver cancel any server prompt and record "server prompt",
            // so Single() also shows that the manual path never asked.
            var seen = SetupFormDriver.Run(site, null, "rbSkipAuth", "btnNext", "rbManual", "btnNext");
            Assert.That(seen.Single(), Does.StartWith("Success: Please remember to edit the \"Web.config\" file"));
            Assert.That(WebConfig(site), Is.EqualTo(before));

            seen = SetupFormDriver.Run(site, null, "rbWin", @"tbAdminUsername=TESTDOM\jane", "btnNext", "rbManual", "btnNext");
            Assert.That(seen.Single(), Does.StartWith("Success: Please remember to edit the \"Web.config\" file"), "Windows sign-in with a manual database");
        }

        [Test]
        public void WrongServerNameShowsError()
        {
            // a port where no SQL Server answers: the connection is dropped at once (a closed port makes SqlClient retry for 15 s)
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread, so it can't keep the test process alive; Stop makes
            // AcceptSocket throw, which ends the loop.
            new Thread(() => { try { while (true) listener.AcceptSocket().Close(); } catch (SocketException) { } }) { IsBackground = true }.Start();
            // "host,port" is the form SqlClient takes for a server on a given port.
            string site = TestEnvironment.CopySite("site-wrong"), before = WebConfig(site), server = "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;
            var seen = SetupFormDriver.Run(site, server, "btnNext", "btnNext");
            listener.Stop();
            // The doubled "Error: " is the MessageBox caption followed by its text.
            Assert.That(seen.Single(), Does.StartWith($"Error: Error: cannot connect to an SQL-Server at \"{server}\""));
            Assert.That(WebConfig(site), Is.EqualTo(before));
        }
    }
}
