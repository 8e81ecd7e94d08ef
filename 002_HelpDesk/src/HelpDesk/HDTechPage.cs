/*
 * Base for staff-only pages: a user who is neither admin nor tech gets "Access denied" and the
 * response ends before the normal load runs.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class HDTechPage : HDPage
    {
        protected override void OnLoad(EventArgs e)
        {
            if (!IsAdmin && !IsTech)
            {
                Response.Write("Access denied");
                Response.End();
            } else
            {
                base.OnLoad(e);
            }
        }
    }
}
