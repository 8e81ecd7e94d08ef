<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="CRMCompanyList.ascx.cs" Inherits="HelpDesk.CRMCompanyList" %>
<asp:DropDownList ID="ddlCompanies" runat="server" />
