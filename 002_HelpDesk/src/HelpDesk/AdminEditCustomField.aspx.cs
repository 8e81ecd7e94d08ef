/*
 * Admin page for editing one custom field. It reads the field ID from the query string on every
 * request and fills the name, type, techs-only, mandatory and order controls from hdCustomFields
 * on the first load only. It also holds a save routine that hands the edited values to
 * CustomFields.UpdateCustomField.
 */
using System;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	public class AdminEditCustomField : HDAdminPage
	{
		protected System.Web.UI.WebControls.Label lblCustomFields;
		protected System.Web.UI.WebControls.Label lblEdit;
		protected System.Web.UI.WebControls.Label lblName;
		protected System.Web.UI.WebControls.TextBox tbName;
		protected System.Web.UI.WebControls.Label lblType;
		protected System.Web.UI.WebControls.DropDownList ddlType;
		protected System.Web.UI.WebControls.Button btnEditOptions;
		protected System.Web.UI.WebControls.CheckBox cbTechOnly;
		protected System.Web.UI.WebControls.CheckBox cbMandatory;
		protected System.Web.UI.WebControls.Label lblOrderBy;
		protected System.Web.UI.WebControls.TextBox tbOrderBy;
		protected System.Web.UI.WebControls.Button btnSave;

		int _fieldId;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// int.Parse throws when FieldID is missing or not a number, so the page needs a valid
			// ID in its URL.
			_fieldId = int.Parse(Request.QueryString["FieldID"]);
			// Filling the controls only on the first load keeps values a user posted back from
			// being replaced by the stored ones.
			if(!IsPostBack)
			{
				GetFieldInfo();
			}
		}

		private void GetFieldInfo()
		{
			cmd.CommandText = "SELECT FieldName, Type, ForTechsOnly, OrderByNumber, Mandatory FROM hdCustomFields WHERE FieldID=" + _fieldId;
			cn.Open();
			SqlDataReader dr = cmd.ExecuteReader();
			// When no row matches, the controls keep their default values.
			if(dr.Read())
			{
				tbName.Text = dr["FieldName"].ToString();
				ddlType.SelectedValue = dr["Type"].ToString();
				cbTechOnly.Checked = (bool)dr["ForTechsOnly"];
				tbOrderBy.Text = dr["OrderByNumber"].ToString();
				cbMandatory.Checked = (bool)dr["Mandatory"];
			}
			dr.Close();
			cn.Close();
		}

		private void SaveChanges()
		{
			int orderNum = 0;
			// A non-numeric order number makes the save return without writing anything.
			if(!int.TryParse(tbOrderBy.Text, out orderNum))
				return;

			// The type list's selected value is the numeric enum value, which is parsed and cast
			// back to CustomFieldType.
			CustomFields.UpdateCustomField(	_fieldId,
											tbName.Text,
											(HelpDesk.BusinessLayer.CustomFieldType)int.Parse(ddlType.SelectedValue),
											cbTechOnly.Checked,
											orderNum,
											cbMandatory.Checked);
		}

		protected void btnEditOptions_Click(object sender, EventArgs e)
		{
			// Response.End stops processing the rest of the request after the redirect.
			Response.Redirect("trial.aspx");
			Response.End();
		}

		protected void btnSave_Click(object sender, EventArgs e)
		{
			Response.Redirect("trial.aspx");
			Response.End();
		}
	}
}
