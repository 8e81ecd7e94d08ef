<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminEditCustomField.aspx.cs" Inherits="HelpDesk.AdminEditCustomField" MasterPageFile="~/HelpDeskMaster.Master" Title="Edit custom field" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="AdminCustomFields.aspx"><asp:Label ID="lblCustomFields" runat="server" Text="Custom Ticket Fields" /></a> /
        <asp:Label ID="lblEdit" runat="server" Text="Edit" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr><td><asp:Label ID="lblName" runat="server" Text="Name" /></td><td><asp:TextBox ID="tbName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblType" runat="server" Text="Type" /></td><td>
            <asp:DropDownList ID="ddlType" runat="server">
                <asp:ListItem Value="1">text</asp:ListItem>
                <asp:ListItem Value="2">date</asp:ListItem>
                <asp:ListItem Value="3">drop-down list</asp:ListItem>
                <asp:ListItem Value="4">checkbox</asp:ListItem>
            </asp:DropDownList>
            <asp:Button ID="btnEditOptions" runat="server" Text="Edit options" OnClick="btnEditOptions_Click" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbTechOnly" runat="server" Text="For technicians only" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbMandatory" runat="server" Text="Mandatory" /></td></tr>
        <tr><td><asp:Label ID="lblOrderBy" runat="server" Text="Order" /></td><td><asp:TextBox ID="tbOrderBy" runat="server" Columns="4" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" /></td></tr>
    </table>
</asp:Content>
