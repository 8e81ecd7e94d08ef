/*
 * Data access for custom ticket fields, all scoped to an instance: field definitions live in
 * hdCustomFields, drop-down options in hdCustomFieldOptions and per-ticket values in
 * hdCustomFieldValues. Rendering and post-back parsing work as a pair: RenderCustomFieldInput
 * names each input "CustomFieldValue" plus the field ID, and ReadCustomFieldsFromPostBack reads
 * the same keys and converts them by field type. SetFieldValue can then store those values with a
 * matching SQL type. Most methods open and close their own connection; the few that take a
 * connection open it only when it is closed and leave it as they found it.
 */
using NorviNix;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Dapper;
using System.Web;

namespace HelpDesk.BusinessLayer
{
	public static class CustomFields
	{
		#region field values

		/// <summary>
		/// A null value deletes the ticket's value for this field; any other value is inserted or
		/// updated.
		/// </summary>
		public static void SetFieldValue(int issueId, int fieldId, object value)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();

			cmd.Connection.Open();
			if(value != null)
			{
				// The field type picks the parameter's SQL type: Text goes as NVarChar,
				// SelectionCombo as Int (the option ID), Date as DateTime, and any other type
				// falls back to VarChar. For example, a drop-down value of 7 is sent as the
				// integer 7.
				CustomFieldType fType = GetFieldType(fieldId, cmd.Connection);
				SqlDbType valType = SqlDbType.VarChar;
				switch(fType)
				{
				case CustomFieldType.Text:
					valType = SqlDbType.NVarChar;
					break;
				case CustomFieldType.SelectionCombo:
					valType = SqlDbType.Int;
					break;
				case CustomFieldType.Date:
					valType = SqlDbType.DateTime;
					break;
				}

				cmd.CommandText = string.Format("SELECT IssueID FROM hdCustomFieldValues WHERE IssueID={0} AND FieldID={1}", issueId, fieldId);
				// A null scalar means the ticket has no row for this field yet, so the value is
				// inserted; otherwise the existing row is updated. Both statements take the same
				// three parameters.
				if(cmd.ExecuteScalar() == null)
				{
					cmd.CommandText = "INSERT INTO hdCustomFieldValues (IssueID, FieldID, Value) VALUES (@IssueID, @FieldID, @Value)";
				}
				else
				{
					cmd.CommandText = "UPDATE hdCustomFieldValues SET Value=@Value WHERE IssueID=@IssueID and FieldID=@FieldID";
				}

				cmd.Parameters.AddWithValue("@IssueID", issueId);
				cmd.Parameters.AddWithValue("@FieldID", fieldId);
				SqlParameter pValue = new SqlParameter("@Value", valType);
				pValue.Value = value;
				cmd.Parameters.Add(pValue);

				cmd.ExecuteNonQuery();
			}
			else
			{
				DeleteFieldValue(fieldId, issueId, cmd.Connection);
			}

			cmd.Connection.Close();
		}

		/// <summary>
		/// Runs on the caller's connection, which must already be open; it neither opens nor closes
		/// it.
		/// </summary>
		private static void DeleteFieldValue(int fieldId, int issueId, SqlConnection cn)
		{
			using(SqlCommand cmd = new SqlCommand())
			{
				cmd.Connection = cn;

				cmd.CommandText = "DELETE FROM hdCustomFieldValues WHERE IssueID=@IssueID and FieldID=@FieldID";
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@IssueID", issueId);
				cmd.Parameters.AddWithValue("@FieldID", fieldId);
				cmd.ExecuteNonQuery();

				cmd.Parameters.Clear();
			}
		}

