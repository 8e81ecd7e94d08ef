/*
 * Signs the current user out through the business layer when the page loads, then sends the
 * browser to the active tickets page.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using System.Web.Security;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class Logout : Page 
    {
        protected HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            HelpDesk.BusinessLayer.User.Logout();
            Response.Redirect("ActiveTickets.aspx");
        }
}
}
