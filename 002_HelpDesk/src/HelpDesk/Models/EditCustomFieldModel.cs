/*
 * Extends a custom field definition with the IDs of the categories it is linked to, and reads and
 * writes both in the database. CreateModel loads the field row and then its category links, while
 * SaveToDb updates the field and then rewrites its links.
 */
using System.Linq;
using System.Collections.Generic;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;

namespace HelpDesk.Models
{
    /// <summary>
    /// Really it's used to edit and to show new custom fields
    /// </summary>
    public class EditCustomFieldModel : CustomFieldInfo
    {
        public List<int> Categories { get; set; }

        public EditCustomFieldModel()
        {
            Categories = new List<int>();
        }

        public void SaveToDb()
        {
            CustomFields.UpdateCustomField(FieldID,
                FieldName, Type, ForTechsOnly, Mandatory, ShowInGrid);

            using (var connection = DBUtils.GetNewOpenConnection())
            {
                // Links are replaced, not merged: every existing row for this field is deleted,
                // then one row is inserted per entry in Categories, so an empty list leaves the
                // field with no categories.
                connection.Execute("DELETE FROM CustomFieldCategories WHERE FieldID=@FieldID", new {FieldID = FieldID});
                foreach (var catId in Categories)
                    connection.Execute("INSERT INTO CustomFieldCategories (CategoryID, FieldID) VALUES (@c, @FieldID)",
                        new {c = catId, FieldID = FieldID});
            }
        }

        public static EditCustomFieldModel CreateModel(int fieldId)
        {
            EditCustomFieldModel field;

            using (var connection = DBUtils.GetNewOpenConnection())
            {
                field = connection
                    .Query<EditCustomFieldModel>(
                        @"SELECT FieldID, Type, FieldName, ForTechsOnly, Mandatory, OrderByNumber, ShowInGrid FROM hdCustomFields WHERE FieldID=@fieldId", new {fieldId})
                    .FirstOrDefault();
                // An unknown ID returns null, and the category query runs only when a field row
                // was found.
                if (field != null)
                    field.Categories = connection.Query<int>
                        ("SELECT CategoryID FROM CustomFieldCategories WHERE FieldID=@fieldId", new {fieldId}).ToList();
            }
            return field;
        }
    }
}
