<%@ Page Language="C#" AutoEventWireup="true" Inherits="HelpDesk.HDPage" MasterPageFile="~/HelpDeskMaster.Master" Title="No Access" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2>No Access</h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>Sorry, you do not have access to this ticket.</p>
    <p><a href="ActiveTickets.aspx">Back to the tickets</a></p>
</asp:Content>
