// Stand-in for the vendor's server (ServerEndpoints.BaseUrl: REST /api/<name>), not a package: a plain
// HTTP listener on loopback (System.Net.HttpListener). Point the program at it with the App.config
// appSettings key "VendorServerUrl" (e.g. http://127.0.0.1:5080). The licence routes are in
// LicenceRoutes.cs; other routes of the same server are added beside it through AddPhoneRoutes.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace VendorServer
{
    public partial class VendorServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<HttpListenerRequest, string>> _routes =
            new Dictionary<string, Func<HttpListenerRequest, string>>(StringComparer.OrdinalIgnoreCase);

        public string BaseUrl { get; }

        public VendorServerStandIn(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            AddLicenceRoutes();
            AddPhoneRoutes();
        }

        partial void AddLicenceRoutes();
        partial void AddPhoneRoutes();

        /// <summary>The body a route answers (null: no such route); the socket relay serves these on its own port.</summary>
        internal string Answer(string path, HttpListenerRequest request = null) =>
            _routes.TryGetValue(path.TrimEnd('/'), out var route) ? route(request) : null;

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try
                {
                    string body = null;
                    if (_routes.TryGetValue(ctx.Request.Url.AbsolutePath.TrimEnd('/'), out var route))
                        body = route(ctx.Request);
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "{}");
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                finally { ctx.Response.Close(); }
            }
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }
    }
}
