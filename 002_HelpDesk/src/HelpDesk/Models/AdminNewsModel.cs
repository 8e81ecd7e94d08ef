/*
 * Form model for posting a news item: Subject and Body are required inputs, and the constructor
 * fills News from News.GetNewsItems(false).
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using HelpDesk.BusinessLayer;

namespace HelpDesk.Models
{
    public class AdminNewsModel
    {
        [Required]
        public string Subject { get; set; }

        [Required]
        public string Body { get; set; }

        public IEnumerable<NewsItem> News { get; private set; }

        public AdminNewsModel()
        {
            News = HelpDesk.BusinessLayer.News.GetNewsItems(false);
        }
    }
}
