/*
 * Holds what a ticket grid view renders: dynamic ticket rows, custom field definitions and display
 * options. GetCustomFieldValue reads one field's value from one row, returning empty text when the
 * value is absent or null and a short date for date fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HelpDesk.BusinessLayer;
using System.Dynamic;
using NorviNix;
namespace HelpDesk.Models
{
    public class TicketGridModel
    {
        #region CONSTRUCTORS

        public TicketGridModel()
        {
            ShowLastComments = false;
            NumberOfCommentsToShow = 2;//default value
            HiddenColumns = Enumerable.Empty<string>().ToList();
        }
        #endregion


        public List<dynamic> Tickets { get; set; }
        public IEnumerable<CustomFieldInfo> CustomFields { get; set; }

        public Boolean ShowLastComments { get; set; }
        public Int32 NumberOfCommentsToShow { get; set; }

        public Boolean AllowSorting { get; set; }

        public List<string> HiddenColumns { get; set; }
        #region USER CALLABLE METHODS

        //returns value for this specific custom filed FOR THIS SPECIFIC TICKET!
        public string GetCustomFieldValue(dynamic ticket, CustomFieldInfo field)
        {
            // The cast needs each row to implement a string-keyed dictionary. Custom field values
            // sit under keys made from "cf" and the ID, so FieldID 7 is read from "cf7".
            var dict = (IDictionary<string, Object>)ticket;

            if (!dict.ContainsKey("cf" + field.FieldID)) return "";

            var value = dict["cf" + field.FieldID];

            if (value == null) return "";

            if (field.Type == HelpDesk.BusinessLayer.CustomFieldType.Date) return ((DateTime)value).ToString("d");//short date only

            return value.ToString();
        }
        #endregion
    }
}
