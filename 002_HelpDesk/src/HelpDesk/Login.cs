using System;
using System.Web;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;
using HelpDesk.Models;
using HelpDesk.Resources;
using NorviNix;

namespace HelpDesk
{
	/// <summary>
	/// The WebForms sign-in page (Login.aspx, which the WebForms pages and the welcome mail send users to).
	/// It checks the user as the MVC sign-in does (LoginUserModel) and signs in through LoginUtils;
	/// its brute-force helpers are LoginUtils'.
	/// </summary>
	public partial class Login : HDPage
	{
		protected TextBox tbUsername;
		protected TextBox tbPassword;
		protected CheckBox cbRemember;
		protected Button btnLogin;
		protected Label lblError;
		protected HyperLink lnkRegister;

		protected void Page_Load(object sender, EventArgs e)
		{
			lnkRegister.Visible = Settings.AllowUserRegistration;
		}

		protected void btnLogin_Click(object sender, EventArgs e)
		{
			if (Instance.IsCurrentInstanceExpired())
			{
				Response.End();
				return;
			}

			if (IsBruteForce(Context))
			{
				lblError.Text = LangStrings.HoveNoTimeToLogin;
				lblError.Visible = true;
				return;
			}

			var model = new LoginUserModel { Username = tbUsername.Text, Password = tbPassword.Text, RememberMe = cbRemember.Checked };
			UserInfo loggedUser;
			if (model.ValidateLogin(out loggedUser))
			{
				LoginUtils.ResetBruteForceCounter(Context);
				CurrentUserID = loggedUser.UserID;
				LoginUtils.FormsAuthLoginAndRedirectToReturnUrl(loggedUser.Username, model.RememberMe, Context, ResolveUrl("~/ActiveTickets.aspx"));
				Context.ApplicationInstance.CompleteRequest();
			}
			else
			{
				LogInvalidLoginAttempt(Context);
				lblError.Text = LangStrings.LoginError;
				lblError.Visible = true;
			}
		}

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
