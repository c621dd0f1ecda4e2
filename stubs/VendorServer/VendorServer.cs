// Stand-in for the vendor's server (ServerEndpoints.BaseUrl: REST /api/<name>), not a package: the
// routes it answers, served by SocketRelayServer on the one vendor address (App.config appSettings
// key "VendorServerUrl", e.g. http://127.0.0.1:5080). The licence routes are in LicenceRoutes.cs.
using System;
using System.Collections.Generic;
using System.Net;

namespace VendorServer
{
    public partial class VendorServerStandIn
    {
        private readonly Dictionary<string, Func<HttpListenerRequest, string>> _routes =
            new Dictionary<string, Func<HttpListenerRequest, string>>(StringComparer.OrdinalIgnoreCase);

        public VendorServerStandIn() { AddLicenceRoutes(); }

        partial void AddLicenceRoutes();

        /// <summary>The body a route answers (null: no such route).</summary>
        internal string Answer(string path, HttpListenerRequest request = null) =>
            _routes.TryGetValue(path.TrimEnd('/'), out var route) ? route(request) : null;
    }
}
