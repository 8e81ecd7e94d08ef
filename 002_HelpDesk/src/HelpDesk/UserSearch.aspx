<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="UserSearch.aspx.cs" Inherits="HelpDesk.UserSearch" MasterPageFile="~/HelpDeskMaster.Master" Title="User search" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2>User search</h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>
        <asp:TextBox ID="tbSearch" runat="server" />
        <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
        (at least 3 characters: name, phone, company, location or notes)
    </p>
    <asp:DataGrid ID="gridUsers" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:TemplateColumn HeaderText="Username">
                <ItemTemplate><a href='ViewUser.aspx?UserID=<%# Eval("UserID") %>'><%# HttpUtility.HtmlEncode(Eval("UserName")) %></a></ItemTemplate>
            </asp:TemplateColumn>
            <asp:BoundColumn HeaderText="First name" DataField="FirstName" />
            <asp:BoundColumn HeaderText="Last name" DataField="LastName" />
            <asp:BoundColumn HeaderText="Company" DataField="Company" />
            <asp:BoundColumn HeaderText="Email notifications" DataField="SendEmail" />
            <asp:BoundColumn HeaderText="Last seen" DataField="LastSeen" />
        </Columns>
    </asp:DataGrid>
</asp:Content>
