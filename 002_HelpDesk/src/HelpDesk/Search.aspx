<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PageResultsSearch.aspx.cs" Inherits="HelpDesk.Search" MasterPageFile="~/HelpDeskMaster.Master" Title="Search" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="Search tickets" /></h2>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr>
            <td><asp:Label ID="lblSearch" runat="server" Text="Text" /></td>
            <td><asp:TextBox ID="tbQuery" runat="server" Columns="40" /> <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblCateg" runat="server" Text="Category" /></td>
            <td><asp:ListBox ID="ddlCategory" runat="server" SelectionMode="Multiple" Rows="5" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label1" runat="server" Text="From date" /></td>
            <td><asp:TextBox ID="txtDateFrom" runat="server" /> <asp:Label ID="Label4" runat="server" Text="to" /> <asp:TextBox ID="txtDateTo" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblFrom" runat="server" Text="Submitted by" /></td>
            <td><asp:TextBox ID="tbFrom" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblFromCompany" runat="server" Text="Company" /></td>
            <td><asp:TextBox ID="tbFromCompany" runat="server" /><asp:HiddenField ID="hiddenCompanyID" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label3" runat="server" Text="Assigned to" /></td>
            <td><asp:TextBox ID="tbAssignedTo" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblStatus" runat="server" Text="Status" /></td>
            <td><asp:CheckBox ID="cbStatusNot" runat="server" Text="not" /> <asp:DropDownList ID="ddlStatus" runat="server" DataTextField="Name" DataValueField="StatusID" /></td>
        </tr>
        <tr>
            <td colspan="2">
                <asp:Repeater ID="rptCustomFields" runat="server">
                    <ItemTemplate><%# HttpUtility.HtmlEncode(Eval("FieldName").ToString()) %>: <%# RenderCustomFieldInput(Eval("Type"), Eval("FieldID")) %><br /></ItemTemplate>
                </asp:Repeater>
            </td>
        </tr>
        <tr>
            <td colspan="2"><asp:CheckBox ID="cbShowLastComments" runat="server" Text="show the last" /> <asp:TextBox ID="tbNumberOfEntries" runat="server" Text="3" Columns="3" /> comments</td>
        </tr>
    </table>
    <asp:Label ID="lblNote" runat="server" />
    <asp:DataGrid ID="gridIssues" runat="server" AutoGenerateColumns="false" CssClass="sortable" OnItemDataBound="gridIssues_ItemDataBound">
        <Columns>
            <asp:HyperLinkColumn DataTextField="IssueID" DataNavigateUrlField="IssueID" DataNavigateUrlFormatString="ViewIssue.aspx?IssueID={0}" HeaderText="#" />
            <asp:BoundColumn DataField="Subject" HeaderText="Subject" />
            <asp:BoundColumn DataField="Body" HeaderText="Details" />
            <asp:BoundColumn DataField="IssueDate" HeaderText="Date" DataFormatString="{0:g}" />
            <asp:BoundColumn DataField="Status" HeaderText="Status" />
        </Columns>
    </asp:DataGrid>
</asp:Content>
