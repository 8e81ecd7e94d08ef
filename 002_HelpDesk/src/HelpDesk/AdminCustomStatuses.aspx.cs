/*
 * Lists the current instance's statuses from hdStatus in a data grid on an admin page. The grid is
 * bound on the first request and again when an edit is cancelled, while the edit, update and item
 * command handlers do nothing.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	public partial class AdminCustomStatuses : HDAdminPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			ActiveMenuElement = MenuElements.Admin;

			// On postbacks the grid and the button text come back from view state, so binding only
			// here also keeps the suffix from being appended a second time.
			if(!IsPostBack)
			{
				BindStatuses();
				btnAdd.Text += " (disabled in trial/demo)";
			}
		}

		protected void gridCustomStatuses_ItemCommand(object source, DataGridCommandEventArgs e)
		{
			//not used here, but needed
		}

		protected void gridCustomStatuses_EditCommand(object source, DataGridCommandEventArgs e)
		{
			//not used here, but needed
		}

		protected void gridCustomStatuses_UpdateCommand(object source, DataGridCommandEventArgs e)
		{
			//not used here, but needed
		}
		
		private void BindStatuses()
		{
			// Reads only the rows of the current instance.
			cmd.CommandText = "SELECT StatusID, Name, ButtonCaption FROM hdStatus WHERE InstanceID=" + Instance.CurrentInstanceID;
			cn.Open();
			SqlDataReader r = cmd.ExecuteReader();
			gridCustomStatuses.DataSource = r;
			gridCustomStatuses.DataBind();
			r.Close();
			cn.Close();
			// Hides the grid when the instance has no statuses, so no empty table is rendered.
			gridCustomStatuses.Visible = gridCustomStatuses.Items.Count > 0;
		}

		protected void gridCustomStatuses_CancelCommand(object source, DataGridCommandEventArgs e)
		{
			gridCustomStatuses.EditItemIndex = -1;
			BindStatuses();
		}

		protected void btnAdd_Click(object sender, EventArgs e)
		{
		}
	}
}
