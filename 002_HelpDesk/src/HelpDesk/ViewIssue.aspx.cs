/*
 * Shows one help-desk ticket, selected by the IssueID query-string value, and handles the actions
 * a viewer can take on it: commenting, taking over, closing, reopening, deleting, publishing, and
 * changing status, assignee or submitter. On the first request Page_Load calls GetAllTicketInfo.
 * That method opens the shared cn connection, works out the viewer's role flags and fills every
 * label, repeater and hidden field through the Get* helpers, then sets control visibility from
 * those flags. Most button handlers change the ticket through TicketUtils or TicketComments and
 * then call GetAllTicketInfo again to redraw the page. The role fields are rebuilt on each
 * request, so any code that reads them must run after they are recomputed.
 */
using NorviNix;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;
using System.Web.Services;
using ActiveUp.Net.Mail;
using System.Xml.XPath;

namespace HelpDesk
{
    public partial class ViewIssue : HDPage
    {
        /// <summary>
        /// Parsed from the query string on every request; every query and action on the page is
        /// scoped to this ID.
        /// </summary>
        protected int _issueID;
        /// <summary>
        /// This field and the role flags below are plain instance fields, not view state, so on a
        /// postback they keep their defaults until GetAllTicketInfo or AddComment recomputes them.
        /// </summary>
        private int _statusID;
        /// <summary>
        /// True when the current user has a hdCategoryPermissions row for the ticket's category;
        /// set by CheckIsPerformerInThisCategory before comments are loaded, because GetComments
        /// uses it to decide whether techs-only comments are shown.
        /// </summary>
        private bool _isPerformerInThisCategory;
        /// <summary>
        /// Set by GetSubscribers while it scans the subscriber rows.
        /// </summary>
        private bool _isSubscriberOfThisIssue;
        private bool _isInKB;
        /// <summary>
        /// True when the current user submitted the ticket.
        /// </summary>
        private bool _isUser;
        /// <summary>
        /// True when the ticket is assigned to the current user.
        /// </summary>
        private bool _isPerformerOfThisIssue;
        private int _escalationsCount;
        private bool _escalationsDisabled;
        private int? _performerId;
        /// <summary>
        /// Filled by GetAttachments and read by rptComments_ItemDataBound to find each comment's
        /// files, so it must be loaded before the comments repeater is bound.
        /// </summary>
        private DataTable _dtFiles;
        /// <summary>
        /// Day of the last comment row that received a day header; MinValue ensures the first bound
        /// comment always gets one.
        /// </summary>
        private DateTime _runningDate = DateTime.MinValue;

        /// <summary>
        /// Stops with an empty response when IssueID is missing or not an integer, then refuses
        /// users without view permission, and builds the ticket view only on the first request;
        /// postbacks leave the redraw to the event handlers.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _issueID = int.Parse(Request.QueryString["IssueID"]);
            }
            catch
            {
                Response.End();
                return;
            }

            tdDueDate.Visible = IsTech;
            // Relabels the first three priority items by position, so the markup's list must hold
            // them in Low, Normal, High order.
            ddlPriority.Items[0].Text = TicketUtils.GetPriorityDescription(TicketPriority.Low);
            ddlPriority.Items[1].Text = TicketUtils.GetPriorityDescription(TicketPriority.Normal);
            ddlPriority.Items[2].Text = TicketUtils.GetPriorityDescription(TicketPriority.High);

