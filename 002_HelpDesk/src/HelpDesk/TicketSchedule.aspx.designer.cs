namespace HelpDesk
{
    public partial class TicketSchedule
    {
        protected global::System.Web.UI.WebControls.Label lblScheduled;
        protected global::System.Web.UI.WebControls.Label lblNotScheduled;
        protected global::System.Web.UI.WebControls.DropDownList ddlRepeatType;
        protected global::System.Web.UI.WebControls.TextBox tbDateFrom;
        protected global::System.Web.UI.WebControls.Button btnSave;
        protected global::System.Web.UI.WebControls.Button btnDelete;
        protected global::System.Web.UI.HtmlControls.HtmlAnchor lnkOriginal;
    }
}
