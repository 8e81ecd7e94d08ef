/*
 * Lets a user edit or delete one comment on a ticket, with the comment and ticket named by
 * CommentID and IssueID in the query string. On every request, Page_Load reads those ids and
 * GetComment loads the comment and the issue's publish flag. GetComment then sends anyone who is
 * neither an admin nor the comment's author back to the ticket. The OK and delete handlers call
 * TicketComments and then return through RedirectBackToTicket, which picks the knowledge-base view
 * or the ticket view by the FromKB flag.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;


namespace HelpDesk
{
    public class EditComment : HDPage
    {
        private int _commentId;
        protected int _issueId;
        protected bool _calledFromKB;
        protected TextBox tbComment;
        protected CheckBox cbTechOnly;
        protected CheckBox cbHiddenFromKB;
        protected Button btnOK;
        protected Button btnDel;

        protected void Page_Load(object sender, EventArgs e)
        {
            ActiveMenuElement = MenuElements.Tickets;

            // int.Parse throws if either id is missing or not numeric, so the page cannot load
            // without both.
            _commentId = int.Parse(Request.QueryString["CommentID"]);
            _issueId   = int.Parse(Request.QueryString["IssueID"]);

            // Only presence matters: FromKB with any value, even an empty one, selects the
            // knowledge-base view.
            _calledFromKB = !(Request.QueryString["FromKB"] == null);

            if (_calledFromKB == true)
            {
                ActiveMenuElement = MenuElements.KB;
            }
            else
            {
                ActiveMenuElement = MenuElements.Tickets;
            }

            // Runs on postbacks too, so the ownership check comes before the button handlers,
            // which ASP.NET raises after Page_Load.
            GetComment();
        }

        private void GetComment()
        {
            bool isComOwner = false;

            cmd.CommandText = "SELECT Body, UserID, ForTechsOnly, HiddenFromKB FROM hdComments WHERE CommentID=" + _commentId;
            cn.Open();
            SqlDataReader dr = cmd.ExecuteReader();

            // If no comment row exists, isComOwner stays false and only an admin gets past the
            // check below.
            if (dr.Read())
            {
                isComOwner = (Convert.ToInt32(dr["UserID"]) == CurrentUserID);
                // Fields are filled only on the first load, so a postback keeps the text the user
                // typed.
                if (!IsPostBack)
                {
                    tbComment.Text = dr["Body"].ToString();
                    cbTechOnly.Checked = Convert.ToBoolean(dr["ForTechsOnly"]);
                    cbHiddenFromKB.Checked = Convert.ToBoolean(dr["HiddenFromKB"]);
                }
            }
            dr.Close();

            cmd.CommandText = "SELECT PublishToKB FROM hdIssues WHERE IssueID=" + _issueId;
            // A missing issue row gives a null scalar, which converts to false and hides the
            // checkbox.
            bool blPublishToKB = Convert.ToBoolean(cmd.ExecuteScalar());

            cbHiddenFromKB.Visible = blPublishToKB;
            cn.Close();

            // Response.Redirect ends the response here, so a click from a non-owner never reaches
            // the update or delete handler.
            if (!IsAdmin && !isComOwner) RedirectBackToTicket();
        }

        protected void btnOK_Click(object sender, EventArgs e)
        {
            string comment      = tbComment.Text.Trim();
            bool techNote       = cbTechOnly.Checked;
            bool hideFromKB     = cbHiddenFromKB.Checked;

            // An empty or whitespace-only comment leaves the stored one unchanged rather than
            // clearing it, and the user is still redirected.
            if (comment != "")
            {
                // Angle brackets are stored as entities, so "a<b>" is saved as "a&lt;b&gt;".
                comment = comment.Replace("<", "&lt;").Replace(">", "&gt;");

                TicketComments.UpdateCommentByID(_commentId, comment, techNote, hideFromKB);
            }
            RedirectBackToTicket();
        }

        protected void btnDel_Click(object sender, EventArgs e)
        {
            TicketComments.DeleteCommentByID(_commentId);
            RedirectBackToTicket();
        }

        private void RedirectBackToTicket()
        {
            if (_calledFromKB == true)
            {
                Response.Redirect("ViewKBIssue.aspx?IssueID=" + _issueId);
            }
            else
            {
                Response.Redirect("ViewIssue.aspx?IssueID=" + _issueId);
            }
        }
    }
}
