<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" CodeBehind="EditComment.aspx.cs" Inherits="HelpDesk.EditComment" MasterPageFile="~/HelpDeskMaster.Master" Title="Edit comment" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2>Edit comment</h2>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:TextBox ID="tbComment" runat="server" TextMode="MultiLine" Rows="10" Columns="80" /><br />
    <asp:CheckBox ID="cbTechOnly" runat="server" Text="for techs only" /><br />
    <asp:CheckBox ID="cbHiddenFromKB" runat="server" Text="hidden from the knowledge base" /><br />
    <asp:Button ID="btnOK" runat="server" Text="Save" OnClick="btnOK_Click" />
    <asp:Button ID="btnDel" runat="server" Text="Delete" OnClientClick="return confirm('Delete this comment?');" OnClick="btnDel_Click" />
    <a href="<%= _calledFromKB ? "ViewKBIssue.aspx" : "ViewIssue.aspx" %>?IssueID=<%= _issueId %>">Cancel</a>
</asp:Content>
