/*
 * Loads news items and keeps one ten-item page of them, along with the page number and total page
 * count.
 */
using System.Collections.Generic;
using HelpDesk.BusinessLayer;
using System.Linq;

namespace HelpDesk.Models
{
	public class NewsModel
	{
		public IEnumerable<NewsItem> News { get; private set; }
		public int CurrentPageNumber { get; private set; }
		public int PageCount { get; private set; }

		public NewsModel(int page = 0)
		{
            News = BusinessLayer.News.GetNewsItems(true);
            CurrentPageNumber = page;
            // Ten items per page, e.g. 20 items give 2 pages.
            PageCount = (News.Count() + 9) / 10;
            // PageCount is computed before paging replaces News, so it reflects all items.
            News = NorviNix.DBUtils.GetPage(News, 10, CurrentPageNumber);
		}
	}
}
