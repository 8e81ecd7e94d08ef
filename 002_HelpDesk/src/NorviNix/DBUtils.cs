using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace NorviNix
{
	/// <summary>
	/// Connections and small helpers for the application's SQL Server database.
	/// </summary>
	public static class DBUtils
	{
		/// <summary>
		/// The "DBConnectionString" connection string of the config file (empty when it is missing, as in HDPage).
		/// </summary>
		public static readonly string _connStr = ReadConnectionString();

		private static string ReadConnectionString()
		{
			var cs = ConfigurationManager.ConnectionStrings["DBConnectionString"];
			return cs != null ? cs.ConnectionString : "";
		}

		/// <summary>
		/// A new connection to the database, not opened yet.
		/// </summary>
		public static SqlConnection GetNewConnection()
		{
			return new SqlConnection(_connStr);
		}

		/// <summary>
		/// A new connection to the database, already opened. The caller closes (disposes) it.
		/// </summary>
		public static SqlConnection GetNewOpenConnection()
		{
			var conn = GetNewConnection();
			conn.Open();
			return conn;
		}

		/// <summary>
		/// A new command on the given connection, or on a new (closed) connection when none is given.
		/// </summary>
		public static SqlCommand GetNewCommandObject(SqlConnection conn = null)
		{
			var cmd = new SqlCommand();
			cmd.Connection = conn ?? GetNewConnection();
			return cmd;
		}

		/// <summary>
		/// null becomes DBNull.Value, so it can be passed as a parameter value.
		/// </summary>
		public static object NullToDBNull(object value)
		{
			return value ?? DBNull.Value;
		}

		/// <summary>
		/// Whether the SQL Server full-text search component is installed. false when the server can't tell.
		/// </summary>
		public static bool IsFullTextInstalled()
		{
			return QueryFlag("SELECT FULLTEXTSERVICEPROPERTY('IsFullTextInstalled')");
		}

		/// <summary>
		/// Whether the tables searched with CONTAINS (hdIssues and hdComments) have an active full-text index.
		/// </summary>
		public static bool IsFullTextIndexSetUp()
		{
			return QueryFlag("SELECT OBJECTPROPERTY(OBJECT_ID('hdIssues'), 'TableHasActiveFulltextIndex')")
				&& QueryFlag("SELECT OBJECTPROPERTY(OBJECT_ID('hdComments'), 'TableHasActiveFulltextIndex')");
		}

		private static bool QueryFlag(string query)
		{
			try
			{
				using (var conn = GetNewOpenConnection())
				using (var cmd = GetNewCommandObject(conn))
				{
					cmd.CommandText = query;
					var result = cmd.ExecuteScalar();
					return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
				}
			}
			catch (SqlException)
			{
				return false;
			}
		}

		/// <summary>
		/// One page of the items; pageNumber starts at 0.
		/// </summary>
		public static IEnumerable<T> GetPage<T>(IEnumerable<T> items, int pageSize, int pageNumber)
		{
			return items.Skip(pageSize * pageNumber).Take(pageSize).ToList();
		}

		/// <summary>
		/// The columns of the reader's current row by name; DBNull values become null.
		/// </summary>
		public static Dictionary<string, object> GetFieldsFromDataReaderCurrentPosition(IDataReader dr)
		{
			var fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < dr.FieldCount; i++)
			{
				var value = dr.GetValue(i);
				fields[dr.GetName(i)] = value == DBNull.Value ? null : value;
			}
			return fields;
		}
	}
}
