<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" CodeBehind="newissue.aspx.cs" Inherits="HelpDesk.NewIssue" MasterPageFile="~/HelpDeskMaster.Master" Title="New ticket" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script type="text/javascript">
        function ShowHideUsers() {
            var cb = document.getElementById("<%= cbOnBehalf.ClientID %>");
            var ddl = document.getElementById("<%= ddlUsers.ClientID %>");
            if (cb && ddl) ddl.style.display = cb.checked ? "" : "none";
        }
    </script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <h2><asp:Label ID="lblTitle" runat="server" Text="Submit a ticket" /></h2>
    <table>
        <tr id="trEmail" runat="server">
            <td>Your email</td>
            <td><asp:TextBox ID="tbEmail" runat="server" />
                <asp:RequiredFieldValidator ID="RequiredFieldValidator4" runat="server" ControlToValidate="tbEmail" ErrorMessage="*" /></td>
        </tr>
        <tr id="trBehalf" runat="server">
            <td><asp:CheckBox ID="cbOnBehalf" runat="server" Text="on behalf of" /></td>
            <td><asp:DropDownList ID="ddlUsers" runat="server" style="display:none" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblCat" runat="server" Text="Category" /></td>
            <td><span id="spanSelectCategory" runat="server"></span>
                <asp:CustomValidator ID="custval_Category" runat="server" ErrorMessage="select a category" OnServerValidate="custval_Category_ServerValidate" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblSubj" runat="server" Text="Subject" />
                <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="tbSubj" ErrorMessage="*" /></td>
            <td><asp:TextBox ID="tbSubj" runat="server" MaxLength="255" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="lblBody" runat="server" Text="Details" />
                <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="tbBody" ErrorMessage="*" /></td>
            <td><asp:TextBox ID="tbBody" runat="server" TextMode="MultiLine" Rows="10" Columns="60" /></td>
        </tr>
        <tr>
            <td colspan="2">
                <asp:Repeater ID="rptCustomFields" runat="server">
                    <ItemTemplate><%# HttpUtility.HtmlEncode(Eval("FieldName").ToString()) %>: <%# RenderCustomFieldInput(Eval("Type"), Eval("FieldID")) %><br /></ItemTemplate>
                </asp:Repeater>
            </td>
        </tr>
        <tr id="trCaptcha" runat="server">
            <td><asp:Label ID="lblCode" runat="server" Text="Enter the code shown" /></td>
            <td><img src="CaptchaImage.ashx" alt="code" /><br /><asp:TextBox ID="tbImgCode" runat="server" autocomplete="off" /></td>
        </tr>
        <tr>
            <td></td>
            <td><asp:Button ID="btnAdd" runat="server" Text="Submit" OnClick="btnAdd_Click" /></td>
        </tr>
    </table>
    <h3><asp:Label ID="lblAdvanced" runat="server" Text="Advanced" /></h3>
    <asp:Label ID="lblPriority" runat="server" Text="Priority" />
    <asp:DropDownList ID="ddlPriority" runat="server">
        <asp:ListItem Value="-1">Low</asp:ListItem>
        <asp:ListItem Value="0" Selected="True">Normal</asp:ListItem>
        <asp:ListItem Value="1">High</asp:ListItem>
    </asp:DropDownList><br />
    <asp:Label ID="lblAttachment" runat="server" Text="Attachment" />
    <asp:FileUpload ID="fileUpload" runat="server" /><br />
    <asp:CheckBox ID="cbStraightToKB" runat="server" Text="publish straight to the knowledge base" /><br />
    <asp:CheckBox ID="cbRepeat" runat="server" Text="repeat every" />
    <asp:DropDownList ID="ddlRepeatType" runat="server">
        <asp:ListItem Value="1">day</asp:ListItem>
        <asp:ListItem Value="7">week</asp:ListItem>
        <asp:ListItem Value="30">month</asp:ListItem>
        <asp:ListItem Value="90">3 months</asp:ListItem>
        <asp:ListItem Value="182">6 months</asp:ListItem>
        <asp:ListItem Value="365">year</asp:ListItem>
    </asp:DropDownList>
    starting <asp:TextBox ID="tbDateFrom" runat="server" />
</asp:Content>
