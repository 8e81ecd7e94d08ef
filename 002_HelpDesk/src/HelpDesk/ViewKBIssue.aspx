<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" CodeBehind="PageKBIssueDetail.aspx.cs" Inherits="HelpDesk.ViewKBIssue" MasterPageFile="~/HelpDeskMaster.Master" Title="Knowledge Base" %>
<%@ Import Namespace="HelpDesk.BusinessLayer" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script type="text/javascript">
        function EditComment(commentId, issueId) {
            window.location = "EditComment.aspx?CommentID=" + commentId + "&IssueID=" + issueId + "&FromKB=1";
        }
        function ToggleEditor() {
            var div = document.getElementById("<%= divEditor.ClientID %>");
            if (div) div.style.display = (div.style.display == "none") ? "" : "none";
        }
    </script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <a href="KBase.aspx">Knowledge Base</a>
    <button id="htmlBtnEdit" runat="server" type="button" onclick="ToggleEditor()">Edit</button>
    <asp:Button ID="btnDelKB" runat="server" Text="Delete from KB" OnClick="btnDelKB_Click" OnClientClick="return confirm('Are you sure?');" />
</asp:Content>
<asp:Content ID="Content3" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <div id="divEditor" runat="server" style="display:none">
        <asp:TextBox ID="tbSubject" runat="server" Columns="80" /><br />
        <asp:TextBox ID="tbBody" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /><br />
        <asp:Button ID="btnEdit" runat="server" Text="Save" OnClick="btnEdit_Click" />
    </div>
    <h2><img id="imgKBTechsOnly" runat="server" src="images/icon_na.png" alt="For techs only" title="For techs only" /> <asp:Label ID="lblSubject" runat="server" /></h2>
    <div><asp:Label ID="lblBody" runat="server" /></div>
    <asp:Repeater ID="rptAttachmetns" runat="server">
        <HeaderTemplate><p>Attachments:</p><ul></HeaderTemplate>
        <ItemTemplate><li><%# Attachments.GetAttachmentImage(Eval("FileName")) %> <a href="GetAttachment.ashx?FileID=<%# Eval("FileID") %>"><%# HttpUtility.HtmlEncode(Eval("FileName").ToString()) %></a></li></ItemTemplate>
        <FooterTemplate></ul></FooterTemplate>
    </asp:Repeater>
    <asp:Label ID="lblLog" runat="server" />
    <asp:Repeater ID="rptComments" runat="server" OnItemDataBound="rptComments_ItemDataBound">
        <HeaderTemplate><table></HeaderTemplate>
        <ItemTemplate>
            <tr id="trDay" runat="server" visible="false"><td colspan="2"><b><%# ((DateTime)Eval("CommentDate")).ToLongDateString() %></b></td></tr>
            <tr class="<%# GetCssClassName(Eval("UserName"), Eval("IsSystem")) %>">
                <td><%# HttpUtility.HtmlEncode((Eval("FirstName") + " " + Eval("LastName")).Trim() == "" ? Eval("UserName").ToString() : (Eval("FirstName") + " " + Eval("LastName")).Trim()) %><br /><%# ((DateTime)Eval("CommentDate")).ToShortTimeString() %></td>
                <td class="<%# GetCommentEditCSSClass(Eval("UserID"), _issueID, Eval("IsSystem")) %>" onclick="<%# GetCommentEditLink(Eval("CommentID"), Eval("UserID"), _issueID, Eval("IsSystem")) %>"><%# NorviNix.StringUtils.BBCode2HTML(Eval("Body").ToString()) %></td>
            </tr>
        </ItemTemplate>
        <FooterTemplate></table></FooterTemplate>
    </asp:Repeater>
    <asp:Repeater ID="rptRelatedTickets" runat="server">
        <HeaderTemplate><p>Related tickets:</p></HeaderTemplate>
        <ItemTemplate><a href="ViewIssue.aspx?IssueID=<%# Eval("IssueID") %>">#<%# Eval("IssueID") %> <%# Eval("Subject") %></a><br /></ItemTemplate>
    </asp:Repeater>
</asp:Content>
