/*
 * Runs a SignalR chat hub ("shout box") that admits users whose client-supplied ID matches a
 * salted hash of their database ID and name, tracks live connections, and relays chat messages to
 * every client. Messages pass through SendMessageToAll, which first checks for slash commands that
 * rank-gated moderators and administrators use to prune, silence, ban, re-rank, clear or
 * impersonate. Anything that is not a command is trimmed, HTML-encoded, linkified and given
 * smilies before being cached and broadcast. Two static lists are shared by every hub instance:
 * connected users and the last 20 messages, which new joiners receive. Shout IDs embed the
 * author's hashed ID, and CheckShoutEdit and ShoutEdit use this to restrict edits to the author or
 * an Owner.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace BelmeRel
{
    /// <summary>
    /// Clients reach this hub under the name "chatEngine", not the class name.
    /// </summary>
    [HubName("chatEngine")]
    public class ChatEngine : Hub
    {
        /// <summary>
        /// Static because SignalR builds a new hub object for each call, so per-instance fields
        /// would not persist; the shown code reads and changes it inside lock(ConnectedUsers).
        /// </summary>
        private static List<UserDetail> ConnectedUsers = new List<UserDetail>();
        /// <summary>
        /// Rolling history of at most 20 messages (see AddMessageinCache), sent whole to each user
        /// on connect; the shown code changes it only while holding the ConnectedUsers lock.
        /// </summary>
        private static List<MessageDetail> CurrentMessage = new List<MessageDetail>();

        /// <summary>
        /// Name colours per rank, sent to clients with each user and message; the colour string
        /// stands in for the rank on the client side.
        /// </summary>
        private const string OwnerColor = "#8A2BE2";
        private const string AdminColor = "#FF4136";
        private const string ModColor = "#68C5E7";
        private const string PremColor = "#FF8040";
        private const string NonColor = "#A3A3A3";

        /// <summary>
        /// Registers the caller's connection once the userID token checks out, then sends the
        /// caller the full user list and message history and announces the new user to everyone
        /// else.
        /// </summary>
        public void Connect(string userName, string userID)
        {
            // The token must equal the salted hash of the database user ID concatenated with the
            // name, with special characters removed, so a client cannot join under another name
            // without that user's token; a mismatch is dropped silently.
            if (userID != Default.RemoveSpecialCharacters(Security.CreateSHAHash(Database.GetUserID(userName) + userName, "<cookie-id-salt>")))
            {
                return;
            }
            var id = Context.ConnectionId;
            string userRank;
            // Maps the membership string to a name colour; unknown ranks and "User" both get the
            // grey NonColor.
            switch (Database.GetUserMembership(userName))
            {
                default:
                    userRank = NonColor;
                    break;
                case "Owner":
                    userRank = OwnerColor;
                    break;
                case "Administrator":
                    userRank = AdminColor;
                    break;
                case "Moderator":
                    userRank = ModColor;
                    break;
                case "Premium":
                    userRank = PremColor;
                    break;
                case "User":
                    userRank = NonColor;
                    break;
            }

            lock (ConnectedUsers)
            {
                // A connection already registered is ignored, so a repeated Connect from the same
                // connection adds no duplicate.
                if (ConnectedUsers.Count(x => x.ConnectionID == id) == 0)
                {
                    // The name comparison ignores case, so "Bob" and "bob" count as the same
                    // logged-in user.
                    if (ConnectedUsers.Count(x => x.UserName.ToLower() == userName.ToLower()) == 0)
                    {
                    
                        ConnectedUsers.Add(new UserDetail { ConnectionID = id, UserName = userName, UserColor = userRank, Membership= Database.GetUserMembership(userName)});
                        // send to caller
                        Clients.Caller.onConnected(id, userName, ConnectedUsers, CurrentMessage);

                        // send to all except caller client
                        Clients.AllExcept(id).onNewUserConnected(id, userName, userRank, Database.GetUserMembership(userName));
                    }
                    else
                    {
                        // The same name is already connected elsewhere: that older connection is
                        // told to go to the logout page, and the new one is added alongside it;
                        // the old entry stays in the list until its own disconnect removes it by
                        // connection ID. Unlike the first branch, Membership is not set on this
                        // entry.
                        var conID = ConnectedUsers.FirstOrDefault(x => x.UserName.ToLower() == userName.ToLower()).ConnectionID;
                        Clients.Client(conID).redirectClient("Logout.aspx");

                        ConnectedUsers.Add(new UserDetail { ConnectionID = id, UserName = userName, UserColor = userRank });
                        // send to caller
                        Clients.Caller.onConnected(id, userName, ConnectedUsers, CurrentMessage);

                        // send to all except caller client
                        Clients.AllExcept(id).onNewUserConnected(id, userName, userRank, Database.GetUserMembership(userName));
                    }
                }
            }
        }

        /// <summary>
        /// Removes the leaving connection and sends everyone the updated user list; connections
        /// that never passed Connect are not in the list, so nothing is broadcast for them.
        /// </summary>
        public override System.Threading.Tasks.Task OnDisconnected(bool UserDisconnected)
        {
            lock (ConnectedUsers)
            {
                var item = ConnectedUsers.FirstOrDefault(x => x.ConnectionID == Context.ConnectionId);

                if (item != null)
                {
                    ConnectedUsers.Remove(item);

                    var id = Context.ConnectionId;
                    Clients.All.onUserDisconnected(id, ConnectedUsers);
                }
            }

            return base.OnDisconnected(UserDisconnected);
        }

        /// <summary>
        /// Handles every message from a client: commands are checked first, then ordinary text is
        /// cleaned, cached and broadcast under a shout ID that ties it to the sender.
        /// </summary>
        public void SendMessageToAll(string userName, string userID, string message)
        {
            //Shout ID
            System.Random rnd = new System.Random();
            // The shout ID is the client's userID token followed by a random number from 0 to
            // 9998, e.g. token "abc" and roll 42 give "abc42"; CheckShoutEdit and ShoutEdit later
            // look for the token inside this ID to confirm authorship.
            var ShoutID = userID + rnd.Next(0, 9999);

            lock (ConnectedUsers)
            {
                //User Color
                var caller = ConnectedUsers.FirstOrDefault(x => x.ConnectionID == Context.ConnectionId);
                string UserColor = caller.UserColor;
                // The name sent by the client is replaced with the one stored for this connection,
                // so a client cannot post under someone else's name by changing the argument.
                userName = caller.UserName;

                //stamp for time
                var TimeStamp = DateTime.Now.ToString("HH:mm");
                #region commands

                //Powerus commands
                if (message.ToLower() == "/logout")
                {
                    // "/logout" is compared after lower-casing, so any capitalisation works; the
                    // other commands are case-sensitive.
                    Clients.Caller.redirectClient("Logout.aspx");
                }
                else if (message == "/commands")
                {
                    // Sends the command list only to the caller, one line per rank, coloured with
                    // that rank's colour.
                    Clients.Client(Context.ConnectionId).messageReceived("User Commands", "ServerMessage", NonColor, "/logout, /commands", TimeStamp);
                    Clients.Client(Context.ConnectionId).messageReceived("Premium Commands", "ServerMessage", PremColor, "None", TimeStamp);
                    Clients.Client(Context.ConnectionId).messageReceived("Moderator Commands", "ServerMessage", ModColor, "/prune User, /silencer User, /unsilence User, /ban User, /unban User", TimeStamp);
                    Clients.Client(Context.ConnectionId).messageReceived("Administrator Commands", "ServerMessage", AdminColor, "/membership User;Rank, /clear, /say User;Message, /anne", TimeStamp);
                    Clients.Client(Context.ConnectionId).messageReceived("Owner Commands", "ServerMessage", OwnerColor, "None", TimeStamp);
                    Clients.Client(Context.ConnectionId).messageReceived("SIRIUS", "ServerMessage", "red", "<h1 style='text-align: center;color: red;'><img src='http://i.imgur.com/VVnHBvm.png'></img>SIRIUS COMMANDS<img src='http://i.imgur.com/VVnHBvm.png'></img></h1>", "");

                }
                else
                {
                    // /prune <User>
                    //Pruning a user deletes ALL of their shouts
                    if (message.StartsWith("/prune "))
                    {
                        // A caller below Moderator rank skips this block; the message then reaches
                        // the final else branch and is posted as an ordinary shout. The same holds
                        // for /clear, /say and /anne.
                        if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator" || Database.GetUserMembership(userName) == "Moderator")
                        {
                            // Strips the seven-character "/prune " prefix, e.g. "/prune Bob"
                            // leaves "Bob".
                            string victim = message.Remove(0, 7);

                             //check if the user exist
                            try
                            {
                                // When the victim has no cached shouts, FirstOrDefault yields null
                                // and reading UserName throws; the catch turns that into the "no
                                // shouts or does not exist" error. Any shout found already matches
                                // by name, so in practice the exception is what decides.
                                if (CurrentMessage.FirstOrDefault(x => x.UserName.ToLower() == victim.ToLower()).UserName.ToLower() != victim.ToLower())
                                {
                                    return;
                                }
                            }
                            catch (Exception)
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", "User "+victim+" has no shouts or does not exist", TimeStamp);
                                return;
                            }
                            // The Where query is lazy, so it has to be enumerated here, before the
                            // RemoveAll below; otherwise it would find nothing left to send to
                            // clients.
                            var broadcastList = CurrentMessage.Where(x => x.UserName.ToLower() == victim.ToLower());
                            foreach (MessageDetail messageToPrune in broadcastList)
                            {
                                Clients.All.pruneShouts(messageToPrune.ShoutID);
                            }
                            // Only the server cache is pruned; clients drop the shouts through the
                            // pruneShouts calls above. The notice is cached after the removal, so
                            // it stays.
                            CurrentMessage.RemoveAll(x => x.UserName.ToLower() == victim.ToLower());
                            AddMessageinCache("SERVER", "ServerMessage", "red", userName + " has cleared all of " + victim + "'s shouts", TimeStamp);
                            Clients.All.messageReceived("SERVER", "ServerMessage", "red", userName + " has cleared all of " + victim + "'s shouts", TimeStamp);
                            return;
                        }
                    }

                    // /silence <User>
                    if (message.StartsWith("/silence "))
                    {
                        // Unlike the /prune check, an unauthorised /silence ends here without
                        // posting anything, because the rest of the chain is its else branch.
                        if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator" || Database.GetUserMembership(userName) == "Moderator")
                        {
                            string victim = message.Remove(0, 9);


                            // The account named "siteowner", and any Owner or Administrator,
                            // cannot be silenced; such attempts return without telling the caller.
                            if (victim.ToLower() == "siteowner")
                            {
                                return;
                            }
                            if (Database.GetUserMembership(victim) == "Owner" || Database.GetUserMembership(victim) == "Administrator")
                            {
                                return;
                            }
                            // CheckSilence returns "1" for an already silenced user. Otherwise
                            // SilenceUser(victim, 1) both applies the silence and signals a
                            // missing user by returning "1".
                            if (Database.CheckSilence(victim) == "1")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " is already silenced", TimeStamp);
                            }
                            else if (Database.SilenceUser(victim, 1) == "1")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " does not exist", TimeStamp);
                            }
                            else
                            {
                                AddMessageinCache("SERVER", "ServerMessage", "red", userName + " has silenced the user " + victim, TimeStamp);
                                Clients.All.messageReceived("SERVER", "ServerMessage", "red", userName + " has silenced the user " + victim, TimeStamp);
                            }
                        }
                    }

                    else if (message.StartsWith("/unsilence "))
                    {
                        if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator" || Database.GetUserMembership(userName) == "Moderator")
                        {
                            // "/unsilence " is eleven characters, so the name starts at index 11.
                            string victim = message.Remove(0, 11);
                            if (Database.GetUserMembership(victim) == "Owner" || Database.GetUserMembership(victim) == "Administrator")
                            {
                                return;
                            }
                            if (Database.CheckSilence(victim) == "0")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " is not silenced", TimeStamp);
                            }
                            else if (Database.SilenceUser(victim, 1) == "1")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " does not exist", TimeStamp);
                            }
                            else
                            {
                                Database.SilenceUser(victim, 0);
                                AddMessageinCache("SERVER", "ServerMessage", "red", userName + " has unsilenced the user " + victim, TimeStamp);
                                Clients.All.messageReceived("SERVER", "ServerMessage", "red", userName + " has unsilenced the user " + victim, TimeStamp);
                            }
                        }
                    }

                    // /ban <User>
                    else if (message.StartsWith("/ban "))
                    {
                        if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator" || Database.GetUserMembership(userName) == "Moderator")
                        {
                            // Strips "/ban " (five characters); the same protections as /silence
                            // apply to siteowner, Owners and Administrators.
                            string victim = message.Remove(0, 5);

                            if (victim.ToLower() == "siteowner")
                            {
                                return;
                            }
                            if (Database.GetUserMembership(victim) == "Owner" || Database.GetUserMembership(victim) == "Administrator")
                            {
                                return;
                            }


                            if (Database.CheckBan(victim) == "1")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " is already banned", TimeStamp);
                            }
                            else if (Database.BanUser(victim, 1) == "1")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " does not exist", TimeStamp);
                            }
                            else
                            {
                                Database.BanUser(victim, 1);
                                AddMessageinCache("SERVER", "ServerMessage", "red", userName + " has banned the user " + victim, TimeStamp);
                                Clients.All.messageReceived("SERVER", "ServerMessage", "red", userName + " has banned the user " + victim, TimeStamp);
                                // After the ban is announced, the victim's live connection is
                                // found by name and redirected to the logout page.
                                Clients.Client(ConnectedUsers.FirstOrDefault(x => x.UserName.ToLower() == victim.ToLower()).ConnectionID).redirectClient("/Logout.aspx");
                            }
                        }
                    }

                    // /unban <User>
                    else if (message.StartsWith("/unban "))
                    {
                        if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator" || Database.GetUserMembership(userName) == "Moderator")
                        {
                            // "/unban " is seven characters long; Owners and Administrators are
                            // left alone here too.
                            string victim = message.Remove(0, 7);
                            if (Database.GetUserMembership(victim) == "Owner" || Database.GetUserMembership(victim) == "Administrator")
                            {
                                return;
                            }
                            if (Database.CheckBan(victim) == "0")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " is not banned", TimeStamp);
                            }
                            else if (Database.BanUser(victim, 1) == "1")
                            {
                                Clients.Caller.messageReceived("ERROR", "ErrorMessage", "red", victim + " does not exist", TimeStamp);
                            }
                            else
                            {
                                // unbans the user
                                Database.BanUser(victim, 0);
                                AddMessageinCache("SERVER", "ServerMessage", "red", userName + " has unbanned the user " + victim, TimeStamp);
                                Clients.All.messageReceived("SERVER", "ServerMessage", "red", userName + " has unbanned the user " + victim, TimeStamp);
                            }
                        }
                    }

                    //Change a users rank
                    else if (message.StartsWith("/membership "))
                    {
                        // Allowed for Owners, Administrators, and the siteowner account whatever
                        // its stored rank.
                        if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator" || userName.ToLower() == "siteowner")
                        {
                            // Expects "Name;Rank", e.g. "/membership Bob;Moderator" gives Victim
                            // "Bob" and Rank "Moderator"; input without a semicolon throws at the
                            // [1] index.
                            string Info = message.Remove(0, 12);
                            string Victim = Info.Split(';')[0];
                            string Rank = Info.Split(';')[1];
                            string id = "";

                            // siteowner may set any rank on anyone with no further checks.
                            if (userName.ToLower() == "siteowner")
                            {
                                Database.SetUserMembership(Victim, Rank);
                                id = ConnectedUsers.FirstOrDefault(x => x.UserName.ToLower() == Victim.ToLower()).ConnectionID;
                                // The target's connection is told to refresh, presumably to pick
                                // up the new rank and colour through a fresh Connect.
                                Clients.Client(id).refreshClient();
                            }
                            else
                            {
                                // Other callers may not change siteowner's rank.
                                if (Victim.ToLower() == "siteowner" && userName.ToLower() != "siteowner")
                                {
                                    return;
                                }
                                // An Administrator cannot grant the owner rank, compared
                                // case-insensitively.
                                if (Rank.ToLower() == "owner" && Database.GetUserMembership(userName) == "Administrator")
                                {
                                    return;
                                }
                                Database.SetUserMembership(Victim, Rank);
                                id = ConnectedUsers.FirstOrDefault(x => x.UserName.ToLower() == Victim.ToLower()).ConnectionID;
                                Clients.Client(id).refreshClient();
                            }
                        }
                    }

                    else
                    {
                        // /clear
                        // Clears the whole ShoutBox
                        if (message == "/clear")
                        {
                            // Only Owners and Administrators may clear. Clients are cleared and
                            // the cache emptied before the notice is added, so the notice is the
                            // one message later joiners see.
                            if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator")
                            {
                                Clients.All.clearShoutBox();
                                CurrentMessage.Clear();
                                AddMessageinCache("SERVER", "ServerMessage", "red", "The Shout Box Has Bean Cleared", TimeStamp);
                                Clients.All.messageReceived("SERVER", "ServerMessage", "red", "The Shout Box Has Been Cleared", TimeStamp);
                                return;
                            }
                        }

                        //Say a message as any user
                        if (message.StartsWith("/say "))
                        {
                            if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator")
                            {
                                // Expects "Name;Message", e.g. "/say Bob;hi". There is no return,
                                // so the rewritten name, colour and text go on through the normal
                                // pipeline below, including encoding and Bob's silence check.
                                string newinfo = message.Remove(0, 5);
                                string newusername = newinfo.Split(';')[0];
                                string newmessage = newinfo.Split(';')[1];
                                // Picks the colour of the impersonated user's rank, with the same
                                // mapping as Connect.
                                switch (Database.GetUserMembership(newusername))
                                {
                                    case "Owner":
                                        UserColor = OwnerColor;
                                        break;
                                    case "Administrator":
                                        UserColor = AdminColor;
                                        break;
                                    case "Moderator":
                                        UserColor = ModColor;
                                        break;
                                    case "Premium":
                                        UserColor = PremColor;
                                        break;
                                    case "User":
                                        UserColor = NonColor;
                                        break;
                                    default:
                                        UserColor = NonColor;
                                        break;
                                }
                                // The shout ID built earlier still holds the real caller's token,
                                // so edit permission stays with the caller, not the impersonated
                                // user.
                                userName = newusername;
                                message = newmessage;
                            }
                        }

                        //Sends everyone else to a picture
                        if (message == "/anne")
                        {
                            // Sends every other connected client, but not the caller, to an
                            // external image page; only Owners and Administrators can use it.
                            if (Database.GetUserMembership(userName) == "Owner" || Database.GetUserMembership(userName) == "Administrator")
                            {
                                Clients.AllExcept(Context.ConnectionId).redirectClient("https://pics.example/image.jpg");
                                return;
                            }
                        }

                        if (message.StartsWith("/changename "))
                        {
                            // Gated on a membership string that differs from the "Owner" rank used
                            // elsewhere.
                            if (Database.GetUserMembership(userName) == "Owner1")
                            {
                                string victim = message.Remove(0, 12);
                                string newname = victim.Split(';')[0];
                                string oldname = victim.Split(';')[1];
                                // Renaming an account to siteowner is refused.
                                if (newname.ToLower() == "siteowner")
                                {
                                    return;
                                }
                                if (Database.SetUserUsername(newname, oldname) == "1")
                                {
                                    Clients.All.messageReceived("ERROR", "ErrorMessage", "red", "The username " + oldname + " is already in use", TimeStamp);
                                }
                                return;
                            }
                        }

                        //prevent spam
                        if (message.Trim() == string.Empty)
                            return;

                        // limit the size of the string
                        if (message.Length > 200)
                            message = message.Substring(0, 200);

                        // Encoding has to happen before FormatURLs and FormatSmilies; otherwise
                        // the anchor and img tags they insert would be escaped too, while
                        // user-typed markup must be.
                        message = HttpContext.Current.Server.HtmlEncode(message);

                        //Check for Silences
                        if (Database.CheckSilence(userName) == "1")
                        {
                            return;
                        }

                        //Checks for links
                        message = FormatURLs(message);

                        //Look for smilies
                        message = FormatSmilies(message);

                        // The message is cached before it is broadcast, so a client that connects
                        // in between still gets it in its history.
                        AddMessageinCache(userName, ShoutID, UserColor, message, TimeStamp);

                        //Display Shout to all clients
                        Clients.All.messageReceived(userName, ShoutID, UserColor, message, TimeStamp);
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Checks whether the caller may edit a shout and, if so, sends the HTML-encoded text back
        /// to the caller alone to start editing. Server and error notices use fixed IDs and can
        /// never be edited.
        /// </summary>
        public void CheckShoutEdit(string ShoutID, string UserID, string Username, string Message)
        {
            if (ShoutID == "ServerMessage" || ShoutID == "ErrorMessage") { return; }
            // Authorship means the client-supplied UserID token appears inside the shout ID (see
            // SendMessageToAll); an Owner, judged by the given Username, may edit any shout.
            if (ShoutID.Contains(UserID) || Database.GetUserMembership(Username) == "Owner")
            {
                Message = HttpContext.Current.Server.HtmlEncode(Message);

                Clients.Client(Context.ConnectionId).startEdit(ShoutID, Message);
            }
        }

        /// <summary>
        /// Applies an edit: the caller must be the live connection registered for Username, and the
        /// shout ID must contain that user's recomputed token, unless the user is an Owner.
        /// </summary>
        public void ShoutEdit(string Message,string ShoutID, string Username)
        {
            lock (ConnectedUsers)
            {
                // Looks up the connection registered for the claimed name and compares it with the
                // caller's, so a client cannot edit by passing someone else's name.
                string ConnectID = ConnectedUsers.FirstOrDefault(x => x.UserName.ToLower() == Username.ToLower()).ConnectionID;
            
                if (Context.ConnectionId == ConnectID)
                {
                    // Recomputes the same salted hash that Connect checks, rather than trusting a
                    // token sent by the client.
                    string SHA = Security.CreateSHAHash(Database.GetUserID(Username) + Username, "<cookie-id-salt>");
                    // Removes every character that is not a letter, digit or space, plus an "s"
                    // that follows a quote, so the hash has the same form as the token embedded in
                    // shout IDs.
                    var regex = new Regex("(?:[^a-z0-9 ]|(?<=['\"])s)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                    SHA = regex.Replace(SHA, String.Empty);
                    if (ShoutID.Contains(SHA) || Database.GetUserMembership(Username) == "Owner")
                    {
                        // Edits that would leave the shout empty are ignored; the text then gets
                        // the same encode, link and smiley steps as new shouts.
                        if (Message.Trim() == string.Empty) { return; }
                        Message = HttpContext.Current.Server.HtmlEncode(Message);
                        //Check for link (IN SHOUTS NOT NAMES!)
                        Message = FormatURLs(Message);

                        //Format smilies (IN SHOUTS NOT NAMES!)
                        Message = FormatSmilies(Message);

                        // The cached copy is updated when still present; shouts already rolled out
                        // of the 20-message cache are changed only on the clients through the
                        // broadcast.
                        var FindShout = CurrentMessage.FirstOrDefault(x => x.ShoutID == ShoutID);

                        //change only the desired shout
                        if (FindShout != null)
                            FindShout.Message = Message;

                        Clients.All.allClientsEditShout(Message, ShoutID);
                    }
                }
            }
        }
        #region FormatAndDisplay
        public string FormatURLs(string Message)
        {
            //Find and then format links
            string MessagetoReplace = "";
            Regex FindURL = new Regex(@"\b(?:https?://|www\.)\S+\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            var InputString = Message;
            foreach (Match match in FindURL.Matches(InputString))
            {
                MessagetoReplace = Message.Replace(match.Value,
                    string.Format("<a href='{0}' target='_blank'>{0}</a>",
                    match.Value));
            }
            // MessagetoReplace stays empty when nothing matched, so the message is then returned
            // unchanged.
            if (MessagetoReplace != "") Message = MessagetoReplace;

            return Message;
        }

        /// <summary>
        /// Replaces :name: tokens with an image whose source Database.CheckSmilies returns, e.g.
        /// ":smile: hi" becomes "&lt;img src='...'&gt;&lt;/img&gt; hi"; a result of "0" means no
        /// such smiley and the token is left as typed.
        /// </summary>
        public string FormatSmilies(string Message)
        {
            //Find and then format smilies
            Regex FindSmiley = new Regex(@"\:(.*?)\:", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            var InputString = Message;
            // Matches is taken from the original string, and the replacements then build up in
            // InputString one match at a time.
            foreach (Match match in FindSmiley.Matches(InputString))
            {
                var smiley = Database.CheckSmilies(match.Value);
                if (smiley != "0")
                {
                    InputString = InputString.Replace(match.Value, string.Format("<img src='{0}'></img>", smiley));
                }
            }
            // InputString can only be empty if the message was empty, so Message then stays as it
            // was.
            if (InputString != "")
            {
                Message = InputString;
            }
            return Message;
        }
        /// <summary>
        /// Appends a message to the shared history and drops the oldest once there are more than
        /// 20, keeping at most 20; callers in the shown code already hold the ConnectedUsers lock.
        /// </summary>
        private void AddMessageinCache(string userName, string shoutID, string color, string message, string timeStamp)
        {
            CurrentMessage.Add(new MessageDetail { UserName = userName, ShoutID = shoutID, Color = color, Message = message, TimeStamp = timeStamp });

            if (CurrentMessage.Count > 20)
                CurrentMessage.RemoveAt(0);
        }
        #endregion
    }
}
