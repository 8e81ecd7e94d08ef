using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using NorviNix;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Assets (hdAssets) of the current instance, their types, manufacturers and suppliers, and the
	/// tickets they are related to (hdAssetIssues).
	/// </summary>
	public static class Assets
	{
		#region Types, manufacturers, suppliers

		/// <summary>
		/// Columns TypeID, Name, ordered by name
		/// </summary>
		public static DataTable GetAssetTypes()
		{
			return GetTable("SELECT TypeID, Name FROM hdAssetTypes WHERE InstanceID=@InstanceID ORDER BY Name");
		}

		/// <summary>
		/// Columns ManufacturerID, Name, ordered by name
		/// </summary>
		public static DataTable GetAssetManufacturers()
		{
			return GetTable("SELECT ManufacturerID, Name FROM hdAssetManufacturers WHERE InstanceID=@InstanceID ORDER BY Name");
		}

		/// <summary>
		/// Columns SupplierID, Name, ordered by name
		/// </summary>
		public static DataTable GetAssetSuppliers()
		{
			return GetTable("SELECT SupplierID, Name FROM hdAssetSuppliers WHERE InstanceID=@InstanceID ORDER BY Name");
		}

		private static DataTable GetTable(string sql)
		{
			DataTable dt = new DataTable();
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			using (SqlCommand cmd = new SqlCommand(sql, cn))
			{
				cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					dt.Load(dr);
				}
			}
			return dt;
		}

		/// <returns>the new TypeID</returns>
		public static int AddType(string name)
		{
			return AddNamedRow("INSERT INTO hdAssetTypes (Name, InstanceID) VALUES (@Name, @InstanceID) SELECT @@IDENTITY", name);
		}

		/// <returns>the new ManufacturerID</returns>
		public static int AddManufacturer(string name)
		{
			return AddNamedRow("INSERT INTO hdAssetManufacturers (Name, InstanceID) VALUES (@Name, @InstanceID) SELECT @@IDENTITY", name);
		}

		/// <returns>the new SupplierID</returns>
		public static int AddSupplier(string name)
		{
			return AddNamedRow("INSERT INTO hdAssetSuppliers (Name, InstanceID) VALUES (@Name, @InstanceID) SELECT @@IDENTITY", name);
		}

		private static int AddNamedRow(string sql, string name)
		{
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			using (SqlCommand cmd = new SqlCommand(sql, cn))
			{
				cmd.Parameters.AddWithValue("@Name", name.Trim());
				cmd.Parameters.AddWithValue("@InstanceID", Instance.CurrentInstanceID);
				return Convert.ToInt32(cmd.ExecuteScalar());
			}
		}

		#endregion

		#region Asset items

		public static void AddAssetItem(string modelName, int manufacturerId, int typeId, int supplierId, int quantity, string serialNumber, string location, string comments)
		{
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"INSERT INTO hdAssets (InstanceID, ModelName, ManufacturerID, TypeID, SupplierID, Quantity, SerialNumber, Location, Comments)
					VALUES (@InstanceID, @ModelName, @ManufacturerID, @TypeID, @SupplierID, @Quantity, @SerialNumber, @Location, @Comments)",
					new
					{
						InstanceID = Instance.CurrentInstanceID,
						ModelName = modelName,
						ManufacturerID = manufacturerId,
						TypeID = typeId,
						SupplierID = supplierId,
						Quantity = quantity,
						SerialNumber = serialNumber,
						Location = location,
						Comments = comments
					});
			}
		}

		/// <summary>
		/// Updates an asset of the current instance; an ID of another instance changes nothing.
		/// </summary>
		public static void UpdateAssetItem(int itemId, string modelName, int manufacturerId, int typeId, int supplierId, int quantity, string serialNumber, string location, string comments)
		{
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"UPDATE hdAssets SET ModelName=@ModelName, ManufacturerID=@ManufacturerID, TypeID=@TypeID, SupplierID=@SupplierID,
					Quantity=@Quantity, SerialNumber=@SerialNumber, Location=@Location, Comments=@Comments
					WHERE ItemID=@ItemID AND InstanceID=@InstanceID",
					new
					{
						ItemID = itemId,
						InstanceID = Instance.CurrentInstanceID,
						ModelName = modelName,
						ManufacturerID = manufacturerId,
						TypeID = typeId,
						SupplierID = supplierId,
						Quantity = quantity,
						SerialNumber = serialNumber,
						Location = location,
						Comments = comments
					});
			}
		}

		/// <summary>
		/// Deletes an asset of the current instance together with its links to users and tickets.
		/// </summary>
		public static void DeleteAsset(int itemId)
		{
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				var param = new { ItemID = itemId, InstanceID = Instance.CurrentInstanceID };
				int found = cn.Query<int>("SELECT COUNT(*) FROM hdAssets WHERE ItemID=@ItemID AND InstanceID=@InstanceID", param).Single();
				if (found == 0)
					return;
				cn.Execute("DELETE FROM hdAssetUsers WHERE ItemID=@ItemID", param);
				cn.Execute("DELETE FROM hdAssetIssues WHERE ItemID=@ItemID", param);
				cn.Execute("DELETE FROM hdAssets WHERE ItemID=@ItemID AND InstanceID=@InstanceID", param);
			}
		}

		#endregion

		#region Assets related to tickets

		/// <summary>
		/// Relates an asset to a ticket of the instance. The asset is given as the model name the
		/// asset search (ajaxassetsearch.ashx) offers; when several assets share it, the first one
		/// added is taken. Unknown names, tickets of other instances and existing links change
		/// nothing.
		/// </summary>
		public static void AddAssetToTicket(string assetName, int ticketId, int instanceId)
		{
			if (string.IsNullOrWhiteSpace(assetName))
				return;

			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				int? itemId = cn.Query<int?>(
					@"SELECT TOP 1 hdAssets.ItemID FROM hdAssets
					INNER JOIN hdIssues ON hdIssues.IssueID=@IssueID AND hdIssues.InstanceID=hdAssets.InstanceID
					WHERE hdAssets.InstanceID=@InstanceID AND hdAssets.ModelName=@ModelName
					ORDER BY hdAssets.ItemID",
					new { IssueID = ticketId, InstanceID = instanceId, ModelName = assetName.Trim() }).FirstOrDefault();
				if (itemId == null)
					return;

				cn.Execute(@"IF NOT EXISTS (SELECT ItemID FROM hdAssetIssues WHERE ItemID=@ItemID AND IssueID=@IssueID)
					INSERT INTO hdAssetIssues (ItemID, IssueID) VALUES (@ItemID, @IssueID)",
					new { ItemID = itemId.Value, IssueID = ticketId });
			}
		}

		/// <summary>
		/// Model names of the assets related to a ticket, ordered by name
		/// </summary>
		public static IEnumerable<string> GetTicketAssets(int ticketId)
		{
			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				return cn.Query<string>(@"SELECT hdAssets.ModelName FROM hdAssets
					INNER JOIN hdAssetIssues ON hdAssetIssues.ItemID=hdAssets.ItemID
					WHERE hdAssetIssues.IssueID=@IssueID ORDER BY hdAssets.ModelName",
					new { IssueID = ticketId });
			}
		}

		/// <summary>
		/// Removes the relation between a ticket and the instance's assets with this model name.
		/// </summary>
		public static void RemoveAssetFromTicket(string assetName, int ticketId, int instanceId)
		{
			if (string.IsNullOrWhiteSpace(assetName))
				return;

			using (SqlConnection cn = DBUtils.GetNewOpenConnection())
			{
				cn.Execute(@"DELETE FROM hdAssetIssues WHERE IssueID=@IssueID
					AND ItemID IN (SELECT ItemID FROM hdAssets WHERE InstanceID=@InstanceID AND ModelName=@ModelName)",
					new { IssueID = ticketId, InstanceID = instanceId, ModelName = assetName.Trim() });
			}
		}

		#endregion
	}
}
