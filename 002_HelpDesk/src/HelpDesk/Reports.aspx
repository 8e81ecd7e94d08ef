<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Reports.cs" Inherits="HelpDesk.Reports" MasterPageFile="~/HelpDeskMaster.Master" Title="Reports" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="Reports" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <ul>
        <li><a href="ReportTechnicianStat.aspx">Technician statistics</a></li>
        <li><a href="ReportCompanyStat.aspx">Company statistics</a></li>
        <li><a href="DynamicsReport.aspx">Tickets created vs. closed</a></li>
        <li><a href="Reporting/Speed">Response and resolution times</a></li>
        <li><a href="Reporting/UserStat">User statistics</a></li>
        <li><a href="Reporting/CustomReport">Custom report</a></li>
        <li><a href="Reporting/Summary"><asp:Label ID="lblSummary" runat="server" Text="Summary report" /></a></li>
    </ul>
</asp:Content>
