/*
 * Lets a guest, a user, or staff acting for a user submit a new ticket. Page_PreInit switches to
 * the simple master when SimpleMaster is in the query string. Page_Load turns guests away unless
 * guest submission is allowed and shows rows by role. Page_PreRender builds the category select
 * and a fresh captcha code. btnAdd_Click resolves the submitting user, creates the ticket and
 * stores its custom field values. It can then publish and close the ticket or request recurrence,
 * and finally redirects.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk {
	public partial class NewIssue : HDPage {
		private bool _simpleMaster;

		protected void Page_PreInit(object sender, EventArgs e) {
			_simpleMaster = Request.QueryString["SimpleMaster"] != null;
			if (_simpleMaster)
				MasterPageFile = "HelpDeskSimpleMaster.Master";
		}

		protected void Page_Load(object sender, EventArgs e) {
			// Guests are turned away only when guest submission is off; a Windows principal with
			// CurrentUserID 0 gets a 401 instead of the login redirect.
			if (!Settings.AllowGuestSubmission && CurrentUserID == 0) {
				if (User is System.Security.Principal.WindowsPrincipal) {
					// double-check the ASPX.NET authentication has truly failed...
					Response.StatusCode = 401;
					Response.End();
					return;
				}

				Response.Redirect("Login.aspx", true);
				return;
			}
			ActiveMenuElement = MenuElements.Tickets;

			cbOnBehalf.Attributes.Add("onclick", "javascript:ShowHideUsers()");
			// These Visible flags are set on every request, postbacks included, and btnAdd_Click
			// reads them to decide which inputs to honour.
			trBehalf.Visible = (IsTech || IsAdmin) && !_simpleMaster;
			trEmail.Visible = CurrentUserID == 0;
			trCaptcha.Visible = CurrentUserID == 0 && !Settings.DisableCaptcha;
			cbStraightToKB.Visible = IsTech;
			cbRepeat.Visible = (IsTech || IsAdmin) && !_simpleMaster;

			// Relies on the first three ddlPriority items being Low, Normal and High in that
			// order; only their texts are replaced.
			ddlPriority.Items[0].Text = TicketUtils.GetPriorityDescription(TicketPriority.Low);
			ddlPriority.Items[1].Text = TicketUtils.GetPriorityDescription(TicketPriority.Normal);
			ddlPriority.Items[2].Text = TicketUtils.GetPriorityDescription(TicketPriority.High);

			ShowCustomFields();

			if (!IsPostBack) {
				tbDateFrom.Text = VariousUtils.GetCurrTime().ToString("yyyy-MM-dd");

				if (IsTech || IsAdmin)
					BindUsers();

				if (Request.QueryString["OnBehalfUserID"] != null) {
					cbOnBehalf.Checked = true;
					ddlUsers.SelectedValue = Request.QueryString["OnBehalfUserID"];
					Page.ClientScript.RegisterStartupScript(GetType(), "showOnBehalf", "<script type='text/javascript'>ShowHideUsers();</script>");
				}
			}

			fileUpload.Enabled = false;
			lblAttachment.Enabled = false;
		}

		private void BindCategoriesSelect() {
			// Rendered as raw HTML after click handlers have run, so the chosen value comes back
			// only through Request.Form["selCategory"].
			spanSelectCategory.InnerHtml = GetCategoriesSelectHtmlString(Settings.NewIssuesDefaultCategoryID, true);
		}

		private void BindUsers() {
			ddlUsers.Items.Clear();
			cmd.CommandText = "SELECT UserID, UserName, FirstName, LastName FROM hdUsers WHERE InstanceID=" + Instance.CurrentInstanceID + " AND Disabled=0 ORDER BY UserName";
			cn.Open();
			System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader();
			while (dr.Read()) {
				// A user with an empty LastName shows as the bare user name; otherwise as
				// "UserName (FirstName LastName)".
				string userDisplayName = dr["LastName"].ToString() == "" ? dr["UserName"].ToString() : dr["UserName"] + " (" + dr["FirstName"] + " " + dr["LastName"] + ")";
				ddlUsers.Items.Add(new ListItem(userDisplayName, dr["UserID"].ToString()));
			}
			cn.Close();
		}

		private void ShowCustomFields() {
			rptCustomFields.DataSource = CustomFields.GetFields(Instance.CurrentInstanceID, BusinessLayer.User.IsTech(CurrentUserID));
			rptCustomFields.DataBind();
			rptCustomFields.Visible = rptCustomFields.Items.Count > 0;
		}

		protected void Page_PreRender(object sender, EventArgs e) {
			BindCategoriesSelect();

			// A new six-character code is stored on every render that shows the captcha, including
			// a redisplay after a failed attempt, so the expected answer always changes.
			if (trCaptcha.Visible) {
				Session["CaptchaImageText"] = CryptoUtils.GenerateRandomCode(6);
				tbImgCode.Text = "";
			}
		}

		protected void btnAdd_Click(object sender, EventArgs e) {
			if (!Page.IsValid)
				return;

			int userId;
			if (CurrentUserID == 0) {
				// Compared exactly after trimming the input; a missing Session value never
				// matches.
				if (!Settings.DisableCaptcha && tbImgCode.Text.Trim() != (string)Session["CaptchaImageText"]) {
					tbImgCode.BorderColor = System.Drawing.Color.Red;
					return;
				}
				// a solved code is good for one ticket
				Session["CaptchaImageText"] = CryptoUtils.GenerateRandomCode(6);
				if (tbEmail.Text.Trim().Length == 0) {
					tbEmail.BorderColor = System.Drawing.Color.Red;
					return;
				}
				// A guest email with no matching user creates an account with a random
				// six-character password, and the ticket is filed under it.
				userId = BusinessLayer.User.GetUserIDByEmail(tbEmail.Text, Instance.CurrentInstanceID);
				if (userId == 0)
					userId = BusinessLayer.User.AddNewUser(tbEmail.Text, CryptoUtils.GenerateRandomCode(6), tbEmail.Text, "", "", "", "", "",
																	 Instance.CurrentInstanceID, true, null, null, null);
			} else {
				// Staff file for the user chosen in ddlUsers only when the on-behalf row is shown
				// and checked; everyone else files as themselves.
				userId = trBehalf.Visible && cbOnBehalf.Checked ? int.Parse(ddlUsers.SelectedValue) : CurrentUserID;
			}
			// Angle brackets in subject and body are turned into entities before storage;
			// custval_Category, through Page.IsValid, has already rejected a missing or -1
			// category.
			int newTicketId = TicketUtils.AddNewTicket(userId, int.Parse(Request.Form["selCategory"]),
				tbSubj.Text.Replace("<", "&lt;").Replace(">", "&gt;"), tbBody.Text.Replace("<", "&lt;").Replace(">", "&gt;"),
				(TicketPriority)int.Parse(ddlPriority.SelectedValue));

			Dictionary<int, object> customFieldsWithValues = CustomFields.ReadCustomFieldsFromPostBack(Context);
			foreach (int customFieldId in customFieldsWithValues.Keys)
				CustomFields.SetFieldValue(newTicketId, customFieldId, customFieldsWithValues[customFieldId]);

			// The ticket is published and then closed in the current user's name.
			if (cbStraightToKB.Visible && cbStraightToKB.Checked) {
				TicketUtils.PublishTicketToKB(newTicketId, false);
				TicketUtils.CloseIssue(newTicketId, CurrentUserID, Instance.CurrentInstanceID, true);
			}

			// AddOrUpdateScheduledTicket ends the response inside a web request, so the redirects
			// below are not reached when this runs.
			if (cbRepeat.Visible && cbRepeat.Checked)
				TicketScheduler.AddOrUpdateScheduledTicket(Instance.CurrentInstanceID, newTicketId, DateTime.Parse(tbDateFrom.Text),
				                                           (TicketSchedulePeriod)int.Parse(ddlRepeatType.SelectedValue));

			// Guests and simple-master requests go to Thanks.aspx, keeping SimpleMaster=1;
			// signed-in users go to the new ticket, in the KB view when it was published there.
			if (CurrentUserID == 0 || Request.QueryString["SimpleMaster"] != null)
				Response.Redirect("Thanks.aspx" + (Request.QueryString["SimpleMaster"] != null ? "?SimpleMaster=1" : ""), true);
			else if (CurrentUserID != 0) {
				if (cbStraightToKB.Visible && cbStraightToKB.Checked)
					Response.Redirect("ViewKBIssue.aspx?IssueID=" + newTicketId, true);
				else
					Response.Redirect("ViewIssue.aspx?IssueID=" + newTicketId, true);
			}
		}

		protected void custval_Category_ServerValidate(object source, ServerValidateEventArgs args) {
			string selectedCategory = Request.Form["selCategory"];
			// Valid only when the form posted selCategory and its value isn't the -1 placeholder.
			args.IsValid = selectedCategory != null && selectedCategory != "-1";
		}

		protected string RenderCustomFieldInput(object fieldType, object fieldId) {
			return CustomFields.RenderCustomFieldInput(fieldType, fieldId, false);
		}
	}
}
