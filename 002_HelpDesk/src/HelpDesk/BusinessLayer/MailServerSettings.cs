/*
 * Holds one mail server entry of an instance and writes it to hdPOPServers through a command
 * supplied by the caller. A null ServerID marks an entry not yet stored. SaveToDB inserts such an
 * entry and records the generated ID, so later saves update the same row. Both SaveToDB and
 * DeleteFromDB leave the connection open or closed as they found it and clear the command's
 * parameters afterwards.
 */
using System;
using System.Data.SqlClient;


namespace HelpDesk.BusinessLayer
{
	public class MailServerSettings
	{
		/// <summary>
		/// Set only by the constructor and by SaveToDB after an insert.
		/// </summary>
		public int? ServerID
		{
			get;
			private set;
		}
		public string HostName
		{
			get; set;
		}
		public int Port
		{
			get;
			set;
		}
		public string Login
		{
			get;
			set;
		}
		public string Password
		{
			get;
			set;
		}
		public bool UseSSL
		{
			get;
			set;
		}
		public int InstanceID
		{
			get;
			private set;
		}
		public int? NewTicketsCategoryID
		{
			get;
			set;
		}
		public bool IsImap { get; set; }

		public MailServerSettings(int? serverID, string hostName, int port, string login, string password, bool useSSL, int instanceID, int? newTicketsCategoryID, bool isImap)
		{
			ServerID = serverID;

			HostName = hostName;
			Port = port;
			Login = login;
			Password = password;
			UseSSL = useSSL;
			InstanceID = instanceID;
			NewTicketsCategoryID = newTicketsCategoryID;
			IsImap = isImap;
		}

		/// <summary>
		/// Saves current settings to the database. Inserts new record if needed.
		/// </summary>
		public void SaveToDB(SqlCommand cmd)
		{
			bool wasOpen = cmd.Connection.State == System.Data.ConnectionState.Open;

			if (!wasOpen)
				cmd.Connection.Open();

			cmd.Parameters.Clear();
			// All parameters are added before the branch. The update ignores @InstanceID, so this
			// method never changes the instance of a stored row.
			cmd.Parameters.AddWithValue("@InstanceID", InstanceID);
			cmd.Parameters.AddWithValue("@HostName", HostName);
			cmd.Parameters.AddWithValue("@Port", Port);
			cmd.Parameters.AddWithValue("@POPLogin", Login);
			cmd.Parameters.AddWithValue("@POPPassword", Password);
			cmd.Parameters.AddWithValue("@UseSSL", UseSSL);
			cmd.Parameters.AddWithValue("@IsImap", IsImap);
			// A null category is sent as DBNull so the column is stored as NULL.
			cmd.Parameters.AddWithValue("@NewTicketsCategoryID", NewTicketsCategoryID.HasValue ? (object)NewTicketsCategoryID.Value : DBNull.Value);

			if(ServerID.HasValue) //update
			{
                cmd.CommandText = @"UPDATE hdPOPServers
                    SET HostName=@HostName, Port=@Port, POPLogin=@POPLogin, POPPassword=@POPPassword, UseSSL=@UseSSL, NewTicketsCategoryID=@NewTicketsCategoryID, IsImap=@IsImap
                    WHERE ServerID=@ServerID";

				cmd.Parameters.AddWithValue("@ServerID", ServerID);

				cmd.ExecuteNonQuery();
			}
			else //insert new
			{
				cmd.CommandText = @"INSERT INTO hdPOPServers (InstanceID, HostName, Port, POPLogin, POPPassword, UseSSL, NewTicketsCategoryID, IsImap)
                        VALUES (@InstanceID, @HostName, @Port, @POPLogin, @POPPassword, @UseSSL, @NewTicketsCategoryID, @IsImap)
                        SELECT @@IDENTITY";

				object newId = cmd.ExecuteScalar();
				// The ID returned by SELECT @@IDENTITY is kept; a null or DBNull result leaves
				// ServerID null.
				ServerID = (newId == null || newId is DBNull) ? (int?)null : Convert.ToInt32(newId);
			}

			cmd.Parameters.Clear();

			if(!wasOpen)
				cmd.Connection.Close();
		}

		public void DeleteFromDB(SqlCommand cmd)
		{
			// An entry that was never stored has nothing to delete.
			if(!ServerID.HasValue)
				return;

			bool wasOpen = cmd.Connection.State == System.Data.ConnectionState.Open;
			if(!wasOpen)
				cmd.Connection.Open();

			cmd.Parameters.Clear();
			cmd.CommandText = "DELETE FROM hdPOPServers WHERE ServerID=@ServerID";
			cmd.Parameters.AddWithValue("@ServerID", ServerID);
			cmd.ExecuteNonQuery();

			cmd.Parameters.Clear();

			if(!wasOpen)
				cmd.Connection.Close();
		}
	}
}
