<%@ WebService Language="C#" CodeBehind="WebService.cs" Class="HelpDesk.WebService" %>
