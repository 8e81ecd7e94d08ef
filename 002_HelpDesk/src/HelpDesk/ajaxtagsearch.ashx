<%@ WebHandler Language="C#" CodeBehind="ajaxtagsearch.ashx.cs" Class="HelpDesk.ajaxtagsearch" %>
