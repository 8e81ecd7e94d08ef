/*
 * Ticket search form. Every load binds the custom-field inputs for the current user's role; the
 * first load also fills the category and status lists and sets a two-week date range. When the
 * query string carries from, fromcompany, status or assignedto, those fields are prefilled and the
 * search runs at once, with the start date cleared for all of them except status. Running a
 * search, from the button or from the query string, redirects to trial.aspx; the grid's data-bound
 * handler can replace a cell with each ticket's latest comments.
 */
using System;
using System.Data;
using System.Linq;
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
  public class Search : HDSortablePage
  {
    protected DataGrid gridIssues;
    protected Label lblNote;
    protected Label lblTitle;
    protected Label lblSearch;
    protected TextBox tbQuery;
    protected Button btnSearch;
    protected Label lblCateg;
    protected ListBox ddlCategory;
    protected Label Label1;
    protected TextBox txtDateFrom;
    protected Label Label4;
    protected TextBox txtDateTo;
    protected Label lblFrom;
    protected TextBox tbFrom;
    protected Label lblFromCompany;
    protected TextBox tbFromCompany;
    protected HiddenField hiddenCompanyID;
    protected Label Label3;
    protected TextBox tbAssignedTo;
    protected Label lblStatus;
    protected CheckBox cbStatusNot;
    protected DropDownList ddlStatus;
    protected Repeater rptCustomFields;
    protected CheckBox cbShowLastComments;
    protected TextBox tbNumberOfEntries;

    protected void Page_Load(object sender, EventArgs e)
    {

				// Search will be brought up if user clicks taskbar Tickets. Means active element is Tickets.
				ActiveMenuElement = MenuElements.Tickets;

				// Bound on every request, postbacks included, ahead of the IsPostBack branch.
				ShowCustomFields();
				if (!IsPostBack)
				{
					BindCategories();
					BindStatuses();

					// Date.
					txtDateFrom.Text = VariousUtils.GetCurrTime().AddDays(-14).ToString("yyyy-MM-dd");
					// The range runs from 14 days before the current time to today, both as
					// yyyy-MM-dd: on the 20th of a month the start is the 6th.
					txtDateTo.Text = VariousUtils.GetCurrTime().ToString("yyyy-MM-dd");

					if (Request.QueryString["from"] != null || Request.QueryString["fromcompany"] != null || Request.QueryString["status"] != null || Request.QueryString["assignedto"] != null)
					{
						if (Request.QueryString["from"] != null)
						{
							tbFrom.Text = Request.QueryString["from"];
							// A person, company or assignee filter clears the start date, leaving
							// no lower date bound; a status filter keeps it.
							txtDateFrom.Text = "";
						}
						if (Request.QueryString["fromcompany"] != null)
						{
							tbFromCompany.Text = Request.QueryString["fromcompany"];
							txtDateFrom.Text = "";
						}
						if (Request.QueryString["status"] != null)
						{
							// The list is already bound, so a status value not in it makes
							// SelectedValue throw; statusnot must be exactly 1 to tick the Not
							// box.
							ddlStatus.SelectedValue = Request.QueryString["status"];
							cbStatusNot.Checked = Request.QueryString["statusnot"] == "1";
						}
						if (Request.QueryString["assignedto"] != null)
						{
							tbAssignedTo.Text = Request.QueryString["assignedto"];
							txtDateFrom.Text = "";
						}

						DoSearch();
					}

				}
    }
    private void BindCategories()
    {
        cmd.CommandText = "SELECT hdCategories.Name as Category, hdCategories.CategoryID, hdSections.Name as Section " +
                          "FROM hdCategories " +
                          "LEFT JOIN hdSections ON hdSections.SectionID = hdCategories.SectionID " +
                          "WHERE hdCategories.InstanceID=" + Instance.CurrentInstanceID + " " +
                          "ORDER BY Section, Category";
        cn.Open();
        var dr = cmd.ExecuteReader();
        // (all), with value -1, comes first and is preselected.
        var liItem = new ListItem("(all)", "-1") { Selected = true };
        ddlCategory.Items.Add(liItem);
        while (dr.Read())
        {
            // A category with no section reads DBNull here, whose ToString() is empty, so it is
            // listed by name alone; otherwise it is listed as 'Section / Category'.
            if (dr["Section"].ToString() != "")
            {
                ddlCategory.Items.Add(new ListItem(dr["Section"] + " / " + dr["Category"], dr["CategoryID"].ToString()));
            }
            else
            {
                ddlCategory.Items.Add(new ListItem(dr["Category"].ToString(),dr["CategoryID"].ToString()));
            }   
        }
        dr.Close();
        cn.Close();
    }
    private void BindStatuses()
    {
        // The UNION adds a blank entry with ID 0, and ORDER BY Name puts its empty name first.
        // Statuses with an ID below 4 are listed for every instance, and the rest only for the
        // current one.
        cmd.CommandText = "SELECT 0 AS StatusID, '' AS Name UNION " +
                          "SELECT StatusID, Name " +
                          "FROM hdStatus " +
                          "WHERE StatusID<4 OR InstanceID=" + Instance.CurrentInstanceID + " " +
                          "ORDER BY Name";
        cn.Open();
        ddlStatus.DataSource = cmd.ExecuteReader();
        ddlStatus.DataBind();
        cn.Close();
    }
    private void DoSearch()
    {
        Response.Redirect("trial.aspx");
        Response.End();
    }
    private void ShowCustomFields()
    {
        rptCustomFields.DataSource = CustomFields.GetFields(Instance.CurrentInstanceID, BusinessLayer.User.IsTech(CurrentUserID));
        rptCustomFields.DataBind();
        rptCustomFields.Visible = (rptCustomFields.Items.Count > 0);
    }
    protected void btnSearch_Click(object sender, EventArgs e)
    {
        DoSearch();
    }
    protected void gridIssues_ItemDataBound(object sender, DataGridItemEventArgs e)
    {
        if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
        {
            if (cbShowLastComments.Checked)
            {
                // A blank or non-numeric entry count makes int.Parse throw. Each row's DataItem is
                // a DataRowView, and cell 2 is replaced by the rendered comments.
                int numOfComments = int.Parse(tbNumberOfEntries.Text);
                int issueID = Convert.ToInt32(((DataRowView)e.Item.DataItem)["IssueID"]);
                e.Item.Cells[2].Text = VariousUtils.RenderLastIssueCommentsForAReport(issueID, numOfComments, cmd);
            }
        }
    }
    protected void Page_PreRender(object sender, EventArgs e)
    {
    }

    protected string RenderCustomFieldInput(object fieldType, object fieldId)
    {
        return CustomFields.RenderCustomFieldInput(fieldType, fieldId, true);
    }
  }
}
