<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminSettings.aspx.cs" Inherits="HelpDesk.AdminSettings" MasterPageFile="~/HelpDeskMaster.Master" Title="General Settings" %>
<%@ Register TagPrefix="hd" TagName="LanguageList" Src="~/LanguageList.ascx" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblSettings" runat="server" Text="General Settings" /></h2>
    <div id="divErrors" runat="server" style="color:Red"></div>
    <asp:Button ID="btnSaveTop" runat="server" Text="Save" OnClick="btnSave_Click" />
    <div id="divTestEmail" runat="server"></div>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3><asp:Label ID="lblDesign" runat="server" Text="Design" /></h3>
    <table>
        <tr><td>Header color</td><td>#<asp:TextBox ID="tbHeaderBGColor" runat="server" MaxLength="6" Columns="7" />
            <asp:RegularExpressionValidator ID="rgxvHeaderColor" runat="server" ControlToValidate="tbHeaderBGColor" ValidationExpression="[0-9a-fA-F]{6}" ErrorMessage="Colors are six hexadecimal digits, like FF7700" Text="bad color" ForeColor="Red" /></td></tr>
        <tr><td>Menu bar color</td><td>#<asp:TextBox ID="tbMenuBarBGColor" runat="server" MaxLength="6" Columns="7" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="tbMenuBarBGColor" ValidationExpression="[0-9a-fA-F]{6}" ErrorMessage="Colors are six hexadecimal digits, like FF7700" Text="bad color" ForeColor="Red" /></td></tr>
        <tr><td>Menu tab color</td><td>#<asp:TextBox ID="tbMenuBarTabColor" runat="server" MaxLength="6" Columns="7" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator2" runat="server" ControlToValidate="tbMenuBarTabColor" ValidationExpression="[0-9a-fA-F]{6}" ErrorMessage="Colors are six hexadecimal digits, like FF7700" Text="bad color" ForeColor="Red" /></td></tr>
        <tr><td>Menu text color</td><td>#<asp:TextBox ID="tbMenuBarTextColor" runat="server" MaxLength="6" Columns="7" />
            <asp:RegularExpressionValidator ID="RegularExpressionValidator3" runat="server" ControlToValidate="tbMenuBarTextColor" ValidationExpression="[0-9a-fA-F]{6}" ErrorMessage="Colors are six hexadecimal digits, like FF7700" Text="bad color" ForeColor="Red" /></td></tr>
        <tr><td>Logo</td><td><asp:FileUpload ID="fileLogo" runat="server" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnResetDesign" runat="server" Text="Reset design to default" OnClick="btnResetDesign_Click" CausesValidation="false" /></td></tr>
    </table>
    <table>
        <tr><td>Title</td><td><asp:TextBox ID="tbInstanceDescr" runat="server" Columns="50" /></td></tr>
        <tr id="trInstanceName" runat="server"><td>Help desk name (address)</td><td><asp:TextBox ID="tbInstanceName" runat="server" /></td></tr>
        <tr id="trInstanceDomain" runat="server"><td>Custom domain</td><td><asp:TextBox ID="tbInstanceDomain" runat="server" /></td></tr>
    </table>

    <h3><asp:Label ID="lblVarious" runat="server" Text="Various" /></h3>
    <asp:CheckBox ID="cbAllowGuestSubmission" runat="server" Text="Allow guests (not signed in) to submit tickets" /><br />
    <asp:CheckBox ID="cbDisableCaptcha" runat="server" Text="Disable the captcha" /><br />
    <asp:CheckBox ID="cbAllowAnonymousKBAccess" runat="server" Text="Allow anonymous access to the knowledge base" /><br />
    <asp:CheckBox ID="chkAllowUserRegistration" runat="server" Text="Allow users to register" /><br />
    <asp:CheckBox ID="cbRestrictIssueDeletion" runat="server" Text="Only administrators can delete tickets" /><br />
    <asp:CheckBox ID="cbRestrictIssueClosing" runat="server" Text="Only technicians can close tickets" /><br />
    <asp:CheckBox ID="cbSeeEveryonesIssues" runat="server" Text="Users can see everyone's tickets" /><br />
    <asp:CheckBox ID="cbDisableKB" runat="server" Text="Disable the knowledge base" /><br />
    <asp:CheckBox ID="cbDisableAssets" runat="server" Text="Disable assets" />
    <table>
        <tr><td><asp:Label ID="lblLang" runat="server" Text="Language" /></td><td><hd:LanguageList ID="llLang" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblMaxAttachSize" runat="server" Text="Maximum attachment size (KB)" /></td>
            <td><asp:TextBox ID="tbMaxAttachSize" runat="server" Columns="6" />
                <asp:CustomValidator ID="cstvalAttachSize" runat="server" ControlToValidate="tbMaxAttachSize" OnServerValidate="cstvalAttachSize_ServerValidate" ErrorMessage="At most 5000 KB" Text="at most 5000 KB" ForeColor="Red" /></td></tr>
        <tr><td><asp:Label ID="lblDefaultCategory" runat="server" Text="Default category of new tickets" /></td><td><asp:DropDownList ID="ddlNewIssueCat" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblAutoLoginSharedSecret" runat="server" Text="Auto-login shared secret" /></td>
            <td><asp:TextBox ID="tbAutoLoginSharedSecret" runat="server" /> <asp:Label ID="lblAutoLoginSharedSecretHelp" runat="server" Text="used by other applications to sign their users in" /></td></tr>
        <tr><td><asp:Label ID="lblServerTimeOffsetTitle" runat="server" Text="Server time offset" /></td>
            <td><asp:TextBox ID="tbServerTimeOffset" runat="server" Columns="4" /> <asp:Label ID="lblServerTimeOffsetHelp" runat="server" Text="hours added to the server's clock" /></td></tr>
        <tr><td><asp:Label ID="lblHoursToEscalate" runat="server" Text="Escalate tickets not updated for" /></td>
            <td><asp:TextBox ID="tbHoursToEscalateAfter" runat="server" Columns="4" /> <asp:Label ID="lblHoursToEscalateHelp" runat="server" Text="hours (0 - never)" />
                <asp:CheckBox ID="cbDontSendEscalationToSubmitter" runat="server" Text="Do not send the escalation to the submitter" /></td></tr>
        <tr><td><asp:Label ID="lblDaysToCloseAfter" runat="server" Text="Close tickets not updated for" /></td>
            <td><asp:TextBox ID="tbDaysToCloseAfter" runat="server" Columns="4" /> days (0 - never)</td></tr>
    </table>

    <h3><asp:Label ID="Label1" runat="server" Text="Email notifications" /></h3>
    <asp:CheckBox ID="cbEmail" runat="server" Text="Enable email notifications" /><br />
    <asp:CheckBox ID="cbDisableWelcomeMessage" runat="server" Text="Do not send the welcome message to new users" /><br />
    <asp:CheckBox ID="cbDisableCloseNotification" runat="server" Text="Do not notify when a ticket is closed" /><br />
    <asp:CheckBox ID="cbSendTechniciansEmailOnNewIssue" runat="server" Text="Notify technicians of new tickets" />
    <table>
        <tr><td><asp:Label ID="lblReplyTo" runat="server" Text="Reply-to address" /></td>
            <td><asp:TextBox ID="tbReplyTo" runat="server" Columns="40" /> <asp:Label ID="lblReplyToNote" runat="server" Text="the mailbox the mail checker reads, so that replies become comments" /></td></tr>
        <tr><td><asp:Label ID="lblFromName" runat="server" Text="From name" /></td>
            <td><asp:TextBox ID="tbFromName" runat="server" Columns="40" />
                <asp:CheckBox ID="cbUseFromNameForUserOrigMsgs" runat="server" Text="also for messages from users" /></td></tr>
    </table>
    <div id="divDefaultSMTP" runat="server"><asp:CheckBox ID="cbUseDefaultSMTP" runat="server" Text="Use the default mail server" /></div>
    <table>
        <tr><td><asp:Label ID="lblFrom" runat="server" Text="From address" /></td><td><asp:TextBox ID="tbFrom" runat="server" Columns="40" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPServer" runat="server" Text="SMTP server" /></td><td><asp:TextBox ID="tbSMTPServer" runat="server" Columns="40" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPPort" runat="server" Text="SMTP port" /></td><td><asp:TextBox ID="tbSMTPPort" runat="server" Columns="5" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbSmtpAuth" runat="server" Text="The server requires authentication" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPUser" runat="server" Text="SMTP user" /></td><td><asp:TextBox ID="tbSMTPUser" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPPassword" runat="server" Text="SMTP password" /></td><td><asp:TextBox ID="tbSMTPPsw" runat="server" TextMode="Password" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbSMTPUseSSL" runat="server" Text="Use SSL" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnTestSMTP" runat="server" Text="Send a test email" OnClick="btnTestSMTP_Click" CausesValidation="false"
            OnClientClick="return askTestEmail();" />
            <asp:HiddenField ID="hiddenTestEmail" runat="server" /></td></tr>
    </table>
    <script type="text/javascript">
        // the test email goes to the address asked here
        function askTestEmail() {
            var a = prompt('Send the test email to:', '');
            if (!a) return false;
            document.getElementById('<%= hiddenTestEmail.ClientID %>').value = a;
            return true;
        }
    </script>
    <h3><asp:Label ID="lblEmailTemplate" runat="server" Text="Email template" /></h3>
    <asp:CheckBox ID="cbSendHtmlEmails" runat="server" Text="Send HTML emails" /><br />
    Subject: <asp:TextBox ID="tbEmailSubjectTemplate" runat="server" Columns="60" /><br />
    <asp:TextBox ID="tbEmailTemplate" runat="server" TextMode="MultiLine" Rows="14" Columns="80" /><br />
    <asp:Button ID="btnResetTemplate" runat="server" Text="Reset the template to default" OnClick="btnResetTemplate_Click" CausesValidation="false" />

    <h3><asp:Label ID="lblIncomingHandler" runat="server" Text="Incoming email" /></h3>
    <p><asp:Label ID="lblIcomingPrompt" runat="server" Text="The mail checker turns the messages of the mailboxes set in Incoming mail servers into tickets and comments." /></p>
    <asp:CheckBox ID="cbMailCheckerEnabled" runat="server" Text="Enable the mail checker" /><br />
    <asp:CheckBox ID="cbMailCheckerAllowUnregisteredUsers" runat="server" Text="Accept mail from unregistered senders" />
    <asp:Label ID="lblMailCheckerHelp" runat="server" Text="(a user is created for each new sender)" />
    <table>
        <tr><td><asp:Label ID="lblInterval" runat="server" Text="Check every (minutes)" /></td><td><asp:TextBox ID="tbMailCheckerInterval" runat="server" Columns="4" /></td></tr>
        <tr><td><asp:Label ID="lblDefCat" runat="server" Text="Category of new tickets" /></td><td><asp:DropDownList ID="ddlCat" runat="server" /></td></tr>
    </table>

    <h3>CRM</h3>
    <table>
        <tr><td><asp:Label ID="lblCRMRootUrl" runat="server" Text="CRM address" /></td><td><asp:TextBox ID="tbCRMRootUrl" runat="server" Columns="50" /></td></tr>
        <tr><td><asp:Label ID="lblCRMSharedKey" runat="server" Text="CRM shared key" /></td><td><asp:TextBox ID="tbCRMSharedKey" runat="server" Columns="50" /></td></tr>
        <tr><td><asp:Label ID="lblCRMBaseUrl" runat="server" Text="CRM web service address" /></td><td><asp:TextBox ID="tbCRMBaseUrl" runat="server" Columns="50" /></td></tr>
    </table>
    <p><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" /></p>
</asp:Content>
