// The knowledge base and news screens of both generations (KBController, Admin/News, KBase.aspx,
// ViewKBIssue.aspx, SearchKB.aspx, News.aspx, NewsView.aspx), over HTTP against the copied site.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HelpDesk.BusinessLayer;
using NUnit.Framework;
using Client = HelpDesk.Tests.Visitor;

namespace HelpDesk.Tests
{
    /// <summary>
    /// WriteArticles builds the shared rows once, partly by SQL and partly through the KB/New form.
    /// Each test then makes a new client for the admin, the technician or the plain user and asks
    /// for pages over HTTP. It reads the outcome from the article ids ArticleLinks pulls out of a
    /// page, from page text, or from the rows themselves through TestEnvironment.Execute.
    /// Visibility is checked in pairs, with one reader who must see an article and one who must
    /// not. Features this build leaves to the full version are checked by their trial.aspx answer,
    /// and rows that must stay unchanged are read back afterwards.
    /// </summary>
    public class KnowledgeBaseTests
    {
        /// <summary>
        /// Six hex characters of a new GUID, appended to every user, category, tag and subject, so
        /// exact-match queries and link lists pick out this fixture's rows among others in the same
        /// database.
        /// </summary>
        static readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
        static readonly string tech = "kbtech" + suffix, user = "kbuser" + suffix, tag = "kbtag" + suffix;
        /// <summary>
        /// Ids of the rows WriteArticles makes, read by every test; they are static because the
        /// one-time setup fills them before any test runs.
        /// </summary>
        static int categoryId, otherCategoryId, publicArticle, techArticle, otherTechArticle;

        /// <summary>
        /// Each call makes a new client, so no client object is shared between tests or readers.
        /// </summary>
        static Client Admin() => new Client();
        static Client Tech() => new Client(tech, "pw-" + tech);
        static Client User() => new Client(user, "pw-" + user);

