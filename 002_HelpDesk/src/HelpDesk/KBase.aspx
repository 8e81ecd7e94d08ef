<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="KBase.aspx.cs" Inherits="HelpDesk.KBase" MasterPageFile="~/HelpDeskMaster.Master" Title="Knowledge Base" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="Knowledge Base" /></h2>
    <a href="SearchKB.aspx"><asp:Label ID="lblSearchKB" runat="server" Text="Search the Knowledge Base" /></a>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:Label ID="lblNoIssues" runat="server" Text="The Knowledge Base is empty." Visible="false" />
    <table id="tblCategories" runat="server">
        <tr>
            <td>
                <asp:Repeater ID="rptCategories" runat="server">
                    <HeaderTemplate><ul></HeaderTemplate>
                    <ItemTemplate>
                        <li>
                            <%# Eval("SectionID") is DBNull ? "" : "<a href=\"KBase.aspx?SectionID=" + Eval("SectionID") + "\">" + HttpUtility.HtmlEncode(Eval("Section").ToString()) + "</a> \\ " %>
                            <a href="KBase.aspx?CategoryID=<%# Eval("CategoryID") %>"><%# HttpUtility.HtmlEncode(Eval("Name").ToString()) %></a>
                            (<%# Eval("IssuesCount") %>)
                        </li>
                    </ItemTemplate>
                    <FooterTemplate></ul></FooterTemplate>
                </asp:Repeater>
            </td>
        </tr>
    </table>
    <asp:Label ID="lblPickCategory" runat="server" Text="Pick a category to see its articles." Visible="false" />
    <asp:DataGrid ID="gridIssues" runat="server" AutoGenerateColumns="false" CssClass="sortable" OnItemDataBound="gridIssues_ItemDataBound">
        <Columns>
            <asp:TemplateColumn HeaderText="Subject">
                <ItemTemplate><a href="ViewKBIssue.aspx?IssueID=<%# Eval("IssueID") %>"><%# Eval("Subject") %></a><%# (bool)Eval("KBForTechsOnly") ? " (techs only)" : "" %></ItemTemplate>
            </asp:TemplateColumn>
            <asp:BoundColumn DataField="IssueDate" HeaderText="Date" />
        </Columns>
    </asp:DataGrid>
</asp:Content>
