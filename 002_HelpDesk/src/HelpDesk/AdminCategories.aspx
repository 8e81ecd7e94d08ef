<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PageCategoriesAdmin.aspx.cs" Inherits="HelpDesk.AdminCategories" MasterPageFile="~/HelpDeskMaster.Master" Title="Categories" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblCategories" runat="server" Text="Categories" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p><asp:Label ID="lblPrompt" runat="server" Text="Click a category to edit it and choose who may see its tickets." /></p>
    <asp:DataGrid ID="gridCategories" runat="server" AutoGenerateColumns="false"
        OnItemCommand="gridCategories_ItemCommand" OnItemDataBound="gridCategories_ItemDataBound">
        <Columns>
            <asp:BoundColumn DataField="CategoryID" HeaderText="ID" />
            <asp:HyperLinkColumn DataTextField="Name" DataNavigateUrlField="CategoryID" DataNavigateUrlFormatString="AdminEditCategory.aspx?CategoryID={0}" HeaderText="Category" />
            <asp:HyperLinkColumn Text="Edit" DataNavigateUrlField="CategoryID" DataNavigateUrlFormatString="AdminEditCategory.aspx?CategoryID={0}" />
            <asp:ButtonColumn CommandName="MoveUp" Text="up" />
            <asp:ButtonColumn CommandName="MoveDown" Text="down" />
            <asp:ButtonColumn CommandName="Delete" Text="Delete" />
        </Columns>
    </asp:DataGrid>
    <p><asp:Label ID="lblCreateNew" runat="server" Text="New category:" />
        <asp:TextBox ID="tbCatName" runat="server" />
        <asp:Button ID="btnAddCat" runat="server" Text="Add" OnClick="btnAddCat_Click" /></p>

    <h3>Sections</h3>
    <asp:DataGrid ID="gridSections" runat="server" AutoGenerateColumns="false"
        OnItemCommand="gridSections_ItemCommand" OnItemDataBound="gridSections_ItemDataBound">
        <Columns>
            <asp:BoundColumn DataField="SectionID" HeaderText="ID" />
            <asp:HyperLinkColumn DataTextField="Name" DataNavigateUrlField="SectionID" DataNavigateUrlFormatString="AdminEditSection.aspx?SectionID={0}" HeaderText="Section" />
            <asp:ButtonColumn CommandName="MoveUp" Text="up" />
            <asp:ButtonColumn CommandName="MoveDown" Text="down" />
            <asp:ButtonColumn CommandName="Delete" Text="Delete" />
        </Columns>
    </asp:DataGrid>
    <p><asp:Label ID="Label1" runat="server" Text="New section:" />
        <asp:TextBox ID="tbSectionName" runat="server" />
        <asp:Button ID="btnAddSection" runat="server" Text="Add" OnClick="btnAddSection_Click" /></p>
</asp:Content>
