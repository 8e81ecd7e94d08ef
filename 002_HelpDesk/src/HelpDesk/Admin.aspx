<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Admin.aspx.cs" Inherits="HelpDesk.Admin" MasterPageFile="~/HelpDeskMaster.Master" Title="Administration" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblAdministration" runat="server" Text="Administration" /></h2>
    <a id="lnkUpgrade" runat="server" href="http://updates.example/">A new version is available</a>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <ul>
        <li><a href="AdminSettings.aspx"><asp:Label ID="lnkSettings" runat="server" Text="General Settings" /></a> -
            <asp:Label ID="lblSettings" runat="server" Text="Edit main setting of your helpdesk" /></li>
        <li><a href="AdminEmail.aspx">Email Settings</a> - notifications, outgoing mail (SMTP) and templates</li>
        <li><a href="AdminPOPServers.aspx">Incoming mail servers</a> - POP3 and IMAP mailboxes that new tickets are fetched from</li>
        <li><a href="AdminCategories.aspx"><asp:Label ID="lnkCategories" runat="server" Text="Categories" /></a> -
            <asp:Label ID="lblCategories" runat="server" Text="Categories and sections of tickets, and who may see them" /></li>
        <li><a href="Admin/Users"><asp:Label ID="lnkUsers" runat="server" Text="Users" /></a> -
            <asp:Label ID="lblUsers" runat="server" Text="Create technicians, administrators, regular users and manage their rights" /></li>
        <li><a href="AdminCustomStatuses.aspx"><asp:Label ID="lnkStatuses" runat="server" Text="Custom Statuses" /></a> -
            <asp:Label ID="lblStatuses" runat="server" Text="Define custom statuses" /></li>
        <li><a href="AdminCustomFields.aspx"><asp:Label ID="lnkCustomFields" runat="server" Text="Custom Ticket Fields" /></a> -
            <asp:Label ID="lblCustomFields" runat="server" Text="Additional fields to be used along with the support tickets" /></li>
        <li><a href="Admin/Rules">Automation Rules</a> - actions run on tickets when they are created, closed, overdue or not updated</li>
        <li><a href="Admin/News"><asp:Label ID="lnkNews" runat="server" Text="News" /></a> -
            <asp:Label ID="lblNews" runat="server" Text="Edit your News posts" /></li>
        <li><a href="AdminWidget.aspx"><asp:Label ID="lnkWidget" runat="server" Text="Support Widget" /></a> -
            <asp:Label ID="lblWidget" runat="server" Text="Embed the support widget into your website" /></li>
    </ul>
</asp:Content>
