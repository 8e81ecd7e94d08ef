<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="SearchKB.cs" Inherits="HelpDesk.SearchKB" MasterPageFile="~/HelpDeskMaster.Master" Title="Search the Knowledge Base" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="Search the Knowledge Base" /></h2>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr>
            <td><asp:Label ID="Label5" runat="server" Text="Keywords" AssociatedControlID="tbKeywords" /></td>
            <td><asp:TextBox ID="tbKeywords" runat="server" Columns="50" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblCateg" runat="server" Text="Category" AssociatedControlID="ddlCategory" /></td>
            <td><asp:DropDownList ID="ddlCategory" runat="server" /></td>
        </tr>
        <tr>
            <td></td>
            <td><asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" /></td>
        </tr>
    </table>
    <asp:DataGrid ID="gridIssues" runat="server" CssClass="sortable" />
</asp:Content>
