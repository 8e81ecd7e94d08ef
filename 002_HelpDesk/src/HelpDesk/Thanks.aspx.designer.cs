namespace HelpDesk
{
    public partial class Thanks
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divNewAcc;
        protected global::System.Web.UI.WebControls.Label lblEmail;
    }
}