        /// <summary>Writes an article through KB/New; returns its id (from the redirect to KB/View/{id}-{slug}).</summary>
        static int NewArticle(Client client, string subject, int category, bool techsOnly, string tags = "")
        {
            // Tags is a comma-separated list, so the public article's value gives two tags, which
            // the view test finds as two links; the body's [b] markup is shown as <b> on the view
            // page.
            var response = client.Post("KB/New", "Subject", subject, "Body", "Body of [b]" + subject + "[/b]", "CategoryID", category.ToString(),
                "ForTechsOnly", techsOnly ? "true" : "false", "Tags", tags);
            // On failure, the message adds the text of the page's exceptionMessage element, so a
            // form that came back with an error shows why instead of only the status code.
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found), subject + ": " + Regex.Match(response.Content.ReadAsStringAsync().Result, "exceptionMessage\">([^<]*)").Groups[1].Value);
            // The id is the number between /KB/View/ and the first hyphen of the redirect's
            // Location; for example, /KB/View/123-public-article gives 123.
            return int.Parse(Regex.Match(response.Headers.Location.OriginalString, @"/KB/View/(\d+)-").Groups[1].Value);
        }

        /// <summary>
        /// Distinct drops repeated links to one article and keeps ids in the order of their first
        /// link, which the reorder test relies on through IndexOf.
        /// </summary>
        static List<int> ArticleLinks(string page) =>
            Regex.Matches(page, @"/KB/View/(\d+)-").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToList();

        /// <summary>
        /// Two categories of their own, a technician allowed in the first one only, a plain user, and three articles the admin
        /// writes: a public one and a techs-only one in the first category (both tagged), a techs-only one in the second.
        /// </summary>
        [OneTimeSetUp]
        public void WriteArticles()
        {
            // An INSERT followed by SELECT @@IDENTITY in one batch returns the new category's id
            // as the scalar; both categories belong to instance 0 and are not techs-only, so only
            // each article's flag decides who reads it.
            categoryId = Convert.ToInt32(TestEnvironment.Execute("INSERT INTO hdCategories (Name, InstanceID, ForTechsOnly, OrderByNumber) VALUES (@p0, 0, 0, 7) SELECT @@IDENTITY", "KB cat " + suffix));
            otherCategoryId = Convert.ToInt32(TestEnvironment.Execute("INSERT INTO hdCategories (Name, InstanceID, ForTechsOnly, OrderByNumber) VALUES (@p0, 0, 0, 8) SELECT @@IDENTITY", "KB other " + suffix));
            int techId = UserUtils.AddNewUser(tech, "pw-" + tech, tech + "@localhost", "Kim", "Tech", "", "", "", 0, false);
            // The technician gets permission for the first category only, which is why they may
            // read techArticle but not otherTechArticle.
            UserUtils.AddCategoryPermission(techId, categoryId);
            UserUtils.AddNewUser(user, "pw-" + user, user + "@localhost", "Uma", "User", "", "", "", 0, false);

            var admin = Admin();
            // The public article carries the fixture tag and a second one, the techs-only one in
            // the same category carries only the fixture tag, and the third article has no tag.
            publicArticle = NewArticle(admin, "Public article " + suffix, categoryId, false, tag + ", shared" + suffix);
            techArticle = NewArticle(admin, "Tech article " + suffix, categoryId, true, tag);
            otherTechArticle = NewArticle(admin, "Other tech article " + suffix, otherCategoryId, true);
        }

        [Test]
        public void BrowseByCategoryAndByTagShowsEachReaderTheArticlesMeantForThem()
        {
            string category = "KB/Category/" + categoryId + "-kb-cat";
            // The admin reads both articles of the first category, but that category's page
            // doesn't list the second category's article.
            Assert.That(ArticleLinks(Admin().Page(category)), Does.Contain(publicArticle).And.Contain(techArticle).And.Not.Contain(otherTechArticle));
            Assert.That(ArticleLinks(User().Page(category)), Does.Contain(publicArticle).And.Not.Contain(techArticle), "a plain user sees no techs-only article");
            // Is.EqualTo on a one-element list also proves the plain user gets no second link,
            // while the admin's list is compared with EquivalentTo, which ignores order.
            Assert.That(ArticleLinks(User().Page("KB/Tag/" + tag)), Is.EqualTo(new[] { publicArticle }));
            Assert.That(ArticleLinks(Admin().Page("KB/Tag/" + tag)), Is.EquivalentTo(new[] { publicArticle, techArticle }));

            // the index lists the categories (with links) and their first articles
            string index = User().Page("KB");
            Assert.That(index, Does.Contain("/KB/Category/" + categoryId + "-").And.Contain(">" + tag + "</a>"));
            // a technician sees techs-only articles of the categories he works in only
            var seenByTech = ArticleLinks(Tech().Page("KB"));
            Assert.That(seenByTech, Does.Contain(techArticle).And.Not.Contain(otherTechArticle));
            // The admin's index lists the article the technician's index omits, so the omission
            // comes from the permission and not from the index.
            Assert.That(ArticleLinks(Admin().Page("KB")), Does.Contain(otherTechArticle));
        }

        [Test]
        public void ReorderedArticlesKeepTheirNewOrder()
        {
            string category = "KB/Category/" + categoryId + "-kb-cat";
            // The same field name given twice sends a two-element article[] array in the order
            // posted, here with techArticle first.
            Assert.That(Admin().Post("KB/ChangeArticlesOrder", "article[]", techArticle.ToString(), "article[]", publicArticle.ToString()).StatusCode, Is.EqualTo(HttpStatusCode.OK));
            // The plain user's opposite order must be ignored, or the check below would see
            // publicArticle first.
            User().Post("KB/ChangeArticlesOrder", "article[]", publicArticle.ToString(), "article[]", techArticle.ToString());
            var order = ArticleLinks(Admin().Page(category));
            Assert.That(order.IndexOf(techArticle), Is.LessThan(order.IndexOf(publicArticle)));
            // Puts publicArticle back ahead of techArticle for the tests that run later.
            Admin().Post("KB/ChangeArticlesOrder", "article[]", publicArticle.ToString(), "article[]", techArticle.ToString());
        }

        [Test]
        public void ViewShowsTheArticleWithItsTagsAndUploadedFile()
        {
            var admin = Admin();
            // The article id goes in the ticketId query parameter, and a successful upload
            // redirects back to the article's view page.
            var upload = admin.Upload("KB/UploadFile?ticketId=" + publicArticle, "file", "notes-" + suffix + ".txt", "the notes");
            Assert.That(upload.Headers.Location.OriginalString, Does.EndWith("/KB/View/" + publicArticle + "-"));
            // The plain user's upload is tried before the page is read, so the assertion below
            // shows it was not listed.
            User().Upload("KB/UploadFile?ticketId=" + publicArticle, "file", "user-" + suffix + ".txt", "not mine to add");

            string page = User().Page("KB/View/" + publicArticle + "-public-article");
            Assert.That(page, Does.Contain("Public article " + suffix).And.Contain("Body of <b>Public article " + suffix + "</b>"));
            Assert.That(page, Does.Contain(">" + tag + "</a>").And.Contain(">shared" + suffix + "</a>"));
            // The file's link carries its FileID, which the admin client then downloads to compare
            // the content.
            var file = Regex.Match(page, "GetAttachment.ashx\\?FileID=(\\d+)\">notes-" + suffix + ".txt<");
            Assert.That(file.Success, "the uploaded file is listed");
            Assert.That(admin.Get("GetAttachment.ashx?FileID=" + file.Groups[1].Value).Content.ReadAsStringAsync().Result, Is.EqualTo("the notes"));
            Assert.That(page, Does.Not.Contain("UpdateArticle"), "no editor for a plain user");
            Assert.That(page, Does.Not.Contain("user-" + suffix + ".txt"), "a plain user attaches no files");

            // An id with no article gives a page carrying NoTicketsFound, compared HTML-encoded
            // because the page renders it that way.
            string missing = User().Page("KB/View/999999-none");
            Assert.That(missing, Does.Contain(WebUtility.HtmlEncode(HelpDesk.Resources.LangStrings.NoTicketsFound)));
            // The plain user is refused the techs-only article, while the technician, permitted in
            // its category, reads it.
            Assert.That(User().Page("KB/View/" + techArticle + "-"), Does.Not.Contain("Tech article " + suffix), "a plain user reads no techs-only article");
            Assert.That(Tech().Page("KB/View/" + techArticle + "-"), Does.Contain("Tech article " + suffix));
        }

        [Test]
        public void TechnicianEditsAnArticleAndItsTagsButAPlainUserCannot()
        {
            int article = NewArticle(Admin(), "To edit " + suffix, categoryId, false, "old" + suffix);
            var tech = Tech();
            // The subject holds < and > and the body holds [i] markup, which are checked
            // separately below.
            var response = tech.Post("KB/UpdateArticle", "articleId", article.ToString(), "subject", "Edited <" + suffix + ">", "body", "New [i]body[/i]", "techsOnly", "false");
            Assert.That(response.Content.ReadAsStringAsync().Result, Does.Contain("New \\u003ci\\u003ebody\\u003c/i\\u003e"));
            tech.Get("KB/AddTag?articleId=" + article + "&value=new" + suffix);
            tech.Get("KB/RemoveTag?articleId=" + article + "&value=old" + suffix);
            // The plain user's edit, tag add and tag removal come after the technician's, so the
            // checks below show none of them took effect.
            User().Post("KB/UpdateArticle", "articleId", article.ToString(), "subject", "Vandalised", "body", "x", "techsOnly", "true");
            User().Get("KB/AddTag?articleId=" + article + "&value=user" + suffix);
            User().Get("KB/RemoveTag?articleId=" + article + "&value=new" + suffix);

            // The subject is stored HTML-encoded as &lt; and &gt;, and the page shows that same
            // text.
            Assert.That(TestEnvironment.Execute("SELECT Subject FROM KBArticles WHERE ArticleID=@p0", article), Is.EqualTo("Edited &lt;" + suffix + "&gt;"));
            string page = User().Page("KB/View/" + article + "-");
            Assert.That(page, Does.Contain("Edited &lt;" + suffix + "&gt;").And.Contain("New <i>body</i>"));
            Assert.That(page, Does.Contain(">new" + suffix + "</a>").And.Not.Contain(">old" + suffix + "</a>").And.Not.Contain(">user" + suffix + "</a>"));
            // this build keeps deleting and moving articles for the full version
            Assert.That(Admin().Get("KB/DeleteArticleFromKB?articleId=" + article).Content.ReadAsStringAsync().Result, Does.Contain("trial.aspx"));
            // Moving the article also answers with trial.aspx, and the CategoryID read back shows
            // the article stayed in the first category.
            Assert.That(tech.Post("KB/ChangeCategory", "articleId", article.ToString(), "categoryId", otherCategoryId.ToString()).Content.ReadAsStringAsync().Result, Does.Contain("trial.aspx"));
            Assert.That(TestEnvironment.Execute("SELECT CategoryID FROM KBArticles WHERE ArticleID=@p0", article), Is.EqualTo(categoryId));
        }

        [Test]
        public void CreateAnArticleWithTagsAndCategoryChecked()
        {
            var admin = Admin();
            // CategoryID -1 means no category was chosen; the post is answered with the form again
            // rather than a redirect.
            string page = admin.Post("KB/New", "Subject", "No category " + suffix, "Body", "b", "CategoryID", "-1", "ForTechsOnly", "false").Content.ReadAsStringAsync().Result;
            Assert.That(page, Does.Contain("Must select a category").And.Contain("value=\"No category " + suffix + "\""), "the form comes back with the mistake");
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM KBArticles WHERE Subject=@p0", "No category " + suffix), Is.EqualTo(0));

            int article = NewArticle(admin, "Created " + suffix, categoryId, false, "made" + suffix);
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdIssues WHERE IssueID=@p0", article), Is.EqualTo(0), "the id comes from the tickets' numbering, no ticket stays");
            Assert.That(ArticleLinks(User().Page("KB/Tag/made" + suffix)), Is.EqualTo(new[] { article }));
            // Even a GET of the form by the plain user already redirects to sign-in.
            Assert.That(User().Get("KB/New").Headers.Location.OriginalString, Does.Contain("/User/Login"), "plain users write no articles");
        }

        [Test]
        public void SearchFindsTheArticlesTheReaderMaySee()
        {
            // The + in the query string is a space, so the query is "article" and the suffix, and
            // all three subjects contain both.
            Assert.That(ArticleLinks(Admin().Page("KB/Search?query=article+" + suffix)), Is.EquivalentTo(new[] { publicArticle, techArticle, otherTechArticle }));
            Assert.That(ArticleLinks(User().Page("KB/Search?query=article+" + suffix)), Is.EqualTo(new[] { publicArticle }));
            // catSelect narrows the admin's search to the second category, leaving its one
            // article.
            Assert.That(ArticleLinks(Admin().Page("KB/Search?query=article+" + suffix + "&catSelect=" + otherCategoryId)), Is.EqualTo(new[] { otherTechArticle }));

            // the WebForms search page lists the categories; searching stays a full-version feature
            var client = User();
            string page = client.Page("SearchKB.aspx");
            Assert.That(page, Does.Contain(">KB cat " + suffix + "</option>"));
            // Posts back the search form using the control names WebForms gives the content
            // placeholder's fields.
            var response = client.PostBack("SearchKB.aspx", page, "ctl00$ContentPlaceHolder1$tbKeywords", "article",
                "ctl00$ContentPlaceHolder1$ddlCategory", "0", "ctl00$ContentPlaceHolder1$btnSearch", "Search");
            Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/trial.aspx"));
        }

        [Test]
        public void TicketPublishedFromTheWebFormsTicketPageIsBrowsedViewedAndEdited()
        {
            var admin = Admin();
            // The plain user files the ticket in the first category, the one the KB pages below
            // list it under.
            int ticket = new Visitor(user, "pw-" + user).NewTicket("Published " + suffix, categoryId);
            // A non-system comment from user 1 with [b] markup and a raw &, to check both how it
            // is shown and how it is stored.
            TestEnvironment.Execute("INSERT INTO hdComments (IssueID, UserID, Body, IsSystem) VALUES (@p0, 1, @p1, 0)", ticket, "Answer [b]" + suffix + "[/b] Q&A");
            // Publishes through a postback of the ticket page's btnKB button, using that page's
            // form as it was just served.
            var published = admin.PostBack("ViewIssue.aspx?IssueID=" + ticket, admin.Page("ViewIssue.aspx?IssueID=" + ticket), "ctl00$ContentPlaceHolder2$btnKB", "Publish to KB");
            Assert.That(published.StatusCode, Is.EqualTo(HttpStatusCode.OK));

            var reader = User();
            Assert.That(reader.Page("KBase.aspx"), Does.Contain("KBase.aspx?CategoryID=" + categoryId + "\">KB cat " + suffix + "</a>"));
            // Category rows navigate through an onclick whose quotes around the ViewKBIssue.aspx
            // URL are HTML-encoded as &#39;.
            Assert.That(reader.Page("KBase.aspx?CategoryID=" + categoryId), Does.Contain("window.location=&#39;ViewKBIssue.aspx?IssueID=" + ticket + "&#39;"));
            string view = reader.Page("ViewKBIssue.aspx?IssueID=" + ticket);
            Assert.That(view, Does.Contain("Published " + suffix).And.Contain("Answer <b>" + suffix + "</b>"));
            Assert.That(view, Does.Not.Contain("btnEdit"), "only admins get the editor");

            string page = admin.Page("ViewKBIssue.aspx?IssueID=" + ticket);
            // The new body mixes [b] markup with a literal a<b: the markup becomes tags, while the
            // raw < is encoded as &lt;.
            string edited = admin.PostBack("ViewKBIssue.aspx?IssueID=" + ticket, page, "ctl00$ContentPlaceHolder1$tbSubject", "Republished " + suffix,
                "ctl00$ContentPlaceHolder1$tbBody", "Fixed [b]now[/b] for a<b", "ctl00$ContentPlaceHolder1$btnEdit", "Save").Content.ReadAsStringAsync().Result;
            Assert.That(edited, Does.Contain("Republished " + suffix).And.Contain("Fixed <b>now</b> for a&lt;b"));
            // Editing the published entry changes the ticket row's own subject.
            Assert.That(TestEnvironment.Execute("SELECT Subject FROM hdIssues WHERE IssueID=@p0", ticket), Is.EqualTo("Republished " + suffix));
            // The delete button is posted with the form fields of the page fetched before the
            // edit; in this build it redirects to trial.aspx.
            var deleted = admin.PostBack("ViewKBIssue.aspx?IssueID=" + ticket, page, "ctl00$ContentPlaceHolder2$btnDelKB", "Delete from KB");
            Assert.That(deleted.Headers.Location.OriginalString, Does.EndWith("/trial.aspx"));

            // the newer ticket screen publishes into the KB's own articles
            Assert.That(admin.Get("Ticket/PublishToKBPublicly?ticketId=" + ticket).Content.ReadAsStringAsync().Result, Does.Contain("/KB/View/" + ticket + "-"));
            // The article made from the ticket keeps the ticket's id, so its view URL is built
            // from the ticket number and shows the edited subject.
            Assert.That(reader.Page("KB/View/" + ticket + "-"), Does.Contain("Republished " + suffix));
            // The article body holds the comment text as stored, with BBCode and & unencoded.
            Assert.That(TestEnvironment.Execute("SELECT Body FROM KBArticles WHERE ArticleID=@p0", ticket), Does.Contain("Answer [b]" + suffix + "[/b] Q&A"));

            // a ticket published for technicians only is shown to them alone
            TestEnvironment.Execute("UPDATE hdIssues SET KBForTechsOnly=1 WHERE IssueID=@p0", ticket);
            // Once KBForTechsOnly is set in the row, the plain user's page lacks both the subject
            // and the comment, while the admin still sees the subject.
            Assert.That(reader.Page("ViewKBIssue.aspx?IssueID=" + ticket), Does.Not.Contain("Republished " + suffix).And.Not.Contain("Answer <b>" + suffix));
            Assert.That(admin.Page("ViewKBIssue.aspx?IssueID=" + ticket), Does.Contain("Republished " + suffix));
        }

        [Test]
        public void NewsIsListedPagedAndFedAsRss()
        {
            var admin = Admin();
            // a whole number of pages (at least two) of news, the newest one last
            int count = Convert.ToInt32(TestEnvironment.Execute("SELECT COUNT(*) FROM hdNews WHERE InstanceID=0"));
            // older is the number of news items that brings count up to a multiple of 10: count 23
            // gives (10 - 3) % 10 = 7, and count 30 gives 0.
            int older = (10 - count % 10) % 10;
            // If that total is under one page, ten more are added, so with the ten below there are
            // at least two full pages; count 4 gives older 6 and 20 in all, and count 0 gives
            // older 10 and 20 in all.
            if (count + older < 10) older += 10;
            // The older news go in first, so the ten added next are the newest and fill the first
            // page.
            for (int i = older; i > 0; i--)
                admin.Post("Admin/AddNews", "Subject", "Older news " + i + " " + suffix, "Body", "b");
            for (int i = 1; i <= 10; i++)
                Assert.That(admin.Post("Admin/AddNews", "Subject", "News " + i + " Q&A " + suffix, "Body", "Item [b]" + i + "[/b]").StatusCode, Is.EqualTo(HttpStatusCode.Found));
            // Confirms the arithmetic above: the total is a whole number of pages.
            Assert.That(Convert.ToInt32(TestEnvironment.Execute("SELECT COUNT(*) FROM hdNews WHERE InstanceID=0")) % 10, Is.EqualTo(0));
            int newest = Convert.ToInt32(TestEnvironment.Execute("SELECT NewsID FROM hdNews WHERE Subject=@p0", "News 10 Q&A " + suffix));

            var reader = User();
            string list = reader.Page("KB/News");
            Assert.That(Regex.Matches(list, "class=\"news\"").Count, Is.EqualTo(10));
            // The subject's & is shown HTML-encoded, and the body's [b] is rendered.
            Assert.That(list, Does.Contain("News 10 Q&amp;A " + suffix).And.Contain("Item <b>10</b>"));
            // every page the pager offers has news on it
            int lastPage = Regex.Matches(list, @"/KB/News\?page=(\d+)").Cast<Match>().Max(m => int.Parse(m.Groups[1].Value));
            Assert.That(reader.Page("KB/News?page=" + lastPage), Does.Contain("class=\"news\""));
            Assert.That(reader.Page("KB/NewsItem/" + newest), Does.Contain("News 10 Q&amp;A " + suffix));

            string webForms = reader.Page("News.aspx");
            Assert.That(Regex.Matches(webForms, "class=\"news\"").Count, Is.EqualTo(10), "ten to a page");
            // The WebForms pager's Page parameter counts from 0, so the link to the second page
            // reads ?Page=1 with the label 2.
            Assert.That(webForms, Does.Contain("<a href=\"?Page=1\">2</a>"));

            // The feed is parsed as XML, so the & in the title must be escaped in the feed for
            // Parse to succeed; the title's value is then compared decoded.
            var rss = XDocument.Parse(reader.Page("News.aspx?rss=1"));
            var item = rss.Descendants("item").First(x => (string)x.Element("title") == "News 10 Q&A " + suffix);
            string link = (string)item.Element("link");
            // Item links are absolute, built on the site's base URL, and lead to NewsView.aspx.
            Assert.That(link, Is.EqualTo(TestEnvironment.BaseUrl + "NewsView.aspx?NewsID=" + newest));
            Assert.That(reader.Page(link), Does.Contain("News 10 Q&amp;A " + suffix).And.Contain("Item <b>10</b>"));
        }

        [Test]
        public void AdminAddsAndDeletesNews()
        {
            var admin = Admin();
            // The subject is empty, so validation fails and the body's text has to survive into
            // the returned form.
            string again = admin.Post("Admin/AddNews", "Subject", "", "Body", "no subject " + suffix).Content.ReadAsStringAsync().Result;
            Assert.That(again, Does.Contain("The Subject field is required.").And.Contain("no subject " + suffix), "the form comes back with the mistake");

            Assert.That(admin.Post("Admin/AddNews", "Subject", "To delete " + suffix, "Body", "b").Headers.Location.OriginalString, Does.EndWith("/Admin/News"));
            int id = Convert.ToInt32(TestEnvironment.Execute("SELECT NewsID FROM hdNews WHERE Subject=@p0", "To delete " + suffix));
            Assert.That(admin.Page("Admin/News"), Does.Contain("/Admin/DeleteNews/" + id));
            // The plain user's post is redirected to sign-in before anything is deleted.
            Assert.That(User().Post("Admin/DeleteNews/" + id).Headers.Location.OriginalString, Does.Contain("/User/Login"));
            Assert.That(admin.Get("Admin/DeleteNews/" + id).StatusCode, Is.Not.EqualTo(HttpStatusCode.Found), "a plain link deletes nothing");
            Assert.That(admin.Post("Admin/DeleteNews/" + id).StatusCode, Is.Not.EqualTo(HttpStatusCode.Found), "nor a post without the form's token");
            // After three refused attempts the row is still there.
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdNews WHERE NewsID=@p0", id), Is.EqualTo(1));
            // AdminTests.PostForm submits through the Admin/News page to the delete action; this
            // is the path that redirects back to the list and removes the row.
            Assert.That(AdminTests.PostForm(admin, "Admin/News", "Admin/DeleteNews/" + id).Headers.Location.OriginalString, Does.EndWith("/Admin/News"));
            Assert.That(TestEnvironment.Execute("SELECT COUNT(*) FROM hdNews WHERE NewsID=@p0", id), Is.EqualTo(0));
            // The deleted item's page carries NoNewsFound, compared HTML-encoded as the page shows
            // it.
            Assert.That(User().Page("KB/NewsItem/" + id), Does.Contain(WebUtility.HtmlEncode(HelpDesk.Resources.LangStrings.NoNewsFound)));
        }

        [Test]
        public void AnonymousVisitorsAreSentToSignInWhileTheSettingIsOff()
        {
            // Assume marks the test inconclusive rather than failed when anonymous KB access is
            // on, since every redirect below depends on it being off.
            Assume.That(TestEnvironment.Execute("SELECT AllowAnonymousKBAccess FROM hdSettings WHERE InstanceID=0"), Is.False);
            var anonymous = new Client(null);
            // The MVC screens send visitors to /User/Login and the WebForms ones below to
            // /Login.aspx; ?. turns a missing Location into null, which fails with the URL as the
            // message.
            foreach (var url in new[] { "KB", "KB/Category/" + categoryId + "-x", "KB/View/" + publicArticle + "-", "KB/Search?query=a", "KB/News" })
                Assert.That(anonymous.Get(url).Headers.Location?.OriginalString, Does.Contain("/User/Login"), url);
            foreach (var url in new[] { "KBase.aspx", "ViewKBIssue.aspx?IssueID=" + publicArticle, "SearchKB.aspx" })
                Assert.That(anonymous.Get(url).Headers.Location?.OriginalString, Does.EndWith("/Login.aspx"), url);
        }
    }
}
