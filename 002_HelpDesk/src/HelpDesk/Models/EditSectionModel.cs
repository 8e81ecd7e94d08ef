/*
 * Reads and saves the name of one ticket section, always restricted to the current instance.
 */
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class EditSectionModel
	{
		public int Id { get; set; }

		[Required]
		public string Name { get; set; }

		public EditSectionModel()
		{

		}

		public EditSectionModel(int sectionId)
		{
			Id = sectionId;

			using (var dbConnection = DBUtils.GetNewOpenConnection())
			{
				// FirstOrDefault leaves Name null when the section is missing or belongs to
				// another instance.
				Name =
					dbConnection.Query<string>("SELECT Name FROM hdSections WHERE SectionID=@sectionId AND InstanceID=@InstanceID",
						new
						{
							sectionId,
							InstanceID = Instance.CurrentInstanceID
						})
						.FirstOrDefault();
			}
		}


		/// <summary>
		/// Only the name is updated, and for an ID outside the current instance no row changes.
		/// </summary>
		public void SaveToDb()
		{
			using (var dbConnection = DBUtils.GetNewOpenConnection())
			{
				dbConnection.Execute("UPDATE hdSections SET Name=@Name WHERE SectionID=@SectionID AND InstanceID=@InstanceID",
					new
					{
						Name,
						SectionID = Id,
						InstanceID = Instance.CurrentInstanceID
					});
			}
		}
	}
}
