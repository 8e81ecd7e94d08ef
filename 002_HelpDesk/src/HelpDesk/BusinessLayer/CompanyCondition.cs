/*
 * Automation condition that matches a ticket when its submitter's company equals a configured
 * company id, read from a dynamic settings object with Convert.ToInt32.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Linq;using System.Text;namespace HelpDesk.BusinessLayer {[Description("Ticket comes from company...")]public class CompanyCondition : AutomationCondition {public int CompanyId {get; set;}public override void InitFromDynamicObj(dynamic obj) {CompanyId = Convert.ToInt32(obj.CompanyId);}public override Boolean CheckCondition(TicketBasicInfo ticket) {var submitterCompanyId = UserUtils.GetUserInfoById<UserInfo>(ticket.UserID).CompanyId;
// True only when the submitter's company id equals the configured one.
return CompanyId == submitterCompanyId;}}
}