		public static DataTable GetFieldValues(int issueId, bool returnUnsetFields, bool showTechsOnlyAlso, bool mapValuesToOptionsForComboFields = false)
		{
			DataTable list = new DataTable();

			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();

			// The ticket's instance decides which field definitions apply. A missing ticket or a
			// null InstanceID returns an empty table with no columns.
			cmd.CommandText = "SELECT InstanceID FROM hdIssues WHERE IssueID = " + issueId;
			object oInstanceID = cmd.ExecuteScalar();
			if(oInstanceID != null && !(oInstanceID is DBNull))
			{
				int instanceID = (int)oInstanceID;

				cmd.CommandText = "SELECT hdCustomFields.FieldName, hdCustomFields.FieldID, hdCustomFields.Type, hdCustomFieldValues.Value ";
				// ValueWithOption holds the option text when the stored value matches an OptionID
				// of the field. Otherwise it holds the raw value as text, so text and date fields
				// still get a value.
				if(mapValuesToOptionsForComboFields)
				{
					//brings text option instead of numeric for combo custom fields
					cmd.CommandText += ", ISNULL(hdCustomFieldOptions.OptionValue, CAST(hdCustomFieldValues.Value as nvarchar)) as ValueWithOption ";
				}
				cmd.CommandText += "FROM hdCustomFields ";
				// LEFT JOIN yields every field of the instance, with a null Value where the ticket
				// has none. INNER JOIN keeps only the fields the ticket has a value for.
				if(returnUnsetFields)
				{
					cmd.CommandText += " LEFT JOIN hdCustomFieldValues ON hdCustomFields.FieldID=hdCustomFieldValues.FieldID AND hdCustomFieldValues.IssueID = " + issueId;
				}
				else
				{
					cmd.CommandText += " INNER JOIN hdCustomFieldValues ON hdCustomFields.FieldID=hdCustomFieldValues.FieldID AND hdCustomFieldValues.IssueID = " + issueId;
				}
				if(mapValuesToOptionsForComboFields)
				{
					cmd.CommandText += " LEFT JOIN hdCustomFieldOptions ON hdCustomFields.FieldID=hdCustomFieldOptions.FieldID AND hdCustomFieldOptions.OptionID=hdCustomFieldValues.Value ";
				}
				cmd.CommandText += " WHERE hdCustomFields.InstanceID=" + instanceID;
				if(!showTechsOnlyAlso)
				{
					cmd.CommandText += " AND hdCustomFields.ForTechsOnly=0";
				}
				cmd.CommandText += " ORDER BY hdCustomFields.OrderByNumber";

				SqlDataReader dr = cmd.ExecuteReader();
				list.Load(dr);
				dr.Close();
			}
			cmd.Connection.Close();

			return list;
		}

		/// <summary>
		/// GetFieldValues as objects: FieldID, FieldName, Type, and Value (the option text for drop-downs
		/// when mapValuesToOptionsForComboFields is set)
		/// </summary>
		public static IEnumerable<CustomField> GetFieldValueList(int issueId, bool returnUnsetFields, bool showTechsOnlyAlso, bool mapValuesToOptionsForComboFields = false)
		{
			var list = new List<CustomField>();
			foreach (DataRow dr in GetFieldValues(issueId, returnUnsetFields, showTechsOnlyAlso, mapValuesToOptionsForComboFields).Rows)
			{
				// DBNull becomes null so callers test a single empty case. A column-less table
				// from GetFieldValues has no rows, so these column lookups are never reached in
				// that case.
				object value = mapValuesToOptionsForComboFields ? dr["ValueWithOption"] : dr["Value"];
				list.Add(new CustomField
				{
					FieldID = Convert.ToInt32(dr["FieldID"]),
					FieldName = dr["FieldName"].ToString(),
					Type = (CustomFieldType)Convert.ToInt32(dr["Type"]),
					Value = value is DBNull ? null : value
				});
			}
			return list;
		}

		#endregion


		#region field options

		public static string GetFieldOptionValue(int optionId)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();

			// Returns null when no option has this ID.
			cmd.CommandText = string.Format("SELECT OptionValue FROM hdCustomFieldOptions WHERE OptionID={0}", optionId);
			object oValue = cmd.ExecuteScalar();
			cmd.Connection.Close();

