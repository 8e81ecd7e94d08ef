namespace HelpDesk
{
    public partial class AdminEditCategory
    {
        protected global::System.Web.UI.WebControls.Label lblCategories;
        protected global::System.Web.UI.WebControls.Label lblEdit;
        protected global::System.Web.UI.WebControls.Label lblName;
        protected global::System.Web.UI.WebControls.TextBox tbName;
        protected global::System.Web.UI.WebControls.Label lblSection;
        protected global::System.Web.UI.WebControls.DropDownList ddlSection;
        protected global::System.Web.UI.WebControls.CheckBox cbTechsOnly;
        protected global::System.Web.UI.WebControls.Button btnSave;
        protected global::System.Web.UI.WebControls.Label lblUsersWithAccess;
        protected global::System.Web.UI.WebControls.Label lblWithAccess;
        protected global::System.Web.UI.WebControls.Label lblWithoutAccess;
        protected global::System.Web.UI.WebControls.Repeater rptAllowed;
        protected global::System.Web.UI.WebControls.LinkButton btnRemoveAll;
        protected global::System.Web.UI.WebControls.Repeater rptDenied;
        protected global::System.Web.UI.WebControls.LinkButton btnAddAll;
        protected global::System.Web.UI.WebControls.Label lblNote1;
    }
}
