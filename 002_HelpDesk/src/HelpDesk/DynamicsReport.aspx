<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="DynamicsReport.aspx.cs" Inherits="HelpDesk.DynamicsReport" MasterPageFile="~/HelpDeskMaster.Master" Title="Tickets created vs. closed" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="Reports.aspx">Reports</a> / Tickets created vs. closed</h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr>
            <td><asp:Label ID="lblCat" runat="server" Text="Categories" /></td>
            <td><asp:ListBox ID="ddlCat" runat="server" SelectionMode="Multiple" Rows="5" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblFrom" runat="server" Text="From" /></td>
            <td><asp:TextBox ID="tbDateFrom" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblTo" runat="server" Text="To" /></td>
            <td><asp:TextBox ID="tbDateTo" runat="server" /></td>
        </tr>
        <tr>
            <td>Group by</td>
            <td>
                <asp:DropDownList ID="ddlGroup" runat="server">
                    <asp:ListItem Value="1" Text="day" />
                    <asp:ListItem Value="7" Text="week" />
                    <asp:ListItem Value="30" Text="month" />
                </asp:DropDownList>
            </td>
        </tr>
    </table>
    <asp:Button ID="btnBuild" runat="server" Text="Build" OnClick="btnBuild_Click" />
    <p><img id="imgChart" runat="server" visible="false" alt="Tickets created and closed" /></p>
    <asp:DataGrid ID="gridTest" runat="server" />
</asp:Content>
