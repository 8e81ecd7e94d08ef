<%@ WebHandler Language="C#" CodeBehind="imgthumbnail.ashx.cs" Class="HelpDesk.imgthumbnail" %>
