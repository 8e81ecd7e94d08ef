using System.ComponentModel.DataAnnotations;

namespace HelpDesk.BusinessLayer
{
    /// <summary>
    /// This class represents a custom field. Not to confuse
    /// with CustomField class which holds field value FOR SPECIFIC USER!
    /// </summary>
    public class CustomFieldInfo
    {
        [Required]
        public string FieldName { get; set; }

        /// <summary>
        /// Identifies the hdCustomFields row: CreateModel looks fields up by it, and SaveToDb
        /// updates and relinks categories by it.
        /// </summary>
        public int FieldID { get; set; }

        [Required]
        public CustomFieldType Type { get; set; }

        public bool ForTechsOnly { get; set; }

        public bool Mandatory { get; set; }

        public int OrderByNumber { get; set; }

        /// <summary>
        /// Determines if field should be shown in a grid on the "Custom fields" tab
        /// </summary>
        public bool ShowInGrid { get; set; }
    }
}
