/*
 * Static helpers that read and write help-desk user accounts, companies and technician or
 * administrator roles in the SQL tables hdUsers, hdCompanies, hdCategoryPermissions and the issue
 * tables linked to them. CurrentUserID turns the signed-in identity into a numeric user ID and
 * caches it in Session["helpdeskUserID"]. For Windows principals with no row yet, it first creates
 * the account from directory data. The chosen language is kept in Session["Lang"] and reloaded
 * whenever the current user ID is resolved or set, and admin status is cached per request in
 * HttpContext.Items. Overloads that take a SqlCommand use the caller's connection: they open it
 * only if it is closed and close it again only in that case, so a caller can run several lookups
 * on one open connection. A user ID of 0 means "no user" throughout.
 */
using NorviNix;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Security.Principal;
using System.Web.UI.WebControls;

namespace HelpDesk.BusinessLayer 
{
	public static class User 
	{
        /// <summary>
        /// Returns 0 for an anonymous request, an expired instance, an unknown forms user, or a
        /// disabled Windows user, in which case an access-denied text is written and the response
        /// ended. Only nonzero IDs are cached, so a failed lookup is tried again on the next
        /// request.
        /// </summary>
        public static int CurrentUserID 
		{
			get
			{
				var context = HttpContext.Current;
				if (context.User.Identity.IsAuthenticated)
				{
					int userId;
					// A session hit skips every database and directory check, including the
					// expired-instance and disabled checks, for the rest of the session.
					var sessionUserId = context.Session["helpdeskUserID"];
					if (sessionUserId != null)
					{
						userId = (int)sessionUserId;
					}
					else
					{
						if (Instance.IsCurrentInstanceExpired()) 
						{
							return 0;
						}

						var username = context.User.Identity.Name;
						userId = GetUserIDByUsername(username, Instance.CurrentInstanceID);

						// Only Windows principals are provisioned automatically; any other
						// authenticated name without an hdUsers row resolves to 0.
						if (context.User is System.Security.Principal.WindowsPrincipal)
						{
							if (userId == 0)
							{
								string email, firstName, lastName, phone, location, extra;
								// Directory attributes fill the new row. The password is an empty
								// string, no welcome mail is sent and no company is set; an
								// ArgumentException from AddNewUser (email taken) leaves this
								// getter.
								ADUtils.GetUserPropertiesFromAD(username, out email, out firstName, out lastName, out phone, out location, out extra);
								userId = AddNewUser(
									username, 
									string.Empty, 
									email, 
									firstName, 
									lastName, 
									phone, 
									location, "",
									Instance.CurrentInstanceID, 
									false, null,
									isWindowsAuthentication: true);
							}
							else
							{
								// An existing Windows account is checked for the Disabled flag
								// only here, on a cache miss, not on later requests of the same
								// session.
								if (!IsEnabled(userId))
								{
									context.Response.Write("Access denied, disabled user.");
									context.Response.End();
									return 0;
								}
							}
						}

						// Storing null rather than 0 leaves the cache empty, so the next request
						// repeats the lookup and, for Windows users, the provisioning attempt.
						context.Session["helpdeskUserID"] = (userId == 0)  ?  null  :  ((object)userId);
						// The language is loaded once each time the cache is filled, not on every
						// request.
						ReloadUserSettings(userId);
					}

					if (userId != 0)
					{
						// Runs on every request with a nonzero ID, but UpdateLastSeenDate
						// throttles the actual database writes.
						UpdateLastSeenDate(userId, context.Request.UserHostAddress, context.Request.UserHostName, context.Request.UserAgent);
					}

					return userId;
				}
				return 0;
			}
			set
			{
				// Unlike the getter, a 0 is stored as a boxed value. The getter then returns 0
				// straight from the session without any lookup, and also skips the last-seen
				// update.
				HttpContext.Current.Session["helpdeskUserID"] = value;
				ReloadUserSettings(value);
			}
		}

