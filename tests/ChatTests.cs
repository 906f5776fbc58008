/*
 * Tests the hub through ChatClient connections and the pages through Browser. Each test makes
 * fresh users with random names, because hub state is shared across tests. Checks that something
 * did not happen work by shouting a later marker and asserting, with ReceivedUntil, that the
 * unwanted call is not among those before it.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class ChatTests
    {
        /// <summary>
        /// A plain account, logged in and joined, with no rank given.
        /// </summary>
        private static async Task<ChatClient> NewUser(string prefix)
        {
            return await ChatClient.Join(await Browser.NewUser(prefix));
        }

        /// <summary>
        /// Returns the text as the server sent it back, so it can serve as a marker for
        /// ReceivedUntil and WaitForShout.
        /// </summary>
        private static async Task<string> Shout(ChatClient client, string message)
        {
            await client.Shout(message);
            return (string)client.WaitForShout(message)[3];
        }

        [Fact]
        public async Task ShoutPageSendsAwayVisitorsWithoutASessionAndBannedUsers()
        {
            // A fresh browser has no session, so it is sent to the login page.
            Assert.Equal("/Default.aspx", (await new Browser().Get("/Shout.aspx")).Headers.Location?.OriginalString);

            using ChatClient moderator = await ChatClient.Ranked("Moderator");
            Browser browser = await Browser.NewUser("banned");
            using ChatClient banned = await ChatClient.Join(browser);
            await moderator.Shout("/ban " + banned.UserName);
            // The banned user's live connection is sent away first; a later page request then goes
            // to logout.
            banned.WaitFor("redirectClient");
            Assert.Equal("/Logout.aspx", (await browser.Get("/Shout.aspx")).Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task JoiningShowsUsersAndShoutsAndLeavingTellsTheOthers()
        {
            using ChatClient moderator = await ChatClient.Ranked("Moderator");
            await Shout(moderator, "before you came");
            Browser browser = await Browser.NewUser("joiner");
            using ChatClient joiner = await ChatClient.Join(browser);

            // Returns the onConnected that Join already waited for: 0 is the connection id, 2 the
            // user list and 3 the earlier shouts.
            var connected = joiner.WaitFor("onConnected");
            // The expected colors are the ones the server gives each rank, moderator and plain
            // user.
            Assert.Contains(connected[2], u => (string)u["UserName"] == moderator.UserName && (string)u["UserColor"] == "#68C5E7");
            Assert.Contains(connected[2], u => (string)u["UserName"] == joiner.UserName && (string)u["UserColor"] == "#A3A3A3");
            Assert.Contains(connected[3], m => (string)m["Message"] == "before you came" && (string)m["UserName"] == moderator.UserName);
            var told = moderator.WaitFor("onNewUserConnected", a => (string)a[1] == joiner.UserName);
            // After the name, the new user's color and its rank "User".
            Assert.Equal(new[] { "#A3A3A3", "User" }, told.Skip(2).Select(a => (string)a));

            // the same name joining again sends the older page away
            ChatClient again = await ChatClient.Join(browser);
            // A hub redirect carries "Logout.aspx" without the leading slash that page redirects
            // have.
            Assert.Equal("Logout.aspx", (string)joiner.WaitFor("redirectClient")[0]);
            string againId = (string)again.WaitFor("onConnected")[0];
            again.Dispose();
            // Arguments are the connection id that left and the user list that remains.
            var left = moderator.WaitFor("onUserDisconnected", a => (string)a[0] == againId);
            Assert.DoesNotContain(left[1], u => (string)u["ConnectionID"] == againId);
        }

        [Fact]
        public async Task ShoutsAreEncodedCutAndGetLinksAndSmilies()
        {
            using ChatClient user = await NewUser("shouter");
            using ChatClient other = await NewUser("listener");

            // A blank shout; the last check shows that no empty message was sent out for it.
            await user.Shout("   ");
            // The run of 200 characters puts "CUT" past the point where the server cuts a long
            // shout.
            await user.Shout("<b>hi</b> :smile: http://example.com/page " + new string('x', 200) + "CUT");
            string shout = (string)user.WaitForShout("&lt;b&gt;hi")[3];
            // Markup is encoded, the smiley code becomes an image and the address becomes a link.
            Assert.StartsWith("&lt;b&gt;hi&lt;/b&gt; <img src='/Smilies/smile.png'></img> <a href='http://example.com/page' target='_blank'>http://example.com/page</a>", shout);
            Assert.DoesNotContain("CUT", shout);
            Assert.Equal(user.UserName, (string)other.WaitForShout("&lt;b&gt;hi")[0]);
            Assert.DoesNotContain(user.ReceivedUntil("&lt;b&gt;hi"), r => r.Method == "messageReceived" && (string)r.Args[3] == "");
        }

        [Fact]
        public async Task CommandsAreListedAndLogoutLeaves()
        {
            using ChatClient user = await NewUser("asker");

            await user.Shout("/commands");
            // The server answers with shouts whose argument 0 is a heading and argument 3 the
            // list; the list for administrators is sent to a plain user too, though its text is
            // not checked.
            Assert.Equal("/logout, /commands", (string)user.WaitFor("messageReceived", a => (string)a[0] == "User Commands")[3]);
            user.WaitFor("messageReceived", a => (string)a[0] == "Administrator Commands");
            await user.Shout("/logout");
            Assert.Equal("Logout.aspx", (string)user.WaitFor("redirectClient")[0]);
        }

        [Fact]
        public async Task ModeratorsPruneSilenceAndBanAndPlainUsersCannot()
        {
            using ChatClient moderator = await ChatClient.Ranked("Moderator");
            Browser browser = await Browser.NewUser("victim");
            using ChatClient victim = await ChatClient.Join(browser);
            using ChatClient plain = await NewUser("plain");

            await plain.Shout("/silence " + victim.UserName);
            await plain.Shout("/ban " + victim.UserName);
            // A plain user's /silence and /ban bring no SERVER shout to the moderator before the
            // marker.
            Assert.DoesNotContain(moderator.ReceivedUntil(await Shout(plain, "tried")), r => r.Method == "messageReceived" && (string)r.Args[0] == "SERVER");

            // Argument 1 of a shout is its id, which pruneShouts sends back.
            string shoutId = (string)moderator.WaitForShout(await Shout(victim, "prune me"))[1];
            await moderator.Shout("/prune " + victim.UserName);
            Assert.Equal(shoutId, (string)plain.WaitFor("pruneShouts")[0]);
            plain.WaitForShout("has cleared all of " + victim.UserName + "'s shouts");
            await moderator.Shout("/prune nobody");
            moderator.WaitForShout("User nobody has no shouts or does not exist");

            await moderator.Shout("/silence " + victim.UserName);
            plain.WaitForShout(moderator.UserName + " has silenced the user " + victim.UserName);
            await victim.Shout("silenced shout");
            await moderator.Shout("/silence " + victim.UserName);
            moderator.WaitForShout(victim.UserName + " is already silenced");
            Assert.DoesNotContain(plain.ReceivedUntil(await Shout(moderator, "after silence")), r => r.Method == "messageReceived" && (string)r.Args[3] == "silenced shout");
            await moderator.Shout("/unsilence " + victim.UserName);
            plain.WaitForShout("has unsilenced the user " + victim.UserName);
            await moderator.Shout("/unsilence " + victim.UserName);
            moderator.WaitForShout(victim.UserName + " is not silenced");
            // Adding "nobody" to a real name gives one that does not exist.
            await moderator.Shout("/silence nobody" + victim.UserName);
            moderator.WaitForShout("nobody" + victim.UserName + " does not exist");
            await Shout(victim, "heard again");

            await moderator.Shout("/ban " + victim.UserName);
            plain.WaitForShout("has banned the user " + victim.UserName);
            Assert.Equal("/Logout.aspx", (string)victim.WaitFor("redirectClient")[0]);
            var login = new Browser();
            // Login for a banned account shows the ban notice and does not redirect.
            Assert.Contains("Your account has been banned", await login.Login(victim.UserName, "secret"));
            await moderator.Shout("/ban " + victim.UserName);
            moderator.WaitForShout(victim.UserName + " is already banned");
            await moderator.Shout("/unban " + victim.UserName);
            plain.WaitForShout("has unbanned the user " + victim.UserName);
            await moderator.Shout("/unban " + victim.UserName);
            moderator.WaitForShout(victim.UserName + " is not banned");
            await login.Login(victim.UserName, "secret");
            Assert.Equal("/Shout.aspx", login.Last.Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task AdministratorsSetRanksClearSayAndAnne()
        {
            using ChatClient administrator = await ChatClient.Ranked("Administrator");
            Browser browser = await Browser.NewUser("ranked");
            using ChatClient user = await ChatClient.Join(browser);

            // Giving a rank makes the target's page refresh.
            await administrator.Shout("/membership " + user.UserName + ";Premium");
            user.WaitFor("refreshClient");
            // an Administrator makes no Owner
            await administrator.Shout("/membership " + user.UserName + ";Owner");
            // Joining again with the same name also sends `user` a redirect to Logout.aspx, so a
            // later wait for redirectClient needs a filter.
            using (ChatClient refreshed = await ChatClient.Join(browser))
            {
                // The color is unchanged by the Owner attempt and is the one the /say shout below
                // carries too.
                Assert.Contains(refreshed.WaitFor("onConnected")[2], u => (string)u["UserName"] == user.UserName && (string)u["UserColor"] == "#FF8040");
            }

            // "/say name;text" puts a shout out under the named user, with that user's name and
            // color in arguments 0 and 2.
            await administrator.Shout("/say " + user.UserName + ";said for you");
            var said = user.WaitForShout("said for you");
            Assert.Equal(new[] { user.UserName, "#FF8040" }, new[] { (string)said[0], (string)said[2] });

            await administrator.Shout("/clear");
            user.WaitFor("clearShoutBox");
            user.WaitForShout("The Shout Box Has Been Cleared");

            await administrator.Shout("/anne");
            // The filter skips the Logout.aspx redirect left in the list from the rejoin.
            Assert.Equal("https://pics.example/image.jpg", (string)user.WaitFor("redirectClient", a => ((string)a[0]).StartsWith("https"))[0]);
            // The administrator who sent /anne gets no redirect of its own.
            Assert.DoesNotContain(administrator.ReceivedUntil(await Shout(administrator, "after anne")), r => r.Method == "redirectClient");
        }

        [Fact]
        public async Task Owner1ChangesNamesThatAreFree()
        {
            using ChatClient owner = await ChatClient.Ranked("Owner1");
            var browser = new Browser();
            string name = Browser.NewName("renamed");
            await browser.Register(name, "secret");

            // "/changename old;new" renames the account; the marker shout below lets the rename
            // finish before the login.
            await owner.Shout("/changename " + name + ";" + name + "x");
            await Shout(owner, "renamed done");
            await browser.Login(name + "x", "secret");
            Assert.Equal("/Shout.aspx", browser.Last.Headers.Location?.OriginalString);

            // The site owner's name is always registered, so taking it is refused.
            await owner.Shout("/changename " + name + "x;siteowner");
            owner.WaitForShout("The username siteowner is already in use");
        }

        [Fact]
        public async Task ShoutsAreEditedByTheirAuthorAndOwnersOnly()
        {
            using ChatClient author = await NewUser("author");
            using ChatClient other = await NewUser("other");
            using ChatClient owner = await ChatClient.Ranked("Owner");
            string shoutId = (string)author.WaitForShout(await Shout(author, "first words"))[1];

            // CheckShoutEdit takes the shout id, user id, name and text; startEdit returns the
            // text in argument 1.
            await author.Invoke("CheckShoutEdit", shoutId, author.UserId, author.UserName, "first words");
            Assert.Equal("first words", (string)author.WaitFor("startEdit")[1]);
            await author.Invoke("ShoutEdit", "<i>better</i> words", shoutId, author.UserName);
            // allClientsEditShout carries the new, encoded text in argument 0 and the shout id in
            // argument 1.
            Assert.Equal(shoutId, (string)other.WaitFor("allClientsEditShout", a => (string)a[0] == "&lt;i&gt;better&lt;/i&gt; words")[1]);

            await other.Invoke("CheckShoutEdit", shoutId, other.UserId, other.UserName, "first words");
            await other.Invoke("ShoutEdit", "not mine", shoutId, other.UserName);
            // Another user's CheckShoutEdit gets no startEdit reply.
            Assert.DoesNotContain(other.ReceivedUntil(await Shout(other, "tried to edit")), r => r.Method == "startEdit");

            await owner.Invoke("CheckShoutEdit", shoutId, owner.UserId, owner.UserName, "better words");
            owner.WaitFor("startEdit");
            await owner.Invoke("ShoutEdit", "owned words", shoutId, owner.UserName);
            // An owner may edit someone else's shout; the text has no markup, so it is sent back
            // unchanged.
            author.WaitFor("allClientsEditShout", a => (string)a[0] == "owned words");
            // The author already has the "tried to edit" shout, so the rejected "not mine" edit
            // never reached anyone before it.
            Assert.DoesNotContain(author.ReceivedUntil("tried to edit"), r => r.Method == "allClientsEditShout" && (string)r.Args[0] == "not mine");
        }
    }
}
