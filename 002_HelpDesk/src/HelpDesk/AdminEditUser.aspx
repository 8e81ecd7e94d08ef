<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminEditUser.ascx.cs" Inherits="HelpDesk.AdminEditUser" MasterPageFile="~/HelpDeskMaster.Master" Title="Edit user" %>
<%@ Register TagPrefix="hd" TagName="CompanyTextBox" Src="~/CompanyTextBox.ascx" %>
<%@ Register TagPrefix="hd" TagName="LanguageList" Src="~/LanguageList.ascx" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="Admin/Users"><asp:Label ID="lblUsers" runat="server" Text="Users" /></a> &gt; <asp:Label ID="lblEditUser" runat="server" Text="Edit user" /> <a id="lnkUser" runat="server"></a></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3><asp:Label ID="lblEditUser2" runat="server" Text="User details" /></h3>
    <table>
        <tr><td><asp:Label ID="lblUsername" runat="server" Text="Username" /></td>
            <td><asp:TextBox ID="tbUsername" runat="server" /><asp:RequiredFieldValidator ID="reqUsername" runat="server" ControlToValidate="tbUsername" ErrorMessage="*" ForeColor="Red" /></td></tr>
        <tr><td><asp:Label ID="lblEmail" runat="server" Text="Email" /></td>
            <td><asp:TextBox ID="tbEmail" runat="server" /><asp:RequiredFieldValidator ID="reqEmail" runat="server" ControlToValidate="tbEmail" ErrorMessage="*" ForeColor="Red" />
                <asp:Label ID="lblEmailTaken" runat="server" Visible="false" ForeColor="Red" Text="This email is already taken." /></td></tr>
        <tr><td><asp:Label ID="lblFirstName" runat="server" Text="First name" /></td><td><asp:TextBox ID="tbFirstName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLastName" runat="server" Text="Last name" /></td><td><asp:TextBox ID="tbLastName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblPhone" runat="server" Text="Phone" /></td><td><asp:TextBox ID="txPhone" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLocation" runat="server" Text="Location" /></td><td><asp:TextBox ID="txLocation" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCompany" runat="server" Text="Company" /></td><td><hd:CompanyTextBox ID="tbCompany" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLanguage" runat="server" Text="Language" /></td><td><hd:LanguageList ID="llLang" runat="server" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbSendEmail" runat="server" Text="Send email notifications" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbIsAdmin" runat="server" Text="Administrator" /></td></tr>
        <tr><td><asp:Label ID="lblNotes" runat="server" Text="Notes" /></td><td><asp:TextBox ID="tbNotes" runat="server" TextMode="MultiLine" Rows="4" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbDisabled" runat="server" Text="Disabled" /></td></tr>
        <tr><td></td><td>
            <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
            <asp:Button ID="btnDelete" runat="server" Text="Delete" OnClick="btnDelete_Click" CausesValidation="false" />
            <asp:Button ID="btnADSync" runat="server" Text="Sync with Active Directory" OnClick="btnADSync_Click" CausesValidation="false" />
            <asp:Label ID="lblADResult" runat="server" Visible="false" />
            <asp:Label ID="lblErrorDeleting" runat="server" Visible="false" ForeColor="Red" Text="Error deleting the user." /></td></tr>
    </table>
    <h3>Change password</h3>
    <table>
        <tr><td>New password</td><td><asp:TextBox ID="tbPass" runat="server" TextMode="Password" /></td></tr>
        <tr><td>Confirm password</td><td><asp:TextBox ID="tbPassConfirm" runat="server" TextMode="Password" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnChangePassword" runat="server" Text="Change password" OnClick="btnChangePassword_Click" CausesValidation="false" />
            <asp:Label ID="lblPswResult" runat="server" Visible="false" Text="The password has been changed." /></td></tr>
    </table>
    <h3>Category permissions (technicians)</h3>
    <table>
        <tr>
            <td valign="top">
                <b><asp:Label ID="lblHasAccess" runat="server" Text="Has access to" /></b>
                (<asp:LinkButton ID="btnRemoveAll" runat="server" Text="remove all" OnClick="btnRemoveAll_Click" CausesValidation="false" />)
                <asp:Repeater ID="rptAllowed" runat="server" OnItemCommand="rptAllowed_ItemCommand">
                    <ItemTemplate><div><%# HttpUtility.HtmlEncode(Eval("DisplayName")) %>
                        <asp:LinkButton ID="btnDeny" runat="server" CommandName="deny" CommandArgument='<%# Eval("CategoryID") %>' Text="deny" CausesValidation="false" /></div></ItemTemplate>
                </asp:Repeater>
            </td>
            <td valign="top">
                <b><asp:Label ID="lblNoAccess" runat="server" Text="No access to" /></b>
                (<asp:LinkButton ID="btnAddAll" runat="server" Text="grant all" OnClick="btnAddAll_Click" CausesValidation="false" />)
                <asp:Repeater ID="rptDenied" runat="server" OnItemCommand="rptDenied_ItemCommand">
                    <ItemTemplate><div><%# HttpUtility.HtmlEncode(Eval("DisplayName")) %>
                        <asp:LinkButton ID="btnGrant" runat="server" CommandName="grant" CommandArgument='<%# Eval("CategoryID") %>' Text="grant" CausesValidation="false" /></div></ItemTemplate>
                </asp:Repeater>
            </td>
        </tr>
    </table>
</asp:Content>
