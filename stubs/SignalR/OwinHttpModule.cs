// Stand-in for the SignalR 2 server's host (Owin, Microsoft.Owin.Host.SystemWeb, Microsoft.AspNet.SignalR.SystemWeb):
// runs the site's Startup class once, then answers /signalr for the jQuery SignalR client over long polling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Compilation;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Host.SystemWeb;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
    }

    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            OwinHttpModule.SignalRPath = "/signalr/";
            return app;
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    public class OwinHttpModule : IHttpModule
    {
        internal static string SignalRPath;
        private static readonly object StartLock = new object();
        private static Timer DisconnectTimer;

        private class AppBuilder : IAppBuilder
        {
        }

        public void Init(HttpApplication application)
        {
            lock (StartLock)
            {
                if (DisconnectTimer == null)
                {
                    // The first class named Startup with a Configuration(IAppBuilder) method in
                    // any referenced assembly is run, and an OwinStartup attribute or
                    // owin:appStartup app setting, which Owin's startup discovery honours, is not
                    // looked at.
                    Type startup = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                        .Select(a => a.GetTypes().FirstOrDefault(t => t.Name == "Startup" && t.GetMethod("Configuration", new[] { typeof(IAppBuilder) }) != null))
                        .First(t => t != null);
                    startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { new AppBuilder() });
                    DisconnectTimer = new Timer(Connections.DisconnectIdle, null, 5000, 5000);
                }
            }
            application.BeginRequest += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                if (SignalRPath != null && context.Request.Path.StartsWith(SignalRPath, StringComparison.OrdinalIgnoreCase))
                {
                    Connections.Answer(context, context.Request.Path.Substring(SignalRPath.Length).ToLowerInvariant());
                    ((HttpApplication)sender).CompleteRequest();
                }
            };
        }

        public void Dispose()
        {
        }
    }

    internal class Connection
    {
        public readonly List<string> Messages = new List<string>();
        public int MessageId;
        public int Polls;
        public bool Aborted;
        public DateTime LastSeen = DateTime.UtcNow;
    }

    internal static class Connections
    {
        private const int PollSeconds = 20;
        private const int DisconnectSeconds = 30;
        private static readonly ConcurrentDictionary<string, Connection> All = new ConcurrentDictionary<string, Connection>();
        private static Type[] HubTypes = new Type[0];

        public static void Answer(HttpContext context, string action)
        {
            string token = context.Request.QueryString["connectionToken"];
            string json;
            switch (action)
            {
                case "negotiate":
                    token = Guid.NewGuid().ToString();
                    json = JsonConvert.SerializeObject(new
                    {
                        Url = OwinHttpModule.SignalRPath.TrimEnd('/'),
                        ConnectionToken = token,
                        ConnectionId = token,
                        KeepAliveTimeout = (double?)null,
                        DisconnectTimeout = (double)DisconnectSeconds,
                        ConnectionTimeout = 110.0,
                        TryWebSockets = false,
                        ProtocolVersion = context.Request.QueryString["clientProtocol"],
                        TransportConnectTimeout = 5.0,
                        LongPollDelay = 0.0
                    });
                    break;
                case "start":
                    json = "{\"Response\":\"started\"}";
                    break;
                case "ping":
                    json = "{\"Response\":\"pong\"}";
                    break;
                case "connect":
                case "reconnect":
                case "poll":
                    json = Poll(token, action == "connect");
                    break;
                case "send":
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    json = Invoke(token, JObject.Parse(HttpUtility.ParseQueryString(body)["data"]));
                    break;
                case "abort":
                    Disconnect(token, true);
                    json = "";
                    break;
                // A request for hubs falls here with 404, whereas SignalR serves its generated
                // JavaScript proxy at that path.
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(json);
        }

        /// <summary>
        /// A connection is made for any token not yet known, where SignalR rejects a connection
        /// token it did not issue.
        /// </summary>
        private static Connection Get(string token)
        {
            Connection connection = All.GetOrAdd(token, t => new Connection());
            connection.LastSeen = DateTime.UtcNow;
            return connection;
        }

        private static string Poll(string token, bool connecting)
        {
            Connection connection = Get(token);
            lock (connection)
            {
                connection.Polls++;
                if (!connecting && !connection.Aborted && connection.Messages.Count == 0)
                {
                    Monitor.Wait(connection, PollSeconds * 1000);
                }
                connection.Polls--;
                connection.LastSeen = DateTime.UtcNow;
                // The client's messageId is not read: messages are dropped once written to one
                // poll, whereas SignalR keeps them and resends from the client's cursor.
                string messages = string.Join(",", connection.Messages);
                connection.MessageId += connection.Messages.Count;
                connection.Messages.Clear();
                return "{\"C\":\"" + connection.MessageId + "\"," + (connecting ? "\"S\":1," : "") + "\"M\":[" + messages + "]}";
            }
        }

        public static void Send(Func<string, bool> filter, string hubName, string method, object[] args)
        {
            string message = JsonConvert.SerializeObject(new { H = hubName, M = method, A = args });
            foreach (KeyValuePair<string, Connection> pair in All.Where(p => filter(p.Key)))
            {
                lock (pair.Value)
                {
                    pair.Value.Messages.Add(message);
                    Monitor.PulseAll(pair.Value);
                }
            }
        }

        private static Type[] FindHubTypes()
        {
            if (HubTypes.Length == 0)
            {
                HubTypes = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        return e.Types.Where(t => t != null).ToArray();
                    }
                }).Where(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract).ToArray();
            }
            return HubTypes;
        }

        private static Hub Create(Type hubType, string connectionId)
        {
            var hub = (Hub)Activator.CreateInstance(hubType);
            hub.Join(connectionId);
            return hub;
        }

        private static string Invoke(string token, JObject call)
        {
            Get(token);
            var answer = new JObject { ["I"] = call["I"] };
            var args = (JArray)call["A"];
            try
            {
                Type hubType = FindHubTypes().First(t => string.Equals(Hub.NameOf(t), (string)call["H"], StringComparison.OrdinalIgnoreCase));
                MethodInfo method = hubType.GetMethods().First(m => string.Equals(m.Name, (string)call["M"], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
                object[] values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                object result = method.Invoke(Create(hubType, token), values);
                if (result != null)
                {
                    // A Task that a hub method returns is serialized as it stands, while SignalR
                    // waits for it and sends its result.
                    answer["R"] = JToken.FromObject(result);
                }
            }
            catch (Exception e)
            {
                // The exception's message always goes to the client, while SignalR sends it only
                // with detailed errors turned on and a generic message otherwise.
                answer["E"] = (e is TargetInvocationException ? e.InnerException : e).Message;
            }
            return answer.ToString(Formatting.None);
        }

        private static void Disconnect(string token, bool stopCalled)
        {
            Connection connection;
            if (token != null && All.TryGetValue(token, out connection) && !connection.Aborted)
            {
                lock (connection)
                {
                    connection.Aborted = true;
                    Monitor.PulseAll(connection);
                }
                foreach (Type hubType in FindHubTypes())
                {
                    Create(hubType, token).OnDisconnected(stopCalled);
                }
            }
        }

        // A client that has not polled within the disconnect timeout has gone; an aborted one is kept till then,
        // so that a poll still on its way answers at once
        public static void DisconnectIdle(object state)
        {
            foreach (KeyValuePair<string, Connection> pair in All.Where(p => p.Value.Polls == 0 && p.Value.LastSeen < DateTime.UtcNow.AddSeconds(-DisconnectSeconds)))
            {
                try
                {
                    Disconnect(pair.Key, false);
                }
                catch (Exception)
                {
                }
                All.TryRemove(pair.Key, out _);
            }
        }
    }
}
