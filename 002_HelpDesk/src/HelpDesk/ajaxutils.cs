/*
 * Answers AJAX form posts chosen by the "mode" field: "recent" writes HTML links to the current
 * user's recently viewed tickets, "CheckUserNameAvailability" writes "0" or "1" from a username
 * lookup, and any other mode writes nothing.
 */
using NorviNix;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Text;
using HelpDesk.BusinessLayer;
using System.Web.SessionState;

namespace HelpDesk
{
    public class ajaxutils : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            // Marks the response as already expired so the browser does not reuse a cached answer.
            context.Response.Expires = -1;
            string mode = context.Request.Form["mode"];

            if (mode == "recent")
                GetRecentlyViewedObjectsHtml(context);
            else if (mode == "CheckUserNameAvailability")
                CheckUserNameAvailability(context);
        }

        public bool IsReusable
        {
            get
            {
                // One instance may serve many requests; it holds no per-request fields.
                return true;
            }
        }

        private void CheckUserNameAvailability(HttpContext context)
        {
            // With a missing or empty username the lookup is skipped and "1" is written.
            int userID = 1;
            if (! String.IsNullOrEmpty(context.Request.Form["username"])) {
                userID = User.GetUserIDByUsername(context.Request.Form["username"],
                                                  Instance.CurrentInstanceID);
            }
            context.Response.Write(userID == 0 ? "0" : "1");
        }

        private void GetRecentlyViewedObjectsHtml(HttpContext context)
        {
            int userID = User.CurrentUserID;
            // Requests with no current user get an empty response.
            if (userID == 0)
                return;

            SqlCommand cm = DBUtils.GetNewCommandObject();
            cm.Connection.Open();
            DataTable dt = TicketUtils.GetRecentlyViewTickets(cm, userID);
            cm.Connection.Close();

            StringBuilder sb = new StringBuilder();
            string subject;
            foreach (DataRow dr in dt.Rows) {
                subject = dr["Subject"].ToString();
                // Subjects of 30 or more characters are cut to their first 30 plus "...", so a
                // 35-character subject becomes 33 characters.
                subject = subject.Length < 30 ? subject : subject.Substring(0, 30) + "...";
                sb.Append("<a href='ViewIssue.aspx?IssueID=");
                sb.Append(dr["IssueID"]);
                sb.Append("'>");
                sb.Append(HttpUtility.HtmlEncode(subject));
                sb.Append("</a><br/>");
            }
            // With no rows the builder stays empty and a grey placeholder is written instead.
            if (sb.Length > 0)
                context.Response.Write(sb.ToString());
            else
                context.Response.Write("<span class='grey'>none...</span>");
        }
    }
}
