<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Assets.aspx.cs" Inherits="HelpDesk.Assets" MasterPageFile="~/HelpDeskMaster.Master" Title="Assets" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2>Assets</h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <Triggers>
            <asp:PostBackTrigger ControlID="btnExportToCSV" />
        </Triggers>
        <ContentTemplate>
            <table id="tblFilter" runat="server">
                <tr>
                    <td><asp:Label ID="lblType" runat="server" Text="Type" /><br /><asp:DropDownList ID="ddlTypesFilter" runat="server" /></td>
                    <td><asp:Label ID="lblManufacturer" runat="server" Text="Manufacturer" /><br /><asp:DropDownList ID="ddlManufacturersFilter" runat="server" /></td>
                    <td><asp:Label ID="lblSupplier" runat="server" Text="Supplier" /><br /><asp:DropDownList ID="ddlSuppliersFilter" runat="server" /></td>
                    <td><asp:Label ID="lblName" runat="server" Text="Model name" /><br /><asp:TextBox ID="tbNameFilter" runat="server" /></td>
                    <td><asp:Label ID="lblLocationFilter" runat="server" Text="Location" /><br /><asp:TextBox ID="tbLocationFilter" runat="server" /></td>
                    <td><br /><asp:Button ID="btnFilter" runat="server" Text="Filter" OnClick="btnFilter_Click" CausesValidation="false" /></td>
                </tr>
            </table>
            <asp:DataGrid ID="gridAssets" runat="server" AutoGenerateColumns="false" CssClass="sortable"
                OnEditCommand="gridAssets_EditCommand" OnCancelCommand="gridAssets_CancelCommand"
                OnUpdateCommand="gridAssets_UpdateCommand" OnItemDataBound="gridAssets_ItemDataBound">
                <Columns>
                    <asp:BoundColumn DataField="ItemID" HeaderText="ID" ReadOnly="true" />
                    <asp:TemplateColumn HeaderText="Type">
                        <ItemTemplate><%# Eval("Type") %></ItemTemplate>
                        <EditItemTemplate><asp:DropDownList ID="ddlTypesEdit" runat="server" DataSource='<%# TypesDataTable %>' DataTextField="Name" DataValueField="TypeID" /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:BoundColumn DataField="ModelName" HeaderText="Model name" />
                    <asp:TemplateColumn HeaderText="Manufacturer">
                        <ItemTemplate><%# Eval("Manufacturer") %></ItemTemplate>
                        <EditItemTemplate><asp:DropDownList ID="ddlManufacturersEdit" runat="server" DataSource='<%# ManufacturersDataTable %>' DataTextField="Name" DataValueField="ManufacturerID" /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn HeaderText="Supplier">
                        <ItemTemplate><%# Eval("Supplier") %></ItemTemplate>
                        <EditItemTemplate><asp:DropDownList ID="ddlSuppliersEdit" runat="server" DataSource='<%# SuppliersDataTable %>' DataTextField="Name" DataValueField="SupplierID" /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn HeaderText="Quantity">
                        <ItemTemplate><%# Eval("Quantity") %></ItemTemplate>
                        <EditItemTemplate><asp:TextBox ID="tbQuantity" runat="server" Text='<%# Eval("Quantity") %>' Columns="4" /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:BoundColumn DataField="SerialNumber" HeaderText="Serial number" />
                    <asp:BoundColumn DataField="Location" HeaderText="Location" />
                    <asp:BoundColumn DataField="Comments" HeaderText="Comments" />
                    <asp:EditCommandColumn EditText="edit" UpdateText="save" CancelText="cancel" />
                    <asp:TemplateColumn>
                        <HeaderTemplate><asp:Button ID="btnDel" runat="server" Text="Delete checked" OnClick="btnDel_Click" CausesValidation="false" /></HeaderTemplate>
                        <ItemTemplate><input type="checkbox" name="cbDel<%# Eval("ItemID") %>" value="1" /></ItemTemplate>
                    </asp:TemplateColumn>
                </Columns>
            </asp:DataGrid>
            <asp:Button ID="btnExportToCSV" runat="server" Text="Export to CSV" OnClick="btnExportToCSV_Click" CausesValidation="false" />
        </ContentTemplate>
    </asp:UpdatePanel>
    <h3>Add an asset</h3>
    <asp:UpdatePanel ID="UpdatePanel2" runat="server">
        <ContentTemplate>
            <table>
                <tr>
                    <td><asp:Label ID="lblTypeNew" runat="server" Text="Type" /></td>
                    <td><asp:DropDownList ID="ddlTypesNew" runat="server" /> <asp:TextBox ID="tbNewType" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblManufacturerNew" runat="server" Text="Manufacturer" /></td>
                    <td><asp:DropDownList ID="ddlManufacturersNew" runat="server" /> <asp:TextBox ID="tbNewManufacturer" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblSupplierNew" runat="server" Text="Supplier" /></td>
                    <td><asp:DropDownList ID="ddlSuppliersNew" runat="server" /> <asp:TextBox ID="tbNewSupplier" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblModelName" runat="server" Text="Model name" /></td>
                    <td><asp:TextBox ID="tbModelName" runat="server" />
                        <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="tbModelName" ValidationGroup="add" Text="*" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblQuantity" runat="server" Text="Quantity" /></td>
                    <td><asp:TextBox ID="tbQuantity" runat="server" />
                        <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="tbQuantity" ValidationGroup="add" Text="*" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblSerialNumber" runat="server" Text="Serial number" /></td>
                    <td><asp:TextBox ID="tbNewSerialNumber" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblLocation" runat="server" Text="Location" /></td>
                    <td><asp:TextBox ID="tbNewLocation" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblComments" runat="server" Text="Comments" /></td>
                    <td><asp:TextBox ID="tbNewComments" runat="server" TextMode="MultiLine" /></td>
                </tr>
            </table>
            <asp:Button ID="btnAdd" runat="server" Text="Add" OnClick="btnAdd_Click" ValidationGroup="add" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
