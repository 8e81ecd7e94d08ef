/*
 * Lets an administrator edit one user, whose ID comes from the UserID query string, and choose
 * which categories that user may access. Page_Load parses the ID on every request. On the first
 * request only, it binds the allowed and denied category repeaters and fills the form through
 * GetInfo. The save, delete and password handlers act on that ID through BusinessLayer.User. The
 * permission handlers change hdCategoryPermissions rows through the shared cmd and then rebind
 * both repeaters, so each category shows in the list that matches its stored state.
 */
using System;
using System.DirectoryServices;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace HelpDesk
{
	public class AdminEditUser : HDAdminPage
    {
		protected Label lblUsers;
		protected Label lblEditUser;
		protected Label lblEditUser2;
		protected HtmlAnchor lnkUser;
		protected Label lblUsername;
		protected RequiredFieldValidator reqUsername;
		protected TextBox tbUsername;
		protected Label lblEmail;
		protected RequiredFieldValidator reqEmail;
		protected TextBox tbEmail;
		protected Label lblFirstName;
		protected TextBox tbFirstName;
		protected Label lblLastName;
		protected TextBox tbLastName;
		protected Label lblPhone;
		protected TextBox txPhone;
		protected Label lblLocation;
		protected TextBox txLocation;
		protected Label lblCompany;
		protected CompanyTextBox tbCompany;
		protected Label lblLanguage;
		protected LanguageList llLang;
		protected CheckBox cbSendEmail;
		protected CheckBox cbIsAdmin;
		protected Label lblNotes;
		protected TextBox tbNotes;
		protected CheckBox cbDisabled;
		protected Button btnSave;
		protected Button btnDelete;
		protected Button btnADSync;
		protected Label lblADResult;
		protected Label lblEmailTaken;
		protected Label lblErrorDeleting;
		protected TextBox tbPass;
		protected TextBox tbPassConfirm;
		protected Button btnChangePassword;
		protected Label lblPswResult;
		protected Label lblHasAccess;
		protected Label lblNoAccess;
		protected Repeater rptAllowed;
		protected LinkButton btnRemoveAll;
		protected Repeater rptDenied;
		protected LinkButton btnAddAll;

		/// <summary>
		/// Parsed again from the query string on each request rather than kept in view state; every
		/// query and update on the page uses it.
		/// </summary>
		private int _editedUserID;

		/// <summary>
		/// Page load event handler
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
        {
			// int.Parse throws on a missing, non-numeric or out-of-range value, so "UserID=abc"
			// gets the plain "invalid user ID" text and the response ends.
			try
            {
				_editedUserID = int.Parse(Request.QueryString["UserID"]);
			} 
            catch
            {
				Response.Write("invalid user ID");
				Response.End();
				return;
			}

			btnDelete.Enabled = false;
			btnChangePassword.Enabled = false;
			cbIsAdmin.Enabled = false;

			// The AD sync button shows only for Windows-authenticated requests.
			if (Page.User is WindowsPrincipal)
				btnADSync.Visible = true;
			else
				btnADSync.Visible = false;

			// The form is filled only on the first request; on a postback the controls keep the
			// posted values, so Save stores the admin's edits rather than reloaded data.
			if (!IsPostBack)
            {
				// confirm returns false on Cancel, which stops the click from posting back.
				btnDelete.Attributes.Add("onclick", "return confirm('Are you sure you want to delete the user?');");
				btnChangePassword.Attributes.Add("onclick", "return confirm('Are you sure you want to change the password?');");

				BindAllowedCategories();
				BindDeniedCategories();

				GetInfo();
			}
		}

        /// <summary>
        /// Binds allowed categories data
        /// </summary>
        private void BindAllowedCategories()
        {
			// cmd is shared by every query on the page, so old parameters must be cleared or
			// @UserID would be added twice.
			cmd.Parameters.Clear();
			// A category with no section gets a NULL section name from the LEFT JOIN, and ISNULL
			// turns the prefix into ''; so "Hardware" plus "Printers" shows "Hardware / Printers",
			// while a sectionless "Printers" shows just "Printers".
			cmd.CommandText =
				@"SELECT hdCategoryPermissions.CategoryID, ISNULL(hdSections.Name + ' / ', '') + hdCategories.Name as DisplayName
				FROM hdCategoryPermissions
                INNER JOIN hdCategories ON hdCategoryPermissions.CategoryID = hdCategories.CategoryID
				LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
                WHERE UserID=@UserID ORDER BY hdSections.Name, hdCategories.Name";
			cmd.Parameters.AddWithValue("@UserID", _editedUserID);
			cn.Open();
			// The repeater binds straight to the open reader, so the connection may be closed only
			// after DataBind has read all rows.
			rptAllowed.DataSource = cmd.ExecuteReader();
			rptAllowed.DataBind();
			cn.Close();
		}

		/// <summary>
		/// Binds denied categories data
		/// </summary>
		private void BindDeniedCategories()
        {
			cmd.Parameters.Clear();
			// Lists the categories of the current instance that have no permission row for this
			// user, sorted the same way as the allowed list.
			cmd.CommandText = @"SELECT hdCategories.CategoryID, ISNULL(hdSections.Name + ' / ', '') + hdCategories.Name as DisplayName
				FROM hdCategories
				LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
                WHERE hdCategories.InstanceID=@InstanceID
                AND CategoryID NOT IN
                (SELECT CategoryID FROM hdCategoryPermissions
                WHERE UserID = @UserID) ORDER BY hdSections.Name, hdCategories.Name";
			cmd.Parameters.AddWithValue("@InstanceID", BusinessLayer.Instance.CurrentInstanceID);
			cmd.Parameters.AddWithValue("@UserID", _editedUserID);
			cn.Open();
			rptDenied.DataSource = cmd.ExecuteReader();
			rptDenied.DataBind();
			cn.Close();
		}

		private void GetInfo()
        {
            // If no user has this ID, info is null and this throws NullReferenceException.
            BusinessLayer.UserInfo info = BusinessLayer.User.GetUserInfoById(_editedUserID);

            tbUsername.Text = info.Username;
			tbEmail.Text = info.Email;
            tbFirstName.Text = info.FirstName;
			tbLastName.Text = info.LastName;
			tbNotes.Text = info.Notes;
            txLocation.Text = info.Location;
			txPhone.Text = info.Phone;
			cbIsAdmin.Checked = info.IsAdmin;
			cbDisabled.Checked = info.Disabled;
            lnkUser.InnerText = info.Username;
            lnkUser.HRef = "ViewUser.aspx?UserID=" + _editedUserID.ToString();
            cbSendEmail.Checked = info.SendEmail;
			tbCompany.CompanyName = info.CompanyName;
			tbCompany.CompanyID = info.CompanyId;
			llLang.Locale = info.Lang;
		}

		protected void btnDelete_Click(object sender, EventArgs e) {
			// If DeleteUser returns false, the page stays open with an error label; if it returns
			// true, the browser is redirected and the response ends.
			bool deleted = BusinessLayer.User.DeleteUser(_editedUserID);
			if (!deleted)
				lblErrorDeleting.Visible = true;
			else
				Response.Redirect("~/Admin/Users", true);
		}

		protected void btnChangePassword_Click(object sender, EventArgs e)
        {
			// Mismatched or empty passwords return without any message; for example, "abc" and
			// "abd" leave lblPswResult hidden and store nothing.
			if (tbPass.Text != tbPassConfirm.Text | tbPass.Text == "")
				return;

			BusinessLayer.User.UpdatePassword(_editedUserID, tbPass.Text);

			lblPswResult.Visible = true;
		}

		protected void btnSave_Click(object sender, EventArgs e)
        {
            // This is null when no company is chosen, and it is passed on as null.
            int? companyId = this.tbCompany.CompanyID;
            //check whether to update language in session:
            bool reloadSettings = _editedUserID == CurrentUserID && llLang.Locale != BusinessLayer.User.GetCurrentUserLanguage();

			// If the email is already taken, the handler returns before the admin flag or settings
			// are touched, and the page keeps the posted values.
			try {
				BusinessLayer.User.UpdateUser(_editedUserID, tbUsername.Text, tbEmail.Text,
					tbFirstName.Text, tbLastName.Text, tbNotes.Text, txPhone.Text, txLocation.Text, llLang.Locale, cbSendEmail.Checked,
                    companyId, cbDisabled.Checked);
			}
			catch (BusinessLayer.User.EmailAlreadyTakenException) {
				lblEmailTaken.Visible = true;
				return;
			}

			// The admin flag is stored separately, and only after UpdateUser succeeds.
			BusinessLayer.User.SetIsAdministrator(_editedUserID, cbIsAdmin.Checked);

			if (reloadSettings)
				BusinessLayer.User.ReloadUserSettings();

			Response.Redirect("~/Admin/Users", true);
		}

		/// <summary>
		/// When the btnADSync button is clicked
		/// </summary>
		protected void btnADSync_Click(object sender, EventArgs e)
        {
			string email;
			string firstName;
			string lastName;
			string notes;
            string phone;
            string location;

			// The lookup uses the username as currently posted in the text box.
			NorviNix.ADUtils.GetUserPropertiesFromAD(tbUsername.Text, out email, out firstName, out lastName, out phone, out location, out notes);

			// tbUsername.Text is passed as the username, so an edited but unsaved username is
			// stored along with the AD values.
			BusinessLayer.User.UpdateUser(this._editedUserID, tbUsername.Text, email, firstName, lastName, null, 
                phone, location, "", null, null, null);

			// Reloads the form from the stored user, so the page shows the result of the sync
			// rather than the posted values.
			GetInfo();
			lblADResult.Visible = true;
			lblADResult.Text = "OK";
		}

		protected void rptAllowed_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
			// e.CommandArgument holds the category ID of the clicked row; any other command name
			// changes nothing but still rebinds.
			if (e.CommandName == "deny") {

				cmd.CommandText = @"DELETE FROM hdCategoryPermissions WHERE CategoryID=@CategoryID AND UserID=@UserID";
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@CategoryID", e.CommandArgument);
				cmd.Parameters.AddWithValue("@UserID", this._editedUserID);

				cn.Open();
				cmd.ExecuteNonQuery();
				cn.Close();				
			}
			// Rebinding both lists moves the category from the allowed list to the denied list.
			BindAllowedCategories();
			BindDeniedCategories();
		}

		protected void rptDenied_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
			if (e.CommandName == "grant")
            {
				// The existence check keeps a repeated grant of the same category, such as from a
				// double click, from inserting a second row.
				cmd.CommandText = @"if not exists (SELECT UserID FROM hdCategoryPermissions WHERE UserID=@UserID and CategoryID=@CategoryID) INSERT INTO hdCategoryPermissions (UserID, CategoryID) VALUES (@UserID, @CategoryID)";
				cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", this._editedUserID);
				cmd.Parameters.AddWithValue("@CategoryID", e.CommandArgument);
				cn.Open();
				cmd.ExecuteNonQuery();
				cn.Close();
				cmd.Parameters.Clear();
			}
			BindAllowedCategories();
			BindDeniedCategories();
		}

		protected void btnAddAll_Click(object sender, EventArgs e)
        {
			// Grants every category of the current instance that the user does not yet have; NOT
			// IN skips rows that already exist.
			cmd.CommandText = @"INSERT INTO hdCategoryPermissions (UserID, CategoryID) SELECT @UserID as UserID, CategoryID FROM hdCategories WHERE InstanceID=@InstanceID AND CategoryID NOT IN (SELECT CategoryID FROM hdCategoryPermissions WHERE UserID=@UserID)";
			cmd.Parameters.Clear();
			cmd.Parameters.AddWithValue("@UserID", this._editedUserID);
			cmd.Parameters.AddWithValue("@InstanceID", BusinessLayer.Instance.CurrentInstanceID);
			cn.Open();
			cmd.ExecuteNonQuery();
			cn.Close();

			BindAllowedCategories();
			BindDeniedCategories();
		}

		protected void btnRemoveAll_Click(object sender, EventArgs e)
        {
			// No instance filter is applied, so this removes every permission row of the user.
			cmd.CommandText = @"DELETE FROM hdCategoryPermissions WHERE UserID=@UserID";
			cmd.Parameters.Clear();
			cmd.Parameters.AddWithValue("@UserID", this._editedUserID);
			cn.Open();
			cmd.ExecuteNonQuery();
			cn.Close();

			BindAllowedCategories();
			BindDeniedCategories();
		}
	}
}
