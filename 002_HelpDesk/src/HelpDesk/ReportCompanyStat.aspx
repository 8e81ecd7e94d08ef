<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ReportCompanyStat.cs" Inherits="HelpDesk.ReportCompanyStat" MasterPageFile="~/HelpDeskMaster.Master" Title="Company statistics" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="Reports.aspx"><asp:Label ID="lblReports" runat="server" Text="Reports" /></a> / <asp:Label ID="lblUserStats" runat="server" Text="Company statistics" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:DataGrid ID="gridIssues" runat="server" AutoGenerateColumns="false" CssClass="sortable">
        <Columns>
            <asp:TemplateColumn HeaderText="Company">
                <ItemTemplate><%# FormatCompanyName(Eval("Name"), Eval("CRMID")) %></ItemTemplate>
            </asp:TemplateColumn>
            <asp:BoundColumn DataField="IssuesSubmitted" HeaderText="Tickets submitted" />
            <asp:BoundColumn DataField="ActiveIssues" HeaderText="Active tickets" />
        </Columns>
    </asp:DataGrid>
</asp:Content>
