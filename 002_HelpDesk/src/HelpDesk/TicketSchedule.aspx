<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="TicketSchedule.aspx.cs" Inherits="HelpDesk.TicketSchedule" MasterPageFile="~/HelpDeskMaster.Master" Title="Ticket schedule" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2>Repeat ticket #<%= _ticketId %></h2>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:Label ID="lblScheduled" runat="server" Text="This ticket is created again on a schedule." />
    <a id="lnkOriginal" runat="server">the original ticket</a>
    <asp:Label ID="lblNotScheduled" runat="server" Text="This ticket is not scheduled." /><br />
    Repeat every
    <asp:DropDownList ID="ddlRepeatType" runat="server">
        <asp:ListItem Value="1">day</asp:ListItem>
        <asp:ListItem Value="7">week</asp:ListItem>
        <asp:ListItem Value="30">month</asp:ListItem>
        <asp:ListItem Value="90">3 months</asp:ListItem>
        <asp:ListItem Value="182">6 months</asp:ListItem>
        <asp:ListItem Value="365">year</asp:ListItem>
    </asp:DropDownList>
    starting <asp:TextBox ID="tbDateFrom" runat="server" /> (yyyy-mm-dd)<br />
    <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
    <asp:Button ID="btnDelete" runat="server" Text="Delete schedule" OnClick="btnDelete_Click" />
    <a href="ViewIssue.aspx?IssueID=<%= _ticketId %>">back to the ticket</a>
</asp:Content>
