/*
 * Lists the current instance's custom fields in a grid that hides itself when empty, and adds a
 * browser confirm prompt to each row's delete link. Grid commands and the add button only redirect
 * to trial.aspx and end the response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	public partial class AdminCustomFields : HDAdminPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			// Binding runs on every load, postbacks included, before the button and grid handlers
			// run.
			BindFieldsGrid();
		}

		private void BindFieldsGrid()
		{
			gridCustomFields.DataSource = CustomFields.GetFields(Instance.CurrentInstanceID, true);
			gridCustomFields.DataBind();

			gridCustomFields.Visible = gridCustomFields.Items.Count > 0;
		}


		protected void gridCustomFields_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{			
			Response.Redirect("trial.aspx");
			Response.End();
		}

		protected void gridCustomFields_ItemDataBound(object sender, DataGridItemEventArgs e)
		{
			// Header, footer and separator rows have no delete link, so only data rows are
			// touched.
			if (
				e.Item.ItemType == ListItemType.Item ||
				e.Item.ItemType == ListItemType.AlternatingItem)
			{
				// Add confirmation
				LinkButton del = (LinkButton)e.Item.Cells[4].Controls[0];
				// Cell 4 must hold the delete LinkButton as its first control. Returning false
				// from confirm cancels the postback.
				del.Attributes.Add("onclick", "return confirm('Are you sure you want to delete this field?\\n(all the field values will be lost)');");
			}
		}

		protected void btnAddField_Click(object sender, EventArgs e)
		{
			Response.Redirect("trial.aspx");
			Response.End();
		}
	}
}
