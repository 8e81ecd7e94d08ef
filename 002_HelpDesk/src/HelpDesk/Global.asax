<%@ Application Codebehind="Global.asax.cs" Inherits="HelpDesk.Global" Language="C#" %>
