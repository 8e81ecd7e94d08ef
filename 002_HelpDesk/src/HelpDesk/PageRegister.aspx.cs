/*
 * Self-registration page. It ends with an empty response when registration is off and keeps a
 * six-character captcha code in session. On submit it checks the required fields, the password
 * match and the code, then creates the user, signs them in with a session cookie and sends them to
 * NewIssue.aspx.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
  public class Register : HDPage
  {
    protected Label lblTitle;
    protected Label lblUsername;
    protected TextBox txUsername;
    protected Label lblCheck;
    protected Label lblEmail;
    protected TextBox txEmail;
    protected Label lblPsw;
    protected TextBox txPsw;
    protected Label lblPsw2;
    protected TextBox txConfirmPsw;
    protected Label lblFirstName;
    protected TextBox tbFirstName;
    protected Label lblLastName;
    protected TextBox tbLastName;
    protected Label lblPhone;
    protected TextBox txPhone;
    protected Label lblCompany;
    protected CompanyTextBox tbCompany;
    protected Label lblLocation;
    protected TextBox txLocation;
    protected Label lblLang;
    protected LanguageList llLang;
    protected Label lblCode;
    protected TextBox txImgCode;
    protected Button btnRegister;
    protected Label lblErrReq;
    protected Label lblErrPsw;
    protected Label lblErrUnameTaken;
    protected Label lblErrWrongCode;
    protected Label lblSuccess;

    protected void Page_Load(object sender, EventArgs e)
    {
      if (!Settings.AllowUserRegistration)
      {
          Response.End();
          return;
      }

      if (!IsPostBack)
      {
        // Set only on the first load, so a postback is checked against the code the form was shown
        // with.
        Session["CaptchaImageText"] = CryptoUtils.GenerateRandomCode(6);
  		}
	    }

    protected void btnRegister_Click(object sender, EventArgs e)
    {
      // All messages are hidden first so only the current failure shows.
      lblErrPsw.Visible = false;
      lblErrReq.Visible = false;
      lblErrUnameTaken.Visible = false;
      lblSuccess.Visible = false;
      lblErrWrongCode.Visible = false;

      // Required fields.
      if (txUsername.Text.Trim() == "" || txEmail.Text.Trim() == "" || txPsw.Text.Trim() == "" || txConfirmPsw.Text.Trim() == "")
      {
        lblErrReq.Visible = true;
        return;
      }

      // The comparison is on trimmed text, while the untrimmed password is what AddNewUser
      // receives.
      if (txPsw.Text.Trim() != txConfirmPsw.Text.Trim())
      {
        lblErrPsw.Visible = true;
        return;
      }

      // Captcha check; a new code is issued after a wrong guess.
      if (txImgCode.Text.Trim() != (string)Session["CaptchaImageText"])
      {
        // The match is exact and case-sensitive; if the session has lost the code, the stored
        // value is null and no input matches.
        lblErrWrongCode.Visible = true;
        Session["CaptchaImageText"] = CryptoUtils.GenerateRandomCode(6);
        return;
      }

      int? companyId = tbCompany.CompanyID;
      try
      {
        CurrentUserID = BusinessLayer.User.AddNewUser(txUsername.Text, txPsw.Text, txEmail.Text, tbFirstName.Text, tbLastName.Text, txPhone.Text, txLocation.Text, llLang.Locale, Instance.CurrentInstanceID, true, companyId, null, null);
        // false makes the auth cookie last only for the browser session.
        FormsAuthentication.SetAuthCookie(txUsername.Text, false);
        Response.Redirect("NewIssue.aspx", true);
      }
      catch (ArgumentException)
      {
        // Any ArgumentException from AddNewUser is reported as a taken username.
        lblErrUnameTaken.Visible = true;
      }
    }
  }
}
