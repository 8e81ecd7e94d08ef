namespace HelpDesk
{
    public partial class AdminCreateUser
    {
        protected global::System.Web.UI.WebControls.Label lblUsers;
        protected global::System.Web.UI.WebControls.Label lblCreate;
        protected global::System.Web.UI.WebControls.Label lblCreateUser;
        protected global::System.Web.UI.WebControls.Label lblUsername;
        protected global::System.Web.UI.WebControls.TextBox tbUsername;
        protected global::System.Web.UI.WebControls.Label lblCheck;
        protected global::System.Web.UI.WebControls.Label lblEmail;
        protected global::System.Web.UI.WebControls.TextBox tbEmail;
        protected global::System.Web.UI.WebControls.Label lblFirstname;
        protected global::System.Web.UI.WebControls.TextBox tbFirstName;
        protected global::System.Web.UI.WebControls.Label lblLastName;
        protected global::System.Web.UI.WebControls.TextBox tbLastName;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trPsw;
        protected global::System.Web.UI.WebControls.Label lblPsw;
        protected global::System.Web.UI.WebControls.TextBox tbPassword;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trLang;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::HelpDesk.LanguageList llLang;
        protected global::System.Web.UI.HtmlControls.HtmlTableRow trAdmin;
        protected global::System.Web.UI.WebControls.CheckBox cbAdmin;
        protected global::System.Web.UI.WebControls.Button btnCreate;
    }
}
