<%@ Page Language="C#" AutoEventWireup="true" Inherits="HelpDesk.HDPage" MasterPageFile="~/HelpDeskMaster.Master" Title="News" %>
<%-- The news RSS feed links here (News.GetNewsUrl); it shows one news item, as KB/NewsItem does --%>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <a href="News.aspx">News</a>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
<%
    int newsId;
    System.Data.DataRow item = int.TryParse(Request.QueryString["NewsID"], out newsId) ? HelpDesk.BusinessLayer.News.GetNewsArticle(newsId) : null;
    if (item == null)
    { %>
    <p>No news found.</p>
<%  }
    else
    { %>
    <h2><%= HttpUtility.HtmlEncode(item["Subject"].ToString()) %></h2>
    <i><%= item["NewsDate"] %></i>
    <div><%= NorviNix.StringUtils.BBCode2HTML(item["Body"].ToString()) %></div>
<%  } %>
</asp:Content>
