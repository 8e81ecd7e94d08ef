<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ViewUser.cs" Inherits="HelpDesk.ViewUser" MasterPageFile="~/HelpDeskMaster.Master" Title="User" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="User profile" /></h2>
    <a id="lnkEdit" runat="server"><asp:Label ID="lblEdit" runat="server" Text="Edit" /></a>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <table>
        <tr><td><asp:Label ID="lblUsernameTitle" runat="server" Text="Username" /></td><td><asp:Label ID="lblUsername" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblFirstNameTitle" runat="server" Text="First name" /></td><td><asp:Label ID="lblFirstName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLastNameTitle" runat="server" Text="Last name" /></td><td><asp:Label ID="lblLastName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblIssueCount" runat="server" Text="Tickets submitted" /></td><td><a id="lnkUserIssues" runat="server"></a></td></tr>
        <tr><td><asp:Label ID="lblTicketsHandled" runat="server" Text="Tickets handled" /></td><td><a id="lnkTicketsHandled" runat="server"></a></td></tr>
        <tr><td><asp:Label ID="lblEmailTitle" runat="server" Text="Email" /></td><td><a id="lnkEmail" runat="server"></a></td></tr>
        <tr><td><asp:Label ID="lblPhone" runat="server" Text="Phone" /></td><td><asp:Label ID="lblPhoneValue" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCompany" runat="server" Text="Company" /></td><td><a id="lnkCompany" runat="server"></a></td></tr>
        <tr><td><asp:Label ID="lblLocation" runat="server" Text="Location" /></td><td><asp:Label ID="lblLocationValue" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblNotesTitle" runat="server" Text="Notes" /></td><td><asp:Label ID="lblNotes" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLastSeenTitle" runat="server" Text="Last seen" /></td><td><asp:Label ID="lblLastSeen" runat="server" /> <asp:Label ID="lblIP" runat="server" /><br /><asp:Label ID="lblUserAgent" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLangTitle" runat="server" Text="Language" /></td><td><asp:Label ID="lblLang" runat="server" /></td></tr>
        <tr id="trAssets" runat="server">
            <td><a id="lnkAssets" runat="server" href="Assets.aspx"><asp:Label ID="lblAssetsTitle" runat="server" Text="Assets" /></a></td>
            <td>
                <asp:Repeater ID="rptAssets" runat="server">
                    <ItemTemplate><div><%# HttpUtility.HtmlEncode(Eval("Type")) %>: <%# HttpUtility.HtmlEncode(Eval("Manufacturer")) %> <%# HttpUtility.HtmlEncode(Eval("ModelName")) %> (<%# HttpUtility.HtmlEncode(Eval("SerialNumber")) %>)</div></ItemTemplate>
                </asp:Repeater>
            </td>
        </tr>
    </table>
</asp:Content>
