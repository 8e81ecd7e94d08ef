/*
 * Loads all ticket categories and sections and changes their display order through the
 * OrderByNumber column. Each single-step move first rewrites the order of both lists as 1, 2, 3…
 * in the order they were loaded. It then swaps the target with its neighbour by shifting both
 * numbers by one. The drag-and-drop method instead assigns positions from a posted list of IDs in
 * one batch.
 */
using System.Collections.Generic;
using System.Web;
using Dapper;
using HelpDesk.BusinessLayer;
using NorviNix;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class CategoriesModel
	{
		public IEnumerable<TicketCategory> Categories { get; set; }
		public IEnumerable<TicketSection> Sections { get; set; }


		/// <summary>
		/// Both lists are read once here, and the move methods treat their order as the current
		/// display order.
		/// </summary>
		public CategoriesModel()
		{
			Categories = TicketUtils.GetCategories(-1, CategoriesListType.AllCategories);
			Sections = TicketUtils.GetSections();
		}

		/// <summary>
		/// Renumbers from 1 in list order so the values are consecutive and the shift by one below
		/// swaps a distinct pair. If stored numbers had gaps or repeats, shifting by one would not
		/// exchange places. Each row is updated by its own statement, categories first, then
		/// sections.
		/// </summary>
		void SaveCurrentOrderOfSectionsCategories()
		{
			using (var dbConnection = DBUtils.GetNewOpenConnection())
			{
				var i = 0;
				foreach (var cat in Categories)
				{
					i++;
					dbConnection.Execute(
						"UPDATE hdCategories SET OrderByNumber = @OrderByNumber WHERE CategoryID=@CategoryID",
						new {OrderByNumber = i, cat.CategoryID});
				}

				i = 0;
				foreach (var s in Sections)
				{
					i++;
					dbConnection.Execute(
						"UPDATE hdSections SET OrderByNumber = @OrderByNumber WHERE SectionID=@SectionID",
						new {OrderByNumber = i, s.SectionID});
				}
			}
		}


		/// <summary>
		/// After renumbering, if the category sits at 3 and the one before it at 2, the target
		/// becomes 2 and the neighbour 3. When the lookup yields null, only the renumbering takes
		/// effect.
		/// </summary>
		public void MoveCategoryUp(int categoryId)
		{
			SaveCurrentOrderOfSectionsCategories();
			var prevCat = Categories.FindPreviousItem(x => x.CategoryID == categoryId);
			if (prevCat != null)
			{
				using (var dbConnection = DBUtils.GetNewOpenConnection())
				{
					dbConnection.Execute(
						"UPDATE hdCategories SET OrderByNumber = OrderByNumber-1 WHERE CategoryID=@CategoryID",
						new {CategoryID = categoryId});
					dbConnection.Execute(
						"UPDATE hdCategories SET OrderByNumber = OrderByNumber+1 WHERE CategoryID=@PreviousCategoryID",
						new {PreviousCategoryID = prevCat.CategoryID});
				}
			}
		}

		/// <summary>
		/// Mirror of MoveCategoryUp.
		/// </summary>
		public void MoveCategoryDown(int categoryId)
		{
			SaveCurrentOrderOfSectionsCategories();
			var nextCat = Categories.FindNextItem(x => x.CategoryID == categoryId);
			if (nextCat != null)
			{
				using (var dbConnection = DBUtils.GetNewOpenConnection())
				{
					dbConnection.Execute(
						"UPDATE hdCategories SET OrderByNumber = OrderByNumber+1 WHERE CategoryID=@CategoryID",
						new {CategoryID = categoryId});
					dbConnection.Execute(
						"UPDATE hdCategories SET OrderByNumber = OrderByNumber-1 WHERE CategoryID=@NextCategoryID",
						new {NextCategoryID = nextCat.CategoryID});
				}
			}
		}


		/// <summary>
		/// The same swap as the category moves, applied to sections: a section at 4 with its
		/// predecessor at 3 ends at 3 and the predecessor at 4.
		/// </summary>
		public void MoveSectionUp(int sectionId)
		{
			SaveCurrentOrderOfSectionsCategories();
			var prevSection = Sections.FindPreviousItem(x => x.SectionID == sectionId);
			if (prevSection != null)
			{
				using (var dbConnection = DBUtils.GetNewOpenConnection())
				{
					dbConnection.Execute("UPDATE hdSections SET OrderByNumber = OrderByNumber-1 WHERE SectionID=@SectionID",
						new {SectionID = sectionId});
					dbConnection.Execute(
						"UPDATE hdSections SET OrderByNumber = OrderByNumber+1 WHERE SectionID=@PreviousSectionID",
						new {PreviousSectionID = prevSection.SectionID});
				}
			}
		}

		public void MoveSectionDown(int sectionId)
		{
			SaveCurrentOrderOfSectionsCategories();
			var nextSection = Sections.FindNextItem(x => x.SectionID == sectionId);
			if (nextSection != null)
			{
				using (var dbConnection = DBUtils.GetNewOpenConnection())
				{
					dbConnection.Execute("UPDATE hdSections SET OrderByNumber = OrderByNumber+1 WHERE SectionID=@SectionID",
						new {SectionID = sectionId});
					dbConnection.Execute(
						"UPDATE hdSections SET OrderByNumber = OrderByNumber-1 WHERE SectionID=@NextSectionID",
						new {NextSectionID = nextSection.SectionID});
				}
			}
		}


		public static void ChangeCategoriesOrderAfterDragAndDrop(string[] orderedCatIds)
		{
			var query = "";
			var parameters = new DynamicParameters();
			for (var i = 0; i < orderedCatIds.Length; i++)
			{
				query += string.Format("UPDATE hdCategories SET OrderByNumber = {0} WHERE CategoryID = @id{1} AND InstanceID = @InstanceID ", i + 1, i);
				parameters.Add("id" + i, orderedCatIds[i]);
			}
			parameters.Add("InstanceID", Instance.CurrentInstanceID);

			using (var dbConnection = DBUtils.GetNewOpenConnection())
				dbConnection.Execute(query, parameters);
		}

	}
}
