/*
 * Carries validated form input for a new knowledge-base article. CreateArticle saves it by
 * creating the row, extracting attachments referenced in the body, and tagging the article.
 */
using System.ComponentModel.DataAnnotations;
using System;
using System.Web;
using Dapper;
using NorviNix;
using HelpDesk.BusinessLayer;
using System.Data.SqlClient;

namespace HelpDesk.Models
{
	public class NewKBArticleModel
	{
		[Required]
		public string Subject { get; set; }
		[Required]
		public string Body { get; set; }
		[Range(1, int.MaxValue, ErrorMessage = "Must select a category")]
		public int CategoryID { get; set; }
		public string Tags { get; set; }
		public bool ForTechsOnly { get; set; }

		public int CreateArticle(HttpContext context)
		{
			// Angle brackets in Subject and Body are replaced with entities before storage, so
			// "<b>" is saved as "&lt;b&gt;".
			int articleId = KBUtils.CreateKBArticle(
				HelpDesk.BusinessLayer.Instance.CurrentInstanceID,
				UserUtils.CurrentUserID,
				CategoryID,
				Subject.Replace("<", "&lt;").Replace(">", "&gt;"),
				Body.Replace("<", "&lt;").Replace(">", "&gt;"),
				ForTechsOnly);

			// Extraction receives the unescaped Body and the new article id.
			HelpDesk.BusinessLayer.Attachments.ExtractTicketlessAttachments(Body,
						articleId,
						HelpDesk.BusinessLayer.Instance.CurrentInstanceID);

			//create kb tags
			if (!string.IsNullOrEmpty(Tags))
			{
				TagUtils.MultitagKbArticle(Tags, HelpDesk.BusinessLayer.Instance.CurrentInstanceID, articleId);
			}

			return articleId;
		}
	}
}
