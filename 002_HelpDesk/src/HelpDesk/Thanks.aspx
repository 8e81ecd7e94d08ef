<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Thanks.aspx.cs" Inherits="HelpDesk.Thanks" MasterPageFile="~/HelpDeskMaster.Master" Title="Thank you" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h2>Thank you, your ticket has been submitted.</h2>
    <asp:Label ID="lblEmail" runat="server" Text="You will be notified by email when it is updated." />
    <div id="divNewAcc" runat="server">
        If you submitted as a guest, an account has been made for your email address:
        use <a href="LostPassword.aspx">the password reminder</a> to get its password, then <a href="ActiveTickets.aspx">follow your tickets</a>.
    </div>
</asp:Content>
