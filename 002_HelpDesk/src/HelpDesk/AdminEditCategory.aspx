<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminEditCategory.aspx.cs" Inherits="HelpDesk.AdminEditCategory" MasterPageFile="~/HelpDeskMaster.Master" Title="Edit category" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="AdminCategories.aspx"><asp:Label ID="lblCategories" runat="server" Text="Categories" /></a> /
        <asp:Label ID="lblEdit" runat="server" Text="Edit" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr><td><asp:Label ID="lblName" runat="server" Text="Name" /></td><td><asp:TextBox ID="tbName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSection" runat="server" Text="Section" /></td><td><asp:DropDownList ID="ddlSection" runat="server" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbTechsOnly" runat="server" Text="For technicians only" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" /></td></tr>
    </table>

    <h3><asp:Label ID="lblUsersWithAccess" runat="server" Text="Technicians of this category" /></h3>
    <table>
        <tr><th><asp:Label ID="lblWithAccess" runat="server" Text="Has Access" /></th><th><asp:Label ID="lblWithoutAccess" runat="server" Text="No Access" /></th></tr>
        <tr>
            <td style="vertical-align:top">
                <asp:Repeater ID="rptAllowed" runat="server" OnItemCommand="rptAllowed_ItemCommand">
                    <ItemTemplate>
                        <%# HttpUtility.HtmlEncode(HelpDesk.BusinessLayer.User.GetUserFullName(Eval("UserName"), Eval("FirstName"), Eval("LastName"))) %>
                        <asp:LinkButton runat="server" CommandName="deny" CommandArgument='<%# Eval("UserID") %>' Text="&raquo;" /><br />
                    </ItemTemplate>
                </asp:Repeater>
                <asp:LinkButton ID="btnRemoveAll" runat="server" Text="remove all &raquo;" OnClick="btnRemoveAll_Click" />
            </td>
            <td style="vertical-align:top">
                <asp:Repeater ID="rptDenied" runat="server" OnItemCommand="rptDenied_ItemCommand">
                    <ItemTemplate>
                        <asp:LinkButton runat="server" CommandName="grant" CommandArgument='<%# Eval("UserID") %>' Text="&laquo;" />
                        <%# HttpUtility.HtmlEncode(HelpDesk.BusinessLayer.User.GetUserFullName(Eval("UserName"), Eval("FirstName"), Eval("LastName"))) %><br />
                    </ItemTemplate>
                </asp:Repeater>
                <asp:LinkButton ID="btnAddAll" runat="server" Text="&laquo; add all" OnClick="btnAddAll_Click" />
            </td>
        </tr>
    </table>
    <p><asp:Label ID="lblNote1" runat="server" Text="Technicians with access to a category see and handle its tickets; administrators see every category." /></p>
</asp:Content>
