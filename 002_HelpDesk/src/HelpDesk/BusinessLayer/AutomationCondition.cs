using System;
using System.Linq;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.ComponentModel;
using Newtonsoft.Json;

namespace HelpDesk.BusinessLayer
{
    /// <summary>
    /// Every concrete condition must be listed here, or XmlSerializer cannot write or read it
    /// through an AutomationCondition reference.
    /// </summary>
    [XmlInclude(typeof(SubjectContainsCondition))]
    [XmlInclude(typeof(CategoryCondition))]
    [XmlInclude(typeof(OverdueCondition))]
    [XmlInclude(typeof(CompanyCondition))]
    [XmlInclude(typeof(CustomFieldCondition))]
    [XmlInclude(typeof(NotUpdatedCondition))]
    [XmlInclude(typeof(PriorityCondition))]
    public abstract class AutomationCondition
    {
        /// <summary>
        /// Returns whether this single condition holds for the ticket.
        /// </summary>
        public abstract bool CheckCondition(TicketBasicInfo ticket);

        // Needed for deserialization
        public abstract void InitFromDynamicObj(Object obj);
    }

    /// <summary>
    /// Inherits from AutomationCondition class saying whether overdue time period has exceeded
    /// if true this means that ticket meets a condition and certain automation rule can be executed.
    /// </summary>
    [Description("Ticket is overdue by...")]
    public class OverdueCondition : AutomationCondition
    {
        public int OverdueHours
        { get; set; }

        /// <summary>
        /// Reads the condition value from an object
        /// </summary>
        /// <param name="obj">object</param>
        public override void InitFromDynamicObj(Object obj)
        {
            // Convert.ToInt32 accepts numbers or numeric strings from the posted object, and it
            // throws on text that is not a number.
            OverdueHours = Convert.ToInt32(((dynamic)obj).OverdueHours);   // OverdueHours to be used as condition
        }

        /// <summary>
        /// Main method which checks weather or not this condition is fulfilled (ticket is due by and amount of hours greater than OverdueHours)
        /// </summary>
        /// <param name="ticket">TicketBasicInfo type ticket</param>
        /// <returns>returns true or false value</returns>
        public override bool CheckCondition(TicketBasicInfo ticket)
        {
            // True only once the due date plus OverdueHours lies strictly before the current
            // instance time. Due at 10:00 with OverdueHours 2 matches from just after 12:00. A
            // value of 0 matches as soon as the due date has passed.
            return (ticket.DueDate.AddHours(OverdueHours) < VariousUtils.GetCurrTime(ticket.InstanceID));
        }
    }

    /// <summary>
    /// Custom field condition, used to update if custom field condition is equal to one specified by user.
    /// </summary>
    [Description("Custom field equals...")]
    public class CustomFieldCondition : AutomationCondition
    {
        public int FieldId
        { get; set; }           // Custom field ID

        public string FieldValue
        { get; set; }           // Custom field value, i.e false,true

        /// <summary>
        /// This method reads 2 values from an object - FieldId and FieldValue
        /// </summary>
        /// <param name="obj">Object filled with 2 values.</param>
        public override void InitFromDynamicObj(Object obj)
        {
            // Convert.ToInt32 accepts the ID as a number or a numeric string.
            FieldId = Convert.ToInt32(((dynamic)obj).FieldId);  //ID to be used as condition
            // Assigned without conversion, so the posted value must already be a string or null.
            FieldValue = ((dynamic)obj).FieldValue;             // Value to be evaluated as a condition, i.e.(true or false)
        }

        /// <summary>
        /// This method checks weather or not this condition is fulfilled (if ticket has certain custom field and value for added custom field is equal to template value)
        /// </summary>
        /// <param name="ticket">TicketBasicInfo type ticket.</param>
        /// <returns></returns>
        public override bool CheckCondition(TicketBasicInfo ticket)
        {
            try
            {
                var fields = CustomFields.GetFieldValueList(ticket.TicketID, false, true, false);       // Get custom field values of a ticket
                // Both sides are lower-cased, so "True" matches "true". First() throws when the
                // ticket lacks the field, and a null value or null FieldValue throws too; all of
                // these land in the catch.
                return (fields.Where(f => f.FieldID == FieldId).First().Value.ToString().ToLower() == FieldValue.ToLower());  // This condition will be only true if a given a custom field with a given value exists in a ticket
            }
            catch
            {
                // Any failure, including a missing field or a failed lookup, counts as not
                // matching, so the rule is skipped rather than stopped.
                return false;   // Underlying function will throw an exception if a given custom field is not found in the ticket
            }
        }
    }

