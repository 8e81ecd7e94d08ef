<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="LanguageList.ascx.cs" Inherits="HelpDesk.LanguageList" %>
<asp:DropDownList ID="ddlLang" runat="server">
    <asp:ListItem Value="">(default)</asp:ListItem>
    <asp:ListItem Value="en-US">English</asp:ListItem>
    <asp:ListItem Value="de-DE">Deutsch</asp:ListItem>
    <asp:ListItem Value="es-ES">Español</asp:ListItem>
    <asp:ListItem Value="fr-FR">Français</asp:ListItem>
    <asp:ListItem Value="it-IT">Italiano</asp:ListItem>
    <asp:ListItem Value="nl-NL">Nederlands</asp:ListItem>
    <asp:ListItem Value="pt-BR">Português</asp:ListItem>
    <asp:ListItem Value="ru-RU">Русский</asp:ListItem>
</asp:DropDownList>
