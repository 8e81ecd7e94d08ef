/*
 * Edits one category of the current instance, mostly which users may use it, as rows in
 * hdCategoryPermissions. Page_Load reads CategoryID and checks that it belongs to the current
 * instance. On first load it fills the section list, the category fields and the allowed and
 * denied user lists. Each grant, deny, add-all or remove-all handler changes the table and then
 * rebinds both lists, so each change shows at once. All queries share the page's cmd and cn, and
 * the connection is opened and closed around each one.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
namespace HelpDesk
{
	public partial class AdminEditCategory : HDAdminPage
	{
		private int _categoryID;

		
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				// A missing or non-numeric CategoryID throws here, and the response ends with
				// nothing rendered.
				_categoryID = int.Parse(Request.QueryString["CategoryID"]);
			}
			catch
			{
				Response.End();
				return;
			}

			// A category of another instance ends the response the same way, so it is neither shown
			// nor are its permissions changed.
			if (!BusinessLayer.TicketUtils.GetCategories(BusinessLayer.Instance.CurrentInstanceID, BusinessLayer.CategoriesListType.AllCategories).Any(c => c.CategoryID == _categoryID))
			{
				Response.End();
				return;
			}

			// Binding runs only on first load; on postbacks the controls keep their view state,
			// and the item handlers rebind the lists themselves.
			if(!IsPostBack)
			{
				// Sections are bound first so the SelectedValue that GetCatInfo sets can match one
				// of the list's items.
				BindSections();
				GetCatInfo();
				BindAllowedUsers();
				BindDeniedUsers();
			}
		}


		private void BindAllowedUsers()
		{
			// cmd is shared across the page, so parameters left by an earlier command are removed
			// before this query runs.
			cmd.Parameters.Clear();
			cmd.CommandText = "SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName FROM hdCategoryPermissions INNER JOIN hdUsers ON hdCategoryPermissions.UserID = hdUsers.UserID WHERE CategoryID="+_categoryID+" ORDER BY hdUsers.UserName";
			cn.Open();
			rptAllowed.DataSource = cmd.ExecuteReader();
			rptAllowed.DataBind();
			cn.Close();
		}


		private void BindSections()
		{
			ddlSection.Items.Clear();
			// A "none" entry with value 0 always comes first, ahead of the instance's own
			// sections.
			ddlSection.Items.Add(new ListItem("none","0"));
			
			cmd.Parameters.Clear();
			cmd.CommandText = "SELECT SectionID, Name FROM hdSections WHERE InstanceID="+BusinessLayer.Instance.CurrentInstanceID;
			cn.Open();
			SqlDataReader dr = cmd.ExecuteReader();
			while (dr.Read())
				ddlSection.Items.Add(new ListItem(dr["Name"].ToString(), dr["SectionID"].ToString()));
			dr.Close();
			cn.Close();
		}

		private void BindDeniedUsers()
		{
			cmd.Parameters.Clear();
			// Lists the instance's users who have no permission row for this category, which is
			// the set the "grant" and add-all actions work on.
			cmd.CommandText = @"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName FROM hdUsers 
                WHERE InstanceID=" + BusinessLayer.Instance.CurrentInstanceID + @"
                AND UserID NOT IN
                (SELECT UserID FROM hdCategoryPermissions
                WHERE CategoryID = " + _categoryID + @")
                ORDER BY hdUsers.UserName";
			cn.Open();
			rptDenied.DataSource = cmd.ExecuteReader();
			rptDenied.DataBind();
			cn.Close();
		}

		private void GetCatInfo()
		{
			cmd.CommandText = "SELECT Name, SectionID, ForTechsOnly FROM hdCategories WHERE CategoryID="+_categoryID;
			cn.Open();
			SqlDataReader dr = cmd.ExecuteReader();
			// With no matching category row, the form fields are left as they were.
			if(dr.Read())
			{
				tbName.Text = dr["Name"].ToString();
				ddlSection.SelectedValue = dr["SectionID"].ToString();
				cbTechsOnly.Checked = (bool)dr["ForTechsOnly"];
			}
			dr.Close();
			cn.Close();
		}

		protected void btnSave_Click(object sender, EventArgs e)
		{
Response.Redirect("trial.aspx");Response.End();
        }

        protected void rptAllowed_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
            if (e.CommandName == "deny")
            {
                cmd.CommandText = "DELETE FROM hdCategoryPermissions WHERE CategoryID=@CategoryID AND UserID=@UserID";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@CategoryID", _categoryID);
                // CommandArgument carries the user ID of the clicked repeater item.
                cmd.Parameters.AddWithValue("@UserID", e.CommandArgument);
                cn.Open();
                cmd.ExecuteNonQuery();
                cn.Close();
                cmd.Parameters.Clear();
            }

            BindAllowedUsers();
            BindDeniedUsers();
        }

        protected void rptDenied_ItemCommand(object source, RepeaterCommandEventArgs e)
        {
            if (e.CommandName == "grant")
            {
                // The existence check means a repeated grant for the same user adds no second row.
                cmd.CommandText = "if not exists (SELECT UserID FROM hdCategoryPermissions WHERE UserID=@UserID and CategoryID=@CategoryID) INSERT INTO hdCategoryPermissions (UserID, CategoryID) VALUES (@UserID, @CategoryID)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@CategoryID", _categoryID);
                cmd.Parameters.AddWithValue("@UserID", e.CommandArgument);

                cn.Open();
                cmd.ExecuteNonQuery();
                cn.Close();
                cmd.Parameters.Clear();
            }

            BindAllowedUsers();
            BindDeniedUsers();
        }

        protected void btnAddAll_Click(object sender, EventArgs e)
        {
            // {0} is used twice: as the CategoryID of every inserted row and in the NOT IN filter,
            // so only instance users who have no row yet get one.
            cmd.CommandText = String.Format("INSERT INTO hdCategoryPermissions (UserID, CategoryID) SELECT UserID, {0} as CategoryID FROM hdUsers WHERE InstanceID={1} AND UserID NOT IN (SELECT UserID FROM hdCategoryPermissions WHERE CategoryID={0})", _categoryID, BusinessLayer.Instance.CurrentInstanceID);
            cn.Open();
            cmd.ExecuteNonQuery();
            cn.Close();

            BindAllowedUsers();
            BindDeniedUsers();
        }

        protected void btnRemoveAll_Click(object sender, EventArgs e)
        {
            // Removes every permission row of this category, whichever user it belongs to.
            cmd.CommandText = String.Format("DELETE FROM hdCategoryPermissions WHERE CategoryID={0}", _categoryID);
            cn.Open();
            cmd.ExecuteNonQuery();
            cn.Close();

            BindAllowedUsers();
            BindDeniedUsers();
        }
    }
}
