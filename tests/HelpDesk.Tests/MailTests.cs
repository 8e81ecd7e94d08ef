// Mail out over SMTP and mail in over POP3 and IMAP, through the program's own code run in this process (the ticket and
// comment code that sends the notifications, the mail checker's timer callback) against TestEnvironment's SMTP receiver
// and dovecot.
using System;
using System.IO;
using System.Linq;
using HelpDesk.BusinessLayer;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    public class MailTests
    {
        /// <summary>Instance 0 sends its notifications to the SMTP receiver, for new tickets to technicians and administrators.</summary>
        internal static Settings.InstanceSettings MailToReceiver()
        {
            // Changes instance 0's settings object, stores it with UpdateSettings and hands the
            // same object back for callers to change further.
            var settings = Settings.GetParticularInstanceSettingsObject(0);
            settings.SMTPServer = "127.0.0.1";
            settings.SMTPPort = TestEnvironment.SmtpPort;
            settings.EmailNotificationsEnabled = true;
            settings.SendTechniciansEmailOnNewIssue = true;
            settings.SendAdminEmailOnNewIssue = true;
            settings.UpdateSettings();
            return settings;
        }

        /// <summary>A user NAME with the address NAME@localhost; a technician may work on category 1.</summary>
        internal static int NewUser(string name, bool tech = false, string phone = "")
        {
            // The password is "pw-" followed by the name, the form the other fixtures' clients
            // sign in with.
            int id = UserUtils.AddNewUser(name, "pw-" + name, name + "@localhost", name, "", phone, "", "", 0, false);
            // Category 1 is the one most tickets in these tests are filed in, so the technician
            // receives their notices.
            if (tech) UserUtils.AddCategoryPermission(id, 1);
            return id;
        }

        /// <summary>
        /// The directory of the named mailbox under the test root; tests look there for *.test
        /// files to see whether messages were left undeleted.
        /// </summary>
        static string Mailbox(string name) => Path.Combine(TestEnvironment.Root, "mail", name);

        [OneTimeSetUp]
        public void TurnMailOn()
        {
            var settings = MailToReceiver();
            settings.MailCheckerEnabled = true;
            settings.MailCheckerInterval = 30; // every run of the timer's callback checks the mailboxes
            settings.UpdateSettings();
            // the two mailboxes, as the admin screen of incoming mail servers adds them
            foreach (var server in new[] { new MailServerSettings(null, "127.0.0.1", TestEnvironment.Pop3Port, "pop@localhost", TestEnvironment.MailboxPassword, false, 0, null, false),
                                           new MailServerSettings(null, "127.0.0.1", TestEnvironment.ImapPort, "imap@localhost", TestEnvironment.MailboxPassword, false, 0, null, true) })
            {
                // Each mailbox is stored in the database through a new command, disposed after
                // SaveToDB, and also added to the settings object's MailServers list.
                using (var cmd = NorviNix.DBUtils.GetNewCommandObject()) server.SaveToDB(cmd);
                settings.MailServers.Add(server);
            }
        }

        [OneTimeTearDown]
        public void TurnMailCheckerOff()
        {
            var settings = Settings.GetParticularInstanceSettingsObject(0);
            settings.MailCheckerEnabled = false; // a site started later doesn't read the test mailboxes as well
            settings.UpdateSettings();
        }

        [Test]
        public void NewTicketMailsTechniciansAndAdminsAndConfirmsToTheSubmitter()
        {
            NewUser("nt-tech", tech: true);
            int submitter = NewUser("nt-user");

            int id = TicketUtils.AddNewTicket(submitter, 1, "Printer is on fire", "It smokes", TicketPriority.Normal, 0);

            // Waiting on the subject with the ticket number and the technician's address picks the
            // technician's notice out of the other mail.
            string techMail = TestEnvironment.WaitForMail("#Ticket#" + id + ": Printer is on fire", "nt-tech@localhost");
            // The same message carries the admin's address as well, so one mail reaches both.
            Assert.That(techMail, Does.Contain(" admin@localhost").And.Contain("TICKET BODY: It smokes"));
            string confirmation = TestEnvironment.WaitForMail("#Ticket#" + id + ":", "X-RcptTo: nt-user@localhost");
            Assert.That(confirmation, Does.Contain("Your ticket has been received"));

            // the rules of the other ticket mails: from the category's own address, none to a user who turned e-mail off
            int category = Convert.ToInt32(TestEnvironment.Execute("INSERT INTO hdCategories (Name, InstanceID, ForTechsOnly, OrderByNumber, FromAddress) VALUES ('Fires', 0, 0, 6, 'fires@localhost') SELECT @@IDENTITY"));
            id = TicketUtils.AddNewTicket(submitter, category, "Desk is on fire", "Smoke", TicketPriority.Normal, 0);
            Assert.That(TestEnvironment.WaitForMail("#Ticket#" + id + ":", "X-RcptTo: nt-user@localhost"), Does.Contain("X-MailFrom: fires@localhost"));
            // With SendEmail=0 on the submitter, the technician's mail is awaited first so the
            // ticket's notices have gone out before the check for absence.
            TestEnvironment.Execute("UPDATE hdUsers SET SendEmail=0 WHERE UserID=@p0", submitter);
            id = TicketUtils.AddNewTicket(submitter, 1, "Chair is on fire", "Smoke", TicketPriority.Normal, 0);
            Assert.That(TestEnvironment.WaitForMail("#Ticket#" + id + ": Chair is on fire", "nt-tech@localhost"), Is.Not.Null);
            // A mail that should not arrive can't be awaited, so the test pauses one second and
            // then scans all received mail for one to the submitter.
            System.Threading.Thread.Sleep(1000);
            Assert.That(TestEnvironment.ReceivedMail().Where(m => m.Contains("#Ticket#" + id + ":") && m.Contains("X-RcptTo: nt-user@localhost")), Is.Empty);
        }

        [Test]
        public void TechOnlyCommentNeverMailsTheSubmitter()
        {
            int tech = NewUser("tc-tech", tech: true);
            int submitter = NewUser("tc-user");
            int id = TicketUtils.AddNewTicket(submitter, 1, "Slow network", "Pages load slowly", TicketPriority.Normal, 0);
            // With the admin subscribed, the techs-only comment has a recipient whose mail proves
            // it was sent at all.
            TicketSubscribers.AddSubscriber(id, 1); // the admin follows the ticket

            TicketComments.AddCommentToTicket(id, tech, "Internal: the switch is old", forTechsOnly: true);
            TicketComments.AddCommentToTicket(id, tech, "We are replacing a switch");

            Assert.That(TestEnvironment.WaitForMail("Internal: the switch is old", " admin@localhost"), Is.Not.Null);
            Assert.That(TestEnvironment.WaitForMail("We are replacing a switch", "X-RcptTo: tc-user@localhost"), Is.Not.Null);
            System.Threading.Thread.Sleep(1000);
            // The scan matches the submitter's address anywhere in a message carrying the internal
            // text, not just in its recipient header.
            Assert.That(TestEnvironment.ReceivedMail().Where(m => m.Contains("Internal: the switch is old") && m.Contains("tc-user@localhost")), Is.Empty);
        }

        [Test]
        public void AssigningMailsTheTechnician()
        {
            int tech = NewUser("as-tech", tech: true);
            int id = TicketUtils.AddNewTicket(NewUser("as-user"), 1, "Desk lamp broken", "", TicketPriority.Normal, 0);

            TicketUtils.AssignTicketToUser(id, tech, 1);

            Assert.That(TestEnvironment.WaitForMail("#Ticket#" + id + ":", "X-RcptTo: as-tech@localhost"), Is.Not.Null);
        }

        [Test]
        public void NewUserGetsTheWelcomeMailAndALostPasswordANewOne()
        {
            // With the last argument true, a welcome mail arrives carrying the username and the
            // password as given.
            int user = UserUtils.AddNewUser("wm-user", "first-password", "wm-user@localhost", "", "", "", "", "", 0, true);
            Assert.That(TestEnvironment.WaitForMail("X-RcptTo: wm-user@localhost", "Username: wm-user", "Password: first-password"), Is.Not.Null);

            // ResetPsw takes a login URL and returns true for the registered address.
            Assert.That(new HelpDesk.Models.LostPasswordModel { Email = "wm-user@localhost" }.ResetPsw("http://127.0.0.1/User/Login"), Is.True);

            string mail = TestEnvironment.WaitForMail("X-RcptTo: wm-user@localhost", "Username: wm-user", "New password: ");
            // The new password is the run of non-space characters after "New password: ".
            string password = System.Text.RegularExpressions.Regex.Match(mail, "New password: (\\S+)").Groups[1].Value;
            // hdUsers holds the MD5 hash, so the mailed password matches once it is hashed the
            // same way.
            Assert.That(TestEnvironment.Execute("SELECT Password FROM hdUsers WHERE UserID=@p0", user), Is.EqualTo(CryptoUtils.MD5Hash(password)), "the mailed password signs in");
        }

        [Test]
        public void NewTicketTextsTheTechnicians()
        {
            string outbox = Path.Combine(TestEnvironment.Root, "sms-outbox.txt");
            // SMS_OUTBOX points SMS output at a file under the test root; the assertion expects a
            // tab before the phone number and another before "#id: subject".
            Environment.SetEnvironmentVariable("SMS_OUTBOX", outbox);
            var settings = MailToReceiver();
            settings.SendTechSMSOnNewIssue = true;
            settings.UpdateSettings();
            try
            {
                NewUser("sms-tech", tech: true, phone: "+1 555 0100 321");
                int id = TicketUtils.AddNewTicket(NewUser("sms-user"), 1, "Server down", "", TicketPriority.High, 0);

                Assert.That(File.ReadAllLines(outbox), Has.Some.Contains("\t+1 555 0100 321\t#" + id + ": Server down"));
            }
            finally
            {
                // Switched back off in finally, so other tests' new tickets send no texts.
                settings.SendTechSMSOnNewIssue = false;
                settings.UpdateSettings();
            }
        }

        [Test]
        public void Pop3MailBecomesATicketAndAReplyBecomesAComment()
        {
            int sender = NewUser("pop-user");
            int old = TicketUtils.AddNewTicket(sender, 1, "Old question", "", TicketPriority.Normal, 0);
            // Closed first, so the reply mail below has to reopen it.
            TicketUtils.CloseIssue(old, 1);
            // A multipart message: the plain-text part becomes the body, and the part with a
            // filename becomes an attachment.
            TestEnvironment.DeliverMail("pop@localhost", @"From: Pop User <pop-user@localhost>
To: pop@localhost
Subject: Monitor flickers
MIME-Version: 1.0
Content-Type: multipart/mixed; boundary=""b1""

--b1
Content-Type: text/plain

It flickers every minute.
--b1
Content-Type: text/plain; name=""screen.txt""
Content-Disposition: attachment; filename=""screen.txt""

screen log
--b1--
");
            // A subject of "RE: #Ticket#<id>:" marks a reply to the existing ticket, which becomes
            // a comment instead of a new ticket.
            TestEnvironment.DeliverMail("pop@localhost", "From: pop-user@localhost\nTo: pop@localhost\nSubject: RE: #Ticket#" + old + ": Old question\n\nIt is back again.\n");
            // A single-part message whose Content-Type is written in mixed case, Text/Plain.
            TestEnvironment.DeliverMail("pop@localhost", "From: pop-user@localhost\nTo: pop@localhost\nSubject: Mouse sticks\nContent-Type: Text/Plain\n\nThe wheel sticks.\n");

            // One check handles all three messages in the POP3 mailbox.
            MailChecker.OnTimer(null);

            var id = TestEnvironment.Execute("SELECT IssueID FROM hdIssues WHERE Subject='Monitor flickers' AND UserID=@p0", sender);
            Assert.That(id, Is.Not.Null);
            Assert.That(TestEnvironment.Execute("SELECT Body FROM hdIssues WHERE IssueID=@p0", id), Does.Contain("It flickers every minute."));
            Assert.That(TestEnvironment.Execute("SELECT FileName FROM hdFileAttachments WHERE IssueID=@p0", id), Is.EqualTo("screen.txt"));
            Assert.That(TestEnvironment.Execute("SELECT Body FROM hdIssues WHERE Subject='Mouse sticks' AND UserID=@p0", sender), Does.Contain("The wheel sticks."), "media type in other letter case");
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE IssueID=@p0 AND Body LIKE '%It is back again.%'", old), Is.EqualTo(1));
            Assert.That(TestEnvironment.Execute("SELECT StatusID FROM hdIssues WHERE IssueID=@p0", old), Is.Not.EqualTo(3), "reopened");
            // No *.test files left means every message was deleted after reading.
            Assert.That(Directory.GetFiles(Mailbox("pop@localhost"), "*.test", SearchOption.AllDirectories), Is.Empty, "deleted from the mailbox");
        }

        [Test]
        public void ImapMailBecomesATicketAndAReplyBecomesAComment()
        {
            int sender = NewUser("imap-user");
            int colleague = NewUser("imap-colleague");
            int old = TicketUtils.AddNewTicket(sender, 1, "Earlier question", "", TicketPriority.Normal, 0);
            // X-Priority 1 gives High priority, and the Cc address, a registered user, is
            // subscribed to the new ticket.
            TestEnvironment.DeliverMail("imap@localhost", "From: imap-user@localhost\nTo: imap@localhost\nCc: imap-colleague@localhost\nSubject: Keyboard missing keys\nX-Priority: 1\n\nThe Q key is gone.\n");
            // Uses "Re:" here, where the POP3 test used "RE:".
            TestEnvironment.DeliverMail("imap@localhost", "From: imap-user@localhost\nTo: imap@localhost\nSubject: Re: #Ticket#" + old + ": Earlier question\n\nAny news?\n");

            MailChecker.OnTimer(null);

            var id = TestEnvironment.Execute("SELECT IssueID FROM hdIssues WHERE Subject='Keyboard missing keys' AND UserID=@p0", sender);
            Assert.That(id, Is.Not.Null);
            Assert.That(TestEnvironment.Execute("SELECT Priority FROM hdIssues WHERE IssueID=@p0", id), Is.EqualTo((int)TicketPriority.High));
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssueSubscribers WHERE IssueID=@p0 AND UserID=@p1", id, colleague), Is.EqualTo(1), "Cc subscribed");
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE IssueID=@p0 AND Body LIKE '%Any news?%'", old), Is.EqualTo(1));
            Assert.That(Directory.GetFiles(Mailbox("imap@localhost"), "*.test", SearchOption.AllDirectories), Is.Empty, "deleted from the mailbox");
        }

        [Test]
        public void ImapMailboxIsStillReadAfterManyChecks()
        {
            int sender = NewUser("imap-many");
            for (int i = 0; i < 12; i++) MailChecker.OnTimer(null); // six minutes of the timer
            // Delivered only after the twelve runs, so the check below shows the IMAP mailbox is
            // still read on the thirteenth.
            TestEnvironment.DeliverMail("imap@localhost", "From: imap-many@localhost\nTo: imap@localhost\nSubject: After many checks\n\nStill there?\n");

            MailChecker.OnTimer(null);

            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE Subject='After many checks' AND UserID=@p0", sender), Is.EqualTo(1));
        }

        [Test]
        public void FailedImapCheckClosesItsConnection()
        {
            var settings = Settings.GetParticularInstanceSettingsObject(0);
            // The IMAP mailbox with a wrong password, so the login fails; it goes only into the
            // in-memory list, unsaved, and finally removes it even if the check throws.
            var wrong = new MailServerSettings(null, "127.0.0.1", TestEnvironment.ImapPort, "imap@localhost", "wrong-password", false, 0, null, true);
            settings.MailServers.Add(wrong);
            try { MailChecker.OnTimer(null); }
            finally { settings.MailServers.Remove(wrong); }

            // connections to the IMAP port still established (state 01) in /proc/net/tcp
            string port = ":" + TestEnvironment.ImapPort.ToString("X4");
            // After splitting on spaces, f[2] is the remote address and f[3] the state, so this
            // counts connections on the machine to the IMAP port that are still established.
            Assert.That(File.ReadLines("/proc/net/tcp").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Count(f => f[2].EndsWith(port) && f[3] == "01"), Is.EqualTo(0));
        }

        [Test]
        public void MailCheckerDropsBouncesAndUnknownSendersUnlessAllowed()
        {
            // Three messages: a bounce from MAILER-DAEMON, an out-of-office reply, and a mail from
            // an address with no user.
            TestEnvironment.DeliverMail("pop@localhost", "From: MAILER-DAEMON@localhost\nTo: pop@localhost\nSubject: Undelivered Mail Returned to Sender\n\nbounced\n");
            TestEnvironment.DeliverMail("pop@localhost", "From: Out Of Office <someone@localhost>\nTo: pop@localhost\nSubject: Out of Office AutoReply: your mail\n\naway\n");
            TestEnvironment.DeliverMail("pop@localhost", "From: stranger@localhost\nTo: pop@localhost\nSubject: Who are you\n\nhello\n");
            MailChecker.OnTimer(null);
            // None of the three becomes a ticket, yet all three are removed from the mailbox.
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE Subject IN ('Undelivered Mail Returned to Sender', 'Out of Office AutoReply: your mail', 'Who are you')"), Is.EqualTo(0));
            Assert.That(Directory.GetFiles(Mailbox("pop@localhost"), "*.test", SearchOption.AllDirectories), Is.Empty);

            var settings = Settings.GetParticularInstanceSettingsObject(0);
            // With unregistered senders allowed, the stranger's mail is delivered again.
            settings.MailCheckerAllowUnregisteredUsers = true;
            settings.UpdateSettings();
            try
            {
                TestEnvironment.DeliverMail("pop@localhost", "From: stranger@localhost\nTo: pop@localhost\nSubject: Who are you\n\nhello\n");
                MailChecker.OnTimer(null);
                // The join shows the ticket belongs to a user whose Email is the stranger's
                // address.
                Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID WHERE Subject='Who are you' AND Email='stranger@localhost'"), Is.EqualTo(1));
            }
            finally
            {
                // Reset in finally, so later checks drop unknown senders again.
                settings.MailCheckerAllowUnregisteredUsers = false;
                settings.UpdateSettings();
            }
        }
    }
}
