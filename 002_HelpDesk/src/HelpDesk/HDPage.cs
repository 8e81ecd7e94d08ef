using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    /// <summary>
    /// Contains common part for all client pages
    /// </summary>
    public class HDPage : System.Web.UI.Page
    {
        /// <summary>
        /// Shared connection and command for this page's queries. The constructor creates both and
        /// OnUnload disposes them.
        /// </summary>
        protected SqlConnection cn;
        protected SqlCommand cmd;
        /// <summary>
        /// Role flags are cached for the life of the page instance. Null means the role has not
        /// been looked up yet.
        /// </summary>
        private bool? _isAdmin = null;
        private bool? _isTech = null;

        /// <summary>
        /// Set this property to highlight tab in menu
        /// </summary>
        protected MenuElements ActiveMenuElement
        {
            set
            {
                // Pages whose master is not HelpDeskMaster ignore the setting.
                if (Master is HelpDeskMaster)
                    (Master as HelpDeskMaster).activeMenuElement = value;
            }
        }

        /// <summary>Id of current user (or 0 if not logged)</summary>
        public int CurrentUserID
        {
            get { return HelpDesk.BusinessLayer.User.CurrentUserID; }
            protected set { HelpDesk.BusinessLayer.User.CurrentUserID = value; }
        }

        /// <summary>
        /// Returns true if the browser of the current visitor
        /// is iPhone or an android phone.
        /// </summary>
        protected bool IsiPhoneOrAndroid()
        {
            if (Request.UserAgent != null)
            {
                // Lower-casing makes the substring checks case-insensitive. A request without a
                // User-Agent header counts as not mobile.
                string ua = Request.UserAgent.ToLower();
                return ua.Contains("iphone") || ua.Contains("ipod") || ua.Contains("android") || ua.Contains("ipad");
            }
            else return false;
        }

        protected override void InitializeCulture()
        {
            // check that there is exactly one instance in the system
            // show an Error message otherwise.
            try
            {
                // Reading the property is the check, and the value is discarded.
                int dummy = Instance.CurrentInstanceID;
            }
            catch (InstanceNotFoundException ex)
            {
                // Response.End stops the request, so the culture setup below is skipped when no
                // instance is found.
                Response.Write("Error - " + ex.Message);
                Response.End();
            }

            // Culture and UICulture get the same language so number formatting and resource lookup
            // agree. Both must be set before base.InitializeCulture.
            string lang = HelpDesk.BusinessLayer.User.GetCurrentUserLanguage();
            UICulture = lang;
            Culture = lang;

            base.InitializeCulture();
        }

        protected override void OnInit(EventArgs e)
        {
            // This runs after InitializeCulture, so CurrentCulture is already the user's language.
            // Arabic and Hebrew get a right-to-left form.
            string lang = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
            if (lang == "ar" || lang == "he")
            {
                this.Page.Form.Attributes.Add("dir", "rtl");
            }

            if (!this.DesignMode)
            {
                // Prevent browsers from caching the responses from server
                // Otherwise it may be impossible to see the result after Sort or Filter operation
                Response.CacheControl = "No-cache";
                // Several overlapping directives are sent so that no browser reuses a stored copy.
                // The past Expires date marks the response as already stale.
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.Cache.SetNoStore();
                Response.AddHeader("Pragma", "no-cache");
                Response.AppendHeader("Cache-Control", "must-revalidate");
                Response.AppendHeader("Cache-Control", "max-stale=0");
                Response.AppendHeader("Cache-Control", "post-check=0");
                Response.AppendHeader("Cache-Control", "pre-check=0");
                Response.AppendHeader("Expires", "Mon, 26 Jul 1997 05:00:00 GMT");
            }
            base.OnInit(e);
        }

        /// <summary>
        /// Cache the application URL and prefix the page title.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            VariousUtils.GetAndCacheApplicationURL(Context);

            // Prefixes the site title on every load. For example, "Tickets" with Settings.Title
            // "Help Desk" becomes "Help Desk - Tickets".
            this.Page.Title = Settings.Title + " - " + this.Page.Title;

            base.OnLoad(e);
        }

        /// <argument>Prepare connection to DB</argument>
        /// <returns>On exit connection and command are initialised</returns>
        public HDPage()
        {
            // A missing connection string entry is swallowed and leaves an empty string. The
            // failure then shows only when a query opens the connection.
            String Strconnection = "";
            try
            {
                Strconnection 
                    = ConfigurationManager.ConnectionStrings["DBConnectionString"].ConnectionString;
            }
            catch
            {
                /* Jut prevent compiler warnings */
            }
            cn = new SqlConnection(Strconnection);
            cmd = new SqlCommand();
            cmd.Connection = cn;
        }

        /// <value>true - if user identified as administrator</value>
        public bool IsAdmin
        {
            get
            {
                // cache for the performance
                if (!_isAdmin.HasValue)
                {
                    _isAdmin = HelpDesk.BusinessLayer.User.IsCurrentUserAdmin();
                }
                return _isAdmin.Value;
            }
        }

        /// <value>true - if user identified as technician</value>
        public bool IsTech
        {
            get
            {
                if (!_isTech.HasValue)
                {
                    // Admins count as technicians without a database call, but only if IsAdmin was
                    // read earlier. Otherwise the database decides.
                    if (_isAdmin.HasValue && _isAdmin.Value)
                        // save db call if the user is an admin.
                        _isTech = true;
                    else
                        _isTech = HelpDesk.BusinessLayer.User.IsTech(CurrentUserID);
                }
                return _isTech.Value;
            }
        }

        /// <summary>
        /// Returns path of the help page relative to application root
        /// </summary>
        public string HelpFilePath()
        {
            // Maps the page name to a help file. For example, "/app/ViewUser.aspx" becomes
            // "help/ViewUser.htm". Replace changes every "aspx" in the name, not only the
            // extension. Existence is tested on the lower-cased path, but the original case is
            // returned.
            string fn = Request.Path.Substring(Request.Path.LastIndexOf("/") + 1);
            fn = "help/" + fn.Replace("aspx", "htm");

            if (!System.IO.File.Exists(MapPath(fn.ToLower())))
            {
                // patch - if file name helpfile is missing, jump to main help page
                fn = "help/nohelp.htm";
            }
            return fn;
        }

        /// <summary>
        /// get an appropriate color for the specified priority.
        /// </summary>
        /// <param name="priority">Priority.</param>
        /// <returns>Color appropriate for the priority.</returns>
        public static System.Drawing.Color GetColorByPriority(TicketPriority priority)
        {
            // Priorities not listed in the switch stay black.
            System.Drawing.Color pcol = System.Drawing.Color.Black;                   
            switch (priority)
            {
                case TicketPriority.Normal: pcol = System.Drawing.Color.Green; break;
                case TicketPriority.High: pcol = System.Drawing.Color.Red; break;
                case TicketPriority.Low: pcol = System.Drawing.Color.Gray; break;
            }
            return pcol;
        }

        /// <summary>
        /// Close database connections on unloading the page.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            // Disposed after base unload, so nothing later in the page lifecycle can use cmd or
            // cn.
            base.OnUnload(e);
            cmd.Dispose();
            cn.Dispose();            
        }

        /// <summary>
        /// Returns a html string containing an HTML select element that represents all the categories in the database
        /// </summary>
        /// <param name="preSelectedCatId">The category to be pre-selected, -1 if no preselection</param>
        public string GetCategoriesSelectHtmlString(int preSelectedCatId, bool showEmptyElement)
        {
            string result = "<select name='selCategory' id='selCategory'>";
            if (showEmptyElement) result += "<option value='-1' style='color:#666666'>(select)</option>";

            // Section of the previous row. Empty means no optgroup is open.
            string sectionID = "";
            // select all categories
            string Condition = "WHERE hdCategories.InstanceID=" + Instance.CurrentInstanceID + (IsTech ? "" : " AND hdCategories.ForTechsOnly=0");            

            // ISNULL(..., -10000) sorts categories without a section first. Sorting by section
            // keeps each section's categories together, so each optgroup opens once.
            // Non-technicians only get categories not marked ForTechsOnly.
            cmd.CommandText
                = @"SELECT hdCategories.Name as CategoryName, hdCategories.CategoryID,
				hdSections.Name as SectionName, hdSections.SectionID, ISNULL(hdSections.OrderByNumber, -10000) as SectionOrder
			FROM hdCategories
			LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID " + 
            Condition + " ORDER BY SectionOrder, hdSections.SectionID, hdCategories.OrderByNumber";

            // Restores the connection to the state it was found in, so a caller that opened it
            // keeps it open.
            bool isOpenedBefore = cmd.Connection.State == System.Data.ConnectionState.Open;
            if (!isOpenedBefore) cmd.Connection.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // A category without a section has a DBNull SectionID, whose string is empty. It
                // matches the initial value, so those categories sit outside any optgroup.
                if (dr["SectionID"].ToString() != sectionID)
                {
                    if (sectionID != "")
                        result += "</optgroup>";
                    result += "<optgroup label=\"" + HttpUtility.HtmlAttributeEncode(dr["SectionName"].ToString()) + "\">";
                    sectionID = dr["SectionID"].ToString();
                }
                result += "<option value=\"" + dr["CategoryID"] + "\"";
                if (preSelectedCatId == System.Convert.ToInt32(dr["CategoryID"]))
                {
                    result += " selected=\"selected\" ";
                }
                result += ">" + HttpUtility.HtmlEncode(dr["CategoryName"].ToString()) + "</option>";
            }
            dr.Close();
            // The last group is closed only if one was opened.
            if (sectionID != "")
                result += "</optgroup>";
            if (!isOpenedBefore) cmd.Connection.Close();

            result += "</select>";

            return result;
        }

        /// <summary>
        /// Parses Request.Form for checkboxes cbDel[issue_id]=1. 
        /// Used on pages like ViewMessages.aspx, ActiveTickets.aspx in show_as_grid mode.
        /// </summary>
        protected List<int> GetCheckedIdsFromGridAfterPostback()
        {
            List<int> result = new List<int>();
            // A key "cbDel12" with value "1" yields 12. Keys whose suffix is not an integer, or
            // whose value is not "1", are skipped.
            foreach (string key in Request.Form.Keys)
            {
                if (key.StartsWith("cbDel"))
                {
                    int id = 0;
                    if (int.TryParse(key.Substring(5), out id) && Request.Form["cbDel" + id] == "1")
                    {
                        result.Add(id);
                    }
                }
            }
            return result;
        }
    }
}
