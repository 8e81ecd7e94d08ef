/*
 * Admin page that loads the instance's email settings into a form, writes them back on save, and
 * can send a test message using the values currently entered. Page_Load locks the template fields
 * and hides options the instance can't use on every request. Only on the first request does it
 * fill the category list, before FillControls, so the saved category can be selected.
 * btnSave_Click copies the controls into BusinessLayer.Settings, calls UpdateSettings and restarts
 * the mail checker, while btnTestSMTP_Click assigns the same SMTP properties without calling
 * UpdateSettings. Page_PreRender puts the stored SMTP password back into its box on every render.
 */
using System;
using System.Data.SqlClient;
using NorviNix;

namespace HelpDesk
{
    public partial class AdminEmail : HDAdminPage
    {
        /// <summary>
        /// This runs on postbacks too, so the read-only and visibility rules are reapplied each
        /// time. The default-SMTP block shows only when CurrentInstanceID is non-zero, and the SMS
        /// option only when SendSms.SmsEnabled is true.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            lblEmailTemplate.Text += " (disabled in demo)";
            tbEmailSubjectTemplate.ReadOnly = true;
            tbEmailTemplate.ReadOnly = true;
            cbMailCheckerAllowUnregisteredUsers.Enabled = false;
            divDefaultSMTP.Visible = (HelpDesk.BusinessLayer.Instance.CurrentInstanceID != 0);
            cbSendTechSMSOnNewIssue.Visible = BusinessLayer.SendSms.SmsEnabled;

            // Filling controls only on the first load keeps the values a user typed on postback.
            // BindCategories must run first so that FillControls has list items to select
            // MailCheckerNewIssuesCategoryID from.
            if (!Page.IsPostBack)
            {
                BindCategories();
                FillControls();
            }
        }

        /// <summary>
        /// Copies each stored setting into its control, and is also called after a template reset
        /// to show the defaults.
        /// </summary>
        void FillControls()
        {
            cbEmail.Checked = BusinessLayer.Settings.EmailNotificationsEnabled;
            cbSmtpAuth.Checked = BusinessLayer.Settings.SMTPAuth;
            tbFrom.Text = BusinessLayer.Settings.FromAddress;
            tbSMTPServer.Text = BusinessLayer.Settings.SMTPServer;
            tbSMTPUser.Text = BusinessLayer.Settings.SMTPUser;
            tbSMTPPsw.Text = BusinessLayer.Settings.SMTPPassword;
            tbSMTPPort.Text = BusinessLayer.Settings.SMTPPort.ToString();
            cbSMTPUseSSL.Checked = BusinessLayer.Settings.SMTPUseSSL;
            cbDontAddCC.Checked = BusinessLayer.Settings.DontAddCCToSubscribers;
            cbMailCheckerEnabled.Checked = BusinessLayer.Settings.MailCheckerEnabled;
            // The interval is stored in seconds and shown in whole minutes by integer division,
            // with anything under 60 seconds shown as 1: 30 gives 1, and 150 gives 2.
            var interval = BusinessLayer.Settings.MailCheckerInterval < 60 ? 1 : (BusinessLayer.Settings.MailCheckerInterval/60);
            tbMailCheckerInterval.Text = interval.ToString();
            cbMailCheckerAllowUnregisteredUsers.Checked = BusinessLayer.Settings.MailCheckerAllowUnregisteredUsers;
            cbUseDefaultSMTP.Checked = BusinessLayer.Settings.UseDefaultSmtp;
            cbSendTechSMSOnNewIssue.Checked = BusinessLayer.Settings.SendTechSMSOnNewIssue;
            tbReplyTo.Text = BusinessLayer.Settings.ReplyToAddress;
            // Assigning a SelectedValue that no list item has throws, so the saved id is tried and
            // the list keeps its current selection when the id is absent.
            try
            {
                ddlCat.SelectedValue = BusinessLayer.Settings.MailCheckerNewIssuesCategoryID.ToString();
            }
            catch
            {
                //category might have been deleted
            }
            tbEmailTemplate.Text = BusinessLayer.Settings.EmailTemplate;
            tbEmailSubjectTemplate.Text = BusinessLayer.Settings.EmailSubjectTemplate;
            cbSendTechniciansEmailOnNewIssue.Checked = BusinessLayer.Settings.SendTechniciansEmailOnNewIssue;
            cbSendAdminEmailOnNewIssue.Checked = BusinessLayer.Settings.SendAdminEmailOnNewIssue;
            tbFromName.Text = BusinessLayer.Settings.FromName;
            cbDisableCloseNotification.Checked = BusinessLayer.Settings.DisableCloseNotification;
            cbUseFromNameForUserOrigMsgs.Checked = BusinessLayer.Settings.UseFromNameForUserOriginatedMsgs;
            tbNewIssueEmailSubject.Text = BusinessLayer.Settings.NewIssueEmailSubject;
            tbNewIssueEmailTemplate.Text = BusinessLayer.Settings.NewIssueEmailTemplate;
            cbNotifyAllTechsOnReply.Checked = BusinessLayer.Settings.NotifyAllTechsOnReply;
            tbWelcomeBody.Text = BusinessLayer.Settings.WelcomeEmailBody;
            tbWelcomeSubj.Text = BusinessLayer.Settings.WelcomeEmailSubj;
            tbNewIssueConfirmBody.Text = BusinessLayer.Settings.NewIssueConfirmationBody;
            tbNewIssueConfirmSubj.Text = BusinessLayer.Settings.NewIssueConfirmationSubj;   
        }

