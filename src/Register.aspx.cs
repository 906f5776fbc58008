/*
 * Registration page: signed-in visitors are redirected to Shout. On submit, it rejects usernames
 * containing anything other than letters, digits or whitespace, HtmlEncodes the fields, builds a
 * random salt of 200 to 299 characters, and hashes the password with that salt. The user, hash,
 * email and salt are then stored through Database.RegisterUser, and an alert reports the returned
 * code.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace BelmeRel
{
    public partial class Register : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Session.Count == 0)
            {
                Session.Clear();
            }
            else
            {
                Response.Redirect("/Shout.aspx");
            }

        }

        protected void RegisterButton_Click(object sender, EventArgs e)
        {
            String RegisterUsername = registerusername.Value;
            String RegisterEmail = registeremail.Value;
            String RegisterPassword = registerpassword.Value;
            // Matches any character that is not an ASCII letter, digit or whitespace, so "bob_1"
            // is rejected on "_" while "bob 1" passes.
            Regex regex = new Regex("[^a-zA-Z0-9\\s]"); // Check if username matches regex
            if (regex.IsMatch(RegisterUsername))
            {
                Response.Write("<script>alert('Your Username May Only Contain Numbers Or Letters');</script>");
            }
            else
            {
                RegisterUsername = HttpContext.Current.Server.HtmlEncode(RegisterUsername);
                RegisterEmail = HttpContext.Current.Server.HtmlEncode(RegisterEmail);
                RegisterPassword = HttpContext.Current.Server.HtmlEncode(RegisterPassword);

                Random random = new Random();
                // The upper bound of Next is exclusive, so the salt length falls between 200 and
                // 299.
                string Salt = GenerateSalt(random.Next(200, 300));
                RegisterPassword = Security.CreateSHAHash(RegisterPassword, Salt); // Create your Hash for your password

                // The salt is stored in plain form next to the hash so that login can rebuild the
                // same hash.
                switch (Database.RegisterUser(RegisterUsername, RegisterPassword, RegisterEmail, Salt))
                {
                    case "0":
                        Response.Write("<script>alert('The Account " + RegisterUsername + " Has Been Registered Successfully, click login at the bottom to continue');</script>");
                        break;
                    case "1":
                        Response.Write("<script>alert('The Username " + RegisterUsername + " Is Currently In Use');</script>");
                        break;
                    default:
                        break;
                }
            }
        }

        private string GenerateSalt(int length)
        {
            Random random = new Random();
            // Repeat yields the character set length times, and each copy contributes one
            // character chosen at a random index, so the result has exactly length characters.
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789~`!@#$%^&*()_+-={}[]:;'?>.<,|", length).Select(s => s[random.Next(s.Length)]).ToArray()); // Create Random Salt
        }

    }
}
