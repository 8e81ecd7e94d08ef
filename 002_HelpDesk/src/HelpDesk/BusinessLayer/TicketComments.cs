/*
 * Stores and manages ticket comments and reusable comment templates in the hdComments and
 * hdCommentTemplates tables. Adding a comment runs through one shared connection and command. It
 * looks up the ticket, subscribes the author and any chosen recipients, inserts the comment,
 * optionally stores recipient and header text, and flags the ticket as updated. Once the
 * connection is closed, it adds attachments and sends notifications according to the ticket's
 * instance settings. The other methods each open a connection for a single statement: editing or
 * deleting a comment, and saving, listing or deleting templates.
 */
using NorviNix;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dapper;

namespace HelpDesk.BusinessLayer
{
	public static class TicketComments
	{
        /// <summary>
        /// A row of hdCommentTemplates
        /// </summary>
        public class CommentTemplate
        {
            /// <summary>
            /// Property names match the selected column names, which is how Dapper fills these in
            /// GetCommentTemplateList; a renamed property would stay unset.
            /// </summary>
            public int TemplateID { get; set; }
            public string Name { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// Add comment to ticket.
        /// If recipientIds param is passed then recipients list of ticket subscribers will be modified.
        /// It will contain recipientIds' list merged with previous ticket subscribers list.
        /// Recipients and emailHeaders, when given, are stored with the comment (hdComments.Recipients, EmailHeaders).
        /// Returns false when no comment was added (empty comment or no such ticket).
        /// </summary>
        public static bool AddCommentToTicket(int issueID, int fromUserId, string comment, bool forTechsOnly = false,
                                                    bool suppressNotification = false, List<int> recipientIds = null, bool suppressLastUpdatedWrite = false, int? originatorUserId = null, bool isSystem = false, List<TicketAttachment> attachments = null, string recipients = null, string emailHeaders = null)
		{
			// A null or empty comment returns false before any database access, so the ticket, its
			// subscribers and LastUpdated stay untouched.
			if (string.IsNullOrEmpty(comment))
			{
				return false;
			}

			int insertedCommentId, instanceId;

			using (var conn = new SqlConnection(DBUtils._connStr))
			using (var cmd = new SqlCommand { Connection = conn })
			{
                // Sometimes ticket can already be moved to another instance, so we need to find out current instance id
				conn.Open();
				// Instance, originator and assignee come from the ticket row, not from the caller;
				// instanceId later drives the timestamps, attachments and notification settings.
				cmd.CommandText = "SELECT IssueID, InstanceID, UserID, AssignedToUserID FROM hdIssues WHERE IssueID=@IssueID";
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@IssueID", issueID);
				SqlDataReader rd = cmd.ExecuteReader();
				// No ticket row means nothing is written and false is returned.
				if (!rd.Read())
				{
					rd.Close();
					conn.Close();
					return false;
				}
				instanceId = Convert.ToInt32(rd["InstanceID"]);
			    int originatorId = Convert.ToInt32(rd["UserID"]);
			    int assignedToId = rd["AssignedToUserID"] is DBNull ? 0 : Convert.ToInt32(rd["AssignedToUserID"]); // this column is nullable
                rd.Close();

				// The command object is shared with helper methods, so each later statement sets
				// its own CommandText and clears parameters before use.
				TicketSubscribers.AddSubscriber(issueID, fromUserId, cmd);

                // If not all recipients have been selected, add those users to CC.
                if (recipientIds != null)
                {
                    // An empty list is treated like null: no subscribers change and no prefix is
                    // added. Remove below changes the caller's own list, so the list later passed
                    // to SendNotifications no longer holds the author.
                    if (recipientIds.Count > 0)
                    {
                        // remove self-user from the recipient list
                        // self-user will be notified of own changes anyway
                        recipientIds.Remove(fromUserId);

                        // Get previous ticket subscribers.
                        List<int> ticketSubscribersIds = TicketSubscribers.GetTicketSubscribersIds(issueID, cmd);
                        // Remove self-user from the user list
                        ticketSubscribersIds.Remove(fromUserId);
                        // add new recipients to ticket subscribers list
                        foreach (int recipientUserId in recipientIds)
                        {
                            // Only ids not yet subscribed are added, so an id repeated in
                            // recipientIds or already subscribed is not inserted twice.
                            if (!ticketSubscribersIds.Contains(recipientUserId))
                            {
                                ticketSubscribersIds.Add(recipientUserId);
                                TicketSubscribers.AddSubscriber(issueID, recipientUserId, cmd);
                            }
                        }

                        // Example: subscribers 5, 7, 9, author 5, recipientIds 7. After removing
                        // the author, the lists are 7 and 7, 9. Id 7 is already subscribed, so
                        // nothing is added. If the helper then returns false, the recipient prefix
                        // is built.
                        bool areAllSubscribersSelected = VariousUtils.CheckListsForEqualContent(recipientIds, ticketSubscribersIds);

                        if (!areAllSubscribersSelected)
                        {
                            // The prefix lists each recipient's name inside bold BBCode, then a
                            // colon, e.g. "[b]&rarr; name1 name2 [/b]: " before the text; it
                            // becomes part of the stored body and of the notification.
                            string subscribersList = "[b]&rarr; ";
                            foreach (int recipientUserId in recipientIds)
                            {
                                subscribersList += User.GetUserNameById(recipientUserId, cmd) + " ";
                            }
                            subscribersList += "[/b]: ";
                            comment = subscribersList + comment;
                        }
                    }
                }

                // Insert the ticket comment
				cmd.CommandText = @"INSERT INTO hdComments
						(IssueID, UserID, Body, ForTechsOnly, CommentDate, IsSystem)
						VALUES (@IssueID, @UserID, @Body, @ForTechsOnly, @CommentDate, @IsSystem)
						SELECT @@IDENTITY";
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@IssueID", issueID);
                // A zero author id is written as NULL rather than 0.
                cmd.Parameters.AddWithValue("@UserID", fromUserId == 0 ? DBNull.Value : (object)fromUserId);
				cmd.Parameters.AddWithValue("@Body", comment);
				cmd.Parameters.AddWithValue("@ForTechsOnly", forTechsOnly);
				// The comment time comes from the instance's current time; LastUpdated below calls
				// the same helper again, so the two values can differ slightly.
				cmd.Parameters.AddWithValue("@CommentDate", VariousUtils.GetCurrTime(instanceId));
			    cmd.Parameters.AddWithValue("@IsSystem", isSystem);
				// INSERT and SELECT @@IDENTITY run as one batch; ExecuteScalar returns the new
				// row's id, which links the optional recipient/header update and the attachments
				// to this comment.
				insertedCommentId = Convert.ToInt32(cmd.ExecuteScalar());

				// This second statement runs only when at least one of the two is given; a null
				// member of the pair is written as NULL.
				if (recipients != null || emailHeaders != null)
				{
					cmd.CommandText = "UPDATE hdComments SET Recipients=@Recipients, EmailHeaders=@EmailHeaders WHERE CommentID=@CommentID";
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@Recipients", (object)recipients ?? DBNull.Value);
					cmd.Parameters.AddWithValue("@EmailHeaders", (object)emailHeaders ?? DBNull.Value);
					cmd.Parameters.AddWithValue("@CommentID", insertedCommentId);
					cmd.ExecuteNonQuery();
				}

                // Update date of last ticket modification
                // Mark issue as unread by opposite party
                if (!suppressLastUpdatedWrite)
                {
                    // && binds tighter than ||: the author counts as the ticket's user when the
                    // author is the originator and no originatorUserId is given, or when
                    // originatorUserId equals the originator. E.g. originator 12, author 12,
                    // originatorUserId null gives true; originatorUserId 30 gives false.
                    bool updatedByUser = originatorId == fromUserId && !originatorUserId.HasValue ||
                                        originatorId == originatorUserId;
                    // Same test for the assignee, with author 0 excluded so a zero author never
                    // matches a NULL AssignedToUserID that was read as 0.
                    bool updatedByPerformer = assignedToId == fromUserId && fromUserId != 0 && !originatorUserId.HasValue ||
                                        assignedToId == originatorUserId;
                    cmd.Parameters.Clear();
                    // Both flags are written only when at least one is true; a comment by anyone
                    // else leaves the existing flags as they were and only moves LastUpdated.
                    if (updatedByUser || updatedByPerformer)
                    {
                        cmd.CommandText = "UPDATE hdIssues SET UpdatedByUser=@UpdatedByUser, UpdatedByPerformer=@UpdatedByPerformer, LastUpdated=@Curdate WHERE IssueID=" + issueID;
                        cmd.Parameters.AddWithValue("@UpdatedByUser", updatedByUser);
                        cmd.Parameters.AddWithValue("@UpdatedByPerformer", updatedByPerformer);
                    }
                    else
                    {
                        cmd.CommandText = "UPDATE hdIssues SET LastUpdated=@Curdate WHERE IssueID=" + issueID;
                    } 
                    cmd.Parameters.AddWithValue("@Curdate", VariousUtils.GetCurrTime(instanceId));
                    cmd.ExecuteNonQuery();
                }
                // Attachments and notifications run after this connection is closed, so a failure
                // there happens after the comment is already saved.
                conn.Close();

			    if (attachments != null)
			    {
			        foreach (TicketAttachment attachment in attachments)
			        {
                        // Each attachment is tied to the new comment through insertedCommentId and
                        // to the ticket's current instance.
                        Attachments.AddAttachment(issueID, fromUserId, attachment, instanceId, insertedCommentId);
			        }
			    }
			}

		    Settings.InstanceSettings instanceVals = Settings.GetParticularInstanceSettingsObject(instanceId);

			// With HTML emails off, BBCode, including the recipient prefix, is stripped from the
			// sent text only, not from the stored body.
			if (instanceVals.EmailNotificationsEnabled && !suppressNotification)
			{
                string strippedComment = instanceVals.SendHtmlEmails ? comment : StringUtils.StripBBCode(comment);
				// The notification is attributed to originatorUserId when given, otherwise to the
				// author.
				SendNotifications.Send(issueID,
                                        strippedComment,
                                        NotificationType.IssueEdited,
                                        originatorUserId ?? fromUserId,
                                        forTechsOnly,
                                        recipientIds,
                                        insertedCommentId,
                                        attachments);
			}
			return true;
		}

        /// <summary>
        /// Same as above; commentsDisabled tells whether the comment could not be added.
        /// </summary>
        public static void AddCommentToTicket(int issueID, int fromUserId, string comment, bool forTechsOnly,
                                                    bool suppressNotification, List<int> recipientIds, bool suppressLastUpdatedWrite, int? originatorUserId, out bool commentsDisabled, bool isSystem = false, List<TicketAttachment> attachments = null, string recipients = null, string emailHeaders = null)
		{
			// commentsDisabled is true exactly when the first overload returned false, that is,
			// for an empty comment or a missing ticket.
			commentsDisabled = !AddCommentToTicket(issueID, fromUserId, comment, forTechsOnly, suppressNotification, recipientIds,
				suppressLastUpdatedWrite, originatorUserId, isSystem, attachments, recipients, emailHeaders);
		}

        public static void UpdateCommentByID(int commentId, string comment, bool techsOnly, bool hideFromKB)
        {
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.Connection.Open();
            // All three fields are overwritten together; there is no existence check, so an
            // unknown id changes nothing and raises no error.
            cmd.CommandText = @"UPDATE hdComments SET Body=@Body, ForTechsOnly=@ForTechsOnly, HiddenFromKB=@HiddenFromKB WHERE CommentID=@CommentID";
            cmd.Parameters.AddWithValue("@Body", comment);
            cmd.Parameters.AddWithValue("@CommentID", commentId);
            cmd.Parameters.AddWithValue("@ForTechsOnly", techsOnly);
            cmd.Parameters.AddWithValue("@HiddenFromKB", hideFromKB);
            cmd.ExecuteNonQuery();
            cmd.Connection.Close();
        }

        public static void DeleteCommentByID(int commentId)
        {
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.Connection.Open();
            // Only the comment row is deleted by this statement; nothing else linked to the
            // comment id is touched here.
            cmd.CommandText = @"DELETE FROM hdComments WHERE CommentID=@CommentID";
            cmd.Parameters.AddWithValue("@CommentID", commentId);
            cmd.ExecuteNonQuery();
            cmd.Connection.Close();
        }

        public static void SaveCommentTemplate(string message, int instanceId)
        {
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.Connection.Open();
            // This overload leaves Name out of the insert, so the row gets whatever the column's
            // default is.
            cmd.CommandText = @"INSERT INTO hdCommentTemplates (InstanceID, Body) VALUES (@InstanceID, @Body)";
            cmd.Parameters.AddWithValue("@InstanceID", instanceId);
            cmd.Parameters.AddWithValue("@Body", message);
            cmd.ExecuteNonQuery();
            cmd.Connection.Close();
        }

        public static void SaveCommentTemplate(string name, string body, int instanceId)
        {
            // Dapper binds the anonymous object's properties by name to @InstanceID, @Name and
            // @Body.
            using (var conn = DBUtils.GetNewOpenConnection())
                conn.Execute("INSERT INTO hdCommentTemplates (InstanceID, Name, Body) VALUES (@InstanceID, @Name, @Body)",
                    new { InstanceID = instanceId, Name = name, Body = body });
        }

        public static IEnumerable<CommentTemplate> GetCommentTemplateList(int instanceId)
        {
            // Query maps TemplateID, Name and Body onto CommentTemplate; an instance with no
            // templates yields an empty sequence.
            using (var conn = DBUtils.GetNewOpenConnection())
                return conn.Query<CommentTemplate>("SELECT TemplateID, Name, Body FROM hdCommentTemplates WHERE InstanceID=@InstanceID",
                    new { InstanceID = instanceId });
        }

        public static DataTable GetCommentTemplates(int instanceId)
        {
            var dt = new DataTable();
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.Connection.Open();
            // Unlike GetCommentTemplateList, this returns only TemplateID and Body, as a DataTable
            // without Name.
            cmd.CommandText = "SELECT TemplateID, Body FROM hdCommentTemplates WHERE InstanceID=@InstanceID";
            cmd.Parameters.AddWithValue("@InstanceID", instanceId);
            SqlDataReader dr = cmd.ExecuteReader();
            // Load reads every row before the reader and connection are closed, so the returned
            // table stays usable afterwards.
            dt.Load(dr); 
            dr.Close();
            cmd.Connection.Close();
            return dt;
        }

        public static void DeleteCommentTemplateByID(int templateId)
        {
            SqlCommand cmd = DBUtils.GetNewCommandObject();
            cmd.Connection.Open();
            // Deletes by template id alone, without checking which instance owns it.
            cmd.CommandText = @"DELETE FROM hdCommentTemplates WHERE TemplateID=@TemplateID";
            cmd.Parameters.AddWithValue("@TemplateID", templateId);
            cmd.ExecuteNonQuery();
            cmd.Connection.Close();
        }
	}
}
