using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using NorviNix;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Composes the e-mail notifications about a ticket from the instance's templates and sends them
	/// through SendMail.
	///
	/// Who is notified:
	/// - NewIssueCreated: the technicians of the ticket's category (SendTechniciansEmailOnNewIssue)
	///   and the administrators (SendAdminEmailOnNewIssue), with the new-ticket template, plus an
	///   SMS to their phones when SendTechSMSOnNewIssue is set and SMS is configured (the
	///   submitter's confirmation is TicketUtils' own, whether technicians are notified or not).
	/// - IssueEdited (a comment): the ticket's subscribers and its assignee, and the technicians of
	///   its category when NotifyAllTechsOnReply is set and the comment comes from a non-technician.
	/// - TechnicianAssigned: the assignee. CategoryChanged: the technicians of the new category.
	/// When recipientIds is given, those users are notified instead of the subscribers, assignee or
	/// category technicians. The user who caused the notification is never mailed about it,
	/// forTechsOnly notifications reach technicians only and never the ticket's submitter, and
	/// disabled users, users who turned e-mail off (hdUsers.SendEmail) and users without an
	/// address are skipped.
	/// Subjects carry "#Ticket#[id]: " so that replies by e-mail reach the ticket (see
	/// MailChecker). A category with its own FromAddress sends from that address.
	/// </summary>
	public static class SendNotifications
	{
		private class TicketMailInfo
		{
			public int IssueID { get; set; }
			public int InstanceID { get; set; }
			public int UserID { get; set; }
			public int CategoryID { get; set; }
			public int? AssignedToUserID { get; set; }
			public string Subject { get; set; }
			public string Body { get; set; }
			public TicketPriority Priority { get; set; }
			public string Category { get; set; }
			public string CategoryFromAddress { get; set; }
			public string Status { get; set; }
			public string UserName { get; set; }
			public string FirstName { get; set; }
			public string LastName { get; set; }
			public string Company { get; set; }
		}

		private class Recipient
		{
			public int UserID { get; set; }
			public string Email { get; set; }
			public string Phone { get; set; }
			public bool SendEmail { get; set; }
			public bool Disabled { get; set; }
			public bool IsAdministrator { get; set; }
			public bool IsTech { get; set; }
		}

		public static void Send(int ticketId, string text, NotificationType type, int userId, bool forTechsOnly = false, List<int> recipientIds = null, int? commentId = null, List<TicketAttachment> attachments = null)
		{
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				TicketMailInfo ticket = cn.Query<TicketMailInfo>(
					@"SELECT hdIssues.IssueID, hdIssues.InstanceID, hdIssues.UserID, hdIssues.CategoryID, hdIssues.AssignedToUserID,
						hdIssues.Subject, hdIssues.Body, hdIssues.Priority,
						hdCategories.Name AS Category, hdCategories.FromAddress AS CategoryFromAddress, hdStatus.Name AS Status,
						hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdCompanies.Name AS Company
					FROM hdIssues
					LEFT JOIN hdCategories ON hdCategories.CategoryID=hdIssues.CategoryID
					LEFT JOIN hdStatus ON hdStatus.StatusID=hdIssues.StatusID
					LEFT JOIN hdUsers ON hdUsers.UserID=hdIssues.UserID
					LEFT JOIN hdCompanies ON hdCompanies.CompanyID=hdUsers.CompanyID
					WHERE hdIssues.IssueID=@IssueID", new { IssueID = ticketId }).FirstOrDefault();
				if (ticket == null)
					return;

				Settings.InstanceSettings settings = Settings.GetParticularInstanceSettingsObject(ticket.InstanceID);
				if (settings == null || !settings.EmailNotificationsEnabled)
					return;

				// who is notified (user IDs), before the filters that apply to everyone
				var ids = new List<int>();
				if (recipientIds != null && recipientIds.Count > 0)
				{
					ids.AddRange(recipientIds);
				}
				else
				{
					switch (type)
					{
						case NotificationType.NewIssueCreated:
							if (settings.SendTechniciansEmailOnNewIssue)
								ids.AddRange(GetCategoryTechIds(ticket.CategoryID, cn));
							if (settings.SendAdminEmailOnNewIssue)
								ids.AddRange(cn.Query<int>("SELECT UserID FROM hdUsers WHERE IsAdministrator=1 AND InstanceID=@InstanceID",
									new { InstanceID = ticket.InstanceID }));
							break;
						case NotificationType.IssueEdited:
							using (SqlCommand cmd = new SqlCommand { Connection = cn })
							{
								ids.AddRange(TicketSubscribers.GetTicketSubscribersIds(ticketId, cmd));
							}
							if (ticket.AssignedToUserID.HasValue)
								ids.Add(ticket.AssignedToUserID.Value);
							if (settings.NotifyAllTechsOnReply && userId != 0 && !UserUtils.IsTech(userId, cn))
								ids.AddRange(GetCategoryTechIds(ticket.CategoryID, cn));
							break;
						case NotificationType.TechnicianAssigned:
							if (ticket.AssignedToUserID.HasValue)
								ids.Add(ticket.AssignedToUserID.Value);
							break;
						case NotificationType.CategoryChanged:
							ids.AddRange(GetCategoryTechIds(ticket.CategoryID, cn));
							break;
					}
				}

				ids = ids.Distinct().Where(id => id != userId && id != 0).ToList();
				if (forTechsOnly)
					ids.Remove(ticket.UserID);

				List<Recipient> recipients = GetRecipients(ids, ticket.InstanceID, cn)
					.Where(r => !r.Disabled && r.SendEmail && AsyncSendMail.MailAddressTryParse(r.Email))
					.Where(r => !forTechsOnly || r.IsTech)
					.ToList();

				string originator = GetOriginatorName(userId, settings, cn);
				string url = GetTicketUrl(ticketId, ticket.InstanceID);
				string fromName = userId != 0 ? originator : "";

				bool isNewTicket = type == NotificationType.NewIssueCreated;
				string subjectTemplate = isNewTicket ? settings.NewIssueEmailSubject : settings.EmailSubjectTemplate;
				string bodyTemplate = isNewTicket ? settings.NewIssueEmailTemplate : settings.EmailTemplate;

				// technicians see the techs-only custom fields and comments, the others do not
				foreach (bool techGroup in new[] { true, false })
				{
					string[] to = recipients.Where(r => r.IsTech == techGroup).Select(r => r.Email).Distinct().ToArray();
					if (to.Length == 0)
						continue;

					string subject = FillTemplate(subjectTemplate, text, originator, url, ticket, isNewTicket, techGroup, commentId, cn);
					string body = FillTemplate(bodyTemplate, text, originator, url, ticket, isNewTicket, techGroup, commentId, cn);
					SendMail.Send(to, TicketSubject(ticketId, subject), body, fromName, ticket.InstanceID, false,
						ToMailAttachments(attachments), ticket.CategoryFromAddress);
				}

				if (isNewTicket)
				{
					// SMS to the technicians and administrators notified of the new ticket
					if (settings.SendTechSMSOnNewIssue && SendSms.SmsEnabled)
					{
						string[] phones = recipients.Where(r => r.IsTech && !string.IsNullOrWhiteSpace(r.Phone))
							.Select(r => r.Phone.Trim()).Distinct().ToArray();
						if (phones.Length > 0)
							SendSms.Send(phones, "#" + ticketId + ": " + ticket.Subject);
					}
				}
			}
		}

		/// <summary>
		/// E-mail addresses of these users (those with an address). With onlyUsersWhoWantEmails,
		/// disabled users and users who turned notifications off are left out.
		/// </summary>
		public static List<string> GetEmailsForUserIdList(IEnumerable<int> userIds, SqlConnection conn, bool onlyUsersWhoWantEmails)
		{
			List<int> ids = userIds == null ? new List<int>() : userIds.Distinct().ToList();
			if (ids.Count == 0)
				return new List<string>();

			string sql = "SELECT Email FROM hdUsers WHERE UserID IN @Ids AND Email IS NOT NULL AND Email<>''";
			if (onlyUsersWhoWantEmails)
				sql += " AND SendEmail=1 AND Disabled=0";
			return conn.Query<string>(sql, new { Ids = ids }).Distinct().ToList();
		}

		#region Recipients

		/// <summary>
		/// Users who may work on tickets of this category (hdCategoryPermissions).
		/// </summary>
		private static IEnumerable<int> GetCategoryTechIds(int categoryId, SqlConnection cn)
		{
			return cn.Query<int>("SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@CategoryID", new { CategoryID = categoryId });
		}

		/// <summary>
		/// The users of the instance with these IDs; a technician is an administrator or a user with
		/// any category permission (as UserUtils.IsTech decides).
		/// </summary>
		private static List<Recipient> GetRecipients(List<int> ids, int instanceId, SqlConnection cn)
		{
			if (ids.Count == 0)
				return new List<Recipient>();

			List<Recipient> users = cn.Query<Recipient>(
				@"SELECT UserID, Email, Phone, SendEmail, Disabled, IsAdministrator FROM hdUsers
				WHERE UserID IN @Ids AND InstanceID=@InstanceID", new { Ids = ids, InstanceID = instanceId }).ToList();
			if (users.Count == 0)
				return users;

			var withPermissions = new HashSet<int>(cn.Query<int>(
				"SELECT DISTINCT UserID FROM hdCategoryPermissions WHERE UserID IN @Ids", new { Ids = users.Select(u => u.UserID).ToList() }));
			foreach (Recipient user in users)
				user.IsTech = user.IsAdministrator || withPermissions.Contains(user.UserID);
			return users;
		}

		#endregion

		#region Composing

		private static string GetOriginatorName(int userId, Settings.InstanceSettings settings, SqlConnection cn)
		{
			if (userId == 0)
				return settings.FromName;
			var user = cn.Query("SELECT UserName, FirstName, LastName FROM hdUsers WHERE UserID=@UserID", new { UserID = userId }).FirstOrDefault();
			if (user == null)
				return "";
			return UserUtils.GetUserFullName((object)user.UserName, (object)user.FirstName, (object)user.LastName);
		}

		/// <summary>
		/// Address of the ticket page; "" while the instance's address is not known yet (it is
		/// learnt from the first request the site serves).
		/// </summary>
		private static string GetTicketUrl(int ticketId, int instanceId)
		{
			if (string.IsNullOrEmpty(VariousUtils.GetApplicationURL(instanceId)))
				return "";
			return TicketUtils.GetIssueUrl(ticketId, instanceId);
		}

		private static string TicketSubject(int ticketId, string subject)
		{
			return string.Format("#Ticket#{0}: {1}", ticketId, subject);
		}

		/// <summary>
		/// Replaces the placeholders of a template (see Settings.DefaultEmailTemplate). A new ticket
		/// has no earlier message.
		/// </summary>
		private static string FillTemplate(string template, string whatHappened, string originator, string url, TicketMailInfo ticket, bool isNewTicket, bool forTech, int? commentId, SqlConnection cn)
		{
			var sb = new StringBuilder(template ?? "");
			sb.Replace("#What_Happened#", whatHappened ?? "");
			sb.Replace("#Originator#", originator ?? "");
			sb.Replace("#URL#", url);
			sb.Replace("#Subject#", ticket.Subject ?? "");
			sb.Replace("#Body#", ticket.Body ?? "");
			sb.Replace("#Category#", ticket.Category ?? "");
			sb.Replace("#Priority#", TicketUtils.GetPriorityDescription(ticket.Priority));
			sb.Replace("#Status#", ticket.Status ?? "");
			sb.Replace("#From#", UserUtils.GetUserFullName(ticket.UserName, ticket.FirstName, ticket.LastName));
			sb.Replace("#Company#", ticket.Company ?? "");
			string result = sb.ToString();
			if (result.Contains("#Custom_Fields#"))
				result = result.Replace("#Custom_Fields#", RenderCustomFields(ticket.IssueID, forTech));
			if (result.Contains("#Most_recent_message#"))
				result = result.Replace("#Most_recent_message#", isNewTicket ? "" : RenderMostRecentMessage(ticket.IssueID, forTech, commentId, cn));
			return result;
		}

		/// <summary>
		/// "Field: value" lines for the custom fields the ticket has values for.
		/// </summary>
		private static string RenderCustomFields(int ticketId, bool forTech)
		{
			DataTable fields = CustomFields.GetFieldValues(ticketId, false, forTech, true);
			var sb = new StringBuilder();
			foreach (DataRow row in fields.Rows)
			{
				string value = row["ValueWithOption"] is DBNull ? row["Value"].ToString() : row["ValueWithOption"].ToString();
				sb.AppendLine(row["FieldName"] + ": " + value);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The latest comment written by a person before the one this notification is about, with
		/// its author and date; techs-only comments only for technicians; "" when there is none.
		/// </summary>
		private static string RenderMostRecentMessage(int ticketId, bool forTech, int? commentId, SqlConnection cn)
		{
			var comment = cn.Query(
				@"SELECT TOP 1 hdComments.Body, hdComments.CommentDate, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName
				FROM hdComments
				LEFT JOIN hdUsers ON hdUsers.UserID=hdComments.UserID
				WHERE hdComments.IssueID=@IssueID AND hdComments.IsSystem=0 AND hdComments.CommentID<>@CommentID"
				+ (forTech ? "" : " AND hdComments.ForTechsOnly=0") + @"
				ORDER BY hdComments.CommentID DESC",
				new { IssueID = ticketId, CommentID = commentId ?? 0 }).FirstOrDefault();
			if (comment == null)
				return "";

			string author = comment.UserName == null ? "" : UserUtils.GetUserFullName((object)comment.UserName, (object)comment.FirstName, (object)comment.LastName);
			return string.Format("{0} ({1}):\r\n{2}", author, ((DateTime)comment.CommentDate).ToString("g"), comment.Body);
		}

		/// <summary>
		/// Fresh mail attachments for one message (a message disposes of its own); files kept
		/// elsewhere (with no data here) are left out.
		/// </summary>
		private static List<System.Net.Mail.Attachment> ToMailAttachments(List<TicketAttachment> attachments)
		{
			if (attachments == null)
				return null;
			return attachments.Where(a => a.FileData != null && a.FileData.Length > 0 && !string.IsNullOrEmpty(a.FileName))
				.Select(a => new System.Net.Mail.Attachment(new MemoryStream(a.FileData), a.FileName))
				.ToList();
		}

		#endregion
	}
}
