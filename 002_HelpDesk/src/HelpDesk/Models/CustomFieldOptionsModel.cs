/*
 * Holds the option list for one custom field; the constructor loads Options by the given ID, and
 * FieldId cannot change afterwards.
 */
using System.Collections.Generic;
using System.Web;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
    public class CustomFieldOptionsModel
    {
        public int FieldId { get; private set; }

        public IEnumerable<CustomFieldOption> Options { get; set; }

        public CustomFieldOptionsModel(int fieldId)
        {
            FieldId = fieldId;
            Options = CustomFields.GetFieldOptionList(fieldId);
        }
    }
}
