// Stand-in for Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Cors and the SignalR server side
// (Microsoft.AspNet.SignalR.Core), which are not served here. A plain stand-in: WebApp.Start runs
// the startup class's Configuration on an app builder that records what was asked for; it opens no
// port (no client in this program connects to the hub).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Reflection;
using System.Threading.Tasks;

namespace Owin
{
    public interface IAppBuilder
    {
        IList<string> Steps { get; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, Microsoft.Owin.Cors.CorsOptions options) { app.Steps.Add("cors"); return app; }
        public static IAppBuilder MapSignalR(this IAppBuilder app) { app.Steps.Add("signalr"); return app; }
    }
}

namespace Microsoft.Owin.Cors
{
    public sealed class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private sealed class AppBuilder : global::Owin.IAppBuilder, IDisposable
        {
            public IList<string> Steps { get; } = new List<string>();
            public void Dispose() => Steps.Clear();
        }

        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            MethodInfo configuration = typeof(TStartup).GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) });
            object target = configuration.IsStatic ? null : Activator.CreateInstance(typeof(TStartup));
            configuration.Invoke(target, new object[] { app });
            return app;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public sealed class HubConfiguration { public TimeSpan? KeepAlive { get; set; } }

    public static class GlobalHost
    {
        public static HubConfiguration Configuration { get; } = new HubConfiguration();
    }

    public sealed class HubCallerContext
    {
        public NameValueCollection QueryString { get; } = new NameValueCollection();
    }

    /// <summary>Clients of a hub: with no connected client, a call reaches nobody.</summary>
    public sealed class HubClients
    {
        private sealed class Nobody : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = Task.CompletedTask;
                return true;
            }
        }

        public dynamic All { get; } = new Nobody();
        public dynamic Caller { get; } = new Nobody();
    }

    public class Hub
    {
        public HubCallerContext Context { get; set; } = new HubCallerContext();
        public HubClients Clients { get; set; } = new HubClients();
        public virtual Task OnConnected() => Task.CompletedTask;
    }
}
