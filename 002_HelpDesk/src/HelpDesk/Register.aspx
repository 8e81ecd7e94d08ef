<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="PageRegister.aspx.cs" Inherits="HelpDesk.Register" MasterPageFile="~/HelpDeskMaster.Master" Title="Register" %>
<%@ Register TagPrefix="hd" TagName="CompanyTextBox" Src="~/CompanyTextBox.ascx" %>
<%@ Register TagPrefix="hd" TagName="LanguageList" Src="~/LanguageList.ascx" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="Register" /></h2>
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
    <table>
        <tr><td><asp:Label ID="lblUsername" runat="server" Text="Username" /> *</td>
            <td><asp:TextBox ID="txUsername" runat="server" onblur="CheckUserName(this)" /> <asp:Label ID="lblCheck" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblEmail" runat="server" Text="Email" /> *</td><td><asp:TextBox ID="txEmail" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblPsw" runat="server" Text="Password" /> *</td><td><asp:TextBox ID="txPsw" runat="server" TextMode="Password" /></td></tr>
        <tr><td><asp:Label ID="lblPsw2" runat="server" Text="Confirm password" /> *</td><td><asp:TextBox ID="txConfirmPsw" runat="server" TextMode="Password" /></td></tr>
        <tr><td><asp:Label ID="lblFirstName" runat="server" Text="First name" /></td><td><asp:TextBox ID="tbFirstName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLastName" runat="server" Text="Last name" /></td><td><asp:TextBox ID="tbLastName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblPhone" runat="server" Text="Phone" /></td><td><asp:TextBox ID="txPhone" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCompany" runat="server" Text="Company" /></td><td><hd:CompanyTextBox ID="tbCompany" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLocation" runat="server" Text="Location" /></td><td><asp:TextBox ID="txLocation" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblLang" runat="server" Text="Language" /></td><td><hd:LanguageList ID="llLang" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblCode" runat="server" Text="Enter the code shown" /> *</td>
            <td><img src="CaptchaImage.ashx" alt="code" /><br /><asp:TextBox ID="txImgCode" runat="server" autocomplete="off" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnRegister" runat="server" Text="Register" OnClick="btnRegister_Click" /></td></tr>
    </table>
    <asp:Label ID="lblErrReq" runat="server" Visible="false" ForeColor="Red" Text="Please fill in all the required fields." />
    <asp:Label ID="lblErrPsw" runat="server" Visible="false" ForeColor="Red" Text="The passwords do not match." />
    <asp:Label ID="lblErrUnameTaken" runat="server" Visible="false" ForeColor="Red" Text="This username is already taken." />
    <asp:Label ID="lblErrWrongCode" runat="server" Visible="false" ForeColor="Red" Text="Wrong code, please try again." />
    <asp:Label ID="lblSuccess" runat="server" Visible="false" Text="Your account has been created." />
</asp:Content>
