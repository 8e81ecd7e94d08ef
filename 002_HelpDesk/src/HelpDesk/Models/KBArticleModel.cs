/*
 * Loads one knowledge-base article of the current instance, with its tags and file attachments.
 * CreateModel returns null when no article with that id exists in the instance. Otherwise it fills
 * Tags from TagUtils and Attachments from hdFileAttachments rows whose IssueID equals the article
 * id, sorted by file name.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;
using NorviNix;
using HelpDesk.BusinessLayer;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class KBArticleModel
	{
		public int ArticleId { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public bool ForTechsOnly { get; set; }
		public int CategoryID { get; set; }
		public string CategoryName { get; set; }
		public IEnumerable<Tag> Tags { get; private set; }
		public IEnumerable<FileAttachment> Attachments { get; private set; }

		public static KBArticleModel CreateModel(int articleId)
		{
			using (SqlConnection conn = NorviNix.DBUtils.GetNewOpenConnection())
			{
				// CategoryName is not selected here, so it stays null on models built by
				// CreateModel.
				KBArticleModel model = conn.Query<KBArticleModel>(
					@"SELECT ArticleID, Subject, Body, ForTechsOnly, CategoryID
					FROM KBArticles
					WHERE InstanceID=@instanceId
					AND ArticleID = @articleId",
					new
					{
						instanceId = HelpDesk.BusinessLayer.Instance.CurrentInstanceID,
						articleId = articleId
					}).FirstOrDefault();

				if(model == null)
				{
					//article not found
					return null;
				}

				model.Tags = TagUtils.GetKBArticleTags(articleId);
				// files uploaded to the article (KB/UploadFile) are stored under its id
				model.Attachments = conn.Query<FileAttachment>("SELECT FileID, IssueID, FileName FROM hdFileAttachments WHERE IssueID=@articleId ORDER BY FileName", new { articleId });

				return model;
			}
		}

	}
}
