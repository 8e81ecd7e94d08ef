/*
 * Lets a technician create a user account, then sends the browser on to the page that asked for
 * it. Page_Load turns away non-technicians and reads from the query string whether the request
 * came from the new-issue or view-issue page. It also hides the admin and password rows where they
 * don't apply. btnCreate_Click checks the required fields, adds the user and picks the next page
 * from the values Page_Load stored.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace HelpDesk
{
    public partial class AdminCreateUser : HDPage
    {
        private bool _calledFromNewIssue;
        private bool _isWindowsAuthentication;
        private int _calledFromViewIssue;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsTech)
            {
                Response.Redirect("ActiveTickets.aspx", true);
                return;
            }

            ActiveMenuElement = MenuElements.Admin;

            // Under Windows authentication no password is typed, so its row is hidden and
            // btnCreate_Click accepts an empty password.
            _isWindowsAuthentication = User is System.Security.Principal.WindowsPrincipal;
            _calledFromNewIssue = Request.QueryString["NewIssue"] == "1";
            // A missing or non-numeric ViewIssue leaves the field at 0, which btnCreate_Click
            // reads as not coming from an issue.
            Int32.TryParse(Request.QueryString["ViewIssue"], out _calledFromViewIssue);
            trAdmin.Visible = IsAdmin;
            trPsw.Visible = !_isWindowsAuthentication;
        }

        protected void btnCreate_Click(object sender, EventArgs e)
        {
            if (tbEmail.Text.Length == 0)
                return;

            if (tbPassword.Text.Length == 0 && _isWindowsAuthentication == false)
                return;

            if (tbUsername.Text.Length == 0)
                return;

            int newUserID = 0;

            try
            {
                newUserID = BusinessLayer.User.AddNewUser(tbUsername.Text, tbPassword.Text, tbEmail.Text, tbFirstName.Text, tbLastName.Text, "", "", llLang.Locale, BusinessLayer.Instance.CurrentInstanceID, true, null, null, cbAdmin.Checked);
            }
            catch (ArgumentException ex)
            {
                // The exception message becomes the whole response, and the page stops without
                // redirecting.
                Response.Write(ex.Message);
                Response.End();
                return;
            }

            if (_calledFromNewIssue)
                Response.Redirect("NewIssue.aspx?OnBehalfUserID=" + newUserID);
            else if (_calledFromViewIssue != 0)
            {
                // The new user is subscribed to the issue before returning there, e.g.
                // ViewIssue=42 ends at ViewIssue.aspx?IssueID=42.
                BusinessLayer.TicketSubscribers.AddSubscriber(_calledFromViewIssue, newUserID, null);
                Response.Redirect("ViewIssue.aspx?IssueID=" + _calledFromViewIssue);
            }
            else
                Response.Redirect("AdminEditUser.aspx?UserID=" + newUserID);
        }
    }
}
