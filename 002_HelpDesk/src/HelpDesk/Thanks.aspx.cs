/*
 * Thank-you page that switches to the simple master page when a SimpleMaster query value is
 * present.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace HelpDesk
{
    public partial class Thanks : HDPage
    {

        protected void Page_PreInit(object sender, EventArgs e)
        {
            // The master page can only be changed in PreInit, before the page builds its controls.
            if (Request.QueryString["SimpleMaster"] != null)
                this.MasterPageFile = "HelpDeskSimpleMaster.Master";
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            lblEmail.Visible = BusinessLayer.Settings.EmailNotificationsEnabled;
            // The new-account block shows only when the full master page is used.
            divNewAcc.Visible = (Request.QueryString["SimpleMaster"] == null);
        }

    }
}
