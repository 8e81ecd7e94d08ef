using System.Web;
using NorviNix;

namespace HelpDesk
{
	/// <summary>
	/// The sign-in page (Login.aspx, which the WebForms pages redirect to). Its brute-force helpers are LoginUtils'.
	/// </summary>
	public partial class Login : System.Web.UI.Page
	{
		public static void LogInvalidLoginAttempt(HttpContext context)
		{
			LoginUtils.LogInvalidLoginAttempt(context);
		}

		public static bool IsBruteForce(HttpContext context)
		{
			return LoginUtils.IsBruteForce(context);
		}
	}
}
