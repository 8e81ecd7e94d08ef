<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="News.aspx.cs" Inherits="HelpDesk.News" MasterPageFile="~/HelpDeskMaster.Master" Title="News" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <link rel="alternate" type="application/rss+xml" title="News" href="News.aspx?rss=1" />
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2>News</h2>
    <a href="News.aspx?rss=1">RSS</a>
    <a id="aNews" runat="server" href="~/Admin/News"><asp:Label ID="lblAddNews" runat="server" Text="Add news" /></a>
</asp:Content>
<asp:Content ID="Content3" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:Repeater ID="rptNews" runat="server">
        <ItemTemplate>
            <div class="news">
                <h3><a href="NewsView.aspx?NewsID=<%# Eval("NewsID") %>"><%# HttpUtility.HtmlEncode(Eval("Subject").ToString()) %></a></h3>
                <i><%# Eval("NewsDate") %></i>
                <div><%# NorviNix.StringUtils.BBCode2HTML(Eval("Body").ToString()) %></div>
            </div>
        </ItemTemplate>
    </asp:Repeater>
    <div id="divPager" runat="server" visible="false">Pages: <%= pagerString %></div>
</asp:Content>
