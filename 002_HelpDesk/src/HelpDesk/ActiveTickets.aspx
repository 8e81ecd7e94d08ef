<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ActiveTickets.aspx.cs" Inherits="HelpDesk.ActiveTickets" MasterPageFile="~/HelpDeskMaster.Master" Title="Tickets" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script type="text/javascript">
        function TicketClick(id) {
            window.location = "ViewIssue.aspx?IssueID=" + id;
        }
        function MoreClick() {
            document.getElementById("<%= btnMore.ClientID %>").click();
        }
    </script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <a href="NewIssue.aspx"><asp:Label ID="lblNew" runat="server" Text="New ticket" /></a>
    <a href="Search.aspx"><asp:Label ID="lblSearch" runat="server" Text="Search" /></a>
    <div id="divNews" runat="server" visible="false">
        <a href="News.aspx"><asp:Label ID="lblLatestNews" runat="server" /></a>
    </div>
    <ul>
        <li id="liUnanswered" runat="server"><a href="ActiveTickets.aspx?mode=Unanswered"><asp:Label ID="lblUnanswered" runat="server" Text="Waiting for reply" /></a></li>
        <li id="liUnclosed" runat="server"><a href="ActiveTickets.aspx?mode=Unclosed"><asp:Label ID="lblUnclosedIssues" runat="server" Text="Open tickets" EnableViewState="false" /></a></li>
        <li id="liUnclosedAssigned" runat="server"><a href="ActiveTickets.aspx?mode=AssignedToUser"><asp:Label ID="lblUnclosedAssignedTo" runat="server" Text="Assigned to me" EnableViewState="false" /></a></li>
        <li id="liSubmitted" runat="server"><a href="ActiveTickets.aspx?mode=SubmittedByUser"><asp:Label ID="lblSubmitted" runat="server" Text="Submitted by me" EnableViewState="false" /></a></li>
        <li id="liShowAll" runat="server"><a href="ActiveTickets.aspx?mode=ShowAll"><asp:Label ID="lblShowAll" runat="server" Text="All tickets" EnableViewState="false" /></a></li>
    </ul>
