<%@ WebHandler Language="C#" CodeBehind="MenuImage.cs" Class="HelpDesk.MenuImage" %>
