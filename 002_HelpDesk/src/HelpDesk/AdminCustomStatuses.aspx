<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminCustomStatuses.aspx.cs" Inherits="HelpDesk.AdminCustomStatuses" MasterPageFile="~/HelpDeskMaster.Master" Title="Custom Statuses" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblCustomStatuses" runat="server" Text="Custom Statuses" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <asp:DataGrid ID="gridCustomStatuses" runat="server" AutoGenerateColumns="false" DataKeyField="StatusID"
                OnItemCommand="gridCustomStatuses_ItemCommand" OnEditCommand="gridCustomStatuses_EditCommand"
                OnUpdateCommand="gridCustomStatuses_UpdateCommand" OnCancelCommand="gridCustomStatuses_CancelCommand">
                <Columns>
                    <asp:BoundColumn DataField="Name" HeaderText="Status" />
                    <asp:BoundColumn DataField="ButtonCaption" HeaderText="Button caption" />
                    <asp:EditCommandColumn EditText="Edit" UpdateText="Update" CancelText="Cancel" CausesValidation="false" />
                </Columns>
            </asp:DataGrid>
        </ContentTemplate>
    </asp:UpdatePanel>

    <h3><asp:Label ID="lblCreateNew" runat="server" Text="New status" /></h3>
    <table>
        <tr><td>Name</td><td><asp:TextBox ID="tbName" runat="server" />
            <asp:RequiredFieldValidator ID="rqName" runat="server" ControlToValidate="tbName" Text="required" ForeColor="Red" /></td></tr>
        <tr><td><asp:Label ID="lblButtonCaption" runat="server" Text="Button caption" /></td><td><asp:TextBox ID="tbButtonCaption" runat="server" />
            <asp:RequiredFieldValidator ID="rqBtnName" runat="server" ControlToValidate="tbButtonCaption" Text="required" ForeColor="Red" /></td></tr>
        <tr><td></td><td><asp:Button ID="btnAdd" runat="server" Text="Add" OnClick="btnAdd_Click" /></td></tr>
    </table>
</asp:Content>
