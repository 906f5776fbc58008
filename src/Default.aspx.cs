/*
 * Login page: a visitor with an empty session sees the form, while anyone holding session state is
 * sent straight to Shout. On submit, it checks the ban flag, then looks up the ID, stored username
 * and salt, hashes the typed password with that salt, and asks the database to verify it. On
 * success it stores the username and a hashed ID token in session and redirects.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;

namespace BelmeRel
{
    public partial class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Any key in session counts as signed in; Logout clears the session so this test
            // passes again.
            if (Session.Count == 0)
            {
                Session.Clear();
            }
            else
            {
                Response.Redirect("/Shout.aspx");
            }
        }

        protected void LoginButton_Click(object sender, EventArgs e)
        {
            String LoginUsername = HttpContext.Current.Server.HtmlEncode(loginusername.Value);
            String LoginPassword = HttpContext.Current.Server.HtmlEncode(loginpassword.Value);
            Boolean IsBanned;

            // Both inputs are HtmlEncoded first, matching Register, which encodes the username
            // before storing it.
            IsBanned = Database.CheckBan(LoginUsername) == "1";

            if (IsBanned == true)
            {
                Session.Clear();
                Response.Write("<script>alert('Your account has been banned contact Morgan on skype: Evlatia to discuss an unban');</script>");
            }
            else
            {
                // Order matters: GetUserUsername and GetSalt both need the ID, and the password
                // must be rehashed with the stored salt before LoginUser compares it.
                string GetUID = Database.GetUserID(LoginUsername);
                string GetUsername = Database.GetUserUsername(GetUID);
                string GetSaltFromDatabase = Database.GetSalt(GetUID);
                string CookieID = Security.CreateSHAHash(GetUID + GetUsername, "<cookie-id-salt>");
                LoginPassword = Security.CreateSHAHash(LoginPassword, GetSaltFromDatabase);

                switch (Database.LoginUser(LoginUsername, LoginPassword))
                {
                    case "0":
                        Session["username"] = GetUsername;
                        // The token is stripped down to letters, digits and spaces before it is
                        // stored.
                        Session["UID"] = RemoveSpecialCharacters(CookieID);
                        Response.Redirect("/Shout.aspx");
                        break;
                    case "1":
                        Response.Write("<script>alert('Invalid Username or Password');</script>");
                        Session.Clear();
                        break;
                    default:
                        break;
                }
            }
        }

        public static string RemoveSpecialCharacters(string input)
        {
            // Removes every character that is not a letter, digit or space, plus an "s" directly
            // after a quote; lookbehind checks the original input, so "it's" becomes "it" and
            // "ab+/c=" becomes "abc".
            Regex r = new Regex("(?:[^a-z0-9 ]|(?<=['\"])s)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            return r.Replace(input, String.Empty);
        }
    }
}
