<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminCustomFieldOptions.aspx.cs" Inherits="HelpDesk.AdminCustomFieldOptions" MasterPageFile="~/HelpDeskMaster.Master" Title="Custom field options" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="AdminCustomFields.aspx"><asp:Label ID="lblCustomFields" runat="server" Text="Custom Ticket Fields" /></a> /
        <a href="AdminEditCustomField.aspx?FieldID=<%= _fieldId %>"><asp:Label ID="lblEdit" runat="server" Text="Edit" /></a> /
        <asp:Label ID="lblEditFieldOptions" runat="server" Text="Options" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:DataGrid ID="gridOptions" runat="server" AutoGenerateColumns="false"
        OnItemCommand="gridOptions_ItemCommand" OnItemDataBound="gridOptions_ItemDataBound">
        <Columns>
            <asp:BoundColumn DataField="OptionValue" HeaderText="Option" />
            <asp:EditCommandColumn EditText="Edit" UpdateText="Update" CancelText="Cancel" />
            <asp:ButtonColumn CommandName="Delete" Text="Delete" />
        </Columns>
    </asp:DataGrid>
    <p><asp:Label ID="lblCreateNew" runat="server" Text="New option:" />
        <asp:TextBox ID="tbOptionValue" runat="server" />
        <asp:Button ID="btnAddOption" runat="server" Text="Add" OnClick="btnAddOption_Click" /></p>
</asp:Content>
