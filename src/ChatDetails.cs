/*
 * Two plain data holders whose properties are all strings, one for a message and one for a user;
 * they hold no logic, so callers fill and read them directly.
 */
using System.Collections.Concurrent;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Data.SqlClient;
using System.Timers;

namespace BelmeRel
{
    public class MessageDetail
    {
        public string UserName { get; set; }
        public string ShoutID { get; set; }
        public string Color { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Held as text, not a date, so any formatting happens wherever it is set.
        /// </summary>
        public string TimeStamp { get; set; }
    }

    public class UserDetail
    {
        public string ConnectionID { get; set; }
        public string UserName { get; set; }
        public string UserColor { get; set; }
        public string Membership { get; set; }
    }
}