            if (!TicketUtils.CheckTicketViewPermissionsForCurrentUserId(_issueID, false))
            {
                // The second argument true ends the response, so nothing below runs for a refused
                // user.
                Response.Redirect("NoAccess.aspx", true);
                return;
            }
            if (!IsPostBack)
                GetAllTicketInfo();
            // Button text set here is kept in view state, so the shortcut hint is appended only on
            // the first request; appending it on each postback would repeat the suffix.
            if (!IsPostBack) btnAddComment.Text += " (ctrl+enter)";
        }
        /// <summary>
        /// Builds the whole ticket view. The category check must run before GetAllGeneralInfo
        /// because GetComments filters techs-only comments with it. The access test then uses the
        /// flags that GetAllGeneralInfo and GetSubscribers just set. Any one of submitter, category
        /// performer, admin, published to the knowledge base, or subscriber is enough to see the
        /// page.
        /// </summary>
        private void GetAllTicketInfo()
        {
            // The Get* helpers issue their queries through the shared cmd while cn is open, so cn
            // is opened here and closed once they finish.
            cn.Open();
            _isPerformerInThisCategory = CheckIsPerformerInThisCategory();
            GetAllGeneralInfo();
            cn.Close();

            if (!_isUser && !_isPerformerInThisCategory && !IsAdmin && !_isInKB && !_isSubscriberOfThisIssue)
            {
                Response.Redirect("NoAccess.aspx", true);
                Response.End();
                return;
            }
            ControlsVisibility();
            // Refreshes these update panels, so a partial postback that ends here redraws buttons,
            // status and comments.
            updButtons.Update();
            updStatus.Update();
            updComments.Update();

        }
        /// <summary>
        /// Page method called from client script with the session available. If the caller is not a
        /// technician allowed to view the ticket, it returns without doing anything and reports no
        /// error.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static void RemoveSubscriber(int userId, int ticketId)
        {
            // as the page: technicians who may see the ticket get the remove links
            if (!BusinessLayer.User.IsTech(BusinessLayer.User.CurrentUserID) || !TicketUtils.CheckTicketViewPermissionsForCurrentUserId(ticketId, false))
                return;
            TicketSubscribers.RemoveSubscriber(ticketId, userId);
        }
        /// <summary>
        /// Derives every button's visibility from the role flags and _statusID, so it must run
        /// after GetAllGeneralInfo has set them. As a general rule, performers in the category and
        /// admins get the management actions, and the submitter gets a narrower set.
        /// </summary>
        private void ControlsVisibility()
        {
            ActiveMenuElement = MenuElements.Tickets;

            cbTechsOnly.Visible = _isPerformerInThisCategory || IsAdmin;
            btnReOpen.Visible = _statusID == (int)TicketStatusHardCoded.Closed
                               && (_isUser || _isPerformerInThisCategory || IsAdmin);
            btnTake.Visible = (_isPerformerInThisCategory || IsAdmin) && _statusID == (int)TicketStatusHardCoded.New;
            // Because && binds tighter than ||, this reads as (open, not New, performer or admin)
            // or (not Closed, submitter, closing not restricted). For example, a submitter viewing
            // a New ticket with RestrictIssueClosing off fails the first part but passes the
            // second, so the button shows, and the next lines add a confirmation prompt.
            btnClose.Visible = _statusID != (int)TicketStatusHardCoded.New && _statusID != (int)TicketStatusHardCoded.Closed
                                && (_isPerformerInThisCategory || IsAdmin)
                               || (_statusID != (int)TicketStatusHardCoded.Closed && _isUser && !Settings.RestrictIssueClosing);
            if (_isUser && _statusID == (int)TicketStatusHardCoded.New)
                btnClose.OnClientClick = "return confirm('Are you sure?');";
            // Admins can always delete; the submitter can delete only while RestrictIssueDeletion
            // is off.
            btnDelete.Visible = IsAdmin || (_isUser && !Settings.RestrictIssueDeletion);
            if (_isInKB)
                btnDelete.OnClientClick = "return confirm('Are you sure you want to delete this ticket?\\nThe ticket is PUBLISHED TO THE KNOWLEDGE BASE!');";
            btnChangeFromUser.Visible = IsAdmin;
            btnTimeSpent.Visible = spanStopWatch.Visible = IsAdmin || _isPerformerInThisCategory;
            btnAssign.Visible = _isPerformerInThisCategory || IsAdmin;
            btnChangeCategory.Visible = _isPerformerInThisCategory || IsAdmin;
            btnAddComment.Enabled = _isUser || _isPerformerInThisCategory || _isSubscriberOfThisIssue || IsAdmin;
            if (_statusID == (int)TicketStatusHardCoded.Closed)
                btnAddComment.OnClientClick = "if(!confirm('The ticket is closed. Are you sure?')) return false;" + btnAddComment.OnClientClick;

            // The techs-only checkbox is usable only when commenting is enabled and the viewer is
            // a performer or admin.
            cbTechsOnly.Enabled = btnAddComment.Enabled && (_isPerformerInThisCategory || IsAdmin);
            aNewSubscriber.Visible = _isPerformerInThisCategory || IsAdmin;
            // New comments can't be typed on a Closed ticket even by the submitter, although the
            // add button itself stays enabled with a confirmation prompt.
            tbNewComment.Enabled = _statusID != (int)TicketStatusHardCoded.Closed && (_isUser || _isPerformerInThisCategory || _isSubscriberOfThisIssue || IsAdmin);
            spanNewUser.Visible = IsAdmin;
            // A performer or admin who comments on a New ticket they are not assigned to gets the
            // PromptToTakeOver script first; AddComment later checks hiddenTakeover to decide
            // whether to take the ticket over.
            if ((_statusID == (int)TicketStatusHardCoded.New) && (_isPerformerInThisCategory || IsAdmin) && !_isPerformerOfThisIssue)
                btnAddComment.OnClientClick = "PromptToTakeOver();" + btnAddComment.OnClientClick;

            trRepeat.Visible = IsTech;
            // Custom status buttons are offered only on an open ticket that is neither New nor
            // Closed, matching the case in which GetAllGeneralInfo binds them.
            rptCustomButtons.Visible = _statusID != (int)TicketStatusHardCoded.New && _statusID != (int)TicketStatusHardCoded.Closed && (_isPerformerInThisCategory || IsAdmin);
            btnInProcess.Visible = _statusID != (int)TicketStatusHardCoded.New && _statusID != (int)TicketStatusHardCoded.Inprocess && _statusID != (int)TicketStatusHardCoded.Closed;
            btnDelKB.Visible = _isInKB && (_isPerformerInThisCategory || IsAdmin) && !Settings.DisableKB;
            // Reads btnDelKB.Visible, so it must stay after that line: the publish and unpublish
            // buttons are never both shown.
            btnKB.Visible = !btnDelKB.Visible && (_isPerformerInThisCategory || IsAdmin) && !Settings.DisableKB;
            btnKBTechsOnly.Visible = btnKB.Visible;
            // Disabling is offered only when escalations exist and are not already disabled;
            // enabling is offered whenever they are disabled, regardless of the count.
            btnDisableEscalation.Visible = IsAdmin && !_escalationsDisabled && _escalationsCount > 0;
            btnEnableEscalation.Visible = IsAdmin && _escalationsDisabled;
            CommentTemplateControlsVisibility();
            divEditor.Visible = IsAdmin;
            htmlBtnEdit.Visible = IsAdmin;
        }
        /// <summary>
        /// Only hides the template controls for users who are neither technicians nor admins;
        /// showing them is left to GetCommentTemplates, which also hides them when no templates
        /// exist.
        /// </summary>
        private void CommentTemplateControlsVisibility()
        {
            if (!IsTech && !IsAdmin)
            {
                ddlTemplates.Visible = cbSaveTemplate.Visible = false;
            }
        }
        /// <summary>
        /// The LEFT OUTER JOIN still returns users without a company; their CompanyID and Company
        /// come back as DBNull, whose ToString is empty, which sends them to the else branch below.
        /// </summary>
        private void GetSubmitterInfo(int submitterId)
        {
            cmd.CommandText = @"SELECT hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdUsers.Email,
									hdUsers.Phone, hdUsers.UserAgent, hdUsers.IPAddress, hdUsers.HostName,
									hdCompanies.Name as Company, hdCompanies.CompanyID, CRMID
								FROM hdUsers LEFT OUTER JOIN
								hdCompanies ON hdUsers.CompanyID = hdCompanies.CompanyID
								WHERE UserID=" + submitterId.ToString();
            SqlDataReader r = cmd.ExecuteReader();
            if (r.Read())
            {
                lnkFrom.InnerHtml = HttpUtility.HtmlEncode(BusinessLayer.User.GetUserFullName(r["UserName"], r["FirstName"], r["LastName"]));
                lnkFrom.HRef = "ViewUser.aspx?UserID=" + submitterId.ToString();
                // hidden userInfo
                lnkFrom.Attributes["onmouseover"] = string.Format("this.title='{0}\\n{1} {2}\\nTel: {3}\\nCompany: {4}\\nEmail: {5}\\nIP: {6}\\nHost: {7}\\nUser-agent: {8}'",
                                                 HttpUtility.JavaScriptStringEncode(r["UserName"].ToString()), HttpUtility.JavaScriptStringEncode(r["FirstName"].ToString()),
                                                 HttpUtility.JavaScriptStringEncode(r["LastName"].ToString()), HttpUtility.JavaScriptStringEncode(r["Phone"].ToString()),
                                                 HttpUtility.JavaScriptStringEncode(r["Company"].ToString()), HttpUtility.JavaScriptStringEncode(r["Email"].ToString()),
                                                 HttpUtility.JavaScriptStringEncode(r["IPAddress"].ToString()), HttpUtility.JavaScriptStringEncode(r["HostName"].ToString()),
                                                 HttpUtility.JavaScriptStringEncode(r["UserAgent"].ToString()));

                string compId = r["CompanyID"].ToString();
                if (!string.IsNullOrEmpty(compId))
                {
                    spanFromCompany.Visible = true;
                    lnkFromCompany.HRef = "ActiveTickets.aspx?FromCompanyID=" + compId;
                    lnkFromCompany.InnerText = r["Company"].ToString();
                    lnkCRM.Visible = false;
                    // The CRM link appears only when the company has a CRMID, which is read as an
                    // int.
                    if (r["CRMID"] != null && r["CRMID"] != DBNull.Value)
                    {
                        lnkCRM.Visible = true;
                        lnkCRM.InnerHtml = string.Format(" ({0})",
                                                         VariousUtils.FormatCompanyName("CRM", (int)r["CRMID"]));

                    }
                }
                else
                    spanFromCompany.Visible = false;
            }
            r.Close();
        }
        /// <summary>
        /// When the ticket is unassigned the caller passes 0. If no user row matches, the link
        /// keeps whatever it already held.
        /// </summary>
        private void GetAssigneeInfo(int assigneeId)
        {
            cmd.CommandText = "SELECT UserName, FirstName, LastName FROM hdUsers WHERE UserID=" + assigneeId.ToString();
            SqlDataReader r = cmd.ExecuteReader();
            if (r.Read())
            {
                lnkAssignedTo.InnerHtml = HttpUtility.HtmlEncode(BusinessLayer.User.GetUserFullName(r["UserName"], r["FirstName"], r["LastName"]));
                lnkAssignedTo.HRef = "ViewUser.aspx?UserID=" + assigneeId.ToString();
            }
            r.Close();
        }
        /// <summary>
        /// Shows "Section / Category" when the category belongs to a section, otherwise the
        /// category name alone; for example, section Hardware and category Printers give "Hardware
        /// / Printers".
        /// </summary>
        private void GetCategoryInfo(int categoryId)
        {
            cmd.CommandText = @"SELECT hdCategories.Name AS Category, hdSections.Name AS SectionName
				FROM hdCategories
				LEFT OUTER JOIN hdSections ON hdSections.SectionID = hdCategories.SectionID
				WHERE CategoryID=" + categoryId.ToString();
            SqlDataReader r = cmd.ExecuteReader();
            if (r.Read())
            {
                if (r["SectionName"].ToString() != "")
                    lblCat.Text = r["SectionName"] + " / " + r["Category"];
                else
                    lblCat.Text = r["Category"].ToString();
            }
            r.Close();
        }
        /// <summary>
        /// Loads the ticket row, scoped to the current instance, fills the header fields and role
        /// flags, and then calls the helpers for submitter, category, assignee, comments,
        /// subscribers, related tickets, custom fields and templates. If no row is found, the
        /// connection is closed and the user is sent to ActiveTickets.aspx.
        /// </summary>
        private void GetAllGeneralInfo()
        {
            int submitterId;
            int assigneeId = 0;
            int categoryId;
            cmd.CommandText = @"SELECT hdIssues.PublishToKB, hdIssues.UserID, hdIssues.IssueID, hdIssues.AssignedToUserID,
									hdIssues.IssueDate, hdIssues.Subject, hdIssues.Body, hdIssues.StatusID, hdIssues.Priority,
									hdStatus.Name AS Status, hdIssues.StatusID, hdIssues.CategoryID, hdIssues.DueDate, 
									hdIssues.ResolvedDate, hdIssues.TimeSpentInSeconds, hdIssues.StartDate, hdIssues.EscalationsDisabled, hdIssues.EscalationsCount
								FROM hdIssues INNER JOIN
								hdStatus ON hdIssues.StatusID = hdStatus.StatusID
								WHERE hdIssues.InstanceID=" + Instance.CurrentInstanceID + @"
								AND hdIssues.IssueID = " + _issueID;
            SqlDataReader r = cmd.ExecuteReader();
            if (r.Read())
            {
                string subject = r["Subject"].ToString().Trim();
                string body = r["Body"].ToString().Trim();
                // The subject is escaped only for angle brackets before going into the label,
                // while the body is rendered through the BBCode converter.
                lblSubject.Text = subject.Replace("<", "&lt;").Replace(">", "&gt;");
                lblBody.Text = StringUtils.BBCode2HTML(body);
                Title = subject + " - " + Title;

                submitterId = Convert.ToInt32(r["UserID"]);
                categoryId = Convert.ToInt32(r["CategoryID"]);
                if (!(r["AssignedToUserID"] is DBNull))
                    assigneeId = Convert.ToInt32(r["AssignedToUserID"]);

                // The edit boxes are filled only on the first request, so on a postback they keep
                // what the user typed.
                if (!IsPostBack)
                {
                    tbBody.Text = body;
                    tbSubject.Text = subject;
                    // The hh part of a TimeSpan is its 0–23 hour component, and the format shows
                    // no days, so for example 3725 seconds shows as 01:02:05.
                    tbTimeSpent.Text = TimeSpan.FromSeconds((int)r["TimeSpentInSeconds"]).ToString(@"hh\:mm\:ss");
                }
                lblStatus.Text = r["Status"].ToString();
                lblDate.Text = ((DateTime)r["IssueDate"]).ToString("g");
                lblIssueID.Text = r["IssueID"].ToString();
                lblCloseDate.Text = r["ResolvedDate"] == DBNull.Value ? "" : ((DateTime)r["ResolvedDate"]).ToString("g");
                lblTimeSpent.Text = TimeSpan.FromSeconds((int)r["TimeSpentInSeconds"]).ToString(@"hh\:mm\:ss");
                lblStartDate.Text = r["StartDate"].ToString();
                TicketPriority priority = (TicketPriority)Convert.ToInt64(r["Priority"]);
                lblPriority.Text = priority.ToString();
                lblPriority.ForeColor = GetColorByPriority(priority);
                ddlPriority.SelectedValue = ((int)priority).ToString();
                string dueDateValue = "";
                if (r["DueDate"] != DBNull.Value)
                {
                    DateTime dueDate = (DateTime)r["DueDate"];
                    dueDateValue = dueDate.ToShortDateString();
                    // Only the date parts are compared, so a ticket due today stays black and
                    // turns red from the next day.
                    lblDueDate.ForeColor = (dueDate.Date < DateTime.Now.Date) ?
                                                System.Drawing.Color.Red : System.Drawing.Color.Black;
                }
                // hiddenOldDate keeps the due date as it was loaded, alongside the label and the
                // editable box.
                lblDueDate.Text = txDueDate.Text = hiddenOldDate.Value = dueDateValue;
                _isInKB = (bool)r["PublishToKB"];
                _performerId = r["AssignedToUserID"] is DBNull ? null : (int?)r["AssignedToUserID"];
                _isPerformerOfThisIssue = _performerId.HasValue && _performerId.Value == CurrentUserID;
                _isUser = (submitterId == CurrentUserID);
                _statusID = (int)r["StatusID"];
                _escalationsCount = (int)r["EscalationsCount"];
                _escalationsDisabled = (bool)r["EscalationsDisabled"];

                // The reader must be closed before the helpers below run their own readers on the
                // same connection.
                r.Close();
            }
            else
            {
                r.Close();
                cn.Close();
                Response.Redirect("ActiveTickets.aspx", true);
                return;
            }
            // submitterId and categoryId are assigned only in the found branch; the else branch
            // returns, so these calls always get read values.
            GetSubmitterInfo(submitterId);
            GetCategoryInfo(categoryId);
            GetAssigneeInfo(assigneeId);
            GetComments();
            GetSubscribers();
            GetRelatedTickets();
            // Shows exactly one of the scheduled or not-scheduled labels.
            lblScheduled.Visible = (TicketScheduler.GetScheduledTicketOriginal(_issueID) != null);
            lblNotScheduled.Visible = !lblScheduled.Visible;
            rptCustomFields.DataSource = CustomFields.GetFieldValues(_issueID, true, BusinessLayer.User.IsTech(CurrentUserID), true);
            rptCustomFields.DataBind();
            rptCustomFields.Visible = rptCustomFields.Items.Count > 0;
            GetCommentTemplates();
            //status buttons
            if (_statusID != (int)TicketStatusHardCoded.New && _statusID != (int)TicketStatusHardCoded.Closed)
            {
                // Offers a button for every status in this instance whose ID is above 3, except
                // the current one; rptCustomButtons_ItemCommand then applies the chosen status.
                cmd.CommandText = @"SELECT StatusID, ButtonCaption FROM hdStatus WHERE StatusID>3 AND StatusID<>"
                                + _statusID + " AND InstanceID=" + Instance.CurrentInstanceID;
                r = cmd.ExecuteReader();
                rptCustomButtons.DataSource = r;
                rptCustomButtons.DataBind();
                r.Close();
            }
            // Runs last, while cn is still open, using the same cmd.
            TicketUtils.UpdateViewHistory(cmd, CurrentUserID, _issueID);
        }
        private void GetRelatedTickets()
        {
            // Passes the shared cmd, so it relies on cn being open.
            rptRelatedTickets.DataSource = TicketUtils.GetLinkedTickets(_issueID, cmd);
            rptRelatedTickets.DataBind();
            rptRelatedTickets.Visible = rptRelatedTickets.Items.Count > 0;
        }
        /// <summary>
        /// Rebuilds the template dropdown from scratch on each call. One item is added per
        /// template, whose text is the first 20 characters of the body without BBCode and whose
        /// value is the full body. A "----" separator with an empty value follows, then one delete
        /// item per template whose value is "del" plus the TemplateID; btnDeleteTemplate_Click
        /// strips that prefix.
        /// </summary>
        private void GetCommentTemplates()
        {
            if (IsTech || IsAdmin)
            {
                DataTable dt = TicketComments.GetCommentTemplates(Instance.CurrentInstanceID);
                if (dt.Rows.Count > 0)
                {
                    ddlTemplates.Visible = true;
                    while (ddlTemplates.Items.Count > 1) ddlTemplates.Items.RemoveAt(1); // keeps the markup's blank first item
                    // keep templates in UI
                    foreach (DataRow r in dt.Rows)
                    {
                        ListItem li = new ListItem(
                                                   StringUtils.Left(StringUtils.StripBBCode(r["Body"].ToString()), 20),
                                                   r["Body"].ToString()
                                                   );
                        li.Attributes.Add("style", "color:black");
                        ddlTemplates.Items.Add(li);
                    }
                    ddlTemplates.Items.Add(new ListItem("----", ""));
                    foreach (DataRow r in dt.Rows)
                    {
                        ListItem li = new ListItem(
                                                   "delete '"
                                                   + StringUtils.Left(StringUtils.StripBBCode(r["Body"].ToString()), 20)
                                                   + "'",
                                                   "del" + r["TemplateID"]
                                                   );
                        li.Attributes.Add("style", "color:#CC6666;");
                        ddlTemplates.Items.Add(li);
                    }
                }
                else
                    ddlTemplates.Visible = false;
            }
        }
        /// <summary>
        /// Binds the subscriber list and stores the IDs in hiddenSubscribers as a semicolon-framed
        /// list. For example, subscribers 12 and 34 give ";12;34;", which AddComment later splits
        /// back into the IDs to notify.
        /// </summary>
        private void GetSubscribers()
        {
            DataTable dt = TicketSubscribers.GetTicketSubscribers(_issueID, cmd);
            rptSubscribers.DataSource = dt;
            rptSubscribers.DataBind();
            // get hidden
            hiddenSubscribers.Value = ";"; _isSubscriberOfThisIssue = false;
            foreach (DataRow r in dt.Rows)
            {
                int userId = Convert.ToInt32(r["UserID"]);
                hiddenSubscribers.Value += userId.ToString() + ";";
                if (!_isSubscriberOfThisIssue)
                {
                    if (CurrentUserID == userId)
                        _isSubscriberOfThisIssue = true;
                }
            }
        }

        /// <summary>
        /// Always replaces _dtFiles with a new table. With no files it stays empty, with no
        /// columns, and rptComments_ItemDataBound checks Rows.Count before filtering it by
        /// CommentID.
        /// </summary>
        private void GetAttachments()
        {
            _dtFiles = new DataTable();
            string filesListString = "";
            cmd.CommandText = "SELECT FileID, FileName, CommentID FROM hdFileAttachments WHERE IssueID=" + _issueID;
            SqlDataReader r = cmd.ExecuteReader();
            // HasRows is read before the load and the close, and the saved value is reused after
            // the reader is closed.
            bool hasRows = r.HasRows;
            if (hasRows)
                _dtFiles.Load(r);
            r.Close();
            if (hasRows)
            {
                rptAttachmetns.DataSource = _dtFiles;
                rptAttachmetns.DataBind();
                foreach (DataRow row in _dtFiles.Rows)
                {
                    // Produces a trailing-semicolon list such as "a.txt;b.png;" for
                    // hiddenFilesList, or an empty string when there are no files.
                    filesListString += row["FileName"] + ";";
                }
            }
            else
            {
                rptAttachmetns.DataSource = null;
                rptAttachmetns.DataBind();
            }
            hiddenFilesList.Value = filesListString;
        }
        /// <summary>
        /// Attachments are loaded first because ItemDataBound, fired during the DataBind below,
        /// reads _dtFiles.
        /// </summary>
        private void GetComments()
        {
            GetAttachments();

            cmd.CommandText = @"SELECT hdComments.CommentID, hdComments.CommentDate, hdComments.Body, hdComments.ForTechsOnly,
				hdUsers.UserName, hdComments.UserID, hdUsers.FirstName, hdUsers.LastName, hdComments.IsSystem
				FROM hdComments
				LEFT OUTER JOIN hdUsers ON hdComments.UserID = hdUsers.UserID
				WHERE hdComments.IssueID=" + _issueID;
            // Techs-only comments are filtered out in SQL unless the viewer is a category
            // performer, an admin or the assignee, so those flags must be set before this runs.
            if (!_isPerformerInThisCategory && !IsAdmin && !_isPerformerOfThisIssue)
                cmd.CommandText += " AND ForTechsOnly=0";
            // Newest comments come first; the day headers in rptComments_ItemDataBound depend on
            // this order.
            cmd.CommandText += " ORDER BY hdComments.CommentID DESC";
            SqlDataReader r = cmd.ExecuteReader();
            // Binding a SqlDataReader gives each repeater item a DbDataRecord, which ItemDataBound
            // casts to.
            rptComments.DataSource = r;
            rptComments.DataBind();
            r.Close();
        }
        /// <summary>
        /// Static so the comment template can call it during binding. It returns a script call such
        /// as "EditComment(5, 100);" when the comment has a nonzero author who is the current user,
        /// or when the current user is an admin. System comments and comments without a user get an
        /// empty string.
        /// </summary>
        public static string GetCommentEditLink(object commentId, object userId, int issueId, object isSystem)
        {
            if (userId is DBNull || (bool)isSystem)
                return "";
            string link = "";
            int uId = Convert.ToInt32(userId);
            if (uId != 0 &&
                (BusinessLayer.User.IsCurrentUserAdmin() || uId == BusinessLayer.User.CurrentUserID))
                link = string.Format("EditComment({0}, {1});", commentId, issueId);
            return link;
        }
        /// <summary>
        /// Uses the same conditions as GetCommentEditLink, so a comment gets the "editCell" class
        /// exactly when it gets an edit link.
        /// </summary>
        public static string GetCommentEditCSSClass(object userId, int issueId, object isSystem)
        {
            if (userId is DBNull || (bool)isSystem)
                return "";
            string cssClass = "";
            int uId = Convert.ToInt32(userId);
            if (uId != 0 &&
                (BusinessLayer.User.IsCurrentUserAdmin() || uId == BusinessLayer.User.CurrentUserID))
                cssClass = "editCell";
            return cssClass;
        }
        /// <summary>
        /// Expects cn to be open. ExecuteScalar returns null when no row matches, so the result is
        /// true only when a permission row links the current user to this ticket's category.
        /// </summary>
        private bool CheckIsPerformerInThisCategory()
        {
            cmd.CommandText = @"SELECT hdCategoryPermissions.UserID
				FROM hdCategories INNER JOIN
				hdIssues ON hdCategories.CategoryID = hdIssues.CategoryID INNER JOIN
				hdCategoryPermissions ON hdCategories.CategoryID = hdCategoryPermissions.CategoryID
				WHERE hdIssues.IssueID =" + _issueID + " AND hdCategoryPermissions.UserID="
                             + CurrentUserID;

            return cmd.ExecuteScalar() != null;
        }
        protected void btnAddComment_Click(object sender, EventArgs e)
        {
            AddComment(cbTechsOnly.Checked);
        }
        /// <summary>
        /// Same as a plain comment, but the whole page is rebuilt afterwards so the new attachment
        /// appears.
        /// </summary>
        protected void btnAddCommentWithUpload_Click(object sender, EventArgs e)
        {
            AddComment(cbTechsOnly.Checked);
            GetAllTicketInfo();
        }
        /// <summary>
        /// Whitespace-only input adds nothing. Otherwise the comment is saved with the subscriber
        /// IDs from hiddenSubscribers and an optional single attachment. After that, either the
        /// ticket is taken over and fully redrawn, or only the comment-related parts are refreshed.
        /// </summary>
        private void AddComment(bool techsOnly)
        {
            string body = tbNewComment.Text.Trim();
            if (body != "")
            {
                // RemoveEmptyEntries drops the empty pieces from the leading and trailing
                // semicolons, and TryParse skips any entry that is not a number; for example,
                // ";12;x;34;" yields 12 and 34.
                string[] sSubscribers = hiddenSubscribers.Value.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                List<int> subscribers = new List<int>();
                int userID;
                foreach (string subscriber in sSubscribers)
                {
                    if (int.TryParse(subscriber, out userID))
                        subscribers.Add(userID);
                }
                // The body is escaped for angle brackets before being stored, and the same escaped
                // text is what a saved template keeps.
                body = body.Replace("<", "&lt;").Replace(">", "&gt;");
                // save attachments in a list of TicketAttachments
                List<TicketAttachment> attachments = null;
                // Only the first posted file is taken, and only when it has content.
                if (Request.Files.Count > 0 && Request.Files[0].ContentLength > 0)
                {
                    attachments = new List<TicketAttachment>(1);
                    HttpPostedFile file = Request.Files[0];
                    // Keeps the text after the last backslash; for example, "C:\docs\a.txt"
                    // becomes "a.txt". A name with no backslash gives LastIndexOf -1, so
                    // Substring(0) keeps the whole name.
                    string filename = file.FileName.Substring(file.FileName.LastIndexOf("\\") + 1);
                    int fileLength = file.ContentLength;
                    byte[] bytes = new byte[fileLength];
                    file.InputStream.Read(bytes, 0, fileLength);
                    TicketAttachment attach = new TicketAttachment(filename, bytes);
                    attachments.Add(attach);
                }

                TicketComments.AddCommentToTicket(_issueID, CurrentUserID, body, techsOnly, false,
                                         subscribers, false, null, false, attachments);

                if (cbSaveTemplate.Checked)
                {
                    TicketComments.SaveCommentTemplate(body, Instance.CurrentInstanceID);
                    cbSaveTemplate.Checked = false;
                }
                tbNewComment.Text = "";
                if (hiddenTakeover.Value == "1")
                {
                    TicketUtils.TakeoverTicket(_issueID, CurrentUserID);
                    hiddenTakeover.Value = ""; //  it is here to escape multiple executions
                    GetAllTicketInfo(); // to fill all the info and views controls
                }
                else
                {
                    // On a postback the role flags are not restored, so the performer and assignee
                    // checks are recomputed here before GetComments filters techs-only comments.
                    cn.Open();
                    _isPerformerInThisCategory = CheckIsPerformerInThisCategory();
                    _isPerformerOfThisIssue = TicketUtils.GetTicketAssigneeId(_issueID) == CurrentUserID;
                    GetComments();
                    GetSubscribers();
                    GetCommentTemplates();
                    cn.Close();
                }
            }
        }
        protected void btnDeleteTemplate_Click(object sender, EventArgs e)
        {
            // The selected dropdown value is read from the raw form post; Substring(3) removes the
            // "del" prefix that GetCommentTemplates put on delete items, so "del42" gives template
            // 42.
            int templateID = int.Parse(Request.Form[ddlTemplates.UniqueID].Substring(3));
            TicketComments.DeleteCommentTemplateByID(templateID);
            GetAllTicketInfo();
        }
        protected void btnTake_Click(object sender, EventArgs e)
        {
            TicketUtils.TakeoverTicket(_issueID, CurrentUserID);
            GetAllTicketInfo();
        }
        /// <summary>
        /// If closing raises an ApplicationException, its message is shown in a client alert and
        /// the user stays on the page; on success the user is sent to the ticket list.
        /// </summary>
        protected void btnClose_Click(object sender, EventArgs e)
        {
            try
            {
                TicketUtils.CloseIssue(_issueID, CurrentUserID, null, false);
            }
            catch (ApplicationException ex)
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), "closeErr", string.Format("alert('Error: {0}');", ex.Message), true);
                return;
            }
            Response.Redirect("ActiveTickets.aspx", true);
        }
        protected void btnDisableEscalation_Click(object sender, EventArgs e)
        {
            TicketUtils.DisableTicketEscalations(_issueID);
            GetAllTicketInfo();
        }
        protected void btnEnableEscalation_Click(object sender, EventArgs e)
        {
            TicketUtils.EnableTicketEscalations(_issueID);
            GetAllTicketInfo();
        }
        protected void btnReOpen_Click(object sender, EventArgs e)
        {
            TicketUtils.ReOpenIssue(_issueID, CurrentUserID, false);
            GetAllTicketInfo();
        }
        /// <summary>
        /// After deletion the ticket no longer exists, so the page redirects instead of redrawing.
        /// </summary>
        protected void btnDelete_Click(object sender, EventArgs e)
        {
            TicketUtils.DeleteIssue(_issueID);
            Response.Redirect("ActiveTickets.aspx", true);
        }
        protected void btnKB_Click(object sender, EventArgs e)
        {
            TicketUtils.PublishTicketToKB(_issueID, false); // not techs only
            GetAllTicketInfo();
        }
        protected void btnKBTechsOnly_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }
        protected void btnDelKB_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }

        /// <summary>
        /// Handles only the "del" command. The argument is the attachment's FileID, and after
        /// deletion only the attachment list is reloaded, with cn opened around the query.
        /// </summary>
        protected void rptAttachmetns_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
            if (e.CommandName == "del")
            {
                Attachments.DeleteAttachment(int.Parse(e.CommandArgument.ToString()), CurrentUserID);
                cn.Open();
                GetAttachments();
                cn.Close();
            }
        }
        /// <summary>
        /// Stores the edited subject and body escaped for angle brackets. GetAllTicketInfo then
        /// reloads every field from the database.
        /// </summary>
        protected void btnEdit_Click(object sender, EventArgs e)
        {
            TicketUtils.UpdateTicket(_issueID, tbSubject.Text.Replace("<", "&lt;").Replace(">", "&gt;"),
                tbBody.Text.Replace("<", "&lt;").Replace(">", "&gt;"));
            lblSubject.Text = tbSubject.Text.Replace("<", "&lt;").Replace(">", "&gt;");
            lblBody.Text = StringUtils.BBCode2HTML(tbBody.Text);
            GetAllTicketInfo();
        }
        /// <summary>
        /// Comments with the system flag, or with an empty user name (DBNull from the outer join
        /// also prints as empty), get the system style; all others get the user style.
        /// </summary>
        public static string GetCssClassName(object username, object isSystem)
        {
            if ((bool)isSystem || username.ToString() == "")
                return "commentsAttr";
            return "usercomment";
        }
        protected void btnSavePriority_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }
        protected void btnSaveTimeSpent_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }
        protected void btnAddTimeSpent_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }
        protected void btnSaveDueDate_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }
        /// <summary>
        /// The command argument is parsed as the target status ID. The ticket's status is set to it
        /// and the status Name is read back. That name, held in buttonCaption, is then added as a
        /// comment, and the page is redrawn.
        /// </summary>
        protected void rptCustomButtons_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
            int statusId = int.Parse(e.CommandArgument.ToString());
            cn.Open();
            cmd.CommandText = "UPDATE hdIssues SET StatusID=" + statusId + " WHERE IssueID=" + _issueID;
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT Name FROM hdStatus WHERE StatusID=" + statusId;
            string buttonCaption = cmd.ExecuteScalar() as string;
            cn.Close();
            TicketComments.AddCommentToTicket(_issueID, CurrentUserID, buttonCaption, false, true, null, false, null, true, null);
            GetAllTicketInfo();
        }
        /// <summary>
        /// Works like rptCustomButtons_ItemCommand but always applies the fixed status ID 2 and
        /// records that status's Name as a comment.
        /// </summary>
        protected void btnInProcess_Click(object sender, EventArgs e)
        {
            cn.Open();
            cmd.CommandText = "UPDATE hdIssues SET StatusID=2 WHERE IssueID=" + _issueID;
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT Name FROM hdStatus WHERE StatusID=2";
            string buttonCaption = cmd.ExecuteScalar() as string;
            cn.Close();
            TicketComments.AddCommentToTicket(_issueID, CurrentUserID, buttonCaption, false, true, null, false, null, true, null);
            GetAllTicketInfo();
        }
        protected void rptComments_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            // Header and footer items have no data, so only data rows are handled.
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                DbDataRecord rec = (DbDataRecord)e.Item.DataItem;
                DateTime date = (DateTime)rec["CommentDate"];
                date = date.Date;
                // Comments arrive newest first, so a day header appears whenever the date changes.
                // For example, comments on days D2, D2, D1 get headers on the first and third
                // rows.
                if (_runningDate != date)
                {
                    _runningDate = date;
                    e.Item.FindControl("trDay").Visible = true;
                }

                // Shows each comment's own files by filtering the attachment table on its
                // CommentID, and hides the inner repeater when none match.
                if (_dtFiles.Rows.Count > 0)
                {
                    Repeater rpt = e.Item.FindControl("rptCommentFiles") as Repeater;
                    DataView dv = new DataView(_dtFiles);
                    dv.RowFilter = "CommentID=" + rec["CommentID"];
                    rpt.DataSource = dv;
                    rpt.DataBind();
                    rpt.Visible = dv.Count > 0;
                }
            }
        }
        protected void btnSaveFromUser_Click(object sender, EventArgs e)
        {
            ddlFromUsers.Visible = false;
            btnSaveFromUser.Visible = false;
            btnChangeFromUser.Visible = true;
            Response.Redirect("trial.aspx");
            Response.End();
        }
        /// <summary>
        /// Swaps the change button for a dropdown of every enabled user in the instance, ordered by
        /// user name, and preselects the ticket's current submitter.
        /// </summary>
        protected void btnChangeFromUser_Click(object sender, EventArgs e)
        {
            ddlFromUsers.Visible = true;
            btnSaveFromUser.Visible = true;
            btnChangeFromUser.Visible = false;
            cmd.CommandText = "SELECT UserID, UserName, FirstName, LastName FROM hdUsers WHERE InstanceID="
                              + Instance.CurrentInstanceID + " AND Disabled=0 ORDER BY UserName";
            cn.Open();
            SqlDataReader r = cmd.ExecuteReader();
            ddlFromUsers.Items.Clear();
            string name;
            while (r.Read())
            {
                name = BusinessLayer.User.GetUserFullName(r["UserName"], r["FirstName"], r["LastName"], true);
                ddlFromUsers.Items.Add(new ListItem(name, r["UserID"].ToString()));
            }
            r.Close();
            // get cur user
            cmd.CommandText = "SELECT UserID FROM hdIssues WHERE IssueID=" + _issueID;
            object curUser = cmd.ExecuteScalar();
            // Setting SelectedValue to a value that is not in the list throws; the exception is
            // swallowed, so for example a disabled submitter leaves no user preselected.
            try { ddlFromUsers.SelectedValue = curUser.ToString(); }
            catch { }
            cn.Close();
        }
        /// <summary>
        /// Swaps the assign button for a dropdown of the technicians allowed in the ticket's
        /// category, and preselects the current assignee.
        /// </summary>
        protected void btnAssign_Click(object sender, EventArgs e)
        {
            ddlAssignee.Visible = true;
            btnSaveAssignee.Visible = true;
            btnAssign.Visible = false;
            int categoryId = 0;
            int currentAssignee = 0;
            cn.Open();
            cmd.CommandText = "SELECT AssignedToUserID, CategoryID FROM hdIssues WHERE IssueID=" + _issueID;
            SqlDataReader r = cmd.ExecuteReader();
            if (r.Read())
            {
                categoryId = Convert.ToInt32(r["CategoryID"]);
                // An unassigned ticket maps to 0, which matches no list item, so the SelectedValue
                // attempt below throws and is ignored, leaving no assignee preselected.
                currentAssignee = r["AssignedToUserID"] is DBNull ?
                                                          0 : Convert.ToInt32(r["AssignedToUserID"]);
            }
            r.Close();
            // get info from DB
            DataTable dt = BusinessLayer.User.GetTechUsersForCategory(categoryId, cmd);
            ddlAssignee.Items.Clear();
            string name;
            foreach (DataRow dr in dt.Rows)
            {
                name = BusinessLayer.User.GetUserFullName(dr["UserName"], dr["FirstName"], dr["LastName"], true);
                ddlAssignee.Items.Add(new ListItem(name, dr["UserID"].ToString()));
            }
            cn.Close();
            try { ddlAssignee.SelectedValue = currentAssignee.ToString(); }
            catch { }
        }
        /// <summary>
        /// Reveals the category picker, rendered as HTML for the ticket's current category; a
        /// missing ticket row gives null from ExecuteScalar, which becomes category 0.
        /// </summary>
        protected void btnChangeCategory_Click(object sender, EventArgs e)
        {
            spanCategories.Visible = true;
            btnSaveCategory.Visible = true;
            btnChangeCategory.Visible = false;
            cn.Open();
            cmd.CommandText = "SELECT CategoryID FROM hdIssues WHERE IssueID=" + _issueID;
            object catId = cmd.ExecuteScalar();
            spanCategories.InnerHtml = GetCategoriesSelectHtmlString(catId == null ? 0 : Convert.ToInt32(catId), false);
            cn.Close();
        }
        protected void btnSaveCategory_Click(object sender, EventArgs e)
        {
            spanCategories.Visible = false;
            btnSaveCategory.Visible = false;
            btnChangeCategory.Visible = true;
            Response.Redirect("trial.aspx");
            Response.End();
        }
        /// <summary>
        /// Reads the chosen technician from the raw form post by the dropdown's UniqueID. After
        /// assigning, only the assignee link is refreshed, with cn opened around the lookup.
        /// </summary>
        protected void btnSaveAssignee_Click(object sender, EventArgs e)
        {
            ddlAssignee.Visible = false;
            btnAssign.Visible = true;
            int employeeID = int.Parse(Request.Form[ddlAssignee.UniqueID]);
            TicketUtils.AssignTicketToUser(_issueID, employeeID);
            cn.Open();
            GetAssigneeInfo(employeeID);
            cn.Close();
        }
    }
}
