/*
 * Static helpers over the help desk's SQL Server tables for users, companies, per-category tech
 * permissions and stored avatar images, mostly run through Dapper on short-lived connections. The
 * signed-in user's id comes from UserHelpers, and derived facts about that user are cached at two
 * levels: per request in HttpContext.Items and per session. Writes that change what is cached
 * clear it as they go: SaveAvatarImageToDB evicts the avatar cache entry and UpdateUser resets
 * UserHelpers' user-info cache. Several methods take a caller's connection and open and close it
 * only when it arrived closed, so a caller's open connection stays open. The static constructor
 * registers AddNewWindowsUser with UserHelpers, so the class must be touched before that callback
 * can be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using NorviNix;
using Dapper;
using System.Web.Caching;

namespace HelpDesk.BusinessLayer
{
	public static class UserUtils
	{
		/// <summary>
		/// Runs once, before the first member of the class is used, and hands UserHelpers the users
		/// table name and AddNewWindowsUser as a callback. Because this only happens on first use,
		/// BlankMethodToForceStaticConstructor exists to trigger it on demand.
		/// </summary>
		static UserUtils()
		{
			NorviNix.UserHelpers.Init("hdUsers", AddNewWindowsUser);
		}

		#region Current user stuff
		/// <summary>
		/// Pass-through to UserHelpers; 0 means nobody is signed in, which is how
		/// IsCurrentUserTech, CurrentUserInfo and Logout treat it.
		/// </summary>
		public static int CurrentUserID
		{
			get
			{
				return UserHelpers.CurrentUserID;
			}
			set
			{
				UserHelpers.CurrentUserID = value;
			}
		}

		//avatar image/URL
		public static string GetAvatarUrl(int userId, string email)
		{
			// Under Windows authentication the avatar comes from the app's own database endpoint,
			// built from the user id with the email appended as a query value (user 7 gives
			// "~/User/DBAvatar/7/?email=..." made absolute from the app root). Otherwise a
			// 32-pixel Gravatar URL is built from the email.
			if (ADUtils.IsWindowsAuthentication()) 
				return VirtualPathUtility.ToAbsolute("~/User/DBAvatar/" + userId + "/?email=" + email);
			else return StringUtils.GetGravatarUrl(email, 32);
		}

		[Obsolete("Use UserHelpers.IsCurrentUserAdmin")]
		public static bool IsCurrentUserAdmin()
		{
			return UserHelpers.IsCurrentUserAdmin();
		}



		//WINDOWS ONLY - avatar image/binary 
		public static byte[] GetAvatarImageFromDB(int userId)
		{
			// The cache key is "Avatar" plus the id, for example "Avatar42". A user with no stored
			// image gets an empty byte array cached, so repeated requests for a missing avatar
			// skip the database for 20 minutes of absolute expiry. The value returned is read back
			// from the cache, not taken from the query result.
			if (HttpRuntime.Cache["Avatar" + userId] == null)
			{
				using (var cn = DBUtils.GetNewOpenConnection())
				{
					var res = cn.Query<byte[]>(@"SELECT ImageData FROM UserAvatars WHERE UserID=@id", new { id = userId });

					if (res.Any())
						HttpRuntime.Cache.Add("Avatar" + userId, res.First(), null, DateTime.Now.AddMinutes(20), System.Web.Caching.Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
					else
						HttpRuntime.Cache.Add("Avatar" + userId, new byte[0], null, DateTime.Now.AddMinutes(20), System.Web.Caching.Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
				}
			}

			return HttpRuntime.Cache["Avatar" + userId] as byte[];
		}

		//WINDOWS ONLY - avatar image/binary 
		public static void SaveAvatarImageToDB(int userId, byte[] image)
		{
			// Eviction comes before the write so the next GetAvatarImageFromDB call reloads from
			// SQL instead of serving the old bytes.
			HttpRuntime.Cache.Remove("Avatar" + userId);//to guarantee fresh user data from SQL next page hit

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				// The existence check picks between changing an existing row and inserting a new
				// one.
				var exists = cn.Query<int>("SELECT UserID FROM UserAvatars WHERE UserID=@userId", new { userId });

				if (exists.Any())
				{
					// For an existing row, a null image deletes it and a non-null image replaces
					// it. When no row exists, the insert runs with whatever image was passed.
					var q = image == null ?
						"DELETE FROM UserAvatars WHERE UserID=@userId" :
						"UPDATE UserAvatars SET ImageData=@image WHERE UserID=@userId";

					cn.Execute(q, new{userId, image });
				}
				else
					cn.Execute("INSERT INTO UserAvatars (ImageData, UserID) VALUES (@image, @userId)", new { userId = userId, image = image });
			}
		}


		/// <summary>
		/// Stores the current user's last-seen time and client details, at most once every five
		/// minutes per session. Without a request or session nothing is written.
		/// </summary>
		public static void UpdateLastSeenDate(string ipAddress, string hostName, string userAgent)
		{
			if (HttpContext.Current != null && HttpContext.Current.Session != null)
			{
				// Added to fix: a lot of DB load - updating the last seen date (repeating update with same value)
				var lastUpdated = HttpContext.Current.Session["LastSeenWrite"] as DateTime?;
				// The session stamp throttles writes. With a write at 10:00, a call at 10:03
				// returns here and a call at 10:06 writes again.
				if (lastUpdated != null && lastUpdated > DateTime.Now.AddMinutes(-5))
					return;

				// The user agent is cut to its first 255 characters; null client values become
				// empty strings in the parameters below.
				if (userAgent != null && userAgent.Length > 255)
					userAgent = userAgent.Substring(0, 255);

				using (SqlCommand cmd = DBUtils.GetNewCommandObject(null))
				{
					cmd.CommandText = "UPDATE hdUsers SET LastSeen=@LastSeen, IPAddress=@IPAddress, HostName=@HostName, UserAgent=@UserAgent WHERE UserID=@UserID";

					// The stored time comes from VariousUtils.GetCurrTime, while the throttle
					// stamp uses the server's DateTime.Now.
					cmd.Parameters.AddWithValue("@LastSeen", VariousUtils.GetCurrTime());
					cmd.Parameters.AddWithValue("@UserID", CurrentUserID);
					cmd.Parameters.AddWithValue("@IPAddress", ipAddress ?? "");
					cmd.Parameters.AddWithValue("@HostName", hostName ?? "");
					cmd.Parameters.AddWithValue("@UserAgent", userAgent ?? "");

					cmd.Connection.Open();
					cmd.ExecuteNonQuery();
					cmd.Connection.Close();
				}

				// The stamp is set only after the update has run, so a throwing write leaves it
				// unset and the next call tries again.
				HttpContext.Current.Session["LastSeenWrite"] = DateTime.Now;
			}
		}

		#endregion Current user stuff

		#region Categories

		
		/// <summary>
		/// Removes one user and category pair; nothing happens if the pair was not there.
		/// </summary>
		public static void DelCategoryPermission(int userId, int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM hdCategoryPermissions WHERE CategoryID=@categoryId AND UserID=@userId", new { categoryId, userId });
		}

		/// <summary>
		/// The IF NOT EXISTS guard turns a repeated grant of the same pair into a no-op instead of
		/// a duplicate row.
		/// </summary>
		public static void AddCategoryPermission(int userId, int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute(@"if not exists (SELECT UserID FROM hdCategoryPermissions WHERE UserID=@UserID and CategoryID=@CategoryID)
					INSERT INTO hdCategoryPermissions (UserID, CategoryID) VALUES (@UserID, @CategoryID)", new { UserID = userId, CategoryID = categoryId });
		}

		/// <summary>
		/// Grants every category of the current instance (Instance.CurrentInstanceID, not the
		/// user's own instance) that the user lacks. The NOT IN filter makes a second run insert
		/// nothing. The ids are formatted straight into the SQL text.
		/// </summary>
		public static void AddAllCategoryPermissionsToUser(int userId)
		{
			var q = string.Format(@"INSERT INTO hdCategoryPermissions (UserID, CategoryID) 
				SELECT {0} as UserID, CategoryID
				FROM hdCategories WHERE InstanceID={1} AND CategoryID NOT IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID={0})", userId, HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
			
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute(q);
		}

		/// <summary>
		/// Drops every category grant the user holds, in any instance.
		/// </summary>
		public static void DelAllCategoryPermissionsFromUser(int userId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM hdCategoryPermissions WHERE UserID=" + userId);
		}

		/// <summary>
		/// Drops every user's grant on this category.
		/// </summary>
		public static void DelAllUserPermissionsFromCategory(int categoryId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("DELETE FROM hdCategoryPermissions WHERE CategoryID=" + categoryId);
		}

		/// <summary>
		/// Looks the answer up in three places, cheapest first: the request's Items, then the
		/// session entry stored with a 15-minute timeout, then IsTech against the database. A
		/// result found at a slower level is copied into the faster ones.
		/// </summary>
		public static bool IsCurrentUserTech()
		{
			// Signed out: both cached flags are cleared so a later sign-in in the same session is
			// not answered from the previous user's value.
			if (CurrentUserID == 0)
			{
				HttpContext.Current.Session.Remove("IsTech");
				HttpContext.Current.Items.Remove("IsTech");

				return false;
			}

			var isTech = HttpContext.Current.Items["IsTech"] as bool?;
			if (isTech.HasValue)
				return isTech.Value;

			isTech = HttpContext.Current.Session.GetWithTimeout("IsTech") as bool?;
			if (isTech.HasValue)
			{
				HttpContext.Current.Items["IsTech"] = isTech.Value;

				return isTech.Value;
			}

			// IsTech always returns a bool, so isTech has a value from here on.
			isTech = IsTech(CurrentUserID);
			HttpContext.Current.Items["IsTech"] = isTech.Value;

			HttpContext.Current.Session.AddWithTimeout("IsTech", isTech.Value, TimeSpan.FromMinutes(15));

			return isTech.Value;
		}

		/// <summary>
		/// Id 0 is never a tech and administrators always are, checked without a connection of this
		/// class. Otherwise a new unopened connection goes to the overload, which opens and closes
		/// it; the using block disposes it.
		/// </summary>
		public static bool IsTech(int userId)
		{
			if (userId == 0)
				return false;

			if (UserHelpers.IsAdmin(userId))
				return true;

			bool result = false;
			using (SqlConnection cn = DBUtils.GetNewConnection())
				result = IsTech(userId, cn);

			return result;
		}

		/// <summary>
		/// Returns true for admins and for any user holding at least one category grant, whichever
		/// category that is. The caller's connection is opened only if it arrived closed and closed
		/// only in that case. Dapper buffers query results by default, so res can still be read
		/// after the close.
		/// </summary>
		public static bool IsTech(int userId, SqlConnection cn)
		{
			if (userId == 0)
				return false;

			if (UserHelpers.IsAdmin(userId,cn))
				return true;

			var needToOpenExternalConnection = cn.State != System.Data.ConnectionState.Open;

			if (needToOpenExternalConnection)
				cn.Open();

			var res = cn.Query("SELECT TOP 1 UserID FROM hdCategoryPermissions WHERE UserID=" + userId); // do NOT change this request without profiling. it turned out to be very fast in execution it is.
			
			if (needToOpenExternalConnection) //only if we opened it, not if it was already open
				cn.Close();

			return res.Any();
		}


		#endregion

		#region Company related stuff

		private static void UnitTest()
		{

			GetCompanies(0);
		}

		/// <summary>
		/// Returns a DataTable with CompanyID and Name for each company of the instance, or an
		/// empty table when it has none. The reader is fully loaded into the table before the
		/// connection closes.
		/// </summary>
		public static DataTable GetCompanies(int instanceId)
		{
			DataTable dt = new DataTable();

			using (SqlCommand cmd = DBUtils.GetNewCommandObject(null))
			{
				cmd.Connection.Open();
				cmd.CommandText = "SELECT CompanyID, Name FROM hdCompanies WHERE InstanceID=" + instanceId;

				SqlDataReader reader = cmd.ExecuteReader();
				dt.Load(reader);

				cmd.Connection.Close();
			}

			return dt;
		}

		/// <summary>
		/// Null or empty names return null without a query. ExecuteScalar gives null when no row
		/// matches, and the as int? cast turns that into a null result.
		/// </summary>
		public static int? GetCompanyIDByName(int instanceId, string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;

			object companyId = null;

			using (SqlCommand cmd = DBUtils.GetNewCommandObject(null))
			{
				cmd.Connection.Open();
	
				cmd.CommandText = "SELECT CompanyID FROM hdCompanies WHERE Name=@Name AND InstanceID=@InstanceID";
				cmd.Parameters.AddWithValue("@Name", name);
				cmd.Parameters.AddWithValue("@InstanceID",instanceId);
				companyId = cmd.ExecuteScalar();

				cmd.Connection.Close();

			}

			return companyId as int?;
		}

		/// <summary>
		/// Tries a lookup first and creates only on a miss; CreateCompany repeats the lookup
		/// itself. Empty or blank names end up as null, because both calls return null for them.
		/// </summary>
		public static int? GetOrCreateCompanyByName(int instanceID, string name)
		{
			var companyId = UserUtils.GetCompanyIDByName(instanceID, name);

			if(companyId == null)
				companyId = UserUtils.CreateCompany(instanceID, name);

			return companyId;
		}

		/// <summary>
		/// Despite its name this returns an existing company's id when one with the same name is
		/// found, and inserts only otherwise. Null, empty and whitespace-only names give null. The
		/// name is stored as passed, untrimmed.
		/// </summary>
		public static int? CreateCompany(int instanceId, string companyName)
		{
			if (string.IsNullOrEmpty(companyName))
				return null;

			if (companyName.Trim().Length == 0) 
				return null;
			
			//check if we already have this company:
			var existingCompanyId = GetCompanyIDByName(instanceId, companyName);
			if (existingCompanyId != null) 
				return existingCompanyId;

			int companyId = 0;

			using (SqlCommand cmd = DBUtils.GetNewCommandObject(null))
			{
				cmd.Connection.Open();

				// @@IDENTITY comes back as a numeric value, hence the Convert.ToInt32 on the
				// scalar.
				cmd.CommandText = @"INSERT INTO hdCompanies (InstanceID, Name) VALUES (@InstanceID, @Name)
					SELECT @@IDENTITY";

				cmd.Parameters.AddWithValue("@Name", companyName);
				cmd.Parameters.AddWithValue("@InstanceID", instanceId);

				companyId = Convert.ToInt32(cmd.ExecuteScalar());

				cmd.Connection.Close();

			}

			return companyId;
		}

	
		#endregion
		
		#region Users
		/// <summary>
		/// Refreshes each enabled user of the current instance from Active Directory. Users AD has
		/// no entry for are skipped.
		/// </summary>
		public static void SyncFromAd()
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var q = "SELECT hdUsers.UserID, hdUsers.UserName FROM hdUsers WHERE Disabled=0 AND hdUsers.InstanceID=" + HelpDesk.BusinessLayer.Instance.CurrentInstanceID;

				foreach (var user in cn.Query<UserInfo>(q))
				{
					// Dapper maps the UserName column onto Username because its column matching
					// ignores case.
					string email, firstName, lastName, phone, location, company, notFoundAttributes, department;
					byte[] thumbNail;

					if (ADUtils.GetUserPropertiesFromAD(user.Username, out email, out firstName, out lastName, out phone, out location, out notFoundAttributes, out company, out thumbNail, out department))
					{
						// The AD company name is found or created; a blank one yields a null
						// CompanyID, which UpdateUser writes as NULL.
						var companyId = CreateCompany(HelpDesk.BusinessLayer.Instance.CurrentInstanceID, company);
						// With these arguments notes, send-email, disabled and manager flags are
						// left as they are, and the empty lang keeps the stored language. The null
						// signature and greeting become empty strings in UpdateUser. An exception
						// from UpdateUser, such as EmailAlreadyTakenException for an email held by
						// another user, propagates and ends the loop for the remaining users.
						UpdateUser(user.UserID, user.Username, email, firstName, lastName, null, phone, location, "", null, companyId, department, null, null, null, null);

						// The stored avatar is replaced only when AD returned a photo.
						if (thumbNail != null)
							SaveAvatarImageToDB(user.UserID, thumbNail);
					}
				}
			}
		}

		/// <summary>
		/// Returns enabled users of the instance who are administrators or hold a grant on this
		/// category. They are sorted by last name, or by username when the last name is empty. The
		/// caller's connection is opened and closed only if it arrived closed, and the buffered
		/// result stays readable afterwards.
		/// </summary>
		public static IEnumerable<UserInfo> GetTechUsersForCategory(int categoryId, int instanceId, SqlConnection cn)
		{
			var needToOpenExternalConnection = cn.State != System.Data.ConnectionState.Open;

			if (needToOpenExternalConnection)
				cn.Open();

			var res = cn.Query<UserInfo>(@"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.Email,
				CASE WHEN hdUsers.LastName is null OR hdUsers.LastName = '' THEN hdUsers.UserName ELSE hdUsers.LastName END AS OrderByName
				FROM hdUsers
				WHERE hdUsers.Disabled=0
				AND hdUsers.InstanceID=@InstanceID
				AND (
					hdUsers.IsAdministrator=1
					OR hdUsers.UserID IN
						(SELECT UserID
						FROM hdCategoryPermissions
						WHERE CategoryID = @CategoryID)
				)
				ORDER BY OrderByName", new { CategoryID = categoryId, InstanceID = instanceId });
			
			if (needToOpenExternalConnection) //only if we opened it, not if it was already open
				cn.Close();

			return res;
		}

		/// <summary>
		/// Like GetTechUsersForCategory but for the current instance: enabled administrators plus
		/// anyone with a grant on any category, sorted by LastName then UserName.
		/// </summary>
		public static IEnumerable<UserInfo> GetTechUsers()
		{
			IEnumerable<UserInfo> res;

			using (var cn = DBUtils.GetNewConnection())
			{
				cn.Open();

				res = cn.Query<UserInfo>(@"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName
					FROM         hdUsers
					WHERE hdUsers.InstanceID=@InstanceID
					AND hdUsers.Disabled=0
					AND (
						hdUsers.IsAdministrator=1
						OR hdUsers.UserID IN
							(SELECT UserID
							FROM hdCategoryPermissions)
					)
					ORDER BY LastName, UserName", new { InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID });
			}

			return res;
		}


		//used only for windows authentication 
		public static int AddNewWindowsUser(string username, string email, string firstName, string lastName, string phone, string location, string lang, int instanceId, string company, string department, byte[] jpegPhoto)
		{
			//company may be null, it's fine. new companyId may be null - fine too
			var companyId = CreateCompany(HelpDesk.BusinessLayer.Instance.CurrentInstanceID, company);

			// Company lookup and creation above use the current instance, not the instanceId
			// parameter. A non-blank email that already belongs to a user is only accepted if that
			// user's login equals its email; the row is then taken over by this Windows login.
			if (!string.IsNullOrEmpty(email) && email.Trim() != "")//special case for windows authentication
			{
				//let's see if the user is already registered with this email (WITH a different login)
				var u = UserHelpers.GetUserIDByEmail(email, instanceId);
				if (u != 0) //hmm... we already have this user in DB with a different username! tell me that can be?!?!
				{
					//one last check - if the already-registered user has the "temp" email as login - it's fine - rename that login - it was probably saved to DB by our "fake email" generator earlier
					var userInfo = GetUserInfoById<UserInfo>(u);
					if (userInfo.Username == userInfo.Email)
					{
						// These arguments clear notes and department, keep the stored language
						// (null lang), re-enable the account (disabled false) and empty the
						// signature and greeting.
						UpdateUser(u, username, email, firstName, lastName, "", phone, location, null, null, companyId, "", false, null, null, null);
						if (jpegPhoto != null) SaveAvatarImageToDB(u, jpegPhoto);
						return u;
					}

					throw new ArgumentException(string.Format("Email '{0}' is already taken", email));
				}
			}

			//new user - just add him to DB
			var newUserId = UserUtils.AddNewUser(username, string.Empty, email, firstName, lastName, phone, location, "",
				HelpDesk.BusinessLayer.Instance.CurrentInstanceID, false, companyId, department);

			if (jpegPhoto != null) SaveAvatarImageToDB(newUserId, jpegPhoto);

			return newUserId;
		}

		//userCompanyname: company to put the user in (found or created by name) when companyId is not given
		public static int AddNewUser(string username, string password, string email, string firstName, string lastName, string phone, string location, string lang, int instanceId, bool sendWelcomeEmail, int? companyId = null, string department = "", bool? isAdmin = null, string userCompanyname = "")
		{

			// Checks run before any insert: the username must be unused in the instance, and a
			// non-blank email must be too; either clash throws ArgumentException. Null lang and
			// email become empty strings. The company is chosen in order: the explicit companyId,
			// then userCompanyname (found or created), then a company whose EmailDomain matches
			// the email's domain.
			if (UserHelpers.GetUserIDByUsername(username, instanceId) != 0) //username check
				throw new ArgumentException(string.Format("Username '{0}' already taken", username));
			if (lang == null) lang = "";
			if (email == null) email = "";

			if (!String.IsNullOrEmpty(email) && email.Trim() != "")
			{
				var u = UserHelpers.GetUserIDByEmail(email, instanceId);
				if (u != 0)
					throw new ArgumentException(string.Format("Email '{0}' is already taken", email));
			}

			int userID = 0;

			if (companyId == null && !string.IsNullOrEmpty(userCompanyname) && userCompanyname.Trim() != "")
				companyId = GetOrCreateCompanyByName(instanceId, userCompanyname);

			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				// Domain matching only applies when no company was resolved above and the email is
				// not blank.
				if (companyId == null && !string.IsNullOrEmpty(email) && email.Trim() != "") //HD-1529 auto-assign user's company if not set explicitly
				{
					//check if can assign company
					var emailDomain = email.Substring(email.LastIndexOf("@") + 1);

					var availableCompanyId = cn.Query<int?>(@"SELECT CompanyID
						FROM hdCompanies
						WHERE InstanceID = @instanceId AND
							(EmailDomain = @emailDomain OR EmailDomain LIKE @pattern1 OR EmailDomain LIKE @pattern2 OR EmailDomain LIKE @pattern3)", 
							new
							{
							emailDomain = emailDomain,
							pattern1 = emailDomain + ";" + "%",
							pattern2 = "%" + ";" + emailDomain,
							pattern3 = "%" + ";" + emailDomain + ";" + "%",
							instanceId = instanceId
							}).FirstOrDefault();

					if (availableCompanyId != null)
						companyId = availableCompanyId;
				}

				// The email is stored lowercased. The password is stored as CryptoUtils.MD5Hash of
				// it, while an empty password stays empty (AddNewWindowsUser always passes empty).
				// isAdmin null means not an administrator.
				userID = (int)cn.Query<decimal>(@"INSERT INTO hdUsers (Username, Email, Password, FirstName, LastName, Phone, Location, Lang, InstanceID, Notes, CompanyID, IsAdministrator, Department) 
					VALUES (@Username, @Email, @Password, @FirstName, @LastName, @Phone, @Location, @Lang, @InstanceID, @Notes, @CompanyID, @IsAdministrator, @Department) 
					SELECT @@IDENTITY", new
					{
						Username = username,
						Email = email.ToLower(),
						Password = String.IsNullOrEmpty(password) ? "" : CryptoUtils.MD5Hash(password),
						FirstName = firstName ?? "",
						LastName = lastName ?? "",
						Phone = phone,
						Location = location,
						Lang = lang,
						InstanceID = instanceId,
						Notes = "",
						CompanyID = companyId,
						IsAdministrator = isAdmin ?? false,
						Department = department
					}).FirstOrDefault();
				
			}

			var instanceSettings = Settings.GetParticularInstanceSettingsObject(instanceId);

			// The welcome email needs the flag, notifications enabled for the instance and a
			// non-blank address.
			if (sendWelcomeEmail && instanceSettings.EmailNotificationsEnabled && email.Trim() != "") //!!!!!!!! without trim there was a bug: sent pointless emails to default admin
			{
				//send email about new account
				string url = VariousUtils.GetApplicationURL(instanceId);
				// Without a known application URL the link is empty. Forms authentication points
				// it at the login page, while Windows authentication uses the bare URL.
				if (url == null)
					url = "";
				else if (!ADUtils.IsWindowsAuthentication())
					url = url + "/User/Login";

				string[] emailArr = new string[] { email };
				string body = instanceSettings.WelcomeEmailBody;
				// #username# and #password# are filled only under forms authentication, using the
				// plain password passed in rather than the stored hash. #URL# is filled in every
				// case.
				if (!ADUtils.IsWindowsAuthentication()) //no fun with windows auth
				{
					body = body.Replace("#username#", username);
					body = body.Replace("#password#", password);
				}
				body = body.Replace("#URL#", url);

				SendMail.Send(emailArr, instanceSettings.WelcomeEmailSubj, body, "", instanceId);
			}

			return userID;
		}

		/// <summary>
		/// The merge runs only when both users exist and share an instance; the query then returns
		/// a row, and otherwise the method returns silently.
		/// </summary>
		public static void MergeUsers(int toUserId, int fromUserId)//merges fromUserId into toUserId
		{
			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var instances = cn.Query("SELECT InstanceID FROM hdUsers WHERE UserID=@FromUserID AND InstanceID = (SELECT InstanceID FROM hdUsers WHERE UserID=@ToUserID)", new { FromUserID = fromUserId, ToUserID = toUserId });
				if (!instances.Any())
					return;
				
				// References are moved before DeleteUser runs, so its cleanup of fromUserId's
				// issues and comments finds nothing of them left to delete.
				cn.Execute("UPDATE hdIssues SET UserID = @ToUserID WHERE UserID = @FromUserID", new { ToUserID = toUserId, FromUserID = fromUserId });
				cn.Execute("UPDATE hdIssues SET AssignedToUserID = @ToUserID WHERE AssignedToUserID = @FromUserID", new { ToUserID = toUserId, FromUserID = fromUserId });
				cn.Execute("UPDATE hdComments SET UserID = @ToUserID WHERE UserID = @FromUserID", new { ToUserID = toUserId, FromUserID = fromUserId });
				cn.Execute("UPDATE hdOnBehalfIssues SET SubmittedByUserID = @ToUserID WHERE SubmittedByUserID = @FromUserID", new { ToUserID = toUserId, FromUserID = fromUserId });
				cn.Execute("UPDATE hdNews SET UserID = @ToUserID WHERE UserID = @FromUserID", new { ToUserID = toUserId, FromUserID = fromUserId });
					
				//HD-1626 avoid FK conflict
				cn.Execute("UPDATE hdIssueSubscribers SET UserID = @ToUserID WHERE UserID = @FromUserID AND IssueID NOT IN (SELECT IssueID FROM hdIssueSubscribers WHERE UserID=@ToUserID) ", new { ToUserID = toUserId, FromUserID = fromUserId });
				// Subscriber and asset links move only where toUserId is not already linked to the
				// same issue or item, which avoids duplicate pairs. Leftover subscriber rows still
				// on fromUserId are removed by DeleteUser.
				cn.Execute("UPDATE hdAssetUsers SET UserID = @ToUserID WHERE UserID = @FromUserID AND ItemID NOT IN (SELECT ItemID FROM hdAssetUsers WHERE UserID=@ToUserID) ", new { ToUserID = toUserId, FromUserID = fromUserId });
			}

			// Runs after the connection above is disposed, in DeleteUser's own transaction; the
			// updates above are not part of it.
			DeleteUser(fromUserId);
		}

		/// <summary>
		/// Updates profile fields and resets the cached user info. The email goes first through
		/// UpdateUserEmail, which writes it on its own command and fails when the address belongs
		/// to another user or the user id is missing.
		/// </summary>
		public static void UpdateUser(int userID, string username, string email, string firstName, string lastName, string notes, string phone, string location, string lang, bool? sendEmail, int? companyId, string department, bool? disabled, string signature, string greeting, bool? isManager)
		{
			if (!UpdateUserEmail(userID, email))
				throw new EmailAlreadyTakenException();

			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				// First throws if the user row is gone.
				int instanceId = cn.Query<int>("SELECT InstanceID FROM hdUsers where UserID=@UserID", new { UserID = userID }).First(); 

				int userIdByUsername = UserHelpers.GetUserIDByUsername(username, instanceId);
				if (userIdByUsername != 0 && userIdByUsername != userID)
					throw new ArgumentException("Username already taken");
				
				var parameters = new DynamicParameters();

				// These columns are always written. Of the optional ones below, a null sendEmail,
				// disabled, notes or isManager and a null or empty lang leave the stored value
				// unchanged. Signature and greeting are always written, with null stored as an
				// empty string.
				var query = "UPDATE hdUsers SET UserName=@UserName, FirstName=@FirstName, LastName=@LastName, Phone=@Phone, Location=@Location, CompanyID=@CompanyID, Department = @Department";

				// For example disabled true with the other optional values null produces "...,
				// Disabled=@Disabled, Signature=@Signature, Greeting=@Greeting WHERE UserID=5" for
				// user 5.
				if (sendEmail != null)
				{
					query += ", SendEmail=@SendEmail";
					parameters.Add("@SendEmail", sendEmail.Value);
				}

				if (disabled != null)
				{
					query += ", Disabled=@Disabled";
					parameters.Add("@Disabled", disabled.Value);
				}

				if (notes != null)
				{
					query += ", Notes=@Notes";
					parameters.Add("@Notes", notes);
				}

				if (isManager != null)
				{
					query += ", IsManager = @IsManager";
					parameters.Add("@IsManager", isManager);
				}

				if (!string.IsNullOrEmpty(lang))
				{
					query += ", Lang=@Lang";
					parameters.Add("@Lang", lang);
				}

				signature = signature ?? "";
				query += ", Signature=@Signature";
				parameters.Add("@Signature", signature);

				greeting = greeting ?? "";
				query += ", Greeting=@Greeting";
				parameters.Add("@Greeting", greeting);

				parameters.Add("@UserName", username);
				parameters.Add("@FirstName", firstName ?? "");
				parameters.Add("@LastName", lastName ?? "");
				parameters.Add("@Phone", phone ?? "");
				parameters.Add("@Location", location ?? "");
				parameters.Add("@CompanyID", companyId); // Dapper sends null as NULL (it refuses DBNull.Value)
				parameters.Add("@Department", department);

				query += " WHERE UserID=" + userID;

				cn.Execute(query, parameters);
			}

			// Clears UserHelpers' cached copy of this user so the next read sees the new values.
			UserHelpers.ResetUserInfoCacheForUserId(userID);
		}

		public static void Disable(int userId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET Disabled=1 WHERE UserID=" + userId);
		}

		public static void Enable(int userId)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET Disabled=0 WHERE UserID=" + userId);
		}

		/// <summary>
		/// Returns true when the email was written or was already this user's, and false when the
		/// user id has no row or another user of the same instance holds the address. For example,
		/// user 5 asking for an address held by user 9 gets false and nothing is written.
		/// </summary>
		public static bool UpdateUserEmail(int userID, string newEmail)
		{
			bool result;

			using (SqlCommand cmd = DBUtils.GetNewCommandObject(null))
			{
				
				cmd.CommandText = "SELECT InstanceID FROM hdUsers WHERE UserID=" + userID;
				cmd.Connection.Open();
				object instanceIdObj = cmd.ExecuteScalar();

				if (instanceIdObj != null)
				{
					int instanceId = Convert.ToInt32(instanceIdObj);

					int userIdByNewEmail = UserHelpers.GetUserIDByEmail(newEmail, instanceId);//email uniqueness per instance

					if (userIdByNewEmail == 0 || userIdByNewEmail == userID)
					{
						if (userIdByNewEmail != userID)
						{
							// The email is stored as given; AddNewUser, by contrast, lowercases
							// it.
							cmd.CommandText = "UPDATE hdUsers SET Email=@Email WHERE UserID=" + userID;
							cmd.Parameters.Clear();
							cmd.Parameters.AddWithValue("@Email", newEmail);
							cmd.ExecuteNonQuery();
						}//else - user found by email, and email didn't change - no changes needed to email
						result = true;
					}
					else //user found by email, but emails are different - email belongs to another user - cannot change email
						result = false;
				}
				else
					result = false;

				cmd.Connection.Close();
			}

			return result;
		}

		public static void SetIsAdministrator(int userID, bool isAdministrator)
		{
			using (SqlConnection cn = DBUtils.GetNewConnection())
			{
				cn.Open();
				cn.Execute("UPDATE hdUsers SET IsAdministrator=@IsAdministrator WHERE UserID=@UserID", new { IsAdministrator = isAdministrator, UserID = userID });
			}
		}

		/// <summary>
		/// Only assigns an existing company with exactly this name; an unknown or empty name
		/// changes nothing and creates no company.
		/// </summary>
		public static void UpdateUserCompanyByCompanyName(int instanceId, int userId, string companyName)
		{
			int? companyID = GetCompanyIDByName(instanceId,companyName);
			if (companyID != null)
			{
				using (SqlConnection cn = DBUtils.GetNewConnection())
				{
					cn.Open();
					cn.Execute("UPDATE hdUsers SET CompanyID=@CompanyID WHERE UserID=@UserID", new { CompanyID = companyID, UserID = userId });
				}
			}
		}

		#endregion

		#region Deletes
		/// <summary>
		/// Users are detached first so no user row still points at the company when it is deleted.
		/// The two statements do not share a transaction.
		/// </summary>
		public static void DeleteCompany(int companyId)
		{
			using (var cmd = DBUtils.GetNewCommandObject(null))
			{
				cmd.Connection.Open();

				cmd.CommandText = "UPDATE hdUsers SET CompanyID=NULL WHERE CompanyID=" + companyId;
				cmd.ExecuteNonQuery();
				
				cmd.CommandText = "DELETE FROM hdCompanies WHERE CompanyID=" + companyId;
				cmd.ExecuteNonQuery();

				cmd.Connection.Close();
			}
		}

		/// <summary>
		/// Removes the user and everything hanging off them in one transaction: rows tied to the
		/// user's issues, then the user's own comments, grants, attachments and subscriptions, then
		/// the issues themselves. Issues merely assigned to the user are kept and unassigned. Any
		/// exception rolls everything back and returns false instead of propagating.
		/// </summary>
		public static bool DeleteUser(int userId)
		{
			bool result;

			using (var cmd = DBUtils.GetNewCommandObject(null))
			{
				cmd.Connection.Open();

				var transaction = cmd.Connection.BeginTransaction();

				// SqlClient requires a command on a connection with a pending transaction to be
				// enrolled in it, so this assignment must precede the first ExecuteNonQuery.
				cmd.Transaction = transaction;
				try
				{
					cmd.CommandText = "DELETE FROM hdComments WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdComments WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdCategoryPermissions WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					//delete issue attachments for issues of this user
					cmd.CommandText = "DELETE FROM hdFileAttachments WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdCustomFieldValues WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdIssueSubscribers WHERE IssueID IN (SELECT IssueID FROM hdIssues WHERE UserID=" + userId + ")";
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdFileAttachments WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdIssueSubscribers WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					//delete issues of this user
					cmd.CommandText = "DELETE FROM hdIssues WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					cmd.CommandText = "UPDATE hdIssues SET AssignedToUserID=NULL WHERE AssignedToUserID=" + userId;
					cmd.ExecuteNonQuery();

					cmd.CommandText = "DELETE FROM hdUsers WHERE UserID=" + userId;
					cmd.ExecuteNonQuery();

					transaction.Commit();
					
					result = true;
				}
				catch
				{
					transaction.Rollback();
					result = false;
				}
				finally
				{
					cmd.Connection.Close();
				}
			}

			return result;
		}
        #endregion

        #region User-related statistics

        /// <summary>
        /// Counts issues assigned to the user within the current instance only.
        /// </summary>
        public static int GetAssignedTicketsCount(int userId)
		{
			using (SqlCommand cmd = DBUtils.GetNewCommandObject(null))
			{
				cmd.CommandText = "SELECT Count(IssueID) FROM hdIssues WHERE InstanceID=@InstanceID and AssignedToUserID=@AssignedToUserID";
				cmd.Parameters.AddWithValue("@AssignedToUserID", userId);
				cmd.Parameters.AddWithValue("@InstanceID", HelpDesk.BusinessLayer.Instance.CurrentInstanceID);

				cmd.Connection.Open();

				int count = Convert.ToInt32(cmd.ExecuteScalar());

				cmd.Connection.Close();

				return count;
			}
		}

		/// <summary>
		/// Counts issues the user submitted within the current instance only.
		/// </summary>
		public static int GetSubmittedTicketsCount(int userId)
		{
			using (SqlCommand cmd = DBUtils.GetNewCommandObject(null))
			{
				cmd.CommandText = "SELECT Count(IssueID) FROM hdIssues WHERE InstanceID=@InstanceID and UserID=@UserID";
				cmd.Parameters.AddWithValue("@UserID", userId);
				cmd.Parameters.AddWithValue("@InstanceID", HelpDesk.BusinessLayer.Instance.CurrentInstanceID);

				cmd.Connection.Open();

				int count = Convert.ToInt32(cmd.ExecuteScalar());

				cmd.Connection.Close();

				return count;
			}
		}

		/// <summary>
		/// Counts issues the user filed on someone else's behalf; unlike the two counts above, this
		/// one is not limited to an instance.
		/// </summary>
		public static int GetSubmittedOnBehalfCount(int userId)
		{
			using (var cn = DBUtils.GetNewConnection())
			{
				cn.Open();

				int result = cn.Query<int>("SELECT COUNT(IssueID) FROM hdOnBehalfIssues WHERE SubmittedByUserID=@UserID", new { UserID = userId }).FirstOrDefault();

				cn.Close();

				return result;
			}
		}

		#endregion

		#region Name shortcuts
		/// <summary>
		/// Id 0 returns an empty string without a database call.
		/// </summary>
		public static string GetUserFullName(int userId)
		{
			if (userId == 0)
				return "";

			return GetUserFullName(GetUserInfoById<UserInfo>(userId));
		}

		public static string GetUserFullName(UserInfo u)
		{
			return GetUserFullName(u.Username, u.FirstName, u.LastName, false);
		}

		public static string GetUserFullName(object username, object firstName, object lastName)
		{
			return GetUserFullName(username, firstName, lastName, false);
		}

		/// <summary>
		/// The full name is used only when both first and last name are non-empty: "Jane" and "Doe"
		/// give "Jane Doe", and with returnBothFullNameAndLogin the username without its domain is
		/// prefixed followed by ", ". A missing first or last name falls back to the username
		/// without its domain, and a null username gives "".
		/// </summary>
		public static string GetUserFullName(object username, object firstName, object lastName, bool returnBothFullNameAndLogin)
		{
			if (firstName != null && firstName.ToString() != "" && lastName != null && lastName.ToString() != "")
			{
				var res = firstName + " " + lastName;
				
				if (returnBothFullNameAndLogin)
					return UserHelpers.RemoveDomainFromUsername(username.ToString()) + ", " + res; //strip domain from username

				return res;
			}
			
			if (username != null)
				return UserHelpers.RemoveDomainFromUsername(username.ToString());
			
			return "";
		}

		#endregion

		/// <summary>
		/// Returns null for id 0 or an unknown user. With returnFullNameIfSpecified false it
		/// returns the raw UserName, domain included. A passed connection is opened and closed only
		/// if it arrived closed; when none is passed, a new one is created for the lookup.
		/// </summary>
		public static string GetUserNameById(int userId, SqlConnection cn = null, bool returnFullNameIfSpecified = true)
		{
			if (userId == 0)
				return null;
			
			if (cn == null)
				cn = DBUtils.GetNewConnection();
			
			var needToOpenExternalConnection = cn.State != System.Data.ConnectionState.Open;
			if (needToOpenExternalConnection)
				cn.Open();

			string userName = null;
			var user = cn.Query("SELECT UserName, FirstName, LastName FROM hdUsers WHERE UserID=@UserID", new { UserID = userId });
			
			if (user.Any())
			{
				if (returnFullNameIfSpecified)
					userName = GetUserFullName(user.First().UserName, user.First().FirstName, user.First().LastName);
				else
					userName = user.First().UserName;
			}

			if (needToOpenExternalConnection) //only if we opened it, not if it was already open
				cn.Close();

			return userName;
		}

		/// <summary>
		/// The LEFT JOIN keeps users without a company, with null company fields. The aliases, such
		/// as IsAdministrator as IsAdmin, line columns up with property names. An unknown id, or
		/// one outside the given instance, gives null. An empty Lang is filled from the user's own
		/// instance settings, not the current instance.
		/// </summary>
		public static T GetUserInfoById<T>(int userId, int? instanceId = null) where T : UserInfo
		{
			T userInfo;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				string q = @"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.Email, hdUsers.FirstName, hdUsers.LastName, hdUsers.Notes,
						hdUsers.Location, hdUsers.Phone, hdUsers.IsAdministrator as IsAdmin, hdUsers.Disabled, hdUsers.SendEmail,
						hdUsers.CompanyID, hdUsers.LastSeen, hdUsers.IPAddress, hdUsers.HostName, hdUsers.Lang, hdUsers.UserAgent, 
						hdCompanies.Name as CompanyName, hdUsers.Signature, hdUsers.Greeting, hdCompanies.CRMID, hdUsers.Password, hdUsers.Department,
						hdUsers.IsManager, hdUsers.TechTutorialShown, hdUsers.InstanceID, hdCompanies.Notes AS CompanyNotes
					FROM hdUsers
					LEFT JOIN hdCompanies ON hdUsers.CompanyID=hdCompanies.CompanyID
					WHERE UserID=" + userId;

				if (instanceId != null)
					q += " AND hdUsers.InstanceID=" + instanceId;

				userInfo = cn.Query<T>(q).FirstOrDefault();

				if (userInfo != null && string.IsNullOrEmpty(userInfo.Lang))
					userInfo.Lang = Settings.GetParticularInstanceSettingsObject(userInfo.InstanceID).Language;
			}

			return userInfo;
		}

		/// <summary>
		/// Reuses the caller's command: its parameters are cleared before and after and its
		/// CommandText is overwritten, so the caller must set both again before reusing it. An
		/// unknown company leaves name and crmId null, and a NULL CRMID leaves crmId null. The
		/// connection is opened and closed only if it arrived closed.
		/// </summary>
		public static void GetCompanyDataById(int companyId, SqlCommand cmd, out string name, out int? crmId)
		{
			var needToOpenExternalConnection = cmd.Connection.State != System.Data.ConnectionState.Open;

			if (needToOpenExternalConnection)
				cmd.Connection.Open();

			name = null;
			crmId = null;
			cmd.Parameters.Clear();
			cmd.CommandText = "SELECT Name, CRMID FROM hdCompanies WHERE CompanyID=@CompanyID";
			cmd.Parameters.AddWithValue("@CompanyID", companyId);
			
			SqlDataReader reader = cmd.ExecuteReader();

			if (reader.Read())
			{
				name = reader["Name"].ToString();

				if (reader["CRMID"] != null && reader["CRMID"] != DBNull.Value)
					crmId = (int)reader["CRMID"];
			}

			cmd.Parameters.Clear();
			reader.Close();

			if (needToOpenExternalConnection) //only if we opened it, not if it was already open
				cmd.Connection.Close();
		}

		/// <summary>
		/// Query&lt;string&gt; maps the first column only, so the result is the Name; it is null
		/// when the company does not exist.
		/// </summary>
		public static string GetCompanyNameById(int companyId)
		{
			string res;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				res = cn.Query<string>("SELECT Name, CRMID FROM hdCompanies WHERE CompanyID=@CompanyID", new { CompanyID = companyId }).FirstOrDefault();
			}

			return res;
		}

		//gets userId and password. rework if you need more data from this method:
		public static bool GetUserIdAndPswByUsername(string username, int instanceId, out int userId, out string password)
		{
			// Only enabled users of the instance are found. The password returned is the stored
			// value, which is the hash written by AddNewUser or an empty string.
			userId = 0;
			password = null;

			using (var cn = DBUtils.GetNewOpenConnection())
			{
				var user = cn.Query("SELECT UserID, Password FROM hdUsers WHERE UserName=@UserName and Disabled=0 AND InstanceID=@InstanceID", new { InstanceID = instanceId, UserName = username });

				if (!user.Any())
					return false;
				else
				{
					userId = Convert.ToInt32(user.First().UserID);
					password = user.First().Password;

					return true;
				}
			}
		}

		//although it's DB-specific, people who extend an app for them, need this method
		public static List<int> GetAllCrmIds(int instanceId)
		{
			// Collects each distinct non-null CRM id of the instance's companies, using a
			// connection built straight from DBUtils._connStr.
			SqlConnection cn = new SqlConnection(DBUtils._connStr);
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cn;

			List<int> res = new List<int>();

			cmd.CommandText = @"SELECT DISTINCT CRMID FROM hdCompanies 
				WHERE CRMID IS NOT NULL AND InstanceID=" + instanceId;

			cn.Open();
			SqlDataReader reader = cmd.ExecuteReader();

			while (reader.Read())
			{
				res.Add((int)reader[0]);
			}

			reader.Close();
			cn.Close();

			return res;
		}

		/// <summary>
		/// ExecuteScalar yields null when no company has this CRM id, which the int? cast passes
		/// through; with several matches the first row wins.
		/// </summary>
		public static int? GetCompanyIdByCrmId(int instanceId, int crmId)
		{
			SqlConnection cn = new SqlConnection(DBUtils._connStr);
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cn;

			cmd.CommandText = string.Format(@"SELECT CompanyID FROM hdCompanies 
				WHERE InstanceID={0} AND CRMID = {1}", instanceId, crmId);

			cn.Open();

			int? result = (int?)cmd.ExecuteScalar();

			cn.Close();

			return result;
		}

		/// <summary>
		/// Only UserID, Email, Phone and SendEmail are populated. Disabled administrators are
		/// included, since there is no Disabled filter.
		/// </summary>
		public static IEnumerable<UserInfo> GetAdminUsers(int instanceId)
		{
			IEnumerable<UserInfo> administrators;

			using (var cn = DBUtils.GetNewConnection())
			{
				cn.Open();

				administrators = cn.Query<UserInfo>("SELECT UserID, Email, Phone, SendEmail FROM hdUsers WHERE IsAdministrator=1 AND InstanceID=@InstanceID", new { InstanceID = instanceId });
			}
			
			return administrators;
		}


		/// <summary>
		/// Zeroing the id first means any later IsCurrentUserTech call in this request sees 0 and
		/// clears the request-level flag too. The session flags are cleared before the
		/// forms-authentication sign-out.
		/// </summary>
		public static void Logout()
		{
			CurrentUserID = 0;
			HttpContext.Current.Session["IsCurrentUserAdmin"] = null;
			HttpContext.Current.Session["IsTech"] = null;
			HttpContext.Current.Session["IsManager"] = null;
			HttpContext.Current.Session["allowedCategories"] = null;
			System.Web.Security.FormsAuthentication.SignOut();
		}

		/// <summary>
		/// The language comes from CurrentUserInfo, which falls back to the instance language when
		/// the user has none.
		/// </summary>
		public static string GetCurrentUserLanguage()
		{
			if (CurrentUserInfo == null)
				return Settings.Language;//inst settings
			else
				return CurrentUserInfo.Lang;
		}

		/// <summary>
		/// Three newlines put the signature below the message body; without a signature the result
		/// is null, not an empty string.
		/// </summary>
		public static string GetCurrentUserSignature()
		{
			if (!string.IsNullOrEmpty(CurrentUserInfo.Signature))
				return "\n\n\n" + CurrentUserInfo.Signature;

			return null;
		}

		/// <summary>
		/// The greeting is followed by two newlines so the text starts on a new paragraph; null
		/// when no greeting is set.
		/// </summary>
		public static string GetCurrentUserGreeting()
		{
			if (!string.IsNullOrEmpty(CurrentUserInfo.Greeting))
				return CurrentUserInfo.Greeting + "\n\n";

			return null;
		}

		static object _touchMe;
		/// <summary>
		/// Touching a static member forces the static constructor to run, which registers
		/// AddNewWindowsUser with UserHelpers.
		/// </summary>
		public static void BlankMethodToForceStaticConstructor()
		{
			_touchMe = null;
		}

		//use this when performance is important
		public static UserInfo CurrentUserInfo
		{
			// Without a request, a session or a signed-in user, this returns a fresh, uncached
			// UserInfo carrying only the instance language, never null. Otherwise UserHelpers
			// supplies the cached user info and calls GetUserInfoById on a miss. An empty Lang is
			// then set on the returned object to the current instance's language.
			get
			{
				if (HttpContext.Current == null || HttpContext.Current.Session == null || CurrentUserID == 0)
					return new UserInfo() { Lang = Settings.Language };

				var userInfo = UserHelpers.GetCurrentUserInfo<UserInfo>(() => { return GetUserInfoById<UserInfo>(CurrentUserID); });

				if (string.IsNullOrEmpty(userInfo.Lang))
					userInfo.Lang = Settings.Language;

				return userInfo;
			}
		}

		/// <summary>
		/// Writes notes directly; unlike UpdateUser, the cached user info is not reset here.
		/// </summary>
		public static void SaveNotes(int userId, string notes)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET Notes = @notes WHERE UserId = @userId", 
				new { notes = notes, userId = userId });
		}
		
		public static void SavePushToken(int userId, string token)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdUsers SET PushToken = @token WHERE UserId = @userId",
				new { token = token, userId = userId });
		}

		
		/// <summary>
		/// Thrown by UpdateUser when UpdateUserEmail refuses the new address.
		/// </summary>
		public class EmailAlreadyTakenException : Exception
		{
			public EmailAlreadyTakenException() 
			{
			}
		}
	}
}