		/// <summary>
		/// Writes at most once per five minutes per session. For example, with a write at 10:00, a
		/// request at 10:03 is skipped and one at 10:05 writes again. The timestamp is set only
		/// after the update runs, so an exception leaves it unchanged and the next request retries.
		/// </summary>
		private static void UpdateLastSeenDate(int userId, string ipAddress, string hostName, string userAgent)
		{
			if (HttpContext.Current != null && HttpContext.Current.Session != null)
			{
				DateTime? lastWriteToDatabase = HttpContext.Current.Session["LastSeenWrite"] as DateTime?;
				if (lastWriteToDatabase == null || lastWriteToDatabase <= DateTime.Now.AddMinutes(-5)) // write last seen info to DB once in 5 minutes
				{
					userAgent = userAgent ?? ""; // a client may send no User-Agent
					// Keeps the stored agent string at no more than 255 characters; shorter values
					// are passed through unchanged.
					if (userAgent.Length > 255)
						userAgent = userAgent.Substring(0, 255);
					
					using (SqlCommand cmd = DBUtils.GetNewCommandObject())
					{
						cmd.CommandText = @"UPDATE hdUsers SET LastSeen=@LastSeen, IPAddress=@IPAddress, HostName=@HostName, UserAgent=@UserAgent WHERE UserID=@UserID";
						// The stored time comes from VariousUtils.GetCurrTime, while the throttle
						// uses the server's DateTime.Now, so the two clocks need not match.
						cmd.Parameters.AddWithValue("@LastSeen", VariousUtils.GetCurrTime());
						cmd.Parameters.AddWithValue("@UserID", userId);
						cmd.Parameters.AddWithValue("@IPAddress", ipAddress);
						cmd.Parameters.AddWithValue("@HostName", hostName);
						cmd.Parameters.AddWithValue("@UserAgent", userAgent);

						cmd.Connection.Open();
						cmd.ExecuteNonQuery();
						cmd.Connection.Close();
					}

					HttpContext.Current.Session["LastSeenWrite"] = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// Administrators always count as technicians; anyone else does only with at least one row
		/// in hdCategoryPermissions.
		/// </summary>
		public static bool IsTech(int userId)
		{
			if (userId == 0)
			{
				return false;
			}

			if (IsAdmin(userId))
			{
				return true;
			}

			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				return IsTech(userId, cmd);
			}
		}

		/// <summary>
		/// Overwrites CommandText on the caller's command and adds no parameters, so the caller
		/// must set both again before reusing it.
		/// </summary>
		public static bool IsTech(int userId, SqlCommand cmd)
		{
			if (userId == 0)
			{
				return false;
			}

			if (IsAdmin(userId, cmd))
			{
				return true;
			}

			// Remembers whether the caller already opened the connection so it is left in the same
			// state on return.
			bool isOpen = cmd.Connection.State == ConnectionState.Open;
			if (!isOpen)
			{
				cmd.Connection.Open();
			}

			// TOP 1 only tests for existence: the scalar is non-null exactly when the user has a
			// permission row in any category, regardless of instance.
			cmd.CommandText = @"SELECT TOP 1 UserID FROM hdCategoryPermissions WHERE UserID=" + userId;
			object scalar = cmd.ExecuteScalar();

			if (!isOpen)
			{
				cmd.Connection.Close();
			}

			return scalar != null;
		}

		private static void UnitTest()
		{
			GetCompanies(0);
		}

		/// <summary>
		/// Gets the list of all companies which are accessible via help desk interface.
		/// </summary>
		/// <returns></returns>
		public static DataTable GetCompanies(int instanceId)
		{
			// Returns CompanyID and Name for every company of the given instance, in no specified
			// order.
			DataTable dt = new DataTable();
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.Connection.Open();
				cmd.CommandText = "SELECT CompanyID, Name FROM hdCompanies WHERE InstanceID=" + instanceId;
				SqlDataReader dr = cmd.ExecuteReader();
				dt.Load(dr);
				cmd.Connection.Close();
			}
			return dt;
		}

        public static int? GetCompanyIDByName(int instanceId, string name)
        {
			// A null or empty name returns null without a query; a name of spaces is still looked
			// up.
			if (string.IsNullOrEmpty(name))
				return null;

            object val = null;
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();
                cmd.CommandText = "SELECT CompanyID FROM hdCompanies WHERE Name=@Name AND InstanceID=@InstanceID";
                cmd.Parameters.AddWithValue("@Name", name);
                cmd.Parameters.AddWithValue("@InstanceID", instanceId);
                val = cmd.ExecuteScalar();
                cmd.Connection.Close();
            }
            // Yields null when no row matches, because ExecuteScalar returns null and the "as
            // int?" conversion keeps it.
            return val as int?;
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace-only name, and also when the exact
        /// untrimmed name already exists in the instance; otherwise returns the new CompanyID. The
        /// name is stored untrimmed, so " Acme" and "Acme" count as different names.
        /// </summary>
        public static int? CreateCompany(int instanceId, string companyName)
        {
            if (string.IsNullOrEmpty(companyName))
                return null;

            if (companyName.Trim().Length == 0)
                return null;

			if (GetCompanyIDByName(instanceId, companyName) != null)
				return null;
			
            int id = 0;

            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();
                // The INSERT and SELECT @@IDENTITY run as one batch on one connection, so the
                // identity read is the one just generated. Convert.ToInt32 is needed because
                // @@IDENTITY comes back as a numeric rather than int.
                cmd.CommandText = 
				@"INSERT INTO hdCompanies (InstanceID, Name) VALUES (@InstanceID, @Name)
					SELECT @@IDENTITY";
                cmd.Parameters.AddWithValue("@Name", companyName);
				cmd.Parameters.AddWithValue("@InstanceID", instanceId);
                id = System.Convert.ToInt32(cmd.ExecuteScalar());
                cmd.Connection.Close();
            }

            return id;
        }

