/*
 * Shows the knowledge base: categories that hold published tickets, with counts, and the published
 * tickets of a category or section chosen in the query string. Users who are not techs see neither
 * the counts nor the rows of tickets marked for techs only. When anonymous access is off, a user
 * who isn't signed in is sent to sign in before anything is bound.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    public class KBase : HDSortablePageWithTree
    {
        protected HtmlTable tblCategories;
        protected Label lblTitle;
        protected Repeater rptCategories;
        protected Label lblSearchKB;
        protected Label lblNoIssues;
        protected Label lblPickCategory;
        protected DataGrid gridIssues;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Settings.AllowAnonymousKBAccess && !User.Identity.IsAuthenticated)
            {
                // Check if user has logged-in using windows authentication. In this case we
                // return 401 status code which will trigger reauthentication.
                if (this.User is System.Security.Principal.WindowsPrincipal)
                {
                    Response.StatusCode = 401;
                }
                else // not logged-in using windows auth => redirect
                {
                    Response.Redirect("Login.aspx", true);
                }
                // Returns after both branches, so nothing is bound for a user who isn't signed in.
                return;
            }

            ActiveMenuElement = MenuElements.KB;

            #region Get categories list

            BindCategoriesRepeater();

            #endregion

            #region Categories

            // CategoryID wins when both are given. A blank SectionID is ignored, while a
            // non-numeric value in either makes int.Parse throw.
            if (Request.QueryString["CategoryID"] != null)
            {
                int categoryID = int.Parse(Request.QueryString["CategoryID"]);
                BindIssuesGrid(categoryID, 0);
                return;
            }
            else if ((Request.QueryString["SectionID"] != null) && (Request.QueryString["SectionID"].Trim().Length > 0))
            {
                int sectionID = int.Parse(Request.QueryString["SectionID"]);
                BindIssuesGrid(0, sectionID);
                return;
            }

            // The prompt shows only when no category or section is chosen and at least one
            // category was found.
            lblPickCategory.Visible = !lblNoIssues.Visible;

            #endregion
        }

        /// <summary>
        /// The INNER JOIN with hdIssues lists only categories with at least one published ticket,
        /// and COUNT gives how many. Because techs-only tickets are filtered out for other users, a
        /// category holding only such tickets disappears for them.
        /// </summary>
        private void BindCategoriesRepeater()
        {
            // Removes parameters left on the shared command by earlier queries before new ones are
            // added.
            cmd.Parameters.Clear();
            cmd.CommandText = @"SELECT COUNT(hdIssues.IssueID) as IssuesCount, hdCategories.Name, hdCategories.CategoryID, hdSections.Name as Section, hdSections.SectionID
                FROM hdCategories
                INNER JOIN hdIssues ON hdCategories.CategoryID = hdIssues.CategoryID
                LEFT OUTER JOIN hdSections ON hdCategories.SectionID = hdSections.SectionID
                WHERE hdIssues.PublishToKB=1
                AND hdCategories.InstanceID=" + Instance.CurrentInstanceID;

            if (!IsTech)
            {
                cmd.CommandText += " AND hdIssues.KBForTechsOnly = 0 ";
            }

            cmd.CommandText += " GROUP BY hdSections.Name, hdCategories.Name, hdCategories.CategoryID, hdSections.SectionID ORDER BY hdSections.Name";

            cmd.Parameters.AddWithValue("@UserID", CurrentUserID);

            cn.Open();
            rptCategories.DataSource = cmd.ExecuteReader();
            rptCategories.DataBind();
            cn.Close();

            lblNoIssues.Visible = (rptCategories.Items.Count == 0);
            tblCategories.Visible = (!lblNoIssues.Visible);
        }

        protected void gridIssues_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            // Header and footer rows are skipped; data rows carry an IDataRecord because the grid
            // is bound straight to a SqlDataReader.
            if ((e.Item.ItemType == ListItemType.Item) || (e.Item.ItemType == ListItemType.AlternatingItem))
            {
                IDataRecord dRow = (IDataRecord)e.Item.DataItem;

                e.Item.Cells[0].Attributes["onclick"] = string.Format("window.location='ViewKBIssue.aspx?IssueID={0}'", dRow["IssueID"]);
            }
        }

        /// <summary>
        /// Filters by category when categoryId is nonzero, otherwise by section when sectionId is
        /// nonzero; with both zero every published ticket of the instance is listed. "WHERE 1=1"
        /// lets each filter be appended starting with AND.
        /// </summary>
        private void BindIssuesGrid(int categoryId, int sectionId)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = @"SELECT  hdIssues.IssueID, hdIssues.IssueDate, hdIssues.Subject, hdIssues.KBForTechsOnly
                FROM         hdIssues
                INNER JOIN hdCategories ON hdCategories.CategoryID = hdIssues.CategoryID
                WHERE     1=1
                AND hdIssues.InstanceID=" + Instance.CurrentInstanceID + @"
                AND hdIssues.PublishToKB=1";

            if (!IsTech)
            {
                cmd.CommandText += " AND hdIssues.KBForTechsOnly = 0 ";
            }

            cmd.Parameters.AddWithValue("@UserID", CurrentUserID);

            if (categoryId != 0)
            {
                cmd.CommandText += " AND hdIssues.CategoryID = @CategoryID ";
                cmd.Parameters.AddWithValue("@CategoryID", categoryId);
            }
            else if (sectionId != 0)
            {
                cmd.CommandText += " AND hdCategories.SectionID = @SectionID ";
                cmd.Parameters.AddWithValue("@SectionID", sectionId);
            }

            cn.Open();
            SqlDataReader dRead = cmd.ExecuteReader();
            gridIssues.DataSource = dRead;
            gridIssues.DataBind();
            cn.Close();
        }
    }
}