</asp:Content>
<asp:Content ID="Content3" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <table id="tblShowFrom" runat="server" visible="false">
        <tr>
            <td><span id="spanShowFrom" runat="server"></span> <a href="ActiveTickets.aspx">(show all)</a></td>
        </tr>
    </table>
    <table id="tblCategories" runat="server">
        <tr>
            <td>
                <a href="ActiveTickets.aspx">(all categories)</a><br />
                <asp:Repeater ID="rptCategories" runat="server">
                    <ItemTemplate>
                        <a href="ActiveTickets.aspx?SectionID=<%# Eval("SectionID") %>"><%# HttpUtility.HtmlEncode(Eval("Section").ToString()) %></a>
                        <a href="ActiveTickets.aspx?CategoryID=<%# Eval("CategoryID") %>"><%# HttpUtility.HtmlEncode(Eval("Name").ToString()) %></a>
                        (<%# Eval("IssuesCount") %>)<br />
                    </ItemTemplate>
                </asp:Repeater>
            </td>
        </tr>
    </table>
    <table id="tblFilter" runat="server">
        <tr>
            <td>
                <asp:Label ID="lblFrom" runat="server" Text="From" /> <asp:TextBox ID="tbDateFrom" runat="server" />
                <asp:Label ID="lblTo" runat="server" Text="to" /> <asp:TextBox ID="tbDateTo" runat="server" />
                <asp:CheckBox ID="cbUnassigned" runat="server" Text="unassigned only" />
                <asp:ImageButton ID="btnFilterRefresh" runat="server" ImageUrl="~/images/refresh.png" AlternateText="Refresh" OnClick="btnFilterRefresh_Click" />
            </td>
        </tr>
    </table>
    <div id="divStats" runat="server">
        <asp:Label ID="lblNewTickets" runat="server" Text="New" />: <%= NewTicketsCount %>
        <asp:Label ID="lblInProgressTickets" runat="server" Text="In progress" />: <%= TicketsInProgressCount %>
        <asp:Label ID="lblTotalTickets" runat="server" Text="Total" />: <%= TotalTicketsCount %>
        <asp:Label ID="lblResolvedTickets" runat="server" Text="Closed" />: <%= ResolvedTicketsCount %>
    </div>
    <asp:Label ID="lblNoIssues" runat="server" Text="No tickets." Visible="false" />
    <asp:UpdatePanel ID="updPanel1" runat="server">
        <ContentTemplate>
            <asp:DataGrid ID="gridIssues" runat="server" AutoGenerateColumns="false" ShowFooter="true" CssClass="sortable" OnItemDataBound="gridIssues_ItemDataBound">
                <Columns>
                    <asp:TemplateColumn FooterText="<a href='javascript:MoreClick()'>more...</a>">
                        <ItemTemplate><input type="checkbox" name="cbDel<%# Eval("IssueID") %>" value="1" onclick="event.cancelBubble=true;" /></ItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn HeaderText="Priority">
                        <ItemTemplate><%# HelpDesk.BusinessLayer.TicketUtils.GetPriorityDescription((HelpDesk.BusinessLayer.TicketPriority)Convert.ToInt32(Eval("Priority"))) %></ItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn HeaderText="Subject">
                        <ItemTemplate><%# HttpUtility.HtmlEncode(Eval("Category").ToString()) %> <%# Eval("Subject") %></ItemTemplate>
                    </asp:TemplateColumn>
                    <asp:BoundColumn DataField="IssueDate" HeaderText="Date" DataFormatString="{0:g}" />
                    <asp:TemplateColumn meta:resourcekey="colTechnicianResource1" HeaderText="Technician">
                        <ItemTemplate><%# HttpUtility.HtmlEncode(HelpDesk.BusinessLayer.User.GetUserFullName(Eval("Technician"), Eval("TechFirstName"), Eval("TechLastName"))) %></ItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn meta:resourcekey="colFromResource1" HeaderText="From">
                        <ItemTemplate><a href="ActiveTickets.aspx?FromUserID=<%# Eval("UserID") %>"><%# HttpUtility.HtmlEncode(HelpDesk.BusinessLayer.User.GetUserFullName(Eval("UserName"), Eval("FirstName"), Eval("LastName"))) %></a></ItemTemplate>
                    </asp:TemplateColumn>
                    <asp:BoundColumn DataField="LastUpdated" HeaderText="Updated" DataFormatString="{0:g}" />
                    <asp:TemplateColumn HeaderText="Company">
                        <ItemTemplate><a href="ActiveTickets.aspx?FromCompanyID=<%# Eval("CompanyID") %>"><%# HttpUtility.HtmlEncode(Eval("CompanyName").ToString()) %></a></ItemTemplate>
                    </asp:TemplateColumn>
                    <asp:BoundColumn DataField="Status" HeaderText="Status" />
                </Columns>
            </asp:DataGrid>
            <asp:Button ID="btnMore" runat="server" Text="more" style="display:none" OnClick="btnMore_Click" />
            <asp:Button ID="btnDel" runat="server" Text="Delete" OnClientClick="return confirm('Delete the checked tickets?');" OnClick="btnDel_Click" />
            <asp:Button ID="btnMerge" runat="server" Text="Merge" OnClick="btnMerge_Click" />
            <asp:Button ID="btnLink" runat="server" Text="Link" OnClick="btnLink_Click" />
            <asp:Button ID="btnClose" runat="server" Text="Close" OnClick="btnClose_Click" />
            <asp:DropDownList ID="ddlUsers" runat="server" />
            <asp:Button ID="btnAssign" runat="server" Text="Assign" OnClick="btnAssign_Click" />
            <asp:DropDownList ID="ddlPriority" runat="server">
                <asp:ListItem Value="-1">Low</asp:ListItem>
                <asp:ListItem Value="0">Normal</asp:ListItem>
                <asp:ListItem Value="1">High</asp:ListItem>
            </asp:DropDownList>
            <asp:Button ID="btnChangePriority" runat="server" Text="Set priority" OnClick="btnChangePriority_Click" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
