/*
 * Lets an administrator view and edit the help desk's stored settings: appearance, permissions,
 * language, category defaults, outgoing SMTP mail, the incoming mail checker, and, for a numbered
 * instance, its name and custom domain. On first load, BindCategories fills the two category lists
 * and then FillControls copies every value from BusinessLayer.Settings into the form, in that
 * order so the saved category IDs can be selected. btnSave_Click writes the form back, calls
 * UpdateSettings, restarts the mail checker, and may redirect. Separate buttons send a test email,
 * restore the design colors or restore the email template. Page_PreRender puts the stored SMTP
 * password back into its box on every response.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

namespace HelpDesk
{
    public class AdminSettings : HDAdminPage
    {
        /// <summary>
        /// These protected fields are the server controls of the page markup, which ASP.NET binds
        /// by matching ID; renaming one here or in the markup breaks the binding.
        /// </summary>
        protected Label lblSettings;
        protected HtmlGenericControl divErrors;
        protected Button btnSaveTop;
        protected HtmlGenericControl divTestEmail;
        protected Label lblDesign;
        protected TextBox tbHeaderBGColor;
        protected RegularExpressionValidator rgxvHeaderColor;
        protected TextBox tbMenuBarBGColor;
        protected RegularExpressionValidator RegularExpressionValidator1;
        protected TextBox tbMenuBarTabColor;
        protected RegularExpressionValidator RegularExpressionValidator2;
        protected TextBox tbMenuBarTextColor;
        protected RegularExpressionValidator RegularExpressionValidator3;
        protected FileUpload fileLogo;
        protected Button btnResetDesign;
        protected TextBox tbInstanceDescr;
        protected HtmlTableRow trInstanceName;
        protected TextBox tbInstanceName;
        protected HtmlTableRow trInstanceDomain;
        protected TextBox tbInstanceDomain;
        protected Label lblVarious;
        protected CheckBox cbAllowGuestSubmission;
        protected CheckBox cbDisableCaptcha;
        protected CheckBox cbAllowAnonymousKBAccess;
        protected CheckBox chkAllowUserRegistration;
        protected CheckBox cbRestrictIssueDeletion;
        protected CheckBox cbRestrictIssueClosing;
        protected CheckBox cbSeeEveryonesIssues;
        protected CheckBox cbDisableKB;
        protected CheckBox cbDisableAssets;
        protected Label lblLang;
        protected LanguageList llLang;
        protected Label lblMaxAttachSize;
        protected TextBox tbMaxAttachSize;
        protected CustomValidator cstvalAttachSize;
        protected Label lblDefaultCategory;
        protected DropDownList ddlNewIssueCat;
        protected Label lblAutoLoginSharedSecret;
        protected TextBox tbAutoLoginSharedSecret;
        protected Label lblAutoLoginSharedSecretHelp;
        protected Label lblServerTimeOffsetTitle;
        protected TextBox tbServerTimeOffset;
        protected Label lblServerTimeOffsetHelp;
        protected Label lblHoursToEscalate;
        protected TextBox tbHoursToEscalateAfter;
        protected Label lblHoursToEscalateHelp;
        protected CheckBox cbDontSendEscalationToSubmitter;
        protected Label lblDaysToCloseAfter;
        protected TextBox tbDaysToCloseAfter;
        protected Label Label1;
        protected CheckBox cbEmail;
        protected CheckBox cbDisableWelcomeMessage;
        protected CheckBox cbDisableCloseNotification;
        protected CheckBox cbSendTechniciansEmailOnNewIssue;
        protected Label lblReplyTo;
        protected TextBox tbReplyTo;
        protected Label lblReplyToNote;
        protected Label lblFromName;
        protected TextBox tbFromName;
        protected CheckBox cbUseFromNameForUserOrigMsgs;
        protected HtmlGenericControl divDefaultSMTP;
        protected CheckBox cbUseDefaultSMTP;
        protected Label lblFrom;
        protected TextBox tbFrom;
        protected Label lblSMTPServer;
        protected TextBox tbSMTPServer;
        protected Label lblSMTPPort;
        protected TextBox tbSMTPPort;
        protected CheckBox cbSmtpAuth;
        protected Label lblSMTPUser;
        protected TextBox tbSMTPUser;
        protected Label lblSMTPPassword;
        protected TextBox tbSMTPPsw;
        protected CheckBox cbSMTPUseSSL;
        protected Button btnTestSMTP;
        /// <summary>
        /// Read by btnTestSMTP_Click as the recipient address for the test email.
        /// </summary>
        protected HiddenField hiddenTestEmail;
        protected Label lblEmailTemplate;
        protected CheckBox cbSendHtmlEmails;
        protected TextBox tbEmailSubjectTemplate;
        protected TextBox tbEmailTemplate;
        protected Button btnResetTemplate;
        protected Label lblIncomingHandler;
        protected Label lblIcomingPrompt;
        protected CheckBox cbMailCheckerEnabled;
        protected CheckBox cbMailCheckerAllowUnregisteredUsers;
        protected Label lblMailCheckerHelp;
        protected Label lblInterval;
        protected TextBox tbMailCheckerInterval;
        protected Label lblDefCat;
        protected DropDownList ddlCat;
        protected Label lblCRMRootUrl;
        protected TextBox tbCRMRootUrl;
        protected Label lblCRMSharedKey;
        protected TextBox tbCRMSharedKey;
        protected Label lblCRMBaseUrl;
        protected TextBox tbCRMBaseUrl;
        protected Button btnSave;

        /// <summary>
        /// Runs on every request, including postbacks, so the labels and disabled states below are
        /// reapplied each time rather than kept in view state.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Each call appends the marker to the label's current text on every request; the
            // labels that get it match the controls made read-only or disabled below.
            lblDesign.Text += " (disabled in demo)";
            lblHoursToEscalate.Text += " (disabled in demo)";
            lblDaysToCloseAfter.Text += " (disabled in demo)";
            lblEmailTemplate.Text += " (disabled in demo)";
            lblCRMBaseUrl.Text += " (disabled in demo)";
            lblCRMRootUrl.Text += " (disabled in demo)";
            lblCRMSharedKey.Text += " (disabled in demo)";

            tbEmailSubjectTemplate.ReadOnly = true;
            tbEmailTemplate.ReadOnly = true;
            cbSendHtmlEmails.Enabled = false;
            cbDisableKB.Enabled = false;
            tbAutoLoginSharedSecret.Enabled = false;
            tbCRMBaseUrl.Enabled = tbCRMSharedKey.Enabled = tbCRMRootUrl.Enabled = false;

            // The default-SMTP option and the instance name and domain rows are shown only when
            // CurrentInstanceID is nonzero; instance 0 never sees them, which matches the guards
            // in FillControls and btnSave_Click.
            divDefaultSMTP.Visible = trInstanceName.Visible = trInstanceDomain.Visible = (BusinessLayer.Instance.CurrentInstanceID != 0);


            // Filling only on the first request keeps the user's posted values on postback;
            // otherwise each click would overwrite the form with stored settings before the
            // handler reads it.
            if(!IsPostBack)
            {
                // The lists must be filled before FillControls, because setting SelectedValue to
                // an ID that is not yet in a list throws.
                BindCategories();
                FillControls();
            }
        }

        /// <summary>
        /// Copies the stored settings into the form. It is called on the first request and again
        /// after btnResetDesign_Click, where it also replaces any unsaved edits in other fields.
        /// </summary>
        private void FillControls()
        {
            cbAllowAnonymousKBAccess.Checked = BusinessLayer.Settings.AllowAnonymousKBAccess;
            cbAllowGuestSubmission.Checked = BusinessLayer.Settings.AllowGuestSubmission;
            cbEmail.Checked = BusinessLayer.Settings.EmailNotificationsEnabled;
            chkAllowUserRegistration.Checked = BusinessLayer.Settings.AllowUserRegistration;
            cbSmtpAuth.Checked = BusinessLayer.Settings.SMTPAuth;
            tbFrom.Text = BusinessLayer.Settings.FromAddress;
            tbSMTPServer.Text = BusinessLayer.Settings.SMTPServer;
            tbSMTPUser.Text = BusinessLayer.Settings.SMTPUser;
            tbSMTPPsw.Text = BusinessLayer.Settings.SMTPPassword;
            tbSMTPPort.Text = BusinessLayer.Settings.SMTPPort.ToString();
            cbSMTPUseSSL.Checked = BusinessLayer.Settings.SMTPUseSSL;
            cbRestrictIssueDeletion.Checked = BusinessLayer.Settings.RestrictIssueDeletion;
            cbRestrictIssueClosing.Checked = BusinessLayer.Settings.RestrictIssueClosing;
            tbMaxAttachSize.Text = BusinessLayer.Settings.MaxAttachSize.ToString();
            cbMailCheckerEnabled.Checked = BusinessLayer.Settings.MailCheckerEnabled;
            // The stored interval is 60 times the shown number, and values under 60 show as 1. For
            // example, 300 shows as 5 and 30 shows as 1.
            int interval = ((BusinessLayer.Settings.MailCheckerInterval < 60) ? 1 : BusinessLayer.Settings.MailCheckerInterval / 60);
            tbMailCheckerInterval.Text = interval.ToString();
            cbMailCheckerAllowUnregisteredUsers.Checked = BusinessLayer.Settings.MailCheckerAllowUnregisteredUsers;
            cbSeeEveryonesIssues.Checked = BusinessLayer.Settings.SeeEveryonesIssues;
            cbUseDefaultSMTP.Checked = BusinessLayer.Settings.UseDefaultSmtp;
            cbDisableWelcomeMessage.Checked = BusinessLayer.Settings.DisableWelcomeMessage;
            tbReplyTo.Text = BusinessLayer.Settings.ReplyToAddress;
            // Setting SelectedValue to an ID missing from a list throws, and the empty catch
            // swallows that. If ddlCat throws, ddlNewIssueCat is not set either and both keep
            // their first item.
            try
            {
            ddlCat.SelectedValue = BusinessLayer.Settings.MailCheckerNewIssuesCategoryID.ToString();
            ddlNewIssueCat.SelectedValue = BusinessLayer.Settings.NewIssuesDefaultCategoryID.ToString();
            }
            catch {}
            llLang.Locale = BusinessLayer.Settings.Language;
            tbEmailTemplate.Text = BusinessLayer.Settings.EmailTemplate;
            tbEmailSubjectTemplate.Text = BusinessLayer.Settings.EmailSubjectTemplate;
            tbHeaderBGColor.Text = BusinessLayer.Settings.HeaderBGColor;
            tbMenuBarBGColor.Text = BusinessLayer.Settings.MenuBarBGColor;
            tbMenuBarTabColor.Text = BusinessLayer.Settings.MenuBarTabColor;
            cbSendTechniciansEmailOnNewIssue.Checked = BusinessLayer.Settings.SendTechniciansEmailOnNewIssue;
            tbServerTimeOffset.Text = BusinessLayer.Settings.ServerTimeOffset.ToString();
            tbHoursToEscalateAfter.Text = BusinessLayer.Settings.HoursToEscalateAfter.ToString();
            cbSendHtmlEmails.Checked = BusinessLayer.Settings.SendHtmlEmails;
            tbFromName.Text = BusinessLayer.Settings.FromName;
            cbDisableKB.Checked = BusinessLayer.Settings.DisableKB;
            tbAutoLoginSharedSecret.Text = BusinessLayer.Settings.AutoLoginSharedSecret;
            tbMenuBarTextColor.Text = BusinessLayer.Settings.MenuBarTextColor;
            cbDisableCloseNotification.Checked = BusinessLayer.Settings.DisableCloseNotification;
            tbInstanceDescr.Text = BusinessLayer.Settings.Title;
            cbDisableCaptcha.Checked = BusinessLayer.Settings.DisableCaptcha;
            cbDisableAssets.Checked = BusinessLayer.Settings.DisableAssets;
            tbDaysToCloseAfter.Text = BusinessLayer.Settings.DaysToCloseAfter.ToString();
            tbCRMBaseUrl.Text = BusinessLayer.Settings.CRMBaseUrl;
            tbCRMRootUrl.Text = BusinessLayer.Settings.CRMRootUrl;
            tbCRMSharedKey.Text = BusinessLayer.Settings.CRMSharedKey;
            cbDontSendEscalationToSubmitter.Checked = BusinessLayer.Settings.DontSendEscalationToSubmitter;
            cbUseFromNameForUserOrigMsgs.Checked = BusinessLayer.Settings.UseFromNameForUserOriginatedMsgs;

            // Name and domain belong to a numbered instance; for instance 0 the text boxes stay
            // empty and hidden.
            if (BusinessLayer.Instance.CurrentInstanceID != 0)
            {
                tbInstanceName.Text = BusinessLayer.Instance.CurrentInstanceName;
                tbInstanceDomain.Text = BusinessLayer.Instance.GetInstanceCustomDomain(BusinessLayer.Instance.CurrentInstanceID);
            }
        }

        /// <summary>
        /// Saves the form into BusinessLayer.Settings. Every int.Parse here throws on non-numeric
        /// text, so the validators and the IsValid check are the only guard on those fields.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {
            // The IsValid check also covers cstvalAttachSize, whose server check runs before click
            // handlers, so an oversized attachment limit stops the whole save.
            if (!Page.IsValid)
                return;
            
            BusinessLayer.Settings.EmailNotificationsEnabled = cbEmail.Checked;
            BusinessLayer.Settings.AllowUserRegistration = chkAllowUserRegistration.Checked;
            BusinessLayer.Settings.RestrictIssueDeletion = cbRestrictIssueDeletion.Checked;
            BusinessLayer.Settings.RestrictIssueClosing = cbRestrictIssueClosing.Checked;
            BusinessLayer.Settings.MaxAttachSize = int.Parse(tbMaxAttachSize.Text);
            BusinessLayer.Settings.DisableWelcomeMessage = cbDisableWelcomeMessage.Checked;
            BusinessLayer.Settings.MailCheckerEnabled = cbMailCheckerEnabled.Checked;
            // Reverses the display conversion in FillControls. Entering 5 stores 300, and Math.Abs
            // makes an entry of -2 store 120.
            BusinessLayer.Settings.MailCheckerInterval = Math.Abs(int.Parse(tbMailCheckerInterval.Text) * 60);
            BusinessLayer.Settings.MailCheckerNewIssuesCategoryID = int.Parse(ddlCat.SelectedValue);
            BusinessLayer.Settings.MailCheckerAllowUnregisteredUsers = cbMailCheckerAllowUnregisteredUsers.Checked;
            BusinessLayer.Settings.NewIssuesDefaultCategoryID = int.Parse(ddlNewIssueCat.SelectedValue);
            BusinessLayer.Settings.AllowGuestSubmission = cbAllowGuestSubmission.Checked;
            BusinessLayer.Settings.AllowAnonymousKBAccess = cbAllowAnonymousKBAccess.Checked;
            BusinessLayer.Settings.SeeEveryonesIssues = cbSeeEveryonesIssues.Checked;
            BusinessLayer.Settings.Title = tbInstanceDescr.Text;

            bool redirectToSelfInNewDomain = false;
            if (BusinessLayer.Instance.CurrentInstanceID != 0)
            {
                if (BusinessLayer.Instance.CheckInstanceNameAvailability(tbInstanceName.Text))
                {
                    redirectToSelfInNewDomain = (BusinessLayer.Instance.CurrentInstanceName != tbInstanceName.Text);
                    BusinessLayer.Instance.CurrentInstanceName = tbInstanceName.Text;
                }
                else
                {
                    divTestEmail.InnerHtml = "That instance name is already taken";
                    divTestEmail.Style["color"] = "Red";
                }

                BusinessLayer.Instance.SetInstanceCustomDomain(BusinessLayer.Instance.CurrentInstanceID, tbInstanceDomain.Text);
            }

            // SMTP settings
            BusinessLayer.Settings.UseDefaultSmtp = cbUseDefaultSMTP.Checked && (BusinessLayer.Instance.CurrentInstanceID != 0);
            // When default SMTP is chosen, the custom fields are not copied, and the previously
            // stored server, user and password stay as they were.
            if (!cbUseDefaultSMTP.Checked)
            {
                BusinessLayer.Settings.FromAddress = tbFrom.Text;
                BusinessLayer.Settings.SMTPServer = tbSMTPServer.Text.Trim();
                BusinessLayer.Settings.SMTPAuth = cbSmtpAuth.Checked;
                BusinessLayer.Settings.SMTPUser = tbSMTPUser.Text.Trim();
                BusinessLayer.Settings.SMTPPassword = tbSMTPPsw.Text.Trim();
                BusinessLayer.Settings.SMTPPort = int.Parse(tbSMTPPort.Text);
                BusinessLayer.Settings.SMTPUseSSL = cbSMTPUseSSL.Checked;
            }

            // The old language is compared before it is overwritten, so the reload and redirect
            // below happen only on a real change.
            bool languageChanged = (BusinessLayer.Settings.Language != llLang.Locale);
            BusinessLayer.Settings.Language = llLang.Locale;
            BusinessLayer.Settings.SendTechniciansEmailOnNewIssue = cbSendTechniciansEmailOnNewIssue.Checked;
            BusinessLayer.Settings.ServerTimeOffset = int.Parse(tbServerTimeOffset.Text);
            BusinessLayer.Settings.ReplyToAddress = tbReplyTo.Text;
            BusinessLayer.Settings.FromName = tbFromName.Text;
            BusinessLayer.Settings.DisableCloseNotification = cbDisableCloseNotification.Checked;
            BusinessLayer.Settings.DisableCaptcha = cbDisableCaptcha.Checked;
            BusinessLayer.Settings.DisableAssets = cbDisableAssets.Checked;
            BusinessLayer.Settings.DontSendEscalationToSubmitter = cbDontSendEscalationToSubmitter.Checked;
            BusinessLayer.Settings.UseFromNameForUserOriginatedMsgs = cbUseFromNameForUserOrigMsgs.Checked;
            
            // All of the assignments above only set properties; this call is the one step in this
            // handler that persists them.
            BusinessLayer.Settings.UpdateSettings();

            // The mail checker is restarted after UpdateSettings, so it starts after the new
            // enabled flag, interval and category have been assigned.
            Global global = this.Context.ApplicationInstance as Global;
            global.StopMailChecker();
            global.StartMailChecker();

            if (languageChanged)
            {
                // Reload language for all logged in users as needed
                BusinessLayer.User.ReloadUserSettings();
            }

            // Response.Redirect with endResponse true ends the request, so when both the instance
            // name and the language change, only this redirect runs. The new instance URL is then
            // loaded fresh and shows the new language.
            if (redirectToSelfInNewDomain)
            {
                Response.Redirect(BusinessLayer.Instance.GetInstanceUrlByName(BusinessLayer.Instance.CurrentInstanceName) +"/AdminSettings.aspx", true);
            }

            // Reloading the same page makes it render in the newly chosen language.
            if(languageChanged)
            {
                Response.Redirect("AdminSettings.aspx", true);
            }
        }

        /// <summary>
        /// Fills both category lists from one query for the current instance, sorted by section
        /// name and then category name.
        /// </summary>
        private void BindCategories()
        {
            // Only the new-issue default list gets a blank entry with value "0". That lets
            // NewIssuesDefaultCategoryID be saved as 0, while ddlCat always holds a real category.
            ddlNewIssueCat.Items.Add(new ListItem("", "0"));

            cmd.CommandText = @"SELECT hdCategories.Name, hdCategories.CategoryID, hdSections.Name as Section FROM hdCategories
                LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
                WHERE hdCategories.InstanceID=" + BusinessLayer.Instance.CurrentInstanceID + @"
                ORDER BY hdSections.Name, hdCategories.Name";

            cn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            while(dr.Read())
            {
                // With the LEFT JOIN, a category without a section has a null Section, which
                // converts to an empty string. Such a category is listed by name alone; otherwise
                // the text is "Section / Name", for example "Hardware / Printers", and the value
                // is the CategoryID.
                if (dr["Section"].ToString() != "")
                {
                    ddlCat.Items.Add(new ListItem(dr["Section"].ToString() + " / " + dr["Name"].ToString(), dr["CategoryID"].ToString()));
                    ddlNewIssueCat.Items.Add(new ListItem(dr["Section"].ToString() + " / " + dr["Name"].ToString(),
                        dr["CategoryID"].ToString()));
                }
                else
                {
                    ddlCat.Items.Add(new ListItem(dr["Name"].ToString(), dr["CategoryID"].ToString()));
                    ddlNewIssueCat.Items.Add(new ListItem(dr["Name"].ToString(), dr["CategoryID"].ToString()));
                }
            }
            // The reader is closed before cn is closed.
            dr.Close();
            cn.Close();
        }

        /// <summary>
        /// Sends one test message using the SMTP values currently in the form, so they can be tried
        /// before saving.
        /// </summary>
        protected void btnTestSMTP_Click(object sender, EventArgs e)
        {
            string email = hiddenTestEmail.Value;

            // These values are assigned to BusinessLayer.Settings but UpdateSettings is not called
            // here, so only btnSave_Click runs the persisting step. Unlike the save path,
            // UseDefaultSmtp is taken from the box without the instance check.
            BusinessLayer.Settings.ReplyToAddress = tbReplyTo.Text;
            BusinessLayer.Settings.FromName = tbFromName.Text;
            BusinessLayer.Settings.UseDefaultSmtp = cbUseDefaultSMTP.Checked;
            if (!cbUseDefaultSMTP.Checked)
            {
                BusinessLayer.Settings.FromAddress = tbFrom.Text;
                BusinessLayer.Settings.SMTPServer = tbSMTPServer.Text.Trim();
                BusinessLayer.Settings.SMTPAuth = cbSmtpAuth.Checked;
                BusinessLayer.Settings.SMTPUser = tbSMTPUser.Text.Trim();
                BusinessLayer.Settings.SMTPPassword = tbSMTPPsw.Text.Trim();
                BusinessLayer.Settings.SMTPPort = int.Parse(tbSMTPPort.Text);
                BusinessLayer.Settings.SMTPUseSSL = cbSMTPUseSSL.Checked;
            }

            divTestEmail.Visible = true;
            // The address is HTML-encoded before it goes into InnerHtml, so markup typed into the
            // hidden field renders as text.
            divTestEmail.InnerHtml = "Sending test email to '" + Server.HtmlEncode(email) + "'...<br>";

            try
            {
                // The subject and body are both "test", and the sender name is the FromName just
                // assigned from the form.
                BusinessLayer.SendMail.Send(new string[] {email}, "test", "test", BusinessLayer.Settings.FromName, BusinessLayer.Instance.CurrentInstanceID, true, null);
                divTestEmail.InnerHtml += "Email sent successfully!";
                divTestEmail.Style["color"] = "Green";
            }
            catch(Exception ex)
            {
                divTestEmail.InnerHtml += "<b>ERROR sending email</b>:<br><br>";
                divTestEmail.InnerHtml += Server.HtmlEncode(ex.ToString());
                divTestEmail.Style["color"] = "Red";
            }
        }

        /// <summary>
        /// Clears the logo, restores the four fixed color values, saves at once and refills the
        /// form so the color boxes show the restored values.
        /// </summary>
        protected void btnResetDesign_Click(object sender, EventArgs e)
        {
            BusinessLayer.Settings.LogoImage = null;
            BusinessLayer.Settings.HeaderBGColor = "000000";
            BusinessLayer.Settings.MenuBarBGColor = "FF7700";
            BusinessLayer.Settings.MenuBarTabColor = "D5783A";
            BusinessLayer.Settings.MenuBarTextColor = "FFFFFF";
            BusinessLayer.Settings.UpdateSettings();
            FillControls();
        }

        /// <summary>
        /// Rejects a limit above 5000 only for a nonzero instance, so instance 0 accepts any
        /// number. For example, 6000 fails on instance 3 but passes on instance 0. Non-numeric text
        /// makes int.Parse throw.
        /// </summary>
        protected void cstvalAttachSize_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if ((BusinessLayer.Instance.CurrentInstanceID > 0) && (int.Parse(tbMaxAttachSize.Text) > 5000))
            {
                args.IsValid = false;
            }
            else
            {
                args.IsValid = true;
            }
        }

        /// <summary>
        /// Restores the built-in body template. Placeholders such as #Subject# and #URL# are left
        /// as literal text in the string.
        /// </summary>
        protected void btnResetTemplate_Click(object sender, EventArgs e)
        {
            string defaultEmailTemplate = "#What_Happened#\r\n            \r\nWHO DID THIS: #Originator#\r\n\r\n---\r\n\r\n#URL#\r\nTICKET SUBJECT: #Subject#\r\nTICKET BODY: #Body#\r\n\r\nTICKET CATEGORY: #Category#\r\nTICKET PRIORITY: #Priority#\r\nTICKET STATUS: #Status#\r\nFROM: #From# #Company#\r\n#Custom_Fields#\r\n\r\n#Most_recent_message#\r\n---\r\nNOTE: When replying to this email please leave the subject-line intact.";
            this.tbEmailTemplate.Text = defaultEmailTemplate;
            // The subject box is reset to "#Subject#", but only EmailTemplate is assigned before
            // UpdateSettings, so the stored subject template is not changed by this handler.
            this.tbEmailSubjectTemplate.Text = "#Subject#";
            BusinessLayer.Settings.EmailTemplate = defaultEmailTemplate;
            BusinessLayer.Settings.UpdateSettings();
        }

        /// <summary>
        /// PreRender runs after the click handlers, so the value written here is the stored
        /// password as it stands after any save or test on this request.
        /// </summary>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Redisplay the SMTP password if needed
            this.tbSMTPPsw.Attributes["value"] = BusinessLayer.Settings.SMTPPassword;
        }
    }
}
