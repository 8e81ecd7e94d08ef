<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Login.cs" Inherits="HelpDesk.Login" MasterPageFile="~/HelpDeskMaster.Master" Title="Login" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2>Login</h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:Label ID="lblError" runat="server" Visible="false" ForeColor="Red" />
    <table>
        <tr><td>Username or email:</td><td><asp:TextBox ID="tbUsername" runat="server" /></td></tr>
        <tr><td>Password:</td><td><asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbRemember" runat="server" Checked="true" Text="Remember me" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnLogin" runat="server" Text="Sign In" OnClick="btnLogin_Click" /></td></tr>
    </table>
    <p><a href="LostPassword.aspx">Lost Password</a> <asp:HyperLink ID="lnkRegister" runat="server" NavigateUrl="~/Register.aspx" Text="Register" /></p>
</asp:Content>
