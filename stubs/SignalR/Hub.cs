// Stand-in for the hub side of the SignalR 2 server (Microsoft.AspNet.SignalR.Core):
// only the members that the site calls. Connections and their messages live in OwinHttpModule.cs.
using System;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin.Host.SystemWeb;

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        /// <summary>
        /// A null or empty name is kept here, where SignalR's attribute throws
        /// ArgumentNullException for it.
        /// </summary>
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; private set; }
    }

    public class HubCallerContext
    {
        public string ConnectionId { get; internal set; }
    }

    public class HubCallerConnectionContext
    {
        internal string HubName;
        internal string ConnectionId;

        public dynamic Caller
        {
            get { return Client(ConnectionId); }
        }

        /// <summary>
        /// All reaches every open connection, whatever hubs it named when it connected, whereas
        /// SignalR sends a hub's calls only to connections subscribed to that hub.
        /// </summary>
        public dynamic All
        {
            get { return new ClientProxy(HubName, id => true); }
        }

        public dynamic AllExcept(string connectionId)
        {
            return new ClientProxy(HubName, id => id != connectionId);
        }

        public dynamic Client(string connectionId)
        {
            return new ClientProxy(HubName, id => id == connectionId);
        }
    }

    // A method called on it is sent to each connection that the filter takes
    public class ClientProxy : DynamicObject
    {
        private readonly string HubName;
        private readonly Func<string, bool> Filter;

        public ClientProxy(string hubName, Func<string, bool> filter)
        {
            HubName = hubName;
            Filter = filter;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            Connections.Send(Filter, HubName, binder.Name, args);
            result = Task.FromResult(0);
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    using Microsoft.AspNet.SignalR.Hubs;

    public abstract class Hub
    {
        public HubCallerContext Context { get; private set; }

        public HubCallerConnectionContext Clients { get; private set; }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }

        internal static string NameOf(Type type)
        {
            var attribute = (HubNameAttribute)type.GetCustomAttributes(typeof(HubNameAttribute), false).FirstOrDefault();
            return attribute == null ? type.Name : attribute.HubName;
        }

        internal void Join(string connectionId)
        {
            Context = new HubCallerContext { ConnectionId = connectionId };
            Clients = new HubCallerConnectionContext { HubName = NameOf(GetType()), ConnectionId = connectionId };
        }
    }
}
