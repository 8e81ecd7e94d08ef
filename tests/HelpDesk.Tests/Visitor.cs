// The browser every HTTP test drives the copied site with.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    /// <summary>
    /// A browser of the copied site that keeps its cookies, sends a User-Agent and posts WebForms pages back; signed in
    /// through User/Login unless user is null; follows no redirects unless asked to (signing in never follows them).
    /// </summary>
    public class Visitor
    {
        public const string P = "ctl00$ContentPlaceHolder1$";
        readonly HttpClient http, signIn;
        /// <summary>The address and text of the last page shown (by Page, Show, Submit).</summary>
        public string Url, Last;

        public Visitor(string user = "admin", string password = "admin", bool follow = false)
        {
            var cookies = new CookieContainer();
            signIn = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(TestEnvironment.BaseUrl), Timeout = TimeSpan.FromMinutes(5) };
            http = !follow ? signIn : new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(TestEnvironment.BaseUrl), Timeout = TimeSpan.FromMinutes(5) };
            signIn.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (HelpDesk tests)"); // as browsers send one
            if (follow) http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (HelpDesk tests)");
            if (user != null)
                Assert.That(signIn.PostAsync("User/Login", Form("Username", user, "Password", password, "RememberMe", "false")).Result.StatusCode, Is.EqualTo(HttpStatusCode.Found), "signs in: " + user);
        }

        public HttpResponseMessage Get(string url) => http.GetAsync(url).Result;

        public byte[] GetBytes(string url) => http.GetByteArrayAsync(url).Result;

        /// <summary>The page; fails with the error's message unless it answers 200.</summary>
        public string Page(string url) => Show(Get(url));

        /// <summary>The answer's text, kept as the last page shown; fails with the error's message unless it is 200.</summary>
        public string Show(HttpResponseMessage response)
        {
            Url = response.RequestMessage.RequestUri.ToString();
            Last = response.Content.ReadAsStringAsync().Result;
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK), Url + ": " + WebUtility.HtmlDecode(Regex.Replace(Regex.Match(Last, "exceptionMessage\">.*?</pre>", RegexOptions.Singleline).Value, "<[^>]+>", "")));
            return Last;
        }

        public HttpResponseMessage Post(string url, params string[] fields) => http.PostAsync(url, Form(fields)).Result;

        /// <summary>Calls a page method as the page's script does (JSON in, JSON out).</summary>
        public HttpResponseMessage PostJson(string url, string json) => http.PostAsync(url, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;

        /// <summary>Posts as the screens' scripts do (an Ajax request); returns the answer's text.</summary>
        public string Ajax(string url, params string[] fields)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = Form(fields) };
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            return Show(http.SendAsync(request).Result);
        }

        /// <summary>Posts multipart/form-data: the fields given and a file of this text in the named field.</summary>
        public HttpResponseMessage Upload(string url, string field, string fileName, string text, params string[] fields)
        {
            var content = new MultipartFormDataContent();
            foreach (var f in Pairs(fields)) content.Add(new StringContent(f.Value), f.Key);
            content.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(text)), field, fileName);
            return http.PostAsync(url, content).Result;
        }

        /// <summary>Posts the page back with what a browser sends of it, then the fields given (a null value removes one).</summary>
        public HttpResponseMessage PostBack(string url, string page, params string[] fields) =>
            http.PostAsync(url, new FormUrlEncodedContent(Fields(page, fields))).Result;

        /// <summary>Submits the last page shown (to its own address) with these controls (by ID) changed and this button pressed.</summary>
        public string Submit(string button, params (string id, string value)[] changes) =>
            Show(PostBack(Url, Last, changes.SelectMany(c => new[] { FullName(c.id), c.value }).Concat(new[] { FullName(button), "1" }).ToArray()));

        /// <summary>The same, as multipart/form-data with a file in the named file input.</summary>
        public string SubmitWithFile(string button, string fileInput, string fileName, byte[] data, params (string id, string value)[] changes)
        {
            var content = new MultipartFormDataContent();
            foreach (var f in Fields(Last, changes.SelectMany(c => new[] { FullName(c.id), c.value }).Concat(new[] { FullName(button), "1" }).ToArray()))
                content.Add(new StringContent(f.Value), f.Key);
            content.Add(new ByteArrayContent(data), FullName(fileInput), fileName);
            return Show(http.PostAsync(Url, content).Result);
        }

        /// <summary>Reads the code of the captcha image shown to this visitor, as a person does.</summary>
        public string Captcha()
        {
            using (var image = new Bitmap(new MemoryStream(GetBytes("CaptchaImage.ashx"))))
                return UsersTests.ReadCaptcha(image);
        }

        /// <summary>Files a ticket through the site's new-ticket form; returns its number.</summary>
        public int NewTicket(string subject, int categoryId, params string[] fields)
        {
            var response = Post("Tickets/New", new[] { "Subject", subject, "Body", "body of " + subject, "CategoryID", categoryId.ToString(), "PriorityID", "0" }.Concat(fields).ToArray());
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found), subject + ": " + Regex.Match(response.Content.ReadAsStringAsync().Result, "exceptionMessage\">([^<]*)").Groups[1].Value);
            return int.Parse(Regex.Match(response.Headers.Location.OriginalString, @"(\d+)$").Groups[1].Value);
        }

        // a control's posted name ends with "$" + its ID (the master page prefixes it); an image button posts name.x and name.y
        string FullName(string id)
        {
            string point = id.EndsWith(".x") || id.EndsWith(".y") ? id.Substring(id.Length - 2) : "";
            id = id.Substring(0, id.Length - point.Length);
            return (id.Contains("$") || id == "selCategory" ? id : Regex.Matches(Last, "name=\"([^\"]*\\$" + Regex.Escape(id) + ")\"").Cast<Match>().Select(m => m.Groups[1].Value).FirstOrDefault() ?? id) + point;
        }

        /// <summary>
        /// What a browser posts of the page: hidden, text and password inputs, checked boxes and radio buttons, selected
        /// options and text areas (disabled controls left out); then the fields given (a null value removes one).
        /// </summary>
        static List<KeyValuePair<string, string>> Fields(string page, string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            foreach (Match m in Regex.Matches(page, "<input\\s[^>]*>"))
            {
                string tag = m.Value, type = Attr(tag, "type") ?? "text", name = Attr(tag, "name");
                if (name == null || tag.Contains(" disabled=") || new[] { "submit", "button", "image", "file", "reset" }.Contains(type)) continue;
                if ((type == "checkbox" || type == "radio") && !tag.Contains(" checked=")) continue;
                form.Add(new KeyValuePair<string, string>(name, Attr(tag, "value") ?? (type == "checkbox" || type == "radio" ? "on" : "")));
            }
            foreach (Match m in Regex.Matches(page, "(<select\\s[^>]*>)(.*?)</select>", RegexOptions.Singleline))
            {
                var option = Regex.Match(m.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success && !m.Groups[1].Value.Contains(" multiple=")) option = Regex.Match(m.Groups[2].Value, "<option value=\"([^\"]*)\"");
                if (option.Success && !m.Groups[1].Value.Contains(" disabled="))
                    form.Add(new KeyValuePair<string, string>(Attr(m.Groups[1].Value, "name"), WebUtility.HtmlDecode(option.Groups[1].Value)));
            }
            foreach (Match m in Regex.Matches(page, "(<textarea\\s[^>]*>)(.*?)</textarea>", RegexOptions.Singleline))
                form.Add(new KeyValuePair<string, string>(Attr(m.Groups[1].Value, "name"), WebUtility.HtmlDecode(m.Groups[2].Value.TrimStart('\r', '\n'))));
            foreach (var field in Pairs(fields))
            {
                form.RemoveAll(f => f.Key == field.Key);
                if (field.Value != null) form.Add(field);
            }
            return form;
        }

        static string Attr(string tag, string name)
        {
            var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        static FormUrlEncodedContent Form(params string[] fields) => new FormUrlEncodedContent(Pairs(fields));

        static IEnumerable<KeyValuePair<string, string>> Pairs(string[] fields)
        {
            for (int i = 0; i < fields.Length; i += 2) yield return new KeyValuePair<string, string>(fields[i], fields[i + 1]);
        }
    }
}
