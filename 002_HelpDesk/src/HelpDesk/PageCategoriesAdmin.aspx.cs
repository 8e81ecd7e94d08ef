/*
 * Admin screen for the current instance's ticket categories and sections, each listed in its own
 * DataGrid and extended through parameterized inserts. It reuses the page's cn connection and cmd
 * command for every query, opening and closing the connection around each one. Both grids are
 * rebound on every load, and each add handler rebinds its own grid afterwards so the new row
 * appears. Any grid command redirects to trial.aspx, and each delete link gets a browser confirm
 * prompt.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
  public class AdminCategories : HDAdminPage
  {
    protected Label lblCategories;
    protected Label lblPrompt;
    protected DataGrid gridCategories;
    protected Label lblCreateNew;
    protected TextBox tbCatName;
    protected Button btnAddCat;
    protected DataGrid gridSections;
    protected Label Label1;
    protected TextBox tbSectionName;
    protected Button btnAddSection;

    protected void Page_Load(object sender, EventArgs e)
    {
        // Control events run after Page_Load, so on postbacks the grids are bound here first and
        // rebound again by whichever add handler fires.
        BindCategoryGrid();
        BindSectionsGrid();
    }
    private void BindCategoryGrid()
    {
        // The LEFT JOIN keeps categories with no section; their section name is NULL, so the
        // concatenation is NULL and ISNULL drops the prefix: section Hardware with category
        // Printers gives 'Hardware \ Printers', and a category with no section gives just
        // 'Printers'. NULL sections sort first in SQL Server.
        cmd.CommandText = "SELECT hdCategories.CategoryID, ISNULL(hdSections.Name + ' \\ ','') + hdCategories.Name as Name, hdSections.Name as Section " +
                          "FROM hdCategories " +
                          "LEFT OUTER JOIN hdSections ON hdSections.SectionID = hdCategories.SectionID " +
                          "WHERE hdCategories.InstanceID=" + Instance.CurrentInstanceID + " " +
                          "ORDER BY Section, hdCategories.OrderByNumber";
        cn.Open();
        gridCategories.DataSource = cmd.ExecuteReader();
        gridCategories.DataBind();
        // The connection is closed only after DataBind, which has read the whole reader by then.
        cn.Close();
    }

    protected void btnAddCat_Click(object sender, EventArgs e)
    {
        // Only the name and instance are set; the new category gets no section here.
        cmd.CommandText = "INSERT INTO hdCategories (Name, InstanceID) VALUES (@name, @instanceid)";
        // cmd is shared with the other queries, so leftover parameters are cleared before these
        // are added.
        cmd.Parameters.Clear();
        cmd.Parameters.AddWithValue("@name", tbCatName.Text);
        cmd.Parameters.AddWithValue("@instanceid", Instance.CurrentInstanceID);

        cn.Open();
        cmd.ExecuteNonQuery();
        cn.Close();
        tbCatName.Text = "";
        BindCategoryGrid();
    }


    protected void gridCategories_ItemCommand(object source, DataGridCommandEventArgs e)
    {
        Response.Redirect("trial.aspx");
        Response.End();
    }
    private void SaveCurrentOrderOfSectionsCategories()
    {
        cn.Open();
        foreach (DataGridItem item in gridCategories.Items)
        {
            if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE hdCategories SET OrderByNumber = @OrderByNumber WHERE CategoryID=@CategoryID";
                cmd.Parameters.AddWithValue("@OrderByNumber", item.ItemIndex);
                cmd.Parameters.AddWithValue("@CategoryID", item.Cells[0].Text);
                cmd.ExecuteNonQuery();
            }
        }
        foreach (DataGridItem item in gridSections.Items)
        {
            if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "UPDATE hdSections SET OrderByNumber = @OrderByNumber WHERE SectionID=@SectionID";
                cmd.Parameters.AddWithValue("@OrderByNumber", item.ItemIndex);
                cmd.Parameters.AddWithValue("@SectionID", item.Cells[0].Text);
                cmd.ExecuteNonQuery();
            }
        }
        cn.Close();
    }
    protected void gridCategories_ItemDataBound(object sender, DataGridItemEventArgs e)
    {
        if (e.Item.ItemType == ListItemType.Item||e.Item.ItemType==ListItemType.AlternatingItem)
        {
            // Assumes the delete LinkButton is the first control in column 5; moving columns in
            // the markup means changing this index. When the user cancels the confirm, onclick
            // returns false and no postback happens.
            LinkButton lb = (LinkButton)e.Item.Cells[5].Controls[0];
            lb.Attributes.Add("onclick","return confirm('Are you sure you want to delete this category?\\n(all the issues in the category will also be deleted)');");
        }
    }
    protected void btnAddSection_Click(object sender, EventArgs e)
    {
        cmd.CommandText = "INSERT INTO hdSections (Name,InstanceID) VALUES (@name, @instanceid)";
        cmd.Parameters.Clear();
        cmd.Parameters.AddWithValue("@name", tbSectionName.Text);
        cmd.Parameters.AddWithValue("@instanceid", Instance.CurrentInstanceID);
        cn.Open();
        cmd.ExecuteNonQuery();
        cn.Close();
        tbSectionName.Text = "";
        BindSectionsGrid();
    }
    private void BindSectionsGrid()
    {
        // Sections come out in their stored OrderByNumber order.
        cmd.CommandText = "SELECT SectionID, Name FROM hdSections WHERE InstanceID=" + Instance.CurrentInstanceID + " ORDER BY OrderByNumber";
        cn.Open();
        gridSections.DataSource = cmd.ExecuteReader();
        gridSections.DataBind();
        cn.Close();
    }
    protected void gridSections_ItemCommand(object source, DataGridCommandEventArgs e)
    {
        Response.Redirect("trial.aspx");
        Response.End();
    }
    protected void gridSections_ItemDataBound(object sender, DataGridItemEventArgs e)
    {
        if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
        {
            // Same as the categories grid, but the sections grid's delete link sits in column 4.
            LinkButton lb = (LinkButton)e.Item.Cells[4].Controls[0];
            lb.Attributes.Add("onclick", "return confirm('Are you sure you want to delete this section?');");
        }
    }
  }
}
