// Not a stand-in itself: the start of two stand-ins on this machine, the vendor server
// (stubs/VendorServer: licence routes, check-user-billiards, socket relay) and the EasyInvoice
// service (stubs/EasyInvoiceService). standins.json beside it holds their addresses, the phone
// accounts check-user-billiards knows and the e-invoice account; the same values go into the
// program's settings (README).
using System;
using System.IO;
using System.Threading;
using EasyInvoiceService;
using Newtonsoft.Json.Linq;
using VendorServer;

namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standins.json"));
            Console.WriteLine("Vendor server and e-invoice stand-ins started (Ctrl+C stops them).");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts both stand-ins from the settings file; returns them to be disposed.</summary>
        public static IDisposable[] Start(string settingsFile)
        {
            JObject s = JObject.Parse(File.ReadAllText(settingsFile));
            var vendor = new SocketRelayServer(new Uri((string)s["VendorServerUrl"]).Port, s["Accounts"].ToObject<RelayAccount[]>());
            var invoice = new EasyInvoiceServer(new Uri((string)s["EasyInvoice_ApiUrl"]).Port,
                (string)s["EasyInvoice_Username"], (string)s["EasyInvoice_Password"], (string)s["EasyInvoice_TaxCode"]);
            vendor.Start();
            invoice.Start();
            return new IDisposable[] { vendor, invoice };
        }
    }
}
