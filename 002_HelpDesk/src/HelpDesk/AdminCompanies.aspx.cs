/*
 * Lists the current instance's help desk companies in a grid and, when the CRM integration returns
 * a company table, shows each company's linked CRM name, or offers a CRM picker on the row being
 * edited. Page_Load restores the edit row index from view state and calls BindGrid. BindGrid loads
 * the CRM companies at most once per request into m_crmCompanies, then binds hdCompanies rows read
 * through the page's cmd and cn. gridCompanies_ItemDataBound runs for each row during that bind
 * and depends on m_crmCompanies already being filled; a null dictionary means CRM data is
 * unavailable, and the CRM cells are hidden.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using HelpDesk.BusinessLayer;
using System.Collections.Generic;

namespace HelpDesk
{
	public class AdminCompanies : HDAdminPage
	{
        protected System.Web.UI.WebControls.Label lblCompanies;
        protected System.Web.UI.WebControls.Label lblCompaniesDesc;
        protected System.Web.UI.WebControls.Label lbTrial;
        protected System.Web.UI.ScriptManager ScriptManager1;
        protected System.Web.UI.UpdatePanel UpdatePanel1;
        protected System.Web.UI.WebControls.DataGrid gridCompanies;
        protected System.Web.UI.HtmlControls.HtmlGenericControl pError;
        protected System.Web.UI.WebControls.Label lbError;
        protected System.Web.UI.HtmlControls.HtmlGenericControl lbException;

        /// <summary>
        /// Guards the CRM lookup so that several BindGrid calls in one request, such as Page_Load
        /// followed by CancelCommand, query the CRM only once.
        /// </summary>
        private bool m_crmCalled;
        /// <summary>
        /// Maps CRM CompanyID to company name; it stays null when the CRM call throws or returns
        /// null, and ItemDataBound reads null as "no CRM data".
        /// </summary>
        private Dictionary<int, string> m_crmCompanies;

        public AdminCompanies()
		{
            m_crmCalled = false;
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
            // The grid is rebound on every request, postbacks included, so the edit row index
            // saved by the command handlers is put back before binding.
            if (this.ViewState["EditItemIndex"] != null)
            {
                this.gridCompanies.EditItemIndex = (int)this.ViewState["EditItemIndex"];
            }

			BindGrid();
		}

		private void BindGrid()
		{
            if (!m_crmCalled)
            {
                m_crmCalled = true;
                this.pError.Visible = false;
                Exception exception = null;
                DataTable crm_companies = null;
                try
                {
                    // Any exception is caught and kept for display on the page rather than failing
                    // the request.
                    crm_companies = BusinessLayer.CRMIntegration.GetCompanies();
                }
                catch (Exception e)
                {
                    exception = e;
                }

                // A null table with an exception shows the full exception text in a pre block; a
                // null table without one shows the missing-URL message.
                if (crm_companies == null)
                {
                    this.pError.Visible = true;
                    if (exception != null)
                    {
                        this.lbException.InnerHtml = "<pre>" + exception.ToString() + "</pre>";
                    }
                    else
                    {
                        this.lbException.InnerHtml = "(no CRM url specified in the settings)";
                    }
                }
                else
                {
                    m_crmCompanies = new Dictionary<int, string>();
                    foreach (DataRow row in crm_companies.Rows)
                    {
                        // Add throws on a repeated CompanyID, so the CRM table must hold unique
                        // ids, and the cast needs an integer column.
                        m_crmCompanies.Add((int)row["CompanyID"], row["Name"].ToString());
                    }
                }
            }

			cmd.CommandText = "SELECT * FROM hdCompanies WHERE InstanceID=" + HelpDesk.BusinessLayer.Instance.CurrentInstanceID;
			cn.Open();
			// The reader is disposed right after DataBind, so row data is only available while
			// binding, which is when ItemDataBound fires.
			using (SqlDataReader dr = cmd.ExecuteReader())
			{
				this.gridCompanies.DataSource = dr;
				this.gridCompanies.DataBind();
			}
			cn.Close();
		}

        protected void gridCompanies_EditCommand(object source, DataGridCommandEventArgs e)
        {
        }

        protected void gridCompanies_UpdateCommand(object source, DataGridCommandEventArgs e)
        {
        }

        protected void gridCompanies_CancelCommand(object source, System.Web.UI.WebControls.DataGridCommandEventArgs e)
        {
            // Storing -1 in view state stops the next Page_Load from restoring the old edit row.
            this.gridCompanies.EditItemIndex = -1;

            this.ViewState["EditItemIndex"] = this.gridCompanies.EditItemIndex;

            BindGrid();
        }

        protected void gridCompanies_ItemDataBound(object source, DataGridItemEventArgs e)
        {
            // bCrm is true only when the CRM companies loaded; iCrmID stays null when the row's
            // CRMID is DBNull.
            bool bCrm = (m_crmCompanies != null);
            int? iCrmID = null;
            if (bCrm)
            {
                object value = DataBinder.Eval(e.Item.DataItem, "CRMID"); 
                if (value != null && value != DBNull.Value)
                    iCrmID = (int?)value;
            }

            switch (e.Item.ItemType)
            {
            case ListItemType.Item:
            case ListItemType.AlternatingItem:
                {
                    // In read-only rows, the first control of the third cell is hidden when the
                    // row has no CRM link, and a CRMID missing from the CRM list is shown with the
                    // name "???".
                    HtmlGenericControl cell = e.Item.Cells[2].Controls[0] as HtmlGenericControl;
                    cell.Visible = iCrmID.HasValue;
                    if (iCrmID.HasValue)
                    {
                        string name = m_crmCompanies.ContainsKey(iCrmID.Value) ? m_crmCompanies[iCrmID.Value] : "???";
                        cell.InnerHtml = BusinessLayer.VariousUtils.FormatCompanyName(name, iCrmID);
                    }
                    break;
                }
            case ListItemType.EditItem:
                {
                    CRMCompanyList cell = e.Item.Cells[2].Controls[0] as CRMCompanyList;
                    cell.Visible = bCrm;
                    if (bCrm)
                    {
                        // The dictionary is copied so the removals below leave m_crmCompanies
                        // intact; every id from GetAllCrmIds is dropped except the row's own
                        // CRMID. Example: CRM ids 1, 2, 3, GetAllCrmIds returns 2 and 3, and the
                        // row's CRMID is 3, so the picker offers 1 and 3.
                        Dictionary<int, string> companies = new Dictionary<int, string>(m_crmCompanies);
                        List<int> all_ids = BusinessLayer.User.GetAllCrmIds(BusinessLayer.Instance.CurrentInstanceID);
                        foreach (int id in all_ids)
                        {
                            if (!iCrmID.HasValue || id != iCrmID.Value)
                            {
                                companies.Remove(id);
                            }
                        }

                        cell.BindList(companies);
                        cell.CRMID = iCrmID;
                    }
                    else
                    {
                        // Records in view state that the CRM picker was hidden for this edit.
                        this.ViewState["IgnoreCRMID"] = true;
                    }
                    break;
                }
            default:
                break;
            }
        }
    }
}
