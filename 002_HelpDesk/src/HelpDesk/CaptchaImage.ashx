<%@ WebHandler Language="C#" CodeBehind="CaptchaImage.ashx.cs" Class="HelpDesk.CaptchaImage" %>
