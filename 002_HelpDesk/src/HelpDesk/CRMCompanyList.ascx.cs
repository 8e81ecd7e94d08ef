using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace HelpDesk
{
	/// <summary>
	/// A drop-down of CRM companies for linking a company to its CRM record; the empty item means
	/// "not linked".
	/// </summary>
	public class CRMCompanyList : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.DropDownList ddlCompanies;

		/// <summary>
		/// Fills the list with the given CRM companies (id, name), after the empty item.
		/// </summary>
		public void BindList(Dictionary<int, string> companies)
		{
			ddlCompanies.Items.Clear();
			ddlCompanies.Items.Add(new ListItem("", ""));
			foreach (KeyValuePair<int, string> company in companies)
				ddlCompanies.Items.Add(new ListItem(company.Value, company.Key.ToString()));
		}

		/// <summary>
		/// The selected CRM company id, or null for none. Setting an id that is not in the list
		/// selects the empty item.
		/// </summary>
		public int? CRMID
		{
			get
			{
				int id;
				if (int.TryParse(ddlCompanies.SelectedValue, out id))
					return id;
				return null;
			}
			set
			{
				ddlCompanies.ClearSelection();
				ListItem li = ddlCompanies.Items.FindByValue(value.HasValue ? value.Value.ToString() : "");
				if (li != null)
					li.Selected = true;
			}
		}
	}
}
