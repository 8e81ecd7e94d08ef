/*
 * Declares the abstract base for ticket automation actions, which subclasses implement by applying
 * their change to a ticket in Execute and by loading their settings in InitFromDynamicObj.
 */
using System;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace HelpDesk.BusinessLayer
{
    /// <summary>
    /// Any new action subclass must be listed here, or XmlSerializer cannot handle it through an
    /// AutomationAction reference.
    /// </summary>
    [XmlInclude(typeof(NotifySubmitterAction))]
    [XmlInclude(typeof(NotifyAdminsAction))]
    [XmlInclude(typeof(AddTagAction))]
    [XmlInclude(typeof(AssignAction))]
    [XmlInclude(typeof(SetDueDateAction))]
    [XmlInclude(typeof(SetPriorityAction))]
    [XmlInclude(typeof(SetCategoryAction))]
    public abstract class AutomationAction
    {
        public abstract void Execute(TicketBasicInfo ticket);

        // Needed for deserialization
        public abstract void InitFromDynamicObj(Object obj);
    }
}
