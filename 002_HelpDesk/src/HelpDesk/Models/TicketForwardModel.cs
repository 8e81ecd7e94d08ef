/*
 * Builds and sends an email forward of a help desk ticket. The ticket-id constructor reads the
 * ticket's subject, body, submitter email, date and category sender address, and prepares a "Fwd:"
 * subject and a quoted body with BBCode stripped. Send merges typed addresses with emails looked
 * up for selected users, reads the sender address again, mails as the current user, and then
 * records the recipients as a ticket comment.
 */
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Mvc;

namespace HelpDesk.Models
{
	public class TicketForwardModel
	{
		public string To { get; set; }

		public List<int> ToUserIds { get; set; }

		[Required]
		public string Subject { get; set; }

		[Required]
		public string Body { get; set; }

		[Required]
		public int TicketId { get; set; }

	    public string FromAddress{ get; set; }
		public TicketForwardModel()
		{
		}

		public TicketForwardModel(int ticketId)
		{
            TicketId = ticketId;

			using (var db = DBUtils.GetNewOpenConnection())
			{
				// First() throws when no row matches. Because the users join is inner, a ticket whose
				// user row is missing also yields no row; one of no category has no From address.
				var issue = db.Query(@"SELECT hdIssues.Subject, hdIssues.Body, hdUsers.Email, hdIssues.IssueDate, hdCategories.FromAddress
					FROM hdIssues
					INNER JOIN hdUsers ON hdIssues.UserID = hdUsers.UserID
					LEFT JOIN hdCategories ON hdCategories.CategoryID = hdIssues.CategoryID 
					WHERE IssueID=@IssueID", new { IssueID = ticketId }).First();

				//Subject:
				Subject = string.Format("Fwd: #Ticket#{0}: {1}", ticketId, issue.Subject.ToString());

				Body = string.Format("\n\n---------- Forwarded message ----------\nFrom: {0}\nDate: {1}\nSubject: {2}\n\n{3}",
					issue.Email, issue.IssueDate, issue.Subject, (issue.Body as string).StripBBCode());

			    FromAddress = issue.FromAddress;
            }
		}

		public void Send()
		{
			var sentTo = new string[] { };

			// Split drops blank entries but does not trim, so "a@x,,b@x" gives two addresses and
			// "a@x, b@x" keeps a leading space on the second.
			if (!string.IsNullOrEmpty(To))
				sentTo = To.Split(new [] { "," }, StringSplitOptions.RemoveEmptyEntries);

			if (ToUserIds != null && ToUserIds.Any())
			{
				using (var conn = DBUtils.GetNewOpenConnection())
				{
					List<string> emails = SendNotifications.GetEmailsForUserIdList(ToUserIds, conn, false);

					sentTo = sentTo.Concat(emails).ToArray();
				}
			}

			using (var conn = DBUtils.GetNewOpenConnection())
			{
				// This inner join returns no row for a ticket with no category, so FromAddress
				// becomes null here, replacing any value set by the constructor.
				FromAddress = conn.Query<string>(@"SELECT hdCategories.FromAddress
					FROM hdIssues
					JOIN hdCategories ON hdCategories.CategoryID = hdIssues.CategoryID
					WHERE IssueID=@IssueID", new { IssueID = TicketId }).FirstOrDefault();
			}

			var currentUserFullName = UserUtils.GetUserFullName(UserUtils.CurrentUserID);

			SendMail.Send(sentTo, Subject, Body, currentUserFullName, fromOverride: this.FromAddress);

			// Aggregate throws InvalidOperationException on an empty sequence, and this call runs
			// only after the mail has been sent.
			TicketComments.AddCommentToTicket(TicketId, UserUtils.CurrentUserID, "Forwarded to: " + sentTo.Aggregate((prev, next) => prev + ", " + next));
		}
	}
}
