<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="adminwidget.aspx.cs" Inherits="HelpDesk.AdminWidget" MasterPageFile="~/HelpDeskMaster.Master" Title="Support Widget" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblWidget" runat="server" Text="Support Widget" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>Put this code into your web pages: it adds a "Support" tab on the left side that opens the new-ticket form.</p>
    <asp:TextBox ID="tbCode" runat="server" TextMode="MultiLine" Rows="5" Columns="100" ReadOnly="true" />
    <p>Or use your own link (any &lt;a class='SupportWidget'&gt; opens the form):</p>
    <asp:TextBox ID="tbCode2" runat="server" TextMode="MultiLine" Rows="8" Columns="100" ReadOnly="true" />
    <p><a href="Admin/WidgetTest">Try it</a></p>
</asp:Content>
