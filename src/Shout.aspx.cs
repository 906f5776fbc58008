/*
 * Chat page guard: with no session it redirects to login; otherwise it loads the username and ID
 * token into fields for the page. On every load it also logs out a user whose ban check returns
 * "1", so a ban applied after login takes effect on the next request.
 */
using System;
using System.Collections.Concurrent;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace BelmeRel
{
    public partial class Shout : System.Web.UI.Page
    {
        /// <summary>
        /// Protected so the page's markup can read them.
        /// </summary>
        protected string username;
        protected string userid;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Session.Count == 0)
            {
                Session.Clear();
                Response.Redirect("/Default.aspx");
            }
            else
            {
                username = (string)Session["username"];
                userid = (string)Session["UID"];
            }
            // Response.Redirect ends the request by default, so this check runs only when session
            // data was found.
            if (Database.CheckBan(username) == "1")
            {
                Session.Clear();
                Response.Redirect("/Logout.aspx");
            }

        }

    }
}
