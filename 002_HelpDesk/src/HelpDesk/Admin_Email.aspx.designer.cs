namespace HelpDesk
{
    public partial class AdminEmail
    {
        protected global::System.Web.UI.WebControls.Label lblTitle;
        protected global::System.Web.UI.WebControls.Button btnSaveTop;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divTestEmail;
        protected global::System.Web.UI.WebControls.Label lblIncomingHandler;
        protected global::System.Web.UI.WebControls.Label lblIcomingPrompt;
        protected global::System.Web.UI.WebControls.CheckBox cbMailCheckerEnabled;
        protected global::System.Web.UI.WebControls.CheckBox cbMailCheckerAllowUnregisteredUsers;
        protected global::System.Web.UI.WebControls.Label lblMailCheckerHelp;
        protected global::System.Web.UI.WebControls.Label lblInterval;
        protected global::System.Web.UI.WebControls.TextBox tbMailCheckerInterval;
        protected global::System.Web.UI.WebControls.Label lblDefCat;
        protected global::System.Web.UI.WebControls.DropDownList ddlCat;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.CheckBox cbEmail;
        protected global::System.Web.UI.WebControls.CheckBox cbDisableCloseNotification;
        protected global::System.Web.UI.WebControls.CheckBox cbSendAdminEmailOnNewIssue;
        protected global::System.Web.UI.WebControls.CheckBox cbSendTechniciansEmailOnNewIssue;
        protected global::System.Web.UI.WebControls.CheckBox cbNotifyAllTechsOnReply;
        protected global::System.Web.UI.WebControls.CheckBox cbDontAddCC;
        protected global::System.Web.UI.WebControls.CheckBox cbSendTechSMSOnNewIssue;
        protected global::System.Web.UI.WebControls.Label lblReplyTo;
        protected global::System.Web.UI.WebControls.TextBox tbReplyTo;
        protected global::System.Web.UI.WebControls.Label lblReplyToNote;
        protected global::System.Web.UI.WebControls.Label lblFromName;
        protected global::System.Web.UI.WebControls.TextBox tbFromName;
        protected global::System.Web.UI.WebControls.CheckBox cbUseFromNameForUserOrigMsgs;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divDefaultSMTP;
        protected global::System.Web.UI.WebControls.CheckBox cbUseDefaultSMTP;
        protected global::System.Web.UI.WebControls.Label lblFrom;
        protected global::System.Web.UI.WebControls.TextBox tbFrom;
        protected global::System.Web.UI.WebControls.Label lblSMTPServer;
        protected global::System.Web.UI.WebControls.TextBox tbSMTPServer;
        protected global::System.Web.UI.WebControls.Label lblSMTPPort;
        protected global::System.Web.UI.WebControls.TextBox tbSMTPPort;
        protected global::System.Web.UI.WebControls.CheckBox cbSmtpAuth;
        protected global::System.Web.UI.WebControls.Label lblSMTPUser;
        protected global::System.Web.UI.WebControls.TextBox tbSMTPUser;
        protected global::System.Web.UI.WebControls.Label lblSMTPPassword;
        protected global::System.Web.UI.WebControls.TextBox tbSMTPPsw;
        protected global::System.Web.UI.WebControls.CheckBox cbSMTPUseSSL;
        protected global::System.Web.UI.WebControls.Button btnTestSMTP;
        protected global::System.Web.UI.WebControls.HiddenField hiddenTestEmail;
        protected global::System.Web.UI.WebControls.Label lblEmailTemplate;
        protected global::System.Web.UI.WebControls.TextBox tbNewIssueEmailSubject;
        protected global::System.Web.UI.WebControls.Label Label6;
        protected global::System.Web.UI.WebControls.TextBox tbNewIssueEmailTemplate;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.TextBox tbEmailSubjectTemplate;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::System.Web.UI.WebControls.TextBox tbEmailTemplate;
        protected global::System.Web.UI.WebControls.TextBox tbWelcomeSubj;
        protected global::System.Web.UI.WebControls.TextBox tbWelcomeBody;
        protected global::System.Web.UI.WebControls.TextBox tbNewIssueConfirmSubj;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.TextBox tbNewIssueConfirmBody;
        protected global::System.Web.UI.WebControls.Button btnResetTemplate;
        protected global::System.Web.UI.WebControls.Button btnSaveBottom;
    }
}
