<%@ WebHandler Language="C#" CodeBehind="ajaxutils.cs" Class="HelpDesk.ajaxutils" %>
