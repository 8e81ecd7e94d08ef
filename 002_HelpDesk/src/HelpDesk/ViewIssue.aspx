<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" CodeBehind="ViewIssue.aspx.cs" Inherits="HelpDesk.ViewIssue" MasterPageFile="~/HelpDeskMaster.Master" Title="Ticket" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script type="text/javascript">
        function Toggle(id, show) {
            var el = document.getElementById(id);
            if (el) el.style.display = show ? "" : "none";
            return false;
        }
        function ShowEditor() {
            document.getElementById("<%= divEditor.ClientID %>").style.display = "";
        }
        function EditComment(commentId, issueId) {
            window.location = "EditComment.aspx?CommentID=" + commentId + "&IssueID=" + issueId;
        }
        function PromptToTakeOver() {
            if (confirm("Take over this ticket?"))
                document.getElementById("<%= hiddenTakeover.ClientID %>").value = "1";
        }
        function TemplateChange(ddl) {
            var v = ddl.value;
            if (/^del\d+$/.test(v)) {
                if (confirm("Delete this template?"))
                    document.getElementById("<%= btnDeleteTemplate.ClientID %>").click();
            } else if (v != "") {
                document.getElementById("<%= tbNewComment.ClientID %>").value = v;
            }
        }
        function RemoveSubscriber(userId) {
            PageMethods.RemoveSubscriber(userId, <%= _issueID %>, function () {
                var hidden = document.getElementById("<%= hiddenSubscribers.ClientID %>");
                hidden.value = hidden.value.replace(";" + userId + ";", ";");
                Toggle("sub" + userId, false);
            });
            return false;
        }
        function AddSubscriber() {
            var id = prompt("User ID of the new subscriber (added with the next comment)");
            if (id && /^\d+$/.test(id)) {
                var hidden = document.getElementById("<%= hiddenSubscribers.ClientID %>");
                if (hidden.value.indexOf(";" + id + ";") < 0) hidden.value += id + ";";
                document.getElementById("spanAddedSubscribers").innerHTML += " #" + id;
            }
            return false;
        }
        document.onkeydown = function (e) {
            e = e || window.event;
            var target = e.target || e.srcElement;
            if (e.ctrlKey && e.keyCode == 13 && target && target.id == "<%= tbNewComment.ClientID %>")
                document.getElementById("<%= btnAddComment.ClientID %>").click();
        };
        var stopWatchStart = null, stopWatchTimer = null;
        function StopWatch() {
            var span = document.getElementById("<%= spanStopWatch.ClientID %>");
            if (stopWatchTimer) { clearInterval(stopWatchTimer); stopWatchTimer = null; return; }
            stopWatchStart = new Date();
            stopWatchTimer = setInterval(function () {
                var s = Math.floor((new Date() - stopWatchStart) / 1000);
                var pad = function (n) { return (n < 10 ? "0" : "") + n; };
                span.innerHTML = pad(Math.floor(s / 3600)) + ":" + pad(Math.floor(s / 60) % 60) + ":" + pad(s % 60);
            }, 1000);
        }
    </script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder2" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
    <asp:UpdatePanel ID="updButtons" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <asp:Button ID="btnReOpen" runat="server" Text="Reopen" OnClick="btnReOpen_Click" />
            <asp:Button ID="btnTake" runat="server" Text="Take over" OnClick="btnTake_Click" />
            <asp:Repeater ID="rptCustomButtons" runat="server" OnItemCommand="rptCustomButtons_ItemCommand">
                <ItemTemplate><asp:Button ID="btnStatus" runat="server" CommandArgument='<%# Eval("StatusID") %>' Text='<%# Eval("ButtonCaption") %>' /></ItemTemplate>
            </asp:Repeater>
            <asp:Button ID="btnInProcess" runat="server" Text="In progress" OnClick="btnInProcess_Click" />
            <asp:Button ID="btnClose" runat="server" Text="Close" OnClick="btnClose_Click" />
            <button id="htmlBtnEdit" runat="server" type="button" onclick="ShowEditor();"><asp:Label ID="lblEdit" runat="server" Text="Edit" /></button>
            <asp:Button ID="btnDelete" runat="server" Text="Delete" OnClientClick="return confirm('Are you sure you want to delete this ticket?');" OnClick="btnDelete_Click" />
            <asp:Button ID="btnDelKB" runat="server" Text="Remove from KB" OnClick="btnDelKB_Click" />
            <asp:Button ID="btnKB" runat="server" Text="Publish to KB" OnClick="btnKB_Click" />
            <asp:Button ID="btnKBTechsOnly" runat="server" Text="Publish to KB (techs only)" OnClick="btnKBTechsOnly_Click" />
            <asp:Button ID="btnDisableEscalation" runat="server" Text="Disable escalation" OnClick="btnDisableEscalation_Click" />
            <asp:Button ID="btnEnableEscalation" runat="server" Text="Enable escalation" OnClick="btnEnableEscalation_Click" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
