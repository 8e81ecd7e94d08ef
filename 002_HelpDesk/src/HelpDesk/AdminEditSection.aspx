<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminEditSection.aspx.cs" Inherits="HelpDesk.AdminEditSection" MasterPageFile="~/HelpDeskMaster.Master" Title="Edit section" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="AdminCategories.aspx"><asp:Label ID="lblCategories" runat="server" Text="Categories" /></a> /
        <asp:Label ID="lblEdit" runat="server" Text="Edit section" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p><asp:Label ID="lblName" runat="server" Text="Name" />
        <asp:TextBox ID="tbName" runat="server" />
        <asp:Button ID="btnRename" runat="server" Text="Rename" OnClick="btnRename_Click" /></p>
</asp:Content>
