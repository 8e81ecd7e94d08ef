/*
 * Reports landing page. On each load it only highlights the Reports tab in the menu through the
 * inherited property.
 */
using System;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class Reports : HDPage
    {
        protected System.Web.UI.WebControls.Label lblTitle;
        protected System.Web.UI.WebControls.Label lblSummary;
        protected void Page_Load(object sender, EventArgs e)
        {
            ActiveMenuElement = MenuElements.Reports;
        }
    }
}
