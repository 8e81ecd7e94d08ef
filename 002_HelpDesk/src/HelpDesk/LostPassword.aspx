<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="LostPassword.cs" Inherits="HelpDesk.LostPassword" MasterPageFile="~/HelpDeskMaster.Master" Title="Lost password" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="Lost password" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>
        <asp:Label ID="lblEmail" runat="server" Text="Your email" />
        <asp:TextBox ID="tbEmail" runat="server" />
        <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="tbEmail" ErrorMessage="*" ForeColor="Red" EnableClientScript="false" />
        <asp:Button ID="btnSend" runat="server" Text="Send me a new password" OnClick="btnSend_Click" />
    </p>
    <p><asp:Label ID="lblNotFound" runat="server" Visible="false" ForeColor="Red" Text="No user with this email was found." /></p>
    <p><asp:Label ID="lblResult" runat="server" Visible="false" Text="A new password has been sent to your email." /></p>
    <p><asp:Label ID="lblReturn" runat="server"><a href="Login.aspx">Return to the login page</a></asp:Label></p>
</asp:Content>
