/*
 * Searches knowledge-base articles of the current instance by category and text. It returns a new
 * KBSearchModel whose articles carry only subject, category name and id.
 */
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using NorviNix;
using Dapper;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
	public class KBSearchModel
	{
		public IEnumerable<KBArticleModel> Articles { get; private set; }

		public static KBSearchModel Search(string query, int? catId)
		{
			string baseQuery = @"SELECT DISTINCT Subject, hdCategories.Name as CategoryName, ArticleID
				FROM KBArticles
				INNER JOIN hdCategories ON KBArticles.CategoryID = hdCategories.CategoryID ";

			string whereClause = @"
				WHERE KBArticles.InstanceID=@InstanceID ";

			var parameters = new DynamicParameters();
			parameters.Add("@InstanceID", Instance.CurrentInstanceID);

			// Only non-techs are limited to articles not marked for techs; every tech, admin or
			// not, sees tech-only articles here.
			if (!UserUtils.IsCurrentUserTech())
			{
				whereClause += " AND KBArticles.ForTechsOnly = 0 ";
			}

			if (catId.HasValue)
			{
				whereClause += " AND KBArticles.CategoryID=@CategoryID ";
				parameters.Add("@CategoryID", catId);
			}

            // The term is wrapped in % on both sides, so "mail" matches any subject or body
            // containing it. A null or empty term lists every visible article, narrowed only by
            // category when given.
            if (!string.IsNullOrEmpty(query))
            {
                whereClause += " AND (KBArticles.Body LIKE @Query OR KBArticles.Subject LIKE @Query) ";
                parameters.Add("@Query", "%" + query + "%");
            }

			var model = new KBSearchModel();
			using (SqlConnection conn = DBUtils.GetNewOpenConnection())
			{
				model.Articles = conn.Query<KBArticleModel>(baseQuery + whereClause, parameters);
			}

			return model;
		}
	}
}
