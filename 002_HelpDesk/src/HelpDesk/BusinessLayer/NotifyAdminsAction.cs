/*
 * Automation action that emails a configured text to the ticket instance's admin users whose
 * SendEmail flag is true, using the text as the subject and as the start of the body.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Linq;using System.Text;namespace HelpDesk.BusinessLayer {[Description("Send email to admins")]public class NotifyAdminsAction : AutomationAction {public string NotificationText {get; set;}public override void InitFromDynamicObj(dynamic obj) {NotificationText = obj.NotificationText;}public override void Execute(TicketBasicInfo ticket) {var notificationSubject = NotificationText;var adminEmails = UserUtils.GetAdminUsers(ticket.InstanceID).Where(x => x.SendEmail == true).Select(x => x.Email).ToArray();
// The body is the text, a blank line, then the ticket's issue URL; the remaining arguments are
// passed as fixed values.
SendMail.Send(adminEmails, notificationSubject, notificationSubject + "\n\n" + TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID, 0), "", ticket.InstanceID, false, null, null);}}
}
