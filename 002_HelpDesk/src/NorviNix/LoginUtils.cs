using System;
using System.Web;
using System.Web.Caching;
using System.Web.Security;

namespace NorviNix
{
	/// <summary>
	/// Forms sign-in and the brute-force guard. Failed sign-ins are counted per client address, and with userWide
	/// also for the whole application; each count is forgotten LockoutMinutes after its last failure. Past the limit
	/// the sign-in is refused until then.
	/// </summary>
	public static class LoginUtils
	{
		/// <summary>Failed attempts from one address after which it is locked out.</summary>
		public const int MaxInvalidAttemptsPerAddress = 5;

		/// <summary>Failed attempts from all addresses together (userWide) after which everybody is locked out.</summary>
		public const int MaxInvalidAttemptsApplicationWide = 50;

		/// <summary>How long a count is kept after its last failed attempt ("wait 5 minutes and try again").</summary>
		public const int LockoutMinutes = 5;

		private const string AddressKeyPrefix = "NorviNix.InvalidLogins.";
		private const string ApplicationWideKey = "NorviNix.InvalidLogins.*";

		private static readonly object _lock = new object();

		private class Counter
		{
			public int Count;
		}

		/// <summary>
		/// Signs the user in: sets the forms authentication cookie (persistent when remember is set).
		/// </summary>
		public static void FormsAuthLogin(string username, bool remember, HttpContext context)
		{
			var cookie = FormsAuthentication.GetAuthCookie(username, remember);
			context.Response.Cookies.Add(cookie);
		}

		/// <summary>
		/// Signs the user in and redirects to the ReturnUrl of the request when it is a local URL, otherwise to defaultUrl.
		/// The response is not ended, the caller finishes it.
		/// </summary>
		public static void FormsAuthLoginAndRedirectToReturnUrl(string username, bool remember, HttpContext context, string defaultUrl)
		{
			FormsAuthLogin(username, remember, context);

			var returnUrl = context.Request.QueryString["ReturnUrl"];
			context.Response.Redirect(IsLocalUrl(returnUrl) ? returnUrl : defaultUrl, false);
		}

		public static bool IsBruteForce(HttpContext context, bool userWide = false)
		{
			if (GetCount(AddressKey(context)) >= MaxInvalidAttemptsPerAddress)
				return true;

			return userWide && GetCount(ApplicationWideKey) >= MaxInvalidAttemptsApplicationWide;
		}

		public static void ResetBruteForceCounter(HttpContext context, bool userWide = false)
		{
			HttpRuntime.Cache.Remove(AddressKey(context));
			if (userWide)
				HttpRuntime.Cache.Remove(ApplicationWideKey);
		}

		public static void LogInvalidLoginAttempt(HttpContext context, bool userWide = false)
		{
			Increment(AddressKey(context));
			if (userWide)
				Increment(ApplicationWideKey);
		}

		private static string AddressKey(HttpContext context)
		{
			string address = null;
			if (context != null)
				address = context.Request.UserHostAddress;
			return AddressKeyPrefix + (address ?? "");
		}

		private static int GetCount(string key)
		{
			var counter = HttpRuntime.Cache[key] as Counter;
			return counter == null ? 0 : counter.Count;
		}

		private static void Increment(string key)
		{
			lock (_lock)
			{
				var counter = HttpRuntime.Cache[key] as Counter ?? new Counter();
				counter.Count++;
				// (re)inserted so the count lives LockoutMinutes after this attempt
				HttpRuntime.Cache.Insert(key, counter, null, DateTime.Now.AddMinutes(LockoutMinutes), Cache.NoSlidingExpiration);
			}
		}

		private static bool IsLocalUrl(string url)
		{
			if (string.IsNullOrEmpty(url))
				return false;

			return url.StartsWith("/") && !url.StartsWith("//") && !url.StartsWith("/\\")
				|| url.StartsWith("~/");
		}
	}
}
