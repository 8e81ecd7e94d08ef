// Automation rules. Rules made in the site's editor (Admin/NewRule, EditRule, SaveRule with the JSON of its
// conditions and actions) run when a ticket is filed or closed through the site; the overdue and not-updated rules run
// from the hourly escalation timer, here one tick of it in this process, and fire once per ticket. Each rule is limited
// to a category or subject of its own and deleted afterwards, so the other fixtures' tickets never meet it.
using System;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using HelpDesk.BusinessLayer;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    /// <summary>
    /// Each test makes its own rule and deletes it in a finally block, so a failing assertion
    /// doesn't leave the rule to act on later tickets.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// The suffix goes into rule names, subjects, tags and categories, so a rule's conditions
        /// only match this run's tickets.
        /// </summary>
        static readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>Makes a rule in the editor and saves it as the editor's form does; returns its id.</summary>
        static int SaveRule(Visitor admin, string name, TriggerType trigger, string conditions, string actions)
        {
            // Opening Admin/NewRule already creates a rule. Its id is read from the
            // /Admin/EditRule/{id} address at the end of the returned location.
            string editor = AdminTests.Location(admin.Get("Admin/NewRule"));
            int id = int.Parse(Regex.Match(editor, @"/Admin/EditRule/(\d+)$").Groups[1].Value);
            string page = admin.Page("Admin/EditRule/" + id);
            // The editor must render the hidden conditions field and the category condition,
            // because the save below posts the same fields the editor's form does.
            Assert.That(page, Does.Contain("name=\"hdnConditions\"").And.Contain("Ticket category is..."));
            // Conditions and actions go as JSON arrays in the hidden fields. A successful save
            // ends on the rules list.
            Assert.That(AdminTests.Location(admin.Post("Admin/SaveRule/" + id, "name", name, "TriggerType", ((int)trigger).ToString(),
                "hdnConditions", conditions, "hdnActions", actions)), Does.EndWith("/Admin/Rules"));
            return id;
        }

        static int NewTicket(Visitor admin, string subject, int categoryId)
        {
            string location = AdminTests.Location(admin.Post("Tickets/New", "Subject", subject, "Body", "body", "CategoryID", categoryId.ToString(), "PriorityID", "0"));
            // The new ticket's id is read from the trailing digits of the address the post
            // returns.
            return int.Parse(Regex.Match(location, @"(\d+)$").Groups[1].Value);
        }

        /// <summary>
        /// Tags are linked to tickets through hdIssueTags, so the tag's name is found by joining
        /// hdTags.
        /// </summary>
        static bool Tagged(int ticketId, string tag) =>
            Convert.ToInt32(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssueTags t INNER JOIN hdTags g ON g.TagID=t.TagID WHERE t.IssueID=@p0 AND g.Name=@p1", ticketId, tag)) > 0;

        /// <summary>
        /// Only comments whose body equals the text exactly are counted. That is how a rule's reply
        /// is told apart from other comments.
        /// </summary>
        static int Comments(int ticketId, string body) =>
            Convert.ToInt32(TestEnvironment.Execute("SELECT COUNT(*) FROM hdComments WHERE IssueID=@p0 AND Body=@p1", ticketId, body));

        [Test]
        public void RuleOnNewTicketsOfACategoryAssignsAndTagsThemAndNoOthers()
        {
            var admin = new Visitor();
            string category = "Rule category " + suffix, tag = "rule-tag-" + suffix;
            // A category of the test's own means only the ticket filed in it can match the rule.
            int categoryId = Convert.ToInt32(TestEnvironment.Execute("INSERT INTO hdCategories (Name, InstanceID, ForTechsOnly, OrderByNumber) VALUES (@p0, 0, 0, 9) SELECT @@IDENTITY", category));
            int techId = UserUtils.AddNewUser("rule-tech-" + suffix, "pw", "rule-tech-" + suffix + "@localhost", "Rule", "Tech", "", "", "", 0, false);
            UserUtils.AddCategoryPermission(techId, categoryId);

            int rule = SaveRule(admin, "Category " + suffix + " to the tech", TriggerType.TicketCreated,
                "[{\"ConditionType\":\"CategoryCondition\",\"CategoryId\":\"" + categoryId + "\"}]",
                "[{\"ActionType\":\"AssignAction\",\"UserId\":\"" + techId + "\"},{\"ActionType\":\"AddTagAction\",\"Tag\":\"" + tag + "\"}]");
            try
            {
                Assert.That(admin.Page("Admin/Rules"), Does.Contain("Category " + suffix + " to the tech"));
                // The editor must show the saved tag and the category as selected, which proves
                // the saved JSON reads back into the form.
                Assert.That(admin.Page("Admin/EditRule/" + rule), Does.Contain("value=\"" + tag + "\"").And.Contain("<option value=\"" + categoryId + "\" selected=selected>"));

                int matching = NewTicket(admin, "In the rule's category", categoryId);
                // Category 1 sits outside the rule's condition, so this ticket must be neither
                // assigned nor tagged.
                int other = NewTicket(admin, "In another category", 1);

                Assert.That(TestEnvironment.Execute("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", matching), Is.EqualTo(techId));
                Assert.That(Tagged(matching, tag), Is.True);
                Assert.That(TestEnvironment.Execute("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@p0", other), Is.Not.EqualTo(techId));
                Assert.That(Tagged(other, tag), Is.False);
            }
            finally
            {
                // Deleting is posted from the rules list page.
                AdminTests.Location(AdminTests.PostForm(admin, "Admin/Rules", "Admin/DeleteRule/" + rule));
            }
            // This check runs after the finally, so it only runs if the assertions above passed.
            Assert.That(admin.Page("Admin/Rules"), Does.Not.Contain("Category " + suffix + " to the tech"));
        }

        [Test]
        public void RuleOnClosingRepliesToTheSubmitterWhenTheSubjectMatches()
        {
            var admin = new Visitor();
            string word = "closerule" + suffix, reply = "Closed by the rule " + suffix;
            // The condition text is upper-case while the subject is lower-case, so the match must
            // ignore case for the rule to fire.
            int rule = SaveRule(admin, "On close " + suffix, TriggerType.TicketClosed,
                "[{\"ConditionType\":\"SubjectContainsCondition\",\"Text\":\"" + word.ToUpper() + "\"}]",
                "[{\"ActionType\":\"NotifySubmitterAction\",\"NotificationText\":\"" + reply + "\"}]");
            try
            {
                int matching = NewTicket(admin, "Printer " + word, 1);
                int other = NewTicket(admin, "Printer without the word", 1);
                // A TicketClosed rule must not act when the ticket is only filed.
                Assert.That(Comments(matching, reply), Is.EqualTo(0), "not on creation");

                foreach (int id in new[] { matching, other })
                    Assert.That(admin.Get("Ticket/Close?ticketId=" + id).StatusCode, Is.Not.EqualTo(HttpStatusCode.InternalServerError));

                Assert.That(TestEnvironment.Execute("SELECT StatusID FROM hdIssues WHERE IssueID=@p0", matching), Is.EqualTo(3));
                Assert.That(Comments(matching, reply), Is.EqualTo(1));
                // The subject without the word gets no reply, even though this ticket was closed
                // too.
                Assert.That(Comments(other, reply), Is.EqualTo(0));
            }
            finally
            {
                AdminTests.Location(AdminTests.PostForm(admin, "Admin/Rules", "Admin/DeleteRule/" + rule));
            }
        }

        /// <summary>Starts the escalator as Global does (its first tick is an hour away) and runs one tick of its timer now.</summary>
        static void TickHourlyTimer()
        {
            // Start sets up the single escalator, whose own first tick lies an hour ahead.
            TicketEscalator.Start();
            // The private static _instance field holds the started escalator, and OnTimer is then
            // called on it directly with a null state.
            object job = typeof(TicketEscalator).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            typeof(TicketEscalator).GetMethod("OnTimer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(job, new object[] { null });
        }

        /// <summary>A rule made through the program's own calls in this process, where the timer runs.</summary>
        static AutomationRule NewRule(string name, TriggerType trigger, string conditions, string actions)
        {
            // The rule is made in this process because the ticks below run here and not on the
            // site.
            var rule = AutomationRule.AddNewRule(0);
            rule.RuleName = name;
            rule.UpdateActionsAndConditionsFromJson(conditions, actions);
            rule.Type = trigger;
            rule.SaveToDb();
            return rule;
        }

        static int Ticket(string subject, DateTime? dueDate = null, double idleHours = 0)
        {
            // Each ticket gets a fresh submitter in category 1. Only the subject word ties it to a
            // rule.
            int id = TicketUtils.AddNewTicket(MailTests.NewUser("rule-user-" + Guid.NewGuid().ToString("N").Substring(0, 8)), 1, subject, "", TicketPriority.Normal, 0);
            // A missing due date is written as DBNull. LastUpdated is set idleHours back, so 30
            // makes the ticket look 30 hours idle.
            TestEnvironment.Execute("UPDATE hdIssues SET DueDate=@p0, LastUpdated=@p1 WHERE IssueID=@p2", (object)dueDate ?? DBNull.Value, DateTime.Now.AddHours(-idleHours), id);
            return id;
        }

        [Test]
        public void OverdueRuleFiresOnceFromTheHourlyTimer()
        {
            string word = "overdue" + suffix, reply = "Overdue note " + suffix;
            var rule = NewRule("Overdue " + suffix, TriggerType.TicketOverdue,
                "[{\"ConditionType\":\"OverdueCondition\",\"OverdueHours\":\"2\"},{\"ConditionType\":\"SubjectContainsCondition\",\"Text\":\"" + word + "\"}]",
                "[{\"ActionType\":\"NotifySubmitterAction\",\"NotificationText\":\"" + reply + "\"}]");
            try
            {
                // Five hours past due is more than the rule's 2 hours, so this ticket matches.
                int overdue = Ticket("Late " + word, DateTime.Now.AddHours(-5));
                int barely = Ticket("Just late " + word, DateTime.Now.AddHours(-1));   // not yet 2 hours past due
                int noDueDate = Ticket("No due date " + word);
                // This ticket is past due like the first one but closed, and it must stay
                // untouched.
                int closed = Ticket("Closed " + word, DateTime.Now.AddHours(-5));
                TicketUtils.CloseIssue(closed, 0, 0, true);

                TickHourlyTimer();
                // The second tick must not repeat the action, which is what the counts of 1 below
                // show.
                TickHourlyTimer();

                Assert.That(Comments(overdue, reply), Is.EqualTo(1));
                // One log row per rule and ticket is the mark that keeps later ticks from firing
                // again.
                Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM OverdueAutomationLog WHERE RuleID=@p0 AND IssueID=@p1", rule.RuleID, overdue), Is.EqualTo(1));
                // The sum is 0 only if none of the three other tickets got the note.
                Assert.That(Comments(barely, reply) + Comments(noDueDate, reply) + Comments(closed, reply), Is.EqualTo(0));
            }
            finally
            {
                AutomationRule.DeleteRule(rule);
            }
        }

        [Test]
        public void NotUpdatedRuleFiresOnceFromTheHourlyTimer()
        {
            string word = "idle" + suffix, tag = "idle-tag-" + suffix;
            var rule = NewRule("Not updated " + suffix, TriggerType.TicketNotUpdated,
                "[{\"ConditionType\":\"NotUpdatedCondition\",\"NotUpdatedHours\":\"24\"},{\"ConditionType\":\"SubjectContainsCondition\",\"Text\":\"" + word + "\"}]",
                "[{\"ActionType\":\"SetPriorityAction\",\"Priority\":\"1\"},{\"ActionType\":\"AddTagAction\",\"Tag\":\"" + tag + "\"}]");
            try
            {
                // Thirty idle hours pass the rule's 24.
                int idle = Ticket("Forgotten " + word, idleHours: 30);
                // Two idle hours are under the rule's 24, so this ticket must not be tagged.
                int fresh = Ticket("Recent " + word, idleHours: 2);

                TickHourlyTimer();
                // Priority is reset between the ticks. If the second tick fired again, the
                // priority would be back at 1.
                TestEnvironment.Execute("UPDATE hdIssues SET Priority=0 WHERE IssueID=@p0", idle);
                TickHourlyTimer();

                Assert.That(Tagged(idle, tag), Is.True);
                Assert.That(TestEnvironment.Execute("SELECT Priority FROM hdIssues WHERE IssueID=@p0", idle), Is.EqualTo(0), "the second tick does not fire again");
                // There must be exactly one log row for the idle ticket, written by the first
                // tick.
                Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM NonupdatedAutomationLog WHERE RuleID=@p0 AND IssueID=@p1", rule.RuleID, idle), Is.EqualTo(1));
                Assert.That(Tagged(fresh, tag), Is.False);
            }
            finally
            {
                // The rule is deleted even after a failure, so later ticks in this process don't
                // act on other tickets.
                AutomationRule.DeleteRule(rule);
            }
        }
    }
}