        protected void btnSave_Click(object sender, System.EventArgs e)
        {
            // If any validator failed, no setting is changed.
            if (!Page.IsValid)
                return;

            BusinessLayer.Settings.EmailNotificationsEnabled = cbEmail.Checked;
            BusinessLayer.Settings.MailCheckerEnabled = cbMailCheckerEnabled.Checked;
            // Math.Abs turns a negative entry positive, so -5 is stored as 300. int.Parse throws
            // on text that is not a number.
            BusinessLayer.Settings.MailCheckerInterval = Math.Abs(int.Parse(tbMailCheckerInterval.Text)*60); //minutes into seconds
            BusinessLayer.Settings.MailCheckerNewIssuesCategoryID = int.Parse(ddlCat.SelectedValue);
            BusinessLayer.Settings.MailCheckerAllowUnregisteredUsers = cbMailCheckerAllowUnregisteredUsers.Checked;
            BusinessLayer.Settings.DontAddCCToSubscribers = cbDontAddCC.Checked;
            // Both flags are ANDed with the same conditions Page_Load uses to show these options,
            // so a hidden option is stored as false whatever state the checkbox posts.
            BusinessLayer.Settings.SendTechSMSOnNewIssue = cbSendTechSMSOnNewIssue.Checked && BusinessLayer.SendSms.SmsEnabled;
            BusinessLayer.Settings.UseDefaultSmtp = cbUseDefaultSMTP.Checked && HelpDesk.BusinessLayer.Instance.CurrentInstanceID != 0;


            // When the default SMTP is chosen, the stored From address and SMTP fields are left as
            // they are rather than overwritten by the form.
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

            BusinessLayer.Settings.SendTechniciansEmailOnNewIssue = cbSendTechniciansEmailOnNewIssue.Checked;
            BusinessLayer.Settings.SendAdminEmailOnNewIssue = cbSendAdminEmailOnNewIssue.Checked;
            BusinessLayer.Settings.ReplyToAddress = tbReplyTo.Text;
            BusinessLayer.Settings.FromName = tbFromName.Text;
            BusinessLayer.Settings.DisableCloseNotification = cbDisableCloseNotification.Checked;
            BusinessLayer.Settings.UseFromNameForUserOriginatedMsgs = cbUseFromNameForUserOrigMsgs.Checked;
            BusinessLayer.Settings.NotifyAllTechsOnReply = cbNotifyAllTechsOnReply.Checked;

            BusinessLayer.Settings.UpdateSettings();

            BusinessLayer.MailChecker.StartMailChecker(); //re-init mail checker when settings change
        }

