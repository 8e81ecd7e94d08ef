using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace HDCustomAction
{
	/// <summary>
	/// Runs SQL scripts that are split into batches by GO lines, as the SQL Server tools do.
	/// </summary>
	public static class SqlScriptHelper
	{
		/// <summary>
		/// Runs the script batch by batch on one connection, so a "use" in one batch holds for the
		/// batches after it. A batch ends at a line that holds only GO (any case). The connection
		/// is opened here if it is closed, and closed again afterwards. The first failing batch
		/// throws and the rest are not run.
		/// </summary>
		public static void ExecuteScript(SqlConnection cn, string script)
		{
			bool closeConnection = cn.State == ConnectionState.Closed;
			if (closeConnection) cn.Open();
			try
			{
				StringBuilder batch = new StringBuilder();
				foreach (string line in Regex.Split(script, "\r\n|\n|\r"))
				{
					if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
					{
						ExecuteBatch(cn, batch.ToString());
						batch.Length = 0;
					}
					else
					{
						batch.AppendLine(line);
					}
				}
				ExecuteBatch(cn, batch.ToString());
			}
			finally
			{
				if (closeConnection) cn.Close();
			}
		}

		private static void ExecuteBatch(SqlConnection cn, string batch)
		{
			if (batch.Trim().Length == 0) return;
			using (SqlCommand cmd = new SqlCommand(batch, cn))
			{
				cmd.CommandTimeout = 300;
				cmd.ExecuteNonQuery();
			}
		}
	}
}
