/*
 * Manages which users follow a ticket, stored as (UserID, IssueID) rows in hdIssueSubscribers.
 * Reading the subscribers of a ticket that has none seeds the list with the ticket's opener and,
 * if set, its assignee, so a read may also write. Methods that take a command or connection
 * restore its open or closed state when done.
 */
using NorviNix;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dapper;


namespace HelpDesk.BusinessLayer
{
	public static class TicketSubscribers
	{
		public static void AddSubscriber(int issueId, int userId, SqlCommand cmd = null)
		{
			// A zero user or ticket ID adds nothing.
			if(userId == 0 || issueId == 0)
				return;

			if(cmd == null)
				cmd = DBUtils.GetNewCommandObject();

			bool wasOpen = cmd.Connection.State == ConnectionState.Open;
			if (!wasOpen) cmd.Connection.Open();

			cmd.Parameters.Clear();
			// One batch inserts only when the pair is not already present and the ticket exists.
			// Repeated calls therefore leave a single row, and an unknown ticket gets none.
			cmd.CommandText = @"if not exists (SELECT UserID FROM hdIssueSubscribers WHERE UserID=@UserID and IssueID=@IssueID)
				and exists (SELECT IssueID FROM hdIssues WHERE IssueID=@IssueID)
                INSERT INTO hdIssueSubscribers (UserID, IssueID) VALUES (@UserID, @IssueID)";
			cmd.Parameters.AddWithValue("@UserID", userId);
			cmd.Parameters.AddWithValue("@IssueID", issueId);
			cmd.ExecuteNonQuery();

			cmd.Parameters.Clear();
			if (!wasOpen) cmd.Connection.Close();
		}

		public static void RemoveSubscriber(int issueId, int userId)
		{
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.Connection.Open();

				cmd.CommandText = "DELETE FROM hdIssueSubscribers WHERE UserID=@UserID and IssueID=@IssueID";
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@UserID", userId);
				cmd.Parameters.AddWithValue("@IssueID", issueId);
				cmd.ExecuteNonQuery();

				cmd.Parameters.Clear();
				cmd.Connection.Close();
			}
		}

		public static DataTable GetTicketSubscribers(int issueId, SqlCommand cmd)
		{
			DataTable list = new DataTable();

			bool wasOpen = (cmd.Connection.State == ConnectionState.Open);
			if (!wasOpen) cmd.Connection.Open();

			cmd.CommandText = @"SELECT hdUsers.UserID, hdUsers.UserName
                              FROM hdIssueSubscribers
                              INNER JOIN hdUsers ON hdUsers.UserID = hdIssueSubscribers.UserID
                              WHERE IssueID=@IssueID";
			cmd.Parameters.Clear();
			cmd.Parameters.AddWithValue("@IssueID", issueId);

			// Each reader is closed before the next command runs on the same connection, since a
			// connection serves one open reader at a time unless multiple active result sets are
			// enabled.
			SqlDataReader dr = cmd.ExecuteReader();
			bool loadRows = true;

			// When there are no subscribers yet, the ticket's opener and assignee are added and
			// the list is read again.
			if(!dr.HasRows)
			{
				dr.Close();
				cmd.CommandText = "SELECT UserID, AssignedToUserID FROM hdIssues WHERE IssueID=@IssueID";
				dr = cmd.ExecuteReader();
				if(dr.Read())
				{
					int tickOpenerUserId = Convert.ToInt32(dr["UserID"]);
					int? assignedToUserId = dr["AssignedToUserID"] is DBNull ? null : (int?)Convert.ToInt32(dr["AssignedToUserID"]);
					dr.Close();

					cmd.Parameters.Clear();
					// The same INSERT text is reused for the assignee with fresh parameters.
					cmd.CommandText = "INSERT INTO hdIssueSubscribers (UserID, IssueID) VALUES (@UserID, @IssueID)";
					cmd.Parameters.AddWithValue("@UserID", tickOpenerUserId);
					cmd.Parameters.AddWithValue("@IssueID", issueId);
					cmd.ExecuteNonQuery();

					if(assignedToUserId.HasValue)
					{
						cmd.Parameters.Clear();
						cmd.Parameters.AddWithValue("@UserID", assignedToUserId.Value);
						cmd.Parameters.AddWithValue("@IssueID", issueId);
						cmd.ExecuteNonQuery();
					}

					cmd.CommandText = @"SELECT hdUsers.UserID, hdUsers.UserName
                              FROM hdIssueSubscribers
                              INNER JOIN hdUsers ON hdUsers.UserID = hdIssueSubscribers.UserID
                              WHERE IssueID=@IssueID";
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@IssueID", issueId);
					dr = cmd.ExecuteReader();
				}
				else
				{
					// A missing ticket returns an empty table with no columns and inserts nothing.
					loadRows = false;
				}
			}
			if(loadRows)
				list.Load(dr);

			dr.Close();
			cmd.Parameters.Clear();
			if (!wasOpen) cmd.Connection.Close();

			return list;
		}

		public static List<int> GetTicketSubscribersIds(int issueId, SqlCommand cmd)
		{
			DataTable ticketSubscribers = GetTicketSubscribers(issueId, cmd);

			List<int> subscribers = new List<int>(ticketSubscribers.Rows.Count);
			foreach(DataRow dr in ticketSubscribers.Rows)
			{
				// An empty table yields an empty list.
				subscribers.Add(Convert.ToInt32(dr["UserID"]));
			}

			return subscribers;
		}

		public static List<int> GetTicketSubscribersIds(int issueId)
		{
			// The command is disposed after use; GetTicketSubscribers opens its connection if
			// needed and closes it again.
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
				return GetTicketSubscribersIds(issueId, cmd);
		}

		/// <summary>
		/// Subscribers of a ticket with IsTech set for administrators and users with category permissions.
		/// An open connection stays open; a closed one is opened and closed here.
		/// </summary>
		public static IEnumerable<UserInfo> GetTicketSubscribersWithTechStatus(int issueId, SqlConnection conn)
		{
			bool wasOpen = conn.State == ConnectionState.Open;
			if (!wasOpen) conn.Open();

			// IsTech is 1 for administrators and for users with any row in hdCategoryPermissions.
			// Dapper buffers the rows by default, so they are read before the connection is closed
			// below.
			var subscribers = conn.Query<UserInfo>(@"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.Email,
					CAST(CASE WHEN hdUsers.IsAdministrator=1 OR EXISTS (SELECT UserID FROM hdCategoryPermissions WHERE hdCategoryPermissions.UserID=hdUsers.UserID)
						THEN 1 ELSE 0 END AS bit) AS IsTech
				FROM hdIssueSubscribers
				INNER JOIN hdUsers ON hdUsers.UserID = hdIssueSubscribers.UserID
				WHERE hdIssueSubscribers.IssueID=@IssueID
				ORDER BY hdUsers.UserName", new { IssueID = issueId });

			if (!wasOpen) conn.Close();

			return subscribers;
		}
	}
}
