/*
 * Backs the knowledge-base listing. It holds the categories visible to the current user, all KB
 * tags of the instance, and the articles filtered by an active tag, category or both. The
 * constructor and both Active setters call GetArticles, so changing either filter reruns the query
 * with the other filter's current value. GetArticles and GetTop5ArticlesInKBCat apply the same
 * visibility rule, and ChangeArticlesOrderAfterDragAndDrop rewrites the OrderByNumber they both
 * sort by.
 */
using System.Collections.Generic;
using HelpDesk.BusinessLayer;
using Dapper;
using System.Data.SqlClient;
using System.Linq;

namespace HelpDesk.Models
{
	public class KBModel
	{
		public IEnumerable<KBArticleModel> Articles { get; private set; }
		public IEnumerable<TicketCategory> Categories { get; private set; }
		public IEnumerable<Tag> Tags { get; private set; }

		// Setting either one (as KBController does in object initializers) reloads the articles.
		public int? ActiveCategoryID { get { return activeCategoryID; } set { activeCategoryID = value; Articles = GetArticles(activeTagID, value); } }
		public int? ActiveTagID { get { return activeTagID; } set { activeTagID = value; Articles = GetArticles(value, activeCategoryID); } }
		private int? activeCategoryID, activeTagID;


		public KBModel(int? tagid = null, int? categoryId = null)
		{
			Categories = KBUtils.GetKBCategories(UserUtils.IsCurrentUserTech());
			// Backing fields are set directly so the property setters do not each run GetArticles
			// before the single call below.
			activeTagID = tagid; activeCategoryID = categoryId;
			this.Articles = GetArticles(tagid, categoryId);

			//kb tags
			Tags = TagUtils.GetAllKbTags(HelpDesk.BusinessLayer.Instance.CurrentInstanceID);
		}


		private IEnumerable<KBArticleModel> GetArticles(int? tagId, int? categoryId)
		{
			// With neither filter set, no query runs, and the model lists no articles until a tag
			// or category is chosen.
			if (!tagId.HasValue && !categoryId.HasValue)
			{
				return Enumerable.Empty<KBArticleModel>(); //itterrits nothing for the view
			}

			string query = @"SELECT ArticleID, Subject, ForTechsOnly, Body
				FROM KBArticles
				WHERE InstanceID=@InstanceID";

			// Non-techs see only articles not marked for techs. Techs who are not admins also see
			// tech-only articles in their allowed categories. Admins get no visibility filter.
			if (!UserUtils.IsCurrentUserTech())
			{
				query += " AND ForTechsOnly = 0 ";
			}
            else if (!NorviNix.UserHelpers.IsCurrentUserAdmin())
            {
                string allowedCategories = TicketUtils.GetAllowedCategoriesStringForCurrentTech();
                query += string.Format(" AND (ForTechsOnly = 0 OR KBArticles.CategoryID IN ({0})) ", allowedCategories);
            }

            if (categoryId.HasValue)
			{
				query += " AND CategoryID = @CategoryID ";
			}
			// Filters combine with AND. For example, tag 3 with category 7 returns only articles
			// in category 7 that carry tag 3.
			if (tagId.HasValue)
			{
				query += " AND ArticleID IN (SELECT ArticleID FROM KBArticleTags WHERE TagID = @TagID) ";
			}

			query += " ORDER BY OrderByNumber";

			using (SqlConnection conn = NorviNix.DBUtils.GetNewOpenConnection())
			{
				return conn.Query<KBArticleModel>(query, new
				{
					InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID,
					CategoryID = categoryId,
					TagID = tagId,
				});
			}
		}


		/// <summary>
		/// Applies the same visibility rule as GetArticles, limited to one category and the first
		/// five by OrderByNumber; Body is not selected.
		/// </summary>
		public static IEnumerable<KBArticleModel> GetTop5ArticlesInKBCat(int catId)
		{
			using (SqlConnection conn = NorviNix.DBUtils.GetNewOpenConnection())
			{
				string query = @"SELECT TOP 5 ArticleID, Subject, ForTechsOnly FROM KBArticles
				WHERE CategoryID=@CategoryID AND InstanceID=@InstanceID ";

				if (!UserUtils.IsCurrentUserTech())
				{
					query += " AND ForTechsOnly = 0 ";
				}
				else if (!NorviNix.UserHelpers.IsCurrentUserAdmin())
				{
					string allowedCategories = TicketUtils.GetAllowedCategoriesStringForCurrentTech();
					query += string.Format(" AND (ForTechsOnly = 0 OR KBArticles.CategoryID IN ({0})) ", allowedCategories);
				}

				query += " ORDER BY OrderByNumber";

				return conn.Query<KBArticleModel>(query, new
				{
					CategoryID = catId,
					InstanceID = HelpDesk.BusinessLayer.Instance.CurrentInstanceID,
				});
			}
		}

		/// <summary>
		/// Positions are 1-based. For ids ["12", "5"] one batch of two UPDATEs sets OrderByNumber 1
		/// on article 12 and 2 on article 5, each limited to the current instance.
		/// </summary>
		public static void ChangeArticlesOrderAfterDragAndDrop(string[] orderedArticleIds)
		{
			string query = "";
			var args = new DynamicParameters();
			args.Add("@InstanceID", HelpDesk.BusinessLayer.Instance.CurrentInstanceID);

			for (int i = 0; i < orderedArticleIds.Length; i++)
			{
				query += string.Format("UPDATE KBArticles SET OrderByNumber = {0} WHERE ArticleId = @ArticleId{0} AND InstanceID = @InstanceID ", i + 1);
				args.Add("@ArticleId" + (i + 1), orderedArticleIds[i]);
			}


			using (SqlConnection conn = NorviNix.DBUtils.GetNewOpenConnection())
			{
				conn.Execute(query, args);
			}

		}
	}
}
