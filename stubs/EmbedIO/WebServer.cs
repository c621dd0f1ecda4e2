// Stand-in for EmbedIO (not served here): a small working HTTP server on System.Net.HttpListener.
// Web API controllers are routed by [Route(verb, path)] under a base path; [QueryField] parameters
// are read from the query string; a returned value is sent as JSON. Files under a folder can be
// served as static pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;

namespace EmbedIO
{
    /// <summary>
    /// Only GET and POST are known here, so a request with any other method skips the controllers
    /// and can only match a static folder, whereas EmbedIO's HttpVerbs also lists Put, Delete and
    /// the other methods.
    /// </summary>
    public enum HttpVerbs { Get, Post }

    public interface IHttpContext
    {
        HttpListenerRequest Request { get; }
        HttpListenerResponse Response { get; }
    }

    public static class HttpContextExtensions
    {
        public static async Task<string> GetRequestBodyAsStringAsync(this IHttpContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                return await reader.ReadToEndAsync();
        }

        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            byte[] body = encoding.GetBytes(content ?? "");
            context.Response.ContentType = contentType + "; charset=" + encoding.WebName;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            ((Context)context).Sent = true;
        }
    }

    internal sealed class Context : IHttpContext
    {
        public Context(HttpListenerContext inner) { Request = inner.Request; Response = inner.Response; }
        public HttpListenerRequest Request { get; }
        public HttpListenerResponse Response { get; }
        public bool Sent { get; set; }
    }

    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Tuple<string, Type>> _controllers = new List<Tuple<string, Type>>();
        private readonly List<Tuple<string, string>> _folders = new List<Tuple<string, string>>();

        /// <summary>urlPrefix such as "http://127.0.0.1:8080/".</summary>
        public WebServer(string urlPrefix) { _listener.Prefixes.Add(urlPrefix.EndsWith("/") ? urlPrefix : urlPrefix + "/"); }

        public WebServer WithController<TController>(string baseRoute) where TController : WebApiController, new()
        {
            _controllers.Add(Tuple.Create(baseRoute.TrimEnd('/'), typeof(TController)));
            return this;
        }

        public WebServer WithStaticFolder(string baseRoute, string folder)
        {
            _folders.Add(Tuple.Create(baseRoute.TrimEnd('/'), folder));
            return this;
        }

        public async Task RunAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            _listener.Start();
            using (cancellationToken.Register(() => _listener.Stop()))
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext inner;
                    try { inner = await _listener.GetContextAsync(); }
                    catch (Exception) when (!_listener.IsListening) { break; }
                    catch (HttpListenerException) { break; }
                    catch (ObjectDisposedException) { break; }
                    _ = Task.Run(() => HandleAsync(new Context(inner)));
                }
            }
        }

        private async Task HandleAsync(Context context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (!await TryControllersAsync(context, path) && !TryFolders(context, path))
                    context.Response.StatusCode = 404;
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                if (!context.Sent) await context.SendStringAsync(ex.Message, "text/plain", Encoding.UTF8);
            }
            finally { context.Response.Close(); }
        }

        private async Task<bool> TryControllersAsync(Context context, string path)
        {
            HttpVerbs verb;
            if (!Enum.TryParse(context.Request.HttpMethod, true, out verb)) return false;
            foreach (var entry in _controllers)
            {
                foreach (MethodInfo method in entry.Item2.GetMethods())
                {
                    var route = method.GetCustomAttribute<RouteAttribute>();
                    // A route matches only as the whole path, ignoring case; a {name} placeholder
                    // in the route is not filled from the path as it is in EmbedIO.
                    if (route == null || route.Verb != verb || !string.Equals(entry.Item1 + route.Route.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var controller = (WebApiController)Activator.CreateInstance(entry.Item2);
                    controller.HttpContext = context;
                    // Every parameter is read from the query string by its name whether or not it
                    // carries [QueryField]; a missing or empty value gives the declared default,
                    // or else the type's default.
                    object[] args = method.GetParameters().Select(p => QueryValue(context, p)).ToArray();
                    object result = method.Invoke(controller, args);
                    if (result is Task task)
                    {
                        await task;
                        PropertyInfo value = task.GetType().GetProperty("Result");
                        result = value != null && task.GetType().IsGenericType ? value.GetValue(task) : null;
                        if (result != null && result.GetType().FullName == "System.Threading.Tasks.VoidTaskResult") result = null;
                    }
                    if (!context.Sent && (result != null || method.ReturnType != typeof(Task)))
                        await context.SendStringAsync(JsonConvert.SerializeObject(result), "application/json", Encoding.UTF8);
                    return true;
                }
            }
            return false;
        }

        private static object QueryValue(Context context, ParameterInfo parameter)
        {
            string raw = context.Request.QueryString[parameter.Name];
            Type type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            if (string.IsNullOrEmpty(raw))
                return parameter.HasDefaultValue ? parameter.DefaultValue : (parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null);
            return Convert.ChangeType(raw, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        private bool TryFolders(Context context, string path)
        {
            foreach (var entry in _folders)
            {
                if (!path.StartsWith(entry.Item1, StringComparison.OrdinalIgnoreCase)) continue;
                string relative = path.Substring(entry.Item1.Length).TrimStart('/');
                string file = Path.GetFullPath(Path.Combine(entry.Item2, relative.Length == 0 ? "index.html" : relative));
                if (!file.StartsWith(Path.GetFullPath(entry.Item2)) || !File.Exists(file)) continue;
                byte[] body = File.ReadAllBytes(file);
                // Only .html files get a text type here; every other file goes out as
                // application/octet-stream, whereas EmbedIO picks the MIME type from the file's
                // extension.
                context.Response.ContentType = file.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Sent = true;
                return true;
            }
            return false;
        }

        public void Dispose() => ((IDisposable)_listener).Dispose();
    }
}

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route) { Verb = verb; Route = route; }
        public HttpVerbs Verb { get; }
        public string Route { get; }
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class QueryFieldAttribute : Attribute { }
}
