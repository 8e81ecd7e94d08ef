<%@ WebHandler Language="C#" CodeBehind="DashDown.aspx.cs" Class="HelpDesk.getgooglechart" %>
