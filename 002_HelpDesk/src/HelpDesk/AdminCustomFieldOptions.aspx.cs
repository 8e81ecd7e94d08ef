/*
 * Lists the options of one custom field, chosen by the FieldID query value, and lets an admin add
 * new options. Page_Load parses the id into _fieldId and binds the grid on every request, and the
 * add handler saves the text box value and binds again.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	public class AdminCustomFieldOptions : HDAdminPage
	{
		#region Variables
		protected Label lblCustomFields;
		protected Label lblEdit;
		protected Label lblEditFieldOptions;
		protected DataGrid gridOptions;
		protected Label lblCreateNew;
		protected System.Web.UI.WebControls.TextBox tbOptionValue;
		protected System.Web.UI.WebControls.Button btnAddOption;
		protected int _fieldId;
		#endregion
		#region Binding and grid events
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// int.Parse throws when FieldID is missing or not a number, so the page needs a valid
			// id in the query string.
			_fieldId = int.Parse(Request.QueryString["FieldID"]);
			BindOptionsGrid();
		}

		private void BindOptionsGrid()
		{
			gridOptions.DataSource = BusinessLayer.CustomFields.GetFieldOptions(_fieldId);
			gridOptions.DataBind();
		}

		protected void gridOptions_ItemCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
		{
            // Every grid command, whatever its name, redirects to trial.aspx and ends the
            // response, so no option is changed here.
            Response.Redirect("trial.aspx");
            Response.End();
		}

		protected void gridOptions_ItemDataBound(object sender, System.Web.UI.WebControls.DataGridItemEventArgs e)
		{
			if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
			{
				LinkButton lnkDelete = (LinkButton)e.Item.Cells[2].Controls[0];
				// The delete link is the first control in the third cell; when the user declines
				// the confirm dialog, the postback is cancelled.
				lnkDelete.Attributes.Add("onclick","return confirm('Are you sure you want to delete this option?');");
			}
		}
		#endregion
		#region Misc
		protected void btnAddOption_Click(object sender, System.EventArgs e)
		{
            BusinessLayer.CustomFields.AddFieldOption(_fieldId, tbOptionValue.Text);
            // Page_Load has already bound the grid before this click runs, so it is bound a second
            // time to show the new option.
            tbOptionValue.Text = "";
			BindOptionsGrid();
		}
		#endregion
	}
}
