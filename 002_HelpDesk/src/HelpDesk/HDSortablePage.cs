using System;
using System.Web.UI;

namespace HelpDesk
{
    /// <summary>
    /// Base class for pages wih sortable tables (sorttable.js)
    /// </summary>
    public class HDSortablePage : HDPage
    {
        /// <summary>
        /// on page loading register js/sorttable.js and patch for AJAX if needed
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            MakePageSortable(this);
            base.OnLoad(e);
        }

        /// <summary>
        /// Reusable SortablePage version for non-HDPage inherited
        /// HelpDesk pages (for ex. PageCategory.cs).
        /// 
        /// Register js/sorttable.js and patch for AJAX if needed.
        /// </summary>
        public static void MakePageSortable(Page page)
        {
            // Both registration checks keep the include and the startup script single when the
            // method runs more than once for a page.
            if (!page.ClientScript.IsClientScriptIncludeRegistered("sorttable"))
            {
                string path = page.ResolveClientUrl("~/js/sorttable.js");
                page.ClientScript.RegisterClientScriptInclude("sorttable", path);
            }

            // The try/catch lets pages without the AJAX script manager load, because Sys is
            // undefined there.
            if (!page.ClientScript.IsStartupScriptRegistered("sortableajax"))
            {
                // patch problem with callbacks (AJAX) 
                // - sortable.js doesn't reinit itself automatically on callback
                string script = "try { Sys.WebForms.PageRequestManager.getInstance().add_endRequest(sortables_reinit); } catch (e) { }";

                page.ClientScript.RegisterStartupScript(typeof(HDPage), "sortableajax", script, true);
            }
        }
    }
}
