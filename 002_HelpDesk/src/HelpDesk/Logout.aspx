<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Logout.cs" Inherits="HelpDesk.Logout" %>
<!DOCTYPE html>
<html>
<head><title>Log Out</title></head>
<body>
    <form id="Form1" runat="server">
    </form>
</body>
</html>
