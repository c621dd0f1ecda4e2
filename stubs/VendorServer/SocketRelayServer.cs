// Stand-in for the vendor's socket relay (the Socket.IO server at ServerEndpoints.SocketUrl) and
// its sign-in check /api/check-user-billiards. It is the smallest Engine.IO v4 / Socket.IO v5
// server the program's SocketIOClient needs (websocket transport only, default namespace, text
// packets), written over websocket-sharp's HttpServer, and it relays between the program and phone
// clients on this machine:
//   send-nickname {NickName, Room}   remembers who the connection is and which club room it is in;
//   ping-check                       answered to the sender with pong-check;
//   wpf-recive-data {Room, ...}      from a phone, handed to the program(s) of that room ("-wpf" nicks);
//   wpf-send-data {Room, ...}        from the program, handed to the other clients of that room.
// check-user-billiards answers status 1 and the permission only for the accounts the stand-in was
// started with, and status 0 for any other account. The licence routes of VendorServerStandIn
// (billiards-reg/-login/update-device, always refused) are answered on the same port, so one
// process on the VendorServerUrl address is the whole vendor server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace VendorServer
{
    /// <summary>A phone account of one club (room) and its permission.</summary>
    public sealed class RelayAccount
    {
        public string Account_Name { get; set; }
        public string Clb_Room { get; set; }
        public string Permission { get; set; }
    }

    public sealed class SocketRelayServer : IDisposable
    {
        private readonly HttpServer _server;
        private readonly List<RelayAccount> _accounts;
        private readonly ConcurrentDictionary<string, RelaySession> _sessions = new ConcurrentDictionary<string, RelaySession>();
        private Timer _pingTimer;

        public SocketRelayServer(int port, IEnumerable<RelayAccount> accounts)
        {
            _accounts = (accounts ?? Enumerable.Empty<RelayAccount>()).ToList();
            _server = new HttpServer(System.Net.IPAddress.Loopback, port);
            _server.AddWebSocketService("/socket.io", () => new RelaySession(this));
            _server.OnPost += OnPost;
            _rest = new VendorServerStandIn();
        }

        // The licence routes of the vendor stand-in, answered on this same port (one vendor address).
        private readonly VendorServerStandIn _rest;

        public void Start()
        {
            _server.Start();
            _pingTimer = new Timer(_ => { foreach (var s in _sessions.Values) s.SendPacket("2"); }, null, 25000, 25000);
        }

        public void Dispose()
        {
            _pingTimer?.Dispose();
            if (_server.IsListening) _server.Stop();
        }

        private void OnPost(object sender, HttpRequestEventArgs e)
        {
            string json;
            if (!e.Request.Url.AbsolutePath.TrimEnd('/').EndsWith("/api/check-user-billiards"))
            {
                json = _rest.Answer(e.Request.Url.AbsolutePath);
                if (json == null)
                {
                    e.Response.StatusCode = 404;
                    e.Response.Close();
                    return;
                }
            }
            else
            {
            string body;
            using (var reader = new StreamReader(e.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            var account = _accounts.FirstOrDefault(a => a.Account_Name == form["account_name"] && a.Clb_Room == form["clb_room"]);
            json = account == null
                ? JsonConvert.SerializeObject(new { status = 0 })
                : JsonConvert.SerializeObject(new { status = 1, user_permission = account.Permission });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            e.Response.ContentType = "application/json";
            e.Response.ContentEncoding = Encoding.UTF8;
            e.Response.ContentLength64 = bytes.Length;
            e.Response.OutputStream.Write(bytes, 0, bytes.Length);
            e.Response.Close();
        }

        internal void Opened(RelaySession s) => _sessions[s.ID] = s;
        internal void Closed(RelaySession s) => _sessions.TryRemove(s.ID, out _);

        internal void OnEvent(RelaySession from, string name, JToken data)
        {
            string room = (string)(data as JObject)?["Room"] ?? from.Room;
            switch (name)
            {
                case "send-nickname":
                    from.NickName = (string)data?["NickName"];
                    from.Room = (string)data?["Room"];
                    break;
                case "ping-check":
                    from.Emit("pong-check", data);
                    break;
                case "wpf-recive-data":
                    foreach (var s in _sessions.Values.Where(s => s != from && s.Room == room && IsProgram(s)))
                        s.Emit("wpf-recive-data", data);
                    break;
                case "wpf-send-data":
                    foreach (var s in _sessions.Values.Where(s => s != from && s.Room == room && !IsProgram(s)))
                        s.Emit("wpf-send-data", data);
                    break;
            }
        }

        private static bool IsProgram(RelaySession s) => s.NickName != null && s.NickName.EndsWith("-wpf");
    }

    internal sealed class RelaySession : WebSocketBehavior
    {
        private readonly SocketRelayServer _relay;
        public RelaySession(SocketRelayServer relay) { _relay = relay; }

        public string NickName { get; set; }
        public string Room { get; set; }

        public void SendPacket(string packet)
        {
            try { if (State == WebSocketState.Open) Send(packet); } catch (InvalidOperationException) { }
        }

        public void Emit(string name, JToken data)
            => SendPacket("42" + new JArray(name, data ?? JValue.CreateNull()).ToString(Formatting.None));

        protected override void OnOpen()
        {
            _relay.Opened(this);
            // Engine.IO open packet; the server pings every pingInterval.
            SendPacket("0" + JsonConvert.SerializeObject(new { sid = ID, upgrades = new string[0], pingInterval = 25000, pingTimeout = 20000, maxPayload = 1000000 }));
        }

        protected override void OnClose(CloseEventArgs e) => _relay.Closed(this);

        protected override void OnMessage(MessageEventArgs e)
        {
            string packet = e.Data ?? "";
            if (packet == "2") { SendPacket("3"); return; }          // client ping
            if (packet.StartsWith("40")) { SendPacket("40" + JsonConvert.SerializeObject(new { sid = ID })); return; }
            if (packet.StartsWith("42"))
            {
                int start = packet.IndexOf('[');
                if (start < 0) return;
                var args = JArray.Parse(packet.Substring(start));
                _relay.OnEvent(this, (string)args[0], args.Count > 1 ? args[1] : null);
            }
        }
    }
}
