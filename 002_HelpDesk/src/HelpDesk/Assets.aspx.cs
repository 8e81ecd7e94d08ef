/*
 * Lists, filters, edits, adds, deletes and exports as CSV the asset rows of the current instance.
 * Page_Load fills three pairs of lookup drop-downs (type, manufacturer, supplier) and the grid
 * only on first load, and later requests rely on view state plus the event handlers' own rebinds.
 * Lookup tables load lazily through cached properties. BindAssets builds one query from the filter
 * controls, using the connection and command inherited from the base page, then either binds the
 * grid or writes CSV and ends the response. Every grid and button handler changes data or the edit
 * index first and rebinds afterwards.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HelpDesk
{
    public partial class Assets : HelpDesk.HDSortablePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The three new-name text boxes are set read-only on every request, so no lookup name
            // can be typed into them.
            ActiveMenuElement = MenuElements.Assets;
            tbNewManufacturer.ReadOnly = true;
            tbNewType.ReadOnly = true;
            tbNewSupplier.ReadOnly = true;

            // Binding only on first load matters because rebinding on a postback would clear the
            // drop-downs before the click handlers read the user's filter and add selections.
            if (!IsPostBack)
            {
                BindEverything();
            }
        }

        private void BindEverything()
        {
            BindTypesDropDowns();
            BindSuppliersDropDowns();
            BindManufacturersDropDowns();
            BindAssets();
        }

        /// <summary>
        /// The table is fetched on first access and kept in _typesDataTable, so the query runs at
        /// most once per page instance, that is, once per request.
        /// </summary>
        protected System.Data.DataTable TypesDataTable
        {
            get
            {
                if (_typesDataTable == null)
                {
                    _typesDataTable = HelpDesk.BusinessLayer.Assets.GetAssetTypes();
                }
                return _typesDataTable;
            }
        }

        protected System.Data.DataTable ManufacturersDataTable
        {
            get
            {
                if (_manufacturersDataTable == null)
                {
                    _manufacturersDataTable = HelpDesk.BusinessLayer.Assets.GetAssetManufacturers();
                }
                return _manufacturersDataTable;
            }
        }

        protected System.Data.DataTable SuppliersDataTable
        {
            get
            {
                if (_suppliersDataTable == null)
                {
                    _suppliersDataTable = HelpDesk.BusinessLayer.Assets.GetAssetSuppliers();
                }
                return _suppliersDataTable;
            }
        }

        /// <summary>
        /// The filter list starts with a blank item of value "0", which BindAssets reads as no
        /// filter. The add list has no blank item, so its first real type is preselected, and it
        /// ends with a grey "-1" item that btnAdd_Click refuses.
        /// </summary>
        private void BindTypesDropDowns()
        {
            ddlTypesFilter.Items.Clear();
            ddlTypesFilter.Items.Add(new ListItem("", "0"));
            ddlTypesNew.Items.Clear();
            foreach (System.Data.DataRow dr in TypesDataTable.Rows)
            {
                ddlTypesFilter.Items.Add(new ListItem(dr["Name"].ToString(), dr["TypeID"].ToString()));
                ddlTypesNew.Items.Add(new ListItem(dr["Name"].ToString(), dr["TypeID"].ToString()));
            }
            ListItem item = new ListItem("add new (disabled in demo)...", "-1");
            item.Attributes["style"] = "color:grey";
            ddlTypesNew.Items.Add(item);

        }

        /// <summary>
        /// Same layout as the type lists: a blank "0" item for filtering and a trailing "-1" item
        /// on the add list.
        /// </summary>
        private void BindManufacturersDropDowns()
        {
            ddlManufacturersFilter.Items.Clear();
            ddlManufacturersFilter.Items.Add(new ListItem("", "0"));
            ddlManufacturersNew.Items.Clear();
            foreach (System.Data.DataRow dr in ManufacturersDataTable.Rows)
            {
                ddlManufacturersFilter.Items.Add(new ListItem(dr["Name"].ToString(), dr["ManufacturerID"].ToString()));
                ddlManufacturersNew.Items.Add(new ListItem(dr["Name"].ToString(), dr["ManufacturerID"].ToString()));
            }
            ListItem item = new ListItem("add new (disabled in demo)...", "-1");
            item.Attributes["style"] = "color:grey";
            ddlManufacturersNew.Items.Add(item);
        }

        /// <summary>
        /// Same layout for suppliers, keyed by SupplierID.
        /// </summary>
        private void BindSuppliersDropDowns()
        {
            ddlSuppliersFilter.Items.Clear();
            ddlSuppliersFilter.Items.Add(new ListItem("", "0"));
            ddlSuppliersNew.Items.Clear();
            foreach (System.Data.DataRow dr in SuppliersDataTable.Rows)
            {
                ddlSuppliersFilter.Items.Add(new ListItem(dr["Name"].ToString(), dr["SupplierID"].ToString()));
                ddlSuppliersNew.Items.Add(new ListItem(dr["Name"].ToString(), dr["SupplierID"].ToString()));
            }
            ListItem item = new ListItem("add new (disabled in demo)...", "-1");
            item.Attributes["style"] = "color:grey";
            ddlSuppliersNew.Items.Add(item);
        }

        /// <summary>
        /// The inner joins drop any asset whose type, manufacturer or supplier ID has no matching
        /// lookup row. Each active filter appends one AND clause. Drop-down IDs are appended as
        /// parsed integers, while name and location go in as LIKE parameters wrapped in %. For
        /// example, "lap" becomes "%lap%" and matches "Laptop". isFiltered records whether any
        /// filter narrowed the query.
        /// </summary>
        private void BindAssets(bool csv = false)
        {
            cn.Open();
            // Leftover parameters from earlier use of the shared command are cleared so that
            // @InstanceID and the optional LIKE parameters are not added twice.
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT hdAssets.ItemID, hdAssets.ModelName, hdAssets.Quantity, hdAssets.SerialNumber, hdAssets.Location, hdAssets.Comments,\r\n                hdAssetManufacturers.Name as Manufacturer, hdAssets.ManufacturerID,\r\n                hdAssetSuppliers.Name as Supplier, hdAssets.SupplierID,\r\n                hdAssetTypes.Name as Type, hdAssets.TypeID\r\n                FROM hdAssets\r\n                INNER JOIN hdAssetManufacturers ON hdAssets.ManufacturerID = hdAssetManufacturers.ManufacturerID\r\n                INNER JOIN hdAssetSuppliers ON hdAssets.SupplierID = hdAssetSuppliers.SupplierID\r\n                INNER JOIN hdAssetTypes ON hdAssets.TypeID = hdAssetTypes.TypeID\r\n                WHERE hdAssets.InstanceID=@InstanceID";
            cmd.Parameters.AddWithValue("@InstanceID", HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
            bool isFiltered = false;
            // A value of "0" is the blank item, meaning this filter is off.
            if (ddlTypesFilter.SelectedValue != "0")
            {
                isFiltered = true;
                cmd.CommandText += " AND hdAssets.TypeID=" + int.Parse(ddlTypesFilter.SelectedValue);
            }
            if (ddlManufacturersFilter.SelectedValue != "0")
            {
                isFiltered = true;
                cmd.CommandText += " AND hdAssets.ManufacturerID=" + int.Parse(ddlManufacturersFilter.SelectedValue);
            }
            if (ddlSuppliersFilter.SelectedValue != "0")
            {
                isFiltered = true;
                cmd.CommandText += " AND hdAssets.SupplierID=" + int.Parse(ddlSuppliersFilter.SelectedValue);
            }
            if (tbNameFilter.Text.Trim().Length > 0)
            {
                isFiltered = true;
                cmd.Parameters.AddWithValue("@ModelName", "%" + tbNameFilter.Text.Trim() + "%");
                cmd.CommandText += " AND hdAssets.ModelName LIKE @ModelName";
            }
            if (tbLocationFilter.Text.Trim().Length > 0)
            {
                isFiltered = true;
                cmd.Parameters.AddWithValue("@Location", "%" + tbLocationFilter.Text.Trim() + "%");
                cmd.CommandText += " AND hdAssets.Location LIKE @Location";
            }
            // The same reader feeds either the grid or the CSV writer, and it can be read only
            // once, forward.
            System.Data.SqlClient.SqlDataReader sqlDataReader = cmd.ExecuteReader();
            if (!csv)
            {
                gridAssets.DataSource = sqlDataReader;
                gridAssets.DataBind();
            }
            else if (sqlDataReader.HasRows)
            {
                // In CSV mode with at least one row, buffered output is discarded and replaced by
                // an attachment named assets.csv. The header row lists nine column names.
                Response.Clear();
                Response.ContentType = "text/csv";
                Response.AddHeader("Content-Disposition", "attachment;filename=assets.csv");
                string text = string.Join(",", new string[9]
				{
					"ModelName",
					"Quantity",
					"SerialNumber",
					"Location",
					"Comments",
					"Manufacturer",
					"ManufacturerID",
					"Supplier",
					"Type"
				});
                Response.Write(text);
                Response.Write("\r\n");
                while (sqlDataReader.Read())
                {
                    // Each field passes through ToCsvField before joining, while the header row is
                    // written raw. Every line ends in CRLF.
                    text = string.Join(",", new string[9]
					{
						sqlDataReader["ModelName"].ToString(),
						sqlDataReader["Quantity"].ToString(),
						sqlDataReader["SerialNumber"].ToString(),
						sqlDataReader["Location"].ToString(),
						sqlDataReader["Comments"].ToString(),
						sqlDataReader["Manufacturer"].ToString(),
						sqlDataReader["ManufacturerID"].ToString(),
						sqlDataReader["Supplier"].ToString(),
						sqlDataReader["Type"].ToString()
					}.Select(field => NorviNix.StringUtils.ToCsvField(field)));
                    Response.Write(text);
                    Response.Write("\r\n");
                }
            }
            // The reader and connection are closed before Response.End, because End aborts the
            // request thread and no code after it runs.
            sqlDataReader.Close();
            cn.Close();
            if (csv)
            {
                Response.End();
                return;
            }
            // The grid, filter table and export button show when the query returned rows or a
            // filter is active. With no rows and no filter all three are hidden. An empty filtered
            // result keeps the filter visible so it can be changed back.
            gridAssets.Visible = tblFilter.Visible = (btnExportToCSV.Visible = ((gridAssets.Items.Count > 0) ? true : isFiltered));
        }

        protected void btnExportToCSV_Click(object sender, EventArgs e)
        {
            BindAssets(true);
        }

        protected void gridAssets_EditCommand(object source, DataGridCommandEventArgs e)
        {
            // The index is a position in the current filtered result. The rebind must therefore
            // use the same filters, which persist in view state, so the same row renders in edit
            // mode. gridAssets_ItemDataBound then fills its drop-downs.
            gridAssets.EditItemIndex = e.Item.ItemIndex;
            BindAssets();
        }

        protected void gridAssets_CancelCommand(object source, DataGridCommandEventArgs e)
        {
            // An index of -1 leaves edit mode.
            gridAssets.EditItemIndex = -1;
            BindAssets();
        }

        protected void gridAssets_UpdateCommand(object source, DataGridCommandEventArgs e)
        {
            // Edited values are read by cell position: cells 2, 6, 7 and 8 hold generated text
            // boxes, and cell 0 holds the item ID as plain text. Moving grid columns in markup
            // shifts these indexes. Quantity and the three drop-downs are found by control ID
            // inside template columns.
            TextBox tbModelName = e.Item.Cells[2].Controls[0] as TextBox;
            TextBox tbQuantity = e.Item.FindControl("tbQuantity") as TextBox;
            TextBox tbSerialNumber = e.Item.Cells[6].Controls[0] as TextBox;
            TextBox tbLocation = e.Item.Cells[7].Controls[0] as TextBox;
            TextBox tbComments = e.Item.Cells[8].Controls[0] as TextBox;
            DropDownList ddlTypes = e.Item.FindControl("ddlTypesEdit") as DropDownList;
            DropDownList ddlManufacturers = e.Item.FindControl("ddlManufacturersEdit") as DropDownList;
            DropDownList ddlSuppliers = e.Item.FindControl("ddlSuppliersEdit") as DropDownList;
            int itemID = int.Parse(e.Item.Cells[0].Text);
            int typeID = int.Parse(ddlTypes.SelectedItem.Value);
            int manufacturerID = int.Parse(ddlManufacturers.SelectedValue);
            int supplierID = int.Parse(ddlSuppliers.SelectedValue);
            // int.Parse throws FormatException on an empty or non-numeric quantity, and then
            // nothing is saved.
            int quantity = int.Parse(tbQuantity.Text);
            HelpDesk.BusinessLayer.Assets.UpdateAssetItem(itemID, tbModelName.Text, manufacturerID, typeID, supplierID, quantity, tbSerialNumber.Text, tbLocation.Text, tbComments.Text);
            gridAssets.EditItemIndex = -1;
            BindAssets();
        }

        protected void btnFilter_Click(object sender, EventArgs e)
        {
            BindAssets();
        }

        protected void btnAdd_Click(object sender, EventArgs e)
        {
            // Adding stops silently when any of the three add lists has its "-1" item selected.
            if (ddlTypesNew.SelectedValue == "-1" || ddlSuppliersNew.SelectedValue == "-1" || ddlManufacturersNew.SelectedValue == "-1")
            {
                return; // right now adding new types/manufacturers/suppliers is disabled
            }

            int typeID, manufacturerID, supplierID;

            if (ddlTypesNew.SelectedValue == "-1")
            {
                // add a new type
                string typeName = tbNewType.Text;
                if (typeName.Trim().Length == 0)
                {
                    return;
                }
                typeID = HelpDesk.BusinessLayer.Assets.AddType(typeName);
            }
            else
            {
                typeID = int.Parse(ddlTypesNew.SelectedValue);
            }

            if (ddlManufacturersNew.SelectedValue == "-1")
            {
                // add a new manufacturer
                string manufacturerName = tbNewManufacturer.Text;
                if (manufacturerName.Trim().Length == 0)
                {
                    return;
                }
                manufacturerID = HelpDesk.BusinessLayer.Assets.AddManufacturer(manufacturerName);
            }
            else
            {
                manufacturerID = int.Parse(ddlManufacturersNew.SelectedValue);
            }

            if (ddlSuppliersNew.SelectedValue == "-1")
            {
                // add a new supplier
                string supplierName = tbNewSupplier.Text;
                if (supplierName.Trim().Length == 0)
                {
                    return;
                }
                supplierID = HelpDesk.BusinessLayer.Assets.AddSupplier(supplierName);
            }
            else
            {
                supplierID = int.Parse(ddlSuppliersNew.SelectedValue);
            }

            // int.Parse throws FormatException on an empty or non-numeric quantity before
            // AddAssetItem runs.
            int amount = int.Parse(tbQuantity.Text);
            HelpDesk.BusinessLayer.Assets.AddAssetItem(tbModelName.Text, manufacturerID, typeID, supplierID, amount, tbNewSerialNumber.Text, tbNewLocation.Text, tbNewComments.Text);

            // Only the model name and quantity are cleared, so serial number, location and
            // comments keep their text. BindEverything then rebuilds every list, which resets the
            // filter drop-downs to their blank "0" item. The name and location filter boxes keep
            // their text.
            tbModelName.Text = "";
            tbQuantity.Text = "";

            BindEverything();
        }

        protected void btnDel_Click(object sender, EventArgs e)
        {

            // Deletions are read from raw posted form fields rather than controls. For example, a
            // checked box for item 42 posts cbDel42=1. Header, footer and the row in edit mode
            // (ItemType EditItem) are skipped.
            foreach (DataGridItem dgItem in gridAssets.Items)
            {
                if (dgItem.ItemType != ListItemType.Item && dgItem.ItemType != ListItemType.AlternatingItem) continue;

                int itemID = int.Parse(dgItem.Cells[0].Text);
                if (Request.Form["cbDel" + itemID] == "1")
                {
                    HelpDesk.BusinessLayer.Assets.DeleteAsset(itemID);
                }
            }
            // The rebind uses the current filters and shows the remaining rows.
            BindAssets();
        }

        protected void gridAssets_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            // This runs only for the row in edit mode. Its three drop-downs are bound and
            // preselected with the record's current IDs. DataItem is a DbDataRecord because the
            // grid is bound to a SqlDataReader, so any other data source would make these casts
            // fail. Setting SelectedValue throws if the ID is not among the bound items.
            if (e.Item.ItemType == ListItemType.EditItem)
            {
                DataGridItem dgItem = e.Item;

                DropDownList ddlTypes = dgItem.FindControl("ddlTypesEdit") as DropDownList;
                DropDownList ddlManufacturers = dgItem.FindControl("ddlManufacturersEdit") as DropDownList;
                DropDownList ddlSuppliers = dgItem.FindControl("ddlSuppliersEdit") as DropDownList;

                ddlTypes.DataBind();
                ddlTypes.SelectedValue = ((System.Data.Common.DbDataRecord)e.Item.DataItem)["TypeID"].ToString();
                ddlManufacturers.DataBind();
                ddlManufacturers.SelectedValue = ((System.Data.Common.DbDataRecord)e.Item.DataItem)["ManufacturerID"].ToString();
                ddlSuppliers.DataBind();
                ddlSuppliers.SelectedValue = ((System.Data.Common.DbDataRecord)e.Item.DataItem)["SupplierID"].ToString();
            }
        }

        /// <summary>
        /// These are the caches behind the lazy properties. Null means the table has not been
        /// loaded in this request.
        /// </summary>
        private System.Data.DataTable _typesDataTable = null;
        private System.Data.DataTable _manufacturersDataTable = null;
        private System.Data.DataTable _suppliersDataTable = null;
    }
}
