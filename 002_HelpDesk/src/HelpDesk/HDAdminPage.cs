/*
 * Base for admin pages: at init it sends non-admins to ActiveTickets.aspx and ends the response,
 * otherwise it highlights the Admin menu.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HelpDesk
{
    public class HDAdminPage:HDPage
    {
        protected override void OnInit(EventArgs e)
        {
            if (DesignMode)
                return;

            if (!IsAdmin)
            {
                Response.Redirect("ActiveTickets.aspx", true);
                return;
            }

            base.OnInit(e);
            ActiveMenuElement = MenuElements.Admin;
        }
    }
}