<asp:Content ID="Content3" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <div id="divEditor" runat="server" style="display:none">
        <asp:TextBox ID="tbSubject" runat="server" Columns="80" /><br />
        <asp:TextBox ID="tbBody" runat="server" TextMode="MultiLine" Rows="8" Columns="80" /><br />
        <asp:Button ID="btnEdit" runat="server" Text="Save" OnClick="btnEdit_Click" />
    </div>
    <h2><asp:Label ID="lblSubject" runat="server" /></h2>
    <table>
        <tr>
            <td valign="top">
                <asp:Label ID="lblBodyTitle" runat="server" Text="Details" />:
                <div><asp:Label ID="lblBody" runat="server" /></div>
                <asp:UpdatePanel ID="updAttachments" runat="server">
                    <ContentTemplate>
                        <asp:Repeater ID="rptAttachmetns" runat="server" OnItemCommand="rptAttachmetns_ItemCommand">
                            <ItemTemplate>
                                <a href="GetAttachment.ashx?FileID=<%# Eval("FileID") %>"><%# HttpUtility.HtmlEncode(Eval("FileName").ToString()) %></a>
                                <asp:LinkButton ID="lnkDelFile" runat="server" CommandName="del" CommandArgument='<%# Eval("FileID") %>' OnClientClick="return confirm('Delete this file?');">x</asp:LinkButton><br />
                            </ItemTemplate>
                        </asp:Repeater>
                        <asp:HiddenField ID="hiddenFilesList" runat="server" />
                    </ContentTemplate>
                </asp:UpdatePanel>
            </td>
            <td valign="top">
                <table>
                    <tr>
                        <td><asp:Label ID="lblCatTitle" runat="server" Text="Category" /></td>
                        <td>
                            <asp:UpdatePanel ID="UpdatePanel1" runat="server">
                                <ContentTemplate>
                                    <asp:Label ID="lblCat" runat="server" />
                                    <asp:Button ID="btnChangeCategory" runat="server" Text="change" CausesValidation="false" OnClick="btnChangeCategory_Click" />
                                    <span id="spanCategories" runat="server" visible="false"></span>
                                    <asp:Button ID="btnSaveCategory" runat="server" Text="save" Visible="false" CausesValidation="false" OnClick="btnSaveCategory_Click" />
                                </ContentTemplate>
                            </asp:UpdatePanel>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblFrom" runat="server" Text="From" /></td>
                        <td>
                            <asp:UpdatePanel ID="updFromUser" runat="server">
                                <ContentTemplate>
                                    <a id="lnkFrom" runat="server"></a>
                                    <span id="spanFromCompany" runat="server"><a id="lnkFromCompany" runat="server"></a><span id="lnkCRM" runat="server"></span></span>
                                    <asp:Button ID="btnChangeFromUser" runat="server" Text="change" CausesValidation="false" OnClick="btnChangeFromUser_Click" />
                                    <asp:DropDownList ID="ddlFromUsers" runat="server" Visible="false" />
                                    <asp:Button ID="btnSaveFromUser" runat="server" Text="save" Visible="false" CausesValidation="false" OnClick="btnSaveFromUser_Click" />
                                </ContentTemplate>
                            </asp:UpdatePanel>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblPriorityTitle" runat="server" Text="Priority" /></td>
                        <td>
                            <asp:UpdatePanel ID="updPriority" runat="server">
                                <ContentTemplate>
                                    <a href="#" onclick="return Toggle('spanEditPriority', true);"><asp:Label ID="lblPriority" runat="server" /></a>
                                    <span id="spanEditPriority" style="display:none">
                                        <asp:DropDownList ID="ddlPriority" runat="server">
                                            <asp:ListItem Value="-1">Low</asp:ListItem>
                                            <asp:ListItem Value="0">Normal</asp:ListItem>
                                            <asp:ListItem Value="1">High</asp:ListItem>
                                        </asp:DropDownList>
                                        <asp:Button ID="btnSavePriority" runat="server" Text="save" CausesValidation="false" OnClick="btnSavePriority_Click" />
                                        <a href="#" onclick="return Toggle('spanEditPriority', false);"><asp:Label ID="lblCancel2" runat="server" Text="cancel" /></a>
                                    </span>
                                </ContentTemplate>
                            </asp:UpdatePanel>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblDateTitle" runat="server" Text="Date" /></td>
                        <td><asp:Label ID="lblDate" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblDueDateTitle" runat="server" Text="Due date" /></td>
                        <td id="tdDueDate" runat="server">
                            <asp:UpdatePanel ID="updDueDate" runat="server">
                                <ContentTemplate>
                                    <a href="#" onclick="return Toggle('spanEditDueDate', true);"><asp:Label ID="lblDueDate" runat="server" /> (change)</a>
                                    <span id="spanEditDueDate" style="display:none">
                                        <input type="hidden" id="hiddenOldDate" runat="server" />
                                        <asp:TextBox ID="txDueDate" runat="server" />
                                        <asp:Button ID="btnSaveDueDate" runat="server" Text="save" CausesValidation="false" OnClick="btnSaveDueDate_Click" />
                                        <a href="#" onclick="document.getElementById('<%= txDueDate.ClientID %>').value = document.getElementById('<%= hiddenOldDate.ClientID %>').value; return Toggle('spanEditDueDate', false);"><asp:Label ID="lblCancel3" runat="server" Text="cancel" /></a>
                                    </span>
                                </ContentTemplate>
                            </asp:UpdatePanel>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblStatusTitle" runat="server" Text="Status" /></td>
                        <td>
                            <asp:UpdatePanel ID="updStatus" runat="server" UpdateMode="Conditional">
                                <ContentTemplate><asp:Label ID="lblStatus" runat="server" /></ContentTemplate>
                            </asp:UpdatePanel>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblIDTitle" runat="server" Text="Ticket #" /></td>
                        <td><asp:Label ID="lblIssueID" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblAssignedTo" runat="server" Text="Assigned to" /></td>
                        <td>
                            <asp:UpdatePanel ID="updAssignee" runat="server">
                                <ContentTemplate>
                                    <a id="lnkAssignedTo" runat="server"></a>
                                    <asp:Button ID="btnAssign" runat="server" Text="assign" CausesValidation="false" OnClick="btnAssign_Click" />
                                    <asp:DropDownList ID="ddlAssignee" runat="server" Visible="false" />
                                    <asp:Button ID="btnSaveAssignee" runat="server" Text="save" Visible="false" CausesValidation="false" OnClick="btnSaveAssignee_Click" />
                                </ContentTemplate>
                            </asp:UpdatePanel>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblTimeSpentTitle" runat="server" Text="Time spent" /></td>
                        <td>
                            <asp:UpdatePanel ID="updSpent" runat="server">
                                <ContentTemplate>
                                    <a href="#" onclick="return Toggle('spanEditTime', true);"><asp:Label ID="lblTimeSpent" runat="server" /></a>
                                    <span id="spanEditTime" style="display:none">
                                        <asp:TextBox ID="tbTimeSpent" runat="server" Columns="8" />
                                        <asp:RegularExpressionValidator ID="rxvTimeSpent" runat="server" ControlToValidate="tbTimeSpent" ValidationExpression="\d{1,2}:\d\d:\d\d" ValidationGroup="TimeSpent" ErrorMessage="hh:mm:ss" />
                                        <asp:Button ID="btnSaveTimeSpent" runat="server" Text="save" ValidationGroup="TimeSpent" OnClick="btnSaveTimeSpent_Click" />
                                        <a href="#" onclick="return Toggle('spanEditTime', false);"><asp:Label ID="lblCancel" runat="server" Text="cancel" /></a>
                                    </span>
                                    <button id="btnTimeSpent" runat="server" type="button" onclick="StopWatch();">stopwatch</button>
                                    <span id="spanStopWatch" runat="server">00:00:00</span>
                                    <asp:Button ID="btnAddTimeSpent" runat="server" Text="add" CausesValidation="false" OnClick="btnAddTimeSpent_Click" />
                                </ContentTemplate>
                            </asp:UpdatePanel>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblStartDateTitle" runat="server" Text="Started" /></td>
                        <td><asp:Label ID="lblStartDate" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="lblCloseDateTitle" runat="server" Text="Closed" /></td>
                        <td><asp:Label ID="lblCloseDate" runat="server" /></td>
                    </tr>
                    <tr id="trRepeat" runat="server">
                        <td>Repeat</td>
                        <td><a href="TicketSchedule.aspx?TicketID=<%= _issueID %>"><asp:Label ID="lblScheduled" runat="server" Text="scheduled" /><asp:Label ID="lblNotScheduled" runat="server" Text="not scheduled" /></a></td>
                    </tr>
                </table>
                <asp:Repeater ID="rptCustomFields" runat="server">
                    <ItemTemplate><%# HttpUtility.HtmlEncode(Eval("FieldName").ToString()) %>: <%# HttpUtility.HtmlEncode(Eval("ValueWithOption").ToString()) %><br /></ItemTemplate>
                </asp:Repeater>
                <asp:Repeater ID="rptRelatedTickets" runat="server">
                    <HeaderTemplate>Related tickets:<br /></HeaderTemplate>
                    <ItemTemplate><a href="ViewIssue.aspx?IssueID=<%# Eval("IssueID") %>">#<%# Eval("IssueID") %> <%# Eval("Subject") %></a><br /></ItemTemplate>
                </asp:Repeater>
            </td>
        </tr>
    </table>
    <asp:UpdatePanel ID="updComments" runat="server" UpdateMode="Conditional">
        <Triggers><asp:PostBackTrigger ControlID="btnAddCommentWithUpload" /></Triggers>
        <ContentTemplate>
            <asp:Label ID="lblSubscribers" runat="server" Text="Subscribers" />:
            <asp:Repeater ID="rptSubscribers" runat="server">
                <ItemTemplate><span id="sub<%# Eval("UserID") %>"><a href="ViewUser.aspx?UserID=<%# Eval("UserID") %>"><%# HttpUtility.HtmlEncode(Eval("UserName").ToString()) %></a><%# IsTech ? " <a href=\"#\" onclick=\"return RemoveSubscriber(" + Eval("UserID") + ");\">x</a>" : "" %></span> </ItemTemplate>
            </asp:Repeater>
            <span id="spanAddedSubscribers"></span>
            <a id="aNewSubscriber" runat="server" href="#" onclick="return AddSubscriber();"><asp:Label ID="lblAddSubscriber" runat="server" Text="add subscriber" /></a>
            <span id="spanNewUser" runat="server"><a href="User/New?viewIssue=<%= _issueID %>">new user</a></span>
            <asp:HiddenField ID="hiddenSubscribers" runat="server" />
            <br />
            <asp:DropDownList ID="ddlTemplates" runat="server" Visible="false" onchange="TemplateChange(this);">
                <asp:ListItem Value="">(templates)</asp:ListItem>
            </asp:DropDownList>
            <asp:Button ID="btnDeleteTemplate" runat="server" Text="delete template" style="display:none" CausesValidation="false" OnClick="btnDeleteTemplate_Click" /><br />
            <asp:TextBox ID="tbNewComment" runat="server" TextMode="MultiLine" Rows="6" Columns="80" /><br />
            <asp:Button ID="btnAddComment" runat="server" Text="Add comment" CausesValidation="false" OnClick="btnAddComment_Click" />
            <asp:CheckBox ID="cbTechsOnly" runat="server" Text="for techs only" />
            <asp:CheckBox ID="cbSaveTemplate" runat="server" Text="save as template" />
            <asp:HiddenField ID="hiddenTakeover" runat="server" />
            <br />
            <asp:Label ID="lblAttachFile" runat="server" Text="Attach a file" />
            (<asp:Label ID="lblChooseFile" runat="server" Text="choose it, then add the comment with it" />):
            <asp:FileUpload ID="fileUpload" runat="server" />
            <asp:Button ID="btnAddCommentWithUpload" runat="server" Text="Add comment with file" CausesValidation="false" OnClick="btnAddCommentWithUpload_Click" />
            <h3><asp:Label ID="lblLog" runat="server" Text="Comments and history" /></h3>
            <table>
                <asp:Repeater ID="rptComments" runat="server" OnItemDataBound="rptComments_ItemDataBound">
                    <ItemTemplate>
                        <tr id="trDay" runat="server" visible="false">
                            <td colspan="2"><b><%# ((DateTime)Eval("CommentDate")).ToLongDateString() %></b></td>
                        </tr>
                        <tr class="<%# GetCssClassName(Eval("UserName"), Eval("IsSystem")) %>">
                            <td valign="top"><%# HttpUtility.HtmlEncode(HelpDesk.BusinessLayer.User.GetUserFullName(Eval("UserName"), Eval("FirstName"), Eval("LastName"))) %><br /><%# ((DateTime)Eval("CommentDate")).ToShortTimeString() %></td>
                            <td valign="top" class="<%# GetCommentEditCSSClass(Eval("UserID"), _issueID, Eval("IsSystem")) %>" onclick="<%# GetCommentEditLink(Eval("CommentID"), Eval("UserID"), _issueID, Eval("IsSystem")) %>">
                                <%# (bool)Eval("ForTechsOnly") ? "<i>(for techs only)</i> " : "" %><%# NorviNix.StringUtils.BBCode2HTML(Eval("Body").ToString()) %>
                                <asp:Repeater ID="rptCommentFiles" runat="server" Visible="false">
                                    <ItemTemplate><br /><a href="GetAttachment.ashx?FileID=<%# Eval("FileID") %>"><%# HttpUtility.HtmlEncode(Eval("FileName").ToString()) %></a></ItemTemplate>
                                </asp:Repeater>
                            </td>
                        </tr>
                    </ItemTemplate>
                </asp:Repeater>
            </table>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
