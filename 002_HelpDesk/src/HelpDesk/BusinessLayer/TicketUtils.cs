using NorviNix; namespace HelpDesk.BusinessLayer
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Linq;
	using System.Web;
	using System.Web.UI;
	using Dapper;

    /// <summary>
    /// Ticket operations over the hdIssues table and its dependent tables. Each method opens and
    /// closes its own connection, except those that take a caller's SqlCommand and restore its
    /// connection state.
    /// </summary>
    public static class TicketUtils
    {
        #region Static methods

        /// <summary>
        /// Gets priority description by priority
        /// </summary>
        /// <param name="priority">priority</param>
        /// <returns>priority description</returns>
        public static string GetPriorityDescription(TicketPriority priority)
        {
            // Values outside Low, Normal and High give an empty description.
            string priorityDescr = "";
            switch (priority)
            {
                case TicketPriority.Low:
                    priorityDescr = global::Resources.various.PriorityLow;
                    break;
                case TicketPriority.Normal:
                    priorityDescr = global::Resources.various.PriorityNormal;
                    break;
                case TicketPriority.High:
                    priorityDescr = global::Resources.various.PriorityHigh;
                    break;
            }
            return priorityDescr;
        }

        /// <summary>
        /// Checks permissions to view ticket by current user id
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <returns>true if has permissions, otherwise false</returns>
        public static bool CheckTicketViewPermissionsForCurrentUserId(int ticketId, bool allowKbView = false)
        {
            // user is admin
            if (User.IsCurrentUserAdmin())
            {
                return true; // admin has right to view all issues
            }

            // get categories that are allowed for user (current technician)
            string allowedCategories = GetAllowedCategoriesStringForCurrentTech();

            // check if user has sufficient rights to view detailed ticket
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (SqlCommand cmd = new SqlCommand { Connection = conn })
            {
                // The WHERE clause is assembled in pieces: the bracket opened after the IssueID
                // test is closed further down, after the optional category clause.
                cmd.CommandText = @"SELECT IssueID, PublishToKB FROM hdIssues
						WHERE IssueID=@IssueID
						AND (hdIssues.UserID=@UserID " + (allowKbView ? " OR PublishToKB=1 " : "") + " OR hdIssues.IssueID IN (SELECT IssueID FROM hdIssueSubscribers WHERE UserID=@UserID)";

                // An empty string means the technician has no category permissions, so only
                // ownership, subscription and, optionally, KB publication grant access.
                if (!string.IsNullOrEmpty(allowedCategories)) // if current tech has categories that can work with (or all issues)
                {
                    // The category list is a comma-separated id string from
                    // GetAllowedCategoriesStringForCurrentTech, placed directly into IN (...). It
                    // depends on that string holding only ids.
                    cmd.CommandText += "OR hdIssues.CategoryID IN (" + allowedCategories + ")";
                }
                cmd.CommandText += ")";
                cmd.Parameters.AddWithValue("@IssueID", ticketId);
                cmd.Parameters.AddWithValue("@UserID", User.CurrentUserID);

                conn.Open();
                object result = cmd.ExecuteScalar();
                conn.Close();
                // ExecuteScalar returns null when no row matches; any matching row means access is
                // granted.
                return !(result == null); // if has permissions - result must contain issueId
            }
        }

        /// <summary>
        /// Changes ticket category
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="categoryId">category id</param>
        /// <param name="changerUserId">user who changes category</param>
        public static void ChangeTicketCategory(int ticketId, int categoryId, int changerUserId)
        {
            object assignee;
            string catName;
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();
                cmd.CommandText = "UPDATE hdIssues SET CategoryID = " + categoryId + " WHERE IssueID=" + ticketId;
                cmd.ExecuteNonQuery();

                // get assignee id
                cmd.CommandText = "SELECT AssignedToUserID FROM hdIssues WHERE IssueID=" + ticketId;
                assignee = cmd.ExecuteScalar();

                // get category name
                cmd.CommandText = "SELECT Name FROM hdCategories WHERE CategoryID=" + categoryId;
                catName = cmd.ExecuteScalar() as string;
                cmd.Connection.Close();
            }

            string comment = global::Resources.various.ChangeCatMsg + ": " + catName;
            TicketComments.AddCommentToTicket(ticketId, changerUserId, comment, false, true);

            // notify only if the ticket has no assignee
            if (Settings.EmailNotificationsEnabled && assignee is DBNull)
            {
                string notification = TicketEventDescription.GetEventDescription(TicketEvents.NewTicket);
                SendNotifications.Send(ticketId, notification, NotificationType.CategoryChanged, changerUserId, true, null);
            }
        }

        /// <summary>
        /// Changes ticket priority
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="changerUserId">user who changes priority</param>
        /// <param name="priority">priority</param>
        public static void ChangeTicketPriority(int ticketId, int changerUserId, TicketPriority priority)
        {
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.CommandText = "UPDATE hdIssues SET Priority=@Priority WHERE IssueID=" + ticketId;
                cmd.Parameters.AddWithValue("@Priority", (int)priority);
                cmd.Connection.Open();
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();

                string comment = global::Resources.various.ChangePriorityMsg + ": " + GetPriorityDescription(priority);
                TicketComments.AddCommentToTicket(ticketId, changerUserId, comment, false, true);
            }
        }

        /// <summary>
        /// Adds new ticket to system
        /// </summary>
        /// <param name="userId">user id</param>
        /// <param name="categoryId">category id</param>
        /// <param name="subject">ticket subject</param>
        /// <param name="body">ticket body</param>
        /// <param name="priority">ticket priority</param>
        /// <returns>ticket id</returns>
        public static int AddNewTicket(int userId, int categoryId, string subject, string body, TicketPriority priority)
        {
            return AddNewTicket(userId, categoryId, subject, body, priority, Instance.CurrentInstanceID);
        }

        /// <summary>
        /// Adds new ticket to system
        /// </summary>
        /// <param name="userId">user id</param>
        /// <param name="categoryId">category id</param>
        /// <param name="subject">ticket subject</param>
        /// <param name="body">ticket body</param>
        /// <param name="priority">ticket priority</param>
        /// <param name="instanceId">instance id</param>
        /// <param name="processRules">false when the caller runs the TicketCreated rules itself, once it has set the rest</param>
        /// <param name="suppressConfirmation">true not to send the new-ticket confirmation to the submitter</param>
        /// <returns>ticket id</returns>
        public static int AddNewTicket(int userId, int categoryId, string subject, string body, TicketPriority priority, int instanceId, List<TicketAttachment> attachments = null, bool processRules = true, bool suppressConfirmation = false)
        {
            // check if create method called from API method
            if (userId == 0)
            {
                return 0;
            }

            // fit to DB
            string newSubject = (subject.Length > 100) ? subject.Substring(0, 100) : subject;
            newSubject = ((newSubject.Trim() == "") ? "(no subject)" : newSubject);

            int issueId;
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (SqlCommand cmd = new SqlCommand { Connection = conn })
            {
                cmd.CommandText =
                    @"INSERT INTO hdIssues (UserID, CategoryID, Subject, Body, Priority, InstanceID, IssueDate, LastUpdated)
						VALUES (@UserID, @CategoryID, @Subject, @Body, @Priority, @InstanceID, @IssueDate, @LastUpdated) SELECT @@IDENTITY";

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", userId);
                cmd.Parameters.AddWithValue("@CategoryID", categoryId);
                cmd.Parameters.AddWithValue("@Subject", newSubject);
                cmd.Parameters.AddWithValue("@Body", body);
                cmd.Parameters.AddWithValue("@Priority", (int)priority);
                cmd.Parameters.AddWithValue("@InstanceID", instanceId);
                cmd.Parameters.AddWithValue("@IssueDate", VariousUtils.GetCurrTime(instanceId));
                cmd.Parameters.AddWithValue("@LastUpdated", VariousUtils.GetCurrTime(instanceId));

                conn.Open();
                issueId = Convert.ToInt32(cmd.ExecuteScalar());

                // add the ticket submitter as a ticket subscriber
                cmd.Parameters.Clear();
                TicketSubscribers.AddSubscriber(issueId, userId, cmd);

                // release resource lock to avoid transaction blocked exceptions
                conn.Close();
            }

            // create comment that ticket was opened
            TicketComments.AddCommentToTicket(issueId, userId, TicketEventDescription.GetEventDescription(TicketEvents.NewTicket), false, true, null, true);
            if (attachments != null && attachments.Count > 0)
            {
                foreach (TicketAttachment attachment in attachments)
                {
                    Attachments.AddAttachment(issueId, userId, attachment, instanceId);
                }
            }

            Settings.InstanceSettings settings = Settings.GetParticularInstanceSettingsObject(instanceId);
            if (settings.EmailNotificationsEnabled && settings.SendTechniciansEmailOnNewIssue)
            {
                // The notification uses the original subject and body, not the trimmed subject
                // that was stored.
                string notification = TicketEventDescription.GetEventDescription(TicketEvents.NewTicket) + " - " + subject + "\n" + body;
                SendNotifications.Send(issueId, notification, NotificationType.NewIssueCreated, userId, attachments: attachments);
            }
            if (!suppressConfirmation)
                SendNewTicketConfirmation(issueId, userId, subject, body, instanceId);
            if (processRules)
                AutomationRule.ProcessRules(issueId, instanceId, TriggerType.TicketCreated);
            return issueId;
        }

        /// <summary>
        /// Gets allowed categories for current user (technician) as string
        /// </summary>
        /// <returns>allowed categories</returns>
        public static string GetAllowedCategoriesStringForCurrentTech()
        {
            string allowedCategories = "";

            // try to get data from session if app runs in ASP.NET environment
            if (HttpContext.Current != null)
            {
                // A cached string is returned even when it is empty; null means nothing is cached
                // or the entry has expired.
                allowedCategories = SessionExtender.GetWithTimeout(HttpContext.Current.Session, "allowedCategories") as string;
                if (allowedCategories != null)
                {
                    return allowedCategories;
                }
            }

            // data wasn't cached - go get it from DB
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();

                cmd.CommandText = "SELECT CategoryID FROM hdCategoryPermissions WHERE UserID=@UserID";
                cmd.Parameters.AddWithValue("@UserID", User.CurrentUserID);

                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Builds ",3,7,12" and the leading comma is removed below, giving "3,7,12".
                    allowedCategories += "," + reader[0];
                }
                reader.Close();

                cmd.Connection.Close();

                if (!string.IsNullOrEmpty(allowedCategories))
                {
                    allowedCategories = allowedCategories.Substring(1);
                }

                if (HttpContext.Current != null)
                {
                    // cache allowed categories in current session (only if it's external session)
                    SessionExtender.AddWithTimeout(HttpContext.Current.Session, "allowedCategories", allowedCategories, TimeSpan.FromMinutes(5));
                }
            }

            return allowedCategories;
        }

        /// <summary>
        /// Updates ticket
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="subject">subject</param>
        /// <param name="body">body</param>
        public static void UpdateTicket(int ticketId, string subject, string body)
        {
            // fit to DB
            string newBody = (body.Length > 4000) ? body.Substring(0, 4000) : body;
            string newSubject = (subject.Length > 100) ? subject.Substring(0, 100) : subject;

            var conn = new SqlConnection(DBUtils._connStr);
            var cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "UPDATE hdIssues SET Subject=@Subject, Body=@Body WHERE IssueID=@IssueID";

            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@IssueID", ticketId);
            cmd.Parameters.AddWithValue("@Subject", newSubject);
            cmd.Parameters.AddWithValue("@Body", newBody);

            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// Assigns ticket to user
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="assigneeId">assignee id; 0 removes the assignee</param>
        /// <param name="changerUserId">user who assigns (the current user when not given; 0 for the system)</param>
        public static void AssignTicketToUser(int ticketId, int assigneeId, int? changerUserId = null)
        {
            string assigneeName;
            int changerId = changerUserId ?? User.CurrentUserID;

            if (assigneeId == 0)
            {
                using (var conn = DBUtils.GetNewOpenConnection())
                    conn.Execute("UPDATE hdIssues SET AssignedToUserID=NULL WHERE IssueID=@IssueID", new { IssueID = ticketId });
                return;
            }

            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();
                cmd.CommandText = "UPDATE hdIssues SET AssignedToUserID = " + assigneeId + " WHERE IssueID=" + ticketId;
                cmd.ExecuteNonQuery();

                // change issues status to in process, if it is new
                int instanceId = TicketUtils.GetInstanceIdByTicketId(ticketId).Value;
                DateTime currTime = VariousUtils.GetCurrTime(instanceId);

                // Status 1 becomes 2 only for tickets still at 1. StartDate keeps its first value
                // when a ticket is reassigned.
                cmd.CommandText = "UPDATE hdIssues SET StatusID = 2, StartDate=IsNull(StartDate, @CurDate) WHERE StatusID=1 AND IssueID=" + ticketId;
                cmd.Parameters.AddWithValue("@CurDate", currTime);
                cmd.ExecuteNonQuery();

                // keep adding technician to the subscribers table to keep track of his issue counts
                TicketSubscribers.AddSubscriber(ticketId, assigneeId, cmd);

                // get user name
                assigneeName = User.GetUserNameById(assigneeId, cmd);

                // close the connection here so it will not be blocked when calling create comment
                cmd.Connection.Close();
            }

            string comment = TicketEventDescription.GetEventDescription(TicketEvents.TechAssigned) + " " + assigneeName;
            TicketComments.AddCommentToTicket(ticketId, changerId, comment, false, true);

            // notify assignee if he is not taking the ticket he just made a submitt
            if (Settings.EmailNotificationsEnabled && changerId != assigneeId)
            {
                SendNotifications.Send(ticketId, comment, NotificationType.TechnicianAssigned, changerId);
            }
        }

        /// <summary>
        /// Deletes issue by id
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        public static void DeleteIssue(int ticketId)
        {
            var conn = new SqlConnection(DBUtils._connStr);
            var cmd = new SqlCommand();
            cmd.Connection = conn;
            // Nine deletes run on one connection, so the command timeout is raised above the
            // default for tickets with many comments or attachments.
            cmd.CommandTimeout = 60;

            cmd.Parameters.AddWithValue("@IssueID", ticketId);

            conn.Open();
            cmd.CommandText = "DELETE FROM hdComments WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "DELETE FROM hdIssueSchedule WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            // A scheduled ticket row is removed whether this ticket was the generated one or its
            // source, so neither side is left pointing at a deleted ticket.
            cmd.CommandText = "DELETE FROM hdScheduledIssues WHERE ScheduledIssueID=@IssueID OR OriginalIssueID=@IssueID";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "DELETE FROM hdLinkedIssues WHERE Issue1ID=@IssueID OR Issue2ID=@IssueID";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "DELETE FROM hdFileAttachments WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "DELETE FROM hdIssueSubscribers WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "DELETE FROM hdCustomFieldValues WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "DELETE FROM hdIssueViewHistory WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "DELETE FROM hdMergedIssues WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            // The hdIssues row goes last, after every table that references the ticket by IssueID
            // has been cleared.
            cmd.CommandText = "DELETE FROM hdIssues WHERE IssueID=@IssueID";
            cmd.ExecuteNonQuery();

            conn.Close();
        }

        /// <summary>
        /// Merges tickets
        /// </summary>
        /// <param name="ticketIds">ticket ids</param>
        public static void MergeTickets(List<int> ticketIds, int userId)
        {
            if (ticketIds.Count < 2) // nothing to merge
            {
                return;
            }

            // sort the ticket ids first
            ticketIds.Sort();
            // take the first one as merger id
            int mergerId = ticketIds[0];
            // Merges run one at a time, each on its own connection, with no surrounding
            // transaction, so a failure partway leaves earlier merges done.
            foreach (var ticketId in ticketIds)
            {
                if (ticketId != mergerId)
                {
                    MergeTickets(ticketId, mergerId);
                }
            }

            TicketComments.AddCommentToTicket(mergerId, userId, "ticket was combined", true, true);
        }

        /// <summary>
        /// Merge tickets for purpose of solving issue
        /// </summary>
        /// <param name="ticketIdOld">Old ticket id</param>
        /// <param name="ticketIdNew">New ticket id</param>
        private static void MergeTickets(int ticketIdOld, int ticketIdNew)
        {
            // merge
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (var cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection = conn;
                cmd.CommandTimeout = 60;

                cmd.Parameters.AddWithValue("@IssueIDOld", ticketIdOld);
                cmd.Parameters.AddWithValue("@IssueIDNew", ticketIdNew);

                conn.Open();

                // check ids first
                cmd.CommandText = "SELECT IssueID FROM hdIssues WHERE IssueID=@IssueIDOld";
                object idOld = cmd.ExecuteScalar();
                cmd.CommandText = "SELECT IssueID FROM hdIssues WHERE IssueID=@IssueIDNew";
                object idNew = cmd.ExecuteScalar();
                // If either ticket no longer exists nothing is moved, but the old ticket is still
                // deleted below.
                if (idOld != null && idNew != null)
                {
                    // update the comments links
                    cmd.CommandText = "UPDATE hdComments SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld";
                    cmd.ExecuteNonQuery();

                    // add link to merged issue
                    cmd.CommandText = "UPDATE hdMergedIssues SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld";
                    cmd.ExecuteNonQuery();

                    // Records the old id as merged into the new one; FindMergedTicketId reads this
                    // row after the old ticket is deleted.
                    cmd.CommandText = "INSERT INTO hdMergedIssues (IssueID, IssueMergedID) VALUES(@IssueIDNew, @IssueIDOld)";
                    cmd.ExecuteNonQuery();

                    // update file attachment links
                    cmd.CommandText = "UPDATE hdFileAttachments SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld";
                    cmd.ExecuteNonQuery();

                    // move subscribers to the new ticket
                    cmd.CommandText = "UPDATE hdIssueSubscribers SET IssueID=@IssueIDNew WHERE IssueID=@IssueIDOld "
                                    + "AND UserID NOT IN (SELECT UserID FROM hdIssueSubscribers WHERE IssueID=@IssueIDNew)";
                    cmd.ExecuteNonQuery();

                    // keep the body of the old ticket
                    cmd.CommandText = "UPDATE hdIssues SET Body=Body + ' [hr] ' + (SELECT Body FROM hdIssues WHERE IssueID=@IssueIDOld) WHERE IssueID=@IssueIDNew";
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }

            // delete issue
            DeleteIssue(ticketIdOld);
        }

        /// <summary>
        /// Finds merged ticket
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <returns>merged ticket</returns>
        public static int FindMergedTicketId(int ticketId)
        {
            using (var conn = DBUtils.GetNewConnection())
            using (var cmd = DBUtils.GetNewCommandObject(conn))
            {
                cmd.CommandText = "SELECT IssueID FROM hdMergedIssues WHERE IssueMergedID=@IssueID";
                cmd.Parameters.AddWithValue("@IssueID", ticketId);

                conn.Open();
                object result = cmd.ExecuteScalar();
                conn.Close();

                if (result == null)
                {
                    return ticketId;
                }

                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Link tickets
        /// </summary>
        /// <param name="ticketIds">ticket ids</param>
        public static void LinkTickets(List<int> ticketIds)
        {
            if (ticketIds.Count < 2) // nothing to link
            {
                return;
            }

            // sort the ticket ids first
            ticketIds.Sort();

            // take the first one as link source
            int ticketId1 = ticketIds[0];

            foreach (var ticketId in ticketIds)
            {
                if (ticketId != ticketId1)
                {
                    LinkTickets(ticketId, ticketId1);
                }
            }
        }

        /// <summary>
        /// Links two tickets
        /// </summary>
        /// <param name="ticket1Id">first ticket id</param>
        /// <param name="ticket2Id">second ticket id</param>
        private static void LinkTickets(int ticket1Id, int ticket2Id)
        {
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();

                // Deleting before inserting keeps a single row per ordered pair when the same
                // tickets are linked again.
                cmd.CommandText = "DELETE FROM hdLinkedIssues WHERE Issue1ID=@Issue1ID AND Issue2ID=@Issue2ID";
                cmd.Parameters.AddWithValue("@Issue1ID", ticket1Id);
                cmd.Parameters.AddWithValue("@Issue2ID", ticket2Id);
                cmd.ExecuteNonQuery();

                cmd.CommandText = "INSERT INTO hdLinkedIssues (Issue1ID, Issue2ID) VALUES (@Issue1ID, @Issue2ID)";
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();
            }
        }

        /// <summary>
        /// Reopen the ticket
        /// </summary>
        /// <param name="ticketId">ticked id</param>
        public static void ReOpenIssue(int ticketId, int userIdReopened, bool suppressEmailNotification = false)
        {
            string reopen = TicketEventDescription.GetEventDescription(TicketEvents.ReopenTicket);
            string fromUserName = "";

            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();

                // Only tickets with status 3 are reopened; any other status returns without
                // changing the ticket or adding a comment.
                cmd.CommandText = "SELECT StatusID FROM hdIssues WHERE StatusID=3 AND IssueID=" + ticketId;
                SqlDataReader dr = cmd.ExecuteReader();
                if (!dr.Read())
                {
                    dr.Close();
                    cmd.Connection.Close();
                    return;
                }

                dr.Close();

                // set the ticket status to OPEN and reset the resolved ticket date field
                cmd.CommandText = string.Format("UPDATE hdIssues SET StatusID=2, ResolvedDate=NULL WHERE IssueID={0}", ticketId);
                cmd.ExecuteNonQuery();

                cmd.CommandText = "SELECT UserName FROM hdUsers WHERE UserID=" + userIdReopened;
                object result = cmd.ExecuteScalar();
                fromUserName = (result == null) ? "" : result.ToString();

                cmd.Connection.Close();
            }
            TicketComments.AddCommentToTicket(ticketId, userIdReopened, fromUserName + ": " + reopen, true, suppressEmailNotification, null, false, userIdReopened);
        }

        /// <summary>
        /// Close the ticket
        /// </summary>
        /// <param name="ticketId">ticked id</param>
        public static void CloseIssue(int ticketId, int userIdClosed, int? instanceId = null, bool suppressNotification = false)
        {
            // get instance id
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (SqlCommand cmd = new SqlCommand { Connection = conn })
            {
                conn.Open();

                // When the instance is not passed it is read from the ticket. A missing ticket
                // gives null, which Convert.ToInt32 turns into 0.
                if (instanceId == null)
                {
                    cmd.CommandText = "SELECT InstanceID FROM hdIssues WHERE IssueID=" + ticketId;
                    instanceId = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Closing is refused with an exception before any update while mandatory custom
                // fields are empty.
                if (!CustomFields.CheckMandatoryFieldsForTicket(ticketId, instanceId.Value, conn))
                {
                    conn.Close();
                    throw new System.ApplicationException("Cannot close the ticket: please fill all the mandatory custom fields first.");
                }

                // close issue
                cmd.CommandText = "UPDATE hdIssues SET StatusID=3, ResolvedDate=@ResolvedDate WHERE IssueID =" + ticketId;
                cmd.Parameters.AddWithValue("@ResolvedDate", VariousUtils.GetCurrTime(instanceId.Value));
                cmd.ExecuteNonQuery();

                // get full user name
                cmd.CommandText = "SELECT FirstName, LastName, UserName FROM hdUsers WHERE UserID=@UserID";
                cmd.Parameters.AddWithValue("@UserID", userIdClosed);
                SqlDataReader drUser = cmd.ExecuteReader();
                string userName = "";
                if (drUser.Read())
                {
                    userName = User.GetUserFullName(drUser["UserName"], drUser["FirstName"], drUser["LastName"]);
                }
                drUser.Close();
                conn.Close();
            }

            string comment = TicketEventDescription.GetEventDescription(TicketEvents.CloseTicket);
            // The close comment's mail is suppressed if the caller asks for it or the instance
            // disables close notifications.
            TicketComments.AddCommentToTicket(ticketId, userIdClosed, comment, false, suppressNotification || Settings.GetParticularInstanceSettingsObject(instanceId.Value).DisableCloseNotification,
                null, false, userIdClosed);
            AutomationRule.ProcessRules(ticketId, instanceId.Value, TriggerType.TicketClosed);
        }

        /// <summary>
        /// Takeover issue by user
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="userId">user id</param>
        /// <param name="instanceId">instance whose time is used for the start date (server time when not given)</param>
        public static void TakeoverTicket(int ticketId, int userId, int? instanceId = null)
        {
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();

                // Taking over sets status 2 from any status, closed included, unlike
                // AssignTicketToUser, which only moves status 1.
                cmd.CommandText = @"UPDATE hdIssues SET StatusID = 2, AssignedToUserID = @AssignedToUserID, StartDate=IsNull(StartDate,@curdate)
				WHERE IssueID = @IssueID";
                cmd.Parameters.AddWithValue("@AssignedToUserID", userId);
                // Without an instance this uses the parameterless current time, not an
                // instance-specific time as the other methods do.
                cmd.Parameters.AddWithValue("@curdate", instanceId.HasValue ? VariousUtils.GetCurrTime(instanceId.Value) : VariousUtils.GetCurrTime());
                cmd.Parameters.AddWithValue("@IssueID", ticketId);

                cmd.ExecuteNonQuery();

                // keep adding technician to the subscribers table to keep track of his issue counts
                TicketSubscribers.AddSubscriber(ticketId, userId, cmd);

                cmd.Connection.Close();
            }

            string comment = TicketEventDescription.GetEventDescription(TicketEvents.TakeTicket);
            TicketComments.AddCommentToTicket(ticketId, userId, comment, false, true, null, false, userId);
        }

        /// <summary>
        ///  Changes ticket submitter 
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="userId">user id</param>
        public static void ChangeTicketSubmitter(int ticketId, int userId)
        {
            string fromUserName, userFullName;

            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();

                cmd.CommandText = "UPDATE hdIssues SET UserID = " + userId + " WHERE IssueID=" + ticketId;
                cmd.ExecuteNonQuery();

                // keep track of ticket status
                TicketSubscribers.AddSubscriber(ticketId, userId, cmd);

                // get newly added user name
                fromUserName = User.GetUserNameById(userId, cmd);

                // get user full name
                cmd.CommandText = "SELECT FirstName, LastName, UserName FROM hdUsers WHERE UserID=@UserID";
                // The comment names the current user, who made the change, not the new submitter
                // whose id is userId.
                cmd.Parameters.AddWithValue("@UserID", User.CurrentUserID);
                SqlDataReader drUser = cmd.ExecuteReader();
                // The reader is not closed here; closing the connection on the next line ends it.
                userFullName = (drUser.Read()) ? User.GetUserFullName(drUser["UserName"], drUser["FirstName"], drUser["LastName"]) : "";
                cmd.Connection.Close();
            }
            string comment = userFullName + ": submitter has been changed to " + fromUserName;
            TicketComments.AddCommentToTicket(ticketId, User.CurrentUserID, comment, true, true, null, false, User.CurrentUserID);
        }

        /// <summary>
        /// Disables escalations for ticket
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        public static void DisableTicketEscalations(int ticketId)
        {
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (SqlCommand cmd = new SqlCommand { Connection = conn })
            {
                conn.Open();

                // disable escalations
                cmd.CommandText = string.Format("UPDATE hdIssues SET EscalationsDisabled=1 WHERE IssueID = {0}", ticketId);
                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Publish ticket to the KB as soon as it's resolved
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="forTechsOnly">if true, only techs can see this KB article</param>
        public static void PublishTicketToKB(int ticketId, bool forTechsOnly)
        {
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (SqlCommand cmd = new SqlCommand { Connection = conn })
            {
                cmd.CommandText = "UPDATE hdIssues SET PublishToKB=1, KBForTechsOnly=@KBForTechsOnly WHERE IssueID=" + ticketId;
                cmd.Parameters.AddWithValue("@KBForTechsOnly", forTechsOnly);

                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Enables escalations for ticket
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        public static void EnableTicketEscalations(int ticketId)
        {
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (SqlCommand cmd = new SqlCommand { Connection = conn })
            {
                conn.Open();
                // enable escalations
                cmd.CommandText = string.Format("UPDATE hdIssues SET EscalationsDisabled=0 WHERE IssueID = {0}", ticketId);
                cmd.ExecuteNonQuery();

                conn.Close();
            }
        }

        /// <summary>
        /// Adds comment to issue and send emails
        /// </summary>
        /// <param name="issueID">The id of the issue to which is added the comment</param>
        /// <param name="fromUserId">The user id of the person that creates this comment</param>
        /// <param name="comment">The body of the comment</param>
        /// <param name="forTechsOnly">Whether or not the comment can be viewed by the submitter</param>
        /// <param name="suppressNotification">Suppress email notification</param>
        [Obsolete("use TicketComments.AddCommentToTicket")]
        public static void AddCommentToIssue(int issueID, int fromUserId, string comment, bool forTechsOnly, bool suppressNotification, List<int> recipientIds, bool suppressLastUpdatedWrite, int? originatorUserId = null, bool isSystem = false)
        {
            TicketComments.AddCommentToTicket(issueID, fromUserId, comment, forTechsOnly, suppressNotification, 
                recipientIds, suppressLastUpdatedWrite, originatorUserId, isSystem);
        }
        
        /// <summary>
        /// Deletes comment by it's ID
        /// </summary>
        /// <param name="commentId">id of the comment to be deleted</param>
        [Obsolete("use TicketComments.DeleteCommentByID")]
        public static void DeleteCommentByID(int commentId)
        {
            TicketComments.DeleteCommentByID(commentId);
        }

        public static string GetIssueUrl(int issueID)
        {
            // An empty string is returned when the application URL is not known. The relative page
            // is resolved against the base URL, so the base must end with a slash to keep its last
            // path segment.
            string url = VariousUtils.GetAndCacheApplicationURL(HttpContext.Current);
            if (url == null)
            {
                return "";
            }
            Uri appUrl = new Uri(url);
            Uri resultUri = new Uri(appUrl, "ViewIssue.aspx?IssueID=" + issueID);
            return resultUri.ToString();
        }

        public static string GetIssueUrl(int issueID, int instanceId)
        {
            // Works outside a request by using the instance's configured URL rather than the
            // current HttpContext.
            string url = VariousUtils.GetApplicationURL(instanceId);
            if (string.IsNullOrEmpty(url))
                return "";
            Uri appUrl = new Uri(url);
            Uri resultUri = new Uri(appUrl, "ViewIssue.aspx?IssueID=" + issueID);
            return resultUri.ToString();
        }

        /// <summary>
        /// Ticket URL for an instance; a comment id other than 0 adds the comment's anchor
        /// </summary>
        public static string GetIssueUrl(int issueID, int instanceId, int commentId)
        {
            string url = GetIssueUrl(issueID, instanceId);
            if (url == "" || commentId == 0)
                return url;
            return url + "#comment" + commentId;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Updates ticket view history for user
        /// </summary>
        /// <param name="cmd">sql command</param>
        /// <param name="userId">user id</param>
        /// <param name="issueId">issue id</param>
        public static void UpdateViewHistory(SqlCommand cmd, int userId, int issueId)
        {
            // A connection the caller opened stays open; one opened here is closed before
            // returning. The same rule holds in GetLinkedTickets and GetRecentlyViewTickets.
            bool externalConnOpen = (cmd.Connection.State == ConnectionState.Open);
            if (!externalConnOpen)
            {
                cmd.Connection.Open();
            }

            // Parameters from the caller's earlier use of the command are cleared to avoid
            // duplicate names.
            cmd.Parameters.Clear();

            cmd.CommandText = "select UserID from hdIssueViewHistory WHERE IssueID=@IssueID AND UserID=@UserID";
            cmd.Parameters.AddWithValue("@UserID", userId);
            cmd.Parameters.AddWithValue("@IssueID", issueId);
            // Each user keeps at most ten view-history rows. A repeat view only refreshes
            // ViewDate.
            object viewed = cmd.ExecuteScalar();

            if (viewed != null)
            {
                cmd.CommandText = "UPDATE hdIssueViewHistory SET ViewDate=getdate() WHERE IssueID=@IssueID AND UserID=@UserID";
                cmd.ExecuteNonQuery();
            }
            else
            {
                cmd.CommandText = "SELECT MIN(ViewDate), COUNT(IssueID) FROM hdIssueViewHistory WHERE UserID=@UserID";
                SqlDataReader dr = cmd.ExecuteReader();
                dr.Read();
                object minDate = dr[0];
                int cnt = Convert.ToInt32(dr[1]);
                dr.Close();

                // When the user already has ten rows, the oldest is dropped before the insert.
                // Every row sharing that earliest ViewDate is deleted.
                if (cnt == 10)
                {
                    // delete the old entry 
                    cmd.CommandText = "DELETE FROM hdIssueViewHistory WHERE UserID=@UserID AND ViewDate=@ViewDate";
                    cmd.Parameters.AddWithValue("@ViewDate", minDate);
                    cmd.ExecuteNonQuery();
                }

                // insert new entry
                cmd.CommandText = "INSERT INTO hdIssueViewHistory (UserID, IssueID) VALUES (@UserID, @IssueID)";
                cmd.ExecuteNonQuery();
            }

            if (!externalConnOpen)
            {
                cmd.Connection.Close();
            }
        }

        /// <summary>
        /// Gets linked (related) tickets
        /// </summary>
        /// <param name="ticketId">ticket id</param>
        /// <param name="cmd">command</param>
        /// <returns>linked tickets</returns>
        public static DataTable GetLinkedTickets(int ticketId, SqlCommand cmd)
        {
            bool externalConnOpen = (cmd.Connection.State == ConnectionState.Open);
            if (!externalConnOpen)
            {
                cmd.Connection.Open();
            }
            DataTable tickets = new DataTable();

            cmd.Parameters.Clear();
            // Links are stored in one direction only, so both columns are matched and the ticket
            // itself is excluded from the result.
            cmd.CommandText = @"SELECT hdIssues.IssueID, hdIssues.Subject
				FROM hdLinkedIssues
				INNER JOIN hdIssues on hdLinkedIssues.Issue2ID = hdIssues.IssueID or hdLinkedIssues.Issue1ID = hdIssues.IssueID
				WHERE (hdLinkedIssues.Issue1ID=@IssueID OR hdLinkedIssues.Issue2ID=@IssueID) AND hdIssues.IssueID<>@IssueID";
            cmd.Parameters.AddWithValue("@IssueID", ticketId);

            SqlDataReader dr = cmd.ExecuteReader();
            tickets.Load(dr);
            dr.Close();

            cmd.Parameters.Clear();

            if (!externalConnOpen)
            {
                cmd.Connection.Close();
            }

            return tickets;
        }

        /// <summary>
        /// Gets recently viewed tickets by user
        /// </summary>
        /// <param name="cmd">sql command</param>
        /// <param name="userId">user id</param>
        /// <returns>recently viewed tickets by user</returns>
        public static DataTable GetRecentlyViewTickets(SqlCommand cmd, int userId)
        {
            bool externalConnOpen = (cmd.Connection.State == ConnectionState.Open);
            if (!externalConnOpen)
            {
                cmd.Connection.Open();
            }

            DataTable tickets = new DataTable();

            cmd.Parameters.Clear();
            // Newest views come first; ORDER BY 3 sorts on ViewDate.
            cmd.CommandText = @"SELECT hdIssues.IssueID, hdIssues.Subject, hdIssueViewHistory.ViewDate
				FROM hdIssues
				INNER JOIN hdIssueViewHistory ON hdIssueViewHistory.IssueID=hdIssues.IssueID
				WHERE hdIssueViewHistory.UserID=@UserID
				ORDER BY 3 DESC";
            cmd.Parameters.AddWithValue("@UserID", userId);

            SqlDataReader dr = cmd.ExecuteReader();
            tickets.Load(dr);
            dr.Close();

            cmd.Parameters.Clear();

            if (!externalConnOpen)
            {
                cmd.Connection.Close();
            }

            return tickets;
        }

        /// <summary>
        /// Gets instance id by issue id
        /// </summary>
        /// <param name="issueId">ticket (issue) id</param>
        /// <returns>instance id</returns>
        internal static int? GetInstanceIdByTicketId(int issueId)
        {
            int? instanceid;
            using (var conn = new SqlConnection(DBUtils._connStr))
            using (SqlCommand cmd = new SqlCommand { Connection = conn })
            {
                conn.Open();
                cmd.CommandText = string.Format("SELECT InstanceID FROM hdIssues WHERE IssueID = {0}", issueId);
                var result = cmd.ExecuteScalar();
                // An IssueID with no row, or a NULL InstanceID, gives null rather than an
                // exception.
                instanceid = result as int?;
                conn.Close();
            }

            return instanceid;
        }

        /// <summary>
        /// Changes ticket due date
        /// </summary>
        /// <param name="issueId">ticket (issue) id</param>
        /// <param name="userId">user id</param>
        /// <param name="dueDate">due date</param>
        internal static void ChangeTicketDueDate(int issueId, int userId, DateTime? dueDate)
        {
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.CommandText = "UPDATE hdIssues SET DueDate=@DueDate WHERE IssueID=" + issueId;
                // A null due date clears the column and adds the "removed" comment instead of a
                // date.
                cmd.Parameters.AddWithValue("@DueDate", (dueDate == null) ? (object)DBNull.Value : dueDate.Value);
                cmd.Connection.Open();
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();

                var strDueDate = dueDate == null ? global::Resources.various.RemoveDueDateMsg : String.Format("{0}: {1}", global::Resources.various.ChangeDueDateMsg, dueDate.Value.ToShortDateString());
                TicketComments.AddCommentToTicket(issueId, userId, strDueDate, false, true);
            }
        }

        /// <summary>
        /// Adds new ticket to system, with the options of the new-ticket form
        /// </summary>
        /// <param name="submittedByUserId">user who submitted the ticket on behalf of userId (null if userId did)</param>
        /// <param name="dueDate">due date, or null</param>
        /// <param name="customFields">custom field values by field id, or null</param>
        /// <param name="recipients">recipients of the message the ticket came from, stored with its first comment</param>
        /// <param name="emailHeaders">headers of the message the ticket came from, stored with its first comment</param>
        /// <param name="suppressConfirmation">true not to send the new-ticket confirmation to the submitter</param>
        /// <returns>ticket id</returns>
        public static int AddNewTicket(int userId, int categoryId, string subject, string body, TicketPriority priority, int instanceId, List<TicketAttachment> attachments,
            int? submittedByUserId, DateTime? dueDate, Dictionary<int, object> customFields, string recipients, string emailHeaders, bool suppressConfirmation)
        {
            int issueId = AddNewTicket(userId, categoryId, subject, body, priority, instanceId, attachments, false, suppressConfirmation);
            if (issueId == 0)
            {
                return 0;
            }

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                if (submittedByUserId.HasValue)
                {
                    conn.Execute("INSERT INTO hdOnBehalfIssues (IssueID, SubmittedByUserID) VALUES (@IssueID, @SubmittedByUserID)",
                        new { IssueID = issueId, SubmittedByUserID = submittedByUserId.Value });
                    TicketSubscribers.AddSubscriber(issueId, submittedByUserId.Value);
                }

                if (dueDate.HasValue)
                {
                    conn.Execute("UPDATE hdIssues SET DueDate=@DueDate WHERE IssueID=@IssueID", new { DueDate = dueDate.Value, IssueID = issueId });
                }

                if (recipients != null || emailHeaders != null)
                {
                    conn.Execute(@"UPDATE hdComments SET Recipients=@Recipients, EmailHeaders=@EmailHeaders
                        WHERE CommentID=(SELECT MIN(CommentID) FROM hdComments WHERE IssueID=@IssueID)",
                        new { Recipients = recipients, EmailHeaders = emailHeaders, IssueID = issueId });
                }
            }

            if (customFields != null)
            {
                foreach (var field in customFields)
                {
                    CustomFields.SetFieldValue(issueId, field.Key, field.Value);
                }
            }

            // the rules run once the custom fields are set, so that their conditions can see them
            AutomationRule.ProcessRules(issueId, instanceId, TriggerType.TicketCreated);
            return issueId;
        }

        /// <summary>
        /// Sends the submitter the instance's new-ticket confirmation (NewIssueConfirmationSubj/Body, where
        /// #Subject#, #Body# and #URL# are replaced), when notifications are on and a template is set.
        /// The subject carries "#Ticket#id:" so that replies by mail go to the ticket.
        /// </summary>
        private static void SendNewTicketConfirmation(int issueId, int userId, string subject, string body, int instanceId)
        {
            Settings.InstanceSettings settings = Settings.GetParticularInstanceSettingsObject(instanceId);
            string confirmSubj = settings.NewIssueConfirmationSubj;
            string confirmBody = settings.NewIssueConfirmationBody;
            if (!settings.EmailNotificationsEnabled
                || string.IsNullOrEmpty(confirmSubj) || string.IsNullOrEmpty(confirmBody))
            {
                return;
            }

            // the rules of the other mails about a ticket (SendNotifications): no disabled users, users who
            // turned e-mail off or addresses that don't parse; sent from the category's FromAddress
            dynamic submitter;
            using (var conn = DBUtils.GetNewOpenConnection())
                submitter = conn.Query(@"SELECT hdUsers.Email, hdUsers.SendEmail, hdUsers.Disabled, hdCategories.FromAddress
                    FROM hdIssues INNER JOIN hdUsers ON hdUsers.UserID=@UserID
                    LEFT JOIN hdCategories ON hdCategories.CategoryID=hdIssues.CategoryID WHERE hdIssues.IssueID=@IssueID",
                    new { UserID = userId, IssueID = issueId }).FirstOrDefault();
            if (submitter == null || submitter.Disabled || !submitter.SendEmail || !AsyncSendMail.MailAddressTryParse(submitter.Email))
            {
                return;
            }

            string url = GetIssueUrl(issueId, instanceId);
            confirmSubj = confirmSubj.Replace("#Subject#", subject).Replace("#URL#", url);
            confirmBody = confirmBody.Replace("#Subject#", subject).Replace("#Body#", body).Replace("#URL#", url);
            SendMail.Send(new string[] { submitter.Email }, "#Ticket#" + issueId + ": " + confirmSubj, confirmBody, "", instanceId,
                false, null, submitter.FromAddress);
        }

        /// <summary>
        /// Gets the main fields of a ticket
        /// </summary>
        /// <returns>the ticket, or null if there is no such ticket</returns>
        public static TicketBasicInfo GetTicketBasicInfo(int ticketId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<TicketBasicInfo>(@"SELECT IssueID AS TicketID, InstanceID, UserID, CategoryID, StatusID, Subject,
                        IssueDate, DueDate, LastUpdated, Priority
                    FROM hdIssues WHERE IssueID=@IssueID", new { IssueID = ticketId }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Checks that a ticket exists in an instance
        /// </summary>
        public static bool TicketExists(int ticketId, int instanceId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<int>("SELECT COUNT(IssueID) FROM hdIssues WHERE IssueID=@IssueID AND InstanceID=@InstanceID",
                    new { IssueID = ticketId, InstanceID = instanceId }).First() > 0;
            }
        }

        /// <summary>
        /// True if the user is an administrator or has permissions for the category
        /// </summary>
        public static bool IsTechInCategory(int userId, int categoryId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<int>(@"SELECT COUNT(UserID) FROM hdUsers WHERE UserID=@UserID
                    AND (IsAdministrator=1 OR UserID IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID=@CategoryID))",
                    new { UserID = userId, CategoryID = categoryId }).First() > 0;
            }
        }

        /// <summary>
        /// Sets a ticket's status and logs the status name as a system comment (no notification)
        /// </summary>
        public static void ChangeStatus(int ticketId, int statusId, int userId)
        {
            string statusName;
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute("UPDATE hdIssues SET StatusID=@StatusID WHERE IssueID=@IssueID", new { StatusID = statusId, IssueID = ticketId });
                statusName = conn.Query<string>("SELECT Name FROM hdStatus WHERE StatusID=@StatusID", new { StatusID = statusId }).FirstOrDefault();
            }
            TicketComments.AddCommentToTicket(ticketId, userId, statusName, false, true, null, false, null, true, null);
        }

        /// <summary>
        /// Copies a ticket (submitter, category, subject, body, priority, custom field values and tags) to a new ticket
        /// </summary>
        /// <returns>the new ticket id, 0 if there is no such ticket</returns>
        public static int CloneTicket(int ticketId)
        {
            var ticket = GetTicketBasicInfo(ticketId);
            if (ticket == null)
            {
                return 0;
            }

            string body;
            using (var conn = DBUtils.GetNewOpenConnection())
                body = conn.Query<string>("SELECT Body FROM hdIssues WHERE IssueID=@IssueID", new { IssueID = ticketId }).FirstOrDefault() ?? "";

            int newId = AddNewTicket(ticket.UserID, ticket.CategoryID, ticket.Subject, body, ticket.Priority, ticket.InstanceID);
            if (newId == 0)
            {
                return 0;
            }

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute(@"INSERT INTO hdCustomFieldValues (IssueID, FieldID, Value)
                    SELECT @NewIssueID, FieldID, Value FROM hdCustomFieldValues WHERE IssueID=@IssueID", new { NewIssueID = newId, IssueID = ticketId });
                conn.Execute(@"INSERT INTO hdIssueTags (TagID, IssueID)
                    SELECT TagID, @NewIssueID FROM hdIssueTags WHERE IssueID=@IssueID", new { NewIssueID = newId, IssueID = ticketId });
            }
            return newId;
        }

        /// <summary>
        /// Removes the link between two tickets, whichever way it was stored
        /// </summary>
        public static void UnlinkTickets(int ticketId, int linkedTicketId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute(@"DELETE FROM hdLinkedIssues WHERE (Issue1ID=@Issue1ID AND Issue2ID=@Issue2ID) OR (Issue1ID=@Issue2ID AND Issue2ID=@Issue1ID)",
                    new { Issue1ID = ticketId, Issue2ID = linkedTicketId });
            }
        }

        /// <summary>
        /// Gets the ticket's assignee
        /// </summary>
        /// <returns>assignee id, or null if the ticket has none</returns>
        public static int? GetTicketAssigneeId(int ticketId)
        {
            int? assigneeId;
            using (var conn = DBUtils.GetNewOpenConnection())
                assigneeId = conn.Query<int?>("SELECT AssignedToUserID FROM hdIssues WHERE IssueID=@IssueID", new { IssueID = ticketId }).FirstOrDefault();
            return assigneeId == 0 ? null : assigneeId;
        }

        /// <summary>
        /// Gets the date of the ticket's last modification (DateTime.MinValue if there is no such ticket)
        /// </summary>
        public static DateTime GetTicketLastUpdated(int ticketId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
                return conn.Query<DateTime?>("SELECT LastUpdated FROM hdIssues WHERE IssueID=@IssueID", new { IssueID = ticketId }).FirstOrDefault() ?? DateTime.MinValue;
        }

        /// <summary>
        /// Clears the "waiting for reply" marks a ticket shows to technicians
        /// </summary>
        public static void RemoveBadges(int ticketId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
                conn.Execute("UPDATE hdIssues SET UpdatedByUser=0, UpdatedForTechView=0 WHERE IssueID=@IssueID", new { IssueID = ticketId });
        }

        /// <summary>
        /// Updates the current user's view history of a ticket (nothing outside a request or for anonymous users)
        /// </summary>
        public static void UpdateViewHistory(int ticketId, HttpContext context)
        {
            if (context == null || context.Session == null)
            {
                return;
            }
            int userId = UserUtils.CurrentUserID;
            if (userId == 0)
            {
                return;
            }
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                UpdateViewHistory(cmd, userId, ticketId);
            }
        }

        /// <summary>
        /// Gets linked (related) tickets, with TicketID, Subject and StatusID
        /// </summary>
        public static IEnumerable<TicketBasicInfo> GetLinkedTickets(int ticketId, SqlConnection conn)
        {
            bool externalConnOpen = (conn.State == ConnectionState.Open);
            if (!externalConnOpen)
            {
                conn.Open();
            }

            var tickets = conn.Query<TicketBasicInfo>(@"SELECT hdIssues.IssueID AS TicketID, hdIssues.Subject, hdIssues.StatusID
				FROM hdLinkedIssues
				INNER JOIN hdIssues on hdLinkedIssues.Issue2ID = hdIssues.IssueID or hdLinkedIssues.Issue1ID = hdIssues.IssueID
				WHERE (hdLinkedIssues.Issue1ID=@IssueID OR hdLinkedIssues.Issue2ID=@IssueID) AND hdIssues.IssueID<>@IssueID", new { IssueID = ticketId });

            if (!externalConnOpen)
            {
                conn.Close();
            }
            return tickets;
        }

        /// <summary>
        /// Gets the categories of an instance (-1 for the current one) in display order. The permission
        /// kinds are for the current user; administrators have every permission.
        /// </summary>
        public static IEnumerable<TicketCategory> GetCategories(int instanceId, CategoriesListType type)
        {
            if (instanceId == -1)
            {
                instanceId = Instance.CurrentInstanceID;
            }

            string q = @"SELECT hdCategories.CategoryID, hdCategories.Name, hdCategories.SectionID, hdSections.Name AS Section,
					ISNULL(hdSections.Name + ' \ ','') + hdCategories.Name AS NameWithSection, ISNULL(hdSections.OrderByNumber, -10000) AS SectionOrder,
					hdCategories.ForTechsOnly
				FROM hdCategories
				LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
				WHERE hdCategories.InstanceID=@InstanceID";

            int userId = 0;
            bool isAdmin = false;
            if (type != CategoriesListType.AllCategories && type != CategoriesListType.NonTechCategoriesOnly)
            {
                userId = UserUtils.CurrentUserID;
                isAdmin = userId != 0 && UserHelpers.IsCurrentUserAdmin();
            }

            switch (type)
            {
                case CategoriesListType.NonTechCategoriesOnly:
                    q += " AND hdCategories.ForTechsOnly=0";
                    break;
                case CategoriesListType.NonTechOrWithPermissions:
                    q += " AND (hdCategories.ForTechsOnly=0 OR @IsAdmin=1 OR hdCategories.CategoryID IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID=@UserID))";
                    break;
                case CategoriesListType.WithPermissionsOnly:
                    q += " AND (@IsAdmin=1 OR hdCategories.CategoryID IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID=@UserID))";
                    break;
            }
            q += " ORDER BY SectionOrder, hdSections.SectionID, hdCategories.OrderByNumber";

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<TicketCategory>(q, new { InstanceID = instanceId, UserID = userId, IsAdmin = isAdmin });
            }
        }

        /// <summary>
        /// Gets the sections of the current instance in display order
        /// </summary>
        public static IEnumerable<TicketSection> GetSections()
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<TicketSection>("SELECT SectionID, Name FROM hdSections WHERE InstanceID=@InstanceID ORDER BY OrderByNumber",
                    new { InstanceID = Instance.CurrentInstanceID });
            }
        }

        /// <summary>
        /// Gets the statuses of the current instance: the three built-in ones and the instance's own
        /// </summary>
        public static IEnumerable<TicketStatus> GetAvailableStatuses()
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<TicketStatus>("SELECT StatusID, Name, ButtonCaption FROM hdStatus WHERE StatusID<4 OR InstanceID=@InstanceID ORDER BY StatusID",
                    new { InstanceID = Instance.CurrentInstanceID });
            }
        }

        /// <summary>
        /// Creates a category at the end of the order
        /// </summary>
        /// <returns>the new category id</returns>
        public static int CreateCategory(string name, int instanceId, int? sectionId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<int>(@"INSERT INTO hdCategories (Name, InstanceID, SectionID, OrderByNumber)
                    SELECT @Name, @InstanceID, @SectionID, ISNULL(MAX(OrderByNumber), 0) + 1 FROM hdCategories WHERE InstanceID=@InstanceID
                    SELECT CAST(SCOPE_IDENTITY() as int)", new { Name = name, InstanceID = instanceId, SectionID = sectionId }).First();
            }
        }

        /// <summary>
        /// Deletes a category with all its tickets, its permissions and its custom field links
        /// </summary>
        public static void DeleteCategory(int categoryId)
        {
            List<int> ticketIds;
            using (var conn = DBUtils.GetNewOpenConnection())
                ticketIds = conn.Query<int>("SELECT IssueID FROM hdIssues WHERE CategoryID=@CategoryID", new { CategoryID = categoryId }).ToList();

            foreach (int ticketId in ticketIds)
            {
                DeleteIssue(ticketId);
            }

            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute("DELETE FROM hdCategoryPermissions WHERE CategoryID=@CategoryID", new { CategoryID = categoryId });
                conn.Execute("DELETE FROM CustomFieldCategories WHERE CategoryID=@CategoryID", new { CategoryID = categoryId });
                conn.Execute("DELETE FROM hdCategories WHERE CategoryID=@CategoryID", new { CategoryID = categoryId });
            }
        }

        /// <summary>
        /// Creates a section at the end of the order
        /// </summary>
        /// <returns>the new section id</returns>
        public static int CreateSection(string name, int instanceId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                return conn.Query<int>(@"INSERT INTO hdSections (Name, InstanceID, OrderByNumber)
                    SELECT @Name, @InstanceID, ISNULL(MAX(OrderByNumber), 0) + 1 FROM hdSections WHERE InstanceID=@InstanceID
                    SELECT CAST(SCOPE_IDENTITY() as int)", new { Name = name, InstanceID = instanceId }).First();
            }
        }

        /// <summary>
        /// Deletes a section; its categories stay, without a section
        /// </summary>
        public static void DeleteSection(int sectionId)
        {
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                conn.Execute("UPDATE hdCategories SET SectionID=NULL WHERE SectionID=@SectionID", new { SectionID = sectionId });
                conn.Execute("DELETE FROM hdSections WHERE SectionID=@SectionID", new { SectionID = sectionId });
            }
        }

        /// <summary>
        /// Creates a first ticket, from the current user, in an instance that has none
        /// </summary>
        /// <returns>true if a ticket was created</returns>
        public static bool CreateWelcomeTickets()
        {
            int userId = UserUtils.CurrentUserID;
            int instanceId = Instance.CurrentInstanceID;
            if (userId == 0)
            {
                return false;
            }

            int? categoryId;
            using (var conn = DBUtils.GetNewOpenConnection())
            {
                if (conn.Query<int>("SELECT COUNT(IssueID) FROM hdIssues WHERE InstanceID=@InstanceID", new { InstanceID = instanceId }).First() > 0)
                {
                    return false;
                }
                categoryId = conn.Query<int?>("SELECT TOP 1 CategoryID FROM hdCategories WHERE InstanceID=@InstanceID ORDER BY OrderByNumber, CategoryID",
                    new { InstanceID = instanceId }).FirstOrDefault();
            }
            if (categoryId == null)
            {
                return false;
            }

            string body = "Welcome to your help desk.\n\n"
                + "This is a sample ticket. Users submit tickets from the web form or by e-mail; technicians reply, "
                + "take tickets over, assign them and close them when they are resolved.\n\n"
                + "Categories, technicians' permissions, e-mail settings and custom fields are set up on the Admin tab.\n\n"
                + "You can close or delete this ticket at any time.";
            return AddNewTicket(userId, categoryId.Value, "Welcome to the help desk", body, TicketPriority.Normal, instanceId) != 0;
        }
        #endregion
    }
}
