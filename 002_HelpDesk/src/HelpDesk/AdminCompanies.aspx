<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AdminCompanies.aspx.cs" Inherits="HelpDesk.AdminCompanies" MasterPageFile="~/HelpDeskMaster.Master" Title="Companies" %>
<%@ Register TagPrefix="hd" TagName="CRMCompanyList" Src="~/CRMCompanyList.ascx" %>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <h2><asp:Label ID="lblCompanies" runat="server" Text="Companies" /></h2>
</asp:Content>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p><asp:Label ID="lblCompaniesDesc" runat="server" Text="The companies of your users, and the CRM company each one is linked to." /></p>
    <p><asp:Label ID="lbTrial" runat="server" ForeColor="Red" Text="Linking companies to CRM companies is disabled in the trial version." /></p>
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <asp:DataGrid ID="gridCompanies" runat="server" AutoGenerateColumns="false" DataKeyField="CompanyID"
                OnEditCommand="gridCompanies_EditCommand" OnUpdateCommand="gridCompanies_UpdateCommand"
                OnCancelCommand="gridCompanies_CancelCommand" OnItemDataBound="gridCompanies_ItemDataBound">
                <Columns>
                    <asp:TemplateColumn HeaderText="Company">
                        <ItemTemplate><a href='User/Company/<%# Eval("CompanyID") %>'><%# HttpUtility.HtmlEncode(Eval("Name")) %></a></ItemTemplate>
                    </asp:TemplateColumn>
                    <asp:BoundColumn HeaderText="Email domain" DataField="EmailDomain" ReadOnly="true" />
                    <asp:TemplateColumn HeaderText="CRM company">
                        <ItemTemplate><span id="spanCrm" runat="server"></span></ItemTemplate>
                        <EditItemTemplate><hd:CRMCompanyList ID="crmList" runat="server" /></EditItemTemplate>
                    </asp:TemplateColumn>
                    <asp:EditCommandColumn EditText="Edit" UpdateText="Update" CancelText="Cancel" />
                </Columns>
            </asp:DataGrid>
            <div id="pError" runat="server">
                <asp:Label ID="lbError" runat="server" Text="The CRM company list could not be loaded." />
                <div id="lbException" runat="server"></div>
            </div>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
