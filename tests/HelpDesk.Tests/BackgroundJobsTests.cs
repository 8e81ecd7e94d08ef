// The background jobs Global starts (auto-close, escalation, recurring tickets), run through their own timer callbacks in
// this process on tickets of the right ages, and the keep-alive ping and error reports.
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using HelpDesk.BusinessLayer;
using NorviNix;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    /// <summary>
    /// Each job test sets a threshold on instance 0's shared settings and backdates the LastUpdated
    /// time of tickets it makes through IdleTicket. It then runs one timer tick through Tick and
    /// reads the ticket rows and the mail the receiver caught. Tick reaches the job's private
    /// static _instance field and its OnTimer method by reflection, so the job's work runs
    /// synchronously on the test thread. The fixture's settings object comes from
    /// MailTests.MailToReceiver, and JobsOff clears both thresholds after every test. The
    /// keep-alive test serves one HTTP request on a loopback socket, and the error-report test
    /// waits for the mailed report.
    /// </summary>
    public class BackgroundJobsTests
    {
        /// <summary>Starts the job as Global does (its first tick is an hour away) and runs one tick of its timer now.</summary>
        static void Tick<T>(Action start)
        {
            start();
            // GetValue(null) reads the static field, and the object read is the target OnTimer is
            // invoked on; if either member is renamed, the lookup returns null and the next call
            // throws NullReferenceException.
            object job = typeof(T).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Null is passed as OnTimer's single argument, the state object a timer callback
            // receives; an exception thrown inside the job reaches the test wrapped in
            // TargetInvocationException.
            typeof(T).GetMethod("OnTimer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { null });
        }

        static int IdleTicket(int userId, string subject, double idleHours)
        {
            int id = TicketUtils.AddNewTicket(userId, 1, subject, "", TicketPriority.Normal, 0);
            // Moves LastUpdated idleHours into the past, so the jobs judge the ticket by that age:
            // 24 * 7 gives 168 hours, past a 5-day (120-hour) close threshold, while 24 stays
            // under it.
            TestEnvironment.Execute("UPDATE hdIssues SET LastUpdated=@p0 WHERE IssueID=@p1", DateTime.Now.AddHours(-idleHours), id);
            return id;
        }

        static object Status(int id) => TestEnvironment.Execute("SELECT StatusID FROM hdIssues WHERE IssueID=@p0", id);
        static object Escalations(int id) => TestEnvironment.Execute("SELECT EscalationsCount FROM hdIssues WHERE IssueID=@p0", id);

        /// <summary>
        /// Instance 0's settings object from MailToReceiver; tests change thresholds on it, and
        /// UpdateSettings stores them before a tick.
        /// </summary>
        Settings.InstanceSettings settings;

        [OneTimeSetUp]
        public void MailOn() => settings = MailTests.MailToReceiver();

        [TearDown]
        public void JobsOff()
        {
            // Zero for both thresholds after every test, so the days or hours one test sets never
            // carry into the next test that ticks a job.
            settings.DaysToCloseAfter = 0;
            settings.HoursToEscalateAfter = 0;
            settings.UpdateSettings();
        }

        [Test]
        public void AutoCloserClosesAnIdleTicketAndMailsTheNotice()
        {
            settings.DaysToCloseAfter = 5;
            settings.UpdateSettings();
            int user = MailTests.NewUser("ac-user");
            // Two tickets on either side of the 5-day threshold: 168 idle hours is past 120 and 24
            // is not, so the assertions show the cut-off is applied per ticket.
            int idle = IdleTicket(user, "Idle for a week", 24 * 7);
            int recent = IdleTicket(user, "Idle for a day", 24);

            Tick<TicketAutoCloser>(TicketAutoCloser.Start);

            // StatusID 3 is the value this test expects for the closed ticket, and the one the
            // recent ticket must not reach.
            Assert.That(Status(idle), Is.EqualTo(3));
            Assert.That(Status(recent), Is.Not.EqualTo(3));
            // The wait matches both the ticket number and the submitter's recipient header, so
            // mail from other tests can't satisfy it.
            Assert.That(TestEnvironment.WaitForMail("#Ticket#" + idle + ":", "X-RcptTo: ac-user@localhost"), Is.Not.Null);
        }

        [Test]
        public void AutoCloserLeavesATicketWithUnfilledMandatoryFields()
        {
            settings.DaysToCloseAfter = 5;
            settings.UpdateSettings();
            // A field the closer must find filled: the ticket with no value for it stays open,
            // while the one given SN-1 closes, though both are 168 hours idle.
            int field = CustomFields.AddField("Serial number", CustomFieldType.Text, 0, false, true, false);
            try
            {
                int user = MailTests.NewUser("acm-user");
                int unfilled = IdleTicket(user, "No serial number", 24 * 7);
                int filled = IdleTicket(user, "With serial number", 24 * 7);
                CustomFields.SetFieldValue(filled, field, "SN-1");

                Tick<TicketAutoCloser>(TicketAutoCloser.Start);

                Assert.That(Status(unfilled), Is.Not.EqualTo(3));
                Assert.That(Status(filled), Is.EqualTo(3));
            }
            finally
            {
                // The field is deleted in finally, so a failed assertion doesn't leave a mandatory
                // field behind to keep later auto-close tickets open.
                CustomFields.DeleteField(field);
            }
        }

        [Test]
        public void EscalatorWritesItsCommentAndMailsSubscribersAndAdmins()
        {
            settings.HoursToEscalateAfter = 24;
            settings.UpdateSettings();
            // 30 idle hours against a 24-hour threshold is past it once but not past 2 x 24 = 48,
            // which is why the second tick must add nothing.
            int id = IdleTicket(MailTests.NewUser("esc-user"), "Nobody answers", 30);

            Tick<TicketEscalator>(TicketEscalator.Start);
            Tick<TicketEscalator>(TicketEscalator.Start); // not again before another 2 x 24 hours

            Assert.That(Escalations(id), Is.EqualTo(1));
            // The note states the ticket's own idle time, 30 hours, not the 24-hour threshold.
            Assert.That(TestEnvironment.Execute("SELECT Body FROM hdComments WHERE IssueID=@p0 AND Body LIKE 'Escalation note%'", id),
                Is.EqualTo("Escalation note - ticket not updated within 30 hours."));
            // The leading space in " admin@localhost" keeps the match off addresses that merely
            // end in admin@localhost.
            Assert.That(TestEnvironment.WaitForMail("#Ticket#" + id + ":", "Escalation note", " admin@localhost"), Is.Not.Null);
            Assert.That(TestEnvironment.WaitForMail("#Ticket#" + id + ":", "Escalation note", "X-RcptTo: esc-user@localhost"), Is.Not.Null);
        }

        [Test]
        public void EscalatorStopsAfterSevenEscalations()
        {
            settings.HoursToEscalateAfter = 24;
            settings.UpdateSettings();
            int id = IdleTicket(MailTests.NewUser("esc7-user"), "Escalated seven times", 24 * 30);
            // Seven earlier escalations on a ticket idle 720 hours, far past any multiple of 24
            // the job could wait for, so only the count limit can keep EscalationsCount at 7.
            TestEnvironment.Execute("UPDATE hdIssues SET EscalationsCount=7 WHERE IssueID=@p0", id);

            Tick<TicketEscalator>(TicketEscalator.Start);

            Assert.That(Escalations(id), Is.EqualTo(7));
        }

        [Test]
        public void EscalatorSkipsTicketsWithEscalationDisabled()
        {
            settings.HoursToEscalateAfter = 24;
            settings.UpdateSettings();
            int id = IdleTicket(MailTests.NewUser("escd-user"), "Escalation disabled", 48);
            // At 48 idle hours the ticket is past the 24-hour threshold, so the flag alone must
            // keep the count at 0.
            TestEnvironment.Execute("UPDATE hdIssues SET EscalationsDisabled=1 WHERE IssueID=@p0", id);

            Tick<TicketEscalator>(TicketEscalator.Start);

            Assert.That(Escalations(id), Is.EqualTo(0));
        }

        [Test]
        public void SchedulerMakesTheRecurringTicketOncePerPeriod()
        {
            int original = TicketUtils.AddNewTicket(MailTests.NewUser("sched-user"), 1, "Back up the server", "Weekly backup", TicketPriority.Normal, 0);
            // schedules can't be made in this demo build: one present in the database, as an existing installation has it
            TestEnvironment.Execute("INSERT INTO hdIssueSchedule (IssueID, FreqType, FirstRecurrenceDate, PrevRepeatsCount) VALUES (@p0, @p1, @p2, 0)",
                original, (int)TicketSchedulePeriod.Week, DateTime.Now.AddHours(-1));

            // Two ticks in the same period: the first makes the copy and raises PrevRepeatsCount
            // from 0 to 1, and the second must find nothing due, so hdScheduledIssues holds one
            // row for the original.
            Tick<TicketScheduler>(TicketScheduler.Start);
            Tick<TicketScheduler>(TicketScheduler.Start);

            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdScheduledIssues WHERE OriginalIssueID=@p0", original), Is.EqualTo(1));
            // ScheduledIssueID names the ticket the scheduler made, which carries the original's
            // subject.
            var copy = TestEnvironment.Execute("SELECT ScheduledIssueID FROM hdScheduledIssues WHERE OriginalIssueID=@p0", original);
            Assert.That(TestEnvironment.Execute("SELECT Subject FROM hdIssues WHERE IssueID=@p0", copy), Is.EqualTo("Back up the server"));
            Assert.That(TestEnvironment.Execute("SELECT PrevRepeatsCount FROM hdIssueSchedule WHERE IssueID=@p0", original), Is.EqualTo(1));

            // a check that fails (the ticket's instance has no settings) leaves the next check running
            TestEnvironment.Execute("UPDATE hdIssues SET InstanceID=999 WHERE IssueID=@p0", original);
            // The finally restores InstanceID 0 even if the tick throws, so the schedule is usable
            // for the rest of the test and no row keeps pointing at instance 999.
            try { Tick<TicketScheduler>(TicketScheduler.Start); }
            finally { TestEnvironment.Execute("UPDATE hdIssues SET InstanceID=0 WHERE IssueID=@p0", original); }
            // With the first recurrence 8 days back, a second weekly occurrence, at 8 - 7 = 1 day
            // ago, is already past, so one more tick is due and PrevRepeatsCount goes from 1 to 2.
            TestEnvironment.Execute("UPDATE hdIssueSchedule SET FirstRecurrenceDate=@p0 WHERE IssueID=@p1", DateTime.Now.AddDays(-8), original);
            Tick<TicketScheduler>(TicketScheduler.Start);
            Assert.That(TestEnvironment.Execute("SELECT PrevRepeatsCount FROM hdIssueSchedule WHERE IssueID=@p0", original), Is.EqualTo(2));
        }

        [Test]
        public void KeepAlivePingsTheUrl()
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint to build the URL.
            var server = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/ajaxutils.ashx";
            var request = Task.Run(() =>
            {
                using (var client = server.AcceptTcpClient())
                {
                    // Only the request line is read; the HTTP/1.0 answer with Content-Length 0
                    // gives the client a complete, empty response.
                    var line = new System.IO.StreamReader(client.GetStream()).ReadLine();
                    var answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n");
                    client.GetStream().Write(answer, 0, answer.Length);
                    return line;
                }
            });

            KeepAlive.PingUrl(url);

            // Wait(10000) bounds the test at ten seconds if no request arrives; a timeout yields
            // null and fails the equality instead of hanging.
            Assert.That(request.Wait(10000) ? request.Result : null, Is.EqualTo("GET /ajaxutils.ashx HTTP/1.1"));
            server.Stop();
        }

        [Test]
        public void ErrorReportIsMailed()
        {
            // The assertion expects the report sent to errors@localhost, with a subject made of
            // the prefix, the exception's type and its message.
            ExceptionHandler.SendErrorReport(new InvalidOperationException("The disk is full"));

            Assert.That(TestEnvironment.WaitForMail("X-RcptTo: errors@localhost", "Helpdesk error report: System.InvalidOperationException: The disk is full"), Is.Not.Null);
        }
    }
}
