<%@ WebHandler Language="C#" CodeBehind="GetAttachment.ashx.cs" Class="HelpDesk.GetAttachment" %>
