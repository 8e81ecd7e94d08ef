using System;
using System.Data.SqlClient;
using System.Web;
using HelpDesk.BusinessLayer;

namespace NorviNix
{
	/// <summary>
	/// User helpers of the newer (MVC) code. The members that HelpDesk.BusinessLayer.User already has with the same
	/// signature are that one implementation: they forward to it.
	/// </summary>
	public static class UserHelpers
	{
		private const string CurrentUserInfoKeyPrefix = "NorviNix.CurrentUserInfo.";

		private static string _usersTable = "hdUsers";
		private static Func<string, string, string, string, string, string, string, int, string, string, byte[], int> _addNewWindowsUser;

		/// <summary>
		/// Records the users table and the function that registers a Windows user met for the first time
		/// (UserUtils does this in its static constructor).
		/// </summary>
		public static void Init(string usersTable, Func<string, string, string, string, string, string, string, int, string, string, byte[], int> addNewWindowsUser)
		{
			_usersTable = usersTable;
			_addNewWindowsUser = addNewWindowsUser;
		}

		public static int CurrentUserID
		{
			get { return User.CurrentUserID; }
			set { User.CurrentUserID = value; }
		}

		public static bool IsCurrentUserAdmin()
		{
			return User.IsCurrentUserAdmin();
		}

		public static bool IsAdmin(int userId)
		{
			return User.IsAdmin(userId);
		}

		/// <summary>
		/// User.IsAdmin on the given connection (opened and closed again if it isn't open).
		/// </summary>
		public static bool IsAdmin(int userId, SqlConnection cn)
		{
			using (var cmd = DBUtils.GetNewCommandObject(cn))
				return User.IsAdmin(userId, cmd);
		}

		public static int GetUserIDByEmail(string email, int instanceId)
		{
			return User.GetUserIDByEmail(email, instanceId);
		}

		public static int GetUserIDByUsername(string username, int instanceId)
		{
			return User.GetUserIDByUsername(username, instanceId);
		}

		public static void UpdatePassword(int userId, string password)
		{
			User.UpdatePassword(userId, password);
		}

		public static string RemoveDomainFromUsername(string username)
		{
			return User.RemoveDomainFromUsername(username);
		}

		/// <summary>
		/// The current user's info, loaded once per request (kept in HttpContext.Items).
		/// </summary>
		public static T GetCurrentUserInfo<T>(Func<T> loader)
		{
			var context = HttpContext.Current;
			if (context == null)
				return loader();

			var key = CurrentUserInfoKeyPrefix + CurrentUserID;
			var cached = context.Items[key];
			if (cached is T)
				return (T)cached;

			var info = loader();
			context.Items[key] = info;
			return info;
		}

		/// <summary>
		/// Forgets the cached info of the user, so the next GetCurrentUserInfo reads it again.
		/// </summary>
		public static void ResetUserInfoCacheForUserId(int userId)
		{
			var context = HttpContext.Current;
			if (context != null)
				context.Items.Remove(CurrentUserInfoKeyPrefix + userId);
		}
	}
}
