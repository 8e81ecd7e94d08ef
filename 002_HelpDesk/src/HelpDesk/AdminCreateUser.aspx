<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminCreateUser.aspx.cs" Inherits="HelpDesk.AdminCreateUser" MasterPageFile="~/HelpDeskMaster.Master" Title="Create user" %>
<%@ Register TagPrefix="hd" TagName="LanguageList" Src="~/LanguageList.ascx" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><a href="Admin/Users"><asp:Label ID="lblUsers" runat="server" Text="Users" /></a> &gt; <asp:Label ID="lblCreate" runat="server" Text="Create" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <script type="text/javascript">
        function CheckUserName(input) {
            var xhr = new XMLHttpRequest();
            xhr.open("POST", "ajaxutils.ashx", true);
            xhr.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            xhr.onreadystatechange = function () {
                if (xhr.readyState == 4 && xhr.status == 200)
                    document.getElementById("<%= lblCheck.ClientID %>").innerHTML = xhr.responseText == "0" ? "available" : "taken";
            };
            xhr.send("mode=CheckUserNameAvailability&username=" + encodeURIComponent(input.value));
        }
    </script>
    <h3><asp:Label ID="lblCreateUser" runat="server" Text="Create a new user" /></h3>
    <table>
        <tr><td><asp:Label ID="lblUsername" runat="server" Text="Username" /> *</td>
            <td><asp:TextBox ID="tbUsername" runat="server" onblur="CheckUserName(this)" /> <asp:Label ID="lblCheck" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblEmail" runat="server" Text="Email" /> *</td><td><asp:TextBox ID="tbEmail" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblFirstname" runat="server" Text="First name" /></td><td><asp:TextBox ID="tbFirstName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLastName" runat="server" Text="Last name" /></td><td><asp:TextBox ID="tbLastName" runat="server" /></td></tr>
        <tr id="trPsw" runat="server"><td><asp:Label ID="lblPsw" runat="server" Text="Password" /> *</td><td><asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></td></tr>
        <tr id="trLang" runat="server"><td><asp:Label ID="Label1" runat="server" Text="Language" /></td><td><hd:LanguageList ID="llLang" runat="server" /></td></tr>
        <tr id="trAdmin" runat="server"><td></td><td><asp:CheckBox ID="cbAdmin" runat="server" Text="Administrator" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnCreate" runat="server" Text="Create" OnClick="btnCreate_Click" /></td></tr>
    </table>
</asp:Content>
