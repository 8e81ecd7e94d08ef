/*
 * Manages the POP3 or IMAP mail servers held in BusinessLayer.Settings.MailServers. The grid binds
 * to that list, and the update and delete handlers find a server by its grid row index, so the
 * list order and the row order must stay the same. Each change is written through the server's
 * SaveToDB or DeleteFromDB using the page's cmd, and the in-memory list is then changed to match.
 * btnTest_Click can try the add form's settings against the live server before saving, and both
 * the add form and the edit row pick the new-ticket category from CategoriesTable.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	public class AdminPOPServers : HDAdminPage
	{
        #region Variables
        /// <summary>
        /// Holds the test button's caption, read on each load and put back after a test runs.
        /// </summary>
        private string testBtnText;
        /// <summary>
        /// Caches the category table for one request; it stays null until CategoriesTable is first
        /// read.
        /// </summary>
        private DataTable _catTable;

        protected System.Web.UI.ScriptManager ScriptManager1;
        protected System.Web.UI.WebControls.Label lblPOPServers;
        protected System.Web.UI.UpdatePanel UpdatePanel1;
        protected System.Web.UI.WebControls.DataGrid gridServers;
        protected System.Web.UI.UpdatePanel UpdatePanel2;
        protected System.Web.UI.WebControls.RadioButtonList rbType;
        protected System.Web.UI.WebControls.CheckBox cbUseSSL;
        protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected System.Web.UI.WebControls.TextBox tbHostName;
        protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
        protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;
        protected System.Web.UI.WebControls.TextBox tbPort;
        protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator3;
        protected System.Web.UI.WebControls.TextBox tbLogin;
        protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator4;
        protected System.Web.UI.WebControls.TextBox tbPassword;
        protected System.Web.UI.WebControls.Button btnTest;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divTestEmail;
        protected System.Web.UI.WebControls.DropDownList ddlNewTicketCategory;
        protected System.Web.UI.WebControls.Button btnAdd;
        protected System.Web.UI.UpdateProgress UpdateProgress1;
        #endregion
        #region BindingAndGridEvents

        protected void Page_Load(object sender, System.EventArgs e)
        {
            testBtnText = btnTest.Text;
            // Binding happens only on the first request; on postbacks the grid and dropdown are
            // restored from view state, and the handlers rebind after making changes.
            if (!IsPostBack)
            {
                BindServers();
                BindCategories();
            }
        }

        private void BindServers()
        {
            gridServers.DataSource = BusinessLayer.Settings.MailServers;
            gridServers.DataBind();
            // The grid is hidden when no servers are configured.
            gridServers.Visible = (gridServers.Items.Count > 0);
        }

        private void BindCategories()
        {
            ddlNewTicketCategory.DataSource = CategoriesTable;
            ddlNewTicketCategory.DataBind();
        }

        protected void gridServers_EditCommand(object source, DataGridCommandEventArgs e)
        {
            gridServers.EditItemIndex = e.Item.ItemIndex;
            BindServers();
        }

        protected void gridServers_CancelCommand(object source, DataGridCommandEventArgs e)
        {
            gridServers.EditItemIndex = -1;
            BindServers();
        }

        // gets the table of categories (to get more info, like category full name)
        protected DataTable CategoriesTable
        {
            get
            {
                if (_catTable == null)
                {
                    _catTable = new DataTable();
                    // The union puts a row with a null id and an empty name first, so "no
                    // category" can be chosen, because '' sorts ahead of named categories. Names
                    // read "Section / Category", for example "IT / Printers"; ISNULL gives just
                    // the category name when the category has no section.
                    cmd.CommandText = @"SELECT NULL AS CategoryID, '' AS Name
						UNION
							SELECT hdCategories.CategoryID, ISNULL(hdSections.Name + ' / ', '') + hdCategories.Name as Name
							FROM hdCategories
							LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
							WHERE hdCategories.InstanceID=" + BusinessLayer.Instance.CurrentInstanceID + @"
							ORDER BY Name";
                    cn.Open();
                    SqlDataReader dr = cmd.ExecuteReader();
                    _catTable.Load(dr);
                    cn.Close();
                }

                return _catTable;
            }
        }

        protected string GetCategoryNameById(object categoryId)
        {
            // A null or empty id means no category, and null is returned.
            if (categoryId == null || categoryId.ToString() == "")
            {
                return null;
            }

            // Filters on CategoryID and returns column 1, which is Name, from the first match; it
            // returns null when nothing matches.
            DataRow[] rows = CategoriesTable.Select("CategoryID=" + categoryId);
            if (rows.Length > 0)
            {
                return rows[0][1].ToString();
            }

            return null;
        }

        protected void gridServers_UpdateCommand(object source, DataGridCommandEventArgs e)
        {
            // Cells 0 to 2 are plain bound columns whose first control is the TextBox; the
            // remaining inputs are template controls found by their ids.
            TextBox tbGridHostName = e.Item.Cells[0].Controls[0] as TextBox;
            TextBox tbGridPort = e.Item.Cells[1].Controls[0] as TextBox;
            TextBox tbGridLogin = e.Item.Cells[2].Controls[0] as TextBox;
            TextBox tbGridPassword = ((TextBox)e.Item.Cells[3].FindControl("tbPassword"));
            CheckBox cbGridSSL = ((CheckBox)e.Item.Cells[4].FindControl("cbUseSSLEdit"));
            DropDownList ddlGridTicketCategories = ((DropDownList)e.Item.FindControl("ddlCategoriesEdit"));
            CheckBox cbIsImap = (CheckBox)e.Item.FindControl("cbIsImapEdit");

            // The edit row index is used directly as an index into the shared settings list.
            MailServerSettings ms = BusinessLayer.Settings.MailServers[gridServers.EditItemIndex];
            ms.HostName = tbGridHostName.Text;
            // int.Parse throws when the port text is not a number.
            ms.Port = int.Parse(tbGridPort.Text);
            ms.Login = tbGridLogin.Text;
            ms.Password = tbGridPassword.Text;
            ms.UseSSL = cbGridSSL.Checked;
            // An empty selection is the null row from CategoriesTable and is stored as no
            // category.
            ms.NewTicketsCategoryID = ddlGridTicketCategories.SelectedValue == "" ? (int?)null : int.Parse(ddlGridTicketCategories.SelectedValue);
            ms.IsImap = cbIsImap.Checked;
            ms.SaveToDB(cmd);

            gridServers.EditItemIndex = -1;
            BindServers();
        }

        protected void btnAdd_Click(object sender, EventArgs e)
        {
            // An rbType value of "IMAP" sets the IMAP flag; any other value means POP3.
            MailServerSettings ms = new MailServerSettings(
                null,
                tbHostName.Text,
                Int32.Parse(tbPort.Text),
                tbLogin.Text,
                tbPassword.Text,
                cbUseSSL.Checked,
                BusinessLayer.Instance.CurrentInstanceID,
                ddlNewTicketCategory.SelectedValue == "" ? (int?)null : int.Parse(ddlNewTicketCategory.SelectedValue),
                rbType.SelectedValue == "IMAP");

            // The server is saved to the database first and then appended, so its list index
            // matches its new grid row.
            ms.SaveToDB(cmd);
            BusinessLayer.Settings.MailServers.Add(ms);

            BindServers();
        }

        protected void btnTest_Click(object sender, EventArgs e)
        {
            // The result panel is shown whether the test passes or fails, in green on success and
            // red with the full exception text on failure.
            divTestEmail.Visible = true;

            try
            {
                if (rbType.SelectedValue == "IMAP")
                {
                    MailChecker.TestImap(tbHostName.Text, Int32.Parse(tbPort.Text), tbLogin.Text, tbPassword.Text, cbUseSSL.Checked);
                }
                else
                {
                    MailChecker.TestPop3(tbHostName.Text, Int32.Parse(tbPort.Text), tbLogin.Text, tbPassword.Text, cbUseSSL.Checked);
                }

                divTestEmail.InnerHtml = string.Format("Successfully connected to {0} as {1}!" +
                    "<br/>You can save these settings now.", tbHostName.Text, tbLogin.Text);
                divTestEmail.Style["color"] = "Green";
            }
            catch (Exception ex)
            {
                divTestEmail.InnerHtml = "<b>ERROR connecting to server</b>:<br><br>";
                divTestEmail.InnerHtml += ex.ToString();
                divTestEmail.Style["color"] = "Red";
            }

            btnTest.Text = testBtnText;
        }

        protected void gridServers_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            if (e.CommandName == "Delete")
            {
                // The database row is deleted first, then the same index is removed from the list,
                // which keeps the list and grid rows aligned.
                MailServerSettings ms = BusinessLayer.Settings.MailServers[e.Item.ItemIndex];
                ms.DeleteFromDB(cmd);
                BusinessLayer.Settings.MailServers.RemoveAt(e.Item.ItemIndex);
                BindServers();
            }
        }

        protected void gridServers_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            if (e.Item.ItemType == ListItemType.EditItem)
            {
                DropDownList ddlGridTicketCategories = ((DropDownList)e.Item.FindControl("ddlCategoriesEdit"));
                MailServerSettings ms = (MailServerSettings)e.Item.DataItem;
                // The edit row's dropdown is bound and then preselected; a null category turns
                // into "", which selects the empty row, while a stored id that is not in the list
                // makes SelectedValue throw.
                ddlGridTicketCategories.DataBind();
                ddlGridTicketCategories.SelectedValue = ms.NewTicketsCategoryID.ToString();
            }
        }
        #endregion
    }
}