        /// <summary>
        /// Fills ddlCat with this instance's categories, ordered by section name and then category
        /// name, using the page's cn and cmd.
        /// </summary>
        void BindCategories()
        {
            cmd.CommandText = @"SELECT hdCategories.Name, hdCategories.CategoryID, hdSections.Name as Section FROM hdCategories
				LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
				WHERE hdCategories.InstanceID=" + HelpDesk.BusinessLayer.Instance.CurrentInstanceID + @"
				ORDER BY hdSections.Name, hdCategories.Name";
            cn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            // A category with a section is listed as "Section / Name", for example "Hardware /
            // Printers". A category without one gets NULL from the LEFT JOIN, which ToString turns
            // into "", so it is listed by its name alone. The item value is always CategoryID.
            while (dr.Read())
                if (dr["Section"].ToString() != "")
                {
                    ddlCat.Items.Add(new System.Web.UI.WebControls.ListItem(dr["Section"] + " / " + dr["Name"],
                                                                      dr["CategoryID"].ToString()));
                }
                else
                {
                    ddlCat.Items.Add(new System.Web.UI.WebControls.ListItem(dr["Name"].ToString(),
                                                                      dr["CategoryID"].ToString()));   
                }
            dr.Close();
            cn.Close();
        }



        /// <summary>
        /// Sends one message with subject and body "test" to the address in hiddenTestEmail, using
        /// the SMTP values in the form, which are written into Settings first.
        /// </summary>
        protected void btnTestSMTP_Click(object sender, System.EventArgs e)
        {
            string sendTo = hiddenTestEmail.Value; //get it before settings modified

            BusinessLayer.Settings.ReplyToAddress = tbReplyTo.Text;
            BusinessLayer.Settings.FromName = tbFromName.Text;
            // Unlike btnSave_Click, this takes UseDefaultSmtp from the checkbox alone, without the
            // CurrentInstanceID check.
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
            // The recipient and any exception text are HTML-encoded because both go into
            // InnerHtml.
            divTestEmail.InnerHtml = "Sending test email to '" + System.Web.HttpUtility.HtmlEncode(sendTo) + "'...<br>";

            try
            {
                BusinessLayer.SendMail.Send(new string[] { sendTo }, "test", "test", BusinessLayer.Settings.FromName, HelpDesk.BusinessLayer.Instance.CurrentInstanceID, true, null, null);
                divTestEmail.InnerHtml += "Email sent successfully!";
                divTestEmail.Style["color"] = "Green";
            }
            catch (Exception ex)
            {
                // On failure, the full exception text, stack trace included, is shown in red
                // instead of being rethrown.
                divTestEmail.InnerHtml += "<b>ERROR sending email</b>:<br><br>";
                divTestEmail.InnerHtml += System.Web.HttpUtility.HtmlEncode(ex.ToString());
                divTestEmail.Style["color"] = "Red";
            }
        }

        protected void Page_PreRender(object sender, System.EventArgs e)
        {
            // Writing the value attribute on every render keeps the box filled across postbacks,
            // even where a TextBox does not render its own Text, as with password-mode boxes.
            tbSMTPPsw.Attributes["value"] = BusinessLayer.Settings.SMTPPassword;       
        }

        /// <summary>
        /// Resets the templates through Settings and then refills every control from Settings, so
        /// unsaved edits in the other fields are replaced by stored values as well.
        /// </summary>
        protected void btnResetTemplate_Click(object sender, EventArgs e)
        {
            BusinessLayer.Settings.ResetEmailTemplatesToDefault();
            FillControls();
        }

    }
}