		/// <summary>
		/// Returns enabled users of the current instance who are administrators or hold a
		/// permission on this category. The extra OrderByName column (LastName, or UserName when
		/// the last name is null or empty) is left for callers to sort on; the query itself sorts
		/// by UserName.
		/// </summary>
		public static DataTable GetTechUsersForCategory(int categoryId, SqlCommand cmd)
		{
			DataTable dt = new DataTable();

			cmd.CommandText = @"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName,
				CASE WHEN hdUsers.LastName is null OR hdUsers.LastName = '' THEN hdUsers.UserName ELSE hdUsers.LastName END AS OrderByName
				FROM hdUsers
				WHERE hdUsers.InstanceID=" + Instance.CurrentInstanceID + @"
				AND hdUsers.Disabled=0
				AND (
					hdUsers.IsAdministrator=1
					OR hdUsers.UserID IN
						(SELECT UserID
						FROM hdCategoryPermissions
						WHERE CategoryID = " + categoryId + @")
				)
				ORDER BY UserName";

			bool isOpen = cmd.Connection.State == ConnectionState.Open;
			if (!isOpen)
			{
				cmd.Connection.Open();
			}

			var dr = cmd.ExecuteReader();
			dt.Load(dr);
			// The reader is closed before the connection state is restored, since a connection
			// with an open reader cannot run further commands.
			dr.Close();

			if (!isOpen)
			{
				cmd.Connection.Close();
			}
			return dt;
		}

		/// <summary>
		/// Returns all users who can be technicians (all administrators and
		/// users who have assigned permissions to at least 1 category)
		/// </summary>
		/// <returns>
		/// DataTable with userid and username columns
		/// </returns>
		public static DataTable GetTechUsers()
		{
            // Same selection rule as GetTechUsersForCategory, but a permission in any category
            // qualifies. The outer InstanceID filter limits the result to the current instance.
            DataTable dt = new DataTable();
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.CommandText = @"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName
				FROM         hdUsers
				WHERE hdUsers.InstanceID=" + Instance.CurrentInstanceID + @"
				AND hdUsers.Disabled=0
				AND (
					hdUsers.IsAdministrator=1
					OR hdUsers.UserID IN
						(SELECT UserID
						FROM hdCategoryPermissions)
				)
				ORDER BY LastName, UserName";

                cmd.Connection.Open();
                SqlDataReader dr = cmd.ExecuteReader();
                dt.Load(dr);
                dr.Close();
                cmd.Connection.Close();
            }
			return dt;
		}

		public static bool IsAdmin(int userID)
		{
			// Zero short-circuits without building a command.
			if (userID == 0)
			{
				return false;
			}

			SqlCommand cmd = DBUtils.GetNewCommandObject();
			return IsAdmin(userID, cmd);
		}

		/// <summary>
		/// A missing user makes ExecuteScalar return null, which yields false rather than an
		/// exception.
		/// </summary>
		public static bool IsAdmin(int userID, SqlCommand cmd)
		{
			if (userID == 0)
			{
				return false;
			}

			bool isOpen = cmd.Connection.State == ConnectionState.Open;
			if (!isOpen)
			{
				cmd.Connection.Open();
			}

			cmd.CommandText = "SELECT IsAdministrator FROM hdUsers WHERE UserID=" + userID;
			object val = cmd.ExecuteScalar();

			if (!isOpen)
			{
				cmd.Connection.Close();
			}

			return val != null && (bool)val;
		}

		/// <summary>
		/// Returns true only when the row exists and Disabled is false, so an unknown user ID
		/// counts as not enabled.
		/// </summary>
		private static bool IsEnabled(int userID)
		{
			if (userID == 0)
			{
				return false;
			}

            object val = null;
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
                cmd.Connection.Open();
                cmd.CommandText = "SELECT Disabled FROM hdUsers WHERE UserID=" + userID;
                val = cmd.ExecuteScalar();
				cmd.Connection.Close();
			}

