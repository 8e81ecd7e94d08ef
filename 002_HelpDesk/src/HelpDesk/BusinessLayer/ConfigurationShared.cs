/*
 * Enumerations for category filtering and ticket notification triggers, plus a plain From/To date
 * pair.
 */
using System;
using System.Net.Mail;
using System.ComponentModel;
using System.Web;

namespace HelpDesk.BusinessLayer {
    /// <summary>
    /// Numbering starts at 1, so a default value of 0 names no member.
    /// </summary>
    public enum CategoriesListType { AllCategories = 1, NonTechCategoriesOnly = 2, NonTechOrWithPermissions = 3, WithPermissionsOnly = 4 }
    
    public enum TriggerType {
        /// <summary>
        /// Each trigger carries its display text in a Description attribute.
        /// </summary>
        [Description("Ticket is being created")]
        TicketCreated = 0,
        [Description("Ticket becomes overdue")]
        TicketOverdue = 1,
        [Description("Ticket has not been updated for some time")]
        TicketNotUpdated = 2,
        [Description("Ticket is being closed")]
        TicketClosed = 3
    };

    public struct DateRange
    {
        /// <summary>
        /// A default DateRange has both ends at DateTime.MinValue.
        /// </summary>
        public DateTime From, To;
    }
}
