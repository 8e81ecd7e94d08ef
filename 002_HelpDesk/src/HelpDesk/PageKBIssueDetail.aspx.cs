/*
 * Shows one knowledge-base article chosen by the IssueID query string, and lets admins edit it in
 * place. Page_Load enforces the anonymous-access setting, then GetGeneralInfo loads the article on
 * one open connection, running its queries in turn and closing each reader before the next. The
 * article counts as found only if it is published to the KB in this instance and the user is a
 * tech or the article is not tech-only; only then are its comments, linked tickets and attachments
 * loaded. Comments are listed newest first, with a day row each time the date changes, tracked in
 * _runningDate.
 */
using NorviNix;
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using HelpDesk.BusinessLayer;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace HelpDesk
{
    public class ViewKBIssue : HDPage
    {
        protected ScriptManager ScriptManager1;
        protected HtmlButton htmlBtnEdit;
        protected Button btnDelKB;
        protected HtmlGenericControl divEditor;
        protected TextBox tbSubject;
        protected TextBox tbBody;
        protected Button btnEdit;
        protected HtmlImage imgKBTechsOnly;
        protected Label lblSubject;
        protected Label lblBody;
        protected Repeater rptAttachmetns;
        protected Label lblLog;
        protected Repeater rptComments;
        protected Repeater rptRelatedTickets;

        /// <summary>
        /// Starts at DateTime.MinValue so the first comment bound has a different date and shows
        /// its day row.
        /// </summary>
        DateTime _runningDate = DateTime.MinValue;

        protected int _issueID;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Settings.AllowAnonymousKBAccess)
            {
                if (!User.Identity.IsAuthenticated)
                {
                    // Under Windows authentication a 401 lets the browser send credentials;
                    // otherwise the user goes to the forms login page.
                    if (User is System.Security.Principal.WindowsPrincipal)
                    {
                        Response.StatusCode = 401; //Unauthorized
                        return;
                    }
                    else
                    {
                        Response.Redirect("Login.aspx", true);
                        return;
                    }
                }
            }


            // Query string check.
            try { _issueID = Int32.Parse(Request.QueryString["IssueID"]); }
            catch { Response.End(); return; }

            // Knowledge Base will be brought up if user clicks taskbar KB. Means active element is KB.
            ActiveMenuElement = MenuElements.KB;

            // A missing or non-numeric IssueID has already ended the response, so _issueID holds a
            // parsed integer here.
            GetIssueInfo();
        }
        private void DisplayControls()
        {
            // Display or hide delete ticket and update ticket (edit mode).
            btnDelKB.Visible = divEditor.Visible = IsAdmin;

            htmlBtnEdit.Visible = IsAdmin;
        }

        private void GetIssueInfo()
        {
            cn.Open();
            GetGeneralInfo();
            cn.Close();

            // Runs whether or not the article was found, so admins still get the edit and delete
            // controls.
            DisplayControls();
        }


        private void GetGeneralInfo()
        {
            cmd.CommandText = "SELECT hdIssues.Subject, hdIssues.Body, hdIssues.KBForTechsOnly " +
                              "FROM hdIssues " +                              
                              "WHERE hdIssues.InstanceID=" + Instance.CurrentInstanceID + " " +
                                "AND hdIssues.IssueID = " + _issueID + " " + "AND hdIssues.PublishToKB=1";
            SqlDataReader drGeneral = cmd.ExecuteReader();
            // Read() is checked first, so the column is never read when there is no row. Example:
            // a tech-only article viewed by a non-tech gives false, and nothing is shown.
            bool issueFound = drGeneral.Read() && (IsTech || !Convert.ToBoolean(drGeneral["KBForTechsOnly"]));
            if (issueFound)
            {
                string body = drGeneral["Body"].ToString().Trim();
								string subject = drGeneral["Subject"].ToString().Trim();

								lblSubject.Text = subject.Replace("<", "&lt;").Replace(">", "&gt;");
								lblBody.Text = StringUtils.BBCode2HTML(body);

                // Control events fire after Page_Load, so refilling the editor on postbacks would
                // overwrite what the admin typed before btnEdit_Click reads it.
                if (!IsPostBack)
                {
                    tbBody.Text = body;
                    tbSubject.Text = subject;
                }
                imgKBTechsOnly.Visible = Convert.ToBoolean(drGeneral["KBForTechsOnly"]);
            }
            drGeneral.Close();

            // Without an article, the comment, linked-ticket and attachment queries are skipped
            // and rptComments is never bound.
            if (!issueFound)
            {
                rptAttachmetns.Visible = false;
                rptRelatedTickets.Visible = false;
                return;
            }

            // comments
            cmd.CommandText = "SELECT hdComments.CommentID, hdComments.UserID, hdComments.CommentDate, " +
                                        "hdComments.Body, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdComments.IsSystem " +
                                "FROM      hdComments INNER JOIN " +
                                        "hdUsers ON hdComments.UserID = hdUsers.UserID " +
                                "WHERE     hdComments.IssueID=" + _issueID + " AND hdComments.IsSystem=0 AND hdComments.HiddenFromKB=0 " +
                                "ORDER BY hdComments.CommentDate DESC";
            // Newest-first order matters: rptComments_ItemDataBound groups rows into days by
            // comparing each date with the previous one.
            drGeneral = cmd.ExecuteReader();
            rptComments.DataSource = drGeneral;
            rptComments.DataBind();
            drGeneral.Close();
            
            // related issues
            GetRelatedTickets();

            // attachments
            cmd.CommandText = "SELECT FileID, FileName FROM hdFileAttachments WHERE IssueID=" + _issueID;
            drGeneral = cmd.ExecuteReader();
            
            // The repeater is bound only when there are attachments; otherwise it stays hidden.
            rptAttachmetns.Visible = drGeneral.HasRows;
            if (drGeneral.HasRows)
            {
              rptAttachmetns.DataSource = drGeneral;
              rptAttachmetns.DataBind();
            }
            drGeneral.Close();
        }

        private void GetRelatedTickets()
        {
            rptRelatedTickets.DataSource = TicketUtils.GetLinkedTickets(_issueID, cmd);
            rptRelatedTickets.DataBind();

            // Hidden when GetLinkedTickets yields no items.
            rptRelatedTickets.Visible = (rptRelatedTickets.Items.Count > 0);
        }

        /// <summary>
        /// These helpers let the comment template call ViewIssue's shared logic from this page.
        /// </summary>
        protected string GetCommentEditLink(object commentId, object userId, int issueId, object isSystem)
        {
            return ViewIssue.GetCommentEditLink(commentId, userId, issueId, isSystem);
        }

        protected string GetCssClassName(object username, object isSystem)
        {
            return ViewIssue.GetCssClassName(username, isSystem);
        }

        protected string GetCommentEditCSSClass(object userId, int issueId, object isSystem)
        {
            return ViewIssue.GetCommentEditCSSClass(userId, issueId, isSystem);
        }

        protected void btnEdit_Click(object sender, EventArgs e)
        {
            // Subject and body are saved with < and > escaped; the labels are refreshed from the
            // typed text without querying again.
            TicketUtils.UpdateTicket(_issueID, tbSubject.Text.Replace("<", "&lt;").Replace(">", "&gt;"), tbBody.Text.Replace("<", "&lt;").Replace(">", "&gt;"));
            lblSubject.Text = tbSubject.Text.Replace("<", "&lt;").Replace(">", "&gt;");
            lblBody.Text = StringUtils.BBCode2HTML(tbBody.Text);
        }
        protected void btnDelKB_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }
        protected void rptComments_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                // The repeater's source is a SqlDataReader, so each DataItem is a DbDataRecord.
                DateTime dt = (DateTime)((System.Data.Common.DbDataRecord)e.Item.DataItem)["CommentDate"];

                // Dropping the time makes comments from one day compare equal: 16:40 and 10:15 on
                // the same day share one day row, and a comment from the day before gets another.
                dt = dt.Date;

                if (_runningDate != dt)
                {
                    _runningDate = dt;
                    e.Item.FindControl("trDay").Visible = true;
                }
            }

        }
    }

    
}