            return val != null && !(bool)val;
		}

		/// <summary>
		/// The result is cached only for the current request. Computing it reads CurrentUserID,
		/// which may run the full resolve-and-provision path. Logout clears this entry.
		/// </summary>
		public static bool IsCurrentUserAdmin()
		{
			bool? ret = HttpContext.Current.Items["IsCurrentUserAdmin"] as bool?;
			if (ret == null)
			{
				ret = IsAdmin(CurrentUserID);
				HttpContext.Current.Items["IsCurrentUserAdmin"] = ret;
			}
			return ret.Value;
		}

        /// <summary>
        /// Adds a new user
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="email"></param>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        /// <param name="phone"></param>
        /// <param name="location"></param>
        /// <param name="isWindowsAuthentication">true if this method is called to add a new Windows user (via auto-StaffAccount feature)</param>
        /// <returns></returns>
        public static int AddNewUser(
			string username, 
			string password, 
			string email, 
			string firstName,
			string lastName, 
			string phone, 
			string location, string lang,
            int instanceId, 
			bool sendWelcomeEmail, 
			int? companyId,
            bool? isWindowsAuthentication = null,
			bool? isAdmin = null)
        {
			// Usernames must be unique within an instance; a duplicate throws before anything is
			// written.
			if (GetUserIDByUsername(username, instanceId) != 0)
			{
				throw new System.ArgumentException(string.Format("Username '{0}' already taken", username));
			}

			if (lang == null)
				lang = "";

			if (email == null)
				email = "";

			// Email uniqueness is enforced only for nonblank addresses, so any number of users may
			// have an empty email.
			if (!string.IsNullOrEmpty(email) && email.Trim() != "")
			{
				int emailUserId = GetUserIDByEmail(email, instanceId);

				if (emailUserId != 0)
				{
					if (isWindowsAuthentication.HasValue && isWindowsAuthentication.Value)
					{
						// if operation is called for a new windows user, and 
						// there is an old windows user with this username, we're updating it
						UserInfo userInfoFromDB = GetUserInfoById(emailUserId);
						// An existing row counts as a placeholder when its username equals its
						// email and its name, location and phone are all empty strings;
						// GetUserInfoById turns NULL columns into "", so NULLs qualify too. Only
						// such a row is adopted for a new Windows user.
						if (userInfoFromDB.Username == userInfoFromDB.Email 
							&& userInfoFromDB.FirstName == ""
							&& userInfoFromDB.LastName == ""
							&& userInfoFromDB.Location == ""
							&& userInfoFromDB.Phone == "")
						{
							// Renames the placeholder to the Windows username and fills it from
							// the directory data. The notes are cleared, the language is left as
							// is and the row is re-enabled; the existing ID is returned instead of
							// inserting.
							UpdateUser(emailUserId, username, email, firstName, lastName, "", phone, location, null, null, companyId, false);
							return emailUserId;
						}
					}
					throw new System.ArgumentException(string.Format("Email '{0}' is already taken", email));
				}
			}

            object result;

            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();

                cmd.CommandText =
					@"INSERT INTO hdUsers (Username, Email, Password, FirstName, LastName, Phone, Location, Lang, InstanceID, Notes, CompanyID, IsAdministrator) VALUES (@Username, @Email, @Password, @FirstName, @LastName, @Phone, @Location, @Lang, @InstanceID, @Notes, @CompanyID, @IsAdministrator)";

                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Username", username);
				// The email is stored lowercased, matching GetUserIDByEmail, which lowercases its
				// argument before comparing.
				cmd.Parameters.AddWithValue("@Email", email.ToLower());
                // Only CryptoUtils.MD5Hash of the password is stored; an empty password, as used
                // for Windows accounts, is hashed too.
                cmd.Parameters.AddWithValue("@Password", CryptoUtils.MD5Hash(password));
                cmd.Parameters.AddWithValue("@FirstName", firstName);
                cmd.Parameters.AddWithValue("@LastName", lastName);
                cmd.Parameters.AddWithValue("@Phone", phone);
                cmd.Parameters.AddWithValue("@Location", location);
                cmd.Parameters.AddWithValue("@Lang", lang);
                cmd.Parameters.AddWithValue("@Notes", "");
                cmd.Parameters.AddWithValue("@CompanyID", companyId.HasValue ? (object)companyId : System.DBNull.Value);
                cmd.Parameters.AddWithValue("@InstanceID", instanceId);
				// Accounts are created as non-administrators unless isAdmin is explicitly true.
				cmd.Parameters.AddWithValue("@IsAdministrator", isAdmin.HasValue ? isAdmin.Value : false);

                cmd.ExecuteNonQuery();

                // The new ID is read back by username and instance, which identify one row because
                // of the uniqueness check above.
                cmd.CommandText = "SELECT UserID FROM hdUsers WHERE UserName=@UserName AND InstanceID=" + instanceId;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserName", username);

                result = cmd.ExecuteScalar();
                cmd.Connection.Close();
            }

			Settings.InstanceSettings settingsForInstance = Settings.GetParticularInstanceSettingsObject(instanceId);
			
			// The welcome mail requires the caller's flag, notifications enabled for the instance,
			// welcome messages not disabled, and a nonblank address. The format arguments are
			// username, plain password and login URL.
			if (sendWelcomeEmail && settingsForInstance.EmailNotificationsEnabled && !settingsForInstance.DisableWelcomeMessage)
			{
				if(email.Trim() != "")
				{
					string appPath = VariousUtils.GetApplicationURL(instanceId);
					// With no application URL for the instance, the link argument becomes an empty
					// string instead of "/Login.aspx" alone.
					if(appPath != null)
						appPath += "/Login.aspx";
					else
						appPath = "";

					string[] to = new string[] { email };
					string body = string.Format(global::Resources.various.WelcomeBody, username, password, appPath);
					SendMail.Send(to, global::Resources.various.WelcomeSubj, body, "", instanceId, false);
				}
			}

            return (int)result;
        }

		/// <summary>
		/// The email is changed first; if another user in the instance holds it,
		/// EmailAlreadyTakenException is thrown before any other column changes. UserName, names,
		/// phone, location and CompanyID are always overwritten, with a null companyId writing
		/// NULL. SendEmail, Disabled and Notes are written only when non-null, and Lang only when
		/// non-empty.
		/// </summary>
		public static void UpdateUser(
			int userID, 
			string username, 
			string email, 
			string firstName, 
			string lastName, 
			string notes, 
			string phone, 
			string location, 
			string lang,
			bool? sendEmail, 
			int? companyId, 
			bool? disabled)
		{
			// UpdateUserEmail also returns false when userID has no row, so an unknown user raises
			// EmailAlreadyTakenException too.
			if (!UpdateUserEmail(userID, email))
			{
				throw new EmailAlreadyTakenException();
			}

			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.CommandText = 
				@"UPDATE hdUsers SET UserName=@UserName, FirstName=@FirstName, LastName=@LastName, Phone=@Phone, Location=@Location, CompanyID=@CompanyID";
				if (sendEmail != null)
				{
					cmd.CommandText += ", SendEmail=@SendEmail";
					cmd.Parameters.AddWithValue("@SendEmail", sendEmail.Value);
				}

				if (disabled != null)
				{
					cmd.CommandText += ", Disabled=@Disabled";
					cmd.Parameters.AddWithValue("@Disabled", disabled.Value);
				}

				if (notes != null)
				{
					cmd.CommandText += ", Notes=@Notes";
					cmd.Parameters.AddWithValue("@Notes", notes);
				}

				if (!string.IsNullOrEmpty(lang))
				{
					cmd.CommandText += ", Lang=@Lang";
					cmd.Parameters.AddWithValue("@Lang", lang);
				}

				cmd.Parameters.AddWithValue("@UserName", username);
				cmd.Parameters.AddWithValue("@FirstName", firstName);
				cmd.Parameters.AddWithValue("@LastName", lastName);
				cmd.Parameters.AddWithValue("@Phone", phone);
				cmd.Parameters.AddWithValue("@Location", location);
				cmd.Parameters.AddWithValue("@CompanyID", companyId.HasValue ? (object)companyId : System.DBNull.Value);
				// The WHERE clause is appended after all optional SET parts so it always ends the
				// statement.
				cmd.CommandText += " WHERE UserID=" + userID;

				cmd.Connection.Open();

				cmd.ExecuteNonQuery();

				cmd.Connection.Close();
			}
		}

        /// <summary>
        /// Hashes with the same CryptoUtils.MD5Hash as AddNewUser, so both store passwords in one
        /// format.
        /// </summary>
        public static void UpdatePassword(int userID, string newPassword)
        {
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.CommandText = "UPDATE hdUsers SET Password=@Password WHERE UserID=" + userID;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Password", CryptoUtils.MD5Hash(newPassword));
                cmd.Connection.Open();
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();
            }
        }

		/// <summary>
		/// Updates user's email (checks if the email is not taken by someone else).
		/// </summary>
		/// <param name="userID"></param>
		/// <param name="newEmail"></param>
		/// <returns>false if someone took the email matching adsress</returns>
		public static bool UpdateUserEmail(int userID, string newEmail)
		{
			bool result;
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.CommandText = "SELECT InstanceID FROM hdUsers WHERE UserID=" + userID;
				cmd.Connection.Open();
				// A null scalar means the user row does not exist, which makes the result false
				// without any update.
				object instanceId = cmd.ExecuteScalar();

				if (instanceId != null)
				{
					int instanceIdInt = System.Convert.ToInt32(instanceId);
					int userIDByNewEmail = GetUserIDByEmail(newEmail, instanceIdInt);
					if (userIDByNewEmail == 0 || userIDByNewEmail == userID)
					{
						// When the address already belongs to this user, nothing is written, yet
						// the call still reports success.
						if (userIDByNewEmail != userID)
						{
							cmd.CommandText = "UPDATE hdUsers SET Email=@Email WHERE UserID=" + userID;
							cmd.Parameters.Clear();
							cmd.Parameters.AddWithValue("@Email", newEmail);
							cmd.ExecuteNonQuery();
						}
						result = true;
					}
					else
					{
						result = false;
					}
				}
				else
				{
					result = false;
				}

				cmd.Connection.Close();
			}
			return result;
		}

		public static void SetIsAdministrator(int userID, bool isAdministrator)
		{
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.CommandText = "UPDATE hdUsers SET IsAdministrator=@IsAdministrator WHERE UserID=" + userID;
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@IsAdministrator", isAdministrator);
				cmd.Connection.Open();
				cmd.ExecuteNonQuery();
				cmd.Connection.Close();
			}
		}

        /// <summary>
        /// Returns 0 for a null username or when no row matches in the given instance.
        /// </summary>
        public static int GetUserIDByUsername(string username, int instanceId)
        {
			if (username == null)
				return 0;
			
            object result;
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();
                cmd.CommandText = "SELECT UserID FROM hdUsers WHERE UserName=@UserName AND InstanceID=@InstanceID";
                cmd.Parameters.AddWithValue("@UserName", username);
                cmd.Parameters.AddWithValue("@InstanceID", instanceId);
                result = cmd.ExecuteScalar();
                cmd.Connection.Close();
            }
            if (result != null)
            {
                return (int)result;
            }
            return 0;
        }

		public static int GetUserIDByEmail(string email, int instanceId)
		{
			if (email == null)
				return 0;

			// A blank address returns 0 without a query. Nonblank addresses are lowercased but not
			// trimmed, so surrounding spaces take part in the match.
			if (email.Trim() == string.Empty)
				return 0;

			object result;
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();
                cmd.CommandText = "SELECT UserID FROM hdUsers WHERE email=@email AND InstanceID=@InstanceID";
                cmd.Parameters.AddWithValue("@email", email.ToLower());
                cmd.Parameters.AddWithValue("@InstanceID", instanceId);
                result = cmd.ExecuteScalar();
                cmd.Connection.Close();
            }

            if (result != null)
            {
                return (int)result;
            }
            return 0;
        }

		/// <summary>
		/// Removes the domain component from the domain\username combination.
		/// </summary>
		/// <param name="username"></param>
		/// <returns></returns>
		public static string RemoveDomainFromUsername(string username)
        {
			if (username == null)
				return null;

			return username.Substring(username.IndexOf("\\") + 1);
        }

		/// <summary>
		/// Runs every statement in one transaction. Any exception rolls all of them back and yields
		/// false. The user's own issues and everything hanging off them are removed before the
		/// issues, and the user row goes last. Deletes match on UserID alone, with no instance
		/// filter.
		/// </summary>
		public static bool DeleteUser(int userId)
		{
			bool result;
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.Connection.Open();
				SqlTransaction tran = cmd.Connection.BeginTransaction();
				cmd.Transaction = tran;
				try
				{
					// delete comments for the issues of the user being deleted
					cmd.CommandText = "DELETE FROM hdComments WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();
					// delete comments of the user being deleted
					cmd.CommandText = "DELETE FROM hdComments WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdCategoryPermissions WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					// delete attachments of issues of the user being deleted
					cmd.CommandText = "DELETE FROM hdFileAttachments WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();

					// delete custom field values
					cmd.CommandText = "DELETE FROM hdCustomFieldValues WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();

					// delete issue subscribers
					cmd.CommandText = "DELETE FROM hdIssueSubscribers WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();

					// delete attachments of the user being deleted
					cmd.CommandText = "DELETE FROM hdFileAttachments WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdIssueSubscribers WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					// delete issues of the user being deleted
					cmd.CommandText = "DELETE FROM hdIssues WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					// Issues submitted by others but assigned to this user are kept and simply
					// unassigned.
					cmd.CommandText = "UPDATE hdIssues SET AssignedToUserID=NULL WHERE AssignedToUserID=" + userId;
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdUsers WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					tran.Commit();
					result = true;
				}
				catch
				{
					tran.Rollback();
					result = false;
				}
				finally
				{
					cmd.Connection.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// Gets the count of tickets assigned to the user within the current instance.
		/// </summary>
		/// <param name="userId"></param>
		/// <returns>count</returns>
		public static int GetAssignedTicketsCount(int userId)
		{
			// Counts only issues in the current instance, not in the instance the user belongs to.
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.CommandText = @"SELECT Count(IssueID) FROM hdIssues WHERE InstanceID=@InstanceID and AssignedToUserID=@AssignedToUserID";
				cmd.Parameters.AddWithValue("@AssignedToUserID", userId);
				cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
				cmd.Connection.Open();
				int count = System.Convert.ToInt32(cmd.ExecuteScalar());
				cmd.Connection.Close();
				return count;
			}
		}

		/// <summary>
		/// Gets the count of tickets submitted by the user within the current instance.
		/// </summary>
		/// <param name="userId"></param>
		/// <returns>count</returns>
		public static int GetSubmittedTicketsCount(int userId)
		{
			// Same count as above but by submitter instead of assignee.
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.CommandText = @"SELECT Count(IssueID) FROM hdIssues WHERE InstanceID=@InstanceID and UserID=@UserID";
				cmd.Parameters.AddWithValue("@UserID", userId);
				cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
				cmd.Connection.Open();
				int count = System.Convert.ToInt32(cmd.ExecuteScalar());
				cmd.Connection.Close();
				return count;
			}
		}

		/// <summary>
		/// The object parameters accept raw DataReader or DataRow values. DBNull.ToString() is "",
		/// so a NULL name counts as missing.
		/// </summary>
		public static string GetUserFullName(object username, object firstName, object lastName)
		{
			return GetUserFullName(username, firstName, lastName, false);
		}

		public static string GetUserFullName(object username, object firstName, object lastName, bool returnBothFullNameAndLogin)
        {
            if (firstName != null && firstName.ToString() != "" &&
				lastName != null && lastName.ToString() != "")
            {
                string fullName = firstName + " " + lastName;
				if (!returnBothFullNameAndLogin)
				{
					return fullName;
				}
				else
				{
					return RemoveDomainFromUsername(username.ToString()) + " - " + fullName;
				}
            }
            else
            {
                return RemoveDomainFromUsername(username.ToString());
            }
        }

        /// <summary>
        /// Returns null when no row matches. Parameters are cleared both before and after, so the
        /// caller's command comes back with an empty parameter list and changed CommandText.
        /// </summary>
        public static string GetUserNameById(int userId, SqlCommand cmd)
        {
			bool isOpen = cmd.Connection.State == ConnectionState.Open;
			if (!isOpen)
			{
				cmd.Connection.Open();
			}
            string result = null;
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT UserName, FirstName, LastName FROM hdUsers WHERE UserID=@UserID";
            cmd.Parameters.AddWithValue("@UserID", userId);

            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                result = GetUserFullName(dr["UserName"], dr["FirstName"], dr["LastName"]);
            }

            cmd.Parameters.Clear();
            dr.Close();

			if (!isOpen)
			{
				cmd.Connection.Close();
			}
			
			return result;
        }

		/// <summary>
		/// Returns null when the ID has no row. Text columns pass through ToString, so NULLs become
		/// "", and Company is "" when no company is linked through the LEFT JOIN. The bit columns
		/// are cast directly to bool.
		/// </summary>
		public static UserInfo GetUserInfoById(int userId)
		{
			UserInfo ret;
			using (SqlCommand cmd = DBUtils.GetNewCommandObject())
			{
				cmd.CommandText =
				@"SELECT hdUsers.UserName, hdUsers.Email, hdUsers.FirstName, hdUsers.LastName, hdUsers.Notes,
						hdUsers.Location, hdUsers.Phone, hdUsers.IsAdministrator, hdUsers.Disabled, hdUsers.SendEmail,
						hdUsers.CompanyID, hdUsers.LastSeen, hdUsers.IPAddress, hdUsers.HostName, hdUsers.Lang, hdUsers.UserAgent, 
						hdCompanies.Name as Company
					FROM hdUsers
					LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
					WHERE UserID=" + userId;

				cmd.Connection.Open();
				SqlDataReader dr = cmd.ExecuteReader();
				if (dr.Read())
				{
					UserInfo userInfo = new UserInfo();
					userInfo.Username = dr["UserName"].ToString();
					userInfo.Email = dr["Email"].ToString();
					userInfo.FirstName = dr["FirstName"].ToString();
					userInfo.LastName = dr["LastName"].ToString();
					userInfo.Notes = dr["Notes"].ToString();
					userInfo.Location = dr["Location"].ToString();
					userInfo.Phone = dr["Phone"].ToString();
					userInfo.IsAdmin = ((bool) dr["IsAdministrator"]);
					userInfo.Disabled = ((bool) dr["Disabled"]);
					userInfo.SendEmail = ((bool) dr["SendEmail"]);
					userInfo.CompanyName = dr["Company"].ToString();
					userInfo.CompanyId = dr["CompanyID"] is System.DBNull ? null : (int?) System.Convert.ToInt32(dr["CompanyID"]);
					userInfo.LastSeen = dr["LastSeen"] is System.DBNull ? null : (DateTime?) System.Convert.ToDateTime(dr["LastSeen"]);
					userInfo.IPAddress = dr["IPAddress"].ToString();
					userInfo.HostName = dr["HostName"].ToString();
					userInfo.Lang = dr["Lang"].ToString();
					userInfo.UserAgent = dr["UserAgent"].ToString();
					ret = userInfo;
				}
				else
				{
					ret = null;
				}

				cmd.Connection.Close();
			}
			return ret;
		}

        /// <summary>
        /// Both outputs start as null and stay null when no company matches. crmId stays null when
        /// the CRMID column is NULL.
        /// </summary>
        public static void GetCompanyDataById(int companyId, SqlCommand cmd, out string name, out int? crmId)
        {
            bool isOpen = cmd.Connection.State == ConnectionState.Open;
            if (!isOpen)
            {
                cmd.Connection.Open();
            }
            name = null;
            crmId = null;
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT Name, CRMID FROM hdCompanies WHERE CompanyID=@CompanyID";
            cmd.Parameters.AddWithValue("@CompanyID", companyId);

            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                name = dr["Name"].ToString();
                if (dr["CRMID"] != null && dr["CRMID"] != System.DBNull.Value)
                {
                    crmId = (int)dr["CRMID"];
                }
            }

            cmd.Parameters.Clear();
            dr.Close();

            if (!isOpen)
            {
                cmd.Connection.Close();
            }
        }

        public static List<int> GetAllCrmIds(int instanceId)
        {
            // Builds its own connection from DBUtils._connStr instead of
            // DBUtils.GetNewCommandObject.
            SqlConnection con = new SqlConnection(DBUtils._connStr);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;
            List<int> list = new List<int>();

			// DISTINCT returns each CRMID once even if several companies of the instance share it.
			cmd.CommandText = @"SELECT DISTINCT CRMID FROM hdCompanies 
				WHERE CRMID IS NOT NULL AND InstanceID=" + instanceId;

			con.Open();

			SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                list.Add((int)dr[0]);
            }
            dr.Close();

            con.Close();

            return list;
        }

        /// <summary>
        /// Gets the company ID by its CRMID
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="crmId"></param>
        /// <returns>CompanyID</returns>
		public static int? GetCompanyIdByCrmId(int instanceId, int crmId)
        {
            SqlConnection con = new SqlConnection(DBUtils._connStr);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;

            cmd.CommandText = @"SELECT CompanyID FROM hdCompanies 
				WHERE InstanceID=" + instanceId + " AND CRMID = " + crmId;

            con.Open();

            // A missing company makes ExecuteScalar return null, which the cast turns into a null
            // int?. If several companies share the CRMID, the first row returned wins.
            int? ret = (int?) cmd.ExecuteScalar();
            con.Close();

			return ret;
        }

		/// <summary>
		/// Returns IDs of every administrator in the instance, disabled ones included, reusing the
		/// caller's connection state.
		/// </summary>
		public static List<int> GetAdminsIds(int instanceId, SqlCommand cmd)
		{
			List<int> ret = new List<int>();

			bool isOpen = cmd.Connection.State == ConnectionState.Open;
			if (!isOpen)
			{
				cmd.Connection.Open();
			}

			cmd.Parameters.Clear();
			cmd.CommandText = @"SELECT UserID FROM hdUsers WHERE IsAdministrator=1 AND InstanceID=" + instanceId;

			SqlDataReader dr = cmd.ExecuteReader();
			while (dr.Read())
			{
				ret.Add(System.Convert.ToInt32(dr["UserID"]));
			}

			dr.Close();

			if (!isOpen)
			{
				cmd.Connection.Close();
			}

			return ret;
		}

        public static List<string> GetAdminEmails(int instanceId)
        {
            SqlConnection con = new SqlConnection(DBUtils._connStr);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;
            List<string> list = new List<string>();

            // Rows with a NULL or empty email are filtered out in SQL, so every returned entry is
            // non-empty.
            cmd.CommandText = @"SELECT Email FROM hdUsers WHERE InstanceID=" + instanceId + @" AND IsAdministrator=1 AND Email IS NOT NULL AND Email <> ''";

            con.Open();

            SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                list.Add(dr["Email"].ToString());
            }
            dr.Close();

            con.Close();

            return list;
        }

		/// <summary>
		/// Clears the cached user ID, the language and the per-request admin flag so later code in
		/// this request sees no user, then removes the forms authentication ticket. Other session
		/// keys such as LastSeenWrite are kept.
		/// </summary>
		public static void Logout()
		{
			HttpContext.Current.Session["helpdeskUserID"] = null;
			HttpContext.Current.Session["Lang"] = null;
			HttpContext.Current.Items["IsCurrentUserAdmin"] = null;
			FormsAuthentication.SignOut();
		}

		public static string GetCurrentUserLanguage()
		{
			// Without an HTTP context or session state, the global default language is returned.
			if (HttpContext.Current == null || HttpContext.Current.Session == null)
				return Settings.Language;

			// ReloadUserSettings always stores a value in Session["Lang"], so the read below finds
			// one. Through CurrentUserID it may run twice on a cache miss.
			if (HttpContext.Current.Session["Lang"] == null)
				ReloadUserSettings();

			return HttpContext.Current.Session["Lang"].ToString();
		}

		public static void ReloadUserSettings()
		{
			ReloadUserSettings(CurrentUserID);
		}

		private static void ReloadUserSettings(int userId)
		{
			// Falls back to the global language for user 0, for a user with no row in the current
			// instance, and for an empty Lang column.
			string lang = Settings.Language;

			if (userId != 0)
			{
				using (SqlCommand cmd = DBUtils.GetNewCommandObject())
				{
					cmd.Connection.Open();
					cmd.CommandText = "SELECT Lang FROM hdUsers WHERE UserID=" + userId + " AND InstanceID=" + Instance.CurrentInstanceID;
					object ret = cmd.ExecuteScalar();
					if (ret != null)
					{
						lang = ret.ToString();
					}
					cmd.Connection.Close();
				}
			}

			if (string.IsNullOrEmpty(lang))
			{
				lang = Settings.Language;
			}
			HttpContext.Current.Session["Lang"] = lang;
		}

		/// <summary>
		/// Thrown by UpdateUser when the requested email belongs to another user of the same
		/// instance or the user row is missing.
		/// </summary>
		public class EmailAlreadyTakenException : System.Exception
		{
			public EmailAlreadyTakenException()
				: base()
			{	

			}
		}
    }
}
