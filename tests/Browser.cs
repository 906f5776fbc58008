/*
 * Gives the tests a browser for the site's pages: each Browser keeps its own cookies and hands
 * back redirects unfollowed, so tests can assert on the Location header. The static constructor
 * waits for the site to answer before any instance is used. Post fetches a page, copies its hidden
 * inputs, adds the pressed button and the given fields, posts them back and keeps the response in
 * Last. Register, Login and NewUser are built on Post, and NewUser fails at once if login does not
 * lead to the shout page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The hub keeps its users and shouts in static lists: the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A browser on the site: keeps its cookies, and shows redirects rather than following them
    public sealed class Browser
    {
        public const string Site = "http://127.0.0.1:8080";
        /// <summary>
        /// A CookieContainer per instance keeps each browser's session apart; with
        /// AllowAutoRedirect off, a 302 comes back as the response itself.
        /// </summary>
        private readonly HttpClient Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Site) };

        /// <summary>
        /// Runs once, before the first Browser is made, and blocks while it polls.
        /// </summary>
        static Browser()
        {
            // Pages are compiled at their first request
            var client = new HttpClient { BaseAddress = new Uri(Site) };
            // At most 90 tries with 2000 ms between them, about 180 seconds; if the site never
            // answers, the loop just ends and later requests fail instead.
            for (int tries = 0; tries < 90; tries++)
            {
                try
                {
                    // Result is used because a static constructor cannot await; refused
                    // connections land in the empty catch and count as a failed try.
                    if (client.GetAsync("/Default.aspx").Result.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(2000);
            }
        }

        public static string NewName(string prefix)
        {
            // The upper bound of Next is exclusive, so every suffix has seven digits, as in
            // "joiner4821937"; the name stays letters and digits, which registration requires.
            return prefix + Random.Shared.Next(1000000, 9999999);
        }

        public Task<HttpResponseMessage> Get(string path)
        {
            return Client.GetAsync(path);
        }

        // Posts the page's form as its button would, with the page's hidden fields
        public async Task<string> Post(string path, string button, params (string Name, string Value)[] fields)
        {
            // The GET comes first so the posted hidden fields are the page's current ones, sent
            // under the same cookies.
            string page = await Client.GetStringAsync(path);
            // The pattern needs the attributes in exactly the order type, name, id, value, and
            // other hidden inputs are skipped; values are HTML-decoded because
            // FormUrlEncodedContent encodes them again, and a repeated name makes ToDictionary
            // throw.
            Dictionary<string, string> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            // Sending the button's name tells the page which button posted the form.
            form[button] = button;
            foreach (var field in fields)
            {
                form[field.Name] = field.Value;
            }
            // Kept so callers of Register or Login can read the status and Location after the
            // body.
            Last = await Client.PostAsync(path, new FormUrlEncodedContent(form));
            return await Last.Content.ReadAsStringAsync();
        }

        public HttpResponseMessage Last { get; private set; }

        public Task<string> Register(string name, string password)
        {
            return Post("/Register.aspx", "RegisterButton", ("registerusername", name), ("registeremail", name + "@example.com"),
                ("registerpassword", password), ("registerpasswordverify", password));
        }

        public Task<string> Login(string name, string password)
        {
            return Post("/Default.aspx", "loginbutton", ("loginusername", name), ("loginpassword", password));
        }

        // A new account, registered and logged in through the pages
        public static async Task<Browser> NewUser(string prefix)
        {
            var browser = new Browser();
            string name = NewName(prefix);
            await browser.Register(name, "secret");
            await browser.Login(name, "secret");
            // A successful login is a redirect to /Shout.aspx; any other answer means registration
            // or login failed.
            Assert.Equal("/Shout.aspx", browser.Last.Headers.Location?.OriginalString);
            return browser;
        }
    }
}