    /// <summary>
    /// Inherits from AutomationCondition class saying whether ticket was updated in the given range (i.e x amount of hours passed since last one).
    /// If true this means that certain condition has been met and automation rule can be executed.
    /// </summary>
    [Description("Ticket was not updated for...")]
    public class NotUpdatedCondition : AutomationCondition
    {
        public int NotUpdatedHours
        { get; set; }

        /// <summary>
        /// Reads the condition value from an object
        /// </summary>
        /// <param name="obj">Object type object.</param>
        public override void InitFromDynamicObj(Object obj)
        {
            NotUpdatedHours = Convert.ToInt32(((dynamic)obj).NotUpdatedHours);    // Hours passed since ticket was created or updated - used as condition
        }

        /// <summary>
        /// This method checks weather or not this condition is fulfilled (if x amount of hours has passed since ticket was created or updated)
        /// </summary>
        /// <param name="ticket">TicketBasicInfo type ticket.</param>
        /// <returns>returns true or false value</returns>
        public override bool CheckCondition(TicketBasicInfo ticket)
        {
            // True only once LastUpdated plus NotUpdatedHours lies strictly before the current
            // instance time. Updated at 08:00 with 24 hours matches just after 08:00 the next day.
            return (ticket.LastUpdated.AddHours(NotUpdatedHours) < VariousUtils.GetCurrTime(ticket.InstanceID));
            
        }
    }

    /// <summary>
    /// Inherits from AutomationCondition class saying whether ticket priority is equal to provided in template
    /// </summary>
    [Description("Ticket priority is...")]
    public class PriorityCondition : AutomationCondition
    {
        public TicketPriority Priority
        { get; set; }

        /// <summary>
        /// Reads the condition value from an object
        /// </summary>
        /// <param name="obj">Object type object</param>
        public override void InitFromDynamicObj(Object obj)
        {
            // The integer is cast without checking, so a number outside TicketPriority is stored
            // as is and never equals a real ticket priority.
            Priority = (TicketPriority)Convert.ToInt32(((dynamic)obj).Priority);    // Priority to be used as condition
        }

        /// <summary>
        /// This method checks weather or not this condition is fulfilled (if ticket priority is the same as provided in a priority dropdown field in a template)
        /// </summary>
        /// <param name="ticket">TicketBasicInfo type ticket</param>
        /// <returns></returns>
        public override bool CheckCondition(TicketBasicInfo ticket)
        {
            // Exact enum equality, so no priority is treated as higher or lower than another.
            return (Priority == ticket.Priority);
        }
    }

    /// <summary>
    /// Ticket related category condition, used to update ticket if criteria is met (created ticket has the same feature as one provided in template)
    /// </summary>
    [Description("Ticket category is...")]
    public class CategoryCondition : AutomationCondition
    {
        public int CategoryId
        { get; set; }

        /// <summary>
        /// Reads the condition value from an object
        /// </summary>
        /// <param name="obj">Object type object</param>
        public override void InitFromDynamicObj(Object obj)
        {
            CategoryId = Convert.ToInt32(((dynamic)obj).CategoryId);    // Automation ticket category ID to be used as comparison term
        }

        /// <summary>
        /// This method checks weather or not this condition is fulfilled (ticket category is the same as the one set in the condition)
        /// </summary>
        /// <param name="ticket">TicketBasicInfo type ticket</param>
        /// <returns>returns true or false value</returns>
        public override bool CheckCondition(TicketBasicInfo ticket)
        {
            // Exact ID match only.
            return (CategoryId == ticket.CategoryID);
        }
    }

    /// <summary>
    /// Inherits from AutomationCondition class saying whether ticket subject contains certain keyword.
    /// If this is true certain condition has been met and automation rule can be executed.
    /// </summary>
    [Description("Ticket subject contains...")]
    public class SubjectContainsCondition : AutomationCondition
    {
        public string Text
        { get; set; }

        /// <summary>
        /// Reads a keyword filled on an interface
        /// </summary>
        /// <param name="obj">Object type object.</param>
        public override void InitFromDynamicObj(Object obj)
        {
            // Assigned without conversion. A null keyword makes CheckCondition throw.
            Text = ((dynamic)obj).Text;     // Used as keyword for searching for ticket subject
        }

        /// <summary>
        /// This method checks wether or not this condition is fullfilled (subject contains typed keyword, case-insensitive)
        /// </summary>
        /// <param name="ticket">TicketBasicInfo type ticket</param>
        /// <returns></returns>
        public override bool CheckCondition(TicketBasicInfo ticket)
        {
            // Both sides are lower-cased for a case-insensitive match. An empty keyword matches
            // every ticket, and a null subject or keyword throws.
            return (ticket.Subject.ToLower().Contains(Text.ToLower()));
        }
    }
}
