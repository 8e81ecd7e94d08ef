/*
 * User control with an autocomplete company text box, which turns the typed name into a company ID
 * and creates the company when needed.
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
	public partial class CompanyTextBox : System.Web.UI.UserControl
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			//however it's really suggested to register it in the .master page header
			Page.ClientScript.RegisterClientScriptInclude("autocomplete", ResolveClientUrl("~/js/jquery.autocomplete.js"));
		}

		public string CompanyName
		{
			get { return tbCompany.Text; }
			set
			{
				tbCompany.Text = value;
				hiddenCompanyName.Value = value;
			}
		}

		/// <summary>
		/// Reading has side effects: each read whose text does not match a known pick calls
		/// CreateCompany, and blank text returns null.
		/// </summary>
		public int? CompanyID
		{
			get
			{
				//return auto-complete company ID
				int? cid = null;
				if (!string.IsNullOrEmpty(hiddenCompanyID.Value) && tbCompany.Text.Trim().Length > 0)
				{
					// The hidden name matches only while the text is unchanged since a pick or a
					// set, so the hidden ID still belongs to that text. Edited text creates a new
					// company instead.
					if (hiddenCompanyName.Value == tbCompany.Text)
					{
						cid = int.Parse(hiddenCompanyID.Value);
					}
					else
					{
						cid = User.CreateCompany(BusinessLayer.Instance.CurrentInstanceID, tbCompany.Text);
					}
				}
				else if (tbCompany.Text.Trim().Length > 0)
				{
					cid = User.CreateCompany(BusinessLayer.Instance.CurrentInstanceID, tbCompany.Text);
				}

				return cid;
			}
			set
			{
				// A null value stores an empty string, which the getter treats as having no ID.
				hiddenCompanyID.Value = value.ToString();
			}
		}
	}
}
