// Signing in and out, the sign-in gate of admin pages and the trial page, over HTTP against the copied site.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using NUnit.Framework;

namespace HelpDesk.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Redirects are not followed, so tests see the 302 and its Location; the cookie container
        /// carries the sign-in cookie to later requests on the same client.
        /// </summary>
        static HttpClient NewClient() =>
            new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            { BaseAddress = new Uri(TestEnvironment.BaseUrl) };

        /// <summary>
        /// Fields alternate name and value: ("Username","admin","Password","x") posts
        /// Username=admin&amp;Password=x. An odd count throws at fields[i + 1].
        /// </summary>
        static HttpResponseMessage Post(HttpClient client, string url, params string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2) form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return client.PostAsync(url, new FormUrlEncodedContent(form)).Result;
        }

        /// <summary>
        /// The default password "admin" is the seeded admin's.
        /// </summary>
        static HttpResponseMessage SignIn(HttpClient client, string password = "admin") =>
            Post(client, "User/Login", "Username", "admin", "Password", password, "RememberMe", "false");

        /// <summary>
        /// Only a 302 to the sign-in page counts; a 200 showing the login form does not.
        /// </summary>
        static bool AsksToSignIn(HttpResponseMessage response) =>
            response.StatusCode == HttpStatusCode.Found && response.Headers.Location.OriginalString.Contains("/User/Login");

        [Test]
        public void SeededAdminSignsInAndLandsOnTheTicketsList()
        {
            var client = NewClient();
            var response = SignIn(client);
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(response.Headers.Location.OriginalString, Is.EqualTo("/"), "the tickets list is the default route");
            // Admin is reachable without a redirect only because the cookie from the sign-in went
            // along.
            Assert.That(AsksToSignIn(client.GetAsync("Admin").Result), Is.False, "signed in as the admin");
        }

        [Test]
        public void SeededAdminSignsInThroughLoginAspx()
        {
            var client = NewClient();
            string page = client.GetStringAsync("Login.aspx").Result;
            var fields = new List<string>();
            // WebForms posts back only with the page's hidden fields, so they are copied; values
            // are HTML-decoded because FormUrlEncodedContent encodes them again. The pattern needs
            // the attributes in the order type, name, id, value.
            foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                fields.AddRange(new[] { m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value) });
            // Control names carry the master page's prefix, as WebForms renders them.
            fields.AddRange(new[] { "ctl00$ContentPlaceHolder1$tbUsername", "admin", "ctl00$ContentPlaceHolder1$tbPassword", "admin",
                "ctl00$ContentPlaceHolder1$btnLogin", "Sign In" });
            var response = Post(client, "Login.aspx", fields.ToArray());
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            // EndsWith accepts either an absolute or a relative Location.
            Assert.That(response.Headers.Location.OriginalString, Does.EndWith("/ActiveTickets.aspx"));
            Assert.That(AsksToSignIn(client.GetAsync("Admin").Result), Is.False, "signed in as the admin");
        }

        [Test]
        public void WrongPasswordIsRefusedWithTheMessage()
        {
            var client = NewClient();
            var response = SignIn(client, "not-the-password");
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.OK));
            // The message is matched HTML-encoded, as the page renders it.
            Assert.That(response.Content.ReadAsStringAsync().Result, Does.Contain(WebUtility.HtmlEncode(HelpDesk.Resources.LangStrings.LoginError)));
            Assert.That(AsksToSignIn(client.GetAsync("Admin").Result), Is.True, "not signed in");
            SignIn(NewClient()); // a good sign-in clears the address's count of failures again
        }

        [Test]
        public void RepeatedWrongPasswordsLockTheAddressOut()
        {
            // from an address of its own (the lock-out counts per client address), so the other tests can still sign in
            for (int i = 0; i < 5; i++)
                Assert.That(SignInFrom("127.0.0.5", "not-the-password"), Does.StartWith("HTTP/1.1 200").And.Contain("problem with your login"));
            // After five failures even the right password gets no redirect and no AUTH cookie.
            Assert.That(SignInFrom("127.0.0.5", "admin"), Does.Not.StartWith("HTTP/1.1 302").And.Not.Contain("AUTH="), "locked out");
            // A different loopback address still signs in, so the count of failures is kept per
            // address.
            Assert.That(SignInFrom("127.0.0.6", "admin"), Does.StartWith("HTTP/1.1 302").And.Contain("AUTH="), "another address is not");
        }

        // The admin's sign-in sent by hand over a connection from the given loopback address; returns the raw response.
        static string SignInFrom(string address, string password)
        {
            var url = new Uri(TestEnvironment.BaseUrl);
            string body = "Username=admin&Password=" + password + "&RememberMe=false";
            // Binding the local end to the given address, with port 0 for any port, sets the
            // client address the site sees.
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
            {
                client.Connect(IPAddress.Loopback, url.Port);
                var stream = client.GetStream();
                // Content-Length uses the character count, which equals the byte count for ASCII.
                // Connection: close makes ReadToEnd return once the server has answered.
                byte[] request = System.Text.Encoding.ASCII.GetBytes("POST /User/Login HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n" +
                    "Content-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                stream.Write(request, 0, request.Length);
                return new System.IO.StreamReader(stream).ReadToEnd();
            }
        }

        [Test]
        public void SignOutEndsTheSession()
        {
            var client = NewClient();
            SignIn(client);
            // The empty path is the site root, the tickets list.
            Assert.That(AsksToSignIn(client.GetAsync("").Result), Is.False);
            var response = client.GetAsync("User/Logout").Result;
            Assert.That(response.StatusCode, Is.EqualTo(HttpStatusCode.Found));
            Assert.That(AsksToSignIn(client.GetAsync("").Result), Is.True, "the tickets list asks to sign in");
        }

        [Test]
        public void AnonymousVisitToAnAdminPageIsSentToSignIn()
        {
            var response = NewClient().GetAsync("Admin").Result;
            Assert.That(AsksToSignIn(response), Is.True);
            // The encoded return path has a lowercase %2f.
            Assert.That(response.Headers.Location.OriginalString, Does.Contain("ReturnUrl=%2fAdmin"));
        }

        [Test]
        public void TrialDisabledActionLandsOnTheTrialPage()
        {
            var client = NewClient();
            SignIn(client);
            string script = client.GetStringAsync("Ticket/ChangePriority?ticketId=1&priorityId=1").Result;
            var target = Regex.Match(script, "window.location='([^']+)'");
            // On failure the message shows the whole response, for when it holds no
            // window.location.
            Assert.That(target.Success, script);
            Assert.That(target.Groups[1].Value, Is.EqualTo("/trial.aspx"));
            // Dropping the leading slash resolves the path against BaseAddress.
            Assert.That(client.GetStringAsync(target.Groups[1].Value.Substring(1)).Result, Does.Contain("not available in the trial version"));
        }
    }
}
