<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ReportTechnicianStat.aspx.cs" Inherits="HelpDesk.ReportTechnicianStat" MasterPageFile="~/HelpDeskMaster.Master" Title="Technician statistics" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="Reports.aspx"><asp:Label ID="lblReports" runat="server" Text="Reports" /></a> / <asp:Label ID="lblTechsStats" runat="server" Text="Technician statistics" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>
        From <asp:TextBox ID="txtDateFrom" runat="server" />
        to <asp:TextBox ID="txtDateTo" runat="server" />
        <asp:ImageButton ID="btnDateRefresh" runat="server" AlternateText="Refresh" />
    </p>
    <asp:DataGrid ID="gridIssues" runat="server" AutoGenerateColumns="false" CssClass="sortable">
        <Columns>
            <asp:BoundColumn DataField="UserName" HeaderText="Technician" />
            <asp:BoundColumn DataField="FirstName" HeaderText="First name" />
            <asp:BoundColumn DataField="LastName" HeaderText="Last name" />
            <asp:BoundColumn DataField="ClosedIssuesHandled" HeaderText="Closed tickets" />
            <asp:BoundColumn DataField="ActiveIssuesHandled" HeaderText="Active tickets" />
        </Columns>
    </asp:DataGrid>
</asp:Content>
