/*
 * Knowledge-base search page. It first enforces access when anonymous knowledge-base access is
 * turned off, then marks the KB menu tab and fills the category drop-down on the first request.
 * The search button runs no query itself; it redirects the browser to trial.aspx.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;


namespace HelpDesk
{
    public class SearchKB : HDPage
    {
        #region Protected members

        protected System.Web.UI.WebControls.Label lblTitle;
        protected System.Web.UI.WebControls.Label Label5;
        protected System.Web.UI.WebControls.TextBox tbKeywords;
        protected System.Web.UI.WebControls.Label lblCateg;
        protected System.Web.UI.WebControls.DropDownList ddlCategory;
        protected System.Web.UI.WebControls.Button btnSearch;
        protected System.Web.UI.WebControls.DataGrid gridIssues;

        #endregion

        protected void Page_Load(object sender, EventArgs e)
        {
            // The check applies only when anonymous access is off and the visitor is not
            // authenticated. Under Windows authentication the page answers with status 401; any
            // other principal is sent to the login page, and the rest of the load is skipped.
            if (!Settings.AllowAnonymousKBAccess && !User.Identity.IsAuthenticated)
                if (User is System.Security.Principal.WindowsPrincipal) 
                {
                    Response.StatusCode = 401;
                    return; 
                }
                else
                {
                    Response.Redirect("Login.aspx", true);
                    return;
                }
            
            ActiveMenuElement = MenuElements.KB;

            // Categories are loaded only on the first request, so postbacks do not append them to
            // the list again.
            if (!IsPostBack)
                BindCategories();
        }

        void BindCategories()
        {
            // Rows are sorted by section name, then by category name. The section is selected, but
            // only the category name and ID reach the list.
            cmd.CommandText = @"SELECT hdCategories.Name as Category, hdCategories.CategoryID, hdSections.Name as Section
                FROM hdCategories
                LEFT JOIN hdSections ON hdSections.SectionID = hdCategories.SectionID
                WHERE hdCategories.InstanceID=" + HelpDesk.BusinessLayer.Instance.CurrentInstanceID + @"
                ORDER BY Section, Category";
            
            cn.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            // A blank item with value 0 is added before the rows, so it always heads the list.
            ddlCategory.Items.Add(new ListItem("", "0"));
            while (dr.Read())
                ddlCategory.Items.Add(new ListItem(dr["Category"].ToString(), dr["CategoryID"].ToString()));
            dr.Close();
            cn.Close();
        }

        protected void btnSearch_Click(object sender, EventArgs e)
        {
            Response.Redirect("trial.aspx");
            Response.End();
        }
    }
}
