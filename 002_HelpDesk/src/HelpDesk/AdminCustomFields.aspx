<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminCustomFields.aspx.cs" Inherits="HelpDesk.AdminCustomFields" MasterPageFile="~/HelpDeskMaster.Master" Title="Custom Ticket Fields" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblCustomFields" runat="server" Text="Custom Ticket Fields" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:DataGrid ID="gridCustomFields" runat="server" AutoGenerateColumns="false"
        OnItemCommand="gridCustomFields_ItemCommand" OnItemDataBound="gridCustomFields_ItemDataBound">
        <Columns>
            <asp:HyperLinkColumn DataTextField="FieldName" DataNavigateUrlField="FieldID" DataNavigateUrlFormatString="AdminEditCustomField.aspx?FieldID={0}" HeaderText="Name" />
            <asp:TemplateColumn HeaderText="Type">
                <ItemTemplate><%# (HelpDesk.BusinessLayer.CustomFieldType)Convert.ToInt32(Eval("Type")) %></ItemTemplate>
            </asp:TemplateColumn>
            <asp:TemplateColumn HeaderText="For technicians only">
                <ItemTemplate><%# (bool)Eval("ForTechsOnly") ? "yes" : "" %></ItemTemplate>
            </asp:TemplateColumn>
            <asp:BoundColumn DataField="OrderByNumber" HeaderText="Order" />
            <asp:ButtonColumn CommandName="Delete" Text="Delete" />
        </Columns>
    </asp:DataGrid>

    <h3><asp:Label ID="lblCreateNew" runat="server" Text="New field" /></h3>
    <table>
        <tr><td>Name</td><td><asp:TextBox ID="tbFieldName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblType" runat="server" Text="Type" /></td><td>
            <asp:DropDownList ID="ddlType" runat="server">
                <asp:ListItem Value="1">text</asp:ListItem>
                <asp:ListItem Value="2">date</asp:ListItem>
                <asp:ListItem Value="3">drop-down list</asp:ListItem>
                <asp:ListItem Value="4">checkbox</asp:ListItem>
            </asp:DropDownList></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbTechOnly" runat="server" Text="For technicians only" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbMandatory" runat="server" Text="Mandatory" /></td></tr>
        <tr><td><asp:Label ID="lblOrderBy" runat="server" Text="Order" /></td><td><asp:TextBox ID="tbOrderBy" runat="server" Columns="4" Text="0" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnAddField" runat="server" Text="Add" OnClick="btnAddField_Click" /></td></tr>
    </table>
</asp:Content>