			if(oValue != null)
			{
				return oValue.ToString();
			}
			return null;
		}
		#endregion



		#region field list

		/// <summary>
		/// Adds a field at the end of the instance's field order
		/// </summary>
		public static int AddField(string fieldName, CustomFieldType fieldType, int instanceId, bool techsOnly, bool mandatory, bool showInGrid)
		{
			// The next order number is the instance's highest plus one, or 1 when the instance has
			// no fields yet. With existing numbers 1, 2 and 5, the new field gets 6.
			int orderByNumber;
			using (var cn = DBUtils.GetNewOpenConnection())
				orderByNumber = cn.Query<int>("SELECT ISNULL(MAX(OrderByNumber), 0) + 1 FROM hdCustomFields WHERE InstanceID=@InstanceID",
					new { InstanceID = instanceId }).First();

			int fieldId = AddField(fieldName, fieldType, instanceId, techsOnly, mandatory, orderByNumber);
			// The insert overload does not write ShowInGrid, so it is set in a separate update
			// once the row exists.
			SetShowInGrid(fieldId, showInGrid);
			return fieldId;
		}

		private static void SetShowInGrid(int fieldId, bool showInGrid)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdCustomFields SET ShowInGrid=@ShowInGrid WHERE FieldID=@FieldID", new { ShowInGrid = showInGrid, FieldID = fieldId });
		}

		public static int AddField(string fieldName, CustomFieldType fieldType, int instanceId, bool techsOnly, bool mandatory, int orderByNumber)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();
			// The batch ends with SELECT @@IDENTITY, so ExecuteScalar returns the ID generated by
			// the insert.
			cmd.CommandText = "INSERT INTO hdCustomFields (InstanceID, Type, FieldName, ForTechsOnly, Mandatory, OrderByNumber) VALUES (@InstanceID, @Type, @FieldName, @ForTechsOnly, @Mandatory, @OrderByNumber) SELECT @@IDENTITY";
			cmd.Parameters.AddWithValue("@InstanceID", instanceId);
			cmd.Parameters.AddWithValue("@Type", fieldType);
			cmd.Parameters.AddWithValue("@FieldName", fieldName);
			cmd.Parameters.AddWithValue("@ForTechsOnly", techsOnly);
			cmd.Parameters.AddWithValue("@Mandatory", mandatory);
			cmd.Parameters.AddWithValue("@OrderByNumber", orderByNumber);
			object newId = cmd.ExecuteScalar();
			cmd.Connection.Close();

			return Convert.ToInt32(newId);
		}

		/// <summary>
		///  Returns false if no all mandatory fields are set for a ticket
		/// </summary>
		public static bool CheckMandatoryFieldsForTicket(int ticketId, int instanceId, SqlConnection cn)
		{
			bool ok = true;

			// The connection's state is restored at the end, so a caller's open connection stays
			// open.
			bool cnWasOpen = cn.State == System.Data.ConnectionState.Open;
			if(!cnWasOpen)
				cn.Open();

			using(SqlCommand cmd = new SqlCommand())
			{
				cmd.Connection = cn;
				// The LEFT JOIN returns one row per mandatory field of the instance, with a null
				// Value where the ticket has none.
				cmd.CommandText = @"SELECT hdCustomFieldValues.Value
                FROM hdCustomFields
                LEFT JOIN hdCustomFieldValues ON hdCustomFields.FieldID=hdCustomFieldValues.FieldID AND hdCustomFieldValues.IssueID = @IssueID
                WHERE hdCustomFields.Mandatory=1 AND hdCustomFields.InstanceID=@InstanceID";
				cmd.Parameters.AddWithValue("@IssueID", ticketId);
				cmd.Parameters.AddWithValue("@InstanceID", instanceId);
				SqlDataReader dr = cmd.ExecuteReader();
				while(dr.Read())
				{
					// Both a missing value (DBNull gives "") and a stored empty string count as
					// unset, and the first one found ends the check. An instance with no mandatory
					// fields returns true.
					if(dr["Value"].ToString() == "")
					{
						ok = false;
						break;
					}
				}
				dr.Close();
			}
			
			if(!cnWasOpen)
				cn.Close();

			return ok;
		}

		public static void AddFieldOption(int fieldId, string optionText)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();
			cmd.CommandText = "INSERT INTO hdCustomFieldOptions (FieldID, OptionValue) VALUES (@FieldID, @OptionValue)";
			cmd.Parameters.AddWithValue("@FieldID", fieldId);
			cmd.Parameters.AddWithValue("@OptionValue", optionText);
			cmd.ExecuteNonQuery();
			cmd.Connection.Close();
		}

		public static void EditFieldOption(int optionId, string optionValue)
		{
			using (var cn = DBUtils.GetNewOpenConnection())
				cn.Execute("UPDATE hdCustomFieldOptions SET OptionValue=@OptionValue WHERE OptionID=@OptionID", new { OptionValue = optionValue, OptionID = optionId });
		}

		/// <summary>
		/// Deletes a field option, but doesn't delete the field itself
		/// </summary>
		public static void DeleteFieldOption(int optionId)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();
			// Stored values that hold this option ID are not touched. With mapping on,
			// GetFieldValues then shows the raw number for them.
			cmd.CommandText = "DELETE FROM hdCustomFieldOptions WHERE OptionID=" + optionId;
			cmd.ExecuteNonQuery();
			cmd.Connection.Close();
		}

		public static void DeleteField(int fieldId)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();

			// The field's options and values are deleted first, then the field row itself; the
			// three deletes run as separate statements on one connection.
			cmd.CommandText = "DELETE FROM hdCustomFieldOptions WHERE FieldID=" + fieldId;
			cmd.ExecuteNonQuery();
			cmd.CommandText = "DELETE FROM hdCustomFieldValues WHERE FieldID=" + fieldId;
			cmd.ExecuteNonQuery();
			cmd.CommandText = "DELETE FROM hdCustomFields WHERE FieldID=" + fieldId;
			cmd.ExecuteNonQuery();

			cmd.Connection.Close();
		}

		public static DataTable GetFieldOptions(int fieldId)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();
			// Options are sorted by their text, so drop-downs list them alphabetically rather than
			// by ID.
			cmd.CommandText = "SELECT OptionID, OptionValue FROM hdCustomFieldOptions WHERE FieldID=" + fieldId + " ORDER BY OptionValue";
			DataTable list = new DataTable();
			SqlDataReader dr = cmd.ExecuteReader();
			list.Load(dr);
			dr.Close();
			cmd.Connection.Close();

			return list;
		}

		/// <summary>
		/// GetFieldOptions as objects
		/// </summary>
		public static IEnumerable<CustomFieldOption> GetFieldOptionList(int fieldId)
		{
			// Dapper buffers the results by default, so the rows are read before the using block
			// disposes the connection.
			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<CustomFieldOption>("SELECT OptionID, FieldID, OptionValue FROM hdCustomFieldOptions WHERE FieldID=@FieldID ORDER BY OptionValue",
					new { FieldID = fieldId });
		}

		public static CustomFieldType GetFieldType(int fieldId)
		{
			return GetFieldType(fieldId, null);
		}

		private static CustomFieldType GetFieldType(int fieldId, SqlConnection cn)
		{
			// Without a caller connection, a new one is built from the shared connection string
			// and is opened and closed here.
			if(cn == null)
				cn = new SqlConnection(DBUtils._connStr);

			bool cnWasOpen = cn.State == System.Data.ConnectionState.Open;
			if(!cnWasOpen)
				cn.Open();

			SqlCommand cmd = new SqlCommand();
			cmd.Connection = cn;
			cmd.CommandText = "SELECT Type FROM hdCustomFields WHERE FieldID=" + fieldId;
			// ExecuteScalar gives null for an unknown field, and Convert.ToInt32 turns that into
			// 0. The result is then the enum value 0 rather than an error.
			CustomFieldType ret = (CustomFieldType)Convert.ToInt32(cmd.ExecuteScalar());

			if(!cnWasOpen)
				cn.Close();

			return ret;
		}

		public static DataTable GetFields(int instanceId, bool showTechsOnlyAlso)
		{
			SqlCommand cmd = DBUtils.GetNewCommandObject();
			cmd.Connection.Open();
			cmd.CommandText = "SELECT FieldID, Type, FieldName, ForTechsOnly, Mandatory, OrderByNumber FROM hdCustomFields WHERE InstanceID=" + instanceId;
			if(!showTechsOnlyAlso)
			{
				cmd.CommandText += " AND ForTechsOnly=0";
			}
			cmd.CommandText += " ORDER BY OrderByNumber";
			SqlDataReader dr = cmd.ExecuteReader();
			DataTable dt = new DataTable();
			dt.Load(dr);
			dr.Close();
			cmd.Connection.Close();

			return dt;
		}

		/// <summary>
		/// Fields of an instance in their order. onlyShowInGrid keeps the fields marked to be shown in
		/// ticket grids. A category (not null or 0) keeps the fields linked to it in CustomFieldCategories
		/// and the fields linked to no category.
		/// </summary>
		public static IEnumerable<CustomFieldInfo> GetCustomFields(int instanceId, bool showTechsOnlyAlso, bool onlyShowInGrid = false, int? categoryId = null)
		{
			string q = "SELECT FieldID, Type, FieldName, ForTechsOnly, Mandatory, OrderByNumber, ShowInGrid FROM hdCustomFields WHERE InstanceID=@InstanceID";
			if (!showTechsOnlyAlso)
				q += " AND ForTechsOnly=0";
			if (onlyShowInGrid)
				q += " AND ShowInGrid=1";
			// With a category, a field passes when it has no category link at all or when it is
			// linked to this category. A null or 0 category skips the filter, and CategoryID is
			// then sent as an unused 0.
			if (categoryId.HasValue && categoryId.Value != 0)
				q += @" AND (FieldID NOT IN (SELECT FieldID FROM CustomFieldCategories)
					OR FieldID IN (SELECT FieldID FROM CustomFieldCategories WHERE CategoryID=@CategoryID))";
			q += " ORDER BY OrderByNumber";

			using (var cn = DBUtils.GetNewOpenConnection())
				return cn.Query<CustomFieldInfo>(q, new { InstanceID = instanceId, CategoryID = categoryId ?? 0 });
		}

		#endregion //field list


		#region input adapters

		/// <summary>
		/// Renders an HTML field based on its rype
		/// </summary>
		public static string RenderCustomFieldInput(object fieldType, object fieldId, bool showEmptyOptionForDropDowns)
		{
			return RenderCustomFieldInput(fieldType, fieldId, null, showEmptyOptionForDropDowns);
		}

		/// <summary>
		/// Renders an HTML field based on its rype
		/// </summary>
		public static string RenderCustomFieldInput(object fieldType, object fieldId, object value, bool showEmptyOptionForDropDowns)
		{
			StringBuilder sb = new StringBuilder();
			// Each input is named and identified as "CustomFieldValue" plus the field ID, the key
			// ReadCustomFieldsFromPostBack reads back. A type not handled below renders an empty
			// string.
			CustomFieldType type = (CustomFieldType)Convert.ToInt32(fieldType);
			switch(type)
			{
			case CustomFieldType.Text:
				sb.Append("<input type=\"text\" name=\"CustomFieldValue");
				sb.Append(fieldId);
				sb.Append("\" id=\"CustomFieldValue");
				sb.Append(fieldId);
				sb.Append("\" ");
                // The value is attribute-encoded before it goes into the markup.
                if (value !=null ){ sb.Append(" value=\"" + HttpUtility.HtmlAttributeEncode(value.ToString()) + "\" "); }
				sb.Append("/>");
				break;
			case CustomFieldType.Date:
				sb.Append("<input type=\"text\" name=\"CustomFieldValue");
				sb.Append(fieldId);
				sb.Append("\" id=\"CustomFieldValue");
				sb.Append(fieldId);
				sb.Append("\" class=\"datepick\" ");
                // Dates are written as yyyy-MM-dd whatever the server culture; null, DBNull and
                // empty values leave the box blank.
                if (value != null && !(value is DBNull) && value.ToString() != "") sb.Append(" value=\"" + Convert.ToDateTime(value).ToString("yyyy-MM-dd") + "\" ");
				sb.Append("/>");
				break;
			case CustomFieldType.SelectionCombo:
				sb.Append("<select name=\"CustomFieldValue");
				sb.Append(fieldId);
				sb.Append("\" id=\"CustomFieldValue");
				sb.Append(fieldId);
				sb.Append("\" >");
				if(showEmptyOptionForDropDowns)
					sb.Append("<option value=\"\"></option>");
				// Each drop-down render queries its options from the database.
				DataTable listOptions = GetFieldOptions(Convert.ToInt32(fieldId));
                foreach (DataRow dr in listOptions.Rows) {
                    sb.Append("<option value=\"");
                    sb.Append(dr["OptionID"]);
                    sb.Append("\" ");
                    // Matching compares text, so a value of 7 or "7" selects the option whose
                    // OptionID is 7.
                    if (value != null && dr["OptionID"].ToString() == value.ToString()) { sb.Append(" selected=\"selected\" "); }
                    sb.Append("/>");
                    sb.Append(HttpUtility.HtmlEncode(dr["OptionValue"].ToString()));
                    sb.Append("</option>");
                }
                sb.Append("</select>");
				break;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Parses the posted data from editing a ticket
		/// </summary>
		public static Dictionary<int, object> ReadCustomFieldsFromPostBack(HttpContext context)
		{
			return ReadCustomFieldsFromPostBack(context, false);
		}

		/// <summary>
		/// Parses the posted data from editing a ticket
		/// </summary>
		public static Dictionary<int, object> ReadCustomFieldsFromPostBack(HttpContext context, bool allowEmptyValues)
		{
			if(context == null || context.Request == null)
				return new Dictionary<int, object>(0);

			// All fields of the current instance are read, techs-only ones included, whether or
			// not the form posted them.
			DataTable customFields = GetFields(Instance.CurrentInstanceID, true);
			Dictionary<int, object> ret = new Dictionary<int, object>(customFields.Rows.Count);
			foreach(DataRow dr in customFields.Rows)
			{
				CustomFieldType type = (CustomFieldType)Convert.ToInt32(dr["Type"]);
				int fieldId = Convert.ToInt32(dr["FieldID"]);
				object rawValue = context.Request.Form["CustomFieldValue" + fieldId];
				// Without allowEmptyValues, a missing or blank entry is left out of the result.
				// With it, the entry is kept: a Date or SelectionCombo that fails to parse becomes
				// null, and a Text field keeps its raw string or null. A null passed to
				// SetFieldValue deletes the stored value.
				if(allowEmptyValues || (rawValue != null && rawValue.ToString().Trim() != ""))
				{
					switch(type)
					{
					case CustomFieldType.Date:
						try
						{
							// DateTime.Parse uses the server's current culture, and any text it
							// cannot read becomes null rather than an error.
							rawValue = DateTime.Parse((string)rawValue);
						}
						catch
						{
							rawValue = null;
						}
						break;
					case CustomFieldType.SelectionCombo:
						try
						{
							// A posted option ID that is not an integer becomes null.
							rawValue = int.Parse((string)rawValue);
						}
						catch
						{
							rawValue = null;
						}
						break;
					}
					ret.Add(fieldId, rawValue);
				}
			}

			return ret;

		}

		/// <summary>
		/// Renders teh value of a field as string
		/// </summary>
		public static string GetCustomFieldValue(object fieldId, object fieldType, object fieldValue)
		{
			// Null and DBNull render as an empty string.
			if(fieldValue == null || fieldValue is DBNull)
				return "";

			string ret = "";
			CustomFieldType type = (CustomFieldType)Convert.ToInt32(fieldType);
			if(type == CustomFieldType.SelectionCombo)
			{
				// A drop-down value is looked up as an option ID and shown as its text, which is
				// null if the option no longer exists.
				ret = GetFieldOptionValue(Convert.ToInt32(fieldValue));
			}
			else if(type == CustomFieldType.Date)
			{
				// Dates use the short date pattern of the current culture.
				ret = Convert.ToDateTime(fieldValue).ToShortDateString();
			}
			else
			{
				ret = fieldValue.ToString();
			}
			return ret;
		}

		#endregion //input adapters


		/// <summary>
		/// Updates a field and keeps its place in the order
		/// </summary>
		public static void UpdateCustomField(int fieldId, string name, CustomFieldType type, bool techsOnly, bool mandatory, bool showInGrid)
		{
			int orderNum;
			// The current order number is read and passed on unchanged. For an unknown field,
			// FirstOrDefault gives 0, the overload below finds no row and does nothing, and the
			// ShowInGrid update matches no row.
			using (var cn = DBUtils.GetNewOpenConnection())
				orderNum = cn.Query<int>("SELECT OrderByNumber FROM hdCustomFields WHERE FieldID=@FieldID", new { FieldID = fieldId }).FirstOrDefault();

			UpdateCustomField(fieldId, name, type, techsOnly, orderNum, mandatory);
			SetShowInGrid(fieldId, showInGrid);
		}

		public static void UpdateCustomField(int fieldId, string name, CustomFieldType type, bool techsOnly, int orderNum, bool mandatory)
		{
            using (SqlCommand cmd = DBUtils.GetNewCommandObject())
            {
                cmd.Connection.Open();

                cmd.CommandText = "SELECT Type FROM hdCustomFields WHERE FieldID=" + fieldId;

                object oType = cmd.ExecuteScalar();
                // An unknown field leaves everything as it was.
                if (oType != null)
                {
                    CustomFieldType currentType = (CustomFieldType)Convert.ToInt32(oType);

                    // When the type changes, stored data that may not fit the new type is removed.
                    // Switching to a drop-down or a date drops the old values, since they would not
                    // be valid option IDs or dates; any other type drops the options.
                    if (currentType != type)
                    {
                        // For example, switching from SelectionCombo to Text keeps the stored
                        // option IDs as text values and deletes the options, so the field then
                        // shows the numbers. Switching from Text to Date deletes both the values
                        // and the options.
                        if (type == CustomFieldType.SelectionCombo || type == CustomFieldType.Date)
                        {
                            //delete values inserted directly, because text comparison is not accurate enough (values are not upped on delete)
                            cmd.CommandText = "DELETE FROM hdCustomFieldValues WHERE FieldID=" + fieldId;
                            cmd.ExecuteNonQuery();
                        }
                        if (type != CustomFieldType.SelectionCombo)
                        {
                            cmd.CommandText = "DELETE FROM hdCustomFieldOptions WHERE FieldID=" + fieldId;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Name, type, flags and order number are all overwritten; ShowInGrid is not
                    // part of this update.
                    cmd.CommandText = "UPDATE hdCustomFields SET FieldName=@FieldName, Type=@Type, ForTechsOnly=@ForTechsOnly, OrderByNumber=@OrderByNumber, Mandatory=@Mandatory WHERE FieldID=" + fieldId;

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@FieldName", name);
                    cmd.Parameters.AddWithValue("@Type", type);
                    cmd.Parameters.AddWithValue("@ForTechsOnly", techsOnly);
                    cmd.Parameters.AddWithValue("@OrderByNumber", orderNum);
                    cmd.Parameters.AddWithValue("@Mandatory", mandatory);

                    cmd.ExecuteNonQuery();
                }
                cmd.Connection.Close();
            }
		}
	}
}
