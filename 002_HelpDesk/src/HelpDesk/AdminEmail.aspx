<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Admin_Email.aspx.cs" Inherits="HelpDesk.AdminEmail" MasterPageFile="~/HelpDeskMaster.Master" Title="Email Settings" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblTitle" runat="server" Text="Email Settings" /></h2>
    <asp:Button ID="btnSaveTop" runat="server" Text="Save" OnClick="btnSave_Click" />
    <div id="divTestEmail" runat="server"></div>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3><asp:Label ID="lblIncomingHandler" runat="server" Text="Incoming email" /></h3>
    <p><asp:Label ID="lblIcomingPrompt" runat="server" Text="The mail checker turns the messages of the mailboxes set in Incoming mail servers into tickets and comments." />
        <a href="AdminPOPServers.aspx">Incoming mail servers</a></p>
    <asp:CheckBox ID="cbMailCheckerEnabled" runat="server" Text="Enable the mail checker" /><br />
    <asp:CheckBox ID="cbMailCheckerAllowUnregisteredUsers" runat="server" Text="Accept mail from unregistered senders" />
    <asp:Label ID="lblMailCheckerHelp" runat="server" Text="(a user is created for each new sender)" />
    <table>
        <tr><td><asp:Label ID="lblInterval" runat="server" Text="Check every (minutes)" /></td><td><asp:TextBox ID="tbMailCheckerInterval" runat="server" Columns="4" /></td></tr>
        <tr><td><asp:Label ID="lblDefCat" runat="server" Text="Category of new tickets" /></td><td><asp:DropDownList ID="ddlCat" runat="server" /></td></tr>
    </table>

    <h3><asp:Label ID="Label1" runat="server" Text="Notifications" /></h3>
    <p><asp:Label ID="Label2" runat="server" Text="Use the options below to enable or disable specific email notifications for your users" /></p>
    <asp:CheckBox ID="cbEmail" runat="server" Text="Enable email notifications" /><br />
    <asp:CheckBox ID="cbDisableCloseNotification" runat="server" Text="Do not notify when a ticket is closed" /><br />
    <asp:CheckBox ID="cbSendAdminEmailOnNewIssue" runat="server" Text="Notify administrators of new tickets" /><br />
    <asp:CheckBox ID="cbSendTechniciansEmailOnNewIssue" runat="server" Text="Notify technicians of new tickets" /><br />
    <asp:CheckBox ID="cbNotifyAllTechsOnReply" runat="server" Text="Notify all technicians of replies" /><br />
    <asp:CheckBox ID="cbDontAddCC" runat="server" Text="Do not add CC recipients of incoming mail to the ticket's subscribers" /><br />
    <asp:CheckBox ID="cbSendTechSMSOnNewIssue" runat="server" Text="Text technicians about new tickets (SMS)" />
    <table>
        <tr><td><asp:Label ID="lblReplyTo" runat="server" Text="Reply-to address" /></td>
            <td><asp:TextBox ID="tbReplyTo" runat="server" Columns="40" /> <asp:Label ID="lblReplyToNote" runat="server" Text="the mailbox the mail checker reads, so that replies become comments" /></td></tr>
        <tr><td><asp:Label ID="lblFromName" runat="server" Text="From name" /></td>
            <td><asp:TextBox ID="tbFromName" runat="server" Columns="40" />
                <asp:CheckBox ID="cbUseFromNameForUserOrigMsgs" runat="server" Text="also for messages from users" /></td></tr>
    </table>

    <h3>Outgoing mail (SMTP)</h3>
    <div id="divDefaultSMTP" runat="server"><asp:CheckBox ID="cbUseDefaultSMTP" runat="server" Text="Use the default mail server" /></div>
    <table>
        <tr><td><asp:Label ID="lblFrom" runat="server" Text="From address" /></td><td><asp:TextBox ID="tbFrom" runat="server" Columns="40" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPServer" runat="server" Text="SMTP server" /></td><td><asp:TextBox ID="tbSMTPServer" runat="server" Columns="40" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPPort" runat="server" Text="SMTP port" /></td><td><asp:TextBox ID="tbSMTPPort" runat="server" Columns="5" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbSmtpAuth" runat="server" Text="The server requires authentication" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPUser" runat="server" Text="SMTP user" /></td><td><asp:TextBox ID="tbSMTPUser" runat="server" /></td></tr>
        <tr><td><asp:Label ID="lblSMTPPassword" runat="server" Text="SMTP password" /></td><td><asp:TextBox ID="tbSMTPPsw" runat="server" TextMode="Password" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="cbSMTPUseSSL" runat="server" Text="Use SSL" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnTestSMTP" runat="server" Text="Send a test email" OnClick="btnTestSMTP_Click" CausesValidation="false" OnClientClick="return askTestEmail();" />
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

    <h3><asp:Label ID="lblEmailTemplate" runat="server" Text="Email templates" /></h3>
    <p>New ticket (to technicians). Subject:<br /><asp:TextBox ID="tbNewIssueEmailSubject" runat="server" Columns="60" /><br />
        <asp:Label ID="Label6" runat="server" Text="Body:" /><br />
        <asp:TextBox ID="tbNewIssueEmailTemplate" runat="server" TextMode="MultiLine" Rows="8" Columns="80" /></p>
    <p><asp:Label ID="Label3" runat="server" Text="Ticket updated. Subject:" /><br /><asp:TextBox ID="tbEmailSubjectTemplate" runat="server" Columns="60" /><br />
        <asp:Label ID="Label4" runat="server" Text="Body:" /><br />
        <asp:TextBox ID="tbEmailTemplate" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /></p>
    <p>Welcome message (to new users). Subject:<br /><asp:TextBox ID="tbWelcomeSubj" runat="server" Columns="60" /><br />
        Body:<br /><asp:TextBox ID="tbWelcomeBody" runat="server" TextMode="MultiLine" Rows="6" Columns="80" /></p>
    <p>New ticket confirmation (to the submitter). Subject:<br /><asp:TextBox ID="tbNewIssueConfirmSubj" runat="server" Columns="60" /><br />
        <asp:Label ID="Label7" runat="server" Text="Body:" /><br />
        <asp:TextBox ID="tbNewIssueConfirmBody" runat="server" TextMode="MultiLine" Rows="6" Columns="80" /></p>
    <asp:Button ID="btnResetTemplate" runat="server" Text="Reset the templates to default" OnClick="btnResetTemplate_Click" CausesValidation="false" />
    <p><asp:Button ID="btnSaveBottom" runat="server" Text="Save" OnClick="btnSave_Click" /></p>
</asp:Content>
