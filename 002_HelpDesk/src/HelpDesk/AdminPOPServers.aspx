<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminPOPServers.aspx.cs" Inherits="HelpDesk.AdminPOPServers" MasterPageFile="~/HelpDeskMaster.Master" Title="Incoming mail servers" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblPOPServers" runat="server" Text="Incoming mail servers" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>The mail checker reads these POP3 and IMAP mailboxes; new messages become tickets (in the mailbox's category, or the default one of the <a href="AdminEmail.aspx">email settings</a>) and replies become comments.</p>
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <asp:DataGrid ID="gridServers" runat="server" AutoGenerateColumns="false"
                OnEditCommand="gridServers_EditCommand" OnCancelCommand="gridServers_CancelCommand"
                OnUpdateCommand="gridServers_UpdateCommand" OnItemCommand="gridServers_ItemCommand"
                OnItemDataBound="gridServers_ItemDataBound">
                <Columns>
                    <asp:BoundColumn HeaderText="Server" DataField="HostName" />
                    <asp:BoundColumn HeaderText="Port" DataField="Port" />
                    <asp:BoundColumn HeaderText="Login" DataField="Login" />
                    <asp:TemplateColumn HeaderText="Password">
                        <ItemTemplate>****</ItemTemplate>
                        <EditItemTemplate><asp:TextBox ID="tbPassword" runat="server" Text='<%# Eval("Password") %>' /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn HeaderText="SSL">
                        <ItemTemplate><%# (bool)Eval("UseSSL") ? "yes" : "" %></ItemTemplate>
                        <EditItemTemplate><asp:CheckBox ID="cbUseSSLEdit" runat="server" Checked='<%# Eval("UseSSL") %>' /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn HeaderText="Category of new tickets">
                        <ItemTemplate><%# HttpUtility.HtmlEncode(GetCategoryNameById(Eval("NewTicketsCategoryID"))) %></ItemTemplate>
                        <EditItemTemplate><asp:DropDownList ID="ddlCategoriesEdit" runat="server" DataSource='<%# CategoriesTable %>' DataTextField="Name" DataValueField="CategoryID" /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:TemplateColumn HeaderText="IMAP">
                        <ItemTemplate><%# (bool)Eval("IsImap") ? "IMAP" : "POP3" %></ItemTemplate>
                        <EditItemTemplate><asp:CheckBox ID="cbIsImapEdit" runat="server" Text="IMAP" Checked='<%# Eval("IsImap") %>' /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:EditCommandColumn EditText="Edit" UpdateText="Update" CancelText="Cancel" CausesValidation="false" />
                    <asp:TemplateColumn>
                        <ItemTemplate><asp:LinkButton runat="server" CommandName="Delete" Text="Delete" CausesValidation="false" /></ItemTemplate>
                    </asp:TemplateColumn>
                </Columns>
            </asp:DataGrid>
        </ContentTemplate>
    </asp:UpdatePanel>

    <h3>Add a mailbox</h3>
    <asp:UpdatePanel ID="UpdatePanel2" runat="server">
        <ContentTemplate>
            <table>
                <tr><td>Type</td><td>
                    <asp:RadioButtonList ID="rbType" runat="server" RepeatDirection="Horizontal">
                        <asp:ListItem Value="POP3" Selected="True">POP3</asp:ListItem>
                        <asp:ListItem Value="IMAP">IMAP</asp:ListItem>
                    </asp:RadioButtonList>
                    <asp:CheckBox ID="cbUseSSL" runat="server" Text="Use SSL" /></td></tr>
                <tr><td>Server</td><td>
                    <asp:TextBox ID="tbHostName" runat="server" />
                    <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="tbHostName" Text="required" ForeColor="Red" /></td></tr>
                <tr><td>Port</td><td>
                    <asp:TextBox ID="tbPort" runat="server" Columns="5" Text="110" />
                    <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="tbPort" Text="required" ForeColor="Red" Display="Dynamic" />
                    <asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="tbPort" ValidationExpression="\d{1,5}" Text="the port is a number" ForeColor="Red" Display="Dynamic" /></td></tr>
                <tr><td>Login</td><td>
                    <asp:TextBox ID="tbLogin" runat="server" />
                    <asp:RequiredFieldValidator ID="RequiredFieldValidator3" runat="server" ControlToValidate="tbLogin" Text="required" ForeColor="Red" /></td></tr>
                <tr><td>Password</td><td>
                    <asp:TextBox ID="tbPassword" runat="server" />
                    <asp:RequiredFieldValidator ID="RequiredFieldValidator4" runat="server" ControlToValidate="tbPassword" Text="required" ForeColor="Red" /></td></tr>
                <tr><td></td><td><asp:Button ID="btnTest" runat="server" Text="Test the connection" OnClick="btnTest_Click" /></td></tr>
                <tr><td>Category of new tickets</td><td>
                    <asp:DropDownList ID="ddlNewTicketCategory" runat="server" DataTextField="Name" DataValueField="CategoryID" /></td></tr>
                <tr><td></td><td><asp:Button ID="btnAdd" runat="server" Text="Add" OnClick="btnAdd_Click" /></td></tr>
            </table>
            <div id="divTestEmail" runat="server"></div>
            <asp:UpdateProgress ID="UpdateProgress1" runat="server">
                <ProgressTemplate>Working...</ProgressTemplate>
            </asp:UpdateProgress>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
