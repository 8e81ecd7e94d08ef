namespace HelpDesk
{
    public partial class Assets
    {
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.HtmlControls.HtmlTable tblFilter;
        protected global::System.Web.UI.WebControls.Label lblType;
        protected global::System.Web.UI.WebControls.DropDownList ddlTypesFilter;
        protected global::System.Web.UI.WebControls.Label lblManufacturer;
        protected global::System.Web.UI.WebControls.DropDownList ddlManufacturersFilter;
        protected global::System.Web.UI.WebControls.Label lblSupplier;
        protected global::System.Web.UI.WebControls.DropDownList ddlSuppliersFilter;
        protected global::System.Web.UI.WebControls.Label lblName;
        protected global::System.Web.UI.WebControls.TextBox tbNameFilter;
        protected global::System.Web.UI.WebControls.Label lblLocationFilter;
        protected global::System.Web.UI.WebControls.TextBox tbLocationFilter;
        protected global::System.Web.UI.WebControls.Button btnFilter;
        protected global::System.Web.UI.WebControls.DataGrid gridAssets;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::System.Web.UI.WebControls.Label lblTypeNew;
        protected global::System.Web.UI.WebControls.DropDownList ddlTypesNew;
        protected global::System.Web.UI.WebControls.TextBox tbNewType;
        protected global::System.Web.UI.WebControls.Label lblManufacturerNew;
        protected global::System.Web.UI.WebControls.DropDownList ddlManufacturersNew;
        protected global::System.Web.UI.WebControls.TextBox tbNewManufacturer;
        protected global::System.Web.UI.WebControls.Label lblSupplierNew;
        protected global::System.Web.UI.WebControls.DropDownList ddlSuppliersNew;
        protected global::System.Web.UI.WebControls.TextBox tbNewSupplier;
        protected global::System.Web.UI.WebControls.Label lblModelName;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected global::System.Web.UI.WebControls.TextBox tbModelName;
        protected global::System.Web.UI.WebControls.Label lblQuantity;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
        protected global::System.Web.UI.WebControls.TextBox tbQuantity;
        protected global::System.Web.UI.WebControls.Label lblSerialNumber;
        protected global::System.Web.UI.WebControls.TextBox tbNewSerialNumber;
        protected global::System.Web.UI.WebControls.Label lblLocation;
        protected global::System.Web.UI.WebControls.TextBox tbNewLocation;
        protected global::System.Web.UI.WebControls.Label lblComments;
        protected global::System.Web.UI.WebControls.TextBox tbNewComments;
        protected global::System.Web.UI.WebControls.Button btnAdd;
        protected global::System.Web.UI.WebControls.Button btnExportToCSV;
    }
}
