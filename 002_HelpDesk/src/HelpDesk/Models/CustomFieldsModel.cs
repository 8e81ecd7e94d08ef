/*
 * Loads the current instance's custom fields and saves a new field order posted after a drag and
 * drop.
 */
using System.Collections.Generic;
using System.Web;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class CustomFieldsModel
	{
		public IEnumerable<CustomFieldInfo> CustomFields { get; set; }

		public CustomFieldsModel()
		{
			CustomFields = HelpDesk.BusinessLayer.CustomFields.GetCustomFields(Instance.CurrentInstanceID, true, false, 0);
		}

		/// <summary>
		/// Batches the updates like the category reorder: the field at index i gets position i + 1,
		/// all in one combined statement limited to the current instance.
		/// </summary>
		public static void ChangeCustomFieldsOrderAfterDragAndDrop(string[] orderedFieldIds)
		{
			var query = "";
			var parameters = new DynamicParameters();
			for (var i = 0; i < orderedFieldIds.Length; i++)
			{
				query += string.Format("UPDATE hdCustomFields SET OrderByNumber = {0} WHERE FieldId = @id{1} AND InstanceID = @InstanceID ", i + 1, i);
				parameters.Add("id" + i, orderedFieldIds[i]);
			}
			parameters.Add("InstanceID", Instance.CurrentInstanceID);

			using (var dbConnection = DBUtils.GetNewOpenConnection())
				dbConnection.Execute(query, parameters);
		}

	}
}
