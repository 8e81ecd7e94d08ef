<%@ WebHandler Language="C#" CodeBehind="ajaxassetsearch.ashx.cs" Class="HelpDesk.ajaxassetsearch" %>
