/*
 * Adds SignalR to the OWIN app so clients can reach its hubs.
 */
using Microsoft.AspNet.SignalR;
using Owin;
using Microsoft.Owin;

namespace BelmeRel
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // With no arguments, hubs are served at the default "/signalr" path.
            app.MapSignalR();
        }
    }
}
