// TEMPORARY: empty declarations of unserved packages' types that clear the declaration-level
// build errors. Each owner moves a type into its own stand-in folder; this file goes at the end.
namespace EmbedIO { public enum HttpVerbs { Get, Post } }
namespace EmbedIO.Routing { public class RouteAttribute : System.Attribute { public RouteAttribute(EmbedIO.HttpVerbs verb, string route) { } } }
namespace EmbedIO.WebApi
{
    public abstract class WebApiController { }
    public class QueryFieldAttribute : System.Attribute { }
}
namespace FirebaseAdmin { public class FirebaseApp { } public class AppOptions { } }
namespace FirebaseAdmin.Messaging { public class Message { } }
namespace Owin { public interface IAppBuilder { } }
namespace Microsoft.Owin.Hosting { public static class WebApp { } }
namespace Microsoft.Owin.Cors { public class CorsOptions { } }
namespace Microsoft.AspNet.SignalR { public class Hub { public virtual System.Threading.Tasks.Task OnConnected() => System.Threading.Tasks.Task.CompletedTask; } }
namespace libzkfpcsharp { public class zkfp { } public class zkfp2 { } }
