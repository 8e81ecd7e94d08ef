using System;
using System.Collections.Generic;
using System.Web.SessionState;
using System.Web.UI;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// session extender class - allows to use sessions with expiration dates
	/// </summary>
	public static class SessionExtender
	{
		/// <summary>
		/// add a session object that expires after a specific time
		/// </summary>
		/// <param name="session"></param>
		/// <param name="name"></param>
		/// <param name="value"></param>
		/// <param name="expireAfter"></param>
		public static void AddWithTimeout(this HttpSessionState session, string name, object value, TimeSpan expireAfter)
		{
			session[name] = value;
			// The expiry is stored in the same session under the name plus "ExpDate", in server
			// local time.
			session[name + "ExpDate"] = DateTime.Now.Add(expireAfter);
		}

		/// <summary>
		/// fetch the object from session and check for expiration
		/// </summary>
		/// <param name="session"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static object GetWithTimeout(this HttpSessionState session, string name)
		{
			object value = session[name];
			if (value == null) return null;

			DateTime? dt = session[name + "ExpDate"] as DateTime?;
			// A value stored without a matching expiry is treated as absent.
			if (dt == null) return null;

			if(dt < DateTime.Now)
			{
				// Both keys are removed together so neither one lingers after expiry.
				session.Remove(name);
				session.Remove(name + "ExpDate");
				return null;
			}
			else
				return value;
		}
	}
}
