/*
 * Runs an EmbedIO web server on every host name at the given port. It routes /api to
 * OrderController and serves all other paths from the Webs/wwwroot folder beside the program. Once
 * running, it shows the LAN address on the bottom bar. Start sets up the token source and server
 * that Stop later cancels and disposes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO;
using Lorrovan.Webs;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Máy chủ web của chương trình cho khách quét QR tại bàn: trang Webs/wwwroot/order.html và
    /// các API của OrderController dưới /api (table/status, clubinfo, categories, products,
    /// orders, order). Mã QR trỏ tới {Billb_Mobile_Server_QR_Status}order.html?table_id=N.
    /// </summary>
    public class WebServerService
    {
        public const int DefaultPort = 8080;

        private WebServer _server;
        private CancellationTokenSource _cts;

        /// <summary>Địa chỉ gốc mà điện thoại trong mạng LAN dùng, ví dụ http://192.168.1.5:8080/.</summary>
        public string BaseUrl { get; private set; }

        public Task Running { get; private set; }

        public void Start(int port = DefaultPort)
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Webs", "wwwroot");
            _cts = new CancellationTokenSource();
            // Modules are tried in the order they are added, so /api requests reach the controller
            // before the static folder mounted at the root.
            _server = new WebServer("http://*:" + port + "/")
                .WithController<OrderController>("/api")
                .WithStaticFolder("/", root);
            // RunAsync is not awaited. Only a failure already present when it returns is seen
            // here, and later ones surface only on the Running task.
            Running = _server.RunAsync(_cts.Token);
            if (Running.IsFaulted)
            {
                Console.WriteLine("✗ WebServerService: " + Running.Exception?.GetBaseException().Message);
                return;
            }

            // BaseUrl is set only when the server did not fail at once.
            BaseUrl = "http://" + GetLocalIPv4() + ":" + port + "/";
            Console.WriteLine("✓ WebServerService: " + BaseUrl);
            try { ShowAddress(BaseUrl); }
            catch (Exception ex) { Console.WriteLine("✗ WebServerService: " + ex.Message); }
        }

        public void Stop()
        {
            // The null checks make Stop a no-op when Start never ran.
            _cts?.Cancel();
            _server?.Dispose();
        }

        private static void ShowAddress(string baseUrl)
        {
            BottomBarViewModels.Instance.Billb_Mobile_Server_QR_Status = baseUrl;
        }

        private static string GetLocalIPv4()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? IPAddress.Loopback).ToString();
        }
    }
}
