/*
 * Joins the SignalR hub "chatEngine" the way the shout page does and records every listed client
 * call the hub makes. Join reads the user name and id out of the page's script, starts a
 * long-polling connection, invokes Connect and blocks until onConnected arrives. The hub's
 * callbacks append to Received under its lock and pulse it; WaitFor and ReceivedUntil read that
 * same list under the lock, so nothing is lost between a call and its wait. Ranked has a shared
 * site owner connection, created once through a Lazy, grant a rank and then joins again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // Shout.aspx as its script joins the hub: the name and id that the page gives, and every client method the hub calls
    public sealed class ChatClient : IDisposable
    {
        /// <summary>
        /// Only calls to these names are recorded; a call to any other name is never seen, and
        /// WaitFor on it times out.
        /// </summary>
        private static readonly string[] ClientMethods = { "onConnected", "onNewUserConnected", "onUserDisconnected", "messageReceived",
            "pruneShouts", "clearShoutBox", "redirectClient", "refreshClient", "startEdit", "allClientsEditShout" };

        /// <summary>
        /// With useDefaultUrl false the "/signalr" path is used as given.
        /// </summary>
        private readonly HubConnection Connection = new HubConnection(Browser.Site + "/signalr", false);
        private readonly IHubProxy Hub;
        /// <summary>
        /// Holds every recorded call in arrival order and is never cleared, so WaitFor can match a
        /// call that came before it was asked for, and asking twice returns the same first match.
        /// </summary>
        private readonly List<(string Method, JToken[] Args)> Received = new List<(string, JToken[])>();

        public string UserName { get; private set; }
        public string UserId { get; private set; }

        private ChatClient()
        {
            Hub = Connection.CreateHubProxy("chatEngine");
            foreach (string method in ClientMethods)
            {
                // Handlers run on the connection's threads; PulseAll wakes any WaitFor blocked on
                // the list.
                Hub.Subscribe(method).Received += args =>
                {
                    lock (Received)
                    {
                        Received.Add((method, args.ToArray()));
                        Monitor.PulseAll(Received);
                    }
                };
            }
        }

        /// <summary>
        /// If the request was redirected, the page has no script variables, the regex groups are
        /// empty, and the NotEqual check below fails.
        /// </summary>
        public static async Task<ChatClient> Join(Browser browser)
        {
            string page = await (await browser.Get("/Shout.aspx")).Content.ReadAsStringAsync();
            var client = new ChatClient
            {
                UserName = Regex.Match(page, "var username = '(.*?)';").Groups[1].Value,
                UserId = Regex.Match(page, "var userid = '(.*?)';").Groups[1].Value
            };
            Assert.NotEqual("", client.UserId);
            await client.Connection.Start(new LongPollingTransport());
            await client.Invoke("Connect", client.UserName, client.UserId);
            // The wait is synchronous and blocks the calling thread for up to 15 seconds.
            client.WaitFor("onConnected");
            return client;
        }

        // A new account, logged in and joined, that the site owner has given the rank
        public static async Task<ChatClient> Ranked(string rank)
        {
            // The prefix is the rank in lower case, so "Moderator" gives a name like
            // "moderator1234567".
            Browser browser = await Browser.NewUser(rank.ToLowerInvariant());
            using (ChatClient client = await Join(browser))
            {
                // The site owner shouts "/membership name;rank"; the old connection is closed
                // after refreshClient arrives.
                await (await SiteOwner.Value).Shout("/membership " + client.UserName + ";" + rank);
                client.WaitFor("refreshClient");
            }
            // as the page does when it is told to refresh
            return await Join(browser);
        }

        /// <summary>
        /// Every test shares one owner connection, made on first use; Register's result is not
        /// checked, so when the account already exists, the login with the same password is what
        /// counts.
        /// </summary>
        private static readonly Lazy<Task<ChatClient>> SiteOwner = new Lazy<Task<ChatClient>>(async () =>
        {
            var browser = new Browser();
            await browser.Register("siteowner", "siteowner-secret");
            await browser.Login("siteowner", "siteowner-secret");
            return await Join(browser);
        });

        public Task Invoke(string method, params object[] args)
        {
            return Hub.Invoke(method, args);
        }

        public Task Shout(string message)
        {
            return Invoke("SendMessageToAll", UserName, UserId, message);
        }

        /// <summary>
        /// The deadline is checked before each wait, so a timeout fails with the user name; Wait
        /// releases the lock and wakes every 500 ms even without a pulse.
        /// </summary>
        public JToken[] WaitFor(string method, Func<JToken[], bool> match = null)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            lock (Received)
            {
                while (true)
                {
                    var found = Received.FirstOrDefault(r => r.Method == method && (match == null || match(r.Args)));
                    // With no match, FirstOrDefault gives the default tuple, whose Args is null.
                    if (found.Args != null)
                    {
                        return found.Args;
                    }
                    Assert.True(DateTime.UtcNow < until, UserName + " got no " + method);
                    Monitor.Wait(Received, 500);
                }
            }
        }

        // The shout whose message holds the text
        public JToken[] WaitForShout(string text)
        {
            // Argument 3 is the message as the server sends it, already HTML-encoded.
            return WaitFor("messageReceived", a => ((string)a[3]).Contains(text));
        }

        // What came before the shout that holds the marker
        public List<(string Method, JToken[] Args)> ReceivedUntil(string marker)
        {
            // Waiting for the marker first makes sure the list reaches at least that far before it
            // is cut.
            WaitForShout(marker);
            lock (Received)
            {
                // TakeWhile stops at the first shout holding the marker and drops that shout and
                // everything after it.
                return Received.TakeWhile(r => !(r.Method == "messageReceived" && ((string)r.Args[3]).Contains(marker))).ToList();
            }
        }

        public void Dispose()
        {
            // Stopping the connection is what the hub sees as this user leaving.
            Connection.Stop();
        }
    }
}
