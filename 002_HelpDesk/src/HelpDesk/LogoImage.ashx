<%@ WebHandler Language="C#" CodeBehind="LogoImage.cs" Class="HelpDesk.LogoImage" %>
