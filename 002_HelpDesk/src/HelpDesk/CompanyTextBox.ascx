<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="CompanyTextBox.cs" Inherits="HelpDesk.CompanyTextBox" %>
<asp:TextBox ID="tbCompany" runat="server" />
<asp:HiddenField ID="hiddenCompanyID" runat="server" />
<asp:HiddenField ID="hiddenCompanyName" runat="server" />
