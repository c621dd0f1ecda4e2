// Stand-in for the EasyInvoice e-invoice service (the web API behind the setting EasyInvoice_ApiUrl).
// A small HTTP listener on loopback that takes the calls the program's client (ViewModels/EasyInvoice.cs)
// makes and answers from what it was sent: invoices arrive as the client's XML, are kept in memory,
// numbered, issued, looked up, cancelled or removed. Requests whose Authentication header does not
// carry the account the service was started with are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace EasyInvoiceService
{
    public class EasyInvoiceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _username, _password, _taxCode;
        private readonly List<XElement> _invoices = new List<XElement>();
        private int _lastNo;

        /// <summary>Base address to put in EasyInvoice_ApiUrl, e.g. http://127.0.0.1:port/</summary>
        public string Url { get; }

        public EasyInvoiceServer(int port, string username, string password, string taxCode)
        {
            _username = username; _password = password; _taxCode = taxCode;
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose() { try { _listener.Close(); } catch { } }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string answer;
                lock (_invoices) answer = Handle(ctx.Request.Url.AbsolutePath.Trim('/'), ctx.Request.Headers["Authentication"], body);
                var bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private string Handle(string path, string auth, string body)
        {
            // Authentication: hash:uuid:nonce:username:password:taxcode
            var a = (auth ?? "").Split(':');
            if (a.Length != 6 || a[3] != _username || a[4] != _password || a[5] != _taxCode)
                return Reply("5", "Sai thông tin xác thực", "401", null);
            XElement req;
            using (var jr = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(body), XmlDictionaryReaderQuotas.Max))
                req = XElement.Load(jr);
            string pattern = (string)req.Element("Pattern") ?? "", serial = (string)req.Element("Serial") ?? "";
            switch (path)
            {
                case "api/publish/importAndIssueInvoice":
                case "api/publish/importInvoice":
                    {
                        var data = XElement.Parse((string)req.Element("Data"));
                        var nos = new Dictionary<string, string>();
                        foreach (var inv in data.Descendants("Invoice"))
                        {
                            string ikey = (string)inv.Element("Ikey");
                            if (_invoices.Any(x => (string)x.Element("Ikey") == ikey))
                                return Reply("5", "Ikey đã tồn tại: " + ikey, "ERR:10", null);
                            var stored = new XElement(inv);
                            stored.Add(new XElement("Pattern", pattern), new XElement("Serial", serial),
                                new XElement("InvoiceStatus", "0"), new XElement("No", ""));
                            if (path.EndsWith("importAndIssueInvoice")) Issue(stored);
                            _invoices.Add(stored);
                            nos[ikey] = (string)stored.Element("No");
                        }
                        return Reply("2", "", "", Data(pattern, serial, nos.Keys, nos, null));
                    }
                case "api/publish/issueInvoices":
                    {
                        var keys = Keys(req);
                        var nos = new Dictionary<string, string>();
                        foreach (var inv in _invoices.Where(x => keys.Contains((string)x.Element("Ikey")) && (string)x.Element("InvoiceStatus") == "0"))
                        { Issue(inv); nos[(string)inv.Element("Ikey")] = (string)inv.Element("No"); }
                        if (nos.Count == 0) return Reply("5", "Không có hóa đơn chờ phát hành", "ERR:6", null);
                        return Reply("2", "", "", Data(pattern, serial, nos.Keys, nos, null));
                    }
                case "api/publish/getInvoicesByIkeys":
                    {
                        var keys = Keys(req);
                        return Reply("2", "", "", Data(pattern, serial, keys, null, _invoices.Where(x => keys.Contains((string)x.Element("Ikey")))));
                    }
                case "api/business/getInvoiceByArisingDateRange":
                    {
                        DateTime from = Day((string)req.Element("FromDate")), to = Day((string)req.Element("ToDate"));
                        int page = (int?)req.Element("Page") ?? 1, size = (int?)req.Element("PageSize") ?? 100;
                        var found = _invoices.Where(x => Day((string)x.Element("ArisingDate")) >= from && Day((string)x.Element("ArisingDate")) <= to)
                            .Skip((Math.Max(page, 1) - 1) * size).Take(size);
                        return Reply("2", "", "", Data(pattern, serial, null, null, found));
                    }
                case "api/business/cancelInvoice":
                case "api/business/removeUnsignedInvoice":
                    {
                        string ikey = (string)req.Element("Ikey");
                        var inv = _invoices.FirstOrDefault(x => (string)x.Element("Ikey") == ikey);
                        if (inv == null) return Reply("5", "Không tìm thấy hóa đơn " + ikey, "ERR:2", null);
                        bool unsigned = (string)inv.Element("InvoiceStatus") == "0";
                        if (path.EndsWith("removeUnsignedInvoice"))
                        {
                            if (!unsigned) return Reply("5", "Hóa đơn đã phát hành", "ERR:7", null);
                            _invoices.Remove(inv);
                        }
                        else
                        {
                            if (unsigned) return Reply("5", "Hóa đơn chưa phát hành", "ERR:7", null);
                            inv.SetElementValue("InvoiceStatus", "3");
                        }
                        return Reply("2", "", "", Data(pattern, serial, new[] { ikey }, null, null));
                    }
                default:
                    return Reply("5", "Không hỗ trợ: " + path, "404", null);
            }
        }

        private void Issue(XElement inv)
        {
            inv.SetElementValue("InvoiceStatus", "2");
            inv.SetElementValue("No", (++_lastNo).ToString("D8"));
            inv.SetElementValue("IssueDate", DateTime.Now.ToString("dd/MM/yyyy"));
        }

        private static List<string> Keys(XElement req) =>
            (req.Element("Ikeys")?.Elements() ?? Enumerable.Empty<XElement>()).Select(x => x.Value).ToList();

        private static DateTime Day(string s) =>
            DateTime.TryParseExact(s ?? "", "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

        private static string J(string s) => s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static string Reply(string status, string message, string errorCode, string data) =>
            "{\"Status\":" + J(status) + ",\"Message\":" + J(message) + ",\"ErrorCode\":" + J(errorCode) + (data == null ? "" : ",\"Data\":" + data) + "}";

        private static string Data(string pattern, string serial, IEnumerable<string> ikeys, Dictionary<string, string> nos, IEnumerable<XElement> invoices)
        {
            var parts = new List<string> { "\"Pattern\":" + J(pattern), "\"Serial\":" + J(serial) };
            if (ikeys != null) parts.Add("\"Ikeys\":[" + string.Join(",", ikeys.Select(J)) + "]");
            if (nos != null) parts.Add("\"KeyInvoiceNo\":{" + string.Join(",", nos.Select(p => J(p.Key) + ":" + J(p.Value))) + "}");
            if (invoices != null) parts.Add("\"Invoices\":[" + string.Join(",", invoices.Select(Info)) + "]");
            return "{" + string.Join(",", parts) + "}";
        }

        private static string Info(XElement x)
        {
            string V(string n) => (string)x.Element(n) ?? "";
            string N(string n) => decimal.TryParse(V(n), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";
            return "{\"Ikey\":" + J(V("Ikey")) + ",\"Pattern\":" + J(V("Pattern")) + ",\"Serial\":" + J(V("Serial")) + ",\"No\":" + J(V("No")) +
                   ",\"InvoiceStatus\":" + V("InvoiceStatus") + ",\"Buyer\":" + J(V("Buyer")) + ",\"CustomerName\":" + J(V("CusName")) +
                   ",\"CustomerCode\":" + J(V("CusCode")) + ",\"CustomerTaxCode\":" + J(V("CusTaxCode")) + ",\"ArisingDate\":" + J(V("ArisingDate")) +
                   ",\"IssueDate\":" + J(V("IssueDate")) + ",\"Total\":" + N("Total") + ",\"TaxAmount\":" + N("VATAmount") + ",\"Amount\":" + N("Amount") + "}";
        }
    }
}
