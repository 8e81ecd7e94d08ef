/*
 * Holds one category's editable settings and its user permission lists. The ID constructor reads
 * them from hdCategories and hdCategoryPermissions, and SaveToDb writes back only the scalar
 * settings, scoped to the current instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class EditCategoryModel
	{
		public int Id { get; set; }
		[Required]
		public string Name { get; set; }
		public bool ForTechsOnly { get; set; }
		public int? SectionId { get; set; }
		public string FromAddress { get; set; }

		public IEnumerable<UserInfo> AllowedUsers { get; private set; }
		public IEnumerable<UserInfo> DeniedUsers { get; private set; }

		/// <summary>
		/// Leaves every property at its default, so AllowedUsers and DeniedUsers stay null.
		/// </summary>
		public EditCategoryModel()
		{

		}

		public EditCategoryModel(int categoryId)
		{
			Id = categoryId;

			using (var dbConnection = DBUtils.GetNewOpenConnection())
			{
				// First throws when no category with this ID belongs to the current instance.
				var cat =
					dbConnection.Query(
						"SELECT Name, ForTechsOnly, SectionID, FromAddress FROM hdCategories WHERE CategoryID=@categoryId AND InstanceID=@InstanceID",
						new {categoryId, InstanceID = Instance.CurrentInstanceID}).First();

				Name = cat.Name;
				ForTechsOnly = cat.ForTechsOnly;
				SectionId = cat.SectionID;
				FromAddress = cat.FromAddress;

				// Allowed users are those with a permission row for this category, sorted by user
				// name.
				AllowedUsers = dbConnection.Query<UserInfo>(
					"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName FROM hdCategoryPermissions INNER JOIN hdUsers ON hdCategoryPermissions.UserID = hdUsers.UserID WHERE CategoryID=@categoryId ORDER BY hdUsers.UserName",
					new {categoryId});
				// Denied users are the instance's users with no permission row for this category,
				// also sorted by user name.
				DeniedUsers = dbConnection.Query<UserInfo>(@"SELECT hdUsers.UserID, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName FROM hdUsers 
					WHERE InstanceID=@InstanceID
					AND UserID NOT IN
					(SELECT UserID FROM hdCategoryPermissions
					WHERE CategoryID = @categoryId)
					ORDER BY hdUsers.UserName",
					new {InstanceID = Instance.CurrentInstanceID, categoryId});
			}
		}

		/// <summary>
		/// AllowedUsers and DeniedUsers are not saved here, and a null SectionId is written as
		/// NULL.
		/// </summary>
		public void SaveToDb()
		{
			using (var dbConnection = DBUtils.GetNewOpenConnection())
			{
				dbConnection.Execute(
					"UPDATE hdCategories SET Name=@Name, SectionID=@SectionID, ForTechsOnly=@ForTechsOnly, FromAddress=@fromAddress  WHERE CategoryID=@CategoryID AND InstanceID=@InstanceID",
					new {Name, SectionID = SectionId, ForTechsOnly, CategoryID = Id, InstanceID = Instance.CurrentInstanceID, fromAddress = FromAddress});
			}
		}
	}
}
